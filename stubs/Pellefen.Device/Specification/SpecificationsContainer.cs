// Stand-in for the maker's device library (Pellefen.Common.Utils.*, Pellefen.Device.*): written from this project's callers, not the real library.
using Pellefen.Device.Specification.Devices;
using Pellefen.Device.Specification.Elements.Enums;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.Device.Specification.Modules;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Pellefen.Device.Specification.Core;

/// <summary>
/// Loads device and module specifications from one folder of *.yaml files, one specification a
/// file:
/// <code>
/// kind: device            # device | module
/// id: meter-3f            # unique among all files of its kind
/// tag: "53"               # devices only: product code in plain decimal ("" for none)
/// modules: [gsm-module]   # devices only: ids of module files
/// parameters:
///   - id: factory-number
///     register: 16        # decimal, 0..65535, unique within the file
///     size: 4             # bytes
///     access: read        # read | write | readWrite (default readWrite)
/// </code>
/// </summary>
public class SpecificationsContainer
{
    private readonly List<DeviceSpecification> _devices = [];
    private readonly Dictionary<string, ModuleSpecification> _modules = [];

    public SpecificationsContainer()
    {
    }

    /// <summary>
    /// Reads every *.yaml file of the folder (not its subfolders). A malformed file throws.
    /// </summary>
    public async Task LoadFromDirectory(string dir)
    {
        if (!Directory.Exists(dir))
            throw new DirectoryNotFoundException("Directory " + dir + " does not exist");

        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();

        foreach (var path in Directory.GetFiles(dir, "*.yaml").Order(StringComparer.Ordinal))
        {
            var text = await File.ReadAllTextAsync(path);
            SpecificationFile file;
            try
            {
                file = deserializer.Deserialize<SpecificationFile>(text);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException($"{path}: {ex.Message}", ex);
            }

            Add(file ?? throw new InvalidDataException($"{path}: empty file"), path);
        }
    }

    /// <summary>
    /// All device specifications loaded so far, "default" included.
    /// </summary>
    public IEnumerable<DeviceSpecification> GetDevices() => _devices.ToList();

    public ModuleSpecification GetModule(string id)
    {
        if (id is not null && _modules.TryGetValue(id, out var module))
            return module;

        throw new KeyNotFoundException($"Module specification '{id}' not found");
    }

    private void Add(SpecificationFile file, string path)
    {
        if (string.IsNullOrWhiteSpace(file.Id))
            throw new InvalidDataException($"{path}: 'id' is required");

        var parameters = ToParameters(file, path);

        switch (file.Kind?.Trim().ToLowerInvariant())
        {
            case "device":
                if (_devices.Any(d => d.Id == file.Id))
                    throw new InvalidDataException($"{path}: device '{file.Id}' is defined twice");
                _devices.Add(new DeviceSpecification
                {
                    Id = file.Id,
                    Tag = file.Tag ?? "",
                    Modules = file.Modules ?? [],
                    Parameters = parameters
                });
                break;

            case "module":
                if (!_modules.TryAdd(file.Id, new ModuleSpecification { Id = file.Id, Parameters = parameters }))
                    throw new InvalidDataException($"{path}: module '{file.Id}' is defined twice");
                break;

            default:
                throw new InvalidDataException($"{path}: 'kind' must be device or module");
        }
    }

    private static List<ParameterSpecification> ToParameters(SpecificationFile file, string path)
    {
        var result = new List<ParameterSpecification>();
        foreach (var p in file.Parameters ?? [])
        {
            if (string.IsNullOrWhiteSpace(p.Id))
                throw new InvalidDataException($"{path}: a parameter has no id");
            if (p.Size <= 0)
                throw new InvalidDataException($"{path}: parameter '{p.Id}' needs a positive size");
            if (result.Any(r => r.Id == p.Id))
                throw new InvalidDataException($"{path}: parameter '{p.Id}' is defined twice");
            if (result.Any(r => r.Register == p.Register))
                throw new InvalidDataException($"{path}: register {p.Register} is used twice");

            var access = ParameterAccessMode.ReadWrite;
            if (p.Access is not null && !Enum.TryParse(p.Access, ignoreCase: true, out access))
                throw new InvalidDataException($"{path}: parameter '{p.Id}' has unknown access '{p.Access}'");

            result.Add(new ParameterSpecification { Id = p.Id, Register = p.Register, Size = p.Size, Access = access });
        }

        return result;
    }

    private sealed class SpecificationFile
    {
        public string Kind { get; set; }
        public string Id { get; set; }
        public string Tag { get; set; }
        public List<string> Modules { get; set; }
        public List<ParameterFile> Parameters { get; set; }
    }

    private sealed class ParameterFile
    {
        public string Id { get; set; }
        public ushort Register { get; set; }
        public int Size { get; set; }
        public string Access { get; set; }
    }
}
