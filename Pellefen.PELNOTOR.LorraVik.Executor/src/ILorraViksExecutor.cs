/*
 * Contract for asynchronously running the enabled tasks of one connected device.
 */
#region

using Pellefen.PELNOTOR.Server.Services.Devices.Models;

#endregion

namespace Pellefen.PELNOTOR.LorraVik.Executor;

public interface ILorraViksExecutor
{
    Task ExecuteTasks(Server.Services.Devices.Models.ConnectedDevice device);
}
