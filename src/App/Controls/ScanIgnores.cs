using System.Collections.Generic;

namespace App.Controls
{
    /// <summary>
    /// Security-scan findings the administrator accepted so they are not shown again. Entries are
    /// stored without a trailing count in parentheses, so the same finding with different figures
    /// stays ignored.
    /// </summary>
    internal static class ScanIgnores
    {
        /// <summary>trailing "(n)" or "(n words)" count that is stripped from a finding</summary>
        private static readonly System.Text.RegularExpressions.Regex trailingCount =
            new System.Text.RegularExpressions.Regex(@"\s*\(\d+(\s[^()]*)?\)$",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        private static readonly string filePath =
            System.IO.Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.CommonApplicationData),
                "Quametix", "scan_ignored.txt");

        public static string Normalize(string finding)
        {
            // Trim runs before the regex because the pattern is anchored at the end, so trailing
            // spaces would hide the count. It runs again after, to drop the spaces the pattern
            // leaves. Example: "Duplicate firewall rules (4 extra copies) " becomes "Duplicate
            // firewall rules". A null finding gives an empty key.
            return trailingCount.Replace((finding ?? "").Trim(), "").Trim();
        }

        /// <summary>
        /// stamp of the ignore file (last write time and length), used to tell whether it changed
        /// </summary>
        public static string GetFileStamp()
        {
            try
            {
                System.IO.FileInfo info = new System.IO.FileInfo(filePath);
                // The stamp is ticks and length joined by "|". When the file is absent it is
                // "none", and when the file cannot be read it is "?", so callers can tell the
                // three cases apart.
                return info.Exists ? info.LastWriteTimeUtc.Ticks + "|" + info.Length : "none";
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// A read failure is not reported here. The caller then gets an empty set, and every
        /// finding shows as not ignored.
        /// </summary>
        public static HashSet<string> LoadIgnored() { HashSet<string> ignored; TryLoad(out ignored); return ignored; }

        private static bool TryLoad(out HashSet<string> ignored)
        {
            // Matching ignores case, so a finding that differs only in letter case counts as the
            // same entry.
            ignored = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            string[] lines;
            string error;
            if (!SettingsStore.TryReadLines(filePath, false, out lines, out error)) return false;
            foreach (string line in lines ?? new string[0])
            {
                string trimmed = line.Trim();
                // Lines starting with "#" are skipped, which covers the header that SaveIgnored
                // writes. Stored lines are normalized again, so entries that still carry a count
                // match the bare key.
                if (trimmed.Length > 0 && !trimmed.StartsWith("#")) ignored.Add(Normalize(trimmed));
            }
            return true;
        }

        /// <summary>
        /// This rereads the file on every call. When checking many findings, load once with
        /// LoadIgnored and use IsInSet.
        /// </summary>
        public static bool IsIgnored(string finding) { return LoadIgnored().Contains(Normalize(finding)); }

        public static bool IsInSet(HashSet<string> set, string finding)
        {
            // A null set counts as nothing ignored.
            return set != null && set.Contains(Normalize(finding));
        }

        /// <summary>
        /// Self-test of Normalize: findings that must match and findings that must stay apart.
        /// The report goes to the temp folder; returns the number of failed cases.
        /// </summary>
        public static int RunSelfTest()
        {
            System.Text.StringBuilder report = new System.Text.StringBuilder();
            int failures = 0;
            string[][] sameCases = new string[][] {
                new string[] { "lsass.exe can reach the INTERNET (3 rules)",
                    "lsass.exe can reach the INTERNET" },
                new string[] { "Critical process spoolsv.exe is allowed to ANY address (2 rules)",
                    "Critical process spoolsv.exe is allowed to ANY address (1 rule)" },
                new string[] { "Duplicate firewall rules (4 extra copies)",
                    "Duplicate firewall rules (1 extra copy)" },
                new string[] { "Allow rules for programs that no longer exist (12)",
                    "Allow rules for programs that no longer exist (3)" },
                new string[] { "  VNC on TCP port 5914 is reachable from the INTERNET ",
                    "VNC on TCP port 5914 is reachable from the INTERNET" } };
            // A parenthesised part that does not start with a digit is part of the finding itself
            // and must not be stripped, so each profile or scope is ignored on its own.
            string[][] differentCases = new string[][] {
                new string[] { "Firewall is OFF (public profile)",
                    "Firewall is OFF (private profile)" },
                new string[] { "VNC on TCP port 5914 is reachable from the INTERNET",
                    "VNC on TCP port 5900 is reachable from the INTERNET" },
                new string[] { "Inbound allowed by default (public)",
                    "Inbound allowed by default (domain)" } };
            foreach (string[] pair in sameCases)
            {
                bool ok = Normalize(pair[0]) == Normalize(pair[1]);
                if (!ok) failures++;
                report.AppendLine((ok ? "PASS  same: " : "FAIL  same: ") + pair[0] + "  =  " + pair[1]
                    + "  -> " + Normalize(pair[0]));
            }
            foreach (string[] pair in differentCases)
            {
                bool ok = Normalize(pair[0]) != Normalize(pair[1]);
                if (!ok) failures++;
                report.AppendLine((ok ? "PASS  differ: " : "FAIL  differ: ") + pair[0] + "  /  " + pair[1]);
            }
            // The cases only test Normalize. Neither the ignore file nor the lock is touched.
            report.AppendLine("RESULT: " + failures + " failed. Nothing was read or written.");
            try
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "quametix-selftest-scanignore.txt"), report.ToString());
            }
            catch { }
            return failures;
        }

        /// <summary>
        /// adds (ignore = true) or removes the given findings; when the lock cannot be taken or
        /// the file cannot be read, the failure is recorded and the file is left untouched
        /// </summary>
        public static void SaveIgnored(System.Collections.Generic.IEnumerable<string> findings, bool ignore)
        {
            // The global mutex serialises the read, merge and write against other processes. It
            // waits at most 10000 ms.
            using (SettingsStore.NamedMutexLock mutexLock = SettingsStore.AcquireLock("Global\\Quametix.ScanIgnore", 10000))
            {
                HashSet<string> ignored;
                // Without the lock, or with a file that could not be read, writing would replace
                // existing entries with a partial set. So nothing is written.
                if (!mutexLock.Acquired || !TryLoad(out ignored)) { SettingsStore.RecordSettingChange("scan_ignored.txt: not saved - the file is locked or could not be read; nothing overwritten"); return; }
                foreach (string finding in findings)
                {
                    string key = Normalize(finding);
                    if (ignore) ignored.Add(key); else ignored.Remove(key);
                }

                List<string> lines =
                    new List<string> { "# Quametix security-scan findings accepted by the administrator (not shown again)" };
                // Entries are sorted so the file's order is stable from save to save.
                lines.AddRange(System.Linq.Enumerable.OrderBy(ignored, (entry) => entry));
                string error;
                if (!SettingsStore.TryWriteLines(filePath, lines, out error)) SettingsStore.RecordSettingChange("scan_ignored.txt: not saved - " + error);
            }
        }
    }
}
