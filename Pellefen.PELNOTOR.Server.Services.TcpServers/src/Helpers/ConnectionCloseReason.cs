/*
 * Passed when removing a device connection; DeviceDeleted skips saving last-seen.
 */
namespace Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers
{
    public enum ConnectionCloseReason
    {
        DeviceDeleted,
        Disconnected
    }
}
