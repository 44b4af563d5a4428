/*
 * Drive the scan findings dialog and the fix and ignore flows started from it. RuleSelection
 * carries the findings in and a Result out: handlers that want the dialog reopened set Result and
 * close it, while Re-scan and Fix selected set Confirmed instead. FindingsDialog reads each
 * Finding from its list row's Tag and prefers ticked rows over selected ones. FixSession runs
 * ApplyFixes off the UI thread, reports through its tracker and closes the progress dialog through
 * BeginInvoke when done. CheckedFixDialog shows ignored findings again and ends any accepted risk
 * they carry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The findings the scan dialog shows: Current (open) and Checked (ignored). A Result set
        /// when the dialog closes reopens it with those findings, split again.
        /// </summary>
        private sealed class RuleSelection
        {
            /// <summary>
            /// Chosen is what Result takes when a handler closes the dialog to reopen it with the
            /// same findings; ApplyIfReady uses it only when the main window has no newer
            /// scanFindings.
            /// </summary>
            public List<Finding> Chosen;
            public MainForm Owner;
            public List<Finding> Current;
            public List<Finding> Checked;
            /// <summary>
            /// Stays null unless a handler below sets it before closing the dialog.
            /// </summary>
            public List<Finding> Result;

            // Ask AI...
            public void ShowDialog(object sender, EventArgs e)
            {
                // Hands only the open findings to AskAi; the ignored ones in Checked are left out.
                Owner.AskAi(Current);
            }

            // Copy report
            public void RunDialog(object sender, EventArgs e)
            {
                // The report likewise covers Current only.
                Owner.CopyReport(Current);
            }
        }

        /// <summary>Show ignored...: after findings are restored the dialog reopens with them.</summary>
        private sealed class ConfirmButtonHandler
        {
            public RuleSelection Selection;
            public Form Dialog;

            public void OnConfirm(object sender, EventArgs e)
            {
                // ShowIgnoredFindings gets the ignored list with this dialog as owner; when it
                // returns false the scan dialog stays open and Result is left unset.
                if (!Selection.Owner.ShowIgnoredFindings(Dialog, Selection.Checked)) return;
                Selection.Result = Selection.Chosen;
                Dialog.Close();
            }
        }

        /// <summary>The scan dialog's list, detail box and buttons.</summary>
        private sealed class FindingsDialog
        {
            public ConfirmButtonHandler Host;
            public RuleSelection Selection;
            /// <summary>
            /// The counts text the status line falls back to after a flashed message, and when
            /// nothing is ticked.
            /// </summary>
            public string StatusText;
            public Label StatusLabel;
            public ListView FindingsList;
            public System.Windows.Forms.Timer StatusTimer;
            public RichTextBox DetailBox;
            public Button ActionButton;
            public Action ApplyAction;
            /// <summary>
            /// Set by RefreshIfChanged and cleared by ApplyIfReady, so one refresh leads to at most
            /// one reopen.
            /// </summary>
            public bool ApplyPending;
            public Action RefreshAction;
            public bool Confirmed;

            // Ticked rows count; without any tick the selected rows are used.
            List<Finding> Picked()
            {
                // Rows whose Tag is not a Finding are dropped. For example, with no ticks and two
                // rows selected, both selected findings are returned; once any row is ticked, the
                // selection is ignored.
                IEnumerable<ListViewItem> items = FindingsList.CheckedItems.Count > 0 ? FindingsList.CheckedItems.Cast<ListViewItem>() : FindingsList.SelectedItems.Cast<ListViewItem>();
                return items.Select(i => i.Tag as Finding).Where(f => f != null).ToList();
            }

            Finding Selected()
            {
                return FindingsList.SelectedItems.Count > 0 ? FindingsList.SelectedItems[0].Tag as Finding : null;
            }

            // A message in the status line stays 6 seconds, then the counts come back.
            void Flash(string text)
            {
                StatusLabel.Text = text;
                // Stopping before starting restarts the interval, so a second message within the 6
                // seconds gets its full time.
                StatusTimer.Stop();
                StatusTimer.Start();
            }

            public void OnTimerTick(object sender, EventArgs e)
            {
                // One-shot: the timer stops on its first tick.
                StatusTimer.Stop();
                StatusLabel.Text = StatusText;
            }

            public void OnClosed(object sender, FormClosedEventArgs e)
            {
                StatusTimer.Stop();
                StatusTimer.Dispose();
            }

            public void OnItemCheck(object sender, ItemCheckEventArgs e)
            {
                // ItemCheck comes before the change, so the new state is counted by hand.
                int ticked = FindingsList.CheckedItems.Count + (e.NewValue == CheckState.Checked ? 1 : 0) - (e.CurrentValue == CheckState.Checked ? 1 : 0);
                // With 2 rows ticked, ticking a third gives 2 + 1 - 0 = 3 and shows "3 ticked."
                // before the counts; unticking one of 2 gives 2 + 0 - 1 = 1.
                StatusLabel.Text = ticked > 0 ? ticked + " ticked.   " + StatusText : StatusText;
            }

            public void OnSelectionChanged(object sender, EventArgs e)
            {
                Finding finding = Selected();
                if (finding == null) { DetailBox.Clear(); return; }
                // Only the first selected row is detailed; with nothing selected the box is
                // cleared.
                ShowFindingDetails(DetailBox, finding, Theme.GetCachedFont(11f, FontStyle.Bold), Theme.GetCachedFont(9.75f, FontStyle.Regular), Theme.GetCachedFont(9.75f, FontStyle.Bold), "Tick it and press Fix selected to apply it automatically.");
            }

            public void UpdateButtons()
            {
                Finding finding = Selected();
                // The action button needs a finding with a Reference, the same text CopySelected
                // puts on the clipboard.
                ActionButton.Enabled = finding != null && finding.Reference != null;
            }

            public void InvokeApply(object sender, EventArgs e)
            {
                ApplyAction();
            }

            public void CopySelected(object sender, EventArgs e)
            {
                Finding finding = Selected();
                if (finding == null || finding.Reference == null) return;
                try
                {
                    // Clipboard.SetText can throw, for example when another process holds the
                    // clipboard; the catch then skips the message.
                    Clipboard.SetText(finding.Reference);
                    Flash("The text for your administrator is copied - paste it into a mail or ticket.");
                }
                catch { }
            }

            public void IgnoreSelected(object sender, EventArgs e)
            {
                List<Finding> picked = Picked();
                if (picked.Count == 0) { Flash("Tick the findings to ignore first."); return; }
                // IgnoreFindings gets the picked findings with the dialog as owner; only when it
                // returns true does the dialog close to reopen with Chosen.
                if (Selection.Owner.IgnoreFindings(Host.Dialog, picked))
                {
                    Selection.Result = Selection.Chosen;
                    Host.Dialog.Close();
                }
            }

            // The scan changed while the dialog was open: it reopens with the new findings once
            // it is the active window.
            public void ApplyIfReady()
            {
                // Runs only while a change is pending and this dialog is the active window;
                // otherwise the flag stays set for a later call.
                if (!ApplyPending || Form.ActiveForm != Host.Dialog) return;
                ApplyPending = false;
                // Prefers the main window's latest scanFindings and falls back to Chosen when that
                // is null.
                Selection.Result = Selection.Owner.scanFindings ?? Selection.Chosen;
                Host.Dialog.Close();
            }

            public void RefreshIfChanged()
            {
                ApplyPending = true;
                RefreshAction();
            }

            public void InvokeRefresh(object sender, EventArgs e)
            {
                RefreshAction();
            }

            // Re-scan: the dialog closes and the main window runs the scan again.
            public void OnIgnoreClosed(object sender, EventArgs e)
            {
                Confirmed = true;
                Host.Dialog.Close();
            }

            public void FixSelected(object sender, EventArgs e)
            {
                // Findings without a Fix are dropped, so from a mix of ticked findings only the
                // fixable ones are applied.
                List<Finding> fixes = Picked().Where(f => f.Fix != null).ToList();
                if (fixes.Count == 0) { Flash("Tick findings with a one-click fix first - the others show the manual steps below."); return; }
                // Confirmed is set and the dialog closed only when the main window's FixSelected
                // returns true.
                if (!Selection.Owner.FixSelected(Host.Dialog, fixes)) return;
                Confirmed = true;
                Host.Dialog.Close();
            }
        }

        /// <summary>After fixes, the accepted risks of the fixed findings are lifted.</summary>
        private sealed class FindingLookup
        {
            public bool Lookup(Finding finding)
            {
                // True when ApprovalStore holds an accepted risk under the finding's Status text.
                return ApprovalStore.FindRisk(finding.Status) != null;
            }
        }

        /// <summary>Fix selected: runs the fixes on a worker while the progress dialog shows.</summary>
        private sealed class FixSession
        {
            public List<Finding> Findings;
            public MainForm Owner;
            public ProgressTracker Progress;
            public List<string> Errors;
            public Form Dialog;

            public ProgressTracker GetProgress()
            {
                return Progress;
            }

            public void RunFix()
            {
                // Any exception from ApplyFixes becomes the single entry of Errors, so the steps
                // after it still run.
                try { Errors = Owner.ApplyFixes(Findings, Progress); }
                catch (Exception ex) { Errors = new List<string> { ex.Message }; }
                // Finish runs before closing is queued, so the tracker is complete before the
                // dialog goes.
                Progress.Finish();
                // Runs on a worker, so closing is marshalled to the main window's thread; if
                // BeginInvoke throws, the error is swallowed and nothing is queued.
                try { Owner.BeginInvoke(new Action(CloseDialog)); } catch { }
            }

            void CloseDialog()
            {
                // The dialog may already have been closed; Close is called only while it is
                // visible.
                if (Dialog.Visible) Dialog.Close();
            }
        }

        /// <summary>Port findings are accepted one by one (with watching); the rest are ignored together.</summary>
        private sealed class FindingFilter
        {
            public List<Finding> Seen;

            public bool Matches(Finding finding)
            {
                string name, detail;
                int port;
                // Matches any finding for which TryGetSiteInfo succeeds; the name, detail and port
                // it returns are not used here.
                return TryGetSiteInfo(finding, out name, out detail, out port);
            }

            public bool NotSeen(Finding finding)
            {
                // List.Contains uses the default equality comparer, so the test follows whatever
                // equality Finding has.
                return !Seen.Contains(finding);
            }
        }

        private sealed class FixOptions
        {
            public List<Finding> Findings;
            public MainForm Owner;
            /// <summary>
            /// Set by CheckedFixDialog.OnConfirm after the ignored findings were restored.
            /// </summary>
            public bool Confirmed;
        }

        /// <summary>Ignored findings: the ticked ones are shown by the scan again.</summary>
        private sealed class CheckedFixDialog
        {
            public DialogHolder Holder;
            public FixOptions Options;
            public CheckedListBox CheckedList;

            public void OnConfirm(object sender, EventArgs e)
            {
                // Checked indices map straight into Options.Findings, so the list must hold the
                // findings in that same order.
                List<Finding> restore = CheckedList.CheckedIndices.Cast<int>().Select(i => Options.Findings[i]).ToList();
                if (restore.Count == 0) { MessageDialogs.Show(Holder.Dialog, "Tick the findings to show again first.", Holder.Dialog.Text); return; }
                if (Options.Owner.BlockIfViewerMode()) return;
                // Findings are identified by their Status text, both in the risk store and in the
                // ignore list.
                List<string> titles = restore.Select(f => f.Status).ToList();
                // An accepted risk ends as well, so the finding is reported again.
                List<string> risks = titles.Where(t => ApprovalStore.FindRisk(t) != null).ToList();
                // Only titles that have an accepted risk are passed on, and the call is skipped
                // when there are none.
                if (risks.Count > 0) ApprovalStore.MaxLatencySeconds(risks);
                ScanIgnores.SaveIgnored(titles, false);
                Options.Confirmed = true;
                Holder.Dialog.Close();
            }
        }
    }
}
