// Stand-in for the maker's device library (Pellefen.Common.Utils.*, Pellefen.Device.*): written from this project's callers, not the real library.
using Pellefen.Device.Specification.Elements.Parameters;

namespace Pellefen.Device.Specification.Devices;

/// <summary>
/// A device type. Tag holds the product code (plain decimal) that selects it.
/// </summary>
public class DeviceSpecification
{
    public string Id { get; set; }

    public string Tag { get; set; }

    /// <summary>
    /// Ids of the module specifications the device carries.
    /// </summary>
    public List<string> Modules { get; set; } = [];

    public List<ParameterSpecification> Parameters { get; set; } = [];

    public override string ToString() => $"{Id} (tag {Tag})";
}
