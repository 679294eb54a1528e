/*
 * Control kinds; any value other than Default becomes the property's lowercased type label.
 */
namespace Pellefen.PELNOTOR.LorraVik.SettingsScheme.Types;

public enum ControlBehavior
{
    Default,
    Password,
    Container,
    Inline,
    File,
    ReadOnly,
    SearchFile
};
