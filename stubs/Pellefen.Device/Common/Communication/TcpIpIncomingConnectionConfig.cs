// Stand-in for the maker's device library (Pellefen.Common.Utils.*, Pellefen.Device.*): written from this project's callers, not the real library.
using System.Net.Sockets;

namespace Pellefen.Common.Utils.Communication.Connections.Configurations;

/// <summary>
/// Settings of a connection over a TCP client that a listener has already accepted.
/// </summary>
public class TcpIpIncomingConnectionConfig
{
    /// <summary>
    /// The accepted client. The connection uses its stream but never closes or reconnects it.
    /// </summary>
    public TcpClient Client { get; set; }

    /// <summary>
    /// Time allowed for a whole answer to arrive after a request was sent; 0 or less waits forever.
    /// </summary>
    public int ReadTimeoutMs { get; set; }

    /// <summary>
    /// Time allowed for a request to be written; 0 or less waits forever.
    /// </summary>
    public int WriteTimeoutMs { get; set; }

    /// <summary>
    /// Kept for the callers; the stand-in always leaves the client connected.
    /// </summary>
    public bool KeepConnected { get; set; }

    /// <summary>
    /// Kept for the callers; the stand-in never opens, closes or reconnects the client.
    /// </summary>
    public bool AutoManagedConnection { get; set; }
}
