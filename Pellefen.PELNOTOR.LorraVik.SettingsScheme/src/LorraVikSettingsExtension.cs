/*
 * Turns a settings object into a parsed JSON description of its properties, as built by
 * SettingsSerializer.
 */
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using System.Text.Json;

namespace Pellefen.PELNOTOR.LorraVik.SettingsScheme;

public static class LorraVikSettingsExtension
{
    public static JsonDocument ToSettingsView(this ICommonSettings settings)
        => JsonDocument.Parse(SettingsSerializer.ConvertToObjectDescription<ICommonSettings>(settings));
}
