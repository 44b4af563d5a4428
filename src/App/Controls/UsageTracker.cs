using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace App.Controls
{
    /// <summary>
    /// The learned traffic baseline (baseline.dat): per key ("in.conn", "in.addr", "ports",
    /// "pc:program", "pr:program") one coded value per hour of the week for the last two weeks,
    /// the listener keys with their last-seen time, and the 24-hour sparklines.
    /// </summary>
    public class UsageTracker
    {
        const string Header = "QUAMETIX-BASELINE 1";
        // Written after the last entry, so a file cut short or garbled reads as damaged.
        const int EndMark = 0x51424C31;

        /// <summary>When learning started (UTC ticks).</summary>
        public long StartTicks;
        /// <summary>The reset stamp (TrafficResetAt) this baseline was started for.</summary>
        public string Label = "";
        /// <summary>The UTC hour (ticks) that slot 23 of the sparklines stands for.</summary>
        public long TotalEvents;
        /// <summary>Highest inbound connections per minute in each of the last 24 hours, slot 23 = this hour.</summary>
        public readonly int[] HourlyOffsetsA = new int[24];
        /// <summary>Highest outbound connections per minute in each of the last 24 hours, slot 23 = this hour.</summary>
        public readonly int[] HourlyOffsetsB = new int[24];
        /// <summary>Listening port+program keys and when each was last seen (UTC ticks).</summary>
        public readonly Dictionary<string, long> KeyTotals = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // One entry per key: Label = the key, LastWriteTicks = when it was last recorded,
        // SealedBuffer = the coded value per slot, ScratchBuffer = the week stamp of that slot
        // (0 = empty). Slot = week parity * 168 + hour of the week, so the two weeks before the
        // running one are always held.
        readonly Dictionary<string, SavedState> samples = new Dictionary<string, SavedState>(StringComparer.OrdinalIgnoreCase);

        // The value code: 0..100 exactly, then steps of 4.5 % up to about 91,000. Decoding
        // gives the top of the step, so a coded value is never lower than the value recorded.
        static readonly int[] BucketValues = BuildBucketValues();

        static int[] BuildBucketValues()
        {
            var values = new int[256];
            for (int code = 0; code < values.Length; code++)
                values[code] = code <= 100 ? code : Math.Max(values[code - 1] + 1, (int)Math.Ceiling(100d * Math.Pow(1.045, code - 100)));
            return values;
        }

        public static byte ValueToBucket(int value)
        {
            if (value <= 0) return 0;
            int code = Array.BinarySearch(BucketValues, value);
            // Not found: the complement is the first code whose value is larger.
            if (code < 0) code = ~code;
            return (byte)Math.Min(255, code);
        }

        public static int BucketToValue(byte bucket)
        {
            return BucketValues[bucket];
        }

        /// <summary>Monday 00:00 = 0 ... Sunday 23:00 = 167.</summary>
        public static int HourOfWeek(DateTime time)
        {
            return ((int)time.DayOfWeek + 6) % 7 * 24 + time.Hour;
        }

        /// <summary>Weeks since Monday 1 January 0001, so every week starts on a Monday.</summary>
        public static int WeekIndex(DateTime time)
        {
            return (int)(time.Ticks / TimeSpan.TicksPerDay / 7);
        }

        /// <summary>The nearest-rank percentile: the smallest value at or above the given share of the values.</summary>
        public static int Percentile(IList<int> values, double percent)
        {
            if (values == null || values.Count == 0) return 0;
            List<int> sorted = values.OrderBy(v => v).ToList();
            int rank = (int)Math.Ceiling(percent * sorted.Count / 100d);
            return sorted[Math.Max(1, Math.Min(sorted.Count, rank)) - 1];
        }

        public bool IsWithinWindow(DateTime now, int days)
        {
            return now.Ticks - StartTicks < days * TimeSpan.TicksPerDay;
        }

        public double RemainingDays(DateTime now, int days)
        {
            return Math.Max(0d, (StartTicks + days * TimeSpan.TicksPerDay - now.Ticks) / (double)TimeSpan.TicksPerDay);
        }

        static byte WeekStamp(int week)
        {
            return (byte)(week % 255 + 1);
        }

        static bool IsProgramKey(string key)
        {
            return key.StartsWith("pc:", StringComparison.OrdinalIgnoreCase) || key.StartsWith("pr:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stores the value for the hour of the week that localHour falls in, replacing what that
        /// slot held; now is when the key was last seen.
        /// </summary>
        public void RecordSample(string key, DateTime localHour, DateTime now, int value)
        {
            lock (samples)
            {
                SavedState state;
                if (!samples.TryGetValue(key, out state)) samples[key] = state = new SavedState { Label = key };
                int week = WeekIndex(localHour);
                int slot = week % 2 * 168 + HourOfWeek(localHour);
                state.SealedBuffer[slot] = ValueToBucket(value);
                state.ScratchBuffer[slot] = WeekStamp(week);
                state.LastWriteTicks = now.Ticks;
            }
        }

        static int ReadSlot(SavedState state, int week, int hour)
        {
            int slot = week % 2 * 168 + hour;
            return state.ScratchBuffer[slot] == WeekStamp(week) ? BucketToValue(state.SealedBuffer[slot]) : -1;
        }

        /// <summary>
        /// The normal value for this time: the highest value of the same hour (and the hours
        /// beside it) in the two weeks before the running one; without any, the highest value of
        /// those two weeks; -1 when nothing was learned.
        /// </summary>
        public int PeakUsage(string key, DateTime localTime)
        {
            lock (samples)
            {
                SavedState state;
                if (!samples.TryGetValue(key, out state)) return -1;
                int week = WeekIndex(localTime), best = -1;
                long now = (long)week * 168 + HourOfWeek(localTime);
                for (int back = 1; back <= 2; back++)
                {
                    for (int offset = -1; offset <= 1; offset++)
                    {
                        long hour = now - back * 168 + offset;
                        int hourWeek = (int)(hour / 168);
                        // The running week never counts, so an attack going on now cannot raise its own normal.
                        if (hourWeek >= week || hourWeek < week - 2) continue;
                        best = Math.Max(best, ReadSlot(state, hourWeek, (int)(hour % 168)));
                    }
                }
                if (best >= 0) return best;
                for (int past = week - 2; past < week; past++)
                    for (int hour = 0; hour < 168; hour++)
                        best = Math.Max(best, ReadSlot(state, past, hour));
                return best;
            }
        }

        /// <summary>The number of programs ("pc:" and "pr:" keys of one program count once).</summary>
        public int ProgramCount
        {
            get
            {
                lock (samples) return samples.Keys.Where(IsProgramKey).Select(k => k.Substring(3)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            }
        }

        /// <summary>Keeps at most the given number of programs, dropping the least recently seen; returns how many were dropped.</summary>
        public int RemoveTopPrograms(int maximum)
        {
            lock (samples)
            {
                var programs = samples.Values.Where(s => IsProgramKey(s.Label))
                    .GroupBy(s => s.Label.Substring(3), StringComparer.OrdinalIgnoreCase)
                    .Select(g => new { Seen = g.Max(s => s.LastWriteTicks), Keys = g.Select(s => s.Label).ToList() })
                    .ToList();
                if (programs.Count <= maximum) return 0;
                var dropped = programs.OrderBy(p => p.Seen).Take(programs.Count - maximum).ToList();
                foreach (var program in dropped)
                    foreach (string key in program.Keys) samples.Remove(key);
                return dropped.Count;
            }
        }

        /// <summary>The file text: a header line, then the compressed entries in Base64.</summary>
        public string Serialize()
        {
            using (var buffer = new MemoryStream())
            {
                using (var deflate = new DeflateStream(buffer, CompressionLevel.Optimal, true))
                using (var writer = new BinaryWriter(deflate, Encoding.UTF8))
                {
                    writer.Write(StartTicks);
                    writer.Write(Label ?? "");
                    writer.Write(TotalEvents);
                    foreach (int value in HourlyOffsetsA) writer.Write(value);
                    foreach (int value in HourlyOffsetsB) writer.Write(value);
                    List<KeyValuePair<string, long>> listeners = KeyTotals.ToList();
                    writer.Write(listeners.Count);
                    foreach (KeyValuePair<string, long> pair in listeners)
                    {
                        writer.Write(pair.Key);
                        writer.Write(pair.Value);
                    }
                    lock (samples)
                    {
                        writer.Write(samples.Count);
                        foreach (SavedState state in samples.Values)
                        {
                            writer.Write(state.Label);
                            writer.Write(state.LastWriteTicks);
                            writer.Write(state.SealedBuffer);
                            writer.Write(state.ScratchBuffer);
                        }
                    }
                    writer.Write(EndMark);
                }
                return Header + "\r\n" + Convert.ToBase64String(buffer.ToArray());
            }
        }

        /// <summary>The baseline from its file text, or null when the text is not a baseline or is damaged.</summary>
        public static UsageTracker Deserialize(string text)
        {
            if (text == null) return null;
            int newline = text.IndexOf('\n');
            if (newline < 0 || text.Substring(0, newline).Trim() != Header) return null;
            try
            {
                byte[] data = Convert.FromBase64String(text.Substring(newline + 1).Trim());
                using (var reader = new BinaryReader(new DeflateStream(new MemoryStream(data), CompressionMode.Decompress), Encoding.UTF8))
                {
                    var tracker = new UsageTracker();
                    tracker.StartTicks = reader.ReadInt64();
                    tracker.Label = reader.ReadString();
                    tracker.TotalEvents = reader.ReadInt64();
                    for (int i = 0; i < 24; i++) tracker.HourlyOffsetsA[i] = reader.ReadInt32();
                    for (int i = 0; i < 24; i++) tracker.HourlyOffsetsB[i] = reader.ReadInt32();
                    int count = reader.ReadInt32();
                    if (count < 0) return null;
                    for (int i = 0; i < count; i++) tracker.KeyTotals[reader.ReadString()] = reader.ReadInt64();
                    count = reader.ReadInt32();
                    if (count < 0) return null;
                    for (int i = 0; i < count; i++)
                    {
                        var state = new SavedState { Label = reader.ReadString(), LastWriteTicks = reader.ReadInt64() };
                        if (!ReadBuffer(reader, state.SealedBuffer) || !ReadBuffer(reader, state.ScratchBuffer)) return null;
                        tracker.samples[state.Label] = state;
                    }
                    return reader.ReadInt32() == EndMark ? tracker : null;
                }
            }
            catch { return null; }
        }

        static bool ReadBuffer(BinaryReader reader, byte[] target)
        {
            byte[] read = reader.ReadBytes(target.Length);
            if (read.Length != target.Length) return false;
            Buffer.BlockCopy(read, 0, target, 0, read.Length);
            return true;
        }
    }
}
