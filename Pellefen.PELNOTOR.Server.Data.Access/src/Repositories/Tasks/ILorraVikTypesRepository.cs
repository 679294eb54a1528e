/*
 * Contract for LorraVik type records: count, lookup by Id, full listing and creation.
 */
using Pellefen.PELNOTOR.Server.Data.DTO.Tasks;

namespace Pellefen.PELNOTOR.Server.Data.Access.Repositories.Tasks;

public interface ILorraVikTypesRepository
{
    Task<int> GetCount();
    Task<LorraVikTypeDto?> GetTaskType(Guid id);
    Task<IEnumerable<LorraVikTypeDto>> GetTaskTypes();
    Task<LorraVikTypeDto> CreateTaskType(LorraVikTypeDto dto);
}
