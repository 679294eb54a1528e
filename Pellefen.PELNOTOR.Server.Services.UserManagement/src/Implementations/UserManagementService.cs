/*
 * Wraps the user and refresh-token repositories with input checks, BCrypt hashing and
 * transactions. Reads go straight to the user repository and blank the Password of every returned
 * User. Create, update and delete open a transaction on the shared IDataBaseAccess, commit on
 * success, and on any exception roll back and rethrow the message as DataBaseException. Bad input
 * is reported earlier, as CustomValidationException or ArgumentException, before any transaction
 * is opened.
 */
using BCrypt.Net;
using Pellefen.PELNOTOR.Server.API.Exceptions;
using Pellefen.PELNOTOR.Server.Common.Exceptions;
using Pellefen.PELNOTOR.Server.Common.Validation;
using Pellefen.PELNOTOR.Server.Data.Access;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Authentication;
using Pellefen.PELNOTOR.Server.Data.Access.Repositories.Users;
using Pellefen.PELNOTOR.Server.Data.DTO.Users;
using Pellefen.PELNOTOR.Server.Models.Users;
using Pellefen.PELNOTOR.Server.Services.UserManagement.Helpers;

namespace Pellefen.PELNOTOR.Server.Services.UserManagement.Implementations;
/// <see cref="IUserManagementService"/>
public class UserManagementService : IUserManagementService
{
    /// <summary>
    /// Only the transaction methods are called on _dataBase; the repositories do all reads and
    /// writes between begin and commit.
    /// </summary>
    private readonly IDataBaseAccess _dataBase;
    private readonly IUserRepository _usersRepository;
    private readonly IRefreshTokensRepository _tokenRepository;
    public UserManagementService(IDataBaseAccess dataBaseAccess,
        IUserRepository userRepository,
        IRefreshTokensRepository refreshTokensRepository
        )
    {
        _dataBase = dataBaseAccess;
        _usersRepository = userRepository;
        _tokenRepository = refreshTokensRepository;
    }
    /// <summary>
    /// Валидация пользователя.
    /// </summary>
    /// <param name="login">Логин пользователя.</param>
    /// <param name="userName">Имя пользователя.</param>
    /// <param name="password">Пароль.</param>
    /// <returns>Результат валидации.</returns>
    private List<ValidationErrorMessage> ValidateUser(string login, string userName, string password)
    {
        // Every check runs and adds to the list instead of stopping at the first, so the caller
        // sees all problems at once.
        var errors = new List<ValidationErrorMessage>();

        // Проверка на корректность входных данных.
        if (string.IsNullOrEmpty(login))
            errors.Add(new("login", "Логин пользователя не может быть пустым."));

        if (string.IsNullOrEmpty(userName))
            errors.Add(new("userName", "Имя пользователя не может быть пустым."));

        if (string.IsNullOrEmpty(password))
            errors.Add(new("password", "Пароль пользователя не может быть пустым."));

        // The null guard keeps Length from throwing; an empty password fails both checks, so ""
        // yields two password errors while "abc" yields one.
        if (password is not null && password.Length < 8)
            errors.Add(new("password", "Минимальная длина пароля 8 символов."));

        return errors;
    }
    public async Task<int> GetUsersCount()
    {
        return await _usersRepository.GetCount();
    }
    public async Task<IEnumerable<User>> GetUsers(int limit, int offset, Guid? excludeUserId = null)
    {
        var records = await _usersRepository.GetUsers(limit, offset, excludeUserId);

        // Select is deferred, so ToEntity and the Password blanking run when the caller enumerates
        // the result, and again on each enumeration.
        return records.Select(record =>
        {
            var user = record.ToEntity();
            user.Password = null;
            return user;
        });
    }
    public async Task<User?> GetUserById(Guid id)
    {
        // Null when the repository finds no record; otherwise the hash is dropped before
        // returning.
        var user = (await _usersRepository.GetUserById(id))?.ToEntity();
        if (user is not null)
            user.Password = null;
        return user;
    }
    /// <summary>
    /// Throws ArgumentException when the user is missing or the old password does not match the
    /// stored BCrypt hash, and CustomValidationException when newPassword breaks the rules of
    /// CreateUser; only after these checks pass is newPassword hashed and saved.
    /// </summary>
    public async Task ChangePassword(Guid id, string oldPassword, string newPassword)
    {
        // получение пользователя
        var user = await _usersRepository.GetUserById(id) ?? throw new ArgumentException("Пользователь не найден", nameof(id));

        // проверка старого пароля
        if (!BCrypt.Net.BCrypt.Verify(oldPassword, user.Password))
            throw new ArgumentException("Текущий пароль указан неверно", nameof(oldPassword));

        // проверка нового пароля
        var errors = ValidateUser(user.Login, user.UserName, newPassword);
        if (errors.Count != 0)
            throw new CustomValidationException("Change password validation error.", errors);
        //хэширование и обновление пользователя в базе
        user.Password = BCrypt.Net.BCrypt.HashPassword(newPassword);
        // The whole record read above is written back with only Password changed.
        await _usersRepository.UpdateExistedUser(user);
    }
    public async Task DeleteUser(Guid id)
    {
        // проверка аргументов
        if (id == Guid.Empty)
            throw new ArgumentException($"Values with null GUIDs are not allowed.", nameof(id));

        // The empty Guid has already been refused. Tokens and user are deleted in one transaction,
        // tokens first, so a failure in either step leaves both in place.
        await _dataBase.BeginTransactionAsync();
        try
        {
            // проверяем, есть ли токены у пользователя
            if ((await _tokenRepository.GetByUserId(id)).Any())
            {
                // если токены есть - удаляем
                await _tokenRepository.DeleteAllUsersTokens(id);
            }

            await _usersRepository.DeleteUser(id);
            await _dataBase.CommitTransactionAsync();
        }
        catch (Exception ex)
        {
            // Any failure, including one raised by a repository, is rolled back and rethrown as
            // DataBaseException carrying only the original message.
            await _dataBase.RollbackTransactionAsync();
            throw new DataBaseException(ex.Message);
        }
    }
    /// <summary>
    /// Field validation comes first, then the login lookup, then a transaction around the insert;
    /// the first two throw CustomValidationException without touching the transaction.
    /// </summary>
    public async Task<User> CreateUser(string login, string password, string userName, UserRoles groupId)
    {
        // валидация полей
        var errors = ValidateUser(login, userName, password);
        if (errors is not null && errors.Count != 0)
            throw new CustomValidationException("Create user validation error.", errors);

        // The uniqueness lookup runs before, and outside, the transaction.
        var existed = await _usersRepository.GetUserByLogin(login);
        if (existed is not null)
        {
            errors = new(1)
            {
                new("Login", "Пользователь с таким логином уже существует."),
            };
            throw new CustomValidationException("Create user validation error.", errors);
        }

        await _dataBase.BeginTransactionAsync();
        try
        {
            // A new Guid is assigned here, the plain password is replaced by its BCrypt hash, and
            // the role is stored as its int value.
            var dto = new UserDto
            {
                Id = Guid.NewGuid(),
                Login = login,
                Password = BCrypt.Net.BCrypt.HashPassword(password),
                UserName = userName,
                GroupId = (int)groupId
            };
            var record = await _usersRepository.CreateUser(dto);
            await _dataBase.CommitTransactionAsync();
            // The returned User is built from the stored record, so unlike the read methods its
            // Password holds the hash.
            return record.ToEntity();
        }
        catch (Exception ex)
        {
            await _dataBase.RollbackTransactionAsync();
            throw new DataBaseException(ex.Message);
        }
    }
    /// <summary>
    /// Existence is checked first, then the name; whitespace-only names are refused here, although
    /// ValidateUser lets them through.
    /// </summary>
    public async Task<User> UpdateUser(Guid id, string userName, int groupId)
    {
        // Существует ли указанный пользователь?
        var existed = await _usersRepository.GetUserById(id) ?? throw new ArgumentException($"User with id {id} does not exist", nameof(id));

        if (string.IsNullOrWhiteSpace(userName))
            throw new ArgumentException("Имя пользователя не может быть пустым", nameof(userName));

        await _dataBase.BeginTransactionAsync();
        try
        {
            // перезапись существующего пользователя
            existed.UserName = userName;
            // groupId is an int here and is stored as given; ToEntity later casts it to UserRoles.
            existed.GroupId = groupId;

            var record = await _usersRepository.UpdateExistedUser(existed);
            await _dataBase.CommitTransactionAsync();

            // As in CreateUser, the returned entity keeps the password hash.
            return record.ToEntity();
        }
        catch (Exception ex)
        {
            await _dataBase.RollbackTransactionAsync();
            throw new DataBaseException(ex.Message);
        }
    }
}
