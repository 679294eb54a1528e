/*
 * Saves and reads a device's last-seen time by port, and reports whether it is connected.
 */
namespace Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionsService.Interfaces
{
    public interface IDeviceConnectionStatusService
    {
        Task SaveLastSeenAsync(int port, DateTime dateTime);
        Task<DateTime?> GetLastSeenAsync(int port);
        bool IsDeviceOnline(int port);
    }
}
