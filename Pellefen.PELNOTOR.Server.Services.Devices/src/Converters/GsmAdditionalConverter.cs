/*
 * Reads a GSM signal level out of an 8-byte block; only decoding is implemented.
 */
using Pellefen.Common.Utils.DataConverters;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.Server.Services.Devices.Converters;

public class GsmAdditionalConverter : IConverter<GsmAdditionalInfo>
{
	public GsmAdditionalInfo ToValue(byte[] data)
	{
		if (data.Length != 8)
		{
			throw new ArgumentException("Gsm additional info must be 8 bytes");
		}

		// Only byte 4 is used, reinterpreted as signed, so 0xFF reads as -1.
		var level = (sbyte)data[4];

		return new GsmAdditionalInfo() { SignalLevel = level };
	}

	public byte[] ToByteArray(GsmAdditionalInfo value)
	{
		throw new NotSupportedException();
	}

	public int GetDataTypeSize() => 8;
}
