/*
 * Estimates the bytes sent on the wire by adding a fixed 50-byte overhead per packet to the
 * payload size.
 */
namespace Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers.TrafficCalculator
{
    /// <summary>
    /// Provides traffic calculation functionality with TCP/IP overhead consideration.
    /// </summary>
    public class TrafficCalculator : ITrafficCalculator
    {
        /// <summary>
        /// Number of bytes assigned to the TCP header and its options. 
        /// To be precise, it depends on the TCP options used, but 50 bytes is a safe average.
        /// </summary>
        private const int TcpIpOverhead = 50;

        /// <summary>
        /// Calculates the total network traffic including protocol overhead.
        /// </summary>
        public long CalculateTotalTraffic(long payloadBytes, int packetCount = 1)
        {
            // The overhead grows with packetCount: 1000 payload bytes over 3 packets gives 1000 +
            // 3 × 50 = 1150.
            return payloadBytes + (packetCount * TcpIpOverhead);
        }
    }
}
