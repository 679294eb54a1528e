/*
 * Keeps blacklist records in memory, keyed by address and compared case-insensitively, in a
 * concurrent dictionary sized up front for two million entries. A single write replaces any record
 * stored for the same address. If the count has already reached the limit, the write first removes
 * up to 50 entries. Bulk loading fills the dictionary under a lock, stops at the limit and then
 * sets IsLoaded; ClearBlacklist resets IsLoaded so the service can load again.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Models.IpBlacklist;
using Pellefen.PELNOTOR.Server.Services.IpBlacklist.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.IpBlacklist.Implementations;

public class BlacklistedIpCache : IBlacklistedIpCache
{
    private readonly ConcurrentDictionary<string, BlacklistedIpRecord> _cache;
    private readonly ILogger<BlacklistedIpCache> _logger;
    
    /// <summary>
    /// Set only by LoadBulk and cleared only by ClearBlacklist. The service reads it to decide
    /// whether a cache miss means the address is not stored at all.
    /// </summary>
    public bool IsLoaded { get; private set; } = false;

    private readonly int _maxCacheSize = 2_000_000;
    private readonly object _bulkLoadLock = new();

    public BlacklistedIpCache(ILogger<BlacklistedIpCache> logger)
    {
        _logger = logger;
        // The concurrency level equals the processor count and the initial capacity equals the
        // size limit, so the table is allocated at full size from the start.
        _cache = new ConcurrentDictionary<string, BlacklistedIpRecord>(
            Environment.ProcessorCount,
            _maxCacheSize, 
            StringComparer.OrdinalIgnoreCase);
        
        _logger.LogInformation("BlacklistedIpCache initialized. Max size: {MaxSize}", _maxCacheSize);
    }

    public BlacklistedIpRecord? GetByIpAddress(string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
            return null;
            
        _cache.TryGetValue(ipAddress, out var record);
        return record;
    }

    public IEnumerable<BlacklistedIpRecord> GetBlacklistedEndpoints()
    {
        // Returns a list copy of the values, so callers can enumerate it while other threads keep
        // writing.
        return _cache.Values.ToList();
    }

    public void AddOrUpdate(BlacklistedIpRecord record)
    {
        if (record?.Address == null)
            return;
            
        // Example: with 2,000,000 entries stored, the next add first removes up to 50 of them,
        // leaving about 1,999,950, and then inserts the record.
        if (_cache.Count >= _maxCacheSize)
        {
            int evicted = EvictOldestItems(50);
            _logger.LogDebug("Cache size limit reached. Evicted {Count} oldest items. Current size: {Size}",
                evicted, _cache.Count);
        }
        
        // The update delegate ignores the existing value, so the new record replaces it whole,
        // including its attempt count.
        _cache.AddOrUpdate(
            record.Address, 
            record, 
            (key, existing) => record);
        
        _logger.LogTrace("Cached IP: {IpAddress}, attempts: {Attempts}", 
            record.Address, record.FailureAttempts);
    }

    public bool RemoveFromBlacklist(BlacklistedIpRecord record)
    {
        if (record?.Address == null)
            return false;
            
        bool removed = _cache.TryRemove(record.Address, out _);
        if (removed)
        {
            _logger.LogTrace("Removed from cache: {IpAddress}", record.Address);
        }
        
        return removed;
    }

    public void ClearBlacklist()
    {
        _cache.Clear();
        IsLoaded = false;
        _logger.LogInformation("Blacklist cache cleared");
    }

    public void LoadBulk(IEnumerable<BlacklistedIpRecord> records)
    {
        if (records == null)
            return;
            
        lock (_bulkLoadLock)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            int loaded = 0;
            
            // Null records and records without an address are skipped and are not counted in
            // loaded.
            foreach (var record in records.Where(r => r?.Address != null))
            {
                if (_cache.Count >= _maxCacheSize)
                {
                    _logger.LogWarning("Cache size limit reached during bulk load. Loaded {Count} records", loaded);
                    break;
                }
                
                string address = record.Address;
                // Assigning through the indexer overwrites an existing key, so when the input
                // repeats an address the last record wins.
                _cache[address] = record;
                loaded++;
            }
            
            stopwatch.Stop();
            
            if (loaded > 0)
            {
                _logger.LogInformation(
                    "Bulk loaded {Count} records to cache in {ElapsedMs}ms. Cache size: {Size}",
                    loaded, stopwatch.ElapsedMilliseconds, _cache.Count);
            }
        }

        // A null sequence returns before this line and leaves IsLoaded unchanged. Otherwise the
        // flag is set even if nothing was loaded or the limit cut the load short.
        IsLoaded = true;
    }

    private int EvictOldestItems(int count)
    {
        try
        {
            // Takes the first count keys in the dictionary's enumeration order. A key that another
            // thread removes in the meantime is not counted.
            var keysToRemove = _cache.Keys.Take(count).ToList();
            int removed = 0;
            
            foreach (var key in keysToRemove)
            {
                if (_cache.TryRemove(key, out _))
                {
                    removed++;
                }
            }
            
            return removed;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during cache eviction");
            return 0;
        }
    }

    public int GetCurrentSize()
    {
        return _cache.Count;
    }

    public bool ContainsIp(string ipAddress)
    {
        // Unlike GetByIpAddress, this has no blank check, and a null address makes ContainsKey
        // throw.
        return _cache.ContainsKey(ipAddress);
    }
}
