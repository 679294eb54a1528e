/*
 * Decodes and encodes an 8-byte firmware descriptor to and from FirmwareInformation, using
 * BitConverter's host byte order for the 16-bit fields. Decoded objects pass data-annotation
 * validation before being returned, so out-of-range content raises an exception instead of
 * producing an object.
 */
using Pellefen.Common.Utils.DataConverters;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;
using System.ComponentModel.DataAnnotations;

namespace Pellefen.PELNOTOR.Server.Services.Devices.Converters;

public class FirmwareConverter : IConverter<FirmwareInformation>
{
	/// <summary>
	/// Checks the annotations on all properties and throws a single ValidationException listing
	/// every failure, joined by semicolons.
	/// </summary>
	private static void ValidateObject(object instance)
	{
		var context = new ValidationContext(instance);
		var results = new List<ValidationResult>();
		if (!Validator.TryValidateObject(instance, context, results, validateAllProperties: true))
		{
			throw new ValidationException(string.Join("; ", results));
		}
	}

	public FirmwareInformation ToValue(byte[] bytes)
	{
		// Any other length is rejected before reading, so the fixed offsets below always stay in
		// range.
		if (bytes.Length != 8)
		{
			throw new ArgumentException("Firmware bytes must be 8 bytes");
		}

		var productCode = BitConverter.ToUInt16(bytes, 0);
		var hardwareVersion = bytes[2];
		var softwareVersion = BitConverter.ToUInt16(bytes, 4);
		var revision = bytes[6];
		// Modification is split: on a little-endian host byte 3 is its low byte and byte 7 its
		// high byte, so 0x01 and 0x02 give 0x0201 (513).
		var modification = BitConverter.ToUInt16([bytes[3], bytes[7]]);

		var firmwareInformation = FirmwareInformation.CreateInstance(productCode, hardwareVersion, softwareVersion, revision, modification);

		ValidateObject(firmwareInformation);

		return firmwareInformation;
	}

	public byte[] ToByteArray(FirmwareInformation value)
	{
		var bytes = new byte[8];

		var productCode = BitConverter.GetBytes(value.ProductCode);
		bytes[0] = productCode[0];
		bytes[1] = productCode[1];

		bytes[2] = (byte)value.HardwareVersion;

		var softwareVersion = BitConverter.GetBytes(value.SoftwareVersion);
		bytes[4] = softwareVersion[0];
		bytes[5] = softwareVersion[1];

		bytes[6] = (byte)value.Revision;

		// Written back to the same split positions 3 and 7 that ToValue reads, so a round trip
		// restores the value.
		var modification = BitConverter.GetBytes(value.Modification);
		bytes[3] = modification[0];
		bytes[7] = modification[1];

		return bytes;
	}

	public int GetDataTypeSize() => 8;
}
