/*
 * Contract that asynchronously turns a thread-safe connection, serial numbers and a connection key
 * into connected devices.
 */
#region

using Pellefen.Common.Utils.Communication.Connections;

#endregion

namespace Pellefen.PELNOTOR.LorraVik.Executor;

public interface IConnectedDeviceHandler
{
    Task<IEnumerable<Server.Services.Devices.Models.ConnectedDevice>> HandleConnectedRequest(
        IThreadSafeConnection connection, List<int> serialNumbers, string connectionKey);
}
