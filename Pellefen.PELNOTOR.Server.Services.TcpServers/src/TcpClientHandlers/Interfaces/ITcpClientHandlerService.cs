/*
 * Processes the data stream of one connected TCP client under a cancellation token.
 */
using System.Net.Sockets;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.TcpClientHandlers.Interfaces
{
    public interface ITcpClientHandlerService
    {
        Task ProcessClientDataStream(TcpClient client, CancellationToken cancellationToken);
    }
}
