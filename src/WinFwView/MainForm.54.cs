/*
 * Nested helper classes of the main form that hold the state their UI event handlers and deferred
 * calls need, each wired up elsewhere to controls of the main window or of a settings dialog. The
 * allow-list controller derives button captions and enabled states from the list's selection, its
 * filter text and each item's Tag (an FwRule, the strings "check" or "trusted", or something
 * else). The service panel reads the background service's status through PipeClient, runs install,
 * start, stop and uninstall commands, and offers a restart when the service state no longer
 * matches MainForm.IsDesignMode. VPN account loading reads Active Directory and the accounting log
 * first, then hands the result to the UI thread with BeginInvoke before the list is filled.
 * Several classes cache their delegates in static fields, so each delegate is created once and
 * then reused.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Management;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.DirectoryServices;
using Firewall;
using App;
using App.Controls;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        private sealed partial class AllowListController
        {
            /// <summary>
            /// Recomputes every action button from three inputs: the number of selected items,
            /// whether the filter box holds non-blank text, and the Tag of the items. Call it again
            /// whenever any of these change, because nothing here runs by itself.
            /// </summary>
            public void UpdateActionButtons()
            {
                int selectedCount = RuleList.SelectedItems.Count;
                bool filtered = FilterBox.Text.Trim().Length > 0;
                // With 3 items selected this gives "Ask AI about these 3..."; with none selected
                // and a filter typed it counts the items shown, e.g. "Ask AI about the 12
                // shown...".
                ApplyButton.Text = selectedCount == 1 ? "Ask AI about this..." : selectedCount > 1 ? "Ask AI about these " + selectedCount + "..." : filtered ? "Ask AI about the " + RuleList.Items.Count + " shown..." : "Ask AI about all...";
                ApplyButton.Enabled = RuleList.Items.Count > 0;
                List<ListViewItem> selected = RuleList.SelectedItems.Cast<ListViewItem>().ToList();
                // With a selection, the button is enabled when any selected item is not a "check"
                // item. With no selection, it is enabled only when exactly one item is listed and
                // that item is not "check". The ?? stores the delegate in a field on first use.
                AddButton.Enabled = selectedCount > 0 ? selected.Any(IsCheckItem2 ?? (IsCheckItem2 = IsNotCheckItem)) : RuleList.Items.Count == 1 && !"check".Equals(RuleList.Items[0].Tag);
                CreateButton.Enabled = selected.Any(IsSelectable ?? (IsSelectable = IsBlockable));
                ListViewItem current = SelectedItemGetter();
                // Enabled when the current item's Tag is null, an FwRule, or the string "check".
                // Any other Tag, such as "trusted", disables it.
                EditButton.Enabled = current != null && (!(current.Tag != null && !(current.Tag is FwRule)) || "check".Equals(current.Tag));
                // Shown only while at least one listed item carries the "check" Tag. The cached
                // field holds IsCheckItem.
                ConfirmButton.Visible = RuleList.Items.Cast<ListViewItem>().Any(IsBlockable2 ?? (IsBlockable2 = IsCheckItem));
                ConfirmButton.Enabled = current != null && "check".Equals(current.Tag);
                // True when every selected item wraps an FwRule. With no selection, true only when
                // the single listed item is an FwRule.
                bool allRules = selectedCount > 0 ? RuleList.SelectedItems.Cast<ListViewItem>().All(IsRemovable ?? (IsRemovable = HasRuleTag)) : RuleList.Items.Count == 1 && RuleList.Items[0].Tag is FwRule;
                // Rules are deleted while other items are only removed so the user is asked again.
                // For example, two selected rules give "Delete these 2 rules", and one non-rule
                // item gives "Remove (ask again)".
                AddButton.Text = allRules ? (selectedCount > 1 ? "Delete these " + selectedCount + " rules" : "Delete this rule") : (selectedCount > 1 ? "Remove these " + selectedCount + " (ask again)" : "Remove (ask again)");
            }
            public void HandleRefreshClick(object sender, EventArgs e) { ListRefreshed(); }
            public void OpenRuleDialog(object sender, EventArgs e)
            {
                // Without a selection the whole list is sent. The list holds only the items that
                // pass the filter, so this is the "shown" set named on the button.
                IEnumerable<ListViewItem> items = RuleList.SelectedItems.Count > 0 ? RuleList.SelectedItems.Cast<ListViewItem>() : RuleList.Items.Cast<ListViewItem>();
                // Each row holds the texts of the first three columns.
                List<string[]> rows = items.Select(ToFields ?? (ToFields = ToRowValues)).ToList();
                // The last argument tells the review dialog that only a subset is passed. If the
                // call returns null, the previous Dialog is kept.
                Dialog = Context.Main2.ShowOutboundReview(FormHost.Form, rows, RuleList.SelectedItems.Count > 0 || FilterBox.Text.Trim().Length > 0) ?? Dialog;
            }
            /// <summary>
            /// Detaches the review dialog from the closing owner and drops TopMost. A WinForms
            /// owned form closes with its owner, so without this the dialog would go away too.
            /// </summary>
            public void OnOpenedFormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
            {
                if (Dialog != null && !Dialog.IsDisposed)
                {
                    Dialog.Owner = null;
                    Dialog.TopMost = false;
                }
            }
            /// <summary>
            /// Refits the button to its current caption and re-lays out the panel, since
            /// UpdateActionButtons changes the text often.
            /// </summary>
            public void ResizeAskAiButton(object sender, EventArgs e) { ApplyButton.Width = DialogFrame.ButtonWidth(ApplyButton, Phase.Link); Firewall.PerformLayout(); }
            /// <summary>
            /// Keeps the button at least 190 pixels wide so it does not shrink and grow as its
            /// caption switches between delete and remove wording.
            /// </summary>
            public void ResizeDeleteButton(object sender, EventArgs e) { AddButton.Width = Math.Max(190, DialogFrame.ButtonWidth(AddButton, Phase.Standard)); Firewall.PerformLayout(); }
            /// <summary>
            /// Pairs the fields with no rule; GetRuleFlag reports such entries as 0.
            /// </summary>
            private static KeyValuePair<FwRule, string[]> CreateRuleEntry(string[] fields) { return new KeyValuePair<FwRule, string[]>(null, fields); }
            /// <summary>
            /// The third field holds the program path; a null path becomes an empty name.
            /// </summary>
            private static string GetProgramFileName(KeyValuePair<FwRule, string[]> entry) { return Path.GetFileName(entry.Value[2] ?? ""); }
            private static string GetProgramPath(KeyValuePair<FwRule, string[]> entry) { return entry.Value[2] ?? ""; }
            private static int GetRuleFlag(KeyValuePair<FwRule, string[]> entry) { return entry.Key == null ? 0 : 1; }
            private static bool IsRuleItem(ListViewItem item) { return item.Tag is FwRule; }
            private static FwRule GetRule(ListViewItem item) { return (FwRule)item.Tag; }
            /// <summary>
            /// True for items that are neither a rule nor a pending "check" item.
            /// </summary>
            private static bool IsUnmanagedItem(ListViewItem item) { return !(item.Tag is FwRule) && !"check".Equals(item.Tag); }
            /// <summary>
            /// Builds a two-field row: the path text, plus the marker "byname" when the item has
            /// any Tag.
            /// </summary>
            private static string[] BuildNameRow(ListViewItem item) { return new string[] { item.SubItems[2].Text, item.Tag != null ? "byname" : "" }; }
            private static bool IsUntrustedItem(ListViewItem item) { return !(item.Tag is FwRule) && !"trusted".Equals(item.Tag); }
            private static string GetPathText(ListViewItem item) { return item.SubItems[2].Text; }
            private static bool IsNotCheckItem(ListViewItem item) { return !"check".Equals(item.Tag); }
            /// <summary>
            /// Only items that are not rules, not "trusted", and whose first column is not already
            /// "Block" can be blocked.
            /// </summary>
            private static bool IsBlockable(ListViewItem item) { return !(item.Tag is FwRule) && !"trusted".Equals(item.Tag) && item.SubItems[0].Text != "Block"; }
            private static bool IsCheckItem(ListViewItem item) { return "check".Equals(item.Tag); }
            private static bool HasRuleTag(ListViewItem item) { return item.Tag is FwRule; }
            private static string[] ToRowValues(ListViewItem item) { return new string[] { item.SubItems[0].Text, item.SubItems[1].Text, item.SubItems[2].Text }; }
            /// <summary>
            /// Carries the search text into a predicate. Note the direction: ContainsSearchText
            /// tests whether the argument occurs inside SearchText, ignoring case, not the other
            /// way round.
            /// </summary>
            private sealed class CheckFilter
            {
                public MainForm.AllowListController Controller;
                public MainForm.AllowWindowRef WindowRef;
                public MainForm.AllowListState State;
                public string SearchText;
                public CheckFilter()
                {
                }
                public bool ContainsSearchText(string value)
                {
                    return SearchText.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            /// <summary>
            /// Same shape as CheckFilter, but matching against ProgramText.
            /// </summary>
            private sealed class ProgramTextFilter
            {
                public MainForm.AllowListController Controller;
                public MainForm.AllowWindowRef WindowRef;
                public MainForm.AllowListState State;
                public string ProgramText;
                public ProgramTextFilter()
                {
                }
                public bool ContainsProgramText(string value)
                {
                    return ProgramText.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            private sealed class BlockSelection
            {
                public MainForm.AllowListController Controller;
                public MainForm.AllowWindowRef WindowRef;
                public MainForm.AllowListState State;
                public List<string> ExcludeList;
                public BlockSelection()
                {
                }
                /// <summary>
                /// List&lt;string&gt;.Contains uses ordinary string equality, so this test is
                /// case-sensitive.
                /// </summary>
                public bool NotInExcludeList(string value)
                {
                    return ExcludeList.Contains(value) == false;
                }
            }
        }
        private sealed class OwnerFormHolder
        {
            /// <summary>
            /// The form that message boxes raised by the service panel are shown over.
            /// </summary>
            public Form Owner;
            public OwnerFormHolder()
            {
            }
        }
        private sealed class ServiceControlPanel
        {
            public MainForm.OwnerFormHolder OwnerHolder;
            public Label StatusLabel;
            public Button InstallButton;
            public Button StartButton;
            public Button StopButton;
            public Button UninstallButton;
            public Label HintLabel;
            public Action AfterChange;
            /// <summary>
            /// Receives each command from the click handlers, so one place decides how a command is
            /// run.
            /// </summary>
            public Action<Func<int>> runServiceAction;
            public MainForm ParentForm;
            /// <summary>
            /// Static caches for the command delegates; install is not cached because
            /// InstallService is an instance method.
            /// </summary>
            private static Func<int> startCommand;
            private static Func<int> stopCommand;
            private static Func<int> uninstallCommand;
            public ServiceControlPanel()
            {
            }
            /// <summary>
            /// A null status from PipeClient.GetServiceStatus means the service is not installed;
            /// every button and label below branches on that.
            /// </summary>
            public void UpdateStatus()
            {
                Nullable<ServiceControllerStatus> status = PipeClient.GetServiceStatus();
                // For example, a stopped service shows "Installed, but stopped."; a running one
                // shows the green message.
                StatusLabel.Text = status != null ? status == ServiceControllerStatus.Running ? "Running - protection is active in the background." : "Installed, but " + status.ToString().ToLowerInvariant() + "." : "Not installed - protection runs only while this window is open.";
                StatusLabel.ForeColor = status == ServiceControllerStatus.Running ? Color.FromArgb(0, 120, 0) : Color.FromArgb(190, 110, 0);
                // All four buttons need administrator rights. Install is enabled only when the
                // service is absent, start only when it is Stopped, stop only when it is Running,
                // and uninstall whenever it is installed.
                InstallButton.Enabled = ParentForm.isAdministrator && status == null;
                StartButton.Enabled = ParentForm.isAdministrator && status == ServiceControllerStatus.Stopped;
                StopButton.Enabled = ParentForm.isAdministrator && status == ServiceControllerStatus.Running;
                UninstallButton.Enabled = ParentForm.isAdministrator && status != null;
                bool running = status == ServiceControllerStatus.Running;
                // When whether the service runs differs from MainForm.IsDesignMode, the window has
                // to restart to match. For example, running with IsDesignMode false gives "Restart
                // this window to connect to the service."
                HintLabel.Text = !ParentForm.isAdministrator ? "Run Quametix as administrator to change the service." : running != MainForm.IsDesignMode ? "Restart this window to " + (running ? "connect to the service." : "take over protection itself.") : "";
            }
            /// <summary>
            /// Runs a command with the wait cursor showing and reports any non-zero return code.
            /// The finally block restores the cursor even if the command throws, but then
            /// AfterChange and the restart offer are skipped.
            /// </summary>
            public void RunServiceCommand(Func<int> command)
            {
                ParentForm.Cursor = Cursors.WaitCursor;
                int code;
                try { code = command(); if (code != 0) MessageDialogs.Show(this.OwnerHolder.Owner, "The service command failed (code " + code + ").", "Quametix Protection service"); }
                finally { ParentForm.Cursor = Cursors.Default; }
                // Lets the caller refresh its view, e.g. through UpdateStatus, before the new
                // status is read below.
                AfterChange();
                Nullable<ServiceControllerStatus> status = PipeClient.GetServiceStatus();
                bool running = status != null && status == ServiceControllerStatus.Running;
                // Uses the same mismatch test as UpdateStatus to offer an immediate restart.
                if (running != MainForm.IsDesignMode && MessageDialogs.Show(this.OwnerHolder.Owner, "Restart the Quametix window now so it " + (running ? "connects to the service" : "takes over protection itself") + "?", "Quametix", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // Flush failures are ignored so the restart still happens.
                    try { ParentForm.banStore.Flush(); } catch { }
                    Application.Restart();
                }
            }
            public void OnInstallClick(object sender, EventArgs e) { runServiceAction(this.InstallService); }
            public void OnStartClick(object sender, EventArgs e) { runServiceAction(startCommand ?? (startCommand = StartServiceAndWait)); }
            public void OnStopClick(object sender, EventArgs e) { runServiceAction(stopCommand ?? (stopCommand = StopServiceAndWait)); }
            public void OnUninstallClick(object sender, EventArgs e) { runServiceAction(uninstallCommand ?? (uninstallCommand = UninstallService)); }
            private int InstallService()
            {
                // Flushes the ban store before installing, only when IsDesignMode is false; a
                // failed flush does not stop the install.
                if (!MainForm.IsDesignMode) { try { ParentForm.banStore.Flush(); } catch { } }
                return QuametixService.Install(Application.ExecutablePath);
            }
            private static int StartServiceAndWait()
            {
                // Waits up to 30 seconds for Running. Any exception, including the wait timing
                // out, returns -1, which RunServiceCommand reports as a failed command.
                try { using (ServiceController controller = new ServiceController("QuametixProtection")) { controller.Start(); controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); } return 0; }
                catch { return -1; }
            }
            private static int StopServiceAndWait()
            {
                // Same pattern as start, waiting up to 30 seconds for Stopped.
                try { using (ServiceController controller = new ServiceController("QuametixProtection")) { controller.Stop(); controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); } return 0; }
                catch { return -1; }
            }
            private static int UninstallService() { return QuametixService.Uninstall(false); }
        }
        private sealed class AutoBanMenuUpdater
        {
            public ToolStripMenuItem AutoBanMenuItem;
            public MainForm MainWindow;
            public AutoBanMenuUpdater()
            {
            }
            /// <summary>
            /// Syncs the menu item's check mark and its caption with the current auto-ban flag and
            /// duration each time it runs.
            /// </summary>
            public void UpdateAutoBanMenu(object sender, EventArgs e)
            {
                AutoBanMenuItem.Checked = MainWindow._autoBanScans;
                AutoBanMenuItem.Text = "Ban port scanners automatically (" + ProtectionSettings.DescribeHours(ProtectionSettings.AutoBanHours) + ")";
            }
        }
        private sealed class DialogHost2
        {
            public Form HostForm;
            public DialogHost2()
            {
            }
            /// <summary>
            /// Adds a group box at a fixed left edge and width to HostForm; the caller supplies top
            /// and height and then adds controls to the returned box.
            /// </summary>
            public GroupBox AddGroupBox(string title, int top, int height)
            {
                GroupBox box = new GroupBox(); box.Text = title; box.Left = 12; box.Top = top; box.Width = 476; box.Height = height; HostForm.Controls.Add(box);
                return box;
            }
        }
        private sealed class PortScanSettings
        {
            public MainForm.DialogHost2 GroupFactory;
            public NumericUpDown PortCountBox;
            public NumericUpDown GapSecondsBox;
            public CheckBox AutoScanCheckBox;
            public ComboBox PortPresetBox;
            public CheckBox PortListCheckBox;
            public TextBox PortListText;
            public CheckBox KnockCheckBox;
            public NumericUpDown KnockCountBox;
            public NumericUpDown KnockGapBox;
            public NumericUpDown KnockLimitBox;
            public Label SummaryLabel;
            public Action ChangedAction;
            public PortScanSettings()
            {
            }
            public void OnResetPortCount(object sender, EventArgs e) { PortCountBox.Value = DefaultScanPorts; }
            public void OnResetGapSeconds(object sender, EventArgs e) { GapSecondsBox.Value = DefaultScanGapSec; }
            public void OnAutoScanToggled(object sender, EventArgs e) { PortPresetBox.Enabled = AutoScanCheckBox.Checked; }
            /// <summary>
            /// Turns auto-ban on and selects the entry for 168 hours. If that value is not in
            /// AllowedAutoBanHours, IndexOf returns -1 and the selection is cleared.
            /// </summary>
            public void OnSelectDefaultPreset(object sender, EventArgs e) { AutoScanCheckBox.Checked = true; PortPresetBox.SelectedIndex = Array.IndexOf(ProtectionSettings.AllowedAutoBanHours, 168); }
            public void OnPortListToggled(object sender, EventArgs e) { PortListText.Enabled = PortListCheckBox.Checked; }
            public void OnSelectDefaultPorts(object sender, EventArgs e) { PortListCheckBox.Checked = true; PortListText.Text = "21,22,23,135,137,138,139,161,445,1433,1434,1521,2323,2375,3306,5432,5900,5985,5986,6379,9200,11211,27017"; }
            /// <summary>
            /// The three knock fields are editable only while knock detection is checked.
            /// </summary>
            public void OnKnockToggled(object sender, EventArgs e) { KnockCountBox.Enabled = KnockGapBox.Enabled = KnockLimitBox.Enabled = KnockCheckBox.Checked; }
            /// <summary>
            /// Restores the knock defaults: 20, the default scan gap and 50.
            /// </summary>
            public void OnResetKnockDefaults(object sender, EventArgs e) { KnockCheckBox.Checked = ProtectionSettings.KnockDefaultOn; KnockCountBox.Value = 20; KnockGapBox.Value = DefaultScanGapSec; KnockLimitBox.Value = 50; }
            /// <summary>
            /// For example, 10 ports and 5 seconds read "a scan is reported after 10 different
            /// ports with at most 5 s between probes."
            /// </summary>
            public void UpdateSummary() { SummaryLabel.Text = "= a scan is reported after " + PortCountBox.Value + " different ports with at most " + GapSecondsBox.Value + " s between probes."; }
            /// <summary>
            /// Port and knock edits both go to the same ChangedAction.
            /// </summary>
            public void OnPortSettingChanged(object sender, EventArgs e) { ChangedAction(); }
            public void OnKnockSettingChanged(object sender, EventArgs e) { ChangedAction(); }
        }
        private sealed class GroupListEditor
        {
            public ListBox GroupListBox;
            public Button RemoveGroupButton;
            public Func<string> SelectedEntryGetter;
            public TextBox NewEntryBox;
            public ComboBox GroupChoiceBox;
            public Label FeedbackLabel;
            public MainForm MainWindow;
            public GroupListEditor()
            {
            }
            /// <summary>
            /// Removes whatever row is selected, including "group:" rows.
            /// </summary>
            public void OnRemoveEntry(object sender, EventArgs e) { if (GroupListBox.SelectedIndex >= 0) GroupListBox.Items.RemoveAt(GroupListBox.SelectedIndex); }
            public string GetSelectedEntry()
            {
                string entry = GroupListBox.SelectedItem as string;
                // Returns null for empty or "group:" rows, so the remove and lookup handlers treat
                // them as having no selection; other entries are resolved to a display name.
                return string.IsNullOrEmpty(entry) || entry.StartsWith("group:", StringComparison.OrdinalIgnoreCase) ? null : MainForm.ResolveDisplayName(entry);
            }
            public void UpdateRemoveButton(object sender, EventArgs e) { RemoveGroupButton.Enabled = SelectedEntryGetter() != null; }
            /// <summary>
            /// Both open and activate start a WHOIS lookup for the resolved entry.
            /// </summary>
            public void OnOpenSelected(object sender, EventArgs e) { string entry = SelectedEntryGetter(); if (entry != null) MainWindow.StartWhois(entry); }
            public void OnEntryActivated(object sender, EventArgs e) { string entry = SelectedEntryGetter(); if (entry != null) MainWindow.StartWhois(entry); }
            /// <summary>
            /// Index 0 is never turned into an entry; any later choice fills the box with "group:"
            /// plus the group name.
            /// </summary>
            public void OnGroupChosen(object sender, EventArgs e) { if (GroupChoiceBox.SelectedIndex > 0) NewEntryBox.Text = "group:" + GroupChoiceBox.Text; }
            /// <summary>
            /// Validates the trimmed text. On error the text stays in the box and the reason is
            /// shown. On success the entry is added unless an equal string is already listed, and
            /// the box and message are cleared.
            /// </summary>
            public void OnAddEntry(object sender, EventArgs e)
            {
                string entry = NewEntryBox.Text.Trim();
                string error = ScanExceptionList.ValidateEntry(entry);
                if (error != null) { FeedbackLabel.Text = "\"" + entry + "\": " + error; }
                else { if (!GroupListBox.Items.Contains(entry)) GroupListBox.Items.Add(entry); NewEntryBox.Clear(); FeedbackLabel.Text = ""; }
            }
        }
        private sealed class ProgramLookup
        {
            public string ReportPath;
            public bool IncludeAll;
            public List<VpnSession> Sessions;
            public MainForm MainWindow;
            public ProgramLookup()
            {
            }
            /// <summary>
            /// Clears the scanning flag before refreshing the VPN list with the stored sessions,
            /// report path and flag.
            /// </summary>
            public void RunRefresh()
            {
                this.MainWindow.IsScanning = false;
                this.MainWindow.RefreshVpnList(this.Sessions, this.ReportPath, this.IncludeAll);
            }
        }
        private sealed class VpnAccountsLoader
        {
            public Action LoadCompleted;
            public MainForm MainWindow;
            public List<VpnSession> ActiveSessions;
            private static Func<string, string> normalizeAccountDelegate;
            private static Func<VpnAllowed, string> sortKeySelector;
            public VpnAccountsLoader()
            {
            }
            /// <summary>
            /// Fills ExtraList with the allowed VPN accounts sorted by user name. Each account is
            /// marked as connected, stale, disabled or normal, and the footer then gets a count of
            /// stale accounts.
            /// </summary>
            public void PopulateVpnAccounts()
            {
                VpnAccountEvaluator evaluator = new VpnAccountEvaluator();
                evaluator.Loader = this;
                // Returns before touching the list when no accounts have been loaded yet.
                if (this.MainWindow.AllowedVpnUsers == null) return;
                evaluator.Normalizer = normalizeAccountDelegate ?? (normalizeAccountDelegate = NormalizeAccountName);
                evaluator.ActiveUsers = new HashSet<string>(this.ActiveSessions.Select(evaluator.GetSessionUser), StringComparer.OrdinalIgnoreCase);
                evaluator.LastLogonSelector = evaluator.GetLastLogon;
                this.MainWindow.ExtraList.BeginUpdate();
                this.MainWindow.ExtraList.Items.Clear();
                foreach (VpnAllowed account in this.MainWindow.AllowedVpnUsers.OrderBy(sortKeySelector ?? (sortKeySelector = GetUserName)))
                {
                    // An account counts as connected when either its user name or its normalized
                    // UPN is in the active set.
                    bool connected = evaluator.ActiveUsers.Contains(account.User ?? "") || evaluator.ActiveUsers.Contains(evaluator.Normalizer(account.Upn));
                    Nullable<DateTime> lastLogon = evaluator.LastLogonSelector(account);
                    // An account that never logged on gets MaxValue, so it counts as older than
                    // any limit.
                    TimeSpan age = lastLogon != null ? DateTime.Now - lastLogon.Value : TimeSpan.MaxValue;
                    // Past 90 days the age is also shown in whole months, e.g. 200 days gives
                    // 200/30 = 6.67, truncated to "(6 months ago)".
                    ListViewItem item = new ListViewItem(new string[] { account.User, account.Name ?? "", account.Disabled ? "DISABLED" : account.Locked ? "locked" : "enabled", (lastLogon == null ? "never" : lastLogon.Value.ToString("yyyy-MM-dd") + (age.TotalDays > 90 ? "  (" + (int)(age.TotalDays / 30) + " months ago)" : "")), account.PwdSet == null ? "" : account.PwdSet.Value.ToString("yyyy-MM-dd"), connected ? "yes" : "" });
                    // Connected accounts are bold, enabled accounts that are unused for 90+ days
                    // are orange, and disabled accounts are gray; the checks run in that order.
                    if (connected) item.Font = new Font(this.MainWindow.ExtraList.Font, FontStyle.Bold);
                    else if (!account.Disabled && (lastLogon == null || age.TotalDays > 90)) item.ForeColor = Color.FromArgb(170, 90, 0);
                    else if (account.Disabled) item.ForeColor = Color.Gray;
                    this.MainWindow.ExtraList.Items.Add(item);
                }
                this.MainWindow.ExtraList.EndUpdate();
                this.MainWindow.AutoSizeColumns(this.MainWindow.ExtraList, false);
                // Uses the same 90-day rule as the orange colouring. Connected accounts get the
                // current time from GetLastLogon, so they are never counted.
                int staleCount = this.MainWindow.AllowedVpnUsers.Count(evaluator.IsStale);
                this.MainWindow.FooterLabel.Text = "Allowed to connect by VPN (Active Directory: Dial-in = Allow access): " + this.MainWindow.AllowedVpnUsers.Count + " accounts" + (staleCount > 0 ? "  -  " + staleCount + " not used for 90+ days (orange): remove their VPN access?" : "") + "   (accounts set to 'Control access through NPS Network Policy' are decided by the policy and not listed)";
            }
            /// <summary>
            /// Does the slow directory and accounting-log reads on the calling thread, then posts
            /// ApplyResult to the form's UI thread.
            /// </summary>
            public void LoadVpnAccountsAsync()
            {
                VpnLoadResult result = new VpnLoadResult();
                result.Loader = this;
                result.LoadedAccounts = DirectoryUsers.LoadVpnUsers(out result.ReadError);
                // An accounting-log failure is ignored and leaves the previous LastSeenByAddress
                // in place.
                try { if (AccountingLog.Available) this.MainWindow.LastSeenByAddress = AccountingLog.LatestLogonByUser(); }
                catch { }
                // If BeginInvoke throws, for example because the form's handle is gone, only the
                // flag is cleared and the result is dropped.
                try { this.MainWindow.BeginInvoke(new Action(result.ApplyResult)); }
                catch { this.MainWindow.IsVpnConnected = false; }
            }
            private static string NormalizeAccountName(string account)
            {
                account = account ?? ""; int slash = account.IndexOf('\\'); if (slash >= 0) account = account.Substring(slash + 1);
                int at = account.IndexOf('@'); return at > 0 ? account.Substring(0, at) : account;
            }
            private static string GetUserName(VpnAllowed account)
            {
                return account.User;
            }
            private sealed class VpnAccountEvaluator
            {
                public MainForm.VpnAccountsLoader Loader;
                public Func<string, string> Normalizer;
                public HashSet<string> ActiveUsers;
                public Func<VpnAllowed, Nullable<DateTime>> LastLogonSelector;
                public VpnAccountEvaluator()
                {
                }
                public string GetSessionUser(VpnSession session)
                {
                    return this.Normalizer(session.User);
                }
                /// <summary>
                /// Starts from the directory's LastLogon, takes any later time found in the
                /// accounting log under the user name or the normalized UPN, and uses the current
                /// time when the account is connected now.
                /// </summary>
                public Nullable<DateTime> GetLastLogon(VpnAllowed account)
                {
                    Nullable<DateTime> lastLogon = account.LastLogon;
                    string[] names = new string[] { account.User, this.Normalizer(account.Upn) };
                    foreach (string name in names)
                    {
                        DateTime seen;
                        // Empty names are skipped so they cannot match an empty key in the log.
                        if (!string.IsNullOrEmpty(name) && this.Loader.MainWindow.LastSeenByAddress.TryGetValue(name, out seen))
                            if (!lastLogon.HasValue || seen > lastLogon.Value) lastLogon = new Nullable<DateTime>(seen);
                    }
                    if (this.ActiveUsers.Contains(account.User ?? "") || this.ActiveUsers.Contains(this.Normalizer(account.Upn))) lastLogon = DateTime.Now;
                    return lastLogon;
                }
                public bool IsStale(VpnAllowed account)
                {
                    Nullable<DateTime> lastLogon = this.LastLogonSelector(account);
                    // An account is stale only when it is enabled and has never logged on or last
                    // did so more than 90 days ago.
                    return !account.Disabled && (lastLogon == null || (DateTime.Now - lastLogon.Value).TotalDays > 90);
                }
            }
            private sealed class VpnLoadResult
            {
                public MainForm.VpnAccountsLoader Loader;
                public string ReadError;
                public List<VpnAllowed> LoadedAccounts;
                public VpnLoadResult()
                {
                }
                /// <summary>
                /// Runs on the UI thread through BeginInvoke. A null account list means the
                /// directory read failed, and only the error is shown. Otherwise the accounts and
                /// their UTC load time are stored before LoadCompleted is called.
                /// </summary>
                public void ApplyResult()
                {
                    this.Loader.MainWindow.IsVpnConnected = false;
                    if (this.LoadedAccounts == null) { this.Loader.MainWindow.FooterLabel.Text = "Allowed to connect by VPN: Active Directory not readable (" + this.ReadError + ")"; }
                    else { this.Loader.MainWindow.AllowedVpnUsers = this.LoadedAccounts; this.Loader.MainWindow.AllowedVpnLoadedUtc = DateTime.UtcNow; this.Loader.LoadCompleted(); }
                }
            }
        }
        private sealed class FilterContext
        {
            public string SearchText;
            public FilterContext()
            {
            }
            /// <summary>
            /// Tests whether the argument occurs inside SearchText, ignoring case.
            /// </summary>
            public bool ContainsText(string value)
            {
                return this.SearchText.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        private sealed class FtpLogWatcher
        {
            public List<string> WatchedLogs;
            public string ServerKind;
            private static Func<string, string[]> splitLineDelegate;
            public FtpLogWatcher()
            {
            }
            /// <summary>
            /// An empty ServerKind matches every server.
            /// </summary>
            public bool MatchesKind(FtpServerInfo server)
            {
                return this.ServerKind.Length == 0 || server.Kind == this.ServerKind;
            }
            /// <summary>
            /// Describes one log folder from a matching WatchedLogs line. Each line has at least
            /// four '|' fields: folder, lines read, lines understood and the last-line time for
            /// DateTimeConvert.ParseUnixTicks.
            /// </summary>
            public string DescribeWatch(string logFolder)
            {
                FtpLogKeyMatcher matcher = new FtpLogKeyMatcher();
                matcher.Watcher = this;
                matcher.LogName = logFolder;
                string[] entry = this.WatchedLogs != null ? this.WatchedLogs.Select(splitLineDelegate ?? (splitLineDelegate = SplitLogLine)).FirstOrDefault(matcher.MatchesLogName) : null;
                // With no matching line the folder is shown as starting or not watched, depending
                // on whether the "server" feature is licensed.
                if (entry == null) return logFolder + " (" + (LicenseManager.HasFeature("server") ? "starting..." : "not watched") + ")";
                long linesRead, linesUnderstood;
                // Unparseable counts stay 0, so a bad line reads as no new line seen.
                long.TryParse(entry[1], out linesRead); long.TryParse(entry[2], out linesUnderstood);
                DateTime lastLine = DateTimeConvert.ParseUnixTicks(entry[3]);
                if (linesRead == 0) return logFolder + " (watching - no new line since Quametix started)";
                TimeSpan age = DateTime.UtcNow - lastLine;
                // The age uses the largest unit under its limit, e.g. 45 s gives "45 s", 125 s
                // gives "2 min" and 2 hours gives "2 h".
                return logFolder + " - " + linesRead.ToString("N0") + " lines read (" + linesUnderstood.ToString("N0") + " understood), last " + (age.TotalSeconds < 60 ? (int)age.TotalSeconds + " s" : age.TotalMinutes < 60 ? (int)age.TotalMinutes + " min" : (int)age.TotalHours + " h") + " ago";
            }
            private static string[] SplitLogLine(string line)
            {
                return line.Split('|');
            }
            private sealed class FtpLogKeyMatcher
            {
                public MainForm.FtpLogWatcher Watcher;
                public string LogName;
                public FtpLogKeyMatcher()
                {
                }
                public bool MatchesLogName(string[] fields)
                {
                    // Folders match ignoring case and trailing backslashes, so "C:\logs\" equals
                    // "C:\logs"; lines with fewer than four fields never match.
                    return fields.Length >= 4 && string.Equals(fields[0].TrimEnd('\\'), this.LogName.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        private sealed partial class LoginFailureReporter
        {
            public MainForm MainWindow;
            public LoginFailure Failure;
            private static Func<KeyValuePair<string, ListViewItem>, DateTime> lastSeenSelector;
            private static Func<KeyValuePair<string, ListViewItem>, string> keySelector;
            public LoginFailureReporter()
            {
            }
            /// <summary>
            /// Forwards the stored failure to the main window, so the call can be queued as a
            /// parameterless method.
            /// </summary>
            public void ReportFailure() { this.MainWindow.NotifyLoginFailure(this.Failure); }
        }
    }
}
