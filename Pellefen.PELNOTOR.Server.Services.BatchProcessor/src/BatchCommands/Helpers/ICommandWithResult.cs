/*
 * Extends a batch command with a way to await its outcome.
 */
namespace Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands.Helpers;

public interface ICommandWithResult<T> : IBatchCommand
{
    Task<T> GetResultAsync(CancellationToken ct = default);
}
