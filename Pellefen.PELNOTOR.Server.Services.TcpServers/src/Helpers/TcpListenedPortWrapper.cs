/*
 * Extension methods that copy Id, Port and Name between TcpDeviceListenedPortsDto and the
 * TcpListenedPort model, in either direction. Each call builds a new object and leaves its source
 * unchanged.
 */
using Pellefen.PELNOTOR.Server.Data.DTO.TcpDeviceListenedPorts;
using Pellefen.PELNOTOR.Server.Models.TcpServers;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers
{
    /// <summary>
    /// Provides extension methods for converting between TCP listened port entities and data transfer objects.
    /// Simplifies mapping between domain models and DTOs for consistent data handling across the application.
    /// </summary>
    public static class TcpListenedPortWrapper
    {
        /// <summary>
        /// Converts a TcpDeviceListenedPortsDto to a TcpListenedPort entity.
        /// Used when persisting TCP port information to the database.
        /// </summary>
        /// <param name="dto">The DTO to convert.</param>
        /// <returns>A TcpListenedPort entity containing the TCP port data.</returns>
        public static TcpListenedPort ToEntity(this TcpDeviceListenedPortsDto dto)
        {
            // Id, Port and Name are taken from the DTO as they are, with no validation or
            // defaults.
            return new TcpListenedPort
            {
                Id = dto.Id,
                Port = dto.Port,
                Name = dto.Name,
            };
        }

        /// <summary>
        /// Converts a TcpListenedPort entity to a TcpDeviceListenedPortsDto.
        /// Used when preparing entity data for transfer between service layers.
        /// </summary>
        /// <param name="entity">The entity to convert.</param>
        /// <returns>A TcpDeviceListenedPortsDto containing the TCP port data.</returns>
        public static TcpDeviceListenedPortsDto ToDto(this TcpListenedPort entity)
        {
            // The identifier is copied from the entity's Id through its Value member, and Port and
            // Name are copied unchanged.
            return new TcpDeviceListenedPortsDto
            {
                Id = entity.Id.Value,
                Port = entity.Port,
                Name = entity.Name,
            };
        }

        /// <summary>
        /// Converts a TcpListenedPort entity to a TcpDeviceListenedPortsDto with a specific ID.
        /// Allows creating DTOs with different IDs than the entity's own ID.
        /// </summary>
        /// <param name="entity">The entity to convert.</param>
        /// <param name="id">The ID to assign to the DTO.</param>
        /// <returns>A TcpDeviceListenedPortsDto containing the TCP port data.</returns>
        public static TcpDeviceListenedPortsDto ToDto(this TcpListenedPort entity, Guid id)
        {
            // The id argument replaces the entity's identifier, so the entity's own Id is never
            // read here. Port and Name are copied as in the other overload.
            return new TcpDeviceListenedPortsDto
            {
                Id = id,
                Port = entity.Port,
                Name = entity.Name,
            };
        }
    }
}
