/*
 * Builds plain-text reports from the form's data: web servers and their logs, firewall changes,
 * FTP servers and failed FTP logins, and the overall protection settings. A helper runs a function
 * that returns a string on the form's UI thread. Each report reads current settings and detection
 * results from static classes such as ProtectionSettings, LicenseManager, WebServers and
 * FtpServers. The web and FTP reports also read the form's list-view rows (ItemsByKey,
 * FailureRows) for per-address history, then join everything into lines with a StringBuilder. The
 * firewall report takes changes from the in-process engine when there is one, otherwise it asks
 * the service over a pipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;
using Firewall;
using App;
using App.Controls;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs work directly when already on the UI thread; otherwise it marshals work through
        /// Invoke and waits for its result.
        /// </summary>
        private string CreateScanDialog(Func<string> work)
        {
            if (!this.InvokeRequired) return work();
            // Any exception from Invoke or from work itself is turned into a returned "error: ..."
            // string, so callers get text instead of an exception.
            try { return (string)this.Invoke(work); }
            catch (Exception ex) { return "error: " + ex.Message; }
        }

        /// <summary>
        /// Lists detected web servers and their access logs, then the protection settings, then up
        /// to max list rows with web errors; filter narrows each section and must not be null,
        /// because its Length is read.
        /// </summary>
        private string BuildWebReport(string filter, int max)
        {
            StringBuilder sb = new StringBuilder();
            // An empty filter keeps every server; otherwise a server is kept when its Title
            // contains the filter, ignoring case.
            var servers = WebServers.Detect().Where(S => filter.Length == 0 || S.Title.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // The message names the filter when one was given, so an empty result says which
            // server was not found.
            if (servers.Count == 0) sb.AppendLine(filter.Length > 0 ? "No " + filter + " web server found on this computer." : "No web server found on this computer (Quametix looks for IIS, Caddy, nginx, Apache).");
            foreach (WebServerInfo ws in servers)
            {
                // Produces "Title (service S, running)" when a service name is known and "Title
                // (running)" or "Title (NOT running)" otherwise.
                sb.AppendLine(ws.Title + (ws.Service.Length > 0 ? " (service " + ws.Service + ", " : " (") + (ws.Running ? "running" : "NOT running") + ")");
                if (ws.Logs.Count == 0) sb.AppendLine("  NO ACCESS LOG - Quametix cannot protect it: " + ws.Hint);
                // The number of log paths shown per server is capped by MainForm.DefaultScanPorts.
                foreach (string L in ws.Logs.Take(MainForm.DefaultScanPorts)) sb.AppendLine("  log: " + FormatLogPath(L));
            }
            // User-added web logs match the filter on either the key or the value; only the key is
            // printed below.
            var extraLogs = LoginGuard.WebLogList(ProtectionSettings.WebLogs).Where(KV => filter.Length == 0 || KV.Key.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || KV.Value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            foreach (KeyValuePair<string, string> KV in extraLogs.Take(MainForm.DefaultScanPorts)) sb.AppendLine("  extra log (added by the user): " + FormatLogPath(KV.Key));
            sb.AppendLine();
            // Without the "server" feature only the licence notice is printed; otherwise the ban
            // rules are spelled out from the current ProtectionSettings values.
            if (!LicenseManager.HasFeature("server")) sb.AppendLine("PROTECTION: web server and connection-flood protection are part of the Quametix Pro plan - Help > License - this license does not include them, so nothing is banned from web logs.");
            else sb.AppendLine("PROTECTION: " + (!ProtectionSettings.WebBan ? "OFF (Inbound > Web & flood protection)" : "ON - ban an internet address after " + ProtectionSettings.WebFailures + " errors (400/401/403/404) within " + ProtectionSettings.WebWindowMin + " min" + (ProtectionSettings.WebSignatures ? ", and at once for attack patterns (/.env, /.git, ../, ${jndi:, /etc/passwd ...) and web probes (a 404 for a file type / path this site has never served with success - .php on a site without PHP, /wp-admin, /cgi-bin/ ...; learned per site from its 2xx / 304 answers, judged only after 200 successful requests; a type served once is never a probe)" : "")) + ". Connection flood: " + (ProtectionSettings.RateBan ? "ban above " + ProtectionSettings.RateLimit + " TCP connections/min" : "off") + ". Never banned: LAN, whitelisted addresses and Cloudflare (the sender - a scanner or a visitor - is behind it; block scanners at Cloudflare).");
            // Unlike the server list, rows match only when column 0 equals the filter exactly
            // (ignoring case); an empty filter keeps all rows, newest timestamp first.
            var banned = ItemsByKey.Values.Where(L => filter.Length == 0 || string.Equals(L.SubItems[0].Text, filter, StringComparison.OrdinalIgnoreCase)).OrderByDescending(L => GetRowTimestamp(L)).ToList();
            // With no matching rows the report ends here, without the summary or row lines.
            if (banned.Count == 0) { sb.AppendLine("No web errors from any address since Quametix started."); return sb.ToString(); }
            // The total counts errors, not addresses: three rows with 2, 5 and 1 hits give 3
            // addresses and 8 errors.
            int total = banned.Sum(L => GetRowHits(L));
            sb.AppendLine("ADDRESSES WITH WEB ERRORS since Quametix started: " + banned.Count + " (" + total + " errors), auto-banned: " + banned.Count(L => IsAutoBanned2(L)) + ". Newest first:");
            // Only the first max rows are printed; empty columns 2, 3 and 7 are left out, and "
            // [LAN]" is added when column 1 is a private address.
            foreach (ListViewItem L in banned.Take(max)) sb.AppendLine("  " + L.SubItems[0].Text + "  " + L.SubItems[1].Text + (L.SubItems[2].Text.Length > 0 ? " " + L.SubItems[2].Text : "") + (L.SubItems[3].Text.Length > 0 ? ", " + L.SubItems[3].Text : "") + (NetworkInfo.IsPrivateAddress(L.SubItems[1].Text) ? " [LAN]" : "") + "  [" + L.SubItems[4].Text + "]  " + L.SubItems[5].Text + " errors, last: " + L.SubItems[6].Text + (L.SubItems[7].Text.Length > 0 ? "  -> " + L.SubItems[7].Text : ""));
            return sb.ToString();
        }
        /// <summary>
        /// Lists firewall changes made outside Quametix during the last hours hours, oldest first,
        /// after a header that describes the watch settings and the trusted programs.
        /// </summary>
        private string BuildFirewallReport(int hours)
        {
            // The cut-off is in UTC; hours = 24 keeps changes from the last day.
            DateTime since = DateTime.UtcNow.AddHours(-hours);
            List<FirewallChange> all = new List<FirewallChange>();
            ProtectionEngine eng = engine as ProtectionEngine;
            // With an in-process engine the change list comes straight from its Tamper tracker and
            // no pipe request is made.
            if (eng != null && eng.Tamper != null) all = eng.Tamper.Recent;
            else // remote engine: one try of 3 seconds only
            {
                all = new List<FirewallChange>();
                // The "logins" request passes the current time for usince and since and 0 for
                // fsince.
                var d = PipeClient.SendRequest("logins", new Dictionary<string, object> { { "usince", DateTime.UtcNow.Ticks }, { "since", DateTime.Now.Ticks }, { "fsince", 0 } }, 3000);
                // Only reply items that are dictionaries with a readable timestamp become changes;
                // "a" must be the string "True" to mark an alert, and "x" holds the text.
                if (d != null && d.TryGetValue("fw", out object fw) && fw is object[] fwa)
                    foreach (object o in fwa) if (o is Dictionary<string, object> f && PipeClient.ReadTimestamp(f) > DateTime.MinValue) all.Add(new FirewallChange { Utc = PipeClient.ReadTimestamp(f), Alert = PipeClient.GetString(f, "a") == "True", Text = PipeClient.GetString(f, "x") });
                // Only when the service gives no reply is the form's own firewallChanges list
                // copied, under its lock; a reply without "fw" leaves the list empty.
                if (d == null) lock (firewallChanges) { all = firewallChanges.ToList(); }
            }
            // Changes older than the cut-off are dropped, and the rest are sorted ascending so the
            // newest come last.
            all = all.Where(X => X.Time >= since).OrderBy(X => X.Time).ToList();
            string head = "Firewall change watch: " + (FirewallWatcher.On ? "ON (checks every 15 s)" : "OFF (Security > Firewall changes > Watch for firewall changes made outside Quametix)") + "; automatic undo (firewall back on, inbound blocked again): " + (FirewallWatcher.AutoRestore ? "ON" : "off") + ". Changes Quametix made itself are not listed.\nTrusted programs (their rule changes are recorded, marked '(trusted program)', but raise no alert / incident): " + (TrustedPrograms.Programs.Count > 0 ? string.Join("; ", TrustedPrograms.Programs.ToArray()) : "none") + " - set on the Firewall changes page (Security > Firewall changes > Firewall changes...).";
            // An empty result still returns the header, so the watch and trusted-program settings
            // are always reported.
            if (all.Count == 0) return head + "\nNo firewall changes outside Quametix in the last " + hours + " h (since the protection service started, at most).";
            // Changes flagged Alert are counted as serious in the heading.
            StringBuilder sb = new StringBuilder(head + "\n" + all.Count + " change(s) in the last " + hours + " h, " + all.Count(X => X.Alert) + " serious:\n");
            // Only the newest changes are printed, up to MainForm.DefaultScanGapSec of them, still
            // oldest first: with 30 changes and a limit of 10, the first 20 are skipped.
            foreach (FirewallChange X in all.Skip(Math.Max(0, all.Count - MainForm.DefaultScanGapSec))) sb.AppendLine("  " + X.Time.ToString("MM-dd HH:mm:ss") + (X.Alert ? "  [SERIOUS] " : "  ") + X.Text);
            return sb.ToString();
        }

        /// <summary>
        /// Reports detected FTP servers and the failed-login rows tied to FTP, newest first.
        /// </summary>
        private string BuildFtpReport()
        {
            var fs = FtpServers.Detect();
            // When no FTP server is detected, only this notice is returned and the failure rows
            // are not read.
            if (fs.Count == 0) return "No FTP server found on this computer (Quametix looks for IIS FTP and FileZilla Server). An internet address touching port 21 is banned as a trap-port hit when trap ports are on.";
            // BuildFtpServerStatus is called with an empty string to produce the server status
            // block that heads the report.
            StringBuilder sb = new StringBuilder(BuildFtpServerStatus("") + "\n");
            // IsFtpRow picks the FTP rows out of all failure rows, and GetRowTime orders them
            // newest first.
            var rows = FailureRows.Values.Where(L => IsFtpRow(L)).OrderByDescending(L => GetRowTime(L)).ToList();
            if (rows.Count == 0) sb.AppendLine("No failed FTP logins since Quametix started.");
            else
            {
                sb.AppendLine("FAILED FTP LOGINS (newest first, " + rows.Count + " sources):");
                // At most 40 sources are printed; an empty user column shows "-", and column 6 is
                // printed as a count followed by "x".
                foreach (ListViewItem L in rows.Take(40)) sb.AppendLine("  " + L.SubItems[0].Text + "  " + L.SubItems[1].Text + (L.SubItems[2].Text.Length > 0 ? " " + L.SubItems[2].Text : "") + (L.SubItems[3].Text.Length > 0 ? ", " + L.SubItems[3].Text : "") + "  [" + L.SubItems[4].Text + "]  user " + (L.SubItems[5].Text.Length > 0 ? L.SubItems[5].Text : "-") + ", " + L.SubItems[6].Text + "x" + (L.SubItems[7].Text.Length > 0 ? "  -> " + L.SubItems[7].Text : ""));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Summarises every protection area in one text, one line per area, from licence and scan
        /// rules to the whitelist.
        /// </summary>
        private string BuildStatusReport()
        {
            StringBuilder sb = new StringBuilder();  // protection status report
            sb.AppendLine("LICENSE: " + LicenseManager.StateText + ". Plan modules: core (firewall, log, outbound control, port scans, RDP / Windows failed logins)" + (LicenseManager.HasFeature("server") ? " + server (failed logins of VPN / SQL / mail / SSH / VNC, web server + flood protection, VPN users, alerts, AI access)" : " - NOT included: server services, web, flood, VPN users, alerts (part of the Quametix Pro plan - Help > License)") + (LicenseManager.HasFeature("ai") ? " + AI" : "") + ". Without a valid license Quametix stops banning automatically (existing bans and rules stay).");
            sb.AppendLine("PORT-SCAN DETECTION: " + (ProtectionSettings.AutoBanScans ? "auto-ban ON" : "auto-ban OFF") + " - a scan = one address probing " + ProtectionSettings.ScanPorts + "+ different ports (gap at most " + ProtectionSettings.ScanGapSec + " s).");
            sb.AppendLine("TRAP PORTS: " + (ProtectionSettings.TrapBan ? "ON - an internet address touching " + ProtectionSettings.TrapPorts + " is banned at once" : "off"));
            sb.AppendLine("REPEATED KNOCKING: " + (!ProtectionSettings.KnockBan ? "off" : "ON - an internet address with " + ProtectionSettings.KnockAttempts + " blocked attempts within " + ProtectionSettings.KnockWindowMin + " min" + (ProtectionSettings.KnockDayAttempts > 0 ? ", or a slow bot with " + ProtectionSettings.KnockDayAttempts + " blocked attempts within 24 h" : "") + " (any port, also always the same one; a resent SYN counts once) is banned like a port scanner") + " (default on every computer: 20 in 60 min and 50 in 24 h; only blocked unsolicited inbound packets count, never late replies to this computer's own connections; never: LAN, own, whitelisted, phone / VPN addresses, Cloudflare; reason text 'Repeated knocking: N blocked attempts in M min (ports ...)' or '... in 24 h (ports ...)').");
            sb.AppendLine("FAILED LOGINS: " + (ProtectionSettings.LoginBan ? "ban after " + ProtectionSettings.LoginFailures + " failures in " + ProtectionSettings.LoginWindowHours + " h" : "auto-ban OFF") + (ProtectionSettings.LoginIpsec ? "; failed VPN (IPsec) negotiations count too" : ""));
            sb.AppendLine("WEB: " + (!ProtectionSettings.WebBan ? "off" : "ban after " + ProtectionSettings.WebFailures + " errors in " + ProtectionSettings.WebWindowMin + " min" + (ProtectionSettings.WebSignatures ? " + attack patterns and web probes at once (a 404 for a type the site never served: .php, .asp/.aspx, .jsp/.do/.action, /wp-*, /cgi-bin/, /vendor/, /actuator, /solr, /Telerik.Web.UI, phpunit - learned per site, judged after 200 successful requests; reason 'Web probe: <path> (this site never serves .php)')" : "")) + "; FLOOD: " + (ProtectionSettings.RateBan ? "ban above " + ProtectionSettings.RateLimit + " connections/min" : "off"));
            sb.AppendLine("FTP: " + (FtpServers.Detect().Count > 0 ? string.Join(", ", FtpServers.Detect().Select(S => S.Title).ToArray()) + " - failed FTP logins count like other failed logins (see ftp_server)" : "no FTP server found"));
            sb.AppendLine("UNDER ATTACK MODE: " + (UnderAttackMode.Active ? "ON " + UnderAttackMode.UntilText + " since " + UnderAttackMode.Since.ToString("yyyy-MM-dd HH:mm") + (UnderAttackMode.Why.Length > 0 ? " (" + UnderAttackMode.Why + ")" : "") + " - admin ports " + UnderAttackMode.Ports + " closed to the internet, admin logins (RDP, SSH, SQL ...) banned at the first failure, mail / VPN logins at half the limit, port scan at 3 ports, 5 web errors, bans >= 1 month" + (UnderAttackMode.BlockTools ? ", PowerShell / download tools blocked to the internet" : "") + ". The limits above are the NORMAL ones; these stricter ones apply now" : "off") + "; automatic start on a password attack (Pro): " + (LicenseManager.HasFeature("server") && UnderAttackMode.AutoOn ? "on (20+ addresses failing logins in 10 min, or one user from 10+ addresses, or the firewall switched off)" : LicenseManager.HasFeature("server") ? "off" : "not in this plan (Pro)") + "; automatic start on a connection flood / attacker wave (unusual traffic, every plan, after the 7-day learning): " + (TrafficSettings.Current.InboundFloodEnabled ? "on" : "off") + "; duration of automatic starts (both triggers, setting UnderAttackAutoHours): " + UnderAttackMode.AutoHours + " h" + (LicenseManager.HasFeature("server") ? " (1 / 4 / 8 / 24 h, default 4)" : " (fixed in Essentials)") + "; block PowerShell / download tools on every start: " + (UnderAttackMode.BlockTools ? "yes" : "no") + ".");
            // The attack-activity line is added only once Under Attack mode has started at least
            // once.
            if (UnderAttackEverStarted)
            {
                ActivityReport ar = null;
                // A failing activity lookup leaves ar null, so that line is skipped and the report
                // still completes.
                try { ar = BuildStatusReport(engine); } catch { }
                // The wording depends on IsRunning: "since it started" during a run, "during its
                // last run, from" after one.
                if (ar != null) sb.AppendLine("UNDER ATTACK ACTIVITY (" + (ar.IsRunning ? "since it started " : "during its last run, from ") + ar.LastScanAt.ToString("yyyy-MM-dd HH:mm") + "): " + (ar.Quiet ? "quiet - no attacks, bans or blocked attempts" : BuildAttackSummary(ar)) + "." + (ar.Status.Length > 0 ? " " + ar.Status : "") + " Every entry: under_attack_activity.");
            }
            try
            {
                // Loading traffic status or quarantine entries may throw; the catch below then
                // drops only this line. qn counts only the quarantine entries that IsEntryActive
                // accepts.
                TrafficStatus ag = TrafficStatus.Load(); DetectionSettings gs = TrafficSettings.Current; int qn = QuarantineList.LoadEntries().Count(E => IsEntryActive(E));
                // A null status is reported as "no data yet"; otherwise learning progress or
                // "learned" is shown.
                sb.AppendLine("AUTOMATIC PROTECTION (unusual traffic, every plan" + (TrafficSettings.Adjustable ? ", thresholds adjustable (Pro)" : ", default thresholds - adjustable in Pro") + "): inbound " + (gs.InboundFloodEnabled ? "on" : "off") + ", outbound " + (gs.AttackerWaveEnabled ? "on" : "off") + ", listening ports " + (gs.FanOutEnabled ? "on" : "off") + "; " + (ag == null ? "no data yet" : ag.Learning ? "learning, " + ag.DaysLeftText + " left" : "learned") + "; quarantined programs: " + qn + "; outbound lockdown: " + (OutboundLockdown.Active ? "ON " + OutboundLockdown.UntilText : "off") + " - see traffic_anomalies.");
            }
            catch { }
            sb.AppendLine("FIREWALL CHANGE WATCH: " + (FirewallWatcher.On ? "ON - changes made outside Quametix are reported (see firewall_changes)" : "off") + (FirewallWatcher.On && FirewallWatcher.AutoRestore ? "; the firewall is switched back on / inbound blocked again automatically" : ""));
            // Outbound entries that HasUntilSuffix accepts are counted as temporary allows.
            int outboundAllows = outboundGuard.Entries.Count(E => HasUntilSuffix(E));
            sb.AppendLine("OUTBOUND: temporary allows (end by themselves, then Quametix asks again): " + outboundAllows + " - see outbound_decisions");
            sb.AppendLine("BAN LENGTH: " + ProtectionSettings.DescribeHours(ProtectionSettings.AutoBanHours) + " (automatic bans). Bans block the address in both directions.");
            var w = ScanExceptionList.Entries;
            // At most 50 whitelist entries are listed, with " ..." added when there are more.
            sb.AppendLine("NEVER BANNED: LAN / private addresses and the whitelist; for web and flood protection also Cloudflare's addresses (the real visitor is behind them). Whitelist (" + w.Count + "): " + (w.Count == 0 ? "(empty)" : string.Join(", ", w.Take(50).ToArray()) + (w.Count > 50 ? " ..." : "")));
            return sb.ToString();
        }

    }
}
