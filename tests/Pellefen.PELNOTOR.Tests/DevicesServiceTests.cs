/*
 * Tests the device service's queries, traffic and status updates, statistics reset and deletion,
 * using three devices saved on a started DeviceTestBed. It checks that empty id lists and unknown
 * sort columns are rejected, that deleting a device also deletes its task results, and that the
 * repository's own delete accepts an empty list.
 */
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;
using Pellefen.PELNOTOR.Server.Data.Access.Types;
using Pellefen.PELNOTOR.Server.Models.Devices;
using Pellefen.PELNOTOR.Server.Models.Tasks;
using Pellefen.PELNOTOR.Server.Services.Devices.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionsService.Interfaces;
using Pellefen.PELNOTOR.Services.LorraViks.Interfaces;

namespace Pellefen.PELNOTOR.Tests;

public class DevicesServiceTests
{
    [Fact]
    public async Task Devices_are_counted_listed_found_reset_and_deleted_with_their_task_results()
    {
        await using var bed = await DeviceTestBed.StartAsync();
        using var scope = bed.Scope();
        var devices = scope.Get<IDevicesService>();
        var traffic = scope.Get<IDeviceTrafficService>();
        var status = scope.Get<IDeviceConnectionStatusService>();
        var saved = new List<DeviceModel>();
        // The serials are saved out of order so that the sort check below means something.
        foreach (var serial in new[] { 30000002, 30000001, 30000003 })
            saved.Add(await devices.SaveDevice(new DeviceModel { SerialNumber = serial, SoftwareVersion = "0", SignalLevel = 0, TotalSessions = 1 }));
        var port = saved[0].ClientPort!.Value;

        Assert.Equal(3, await devices.GetCount());
        // A page of 2 with no offset, sorted descending by SerialNumber, gives 30000003 and
        // 30000002.
        Assert.Equal(new[] { 30000003, 30000002 },
            (await devices.GetVisibleDevices(2, 0, nameof(DeviceModel.SerialNumber), OrderMode.DESC)).Select(d => d.SerialNumber));
        await Assert.ThrowsAsync<ArgumentException>(() => devices.GetVisibleDevices(10, 0, "Nope"));
        Assert.Equal(2, (await devices.GetDevicesByIds([saved[0].Id!.Value, saved[2].Id!.Value])).Count);
        Assert.Equal(saved[1].Id, (await devices.GetDeviceBySerialNumber(30000001)).Id);

        // Saved traffic adds up, 100 + 50 = 150. Port 0 is rejected.
        await traffic.SaveTrafficAsync(port, 100);
        await traffic.SaveTrafficAsync(port, 50);
        Assert.Equal(150, await traffic.GetTrafficAsync(port));
        await Assert.ThrowsAsync<ArgumentException>(() => traffic.SaveTrafficAsync(0, 100));
        var seen = new DateTime(2026, 12, 1, 10, 0, 0);
        await status.SaveLastSeenAsync(port, seen);
        Assert.Equal(seen, await status.GetLastSeenAsync(port));
        // A stored last-seen time does not make the device online.
        Assert.False(status.IsDeviceOnline(port));

        // A reset zeroes traffic and sessions and clears the last-seen time. An empty id list is
        // rejected.
        await devices.ResetStatistics([saved[0].Id!.Value]);
        var reset = await devices.GetDeviceBySerialNumber(30000002);
        Assert.Equal((0L, 0, (DateTime?)null), (reset.TrafficBytes, reset.TotalSessions, reset.LastSeenDate));
        await Assert.ThrowsAsync<ArgumentException>(() => devices.ResetStatistics([]));

        // A task and a result are added for the device so that its deletion can be seen removing
        // the result.
        var task = await DeviceConnectionTests.CreateTask(scope, DeviceConnectionTests.ArchivePeriodType, 30000002, """{"DevicePassword":1,"Period":1}""");
        var results = scope.Get<ILorraVikResultService>();
        await results.CreateTaskResult(new TaskResult { DeviceModel = saved[0], TaskModel = task, StartTime = DateTime.Now, IsSuccess = true });
        await devices.DeleteDevices([saved[0].Id!.Value]);
        Assert.Null(await devices.GetDeviceBySerialNumber(30000002));
        Assert.Equal(0, await results.GetCount());
        await Assert.ThrowsAsync<ArgumentException>(() => devices.DeleteDevices([]));
        // Deleting an id that no longer exists is rejected at service level.
        await Assert.ThrowsAsync<ArgumentException>(() => devices.DeleteDevices([saved[0].Id!.Value]));
        // The repository itself accepts an empty list without throwing and deletes nothing,
        // leaving two devices.
        await scope.Get<IDevicesRepository>().DeleteDevices([]);
        Assert.Equal(2, await devices.GetCount());
    }
}
