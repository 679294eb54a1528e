/*
 * Implements an ILorraVik task that writes a parsed tariff schedule file to a connected device.
 * Execute registers code pages, unlocks the device with the settings' password, reads the file by
 * its ID and parses it. It then writes special days, sends the Next switch and passes control to
 * WriteBlocks, which writes each block through a fixed chain of stages and ends with the date. Any
 * exception becomes an error result instead of propagating.
 */
using System.Text;
using Pellefen.PELNOTOR.LorraVik.Interfaces;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.DlmsModels;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Enums;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Helpers;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Models;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Stages;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Providers;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler;

public class TariffScheduleTask
    : ILorraVik<TariffScheduleTaskSettings>, ICommonDescriptor<TariffScheduleTaskSettings>
{
    public Guid TypeId { get; } = new Guid("8ce25612-ad39-4188-a7f7-372297153e0a");
    public string Name { get; } = "Запись тарифного расписания";

    public TariffScheduleTask(TariffScheduleTaskSettings settings)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings), "Settings cannot be null");
    }

    public TariffScheduleTaskSettings Settings { get; private set; }

    /// <summary>
    /// Only this task's own settings type is accepted; any other type, or null, throws
    /// InvalidCastException and leaves the current settings in place.
    /// </summary>
    public void SetSettings(ICommonSettings settings)
    {
        if (settings is TariffScheduleTaskSettings tariffScheduleTaskSettings)
        {
            Settings = tariffScheduleTaskSettings;
            return;
        }

        throw new InvalidCastException("Settings must be of type TariffScheduleTaskSettings");
    }

    private async Task WriteSpecialDays(ConnectedDevice device, params DlmsSpecialDay[] specialDays)
    {
        var stage = new WriteSpecialDaysStage();
        
        await stage.Execute(device, specialDays);
    }

    private async Task SwitchDlmsSchedule(ConnectedDevice device, DlmsScheduleSwitch command)
    {
        var stage = new DlmsScheduleSwitchStage();

        await stage.Execute(device, command);
    }

    /// <summary>
    /// Each block is written in the same order: name, week names, week payloads, seasons, season
    /// week names, day IDs, then time zones. After that a Primary block sends ActivateNext, a Next
    /// block sends nothing, and any other kind throws, which stops later blocks after that block's
    /// data is already written.
    /// </summary>
    private async Task WriteBlocks(ConnectedDevice device, TariffSchedule schedule)
    {
        foreach (var block in schedule.Blocks)
        {
            var nameStage = new WriteTariffNameStage(block.Name);
            await nameStage.Execute(device);
            
            var weeksStage = new WriteTariffWeeksStage(block.Weeks
                .Select(w => w.Name)
                .ToArray());
            await weeksStage.Execute(device);

            var dayOfWeeksStage = new WriteTariffDayOfWeeksStage(block.Weeks);
            await dayOfWeeksStage.Execute(device);
            
            var aggregateSeasonsStage = new WriteAggregateSeasonsStage(block.Seasons);
            await aggregateSeasonsStage.Execute(device);

            var writeTariffWeeksOfSeasonsStage = new WriteTariffWeeksOfSeasonsStage(block.Seasons
                .Select(s => s.WeekName)
                .ToList());
            await writeTariffWeeksOfSeasonsStage.Execute(device);

            var writeTariffDaysStage = new WriteTariffDaysStage(block.ProfileDays
                .Select(d => d.DayId)
                .ToList());
            await writeTariffDaysStage.Execute(device);

            // Each profile day gets its own write, with its ID as the first byte before its time
            // zones.
            foreach (var profileDay in block.ProfileDays)
            {
                var writeTariffTimeZonesStage = new WriteTariffTimeZonesStage(profileDay.DayId, profileDay.TimeZones);
                await writeTariffTimeZonesStage.Execute(device);
            }
            
            switch (block.Kind)
            {
                case TariffBlockKind.Primary:
                    await SwitchDlmsSchedule(device, DlmsScheduleSwitch.ActivateNext);
                    break;
                case TariffBlockKind.Next:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        // Runs once after all blocks, and sends DlmsTariffDate.Default when the file has no
        // DateNext.
        var dateNextStage = new WriteDlmsDateNextStage(schedule.DateNext ?? DlmsTariffDate.Default);
        await dateNextStage.Execute(device);
    }

    public async Task<LorraVikResult> Execute(ConnectedDevice device)
    {
        try
        {
            // This must come before DlmsStringConverterHelper is first used, because code page
            // 1251 is not available on .NET without this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            await device.UnlockDeviceAsync(Settings.DevicePassword.Value);

            var stream = await new FileStreamProvider().ReadAsync(Settings.FileId.ToString());

            var parser = new TariffScheduleParser();
            var schedule = await parser.ParseFromStream(stream);

            // Special days and the Next command go out once, before any block is written.
            await WriteSpecialDays(device, schedule.SpecialDays.ToArray());
            await SwitchDlmsSchedule(device, DlmsScheduleSwitch.Next);
            await WriteBlocks(device, schedule);
            
            return LorraVikResult.Ok();
        }
        catch (Exception ex)
        {
            // A failure at any step, including unlock, file read or parse, returns an error with
            // the message and any inner message, and earlier writes are not undone.
            return LorraVikResult.Error($"Execute failed: {ex.Message} {ex.InnerException?.Message ?? string.Empty}");
        }
    }
}
