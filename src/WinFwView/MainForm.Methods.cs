/*
 * Holds the main window's working helpers: the administrator check and the viewer-mode guard for
 * changes, crash reporting, navigation from notifications, and the notification rules (enabled
 * kinds, quiet hours, daily summary, tray icon level). It also runs a read-only security check
 * that returns ranked findings with optional one-click fix actions, builds text reports and
 * prompts for the AI assistant, shows the outbound connection prompt, and shows the Cloudflare and
 * network-list settings dialogs. Settings are read from registry values and ProtectionSettings,
 * and the settings dialogs call BlockIfViewerMode before they write anything. Each dialog is built
 * in code and shown modally, then disposed in a finally block, while small state objects hold the
 * controls and data its event handlers need.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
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
        /// <summary>
        /// Win32 GetFileAttributes with a wide-character path; a return of 0xFFFFFFFF
        /// (INVALID_FILE_ATTRIBUTES) means the call failed, and SetLastError lets
        /// Marshal.GetLastWin32Error tell why.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFileAttributes(string path);

        // ---------------- rights ----------------

        /// <summary>
        /// True when this process runs with administrator rights (elevated). Without them Quametix
        /// is a read-only viewer.
        /// </summary>
        internal static bool IsAdministrator()
        {
            // Any failure of the identity lookup, such as a security exception, yields false, so
            // the caller gets the viewer-mode answer instead of an exception.
            try
            {
                // WindowsIdentity holds a token handle, and the using block releases it. Under UAC
                // an unelevated token lists Administrators only as a deny-only group, so IsInRole
                // is true only for an elevated process.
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
            // An administrator passes straight through: no dialog, and false lets the caller go on
            // with the change.
            if (isAdministrator) return false;
            // The message is modal and owned by this window, so the caller's change waits until it
            // is closed and is then dropped because true is returned.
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
            // If the problem reporter itself throws, the error is dropped, so a crash handler that
            // calls this never raises a second exception from inside its own handling.
            try
            {
                // The place name goes into the report key, the title and the text. For example,
                // where = "thread" gives the key "window thread" and the title "Quametix error
                // (thread)". Environment.OSVersion adds the Windows version to the text.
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
            // ThemeName is cleared before the window is revealed and the section is chosen.
            ThemeName = null;
            // The window is brought up first, so the page the switch opens is visible when it is
            // built.
            RevealWindow(null);
            // Six fixed keys open their own pages, and "overview" and "summary" share one. Any
            // other string goes unchanged to SelectTreeNode as the name of a tree node.
            switch (section)
            {
                case "overview":
                case "summary":
                    ShowOverview();
                    break;
                case "check":
                    // This starts the security check itself rather than only showing its page.
                    StartCheck2(false);
                    break;
                case "attacks":
                    // The "attacks" section opens the Under Attack dialog through
                    // RunWithSelection, which is given the section name and the dialog method.
                    RunWithSelection("attacks", ShowUnderAttackDialog);
                    break;
                case "watched":
                    ActivateWatchedPage();
                    break;
                case "lockdown":
                    OpenLockdownSection();
                    break;
                case "firewall":
                    OpenChanges();
                    break;
                default:
                    SelectTreeNode(section);
                    break;
            }
        }

        // The click action of a notification: open the window at the section.
        internal Action CreateNavigateAction(string section)
        {
            // The handler object keeps this form and the section, so the returned delegate can run
            // long after this call, when the notification is clicked. Each call builds its own
            // handler, so two notifications never share a section.
            GroupSelectionHandler handler = new GroupSelectionHandler();
            handler.mainForm = this;
            handler.groupName = section;
            return handler.SelectGroup;
        }

        // The click action of a notification about one row (an address, a phone, a port): open the
        // section and select the row that names it.
        internal Action CreateOpenAction(string section, string focus)
        {
            // Like CreateNavigateAction, but the handler also carries the text of the row to
            // select, for example an incident Id, which SelectAndFocus uses after opening the
            // section.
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
            // With no text there is nothing to look for, so no work is queued.
            if (string.IsNullOrEmpty(text)) return;
            // The search text and the number of retries travel in the invoker, so HighlightMatch
            // can requeue itself with fewer retries while the page is still loading.
            NoticeInvoker invoker = new NoticeInvoker();
            invoker.mainForm = this;
            invoker.searchText = text;
            invoker.retryCount = retries;
            // BeginInvoke queues the search on the window's message loop, so it runs after the
            // work already queued, such as building the page. It throws when the window handle
            // does not exist or is gone, and the catch then drops the request.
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
            // Turns a settings key into the sentence shown in Notification settings. An unknown
            // key comes back unchanged, so a kind without a description still shows up, under its
            // key.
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

        // A kind is on unless switched off in Notification settings (single bans are off by
        // default); the kinds TrayAlerts always shows are always on.
        static bool IsNotifyEnabled(string key)
        {
            // Kinds TrayAlerts knows skip the registry read entirely. Otherwise Notify_<key>
            // decides, and a missing value defaults to 1 (on), except for "ban", which defaults to
            // 0. So "incident" is on until switched off, while "ban" is off until switched on.
            return TrayAlerts.IsKnownKind(key) || ReadRegistryInt("Notify_" + key, key == "ban" ? 0 : 1) != 0;
        }

        // "HH:mm" as minutes after midnight; the fallback for missing or bad text.
        static int ParseQuietTime(string text, int fallback)
        {
            // The text is trimmed and must match the 24-hour "HH:mm" pattern in the invariant
            // culture, and null becomes an empty string that fails. For example, "21:30" gives 21
            // * 60 + 30 = 1290 and "25:00" gives the fallback.
            DateTime t;
            if (DateTime.TryParseExact((text ?? "").Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
                return t.Hour * 60 + t.Minute;
            return fallback;
        }

        // True inside the quiet hours of Notification settings; the hours may span midnight
        // (22:00 - 07:00).
        static bool IsQuietHours()
        {
            // NotifyQuiet is 0 by default, which turns quiet hours off entirely, whatever the
            // stored times say.
            if (ReadRegistryInt("NotifyQuiet", 0) == 0) return false;
            // The fallbacks 1320 (22 * 60) and 420 (7 * 60) are the minute values of the default
            // strings, so a damaged stored time behaves like the default.
            int from = ParseQuietTime(ReadRegistryString("NotifyQuietFrom", "22:00"), 1320);
            int to = ParseQuietTime(ReadRegistryString("NotifyQuietTo", "07:00"), 420);
            // The times are compared as minutes after midnight. When from is later than to, the
            // window runs through midnight: with 1320 and 420, at 23:30 the current value is 1410
            // and at 06:15 it is 375.
            return QueueHelpers.IsInWindow(from, to, DateTime.Now.Hour * 60 + DateTime.Now.Minute);
        }

        /// <summary>
        /// Start and end send the same kind with different texts. The title shows UntilText while
        /// active, the reason from Why is added before the body only when it is not empty, and the
        /// Error icon marks the start. A click opens the "attacks" section, and through HandleTab
        /// that opens the Under Attack dialog.
        /// </summary>
        private void NotifyUnderAttack(bool active)
        {
            TrayAlerts.Notify("underattack", active ? "UNDER ATTACK mode " + UnderAttackMode.UntilText : "Under Attack mode ended",
                active ? (UnderAttackMode.Why.Length > 0 ? UnderAttackMode.Why + "\n" : "") + "Admin ports are closed to the internet. Click for details."
                       : "The admin ports are open again as before.",
                active ? ToolTipIcon.Error : ToolTipIcon.Info, CreateNavigateAction("attacks"));
        }

        /// <summary>
        /// A click opens the "incidents" section and selects the row naming this incident's Id.
        /// </summary>
        private void NotifyIncident(Incident incident)
        {
            TrayAlerts.Notify("incident", "New incident " + incident.Id, incident.Title, ToolTipIcon.Warning, CreateOpenAction("incidents", incident.Id));
        }

        /// <summary>
        /// Alert chooses the stronger title and the Error icon; otherwise a Warning balloon says a
        /// single rule changed. Both open the firewall changes.
        /// </summary>
        private void NotifyFirewallChange(FirewallChange change)
        {
            TrayAlerts.Notify("fwchange", change.Alert ? "Firewall changed outside Quametix" : "Firewall rule changed outside Quametix", change.Text,
                change.Alert ? ToolTipIcon.Error : ToolTipIcon.Warning, CreateNavigateAction("firewall"));
        }

        // The tray notifications: balloons go through the tray icon (only the kinds switched on,
        // none in quiet hours except those always shown), and what comes from files and the
        // service is checked once a minute.
        private void StartPollTimer()
        {
            // TrayAlerts is attached to the tray icon before the filter is set and before the
            // first check runs, since the checks may raise balloons at once.
            TrayAlerts.Attach(trayIcon, this);
            // The filter reads the registry each time a balloon is asked for, so changes in
            // Notification settings apply to the next balloon without a restart.
            TrayAlerts.AllowFilter = key => IsNotifyEnabled(key) && !IsQuietHours();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            // The interval is 60000 ms. A WinForms timer raises Tick on the UI thread, so the Tick
            // handler can touch controls directly.
            timer.Interval = 60000;
            timer.Tick += OnDetailsClicked2;
            timer.Start();
            // One run right away, so the first checks do not wait for the first tick.
            RunNotificationChecks();
        }

        private void RunNotificationChecks()
        {
            // Each check on its own, so one failing check does not stop the others.
            try { UpdateTrayAnimation(); } catch { }
            // Watch alerts are polled after the icon update; an exception here is dropped and the
            // remaining checks still run.
            try { PollWatchAlerts(); } catch { }
            try { NotifyNewPhishing(); } catch { }
            try { CheckForUpdates(); } catch { }
            try { PromoteTrayIcon(); } catch { }
            // The daily summary comes last and decides for itself, from the time of day and the
            // day stored in the registry, whether it is due.
            try { ShowDailySummary(); } catch { }
        }

        // Once a day, at the time set in Notification settings.
        private void ShowDailySummary()
        {
            // Nothing happens until the tray icon is attached and the daily summary is switched on
            // (NotifySummary, off by default).
            if (!TrayAlerts.Attached || ReadRegistryInt("NotifySummary", 0) == 0) return;
            // The day is written in a fixed invariant format, so the stored value compares as
            // plain text in any culture.
            string today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            int at = ParseQuietTime(ReadRegistryString("NotifySummaryAt", "18:00"), 1080);
            // With the default 18:00 (1080), a run at 17:59 (1079) returns, while a run at 18:05
            // on a day not yet stored goes on. A window opened at 21:00 still sends that day's
            // summary, and the stored day stops a second one until tomorrow.
            if (DateTime.Now.Hour * 60 + DateTime.Now.Minute < at || ReadRegistryString("NotifySummaryDay", "") == today) return;
            // The day is stored before the summary is built, so an exception while building it
            // (which RunNotificationChecks swallows) does not bring the summary back at every
            // check that day.
            WriteRegistryString("NotifySummaryDay", today);
            DailySummaryBuilder builder = new DailySummaryBuilder();
            builder.Owner = this;
            // Since is the start of today in local time, expressed in UTC.
            builder.Since = DateTime.Today.ToUniversalTime();
            builder.Stats = new StatusSnapshot();
            builder.Bans = banStore.Active;
            // The Where is materialised with ToList inside each lock, so the builder works on
            // copies while other threads go on adding failures and changes to the shared lists.
            lock (loginFailures) builder.Failures = loginFailures.Where(builder.IsFailureRecent).ToList();
            lock (firewallChanges) builder.Changes = firewallChanges.Where(builder.IsChangeRecent).ToList();
            builder.ShowSummary();
        }

        // The tray icon shows the state: red = Under Attack / lockdown, blue = something to
        // decide, plain = all fine. IconIndex -1 forces the icon to be set again.
        private void UpdateTrayAnimation()
        {
            // Without a tray icon there is nothing to draw.
            if (trayIcon == null) return;
            int waiting = 0;
            // The queue is counted under the SeenEvents lock, the same object that guards it
            // elsewhere in this class.
            if (EventQueue != null) lock (SeenEvents) waiting = EventQueue.Count;
            // Under Attack mode or the outbound lockdown gives level 2 even when events are
            // waiting; waiting events alone give 1; otherwise 0.
            int level = UnderAttackMode.Active || OutboundLockdown.Active ? 2 : waiting > 0 ? 1 : 0;
            // The icon is set again only when the level changes. A level is never -1, so setting
            // IconIndex to -1 makes the next call redraw.
            if (level == IconIndex) return;
            IconIndex = level;
            // The icons are loaded just before they are used, so the assignment below never picks
            // an empty icon.
            LoadIcons();
            trayIcon.Icon = level == 2 ? IconError : level == 1 ? IconWarn : IconOk;
            SetTrayIconLevel(level);
        }

        // ---------------- the log ----------------

        // Display only: an adapter's packets are hidden from the log (its addresses go into the
        // hidden set) or shown again.
        private void ShowAdapterInLog(TreeNode adapterNode, bool show)
        {
            // The node's check box mirrors the state, so the tree shows which adapters are hidden.
            adapterNode.Checked = show;
            // WhitelistedAddresses is shared with the code that filters log rows, so it is changed
            // only under its lock.
            lock (WhitelistedAddresses)
            {
                foreach (string ip in (adapterNode.Name ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (show) WhitelistedAddresses.Remove(ip);
                    else WhitelistedAddresses.Add(ip);
                }
            }
            // Gray text marks an adapter whose packets are hidden.
            adapterNode.ForeColor = show ? SystemColors.WindowText : Color.Gray;
        }

        // A web server log path as the reports show it: the path, and whether it exists.
        private static string FormatLogPath(string path)
        {
            // A null or empty path is shown as "(none)" and never looked up.
            if (string.IsNullOrEmpty(path)) return "(none)";
            bool found;
            // The path may be a file or a folder. File.Exists and Directory.Exists return false
            // for most bad paths, and the catch turns anything else into "not found".
            try { found = System.IO.File.Exists(path) || System.IO.Directory.Exists(path); }
            catch { found = false; }
            // For example, a missing "C:\logs\web" is shown as "C:\logs\web (NOT FOUND)", while an
            // existing path is shown unchanged.
            return path + (found ? "" : " (NOT FOUND)");
        }

        // A rule applies to this computer now when it covers one of the active network profiles.
        private bool RuleAppliesHere(FwRule rule)
        {
            string profiles = rule.Profiles ?? "";
            // An empty profile list, or one containing "All" or "Any" (case-insensitive), counts
            // as every profile without asking the firewall.
            if (profiles.Length == 0 || profiles.IndexOf("All", StringComparison.OrdinalIgnoreCase) >= 0 || profiles.IndexOf("Any", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            int? current = FirewallHelper.GetCurrentProfileTypes();
            // When the active profiles cannot be read, the rule is taken to apply.
            if (current == null) return true;
            // The active profiles are formatted as comma-separated names, and any one of them
            // found in the rule's list, case-insensitively, counts. For example, if the active
            // profile is "Private", a rule with "Domain,Private" applies and one with "Public"
            // does not.
            return FirewallHelper.FormatProfiles(current.Value).Split(',')
                .Any(p => profiles.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // ---------------- VPN ----------------

        // An enabled account not used for 90 days (or never), the same rule as the orange rows of
        // the VPN page.
        private bool IsStaleVpnAccount(VpnAllowed account)
        {
            // A disabled account is never reported, however old its last logon.
            if (account.Disabled) return false;
            DateTime? last = account.LastLogon;
            DateTime seen;
            // A newer sighting in LastSeenByAddress, which is keyed by user name, replaces the
            // logon date. An account last logged on 100 days ago but seen 10 days ago is not
            // stale.
            if (LastSeenByAddress != null && account.User != null && LastSeenByAddress.TryGetValue(account.User, out seen) && (last == null || seen > last.Value)) last = seen;
            // TotalDays counts fractions, so 90.5 days already counts as stale, and no date at all
            // counts as stale too.
            return last == null || (DateTime.Now - last.Value).TotalDays > 90;
        }

        /// <summary>
        /// For example, an account with a user name, an empty Name and no logon date gives
        /// "&lt;user&gt; last logon never"; a display name is added in brackets only when it is
        /// set.
        /// </summary>
        private static string DescribeVpnAccount(VpnAllowed account)
        {
            return account.User + (string.IsNullOrEmpty(account.Name) ? "" : " (" + account.Name + ")")
                + " last logon " + (account.LastLogon == null ? "never" : account.LastLogon.Value.ToString("yyyy-MM-dd"));
        }

        // ---------------- the Quametix server ----------------

        /// <summary>
        /// One request to the Quametix server with the stored newsletter address (the only caller
        /// sends "newsletter"; the server sends the confirmation mail). False when not accepted.
        /// </summary>
        private bool PingServer(string cmd)
        {
            try
            {
                // The request carries only the command and the stored newsletter address; the two
                // numbers passed after it are as RelayClient.SendRequest defines them.
                Dictionary<string, object> answer = RelayClient.SendRequest(new Dictionary<string, object> { { "cmd", cmd }, { "email", ProtectionSettings.NewsletterEmail } }, 30, false);
                // A null answer, an answer for which LicenseClient.ErrorMessage returns text, or
                // any exception gives false.
                return answer != null && LicenseClient.ErrorMessage(answer) == null;
            }
            catch { return false; }
        }

        // The window's share of the licence check: while the protection service does not run, the
        // window asks the licence server itself (at most every 6 hours).
        private void CheckLicenseStatus()
        {
            // Skipped in the designer, where no licence check should run.
            if (IsDesignMode) return;
            // The check runs on a thread-pool thread, so network waits never block the window, and
            // MonitorLicense gets a null argument.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { LicenseManager.MonitorLicense(null); });
        }

        // ---------------- dialogs ----------------

        internal void ShowIncidentDialog(Incident incident)
        {
            // The dialog is disposed when it closes, and the incident list is refreshed afterwards
            // whether or not anything changed.
            using (Form f = BuildIncidentForm(this, incident, false)) f.ShowDialog(this);
            RefreshIncidentList();
        }

        // "Ask AI" on a program Quametix stopped or found unusual.
        private void InspectUnusualProgram(ProgramState row)
        {
            // A null row is ignored. The reason and the script are added to the context only when
            // they are not empty, and the question and context go to OpenAskAi with a null third
            // argument.
            if (row == null) return;
            OpenAskAi("Quametix stopped or flagged this program on my computer. Is it a false alarm or malware, and should I release it or keep it blocked?",
                "Program: " + row.Label + "\nQuametix: " + row.State + (row.Detail.Length > 0 ? " - " + DescribeReason(row.Detail) : "")
                + (row.Script.Length > 0 ? "\nScript: " + row.Script : "") + "\n\n" + DescribeProgram(row.Label), null);
        }
            // ---------------- AI assistant (MCP) reports ----------------

        // privacy_status: the tracking / telemetry groups, their rules and the addresses left open.
        private string BuildPrivacyReport()
        {
            // Answers the assistant's privacy_status tool with one block per telemetry group.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The skipped entries are keyed by the group's rule name, and each inner entry is
            // printed as "key - value".
            Dictionary<string, Dictionary<string, string>> skipped = TelemetryBlocker.ReadSkipped();
            foreach (var group in TelemetryEndpoints.Groups)
            {
                string ruleName = TelemetryBlocker.GroupRuleName(group);
                // A group that is switched off gets a single line, and its rule is not looked up.
                if (!TelemetryBlocker.IsGroupOn(group)) { sb.AppendLine(group.Title + ": OFF"); continue; }
                FwRule rule = FirewallHelper.FindRule(ruleName);
                int blocked = rule == null ? 0 : (rule.RemoteIp ?? "").Split(',').Count(x => x.Trim().Length > 0);
                sb.AppendLine(group.Title + ": ON - " + (rule == null ? "its rule '" + ruleName + "' is MISSING" : "rule '" + ruleName + "', " + blocked + " address(es) blocked"));
                Dictionary<string, string> open;
                // At most 20 open entries are listed per group, so a long skip list cannot flood
                // the report.
                if (skipped.TryGetValue(ruleName, out open) && open.Count > 0)
                    sb.AppendLine("  not blocked (shared with something essential): " + string.Join("; ", open.Take(20).Select(x => x.Key + " - " + x.Value).ToArray()));
            }
            // ServerNote is given whether this is a server system, and the note is added only when
            // it is not null.
            string note = TelemetryBlocker.ServerNote(IsServerOperatingSystem());
            if (note != null) sb.AppendLine(note);
            sb.AppendLine("Essentials are never blocked: Windows Update, Store, activation, Defender / SmartScreen, Microsoft sign-in, certificate checks, time, connectivity test, Office sign-in, Quametix, public DNS.");
            return sb.ToString();
        }

        // quametix_sent: what Quametix itself sent, per purpose.
        private static string BuildSentReport(int days)
        {
            // The range is clamped to 1 - 30 days: 0 becomes 1 and 45 becomes 30.
            days = Math.Max(1, Math.Min(30, days));
            List<SentLog.SentEntry> list = SentLog.ReadEntries(days);
            if (list.Count == 0) return "Quametix sent nothing in the last " + days + " day(s).";
            System.Text.StringBuilder sb = new System.Text.StringBuilder("What Quametix sent in the last " + days + " day(s) (window + protection service):\n");
            // Entries are grouped by purpose, and the purpose with the most calls in total comes
            // first.
            foreach (IGrouping<string, SentLog.SentEntry> kind in list.GroupBy(e => e.Kind).OrderByDescending(g => g.Sum(e => e.Count)))
            {
                // The newest entry of each purpose supplies the time, the detail and the answered
                // flag of the "last" part.
                SentLog.SentEntry last = kind.OrderBy(e => e.Time).Last();
                // Each host is named once per purpose, and "(no answer)" is added when the newest
                // call got none.
                sb.AppendLine(kind.Key + ": " + kind.Sum(e => e.Count) + " call(s) to " + string.Join(", ", kind.Select(e => e.Host).Distinct().ToArray())
                    + ", last " + last.Time.ToString("yyyy-MM-dd HH:mm") + " UTC - " + last.Detail + (last.Answered ? "" : " (no answer)"));
            }
            return sb.ToString();
        }

        // cloudflare_status: the token (never the token itself), the last sync and the origin lock.
        private static string BuildCloudflareReport()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Only whether a token exists is reported, never its value.
            sb.AppendLine("API token: " + (CloudflareSync.HasToken ? "set" : "not set") + "; protection " + (CloudflareSync.On ? "ON" : "off") + ".");
            sb.AppendLine(CloudflareSync.GetStatusLine());
            foreach (string line in CloudflareSync.GetWarnings()) sb.AppendLine("  " + line);
            List<string> sites = CloudflareSync.GetErrors();
            // The "IIS sites:" heading is written only when there are lines to put under it.
            if (sites.Count > 0) sb.AppendLine("IIS sites:");
            foreach (string line in sites) sb.AppendLine("  " + line);
            List<string> lockRules = CloudflareSync.FindOriginLockRules();
            // The origin lock counts as on when any lock rule is found, and the rule names are
            // listed.
            sb.AppendLine("Origin lock: " + (lockRules.Count > 0 ? "ON - " + string.Join(", ", lockRules.ToArray()) : "off"));
            return sb.ToString();
        }

        // security_report: the report of the history store for the last N days.
        private static string BuildHistoryReport(int days)
        {
            // The range is clamped to 1 - 3650 days and ends today. For days = 7 it runs from
            // today minus 6 through today, which is seven calendar days.
            days = Math.Max(1, Math.Min(3650, days));
            SecurityReport report = new SecurityReport(DateTime.Today.AddDays(1 - days), DateTime.Today);
            // The report data is built first (with true) and then turned into text.
            return report.BuildTextReport(report.BuildReportData(true));
        }

        // event_log_load: the Security log load over the last 2 minutes and what causes it.
        private static string BuildEventLogLoadReport()
        {
            AuditRules.AuditSnapshot snapshot = AuditRules.GetSnapshot();
            // When the Security log cannot be read, the reader's error message is returned, or a
            // fixed sentence when that message is empty.
            if (!snapshot.ReadSucceeded) return "Not measured: " + (snapshot.ErrorMessage.Length > 0 ? snapshot.ErrorMessage : "the Security log could not be read");
            // The invariant culture keeps '.' as the decimal point in the rates whatever the
            // user's locale.
            CultureInfo culture = CultureInfo.InvariantCulture;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The total is the noise rate plus the app's own firewall entries, and "0.#" keeps at
            // most one decimal: 12.34 + 0.5 prints "12.8" and 3.0 prints "3". The Event Log CPU
            // share is added only when it was measured.
            sb.AppendLine("Security log: " + (snapshot.WindowNoiseRate + snapshot.OwnFirewallRate).ToString("0.#", culture) + " entries/s (Quametix's own firewall entries "
                + snapshot.OwnFirewallRate.ToString("0.#", culture) + "/s)" + (snapshot.EventLogCpuPercent.HasValue ? ", Event Log service " + snapshot.EventLogCpuPercent.Value.ToString("0", culture) + " % of a core" : "")
                + ", newest entry " + AuditRules.FormatDuration(snapshot.LogDelaySeconds) + " old.");
            // Each finding takes two to four lines; the fix and the administrator text appear only
            // when they are not empty.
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
            // The tool names in these prompts are the names the assistant is told to call, in the
            // order given.
            return "Do a full security review of this computer with the Quametix tools: start with firewall_status and security_scan, then look at recent_port_scans, recent_failed_logins, list_bans, inbound_probe_summary and firewall_changes. "
                + "Explain in plain language what you found, rank the recommendations by priority (most important first) and tell me for each where I fix it in Quametix.";
        }

        private static string BuildBlockedPrompt(string target)
        {
            // With no target the sentence names "this program or address" instead.
            return "Explain why " + (string.IsNullOrEmpty(target) ? "this program or address" : target) + " is blocked on this computer: use recent_log (contains=" + target + " action=blocked), list_rules and outbound_decisions. "
                + "Tell me which rule or decision blocks it and how to allow it safely in Quametix - only as much as needed.";
        }

        private static string BuildConnectionReviewPrompt()
        {
            // The same style of prompt for the connection review, naming the tools to use and what
            // to look for.
            return "Which programs on this computer talk to which internet hosts? Use list_connections, outbound_decisions and recent_log action=allowed. "
                + "Point out anything unusual (unknown programs, unexpected countries or owners, many connections) and explain in plain words whether I need to do something.";
        }
            // ---------------- the security check ----------------

        // Ports whose service must not be reachable from the internet by an allow rule for any
        // address: the name GetServiceRiskLevel rates.
        static readonly Dictionary<int, string> ExposedServicePorts = new Dictionary<int, string>
        {
            { 21, "FTP" }, { 22, "SSH" }, { 23, "Telnet" }, { 135, "RPC" }, { 139, "SMB" }, { 445, "SMB" }, { 1433, "MS SQL" }, { 1521, "Oracle" },
            { 2049, "NFS" }, { 3306, "MySQL" }, { 3389, "RDP" }, { 5432, "PostgreSQL" }, { 5800, "VNC-HTTP" }, { 5900, "VNC" },
            { 5985, "WinRM" }, { 5986, "WinRM" }, { 6379, "Redis" }, { 27017, "MongoDB" }
        };

        /// <summary>
        /// The security check: 12 steps (firewall profiles, rules, listening programs, ...), every
        /// finding with its severity (0 info - 3 high), explanation, fix text and, where possible, a
        /// one-click fix. Read-only: nothing is changed here. Highest severity first.
        /// </summary>
        private List<Finding> RunSecurityChecks(ProgressTracker progress)
        {
            // Every step only reads; a fix lives in a finding's Action delegate and runs only when
            // chosen.
            List<Finding> findings = new List<Finding>();

            // Each step first reports its name to the progress tracker.
            ProgressTracker.Advance(progress, "Firewall profiles");
            foreach (string profile in new[] { "domain", "private", "public" })
            {
                // The display name capitalises the first letter: "domain" becomes "Domain".
                string label = char.ToUpperInvariant(profile[0]) + profile.Substring(1);
                // netsh names the profiles "domainprofile", "privateprofile" and "publicprofile".
                string netshProfile = profile + "profile";
                // The comparison with false matters: when the state cannot be read (null), no
                // finding is made for the profile.
                if (FirewallHelper.GetFirewallEnabled(profile) == false)
                {
                    Finding off = new Finding(3, "Windows Firewall is off (" + label + " profile)",
                        "The Windows Firewall does not filter anything while this profile is active: every listening program is reachable from the network.",
                        "Switch the firewall on for the " + label + " profile.");
                    // netshProfile is declared inside the loop, so each finding's action switches
                    // on its own profile and not the last one.
                    off.Action = () => RunNetsh2("advfirewall set " + netshProfile + " state on");
                    findings.Add(off);
                }
                else if (FirewallHelper.GetDefaultInboundAction(profile) == 1)
                {
                    // The fix keeps the outbound default: with a blocking default it sends
                    // "blockinbound,blockoutbound", otherwise "blockinbound,allowoutbound".
                    bool blockOut = FirewallHelper.GetDefaultOutboundAction(profile) == 0;
                    Finding open = new Finding(3, "All inbound connections are allowed (" + label + " profile)",
                        "The default for inbound connections is Allow, so every program that listens is reachable without a rule.",
                        "Set the default for inbound connections back to Block.");
                    open.Action = () => RunNetsh2("advfirewall set " + netshProfile + " firewallpolicy blockinbound," + (blockOut ? "blockoutbound" : "allowoutbound"));
                    findings.Add(open);
                }
            }

            ProgressTracker.Advance(progress, "Firewall rules");
            List<FwRule> rules;
            // A null list or a failing read gives an empty list, so the later rule-based steps
            // find nothing instead of stopping the check.
            try { rules = FirewallRules.List() ?? new List<FwRule>(); }
            catch { rules = new List<FwRule>(); }
            // Only enabled allow rules are checked, compared case-insensitively on "Yes" and
            // "Allow".
            List<FwRule> enabledAllows = rules.Where(r => string.Equals(r.Enabled, "Yes", StringComparison.OrdinalIgnoreCase) && string.Equals(r.Action, "Allow", StringComparison.OrdinalIgnoreCase)).ToList();
            List<FwRule> inboundAllows = enabledAllows.Where(r => string.Equals(r.Dir, "In", StringComparison.OrdinalIgnoreCase)).ToList();

            ProgressTracker.Advance(progress, "Services open to the internet");
            // A rule counts only when its remote address is empty, "Any" or "*". Each such rule is
            // matched against every port in the table, and rule name plus port form the group key.
            // For example, same-named rules that open 3389 give a single "Remote Desktop|3389"
            // finding rated by GetServiceRiskLevel("RDP").
            foreach (var service in inboundAllows
                .Where(r => string.IsNullOrEmpty(r.RemoteIp) || r.RemoteIp == "Any" || r.RemoteIp == "*")
                .SelectMany(r => ExposedServicePorts.Where(p => HoursOfUseService.PortInList(r.LocalPort, p.Key)).Select(p => new { Rule = r, Port = p.Key, Name = p.Value }))
                .GroupBy(x => x.Rule.Name + "|" + x.Port))
            {
                var first = service.First();
                // The rule name is copied to a local, so the fix action keeps the name and not the
                // whole group.
                string ruleName = first.Rule.Name;
                Finding exposed = new Finding(GetServiceRiskLevel(first.Name), first.Name + " (port " + first.Port + ") is allowed from any address",
                    "The enabled inbound rule " + FormatRuleLabel2(first.Rule) + " lets every address reach " + first.Name + " (profiles " + first.Rule.Profiles + "). From the internet this service is a favourite target of password guessing and exploits.",
                    "Restrict the rule to your local network (and VPN) - or accept the risk and watch the port.");
                // The fix limits the rule to the local subnet rather than deleting it.
                exposed.Action = () => RestrictFirewallRule(ruleName, "LocalSubnet");
                findings.Add(exposed);
            }
            // With an admin service open to the internet, Under Attack mode should close it by
            // itself during a password attack.
            if (findings.Any(f => f.Status.EndsWith(" is allowed from any address")) && LicenseManager.HasFeature("server") && !UnderAttackMode.AutoOn)
            {
                // Found by the status text ending " is allowed from any address", exactly as the
                // exposed-service titles above build it, so changing that title also changes this
                // test. The finding also needs the "server" feature and automatic Under Attack
                // mode to be off.
                Finding auto = new Finding(1, "Under Attack mode does not start by itself",
                    "Admin services of this computer are reachable from the internet. During a password attack from many addresses Under Attack mode can close them automatically - it is switched off.",
                    "Let Under Attack mode start automatically on a password attack.");
                auto.Action = EnableAutoMode;
                findings.Add(auto);
            }

            ProgressTracker.Advance(progress, "Listening programs");
            List<Conn> listening;
            // Only listening sockets that IsExternalConn accepts are kept; a failing read gives an
            // empty list, which also skips the SMB step.
            try { listening = Connections.List().Where(c => c.State == "LISTEN" && IsExternalConn(c)).ToList(); }
            catch { listening = new List<Conn>(); }
            // Sockets without a path and the app's own executables are left out, and the sockets
            // are grouped by path, case-insensitively, so a program on several ports gives a
            // single finding.
            foreach (var program in listening.Where(c => !string.IsNullOrEmpty(c.Path) && !IsQuametixExecutable(c.Path)).GroupBy(c => c.Path, StringComparer.OrdinalIgnoreCase))
            {
                string signer;
                Signature.Status status;
                // A program whose signature cannot be checked is skipped rather than reported.
                try { status = Signature.Check(program.Key, out signer); }
                catch { continue; }
                if (status == Signature.Status.Valid) continue;
                bool writable = IsWritableByUsers(program.Key);
                // A signature that is not trusted, or a user-writable location, gives severity 3;
                // otherwise an unsigned program gives 2.
                findings.Add(new Finding(status == Signature.Status.Invalid || writable ? 3 : 2,
                    (status == Signature.Status.Invalid ? "Untrusted signature: " : "Unsigned program listening: ") + Path.GetFileName(program.Key),
                    program.Key + " waits for connections on " + string.Join(", ", program.Select(DescribeConnEndpoint).Distinct().ToArray()) + ". "
                        + DescribeProcess(program.Key) + (writable ? " It lies in a folder ordinary users can write to." : ""),
                    "Make sure you installed it deliberately; close its ports to the internet or uninstall it."));
            }

            ProgressTracker.Advance(progress, "File sharing (SMB) from the internet");
            // The finding needs a listener on 445 or 139 and no SMB block rules already in place.
            if (listening.Any(c => c.LocalPort == 445 || c.LocalPort == 139) && !IsSmbBlockInPlace())
            {
                Finding smb = new Finding(2, "File sharing (SMB / NetBIOS) is not blocked from the internet",
                    "This computer offers file sharing (port 445 / 139). No rule keeps internet addresses away from it - SMB is a main path of ransomware and worms.",
                    "Add the Quametix rules that block SMB / NetBIOS from internet addresses (LAN and VPN keep working).");
                smb.Action = AddSmbBlockRules;
                findings.Add(smb);
            }

            ProgressTracker.Advance(progress, "Rules for missing programs");
            // Environment variables are expanded before the check, so "%ProgramFiles%\tool.exe" is
            // looked up under the real Program Files folder. "Any", "System" and empty program
            // fields are not paths and are skipped.
            List<FwRule> missing = enabledAllows.Where(r => !string.IsNullOrEmpty(r.Program) && r.Program != "Any" && r.Program != "System"
                && IsPathMissing(Environment.ExpandEnvironmentVariables(r.Program))).ToList();
            if (missing.Count > 0)
            {
                // FormatCount chooses the singular or plural wording from the count.
                Finding stale = new Finding(1, FormatCount(missing.Count, "allow rule names", "allow rules name") + " a program that no longer exists",
                    "Left over from uninstalled programs - a program placed at the same path later would be allowed:\n" + AskAi(missing),
                    "Delete these rules.");
                // The action gets the list of rules found here.
                stale.Action = () => BuildReport(missing);
                findings.Add(stale);
            }

            ProgressTracker.Advance(progress, "Rules for programs in user folders");
            // Only inbound allow rules with a real program path that IsProgramPathMatch accepts
            // are counted.
            List<FwRule> userFolder = inboundAllows.Where(r => !string.IsNullOrEmpty(r.Program) && r.Program != "Any" && r.Program != "System" && IsProgramPathMatch(r)).ToList();
            if (userFolder.Count > 0)
                findings.Add(new Finding(2, FormatCount(userFolder.Count, "inbound rule allows", "inbound rules allow") + " a program in a user-writable folder",
                    "Any program a user (or malware running as the user) puts at that path gets the same access:\n" + AskAi(userFolder)
                        + "\nFolders: " + string.Join(", ", userFolder.Select(GetProgramDisplayName).Distinct().ToArray()),
                    "Check the rules; keep only those of programs you use, preferably installed under Program Files."));

            ProgressTracker.Advance(progress, "Credentials (lsass) to the internet");
            // A rule counts when it belongs to lsass going out and its remote address is empty,
            // "Any", or has any address GetRemoteAddresses returns.
            List<FwRule> lsass = enabledAllows.Where(IsLsassOutbound).Where(r => string.IsNullOrEmpty(r.RemoteIp) || r.RemoteIp == "Any" || GetRemoteAddresses(r).Any()).ToList();
            if (lsass.Count > 0)
            {
                Finding credentials = new Finding(3, "lsass.exe may reach the internet",
                    "lsass holds the sign-in credentials. These rules let it connect out beyond the local network:\n" + AskAi(lsass),
                    "Delete these rules - lsass needs only the LAN (domain controllers).");
                credentials.Action = () => BuildReport(lsass);
                findings.Add(credentials);
            }

            ProgressTracker.Advance(progress, "Duplicate rules");
            // Only rules with a displayable name are compared, and every listed field is part of
            // the key, so rules that differ in any of them, even only the user, are not
            // duplicates.
            List<IGrouping<string, FwRule>> duplicates = rules.Where(HasDisplayableName)
                .GroupBy(r => r.Name + "|" + r.Dir + "|" + r.Action + "|" + r.Protocol + "|" + r.LocalPort + "|" + r.RemoteIp + "|" + r.Program + "|" + r.Profiles + "|" + r.User)
                .Where(HasDuplicateGroup).ToList();
            if (duplicates.Count > 0)
            {
                // At most 12 names are shown in the text, with " ..." after them when there are
                // more.
                List<string> names = duplicates.Select(GetGroupName).Distinct().ToList();
                // Severity 0 is for information only, and the count sums the extra copies beyond
                // the one that stays.
                Finding twice = new Finding(0, FormatCount(duplicates.Sum(GetGroupExtraCount), "rule exists", "rules exist") + " more than once",
                    "Identical copies make the rule list hard to read: " + string.Join(", ", names.Take(12).ToArray()) + (names.Count > 12 ? " ..." : ""),
                    "Remove the extra copies (one of each stays).");
                twice.Action = () =>
                {
                    // Each name is handled on its own, so one failure does not stop the rest.
                    foreach (string name in names)
                    {
                        string error;
                        FirewallHelper.RemoveDuplicateRules(name, out error);
                        // Failures are collected under a lock in _fixErrors, in the form "name:
                        // error".
                        if (error != null) lock (_fixErrors) _fixErrors.Add(name + ": " + error);
                    }
                };
                findings.Add(twice);
            }

            ProgressTracker.Advance(progress, "Print spooler");
            try
            {
                // The service controller is disposed after use. When the Spooler service does not
                // exist, reading Status throws and the catch skips the step.
                using (var spooler = new System.ServiceProcess.ServiceController("Spooler"))
                {
                    // This is reported only on a server system with the spooler running.
                    if (IsServerOperatingSystem() && spooler.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        Finding print = new Finding(2, "The print spooler runs on this server",
                            "The print spooler has had serious remote attacks (PrintNightmare). A server that does not share printers does not need it.",
                            "Stop the print spooler and disable it - only if this server does not print or share printers.");
                        print.Action = DisablePrintSpooler;
                        findings.Add(print);
                    }
                }
            }
            catch { }

            ProgressTracker.Advance(progress, "IPv6 tunnel adapters");
            // A tunnel counts as on when netsh prints anything and the output does not contain
            // "disabled". Empty output, for example from a failing netsh, counts as off.
            List<string> tunnels = new[] { "teredo", "6to4", "isatap" }
                .Where(t => { string o = RunNetshOutput("interface " + t + " show state"); return o.Length > 0 && o.IndexOf("disabled", StringComparison.OrdinalIgnoreCase) < 0; }).ToList();
            if (tunnels.Count > 0)
            {
                Finding tunnel = new Finding(1, "IPv6 tunnel adapters are on (" + string.Join(", ", tunnels.ToArray()) + ")",
                    "Tunnel adapters can carry traffic past the network's own firewall and are rarely needed.",
                    "Switch the tunnel adapters off.");
                tunnel.Action = DisableTunnelInterfaces;
                findings.Add(tunnel);
            }

            ProgressTracker.Advance(progress, "Security log");
            try
            {
                AuditRules.AuditSnapshot snapshot = AuditRules.GetSnapshot();
                // An unreadable Security log adds no findings here; the cause is reported only by
                // the event_log_load report.
                if (snapshot.ReadSucceeded)
                    foreach (AuditRules.Finding load in AuditRules.BuildFindings(snapshot, AuditRules.ReadPolicyState(), Environment.MachineName))
                    {
                        // Details starting with "HIGH" give severity 3, all others 2, and a
                        // missing fix text becomes an empty string.
                        Finding log = new Finding(load.Details.StartsWith("HIGH") ? 3 : 2, load.Title, load.Details, load.FixInstructions ?? "");
                        // An empty administrator text gives no tooltip.
                        log.Tooltip = string.IsNullOrEmpty(load.AdministratorText) ? null : load.AdministratorText;
                        findings.Add(log);
                    }
            }
            catch { }

            // The sort puts the highest severity first, as described in the summary above.
            findings.Sort(CompareByPriority);
            return findings;
        }

        // After a background check: one notification for high risks, again only when they change.
        private void CheckSecurityScore()
        {
            List<Finding> open, ignored;
            // Only open findings count; ignored ones are split off first.
            SplitFindings(scanFindings, out open, out ignored);
            List<Finding> high = open.Where(IsBlockedRow).ToList();
            // The key is the normalised status texts, sorted and joined with '|', so the same
            // risks in another order give the same key. For example, "B" and "A" both give "A|B".
            string key = string.Join("|", high.Select(f => ScanIgnores.Normalize(f.Status)).OrderBy(x => x).ToArray());
            if (key == ReadRegistryString("CheckNotified", "")) return;
            // The key is stored even when it is empty, so after the risks are gone their return is
            // treated as a change and is notified again.
            WriteRegistryString("CheckNotified", key);
            if (high.Count == 0) return;
            // At most three findings are named in the balloon, and a click starts the check again
            // through HandleTab.
            TrayAlerts.Notify("check", "Security check: " + FormatCount(high.Count, "high risk", "high risks"), string.Join("\n", high.Take(3).Select(f => f.Status).ToArray()),
                ToolTipIcon.Error, CreateNavigateAction("check"));
        }
            // ---------------- the outbound prompt ----------------

        /// <summary>
        /// Asks about one program that was blocked going out: who it is (file, publisher,
        /// signature, started by), where it wanted to go (Who is) and the choices. Returns the
        /// choice ("allver", "all", "lan", "ip", "name", "certs", "block", "ignore", "later" or
        /// "decided" when another prompt decided meanwhile). For "name" the host name is left in
        /// DeviceName; the duration chosen is in DeviceToken.
        /// </summary>
        private string ShowOutboundPrompt(FwEvent ev)
        {
            // The prompt and the connection objects hold everything the dialog's event handlers
            // read and write; the choice comes back in connection.Direction.
            OutboundPrompt prompt = new OutboundPrompt();
            prompt.Holder = new DialogHolder2();
            ConnectionAttempt connection = new ConnectionAttempt();
            connection.Owner = this;
            connection.Event = ev;
            prompt.Connection = connection;
            // The normalised path is used when there is one, then the raw process name, then an
            // empty string.
            string path = OutboundGuard.NormalizePath(ev.Process) ?? ev.Process ?? "";
            // PID 4 or the name "System" mark the Windows kernel, which has no file to describe or
            // check.
            prompt.HasSelection = ev.Pid == 4 || string.Equals(ev.Process, "System", StringComparison.OrdinalIgnoreCase);
            prompt.AllowEmpty = OutboundGuard.IsLsass(path);
            connection.Address = path;
            // For the kernel no file description is read.
            connection.Reason = prompt.HasSelection ? "" : ReadFileDescription(path);
            string signer = "";
            // The kernel and a missing file count as unsigned without a check, and a failing check
            // counts as unsigned too.
            try { connection.Verdict = prompt.HasSelection || !File.Exists(path) ? Signature.Status.Unsigned : Signature.Check(path, out signer); }
            catch { connection.Verdict = Signature.Status.Unsigned; }
            connection.Port = signer ?? "";
            // For a LAN destination no name lookup and no certificate-check test are done.
            bool lan = IsAllowedAddress(ev.DstIp);
            string host = "";
            try { host = lan ? "" : DnsCache.Host(ev.DstIp) ?? ""; } catch { }
            string crlHost = "";
            // lsass and LAN destinations are never tested for a certificate check; otherwise
            // Detect returns the issuer and fills the revocation host.
            string issuer = prompt.AllowEmpty || lan ? null : CertChecks.Detect(ev, out crlHost);
            // When Detect returns no host, the destination address stands in for it, followed by
            // the issuer in brackets.
            if (issuer != null) prompt.CrlUrl = (crlHost.Length > 0 ? crlHost : ev.DstIp) + " (" + issuer + ")";
            // "Allow this name" is offered only when the looked-up name differs from the address,
            // the protocol is TCP or UDP, and the program is neither lsass nor going to the LAN.
            bool named = !prompt.AllowEmpty && !lan && host.Length > 0 && host != ev.DstIp && (ev.Protocol == "TCP" || ev.Protocol == "UDP");
            prompt.Caption = named ? host : null;
            connection.Program = (host.Length > 0 ? host + " " : "") + ev.DstIp + ":" + ev.DstPort;
            prompt.Note = ev.Script != null && ev.Script.Length > 0 ? "(script " + ev.Script + ")" : "";

            // The recommendation: certificate checks only for a revocation check, the name for a
            // Microsoft-signed svchost, every version for a valid signature, LAN for a LAN
            // destination, else Block.
            string fileName = Path.GetFileName(path);
            // The first matching case wins: lsass, then a certificate check, then a validly signed
            // svchost with a name, then a valid signature or the kernel, then a LAN destination,
            // and Block for everything else.
            if (prompt.AllowEmpty) { prompt.PreviousValue = "LAN only"; prompt.NewValue = "lsass holds the sign-in credentials and never needs the internet."; }
            else if (prompt.CrlUrl != null) { prompt.PreviousValue = "Allow certificate checks"; prompt.NewValue = "a certificate revocation check - only plain certificate lookups are let through."; }
            else if (named && string.Equals(fileName, "svchost.exe", StringComparison.OrdinalIgnoreCase) && connection.Verdict == Signature.Status.Valid)
            { prompt.PreviousValue = "Allow this name"; prompt.NewValue = "svchost.exe hosts many Windows services - allow only this destination."; }
            else if (connection.Verdict == Signature.Status.Valid || prompt.HasSelection) { prompt.PreviousValue = "Allow (all versions)"; prompt.NewValue = "validly signed by " + (prompt.HasSelection ? "Microsoft (part of Windows)" : signer) + "."; }
            else if (lan) { prompt.PreviousValue = "Allow LAN"; prompt.NewValue = "it only wants to reach your own network."; }
            else { prompt.PreviousValue = "Block"; prompt.NewValue = connection.Verdict == Signature.Status.Invalid ? "the signature is NOT trusted (tampered or expired)." : "unsigned - allow it only if you know the program."; }

            List<string[]> choices = new List<string[]>();
            // lsass is only offered LAN access, plus the single address when the destination is on
            // the LAN.
            if (prompt.AllowEmpty)
            {
                choices.Add(new[] { "LAN only", "lan", "Your own networks incl. VPN (domain controllers) - never the internet." });
                if (lan) choices.Add(new[] { "Allow this IP", "ip", "Only " + ev.DstIp + "." });
            }
            else
            {
                choices.Add(new[] { "Allow (all versions)", "allver", "This program and its updates, anywhere (same name, place and publisher)." });
                choices.Add(new[] { "Allow (all)", "all", "This file, anywhere." });
                choices.Add(new[] { "Allow LAN", "lan", "Your own networks incl. VPN - the internet stays blocked." });
                choices.Add(new[] { "Allow this IP", "ip", "Only " + ev.DstIp + "." });
                // The name and certificate-check choices are added only when their conditions
                // above hold; the certificate text adds 443 when the blocked port was 443.
                if (named) choices.Add(new[] { "Allow this name", "name", "Only " + host + ", " + ev.Protocol + " port " + ev.DstPort + " - the addresses follow the name." });
                if (prompt.CrlUrl != null) choices.Add(new[] { "Allow certificate checks", "certs", "Only certificate revocation checks (TCP port 80" + (ev.DstPort == 443 ? " and 443" : "") + ")." });
            }
            // Block, Ignore and Later are always offered, so every prompt has at least three
            // buttons.
            choices.Add(new[] { "Block", "block", "Stop it and remember." });
            choices.Add(new[] { "Ignore", "ignore", "Stop asking about it, no rule." });
            choices.Add(new[] { "Later", "later", "Ask again at its next connection." });
            prompt.Choices = choices.Select(c => c[0]).ToList();

            // The duration starts at the first entry and DeviceName is cleared, so a host left
            // over from an earlier prompt is never returned.
            DeviceToken = ComboValues[0];
            DeviceName = null;
            // The width grows with the choices: 8 choices give 8 * 96 + 24 = 792, while 7 give
            // 696, which is raised to 760.
            Form dlg = new Form { Text = "Quametix - a program wants to go online", ClientSize = new Size(Math.Max(760, choices.Count * 96 + 24), 330), StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = true, TopMost = true };
            // The holder gets the dialog before it is shown, so the handlers can close it.
            prompt.Holder.Dialog = dlg;
            try
            {
                dlg.Font = DialogFrame.Body;
                dlg.BackColor = Color.White;
                int width = dlg.ClientSize.Width - 24;
                dlg.Controls.Add(new Label { Left = 12, Top = 10, Width = width, Height = 24, UseMnemonic = false, Font = new Font(DialogFrame.Body, FontStyle.Bold),
                    Text = (prompt.HasSelection ? "System (the Windows kernel)" : fileName) + " wants to connect to " + (lan ? "your network: " : "the internet: ") + connection.Program + " (" + ev.Protocol + ")" });
                dlg.Controls.Add(new Label { Left = 12, Top = 38, Width = width, Height = 58, UseMnemonic = false,
                    Text = (prompt.HasSelection ? "part of Windows" : path) + (connection.Reason.Length > 0 ? "\n" + connection.Reason : "")
                        + "\nSignature: " + (prompt.HasSelection ? "part of Windows" : connection.Verdict == Signature.Status.Valid ? "valid, signed by " + signer : connection.Verdict == Signature.Status.Invalid ? "signed but NOT trusted" : "unsigned")
                        + (ev.Parents != null && ev.Parents.Count > 0 ? "\nStarted by: " + ProcessTree.Text(ev.Parents) : "") + (prompt.Note.Length > 0 ? "  " + prompt.Note : "") });
                // The label stays empty for internet destinations until the lookup started on
                // Shown fills it.
                prompt.PromptLabel = new Label { Left = 12, Top = 100, Width = width, Height = 40, UseMnemonic = false, ForeColor = Color.DimGray, Text = lan ? "a device in your own network" : "" };
                dlg.Controls.Add(prompt.PromptLabel);
                if (prompt.CrlUrl != null) dlg.Controls.Add(new Label { Left = 12, Top = 142, Width = width, Height = 20, UseMnemonic = false, Text = "This is a certificate revocation check of " + prompt.CrlUrl + "." });
                dlg.Controls.Add(new Label { Left = 12, Top = 174, Width = 150, Height = 22, Text = "Allow for:" });
                prompt.ModeCombo = new ComboBox { Left = 164, Top = 170, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
                prompt.ModeCombo.Items.AddRange(ClosedPortNames);
                // The duration list starts at its first entry, matching the DeviceToken default
                // set above.
                prompt.ModeCombo.SelectedIndex = 0;
                prompt.ModeCombo.SelectedIndexChanged += prompt.OnModeChanged;
                dlg.Controls.Add(prompt.ModeCombo);
                // The link is disabled when the file does not exist, for example for the kernel.
                LinkLabel folder = new LinkLabel { Left = 400, Top = 174, AutoSize = true, Text = "Open folder", Enabled = File.Exists(path) };
                folder.LinkClicked += delegate { connection.OnOpenAddress(folder, EventArgs.Empty); };
                dlg.Controls.Add(folder);
                LinkLabel ask = new LinkLabel { Left = 500, Top = 174, AutoSize = true, Text = "Ask AI" };
                ask.LinkClicked += delegate { prompt.ShowPrompt(ask, EventArgs.Empty); };
                dlg.Controls.Add(ask);
                prompt.ChoiceLabel = new Label { Left = 12, Top = 206, Width = width, Height = 56, UseMnemonic = false, ForeColor = Color.FromArgb(40, 40, 40) };
                dlg.Controls.Add(prompt.ChoiceLabel);
                prompt.MinWidth = 12;
                // The buttons share the row with 4-pixel gaps. For 8 choices the width is 792 - 24
                // = 768, so (768 - 28) / 8 = 92 pixels per button, with the remainder dropped by
                // integer division.
                prompt.ButtonWidth = (width - 4 * (choices.Count - 1)) / choices.Count;
                foreach (string[] choice in choices) prompt.AddChoiceButton(choice[0], choice[1], choice[2]);
                // Every 2 seconds the poll looks for a decision made elsewhere, which ends this
                // prompt with "decided".
                prompt.DebounceTimer = new System.Windows.Forms.Timer { Interval = 2000 };
                prompt.DebounceTimer.Tick += prompt.PollDecision;
                // Polling starts when the dialog is shown and stops when it has closed, so the
                // timer never outlives the dialog.
                dlg.Shown += prompt.StartPolling;
                if (!lan) dlg.Shown += prompt.StartLookup;
                dlg.FormClosing += prompt.ReleaseWindow;
                dlg.FormClosed += prompt.StopPolling;
                // ShowDialog blocks here until a choice or a close ends the dialog.
                dlg.ShowDialog(this);
            }
            finally { dlg.Dispose(); }
            // Closing the dialog without a choice gives "later", so the program is asked about
            // again.
            string pick = connection.Direction ?? "later";
            // The host name is handed back only for the "name" choice.
            if (pick == "name") DeviceName = host;
            return pick;
        }

        // A choice button's caption: the Windows shield in front when the choice needs an
        // administrator's approval, port 443 named for a certificate check that went to 443, and
        // broken into two lines when it does not fit the button.
        static string FormatRuleLabel(string label, int width, bool shield, bool https)
        {
            // The shield sign goes first when the choice needs an administrator, and " (80 + 443)"
            // is added only to the certificate-check caption when the check went to 443.
            string text = (shield ? "\U0001F6E1 " : "") + label + (https && label == "Allow certificate checks" ? " (80 + 443)" : "");
            // The text stays on one line when it fits into the button less 10 pixels of padding.
            if (TextRenderer.MeasureText(text, DialogFrame.Body).Width <= width - 10) return text;
            // The break falls on the last space at or before the middle. For example, "Allow
            // certificate checks (80 + 443)" has 35 characters, so the middle is 17, a space, and
            // the text becomes "Allow certificate" and "checks (80 + 443)".
            int middle = text.Length / 2, space = text.LastIndexOf(' ', middle);
            // When no space lies before the middle, the first space after it is used instead.
            if (space <= 0) space = text.IndexOf(' ', middle);
            // Text without any space is returned on one line.
            return space > 0 ? text.Substring(0, space) + "\n" + text.Substring(space + 1) : text;
        }

        // The first question of an Ask AI chat as it is sent: the question, Quametix's context and
        // whether the AI may look up this computer's data with the Quametix tools.
        private string BuildPrompt(string question, string context, bool mayLookUp)
        {
            // The context block and the tool note are added only when they apply, each after a
            // blank line.
            return question
                + (string.IsNullOrEmpty(context) ? "" : "\n\nCONTEXT FROM QUAMETIX (this computer):\n" + context)
                + (mayLookUp ? "\n\nYou may read this computer's Quametix data with the Quametix tools (read-only) - call about_quametix first if unsure." : "");
        }

        // ---------------- licence dialog links ----------------

        private void CopyFingerprint(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Clipboard errors, such as a clipboard held by another program, are swallowed, and
            // the status text changes only after the copy succeeded.
            try { Clipboard.SetText(LicenseManager.Fingerprint); statusLabel.Text = "fingerprint copied"; }
            catch { }
        }

        private void OpenManageLink(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // UseShellExecute opens the address with the default browser; without it the address
            // would be started as a program.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LicenseManager.ManageUrl) { UseShellExecute = true }); }
            catch { }
        }

        private void OpenEula(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The link's form owns the dialog when the sender is a control; otherwise this window
            // does.
            Control link = sender as Control;
            using (Form f = new Form { Text = "Quametix licence agreement", ClientSize = new Size(640, 520), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, ShowInTaskbar = false })
            {
                DialogFrame frame = DialogFrame.Create(f, "doc", f.Text, "The licence agreement of Quametix AI Security.");
                f.Controls.Add(new TextBox { Left = 12, Top = 10, Width = 616, Height = 460, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White,
                    Text = LicenceAgreement.EulaText.Replace("\r\n", "\n").Replace("\n", "\r\n") });
                Button close = new Button { Text = "Close", Width = 88, Height = 28, DialogResult = DialogResult.Cancel };
                f.Controls.Add(close);
                f.CancelButton = close;
                frame.AddTrailingButtons(new Control[] { close });
                frame.IsResizable = true;
                frame.Layout();
                f.ShowDialog(link != null ? link.FindForm() : this);
            }
        }

        // ---------------- incidents ----------------

        // The incident register as a report in the reports folder, kept current with the list
        // (DORA: the register is at hand also without Quametix).
        private void CopyReport(List<Incident> incidents)
        {
            // The report is rebuilt from the given list each time.
            string html = IncidentStore.BuildReport(incidents);
            string path = Path.Combine(SecurityReport.Folder, "incident-register.html");
            // An unchanged file is not written again, so frequent refreshes of the list do not
            // rewrite the report.
            if (File.Exists(path) && File.ReadAllText(path) == html) return;
            SecurityReport.SaveReportFile(html, "incident-register.html");
        }

        // ---------------- Cloudflare protection ----------------

        /// <summary>
        /// Inbound > Cloudflare protection: the API token (checked at Cloudflare), protection on /
        /// off, the IIS sites and their zones, sync now, the origin lock.
        /// </summary>
        private void ShowCloudflareSettings()
        {
            // Without the licence the plan dialog for "server" opens instead.
            if (!CloudflareSync.IsLicensed()) { ChangePlan("server", this); return; }
            // The state object holds the controls and the dialog, and its handlers read and update
            // them.
            FormState state = new FormState();
            state.Owner = this;
            state.Host = new DialogHolder();
            Form dlg = new Form { Text = "Cloudflare protection", ClientSize = new Size(760, 560), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, ShowInTaskbar = false };
            state.Host.Dialog = dlg;
            try
            {
                DialogFrame frame = DialogFrame.Create(dlg, "cloud", dlg.Text, "Attackers Quametix bans are blocked at Cloudflare too, before they reach this web server.");
                bool hasToken = CloudflareSync.HasToken;
                state.TitleLabel = new Label { Left = 12, Top = 10, Width = 736, Height = 20, Text = hasToken ? "Token: set (stored encrypted for this computer)" : "Token: not set", ForeColor = hasToken ? Color.FromArgb(0, 120, 0) : Color.DimGray };
                dlg.Controls.Add(state.TitleLabel);
                dlg.Controls.Add(new Label { Left = 12, Top = 38, Width = 150, Height = 20, Text = "New API token:" });
                // The new token is typed hidden, like a password.
                state.SearchBox = new TextBox { Left = 164, Top = 35, Width = 400, UseSystemPasswordChar = true };
                dlg.Controls.Add(state.SearchBox);
                state.CheckTokenButton = new Button { Text = "Check token", Left = 572, Top = 33, Width = 176, Height = 28 };
                dlg.Controls.Add(state.CheckTokenButton);
                state.ShowClosedBox = new CheckBox { Left = 12, Top = 68, Width = 560, Height = 22, Text = "Protect my sites at Cloudflare (the protection service syncs every " + CloudflareSync.SyncIntervalMinutes + " minutes)", Checked = CloudflareSync.On };
                dlg.Controls.Add(state.ShowClosedBox);
                state.CancelButton = new Button { Text = "Remove token", Left = 572, Top = 64, Width = 176, Height = 28, Enabled = hasToken };
                dlg.Controls.Add(state.CancelButton);
                state.CountLabel = new Label { Left = 12, Top = 98, Width = 736, Height = 70, UseMnemonic = false };
                dlg.Controls.Add(state.CountLabel);
                state.ResultsList = new ListView { Left = 12, Top = 172, Width = 736, Height = 200, View = View.Details, FullRowSelect = true, HideSelection = false };
                foreach (string column in new[] { "Site", "Host name", "Zone", "Proxied", "Rule" }) state.ResultsList.Columns.Add(column, column == "Host name" ? 220 : 120);
                dlg.Controls.Add(state.ResultsList);
                dlg.Controls.Add(new Label { Left = 12, Top = 380, Width = 120, Height = 20, Text = "Origin lock:", Font = new Font(DialogFrame.Body, FontStyle.Bold) });
                state.HintLabel = new Label { Left = 12, Top = 402, Width = 736, Height = 48, UseMnemonic = false };
                dlg.Controls.Add(state.HintLabel);
                Button lockOn = new Button { Text = "Origin lock...", Left = 12, Top = 454, Width = 150, Height = 28 };
                Button lockOff = new Button { Text = "Undo origin lock", Left = 170, Top = 454, Width = 150, Height = 28 };
                state.PrintButton = new Button { Text = "Update Cloudflare's address list", Left = 328, Top = 454, Width = 240, Height = 28 };
                state.ExportButton = new Button { Text = "Sync now", Left = 576, Top = 454, Width = 172, Height = 28 };
                dlg.Controls.Add(lockOn); dlg.Controls.Add(lockOff); dlg.Controls.Add(state.PrintButton); dlg.Controls.Add(state.ExportButton);
                state.StatusLabel = new Label { Left = 12, Top = 490, Width = 736, Height = 40, UseMnemonic = false };
                dlg.Controls.Add(state.StatusLabel);

                // The callbacks are wired before the first refresh, so the refresh calls below can
                // use them.
                state.OnResults = state.ShowRules;
                state.RowBuilder = ToRecordRows;
                state.OnRefresh = state.RefreshTokenStatus;
                state.OnClose = state.RefreshProtectionStatus;
                state.OnConfirm = state.RunBusy;
                state.CheckTokenButton.Click += state.CheckToken;
                state.CancelButton.Click += state.RemoveToken;
                state.ExportButton.Click += state.SyncNow;
                state.PrintButton.Click += state.LoadAddressList;
                lockOn.Click += state.EnableOriginLock;
                lockOff.Click += state.DisableOriginLock;
                state.RefreshTokenStatus();
                state.RefreshProtectionStatus();
                // Each text line is split into a record, only complete records are kept, and they
                // are normalised before being shown as rows.
                state.ShowRules(CloudflareSync.GetErrors().Select(SplitRecord).Where(HasFullRecord).Select(NormalizeRecord));

                Button ok = new Button { Text = "OK", Width = 88, Height = 28, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", Width = 88, Height = 28, DialogResult = DialogResult.Cancel };
                dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                frame.AddTrailingButtons(new Control[] { cancel, ok });
                frame.IsResizable = true;
                frame.Layout();
                // Cancel or closing the dialog saves nothing.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string token = state.SearchBox.Text.Trim();
                bool on = state.ShowClosedBox.Checked;
                // Viewer mode blocks only when a token was typed or the switch changed; a plain OK
                // changes nothing and passes.
                if ((token.Length > 0 || on != CloudflareSync.On) && BlockIfViewerMode()) return;
                // A typed token is saved first, even when the switch stays as it was.
                if (token.Length > 0) CloudflareSync.Token = token;
                // With no new token and an unchanged switch there is nothing more to record.
                if (on == CloudflareSync.On && token.Length == 0) return;
                bool wasOn = CloudflareSync.On;
                CloudflareSync.On = on;
                SettingsStore.RecordSettingChange("Cloudflare protection: " + (on ? "on" : "off") + (token.Length > 0 ? ", new token" : ""));
                // When protection is switched off and a token exists, UpdateStatus runs on a
                // thread-pool thread with that token, so the window does not wait for it.
                if (wasOn && !on && CloudflareSync.HasToken)
                {
                    ProtectionStatusUpdater updater = new ProtectionStatusUpdater();
                    updater.Owner = state;
                    updater.Host = state.Host;
                    updater.Token = CloudflareSync.Token;
                    System.Threading.ThreadPool.QueueUserWorkItem(updater.UpdateStatus);
                }
                // The status bar gives the sync interval when protection is on.
                statusLabel.Text = on ? "Cloudflare protection on - the protection service syncs within " + CloudflareSync.SyncIntervalMinutes + " minutes" : "Cloudflare protection off";
            }
            finally { dlg.Dispose(); }
        }

        // ---------------- Quametix network list ----------------

        /// <summary>
        /// Inbound > Quametix network list: on / off, the state of the list, update now, and "is
        /// this address on the list?".
        /// </summary>
        private void ShowNetworkListDialog()
        {
            // The state holder and the control panel are linked, so the panel's handlers can reach
            // the dialog.
            ListDialogState holder = new ListDialogState();
            ListDialogControls panel = new ListDialogControls();
            panel.parentHolder = holder;
            Form dlg = new Form { Text = "Quametix network list", ClientSize = new Size(620, 360), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
            holder.ParentWindow = dlg;
            try
            {
                DialogFrame frame = DialogFrame.Create(dlg, "shield", dlg.Text, "Attacker addresses seen by at least two independent Quametix customers, blocked inbound here.");
                // The list is on unless NetworkList is stored as 0.
                bool on = ProtectionSettings.GetInt("NetworkList", 1) != 0;
                CheckBox onBox = new CheckBox { Left = 12, Top = 10, Width = 596, Height = 22, Checked = on, Text = "Block the addresses of the Quametix network list (inbound, separate rules 'Quametix Network list N (in)')" };
                dlg.Controls.Add(onBox);
                // The label shows the list's current state from NetworkList.Describe.
                panel.updateLabel = new Label { Left = 12, Top = 40, Width = 596, Height = 70, UseMnemonic = false, Text = NetworkList.Describe() };
                dlg.Controls.Add(panel.updateLabel);
                Button update = new Button { Text = "Update now", Left = 12, Top = 114, Width = 140, Height = 28 };
                dlg.Controls.Add(update);
                panel.statusLabel = new Label { Left = 160, Top = 118, Width = 448, Height = 36, UseMnemonic = false, ForeColor = Color.DimGray };
                dlg.Controls.Add(panel.statusLabel);
                dlg.Controls.Add(new Label { Left = 12, Top = 166, Width = 596, Height = 20, Text = "Is an address on the list - and is it blocked here?" });
                panel.inputBox = new TextBox { Left = 12, Top = 190, Width = 300 };
                dlg.Controls.Add(panel.inputBox);
                Button check = new Button { Text = "Check", Left = 320, Top = 188, Width = 100, Height = 28 };
                dlg.Controls.Add(check);
                panel.resultLabel = new Label { Left = 12, Top = 222, Width = 596, Height = 80, UseMnemonic = false };
                dlg.Controls.Add(panel.resultLabel);
                // Update and Check work while the dialog is open and are not undone by Cancel.
                update.Click += panel.RequestUpdate;
                check.Click += panel.CheckInput;
                Button ok = new Button { Text = "OK", Width = 88, Height = 28, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", Width = 88, Height = 28, DialogResult = DialogResult.Cancel };
                dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
                dlg.CancelButton = cancel;
                frame.AddTrailingButtons(new Control[] { cancel, ok });
                frame.Layout();
                // Only an OK with a changed check box, given administrator rights, is saved.
                if (dlg.ShowDialog(this) != DialogResult.OK || onBox.Checked == on || BlockIfViewerMode()) return;
                ProtectionSettings.SetInt("NetworkList", onBox.Checked ? 1 : 0);
                SettingsStore.RecordSettingChange("Quametix network list: " + (onBox.Checked ? "on" : "off"));
                // The service is asked over the pipe with a 5000 argument, and when it gives no
                // answer the window starts the refresh itself.
                if (PipeClient.SendRequest("netlist_update", null, 5000) == null) NetworkList.RequestRefresh();
                statusLabel.Text = "Quametix network list " + (onBox.Checked ? "on" : "off");
            }
            finally { dlg.Dispose(); }
        }
    }
}
