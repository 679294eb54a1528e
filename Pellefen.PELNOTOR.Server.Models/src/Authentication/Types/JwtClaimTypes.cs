/*
 * Claim type names used as keys for the user identifier, login, role and access-token identifier
 * claims.
 */
namespace Pellefen.PELNOTOR.Server.Models.Authentication.Types;

public static class JwtClaimTypes
{
    public const string Identifier = "userId";
    public const string Login = "login";
    public const string Role = "role";
    public const string AccessTokenId = "accessTokenId";
}
