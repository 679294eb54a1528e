/*
 * Pairs an access token string with a refresh token string. The constructor sets both, and either
 * can be replaced later.
 */
namespace Pellefen.PELNOTOR.Server.Models.Authentication;

public class TokensPair
{
    public TokensPair(string accessToken, string refreshToken)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
    }

    public string AccessToken { get; set; }

    public string RefreshToken { get; set; }
}
