/*
 * Manages listened TCP port records: counting them, paging them (by default 10 from offset 0),
 * creating one with a name and deleting one by id.
 */
using Pellefen.PELNOTOR.Server.Models.TcpServers;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.TcpDevicePorts.Interfaces
{
    public interface ITcpListenedPortsService
    {
        Task<int> GetListenedPortsCount();
        Task<IEnumerable<TcpListenedPort>> GetTcpListenedPorts(int limit = 10, int offset = 0);
        Task<TcpListenedPort> CreateTcpListenedPorts(int port, string name);
        Task DeleteTcpListenedPorts(Guid id);
    }
}
