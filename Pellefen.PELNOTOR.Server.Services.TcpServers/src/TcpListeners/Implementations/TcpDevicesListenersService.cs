/*
 * Runs in the background and keeps device listeners in step with the stored list of listened
 * ports. Every two seconds it reads all stored ports in a fresh scope. It then starts a listener
 * for each stored port not yet open and stops each open listener whose port is gone, also dropping
 * all connections registered on that port. Accepted clients go to device handlers from the handler
 * factory.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Factory.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpClientHandlers.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpDevicePorts.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.TcpListeners.Implementations;

public class TcpDevicesListenersService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IClientHandlerServiceFactory _factory;
    private readonly TcpListenersManager _manager;
    private readonly ILogger _logger;
    private readonly IConnectionRegistry _connectionRegistry;

    public TcpDevicesListenersService(IServiceScopeFactory scopeFactory, IClientHandlerServiceFactory factory, ILogger<TcpDevicesListenersService> logger, IConnectionRegistry connectionRegistry)
    {
        _scopeFactory = scopeFactory;
        _factory = factory;
        _connectionRegistry = connectionRegistry;
        _logger = logger;
        // The manager calls CreateDeviceHandler for every accepted client, so each client gets its
        // own handler from the factory.
        _manager = new TcpListenersManager(logger, CreateDeviceHandler);
    }

    private ITcpClientHandlerService CreateDeviceHandler(System.Net.Sockets.TcpClient client)
    {
        return _factory.CreateDeviceHandlerService(client);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var listenedPortsService = scope.ServiceProvider.GetRequiredService<ITcpListenedPortsService>();
                // The stored count is passed as the page size with offset 0, so one call fetches
                // every stored port.
                var ports = (await listenedPortsService.GetTcpListenedPorts(await listenedPortsService
                    .GetListenedPortsCount())).Select(p => p.Port).ToList();

                var existing = _manager.GetPorts().ToHashSet();

                foreach (var p in ports.Except(existing))
                    await _manager.AddPortAsync(p, stoppingToken);

                foreach (var p in existing.Except(ports))
                {
                    _manager.RemovePort(p);
                    // Connections on a removed port are cleared after its listener stops, so no
                    // registry entries remain for a closed port.
                    _connectionRegistry.RemoveAllConnectionsByTcpPort(p);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the loop keeps running; the next pass retries the whole
                // sync.
                _logger.LogError(ex, "TCP listeners removing sync failed");
            }

            // The stored ports are read again after a pause, so the database is not queried in a
            // busy loop.
            await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
        }
    }

    public override void Dispose()
    {
        _manager.Dispose();
        base.Dispose();
    }
}
