/*
 * Looks up a parameter by Id in a device or module specification and throws when it is absent. The
 * two overloads share the same body. This lets callers such as the unlock extensions use the
 * result without a null check.
 */
using Pellefen.Device.Specification.Devices;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.Device.Specification.Modules;

namespace Pellefen.PELNOTOR.Server.Services.Devices.Extensions;

public static class SpecificationExtensions
{
    public static ParameterSpecification GetRequiredParameter(
        this DeviceSpecification specification, string id)
    {
        // Ids are matched exactly and case-sensitively with ==, and the first match wins if an Id
        // repeats.
        var parameter = specification.Parameters.FirstOrDefault(p => p.Id == id);
        // ArgumentNullException derives from ArgumentException, so handlers for ArgumentException
        // also catch a missing parameter.
        if (parameter is null)
            throw new ArgumentNullException(
                nameof(specification),
                $"Parameter '{id}' not found in specification '{specification.Id}'");

        return parameter;
    }
    
    public static ParameterSpecification GetRequiredParameter(
        this ModuleSpecification specification, string id)
    {
        var parameter = specification.Parameters.FirstOrDefault(p => p.Id == id);
        if (parameter is null)
            throw new ArgumentNullException(
                nameof(specification),
                $"Parameter '{id}' not found in specification '{specification.Id}'");

        return parameter;
    }
}
