// Stand-in: simulated meter with its GSM modem, speaking the device library stand-in's "pellefen" protocol.
using System.Net.Sockets;
using System.Text;
using Pellefen.Device.Drivers.Protocol;
using Pellefen.Device.Specification.Core;
using Pellefen.Device.Specification.Elements.Enums;
using Pellefen.Device.Specification.Elements.Parameters;

namespace DeviceSimulator;

/// <summary>
/// One GSM modem with one or more meters behind it. It connects to the server's device port,
/// sends the serial numbers, then answers "pellefen" frames addressed to its serials from an
/// in-memory register map built from the specification files: "default", the device whose tag
/// is the product code, and that device's modules.
/// Reads answer the register's current value, zero-padded to its size. Writes store the bytes as
/// written; every write but "password" is refused until the right password was written on the
/// current connection, and a wrong password locks the meter again.
/// </summary>
public sealed class SimulatedMeter
{
    private readonly SimulatedMeterOptions _options;
    private readonly object _sync = new();
    private Dictionary<uint, Meter>? _meters;

    public SimulatedMeter(SimulatedMeterOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Port is <= 0 or > 65535)
            throw new ArgumentException("Port must be 1..65535.");
        if (options.Serials is null || options.Serials.Count == 0)
            throw new ArgumentException("At least one serial number is required.");
        if (options.Serials.Any(s => s is < 0 or > 99_999_999))
            throw new ArgumentException("Serial numbers must have 8 digits (0..99999999).");
        if (options.Serials.Distinct().Count() != options.Serials.Count)
            throw new ArgumentException("Serial numbers must differ.");
        if (options.ProductCode is < 1 or > 999)
            throw new ArgumentException("Product code must be 1..999.");
        if (options.Password > 99_999_999)
            throw new ArgumentException("Password must be 0..99999999.");
        if (string.IsNullOrEmpty(options.Iccid) || !options.Iccid.All(char.IsAsciiDigit))
            throw new ArgumentException("ICCID must be ASCII digits.");

        _options = options;
    }

    /// <summary>
    /// Connects, sends the serials and answers frames until the server closes the socket or the
    /// token is cancelled; both end it without an exception. The register map is built on the
    /// first run and kept across runs; the password lock starts closed on every run.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        await EnsureLoadedAsync();

        lock (_sync)
        {
            foreach (var meter in _meters!.Values)
                meter.Unlocked = false;
        }

        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(_options.Host, _options.Port, cancellationToken);
            var stream = client.GetStream();

            var serialLines = string.Concat(_options.Serials.Select(s => s.ToString("D8") + "\r\n"));
            await stream.WriteAsync(Encoding.ASCII.GetBytes(serialLines), cancellationToken);
            Log($"connected to {_options.Host}:{_options.Port}, sent serials {string.Join(", ", _options.Serials.Select(s => s.ToString("D8")))}");

            while (true)
            {
                PellefenFrame? request;
                try
                {
                    request = await PellefenFrame.ReadAsync(stream, cancellationToken);
                }
                catch (InvalidDataException ex)
                {
                    Log("dropped a bad frame: " + ex.Message);
                    continue;
                }

                if (request is null)
                {
                    Log("the server closed the connection");
                    return;
                }

                var answer = Handle(request);
                if (answer is not null)
                    await stream.WriteAsync(answer.Encode(), cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            Log("stopped");
        }
        catch (IOException ex)
        {
            Log("connection lost: " + ex.Message);
        }
    }

    /// <summary>
    /// The register's current bytes (as last written, or the initial value) of the meter with
    /// this serial, or null if there is no such meter or parameter or the map is not built yet.
    /// </summary>
    public byte[]? GetValue(int serial, string parameterId)
    {
        lock (_sync)
        {
            if (_meters is null || !_meters.TryGetValue((uint)serial, out var meter))
                return null;
            return meter.ById.TryGetValue(parameterId, out var register) ? register.Value.ToArray() : null;
        }
    }

    private PellefenFrame? Handle(PellefenFrame request)
    {
        lock (_sync)
        {
            if (!_meters!.TryGetValue(request.Address, out var meter))
            {
                Log($"ignored a frame for address {request.Address}");
                return null;
            }

            var prefix = $"[{meter.Serial:D8}]";
            if (!meter.ByRegister.TryGetValue(request.Register, out var register))
            {
                Log($"{prefix} {request.Function.ToString().ToLowerInvariant()} of unknown register {request.Register} refused");
                return request.Answer(FrameStatus.UnknownRegister);
            }

            var id = register.Spec.Id;
            switch (request.Function)
            {
                case FrameFunction.Read:
                    if (register.Spec.Access == ParameterAccessMode.Write)
                    {
                        Log($"{prefix} read {id} refused ({FrameStatus.NotAllowed})");
                        return request.Answer(FrameStatus.NotAllowed);
                    }

                    var value = new byte[register.Spec.Size];
                    register.Value.AsSpan(0, Math.Min(register.Value.Length, value.Length)).CopyTo(value);
                    Log($"{prefix} read {id}: {Hex(value)}");
                    return request.Answer(FrameStatus.Ok, value);

                case FrameFunction.Write:
                    var status = Write(meter, register, request.Data);
                    Log(status == FrameStatus.Ok
                        ? $"{prefix} write {id} accepted: {Hex(request.Data)}"
                        : $"{prefix} write {id} refused ({status}): {Hex(request.Data)}");
                    return request.Answer(status);

                default:
                    Log($"{prefix} unknown function 0x{(byte)request.Function:X2} refused");
                    return request.Answer(FrameStatus.NotAllowed);
            }
        }
    }

    private FrameStatus Write(Meter meter, Register register, byte[] data)
    {
        if (register.Spec.Access == ParameterAccessMode.Read)
            return FrameStatus.NotAllowed;
        if (data.Length > register.Spec.Size)
            return FrameStatus.BadLength;

        if (register.Spec.Id == "password")
        {
            var expected = BitConverter.GetBytes(_options.Password);
            meter.Unlocked = data.Length == 8 &&
                             data.AsSpan(0, 4).SequenceEqual(expected) &&
                             data.AsSpan(4, 4).SequenceEqual(expected);
            if (!meter.Unlocked)
                return FrameStatus.WrongPassword;
        }
        else if (!meter.Unlocked)
        {
            return FrameStatus.Locked;
        }

        register.Value = data.ToArray();
        return FrameStatus.Ok;
    }

    private async Task EnsureLoadedAsync()
    {
        if (_meters is not null)
            return;

        var container = new SpecificationsContainer();
        await container.LoadFromDirectory(_options.SpecificationsDirectory);

        var devices = container.GetDevices().ToList();
        var defaultSpec = devices.FirstOrDefault(d => d.Id == "default")
                          ?? throw new InvalidDataException("No \"default\" device specification.");
        var deviceSpec = devices.FirstOrDefault(d => d.Tag == _options.ProductCode.ToString());
        if (deviceSpec is null)
            Log($"no device specification has tag {_options.ProductCode}; only \"default\" is served");

        var parameters = defaultSpec.Parameters.ToList();
        if (deviceSpec is not null)
        {
            parameters.AddRange(deviceSpec.Parameters);
            foreach (var moduleId in deviceSpec.Modules)
                parameters.AddRange(container.GetModule(moduleId).Parameters);
        }

        var meters = new Dictionary<uint, Meter>();
        foreach (var serial in _options.Serials)
        {
            var meter = new Meter(serial);
            foreach (var spec in parameters)
            {
                var register = new Register(spec, InitialValue(spec, serial));
                if (!meter.ByRegister.TryAdd(spec.Register, register))
                    throw new InvalidDataException($"Register {spec.Register} of '{spec.Id}' is also used by '{meter.ByRegister[spec.Register].Spec.Id}'.");
                if (!meter.ById.TryAdd(spec.Id, register))
                    throw new InvalidDataException($"Parameter '{spec.Id}' is defined twice for one address.");
            }

            meters.Add((uint)serial, meter);
        }

        lock (_sync)
            _meters ??= meters;
    }

    private byte[] InitialValue(ParameterSpecification spec, int serial)
    {
        var value = new byte[spec.Size];
        switch (spec.Id)
        {
            case "firmware":
                // [0-1] product code, [2] hardware, [3] modification low byte, [4-5] software,
                // [6] revision, [7] modification high byte.
                var firmware = new byte[8];
                BitConverter.TryWriteBytes(firmware.AsSpan(0, 2), (ushort)_options.ProductCode);
                firmware[2] = (byte)_options.HardwareVersion;
                firmware[3] = (byte)(_options.Modification & 0xFF);
                BitConverter.TryWriteBytes(firmware.AsSpan(4, 2), (ushort)_options.SoftwareVersion);
                firmware[6] = (byte)_options.Revision;
                firmware[7] = (byte)(_options.Modification >> 8);
                firmware.AsSpan(0, Math.Min(8, value.Length)).CopyTo(value);
                break;

            case "factory-number":
                var number = BitConverter.GetBytes((uint)serial);
                number.AsSpan(0, Math.Min(4, value.Length)).CopyTo(value);
                break;

            case "gsm-additional":
                if (value.Length > 4)
                    value[4] = unchecked((byte)_options.SignalLevel);
                break;

            case "gsm-iccid":
                var iccid = Encoding.ASCII.GetBytes(_options.Iccid);
                iccid.AsSpan(0, Math.Min(iccid.Length, value.Length)).CopyTo(value);
                break;
        }

        return value;
    }

    private void Log(string message)
    {
        var log = _options.Log;
        if (log is null)
            return;
        lock (log)
            log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
    }

    private static string Hex(byte[] bytes) => bytes.Length == 0 ? "(empty)" : Convert.ToHexString(bytes);

    private sealed class Meter(int serial)
    {
        public int Serial { get; } = serial;
        public bool Unlocked { get; set; }
        public Dictionary<ushort, Register> ByRegister { get; } = [];
        public Dictionary<string, Register> ById { get; } = [];
    }

    private sealed class Register(ParameterSpecification spec, byte[] value)
    {
        public ParameterSpecification Spec { get; } = spec;
        public byte[] Value { get; set; } = value;
    }
}
