/*
 * Extension methods that copy the four record fields between the stored DTO and the in-memory
 * record, in both directions. The service uses them to move records between the repository and the
 * cache.
 */
using Pellefen.PELNOTOR.Server.Data.DTO.IpBlacklist;
using Pellefen.PELNOTOR.Server.Models.IpBlacklist;

namespace Pellefen.PELNOTOR.Server.Services.IpBlacklist.Helpers;

public static class IpBlacklistHelper
{
    public static BlacklistedIpRecord ToEntity(this BlacklistedIpRecordDto dto)
    {
        return new BlacklistedIpRecord
        {
            Id = dto.Id,
            Address = dto.Address,
            CreatedAt = dto.CreatedAt,
            FailureAttempts = dto.FailureAttempts
        };
    }

    public static BlacklistedIpRecordDto ToDto(this BlacklistedIpRecord entity)
    {
        return new BlacklistedIpRecordDto
        {
            Id = entity.Id!.Value,
            Address = entity.Address,
            CreatedAt = entity.CreatedAt,
            FailureAttempts = entity.FailureAttempts
        };
    }

    /// <summary>
    /// Uses the id given by the caller instead of the entity's own, so it also works when the
    /// entity's Id is null.
    /// </summary>
    public static BlacklistedIpRecordDto ToDto(this BlacklistedIpRecord entity, Guid id)
    {
        return new BlacklistedIpRecordDto
        {
            Id = id,
            Address = entity.Address,
            CreatedAt = entity.CreatedAt,
            FailureAttempts = entity.FailureAttempts
        };
    }
}
