/*
 * Writes a display-mode bitmask and a delay to a connected device with firmware product code 49.
 * The values come from an XML file in file storage. Execute checks the product code and unlocks
 * the device with the settings' password. It then reads the root's Mask and Delay attributes and
 * writes the mask as bytes to the "display-mode" parameter and the delay as a number to
 * "display-mode-delay". Any exception becomes an error result instead of propagating.
 */
using Pellefen.PELNOTOR.LorraVik.DisplayMode1F;
using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Providers;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;
using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using Pellefen.Device.Drivers;

namespace Pellefen.PELNOTOR.LorraVik.DisplayMode1F
{
    public class DisplayModeTask1F : ILorraVik<DisplayModeTask1FSettings>, ICommonDescriptor<DisplayModeTask1FSettings>
    {
        public DisplayModeTask1F(DisplayModeTask1FSettings settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings), "Settings cannot be null");
        }

        public Guid TypeId => new Guid("229d5d53-7c78-486e-9ca6-18ee1ac59572");
        public string Name => "Запись режима индикации 1Ф";

        public DisplayModeTask1FSettings Settings { get; private set; }

        public void SetSettings(ICommonSettings settings)
        {
            // Only the concrete settings type is accepted; any other type, including null, throws
            // instead of being ignored.
            if (settings is DisplayModeTask1FSettings displayModeTask1FSettings)
            {
                Settings = displayModeTask1FSettings;
            }
            else
            {
                throw new InvalidCastException("Settings must be of type DisplayModeTask1FSettings");
            }
        }

        public async Task<LorraVikResult> Execute(ConnectedDevice device)
        {
            try
            {
                // The product check comes before unlocking, so a device that does not match is
                // never touched.
                if (device.FirmwareInfo.ProductCode != 49)
                    return LorraVikResult.Error("The product version does not match this task.");

                // If no password is set, .Value throws, and the catch turns that into an error
                // result.
                await device.UnlockDeviceAsync(Settings.DevicePassword!.Value);
                var stream = await new FileStreamProvider().ReadAsync(Settings.FileId.ToString()!);
                
                ulong mask = 0;
                int delay = 0;
                await using (stream)
                {
                    var root = (await XDocument.LoadAsync(stream, LoadOptions.None, System.Threading.CancellationToken.None)).Root;
                    // A missing root or attribute gives null, and Convert turns null into 0, so an
                    // absent Mask writes zero; non-numeric text throws.
                    mask = Convert.ToUInt64(root?.Attribute("Mask")?.Value);
                    delay = Convert.ToInt32(root?.Attribute("Delay")?.Value);
                }

                var displayModeParameter = device.Specification.GetRequiredParameter("display-mode");
                var displayModeDelayParameter = device.Specification.GetRequiredParameter("display-mode-delay");
                // GetBytes yields 8 bytes in machine order, e.g. on little-endian hardware mask 1
                // becomes 01 00 00 00 00 00 00 00.
                var maskBytes = BitConverter.GetBytes(mask);

                await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, displayModeParameter)
                    .AsByteArray().WriteAsync(maskBytes);
                // The delay is written only after the mask write succeeds.
                await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, displayModeDelayParameter)
                    .AsNumeric().WriteAsync(delay);
                
                return LorraVikResult.Ok();
            }
            catch (Exception e)
            {
                // The inner exception's message is appended when present, so causes from lower
                // layers still reach the result.
                return LorraVikResult.Error($"Execute failed: {e.Message} {e.InnerException?.Message ?? string.Empty}");
            }
        }
    }
}
