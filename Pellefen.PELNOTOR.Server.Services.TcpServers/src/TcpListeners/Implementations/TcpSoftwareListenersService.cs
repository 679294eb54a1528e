/*
 * Opens and closes software listeners to follow the software client ports registry. On start it
 * subscribes to the registry's add and remove events and then opens a listener for each port
 * already registered; each accepted client gets a software handler from the factory. Stopping
 * unsubscribes and closes all listeners.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Factory.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.SoftwareTcpListenerRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpClientHandlers.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.TcpListeners.Implementations;

public class TcpSoftwareListenersService : IHostedService, IDisposable
{
    private readonly ISoftwareClientPortsRegistry _registry;
    private readonly IClientHandlerServiceFactory _factory;
    private readonly TcpListenersManager _manager;

    public TcpSoftwareListenersService(ISoftwareClientPortsRegistry registry, IClientHandlerServiceFactory factory,
        ILogger<TcpSoftwareListenersService> logger)
    {
        _registry = registry;
        _factory = factory;
        _manager = new TcpListenersManager(logger, CreateSoftwareHandler);
    }

    private ITcpClientHandlerService CreateSoftwareHandler(System.Net.Sockets.TcpClient client)
    {
        return _factory.CreateSoftwareHandlerService(client);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscribing before reading the current ports means a port added in between can reach
        // AddPortAsync twice, which the manager ignores for a port already listening.
        _registry.PortAdded += OnPortAdded;
        _registry.PortRemoved += OnPortRemoved;

        foreach (var port in _registry.GetPorts())
        {
            // The returned task is not awaited; AddPortAsync handles a busy port itself by logging
            // it and dropping the entry.
            _manager.AddPortAsync(port, cancellationToken);
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    private async void OnPortAdded(int port)
    {
        await _manager.AddPortAsync(port);
    }

    private void OnPortRemoved(int port)
    {
        _manager.RemovePort(port);
    }

    public void Dispose()
    {
        _registry.PortAdded -= OnPortAdded;
        _registry.PortRemoved -= OnPortRemoved;
        _manager.Dispose();
    }
}
