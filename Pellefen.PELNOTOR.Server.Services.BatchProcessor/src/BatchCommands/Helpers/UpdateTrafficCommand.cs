using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;

namespace Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands.Helpers;

/// <summary>
/// Adds traffic to the device holding the client port.
/// </summary>
public class UpdateTrafficCommand : DevicesRepositoryCommand<bool>
{
    public required int Port { get; init; }
    public required long Delta { get; init; }

    protected override async Task<bool> RunAsync(IDevicesRepository repository)
    {
        await repository.AddTrafficAsync(Port, Delta);
        return true;
    }
}
