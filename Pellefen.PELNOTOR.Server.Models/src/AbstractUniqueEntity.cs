/*
 * Base type that gives each entity an optional Guid identity, which stays null until assigned.
 */
namespace Pellefen.PELNOTOR.Server.Models;

public abstract class AbstractUniqueEntity
{
    protected AbstractUniqueEntity()
    {
    }

    public Guid? Id { get; set; }
}
