/*
 * Root object of a serialized settings description, keyed by property name.
 */
namespace Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;

internal sealed class PropertyCollection
{
    public required Dictionary<string, PropertyData> Properties { get; set; }
}
