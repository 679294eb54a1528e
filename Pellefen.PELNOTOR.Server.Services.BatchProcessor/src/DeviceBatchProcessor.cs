using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Pellefen.PELNOTOR.Server.Models.Settings;
using Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands.Helpers;

namespace Pellefen.PELNOTOR.Server.Services.BatchProcessor;

/// <summary>
/// Worker that runs queued batch commands: it takes what is waiting, at most
/// AppSettings.MaxBatchSize commands at once, and runs them together, each in its own scope.
/// </summary>
public class DeviceBatchProcessor : BackgroundService
{
    private readonly Channel<IBatchCommand> _queue = Channel.CreateUnbounded<IBatchCommand>();
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<DeviceBatchProcessor> _logger;
    private readonly int _maxBatchSize;

    public DeviceBatchProcessor(IServiceScopeFactory scopeFactory, IOptions<AppSettings> appSettings,
        ILogger<DeviceBatchProcessor> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _maxBatchSize = Math.Max(1, appSettings.Value.MaxBatchSize);
    }

    public void Enqueue(IBatchCommand command) => _queue.Writer.TryWrite(command);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var batch = new List<IBatchCommand>(_maxBatchSize);

        while (await _queue.Reader.WaitToReadAsync(stoppingToken))
        {
            while (batch.Count < _maxBatchSize && _queue.Reader.TryRead(out var command))
                batch.Add(command);

            _logger.LogDebug("Running a batch of {Count} device writes", batch.Count);
            // Commands report their own failures to their waiters, so one failing command does not
            // stop the others.
            await Task.WhenAll(batch.Select(command => command.ExecuteAsync(_scopeFactory, stoppingToken)));
            batch.Clear();
        }
    }
}
