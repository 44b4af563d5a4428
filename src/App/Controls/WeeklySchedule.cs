using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace App.Controls
{
    // a schedule: which days of the week, and one or more time ranges,
    // "Mon-Fri 08:00-18:00, 22:00-06:00"
    internal sealed class WeeklySchedule
    {
        // Monday first, 3 letters each
        private static readonly string[] DayNames = new string[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };

        // the days of the week, one bit each, Monday first (a day number is 0-6 from here on)
        public int DayMask;

        // 8, 8:30, 08.30 or 8h30 - hours and minutes, the minutes optional on the hour
        private static readonly Regex TimePattern = new Regex(@"^(\d{1,2})(?:[:.h](\d{2}))?h?$", RegexOptions.CultureInvariant);

        // the time windows, in minutes past midnight - 08:00-18:00 is 480, 1080
        public List<int[]> Ranges = new List<int[]>();

        // Monday .. Sunday, the first 3 letters of each
        public static string DayName(int aa) => DayNames[(aa % 7 + 7) % 7];

        // DateTime.DayOfWeek (Sunday = 0) to our day number (Monday = 0)
        public static int ToMondayBasedIndex(DayOfWeek aa) => ((int)aa + 6) % 7;

        // is this day (0 = Monday) part of the schedule
        public bool IsDayOn(int aa) => (DayMask & (1 << (aa % 7 + 7) % 7)) > 0;

        // is this moment inside the schedule - a window over midnight belongs to
        // the day it starts on, so its early hours count on the day after
        public bool IsActiveAt(DateTime aa)
        {
            int ab = ToMondayBasedIndex(aa.DayOfWeek);
            // Seconds are dropped, so 17:59:59 counts as 1079 and falls inside 08:00-18:00. An end
            // of 1440 (24:00) is never reached, so the window lasts until midnight.
            int ac = aa.Hour * 60 + aa.Minute;
            foreach (int[] ad in Ranges)
            {
                // A window with start at or after end runs over midnight. ParseRanges rejects
                // equal ends, so that case only arrives through a Ranges list filled in by hand.
                if (ad[0] < ad[1])
                {
                    if (IsDayOn(ab) && ac >= ad[0] && ac < ad[1]) return true;
                }
                else
                {
                    // The evening part counts on the start day. For 22:00-06:00, Friday at 23:10
                    // (1390) matches here, and Saturday at 05:00 (300) matches the line below.
                    if (IsDayOn(ab) && ac >= ad[0]) return true;
                    // Uses ab + 6 rather than ab - 1 so that Monday (0) looks back to Sunday (6);
                    // IsDayOn wraps the day number modulo 7.
                    if (IsDayOn(ab + 6) && ac < ad[1]) return true; // yesterday's, over midnight
                }
            }
            return false;
        }

        // 480 -> "08:00"
        public static string FormatMinutes(int aa) => (aa / 60).ToString("00") + ":" + (aa % 60).ToString("00");

        // a time window printed the way it is typed - "08:00-18:00"
        private static string FormatRange(int[] aa) => FormatMinutes(aa[0]) + "-" + FormatMinutes(aa[1]);

        private sealed class TimeRange
        {
            public int Start;
            public int End;
            public bool Matches(int[] aa) => aa[0] == Start && aa[1] == End;
        }

        public string DaysText
        {
            get
            {
                if ((DayMask & 127) == 127) return "every day";
                List<string> aa = new List<string>();
                for (int ab = 0; ab < 7; ab++)
                {
                    // Skips days that are off, and days that continue a run started on the day
                    // before, so each run is printed once. A run never wraps from Sunday back to
                    // Monday, so Sat,Sun and Mon print as two parts.
                    if (!IsDayOn(ab) || ab > 0 && IsDayOn(ab - 1)) continue;

                    int ac = ab;
                    while (ac < 6 && IsDayOn(ac + 1)) ac++;
                    // A run of two days prints as "Mon,Tue" and a longer run as "Mon-Wed". Both
                    // forms read back through ParseDayMask.
                    aa.Add(ac == ab ? DayNames[ab] : ac == ab + 1 ? DayNames[ab] + "," + DayNames[ac] : DayNames[ab] + "-" + DayNames[ac]);
                }
                return aa.Count == 0 ? "no day" : string.Join(",", aa.ToArray());
            }
        }

        public string RangesText => string.Join(", ", Ranges.Select(FormatRange).ToArray());

        public override string ToString() => DaysText + " " + RangesText;

        // one time like "08:00" - minutes past midnight, or -1 when it is not a
        // time; 24:00 only when ab is set (the end of a window)
        private static int ParseTime(string aa, bool ab)
        {
            Match ac = TimePattern.Match((aa ?? "").Trim().ToLowerInvariant());
            if (!ac.Success) return -1;

            int ad = int.Parse(ac.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            int ae = ac.Groups[2].Success ? int.Parse(ac.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
            // Hours may go up to 24 only as 24:00, and only for the end of a window. "8h" gives
            // 480, and "25:00" or "08:60" give -1.
            return ae > 59 || ad > 24 || (ad == 24 && (ae != 0 || !ab)) ? -1 : ad * 60 + ae;
        }

        // "08:00-18:00, 22:00-06:00" - ab gets the words for why it won't read
        // (and the list is null)
        public static List<int[]> ParseRanges(string aa, out string ab)
        {
            ab = null;
            List<int[]> ac = new List<int[]>();
            string[] ag;
            foreach (string ad in (aa ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                TimeRange ah = new TimeRange();

                string ae = ad.Trim();
                if (ae.Length == 0) continue;

                // Splitting on the hyphen and on the en dash means a range written with extra
                // dashes yields more than two parts and is rejected.
                ag = ae.Split(new char[] { '-', '–' });
                ah.Start = ag.Length == 2 ? ParseTime(ag[0], false) : -1;
                ah.End = ag.Length == 2 ? ParseTime(ag[1], true) : -1;
                if (ah.Start < 0 || ah.End < 0)
                {
                    ab = "\"" + ae + "\" is not a time range - write it like 08:00-18:00 (over midnight: 22:00-06:00)";
                    return null;
                }
                if (ah.Start == ah.End)
                {
                    ab = "\"" + ae + "\" starts and ends at the same time - for the whole day write 00:00-24:00";
                    return null;
                }
                // A window that is already in the list is dropped, so typing "08:00-18:00, 8-18"
                // keeps one window. Overlapping windows that differ are all kept.
                if (!ac.Any(ah.Matches)) ac.Add(new int[] { ah.Start, ah.End });
            }
            if (ac.Count == 0 && ab == null) ab = "no time given - write it like 08:00-18:00";
            // Returns either the list or null with a message, never both, so callers can test the
            // list alone.
            return ab == null ? ac : null;
        }

        // Monday, mon, tuesday or tu - the day at aa, or -1
        private static int ParseDay(string aa)
        {
            string ab = (aa ?? "").Trim().ToLowerInvariant();
            if (ab.Length < 2) return -1;

            // Only the first 3 letters are compared, so "tuesday", "tue" and "tu" all match. "t"
            // is turned away by the length check above, and a two-letter prefix takes the first
            // matching day in Monday order.
            for (int ac = 0; ac < 7; ac++) if (DayNames[ac].ToLowerInvariant().StartsWith(ab.Length >= 3 ? ab.Substring(0, 3) : ab)) return ac;
            return -1;
        }

        // "Mon-Fri", a day by its first 3 letters (so "sat,sun" works) or
        // "every day" - the days of the week, or -1
        public static int ParseDayMask(string aa)
        {
            string ab = (aa ?? "").Trim().ToLowerInvariant();
            if (ab == "every day" || ab == "daily" || ab == "everyday" || ab == "all") return 127;
            if (ab == "no day") return 0;

            int ac = 0;
            string[] ae;
            int af, ag, ah, ai;
            // Days are split on commas and spaces, so "Mon - Fri" breaks into three parts. The
            // lone "-" then fails ParseDay.
            foreach (string ad in ab.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ae = ad.Split(new char[] { '-' });
                if (ae.Length == 1)
                {
                    af = ParseDay(ae[0]);
                    if (af < 0) return -1;
                    ac |= 1 << af;
                }
                else if (ae.Length == 2)
                {
                    ag = ParseDay(ae[0]);
                    ah = ParseDay(ae[1]);
                    if (ag < 0 || ah < 0) return -1;
                    // The range wraps past Sunday, so "Fri-Mon" sets Fri, Sat, Sun and Mon, and
                    // "Mon-Mon" sets only Monday.
                    for (ai = ag; ; ai = (ai + 1) % 7)
                    {
                        ac |= 1 << ai;
                        if (ai == ah) break;
                    }
                }
                else return -1;
            }
            return ac;
        }

        // "Mon-Fri 08:00-18:00" - days first, then the time ranges; ab gets
        // the words for why it won't read (and the schedule is null)
        public static WeeklySchedule Parse(string aa, out string ab)
        {
            ab = null;
            string ac = (aa ?? "").Trim();

            // Everything before the first digit counts as days and the rest as times. This is why
            // day words can never contain a digit.
            Match ad = Regex.Match(ac, @"^(?<d>[^0-9]*?)\s*(?<r>\d.*)$");
            if (!ad.Success) { ab = "no time given - write it like Mon-Fri 08:00-18:00"; return null; }

            string ae = ad.Groups["d"].Value.Trim();
            if (ae.Length == 0) { ab = "no days given - write it like Mon-Fri 08:00-18:00"; return null; }

            int af = ParseDayMask(ae);
            if (af < 0) { ab = "\"" + ae + "\" are not days - write them like Mon-Fri or Sat,Sun or every day"; return null; }
            // An explicit "no day" parses to an empty mask. It is still refused here, so a parsed
            // schedule always has at least one day.
            if (af == 0) { ab = "no day chosen"; return null; }

            List<int[]> ag = ParseRanges(ad.Groups["r"].Value, out ab);
            if (ag == null) return null;

            WeeklySchedule ah = new WeeklySchedule();
            ah.DayMask = af;
            ah.Ranges = ag;
            return ah;
        }
    }
}
