/*
 * Writes up to 12 seasons to the "tariff-seasons" parameter as one buffer, made by joining each
 * season's own byte payload in list order; the list is kept from construction and checked only
 * when Execute runs.
 */
using Pellefen.Device.Drivers;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.DlmsModels;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Stages;

public class WriteAggregateSeasonsStage
{
    private List<DlmsTariffSeason> _tariffSeasons;

    public WriteAggregateSeasonsStage(List<DlmsTariffSeason> seasons)
    {
        _tariffSeasons = seasons;
    }

    public async Task Execute(ConnectedDevice device)
    {
        if (_tariffSeasons == null)
        {
            throw new ArgumentNullException("seasons", "Seasons could not be null");
        }

        // Twelve seasons pass, and thirteen throw before anything is written to the device.
        if (_tariffSeasons.Count > 12)
        {
            throw new ArgumentOutOfRangeException("Seasons length must be less than 12");
        }

        // Each season's bytes follow the previous season's with no count or separator, and an
        // empty list sends an empty buffer.
        var payload = _tariffSeasons
            .SelectMany(s => s.ToPayloadArray())
            .ToArray();
        
        ParameterSpecification spec = device.Specification.GetRequiredParameter("tariff-seasons");

        await ParameterAccessFactory
            .GetParameterAccess(device.ParameterAccessConfig, spec)
            .AsByteArray()
            .WriteAsync(payload);
    }
}
