/*
 * Builds and shows two modal dialogs of the main window, plus a few helpers. The notification
 * settings dialog reads its starting values from the registry and TrayAlerts. It lays its group
 * boxes out top to bottom by measuring wrapped text, and leaves saving to the handler on the Save
 * button. NotifyNewPhishing walks the DNS phishing history, raises a tray notification for each
 * new warned entry after a stored tick marker, then advances that marker. In both dialogs a small
 * holder object carries the form, and a finally block disposes it after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;
using Firewall;

namespace WinFwView {

    public partial class MainForm : Form {

        /// <summary>
        /// Controls sit on a NotificationSettingsDialog whose Owner is the NotifyDialogState, so
        /// the Save and test handlers reach the form and this window through that shared state.
        /// </summary>
        private void ShowNotificationSettings()
        {
            NotifyDialogState state = new NotifyDialogState();
            state.Owner = this;
            // The form is created before the try so the finally can dispose it; its height of 682
            // fits the button row at 642 plus the 28-pixel buttons and 12 pixels of margin, and it
            // grows later if the footer needs more room.
            state.Form = new Form { Text = "Notifications", ClientSize = new Size(600, 682), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
            try {
            NotificationSettingsDialog dlg = new NotificationSettingsDialog();
            dlg.Owner = state;
            Form f = state.Form;
            DialogFrame frame = DialogFrame.Create(f, "bell", f.Text, "Which events show a notification, and when Quametix stays quiet.");
            var intro = new Label { Left = 12, Top = 10, Width = 576, Height = 46, Text = "Quametix shows a notification at the bottom right of the screen when something needs you - also while the window is closed to the notification area. Click it to open the matching page. These settings are for your Windows user." };
            // The intro is measured for its 576-pixel width with word wrapping, plus 4 pixels, so
            // longer text pushes every later group box down instead of being clipped.
            intro.Height = TextRenderer.MeasureText(intro.Text, f.Font, new Size(intro.Width, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 4;
            f.Controls.Add(intro);
            var kinds = new GroupBox { Left = 12, Top = intro.Bottom + 6, Width = 576, Height = 282, Text = "Show a notification when" };
            f.Controls.Add(kinds);
            dlg.CheckBoxes = new Dictionary<string, CheckBox>();
            int y = 22;
            foreach (string key in NotifyKeys) {
                // Kinds that TrayAlerts reports as known are shown with their stored state but
                // disabled, with a suffix and a tooltip, so they cannot be switched off here.
                bool always = TrayAlerts.IsKnownKind(key);
                var cb = new CheckBox { Left = 12, Top = y, Width = 556, Height = 22, Text = GetNotifyDescription(key) + (always ? "  - always shown" : ""), Checked = IsNotifyEnabled(key), Enabled = !always, CheckAlign = ContentAlignment.TopLeft, TextAlign = ContentAlignment.TopLeft };
                // The text is measured 20 pixels narrower than the box to leave room for the check
                // glyph, and the height never drops below 22.
                int textHeight = TextRenderer.MeasureText(cb.Text, f.Font, new Size(cb.Width - 20, int.MaxValue), TextFormatFlags.WordBreak).Height;
                cb.Height = Math.Max(22, textHeight + 6);
                if (always) ToolTips.SetToolTip(cb, "Always shown, also in quiet hours - this cannot be switched off.");
                kinds.Controls.Add(cb);
                // Each box is stored under its key in dlg.CheckBoxes; a repeated key would replace
                // the earlier entry while both boxes stay on screen.
                dlg.CheckBoxes[key] = cb;
                y += cb.Height + 3;
            }
            // y advances by each box height plus a 3-pixel gap, so three one-line boxes sit at 22,
            // 47 and 72, y ends at 97 and the group is 103 pixels high.
            kinds.Height = y + 6;
            // PickerFactory is created once and kept in the field, so all three pickers here and
            // later calls use the same factory.
            if (PickerFactory == null) PickerFactory = new Func<int, DateTimePicker>(CreateTimePicker);
            Func<int, DateTimePicker> makePicker = PickerFactory;
            var summary = new GroupBox { Left = 12, Top = kinds.Bottom + 8, Width = 576, Height = 76, Text = "Daily summary" };
            f.Controls.Add(summary);
            dlg.SummaryCheck = new CheckBox { Left = 12, Top = 24, Width = 200, Height = 22, Text = "Show a daily summary at", Checked = ReadRegistryInt("NotifySummary", 0) != 0 };
            summary.Controls.Add(dlg.SummaryCheck);
            // Each stored time string goes through ParseQuietTime with its own fallback number,
            // and the factory turns the result into a picker placed beside its check box.
            dlg.SummaryTime = makePicker(ParseQuietTime(ReadRegistryString("NotifySummaryAt", "18:00"), 1080));
            dlg.SummaryTime.Left = 214; dlg.SummaryTime.Top = 22;
            summary.Controls.Add(dlg.SummaryTime);
            summary.Controls.Add(new Label { Left = 30, Top = 50, Width = 538, Height = 20, ForeColor = Color.DimGray, Text = "attacks blocked, attackers banned, password attacks" });
            var quiet = new GroupBox { Left = 12, Top = summary.Bottom + 8, Width = 576, Height = 90, Text = "Quiet hours" };
            f.Controls.Add(quiet);
            dlg.QuietCheck = new CheckBox { Left = 12, Top = 24, Width = 150, Height = 22, Text = "Quiet hours from", Checked = ReadRegistryInt("NotifyQuiet", 0) != 0 };
            quiet.Controls.Add(dlg.QuietCheck);
            dlg.QuietFromPicker = makePicker(ParseQuietTime(ReadRegistryString("NotifyQuietFrom", "22:00"), 1320));
            dlg.QuietFromPicker.Left = 164; dlg.QuietFromPicker.Top = 22;
            quiet.Controls.Add(dlg.QuietFromPicker);
            quiet.Controls.Add(new Label { Left = 240, Top = 26, Width = 24, Height = 20, Text = "to" });
            dlg.QuietToPicker = makePicker(ParseQuietTime(ReadRegistryString("NotifyQuietTo", "07:00"), 420));
            dlg.QuietToPicker.Left = 266; dlg.QuietToPicker.Top = 22;
            quiet.Controls.Add(dlg.QuietToPicker);
            var quietNote = new Label { Left = 12, Top = 50, Width = 556, Height = 34, ForeColor = Color.DimGray, Text = "Notifications and questions about programs going online wait until the end; only Under Attack mode, quarantines / the outbound lockdown and a stopped protection service are shown." };
            quietNote.Height = Math.Max(34, TextRenderer.MeasureText(quietNote.Text, f.Font, new Size(quietNote.Width, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 4);
            quiet.Controls.Add(quietNote);
            quiet.Height = quietNote.Bottom + 6;
            // Changed is assigned before both check boxes get handlers and is invoked once right
            // away, so the controls start consistent with the values just loaded, before any
            // click.
            dlg.Changed = new Action(dlg.UpdateTimeEnablement);
            dlg.SummaryCheck.CheckedChanged += dlg.OnChangedClicked;
            dlg.QuietCheck.CheckedChanged += dlg.OnChangedChecked;
            dlg.Changed();
            var duration = new GroupBox { Left = 12, Top = quiet.Bottom + 8, Width = 576, Height = 76, Text = "How long a notification stays" };
            f.Controls.Add(duration);
            duration.Controls.Add(new Label { Left = 12, Top = 26, Width = 150, Height = 20, Text = "Show each notification for" });
            dlg.DurationBox = new ComboBox { Left = 164, Top = 22, Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
            dlg.CurrentDuration = TrayAlerts.GetMessageDuration();
            if (NextIndex == null) NextIndex = new Func<int, int>(IdentityInt);
            // DelaySteps plus the current duration, with Distinct keeping that value once when it
            // is already a step; labels use whole minutes from 60 seconds on, so 30 gives "30
            // seconds", 90 gives "1 minute" and 120 gives "2 minutes".
            foreach (int seconds in TrayAlerts.DelaySteps.Concat(new int[] { dlg.CurrentDuration }).Distinct().OrderBy(NextIndex))
                dlg.DurationBox.Items.Add(seconds >= 60 ? (seconds / 60) + " minute" + (seconds >= 120 ? "s" : "") : seconds + " seconds");
            if (PreviousIndex == null) PreviousIndex = new Func<int, int>(IdentityValue);
            // The same list is rebuilt to find where the current duration sits, and that index
            // selects its entry; this holds only while both orderings yield the same sequence that
            // filled the items.
            dlg.DurationBox.SelectedIndex = TrayAlerts.DelaySteps.Concat(new int[] { dlg.CurrentDuration }).Distinct().OrderBy(PreviousIndex).ToList().IndexOf(dlg.CurrentDuration);
            duration.Controls.Add(dlg.DurationBox);
            duration.Controls.Add(new Label { Left = 12, Top = 50, Width = 556, Height = 20, ForeColor = Color.DimGray, Text = "Windows' own setting for your user - it applies to the notifications of all programs (Windows default: 5 seconds)." });
            var footer = new Label { Left = 12, Top = duration.Bottom + 6, Width = 576, Height = 44, ForeColor = Color.DimGray, Text = "The same kind is shown at most once every 10 minutes (single bans: 5); repeats are bundled (\"3 more attackers banned\"). Nothing appears? Windows Settings > System > Notifications: allow them for Quametix; Focus assist / Do not disturb holds them back." };
            footer.Height = TextRenderer.MeasureText(footer.Text, f.Font, new Size(footer.Width, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 4;
            f.Controls.Add(footer);
            var test = new Button { Text = "Send a test notification", Left = 12, Top = 642, Width = 170, Height = 28 };
            var save = new Button { Text = "Save", Left = 406, Top = 642, Width = 85, Height = 28 };
            var cancel = new Button { Text = "Cancel", Left = 503, Top = 642, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
            // When the wrapped footer reaches within 10 pixels of the button row, the dialog and
            // all three buttons move down by the difference: a footer ending at 650 gives 650 + 10
            // - 642 = 18, a height of 700 and buttons at 660.
            int grow = footer.Bottom + 10 - test.Top;
            if (grow > 0) {
                f.ClientSize = new Size(f.ClientSize.Width, f.ClientSize.Height + grow);
                test.Top += grow; save.Top += grow; cancel.Top += grow;
            }
            f.Controls.AddRange(new Control[] { test, save, cancel });
            f.CancelButton = cancel; f.AcceptButton = save;
            // The buttons are handed to the frame and Layout runs only after every control exists,
            // so the frame arranges the final set.
            frame.AddLeadingButtons(new Control[] { test }).AddTrailingButtons(new Control[] { cancel, save });
            frame.IsResizable = true;
            frame.Layout();
            // Click handlers are attached last, once every control they read is in place.
            test.Click += state.OnTestClick;
            save.Click += dlg.SaveSettings;
            // Escape and the Cancel button close the dialog through the cancel button's
            // DialogResult.
            f.ShowDialog(this);
            } finally { if (state.Form != null) state.Form.Dispose(); }
        }
        /// <summary>
        /// Returns at once when TrayAlerts is not attached, so no history is read and the marker
        /// does not move.
        /// </summary>
        private void NotifyNewPhishing()
        {
            if (!TrayAlerts.Attached) return;
            long seen;
            // A missing or unparsable PhishSeen leaves seen at 0, and the clamp below limits the
            // look-back to the last 12 hours, so an old or absent marker never replays older
            // warnings.
            long.TryParse(ReadRegistryString("PhishSeen", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out seen);
            seen = Math.Max(seen, DateTime.UtcNow.AddHours(-12d).Ticks);
            long newest = seen;
            // Only entries newer than the marker whose warn value is a boxed true count, and the
            // host must also scan as a warning with PhishChecks.ScanHost now, otherwise it is
            // skipped silently.
            foreach (Dictionary<string, object> entry in DnsPhishMonitor.LoadHistory()) {
                long t;
                // An entry without a "t" key, or with a value that does not parse, gets time 0 and
                // never passes the newer-than-marker test.
                long.TryParse(Convert.ToString(entry.ContainsKey("t") ? entry["t"] : "0", CultureInfo.InvariantCulture), out t);
                bool warn = entry.ContainsKey("warn") && entry["warn"] is bool && (bool)entry["warn"];
                if (t > seen && warn) {
                    string site = Convert.ToString(entry["name"]);
                    if (PhishChecks.ScanHost(site).Warn) {
                        string brand = Convert.ToString(entry.ContainsKey("brand") ? entry["brand"] : "");
                        // The brand sentence is added only for a non-empty brand; clicking the
                        // notice runs ResetFilterAndFocus.
                        TrayAlerts.Notify("phishing", "Possible phishing site: " + site, (brand.Length > 0 ? "It pretends to be " + brand + ". " : "") + "Do not enter passwords or card details there. Click to block it.", ToolTipIcon.Warning, new Action(ResetFilterAndFocus));
                    }
                }
                // newest tracks every entry's time, warned or not, so quiet entries also advance
                // the marker and are not looked at again.
                newest = Math.Max(newest, t);
            }
            // The marker is written only when it moved forward: with seen twelve hours ago and the
            // newest entry one hour ago, that entry's ticks become PhishSeen and the next run
            // starts after it.
            if (newest > seen) WriteRegistryString("PhishSeen", newest.ToString(CultureInfo.InvariantCulture));
        }
        private void ShowPhishingWarnings()
        {
            // Opening the list records the current UTC ticks under PhishAck before anything is
            // built.
            WriteRegistryString("PhishAck", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            IconIndex = -1;
            DialogHolder4 holder = new DialogHolder4();
            holder.Window = new Form { Text = "Phishing warnings", ClientSize = new Size(900, 480), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, ShowInTaskbar = false };
            try {
            PhishingControls ui = new PhishingControls();
            ui.Dialog = holder;
            ui.Owner = this;
            Form f = holder.Window;
            f.Font = DialogFrame.Body;
            f.BackColor = Color.White;
            f.ForeColor = DialogFrame.TextColor;
            ui.SiteList = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false, MultiSelect = false, ShowItemToolTips = true };
            ui.SiteList.Columns.Add("Time", 120);
            ui.SiteList.Columns.Add("Site", 250);
            ui.SiteList.Columns.Add("Why", 330);
            ui.SiteList.Columns.Add("Program", 110);
            ui.SiteList.Columns.Add("Status", 80);
            ActionBar bar = DialogFrame.CreateBar();
            // Both buttons start disabled; UpdateButtons is attached to selection changes further
            // down.
            ui.BlockButton = new Button { Text = "Block this site", Width = 130, Height = 28, Enabled = false };
            ui.UnblockButton = new Button { Text = "Unblock", Width = 100, Height = 28, Enabled = false };
            var ask = new Button { Text = "Ask AI", Width = 90, Height = 28 };
            var close = new Button { Text = "Close", Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
            bar.AddLeft(ask);
            bar.AddRight(ui.BlockButton);
            bar.AddRight(ui.UnblockButton);
            bar.AddRight(close);
            ToolTips.SetToolTip(ui.BlockButton, "This site name no longer opens - in every browser and program on this computer");
            ToolTips.SetToolTip(ui.UnblockButton, "Allow the site again");
            // The initial Checked value is set before the strict handler is attached, so this
            // assignment raises no change handling for the box.
            ui.StrictCheck = new CheckBox { Dock = DockStyle.Top, Height = 30, Padding = new Padding(12, 6, 12, 0), Checked = HostsBlocker.StrictOn, Text = "Strict protection: block free file hosting phishing links use (storage.googleapis.com, IPFS ...) and warn about free web hosting (*.web.app, *.pages.dev ...)" };
            ToolTips.SetToolTip(ui.StrictCheck, "Almost every phishing mail links to free file hosting today. Office PCs rarely need it - but some websites load\nimages from it and some programs their updates: if something stops working, Unblock that name here.");
            ui.OnlineCheck = new CheckBox { Dock = DockStyle.Top, Height = 28, Padding = new Padding(12, 4, 12, 0), Checked = ReputationChecker.IsEnabled, Text = "Check new sites online: phishing list (phishunt.io), Cloudflare / Quad9 filters, and how old the site is" };
            ToolTips.SetToolTip(ui.OnlineCheck, "Only the site's NAME is sent (e.g. example.com) - never the address after it, never who opened it.\nCatches phishing sites whose name looks harmless: known ones (lists) and brand-new ones (registered days ago).");
            ui.OnlineCheck.CheckedChanged += ui.OnOnlineCheckChanged;
            // The Fill list is added first; WinForms docks the last-added controls first, so the
            // header, bar and check boxes claim their edges and the list takes the space left.
            f.Controls.Add(ui.SiteList);
            f.Controls.Add(ui.StrictCheck);
            f.Controls.Add(ui.OnlineCheck);
            f.Controls.Add(bar);
            f.CancelButton = close;
            OptionCard header = DialogFrame.CreateHeader("shield", f.Text, "Sites a program on this computer opened that look like phishing - by their name. Never enter passwords there.");
            // The header height is computed for the current client width before FitToScreen runs.
            header.Height = header.GetPreferredHeight(f.ClientSize.Width);
            f.Controls.Add(header);
            DialogFrame.ApplyTheme(f);
            DialogFrame.FitToScreen(f);
            // Changed reloads the sites; Suppress is cleared before the strict handler is attached
            // and before the first load.
            ui.Changed = new Action(ui.LoadSites);
            ui.Suppress = false;
            ui.StrictCheck.CheckedChanged += ui.OnStrictChanged;
            ui.SelectedName = new Func<string>(ui.GetSelectedSiteName);
            ui.SiteList.SelectedIndexChanged += ui.UpdateButtons;
            ui.BlockButton.Click += ui.BlockSite;
            ui.UnblockButton.Click += ui.UnblockSite;
            ask.Click += ui.ExplainPhishing;
            // This first call fills the list before the dialog is shown.
            ui.Changed();
            f.ShowDialog(this);
            } finally { if (holder.Window != null) holder.Window.Dispose(); }
        }
        private static string CurrentUser {
            get { return Environment.UserDomainName + "\\" + Environment.UserName; }
        }
        private static bool TryGetSiteInfo(Finding finding, out string name, out string detail, out int port)
        {
            // The outputs are set first because the && below can stop at a null finding and every
            // out parameter must still be assigned; that path returns false with null name and
            // detail and port 0.
            name = detail = null;
            port = 0;
            // The finding's Severity and Status are passed as they stand to
            // ApprovalStore.ParseServiceLine, whose result is returned.
            return finding != null && ApprovalStore.ParseServiceLine(finding.Severity, finding.Status, out name, out detail, out port);
        }
        private static string FindConnectionPath(int port, string protocol)
        {
            // The filter carries port and protocol so its MatchesListener method can serve as the
            // FirstOrDefault predicate.
            ConnectionFilter filter = new ConnectionFilter();
            filter.Port = port;
            filter.Protocol = protocol;
            try {
                // Returns the path of the first matching connection; no match, a null path or any
                // exception while listing all give an empty string, so callers never receive null.
                Conn conn = Connections.List().FirstOrDefault(new Func<Conn, bool>(filter.MatchesListener));
                return conn == null ? "" : (conn.Path ?? "");
            } catch { return ""; }
        }
    }
}
