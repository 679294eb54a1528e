/*
 * Starts a real host for device tests on emptied tables, with one listened device port (25000) and
 * one client port range from 26000. It dials simulated meters in on that port. Tests get scopes
 * from the host, use SessionAsync to wait until a meter is registered on a client port, and poll
 * conditions with WaitUntil. DisposeAsync hangs up every meter dialed through Connect before it
 * stops the host.
 */
using System.Net.NetworkInformation;
using DeviceSimulator;
using LinqToDB.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Pellefen.PELNOTOR.Server.Data.Access;
using Pellefen.PELNOTOR.Server.Models.ClientPortsRanges;
using Pellefen.PELNOTOR.Server.Services.PortRange.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpDevicePorts.Interfaces;

namespace Pellefen.PELNOTOR.Tests;

/// <summary>
/// A started server on empty device tables with one listened device port and one client port
/// range, and simulated meters that dial in to it.
/// </summary>
public sealed class DeviceTestBed : IAsyncDisposable
{
    public const int DevicePort = 25000;
    public const int FirstClientPort = 26000;
    public const uint Password = 1234;

    /// <summary>
    /// One source is kept per meter dialed through Connect, so disposal can hang up every meter.
    /// </summary>
    private readonly List<CancellationTokenSource> _meters = new();

    public IHost Host { get; }

    private DeviceTestBed(IHost host) => Host = host;

    public static async Task<DeviceTestBed> StartAsync(int clientPorts = 10, Dictionary<string, string?>? settings = null)
    {
        var host = TestHost.Create(settings: settings);
        using (var scope = host.Services.CreateScope())
        {
            // Results are deleted before tasks and devices. Each test therefore starts with no
            // devices, no blacklisted addresses, and FirstClientPort as the first free port.
            await scope.Get<IDataBaseAccess>().GetConnection().ExecuteAsync(
                "DELETE FROM lorravik_results; DELETE FROM pellefen_tasks; DELETE FROM devices; " +
                "DELETE FROM listened_ports; DELETE FROM client_listened_port_range; DELETE FROM blacklisted_ip;");
            await scope.Get<ITcpListenedPortsService>().CreateTcpListenedPorts(DevicePort, "meters");
            // EndPort is inclusive: 10 client ports give 26000–26009.
            await scope.Get<ITcpPortRangeService>().CreateRangeAsync(
                new TcpPortRange { StartPort = FirstClientPort, EndPort = FirstClientPort + clientPorts - 1 });
        }

        // The port and range are created before the host starts. Start-up is awaited until the
        // device port is actually listening.
        await host.StartAsync();
        await WaitUntil(() => Task.FromResult(IsListening(DevicePort)));
        return new DeviceTestBed(host);
    }

    public IServiceScope Scope() => Host.Services.CreateScope();

    public static SimulatedMeter Meter(params int[] serials) => new(new SimulatedMeterOptions
    {
        Port = DevicePort,
        Serials = serials.ToList(),
        Password = Password,
        Log = null
    });

    /// <summary>
    /// Dials the meter in; cancelling the returned source hangs it up.
    /// </summary>
    public CancellationTokenSource Connect(SimulatedMeter meter)
    {
        var cts = new CancellationTokenSource();
        _meters.Add(cts);
        // The run task is not awaited. The meter keeps running until its source is cancelled.
        _ = meter.RunAsync(cts.Token);
        return cts;
    }

    /// <summary>
    /// Dials the meter in and waits until the server has registered its new connection on the
    /// client port, which it does once identification and the tasks are done.
    /// </summary>
    public async Task<CancellationTokenSource> SessionAsync(SimulatedMeter meter, int clientPort = FirstClientPort)
    {
        var registry = Host.Services.GetRequiredService<IConnectionRegistry>();
        // A new connection is detected by reference, so the same meter dialing in again also
        // counts as a new session. The `is { }` pattern covers a port with no connection yet.
        var previous = registry.GetDeviceConnection(clientPort);
        var session = Connect(meter);
        await WaitUntil(() => Task.FromResult(registry.GetDeviceConnection(clientPort) is { } current && current != previous));
        return session;
    }

    /// <summary>
    /// This reads the machine's active TCP listeners, so a listener from any process on that port
    /// counts.
    /// </summary>
    public static bool IsListening(int port) =>
        IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port);

    public static async Task WaitUntil(Func<Task<bool>> condition, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked every 100 ms. Once the deadline has passed, the next false
        // result throws TimeoutException.
        while (!await condition())
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Meters are cancelled before the host stops.
        foreach (var meter in _meters)
            meter.Cancel();
        await Host.StopAsync();
        Host.Dispose();
    }
}
