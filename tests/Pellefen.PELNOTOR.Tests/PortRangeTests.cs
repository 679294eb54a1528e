/*
 * Tests the client TCP port range service: creating, sorting, finding the range that holds a port,
 * stepping to the next range, updating, and deleting. Because ranges persist in the database
 * between tests, both tests clear them first with EmptyRanges. The second test shows that a
 * reversed range and an overlapping one are refused differently, on both create and update.
 */
using Microsoft.Extensions.DependencyInjection;
using Pellefen.PELNOTOR.Server.Models.ClientPortsRanges;
using Pellefen.PELNOTOR.Server.Services.PortRange.Interfaces;

namespace Pellefen.PELNOTOR.Tests;

public class PortRangeTests
{
    /// <summary>
    /// Deletes every range through the service itself so the counts that follow are exact, and
    /// returns the service for reuse.
    /// </summary>
    private static async Task<ITcpPortRangeService> EmptyRanges(IServiceScope scope)
    {
        var ranges = scope.Get<ITcpPortRangeService>();
        foreach (var range in await ranges.GetAllRangesSortedAsync())
            await ranges.DeleteRangeAsync(range.Id!.Value);
        return ranges;
    }

    [Fact]
    public async Task Ranges_are_created_listed_sorted_found_by_port_updated_and_deleted()
    {
        using var host = TestHost.Create();
        using var scope = host.Services.CreateScope();
        var ranges = await EmptyRanges(scope);

        // The upper range is created first so the order checked below must come from sorting, not
        // from insertion.
        var upper = await ranges.CreateRangeAsync(new TcpPortRange { StartPort = 21000, EndPort = 21009 });
        var lower = await ranges.CreateRangeAsync(new TcpPortRange { StartPort = 20000, EndPort = 20009 });

        Assert.Equal(new[] { 20000, 21000 }, (await ranges.GetAllRangesSortedAsync()).Select(r => r.StartPort));
        Assert.Equal(2, await ranges.GetRangesCountAsync());
        // End ports are inclusive: 21009 lies in 21000–21009, while 20010 is one past 20009 and in
        // no range.
        Assert.Equal(upper.Id, (await ranges.FindRangeContainingPortAsync(21009))!.Id);
        Assert.Null(await ranges.FindRangeContainingPortAsync(20010));
        // The next range is the one with the next higher start port.
        Assert.Equal(upper.Id, (await ranges.GetNextRangeAfterAsync(lower))!.Id);

        upper.EndPort = 21019;
        // Widening the end to 21019 puts 21015 inside 21000–21019 once the update is stored.
        await ranges.UpdateRangeAsync(upper);
        Assert.Equal(upper.Id, (await ranges.FindRangeContainingPortAsync(21015))!.Id);

        await ranges.DeleteRangeAsync(lower.Id!.Value);
        await ranges.DeleteRangeAsync(upper.Id!.Value);
        Assert.Equal(0, await ranges.GetRangesCountAsync());
        await Assert.ThrowsAsync<ArgumentException>(() => ranges.DeleteRangeAsync(upper.Id!.Value));
    }

    [Fact]
    public async Task Reversed_and_overlapping_ranges_are_refused()
    {
        using var host = TestHost.Create();
        using var scope = host.Services.CreateScope();
        var ranges = await EmptyRanges(scope);
        var existing = await ranges.CreateRangeAsync(new TcpPortRange { StartPort = 22000, EndPort = 22009 });
        var other = await ranges.CreateRangeAsync(new TcpPortRange { StartPort = 22100, EndPort = 22109 });

        // A start above the end gives ArgumentException, unlike an overlap.
        await Assert.ThrowsAsync<ArgumentException>(() => ranges.CreateRangeAsync(new TcpPortRange { StartPort = 22300, EndPort = 22200 }));
        // Sharing a single port, 22009, already counts as overlap, since both ends are inclusive.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ranges.CreateRangeAsync(new TcpPortRange { StartPort = 22009, EndPort = 22050 }));
        // Moving the start to 22005 would overlap 22000–22009, so the update is refused just as a
        // create would be.
        other.StartPort = 22005;
        await Assert.ThrowsAsync<InvalidOperationException>(() => ranges.UpdateRangeAsync(other));
        Assert.Equal(2, await ranges.GetRangesCountAsync());

        // Leaves no ranges behind for other tests.
        await EmptyRanges(scope);
    }
}
