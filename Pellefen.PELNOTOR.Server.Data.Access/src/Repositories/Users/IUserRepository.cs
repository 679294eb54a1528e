/*
 * Contract for user records. GetUsers requires paging values and can omit one user by Id, and
 * lookups go by Id or login.
 */
using Pellefen.PELNOTOR.Server.Data.DTO.Users;

namespace Pellefen.PELNOTOR.Server.Data.Access.Repositories.Users;

public interface IUserRepository
{
    Task<int> GetCount();
    Task<IEnumerable<UserDto>> GetUsers(int limit, int offset, Guid? excludeUserId = null);
    Task<UserDto?> GetUserById(Guid id);
    Task<UserDto?> GetUserByLogin(string login);
    Task<UserDto> UpdateExistedUser(UserDto dto);
    Task DeleteUser(Guid id);
    Task<UserDto> CreateUser(UserDto dto);
}
