/*
 * Loads device and module specifications from a YAML directory, and ICCID operator lists from JSON
 * files. Each set is kept in a property that stays null until its loader has run. Modules are
 * limited to those referenced by at least one loaded device. A missing directory or an empty file
 * set throws before anything is assigned.
 */
using Pellefen.Device.Specification.Core;
using Pellefen.Device.Specification.Devices;
using Pellefen.Device.Specification.Modules;
using Pellefen.PELNOTOR.Server.Services.Devices.AdditionalFiles;
using Pellefen.PELNOTOR.Server.Services.Devices.Interfaces;
using Pellefen.PELNOTOR.Server.Common;

namespace Pellefen.PELNOTOR.Server.Services.Devices.Implementations;

public class DeviceSpecificationsService: IDeviceSpecificationsService
{
    public IEnumerable<DeviceSpecification>? Specifications { get; private set; }
    public IEnumerable<ModuleSpecification>? Modules { get; private set; }
    public IEnumerable<IccidInfo>? Iccids { get; private set; }
    public async Task LoadIccidsAsync()
    {
        // ICCID files are read from an "ICCID" folder under the application's base directory.
        var iccidFilesPath = Path.Combine(AppContext.BaseDirectory, "ICCID");
        
        if (!Directory.Exists(iccidFilesPath))
            throw new ArgumentException("Directory " + iccidFilesPath + " does not exist");
        
        var files = Directory.GetFiles(iccidFilesPath, "*.json");
        
        if (files.Length == 0)
            throw new ArgumentException("No iccid files found");
        
        var iccids = new List<IccidInfo>();
        
        foreach (var file in files)
        {
            // GetFiles returns paths that already include the folder, and Path.Combine returns a
            // rooted second argument unchanged, so the path passes through as is.
            var serializer = new ConfigSerializer<IEnumerable<IccidInfo>>(Path.Combine(iccidFilesPath, file));
            var items = await serializer.Load();
            // A file that deserializes to null adds nothing.
            iccids.AddRange(items ?? []);
        }
        
        // The property is replaced only after every file has loaded, so a failing file leaves the
        // previous list in place.
        Iccids =  iccids;
    }

    public async Task LoadSpecificationsAsync(string directoryPath)
    {
        if (!Directory.Exists(directoryPath))
            throw new ArgumentException("Directory " + directoryPath + " does not exist");

        var files = Directory.GetFiles(directoryPath, "*.yaml");
        if (files.Length == 0)
            throw new ArgumentException("No specifications found");
        
        var specificationsContainer = new SpecificationsContainer();

        await specificationsContainer.LoadFromDirectory(directoryPath);
        
        // Specifications is assigned before the modules are resolved, so a failing module lookup
        // leaves it updated while Modules keeps its old value.
        Specifications = specificationsContainer.GetDevices();

        var modulesNames = new List<string>();

        foreach (var specification in Specifications)
        {
            if (specification.Modules is not null && specification.Modules.Count != 0)
                modulesNames = [..modulesNames.Union(specification.Modules)];
        }
        
        Modules = modulesNames
            .Select(moduleName => specificationsContainer.GetModule(moduleName))
            .ToList();
    }
}
