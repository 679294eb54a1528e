/*
 * Contract for discovering plugin implementations and creating one configured instance by type id.
 */
using System.Text.Json;

namespace Pellefen.PELNOTOR.Server.Common.Factory
{
    public interface ICommonFactory
    {
        T CreateCommon<T>(Guid commonId, JsonDocument settings) where T : class;

        IEnumerable<T> GetCommons<T>() where T : class;

        void LoadDependencies(string dependencyPath = null);
    }
}
