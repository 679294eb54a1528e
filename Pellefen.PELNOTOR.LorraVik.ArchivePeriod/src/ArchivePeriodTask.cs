using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;
using Pellefen.Device.Drivers;
using System;
using System.Threading.Tasks;

namespace Pellefen.PELNOTOR.LorraVik.ArchivePeriod
{
    public class ArchivePeriodTask : ILorraVik<ArchivePeriodTaskSettings>, ICommonDescriptor<ArchivePeriodTaskSettings>
    {
        /// <summary>
        /// Имя задачи (LorraVik.Plugin.ArchivePeriod).
        /// </summary>
        public string Name { get; } = "Запись периода изменяемого архива";

        /// <summary>
        /// Инициализирует новый экземпляр задачи LorraVik.Plugin.ArchivePeriod с заданными настройками.
        /// </summary>
        /// <param name="settings">Настройки задачи (не может быть null).</param>
        /// <exception cref="ArgumentNullException">Выбрасывается, если settings равен null.</exception>
        public ArchivePeriodTask(ArchivePeriodTaskSettings settings)
        {
            // Rejecting null here keeps Settings non-null for Execute, which reads it without
            // checks.
            Settings = settings ?? throw new ArgumentNullException(nameof(settings), "Settings cannot be null");
        }

        /// <summary>
        /// Уникальный идентификатор типа задачи (LorraVik.Plugin.ArchivePeriod).
        /// </summary>
        public Guid TypeId => new Guid("7eaeb6f0-ea5c-4bb0-a921-7e663cb99b07");

        /// <summary>
        /// Текущие настройки задачи.
        /// </summary>
        public ArchivePeriodTaskSettings Settings { get; private set; }

        /// <summary>
        /// Обновляет настройки задачи.
        /// </summary>
        /// <param name="settings">Новые настройки (должны быть типа ArchivePeriodTaskSettings).</param>
        /// <exception cref="InvalidCastException">Выбрасывается, если тип settings не соответствует ArchivePeriodTaskSettings.</exception>
        public void SetSettings(ICommonSettings settings)
        {
            if (settings is ArchivePeriodTaskSettings typedSettings)
            {
                Settings = typedSettings;
            }
            else
            {
                // Only this task's own settings type is accepted; anything else, including null,
                // throws instead of being ignored.
                throw new InvalidCastException("Settings must be of type ArchivePeriodTaskSettings");
            }
        }

        /// <summary>
        /// Выполняет задачу: устанавливает значение изменяемого параметра устройства.
        /// </summary>
        /// <param name="device">Подключенное устройство.</param>
        /// <returns>Результат выполнения задачи.</returns>
        public async Task<LorraVikResult> Execute(ConnectedDevice device)
        {
            // Every failure becomes an error result, so Execute never throws to its caller.
            try
            {
                await device.UnlockDeviceAsync(Settings.DevicePassword.Value);

                // Unlocking must come first: a locked device is expected to reject the write, and
                // any unlock failure skips the write and is reported through the catch below.
                var parameter = device.Specification.GetRequiredParameter("archive-period");
                var access = ParameterAccessFactory.GetParameterAccess(device.ParameterAccessConfig, parameter);
                // Period is a byte, so the written value always lies in 0..255; no further range
                // check is made here.
                await access.AsNumeric().WriteAsync(Settings.Period);

                return LorraVikResult.Ok();
            }
            catch (Exception ex)
            {
                // Both messages are joined with a space; when there is no inner exception the
                // result ends with a trailing space.
                return LorraVikResult.Error($"Execute failed: {ex.Message} {ex.InnerException?.Message ?? string.Empty}");
            }
        }
    }
}
