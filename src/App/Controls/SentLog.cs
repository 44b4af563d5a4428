using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace App.Controls
{
    // "What Quametix sent": one line per call Quametix itself made to the internet - purpose, host,
    // a short description of what was sent (never a secret), count. The window and the service
    // write C:\ProgramData\Quametix\sent.log; a window without administrator rights, which cannot
    // write there, writes %LOCALAPPDATA%\Quametix\sent.log. Both are read back. Kept 30 days, at
    // most 1 MB; the same call within an hour is one line with a count.
    internal static class SentLog
    {
        public const int KeepDays = 30;
        public const long MaxBytes = 1024 * 1024;
        private const string MutexName = "Global\\Quametix.SentLog";

        public sealed class SentEntry
        {
            public DateTime Time;      // UTC, the first call of the line
            public string Kind = "";   // the purpose
            public string Host = "";
            public string Detail = "";
            public int Count = 1;
            public bool Answered = true;
            public string Source = ""; // "window" or "service"
        }

        public static string MainDirectory { get { return SettingsStore.DataFolder; } }
        public static string MainFile { get { return Path.Combine(MainDirectory, "sent.log"); } }

        public static string UserFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quametix", "sent.log"); }
        }

        // The host of a URL ("https://api.example.com/x" -> "api.example.com"); the text itself
        // when it is no URL.
        public static string HostOf(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url ?? "", UriKind.Absolute, out uri) && !string.IsNullOrEmpty(uri.Host)) return uri.Host;
            return url ?? "";
        }

        // Notes one call. Never throws: a call is never stopped because its note could not be written.
        public static void Record(string kind, string host, string detail, int count, bool answered)
        {
            try
            {
                SentEntry entry = new SentEntry
                {
                    Time = DateTime.UtcNow,
                    Kind = HoursOfUseService.Clean(kind),
                    Host = HoursOfUseService.Clean(host),
                    Detail = HoursOfUseService.Clean(detail),
                    Count = Math.Max(1, count),
                    Answered = answered,
                    Source = ProblemReporter.IsService || !Environment.UserInteractive ? "service" : "window"
                };
                using (SettingsStore.NamedMutexLock gate = SettingsStore.AcquireLock(MutexName, 3000))
                {
                    if (!gate.Acquired) return;
                    if (!TryAdd(MainFile, entry)) TryAdd(UserFile, entry);
                }
            }
            catch { }
        }

        // Adds the entry to one file: merged into a line of the same call within the last hour,
        // else appended; lines older than 30 days and the oldest lines over 1 MB are dropped.
        private static bool TryAdd(string path, SentEntry entry)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                List<SentEntry> entries = File.Exists(path) ? ReadFile(path) : new List<SentEntry>();
                DateTime oldest = entry.Time.AddDays(-KeepDays);
                entries.RemoveAll(e => e.Time < oldest);
                SentEntry same = entries.LastOrDefault(e => e.Kind == entry.Kind && e.Host == entry.Host && e.Detail == entry.Detail
                    && e.Source == entry.Source && e.Answered == entry.Answered && (entry.Time - e.Time).TotalHours < 1);
                if (same != null) same.Count += entry.Count;
                else entries.Add(entry);
                List<string> lines = entries.Select(Format).ToList();
                long size = lines.Sum(l => (long)Encoding.UTF8.GetByteCount(l) + 2);
                int drop = 0;
                while (size > MaxBytes && drop < lines.Count - 1) { size -= Encoding.UTF8.GetByteCount(lines[drop]) + 2; drop++; }
                File.WriteAllText(path, string.Join("\r\n", lines.Skip(drop).ToArray()) + "\r\n", new UTF8Encoding(false));
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
        }

        public static List<SentEntry> ReadTodayEntries()
        {
            DateTime start = DateTime.Today.ToUniversalTime();
            return ReadAll().Where(e => e.Time >= start).ToList();
        }

        public static List<SentEntry> ReadEntries(int days)
        {
            DateTime start = DateTime.UtcNow.AddDays(-days);
            return ReadAll().Where(e => e.Time >= start).ToList();
        }

        private static List<SentEntry> ReadAll()
        {
            List<SentEntry> all = new List<SentEntry>();
            foreach (string path in new[] { MainFile, UserFile }.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try { if (File.Exists(path)) all.AddRange(ReadFile(path)); }
                catch { }
            }
            return all.OrderBy(e => e.Time).ToList();
        }

        // One line: time (UTC) TAB count TAB answered (1/0) TAB source TAB purpose TAB host TAB what was sent.
        private static string Format(SentEntry e)
        {
            return e.Time.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\t" + e.Count.ToString(CultureInfo.InvariantCulture)
                + "\t" + (e.Answered ? "1" : "0") + "\t" + e.Source + "\t" + e.Kind + "\t" + e.Host + "\t" + e.Detail;
        }

        private static List<SentEntry> ReadFile(string path)
        {
            List<SentEntry> entries = new List<SentEntry>();
            string[] lines;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                lines = reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string[] f = line.Split('\t');
                DateTime time;
                int count;
                // A broken line is skipped.
                if (f.Length < 7 || !DateTime.TryParseExact(f[0], "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time)
                    || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out count)) continue;
                entries.Add(new SentEntry { Time = time, Count = count, Answered = f[2] != "0", Source = f[3], Kind = f[4], Host = f[5], Detail = string.Join(" ", f.Skip(6).ToArray()) });
            }
            return entries;
        }
    }
}
