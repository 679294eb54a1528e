using System.ComponentModel.DataAnnotations;
using Pellefen.Device.Drivers.Builders;
using Pellefen.Device.Specification.Devices;
using Pellefen.Device.Specification.Modules;
using Pellefen.PELNOTOR.Server.Models.Devices;

namespace Pellefen.PELNOTOR.Server.Services.Devices.Models;

/// <summary>
/// A device seen on a connection, with its optional GSM, firmware, specification and access
/// details.
/// </summary>
public sealed class ConnectedDevice
{
    /// <summary>
    /// Device modbus address.
    /// </summary>
    public required int NetworkAddress { get; set; }

    /// <summary>
    /// Device serial number.
    /// </summary>
    public required int FactoryNumber { get; set; }

    /// <summary>
    /// Information about device GSM conection.
    /// </summary>
    public GsmAdditionalInfo? GsmInfo { get; set; }

    /// <summary>
    /// Information about device fimware.
    /// </summary>
    public FirmwareInformation? FirmwareInfo { get; set; }

    /// <summary>
    /// Device mib specification.
    /// </summary>
    public DeviceSpecification? Specification { get; set; }

    /// <summary>
    /// Device modules mib specification.
    /// </summary>
    public List<ModuleSpecification>? Modules { get; set; }

    /// <summary>
    /// Device parameter access configuration.
    /// </summary>
    public IParameterAccessConfig? ParameterAccessConfig { get; set; }

    /// <summary>
    /// Device model.
    /// </summary>
    public DeviceModel? Model { get; set; }
}

public class GsmAdditionalInfo
{
    /// <summary>
    /// Device iccid.
    /// </summary>
    public string? Iccid { get; set; }

    /// <summary>
    /// Device signal level unit is dBm. Must be in range -128 to 127. Saves to byte.
    /// </summary>
    public sbyte SignalLevel { get; init; }
}

/// <summary>
/// Firmware identity whose parts are set only through CreateInstance.
/// </summary>
public class FirmwareInformation
{
    /// <summary>
    /// Device firmware product code.
    /// </summary>
    [Range(1, 999, ErrorMessage = "Product code must be 1 or 999")]
    public int ProductCode { get; private init; }

    /// <summary>
    /// Device firmware hardware version.
    /// </summary>
    [Range(1, 99, ErrorMessage = "Firmware hardware version must be 1 or 99")]
    public int HardwareVersion { get; private init; }

    /// <summary>
    /// Device firmware software version.
    /// </summary>
    [Range(1, 999, ErrorMessage = "Firmware software version must be 1 or 999")]
    public int SoftwareVersion { get; private init; }

    /// <summary>
    /// Device firmware revision.
    /// </summary>
    [Range(0, 99, ErrorMessage = "Firmware revision must be 0 or 99")]
    public int Revision { get; private init; }

    /// <summary>
    /// Device firmware modification.
    /// </summary>
    [Range(0, 9999, ErrorMessage = "Firmware modification must be 0 or 99")]
    public int Modification { get; private init; }

    /// <summary>
    /// Values are not checked here against the Range attributes; those apply only where validation
    /// runs.
    /// </summary>
    public static FirmwareInformation CreateInstance(int productCode, int hardwareVersion, int softwareVersion,
        int revision, int modification)
    {
        return new FirmwareInformation
        {
            ProductCode = productCode,
            HardwareVersion = hardwareVersion,
            SoftwareVersion = softwareVersion,
            Revision = revision,
            Modification = modification
        };
    }

    /// <summary>
    /// Each part is zero-padded to a fixed width, e.g. 5, 2, 17, 3, 12 gives "005-02.017-03.0012".
    /// </summary>
    public override string ToString() =>
        $"{ProductCode:000}-{HardwareVersion:00}.{SoftwareVersion:000}-{Revision:00}.{Modification:0000}";
}
