/*
 * Discards whatever bytes are already waiting on a TcpClient's stream, in async and blocking
 * forms. Each reads into a scratch buffer sized to the client's receive buffer while DataAvailable
 * is true. It stops early when a read returns zero, which means the peer closed the connection.
 * Data arriving after the loop ends is left unread.
 */
using System.Net.Sockets;

namespace Pellefen.PELNOTOR.Server.Common.Extensions.TcpClient;

public static class TcpClientExtensions
{
    public static async Task FlushStreamExAsync(this System.Net.Sockets.TcpClient client, CancellationToken stoppingToken = default)
    {
        NetworkStream stream = client.GetStream();
        if (!stream.CanRead)
            return;

        var readBuffer = new byte[client.ReceiveBufferSize];
        while (stream.DataAvailable)
            if ( await stream.ReadAsync(readBuffer.AsMemory(), stoppingToken) <= 0)
                break;
    }

    public static void FlushStream(this System.Net.Sockets.TcpClient client)
    {
        NetworkStream stream = client.GetStream();
        if (!stream.CanRead)
            return;

        var readBuffer = new byte[client.ReceiveBufferSize];
        while (stream.DataAvailable)
            if (stream.Read(readBuffer) <= 0)
                break;
    }
}
