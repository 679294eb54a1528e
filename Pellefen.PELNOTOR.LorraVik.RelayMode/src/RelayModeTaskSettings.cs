/*
 * Settings for the relay-mode task: four standalone shutdown flags and three grouped limit
 * containers, plus the inherited password that Execute uses to unlock the device.
 */
using Pellefen.PELNOTOR.LorraVik.RelayMode.Containers;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Types;

namespace Pellefen.PELNOTOR.LorraVik.RelayMode;

public class RelayModeTaskSettings : SettingsWithPassword
{
    /// <summary>
    /// These four flags fill mask bits 0, 4, 5 and 6 in declaration order. The container flags fill
    /// bits 1 to 3.
    /// </summary>
    [UiProperty("Дистанционное отключение")]
    public bool RemoteShutdown { get; set; }

    [UiProperty("Отключение при вскрытии корпуса")]
    public bool TemperEvidentShutdown { get; set; }

    [UiProperty("Отключение при вскрытии клеммной колодки")]
    public bool OpenTerminalStripShutdown { get; set; }

    [UiProperty("Отключение при детектировании воздействия магнитного поля")]
    public bool MagneticFieldExposureShutdown { get; set; }

    /// <summary>
    /// Each container starts as a new instance, so Execute can read its flag without a null check.
    /// The all-false defaults mean no threshold writes.
    /// </summary>
    [UiProperty("Ограничение по напряжению", ControlBehavior = ControlBehavior.ReadOnly)]
    public VoltageContainer VoltageContainer { get; set; } = new();

    [UiProperty("Ограничение по мощности", ControlBehavior = ControlBehavior.ReadOnly)]
    public EnergyPowerContainer EnergyPowerContainer { get; set; } = new();

    [UiProperty("Ограничение по энергии", ControlBehavior = ControlBehavior.ReadOnly)]
    public EnergyContainer EnergyContainer { get; set; } = new();
}
