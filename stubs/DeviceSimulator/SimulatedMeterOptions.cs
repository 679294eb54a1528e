// Stand-in: simulated meter with its GSM modem, speaking the device library stand-in's "pellefen" protocol.
namespace DeviceSimulator;

public sealed class SimulatedMeterOptions
{
    public string Host { get; set; } = "127.0.0.1";

    /// <summary>
    /// The server's device port; required.
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// Serial numbers (8 digits, 0..99999999) of the meters behind the modem; each is also the
    /// meter's device address.
    /// </summary>
    public List<int> Serials { get; set; } = [12345678];

    /// <summary>
    /// Product code in "firmware"; it also picks the device specification by its tag.
    /// </summary>
    public int ProductCode { get; set; } = 53;

    public int HardwareVersion { get; set; } = 1;
    public int SoftwareVersion { get; set; } = 105;
    public int Revision { get; set; } = 3;
    public int Modification { get; set; } = 12;

    /// <summary>
    /// The password every meter expects (0..99999999).
    /// </summary>
    public uint Password { get; set; }

    public string Iccid { get; set; } = "89701010000012345678";

    /// <summary>
    /// Signal level in dBm, reported in "gsm-additional".
    /// </summary>
    public sbyte SignalLevel { get; set; } = -70;

    public string SpecificationsDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "Specifications");

    /// <summary>
    /// Where reads and writes are reported; null reports nothing.
    /// </summary>
    public TextWriter? Log { get; set; } = Console.Out;
}
