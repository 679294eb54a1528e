/*
 * Signs users in and manages their token pairs. AuthenticateUser checks a BCrypt hash, then
 * CreateAccessToken and CreateRefreshToken issue an HMAC-SHA256 JWT and a stored refresh record
 * that share one GUID, carried as the jti claim and the record's TokenId.
 * RefreshAuthenticationToken and LogoutUser both go through ValidateToken to recover that GUID and
 * the user. Then, inside a database transaction, they replace or delete refresh records and
 * blacklist the old jti until the token's own expiry.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Pellefen.PELNOTOR.Server.Data.Access;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Authentication;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Users;
using Pellefen.PELNOTOR.Server.Data.DTO.Authentication;
using Pellefen.PELNOTOR.Server.Data.DTO.Users;
using Pellefen.PELNOTOR.Server.Models.Authentication;
using Pellefen.PELNOTOR.Server.Models.Settings;
using Pellefen.PELNOTOR.Server.API.Exceptions;
using Pellefen.PELNOTOR.Server.Models.Users;
using Pellefen.PELNOTOR.Server.Services.TokenRevocationService.Interfaces;


namespace Pellefen.PELNOTOR.Server.Services.Authentication.Implementations
{
    public class AuthenticationService : IAuthenticationService
    {
        private IDataBaseAccess _dataBaseAccess;
        private IUserRepository _userRepository;
        private IRefreshTokensRepository _refreshTokensRepository;
        private IOptions<AuthenticationSettings> _authSettings;
        private IAccessTokenBlacklistService _tokenBlacklistService;

        public AuthenticationService(
            IDataBaseAccess dataBaseAccess,
            IUserRepository userRepository,
            IRefreshTokensRepository refreshTokensRepository,
            IOptions<AuthenticationSettings> authSettings,
            IAccessTokenBlacklistService tokenBlacklistService
            ) 
        {
            _dataBaseAccess = dataBaseAccess;
            _userRepository = userRepository;
            _refreshTokensRepository = refreshTokensRepository;
            _authSettings = authSettings;
            _tokenBlacklistService = tokenBlacklistService;

        }

        /// <summary>
        /// Builds the access token without serializing it; callers pass it to
        /// JwtSecurityTokenHandler.WriteToken. The accessTokenId becomes the jti claim, which ties
        /// the token to its refresh record and to the blacklist.
        /// </summary>
        private JwtSecurityToken CreateAccessToken(Guid accessTokenId, UserDto user)
        {
            var jwtKey = _authSettings.Value.Secret ?? throw new ArgumentException("Invalid JWT secret key.");
            // Enum.GetName returns null when GroupId matches no UserRoles value, so the role claim
            // depends on every user's GroupId mapping to a defined role.
            var role = Enum.GetName(typeof(UserRoles), user.GroupId);
            var authenticationClaims = new List<Claim>
            {
                new Claim("userId", user.Id.ToString()),
                new Claim("login", user.Login),
                new Claim("role", role!),
                new Claim("jti", accessTokenId.ToString()),
            };

            // Lifetime is in minutes: with 15, a token issued at 10:00 expires at 10:15, and
            // ValidateToken's zero clock skew rejects it from then on.
            var accessTokenLifetime = _authSettings.Value?.AccessTokenLifetime ?? throw new ArgumentException("Invalid JWT access token lifetime");

            return new JwtSecurityToken(
                _authSettings.Value.TokenValidIssuer,
                _authSettings.Value.TokenValidAudience,
                expires: DateTime.Now.Add(TimeSpan.FromMinutes(accessTokenLifetime)),
                claims: authenticationClaims,
                notBefore: DateTime.Now,
                signingCredentials: new SigningCredentials(
                    new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey)),
                    SecurityAlgorithms.HmacSha256));
        }
        /// <summary>
        /// Stores a refresh record linked to accessTokenId and returns the record's own Id as text.
        /// Lifetime is in days: 30 makes ExpiredAfter thirty days from now. The 16 GUID bytes
        /// encode to a 24-character Base64 string ending in "==", which RefreshAuthenticationToken
        /// decodes back into the Guid.
        /// </summary>
        private async Task<string> CreateRefreshToken(Guid accessTokenId, Guid userId)
        {
            var refreshTokenLifetime = _authSettings.Value?.RefreshTokenLifetime ?? throw new ArgumentException("Invalid JWT refresh token lifetime");
            var refreshToken = await _refreshTokensRepository.Create(new Data.DTO.Authentication.RefreshTokenDto()
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                ExpiredAfter = DateTime.Now.AddDays(refreshTokenLifetime),
                NotAvailableBefore = DateTime.Now,
                TokenId = accessTokenId,
            });

           return Convert.ToBase64String(refreshToken.Id.ToByteArray());
        }



        /// <summary>
        /// Validates a given JWT token: checks the signature, issuer, audience and, optionally, expiration.
        /// Returns the verification result, user ID, and the associated "jti" (token identifier) for subsequent revocation, if needed.
        /// </summary>
        public async Task<TokenValidatedInfo> ValidateToken(string accessToken, bool needValidateLifetime = true)
        {
            var jwtKey = _authSettings.Value.Secret ?? throw new ArgumentException("Invalid JWT secret key.");

            var validatedInfo = new TokenValidatedInfo();
            // A ClockSkew of zero removes the library's default tolerance, so expiry and
            // not-before are enforced to the second. When needValidateLifetime is false neither is
            // checked, which lets an expired access token still be renewed.
            var validationParameters = new TokenValidationParameters()
            {
                ValidateAudience = true,
                ValidAudience = _authSettings.Value.TokenValidAudience,
                ValidateIssuer = true,
                ValidIssuer = _authSettings.Value.TokenValidIssuer,
                ValidateIssuerSigningKey = true,
                ClockSkew = TimeSpan.Zero,
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey)),
                ValidateLifetime = needValidateLifetime
            };

            var validator = new JwtSecurityTokenHandler();

            try
            {
                var principal = validator.ValidateToken(accessToken, validationParameters, out var securityToken);

                if (securityToken is JwtSecurityToken)
                {
                    var claims = principal.Claims.ToList();

                    // Single throws if the claim is missing or repeated; that exception, like
                    // every other in this block, reaches the catch and becomes "Invalid JWT
                    // token."
                    if (!Guid.TryParse(claims.Single(claim => claim.Type == "jti").Value, out Guid tokenId))
                    {
                        return validatedInfo;
                    }

                    if (!Guid.TryParse(claims.Single(claim => claim.Type == "userId").Value, out Guid userId))
                    {
                        throw new ArgumentException("Invalid user id.");
                    }

                    var user = await _userRepository.GetUserById(userId);
                    // A validly signed token for a user who no longer exists returns the info
                    // without setting Result.
                    if (user == null)
                    {
                        return validatedInfo;
                    }

                    validatedInfo.Result = true;
                    validatedInfo.UserId = user.Id;
                    validatedInfo.TokenId = tokenId;
                    validatedInfo.ValidTo = securityToken.ValidTo;
                    validatedInfo.Principal = principal;

                    return validatedInfo;
                }
            }
            catch
            {
                throw new ArgumentException("Invalid JWT token.");
            }

            return validatedInfo;
        }

        public async Task<(string, TokensPair)> AuthenticateUser(string login, string password)
        {
            var user = await _userRepository.GetUserByLogin(login);
            // Unknown logins and wrong passwords raise the same message, so callers cannot tell
            // which check failed.
            if (user == null || !BCrypt.Net.BCrypt.Verify(password, user.Password))
            {
                throw new ArgumentException("Invalid login or password");
            };

            // One GUID serves as the access token's jti and the refresh record's TokenId; refresh
            // requires the two to match.
            var tokenId = Guid.NewGuid();

            var accessToken = CreateAccessToken(tokenId, user);
            var refreshToken = await CreateRefreshToken(tokenId, user.Id);

            var tokens = new TokensPair(new JwtSecurityTokenHandler().WriteToken(accessToken), refreshToken);

            return (user.UserName, tokens);
        }

        public async Task<TokensPair> RefreshAuthenticationToken(TokensPair tokensPair)
        {
            var validateInfo = await this.ValidateToken(tokensPair.AccessToken, false);
            if (!validateInfo.Result)
            {
                throw new ArgumentException("Invalid access token.");
            }

            // Malformed Base64 or a decoded length other than 16 bytes throws here, before the
            // transaction, so these errors are not wrapped in DataBaseException.
            var refreshToken = await _refreshTokensRepository.Get(new Guid(Convert.FromBase64String(tokensPair.RefreshToken)));
            // The refresh record must exist, belong to this access token's jti, and be inside its
            // availability window; a refresh token presented with any other access token is
            // refused.
            if (refreshToken == null ||
                refreshToken.TokenId != validateInfo.TokenId ||
                refreshToken.NotAvailableBefore > DateTime.Now ||
                refreshToken.ExpiredAfter < DateTime.Now)
            {
                throw new ArgumentException("Invalid refresh token.");
            }

            await _dataBaseAccess.BeginTransactionAsync();

            try
            {
                var newAccessTokenId = Guid.NewGuid();
                // Deleting the used record makes each refresh token single-use; a second refresh
                // with it fails the lookup above.
                await _refreshTokensRepository.Delete(refreshToken.Id);

                var user = await _userRepository.GetUserById(validateInfo.UserId);
                if (user == null)
                {
                    throw new ArgumentException("Invalid user id.");
                }

                var newRefreshToken = await CreateRefreshToken(newAccessTokenId, validateInfo.UserId);
                var newAccessToken = CreateAccessToken(newAccessTokenId, user);
                // The replaced access token's jti is blacklisted only until its ValidTo, after
                // which expiry alone rejects it.
                _tokenBlacklistService.AddTokenInBlacklist(validateInfo.TokenId, validateInfo.ValidTo);
                
                await _dataBaseAccess.CommitTransactionAsync();

                return new TokensPair(new JwtSecurityTokenHandler().WriteToken(newAccessToken), newRefreshToken);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing user, rolls back the delete and the new record
                // and is rethrown as DataBaseException with the original message.
                await _dataBaseAccess.RollbackTransactionAsync();
                throw new DataBaseException(ex.Message);
            }
        }
        public async Task LogoutUser(string accessToken)
        {
            await _dataBaseAccess.BeginTransactionAsync();
            try
            {
                // Taking the last space-separated piece strips a "Bearer " prefix and leaves a
                // bare token unchanged.
                var token = accessToken.Split(' ').Last();
                // Lifetime is validated here, so an expired token cannot log out; ValidateToken's
                // ArgumentException is caught below and rethrown as DataBaseException.
                var validatedInfo = await ValidateToken(token);
                if (!validatedInfo.Result)
                {
                    throw new ArgumentException("Invalid access token.");
                }

                // Removes every refresh record of the user, ending renewal for all sessions, while
                // only the presented access token's jti is blacklisted.
                await _refreshTokensRepository.DeleteAllUsersTokens(validatedInfo.UserId);

                _tokenBlacklistService.AddTokenInBlacklist(validatedInfo.TokenId, validatedInfo.ValidTo);

                await _dataBaseAccess.CommitTransactionAsync();

            }
            catch (Exception ex)
            {
                await _dataBaseAccess.RollbackTransactionAsync();
                throw new DataBaseException(ex.Message);
            }
        }
    }
}
