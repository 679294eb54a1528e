/*
 * Counts, reads, inserts and deletes LorraVikResultDto rows through the shared IDataBaseAccess
 * table. Counts and listings filter by task id or device id. Paged listings sort by a named field
 * and mode through OrderByMode, then skip and take, and load the related task and device with each
 * row. Single lookups also load both relations.
 */
using LinqToDB;
using Pellefen.PELNOTOR.Server.Data.Access.Helpers;
using Pellefen.PELNOTOR.Server.Data.Access.Infrastructure;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Tasks;
using Pellefen.PELNOTOR.Server.Data.Access.Types;
using Pellefen.PELNOTOR.Server.Data.DTO.Devices;
using Pellefen.PELNOTOR.Server.Data.DTO.Tasks;

namespace Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.Tasks;

public class LorraVikResultRepository : ILorraVikResultRepository
{
    public LorraVikResultRepository( IDataBaseAccess database ) => _database = database;

    private IDataBaseAccess _database;

    public async Task<int> GetCount() => await _database.GetTable<LorraVikResultDto>().CountAsync();

    public async Task<int> GetCountByTaskId( Guid taskId ) =>
        await _database.GetTable<LorraVikResultDto>().Where(record => record.TaskId == taskId).CountAsync();

    public async Task<int> GetCountByDeviceId( Guid deviceId ) => await _database.GetTable<LorraVikResultDto>()
        .Where(record => record.DeviceId == deviceId)
        .CountAsync();

    /// <summary>
    /// SingleOrDefaultAsync returns null when no row has this id and throws if more than one does;
    /// the task and device are fetched with the row.
    /// </summary>
    public async Task<LorraVikResultDto> GetTaskResult( Guid id ) =>
        await _database.GetTable<LorraVikResultDto>()
            .LoadWith(record => record.Task)
            .LoadWith(record => record.Device)
            .SingleOrDefaultAsync(record => record.Id == id);

    /// <summary>
    /// Sorting comes before Skip and Take, so pages are cut from the sorted rows; with the
    /// defaults, offset 20 returns the 21st to 30th results by ascending StartTime.
    /// </summary>
    public async Task<IEnumerable<LorraVikResultDto>> GetTaskResultsByTaskId( Guid taskId, int limit = 10,
        int offset = 0,
        string orderByField = nameof(LorraVikResultDto.StartTime),
        OrderMode orderMode = OrderMode.ASC ) =>
        await _database.GetTable<LorraVikResultDto>().Where(record => record.TaskId == taskId)
            .OrderByMode(orderByField, orderMode)
            .Skip(offset)
            .Take(limit)
            .LoadWith(record => record.Device)
            .LoadWith(record => record.Task)
            .ToListAsync();

    public async Task<IEnumerable<LorraVikResultDto>> GetTaskResultsByDeviceId( Guid deviceId, int limit = 10,
        int offset = 0,
        string orderByField = nameof(LorraVikResultDto.StartTime),
        OrderMode orderMode = OrderMode.ASC ) =>
        await _database.GetTable<LorraVikResultDto>().Where(record => record.DeviceId == deviceId)
            .OrderByMode(orderByField, orderMode)
            .Skip(offset)
            .Take(limit)
            .LoadWith(record => record.Device)
            .LoadWith(record => record.Task)
            .ToListAsync();

    /// <summary>
    /// InsertWithOutputAsync returns the row as the database stored it, including any values the
    /// database filled in.
    /// </summary>
    public async Task<LorraVikResultDto> CreateTaskResult( LorraVikResultDto dto ) =>
        await _database.GetTable<LorraVikResultDto>().InsertWithOutputAsync(dto);

    /// <summary>
    /// An id that matches no row raises no error, because the affected count is discarded.
    /// </summary>
    public async Task DeleteTaskResult( Guid id ) =>
        await _database.GetTable<LorraVikResultDto>().Where(record => record.Id == id).DeleteAsync();

    /// <summary>
    /// Contains over the id collection becomes a membership test in the SQL, so the results of all
    /// listed devices are removed in one statement.
    /// </summary>
    public async Task DeleteTaskResultsByDevicesIds( IEnumerable<Guid> devicesIds ) =>
        await _database.GetTable<LorraVikResultDto>()
            .Where(record => devicesIds.Contains(record.DeviceId))
            .DeleteAsync();
}
