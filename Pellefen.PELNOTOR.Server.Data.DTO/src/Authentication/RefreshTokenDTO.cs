using LinqToDB.Mapping;

namespace Pellefen.PELNOTOR.Server.Data.DTO.Authentication;

/// <summary>
/// Данные записи в таблице обновляющих токенов
/// </summary>
[Table("refresh_tokens")]
public sealed class RefreshTokenDto : AbstractUniqueRecord
{
	/// <summary>
	/// Идентификатор пользователя
	/// </summary>
	[Column("user_id")]
	public Guid UserId { get; set; }

	/// <summary>
	/// Дата-Время, после которого токен протухает
	/// </summary>
	[Column("expired_after")]
	public DateTime ExpiredAfter { get; set; }

	/// <summary>
	/// Дата-Время первого использования
	/// </summary>
	[Column("not_available_before")]
	public DateTime NotAvailableBefore { get; set; }

	/// <summary>
	/// Идентификатор токена
	/// </summary>
	[Column("token_id")]
	public Guid TokenId { get; set; }
}
