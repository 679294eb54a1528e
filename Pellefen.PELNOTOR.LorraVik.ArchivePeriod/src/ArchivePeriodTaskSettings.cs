using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;

namespace Pellefen.PELNOTOR.LorraVik.ArchivePeriod
{
    /// <summary>
    /// Настройки LorraVik.Plugin.ArchivePeriod с поддержкой пароля.
    /// </summary>
    public class ArchivePeriodTaskSettings : SettingsWithPassword
    {
        /// <summary>
        /// Период изменяемого архива
        /// </summary>
        [UiProperty("Период изменяемого архива")]
        public byte Period { get; set; }
    }
}
