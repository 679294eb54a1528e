/*
 * Database connection options that ToString joins into one semicolon-separated connection string.
 * The five required members must be given by whoever creates the object. Pool size, idle lifetime,
 * pruning and timeout values fall back to their defaults.
 */
namespace Pellefen.PELNOTOR.Server.Models.Settings;

public class DbConnectionSettings
{
    public required string Database { get; init; } = string.Empty;
    public required string Host { get; init; } = string.Empty;
    public required string Port { get; init; } = string.Empty;
    public required string UserId { get; init; } = string.Empty;
    public required string Password { get; init; } = string.Empty;
    public int MaxPoolSize { get; init; } = 500;
    public int MinPoolSize { get; init; } = 1;
    public int ConnectionIdleLifetime { get; init; } = 30;
    public int ConnectionPruningInterval { get; init; } = 10;
    public int ConnectionTimeout { get; init; } = 15;
    public int CommandTimeout { get; init; } = 30;

    /// <summary>
    /// Writes each key=value pair followed by a semicolon, in a fixed order, and inserts values as
    /// they are, without quoting. For example, Host=db and Port=5432 make the result start
    /// Host=db;Port=5432;, and the defaults add Maximum Pool Size=500;Minimum Pool Size=1;.
    /// </summary>
    public override string ToString()
    {
        return $"Host={Host};" +
               $"Port={Port};" +
               $"Database={Database};" +
               $"User Id={UserId};" +
               $"Password={Password};" +
               $"Maximum Pool Size={MaxPoolSize};" +
               $"Minimum Pool Size={MinPoolSize};" +
               $"Connection Idle Lifetime={ConnectionIdleLifetime};" +
               $"Connection Pruning Interval={ConnectionPruningInterval};" +
               $"Timeout={ConnectionTimeout};" +
               $"Command Timeout={CommandTimeout};";
    }
}
