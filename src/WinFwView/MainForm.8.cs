/*
 * Builds and drives the dialog for closing one or more incidents, closes batches of incidents in
 * the incident store, exports HTML incident reports, builds plain-text incident summaries for the
 * AI dialog, and keeps the Under Attack button and tray icon in line with the mode.
 * CreateCloseDialog returns the form together with its reason combo and details box, so a caller
 * can read the chosen reason after the dialog closes. RenderCloseDialogPreview drives that dialog
 * off-screen to save a PNG. CloseIncidents gets a reason through an overload that takes the open
 * incidents, then reloads and saves each incident. BuildIncidentReportText is shared by
 * AskAiForDoraReport and BuildStatusSummary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {

        // Ask a batch of incidents why they are closing - one reason for all of them.
        internal static Form CreateCloseDialog(IList<Incident> selected,
            out ComboBox reasonBox, out TextBox detailsBox)
        {
            // The incidents for which NeedsAttention holds decide the layout: if there are any,
            // the dialog is 430 high instead of 360, and a warning and a confirmation checkbox are
            // added further down.
            var open = selected.Where(NeedsAttention).ToList();

            var form = new Form
            {
                Text = selected.Count == 1 ? "Close incident" : "Close " + selected.Count + " incidents",
                ClientSize = new Size(560, open.Count > 0 ? 430 : 360),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false
            };
            var hint = DialogFrame.Create(form,
                "shield", form.Text,
                "Why is it closed? The reason goes into each incident's timeline - for the register (DORA / NIS2) and an auditor.");

            // y is a running top coordinate. Each control is placed at y, and y then moves past it
            // plus a small gap, so the 18-high heading is followed by y += 20.
            int y = 12;
            var heading = new Label
            {
                Left = 12,
                Top = y,
                Width = 536,
                Height = 18,
                Text = selected.Count == 1
                    ? selected[0].Id + ": " + selected[0].Title
                    : "The selected incidents:",
                UseMnemonic = false
            };
            form.Controls.Add(heading);
            y += 20;

            // The list appears only for a batch. It is 84 high and has an 8-pixel gap, which gives
            // y += 92.
            if (selected.Count > 1)
            {
                var list = new ListBox
                {
                    Left = 12,
                    Top = y,
                    Width = 536,
                    Height = 84,
                    IntegralHeight = false
                };
                foreach (var incident in selected)
                {
                    // Each row carries the same flags that make an incident worth a second look,
                    // so the user sees them before choosing a reason.
                    list.Items.Add(incident.Id + "  " + incident.Title
                        + (incident.NeedsReview ? "   [needs review]" : "")
                        + (incident.NextDue.Length > 0 ? "   [report due: " + incident.NextDue + "]" : ""));
                }
                form.Controls.Add(list);
                y += 92;
            }

            var reasonLabel = new Label { Left = 12, Top = y + 3, Width = 60, Text = "Reason:" };
            form.Controls.Add(reasonLabel);
            var reasons = new ComboBox
            {
                Left = 76,
                Top = y,
                Width = 472,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The order of CategoryNames matters: the layout check treats the last entry as the
            // one that requires details text.
            reasons.Items.AddRange(CategoryNames);
            form.Controls.Add(reasons);
            y += 32;

            var detailsLabel = new Label
            {
                Left = 12,
                Top = y,
                Width = 536,
                Text = "Details (optional - required for \"Other\"):"
            };
            form.Controls.Add(detailsLabel);
            y += 20;
            var details = new TextBox
            {
                Left = 12,
                Top = y,
                Width = 536,
                Height = 54,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical
            };
            form.Controls.Add(details);
            y += 62;

            // confirmBox stays null when nothing needs attention, and the layout check then treats
            // the confirmation as given.
            CheckBox confirmBox = null;
            if (open.Count > 0)
            {
                // The wording follows the counts. One selected incident gives "It needs". Three
                // selected with one flagged gives "1 of them needs", and with two flagged gives "2
                // of them need".
                var warn = new Label
                {
                    Left = 12,
                    Top = y,
                    Width = 536,
                    Height = 34,
                    ForeColor = Color.FromArgb(170, 0, 0),
                    UseMnemonic = false,
                    Text = (selected.Count == 1 ? "It needs" : open.Count + " of them need" + (open.Count == 1 ? "s" : "")) + " a closer look: "
                        + string.Join(", ", open.Select(DescribeIncident).ToArray())
                };
                form.Controls.Add(warn);
                y += 38;
                confirmBox = new CheckBox
                {
                    Left = 12,
                    Top = y,
                    Width = 536,
                    Text = "I have looked at these and they can be closed"
                };
                form.Controls.Add(confirmBox);
                y += 26;
            }

            var ok = new Button
            {
                Text = selected.Count == 1 ? "Close incident" : "Close " + selected.Count + " incidents",
                Width = 150,
                Height = 28
            };
            var cancel = new Button
            {
                Text = "Cancel",
                Width = 90,
                Height = 28,
                DialogResult = DialogResult.Cancel
            };
            // Both validates the input and positions the buttons. It runs on every reason, details
            // or checkbox change, and once right away, so OK starts disabled while no reason is
            // selected (SelectedIndex -1).
            Action layout = delegate
            {
                // A reason must be chosen. With N categories, indices 0 to N-2 are enough on their
                // own, while index N-1 also needs non-blank details (whitespace alone is trimmed
                // away).
                bool enough = reasons.SelectedIndex >= 0
                    && (reasons.SelectedIndex < CategoryNames.Length - 1
                        || details.Text.Trim().Length > 0);
                ok.Enabled = enough && (confirmBox == null || confirmBox.Checked);
                // Buttons are right-aligned from the client width. At width 560, OK's Left is
                // 560-12-150 = 398 and Cancel's Left is 398-12-90 = 296. At height 430 both Tops
                // are 430-12-28 = 390, since the two heights are equal.
                ok.Left = form.ClientSize.Width - 12 - ok.Width;
                cancel.Left = ok.Left - 12 - cancel.Width;
                ok.Top = form.ClientSize.Height - 12 - ok.Height;
                cancel.Top = ok.Top - cancel.Height + ok.Height;
            };
            reasons.SelectedIndexChanged += delegate { layout(); };
            details.TextChanged += delegate { layout(); };
            if (confirmBox != null) confirmBox.CheckedChanged += delegate { layout(); };
            layout();
            // OK has no DialogResult of its own, so the click sets OK on the form and closes it.
            // Cancel relies on its DialogResult and the CancelButton setting instead.
            ok.Click += delegate
            {
                form.DialogResult = DialogResult.OK;
                form.Close();
            };

            form.Controls.AddRange(new Control[] { ok, cancel });
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            // The buttons are handed to the frame only after they exist and are wired, and the
            // frame is laid out last, once IsBare is set.
            hint.AddTrailingButtons(new Control[] { cancel, ok });
            hint.IsBare = true;
            hint.Layout();
            // The out parameters are assigned only at the end, after all wiring. Callers read
            // SelectedIndex and Text from them once the dialog has returned.
            reasonBox = reasons;
            detailsBox = details;
            return form;
        }

        // Screenshot: several incidents where some still need a human look.
        internal static int RenderCloseDialogPreview()
        {
            // Three sample open incidents, the third of Kind "tamper", so the batch list, the
            // heading and (where NeedsAttention holds) the warning all show.
            var several = new List<Incident>
            {
                new Incident { Id = "INC-2026-0017", Title = "Unusual device unlock (device approval)", Status = "open" },
                new Incident { Id = "INC-2026-0018", Title = "Unusual device unlock (device approval)", Status = "open" },
                new Incident { Id = "INC-2026-0022", Title = "Firewall changed outside Quametix", Status = "open", Kind = "tamper" },
            };
            Form form;
            using (form = CreateCloseDialog(several, out var reasons, out var details))
            {
                // Placed far outside any screen so the form can be shown and painted without
                // appearing visibly.
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-3000, -3000);
                form.Show();
                // DoEvents lets the form handle its pending show and layout messages before the
                // selection is made and again before the capture.
                Application.DoEvents();
                // Setting the index raises SelectedIndexChanged, which reruns layout and updates
                // the OK button before the picture is taken.
                reasons.SelectedIndex = 1;
                Application.DoEvents();
                using (var bitmap = new Bitmap(form.Width, form.Height))
                {
                    // Uses the form's outer Width and Height, so the capture includes the window
                    // frame and not just the client area.
                    form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
                    bitmap.Save(Path.Combine(Path.GetTempPath(), "quametix-closedialog.png"),
                        System.Drawing.Imaging.ImageFormat.Png);
                }
                form.Close();
            }
            // Always returns 0; any failure while saving would surface as an exception rather than
            // a different value.
            return 0;
        }

        // Close them together - the same process and reason apply, and each still keeps
        // its own timeline entry.
        private void CloseIncidents(IList<string> ids)
        {
            // In viewer mode nothing is changed.
            if (BlockIfViewerMode()) return;
            // Only incidents that are still open go on; ids for incidents already closed drop out
            // here.
            var open = ids.Select(FindIncident).Where(IsOpenIncident).ToList();
            if (open.Count == 0)
            {
                MessageDialogs.Show(this, "The selected incidents are closed already.", "Close incidents");
                return;
            }

            // The overload taking the incident list (chosen by argument type) asks for the reason.
            // A null result means nothing was chosen, and nothing is changed.
            var reason = CloseIncidents(open);
            if (reason == null) return;

            // Re-read each one, it may have changed meanwhile.
            foreach (var scanned in open)
            {
                // Falls back to the in-memory copy when the store returns nothing for the id.
                var incident = IncidentStore.LoadById(scanned.Id) ?? scanned;
                // Skips incidents that were closed elsewhere after the list was read, so they get
                // no second close entry.
                if (incident.Status == "closed") continue;
                incident.Status = "closed";
                incident.Closed = DateTime.UtcNow;
                // The batch note counts from the original open list. For three incidents it reads
                // "closed together with 2 other incidents", for two "1 other incident", and for
                // one there is no note.
                IncidentStore.AddTimelineEntry(incident, Environment.UserName,
                    "Changed - status: closed - reason: " + reason
                    + (open.Count > 1 ? "   (closed together with " + (open.Count - 1) + " other incident" + (open.Count > 2 ? "s" : "") + ")" : ""));
                // The timeline entry is added before saving, so the status change and its reason
                // are stored together.
                IncidentStore.Save(incident);
            }
            RefreshIncidentList();
            // The count shown is the size of the open list, including any incident skipped above
            // as already closed.
            statusLabel.Text = open.Count + " incident" + (open.Count == 1 ? "" : "s") + " closed";
        }

        // Export one incident as a report.
        private void SaveIncidentReport(Incident incident)
        {
            try
            {
                // Reloads the incident so the report reflects the stored state, falling back to
                // the passed copy. The file name uses the local time, for example
                // INC-2026-0017-report-2026-01-05-1430.html.
                string path = SecurityReport.SaveReportFile(IncidentStore.BuildHtmlReport(IncidentStore.LoadById(incident.Id) ?? incident), incident.Id + "-report-"
                    + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".html");
                statusLabel.Text = "incident report saved: " + path;
                // Opening the file with its default program is best effort; a failure there leaves
                // the status showing the saved path.
                try { Process.Start(path); } catch { /* a saved report is enough */ }
            }
            catch (Exception ex) { statusLabel.Text = "incident report failed: " + ex.Message; }
        }

        // One report for a whole filtered list.
        private void ComputeRulesHash(List<Incident> shown)
        {
            try
            {
                // Builds one combined report from the incidents passed in, with their count in the
                // file name, for example incidents-12-report-….html. Any failure ends up in the
                // status text.
                string path = SecurityReport.SaveReportFile(IncidentStore.BuildReport(shown), "incidents-" + shown.Count + "-report-"
                    + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".html");
                statusLabel.Text = "report with " + shown.Count + " incidents saved: " + path;
                try { Process.Start(path); } catch { /* a saved report is enough */ }
            }
            catch (Exception ex) { statusLabel.Text = "incident report failed: " + ex.Message; }
        }

        // Plain text of one incident, for the AI dialog.
        private string BuildIncidentReportText(Incident incident)
        {
            var text = new StringBuilder();
            // The first line combines id, title, category, local detection time, status and
            // majority. "(decided)" is used when MajorDecided is set, otherwise "(by the
            // criteria)".
            text.AppendLine(incident.Id + " - " + incident.Title + " (" + incident.Category
                + "), detected " + DateTimeConvert.ToLocal(incident.Detected).ToString("yyyy-MM-dd HH:mm")
                + ", status " + incident.StatusText + ", "
                + (incident.IsMajor ? "MAJOR" : "not major") + (incident.MajorDecided ? " (decided)" : " (by the criteria)"));
            text.AppendLine("Criteria: critical services " + incident.CriticalServices
                + ", malicious access " + incident.MaliciousAccess
                + ", clients " + incident.Clients + ", reputation " + incident.Reputation
                + ", duration " + incident.Duration + ", spread " + incident.Spread
                + ", data loss " + incident.DataLoss + ", economic " + incident.Economic);
            // Auto-close, review and due lines appear only when they apply, so a plain incident
            // yields just the header, criteria and timeline.
            if (incident.AutoClosed)
                text.AppendLine("Closed automatically by Quametix " + DateTimeConvert.ToLocal(incident.Closed).ToString("yyyy-MM-dd HH:mm")
                    + ": " + incident.AutoCloseReason + " (can be reopened: Open > Reopen)");
            if (incident.NeedsReview)
                text.AppendLine("Needs review: an unauthorised firewall change - Quametix never closes it automatically; a person must judge and close it.");
            if (incident.NextDue.Length > 0)
                text.AppendLine("Next: " + incident.NextDue + (incident.Overdue ? " - OVERDUE" : ""));
            if (incident.Impact.Length > 0) text.AppendLine("Impact: " + incident.Impact);
            if (incident.RootCause.Length > 0) text.AppendLine("Root cause: " + incident.RootCause);
            if (incident.Measures.Length > 0) text.AppendLine("Measures: " + incident.Measures);
            text.AppendLine("Timeline:");
            // Only the last 40 timeline entries are included. With 55 entries, 15 are skipped;
            // with fewer than 40, Math.Max keeps the skip at 0.
            foreach (var entry in incident.Timeline.Skip(Math.Max(0, incident.Timeline.Count - 40)))
                text.AppendLine("  " + DateTimeConvert.ToLocal(entry.Time).ToString("yyyy-MM-dd HH:mm") + " " + entry.Who + ": " + entry.Text);
            return text.ToString();
        }

        // Plain text of the incidents from the last N days - any incident still open is
        // included whatever its age.
        private string BuildStatusSummary(int days)
        {
            // The cutoff is days back from now in UTC and is compared directly with each
            // incident's Detected value.
            var cutoff = DateTime.UtcNow.AddDays(-days);
            // An incident is kept if it is recent or if its status is anything other than
            // "closed", so an old but open incident still appears.
            var list = IncidentStore.LoadAll().Where(i => i.Detected >= cutoff || i.Status != "closed").ToList();
            var settings = "Automatic close: " + (IncidentStore.AutoCloseOn
                ? "on (Quametix's own incidents - stopped protection service, interrupted security logging, Under Attack mode - are closed once resolved and quiet for 24 h; never major ones, ones a person worked on, or firewall tampering)"
                : "off") + ".";
            // With nothing to list, one sentence reports that, along with whether the incident log
            // is on and the auto-close setting.
            if (list.Count == 0)
                return "No incidents in the last " + days + " days and none open (incident log "
                    + (IncidentStore.LoggingEnabled ? "on" : "off") + "). " + settings;
            // The auto-close setting comes first, then each incident's text, joined by newlines.
            return settings + "\n" + string.Join("\n", list.Select(BuildIncidentReportText).ToArray());
        }

        /// <summary>
        /// Picks the report stage from the sent dates, with DateTime.MinValue meaning not sent: no
        /// initial notification gives "initial notification", otherwise no intermediate report
        /// gives "intermediate report", else "final report".
        /// </summary>
        private void AskAiForDoraReport(Incident incident, Form owner)
        {
            OpenAskAi("Help me with this ICT incident under DORA: is the classification (major or not) plausible, what is missing, and draft the text for the "
                + (incident.InitialSent == DateTime.MinValue ? "initial notification" : incident.IntermediateSent == DateTime.MinValue ? "intermediate report" : "final report")
                + " (what happened, impact, measures, root cause) in plain, factual language.",
                BuildIncidentReportText(incident), owner);
        }

        // Keep the "Under Attack mode" button and the tray icon in step with reality - the mode
        // ends by itself and the GUI can be closed while it is on.
        private void UpdateUnderAttackState()
        {
            // The button may not exist yet, and in that case nothing is updated.
            if (underAttackButton == null) return;
            bool active = UnderAttackMode.Active;
            string caption = active ? "UNDER ATTACK " + UnderAttackMode.UntilText : "Under Attack";
            // The text is assigned only when it differs, since the caption changes only when the
            // mode or UntilText changes.
            if (underAttackButton.Text != caption) underAttackButton.Text = caption;
            underAttackButton.BackColor = active ? Color.FromArgb(200, 0, 0) : SystemColors.Control;
            underAttackButton.ForeColor = active ? Color.White : Color.FromArgb(180, 0, 0);
            // IsBlocking holds the last state acted on, so the tray update below runs only on a
            // switch between on and off, not on every call.
            if (active == IsBlocking) return;
            IsBlocking = active;
            // Tray failures are swallowed. Since IsBlocking is already updated, the same switch is
            // not retried on the next call.
            try
            {
                if (trayIcon != null)
                {
                    trayIcon.Text = active ? "Quametix - UNDER ATTACK mode" : "Quametix AI Security";
                    NotifyUnderAttack(active);
                    IconIndex = -1;
                    UpdateTrayAnimation();
                }
            }
            catch { /* ignore */ }
        }
    }
}
