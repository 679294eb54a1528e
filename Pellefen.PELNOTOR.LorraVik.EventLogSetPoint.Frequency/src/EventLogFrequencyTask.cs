/*
 * Writes the frequency event-log set points to a connected device. It unlocks the device with the
 * configured password and reads the current set-point parameter. It then overwrites all four
 * limits from the settings, scaled by 100, and writes the value back through a second accessor for
 * the same parameter. Any exception ends up as an error result rather than propagating to the
 * caller.
 */
using System;
using System.Threading.Tasks;
using Pellefen.Device.Drivers;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.PELNOTOR.LorraVik.EventLogSetPoint.Frequency.Data;
using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;

namespace Pellefen.PELNOTOR.LorraVik.EventLogSetPoint.Frequency;

public class EventLogFrequencyTask : ILorraVik<EventLogFrequencyTaskSettings>
{
    public EventLogFrequencyTask(EventLogFrequencyTaskSettings settings)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings), "Settings cannot be null");
    }

    public Guid TypeId => Guid.Parse("4156858b-3132-4399-abf6-fc38ee09abb9");
    public string Name => "Запись уставки частоты журналов событий";
    public EventLogFrequencyTaskSettings Settings { get; private set; }

    /// <summary>
    /// Any other settings type throws InvalidCastException and leaves the current Settings
    /// unchanged.
    /// </summary>
    public void SetSettings(ICommonSettings settings)
    {
        if (settings is not EventLogFrequencyTaskSettings config)
            throw new InvalidCastException("Settings must be of type EventLogFrequencyTaskSettings");

        Settings = config;
    }

    public async Task<LorraVikResult> Execute(ConnectedDevice device)
    {
        try
        {
            // The unlock has to finish before the read and the write below.
            await device.UnlockDeviceAsync(Settings.DevicePassword.Value);

            ParameterSpecification setPointFrequencyParameter = device.Specification.GetRequiredParameter("event-log-setpoint-frequency");
            // The read yields a SetPointFrequency whose PackedValue holds the device's 8 bytes,
            // decoded by SetPointFrequencyConverter.
            var setPointFrequency = await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, setPointFrequencyParameter).AsSpecificType<SetPointFrequency>(new SetPointFrequencyConverter()).ReadAsync();

            // Settings are in whole hertz and the device field holds hundredths, so 50 Hz becomes
            // 5000. The unchecked cast wraps above 655 Hz: 700 * 100 = 70000 becomes 4464.
            setPointFrequency.MaximumPermissibleValueMaximum = (ushort)(Settings.MaximumPermissibleValueMaximum * 100);
            setPointFrequency.MaximumPermissibleValueMinimum = (ushort)(Settings.MaximumPermissibleValueMinimum * 100);
            setPointFrequency.NormallyAcceptableValueMaximum = (ushort)(Settings.NormallyAcceptableValueMaximum * 100);
            setPointFrequency.NormallyAcceptableValueMinimum = (ushort)(Settings.NormallyAcceptableValueMinimum * 100);

            // Writes through a new accessor built from the same config, parameter and converter
            // that the read used.
            await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, setPointFrequencyParameter).AsSpecificType<SetPointFrequency>(new SetPointFrequencyConverter()).WriteAsync(setPointFrequency);

            return LorraVikResult.Ok();
        }
        catch (Exception ex)
        {
            // When there is no inner exception, the message ends with a trailing space.
            return LorraVikResult.Error($"Execute failed: {ex.Message} {ex.InnerException?.Message ?? string.Empty}");
        }
    }
}
