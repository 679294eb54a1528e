/*
 * Application options that can only be set during initialization. The tasks and specifications
 * paths default to relative folder names, the polling interval defaults to thirty seconds, and the
 * batch size defaults to 100.
 */
namespace Pellefen.PELNOTOR.Server.Models.Settings;

public class AppSettings
{
    public string TasksPath { get; init; } = "Tasks";
    public int MaxFailureAttempts { get; init; } = -1;

    public TimeSpan? PollingDeviceConnectionsInterval { get; init; } = TimeSpan.FromSeconds(30);
    public string SpecificationsPath { get; init; } = "Specifications";
    public int MaxBatchSize { get; init; } = 100;
}
