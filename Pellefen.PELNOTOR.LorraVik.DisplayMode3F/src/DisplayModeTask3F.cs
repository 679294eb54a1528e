/*
 * Writes a display-mode setup to a connected device. Execute checks the firmware product code and
 * unlocks the device with the settings' password. It then loads an XML file found by the settings'
 * file id, reads the Mask and Delay attributes from its root, and writes them to the display-mode
 * and display-mode-delay parameters. Failures inside Execute come back as an error result instead
 * of being thrown.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using Pellefen.Device.Drivers;
using Pellefen.PELNOTOR.LorraVik;
using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Providers;
using Pellefen.PELNOTOR.Server.Services.Devices;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.DisplayMode3F;

public class DisplayModeTask3F : ILorraVik<DisplayModeTask3FSettings>
{
    #region Constructor
    public DisplayModeTask3F(DisplayModeTask3FSettings settings)
    {
        // Null is rejected here, so Execute can read Settings without a null check.
        Settings = settings ?? throw new ArgumentNullException(nameof(settings), "Settings cannot be null");
    }
    #endregion Constructor

    #region ICommonDescriptor
    public Guid TypeId => new("5014a826-db6b-4e15-b506-73173be9fbb8");

    public string Name => "Запись режима индикации 3Ф";

    public DisplayModeTask3FSettings Settings { get; private set; }

    public void SetSettings(ICommonSettings settings)
    {
        // Any other type, null included, fails this pattern and reaches the InvalidCastException.
        if (settings is DisplayModeTask3FSettings taskSettings)
        {
            Settings = taskSettings;
            return;
        }

        throw new InvalidCastException("Settings must be of type DisplayModeTask3FSettings");
    }
    #endregion ICommonDescriptor

    #region ILorraVik
    public async Task<LorraVikResult> Execute(ConnectedDevice device)
    {
        try
        {
            // Any other product code is refused before the device is unlocked or written to.
            if (device.FirmwareInfo.ProductCode != 0x35)
            {
                return LorraVikResult.Error("The product version does not match this task.");
            }

            // Value throws when no password is set, and the catch below turns that into an error
            // result.
            await device.UnlockDeviceAsync(Settings.DevicePassword!.Value);

            var provider = new FileStreamProvider();
            var fileContent = await provider
                .ReadAsync(Settings.FileId.ToString());

            ulong mask = 0;
            int delay = 0;
            
            await using (var stream = fileContent)
            {
                var document = await XDocument.LoadAsync(stream, LoadOptions.None, default);
                var root = document.Root;

                // A missing root or attribute gives null, which Convert turns into 0. Text that is
                // not a number throws FormatException and ends in the catch. For example, Mask="5"
                // gives 5.
                mask = Convert.ToUInt64(root?.Attribute("Mask")?.Value);
                delay = Convert.ToInt32(root?.Attribute("Delay")?.Value);
            }

            var parameter = device.Specification.GetRequiredParameter("display-mode");
            var access = ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, parameter);
            var displayModeDelayParameter = device.Specification.GetRequiredParameter("display-mode-delay");

            // GetBytes gives eight bytes in the machine's byte order. On a little-endian machine,
            // 5 becomes 05 00 00 00 00 00 00 00.
            var bytes = BitConverter.GetBytes(mask);
            await access
                .AsByteArray()
                .WriteAsync(bytes);
            // The delay is written after the mask. If this write fails, the mask is already on the
            // device and the result is still an error.
            await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, displayModeDelayParameter)
                .AsNumeric()
                .WriteAsync(delay);

            return LorraVikResult.Ok();
        }
        catch (Exception ex)
        {
            return LorraVikResult.Error($"Execute failed: {ex.Message} {ex.InnerException?.Message ?? string.Empty}");
        }
    }    
    #endregion ILorraVik
}
