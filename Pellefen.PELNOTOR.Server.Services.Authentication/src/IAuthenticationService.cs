/*
 * Declares the sign-in contract: issuing a token pair from credentials, renewing, validating and
 * revoking it.
 */
using Pellefen.PELNOTOR.Server.Models.Authentication;

namespace Pellefen.PELNOTOR.Server.Services.Authentication
{
    public interface IAuthenticationService
    {
        /// <summary>
        /// Returns the user's UserName with a new access and refresh token pair; bad credentials
        /// throw.
        /// </summary>
        Task<(string, TokensPair)> AuthenticateUser(string login, string password);
        /// <summary>
        /// Updates the authentication token based on the provided refresh token.
        /// If successful, returns a new JWT token and a new refresh token.
        /// </summary>
        /// <returns>
        /// A pair of the new JWT token and the new refresh token.
        /// </returns>
        Task<TokensPair> RefreshAuthenticationToken(TokensPair tokensPair);
        /// <summary>
        /// Validates the JWT token: checks the signature, issuer, audience and, optionally, expiration.
        /// </summary>
        /// <returns>
        /// The verification result, the user ID, and the "jti" (token identifier) for subsequent revocation, if needed.
        /// </returns>
        Task<TokenValidatedInfo> ValidateToken(string accessToken, bool needValidateLifetime = true);
        /// <summary>
        /// Accepts the token with or without a "Bearer " prefix and revokes the user's refresh
        /// tokens and this access token.
        /// </summary>
        Task LogoutUser(string accessToken);
    }
}
