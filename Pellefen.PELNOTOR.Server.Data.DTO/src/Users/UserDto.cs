using LinqToDB.Mapping;

namespace Pellefen.PELNOTOR.Server.Data.DTO.Users;

/// <summary>
/// Данные записи о пользователе
/// </summary>
[Table("users")]
public sealed class UserDto : AbstractUniqueRecord
{
	/// <summary>
	/// Логин пользователя в системе
	/// </summary>
	[Column("login")]
	public required string Login { get; set; }

	/// <summary>
	/// Пароль пользователя
	/// </summary>
	[Column("password")]
	public string? Password { get; set; }

	/// <summary>
	/// Имя пользователя
	/// </summary>
	[Column("user_name")]
	public required string UserName { get; set; }

	/// <summary>
	/// Идентификатор группы пользователя
	/// </summary>
	[Column("group_id")]
	public int GroupId { get; set; }
}
