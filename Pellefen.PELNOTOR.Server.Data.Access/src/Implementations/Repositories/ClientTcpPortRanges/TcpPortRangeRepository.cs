/*
 * Keeps TCP port ranges in the table from the injected IDataBaseAccess; each row has an Id, a
 * StartPort and an EndPort. Queries are built with LinqToDB and run when awaited, and listings
 * sort by StartPort. Update and delete check how many rows they affected: zero raises
 * ArgumentException and more than one raises DataBaseException. AddAsync inserts without checking
 * for overlap; HasIntersectionAsync does that check separately.
 */
using LinqToDB;
using Pellefen.PELNOTOR.Server.API.Exceptions;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.ClientTcpPortRanges;
using Pellefen.PELNOTOR.Server.Data.DTO.ClientPortRanges;

namespace Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.ClientTcpPortRanges;

public class TcpPortRangeRepository(IDataBaseAccess db) : ITcpPortRangeRepository
{
    private IDataBaseAccess _dataBase = db;

    public async Task<List<TcpPortRangeDto>> GetAllAsync()
    {
        var ranges = _dataBase.GetTable<TcpPortRangeDto>().OrderBy(r => r.StartPort);
        return await ranges.ToListAsync();
    }

    public async Task<int> GetRangesCountAsync()
    {
        var ranges = _dataBase.GetTable<TcpPortRangeDto>();
        return await ranges.CountAsync();
    }
    
    public async Task<TcpPortRangeDto?> FindByPortAsync(int port)
    {
        var ranges = _dataBase.GetTable<TcpPortRangeDto>();
        // Both bounds are inclusive, so range 1000–2000 matches port 1000 and port 2000. If stored
        // rows overlap, FirstOrDefault picks one of them with no ordering.
        return await ranges
            .Where(r => r.StartPort <= port && port <= r.EndPort)
            .FirstOrDefaultAsync();
    }
    
    public async Task UpdateRangeAsync(TcpPortRangeDto dto)
    {
        var count = await _dataBase
            .GetTable<TcpPortRangeDto>()
            .Where(r => r.Id == dto.Id)
            .Set(r => r.StartPort, dto.StartPort)
            .Set(r => r.EndPort, dto.EndPort)
            .UpdateAsync();

        switch (count)
        {
            case 0:
                throw new ArgumentException($"Range with id={dto.Id} not found");
            case > 1:
                throw new DataBaseException("More than one row affected. DB integrity violation");
        }
    }
    
    public async Task DeleteRangeAsync(Guid id)
    {
        var count = await _dataBase
            .GetTable<TcpPortRangeDto>()
            .Where(r => r.Id == id)
            .DeleteAsync();

        switch (count)
        {
            case 0:
                throw new ArgumentException($"Range with id={id} not found");
            case > 1:
                throw new DataBaseException("More than one row affected. DB integrity violation");
        }
    }

    public async Task<int> GetRangesCount()
    {
        var ranges = _dataBase.GetTable<TcpPortRangeDto>();
        return await ranges.CountAsync();
    }

    public async Task AddAsync(TcpPortRangeDto dto)
    {
        await _dataBase.GetTable<TcpPortRangeDto>().InsertWithOutputAsync(dto);
    }

    public async Task<bool> HasIntersectionAsync(int startPort, int endPort, Guid? excludeId = null)
    {
        // Inclusive ranges overlap when each starts no later than the other ends. A stored 100–200
        // and a new 200–300 give 100 ≤ 300 and 200 ≥ 200, so they intersect.
        var ranges = _dataBase
            .GetTable<TcpPortRangeDto>()
            .Where(r => r.StartPort <= endPort && r.EndPort >= startPort);
        
        if (excludeId.HasValue)
        {
            // Passing a range's own Id on update stops it from matching itself.
            ranges = ranges.Where(r => r.Id != excludeId.Value);
        }

        return await ranges.AnyAsync();
    }

    public async Task<List<TcpPortRangeDto>> GetVisiblePortsRangesAsync(int limit, int offset)
    {
        // Sorting before Skip and Take keeps pages stable: limit 10 with offset 20 returns the
        // 21st to 30th ranges.
        var ranges = _dataBase
            .GetTable<TcpPortRangeDto>()
            .OrderBy(r => r.StartPort)
            .Skip(offset)
            .Take(limit);
        
        return await ranges.ToListAsync();
    }
}
