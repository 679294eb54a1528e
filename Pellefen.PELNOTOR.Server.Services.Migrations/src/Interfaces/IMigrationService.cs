/*
 * Contract for applying pending migrations and exposing the runner that applies them.
 */
using FluentMigrator.Runner;
using Microsoft.Extensions.Logging;

namespace Pellefen.PELNOTOR.Server.Services.Migrations.Interfaces;

public interface IMigrationService
{
    void MigrateUp();
    IMigrationRunner GetRunner();
}
