/*
 * Converts between a SetPointFrequency and its 8 bytes by passing PackedValue through BitConverter
 * in the machine's byte order.
 */
using System;
using Pellefen.Common.Utils.DataConverters;

namespace Pellefen.PELNOTOR.LorraVik.EventLogSetPoint.Frequency.Data;

public class SetPointFrequencyConverter : IConverter<SetPointFrequency>
{
    public SetPointFrequency ToValue(byte[] data)
    {
        // Only the first 8 bytes are read; shorter input throws instead of yielding a partial
        // value.
        var packedValue = BitConverter.ToUInt64(data);
        return new SetPointFrequency { PackedValue = packedValue };
    }

    public byte[] ToByteArray(SetPointFrequency value)
    {
        return BitConverter.GetBytes(value.PackedValue);
    }

    public int GetDataTypeSize()
    {
        return 8;
    }
}
