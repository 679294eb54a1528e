/*
 * Settings for the energy registration task: the device password from the base settings, plus a
 * flag choosing bidirectional energy accounting.
 */
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;

namespace Pellefen.PELNOTOR.LorraVik.EnergyRegistrationMode;

public class EnergyRegistrationSettings : SettingsWithPassword
{
    [UiProperty("Двунаправленный режим учёта энергии")]
    public bool IsBidirectional { get; set; }
}
