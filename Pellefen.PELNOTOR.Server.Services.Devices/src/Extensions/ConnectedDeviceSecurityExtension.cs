/*
 * Unlocks a connected device by writing the password to the "password" parameter of its
 * specification, using the device's parameter access settings. Both methods build the same
 * payload. The async method reports a failure with the original error message. The blocking method
 * waits on the same write and replaces any failure with an invalid-password error.
 */
using Pellefen.Device.Drivers;
using Pellefen.Device.Specification.Devices;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.Server.Services.Devices.Extensions;

public static class ConnectedDeviceSecurityExtension
{
    public static async Task UnlockDeviceAsync(this ConnectedDevice device, int password)
    {
        var targetSpec = device.Specification!.GetRequiredParameter("password");
        
        // The signed password is reinterpreted as unsigned, so -1 becomes 0xFFFFFFFF. GetBytes
        // lays the value out in the machine's byte order; on a little-endian host, 1 becomes 01 00
        // 00 00.
        var pw1 = BitConverter.GetBytes((uint)password);
        var pw2 = BitConverter.GetBytes((uint)password);
        
        // The four bytes are written twice, giving an 8-byte payload.
        var payload = pw1.Concat(pw2).ToArray();
        
        try
        {
            var access = ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig!, targetSpec);
            await access.AsByteArray().WriteAsync(payload);
        }
        catch (Exception ex)
        {
            throw new ArgumentException("The device could not be unlocked. | ex: " + ex.Message);
        }
    }
    
    public static void UnlockDevice(this ConnectedDevice device, int password)
    {
        var targetSpec = device.Specification!.GetRequiredParameter("password");
        
        var pw1 = BitConverter.GetBytes((uint)password);
        var pw2 = BitConverter.GetBytes((uint)password);
        
        var payload = pw1.Concat(pw2).ToArray();
        
        try
        {
            var access = ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig!, targetSpec);
            access.AsByteArray().WriteAsync(payload).GetAwaiter().GetResult();
        }
        catch
        {
            // Every failure, including a connection or protocol error, surfaces as this message.
            throw new ArgumentException("Current password is not valid.");
        }
    }
}
