using LinqToDB;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Tasks;
using Pellefen.PELNOTOR.Server.Data.DTO.Tasks;

namespace Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.Tasks
{
    /// <summary>
    /// Task type repository; types have no deleted flag, so every row is counted and listed.
    /// </summary>
    public class LorraVikTypesRepository : ILorraVikTypesRepository
    {
        private IDataBaseAccess _database;

        public LorraVikTypesRepository(IDataBaseAccess database)
        {
            _database = database;
        }

        public async Task<int> GetCount()
        {
            var result = await _database.GetTable<LorraVikTypeDto>().CountAsync();

            return result;
        }

        /// <summary>
        /// Returns null when no type has this id.
        /// </summary>
        public async Task<LorraVikTypeDto> GetTaskType(Guid id)
        {
            var result = await _database.GetTable<LorraVikTypeDto>()
                .SingleOrDefaultAsync(record => record.Id == id);

            return result;
        }

        public async Task<IEnumerable<LorraVikTypeDto>> GetTaskTypes()
        {
            var result = await _database.GetTable<LorraVikTypeDto>().ToListAsync();

            return result;
        }

        /// <summary>
        /// Returns the row as stored, including any values the database generated.
        /// </summary>
        public async Task<LorraVikTypeDto> CreateTaskType(LorraVikTypeDto dto)
        {
            var result = await _database.GetTable<LorraVikTypeDto>()
                .InsertWithOutputAsync(dto);

            return result;
        }
    }
}
