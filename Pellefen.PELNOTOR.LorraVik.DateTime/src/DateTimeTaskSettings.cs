/*
 * Defines the time-zone setting for the date-writing task: a fixed list of UTC offsets as an enum,
 * a table mapping each member to its offset, and helpers built on that table. When a settings
 * object is created, its zone defaults to the member whose offset equals, or is nearest to, the
 * host's current local offset. Execute later turns the stored member back into a TimeSpan through
 * GetOffsetFromUtc. In JSON the zone is read and written as its display label, not as a number.
 */
using System.Text.Json.Serialization;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;

namespace Pellefen.PELNOTOR.LorraVik.DateTime
{
    /// <summary>
    /// Extends the inherited password settings, which Execute reads through DevicePassword, with
    /// the zone whose offset is added to UTC before writing.
    /// </summary>
    public class DateTimeTaskSettings : SettingsWithPassword
    {
        /// <summary>
        /// The initializer runs on every construction, including before a JSON deserializer assigns
        /// properties. The host-based default therefore survives only when the payload carries no
        /// zone.
        /// </summary>
        [UiProperty("Часовой пояс")]
        public TimeZone TimeZone { get; set; } = TimeZoneHelper.GetTimeZoneByUtcNow();
    }


    /// <summary>
    /// The only mapping between TimeZone members and offsets. The default choice and the offset
    /// lookup both read this table, so a new enum member needs an entry here or GetOffsetFromUtc
    /// throws for it.
    /// </summary>
    internal static class TimeZoneHelper
    {
        /// <summary>
        /// Holds one entry per enum member, 38 in all, each with a distinct offset. Negative
        /// half-hour zones negate a positive span because TimeSpan adds its parts: new TimeSpan(-9,
        /// 30, 0) is -9h + 30m, which is -8:30, not -9:30.
        /// </summary>
        private static readonly Dictionary<TimeZone, TimeSpan> _offsets = new Dictionary<TimeZone, TimeSpan>
        {
            { TimeZone.Utc_Minus_12Hour, new TimeSpan(-12, 0, 0) },
            { TimeZone.Utc_Minus_11Hour, new TimeSpan(-11, 0, 0) },
            { TimeZone.Utc_Minus_10Hour, new TimeSpan(-10, 0, 0) },
            { TimeZone.Utc_Minus_9Hour_30Minutes, new TimeSpan(9, 30, 0).Negate() },
            { TimeZone.Utc_Minus_9Hour, new TimeSpan(-9, 0, 0) },
            { TimeZone.Utc_Minus_8Hour, new TimeSpan(-8, 0, 0) },
            { TimeZone.Utc_Minus_7Hour, new TimeSpan(-7, 0, 0) },
            { TimeZone.Utc_Minus_6Hour, new TimeSpan(-6, 0, 0) },
            { TimeZone.Utc_Minus_5Hour, new TimeSpan(-5, 0, 0) },
            { TimeZone.Utc_Minus_4Hour, new TimeSpan(-4, 0, 0) },
            { TimeZone.Utc_Minus_3Hour_30Minutes, new TimeSpan(3, 30, 0).Negate() },
            { TimeZone.Utc_Minus_3Hour, new TimeSpan(-3, 0, 0) },
            { TimeZone.Utc_Minus_2Hour, new TimeSpan(-2, 0, 0) },
            { TimeZone.Utc_Minus_1Hour, new TimeSpan(-1, 0, 0) },
            { TimeZone.Utc, TimeSpan.Zero },
            { TimeZone.Utc_Plus_1Hour, new TimeSpan(1, 0, 0) },
            { TimeZone.Utc_Plus_2Hour, new TimeSpan(2, 0, 0) },
            { TimeZone.Utc_Plus_3Hour, new TimeSpan(3, 0, 0) },
            { TimeZone.Utc_Plus_3Hour_30Minutes, new TimeSpan(3, 30, 0) },
            { TimeZone.Utc_Plus_4Hour, new TimeSpan(4, 0, 0) },
            { TimeZone.Utc_Plus_4Hour_30Minutes, new TimeSpan(4, 30, 0) },
            { TimeZone.Utc_Plus_5Hour, new TimeSpan(5, 0, 0) },
            { TimeZone.Utc_Plus_5Hour_30Minutes, new TimeSpan(5, 30, 0) },
            { TimeZone.Utc_Plus_5Hour_45Minutes, new TimeSpan(5, 45, 0) },
            { TimeZone.Utc_Plus_6Hour, new TimeSpan(6, 0, 0) },
            { TimeZone.Utc_Plus_6Hour_30Minutes, new TimeSpan(6, 30, 0) },
            { TimeZone.Utc_Plus_7Hour, new TimeSpan(7, 0, 0) },
            { TimeZone.Utc_Plus_8Hour, new TimeSpan(8, 0, 0) },
            { TimeZone.Utc_Plus_8Hour_45Minutes, new TimeSpan(8, 45, 0) },
            { TimeZone.Utc_Plus_9Hour, new TimeSpan(9, 0, 0) },
            { TimeZone.Utc_Plus_9Hour_30Minutes, new TimeSpan(9, 30, 0) },
            { TimeZone.Utc_Plus_10Hour, new TimeSpan(10, 0, 0) },
            { TimeZone.Utc_Plus_10Hour_30Minutes, new TimeSpan(10, 30, 0) },
            { TimeZone.Utc_Plus_11Hour, new TimeSpan(11, 0, 0) },
            { TimeZone.Utc_Plus_12Hour, new TimeSpan(12, 0, 0) },
            { TimeZone.Utc_Plus_12Hour_45Minutes, new TimeSpan(12, 45, 0) },
            { TimeZone.Utc_Plus_13Hour, new TimeSpan(13, 0, 0) },
            { TimeZone.Utc_Plus_14Hour, new TimeSpan(14, 0, 0) }
        };

        /// <summary>
        /// Uses the host's local offset at this moment, so a daylight-saving offset yields a
        /// different member than standard time. An exact match wins; otherwise the nearest entry is
        /// returned.
        /// </summary>
        public static TimeZone GetTimeZoneByUtcNow()
        {
            // The System prefix is required because DateTime inside this namespace resolves to the
            // namespace itself.
            TimeSpan currentOffset = TimeZoneInfo.Local.GetUtcOffset(System.DateTime.UtcNow);

            // The table's offsets are distinct, so at most one entry can match exactly.
            foreach (var kvp in _offsets)
            {
                if (kvp.Value == currentOffset)
                {
                    return kvp.Key;
                }
            }
            // Reached only for offsets missing from the table, with distance measured in absolute
            // ticks. For example, +5:20 is 10 minutes from +5:30 and 20 from +5:00, giving
            // Utc_Plus_5Hour_30Minutes. OrderBy is stable, so a tie such as +4:15 keeps whichever
            // entry the dictionary enumerates first. First cannot fail because the table is never
            // empty.
            var closest = _offsets.OrderBy(kvp => Math.Abs((kvp.Value - currentOffset).Ticks)).First();
            return closest.Key;
        }

        /// <summary>
        /// A value cast from an integer outside the enum has no entry, so the indexer throws
        /// KeyNotFoundException, which Execute turns into an error result.
        /// </summary>
        public static TimeSpan GetOffsetFromUtc(this TimeZone timeZone)
        {
            return _offsets[timeZone];
        }
    }

    /// <summary>
    /// The converter writes each member as its JsonStringEnumMemberName label instead of its name,
    /// so changing a label stops stored settings with the old text from being read. Inside this
    /// namespace the enum takes precedence over System.TimeZone.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum TimeZone
    {
        /// <summary>
        /// Members run from -12:00 to +14:00 in ascending order and match the table entries one for
        /// one.
        /// </summary>
        [JsonStringEnumMemberName("(UTC-12:00) Линия перемены даты")]
        Utc_Minus_12Hour,

        [JsonStringEnumMemberName("(UTC-11:00) Американское Самоа, Ниуэ")]
        Utc_Minus_11Hour,

        [JsonStringEnumMemberName("(UTC-10:00) США (Гавайи, Алеутские острова)")]
        Utc_Minus_10Hour,

        [JsonStringEnumMemberName("(UTC-09:30) Маркизские острова (Франция)")]
        Utc_Minus_9Hour_30Minutes,

        [JsonStringEnumMemberName("(UTC-09:00) США (Аляска)")]
        Utc_Minus_9Hour,

        [JsonStringEnumMemberName("(UTC-08:00) Североамериканское тихоокеанское время")]
        Utc_Minus_8Hour,

        [JsonStringEnumMemberName("(UTC-07:00) Горное время")]
        Utc_Minus_7Hour,

        [JsonStringEnumMemberName("(UTC-06:00) Центральноамериканское время")]
        Utc_Minus_6Hour,

        [JsonStringEnumMemberName("(UTC-05:00) Североамериканское восточное время,")]
        Utc_Minus_5Hour,

        [JsonStringEnumMemberName("(UTC-04:00) Атлантическое время")]
        Utc_Minus_4Hour,

        [JsonStringEnumMemberName("(UTC-03:30) Канада (Ньюфаундленд)")]
        Utc_Minus_3Hour_30Minutes,

        [JsonStringEnumMemberName("(UTC-03:00) Южноамериканское восточное время")]
        Utc_Minus_3Hour,

        [JsonStringEnumMemberName("(UTC-02:00) Среднеатлантическое время")]
        Utc_Minus_2Hour,

        [JsonStringEnumMemberName("(UTC-01:00) Португалия (Азорские острова)")]
        Utc_Minus_1Hour,

        [JsonStringEnumMemberName("(UTC+00:00) Западноевропейское время")]
        Utc,

        [JsonStringEnumMemberName("(UTC+01:00) Центральноевропейское время")]
        Utc_Plus_1Hour,

        [JsonStringEnumMemberName("(UTC+02:00) Восточноевропейское время")]
        Utc_Plus_2Hour,

        [JsonStringEnumMemberName("(UTC+03:00) Московское время")]
        Utc_Plus_3Hour,

        [JsonStringEnumMemberName("(UTC+03:30) Иран")]
        Utc_Plus_3Hour_30Minutes,

        [JsonStringEnumMemberName("(UTC+04:00) МСК+1 Россия, Грузия, Армения, Азербайджан")]
        Utc_Plus_4Hour,

        [JsonStringEnumMemberName("(UTC+04:30) Афганистан")]
        Utc_Plus_4Hour_30Minutes,

        [JsonStringEnumMemberName("(UTC+05:00) МСК+2 Россия, Казахстан, Узбекистан")]
        Utc_Plus_5Hour,

        [JsonStringEnumMemberName("(UTC+05:30) Индия, Шри-Ланка")]
        Utc_Plus_5Hour_30Minutes,

        [JsonStringEnumMemberName("(UTC+05:45) Непал")]
        Utc_Plus_5Hour_45Minutes,

        [JsonStringEnumMemberName("(UTC+06:00) МСК+3 Россия, Кыргызстан, Бутан")]
        Utc_Plus_6Hour,

        [JsonStringEnumMemberName("(UTC+06:30) Мьянма")]
        Utc_Plus_6Hour_30Minutes,

        [JsonStringEnumMemberName("(UTC+07:00) МСК+4 Россия, Монголия, Таиланд")]
        Utc_Plus_7Hour,

        [JsonStringEnumMemberName("(UTC+08:00) МСК+5 Россия, Монголия, Китай")]
        Utc_Plus_8Hour,

        [JsonStringEnumMemberName("(UTC+08:45) Австралия")]
        Utc_Plus_8Hour_45Minutes,

        [JsonStringEnumMemberName("(UTC+09:00) МСК+6 Россия, КНДР, Республика Корея")]
        Utc_Plus_9Hour,

        [JsonStringEnumMemberName("(UTC+09:30) Австралия")]
        Utc_Plus_9Hour_30Minutes,

        [JsonStringEnumMemberName("(UTC+10:00) МСК+7 Россия, Папуа — Новая Гвинея")]
        Utc_Plus_10Hour,

        [JsonStringEnumMemberName("(UTC+10:30) Австралия")]
        Utc_Plus_10Hour_30Minutes,

        [JsonStringEnumMemberName("(UTC+11:00) МСК+8 Россия, Соломоновы Острова")]
        Utc_Plus_11Hour,

        [JsonStringEnumMemberName("(UTC+12:00) МСК+9 Россия, Маршалловы Острова")]
        Utc_Plus_12Hour,

        [JsonStringEnumMemberName("(UTC+12:45) Новая Зеландия (архипелаг Чатем)")]
        Utc_Plus_12Hour_45Minutes,

        [JsonStringEnumMemberName("(UTC+13:00) Кирибати, Самоа, Тонга")]
        Utc_Plus_13Hour,

        [JsonStringEnumMemberName("(UTC+14:00) 	Кирибати (острова Лайн)")]
        Utc_Plus_14Hour,
    }
}
