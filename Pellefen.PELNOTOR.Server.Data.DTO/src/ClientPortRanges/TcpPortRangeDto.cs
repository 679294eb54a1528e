using LinqToDB.Mapping;

namespace Pellefen.PELNOTOR.Server.Data.DTO.ClientPortRanges;

/// <summary>
/// Данные записи диапазона портов клиентского приложения для TCP
/// </summary>
[Table("client_listened_port_range")]
public class TcpPortRangeDto : AbstractUniqueRecord
{
	/// <summary>
	/// Начальный порт диапазона
	/// </summary>
	[Column("start_port")]
	public int StartPort { get; set; }

	/// <summary>
	/// Конечный порт диапазона
	/// </summary>
	[Column("end_port")]
	public int EndPort { get; set; }
}
