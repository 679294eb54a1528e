using Microsoft.Extensions.DependencyInjection;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;

namespace Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands.Helpers;

/// <summary>
/// Sets the last-seen time of the device holding the client port; the outcome goes to the waiting
/// caller.
/// </summary>
public class UpdateLastSeenCommand : BatchCommandWithResult<bool>
{
    public required int Port { get; init; }
    public required DateTime LastSeen { get; init; }

    public override async Task ExecuteAsync(IServiceScopeFactory scopeFactory, CancellationToken ct)
    {
        try
        {
            using var scope = scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IDevicesRepository>().UpdateLastSeenAsync(Port, LastSeen);
            SetResult(true);
        }
        catch (Exception ex)
        {
            SetException(ex);
        }
    }
}
