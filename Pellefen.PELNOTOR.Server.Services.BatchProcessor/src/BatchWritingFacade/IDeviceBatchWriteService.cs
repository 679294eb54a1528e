/*
 * Device write operations offered to callers: creating or updating a device returns its DTO, while
 * traffic and last-seen updates address a device by port, taking a long delta or a timestamp, and
 * return a bool.
 */
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Data.DTO.Devices;
using Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands;
using Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands.Helpers;

namespace Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchWritingFacade;

public interface IDeviceBatchWriteService
{
    Task<DeviceDto> CreateDeviceAsync(DeviceDto device, CancellationToken ct = default);
    Task<DeviceDto> UpdateDeviceAsync(DeviceDto device, CancellationToken ct = default);
    Task<bool> UpdateTrafficAsync(int port, long delta, CancellationToken ct = default);
    Task<bool> UpdateLastSeenAsync(int port, DateTime dateTime, CancellationToken ct = default);
}
