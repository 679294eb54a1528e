using Microsoft.Extensions.DependencyInjection;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;
using Pellefen.PELNOTOR.Server.Data.DTO.Devices;

namespace Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands.Helpers;

/// <summary>
/// Overwrites a stored device with the given record; the outcome goes to the waiting caller.
/// </summary>
public class UpdateDeviceCommand : BatchCommandWithResult<DeviceDto>
{
    public required DeviceDto Device { get; init; }

    public override async Task ExecuteAsync(IServiceScopeFactory scopeFactory, CancellationToken ct)
    {
        try
        {
            using var scope = scopeFactory.CreateScope();
            SetResult(await scope.ServiceProvider.GetRequiredService<IDevicesRepository>().UpdateDevice(Device));
        }
        catch (Exception ex)
        {
            SetException(ex);
        }
    }
}
