/*
 * Runs the main window's update notices, the Updates dialog and its text report, the context-menu
 * actions on the selected address, and a timer that fills in owner and country names in the list a
 * few at a time. It also holds small row, incident and label helpers, ways to hand work to the UI
 * thread, and the close handling that either hides the window to the tray or shuts everything
 * down. Update notices, the dialog and the report all read the same status dictionary through
 * PipeClient.GetString. Registry flags make each notice appear once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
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
        /// Shows at most one update balloon per call, and only while tray alerts are attached. It
        /// checks three cases in order: a finished update, a scheduled install, and an available
        /// version in notify-only mode. Each case writes a registry marker only when
        /// TrayAlerts.Notify returns true, so a balloon that fails to show is tried again on the
        /// next call.
        /// </summary>
        private void CheckForUpdates()
        {
            if (!TrayAlerts.Attached) return;
            var s = CachedStatus.Load();
            if (s == null) return;
            var now = DateTime.UtcNow;
            Version current = CachedStatus.Current;
            string last = PipeClient.GetString(s, "updatedTo");
            // The "updated" notice needs three things: the status's updatedTo equals the running
            // version, the update is under 3 days old, and this version has not been announced
            // yet. For example, an update done 2 days ago is announced once; one done 4 days ago
            // falls through to the else branch.
            if (last == current.ToString()
                && (now - DateTimeConvert.ParseUtc(PipeClient.GetString(s, "updatedUtc"))).TotalDays < 3
                && ReadRegistryString("NotifyUpdDone", "") != last)
            {
                if (TrayAlerts.Notify("update",
                        "Quametix updated to " + CachedStatus.FormatVersion(current),
                        "Your protection is running with the new version.",
                        ToolTipIcon.Info, new Action(ResetAndFocusList)))
                    WriteRegistryString("NotifyUpdDone", last);
            }
            else
            {
                string avail = PipeClient.GetString(s, "available");
                // Stops unless the available string parses as a Version and CachedStatus.IsNewer
                // says it is newer than the running one. An empty or malformed value ends the
                // method here.
                Version v; if (!Version.TryParse(avail, out v) || !CachedStatus.IsNewer(v, current)) return;
                DateTime at = DateTimeConvert.ParseUtc(PipeClient.GetString(s, "installAtUtc"));
                // An unparseable or missing install time comes back as DateTime.MinValue and skips
                // the announcement. A time at most 2 minutes in the past still counts. For
                // example, with an install at 10:00, a check at 10:01 announces it and a check at
                // 10:03 goes to the notify-only branch.
                if (at != DateTime.MinValue && at > now.AddMinutes(-2))
                {
                    // The marker joins the version and the raw install time, so moving the install
                    // of the same version to a new time announces it again.
                    string mark = avail + "|" + PipeClient.GetString(s, "installAtUtc");
                    if (ReadRegistryString("NotifyUpdAnn", "") != mark
                        && TrayAlerts.Notify("update",
                              "Quametix update at " + at.ToLocalTime().ToString("HH:mm"),
                              "Quametix " + CachedStatus.FormatVersion(v) + " will be installed at " + at.ToLocalTime().ToString("HH:mm")
                              + ". The protection restarts for a few seconds; Quametix opens again by itself.",
                              ToolTipIcon.Info, new Action(ResetAndFocusView)))
                        WriteRegistryString("NotifyUpdAnn", mark);
                }
                else if (CachedStatus.ParseMode(PipeClient.GetString(s, "mode")) == CachedStatus.UpdateMode.NotifyOnly
                         && ReadRegistryString("NotifyUpdAvail", "") != avail)
                {
                    // Only reached in notify-only mode. It is keyed by the available version
                    // string alone, so each new version is announced once.
                    if (TrayAlerts.Notify("update",
                            "Quametix " + CachedStatus.FormatVersion(v) + " is available",
                            "Quametix " + CachedStatus.FormatVersion(v) + " is available - Help > Check for updates.",
                            ToolTipIcon.Info, new Action(ResetAndFocusStatus)))
                        WriteRegistryString("NotifyUpdAvail", avail);
                }
            }
        }

        // The updates box: the mode, the last result and two buttons that
        // start a check / an install now.
        private void ShowUpdateSettings()
        {
            // The context object holds the dialog so the finally block can dispose it however the
            // setup steps end.
            var ctx = new UpdateDialogContext();
            ctx.Dialog = new Form { Text = "Updates", ClientSize = new Size(560, 330),
                               StartPosition = FormStartPosition.CenterParent,
                               FormBorderStyle = FormBorderStyle.FixedDialog,
                               MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
            try
            {
                Form f = ctx.Dialog;
                var ui = new UpdateDialogControls();
                ui.Context = ctx;
                ui.Window = this;
                DialogFrame head = DialogFrame.Create(f, "shield", "Updates",
                    "Quametix keeps itself up to date - signed by Northwind Systems and checked before it is installed.");
                // UseMnemonic is off, so an ampersand in the status text is shown as written.
                ui.InfoLabel = new Label { Left = 12, Top = 10, Width = 536, Height = 78, UseMnemonic = false };
                f.Controls.Add(ui.InfoLabel);
                var grp = new GroupBox { Left = 12, Top = 96, Width = 536, Height = 104, Text = "Install updates" };
                f.Controls.Add(grp);
                var rAuto = new RadioButton { Left = 12, Top = 22, Width = 510, Height = 22, Text = "Automatically (recommended)" };
                // In this code the "second" radio means the night-only mode and the "first" one
                // means notify-only. The automatic option stays a local variable.
                ui.SecondModeRadio = new RadioButton { Left = 12, Top = 46, Width = 510, Height = 22, Text = "Automatically, only at night (02:00 - 05:00)" };
                ui.FirstModeRadio = new RadioButton { Left = 12, Top = 70, Width = 510, Height = 22, Text = "Only tell me (Notify only)" };
                grp.Controls.AddRange(new Control[] { rAuto, ui.SecondModeRadio, ui.FirstModeRadio });
                // Preselects the stored mode. Any mode other than NotifyOnly or Night checks the
                // automatic option.
                switch (CachedStatus.CurrentMode) {
                    case CachedStatus.UpdateMode.NotifyOnly: ui.FirstModeRadio.Checked = true; break;
                    case CachedStatus.UpdateMode.Night: ui.SecondModeRadio.Checked = true; break;
                    default: rAuto.Checked = true; break; }
                // The note adds the 5-minute advance notice only when IsServerOperatingSystem
                // returns true.
                var note = new Label { Left = 12, Top = 208, Width = 536, Height = 48, ForeColor = Color.DimGray,
                    Text = "During an update the protection restarts for a few seconds and Quametix opens again by itself"
                           + (IsServerOperatingSystem() ? "; on this Server it is announced 5 minutes ahead." : ".")
                           + " The setting is for the whole computer (administrator)." };
                f.Controls.Add(note);
                ui.CheckButton = new Button { Text = "Check now", Left = 12, Top = 290, Width = 110, Height = 28 };
                ui.InstallButton = new Button { Text = "Install now", Left = 130, Top = 290, Width = 110, Height = 28, Visible = false };
                var bSave = new Button { Text = "Save", Left = 370, Top = 290, Width = 85, Height = 28 };
                var bClose = new Button { Text = "Close", Left = 463, Top = 290, Width = 85, Height = 28 };
                // Close returns Cancel and is also the form's CancelButton, so Escape closes the
                // dialog the same way.
                bClose.DialogResult = DialogResult.Cancel;
                f.Controls.AddRange(new Control[] { ui.CheckButton, ui.InstallButton, bSave, bClose });
                f.CancelButton = bClose;
                // The header frame takes both button groups and arranges them when Layout is
                // called. Layout runs after every control has been added.
                head.AddLeadingButtons(new Control[] { ui.CheckButton, ui.InstallButton })
                    .AddTrailingButtons(new Control[] { bClose, bSave });
                head.Layout();
                // OnChecked points at ShowStatus, and the next call fills the dialog once with the
                // current status and a null third argument before any click handler is attached.
                ui.OnChecked = new Action<Dictionary<string, object>, bool, string>(ui.ShowStatus);
                bool running;
                ui.OnChecked.Invoke(FetchUpdateStatus(out running), running, null);
                ui.CheckButton.Click += ui.OnCheckClick;
                ui.InstallButton.Click += ui.OnInstallClick;
                bSave.Click += ui.OnApplyMode;
                // Runs modally with the main window as owner. The finally block below disposes the
                // dialog after ShowDialog returns.
                f.ShowDialog(this);
            }
            finally
            {
                if (ctx.Dialog != null) ctx.Dialog.Dispose();
            }
        }

        /// <summary>
        /// Builds a plain-text summary of the update state from one status fetch. Each line falls
        /// back to a fixed wording when its field is empty or cannot be parsed.
        /// </summary>
        private string BuildUpdateReport()
        {
            bool running;
            var s = FetchUpdateStatus(out running);
            var sb = new StringBuilder();
            sb.AppendLine("Installed version: " + CachedStatus.Current + " (" + CachedStatus.FormatVersion(CachedStatus.Current) + ")");
            // Uses the status's mode when it is non-empty, and otherwise the name of the locally
            // cached mode, before turning it into a description.
            sb.AppendLine("Update mode: " + CachedStatus.DescribeMode(CachedStatus.ParseMode(PipeClient.GetString(s, "mode").Length > 0 ? PipeClient.GetString(s, "mode") : CachedStatus.ModeName(CachedStatus.CurrentMode)))
                          + " (Help > Check for updates...; machine-wide, administrator)");
            DateTime last = DateTimeConvert.ParseUtc(PipeClient.GetString(s, "lastCheckUtc"));
            // ParseUtc gives DateTime.MinValue for a missing time, which is shown as "not yet".
            // Otherwise the time is printed as ISO UTC and again in local time.
            sb.AppendLine("Last check: " + (last == DateTime.MinValue ? "not yet" : DateTimeConvert.FormatIsoUtc(last) + " UTC (" + last.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " local)"));
            DateTime next = DateTimeConvert.ParseUtc(PipeClient.GetString(s, "nextCheckUtc"));
            if (next != DateTime.MinValue) sb.AppendLine("Next check: " + DateTimeConvert.FormatIsoUtc(next) + " UTC");
            sb.AppendLine("Last result: " + (PipeClient.GetString(s, "lastResult").Length > 0 ? PipeClient.GetString(s, "lastResult") : "(none yet)"));
            string avail = PipeClient.GetString(s, "available");
            if (avail.Length > 0) sb.AppendLine("Newer version available: " + avail);
            DateTime at = DateTimeConvert.ParseUtc(PipeClient.GetString(s, "installAtUtc"));
            if (at != DateTime.MinValue) sb.AppendLine("Announced installation: " + DateTimeConvert.FormatIsoUtc(at) + " UTC");
            // The last-update line is written only when updatedTo is set. The "from" and time
            // fields are printed as raw strings.
            if (PipeClient.GetString(s, "updatedTo").Length > 0)
                sb.AppendLine("Last update: " + PipeClient.GetString(s, "updatedFrom") + " -> " + PipeClient.GetString(s, "updatedTo") + " at " + PipeClient.GetString(s, "updatedUtc"));
            // The running flag comes from the same FetchUpdateStatus call as the dictionary.
            sb.AppendLine("Protection service (installs updates): " + (running ? "running" : "not reachable - no automatic updates while it is not running"));
            sb.AppendLine("How it works: the service checks quametix.example every 6 hours; an update is installed only when its SHA-256, its valid signature by Northwind Systems and its version (newer than the installed one - never a downgrade) are all right. The protection restarts for a few seconds (announced 5 minutes ahead on a Windows Server).");
            return sb.ToString();
        }

        private void ShowOverview() => ShowPage2("Overview");

        /// <summary>
        /// Gives the raw value for column 1 of a row tagged with a ServiceTotal. Every other
        /// column, and rows with any other tag, give null.
        /// </summary>
        private static object GetConnectionColumn(ListViewItem item, int column)
        {
            var total = item.Tag as BlockStats.ServiceTotal;
            return total != null && column == 1 ? (object)total.Total : null;
        }

        /// <summary>
        /// Gives raw values for the hits (2), first-seen (4) and last-seen (5) columns of
        /// address-summary rows. Every other column gives null.
        /// </summary>
        private static object GetGroupColumn(ListViewItem item, int column)
        {
            var summary = item.Tag as BlockStats.AddressSummary;
            if (summary == null) return null;
            switch (column)
            {
                case 2: return summary.TotalHits;
                case 4: return summary.FirstSeen;
                case 5: return summary.LastSeen;
            }
            return null;
        }

        private void OnRefreshRequested(object sender, EventArgs e) => UpdateFilterButtons();

        /// <summary>
        /// Does nothing when no address is selected. The details and IP lookup handlers below
        /// behave the same way.
        /// </summary>
        private void OnWhoisClicked(object sender, EventArgs e)
        {
            string address = GetSelectedAddress();
            if (address != null) StartWhois(address);
        }

        private void OnRefreshClicked(object sender, EventArgs e) => AskAboutAddress();

        private void OnDetailsClicked(object sender, EventArgs e)
        {
            string address = GetSelectedAddress();
            if (address != null) StartWhois(address);
        }

        private void OnCopyTargetClicked(object sender, EventArgs e)
        {
            string address = GetSelectedAddress();
            if (address != null) FilterLogByAddress(address);
        }

        private void OnClearSelectionClicked(object sender, EventArgs e)
        {
            // Clearing FilterText lets every address group match again, because
            // GroupMatchesSelectedKey treats null as "no filter".
            FilterText = null;
            UpdateViews();
        }

        private void OnIpLookupClicked(object sender, EventArgs e)
        {
            string address = GetSelectedAddress();
            if (address != null) StartWhois(address);
        }

        private void OnCopyToClipboardClicked(object sender, EventArgs e)
        {
            string address = GetSelectedAddress();
            if (address == null) return;
            // Clipboard.SetText can throw when another process holds the clipboard. That case is
            // ignored, and the status text then stays as it was.
            try
            {
                Clipboard.SetText(address);
                statusLabel.Text = "Copied: " + address;
            }
            catch { }
        }

        private void OnRefreshAllClicked(object sender, EventArgs e) => AskAboutAddress();

        private void OnCopyDetailClicked(object sender, EventArgs e)
        {
            string address = GetSelectedAddress();
            if (address != null) FilterLogByAddress(address);
        }

        private void OnBanClicked(object sender, EventArgs e)
        {
            string address = GetSelectedAddress();
            if (address == null) return;
            // Bans with the separator character and a fixed note, then starts a refresh so the
            // lists show the new rule.
            BanAddressWithNote(address, SeparatorChar, "Manual ban (Blocked today)");
            StartRefresh();
        }

        private void OnRemoveRuleClicked(object sender, EventArgs e)
        {
            string address = GetSelectedAddress();
            if (address == null) return;
            EditBan(address);
            StartRefresh();
        }

        private void OnUnbanClicked(object sender, EventArgs e)
        {
            string address = GetSelectedAddress();
            // BlockIfViewerMode is only asked once an address is selected. It returning true ends
            // the handler before any change is made.
            if (address == null || BlockIfViewerMode()) return;
            banStore.Remove(address);
            // The current rule group is reset before the ban list is rebuilt, so the rebuilt list
            // does not point at a group that was just removed.
            CurrentRuleGroup = null;
            RefreshBanList();
            StartRefresh();
            statusLabel.Text = address + " unbanned";
        }

        private void OnAllowClicked(object sender, EventArgs e)
        {
            string address = GetSelectedAddress();
            if (address == null || BlockIfViewerMode()) return;
            // Forgets the address as a program entry first. An existing ban is removed only when
            // the store still reports it as banned.
            ForgetProgram(address);
            if (banStore.IsBanned(address))
            {
                banStore.Remove(address);
                CurrentRuleGroup = null;
                RefreshBanList();
            }
            StartRefresh();
            statusLabel.Text = address + " whitelisted";
        }

        /// <summary>
        /// Closing the drop-down clears IsSaving, which lets RefreshVisiblePanels and
        /// OnDetailsVisibilityChanged refresh again.
        /// </summary>
        private void OnDropDownClosed(object sender, ToolStripDropDownClosedEventArgs e) => IsSaving = false;

        /// <summary>
        /// Exact key match. Unlike the group check below, a null FilterText here only matches keys
        /// that are themselves null.
        /// </summary>
        private bool MatchesSelectedKey(BlockStats.ServiceTotal total) => total.Key == FilterText;

        /// <summary>
        /// A group matches when there is no filter, or when any of its port-count entries has a key
        /// equal to FilterText.
        /// </summary>
        private bool GroupMatchesSelectedKey(BlockStats.AddressSummary summary) =>
            FilterText == null || ((IEnumerable<KeyValuePair<string, long>>)summary.PortCounts).Any(EntryMatchesSelectedKey);

        private bool EntryMatchesSelectedKey(KeyValuePair<string, long> entry) => entry.Key == FilterText;

        /// <summary>
        /// Fills in owner and country names for list rows one tick at a time. The timer stops once
        /// every row has an owner, or when the list or its page is gone or hidden.
        /// </summary>
        private void OnResolveTimerTick(object sender, EventArgs e)
        {
            EntryListView list = connectionList;
            if (list == null || blockedPage == null || !blockedPage.Visible)
            {
                refreshTimer.Stop();
                return;
            }
            // The top visible index is read inside a try block. If reading it fails, it stays 0.
            int top = 0;
            try
            {
                if (list.TopItem != null) top = list.TopItem.Index;
            }
            catch { }
            bool pending = false;
            foreach (ListViewItem item in list.Items)
            {
                var summary = item.Tag as BlockStats.AddressSummary;
                // Rows that already have an owner are skipped, so each address is looked up until
                // it resolves and then never again.
                if (summary == null || summary.Owner.Length > 0) continue;
                // The second argument is true only for rows from the top visible index through the
                // next 59. For example, with top at 100, rows 100 to 159 pass true.
                string owner = Whois.Owner(summary.Address, item.Index >= top && item.Index < top + 60);
                if (owner.Length == 0)
                {
                    // An empty owner means the lookup has no answer yet, which keeps the timer
                    // running for another tick.
                    pending = true;
                }
                else
                {
                    summary.Owner = owner;
                    summary.Country = Whois.Country(summary.Address);
                    try
                    {
                        // Only the owner/country cell changes, and only that row's bounds are
                        // redrawn.
                        item.SubItems[1].Text = FormatOwnerCountry(summary);
                        list.Invalidate(item.Bounds);
                    }
                    catch { }
                }
            }
            if (!pending) refreshTimer.Stop();
        }

        /// <summary>
        /// The row-building delegate is created once and cached in a static field. Select is lazy,
        /// so rows are built only when the caller enumerates them.
        /// </summary>
        private static IEnumerable<string[]> ToRecordRows(List<CloudflareSync.HostEntry> entries)
        {
            if (ProgramCells == null) ProgramCells = ToRecordRow;
            return entries.Select(ProgramCells);
        }

        private static string[] SplitRecord(string line) => line.Split('|');

        /// <summary>
        /// Five or more fields count as a full record. NormalizeRecord reads only the first five
        /// and drops any extras.
        /// </summary>
        private static bool HasFullRecord(string[] fields) => fields.Length >= 5;

        /// <summary>
        /// Needs at least five fields. An empty host field becomes a placeholder. For example,
        /// "a||z|p|80" becomes [a, (any host name), z, p, 80].
        /// </summary>
        private static string[] NormalizeRecord(string[] fields)
        {
            var row = new string[5];
            row[0] = fields[0];
            row[1] = fields[1].Length > 0 ? fields[1] : "(any host name)";
            row[2] = fields[2];
            row[3] = fields[3];
            row[4] = fields[4];
            return row;
        }

        /// <summary>
        /// Builds the same five-column row from a host entry. The ports are joined with commas, so
        /// ports 80 and 443 give "80,443".
        /// </summary>
        private static string[] ToRecordRow(CloudflareSync.HostEntry entry)
        {
            var row = new string[5];
            row[0] = entry.SiteName;
            row[1] = entry.HostName.Length > 0 ? entry.HostName : "(any host name)";
            row[2] = entry.ZoneName.Length > 0 ? entry.ZoneName : "";
            row[3] = entry.ProxiedText;
            if (PortLabel2 == null) PortLabel2 = PortToString;
            row[4] = string.Join(",", entry.Ports.Select(PortLabel2).ToArray());
            return row;
        }

        private static string PortToString(int port) => port.ToString();

        private static Label CreateInfoLabel(string text)
        {
            var label = new Label();
            label.AutoSize = true;
            label.Text = text;
            label.ForeColor = DialogFrame.MutedTextColor;
            return label;
        }

        /// <summary>
        /// Applies the banner text from the HandleCreated event, because the setter can only run
        /// once the text box has a window handle.
        /// </summary>
        private static void InstallHandleCreatedHandler(TextBox box, string banner)
        {
            var setter = new CueBannerSetter();
            setter.target = box;
            setter.banner = banner;
            setter.target.HandleCreated += setter.ApplyBanner;
        }

        private static string GetMajorIncidentNote() => "Only for a major incident - nothing to report while it is not major.";

        /// <summary>
        /// Rounds down to whole minutes, hours or days, with a floor of 1 minute. For example, 30
        /// seconds past due gives "overdue by 1 min", 90 minutes ahead gives "in 1 h", and 50 hours
        /// ahead gives "in 2 days".
        /// </summary>
        private static string FormatRelativeTime(DateTime due)
        {
            TimeSpan left = due - DateTime.UtcNow;
            bool overdue = left.Ticks < 0L;
            if (overdue) left = left.Negate();
            // Below 1 hour the text uses minutes, below 48 hours it uses hours, and otherwise it
            // uses days.
            string span = left.TotalHours < 1
                ? Math.Max(1, (int)left.TotalMinutes) + " min"
                : left.TotalHours < 48
                    ? (int)left.TotalHours + " h"
                    : (int)left.TotalDays + " days";
            return overdue ? "overdue by " + span : "in " + span;
        }

        /// <summary>
        /// Stage 0 is the initial due date and stage 1 the intermediate one. Any other value,
        /// including negative ones, gives the final due date.
        /// </summary>
        private static DateTime GetDueDate(Incident incident, int stage)
        {
            switch (stage)
            {
                case 0: return incident.InitialDue;
                case 1: return incident.IntermediateDue;
                default: return incident.FinalDue;
            }
        }

        private static IncidentList.LogEntry ToNoteRecord(Incident.Entry entry)
        {
            var record = new IncidentList.LogEntry();
            record.Timestamp = entry.Time;
            record.Source = entry.Who;
            record.Text = entry.Text;
            return record;
        }

        private static bool IsChecked(CheckBox box) => box.Checked;

        private static bool IsNoteFieldEmpty(KeyValuePair<Label, TextBox> field) => field.Value.Text.Trim().Length == 0;

        /// <summary>
        /// Walks up the parent chain and stops at the first Form without checking that Form's own
        /// visibility. A control with no Form above it checks every ancestor.
        /// </summary>
        private static bool IsEffectivelyVisible(Control control)
        {
            for (Control c = control; c != null && !(c is Form); c = c.Parent)
                if (!c.Visible) return false;
            return true;
        }

        private static string GetEntryHash(Incident.Entry entry) => entry.Hash;

        /// <summary>
        /// A button counts as Save only when both its text is "Save" and its role in DialogFrame is
        /// Primary.
        /// </summary>
        private static bool IsSaveButton(Button button) =>
            button.Text == "Save" && DialogFrame.GetButtonRole(button) == Phase.Primary;

        private static bool IsMultilineBox(TextBox box) => box.Multiline;

        private static string GetLevelKey(KeyValuePair<string, Level> entry) => entry.Key;

        private static bool IsInitialNotification(string line) => line.StartsWith("Initial notification due");

        private static string GetEntryKey(Incident.Entry entry) => entry.Hash;

        private static bool IsNullItem(EventGroupState item) => item == null;

        private static string GetColumnStateKey(KeyValuePair<string, ColumnState> entry) => entry.Key;

        /// <summary>
        /// Sends the command with a third argument of 3000. A null reply gives the "not reachable"
        /// text, an "error" entry gives its string, and any other reply gives null, meaning no
        /// error.
        /// </summary>
        private static string QueryServiceError(string command, Dictionary<string, object> args)
        {
            Dictionary<string, object> reply = PipeClient.SendRequest(command, args, 3000);
            return reply == null
                ? "the Quametix Protection service is not reachable"
                : reply.ContainsKey("error") ? PipeClient.GetString(reply, "error") : null;
        }

        /// <summary>
        /// Takes a snapshot of the queue and clears it under the lock, then runs the actions
        /// outside the lock. Actions added while this runs wait for the next flush.
        /// </summary>
        private void FlushPendingActions(object sender, EventArgs e)
        {
            List<Action> actions;
            lock (pendingActions)
            {
                IsBusy = true;
                actions = pendingActions.ToList();
                pendingActions.Clear();
            }
            foreach (Action action in actions)
            {
                try
                {
                    // Each action's exception is swallowed, so one failing action does not stop
                    // the ones after it.
                    action.Invoke();
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes the crash object to the service log first, then hands it to the problem reporter.
        /// </summary>
        private static void OnUnhandledCrash(object sender, UnhandledExceptionEventArgs e)
        {
            QuametixService.Log("CRASH: " + e.ExceptionObject);
            ProblemReporter.WriteServiceCrash(e.ExceptionObject);
        }

        private static string FormatFail(string text) => "FAIL  " + text;

        private static bool IsNotSha1Flag(string arg) => arg != "--sha1";

        private static string FormatFoundProduct(SecurityProducts.Found found) =>
            found.Kind + " | " + found.Name + " | " + found.Source + " | on=" + found.On;

        private static string FormatProcessParent(ProcessTree.Parent parent) => parent.Pid + " " + parent.Path;

        internal static void OnUiThreadException(object sender, ThreadExceptionEventArgs e) => LogCrash("UI-thread", e.Exception);

        internal static void OnBackgroundException(object sender, UnhandledExceptionEventArgs e) => LogCrash("background", e.ExceptionObject as Exception);

        /// <summary>
        /// Treats PendingRequests as a stored splitter distance. It is applied only when the split
        /// is more than 60 pixels wider than that distance: with a value of 300, a width of 400
        /// applies it and 350 does not.
        /// </summary>
        private void OnResizeSplitter(object sender, EventArgs e)
        {
            if (PendingRequests > 0 && mainSplit.Width > PendingRequests + 60)
            {
                try
                {
                    if (mainSplit.SplitterDistance != PendingRequests) mainSplit.SplitterDistance = PendingRequests;
                    // The stored distance is cleared only once the form is visible, so resizes
                    // before the first show apply it again. An out-of-range SplitterDistance
                    // throws, and the catch ignores it.
                    if (Visible) PendingRequests = 0;
                }
                catch { }
            }
        }

        /// <summary>
        /// Panels refresh only while visible. The lists skip refreshing while saving or while rows
        /// are selected, so a rebuild does not drop the user's selection.
        /// </summary>
        private void RefreshVisiblePanels(object sender, EventArgs e)
        {
            if (SummaryPanel.Visible) RefreshScanSummary();
            if (FooterPanel.Visible && !IsSaving && InsightsList.SelectedItems.Count == 0) RefreshVpnUsers();
            if (ConnectionsList.Visible && !IsSaving && ConnectionsList.SelectedItems.Count == 0) RefreshBanList();
        }

        private void OnDetailsVisibilityChanged(object sender, EventArgs e)
        {
            if (LogPanel.Visible && FtpHintLabel.Visible && !IsSaving) UpdateFtpHint();
        }

        /// <summary>
        /// Re-enables the main window when it is disabled and no dialog could explain it. Another
        /// visible modal form, or an enabled popup owned by the window (GetWindow with command 6),
        /// counts as a reason and leaves it alone.
        /// </summary>
        private void OnEnableWindowWatchdog(object sender, EventArgs e)
        {
            try
            {
                if (!IsHandleCreated || IsWindowEnabled(Handle)) return;
                foreach (Form form in Application.OpenForms)
                    if (form != this && form.Visible && form.Modal) return;
                if (GetWindow(Handle, 6u) != IntPtr.Zero) return;
                EnableWindow(Handle, true);
                // Each time the window is re-enabled, it is logged through the crash log as a
                // "UI-unstick" entry.
                LogCrash("UI-unstick", new InvalidOperationException("main window was still disabled with no dialog open - enabled again"));
            }
            catch { }
        }

        private static void ReservedHook(string text)
        {
        }

        /// <summary>
        /// Hands the ban-list text to the UI thread without waiting. Calls made before the handle
        /// exists are dropped, and a failing BeginInvoke is ignored.
        /// </summary>
        private void ShowOnUiThread(string text)
        {
            var updater = new BanListLabelUpdater();
            updater.banListSummary = text;
            updater.Form = this;
            try
            {
                if (IsHandleCreated) BeginInvoke(new Action(updater.ApplyBanListText));
            }
            catch { }
        }

        private void RefreshOnUiThread()
        {
            try
            {
                if (IsHandleCreated) BeginInvoke(new Action(RefreshAll));
            }
            catch { }
        }

        /// <summary>
        /// Queues the status text on the UI thread through BeginInvoke.
        /// </summary>
        private void PostToUiThread(string text)
        {
            var call = new PostedCall();
            call.statusText = text;
            call.Form = this;
            BeginInvoke(new Action(call.ApplyStatusText));
        }

        /// <summary>
        /// Events are passed on only while the firewall log is not remote.
        /// </summary>
        private void OnFirewallEvent2(FwEvent e)
        {
            if (!firewallLog.IsRemote) OnFirewallEvent(e);
        }

        private void OnResumeRequested(object sender, EventArgs e) => RestoreWindowBounds();

        /// <summary>
        /// BeginInvoke queues the setup behind the messages already waiting, so the Shown handler
        /// returns before the background services start.
        /// </summary>
        private void OnShownAsync(object sender, EventArgs e) => BeginInvoke(new Action(InitializeBackgroundServices));

        private void OnFormShown(object sender, EventArgs e) => HookListViewContextMenus(this);

        /// <summary>
        /// A user close while a tray icon exists and no exit is under way only hides the window.
        /// Layouts and window state are saved because the form is not really closing. Any other
        /// close runs the full shutdown.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !isExiting && trayIcon != null)
            {
                e.Cancel = true;
                SaveColumnLayouts();
                SaveWindowState();
                Hide();
                // The tray hint is shown at most once, because the registry flag is set before the
                // balloon is requested.
                if (ReadRegistryInt("TrayHintShown", 0) == 0)
                {
                    WriteRegistryInt("TrayHintShown", 1);
                    TrayAlerts.Notify("hint", "Quametix is still running",
                        "Quametix keeps running here in the notification area. Double-click the icon to open it; right-click > Exit to close it."
                        + (IsDesignMode ? " Protection continues in the background either way." : ""),
                        ToolTipIcon.Info, null);
                }
            }
            else
            {
                // Shutdown order: detach the alerts, hide and dispose the tray icon, stop the log
                // and the server, then flush the bans. A failed flush is ignored so the layout and
                // window state are still saved.
                TrayAlerts.Detach();
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                    trayIcon = null;
                }
                firewallLog.Stop();
                if (mcpServer != null) mcpServer.Stop();
                try
                {
                    banStore.Flush();
                }
                catch { }
                SaveColumnLayouts();
                SaveWindowState();
            }
        }

        private void OnFirstShow(object sender, EventArgs e)
        {
            // The start view is applied only when the form was not started automatically.
            if (!IsAutoStart) ApplyStartView();
        }

        private void RefreshAll()
        {
            RefreshBanList();
            UpdateStatusLabels();
        }

        private static string FormatColumnHeader(ColumnHeader column) => column.Text + ":" + column.Width;

        /// <summary>
        /// One-shot timer: it stops itself and then saves the column layouts, except while a column
        /// resize has LogPaused set.
        /// </summary>
        private void OnResizeTimerTick(object sender, EventArgs e)
        {
            LiveTimer.Stop();
            if (!LogPaused) SaveColumnLayouts();
        }

        /// <summary>
        /// Stretches the last column to fill the space the other columns leave, minus 4 pixels,
        /// with at least 150. For example, a client width of 900 with 600 used gives 296.
        /// </summary>
        private void OnColumnResize(object sender, EventArgs e)
        {
            try
            {
                // LogPaused stays true while the width is set, and the finally block clears it
                // even if the resize throws.
                LogPaused = true;
                int used = 0;
                for (int i = 0; i < ConnectionsList.Columns.Count - 1; i++) used += ConnectionsList.Columns[i].Width;
                ConnectionsList.Columns[ConnectionsList.Columns.Count - 1].Width = Math.Max(150, ConnectionsList.ClientSize.Width - used - 4);
            }
            catch { }
            finally
            {
                LogPaused = false;
            }
        }
    }
}
