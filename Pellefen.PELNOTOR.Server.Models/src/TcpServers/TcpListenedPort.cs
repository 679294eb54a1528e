/*
 * Identified port number to listen on, with an optional name.
 */
namespace Pellefen.PELNOTOR.Server.Models.TcpServers;

public class TcpListenedPort : AbstractUniqueEntity
{
    public int Port { get; set; }

    public string? Name { get; set; }
}
