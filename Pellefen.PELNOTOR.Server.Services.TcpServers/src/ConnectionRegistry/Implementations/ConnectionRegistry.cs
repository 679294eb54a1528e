/*
 * Keeps the live TCP connections in memory in three maps. Device connections are keyed by common
 * port. A second index groups those devices by the listener TCP port they arrived on. Software
 * connections are keyed by port. Registering a key that is already taken closes and replaces the
 * old connection. Removing a device closes its client and, unless the device was deleted, saves
 * its last-seen time in the background through a per-call DI scope. The maps are concurrent
 * dictionaries, and no method takes an extra lock.
 */
using Microsoft.Extensions.DependencyInjection;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionsService.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers;
using Pellefen.PELNOTOR.Server.Services.TcpServers.SoftwareTcpListenerRegistry.Interfaces;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Implementations
{
    public class ConnectionRegistry : IConnectionRegistry
    {
        private readonly ISoftwareClientPortsRegistry _softwareClientPortsRegistry;
        private readonly IServiceScopeFactory _scopeFactory;

        private readonly ConcurrentDictionary<int, ConnectionWrapper> _deviceConnections
        = new();

        /// <summary>
        /// Maps listener TCP port to the device wrappers accepted on it, keyed inside by common
        /// port. RemoveAllConnectionsByTcpPort uses it to close one listener's devices without
        /// scanning the main map.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<int, ConnectionWrapper>> _deviceConnectionsByTcpPort
            = new();

        private readonly ConcurrentDictionary<int, ConnectionWrapper> _softwareConnections
            = new();

        public ConnectionRegistry(
            IServiceScopeFactory scopeFactory,
            ISoftwareClientPortsRegistry softwareClientPortsRegistry)
        {
            _scopeFactory = scopeFactory;
            _softwareClientPortsRegistry = softwareClientPortsRegistry;
        }

        public IEnumerable<ConnectionWrapper> GetAllDeviceConnections()
        {
            // ConcurrentDictionary.Values returns a snapshot taken at call time.
            return _deviceConnections.Values;
        }

        public IEnumerable<ConnectionWrapper> GetAllExternalConnections()
        {
            return _softwareConnections.Values;
        }

        public ConnectionWrapper GetDeviceConnection(int port)
        {
            return _deviceConnections.TryGetValue(port, out var conn)
                ? conn
                : null;
        }

        public ConnectionWrapper GetExternalConnection(int port)
        {
            return _softwareConnections.TryGetValue(port, out var conn)
                ? conn
                : null;
        }

        /// <summary>
        /// Returns false and does nothing else when the port is absent, so removing the same port
        /// twice closes and saves only once.
        /// </summary>
        public bool RemoveDeviceConnection(int port, ConnectionCloseReason reason)
        {
            if (!_deviceConnections.TryRemove(port, out var connection))
                return false;

            RemoveFromTcpIndex(connection);

            if (reason != ConnectionCloseReason.DeviceDeleted)
            {
                // Fire-and-forget: the save runs in the background, and SaveDeviceLastSeenAsync
                // swallows its errors. A deleted device skips the save.
                _ = SaveDeviceLastSeenAsync(connection);
            }

            SafeClose(connection.Client);

            _softwareClientPortsRegistry.Remove(port);

            return true;
        }

        public bool RemoveExternalConnection(int port)
        {
            if (!_softwareConnections.TryRemove(port, out var connection))
                return false;

            SafeClose(connection.Client);

            return true;
        }

        public bool RegisterDeviceConnection(
            int tcpPort,
            int commonPort,
            TcpClient client)
        {
            // A null client or a port of zero or below returns false before any map changes.
            if (client == null || tcpPort <= 0 || commonPort <= 0)
                return false;

            var wrapper = new ConnectionWrapper(client, commonPort);

            ConnectionWrapper old = null;
            // The update delegate records the wrapper being replaced, if there is one, so it can
            // be closed after the swap.
            _deviceConnections.AddOrUpdate(
             commonPort,
             wrapper,
             (_, existing) =>
             {
                 old = existing;
                 return wrapper;
             });
            // A replaced wrapper is removed from the index and closed without saving last-seen.
            // Example: the device on common port 5001 reconnects through listener 4000. The old
            // wrapper is closed, and the index ends with 4000 → 5001 → the new wrapper.
            if (old != null)
            {
                RemoveFromTcpIndex(old);
                SafeClose(old.Client);
            }

            var inner = _deviceConnectionsByTcpPort
                .GetOrAdd(tcpPort, _ => new ConcurrentDictionary<int, ConnectionWrapper>());

            inner[commonPort] = wrapper;

            return true;
        }

        public bool RegisterExternalConnection(
            int port,
            TcpClient client)
        {
            var wrapper = new ConnectionWrapper(client, port);

            // Replacing an existing software connection closes the old client inside the update
            // delegate. AddOrUpdate returns the stored wrapper, and that is the new one on both
            // paths, so the comparison is true for a new port and for a replacement alike.
            var added = _softwareConnections.AddOrUpdate(
                port,
                wrapper,
                (_, old) =>
                {
                    SafeClose(old.Client);

                    return wrapper;
                });

            return added == wrapper;
        }

        public void RemoveAllConnectionsByTcpPort(int tcpPort)
        {
            // Removing the whole group first means only one caller receives it, so each wrapper in
            // it is processed once.
            if (_deviceConnectionsByTcpPort.TryRemove(tcpPort, out var group))
            {
                // The group is copied before the loop. Each wrapper that still holds its common
                // port in the main map is then removed from it, has its last-seen saved in the
                // background and is closed; a newer connection under that port, on another
                // listener, stays. There is no reason check here, so the save always happens.
                foreach (var wrapper in group.Values.ToArray())
                {
                    if (!_deviceConnections.TryRemove(new KeyValuePair<int, ConnectionWrapper>(wrapper.CommonPort, wrapper)))
                        continue;

                    _ = SaveDeviceLastSeenAsync(wrapper);

                    SafeClose(wrapper.Client);
                }
            }
        }

        /// <summary>
        /// Scans every listener group and removes the entry only if it is this exact wrapper
        /// object, so a newer wrapper under the same common port stays indexed. A group left empty
        /// is dropped.
        /// </summary>
        private void RemoveFromTcpIndex(ConnectionWrapper wrapper)
        {
            foreach (var entry in _deviceConnectionsByTcpPort)
            {
                var group = entry.Value;

                if (!group.TryGetValue(wrapper.CommonPort, out var indexed) || !ReferenceEquals(indexed, wrapper))
                    continue;

                group.TryRemove(wrapper.CommonPort, out _);

                if (group.IsEmpty)
                {
                    _deviceConnectionsByTcpPort.TryRemove(entry.Key, out _);
                }
            }
        }

        /// <summary>
        /// Errors are swallowed because every caller discards the returned task, so nothing would
        /// ever observe them.
        /// </summary>
        private async Task SaveDeviceLastSeenAsync(ConnectionWrapper connection)
        {
            try
            {
                // A scope per save gives the status service and its dependencies a lifetime that
                // ends with this call.
                using var scope = _scopeFactory.CreateScope();

                var deviceService = scope.ServiceProvider.GetRequiredService<IDeviceConnectionStatusService>();
                await deviceService.SaveLastSeenAsync(connection.CommonPort, connection.LastSeenTime);
            }
            catch
            {
            }

        }

        /// <summary>
        /// Each step has its own try, so a failed shutdown or close still lets the later steps run.
        /// Shutdown(Both) stops sending and receiving before the socket is released.
        /// </summary>
        private static void SafeClose(TcpClient client)
        {
            try { client.Client?.Shutdown(SocketShutdown.Both); } catch { }
            try { client.Close(); } catch { }
            try { client.Dispose(); } catch { }
        }

        public bool ContainsDeviceConnection(int port)
        {
            return _deviceConnections.ContainsKey(port);
        }

        public bool ContainsExternalConnection(int port)
        {
            return _softwareConnections.ContainsKey(port);
        }
    }
}
