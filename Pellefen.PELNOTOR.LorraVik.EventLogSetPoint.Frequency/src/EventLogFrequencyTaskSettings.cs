/*
 * Holds the four frequency limits, in whole hertz, that EventLogFrequencyTask writes to the
 * device. Each limit has a UI label, and the device password comes from the base class.
 */
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;

namespace Pellefen.PELNOTOR.LorraVik.EventLogSetPoint.Frequency;

public class EventLogFrequencyTaskSettings : SettingsWithPassword
{
    /// <summary>
    /// As a ushort, this takes only whole hertz: a limit such as 49.5 can't be entered, even though
    /// the task writes hundredths.
    /// </summary>
    [UiProperty("НДЗ, максимум [Гц]")]
    public ushort NormallyAcceptableValueMaximum { get; set; }

    [UiProperty("НДЗ, минимум [Гц]")]
    public ushort NormallyAcceptableValueMinimum { get; set; }

    [UiProperty("ПДЗ, максимум [Гц]")]
    public ushort MaximumPermissibleValueMaximum { get; set; }

    [UiProperty("ПДЗ, минимум [Гц]")]
    public ushort MaximumPermissibleValueMinimum { get; set; }
}
