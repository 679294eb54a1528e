/*
 * Writes profile day IDs to "tariff-day-id", one byte per ID in list order, after checking that
 * there are at most 32 of them.
 */
using Pellefen.Device.Drivers;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.DlmsModels;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Stages;

public class WriteTariffDaysStage
{
    private List<int> _dayIds;

    public WriteTariffDaysStage(List<int> dayIds)
    {
        _dayIds = dayIds;
    }

    public async Task Execute(ConnectedDevice device)
    {
        if (_dayIds.Count > 32)
        {
            throw new ArgumentOutOfRangeException("DayIds length must be less than 32");
        }

        // The cast keeps only the low byte, so 5 is sent as 5 and 260 as 4, with no range check.
        var payload = _dayIds.Select(d => (byte)d).ToArray();

        ParameterSpecification spec = device.Specification.GetRequiredParameter("tariff-day-id");

        await ParameterAccessFactory
            .GetParameterAccess(device.ParameterAccessConfig, spec)
            .AsByteArray()
            .WriteAsync(payload);
    }
}
