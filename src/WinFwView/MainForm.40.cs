/*
 * Builds the modal dialogs for automatic traffic protection on the main form: a settings dialog
 * for inbound floods, per-program outbound quarantine and listening ports; confirmations that
 * trust a program file, a folder or a script; and a window for removing trust. The settings dialog
 * links a ProtectionContext and a DialogState3 to an AutoProtectionView, which holds the input
 * controls, and the save, explain and reset actions go through handlers on those objects. Trust
 * lookups are stored in a dictionary that the caller passes in, keyed by program path plus script
 * path. Script paths are pulled out of event description text with a regular expression.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {

        /// <summary>Unusual traffic / quarantine configuration.</summary>
        private void BuildAutoProtectionDialog()
        {
            // The context carries this form, whether settings may be edited and the current
            // settings snapshot. Every checkbox's Enabled state, the footer text and the
            // Save/Close caption are all derived from ControlsEnabled.
            ProtectionContext context = new ProtectionContext();
            context.Main3 = this;
            context.ControlsEnabled = TrafficSettings.Adjustable;
            context.SettingsSource = TrafficSettings.Current;
            DialogState3 state = new DialogState3();
            state.Factory = context;
            // The dialog form is created before the try block, so the finally block only has a
            // form to dispose once creation has succeeded. state.OwnerForm is the reference that
            // the finally block checks.
            state.OwnerForm = new Form
            {
                Text = "Automatic protection: unusual traffic",
                ClientSize = new Size(640, 610),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false
            };
            try
            {
                // The view keeps every input control in its own fields. Its ExplainHandler and
                // NumericFactory tie it back to the state and context objects created above.
                AutoProtectionView view = new AutoProtectionView();
                view.ExplainHandler = state;
                view.NumericFactory = context;
                Form form = state.OwnerForm;
                DetectionSettings settings = context.SettingsSource;
                // The frame arranges the header and button bar. Its Layout call comes only after
                // all content and buttons have been added further down.
                DialogFrame frame = DialogFrame.Create(form, "pulse", form.Text, "How Quametix reacts to clearly unusual traffic, once it has learned what is normal here.");

                Label intro = new Label
                {
                    Left = 12, Top = 10, Width = 616, Height = 46, UseMnemonic = false,
                    Text = "Quametix learns this computer's normal traffic for 7 days (per hour of the week), then reacts to what is clearly unusual: an inbound flood starts Under Attack mode (" + UnderAttackMode.AutoHours + " h), a program with suspicious outbound traffic is quarantined (no internet, LAN stays), 2 quarantines in 15 minutes start the outbound lockdown."
                };
                form.Controls.Add(intro);

                // Load may return null, and the status text covers three cases. Null means
                // learning never started. Learning false shows the learned summary with program
                // count and inbound connections against the learned normal. Otherwise it shows the
                // time left and the start time.
                TrafficStatus status = TrafficStatus.Load();
                string learningText;
                if (status == null)
                    learningText = "Learning: not started yet - it runs in the Quametix Protection service (or in Quametix as administrator when no service is installed).";
                else if (!status.Learning)
                    learningText = "Learned since " + DateTimeConvert.ToLocal(status.LearnStartUtc).ToString("yyyy-MM-dd") + " - " + status.Programs + " programs known. Inbound now " + status.InConns + " (normal " + TrafficMonitor.DescribeLearnedLimit(status.InNormConns) + ").";
                else
                    learningText = "Learning: " + status.DaysLeftText + " left (started " + DateTimeConvert.ToLocal(status.LearnStartUtc).ToString("yyyy-MM-dd HH:mm") + ") - nothing is triggered while learning.";
                // The width of 470 keeps the status text clear of the reset button, which starts
                // at Left 500 (12 + 470 = 482).
                view.StatusLabel = new Label
                {
                    Left = 12, Top = 60, Width = 470, Height = 34, UseMnemonic = false,
                    ForeColor = Color.FromArgb(20, 60, 120),
                    Text = learningText
                };
                form.Controls.Add(view.StatusLabel);

                Button resetButton = new Button { Text = "Reset learning", Left = 500, Top = 60, Width = 128, Height = 28 };
                form.Controls.Add(resetButton);
                ToolTips.SetToolTip(resetButton, "Forget the normal traffic and learn again for 7 days");
                resetButton.Click += view.OnResetLearningClicked;
                view.ContentWidth = 592;

                // These are short aliases for the layout helpers. For numeric, the arguments are
                // the parent, the current value, the minimum, the maximum and the decimal places:
                // ratios use 1 decimal place and counts use 0. The Bottom helpers return the y
                // position where the next control should go.
                Func<Control, decimal, decimal, decimal, int, NumericUpDown> numeric = context.CreateNumericBox;
                Action<Control, string> addText = view.AddWrappedText;
                Func<Control, int, FlowLayoutPanel> newRow = view.CreateFlowPanel;
                Func<FlowLayoutPanel, int> rowBottom = view.FitPanelHeight;
                Func<CheckBox, int> checkBottom = state.AutoSizeCheckBox;
                Func<Label, int> labelBottom = FitLabelHeight;

                // Inbound from the internet.
                GroupBox inboundGroup = new GroupBox
                {
                    Left = 12, Top = 100, Width = 616, Height = 118,
                    Text = "Inbound from the internet - every plan: starts Under Attack mode (" + UnderAttackMode.AutoHours + (UnderAttackMode.AutoHours == 1 ? " hour" : " hours") + (context.ControlsEnabled ? "; duration: Under Attack mode window" : "") + ")"
                };
                form.Controls.Add(inboundGroup);
                // Content starts 6 px below the measured group title. From there, each row's Top
                // is the bottom returned by the helper for the control above it.
                int top = DialogFrame.MeasureGroupBoxTitle(inboundGroup) + 6;
                view.EnabledCheck = new CheckBox
                {
                    Left = 12, Top = top, Width = 590,
                    Text = "On: inbound flood (connections) and attacker wave (different addresses)",
                    Checked = settings.InboundFloodEnabled,
                    Enabled = context.ControlsEnabled
                };
                inboundGroup.Controls.Add(view.EnabledCheck);
                top = checkBottom(view.EnabledCheck);
                FlowLayoutPanel floodRow = newRow(inboundGroup, top);
                addText(floodRow, "when at least");
                // The ratio is converted through double to decimal for the spin box. It is limited
                // to 1.5 to 100 with one decimal, so a stored 3 is shown as 3.0.
                view.InboundRatioBox = numeric(floodRow, (decimal)(double)settings.InboundFloodRatio, 1.5m, 100m, 1);
                addText(floodRow, "x normal and normal +");
                view.InboundMinimumBox = numeric(floodRow, (decimal)settings.InboundFloodMinimum, 0m, 1000000m, 0);
                addText(floodRow, "connections / +");
                view.AttackerMinimumBox = numeric(floodRow, (decimal)settings.AttackerWaveMinimum, 0m, 1000000m, 0);
                addText(floodRow, "addresses");
                top = rowBottom(floodRow);
                FlowLayoutPanel durationRow = newRow(inboundGroup, top);
                addText(durationRow, "for");
                view.WindowMinutesBox = numeric(durationRow, (decimal)settings.WindowMinutes, 1m, 60m, 0);
                // The baseline minimums are only shown in the sentence text and cannot be edited
                // here.
                addText(durationRow, "minutes in a row. Normal is taken as at least " + settings.InboundBaselineMinimum + " connections / " + settings.AttackerWaveBaselineMinimum + " addresses.");
                top = rowBottom(durationRow);
                // The group height is set to the last row's bottom plus 6 px. It must be final at
                // this point because the outbound group takes its Top from inboundGroup.Bottom
                // when it is constructed.
                inboundGroup.Height = top + 6;

                // Outbound per program.
                GroupBox outboundGroup = new GroupBox
                {
                    Left = 12, Top = inboundGroup.Bottom + 8, Width = 616, Height = 210,
                    Text = "Outbound per program - quarantine (no internet, LAN stays)"
                };
                form.Controls.Add(outboundGroup);
                int outTop = DialogFrame.MeasureGroupBoxTitle(outboundGroup) + 6;
                view.AttackerWaveCheck = new CheckBox
                {
                    Left = 12, Top = outTop, Width = 590,
                    Text = "On: quarantine programs with unusual outbound traffic, outbound lockdown on 2 quarantines in 15 minutes",
                    Checked = settings.AttackerWaveEnabled,
                    Enabled = context.ControlsEnabled
                };
                outboundGroup.Controls.Add(view.AttackerWaveCheck);
                outTop = checkBottom(view.AttackerWaveCheck);
                FlowLayoutPanel fanOutRow = newRow(outboundGroup, outTop);
                addText(fanOutRow, "Fan-out: at least");
                // The fan-out address count cannot go below 10, and the ratio below 1.5.
                view.FanOutAddressBox = numeric(fanOutRow, (decimal)settings.FanOutAddressCount, 10m, 1000000m, 0);
                addText(fanOutRow, "internet addresses in 5 min and");
                view.FanOutRatioBox = numeric(fanOutRow, (decimal)(double)settings.FanOutRatio, 1.5m, 1000m, 1);
                addText(fanOutRow, "x the program's normal");
                outTop = rowBottom(fanOutRow);
                FlowLayoutPanel scanRow = newRow(outboundGroup, outTop);
                addText(scanRow, "Scan:");
                view.ScanPortBox = numeric(scanRow, (decimal)settings.ScanPortCount, 5m, 10000m, 0);
                addText(scanRow, "ports of one address, or one port on");
                view.ScanAddressBox = numeric(scanRow, (decimal)settings.ScanAddressCount, 5m, 100000m, 0);
                addText(scanRow, "addresses (not 80 / 443)");
                outTop = rowBottom(scanRow);
                FlowLayoutPanel burstRow = newRow(outboundGroup, outTop);
                addText(burstRow, "Sudden traffic:");
                view.SuddenRatioBox = numeric(burstRow, (decimal)(double)settings.SuddenTrafficRatio, 2m, 1000m, 1);
                addText(burstRow, "x normal connections, at least");
                view.SuddenMinimumBox = numeric(burstRow, (decimal)settings.SuddenTrafficMinimum, 20m, 1000000m, 0);
                addText(burstRow, "(unsigned: quarantine; signed: logged)");
                outTop = rowBottom(burstRow);
                FlowLayoutPanel lockdownRow = newRow(outboundGroup, outTop);
                addText(lockdownRow, "Lockdown lasts");
                view.LockdownHoursBox = numeric(lockdownRow, (decimal)settings.LockdownHours, 1m, 72m, 0);
                // This sentence is unfinished on purpose: it continues in the dimmed label added
                // below, which wraps onto two lines within a width of 590.
                addText(lockdownRow, "hours. Fixed rules: port 25 from a program that is not a mail server, beaconing (20 regular");
                outTop = rowBottom(lockdownRow);
                Label neverLabel = new Label
                {
                    Left = 15, Top = outTop, Width = 590, Height = 36, UseMnemonic = false,
                    ForeColor = Color.DimGray,
                    Text = "intervals to an unknown address), unsigned programs in user-writable folders. Never quarantined: Quametix, lsass, svchost, csrss, wininit, services, smss, winlogon, System - they get an urgent alert."
                };
                outboundGroup.Controls.Add(neverLabel);
                // labelBottom is FitLabelHeight, which sizes the label to its text. The group then
                // ends 8 px below it, and the listening group is placed from that Bottom.
                outTop = labelBottom(neverLabel);
                outboundGroup.Height = outTop + 8;

                // Listening ports.
                GroupBox listenGroup = new GroupBox
                {
                    Left = 12, Top = outboundGroup.Bottom + 8, Width = 616, Height = 76,
                    Text = "Listening ports - notification and alert"
                };
                form.Controls.Add(listenGroup);
                int listenTop = DialogFrame.MeasureGroupBoxTitle(listenGroup) + 6;
                view.LearningCheck = new CheckBox
                {
                    Left = 12, Top = listenTop, Width = 590,
                    Text = "On: new listening ports, and a new listener of an unsigned program reachable from the network",
                    Checked = settings.FanOutEnabled,
                    Enabled = context.ControlsEnabled
                };
                listenGroup.Controls.Add(view.LearningCheck);
                listenTop = checkBottom(view.LearningCheck);
                FlowLayoutPanel listenerRow = newRow(listenGroup, listenTop);
                addText(listenerRow, "Alert at");
                // The alert threshold runs from 1 to 1000 new (port, program) pairs.
                view.NewListenPortBox = numeric(listenerRow, (decimal)settings.NewListenPortCount, 1m, 1000m, 0);
                addText(listenerRow, "new (port, program) pairs within 10 minutes (not seen in the last 7 days).");
                listenTop = rowBottom(listenerRow);
                // The footer's Top depends on listenGroup.Bottom, so this height has to be set
                // first.
                listenGroup.Height = listenTop + 6;

                // When settings cannot be edited, the footer turns amber and explains that the
                // defaults apply. Otherwise it is gray and describes where the alerts and history
                // can be found.
                Label footer = new Label
                {
                    Left = 12, Top = listenGroup.Bottom + 8, Width = 616, Height = 34, UseMnemonic = false,
                    ForeColor = context.ControlsEnabled ? Color.DimGray : Color.FromArgb(150, 100, 0),
                    Text = context.ControlsEnabled
                        ? "Pro: alerts by e-mail / script (Security > Alerts & reporting > Alerts) and a DORA incident for quarantines and lockdowns. Everything is in the history (Reports) and in Outbound > Unusual traffic & quarantine."
                        : "Adjustable in Pro - Essentials uses these defaults (all detections, quarantine, automatic Under Attack mode and outbound lockdown, notifications are included). E-mail / script alerts and DORA incidents: Pro."
                };
                form.Controls.Add(footer);
                // Only the resizing side effect is needed, so the returned bottom is discarded.
                labelBottom(footer);

                Button askButton = new Button { Text = "Ask AI", Left = 12, Top = 570, Width = 100, Height = 30 };
                // The doubled ampersand shows a single "&" in the caption, because a single "&" in
                // Button text marks a mnemonic.
                Button detailsButton = new Button { Text = "Unusual traffic && quarantine...", Left = 120, Top = 570, Width = 200, Height = 30 };
                // When settings cannot be edited, the only way out is this button, so it is
                // captioned Close.
                Button saveButton = new Button { Text = context.ControlsEnabled ? "Save" : "Close", Left = 446, Top = 570, Width = 85, Height = 30 };
                // Cancel closes the modal form through DialogResult alone, without a click
                // handler.
                Button cancelButton = new Button { Text = "Cancel", Left = 543, Top = 570, Width = 85, Height = 30, DialogResult = DialogResult.Cancel, Visible = context.ControlsEnabled };
                form.Controls.AddRange(new Control[] { askButton, detailsButton, saveButton, cancelButton });
                // In the read-only case, the Save/Close button is also the CancelButton, so Esc
                // still closes the dialog once the Cancel button is gone.
                form.CancelButton = context.ControlsEnabled ? cancelButton : saveButton;
                form.AcceptButton = saveButton;
                // The hidden Cancel button is also removed from the form. The trailing button list
                // below receives null in its place.
                if (!context.ControlsEnabled)
                    form.Controls.Remove(cancelButton);

                frame.AddLeadingButtons(new Control[] { askButton, detailsButton })
                     .AddTrailingButtons(new Control[] { context.ControlsEnabled ? cancelButton : null, saveButton });
                frame.IsBare = true;
                frame.Layout();

                // The Save button has no DialogResult, so whether the dialog closes after saving
                // is decided by view.OnSaveClicked.
                askButton.Click += state.OnExplainClicked;
                detailsButton.Click += OnShowAllClick;
                saveButton.Click += view.OnSaveClicked;
                // ShowDialog blocks until the dialog closes. A form shown this way is hidden
                // rather than disposed when closed, which is why the finally block disposes it.
                form.ShowDialog(this);
            }
            finally
            {
                if (state.OwnerForm != null)
                    state.OwnerForm.Dispose();
            }
        }

        /// <summary>Marks a program file (or its whole folder) as trusted for automatic protection.</summary>
        private bool TrustProgramFile(string path, IWin32Window owner, string source = null)
        {
            // In viewer mode the method returns before any prompt is shown.
            if (BlockIfViewerMode())
                return false;
            TaskDialogBuilder spec = new TaskDialogBuilder
            {
                Owner = owner,
                Icon = ModeStatus.Off,
                Title = "Is this program yours?",
                Content = path,
                Footer = "A program you mark as yours is never stopped for its traffic: many addresses, regular contact to one address and sudden traffic raise nothing. E-mail sent on port 25 or a port scan is still reported (an alert, no block).\n\nA signed program stays yours after updates; an unsigned one only while the file is unchanged.\n\nOnly for programs you know - for example programs you installed or build yourself.",
                DefaultResult = DialogResult.Cancel
            };
            // The result codes carry the choice: Yes means this exact file, No means the whole
            // folder. Cancel is the default result.
            spec.AddResultButton("This exact file", DialogResult.Yes, true)
                .AddResultButton("Every program in this folder", DialogResult.No, false)
                .AddResultButton("Cancel", DialogResult.Cancel, false);
            DialogResult answer = MessageDialogs.ShowSpec(spec);
            // Cancel, or closing the dialog without choosing, leaves trust unchanged.
            if (answer != DialogResult.Yes && answer != DialogResult.No)
                return false;
            // answer == No becomes the whole-folder flag. The hash function is passed as a
            // delegate, and a non-null return value is an error text shown to the user.
            string error = TrustList.AddTrustEntry(path, answer == DialogResult.No, TrafficMonitor.GetFileHash);
            if (error != null)
            {
                MessageDialogs.Show(owner, "Not trusted: " + error + ".", "Trust this program", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            // Trust is recorded only after AddTrustEntry succeeds, and the recorded hash is taken
            // from the file as it is at this moment.
            TrafficChecker.MarkChecked(new string[] { path });
            TrustList.RecordBehaviour(source, path, TrafficMonitor.GetFileHash(path));
            // The status text names the folder for a folder trust, and the file name otherwise.
            statusLabel.Text = answer == DialogResult.No
                ? "every program in " + Path.GetDirectoryName(path) + " is trusted for automatic protection"
                : Path.GetFileName(path) + " is trusted for automatic protection (this file)";
            return true;
        }

        /// <summary>Marks a script run by an interpreter as trusted and releases its quarantined entries.</summary>
        private bool TrustScript(string interpreterPath, string scriptPath, IWin32Window owner, bool anyVersion = false, string source = null)
        {
            // The filter's interpreter path is set right away. ProcessName is filled in only after
            // the user confirms, and the same filter later selects which quarantine entries to
            // release.
            ProcessMatchFilter filter = new ProcessMatchFilter();
            filter.ProcessPath = interpreterPath;
            if (BlockIfViewerMode())
                return false;
            string title = anyVersion ? "Trust this script (all versions)" : "Trust this script";
            // A null, empty or deleted script path stops the method before any prompt is shown.
            if (string.IsNullOrEmpty(scriptPath) || !File.Exists(scriptPath))
            {
                MessageDialogs.Show(owner, "The script file " + scriptPath + " does not exist any more.", title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            string scriptName = Path.GetFileName(scriptPath);
            // The text warns that any-version trust also covers later edits by whoever can write
            // the file. It also states that other scripts run by the same interpreter stay
            // checked.
            string message = string.Concat(new string[]
            {
                "Trust the script ",
                scriptName,
                " run by ",
                Path.GetFileName(filter.ProcessPath),
                anyVersion ? " - every version of it?" : "?",
                "\n\n",
                scriptPath,
                anyVersion
                    ? "\n\nThis script is never stopped for its traffic, also after it is edited (e-mail on port 25 or a port scan is still reported). Whoever can change this file gets the same trust - use it only for your own scripts in a folder only you can write to."
                    : "\n\nThis script is never stopped for its traffic while the file is unchanged (e-mail on port 25 or a port scan is still reported).",
                " Other scripts of ",
                Path.GetFileName(filter.ProcessPath),
                " stay checked."
            });
            // Any answer other than OK aborts the method without changing trust.
            if (MessageDialogs.ShowWithDetails(owner, message, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, "Trust this script") != DialogResult.OK)
                return false;
            // The script path is normalized to a lowercase full path. For example, "Tools\A.PY"
            // run from "C:\" becomes "c:\tools\a.py", so the stored key and the quarantine match
            // do not depend on how the path was typed.
            filter.ProcessName = Path.GetFullPath(scriptPath).ToLowerInvariant();
            string error = TrustList.TrustScript(filter.ProcessPath, filter.ProcessName, TrafficMonitor.GetFileHash(scriptPath), anyVersion);
            if (error != null)
            {
                MessageDialogs.Show(owner, "Not trusted: " + error + ".", title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            // Any-version trust records the marker "ANY" instead of a file hash.
            TrustList.RecordBehaviour(source, scriptPath, anyVersion ? "ANY" : TrafficMonitor.GetFileHash(scriptPath));
            // Every quarantine entry that matches the interpreter and script is released under the
            // current Windows user name. The error output of each release is ignored.
            foreach (ProgramState entry in QuarantineList.LoadEntries().Where(filter.Matches))
            {
                string ignored;
                QuarantineList.SetEntryState(entry.Name, "released", Environment.UserName, out ignored);
            }
            // The traffic check is queued only after the trust and the releases are in place.
            TrafficMonitor.QueueTrafficCheck();
            statusLabel.Text = scriptName + " is trusted for automatic protection (" + (anyVersion ? "every version of this script" : "this script file") + ")";
            return true;
        }

        /// <summary>Whether a program (or the script it runs) is trusted, cached per path and script.</summary>
        private static bool IsTrustedCached(Dictionary<string, bool> cache, string path, string description)
        {
            // Only drive-qualified paths containing ":\" are checked. Null, empty, UNC or relative
            // paths return false and are never cached.
            if (string.IsNullOrEmpty(path) || path.IndexOf(":\\", StringComparison.Ordinal) < 0)
                return false;
            // A script is looked up only for interpreter programs. Example keys are
            // "C:\Py\python.exe|C:\s\a.py" for an interpreter and "C:\App\app.exe|" for any other
            // program.
            string script = ScriptResolver.IsInterpreterImage(path) ? ExtractScriptPath(description) : null;
            string key = path + "|" + (script ?? "");
            bool trusted;
            if (cache.TryGetValue(key, out trusted))
                return trusted;
            try
            {
                // An interpreter with no script found in the description is never treated as
                // trusted. The file-level check applies only to programs that are not
                // interpreters.
                trusted = script != null
                    ? TrustList.IsTrustedScript(path, script)
                    : !ScriptResolver.IsInterpreterImage(path) && TrustList.IsTrustedFile(path, TrafficMonitor.GetFileHash);
            }
            catch
            {
                // A lookup that throws counts as untrusted, and that result is cached like any
                // other, so repeat calls with the same key do not retry.
                trusted = false;
            }
            cache[key] = trusted;
            return trusted;
        }

        /// <summary>Short display name: the program, plus the script for an interpreter.</summary>
        internal static string DescribeTarget(string path, string description)
        {
            // A program that is not an interpreter is shown by file name, or by its full path when
            // no file name can be taken.
            string name = TrafficMonitor.FileNameOnly(path);
            if (!ScriptResolver.IsInterpreterImage(path))
                return string.IsNullOrEmpty(name) ? path : name;
            string text = description ?? "";
            string script = ExtractScriptPath(text);
            if (script != null)
                return name + " · " + TrafficMonitor.FileNameOnly(script);
            // The fallbacks are tried in order: the extracted script file name, "one-liner" for
            // inline code, the HostPattern group "s", and finally the interpreter name alone.
            if (text.IndexOf("inline code", StringComparison.OrdinalIgnoreCase) >= 0)
                return name + " · one-liner";
            Match match = HostPattern.Match(text);
            return match.Success ? name + " · " + match.Groups["s"].Value : name;
        }

        /// <summary>
        /// Cuts as many characters as the HostPattern match is long from the front of the text.
        /// Null becomes an empty string, and text with no match is returned unchanged.
        /// </summary>
        internal static string StripScriptPrefix(string text)
        {
            string value = text ?? "";
            Match match = HostPattern.Match(value);
            return match.Success ? value.Substring(match.Length) : value;
        }

        internal static string ExtractScriptPath(string text)
        {
            // Matches "running", an optional "the stopped script", a name without parentheses,
            // then a drive path in parentheses. For example, "running backup.py
            // (C:\tools\backup.py)" yields "C:\tools\backup.py", and text without such a path
            // yields null.
            Match match = Regex.Match(text ?? "", "running (?:the stopped script )?[^()]+? \\(([A-Za-z]:\\\\[^()]+?)\\)");
            return match.Success ? match.Groups[1].Value : null;
        }

        // Settings window: remove the trust for one selected program.
        private void ShowTrustedPrograms(IWin32Window owner)
        {
            // The using block disposes the window once ShowDialog returns.
            using (Form form = new Form
            {
                Text = "Trusted programs (automatic protection)", ClientSize = new Size(760, 360),
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false
            })
            {
                // The state object owns the list and the Remove button. Its OnChanged delegate
                // points to RefreshList, which fills the list.
                TrustedListState state = new TrustedListState();
                state.Main4 = this;
                form.Font = DialogFrame.Body; form.BackColor = Color.White; form.ForeColor = DialogFrame.TextColor;
                // Single selection means Remove always acts on one entry. The button starts
                // disabled and is enabled by UpdateRemoveButton when a row is selected.
                state.ProgramList = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false, MultiSelect = false };
                state.ProgramList.Columns.Add("Trusted", 720);
                ActionBar bottom = DialogFrame.CreateBar();
                state.RemoveButton = new Button { Text = "Remove", Width = 100, Height = 28, Enabled = false };
                Button close = new Button { Text = "Close", Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
                bottom.AddLeft(state.RemoveButton);
                bottom.AddRight(close);
                form.Controls.Add(state.ProgramList);
                form.Controls.Add(bottom);
                form.CancelButton = close;
                OptionCard note = DialogFrame.CreateHeader("pulse", form.Text, "Programs you marked as yours: never stopped for their traffic. E-mail on port 25 and port scans are still reported (an alert, no block).");
                // The header height is measured for the current client width so its description
                // wraps fully.
                note.Height = note.GetPreferredHeight(form.ClientSize.Width);
                form.Controls.Add(note);
                DialogFrame.ApplyTheme(form);
                state.OnChanged = state.RefreshList;
                state.ProgramList.SelectedIndexChanged += state.UpdateRemoveButton;
                state.RemoveButton.Click += state.OnRemoveClicked;
                // The list is filled once before the window is shown. The same delegate is
                // available for refreshing after a removal.
                state.OnChanged();
                form.ShowDialog(owner);
            }
        }
    }
}
