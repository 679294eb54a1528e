/*
 * Writes three event-log setpoint limits to a connected device: a current setpoint, an
 * active-power value and a power-coefficient threshold. Execute first unlocks the device with the
 * settings' password. Then, for each limit, it looks up a required parameter in the device
 * specification by key, gets numeric access to it through ParameterAccessFactory and writes the
 * matching settings value, one after another. Settings come either through the constructor or
 * through SetSettings, and Execute reads whichever was set last. Any exception becomes an error
 * result instead of propagating.
 */
namespace Pellefen.PELNOTOR.LorraVik.EventLogSetPoint.OtherLimits
{
    using Pellefen.PELNOTOR.LorraVik.Interfaces;
    using Pellefen.PELNOTOR.LorraVik.SettingsScheme;
    using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;
    using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;
    using Pellefen.PELNOTOR.Server.Common.Interfaces;
    using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
    using Pellefen.PELNOTOR.Server.Services.Devices.Models;
    using Pellefen.Device.Drivers;
    using Pellefen.Device.Specification.Elements.Enums;

    public class EventLogOtherLimitsTask : ILorraVik<EventLogOtherLimitsTaskSettings>
    {
        public EventLogOtherLimitsTask(EventLogOtherLimitsTaskSettings settings)
        {
            // Null is rejected here so Execute can read Settings without checks; SetSettings keeps
            // this rule because a null argument fails its type test and throws.
            this.Settings = settings ?? throw new ArgumentNullException(nameof(settings), "Settings cannot be null");
        }

        public Guid TypeId { get; } = new("53e4190d-7097-4c30-811c-ff13bc5df6d7");

        public string Name => "Запись прочих лимитов уставки журналов событий";

        public EventLogOtherLimitsTaskSettings Settings { get; private set; }

        public void SetSettings(ICommonSettings settings)
        {
            // Only this settings type or a subclass is accepted; any other ICommonSettings leaves
            // the current Settings unchanged and throws.
            if (settings is EventLogOtherLimitsTaskSettings typedSettings)
            {
                this.Settings = typedSettings;
                return;
            }
            throw new InvalidCastException("Settings must be of type EventLogOtherLimitsTaskSettings");
        }

        public async Task<LorraVikResult> Execute(ConnectedDevice device)
        {
            try
            {
                // Unlocking runs before any write; if it throws, no limit is written.
                await device.UnlockDeviceAsync(this.Settings.DevicePassword.Value);

                // The writes run in sequence and stop at the first failure, so an error on a later
                // parameter leaves the earlier limits already written to the device.
                var currParamSpec = device.Specification.GetRequiredParameter("event-log-setpoint-current");
                await ParameterAccessFactory
                    .GetParameterAccess(device.ParameterAccessConfig, currParamSpec)
                    .AsNumeric()
                    .WriteAsync(Settings.SetPointCurrentA);

                var activePowerParamSpec = device.Specification
                    .GetRequiredParameter("event-log-setpoint-active-power");
                await ParameterAccessFactory
                    .GetParameterAccess(device.ParameterAccessConfig, activePowerParamSpec)
                    .AsNumeric()
                    .WriteAsync(Settings.SetPointActivePowerChannel);

                var powerCoefficientParamSpec = device.Specification
                    .GetRequiredParameter("event-log-setpoint-power-coefficient-module");
                await ParameterAccessFactory
                    .GetParameterAccess(device.ParameterAccessConfig, powerCoefficientParamSpec)
                    .AsNumeric()
                    .WriteAsync(Settings.SetPointPowerCoefficientModule);

                return LorraVikResult.Ok();
            }
            catch (Exception ex)
            {
                // The inner exception's message is appended when there is one, so a wrapped error
                // still shows its cause; otherwise an empty string follows the space.
                return LorraVikResult.Error(
                    $"Execute failed: {ex.Message} {ex.InnerException?.Message ?? string.Empty}");
            }
        }
    }

    public class EventLogOtherLimitsTaskSettings : SettingsWithPassword
    {
        [UiProperty("Уставка тока [А]")]
        public uint SetPointCurrentA { get; set; }

        [UiProperty("Мощность, максимум [Вт]")]
        public short SetPointActivePowerChannel { get; set; }

        [UiProperty("Порог коэффициента мощности")]
        public ushort SetPointPowerCoefficientModule { get; set; }
    }
}
