/*
 * Manages TCP port ranges on top of a repository of DTOs, converting results to domain entities
 * with the helper's ToEntity. Reads go straight to the repository. Create, update and delete each
 * run inside a transaction on the shared database access, committing after the repository call
 * and, on any exception, rolling back and rethrowing. Create and update reject a start above the
 * end before opening the transaction, and refuse ranges that the repository reports as
 * intersecting.
 */
using Pellefen.PELNOTOR.Server.Data.Access;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.ClientTcpPortRanges;
using Pellefen.PELNOTOR.Server.Data.DTO.ClientPortRanges;
using Pellefen.PELNOTOR.Server.Models.ClientPortsRanges;
using Pellefen.PELNOTOR.Server.Services.PortRange.Helpers;
using Pellefen.PELNOTOR.Server.Services.PortRange.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.PortRange.Implementation;

public class TcpPortRangeService : ITcpPortRangeService
{
    private readonly ITcpPortRangeRepository _tcpPortRepository;
    private readonly IDataBaseAccess _dataBaseAccess;

    public TcpPortRangeService(ITcpPortRangeRepository repository, IDataBaseAccess dataBaseAccess)
    {
        _tcpPortRepository = repository;
        _dataBaseAccess = dataBaseAccess;
    }

    /// <summary>
    /// No sorting happens here: the order is whatever GetAllAsync returns, and
    /// GetNextRangeAfterAsync relies on that order.
    /// </summary>
    public async Task<List<TcpPortRange>> GetAllRangesSortedAsync()
    {
        var ranges = await _tcpPortRepository.GetAllAsync();

        return ranges.Select(r => r.ToEntity()).ToList();
    }

    public async Task<TcpPortRange?> FindRangeContainingPortAsync(int port)
    {
        var range = await _tcpPortRepository.FindByPortAsync(port);

        return range?.ToEntity();
    }

    /// <summary>
    /// Takes the first range in list order that starts above current.EndPort. With an ascending
    /// list, current 1000–1999 among 500–999, 2000–2999 and 3000–3999 gives 2000–2999; when nothing
    /// follows, the result is null.
    /// </summary>
    public async Task<TcpPortRange?> GetNextRangeAfterAsync(TcpPortRange current)
    {
        var ranges = await GetAllRangesSortedAsync();

        return ranges.FirstOrDefault(r => r.StartPort > current.EndPort);
    }

    public async Task<TcpPortRange> CreateRangeAsync(TcpPortRange range)
    {
        // Equal bounds pass, so a single-port range is allowed; this check runs before any
        // transaction opens.
        if (range.StartPort > range.EndPort)
        {
            throw new ArgumentException("StartPort cannot be greater than EndPort");
        }

        await _dataBaseAccess.BeginTransactionAsync();

        try
        {
            // The overlap check and the insert share one transaction, so both commit or roll back
            // together.
            bool hasIntersection = await _tcpPortRepository
                .HasIntersectionAsync(range.StartPort, range.EndPort);

            if (hasIntersection)
            {
                throw new InvalidOperationException("Port range intersects with existing range");
            }

            // A fresh Guid is always assigned; any Id on the incoming range is ignored.
            var dto = new TcpPortRangeDto
            {
                Id = Guid.NewGuid(),
                StartPort = range.StartPort,
                EndPort = range.EndPort
            };

            await _tcpPortRepository.AddAsync(dto);
            await _dataBaseAccess.CommitTransactionAsync();

            return dto.ToEntity();
        }
        catch
        {
            // The intersection exception also lands here, so that failure rolls back before
            // rethrowing.
            await _dataBaseAccess.RollbackTransactionAsync();
            throw;
        }
    }

    public async Task UpdateRangeAsync(TcpPortRange range)
    {
        if (range.StartPort > range.EndPort)
        {
            throw new ArgumentException("StartPort cannot be greater than EndPort");
        }

        await _dataBaseAccess.BeginTransactionAsync();

        try
        {
            bool hasIntersection = await _tcpPortRepository.HasIntersectionAsync(
                range.StartPort, range.EndPort, range.Id);

            if (hasIntersection)
            {
                throw new InvalidOperationException("Port range intersects with existing range");
            }

            var existingRange = new TcpPortRangeDto
            {
                Id = range.Id ?? Guid.NewGuid(),
                StartPort = range.StartPort,
                EndPort = range.EndPort
            };

            await _tcpPortRepository.UpdateRangeAsync(existingRange);
            await _dataBaseAccess.CommitTransactionAsync();
        }
        catch
        {
            await _dataBaseAccess.RollbackTransactionAsync();
            throw;
        }
    }

    public async Task DeleteRangeAsync(Guid id)
    {
        await _dataBaseAccess.BeginTransactionAsync();

        try
        {
            await _tcpPortRepository.DeleteRangeAsync(id);
            await _dataBaseAccess.CommitTransactionAsync();
        }
        catch
        {
            await _dataBaseAccess.RollbackTransactionAsync();
            throw;
        }
    }

    public async Task<IEnumerable<TcpPortRange>> GetVisibleRangesAsync(int limit = 10, int offset = 0){
        var result = await _tcpPortRepository.GetVisiblePortsRangesAsync( limit, offset);
        
        // The projection is lazy: ToEntity runs again on each enumeration of the returned
        // sequence.
        return result.Select(@record => @record.ToEntity());
    }

    public async Task<int> GetRangesCountAsync()
    {
        return await _tcpPortRepository.GetRangesCountAsync();
    }
}
