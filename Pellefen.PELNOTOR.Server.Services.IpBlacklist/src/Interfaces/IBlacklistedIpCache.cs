/*
 * Contract for the in-memory blacklist store keyed by address, used for lookups and writes by the
 * service and for startup loading by the background job.
 */
using Pellefen.PELNOTOR.Server.Models.IpBlacklist;

namespace Pellefen.PELNOTOR.Server.Services.IpBlacklist.Interfaces;

public interface IBlacklistedIpCache
{
    BlacklistedIpRecord? GetByIpAddress(string ipAddress);

    IEnumerable<BlacklistedIpRecord> GetBlacklistedEndpoints();

    void AddOrUpdate(BlacklistedIpRecord record);

    bool RemoveFromBlacklist(BlacklistedIpRecord record);

    void ClearBlacklist();

    void LoadBulk(IEnumerable<BlacklistedIpRecord> records);
    
    /// <summary>
    /// True after a bulk load and false after clearing; a miss only triggers a database load while
    /// it is false.
    /// </summary>
    bool IsLoaded { get; }
}
