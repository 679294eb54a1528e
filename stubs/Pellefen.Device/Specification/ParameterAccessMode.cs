// Stand-in for the maker's device library (Pellefen.Common.Utils.*, Pellefen.Device.*): written from this project's callers, not the real library.
namespace Pellefen.Device.Specification.Elements.Enums;

/// <summary>
/// What the device allows on a parameter.
/// </summary>
public enum ParameterAccessMode
{
    Read,
    Write,
    ReadWrite
}
