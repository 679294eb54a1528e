/*
 * Writes the given special days to "tariff-special-days" as their byte payloads joined in order;
 * unlike most stages it takes its data per call rather than at construction, so one instance can
 * serve several calls.
 */
using Pellefen.Device.Drivers;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.DlmsModels;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Stages;

public class WriteSpecialDaysStage
{
    public async Task Execute(ConnectedDevice device, params DlmsSpecialDay[] specialDays)
    {
        // The limit counts days, not bytes: 32 days pass, and 33 throw before any write.
        if (specialDays.Length > 32)
        {
            throw new ArgumentOutOfRangeException("Payload length must be less than 32 bytes");
        }

        var rawPayload = specialDays
            .SelectMany(d => d.ToPayloadArray())
            .ToArray();

        ParameterSpecification spec = device.Specification.GetRequiredParameter("tariff-special-days");

        await ParameterAccessFactory
            .GetParameterAccess(device.ParameterAccessConfig, spec)
            .AsByteArray()
            .WriteAsync(rawPayload);
    }
}
