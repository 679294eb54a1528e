/*
 * Maps device records between the storage DTO and the in-memory model field by field. ToEntity is
 * used for records coming back from the repository or write service. ToDto is used for records
 * sent to the write service. The overload that takes an id lets a new device receive its key at
 * the moment of conversion.
 */
using Pellefen.PELNOTOR.Server.Data.DTO.Devices;
using Pellefen.PELNOTOR.Server.Models.Devices;

namespace Pellefen.PELNOTOR.Server.Services.Devices.Helpers;

public static class DeviceHelper
{
    public static DeviceModel ToEntity(this DeviceDto dto)
    {
        var entity = new DeviceModel();

        entity.Id = dto.Id;
        entity.LastSessionDate = dto.LastSessionDate;
        entity.LastSeenDate = dto.LastSeenDate;
        entity.NetworkAddress = dto.NetworkAddress;
        entity.ClientPort = dto.ClientPort;
        entity.Operator = dto.Operator;
        entity.SerialNumber = dto.SerialNumber;
        entity.Iccid = dto.Iccid;
        entity.SignalLevel = dto.SignalLevel;
        entity.SoftwareVersion = dto.SoftwareVersion;
        entity.TrafficBytes = dto.TrafficBytes;
        entity.TotalSessions = dto.TotalSessions;

        return entity;
    }

    public static DeviceDto ToDto(this DeviceModel entity)
    {
        var dto = new DeviceDto();
        
        // Value throws InvalidOperationException when the model has no Id, so callers must set or
        // check it first; UpdateDevice does this check.
        dto.Id = entity.Id!.Value;
        // A model without a session date is stored with the current local time.
        dto.LastSessionDate = entity.LastSessionDate ?? DateTime.Now;
        dto.LastSeenDate = entity.LastSeenDate;
        dto.NetworkAddress = entity.NetworkAddress;
        dto.ClientPort = entity.ClientPort;
        dto.Operator = entity.Operator;
        dto.Iccid = entity.Iccid;
        dto.SerialNumber = entity.SerialNumber;
        dto.SignalLevel = entity.SignalLevel;
        dto.SoftwareVersion = entity.SoftwareVersion;
        dto.TrafficBytes = entity.TrafficBytes;
        dto.TotalSessions = entity.TotalSessions;
        
        return dto;
    }

    /// <summary>
    /// Ignores the model's own Id and uses the given one; CreateNewDevice passes a freshly
    /// generated Guid here.
    /// </summary>
    public static DeviceDto ToDto(this DeviceModel entity, Guid id)
    {
        var dto = new DeviceDto();

        dto.Id = id;
        dto.LastSessionDate = entity.LastSessionDate ?? DateTime.Now;
        dto.LastSeenDate = entity.LastSeenDate;
        dto.NetworkAddress = entity.NetworkAddress;
        dto.ClientPort = entity.ClientPort;
        dto.Operator = entity.Operator;
        dto.SerialNumber = entity.SerialNumber;
        dto.Iccid = entity.Iccid;
        dto.SignalLevel = entity.SignalLevel;
        dto.SoftwareVersion = entity.SoftwareVersion;
        dto.TrafficBytes = entity.TrafficBytes;
        dto.TotalSessions = entity.TotalSessions;

        return dto;
    }
}
