using LinqToDB.Mapping;

namespace Pellefen.PELNOTOR.Server.Data.DTO.IpBlacklist;

/// <summary>
/// Данные записи черного списка IP
/// </summary>
[Table("blacklisted_ip")]
public class BlacklistedIpRecordDto : AbstractUniqueRecord
{
	/// <summary>
	/// Момент добавления записи
	/// </summary>
	[Column("created_at")]
	public DateTime CreatedAt { get; set; }

	/// <summary>
	/// Адрес IP
	/// </summary>
	[Column("address")]
	public required string Address { get; set; }

	/// <summary>
	/// Кол-во неудачных попыток подключения
	/// </summary>
	[Column("failure_attempts")]
	public required int FailureAttempts { get; set; }
}
