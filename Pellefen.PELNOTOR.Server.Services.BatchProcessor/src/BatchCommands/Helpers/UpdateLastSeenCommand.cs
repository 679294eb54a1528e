using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;

namespace Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands.Helpers;

/// <summary>
/// Sets the last-seen time of the device holding the client port.
/// </summary>
public class UpdateLastSeenCommand : DevicesRepositoryCommand<bool>
{
    public required int Port { get; init; }
    public required DateTime LastSeen { get; init; }

    protected override async Task<bool> RunAsync(IDevicesRepository repository)
    {
        await repository.UpdateLastSeenAsync(Port, LastSeen);
        return true;
    }
}
