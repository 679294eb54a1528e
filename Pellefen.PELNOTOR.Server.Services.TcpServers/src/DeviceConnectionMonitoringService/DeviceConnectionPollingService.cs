/*
 * Runs as a hosted background loop that pings every registered device socket each round and
 * removes those that stop answering. A round works on a snapshot of the registry. It skips clients
 * that are gone or disconnected, devices whose client port has a commutation session, and wrappers
 * already claimed. It then pings the remaining devices one at a time. A good ping refreshes the
 * wrapper's last-seen time. A failed one removes the connection through the registry, which closes
 * the socket and saves that time.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Pellefen.PELNOTOR.Server.Models.Settings;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpCommutationSessions.Interfaces;
using System.Net.Sockets;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionMonitoringService
{
    public class DeviceConnectionPollingService : BackgroundService
    {
        private readonly IConnectionRegistry _connectionRegistry;
        private readonly ICommutationSessionRegistry _commutationRegistry;
        private readonly ILogger<DeviceConnectionPollingService> _logger;

        private readonly AppSettings _appSettings;
        /// <summary>
        /// Read once in the constructor and used as the pause after each round ends. With a
        /// 30-second setting and a 48-second round, rounds start 78 seconds apart.
        /// </summary>
        private readonly TimeSpan? _pollInterval;

        public DeviceConnectionPollingService(
            IConnectionRegistry connectionRegistry,
            ICommutationSessionRegistry commutationRegistry,
            ILogger<DeviceConnectionPollingService> logger,
            IOptions<AppSettings> appSettings)
        {
            _connectionRegistry = connectionRegistry;
            _commutationRegistry = commutationRegistry;
            _logger = logger;
            _appSettings = appSettings.Value;
            _pollInterval = _appSettings.PollingDeviceConnectionsInterval;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogDebug("Device polling service started");

            while (!stoppingToken.IsCancellationRequested)
            {
                // A failure anywhere in a round is logged only at debug level, and the loop still
                // waits and starts the next round.
                try
                {
                    await PollAllDevices(stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Polling iteration failed");
                }

                await Task.Delay(_pollInterval!.Value, stoppingToken);
            }

            _logger.LogDebug("Device polling service stopped");
        }

        private async Task PollAllDevices(CancellationToken ct)
        {
            // ToList fixes the set for this round, so removals made while polling change the
            // registry and not the list being walked.
            var wrappers = _connectionRegistry.GetAllDeviceConnections().ToList();

            foreach (var wrapper in wrappers)
            {
                if (ct.IsCancellationRequested)
                    break;

                var client = wrapper.Client;
                // Such wrappers are skipped here, not removed, so they stay registered until some
                // other removal path takes them out.
                if (client == null || !wrapper.Connected)
                    continue;

                // The socket's local endpoint port is used for logs, while the commutation check and
                // removal use the wrapper's CommonPort, the client port that sessions are keyed by.
                int devicePort = ((System.Net.IPEndPoint)client.Client.LocalEndPoint).Port;

                // No ping byte is sent to a device whose client port has a commutation session.
                if (_commutationRegistry.TryGet(wrapper.CommonPort, out _))
                    continue;

                // When another poll still holds the wrapper, it is skipped this round.
                // PollDeviceAsync releases the claim in its finally block on every path.
                if (!wrapper.TryEnter())
                    continue;

                // Devices are awaited in turn, so one silent device delays the rest by up to 48
                // seconds: three 12-second timeouts plus pauses of 2, 4 and 6 seconds.
                await PollDeviceAsync(wrapper, devicePort, ct);
            }
        }

        /// <summary>
        /// Every failure path, including service cancellation, removes the wrapper with reason
        /// Disconnected, so its client is closed and its last-seen time saved.
        /// </summary>
        private async Task PollDeviceAsync(ConnectionWrapper wrapper, int port, CancellationToken globalCt)
        {
            try
            {
                var client = wrapper.Client;

                if (client == null || !wrapper.Connected)
                {
                    Remove(wrapper);
                    return;
                }

                if (!await CheckConnectionAliveAsync(client, port, globalCt))
                {
                    Remove(wrapper);
                    return;
                }

                // Local time, like the wrapper's initial value. This is the time saved when the
                // connection is later removed.
                wrapper.LastSeenTime = DateTime.Now;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation(
                    "Polling cancelled for port {Port}",
                    port);

                Remove(wrapper);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Unexpected error while polling port {Port}",
                    port);

                Remove(wrapper);
            }
            finally
            {
                wrapper.Exit();
            }
        }

        /// <summary>
        /// A false ping result or a SocketException both count as a dead connection.
        /// </summary>
        private async Task<bool> CheckConnectionAliveAsync(
            TcpClient client,
            int port,
            CancellationToken ct)
        {
            try
            {
                var socket = client.Client;

                return await TrySendPingAsync(socket, port, ct);
            }
            catch (SocketException)
            {
                _logger.LogWarning(
                    "Socket error on port {Port}",
                    port);

                return false;
            }
        }

        /// <summary>
        /// Sends one byte, making up to three attempts. Each attempt waits for the send or 12
        /// seconds, whichever comes first, and returns true as soon as the full byte is reported
        /// sent. A timeout, a short send or a SocketException leads to a pause of 2 × attempt
        /// seconds before the next try. Cancellation returns false instead of throwing.
        /// </summary>
        private async Task<bool> TrySendPingAsync(
            Socket socket,
            int port,
            CancellationToken ct)
        {
            const int maxAttempts = 3;
            var pingBuffer = new byte[1];

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    var sendTask = socket.SendAsync(
                        pingBuffer,
                        SocketFlags.None,
                        ct).AsTask();

                    var timeoutTask = Task.Delay(
                        TimeSpan.FromSeconds(12),
                        ct);

                    var completed = await Task.WhenAny(sendTask, timeoutTask);

                    if (completed != sendTask)
                    {
                        _logger.LogWarning(
                            "Timeout on port {Port}, attempt {Attempt}",
                            port,
                            attempt);
                    }
                    else
                    {
                        // sendTask has already finished, so this await only yields the byte count
                        // or rethrows the send's exception into the catches below.
                        int sent = await sendTask;

                        if (sent == pingBuffer.Length)
                        {
                            _logger.LogDebug(
                                "Ping success port {Port}, attempt {Attempt}",
                                port,
                                attempt);

                            return true;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.LogWarning(
                        "Cancelled on port {Port}, attempt {Attempt}",
                        port,
                        attempt);

                    return false;
                }
                catch (SocketException)
                {
                    _logger.LogWarning(
                        "Socket error on port {Port}, attempt {Attempt}",
                        port,
                        attempt);
                }

                // This pause also runs after the third failure, so a fully failed ping waits an
                // extra 6 seconds before returning false.
                try
                {
                    await Task.Delay(
                        TimeSpan.FromSeconds(2 * attempt),
                        ct);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Goes through the registry with reason Disconnected. The registry saves last-seen, closes
        /// the client and drops the port from the software client ports registry. A wrapper that a
        /// reconnection of the device has already replaced (and closed) is left alone, so the new
        /// connection on the same common port stays.
        /// </summary>
        private void Remove(ConnectionWrapper wrapper)
        {
            if (!ReferenceEquals(_connectionRegistry.GetDeviceConnection(wrapper.CommonPort), wrapper))
                return;

            _connectionRegistry.RemoveDeviceConnection(
                wrapper.CommonPort,
                ConnectionCloseReason.Disconnected);
        }
    }
}
