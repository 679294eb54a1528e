/*
 * Maps the device's 8-byte voltage set-point record onto four 16-bit limits. The struct overlays
 * those limits on one 64-bit PackedValue, and the converter moves that packed value to and from
 * raw bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Pellefen.PELNOTOR.LorraVik.EventLogSetPoint.Voltage.Data
{
    [StructLayout(LayoutKind.Explicit, Pack = 8)]
    public struct SetPointVoltage
    {
        [field: FieldOffset(0)]
        public ushort NormallyAcceptableValueMaximum {  get; set; }
        [field: FieldOffset(2)]
        public ushort NormallyAcceptableValueMinimum { get; set; }
        [field: FieldOffset(4)]
        public ushort MaximumPermissibleValueMaximum { get; set; }
        [field: FieldOffset(6)]
        public ushort MaximumPermissibleValueMinimum { get; set; }

        /// <summary>
        /// Shares offset 0 with the four limits, so assigning it replaces all of them at once, and
        /// reading it yields all four packed together.
        /// </summary>
        [field: FieldOffset(0)]
        public ulong PackedValue { get; set; }
    }

    public class SetPointVoltageConverter : Common.Utils.DataConverters.IConverter<SetPointVoltage>
    {
        public SetPointVoltage ToValue(byte[] data)
        {
            // Throws if data holds fewer than 8 bytes; bytes 0–1 become
            // NormallyAcceptableValueMaximum and bytes 6–7 MaximumPermissibleValueMinimum, each in
            // host byte order.
            var packedValue = BitConverter.ToUInt64(data);

            return new SetPointVoltage
            {
                PackedValue = packedValue
            };
        }

        public byte[] ToByteArray(SetPointVoltage value)
        {
            return BitConverter.GetBytes(value.PackedValue);
        }

        public int GetDataTypeSize()
        {
            return 8;
        }
    }
}
