using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Firewall;

// Which programs called the internet in a suspect way: traffic alerts of the last 7 days
// ("location", "beacon", "sudden"), the newest per program.
// Left out: quarantined or trusted files, files that no longer exist, and - except for
// "location" - programs that are signed, not a script host and not a remote-access tool.
// A program the user has marked as checked stays hidden until a newer alert comes in.
// This is a suspect list only, not a malware verdict.
namespace App.Controls
{
    static class TrafficChecker
    {
        public const string CheckedSettingKey = "TrafficChecked";
        static readonly string[] AlertKinds = new[] { "location", "beacon", "sudden" };
        static List<TrafficEntry> cached = new List<TrafficEntry>();
        static DateTime cachedAt = DateTime.MinValue;

        // Newest first, cached for 15 seconds.
        public static List<TrafficEntry> GetEntries(bool refresh = false)
        {
            // The cached list itself is returned, so callers share one instance. refresh = true
            // bypasses the 15 s window.
            if (!refresh && (DateTime.UtcNow - cachedAt).TotalSeconds < 15) return cached;
            var found = new List<TrafficEntry>();
            try
            {
                var status = global::WebFilter.TrafficStatus.Load(); var since = System.DateTime.UtcNow.AddDays(-7); var checkedAt = LoadChecked();
                // Kept only: traffic alerts from the last 7 days of the three kinds, with an
                // action that starts with "alert". The program must contain ":\" after its first
                // character, as in a drive path like C:\.
                if (status != null)
                    foreach (var byProgram in status.RecentEvents.Where(delegate (global::WebFilter.TrafficStatus.RecentEvent ev) { return ev.Kind == "traffic" && ev.TimeUtc >= since && AlertKinds.Contains(ev.Rule) && (ev.Action ?? "").StartsWith("alert") && (ev.Program ?? "").IndexOf(@":\", StringComparison.Ordinal) > 0; }).GroupBy(delegate (global::WebFilter.TrafficStatus.RecentEvent ev) { return ev.Program; }, StringComparer.OrdinalIgnoreCase))
                    {
                        var newest = byProgram.OrderByDescending(delegate (global::WebFilter.TrafficStatus.RecentEvent ev) { return ev.TimeUtc; }).First();
                        DateTime seen; if (checkedAt.TryGetValue(newest.Program, out seen) && seen >= newest.TimeUtc) continue; // checked since the last alert
                        // The quarantine and trust checks come before File.Exists. A file that is
                        // missing, quarantined or trusted drops out of the list.
                        if (global::WebFilter.QuarantineList.IsPathQuarantined(newest.Program)) continue; if (TrustList.IsTrustedFile(newest.Program, TrafficMonitor.GetFileHash)) continue; if (!File.Exists(newest.Program)) continue;
                        if (newest.Rule != "location" && !TrafficMonitor.IsUnsigned(newest.Program) && !ScriptResolver.IsInterpreterImage(newest.Program) && !Heuristics.IsRemoteAccessTool(newest.Program)) continue; // signed, no script host, no remote-access tool
                        found.Add(new TrafficEntry { Path = newest.Program, Kind = newest.Rule, Detail = newest.Why ?? "", LastSeenUtc = newest.TimeUtc });
                    }
            }
            catch { }
            // If an exception occurred, the entries found before it are still cached and returned.
            cached = found.OrderByDescending(delegate (TrafficEntry entry) { return entry.LastSeenUtc; }).ToList();
            cachedAt = DateTime.UtcNow; return cached;
        }
        public static TrafficEntry FindEntry(string path) { return GetEntries(false).FirstOrDefault(delegate (TrafficEntry entry) { return string.Equals(entry.Path, path, StringComparison.OrdinalIgnoreCase); }); }

        // Paths the user has checked, with the time; marks older than 30 days are dropped when saving.
        static Dictionary<string, DateTime> LoadChecked()
        {
            var d = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in ProtectionSettings.GetString(CheckedSettingKey, "").Split(new[] { ';' }))
            {
                var i = item.LastIndexOf('|'); long t;
                // The split is at the last '|', and items without valid ticks are skipped. For
                // example, "C:\x.exe|123" becomes key C:\x.exe with 123 ticks UTC.
                if (i > 0 && long.TryParse(item.Substring(i + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out t)) d[item.Substring(0, i)] = new DateTime(t, DateTimeKind.Utc);
            }
            return d;
        }
        public static void MarkChecked(IEnumerable<string> paths)
        {
            var marks = LoadChecked();
            DateTime now = System.DateTime.UtcNow; bool any = false;
            foreach (var path in paths ?? new string[0]) if (!string.IsNullOrEmpty(path)) { marks[path] = now; any = true; }
            if (!any) return;
            // ';' separates entries and '|' separates path and time, so both are removed from
            // paths before saving.
            var kept = marks.Where(delegate (KeyValuePair<string, DateTime> mark) { return (now - mark.Value).TotalDays <= 30; }).Select(delegate (KeyValuePair<string, DateTime> mark) { return mark.Key.Replace(";", "").Replace("|", "") + "|" + mark.Value.Ticks.ToString(CultureInfo.InvariantCulture); });
            try { ProtectionSettings.SetString(CheckedSettingKey, string.Join(";", kept.ToArray())); } catch { }
            // Forces the next GetEntries call to rebuild, so newly checked programs drop out at
            // once.
            cachedAt = DateTime.MinValue;
        }

        // Alert detail text -> one plain sentence per pattern.
        public static string DescribeTraffic(string kind, string detail)
        {
            detail = detail ?? "";
            switch (kind)
            {
                case "location": return "Not signed, runs from a folder anyone can write to - connects to the internet";
                case "beacon":
                    // When the detail contains " - ", the text after its last " - " is appended.
                    // For example, "interval of about 60 s (x) - host" becomes "every 60 s, host".
                    int pos = detail.IndexOf(" - ", StringComparison.Ordinal);
                    var m = System.Text.RegularExpressions.Regex.Match(detail, @"interval of about ([^(]+?)\s*\(");
                    return "Calls the same address " + (m.Success ? "every " + m.Groups[1].Value.Trim() : "at a regular interval") + (pos > 0 ? ", " + detail.Substring(detail.LastIndexOf(" - ", StringComparison.Ordinal) + 3).Trim() : "") + " - typical for remote control, or an update / licence check";
                case "sudden": return "Suddenly much more internet traffic than usual - " + detail;
                default: return detail;
            }
        }
    }
    // One suspect program: full path, the kind of alert, the alert detail text and when it was last seen.
    // The plain sentence the list shows is made up when it is asked for.
    internal sealed class TrafficEntry { public string Path = "", Kind = "", Detail = ""; public DateTime LastSeenUtc; public string Plain { get { return TrafficChecker.DescribeTraffic(Kind, Detail); } } }
}
