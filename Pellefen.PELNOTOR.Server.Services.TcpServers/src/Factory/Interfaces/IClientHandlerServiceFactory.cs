/*
 * Creates the handler service for an accepted TcpClient. There is one creator for device
 * connections and one for software connections.
 */
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpClientHandlers.Interfaces;
using System.Net.Sockets;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.Factory.Interfaces
{
    public interface IClientHandlerServiceFactory
    {
        ITcpClientHandlerService CreateDeviceHandlerService(TcpClient client);
        ITcpClientHandlerService CreateSoftwareHandlerService(TcpClient client);
    }
}
