/*
 * Plain exception type that carries a message and adds no other members.
 */
namespace Pellefen.PELNOTOR.Server.API.Exceptions;

public class DataBaseException(string message) : Exception(message);
