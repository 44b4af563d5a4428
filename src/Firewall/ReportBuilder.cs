/*
 * Builds a plain-text diagnostics report in five sections: Windows, firewall, crash logs,
 * event-log errors and settings. Each section runs in its own try/catch, so an exception there
 * becomes one "(not available: ...)" line and the later sections are still written. The finished
 * text is passed through ProblemReporter.RedactUserNames before it is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.Controls;

namespace Firewall
{
    // The diagnostics that go with a bug report: Windows, the firewall state, the crash log,
    // Quametix's errors in the event log and the settings without secrets. User names are replaced.
    internal static class ReportBuilder
    {
        public static string BuildSupportReport()
        {
            StringBuilder sb = new StringBuilder();
            // The header takes the version from this assembly's metadata, and the timestamp is
            // written in UTC.
            sb.AppendLine("Quametix " + typeof(ReportBuilder).Assembly.GetName().Version + " diagnostics, " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            sb.AppendLine();

            sb.AppendLine("---- WINDOWS ----");
            try { sb.AppendLine(SystemProfile.Text); }
            catch (Exception ex) { sb.AppendLine("(not available: " + ex.Message + ")"); }
            sb.AppendLine();

            sb.AppendLine("---- FIREWALL ----");
            try
            {
                // A null result is printed as "unknown", not as an empty profile list.
                int? current = FirewallHelper.GetCurrentProfileTypes();
                sb.AppendLine("Current profile(s): " + (current.HasValue ? FirewallHelper.FormatProfiles(current.Value) : "unknown"));
                // The three profiles are queried one at a time, and each getter can return null,
                // which is printed as "?". For example, with on=true, inbound 0, outbound 1 and
                // blockAll=true, the line reads "Public: firewall on, inbound default block,
                // outbound default allow, blocks all inbound".
                foreach (string profile in new[] { "Domain", "Private", "Public" })
                {
                    bool? on = FirewallHelper.GetFirewallEnabled(profile);
                    // blockAll is compared with "== true" below, so null and false both leave the
                    // suffix out.
                    bool? blockAll = FirewallHelper.GetBlockAllInbound(profile);
                    int? inbound = FirewallHelper.GetDefaultInboundAction(profile);
                    int? outbound = FirewallHelper.GetDefaultOutboundAction(profile);
                    sb.AppendLine(profile + ": firewall " + (on.HasValue ? (on.Value ? "on" : "OFF") : "?")
                        + ", inbound default " + Action(inbound) + ", outbound default " + Action(outbound)
                        + (blockAll == true ? ", blocks all inbound" : ""));
                }
                List<WinFwView.FwRule> rules = FirewallHelper.GetAllRules();
                // A null rule list leaves out the Rules line. Only rules whose Enabled is exactly
                // "Yes" count as enabled, and a null rule name counts as empty for the
                // case-insensitive prefix test.
                if (rules != null)
                    sb.AppendLine("Rules: " + rules.Count + " (" + rules.Count(r => r.Enabled == "Yes") + " enabled), Quametix rules: "
                        + rules.Count(r => (r.Name ?? "").StartsWith("Quametix", StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception ex) { sb.AppendLine("(not available: " + ex.Message + ")"); }
            sb.AppendLine();

            sb.AppendLine("---- CRASH LOG ----");
            try
            {
                // A missing directory gives an empty array, which prints "(none)".
                string[] crashes = Directory.Exists(ProblemReporter.Dir) ? Directory.GetFiles(ProblemReporter.Dir, "*crash*") : new string[0];
                if (crashes.Length == 0) sb.AppendLine("(none)");
                // Only the three most recently written crash files are included, newest first.
                foreach (string file in crashes.OrderByDescending(File.GetLastWriteTimeUtc).Take(3))
                {
                    sb.AppendLine(Path.GetFileName(file) + " (" + File.GetLastWriteTimeUtc(file).ToString("yyyy-MM-dd HH:mm") + " UTC):");
                    sb.AppendLine(ProblemReporter.TailFile(file, 200, 20000));
                }
            }
            catch (Exception ex) { sb.AppendLine("(not available: " + ex.Message + ")"); }
            sb.AppendLine();

            sb.AppendLine("---- QUAMETIX ERRORS IN THE EVENT LOG (7 days) ----");
            try
            {
                List<ProblemReporter.EventEntry> events = ProblemReporter.ReadApplicationEvents(DateTime.UtcNow.AddDays(-7), 5);
                // An empty result prints "(none)".
                if (events.Count == 0) sb.AppendLine("(none)");
                foreach (ProblemReporter.EventEntry entry in events) sb.AppendLine(entry.Text);
            }
            catch (Exception ex) { sb.AppendLine("(not available: " + ex.Message + ")"); }
            sb.AppendLine();

            sb.AppendLine("---- SETTINGS (engine.ini, without secrets) ----");
            try
            {
                Dictionary<string, string> settings = ProtectionSettings.LoadSnapshot();
                // A null snapshot is reported with its own line, separate from the exception case
                // below.
                if (settings == null) sb.AppendLine("(engine.ini could not be read)");
                else
                    foreach (KeyValuePair<string, string> setting in settings.OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase))
                        sb.AppendLine(setting.Key + "=" + (SettingsBackup.IsSecretKey(setting.Key) ? "(secret, not shown)" : setting.Value));
            }
            catch (Exception ex) { sb.AppendLine("(not available: " + ex.Message + ")"); }

            // Redaction runs over the whole text, so it also covers exception messages and log
            // tails copied in above.
            return ProblemReporter.RedactUserNames(sb.ToString());
        }

        private static string Action(int? action)
        {
            // Null gives "?", 0 gives "block", and every other value gives "allow".
            return !action.HasValue ? "?" : action.Value == 0 ? "block" : "allow";
        }
    }
}
