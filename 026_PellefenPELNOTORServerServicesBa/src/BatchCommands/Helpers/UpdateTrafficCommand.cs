using Microsoft.Extensions.DependencyInjection;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;

namespace Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands.Helpers;

/// <summary>
/// Adds traffic to the device holding the client port; the outcome goes to the waiting caller.
/// </summary>
public class UpdateTrafficCommand : BatchCommandWithResult<bool>
{
    public required int Port { get; init; }
    public required long Delta { get; init; }

    public override async Task ExecuteAsync(IServiceScopeFactory scopeFactory, CancellationToken ct)
    {
        try
        {
            using var scope = scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IDevicesRepository>().AddTrafficAsync(Port, Delta);
            SetResult(true);
        }
        catch (Exception ex)
        {
            SetException(ex);
        }
    }
}
