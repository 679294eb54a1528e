/*
 * Tracks one commutation session on a port: its start time, last activity and byte counts for
 * device and software traffic. Every counter is read and updated through Interlocked, so
 * concurrent copy loops can report traffic without locks.
 */
using System.Threading;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.TcpCommutationSessions;

public sealed class CommutationSession
{
    public int Port { get; }

    public DateTime Started { get; }

    private long _lastActivityTicks;

    /// <summary>
    /// Ticks come from DateTime.Now, so they are rebuilt here as local time.
    /// </summary>
    public DateTime LastActivity =>
        new(Interlocked.Read(ref _lastActivityTicks), DateTimeKind.Local);

    private long _deviceTrafficBytes;
    public long DeviceTrafficBytes => Interlocked.Read(ref _deviceTrafficBytes);

    private long _softwareTrafficBytes;
    public long SoftwareTrafficBytes => Interlocked.Read(ref _softwareTrafficBytes);

    public CommutationSession(int port)
    {
        Port = port;
        Started = DateTime.Now;
        Touch();
    }

    public void AddDeviceTraffic(long bytes)
    {
        Interlocked.Add(ref _deviceTrafficBytes, bytes);
        Touch();
    }

    public void AddSoftwareTraffic(long bytes)
    {
        Interlocked.Add(ref _softwareTrafficBytes, bytes);
        Touch();
    }

    public void Touch()
    {
        Interlocked.Exchange(ref _lastActivityTicks, DateTime.Now.Ticks);
    }
}
