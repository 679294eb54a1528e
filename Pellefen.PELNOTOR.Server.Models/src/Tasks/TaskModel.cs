/*
 * Identified task with a required name, the network addresses it targets, counts of queued and
 * handled devices, an enabled flag, a type identifier and optional JSON settings.
 */
using System.Text.Json;

namespace Pellefen.PELNOTOR.Server.Models.Tasks;

public class TaskModel : AbstractUniqueEntity
{
    public required string Name { get; set; }

    public List<int> TargetNetworkAddresses { get; set; }

    public int DevicesQueued { get; set; }

    public int DevicesHandled { get; set; }

    public bool IsEnabled { get; set; }

    public Guid TypeId { get; set; }

    public JsonDocument? Settings { get; set; }
}
