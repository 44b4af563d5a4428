/*
 * Builds the web-protection status text for the incidents panel and runs two modal settings
 * dialogs: one for reporting banned addresses to AbuseIPDB, and one for connection-flood and
 * web-log protection. RefreshWebProtectionInfo lists the detected web servers and their watched
 * logs. It describes each log through DescribeWebLogStatus, which looks up the engine's WebStatus
 * rows, and then summarises the current settings. Both dialogs copy stored settings into their
 * controls and show the form. They return early on Cancel or when BlockIfViewerMode returns true,
 * and otherwise write back only the values that differ. After saving, ShowWebProtectionDialog
 * calls RefreshWebProtectionInfo when the incidents panel is visible.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Firewall;
using App;
using App.Controls;
using WebFilter;
namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds IncidentsLabel's text from nothing on every call, one line per server, then the
        /// extra logs, the settings summary and, when licensed, the sync line.
        /// </summary>
        private void RefreshWebProtectionInfo()
        {
            // watch carries this form and the detected server list; its Matches method is used
            // further down to filter the extra log entries.
            var watch = new LogWatchState();
            watch.Owner = this;
            var sb = new StringBuilder();
            // Only servers that pass MatchesServerKind are listed here, so this list can be
            // shorter than what WebServers.Detect returns.
            watch.WebServers = WebServers.Detect().Where(MatchesServerKind).ToList();
            foreach (WebServerInfo server in watch.WebServers)
            {
                // An empty Service string drops the service part, e.g. "Title (not running)  -  ",
                // while Service "X" running gives "Title (service X, running)  -  ".
                sb.Append(server.Title + (server.Service.Length > 0 ? " (service " + server.Service + ", " : " (") + (server.Running ? "running" : "not running") + ")  -  ");
                // At most three logs are described and the rest are only counted: five logs give
                // three descriptions followed by " and 2 more". A server with no logs shows its
                // Hint instead.
                sb.AppendLine(server.Logs.Count > 0
                    ? "watching " + string.Join(", ", server.Logs.Take(3).Select(DescribeWebLogStatus).ToArray()) + (server.Logs.Count > 3 ? " and " + (server.Logs.Count - 3) + " more" : "")
                    : "NO ACCESS LOG: " + server.Hint);
            }
            // Entries from the WebLogs setting, as returned by LoginGuard.WebLogList, are shown
            // only when watch.Matches accepts them; each is labelled by BuildPortLabel.
            List<KeyValuePair<string, string>> extraLogs = LoginGuard.WebLogList(ProtectionSettings.WebLogs).Where(watch.Matches).ToList();
            if (extraLogs.Count > 0)
                sb.AppendLine("Also watching: " + string.Join(", ", extraLogs.Select(BuildPortLabel).ToArray()));
            // Exactly one of three lines is added: feature not licensed, web protection off, or
            // the active thresholds. With WebFailures 10 and WebWindowMin 5 the line reads "after
            // 10 errors ... within 5 min". The pattern clause appears only when WebSignatures is
            // on, and the flood part says "off" unless RateBan is set.
            if (!LicenseManager.HasFeature("server"))
                sb.AppendLine("Web server and connection-flood protection are part of the Quametix Pro plan - Help > License.");
            else if (!ProtectionSettings.WebBan)
                sb.AppendLine("Web protection is OFF (Inbound > Web & flood protection).");
            else
                sb.AppendLine("Bans an internet address after " + ProtectionSettings.WebFailures + " errors (400/401/403/404) within " + ProtectionSettings.WebWindowMin + " min"
                    + (ProtectionSettings.WebSignatures ? " - and at once for attack patterns (/.env, /.git, ../, ${jndi:...) and web probes (a 404 for a type this site never serves, e.g. .php on a site without PHP)" : "")
                    + ".  Connection flood: " + (ProtectionSettings.RateBan ? "more than " + ProtectionSettings.RateLimit + " connections/min" : "off")
                    + ".  LAN and whitelisted addresses are never banned.");
            // The sync status line depends only on the "server" feature, so it is shown even when
            // WebBan is off.
            if (LicenseManager.HasFeature("server"))
                sb.AppendLine(CloudflareSync.GetStatusLine());
            // TrimEnd drops the newline left by the last AppendLine, so the label ends without an
            // empty line.
            IncidentsLabel.Text = sb.ToString().TrimEnd();
            // Height is measured with word wrap at the panel width minus 12 px, but never narrower
            // than 300 px, then padded by 12 px and kept at 48 px or more. A 250 px panel is
            // therefore measured as if it were 300 px wide.
            IncidentsLabel.Height = Math.Max(48, TextRenderer.MeasureText(IncidentsLabel.Text, IncidentsLabel.Font, new Size(Math.Max(300, IncidentsPanel.Width - 12), 1000), TextFormatFlags.WordBreak).Height + 12);
        }

        /// <summary>
        /// Returns a one-line status for a log path. It finds the first WebStatus row, split by
        /// SplitPipeFields, that state.MatchesRow accepts, and reads field 1 as lines read, field 2
        /// as lines understood and field 3 as the last request time.
        /// </summary>
        private string DescribeWebLogStatus(string path)
        {
            var state = new LogLineState();
            state.Path = path;
            List<string> status = null;
            try
            {
                // Any exception from reading WebStatus is swallowed; status stays null and the
                // path is reported as starting or as web protection off.
                status = engine.WebStatus;
            }
            catch
            {
            }
            // A missing status list and a list without a matching row lead to the same fallback
            // text.
            string[] row = status != null ? status.Select(SplitPipeFields).FirstOrDefault(state.MatchesRow) : null;
            if (row == null)
                return state.Path + " (" + (ProtectionSettings.WebBan ? "starting..." : "web protection off") + ")";
            // TryParse leaves 0 when a field does not parse, so a malformed count is treated as
            // nothing read.
            long read, understood;
            long.TryParse(row[1], out read);
            long.TryParse(row[2], out understood);
            DateTime last = DateTimeConvert.ParseUnixTicks(row[3]);
            // The zero-read case is handled before the age is computed, so the parsed time is only
            // used once at least one line was read.
            if (read == 0L)
                return state.Path + " (watching - no new request since Quametix started)";
            TimeSpan age = DateTime.UtcNow - last;
            // Age is truncated to whole units: 45 s gives "45 s", 90 s gives "1 min" and 150 min
            // gives "2 h".
            string ago = age.TotalSeconds < 60d ? (int)age.TotalSeconds + " s"
                : age.TotalMinutes < 60d ? (int)age.TotalMinutes + " min"
                : (int)age.TotalHours + " h";
            // Lines that were read but none understood mean the format was not recognised. Which
            // hint follows is decided by a case-insensitive substring test on the path.
            if (understood == 0L)
                return state.Path + " - " + read + " lines read but NONE understood: log format not recognised"
                    + (state.Path.IndexOf("caddy", StringComparison.OrdinalIgnoreCase) >= 0 ? " (set  format json  in the Caddyfile log block)" : " (use W3C, JSON or the combined format)");
            // N0 adds group separators for the current culture, e.g. 12345 becomes "12,345" under
            // an English culture.
            return state.Path + " - " + read.ToString("N0") + " requests read (" + understood.ToString("N0") + " understood), last " + ago + " ago";
        }

        /// <summary>
        /// Builds the reporting dialog inside a using block so the form is disposed on every exit
        /// path, including the early return after Cancel.
        /// </summary>
        private void ShowAbuseReportingDialog()
        {
            using (Form dialog = new Form
            {
                Text = "Report attackers (AbuseIPDB)",
                ClientSize = new Size(560, 400),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false
            })
            {
                // The panel's handlers work on the controls assigned to its fields below, so those
                // fields must be set before the events are wired from OnChanged onward.
                var panel = new AbuseIpDbPanel();
                // The frame is created before the controls are added and only laid out once the
                // buttons are registered with it.
                DialogFrame frame = DialogFrame.Create(dialog, "shield", dialog.Text, "Attackers Quametix bans are reported to AbuseIPDB - so other networks can block them too.");
                dialog.Controls.Add(new Label
                {
                    Left = 12,
                    Top = 10,
                    Width = 536,
                    Height = 74,
                    Text = "When Quametix bans an attacker automatically (port scan, trap port, password guessing, web attack, connection flood), it reports the attacker's address to AbuseIPDB - the public database network operators and firewalls use to recognise abusive addresses. Sent: the attacker's address, the kind of attack, the ports, the count and the time. Never: this computer's address, user names or log lines. Your own network, whitelisted addresses and your VPN servers are never reported."
                });
                // Starts from the stored ReportingEnabled value, which is compared against again
                // when saving.
                panel.EnableCheckBox = new CheckBox
                {
                    Left = 12,
                    Top = 90,
                    Width = 536,
                    Text = "Report the attackers Quametix bans to AbuseIPDB",
                    Checked = AbuseReporter.ReportingEnabled
                };
                dialog.Controls.Add(panel.EnableCheckBox);
                // The radio buttons start from the stored key: an empty key selects reporting
                // through Quametix, a non-empty key selects the user's own account.
                string ownKey = AbuseReporter.OwnKey;
                panel.PrimaryRadio = new RadioButton
                {
                    Left = 30,
                    Top = 118,
                    Width = 510,
                    Text = "Through Quametix - no account needed (reported under the Quametix account)",
                    Checked = ownKey.Length == 0
                };
                dialog.Controls.Add(panel.PrimaryRadio);
                panel.SecondaryRadio = new RadioButton
                {
                    Left = 30,
                    Top = 144,
                    Width = 510,
                    Text = "With my own AbuseIPDB account - reported directly from this computer",
                    Checked = ownKey.Length > 0
                };
                dialog.Controls.Add(panel.SecondaryRadio);
                dialog.Controls.Add(new Label { Left = 48, Top = 173, Width = 80, Text = "API key:" });
                // Prefilled with the stored key and masked; its text is only used when the
                // own-account radio is checked.
                panel.ApiKeyBox = new TextBox
                {
                    Left = 130,
                    Top = 170,
                    Width = 300,
                    Text = ownKey,
                    UseSystemPasswordChar = true
                };
                dialog.Controls.Add(panel.ApiKeyBox);
                panel.CheckButton = new Button { Text = "Test", Left = 438, Top = 168, Width = 80, Height = 26 };
                dialog.Controls.Add(panel.CheckButton);
                panel.StatusLabel = new Label
                {
                    Left = 48,
                    Top = 200,
                    Width = 490,
                    Height = 34,
                    ForeColor = Color.DimGray,
                    Text = "Free account: abuseipdb.com > Register > Account > API > Create Key. Your reports then count for your account and its contributor badge."
                };
                dialog.Controls.Add(panel.StatusLabel);
                // DescribeStatus is read once when the dialog opens and is not refreshed while it
                // is open.
                Label statusText = new Label
                {
                    Left = 12,
                    Top = 244,
                    Width = 536,
                    Height = 70,
                    ForeColor = Color.FromArgb(60, 60, 60),
                    Text = AbuseReporter.DescribeStatus()
                };
                dialog.Controls.Add(statusText);
                // OnChanged must be assigned before the direct call below; that call sets the
                // controls' enabled state from the stored values before the dialog is shown.
                panel.OnChanged = panel.UpdateEnabledState;
                panel.EnableCheckBox.CheckedChanged += panel.HandleToggle;
                panel.SecondaryRadio.CheckedChanged += panel.HandleModeChanged;
                panel.OnChanged();
                panel.CheckButton.Click += panel.CheckApiKey;
                // Each button's DialogResult closes the modal dialog with that result, and
                // ShowDialog returns it.
                Button ok = new Button { Text = "OK", Left = 372, Top = 360, Width = 85, Height = 28, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", Left = 463, Top = 360, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
                dialog.Controls.AddRange(new Control[] { ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                // The trailing buttons are passed as cancel, then ok.
                frame.AddTrailingButtons(new Control[] { cancel, ok });
                frame.IsBare = true;
                frame.Layout();
                // BlockIfViewerMode is evaluated only after OK because of short-circuiting; on
                // Cancel or when it returns true, nothing is saved.
                if (dialog.ShowDialog(this) != DialogResult.OK || BlockIfViewerMode()) return;
                // Own-account mode with an empty key falls back to the Quametix route below,
                // because the key becomes an empty string; this message tells the user about it.
                if (panel.SecondaryRadio.Checked && panel.EnableCheckBox.Checked && panel.ApiKeyBox.Text.Trim().Length == 0)
                    MessageDialogs.Show(this, "No API key entered - reports go through Quametix.", "Report attackers", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The setting is assigned only when the checkbox differs from the stored value.
                if (panel.EnableCheckBox.Checked != AbuseReporter.ReportingEnabled)
                    AbuseReporter.ReportingEnabled = panel.EnableCheckBox.Checked;
                // Choosing the Quametix route stores an empty key, so the old own key is cleared
                // and not kept.
                string key = panel.SecondaryRadio.Checked ? panel.ApiKeyBox.Text.Trim() : "";
                // Own-account mode with a blank box yields "", which equals an already empty
                // stored key, so nothing is written in that case.
                if (key != AbuseReporter.OwnKey)
                    AbuseReporter.OwnKey = key;
                // The change record names one of three states (off, own key, or the built-in
                // route) and is written even when no setting changed.
                SettingsStore.RecordSettingChange("AbuseIPDB reporting: " + (!panel.EnableCheckBox.Checked ? "off" : key.Length > 0 ? "on, own key" : "on, through Quametix"));
            }
        }

        /// <summary>
        /// The form is created outside a using block and stored on host so the options handlers can
        /// reach it; the finally block disposes it.
        /// </summary>
        private void ShowWebProtectionDialog()
        {
            var host = new DialogHost3();
            host.OwnerForm = new Form
            {
                Text = "Web & flood protection",
                ClientSize = new Size(560, 500),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false
            };
            try
            {
                // options keeps a reference to host; its BrowseLogFile and ResetDefaults handlers
                // act on the controls assigned to its fields below.
                var options = new ScanOptionsPanel();
                options.Host = host;
                DialogFrame frame = DialogFrame.Create(host.OwnerForm, "globe", host.OwnerForm.Text, "Bans addresses that flood this computer with connections or attack its web server.");

                GroupBox floodBox = new GroupBox { Text = "Connection flood (any open port)", Left = 12, Top = 10, Width = 536, Height = 92 };
                host.OwnerForm.Controls.Add(floodBox);
                options.FirstCheckBox = new CheckBox
                {
                    Left = 12,
                    Top = 22,
                    Width = 500,
                    Text = "Ban an internet address that opens too many connections",
                    Checked = ProtectionSettings.RateBan
                };
                floodBox.Controls.Add(options.FirstCheckBox);
                floodBox.Controls.Add(new Label { Left = 30, Top = 52, Width = 90, Text = "more than" });
                // Assigning Value outside Minimum..Maximum throws, so the stored RateLimit must
                // lie between 30 and 100000 for the dialog to open.
                options.FirstNumeric = new NumericUpDown
                {
                    Left = 120,
                    Top = 49,
                    Width = 70,
                    Minimum = 30,
                    Maximum = 100000,
                    Value = ProtectionSettings.RateLimit
                };
                floodBox.Controls.Add(options.FirstNumeric);
                floodBox.Controls.Add(new Label { Left = 196, Top = 52, Width = 330, Text = "TCP connections per minute (normal visitors: well below 100)" });

                GroupBox webBox = new GroupBox { Text = "Web server logs", Left = 12, Top = 110, Width = 536, Height = 330 };
                host.OwnerForm.Controls.Add(webBox);
                options.SecondCheckBox = new CheckBox
                {
                    Left = 12,
                    Top = 22,
                    Width = 500,
                    Text = "Ban addresses that probe or attack the web server",
                    Checked = ProtectionSettings.WebBan
                };
                webBox.Controls.Add(options.SecondCheckBox);
                webBox.Controls.Add(new Label { Left = 30, Top = 52, Width = 60, Text = "Ban after" });
                // The stored WebFailures must lie between 3 and 10000 for this Value assignment to
                // succeed.
                options.SecondNumeric = new NumericUpDown
                {
                    Left = 92,
                    Top = 49,
                    Width = 60,
                    Minimum = 3,
                    Maximum = 10000,
                    Value = ProtectionSettings.WebFailures
                };
                webBox.Controls.Add(options.SecondNumeric);
                webBox.Controls.Add(new Label { Left = 158, Top = 52, Width = 150, Text = "errors (400/401/403/404) in" });
                // PortsNumeric holds WebWindowMin, in minutes from 1 to 1440, and the stored value
                // must lie in that range.
                options.PortsNumeric = new NumericUpDown
                {
                    Left = 312,
                    Top = 49,
                    Width = 60,
                    Minimum = 1,
                    Maximum = 1440,
                    Value = ProtectionSettings.WebWindowMin
                };
                webBox.Controls.Add(options.PortsNumeric);
                webBox.Controls.Add(new Label { Left = 378, Top = 52, Width = 60, Text = "minutes" });
                options.ThirdCheckBox = new CheckBox
                {
                    Left = 30,
                    Top = 80,
                    Width = 490,
                    Text = "Ban at once for attack patterns (/.env, /.git/, ../, ${jndi: ...) and web probes",
                    Checked = ProtectionSettings.WebSignatures
                };
                webBox.Controls.Add(options.ThirdCheckBox);
                ToolTips.SetToolTip(options.ThirdCheckBox, "Web probes: a 404 for a file type the site has NEVER served with success - .php on a site without PHP, /wp-admin, /cgi-bin/, .aspx, .jsp ...\nLearned per site; judged only after 200 successful requests. A type served even once is never a probe.");

                // Detect is called again here without the MatchesServerKind filter, so this list
                // can differ from the one in the incidents text.
                List<WebServerInfo> servers = WebServers.Detect();
                webBox.Controls.Add(new Label
                {
                    Left = 12,
                    Top = 110,
                    Width = 512,
                    Height = 70,
                    ForeColor = Color.DimGray,
                    Text = servers.Count != 0
                        ? "Found: " + string.Join(";  ", servers.Select(FormatServerTitle).ToArray())
                        : "No web server found on this computer (IIS, Caddy, nginx, Apache)."
                });
                webBox.Controls.Add(new Label
                {
                    Left = 12,
                    Top = 184,
                    Width = 512,
                    Height = 20,
                    Text = "More access logs - one per line (a file, or a folder: its newest *.log is read):"
                });
                options.PathBox = new TextBox
                {
                    Left = 12,
                    Top = 204,
                    Width = 420,
                    Height = 90,
                    Multiline = true,
                    ScrollBars = ScrollBars.Vertical,
                    Font = new Font("Consolas", 9f)
                };
                // The stored setting is semicolon-separated and shown one entry per line:
                // "C:\a.log;D:\logs" becomes two lines. Empty entries are dropped and each entry
                // is passed through TrimText.
                options.PathBox.Text = string.Join("\r\n", ProtectionSettings.WebLogs.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(TrimText).ToArray());
                webBox.Controls.Add(options.PathBox);
                Button addFile = new Button { Text = "Add file...", Left = 440, Top = 204, Width = 84, Height = 26 };
                webBox.Controls.Add(addFile);
                addFile.Click += options.BrowseLogFile;
                webBox.Controls.Add(new Label
                {
                    Left = 12,
                    Top = 298,
                    Width = 512,
                    Height = 28,
                    ForeColor = Color.FromArgb(160, 90, 0),
                    Text = "Behind a reverse proxy or CDN: whitelist the proxy's addresses - otherwise all visitors look like one address."
                });

                // The Default button runs options.ResetDefaults; nothing is stored until OK.
                Button defaults = new Button { Text = "Default", Left = 12, Top = 456, Width = 85, Height = 28 };
                defaults.Click += options.ResetDefaults;
                Button ok = new Button { Text = "OK", Left = 372, Top = 456, Width = 85, Height = 28, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", Left = 463, Top = 456, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
                host.OwnerForm.Controls.AddRange(new Control[] { defaults, ok, cancel });
                host.OwnerForm.AcceptButton = ok;
                host.OwnerForm.CancelButton = cancel;
                // Default is placed on the leading side, Cancel and OK on the trailing side.
                frame.AddLeadingButtons(new Control[] { defaults }).AddTrailingButtons(new Control[] { cancel, ok });
                frame.IsBare = true;
                frame.Layout();
                // On Cancel or when BlockIfViewerMode returns true, no setting is written; the
                // finally block still disposes the form.
                if (host.OwnerForm.ShowDialog(this) != DialogResult.OK || BlockIfViewerMode()) return;

                // Each setting is compared with the stored value and assigned only when it
                // differs; the NumericUpDown decimals are cast to int first.
                if (options.FirstCheckBox.Checked != ProtectionSettings.RateBan)
                    ProtectionSettings.RateBan = options.FirstCheckBox.Checked;
                if ((int)options.FirstNumeric.Value != ProtectionSettings.RateLimit)
                    ProtectionSettings.RateLimit = (int)options.FirstNumeric.Value;
                if (options.SecondCheckBox.Checked != ProtectionSettings.WebBan)
                    ProtectionSettings.WebBan = options.SecondCheckBox.Checked;
                if ((int)options.SecondNumeric.Value != ProtectionSettings.WebFailures)
                    ProtectionSettings.WebFailures = (int)options.SecondNumeric.Value;
                if ((int)options.PortsNumeric.Value != ProtectionSettings.WebWindowMin)
                    ProtectionSettings.WebWindowMin = (int)options.PortsNumeric.Value;
                if (options.ThirdCheckBox.Checked != ProtectionSettings.WebSignatures)
                    ProtectionSettings.WebSignatures = options.ThirdCheckBox.Checked;
                // This reverses the split used to fill the box: lines are split on CR and LF,
                // trimmed with TrimValue, blank ones dropped, and the rest joined with ";". For
                // example "a.log", a blank line and "b" become "a.log;b".
                string logs = string.Join(";", options.PathBox.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(TrimValue).Where(IsNonEmptyText).ToArray());
                if (logs != ProtectionSettings.WebLogs)
                    ProtectionSettings.WebLogs = logs;
                // The status bar notes when web protection was left off.
                statusLabel.Text = "web & flood protection saved" + (options.SecondCheckBox.Checked ? "" : " (web protection off)");
                // The incidents text is rebuilt only while the panel is visible, so it reflects
                // the saved values at once.
                if (IncidentsPanel.Visible) RefreshWebProtectionInfo();
            }
            finally
            {
                // The form is disposed whether the dialog was confirmed, cancelled or failed while
                // being built.
                if (host.OwnerForm != null) host.OwnerForm.Dispose();
            }
        }
    }
}
