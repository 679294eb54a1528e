/*
 * An isolated, collectible load context for one plugin folder. It loads every DLL in that folder
 * that the default context does not already hold. When those assemblies reference others, Load
 * first reuses a default-context assembly with a matching name, so shared types such as the common
 * interfaces stay the same type on both sides. Otherwise it falls back to the dependency resolver
 * built from the folder path.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace Pellefen.PELNOTOR.Server.Common.Factory.Data
{
    public class CommonLoadContext : AssemblyLoadContext
    {
        private readonly string _directoryPath;
        private readonly AssemblyDependencyResolver _resolver;

        /// <summary>
        /// Being collectible lets the context and its assemblies be unloaded later.
        /// </summary>
        public CommonLoadContext(string path) 
            : base(isCollectible: true)
        {
            _directoryPath = path;
            _resolver = new AssemblyDependencyResolver(_directoryPath);
        }

        protected override Assembly Load(AssemblyName assemblyName)
        {
            var loadedAssembly = Default.Assemblies
                .FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), assemblyName));

            if (loadedAssembly != null)
            {
                return loadedAssembly;
            }

            var assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
            if (assemblyPath != null)
            {
                return LoadFromAssemblyPath(assemblyPath);
            }

            // Returning null lets the runtime try the default context.
            return null;
        }

        public void LoadAllAssemblies()
        {
            // Get all DLL files from the specified path
            var assemblyPaths = Directory.GetFiles(_directoryPath, "*.dll");

            // Only top-level files are loaded; subfolders are not scanned.
            foreach (var assemblyPath in assemblyPaths)
            {
                // Parse the assembly path to get the assembly name
                var assemblyName = AssemblyName.GetAssemblyName(assemblyPath);

                // Check if the assembly is already loaded
                if (!Default.Assemblies.Any(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), assemblyName)))
                {
                    // Load the assembly if not already loaded
                    LoadFromAssemblyPath(assemblyPath);
                }
            }
        }
    }
}
