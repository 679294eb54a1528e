/*
 * Adds the schedule file's ID, chosen through a file-search control, to the inherited password
 * that unlocks the device.
 */
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Types;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler;

public class TariffScheduleTaskSettings : SettingsWithPassword
{
    [UiProperty("Файл тарифного расписания", ControlBehavior = ControlBehavior.SearchFile)]
    public Guid FileId { get; set; }
}
