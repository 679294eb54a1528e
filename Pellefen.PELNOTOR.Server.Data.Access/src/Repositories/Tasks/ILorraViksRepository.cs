/*
 * Contract for LorraVik records: paged or enabled-only listing, lookup by Id or device network
 * address, create, update, state changes for one, several or all, and deletes.
 */
using Pellefen.PELNOTOR.Server.Data.DTO.Tasks;

namespace Pellefen.PELNOTOR.Server.Data.Access.Repositories.Tasks;

public interface ILorraViksRepository
{
    Task<int> GetCount();
    Task<LorraVikDto?> GetTask(Guid id);
    Task<IEnumerable<LorraVikDto>> GetTasks(int limit = 10, int offset = 0);
    Task<IEnumerable<LorraVikDto>> GetEnabledTasks();
    /// <summary>
    /// Takes a device network address as its argument.
    /// </summary>
    Task<IEnumerable<LorraVikDto>> GetEnabledTasksByNetworkAddress (int networkAddress);
    Task<LorraVikDto> CreateTask(LorraVikDto dto);
    Task<LorraVikDto> UpdateTask(LorraVikDto dto);
    /// <summary>
    /// Only the single-record state change returns the resulting record.
    /// </summary>
    Task<LorraVikDto> ChangeState(Guid id, bool state);
    Task ChangeStateMultiply(Guid[] tasksId, bool state);
    Task ChangeStateAll(bool state);
    Task DeleteTask(Guid id);
    Task DeleteTasks(Guid[] id);
}
