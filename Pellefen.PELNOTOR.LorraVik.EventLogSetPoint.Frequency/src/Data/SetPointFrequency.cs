/*
 * Overlays four 16-bit frequency limits on one 64-bit value at offset 0, so setting PackedValue
 * fills all four limits at once, and setting any limit changes its 16 bits of PackedValue.
 */
using System.Runtime.InteropServices;

namespace Pellefen.PELNOTOR.LorraVik.EventLogSetPoint.Frequency.Data;

[StructLayout(LayoutKind.Explicit, Pack = 8)]
public class SetPointFrequency
{
    [field: FieldOffset(0)]
    public ushort NormallyAcceptableValueMaximum { get; set; }

    [field: FieldOffset(2)]
    public ushort NormallyAcceptableValueMinimum { get; set; }

    [field: FieldOffset(4)]
    public ushort MaximumPermissibleValueMaximum { get; set; }

    [field: FieldOffset(6)]
    public ushort MaximumPermissibleValueMinimum { get; set; }

    /// <summary>
    /// Shares its 8 bytes with the four limits; on a little-endian machine, offset 0
    /// (NormallyAcceptableValueMaximum) is the lowest 16 bits.
    /// </summary>
    [field: FieldOffset(0)]
    public ulong PackedValue { get; set; }
}
