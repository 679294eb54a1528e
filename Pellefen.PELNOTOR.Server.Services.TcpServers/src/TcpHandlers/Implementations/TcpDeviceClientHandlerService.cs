/*
 * Handles a connection accepted on a device port. It first closes the client if the blacklist
 * shows its IP has reached the failure limit, then reads serial numbers from the stream and gives
 * a connection manager for the client to IConnectedDeviceHandler, which returns the matching
 * devices. Each device with a client port gets that port added to the software-port registry,
 * whose event the software listeners service follows, and a device connection registered under the
 * server port and software port. Success deletes the blacklist record; receiving no serial numbers
 * counts one failure attempt and closes the client.
 */
using System.Net;
using System.Net.Sockets;
using Pellefen.Common.Utils.Communication.Connections;
using Pellefen.Common.Utils.Communication.Connections.Configurations;
using Pellefen.PELNOTOR.LorraVik.Executor;
using Pellefen.PELNOTOR.Server.Models.IpBlacklist;
using Pellefen.PELNOTOR.Server.Services.IpBlacklist.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers.SerialNumberReader;
using Pellefen.PELNOTOR.Server.Services.TcpServers.SoftwareTcpListenerRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpClientHandlers.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.TcpHandlers.Implementations;

public class TcpDeviceClientHandlerService : ITcpClientHandlerService
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// A value of -1 turns off both the blacklist check and failure counting.
    /// </summary>
    private readonly int _maxFailureAttempts;
    private readonly IConnectionRegistry _connectionRegistry;
    private readonly ISoftwareClientPortsRegistry _softwarePortsRegistry;
    private readonly ILogger<TcpDeviceClientHandlerService> _logger;
    private readonly ISerialNumberReader _serialNumberReader;

    public TcpDeviceClientHandlerService(IServiceScopeFactory scopeFactory,
        int maxFailureAttempts,
        IConnectionRegistry connectionRegistry, ISoftwareClientPortsRegistry softwarePortsRegistry,
        ILogger<TcpDeviceClientHandlerService> logger,
        ISerialNumberReader serialNumberReader)
    {
        _scopeFactory = scopeFactory;
        _maxFailureAttempts = maxFailureAttempts;
        _connectionRegistry = connectionRegistry;
        _softwarePortsRegistry = softwarePortsRegistry;
        _logger = logger;
        _serialNumberReader = serialNumberReader;
    }

    public async Task ProcessClientDataStream(TcpClient client, CancellationToken cancellationToken)
    {
        var remoteEndPoint = client.Client.RemoteEndPoint;
        
        // Non-IP remote endpoints are closed at once, before any blacklist lookup.
        if (remoteEndPoint is not IPEndPoint endPoint)
        {
            client.Close();
            return;
        }

        BlacklistedIpRecord? record;
        // The lookup uses its own short scope; the record found is kept so that a later success
        // can delete it.
        using (var blacklistScope = _scopeFactory.CreateScope())
        {
            var blacklistedService = blacklistScope.ServiceProvider.GetRequiredService<IBlacklistedIpService>();
            record = await blacklistedService.GetByIpAddress(endPoint.Address.ToString());

            // With a limit of 3, a record showing 3 or more failure attempts closes the client and
            // logs a warning, while 2 attempts still go through.
            if (_maxFailureAttempts != -1 && record is not null && record.FailureAttempts >= _maxFailureAttempts)
            {
                client.Close();
                _logger.LogWarning("Client {Address} in blacklist.", endPoint.Address);
                return;
            }
        }

        // Set only when DeviceNotFoundException is caught, so failure counting runs after the try
        // block rather than inside its catch.
        var deviceNotFoundDetected = 0;
        try
        {
            var stream = client.GetStream();
            var serialNumbers = await _serialNumberReader.ReadSerialNumbersFromStreamAsync(stream, cancellationToken);

            // An empty result writes an ASCII error line to the client and then throws
            // DeviceNotFoundException, which sends the connection to failure counting below.
            if (!serialNumbers.Any())
            {
                _logger.LogWarning("No serial numbers received from {Address}", endPoint.Address);
                var errorMessage =
                    System.Text.Encoding.ASCII.GetBytes("ERROR: No serial numbers\r\n");
                await stream.WriteAsync(errorMessage, 0, errorMessage.Length, cancellationToken);
                throw new DeviceNotFoundException();
            }

            // Get the local endpoint to determine which port this device connected to
            int serverPort = ((IPEndPoint)client.Client.LocalEndPoint).Port;

            // Keeps the client connected with 10-second read and write timeouts; on success this
            // method never closes the client.
            var connectionConfig = new TcpIpIncomingConnectionConfig()
            {
                Client = client,
                ReadTimeoutMs = 10000,
                WriteTimeoutMs = 10000,
                KeepConnected = true,
                AutoManagedConnection = false
            };

            var connectionManager = ConnectionsFactory.Create(connectionConfig);

            // This scope lives until the end of the try block, covering both the device handler
            // call and the blacklist delete.
            using var scope = _scopeFactory.CreateScope();
            var provider = scope.ServiceProvider;
            var connectedDeviceHandler = provider.GetRequiredService<IConnectedDeviceHandler>();
            var blacklistedService = provider.GetRequiredService<IBlacklistedIpService>();
            var devices =
                await connectedDeviceHandler.HandleConnectedRequest(connectionManager, serialNumbers,
                    endPoint.Address.ToString());

            foreach (var device in devices)
            {
                if (device.Model.ClientPort.HasValue)
                {
                    var softwarePort = device.Model.ClientPort.Value;

                    // A port that is not yet registered raises PortAdded on the registry; an
                    // already registered port is only logged, but the device connection is still
                    // registered below.
                    if (!_softwarePortsRegistry.Contains(softwarePort))
                    {
                        _softwarePortsRegistry.Add(softwarePort);
                        _logger.LogDebug("Software port {Port} registered for client {Address}.", softwarePort,
                            endPoint.Address);
                    }
                    else
                    {
                        _logger.LogWarning("Software port {Port} already registered. Skipping registration.",
                            softwarePort);
                    }

                    // Each device is keyed by the server port it connected on plus its software
                    // port, and all devices from this call share the same TcpClient.
                    _connectionRegistry.RegisterDeviceConnection(serverPort, softwarePort, client);
                    _logger.LogInformation("Device connection registered for port {Port}.", softwarePort);
                }
                else
                {
                    _logger.LogWarning("Client port is null for client {Address}. Skipping registration.",
                        endPoint.Address);
                }
            }

            // A blacklist record found earlier is deleted once devices are handled without error,
            // so the address starts over with no record.
            if (record is not null)
            {
                await blacklistedService.Delete(record.Id.Value);
                _logger.LogDebug("Client {Address} removed from blacklist after successful connection.",
                    endPoint.Address);
            }
        }
        catch (DeviceNotFoundException)
        {
            deviceNotFoundDetected = 1;
        }
        catch (Exception ex)
        {
            // Timeouts and IO errors close and dispose the client; any other exception is only
            // logged.
            if (ex is TimeoutException or IOException)
            {
                _logger.LogError(ex, "Client {Address} disconnected by operation timeout.", endPoint.Address);
                client.Close();
                client.Dispose();
            }
            else
            {
                _logger.LogError(ex, "Client {Address} handled with error: {Message}", endPoint.Address,
                    ex.Message + ex.InnerException?.Message);
            }
        }

        // Only the no-serial-numbers path reaches here; with the limit enabled it records one more
        // failure attempt in a new scope, and the returned record supplies the count that is
        // logged.
        if (deviceNotFoundDetected == 1)
        {
            _logger.LogError("Client {Address} disconnected because devices not found.", endPoint.Address);
            if (_maxFailureAttempts != -1)
            {
                using var blacklistScope = _scopeFactory.CreateScope();
                var blacklistedService = blacklistScope.ServiceProvider.GetRequiredService<IBlacklistedIpService>();
                record = await blacklistedService.RegisterFailureAttempt(endPoint.Address.ToString());
                _logger.LogError("Client {Address} has {Attempts} of {MaxFailureAttempts} failure attempts.",
                    endPoint.Address, record.FailureAttempts, _maxFailureAttempts);
            }

            // The client is closed whether or not failure counting is enabled.
            client.Close();
            client.Dispose();
        }
    }
}
