/*
 * Writes the week definitions to the "tariff-day-of-weeks" parameter as one buffer of each week's
 * payload in list order; it checks no count, so the payload size depends only on the list passed
 * in.
 */
using Pellefen.Device.Drivers;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.DlmsModels;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Stages;

public class WriteTariffDayOfWeeksStage
{
    private List<DlmsTariffWeeks> _weeks;

    public WriteTariffDayOfWeeksStage(List<DlmsTariffWeeks> weeks)
    {
        _weeks = weeks;
    }

    public async Task Execute(ConnectedDevice device)
    {
        List<byte> payload = new List<byte>();

        // An empty list sends an empty buffer; a null list throws here even though construction
        // accepted it.
        foreach (var week in _weeks)
        {
            payload.AddRange(week.ToPayloadArray());
        }

        ParameterSpecification spec = device.Specification.GetRequiredParameter("tariff-day-of-weeks");

        await ParameterAccessFactory
            .GetParameterAccess(device.ParameterAccessConfig, spec)
            .AsByteArray()
            .WriteAsync(payload.ToArray());
    }
}
