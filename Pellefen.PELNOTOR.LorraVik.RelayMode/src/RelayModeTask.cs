/*
 * Configures a connected device's relay shutdown conditions from one RelayModeTaskSettings
 * instance in a single pass. Execute unlocks the device with the settings password and builds a
 * one-byte condition mask from seven flags. It then writes voltage, power and energy thresholds
 * only for the limits that are enabled, and writes the mask last. Every device access goes through
 * named specification parameters and ParameterAccessFactory, and any exception ends the run as an
 * error result instead of propagating.
 */
using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;
using System;
using System.Threading.Tasks;
using Pellefen.Device.Drivers;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.PELNOTOR.LorraVik.RelayMode;

namespace Pellefen.PELNOTOR.LorraVik.RelayMode;

public class RelayModeTask : ILorraVik<RelayModeTaskSettings>
{
    public RelayModeTask(RelayModeTaskSettings settings)
    {
        // Null is rejected here, so Execute can read Settings without checking the object itself
        // for null.
        Settings = settings ?? throw new ArgumentNullException(nameof(settings), "Settings cannot be null");
    }

    /// <inheritdoc/>
    public Guid TypeId => new("88E6C9FB-8E1A-4ed9-BF94-0A9E8BE1D9EB");

    /// <inheritdoc/>
    public string Name => "Запись режимов работы реле";

    /// <inheritdoc/>
    public RelayModeTaskSettings Settings { get; private set; }

    /// <summary>
    /// Only a RelayModeTaskSettings instance is accepted. Anything else throws
    /// InvalidCastException, and so does null, because it fails the type pattern; this differs from
    /// the ArgumentNullException the constructor throws.
    /// </summary>
    public void SetSettings(ICommonSettings settings)
    {
        if (settings is RelayModeTaskSettings typedSettings)
        {
            Settings = typedSettings;
        }
        else
        {
            throw new InvalidCastException("Settings must be of type RelayModeTaskSettings");
        }
    }

    /// <inheritdoc/>
    public async Task<LorraVikResult> Execute(ConnectedDevice device)
    {
        // Any failure, including unlock or a missing parameter, is turned into an error result
        // rather than thrown, so the caller only sees LorraVikResult.
        try
        {
            // Разблокировка на весь запрос
            await device.UnlockDeviceAsync(Settings.DevicePassword.Value!);

            // ------------------ 1. Формируем маску -----------------
            byte mask = 0;
            // Bit layout: 0 RemoteShutdown, 1 power limit, 2 energy limit, 3 voltage limit, 4
            // TemperEvidentShutdown, 5 OpenTerminalStripShutdown, 6 MagneticFieldExposureShutdown;
            // bit 7 stays 0. Example: remote, power limit and magnetic field on gives 1 + 2 + 64 =
            // 67 (0x43).
            mask |= (byte)(Settings.RemoteShutdown ? 1 : 0);
            mask |= (byte)((Settings.EnergyPowerContainer.IsPowerLimit ? 1 : 0) << 1);
            mask |= (byte)((Settings.EnergyContainer.IsEnergyLimit ? 1 : 0) << 2);
            mask |= (byte)((Settings.VoltageContainer.IsVoltageLimit ? 1 : 0) << 3);
            mask |= (byte)((Settings.TemperEvidentShutdown ? 1 : 0) << 4);
            mask |= (byte)((Settings.OpenTerminalStripShutdown ? 1 : 0) << 5);
            mask |= (byte)((Settings.MagneticFieldExposureShutdown ? 1 : 0) << 6);

            // ------------------ 2. Напряжение --------------------
            if (Settings.VoltageContainer.IsVoltageLimit)
            {
                // The ushort threshold goes through a numeric accessor. An exception from the
                // lookup or the write skips every later step, including the mask write.
                var voltageParam = device.Specification.GetRequiredParameter("relay-voltage-shutdown");
                var accessor = ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, voltageParam).AsNumeric();
                await accessor.WriteAsync(Settings.VoltageContainer.VoltageRelayShutdown);
            }

            // ------------------ 3. Мощность ----------------------
            if (Settings.EnergyPowerContainer.IsPowerLimit)
            {
                // All four tariff parameters are looked up before any is written, so a failing
                // lookup stops the run before the first power value is sent.
                var powerParameterT1 = device.Specification.GetRequiredParameter("relay-active-shutdown-power-tariff-1");
                var powerParameterT2 = device.Specification.GetRequiredParameter("relay-active-shutdown-power-tariff-2");
                var powerParameterT3 = device.Specification.GetRequiredParameter("relay-active-shutdown-power-tariff-3");
                var powerParameterT4 = device.Specification.GetRequiredParameter("relay-active-shutdown-power-tariff-4");

                // Writes run one after another, tariff 1 to 4. If one throws, the earlier tariff
                // writes have already been sent and are not undone here.
                await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, powerParameterT1).AsNumeric().WriteAsync(Settings.EnergyPowerContainer.ActiveShutdownPowerTariff1);
                await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, powerParameterT2).AsNumeric().WriteAsync(Settings.EnergyPowerContainer.ActiveShutdownPowerTariff2);
                await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, powerParameterT3).AsNumeric().WriteAsync(Settings.EnergyPowerContainer.ActiveShutdownPowerTariff3);
                await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, powerParameterT4).AsNumeric().WriteAsync(Settings.EnergyPowerContainer.ActiveShutdownPowerTariff4);
            }

            // ------------------ 4. Энергия -----------------------
            if (Settings.EnergyContainer.IsEnergyLimit)
            {
                // Same lookup-then-write pattern as the power block, gated by IsEnergyLimit and
                // using the energy tariff keys.
                var energyParameterT1 = device.Specification.GetRequiredParameter("relay-active-shutdown-energy-tariff-1");
                var energyParameterT2 = device.Specification.GetRequiredParameter("relay-active-shutdown-energy-tariff-2");
                var energyParameterT3 = device.Specification.GetRequiredParameter("relay-active-shutdown-energy-tariff-3");
                var energyParameterT4 = device.Specification.GetRequiredParameter("relay-active-shutdown-energy-tariff-4");

                await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, energyParameterT1).AsNumeric().WriteAsync(Settings.EnergyContainer.ActiveShutdownEnergyTariff1);
                await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, energyParameterT2).AsNumeric().WriteAsync(Settings.EnergyContainer.ActiveShutdownEnergyTariff2);
                await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, energyParameterT3).AsNumeric().WriteAsync(Settings.EnergyContainer.ActiveShutdownEnergyTariff3);
                await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, energyParameterT4).AsNumeric().WriteAsync(Settings.EnergyContainer.ActiveShutdownEnergyTariff4);
            }

            // ---------------------- 5. Маска ---------------------
            var maskParam = device.Specification.GetRequiredParameter("relay-conditions-mask");
            // The mask is sent as a one-element byte array on every run that gets this far. A run
            // with every flag off still writes 0.
            await ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, maskParam)
                     .AsByteArray()
                     .WriteAsync(new[] { mask });

            // Reached only when the unlock, every enabled threshold write and the mask write all
            // finished without an exception.
            return LorraVikResult.Ok();
        }
        catch (Exception ex)
        {
            // Joins the outer and inner exception messages; with no inner exception the text ends
            // in a trailing space.
            return LorraVikResult.Error($"Execute failed: {ex.Message} {ex.InnerException?.Message ?? string.Empty}");
        }
    }
}
