/*
 * Reads the AppSettings and ConnectionStrings sections once, up front, for the values needed while
 * registering: the connection string, MaxFailureAttempts and the tasks and specifications folders.
 * It also binds AppSettings and Authentication as options for classes that ask for them later.
 * Repositories and many services are scoped, so those resolved in one scope share one
 * IDataBaseAccess; caches, registries and the device batch processor are singletons that live for
 * the whole process. The host starts hosted services in the order they are registered. The two
 * CompletedStart wrappers hold that start until specifications and task types are loaded, so the
 * TCP listener services registered after them begin only then.
 */
using FluentMigrator.Runner;
using LinqToDB;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.LorraVik.Executor;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme;
using Pellefen.PELNOTOR.Server.Common.Factory;
using Pellefen.PELNOTOR.Server.Data.Access;
using Pellefen.PELNOTOR.Server.Data.Access.Implementations;
using Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.Authentication;
using Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.ClientTcpPortRanges;
using Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.Devices;
using Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.Files;
using Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.IpBlacklist;
using Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.Tasks;
using Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.TcpDeviceListenedPorts;
using Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.Users;
using Pellefen.PELNOTOR.Server.Data.Access.Infrastructure;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Authentication;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.ClientTcpPortRanges;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Files;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.IpBlacklist;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Tasks;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.TcpListenedPortsRepository;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Users;
using Pellefen.PELNOTOR.Server.Models.Settings;
using Pellefen.PELNOTOR.Server.Services.Authentication;
using Pellefen.PELNOTOR.Server.Services.Authentication.Implementations;
using Pellefen.PELNOTOR.Server.Services.BatchProcessor;
using Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchWritingFacade;
using Pellefen.PELNOTOR.Server.Services.Devices.Implementations;
using Pellefen.PELNOTOR.Server.Services.Devices.Interfaces;
using Pellefen.PELNOTOR.Server.Services.Files.Implementations;
using Pellefen.PELNOTOR.Server.Services.Files.Interfaces;
using Pellefen.PELNOTOR.Server.Services.IpBlacklist;
using Pellefen.PELNOTOR.Server.Services.IpBlacklist.Helpers;
using Pellefen.PELNOTOR.Server.Services.IpBlacklist.Implementations;
using Pellefen.PELNOTOR.Server.Services.IpBlacklist.Interfaces;
using Pellefen.PELNOTOR.Server.Services.Migrations.Implementations;
using Pellefen.PELNOTOR.Server.Services.Migrations.Interfaces;
using Pellefen.PELNOTOR.Server.Services.Migrations.Migrations;
using Pellefen.PELNOTOR.Server.Services.PortRange.Implementation;
using Pellefen.PELNOTOR.Server.Services.PortRange.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Implementations;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionMonitoringService;
using Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionsService.Implementations;
using Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionsService.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Factory.Implementations;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Factory.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers.SerialNumberReader;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers.TrafficCalculator;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Routing;
using Pellefen.PELNOTOR.Server.Services.TcpServers.SoftwareTcpListenerRegistry.Implementations;
using Pellefen.PELNOTOR.Server.Services.TcpServers.SoftwareTcpListenerRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpCommutationSessions.Implementations;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpCommutationSessions.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpDevicePorts.Implementations;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpDevicePorts.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpListeners.Implementations;
using Pellefen.PELNOTOR.Server.Services.TokenRevocationService.Implementations;
using Pellefen.PELNOTOR.Server.Services.TokenRevocationService.Interfaces;
using Pellefen.PELNOTOR.Server.Services.UserManagement;
using Pellefen.PELNOTOR.Server.Services.UserManagement.Implementations;
using Pellefen.PELNOTOR.Services.LorraViks;
using Pellefen.PELNOTOR.Services.LorraViks.Helpers;
using Pellefen.PELNOTOR.Services.LorraViks.Implementations;
using Pellefen.PELNOTOR.Services.LorraViks.Interfaces;

namespace Pellefen.PELNOTOR.Server;

/// <summary>
/// Registers the server's settings, database access, repositories, services and background jobs.
/// Program.cs and the tests both build their container through this one method.
/// </summary>
public static class PelnotorServiceCollectionExtensions
{
    public static IServiceCollection AddPelnotorServer(this IServiceCollection services, IConfiguration configuration)
    {
        // A missing AppSettings section is not an error: registration goes on with whatever a new
        // AppSettings holds. These values are copied now, so the lambdas below keep them as they
        // were at registration.
        var appSettings = configuration.GetSection("AppSettings").Get<AppSettings>() ?? new AppSettings();
        // ConnectionStrings must exist, or registration throws before the host is built. Its
        // ToString result is the one connection string given both to linq2db and to
        // FluentMigrator, so both reach the same database.
        var connectionSettings = configuration.GetSection("ConnectionStrings").Get<DbConnectionSettings>()
            ?? throw new InvalidOperationException("The ConnectionStrings section is missing.");

        // Options binding happens when IOptions<AppSettings> is first resolved.
        // DeviceBatchProcessor reads MaxBatchSize from here, not from the copy above.
        services.Configure<AppSettings>(configuration.GetSection("AppSettings"));
        services.Configure<AuthenticationSettings>(configuration.GetSection("Authentication"));

        // Database: one connection and transaction per scope, shared by the scope's repositories.
        services.AddSingleton<DataOptions>(DataOptionsFactory.Create(connectionSettings));
        // Scoped, like every repository below: repositories resolved in the same scope get this
        // same instance, and a new scope gets a new one.
        services.AddScoped<IDataBaseAccess, DataBaseAccess>();

        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IRefreshTokensRepository, RefreshTokensRepository>();
        services.AddScoped<IBlacklistedIpRepository, BlacklistedIpRepository>();
        services.AddScoped<IFilesRepository, FilesRepository>();
        services.AddScoped<ITcpPortRangeRepository, TcpPortRangeRepository>();
        services.AddScoped<ITcpListenedPortsRepository, TcpListenedPortsRepository>();
        // The batch write commands create a scope of their own for each call to resolve this
        // repository, so each queued device write runs on its own IDataBaseAccess.
        services.AddScoped<IDevicesRepository, DevicesRepository>();
        services.AddScoped<ILorraViksRepository, LorraViksRepository>();
        services.AddScoped<ILorraVikTypesRepository, LorraVikTypesRepository>();
        services.AddScoped<ILorraVikResultRepository, LorraVikResultRepository>();

        // Migrations.
        services.AddFluentMigratorCore()
            .ConfigureRunner(runner => runner
                .AddPostgres()
                .WithGlobalConnectionString(connectionSettings.ToString())
                .ScanIn(typeof(InitialDatabaseSetup).Assembly).For.Migrations());
        // Only migrations in the assembly that holds InitialDatabaseSetup are found by the runner
        // above. Program.cs resolves this service in a scope of its own and runs MigrateUp before
        // the host starts.
        services.AddScoped<IMigrationService, MigrationService>();

        // Users and sign-in.
        services.AddSingleton<IAccessTokenBlacklistService, AccessTokenBlacklistService>();
        // The access token blacklist registered above must stay a singleton: its dictionary is the
        // only store of revoked ids, so a scoped registration would drop them when each scope
        // ends.
        services.AddScoped<IUserManagementService, UserManagementService>();
        services.AddScoped<IAuthenticationService, AuthenticationService>();

        // IP blacklist.
        services.AddSingleton<IBlacklistedIpCache, BlacklistedIpCache>();
        // A factory is needed because the constructor takes a plain int. MaxFailureAttempts comes
        // from the copy read at the top, so it is fixed for the life of the process. The logger
        // category is the interface type.
        services.AddScoped<IBlacklistedIpService>(provider => new BlacklistedIpService(
            provider.GetRequiredService<IBlacklistedIpRepository>(),
            provider.GetRequiredService<IBlacklistedIpCache>(),
            provider.GetRequiredService<ILogger<IBlacklistedIpService>>(),
            appSettings.MaxFailureAttempts));
        // The warmer is registered before the IP blacklist background service, so the host starts
        // it first.
        services.AddHostedService<BlacklistCacheWarmer>();
        services.AddHostedService<BlacklistedIpBackgroundService>();

        // Files and client port ranges.
        services.AddScoped<IFilesService, FilesService>();
        services.AddScoped<ITcpPortRangeService, TcpPortRangeService>();

        // Devices: specifications, identification and the batched device writes.
        services.AddSingleton<IDeviceSpecificationsService, DeviceSpecificationsService>();
        services.AddScoped<IDevicesService, DevicesService>();
        // Registered once as its concrete type. DeviceBatchWriteService takes it in its
        // constructor and the hosted-service line below resolves the same object, so both use one
        // channel. AddHostedService<DeviceBatchProcessor>() would build a second processor that
        // reads an empty channel, and the writes queued on this one would never run.
        services.AddSingleton<DeviceBatchProcessor>();
        // A singleton is enough because the service holds nothing but the processor. Every result
        // comes back through its own command object.
        services.AddSingleton<IDeviceBatchWriteService, DeviceBatchWriteService>();
        services.AddHostedService(provider => provider.GetRequiredService<DeviceBatchProcessor>());

        // Tasks: the plug-ins found in the tasks folder beside the program.
        services.AddSingleton<ICommonFactory>(new CommonFactory(Path.Combine(AppContext.BaseDirectory, appSettings.TasksPath)));
        // The CommonFactory above gets its folder from Path.Combine with the program folder. A
        // relative TasksPath such as "Tasks" ends up under AppContext.BaseDirectory, while an
        // absolute one is used as it is.
        services.AddSingleton<ITaskTypesProvider, TaskTypesProvider>();
        services.AddScoped<ILorraViksService, LorraViksService>();
        services.AddScoped<ILorraVikTypesService, LorraVikTypesService>();
        services.AddScoped<ILorraVikResultService, LorraVikResultService>();
        services.AddLorraVikExecutor();
        services.AddLorraVikSettings();

        // TCP: meters on the listened ports, software clients on the devices' client ports.
        services.AddSingleton<ISoftwareClientPortsRegistry, SoftwareClientPortsRegistry>();
        // Registries are singletons, so every scope and every listener sees the same instance for
        // the whole process.
        services.AddSingleton<IConnectionRegistry, ConnectionRegistry>();
        services.AddSingleton<ICommutationSessionRegistry, CommutationSessionRegistry>();
        services.AddSingleton<IClientHandlerServiceFactory, ClientHandlerServiceFactory>();
        services.AddSingleton<ITrafficCalculator, TrafficCalculator>();
        services.AddSingleton<ISerialNumberReader, SerialNumberReader>();
        services.AddScoped<IConnectionBridge, ConnectionBridge>();
        services.AddScoped<ITcpListenedPortsService, TcpDeviceListenedPortsService>();
        services.AddScoped<IDeviceConnectionStatusService, DeviceConnectionStatusService>();
        services.AddScoped<IDeviceTrafficService, DeviceTrafficService>();

        // Specifications and task types are loaded before the listeners start, so the first meter
        // finds them.
        var specificationsPath = Path.Combine(AppContext.BaseDirectory, appSettings.SpecificationsPath);
        // Registered as plain IHostedService singletons rather than through AddHostedService,
        // because each loader is wrapped in CompletedStart. The host waits for each StartAsync in
        // turn, so the listeners registered below wait until loading ends. SpecificationsPath
        // follows the same Path.Combine rule as TasksPath.
        services.AddSingleton<IHostedService>(provider => new CompletedStart(new SpecificationLoaderService(provider, specificationsPath)));
        // ActivatorUtilities builds the service from the container's dependencies without
        // registering its type, so this wrapped instance is the only one.
        services.AddSingleton<IHostedService>(provider => new CompletedStart(ActivatorUtilities.CreateInstance<LorraVikBackgroundService>(provider)));
        // These three start only after both loaders above have finished, in the order written.
        services.AddHostedService<TcpSoftwareListenersService>();
        services.AddHostedService<TcpDevicesListenersService>();
        services.AddHostedService<DeviceConnectionPollingService>();

        return services;
    }

    /// <summary>
    /// Starts a loading background service and returns only when its work is done, so the hosted
    /// services registered after it start once it has finished.
    /// </summary>
    private sealed class CompletedStart(BackgroundService service) : IHostedService
    {
        /// <summary>
        /// BackgroundService.StartAsync starts ExecuteAsync and returns at its first await, with
        /// ExecuteTask already set. The wait for the whole task therefore has to follow as a
        /// separate step.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await service.StartAsync(cancellationToken);
            // A loader that throws makes this await throw, so host start fails instead of the
            // listeners running without data. A loader whose ExecuteAsync never completes holds
            // the host's start forever.
            await service.ExecuteTask!;
        }

        /// <summary>
        /// By now ExecuteTask has completed, so stopping only forwards the call and has no running
        /// work to cancel.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => service.StopAsync(cancellationToken);
    }
}
