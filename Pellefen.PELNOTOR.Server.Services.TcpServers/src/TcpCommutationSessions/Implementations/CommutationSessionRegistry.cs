/*
 * Holds the current commutation session for each port in a concurrent dictionary; Create replaces
 * any existing session on the same port without notice, and GetAll returns a snapshot list.
 */
using System.Collections.Concurrent;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpCommutationSessions.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.TcpCommutationSessions.Implementations;

public class CommutationSessionRegistry : ICommutationSessionRegistry
{
    private readonly ConcurrentDictionary<int, CommutationSession> _sessions = new();

    public CommutationSession Create(int port)
    {
        var session = new CommutationSession(port);
        _sessions[port] = session;
        return session;
    }

    public bool TryGet(int port, out CommutationSession session)
    {
        return _sessions.TryGetValue(port, out session);
    }

    /// <summary>
    /// Returns false and a null session when no session exists for the port.
    /// </summary>
    public bool Remove(int port, out CommutationSession session)
    {
        return _sessions.TryRemove(port, out session);
    }

    public IReadOnlyCollection<CommutationSession> GetAll()
    {
        return _sessions.Values.ToList();
    }
}
