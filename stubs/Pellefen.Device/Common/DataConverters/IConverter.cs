// Stand-in for the maker's device library (Pellefen.Common.Utils.*, Pellefen.Device.*): written from this project's callers, not the real library.
namespace Pellefen.Common.Utils.DataConverters;

/// <summary>
/// Turns a parameter's raw bytes into a value of type T and back.
/// </summary>
public interface IConverter<T>
{
    T ToValue(byte[] bytes);

    byte[] ToByteArray(T value);

    /// <summary>
    /// Number of bytes the value takes on the device.
    /// </summary>
    int GetDataTypeSize();
}
