/*
 * Writes a configured day-of-month value to a connected device's "archive-day-month" parameter. It
 * unlocks the device with the configured password, looks the parameter up in the device
 * specification and writes the number through numeric parameter access. Settings come from the
 * constructor or SetSettings. Any exception is turned into an error result instead of propagating.
 */
using Pellefen.Device.Drivers;
using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.MonthArchive;

public class WriteDayOfMonthArchiveTask : ILorraVik<WriteDayOfMonthArchiveTaskSettings>
{
    public string Name { get; } = "Запись дня архивирования месячного архива";

    public WriteDayOfMonthArchiveTask(WriteDayOfMonthArchiveTaskSettings settings)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings), "Settings cannot be null");
    }

    public Guid TypeId => new Guid("ef728c81-0d14-401d-a682-d1542ee003fe");
    public WriteDayOfMonthArchiveTaskSettings Settings { get; private set; }
    
    public void SetSettings(ICommonSettings settings)
    {
        // A settings object of another type throws and leaves the current Settings in place.
        if(settings is WriteDayOfMonthArchiveTaskSettings typedSettings)
            Settings = typedSettings;
        else
            throw new InvalidCastException("Settings must be of type WriteDayOfMonthArchiveTaskSettings");
    }

    public async Task<LorraVikResult> Execute(ConnectedDevice device)
    {
        try
        {
            await device.UnlockDeviceAsync(Settings.DevicePassword.Value);

            var archiveDayMonthSpecification =
                device.Specification.GetRequiredParameter("archive-day-month");

            await device.ParameterAccessConfig.GetParameterAccess(archiveDayMonthSpecification)
                .AsNumeric().WriteAsync(Settings.DayOfMonth);
            
            return LorraVikResult.Ok();
        }
        catch (Exception ex)
        {
            // When there is no inner exception an empty string is appended, so the message ends
            // with a trailing space.
            return LorraVikResult.Error($"Execute failed: {ex.Message} {ex.InnerException?.Message ?? string.Empty}");
        }
    }
}
