/*
 * Holds the energy-limit switch and four per-tariff active-energy thresholds. RelayModeTask writes
 * the four values to the device only when IsEnergyLimit is true, and that flag also sets bit 2 of
 * the relay conditions mask.
 */
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;

namespace Pellefen.PELNOTOR.LorraVik.RelayMode.Containers;

public class EnergyContainer()
{
    [UiProperty("Ограничение по энергии")]
    public bool IsEnergyLimit { get; set; }

    [UiProperty("Активная энергия по тарифу 1 [кВт/ч]")]
    public ushort ActiveShutdownEnergyTariff1 { get; set; }
    
    [UiProperty("Активная энергия по тарифу 2 [кВт/ч]")]
    public ushort ActiveShutdownEnergyTariff2 { get; set; }

    [UiProperty("Активная энергия по тарифу 3 [кВт/ч]")]
    public ushort ActiveShutdownEnergyTariff3 { get; set; }

    [UiProperty("Активная энергия по тарифу 4 [кВт/ч]")]
    public ushort ActiveShutdownEnergyTariff4 { get; set; }
}
