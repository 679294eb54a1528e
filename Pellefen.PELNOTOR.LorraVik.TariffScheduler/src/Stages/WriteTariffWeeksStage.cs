/*
 * Writes up to 12 week names to "tariff-weeks" as back-to-back 16-byte code-page-1251 fields;
 * TariffScheduleTask takes these names from the same list, in the same order, as the week payloads
 * sent to "tariff-day-of-weeks".
 */
using System.Collections.Generic;
using Pellefen.Device.Drivers;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Helpers;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Stages;

public class WriteTariffWeeksStage
{
    private string[] _weeks;

    public WriteTariffWeeksStage(string[] weeks)
    {
        _weeks = weeks;
    }

    public async Task Execute(ConnectedDevice device)
    {
        // Twelve names pass and give 192 bytes, while thirteen throw before any write.
        if (_weeks.Length > 12)
        {
            throw new ArgumentOutOfRangeException("Weeks length must be less than 12");
        }

        List<byte> payload = new List<byte>();

        foreach (var w in _weeks)
        {
            payload.AddRange(DlmsStringConverterHelper.ConvertToBytes(w));
        }

        ParameterSpecification spec = device.Specification.GetRequiredParameter("tariff-weeks");

        await ParameterAccessFactory
            .GetParameterAccess(device.ParameterAccessConfig, spec)
            .AsByteArray()
            .WriteAsync(payload.ToArray());
    }
}
