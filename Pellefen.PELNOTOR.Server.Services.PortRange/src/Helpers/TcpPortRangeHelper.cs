/*
 * Converts port ranges between the storage DTO and the domain model by copying Id, StartPort and
 * EndPort.
 */
using Pellefen.PELNOTOR.Server.Data.DTO.ClientPortRanges;
using Pellefen.PELNOTOR.Server.Models.ClientPortsRanges;

namespace Pellefen.PELNOTOR.Server.Services.PortRange.Helpers;

public static class TcpPortRangeHelper
{
    public static TcpPortRange ToEntity(this TcpPortRangeDto dto) => new()
    {
        Id = dto.Id,
        StartPort = dto.StartPort,
        EndPort = dto.EndPort
    };

    /// <summary>
    /// Reads Id.Value, so the entity must already have an Id.
    /// </summary>
    public static TcpPortRangeDto ToDto(this TcpPortRange entity) => new()
    {
        Id = entity.Id.Value,
        StartPort = entity.StartPort,
        EndPort = entity.EndPort
    };

    /// <summary>
    /// Takes the Id from the argument, ignoring entity.Id.
    /// </summary>
    public static TcpPortRangeDto ToDto(this TcpPortRange entity, Guid id) => new()
    {
        Id = id,
        StartPort = entity.StartPort,
        EndPort = entity.EndPort
    };
}
