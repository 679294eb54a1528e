/*
 * Exposes loaded device specifications, module specifications and ICCID records, with asynchronous
 * methods that fill these collections.
 */
using Pellefen.Device.Specification.Devices;
using Pellefen.Device.Specification.Modules;
using Pellefen.PELNOTOR.Server.Services.Devices.AdditionalFiles;

namespace Pellefen.PELNOTOR.Server.Services.Devices.Interfaces;

public interface IDeviceSpecificationsService
{
	IEnumerable<DeviceSpecification> Specifications { get; }
	IEnumerable<ModuleSpecification> Modules { get; }
	IEnumerable<IccidInfo> Iccids { get; }

	Task LoadSpecificationsAsync(string directoryPath);
	Task LoadIccidsAsync();
}
