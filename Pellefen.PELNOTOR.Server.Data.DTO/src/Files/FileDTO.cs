using LinqToDB.Mapping;

namespace Pellefen.PELNOTOR.Server.Data.DTO.Files;

/// <summary>
/// Данные записи файла
/// </summary>
[Table("files")]
public class FileDto : AbstractUniqueRecord
{
	/// <summary>
	/// Оригинальное имя файла
	/// </summary>
	[Column("name")]
	public required string Name { get; set; }

	/// <summary>
	/// Тип файла
	/// </summary>
	[Column("type")]
	public required string Type { get; set; }

	/// <summary>
	/// Хеш содержимого файла
	/// </summary>
	[Column("hash")]
	public string? Hash { get; set; }

	/// <summary>
	/// Дата создания файла
	/// </summary>
	[Column("created_at")]
	public DateTime CreateAt { get; set; }
}
