/*
 * Wraps an injected migration runner. MigrateUp checks for pending upgrades before running them
 * and logs which branch was taken. GetRunner returns that same runner instance so callers can
 * drive it directly.
 */
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using Microsoft.Extensions.Logging;
using Pellefen.PELNOTOR.Server.Services.Migrations.Interfaces;

namespace Pellefen.PELNOTOR.Server.Services.Migrations.Implementations;

public class MigrationService : IMigrationService
{
    private IMigrationRunner _runner;
    private readonly ILogger<IMigrationService> _logger;

    public MigrationService(IMigrationRunner runner, ILogger<IMigrationService> logger)
    {
        _runner = runner;
        _logger = logger;
    }

    public void MigrateUp()
    {
        // Checking first lets the log say whether any migration actually ran.
        if (_runner.HasMigrationsToApplyUp())
        {
            _logger.LogInformation("Starting migration.");
            _runner.MigrateUp();
        }
        else
        {
            _logger.LogInformation("No migration to apply.");
        }
    }

    public IMigrationRunner GetRunner()
    {
        return _runner;
    }
}
