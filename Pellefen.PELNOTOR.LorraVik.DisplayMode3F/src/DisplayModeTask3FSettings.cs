/*
 * Settings for the display-mode write task: the inherited password plus the id of the XML file,
 * picked through a file control, that supplies Mask and Delay.
 */
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Types;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;
using System;

namespace Pellefen.PELNOTOR.LorraVik.DisplayMode3F;

public class DisplayModeTask3FSettings : SettingsWithPassword
{
    [UiProperty("Файл режима индикации", ControlBehavior = ControlBehavior.File)]
    public Guid FileId { get; set; }
}
