/*
 * Identified device record holding a serial number, an optional network address and client port,
 * and connection details such as software version, signal level, operator, traffic bytes, session
 * count, last seen time and online state.
 */
namespace Pellefen.PELNOTOR.Server.Models.Devices;

public class DeviceModel : AbstractUniqueEntity
{
    public int? NetworkAddress { get; set; }

    public int SerialNumber { get; set; }

    public int? ClientPort { get; set; }
    public string? SoftwareVersion { get; set; }
    public double? SignalLevel { get; set; }
    public string? Iccid { get; set; }
    public DateTime? LastSessionDate { get; set; }
    public DateTime? LastSeenDate { get; set; }
    public string? Operator { get; set; }
    public long TrafficBytes { get; set; }
    public int TotalSessions { get; set; }
    public bool IsOnline { get; set; }
}
