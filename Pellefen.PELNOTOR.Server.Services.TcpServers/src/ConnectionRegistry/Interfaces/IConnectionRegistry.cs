/*
 * Contract for the in-memory registry of device and software TCP connections. Device connections
 * are also grouped by the listener port they arrived on.
 */
using Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers;
using System.Net.Sockets;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Interfaces
{
    public interface IConnectionRegistry
    {
        ConnectionWrapper GetDeviceConnection(int devicePort);
        ConnectionWrapper GetExternalConnection(int softwarePort);
        IEnumerable<ConnectionWrapper> GetAllDeviceConnections();
        IEnumerable<ConnectionWrapper> GetAllExternalConnections();
        /// <summary>
        /// Returns false for a null connection or a non-positive port. An existing device on the
        /// same port is closed and replaced.
        /// </summary>
        bool RegisterDeviceConnection(int tcpPort, int deviceClientPort, TcpClient connection);
        void RemoveAllConnectionsByTcpPort(int tcpPort);
        bool RegisterExternalConnection(int softwarePort, TcpClient connection);
        /// <summary>
        /// DeviceDeleted skips saving the last-seen time.
        /// </summary>
        bool RemoveDeviceConnection(int port, ConnectionCloseReason reason);
        bool RemoveExternalConnection(int port);
        bool ContainsDeviceConnection(int port);
        bool ContainsExternalConnection(int port);
    }
}
