// Stand-in for the maker's device library (Pellefen.Common.Utils.*, Pellefen.Device.*): written from this project's callers, not the real library.
using Pellefen.Common.Utils.Communication.Connections;

namespace Pellefen.Device.Drivers.Builders;

/// <summary>
/// Where and how to reach one device: the connection, the protocol and the device address.
/// </summary>
public interface IParameterAccessConfig
{
    internal IThreadSafeConnection Connection { get; }

    internal uint DeviceAddress { get; }
}

public class ParameterAccessConfigBuilder
{
    // The only protocol the stand-in speaks; see PellefenFrame.
    private const string PellefenProtocol = "pellefen";

    private IThreadSafeConnection? _connection;
    private string? _protocol;
    private string? _address;

    public ParameterAccessConfigBuilder WithConnection(IThreadSafeConnection connection)
    {
        _connection = connection;
        return this;
    }

    public ParameterAccessConfigBuilder UsingProtocol(string protocol)
    {
        _protocol = protocol;
        return this;
    }

    /// <summary>
    /// The device address as a decimal string (the meter's serial number).
    /// </summary>
    public ParameterAccessConfigBuilder ForDeviceAddress(string address)
    {
        _address = address;
        return this;
    }

    public IParameterAccessConfig Build()
    {
        if (_connection is null)
            throw new InvalidOperationException("A connection is required.");
        if (!string.Equals(_protocol, PellefenProtocol, StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Protocol '{_protocol}' is not supported; only '{PellefenProtocol}' is.");
        if (!uint.TryParse(_address, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var address))
            throw new ArgumentException($"Device address '{_address}' is not a decimal number.");

        return new ParameterAccessConfig(_connection, address);
    }

    private sealed class ParameterAccessConfig(IThreadSafeConnection connection, uint address) : IParameterAccessConfig
    {
        IThreadSafeConnection IParameterAccessConfig.Connection => connection;

        uint IParameterAccessConfig.DeviceAddress => address;

        public override string ToString() => $"{PellefenProtocol} address {address}";
    }
}
