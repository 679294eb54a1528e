/*
 * Stores and retrieves file rows through the injected IDataBaseAccess table, using the same
 * pattern as the device repository. It counts rows, pages through them, deletes one or many by
 * Guid Id, reads one by Id, and inserts a row and returns it as stored. Deletes check the
 * affected-row count: zero raises an ArgumentException, and too many raises an integrity
 * exception.
 */
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Files;
using Pellefen.PELNOTOR.Server.Data.DTO.Files;

using LinqToDB;

namespace Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.Files
{
    public class FilesRepository : IFilesRepository
    {
        private IDataBaseAccess _database;

        public FilesRepository(IDataBaseAccess database)
        {
            _database = database;
        }
        
        /// <inheritdoc />
        public async Task<int> GetCount()
        {
            return await _database.GetTable<FileDto>().CountAsync();
        }

        /// <inheritdoc />
        public async Task<IEnumerable<FileDto>> GetFiles(int limit = 10, int offset = 0)
        {
            // With no OrderBy, the rows in a page follow whatever order the database returns.
            return await _database
                .GetTable<FileDto>()
                .Skip(offset)
                .Take(limit)
                .ToListAsync();
        }

        /// <inheritdoc />
        public async Task DeleteFile(Guid id)
        {
            var result = await _database.GetTable<FileDto>().DeleteAsync(record => record.Id == id);
            if (result == 0)
            {
                throw new ArgumentException("No records found");
            }

            if (result > 1)
            {
                throw new Exception("More than one raw is affected. Database integrity violation.");
            }
        }

		/// <inheritdoc />
        public async Task DeleteFiles(IEnumerable<Guid> fileIds)
        {
            var ids = fileIds.ToList();
            // An empty id list matches nothing and so ends in the "No records found" exception,
            // unlike DeleteDevices, which returns silently.
            var result = await _database.GetTable<FileDto>().Where(record => ids.Contains(record.Id)).DeleteAsync();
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
        public async Task<FileDto?> GetFileById(Guid id)
        {
            return await _database.GetTable<FileDto>().SingleOrDefaultAsync(record => record.Id == id);
        }

        /// <inheritdoc />
        public async Task<FileDto> SaveFile(FileDto dto)
        {
            // InsertWithOutputAsync returns the row as stored, so any values the database fills in
            // are present on the result.
            return await _database.GetTable<FileDto>().InsertWithOutputAsync(dto);
        }
    }
}
