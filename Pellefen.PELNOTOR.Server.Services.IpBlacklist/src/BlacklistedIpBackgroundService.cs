/*
 * Loads every stored blacklist record into the cache when the host starts, then starts a timer
 * that runs a cleanup at once and again every day. Each cleanup reads all records again and
 * deletes those created at least seven days ago; deleting goes through the service, so the cache
 * entry is removed as well. Each pass resolves its services from its own DI scope and disposes
 * that scope when done. The timer is the only state shared between ExecuteAsync and StopAsync, and
 * StopAsync disposes it so no further cleanups start.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Services.IpBlacklist.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.IpBlacklist;

public class BlacklistedIpBackgroundService : BackgroundService
{
    private Timer timer;

    private ILogger<BlacklistedIpBackgroundService> logger;
    private IServiceProvider serviceProvider;

    public BlacklistedIpBackgroundService(ILogger<BlacklistedIpBackgroundService> logger, IServiceProvider serviceProvider)
    {
        this.logger = logger;
        this.serviceProvider = serviceProvider;
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Starting ip blacklist service");
        await base.StartAsync(cancellationToken);
    }
    
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Stopping ip blacklist service");
        timer?.Dispose();
        return base.StopAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The scope is disposed only when this method ends, after LoadCacheAsync has been awaited,
        // so the resolved service and cache stay usable while records are read; a failure
        // disposes it too.
        using var scope = serviceProvider.CreateScope();
        
        IBlacklistedIpService blacklistedIpService = scope.ServiceProvider.GetRequiredService<IBlacklistedIpService>();
        IBlacklistedIpCache cache = scope.ServiceProvider.GetRequiredService<IBlacklistedIpCache>();
        
        await LoadCacheAsync(blacklistedIpService, cache);

        // A due time of zero runs the first cleanup right after the cache is loaded. ExecuteAsync
        // then returns without waiting on the timer, and the timer keeps firing until StopAsync
        // disposes it.
        timer = new Timer(CleanUp, null, TimeSpan.Zero, TimeSpan.FromDays(1));
    }

    private async Task LoadCacheAsync(IBlacklistedIpService blacklistedIpService, IBlacklistedIpCache blacklistedIpCache)
    {
        logger.LogInformation("Loading ip blacklist cache...");

        // The total count is used as the page size so that one call returns every record. For
        // example, 120 stored rows give GetBlacklistedAddresses(120, 0).
        int count = await blacklistedIpService.GetCount();
        var blacklistedIps = await blacklistedIpService.GetBlacklistedAddresses(count);
        foreach (var blacklistedIp in blacklistedIps)
        {
            blacklistedIpCache.AddOrUpdate(blacklistedIp);
        }

        logger.LogInformation("Loaded ip blacklist cache");
    }

    private async void CleanUp(object state)
    {
        var scope = serviceProvider.CreateScope();
        
        IBlacklistedIpService blacklistedIpService = scope.ServiceProvider.GetRequiredService<IBlacklistedIpService>();

        try
        {
            int count = await blacklistedIpService.GetCount();
            var blacklistedIps = (await blacklistedIpService.GetBlacklistedAddresses(count)).ToList();
            
            foreach (var blacklistedIp in blacklistedIps)
            {
                // Example: a record created eight days ago is at least seven days old, so it is
                // deleted; one created six days ago is kept until a later pass.
                if (DateTime.Now - blacklistedIp.CreatedAt >= TimeSpan.FromDays(7))
                {
                    // Delete throws if the row has already gone. That failure is logged and the
                    // pass goes on with the remaining records.
                    try
                    {
                        await blacklistedIpService.Delete(blacklistedIp.Id!.Value);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Failed to delete blacklisted address {Address}", blacklistedIp.Address);
                    }
                }
            }
            
            logger.LogInformation("Blacklisted ip addresses cleanup complete");
        }
        catch
        {
            logger.LogError("Failed to cleanup blacklisted addresses");
        }
        
        scope.Dispose();
    }
}
