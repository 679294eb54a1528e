/*
 * Relays bytes in both directions between a device and a software client that are registered under
 * the same commutate port, and records the traffic of the exchange. StartCommutate looks up both
 * connections in the connection registry, claims each one with TryEnter, creates a commutation
 * session for the port and runs two copy loops at once, one for each direction. The two loops
 * share a linked cancellation token and a completion source that keeps the first stop reason. When
 * either loop ends, the other is cancelled and awaited, HandleStop closes and unregisters
 * connections according to that reason, and the session's summed traffic is saved through a scoped
 * IDeviceTrafficService. Both connections are released with Exit only after all of this has
 * finished.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionsService.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers.TrafficCalculator;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpCommutationSessions;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpCommutationSessions.Interfaces;
using System.Buffers;
using System.Net.Sockets;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.Routing
{
    /// <summary>
    /// Provides a high-performance, bidirectional bridge for routing data between a commutation device and software.
    /// </summary>
    /// <remarks>
    /// This class manages the core data flow after a commutation session is established. It responsibilities include:
    /// <list type="bullet">
    /// <item>Pairing and managing lifecycle of TCP connections for both the device and software.</item>
    /// <item>Ensuring thread-safe access to connections via `TryEnter()` and `Exit()` calls on `ConnectionWrapper`.</item>
    /// <item>Performing full-duplex communication, where data flows in both directions simultaneously.</item>
    /// <item>Accounting for network-level data transfer, including header overhead, for accurate traffic monitoring.</item>
    /// <item>Handling disconnection events for either party and ensuring graceful cleanup and fault tolerance.</item>
    /// <item>Utilizing `ArrayPool` for optimized memory allocation in the data stream to minimize performance impact.</item>
    /// </list>
    /// </remarks>
    public class ConnectionBridge : IConnectionBridge
    {
        /// <summary>
        /// Service for managing active device and software connections.
        /// </summary>
        private readonly IConnectionRegistry _connectionRegistry;

        /// <summary>
        /// Service for managing active commutation sessions.
        /// </summary>
        private readonly ICommutationSessionRegistry _commutationSessionRegistry;

        /// <summary>
        /// Service for calculating network traffic with overhead.
        /// </summary>
        private readonly ITrafficCalculator _trafficCalculator;

        /// <summary>
        /// Factory for creating database operation scopes.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;

        /// <summary>
        /// Service for logging operational events.
        /// </summary>
        private readonly ILogger<ConnectionBridge> _logger;

        /// <summary>
        /// Initializes a new instance of the ConnectionBridge class.
        /// </summary>
        /// <param name="connectionRegistry">Service for managing connections.</param>
        /// <param name="commutationSessionRegistry">Service for managing commutation sessions.</param>
        /// <param name="trafficCalculator">Service for calculating network traffic.</param>
        /// <param name="scopeFactory">Factory for creating operation scopes.</param>
        /// <param name="logger">Service for logging operational events.</param>
        public ConnectionBridge(
            IConnectionRegistry connectionRegistry,
            ICommutationSessionRegistry commutationSessionRegistry,
            ITrafficCalculator trafficCalculator,
            IServiceScopeFactory scopeFactory,
            ILogger<ConnectionBridge> logger)
        {
            _connectionRegistry = connectionRegistry;
            _commutationSessionRegistry = commutationSessionRegistry;
            _trafficCalculator = trafficCalculator;
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        /// <summary>
        /// Starts the commutation process for a specific port between device and software client.
        /// </summary>
        /// <param name="commutatePort">Port for commutation</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task StartCommutate(int commutatePort, CancellationToken cancellationToken = default)
        {
            // Both lookups use the same port number, because a device and its software client are
            // paired only by the port they were registered under.
            var deviceWrapper = _connectionRegistry.GetDeviceConnection(commutatePort);
            var softwareWrapper = _connectionRegistry.GetExternalConnection(commutatePort);

            _logger.LogDebug("Starting commutation on port {commutatePort}", commutatePort);

            // If either side is missing or no longer connected, the call returns before claiming
            // anything, so there is nothing to release.
            if (deviceWrapper == null || !deviceWrapper.Connected)
            {
                _logger.LogDebug("No active device connection found for port {commutatePort}", commutatePort);
                return;
            }

            if (softwareWrapper == null || !softwareWrapper.Connected)
            {
                _logger.LogDebug("No active software client connection found for port {commutatePort}", commutatePort);
                return;
            }

            // The device is claimed first and the software second. A wrapper that cannot be
            // claimed makes this call return instead of waiting.
            if (!deviceWrapper.TryEnter())
            {
                _logger.LogDebug("Device connection on port {commutatePort} is busy, cannot start commutation", commutatePort);
                return;
            }

            // If the software side cannot be claimed, the device claim taken just above is
            // released here, because the finally block below is not entered on this path.
            if (!softwareWrapper.TryEnter())
            {
                deviceWrapper.Exit();
                _logger.LogDebug("Software connection on port {commutatePort} is busy, cannot start commutation", commutatePort);
                return;
            }

            try
            {
                var deviceClient = deviceWrapper.Client;
                var softwareClient = softwareWrapper.Client;

                // Disables Nagle's algorithm on both sockets, so small frames are sent as soon as
                // they are written instead of being batched.
                deviceClient.NoDelay = true;
                softwareClient.NoDelay = true;

                var deviceStream = deviceClient.GetStream();
                var softwareStream = softwareClient.GetStream();

                // The linked source lets this method stop the surviving direction after the first
                // one ends, while cancelling cancellationToken from outside still stops both.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // This session collects per-direction traffic for this port; HandleStop later
                // removes it by the same port and saves its totals.
                var commutationSession = _commutationSessionRegistry.Create(commutatePort);

                _logger.LogDebug("Starting commutation for port {commutatePort}", commutatePort);

                // Both copy loops share this source and set it with TrySetResult, so only the
                // first reason recorded by either direction is kept.
                var stopReasonTcs = new TaskCompletionSource<StopReason>();

                // Both directions start at once and run concurrently. The bool says which side
                // owns the input stream, and that decides which traffic counter is used and which
                // stop reason is returned.
                var deviceToSoftware = CopyStreamWithStopReasonAsync(
                    deviceStream, softwareStream, commutationSession, true, commutatePort, stopReasonTcs, cts.Token);
                var softwareToDevice = CopyStreamWithStopReasonAsync(
                    softwareStream, deviceStream, commutationSession, false, commutatePort, stopReasonTcs, cts.Token);

                // The direction that finishes first decides the stop reason. For example, when a
                // device closes its socket, device-to-software ends with DeviceDisconnected while
                // software-to-device is still waiting in ReadAsync.
                var completedTask = await Task.WhenAny(deviceToSoftware, softwareToDevice);

                StopReason reason;
                try
                {
                    reason = await completedTask;
                }
                catch (Exception ex)
                {
                    // A faulted loop writes its reason into the completion source before
                    // rethrowing, so that recorded reason is used here; Error is only the fallback
                    // when no reason has been recorded.
                    _logger.LogDebug(ex, "Error in completed task for port {commutatePort}", commutatePort);
                    reason = stopReasonTcs.Task.IsCompleted
                        ? await stopReasonTcs.Task
                        : StopReason.Error;
                }

                // Cancelling the linked token pulls the other loop out of its pending read or
                // write so that it can finish.
                cts.Cancel();

                try
                {
                    // Waits for both loops so that their pooled buffers are returned and neither
                    // stream is still in use when HandleStop closes the clients. A fault here is
                    // only logged, because the stop reason has already been decided.
                    await Task.WhenAll(deviceToSoftware, softwareToDevice);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Non-critical error while waiting for second task to complete on port {commutatePort}", commutatePort);
                }

                await HandleStop(commutatePort, reason, deviceClient, softwareClient);

                _logger.LogDebug("Commutation finished for port {commutatePort} with reason: {reason}", commutatePort, reason);
            }
            finally
            {
                // Runs on every path once both claims have succeeded, including when HandleStop or
                // the traffic save throws.
                deviceWrapper.Exit();
                softwareWrapper.Exit();
            }
        }

        /// <summary>
        /// Copies data between two streams while tracking traffic and monitoring for disconnections.
        /// </summary>
        /// <param name="input">Input stream to read from</param>
        /// <param name="output">Output stream to write to</param>
        /// <param name="commutationSession">Session for traffic tracking</param>
        /// <param name="isDeviceSide">Whether the input stream is from device (true) or software (false)</param>
        /// <param name="port">TCP port for logging reference</param>
        /// <param name="stopReasonTcs">Task completion source for stop reason</param>
        /// <param name="ct">Cancellation token</param>
        private async Task<StopReason> CopyStreamWithStopReasonAsync(
            NetworkStream input,
            NetworkStream output,
            CommutationSession commutationSession,
            bool isDeviceSide,
            int port,
            TaskCompletionSource<StopReason> stopReasonTcs,
            CancellationToken ct)
        {
            // Wraps the copy loop so that every exit, normal or by exception, records a stop
            // reason in the shared completion source before the task completes. The exception is
            // still rethrown, so the caller sees a faulted task.
            try
            {
                var reason = await CopyStreamInternalAsync(input, output, commutationSession, isDeviceSide, port, ct);
                stopReasonTcs.TrySetResult(reason);
                return reason;
            }
            catch (Exception ex)
            {
                // Aborted connections and disposed streams blame the input side, cancellation
                // gives Cancelled, and any other exception gives Error.
                var reason = DetermineStopReasonFromException(ex, isDeviceSide);
                stopReasonTcs.TrySetResult(reason);
                _logger.LogWarning(ex, "Error in CopyStream for {Side} on port {Port}",
                    isDeviceSide ? "device" : "software",
                    port);
                throw;
            }
        }

        /// <summary>
        /// Performs the actual data copying between streams.
        /// </summary>
        /// <param name="input">Input stream to read from</param>
        /// <param name="output">Output stream to write to</param>
        /// <param name="commutationSession">Session for traffic tracking</param>
        /// <param name="isDeviceSide">Whether the input stream is from device (true) or software (false)</param>
        /// <param name="port">Tcp port reference</param>
        /// <param name="ct">Cancellation token</param>
        private async Task<StopReason> CopyStreamInternalAsync(
            NetworkStream input,
            NetworkStream output,
            CommutationSession commutationSession,
            bool isDeviceSide,
            int port,
            CancellationToken ct)
        {
            // Rent returns an array of at least 2048 bytes, possibly larger, and each read may
            // fill its full length. The array goes back to the pool in the finally block on every
            // exit but a write timeout, whose abandoned write may still be reading it.
            var buffer = ArrayPool<byte>.Shared.Rent(2048);
            // The server-side local port of the input socket, used only to tag log lines.
            var localPort = ((System.Net.IPEndPoint)input.Socket.LocalEndPoint!).Port;
            _logger.LogDebug("Starting CopyStream for {Side} on local port {Port}",
                isDeviceSide ? "device" : "software",
                localPort);

            try
            {
                // The loop normally ends through a return on disconnect, write timeout or
                // cancellation; this check only catches cancellation that arrives between
                // iterations.
                while (!ct.IsCancellationRequested)
                {
                    int bytesRead;
                    try
                    {
                        bytesRead = await input.ReadAsync(buffer, ct);
                    }
                    catch (IOException ex) when (IsConnectionAborted(ex))
                    {
                        _logger.LogDebug(ex, "Connection aborted for {Side} on port {Port}",
                            isDeviceSide ? "device" : "software",
                            port);
                        // A socket that is reset, aborted or timed out during a read means the
                        // sending side is gone, so the reason names the input side.
                        return isDeviceSide ? StopReason.DeviceDisconnected : StopReason.SoftwareDisconnected;
                    }
                    catch (ObjectDisposedException)
                    {
                        _logger.LogDebug("Stream disposed for {Side} on port {Port}",
                            isDeviceSide ? "device" : "software",
                            port);
                        return isDeviceSide ? StopReason.DeviceDisconnected : StopReason.SoftwareDisconnected;
                    }

                    // Zero bytes read means the peer has closed the input side in an orderly way.
                    if (bytesRead == 0)
                    {
                        _logger.LogDebug("{Side} on port {Port} closed connection (bytesRead == 0)",
                            isDeviceSide ? "Device" : "Software",
                            port);
                        return isDeviceSide ? StopReason.DeviceDisconnected : StopReason.SoftwareDisconnected;
                    }
                    
                    // Each read counts as one packet. With TrafficCalculator's 50-byte overhead,
                    // a 1000-byte read adds 1000 + 50 = 1050 bytes to this side's
                    // counter.
                    long totalTrafficBytes = _trafficCalculator.CalculateTotalTraffic(bytesRead);

                    // Traffic is charged to the side that sent it: device reads add to device
                    // traffic, and software reads add to software traffic.
                    if (isDeviceSide)
                        commutationSession.AddDeviceTraffic(totalTrafficBytes);
                    else
                        commutationSession.AddSoftwareTraffic(totalTrafficBytes);

                    _logger.LogDebug("[{Endpoint}] Received {Bytes} bytes from {Side}",
                        localPort,
                        bytesRead,
                        isDeviceSide ? "device" : "software");

                    try
                    {
                        // The write races a 10-second delay. If the delay wins, the receiving side
                        // is treated as disconnected, so the reason names the output side rather
                        // than the input side.
                        var writeTask = output.WriteAsync(buffer, 0, bytesRead, ct);
                        var timeoutTask = Task.Delay(10000, ct);

                        if (await Task.WhenAny(writeTask, timeoutTask) != writeTask)
                        {
                            _logger.LogDebug("Write timeout to {Side} on port {Port}",
                                isDeviceSide ? "software" : "device",
                                port);
                            buffer = null;
                            return isDeviceSide ? StopReason.SoftwareDisconnected : StopReason.DeviceDisconnected;
                        }

                        // Awaiting the finished write passes any exception it raised to the
                        // handler below.
                        await writeTask;
                    }
                    catch (IOException ex) when (IsConnectionAborted(ex))
                    {
                        // Write failures also blame the output side. IOExceptions that are not
                        // connection aborts pass up to CopyStreamWithStopReasonAsync, which turns
                        // them into Error.
                        _logger.LogDebug(ex, "Failed to write to {Side} on port {Port}",
                            isDeviceSide ? "software" : "device",
                            port);
                        return isDeviceSide ? StopReason.SoftwareDisconnected : StopReason.DeviceDisconnected;
                    }
                }

                _logger.LogDebug("CopyStream for {Side} on port {Port} cancelled",
                    isDeviceSide ? "device" : "software",
                    port);
                return StopReason.Cancelled;
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown from a read, a write or the delay reports Cancelled rather
                // than an error.
                _logger.LogDebug("CopyStream for {Side} on port {Port} cancelled via token",
                    isDeviceSide ? "device" : "software",
                    port);
                return StopReason.Cancelled;
            }
            finally
            {
                if (buffer != null)
                    ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        /// <summary>
        /// Determines if an IOException represents a connection abortion.
        /// </summary>
        /// <param name="ex">The IOException to check</param>
        private bool IsConnectionAborted(IOException ex)
        {
            // Only an IOException wrapping a SocketException with ConnectionReset,
            // ConnectionAborted or TimedOut counts. Any other inner exception, or none, returns
            // false.
            return ex.InnerException is SocketException socketEx &&
                   (socketEx.SocketErrorCode == SocketError.ConnectionReset ||
                    socketEx.SocketErrorCode == SocketError.ConnectionAborted ||
                    socketEx.SocketErrorCode == SocketError.TimedOut);
        }

        /// <summary>
        /// Determines the appropriate stop reason from an exception.
        /// </summary>
        /// <param name="ex">The exception that occurred</param>
        /// <param name="isDeviceSide">Whether the error occurred on the device side</param>
        private StopReason DetermineStopReasonFromException(Exception ex, bool isDeviceSide)
        {
            // Uses the same disconnect tests as the copy loop's own catch blocks, so a reason
            // recorded from an escaped exception matches what the loop would have returned.
            return ex switch
            {
                IOException ioEx when IsConnectionAborted(ioEx)
                    => isDeviceSide ? StopReason.DeviceDisconnected : StopReason.SoftwareDisconnected,
                ObjectDisposedException
                    => isDeviceSide ? StopReason.DeviceDisconnected : StopReason.SoftwareDisconnected,
                OperationCanceledException
                    => StopReason.Cancelled,
                _ => StopReason.Error
            };
        }

        /// <summary>
        /// Handles the cleanup after commutation stops.
        /// </summary>
        /// <param name="port">TCP port</param>
        /// <param name="reason">Reason for stopping</param>
        /// <param name="device">Device TCP client</param>
        /// <param name="software">Software TCP client</param>
        private async Task HandleStop(int port, StopReason reason, TcpClient device, TcpClient software)
        {
            // Update last seen time before closing connections
            var deviceWrapper = _connectionRegistry.GetDeviceConnection(port);
            // If the registry no longer holds a device wrapper for this port, no timestamp is
            // written.
            if (deviceWrapper != null)
            {
                deviceWrapper.LastSeenTime = DateTime.Now;
            }

            // Only the two disconnect reasons close sockets. A lost device closes and unregisters
            // both ends, while a lost software client closes and unregisters only the software end
            // and leaves the device registered. Cancelled and Error close and unregister nothing.
            switch (reason)
            {
                case StopReason.DeviceDisconnected:
                    SafeClose(device);
                    SafeClose(software);
                    _connectionRegistry.RemoveDeviceConnection(port, ConnectionCloseReason.Disconnected);
                    _logger.LogInformation("Commutation on port {port} was interrupted due to a broken connection with the device.", port);
                    _connectionRegistry.RemoveExternalConnection(port);
                    break;

                case StopReason.SoftwareDisconnected:
                    SafeClose(software);
                    _connectionRegistry.RemoveExternalConnection(port);
                    break;
            }

            // Runs for every reason. If a session exists for the port, it is removed and its two
            // counters are summed into one saved figure; for example, 1050 device bytes and 300
            // software bytes save 1350.
            if (_commutationSessionRegistry.Remove(port, out var commutationSession))
            {
                long totalTraffic =
                    commutationSession.DeviceTrafficBytes +
                    commutationSession.SoftwareTrafficBytes;

                // A fresh scope gives IDeviceTrafficService its scoped dependencies for this
                // single save and disposes them afterwards.
                using var scope = _scopeFactory.CreateScope();
                var deviceTrafficService = scope.ServiceProvider.GetRequiredService<IDeviceTrafficService>();
                await deviceTrafficService.SaveTrafficAsync(port, totalTraffic);
            }
        }

        /// <summary>
        /// Safely closes a TCP client and all its resources.
        /// This method should be called only when no other threads are using the client.
        /// </summary>
        /// <param name="client">TCP client to close. Can be null.</param>
        private void SafeClose(TcpClient client)
        {
            // Close and Dispose are wrapped separately, so a failure in either one is ignored and
            // the other still runs.
            try { client.Close(); } catch { }
            try { client.Dispose(); } catch { }
        }

        /// <summary>
        /// Represents the reason why data transmission stopped during a session.
        /// </summary>
        private enum StopReason
        {
            /// <summary>Device disconnected from server</summary>
            DeviceDisconnected,
            /// <summary>Software client disconnected from server</summary>
            SoftwareDisconnected,
            /// <summary>Session was cancelled by server</summary>
            Cancelled,
            /// <summary>An error occurred during data transfer</summary>
            Error
        }
    }
}
