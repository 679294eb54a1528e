/*
 * Manages LorraVikDto records through the injected database access using soft deletion: DeleteTask
 * and DeleteTasks only set IsDeleted, and the count, paged list and enabled queries leave such
 * rows out. GetTask, UpdateTask and the state changes do not check IsDeleted, so they still reach
 * soft-deleted rows. UpdateTask and ChangeState check the affected-row count, throwing
 * ArgumentException for no match and a general Exception for several, and ChangeState then
 * re-reads the row so the caller gets its stored values.
 */
using LinqToDB;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Tasks;
using Pellefen.PELNOTOR.Server.Data.DTO.Tasks;

namespace Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.Tasks
{
    public class LorraViksRepository : ILorraViksRepository
    {
        private IDataBaseAccess _database;

        public LorraViksRepository(IDataBaseAccess database)
        {
            _database = database;
        }

        public async Task<int> GetCount()
        {
            return await _database.GetTable<LorraVikDto>()
                .Where(record => !record.IsDeleted)
                .CountAsync();
        }

        public async Task<LorraVikDto> GetTask(Guid id)
        {
            return await _database.GetTable<LorraVikDto>()
                .SingleOrDefaultAsync(record => record.Id == id);
        }

        /// <summary>
        /// Deleted rows are dropped before paging, so offset and limit count only tasks that are
        /// not soft-deleted.
        /// </summary>
        public async Task<IEnumerable<LorraVikDto>> GetTasks(int limit = 10, int offset = 0)
        {
            return await _database.GetTable<LorraVikDto>()
                .Where(record => !record.IsDeleted)
                .Skip(offset)
                .Take(limit)
                .ToListAsync();
        }

        public async Task<IEnumerable<LorraVikDto>> GetEnabledTasks()
        {
            return await _database.GetTable<LorraVikDto>()
                .Where(record => record.IsEnabled && !record.IsDeleted)
                .ToListAsync();
        }

        /// <summary>
        /// Loads every enabled, non-deleted task and filters in memory, keeping those whose
        /// TargetNetworkAddresses contains the given address.
        /// </summary>
        public async Task<IEnumerable<LorraVikDto>> GetEnabledTasksByNetworkAddress(int networkAddress)
        {
            var tasks = await GetEnabledTasks();

            return tasks.Where(t => t.TargetNetworkAddresses.Contains(networkAddress));
        }

        public async Task<LorraVikDto> CreateTask(LorraVikDto dto)
        {
            return await _database.GetTable<LorraVikDto>()
                .InsertWithOutputAsync(dto);
        }

        /// <summary>
        /// Only the five listed columns are written, so IsEnabled, IsDeleted and any other columns
        /// keep their stored values; the input dto is returned as given rather than re-read from
        /// the table.
        /// </summary>
        public async Task<LorraVikDto> UpdateTask(LorraVikDto dto)
        {
            var count = await _database.GetTable<LorraVikDto>()
                .Where(record => record.Id == dto.Id)
                .Set(record => record.Name, dto.Name)
                .Set(record => record.DevicesHandled, dto.DevicesHandled)
                .Set(record => record.TargetNetworkAddresses, dto.TargetNetworkAddresses)
                .Set(record => record.Settings, dto.Settings)
                .Set(record => record.TypeId, dto.TypeId)
                .UpdateAsync();

            if (count == 0)
            {
                throw new ArgumentException("No records found");
            }
            else if (count > 1)
            {
                throw new Exception("More than one raw is affected. Database integrity violation.");
            }

            return dto;
        }

        public async Task<LorraVikDto> ChangeState(Guid id, bool state)
        {
            var count = await _database.GetTable<LorraVikDto>()
                .Where(record => record.Id == id)
                .Set(record => record.IsEnabled, state)
                .UpdateAsync();

            if (count == 0)
            {
                throw new ArgumentException("No records found");
            }
            else if (count > 1)
            {
                throw new Exception("More than one raw is affected. Database integrity violation.");
            }

            // Re-reads after the update so the returned record carries the new IsEnabled together
            // with the row's other stored columns.
            return await GetTask(id);
        }

        /// <summary>
        /// Only a total miss throws: three ids of which two exist update two rows and return
        /// normally.
        /// </summary>
        public async Task ChangeStateMultiply(Guid[] tasksId, bool state)
        {
            var count = await _database.GetTable<LorraVikDto>()
                .Where(record => tasksId.Contains(record.Id))
                .Set(record => record.IsEnabled, state)
                .UpdateAsync();

            if (count == 0)
            {
                throw new ArgumentException("No records found");
            }
        }

        /// <summary>
        /// With no filter, every row, soft-deleted ones included, gets the new state.
        /// </summary>
        public async Task ChangeStateAll(bool state)
        {
            await _database.GetTable<LorraVikDto>()
                .Set(record => record.IsEnabled, state)
                .UpdateAsync();
        }

        /// <summary>
        /// The affected-row count is not checked, so an unknown id changes nothing and raises no
        /// error.
        /// </summary>
        public async Task DeleteTask(Guid id)
        {
            await _database.GetTable<LorraVikDto>()
                .Where(record => record.Id == id)
                .Set(record => record.IsDeleted, true)
                .UpdateAsync();
        }

        /// <summary>
        /// Marks each matching id as deleted in one statement; ids with no row are skipped without
        /// an error.
        /// </summary>
        public async Task DeleteTasks(Guid[] id)
        {
            await _database.GetTable<LorraVikDto>()
                .Where(record => id.Contains(record.Id))
                .Set(record => record.IsDeleted, true)
                .UpdateAsync();
        }
    }
}
