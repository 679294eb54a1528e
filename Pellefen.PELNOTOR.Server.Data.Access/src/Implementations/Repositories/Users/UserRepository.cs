/*
 * Counts, pages, finds, creates, updates and deletes UserDto rows through the shared database
 * access. Lookups by id or login return null when absent. Update and delete compare the
 * affected-row count with one and throw on zero or on more than one.
 */
using LinqToDB;
using Pellefen.PELNOTOR.Server.Data.Access.Infrastructure;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Users;
using Pellefen.PELNOTOR.Server.Data.DTO;
using Pellefen.PELNOTOR.Server.Data.DTO.Users;

namespace Pellefen.PELNOTOR.Server.Data.Access.Implementations.Repositories.Users;

public sealed class UserRepository : IUserRepository
{
    public UserRepository( IDataBaseAccess database ) => _database = database;

    private IDataBaseAccess _database;

    public async Task<int> GetCount() => await _database.GetTable<UserDto>().CountAsync();

    public async Task<IEnumerable<UserDto>> GetUsers( int limit = 10, int offset = 0, Guid? excludeUserId = null )
    {
        // AsQueryable lets the optional filter be added before paging, so filter, skip and take
        // run as one query.
        var users = _database.GetTable<UserDto>().AsQueryable();

        // The excluded user is removed before paging; with limit 10, a page holds up to 10 other
        // users.
        if( excludeUserId != null ) users = users.Where(record => record.Id != excludeUserId.Value);

        return await users.Skip(offset)
            .Take(limit)
            .ToListAsync();
    }

    public async Task<UserDto> GetUserById( Guid id ) =>
        await _database.GetTable<UserDto>().SingleOrDefaultAsync(u => u.Id == id);

    public async Task<UserDto> GetUserByLogin( string login ) =>
        await _database.GetTable<UserDto>().SingleOrDefaultAsync(u => u.Login == login);

    public async Task<UserDto> UpdateExistedUser( UserDto dto )
    {
        // Only UserName, Password and GroupId are written; other fields of the dto, such as Login,
        // keep their stored values.
        var count = await _database.GetTable<UserDto>().Where(record => record.Id == dto.Id).Set(record => record.UserName, dto.UserName).Set(record => record.Password, dto.Password).Set(record => record.GroupId, dto.GroupId).UpdateAsync();


        if( count == 0 ) throw new ArgumentException( $"User with id={dto.Id} was not found", nameof(dto.Id) );

        // The update has already been applied when this check throws.
        if( count > 1 ) throw new Exception( "More than one raw is affected. Database integrity violation." );

        // Returns the dto as passed in, not a reloaded row.
        return dto;
    }

    public async Task DeleteUser( Guid id )
    {
        var count = await _database.GetTable<UserDto>()
            .Where(record => record.Id == id)
            .DeleteAsync();


        if( count == 0 ) throw new ArgumentException( $"Record with id={id} does not exists.", nameof(id) );

        // The delete has already run when a count above one is reported.
        if( count > 1 ) throw new Exception( "More than one raw is affected. Database integrity violation." );
    }

    public async Task<UserDto> CreateUser( UserDto dto ) =>
        await _database.GetTable<UserDto>().InsertWithOutputAsync(dto);
}
