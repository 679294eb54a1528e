/*
 * Holds the voltage-limit switch, which sets mask bit 3 and gates writing VoltageRelayShutdown to
 * the device.
 */
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;

namespace Pellefen.PELNOTOR.LorraVik.RelayMode.Containers;

public class VoltageContainer
{
    [UiProperty("Ограничение по напряжению")]
    public bool IsVoltageLimit { get; set; }
    
    [UiProperty("Напряжение отключения [B]")]
    public ushort VoltageRelayShutdown { get; set; }
}
