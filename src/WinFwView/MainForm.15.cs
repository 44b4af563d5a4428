/*
 * Builds the port-scan and whitelist dialogs, saves their values after OK, and refreshes the scan
 * summary and VPN session data. Each dialog is built inside try/finally and shown modally. On OK,
 * the values are compared with the current settings and written only where they differ. Then
 * engine.ForgetSessions is called and the status text is refreshed. AutoSizeColumns sets LogPaused
 * while it measures column text. RefreshScanSummary calls it only while SummaryPanel is visible
 * and IsSaving is false. RefreshVpnUsers starts a background thread guarded by IsScanning, and
 * LoadVpnSessions reports failure through its error out parameter instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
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
        /// Builds the dialog from DialogHost2 and a PortScanSettings object, which holds every
        /// input control and the event handlers wired to them. Nothing is saved until OK is pressed
        /// and BlockIfViewerMode allows it.
        /// </summary>
        private void ShowPortScanSettings()
        {
            DialogHost2 host = new DialogHost2();
            host.HostForm = new Form
            {
                Text = "Port Scan Detection",
                ClientSize = new Size(500, 372),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false
            };
            // The finally block disposes HostForm on every exit, including an exception, Cancel,
            // or the viewer-mode return after OK.
            try
            {
                PortScanSettings settings = new PortScanSettings();
                settings.GroupFactory = host;
                DialogFrame frame = DialogFrame.Create(host.HostForm, "radar", host.HostForm.Text, "When probes from one address count as a port scan, and what happens to the scanner.");
                // The later calls step the second argument from 108 to 206, 304 and 430, in line
                // with the heights passed third (92, 92, 118), so the groups stack down the form.
                Func<string, int, int, GroupBox> addGroup = host.AddGroupBox;

                GroupBox thresholdGroup = addGroup("Scan threshold", DefaultScanPorts, 92);
                thresholdGroup.Controls.Add(new Label { Left = 12, Top = 20, Width = 452, Height = 36, Text = "How many different ports one address must probe before it counts as a port scan (min. 2). A low number reports more, including some false alarms; a high number misses some real scans." });
                thresholdGroup.Controls.Add(new Label { Left = 12, Top = 62, Width = 110, Text = "Number of ports:" });
                // NumericUpDown throws if Value is outside Minimum..Maximum, so _scanMinPorts must
                // stay within 2..1000 or opening this dialog fails. The same applies to the other
                // boxes and their stored values.
                settings.PortCountBox = new NumericUpDown { Left = 126, Top = 59, Width = 70, Minimum = 2, Maximum = 1000, Value = _scanMinPorts };
                thresholdGroup.Controls.Add(settings.PortCountBox);
                Button portsDefault = new Button { Text = "Default", Left = 374, Top = 56, Width = 90 };
                portsDefault.Click += settings.OnResetPortCount;
                thresholdGroup.Controls.Add(portsDefault);

                GroupBox timeGroup = addGroup("Time limit", 108, 92);
                timeGroup.Controls.Add(new Label { Left = 12, Top = 20, Width = 452, Height = 36, Text = "The maximum time between two probes from the same address for them to count as one scan (min. 1 s). A low number misses slow scans; a high number may report unrelated attempts." });
                timeGroup.Controls.Add(new Label { Left = 12, Top = 62, Width = 110, Text = "Seconds between:" });
                // The stored gap in seconds must lie within 1..3600 for this box to accept it.
                settings.GapSecondsBox = new NumericUpDown { Left = 126, Top = 59, Width = 70, Minimum = 1, Maximum = 3600, Value = _scanGapSec };
                timeGroup.Controls.Add(settings.GapSecondsBox);
                Button gapDefault = new Button { Text = "Default", Left = 374, Top = 56, Width = 90 };
                gapDefault.Click += settings.OnResetGapSeconds;
                timeGroup.Controls.Add(gapDefault);

                GroupBox banGroup = addGroup("Ban the scanner", 206, 92);
                banGroup.Controls.Add(new Label { Left = 12, Top = 20, Width = 452, Height = 36, Text = "Add the source of a detected scan to the Ban List. A repeat offender is banned one step longer (up to 1 month). The source of a scan can be faked; whitelisted addresses are never banned." });
                settings.AutoScanCheckBox = new CheckBox { Left = 14, Top = DefaultScanGapSec, Width = 250, Text = "Ban the address of a port scanner for", Checked = _autoBanScans };
                settings.PortPresetBox = new ComboBox { Left = 268, Top = 58, Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (int hours in ProtectionSettings.AllowedAutoBanHours)
                    settings.PortPresetBox.Items.Add(ProtectionSettings.DescribeHours(hours));
                // IndexOf returns -1 when the saved AutoBanHours is not one of the allowed
                // presets. Math.Max then selects the first preset. The combo items are added in
                // array order, so each index lines up with AllowedAutoBanHours.
                settings.PortPresetBox.SelectedIndex = Math.Max(0, Array.IndexOf(ProtectionSettings.AllowedAutoBanHours, ProtectionSettings.AutoBanHours));
                settings.AutoScanCheckBox.CheckedChanged += settings.OnAutoScanToggled;
                // Enabled is set once here because CheckedChanged fires only on later changes. The
                // handler was attached after Checked was given its value.
                settings.PortPresetBox.Enabled = settings.AutoScanCheckBox.Checked;
                Button banDefault = new Button { Text = "Default", Left = 374, Top = 56, Width = 90 };
                banDefault.Click += settings.OnSelectDefaultPreset;
                banGroup.Controls.Add(settings.AutoScanCheckBox);
                banGroup.Controls.Add(settings.PortPresetBox);
                banGroup.Controls.Add(banDefault);

                GroupBox trapGroup = addGroup("Trap ports", 304, 118);
                trapGroup.Controls.Add(new Label { Left = 12, Top = 20, Width = 452, Height = 36, Text = "Ports nobody legitimately uses from the internet. ONE blocked attempt from an internet address on one of them counts as an attack - this catches the bots that try only 1-2 ports. Services this computer really offers are never trapped (their traffic is allowed)." });
                settings.PortListCheckBox = new CheckBox { Left = 14, Top = 58, Width = 300, Text = "Treat an attempt on a trap port as an attack", Checked = ProtectionSettings.TrapBan };
                settings.PortListText = new TextBox { Left = 14, Top = 84, Width = 354, Text = ProtectionSettings.TrapPorts };
                ToolTips.SetToolTip(settings.PortListText, "Ports separated by commas, ranges like 6660-6669 allowed.\nDon't add ports you use yourself from changing addresses (e.g. 3389 RDP) - you could ban yourself.");
                settings.PortListCheckBox.CheckedChanged += settings.OnPortListToggled;
                // The same initial enable-from-checkbox step as for the auto-ban preset box.
                settings.PortListText.Enabled = settings.PortListCheckBox.Checked;
                Button trapDefault = new Button { Text = "Default", Left = 374, Top = 82, Width = 90 };
                trapDefault.Click += settings.OnSelectDefaultPorts;
                trapGroup.Controls.Add(settings.PortListCheckBox);
                trapGroup.Controls.Add(settings.PortListText);
                trapGroup.Controls.Add(trapDefault);

                GroupBox knockGroup = addGroup("Repeated knocking", 430, 116);
                knockGroup.Controls.Add(new Label { Left = 12, Top = 20, Width = 452, Height = 34, Text = "An address that knocks again and again on closed ports - even always the SAME port - is an attacker too. Counts blocked attempts from the internet, any port; LAN, whitelisted and your own addresses never count." });
                settings.KnockCheckBox = new CheckBox { Left = 14, Top = DefaultScanGapSec, Width = 76, Text = "Ban after", Checked = ProtectionSettings.KnockBan };
                settings.KnockCountBox = new NumericUpDown { Left = 92, Top = 58, Width = 64, Minimum = 3, Maximum = 100000, Value = ProtectionSettings.KnockAttempts };
                Label attemptsLabel = new Label { Left = 160, Top = 62, Width = 110, Text = "blocked attempts in" };
                settings.KnockGapBox = new NumericUpDown { Left = 272, Top = 58, Width = 52, Minimum = 1, Maximum = 1440, Value = ProtectionSettings.KnockWindowMin };
                Label minutesLabel = new Label { Left = 328, Top = 62, Width = 44, Text = "min" };
                Label andAfterLabel = new Label { Left = 32, Top = 88, Width = 58, Text = "and after" };
                // Minimum 0 lets the 24-hour rule be switched off, as the tooltip below says.
                settings.KnockLimitBox = new NumericUpDown { Left = 92, Top = 84, Width = 64, Minimum = 0, Maximum = 100000, Value = ProtectionSettings.KnockDayAttempts };
                Label dayLabel = new Label { Left = 160, Top = 88, Width = 210, Text = "blocked attempts in 24 h (0 = off)" };
                ToolTips.SetToolTip(settings.KnockLimitBox, "Slow bots knock only a few times an hour, but all day long - this catches them. 0 switches the 24-hour rule off.");
                settings.KnockCheckBox.CheckedChanged += settings.OnKnockToggled;
                // The chained assignment gives all three knock boxes the checkbox's current state
                // in one statement.
                settings.KnockCountBox.Enabled = settings.KnockGapBox.Enabled = settings.KnockLimitBox.Enabled = settings.KnockCheckBox.Checked;
                Button knockDefault = new Button { Text = "Default", Left = 374, Top = 56, Width = 90 };
                knockDefault.Click += settings.OnResetKnockDefaults;
                ToolTips.SetToolTip(knockDefault, "Default: on, 20 attempts in 60 min and 50 attempts in 24 h.");
                knockGroup.Controls.AddRange(new Control[] { settings.KnockCheckBox, settings.KnockCountBox, attemptsLabel, settings.KnockGapBox, minutesLabel, knockDefault, andAfterLabel, settings.KnockLimitBox, dayLabel });

                // The client height grows from 372 to 618. The last group ends at 430 + 116 = 546,
                // and the summary label and the buttons sit below it.
                host.HostForm.ClientSize = new Size(500, 618);
                settings.SummaryLabel = new Label { Left = 14, Top = 552, Width = 474, Height = 20, ForeColor = Color.FromArgb(0, 90, 160) };
                settings.ChangedAction = settings.UpdateSummary;
                settings.PortCountBox.ValueChanged += settings.OnPortSettingChanged;
                settings.GapSecondsBox.ValueChanged += settings.OnKnockSettingChanged;
                settings.ChangedAction();
                host.HostForm.Controls.Add(settings.SummaryLabel);

                Button okButton = new Button { Text = "OK", Left = 312, Top = 580, Width = 85, Height = 28, DialogResult = DialogResult.OK };
                Button cancelButton = new Button { Text = "Cancel", Left = 403, Top = 580, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
                host.HostForm.Controls.AddRange(new Control[] { okButton, cancelButton });
                host.HostForm.AcceptButton = okButton;
                host.HostForm.CancelButton = cancelButton;
                frame.AddTrailingButtons(new Control[] { cancelButton, okButton });
                frame.IsBare = true;
                // Layout runs last, after every control and both trailing buttons have been added
                // and IsBare is set.
                frame.Layout();

                // Cancel or closing the window returns with nothing saved. After OK,
                // BlockIfViewerMode can still discard every value.
                if (host.HostForm.ShowDialog(this) != DialogResult.OK) return;
                if (BlockIfViewerMode()) return;

                // The parsed ports are ordered with PassThrough as the key, turned to text with
                // FormatInt and joined with commas. This normalized string, not the raw text box,
                // is what gets compared and stored.
                string trapPorts = string.Join(",", ProtectionSettings.ParsePortList(settings.PortListText.Text).OrderBy<int, int>(PassThrough).Select<int, string>(FormatInt).ToArray());
                // Each ProtectionSettings property is assigned only when its value differs, so
                // unchanged settings never reach their setters.
                if (settings.PortListCheckBox.Checked != ProtectionSettings.TrapBan) ProtectionSettings.TrapBan = settings.PortListCheckBox.Checked;
                if (trapPorts != ProtectionSettings.TrapPorts) ProtectionSettings.TrapPorts = trapPorts;
                if (settings.KnockCheckBox.Checked != ProtectionSettings.KnockBan) ProtectionSettings.KnockBan = settings.KnockCheckBox.Checked;
                if ((int)settings.KnockCountBox.Value != ProtectionSettings.KnockAttempts) ProtectionSettings.KnockAttempts = (int)settings.KnockCountBox.Value;
                if ((int)settings.KnockGapBox.Value != ProtectionSettings.KnockWindowMin) ProtectionSettings.KnockWindowMin = (int)settings.KnockGapBox.Value;
                if ((int)settings.KnockLimitBox.Value != ProtectionSettings.KnockDayAttempts) ProtectionSettings.KnockDayAttempts = (int)settings.KnockLimitBox.Value;
                // Unlike the settings above, these two fields are assigned without comparing them
                // first.
                _scanMinPorts = (int)settings.PortCountBox.Value;
                _scanGapSec = (int)settings.GapSecondsBox.Value;
                if (settings.AutoScanCheckBox.Checked != _autoBanScans) _autoBanScans = settings.AutoScanCheckBox.Checked;
                // Math.Max maps SelectedIndex -1, meaning no selection, to the first allowed
                // preset.
                int hrs = ProtectionSettings.AllowedAutoBanHours[Math.Max(0, settings.PortPresetBox.SelectedIndex)];
                if (hrs != ProtectionSettings.AutoBanHours) ProtectionSettings.AutoBanHours = hrs;
                // engine.ForgetSessions runs after all new values are stored and before the labels
                // and summary are refreshed.
                engine.ForgetSessions();
                this.UpdateStatusLabels();
                this.RefreshScanSummary();
                // For example, 5 ports, 3 s and auto-ban off give "port-scan detection: 5 ports,
                // max 3 s between probes". The auto-ban part is appended only when _autoBanScans
                // is true.
                statusLabel.Text = "port-scan detection: " + _scanMinPorts + " ports, max " + _scanGapSec + " s between probes" + (_autoBanScans ? ", auto-ban " + ProtectionSettings.DescribeHours(hrs) : "");
            }
            finally
            {
                if (host.HostForm != null) host.HostForm.Dispose();
            }
        }

        /// <summary>
        /// Edits change only the list box items. ScanExceptionList is replaced from those items
        /// only when the dialog closes with OK, so Cancel discards every add and delete.
        /// </summary>
        private void ShowWhitelistDialog()
        {
            Form dialog = new Form
            {
                Text = "Whitelist - never ban",
                ClientSize = new Size(460, 392),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false
            };
            try
            {
                GroupListEditor editor = new GroupListEditor();
                editor.MainWindow = this;
                DialogFrame frame = DialogFrame.Create(dialog, "list", dialog.Text, "Addresses automatic protection always leaves alone - with Who is for each entry.");
                dialog.Controls.Add(new Label { Left = 12, Top = DefaultScanPorts, Width = 436, Height = 34, Text = "Addresses that are never reported as scanners and never banned automatically - e.g. services you use (CDNs), a monitoring service, your own vulnerability scanner or a partner network." });

                editor.GroupListBox = new ListBox { Left = 12, Top = 48, Width = 330, Height = 220, IntegralHeight = false };
                // Loads the current whitelist entries as the list's starting items.
                foreach (string entry in ScanExceptionList.Entries) editor.GroupListBox.Items.Add(entry);
                dialog.Controls.Add(editor.GroupListBox);

                Button deleteButton = new Button { Text = "Delete", Left = 352, Top = 48, Width = 96 };
                deleteButton.Click += editor.OnRemoveEntry;
                dialog.Controls.Add(deleteButton);

                // The button starts disabled. UpdateRemoveButton is attached to
                // SelectedIndexChanged so it can follow the selection, and both Click and
                // DoubleClick on an entry lead to editor handlers.
                editor.RemoveGroupButton = new Button { Text = "Who is", Left = 352, Top = 82, Width = 96, Enabled = false };
                editor.SelectedEntryGetter = editor.GetSelectedEntry;
                editor.GroupListBox.SelectedIndexChanged += editor.UpdateRemoveButton;
                editor.RemoveGroupButton.Click += editor.OnOpenSelected;
                editor.GroupListBox.DoubleClick += editor.OnEntryActivated;
                dialog.Controls.Add(editor.RemoveGroupButton);
                editor.GroupListBox.FormattingEnabled = true;
                // With FormattingEnabled, the Format handler changes only the displayed text. The
                // items keep their own values, and those values are what ToText2 converts when
                // saving.
                editor.GroupListBox.Format += OnFormatListItem;

                dialog.Controls.Add(new Label { Left = 12, Top = 278, Width = 436, Height = 30, ForeColor = Color.DimGray, Text = "An address (1.2.3.4), range (1.2.3.4-1.2.3.99), subnet (1.2.3.0/24), IPv6 address/prefix, or an IP group:" });
                editor.NewEntryBox = new TextBox { Left = 12, Top = 312, Width = 230 };
                editor.GroupChoiceBox = new ComboBox { Left = 248, Top = 311, Width = 94, DropDownStyle = ComboBoxStyle.DropDownList };
                // Index 0 is a placeholder and the group names follow it. SelectedIndex is set to
                // 0 before OnGroupChosen is attached, so that handler does not fire during setup.
                editor.GroupChoiceBox.Items.Add("(IP group)");
                foreach (string name in IpGroups.Names) editor.GroupChoiceBox.Items.Add(name);
                editor.GroupChoiceBox.SelectedIndex = 0;
                editor.GroupChoiceBox.SelectedIndexChanged += editor.OnGroupChosen;
                Button addButton = new Button { Text = "Add", Left = 352, Top = 309, Width = 96 };
                editor.FeedbackLabel = new Label { Left = 12, Top = 338, Width = 436, Height = 18, ForeColor = Color.FromArgb(190, 0, 0) };
                addButton.Click += editor.OnAddEntry;
                dialog.Controls.AddRange(new Control[] { editor.NewEntryBox, editor.GroupChoiceBox, addButton, editor.FeedbackLabel });

                Button okButton = new Button { Text = "OK", Left = 272, Top = 358, Width = 85, Height = 28, DialogResult = DialogResult.OK };
                Button cancelButton = new Button { Text = "Cancel", Left = 363, Top = 358, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
                dialog.Controls.AddRange(new Control[] { okButton, cancelButton });
                // AcceptButton is Add, not OK, so pressing Enter in the entry box adds the entry
                // instead of closing the dialog. OK must be clicked to save.
                dialog.AcceptButton = addButton;
                dialog.CancelButton = cancelButton;
                DialogFrame.StyleButton(addButton, Phase.Standard);
                DialogFrame.StyleButton(okButton, Phase.Primary);
                frame.AddTrailingButtons(new Control[] { cancelButton, okButton });
                frame.IsBare = true;
                frame.Layout();

                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Every list item, in display order, is turned to text by ToText2 and handed to
                // SetEntries as the new complete list.
                ScanExceptionList.SetEntries(editor.GroupListBox.Items.Cast<object>().Select<object, string>(ToText2));
                engine.ForgetSessions();
                this.UpdateLoginSummary();
                // The reported count is the number of list items at the time of saving.
                statusLabel.Text = "whitelist saved (" + editor.GroupListBox.Items.Count + " entries)";
            }
            finally
            {
                // The finally block disposes the dialog on every exit, including Cancel.
                if (dialog != null) dialog.Dispose();
            }
        }

        /// <summary>
        /// Each column's width is the widest of its header text and its cell texts as measured with
        /// the list font, plus 14 pixels. By default, columns only grow, the last column is
        /// skipped, and it later takes the remaining client width. With fitAll, every column, the
        /// last included, is set to its measured width, so columns can also shrink. Columns whose
        /// key is in HiddenAddresses keep their width but still count toward the space used.
        /// </summary>
        private void AutoSizeColumns(ListView list, bool fitAll = false)
        {
            try
            {
                // An empty list returns at once. The finally block still runs and leaves LogPaused
                // false.
                if (list.Items.Count == 0) return;
                LogPaused = true;
                int last = list.Columns.Count - 1;
                int used = 0;
                for (int i = 0; i <= last; i++)
                {
                    if (i == last && !fitAll) break;
                    ColumnHeader column = list.Columns[i];
                    if (HiddenAddresses.Contains(ColumnKey(list, column)))
                    {
                        used += column.Width;
                        continue;
                    }
                    int width = TextRenderer.MeasureText(column.Text, list.Font).Width;
                    foreach (ListViewItem item in list.Items)
                    {
                        // A row can have fewer subitems than there are columns, so missing cells
                        // are skipped instead of indexed.
                        if (i < item.SubItems.Count) width = Math.Max(width, TextRenderer.MeasureText(item.SubItems[i].Text, list.Font).Width);
                    }
                    width += 14;
                    if (fitAll || width > column.Width) column.Width = width;
                    used += column.Width;
                }
                // For example, a client width of 800 and 500 pixels used by the other columns give
                // the last column 800 - 500 - 4 = 296. The width never drops below 150.
                if (!fitAll) list.Columns[last].Width = Math.Max(150, list.ClientSize.Width - used - 4);
            }
            catch
            {
            }
            finally
            {
                LogPaused = false;
            }
        }

        /// <summary>
        /// Returns early while SummaryLabel is null. Columns are fitted only when the summary panel
        /// is visible and IsSaving is false.
        /// </summary>
        private void RefreshScanSummary()
        {
            if (SummaryLabel == null) return;
            if (SummaryPanel.Visible && !IsSaving) this.AutoSizeColumns(ProgramsList, false);
            string summary = this.GetProbeSummary(DefaultScanGapSec, false);
            // With knocking on, 20 attempts, 60 minutes and 50 per day, this gives "; repeated
            // knocking: 20 blocked attempts in 60 min or 50 in 24 h". A day limit of 0 drops the
            // "or" clause, and knocking off gives an empty string.
            string knocking = !ProtectionSettings.KnockBan
                ? ""
                : "; repeated knocking: " + ProtectionSettings.KnockAttempts + " blocked attempts in " + ProtectionSettings.KnockWindowMin + " min" + (ProtectionSettings.KnockDayAttempts > 0 ? " or " + ProtectionSettings.KnockDayAttempts + " in 24 h" : "");
            SummaryLabel.Text = summary + "\nDetection: " + _scanMinPorts + "+ ports with at most " + _scanGapSec + " s between probes" + knocking + " (Inbound > Port-scan detection)." + (_autoBanScans ? "  Scanners are banned automatically." : "");
            int addresses;
            // ProbeCount returns the attempt count and gives the address count through its out
            // parameter.
            int attempts = engine.ProbeCount(DefaultScanGapSec, out addresses);
            // The detected figure is the current number of rows in ProgramsList, not a count
            // returned by the engine.
            this.SetStatusText("Scans", "Detected: " + ProgramsList.Items.Count + " · last hour: " + attempts + " blocked attempts from " + addresses + " addresses");
        }

        /// <summary>
        /// Passes both arguments straight to engine.ProbeSummary.
        /// </summary>
        private string GetProbeSummary(int minutes, bool detailed)
        {
            return engine.ProbeSummary(minutes, detailed);
        }

        /// <summary>
        /// Without the "server" feature, both lists are cleared, the footer shows the plan message,
        /// and no thread starts.
        /// </summary>
        private void RefreshVpnUsers()
        {
            if (!LicenseManager.HasFeature("server"))
            {
                InsightsList.Items.Clear();
                ExtraList.Items.Clear();
                FooterLabel.Text = "VPN Users (who is connected, from where, AD accounts) is part of the Quametix Pro plan - Help > License";
                return;
            }
            // IsScanning is checked and set on the calling thread before the worker starts. This
            // method never clears it, so another refresh can start only after IsScanning is false
            // again.
            if (IsScanning) return;
            IsScanning = true;
            Thread worker = new Thread(new ThreadStart(RefreshStatusAsync));
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Returns null, with error set, when the sessions cannot be loaded. accountingAvailable
        /// starts as true and is changed only by the branch that runs.
        /// </summary>
        private List<VpnSession> LoadVpnSessions(out string error, out bool accountingAvailable)
        {
            List<VpnSession> sessions = null;
            error = null;
            accountingAvailable = true;
            try
            {
                if (IsDesignMode)
                {
                    // A null response is reported as an unreachable service. A response that
                    // carries an "error" key passes that message through as the error.
                    Dictionary<string, object> response = PipeClient.SendRequest("vpn", (Dictionary<string, object>)null, 5000);
                    if (response == null) error = "the Quametix Protection service is not reachable";
                    else if (response.ContainsKey("error")) error = PipeClient.GetString(response, "error");
                    else
                    {
                        sessions = new List<VpnSession>();
                        // Only the exact text "False" marks accounting as unavailable. Any other
                        // value leaves it true.
                        accountingAvailable = PipeClient.GetString(response, "acct") != "False";
                        // A "vpn" value that is not an object array gives an empty list, not null.
                        // A missing "vpn" key makes the Dictionary indexer throw, which the catch
                        // turns into an error.
                        foreach (object entry in response["vpn"] as object[] ?? new object[0])
                        {
                            Dictionary<string, object> row = entry as Dictionary<string, object>;
                            // Rows that are not dictionaries are skipped without an error.
                            if (row == null) continue;
                            long seconds, bytesIn, bytesOut;
                            // long.TryParse sets the out value to 0 on failure, so a missing or
                            // bad number becomes 0 instead of failing the load.
                            long.TryParse(PipeClient.GetString(row, "sec"), out seconds);
                            long.TryParse(PipeClient.GetString(row, "in"), out bytesIn);
                            long.TryParse(PipeClient.GetString(row, "out"), out bytesOut);
                            sessions.Add(new VpnSession
                            {
                                User = PipeClient.GetString(row, "user"),
                                Domain = PipeClient.GetString(row, "dom"),
                                Seconds = seconds,
                                VpnIp = PipeClient.GetString(row, "vip"),
                                Device = PipeClient.GetString(row, "dev"),
                                PublicIp = PipeClient.GetString(row, "pub"),
                                Auth = PipeClient.GetString(row, "auth"),
                                Tunnel = PipeClient.GetString(row, "tun"),
                                BytesIn = bytesIn,
                                BytesOut = bytesOut
                            });
                        }
                    }
                }
                else
                {
                    // The other branch reads sessions through RemoteAccessNative and takes the
                    // accounting flag from AccountingLog.
                    sessions = RemoteAccessNative.GetVpnSessions(out error);
                    accountingAvailable = AccountingLog.Available;
                    ProtectionEngine protection = engine as ProtectionEngine;
                    if (sessions != null && protection != null && protection.Logins != null)
                    {
                        foreach (VpnSession session in sessions)
                        {
                            string publicIp;
                            DateTime logonTime;
                            // PublicIp is filled from the login records only when the session has
                            // none and VpnLogonOf finds a match for the user and start time.
                            if (string.IsNullOrEmpty(session.PublicIp) && protection.Logins.VpnLogonOf(session.User, session.Start, out publicIp, out logonTime)) session.PublicIp = publicIp;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes the error message with null sessions, so callers must
                // check for null instead of catching.
                error = ex.Message;
                sessions = null;
            }
            return sessions;
        }
    }
}
