/*
 * Reads a device's stored traffic by port and saves new traffic amounts.
 */
namespace Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionsService.Interfaces
{
    public interface IDeviceTrafficService
    {
        Task SaveTrafficAsync(int port, long totalTraffic);
        Task<long> GetTrafficAsync(int port);
    }
}
