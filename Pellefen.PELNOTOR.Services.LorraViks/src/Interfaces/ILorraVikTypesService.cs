/*
 * Declares counting, fetching and creating of task types, each identified by a Guid and a name.
 */
using Pellefen.PELNOTOR.Server.Models.Tasks;

namespace Pellefen.PELNOTOR.Services.LorraViks.Interfaces;

public interface ILorraVikTypesService
{
    Task<int> GetCount();
    Task<TaskType> GetTaskType(Guid id);
    Task<IEnumerable<TaskType>> GetTaskTypes();
    Task<TaskType> CreateTaskType(Guid id, string name);
}
