/*
 * Adapts the common factory to task implementations: listing asks the factory for every ILorraVik
 * instance, and lookup for a model has the factory create one from the model's type id and
 * settings.
 */
using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Factory;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Models.Tasks;

namespace Pellefen.PELNOTOR.Services.LorraViks.Helpers;

public class TaskTypesProvider : ITaskTypesProvider
{
    private ICommonFactory commonFactory;

    public TaskTypesProvider(ICommonFactory factory)
    {
        commonFactory = factory;
    }

    public IEnumerable<ILorraVik<ICommonSettings>> GetTaskTypes()
    {
        return commonFactory.GetCommons<ILorraVik<ICommonSettings>>();
    }

    public ILorraVik<ICommonSettings>? GetTaskImplementationByModel(TaskModel taskModel)
    {
        return commonFactory.CreateCommon<ILorraVik<ICommonSettings>>(taskModel.TypeId, taskModel.Settings);
    }
}
