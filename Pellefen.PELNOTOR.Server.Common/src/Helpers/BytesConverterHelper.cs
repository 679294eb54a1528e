/*
 * Reinterprets the leading bytes of an array as a struct T in machine byte order; trailing extra
 * bytes are ignored.
 */
using System.Runtime.InteropServices;

namespace Pellefen.PELNOTOR.Server.Common.Helpers
{
    public static class BytesConverterHelper
    {
        public static T FromBytes<T>(byte[] data) where T : struct
        {
            if (data.Length < Marshal.SizeOf<T>())
                throw new ArgumentException("Data is too small");
            return MemoryMarshal.Read<T>(data);
        }
    }
}
