using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Enums;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Models;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.DlmsModels;
using System.Xml.Linq;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Helpers;

/// <summary>
/// Builds a TariffSchedule from XML; the root must hold a Blocks element with at least one Block,
/// while DateNext and SpecialDays may be absent.
/// </summary>
public class TariffScheduleParser
{
    /// <summary>
    /// Subtracted from the full calendar year so the year fits one payload byte, e.g. 2025 becomes
    /// 25.
    /// </summary>
    private const int YEAR_OFFSET = 2000;

    /// <summary>
    /// Asynchronously parses a tariff schedule from the provided XML data stream.
    /// </summary>
    /// <param name="stream">The input stream containing XML data representing the tariff schedule.</param>
    /// <returns>A <see cref="TariffSchedule"/> object populated with the parsed data.</returns>
    /// <exception cref="ArgumentNullException">Thrown if the specified stream is null.</exception>
    /// <exception cref="Exception">Thrown if parsing fails due to errors in the input stream.</exception>
    public async Task<TariffSchedule> ParseFromStream(Stream stream)
    {
        // Loading is not cancellable; malformed XML surfaces as an exception from LoadAsync.
        XDocument xdoc = await XDocument.LoadAsync(stream, LoadOptions.None, CancellationToken.None);
        XElement? root = xdoc.Root;

        // A missing root is tolerated by the null-conditional lookups until ParseTariffBlock,
        // which throws on the null Blocks element.
        TariffSchedule schedule = new TariffSchedule()
        {
            DateNext = ParseDateNext(root?.Element("DateNext")),
            SpecialDays = ParseSpecialDays(root?.Element("SpecialDays")),
            Blocks = ParseTariffBlock(root?.Element("Blocks"))
        };

        // Only the last block is marked Next; every other block keeps the Kind value TariffBlock
        // gives it. With no Block elements, Last throws InvalidOperationException.
        schedule.Blocks.Last().Kind = TariffBlockKind.Next;

        return schedule;
    }
    /// <summary>
    /// Parses an XML element representing tariff blocks and converts it into a list of <see cref="TariffBlock"/> objects.
    /// </summary>
    /// <param name="blocksElement">The XML element containing the tariff blocks to be parsed.</param>
    /// <returns>A list of <see cref="TariffBlock"/> objects representing the parsed tariff schedule.</returns>
    /// <exception cref="ArgumentNullException">Thrown if the <paramref name="blocksElement"/> argument is null.</exception>
    private List<TariffBlock> ParseTariffBlock(XElement? blocksElement)
    {
        // Blocks is the one mandatory section; a missing element fails here instead of yielding an
        // empty schedule.
        ArgumentNullException.ThrowIfNull(blocksElement);

        return blocksElement.Elements("Block")
            .Select(block => new TariffBlock
            {
                Name = block.Attribute("Name")!.Value,
                Weeks = ParseWeeks(block.Element("Weeks")),
                Seasons = ParseSeasons(block.Element("Seasons")),
                ProfileDays = ParseProfileDays(block.Element("Days"))
            })
            .ToList();
    }
    /// <summary>
    /// Parses an <see cref="XElement"/> representing a collection of days into a list of <see cref="DlmsProfileDay"/> objects.
    /// </summary>
    /// <param name="daysElement">An <see cref="XElement"/> that contains the collection of day definitions.
    /// If null, an empty list is returned.</param>
    /// <returns>A <see cref="List{T}"/> of <see cref="DlmsProfileDay"/> objects representing the parsed days.</returns>
    private List<DlmsProfileDay> ParseProfileDays(XElement? daysElement)
    {
        // A block without Days gets no profile days rather than an error.
        if (daysElement == null)
        {
            return [];
        }

        // Inside each Day, DayId, TimeZones and every TimeZone attribute are required; a missing
        // one throws, and non-numeric text throws FormatException.
        return daysElement.Elements("Day")
                .Select(day => new DlmsProfileDay
                {
                    DayId = int.Parse(day.Attribute("DayId")!.Value),
                    TimeZones = day.Element("TimeZones")!.Elements("TimeZone")
                        .Select(timeZone => new DlmsTimeZone
                        {
                            Tariff = int.Parse(timeZone.Attribute("Tariff")!.Value),
                            Hour = int.Parse(timeZone.Attribute("Hour")!.Value),
                            Minute = int.Parse(timeZone.Attribute("Minute")!.Value)
                        })
                        .ToList()
                })
                .ToList();
    }
    /// <summary>
    /// Parses an XML element representing tariff seasons and converts it into a list of <see cref="DlmsTariffSeason"/> objects.
    /// </summary>
    /// <param name="seasonsElement">The <see cref="XElement"/> containing the seasons information, or null if no seasons are defined.</param>
    /// <returns>A list of <see cref="DlmsTariffSeason"/> objects representing the parsed tariff seasons.</returns>
    private List<DlmsTariffSeason> ParseSeasons(XElement? seasonsElement)
    {
        if (seasonsElement == null)
        {
            return [];
        }

        // Name and WeekName fall back to empty strings, but an empty Name is later rejected when
        // the season is encoded.
        return seasonsElement.Elements("Season")
                .Select(season => new DlmsTariffSeason
                {
                    Name = season.Attribute("Name")?.Value ?? string.Empty,
                    WeekName = season.Attribute("WeekName")?.Value ?? string.Empty,
                    Date = ParseTariffDate(season.Element("StartDate"))
                })
                .ToList();
    }
    /// <summary>
    /// Parses an XML element representing weeks and converts it to a list of <see cref="DlmsTariffWeeks"/> objects.
    /// </summary>
    /// <param name="weeksElement">The XML element containing week definitions. If null, an empty list is returned.</param>
    /// <returns>A list of <see cref="DlmsTariffWeeks"/> objects parsed from the provided XML element.</returns>
    private List<DlmsTariffWeeks> ParseWeeks(XElement? weeksElement)
    {
        if (weeksElement == null)
        {
            return [];
        }

        return weeksElement.Elements("Week")
            .Select(week => new DlmsTariffWeeks
            {
                Name = week.Attribute("Name")?.Value ?? string.Empty,
                DayIds = [.. week.Elements("DayId").Elements("Id").Select(id => int.Parse(id.Value))]
            })
            .ToList();
    }
    /// <summary>
    /// Parses an XML element representing a tariff date and converts it into a <see cref="DlmsTariffDate"/> object.
    /// </summary>
    /// <param name="dateNextElement">The XML element containing the tariff date information.</param>
    /// <returns>A <see cref="DlmsTariffDate"/> object populated with the parsed data from the XML element.</returns>
    private DlmsTariffDate ParseDateNext(XElement? dateNextElement)
    {
        // 255 in every field is the starting value, and is what is returned when there is no
        // DateNext or it has no attributes.
        DlmsTariffDate date = new DlmsTariffDate
        {
            Year = 255,
            Month = (int)TariffMonth.Any,
            DayOfWeek = (int)TariffDayOfWeek.Any,
            DayOfMonth = (int)TariffDayOfMonth.Any
        };

        // An element with no attributes counts as absent; one with only some attributes throws on
        // the first missing one.
        if (dateNextElement == null || !dateNextElement.HasAttributes)
        {
            return date;
        }


        // Goes through DateTime so that an impossible date throws and the weekday can be computed;
        // hour, minute, second and millisecond are checked but then dropped.
        DateTime dateTime = new DateTime(
            Convert.ToInt32(dateNextElement.Attribute("Year")!.Value),
            Convert.ToInt32(dateNextElement.Attribute("Month")!.Value),
            Convert.ToInt32(dateNextElement.Attribute("Day")!.Value),
            Convert.ToInt32(dateNextElement.Attribute("Hour")!.Value),
            Convert.ToInt32(dateNextElement.Attribute("Minute")!.Value),
            Convert.ToInt32(dateNextElement.Attribute("Second")!.Value),
            Convert.ToInt32(dateNextElement.Attribute("Millisecond")!.Value));

        // For years before 2000 this goes negative and later wraps when cast to a byte.
        date.Year = dateTime.Year - YEAR_OFFSET;
        date.Month = dateTime.Month;
        // .NET numbers Sunday as 0; this maps it to 7 so the week runs Monday=1 through Sunday=7,
        // matching TariffDayOfWeek. For example, Sunday becomes 7 and Monday stays 1.
        date.DayOfWeek = dateTime.DayOfWeek == System.DayOfWeek.Sunday ? (int)TariffDayOfWeek.Sunday : (int)dateTime.DayOfWeek;
        date.DayOfMonth = dateTime.Day;

        return date;
    }

    /// <summary>
    /// Parses an XML element representing special days and converts it into a list of <see cref="DlmsSpecialDay"/>.
    /// </summary>
    /// <param name="specialDaysElement">The XML element containing special day information.</param>
    /// <returns>A list of <see cref="DlmsSpecialDay"/> objects representing the parsed special days.</returns>
    private List<DlmsSpecialDay> ParseSpecialDays(XElement? specialDaysElement)
    {
        // No SpecialDays element means no special days; each SpecialDay must carry a DayId.
        if (specialDaysElement == null)
        {
            return [];
        }

        return specialDaysElement.Elements("SpecialDay")
                        .Select(dayElement => new DlmsSpecialDay()
                        {
                            DayId = Convert.ToInt32(dayElement.Attribute("DayId")!.Value),
                            Date = ParseTariffDate(dayElement.Element("Date"))
                        })
                        .ToList();
    }
    /// <summary>
    /// Parses a <see cref="XElement"/> representing a tariff date and converts it into a <see cref="DlmsTariffDate"/>.
    /// </summary>
    /// <param name="tariffDateElement">The XML element containing tariff date information, or null if no date is defined.</param>
    /// <returns>A <see cref="DlmsTariffDate"/> object populated with parsed attributes from the XML element.</returns>
    private DlmsTariffDate ParseTariffDate(XElement? tariffDateElement)
    {
        // A null element gives the shared Default instance, so changing one such date changes all
        // of them.
        if (tariffDateElement == null)
        {
            return DlmsTariffDate.Default;
        }

        return new DlmsTariffDate
        {
            Year = int.Parse(tariffDateElement.Attribute("Year")!.Value),
            Month = Enum.TryParse(tariffDateElement.Attribute("Month")!.Value, out TariffMonth month)
                ? (int)month
                : (int)TariffMonth.Any,
            DayOfWeek = Enum.TryParse(tariffDateElement.Attribute("DayOfWeek")!.Value, out TariffDayOfWeek dayOfWeek)
                ? (int)dayOfWeek
                : (int)TariffDayOfWeek.Any,
            DayOfMonth = Enum.TryParse(tariffDateElement.Attribute("DayOfMonth")!.Value, out TariffDayOfMonth dayOfMonth)
                ? (int)dayOfMonth
                : (int)TariffDayOfMonth.Any
        };
    }
}
