/*
 * Identified record of an address, with the time it was created and a required count of failure
 * attempts.
 */
namespace Pellefen.PELNOTOR.Server.Models.IpBlacklist;

public class BlacklistedIpRecord : AbstractUniqueEntity
{
    public required string Address { get; set; }
    public DateTime CreatedAt { get; set; }
    public required int FailureAttempts { get; set; }
}
