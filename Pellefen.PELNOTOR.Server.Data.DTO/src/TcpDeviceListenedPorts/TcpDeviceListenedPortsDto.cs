namespace Pellefen.PELNOTOR.Server.Data.DTO.TcpDeviceListenedPorts;

using LinqToDB.Mapping;

/// <summary>
/// Данные записи о слушающем порте сервера опроса TCP
/// </summary>
[Table("listened_ports")]
public class TcpDeviceListenedPortsDto : AbstractUniqueRecord
{
	/// <summary>
	/// Номер порта
	/// </summary>
	[Column("port")]
	public int Port { get; set; }

	/// <summary>
	/// Нестандартное имя слушающего порта
	/// </summary>
	[Column("name")]
	public string? Name { get; set; }
}
