using Pellefen.Device.Drivers;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.DlmsModels;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Stages;

/// <summary>
/// Writes one day profile: its ID byte followed by all of its time zone entries.
/// </summary>
public class WriteTariffTimeZonesStage
{
    private int _dayId;
    private List<DlmsTimeZone> _timeZones;

    public WriteTariffTimeZonesStage(int dayId, List<DlmsTimeZone> timeZones)
    {
        _dayId = dayId;
        _timeZones = timeZones;
    }

    public async Task Execute(ConnectedDevice device)
    {
        // Up to 48 time zones pass; 49 or more throw.
        if (_timeZones.Count > 48)
        {
            throw new ArgumentOutOfRangeException("Time zones length must be less than 48");
        }

        // ID occupies the first payload byte; values above 255 are truncated by the cast.
        List<byte> payload = new List<byte>() { (byte)_dayId };

        // Shifts each tariff number up by one in the payload, e.g. 0 becomes 1, on copies, so the
        // caller's objects stay as they are and running the stage again sends the same bytes.
        payload.AddRange(_timeZones.SelectMany(t => new DlmsTimeZone { Hour = t.Hour, Minute = t.Minute, Tariff = t.Tariff + 1 }.ToPayloadArray()));
        
        ParameterSpecification spec = device.Specification.GetRequiredParameter("tariff-time-zones-write");

        await ParameterAccessFactory
            .GetParameterAccess(device.ParameterAccessConfig, spec)
            .AsByteArray()
            .WriteAsync(payload.ToArray());
    }
}
