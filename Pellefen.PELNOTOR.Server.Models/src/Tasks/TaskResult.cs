/*
 * Records the outcome of one task on one device. Both are required, along with a start time, a
 * success flag and an optional message.
 */
using Pellefen.PELNOTOR.Server.Models.Devices;

namespace Pellefen.PELNOTOR.Server.Models.Tasks;

public class TaskResult : AbstractUniqueEntity
{
    public required DeviceModel DeviceModel { get; set; }
    public DateTime StartTime { get; set; }
    public bool IsSuccess { get; set; }
    public string? Message { get; set; }
    public required TaskModel TaskModel { get; set; }
}
