/*
 * Reads and writes device rows through the table and connection exposed by the injected
 * IDataBaseAccess. Most methods use linq2db query builders on the DeviceDto table, while
 * port-keyed traffic and last-seen updates and the free-port lookup run raw SQL on the connection.
 * Rows are addressed either by Guid Id or by ClientPort. Write methods check the affected-row
 * count: zero raises an ArgumentException, and more rows than expected raises a database integrity
 * exception. No state is kept between calls beyond the injected database access.
 */
using LinqToDB;
using Pellefen.PELNOTOR.Server.Data.Access;
using Pellefen.PELNOTOR.Server.Data.Access.Helpers;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Devices;
using Pellefen.PELNOTOR.Server.Data.Access.Types;
using Pellefen.PELNOTOR.Server.Data.DTO.Devices;

namespace Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.Devices
{
    public class DevicesRepository : IDevicesRepository
    {
        /// <summary>
        /// The only dependency. GetTable supplies the query-builder paths, and GetConnection
        /// supplies the raw-SQL paths (AddTrafficAsync, UpdateLastSeenAsync and
        /// FindFirstFreeClientPortInRangeAsync).
        /// </summary>
        private IDataBaseAccess _database;

        public DevicesRepository(IDataBaseAccess database)
        {
            _database = database;
        }

        /// <inheritdoc />
        public async Task<int> GetCount()
        {
            return await _database.GetTable<DeviceDto>().CountAsync();
        }

        /// <inheritdoc />
        public async Task<DeviceDto?> GetDeviceBySerialNumber(int serialNumber)
        {
            // SingleOrDefaultAsync yields null when no row has this serial number and throws if
            // more than one does.
            return await _database.GetTable<DeviceDto>()
                .SingleOrDefaultAsync(record => record.SerialNumber == serialNumber);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<DeviceDto>> GetDevices(int limit = 10, int offset = 0, string orderByField = "Id", OrderMode orderMode = OrderMode.ASC)
        {
            // Ordering is applied before Skip and Take, so each page is a slice of the ordered
            // set; with limit 10 and offset 20, the rows at positions 21 to 30 come back.
            return await _database.GetTable<DeviceDto>()
                .OrderByMode(orderByField, orderMode)
                .Skip(offset)
                .Take(limit)
                .ToListAsync();
        }

        /// <inheritdoc />
        public async Task<IReadOnlyCollection<DeviceDto>> GetDevicesByIds(IEnumerable<Guid> ids)
        {
            // Duplicates are dropped before the IN query, and a null or empty input returns an
            // empty array without touching the database.
            var idArray = ids?.Distinct().ToArray();
            if (idArray == null || idArray.Length == 0)
            {
                return Array.Empty<DeviceDto>();
            }

            return await _database.GetTable<DeviceDto>()
                .Where(d => idArray.Contains(d.Id))
                .ToListAsync();
        }

        /// <inheritdoc />
        public async Task DeleteDevices(IEnumerable<Guid> devicesIds)
        {
            var ids = devicesIds?.ToList();
            // A null or empty list deletes no device row.
            if (ids == null || ids.Count == 0)
            {
                return;
            }

            var result = await _database.GetTable<DeviceDto>()
                .Where(record => ids.Contains(record.Id))
                .DeleteAsync();

            // Zero affected rows means none of the ids existed. Ids are not deduplicated, so the
            // upper bound uses the raw count; for example, [a, a] allows up to 2 deleted rows.
            if (result == 0)
            {
                throw new ArgumentException("No records found");
            }

            if (result > ids.Count)
            {
                throw new API.Exceptions.DataBaseException("More than id count raws is affected. Database integrity violation.");
            }
        }

        /// <inheritdoc />
        public async Task<DeviceDto?> GetDevice(Guid id)
        {
            return await _database.GetTable<DeviceDto>().SingleOrDefaultAsync(record => record.Id == id);
        }

        /// <inheritdoc />
        public async Task<DeviceDto> CreateDevice(DeviceDto dto)
        {
            return await _database.GetTable<DeviceDto>().InsertWithOutputAsync(dto);
        }


        /// <inheritdoc />
        public async Task<DeviceDto> UpdateDevice(DeviceDto dto)
        {
            // Id serves only as the filter and is not among the eleven columns set, so the key
            // never changes; any column not listed keeps its stored value.
            var result = await _database.GetTable<DeviceDto>()
                .Where(record => record.Id == dto.Id)
                .Set(record => record.SerialNumber, dto.SerialNumber)
                .Set(record => record.NetworkAddress, dto.NetworkAddress)
                .Set(record => record.Operator, dto.Operator)
                .Set(record => record.Iccid, dto.Iccid)
                .Set(record => record.TotalSessions, dto.TotalSessions)
                .Set(record => record.SignalLevel, dto.SignalLevel)
                .Set(record => record.LastSessionDate, dto.LastSessionDate)
                .Set(record => record.LastSeenDate, dto.LastSeenDate)
                .Set(record => record.TrafficBytes, dto.TrafficBytes)
                .Set(record => record.SoftwareVersion, dto.SoftwareVersion)
                .Set(record => record.ClientPort, dto.ClientPort)
                .UpdateAsync();

            if (result == 0)
            {
                throw new ArgumentException($"Record with id={dto.Id} does not exists.", nameof(dto.Id));
            }

            if (result > 1)
            {
                throw new Exception("More than one raw is affected. Database integrity violation.");
            }

            // The input dto is returned as given rather than re-read from the table.
            return dto;
        }

        /// <inheritdoc />
        public async Task ResetDevicesStatistics(IEnumerable<Guid> devicesId)
        {
            // Unlike DeleteDevices, an empty list is rejected here rather than ignored.
            var ids = devicesId.ToList();

            if (ids.Count == 0)
            {
                throw new ArgumentException("Devices ids is empty.", nameof(devicesId));
            }

            // Counters go to 0 and both dates to null; the casts give Set a typed null and a long
            // literal that matches TrafficBytes.
            var result = await _database.GetTable<DeviceDto>()
                .Where(d => ids.Contains(d.Id))
                .Set(d => d.TotalSessions, 0)
                .Set(d => d.LastSessionDate, (DateTime?)null)
                .Set(d => d.LastSeenDate, (DateTime?)null)
                .Set(d => d.TrafficBytes, 0L)
                .UpdateAsync();

            if (result == 0)
            {
                throw new ArgumentException("No records found");
            }

            if (result > ids.Count)
            {
                throw new API.Exceptions.DataBaseException("More than id count raws is affected. Database integrity violation.");
            }
        }

        /// <inheritdoc />
        public async Task UpdateDeviceClientPortAsync(Guid deviceId, int? clientPort)
        {
            // Passing a null clientPort clears the device's port.
            var result = await _database.GetTable<DeviceDto>()
                .Where(d => d.Id == deviceId)
                .Set(d => d.ClientPort, clientPort)
                .UpdateAsync();

            if (result == 0)
            {
                throw new ArgumentException($"Device with id {deviceId} not found");
            }

            if (result > 1)
            {
                throw new API.Exceptions.DataBaseException(
                    "More than one row is affected. Database integrity violation.");
            }
        }

        /// <inheritdoc />
        public async Task<Int64> GetTrafficAsync(int port)
        {
            // Returns 0 when no device uses the port, because that is long's default, and throws
            // if several devices share the port.
            return await _database.GetTable<DeviceDto>()
                .Where(d => d.ClientPort == port)
                .Select(d => d.TrafficBytes)
                .SingleOrDefaultAsync();
        }

        /// <inheritdoc />
        public async Task AddTrafficAsync(int port, long trafficDelta)
        {
            // The addition happens inside one UPDATE, and COALESCE turns a null counter into 0
            // first; for example, null plus 500 stores 500.
            var cmd = @"
        UPDATE devices
        SET traffic_bytes = COALESCE(traffic_bytes, 0) + @delta
        WHERE client_port = @port
    ";

            var affected = await _database.GetConnection()
                .ExecuteAsync(cmd, new
                {
                    delta = trafficDelta,
                    port = port
                });

            // Only the zero case is checked, and every row with this port receives the delta.
            if (affected == 0)
                throw new ArgumentException($"Device with port {port} not found");
        }

        /// <inheritdoc />
        public async Task<int?> FindFirstFreeClientPortInRangeAsync(int startPort, int endPort)
        {
            // Both bounds go to the database function. The query runs synchronously and
            // Task.FromResult wraps its result, and FirstOrDefault on int? yields null when no row
            // comes back.
            return await Task.FromResult(_database.GetConnection().Query<int?>(
                    "SELECT find_first_free_client_port_in_range(@start_port, @end_port)",
                    new
                    {
                        start_port = startPort,
                        end_port = endPort
                    })
                .FirstOrDefault());
        }


        /// <inheritdoc />
        public async Task UpdateLastSeenAsync(int port, DateTime lastSeen)
        {
            var cmd = @"
        UPDATE devices
        SET last_seen_date = @lastSeen
        WHERE client_port = @port
    ";

            var affected = await _database.GetConnection()
                .ExecuteAsync(cmd, new
                {
                    lastSeen = lastSeen,
                    port = port
                });

            if (affected == 0)
                throw new ArgumentException($"Device with port {port} not found");
        }

        /// <inheritdoc />
        public async Task<DateTime?> GetLastSeenAsync(int port)
        {
            // Null comes back both when no device has the port and when that device's last-seen
            // date is null.
            return await _database.GetTable<DeviceDto>()
                .Where(d => d.ClientPort == port)
                .Select(d => d.LastSeenDate)
                .SingleOrDefaultAsync();
        }
    }
}
