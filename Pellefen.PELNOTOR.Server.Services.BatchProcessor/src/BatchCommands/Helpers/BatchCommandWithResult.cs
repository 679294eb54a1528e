using Microsoft.Extensions.DependencyInjection;

namespace Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands.Helpers;

/// <summary>
/// Base for queued commands whose result is awaited by another caller through a
/// TaskCompletionSource.
/// </summary>
public abstract class BatchCommandWithResult<T> : ICommandWithResult<T>
{
    /// <summary>
    /// Continuations run asynchronously so the waiter's code never runs inline on the batch worker
    /// thread.
    /// </summary>
    private readonly TaskCompletionSource<T> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public abstract Task ExecuteAsync(IServiceScopeFactory scopeFactory, CancellationToken ct);

    public async Task<T> GetResultAsync(CancellationToken ct = default)
    {
        // Waiting gives up after 10 seconds with a TimeoutException even if the command later
        // completes; the command itself is not cancelled.
        return await _tcs.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);
    }

    /// <summary>
    /// Try-variants make a second completion a no-op.
    /// </summary>
    protected void SetResult(T result) => _tcs.TrySetResult(result);
    protected void SetException(Exception ex) => _tcs.TrySetException(ex);
}
