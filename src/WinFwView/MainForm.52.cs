/*
 * Small helper classes nested in MainForm that hold the state each event handler needs, so a
 * handler can be attached as a delegate to a control, timer or thread-pool item. The under-attack
 * settings handlers write a setting. When the form is in viewer mode or the write is not
 * confirmed, they pass the control and a restore method to RevertOnFailure, which puts the stored
 * value back on screen. The failure-list and ban-list handlers read the selected addresses, change
 * banStore, engine and the abuse-report state, then rebuild the lists and report the outcome in
 * statusLabel. Abuse reporting runs on the thread pool and, like outbound approval, hands its
 * result to the form through BeginInvoke. Other handlers provide type-ahead search in list views,
 * right-click selection, adapter menus and one-shot timers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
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
        private sealed partial class AttackDialogState
        {
            /// <summary>
            /// Writes the UnderAttackAuto setting as 1 or 0 from the check box. BlockIfViewerMode
            /// is tested first, so in viewer mode nothing is written. In that case, or when
            /// ConfirmAction rejects the write's result, RevertOnFailure gets OnAutoBlockChanged,
            /// which sets the box back from UnderAttackMode.AutoOn.
            /// </summary>
            public void OnAutoBlockToggled(object sender, EventArgs e)
            {
                // While Suppressed is set, changes to the control are ignored and nothing is
                // written.
                if (Suppressed) return;
                if (Host.Form.BlockIfViewerMode() || !ConfirmAction(ProtectionSettings.SetInt("UnderAttackAuto", AutoBlockCheck.Checked ? 1 : 0)))
                    RevertOnFailure(AutoBlockCheck, OnAutoBlockChanged);
            }

            /// <summary>
            /// Same pattern as the auto-block handler, but the value goes through
            /// TrafficSettings.SetInboundTraffic, and RestoreScanBan reloads it from
            /// InboundFloodEnabled.
            /// </summary>
            public void OnScanBanChanged(object sender, EventArgs e)
            {
                if (Suppressed) return;
                if (Host.Form.BlockIfViewerMode() || !ConfirmAction(TrafficSettings.SetInboundTraffic(ScanBanCheck.Checked)))
                    RevertOnFailure(ScanBanCheck, RestoreScanBan);
            }

            public void OnAutoHoursChanged(object sender, EventArgs e)
            {
                // A negative index means no item is selected; returning here keeps the
                // AllowedHours lookup below in range.
                if (Suppressed || AutoHoursCombo.SelectedIndex < 0) return;
                // The combo's items are expected to line up with UnderAttackMode.AllowedHours:
                // item n writes AllowedHours[n] through SetAutoHours.
                if (Host.Form.BlockIfViewerMode() || !ConfirmAction(UnderAttackMode.SetAutoHours(UnderAttackMode.AllowedHours[AutoHoursCombo.SelectedIndex])))
                    RevertOnFailure(AutoHoursCombo, RestoreAutoHours);
            }

            /// <summary>
            /// Writes UnderAttackTools as 1 or 0; a refused write restores the box from
            /// UnderAttackMode.BlockTools.
            /// </summary>
            public void OnBlockToolsChanged(object sender, EventArgs e)
            {
                if (Suppressed) return;
                if (Host.Form.BlockIfViewerMode() || !ConfirmAction(ProtectionSettings.SetInt("UnderAttackTools", BlockToolsCheck.Checked ? 1 : 0)))
                    RevertOnFailure(BlockToolsCheck, RestoreBlockTools);
            }

            /// <summary>
            /// Viewer mode and an inactive license each stop this before anything changes.
            /// Otherwise it builds the duration, note and program list, engages, runs one Tick and
            /// closes the dialog.
            /// </summary>
            public void OnStartUnderAttack(object sender, EventArgs e)
            {
                if (Host.Form.BlockIfViewerMode()) return;
                if (!global::App.LicenseManager.Active)
                {
                    MessageDialogs.Show(Host.dialog, "Under Attack mode needs a valid license (Help > License).", "Under Attack mode");
                    return;
                }
                TimeSpan? duration;
                // Index 0 is 1 hour, 1 is 4 hours and 2 is 24 hours. Any other index, including -1
                // for no selection, gives null, which is passed to Engage as is.
                switch (DurationCombo.SelectedIndex)
                {
                    case 0: duration = TimeSpan.FromHours(1); break;
                    case 1: duration = TimeSpan.FromHours(4); break;
                    case 2: duration = TimeSpan.FromHours(24); break;
                    default: duration = null; break;
                }
                // The note carries the current Windows user name: "started by " followed by the
                // account name.
                string note = "started by " + Environment.UserName;
                // With the program filter off, null is passed rather than an empty array.
                string[] programs = UseProgramFilter ? new[] { ProgramFilter } : null;
                UnderAttackMode.Engage(duration, note, programs, BlockToolsCheck.Checked);
                // Tick is called once right after Engage, but skipped when MainForm.IsDesignMode
                // is set.
                if (!MainForm.IsDesignMode) UnderAttackMode.Tick();
                Host.dialog.Close();
            }

            /// <summary>
            /// Restore callback for the auto-block box: reads the stored state back, so a refused
            /// change doesn't stay on screen.
            /// </summary>
            public void OnAutoBlockChanged()
            {
                AutoBlockCheck.Checked = UnderAttackMode.AutoOn;
            }

            public void RestoreScanBan()
            {
                ScanBanCheck.Checked = TrafficSettings.Current.InboundFloodEnabled;
            }

            public void RestoreAutoHours()
            {
                // Array.IndexOf returns -1 when the stored AutoHours is not among AllowedHours.
                // Math.Max turns that into 0, so the first item is selected rather than leaving
                // the combo empty.
                AutoHoursCombo.SelectedIndex = Math.Max(0, Array.IndexOf(UnderAttackMode.AllowedHours, UnderAttackMode.AutoHours));
            }

            public void RestoreBlockTools()
            {
                BlockToolsCheck.Checked = UnderAttackMode.BlockTools;
            }
        }

        /// <summary>
        /// Holds the cut-off time for a login-failure filter; MatchesRecent is used as a predicate.
        /// </summary>
        private sealed class AttackFilterHandler
        {
            public AttackDialogState Handlers;
            public AttackDialogContext Host;
            public DateTime Since;

            public bool MatchesRecent(LoginFailure failure)
            {
                // A failure passes only when it happened at or after Since (inclusive), has a
                // non-empty Ip and is not marked Ignored.
                return failure.Utc >= Since && !string.IsNullOrEmpty(failure.Ip) && !failure.Ignored;
            }
        }

        /// <summary>
        /// Shows a hand cursor while the pointer is over the status bar and restores the default
        /// cursor when it leaves.
        /// </summary>
        private sealed class StatusBarContext
        {
            public StatusStrip StatusBar;
            public MainForm Owner;

            public void OnHoverEnter(object sender, EventArgs e)
            {
                // Any exception from setting the cursor is swallowed, so a hover event never
                // raises an error.
                try { StatusBar.Cursor = Cursors.Hand; } catch { }
            }

            public void OnHoverLeave(object sender, EventArgs e)
            {
                try { StatusBar.Cursor = Cursors.Default; } catch { }
            }
        }

        private sealed class WebServerKindFilter
        {
            public string Kind;

            public bool MatchesKind(WebServerInfo server)
            {
                // Plain string equality, which is ordinal and case-sensitive: a Kind that differs
                // only in case does not match.
                return server.Kind == Kind;
            }
        }

        private sealed class BanScanMenuHandler
        {
            public ContextMenuStrip Menu;
            public MainForm Owner;

            /// <summary>
            /// Refreshes the port-scanner ban item each time the menu opens: its check mark follows
            /// _autoBanScans and its text shows the current auto-ban hours.
            /// </summary>
            public void OnMenuOpening(object sender, CancelEventArgs e)
            {
                foreach (ToolStripItem entry in Menu.Items)
                {
                    ToolStripMenuItem item = entry as ToolStripMenuItem;
                    // The item is found by its text prefix. The text is rewritten below but still
                    // begins with "Ban port scanners", so the same item is found again on every
                    // later opening.
                    if (item != null && item.Text.StartsWith("Ban port scanners"))
                    {
                        item.Checked = Owner._autoBanScans;
                        item.Text = "Ban port scanners automatically (" + ProtectionSettings.DescribeHours(ProtectionSettings.AutoBanHours) + ")";
                    }
                }
            }
        }

        /// <summary>
        /// Handlers for the failure-row and ban-list context menus. The failure-row actions read
        /// the selection through GetSelectedAddresses, and the ban actions read it through
        /// GetSelectedAddressList.
        /// </summary>
        private sealed class FailureListActions
        {
            public SplitContainer Split;
            public Func<List<string>> GetSelectedAddresses;
            public ToolStripItem RemoveIpItem;
            public ToolStripItem ResetCountItem;
            public ToolStripMenuItem FilterProgramItem;
            public ToolStripMenuItem ShowAllProgramsItem;
            public ToolStripMenuItem FilterAddressItem;
            public ToolStripMenuItem ShowAllAddressesItem;
            public Func<List<string>> GetSelectedAddressList;
            public ToolStripItem ResetAttemptsItem;
            public ToolStripItem RemoveUnbanItem;
            public ToolStripItem WhitelistItem;
            public ToolStripItem AbuseReportItem;
            public MainForm Owner;

            public void OnResizeSplitter(object sender, EventArgs e)
            {
                try
                {
                    // Only adjusts when the footer panel is shown and the split is taller than 200
                    // pixels. The distance is half the height, capped at 220: a 300-pixel split
                    // gets 150 and a 600-pixel split gets 220. Errors from the assignment, such as
                    // a distance the splitter rejects, are swallowed.
                    if (Owner.FooterPanel.Visible && Split.Height > 200)
                        Split.SplitterDistance = Math.Min(220, Split.Height / 2);
                }
                catch { }
            }

            /// <summary>
            /// Unbans each selected address if it is banned, makes the engine forget it and logs
            /// the clear. It then deletes the address's rows from the failure list and rebuilds the
            /// ban list and summary.
            /// </summary>
            public void OnRemoveIp(object sender, EventArgs e)
            {
                SelectedAddressMatcher matcher = new SelectedAddressMatcher();
                matcher.Owner = this;
                matcher.Addresses = GetSelectedAddresses();
                // The empty-selection test comes first, so BlockIfViewerMode is only consulted
                // when there is something to change.
                if (matcher.Addresses.Count == 0 || Owner.BlockIfViewerMode()) return;
                // Counts only addresses that really were banned; the count decides whether the
                // status text mentions unbanning.
                int unbanned = 0;
                foreach (string address in matcher.Addresses)
                {
                    if (Owner.banStore.IsBanned(address))
                    {
                        Owner.banStore.Remove(address);
                        unbanned++;
                    }
                    Owner.engine.Forget(address);
                    ClearedLoginLog.RecordClear(address, "removed");
                }
                // Matching row keys are copied with ToList first, so FailureRows isn't modified
                // while the Where query is still enumerating it. A row matches when its trimmed
                // second column equals a selected address, ignoring case.
                foreach (string key in Owner.FailureRows.Where(matcher.MatchesAddress).Select(p => PairKey(p)).ToList())
                {
                    ListViewItem item = Owner.FailureRows[key];
                    // A row that isn't attached to a ListView is only dropped from FailureRows.
                    if (item.ListView != null) Owner.CardsList.Items.Remove(item);
                    Owner.FailureRows.Remove(key);
                }
                Owner.CurrentRuleGroup = null;
                Owner.RefreshBanList();
                Owner.UpdateLoginSummary();
                // One selected banned address gives "<address>: unbanned, failure count reset to
                // 0"; three addresses with none banned give "3 addresses: failure count reset to
                // 0".
                Owner.statusLabel.Text = (matcher.Addresses.Count == 1 ? matcher.Addresses[0] : matcher.Addresses.Count + " addresses")
                    + ": " + (unbanned > 0 ? "unbanned, " : "") + "failure count reset to 0";
            }

            /// <summary>
            /// Resets the failure count of each selected address without unbanning it or removing
            /// its rows. The engine forgets the address, the clear is logged, and the matching rows
            /// are redrawn as reset.
            /// </summary>
            public void OnResetCount(object sender, EventArgs e)
            {
                ResetAddressMatcher matcher = new ResetAddressMatcher();
                matcher.Owner = this;
                matcher.Addresses = GetSelectedAddresses();
                if (matcher.Addresses.Count == 0 || Owner.BlockIfViewerMode()) return;
                foreach (string address in matcher.Addresses)
                {
                    Owner.engine.Forget(address);
                    ClearedLoginLog.RecordClear(address, "reset");
                }
                foreach (ListViewItem item in Owner.FailureRows.Values.Where(matcher.MatchesAddress))
                {
                    // Column 6 holds the count and column 7 the status text; the row is greyed and
                    // its font set back to the list's own font.
                    item.SubItems[6].Text = "0";
                    item.SubItems[7].Text = "count reset - the next failure counts as 1";
                    item.ForeColor = Color.DimGray;
                    item.Font = Owner.CardsList.Font;
                }
                Owner.UpdateLoginSummary();
                Owner.statusLabel.Text = (matcher.Addresses.Count == 1 ? matcher.Addresses[0] : matcher.Addresses.Count + " addresses")
                    + ": failure count reset to 0 - the next failure counts as 1";
            }

            /// <summary>
            /// The remove item mentions unbanning only if at least one selected address is banned.
            /// Both items get a count suffix when more than one address is selected, for example
            /// "Reset failure count  (3 addresses)". With nothing selected, both items are
            /// disabled.
            /// </summary>
            public void OnRemoveMenuOpening(object sender, CancelEventArgs e)
            {
                List<string> addresses = GetSelectedAddresses();
                string suffix = addresses.Count > 1 ? "  (" + addresses.Count + " addresses)" : "";
                RemoveIpItem.Text = (addresses.Any(Owner.banStore.IsBanned) ? "Remove IP (unban + reset failure count)" : "Remove IP (reset failure count)") + suffix;
                ResetCountItem.Text = "Reset failure count" + suffix;
                RemoveIpItem.Enabled = ResetCountItem.Enabled = addresses.Count > 0;
            }

            /// <summary>
            /// Sets up the log item menu for the selected event: the program and address filter
            /// items are enabled only when the event gives a program name or a usable remote
            /// address.
            /// </summary>
            public void OnItemMenuOpening(object sender, CancelEventArgs e)
            {
                Owner.IsSaving = true;
                FwEvent selected = Owner.GetSelectedEvent();
                string program = selected != null ? MainForm.ProcessFileName(selected) : null;
                FilterProgramItem.Text = string.IsNullOrEmpty(program) ? "Filter log to this program" : "Filter log: only " + program;
                FilterProgramItem.Enabled = !string.IsNullOrEmpty(program);
                ShowAllProgramsItem.Visible = Owner.FilterProfile != null;
                // The clear-filter texts are built even when their items are hidden, since
                // visibility alone decides whether they show.
                ShowAllProgramsItem.Text = "Show all programs (clear \"" + Owner.FilterProfile + "\" filter)";
                string address = selected != null ? Owner.GetRemoteAddress() : null;
                // A dash counts as no address, the same as null or empty.
                bool hasAddress = !string.IsNullOrEmpty(address) && address != "-";
                FilterAddressItem.Text = hasAddress ? "Filter log: only " + address + " (all its lines this session)" : "Filter log to this address";
                FilterAddressItem.Enabled = hasAddress;
                ShowAllAddressesItem.Visible = Owner.FilterAdapter != null;
                ShowAllAddressesItem.Text = "Show all addresses (clear \"" + Owner.FilterAdapter + "\" filter)";
            }

            /// <summary>
            /// Sends each selected ban entry through banStore.Edit, then clears CurrentRuleGroup
            /// before RefreshBanList, the same order the other ban actions use.
            /// </summary>
            public void OnResetAttemptsClick(object sender, EventArgs e)
            {
                List<string> addresses = GetSelectedAddressList();
                if (addresses.Count == 0 || Owner.BlockIfViewerMode()) return;
                foreach (string address in addresses) Owner.banStore.Edit(address, address, null, "keep", true);
                Owner.CurrentRuleGroup = null;
                Owner.RefreshBanList();
                // Pluralises by count: 1 gives "attempts reset for 1 address" and 4 gives
                // "attempts reset for 4 addresses".
                Owner.statusLabel.Text = "attempts reset for " + addresses.Count + " address" + (addresses.Count == 1 ? "" : "es");
            }

            public void OnUnbanClick(object sender, EventArgs e)
            {
                List<string> addresses = GetSelectedAddressList();
                if (addresses.Count == 0 || Owner.BlockIfViewerMode()) return;
                // Only a multi-address unban asks for confirmation, and a single address is
                // unbanned at once. Any answer other than Yes cancels without changes.
                if (addresses.Count > 1 && MessageDialogs.ShowWithDetails(null, "Unban " + addresses.Count + " addresses?", "Remove", MessageBoxButtons.YesNo, MessageBoxIcon.Question, "Unban") != DialogResult.Yes) return;
                foreach (string address in addresses) Owner.banStore.Remove(address);
                Owner.CurrentRuleGroup = null;
                Owner.RefreshBanList();
                Owner.statusLabel.Text = addresses.Count + " address" + (addresses.Count == 1 ? "" : "es") + " unbanned";
            }

            public void OnWhitelistClick(object sender, EventArgs e)
            {
                List<string> addresses = GetSelectedAddressList();
                if (addresses.Count == 0 || Owner.BlockIfViewerMode()) return;
                if (addresses.Count > 1 && MessageDialogs.ShowWithDetails(null, "Unban and whitelist " + addresses.Count + " addresses? They will never be banned automatically again.", "Whitelist", MessageBoxButtons.YesNo, MessageBoxIcon.Question, "Whitelist") != DialogResult.Yes) return;
                // Each address is removed from banStore and then passed to ForgetProgram; the
                // status text reports them as unbanned and whitelisted.
                foreach (string address in addresses)
                {
                    Owner.banStore.Remove(address);
                    Owner.ForgetProgram(address);
                }
                Owner.CurrentRuleGroup = null;
                Owner.RefreshBanList();
                Owner.statusLabel.Text = addresses.Count + " address" + (addresses.Count == 1 ? "" : "es") + " unbanned and whitelisted - never banned automatically again";
            }

            /// <summary>
            /// Addresses are reduced with StripIpRange, empties are dropped and duplicates merged.
            /// If every one is already marked do-not-report, the marks are cleared here on the UI
            /// thread. Otherwise, including a mixed selection, every address is withdrawn on a
            /// thread-pool thread.
            /// </summary>
            public void OnReportClick(object sender, EventArgs e)
            {
                ReportBatch batch = new ReportBatch();
                batch.Owner = this;
                batch.Addresses = GetSelectedAddressList().Select(a => MainForm.StripIpRange(a)).Where(IsNonEmpty).Distinct().ToList();
                if (batch.Addresses.Count == 0) return;
                if (batch.Addresses.All(AbuseReporter.IsNoReport))
                {
                    foreach (string address in batch.Addresses) AbuseReporter.UpdateNoReport(address, false);
                    Owner.statusLabel.Text = batch.Addresses.Count + " address" + (batch.Addresses.Count == 1 ? "" : "es") + " may be reported to AbuseIPDB again";
                }
                else
                {
                    Owner.statusLabel.Text = "AbuseIPDB: marking " + batch.Addresses.Count + " address" + (batch.Addresses.Count == 1 ? "" : "es") + " \"do not report\"...";
                    // The status text is set before the work is queued and is replaced by
                    // ReportCompletion when the work finishes.
                    ThreadPool.QueueUserWorkItem(batch.RunReport);
                }
            }

            /// <summary>
            /// Relabels the ban menu from ConnectionsList's selection, adding a "(n selected)"
            /// suffix when more than one item is selected. The report item offers "report again"
            /// only when at least one item is selected and every selected address is marked
            /// do-not-report, matching the branch OnReportClick takes.
            /// </summary>
            public void OnReportMenuOpening(object sender, CancelEventArgs e)
            {
                int count = Owner.ConnectionsList.SelectedItems.Count;
                string suffix = count > 1 ? "  (" + count + " selected)" : "";
                ResetAttemptsItem.Text = "Reset attempts count" + suffix;
                RemoveUnbanItem.Text = "Remove (unban)" + suffix;
                WhitelistItem.Text = "Whitelist (unban + never ban again)" + suffix;
                bool allNoReport = count > 0 && Owner.ConnectionsList.SelectedItems.Cast<ListViewItem>().All(IsReportable);
                AbuseReportItem.Text = (allNoReport ? "Report to AbuseIPDB again" : "Do not report to AbuseIPDB (delete if reported)") + suffix;
            }

            /// <summary>
            /// Ctrl+A selects every row and marks the key handled. Delete clicks the unban item, so
            /// it goes through the same confirmation as the menu.
            /// </summary>
            public void OnListKeyDown(object sender, KeyEventArgs e)
            {
                if (e.Control && e.KeyCode == Keys.A)
                {
                    foreach (ListViewItem item in Owner.ConnectionsList.Items) item.Selected = true;
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Delete)
                {
                    RemoveUnbanItem.PerformClick();
                }
            }

            private static string PairKey(KeyValuePair<string, ListViewItem> pair)
            {
                return pair.Key;
            }

            private static bool IsNonEmpty(string text)
            {
                return !string.IsNullOrEmpty(text);
            }

            private static bool IsReportable(ListViewItem item)
            {
                // True when the first column's address, after StripIpRange, is marked
                // do-not-report.
                return AbuseReporter.IsNoReport(MainForm.StripIpRange(item.SubItems[0].Text));
            }

            /// <summary>
            /// Predicate state for OnRemoveIp: matches dictionary entries whose trimmed second
            /// column is one of Addresses, ignoring case.
            /// </summary>
            private sealed class SelectedAddressMatcher
            {
                public FailureListActions Owner;
                public List<string> Addresses;

                public bool MatchesAddress(KeyValuePair<string, ListViewItem> pair)
                {
                    return Addresses.Contains(pair.Value.SubItems[1].Text.Trim(), StringComparer.OrdinalIgnoreCase);
                }
            }

            /// <summary>
            /// Same test as SelectedAddressMatcher, but on a bare ListViewItem, so it can filter
            /// FailureRows.Values in OnResetCount.
            /// </summary>
            private sealed class ResetAddressMatcher
            {
                public FailureListActions Owner;
                public List<string> Addresses;

                public bool MatchesAddress(ListViewItem item)
                {
                    return Addresses.Contains(item.SubItems[1].Text.Trim(), StringComparer.OrdinalIgnoreCase);
                }
            }

            private sealed class ReportBatch
            {
                public FailureListActions Owner;
                public List<string> Addresses;

                /// <summary>
                /// Runs on a thread-pool thread. It calls WithdrawAddress for each address in
                /// order, keeps the returned strings and posts ShowResult to the UI thread with
                /// BeginInvoke. If the form can no longer accept BeginInvoke, the exception is
                /// swallowed and no result is shown.
                /// </summary>
                public void RunReport(object state)
                {
                    ReportCompletion completion = new ReportCompletion();
                    completion.Batch = this;
                    completion.Owner = Owner;
                    completion.Reported = Addresses.Select(a => AbuseReporter.WithdrawAddress(a)).ToList();
                    try
                    {
                        Owner.Owner.BeginInvoke(new Action(completion.ShowResult));
                    }
                    catch { }
                }

                private sealed class ReportCompletion
                {
                    public ReportBatch Batch;
                    public FailureListActions Owner;
                    public List<string> Reported;

                    public void ShowResult()
                    {
                        // With one address, the returned string is shown as is. With more, for
                        // example three, the text is "3 addresses never reported - " followed by
                        // the last returned string.
                        Owner.Owner.statusLabel.Text = Reported.Count == 1 ? Reported[0] : Reported.Count + " addresses never reported - " + Reported.Last();
                    }
                }
            }
        }

        private sealed class RuleNameMatcher
        {
            public ListViewItem Item;

            public bool MatchesRule(FwRule rule)
            {
                // Exact, case-sensitive comparison of the rule name with the item's third column.
                return rule.Name == Item.SubItems[2].Text;
            }
        }

        private sealed class ListFocusHandler
        {
            public DoubleBufferedListView List;
            public MainForm Owner;

            /// <summary>
            /// Makes the list the form's active control when it is entered.
            /// </summary>
            public void OnListEnter(object sender, EventArgs e)
            {
                Owner.ActiveControl = List;
            }

            public void OnListLeave(object sender, EventArgs e)
            {
                // Clears ActiveControl only if it is still this list, so focus that has already
                // moved elsewhere is left alone; the cast makes this a reference comparison.
                if ((object)Owner.ActiveControl == List) Owner.ActiveControl = null;
            }

            public void OnListMouseDown(object sender, MouseEventArgs e)
            {
                // A right-click over an unselected row makes that row the only selection, so a
                // context menu acts on it. Right-clicking an already selected row keeps a
                // multi-selection intact. Other buttons, and clicks on empty space, change
                // nothing.
                if (e.Button != MouseButtons.Right) return;
                ListViewItem item = List.GetItemAt(e.X, e.Y);
                if (item != null && !item.Selected)
                {
                    List.SelectedItems.Clear();
                    item.Selected = true;
                }
            }
        }

        /// <summary>
        /// Typed characters build SearchText, which is matched against one chosen column. The first
        /// hit is selected, focused and scrolled into view.
        /// </summary>
        private sealed class TypeAheadHandler
        {
            public string SearchText;
            public DateTime LastKeyTime;
            public ListView Grid;

            public void OnKeyPress(object sender, KeyPressEventArgs e)
            {
                ColumnTextReader reader = new ColumnTextReader();
                reader.Owner = this;
                // Control characters such as Backspace or Enter are left to the list, and an empty
                // list has nothing to search.
                if (char.IsControl(e.KeyChar) || Grid.Items.Count == 0) return;
                DateTime now = DateTime.UtcNow;
                // A pause longer than one second starts a new search, while faster keys extend the
                // current text: "a" then "b" within a second searches "ab".
                if ((now - LastKeyTime).TotalMilliseconds > 1000) SearchText = "";
                LastKeyTime = now;
                SearchText += e.KeyChar;
                e.Handled = true;
                reader.ColumnIndex = 0;
                // The first of these column headers found (case-insensitive) is searched; if none
                // is present, column 0 is used.
                string[] preferred = { "Description", "Name", "Rule", "Source IP", "Address", "Remote", "Program", "Process", "User", "Service" };
                foreach (string name in preferred)
                {
                    int column = -1;
                    for (int i = 0; i < Grid.Columns.Count; i++)
                    {
                        if (string.Equals(Grid.Columns[i].Text, name, StringComparison.OrdinalIgnoreCase))
                        {
                            column = i;
                            break;
                        }
                    }
                    if (column >= 0)
                    {
                        reader.ColumnIndex = column;
                        break;
                    }
                }
                int count = Grid.Items.Count;
                // The scan starts at the focused row, else the first selected row, else row 0.
                int start = Grid.FocusedItem != null ? Grid.FocusedItem.Index : Grid.SelectedIndices.Count > 0 ? Grid.SelectedIndices[0] : 0;
                Func<int, string> getText = reader.GetText;
                int found = -1;
                // Two passes: the first looks for a prefix match, and the second runs only if the
                // first found nothing, looking for the text anywhere in the column.
                for (int pass = 0; pass < 2 && found < 0; pass++)
                {
                    for (int i = 0; i < count; i++)
                    {
                        // A one-character search starts one row after the start, so repeating a
                        // key cycles through rows with that letter. Longer searches include the
                        // start row, so the current hit stays while it still matches. With 5 rows,
                        // focus on row 2 and text "a", rows 3, 4, 0, 1, 2 are checked in that
                        // order.
                        int index = (start + i + (SearchText.Length == 1 ? 1 : 0)) % count;
                        string text = getText(index);
                        if (pass == 0 ? text.StartsWith(SearchText, StringComparison.OrdinalIgnoreCase) : text.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            found = index;
                            break;
                        }
                    }
                }
                if (found < 0)
                {
                    // No match: a beep plays, and the selection and SearchText are kept.
                    System.Media.SystemSounds.Beep.Play();
                    return;
                }
                Grid.SelectedItems.Clear();
                ListViewItem item = Grid.Items[found];
                item.Selected = true;
                item.Focused = true;
                item.EnsureVisible();
            }

            private sealed class ColumnTextReader
            {
                public TypeAheadHandler Owner;
                public int ColumnIndex;

                public string GetText(int row)
                {
                    // Rows with fewer subitems than ColumnIndex+1 read as empty text and so never
                    // match.
                    return ColumnIndex < Owner.Grid.Items[row].SubItems.Count ? Owner.Grid.Items[row].SubItems[ColumnIndex].Text : "";
                }
            }
        }

        /// <summary>
        /// Mirrors the check state of two menu items into the form's IsProtectionRunning and
        /// IsReportingEnabled.
        /// </summary>
        private sealed class FilterMenuState
        {
            public ToolStripMenuItem FirstOptionItem;
            public ToolStripMenuItem SecondOptionItem;
            public MainForm Owner;

            public void OnFirstOptionChanged(object sender, EventArgs e)
            {
                Owner.IsProtectionRunning = FirstOptionItem.Checked;
            }

            public void OnSecondOptionChanged(object sender, EventArgs e)
            {
                Owner.IsReportingEnabled = SecondOptionItem.Checked;
            }
        }

        /// <summary>
        /// One instance per separator-character menu item; choosing the item sets the form's
        /// SeparatorChar to Character.
        /// </summary>
        private sealed class CharOptionHandler
        {
            public FilterMenuState Handler;
            public char Character;

            public void OnCharSelected(object sender, EventArgs e)
            {
                Handler.Owner.SeparatorChar = Character;
            }
        }

        /// <summary>
        /// Builds and backs the context menu for one network adapter. AddHeader and AddItem append
        /// entries, and AddItem also appends each value to Report. The remaining handlers toggle,
        /// filter by or describe the adapter.
        /// </summary>
        private sealed class AdapterMenuBuilder
        {
            public ContextMenuStrip Menu;
            public string[] AdapterNames;
            public ToolStripMenuItem SelectAllItem;
            public string AdapterName;
            public StringBuilder Report;
            public Font ItemFont;
            public string Title;
            public MainForm Owner;
            public TreeNode Node;

            /// <summary>
            /// Checked removes each adapter name from WhitelistedAddresses and unchecked adds it;
            /// the changes are made while holding the set's lock. The tree node's check and colour
            /// follow, turning grey when unchecked.
            /// </summary>
            public void OnToggleAdapters(object sender, EventArgs e)
            {
                Node.Checked = SelectAllItem.Checked;
                lock (Owner.WhitelistedAddresses)
                {
                    foreach (string name in AdapterNames)
                    {
                        if (SelectAllItem.Checked) Owner.WhitelistedAddresses.Remove(name);
                        else Owner.WhitelistedAddresses.Add(name);
                    }
                }
                Node.ForeColor = SelectAllItem.Checked ? SystemColors.WindowText : Color.Gray;
            }

            public void AddHeader(string text)
            {
                // A separator, then a disabled item, so the header text shows but cannot be
                // clicked.
                Menu.Items.Add(new ToolStripSeparator());
                ToolStripMenuItem header = new ToolStripMenuItem(text);
                header.Enabled = false;
                Menu.Items.Add(header);
            }

            /// <summary>
            /// Adds a clickable line that copies value to the clipboard. Report gets the trimmed
            /// label, two spaces and the value. The menu text joins label and value with no
            /// separator, so any padding must be in label.
            /// </summary>
            public void AddItem(string label, string value)
            {
                // A new handler per item holds its own value, so each item copies its own text.
                AdapterCopyHandler handler = new AdapterCopyHandler();
                handler.Builder = this;
                handler.Text = value;
                Report.AppendLine(label.Trim() + "  " + handler.Text);
                ToolStripMenuItem item = new ToolStripMenuItem(label + handler.Text);
                item.Font = ItemFont;
                item.ToolTipText = "click to copy " + handler.Text;
                item.Click += handler.OnCopyClick;
                Menu.Items.Add(item);
            }

            public void OnOpenAdapter(object sender, EventArgs e)
            {
                // Applies the net filter "adapter:" plus the adapter name, for example
                // "adapter:Ethernet".
                Owner.ApplyNetFilter("adapter:" + AdapterName);
            }

            public void OnShowDetails(object sender, EventArgs e)
            {
                string question = "Is this network adapter set up safely (profile, addresses, what the firewall lets through on it), and is anything unusual?";
                // Four lines: the title, the adapter's network category, its locked profile ("off"
                // when none) and the LAN/VPN remote addresses, passed with the question to
                // OpenAskAi.
                string details = Title
                    + "\nNetwork profile: " + NetworkInfo.GetNetworkCategory(AdapterName)
                    + "\nProfile lock: " + (ProfileLockGuard.GetLockedProfile(NetworkInfo.GetAdapterIdByName(AdapterName)) ?? "off")
                    + "\nThis computer's LAN/VPN networks: " + NetworkInfo.LanRuleRemoteIps;
                Owner.OpenAskAi(question, details, null);
            }

            private sealed class AdapterCopyHandler
            {
                public AdapterMenuBuilder Builder;
                public string Text;

                /// <summary>
                /// Copies Text and confirms in the status bar; a clipboard failure is swallowed and
                /// the status text then stays unchanged.
                /// </summary>
                public void OnCopyClick(object sender, EventArgs e)
                {
                    try
                    {
                        Clipboard.SetText(Text);
                        Builder.Owner.statusLabel.Text = "copied " + Text;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Copies the whole adapter details text; clipboard errors are ignored, leaving the status
        /// text unchanged.
        /// </summary>
        private sealed class AdapterDetailsCopyHandler
        {
            public AdapterMenuBuilder Builder;
            public string Details;

            public void OnCopyDetailsClick(object sender, EventArgs e)
            {
                try
                {
                    Clipboard.SetText(Details);
                    Builder.Owner.statusLabel.Text = "adapter details copied";
                }
                catch { }
            }
        }

        private sealed class NetworkWatchState
        {
            public System.Threading.Timer RefreshTimer;

            /// <summary>
            /// Drops NetworkInfo's cached data and re-arms RefreshTimer to fire once after 5000 ms;
            /// the period of -1 means it does not repeat on its own.
            /// </summary>
            public void OnRefreshTick(object sender, EventArgs e)
            {
                NetworkInfo.InvalidateCache();
                RefreshTimer.Change(5000, -1);
            }
        }

        private sealed class OutboundRuleRestorer
        {
            public int RestoredCount;
            public MainForm Owner;

            /// <summary>
            /// A RestoredCount of 2 gives "outbound: 2 missing allow rule(s) restored".
            /// </summary>
            public void ShowRestored()
            {
                Owner.statusLabel.Text = "outbound: " + RestoredCount + " missing allow rule(s) restored";
            }
        }

        private sealed class ScanTimerContext
        {
            public System.Windows.Forms.Timer StopTimer;
            public MainForm Owner;

            /// <summary>
            /// Stops and disposes the timer before opening the default view, so this runs only
            /// once.
            /// </summary>
            public void OnTick(object sender, EventArgs e)
            {
                StopTimer.Stop();
                StopTimer.Dispose();
                Owner.OpenDefaultView();
            }
        }

        private sealed class EventContext
        {
            public FwEvent LogEvent;
            public MainForm Owner;
        }

        private sealed class OutboundApprovalContext
        {
            public EventContext Context;
            public OutboundDecision.DecisionData Connection;

            /// <summary>
            /// Requests the elevated outbound decision on the calling thread, then posts the result
            /// with BeginInvoke, so OnOutboundAnswered runs on the form's thread. If BeginInvoke
            /// throws, the result is dropped and IsLanOnly is set to false instead.
            /// </summary>
            public void Dispatch()
            {
                UiUpdateAction update = new UiUpdateAction();
                update.Source = this;
                update.Context = Context;
                update.Status = OutboundDecision.RequestElevated(Connection);
                try
                {
                    Context.Owner.BeginInvoke(new Action(update.Apply));
                }
                catch
                {
                    Context.Owner.IsLanOnly = false;
                }
            }

            private sealed class UiUpdateAction
            {
                public OutboundApprovalContext Source;
                public EventContext Context;
                public int Status;

                public void Apply()
                {
                    Context.Owner.OnOutboundAnswered(Context.LogEvent, Source.Connection, Status);
                }
            }
        }

        /// <summary>
        /// Details of one connection attempt, kept with the form and event so a handler can act on
        /// it; OnOpenAddress passes Address to OpenInExplorer.
        /// </summary>
        private sealed class ConnectionAttempt
        {
            public string Address;
            public string Program;
            public string Direction;
            public string Port;
            public Signature.Status Verdict;
            public string Reason;
            public MainForm Owner;
            public FwEvent Event;

            public void OnOpenAddress(object sender, EventArgs e)
            {
                MainForm.OpenInExplorer(Address);
            }
        }

        private sealed class DialogHolder2
        {
            public Form Dialog;
        }

        private sealed partial class OutboundPrompt
        {
            public DialogHolder2 Holder;
            public ConnectionAttempt Connection;
            public bool HasSelection;
            public string Note;
            public string CrlUrl;
            public bool AllowEmpty;
            public string Caption;
            public Label PromptLabel;
            public ComboBox ModeCombo;
            public string PreviousValue;
            public string NewValue;
            public List<string> Choices;
            public AiChatForm Options;
            public int MinWidth;
            public int ButtonWidth;
            public Label ChoiceLabel;
            public string RecommendedText;
            public System.Windows.Forms.Timer DebounceTimer;

            public void OnModeChanged(object sender, EventArgs e)
            {
                // A negative SelectedIndex is clamped to 0, so with no selection DeviceToken takes
                // ComboValues[0]; the combo items are expected to line up with ComboValues.
                Connection.Owner.DeviceToken = MainForm.ComboValues[Math.Max(0, ModeCombo.SelectedIndex)];
            }
        }
    }
}
