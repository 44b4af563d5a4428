/*
 * Holds the shared lookup tables, small helper types and thin event handlers of the main window,
 * plus a crash detector for the window process. ExitHelper leaves a heartbeat file that is
 * rewritten every 30 seconds and deleted on a clean stop. A file still present at the next start,
 * with no matching live process, is logged as an unclean exit. The static constructor fills the
 * label, key and colour arrays that other parts of the form index into. A refresh timer reloads
 * only the visible page, each page on its own interval. Nested worker and handler classes reach
 * back into the form through an Owner field.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Diagnostics;
using System.ComponentModel;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        internal static class ExitHelper
        {
            /// <summary>
            /// Cached full path of the heartbeat file; GetStatePath computes it on first use and
            /// returns the same string after that.
            /// </summary>
            static string statePath;
            /// <summary>
            /// Rewrites the heartbeat every 30 seconds once StartTracking has run; StopTracking
            /// disposes it.
            /// </summary>
            static System.Threading.Timer heartbeatTimer;
            /// <summary>
            /// UTC start time of this window, written unchanged into every heartbeat so a later
            /// start can report when the ended window began.
            /// </summary>
            static DateTime startedAtUtc;

            /// <summary>
            /// Builds the path under the per-user local application data folder, so each Windows
            /// user has their own heartbeat file.
            /// </summary>
            static string GetStatePath()
            {
                if (statePath == null)
                    statePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quametix", "window-run.txt");
                return statePath;
            }

            /// <summary>
            /// Must run once at window start, before StopTracking. It first checks for a leftover
            /// file from the previous window and then starts this window's own heartbeat. Every
            /// error is swallowed, so a failure to track never blocks the window from opening.
            /// </summary>
            public static void StartTracking()
            {
                try
                {
                    string path = GetStatePath();
                    // The folder may not exist on a first run, and File.Exists/WriteAllText below
                    // need it.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (File.Exists(path))
                    {
                        // The expected format is "pid|start|lastbeat". A file with fewer than
                        // three fields is ignored here and is overwritten by the first heartbeat.
                        string[] parts = File.ReadAllText(path).Split('|');
                        bool alive = false;
                        int pid;
                        if (parts.Length >= 3 && int.TryParse(parts[0], out pid))
                        {
                            // A live process with the recorded id only counts if its name is
                            // Quametix, because process ids are reused after a process ends and
                            // another program may now hold the same id.
                            try { using (var proc = Process.GetProcessById(pid)) alive = !proc.HasExited && proc.ProcessName.Equals("Quametix", StringComparison.OrdinalIgnoreCase); }
                            catch { }
                        }
                        // The file is deleted on a clean stop, so finding it here with no matching
                        // live Quametix process means the last window never reached StopTracking.
                        if (!alive && parts.Length >= 3)
                            LogCrash("window", new Exception("The previous Quametix window (process " + parts[0] + ", started " + parts[1] + " UTC) ended WITHOUT a clean exit - last sign of life " + parts[2] + " UTC. No .NET error was caught: the process was ended from outside or crashed natively."));
                    }
                    // Set before the first heartbeat so that the file never carries a default
                    // start time.
                    startedAtUtc = DateTime.UtcNow;
                    // Writes at once instead of waiting for the first tick, so a crash in the
                    // first 30 seconds is still detected on the next start.
                    WriteHeartbeat(null);
                    // First tick after 30000 ms, then every 30000 ms. Callbacks run on a
                    // thread-pool thread, which is why WriteHeartbeat takes the unused state
                    // object and swallows its own errors.
                    heartbeatTimer = new System.Threading.Timer(WriteHeartbeat, null, 30000, 30000);
                }
                catch { }
            }

            /// <summary>
            /// Overwrites the whole file with "pid|start|now", with both times in UTC and formatted
            /// as "yyyy-MM-dd HH:mm:ss". A later StartTracking reads the last write as the last
            /// sign of life.
            /// </summary>
            private static void WriteHeartbeat(object state)
            {
                try { File.WriteAllText(GetStatePath(), Process.GetCurrentProcess().Id + "|" + startedAtUtc.ToString("yyyy-MM-dd HH:mm:ss") + "|" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")); }
                catch { }
            }

            /// <summary>
            /// Stops the timer and deletes the file. The missing file is what marks the exit as
            /// clean on the next StartTracking. Errors are swallowed, so calling it twice or before
            /// StartTracking does no harm.
            /// </summary>
            public static void StopTracking(string reason)
            {
                try { if (heartbeatTimer != null) heartbeatTimer.Dispose(); File.Delete(GetStatePath()); } catch { }
            }
        }

        /// <summary>
        /// Fills the static tables once per process, before the first form instance is used.
        /// Several arrays are parallel and must stay the same length and order, because code
        /// elsewhere in the form looks them up by index.
        /// </summary>
        static MainForm()
        {
            DayRangeLabels = new[] { "Today", "Yesterday", "7 days" };
            // Queries the background service once. The result is nullable, so a null status or any
            // status other than Running leaves IsDesignMode false.
            ServiceControllerStatus? status = PipeClient.GetServiceStatus();
            IsDesignMode = status == ServiceControllerStatus.Running;
            // Four characters that read as a spinner when shown one after another.
            ShowModes = new[] { "|", "/", "-", "\\" };
            IsElevated = RemoteAccessNative.IsRemoteAccessRunning();
            // A single shared tooltip: it stays up 20 s and appears after 400 ms. ShowAlways keeps
            // tips visible even when the form is not the active window.
            ToolTips = new ToolTip
            {
                AutoPopDelay = 20000,
                InitialDelay = 400,
                ReshowDelay = 100,
                ShowAlways = true
            };
            // The last entry asks for free text, so it is meant to stay last in the list.
            CategoryNames = new[]
            {
                "False alarm - own test or own work",
                "Legitimate change - e.g. an app update added its own firewall rule",
                "Resolved - attacker banned / service running again",
                "Other (write it below)"
            };
            // Despite the field name, these are executable file names. The comparer ignores case,
            // so "CMD.EXE" and "cmd.exe" count as the same entry.
            KnownPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "powershell.exe", "powershell_ise.exe", "pwsh.exe", "cmd.exe",
                "wscript.exe", "cscript.exe", "mshta.exe", "certutil.exe", "bitsadmin.exe", "regsvr32.exe",
                "msbuild.exe", "installutil.exe", "regasm.exe", "regsvcs.exe", "wmic.exe",
                "curl.exe", "wget.exe", "wget2.exe", "ftp.exe", "tftp.exe", "hh.exe", "forfiles.exe",
                "msiexec.exe", "odbcconf.exe", "cmstp.exe" };
            // Parallel to ClosedPortNames: index 1 pairs the key "1h" with the label "for 1 hour".
            // Both arrays need to keep four entries in the same order.
            ComboValues = new[] { "always", "1h", "8h", "restart" };
            ClosedPortNames = new[] { "always", "for 1 hour", "for 8 hours", "until the computer restarts" };
            // Prefixes of rule names. Several end with a space or " - ", so they match only when
            // followed by more text.
            ChangeKinds = new[] { "Quametix Quarantine ", "Quametix Lockdown", "Quametix Under Attack", "Quametix Ban ", "Quametix Network list ", "Quametix Privacy - " };
            // Matches two to four dot-separated digit groups. In "build 10.0.19045 ok" it matches
            // "10.0.19045", and a bare "10" does not match.
            ParsePattern = new Regex(@"\d+(\.\d+){1,3}");
            PortNames = ApprovalStore.PortNames;
            // Indexed by Finding.Severity from 0 to 3. INFO and LOW share the same blue, so only
            // MEDIUM (orange) and HIGH (red) stand out.
            SeverityLabels = new[] { "INFO", "LOW", "MEDIUM", "HIGH" };
            SeverityColors = new[] { Color.FromArgb(0, 110, 180), Color.FromArgb(0, 110, 180), Color.FromArgb(200, 120, 0), Color.FromArgb(200, 0, 0) };
            NotifyKeys = new[] { "underattack", "service", "quarantine", "clickfix", "phishing", "lanscan", "lanlogin", "fwchange", "incident", "wave", "traffic", "watch", "ban", "check", "license" };
            // Three day counts: 1, 7 and 30.
            DefaultPortSet = new[] { 1, 7, 30 };
            CommonPortNames = new[] { "Remote Desktop", "SSH", "SMB", "RPC", "SQL Server", "MySQL", "PostgreSQL", "VNC", "WinRM", "Telnet" };
            // Parallel to FilterLabels: FilterIndex picks the same position in both, and index 2
            // pairs "logins" with "Failed logins".
            FilterKeys = new[] { "all", "bans", "logins", "closed", "other", "scans" };
            FilterLabels = new[] { "All", "Bans", "Failed logins", "Closed ports", "Other blocked", "Port scans" };
            // Short section keys used by RunWithSelection and by the dictionaries below.
            // SectionIds holds the longer page ids that currentPage is compared against.
            SectionUrlKeys = new[] { "overview", "attacks", "logins", "programs", "check", "incidents", "reports", "log" };
            SectionIds = new[] { "Overview", "Blocked", "Scans", "Bans", "UaBlocked", "Web", "Logins", "Vpn", "Programs", "Conns", "Check", "Watched", "FwChanges", "Ports", "Rules", "Config", "Incidents", "Reports", "Log" };
            // Maps a short code to a page id from SectionIds. For example, "firewall" leads to the
            // "FwChanges" page.
            AdviceByCode = new Dictionary<string, string>
            {
                { "attacks", "Blocked" }, { "bans", "Bans" }, { "logins", "Logins" }, { "programs", "Programs" }, { "check", "Check" },
                { "firewall", "FwChanges" }, { "web", "Web" }, { "incidents", "Incidents" }, { "report", "Reports" }
            };
            // Traffic, quarantine and lockdown all resolve to the "programs" section. The
            // Open…Section methods below look up their target here.
            ColorNames = new Dictionary<string, string> { { "traffic", "programs" }, { "quarantine", "programs" }, { "lockdown", "programs" } };
            AlertTargetSections = new Dictionary<string, string> { { "attack", "attacks" }, { "lockdown", "programs" }, { "quarantine", "programs" }, { "license", "overview" } };
            // Parses a line such as "running the stopped script backup.ps1 (C:\tools\backup.ps1):
            // …" into s = "backup.ps1" and p = "C:\tools\backup.ps1". The lazy s stops at the
            // first spot where the optional drive-letter path in brackets, followed by ": ", can
            // match. Without a path, s runs up to the first ": ".
            HostPattern = new Regex(@"^running (?:the stopped script )?(?<s>.+?)(?: \((?<p>[A-Za-z]:\\[^()]+?)\))?: ");
            AccentBlue = Color.FromArgb(90, 160, 255);
            WarnColor = Color.FromArgb(255, 70, 60);
        }

        private void OnStatusActionClick(object sender, EventArgs e) { DismissViewHint(); }

        private void OnSecondaryActionClick(object sender, EventArgs e) { FitViewHintHeight(); }

        /// <summary>
        /// A null panel is ignored. Layout runs only when the panel is shown, so hidden panels are
        /// not laid out.
        /// </summary>
        static void ApplyPanelState(ContentPanel panel, bool visible, string title)
        {
            if (panel == null) return;
            panel.Visible = visible;
            panel.Header.Text = title;
            if (visible) panel.LayoutChildren();
        }

        /// <summary>
        /// Opens the section only when the license has the "server" feature. Otherwise it starts
        /// the plan change for that feature instead.
        /// </summary>
        private void ShowServerSection(string section)
        {
            if (global::App.LicenseManager.HasFeature("server")) SelectTreeNode(section);
            else ChangePlan("server", this);
        }

        /// <summary>
        /// The lockdown dialog is chosen only when lockdown is on and under-attack mode is off.
        /// Every other case, including both modes off, opens the under-attack dialog on the attacks
        /// section. The overview is refreshed after either choice.
        /// </summary>
        private void ChooseStartupSection()
        {
            if (!UnderAttackMode.Active && OutboundLockdown.Active) RunWithSelection("programs", ShowLockdownDialog);
            else RunWithSelection("attacks", ShowUnderAttackDialog);
            RefreshOverview();
        }

        private void OpenTrafficSection() { RunWithSelection(ColorNames["traffic"], ShowUnfilteredList); }

        private void OpenLockdownSection() { RunWithSelection(ColorNames["lockdown"], ShowLockdownDialog); }

        private void OpenQuarantineSection() { RunWithSelection(ColorNames["quarantine"], ShowQuarantineView); }

        private void OnLinkLabelClicked(object sender, LinkLabelLinkClickedEventArgs e) { ShowNotificationSettings(); }

        /// <summary>
        /// Fires on a fixed interval but does nothing while the window is hidden or minimized. For
        /// the visible page it reloads only once that page's own interval has passed since its
        /// stored time. For example, the Blocked page calls StartRefresh only when LastRefresh is
        /// at least 30 s old.
        /// </summary>
        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            if (!Visible || WindowState == FormWindowState.Minimized) return;
            if (currentPage == "UaBlocked")
            {
                if ((DateTime.UtcNow - LastSortTime).TotalSeconds >= 5) StartRefreshWorker();
            }
            else if (currentPage == "FwChanges")
            {
                if ((DateTime.UtcNow - LastSelectionTime).TotalSeconds >= 30) RefreshChanges();
            }
            else if (currentPage == "Programs")
            {
                // Refreshes after 15 s, or sooner when the two stored flags no longer match.
                if ((DateTime.UtcNow - LastContextTime).TotalSeconds >= 15 || IsQuarantined != IsContextBusy) RefreshPrograms();
            }
            else if (currentPage == "Watched")
            {
                if ((DateTime.UtcNow - DetailsTime).TotalSeconds >= 5) RefreshWatchList();
            }
            else if (currentPage == "Blocked")
            {
                if ((DateTime.UtcNow - LastRefresh).TotalSeconds >= 30) StartRefresh();
            }
            else if (currentPage == "Overview")
            {
                // Refreshes after 30 s. It also refreshes at once when either mode flag or the
                // quarantine file stamp differs from the value stored on the form.
                if ((DateTime.UtcNow - AlertTime).TotalSeconds >= 30 || UnderAttackMode.Active != IsAlertShown || OutboundLockdown.Active != IsFirstLoad || QuarantineList.DescribeFileStamp() != ToolTipText)
                    RefreshOverview();
            }
        }

        private void RefreshOverviewIfActive(object sender, EventArgs e)
        {
            if (currentPage == "Overview") RefreshOverview();
        }

        private void ShowUnfilteredList() { ShowQuarantineDialog(null, null); }

        /// <summary>
        /// Shows the stopped-programs view when at least one quarantine entry has State "active".
        /// An empty list or a list without active entries opens the unfiltered quarantine dialog.
        /// </summary>
        private void ShowQuarantineView()
        {
            List<ProgramState> entries = QuarantineList.LoadEntries();
            if (entries.Any(IsStatusActive)) ShowStoppedPrograms();
            else ShowQuarantineDialog(null, null);
        }

        private static bool IsStatusActive(ProgramState item) { return item.State == "active"; }
        private static bool IsScanError2(Finding finding) { return finding.Status == "Scan error"; }
        private static bool IsHighSeverity3(Finding finding) { return finding.Severity == 3; }
        private static bool IsMediumSeverity2(Finding finding) { return finding.Severity == 2; }
        /// <summary>
        /// Severity 0 and 1 both count as low here, which matches the INFO and LOW entries sharing
        /// a colour.
        /// </summary>
        private static bool IsLowSeverity3(Finding finding) { return finding.Severity <= 1; }
        private static bool IsMediumOrHigher(Finding finding) { return finding.Severity >= 2; }
        private static int GetSeverityLevel(Finding finding) { return finding.Severity; }

        private void OpenAboutBox() { SelfTestChecks.ShowSelfTestWindow(this); }

        private List<Finding> BuildStatusRows(ProgressTracker tracker) { return CollectFindings(tracker); }

        static bool IsAllowRule(string[] kv) { return kv[0].StartsWith("Allow"); }

        private static bool IsActive(ProgramState item) { return item.Active; }
        private static DateTime GetCreatedAt(ProgramState item) { return item.CreatedUtc; }
        private static bool IsActiveStatusEntry(ProgramState item) { return item.State == "active"; }

        /// <summary>
        /// Builds "file name (script name)". For example, Label "C:\py\python.exe" with Script
        /// "C:\x\run.py" gives "python.exe (run.py)". Scripts that start with "inline:" or
        /// "interactive:" are left out, so only the program name shows.
        /// </summary>
        private static string FormatProgramLabel(ProgramState item)
        {
            return TrafficMonitor.FileNameOnly(item.Label)
                + (item.HasScript && !item.Script.StartsWith("inline:") && !item.Script.StartsWith("interactive:")
                    ? " (" + TrafficMonitor.FileNameOnly(item.Script) + ")"
                    : "");
        }

        /// <summary>
        /// Counts an event only when its severity is 1 or higher, it happened less than an hour
        /// ago, and its rule is not "reset".
        /// </summary>
        private static bool HasRecentAlert(TrafficStatus.RecentEvent evt)
        {
            return evt.Severity >= 1 && (DateTime.UtcNow - evt.TimeUtc).TotalHours < 1 && evt.Rule != "reset";
        }

        private static string GetBanIp(BanRecord ban) { return ban.Ip; }
        private static DateTime GetChangeTime2(FirewallChange change) { return change.Time; }
        private static string ToTextOrEmpty(object value) { return value == null ? "" : value.ToString(); }
        private static bool IsPositive(long value) { return value > 0; }
        private static bool IsNotEmpty(string text) { return text.Length > 0; }
        private static object ReadNameKey(Dictionary<string, object> row) { return row["n"]; }
        private static object ReadNameOrNull(Dictionary<string, object> row) { return row["n"]; }
        private static object ReadNameRaw(Dictionary<string, object> row) { return row["n"]; }
        private static object ReadNameEntry(Dictionary<string, object> row) { return row["n"]; }
        private static int EntryMatchesSelectedKey(KeyValuePair<string, int> pair) { return pair.Value; }
        private static string BuildPortLabel(KeyValuePair<string, int> pair) { return pair.Key; }

        private static bool IsIncidentOpen(Incident incident) { return incident.Status != "closed"; }
        private static bool IsReviewPending(Incident incident) { return incident.NeedsReview; }
        /// <summary>
        /// Auto-closed incidents count only when closed within the last 7 days, measured from the
        /// current UTC time.
        /// </summary>
        private static bool IsRecentlyAutoClosed(Incident incident) { return incident.AutoClosed && incident.Closed >= DateTime.UtcNow.AddDays(-7); }
        private static bool HasNextDue(Incident incident) { return incident.NextDue.Length > 0; }
        private static bool IsOverdue2(Incident incident) { return incident.Overdue; }
        private static bool IsOverdueIncident(Incident incident) { return incident.Overdue; }

        private void OnReportButtonClick(object sender, EventArgs e) { BuildAutoProtectionDialog(); }
        private void OnBackButtonClick(object sender, EventArgs e) { ShowLockdownDialog(); }

        private static bool IsActiveProgram(ProgramState item) { return item.Active; }
        private static string GetProgramName(ProgramState item) { return TrafficMonitor.FileNameOnly(item.Label); }

        /// <summary>
        /// Passing 0 as the height lets the label grow to fit its wrapped text at its current
        /// width. Returning Bottom lets callers stack the next control directly below it.
        /// </summary>
        private static int FitLabelHeight(Label label)
        {
            label.Height = label.GetPreferredSize(new Size(label.Width, 0)).Height;
            return label.Bottom;
        }

        private void OnShowAllClick(object sender, EventArgs e) { ShowQuarantineDialog(null, null); }
        private void OnLogButtonClick(object sender, EventArgs e) { BuildAutoProtectionDialog(); }

        private static DateTime GetProgramStartTime(ProgramState item) { return item.CreatedUtc; }
        private static DateTime GetAlertTime(TrafficStatus.RecentEvent evt) { return evt.TimeUtc; }
        private static bool IsItemActive(ProgramState item) { return item.Active; }
        private static bool HasCommand(ProgramEntry entry) { return entry.Command.Length > 0; }
        private static string GetCommand(ProgramEntry entry) { return entry.Command; }

        /// <summary>
        /// A null Action is treated as empty, so it gives false instead of throwing. All three
        /// tests must hold: the action text contains "alarm sent", the failure happened within the
        /// last hour, and the address is private by NetworkInfo's test.
        /// </summary>
        private static bool HasRecentAlarmSent(LoginFailure failure)
        {
            return (failure.Action ?? "").IndexOf("alarm sent", StringComparison.Ordinal) >= 0
                && (DateTime.UtcNow - failure.Utc).TotalHours < 1
                && NetworkInfo.IsPrivateAddress(failure.Ip);
        }

        private static bool IsActiveAndRunning(ProgramState item) { return item.Active && item.State == "active"; }

        /// <summary>
        /// The window is revealed first. The settings are shown only when the form can then take
        /// focus.
        /// </summary>
        private void ResetAndFocusList()
        {
            RevealWindow(null);
            if (CanFocus) ShowUpdateSettings();
        }

        private void ResetAndFocusView()
        {
            RevealWindow(null);
            if (CanFocus) ShowUpdateSettings();
        }

        private void ResetAndFocusStatus()
        {
            RevealWindow(null);
            if (CanFocus) ShowUpdateSettings();
        }

        /// <summary>
        /// State of one expandable group box: the toggle link flips IsExpanded. HeightFunc and
        /// TitleFunc compute the size and the header text when needed.
        /// </summary>
        private sealed class CollapsibleSection
        {
            public GroupBox Frame;
            public Panel ContentPanel;
            public Label HeaderLabel;
            public LinkLabel ToggleLink;
            public bool IsExpanded;
            public bool IsLocked;
            public Func<int, int> HeightFunc;
            public Func<string> TitleFunc;
            public readonly List<Control> Controls = new List<Control>();
            public string ToggleText = "Show";
        }

        /// <summary>
        /// Per-row state of an event list: the visible row, a second row, the current and previous
        /// event, and a repeat count. SeenKeys ignores case.
        /// </summary>
        internal sealed class ColumnState
        {
            public ListViewItem ListRow;
            public ListViewItem ShadowRow;
            public FwEvent CurrentEvent, PreviousEvent;
            public int RepeatCount;
            public readonly HashSet<string> SeenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        internal sealed class EventGroupState { public FwEvent Event; public ColumnState RowState; public bool IsMerged; }

        private class AppGroup
        {
            public string Address;
            public string Label;
            public int PortCount;
            public int MaxPort;
        }

        private class ConflictGroup
        {
            public string Name2;
            public string Path;
            public string[] Arguments;
            public int Pid;
            public int Occurrences;
        }

        /// <summary>
        /// Sorts list rows by the number in their second column, so "3" comes before "12", unlike a
        /// text sort. Text that does not parse counts as 0.
        /// </summary>
        private class ListItemNumberComparer : System.Collections.IComparer
        {
            public int Compare(object x, object y)
            {
                int left;
                int.TryParse(((ListViewItem)x).SubItems[1].Text, out left);
                int right;
                int.TryParse(((ListViewItem)y).SubItems[1].Text, out right);
                // A negative result puts x first. For example, 3 - 12 = -9 places the row with 3
                // above the row with 12.
                return left - right;
            }
        }

        private sealed class ListItemEntry
        {
            public ListViewItem Item;
            public string Key;
            public int Count;
            public int Rank;
            public DateTime LastSeen;
        }

        /// <summary>
        /// One result row of a check. Severity runs from 0 to 3, matching the indexes of
        /// SeverityLabels. The constructor leaves Action and Tooltip null, so callers set them when
        /// a row has a one-click fix or extra text.
        /// </summary>
        private class Finding
        {
            public int Severity;
            public string Status;
            public string Detail;
            public string Source;
            public Action Action;
            public string Tooltip;

            // The scan dialog's names: the status line is the title, the action the one-click
            // fix, the tooltip the text for the administrator.
            public string Title { get { return Status; } }
            public Action Fix { get { return Action; } }
            public string Reference { get { return Tooltip; } }

            public Finding(int severity, string status, string detail, string source)
            {
                Severity = severity;
                Status = status;
                Detail = detail;
                Source = source;
            }
        }

        private sealed class CidrRange
        {
            public string Label;
            public byte[] Salt;
            public byte[] Cipher;
        }

        /// <summary>
        /// Once registered, it sees every message for the application's windows before they are
        /// dispatched.
        /// </summary>
        private class GlobalMessageFilter : IMessageFilter
        {
            private readonly MainForm Owner;

            public GlobalMessageFilter(MainForm owner)
            {
                Owner = owner;
            }

            public bool PreFilterMessage(ref Message m)
            {
                // 513 is the Win32 left-button-down message, so every left click in the
                // application passes the clicked window handle to the form. Returning false lets
                // the message go on to its control unchanged.
                if (m.Msg == 513) Owner.OnLogHandleChanged(m.HWnd);
                return false;
            }
        }

        internal sealed class AdapterInfo
        {
            public bool IsActive;
            public string Text = "";
            public string Category = "";
            public string Scope = null;
        }

        private sealed class FirewallChange2
        {
            public DateTime CreatedAt;
            public bool IsNew;
            public bool IsEdited;
            public bool IsFlagged;
            public bool HasProgramOwner;
            public bool IsPinned;
            public string Title = "";
            public string Summary = "";
            public string Notes = "";
            public string Owner = "";
        }

        private sealed class BlockedPortStats
        {
            public int Low;
            public int Medium;
            public int High;
            public bool HasData;
            public List<KeyValuePair<int, int>> Buckets = new List<KeyValuePair<int, int>>();
        }

        private sealed class AttackRow
        {
            public DateTime From;
            public DateTime? LastSeen;
            public bool IncludeBans;
            public bool IncludeLogins;
            public string Heading = "";
            public string Prefix = "";
            public string Category = "";
            public string Filter = "";
            public string Owner = "";
            public string Host = "";
            public string Scope = "";
            public string Region = "";
            public string Label = "";
            public string Text = "";
            public string Summary = "";
            public int MinPort = -1;
            public int MaxPort = -1;
        }

        private sealed class ActivityReport
        {
            public DateTime LastScanAt;
            public DateTime LastAlertAt;
            public bool IsRunning;
            public int Attempts;
            public int Failures;
            public int Warnings;
            public int Errors;
            public int BlockedCount;
            public int AllowedCount;
            public int ScanCount;
            public int OpenPorts;
            public int Window;
            public bool IsPaused;
            public BlockedPortStats Histogram;

            /// <summary>
            /// True only when there are no report rows and no allowed traffic; blocked or scan
            /// counts do not affect it.
            /// </summary>
            public bool Quiet
            {
                get { return Reports.Count == 0 && AllowedCount == 0; }
            }

            public HashSet<int> SeenPorts = new HashSet<int>();
            /// <summary>
            /// Defaults to 60 seconds.
            /// </summary>
            public int IntervalSeconds = 60;
            public string Status = "";
            public List<AttackRow> Reports = new List<AttackRow>();
        }

        private sealed class ProgramEntry
        {
            public bool IsElevated;
            public string Name3 = "";
            public string Path = "";
            public string Arguments = "";
            public string WorkingDir = "";
            public string Command = "";
            public string Hash = "";
            public readonly List<string[]> Rows = new List<string[]>();
        }

        private sealed class StatusSnapshot
        {
            public bool ShowTimeline;
            public bool ForceTimeline;
            public bool ShowDetails;
            public bool ForceDetails;
            public bool ShowIcons;
            public bool ForceIcons;
            public bool ShowGrid;
            public bool ForceGrid;
            public bool ShowTotals;
            public bool ForceTotals;
            public bool ShowLegend;
            public bool ForceLegend;
            public long StartTicks;
            public long EndTicks;
            public long[] Samples;
            public string Caption;
            public int Width;
            public int Height;
            public int Margin;
            public int Gap;
            public int Columns;
            public int Rows;
            public int Spacing;
            public int Zoom;
            public int Offset;
            public int Scroll;
            public int Selected;
            public int Focused;
            public int MinWidth;
            public int MinHeight;
            public int MaxWidth;
            public int MaxHeight;
            public int Depth;
            public DateTime? LastRefresh;
            public bool IsDirty;
            public bool IsLoaded;
            public bool IsReady;
            public TrafficStatus Traffic;
            public int DecidedProgramCount;
            public int Index;
            public int Rank;
            public int Order;
            public string Title = "";
            public string Header = "";
            public string Footer = "";
            public string Description = "";
            public string Note = "";
            public string Tooltip = "";
            public string Caption2 = "";
            public string Hint = "";
            public string Prefix = "";
            public string Suffix = "";
            public string Format = "";
        }

        internal sealed class LicenseState
        {
            public bool IsEnabled;
            public bool IsPinned;
            public bool IsMuted;
            public bool IsHidden;
            public DateTime? SnoozeUntil;
            public int LastCode = int.MinValue;
            public string Message = "";
            public string Detail = "";
        }

        private sealed class ProfileFields
        {
            public string Name4 = "";
            public string Path = "";
            public string Arguments = "";
        }

        private sealed class ListSelectionHandler
        {
            public ContentPanel Panel;
            public MainForm Owner;

            /// <summary>
            /// Does nothing while the owner's IsLoaded flag is set. Otherwise it reads the first
            /// selected row's Tag as a service total. Views are rebuilt only when that key differs
            /// from the current filter, so selecting the same row again does not trigger another
            /// update.
            /// </summary>
            public void OnSelectionChanged(object sender, EventArgs e)
            {
                if (Owner.IsLoaded) return;
                BlockStats.ServiceTotal total = Panel.Notice.SelectedItems.Count > 0 ? Panel.Notice.SelectedItems[0].Tag as BlockStats.ServiceTotal : null;
                if (total != null && total.Key != Owner.FilterText)
                {
                    Owner.FilterText = total.Key;
                    Owner.UpdateViews();
                }
            }
        }

        private sealed class FilterClickHandler
        {
            public ListSelectionHandler Parent;
            public int FilterIndex;

            /// <summary>
            /// Picks the clicked filter, clears any text filter so the two do not combine, and
            /// starts a fresh data load.
            /// </summary>
            public void OnFilterClicked(object sender, EventArgs e)
            {
                Parent.Owner.FilterIndex = FilterIndex;
                Parent.Owner.FilterText = null;
                Parent.Owner.StartRefresh();
            }
        }

        private sealed class BanMenuController
        {
            public ToolStripItem UnbanItem;
            public ToolStripItem BlockItem;
            public ToolStripItem AllowItem;
            public ToolStripItem HideItem;
            public ToolStripItem ExportItem;
            public ToolStripItem ClearItem;
            public ToolStripItem ReportItem;
            public MainForm Owner;

            /// <summary>
            /// Cancels the menu when no address is selected. Otherwise the item states follow the
            /// ban state: Hide shows only for addresses that are not banned, while Clear and Export
            /// show only for banned ones. Export is enabled only when an active ban has exactly
            /// this address.
            /// </summary>
            public void OnMenuOpening(object sender, CancelEventArgs e)
            {
                string ip = Owner.GetSelectedAddress();
                if (ip == null)
                {
                    e.Cancel = true;
                    return;
                }
                Owner.IsSaving = true;
                bool banned = Owner.banStore.IsBanned(ip);
                bool hasActiveBan = Owner.banStore.Active.Any(ban => ban.Ip == ip);
                ReportItem.Enabled = true;
                AllowItem.Enabled = true;
                BlockItem.Enabled = true;
                UnbanItem.Enabled = true;
                HideItem.Visible = !banned;
                ClearItem.Visible = banned;
                ExportItem.Visible = banned;
                ExportItem.Enabled = hasActiveBan;
            }
        }

        private sealed class RefreshWorker
        {
            public DateTime From;
            public DateTime To;
            public MainForm Owner;

            /// <summary>
            /// Loads the period summary and adds owner and country lookups for at most the first
            /// 500 addresses. Any failure leaves result null. The result is then handed to the UI
            /// thread, because form fields and controls must be changed on the thread that created
            /// them.
            /// </summary>
            public void Run()
            {
                BlockStats.PeriodSummary result = null;
                try
                {
                    result = BlockStats.GetSummary(From, To);
                    foreach (BlockStats.AddressSummary item in result.TopAddresses.Take(500))
                    {
                        item.Owner = Whois.Owner(item.Address);
                        item.Country = Whois.Country(item.Address);
                    }
                }
                catch { }
                try
                {
                    // IsRefreshing is cleared in every case. Settings is replaced only when
                    // loading worked, so a failed load keeps the data already shown.
                    Owner.BeginInvoke(new Action(() =>
                    {
                        Owner.IsRefreshing = false;
                        if (result != null)
                        {
                            Owner.Settings = result;
                            try { Owner.UpdateViews(); } catch { }
                        }
                    }));
                }
                catch
                {
                    // BeginInvoke throws when the form has no window handle, for example after it
                    // is closed. The flag is then cleared here directly so the refresh is not left
                    // marked as running.
                    Owner.IsRefreshing = false;
                }
            }
        }

        private sealed class DialogHolder
        {
            public Form Dialog;
        }

        private sealed partial class FormState
        {
            public DialogHolder Host;
            public Label TitleLabel;
            public TextBox SearchBox;
            public Button CheckTokenButton;
            public Button CancelButton;
            public Label StatusLabel;
            public CheckBox ShowClosedBox;
            public ListView ResultsList;
            public Action<IEnumerable<string[]>> OnResults;
            public Func<List<CloudflareSync.HostEntry>, IEnumerable<string[]>> RowBuilder;
            public List<CloudflareSync.HostEntry> Items;
            public Label CountLabel;
            public Action OnRefresh;
            public Label HintLabel;
            public Action OnClose;
            public Button ExportButton;
            public Button PrintButton;
            public Action<string, Action> OnConfirm;
            public MainForm Owner;
            private static Func<CloudflareSync.OriginRule, string> RuleFormatter;
        }
    }
}
