/*
 * Runs the enabled tasks set up for one connected device and stores an outcome for each attempt.
 * ExecuteTasks fetches the enabled task models by network address and reads every stored result
 * for the device, newest first. LoadTasksImplementations turns the models into runnable
 * implementations through the task types provider, logging and dropping any it cannot build. A
 * task whose latest stored result is a success is skipped. The others run one at a time, and
 * SaveTaskResult records the outcome whether Execute returns or throws.
 */
#region

using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Data.Access.Types;
using Pellefen.PELNOTOR.Server.Models.Devices;
using Pellefen.PELNOTOR.Server.Models.Tasks;
using Pellefen.PELNOTOR.Services.LorraViks.Helpers;
using Pellefen.PELNOTOR.Services.LorraViks.Interfaces;

#endregion

namespace Pellefen.PELNOTOR.LorraVik.Executor;

public class LorraViksExecutor : ILorraViksExecutor
{
    private readonly ILogger<LorraViksExecutor> _logger;
    private readonly ILorraViksService _lorraViksService;
    private readonly ITaskTypesProvider _taskTypesProvider;
    /// <summary>
    /// Used both to read a device's earlier results and to store new ones.
    /// </summary>
    private readonly ILorraVikResultService _lorraVikResultService;

    public LorraViksExecutor(ILogger<LorraViksExecutor> logger, ILorraViksService lorraViksService,
        ITaskTypesProvider taskTypesProvider, ILorraVikResultService lorraVikResultService)
    {
        _logger = logger;
        _lorraViksService = lorraViksService;
        _taskTypesProvider = taskTypesProvider;
        _lorraVikResultService = lorraVikResultService;
    }

    /// <summary>
    /// Needs device.Model.NetworkAddress and device.Model.Id to hold values, since both are read
    /// through .Value. With no enabled tasks it returns without storing anything.
    /// </summary>
    public async Task ExecuteTasks(Server.Services.Devices.Models.ConnectedDevice device)
    {
        var enabledTasks =
            await _lorraViksService.GetEnabledTasksByNetworkAddress(device.Model.NetworkAddress.Value);

        // Materialized once because the list is searched inside the loop and also handed to
        // LoadTasksImplementations.
        var tasks = enabledTasks.ToList();

        if (tasks.Count == 0)
        {
            _logger.LogWarning("NA: {NetworkAddress} No enabled tasks for device...", device.Model.NetworkAddress);
            return;
        }
        
        // The total count is passed as the size argument with an offset of 0, so the query covers
        // all stored results for the device rather than one page. For example, 12 stored results
        // means all 12 are returned, sorted by StartTime descending.
        var numberOfPreviousResults = await _lorraVikResultService.GetCountByDeviceId(device.Model.Id.Value);
        var previousResults = await _lorraVikResultService.GetTaskResultsByDeviceId(device.Model.Id.Value, numberOfPreviousResults, 0, nameof(TaskResult.StartTime), OrderMode.DESC);

        var tasksResults = previousResults.ToList();
        
        // Tasks that fail to load are missing from this list, so no result is stored for them on
        // this run.
        var loadedTasks = LoadTasksImplementations(device.Model, tasks);

        foreach (var task in loadedTasks)
        {
            // First cannot miss here, because every loaded id was taken from a model in tasks.
            var taskModel = tasks.First(t => t.Id == task.id);
            // The list is ordered newest first, so FirstOrDefault picks the latest stored result
            // for this task.
            var previousTaskResult = tasksResults.FirstOrDefault(tr => tr.TaskModel.Id == taskModel.Id);
                
            // Only a successful latest result skips the task. If the history is a newer failure
            // followed by an older success, the latest is the failure and the task runs again.
            if (previousTaskResult != null && previousTaskResult.IsSuccess)
            {
                _logger.LogInformation("NA: {NetworkAddress} Task \"{TaskName}\" has already been completed. Skip it.", device.Model.NetworkAddress, taskModel.Name);
                continue;
            }

            _logger.LogInformation("NA: {NetworkAddress} Executing task \"{TaskName}\"...", device.Model.NetworkAddress, task.task.Name);
            // Taken before Execute and stored as StartTime, the field later used to order the
            // history.
            var startTime = DateTime.Now;
            try
            {
                var result = await task.task.Execute(device);
                var msgResult = $"NA: {device.Model.NetworkAddress} Task \"{task.task.Name}\" finished with success status: {result.Success}.";
                // A result with Success false is only logged as a warning. It is saved the same
                // way as a success, with its own message.
                if (result.Success)
                {
                    _logger.LogInformation(msgResult);
                }
                else
                {
                    _logger.LogWarning("{Message} | {Error}",msgResult,result.Message);
                }

                await SaveTaskResult(device.Model, taskModel, startTime, result.Message, result.Success);
            }
            catch (Exception ex)
            {
                // The inner exception's message, if there is one, is appended directly to the
                // outer message.
                _logger.LogError(
                    "NA: {NetworkAddress} Error executing task \"{TaskName}\": {Message}", device
                        .Model
                        .NetworkAddress,
                    task.task.Name,
                    ex.Message + ex.InnerException?.Message);
                // This also runs if SaveTaskResult inside the try throws, which then records a
                // failure for the task. If this save throws, the exception leaves ExecuteTasks and
                // the remaining tasks do not run.
                await SaveTaskResult(
                    device.Model,
                    taskModel,
                    startTime,
                    "Непредвиденная ошибка",
                    false);
            }
        }
    }

    /// <summary>
    /// Builds a TaskResult from the arguments and returns the record created by the result service.
    /// ExecuteTasks ignores the returned value.
    /// </summary>
    private async Task<Server.Models.Tasks.TaskResult> SaveTaskResult(DeviceModel deviceModel, TaskModel taskModel, DateTime startTime, string message, bool success)
    {
        var taskResult = new Server.Models.Tasks.TaskResult()
        {
            DeviceModel = deviceModel,
            StartTime = startTime,
            IsSuccess = success,
            Message = message,
            TaskModel = taskModel,
        };
        return await _lorraVikResultService.CreateTaskResult(taskResult);
    }

    /// <summary>
    /// Returns (task id, implementation) pairs in the same order as taskModels. Models that cannot
    /// be built are logged and left out.
    /// </summary>
    private List<(Guid id, ILorraVik<ICommonSettings> task)> LoadTasksImplementations(DeviceModel deviceModel,
        IEnumerable<TaskModel> taskModels)
    {
        var types = _taskTypesProvider.GetTaskTypes().ToList();
        var tasksImplementations = new List<(Guid id, ILorraVik<ICommonSettings> task)>();

        foreach (var taskModel in taskModels)
        {
            // SingleOrDefault throws if two provided types share a TypeId. This call is outside
            // the try, so that exception ends ExecuteTasks.
            var taskType = types.SingleOrDefault(t => t.TypeId == taskModel.TypeId);

            if (taskType == null)
            {
                _logger.LogError(
                    "NA: {NetworkAddress} Task type with id = {TypeId} is not supported! Task {TaskId} ({TaskName}) will not be completed",
                    deviceModel.NetworkAddress,
                    taskModel.TypeId, taskModel.Id, taskModel.Name);
                continue;
            }

            try
            {
                var task = _taskTypesProvider.GetTaskImplementationByModel(taskModel);
                if (task != null)
                    tasksImplementations.Add((taskModel.Id.Value, task));
                else
                    _logger.LogError(
                        "NA: {NetworkAddress} Task type with id = {TypeId} is supported, but it was not possible to create the implementation (null). Task {TaskId} ({TaskName}) will not be completed",
                        deviceModel.NetworkAddress,
                        taskModel.TypeId, taskModel.Id,
                        taskModel.Name);
            }
            catch (InvalidCastException)
            {
                _logger.LogError(
                    "NA: {NetworkAddress} Task type with id = {TypeId} is supported, but it was not possible to create the implementation (deserialize setting error). Task {TaskId} ({TaskName}) will not be completed",
                    deviceModel.NetworkAddress,
                    taskModel.TypeId, taskModel.Id,
                    taskModel.Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "NA: {NetworkAddress} Task type with id = {TypeId} is supported, but it was not possible to create the implementation ({Message}). Task {TaskId} ({TaskName}) will not be completed",
                    deviceModel.NetworkAddress,
                    taskModel.TypeId, ex.Message + ex.InnerException?.Message, taskModel.Id,
                    taskModel.Name);
            }
        }

        _logger.LogInformation("NA: {NetworkAddress} Loaded {LoadedCount} tasks implementations", deviceModel.NetworkAddress,
            tasksImplementations.Count);
        return tasksImplementations;
    }
}
