/*
 * Handles one connection accepted on a software port. It resolves a logger and a connection bridge
 * from a fresh DI scope, records the client in the connection registry under the local port it
 * arrived on, and then awaits the bridge's commutation for that port.
 */
using System.Net;
using System.Net.Sockets;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Routing;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpClientHandlers.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.TcpClientHandlers.Implementations;

public class TcpSoftwareClientHandlerService : ITcpClientHandlerService
{
    private IServiceScopeFactory _scopeFactory;
    private IConnectionRegistry _connectionRegistry;

    public TcpSoftwareClientHandlerService(IServiceScopeFactory scopeFactory, IConnectionRegistry connectionRegistry)
    {
        this._scopeFactory = scopeFactory;
        this._connectionRegistry = connectionRegistry;
    }

    public async Task ProcessClientDataStream(TcpClient client, CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        var logger = services.GetRequiredService<ILogger<TcpSoftwareClientHandlerService>>();
        var bridge = services.GetRequiredService<IConnectionBridge>();

        // A client whose remote endpoint is not an IP endpoint is closed without any logging.
        if (client.Client.RemoteEndPoint is not IPEndPoint)
        {
            client.Close();
            return;
        }
        
        // The local port is the key the registry and the bridge use to find this connection;
        // without an IP local endpoint the method logs an error and returns.
        if (client.Client.LocalEndPoint is not IPEndPoint localEndPoint)
        {
            logger.LogError("Failed to get local endpoint for client");
            return;
        }

        var port = localEndPoint.Port;
        _connectionRegistry.RegisterExternalConnection(port, client);
        // The scope, and so the bridge it supplied, stays alive until commutation finishes,
        // because the using declaration ends with the method.
        await bridge.StartCommutate(port, cancellationToken);
    }
}
