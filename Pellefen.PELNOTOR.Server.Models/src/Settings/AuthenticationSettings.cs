/*
 * Token settings: a secret, the issuer and audience that tokens are checked against, and the
 * lifetimes of access tokens and refresh tokens.
 */
namespace Pellefen.PELNOTOR.Server.Models.Settings;

public class AuthenticationSettings
{
    public string Secret { get; set; } = "CHANGE_IT";

    public string TokenValidIssuer { get; set; } = "Issuer";

    public string TokenValidAudience { get; set; } = "Audience";

    public int AccessTokenLifetime { get; set; } = 10;
    public int RefreshTokenLifetime { get; set; } = 5;
}
