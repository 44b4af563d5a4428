using System;
using System.Globalization;

namespace WebFilter
{
    // Conversions between local time, UTC and the text forms used for stored times.
    internal static class DateTimeConvert
    {
        public static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

        // Any DateTime to UTC; an unspecified kind counts as local. MinValue / MaxValue are only relabelled.
        public static DateTime ToUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc) return value;
            if (value.Ticks == 0 || value == DateTime.MaxValue) return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            DateTime local = value.Kind == DateTimeKind.Local ? value : DateTime.SpecifyKind(value, DateTimeKind.Local);
            return local.ToUniversalTime();
        }

        // A UTC DateTime to local time; other kinds are returned unchanged.
        public static DateTime ToLocal(DateTime value)
        {
            if (value.Kind != DateTimeKind.Utc) return value;
            if (value.Ticks == 0 || value == DateTime.MaxValue) return DateTime.SpecifyKind(value, DateTimeKind.Local);
            return value.ToLocalTime();
        }

        // Local wall-clock time to UTC. In the repeated hour at the end of daylight saving time,
        // useLargerOffset picks the first occurrence, otherwise the second.
        public static DateTime ToUtcAmbiguous(DateTime value, bool useLargerOffset)
        {
            value = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            if (value.Ticks == 0 || value == DateTime.MaxValue) return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            try
            {
                TimeZoneInfo zone = TimeZoneInfo.Local;
                if (zone.IsAmbiguousTime(value))
                {
                    TimeSpan[] offsets = zone.GetAmbiguousTimeOffsets(value);
                    TimeSpan largest = offsets[0];
                    TimeSpan smallest = offsets[0];
                    foreach (TimeSpan offset in offsets)
                    {
                        if (offset > largest) largest = offset;
                        if (offset < smallest) smallest = offset;
                    }
                    return DateTime.SpecifyKind(value - (useLargerOffset ? largest : smallest), DateTimeKind.Utc);
                }
            }
            catch { }
            return DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime();
        }

        // UTC in ISO 8601 form, e.g. 2026-10-21T15:17:47Z.
        public static string FormatIsoUtc(DateTime value)
        {
            return ToUtc(value).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Culture);
        }

        public static string FormatLocal(DateTime value)
        {
            return ToUtc(value).ToString("yyyy-MM-dd HH:mm:ss", Culture);
        }

        // Parses a stored time as UTC; MinValue if empty or unreadable.
        public static DateTime ParseUtc(string text)
        {
            DateTime parsed;
            if (!string.IsNullOrEmpty(text) && DateTime.TryParse(text.Trim(), Culture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            return DateTime.MinValue;
        }

        // Ticks with a leading 'u' are UTC, plain ticks are local time.
        public static DateTime ParseUnixTicks(string text)
        {
            text = (text ?? "").Trim();
            bool utc = text.StartsWith("u");
            long ticks;
            bool valid = long.TryParse(utc ? text.Substring(1) : text, NumberStyles.Integer, Culture, out ticks) && ticks > 0 && ticks < DateTime.MaxValue.Ticks;
            if (!valid) return DateTime.MinValue;
            return utc ? new DateTime(ticks, DateTimeKind.Utc) : ToUtcAmbiguous(new DateTime(ticks), false);
        }

        public static string ToUnixTicks(DateTime value)
        {
            return "u" + ToUtc(value).Ticks.ToString(Culture);
        }

        // Local date, e.g. 2026-10-21.
        public static string FormatDate(DateTime value)
        {
            return ToLocal(value).ToString("yyyy-MM-dd", Culture);
        }
    }
}
