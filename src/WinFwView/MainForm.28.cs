/*
 * Builds the modal security-scan findings dialog and carries out the work behind its actions:
 * confirming and applying fixes, ignoring findings and restoring ignored ones, copying or asking
 * about a text report, and filing a problem report when fixes fail. FixSelected asks ConfirmFixes
 * first, runs the work on a background thread while a progress dialog is shown, and then hands the
 * errors to ReportFixResult, which passes them to LogFixErrors when there are any. ApplyFixes
 * collects failures in _fixErrors under a lock and returns a copy of them, and several results end
 * in statusLabel. ComputeRulesHash reopens itself with a new finding list when one is left in
 * selection.Result after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Firewall;
using App;
using App.Controls;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds, shows and disposes the findings dialog for the given list, then reopens it for
        /// selection.Result if that is non-null at the end.
        /// </summary>
        void ComputeRulesHash(List<Finding> findings)
        {
            var selection = new RuleSelection();
            selection.Chosen = findings;
            selection.Owner = this;
            // SplitFindings fills selection.Current, which feeds the list rows, counts and
            // buttons, and selection.Checked, which is only counted for the status text and the
            // 'Show ignored' button.
            SplitFindings(selection.Chosen, out selection.Current, out selection.Checked);
            selection.Result = null;

            var host = new ConfirmButtonHandler();
            host.Selection = selection;
            var f = new Form
            {
                Text = "Quametix - Security scan",
                Width = 840,
                Height = 660,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimizeBox = false,
                BackColor = Color.White
            };
            // The form is stored on host before the try so the outer finally can dispose it on
            // every exit path.
            host.Dialog = f;

            try
            {
                var view = new FindingsDialog();
                view.Host = host;
                view.Selection = selection;

                int highCount = selection.Current.Count(IsCriticalRow);
                int medCount = selection.Current.Count(IsWarningLevelRow);
                int fixableCount = selection.Current.Count(HasDetailText);
                // The low/info count is derived by subtraction, not counted. For example, 5
                // current findings with 2 high and 1 medium give "2 high, 1 medium, 3 low/info."?
                // No: 5 - 2 - 1 gives "2 high, 1 medium, 2 low/info." An empty Current list gives
                // the "No issues found" text, and the ignored suffix is added only when Checked is
                // non-empty.
                view.StatusText = (selection.Current.Count != 0
                        ? highCount + " high, " + medCount + " medium, " + (selection.Current.Count - highCount - medCount) + " low/info."
                        : "No issues found - good.")
                    + "   Tick findings, then 'Fix selected' (" + fixableCount + " auto-fixable) or 'Ignore selected'."
                    + (selection.Checked.Count > 0 ? "   " + selection.Checked.Count + " ignored." : "");

                f.Font = DialogFrame.Body;
                f.ForeColor = DialogFrame.TextColor;

                int W = f.ClientSize.Width;
                int listH = f.ClientSize.Height - 44;
                // Every control in the panel sits at Left = 20, so subtracting 40 leaves a
                // 20-pixel margin on both sides.
                int cw = W - 40;

                var root = new Panel { Left = 0, Top = 0, Width = W, Height = listH, BackColor = Color.White };

                view.StatusLabel = new Label { Left = 20, Top = 12, Width = cw, Height = 18, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    Text = view.StatusText, AutoEllipsis = true };
                root.Controls.Add(view.StatusLabel);

                view.FindingsList = new ListView { Left = 20, Top = 36, Width = cw, Height = 318, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, View = View.Details, CheckBoxes = true, FullRowSelect = true, GridLines = true, HideSelection = false };
                HookListKeyDown(view.FindingsList);
                view.FindingsList.Columns.Add("Severity", 80); view.FindingsList.Columns.Add("Finding", 700);
                foreach (var it in selection.Current)
                {
                    // Tag keeps the Finding so event handlers can get from a row back to its data,
                    // and findings with no Fix delegate are marked "(manual)". SeverityLabels and
                    // SeverityColors must both hold an entry for every severity that occurs, or
                    // the indexer throws while the dialog is being built.
                    var item = new ListViewItem(new string[] { SeverityLabels[it.Severity], it.Title + (it.Fix == null ? "   (manual)" : "") }) { Tag = it, UseItemStyleForSubItems = true, ForeColor = SeverityColors[it.Severity] };
                    view.FindingsList.Items.Add(item);
                }
                view.StatusTimer = new System.Windows.Forms.Timer { Interval = 6000 };
                view.StatusTimer.Tick += view.OnTimerTick;
                f.FormClosed += view.OnClosed;
                view.FindingsList.ItemCheck += view.OnItemCheck;
                root.Controls.Add(view.FindingsList);

                // The top edge at 362 is the list's top (36) plus its height (318) plus an 8-pixel
                // gap, and the box fills the panel height below that, less 4 pixels.
                view.DetailBox = new RichTextBox { Left = 20, Top = 362, Width = cw, Height = listH - 362 - 4, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, ReadOnly = true, BackColor = Color.White, Font = new Font("Segoe UI", 9.75f), BorderStyle = BorderStyle.FixedSingle };
                root.Controls.Add(view.DetailBox);

                view.FindingsList.SelectedIndexChanged += view.OnSelectionChanged;
                // Preselects the first row so the detail box and button state have a finding to
                // work from. This is skipped when the list is empty.
                if (view.FindingsList.Items.Count > 0) view.FindingsList.Items[0].Selected = true;

                var bar = DialogFrame.CreateBar();
                var fixBtn = new Button { Text = "Fix selected", Left = 12, Top = 8, Width = 120, Height = 30, Enabled = fixableCount > 0 };
                var rescanBtn = new Button { Text = "Re-scan", Left = 140, Top = 8, Width = 90, Height = 30 };
                var copyBtn = new Button { Text = "Copy report", Left = 238, Top = 8, Width = 110, Height = 30 };
                // The administrator-text button appears only when at least one current finding has
                // note text, and it starts disabled. ApplyAction runs once below to set its
                // starting state and again on each selection change through InvokeApply.
                view.ActionButton = new Button { Text = "Copy text for your administrator", Width = 220, Height = 30, Visible = selection.Current.Any(HasNoteText), Enabled = false };
                view.ApplyAction = view.UpdateButtons;
                view.FindingsList.SelectedIndexChanged += view.InvokeApply;
                view.ActionButton.Click += view.CopySelected;
                view.ApplyAction();

                var askAiBtn = new Button { Text = "Ask AI...", Left = 602, Top = 8, Width = 90, Height = 30, Enabled = selection.Current.Count > 0 };
                askAiBtn.Click += selection.ShowDialog;
                var ignoreBtn = new Button { Text = "Ignore selected", Left = 356, Top = 8, Width = 120, Height = 30, Enabled = selection.Current.Count > 0 };
                var showIgnoredBtn = new Button { Text = "Show ignored (" + selection.Checked.Count + ")...", Left = 484, Top = 8, Width = 110, Height = 30, Enabled = selection.Checked.Count > 0 };

                ToolTips.SetToolTip(ignoreBtn, "Accept the ticked findings: they are not shown again (also not to the AI) until you restore them with 'Ignored...'.");

                var closeBtn = new Button { Text = "Close", Width = 100, Height = 30, DialogResult = DialogResult.OK };
                DialogFrame.StyleButton(fixBtn, Phase.Primary); DialogFrame.StyleButton(closeBtn, Phase.Standard);

                bar.AddLeft(copyBtn); bar.AddLeft(showIgnoredBtn); bar.AddLeft(askAiBtn);
                // A hidden button is never added to the bar, so it takes no space there.
                if (view.ActionButton.Visible) bar.AddLeft(view.ActionButton);
                bar.AddRight(rescanBtn); bar.AddRight(ignoreBtn); bar.AddRight(fixBtn); bar.AddRight(closeBtn);

                var head = DialogFrame.CreateHeader("shield", f.Text, "What could make this computer easier to attack - tick findings to fix or ignore them.");
                // The header's preferred height at the form's width sets its own height and the
                // vertical offset used to size the client area.
                int toolbarTop = head.GetPreferredHeight(W);
                head.Height = toolbarTop;
                root.Dock = DockStyle.Fill;
                // The client height is rebuilt as header plus list area plus button bar, so the
                // area measured from the starting form size stays the same.
                f.ClientSize = new Size(W, toolbarTop + listH + bar.Height);
                f.Controls.Add(root); f.Controls.Add(head); f.Controls.Add(bar);
                f.AcceptButton = closeBtn;
                DialogFrame.ApplyTheme(root); DialogFrame.ApplyTheme(bar);
                // The minimum width is the bar's minimum plus the window frame, but never more
                // than the current width. The minimum height keeps the frame, header, bar and
                // everything above the detail box, plus a DPI-scaled extra height for the box.
                f.MinimumSize = new Size(Math.Min(f.Width, f.Width - f.ClientSize.Width + bar.MinWidth), f.Height - f.ClientSize.Height + toolbarTop + bar.Height + 362 + Theme.ScaleToPixels(90f));
                DialogFrame.FitToScreen(f);

                ignoreBtn.Click += view.IgnoreSelected;
                showIgnoredBtn.Click += host.OnConfirm;
                view.ApplyPending = false;
                view.RefreshAction = view.ApplyIfReady;
                Action doRefresh = view.RefreshIfChanged;
                f.Activated += view.InvokeRefresh;
                copyBtn.Click += selection.RunDialog;
                view.Confirmed = false;
                rescanBtn.Click += view.OnIgnoreClosed;
                fixBtn.Click += view.FixSelected;

                // The refresh handler is attached only for as long as the dialog is modal. The
                // finally block detaches it even if ShowDialog throws, so a closed form no longer
                // receives ScanFindingsChanged.
                ScanFindingsChanged += doRefresh;
                try
                {
                    f.ShowDialog(this);
                }
                finally
                {
                    ScanFindingsChanged -= doRefresh;
                }

                if (view.Confirmed)
                {
                    // BeginInvoke queues the reload to run after this method returns. Clearing
                    // Result stops the dialog from reopening on top of the reload.
                    BeginInvoke(new Action(ReloadAllRows));
                    selection.Result = null;
                }
            }
            finally
            {
                // A form shown with ShowDialog is not disposed when it closes, so it is disposed
                // here.
                if (host.Dialog != null) host.Dialog.Dispose();
            }

            // Each reopen is a nested call, so the stack depth grows by one each time the dialog
            // is reopened.
            if (selection.Result != null) ComputeRulesHash(selection.Result);
        }

        /// <summary>
        /// Returns true only when the user is an administrator, there is at least one fix, and the
        /// user presses OK. For two fixes the prompt reads "Apply 2 fix(es) now?" followed by one
        /// "- label" line per fix.
        /// </summary>
        bool ConfirmFixes(IWin32Window owner, List<Finding> fixes)
        {
            if (!isAdministrator) { BlockIfViewerMode(); return false; }
            if (fixes.Count == 0) return false;
            return MessageDialogs.ShowWithDetails(owner, "Apply " + fixes.Count + " fix(es) now?\n\n- " + string.Join("\n- ", fixes.Select(GetRowLabel).ToArray()), "Confirm fixes", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, "Apply fixes") == DialogResult.OK;
        }

        /// <summary>
        /// Runs each fix in order and returns the errors, one "title: message" line per failed fix.
        /// A failure does not stop the remaining fixes.
        /// </summary>
        List<string> ApplyFixes(List<Finding> fixes, ProgressTracker task)
        {
            // The shared error list is cleared under the same lock used for adding and copying, so
            // no other thread sees a half-cleared list.
            lock (_fixErrors) _fixErrors.Clear();
            foreach (Finding f in fixes)
            {
                ProgressTracker.Advance(task, f.Title);
                try
                {
                    // A finding whose Fix delegate is null throws here, and that is recorded like
                    // any other failure.
                    f.Fix();
                }
                catch (Exception ex)
                {
                    lock (_fixErrors) _fixErrors.Add(f.Title + ": " + ex.Message);
                }
            }

            try
            {
                var lookup = new FindingLookup();
                // Only fixes accepted by the lookup's filter have their titles passed on, and the
                // call is skipped when none are accepted. Any exception here is swallowed so the
                // error list is still returned.
                List<string> r = fixes.Where(lookup.Lookup).Select(GetRowTitle).ToList();
                if (r.Count > 0) ApprovalStore.MaxLatencySeconds(r);
            }
            catch { }
            // The refresh runs on a background thread so this method returns without waiting for
            // it, and a background thread does not keep the process alive on exit.
            try { new Thread(new ThreadStart(RefreshRuleMap2)) { IsBackground = true }.Start(); }
            catch { }

            List<string> fresh;
            // Returns a copy made under the lock, so the caller's list does not change if
            // _fixErrors is cleared or added to later.
            lock (_fixErrors) fresh = new List<string>(_fixErrors);
            return fresh;
        }

        void ReportFixResult(IWin32Window owner, List<Finding> fixes, List<string> e)
        {
            // The applied count assumes one error per failed fix. With 5 fixes and 1 error the
            // label reads "applied 4 of 5 fix(es)".
            statusLabel.Text = "applied " + (fixes.Count - e.Count) + " of " + fixes.Count + " fix(es)";
            if (e.Count > 0) MessageDialogs.Show(owner, "Some fixes could not be applied:\n\n- " + string.Join("\n- ", e.ToArray()), "Fix selected", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            if (e.Count > 0) LogFixErrors(fixes, e);
        }

        /// <summary>
        /// Returns false when the user is not an administrator, the list is empty or the
        /// confirmation is cancelled. Otherwise it returns true after the fixes have run, even if
        /// some failed.
        /// </summary>
        bool FixSelected(IWin32Window owner, List<Finding> fixes)
        {
            var session = new FixSession();
            session.Findings = fixes;
            session.Owner = this;
            if (!ConfirmFixes(owner, session.Findings)) return false;
            session.Progress = new ProgressTracker(session.Findings.Count, "Fixing");
            session.Errors = null;
            // The progress dialog reads progress through session.GetProgress, so the tracker has
            // to be created before this call.
            session.Dialog = CreateProgressDialog(new Func<ProgressTracker>(session.GetProgress), "Fix selected", "Applies the selected fixes - Quametix checks again afterwards.");
            ChangeBusyCount(true);

            new Thread(new ThreadStart(session.RunFix)) { IsBackground = true, Name = "Quametix fixes" }.Start();

            // The dialog is shown only if the worker has not already finished. The loop below
            // keeps pumping messages every 20 ms until Finished, which covers a dialog that closed
            // before the work was done.
            if (!session.Progress.Finished) session.Dialog.ShowDialog(owner);
            while (!session.Progress.Finished) { Application.DoEvents(); Thread.Sleep(20); }

            session.Dialog.Dispose();

            ChangeBusyCount(false);
            // Errors is null when the worker recorded none, so an empty list is passed instead.
            ReportFixResult(owner, session.Findings, session.Errors ?? new List<string>());
            return true;
        }

        void RunOnUiThread(Action e)
        {
            // Invoke is used only when the handle exists and the caller is on another thread.
            // Before the handle is created the action runs directly on the calling thread.
            if (this.IsHandleCreated && this.InvokeRequired) this.Invoke(e); else e();
        }

        /// <summary>
        /// Findings that match the filter are handled one by one through AcceptRisk. All the others
        /// are ignored together after a single confirmation. The scan view is refreshed once if
        /// either step changed anything.
        /// </summary>
        bool IgnoreFindings(IWin32Window owner, List<Finding> fixable)
        {
            var filter = new FindingFilter();
            // An empty list returns before BlockIfViewerMode is called, because || stops
            // evaluating after the first true operand.
            if (fixable.Count == 0 || BlockIfViewerMode()) return false;
            bool changed = false;
            filter.Seen = fixable.Where(filter.Matches).ToList();
            foreach (Finding fix in filter.Seen) if (AcceptRisk(owner, fix)) changed = true;
            List<Finding> ignored = fixable.Where(filter.NotSeen).ToList();
            if (ignored.Count > 0)
            {
                if (MessageDialogs.ShowWithDetails(owner, "Ignore " + ignored.Count + " finding(s)? They will not be shown again until you restore them.\n\n- " + string.Join("\n- ", ignored.Select(GetRowNote).ToArray()), "Ignore findings", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, "Ignore") == DialogResult.OK)
                {
                    // The ignore entries are saved only after OK; pressing Cancel leaves only the
                    // AcceptRisk results as changes.
                    ScanIgnores.SaveIgnored(ignored.Select(GetRowDetail), true);
                    changed = true;
                }
            }

            if (changed) RefreshScanView();
            return changed;
        }

        /// <summary>
        /// Shows the ignored findings as ticks in a list and returns options.Confirmed, which only
        /// the confirm handler can set after this method resets it to false.
        /// </summary>
        bool ShowIgnoredFindings(IWin32Window owner, List<Finding> findings)
        {
            var options = new FixOptions();
            options.Findings = findings;
            options.Owner = this;
            options.Confirmed = false;
            var holder = new DialogHolder();
            holder.Dialog = new Form { Text = "Ignored findings", Width = 640, Height = 440, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false };
            try
            {
                var dialog = new CheckedFixDialog();
                dialog.Holder = holder;
                dialog.Options = options;
                var buttons = holder.Dialog;
                buttons.Font = DialogFrame.Body;
                buttons.BackColor = Color.White;
                buttons.ForeColor = DialogFrame.TextColor;

                dialog.CheckedList = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
                // Items are added one per finding in list order, showing the severity label, two
                // spaces and the title.
                foreach (Finding d in options.Findings) dialog.CheckedList.Items.Add(SeverityLabels[d.Severity] + "  " + d.Title);
                var bar = DialogFrame.CreateBar();
                var showAll = new Button { Text = "Show ticked again", Left = DefaultScanPorts, Top = 7, Width = 140, Height = 28 };
                var layout = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(Theme.ScaleToPixels(20f), Theme.ScaleToPixels(12f), Theme.ScaleToPixels(20f), Theme.ScaleToPixels(12f)) };
                layout.Controls.Add(dialog.CheckedList);
                bar.AddRight(showAll);
                buttons.Controls.Add(layout);
                buttons.Controls.Add(bar);
                var head2 = DialogFrame.CreateHeader("list", buttons.Text, "Findings you accepted - tick the ones the security check should show again.");
                head2.Height = head2.GetPreferredHeight(buttons.ClientSize.Width);
                buttons.Controls.Add(head2);
                DialogFrame.ApplyTheme(buttons);
                DialogFrame.FitToScreen(buttons);
                showAll.Click += dialog.OnConfirm;
                buttons.ShowDialog(owner);
            }
            finally
            {
                // Disposed here because closing a form shown with ShowDialog does not dispose it.
                if (holder.Dialog != null) holder.Dialog.Dispose();
            }

            if (options.Confirmed) RefreshScanView();
            return options.Confirmed;
        }

        void CopyReport(List<Finding> findings)
        {
            // Clipboard access can fail, for example when another process holds the clipboard. The
            // exception is swallowed, and the status text changes only on success.
            try
            {
                Clipboard.SetText(BuildReport(findings));
                statusLabel.Text = "scan report copied";
            }
            catch { }
        }

        void AskAi(List<Finding> findings)
        {
            OpenAskAi("Which of these findings should I fix first, why, and are any of them harmless in practice?", BuildReport(findings), null);
        }

        /// <summary>
        /// Each SelectionFont and SelectionColor is set before its AppendText so that the appended
        /// run takes those styles. The closing note is chosen in order: a non-null Reference gives
        /// the administrator note, otherwise a null Fix gives the manual note, otherwise fixNote is
        /// shown in parentheses.
        /// </summary>
        static void ShowFindingDetails(RichTextBox box, Finding finding, Font titleFont, Font bodyFont, Font labelFont, string fixNote)
        {
            box.Clear();
            box.SelectionFont = titleFont;
            box.SelectionColor = SeverityColors[finding.Severity];
            box.AppendText("[" + SeverityLabels[finding.Severity] + "]  " + finding.Title + "\n\n");
            box.SelectionFont = bodyFont;
            box.SelectionColor = Color.FromArgb(38, 49, 65);
            box.AppendText(finding.Detail + "\n\n");
            box.SelectionFont = labelFont;
            box.SelectionColor = Color.FromArgb(0, 110, 0);
            box.AppendText("Fix: ");
            box.SelectionFont = bodyFont;
            box.SelectionColor = Color.FromArgb(38, 49, 65);
            box.AppendText(finding.Source + (finding.Reference != null
                ? "\n\n(No one-click fix - Quametix does not change this policy. 'Copy text for your administrator' copies the exact request.)"
                : finding.Fix == null ? "\n\n(No one-click fix - apply this one manually.)" : "\n\n(" + fixNote + ")"));
            // Moves the caret to the start with nothing selected, so the view is not left at the
            // end of the text.
            box.Select(0, 0);
        }

        /// <summary>
        /// Builds a text report of the errors, every fix in the batch, the LAN remote addresses and
        /// the current state of the firewall rules named in the errors, and files it as a problem
        /// report. Any exception is swallowed so logging cannot break the fix flow.
        /// </summary>
        void LogFixErrors(List<Finding> fixes, List<string> errors)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("Security scan > Fix selected: " + errors.Count + " error(s) while applying " + fixes.Count + " fix(es).");
                sb.AppendLine();
                sb.AppendLine("Errors (exactly as reported):");
                foreach (string e in errors) sb.AppendLine("- " + e);
                sb.AppendLine();
                sb.AppendLine("Fixes that were applied:");
                foreach (Finding f in fixes)
                {
                    sb.AppendLine("- [" + SeverityLabels[f.Severity] + "] " + f.Title);
                    if (!string.IsNullOrEmpty(f.Detail)) sb.AppendLine("    " + f.Detail.Replace("\n", "\n    "));
                    if (!string.IsNullOrEmpty(f.Source)) sb.AppendLine("    Fix: " + f.Source);
                }
                sb.AppendLine();
                sb.AppendLine("Remote addresses a LAN-only fix sets (NetProfile.LanRuleRemoteIps): " + NetworkInfo.LanRuleRemoteIps);

                // Rule names come from quoted values and key prefixes in the error texts. They are
                // kept only if HasResolvedPath accepts them, de-duplicated without regard to case,
                // and capped at DefaultScanPorts entries.
                List<string> ruleNames = errors.SelectMany(e => ExtractQuotedValues(e))
                    .Concat(errors.Select(e => ExtractKeyPrefix(e)))
                    .Where(x => HasResolvedPath(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(DefaultScanPorts)
                    .ToList();
                foreach (string rule in ruleNames)
                {
                    sb.AppendLine();
                    sb.AppendLine("Firewall rule \"" + rule + "\" now:");
                    sb.Append(ProblemReporter.DescribeFirewallRule(rule));
                }

                string title = errors.Count == 1 ? "A security-scan fix could not be applied" : errors.Count + " security-scan fixes could not be applied";
                // The last argument joins the errors after MaskNumbers and sorts them, so the same
                // set of errors reported in a different order produces the same string.
                ProblemReporter.ReportProblem("Security scan > Fix selected", title, sb.ToString(), null,
                    "scan-fix|" + string.Join("|", errors.Select(e => MaskNumbers(e)).OrderBy(e => PassThroughText(e)).ToArray()));
            }
            catch { }
        }

        /// <summary>
        /// Builds a plain-text report with a header holding the machine name and local time,
        /// followed by one block per finding separated by blank lines. Reference text is indented
        /// four spaces on every line.
        /// </summary>
        string BuildReport(List<Finding> findings)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Quametix security scan - " + Environment.MachineName + " - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine();
            foreach (Finding f in findings)
            {
                sb.AppendLine("[" + SeverityLabels[f.Severity] + "] " + f.Title);
                sb.AppendLine(f.Detail);
                sb.AppendLine("Fix: " + f.Source);
                if (f.Reference != null)
                {
                    sb.AppendLine("Text for the administrator (button 'Copy text for your administrator'):");
                    sb.AppendLine("    " + f.Reference.Replace("\n", "\n    "));
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Colours and bolds every non-overlapping ordinal match of text. The search resumes after
        /// each match, so "aa" in "aaaa" matches at 0 and 2.
        /// </summary>
        static void HighlightText(RichTextBox box, string text, Color color)
        {
            // Without this guard an empty search string would match at the same position forever,
            // because the position would advance by zero.
            if (string.IsNullOrEmpty(text)) return;
            int pos = 0;
            string content = box.Text;
            while ((pos = content.IndexOf(text, pos, StringComparison.Ordinal)) >= 0)
            {
                box.Select(pos, text.Length);
                box.SelectionColor = color;
                box.SelectionFont = new Font(box.Font, FontStyle.Bold);
                pos += text.Length;
            }
            box.Select(0, 0);
        }
    }
}
