using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using App;
using App.Controls;
using Firewall;

namespace WinFwView {
    public partial class MainForm : Form {

        /// <summary>
        /// Turns the text into one or more exe paths and writes a block per path. A rooted path is
        /// used as given. A bare name is matched against running processes by name without
        /// extension, then against the file names of paths that already have an outbound decision,
        /// with duplicates dropped case-insensitively. For example, "tool.exe" collects the main
        /// module of every running "tool" process plus any decided path ending in tool.exe.
        /// </summary>
        string DescribeProgram(string text) {
            string name = (text ?? "").Trim().Trim('"');
            if (name.Length == 0) return "Give the program: a full path, or the exe name of a running program.";
            List<string> exes = new List<string>();
            if (Path.IsPathRooted(name)) exes.Add(name);
            else {
                foreach (Process match in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name))) {
                    // Reading MainModule can fail for processes this one cannot open; those are
                    // skipped, and each Process is disposed either way.
                    try { string file = match.MainModule.FileName; if (!exes.Contains(file, StringComparer.OrdinalIgnoreCase)) exes.Add(file); }
                    catch { } finally { match.Dispose(); }
                }
                foreach (string seen in outboundGuard.Decisions.Select(k => k.Key))
                    if (string.Equals(Path.GetFileName(seen), name, StringComparison.OrdinalIgnoreCase)
                        && !exes.Contains(seen, StringComparer.OrdinalIgnoreCase)) exes.Add(seen);
                // Only a bare name can end with no paths; a rooted path is always listed even if
                // missing, so exes[0] below always exists.
                if (exes.Count == 0) return name + " is not running and Quametix has no decision for it - give its full path.";
            }
            StringBuilder r = new StringBuilder();
            // At most five paths get a block, which keeps the report short when many processes
            // share a name; the rule list after the loop uses only the first path's file name.
            foreach (string exe in exes.Take(5)) {
                r.AppendLine(exe);
                // A missing file still gets its path line but skips every file check and decision
                // lookup.
                if (!File.Exists(exe)) { r.AppendLine("  file not found"); continue; }
                string pub;
                // The status maps to three texts below: Valid shows the publisher from pub,
                // Invalid means signed but not trusted, and anything else reads as unsigned.
                Signature.Status st = Signature.Check(exe, out pub);
                string place = ReadFileDescription(exe); if (!string.IsNullOrEmpty(place)) r.AppendLine("  file: " + place);
                try { FileVersionInfo v = FileVersionInfo.GetVersionInfo(exe); if (!string.IsNullOrEmpty(v.FileVersion)) r.AppendLine("  version: " + v.FileVersion); } catch { }
                r.AppendLine("  signature: " + (st == Signature.Status.Valid ? "VALID - signed by " + pub
                    : st == Signature.Status.Invalid ? "SIGNED BUT NOT TRUSTED (expired, untrusted or tampered)" : "UNSIGNED"));
                try { FileInfo fi = new FileInfo(exe); r.AppendLine("  size " + fi.Length.ToString("N0") + " bytes, modified " + fi.LastWriteTime.ToString("yyyy-MM-dd")); } catch { }
                // Both sides go through NormalizePath, so differently written forms of the same
                // path in e[2] still match.
                List<string[]> winMine = outboundGuard.Entries.Where(e => OutboundGuard.NormalizePath(e[2]) == OutboundGuard.NormalizePath(exe)).ToList();
                // The TrustedNames check matches by file name only, so it is reported even when no
                // entry names this exact path.
                r.AppendLine("  outbound decision: " + (winMine.Count > 0 ? string.Join("; ", winMine.Select(e => e[0] + " about " + e[2] + " " + e[1]).ToArray()) : "none")
                             + (outboundGuard.TrustedNames.Any(n => string.Equals(n, Path.GetFileName(exe), StringComparison.OrdinalIgnoreCase)) ? "; a program of this name is allowed in all versions (publisher + place: same place, one folder may change, same publisher)" : ""));
            }
            r.AppendLine("Firewall rules naming it:");
            // FormatRules matches the file name as a substring of the whole formatted rule line,
            // so any rule mentioning it anywhere is listed, up to 20.
            r.Append(FormatRules(Path.GetFileName(exes[0]), 20));
            return r.ToString();
        }
        // The adapters that are up (loopback left out), with their addresses, gateways,
        // DNS servers and the firewall profile each is in.
        static string DescribeAdapters() {
            StringBuilder sb = new StringBuilder();
            try {
                foreach (var a in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                    if (a.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (a.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    // An empty category string is printed as "profile unknown".
                    string np = NetworkInfo.GetNetworkCategory(a.Name);
                    sb.AppendLine(a.Name + "  (" + a.NetworkInterfaceType + ", " + (np.Length > 0 ? np + " profile" : "profile unknown") + ")");
                    // A failure reading one adapter's properties drops only its detail lines; its
                    // name line is already written.
                    try {
                        var props = a.GetIPProperties();
                        // Any scope suffix after '%' (as on IPv6 link-local addresses) is cut off
                        // so only the address shows; DNS servers get the same treatment below.
                        foreach (var ua in props.UnicastAddresses) { string ip = ua.Address.ToString(); int pct = ip.IndexOf('%'); sb.AppendLine("  address  " + (pct >= 0 ? ip.Substring(0, pct) : ip)); }
                        foreach (var gw in props.GatewayAddresses) sb.AppendLine("  gateway  " + gw.Address);
                        foreach (var dns in props.DnsAddresses) { string ip = dns.ToString(); int pct = ip.IndexOf('%'); sb.AppendLine("  dns      " + (pct >= 0 ? ip.Substring(0, pct) : ip)); }
                        if (!string.IsNullOrEmpty(props.DnsSuffix)) sb.AppendLine("  domain   " + props.DnsSuffix);
                    } catch { }
                }
            } catch (Exception ex) { return "error: " + ex.Message; }
            return sb.Length > 0 ? sb.ToString() : "(no active adapters)";
        }

        /// <summary>
        /// Writes a summary in fixed order: machine, active profile, each profile's outbound
        /// default looked up by name, the guard state read from IsQuarantined, counters, log-feed
        /// age and socket counts.
        /// </summary>
        string DescribeStatus() {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Machine: " + Environment.MachineName);
            sb.AppendLine("Active profile: " + DescribeCurrentProfile());
            foreach (string prof in new string[] { "domain", "private", "public" }) {
                sb.AppendLine("  " + prof + ": " + (OutboundGuard.IsProfileBlockingOutbound(prof) ? "BlockOutbound" : "AllowOutbound"));
            }
            sb.AppendLine("Outbound guard: " + (IsQuarantined ? "ON (ask/deny per program)" : "off"));
            sb.AppendLine("Events seen: " + eventCount + "   Bans: " + banStore.Active.Count);
            // Seconds since the last log event; under 2 reads as "just now", otherwise whole
            // seconds, e.g. 37.8 gives "37s ago".
            double age = (DateTime.UtcNow - firewallLog.LastEventUtc).TotalSeconds;
            sb.AppendLine("Log feed: last event " + (age < 2 ? "just now" : ((int)age) + "s ago") + (firewallLog.IsRemote ? " (from the protection service)" : ""));
            // Socket counts are best effort: a failure leaves the line out, and states other than
            // LISTEN and ESTABLISHED are counted in neither total.
            try {
                var conns = Connections.List(); int listening = 0, established = 0;
                foreach (Conn c in conns) { if (c.State == "LISTEN") listening++; else if (c.State == "ESTABLISHED") established++; }
                sb.AppendLine("Listening ports: " + listening + "   Established: " + established);
            } catch { }
            return sb.ToString();
        }

        
        /// <summary>
        /// Walks a copy of the recent log from newest back, keeping lines that contain filter and
        /// ipFilter (case-insensitive, empty means no filter), then reverses so output reads oldest
        /// first. Both strings must be non-null, since their Length is read.
        /// </summary>
        string FilterLog(int lines, string filter, string ipFilter) {
            List<string> snapshot;
            // Copying under the lock means the scan neither holds the lock nor sees the list
            // change while another thread adds lines.
            lock (_recentLock) snapshot = new List<string>(_recentLog);
            List<string> matched = new List<string>();
            // The requested count is clamped to 1..1000: 0 or a negative number yields one line,
            // 5000 yields 1000.
            for (int at = snapshot.Count - 1; at >= 0 && matched.Count < Math.Max(1, Math.Min(lines, 1000)); at--) {
                string line = snapshot[at];
                if (filter.Length > 0 && line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (ipFilter.Length > 0 && line.IndexOf(" " + ipFilter, StringComparison.OrdinalIgnoreCase) < 0
                    && line.IndexOf(ipFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                matched.Add(line);
            }
            matched.Reverse();
            return matched.Count == 0 ? "(no matching log lines)" : string.Join("\n", matched.ToArray());
        }

        /// <summary>
        /// Formats every loaded rule into one line and keeps those whose whole line contains match,
        /// so match can hit the name, ports, program, profiles or action. Stops once max matches
        /// (at least 1) are written and adds a hint to refine the match.
        /// </summary>
        string FormatRules(string match, int max) {
            // Reading the field once into a local keeps the loop on one list even if the field is
            // replaced meanwhile.
            List<FwRule> all = _allRules;
            if (all == null || all.Count == 0) return "(rules not loaded yet - open the Rules view once)";
            StringBuilder sb = new StringBuilder(); int count = 0;
            var hours = HoursOfUseService.GetRules();
            foreach (FwRule r in all) {
                // The schedule lookup is skipped when no hours-of-use rules exist; a null result
                // leaves the hours part out of the line.
                string hr = hours.Count == 0 ? null : HoursOfUseService.FindScheduleText(r, hours);
                string line = "#" + r.Num + " " + r.Action + " " + r.Dir + " \"" + r.Name + "\" " + (r.Protocol ?? "") +
                              " L:" + (r.LocalPort ?? "") + " R:" + (r.RemotePort ?? "") + " remoteip=" + (r.RemoteIp ?? "Any") +
                              " prog=" + (string.IsNullOrEmpty(r.Program) ? "-" : r.Program) + " [" + r.Profiles + "] en=" + r.Enabled + (string.IsNullOrEmpty(r.User) ? "" : " user=" + r.User) +
                              (hr != null ? " hours=\"" + hr + "\" (local time; switched on/off by Quametix - see rule_hours)" : "");
                if (match.Length > 0 && line.IndexOf(match, StringComparison.OrdinalIgnoreCase) < 0) continue;
                sb.AppendLine(line); count++;
                if (count >= Math.Max(1, max)) { sb.AppendLine("... (more; refine 'match')"); break; }
            }
            return count == 0 ? "(no matching rules)" : sb.ToString();
        }
        string DescribeBans() {
            List<BanRecord> bans = banStore.Active;
            if (bans.Count == 0) return "(no bans)";
            StringBuilder sb = new StringBuilder();
            // Each active ban gives one line; a ban whose Expires has no value prints "never".
            foreach (BanRecord b in bans) sb.AppendLine(b.Ip + "  banned " + b.Banned.ToString("yyyy-MM-dd HH:mm") + "  length " + BanStatusText(b) + "  expires " + (b.Expires.HasValue ? b.Expires.Value.ToString("yyyy-MM-dd HH:mm") : "never") + "  attempts since ban " + b.Attempts + "  (" + BanReasonText(b) + ")");
            // The explanatory note is added once, only if at least one ban is under attack.
            if (bans.Any(b => IsUnderAttack(b))) sb.AppendLine("'(Under Attack)' after the length = Under Attack mode made this ban last at least 1 month (normal length: " + ProtectionSettings.DescribeHours(ProtectionSettings.AutoBanHours) + ").");
            return sb.ToString();
        }

        /// <summary>
        /// With listening true, lists LISTEN sockets with port, process and path; with false, lists
        /// every other state with the remote end and its cached host name. Output stops at 400
        /// lines with "...".
        /// </summary>
        string DescribeConnections(bool listening) {
            List<Conn> conns;
            try { conns = Connections.List(); } catch (Exception ex) { return "error: " + ex.Message; }
            StringBuilder sb = new StringBuilder(); int count = 0;
            foreach (Conn c in conns) {
                bool isListen = c.State == "LISTEN";
                if (listening != isListen) continue;
                if (listening) {
                    sb.AppendLine(c.Proto + " " + c.LocalPort + "  " + c.Process + "  " + c.Path);
                } else {
                    // The remote text goes through ToSafeDisplayText before the host lookup.
                    sb.AppendLine(c.Proto + " " + c.State + "  " + c.Remote + "  host=" + DnsCache.Host(ToSafeDisplayText(c.Remote)) + "  " + c.Process);
                }
                if (++count >= 400) { sb.AppendLine("..."); break; }
            }
            return count == 0 ? "(none)" : sb.ToString();
        }

        /// <summary>
        /// Copies PendingLines under the same lock as the log, then reverses the copy so the
        /// last-added entry comes first.
        /// </summary>
        string RecentPortScans() {
            List<string> entries;
            lock (_recentLock) {
                if (PendingLines.Count == 0) return "(no port scans detected)";
                entries = new List<string>(PendingLines);
            }
            entries.Reverse();
            return string.Join("\n", entries.ToArray());
        }

        /// <summary>
        /// Lists, in order: the app's own exe, the guard's entries, programs let out by the user's
        /// own rules, a count of built-in rules, and notes on rules that let every program out.
        /// </summary>
        string DescribeAllowedPrograms() {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Allow - anywhere, always - Quametix itself (rule \"Quametix (program)\", by path, made by setup and re-made by the service at every start):  " + OutboundGuard.OwnExe);
            foreach (string[] e in outboundGuard.Entries) sb.AppendLine(e[0] + " - " + e[1] + ":  " + e[2]);
            // If the rules cannot be read, an empty list is used so the guard's own entries still
            // appear.
            List<FwRule> rules; try { rules = FirewallRules.List(); } catch { rules = new List<FwRule>(); }
            int builtIn;
            // Built-in rules are counted into builtIn rather than returned, which is why they get
            // only a count line below.
            var ruleEntries = OutboundGuard.RuleEntries(rules, false, out builtIn);
            if (ruleEntries.Count > 0) sb.AppendLine("Allowed out by the user's own Windows rules (not by Quametix; Outbound > allowed programs shows them in blue, Change... edits / Remove deletes that rule):");
            foreach (var kv in ruleEntries) sb.AppendLine(kv.Value[0] + " - " + kv.Value[1] + ":  " + kv.Value[2]);
            if (builtIn > 0) sb.AppendLine("(+ " + builtIn + " of Windows' own built-in rules allow Windows components / Store apps out - not listed; Outbound > allowed programs > 'Show Windows' own rules' shows them)");
            foreach (string note in OutboundGuard.AllProgramsNotes(rules)) sb.AppendLine("NOTE: " + note + " - every program gets out through it, whatever the decisions say.");
            return sb.ToString();
        }

        // Which pane the current page shows.
        string ViewTag() {
            // Pages not listed fall back to the simple or tree pane, depending on simpleView.
            switch (currentPage) {
                case "Overview":     return "simple";
                case "Check":        return "scan";
                case "Programs": case "UaBlocked": return "outbound";
                case "Watched":      return "watched";
                case "FwChanges":    return "tamper";
                case "Bans":         return "bans";
                case "Logins":       return "logins";
                case "Scans":        return "scans";
                case "Rules":        return "rules";
                case "Ports":        return "ports";
                case "Vpn":          return "vpn";
                case "Web":          return "web";
                case "Incidents":    return "incidents";
                case "Reports":      return "reports";
                case "Log":          return "log";
                default:             return simpleView ? "simple" : "tree";
            }
        }

        void OpenHelp() {
            try {
                // The manual is looked for next to the executable; shell-executing it opens it in
                // whatever handles .html files.
                string manual = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "help.html");
                if (File.Exists(manual)) {
                    ProcessStartInfo hi = new ProcessStartInfo(manual); hi.UseShellExecute = true; Process.Start(hi); return;
                }
            } catch { }
            ShowQuickReference();   // fallback only: the manual is missing or could not be opened
        }

        // The build number of the version (1.0.BUILD.rev) is the number of days after 1 January 2000.
        public static string AppVersion {
            get { Version v = typeof(MainForm).Assembly.GetName().Version; return v.Major + "." + v.Minor; }
        }
        /// <summary>
        /// Adds the build number as a count of days to the base date, so build 10 shows the date
        /// ten days after it, followed by the revision.
        /// </summary>
        static string BuildInfo() {
            Version v = typeof(MainForm).Assembly.GetName().Version;
            DateTime d = new DateTime(2000, 1, 1).AddDays(v.Build);
            return "build " + v.Build + "." + v.Revision + " (" + d.ToString("yyyy-MM-dd") + ")";
        }

        static string GetCopyright() {
            object[] cr = typeof(MainForm).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false);
            return cr.Length > 0 ? ((System.Reflection.AssemblyCopyrightAttribute)cr[0]).Copyright : "";
        }

    }
}
