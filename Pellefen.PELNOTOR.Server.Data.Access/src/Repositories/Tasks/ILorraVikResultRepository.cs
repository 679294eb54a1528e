/*
 * Contract for LorraVik result records, which can be counted, listed and deleted by task or by
 * device. Both listing methods share paging and sort defaults: ten per page, sorted on StartTime
 * with OrderMode.ASC.
 */
using Pellefen.PELNOTOR.Server.Data.DTO.Tasks;
using Pellefen.PELNOTOR.Server.Data.Access.Types;

namespace Pellefen.PELNOTOR.Server.Data.Access.Repositories.Tasks;

public interface ILorraVikResultRepository
{
    Task<int> GetCount();
    Task<int> GetCountByTaskId(Guid taskId);
    Task<int> GetCountByDeviceId(Guid deviceId);
    Task<LorraVikResultDto?> GetTaskResult(Guid id);
    /// <summary>
    /// orderByField is a property name string, and nameof keeps the StartTime default in step with
    /// renames.
    /// </summary>
    Task<IEnumerable<LorraVikResultDto>> GetTaskResultsByTaskId(
        Guid taskId,
        int limit = 10,
        int offset = 0,
        string orderByField = nameof(LorraVikResultDto.StartTime), 
        OrderMode orderMode = OrderMode.ASC);
    Task<IEnumerable<LorraVikResultDto>> GetTaskResultsByDeviceId(
        Guid deviceId,
        int limit = 10,
        int offset = 0,
        string orderByField = nameof(LorraVikResultDto.StartTime), 
        OrderMode orderMode = OrderMode.ASC);
    Task<LorraVikResultDto> CreateTaskResult(LorraVikResultDto dto);
    Task DeleteTaskResult(Guid id);
    Task DeleteTaskResultsByDevicesIds(IEnumerable<Guid> devicesIds);
}
