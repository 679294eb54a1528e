/*
 * Hosted service that fills the blacklist cache once during host startup. It resolves the service
 * in its own scope and calls WarmUpCacheAsync. Any exception is logged and swallowed, so a failed
 * load does not stop the host; the cache then stays unloaded, and the service's first lookup miss
 * tries the load again. Stopping needs no work.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Services.IpBlacklist.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.IpBlacklist.Helpers;

public class BlacklistCacheWarmer : IHostedService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<BlacklistCacheWarmer> _logger;

    public BlacklistCacheWarmer(
        IServiceScopeFactory scopeFactory,
        ILogger<BlacklistCacheWarmer> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Starting blacklist cache warmup...");
            
            // The using declaration disposes the scope when StartAsync leaves this block, which is
            // after the warmup has been awaited.
            using var scope = _scopeFactory.CreateScope();
            var blacklistService = scope.ServiceProvider.GetRequiredService<IBlacklistedIpService>();
            await blacklistService.WarmUpCacheAsync();
            
            _logger.LogInformation("Blacklist cache warmup completed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to warm up blacklist cache");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
