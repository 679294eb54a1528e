/*
 * Tests the limits and flag rules of two task plugins using TaskPluginTests' helpers. One test
 * writes a tariff schedule filled to the meter's limits and refuses schedules one past each limit
 * or naming a file that was never uploaded. Each case runs on its own simulated meter. The other
 * checks which relay-mode values reach the meter and which bits the conditions mask gets.
 */
using DeviceSimulator;

namespace Pellefen.PELNOTOR.Tests;

public class TaskPluginRulesTests
{
    /// <summary>
    /// Repeats one XML element count times; a count of 0 gives an empty string.
    /// </summary>
    private static string Many(int count, string element) => string.Concat(Enumerable.Repeat(element, count));

    /// <summary>
    /// One block with the given counts; every day has the given number of time zones.
    /// </summary>
    private static string Schedule(int specialDays = 1, int weeks = 1, int seasons = 1, int days = 1, int zones = 1) =>
        $"<TariffSchedule><SpecialDays>{Many(specialDays, "<SpecialDay DayId=\"1\" />")}</SpecialDays><Blocks><Block Name=\"B\">" +
        $"<Weeks>{Many(weeks, "<Week Name=\"W\" />")}</Weeks><Seasons>{Many(seasons, "<Season Name=\"S\" WeekName=\"W\" />")}</Seasons>" +
        $"<Days>{Many(days, $"<Day DayId=\"1\"><TimeZones>{Many(zones, "<TimeZone Tariff=\"0\" Hour=\"0\" Minute=\"0\" />")}</TimeZones></Day>")}</Days>" +
        "</Block></Blocks></TariffSchedule>";

    [Fact]
    public async Task A_tariff_schedule_up_to_the_meter_limits_is_written_and_one_beyond_them_or_without_its_file_is_refused()
    {
        // serials[i] is paired with files[i] below, so each case runs as its own task on its own
        // meter.
        int[] serials = [10000061, 10000062, 10000063, 10000064, 10000065, 10000066, 10000067];
        await using var bed = await DeviceTestBed.StartAsync();
        // The first schedule sits at every limit, each of the next five exceeds exactly one limit
        // by one, and the last is a FileId fragment for a random id that was never uploaded.
        var files = new[]
        {
            await TaskPluginTests.Upload(bed, Schedule(specialDays: 32, weeks: 12, seasons: 12, days: 32, zones: 48)),
            await TaskPluginTests.Upload(bed, Schedule(specialDays: 33)),
            await TaskPluginTests.Upload(bed, Schedule(weeks: 13)),
            await TaskPluginTests.Upload(bed, Schedule(seasons: 13)),
            await TaskPluginTests.Upload(bed, Schedule(days: 33)),
            await TaskPluginTests.Upload(bed, Schedule(zones: 49)),
            $"\"FileId\":\"{Guid.NewGuid()}\""
        };
        var meters = serials.Select(s => DeviceTestBed.Meter(s)).ToArray();

        var results = await TaskPluginTests.Run(bed, meters, serials.Select((s, i) => (TaskPluginTests.TariffScheduleType, s, files[i])).ToArray());

        Assert.True(results[0].IsSuccess);
        // 160 = 32 special days × 5 bytes; 240 = 12 seasons × 20 bytes (a 4-byte start date and a
        // 16-byte name); 145 = one leading byte plus 48 zones × 3 bytes, matching the layouts
        // checked in TaskPluginTests.
        Assert.Equal((160, 240, 145), (meters[0].GetValue(serials[0], "tariff-special-days")!.Length,
            meters[0].GetValue(serials[0], "tariff-seasons")!.Length, meters[0].GetValue(serials[0], "tariff-time-zones-write")!.Length));
        string[] refusals =
        [
            "Payload length must be less than 32", "Weeks length must be less than 12", "Seasons length must be less than 12",
            "DayIds length must be less than 32", "Time zones length must be less than 48", "Could not find file"
        ];
        // Zip pairs each expected message with the results after the first, in order, and each
        // result's message must contain it.
        Assert.All(refusals.Zip(results.Skip(1)), r => Assert.Contains(r.First, r.Second.Message));
        Assert.All(results.Skip(1), r => Assert.False(r.IsSuccess));
    }

    [Fact]
    public async Task Relay_mode_writes_only_the_limits_whose_flags_are_set_and_a_mask_bit_for_each_condition()
    {
        // The tamper task gives voltage and power values without IsVoltageLimit or IsPowerLimit,
        // and the limits task sets those flags.
        const int tamper = 10000071, limits = 10000072;
        await using var bed = await DeviceTestBed.StartAsync();
        SimulatedMeter[] meters = [DeviceTestBed.Meter(tamper), DeviceTestBed.Meter(limits)];

        var results = await TaskPluginTests.Run(bed, meters,
            (TaskPluginTests.RelayModeType, tamper, """
                "RemoteShutdown":true,"TemperEvidentShutdown":true,"MagneticFieldExposureShutdown":true,
                "VoltageContainer":{"VoltageRelayShutdown":250},"EnergyPowerContainer":{"ActiveShutdownPowerTariff1":5000}
                """),
            (TaskPluginTests.RelayModeType, limits, """
                "OpenTerminalStripShutdown":true,"VoltageContainer":{"IsVoltageLimit":true,"VoltageRelayShutdown":265},
                "EnergyPowerContainer":{"IsPowerLimit":true,"ActiveShutdownPowerTariff1":1000,"ActiveShutdownPowerTariff2":2000,"ActiveShutdownPowerTariff3":3000,"ActiveShutdownPowerTariff4":4000},
                "EnergyContainer":{"IsEnergyLimit":true,"ActiveShutdownEnergyTariff1":11,"ActiveShutdownEnergyTariff2":12,"ActiveShutdownEnergyTariff3":13,"ActiveShutdownEnergyTariff4":14}
                """));

        Assert.All(results, r => Assert.True(r.IsSuccess));
        // Picks the meter by serial, since each meter answers only for its own serial.
        string Hex(int serial, string parameterId) => TaskPluginTests.Hex(meters[serial == tamper ? 0 : 1], serial, parameterId);
        // 0x51 sets bits 0, 4 and 6 for the three shutdown flags, and the unflagged voltage 250
        // and power 5000 are written as zeros.
        Assert.Equal(("51", "0000", "0000"), (Hex(tamper, "relay-conditions-mask"), Hex(tamper, "relay-voltage-shutdown"),
            Hex(tamper, "relay-active-shutdown-power-tariff-1")));
        // 0x2E sets bits 1, 2, 3 and 5 for the four conditions, none shared with the tamper mask;
        // 265 is 0x0109, stored low byte first as 0901.
        Assert.Equal(("2E", "0901"), (Hex(limits, "relay-conditions-mask"), Hex(limits, "relay-voltage-shutdown")));
        // Two bytes each, low byte first: 1000 = 0x03E8 gives E803 and 4000 = 0x0FA0 gives A00F;
        // energy 11 gives 0B00. Power tariffs 1–4 come first, then energy.
        Assert.Equal(new[] { "E803", "D007", "B80B", "A00F", "0B00", "0C00", "0D00", "0E00" },
            new[] { "power", "energy" }.SelectMany(kind => Enumerable.Range(1, 4).Select(t => Hex(limits, $"relay-active-shutdown-{kind}-tariff-{t}"))));
    }
}
