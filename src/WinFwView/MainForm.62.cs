/*
 * Holds the small helper types that the main window's pending-decisions view and its dialogs
 * attach their event handlers and filters to. ProgramCard lays out one card for a stopped program
 * from top to bottom and turns its buttons into decisions saved through the owner form.
 * DialogContext and the notice classes route clicks back into MainForm. ActivityFilter,
 * ProgramMatcher and WarningFilter are predicates over status entries. The password and update
 * classes hold dialog controls and talk to the background service. The update check runs on a
 * worker thread and returns to the dialog thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text;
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
        /// Asks for a new layout of the cards once the panel's width no longer matches them.
        /// </summary>
        private sealed partial class PendingDecisionsPanel
        {
            /// <summary>
            /// Compares the first card's width with the panel's inner width and calls OnChanged
            /// only when they differ by more than the scaled 40-pixel threshold. With a 600-pixel
            /// client width, 20 pixels of horizontal padding and a threshold of 40, the target is
            /// 580: a 530-pixel card triggers a relayout, and a 560-pixel card does not.
            /// </summary>
            public void CheckLayout(object sender, EventArgs e)
            {
                // Hidden or minimized windows give no meaningful widths, and an empty panel has no
                // Controls[0] to measure.
                if (!Handler.OwnerForm.Visible || Handler.OwnerForm.WindowState == FormWindowState.Minimized || CardPanel.Controls.Count == 0) return;
                if (Math.Abs(CardPanel.Controls[0].Width - (CardPanel.ClientSize.Width - CardPanel.Padding.Horizontal)) > Theme.ScaleToPixels(40f)) OnChanged();
            }

            /// <summary>
            /// Case-sensitive match on the exact state string "active".
            /// </summary>
            private static bool IsActive(ProgramState entry)
            {
                return entry.State == "active";
            }

            /// <summary>
            /// Key selector that exposes the entry's CreatedUtc.
            /// </summary>
            private static DateTime CreatedAt(ProgramState entry)
            {
                return entry.CreatedUtc;
            }
        }

        /// <summary>
        /// Card for one stopped program: labels stacked from the top, a details toggle and
        /// the decision buttons.
        /// </summary>
        private sealed class ProgramCard
        {
            public Panel Surface;
            public int LeftMargin;
            /// <summary>
            /// AddLabel places each label at CursorY and then advances it by the label's height, so
            /// labels stack in call order with no gap unless the caller moves CursorY.
            /// </summary>
            public int CursorY;
            public int ContentWidth;
            public string ProgramName;
            public bool IsScript;
            public Label DetailsLabel;
            public LinkLabel DetailsLink;
            public CheckBox TrustCheck;
            /// <summary>
            /// Every button created through AddButton is appended here.
            /// </summary>
            public List<Button> ActionButtons;

            /// <summary>
            /// When set, OnAllow also writes a trust entry and a behaviour record before saving the
            /// decision.
            /// </summary>
            public bool IsTrusted;

            /// <summary>
            /// ToggleDetails moves each of these controls by the details height whenever the
            /// details label is shown or hidden.
            /// </summary>
            public List<Control> DetailControls;
            public MainForm OwnerForm;
            /// <summary>
            /// Supplies the path, script, hash, reason and notes used by the decision handlers and
            /// the help text.
            /// </summary>
            public ProgramState Rule5;
            public Form ParentForm;
            /// <summary>
            /// Called with the entry and a one-line summary, only after SaveDecision returns true.
            /// </summary>
            public Action<ProgramState, string> OnAction;

            /// <summary>
            /// Draws the rounded outline, then fills a rounded 10-pixel strip on the left in the
            /// selected colour. It then paints white over the right part of that strip, leaving a
            /// thin accent bar with only its left corners rounded.
            /// </summary>
            public void PaintBorder(object sender, PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The half-pixel inset keeps the one-pixel pen on whole pixels and inside the
                // surface.
                GraphicsPath path = Theme.CreateRoundedPath(new RectangleF(0.5f, 0.5f, (float)(Surface.Width - 1.5f), (float)(Surface.Height - 1.5f)), Theme.ScaleToPixels(8f));
                try
                {
                    using (Pen pen = new Pen(DialogFrame.DisabledFill))
                    {
                        graphics.DrawPath(pen, path);
                    }
                }
                finally
                {
                    if (path != null) ((IDisposable)path).Dispose();
                }
                path = Theme.CreateRoundedPath(new RectangleF(0.5f, 0.5f, (float)(Theme.ScaleToPixels(10f)), (float)(Surface.Height - 1.5f)), Theme.ScaleToPixels(8f));
                try
                {
                    using (SolidBrush brush = new SolidBrush(Theme.SelectedColor))
                    {
                        graphics.FillPath(brush, path);
                    }
                }
                finally
                {
                    if (path != null) ((IDisposable)path).Dispose();
                }
                using (SolidBrush brush = new SolidBrush(Color.White))
                {
                    // Covers x from 5 to 11 scaled pixels, which hides the strip's rounded right
                    // edge.
                    graphics.FillRectangle(brush, Theme.ScaleToPixels(5f), 1, Theme.ScaleToPixels(6f), Surface.Height - 2);
                }
            }

            public Label AddLabel(string text, System.Drawing.Font font, Color color)
            {
                Label label = new Label { Left = LeftMargin, Top = CursorY, Width = ContentWidth, AutoSize = false, Font = font, ForeColor = color, BackColor = Color.Transparent, UseMnemonic = false, Text = text };
                // Measures with word wrap at ContentWidth and unbounded height, so the label is
                // exactly as tall as its wrapped text; NoPrefix and UseMnemonic false keep '&'
                // literal.
                label.Height = TextRenderer.MeasureText(text, font, new Size(ContentWidth, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
                Surface.Controls.Add(label);
                CursorY += label.Height;
                return label;
            }

            /// <summary>
            /// Starting and Stopped styles get a bold 9-point font and the others get the body
            /// font. The width is computed after styling because it depends on the style. Left and
            /// Top are left at their defaults, so the caller must position the button.
            /// </summary>
            public Button AddButton(string text, Phase style, string toolTip)
            {
                Button button = new Button { Text = text, Height = Theme.ScaleToPixels(34f), Font = style == Phase.Starting || style == Phase.Stopped ? Theme.GetCachedFont(9f, FontStyle.Bold) : DialogFrame.Body };
                DialogFrame.StyleButton(button, style);
                button.Width = DialogFrame.ButtonWidth(button, style);
                MainForm.ToolTips.SetToolTip(button, toolTip);
                Surface.Controls.Add(button);
                ActionButtons.Add(button);
                return button;
            }

            public bool IsBelowLink(Control control)
            {
                // True only for controls strictly below the link's top, never for the link or the
                // details label themselves.
                return control != DetailsLink && control != DetailsLabel && control.Top > DetailsLink.Top;
            }

            public void ToggleDetails(object sender, LinkLabelLinkClickedEventArgs e)
            {
                bool show = !DetailsLabel.Visible;
                // Computed from the label's current height, which does not change with visibility,
                // so showing and then hiding moves everything by the same amount. For example, a
                // 60-pixel label at scale 1 shifts every detail control and the surface height by
                // 68.
                int shift = DetailsLabel.Height + Theme.ScaleToPixels(8f);
                // Re-anchors the label under the link on every toggle, so it follows the link
                // wherever the link now sits.
                DetailsLabel.Top = DetailsLink.Top + DetailsLink.PreferredHeight + Theme.ScaleToPixels(4f);
                DetailsLabel.Visible = show;
                foreach (Control control in DetailControls) control.Top += show ? shift : -shift;
                Surface.Height += show ? shift : -shift;
                DetailsLink.Text = show ? "Hide details" : "Show details";
                Surface.Invalidate();
            }

            /// <summary>
            /// Does nothing in viewer mode. For a trusted script, TrustScript gets the script and
            /// its hash; otherwise the program path is trusted with its file hash. The behaviour
            /// record uses "ANY" as the hash when any version is allowed. Trust is written before
            /// SaveDecision, so it remains even when SaveDecision returns false.
            /// </summary>
            public void OnAllow(object sender, EventArgs e)
            {
                if (OwnerForm.BlockIfViewerMode()) return;
                if (IsTrusted)
                {
                    // A card without a trust checkbox counts as unchecked.
                    bool anyVersion = TrustCheck != null && TrustCheck.Checked;
                    if (IsScript) TrustList.TrustScript(Rule5.Label, Rule5.Script, Rule5.Hash, anyVersion); else TrustList.AddTrustEntry(Rule5.Label, false, new Func<string, string>(TrafficMonitor.GetFileHash));
                    TrustList.RecordBehaviour(Rule5.Detail, IsScript ? Rule5.Script : Rule5.Label, IsScript ? (anyVersion ? "ANY" : Rule5.Hash) : TrafficMonitor.GetFileHash(Rule5.Label));
                }
                // The summary reads, for example, "yours - allowed and trusted: name (script
                // display name)"; the parenthesised part appears only for scripts.
                if (OwnerForm.SaveDecision(Rule5, "released", ParentForm)) OnAction(Rule5, "yours - allowed" + (IsTrusted ? " and trusted" : "") + ": " + ProgramName + (IsScript ? " (" + MainForm.GetDisplayName(Rule5) + ")" : ""));
            }

            public void OnStop(object sender, EventArgs e)
            {
                // Saves the "script" decision, which stops the script rather than the program;
                // OnAction runs only if the save succeeds.
                if (OwnerForm.SaveDecision(Rule5, "script", ParentForm)) OnAction(Rule5, "stopped only the script " + MainForm.GetDisplayName(Rule5) + " - " + ProgramName + " may reach the internet again");
            }

            public void OnKeep(object sender, EventArgs e)
            {
                // Saves the "kept" decision; OnAction runs only if the save succeeds.
                if (OwnerForm.SaveDecision(Rule5, "kept", ParentForm)) OnAction(Rule5, "kept blocked: " + ProgramName);
            }

            public void OnShowHelp(object sender, LinkLabelLinkClickedEventArgs e)
            {
                // Script cards add Version as the script, Notes as the command line and Hash as
                // the script hash. Every card adds Source as the reason, Target as the program
                // hash and then the current status text.
                OwnerForm.OpenAskAi("Quametix stopped this program because of its outbound traffic. Is it likely malware or a false alarm, how can I check it, and what should I decide?",
                     "Program: " + Rule5.Label + (IsScript ? Environment.NewLine + "Script: " + Rule5.Version + Environment.NewLine + "Command line: " + Rule5.Notes + Environment.NewLine + "Script SHA-256: " + Rule5.Hash : "") + Environment.NewLine + "Reason: " + Rule5.Source + Environment.NewLine + "Program SHA-256: " + Rule5.Target + Environment.NewLine + Environment.NewLine + TrafficMonitor.BuildStatusText(true),
                     ParentForm);
            }
        }

        /// <summary>
        /// Holds the owner form and entry that DialogContext's handlers act on.
        /// </summary>
        private sealed class QuarantineContext
        {
            public MainForm Owner;
            public ProgramState Program;
        }
        private sealed class DialogContext
        {
            public QuarantineContext Context;
            public Form Dialog;

            public void OnAllowed(object sender, EventArgs e)
            {
                // The dialog closes only when ReleaseProgram returns true, so on failure it stays
                // open for another attempt.
                if (Context.Owner.ReleaseProgram(Context.Program, Dialog)) Dialog.Close();
            }

            public void OnReleased(object sender, EventArgs e)
            {
                // Calls KeepBlocked and closes the dialog only when it returns true.
                if (Context.Owner.KeepBlocked(Context.Program, Dialog)) Dialog.Close();
            }

            public void OnExplain(object sender, EventArgs e)
            {
                // Unlike the card help, this context uses "\n" line breaks and a single SHA-256
                // taken from Target.
                Context.Owner.OpenAskAi("Quametix quarantined this program because of its outbound traffic. Is it likely malware or a false alarm, how can I check it, and should I release it?",
                     "Program: " + Context.Program.Label + "\nReason: " + Context.Program.Source + "\nSHA-256: " + Context.Program.Target + "\n\n" + TrafficMonitor.BuildStatusText(true),
                     Dialog);
            }
        }

        private sealed class ActivityFilter
        {
            /// <summary>
            /// Both cutoffs are DateTime ticks and are compared with strict greater-than, so an
            /// entry exactly at a cutoff is excluded.
            /// </summary>
            public long ActiveCutoffTicks;
            public long TrafficCutoffTicks;

            public bool IsActiveSince(ProgramState entry)
            {
                return entry.State == "active" && entry.CreatedUtc.Ticks > ActiveCutoffTicks;
            }

            public bool IsRecentTraffic(TrafficStatus.RecentEvent recent)
            {
                // Keeps traffic events of severity 1 or higher after the cutoff, except those from
                // the flood, wave and lockdown rules.
                return recent.Kind == "traffic" && recent.Severity >= 1 && recent.TimeUtc.Ticks > TrafficCutoffTicks
                    && recent.Rule != "flood" && recent.Rule != "wave" && recent.Rule != "lockdown";
            }

            public MainForm Window;
        }

        private sealed class QuarantineNoticeContext
        {
            public ActivityFilter Filter;
            public string ProgramPath;

            public void ShowProgram()
            {
                // Reveals the window first and opens the program's decision only if the window can
                // then take focus; otherwise nothing further happens.
                Filter.Window.RevealWindow(null);
                if (Filter.Window.CanFocus) Filter.Window.ShowDecisionForProgram(ProgramPath);
            }
        }

        private sealed class ShowTrafficAction
        {
            public ActivityFilter Filter;
            public string ProgramPath;
            public string Target;

            public void ShowTraffic()
            {
                Filter.Window.RevealWindow(null);
                // Same reveal-then-focus check as ShowProgram, but opens the quarantine dialog for
                // the path and target.
                if (Filter.Window.CanFocus) Filter.Window.ShowQuarantineDialog(ProgramPath, Target);
            }
        }
        private sealed class ProgramMatcher
        {
            public string Program;

            public bool MatchesProgram(ProgramState entry)
            {
                // Ordinal, case-sensitive equality on Name.
                return entry.Name == Program;
            }
        }

        private sealed class WarningFilter
        {
            public long WarnSinceTicks;

            public bool IsWarned(Dictionary<string, object> raw)
            {
                // Requires "warn" to hold a boxed true and "t" (0 when absent) to be at least
                // WarnSinceTicks. The host in "name" must also still warn on a fresh ScanHost.
                // Because of short-circuiting, "name" is read only after those checks pass, but it
                // must exist then. A missing "t" passes only when WarnSinceTicks is 0 or less.
                return raw.ContainsKey("warn") && raw["warn"] is bool && (bool)raw["warn"] && Convert.ToInt64(raw.ContainsKey("t") ? raw["t"] : 0L) >= WarnSinceTicks && PhishChecks.ScanHost(Convert.ToString(raw["name"])).Warn;
            }
        }

        private sealed class PasswordState
        {
            /// <summary>
            /// Tells whether a password was already set, which only changes the wording of the
            /// logged setting change.
            /// </summary>
            public bool HasPassword;
            public MainForm Window;
        }
        private sealed class PasswordDialogContext
        {
            public Form Dialog;
        }
        private sealed class PasswordDialogHandlers
        {
            public PasswordDialogContext Context;
            public PasswordState State;
            public TextBox CurrentPasswordBox;
            public TextBox NewPasswordBox;
            public TextBox ConfirmBox;
            public Label StatusLabel;
            public Action<string, string> OnSubmit;

            /// <summary>
            /// The wait cursor is restored in finally even if SetPasswordRemote throws; the
            /// exception still propagates. A null result means success. An empty new password is
            /// logged as "off", and otherwise the log says "password changed" or "on" depending on
            /// HasPassword. Setting DialogResult then closes a modal dialog.
            /// </summary>
            public void ApplyPassword(string currentPassword, string newPassword)
            {
                State.Window.Cursor = Cursors.WaitCursor;
                string error;
                try { error = UninstallProtection.SetPasswordRemote(currentPassword, newPassword); }
                finally { State.Window.Cursor = Cursors.Default; }
                if (error != null) { StatusLabel.ForeColor = Color.FromArgb(190, 0, 0); StatusLabel.Text = "✗ " + error; }
                else { SettingsStore.RecordSettingChange("uninstall protection: " + (newPassword.Length == 0 ? "off" : State.HasPassword ? "password changed" : "on")); Context.Dialog.DialogResult = DialogResult.OK; }
            }

            /// <summary>
            /// The match check runs before the length check. An empty password therefore never gets
            /// past this handler and is sent only through OnRemovePassword. Without a
            /// current-password box, an empty current password is sent.
            /// </summary>
            public void OnSave(object sender, EventArgs e)
            {
                if (NewPasswordBox.Text != ConfirmBox.Text)
                {
                    StatusLabel.ForeColor = Color.FromArgb(190, 0, 0); StatusLabel.Text = "✗ The two passwords are not the same.";
                }
                else if (NewPasswordBox.Text.Length < 8)
                {
                    StatusLabel.ForeColor = Color.FromArgb(190, 0, 0); StatusLabel.Text = "✗ At least 8 characters.";
                }
                else OnSubmit(CurrentPasswordBox != null ? CurrentPasswordBox.Text : "", NewPasswordBox.Text);
            }

            public void OnRemovePassword(object sender, EventArgs e)
            {
                // Requires CurrentPasswordBox to exist; the empty new password makes ApplyPassword
                // log protection as "off".
                OnSubmit(CurrentPasswordBox.Text, "");
            }
        }
        private sealed class UpdateDialogContext
        {
            public Form Dialog;
        }
        private sealed class UpdateDialogControls
        {
            public UpdateDialogContext Context;
            public Label InfoLabel;
            public RadioButton SecondModeRadio;
            public RadioButton FirstModeRadio;
            public Button CheckButton;
            public Button InstallButton;
            public Action<Dictionary<string, object>, bool, string> OnChecked;
            public MainForm Window;

            public void ShowStatus(Dictionary<string, object> status, bool serviceRunning, string message)
            {
                // Lines are joined with AppendLine, and TrimEnd removes the final line break so
                // the label has no blank line at the end.
                StringBuilder text = new StringBuilder();
                text.AppendLine("Installed: Quametix " + CachedStatus.FormatVersion(CachedStatus.Current));
                DateTime lastCheck = DateTimeConvert.ParseUtc(PipeClient.GetString(status, "lastCheckUtc"));
                // DateTime.MinValue is treated as "no check recorded yet".
                text.AppendLine("Last check: " + (lastCheck == DateTime.MinValue ? "not yet" : lastCheck.ToLocalTime().ToString("yyyy-MM-dd HH:mm")));
                // A non-null message from the check replaces the stored lastResult.
                string result = message ?? PipeClient.GetString(status, "lastResult");
                if (result.Length > 0) text.AppendLine(result);
                if (!serviceRunning) text.AppendLine("The Quametix Protection service is not running - it installs the updates (File > Protection service).");
                InfoLabel.Text = text.ToString().TrimEnd();
                // The install button shows only when the running service reports a newer
                // version that is not already being installed.
                Version available;
                InstallButton.Visible = serviceRunning && Version.TryParse(PipeClient.GetString(status, "available"), out available) &&
                    CachedStatus.IsNewer(available, CachedStatus.Current) && PipeClient.GetString(status, "installing") != "1";
            }

            public void OnCheckClick(object sender, EventArgs e)
            {
                // The check runs on a background thread so the dialog stays responsive.
                CheckButton.Enabled = false;
                // The install button stays hidden and the check button disabled until
                // CheckInBackground re-enables the button and passes the result to OnChecked on
                // the dialog thread.
                InstallButton.Visible = false;
                InfoLabel.Text = "Checking quametix.io for a newer version...";
                Thread worker = new Thread(CheckInBackground);
                worker.IsBackground = true;
                worker.Name = "Quametix update check";
                worker.Start();
            }

            public void OnInstallClick(object sender, EventArgs e)
            {
                if (Window.BlockIfViewerMode()) return;
                // Nothing is sent unless the user confirms with OK.
                if (MessageDialogs.ShowWithDetails(Context.Dialog, "Install the new Quametix version now?\n\nThe protection restarts for a few seconds and Quametix opens again by itself.",
                                "Updates", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, "Install now") != DialogResult.OK) return;
                // Waits up to 5000 ms; a null response means the service could not be reached, and
                // any non-empty error string is shown.
                Dictionary<string, object> response = PipeClient.SendRequest("update_install", null, 5000);
                string error = response == null ? "The Quametix Protection service is not reachable." : PipeClient.GetString(response, "error");
                if (error.Length > 0) { MessageDialogs.Show(Context.Dialog, error, "Updates", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                InstallButton.Visible = false;
                InfoLabel.Text = "Quametix is downloading and checking the update, then installs it. The protection restarts for a few seconds and Quametix opens again by itself.";
            }

            public void OnApplyMode(object sender, EventArgs e)
            {
                // The first radio maps to NotifyOnly and the second to Night; anything else means
                // Automatic.
                CachedStatus.UpdateMode mode = FirstModeRadio.Checked ? CachedStatus.UpdateMode.NotifyOnly : SecondModeRadio.Checked ? CachedStatus.UpdateMode.Night : CachedStatus.UpdateMode.Automatic;
                // An unchanged mode closes the dialog without the viewer-mode check or a service
                // call.
                if (mode == CachedStatus.CurrentMode) { Context.Dialog.DialogResult = DialogResult.OK; return; }
                if (Window.BlockIfViewerMode()) return;
                // On failure the dialog stays open and shows ProtectionSettings.lastError.
                if (!CachedStatus.SetMode(mode))
                {
                    MessageDialogs.Show(Context.Dialog, ProtectionSettings.lastError, "Updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Window.statusLabel.Text = "updates: " + CachedStatus.DescribeMode(mode).ToLowerInvariant();
                Context.Dialog.DialogResult = DialogResult.OK;
            }

            public void CheckInBackground()
            {
                // Waits up to 3000 ms. The check counts as successful only when "ok" is exactly
                // the string "True". Otherwise the cached status, or an empty dictionary, fills
                // the display.
                Dictionary<string, object> response = PipeClient.SendRequest("update_check", null, 3000);
                bool ok = response != null && PipeClient.GetString(response, "ok") == "True";
                Dictionary<string, object> status = ok ? response : (CachedStatus.Load() ?? new Dictionary<string, object>());
                string message = null;
                if (!ok)
                {
                    // Without the service, the newest version comes straight from the feed.
                    string error;
                    CachedStatus.UpdateInfo latest = CachedStatus.FetchLatest(out error);
                    message = latest == null ? "Could not check for updates: " + error + "." :
                        CachedStatus.IsNewer(latest.Version, CachedStatus.Current)
                            ? "Quametix " + CachedStatus.FormatVersion(latest.Version) + " is available - download it from quametix.io."
                            : "Quametix is up to date.";
                }
                // BeginInvoke throws when the dialog's handle is gone, for example after the
                // dialog closes during the check; the empty catch then drops the result.
                try { Context.Dialog.BeginInvoke(new Action(() => { CheckButton.Enabled = true; OnChecked(status, ok, message); })); }
                catch { }
            }
        }

        /// <summary>
        /// COM calls methods by vtable slot in declaration order, so the order and count of these
        /// members must stay as they are; nint parameters are pointer-sized.
        /// </summary>
        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellBridge
        {
            void Reset();
            void Attach(nint p0);
            void Detach(nint p0);
            void Activate2(nint p0);
            void Deactivate(nint p0);
            void SetEnabled(nint p0, [MarshalAs(UnmanagedType.Bool)] bool p1);
            void SetRange(nint p0, ulong p1, ulong p2);
            void SetIndex(nint p0, int p1);
            void SetOwner(nint p0, nint p1);
            void Remove(nint p0);
            void Insert(nint p0, nint p1);
            void SetFlags(nint p0, nint p1, uint p2);
            void SetStyle(nint p0, uint p1, nint p2);
            void SetState(nint p0, uint p1, nint p2);
            void Swap(nint p0, nint p1);
            void SetTitle(nint p0, nint p1, [MarshalAs(UnmanagedType.LPWStr)] string p2);
        }
    }
}
