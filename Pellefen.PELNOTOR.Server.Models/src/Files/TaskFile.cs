/*
 * Identified file record with a required name and type and a creation time.
 */
namespace Pellefen.PELNOTOR.Server.Models.Files;

public class TaskFile : AbstractUniqueEntity
{
    public required string Name { get; set; }
    public required string Type { get; set; }
    public DateTime CreateAt { get; set; }
}
