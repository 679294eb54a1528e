/*
 * Manages task definitions on top of the task repository, mapping DTOs to TaskModel entities.
 * Single-task, enabled-task and create results also get Settings parsed from the stored JSON text
 * into a JsonDocument. Create and update both run ValidateTask first, which gathers name, type and
 * type-specific settings errors into one CustomValidationException. The task type lookup goes
 * through ILorraVikTypesService, while settings validation uses the implementation that
 * ITaskTypesProvider returns for the model. State changes and deletions are passed to the
 * repository unchanged.
 */
using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Exceptions;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Tasks;
using Pellefen.PELNOTOR.Server.Data.DTO.Tasks;
using Pellefen.PELNOTOR.Server.Models.Tasks;
using Pellefen.PELNOTOR.Services.LorraViks.Helpers;
using Pellefen.PELNOTOR.Services.LorraViks.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Pellefen.PELNOTOR.Server.Common.Validation;

namespace Pellefen.PELNOTOR.Services.LorraViks.Implementations;

public class LorraViksService : ILorraViksService
{
    private ILorraViksRepository _tasksRepository;
    private ILorraVikTypesService _lorraVikTypesService;
    private ITaskTypesProvider _taskTypesProvider;

    public LorraViksService
        (ILorraViksRepository tasksRepository, ILorraVikTypesService taskTypesService, ITaskTypesProvider taskTypesProvider)
    { 
        _tasksRepository = tasksRepository;
        _lorraVikTypesService = taskTypesService;
        _taskTypesProvider = taskTypesProvider;
    }

    public async Task<int> GetCount()
    {
        return await _tasksRepository.GetCount();
    }

    public async Task<TaskModel> GetTask(Guid id)
    {
        // A missing record becomes an ArgumentException here; JsonDocument.Parse then throws a
        // JsonException if the stored Settings text is not valid JSON.
        var task = (await _tasksRepository.GetTask(id)) ?? throw new ArgumentException("Record not found", nameof(id));
        var result =  task.ToEntity();
        result.Settings = JsonDocument.Parse(task.Settings);
        return result;
    }

    public async Task<IEnumerable<TaskModel>> GetTasks(int limit = 10, int offset = 0)
    {
        return (await _tasksRepository.GetTasks(limit, offset))
            .Select(record => record.ToEntity());
    }

    public async Task<IEnumerable<TaskModel>> GetEnabledTasks()
    {
        // The projection is deferred, so each Settings string is parsed when the result is
        // enumerated, and parse failures surface at that point rather than when this task
        // completes.
        return (await _tasksRepository.GetEnabledTasks())
            .Select(record =>
            {
                var result = record.ToEntity();
                result.Settings = JsonDocument.Parse(record.Settings);
                return result;
            }
            );
    }

    public async Task<IEnumerable<TaskModel>> GetEnabledTasksByNetworkAddress(int networkAddress)
    {
        return (await _tasksRepository.GetEnabledTasksByNetworkAddress(networkAddress))
            .Select(record =>
            {
                var result = record.ToEntity();
                result.Settings = JsonDocument.Parse(record.Settings);
                return result;
            }
            );
    }

    public async Task<TaskModel> CreateTask(TaskModel model)
    {
        // The DTO is built with a fresh Id before validation runs; if ValidateTask throws, nothing
        // reaches the repository.
        var dto = LorraViksHelper.ToDto(model, Guid.NewGuid());

        await ValidateTask(model);
            
        // New tasks are always stored enabled, whatever IsEnabled value the DTO mapping produced.
        dto.IsEnabled = true;

        var created = await _tasksRepository.CreateTask(dto);

        var result = created.ToEntity();

        // Settings are parsed from what the repository returned, not from the incoming model.
        result.Settings = JsonDocument.Parse(created.Settings);

        return result;
    }

    public async Task<TaskModel> UpdateTask(TaskModel model)
    {
        // Updates require an existing Id; a null or empty Guid is rejected before validation or
        // any repository call.
        if ( model.Id == Guid.Empty || model.Id == null )
        {
            throw new ArgumentException("Could not create task with id. Id must be empty.", nameof(model.Id) );
        }

        await ValidateTask( model );
            
        var dto = model.ToDto();

        return (await _tasksRepository.UpdateTask(dto)).ToEntity();
    }

    public async Task<TaskModel> ChangeState(Guid id, bool state)
    {
        return (await _tasksRepository.ChangeState(id, state)).ToEntity();
    }

    public async Task ChangeStateMultiply(Guid[] tasksId, bool state)
    {
        await _tasksRepository.ChangeStateMultiply(tasksId, state);
    }

    public async Task ChangeStateAll(bool state)
    {
        await _tasksRepository.ChangeStateAll(state);
    }

    public async Task DeleteTask(Guid id)
    {
        await _tasksRepository.DeleteTask(id);
    }

    public async Task DeleteTasks(Guid[] id)
    {       
        await _tasksRepository.DeleteTasks(id);
    }

    #region Helpers

    private async Task ValidateTask( TaskModel model )
    {
        // All checks run and append to one list, so a caller sees every problem at once rather
        // than only the first.
        var errors = new List<ValidationErrorMessage>();

        if ( string.IsNullOrEmpty( model.Name ) )
        {
            errors.Add( new ValidationErrorMessage( nameof( TaskModel.Name ), "Укажите название задачи" )
            );
        }

        var taskType = await _lorraVikTypesService.GetTaskType( model.TypeId );

        if ( taskType == null )
        {
            errors.Add( new ValidationErrorMessage( nameof( TaskModel.TypeId ), "Неверный тип задачи" )
            );
        }

        // When the provider finds no implementation for the model, type-specific settings are not
        // validated; a null result from Validate counts as no errors.
        var currentTask = _taskTypesProvider.GetTaskImplementationByModel( model );
            

        if ( currentTask != null)
        {
            errors.AddRange( currentTask.Settings.Validate() ?? new List<ValidationErrorMessage>() );
        }

        if ( errors != null && errors?.Count != 0 )
        {
            // Errors with identical message text are collapsed to one, keeping the first in list
            // order.
            throw new CustomValidationException( "A data validation error occurred while trying to create a new task.", errors.DistinctBy( e => e.Message ).ToList() );
        }
    }

    #endregion

}
