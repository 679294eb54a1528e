/*
 * Runs once in the background when the host starts, loading device specifications from the
 * configured path and then the ICCID lists into the specifications service. A failure in the first
 * load stops the second from running.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Pellefen.PELNOTOR.Server.Services.Devices.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.Devices.Implementations;

public class SpecificationLoaderService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly string _specificationsPath;

    public SpecificationLoaderService(IServiceProvider serviceProvider, string path)
    {
        _serviceProvider = serviceProvider;
        _specificationsPath = path;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The service is resolved from a scope created here, and the scope is disposed when
        // loading ends.
        using var scope = _serviceProvider.CreateScope();
        var specificationsService = scope.ServiceProvider.GetRequiredService<IDeviceSpecificationsService>();
        
        await specificationsService.LoadSpecificationsAsync(_specificationsPath);
        await specificationsService.LoadIccidsAsync();
    }
}
