/*
 * Starts commutation for the given port, with a token for cancellation.
 */
namespace Pellefen.PELNOTOR.Server.Services.TcpServers.Routing
{
    public interface IConnectionBridge
    {
        Task StartCommutate(int commutatePort, CancellationToken cancellationToken);
    }
}
