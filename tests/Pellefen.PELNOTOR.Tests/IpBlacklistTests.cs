/*
 * Tests the IP blacklist: failure attempts counted per address, banning at a configured threshold,
 * lookups, counts and deletion. The second test builds two hosts in turn. The first writes
 * backdated records straight through the repository. The second is started so that its start-up
 * work loads the cache and later removes records older than a week from both the database and the
 * cache.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.IpBlacklist;
using Pellefen.PELNOTOR.Server.Data.DTO.IpBlacklist;
using Pellefen.PELNOTOR.Server.Services.IpBlacklist.Interfaces;

namespace Pellefen.PELNOTOR.Tests;

public class IpBlacklistTests
{
    [Fact]
    public async Task Failure_attempts_are_counted_per_address_until_banned_and_records_are_deleted()
    {
        using var host = TestHost.Create();
        using var scope = host.Services.CreateScope();
        var blacklist = scope.Get<IBlacklistedIpService>();
        // Records persist in the database between runs, so the test starts from none to make the
        // counts exact.
        await blacklist.DeleteAll();

        // appsettings.json bans an address at 5 failures.
        for (var i = 0; i < 5; i++)
            await blacklist.RegisterFailureAttempt("10.0.0.1");
        // A second address keeps its own counter; the returned record carries the count after this
        // call, here 1.
        var once = await blacklist.RegisterFailureAttempt("10.0.0.2");

        Assert.Equal(5, (await blacklist.GetByIpAddress("10.0.0.1"))!.FailureAttempts);
        Assert.Equal(1, once.FailureAttempts);
        Assert.Equal(2, await blacklist.GetCount());
        // Only the address that reached 5 is banned, while GetBlacklistedAddresses below still
        // returns both records, banned or not.
        Assert.Equal(1, await blacklist.GetBannedCount());
        Assert.Equal("10.0.0.1", Assert.Single(await blacklist.GetBannedAddresses()).Address);
        Assert.Equal(2, (await blacklist.GetBlacklistedAddresses()).Count());

        await blacklist.Delete(once.Id!.Value);
        Assert.Null(await blacklist.GetByIpAddress("10.0.0.2"));
        // Deleting the same id again throws instead of being ignored.
        await Assert.ThrowsAsync<ArgumentException>(() => blacklist.Delete(once.Id!.Value));

        await blacklist.DeleteAll();
        Assert.Equal(0, await blacklist.GetCount());
        Assert.Null(await blacklist.GetByIpAddress("10.0.0.1"));
    }

    [Fact]
    public async Task At_start_the_cache_is_warmed_and_records_a_week_old_are_removed()
    {
        // This host is disposed without being started; it only seeds an 8-day-old and a 6-day-old
        // record so the next host meets them as existing data.
        using (var setup = TestHost.Create())
        using (var scope = setup.Services.CreateScope())
        {
            var repository = scope.Get<IBlacklistedIpRepository>();
            await repository.DeleteAllRecords();
            await repository.AddIpToBlacklist(new BlacklistedIpRecordDto
                { Id = Guid.NewGuid(), Address = "10.0.1.1", CreatedAt = DateTime.Now.AddDays(-8), FailureAttempts = 2 });
            await repository.AddIpToBlacklist(new BlacklistedIpRecordDto
                { Id = Guid.NewGuid(), Address = "10.0.1.2", CreatedAt = DateTime.Now.AddDays(-6), FailureAttempts = 3 });
        }

        using var host = TestHost.Create();
        // IsLoaded is checked right after StartAsync returns, so loading the cache must finish
        // within start.
        await host.StartAsync();
        var cache = host.Services.GetRequiredService<IBlacklistedIpCache>();
        Assert.True(cache.IsLoaded);
        Assert.Equal(3, cache.GetByIpAddress("10.0.1.2")!.FailureAttempts);

        using var check = host.Services.CreateScope();
        var blacklist = check.Get<IBlacklistedIpService>();
        // Removal of the 8-day-old record is not awaited by start, so the count is polled up to 50
        // times at 100 ms, about 5 seconds, until one record remains.
        for (var i = 0; i < 50 && await blacklist.GetCount() != 1; i++)
            await Task.Delay(100);
        Assert.Equal("10.0.1.2", Assert.Single(await blacklist.GetBlacklistedAddresses()).Address);
        // The removed record must be gone from the cache too, not only from the database.
        Assert.Null(cache.GetByIpAddress("10.0.1.1"));
        await host.StopAsync();
        // Cleanup runs after the host stops so the records cannot outlive the test.
        await blacklist.DeleteAll();
    }
}
