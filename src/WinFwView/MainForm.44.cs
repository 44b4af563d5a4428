/*
 * Parses key=value settings text, forwards menu, button and link events to form actions, fills the
 * report date pickers from a period choice, and starts report jobs on background threads. It also
 * runs the incident list actions (close, report, export register), raises tray notices for held
 * outbound connections, and draws small 16x16 toolbar icons. Most event handlers forward to one
 * method. A few toggle a flag, clear shared log state or start a worker thread. Report jobs get
 * the form reference and raise the busy count before their thread starts, so progress shows while
 * the UI thread stays free.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds a dictionary from settings text with one entry per line. Lines with no '=', or
        /// with '=' as the first character, are dropped. For a repeated key the first value wins.
        /// For example, "a=1\nb\na=2\n=x" gives only a → "1". Keys and values are not trimmed, and
        /// key matching uses the default case-sensitive string comparer.
        /// </summary>
        static Dictionary<string, string> ParseSettings(string text)
        {
            // Null text is treated as empty and yields an empty dictionary. Splitting on both '\r'
            // and '\n' with RemoveEmptyEntries drops the empty piece between the two characters of
            // a "\r\n" pair, and any blank lines.
            string[] lines = (text ?? "").Split(new char[]
            {
                '\r',
                '\n'
            }, StringSplitOptions.RemoveEmptyEntries);
            // Grouping by key before ToDictionary avoids the exception ToDictionary throws on
            // duplicate keys. GroupBy keeps source order inside each group, so First() is the
            // earliest line.
            return lines.Select(l => SplitKeyValue(l))
                .Where(p => IsValidPair(p))
                .GroupBy(p => PairKey(p))
                .ToDictionary(g => g.Key, g => g.First()[1]);
        }

        /// <summary>
        /// Splits only at the first '=', so the value may itself contain '='. For example,
        /// "url=a=b" gives ["url", "a=b"]. Returns null when there is no '=' (IndexOf gives -1) or
        /// the key would be empty (index 0).
        /// </summary>
        static string[] SplitKeyValue(string line)
        {
            int index = line.IndexOf('=');
            if (index <= 0)
            {
                return null;
            }
            return new string[]
            {
                line.Substring(0, index),
                line.Substring(index + 1)
            };
        }

        /// <summary>
        /// Removes the null results that SplitKeyValue returns for lines that are not key=value
        /// pairs.
        /// </summary>
        static bool IsValidPair(string[] pair)
        {
            return pair != null;
        }

        static string PairKey(string[] pair)
        {
            return pair[0];
        }

        void OnFilterReset(object sender, EventArgs e)
        {
            this.RevealWindow(null);
        }

        /// <summary>
        /// Reveals the window first, so the dialog opens over a visible form.
        /// </summary>
        void OnRefreshAll2(object sender, EventArgs e)
        {
            this.RevealWindow(null);
            this.ShowUnderAttackDialog();
        }

        void OnRefreshList(object sender, EventArgs e)
        {
            this.ConfirmAndClose();
        }

        void OnRunCheck2(object sender, EventArgs e)
        {
            this.RefreshNotice();
        }

        /// <summary>
        /// Only the left mouse button triggers the notice refresh. Other buttons are ignored.
        /// </summary>
        void OnLeftClickRun(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                this.RefreshNotice();
            }
        }

        /// <summary>
        /// If ApplyStartView throws, IsAutoStart stays unset and the exception is swallowed. Either
        /// way, InitializeBackgroundServices still runs afterwards.
        /// </summary>
        void Initialize()
        {
            try
            {
                this.ApplyStartView();
                this.IsAutoStart = true;
            }
            catch
            {
            }
            this.InitializeBackgroundServices();
        }

        void ReloadAll()
        {
            this.RefreshServiceStatus(true);
        }

        void OnSettingsOpen(object sender, EventArgs e)
        {
            this.ExportRules();
        }

        void OnReportOpen(object sender, EventArgs e)
        {
            this.ImportFirewallRules();
        }

        void OnStatusRefresh(object sender, EventArgs e)
        {
            this.ShowServiceWindow();
        }

        void OnExit(object sender, EventArgs e)
        {
            base.Close();
        }

        void OnRefreshCounts(object sender, EventArgs e)
        {
            this.ConfirmAndClose();
        }

        /// <summary>
        /// RuleMap.Refresh runs on a background thread, which does not keep the process alive on
        /// exit. ReloadRules2 runs at once on the UI thread and does not wait for that refresh to
        /// finish.
        /// </summary>
        void OnRefreshInBackground(object sender, EventArgs e)
        {
            Thread thread = new Thread(this.RefreshRulesInBackground);
            thread.IsBackground = true;
            thread.Start();
            this.ReloadRules2();
        }

        void OnLoadSettings(object sender, EventArgs e)
        {
            this.AddRule();
        }

        void OnRulesRefresh(object sender, EventArgs e)
        {
            this.ShowIpGroups();
        }

        void OnReloadFiltered(object sender, EventArgs e)
        {
            this.ShowGroups(true);
        }

        void OnOpenRules(object sender, EventArgs e)
        {
            this.ShowDnsNamesDialog();
        }

        void OnShowAdvancedDialog(object sender, EventArgs e)
        {
            this.ScanDuplicates();
        }

        void OnOpenFirewallSettings(object sender, EventArgs e)
        {
            this.ScanAppVersions();
        }

        void OnShowBans(object sender, EventArgs e)
        {
            this.SelectTreeNode("bans");
        }

        void OnShowScans(object sender, EventArgs e)
        {
            this.SelectTreeNode("scans");
        }

        void OnShowLogins(object sender, EventArgs e)
        {
            this.SelectTreeNode("logins");
        }

        void OnShowOverview(object sender, EventArgs e)
        {
            this.ReturnToBlockedPage();
        }

        void OnOpenFiles(object sender, EventArgs e)
        {
            this.BanIpAddress();
        }

        void OnCheckAll(object sender, EventArgs e)
        {
            this.ShowPortScanSettings();
        }

        void OnShowReports(object sender, EventArgs e)
        {
            this.ShowLoginProtectionDialog();
        }

        void OnRefreshIcons(object sender, EventArgs e)
        {
            this.ShowWebProtectionDialog();
        }

        void OnRefreshRules(object sender, EventArgs e)
        {
            this.ShowCloudflareSettings();
        }

        void OnShowAlerts(object sender, EventArgs e)
        {
            this.ShowNetworkListDialog();
        }

        /// <summary>
        /// In viewer mode the flag is left unchanged. Otherwise it is flipped and the status labels
        /// are redrawn to show the new state.
        /// </summary>
        void OnToggleAutoBan(object sender, EventArgs e)
        {
            if (this.BlockIfViewerMode())
            {
                return;
            }
            this._autoBanScans = !this._autoBanScans;
            this.UpdateStatusLabels();
        }

        void OnSaveLog(object sender, EventArgs e)
        {
            this.ShowWhitelistDialog();
        }

        void OnAutoUpdate(object sender, EventArgs e)
        {
            this.ActivateWatchedPage();
        }

        void OnShowTcp(object sender, EventArgs e)
        {
            // Opens device approval with an empty first argument and the protocol "TCP".
            this.ShowDeviceApproval("", "TCP");
        }

        void OnShowLog(object sender, EventArgs e)
        {
            this.SelectTreeNode("log");
        }

        void OnShowConns(object sender, EventArgs e)
        {
            this.SelectTreeNode("conns");
        }

        void OnShowScanLog(object sender, EventArgs e)
        {
            this.SelectTreeNode("scans");
        }

        void OnShowLoginLog(object sender, EventArgs e)
        {
            this.SelectTreeNode("logins");
        }

        void OnShowVpn(object sender, EventArgs e)
        {
            this.SelectTreeNode("vpn");
        }

        void OnRefreshStatus(object sender, EventArgs e)
        {
            this.ReloadRules();
        }

        void OnFilterAll2(object sender, EventArgs e)
        {
            this.ShowQuarantineDialog(null, null);
        }

        void OnCheckUpdates(object sender, EventArgs e)
        {
            this.StartScan();
        }

        void OnShowAbout(object sender, EventArgs e)
        {
            // Opens the self-test window with this form as its owner.
            global::App.Controls.SelfTestChecks.ShowSelfTestWindow(this);
        }

        void OnResetTotals(object sender, EventArgs e)
        {
            this.ShowUninstallDialog();
        }

        void OnShowHelp(object sender, EventArgs e)
        {
            this.ShowAlertSettings();
        }

        void OnExportRules(object sender, EventArgs e)
        {
            this.ShowNotificationSettings();
        }

        void OnRescan(object sender, EventArgs e)
        {
            this.ShowAbuseReportingDialog();
        }

        void OnCloseForm(object sender, EventArgs e)
        {
            this.OpenChanges();
        }

        void OnRefreshBans(object sender, EventArgs e)
        {
            this.ShowUnderAttackDialog();
        }

        void OnLaunchTool(object sender, EventArgs e)
        {
            this.ShowLockdownDialog();
        }

        void OnStartCapture(object sender, EventArgs e)
        {
            this.ShowPhishingWarnings();
        }

        void OnShowIncidents(object sender, EventArgs e)
        {
            this.SelectTreeNode("incidents");
        }

        void OnRefreshIncidents(object sender, EventArgs e)
        {
            this.AddManualIncident();
        }

        void OnShowReportsLog(object sender, EventArgs e)
        {
            this.SelectTreeNode("reports");
        }

        void OnShowSupport(object sender, EventArgs e)
        {
            // Opens the assistant with an empty first argument, a fixed description of what to ask
            // about, and no further context.
            this.OpenAskAi("", "Questions about this computer's firewall, traffic and security.", null);
        }

        void OnShowTipsMenu(object sender, EventArgs e)
        {
            this.BuyLicense();
        }

        void OnShowHelpDialog(object sender, EventArgs e)
        {
            this.ChangePlan(null, this);
        }

        void OnRunReport(object sender, EventArgs e)
        {
            this.ShowLicenseDialog();
        }

        void OnApplyFilter(object sender, EventArgs e)
        {
            this.OpenHelp();
        }

        void OnClearFilter(object sender, EventArgs e)
        {
            this.ShowQuickReference();
        }

        void OnOpenFolder(object sender, EventArgs e)
        {
            this.ShowMcpDialog();
        }

        void OnRunDiagnostics(object sender, EventArgs e)
        {
            this.ShowAiRelayDialog();
        }

        void OnShowSetupDialog(object sender, EventArgs e)
        {
            // The form is shown modally and disposed by the using block once it closes. This
            // handler passes false as the second argument, and the next handler passes true.
            using (global::Firewall.FeedbackForm form = new global::Firewall.FeedbackForm(this, false))
            {
                form.ShowDialog(this);
            }
        }

        void OnShowAdvancedDialogEdit(object sender, EventArgs e)
        {
            using (global::Firewall.FeedbackForm form = new global::Firewall.FeedbackForm(this, true))
            {
                form.ShowDialog(this);
            }
        }

        void OnOpenFirewallPage(object sender, EventArgs e)
        {
            global::App.Controls.ProblemReporter.ShowSettingsDialog(this);
        }

        void OnShowRules(object sender, EventArgs e)
        {
            this.ShowSettingsBackupDialog();
        }

        void OnShowHeld(object sender, EventArgs e)
        {
            this.ShowNewsletterDialog();
        }

        void OnShowOutbound(object sender, EventArgs e)
        {
            this.ShowUpdateSettings();
        }

        void OnRefreshOutbound(object sender, EventArgs e)
        {
            this.ShowAboutDialog();
        }

        /// <summary>
        /// Runs on the worker thread started by OnRefreshInBackground, not on the UI thread.
        /// </summary>
        void RefreshRulesInBackground()
        {
            this.RuleMap.Refresh();
        }

        void OnRefreshEvents(object sender, EventArgs e)
        {
            this.TogglePause();
        }

        /// <summary>
        /// Clears the adapter and profile filters, the visible log list and the stored events, then
        /// resets the event counter to 0 so the labels match the emptied list. The lock serialises
        /// the clear with any other code that locks the same LogEvents list.
        /// </summary>
        void OnClearLog(object sender, EventArgs e)
        {
            this.FilterAdapter = null;
            this.FilterProfile = null;
            this.LogList.Items.Clear();
            lock (this.LogEvents)
            {
                this.LogEvents.Clear();
            }
            this.eventCount = 0;
            this.RefreshFilterLabel();
            this.statusLabel.Text = "";
            this.UpdateStatusLabels();
        }

        void OnReloadView(object sender, EventArgs e)
        {
            this.ShowUnderAttackDialog();
        }

        /// <summary>
        /// Sets the from/to pickers for the chosen period. Index 5 is the custom range: it enables
        /// the pickers and keeps their current values. Every other index disables the pickers and,
        /// for 0 to 4, overwrites them.
        /// </summary>
        void UpdateDateRange()
        {
            DateTime today = DateTime.Today;
            bool custom = this.periodBox.SelectedIndex == 5;
            this.fromPicker.Enabled = this.toPicker.Enabled = custom;
            if (custom)
            {
                return;
            }
            // Computed before the switch, although only case 2 uses it. It is the first day of the
            // previous calendar month.
            DateTime lastMonth = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
            switch (this.periodBox.SelectedIndex)
            {
                case 0:
                    // Today minus 6 days up to today spans 7 days, counting both ends.
                    this.fromPicker.Value = today.AddDays(-6.0);
                    this.toPicker.Value = today;
                    break;
                case 1:
                    // Today minus 29 days up to today spans 30 days, counting both ends.
                    this.fromPicker.Value = today.AddDays(-29.0);
                    this.toPicker.Value = today;
                    break;
                case 2:
                    // Covers the whole previous calendar month. When today falls in March, from is
                    // the first of February, and to is the first of March minus one day, so the
                    // 28th or 29th.
                    this.fromPicker.Value = lastMonth;
                    this.toPicker.Value = lastMonth.AddMonths(1).AddDays(-1.0);
                    break;
                case 3:
                    // Adding one day after going back three months makes the range three months
                    // long including today. For example, on the 10th, from is the 11th of the
                    // month three months earlier.
                    this.fromPicker.Value = today.AddMonths(-3).AddDays(1.0);
                    this.toPicker.Value = today;
                    break;
                case 4:
                    // Same pattern over twelve months: one day after the same day last year, up to
                    // today.
                    this.fromPicker.Value = today.AddMonths(-12).AddDays(1.0);
                    this.toPicker.Value = today;
                    break;
            }
        }

        /// <summary>
        /// Creates the report folder first, so Explorer opens an existing directory. The path is
        /// quoted so a folder name with spaces reaches Explorer as one argument. Any failure is
        /// shown in the status label instead of being raised.
        /// </summary>
        void OnOpenDataFolder(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Directory.CreateDirectory(global::App.Controls.SecurityReport.Folder);
                Process.Start("explorer.exe", "\"" + global::App.Controls.SecurityReport.Folder + "\"");
            }
            catch (Exception ex)
            {
                this.statusLabel.Text = ex.Message;
            }
        }

        /// <summary>
        /// The job object is created before the checks, but no thread starts if the form is in
        /// viewer mode or mail is not configured. In the mail case the user is told where to set it
        /// up.
        /// </summary>
        void OnSendMonthlyReport(object sender, EventArgs e)
        {
            MonthlyReportJob job = new MonthlyReportJob();
            job.Form = this;
            if (this.BlockIfViewerMode())
            {
                return;
            }
            if (!global::Firewall.AlertService.MailConfigured)
            {
                global::Firewall.MessageDialogs.Show(this, "Set up the mail server first: Security > Alerts & reporting > Alerts.", "Reports");
                return;
            }
            // Clears the stored "ReportMailed" value. The current MailMonthly setting is kept on
            // the job, and MailMonthly is then forced on before the job runs.
            global::Firewall.ProtectionSettings.SetString("ReportMailed", "");
            job.mailMonthlyBefore = global::App.Controls.SecurityReport.MailMonthly;
            global::App.Controls.SecurityReport.MailMonthly = true;
            // The busy count is raised on the UI thread before the worker starts, and the status
            // text says the report is being sent.
            this.ChangeBusyCount(true);
            this.statusLabel.Text = "sending last month's report...";
            Thread thread = new Thread(job.GenerateMonthlyReport);
            thread.IsBackground = true;
            thread.Start();
        }

        void OnStartTimer(object sender, EventArgs e)
        {
            this.CreateReport();
        }

        void OnRefreshTotals(object sender, EventArgs e)
        {
            this.ExportEvents();
        }

        /// <summary>
        /// The picker dates are read on the UI thread before the worker starts, and .Date drops any
        /// time part. The job then works only with those copied values.
        /// </summary>
        void OnRunCustomReport(object sender, EventArgs e)
        {
            CustomReportJob job = new CustomReportJob();
            job.Form = this;
            this.ChangeBusyCount(true);
            job.from = this.fromPicker.Value.Date;
            job.to2 = this.toPicker.Value.Date;
            Thread thread = new Thread(job.GenerateCustomReport);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// These four predicates each match exactly one Severity value: 3, 2, 1 or 0. A finding
        /// with any other value matches none of them.
        /// </summary>
        static bool IsHighSeverity(Finding finding)
        {
            return finding.Severity == 3;
        }

        static bool IsMediumSeverity3(Finding finding)
        {
            return finding.Severity == 2;
        }

        static bool IsLowSeverity(Finding finding)
        {
            return finding.Severity == 1;
        }

        static bool IsInfoSeverity(Finding finding)
        {
            return finding.Severity == 0;
        }

        /// <summary>
        /// Returns the raw Severity number, for use as a key or selector.
        /// </summary>
        static int SeverityLevel(Finding finding)
        {
            return finding.Severity;
        }

        void OnRefreshSummary(object sender, EventArgs e)
        {
            this.RefreshIncidentList();
        }

        void OnRefreshCharts(object sender, EventArgs e)
        {
            this.ShowForwardingDialog();
        }

        /// <summary>
        /// Returns null when nothing is selected. Otherwise it uses only the first selected row,
        /// whose Tag holds the incident id string passed to IncidentStore.LoadById.
        /// </summary>
        Incident SelectedIncident()
        {
            if (this.IncidentList.SelectedItems.Count == 0)
            {
                return null;
            }
            return global::App.IncidentStore.LoadById((string)this.IncidentList.SelectedItems[0].Tag);
        }

        void OnReloadIncidents(object sender, EventArgs e)
        {
            this.AddManualIncident();
        }

        /// <summary>
        /// Shows a hint and stops when nothing is selected. Otherwise it passes the id strings from
        /// the Tag of every selected row.
        /// </summary>
        void OnCloseSelectedIncidents(object sender, EventArgs e)
        {
            if (this.IncidentList.SelectedItems.Count == 0)
            {
                global::Firewall.MessageDialogs.Show(this, "Select the incidents to close first (Ctrl / Shift + click for several).", "Close incidents");
                return;
            }
            this.CloseIncidents(this.IncidentList.SelectedItems.Cast<ListViewItem>().Select(item => TagText(item)).ToList());
        }

        /// <summary>
        /// Uses the selected rows, or every row currently listed when none are selected. An empty
        /// list does nothing.
        /// </summary>
        void OnReportIncidents(object sender, EventArgs e)
        {
            List<ListViewItem> items = (this.IncidentList.SelectedItems.Count > 0
                ? this.IncidentList.SelectedItems.Cast<ListViewItem>()
                : this.IncidentList.Items.Cast<ListViewItem>()).ToList();
            if (items.Count == 0)
            {
                return;
            }
            bool all;
            // With no selection, the user must confirm a combined report. The prompt gives the row
            // count and, when the filter box is not blank, the trimmed filter text.
            if (this.IncidentList.SelectedItems.Count == 0)
            {
                string filter = this.filterBox.Text.Trim();
                all = global::Firewall.MessageDialogs.Show(this, "No incident selected.\n\nCreate one report with all " + items.Count + " incidents shown" + (filter.Length > 0 ? " (filter: " + filter + ")" : "") + "?\n\nTip: select one or several incidents (Ctrl / Shift + click) for a report on just those.", "Report (DORA)", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            }
            else
            {
                all = true;
            }
            if (!all)
            {
                return;
            }
            // Rows whose id no longer loads from the store are dropped. One remaining incident
            // gets a single report, several get the combined path, and none does nothing. For
            // example, 5 listed rows, none selected, Yes chosen and all 5 loading, go to
            // ComputeRulesHash.
            List<Incident> incidents = items.Select(item => IncidentFromItem(item)).Where(incident => IsIncidentPresent(incident)).ToList();
            if (incidents.Count == 1)
            {
                this.SaveIncidentReport(incidents[0]);
            }
            else if (incidents.Count > 1)
            {
                this.ComputeRulesHash(incidents);
            }
        }

        void OnExportRegister(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "CSV|*.csv";
                // The suggested file name includes the machine name and today's date as
                // yyyy-MM-dd.
                dialog.FileName = "incident-register-" + Environment.MachineName + "-" + DateTime.Today.ToString("yyyy-MM-dd") + ".csv";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // UTF8Encoding(true) writes a byte order mark at the start of the CSV file.
                    File.WriteAllText(dialog.FileName, global::App.IncidentStore.ExportTable(), new UTF8Encoding(true));
                    this.statusLabel.Text = "incident register saved";
                }
            }
        }

        void OnRefreshLogs(object sender, EventArgs e)
        {
            this.RefreshIncidentList();
        }

        /// <summary>
        /// If CheckTampered throws, the method returns with no notices. Each returned pair raises
        /// one tray notice. The key is a path, shown by file name only, and the value is appended
        /// as the reason text.
        /// </summary>
        void ShowHeldConnections(object sender, EventArgs e)
        {
            List<KeyValuePair<string, string>> held;
            try
            {
                held = this.outboundGuard.CheckTampered();
            }
            catch
            {
                return;
            }
            foreach (KeyValuePair<string, string> entry in held)
            {
                // A new FilterApplier is made for each entry, so each notice's click action keeps
                // its own filter text instead of sharing the last one.
                FilterApplier applier = new FilterApplier();
                applier.Form = this;
                applier.filterText = entry.Key;
                global::App.TrayAlerts.Notify("outheld", "Held: " + Path.GetFileName(applier.filterText), entry.Value + ". It stays blocked until you decide - click to see it.", ToolTipIcon.Warning, new Action(applier.ApplyFilter));
            }
        }

        static string TagText(ListViewItem item)
        {
            return (string)item.Tag;
        }

        static Incident IncidentFromItem(ListViewItem item)
        {
            return global::App.IncidentStore.LoadById((string)item.Tag);
        }

        static bool IsIncidentPresent(Incident incident)
        {
            return incident != null;
        }

        /// <summary>
        /// True when the incident id is not already in KnownIncidentIds.
        /// </summary>
        bool IsNotDismissed(Incident incident)
        {
            return !this.KnownIncidentIds.Contains(incident.Id);
        }

        /// <summary>
        /// Compares Status exactly to "closed", case-sensitive. Any other value, including empty,
        /// counts as open.
        /// </summary>
        static bool IsOpen(Incident incident)
        {
            return incident.Status != "closed";
        }

        /// <summary>
        /// True only for major incidents that are not closed.
        /// </summary>
        static bool IsOpenMajor(Incident incident)
        {
            return incident.IsMajor && incident.Status != "closed";
        }

        static bool IsOverdue(Incident incident)
        {
            return incident.Overdue;
        }

        static bool IsAutoClosed(Incident incident)
        {
            return incident.AutoClosed;
        }

        static bool NeedsReview(Incident incident)
        {
            return incident.NeedsReview;
        }

        /// <summary>
        /// Reads NextDue.Length, so a NextDue of null would throw here. An empty string means no
        /// report is due.
        /// </summary>
        static bool HasNextDue2(Incident incident)
        {
            return incident.NextDue.Length > 0;
        }

        static DateTime DetectedAt(Incident incident)
        {
            return incident.Detected;
        }

        static string DescribeNextDue(Incident incident)
        {
            return incident.Id + ": " + incident.NextDue;
        }

        /// <summary>
        /// True when the incident needs review, has a due report, or both.
        /// </summary>
        static bool NeedsAttention(Incident incident)
        {
            return incident.NeedsReview || incident.NextDue.Length > 0;
        }

        static string DescribeIncident(Incident incident)
        {
            // When both apply, the review text wins and the due date is not shown.
            return incident.Id + (incident.NeedsReview ? " (firewall changed outside Quametix)" : " (report due " + incident.NextDue + ")");
        }

        static Incident FindIncident(string id)
        {
            return global::App.IncidentStore.LoadById(id);
        }

        /// <summary>
        /// Null-safe variant of IsOpen for ids that may no longer load from the store.
        /// </summary>
        static bool IsOpenIncident(Incident incident)
        {
            return incident != null && incident.Status != "closed";
        }

        /// <summary>
        /// An empty user name is excluded. These selectors feed login-failure grouping by user and
        /// by country.
        /// </summary>
        static bool HasUser(LoginFailure failure)
        {
            return failure.User.Length > 0;
        }

        static string UserOf(LoginFailure failure)
        {
            return failure.User;
        }

        static int CountAttempts(IGrouping<string, LoginFailure> group)
        {
            return group.Count();
        }

        static string BuildGroupLabel(IGrouping<string, LoginFailure> group)
        {
            return group.Key + " (" + group.Count() + ")";
        }

        static string CountryOf(LoginFailure failure)
        {
            // Maps the failure's IP address to a country through the Whois lookup.
            return Whois.Country(failure.Ip);
        }

        static bool HasText3(string text)
        {
            return text.Length > 0;
        }

        static string Identity(string text)
        {
            return text;
        }

        static int CountAttempts(IGrouping<string, string> group)
        {
            return group.Count();
        }

        static string BuildGroupLabel(IGrouping<string, string> group)
        {
            // Labels a group with its key and size. For example, three entries for "admin" give
            // "admin (3)". The LoginFailure overload above builds the same label.
            return group.Key + " (" + group.Count() + ")";
        }

        void OnShowTipsDialog(object sender, EventArgs e)
        {
            this.ShowLicenseDialog();
        }

        void OnResetView(object sender, EventArgs e)
        {
            this.RefreshLicenseStatus();
        }

        /// <summary>
        /// Makes a 16x16 bitmap and turns on anti-aliasing before running the draw callback. The
        /// Graphics is disposed before return, and the caller owns the returned bitmap.
        /// </summary>
        static Bitmap CreateIcon(Action<Graphics> draw)
        {
            Bitmap bitmap = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                draw(g);
            }
            return bitmap;
        }

        static void DrawShieldIcon(Graphics g)
        {
            // A 12x12 grey-blue square with a dim outline, two white horizontal bars at y 5 and 9,
            // and a lime-green dot to the right of each bar.
            g.FillRectangle(new SolidBrush(Color.FromArgb(70, 80, 110)), 2, 2, 12, 12);
            g.DrawRectangle(Pens.DimGray, 2, 2, 12, 12);
            g.FillRectangle(Brushes.White, 4, 5, 6, 1);
            g.FillRectangle(Brushes.White, 4, 9, 6, 1);
            g.FillEllipse(Brushes.LimeGreen, 11, 4, 2, 2);
            g.FillEllipse(Brushes.LimeGreen, 11, 8, 2, 2);
        }

        static void DrawCheckIcon(Graphics g)
        {
            // A green 12x8 rectangle with three gold 2x3 bars below it at x 4, 7 and 10.
            g.FillRectangle(new SolidBrush(Color.FromArgb(0, 140, 70)), 2, 3, 12, 8);
            g.DrawRectangle(Pens.DarkGreen, 2, 3, 12, 8);
            g.FillRectangle(new SolidBrush(Color.FromArgb(220, 180, 40)), 4, 11, 2, 3);
            g.FillRectangle(new SolidBrush(Color.FromArgb(220, 180, 40)), 7, 11, 2, 3);
            g.FillRectangle(new SolidBrush(Color.FromArgb(220, 180, 40)), 10, 11, 2, 3);
        }

        static void DrawSpinnerIcon(Graphics g)
        {
            SolidBrush brush = new SolidBrush(Color.FromArgb(120, 120, 120));
            // Places eight 3x3 squares at 45-degree steps on a radius of 6 around the centre (8,
            // 8). At angle 0, x = 14 and y = 8, so that square runs from 12.5 to 15.5.
            for (int angle = 0; angle < 360; angle += 45)
            {
                double radians = angle * Math.PI / 180.0;
                float x = 8f + (float)(6.0 * Math.Cos(radians));
                float y = 8f + (float)(6.0 * Math.Sin(radians));
                g.FillRectangle(brush, x - 1.5f, y - 1.5f, 3f, 3f);
            }
            // A filled 10x10 circle over the squares, with a white 4x4 centre, forms a ring.
            g.FillEllipse(brush, 3, 3, 10, 10);
            g.FillEllipse(Brushes.White, 6, 6, 4, 4);
        }

        static void DrawListIcon(Graphics g)
        {
            // A white sheet with a steel-blue border.
            g.FillRectangle(Brushes.White, 3, 2, 10, 12);
            g.DrawRectangle(Pens.SteelBlue, 3, 2, 10, 12);
            Pen pen = new Pen(Color.FromArgb(40, 90, 180));
            // Draws four blue lines, at y 5, 7, 9 and 11, from x 5 to x 11.
            for (int y = 5; y <= 11; y += 2)
            {
                g.DrawLine(pen, 5, y, 11, y);
            }
        }

        static void DrawStopIcon(Graphics g)
        {
            // A red 2-pixel circle with a diagonal from the top-left to the bottom-right. The
            // using block disposes the pen.
            using (Pen pen = new Pen(Color.FromArgb(190, 30, 30), 2f))
            {
                g.DrawEllipse(pen, 2, 2, 12, 12);
                g.DrawLine(pen, 4, 4, 12, 12);
            }
        }

        static void DrawWarningIcon(Graphics g)
        {
            // An orange 8x8 circle in the upper left, with a short line from its lower-right edge
            // to the corner at (14, 14).
            using (Pen pen = new Pen(Color.FromArgb(220, 130, 0), 2f))
            {
                g.DrawEllipse(pen, 2, 2, 8, 8);
                g.DrawLine(pen, 10, 10, 14, 14);
            }
        }
    }
}
