/*
 * Coordinates the repository and the cache for blacklist records. Lookups try the cache first, and
 * failure registration writes to the cache and then to the database. Paged reads go straight to
 * the repository and map DTOs to entities. The limit given to the constructor is passed to the
 * repository's banned queries. WarmUpCacheAsync loads every stored record into the cache once,
 * guarded by the cache's IsLoaded flag.
 */
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.IpBlacklist;
using Pellefen.PELNOTOR.Server.Models.IpBlacklist;
using Pellefen.PELNOTOR.Server.Services.IpBlacklist.Helpers;
using Pellefen.PELNOTOR.Server.Services.IpBlacklist.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.IpBlacklist.Implementations;

public class BlacklistedIpService : IBlacklistedIpService
{
    private readonly IBlacklistedIpRepository _blacklistedIpRepository;
    private readonly IBlacklistedIpCache _blacklistedIpCache;
    private readonly ILogger<IBlacklistedIpService> _logger;
    
    /// <summary>
    /// Handed to the repository's banned queries; this class never compares against it itself.
    /// </summary>
    private readonly int _maxFailureAttemptsCount;
    
    public BlacklistedIpService(
        IBlacklistedIpRepository blacklistedIpRepository,
        IBlacklistedIpCache blacklistedIpCache,
        ILogger<IBlacklistedIpService> logger,
        int maxFailureAttemptsCount)
    {
        _blacklistedIpRepository = blacklistedIpRepository;
        _blacklistedIpCache = blacklistedIpCache;
        _logger = logger;
        _maxFailureAttemptsCount = maxFailureAttemptsCount;
    }
    
    public async Task<BlacklistedIpRecord?> GetByIpAddress(string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
            return null;

        var cached = _blacklistedIpCache.GetByIpAddress(ipAddress);
        if (cached != null)
            return cached;

        // A miss on a loaded cache counts as not blacklisted, with no database query. Only when
        // the cache has never been loaded does a miss trigger a full load and a second lookup.
        if (!_blacklistedIpCache.IsLoaded)
        {
            await WarmUpCacheAsync();
            return _blacklistedIpCache.GetByIpAddress(ipAddress);
        }

        return null;
    }

    public async Task<IEnumerable<BlacklistedIpRecord>> GetBlacklistedAddresses(int limit = 10, int offset = 0)
    {
        return (await _blacklistedIpRepository.GetBlacklistedIps(limit, offset))
            .Select(record => record.ToEntity());
    }

    public async Task<IEnumerable<BlacklistedIpRecord>> GetBannedAddresses(int limit = 10, int offset = 0)
    {
        return (await _blacklistedIpRepository.GetBannedIps(_maxFailureAttemptsCount, limit, offset))
            .Select(record => record.ToEntity());
    }

    public async Task<int> GetCount()
    {
        return await _blacklistedIpRepository.GetCount();
    }

    public async Task<int> GetBannedCount()
    {
        return await _blacklistedIpRepository.GetBannedCount(_maxFailureAttemptsCount);
    }

    public async Task<BlacklistedIpRecord> RegisterFailureAttempt(string ipAddress)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ipAddress);

        // The record is taken from the cache, then from the database, and only then created new.
        // An address seen before therefore keeps its Id and CreatedAt even after the cache was
        // cleared.
        BlacklistedIpRecord? record = _blacklistedIpCache.GetByIpAddress(ipAddress);

        if (record == null)
        {
            var dto = await _blacklistedIpRepository.GetBlacklistedIp(ipAddress);
            record = dto?.ToEntity();
        }

        if (record == null)
        {
            record = new BlacklistedIpRecord
            {
                Id = Guid.NewGuid(),
                Address = ipAddress,
                CreatedAt = DateTime.UtcNow,
                FailureAttempts = 0
            };
        }

        // Example: a new address starts at 0 and leaves with 1, and a cached record with 4 leaves
        // with 5. A record that came from the cache is the same object the cache holds, so the
        // cache sees the new count at once.
        lock (record)
            record.FailureAttempts++;

        _blacklistedIpCache.AddOrUpdate(record);

        // The database write comes after the cache update, so if it throws, the cache already
        // holds the incremented count.
        await _blacklistedIpRepository.AddOrUpdate(record.ToDto());
        
        _logger.LogInformation("Registered failure attempt for IP {IpAddress}. Total attempts: {Attempts}",
            ipAddress, record.FailureAttempts);

        return record;
    }

    public async Task Delete(Guid id)
    {
        // The record is looked up by id to learn its address, because the cache is keyed by
        // address and not by id.
        var record = await _blacklistedIpRepository.GetBlacklistedIp(id);
        if (record == null)
        {
            throw new ArgumentException("Record does not exist.", nameof(id));
        }

        var entity = record.ToEntity();

        _blacklistedIpCache.RemoveFromBlacklist(entity);
        await _blacklistedIpRepository.DeleteBlacklistedRecord(id);
        
        _logger.LogInformation("Deleted IP address {Address} from blacklist", entity.Address);
    }

    public async Task DeleteAll()
    {
        // Clearing the cache also resets IsLoaded, so the next lookup miss in GetByIpAddress
        // reloads everything from the database; the rows are deleted first, so that reload cannot
        // bring them back.
        await _blacklistedIpRepository.DeleteAllRecords();
        _blacklistedIpCache.ClearBlacklist();
        
        _logger.LogInformation("Blacklist cleared");
    }

    public async Task WarmUpCacheAsync()
    {
        if (_blacklistedIpCache.IsLoaded)
        {
            _logger.LogDebug("Cache already loaded, skipping warmup");
            return;
        }

        _logger.LogInformation("Loading all blacklisted IPs to cache...");
        
        var records = await _blacklistedIpRepository.GetAllBlacklistedIps();

        // ToEntity runs lazily, inside LoadBulk's lock, while LoadBulk enumerates the sequence.
        var elements = records.Select(dto => dto.ToEntity());
        
        _blacklistedIpCache.LoadBulk(elements);
        _logger.LogInformation("Cache loaded with {Count} records", records.Count());
    }
}
