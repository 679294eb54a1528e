/*
 * Tests the connection registry, the serial number reader and the bridge directly on loopback
 * socket pairs, without simulated meters. The registry is keyed by client port, and each device
 * connection also carries the listener port it came in on (7001–7005 here). These tests show which
 * removals close a socket and which keep the newest connection. The tests also show when last-seen
 * times and traffic are saved.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Pellefen.PELNOTOR.Server.Models.Devices;
using Pellefen.PELNOTOR.Server.Services.Devices.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionsService.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers.SerialNumberReader;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Routing;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpCommutationSessions.Interfaces;

namespace Pellefen.PELNOTOR.Tests;

public class ConnectionRulesTests
{
    /// <summary>
    /// A connected pair of loopback sockets: the server's end and the peer's end.
    /// </summary>
    private static async Task<(TcpClient Server, TcpClient Peer)> SocketPair()
    {
        // Port 0 lets the OS choose a free port. The listener is stopped after the single accept,
        // and the accepted connection stays open.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var peer = new TcpClient();
        await peer.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        listener.Stop();
        return (server, peer);
    }

    /// <summary>
    /// A read of 0 bytes means the server's end was closed. The 5-second timeout throws instead of
    /// hanging if it stays open.
    /// </summary>
    private static async Task<bool> IsClosedByServer(TcpClient peer) =>
        await peer.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(5)) == 0;

    [Fact]
    public async Task A_device_registered_again_replaces_the_old_connection_and_a_listener_port_closes_its_own()
    {
        await using var bed = await DeviceTestBed.StartAsync();
        using var scope = bed.Scope();
        var registry = bed.Host.Services.GetRequiredService<IConnectionRegistry>();
        var device = await scope.Get<IDevicesService>().SaveDevice(new DeviceModel { SerialNumber = 40000001, SoftwareVersion = "0", SignalLevel = 0 });
        var port = device.ClientPort!.Value;
        var (oldServer, oldPeer) = await SocketPair();
        var (newServer, newPeer) = await SocketPair();

        // A second registration for the same client port replaces the first and returns true. A
        // registration with client port 0 returns false.
        Assert.True(registry.RegisterDeviceConnection(7001, port, oldServer));
        Assert.True(registry.RegisterDeviceConnection(7002, port, newServer));
        Assert.False(registry.RegisterDeviceConnection(7002, 0, newServer));
        // The replaced connection's socket is closed by the server.
        Assert.True(await IsClosedByServer(oldPeer));
        Assert.Same(newServer, registry.GetDeviceConnection(port).Client);

        // 7001 is the listener port of the replaced connection, so removing by it leaves the
        // current connection, which was registered under 7002.
        registry.RemoveAllConnectionsByTcpPort(7001);
        Assert.True(registry.ContainsDeviceConnection(port));
        registry.RemoveAllConnectionsByTcpPort(7002);
        Assert.False(registry.ContainsDeviceConnection(port));
        Assert.True(await IsClosedByServer(newPeer));
        var status = scope.Get<IDeviceConnectionStatusService>();
        // The last-seen time after a removal by listener port appears asynchronously, hence the
        // wait.
        await DeviceTestBed.WaitUntil(async () => await status.GetLastSeenAsync(port) != null);

        var (deleted, deletedPeer) = await SocketPair();
        registry.RegisterDeviceConnection(7003, port, deleted);
        // The stored time is set here so the test can see that a DeviceDeleted removal does not
        // overwrite it.
        await status.SaveLastSeenAsync(port, new DateTime(2026, 1, 1));
        Assert.True(registry.RemoveDeviceConnection(port, ConnectionCloseReason.DeviceDeleted));
        // Nothing is left to remove, so a second removal returns false.
        Assert.False(registry.RemoveDeviceConnection(port, ConnectionCloseReason.Disconnected));
        Assert.True(await IsClosedByServer(deletedPeer));
        Assert.Equal(new DateTime(2026, 1, 1), await status.GetLastSeenAsync(port));

        // Closing the listener a removed connection came in on leaves the device's newer one alone.
        var (again, _) = await SocketPair();
        registry.RegisterDeviceConnection(7005, port, again);
        // 7003 belonged to the connection removed above, so the newer connection on 7005 stays
        // registered.
        registry.RemoveAllConnectionsByTcpPort(7003);
        Assert.Same(again, registry.GetDeviceConnection(port).Client);
    }

    [Fact]
    public async Task Serial_numbers_are_eight_digits_split_on_CR_or_LF_and_nothing_in_five_seconds_gives_none()
    {
        using var host = TestHost.Create();
        var reader = host.Services.GetRequiredService<ISerialNumberReader>();
        var (server, peer) = await SocketPair();
        // The input is split on CRLF, LF and a lone CR. Only 12345678 and 00000042 are accepted:
        // 1234567 is too short, abcdefgh has letters, and +2345678 has a sign. The final
        // unterminated line still counts, with its leading zeros dropped to give 42.
        await peer.GetStream().WriteAsync(Encoding.ASCII.GetBytes("12345678\r\n1234567\nabcdefgh\r+2345678\r\n00000042"));
        Assert.Equal(new[] { 12345678, 42 }, await reader.ReadSerialNumbersFromStreamAsync(server.GetStream(), CancellationToken.None));

        var (silent, _) = await SocketPair();
        var started = DateTime.UtcNow;
        // A peer that sends nothing yields an empty result after about five seconds. The
        // 4.9-second check leaves room for timer jitter.
        Assert.Empty(await reader.ReadSerialNumbersFromStreamAsync(silent.GetStream(), CancellationToken.None));
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(4.9));
    }

    [Fact]
    public async Task A_cancelled_bridge_closes_nothing_and_still_saves_its_traffic()
    {
        await using var bed = await DeviceTestBed.StartAsync();
        using var scope = bed.Scope();
        var registry = bed.Host.Services.GetRequiredService<IConnectionRegistry>();
        var sessions = bed.Host.Services.GetRequiredService<ICommutationSessionRegistry>();
        var device = await scope.Get<IDevicesService>().SaveDevice(new DeviceModel { SerialNumber = 40000002, SoftwareVersion = "0", SignalLevel = 0 });
        var port = device.ClientPort!.Value;
        var (deviceServer, devicePeer) = await SocketPair();
        var (softwareServer, softwarePeer) = await SocketPair();
        registry.RegisterDeviceConnection(7004, port, deviceServer);
        // Both sides are registered by hand, so StartCommutate finds a device and an external
        // connection on the port.
        registry.RegisterExternalConnection(port, softwareServer);
        using var cts = new CancellationTokenSource();

        // The bridge task runs in the background until the token is cancelled.
        var bridge = scope.Get<IConnectionBridge>().StartCommutate(port, cts.Token);
        await softwarePeer.GetStream().WriteAsync(new byte[] { 1, 2, 3 });
        var relayed = new byte[3];
        await devicePeer.GetStream().ReadExactlyAsync(relayed);
        Assert.Equal(new byte[] { 1, 2, 3 }, relayed);
        Assert.True(sessions.TryGet(port, out _));

        // Cancelling ends the bridge but leaves both connections registered and removes the
        // session. It still saves the traffic: 3 relayed bytes plus 50.
        cts.Cancel();
        await bridge.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(registry.ContainsDeviceConnection(port) && registry.ContainsExternalConnection(port));
        Assert.False(sessions.TryGet(port, out _));
        Assert.Equal(3 + 50, await scope.Get<IDeviceTrafficService>().GetTrafficAsync(port));
        // The device socket stays usable after the bridge stops, and nothing else reads from its
        // stream.
        await devicePeer.GetStream().WriteAsync(new byte[] { 9 });
        Assert.Equal(9, deviceServer.GetStream().ReadByte());
    }
}
