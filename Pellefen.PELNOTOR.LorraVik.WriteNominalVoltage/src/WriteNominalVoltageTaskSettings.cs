using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;


namespace Pellefen.PELNOTOR.LorraVik.WriteNominalVoltage
{
    /// <summary>
    /// Настройки задачи установки напряжения
    /// </summary>
    public class WriteNominalVoltageTaskSettings : SettingsWithPassword
    {

        /// <summary>
        /// Номинальное напряжение, Вт
        /// </summary>
        [UiProperty("Номинальное напряжение, Вт")]
        public ushort NominalVoltage { get; set; }

    }

}
