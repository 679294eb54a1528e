/*
 * A device task that writes its bidirectional-energy flag to a connected device. Execute unlocks
 * the device with the settings' password, looks up the direction parameter and writes 0 or 1 to
 * it. Any exception becomes an error result instead of propagating.
 */
using Microsoft.Extensions.Logging;
using Pellefen.Device.Drivers;
using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.EnergyRegistrationMode;

public class EnergyRegistrationTask(EnergyRegistrationSettings settings)
    : ILorraVik<EnergyRegistrationSettings>
{
    public Guid TypeId => new("806e51bf-3e77-46c0-84cb-72b74041af4c");
    public string Name => "Запись режима двунаправленного учёта энергии";

    public EnergyRegistrationSettings Settings { get; private set; } =
        settings ?? throw new ArgumentNullException(nameof(settings), "Settings cannot be null");

    public void SetSettings(ICommonSettings settings)
    {
        // Any other ICommonSettings type throws, leaving the current Settings unchanged.
        if (settings is EnergyRegistrationSettings typedSettings)
            Settings = typedSettings;
        else
            throw new InvalidCastException("Settings must be of type EnergyRegistrationSettings");
    }

    public async Task<LorraVikResult> Execute(ConnectedDevice device)
    {
        try
        {
            await device.UnlockDeviceAsync(Settings.DevicePassword.Value!);
            var parameter = device.Specification.GetRequiredParameter("energy-registration-direction");
            var numParameter = ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, parameter).AsNumeric();
            // True becomes 1 and false becomes 0, so the parameter holds 1 for bidirectional mode.
            var value = Convert.ToByte(Settings.IsBidirectional);
            await numParameter.WriteAsync(value);
            return LorraVikResult.Ok();
        }
        catch (Exception ex)
        {
            // Joins the outer message with the inner exception's message, if there is one; without
            // an inner exception only a trailing space is added.
            return LorraVikResult.Error($"Execute failed: {ex.Message} {ex.InnerException?.Message}");
        }
    }
}
