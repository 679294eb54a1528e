/*
 * Holds the outcome of validating a token: a success flag, the resulting claims principal, and the
 * token identifier, user identifier and expiry time that were read.
 */
using System.Security.Claims;

namespace Pellefen.PELNOTOR.Server.Models.Authentication;

public sealed class TokenValidatedInfo
{
    public Guid TokenId { get; set; } = Guid.Empty;
    public Guid UserId { get; set; } = Guid.Empty;

    public DateTime ValidTo { get; set; } = DateTime.MinValue;

    public bool Result { get; set; }

    public ClaimsPrincipal Principal { get; set; }
}
