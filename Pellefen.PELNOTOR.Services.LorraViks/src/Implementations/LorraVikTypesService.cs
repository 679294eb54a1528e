/*
 * Serves task type records by joining repository rows with the task implementations the provider
 * reports, and marks a type as detected when an implementation with the same type id exists. Reads
 * require the configured implementations directory to exist, and a single lookup also attaches the
 * implementation's settings view. Creation checks for a matching implementation before it stores
 * the record.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Tasks;
using Pellefen.PELNOTOR.Server.Models.Tasks;
using Pellefen.PELNOTOR.Services.LorraViks.Helpers;
using Pellefen.PELNOTOR.Services.LorraViks.Interfaces;
using System.Data;

namespace Pellefen.PELNOTOR.Services.LorraViks.Implementations;

public class LorraVikTypesService : ILorraVikTypesService
{
    private ILorraVikTypesRepository repository;
    private ITaskTypesProvider provider;

    /// <summary>
    /// Absolute implementations directory, fixed at construction; reads throw DataException when it
    /// is absent, though here it is only checked for existence and never read.
    /// </summary>
    private readonly string tasksPath;

    public LorraVikTypesService(
        ILorraVikTypesRepository taskTypesRepository,
        IConfiguration configuration,
        ITaskTypesProvider taskTypesProvider)
    {
        repository = taskTypesRepository;
        provider = taskTypesProvider;

        // A missing "AppSettings:TasksPath" setting falls back to the application base directory
        // itself, because an empty segment adds nothing to the combined path.
        tasksPath = Path.Combine(AppContext.BaseDirectory, configuration["AppSettings:TasksPath"] ?? string.Empty);
    }

    public async Task<int> GetCount()
    {
        return await repository.GetCount();
    }

    public async Task<TaskType> GetTaskType(Guid id)
    {
        if (id == Guid.Empty)
            throw new ArgumentException("Values with null GUIDs are not allowed.", nameof(id));

        if (!Path.Exists(tasksPath))
            throw new DataException("Task's implementations path does not exist");

        var taskDto = await repository.GetTaskType(id);

        if (taskDto is null)
            throw new ArgumentException($"Task type with id = {id} not found", nameof(id));

        var lorraViks = provider.GetTaskTypes();

        TaskType taskTypeModel = new()
        {
            Id = taskDto.Id,
            Name = taskDto.Name,
            IsDetected = false
        };

        // SingleOrDefault throws InvalidOperationException when more than one implementation
        // reports this type id, and gives null when none does.
        var lorraVikImplementation = lorraViks
            .SingleOrDefault(p => p.TypeId == id);

        // A stored type with no loaded implementation is still returned, with IsDetected false and
        // no settings view.
        if (lorraVikImplementation == null)
            return taskTypeModel;

        taskTypeModel.IsDetected = true;
        taskTypeModel.Settings = lorraVikImplementation.Settings.ToSettingsView();

        return taskTypeModel;
    }

    public async Task<IEnumerable<TaskType>> GetTaskTypes()
    {
        if (!Path.Exists(tasksPath))
            throw new DataException("Task's implementations path does not exist");

        var taskTypesDto = await repository.GetTaskTypes();

        var lorraViks = provider.GetTaskTypes();

        // Select is deferred, so the implementation lookup for each record runs when the caller
        // enumerates the result and runs again on each enumeration; settings are not filled in
        // here.
        return taskTypesDto.Select(record =>
        {
            TaskType taskType = new()
            {
                Id = record.Id,
                Name = record.Name
            };

            var lorraVikImplementation = lorraViks
                .SingleOrDefault(p => p.TypeId == taskType.Id);

            taskType.IsDetected = lorraVikImplementation != null;

            return taskType;
        });
    }

    /// <summary>
    /// Unlike GetTaskType, an empty id is not rejected up front; it fails only when no
    /// implementation reports that type id.
    /// </summary>
    public async Task<TaskType> CreateTaskType(Guid id, string name)
    {
        var taskTypeDto = new Server.Data.DTO.Tasks.LorraVikTypeDto()
        {
            Id = id,
            Name = name
        };

        // The implementation check comes before the record is written, so an unknown id leaves no
        // stored row behind.
        var tasks = provider.GetTaskTypes();
        var lorraVikImplementation = tasks.SingleOrDefault(p => p.TypeId == id);

        if (lorraVikImplementation == null)
            throw new ArgumentException($"Task with id = {id} not found", nameof(id));

        var lorraVikTypeDto = await repository.CreateTaskType(taskTypeDto);

        // Id and name come from the record the repository returns, not from the arguments.
        TaskType taskType = new()
        {
            Id = lorraVikTypeDto.Id,
            Name = lorraVikTypeDto.Name
        };

        taskType.IsDetected = true;

        return taskType;
    }
}
