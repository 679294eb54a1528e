/*
 * Stores and reads per-device traffic amounts keyed by port. A save checks the port, drops
 * non-positive amounts and passes the rest to the batch write service. A read goes straight to the
 * devices repository.
 */
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;
using Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionsService.Interfaces;
using Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchWritingFacade;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.DeviceConnectionsService.Implementations
{
    public class DeviceTrafficService : IDeviceTrafficService
    {
        private readonly IDevicesRepository _devicesRepository;
        private readonly IDeviceBatchWriteService _writeService;
        private readonly ILogger<DeviceTrafficService> _logger;

        public DeviceTrafficService(
            IDevicesRepository devicesRepository,
            ILogger<DeviceTrafficService> logger,
            IDeviceBatchWriteService writeService)
        {
            _devicesRepository = devicesRepository;
            _logger = logger;
            _writeService = writeService;
        }

        /// <summary>
        /// Reads the stored value from the repository directly, without going through the batch
        /// writer.
        /// </summary>
        public async Task<long> GetTrafficAsync(int port)
        {
            return await _devicesRepository.GetTrafficAsync(port);
        }

        public async Task SaveTrafficAsync(int port, long totalTraffic)
        {
            // A port of zero or below throws ArgumentException before anything is written, and
            // that exception is not wrapped like the later failures.
            if (port <= 0)
            {
                _logger.LogWarning("Attempted to save traffic with invalid port: {Port}", port);
                throw new ArgumentException($"Invalid port: {port}", nameof(port));
            }

            // An amount of 0 or less, for example 0 or -5, returns quietly with only a trace log,
            // so callers may pass empty reads without checking.
            if (totalTraffic <= 0)
            {
                _logger.LogTrace(
                    "Traffic delta <= 0 for port {Port}, skipping update",
                    port);
                return;
            }

            // Errors from the batch writer are logged and rethrown as a plain Exception with the
            // original inner. A timeout and any other failure therefore reach the caller as the
            // same type, and only the message differs.
            try
            {
                _logger.LogDebug("Saving traffic for port {Port}, delta: {Delta}", port, totalTraffic);

                await _writeService.UpdateTrafficAsync(port, totalTraffic);

                _logger.LogDebug("Traffic saved successfully for port {Port}, delta: {Delta}", 
                    port, totalTraffic);
            }
            catch (TimeoutException ex)
            {
                _logger.LogError(ex, "Timeout saving traffic for port {Port}", port);
                throw new Exception($"Traffic save timed out for port {port}", ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save traffic for port {Port}", port);
                throw new Exception($"Failed to save traffic for port {port}: {ex.Message}", ex);
            }
        }
    }
}
