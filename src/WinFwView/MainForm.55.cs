/*
 * Nested helper classes of the main window that hold state for event handlers and deferred UI
 * callbacks. Login and web failures are merged into keyed ListViewItem rows kept in dictionaries
 * on the window. A repeat failure updates its row in place and moves it to the top of its list,
 * and the dictionaries are trimmed once they pass fixed sizes. A ban also clears the current rule
 * group and refreshes the ban list. The alert settings panel writes SMTP and per-event settings
 * through ProtectionSettings and reads the file back to confirm them before closing its dialog.
 * Other holders reset option controls, run whois lookups and supply match predicates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        private sealed partial class LoginFailureReporter
        {
            /// <summary>
            /// Merges one login failure into the login list. A repeat of the same address or
            /// workstation, service and shown user updates the existing row. A new combination
            /// creates a row, which may trigger trimming of the oldest rows.
            /// </summary>
            public void Apply()
            {
                // An empty user on a service starting with "VNC" gets a placeholder. For example,
                // user "" on "VNC Server" shows "(none - VNC password)". Any other user is shown
                // as given.
                string svc = string.IsNullOrEmpty(Failure.User) && Failure.Service.StartsWith("VNC")
                           ? "(none - VNC password)" : Failure.User;
                bool noIp = string.IsNullOrEmpty(Failure.Ip);
                string key = (noIp ? "ws:" + Failure.Workstation : Failure.Ip) + "|" + Failure.Service + "|" + svc;
                // The cleared-log state is only looked up for failures that carry an address, so
                // workstation-only rows are never removed or reset by it.
                string state = noIp ? null : ClearedLoginLog.ClearModeSince(Failure.Ip, Failure.Utc);
                // "removed" drops the failure entirely: no row is created or touched.
                if (state == "removed") return;
                // After a "reset", a new row starts at 0 and shows a note in place of the action
                // text.
                int seenCount = state == "reset" ? 0 : Failure.Count;
                string seenAct = state == "reset" ? "count reset - the next failure counts as 1" : Failure.Action;
                ListViewItem existing;
                if (MainWindow.FailureRows.TryGetValue(key, out existing))
                {
                    existing.Tag = Failure.Time;
                    existing.SubItems[0].Text = Failure.Time.ToString("MM-dd HH:mm:ss");
                    // TryParse leaves c at 0 when the cell is not a number.
                    int c; int.TryParse(existing.SubItems[6].Text, out c);
                    // The count takes the larger of the cell plus one and the failure's own count,
                    // so it never goes down except on a reset. For example, cell "3" with Count 2
                    // becomes "4"; with Count 7 it becomes "7".
                    existing.SubItems[6].Text = state == "reset" ? "0" : Math.Max(c + 1, Failure.Count).ToString();
                    // An empty action keeps an existing "auto-banned" note. A non-empty action, or
                    // any cell not starting with "auto-banned", is overwritten.
                    if (seenAct.Length > 0 || !existing.SubItems[7].Text.StartsWith("auto-banned"))
                        existing.SubItems[7].Text = seenAct;
                    if (state == "reset")
                    {
                        // Reset wins over banned, and banned wins over ignored. If none apply, the
                        // row keeps its current colour and font.
                        existing.ForeColor = Color.DimGray; existing.Font = MainWindow.CardsList.Font;
                    }
                    else if (Failure.Banned)
                    {
                        existing.ForeColor = Color.FromArgb(190, 0, 0);
                        existing.Font = new Font(MainWindow.CardsList.Font, FontStyle.Bold);
                    }
                    else if (Failure.Ignored)
                    {
                        existing.ForeColor = Color.DimGray; existing.Font = MainWindow.CardsList.Font;
                    }
                    // A row that fails the filter stays in FailureRows but not in the list. A
                    // matching row that is not listed is inserted at the top, and one further down
                    // is moved there.
                    if (MainWindow.MatchesLoginFilter(existing))
                    {
                        if (existing.ListView == null) MainWindow.CardsList.Items.Insert(0, existing);
                        else if (existing.Index > 0) { MainWindow.CardsList.Items.Remove(existing); MainWindow.CardsList.Items.Insert(0, existing); }
                    }
                    MainWindow.UpdateLoginSummary();
                    if (Failure.Banned) { MainWindow.CurrentRuleGroup = null; MainWindow.RefreshBanList(); }
                    return;
                }
                // Eight columns, indices 0 to 7: time, address or computer, owner, country,
                // service, user, count and action. These match the indices 6 and 7 used on the
                // update path. Owner and country stay empty when there is no address.
                var item = new ListViewItem(new[] { Failure.Time.ToString("MM-dd HH:mm:ss"),
                    noIp ? "(computer " + Failure.Workstation + ")" : Failure.Ip,
                    noIp ? "" : Whois.Owner(Failure.Ip), noIp ? "" : Whois.Country(Failure.Ip),
                    Failure.Service, svc, seenCount.ToString(), seenAct });
                MainWindow.FailureRows[key] = item;
                // Tag holds the latest failure time. The trimming below casts every Tag in
                // FailureRows to DateTime to order rows by age.
                item.Tag = Failure.Time;
                // Past 6000 entries, the 1000 with the oldest Tag are removed from both the
                // dictionary and the list, so 6001 entries become 5001. The keys are copied with
                // ToList first so the dictionary is not changed while it is being enumerated.
                if (MainWindow.FailureRows.Count > 6000)
                    foreach (string k in MainWindow.FailureRows.OrderBy(kv => (DateTime)kv.Value.Tag).Take(1000).Select(kv => kv.Key).ToList())
                    {
                        ListViewItem old = MainWindow.FailureRows[k];
                        if (old.ListView != null) MainWindow.CardsList.Items.Remove(old);
                        MainWindow.FailureRows.Remove(k);
                    }
                // New rows differ from updates: a row with no address is greyed as well as an
                // ignored one.
                if (state == "reset") item.ForeColor = Color.DimGray;
                else if (Failure.Banned)
                {
                    item.ForeColor = Color.FromArgb(190, 0, 0);
                    item.Font = new Font(MainWindow.CardsList.Font, FontStyle.Bold);
                }
                else if (noIp || Failure.Ignored) item.ForeColor = Color.DimGray;
                // Only rows that match the filter are listed. The visible list is capped at 2000
                // by dropping rows from the bottom, while FailureRows can keep up to 6000.
                if (MainWindow.MatchesLoginFilter(item)) MainWindow.CardsList.Items.Insert(0, item);
                while (MainWindow.CardsList.Items.Count > 2000) MainWindow.CardsList.Items.RemoveAt(MainWindow.CardsList.Items.Count - 1);
                // The arguments 2 and 3 match the owner and country column positions of the row.
                if (!noIp) MainWindow.QueueOwnerLookup(item, Failure.Ip, 2, 3);
                // Column auto-sizing is skipped while the list is hidden or a save is running.
                if (MainWindow.CardsList.Visible && !MainWindow.IsSaving)
                    MainWindow.AutoSizeColumns(MainWindow.CardsList, false);
                MainWindow.UpdateLoginSummary();
                if (Failure.Banned) { MainWindow.CurrentRuleGroup = null; MainWindow.RefreshBanList(); }
            }
        }

        /// <summary>
        /// Holds the dialog form that the alert panel shows messages over and closes by setting
        /// DialogResult.
        /// </summary>
        private sealed class AlertSettingsHolder
        {
            public Form OwnerForm;
        }

        /// <summary>
        /// State shared by the alert settings dialog's handlers. The fields are assigned by the
        /// code that builds the dialog and are only read or used here.
        /// </summary>
        private sealed class AlertSettingsPanel
        {
            public AlertSettingsHolder Host;
            public TableLayoutPanel MainLayout;
            public TableLayoutPanel RowsLayout;
            /// <summary>
            /// Next free row in RowsLayout; AddRow advances it.
            /// </summary>
            public int RowIndex;
            public TextBox SmtpHostBox;
            public TextBox SmtpPortBox;
            public CheckBox TlsCheckBox;
            public TextBox SmtpUserBox;
            public TextBox SmtpPassBox;
            public TextBox FromBox;
            public TextBox ToBox;
            public NumericUpDown BatchMinutesBox;
            public Label TestStatusLabel;
            /// <summary>
            /// Width of the two fixed columns built by CreateGridLayout. SetScriptVisible sets the
            /// last of them to 0 while the script is hidden.
            /// </summary>
            public int ColumnWidth;
            public TableLayoutPanel ColumnsLayout;
            public Label ScriptLabel;
            public Panel ScrollPanel;
            public TableLayoutPanel HeaderLayout;
            /// <summary>
            /// Fill colour for odd-numbered rows in PaintStripe.
            /// </summary>
            public Color StripeColor;
            /// <summary>
            /// Each box's Tag becomes the suffix of its "AlertMail." settings key.
            /// </summary>
            public List<CheckBox> MailCheckBoxes;
            /// <summary>
            /// Each box's Tag becomes the suffix of its "AlertScript." settings key. These boxes
            /// are enabled only while the script text is non-blank.
            /// </summary>
            public List<CheckBox> ScriptCheckBoxes;
            /// <summary>
            /// Invoked by each of the three change handlers below.
            /// </summary>
            public Action OnChanged;
            public LinkLabel ShowScriptLink;
            public Label NoteLabel;
            public TextBox ScriptBox;
            public Label ScriptHintLabel;
            public Action OnDismiss;
            public Action<bool> ScriptModeAction;
            public MainForm MainWindow;

            /// <summary>
            /// Each call adds one auto-sized row. With both controls, left goes in column 0 and
            /// right in column 1. With only right, it goes in column 0 spanning two columns. With
            /// neither, an empty row still uses up the index.
            /// </summary>
            public void AddRow(Control left, Control right)
            {
                RowsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                if (left != null) RowsLayout.Controls.Add(left, 0, RowIndex);
                if (right != null)
                {
                    RowsLayout.Controls.Add(right, left == null ? 0 : 1, RowIndex);
                    if (left == null) RowsLayout.SetColumnSpan(right, 2);
                }
                RowIndex++;
            }

            public void ShowSavedCueBanner(object sender, EventArgs e)
            {
                try
                {
                    // Sends a window message carrying "(saved)" to the password box. Any exception
                    // is swallowed, so a failure leaves the box as it was.
                    MainForm.SendMessageW(SmtpPassBox.Handle, 5377, (IntPtr)1, "(saved)");
                }
                catch
                {
                }
            }

            /// <summary>
            /// Sends a test mail with the unsaved values in the boxes. A missing or non-positive
            /// port becomes 587.
            /// </summary>
            public void SendTestMail(object sender, EventArgs e)
            {
                int port;
                int.TryParse(SmtpPortBox.Text, out port);
                if (port <= 0) port = 587;
                TestStatusLabel.Text = "sending...";
                TestStatusLabel.ForeColor = Color.DimGray;
                // Refresh paints "sending..." before SendMail blocks the UI thread.
                Host.OwnerForm.Refresh();
                // An empty password box falls back to the stored AlertService.Password, just as
                // saving keeps the stored one. A null result means success, and anything else is
                // shown as the error.
                string error = AlertService.SendMail(SmtpHostBox.Text.Trim(), port, TlsCheckBox.Checked, SmtpUserBox.Text.Trim(),
                    SmtpPassBox.Text.Length > 0 ? SmtpPassBox.Text : AlertService.Password,
                    FromBox.Text.Trim(), ToBox.Text.Trim(), "Test",
                    "This is a test from Quametix on " + Environment.MachineName + ". Alerts will arrive like this.", null, null);
                TestStatusLabel.Text = error == null ? "Test mail sent - check the inbox of " + ToBox.Text.Trim() + "." : "Failed: " + error;
                TestStatusLabel.ForeColor = error == null ? Color.FromArgb(0, 120, 0) : Color.FromArgb(190, 0, 0);
            }

            /// <summary>
            /// One wide column that takes the remaining width, plus two fixed columns of
            /// ColumnWidth each.
            /// </summary>
            public TableLayoutPanel CreateGridLayout()
            {
                var layout = new TableLayoutPanel
                {
                    ColumnCount = 3,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Margin = Padding.Empty
                };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ColumnWidth));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ColumnWidth));
                return layout;
            }

            public void PaintStripe(object sender, TableLayoutCellPaintEventArgs e)
            {
                // Only odd rows (1, 3, 5...) are filled, which gives alternating stripes over the
                // normal background.
                if (e.Row % 2 == 1)
                {
                    using (var brush = new SolidBrush(StripeColor))
                    {
                        e.Graphics.FillRectangle(brush, e.CellBounds);
                    }
                }
            }

            public void UpdateRowPadding()
            {
                // The width difference stands for the vertical scrollbar. For example, 17 gives
                // padding of 1 on the left and 16 on the right; 0 gives no padding.
                int scrollBar = Math.Max(0, ScrollPanel.Width - ScrollPanel.ClientSize.Width);
                ColumnsLayout.Padding = new Padding(Math.Min(scrollBar, 1), 0, Math.Max(0, scrollBar - 1), 0);
            }

            public void HandleChanged(object sender, EventArgs e) { OnChanged(); }

            public void HandleEdited(object sender, EventArgs e) { OnChanged(); }

            public void UpdateScriptCheckBoxes()
            {
                // The script boxes are enabled only when the script text is not blank.
                foreach (CheckBox box in ScriptCheckBoxes) box.Enabled = ScriptBox.Text.Trim().Length > 0;
            }

            public void HandleDismiss(object sender, EventArgs e) { OnDismiss(); }

            public void SetScriptVisible(bool show)
            {
                // Layout is suspended so that the visibility and column changes cause a single
                // relayout.
                MainLayout.SuspendLayout();
                ScriptLabel.Visible = NoteLabel.Visible = ScriptBox.Visible = ScriptHintLabel.Visible = show;
                foreach (CheckBox box in ScriptCheckBoxes) box.Visible = show;
                // The same width is set in both layouts so the header stays aligned with the
                // checkbox columns.
                ColumnsLayout.ColumnStyles[2].Width = HeaderLayout.ColumnStyles[2].Width = show ? ColumnWidth : 0;
                ShowScriptLink.Visible = !show;
                MainLayout.ResumeLayout(true);
            }

            public void ShowScriptEditor(object sender, LinkLabelLinkClickedEventArgs e)
            {
                ScriptModeAction(true);
                ScriptBox.Focus();
            }

            public void HandleCheckChanged(object sender, EventArgs e) { OnChanged(); }

            /// <summary>
            /// Saves the alert settings and closes the dialog only after confirming they were
            /// stored. In viewer mode it returns without saving.
            /// </summary>
            public void SaveAlertSettings(object sender, EventArgs e)
            {
                if (MainWindow.BlockIfViewerMode()) return;
                int port;
                int.TryParse(SmtpPortBox.Text, out port);
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                values["AlertSmtpHost"] = SmtpHostBox.Text.Trim();
                // A missing or non-positive port is stored as 587, the same default used by
                // SendTestMail.
                values["AlertSmtpPort"] = (port > 0 ? port : 587).ToString(CultureInfo.InvariantCulture);
                values["AlertSmtpTls"] = TlsCheckBox.Checked ? "1" : "0";
                values["AlertSmtpUser"] = SmtpUserBox.Text.Trim();
                // The password is written, protected, only when the box has text. An empty box
                // leaves the stored password unchanged.
                if (SmtpPassBox.Text.Length > 0) values["AlertSmtpPass"] = AlertService.Protect(SmtpPassBox.Text);
                values["AlertFrom"] = FromBox.Text.Trim();
                values["AlertTo"] = ToBox.Text.Trim();
                values["AlertBatchMin"] = ((int)BatchMinutesBox.Value).ToString(CultureInfo.InvariantCulture);
                values["AlertScript"] = ScriptBox.Text.Trim();
                foreach (CheckBox box in MailCheckBoxes) values["AlertMail." + box.Tag] = box.Checked ? "1" : "0";
                foreach (CheckBox box in ScriptCheckBoxes) values["AlertScript." + box.Tag] = box.Checked ? "1" : "0";
                string problem = null;
                if (!ProtectionSettings.SaveChanges(values, null))
                {
                    problem = ProtectionSettings.lastError;
                }
                else
                {
                    // The file is read back and compared with what was written.
                    Dictionary<string, string> saved = ProtectionSettings.LoadSnapshot();
                    if (saved == null)
                    {
                        problem = "The settings file could not be read back to check the save.";
                    }
                    else
                    {
                        List<string> missing = values.Where(kv =>
                        {
                            string stored;
                            // A key counts as missing if it is absent or differs from the written
                            // value with CR and LF replaced by spaces and trimmed. For example, a
                            // script "a\r\nb" is expected back as "a  b".
                            return !saved.TryGetValue(kv.Key, out stored) || stored != kv.Value.Replace("\r", " ").Replace("\n", " ").Trim();
                        }).Select(kv => kv.Key).ToList();
                        if (missing.Count > 0)
                            problem = "These settings are not in " + ProtectionSettings.FilePath + " after saving: " + string.Join(", ", missing.ToArray());
                    }
                }
                // On any problem the dialog stays open and shows the reason.
                if (problem != null)
                {
                    MessageDialogs.Show(Host.OwnerForm,
                        "The alert settings were NOT saved.\n\n" + problem + "\n\nThe dialog stays open - try OK again. Details: " + SettingsStore.HistoryFilePath,
                        "Alerts - not saved", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                else
                {
                    // Setting DialogResult is what closes the dialog on success.
                    Host.OwnerForm.DialogResult = DialogResult.OK;
                }
            }
        }

        private sealed class ContextMenuHookState
        {
            public ContextMenuStrip Menu;
            public ListView SourceList;

            /// <summary>
            /// Runs while the menu opens. Items whose text starts with "Ask AI" are enabled only
            /// when the list has a selection; other items are left alone.
            /// </summary>
            public void UpdateMenuItems(object sender, System.ComponentModel.CancelEventArgs e)
            {
                bool anySelected = SourceList.SelectedItems.Count > 0;
                foreach (ToolStripItem item in Menu.Items)
                    if (item.Text != null && item.Text.StartsWith("Ask AI")) item.Enabled = anySelected;
            }
        }

        private sealed class LoginFailureRowWriter
        {
            public MainForm Owner;
            public LoginFailure Failure;

            public void ProcessFailure() { Owner.OnLoginFailure(Failure); }

            /// <summary>
            /// Merges one failure into the incidents list. The key is the address plus the result
            /// of ExtractParenthesized on the service.
            /// </summary>
            public void Write()
            {
                string service = MainForm.ExtractParenthesized(Failure.Service);
                string key = Failure.Ip + "|" + service;
                ListViewItem item;
                if (Owner.ItemsByKey.TryGetValue(key, out item))
                {
                    item.SubItems[0].Text = Failure.Time.ToString("MM-dd HH:mm:ss");
                    int count;
                    int.TryParse(item.SubItems[5].Text, out count);
                    // Here the count is column 5. It uses the same rule as the login list: the
                    // larger of the cell plus one and Failure.Count.
                    item.SubItems[5].Text = Math.Max(count + 1, Failure.Count).ToString();
                    item.SubItems[6].Text = Failure.Detail ?? "";
                    // An empty action keeps an existing "auto-banned" note.
                    if (Failure.Action.Length > 0 || !item.SubItems[7].Text.StartsWith("auto-banned"))
                        item.SubItems[7].Text = Failure.Action;
                }
                else
                {
                    item = new ListViewItem(new[] { Failure.Time.ToString("MM-dd HH:mm:ss"),
                        Failure.Ip, Whois.Owner(Failure.Ip), Whois.Country(Failure.Ip),
                        service, Failure.Count.ToString(), Failure.Detail ?? "", Failure.Action });
                    item.Tag = Failure.Time;
                    Owner.ItemsByKey[key] = item;
                    // Private addresses are greyed.
                    if (NetworkInfo.IsPrivateAddress(Failure.Ip)) item.ForeColor = Color.DimGray;
                    // Past 3000 keys, the 500 with the oldest Tag are dropped from ItemsByKey.
                    if (Owner.ItemsByKey.Count > 3000)
                        foreach (string k in Owner.ItemsByKey.OrderBy(kv => (DateTime)kv.Value.Tag).Take(500).Select(kv => kv.Key).ToList())
                            Owner.ItemsByKey.Remove(k);
                }
                // The Tag is refreshed on both paths, so trimming follows each row's latest
                // failure.
                item.Tag = Failure.Time;
                if (Failure.Banned)
                {
                    item.ForeColor = Color.FromArgb(190, 0, 0);
                    item.Font = new Font(Owner.IncidentsList.Font, FontStyle.Bold);
                    Owner.CurrentRuleGroup = null;
                    Owner.RefreshBanList();
                }
                // A null IncidentFilter shows all services; otherwise only rows for that service
                // are listed or moved.
                if (Owner.IncidentFilter == null || Owner.IncidentFilter == service)
                {
                    if (item.ListView == null)
                    {
                        Owner.IncidentsList.Items.Insert(0, item);
                        // The owner lookup is queued only when the row first enters the list.
                        Owner.QueueOwnerLookup(item, Failure.Ip, 2, 3);
                    }
                    else if (item.Index > 0)
                    {
                        Owner.IncidentsList.Items.Remove(item);
                        Owner.IncidentsList.Items.Insert(0, item);
                    }
                    if (Owner.IncidentsPanel.Visible && !Owner.IsSaving) Owner.AutoSizeColumns(Owner.IncidentsList, false);
                }
                Owner.UpdateWebErrorSummary();
            }
        }

        private sealed class LogWatchState
        {
            public List<WebServerInfo> WebServers;
            public MainForm Owner;

            public bool Matches(KeyValuePair<string, string> entry)
            {
                // True when the entry's key is in no web server's Logs and its value matches the
                // incident filter, or there is no filter.
                return !WebServers.Any(server => server.Logs.Contains(entry.Key))
                    && (Owner.IncidentFilter == null || entry.Value == Owner.IncidentFilter);
            }
        }

        private sealed class LogLineState
        {
            public string Path;

            public bool MatchesRow(string[] fields)
            {
                // Needs at least four fields. The first field must equal Path, ignoring case and
                // trailing backslashes, so "C:\Logs\" matches "c:\logs".
                return fields.Length >= 4
                    && string.Equals(fields[0].TrimEnd('\\'), Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class AbuseIpDbPanel
        {
            public CheckBox EnableCheckBox;
            public RadioButton PrimaryRadio;
            public RadioButton SecondaryRadio;
            public TextBox ApiKeyBox;
            public Button CheckButton;
            public Label StatusLabel;
            public Action OnChanged;

            public void UpdateEnabledState()
            {
                // The mode radios follow the enable box. The key box and check button also need
                // the second radio checked.
                PrimaryRadio.Enabled = SecondaryRadio.Enabled = EnableCheckBox.Checked;
                ApiKeyBox.Enabled = CheckButton.Enabled = EnableCheckBox.Checked && SecondaryRadio.Checked;
            }

            public void HandleToggle(object sender, EventArgs e) { OnChanged(); }

            public void HandleModeChanged(object sender, EventArgs e) { OnChanged(); }

            public void CheckApiKey(object sender, EventArgs e)
            {
                StatusLabel.ForeColor = Color.DimGray;
                StatusLabel.Text = "Asking AbuseIPDB...";
                // Refresh paints the status before TestKey blocks the UI thread.
                StatusLabel.Refresh();
                // A blank key is rejected without a call. A null error means the key was accepted.
                string error = ApiKeyBox.Text.Trim().Length == 0 ? "Enter the API key first." : AbuseReporter.TestKey(ApiKeyBox.Text);
                StatusLabel.ForeColor = error == null ? Color.FromArgb(0, 120, 0) : Color.FromArgb(190, 0, 0);
                StatusLabel.Text = error == null ? "✓ AbuseIPDB accepted the key." : "✗ " + error;
            }
        }

        private sealed class DialogHost3
        {
            public Form OwnerForm;
        }

        private sealed class ScanOptionsPanel
        {
            public DialogHost3 Host;
            public CheckBox FirstCheckBox;
            public NumericUpDown FirstNumeric;
            public CheckBox SecondCheckBox;
            public NumericUpDown SecondNumeric;
            public NumericUpDown PortsNumeric;
            public CheckBox ThirdCheckBox;
            public TextBox PathBox;

            public void BrowseLogFile(object sender, EventArgs e)
            {
                using (var dialog = new OpenFileDialog
                {
                    Filter = "Log files (*.log;*.json;*.txt)|*.log;*.json;*.txt|All files|*.*",
                    Title = "Web server access log"
                })
                {
                    // Each chosen file is appended on its own line. A CRLF is added first when the
                    // box has text that does not end in a newline.
                    if (dialog.ShowDialog(Host.OwnerForm) == DialogResult.OK)
                        PathBox.AppendText((PathBox.TextLength > 0 && !PathBox.Text.EndsWith("\n") ? "\r\n" : "") + dialog.FileName + "\r\n");
                }
            }

            public void ResetDefaults(object sender, EventArgs e)
            {
                FirstCheckBox.Checked = true;
                FirstNumeric.Value = 300;
                SecondCheckBox.Checked = true;
                SecondNumeric.Value = 20;
                PortsNumeric.Value = new decimal(DefaultScanPorts);
                ThirdCheckBox.Checked = true;
            }
        }

        private sealed class LoginControls
        {
            public CheckBox EnableCheckBox;
            public NumericUpDown CountNumeric;
            public Label ValueLabel;
            public NumericUpDown WindowNumeric;
            public CheckBox AutoBanCheckBox;
            public CheckBox ScanCheckBox;
            public CheckBox SilentCheckBox;

            /// <summary>
            /// The label is visible only when the count is exactly 1.
            /// </summary>
            public void UpdateValueLabel(object sender, EventArgs e)
            {
                ValueLabel.Visible = CountNumeric.Value == 1;
            }

            public void ResetDefaults(object sender, EventArgs e)
            {
                EnableCheckBox.Checked = true;
                CountNumeric.Value = 5;
                WindowNumeric.Value = 24;
                AutoBanCheckBox.Checked = false;
                ScanCheckBox.Checked = true;
                SilentCheckBox.Checked = false;
            }
        }

        private sealed class ChangeContext
        {
            public MainForm Owner;
            public FirewallChange Change;

            public void Notify()
            {
                // The status text is set first, so it still shows if NotifyFirewallChange throws;
                // that exception is swallowed.
                Owner.statusLabel.Text = "firewall changed outside Quametix - see the log";
                try
                {
                    Owner.NotifyFirewallChange(Change);
                }
                catch
                {
                }
            }
        }

        private sealed class ScanContext
        {
            public MainForm Owner;
            public ScanInfo Scan;
            public bool Silent;

            public void ShowScan() { Owner.PostScanUpdate(Scan, Silent); }

            /// <summary>
            /// Adds one scan row. Today's scans show only the time; older ones show month, day and
            /// time. Slow scans add their duration to the port column. The reason prefix is chosen
            /// with trap first, then repeated knocking, then slow scan.
            /// </summary>
            public void Write()
            {
                var item = new ListViewItem(new[] { Scan.Time.Date == DateTime.Today ? Scan.Time.ToString("HH:mm:ss")
                                  : Scan.Time.ToString("MM-dd HH:mm"),
                    Scan.Ip, Whois.Owner(Scan.Ip), Whois.Country(Scan.Ip),
                    Scan.Ports + (Scan.Slow ? " / " + Scan.Duration : ""),
                    (Scan.Trap ? "trap port, " : Scan.Knock ? "repeated knocking (" + Scan.Attempts + " attempts in " + Scan.Duration + "), "
                     : Scan.Slow ? "slow scan, " : "") + Scan.Action,
                    Scan.PortList ?? "" });
                item.Tag = Scan.Time;
                if (Scan.Lan) item.ForeColor = Color.DimGray;
                // PendingRows keeps every scan row, newest first, including rows the filter hides.
                Owner.PendingRows.Insert(0, item);
                // Past 20000 rows, the tail beyond 20000 is removed from the list and then from
                // PendingRows.
                if (Owner.PendingRows.Count > 20000)
                {
                    foreach (var old in Owner.PendingRows.Skip(20000).ToList())
                        if (old.ListView != null) Owner.ProgramsList.Items.Remove(old);
                    Owner.PendingRows.RemoveRange(20000, Owner.PendingRows.Count - 20000);
                }
                if (Owner.MatchesFilter(item)) Owner.ProgramsList.Items.Insert(0, item);
                Owner.IsDescriptionDirty = true;
                Owner.QueueOwnerLookup(item, Scan.Ip, 2, 3);
                // Silent scans never refresh the ban list.
                if (Scan.Banned && !Silent) Owner.RefreshBanList();
            }
        }

        private sealed class FilterContext2
        {
            public string Pattern;

            public bool Contains3(string text)
            {
                // Checks whether text occurs inside Pattern, not the reverse, ignoring case. For
                // example, Pattern "Remote Desktop" with text "desk" is true.
                return Pattern.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class WhoisLookupRunner
        {
            public MainForm Owner;
            public string Ip;

            public void Start()
            {
                // The lookup blocks whatever thread calls Start. Only the UI updates are posted to
                // the window's thread with BeginInvoke.
                Whois.Info info = Whois.LookupInfo(Ip);
                Owner.BeginInvoke(new Action(() =>
                {
                    Owner.statusLabel.Text = "running";
                    // Lowers the busy count before showing the result.
                    Owner.ChangeBusyCount(false);
                    Owner.ShowWhoisResult(Ip, info);
                }));
            }
        }

        private sealed class StatusForwarder
        {
            public MainForm Owner;
            public string Message;

            public void Forward() { Owner.FilterLogByAddress(Message); }
        }

        private sealed class PacketContext
        {
            public FwEvent SourceEvent;
            public string RuleName;

            public bool MatchesName(FwRule rule)
            {
                // Rule names are compared ignoring case.
                return string.Equals(rule.Name, RuleName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed partial class MatchContext
        {
            public PacketContext Context;
            /// <summary>
            /// Result flag stored next to the PacketContext it was computed from.
            /// </summary>
            public bool Matched;
        }
    }
}
