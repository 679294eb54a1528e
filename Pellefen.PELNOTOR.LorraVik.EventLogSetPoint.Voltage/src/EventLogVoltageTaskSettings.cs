/*
 * Holds the user-entered voltage limits plus the device password inherited from
 * SettingsWithPassword. EventLogVoltageTask multiplies each whole-number limit by 100 before
 * writing it, so fractional values cannot be entered here.
 */
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;
using Pellefen.PELNOTOR.Server.Common.Interfaces;

namespace Pellefen.PELNOTOR.LorraVik.EventLogSetPoint.Voltage
{
    public class EventLogVoltageTaskSettings : SettingsWithPassword
    {
        [UiProperty("НДЗ, максимум [Вт]")]
        public ushort NormallyAcceptableValueMaximum { get; set; }

        [UiProperty("НДЗ, минимум [Вт]")]
        public ushort NormallyAcceptableValueMinimum { get; set; }

        [UiProperty("ПДЗ, максимум [Вт]")]
        public ushort MaximumPermissibleValueMaximum { get; set; }

        [UiProperty("ПДЗ, минимум [Вт]")]
        public ushort MaximumPermissibleValueMinimum { get; set; }
    }
}
