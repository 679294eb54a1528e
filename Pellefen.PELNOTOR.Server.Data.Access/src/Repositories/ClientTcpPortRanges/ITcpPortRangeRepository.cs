/*
 * Contract for the TCP port range store. HasIntersectionAsync takes an optional Id to skip, so an
 * edited range is not counted as overlapping itself.
 */
using Pellefen.PELNOTOR.Server.Data.DTO.ClientPortRanges;

namespace Pellefen.PELNOTOR.Server.Data.Access.Repositories.ClientTcpPortRanges;

public interface ITcpPortRangeRepository
{
    Task<List<TcpPortRangeDto>> GetAllAsync();
    Task<int> GetRangesCountAsync();
    Task<TcpPortRangeDto?> FindByPortAsync(int port);
    Task AddAsync(TcpPortRangeDto dto);
    Task UpdateRangeAsync(TcpPortRangeDto dto);
    Task DeleteRangeAsync(Guid id);
    Task<bool> HasIntersectionAsync(int startPort, int endPort, Guid? excludeId = null);
    Task<List<TcpPortRangeDto>> GetVisiblePortsRangesAsync(int limit, int offset);
}
