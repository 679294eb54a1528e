// Stand-in for the maker's device library (Pellefen.Common.Utils.*, Pellefen.Device.*): written from this project's callers, not the real library.
//
// The "pellefen" protocol is the stand-in's own plain request/answer framing. Every frame, request
// or answer, has the same layout (multi-byte fields little-endian):
//
//   offset  size  field
//   0       1     start byte 0x68 (never 0x00, so the server's 0x00 keep-alive bytes are skipped)
//   1       4     device address: the meter's 8-digit serial number as uint32
//   5       1     function: 0x01 read, 0x02 write
//   6       2     register (ParameterSpecification.Register)
//   8       1     status: 0x00 in requests; in answers 0x00 OK or the reason for refusal
//   9       2     data length N
//   11      N     data: none in a read request, the value in a write request and in a read answer,
//                 none in a write answer
//   11+N    1     checksum: sum of bytes 0..10+N, modulo 256
//
// A read returns the whole register; a write may carry fewer bytes than the register holds.
// The answer repeats the request's address, function and register. A device answers only frames
// with its own address; any other status than OK makes ReadAsync/WriteAsync throw.
namespace Pellefen.Device.Drivers.Protocol;

public enum FrameFunction : byte
{
    Read = 0x01,
    Write = 0x02
}

public enum FrameStatus : byte
{
    Ok = 0x00,
    /// <summary>Write refused: the right password has not been written yet.</summary>
    Locked = 0x01,
    /// <summary>Password write refused: the password is wrong.</summary>
    WrongPassword = 0x02,
    /// <summary>No such register at this address.</summary>
    UnknownRegister = 0x03,
    /// <summary>Data longer than the register (or a password write of the wrong length).</summary>
    BadLength = 0x04,
    /// <summary>The register is read-only (write) or write-only (read).</summary>
    NotAllowed = 0x05
}

/// <summary>
/// One frame of the "pellefen" protocol, with its encoder and stream decoder.
/// </summary>
public sealed record PellefenFrame(uint Address, FrameFunction Function, ushort Register, FrameStatus Status, byte[] Data)
{
    public const byte StartByte = 0x68;
    public const int HeaderSize = 11;
    public const int MaxDataLength = 1024;

    public static PellefenFrame ReadRequest(uint address, ushort register) =>
        new(address, FrameFunction.Read, register, FrameStatus.Ok, []);

    public static PellefenFrame WriteRequest(uint address, ushort register, byte[] data) =>
        new(address, FrameFunction.Write, register, FrameStatus.Ok, data);

    /// <summary>
    /// The answer to this request, carrying the given status and data.
    /// </summary>
    public PellefenFrame Answer(FrameStatus status, byte[]? data = null) =>
        new(Address, Function, Register, status, data ?? []);

    public byte[] Encode()
    {
        if (Data.Length > MaxDataLength)
            throw new ArgumentException($"Frame data is longer than {MaxDataLength} bytes.");

        var bytes = new byte[HeaderSize + Data.Length + 1];
        bytes[0] = StartByte;
        BitConverter.TryWriteBytes(bytes.AsSpan(1, 4), Address);
        bytes[5] = (byte)Function;
        BitConverter.TryWriteBytes(bytes.AsSpan(6, 2), Register);
        bytes[8] = (byte)Status;
        BitConverter.TryWriteBytes(bytes.AsSpan(9, 2), (ushort)Data.Length);
        Data.CopyTo(bytes, HeaderSize);
        bytes[^1] = Checksum(bytes.AsSpan(0, bytes.Length - 1));
        return bytes;
    }

    /// <summary>
    /// Reads the next frame, skipping any bytes before a start byte (e.g. 0x00 keep-alives).
    /// Returns null when the stream ends; throws InvalidDataException for a bad length or
    /// checksum (the frame's bytes are consumed, so the caller may go on reading).
    /// </summary>
    public static async Task<PellefenFrame?> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[HeaderSize];
        do
        {
            if (!await ReadExactlyOrEndAsync(stream, header.AsMemory(0, 1), cancellationToken))
                return null;
        } while (header[0] != StartByte);

        if (!await ReadExactlyOrEndAsync(stream, header.AsMemory(1), cancellationToken))
            return null;

        var length = BitConverter.ToUInt16(header, 9);
        if (length > MaxDataLength)
            throw new InvalidDataException($"Frame data length {length} is over {MaxDataLength}.");

        var rest = new byte[length + 1];
        if (!await ReadExactlyOrEndAsync(stream, rest, cancellationToken))
            return null;

        var sum = (byte)(Checksum(header) + Checksum(rest.AsSpan(0, length)));
        if (sum != rest[length])
            throw new InvalidDataException($"Frame checksum 0x{rest[length]:X2} does not match 0x{sum:X2}.");

        return new PellefenFrame(
            BitConverter.ToUInt32(header, 1),
            (FrameFunction)header[5],
            BitConverter.ToUInt16(header, 6),
            (FrameStatus)header[8],
            rest[..length]);
    }

    private static byte Checksum(ReadOnlySpan<byte> bytes)
    {
        byte sum = 0;
        foreach (var b in bytes)
            sum += b;
        return sum;
    }

    private static async Task<bool> ReadExactlyOrEndAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var read = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken);
        return read == buffer.Length;
    }

    public override string ToString() =>
        $"{Function} address {Address} register {Register} status {Status} data [{Convert.ToHexString(Data)}]";
}
