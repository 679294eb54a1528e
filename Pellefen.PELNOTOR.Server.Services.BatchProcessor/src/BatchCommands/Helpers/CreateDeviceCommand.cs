/*
 * Creates a device inside one ReadCommitted transaction and hands the created record, or the
 * failure, to the base class's result so a caller awaiting GetResultAsync receives it.
 * ExecuteAsync resolves the database, repository, port-range service and logger from a fresh
 * scope. It then rejects a duplicate serial number, assigns a client port, inserts the device and
 * commits. Port allocation walks the ranges in the order returned and takes a PostgreSQL
 * transaction-level advisory lock on each range before searching it. Concurrent creations that
 * search the same range therefore wait for each other until commit or rollback.
 */
using System.Data;
using LinqToDB;
using LinqToDB.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Data.Access;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;
using Pellefen.PELNOTOR.Server.Data.DTO.Devices;
using Pellefen.PELNOTOR.Server.Services.PortRange.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands.Helpers;

public class CreateDeviceCommand : BatchCommandWithResult<DeviceDto>
{
    public required DeviceDto Device { get; init; }

    public override async Task ExecuteAsync(IServiceScopeFactory scopeFactory, CancellationToken ct)
    {
        using var scope = scopeFactory.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDataBaseAccess>();
        var devicesRepository = scope.ServiceProvider.GetRequiredService<IDevicesRepository>();
        var portRangeService = scope.ServiceProvider.GetRequiredService<ITcpPortRangeService>();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<CreateDeviceCommand>>();

        // The transaction must be open before any lock is taken, because pg_advisory_xact_lock is
        // released only when this transaction commits or rolls back.
        await database.BeginTransactionAsync(IsolationLevel.ReadCommitted);

        try
        {
            // ======================
            // 1️⃣ Проверяем, что устройства с таким serial ещё нет
            // ======================
            var existingDevice = await devicesRepository.GetDeviceBySerialNumber(Device.SerialNumber);
            // A duplicate serial goes to the catch block, so the transaction is rolled back and
            // the ArgumentException reaches the waiter.
            if (existingDevice != null)
                throw new ArgumentException($"Device with serial {Device.SerialNumber} already exists");

            // ======================
            // 2️⃣ Выделяем свободный порт для клиента
            // ======================
            int clientPort = await AllocateClientPortAsync(portRangeService, devicesRepository, database, ct);
            // This writes into the caller's DTO, so that object keeps the allocated port even if
            // the insert below fails.
            Device.ClientPort = clientPort;

            // ======================
            // 3️⃣ Создаём устройство
            // ======================
            var createdDevice = await devicesRepository.CreateDevice(Device);

            await database.CommitTransactionAsync();

            // The result is set only after commit, so a waiter never receives a device that could
            // still be rolled back.
            SetResult(createdDevice);
        }
        catch (Exception ex)
        {
            // A rollback that fails as well, as on a lost connection, is only logged, so the
            // waiter still gets the original failure.
            try
            {
                await database.RollbackTransactionAsync();
            }
            catch (Exception rollbackEx)
            {
                logger.LogError(rollbackEx, "Failed to roll back the creation of device {Serial}", Device.SerialNumber);
            }
            logger.LogError(ex, "Failed to create device {Serial}", Device.SerialNumber);

            SetException(ex);
        }
    }

    private async Task<int> AllocateClientPortAsync(
        ITcpPortRangeService portRangeService,
        IDevicesRepository devicesRepository,
        IDataBaseAccess database,
        CancellationToken ct)
    {
        var ranges = await portRangeService.GetAllRangesSortedAsync();

        // Locks on ranges already searched stay held until the transaction ends; a full range
        // falls through to the next, and if every range is full the method throws.
        foreach (var range in ranges)
        {
            // A range without an Id aborts the whole allocation rather than skipping that range.
            if (range.Id == null) throw new InvalidOperationException("Range Id must not be null");
            // блокировка для параллельных устройств
            await TakeAdvisoryLockAsync(database, range.Id.Value, ct);
            
            var port = await devicesRepository.FindFirstFreeClientPortInRangeAsync(range.StartPort, range.EndPort);
            if (port != null)
                return port.Value;
        }

        throw new InvalidOperationException($"No free ports available for device {Device.SerialNumber}");
    }

    private async Task TakeAdvisoryLockAsync(IDataBaseAccess database, Guid rangeId, CancellationToken ct)
    {
        var conn = database.GetConnection();

        // конвертируем Guid в два int
        var bytes = rangeId.ToByteArray();
        // The key pair comes from the first eight bytes of the Guid's byte array, so two ranges
        // whose Ids share those bytes share one lock.
        var key1 = BitConverter.ToInt32(bytes, 0);
        var key2 = BitConverter.ToInt32(bytes, 4);

        // This call waits until no other transaction holds the same key pair.
        await conn.ExecuteAsync(
            "SELECT pg_advisory_xact_lock(@k1, @k2);",
            new DataParameter("k1", key1, DataType.Int32),
            new DataParameter("k2", key2, DataType.Int32)
        );
    }
}
