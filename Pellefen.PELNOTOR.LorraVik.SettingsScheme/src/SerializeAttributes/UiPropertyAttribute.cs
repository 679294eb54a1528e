/*
 * Attribute carrying a display name and control kind that SettingsSerializer reads from
 * properties.
 */
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Types;

namespace Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;

/// <summary>
/// With Inherited = false, an overriding property in a derived class does not pick this attribute
/// up from the base declaration.
/// </summary>
[AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = false)]
public class UiPropertyAttribute : Attribute
{
    private string? _localizedName;

    public UiPropertyAttribute(string? value)
    {
        _localizedName = value;
    }

    public UiPropertyAttribute()
        : this(null)
    {
    }

    public string? LocalizedName => _localizedName;
    public ControlBehavior ControlBehavior { get; set; }
}
