using Pellefen.PELNOTOR.Server.Data.DTO.Authentication;

namespace Pellefen.PELNOTOR.Server.Data.Access.Repositories.Authentication;

/// <summary>
/// Tokens are keyed by their own Id and linked to a user by UserId. A user can hold several at
/// once, so GetByUserId returns a collection and DeleteAllUsersTokens can remove many rows.
/// </summary>
public interface IRefreshTokensRepository
{
    /// <summary>
    /// Checks is specified refresh token exists in database
    /// if not returns <c>null</c>.<br>
    /// Otherwise returns <see cref="RefreshTokenDto"/>
    /// </summary>
    /// <param name="id">Id of token</param>
    /// <returns>DTO of token</returns>
    Task<RefreshTokenDto?> Get(Guid id);
    
    /// <summary>
    /// Searched for all user refresh tokens.<br>
    /// If the user has no refresh tokens, return empty collection.
    /// </summary>
    /// <param name="userId">Id of user</param>
    /// <returns>DTO of token</returns>
    Task<IEnumerable<RefreshTokenDto>> GetByUserId(Guid userId);
    
    /// <summary>
    /// Saves provided refresh token to database
    /// </summary>
    /// <param name="dto">Refresh token</param>
    Task<RefreshTokenDto> Create(RefreshTokenDto dto);
    
    /// <summary>
    /// Removes specified refresh token from database
    /// </summary>
    /// <param name="id">ID of token</param>
    Task Delete(Guid id);
    
    /// <summary>
    /// Removes all user refresh tokens from database.
    /// The method block target user from getting a new token set.<br>
    /// If user has opened session, it will be killed
    /// </summary>
    /// <param name="userId">Id of user</param>
    Task DeleteAllUsersTokens(Guid userId);
}
