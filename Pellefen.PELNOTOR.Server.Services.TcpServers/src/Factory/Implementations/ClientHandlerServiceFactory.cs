/*
 * Builds a new handler object for each accepted TCP connection, one kind for devices and one for
 * software clients. Both kinds receive the scope factory and the shared connection registry held
 * by this factory, so handlers can open their own scopes later. The device handler also gets the
 * software port registry, the MaxFailureAttempts setting from AppSettings, a logger and an
 * ISerialNumberReader.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Pellefen.PELNOTOR.Server.Models.Settings;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Factory.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers.SerialNumberReader;
using Pellefen.PELNOTOR.Server.Services.TcpServers.SoftwareTcpListenerRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpClientHandlers.Implementations;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpClientHandlers.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpHandlers.Implementations;
using System.Net.Sockets;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.Factory.Implementations
{
    /// <summary>
    /// Factory for creating TCP client handler service instances.
    /// </summary>
    public class ClientHandlerServiceFactory : IClientHandlerServiceFactory
    {
        /// <summary>
        /// Factory for creating scoped service instances, enabling proper dependency injection lifetimes.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;

        /// <summary>
        /// Configuration settings for the Pellefen application.
        /// Contains various settings that control the behavior of the application,
        /// including logging, authentication, data processing, and error handling.
        /// </summary>
        private readonly IOptions<AppSettings> _appSettings;

        /// <summary>
        /// Registry managing active device and software client connections.
        /// </summary>
        private readonly IConnectionRegistry _connectionRegistry;

        /// <summary>
        /// Registry managing software client listener ports.
        /// </summary>
        private readonly ISoftwareClientPortsRegistry _softwareClientPortsRegistry;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientHandlerServiceFactory"/> class with required dependencies.
        /// Sets up the factory to create client handler services with access to shared resources.
        /// </summary>
        public ClientHandlerServiceFactory(
            IServiceScopeFactory scopeFactory,
            IOptions<AppSettings> appSettings,
            IConnectionRegistry connectionRegistry,
            ISoftwareClientPortsRegistry softwarePortsRegistry)
        {
            _scopeFactory = scopeFactory;
            _appSettings = appSettings;
            _connectionRegistry = connectionRegistry;
            _softwareClientPortsRegistry = softwarePortsRegistry;
        }

        /// <summary>
        /// Creates a new device client handler service instance with the configured dependencies.
        /// </summary>
        /// <param name="client">The network client for communication.</param>
        /// <returns>An initialized TCP device client handler service instance.</returns>
        public ITcpClientHandlerService CreateDeviceHandlerService(TcpClient client)
        {
            // This scope is used only to resolve the logger and the serial number reader for the
            // new device handler.
            using var scope = _scopeFactory.CreateScope();

            var deviceLogger = scope.ServiceProvider.GetRequiredService<ILogger<TcpDeviceClientHandlerService>>();
            var serialNumberReader = scope.ServiceProvider.GetRequiredService<ISerialNumberReader>();
            // MaxFailureAttempts is read from AppSettings and passed in as a plain value, together
            // with the same registries this factory holds.
            return new TcpDeviceClientHandlerService(
                _scopeFactory,
                _appSettings.Value.MaxFailureAttempts,
                _connectionRegistry,
                _softwareClientPortsRegistry,
                deviceLogger,
                serialNumberReader
            );
        }

        /// <summary>
        /// Creates a new software client handler service instance with the configured dependencies.
        /// </summary>
        /// <param name="client">The network client for communication.</param>
        /// <returns>An initialized TCP software client handler service instance.</returns>
        public ITcpClientHandlerService CreateSoftwareHandlerService(TcpClient client)
        {
            // The software handler needs only the scope factory and the shared connection
            // registry, so no scope is created here.
            return new TcpSoftwareClientHandlerService(_scopeFactory, _connectionRegistry);
        }
    }
}
