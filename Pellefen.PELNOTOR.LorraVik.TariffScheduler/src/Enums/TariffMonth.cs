using System.ComponentModel;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Enums;

/// <summary>
/// Values 1-12 are months. 253 and 254 are the summer and winter time markers and 255 matches any.
/// The member names are what Enum.TryParse matches in XML text.
/// </summary>
public enum TariffMonth
{
    [Description("Любой")]
    Any = 255,
    [Description("Январь")]
    January = 1,
    [Description("Февраль")]
    February = 2,
    [Description("Март")]
    March = 3,
    [Description("Апрель")]
    April = 4,
    [Description("Май")]
    May = 5,
    [Description("Июнь")]
    June = 6,
    [Description("Июль")]
    July = 7,
    [Description("Август")]
    August = 8,
    [Description("Сентябрь")]
    September = 9,
    [Description("Октябрь")]
    October = 10,
    [Description("Ноябрь")]
    November = 11,
    [Description("Декабрь")]
    December = 12,
    [Description("Летнее время")]
    SummerTime = 253,
    [Description("Зимнее время")]
    WinterTime = 254,
}
