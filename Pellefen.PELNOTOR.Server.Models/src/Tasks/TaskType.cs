/*
 * Named task type with a detection flag, which is false by default, and optional JSON settings.
 */
using System.Text.Json;

namespace Pellefen.PELNOTOR.Server.Models.Tasks;

public class TaskType : AbstractUniqueEntity
{
    public required string Name { get; set; }
    public bool IsDetected { get; set; } = false;

    public JsonDocument? Settings { get; set; }
}
