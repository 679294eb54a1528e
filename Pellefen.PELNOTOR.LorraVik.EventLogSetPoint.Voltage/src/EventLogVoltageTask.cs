/*
 * Writes the four voltage set-point limits from its settings into a connected device. Execute
 * unlocks the device with the configured password, reads the "event-log-setpoint-voltage"
 * parameter through SetPointVoltageConverter, replaces its limits with the settings scaled by 100,
 * and writes it back. Any failure along the way is returned as an error result rather than thrown.
 */
using Pellefen.Device.Drivers;
using Pellefen.PELNOTOR.LorraVik.EventLogSetPoint.Voltage.Data;
using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using System;
using System.Threading.Tasks;

namespace Pellefen.PELNOTOR.LorraVik.EventLogSetPoint.Voltage
{
    public class EventLogVoltageTask : ILorraVik<EventLogVoltageTaskSettings>
    {
        public EventLogVoltageTask(EventLogVoltageTaskSettings settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings), "Settings cannot be null");
        }
        public Guid TypeId => new Guid("7ea70d21-fcd7-4d9c-a8b2-4a6e18948f9f");

        public string Name => "Запись уставки напряжения журналов событий";

        public EventLogVoltageTaskSettings Settings { get; private set; }

        /// <summary>
        /// Any other type, including null, throws and leaves the current settings in place.
        /// </summary>
        public void SetSettings(ICommonSettings settings)
        {
            if (settings is EventLogVoltageTaskSettings concreteSettings)
            {
                Settings = concreteSettings;
            }
            else
            {
                throw new InvalidCastException($"Settings must be of type {nameof(EventLogVoltageTaskSettings)}");
            }
        }

        public async Task<LorraVikResult> Execute(ConnectedDevice device)
        {
            try
            {
                // A missing password makes .Value throw, which the catch below turns into an error
                // result.
                await device.UnlockDeviceAsync(Settings.DevicePassword!.Value);

                var setPointVoltageParameter = device.Specification.GetRequiredParameter("event-log-setpoint-voltage");

                var setPointVoltage = await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, setPointVoltageParameter)
                    .AsSpecificType(new SetPointVoltageConverter())
                    .ReadAsync();

                // Settings are whole units and the device stores hundredths, so 230 becomes 23000.
                // Above 655 the product no longer fits a ushort and, in an unchecked context,
                // wraps: 700 gives 70000 − 65536 = 4464.
                setPointVoltage.MaximumPermissibleValueMaximum = (ushort)(Settings.MaximumPermissibleValueMaximum*100);
                setPointVoltage.MaximumPermissibleValueMinimum = (ushort)(Settings.MaximumPermissibleValueMinimum*100);
                setPointVoltage.NormallyAcceptableValueMaximum = (ushort)(Settings.NormallyAcceptableValueMaximum*100);
                setPointVoltage.NormallyAcceptableValueMinimum = (ushort)(Settings.NormallyAcceptableValueMinimum*100);

                await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, setPointVoltageParameter)
                    .AsSpecificType(new SetPointVoltageConverter())
                    .WriteAsync(setPointVoltage);

                return LorraVikResult.Ok();
            }
            catch (Exception ex)
            {
                // Appends the inner exception's message when one exists, so a wrapped cause stays
                // visible to the caller.
                return LorraVikResult.Error("Execute failed: " + ex.Message + " " + (ex.InnerException?.Message ?? string.Empty));
            }
        }
    }
}
