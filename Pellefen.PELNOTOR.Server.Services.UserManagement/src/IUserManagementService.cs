/*
 * Declares the operations on user accounts: counting, paging, fetching one, creating, updating,
 * changing a password and deleting. GetUsersCount gives the total and GetUsers a slice chosen by
 * limit and offset, optionally skipping one user by ID, so the two together support paging. Reads
 * return models with Password cleared.
 */
using Pellefen.PELNOTOR.Server.Models.Users;

namespace Pellefen.PELNOTOR.Server.Services.UserManagement;

/// <summary>
/// In UserManagementService, failures surface as exceptions rather than return values:
/// CustomValidationException or ArgumentException for bad input, DataBaseException for storage
/// errors in create, update and delete. CreateUser takes the role as UserRoles, UpdateUser as a raw
/// int.
/// </summary>
public interface IUserManagementService
{
    /// <summary>
    /// Получить количество пользователей.
    /// </summary>
    /// <returns>Количество.</returns>
    Task<int> GetUsersCount();
    /// <summary>
    /// Получить пользователей.
    /// </summary>
    /// <param name="limit">Колиечество.</param>
    /// <param name="offset">Смещение.</param>
    /// <param name="excludeUserId">ID пользователя, который нужно исключить.</param>
    /// <returns>Пользователи.</returns>
    Task<IEnumerable<User>> GetUsers(int limit, int offset, Guid? excludeUserId = null);
    /// <summary>
    /// Получить пользователя по ID.
    /// </summary>
    /// <param name="id">ID пользователя.</param>
    /// <returns>Пользователь.</returns>
    Task<User?> GetUserById(Guid id);
    /// <summary>
    /// Создать нового пользователя.
    /// </summary>
    /// <param name="login">Логин.</param>
    /// <param name="password">пароль.</param>
    /// <param name="userName">Имя пользователя.</param>
    /// <param name="groupId">Группа пользователя.</param>
    /// <returns>Созданный пользователь.</returns>
    Task<User> CreateUser(string login, string password, string userName, UserRoles groupId);
    /// <summary>
    /// Обновить пользователя.
    /// </summary>
    /// <param name="id">ID пользователя, которого нужно обновить.</param>
    /// <param name="userName">Имя пользователя.</param>
    /// <param name="groupId">Группа пользователя.</param>
    /// <returns>Обновленный пользователь</returns>
    Task<User> UpdateUser(Guid id, string userName, int groupId);
    /// <summary>
    /// Сменить пароль пользователя.
    /// </summary>
    /// <param name="id">ID пользователя.</param>
    /// <param name="oldPassword">Старый пароль пользователя.</param>
    /// <param name="newPassword">Новый пароль пользователя.</param>
    Task ChangePassword(Guid id, string oldPassword, string newPassword);
    /// <summary>
    /// Удалить пользователя.
    /// </summary>
    /// <param name="id">Пользователя, которого нужно удалить.</param>
    Task DeleteUser(Guid id);
}
