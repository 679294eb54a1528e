/*
 * Builds parameter access settings from a shared connection, a protocol name and a device address.
 * The result is what ParameterAccessFactory needs to read or write a device parameter.
 */
using Pellefen.Common.Utils.Communication.Connections;
using Pellefen.Device.Drivers;
using Pellefen.Device.Drivers.Builders;

namespace Pellefen.PELNOTOR.Server.Services.Devices.Factory;

public static class DeviceConfigFactory
{
    public static IParameterAccessConfig CreateParameterAccessConfig(IThreadSafeConnection connection, int address,
        string protocol)
    {
        return new ParameterAccessConfigBuilder()
            .WithConnection(connection)
            .UsingProtocol(protocol)
            .ForDeviceAddress(address.ToString())
            .Build();
    }
}
