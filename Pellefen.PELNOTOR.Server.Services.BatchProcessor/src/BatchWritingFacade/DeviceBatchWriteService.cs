using Pellefen.PELNOTOR.Server.Data.DTO.Devices;
using Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchCommands.Helpers;

namespace Pellefen.PELNOTOR.Server.Services.BatchProcessor.BatchWritingFacade;

/// <summary>
/// Queues each device write as a batch command on the worker and waits for its result; a result
/// that does not come within 10 seconds ends the wait with a TimeoutException.
/// </summary>
public class DeviceBatchWriteService : IDeviceBatchWriteService
{
    private readonly DeviceBatchProcessor _processor;

    public DeviceBatchWriteService(DeviceBatchProcessor processor)
    {
        _processor = processor;
    }

    public Task<DeviceDto> CreateDeviceAsync(DeviceDto device, CancellationToken ct = default) =>
        RunAsync(new CreateDeviceCommand { Device = device }, ct);

    public Task<DeviceDto> UpdateDeviceAsync(DeviceDto device, CancellationToken ct = default) =>
        RunAsync(new UpdateDeviceCommand { Device = device }, ct);

    public Task<bool> UpdateTrafficAsync(int port, long delta, CancellationToken ct = default) =>
        RunAsync(new UpdateTrafficCommand { Port = port, Delta = delta }, ct);

    public Task<bool> UpdateLastSeenAsync(int port, DateTime dateTime, CancellationToken ct = default) =>
        RunAsync(new UpdateLastSeenCommand { Port = port, LastSeen = dateTime }, ct);

    private Task<T> RunAsync<T>(BatchCommandWithResult<T> command, CancellationToken ct)
    {
        _processor.Enqueue(command);
        return command.GetResultAsync(ct);
    }
}
