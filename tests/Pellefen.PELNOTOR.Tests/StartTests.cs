/*
 * Tests start-up: database migrations and the default settings file. A dedicated database is
 * recreated empty and given to two hosts in turn through the same setting override, so the second
 * host sees what the first applied. The settings test writes a named file beside the program and
 * checks its contents and that a second call does not write it again.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using Pellefen.PELNOTOR.Server.Common.Helpers;
using Pellefen.PELNOTOR.Server.Models.Settings;
using Pellefen.PELNOTOR.Server.Services.Migrations.Interfaces;
using Pellefen.PELNOTOR.Server.Services.UserManagement;

namespace Pellefen.PELNOTOR.Tests;

public class StartTests
{
    [Fact]
    public async Task An_empty_database_is_migrated_and_a_second_start_finds_nothing_to_apply()
    {
        const string database = "pelnotor_tests_migrations";
        // A separate database keeps this test away from the shared test data and starts it with no
        // migrations applied.
        TestHost.RecreateDatabase(database);
        var settings = new Dictionary<string, string?> { ["ConnectionStrings:Database"] = database };

        using (var first = TestHost.Create(settings: settings))
        using (var scope = first.Services.CreateScope())
        {
            var migrations = scope.Get<IMigrationService>();
            Assert.True(migrations.GetRunner().HasMigrationsToApplyUp());
            migrations.MigrateUp();
            // The user query works only once tables exist, and the migrated database holds no
            // users.
            Assert.Equal(0, await scope.Get<IUserManagementService>().GetUsersCount());
        }

        using (var second = TestHost.Create(settings: settings))
        using (var scope = second.Services.CreateScope())
        {
            Assert.False(scope.Get<IMigrationService>().GetRunner().HasMigrationsToApplyUp());
        }
    }

    [Fact]
    public void A_first_start_without_settings_writes_the_default_file_beside_the_program()
    {
        const string name = "default-settings-test.json";
        var path = Path.Combine(AppContext.BaseDirectory, name);
        // Removes a file left by an earlier run, which would make the first call return false.
        File.Delete(path);

        // Returns true when it writes the file and false when the file already exists, as the
        // second call shows.
        Assert.True(ConfigCreaterHelper.CreateConfigurationFile(name));
        var written = JsonSerializer.Deserialize<GeneralAppSettings>(File.ReadAllText(path))!;
        Assert.Equal("Tasks", written.AppSettings.TasksPath);
        Assert.False(ConfigCreaterHelper.CreateConfigurationFile(name));
        File.Delete(path);
    }
}
