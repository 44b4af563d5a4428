/*
 * Part of the main window: it opens two modal dialogs and runs the periodic timer work. One dialog
 * lists the outbound decisions per program, with a filter, notes and a button bar; the other
 * controls the background protection service. Each dialog hands its controls to a helper object
 * (AllowListController, ServiceControlPanel), wires that object's methods in as event handlers and
 * callbacks, and disposes the form once ShowDialog returns. The timer handler draws a status-bar
 * spinner from a shared busy counter that ChangeBusyCount changes atomically, and paces the queue,
 * summary, attack-state, expiry and list-refresh work. Small helpers classify addresses, test list
 * scrolling, forget a program and build the settings menu.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;

namespace WinFwView
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Every program a decision was made about, and where it may connect to.
        /// Removing an entry throws the decision away, so the program is asked about afresh.
        /// </summary>
        private void ShowAllowList(string selectName)
        {
            // The state object carries the name to preselect and a back-reference to this window
            // into the controller, which reads it through list.Context.
            var state = new AllowListState();
            state.SelectedName = selectName;
            state.Main2 = this;

            var window = new AllowWindowRef();
            window.Form = new Form
            {
                Text = "Outbound - allowed programs",
                Width = 860,
                Height = 520,
                StartPosition = FormStartPosition.CenterParent
            };
            // The using block disposes the dialog and its child controls once ShowDialog returns,
            // so nothing built here outlives the call.
            using (window.Form)
            {
                var list = new AllowListController();
                list.FormHost = window;
                list.Context = state;
                window.Form.Font = DialogFrame.Body;
                window.Form.BackColor = Color.White;
                window.Form.ForeColor = DialogFrame.TextColor;

                list.RuleList = new ListView
                {
                    Dock = DockStyle.Fill,
                    View = View.Details,
                    FullRowSelect = true,
                    GridLines = true
                };
                HookListKeyDown(list.RuleList);
                // The selection is done on Shown rather than now because the list is not yet on
                // screen; with a null name no selection handler is attached at all.
                if (state.SelectedName != null)
                    window.Form.Shown += list.SelectMatchingItem;
                list.RuleList.Columns.Add("Decision", 120);
                list.RuleList.Columns.Add("Where to", 300);
                list.RuleList.Columns.Add("Program", 380);

                // Filter strip above the list.
                Panel filterPanel = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 36,
                    Padding = new Padding(10, 7, 10, 0)
                };
                list.FilterBox = new TextBox { Left = 56, Top = 7, Width = 300 };
                list.CountLabel = new Label { Left = 366, Top = 10, AutoSize = true, ForeColor = Color.Gray };
                filterPanel.Controls.Add(new Label { Left = 10, Top = 10, AutoSize = true, Text = "Filter:" });
                filterPanel.Controls.Add(list.FilterBox);
                filterPanel.Controls.Add(list.CountLabel);
                // The checkbox starts checked only when the stored registry value is nonzero; a
                // missing value reads as 0, so it starts unchecked.
                list.ShowWindowsRules = new CheckBox
                {
                    Dock = DockStyle.Right,
                    AutoSize = true,
                    Text = "Show Windows' own rules",
                    Checked = ReadRegistryInt("OutboundShowWindowsRules", 0) != 0
                };
                filterPanel.Controls.Add(list.ShowWindowsRules);

                // ListRefreshed stays null while LoadRules and UpdateNotes run for the first time,
                // and only gets UpdateActionButtons further down.
                list.ListRefreshed = null;
                list.Rules = null;
                list.OnRuleApplied = list.LoadRules;
                list.NotesLabel = new Label
                {
                    Dock = DockStyle.Top,
                    Padding = new Padding(10, 2, 10, 4),
                    UseMnemonic = false,
                    Visible = false
                };
                list.OnRuleRemoved = list.UpdateNotes;
                list.RuleColor = Color.FromArgb(0, 90, 160);
                list.RefreshRequested = list.RebuildList;
                // The rules are loaded and the notes label is filled once up front, before the
                // list is built, so the first rebuild has data to show.
                list.OnRuleApplied();
                list.OnRuleRemoved();
                // Toggling the checkbox and typing in the filter both go through controller
                // handlers, so either change rebuilds the visible list.
                list.ShowWindowsRules.CheckedChanged += list.OnShowWindowsRulesChanged;
                list.FilterBox.TextChanged += list.OnRefreshClicked;
                window.Form.Shown += list.FocusFilter;

                // Button bar.
                list.Firewall = DialogFrame.CreateBar();
                list.AddButton = new Button { Text = "Remove (ask again)", Width = 190 };
                list.AddButton.Click += list.OnChangeClicked;
                list.EditButton = new Button { Text = "Change...", Width = 100 };
                // SelectedItemGetter and ListEdited are delegates the controller calls back into;
                // they point at its own GetSelectedItem and ChangeSelected methods.
                list.SelectedItemGetter = list.GetSelectedItem;
                list.ListEdited = list.ChangeSelected;
                list.EditButton.Click += list.OnListDoubleClick;
                list.RuleList.DoubleClick += list.OnListSelectionChanged;
                list.CreateButton = new Button { Text = "Block", Width = 90 };
                list.CreateButton.Click += list.OnBlockClicked;
                list.ConfirmButton = new Button { Text = "Trust this program", Width = 160, Visible = false };
                list.ConfirmButton.Click += list.OnCheckDoubleClick;
                list.ApplyButton = new Button { Text = "Ask AI about all...", Width = 170 };
                list.Dialog = null;
                // ListRefreshed is assigned before the first RefreshRequested call, so
                // UpdateActionButtons is in place if RebuildList invokes it.
                list.ListRefreshed = list.UpdateActionButtons;
                list.RuleList.SelectedIndexChanged += list.HandleRefreshClick;
                list.RefreshRequested();
                list.ApplyButton.Click += list.OpenRuleDialog;
                // The controller sees the window closing through OnOpenedFormClosing.
                window.Form.FormClosing += list.OnOpenedFormClosing;

                // DialogResult OK on this button ends the modal ShowDialog without any handler;
                // AcceptButton also lets Enter trigger it.
                Button close = new Button { Text = "Close", Width = 90, DialogResult = DialogResult.OK };
                window.Form.AcceptButton = close;
                list.Firewall.AddLeft(list.ApplyButton);
                list.Firewall.AddRight(list.ConfirmButton);
                list.Firewall.AddRight(list.CreateButton);
                list.Firewall.AddRight(list.EditButton);
                list.Firewall.AddRight(list.AddButton);
                list.Firewall.AddRight(close);
                list.ApplyButton.TextChanged += list.ResizeAskAiButton;
                list.AddButton.TextChanged += list.ResizeDeleteButton;

                // WinForms docks controls in reverse order of addition. The header, added last,
                // therefore takes the top edge first, the filter strip and notes label stack
                // beneath it, and the Fill list, added first, gets whatever space remains.
                window.Form.Controls.Add(list.RuleList);
                window.Form.Controls.Add(list.NotesLabel);
                window.Form.Controls.Add(filterPanel);
                window.Form.Controls.Add(list.Firewall);

                OptionCard header = DialogFrame.CreateHeader("outbound", window.Form.Text,
                    "Every program you decided about, and where it may connect to. In blue: programs your own Windows rules allow out. \"Check\" (top): connects to the internet and looks unusual - double-click to decide.");
                // The header's height is worked out from the dialog's current client width so the
                // wrapped description fits before the header is added.
                header.Height = header.GetPreferredHeight(window.Form.ClientSize.Width);
                window.Form.Controls.Add(header);

                DialogFrame.ApplyTheme(window.Form);
                list.NotesLabel.ForeColor = Color.FromArgb(160, 90, 0);
                // The AI button's width is recomputed after the theme is applied and before the
                // form is fitted to the screen.
                list.ApplyButton.Width = DialogFrame.ButtonWidth(list.ApplyButton, Phase.Link);
                DialogFrame.FitToScreen(window.Form);
                window.Form.ShowDialog(this);
            }
        }

        private void ChangeBusyCount(bool up)
        {
            // Interlocked keeps concurrent increments and decrements from being lost. For example,
            // two jobs starting give 2 and one finishing gives 1, so the spinner keeps turning
            // until the count is back at 0 or below.
            Interlocked.Add(ref FeedRetryCount, up ? 1 : -1);
        }

        void OnTick(object sender, EventArgs e)
        {
            // Spinner in the status bar while work is running.
            string frame;
            // A count of zero or less blanks the label, which stops the spinner.
            if (FeedRetryCount <= 0)
            {
                frame = "";
            }
            else
            {
                // The step keeps counting across idle periods because it is never reset. Masking
                // with 3 cycles through indexes 0 to 3, e.g. step 6 gives index 2. Even after int
                // overflow wraps the step negative, the mask still yields 0 to 3 (int.MinValue & 3
                // is 0).
                int step = FeedMaxRetries;
                FeedMaxRetries = step + 1;
                frame = ShowModes[step & 3];
            }
            StatusLicenseLabel.Text = frame;

            // The outbound queue and the summary are handled on every tick, before any of the
            // early returns below.
            ProcessOutboundQueue();
            UpdateSummary();
            // ScanCount is tested before it is incremented further down. While IsSaving returns
            // early, the counter stays where it is, so if it sits on 0 or 5 this block runs on
            // each tick.
            if (ScanCount % 5 == 0)
            {
                UpdateUnderAttackState();
                RefreshLockdownButton();
            }

            // Expiry only runs for an administrator and at most once per 30 seconds. LastScanTime
            // is updated before the try, so even a failing ExpireDue call waits another 30
            // seconds. Each expired path overwrites the status text, so only the last one remains
            // visible.
            if ((DateTime.UtcNow - LastScanTime).TotalSeconds >= 30 && isAdministrator)
            {
                LastScanTime = DateTime.UtcNow;
                try
                {
                    foreach (string path in outboundGuard.ExpireDue())
                        statusLabel.Text = "outbound: the temporary allow of " + Path.GetFileName(path) + " ended - Quametix asks again";
                }
                catch { }
            }

            if (IsSaving) return;
            // The counter runs from 1 to 9 and returns on each of those ticks; on the tenth it
            // resets and one list refresh is considered.
            if (++ScanCount < 10) return;
            ScanCount = 0;

            // Refresh a list only when the user is not working in it.
            if (FailedLoginsList.Visible && ActiveControl != FailedLoginsList && FailedLoginsList.SelectedItems.Count == 0)
                StartBanRefreshWorker();
            else if (BansList.Visible && ActiveControl != BansList && BansList.SelectedItems.Count == 0)
                StartOwnerLookupWorker();
        }

        /// <summary>
        /// Any list that is not a DoubleBufferedListView, null included, counts as scrolled to the
        /// bottom.
        /// </summary>
        private static bool IsListAtBottom(ListView list)
        {
            DoubleBufferedListView buffered = list as DoubleBufferedListView;
            return buffered == null || buffered.IsAtBottom();
        }

        private static bool IsLoopbackAddress(string ip)
        {
            // A null address yields false. Any IPv4 address starting with 127. matches; for IPv6,
            // only the exact text ::1 matches.
            return ip == "127.0.0.1" || ip == "::1" || (ip != null && ip.StartsWith("127."));
        }

        private static bool IsAllowedAddress(string ip)
        {
            // The result is exactly what NetworkInfo.IsPrivateAddress returns for the given text.
            return NetworkInfo.IsPrivateAddress(ip);
        }

        private void ShowServiceWindow()
        {
            var holder = new OwnerFormHolder();
            holder.Owner = new Form
            {
                Text = "Quametix Protection service",
                ClientSize = new Size(520, 250),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false
            };
            // The service dialog is disposed with its controls when ShowDialog returns.
            using (holder.Owner)
            {
                var panel = new ServiceControlPanel();
                panel.OwnerHolder = holder;
                panel.ParentForm = this;
                DialogFrame frame = DialogFrame.Create(holder.Owner, "gear", holder.Owner.Text,
                    "Runs Quametix's protection in the background - also when nobody is logged on.");

                holder.Owner.Controls.Add(new Label
                {
                    Left = 14,
                    Top = 12,
                    Width = 492,
                    Height = 64,
                    Text = "The protection service runs Quametix's detection and banning in the background - it starts with Windows, works when nobody is logged on and this window is closed, and releases expired bans on time. With the service running, this window shows its data and sends your changes to it."
                });
                // The bold font is derived from the main window's Font, not the dialog's.
                panel.StatusLabel = new Label
                {
                    Left = 14,
                    Top = 84,
                    Width = 492,
                    Height = 40,
                    Font = new Font(Font, FontStyle.Bold)
                };
                holder.Owner.Controls.Add(panel.StatusLabel);

                panel.InstallButton = new Button { Text = "Install and start", Left = 14, Top = 136, Width = 120, Height = 30 };
                panel.StartButton = new Button { Text = "Start", Left = 140, Top = 136, Width = 80, Height = 30 };
                panel.StopButton = new Button { Text = "Stop", Left = 226, Top = 136, Width = 80, Height = 30 };
                panel.UninstallButton = new Button { Text = "Remove", Left = 312, Top = 136, Width = 90, Height = 30 };
                panel.HintLabel = new Label { Left = 14, Top = 176, Width = 492, Height = 36, ForeColor = Color.DimGray };
                Button close = new Button
                {
                    Text = "Close",
                    Left = 426,
                    Top = 212,
                    Width = 80,
                    Height = 28,
                    DialogResult = DialogResult.OK
                };
                holder.Owner.Controls.AddRange(new Control[]
                {
                    panel.InstallButton, panel.StartButton, panel.StopButton,
                    panel.UninstallButton, panel.HintLabel, close
                });
                // CancelButton makes Escape close the dialog through the same button, whose
                // DialogResult ends the modal loop.
                holder.Owner.CancelButton = close;
                frame.AddTrailingButtons(new Control[] { close });
                frame.IsBare = true;
                frame.Layout();

                // UpdateStatus is called once here, before the dialog appears, so the status label
                // and buttons are filled in when it opens; AfterChange also lets the panel repeat
                // it later.
                panel.AfterChange = panel.UpdateStatus;
                panel.runServiceAction = panel.RunServiceCommand;
                panel.InstallButton.Click += panel.OnInstallClick;
                panel.StartButton.Click += panel.OnStartClick;
                panel.StopButton.Click += panel.OnStopClick;
                panel.UninstallButton.Click += panel.OnUninstallClick;
                panel.AfterChange();
                holder.Owner.ShowDialog(this);
            }
        }

        private void ForgetProgram(string path)
        {
            // The path is added to ScanExceptionList before the engine forgets it, and the login
            // summary is refreshed last.
            ScanExceptionList.AddEntry(path);
            engine.Forget(path);
            UpdateLoginSummary();
        }

        private ToolStripMenuItem BuildSettingsMenu(ToolStripMenuItem menu)
        {
            var updater = new AutoBanMenuUpdater();
            updater.MainWindow = this;
            menu.DropDownItems.Add("Detection settings...", null, OnToggleRefresh);
            menu.DropDownItems.Add("Edit whitelist (never ban)...", null, OnSettingsClick);
            menu.DropDownItems.Add(new ToolStripSeparator());
            updater.AutoBanMenuItem = new ToolStripMenuItem("Ban port scanners automatically");
            updater.AutoBanMenuItem.Click += OnAutoBanToggled;
            // The auto-ban item's state is refreshed by the updater each time the menu drops down,
            // not once at build time.
            menu.DropDownOpening += updater.UpdateAutoBanMenu;
            menu.DropDownItems.Add(updater.AutoBanMenuItem);
            menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add("Show Port Scans", null, OnScanClick);
            // The same menu object that was passed in is returned, now with its items appended in
            // order.
            return menu;
        }
    }
}
