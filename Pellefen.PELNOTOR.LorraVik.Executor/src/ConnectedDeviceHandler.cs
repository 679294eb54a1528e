using Microsoft.Extensions.Logging;
using Pellefen.Common.Utils.Communication.Connections;
using Pellefen.Device.Drivers;
using Pellefen.Device.Drivers.Builders;
using Pellefen.Device.Specification.Modules;
using Pellefen.PELNOTOR.Server.Models.Devices;
using Pellefen.PELNOTOR.Server.Services.Devices.Converters;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Factory;
using Pellefen.PELNOTOR.Server.Services.Devices.Interfaces;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;
using System.Text;

namespace Pellefen.PELNOTOR.LorraVik.Executor
{
    /// <summary>
    /// Обработчик подключенных устройств, выполняющий идентификацию и выполнение задач
    /// </summary>
    public class ConnectedDeviceHandler : IConnectedDeviceHandler
    {
        private readonly ILogger<ConnectedDeviceHandler> _logger;
        private readonly IDevicesService _devicesService;
        private readonly IDeviceSpecificationsService _specificationsService;
        private readonly ILorraViksExecutor _tasksExecutor;

        /// <summary>
        /// Создает новый экземпляр класса ConnectedDeviceHandler
        /// </summary>
        /// <param name="logger">Логгер для записи сообщений</param>
        /// <param name="devicesService">Сервис для работы с устройствами</param>
        /// <param name="specificationsService">Сервис для работы со спецификациями устройств</param>
        /// <param name="tasksExecutor">Исполнитель задач</param>
        public ConnectedDeviceHandler(
            ILogger<ConnectedDeviceHandler> logger,
            IDevicesService devicesService,
            IDeviceSpecificationsService specificationsService,
            ILorraViksExecutor tasksExecutor)
        {
            _logger = logger;
            _devicesService = devicesService;
            _specificationsService = specificationsService;
            _tasksExecutor = tasksExecutor;
        }

        /// <summary>
        /// Обрабатывает запрос на подключение устройств
        /// </summary>
        /// <param name="connection">Соединение с устройством</param>
        /// <param name="serialNumbers">Список серийных номеров ожидаемых устройств</param>
        /// <param name="connectionKey">Ключ соединения для логирования</param>
        /// <returns>Массив подключенных и идентифицированных устройств</returns>
        /// <exception cref="DeviceNotFoundException">Выбрасывается, когда устройства не найдены или не удалось их идентифицировать</exception>
        public async Task<IEnumerable<ConnectedDevice>> HandleConnectedRequest(IThreadSafeConnection connection, List<int> serialNumbers, string connectionKey)
        {
            // Fails with DeviceNotFoundException once every attempt is used up, so the guard below
            // only catches a result where every entry is null.
            var devices = await IdentifyRequest(connection, connectionKey, serialNumbers);

            if (devices is null || !devices.Any())
            {
                _logger.LogWarning("{ConnectionKey} No devices identified", connectionKey);
                throw new DeviceNotFoundException();
            }

            // IdentifyRequest keeps null entries for addresses that failed. They are dropped here,
            // so the returned list holds only devices that were identified.
            var validDevices = devices.Where(d => d is not null).ToList();

            foreach (var device in validDevices)
            {
                // Models are fetched and tasks run one device at a time: the devices share this
                // scope's database connection, which serves one command at a time.
                DeviceModel deviceModel = await GetDeviceModel(device);

                // A device with no saved model gets no tasks run, but it is still returned with
                // the identified devices.
                if (deviceModel is not null)
                {
                    device.Model = deviceModel;
                    // If a device's tasks fail, the exception comes out of here and the devices
                    // are not returned.
                    await _tasksExecutor.ExecuteTasks(device);
                }
                else
                {
                    _logger.LogWarning("{ConnectionKey} Model not found for device SN:{FactoryNumber}", connectionKey, device.FactoryNumber);
                }
            }

            return validDevices;
        }

        /// <summary>
        /// Получает информацию о GSM-модуле устройства
        /// </summary>
        /// <param name="accessConfig">Конфигурация доступа к параметрам</param>
        /// <returns>Информация о GSM-модуле</returns>
        /// <exception cref="InvalidOperationException">Выбрасывается, когда GSM-модуль не найден в спецификации</exception>
        private async Task<GsmAdditionalInfo> GetGsmInformation(IParameterAccessConfig accessConfig)
        {
            // This method uses the shared module list rather than the device's own, so every
            // device is read through the same gsm-module parameters.
            var gsmModule = _specificationsService.Modules?.FirstOrDefault(m => m.Id == "gsm-module") ?? throw new InvalidOperationException("GSM module not found");

            var gsmAddParam = gsmModule.GetRequiredParameter("gsm-additional");
            var gsmAdditional = await ParameterAccessFactory.GetParameterAccess(accessConfig, gsmAddParam)
                .AsSpecificType(new GsmAdditionalConverter())
                .ReadAsync();

            // Failing to read the ICCID is not fatal. It becomes "-", which keeps the operator
            // lookup and saving working.
            try
            {
                var gsmIccidParam = gsmModule.GetRequiredParameter("gsm-iccid");
                var iccidBytes = await ParameterAccessFactory.GetParameterAccess(accessConfig, gsmIccidParam)
                    .AsByteArray()
                    .ReadAsync();
                // The raw bytes are padded with NULs, so both NULs and whitespace are trimmed off.
                gsmAdditional.Iccid = Encoding.ASCII.GetString(iccidBytes).Trim('\0').Trim();
            }
            catch
            {
                _logger.LogWarning("GSM ICCID not found");
                gsmAdditional.Iccid = "-";
            }

            return gsmAdditional;
        }

        /// <summary>
        /// Получает список модулей устройства на основе его спецификации
        /// </summary>
        /// <param name="currentSpecification">Спецификация устройства</param>
        /// <returns>Список спецификаций модулей устройства</returns>
        private List<ModuleSpecification> GetDeviceModules(Device.Specification.Devices.DeviceSpecification currentSpecification)
        {
            // Keeps the module ids this specification lists that exist in the shared list, so the
            // device gets only its own modules.
            List<string> modulesName = _specificationsService?.Modules?.Select(m => m.Id).Intersect(currentSpecification.Modules).ToList();
            if (modulesName == null || modulesName.Count == 0)
            {
                return [];
            }

            return _specificationsService.Modules?.Where(m => modulesName.Contains(m.Id)).ToList() ?? [];
        }

        /// <summary>
        /// Идентифицирует отдельное устройство и создает объект ConnectedDevice
        /// </summary>
        /// <param name="connection">Соединение с устройством</param>
        /// <param name="networkAddress">Сетевой адрес устройства</param>
        /// <returns>Идентифицированное устройство</returns>
        /// <exception cref="InvalidOperationException">Выбрасывается, когда не удалось найти необходимые спецификации</exception>
        private async Task<ConnectedDevice> IdentifyDevice(IThreadSafeConnection connection, int networkAddress)
        {
            // The firmware layout is read through the "default" specification, because the
            // device's real specification is unknown until its product code is read.
            var defaultSpecification = _specificationsService.Specifications?.FirstOrDefault(s => s.Id == "default") ?? throw new InvalidOperationException("Default specification not found");
            var parameterAccessConfig = DeviceConfigFactory.CreateParameterAccessConfig(connection, networkAddress, "pellefen");

            var firmwareParam = defaultSpecification.GetRequiredParameter("firmware");
            var firmware = await ParameterAccessFactory.GetParameterAccess(parameterAccessConfig, firmwareParam)
                .AsSpecificType(new FirmwareConverter())
                .ReadAsync();

            // The product code chooses the specification by its Tag. An unknown code throws, and
            // that address then counts as unidentified.
            var currentSpecification = _specificationsService.Specifications?.FirstOrDefault(s => s.Tag == firmware.ProductCode.ToString()) ?? throw new InvalidOperationException("Current specification not found");

            var factoryNumberParam = currentSpecification.GetRequiredParameter("factory-number");
            var factoryNumber = await ParameterAccessFactory.GetParameterAccess(parameterAccessConfig, factoryNumberParam).AsNumeric().ReadAsync();

            var gsmAdditional = await GetGsmInformation(parameterAccessConfig);

            return new ConnectedDevice
            {
                FirmwareInfo = firmware,
                NetworkAddress = networkAddress,
                FactoryNumber = (int)factoryNumber,
                Specification = currentSpecification,
                ParameterAccessConfig = parameterAccessConfig,
                GsmInfo = gsmAdditional,
                Modules = GetDeviceModules(currentSpecification)
            };
        }

        /// <summary>
        /// Выполняет идентификацию устройств с повторными попытками при неудаче
        /// </summary>
        /// <param name="connection">Соединение с устройствами</param>
        /// <param name="connectionKey">Ключ соединения для логирования</param>
        /// <param name="networkAddresses">Список сетевых адресов для идентификации</param>
        /// <returns>Массив успешно идентифицированных устройств</returns>
        /// <exception cref="DeviceNotFoundException">Выбрасывается при исчерпании всех попыток или отсутствии устройств</exception>
        private async Task<IEnumerable<ConnectedDevice>> IdentifyRequest(IThreadSafeConnection connection, string connectionKey, List<int> networkAddresses)
        {
            // Runs at most 5 attempts. The pause is a flat 1 s when nothing is identified, and
            // grows as attempt × 1 s after an exception (1, 2, 3, 4 s).
            const int maxAttempts = 5;
            int attempt = 1;

            while (attempt <= maxAttempts)
            {
                try
                {
                    if (_specificationsService.Specifications == null)
                    {
                        throw new InvalidOperationException("Specifications list is null");
                    }

                    // The address list never changes between attempts, so an empty list only
                    // wastes time in retries before throwing.
                    if (networkAddresses.Count == 0)
                    {
                        if (attempt < maxAttempts)
                        {
                            _logger.LogWarning("{ConnectionKey} No devices found on attempt {Attempt}/{MaxAttempts}. Retrying...", connectionKey, attempt, maxAttempts);
                            await Task.Delay(1000);
                            attempt++;
                            continue;
                        }
                        else
                        {
                            throw new DeviceNotFoundException();
                        }
                    }

                    // All addresses are queried at once over the shared connection. A failure on
                    // one address is logged and turned into null, so it does not stop the others.
                    var searchTasks = networkAddresses.Select(async address =>
                    {
                        try
                        {
                            var device = await IdentifyDevice(connection, address);
                            _logger.LogInformation("{ConnectionKey} Device detected NA: {NetworkAddress} ", connectionKey, device.NetworkAddress);
                            _logger.LogInformation("NA: {NetworkAddress} Firmware: {FirmwareInfo}", device.NetworkAddress, device.FirmwareInfo);
                            _logger.LogInformation("NA: {NetworkAddress} GSM ICCID: {Iccid}", device.NetworkAddress, device.GsmInfo.Iccid);
                            return device;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError("NA: {NetworkAddress} Device could not be identified - {Message}", address, ex.Message + ex.InnerException?.Message);
                            return null;
                        }
                    });

                    var identifiedDevices = await Task.WhenAll(searchTasks);

                    // A retry happens only when every address failed. If at least one succeeds,
                    // the result is returned with its nulls still in place.
                    if (identifiedDevices is null || identifiedDevices.All(d => d is null))
                    {
                        if (attempt < maxAttempts)
                        {
                            _logger.LogWarning("{ConnectionKey} No devices successfully identified on attempt {Attempt}/{MaxAttempts}. Retrying...", connectionKey, attempt, maxAttempts);
                            await Task.Delay(1000);
                            attempt++;
                            continue;
                        }
                        else
                        {
                            throw new DeviceNotFoundException();
                        }
                    }

                    // The returned array lines up with networkAddresses, and failed positions hold
                    // null.
                    return identifiedDevices;
                }
                catch (Exception ex)
                {
                    // The DeviceNotFoundException thrown in the try on the last attempt also lands
                    // here, is logged, and is thrown again as a new instance.
                    if (attempt < maxAttempts)
                    {
                        _logger.LogWarning("{ConnectionKey} Attempt {Attempt}/{MaxAttempts} failed: {Message}. Retrying...", connectionKey, attempt, maxAttempts, ex.Message);
                        await Task.Delay(1000 * (attempt));
                    }
                    else
                    {
                        _logger.LogError("{ConnectionKey} All {MaxAttempts} attempts failed - {Message}", connectionKey, maxAttempts, ex.Message + ex.InnerException?.Message);
                        throw new DeviceNotFoundException();
                    }
                }
                // Only reached after a caught exception. The branches that retry increment attempt
                // themselves and then continue.
                attempt++;
            }
            throw new DeviceNotFoundException();
        }

        /// <summary>
        /// Обновляет информацию о устройстве в базе данных
        /// </summary>
        /// <param name="device">Информация о подключенном устройстве</param>
        /// <returns>Обновленная модель устройства</returns>
        private async Task<DeviceModel> GetDeviceModel(ConnectedDevice device)
        {
            var existingDevice = await _devicesService.GetDeviceBySerialNumber(device.FactoryNumber);

            string operatorName = "Неизвестно";
            // ICCID becomes "-" when it could not be read. "Неизвестно" is used only when GsmInfo
            // is null.
            string iccid = device.GsmInfo?.Iccid ?? "Неизвестно";
            sbyte signalLevel = device.GsmInfo?.SignalLevel ?? 0;
            string softwareVersion = device.FirmwareInfo.ToString();

            if (_specificationsService.Iccids != null)
            {
                // Matching is a prefix test, and the first entry in the list that matches wins. A
                // null GsmInfo throws here.
                var iccidInfo = _specificationsService.Iccids.FirstOrDefault(i => device.GsmInfo.Iccid.StartsWith(i.IccidPrefix));
                operatorName = iccidInfo?.Operator ?? "Неизвестно";
            }

            // The initial values apply only to a new device; an existing one gets this session's
            // date and network address below, with the other session values.
            var deviceModel = existingDevice ?? new DeviceModel
            {
                SerialNumber = device.FactoryNumber,
                LastSessionDate = DateTime.Now,
                NetworkAddress = device.NetworkAddress,
                Operator = operatorName,
                Iccid = iccid,
                SignalLevel = signalLevel,
                TotalSessions = 0,
                SoftwareVersion = softwareVersion
            };

            // Each identification counts as one session, so a new device is saved with a count of
            // 1.
            deviceModel.TotalSessions++;
            deviceModel.LastSessionDate = DateTime.Now;
            deviceModel.NetworkAddress = device.NetworkAddress;
            deviceModel.Operator = operatorName;
            deviceModel.Iccid = iccid;
            deviceModel.SignalLevel = signalLevel;
            deviceModel.SoftwareVersion = softwareVersion;

            return await _devicesService.SaveDevice(deviceModel);
        }
    }
}
