using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;
using Pellefen.PELNOTOR.Server.Data.DTO.Devices;

namespace Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands.Helpers;

/// <summary>
/// Overwrites a stored device with the given record.
/// </summary>
public class UpdateDeviceCommand : DevicesRepositoryCommand<DeviceDto>
{
    public required DeviceDto Device { get; init; }

    protected override Task<DeviceDto> RunAsync(IDevicesRepository repository) => repository.UpdateDevice(Device);
}
