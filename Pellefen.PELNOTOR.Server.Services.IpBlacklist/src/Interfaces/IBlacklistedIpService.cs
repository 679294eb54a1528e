/*
 * Contract for blacklist operations that combine the database with the cache. It is used by the
 * background job, the startup warmer and callers that record failed attempts.
 */
using Pellefen.PELNOTOR.Server.Models.IpBlacklist;

namespace Pellefen.PELNOTOR.Server.Services.IpBlacklist.Interfaces;

public interface IBlacklistedIpService
{
    Task<int> GetCount();

    Task<int> GetBannedCount();

    Task<BlacklistedIpRecord?> GetByIpAddress(string ipAddress);
    
    /// <summary>
    /// limit and offset page through the stored records. Passing the total count as limit returns
    /// all of them, which the background job relies on.
    /// </summary>
    Task<IEnumerable<BlacklistedIpRecord>> GetBlacklistedAddresses(int limit = 10, int offset = 0);

    Task<IEnumerable<BlacklistedIpRecord>> GetBannedAddresses(int limit = 10, int offset = 0);

    Task<BlacklistedIpRecord> RegisterFailureAttempt(string ipAddress);

    Task Delete(Guid id);

    Task DeleteAll();
    
    Task WarmUpCacheAsync();
}
