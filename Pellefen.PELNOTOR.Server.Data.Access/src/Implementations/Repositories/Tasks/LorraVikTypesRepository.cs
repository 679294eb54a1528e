/*
 * Reads and creates LorraVikTypeDto records through the injected database access, offering no
 * update or delete and no paging on the list query.
 */
using LinqToDB;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Tasks;
using Pellefen.PELNOTOR.Server.Data.DTO.Tasks;

namespace Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.Tasks
{
    public class LorraVikTypesRepository : ILorraVikTypesRepository
    {
        private IDataBaseAccess _database;

        public LorraVikTypesRepository(IDataBaseAccess database)
        {
            _database = database;
        }

        public async Task<int> GetCount()
        {
            return await _database.GetTable<LorraVikTypeDto>().CountAsync();
        }

        /// <summary>
        /// Yields null for an unknown id; SingleOrDefault throws if the id matches more than one
        /// row.
        /// </summary>
        public async Task<LorraVikTypeDto> GetTaskType(Guid id)
        {
            return await _database.GetTable<LorraVikTypeDto>()
                .SingleOrDefaultAsync(record => record.Id == id);
        }

        public async Task<IEnumerable<LorraVikTypeDto>> GetTaskTypes()
        {
            return await _database.GetTable<LorraVikTypeDto>().ToListAsync();
        }

        /// <summary>
        /// Returns the row as the database output it on insert, including any values it filled in.
        /// </summary>
        public async Task<LorraVikTypeDto> CreateTaskType(LorraVikTypeDto dto)
        {
            return await _database.GetTable<LorraVikTypeDto>()
                .InsertWithOutputAsync(dto);
        }
    }
}
