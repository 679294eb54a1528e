/*
 * Holds the day-of-month value the task writes to the device, with the password inherited from
 * SettingsWithPassword.
 */
using Pellefen.PELNOTOR.LorraVik.SettingsScheme;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;

namespace Pellefen.PELNOTOR.LorraVik.MonthArchive;

public class WriteDayOfMonthArchiveTaskSettings : SettingsWithPassword
{
    [UiProperty("День архивирования")]
    public byte DayOfMonth { get; set; }
}
