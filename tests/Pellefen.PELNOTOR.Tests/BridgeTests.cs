/*
 * Checks the relay between a simulated meter that dials in on the device port and software clients
 * that connect on the meter's client port, using a fully started DeviceTestBed. The first test
 * relays a read request and its answer, then checks the saved traffic and which side is closed
 * when the client or the meter leaves. The second shortens the polling interval, watches an idle
 * meter being polled, then checks that the meter drops off with a saved last-seen time. The third
 * creates a listened port at runtime while another listener holds its number, then deletes it.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Pellefen.Device.Drivers.Protocol;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionsService.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpDevicePorts.Interfaces;

namespace Pellefen.PELNOTOR.Tests;

public class BridgeTests
{
    /// <summary>
    /// The device tables start empty, so the single meter in each test is given the first port of
    /// the range, and clients connect here.
    /// </summary>
    private const int ClientPort = DeviceTestBed.FirstClientPort;

    [Fact]
    public async Task A_software_client_is_bridged_to_its_meter_until_either_side_leaves()
    {
        const int serial = 12345001;
        await using var bed = await DeviceTestBed.StartAsync();
        using var scope = bed.Scope();
        var registry = bed.Host.Services.GetRequiredService<IConnectionRegistry>();
        // The specification tagged "53" supplies the factory-number parameter, whose Register is
        // used to build the read request. The simulated meter answers with its serial, which is
        // checked below as a 32-bit integer.
        var factoryNumber = bed.Host.Services.GetRequiredService<IDeviceSpecificationsService>()
            .Specifications.First(s => s.Tag == "53").GetRequiredParameter("factory-number");
        // SessionAsync returns only once the server has registered the meter on the client port,
        // so the software client can connect right away.
        var meterSession = await bed.SessionAsync(DeviceTestBed.Meter(serial));

        var request = PellefenFrame.ReadRequest(serial, factoryNumber.Register).Encode();
        byte[] answer;
        using (var software = new TcpClient())
        {
            await software.ConnectAsync("127.0.0.1", ClientPort);
            await software.GetStream().WriteAsync(request);
            var frame = await PellefenFrame.ReadAsync(software.GetStream(), CancellationToken.None);
            Assert.Equal(serial, BitConverter.ToInt32(frame!.Data));
            // The answer is re-encoded only so that its byte length can go into the expected
            // traffic total.
            answer = frame.Encode();
        }

        // The client has left: only its side is closed, and the session's traffic is saved.
        var traffic = scope.Get<IDeviceTrafficService>();
        // Traffic is saved some time after the client leaves, so the test waits for a non-zero
        // value before comparing it exactly.
        await DeviceTestBed.WaitUntil(async () => await traffic.GetTrafficAsync(ClientPort) > 0);
        // The expected total is the request's length plus 50, added to the answer's length plus
        // 50. Both directions are summed into one value for the port.
        Assert.Equal(request.Length + 50 + answer.Length + 50, await traffic.GetTrafficAsync(ClientPort));
        Assert.False(registry.ContainsExternalConnection(ClientPort));
        Assert.True(scope.Get<IDeviceConnectionStatusService>().IsDeviceOnline(ClientPort));

        // The next client is bridged too; when the meter leaves, both sides are closed.
        using var next = new TcpClient();
        await next.ConnectAsync("127.0.0.1", ClientPort);
        // The test waits until the second client is registered as external before hanging up the
        // meter; otherwise the meter could leave before the bridge exists.
        await DeviceTestBed.WaitUntil(() => Task.FromResult(registry.ContainsExternalConnection(ClientPort)));
        meterSession.Cancel();
        // A read returning 0 bytes means the server has closed the client's side. The 10-second
        // bound makes a hang fail the test instead of blocking it.
        Assert.Equal(0, await next.GetStream().ReadAsync(new byte[16]).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        await DeviceTestBed.WaitUntil(() => Task.FromResult(
            !registry.ContainsDeviceConnection(ClientPort) && !registry.ContainsExternalConnection(ClientPort)));
    }

    [Fact]
    public async Task Idle_meters_are_polled_and_one_that_has_gone_is_removed_with_its_last_seen_time()
    {
        // A one-second polling interval lets several polls happen within the wait below.
        await using var bed = await DeviceTestBed.StartAsync(settings: new() { ["AppSettings:PollingDeviceConnectionsInterval"] = "00:00:01" });
        using var scope = bed.Scope();
        var registry = bed.Host.Services.GetRequiredService<IConnectionRegistry>();
        var status = scope.Get<IDeviceConnectionStatusService>();
        var meterSession = await bed.SessionAsync(DeviceTestBed.Meter(12345002));
        var connected = registry.GetDeviceConnection(ClientPort);
        // The registration time is kept so that a later LastSeenTime proves a poll has reached the
        // meter.
        var registeredAt = connected.LastSeenTime;

        await DeviceTestBed.WaitUntil(() => Task.FromResult(connected.LastSeenTime > registeredAt));
        Assert.True(status.IsDeviceOnline(ClientPort));
        // While the meter is online no last-seen time is stored yet.
        Assert.Null(await status.GetLastSeenAsync(ClientPort));

        meterSession.Cancel();
        // This wait gets 40 seconds instead of the default 30.
        await DeviceTestBed.WaitUntil(() => Task.FromResult(!status.IsDeviceOnline(ClientPort)), 40);
        await DeviceTestBed.WaitUntil(async () => await status.GetLastSeenAsync(ClientPort) != null);
        // The stored time may be up to one millisecond earlier than the registration time and
        // still pass.
        Assert.True(await status.GetLastSeenAsync(ClientPort) >= registeredAt.AddMilliseconds(-1));
    }

    [Fact]
    public async Task A_listened_port_starts_listening_when_created_and_its_connections_close_when_deleted()
    {
        const int port = DeviceTestBed.DevicePort + 2;
        await using var bed = await DeviceTestBed.StartAsync();
        using var scope = bed.Scope();
        var ports = scope.Get<ITcpListenedPortsService>();
        var status = scope.Get<IDeviceConnectionStatusService>();

        // The port is busy when it is created; once freed, a later sync starts listening on it.
        var busy = new TcpListener(IPAddress.Any, port);
        // Holding the port on all interfaces makes the server's first attempt to listen there
        // fail. After 2.5 seconds the port is freed, and the test waits for a later sync to bind
        // it.
        busy.Start();
        var created = await ports.CreateTcpListenedPorts(port, "added while running");
        await Task.Delay(2500);
        busy.Stop();
        await DeviceTestBed.WaitUntil(() => Task.FromResult(DeviceTestBed.IsListening(port)));

        // A meter dialing in on the new port still gets the first client port, because the device
        // tables are empty.
        var meter = new DeviceSimulator.SimulatedMeter(new DeviceSimulator.SimulatedMeterOptions
            { Port = port, Serials = [12345003], Password = DeviceTestBed.Password, Log = null });
        var run = meter.RunAsync(CancellationToken.None);
        await DeviceTestBed.WaitUntil(() => Task.FromResult(status.IsDeviceOnline(ClientPort)));

        // Deleting the port must stop listening and close its connections. That ends the meter's
        // RunAsync within the 10 seconds allowed below.
        await ports.DeleteTcpListenedPorts(created.Id!.Value);
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(DeviceTestBed.IsListening(port));
        Assert.False(status.IsDeviceOnline(ClientPort));
        await DeviceTestBed.WaitUntil(async () => await status.GetLastSeenAsync(ClientPort) != null);
    }
}
