using LinqToDB.Mapping;

namespace Pellefen.PELNOTOR.Server.Data.DTO.Devices;

/// <summary>
/// Данные записи об устройстве
/// </summary>
[Table("devices")]
public class DeviceDto : AbstractUniqueRecord
{
	/// <summary>
	/// Сетевой адрес
	/// </summary>
	[Column("address")]
	public int? NetworkAddress { get; set; }

	/// <summary>
	/// Серийный номер устройства
	/// </summary>
	[Column("serial_number")]
	public int SerialNumber { get; set; }

	/// <summary>
	/// Пользовательский порт в сессии подключения
	/// </summary>
	[Column("client_port")]
	public int? ClientPort { get; set; }

	/// <summary>
	/// Версия программного обеспечения устройства
	/// </summary>
	[Column("software_version")]
	public string? SoftwareVersion { get; set; }

	/// <summary>
	/// Уровень используемого сигнала подключения
	/// </summary>
	[Column("signal_level")]
	public double? SignalLevel { get; set; }

	/// <summary>
	/// ICCID-номер SIM-карты устройства
	/// </summary>
	[Column("iccid")]
	public string? Iccid { get; set; }

	/// <summary>
	/// Дата последней сессии устройства
	/// </summary>
	[Column("last_session_date")]
	public DateTime? LastSessionDate { get; set; }

	/// <summary>
	/// Дата последнего появления устройства на связи
	/// </summary>
	[Column("last_seen_date")]
	public DateTime? LastSeenDate { get; set; }

	/// <summary>
	/// Трафик, затраченный для связи с устройством
	/// </summary>
	[Column("traffic_bytes")]
	public long TrafficBytes { get; set; }

	/// <summary>
	/// Данные об операторе
	/// </summary>
	[Column("operator")]
	public string? Operator { get; set; }

	/// <summary>
	/// Кол-во посещений устройства  (входов в Online)
	/// </summary>
	[Column("total_sessions")]
	public int TotalSessions { get; set; }
}
