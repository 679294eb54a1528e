/*
 * Writes up to 12 strings to "tariff-weeks-and-seasons" as back-to-back 16-byte code-page-1251
 * fields; TariffScheduleTask passes each season's week name in season order, so field n matches
 * season n in the seasons payload.
 */
using System.Collections.Generic;
using Pellefen.Device.Drivers;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Helpers;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Stages;

public class WriteTariffWeeksOfSeasonsStage
{
    private List<string> _weeks;

    public WriteTariffWeeksOfSeasonsStage(List<string> weeks)
    {
        _weeks = weeks;
    }

    public async Task Execute(ConnectedDevice device)
    {
        if (_weeks.Count > 12)
        {
            throw new ArgumentOutOfRangeException("Weeks length must be less than 12");
        }

        // Twelve names give 192 bytes; the index argument of this SelectMany overload is ignored.
        var payload = _weeks
            .SelectMany((s, _) => DlmsStringConverterHelper.ConvertToBytes(s))
            .ToArray();

        ParameterSpecification spec = device.Specification.GetRequiredParameter("tariff-weeks-and-seasons");

        await ParameterAccessFactory
            .GetParameterAccess(device.ParameterAccessConfig, spec)
            .AsByteArray()
            .WriteAsync(payload);
    }
}
