/*
 * Owns one TcpListener per port, bound to all local addresses, and passes every accepted client to
 * a handler made by the supplied delegate. AddPortAsync starts a listener and a background accept
 * loop. Each accepted client is processed on its own task, so a slow client does not block
 * accepting. RemovePort and Dispose stop and dispose the listeners they hold.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpClientHandlers.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.TcpListeners;

public class TcpListenersManager : IDisposable
{
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<int, TcpListener> _listeners = new();
    private Func<TcpClient, ITcpClientHandlerService> _createHandler { get; set; }

    public TcpListenersManager(ILogger logger, Func<TcpClient, ITcpClientHandlerService> createHandler)
    {
        _logger = logger;
        _createHandler = createHandler;
    }

    public async Task AddPortAsync(int port, CancellationToken token = default)
    {
        // ContainsKey skips a repeated port early; TryAdd still guards the race where two callers
        // pass that check for one port.
        if (_listeners.ContainsKey(port)) return;

        var listener = new TcpListener(IPAddress.Any, port);
        if (!_listeners.TryAdd(port, listener)) return;

        try
        {
            listener.Start();
            _logger.LogInformation("Started listening on port {Port}", port);

            // The accept loop runs in the background, so the method returns once the listener has
            // started.
            _ = Task.Run(() => AcceptClientsAsync(listener, token), token);
            await Task.CompletedTask;
        }
        catch (SocketException)
        {
            // A SocketException from Start, such as a port already in use, removes the entry so
            // that a later call can try the port again.
            _logger.LogError("Port {port} is already occupied", port);
            _listeners.TryRemove(port, out _);
            listener.Dispose();
        }
    }

    public void RemovePort(int port)
    {
        if (_listeners.TryRemove(port, out var listener))
        {
            listener.Stop();
            listener.Dispose();
            _logger.LogInformation("Stopped listening on port {Port}", port);
        }
    }

    public IEnumerable<int> GetPorts() => _listeners.Keys;

    private async Task AcceptClientsAsync(TcpListener listener, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(token);
                // Each client is handled on its own task; handler exceptions are logged in
                // HandleClientAsync instead of ending this loop.
                _ = Task.Run(() => HandleClientAsync(client, token), token);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Listener on port {Port} cancelled", ((IPEndPoint)listener.LocalEndpoint).Port);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Accept error on port {Port}", ((IPEndPoint)listener.LocalEndpoint).Port);
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken token)
    {
        var clientId = client.Client.RemoteEndPoint?.ToString();

        try
        {
            // A new handler is created for each client; if creating or running it throws, the
            // client is closed here.
            await _createHandler(client).ProcessClientDataStream(client, token);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Client {ClientId} processing error", clientId);
            client.Close();
        }
    }

    public void Dispose()
    {
        foreach (var listener in _listeners.Values)
        {
            listener.Stop();
            listener.Dispose();
        }

        _listeners.Clear();
    }
}
