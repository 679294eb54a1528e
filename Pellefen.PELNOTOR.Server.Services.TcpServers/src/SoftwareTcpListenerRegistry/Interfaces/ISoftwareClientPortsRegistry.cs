/*
 * Set of software client ports with add and remove events. Removing a device connection also
 * removes its port here.
 */
namespace Pellefen.PELNOTOR.Server.Services.TcpServers.SoftwareTcpListenerRegistry.Interfaces
{
    public interface ISoftwareClientPortsRegistry
    {
        event Action<int> PortAdded;
        event Action<int> PortRemoved;
        void Add(int port);
        void Remove(int port);
        bool Contains(int port);
        IReadOnlyCollection<int> GetPorts();
    }
}
