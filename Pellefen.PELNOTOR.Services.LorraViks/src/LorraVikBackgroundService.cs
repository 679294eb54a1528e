/*
 * Runs once when the host starts, first loading dependencies through ICommonFactory. It then
 * compares the task types the provider reports against those already stored through
 * ILorraVikTypesService. Each missing type is registered by its TypeId and Name. Types already
 * stored are left as they are, so a restart only adds newly appearing implementations.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Factory;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Services.LorraViks.Helpers;
using Pellefen.PELNOTOR.Services.LorraViks.Interfaces;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pellefen.PELNOTOR.Services.LorraViks;

/// <summary>
/// Фоновый сервис проверки наличия новых зарегистрированных реализаций задач
/// </summary>
public class LorraVikBackgroundService : BackgroundService
{
    private IServiceProvider _serviceProvider;
    private ICommonFactory _dependenciesFactory;
    private ITaskTypesProvider _taskTypesProvider;
    private ILogger<LorraVikBackgroundService> _logger;

    public LorraVikBackgroundService(
        IServiceProvider serviceProvider, 
        ICommonFactory dependenciesFactory,
        ITaskTypesProvider taskTypesProvider,
        ILogger<LorraVikBackgroundService> logger )
    {
        _serviceProvider = serviceProvider;
        _dependenciesFactory = dependenciesFactory;
        _taskTypesProvider = taskTypesProvider;
        _logger = logger;
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Checking for new task modules...");

        // This runs before the provider is queried below, so the task type list is read only after
        // loading.
        _dependenciesFactory.LoadDependencies(null);

        // A scope is needed because ILorraVikTypesService is resolved from a scope here, while
        // this hosted service itself lives for the whole process.
        using ( var scope = _serviceProvider.CreateScope() )
        {
            var lorraVikTypesService = scope.ServiceProvider.GetRequiredService<ILorraVikTypesService>();
            var lorraViks = _taskTypesProvider.GetTaskTypes();

            var currentTaskTypes = (await lorraVikTypesService.GetTaskTypes()).ToList();

            // Types are matched by Id: if the provider lists types A and B and only A's Id is
            // stored, only B is created; with nothing stored, every provider type is new.
            var newTasks = (currentTaskTypes.Count == 0)
                ? lorraViks.ToList()
                : lorraViks.ExceptBy(currentTaskTypes.Select(t => t.Id), p => (Guid?)p.TypeId).ToList();

            foreach ( var task in newTasks )
            {
                // Each type is created and logged in turn, with each call awaited before the next
                // starts.
                await lorraVikTypesService.CreateTaskType(task.TypeId, task.Name);

                _logger.LogInformation("A new task {TaskName} has been registered", task.Name);
            }

            _logger.LogInformation("The task modules have been checked.");
        }
    }
}
