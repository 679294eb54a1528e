/*
 * Reads a list of integer serial numbers from a network stream asynchronously, with cancellation.
 */
using System.Net.Sockets;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers.SerialNumberReader
{
    public interface ISerialNumberReader
    {
        Task<List<int>> ReadSerialNumbersFromStreamAsync(
            NetworkStream stream,
            CancellationToken cancellationToken);
    }
}
