/*
 * Nested helpers of the main form: a depth-first walker over a control tree, and small holder
 * classes that carry captured values and controls into predicates and event handlers. The filter
 * classes test ban records, login failures, listening connections and rule entries against a
 * stored cutoff time, port or protocol name. The dialog classes read WinForms controls and then
 * write registry settings, hosts-file blocks or history records, report back through the owner's
 * status label, and set the dialog result. Most holders keep a MainForm reference so their
 * handlers can reach its members and static helpers.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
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
        private sealed partial class ControlEnumerator : IEnumerable<Control>, IEnumerable, IEnumerator<Control>, IEnumerator, IDisposable
        {
            [DebuggerHidden]
            IEnumerator<Control> IEnumerable<Control>.GetEnumerator()
            {
                ControlEnumerator enumerator;
                // The enumerable returns itself as its own cursor only on the thread that created
                // it and only before any pass has started (state -2). Every other call gets a
                // fresh object at state 0, so nested or parallel foreach loops over the same
                // enumerable never share a position.
                if (Environment.CurrentManagedThreadId == initialThreadId && state == -2)
                {
                    state = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new ControlEnumerator(0);
                }
                // Parent is always reset from Origin, so each pass starts at the root control no
                // matter what an earlier pass left behind.
                enumerator.Parent = Origin;
                return enumerator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<Control>)this).GetEnumerator();
            }

            bool IEnumerator.MoveNext()
            {
                // The flag is set just before every return, so the finally block disposes the open
                // enumerators only when an exception escapes mid-step.
                bool completed = false;
                try
                {
                    switch (state)
                    {
                        case 0:
                            // State -1 while the child enumerator is being fetched, so if that
                            // call throws, Dispose sees a state outside 1 to 4 and touches
                            // nothing.
                            state = -1;
                            ChildEnumerator = Parent.Controls.GetEnumerator();
                            state = 1;
                            break;
                        // State 2 means the last item returned was a direct child, so this step
                        // opens the sequence that EnumerateControls produces for that child. Each
                        // child is therefore yielded before the items produced for it.
                        case 2:
                            state = 1;
                            GrandchildEnumerator = EnumerateControls(Child).GetEnumerator();
                            state = 3;
                            break;
                        // State 4 means the last item came from the child's sub-sequence, so the
                        // walk resumes draining it.
                        case 4:
                            state = 3;
                            break;
                        // This covers -2, -1 and any other value: the walk is finished or was
                        // never started, so false is returned without touching an enumerator.
                        default:
                            completed = true;
                            return false;
                    }
                    if (state == 3)
                    {
                        if (GrandchildEnumerator.MoveNext())
                        {
                            Grandchild = GrandchildEnumerator.Current;
                            currentItem = Grandchild;
                            state = 4;
                            completed = true;
                            return true;
                        }
                        // The sub-sequence is exhausted, and its disposal also drops the state
                        // back to 1, so the walk moves on to the next direct child.
                        DisposeGrandchildEnumerator();
                    }
                    if (ChildEnumerator.MoveNext())
                    {
                        // Control.ControlCollection only offers a non-generic enumerator, so each
                        // item is cast to Control here.
                        Child = (Control)ChildEnumerator.Current;
                        currentItem = Child;
                        state = 2;
                        completed = true;
                        return true;
                    }
                    // State becomes -1 inside the disposal, so every later MoveNext call falls
                    // into the default branch and returns false.
                    DisposeChildEnumerator();
                    completed = true;
                    return false;
                }
                finally
                {
                    if (!completed)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            Control IEnumerator<Control>.Current
            {
                [DebuggerHidden]
                get
                {
                    return currentItem;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Rewinding is not supported; a new pass needs a new call to GetEnumerator.
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
                // Only states 1 to 4 hold an open child enumerator; in any other state there is
                // nothing to release.
                if (state < 1 || state > 4)
                {
                    return;
                }
                try
                {
                    // States 3 and 4 also have a sub-sequence enumerator open, and it is released
                    // before the child enumerator.
                    if (state == 3 || state == 4)
                    {
                        DisposeGrandchildEnumerator();
                    }
                }
                finally
                {
                    // The finally block ensures the child enumerator is released even if disposing
                    // the sub-sequence throws.
                    DisposeChildEnumerator();
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return currentItem;
                }
            }

            [DebuggerHidden]
            public ControlEnumerator(int initialState)
            {
                state = initialState;
                // The creating thread's id is recorded for the reuse check in GetEnumerator.
                initialThreadId = Environment.CurrentManagedThreadId;
            }

            private void DisposeChildEnumerator()
            {
                state = -1;
                // The enumerator of a control collection is not guaranteed to implement
                // IDisposable, hence the cast and the null check.
                Disposable = (ChildEnumerator as IDisposable);
                if (Disposable != null)
                {
                    Disposable.Dispose();
                }
            }

            private void DisposeGrandchildEnumerator()
            {
                // Dropping to state 1 marks the walk as back at the child level. The null check
                // covers a walk that never opened a sub-sequence.
                state = 1;
                if (GrandchildEnumerator != null)
                {
                    GrandchildEnumerator.Dispose();
                }
            }
        }

        private sealed class BanFilter
        {
            /// <summary>
            /// Cutoff instant, compared against UTC values below, so it must be given in UTC.
            /// </summary>
            public DateTime Since;

            public MainForm Owner;

            public bool MatchesAutoBan(BanRecord ban)
            {
                // Only automatic bans count. Banned is converted to UTC before the inclusive
                // comparison, so a ban at exactly Since matches.
                return ban.Auto && DateTimeConvert.ToUtc(ban.Banned) >= Since;
            }

            public bool MatchesFailure(LoginFailure failure)
            {
                // A failure passes only if it is at or after Since, its service name does not
                // start with "Web (" (a null name counts as empty), it has an IP and it is not
                // marked ignored.
                return failure.Utc >= Since && !(failure.Service ?? "").StartsWith("Web (") && !string.IsNullOrEmpty(failure.Ip) && !failure.Ignored;
            }
        }

        private sealed class DailySummaryBuilder
        {
            public StatusSnapshot Stats;

            public DateTime Since;

            public List<BanRecord> Bans;

            public List<LoginFailure> Failures;

            public List<FirewallChange> Changes;

            public MainForm Owner;

            /// <summary>
            /// Inclusive cutoff: an entry stamped exactly at Since counts as recent.
            /// </summary>
            public bool IsFailureRecent(LoginFailure failure)
            {
                return failure.Utc >= Since;
            }

            public bool IsChangeRecent(FirewallChange change)
            {
                return change.Utc >= Since;
            }

            public void ShowSummary()
            {
                // Any exception from filling the report is swallowed, so the tray summary below is
                // still shown.
                try
                {
                    Owner.FillReport(Stats, Bans, Failures, Changes);
                }
                catch
                {
                }
                // The attack clause appears only when ShowGrid is set, ending in "blocked" if
                // ForceGrid is true and "detected" otherwise. The firewall sentence is added when
                // Focused is above zero. The service sentence appears only when ShowTotals is true
                // and ForceTotals is false.
                string text = "Today: " + ((!Stats.ShowGrid) ? "" : (MainForm.FormatCount(Stats.StartTicks, "attack", "attacks") + (Stats.ForceGrid ? " blocked, " : " detected, "))) + MainForm.FormatCount(Stats.Height, "attacker", "attackers") + " banned, " + MainForm.FormatCount(Stats.Columns, "password attack", "password attacks") + "." + ((Stats.Focused <= 0) ? "" : " The firewall was changed by another program.") + ((!Stats.ShowTotals || Stats.ForceTotals) ? "" : " The protection service is not running.");
                TrayAlerts.Notify("summary", "Quametix - your day", text, ToolTipIcon.Info, Owner.CreateNavigateAction("summary"));
                // Cleared after the notification is queued, whether or not FillReport failed.
                Owner.IsExpanding = false;
            }
        }

        private sealed class NotifyDialogState
        {
            public Form Form;

            public MainForm Owner;

            public void OnTestClick(object sender, EventArgs e)
            {
                // Notify returns false when no tray icon is available. The fallback message box is
                // owned by this dialog's form, so it stays on top of the dialog.
                if (!TrayAlerts.Notify("test", "Quametix test notification", "Notifications work. Click here to open Quametix.", ToolTipIcon.Info, Owner.CreateNavigateAction("overview")))
                {
                    MessageDialogs.Show(Form, "The notification area icon is not available, so Quametix cannot show notifications here.", "Notifications", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        private sealed class NotificationSettingsDialog
        {
            public NotifyDialogState Owner;

            public Dictionary<string, CheckBox> CheckBoxes;

            public CheckBox SummaryCheck;

            public DateTimePicker SummaryTime;

            public CheckBox QuietCheck;

            public DateTimePicker QuietFromPicker;

            public DateTimePicker QuietToPicker;

            /// <summary>
            /// Shared callback that both change handlers forward to; the dialog supplies it.
            /// </summary>
            public Action Changed;

            public ComboBox DurationBox;

            /// <summary>
            /// Duration in effect when the dialog opened. It is included in the choice list and
            /// used to skip a redundant system call.
            /// </summary>
            public int CurrentDuration;

            /// <summary>
            /// Each time picker is enabled only while its governing check box is ticked.
            /// </summary>
            public void UpdateTimeEnablement()
            {
                SummaryTime.Enabled = SummaryCheck.Checked;
                QuietFromPicker.Enabled = QuietCheck.Checked;
                QuietToPicker.Enabled = QuietCheck.Checked;
            }

            public void OnChangedClicked(object sender, EventArgs e)
            {
                Changed();
            }

            public void OnChangedChecked(object sender, EventArgs e)
            {
                Changed();
            }

            public void SaveSettings(object sender, EventArgs e)
            {
                // A per-kind "Notify_" value is written for each check box whose key
                // TrayAlerts.IsKnownKind rejects, as 1 or 0.
                foreach (KeyValuePair<string, CheckBox> pair in CheckBoxes)
                {
                    if (!TrayAlerts.IsKnownKind(pair.Key))
                    {
                        MainForm.WriteRegistryInt("Notify_" + pair.Key, pair.Value.Checked ? 1 : 0);
                    }
                }
                MainForm.WriteRegistryInt("NotifySummary", SummaryCheck.Checked ? 1 : 0);
                // Times are stored as invariant "HH:mm", so 7:05 pm is saved as "19:05" under any
                // UI culture.
                MainForm.WriteRegistryString("NotifySummaryAt", SummaryTime.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                MainForm.WriteRegistryInt("NotifyQuiet", QuietCheck.Checked ? 1 : 0);
                MainForm.WriteRegistryString("NotifyQuietFrom", QuietFromPicker.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                MainForm.WriteRegistryString("NotifyQuietTo", QuietToPicker.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                // The choices are the standard steps plus the current value, deduplicated and
                // sorted ascending, so the combo box must list the same values in the same order.
                // With steps {5, 7, 15} and current 10, the list is {5, 7, 10, 15}, and index 2
                // gives 10. An index of -1 (nothing selected) is clamped to 0.
                int duration = TrayAlerts.DelaySteps.Concat(new int[1] { CurrentDuration }).Distinct().OrderBy((int step) => step).ToList()[Math.Max(0, DurationBox.SelectedIndex)];
                // The system setting is touched only when the choice differs from the current
                // value. The warning appears only if that call returns false.
                if (duration != CurrentDuration && !TrayAlerts.SetMessageDuration(duration))
                {
                    MessageDialogs.Show(Owner.Form, "Windows did not accept the notification duration - set it in Windows Settings > Accessibility > Visual effects.", "Notifications", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                Owner.Owner.statusLabel.Text = "notification settings saved";
                // Setting DialogResult on a modally shown form closes it with OK.
                Owner.Form.DialogResult = System.Windows.Forms.DialogResult.OK;
            }
        }

        private sealed class DialogHolder4
        {
            public Form Window;
        }

        private sealed class PhishingControls
        {
            public DialogHolder4 Dialog;

            public ListView SiteList;

            public Button BlockButton;

            public Button UnblockButton;

            public CheckBox StrictCheck;

            public CheckBox OnlineCheck;

            public Action Changed;

            /// <summary>
            /// Set while code itself flips the strict check box, so the handler ignores the
            /// resulting change event.
            /// </summary>
            public bool Suppress;

            /// <summary>
            /// Handlers get the selected host through this delegate rather than calling
            /// GetSelectedSiteName directly.
            /// </summary>
            public Func<string> SelectedName;

            public MainForm Owner;

            public void OnOnlineCheckChanged(object sender, EventArgs e)
            {
                // In viewer mode the check box is reset to the checker's current enabled state
                // instead of saving a new value.
                if (Owner.BlockIfViewerMode())
                {
                    OnlineCheck.Checked = ReputationChecker.IsEnabled;
                }
                else
                {
                    ProtectionSettings.SetInt("PhishIntel", OnlineCheck.Checked ? 1 : 0);
                    Owner.statusLabel.Text = "online checks of new sites " + (OnlineCheck.Checked ? "on" : "off");
                }
            }

            public void LoadSites()
            {
                List<string> blocked = HostsBlocker.ReadBlockedHosts();
                // Updates are batched so the list redraws once after all rows are replaced.
                SiteList.BeginUpdate();
                SiteList.Items.Clear();
                HashSet<string> seen = new HashSet<string>();
                // History is sorted newest first by the "t" ticks; a record without "t" sorts as 0
                // and lands last.
                foreach (Dictionary<string, object> entry in DnsPhishMonitor.LoadHistory().OrderByDescending((Dictionary<string, object> record) => Convert.ToInt64(record.ContainsKey("t") ? record["t"] : 0)))
                {
                    string name = Convert.ToString(entry["name"]);
                    // Because of the newest-first order, only the latest record per host name
                    // becomes a row.
                    if (!seen.Add(name))
                    {
                        continue;
                    }
                    Findings findings = PhishChecks.ScanHost(name);
                    // A host is listed only if the scan still warns or notes it, or if it is
                    // currently blocked.
                    if (!findings.Warn && !findings.Note && !blocked.Contains(name))
                    {
                        continue;
                    }
                    // Only a stored boolean true counts as a warning; a missing key or a non-bool
                    // value gives false.
                    bool warned = entry.ContainsKey("warn") && entry["warn"] is bool && (bool)entry["warn"];
                    // The stored ticks are read as UTC and shown in local time.
                    DateTime time = new DateTime(Convert.ToInt64(entry["t"]), DateTimeKind.Utc);
                    string program = Convert.ToString(entry.ContainsKey("prog") ? entry["prog"] : "");
                    ListViewItem row = new ListViewItem(new string[5]
                    {
                        DateTimeConvert.ToLocal(time).ToString("yyyy-MM-dd HH:mm"),
                        name,
                        Convert.ToString(entry["why"]),
                        TrafficMonitor.FileNameOnly(program),
                        blocked.Contains(name) ? "blocked" : (warned ? "warning" : "noted")
                    });
                    // The host name is kept in Tag, which is what GetSelectedSiteName reads back.
                    row.Tag = name;
                    ListViewItem item = row;
                    item.ToolTipText = name + "\n" + Convert.ToString(entry["why"]) + ((program.Length > 0) ? ("\n" + program) : "");
                    // Blocked rows are grey, warned rows dark red and the rest use the dialog's
                    // text colour, matching the status column's precedence of blocked over warning
                    // over noted.
                    item.ForeColor = (blocked.Contains(name) ? Color.DimGray : (warned ? Color.FromArgb(170, 0, 0) : DialogFrame.TextColor));
                    SiteList.Items.Add(item);
                }
                List<string> strictHosts = HostsBlocker.ReadStrictHosts();
                // Blocked hosts with no history row are still listed, with no time or program.
                // Their reason says whether the block came from strict mode or from the user.
                foreach (string host in blocked.Where((string candidate) => !seen.Contains(candidate)))
                {
                    ListView.ListViewItemCollection items = SiteList.Items;
                    ListViewItem blockedItem = new ListViewItem(new string[5] { "", host, strictHosts.Contains(host) ? "strict protection (free file hosting)" : "blocked by you", "", "blocked" });
                    blockedItem.Tag = host;
                    blockedItem.ForeColor = Color.DimGray;
                    items.Add(blockedItem);
                }
                // The placeholder row has no Tag, so selecting it yields a null name and leaves
                // both block buttons disabled.
                if (SiteList.Items.Count == 0)
                {
                    ListView.ListViewItemCollection items = SiteList.Items;
                    ListViewItem placeholder = new ListViewItem(new string[5] { "", "(no suspicious site seen yet)", "", "", "" });
                    placeholder.ForeColor = Color.DimGray;
                    items.Add(placeholder);
                }
                SiteList.EndUpdate();
            }

            public void OnStrictChanged(object sender, EventArgs e)
            {
                // Ignore the change event raised by the code's own revert below.
                if (Suppress)
                {
                    return;
                }
                bool strict = StrictCheck.Checked;
                bool confirmed;
                // Viewer mode counts as a refusal. Switching on needs confirmation in a dialog
                // listing the blocked domains and the first six hosting suffixes. Switching off
                // proceeds without asking.
                if (!Owner.BlockIfViewerMode())
                {
                    if (strict)
                    {
                        Form window = Dialog.Window;
                        string[] parts = new string[5]
                        {
                            "Switch on strict phishing protection?\n\nBlocked on this computer: ",
                            string.Join(", ", HostsBlocker.FreeHostingDomains),
                            "\nA warning for sites on free web hosting (",
                            string.Join(", ", PhishChecks.FreeHostingSuffixes.Take(6).ToArray()),
                            " ...).\n\nAlmost every phishing mail links there today. Some websites may miss pictures and some programs their updates - then Unblock that name here."
                        };
                        confirmed = (MessageDialogs.ShowWithDetails(window, string.Concat(parts), "Strict protection", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, "Switch on") == System.Windows.Forms.DialogResult.OK);
                    }
                    else
                    {
                        confirmed = true;
                    }
                }
                else
                {
                    confirmed = false;
                }
                if (!confirmed)
                {
                    // The box is flipped back under Suppress so it again shows the actual state
                    // without re-entering this handler.
                    Suppress = true;
                    StrictCheck.Checked = !strict;
                    Suppress = false;
                    return;
                }
                // A null return means success; any other value is an error text shown to the user,
                // after which the box is reverted as above.
                string error = HostsBlocker.ApplyStrictMode(strict);
                if (error != null)
                {
                    MessageDialogs.Show(Dialog.Window, "Not changed: " + error + ".", "Strict protection", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    Suppress = true;
                    StrictCheck.Checked = !strict;
                    Suppress = false;
                    return;
                }
                // The change is recorded in history with the acting Windows user name before the
                // status text and the refresh run.
                HistoryStore.Record("phishing", null, 0, null, null, "strict protection", ((strict ? "switched on" : "switched off") + " by " + Environment.UserName), false, 0);
                Owner.statusLabel.Text = "strict phishing protection " + (strict ? "on" : "off");
                Changed();
            }

            public string GetSelectedSiteName()
            {
                // Yields null when nothing is selected or the selected row has no string Tag, such
                // as the placeholder.
                return (SiteList.SelectedItems.Count > 0) ? (SiteList.SelectedItems[0].Tag as string) : null;
            }

            public void UpdateButtons(object sender, EventArgs e)
            {
                // Block is enabled for a selected host that is not yet blocked, and Unblock only
                // for a blocked one. With no selection both are disabled.
                string name = SelectedName();
                bool isBlocked = name != null && HostsBlocker.IsBlocked(name);
                BlockButton.Enabled = (name != null && !isBlocked);
                UnblockButton.Enabled = isBlocked;
            }

            public void BlockSite(object sender, EventArgs e)
            {
                string name = SelectedName();
                // Nothing happens without a selection; viewer mode is left to BlockIfViewerMode to
                // handle.
                if (name == null || Owner.BlockIfViewerMode())
                {
                    return;
                }
                // A null return means the hosts entry was written; otherwise the text explains the
                // failure and nothing is logged.
                string error = HostsBlocker.BlockSite(name);
                if (error != null)
                {
                    MessageDialogs.Show(Dialog.Window, "Not blocked: " + error + ".", "Block this site", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                HistoryStore.Record("phishing", null, 0, null, null, name, "blocked by " + Environment.UserName, false, 1);
                Owner.statusLabel.Text = "blocked: " + name;
                Changed();
            }

            public void UnblockSite(object sender, EventArgs e)
            {
                string name = SelectedName();
                if (name == null || Owner.BlockIfViewerMode())
                {
                    return;
                }
                // Same contract as blocking: null means success, and any text aborts before
                // history and status are touched.
                string error = HostsBlocker.UnblockSite(name);
                if (error != null)
                {
                    MessageDialogs.Show(Dialog.Window, "Not changed: " + error + ".", "Unblock", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                HistoryStore.Record("phishing", null, 0, null, null, name, "unblocked by " + Environment.UserName, false, 0);
                Owner.statusLabel.Text = "unblocked: " + name;
                Changed();
            }

            public void ExplainPhishing(object sender, EventArgs e)
            {
                string name = SelectedName();
                MainForm owner = Owner;
                // The question names the selected host, or asks about the warnings in general when
                // nothing is selected.
                string question = (name != null) ? ("Is " + name + " a phishing site, and what should I do if I already entered a password there?") : "Explain these phishing warnings and what I should do.";
                string separator = "\n";
                // The context given to the assistant is every history record as "name: reason"
                // lines, not just the rows shown in the list.
                owner.OpenAskAi(question, string.Join(separator, DnsPhishMonitor.LoadHistory().Select((Dictionary<string, object> entry) => Convert.ToString(entry["name"]) + ": " + Convert.ToString(entry["why"])).ToArray()), Dialog.Window);
            }
        }

        private sealed class ConnectionFilter
        {
            public int Port;

            public string Protocol;

            public bool MatchesListener(Conn connection)
            {
                // Matches only listening sockets on Port. A null Protocol means TCP, and protocol
                // names compare without regard to case.
                return connection.State == "LISTEN" && connection.LocalPort == Port && string.Equals(connection.Proto, Protocol ?? "TCP", StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class AcceptState
        {
            public string Name10;

            public string Service;

            public int Port;

            /// <summary>
            /// Left null unless the dialog is saved with a valid reason.
            /// </summary>
            public FirewallRule Result;

            /// <summary>
            /// Set by the retry link so the caller can tell a retry from a cancel.
            /// </summary>
            public bool RetryRequested;

            public Finding Entry;

            public FirewallRule ExistingRule;
        }

        private sealed class DialogState2
        {
            public AcceptState Draft;

            public Form Form;

            public void OnRetryLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
            {
                Draft.RetryRequested = true;
                // The Retry result is set before closing, so the caller's ShowDialog returns
                // Retry.
                Form.DialogResult = System.Windows.Forms.DialogResult.Retry;
                Form.Close();
            }
        }

        private sealed class DialogControls
        {
            public DialogState2 RetryHandler;

            public AcceptState Draft;

            public TextBox ReasonBox;

            public DateTimePicker ExpiryPicker;

            public CheckBox PermanentCheck;

            public void OnSaveClicked(object sender, EventArgs e)
            {
                // The reason must have at least three characters after trimming; otherwise the
                // user is told why and focus returns to the box.
                if (ReasonBox.Text.Trim().Length < 3)
                {
                    MessageDialogs.Show(RetryHandler.Form, "Please give a short reason why this port must stay open to the internet.", RetryHandler.Form.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    ReasonBox.Focus();
                    return;
                }
                // When an existing rule is being re-approved, its non-empty local address and its
                // first-seen time (unless MinValue) carry over. Otherwise the address comes from
                // FindConnectionPath and the first-seen time is now. Only the date part of the
                // expiry picker is kept, converted to UTC.
                Draft.Result = new FirewallRule
                {
                    RuleName = ScanIgnores.Normalize(Draft.Entry.Status),
                    HitCount = Draft.Port,
                    Protocol = Draft.Service,
                    LocalAddress = ((Draft.ExistingRule != null && Draft.ExistingRule.LocalAddress.Length > 0) ? Draft.ExistingRule.LocalAddress : MainForm.FindConnectionPath(Draft.Port, Draft.Service)),
                    LocalPort = ReasonBox.Text.Trim(),
                    FirstSeen = ((Draft.ExistingRule != null && Draft.ExistingRule.FirstSeen != DateTime.MinValue) ? Draft.ExistingRule.FirstSeen : DateTime.UtcNow),
                    ExpiresAt = DateTimeConvert.ToUtc(ExpiryPicker.Value.Date),
                    Enabled = PermanentCheck.Checked,
                    RemoteAddress = MainForm.CurrentUser,
                    RemotePort = Draft.Name10
                };
                RetryHandler.Form.DialogResult = System.Windows.Forms.DialogResult.OK;
                RetryHandler.Form.Close();
            }
        }

        private sealed class ProtectedHostFilter
        {
            public HashSet<string> ProtectedHosts;

            public bool IsProtected(Finding finding)
            {
                // The finding is normalised with ScanIgnores.Normalize, the same step used when a
                // result is built, so lookups match stored keys.
                return ProtectedHosts.Contains(ScanIgnores.Normalize(finding.Status));
            }
        }

        private sealed class ActiveRuleFilter
        {
            public int Port;

            public bool MatchesRule(ConnectionSession session)
            {
                // A session matches only if it is listening and its PacketsIn value equals Port.
                return session.PacketsIn == Port && session.IsListening;
            }
        }

        private sealed class ApplyContext
        {
            public string Name11;
        }

        private sealed class RuleApplyContext
        {
            /// <summary>
            /// The name is read through the shared holder, so both predicates see any later change
            /// to it.
            /// </summary>
            public ApplyContext NameHolder;

            public int Port;

            public bool MatchesEntry(FirewallRuleSpec spec)
            {
                // Port must be equal, and the name uses C# string equality, which is ordinal and
                // case-sensitive.
                return spec.Port == Port && spec.Protocol == NameHolder.Name11;
            }

            public bool MatchesResult(FirewallRule rule)
            {
                return rule.HitCount == Port && rule.Protocol == NameHolder.Name11;
            }
        }

        private sealed class ApplyContext2
        {
            public MainForm Owner;

            public int Port;

            public string Name12;

            public bool MatchesEntryByName(FirewallRuleSpec spec)
            {
                // Same test as RuleApplyContext, but with its own name field instead of a shared
                // holder.
                return spec.Port == Port && spec.Protocol == Name12;
            }

            public bool MatchesResultByName(FirewallRule rule)
            {
                return rule.HitCount == Port && rule.Protocol == Name12;
            }
        }

        private sealed class KeyValueMatcher
        {
            public FirewallRule Result;

            public bool MatchesKeyValue(KeyValuePair<int, string> pair)
            {
                // Result must be set before this predicate runs; a pair matches only when both its
                // key and its value equal the result's.
                return pair.Key == Result.HitCount && pair.Value == Result.Protocol;
            }
        }

        private sealed class OwnerHolder
        {
            public MainForm Owner;

            public string Text;
        }

        private sealed class ApprovalFormHolder
        {
            public Form Window;
        }

        private sealed partial class ApprovalControls
        {
            public ApprovalFormHolder Host;

            public OwnerHolder Controller;

            public TextBox PortBox;

            public NumericUpDown HoursBox;

            public Label CountLabel;

            public Button SaveButton;

            public Button ApproveButton;

            public TextBox FilterBox;

            public Button BrowseButton;

            public PictureBox QrPictureBox;

            public TextBox LinkBox;

            public Button CopyButton;

            public Label CodeLabel;

            public Label HintLabel;

            public Label ErrorLabel;

            public Button ConfirmKeysButton;

            public ListView PhoneList;

            public Button AddButton;

            public Button RemoveButton;

            public Button ExportButton;

            public Button ClearButton;

            public Label RelayerStatusLabel;

            public DateTime EnrolExpiry;

            public HashSet<string> DismissedPhones;

            public Func<List<int>> PortSource;

            public Action RefreshAction;

            public System.Windows.Forms.Timer CountdownTimer;

            public int TickCount;

            public Action<string, string> PhoneAction;

            public List<int> ParsePorts()
            {
                // The ports are sorted ascending and then capped, so when too many are given the
                // lowest are kept. With a cap of 2, "443, 22, 8080" becomes [22, 443].
                return ProtectionSettings.ParsePortList(PortBox.Text).OrderBy((int port) => port).Take(DefaultScanPorts)
                    .ToList();
            }
        }
    }
}
