using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFileAttributes(string path);

        // ---------------- rights ----------------

        /// <summary>
        /// True when this process runs with administrator rights (elevated). Without them Quametix
        /// is a read-only viewer.
        /// </summary>
        internal static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// Guard of every change: in viewer mode (no administrator rights) the user is told that
        /// the change needs an administrator and true is returned, so the caller stops.
        /// </summary>
        internal bool BlockIfViewerMode()
        {
            if (isAdministrator) return false;
            MessageDialogs.Show(this, "Viewer mode: Quametix runs without administrator rights, so it cannot change anything.\n\nClose Quametix and start it as administrator (right-click > Run as administrator) to make this change.",
                "Viewer mode", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        // ---------------- crash handlers ----------------

        /// <summary>
        /// An error caught by the window's crash handlers (MainForm.43) and the exit tracking: it
        /// goes to the problem reporter, which asks / sends / keeps a note as the user chose.
        /// Never throws.
        /// </summary>
        private static void LogCrash(string where, Exception error)
        {
            try
            {
                ProblemReporter.ReportProblem("window " + where, "Quametix error (" + where + ")",
                    "An error was caught in the Quametix window (" + where + ") on " + Environment.OSVersion + ".", error);
            }
            catch { }
        }

        // ---------------- navigation from notifications ----------------

        /// <summary>
        /// Opens the window at the section a notification or the tray icon points to.
        /// </summary>
        internal void HandleTab(string section)
        {
            ThemeName = null;
            RevealWindow(null);
            switch (section)
            {
                case "overview":
                case "summary":
                    ShowOverview();
                    break;
                case "check":
                    StartCheck2(false);
                    break;
                case "watched":
                    ActivateWatchedPage();
                    break;
                case "lockdown":
                    OpenLockdownSection();
                    break;
                case "quarantine":
                    OpenQuarantineSection();
                    break;
                case "firewall":
                    OpenChanges();
                    break;
                case "programs":
                    ShowProgramsPage();
                    break;
                default:
                    SelectTreeNode(section);
                    break;
            }
        }

        // The click action of a notification: open the window at the section.
        internal Action CreateNavigateAction(string section)
        {
            GroupSelectionHandler handler = new GroupSelectionHandler();
            handler.mainForm = this;
            handler.groupName = section;
            return handler.SelectGroup;
        }

        // The click action of a notification about one row (an address, a phone, a port): open the
        // section and select the row that names it.
        internal Action CreateOpenAction(string section, string focus)
        {
            FocusSelectionHandler handler = new FocusSelectionHandler();
            handler.mainForm = this;
            handler.groupName = section;
            handler.focusTarget = focus;
            return handler.SelectAndFocus;
        }

        // Selects the first visible list row naming the text, after the page has been built;
        // retries a few times while the page is still loading.
        internal void ShowNoticeSafely(string text, int retries)
        {
            if (string.IsNullOrEmpty(text)) return;
            NoticeInvoker invoker = new NoticeInvoker();
            invoker.mainForm = this;
            invoker.searchText = text;
            invoker.retryCount = retries;
            try { BeginInvoke(new Action(invoker.HighlightMatch)); }
            catch { }
        }

        // Every control below the root, depth first.
        internal static IEnumerable<Control> EnumerateControls(Control root)
        {
            ControlEnumerator enumerator = new ControlEnumerator(-2);
            enumerator.Origin = root;
            return enumerator;
        }

        // ---------------- notifications ----------------

        // The notification kinds of Notification settings.
        static string GetNotifyDescription(string key)
        {
            switch (key)
            {
                case "underattack": return "Under Attack mode starts or ends";
                case "service": return "the protection service stops or is not running";
                case "quarantine": return "a program is quarantined, or the outbound lockdown starts";
                case "clickfix": return "a pasted command is stopped (fake \"fix it\" / CAPTCHA pages)";
                case "phishing": return "a phishing site is blocked";
                case "lanscan": return "a computer in your own network scans this one";
                case "lanlogin": return "failed logins come from your own network";
                case "fwchange": return "the firewall is changed by another program";
                case "incident": return "a new incident is recorded";
                case "wave": return "many addresses attack at once (attacker wave)";
                case "traffic": return "unusual traffic is found";
                case "watch": return "someone connects to a watched port, or a phone unlocks a port";
                case "ban": return "an address is banned";
                case "check": return "an accepted risk is due for review";
                case "license": return "the license needs attention";
                default: return key;
            }
        }

        // A kind is on unless switched off in Notification settings; the kinds TrayAlerts always
        // shows are always on.
        static bool IsNotifyEnabled(string key)
        {
            return TrayAlerts.IsKnownKind(key) || ReadRegistryInt("Notify_" + key, 1) != 0;
        }

        // "HH:mm" as minutes after midnight; the fallback for missing or bad text.
        static int ParseQuietTime(string text, int fallback)
        {
            DateTime t;
            if (DateTime.TryParseExact((text ?? "").Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
                return t.Hour * 60 + t.Minute;
            return fallback;
        }

        // True inside the quiet hours of Notification settings; the hours may span midnight
        // (22:00 - 07:00).
        static bool IsQuietHours()
        {
            if (ReadRegistryInt("NotifyQuiet", 0) == 0) return false;
            int from = ParseQuietTime(ReadRegistryString("NotifyQuietFrom", "22:00"), 1320);
            int to = ParseQuietTime(ReadRegistryString("NotifyQuietTo", "07:00"), 420);
            int now = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
            if (from == to) return false;
            return from < to ? now >= from && now < to : now >= from || now < to;
        }

        private void NotifyUnderAttack(bool active)
        {
            TrayAlerts.Notify("underattack", active ? "UNDER ATTACK mode " + UnderAttackMode.UntilText : "Under Attack mode ended",
                active ? (UnderAttackMode.Why.Length > 0 ? UnderAttackMode.Why + "\n" : "") + "Admin ports are closed to the internet. Click for details."
                       : "The admin ports are open again as before.",
                active ? ToolTipIcon.Error : ToolTipIcon.Info, CreateNavigateAction("attacks"));
        }

        private void NotifyIncident(Incident incident)
        {
            TrayAlerts.Notify("incident", "New incident " + incident.Id, incident.Title, ToolTipIcon.Warning, CreateOpenAction("incidents", incident.Id));
        }

        private void NotifyFirewallChange(FirewallChange change)
        {
            TrayAlerts.Notify("fwchange", change.Alert ? "Firewall changed outside Quametix" : "Firewall rule changed outside Quametix", change.Text,
                change.Alert ? ToolTipIcon.Error : ToolTipIcon.Warning, CreateNavigateAction("firewall"));
        }

        // The tray timer: notifications that come from files and the service are checked once a
        // minute.
        private void StartPollTimer()
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 60000;
            timer.Tick += OnDetailsClicked2;
            timer.Start();
            RunNotificationChecks();
        }

        private void RunNotificationChecks()
        {
            // Each check on its own, so one failing check does not stop the others.
            try { UpdateTrayAnimation(); } catch { }
            try { PollWatchAlerts(); } catch { }
            try { NotifyNewPhishing(); } catch { }
            try { CheckForUpdates(); } catch { }
            try { PromoteTrayIcon(); } catch { }
            try { ShowDailySummary(); } catch { }
        }

        // Once a day, at the time set in Notification settings.
        private void ShowDailySummary()
        {
            if (!TrayAlerts.Attached || ReadRegistryInt("NotifySummary", 0) == 0) return;
            string today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            int at = ParseQuietTime(ReadRegistryString("NotifySummaryAt", "18:00"), 1080);
            if (DateTime.Now.Hour * 60 + DateTime.Now.Minute < at || ReadRegistryString("NotifySummaryDay", "") == today) return;
            WriteRegistryString("NotifySummaryDay", today);
            DailySummaryBuilder builder = new DailySummaryBuilder();
            builder.Owner = this;
            builder.Since = DateTime.Today.ToUniversalTime();
            builder.Stats = new StatusSnapshot();
            builder.Bans = banStore.Active;
            lock (loginFailures) builder.Failures = loginFailures.Where(builder.IsFailureRecent).ToList();
            lock (firewallChanges) builder.Changes = firewallChanges.Where(builder.IsChangeRecent).ToList();
            builder.ShowSummary();
        }

        // The tray icon shows the state: red = Under Attack / lockdown, blue = something to
        // decide, plain = all fine. IconIndex -1 forces the icon to be set again.
        private void UpdateTrayAnimation()
        {
            if (trayIcon == null) return;
            int level = UnderAttackMode.Active || OutboundLockdown.Active ? 2 : EventQueue != null && EventQueue.Count > 0 ? 1 : 0;
            if (level == IconIndex) return;
            IconIndex = level;
            LoadIcons();
            trayIcon.Icon = level == 2 ? IconError : level == 1 ? IconWarn : IconOk;
            SetTrayIconLevel(level);
        }

        // ---------------- the log ----------------

        // Display only: an adapter's packets are hidden from the log (its addresses go into the
        // hidden set) or shown again.
        private void ShowAdapterInLog(TreeNode adapterNode, bool show)
        {
            adapterNode.Checked = show;
            lock (WhitelistedAddresses)
            {
                foreach (string ip in (adapterNode.Name ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (show) WhitelistedAddresses.Remove(ip);
                    else WhitelistedAddresses.Add(ip);
                }
            }
            adapterNode.ForeColor = show ? SystemColors.WindowText : Color.Gray;
        }

        // A web server log path as the reports show it: the path, and whether it exists.
        private static string FormatLogPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "(none)";
            bool found;
            try { found = System.IO.File.Exists(path) || System.IO.Directory.Exists(path); }
            catch { found = false; }
            return path + (found ? "" : " (NOT FOUND)");
        }

        // A rule applies to this computer now when it covers one of the active network profiles.
        private bool RuleAppliesHere(FwRule rule)
        {
            string profiles = rule.Profiles ?? "";
            if (profiles.Length == 0 || profiles.IndexOf("All", StringComparison.OrdinalIgnoreCase) >= 0 || profiles.IndexOf("Any", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            string current = DescribeCurrentProfile();
            return current.Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(p => profiles.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // ---------------- VPN ----------------

        // An enabled account not used for 90 days (or never), the same rule as the orange rows of
        // the VPN page.
        private bool IsStaleVpnAccount(VpnAllowed account)
        {
            if (account.Disabled) return false;
            DateTime? last = account.LastLogon;
            DateTime seen;
            if (LastSeenByAddress != null && account.User != null && LastSeenByAddress.TryGetValue(account.User, out seen) && (last == null || seen > last.Value)) last = seen;
            return last == null || (DateTime.Now - last.Value).TotalDays > 90;
        }

        private static string DescribeVpnAccount(VpnAllowed account)
        {
            return account.User + (string.IsNullOrEmpty(account.Name) ? "" : " (" + account.Name + ")")
                + " last logon " + (account.LastLogon == null ? "never" : account.LastLogon.Value.ToString("yyyy-MM-dd"));
        }

        // ---------------- the Quametix server ----------------

        /// <summary>
        /// One request to the Quametix server, e.g. "newsletter" with the stored newsletter
        /// address (the server sends the confirmation mail). False when it was not accepted.
        /// </summary>
        private bool PingServer(string cmd)
        {
            try
            {
                Dictionary<string, object> request = new Dictionary<string, object> { { "cmd", cmd } };
                if (cmd == "newsletter") request["email"] = ProtectionSettings.NewsletterEmail;
                Dictionary<string, object> answer = RelayClient.SendRequest(request, 30, LicenseManager.Key.Length == 0);
                return answer != null && LicenseClient.ErrorMessage(answer) == null;
            }
            catch { return false; }
        }

        // The window's share of the licence check: while the protection service does not run, the
        // window asks the licence server itself (at most every 6 hours).
        private void CheckLicenseStatus()
        {
            if (IsDesignMode) return;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { LicenseManager.MonitorLicense(null); });
        }

        // ---------------- dialogs ----------------

        internal void ShowIncidentDialog(Incident incident)
        {
            using (Form f = BuildIncidentForm(this, incident, false)) f.ShowDialog(this);
            RefreshIncidentList();
        }

        // "Ask AI" on a program Quametix stopped or found unusual.
        private void InspectUnusualProgram(ProgramState row)
        {
            if (row == null) return;
            OpenAskAi("Quametix stopped or flagged this program on my computer. Is it a false alarm or malware, and should I release it or keep it blocked?",
                "Program: " + row.Label + "\nQuametix: " + row.State + (row.Detail.Length > 0 ? " - " + DescribeReason(row.Detail) : "")
                + (row.Script.Length > 0 ? "\nScript: " + row.Script : "") + "\n\n" + DescribeProgram(row.Label), null);
        }
            // ---------------- AI assistant (MCP) reports ----------------

        // privacy_status: the tracking / telemetry groups, their rules and the addresses left open.
        private string BuildPrivacyReport()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            Dictionary<string, Dictionary<string, string>> skipped = TelemetryBlocker.ReadSkipped();
            foreach (var group in TelemetryEndpoints.Groups)
            {
                string ruleName = TelemetryBlocker.GroupRuleName(group);
                if (!TelemetryBlocker.IsGroupOn(group)) { sb.AppendLine(group.Title + ": OFF"); continue; }
                FwRule rule = FirewallHelper.FindRule(ruleName);
                int blocked = rule == null ? 0 : (rule.RemoteIp ?? "").Split(',').Count(x => x.Trim().Length > 0);
                sb.AppendLine(group.Title + ": ON - " + (rule == null ? "its rule '" + ruleName + "' is MISSING" : "rule '" + ruleName + "', " + blocked + " address(es) blocked"));
                Dictionary<string, string> open;
                if (skipped.TryGetValue(ruleName, out open) && open.Count > 0)
                    sb.AppendLine("  not blocked (shared with something essential): " + string.Join("; ", open.Take(20).Select(x => x.Key + " - " + x.Value).ToArray()));
            }
            string note = TelemetryBlocker.ServerNote(IsServerOperatingSystem());
            if (note != null) sb.AppendLine(note);
            sb.AppendLine("Essentials are never blocked: Windows Update, Store, activation, Defender / SmartScreen, Microsoft sign-in, certificate checks, time, connectivity test, Office sign-in, Quametix, public DNS.");
            return sb.ToString();
        }

        // quametix_sent: what Quametix itself sent, per purpose.
        private static string BuildSentReport(int days)
        {
            days = Math.Max(1, Math.Min(30, days));
            List<SentLog.SentEntry> list = SentLog.ReadEntries(days);
            if (list.Count == 0) return "Quametix sent nothing in the last " + days + " day(s).";
            System.Text.StringBuilder sb = new System.Text.StringBuilder("What Quametix sent in the last " + days + " day(s) (window + protection service):\n");
            foreach (IGrouping<string, SentLog.SentEntry> kind in list.GroupBy(e => e.Kind).OrderByDescending(g => g.Sum(e => e.Count)))
            {
                SentLog.SentEntry last = kind.OrderBy(e => e.Time).Last();
                sb.AppendLine(kind.Key + ": " + kind.Sum(e => e.Count) + " call(s) to " + string.Join(", ", kind.Select(e => e.Host).Distinct().ToArray())
                    + ", last " + last.Time.ToString("yyyy-MM-dd HH:mm") + " UTC - " + last.Detail + (last.Answered ? "" : " (no answer)"));
            }
            return sb.ToString();
        }

        // cloudflare_status: the token (never the token itself), the last sync and the origin lock.
        private static string BuildCloudflareReport()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("API token: " + (CloudflareSync.HasToken ? "set" : "not set") + "; protection " + (CloudflareSync.On ? "ON" : "off") + ".");
            sb.AppendLine(CloudflareSync.GetStatusLine());
            foreach (string line in CloudflareSync.GetWarnings()) sb.AppendLine("  " + line);
            List<string> sites = CloudflareSync.GetErrors();
            if (sites.Count > 0) sb.AppendLine("IIS sites:");
            foreach (string line in sites) sb.AppendLine("  " + line);
            List<string> lockRules = CloudflareSync.FindOriginLockRules();
            sb.AppendLine("Origin lock: " + (lockRules.Count > 0 ? "ON - " + string.Join(", ", lockRules.ToArray()) : "off"));
            return sb.ToString();
        }

        // security_report: the report of the history store for the last N days.
        private static string BuildHistoryReport(int days)
        {
            days = Math.Max(1, Math.Min(3650, days));
            SecurityReport report = new SecurityReport(DateTime.Today.AddDays(1 - days), DateTime.Today);
            return report.BuildTextReport(report.BuildReportData(true));
        }

        // event_log_load: the Security log load over the last 2 minutes and what causes it.
        private static string BuildEventLogLoadReport()
        {
            AuditRules.AuditSnapshot snapshot = AuditRules.GetSnapshot();
            if (!snapshot.ReadSucceeded) return "Not measured: " + (snapshot.ErrorMessage.Length > 0 ? snapshot.ErrorMessage : "the Security log could not be read");
            CultureInfo culture = CultureInfo.InvariantCulture;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Security log: " + (snapshot.WindowNoiseRate + snapshot.OwnFirewallRate).ToString("0.#", culture) + " entries/s (Quametix's own firewall entries "
                + snapshot.OwnFirewallRate.ToString("0.#", culture) + "/s)" + (snapshot.EventLogCpuPercent.HasValue ? ", Event Log service " + snapshot.EventLogCpuPercent.Value.ToString("0", culture) + " % of a core" : "")
                + ", newest entry " + AuditRules.FormatDuration(snapshot.LogDelaySeconds) + " old.");
            foreach (AuditRules.Finding finding in AuditRules.BuildFindings(snapshot, AuditRules.ReadPolicyState(), Environment.MachineName))
            {
                sb.AppendLine(finding.Title);
                sb.AppendLine("  " + finding.Details);
                if (!string.IsNullOrEmpty(finding.FixInstructions)) sb.AppendLine("  What to do: " + finding.FixInstructions);
                if (!string.IsNullOrEmpty(finding.AdministratorText)) sb.AppendLine("  Text for the administrator: " + finding.AdministratorText);
            }
            sb.AppendLine("This is not a security finding; Quametix changes nothing here.");
            return sb.ToString();
        }

        // The MCP prompts: what the assistant is asked to do.
        private static string BuildSecurityReviewPrompt()
        {
            return "Do a full security review of this computer with the Quametix tools: start with firewall_status and security_scan, then look at recent_port_scans, recent_failed_logins, list_bans, inbound_probe_summary and firewall_changes. "
                + "Explain in plain language what you found, rank the recommendations by priority (most important first) and tell me for each where I fix it in Quametix.";
        }

        private static string BuildBlockedPrompt(string target)
        {
            return "Explain why " + (string.IsNullOrEmpty(target) ? "this program or address" : target) + " is blocked on this computer: use recent_log (contains=" + target + " action=blocked), list_rules and outbound_decisions. "
                + "Tell me which rule or decision blocks it and how to allow it safely in Quametix - only as much as needed.";
        }

        private static string BuildConnectionReviewPrompt()
        {
            return "Which programs on this computer talk to which internet hosts? Use list_connections, outbound_decisions and recent_log action=allowed. "
                + "Point out anything unusual (unknown programs, unexpected countries or owners, many connections) and explain in plain words whether I need to do something.";
        }
    }
}
