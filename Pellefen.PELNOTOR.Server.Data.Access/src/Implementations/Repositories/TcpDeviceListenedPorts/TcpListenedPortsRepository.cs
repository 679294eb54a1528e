/*
 * Stores and looks up TcpDeviceListenedPortsDto records by id or by port number through the shared
 * database access. Listing pages with skip and take and no sort. Deletion checks the affected-row
 * count, so a missing id or more than one matching row ends in an exception.
 */
using LinqToDB;
using Pellefen.PELNOTOR.Server.Data.Access.Infrastructure;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.TcpListenedPortsRepository;
using Pellefen.PELNOTOR.Server.Data.DTO;
using Pellefen.PELNOTOR.Server.Data.DTO.TcpDeviceListenedPorts;

namespace Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.TcpDeviceListenedPorts;

public class TcpListenedPortsRepository : ITcpListenedPortsRepository
{
    public TcpListenedPortsRepository( IDataBaseAccess dataBase ) => _dataBase = dataBase;

    private IDataBaseAccess _dataBase;

    public async Task<int> GetPortsCount() => await _dataBase.GetTable<TcpDeviceListenedPortsDto>().CountAsync();

    /// <summary>
    /// With no OrderBy before Skip and Take, which records land on a page depends on the row order
    /// the database returns.
    /// </summary>
    public async Task<IEnumerable<TcpDeviceListenedPortsDto>> GetTcpListenedPorts( int limit = 10, int offset = 0 ) =>
        await _dataBase.GetTable<TcpDeviceListenedPortsDto>()
            .Skip(offset)
            .Take(limit)
            .ToListAsync();

    public async Task<TcpDeviceListenedPortsDto> GetTcpListenedPort( Guid id ) =>
        await _dataBase.GetTable<TcpDeviceListenedPortsDto>().SingleOrDefaultAsync(record => record.Id == id);

    /// <summary>
    /// Returns null when no record uses the port and throws when more than one does.
    /// </summary>
    public async Task<TcpDeviceListenedPortsDto> GetTcpListenedPortByPort( int port ) =>
        await _dataBase.GetTable<TcpDeviceListenedPortsDto>()
            .SingleOrDefaultAsync(record => record.Port == port);

    public async Task<TcpDeviceListenedPortsDto>
        CreateListenedPortAsync( TcpDeviceListenedPortsDto dto ) =>
        await _dataBase.GetTable<TcpDeviceListenedPortsDto>().InsertWithOutputAsync(dto);

    public async Task DeleteTcpListenedPort( Guid id )
    {
        var count = await _dataBase.GetTable<TcpDeviceListenedPortsDto>()
            .Where(record => record.Id == id)
            .DeleteAsync();

        // Zero deleted rows means the id was absent; more than one means the id matched several
        // rows, since the filter is on id alone. Either way the deletion has already run.
        if( count == 0 ) throw new ArgumentException( $"Record with id={id} does not exists.", nameof(id) );

        if( count > 1 ) throw new Exception( "More than one raw is affected. Database integrity violation." );
    }

    /// <summary>
    /// AnyAsync tests for the port in the database without loading the record.
    /// </summary>
    public async Task<bool> ExistsAsync( int port ) =>
        await _dataBase.GetTable<TcpDeviceListenedPortsDto>().AnyAsync(p => p.Port == port);
}
