/*
 * Sort direction; OrderByMode sorts ascending only for ASC, otherwise descending.
 */
namespace Pellefen.PELNOTOR.Server.Data.Access.Types;

public enum OrderMode
{
    ASC = 0,

    DESC = 1
}
