/*
 * Lists the day-of-month codes a tariff date can hold: 1 to 31 for calendar days and 253 to 255
 * for special cases, each with a display description. The parser reads the DayOfMonth attribute
 * with Enum.TryParse, so a member name such as Day15 or a number such as "15" both match, and text
 * that does not parse falls back to Any.
 */
using System.ComponentModel;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Enums;

public enum TariffDayOfMonth
{
    /// <summary>
    /// 255 fits in one byte, so it survives the byte cast in DlmsTariffDate.ToPayloadArray;
    /// ParseDateNext also uses it when no date is given.
    /// </summary>
    [Description("Любой")]
    Any = 255,
    [Description("День 1")]
    Day1 = 1,
    [Description("День 2")]
    Day2 = 2,
    [Description("День 3")]
    Day3 = 3,
    [Description("День 4")]
    Day4 = 4,
    [Description("День 5")]
    Day5 = 5,
    [Description("День 6")]
    Day6 = 6,
    [Description("День 7")]
    Day7 = 7,
    [Description("День 8")]
    Day8 = 8,
    [Description("День 9")]
    Day9 = 9,
    [Description("День 10")]
    Day10 = 10,
    [Description("День 11")]
    Day11 = 11,
    [Description("День 12")]
    Day12 = 12,
    [Description("День 13")]
    Day13 = 13,
    [Description("День 14")]
    Day14 = 14,
    [Description("День 15")]
    Day15 = 15,
    [Description("День 16")]
    Day16 = 16,
    [Description("День 17")]
    Day17 = 17,
    [Description("День 18")]
    Day18 = 18,
    [Description("День 19")]
    Day19 = 19,
    [Description("День 20")]
    Day20 = 20,
    [Description("День 21")]
    Day21 = 21,
    [Description("День 22")]
    Day22 = 22,
    [Description("День 23")]
    Day23 = 23,
    [Description("День 24")]
    Day24 = 24,
    [Description("День 25")]
    Day25 = 25,
    [Description("День 26")]
    Day26 = 26,
    [Description("День 27")]
    Day27 = 27,
    [Description("День 28")]
    Day28 = 28,
    [Description("День 29")]
    Day29 = 29,
    [Description("День 30")]
    Day30 = 30,
    [Description("День 31")]
    Day31 = 31,
    /// <summary>
    /// 254 and 253 sit just below Any, so every code fits in a single byte.
    /// </summary>
    [Description("Последний")]
    LastDay = 254,
    [Description("Предпоследний")]
    LastLastDay = 253
}
