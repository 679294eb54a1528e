/*
 * Contract for the IP blacklist: lookup by address or Id, paged or full listing, add, upsert, and
 * single or full deletion.
 */
using Pellefen.PELNOTOR.Server.Data.DTO.IpBlacklist;

namespace Pellefen.PELNOTOR.Server.Data.Access.Repositories.IpBlacklist;

public interface IBlacklistedIpRepository
{
    Task<int> GetCount();
    /// <summary>
    /// GetBannedCount and GetBannedIps both take attemptsCount, so a count and a page agree only
    /// when given the same value.
    /// </summary>
    Task<int> GetBannedCount(int attemptsCount);
    Task<BlacklistedIpRecordDto> AddIpToBlacklist(BlacklistedIpRecordDto dto);
    Task<IEnumerable<BlacklistedIpRecordDto>> GetBlacklistedIps(int limit = 10, int offset = 0);
    Task<IEnumerable<BlacklistedIpRecordDto>> GetBannedIps(int attemptsCount, int limit = 10, int offset = 0);
    Task<BlacklistedIpRecordDto?> GetBlacklistedIp(string address);
    Task<BlacklistedIpRecordDto?> GetBlacklistedIp(Guid id);
    Task AddOrUpdate(BlacklistedIpRecordDto dto);
    Task DeleteBlacklistedRecord(Guid id);
    Task DeleteAllRecords();
    Task<IEnumerable<BlacklistedIpRecordDto>> GetAllBlacklistedIps();
}
