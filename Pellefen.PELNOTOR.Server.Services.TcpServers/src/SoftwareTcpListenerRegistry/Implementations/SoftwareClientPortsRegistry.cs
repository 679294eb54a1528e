/*
 * Keeps a thread-safe set of software client ports and raises PortAdded or PortRemoved only when a
 * call actually changes the set, so a repeated add or remove of one port fires nothing.
 */
using System.Collections.Concurrent;
using Pellefen.PELNOTOR.Server.Services.TcpServers.SoftwareTcpListenerRegistry.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.SoftwareTcpListenerRegistry.Implementations;

public class SoftwareClientPortsRegistry : ISoftwareClientPortsRegistry
{
    private readonly ConcurrentDictionary<int, byte> _ports = new();

    public event Action<int>? PortAdded;
    public event Action<int>? PortRemoved;

    public void Add(int port)
    {
        if (_ports.TryAdd(port, 0))
            PortAdded?.Invoke(port);
    }

    public void Remove(int port)
    {
        if (_ports.TryRemove(port, out _))
            PortRemoved?.Invoke(port);
    }

    /// <summary>
    /// Returns a snapshot list, so callers can iterate while ports keep changing.
    /// </summary>
    public IReadOnlyCollection<int> GetPorts() => _ports.Keys.ToList();

    public bool Contains(int port) => _ports.ContainsKey(port);
}
