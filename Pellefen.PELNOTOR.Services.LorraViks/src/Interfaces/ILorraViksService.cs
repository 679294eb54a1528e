/*
 * Declares task management: counting, paged and filtered reads, creation, update, enabling or
 * disabling one, several or all tasks, and deletion.
 */
using Pellefen.PELNOTOR.Server.Models.Tasks;

namespace Pellefen.PELNOTOR.Services.LorraViks.Interfaces;

public interface ILorraViksService
{
    Task<int> GetCount();
    Task<TaskModel> GetTask(Guid id);
    Task<IEnumerable<TaskModel>> GetTasks(int limit = 10, int offset = 0);

    Task<IEnumerable<TaskModel>> GetEnabledTasks();

    /// <summary>
    /// Matches tasks whose target network addresses include the given network address.
    /// </summary>
    Task<IEnumerable<TaskModel>> GetEnabledTasksByNetworkAddress(int networkAddress);

    Task<TaskModel> CreateTask(TaskModel model);
    Task<TaskModel> UpdateTask(TaskModel model);
    Task<TaskModel> ChangeState(Guid id, bool state);

    /// <summary>
    /// Applies the same enabled state to every listed task id; ChangeStateAll does the same for all
    /// tasks.
    /// </summary>
    Task ChangeStateMultiply(Guid[] tasksId, bool state);
    Task ChangeStateAll(bool state);
    Task DeleteTask(Guid id);
    Task DeleteTasks(Guid[] id);
}
