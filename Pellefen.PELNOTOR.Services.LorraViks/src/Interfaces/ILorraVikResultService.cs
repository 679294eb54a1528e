/*
 * Declares counting, fetching and creating of task results, with paged lookups by task or by
 * device.
 */
using Pellefen.PELNOTOR.Server.Data.Access.Types;
using Pellefen.PELNOTOR.Server.Models.Tasks;

namespace Pellefen.PELNOTOR.Services.LorraViks.Interfaces;

public interface ILorraVikResultService
{
    Task<int> GetCount();
    Task<int> GetCountByTaskId(Guid taskId);
    Task<int> GetCountByDeviceId(Guid deviceId);

    Task<TaskResult> GetTaskResult(Guid id);
    /// <summary>
    /// With the defaults this returns the first 10 results ordered by StartTime descending, newest
    /// first; orderByField is passed as a property name string.
    /// </summary>
    Task<IEnumerable<TaskResult>> GetTaskResultsByTaskId(Guid taskId,
        int limit = 10,
        int offset = 0,
        string orderByField = nameof(TaskResult.StartTime),
        OrderMode orderMode = OrderMode.DESC);

    Task<IEnumerable<TaskResult>> GetTaskResultsByDeviceId(Guid deviceId,
        int limit = 10,
        int offset = 0,
        string orderByField = nameof(TaskResult.StartTime),
        OrderMode orderMode = OrderMode.DESC);

    Task<TaskResult> CreateTaskResult(TaskResult model);
}
