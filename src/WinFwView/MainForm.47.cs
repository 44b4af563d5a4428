/*
 * Collects the main window's small helpers. Accessors read ListView rows by fixed sub-item columns
 * and Tag timestamps, and formatters turn findings, bans, alerts, keys and sessions into display
 * text. Hardening steps run through netsh, sc.exe and the service controller, and click handlers
 * act on the selected watched-port session. Fix steps share the _fixErrors list, adding a prefixed
 * message under a lock whenever a helper returns non-null text, so concurrent callers can report
 * into one place. File-change events restart WatcherTimer and its tick stops it before notifying,
 * so a burst of changes yields a single NotifyNewEvents call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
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
        /// The row's Tag must hold a boxed DateTime, or the cast fails.
        /// </summary>
        static DateTime GetRowTimestamp(ListViewItem li) { return (DateTime)li.Tag; }
        /// <summary>
        /// Reads the hits column (sub-item 5). Text that does not parse leaves n at 0, so "" gives
        /// 0 and "12" gives 12.
        /// </summary>
        static int GetRowHits(ListViewItem li) { int n; int.TryParse(li.SubItems[5].Text, out n); return n; }
        /// <summary>
        /// Needs at least eight sub-items and matches the status column by prefix only.
        /// </summary>
        static bool IsAutoBanned2(ListViewItem li) { return li.SubItems[7].Text.StartsWith("auto-banned"); }
        static DateTime GetChangeTime(FirewallChange c) { return c.Utc; }
        static bool IsChangeAlert(FirewallChange c) { return c.Alert; }
        /// <summary>
        /// Matches on the service column (sub-item 4) by its "FTP (" prefix.
        /// </summary>
        static bool IsFtpRow(ListViewItem li) { return li.SubItems[4].Text.StartsWith("FTP ("); }
        static DateTime GetRowTime(ListViewItem li) { return (DateTime)li.Tag; }
        static string GetServerTitle(FtpServerInfo server) { return server.Title; }
        static bool IsEntryActive(ProgramState state) { return state.Active; }
        /// <summary>
        /// Needs an array of at least two elements and checks only the second.
        /// </summary>
        static bool HasUntilSuffix(string[] c) { return c[1].Contains(" - until "); }
        static string EntryMatchesSelectedKey(KeyValuePair<string, bool> definition) { return definition.Key; }
        /// <summary>
        /// For {"a", "b"} this returns "a - b".
        /// </summary>
        static string JoinPairText(string[] route) { return route[0] + " - " + route[1]; }
        static bool IsUnderAttack(BanRecord b) { return b.UnderAttack; }
        /// <summary>
        /// Any failure to launch the browser is swallowed, so the click never raises.
        /// </summary>
        static void OpenQuametixSite(object s, LinkLabelLinkClickedEventArgs ev) { try { Process.Start("https://quametix.example"); } catch { } }
        static void OpenIpInfoSite(object s, LinkLabelLinkClickedEventArgs ev) { try { Process.Start("https://ipinfo.io"); } catch { } }

        void OnViewReload(object sender, EventArgs e) { OpenHelp(); }
        void OnViewRefresh(object sender, EventArgs e) { OpenHelp(); }

        /// <summary>
        /// A null domain works only for SID types that are not domain-relative.
        /// </summary>
        static SecurityIdentifier GetSid(WellKnownSidType sid) { return new SecurityIdentifier(sid, null); }

        /// <summary>
        /// Severity 3 marks blocked findings and 2 marks warnings, the same scale CompareByPriority
        /// sorts on.
        /// </summary>
        static bool IsBlockedRow(Finding r) { return r.Severity == 3; }
        static bool IsWarningRow(Finding r) { return r.Severity == 2; }

        /// <summary>
        /// Turns off the 6to4, Teredo and ISATAP tunnel interfaces, each through its own netsh
        /// call.
        /// </summary>
        static void DisableTunnelInterfaces()
        {
            RunNetsh2("interface 6to4 set state disabled");
            RunNetsh2("interface teredo set state disabled");
            RunNetsh2("interface isatap set state disabled");
        }

        /// <summary>
        /// Shows only the local hour and minute of ValidUntil, so program "x" ending at 14:05 gives
        /// "x until 14:05" with no date.
        /// </summary>
        static string FormatBanLabel(FilterRule r) { return r.Program + " until " + DateTimeConvert.ToLocal(r.ValidUntil).ToString("HH:mm"); }
        /// <summary>
        /// True when ApprovalStore.PublicAddresses finds at least one public address in the rule's
        /// remote IP field.
        /// </summary>
        static bool HasRemoteHosts(FwRule r) { return ApprovalStore.PublicAddresses(r.RemoteIp).Count > 0; }
        static bool IsHostFlagged(FirewallRule r) { return r.Enabled; }
        static IEnumerable<string> GetRemoteHosts(FwRule r) { return ApprovalStore.PublicAddresses(r.RemoteIp); }
        static IEnumerable<string> GetRemoteAddresses(FwRule r) { return ApprovalStore.PublicAddresses(r.RemoteIp); }
        /// <summary>
        /// The direction test ignores case, so "out" and "OUT" also match.
        /// </summary>
        static bool IsLsassOutbound(FwRule r) { return OutboundGuard.IsLsass(r.Program) && string.Equals(r.Dir, "Out", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Stops the Spooler service if it is not already stopped, then sets its start type to
        /// disabled. The catch covers a missing service, denied access or the 30-second wait timing
        /// out, so the disable step still runs after any of them.
        /// </summary>
        static void DisablePrintSpooler()
        {
            try
            {
                using (var sc = new ServiceController("Spooler"))
                {
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
            }
            catch { }
            // sc.exe needs the space after "start=".
            RunProcessQuietly("sc.exe", "config Spooler start= disabled");
        }

        static bool IsExternalConn(Conn e) { return !IsLoopbackAddress(ToSafeDisplayText(e.Local)); }
        static int GetConnLocalPort(Conn e) { return e.LocalPort; }
        /// <summary>
        /// Name "Web" with LocalPort "80" gives "\"Web\" (port 80)". An empty port or "Any" adds no
        /// suffix.
        /// </summary>
        static string FormatRuleLabel2(FwRule r) { return "\"" + r.Name + "\"" + (string.IsNullOrEmpty(r.LocalPort) || r.LocalPort == "Any" ? "" : " (port " + r.LocalPort + ")"); }
        static string DescribeConnEndpoint(Conn e)
        {
            string rc = ToSafeDisplayText(e.Local);
            return e.Proto + "/" + e.LocalPort + (rc == "0.0.0.0" || rc == "::" || rc == "*" ? " (ALL interfaces - unconstrained)" : " (" + rc + ")");
        }
        /// <summary>
        /// Marshals AllowEssentialTraffic onto the window's thread.
        /// </summary>
        void ApplyBlockPolicy() { RunOnUiThread(new Action(AllowEssentialTraffic)); }
        static void EnableAutoMode() { UnderAttackMode.AutoOn = true; }
        /// <summary>
        /// EnableLogging returns null on success and warning text otherwise, and only the warning
        /// is recorded.
        /// </summary>
        void RecordPowerShellCheckError()
        {
            string warn = ScriptBlockPolicy.EnableLogging("the security check");
            if (warn != null) { lock (_fixErrors) _fixErrors.Add("PowerShell logging: " + warn); }
        }
        void RecordPowerShellLogError()
        {
            string warn = ScriptBlockPolicy.DisableLogging();
            if (warn != null) { lock (_fixErrors) _fixErrors.Add("PowerShell logging: " + warn); }
        }

        /// <summary>
        /// Rejects names that start with "@" or contain "ms-resource", since those are resource
        /// references rather than readable names.
        /// </summary>
        static bool HasDisplayableName(FwRule r) { return !string.IsNullOrEmpty(r.Name) && !r.Name.StartsWith("@") && r.Name.IndexOf("ms-resource", StringComparison.OrdinalIgnoreCase) < 0; }
        static bool HasDuplicateGroup(IGrouping<string, FwRule> g) { return g.Count() > 1; }
        static string GetGroupName(IGrouping<string, FwRule> g) { return g.First().Name; }
        /// <summary>
        /// A group of three rules with the same key reports two extras.
        /// </summary>
        static int GetGroupExtraCount(IGrouping<string, FwRule> g) { return g.Count() - 1; }
        /// <summary>
        /// Expands variables such as %ProgramFiles% before testing whether users can write to the
        /// path.
        /// </summary>
        static bool IsProgramPathMatch(FwRule r) { return IsWritableByUsers(Environment.ExpandEnvironmentVariables(r.Program)); }
        /// <summary>
        /// Lists at most twelve rules. Fifteen rules give twelve lines plus "  ... and 3 more",
        /// while exactly twelve add no tail.
        /// </summary>
        static string AskAi(List<FwRule> g)
        {
            return string.Join("\n", g.Take(12).Select<FwRule, string>(FormatRuleLine).ToArray())
                + (g.Count > 12 ? "\n  ... and " + (g.Count - 12) + " more" : "");
        }

        /// <summary>
        /// Removes each listed rule and records failures in _fixErrors. A new ForgetDomainCommand
        /// is built per rule, so each queued ForgetName call keeps its own expanded program path.
        /// </summary>
        void BuildReport(List<FwRule> rules)
        {
            foreach (FwRule r in rules)
            {
                // Only rules whose name carries this allow-out prefix have their program forgotten
                // as well.
                if (r.Name.StartsWith("Quametix Allow out "))
                {
                    ForgetDomainCommand command = new ForgetDomainCommand();
                    command.Owner = this;
                    command.Name7 = Environment.ExpandEnvironmentVariables(r.Program);
                    RunOnUiThread(new Action(command.ForgetName));
                }
                // Rules already gone are skipped, so no error is recorded for them. DeleteRule
                // returns null on success.
                string msg = FirewallHelper.CountRulesNamed(r.Name) > 0 ? FirewallHelper.DeleteRule(r) : null;
                if (msg != null) { lock (_fixErrors) { _fixErrors.Add(r.Name + ": " + msg); } }
            }
        }

        static string GetProgramDisplayName(FwRule r) { return GetUserFolderName(Environment.ExpandEnvironmentVariables(r.Program)); }
        static bool HasText(string s) { return s != null; }
        static bool IsNotNullText(string s) { return s != null; }
        /// <summary>
        /// Disable returns null on success. A non-null message is stored with the "Private DNS: "
        /// prefix.
        /// </summary>
        void RecordDnsOverTlsError()
        {
            string msg = SafeDnsSwitcher.Disable();
            if (msg != null) { lock (_fixErrors) _fixErrors.Add("Private DNS: " + msg); }
        }
        static string GetDnsEntryName(SafeDnsSwitcher.AdapterState state) { return state.AdapterName; }
        static IEnumerable<string> GetDnsEntryServers(SafeDnsSwitcher.AdapterState state) { return state.DnsServers; }
        void RecordDnsResolverError()
        {
            string msg = SafeDnsSwitcher.Enable();
            if (msg != null) { lock (_fixErrors) _fixErrors.Add("Private DNS: " + msg); }
        }
        /// <summary>
        /// Sorts by descending severity. For a=2 and b=3 the result is 1, so severity 3 comes
        /// first.
        /// </summary>
        static int CompareByPriority(Finding a, Finding b) { return b.Severity - a.Severity; }

        /// <summary>
        /// The essential allowances and this program's own allowance are added before
        /// public-profile outbound blocking is switched on, so they already exist when the block
        /// takes effect.
        /// </summary>
        void AllowEssentialTraffic()
        {
            outboundGuard.AllowEssentials();
            outboundGuard.Allow(Application.ExecutablePath);
            OutboundGuard.SetProfileBlockOutbound("public", true);
            UpdateOutboundGuardState();
        }
        static string FormatRuleLine(FwRule r) { return "  " + r.Name + "  ->  " + r.Program; }
        ProgressTracker GetCurrentRow() { return SourceRows.Current; }

        static bool IsCriticalRow(Finding r) { return r.Severity == 3; }
        static bool IsWarningLevelRow(Finding r) { return r.Severity == 2; }
        static bool HasDetailText(Finding r) { return r.Action != null; }
        static bool HasNoteText(Finding r) { return r.Tooltip != null; }
        void ReloadAllRows() { RunScan(true); }
        static string GetRowLabel(Finding r) { return r.Status; }
        static string GetRowTitle(Finding r) { return r.Status; }
        void RefreshRuleMap2() { RuleMap.Refresh(); }
        static string GetRowDetail(Finding r) { return r.Status; }
        static string GetRowNote(Finding r) { return r.Status; }

        static IEnumerable<string> ExtractQuotedValues(string text)
        {
            // Captures the non-empty text between double quotes, so `a "x" b "y"` yields x and y,
            // and "" is skipped.
            return Regex.Matches(text, "\"([^\"]+)\"").Cast<Match>().Select<Match, string>(GetFirstGroup);
        }
        static string ExtractKeyPrefix(string text)
        {
            // A missing ": " or one at position 0 returns null. "\"Rule\": text" returns Rule.
            int index = text.IndexOf(": ", StringComparison.Ordinal);
            return index <= 0 ? null : text.Substring(0, index).Trim('"');
        }
        /// <summary>
        /// A null or empty name short-circuits before any rule lookup.
        /// </summary>
        static bool HasResolvedPath(string name) { return !string.IsNullOrEmpty(name) && FirewallHelper.FindRule(name) != null; }
        /// <summary>
        /// Every digit run becomes one "#", so "port 8080 rule 2" becomes "port # rule #".
        /// </summary>
        static string MaskNumbers(string text) { return Regex.Replace(text, "\\d+", "#"); }
        static string PassThroughText(string text) { return text; }
        static string GetFirstGroup(Match m) { return m.Groups[1].Value; }
        /// <summary>
        /// DateTime.MinValue marks an unset time and shows as "-".
        /// </summary>
        static string FormatTimestamp(DateTime t) { return t == DateTime.MinValue ? "-" : DateTimeConvert.ToLocal(t).ToString("yyyy-MM-dd HH:mm:ss"); }
        /// <summary>
        /// Cancels closing only when an item was clicked, so several items can be toggled in one
        /// go. Clicking outside or pressing Escape still closes the menu.
        /// </summary>
        static void KeepDropDownOpen(object sender, ToolStripDropDownClosingEventArgs ev) { if (ev.CloseReason == ToolStripDropDownCloseReason.ItemClicked) ev.Cancel = true; }
        static bool IsScopeName(string s) { return s == "lan" || s == "internet"; }

        void PollFirewallLog()
        {
            // Poll failures are swallowed, and the sort flag is reset either way.
            try { firewallLog.PollSince(); }
            catch { }
            IsSortDescending = false;
        }
        void ReloadBans() { RefreshServiceStatus(false); }
        static bool IsNotNull(string s) { return s != null; }

        static Button CreateActionButton(string text, Action onClick)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = 90;
            // The lambda captures onClick, so each button runs its own action.
            button.Click += (s, e) => onClick();
            return button;
        }
        static string GetSubItemText2(ListViewItem.ListViewSubItem sub) { return sub.Text; }

        /// <summary>
        /// Exceptions from starting the check are swallowed.
        /// </summary>
        void OnRunCheckClicked(object sender, EventArgs e) { try { StartCheck2(true); } catch { } }
        void OnDetailsClicked2(object sender, EventArgs e) { RunNotificationChecks(); }
        void OnTimerTick(object sender, EventArgs e)
        {
            // Stopping first makes each tick a one-shot after the last restart.
            WatcherTimer.Stop();
            try { NotifyNewEvents(); } catch { }
        }
        void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // BeginInvoke moves the restart onto the window's thread. Its failure, for example
            // before the handle exists, is swallowed.
            try { BeginInvoke(new Action(RestartRefreshTimer)); } catch { }
        }
        /// <summary>
        /// Stopping and starting resets the countdown, so each new change pushes the tick back.
        /// </summary>
        void RestartRefreshTimer() { WatcherTimer.Stop(); WatcherTimer.Start(); }

        bool IsBanNewer(BanRecord b) { return DateTimeConvert.ToUtc(b.Banned) > LastRepaint; }
        static DateTime GetBanTime(BanRecord b) { return DateTimeConvert.ToUtc(b.Banned); }

        /// <summary>
        /// Minutes count from midnight, so 90 gives 01:30 today. ShowUpDown replaces the calendar
        /// with a spinner.
        /// </summary>
        static DateTimePicker CreateTimePicker(int minutes)
        {
            DateTimePicker picker = new DateTimePicker();
            picker.Format = DateTimePickerFormat.Custom;
            picker.CustomFormat = "HH:mm";
            picker.ShowUpDown = true;
            picker.Width = 70;
            picker.Value = DateTime.Today.AddMinutes(minutes);
            return picker;
        }
        static int IdentityInt(int n) { return n; }
        static int IdentityValue(int n) { return n; }

        void ResetFilterAndFocus()
        {
            RevealWindow(null);
            // Warnings are shown only when the window can take focus.
            if (CanFocus) ShowPhishingWarnings();
        }

        static string GetHostMessage(FirewallRule r) { return r.RuleName; }
        static string GetHostLabel(FirewallRule r) { return r.RuleName; }
        /// <summary>
        /// Shows Path as stored, unlike FormatBanWithHost, which masks it.
        /// </summary>
        static string FormatBanSummary(FilterRule r) { return r.Program + " " + r.Path + " until " + DateTimeConvert.ToLocal(r.ValidUntil).ToString("HH:mm"); }
        static DateTime GetEntryGroupCount(ConnectionSession s) { return s.StartedAt; }
        static string FormatEventLine(ConnectionSession s)
        {
            return DateTimeConvert.ToLocal(s.StartedAt).ToString("MM-dd HH:mm") + " " + s.ProcessName + " "
                + (s.UseCurrentTime ? "(open)" : ApprovalStore.FormatDuration(s.EndedAt - s.StartedAt)) + " " + s.State;
        }
        static string GetHostNote(FirewallRule r) { return r.RuleName; }
        static string GetHostDetail(FirewallRule r) { return r.RuleName; }
        void ReloadRuleMap() { RuleMap.Refresh(); }
        static string FormatCount(FirewallRuleSpec spec) { return spec.Port.ToString(CultureInfo.InvariantCulture); }
        static string GetAddressCount(PeerKey key) { return key.PeerName; }
        bool IsAddressBanned(string ip) { return banStore.IsBanned(ip); }
        static bool GetLoginCount(PeerKey key) { return !key.IsNew; }
        static int GetPortNumber(FirewallRuleSpec spec) { return spec.Priority; }
        static DateTime GetAlertTime(WatchService.AlertEntry alert) { return alert.Time; }
        static bool HasLength(string s) { return s.Length > 0; }
        static DateTime GetTimestamp(WatchService.UnlockEntry unlock) { return unlock.Time; }

        void ShowTcpConnections()
        {
            RevealWindow(null);
            ShowDeviceApproval("", "TCP");
        }
        void ToggleView() { StartCheck2(false); }
        void OnActionRequested(object sender, EventArgs e) { ShowConnectionDetail(); }
        void OnSessionSelected(object sender, EventArgs e)
        {
            ConnectionSession session = GetSelectedConnection();
            // With nothing selected this passes empty port text and "TCP".
            ShowDeviceApproval(session != null ? session.PacketsIn.ToString(CultureInfo.InvariantCulture) : "", session != null ? session.Protocol : "TCP");
        }
        void OnHelpClicked(object sender, EventArgs e) { AcceptAndWatch(); }
        /// <summary>
        /// Viewer mode stops here. Otherwise the port and protocol come from the selected session,
        /// or from PickPort when none is selected. Cancelling the prompt or the confirmation leaves
        /// everything unchanged, and on OK the port is switched off with false and the watch list
        /// is reloaded.
        /// </summary>
        void OnClosePortClicked(object sender, EventArgs e)
        {
            if (BlockIfViewerMode()) return;
            int port;
            string protocol;
            ConnectionSession session = GetSelectedConnection();
            if (session != null)
            {
                port = session.PacketsIn;
                protocol = session.Protocol;
            }
            else if (!PickPort("Close port", out port, out protocol)) return;
            if (MessageDialogs.ShowWithDetails(this, "Close " + ApprovalStore.PortLabel(port) + " to the internet?\n\nOnly this computer's LAN and VPN networks can reach it afterwards. An accepted risk and device approval for it end; phone grants end.", "Close port", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, "Close port") != DialogResult.OK) return;
            ApplyPortMode(this, port, protocol, false);
            RefreshWatchList();
        }
        void OnApproveClicked(object sender, EventArgs e)
        {
            ConnectionSession session = GetSelectedConnection();
            if (session != null) ConfirmOwnership(this, session.ProcessName, session.RemoteAddress);
        }
        void OnAcceptRiskClicked(object sender, EventArgs e)
        {
            ConnectionSession session = GetSelectedConnection();
            // The label joins PortLabel for the session's port with " session from " and the
            // process name.
            if (session != null) BanSession(this, session.ProcessName, session.PacketsIn, session.Protocol, ApprovalStore.PortLabel(session.PacketsIn) + " session from " + session.ProcessName);
        }
        void OnAskAssistantClicked(object sender, EventArgs e) { OpenAskAi("Look at my watched ports: is any session suspicious, is a port better closed or put on device approval, and what should I do?", BuildWatchReport(false), null); }
        void OnBlockAddressClicked(object sender, EventArgs e)
        {
            ConnectionSession session = GetSelectedConnection();
            if (session != null) StartWhois(session.ProcessName);
        }
        void OnUnblockAddressClicked(object sender, EventArgs e)
        {
            ConnectionSession session = GetSelectedConnection();
            if (session != null) FilterLogByAddress(session.ProcessName);
        }
        void OnAcceptSessionRisk(object sender, EventArgs e)
        {
            ConnectionSession session = GetSelectedConnection();
            if (session != null) BanSession(this, session.ProcessName, session.PacketsIn, session.Protocol, ApprovalStore.PortLabel(session.PacketsIn) + " session from " + session.ProcessName);
        }
        void OnApproveSession(object sender, EventArgs e)
        {
            ConnectionSession session = GetSelectedConnection();
            if (session != null) ConfirmOwnership(this, session.ProcessName, session.RemoteAddress);
        }
        static bool IsNonEmpty2(string s) { return !string.IsNullOrEmpty(s); }
        static bool IsHostAlerted(FirewallRule r) { return r.Enabled; }
        static string FormatBanWithHost(FilterRule r) { return r.Program + " " + ApprovalStore.MaskAddress(r.Path) + " until " + DateTimeConvert.ToLocal(r.ValidUntil).ToString("HH:mm"); }
        static DateTime GetAlertMoment(WatchService.AlertEntry alert) { return alert.Time; }
        static string FormatAlertLine(WatchService.AlertEntry alert)
        {
            // Severity 3 or above prints HIGH and anything lower prints MEDIUM, so 2 gives MEDIUM.
            return "  " + DateTimeConvert.ToLocal(alert.Time).ToString("MM-dd HH:mm") + "  " + (alert.Severity >= 3 ? "HIGH" : "MEDIUM") + "  " + alert.Text;
        }
        static string FormatBanDetail(FilterRule r)
        {
            // Mode is added only when non-empty, and this form shows the full local date, not just
            // the time.
            return r.Program + " " + r.Path + (r.Mode.Length > 0 ? " (" + r.Mode + ")" : "") + " until " + DateTimeConvert.ToLocal(r.ValidUntil).ToString("yyyy-MM-dd HH:mm");
        }
        /// <summary>
        /// MinValue dates print "?" for creation and "never" for last use. Tag, Alias and Notes add
        /// text only when non-empty, and Notes appear only together with Alias.
        /// </summary>
        static string FormatKeySummary(PeerKey key)
        {
            return key.Address
                + (key.IsNew ? " (BLOCKED)" : "")
                + ", key: " + key.KeyText
                + (key.Tag.Length > 0 ? " " + ApprovalStore.KeyFingerprint(key.Tag) : "")
                + ", created " + (key.EnrolledAt == DateTime.MinValue ? "?" : DateTimeConvert.ToLocal(key.EnrolledAt).ToString("yyyy-MM-dd"))
                + ", last used " + (key.LastSeen == DateTime.MinValue ? "never" : DateTimeConvert.ToLocal(key.LastSeen).ToString("yyyy-MM-dd HH:mm"))
                + (key.Alias.Length > 0 ? ", last " + key.Alias + (key.Notes.Length > 0 ? " " + key.Notes : "") : "");
        }
        static string FormatPortLabel(HostEntry entry) { return entry.Host + (entry.Reason.Length > 0 ? " " + entry.Reason : ""); }
        static bool HasContent(string s) { return s.Length > 0; }

        void OnScanToggleClicked(object sender, EventArgs e)
        {
            if (simpleView) ShowProgramsPage(); else SelectTreeNode("conns");
        }
        void OnClearClicked(object sender, EventArgs e) { ShowPrivacyDialog(); }
        void OnExportClicked(object sender, EventArgs e) { ShowPrivateDnsDialog(); }
        void OnDeleteClicked(object sender, EventArgs e) { ShowPublicWifiDialog(); }
        void OnApplyClicked(object sender, EventArgs e) { ShowLockdownDialog(); }
        void OnResetClicked(object sender, EventArgs e) { ShowAbuseReportingDialog(); }
        void OnOpenFirewallClicked(object sender, EventArgs e) { ProblemReporter.ShowSettingsDialog(this); }
        void OnFilterClicked(object sender, EventArgs e) { ShowSentLogDialog(); }
        void OnSettingsClicked(object sender, EventArgs e) { ShowHistoryDialog(); }

        static string GetAdapterName(NetworkInterface nic) { return nic.Name; }
        static AdapterInfo CreateAdapterInfo(NetworkInterface nic)
        {
            AdapterInfo info = new AdapterInfo();
            info.Text = nic.Id;
            info.Category = nic.Name;
            // IsActive is true only for Wi-Fi adapters.
            info.IsActive = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
            return info;
        }

        void OnOpenFolderClicked(object s, EventArgs e)
        {
            try
            {
                // Quoting the folder keeps paths with spaces intact, and a launch error goes to
                // the status label.
                Process.Start("explorer.exe", "\"" + SentLog.MainDirectory + "\"");
            }
            catch (Exception ex) { statusLabel.Text = ex.Message; }
        }

        static string GetFileSizeText(string path)
        {
            // Size is in kilobytes, rounded with the current culture's N0 format, so 3000 bytes
            // gives "3 KB". A missing file gives "none yet" and a read error gives "?".
            try { return File.Exists(path) ? (new FileInfo(path).Length / 1024.0).ToString("N0") + " KB" : "none yet"; }
            catch { return "?"; }
        }
        static List<string> ReadUnsupported(ProgressTracker tracker) { throw new InvalidOperationException("boom"); }
        static string BuildPortLabel(KeyValuePair<string, bool> definition) { return definition.Key; }
        static string GetRecordKey(HoursOfUseService.ScheduledRule rule) { return rule.Key; }
        static string TrimText2(string s) { return s.Trim(); }
        /// <summary>
        /// Skips blank lines and lines starting with "#".
        /// </summary>
        static bool IsDataLine(string s) { return s.Length > 0 && !s.StartsWith("#"); }
        void ShowOverview2() { ShowPage2("Overview"); }
        void OnHelpRequested(object sender, EventArgs e) { UpdateButtons(); }
    }
}
