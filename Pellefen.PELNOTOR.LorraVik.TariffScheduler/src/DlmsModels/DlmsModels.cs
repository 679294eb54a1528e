/*
 * Models the parts of a tariff schedule: dates, day profiles with time zones, special days, week
 * tables and seasons. Each one turns itself into bytes through ToPayloadArray. Composite models
 * append the payloads of their parts. A profile day writes its id and then three bytes per time
 * zone, a special day writes its id and then four date bytes, and a season writes four date bytes
 * and then its converted name. Every int is narrowed by a byte cast, so each value must fit in
 * 0-255.
 */
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Helpers;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Interfaces;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.DlmsModels;

public class DlmsTariffDate : ITariffable
{
    /// <summary>
    /// One shared instance serves as both the season default and ParseTariffDate's fallback, so
    /// changing its properties affects every holder; its Year stays 0.
    /// </summary>
    public static DlmsTariffDate Default = new DlmsTariffDate() { Month = 1, DayOfWeek = 255, DayOfMonth = 1 };

    public int Year { get; set; }
    public int Month { get; set; }
    public int DayOfWeek { get; set; }
    public int DayOfMonth { get; set; }
    /// <summary>
    /// The bytes are written as year, month, day of month, day of week, which is not the order the
    /// properties are declared in.
    /// </summary>
    public byte[] ToPayloadArray()
    {
        return
        [
            (byte)Year,
            (byte)Month,
            (byte)DayOfMonth,
            (byte)DayOfWeek,
        ];
    }
}

public class DlmsProfileDay : ITariffable
{
    public int DayId { get; set; }
    public required List<DlmsTimeZone> TimeZones { get; set; }
    public byte[] ToPayloadArray()
    {
        if (TimeZones == null)
        {
            throw new ArgumentNullException(nameof(TimeZones));
        }

        // At most 48 zones pass this check, so the payload is at most 1 + 48 × 3 = 145 bytes.
        if (TimeZones.Count > 48)
        {
            throw new ArgumentOutOfRangeException(nameof(TimeZones), "TimeZones length must be less than 48");
        }

        List<byte> payload = new List<byte>();
        payload.Add((byte)DayId);
        foreach (var item in TimeZones)
        {
            payload.AddRange(item.ToPayloadArray());
        }

        return payload.ToArray();
    }
}

public class DlmsSpecialDay : ITariffable
{
    public int DayId { get; set; }
    public DlmsTariffDate Date { get; set; }
    public byte[] ToPayloadArray()
    {
        List<byte> payload = [(byte)DayId];
        payload.AddRange(Date.ToPayloadArray());
        return payload.ToArray();
    }
}

public class DlmsTariffWeeks : ITariffable
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to seven zero ids, and one byte is written per entry, so the list length sets the
    /// payload length; the parser replaces the list with however many Id elements it finds.
    /// </summary>
    public List<int> DayIds { get; set; } = Enumerable.Repeat(0, 7).ToList();
    public byte[] ToPayloadArray()
    {
        List<byte> payload = new List<byte>();
        foreach (int dayId in DayIds)
        {
            payload.Add((byte)dayId);
        }

        return payload.ToArray();
    }
}

public class DlmsTariffSeason : ITariffable
{
    public string Name { get; set; }
    public string WeekName { get; set; }
    public DlmsTariffDate Date { get; set; } = DlmsTariffDate.Default;
    public byte[] ToPayloadArray()
    {
        List<byte> payload = new List<byte>();

        if (Date == null)
            throw new ArgumentException("Tariff date required");

        if (String.IsNullOrEmpty(Name))
            throw new ArgumentException("Tariff name required");

        payload.AddRange(this.Date.ToPayloadArray());

        payload.AddRange(DlmsStringConverterHelper.ConvertToBytes(Name));

        return payload.ToArray();
    }
}

public class DlmsTimeZone : ITariffable
{
    public int Hour { get; set; }
    public int Minute { get; set; }
    public int Tariff { get; set; }
    public byte[] ToPayloadArray()
    {
        return
        [
            (byte)Hour,
            (byte)Minute,
            (byte)Tariff
        ];
    }
}
