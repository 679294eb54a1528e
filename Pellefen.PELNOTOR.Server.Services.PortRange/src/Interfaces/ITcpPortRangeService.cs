/*
 * Declares port range operations: listing, counting, paging by limit and offset, finding the range
 * that holds a port or follows another range, and create, update and delete.
 */
using Pellefen.PELNOTOR.Server.Models.ClientPortsRanges;

namespace Pellefen.PELNOTOR.Server.Services.PortRange.Interfaces;

public interface ITcpPortRangeService
{
    Task<List<TcpPortRange>> GetAllRangesSortedAsync();
    Task<int> GetRangesCountAsync();
    Task<IEnumerable<TcpPortRange>> GetVisibleRangesAsync(int limit = 10, int offset = 0);
    Task<TcpPortRange?> FindRangeContainingPortAsync(int port);
    Task<TcpPortRange?> GetNextRangeAfterAsync(TcpPortRange current);
    Task<TcpPortRange> CreateRangeAsync(TcpPortRange range);
    Task UpdateRangeAsync(TcpPortRange range);
    Task DeleteRangeAsync(Guid id);
}
