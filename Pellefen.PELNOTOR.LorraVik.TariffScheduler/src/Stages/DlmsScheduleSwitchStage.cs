/*
 * Writes a schedule-switch command to the "tariff-copy" parameter as a single byte holding the
 * enum's numeric value; TariffScheduleTask unlocks the device before any stage like this runs.
 */
using Pellefen.Device.Drivers;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Enums;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Stages;

public class DlmsScheduleSwitchStage
{
    public async Task Execute(ConnectedDevice device, DlmsScheduleSwitch command)
    {
        ParameterSpecification spec = device.Specification.GetRequiredParameter("tariff-copy");

        await ParameterAccessFactory
            .GetParameterAccess(device.ParameterAccessConfig, spec)
            .AsByteArray()
            .WriteAsync([(byte)command]);
    }
}
