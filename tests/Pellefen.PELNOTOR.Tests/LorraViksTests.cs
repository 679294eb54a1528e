/*
 * Tests the task service and the listened-port service against a freshly started DeviceTestBed.
 * Tasks are created through DeviceConnectionTests.CreateTask with a type id, one target network
 * address and raw settings JSON, then read, listed, filtered, updated, enabled and disabled, and
 * deleted. Validation tests check that all errors come back together and that nothing is stored
 * when creation is refused. The port test relies on the bed starting with one listened port.
 */
using System.Text.Json;
using Pellefen.PELNOTOR.Server.Common.Exceptions;
using Pellefen.PELNOTOR.Server.Models.Tasks;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpDevicePorts.Interfaces;
using Pellefen.PELNOTOR.Services.LorraViks.Interfaces;

namespace Pellefen.PELNOTOR.Tests;

public class LorraViksTests
{
    /// <summary>
    /// The same type id as DeviceConnectionTests uses, so the settings here carry its
    /// DevicePassword and Period.
    /// </summary>
    private static readonly Guid ArchivePeriodType = DeviceConnectionTests.ArchivePeriodType;

    [Fact]
    public async Task Tasks_are_created_read_listed_updated_switched_and_deleted()
    {
        await using var bed = await DeviceTestBed.StartAsync();
        using var scope = bed.Scope();
        var tasks = scope.Get<ILorraViksService>();

        var created = await DeviceConnectionTests.CreateTask(scope, ArchivePeriodType, 12345678, """{"DevicePassword":1,"Period":15}""");
        var id = created.Id!.Value;
        Assert.True(created.IsEnabled);
        // Settings come back as a JsonDocument, so Period is read from its root element; 15
        // round-trips.
        Assert.Equal(15, (await tasks.GetTask(id)).Settings!.RootElement.GetProperty("Period").GetInt32());
        Assert.Equal(id, Assert.Single(await tasks.GetTasks()).Id);
        Assert.Equal(id, Assert.Single(await tasks.GetEnabledTasksByNetworkAddress(12345678)).Id);
        // The enabled-by-address lookup returns only tasks whose target list contains that
        // address.
        Assert.Empty(await tasks.GetEnabledTasksByNetworkAddress(87654321));

        created.Name = "renamed";
        // The update replaces the target list, and the new address matches afterwards.
        created.TargetNetworkAddresses = [87654321];
        await tasks.UpdateTask(created);
        Assert.Equal("renamed", (await tasks.GetTask(id)).Name);
        Assert.Single(await tasks.GetEnabledTasksByNetworkAddress(87654321));

        // ChangeState returns the task as stored after the change.
        Assert.False((await tasks.ChangeState(id, false)).IsEnabled);
        Assert.Empty(await tasks.GetEnabledTasks());
        // ChangeStateMultiply takes a list of ids, while ChangeStateAll applies to every task.
        await tasks.ChangeStateMultiply([id], true);
        Assert.Single(await tasks.GetEnabledTasks());
        await tasks.ChangeStateAll(false);
        Assert.Empty(await tasks.GetEnabledTasks());

        await tasks.DeleteTask(id);
        Assert.Equal(0, await tasks.GetCount());
    }

    [Fact]
    public async Task Tasks_with_invalid_settings_or_no_name_are_refused()
    {
        await using var bed = await DeviceTestBed.StartAsync();
        using var scope = bed.Scope();
        var tasks = scope.Get<ILorraViksService>();

        // Validation reports every failing property in one exception: the empty Name and the
        // missing DevicePassword, in that order.
        var invalid = await Assert.ThrowsAsync<CustomValidationException>(() => tasks.CreateTask(new TaskModel
        {
            Name = "",
            TypeId = ArchivePeriodType,
            TargetNetworkAddresses = [12345678],
            Settings = JsonDocument.Parse("""{"Period":15}""")
        }));
        Assert.Equal(new[] { "Name", "DevicePassword" }, invalid.ErrorMessages.Select(e => e.PropertyName));

        var tooLong = await Assert.ThrowsAsync<CustomValidationException>(() =>
            DeviceConnectionTests.CreateTask(scope, ArchivePeriodType, 12345678, """{"DevicePassword":100000000,"Period":15}"""));
        Assert.Equal("DevicePassword", Assert.Single(tooLong.ErrorMessages).PropertyName);
        // An unknown type id is an ArgumentException, not a validation error.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            DeviceConnectionTests.CreateTask(scope, Guid.NewGuid(), 12345678, """{"DevicePassword":1}"""));
        // None of the refused tasks was stored.
        Assert.Equal(0, await tasks.GetCount());
    }

    [Fact]
    public async Task Listened_ports_are_created_listed_and_deleted()
    {
        await using var bed = await DeviceTestBed.StartAsync();
        using var scope = bed.Scope();
        var ports = scope.Get<ITcpListenedPortsService>();

        var created = await ports.CreateTcpListenedPorts(25001, "second");
        // One creation gives a count of 2, so the bed already listens on one port.
        Assert.Equal(2, await ports.GetListenedPortsCount());
        Assert.Contains(await ports.GetTcpListenedPorts(), p => p.Port == 25001 && p.Name == "second");
        // A port number already in use is refused whatever the name.
        await Assert.ThrowsAsync<ArgumentException>(() => ports.CreateTcpListenedPorts(25001, "again"));
        // 70000 is above 65535, the highest TCP port.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => ports.CreateTcpListenedPorts(70000, "too high"));

        await ports.DeleteTcpListenedPorts(created.Id!.Value);
        Assert.Equal(1, await ports.GetListenedPortsCount());
        await Assert.ThrowsAsync<ArgumentException>(() => ports.DeleteTcpListenedPorts(created.Id!.Value));
    }
}
