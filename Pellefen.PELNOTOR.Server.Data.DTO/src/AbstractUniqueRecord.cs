using LinqToDB.Mapping;

namespace Pellefen.PELNOTOR.Server.Data.DTO;

/// <summary>
/// Серверный класс записи во всех таблицах, в которых записи имеют уникальный идентификатор
/// </summary>
public abstract class AbstractUniqueRecord
{
	/// <summary>
	/// Уникальный идентификатор записи
	/// </summary>
	[PrimaryKey, Column("id")]
	public Guid Id { get; set; }
}
