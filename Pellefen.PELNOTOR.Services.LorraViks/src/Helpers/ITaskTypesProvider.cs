/*
 * Declares how to list every known task implementation and build the one that matches a task
 * model's type and settings.
 */
using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Models.Tasks;

namespace Pellefen.PELNOTOR.Services.LorraViks.Helpers;

public interface ITaskTypesProvider
{
    IEnumerable<ILorraVik<ICommonSettings>> GetTaskTypes();
    ILorraVik<ICommonSettings>? GetTaskImplementationByModel(TaskModel taskModel);
}
