/*
 * Holds the power-limit switch and four per-tariff active-power thresholds. RelayModeTask writes
 * them, tariff 1 to 4, only when IsPowerLimit is true, and that flag also sets bit 1 of the relay
 * conditions mask.
 */
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;

namespace Pellefen.PELNOTOR.LorraVik.RelayMode.Containers;

public class EnergyPowerContainer()
{
    [UiProperty("Ограничение по мощности")]
    public bool IsPowerLimit { get; set; }

    [UiProperty("Активная мощность по тарифу 1 [Вт]")]
    public ushort ActiveShutdownPowerTariff1 { get; set; }

    [UiProperty("Активная мощность по тарифу 2 [Вт]")]
    public ushort ActiveShutdownPowerTariff2 { get; set; }
    
    [UiProperty("Активная мощность по тарифу 3 [Вт]")]
    public ushort ActiveShutdownPowerTariff3 { get; set; }
    
    [UiProperty("Активная мощность по тарифу 4 [Вт]")]
    public ushort ActiveShutdownPowerTariff4 { get; set; }
}
