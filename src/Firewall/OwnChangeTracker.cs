/*
 * Remembers which rules or settings this program itself changes. Each change is stored in an
 * in-memory list that keeps about 10 minutes, and is also appended as a "ticks<TAB>name" line to a
 * shared file in common application data. TrackCommand maps netsh command text to Record calls:
 * rule names, "policy" for settings, or "*" for everything. GetRecentChanges merges both sources
 * for a time window and trims the file once it grows large. Every file access is taken under the
 * named lock, and the in-memory list under SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Firewall
{
    // Records the firewall rules and settings the program itself changes, in memory and in a
    // shared file, so that such changes can be told apart from changes made by others.
    internal static class OwnChangeTracker
    {
        /// <summary>
        /// The lock name used around every read and write of the changes file below.
        /// </summary>
        private const string MutexName = @"Global\Quametix.OwnChanges";

        private static readonly string OwnChangesFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Quametix\ownchanges.txt");

        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Entries older than 10 minutes are dropped on each Record. A window longer than that is
        /// therefore answered only from the file.
        /// </summary>
        private static readonly List<KeyValuePair<DateTime, string>> RecentChanges = new List<KeyValuePair<DateTime, string>>();

        public static void Record(string name)
        {
            if (string.IsNullOrEmpty(name)) return;

            DateTime stamp = DateTime.UtcNow;
            lock (SyncRoot)
            {
                RecentChanges.Add(new KeyValuePair<DateTime, string>(stamp, name));
                // Age is measured from the new entry's stamp, not from a separate clock read.
                RecentChanges.RemoveAll(delegate(KeyValuePair<DateTime, string> entry) { return (stamp - entry.Key).TotalMinutes > 10; });

                try
                {
                    // Tabs and line breaks are replaced so each entry stays one line with exactly
                    // one tab. Write or lock failures are swallowed, but the in-memory entry
                    // remains.
                    using (App.Controls.SettingsStore.AcquireLock(MutexName, 3000))
                        File.AppendAllText(OwnChangesFile, WebFilter.DateTimeConvert.ToUnixTicks(stamp) + "\t" + name.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ') + "\r\n");
                }
                catch { }
            }
        }

        // Marks what a netsh command is about to change: the named rules, or the whole policy.
        public static void TrackCommand(string command)
        {
            string text = command ?? "";
            if (Regex.IsMatch(text, @"^\s*advfirewall\s+(set|reset|import)\b", RegexOptions.IgnoreCase))
            {
                // "import" or "reset" anywhere in the command records "*"; any other set records
                // "policy".
                Record(text.IndexOf("import", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("reset", StringComparison.OrdinalIgnoreCase) >= 0 ? "*" : "policy");
                return;
            }
            // Only rule add, set and delete commands go further; other commands record nothing.
            if (!Regex.IsMatch(text, @"^\s*advfirewall\s+firewall\s+(add|set|delete)\b", RegexOptions.IgnoreCase)) return;

            foreach (Match match in RuleNamePattern.Matches(text)) Record(match.Groups[1].Value);
            // A rule command without any name="..." records "*".
            if (RuleNamePattern.Matches(text).Count == 0) Record("*");
        }

        public static HashSet<string> GetRecentChanges(TimeSpan window)
        {
            DateTime cutoff = DateTime.UtcNow - window;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (SyncRoot)
            {
                foreach (KeyValuePair<DateTime, string> entry in RecentChanges) if (entry.Key >= cutoff) names.Add(entry.Value);

                try
                {
                    if (File.Exists(OwnChangesFile))
                        using (var fileLock = App.Controls.SettingsStore.AcquireLock(MutexName, 3000))
                        {
                            string[] lines;
                            string error;
                            // A failed read is treated as an empty file.
                            if (!App.Controls.SettingsStore.TryReadLines(OwnChangesFile, false, out lines, out error) || lines == null) lines = new string[0];

                            bool hasStale = false;
                            foreach (string line in lines)
                            {
                                string[] parts = line.Split(new[] { '\t' }, 2);
                                DateTime time = parts.Length < 2 ? DateTime.MinValue : WebFilter.DateTimeConvert.ParseUnixTicks(parts[0]);
                                // Lines without a tab parse as MinValue and are skipped without
                                // counting as stale.
                                if (time < cutoff) { if (time != DateTime.MinValue) hasStale = true; continue; }
                                names.Add(parts[1]);
                            }
                            // The file is rewritten only when it holds stale entries, has more
                            // than 500 lines, and the lock was actually acquired. Reading goes
                            // ahead even without the lock. The rewrite keeps lines from the last
                            // 15 minutes, whatever window was asked for.
                            if (hasStale && lines.Length > 500 && fileLock.Acquired)
                                App.Controls.SettingsStore.TryWriteLines(OwnChangesFile, System.Linq.Enumerable.Where(lines, delegate (string kept) { return WebFilter.DateTimeConvert.ParseUnixTicks(kept.Split('\t')[0]) >= DateTime.UtcNow.AddMinutes(-15); }), out error);
                        }
                }
                catch { }
            }
            // Names are compared case-insensitively, so "Web" and "WEB" count once.
            return names;
        }

        /// <summary>
        /// Captures the quoted value, e.g. name="Web Server" yields "Web Server".
        /// </summary>
        private static readonly Regex RuleNamePattern = new Regex("name=\"([^\"]+)\"", RegexOptions.IgnoreCase);
    }
}
