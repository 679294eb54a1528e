/*
 * Keeps commutation sessions keyed by port. The poller skips pinging any device whose port has a
 * session.
 */
namespace Pellefen.PELNOTOR.Server.Services.TcpServers.TcpCommutationSessions.Interfaces;

public interface ICommutationSessionRegistry
{
    CommutationSession Create(int port);
    bool TryGet(int port, out CommutationSession session);
    bool Remove(int port, out CommutationSession session);
    IReadOnlyCollection<CommutationSession> GetAll();
}
