/*
 * Serves device records to callers. Reads go through the devices repository and are mapped to
 * models. Creates and updates go through the batch write service as DTOs and return as models.
 * SaveDevice chooses between create and update based on whether the model carries a non-empty Id.
 * Deletion uses the database access object to wrap the removal of task results and devices in one
 * transaction. Failures either rethrow validation errors unchanged or are logged and wrapped in a
 * general Exception.
 */
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Data.Access;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Tasks;
using Pellefen.PELNOTOR.Server.Data.Access.Types;
using Pellefen.PELNOTOR.Server.Data.DTO.Devices;
using Pellefen.PELNOTOR.Server.Models.Devices;
using Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchWritingFacade;
using Pellefen.PELNOTOR.Server.Services.Devices.Helpers;
using Pellefen.PELNOTOR.Server.Services.Devices.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.Devices.Implementations;

public class DevicesService : IDevicesService
{
    private readonly ILogger<IDevicesService> _logger;
    /// <summary>
    /// Used only to begin, commit and roll back the transaction in DeleteDevices.
    /// </summary>
    private readonly IDataBaseAccess _database;
    private readonly IDevicesRepository _devicesRepository;
    private readonly ILorraVikResultRepository _taskResultRepository;
    /// <summary>
    /// Performs the actual create and update writes; this service does not write devices through
    /// the repository.
    /// </summary>
    private readonly IDeviceBatchWriteService _writeService;

    public DevicesService(
        ILogger<IDevicesService> logger,
        IDataBaseAccess database,
        IDevicesRepository devicesRepository,
        ILorraVikResultRepository taskResultRepository,
        IDeviceBatchWriteService writeService)
    {
        _logger = logger;
        _database = database;
        _devicesRepository = devicesRepository;
        _taskResultRepository = taskResultRepository;
        _writeService = writeService;
    }

    /// <summary>
    /// Assigns a new Guid and returns the record as the write service stored it, not the input
    /// model.
    /// </summary>
    private async Task<DeviceModel> CreateNewDevice(DeviceModel deviceModel)
    {
        try
        {
            _logger.LogDebug("Creating new device with serial {Serial}", deviceModel.SerialNumber);

            var deviceId = Guid.NewGuid();

            var createdDevice = await _writeService.CreateDeviceAsync(deviceModel.ToDto(deviceId));

            _logger.LogDebug(
                "Device created successfully: {DeviceId} on port {Port}",
                createdDevice.Id,
                createdDevice.ClientPort
            );

            return createdDevice.ToEntity();
        }
        catch (ArgumentException ex)
        {
            // Validation errors are logged as warnings and keep their original type, so callers
            // can tell them apart from the wrapped errors below.
            _logger.LogWarning(ex, "Validation error creating device {Serial}", deviceModel.SerialNumber);
            throw;
        }
        catch (TimeoutException e)
        {
            _logger.LogError(e, "Timeout creating device {Serial}", deviceModel.SerialNumber);
            // Timeouts are wrapped with a retry hint, and the original error stays as
            // InnerException.
            throw new Exception("Device creation timed out. Please try again.", e);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unexpected error creating device {Serial}", deviceModel.SerialNumber);
            throw new Exception("Failed to create device due to internal error", e);
        }
    }

    /// <summary>
    /// Rejects a null or empty Id before any write, which keeps the later ToDto call from failing
    /// on a missing value.
    /// </summary>
    public async Task<DeviceModel> UpdateDevice(DeviceModel device)
    {
        // Валидация входных данных
        if (device.Id is null || device.Id == Guid.Empty)
            throw new ArgumentException("Device ID is required for update");

        try
        {
            _logger.LogDebug("Updating device {DeviceId}", device.Id);
            
            var updatedRecord = await _writeService.UpdateDeviceAsync(device.ToDto());

            _logger.LogDebug("Device {DeviceId} updated successfully", updatedRecord.Id);
            return updatedRecord.ToEntity();
        }
        catch (ArgumentException)
        {
            // Argument errors pass through without being logged.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update device {DeviceId}", device.Id);
            throw new Exception($"Device update failed: {ex.Message}", ex);
        }
    }
    
    public async Task<int> GetCount()
    {
        return await _devicesRepository.GetCount();
    }

    /// <summary>
    /// Paging and ordering values go to the repository unchanged. The defaults return the first 10
    /// devices ordered by Id ascending.
    /// </summary>
    public async Task<IEnumerable<DeviceModel>> GetVisibleDevices(int limit = 10, int offset = 0,
        string orderByField = "Id", OrderMode orderMode = OrderMode.ASC)
    {
        var dtoList = await _devicesRepository.GetDevices(limit, offset, orderByField, orderMode);

        // The projection is lazy and runs each time the result is enumerated.
        return dtoList.Select(record => record.ToEntity());
    }

    public async Task<DeviceModel?> GetDeviceBySerialNumber(int serialNumber)
    {
        var record = await _devicesRepository.GetDeviceBySerialNumber(serialNumber);

        // Returns null when no device has that serial number.
        return record?.ToEntity() ?? null;
    }

    /// <summary>
    /// Task results are deleted before the devices inside one transaction; a null or empty list
    /// throws, and a failure rolls both back and is rethrown.
    /// </summary>
    public async Task DeleteDevices(IEnumerable<Guid> devicesIds)
    {
        // The ids are materialized once, so both deletes receive the same list.
        var ids = devicesIds?.ToList();
        
        if (ids is not {Count: > 0})
            throw new ArgumentException("Devices Ids array must not be empty.", nameof(devicesIds));

        await _database.BeginTransactionAsync();
        
        try
        {
            await _taskResultRepository.DeleteTaskResultsByDevicesIds(ids);
            await _devicesRepository.DeleteDevices(ids);

            await _database.CommitTransactionAsync();
        }
        catch (Exception ex)
        {
            // The error is logged before the rollback, and the original exception is then
            // rethrown.
            _logger.LogError("Failed to delete devices: {Message} {InnerMessage}", ex.Message, ex.InnerException?.Message);
            await _database.RollbackTransactionAsync();
            throw;
        }
        
    }

    /// <summary>
    /// A non-empty Id means update; a null Id or Guid.Empty means create with a new Id.
    /// </summary>
    public Task<DeviceModel> SaveDevice(DeviceModel deviceModel)
    {
        if (deviceModel.Id is not null && deviceModel.Id != Guid.Empty)
            return UpdateDevice(deviceModel);

        return CreateNewDevice(deviceModel);
    }

    public async Task ResetStatistics(IEnumerable<Guid> devicesIds)
    {
        // ToList throws ArgumentNullException on a null sequence, and an empty one is rejected
        // below.
        var ids = devicesIds.ToList();
        if (ids.Count == 0) 
            throw new ArgumentException("Could not reset statistics for empty devices id array", nameof(devicesIds));
        
        await _devicesRepository.ResetDevicesStatistics(ids);
    }
    
    public async Task<IReadOnlyCollection<DeviceModel>> GetDevicesByIds(IEnumerable<Guid> ids)
    {
        // Only null is rejected; an empty sequence goes to the repository.
        if (ids is null) 
            throw new ArgumentNullException(nameof(ids));

        var devices = await _devicesRepository.GetDevicesByIds(ids);
        
        // Copied into an array so the caller receives a fixed, already mapped collection.
        return devices.Select(d => d.ToEntity()).ToArray();
    }
}
