/*
 * Builds the Under Attack mode dialog, switches the log view between paused and live, and creates
 * the bottom status bar. ShowUnderAttackDialog reads UnderAttackMode, the license and the
 * traffic-detection settings, then stacks group boxes top to bottom in a modal dialog. It keeps
 * the interactive controls on an AttackDialogState and the dialog and owner form on an
 * AttackDialogContext, so the event handlers attached to the buttons, checkboxes and combos can
 * reach them. TogglePause flips IsShowBlocked and IsShowAllowed together, and RefreshPauseState
 * mirrors that state in the pause button. BuildStatusBar assigns the status labels to form fields,
 * wires hover, click and a 30-second timer, and docks the strip at the bottom.
 */
using System;
using System.Drawing;
using System.Text;
using System.Security.Cryptography;
using System.Security.Principal;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.ServiceProcess;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView {
    public partial class MainForm : Form {
        /// <summary>
        /// Shows the Under Attack dialog modally and refreshes the form's Under Attack state once
        /// it closes. `on` picks between the "running" layout (stop, extend, summary buttons and an
        /// attack report) and the "start" layout (duration combo and start button). `adv` is the
        /// "server" license feature and gates the automatic-start controls.
        /// </summary>
        private void ShowUnderAttackDialog() {
            bool on = UnderAttackMode.Active, adv = LicenseManager.HasFeature("server");
            var context = new AttackDialogContext();
            context.Form = this;
            // The dialog lives on the context object, so its handlers and the finally block below
            // can reach it.
            context.dialog = new Form {Text = "Under Attack mode", ClientSize = new Size(600, 400),
                                      StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                                      MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false};
            // The finally block disposes the dialog even if building the controls throws.
            try {
                var state = new AttackDialogState();
                state.Host = context;
                Color red = Color.FromArgb(180, 0, 0);
                var head = new Label {Left = 14, Top = 12, Width = 572, Height = 30,
                    Font = new Font(Font.FontFamily, 13f, FontStyle.Bold),
                    ForeColor = red,
                    Text = on ? "UNDER ATTACK mode is ON " + UnderAttackMode.UntilText : "Under Attack mode"};
                // While the mode is on, the frame header uses the Auto kind on a red background;
                // otherwise it uses Disabled on the normal text color.
                DialogFrame frame = DialogFrame.Create(context.dialog, "shield", head.Text, "Shuts the doors during an attack - only your own networks and allowed addresses get in.")
                    .WithHeaderKind(on ? Mode2.Auto : Mode2.Disabled).WithBackground(on ? red : DialogFrame.TextColor);
                // These defaults are what the summary code sees when the mode is off: no report
                // and empty user and country lists.
                state.incident3 = null;
                state.attackedUsers = new string[0];
                state.topCountries = new string[0];
                state.since = UnderAttackMode.Since;
                string infoText;
                if (on) {
                    var filter = new AttackFilterHandler();
                    filter.Handlers = state;
                    filter.Host = context;
                    // The filter takes the mode's start time through DateTimeConvert.ToUtc;
                    // MatchesRecent then decides which recorded login failures count.
                    filter.Since = DateTimeConvert.ToUtc(state.since);
                    // If building the report throws, the error is swallowed and incident3 stays
                    // null, so the text below shows "(not available)".
                    try { state.incident3 = BuildStatusReport(engine); } catch { }
                    // the failures the mode is against - only while it is on
                    List<LoginFailure> recent;
                    // The list is copied under the loginFailures lock, so the grouping below runs
                    // on a snapshot outside the lock.
                    lock (loginFailures) recent = loginFailures.Where(filter.MatchesRecent).ToList();
                    // Failures are grouped by user and ranked by CountAttempts, keeping only the
                    // top three. For example, groups with 12, 5, 3 and 1 attempts yield labels for
                    // the first three.
                    state.attackedUsers = recent.Where(x => HasUser(x)).GroupBy(x => UserOf(x)).OrderByDescending(g => CountAttempts(g)).Take(3).Select(g => BuildGroupLabel(g)).ToArray();
                    state.topCountries = recent.Select(x => CountryOf(x)).Where(x => HasText3(x)).GroupBy(x => Identity(x))
                                      .OrderByDescending(g => CountAttempts(g)).Take(3).Select(g => BuildGroupLabel(g)).ToArray();
                    // Three cases: no report gives "(not available)", a Quiet report gives the
                    // quiet sentence, and otherwise BuildAttackSummary's text gets a closing
                    // period.
                    string stLine = state.incident3 == null ? "(not available)" : state.incident3.Quiet ? "quiet so far - no attacks, bans or blocked attempts." : BuildAttackSummary(state.incident3) + ".";
                    string statusLine = state.incident3 != null && state.incident3.Status.Length > 0 ? "\n\n" + state.incident3.Status : "";
                    // The reassurance about untouched ports is added only when a report exists and
                    // its Errors count is zero.
                    string atk = "Every entry: Simple view > What was blocked? (Under Attack banner)." + (state.incident3 != null && state.incident3.Errors == 0 ? " No attempts on the ports Under Attack closes so far - it is working; nobody tried them yet." : "");
                    // The text from DescribeAdminPorts has its first character upper-cased so it
                    // can open a sentence. The whitelist line appends the "UnderAttackKeep"
                    // setting only when that setting is non-empty.
                    infoText = "Since " + state.since.ToString("yyyy-MM-dd HH:mm") + (UnderAttackMode.Why.Length > 0 ? " - " + UnderAttackMode.Why : "") + "\n\n" +
                          char.ToUpperInvariant(UnderAttackMode.DescribeAdminPorts()[0]) + UnderAttackMode.DescribeAdminPorts().Substring(1) + ".\n" + (UnderAttackMode.BlockTools ? "PowerShell and download tools blocked to the internet.\n" : "") +
                          "Admin logins (RDP, SSH, SQL ...) banned at the first failure, mail / VPN logins at half the limit, port scan at 3 ports, 5 web errors, bans of at least a month.\nStill open: LAN, VPN, the whitelist" + (ProtectionSettings.GetString("UnderAttackKeep", "").Length > 0 ? ", " + ProtectionSettings.GetString("UnderAttackKeep", "") : "") + ".\n\nSince it started: " + stLine + statusLine +
                          (state.attackedUsers.Length > 0 ? "\nMost attacked users: " + string.Join(", ", state.attackedUsers) : "") +
                          (state.topCountries.Length > 0 ? "\nTop countries: " + string.Join(", ", state.topCountries) : "") + "\n\n" + atk;
                } else infoText = "For attacks that banning single addresses cannot stop - e.g. a botnet guessing passwords from thousands of addresses. While it is on:\n\n  - the admin doors (RDP, SSH, WinRM, SQL, VNC, SMB) are closed to the internet - LAN, VPN and the whitelist stay open\n  - web, mail and the VPN itself keep running\n  - an address is banned at its first failed login; port scans, web errors and floods are judged stricter; bans last a month\n\nWhen the time is up, everything is put back automatically.";
                // Measures the wrapped height at the label's 572-pixel width and adds 6 pixels of
                // padding.
                int textHeight = TextRenderer.MeasureText(infoText, context.dialog.Font, new Size(572, 0), TextFormatFlags.WordBreak).Height + 6;
                // Height is capped at 230 when on and 180 when off; AutoEllipsis trims text that
                // is taller. For example, a measured 300 while on gives 230.
                var info = new Label {Left = 14, Top = 48, Width = 572,
                    Height = Math.Min(textHeight, on ? 230 : 180),
                    UseMnemonic = false, AutoEllipsis = true,
                    Text = infoText};
                context.dialog.Controls.Add(info);
                // The next group starts below the capped label height. With the 230 cap: 48 + 230
                // + 8 = 286.
                int top = 48 + Math.Min(textHeight, on ? 230 : 180) + 8;
                var now = new GroupBox {Left = 12, Top = top, Width = 576, Height = 84, Text = on ? "Running now" : "Start now"};
                context.dialog.Controls.Add(now);
                state.DurationCombo = null;
                Button start = null;
                // The local address decides the options text further down. The "you stay allowed"
                // wording appears only for a non-null address that is not private.
                state.ProgramFilter = UnderAttackMode.GetLocalAddress();
                state.UseProgramFilter = state.ProgramFilter != null && !NetworkInfo.IsPrivateAddress(state.ProgramFilter);
                if (on) {
                    DateTime? until = UnderAttackMode.Until;
                    now.Controls.Add(new Label {Left = 12, Top = 22, Width = 552, Height = 20, UseMnemonic = false, ForeColor = red,
                        Text = until.HasValue && until.Value == DateTime.MaxValue ? "On until you switch it off."
                             : "On " + UnderAttackMode.UntilText + (until.HasValue ? " (ends " + until.Value.ToString("yyyy-MM-dd HH:mm") + ")" : "") + "."});
                    var stop = new Button {Text = "Stop now", Left = 12, Top = 44, Width = 110, Height = 30};
                    var more = new Button {Text = "4 hours more", Left = 130, Top = 44, Width = 110, Height = 30};
                    var shot = new Button {Text = "Ask AI about this attack", Left = 248, Top = 44, Width = 180, Height = 30};
                    now.Controls.AddRange(new Control[] {stop, more, shot});
                    ToolTips.SetToolTip(stop, "Admin ports open again as before");
                    ToolTips.SetToolTip(more, "Keep the admin ports closed 4 hours longer");
                    // The stop and extend handlers live on the context; the AI summary handler
                    // lives on the state, which holds the gathered report data.
                    stop.Click += context.OnSwitchOffClick;
                    more.Click += context.OnKeepClick;
                    shot.Click += state.OnSummaryClick;
                } else {
                    now.Controls.Add(new Label {Left = 12, Top = 26, AutoSize = true, Text = "How long:"});
                    // DurationCombo exists only in this "start" branch; it stays null while the
                    // mode is on.
                    state.DurationCombo = new ComboBox {Left = 80, Top = 22, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList};
                    state.DurationCombo.Items.AddRange(new object[] {"1 hour", "4 hours", "24 hours", "until I switch it off"});
                    // Index 1 preselects "4 hours".
                    state.DurationCombo.SelectedIndex = 1;
                    start = new Button {Text = "Start Under Attack mode", Left = 256, Top = 18, Width = 200, Height = 30,
                                        BackColor = Color.FromArgb(200, 0, 0), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                                        Font = new Font(Font, FontStyle.Bold)};
                    now.Controls.Add(state.DurationCombo); now.Controls.Add(start);
                    ToolTips.SetToolTip(start, "Close admin ports (RDP, SSH, SMB, SQL) to the internet - LAN, VPN, web and mail keep running");
                    now.Controls.Add(new Label {Left = 12, Top = 56, Width = 552, Height = 20, ForeColor = Color.DimGray, UseMnemonic = false,
                                      Text = "This duration is for starting it by hand now. Automatic starts use their own duration (below)."});
                }
                top += now.Height + 8;
                // Suppressed stays raised while the automatic and option controls are built, and
                // is lowered once the options group is complete.
                state.Suppressed = true;
                // Both are method references handed to the state for its handlers to call.
                state.RevertOnFailure = state.RunInBusyState;
                state.ConfirmAction = context.ValidateClose;
                // automatic starting: two independent switches
                var group = new GroupBox {Left = 12, Top = top, Width = 576, Height = 154, Text = "Start automatically (saved at once)"};
                context.dialog.Controls.Add(group);
                // Without the "server" feature the box is disabled and unchecked whatever AutoOn
                // says, and its text gets "(Pro)" instead of the thresholds.
                state.AutoBlockCheck = new CheckBox {Left = 12, Top = 20, Width = 552, Height = 22, Enabled = adv, Checked = adv && UnderAttackMode.AutoOn, Text = "on a password attack from many addresses" + (adv ? " (20+ addresses in 10 minutes, or one user from 10+)" : " (Pro)")};
                TrafficStatus learn = TrafficStatus.Load();
                DetectionSettings settings = TrafficSettings.Current;
                // Three cases: no saved status means learning has not started, Learning shows the
                // days left, and otherwise detection is active.
                string learnText = learn == null ? "active after the " + settings.LearningDays + "-day learning, which has not started yet"
                                 : learn.Learning ? "active after the " + settings.LearningDays + "-day learning, " + learn.DaysLeftText + " left" : "learned - active";
                state.ScanBanCheck = new CheckBox {Left = 12, Top = 42, Width = 552, Height = 34, CheckAlign = ContentAlignment.TopLeft, TextAlign = ContentAlignment.TopLeft,
                                            Enabled = adv, Checked = settings.InboundFloodEnabled, Text = "on a connection flood or attacker wave (unusual traffic - " + learnText + ")"};
                group.Controls.Add(state.AutoBlockCheck); group.Controls.Add(state.ScanBanCheck);
                group.Controls.Add(new Label {Left = 12, Top = 84, AutoSize = true, Text = "Duration of automatic starts:"});
                state.AutoHoursCombo = new ComboBox {Left = 170, Top = 80, Width = 110, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = adv};
                foreach (int hours in UnderAttackMode.AllowedHours)
                    state.AutoHoursCombo.Items.Add(hours == 1 ? "1 hour" : hours + " hours");
                // Selects AutoHours' position in AllowedHours. If the value is missing, IndexOf
                // returns -1 and Math.Max falls back to the first entry.
                state.AutoHoursCombo.SelectedIndex = Math.Max(0, Array.IndexOf(UnderAttackMode.AllowedHours, UnderAttackMode.AutoHours));
                group.Controls.Add(state.AutoHoursCombo);
                group.Controls.Add(new Label {Left = 12, Top = 108, Width = 552, Height = 40, ForeColor = adv ? Color.DimGray : Color.FromArgb(150, 100, 0), UseMnemonic = false,
                                      Text = adv ? "One duration for both. The unusual-traffic start is the same setting as Security > Detection > Automatic protection... (inbound), which also has its thresholds."
                                                 : "Essentials: the unusual-traffic start is always on, for 4 hours, with the default thresholds (Security > Detection > Automatic protection...). Switching it off, other durations and the password-attack start: Pro."});
                // Handlers are attached only after the initial Checked and SelectedIndex values
                // are set, so building the dialog does not fire them.
                state.AutoBlockCheck.CheckedChanged += state.OnAutoBlockToggled;
                state.ScanBanCheck.CheckedChanged += state.OnScanBanChanged;
                state.AutoHoursCombo.SelectedIndexChanged += state.OnAutoHoursChanged;
                top += group.Height + 8;
                var options = new GroupBox {Left = 12, Top = top, Width = 576, Height = 84, Text = "Options for every start"};
                context.dialog.Controls.Add(options);
                state.BlockToolsCheck = new CheckBox {Left = 12, Top = 20, Width = 552, Height = 22,
                                          Checked = UnderAttackMode.BlockTools, Text = "Also block PowerShell and download tools (certutil, mshta, curl ...) to the internet" + (on ? " (also now)" : "")};
                options.Controls.Add(state.BlockToolsCheck);
                options.Controls.Add(new Label {Left = 12, Top = 44, Width = 552, Height = 34,
                                      ForeColor = state.UseProgramFilter ? Color.FromArgb(0, 110, 40) : Color.DimGray, UseMnemonic = false,
                                      Text = state.UseProgramFilter
                                          ? "You are connected from " + state.ProgramFilter + (state.ProgramFilter.IndexOf(':') >= 0 ? " - this address and its /64 network stay allowed" : " - this address stays allowed") + " when you start it now, so you are not locked out."
                                          : "Stays open: LAN, VPN and the " + ScanExceptionList.Entries.Count + " whitelisted addresses. Working from the internet? Put your address on the whitelist first."});
                state.BlockToolsCheck.CheckedChanged += state.OnBlockToolsChanged;
                top += options.Height + 8;
                state.Suppressed = false;
                // The Cancel result plus CancelButton let Esc close the dialog. ClientSize is
                // recomputed from the stacked height plus 40 pixels for the button row.
                var close = new Button {Text = "Close", Left = 498, Top = top, Width = 90, Height = 30, DialogResult = DialogResult.Cancel};
                context.dialog.Controls.Add(close); context.dialog.CancelButton = close; context.dialog.ClientSize = new Size(600, top + 40);
                frame.AddTrailingButtons(new Control[] {close});
                frame.Layout();
                // Only the "start" layout has a start button; its handler is attached after the
                // frame layout is done.
                if (start != null) start.Click += state.OnStartUnderAttack;
                context.dialog.ShowDialog(this);
            } finally {
                // The dialog is disposed here whether ShowDialog returned or an exception left the
                // try block.
                if (context.dialog != null) context.dialog.Dispose();
            }
            // Runs after every close, whether or not anything changed in the dialog.
            UpdateUnderAttackState();
        }

        /// <summary>
        /// Switches between paused and live. If either flag is set, both are cleared; otherwise
        /// both are set.
        /// </summary>
        private void TogglePause() {
            // IsShowBlocked is cleared only after the rebuild or scroll, so it is still set while
            // those run. The full rebuild happens only when a paint is pending and the log list is
            // visible; otherwise the view just scrolls to the end.
            if (IsShowBlocked || IsShowAllowed) { IsShowAllowed = false; if (IsPaintPending && LogList.Visible) RebuildLogView(); else ScrollLogToEnd(); IsShowBlocked = false; }
            else { IsShowAllowed = true; IsShowBlocked = true; }
            RefreshPauseState();
        }

        // pause button state
        private void RefreshPauseState() {
            // Does nothing until the pause button exists.
            if (pauseButton == null) return;
            int count = 0;
            if (IsShowBlocked) {
                // BanEvents is read under its lock, and only while paused; in live mode the count
                // stays 0.
                lock (BanEvents) count = BanEvents.Count;
            }
            string text;
            if (IsShowBlocked) {
                // For example, 5 queued events give "▶ Resume (5 new)"; a count of zero shows just
                // "▶ Resume".
                text = "▶ Resume" + (count > 0 ? " (" + count + " new)" : "");
            } else {
                text = "Pause";
            }
            // Skips the assignment when the text is already the same.
            if (pauseButton.Text != text) pauseButton.Text = text;
            pauseButton.ForeColor = IsShowBlocked ? Color.FromArgb(0, 90, 160) : SystemColors.ControlText;
            pauseButton.ToolTipText = IsShowBlocked
                ? "The log view is paused - everything is still being recorded.\nClick to go back to live (or press Esc)."
                : "Pause the log view to read it. It stays paused until you press Resume, even if you switch windows.\nEverything keeps being recorded; protection keeps running.";
            UpdateStatusLabels();
        }

        private void BuildStatusBar() {
            // The context keeps the owner form and the strip for the hover handlers attached
            // below.
            var context = new StatusBarContext();
            context.Owner = this;
            var strip = new StatusStrip {Dock = DockStyle.Bottom};
            context.StatusBar = strip;
            StatusLicenseLabel = new ToolStripStatusLabel("");
            // AutoSize is off so the license label keeps a fixed 16-pixel width.
            StatusLicenseLabel.AutoSize = false; StatusLicenseLabel.Width = 16; StatusLicenseLabel.ForeColor = Color.FromArgb(0, 90, 160);
            StatusLicenseLabel.Font = new Font("Consolas", 9f);
            statusLabel = new ToolStripStatusLabel("starting..."); StatusLastLabel = new ToolStripStatusLabel("0 events");
            StatusFilterLabel = new ToolStripStatusLabel("0 bans");
            StatusServiceLabel = new ToolStripStatusLabel("last: -"); StatusServiceLabel.ToolTipText = "age of the last firewall audit event; red = the watcher looks stalled or the Security log is full";
            // active log filter; empty when no filter is set
            StatusAutoBanLabel = new ToolStripStatusLabel(""); StatusAutoBanLabel.ForeColor = Color.FromArgb(0, 90, 160);
            StatusAutoBanLabel.ToolTipText = "Active log filter. Network filters: right-click Log in the tree and click a ticked entry to remove it. Program / address: right-click a log line.";
            StatusFeedLabel = new ToolStripStatusLabel("");
            StatusFeedLabel.Font = new Font(context.StatusBar.Font, FontStyle.Bold);
            StatusRateLabel = new ToolStripStatusLabel("|"); StatusRateLabel.Visible = false;
            StatusClockLabel = new ToolStripStatusLabel("|");
            // The scan and login tooltip texts are seeded before RefreshFilterLabel runs.
            TooltipTexts["Scans"] = "Port scans: 0 (this session)"; TooltipTexts["Logins"] = "Failed logins: 0"; RefreshFilterLabel();
            StatusEventsLabel = new ToolStripStatusLabel(""); StatusEventsLabel.IsLink = false; StatusEventsLabel.Font = new Font(context.StatusBar.Font, FontStyle.Bold);
            StatusEventsLabel.Click += OnShowTipsDialog;
            StatusEventsLabel.MouseEnter += context.OnHoverEnter;
            StatusEventsLabel.MouseLeave += context.OnHoverLeave;
            // Every 30 seconds the timer calls OnResetView. It is kept only through its Tick
            // subscription and is not stored in a field.
            var timer = new System.Windows.Forms.Timer {Interval = 30000};
            timer.Tick += OnResetView;
            timer.Start(); RefreshLicenseStatus();
            // The array order sets the left-to-right order on the strip; StatusRateLabel is added
            // but starts hidden.
            context.StatusBar.Items.AddRange(new ToolStripItem[] {StatusEventsLabel, StatusLicenseLabel, statusLabel, new ToolStripStatusLabel("|"), StatusLastLabel,
                new ToolStripStatusLabel("|"), StatusFilterLabel, new ToolStripStatusLabel("|"), StatusServiceLabel, StatusClockLabel, StatusAutoBanLabel,
                StatusRateLabel, StatusFeedLabel});
            Controls.Add(context.StatusBar);
        }
    }
}
