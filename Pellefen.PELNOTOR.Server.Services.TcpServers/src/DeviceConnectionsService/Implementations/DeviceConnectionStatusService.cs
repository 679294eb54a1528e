/*
 * Records and reads a device's last-seen time and answers whether a device is online. Writes go
 * through the batch write service. Reads go straight to the devices repository. The online check
 * looks only at the in-memory connection registry, never at the database.
 */
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;
using Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry.Interfaces;
using Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionsService.Interfaces;
using Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchWritingFacade;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionsService.Implementations
{
    public class DeviceConnectionStatusService : IDeviceConnectionStatusService
    {
        private readonly IDevicesRepository _devicesRepository;
        private readonly ILogger<DeviceConnectionStatusService> _logger;
        private readonly IConnectionRegistry _connectionRegistry;
        private readonly IDeviceBatchWriteService _deviceBatchWriteService; 

        public DeviceConnectionStatusService(
            IDevicesRepository devicesRepository,
            ILogger<DeviceConnectionStatusService> logger,
            IConnectionRegistry connectionRegistry,
            IDeviceBatchWriteService deviceBatchWriteService)
        {
            _devicesRepository = devicesRepository;
            _logger = logger;
            _connectionRegistry = connectionRegistry;
            _deviceBatchWriteService = deviceBatchWriteService;
        }

        /// <summary>
        /// Any failure is logged and rethrown as a plain Exception with the original as its inner
        /// exception. A caller that wants to tell a timeout apart must inspect InnerException. The
        /// connection registry calls this on a discarded task and swallows whatever it throws.
        /// </summary>
        public async Task SaveLastSeenAsync(int port, DateTime dateTime)
        {
            try
            {
                await _deviceBatchWriteService.UpdateLastSeenAsync(port, dateTime);
                _logger.LogDebug("LastSeen updated. Port={Port}, Time={Time}", port, dateTime);
            }
            catch (TimeoutException ex)
            {
                _logger.LogError(ex, "Timeout saving lastSeen for port {Port}", port);
                throw new Exception($"LastSeen save timed out for port {port}", ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save lastSeen for port {Port}", port);
                throw new Exception($"Failed to save lastSeen for port {port}: {ex.Message}", ex);
            }
        }

        public async Task<DateTime?> GetLastSeenAsync(int port)
        {
            return await _devicesRepository.GetLastSeenAsync(port);
        }

        /// <summary>
        /// True exactly while the registry's main device map has this port as a key. A registered
        /// socket that has silently dropped still counts as online until a poll or another removal
        /// takes it out.
        /// </summary>
        public bool IsDeviceOnline(int port)
        {
            return _connectionRegistry.ContainsDeviceConnection(port);
        }
    }
}
