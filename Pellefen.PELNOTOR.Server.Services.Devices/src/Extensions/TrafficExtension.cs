/*
 * Converts a device's traffic counter from bytes to kilobytes in place.
 */
using Pellefen.PELNOTOR.Server.Models.Devices;

namespace Pellefen.PELNOTOR.Server.Services.Devices.Extensions;

public static class TrafficExtension
{
    public static DeviceModel WithTrafficInKilobytes(this DeviceModel device)
    {
        if (device.TrafficBytes > 0)
        {
            // The cast truncates the rounded value, so 1536 bytes gives 1.5 and then 1. Zero and
            // negative values stay unchanged.
            device.TrafficBytes = (long)Math.Round(device.TrafficBytes / 1024.0, 2);
        }

        return device;
    }
}
