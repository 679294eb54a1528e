/*
 * Monday is 1 and Sunday is 7, with 255 for any day; ParseDateNext maps .NET's Sunday, which is 0,
 * to 7 to match.
 */
using System.ComponentModel;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Enums;

public enum TariffDayOfWeek
{
    [Description("Любой")]
    Any = 255,
    [Description("Понедельник")]
    Monday = 1,
    [Description("Вторник")]
    Tuesday = 2,
    [Description("Среда")]
    Wednesday = 3,
    [Description("Четверг")]
    Thursday = 4,
    [Description("Пятница")]
    Friday = 5,
    [Description("Суббота")]
    Saturday = 6,
    [Description("Воскресенье")]
    Sunday = 7
}
