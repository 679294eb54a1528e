/*
 * Empty abstract type that can't be instantiated, only referenced by type.
 */
namespace Pellefen.PELNOTOR.Server.Services.Migrations.Migrations;

public abstract class MigrationStartupMarker
{
}
