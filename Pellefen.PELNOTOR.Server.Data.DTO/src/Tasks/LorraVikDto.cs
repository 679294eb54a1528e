using LinqToDB;
using LinqToDB.Mapping;

using Pellefen.PELNOTOR.Server.Data.DTO.Devices;

namespace Pellefen.PELNOTOR.Server.Data.DTO.Tasks;

/// <summary>
/// Данные записи таблицы задач
/// </summary>
[Table("pellefen_tasks")]
public class LorraVikDto : AbstractUniqueRecord
{
	/// <summary>
	/// Имя задачи
	/// </summary>
	[Column("name")]
	public required string Name { get; set; }

	/// <summary>
	/// Массив сетевых адресов устройств, для которых должна выполняться задача
	/// </summary>
	[Column("target_network_addresses")]
	public int[] TargetNetworkAddresses { get; set; }

	/// <summary>
	/// Количество записей в БД результатов выполнения задачи
	/// </summary>
	[Column("devices_handled")]
	public int DevicesHandled { get; set; }

	/// <summary>
	/// Данные об использовании задачи
	/// </summary>
	[Column("is_enabled")]
	public bool IsEnabled { get; set; }

	/// <summary>
	/// Идентификатор типа задачи
	/// </summary>
	[Column("type_id")]
	public Guid TypeId { get; set; }

	/// <summary>
	/// Json строка с параметрами задачи
	/// </summary>
	[Column("settings", DataType = DataType.BinaryJson)]
	public required string Settings { get; set; }

	/// <summary>
	/// Данные об удалении задачи
	/// </summary>
	[Column(Name = "is_deleted")]
	public bool IsDeleted { get; set; }
}

/// <summary>
/// Данные записи таблицы результатов выполнения задач
/// </summary>
[Table("lorravik_results")]
public class LorraVikResultDto : AbstractUniqueRecord
{
	/// <summary>
	/// Идентификатор задачи
	/// </summary>
	[Column("task_id")]
	public Guid TaskId { get; set; }

	/// <summary>
	/// Идентификатор устройства, с которым осуществлялась работа в задачи
	/// </summary>
	[Column("device_id")]
	public Guid DeviceId { get; set; }

	/// <summary>
	/// Дата и время начала выполнения задачи
	/// </summary>
	[Column("start_time")]
	public DateTime StartTime { get; set; }

	/// <summary>
	/// Успешность выполнения
	/// </summary>
	[Column("is_success")]
	public bool IsSuccess { get; set; }

	/// <summary>
	/// Сообщение о выполнении
	/// </summary>
	[Column("message")]
	public string? Message { get; set; }

	/// <summary>
	/// Устройство
	/// </summary>
	[Association(ThisKey = nameof(DeviceId), OtherKey = nameof(DeviceDto.Id))]
	public DeviceDto? Device { get; set; }

	/// <summary>
	/// Задача
	/// </summary>
	[Association(ThisKey = nameof(TaskId), OtherKey = nameof(LorraVikDto.Id))]
	public LorraVikDto? Task { get; set; }
}

/// <summary>
/// Данные записи таблицы типов задач
/// </summary>
[Table("lorravik_types")]
public class LorraVikTypeDto : AbstractUniqueRecord
{
	/// <summary>
	/// Название типа задачи
	/// </summary>
	[Column("name")]
	public required string Name { get; set; }
}
