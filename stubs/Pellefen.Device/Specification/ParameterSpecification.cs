// Stand-in for the maker's device library (Pellefen.Common.Utils.*, Pellefen.Device.*): written from this project's callers, not the real library.
using Pellefen.Device.Specification.Elements.Enums;

namespace Pellefen.Device.Specification.Elements.Parameters;

/// <summary>
/// One parameter of a device or module: its register on the device and its size in bytes.
/// </summary>
public class ParameterSpecification
{
    public string Id { get; set; }

    /// <summary>
    /// Register number; unique within everything one device address answers for.
    /// </summary>
    public ushort Register { get; set; }

    /// <summary>
    /// Size of the register in bytes; a write may be shorter (variable-length values).
    /// </summary>
    public int Size { get; set; }

    public ParameterAccessMode Access { get; set; } = ParameterAccessMode.ReadWrite;

    public override string ToString() => $"{Id} (register {Register}, {Size} bytes, {Access})";
}
