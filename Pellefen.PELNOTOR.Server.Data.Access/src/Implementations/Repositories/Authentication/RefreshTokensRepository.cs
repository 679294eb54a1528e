using LinqToDB;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Authentication;
using Pellefen.PELNOTOR.Server.Data.DTO.Authentication;

namespace Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.Authentication;

/// <summary>
/// Provides methods for managing JWT tokens
/// </summary>
public class RefreshTokensRepository(IDataBaseAccess database) : IRefreshTokensRepository
{
    private IDataBaseAccess db { get; } = database;

    /// <summary>
    /// Checks is specified refresh token exists in database
    /// if not returns <c>null</c>.<br>
    /// Otherwise returns <see cref="RefreshTokenDto"/>
    /// </summary>
    /// <param name="id">Id of token</param>
    /// <returns>DTO of token</returns>
    public async Task<RefreshTokenDto?> Get(Guid id)
    {
        var dtos = db.GetTable<RefreshTokenDto>();
        // SingleOrDefault throws if more than one row has this id, rather than picking one.
        return await dtos.SingleOrDefaultAsync(record => record.Id == id);
    }
    
    /// <summary>
    /// Searched for all user refresh tokens.<br>
    /// If the user has no refresh tokens, return empty collection.
    /// </summary>
    /// <param name="userId">Id of user</param>
    /// <returns>DTO of token</returns>
    public async Task<IEnumerable<RefreshTokenDto>> GetByUserId(Guid userId)
    {
        var dtos = db.GetTable<RefreshTokenDto>();
        // ToListAsync runs the query here, so the caller gets a loaded list. The list is empty
        // when the user has no tokens.
        return await dtos.Where(record => record.UserId == userId).ToListAsync();
    }

    /// <summary>
    /// Saves provided refresh token to database
    /// </summary>
    /// <param name="dto">Refresh token</param>
    public async Task<RefreshTokenDto> Create(RefreshTokenDto dto)
    {
        var dtos = db.GetTable<RefreshTokenDto>();
        // Returns the row as the database stored it, including values the database fills in.
        return await dtos.InsertWithOutputAsync(dto);
    }
    
    /// <summary>
    /// Removes all user refresh tokens from database.
    /// The method block target user from getting a new token set.<br>
    /// If user has opened session, it will be killed
    /// </summary>
    /// <param name="userId">Id of user</param>
    public async Task DeleteAllUsersTokens(Guid userId)
    {
        var dtos = db.GetTable<RefreshTokenDto>();
        // Deleting zero rows is not an error here, unlike Delete.
        await dtos.Where(record => record.UserId == userId)
            .DeleteAsync();
    }
    
    /// <summary>
    /// Removes specified refresh token from database
    /// </summary>
    /// <param name="id">ID of token</param>
    public async Task Delete(Guid id)
    {
        // The affected-row count separates a missing id (0) from a duplicated id (more than 1).
        // Exactly one row returns without error.
        var count = await db.GetTable<RefreshTokenDto>()
            .Where(record => record.Id == id)
            .DeleteAsync();

        switch (count)
        {
            case 0:
                throw new ArgumentException($"Record with id={id} does not exists.", nameof(id));
            case > 1:
                throw new Exception("More than one raw is affected. Database integrity violation.");
        }
    }
}
