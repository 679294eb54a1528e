/*
 * A unit of work run with a scope factory and a cancellation token.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands.Helpers;

public interface IBatchCommand
{
    Task ExecuteAsync(IServiceScopeFactory scopeFactory, CancellationToken ct);
}
