using Microsoft.Extensions.DependencyInjection;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;

namespace Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands.Helpers;

/// <summary>
/// Base for commands that make one devices repository call in a scope of their own; the outcome,
/// value or exception, goes to the waiting caller.
/// </summary>
public abstract class DevicesRepositoryCommand<T> : BatchCommandWithResult<T>
{
    protected abstract Task<T> RunAsync(IDevicesRepository repository);

    public override async Task ExecuteAsync(IServiceScopeFactory scopeFactory, CancellationToken ct)
    {
        try
        {
            using var scope = scopeFactory.CreateScope();
            SetResult(await RunAsync(scope.ServiceProvider.GetRequiredService<IDevicesRepository>()));
        }
        catch (Exception ex)
        {
            SetException(ex);
        }
    }
}
