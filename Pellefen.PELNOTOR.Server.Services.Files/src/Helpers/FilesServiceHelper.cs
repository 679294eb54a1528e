/*
 * Extension methods that copy Id, Name, Type and CreateAt between the TaskFile model and FileDto.
 * Hash is copied in neither direction, so callers set it on the DTO themselves.
 */
using Pellefen.PELNOTOR.Server.Data.DTO.Files;
using Pellefen.PELNOTOR.Server.Models.Files;

namespace Pellefen.PELNOTOR.Server.Services.Files.Helpers;

public static class FilesServiceHelper
{
    /// <summary>
    /// Reads Id through .Value, so the model must already carry an Id.
    /// </summary>
    public static FileDto ToDto(this TaskFile model)
    {
        return new FileDto()
        {
            Id = model.Id!.Value,
            Name = model.Name,
            Type = model.Type,
            CreateAt = model.CreateAt
        };
    }

    /// <summary>
    /// Suits a new model whose Id is still unset; the caller supplies the Guid to use.
    /// </summary>
    public static FileDto ToDto(this TaskFile model, Guid id)
    {
        return new FileDto()
        {
            Id = id,
            Name = model.Name,
            Type = model.Type,
            CreateAt = model.CreateAt
        };
    }

    public static TaskFile ToEntity(this FileDto dto)
    {
        return new TaskFile()
        {
            Id = dto.Id,
            CreateAt = dto.CreateAt,
            Name = dto.Name,
            Type = dto.Type
        };
    }
}
