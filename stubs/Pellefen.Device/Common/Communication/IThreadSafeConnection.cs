// Stand-in for the maker's device library (Pellefen.Common.Utils.*, Pellefen.Device.*): written from this project's callers, not the real library.
namespace Pellefen.Common.Utils.Communication.Connections;

/// <summary>
/// A connection that runs one request/answer exchange at a time, whoever calls it.
/// </summary>
public interface IThreadSafeConnection
{
    /// <summary>
    /// Sends the request and reads its answer with readAnswer, holding the connection for the
    /// whole exchange. Timeouts give TimeoutException; a closed stream gives IOException.
    /// </summary>
    internal Task<T> ExchangeAsync<T>(byte[] request, Func<Stream, CancellationToken, Task<T>> readAnswer);
}
