/*
 * Writes one date's byte payload to the "tariff-date-next" parameter; TariffScheduleTask runs it
 * once after all blocks, passing DlmsTariffDate.Default when the schedule has no date. Nothing is
 * checked here, so the payload's shape comes wholly from ToPayloadArray.
 */
using Pellefen.Device.Drivers;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.DlmsModels;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Stages;

public class WriteDlmsDateNextStage
{
    private DlmsTariffDate _dateNext;

    public WriteDlmsDateNextStage(DlmsTariffDate dateNext)
    {
        _dateNext = dateNext;
    }

    public async Task Execute(ConnectedDevice device)
    {
        ParameterSpecification spec = device.Specification.GetRequiredParameter("tariff-date-next");

        byte[] payload = _dateNext.ToPayloadArray();

        await ParameterAccessFactory
            .GetParameterAccess(device.ParameterAccessConfig, spec)
            .AsByteArray()
            .WriteAsync(payload);
    }
}
