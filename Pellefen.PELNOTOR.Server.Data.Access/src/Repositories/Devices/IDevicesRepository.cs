/*
 * Contract for device records: counting, lookup by Id, serial number or a set of Ids, paged sorted
 * listing, create, update, delete, statistics reset, and per-port client port, traffic and
 * last-seen values.
 */
using Pellefen.PELNOTOR.Server.Data.DTO.Devices;
using Pellefen.PELNOTOR.Server.Data.Access.Types;

namespace Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;

public interface IDevicesRepository
{
    Task<int> GetCount();
    Task<DeviceDto?> GetDeviceBySerialNumber(int serialNumber);
    Task<IReadOnlyCollection<DeviceDto>> GetDevicesByIds(IEnumerable<Guid> ids);
    /// <summary>
    /// orderByField is a property name string. Its default uses nameof, so it follows a rename of
    /// DeviceDto.Id, and the default direction is OrderMode.ASC.
    /// </summary>
    Task<IEnumerable<DeviceDto>> GetDevices(
        int limit = 10,
        int offset = 0,
        string orderByField = nameof(DeviceDto.Id),
        OrderMode orderMode = OrderMode.ASC);
    Task DeleteDevices(IEnumerable<Guid> devicesIds);
    Task<DeviceDto?> GetDevice(Guid id);
    /// <summary>
    /// Инсертит устройство и возвращает его из БД
    /// </summary>
    /// <param name="dto">Запись из БД об устройстве</param>
    /// <returns>
    /// Запись созданного устройства из БД
    /// </returns>
    Task<DeviceDto> CreateDevice(DeviceDto dto);
    Task<DeviceDto> UpdateDevice(DeviceDto dto);
    Task ResetDevicesStatistics(IEnumerable<Guid> devicesId);
    Task<int?> FindFirstFreeClientPortInRangeAsync(int start, int end);
    Task UpdateDeviceClientPortAsync(Guid deviceId, int? clientPort);
    Task<long> GetTrafficAsync(int port);
    Task AddTrafficAsync(int port, long trafficDelta);
    Task UpdateLastSeenAsync(int port, DateTime lastSeen);
    Task<DateTime?> GetLastSeenAsync(int port);
}
