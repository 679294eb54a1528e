// Stand-in for the maker's device library (Pellefen.Common.Utils.*, Pellefen.Device.*): written from this project's callers, not the real library.
using Pellefen.Device.Specification.Elements.Parameters;

namespace Pellefen.Device.Specification.Modules;

/// <summary>
/// A module (e.g. the GSM modem); its parameters are reached at the address of the device
/// that carries it.
/// </summary>
public class ModuleSpecification
{
    public string Id { get; set; }

    public List<ParameterSpecification> Parameters { get; set; } = [];

    public override string ToString() => Id;
}
