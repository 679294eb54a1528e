/*
 * Discovers and instantiates plugin types from assemblies in subfolders of a dependencies
 * directory. LoadDependencies must run first: it creates one CommonLoadContext per subfolder and
 * keeps them. GetCommons then scans every exported type in those contexts for an interface
 * matching T and builds each match through its first public constructor, with recursively created
 * arguments. CreateCommon picks the instance whose TypeId equals the requested id and applies
 * deserialized settings to it.
 */
using Pellefen.PELNOTOR.Server.Common.Factory.Data;
using System.Reflection;
using System.Text.Json;
using Pellefen.PELNOTOR.Server.Common.Interfaces;

namespace Pellefen.PELNOTOR.Server.Common.Factory
{
    public class CommonFactory : ICommonFactory
    {
        private string _commonDependenciesFolderPath;
        private readonly List<CommonLoadContext> _contexts;

        public CommonFactory(string dependenciesDefaultFolderPath)
        {
            _commonDependenciesFolderPath = dependenciesDefaultFolderPath;
            _contexts = new List<CommonLoadContext>();
        }

        public void LoadDependencies(string dependencyPath = null)
        {
            // Null falls back to the folder given to the constructor.
            if (dependencyPath == null)
                dependencyPath = _commonDependenciesFolderPath;

            // Only immediate subfolders become contexts, so DLLs placed directly in the root
            // folder are not loaded. Each call appends new contexts, so loading the same folder
            // twice makes GetCommons return each plugin twice.
            foreach (var folder in
                new DirectoryInfo(dependencyPath).GetDirectories())
            {
                var context = new CommonLoadContext(folder.FullName);
                context.LoadAllAssemblies();
                _contexts.Add(context);
            }
        }

        public IEnumerable<T> GetCommons<T>() where T : class
        {
            var commons = new List<T>();

            // Matching uses the interface's full name with generic arguments ignored. For
            // ICommonDescriptor<ICommonSettings> the name is that of the open definition
            // ICommonDescriptor`1, so a type implementing ICommonDescriptor<AnySettings> also
            // matches.
            var requiredTypeDefName = typeof(T).IsGenericType
                ? typeof(T).GetGenericTypeDefinition().FullName
                : typeof(T).FullName;

            foreach (var context in _contexts)
            {
                foreach (var assembly in context.Assemblies)
                {
                    foreach (var type in assembly.GetExportedTypes()
                    .Where(type => type.GetInterfaces()
                    .Any(i => i.IsGenericType
                    ? i.GetGenericTypeDefinition().FullName == requiredTypeDefName
                    : i.FullName == requiredTypeDefName)))
                    {
                        var constructor = type.GetConstructors().FirstOrDefault();
                        // Types without a public constructor are skipped silently.
                        if (constructor == null) continue;

                        var constructorParameters = constructor.GetParameters()
                            .Select(p => CreateInstance(p.ParameterType))
                            .ToArray();
                        // Every call builds fresh instances; nothing is cached between calls.
                        var instance = constructor.Invoke(constructorParameters);

                        // A name match that is not assignable to T throws rather than being
                        // skipped, which ends the whole scan.
                        if (instance is not T result)
                            throw new InvalidCastException(
                                "Unable to cast instance of " + type.FullName + " to " + typeof(T).FullName);

                        commons.Add(result);
                    }
                }
            }

            return commons;
        }

        public T CreateCommon<T>(Guid commonId, JsonDocument settings) where T : class
        {
            // Every discovered T is cast to ICommonDescriptor<ICommonSettings>, which relies on
            // that interface's covariance. A discovered type that is not a descriptor makes Cast
            // throw here, outside the try.
            foreach (var common in GetCommons<T>().Cast<ICommonDescriptor<ICommonSettings>>().ToList())
            {
                if (common.TypeId != commonId)
                    continue;

                try
                {
                    var element = settings.RootElement;
                    // The JSON is deserialized into the runtime type of the descriptor's current
                    // Settings, so that default settings object decides the target class.
                    if (JsonSerializer.Deserialize(element.ToString(), common.Settings.GetType()) is not ICommonSettings config)
                        throw new InvalidCastException("Could not cast settings.");

                    common.SetSettings(config);
                    return (T)(object)common;
                }
                catch
                {
                    // Any failure in the try surfaces as this one exception, with no inner
                    // exception. That includes the cast error above, a null Settings and an
                    // exception from SetSettings.
                    throw new InvalidCastException("Could not deserialize settings.");
                }
            }

            // No descriptor has that TypeId.
            return null;
        }

        private object CreateInstance(Type type)
        {
            var constructor = type.GetConstructors().FirstOrDefault();
            // For example, an int parameter has no public constructor, so Activator supplies 0.
            if (constructor == null)
            {
                // Если конструктор не найден, создаем экземпляр с помощью Activator.CreateInstance
                return Activator.CreateInstance(type);
            }

            // Рекурсивно создаем экземпляры всех параметров конструктора
            var constructorParameters = constructor.GetParameters()
                .Select(param => CreateInstance(param.ParameterType))
                .ToArray();

            // Создаем экземпляр текущего типа с параметрами конструктора
            return constructor.Invoke(constructorParameters);
        }
    }
}
