/*
 * Sets a connected device's clock. Execute unlocks the device with the configured password, finds
 * its required "date" parameter, and writes the current UTC time shifted by the configured zone's
 * offset. Settings come from the constructor or from SetSettings, and any failure is returned as
 * an error result rather than thrown.
 */
using Pellefen.Device.Drivers;
using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;


namespace Pellefen.PELNOTOR.LorraVik.DateTime
{
    public class DateTimeTask : ILorraVik<DateTimeTaskSettings>
    {
        public DateTimeTask(DateTimeTaskSettings settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings), "Settings cannot be null");
        }
        public Guid TypeId { get; } = new("c9164690-b684-4bb2-9720-e8cfe2ab73c0");
        public string Name { get; } = "Запись даты и времени";
        public DateTimeTaskSettings Settings { get; private set; }
        /// <summary>
        /// A null argument also fails the type test and ends in InvalidCastException, so Settings
        /// is never left null.
        /// </summary>
        public void SetSettings(ICommonSettings settings)
        {
            if (settings is DateTimeTaskSettings typedSettings)
            {
                Settings = typedSettings;
            }
            else
            {
                throw new InvalidCastException("Settings must be of type DateTimeTaskSettings");
            }
        }

        public async Task<LorraVikResult> Execute(ConnectedDevice device)
        {
            try
            {
                await device.UnlockDeviceAsync(Settings.DevicePassword.Value);

                var parameter = device.Specification.GetRequiredParameter("date");
                var offset = Settings.TimeZone.GetOffsetFromUtc();
                // The offset is added to UtcNow, so Utc_Plus_3Hour at 12:00 UTC writes 15:00. The
                // System prefix is needed because DateTime here names the enclosing namespace.
                await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, parameter)
                    .AsDateTime()
                    .WriteAsync(System.DateTime.UtcNow.Add(offset));

                return LorraVikResult.Ok();
            }
            catch (Exception ex)
            {
                // Any exception, including a failed unlock or a missing parameter, becomes an
                // error result with the outer message and, if present, the inner one.
                return LorraVikResult.Error("Execute failed: " + ex.Message + " " + ex.InnerException?.Message);
            }
        }
    }
}
