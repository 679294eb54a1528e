/*
 * Identified range of TCP ports, bounded by a start port and an end port.
 */
namespace Pellefen.PELNOTOR.Server.Models.ClientPortsRanges;

public class TcpPortRange : AbstractUniqueEntity
{
    public int StartPort { get; set; }

    public int EndPort { get; set; }
}
