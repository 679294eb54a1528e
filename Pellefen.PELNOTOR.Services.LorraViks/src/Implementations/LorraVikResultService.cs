/*
 * Wraps the task-result repository, turning its DTO records into TaskResult models and back. Count
 * queries pass straight through, while single and paged reads map each DTO's Device and Task
 * through ToEntity. Paged reads first translate a client sort key into the repository's dotted
 * field path via orderMap. Creation assigns the new Id here, writes the DTO, then copies the Id
 * back onto the caller's model.
 */
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Tasks;
using Pellefen.PELNOTOR.Server.Data.Access.Types;
using Pellefen.PELNOTOR.Server.Data.DTO.Tasks;
using Pellefen.PELNOTOR.Server.Models.Devices;
using Pellefen.PELNOTOR.Server.Models.Tasks;
using Pellefen.PELNOTOR.Server.Services.Devices.Helpers;
using Pellefen.PELNOTOR.Services.LorraViks.Helpers;
using Pellefen.PELNOTOR.Services.LorraViks.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Pellefen.PELNOTOR.Services.LorraViks.Implementations;

public class LorraVikResultService : ILorraVikResultService
{
    private ILorraVikResultRepository _taskResultRepository;

    /// <summary>
    /// Maps lowercase client sort keys to the dotted field paths handed to the repository; keys not
    /// found here are passed on as given.
    /// </summary>
    private Dictionary<string, string> orderMap;

    public LorraVikResultService( ILorraVikResultRepository taskResultRepository )
    {
        _taskResultRepository = taskResultRepository;

        // Keys are lowercased at construction and lookups lowercase the input, so matching ignores
        // case: "TASKNAME" and "taskName" both become "Task.Name".
        orderMap = new()
        {
            { "TaskName".ToLower(), "Task.Name" },
            { "DeviceNetworkAddress".ToLower(), "Device.NetworkAddress" }
        };
    }

    public async Task<int> GetCount()
    {
        return await _taskResultRepository.GetCount();
    }

    public async Task<int> GetCountByTaskId( Guid taskId )
    {
        return await _taskResultRepository.GetCountByTaskId( taskId );
    }

    public async Task<int> GetCountByDeviceId( Guid deviceId )
    {
        return await _taskResultRepository.GetCountByDeviceId( deviceId );
    }

    public async Task<TaskResult> GetTaskResult( Guid id )
    {
        var taskResultDto = await _taskResultRepository.GetTaskResult( id );

        // A missing record surfaces as an ArgumentException naming id, so callers never receive
        // null from this method.
        if ( taskResultDto == null )
        { 
            throw new ArgumentException( "Task result record not found", nameof(id) );
        }

        return new TaskResult()
        {
            Id = taskResultDto.Id,
            DeviceModel = taskResultDto.Device.ToEntity(),
            TaskModel = taskResultDto.Task.ToEntity(),
            IsSuccess = taskResultDto.IsSuccess,
            StartTime = taskResultDto.StartTime,
            Message = taskResultDto.Message
        };
    }

    public async Task<IEnumerable<TaskResult>> GetTaskResultsByTaskId( 
        Guid taskId, 
        int limit = 10, 
        int offset = 0, 
        string orderByField = "StartTime", 
        OrderMode orderMode = default )
    {
        // The default "StartTime" has no entry, so it reaches the repository unchanged; only
        // "taskname" and "devicenetworkaddress", in any case, are rewritten.
        if (orderMap.TryGetValue(orderByField.ToLower(), out string? fieldName))
        { 
            orderByField = fieldName;
        }

        // Select is deferred, so the ToEntity mapping runs each time the returned sequence is
        // enumerated, not when this method's task completes.
        return (await _taskResultRepository.GetTaskResultsByTaskId(taskId, limit, offset, orderByField, orderMode))
            .Select( resultDto =>
            new TaskResult()
            {
                Id = resultDto.Id,
                DeviceModel = resultDto.Device.ToEntity(),
                TaskModel = resultDto.Task.ToEntity(),
                IsSuccess = resultDto.IsSuccess,
                StartTime = resultDto.StartTime,
                Message = resultDto.Message
            }
        );
    }

    public async Task<IEnumerable<TaskResult>> GetTaskResultsByDeviceId( 
        Guid deviceId, 
        int limit = 10, 
        int offset = 0, 
        string orderByField = "StartTime", 
        OrderMode orderMode = default )
    {
        // Same sort-key translation as GetTaskResultsByTaskId, so both queries accept the same
        // client field names.
        if ( orderMap.TryGetValue( orderByField.ToLower(), out string? fieldName ) )
        {
            orderByField = fieldName;
        }

        return (await _taskResultRepository.GetTaskResultsByDeviceId(deviceId, limit, offset, orderByField, orderMode))
            .Select( resultDto =>
            new TaskResult()
            {
                Id = resultDto.Id,
                DeviceModel = resultDto.Device.ToEntity(),
                TaskModel = resultDto.Task.ToEntity(),
                IsSuccess = resultDto.IsSuccess,
                StartTime = resultDto.StartTime,
                Message = resultDto.Message
            }
        );
    }

    public async Task<TaskResult> CreateTaskResult( TaskResult model )
    {
        // The Id is generated here rather than by the repository; both DeviceModel.Id and
        // TaskModel.Id must be set, since .Value on a null Guid? throws InvalidOperationException.
        var dto = new LorraVikResultDto()
        {
            Id = Guid.NewGuid(),
            DeviceId = model.DeviceModel.Id!.Value,
            TaskId = model.TaskModel.Id!.Value,
            IsSuccess = model.IsSuccess,
            StartTime = model.StartTime,
            Message = model.Message
        };

        await _taskResultRepository.CreateTaskResult(dto);

        // The caller's model is updated in place and returned, so it carries the generated Id
        // afterwards.
        model.Id = dto.Id;

        return model;
    }
}
