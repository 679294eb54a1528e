/*
 * Computes total traffic from payload bytes and packet count, default one.
 */
namespace Pellefen.PELNOTOR.Server.Services.TcpServers.Helpers.TrafficCalculator
{
    public interface ITrafficCalculator
    {
        long CalculateTotalTraffic(long payloadBytes, int packetCount = 1);
    }
}
