/*
 * Holds one mapping of an ICCID prefix to its operator name.
 */
namespace Pellefen.PELNOTOR.Server.Services.Devices.AdditionalFiles;

public class IccidInfo
{
    public string IccidPrefix { get; set; } = null!;
    public string Operator { get; set; } = null!;
}
