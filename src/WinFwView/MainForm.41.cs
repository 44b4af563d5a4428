/*
 * Builds the windows for reviewing programs that automatic protection stopped for unusual internet
 * traffic. One dialog shows every recorded event from the last 30 days next to the programs still
 * quarantined. The other shows one card per currently blocked program and asks the user to decide.
 * Both read entries through QuarantineList.LoadEntries and write the user's choice through
 * QuarantineList.SetEntryState. The full dialog reloads both lists through a shared refresh
 * closure after each action, while the card dialog disposes and rebuilds all cards after each
 * decision. Releasing, or saving any decision other than "kept", also removes the firewall rule
 * named after the program path when running as administrator, then queues a traffic check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : System.Windows.Forms.Form
    {

        /// <summary>
        /// Modal dialog with events on top and quarantined programs below. programName and
        /// programPath, when given, preselect the first matching quarantined row on the first
        /// refresh only: the path must equal the entry's Label, and the name must equal its
        /// file-name part, both ignoring case.
        /// </summary>
        private void ShowQuarantineDialog(string programName = null, string programPath = null)
        {
            // The using block disposes the form and all controls added to it once ShowDialog
            // returns.
            using (var form = new System.Windows.Forms.Form
            {
                Text = "Unusual traffic & quarantine",
                ClientSize = new System.Drawing.Size(960, 680),
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                MinimizeBox = false,
                ShowInTaskbar = false
            })
            {
                form.Font = DialogFrame.Body;
                form.BackColor = System.Drawing.Color.White;
                form.ForeColor = DialogFrame.TextColor;

                // The text is filled in by refresh; with UseMnemonic off, an ampersand in the text
                // is shown as is.
                var summary = new System.Windows.Forms.Label
                {
                    Dock = System.Windows.Forms.DockStyle.Top,
                    Height = 46,
                    Padding = new System.Windows.Forms.Padding(DefaultScanPorts, 8, DefaultScanPorts, 0),
                    UseMnemonic = false
                };

                // Lists every entry created in the last 30 days, whatever its state; each row's
                // Tag holds its ProgramState, which currentUnusual and the context menu read back.
                var unusualList = new System.Windows.Forms.ListView
                {
                    View = System.Windows.Forms.View.Details,
                    FullRowSelect = true,
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    HideSelection = false,
                    ShowItemToolTips = true
                };
                unusualList.Columns.Add("Time", 120);
                unusualList.Columns.Add("What", 160);
                unusualList.Columns.Add("Program", 200);
                unusualList.Columns.Add("Why", 330);
                unusualList.Columns.Add("Action", 140);

                var blockedHeader = new System.Windows.Forms.Label
                {
                    Dock = System.Windows.Forms.DockStyle.Top,
                    Height = 22,
                    Padding = new System.Windows.Forms.Padding(DefaultScanPorts, 4, 0, 0),
                    Text = "Quarantined programs (no internet, LAN allowed)",
                    Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold)
                };
                // MultiSelect is off, so current() reading SelectedItems[0] always sees the one
                // selected row.
                var blockedList = new System.Windows.Forms.ListView
                {
                    View = System.Windows.Forms.View.Details,
                    FullRowSelect = true,
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    HideSelection = false,
                    MultiSelect = false,
                    ShowItemToolTips = true
                };
                blockedList.Columns.Add("Since", 120);
                blockedList.Columns.Add("State", 110);
                blockedList.Columns.Add("Program", 330);
                blockedList.Columns.Add("Reason", 380);

                // Horizontal orientation stacks the two panels: events in Panel1 on top,
                // quarantined programs in Panel2 below.
                var mid = new System.Windows.Forms.SplitContainer
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Orientation = System.Windows.Forms.Orientation.Horizontal
                };
                mid.Panel1.Controls.Add(unusualList);
                mid.Panel2.Controls.Add(blockedList);
                // The header is added after the Fill list; WinForms docks later-added controls
                // first, so the header takes the top strip and the list fills what remains.
                mid.Panel2.Controls.Add(blockedHeader);

                var buttons = DialogFrame.CreateBar();
                var releaseBtn = new System.Windows.Forms.Button { Text = "Release", Width = 100, Height = 28, Enabled = false };
                var keepBtn = new System.Windows.Forms.Button { Text = "Keep blocked", Width = 110, Height = 28, Enabled = false };
                var protectBtn = new System.Windows.Forms.Button { Text = "Automatic protection...", Width = 160, Height = 28 };
                var lockdownBtn = new System.Windows.Forms.Button { Text = "Outbound lockdown...", Width = 150, Height = 28 };
                var analyzeBtn = new System.Windows.Forms.Button { Text = "Ask AI", Width = 90, Height = 28 };
                var trustedBtn = new System.Windows.Forms.Button { Text = "Trusted programs...", Width = 140, Height = 28 };
                var closeBtn = new System.Windows.Forms.Button
                {
                    Text = "Close",
                    Width = 90,
                    Height = 28,
                    DialogResult = System.Windows.Forms.DialogResult.Cancel
                };
                // Tool buttons go to the left side of the bar, and the decision buttons plus Close
                // go to the right.
                foreach (var button in new[] { protectBtn, lockdownBtn, trustedBtn, analyzeBtn })
                {
                    buttons.AddLeft(button);
                }
                foreach (var button in new[] { releaseBtn, keepBtn, closeBtn })
                {
                    buttons.AddRight(button);
                }
                ToolTips.SetToolTip(protectBtn, "Switch the protection on / off, thresholds, restart learning");
                ToolTips.SetToolTip(lockdownBtn, "Only essential programs reach the internet - start, stop or extend");
                ToolTips.SetToolTip(trustedBtn, "Programs you marked as yours - never stopped for their traffic");
                ToolTips.SetToolTip(analyzeBtn, "Ask AI: false alarm or malware?");
                ToolTips.SetToolTip(releaseBtn, "Give the program its internet back - not quarantined again for this");
                ToolTips.SetToolTip(keepBtn, "Leave it blocked (LAN still works)");

                // The summary's padding and height are set again here, with the height scaled for
                // the display's DPI.
                summary.Padding = new System.Windows.Forms.Padding(20, DefaultScanPorts, 20, 0);
                summary.Height = Theme.ScaleToPixels(58f);
                // The add order matters for docking: header and summary, added later, dock to the
                // top first (header above summary), and mid fills the space left over.
                form.Controls.Add(mid);
                form.Controls.Add(buttons);
                form.Controls.Add(summary);
                // With CancelButton set, Escape closes the dialog just like the Close button.
                form.CancelButton = closeBtn;
                var header = DialogFrame.CreateHeader("pulse", form.Text,
                    "What automatic protection noticed in the last 30 days, and the programs it quarantined.");
                // The header height comes from the client width so that its wrapped description
                // fits.
                header.Height = header.GetPreferredHeight(form.ClientSize.Width);
                form.Controls.Add(header);
                DialogFrame.ApplyTheme(form);
                // The quarantined-list header gets the same 20-pixel left inset as the summary.
                blockedHeader.Padding = new System.Windows.Forms.Padding(20, 4, 0, 0);
                DialogFrame.FitToScreen(form);

                // Declared before it is assigned so the click handlers below capture the variable
                // and call whatever refresh holds at click time.
                System.Action refresh = null;
                // current() reads the quarantined list and currentUnusual() reads the event list;
                // both return null when nothing is selected or the Tag is not a ProgramState.
                System.Func<ProgramState> current = () =>
                    blockedList.SelectedItems.Count == 0 ? null : blockedList.SelectedItems[0].Tag as ProgramState;
                System.Func<ProgramState> currentUnusual = () =>
                    unusualList.SelectedItems.Count == 0 ? null : unusualList.SelectedItems[0].Tag as ProgramState;
                // Release is enabled for "active" and "kept" entries, and Keep blocked only for
                // "active" ones. For example, a row in state "kept" enables Release but not Keep
                // blocked; no selection disables both.
                System.Action updateButtons = () =>
                {
                    var selection = current();
                    bool active = selection != null && selection.State == "active";
                    bool kept = selection != null && selection.State == "kept";
                    releaseBtn.Enabled = active || kept;
                    keepBtn.Enabled = active;
                };
                // Reloads everything from QuarantineList on each call, so changes made through the
                // other dialogs opened from here show up too.
                refresh = () =>
                {
                    var entries = QuarantineList.LoadEntries();
                    // The cutoff is 30 days before now in UTC, compared with CreatedUtc, and the
                    // history is ordered newest first.
                    var since = DateTime.UtcNow.AddDays(-30);
                    var history = entries.Where(e => e.CreatedUtc >= since).OrderByDescending(e => e.CreatedUtc).ToList();
                    // The quarantined list ignores the 30-day cutoff: every "active" or "kept"
                    // entry appears, however old.
                    var quarantined = entries.Where(e => e.State == "active" || e.State == "kept").OrderByDescending(e => e.CreatedUtc).ToList();
                    int stillBlocked = quarantined.Count(e => e.State == "active");
                    // For example, 12 recent entries with 3 quarantined, 2 of them active, read
                    // "12 unusual events in the last 30 days, 3 programs quarantined (2 still
                    // blocked)."
                    summary.Text = history.Count + " unusual events in the last 30 days, " + quarantined.Count
                        + " programs quarantined (" + stillBlocked + " still blocked).";

                    // BeginUpdate and EndUpdate stop repainting while the list is cleared and
                    // refilled. Clearing drops the selection, so after any action no row stays
                    // selected unless the preselection below matches.
                    unusualList.BeginUpdate();
                    unusualList.Items.Clear();
                    foreach (var entry in history)
                    {
                        // Columns: local time, the raw Detail code, the file name only, the
                        // plain-language reason, and the raw state string.
                        var row = new System.Windows.Forms.ListViewItem(new[]
                        {
                            DateTimeConvert.ToLocal(entry.CreatedUtc).ToString("yyyy-MM-dd HH:mm:ss"),
                            entry.Detail,
                            TrafficMonitor.FileNameOnly(entry.Label),
                            DescribeReason(entry.Detail),
                            entry.State
                        });
                        row.Tag = entry;
                        unusualList.Items.Add(row);
                    }
                    unusualList.EndUpdate();

                    blockedList.BeginUpdate();
                    blockedList.Items.Clear();
                    foreach (var entry in quarantined)
                    {
                        var item = new System.Windows.Forms.ListViewItem(new[]
                        {
                            DateTimeConvert.ToLocal(entry.CreatedUtc).ToString("yyyy-MM-dd HH:mm:ss"),
                            entry.State == "active" ? "blocked" : "kept blocked",
                            entry.Label,
                            DescribeReason(entry.Detail)
                        });
                        item.Tag = entry;
                        blockedList.Items.Add(item);
                    }
                    blockedList.EndUpdate();

                    // The preselection runs once: the lambda captures both parameters, so setting
                    // them to null stops later refreshes from jumping back to that row.
                    if (programName != null || programPath != null)
                    {
                        foreach (System.Windows.Forms.ListViewItem item in blockedList.Items)
                        {
                            var entry = (ProgramState)item.Tag;
                            // The first row matching either the full path or the file name is
                            // selected and scrolled into view, and the loop stops there.
                            if ((programPath != null && string.Equals(entry.Label, programPath, StringComparison.OrdinalIgnoreCase))
                                || (programName != null && string.Equals(TrafficMonitor.FileNameOnly(entry.Label), programName, StringComparison.OrdinalIgnoreCase)))
                            {
                                item.Selected = true;
                                item.EnsureVisible();
                                break;
                            }
                        }
                        programName = null;
                        programPath = null;
                    }
                    // Runs last so the buttons reflect the selection as it stands after the
                    // rebuild, including a preselected row.
                    updateButtons();
                };

                // Only the quarantined list's selection drives Release and Keep blocked; selecting
                // an event row does not change them.
                blockedList.SelectedIndexChanged += delegate(object _, EventArgs __) { updateButtons(); };
                // Release and Keep blocked act on the quarantined list's selection, and refresh
                // runs whether or not the action succeeded.
                releaseBtn.Click += delegate(object _, EventArgs __)
                {
                    ReleaseProgram(current(), form);
                    refresh();
                };
                keepBtn.Click += delegate(object _, EventArgs __)
                {
                    KeepBlocked(current(), form);
                    refresh();
                };
                protectBtn.Click += OnLogButtonClick;
                lockdownBtn.Click += delegate(object _, EventArgs __) { ShowLockdownDialog(); refresh(); };
                // Ask AI passes the quarantined list's selection, not the event list's, and passes
                // null when nothing is selected there.
                EventHandler assist4 = delegate(object _, EventArgs __) { InspectUnusualProgram(current()); };
                analyzeBtn.Click += assist4;

                // Context menu for the event list; the Opening handler below decides which items
                // are visible.
                var menu = new System.Windows.Forms.ContextMenuStrip();
                var trustItem = (System.Windows.Forms.ToolStripMenuItem)menu.Items.Add("Trust this program...", null,
                    delegate
                    {
                        // Each handler reads the selection at click time; when nothing is selected
                        // it only refreshes.
                        var entry = currentUnusual();
                        if (entry != null) TrustFile(entry.Label, form);
                        refresh();
                    });
                var scriptTrust = (System.Windows.Forms.ToolStripMenuItem)menu.Items.Add("Trust this script...", null,
                    delegate
                    {
                        var entry = currentUnusual();
                        // The boolean follows the menu text: false for this item and true for the
                        // "all versions" item.
                        if (entry != null) TrustScript(entry.Label, entry.Script, form, false, entry.Name);
                        refresh();
                    });
                var scriptAll = (System.Windows.Forms.ToolStripMenuItem)menu.Items.Add("Trust this script (all versions)...", null,
                    delegate
                    {
                        var entry = currentUnusual();
                        if (entry != null) TrustScript(entry.Label, entry.Script, form, true, entry.Name);
                        refresh();
                    });
                menu.Items.Add("Decide in Allowed programs...", null, delegate
                {
                    var entry = currentUnusual();
                    // Opens the allowed-programs view focused on the selected program's Label, or
                    // with null when no event row is selected.
                    ShowAllowList(entry == null ? null : entry.Label);
                    refresh();
                });
                // "Trust this program" needs any selection, "Trust this script" needs an entry
                // with a script, and "all versions" also needs a script not starting with
                // "inline:" or "interactive:" and a 64-character hash. For example, an entry whose
                // Script starts with "inline:" shows only the first two items.
                menu.Opening += delegate(object _, CancelEventArgs __)
                {
                    var selected = currentUnusual();
                    bool script = selected != null && selected.HasScript;
                    bool signed = script && !selected.Script.StartsWith("inline:") && !selected.Script.StartsWith("interactive:")
                        && selected.Hash.Length == 64;
                    trustItem.Visible = selected != null;
                    scriptTrust.Visible = script;
                    scriptAll.Visible = signed;
                };
                unusualList.ContextMenuStrip = menu;
                // The quarantined list's menu offers only script trust, and only for "active"
                // entries that have a script.
                var blockedMenu = new System.Windows.Forms.ContextMenuStrip();
                var scriptItem = (System.Windows.Forms.ToolStripMenuItem)blockedMenu.Items.Add("Trust this script...", null,
                    delegate
                    {
                        var entry = current();
                        if (entry != null) TrustScript(entry.Label, entry.Script, form, false, entry.Name);
                        refresh();
                    });
                var scriptAllItem = (System.Windows.Forms.ToolStripMenuItem)blockedMenu.Items.Add("Trust this script (all versions)...", null,
                    delegate
                    {
                        var entry = current();
                        if (entry != null) TrustScript(entry.Label, entry.Script, form, true, entry.Name);
                        refresh();
                    });
                blockedMenu.Opening += delegate(object _, CancelEventArgs __)
                {
                    var selected = current();
                    bool script = selected != null && selected.State == "active" && selected.HasScript;
                    scriptItem.Visible = script;
                    scriptAllItem.Visible = script && !selected.Script.StartsWith("inline:")
                        && !selected.Script.StartsWith("interactive:") && selected.Hash.Length == 64;
                    // Opening is cancelled when neither item applies, so right-clicking a program
                    // without a script, a kept entry, or empty space shows no menu at all.
                    __.Cancel = !script;
                };
                blockedList.ContextMenuStrip = blockedMenu;
                trustedBtn.Click += delegate(object _, EventArgs __) { ShowTrustedPrograms(form); refresh(); };
                form.Shown += delegate(object _, EventArgs __)
                {
                    // Runs in Shown because the container's final height is known only then;
                    // focusing the list makes the preselected row the keyboard target.
                    mid.SplitterDistance = mid.Height / 2;
                    blockedList.Focus();
                };
                // The lists are filled before ShowDialog so the window opens populated; ShowDialog
                // blocks until the dialog closes.
                refresh();
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Returns false for a null entry, in viewer mode, when the user cancels, or when the state
        /// cannot be saved; returns true once the entry is marked "released".
        /// </summary>
        private bool ReleaseProgram(ProgramState entry, System.Windows.Forms.Form owner)
        {
            if (entry == null || this.BlockIfViewerMode()) return false;
            // A null owner falls back to the main form for the confirmation dialog.
            System.Windows.Forms.Form dialogOwner = owner ?? this;
            string question = "Let " + TrafficMonitor.FileNameOnly(entry.Label) + " reach the internet again?\n\n"
                + entry.Label + "\n\nQuarantined because: " + entry.Source
                + "\n\nIts normal outbound decision applies again, and Quametix does not quarantine it again for the same reason while the file stays the same.";
            // Anything other than OK leaves the entry unchanged.
            if (MessageDialogs.ShowWithDetails(dialogOwner, question, "Release", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, "Release") != DialogResult.OK)
            {
                return false;
            }
            string note;
            // The state is saved before the firewall rule is touched, so a failed save shows the
            // note and leaves the block in place.
            if (!QuarantineList.SetEntryState(entry.Name, "released", System.Environment.UserName, out note))
            {
                MessageDialogs.Show(owner ?? this, "Not released: " + note, "Release", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            try
            {
                // The rule name is derived from the program path. Removal is only tried with
                // administrator rights, and any exception is swallowed, so in both cases the
                // release still counts as saved and the method returns true.
                if (isAdministrator) FirewallHelper.RemoveRulesNamed(QuarantineList.BuildRuleName(entry.Label));
            }
            catch
            {
            }
            // Queues a traffic check so the monitor looks at current traffic again after the
            // change.
            TrafficMonitor.QueueTrafficCheck();
            statusLabel.Text = "released: " + TrafficMonitor.FileNameOnly(entry.Label);
            return true;
        }

        /// <summary>
        /// Only records the "kept" state, with no confirmation and no firewall change, since the
        /// block stays as it is; returns false on a null entry, viewer mode or a failed save.
        /// </summary>
        private bool KeepBlocked(ProgramState entry, System.Windows.Forms.Form owner)
        {
            if (entry == null || this.BlockIfViewerMode()) return false;
            string note;
            if (!QuarantineList.SetEntryState(entry.Name, "kept", System.Environment.UserName, out note))
            {
                MessageDialogs.Show(owner ?? this, "Not saved: " + note, "Keep blocked", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            statusLabel.Text = "kept blocked: " + TrafficMonitor.FileNameOnly(entry.Label);
            return true;
        }

        /// <summary>
        /// id is compared with each entry's Name. No match opens the full dialog without
        /// preselection, an "active" entry opens the card dialog, and any other state hands the
        /// entry on to ShowQuarantineDialog.
        /// </summary>
        private void ShowDecisionForProgram(string id)
        {
            var entry = QuarantineList.LoadEntries().FirstOrDefault(e => e.Name == id);
            if (entry == null)
            {
                ShowQuarantineDialog(null, null);
            }
            else if (entry.State == "active") ShowStoppedPrograms();
            else ShowQuarantineDialog(entry);
        }

        /// <summary>
        /// Turns a Detail code into a sentence fragment that starts in lower case and ends with a
        /// period. Lists show it as is, and cards capitalise it. Unknown codes, including null (a
        /// null string switch goes to default), get the generic text.
        /// </summary>
        private static string DescribeReason(string reason)
        {
            switch (reason)
            {
                case "port25":
                    return "it sent e-mail directly to a mail server (port 25) - typical for spam malware.";
                case "fanout":
                    return "it contacted very many different internet addresses within a few minutes - typical for malware spreading or scanning.";
                case "scan":
                    return "it probed many addresses or ports on the internet - typical for an attack tool.";
                case "beacon":
                    return "it contacted the same address again and again at a fixed interval - typical for remote-control malware.";
                case "location":
                    return "an unsigned program in a folder any user can write to connected to the internet.";
                case "sudden":
                    return "it suddenly made far more connections than it ever does.";
                case "reappear":
                    return "a program Quametix had stopped started again - under another name or as another file.";
                default:
                    return "its internet traffic was unusual.";
            }
        }

        /// <summary>
        /// Card dialog for entries in state "active" only. Each card's decision goes through
        /// SaveDecision, after which all cards are rebuilt so decided programs drop out.
        /// </summary>
        private void ShowStoppedPrograms()
        {
            using (var form = new System.Windows.Forms.Form
            {
                Text = "Programs Quametix stopped",
                ClientSize = new System.Drawing.Size(Theme.ScaleToPixels(860f), Theme.ScaleToPixels(600f)),
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                MinimizeBox = false,
                ShowInTaskbar = false
            })
            {
                form.Font = DialogFrame.Body;
                form.BackColor = System.Drawing.Color.White;
                form.ForeColor = DialogFrame.TextColor;

                // TopDown flow without wrapping stacks the cards in one column, and AutoScroll
                // adds a scrollbar when they grow taller than the window.
                var cards = new System.Windows.Forms.FlowLayoutPanel
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    AutoScroll = true,
                    FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
                    WrapContents = false,
                    Padding = new System.Windows.Forms.Padding(Theme.ScaleToPixels(20f), Theme.ScaleToPixels(16f), Theme.ScaleToPixels(20f), Theme.ScaleToPixels(8f)),
                    BackColor = Theme.SuccessColor
                };
                var buttons = DialogFrame.CreateBar();
                var fullView = new System.Windows.Forms.LinkLabel
                {
                    Text = "Full view (history, thresholds, trusted programs)",
                    AutoSize = true,
                    Padding = new System.Windows.Forms.Padding(0, Theme.ScaleToPixels(6f), 0, 0)
                };
                var closeBtn = new System.Windows.Forms.Button
                {
                    Text = "Close",
                    Width = 90,
                    Height = 28,
                    DialogResult = System.Windows.Forms.DialogResult.Cancel
                };
                buttons.AddLeft(fullView);
                buttons.AddRight(closeBtn);
                form.Controls.Add(cards);
                form.Controls.Add(buttons);
                form.CancelButton = closeBtn;
                var header = DialogFrame.CreateHeader("pulse", form.Text,
                    "They cannot reach the internet until you decide. Your local network still works for them.");
                header.Height = header.GetPreferredHeight(form.ClientSize.Width);
                form.Controls.Add(header);
                DialogFrame.ApplyTheme(form);
                DialogFrame.FitToScreen(form);
                // Closes this dialog and posts the full dialog with BeginInvoke, so it opens from
                // the message queue after this click handler has returned rather than nested
                // inside it.
                fullView.LinkClicked += delegate
                {
                    form.Close();
                    BeginInvoke(new System.Action(() => ShowQuarantineDialog(null, null)));
                };

                System.Action rebuild = null;
                // decide saves the choice, then posts rebuild through form.BeginInvoke so that the
                // card whose button was clicked is disposed after its click handler finishes, not
                // during it.
                System.Action<ProgramState, string> decide = (entry, decision) =>
                {
                    SaveDecision(entry, decision, form);
                    form.BeginInvoke(rebuild);
                };
                // Holds the cards' client width at the last rebuild; the resize handlers rebuild
                // only when the width has actually changed.
                int builtWidth = -1;
                rebuild = () =>
                {
                    builtWidth = cards.ClientSize.Width;
                    // Card width is the client width minus horizontal padding minus the vertical
                    // scrollbar width, reserved even without a scrollbar. For example, 860 minus
                    // 40 of padding minus a 17-pixel scrollbar gives 803 at 100% scaling.
                    int width = cards.ClientSize.Width - cards.Padding.Horizontal - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth;
                    cards.SuspendLayout();
                    // ToList copies the controls first, because disposing a control removes it
                    // from the collection being iterated.
                    foreach (var old in cards.Controls.Cast<System.Windows.Forms.Control>().ToList())
                    {
                        old.Dispose();
                    }
                    // Entries are reloaded on every rebuild, so an entry whose state just left
                    // "active" no longer gets a card.
                    foreach (var entry in QuarantineList.LoadEntries().Where(e => e.State == "active").OrderByDescending(e => e.CreatedUtc))
                    {
                        cards.Controls.Add(BuildProgramCard(entry, width, form, decide));
                    }
                    cards.ResumeLayout();
                };
                // The first build waits for Shown, when the form's final size is known.
                form.Shown += delegate(object _, EventArgs __) { rebuild(); };
                // ResizeEnd covers drag-resizing once it is finished; the SizeChanged handler
                // covers states other than Normal, such as maximizing, which raise no ResizeEnd.
                form.ResizeEnd += delegate(object _, EventArgs __)
                {
                    if (cards.ClientSize.Width != builtWidth) rebuild();
                };
                form.SizeChanged += delegate(object _, EventArgs __)
                {
                    if (form.WindowState != System.Windows.Forms.FormWindowState.Normal && cards.ClientSize.Width != builtWidth) rebuild();
                };
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Places controls absolutely, top to bottom, with a running top cursor, and sets the panel
        /// height from the cursor at the end. decide receives the row and a decision string when
        /// one of the buttons is clicked.
        /// </summary>
        private System.Windows.Forms.Control BuildProgramCard(ProgramState row, int width, System.Windows.Forms.Form form,
            System.Action<ProgramState, string> decide)
        {
            var card = new System.Windows.Forms.Panel { Width = width, BackColor = System.Drawing.Color.White, Margin = new System.Windows.Forms.Padding(0, 0, 0, Theme.ScaleToPixels(14f)) };
            // Draws a one-pixel light border around the card on every paint.
            card.Paint += delegate(object sender, System.Windows.Forms.PaintEventArgs paint)
            {
                System.Windows.Forms.ControlPaint.DrawBorder(paint.Graphics, ((System.Windows.Forms.Control)sender).ClientRectangle,
                    System.Drawing.Color.Gainsboro, System.Windows.Forms.ButtonBorderStyle.Solid);
            };
            float inset = Theme.ScaleToPixels(24f);
            float top = Theme.ScaleToPixels(16f);
            // Content width is the card width minus the 24-pixel left inset and a 20-pixel right
            // margin, both scaled.
            int contentWidth = width - (int)inset - Theme.ScaleToPixels(20f);
            // Adds an auto-sized label at the current cursor and moves the cursor down by the
            // label's preferred height plus 4 pixels.
            System.Func<string, System.Drawing.Font, System.Drawing.Color, System.Windows.Forms.Label> label =
                delegate(string text, System.Drawing.Font font, System.Drawing.Color color)
                {
                    var lbl = new System.Windows.Forms.Label
                    {
                        Text = text,
                        Left = (int)inset,
                        Top = (int)top,
                        AutoSize = true,
                        Font = font,
                        ForeColor = color,
                        BackColor = System.Drawing.Color.Transparent,
                        UseMnemonic = false
                    };
                    card.Controls.Add(lbl);
                    top += lbl.PreferredHeight + Theme.ScaleToPixels(4f);
                    return lbl;
                };

            string name = TrafficMonitor.FileNameOnly(row.Label);
            bool script = row.HasScript;
            // "signed" here only means a script whose Script does not start with "inline:" or
            // "interactive:"; the every-version checkbox also needs a 64-character hash.
            bool signed = script && !row.Script.StartsWith("inline:") && !row.Script.StartsWith("interactive:");
            var when = DateTimeConvert.ToLocal(row.CreatedUtc);
            label(script ? name + " running " + GetDisplayName(row) : name, Theme.GetCachedFont(12f, System.Drawing.FontStyle.Bold), DialogFrame.TextColor);
            top += Theme.ScaleToPixels(2f);
            // For scripts, Version is split at the first " (": the part after it, with the
            // trailing ")" trimmed, is shown as the folder. For example, "backup.ps1 (C:\Tools)"
            // gives "C:\Tools". Programs, or a separator missing or at index 0, show the Label
            // instead.
            int separator = row.Version.IndexOf(" (", System.StringComparison.Ordinal);
            var folder = !script || separator <= 0 ? row.Label : row.Version.Substring(separator + 2).TrimEnd(')');
            // The date reads "today" when the local date is today and yyyy-MM-dd otherwise,
            // followed by the time and the folder.
            label("Stopped " + (when.Date == System.DateTime.Today ? "today " : when.ToString("yyyy-MM-dd ")) + when.ToString("HH:mm") + "  ·  " + folder,
                Theme.GetCachedFont(8.5f, System.Drawing.FontStyle.Regular), DialogFrame.MutedTextColor);
            top += Theme.ScaleToPixels(12f);
            var meaning = DescribeReason(row.Detail);
            // DescribeReason always returns non-empty text, so meaning[0] exists and is
            // upper-cased for a sentence start.
            meaning = char.ToUpperInvariant(meaning[0]) + meaning.Substring(1);
            label(meaning, Theme.GetCachedFont(10f, System.Drawing.FontStyle.Regular), DialogFrame.TextColor);
            top += Theme.ScaleToPixels(4f);
            // Hidden at first. Its height is measured once with the same word-wrap flags, so
            // toggling can shift the controls below it by a fixed amount. The command line is
            // shown only for scripts with notes and is cut to 400 characters plus "...".
            var details = new System.Windows.Forms.Label
            {
                Left = (int)inset,
                Width = contentWidth,
                AutoSize = false,
                Font = Theme.GetCachedFont(8.5f, System.Drawing.FontStyle.Regular),
                ForeColor = DialogFrame.MutedTextColor,
                BackColor = System.Drawing.Color.Transparent,
                UseMnemonic = false,
                Text = (script && row.Notes.Length > 0 ? "Command line: " + (row.Notes.Length > 400 ? row.Notes.Substring(0, 400) + "..." : row.Notes) + System.Environment.NewLine : "") + "Program: " + row.Label + System.Environment.NewLine + "Recorded: " + row.Source,
                Visible = false
            };
            details.Height = System.Windows.Forms.TextRenderer.MeasureText(details.Text, details.Font, new System.Drawing.Size(contentWidth, int.MaxValue), System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.TextBoxControl | System.Windows.Forms.TextFormatFlags.WordBreak).Height;
            var show = new System.Windows.Forms.LinkLabel
            {
                Left = (int)inset,
                Top = (int)top,
                AutoSize = true,
                Text = "Show details",
                Font = Theme.GetCachedFont(8.5f, System.Drawing.FontStyle.Regular),
                LinkColor = DialogFrame.LinkColor,
                ActiveLinkColor = DialogFrame.ActiveLinkColor,
                LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline,
                BackColor = System.Drawing.Color.Transparent
            };
            // The details label is added but gets its Top only when it is first shown.
            card.Controls.Add(show); card.Controls.Add(details);
            top += show.PreferredHeight + Theme.ScaleToPixels(14f);
            label(script ? "Do you know this script, and did you start it?" : "Do you know this program, and did you start it?",
                Theme.GetCachedFont(10f, System.Drawing.FontStyle.Bold), DialogFrame.TextColor);
            top += Theme.ScaleToPixels(10f);

            // Stays null unless the script passes the checks above and its hash has 64 characters;
            // the allow handler checks for null.
            System.Windows.Forms.CheckBox everyVersionBox = null;
            if (signed && row.Hash.Length == 64)
            {
                everyVersionBox = new System.Windows.Forms.CheckBox
                {
                    Left = (int)inset,
                    Top = (int)top,
                    AutoSize = true,
                    Font = DialogFrame.Body,
                    ForeColor = DialogFrame.TextColor,
                    BackColor = System.Drawing.Color.Transparent,
                    UseMnemonic = false,
                    Text = "Also every later version - I edit this script myself"
                };
                ToolTips.SetToolTip(everyVersionBox, "Yes, it's mine then trusts this script file also after it is changed. Whoever can change this file gets the same trust - use it only for your own scripts in a folder only you can write to.");
                card.Controls.Add(everyVersionBox);
                top += everyVersionBox.PreferredSize.Height + Theme.ScaleToPixels(8f);
            }

            // make styles a button, sets its tooltip, adds it to the card and records it in order
            // for the wrapping layout below. The order is allow, then the optional
            // stop-only-this-script button, then keep.
            var buttons = new List<System.Windows.Forms.Button>();
            System.Func<string, Phase, string, System.Windows.Forms.Button> make = delegate(string text, Phase role, string tip)
            {
                var button = new System.Windows.Forms.Button { Text = text, UseMnemonic = false };
                DialogFrame.StyleButton(button, role);
                ToolTips.SetToolTip(button, tip);
                card.Controls.Add(button);
                buttons.Add(button);
                return button;
            };
            // Only chooses the allow button's tooltip text; the decision string is worked out at
            // click time.
            bool keepEveryScriptVersion = !script || (signed && row.Hash.Length == 64);
            var allowButton = make("Yes, it's mine", Phase.Primary, script
                ? (keepEveryScriptVersion ? "This script may reach the internet again and is never stopped for its traffic again while the script file is unchanged (e-mail on port 25 or a port scan is still reported). Other scripts stay checked." : name + " may reach the internet again; this code is not stopped again for the same reason. Other scripts stay checked.")
                : name + " may reach the internet again and is never stopped for its traffic again (a signed program also after updates; e-mail on port 25 or a port scan is still reported).");
            Button stopThisScript = null;
            if (signed) stopThisScript = make("Stop only this script", Phase.Standard, name + " gets its internet back for your other scripts; Quametix ends every process running " + GetDisplayName(row) + " - now and whenever it starts again.");
            var keepButton = make("Keep blocked", Phase.Standard, "It stays without internet - your local network keeps working. You can decide later in the Full view.");

            // Buttons flow left to right and wrap when one would pass the content's right edge,
            // except the first in a row. For example, with an inset of 24, a content width of 500
            // and buttons 180 wide, the third button at x=400 would end at 580, past 524, so it
            // moves to the next row.
            int x = (int)inset;
            int y = (int)top;
            int pad = Theme.ScaleToPixels(8f);
            foreach (var button in buttons)
            {
                if (x > (int)inset && x + button.Width > (int)inset + contentWidth) { x = (int)inset; y += button.Height + pad; }
                button.Left = x; button.Top = y; x += button.Width + pad;
            }
            // The cursor moves below the last button row using a fixed 34-pixel row height plus a
            // 12-pixel gap, not the buttons' measured height.
            top = y + Theme.ScaleToPixels(34f) + Theme.ScaleToPixels(12f);
            var keepHint = new System.Windows.Forms.Label
            {
                Left = (int)inset,
                Top = (int)top,
                AutoSize = true,
                Font = Theme.GetCachedFont(8.5f, System.Drawing.FontStyle.Regular),
                ForeColor = DialogFrame.MutedTextColor,
                BackColor = System.Drawing.Color.Transparent,
                UseMnemonic = false,
                Text = "Not sure? Keep it blocked - your local network keeps working, and you can decide later."
            };
            var investigate = new System.Windows.Forms.LinkLabel
            {
                Top = (int)top,
                AutoSize = true,
                Text = "Ask AI",
                Font = Theme.GetCachedFont(8.5f, System.Drawing.FontStyle.Regular),
                LinkColor = DialogFrame.LinkColor,
                ActiveLinkColor = DialogFrame.ActiveLinkColor,
                LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline,
                BackColor = System.Drawing.Color.Transparent
            };
            card.Controls.Add(keepHint);
            card.Controls.Add(investigate);
            // Ask AI sits on the same line, 10 pixels right of the hint's measured width.
            investigate.Left = (int)inset + keepHint.PreferredWidth + Theme.ScaleToPixels(10f);
            top += keepHint.PreferredHeight + Theme.ScaleToPixels(16f);
            // The card is exactly as tall as the cursor after the last row.
            card.Height = (int)top;

            // Captured once: every control below the Show details link except the details label
            // itself; these are the controls the toggle moves.
            var controls = card.Controls.Cast<System.Windows.Forms.Control>()
                .Where(child => child != details && child.Top > show.Top).ToList();
            show.LinkClicked += delegate
            {
                details.Visible = !details.Visible;
                show.Text = details.Visible ? "Hide details" : "Show details";
                // The details label sits 6 pixels below the link, and every captured control moves
                // by its height plus 8 pixels, down when showing and back up when hiding, along
                // with the card height.
                details.Top = show.Top + show.PreferredHeight + Theme.ScaleToPixels(6f);
                int extra = details.Height + Theme.ScaleToPixels(8f);
                foreach (var child in controls)
                {
                    child.Top += details.Visible ? extra : -extra;
                }
                card.Height += details.Visible ? extra : -extra;
            };
            // The decision is "trusted as app" for programs and "trusted as script" for scripts,
            // or "trusted as algorithm" when the every-version box exists, is checked and the hash
            // has 64 characters.
            allowButton.Click += delegate(object _, EventArgs __)
            {
                bool everything = row.Hash.Length == 64 && everyVersionBox != null && everyVersionBox.Checked;
                var kind = script ? (everything ? "algorithm" : "script") : "app";
                decide(row, "trusted as " + kind);
            };
            // Stopping only this script records the decision "quarantined".
            if (stopThisScript != null) stopThisScript.Click += delegate(object _, EventArgs __)
            {
                decide(row, "quarantined");
            };
            keepButton.Click += delegate(object _, EventArgs __)
            {
                decide(row, "kept");
            };
            investigate.LinkClicked += delegate { InspectUnusualProgram(row); };
            return card;
        }

        /// <summary>
        /// The prefixes "inline:" and "interactive:" map to fixed labels; otherwise the name is
        /// Version up to its first " (", or the whole Version when there is no separator after
        /// index 0.
        /// </summary>
        private static string GetDisplayName(ProgramState row)
        {
            if (row.Script.StartsWith("inline:")) return "inline code";
            if (row.Script.StartsWith("interactive:")) return "no script";
            var program = row.Version;
            int separator = program.IndexOf(" (", System.StringComparison.Ordinal);
            return separator > 0 ? program.Substring(0, separator) : program;
        }

        /// <summary>
        /// Returns false for a null entry, in viewer mode, or when saving fails after showing the
        /// note. Any outcome other than "kept" also removes the program's firewall rule when
        /// running as administrator, swallowing exceptions. Every successful save queues a traffic
        /// check.
        /// </summary>
        private bool SaveDecision(ProgramState entry, string outcome, System.Windows.Forms.IWin32Window owner)
        {
            if (entry == null || this.BlockIfViewerMode()) return false;
            string note;
            bool saved = QuarantineList.SetEntryState(entry.Name, outcome, System.Environment.UserName, out note);
            if (!saved)
            {
                MessageDialogs.Show(owner ?? this, "Not saved: " + note, "Decision", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            // The ordinal comparison means only the exact string "kept" leaves the rule in place.
            if (!string.Equals(outcome, "kept", System.StringComparison.Ordinal))
            {
                try
                {
                    if (isAdministrator) FirewallHelper.RemoveRulesNamed(QuarantineList.BuildRuleName(entry.Label));
                }
                catch
                {
                }
            }
            TrafficMonitor.QueueTrafficCheck();
            return true;
        }
    }
}
