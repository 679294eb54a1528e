/*
 * Drives the full dial-in path. A simulated meter connects to the device port, the server reads
 * its serials, saves or updates a device record with a client port, runs the pending tasks for it,
 * and then registers the connection. The other tests cover saving devices on the client port
 * range, when a task is run again, and the failure counter per IP address that ends in refusal.
 * Each test starts from empty tables through DeviceTestBed.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Pellefen.PELNOTOR.Server.Models.Devices;
using Pellefen.PELNOTOR.Server.Models.Tasks;
using Pellefen.PELNOTOR.Server.Services.Devices.Interfaces;
using Pellefen.PELNOTOR.Server.Services.IpBlacklist.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Interfaces;
using Pellefen.PELNOTOR.Services.LorraViks.Interfaces;

namespace Pellefen.PELNOTOR.Tests;

public class DeviceConnectionTests
{
    /// <summary>
    /// The task type used in these tests. Its tasks write the Period setting to the meter's
    /// "archive-period" value, as the GetValue checks below show.
    /// </summary>
    public static readonly Guid ArchivePeriodType = new("7eaeb6f0-ea5c-4bb0-a921-7e663cb99b07");

    /// <summary>
    /// Shared with DevicesServiceTests. Each task targets one serial, and its settings are parsed
    /// from the given JSON.
    /// </summary>
    public static async Task<TaskModel> CreateTask(IServiceScope scope, Guid typeId, int serial, string settings) =>
        await scope.Get<ILorraViksService>().CreateTask(new TaskModel
        {
            Name = "task " + typeId,
            TypeId = typeId,
            TargetNetworkAddresses = [serial],
            Settings = JsonDocument.Parse(settings)
        });

    [Fact]
    public async Task A_meter_is_identified_saved_with_a_client_port_and_its_task_runs_once()
    {
        const int serial = 12345678;
        await using var bed = await DeviceTestBed.StartAsync();
        using var scope = bed.Scope();
        // In a $$ raw string, {{...}} interpolates and single braces stay literal, so the password
        // is inserted as a JSON number.
        var task = await CreateTask(scope, ArchivePeriodType, serial, $$"""{"DevicePassword":{{DeviceTestBed.Password}},"Period":30}""");
        var results = scope.Get<ILorraVikResultService>();
        var devices = scope.Get<IDevicesService>();
        var meter = DeviceTestBed.Meter(serial);

        var first = await bed.SessionAsync(meter);

        var device = await devices.GetDeviceBySerialNumber(serial);
        // The first dial-in gives the device the first free client port and one session.
        Assert.Equal((serial, DeviceTestBed.FirstClientPort, 1), (device.NetworkAddress, device.ClientPort, device.TotalSessions));
        Assert.Equal(("053-01.105-03.0012", -70d), (device.SoftwareVersion, device.SignalLevel));
        Assert.Equal(("89701010000012345678", "MTS"), (device.Iccid, device.Operator));
        // A period of 30 is written to the meter as a single byte.
        Assert.Equal(new byte[] { 30 }, meter.GetValue(serial, "archive-period"));
        var result = Assert.Single(await results.GetTaskResultsByTaskId(task.Id!.Value));
        Assert.Equal((true, "Выполнено", device.Id), (result.IsSuccess, result.Message, result.DeviceModel.Id));
        Assert.Equal(result.Id, Assert.Single(await results.GetTaskResultsByDeviceId(device.Id!.Value)).Id);
        Assert.Equal(1, await results.GetCountByDeviceId(device.Id!.Value));
        // Once identified, the server listens on the device's client port.
        Assert.True(DeviceTestBed.IsListening(DeviceTestBed.FirstClientPort));

        // A second session reuses the same record, counts two sessions and a later session date.
        // The task is not run again because its result succeeded, so the result count stays at 1.
        first.Cancel();
        await bed.SessionAsync(meter);

        var again = await devices.GetDeviceBySerialNumber(serial);
        Assert.Equal((device.Id, 2), (again.Id, again.TotalSessions));
        Assert.True(again.LastSessionDate > device.LastSessionDate);
        Assert.Equal(1, await results.GetCount());
    }

    [Fact]
    public async Task Several_meters_behind_one_modem_are_each_saved_with_a_client_port_and_run_their_tasks()
    {
        await using var bed = await DeviceTestBed.StartAsync();
        using var scope = bed.Scope();
        foreach (var serial in new[] { 12345011, 12345012 })
            await CreateTask(scope, ArchivePeriodType, serial, $$"""{"DevicePassword":{{DeviceTestBed.Password}},"Period":{{serial % 100}}}""");
        var meter = DeviceTestBed.Meter(12345011, 12345012);

        // The test waits on the second client port, which goes to the other serial once the first
        // port is taken.
        await bed.SessionAsync(meter, DeviceTestBed.FirstClientPort + 1);

        var devices = scope.Get<IDevicesService>();
        Assert.NotEqual((await devices.GetDeviceBySerialNumber(12345011)).ClientPort, (await devices.GetDeviceBySerialNumber(12345012)).ClientPort);
        Assert.Equal(new byte[] { 11 }, meter.GetValue(12345011, "archive-period"));
        Assert.Equal(new byte[] { 12 }, meter.GetValue(12345012, "archive-period"));
        Assert.Equal(2, await scope.Get<ILorraVikResultService>().GetCount());
    }

    [Fact]
    public async Task A_device_is_saved_once_per_serial_on_the_first_free_client_port_until_none_is_left()
    {
        // Two client ports make the range 26000–26001.
        await using var bed = await DeviceTestBed.StartAsync(clientPorts: 2);
        using var scope = bed.Scope();
        var devices = scope.Get<IDevicesService>();

        var first = await devices.SaveDevice(new DeviceModel { SerialNumber = 11111111, SoftwareVersion = "0", SignalLevel = 0 });
        var second = await devices.SaveDevice(new DeviceModel { SerialNumber = 22222222, SoftwareVersion = "0", SignalLevel = 0 });
        Assert.Equal(new int?[] { DeviceTestBed.FirstClientPort, DeviceTestBed.FirstClientPort + 1 }, new[] { first.ClientPort, second.ClientPort });

        // A serial that is already saved throws ArgumentException. A full range throws a plain
        // Exception wrapping InvalidOperationException, and xUnit's ThrowsAsync<Exception>
        // requires that exact type.
        await Assert.ThrowsAsync<ArgumentException>(() => devices.SaveDevice(new DeviceModel { SerialNumber = 11111111, SoftwareVersion = "0", SignalLevel = 0 }));
        var full = await Assert.ThrowsAsync<Exception>(() => devices.SaveDevice(new DeviceModel { SerialNumber = 33333333, SoftwareVersion = "0", SignalLevel = 0 }));
        Assert.IsType<InvalidOperationException>(full.InnerException);
        Assert.Equal(2, await devices.GetCount());
    }

    [Fact]
    public async Task A_task_is_skipped_after_its_latest_result_succeeded_and_run_again_after_it_failed()
    {
        const int serial = 12340001;
        await using var bed = await DeviceTestBed.StartAsync();
        using var scope = bed.Scope();
        var task = await CreateTask(scope, ArchivePeriodType, serial, $$"""{"DevicePassword":{{DeviceTestBed.Password}},"Period":7}""");
        var results = scope.Get<ILorraVikResultService>();
        var meter = DeviceTestBed.Meter(serial);

        (await bed.SessionAsync(meter)).Cancel();
        var success = Assert.Single(await results.GetTaskResultsByTaskId(task.Id!.Value));
        // The failed result added after the success becomes the latest result.
        await results.CreateTaskResult(new TaskResult
        {
            DeviceModel = success.DeviceModel, TaskModel = success.TaskModel, StartTime = DateTime.Now, IsSuccess = false, Message = "failed"
        });

        (await bed.SessionAsync(meter)).Cancel();
        // Because the latest result failed, the second session runs the task again, giving three
        // results.
        Assert.Equal(3, await results.GetCountByTaskId(task.Id!.Value));
        Assert.True((await results.GetTaskResultsByTaskId(task.Id!.Value)).First().IsSuccess);

        await bed.SessionAsync(meter);
        // The latest result is now a success, so a third session skips the task and the count
        // stays at 3.
        Assert.Equal(3, await results.GetCountByTaskId(task.Id!.Value));
    }

    [Fact]
    public async Task A_connection_without_serials_counts_a_failure_and_the_address_is_refused_at_the_limit()
    {
        // The limit is two failures per address.
        await using var bed = await DeviceTestBed.StartAsync(settings: new() { ["AppSettings:MaxFailureAttempts"] = "2" });
        using var scope = bed.Scope();
        var blacklist = scope.Get<IBlacklistedIpService>();

        // Text with no serial line gets an error reply and counts one failure for the loopback
        // address.
        Assert.Equal("ERROR: No serial numbers\r\n", await SendAndRead("hello\r\n"));
        Assert.Equal(1, (await blacklist.GetByIpAddress("127.0.0.1"))!.FailureAttempts);

        (await bed.SessionAsync(DeviceTestBed.Meter(12340002))).Cancel();
        // A successful identification from the same address removes its record.
        Assert.Null(await blacklist.GetByIpAddress("127.0.0.1"));

        // "1234" is too short to be a serial, and an empty send leaves the reader to time out.
        // Together they bring the count to 2.
        await SendAndRead("1234\r\n");
        await SendAndRead("");
        Assert.Equal(2, (await blacklist.GetByIpAddress("127.0.0.1"))!.FailureAttempts);
        var refusedAt = DateTime.UtcNow;
        // At the limit the connection is closed with no reply, well inside three seconds, which is
        // sooner than the reader's five-second wait.
        Assert.Equal("", await SendAndRead("12340002\r\n"));
        Assert.True(DateTime.UtcNow - refusedAt < TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Connects to the device port as a modem would, sends the text and reads until the server
    /// closes the connection.
    /// </summary>
    private static async Task<string> SendAndRead(string text)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", DeviceTestBed.DevicePort);
        var stream = client.GetStream();
        // For empty text nothing is written, so the server has to wait out its read.
        if (text.Length > 0)
            await stream.WriteAsync(Encoding.ASCII.GetBytes(text));
        var reader = new StreamReader(stream, Encoding.ASCII);
        try
        {
            // The read is bounded at 15 seconds. An IOException from a reset connection is taken
            // as an empty reply.
            return await reader.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(15));
        }
        catch (IOException)
        {
            return "";
        }
    }
}
