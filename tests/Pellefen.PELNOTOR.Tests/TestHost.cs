using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using Pellefen.PELNOTOR.Server;
using Pellefen.PELNOTOR.Server.Models.Settings;
using Pellefen.PELNOTOR.Server.Services.Migrations.Interfaces;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pellefen.PELNOTOR.Tests;

/// <summary>
/// Builds the server's container through its own registration, against a test database that is
/// created empty and migrated once per run.
/// </summary>
public static class TestHost
{
    public const string DatabaseName = "pelnotor_tests";

    private static readonly Lazy<bool> Database = new(CreateDatabase);

    public static IHost Create(Action<IServiceCollection>? configure = null, Dictionary<string, string?>? settings = null)
    {
        _ = Database.Value;
        return Build(configure, settings);
    }

    private static IHost Build(Action<IServiceCollection>? configure = null, Dictionary<string, string?>? settings = null)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Database"] = DatabaseName
        });
        if (settings != null)
            builder.Configuration.AddInMemoryCollection(settings);
        builder.Services.AddPelnotorServer(builder.Configuration);
        configure?.Invoke(builder.Services);
        return builder.Build();
    }

    public static T Get<T>(this IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Drops and recreates the test database, then migrates it through the server's own
    /// migration service, as the start does.
    /// </summary>
    private static bool CreateDatabase()
    {
        RecreateDatabase(DatabaseName);
        using var host = Build();
        using var scope = host.Services.CreateScope();
        scope.Get<IMigrationService>().MigrateUp();
        return true;
    }

    /// <summary>
    /// Drops the named database if it exists and creates it empty, as the settings' role.
    /// </summary>
    public static void RecreateDatabase(string name)
    {
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .Build();
        var settings = configuration.GetSection("ConnectionStrings").Get<DbConnectionSettings>()!;
        var admin = new NpgsqlConnectionStringBuilder(settings.ToString()) { Database = "postgres", Pooling = false };
        using var connection = new NpgsqlConnection(admin.ConnectionString);
        connection.Open();
        using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", connection);
        drop.ExecuteNonQuery();
        using var create = new NpgsqlCommand($"CREATE DATABASE {name}", connection);
        create.ExecuteNonQuery();
    }
}
