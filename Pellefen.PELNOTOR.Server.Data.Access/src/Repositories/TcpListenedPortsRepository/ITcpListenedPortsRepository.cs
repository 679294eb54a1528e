using Pellefen.PELNOTOR.Server.Data.DTO.TcpDeviceListenedPorts;

namespace Pellefen.PELNOTOR.Server.Data.Access.Repositories.TcpListenedPortsRepository;

/// <summary>
/// Each record is a listened TCP port, found either by Guid id or by port number. ExistsAsync
/// checks a port number without loading the record, and paging defaults to the first 10 records.
/// </summary>
public interface ITcpListenedPortsRepository
{
    /// <summary>
    /// Asynchronously gets all open ports count
    /// </summary>
    /// <returns>Open ports count</returns>
    Task<int> GetPortsCount();
    /// <summary>
    /// Asynchronously gets all open ports using pagination
    /// </summary>
    /// <param name="limit">Records limit</param>
    /// <param name="offset">Records skip</param>
    /// <returns>Open ports dtos</returns>
    Task<IEnumerable<TcpDeviceListenedPortsDto>> GetTcpListenedPorts(int limit = 10, int offset = 0);
    /// <summary>
    /// Asynchronously gets dto of open port by id
    /// </summary>
    /// <param name="id">Record id</param>
    /// <returns>Port dto</returns>
    Task<TcpDeviceListenedPortsDto?> GetTcpListenedPort(Guid id);
    /// <summary>
    /// Asynchronously gets open port by port number
    /// </summary>
    /// <param name="port">Port number</param>
    /// <returns>Open port dto</returns>
    Task<TcpDeviceListenedPortsDto?> GetTcpListenedPortByPort(int port);
    /// <summary>
    /// Asynchronously saves open port to database
    /// </summary>
    /// <param name="dto">Port dto</param>
    /// <returns>New database state of record</returns>
    Task<TcpDeviceListenedPortsDto> CreateListenedPortAsync(TcpDeviceListenedPortsDto dto);
    /// <summary>
    /// Asynchronously removes open port from database
    /// </summary>
    /// <param name="id">Id of open port</param>
    Task DeleteTcpListenedPort(Guid id);
    /// <summary>
    /// Asynchronously checks if <see cref="TcpDeviceListenedPortsDto"/>
    /// with specified port number exists
    /// </summary>
    /// <param name="port">Port number</param>
    /// <returns>True if exists, otherwise false</returns>
    Task<bool> ExistsAsync(int port);
}
