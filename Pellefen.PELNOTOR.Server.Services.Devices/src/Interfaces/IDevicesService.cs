/*
 * Contract for device persistence: counting, paged listing, lookups by id or serial number,
 * saving, deletion and statistics reset.
 */
using Pellefen.PELNOTOR.Server.Data.Access.Types;
using Pellefen.PELNOTOR.Server.Models.Devices;

namespace Pellefen.PELNOTOR.Server.Services.Devices.Interfaces;

public interface IDevicesService
{
	Task<int> GetCount();

	/// <summary>
	/// With the defaults this asks for the first 10 devices ordered by Id ascending, and offset 20
	/// with limit 10 asks for the third page.
	/// </summary>
	Task<IEnumerable<DeviceModel>> GetVisibleDevices(int limit = 10, int offset = 0, string orderByField = "Id", OrderMode orderMode = OrderMode.ASC);

	Task<IReadOnlyCollection<DeviceModel>> GetDevicesByIds(IEnumerable<Guid> ids);

	Task<DeviceModel> GetDeviceBySerialNumber(int serialNumber);

	Task DeleteDevices(IEnumerable<Guid> devicesIds);

	Task<DeviceModel> SaveDevice(DeviceModel deviceModel);

	Task ResetStatistics(IEnumerable<Guid> devicesIds);
}
