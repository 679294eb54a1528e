using LinqToDB;
using Pellefen.PELNOTOR.Server.Models.Settings;

namespace Pellefen.PELNOTOR.Server.Data.Access.Infrastructure;

/// <summary>
/// Builds the linq2db connection options for PostgreSQL from the configured connection settings.
/// </summary>
public static class DataOptionsFactory
{
    public static DataOptions Create(DbConnectionSettings settings) =>
        new DataOptions().UsePostgreSQL(settings.ToString());
}
