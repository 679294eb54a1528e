/*
 * Converts tasks between two forms: the stored DTO, which holds settings as JSON text and
 * addresses as an array, and TaskModel, which holds a parsed JsonDocument and a list.
 */
using System.Text.Json;
using Pellefen.PELNOTOR.Server.Data.DTO.Tasks;
using Pellefen.PELNOTOR.Server.Models.Tasks;

namespace Pellefen.PELNOTOR.Services.LorraViks.Helpers;

public static class LorraViksHelper
{
    /// <summary>
    /// Throws when the settings text is null or not valid JSON, because JsonDocument.Parse runs on
    /// it; null addresses stay null rather than becoming an empty list.
    /// </summary>
    public static TaskModel ToEntity(this LorraVikDto dto)
    {
        return new TaskModel()
        {
            Id = dto.Id,
            DevicesHandled = dto.DevicesHandled,
            IsEnabled = dto.IsEnabled,
            TargetNetworkAddresses = dto.TargetNetworkAddresses?.ToList(),
            Name = dto.Name,
            TypeId = dto.TypeId,
            Settings = JsonDocument.Parse(dto.Settings)
        };
    }

    /// <summary>
    /// Needs a model whose Id is set, since reading Value of a null Guid? throws
    /// InvalidOperationException; a model without settings gives null settings text.
    /// </summary>
    public static LorraVikDto ToDto(this TaskModel model)
    {
        return new LorraVikDto()
        {
            Id = model.Id!.Value,
            DevicesHandled = model.DevicesHandled,
            IsEnabled = model.IsEnabled,
            Name = model.Name,
            TargetNetworkAddresses = model.TargetNetworkAddresses?.ToArray(),
            TypeId = model.TypeId,
            Settings = model.Settings?.RootElement.ToString()!,
        };
    }

    /// <summary>
    /// Takes the id from the argument, so a model whose Id is not set can still be converted.
    /// </summary>
    public static LorraVikDto ToDto(this TaskModel model, Guid id)
    {
        return new LorraVikDto()
        {
            Id = id,
            DevicesHandled = model.DevicesHandled,
            IsEnabled = model.IsEnabled,
            Name = model.Name,
            TargetNetworkAddresses = model.TargetNetworkAddresses?.ToArray(),
            TypeId = model.TypeId,
            Settings = model.Settings?.RootElement.ToString()!,
        };
    }
}
