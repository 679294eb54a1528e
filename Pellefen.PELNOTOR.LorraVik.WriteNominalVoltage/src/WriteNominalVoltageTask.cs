/*
 * Writes a configured nominal-voltage value to a connected device as a task run through the
 * ILorraVik interface. Settings arrive through the constructor or SetSettings, and Execute reads
 * them: it unlocks the device with the stored password, finds the "nominal-voltage" parameter in
 * the device specification, builds an access object for it and writes the value as a number. Any
 * exception in those steps becomes an error result rather than being thrown.
 */
using Pellefen.Device.Drivers;
using Pellefen.Device.Specification.Elements.Parameters;

using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.LorraVik.WriteNominalVoltage;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

using System;

using System.Threading.Tasks;


namespace Pellefen.PELNOTOR.LorraVik.WriteNominalVoltage
{
    /// <summary>
    /// Задача установки напряжения
    /// </summary>
    public class WriteNominalVoltageTask : ILorraVik<WriteNominalVoltageTaskSettings>
    {
        public WriteNominalVoltageTask(WriteNominalVoltageTaskSettings settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings), "Settings cannot be null");
        }

        public Guid TypeId => new Guid("ed432d2b-70aa-4e6c-ab63-b7484350bbd5");

        public string Name => "Запись номинального напряжения";

        public WriteNominalVoltageTaskSettings Settings { get; private set; }

        public void SetSettings(ICommonSettings settings)
        {

            // Any other settings type throws InvalidCastException and leaves the current Settings
            // unchanged.
            if (settings is WriteNominalVoltageTaskSettings concreteSettings)
            {
                Settings = concreteSettings;
            }
            else
            {
                throw new InvalidCastException("Settings must be of type WriteNominalVoltageTaskSettings");
            }

        }

        /// <summary>
        /// Выполнение задачи
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public async Task<LorraVikResult> Execute(ConnectedDevice device)
        {

            try
            {

                // Unlocking comes before the write, and a missing password throws here and ends up
                // as an error result.
                await device.UnlockDeviceAsync(Settings.DevicePassword!.Value);

                var nominalVoltageSpec = device.Specification.GetRequiredParameter("nominal-voltage");

                var nominalVoltageAccess = ParameterAccessFactory.GetParameterAccess(
                    device.ParameterAccessConfig, nominalVoltageSpec);

                // Because the setting is a ushort, the value written is always within 0 to 65535.
                await nominalVoltageAccess.AsNumeric().WriteAsync(Settings.NominalVoltage);

                return LorraVikResult.Ok();

            }
            catch (Exception ex)
            {
                // With no inner exception the text ends in a trailing space, for example "Execute
                // failed: timeout ".
                return LorraVikResult.Error($"Execute failed: {ex.Message} {ex.InnerException?.Message ?? string.Empty}");

            }

        }

    }

}
