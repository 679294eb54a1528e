/*
 * Manages the stored list of device listening ports through a repository, converting between
 * repository records and TcpListenedPort entities with TcpListenedPortWrapper. Creation checks the
 * port range and rejects a port that is already stored, then writes a new record with a fresh
 * Guid.
 */
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.TcpListenedPortsRepository;
using Pellefen.PELNOTOR.Server.Models.TcpServers;
using Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers;
using Pellefen.PELNOTOR.Server.Services.TcpServers.TcpDevicePorts.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.TcpDevicePorts.Implementations;

public class TcpDeviceListenedPortsService : ITcpListenedPortsService
{
    private ITcpListenedPortsRepository _tcpListenedPortsRepository;

    public TcpDeviceListenedPortsService(ITcpListenedPortsRepository tcpRepository)
    {
        _tcpListenedPortsRepository = tcpRepository;
    }

    public async Task<int> GetListenedPortsCount()
    {
        return await _tcpListenedPortsRepository.GetPortsCount();
    }

    public async Task<IEnumerable<TcpListenedPort>> GetTcpListenedPorts(int limit = 10, int offset = 0)
    {
        var records = await _tcpListenedPortsRepository.GetTcpListenedPorts(limit, offset);
        // Select is lazy, so each record is converted only when the caller enumerates the result.
        return records.Select(record => TcpListenedPortWrapper.ToEntity(record));
    }

    public async Task<TcpListenedPort> CreateTcpListenedPorts(int port, string name)
    {
        // Accepts 0 to 65535 inclusive; for example 65536 throws ArgumentOutOfRangeException while
        // 0 passes.
        if (port < 0 || port > 65535)
            throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 0 and 65535");
        // A port already stored raises ArgumentException before any record is written.
        if ((await _tcpListenedPortsRepository.GetTcpListenedPortByPort(port)) is not null)
            throw new ArgumentException($"Port {port} is already existed", nameof(port));

        var listenedPort = new TcpListenedPort() { Id = Guid.NewGuid(), Port= port, Name = name };
        await _tcpListenedPortsRepository.CreateListenedPortAsync(TcpListenedPortWrapper.ToDto(listenedPort));
        return listenedPort;
    }

    public async Task DeleteTcpListenedPorts(Guid id)
    {
        await _tcpListenedPortsRepository.DeleteTcpListenedPort(id);
    }
}
