/*
 * Settings for the display-mode task: the inherited password plus the stored file to load.
 */
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Types;
using System;

namespace Pellefen.PELNOTOR.LorraVik.DisplayMode1F
{
    public class DisplayModeTask1FSettings : SettingsWithPassword
    {
        /// <summary>
        /// Execute reads Mask and Delay from this file.
        /// </summary>
        [UiProperty("Файл режима индикации", ControlBehavior = ControlBehavior.ReadOnly)]
        public Guid FileId { get; set; }
    }
}
