// Stand-in for the maker's device library (Pellefen.Common.Utils.*, Pellefen.Device.*): written from this project's callers, not the real library.
using Pellefen.Common.Utils.Communication.Connections.Configurations;

namespace Pellefen.Common.Utils.Communication.Connections;

public static class ConnectionsFactory
{
    /// <summary>
    /// Wraps an accepted TCP client; the caller keeps owning the client.
    /// </summary>
    public static IThreadSafeConnection Create(TcpIpIncomingConnectionConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (config.Client is null)
            throw new ArgumentException("The configuration has no TCP client.", nameof(config));

        return new TcpIpIncomingConnection(config);
    }
}

/// <summary>
/// Exchanges over the stream of an accepted TcpClient. Nothing reads the stream between
/// exchanges, so the owner may hand the same socket to someone else afterwards.
/// </summary>
internal sealed class TcpIpIncomingConnection : IThreadSafeConnection
{
    private readonly TcpIpIncomingConnectionConfig _config;
    private readonly SemaphoreSlim _exchangeLock = new(1, 1);

    public TcpIpIncomingConnection(TcpIpIncomingConnectionConfig config)
    {
        _config = config;
    }

    async Task<T> IThreadSafeConnection.ExchangeAsync<T>(byte[] request,
        Func<Stream, CancellationToken, Task<T>> readAnswer)
    {
        await _exchangeLock.WaitAsync();
        try
        {
            var client = _config.Client;
            if (!client.Connected)
                throw new IOException("The TCP client is not connected.");

            var stream = client.GetStream();
            DiscardStaleBytes(client, stream);

            using (var writeTimeout = CreateTimeout(_config.WriteTimeoutMs))
            {
                try
                {
                    await stream.WriteAsync(request, writeTimeout.Token);
                }
                catch (OperationCanceledException) when (writeTimeout.IsCancellationRequested)
                {
                    throw new TimeoutException($"Write did not finish within {_config.WriteTimeoutMs} ms.");
                }
            }

            using var readTimeout = CreateTimeout(_config.ReadTimeoutMs);
            try
            {
                return await readAnswer(stream, readTimeout.Token);
            }
            catch (OperationCanceledException) when (readTimeout.IsCancellationRequested)
            {
                throw new TimeoutException($"No answer within {_config.ReadTimeoutMs} ms.");
            }
        }
        finally
        {
            _exchangeLock.Release();
        }
    }

    /// <summary>
    /// Drops bytes already waiting on the socket, e.g. a late answer to an exchange that timed out.
    /// </summary>
    private static void DiscardStaleBytes(System.Net.Sockets.TcpClient client, Stream stream)
    {
        var buffer = new byte[256];
        while (client.Available > 0)
        {
            if (stream.Read(buffer, 0, Math.Min(buffer.Length, client.Available)) == 0)
                break;
        }
    }

    private static CancellationTokenSource CreateTimeout(int milliseconds) =>
        new(milliseconds > 0 ? milliseconds : Timeout.Infinite);
}
