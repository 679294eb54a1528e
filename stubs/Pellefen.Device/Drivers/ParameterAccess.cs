// Stand-in for the maker's device library (Pellefen.Common.Utils.*, Pellefen.Device.*): written from this project's callers, not the real library.
using System.Numerics;
using Pellefen.Common.Utils.DataConverters;
using Pellefen.Device.Drivers.Builders;
using Pellefen.Device.Drivers.Protocol;
using Pellefen.Device.Specification.Elements.Parameters;

namespace Pellefen.Device.Drivers;

public static class ParameterAccessFactory
{
    /// <summary>
    /// Access to one parameter of the device the configuration points at.
    /// </summary>
    public static ParameterAccess GetParameterAccess(this IParameterAccessConfig config, ParameterSpecification parameter)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(parameter);
        return new ParameterAccess(config, parameter);
    }
}

/// <summary>
/// Reads and writes one parameter over the "pellefen" protocol; the As... views give it a type.
/// Every exchange that the device refuses, or that fails, throws.
/// </summary>
public sealed class ParameterAccess
{
    private readonly IParameterAccessConfig _config;
    private readonly ParameterSpecification _parameter;

    internal ParameterAccess(IParameterAccessConfig config, ParameterSpecification parameter)
    {
        _config = config;
        _parameter = parameter;
    }

    public NumericParameterAccess AsNumeric() => new(this);

    public ByteArrayParameterAccess AsByteArray() => new(this);

    public DateTimeParameterAccess AsDateTime() => new(this);

    public SpecificTypeParameterAccess<T> AsSpecificType<T>(IConverter<T> converter) => new(this, converter);

    internal ParameterSpecification Parameter => _parameter;

    /// <summary>
    /// Reads the whole register; the answer must hold exactly the register's size.
    /// </summary>
    internal async Task<byte[]> ReadBytesAsync()
    {
        var answer = await ExchangeAsync(PellefenFrame.ReadRequest(_config.DeviceAddress, _parameter.Register));
        if (answer.Data.Length != _parameter.Size)
            throw new InvalidDataException(
                $"Device {_config.DeviceAddress} answered {answer.Data.Length} bytes for '{_parameter.Id}', expected {_parameter.Size}.");
        return answer.Data;
    }

    /// <summary>
    /// Writes the value from the register's first byte; it may be shorter than the register.
    /// </summary>
    internal async Task WriteBytesAsync(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length > _parameter.Size)
            throw new ArgumentException(
                $"{data.Length} bytes do not fit parameter '{_parameter.Id}' of {_parameter.Size} bytes.");

        await ExchangeAsync(PellefenFrame.WriteRequest(_config.DeviceAddress, _parameter.Register, data));
    }

    private async Task<PellefenFrame> ExchangeAsync(PellefenFrame request)
    {
        var answer = await _config.Connection.ExchangeAsync(request.Encode(), async (stream, cancellationToken) =>
        {
            while (true)
            {
                var frame = await PellefenFrame.ReadAsync(stream, cancellationToken)
                            ?? throw new IOException("The connection closed before the device answered.");

                // Anything else is a stale answer to an earlier exchange; keep waiting.
                if (frame.Address == request.Address && frame.Function == request.Function &&
                    frame.Register == request.Register)
                    return frame;
            }
        });

        if (answer.Status != FrameStatus.Ok)
            throw new InvalidOperationException(
                $"Device {request.Address} refused {request.Function.ToString().ToLowerInvariant()} of '{_parameter.Id}': {answer.Status}.");

        return answer;
    }
}

public sealed class NumericParameterAccess
{
    private readonly ParameterAccess _access;

    internal NumericParameterAccess(ParameterAccess access) => _access = access;

    /// <summary>
    /// The register as an unsigned little-endian number (up to 8 bytes).
    /// </summary>
    public async Task<long> ReadAsync()
    {
        var bytes = await _access.ReadBytesAsync();
        if (bytes.Length > sizeof(long))
            throw new InvalidOperationException($"Parameter '{_access.Parameter.Id}' is too wide for a number.");

        long value = 0;
        for (var i = bytes.Length - 1; i >= 0; i--)
            value = (value << 8) | bytes[i];
        return value;
    }

    /// <summary>
    /// Writes the value little-endian in its own width (byte 1, short 2, int 4 ...).
    /// </summary>
    public Task WriteAsync<T>(T value) where T : IBinaryInteger<T>
    {
        var bytes = new byte[value.GetByteCount()];
        value.WriteLittleEndian(bytes);
        return _access.WriteBytesAsync(bytes);
    }
}

public sealed class ByteArrayParameterAccess
{
    private readonly ParameterAccess _access;

    internal ByteArrayParameterAccess(ParameterAccess access) => _access = access;

    public Task<byte[]> ReadAsync() => _access.ReadBytesAsync();

    public Task WriteAsync(byte[] value) => _access.WriteBytesAsync(value);
}

public sealed class DateTimeParameterAccess
{
    private readonly ParameterAccess _access;

    internal DateTimeParameterAccess(ParameterAccess access) => _access = access;

    /// <summary>
    /// Writes the components as given, without any time zone conversion, in 7 bytes:
    /// year (uint16 LE), month, day, hour, minute, second.
    /// </summary>
    public Task WriteAsync(DateTime value)
    {
        var bytes = new byte[7];
        BitConverter.TryWriteBytes(bytes.AsSpan(0, 2), (ushort)value.Year);
        bytes[2] = (byte)value.Month;
        bytes[3] = (byte)value.Day;
        bytes[4] = (byte)value.Hour;
        bytes[5] = (byte)value.Minute;
        bytes[6] = (byte)value.Second;
        return _access.WriteBytesAsync(bytes);
    }
}

public sealed class SpecificTypeParameterAccess<T>
{
    private readonly ParameterAccess _access;
    private readonly IConverter<T> _converter;

    internal SpecificTypeParameterAccess(ParameterAccess access, IConverter<T> converter)
    {
        _access = access;
        _converter = converter ?? throw new ArgumentNullException(nameof(converter));
    }

    public async Task<T> ReadAsync() => _converter.ToValue(await _access.ReadBytesAsync());

    public Task WriteAsync(T value) => _access.WriteBytesAsync(_converter.ToByteArray(value));
}
