/*
 * Runs each task plugin against simulated meters from start to finish. Each test starts a
 * DeviceTestBed, creates tasks for meter serials through Run, lets the meters connect, and then
 * checks the single result of each task and the raw bytes the plugin wrote. Settings are passed as
 * JSON member fragments that Run wraps together with the device password. A file that a task needs
 * is uploaded first and referenced through the fragment that Upload returns. Run, Upload, Hex and
 * the type ids are public and static so TaskPluginRulesTests can reuse them.
 */
using System.Text;
using System.Text.Json;
using DeviceSimulator;
using Microsoft.Extensions.DependencyInjection;
using Pellefen.PELNOTOR.Server.Common.Exceptions;
using Pellefen.PELNOTOR.Server.Models.Tasks;
using Pellefen.PELNOTOR.Server.Services.Files.Interfaces;
using Pellefen.PELNOTOR.Services.LorraViks.Interfaces;

namespace Pellefen.PELNOTOR.Tests;

public class TaskPluginTests
{
    public static readonly Guid DisplayMode3FType = new("5014a826-db6b-4e15-b506-73173be9fbb8");
    public static readonly Guid DateTimeType = new("c9164690-b684-4bb2-9720-e8cfe2ab73c0");
    public static readonly Guid DisplayMode1FType = new("229d5d53-7c78-486e-9ca6-18ee1ac59572");
    public static readonly Guid RelayModeType = new("88e6c9fb-8e1a-4ed9-bf94-0a9e8be1d9eb");
    public static readonly Guid TariffScheduleType = new("8ce25612-ad39-4188-a7f7-372297153e0a");

    /// <summary>
    /// The twelve type ids expected to be loaded and detected; ids without a named field are used
    /// only here and in the theory rows.
    /// </summary>
    private static readonly Guid[] AllTypes =
    [
        new("7ea70d21-fcd7-4d9c-a8b2-4a6e18948f9f"), DisplayMode3FType, DeviceConnectionTests.ArchivePeriodType, DateTimeType,
        DisplayMode1FType, new("806e51bf-3e77-46c0-84cb-72b74041af4c"), new("4156858b-3132-4399-abf6-fc38ee09abb9"),
        new("53e4190d-7097-4c30-811c-ff13bc5df6d7"), new("ef728c81-0d14-401d-a682-d1542ee003fe"), RelayModeType,
        TariffScheduleType, new("ed432d2b-70aa-4e6c-ab63-b7484350bbd5")
    ];

    /// <summary>
    /// Creates the tasks (the password added to each one's settings), dials the meters in one after
    /// another, each taking the next client port, and returns each task's single result.
    /// </summary>
    public static async Task<List<TaskResult>> Run(DeviceTestBed bed, SimulatedMeter[] meters, params (Guid Type, int Serial, string Settings)[] tasks)
    {
        using var scope = bed.Scope();
        var created = new List<TaskModel>();
        foreach (var (type, serial, settings) in tasks)
            created.Add(await DeviceConnectionTests.CreateTask(scope, type, serial, $$"""{"DevicePassword":{{DeviceTestBed.Password}},{{settings}}}"""));
        // Meter i dials in on FirstClientPort + i, and sessions are awaited one after another, so
        // every task has run before results are read.
        for (var i = 0; i < meters.Length; i++)
            await bed.SessionAsync(meters[i], DeviceTestBed.FirstClientPort + i);

        var results = new List<TaskResult>();
        foreach (var task in created)
            results.Add(Assert.Single(await scope.Get<ILorraVikResultService>().GetTaskResultsByTaskId(task.Id!.Value)));
        return results;
    }

    public static async Task<string> Upload(DeviceTestBed bed, string content)
    {
        using var scope = bed.Scope();
        // The .xml name sets the stored type; the returned "FileId" member is ready to pass to Run
        // as settings.
        var file = await scope.Get<IFilesService>().UploadFile(new MemoryStream(Encoding.UTF8.GetBytes(content)), "upload.xml");
        return $"\"FileId\":\"{file.Id}\"";
    }

    /// <summary>
    /// The null-forgiving operator means the parameter must have been written, or ToHexString
    /// fails.
    /// </summary>
    public static string Hex(SimulatedMeter meter, int serial, string parameterId) => Convert.ToHexString(meter.GetValue(serial, parameterId)!);

    [Fact]
    public async Task All_twelve_task_types_are_registered_detected_describe_their_settings_and_require_a_password()
    {
        await using var bed = await DeviceTestBed.StartAsync();
        using var scope = bed.Scope();
        var types = scope.Get<ILorraVikTypesService>();

        // Only a type whose plugin is loaded can be registered, so a random id is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => types.CreateTaskType(Guid.NewGuid(), "not loaded"));
        Assert.Equal(12, await types.GetCount());
        // Both sides are sorted so the comparison ignores listing order, and undetected types are
        // left out.
        Assert.Equal(AllTypes.Order(), (await types.GetTaskTypes()).Where(t => t.IsDetected).Select(t => t.Id!.Value).Order());
        await Assert.ThrowsAsync<ArgumentException>(() => types.GetTaskType(Guid.NewGuid()));
        var views = new Dictionary<Guid, JsonElement>();
        foreach (var type in AllTypes)
        {
            // Each type's settings description holds one entry per setting under "Properties",
            // with Type and DisplayName.
            views[type] = (await types.GetTaskType(type)).Settings!.RootElement.GetProperty("Properties");
            Assert.Equal("password", views[type].GetProperty("DevicePassword").GetProperty("Type").GetString());
            // "{}" yields only a DevicePassword error, so no other setting of any type fails
            // validation when it is absent.
            var refused = await Assert.ThrowsAsync<CustomValidationException>(() => DeviceConnectionTests.CreateTask(scope, type, 10000001, "{}"));
            Assert.Equal("DevicePassword", Assert.Single(refused.ErrorMessages).PropertyName);
        }

        var zone = views[DateTimeType].GetProperty("TimeZone");
        Assert.Equal(("string", "Часовой пояс"), (zone.GetProperty("Type").GetString(), zone.GetProperty("DisplayName").GetString()));
        // The time zone list has 38 entries; the one at index 17 is UTC+03:00.
        Assert.Equal(38, zone.GetProperty("AvailableValues").GetArrayLength());
        Assert.Equal("(UTC+03:00) Московское время", zone.GetProperty("AvailableValues")[17].GetString());
        // FileId uses a different editor type for each of the three file-based types.
        Assert.Equal(new[] { "file", "readonly", "searchfile" }, new[] { DisplayMode3FType, DisplayMode1FType, TariffScheduleType }
            .Select(t => views[t].GetProperty("FileId").GetProperty("Type").GetString()));
        var voltage = views[RelayModeType].GetProperty("VoltageContainer");
        Assert.Equal("readonly", voltage.GetProperty("Type").GetString());
        // A container nests its own settings under Value.Properties.
        Assert.Equal("Напряжение отключения [B]", voltage.GetProperty("Value").GetProperty("Properties")
            .GetProperty("VoltageRelayShutdown").GetProperty("DisplayName").GetString());
    }

    /// <summary>
    /// Each expected value is a list of parameter=hex pairs split by ';'. Voltage setpoints are
    /// written ×100, two bytes each, low byte first: 253 → 25300 = 0x62D4 → D462. A current of
    /// 70000 = 0x011170 takes four bytes (70110100), -2 takes two (FEFF), and 900 = 0x0384 gives
    /// 8403. Day 28 = 0x1C and voltage 230 = 0x00E6 give 1C and E600. The frequency task also
    /// writes zeros to the voltage setpoints.
    /// </summary>
    [Theory]
    [InlineData("7ea70d21-fcd7-4d9c-a8b2-4a6e18948f9f", 10000011,
        """ "NormallyAcceptableValueMaximum":253,"NormallyAcceptableValueMinimum":207,"MaximumPermissibleValueMaximum":264,"MaximumPermissibleValueMinimum":195 """,
        "event-log-setpoint-voltage=D462DC5020672C4C")]
    [InlineData("4156858b-3132-4399-abf6-fc38ee09abb9", 10000012,
        """ "NormallyAcceptableValueMaximum":51,"NormallyAcceptableValueMinimum":49,"MaximumPermissibleValueMaximum":55,"MaximumPermissibleValueMinimum":45 """,
        "event-log-setpoint-frequency=EC1324137C159411;event-log-setpoint-voltage=0000000000000000")]
    [InlineData("806e51bf-3e77-46c0-84cb-72b74041af4c", 10000013, """ "IsBidirectional":true """, "energy-registration-direction=01")]
    [InlineData("53e4190d-7097-4c30-811c-ff13bc5df6d7", 10000014,
        """ "SetPointCurrentA":70000,"SetPointActivePowerChannel":-2,"SetPointPowerCoefficientModule":900 """,
        "event-log-setpoint-current=70110100;event-log-setpoint-active-power=FEFF;event-log-setpoint-power-coefficient-module=8403")]
    [InlineData("ef728c81-0d14-401d-a682-d1542ee003fe", 10000015, """ "DayOfMonth":28 """, "archive-day-month=1C")]
    [InlineData("ed432d2b-70aa-4e6c-ab63-b7484350bbd5", 10000016, """ "NominalVoltage":230 """, "nominal-voltage=E600")]
    public async Task A_task_writes_its_settings_to_the_meter(string type, int serial, string settings, string expected)
    {
        await using var bed = await DeviceTestBed.StartAsync();
        var meter = DeviceTestBed.Meter(serial);

        var result = Assert.Single(await Run(bed, [meter], (new Guid(type), serial, settings)));

        // Success pairs the flag with the plugin's success message.
        Assert.Equal((true, "Выполнено"), (result.IsSuccess, result.Message));
        foreach (var pair in expected.Split(';').Select(p => p.Split('=')))
            Assert.Equal(pair[1], Hex(meter, serial, pair[0]));
    }

    [Fact]
    public async Task The_date_task_writes_the_current_time_of_its_zone()
    {
        const int serial = 10000021;
        await using var bed = await DeviceTestBed.StartAsync();
        var meter = DeviceTestBed.Meter(serial);
        // UTC+05:30 is 330 minutes ahead of UTC; one second is taken off because the date bytes
        // hold whole seconds, which can fall just below a moment taken with fractions.
        var before = DateTime.UtcNow.AddMinutes(330).AddSeconds(-1);

        var result = Assert.Single(await Run(bed, [meter], (DateTimeType, serial, "\"TimeZone\":\"(UTC+05:30) Индия, Шри-Ланка\"")));

        var date = meter.GetValue(serial, "date")!;
        Assert.True(result.IsSuccess);
        // The date value is a two-byte little-endian year, then month, day, hour, minute and
        // second, one byte each.
        Assert.InRange(new DateTime(BitConverter.ToUInt16(date), date[2], date[3], date[4], date[5], date[6]), before, DateTime.UtcNow.AddMinutes(330));
    }

    [Fact]
    public async Task Display_modes_write_the_uploaded_mask_and_delay_only_to_their_own_product()
    {
        const int threePhase = 10000031, singlePhase = 10000032;
        await using var bed = await DeviceTestBed.StartAsync();
        var file3F = await Upload(bed, """<DisplayMode Mask="72623859790382856" Delay="15" />""");
        var file1F = await Upload(bed, """<DisplayMode Mask="255" Delay="7" />""");
        var meter3F = DeviceTestBed.Meter(threePhase);
        // Product code 49 makes this the single-phase meter; it shares the device port and
        // password with the three-phase meter from DeviceTestBed.Meter.
        var meter1F = new SimulatedMeter(new SimulatedMeterOptions
        {
            Port = DeviceTestBed.DevicePort, Serials = [singlePhase], ProductCode = 49, Password = DeviceTestBed.Password, Log = null
        });

        // Each display-mode type runs once on each meter, so two tasks meet a product they do not
        // match.
        var results = await Run(bed, [meter3F, meter1F],
            (DisplayMode3FType, threePhase, file3F), (DisplayMode1FType, threePhase, file1F),
            (DisplayMode3FType, singlePhase, file3F), (DisplayMode1FType, singlePhase, file1F));

        // Only the pairs that match their product succeed; the other two fail with the message
        // checked next.
        Assert.Equal(new[] { true, false, false, true }, results.Select(r => r.IsSuccess));
        Assert.All(new[] { results[1], results[2] }, r => Assert.Equal("The product version does not match this task.", r.Message));
        // 72623859790382856 is 0x0102030405060708, written low byte first as 0807060504030201; a
        // delay of 15 takes four bytes, 0F000000.
        Assert.Equal(("0807060504030201", "0F000000"), (Hex(meter3F, threePhase, "display-mode"), Hex(meter3F, threePhase, "display-mode-delay")));
        Assert.Equal(("FF00000000000000", "07000000"), (Hex(meter1F, singlePhase, "display-mode"), Hex(meter1F, singlePhase, "display-mode-delay")));
    }

    [Fact]
    public async Task The_tariff_schedule_file_is_written_block_by_block_with_its_special_days_and_next_date()
    {
        const int serial = 10000041;
        await using var bed = await DeviceTestBed.StartAsync();
        var file = await Upload(bed, """
            <TariffSchedule>
              <DateNext Year="2025" Month="9" Day="7" Hour="0" Minute="0" Second="0" Millisecond="0" />
              <SpecialDays>
                <SpecialDay DayId="3"><Date Year="25" Month="September" DayOfWeek="Any" DayOfMonth="Day1" /></SpecialDay>
                <SpecialDay DayId="4"><Date Year="255" Month="WinterTime" DayOfWeek="Sunday" DayOfMonth="LastDay" /></SpecialDay>
              </SpecialDays>
              <Blocks>
                <Block Name="Зима">
                  <Days><Day DayId="9"><TimeZones><TimeZone Tariff="3" Hour="1" Minute="0" /></TimeZones></Day></Days>
                </Block>
                <Block Name="Лето">
                  <Weeks>
                    <Week Name="Рабочая"><DayId><Id>1</Id><Id>1</Id><Id>1</Id><Id>1</Id><Id>1</Id><Id>2</Id><Id>2</Id></DayId></Week>
                    <Week Name="Отпуск"><DayId><Id>2</Id><Id>2</Id><Id>2</Id><Id>2</Id><Id>2</Id><Id>2</Id><Id>2</Id></DayId></Week>
                  </Weeks>
                  <Seasons>
                    <Season Name="Осень" WeekName="Рабочая"><StartDate Year="255" Month="September" DayOfWeek="Any" DayOfMonth="Day1" /></Season>
                    <Season Name="Лето" WeekName="Отпуск"><StartDate Year="255" Month="June" DayOfWeek="Any" DayOfMonth="Day15" /></Season>
                  </Seasons>
                  <Days>
                    <Day DayId="1"><TimeZones><TimeZone Tariff="0" Hour="0" Minute="0" /><TimeZone Tariff="1" Hour="7" Minute="30" /></TimeZones></Day>
                    <Day DayId="2"><TimeZones><TimeZone Tariff="2" Hour="0" Minute="0" /></TimeZones></Day>
                  </Days>
                </Block>
              </Blocks>
            </TariffSchedule>
            """);
        var meter = DeviceTestBed.Meter(serial);
        // Code page 1251 is available on .NET only after this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // A name's 1251 bytes in hex, padded with zeros to 32 hex digits, a 16-byte field.
        string Name(string name) => Convert.ToHexString(Encoding.GetEncoding(1251).GetBytes(name)).PadRight(32, '0');

        var result = Assert.Single(await Run(bed, [meter], (TariffScheduleType, serial, file)));

        Assert.Equal((true, "Выполнено"), (result.IsSuccess, result.Message));
        // Each special day takes 5 bytes: day id, year, month, day of month, day of week. For
        // example, 03 19 09 01 FF is day 3, year 25, September, Day1, Any. Names, weeks, seasons
        // and day ids match the second block, the last one in the file, not the first block's day
        // 9. tariff-names is that block's four 1251 bytes padded to 16, and each week gives seven
        // day ids, one byte each.
        var expected = new Dictionary<string, string>
        {
            ["tariff-special-days"] = "03190901FF" + "04FFFEFE07",
            ["tariff-copy"] = "02",
            ["tariff-names"] = "CBE5F2EE" + new string('0', 24),
            ["tariff-weeks"] = Name("Рабочая") + Name("Отпуск"),
            ["tariff-day-of-weeks"] = "01010101010202" + "02020202020202",
            ["tariff-seasons"] = "FF0901FF" + Name("Осень") + "FF060FFF" + Name("Лето"),
            ["tariff-weeks-and-seasons"] = Name("Рабочая") + Name("Отпуск"),
            ["tariff-day-id"] = "0102",
            ["tariff-time-zones-write"] = "02" + "000003",
            ["tariff-date-next"] = "19090707"
        };
        // Every listed parameter must hold exactly the expected bytes.
        Assert.All(expected, e => Assert.Equal(e.Value, Hex(meter, serial, e.Key)));
    }
}
