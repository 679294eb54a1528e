/*
 * Stores and queries IP addresses that have failure attempts recorded against them, through the
 * injected database access's table of BlacklistedIpRecordDto rows. A record counts as banned once
 * its FailureAttempts reaches a threshold the caller passes in, so the same table serves both the
 * plain blacklist and the banned subset. Each query and delete is built with LinqToDB, and
 * AddOrUpdate first tries an update by Id and inserts only when no row matched.
 */
using LinqToDB;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.IpBlacklist;
using Pellefen.PELNOTOR.Server.Data.DTO.IpBlacklist;

namespace Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.IpBlacklist
{
    public class BlacklistedIpRepository : IBlacklistedIpRepository
    {
        /// <summary>
        /// Injected in the constructor and used by every method to reach the table; the class holds
        /// no other state.
        /// </summary>
        private IDataBaseAccess _database;

        public BlacklistedIpRepository(IDataBaseAccess database)
        {
            _database = database;
        }

        public async Task<int> GetCount()
        {
            return await _database.GetTable<BlacklistedIpRecordDto>().CountAsync();
        }

        /// <summary>
        /// The threshold is inclusive: with attemptsCount 5, a record with 5 failures is counted
        /// and one with 4 is not.
        /// </summary>
        public async Task<int> GetBannedCount(int attemptsCount)
        {
            return await _database.GetTable<BlacklistedIpRecordDto>()
                .Where(p => p.FailureAttempts >= attemptsCount).CountAsync();
        }

        /// <summary>
        /// Returns the row as the database output it on insert, so values the database fills in
        /// appear in the result.
        /// </summary>
        public async Task<BlacklistedIpRecordDto> AddIpToBlacklist(BlacklistedIpRecordDto dto)
        {
            return await _database.GetTable<BlacklistedIpRecordDto>().InsertWithOutputAsync(dto);
        }

        /// <summary>
        /// Skips offset rows and then takes limit rows, so limit 10 with offset 20 yields the 21st
        /// to 30th rows in whatever order the database returns them.
        /// </summary>
        public async Task<IEnumerable<BlacklistedIpRecordDto>> GetBlacklistedIps(int limit = 10, int offset = 0)
        {
            return await _database.GetTable<BlacklistedIpRecordDto>()
                .Skip(offset)
                .Take(limit)
                .ToListAsync();
        }

        public async Task<IEnumerable<BlacklistedIpRecordDto>> GetBannedIps(int attemptsCount, int limit = 10, int offset = 0)
        {
            return await _database.GetTable<BlacklistedIpRecordDto>()
                .Where(r => r.FailureAttempts >= attemptsCount)
                .Skip(offset)
                .Take(limit)
                .ToListAsync();
        }

        /// <summary>
        /// Yields null when no record has this address; SingleOrDefault throws if more than one
        /// does.
        /// </summary>
        public async Task<BlacklistedIpRecordDto> GetBlacklistedIp(string address)
        {
            return await _database.GetTable<BlacklistedIpRecordDto>()
                .SingleOrDefaultAsync(record => record.Address == address);
        }

        public async Task<BlacklistedIpRecordDto> GetBlacklistedIp(Guid id)
        {
            return await _database.GetTable<BlacklistedIpRecordDto>()
                .SingleOrDefaultAsync(record => record.Id == id);
        }

        /// <summary>
        /// An update matching zero rows means the Id is new, so the record is inserted instead; a
        /// match of more than one row throws, and that exception comes after the update statement
        /// has run.
        /// </summary>
        public async Task AddOrUpdate(BlacklistedIpRecordDto dto)
        {
            var count = await _database.GetTable<BlacklistedIpRecordDto>()
                .Where(record => record.Id == dto.Id)
                .Set(record => record.Address, dto.Address)
                .Set(record => record.CreatedAt, dto.CreatedAt)
                .Set(record => record.FailureAttempts, dto.FailureAttempts)
                .UpdateAsync();

            if (count > 1)
            {
                throw new Exception("More than one raw is affected. Database integrity violation.");
            }
            else if (count == 0)
            {
                await _database.GetTable<BlacklistedIpRecordDto>().InsertWithOutputAsync(dto);
            }
        }

        public async Task DeleteBlacklistedRecord(Guid id)
        {
            var count = await _database.GetTable<BlacklistedIpRecordDto>()
                .Where(record => record.Id == id).DeleteAsync();

            // Zero deleted rows means the Id was unknown and is reported as an argument error;
            // more than one means the Id was not unique.
            if (count == 0)
            {
                throw new ArgumentException("No records found");
            }
            else if (count > 1)
            {
                throw new Exception("More than one raw is affected. Database integrity violation.");
            }
        }

        public async Task DeleteAllRecords()
        {
            // Removes every row, with no filter and no count check.
            await _database.GetTable<BlacklistedIpRecordDto>().DeleteAsync();
        }

        public async Task<IEnumerable<BlacklistedIpRecordDto>> GetAllBlacklistedIps()
        {
            return await _database.GetTable<BlacklistedIpRecordDto>().ToListAsync();
        }
    }
}
