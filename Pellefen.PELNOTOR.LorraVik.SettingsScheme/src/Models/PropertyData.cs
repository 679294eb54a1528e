/*
 * Describes one property in the serialized output. Type and Value are always written, and Value
 * may hold a nested PropertyCollection.
 */
using System.Text.Json.Serialization;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Types;

namespace Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;

internal sealed class PropertyData
{
    public required string Type { get; set; }

    public required object? Value { get; set; }

    /// <summary>
    /// This and the two properties below are left out of the JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required string? DisplayName { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required int? MaxLength { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required object[]? AvailableValues { get; set; }
}
