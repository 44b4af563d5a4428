/*
 * Builds the incident dialog and two helpers for it. BuildIncidentForm creates a form with five
 * collapsible sections: incident fields, classification criteria with a decision, three reporting
 * steps, free-text notes, and the timeline with its hash-chain check. It stores every control and
 * callback on one IncidentEditor, linked to an AppState that also holds the owner, the incident
 * and the form. Construction runs in a fixed order: create the controls, wire the events, run the
 * initial refresh callbacks, then size the form to its content within the work area.
 * PaintRoundedPanel draws the card panels, and CreateIncident builds an in-memory incident whose
 * timeline entries are spaced evenly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView {
    public partial class MainForm : Form {

        /// <summary>
        /// When offScreen is true, the form opens at a fixed far-negative manual position instead
        /// of centred on the parent, and the NoActivateForm flag is set. The returned form is not
        /// shown here, so the caller decides how and when to display it.
        /// </summary>
        internal static Form BuildIncidentForm(MainForm owner, Incident incident, bool offScreen) {
            var state = new AppState();
            state.Owner = owner;
            state.Incident = incident;
            // Every pixel size below goes through this delegate, so the layout follows
            // Theme.ScaleToPixels rather than using raw numbers.
            Func<float, int> scale = Theme.ScaleToPixels;
            state.Scale = scale;

            var form = new NoActivateForm();
            form.noActivate = offScreen;
            form.Text = incident.Id + " - " + incident.Title;
            form.StartPosition = offScreen ? FormStartPosition.Manual : FormStartPosition.CenterParent;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.ShowInTaskbar = false;
            form.FormBorderStyle = FormBorderStyle.Sizable;
            state.IncidentView = form;
            if (offScreen) form.Location = new Point(-32000, -32000);

            var editor = new IncidentEditor();
            editor.HostLayout = state;

            form.Font = DialogFrame.Body;
            form.BackColor = Color.White;
            form.ForeColor = DialogFrame.TextColor;
            // This is only a starting size. It is replaced near the end, once the real content
            // height is known.
            form.ClientSize = new Size(scale(820), scale(640));

            editor.LeftPanel = new Panel {
                Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White
            };
            // GroupsPanel sits inside the auto-scrolling LeftPanel, so content taller than the
            // window scrolls instead of being cut off.
            editor.GroupsPanel = new Panel { Location = Point.Empty, Size = new Size(scale(820), scale(600)), BackColor = Color.White };
            editor.LeftPanel.Controls.Add(editor.GroupsPanel);
            // RefreshLayout stays null while the sections are built. It is assigned
            // FitFormToContent only after every group and its events exist.
            editor.RefreshLayout = null;
            editor.IncidentGroups = new List<CollapsibleSection>();

            Func<string, CollapsibleSection> addGroup = editor.AddGroup;
            editor.CreateLabel = CreateInfoLabel;
            Action<TextBox, string> setCue = InstallHandleCreatedHandler;

            // Each AddGroup call returns a CollapsibleSection. Each section later gets a
            // HeightFunc for laying out its content and, except the Timeline group, a TitleFunc
            // for its header summary.
            var incidentGroup = addGroup("Incident");
            editor.TitleLabel = editor.CreateLabel("Title");
            editor.TitleBox = new TextBox { Text = incident.Title };

            editor.OwnerLabel = editor.CreateLabel("Category");
            // The StatusCombo keeps the default editable style, so Text can hold a category that
            // is not in the list.
            editor.StatusCombo = new ComboBox();
            editor.StatusCombo.Items.AddRange(new object[] {
                "Cyber attack", "Unauthorised change", "Unauthorised access", "Malware", "Data loss / leak",
                "Security control unavailable", "Security logging interrupted", "Availability / outage", "Other"
            });
            // Setting Text rather than SelectedItem keeps a stored category even when it matches
            // none of the listed entries.
            editor.StatusCombo.Text = incident.Category;

            editor.ImpactLabel = editor.CreateLabel("Status");
            editor.ImpactCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            editor.ImpactCombo.Items.AddRange(new object[] { "open", "investigating", "resolved", "closed" });
            editor.ImpactCombo.SelectedItem = incident.Status;
            // If the stored status is not one of the four listed values, SelectedItem leaves the
            // index at -1, and this falls back to the first entry, "open".
            if (editor.ImpactCombo.SelectedIndex < 0) editor.ImpactCombo.SelectedIndex = 0;

            editor.ResponsibleLabel = editor.CreateLabel("Responsible");
            editor.ResponsibleBox = new TextBox { Text = incident.Owner };
            setCue(editor.ResponsibleBox, "who handles it");

            incidentGroup.ContentPanel.Controls.AddRange(new Control[] {
                editor.TitleLabel, editor.TitleBox, editor.OwnerLabel, editor.StatusCombo,
                editor.ImpactLabel, editor.ImpactCombo, editor.ResponsibleLabel, editor.ResponsibleBox
            });
            incidentGroup.HeightFunc = editor.LayoutFields;
            incidentGroup.TitleFunc = editor.BuildSummary;

            editor.ActiveGroup = addGroup("Classification (DORA criteria)");
            var hint = new Label {
                AutoSize = true, Text = "Tick what applies - Quametix suggests, you decide",
                ForeColor = DialogFrame.MutedTextColor, Font = Theme.GetCachedFont(8.25f, FontStyle.Regular)
            };
            editor.ActiveGroup.Frame.Controls.Add(hint);
            editor.ActiveGroup.Controls.Add(hint);

            Func<string, bool, CheckBox> addOption = editor.AddOption;
            // Each option box starts ticked according to the matching incident flag. The eight
            // boxes are collected in OptionBoxes below, so that order is used wherever they are
            // iterated.
            editor.AffectsWebBox = addOption("Critical or important functions / services affected", incident.CriticalServices);
            editor.AffectsApiBox = addOption("Malicious unauthorised access (data losses possible)", incident.MaliciousAccess);
            editor.AffectsLoginBox = addOption("Clients / counterparts / transactions affected", incident.Clients);
            editor.AffectsPaymentsBox = addOption("Reputational impact", incident.Reputation);
            editor.NotifyCustomersBox = addOption("Duration or service downtime above threshold", incident.Duration);
            editor.PublicBox = addOption("Two or more EU Member States affected", incident.Spread);
            editor.PostmortemBox = addOption("Data losses (availability, integrity, confidentiality)", incident.DataLoss);
            editor.OtherOptionBox = addOption("Economic impact above threshold", incident.Economic);

            editor.OptionBoxes = new[] {
                editor.AffectsWebBox, editor.AffectsApiBox, editor.AffectsLoginBox, editor.AffectsPaymentsBox,
                editor.NotifyCustomersBox, editor.PublicBox, editor.PostmortemBox, editor.OtherOptionBox
            };

            editor.ExtraPanel = new Panel { BackColor = Color.White };
            editor.ExtraPanel.Paint += PaintRoundedPanel;
            editor.StartLabel = new Label {
                AutoSize = true,
                Font = DialogFrame.BodyBold
            };

            editor.EndLabel = new Label { AutoSize = false, AutoEllipsis = true };

            editor.DurationCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            editor.DurationCombo.Items.AddRange(new object[] { "Decision: follow the criteria", "Decision: MAJOR incident", "Decision: not major" });
            // This maps two flags to one of three entries. If MajorDecided is false, the result is
            // 0 whatever Major holds. If it is true, Major true gives 1 and false gives 2.
            editor.DurationCombo.SelectedIndex = !incident.MajorDecided ? 0 : incident.Major ? 1 : 2;

            editor.ExtraPanel.Controls.AddRange(new Control[] { editor.StartLabel, editor.EndLabel, editor.DurationCombo });

            editor.ActiveGroup.ContentPanel.Controls.Add(editor.ExtraPanel);

            editor.ActiveGroup.HeightFunc = editor.LayoutCriteria;
            editor.GetIncident = editor.ReadCriteria;
            editor.IsValid = editor.IsMajorSelected;
            editor.ActiveGroup.TitleFunc = editor.BuildClassificationSummary;
            editor.ClearFields = editor.RefreshClassification;

            editor.SelectedGroup = addGroup("Reporting to the authority");

            // The three sent times are copied onto the editor. DateTime.MinValue means not sent,
            // which the section's expanded state checks further down.
            editor.StartTime = incident.InitialSent;
            editor.EndTime = incident.IntermediateSent;
            editor.UpdateTime = incident.FinalSent;

            editor.GroupPanels = new Panel[3];
            editor.GroupLabels = new Label[3];
            editor.GroupTitles = new Label[3];
            editor.GroupLinks = new LinkLabel[3];
            editor.GroupStates = new Label[3];
            string[] stepTitles = new[] { "1. Initial notification", "2. Intermediate report", "3. Final report" };
            // Reload is left null during construction. It is set to RefreshControlState only after
            // all sections are wired.
            editor.Reload = null;
            // The loop builds one card per reporting step. The five arrays and stepTitles all use
            // the same index, 0 to 2.
            for (int step = 0; step < 3; step++) {
                // Each step gets its own StepSentHandler holding its stepIndex, so a click on one
                // link acts on that step alone.
                var sentHandler = new StepSentHandler();
                sentHandler.incidentView = editor;
                sentHandler.appState = state;
                sentHandler.stepIndex = step;

                editor.GroupPanels[step] = new Panel { BackColor = Color.White };
                editor.GroupPanels[step].Paint += PaintRoundedPanel;

                editor.GroupLabels[step] = new Label { AutoSize = false, AutoEllipsis = true, Font = DialogFrame.BodyBold, Text = stepTitles[step] };

                editor.GroupTitles[step] = new Label { AutoSize = false, AutoEllipsis = true, ForeColor = DialogFrame.MutedTextColor };

                editor.GroupLinks[step] = new LinkLabel {
                    AutoSize = true, Text = "Mark as sent", Font = DialogFrame.BodyBold,
                    LinkBehavior = LinkBehavior.HoverUnderline
                };

                editor.GroupStates[step] = new Label {
                    AutoSize = true, Font = DialogFrame.BodyBold, ForeColor = DialogFrame.SuccessFill, Visible = false
                };

                editor.GroupPanels[step].Controls.AddRange(new Control[] { editor.GroupLabels[step], editor.GroupTitles[step], editor.GroupLinks[step], editor.GroupStates[step] });
                editor.GroupLinks[step].LinkClicked += sentHandler.MarkStepSent;
                ToolTips.SetToolTip(editor.GroupLinks[step], "Records now as the time this report went to the authority - saved with Save");
                editor.SelectedGroup.ContentPanel.Controls.Add(editor.GroupPanels[step]);
            }

            editor.SelectedGroup.HeightFunc = editor.LayoutTimelineSteps;
            editor.SelectedGroup.TitleFunc = GetMajorIncidentNote;

            editor.GetCurrentIncident = editor.ReadTimestamps;
            editor.FormatTime = FormatRelativeTime;
            editor.GetImpact = editor.FirstUnsentStep;
            editor.GetTimeOf = GetDueDate;
            editor.Save = editor.RefreshDeadlines;

            editor.TargetGroup = addGroup("What happened");
            editor.TargetGroup.ToggleText = "Fill in";
            editor.FieldPairs = new List<KeyValuePair<Label, TextBox>>();

            Func<string, string, string, TextBox> addNoteField = editor.AddNoteField;

            editor.NoteBox = addNoteField("Impact", incident.Impact, "What was affected, and for how long?");
            editor.ImpactNoteBox = addNoteField("Root cause", incident.RootCause, "Why did it happen?");
            editor.ActionBox = addNoteField("Measures", incident.Measures, "What was done so it does not happen again?");

            editor.TargetGroup.HeightFunc = editor.LayoutNoteFields;
            editor.TargetGroup.TitleFunc = editor.SummarizeNotes;

            editor.LastGroup = addGroup("Timeline");

            // VerifyTimeline returns null when the chain checks out. Any other value is shown as
            // the reason after "CHANGED - " with the High tone.
            string chainError = IncidentStore.VerifyTimeline(incident);

            var chainLabel = new ToneLabel {
                Text = chainError == null ? "✓ Intact - hash chain verified" : "CHANGED - " + chainError,
                Tone = chainError == null ? Level.Medium : Level.High
            };
            editor.ProtectionState = new ScopeToggle();
            editor.LastGroup.Frame.Controls.Add(chainLabel);
            editor.LastGroup.Frame.Controls.Add(editor.ProtectionState);
            editor.LastGroup.Controls.Add(chainLabel);
            editor.LastGroup.Controls.Add(editor.ProtectionState);
            ToolTips.SetToolTip(chainLabel, "Each entry's hash covers the one before - a later change to an entry would show here");
            ToolTips.SetToolTip(editor.ProtectionState, "People only: hides Quametix's automatic entries");

            editor.SecondaryPanel = new Panel { BackColor = Color.White, Padding = new Padding(1) };
            editor.SecondaryPanel.Paint += editor.PaintSectionBorder;
            editor.Editor = new IncidentList { Dock = DockStyle.Fill };
            editor.SecondaryPanel.Controls.Add(editor.Editor);
            // Timeline entries are converted with ToNoteRecord before being handed to the list, so
            // the list never holds the incident's own entry objects.
            editor.Editor.SetEntries(incident.Timeline.Select(ToNoteRecord));
            editor.ProtectionState.Changed += editor.CopyPeopleOnlyFlag;

            editor.SearchBox = new TextBox();
            setCue(editor.SearchBox, "Add a note to the timeline...");
            editor.SearchButton = new Button { Text = "Add" };

            ToolTips.SetToolTip(editor.SearchButton, "Adds the note to the timeline - saved with Save");

            editor.LastGroup.ContentPanel.Controls.AddRange(new Control[] { editor.SecondaryPanel, editor.SearchBox, editor.SearchButton });
            // ItemCount reserves scale(150) for the timeline list. The final height calculation
            // subtracts this reserve and adds the list's real content height instead.
            editor.ItemCount = scale(150);
            editor.LastGroup.HeightFunc = editor.LayoutAuditArea;

            editor.Tags = new List<string>();
            editor.OnChanged = editor.UpdateTimelineTitle;
            // This is called once here so the Timeline header text exists before the first layout,
            // not only after a change.
            editor.OnChanged();

            // For the header subtitle, a null Source becomes empty and adds nothing. A source
            // starting with "entered on" (any case) is appended as " - entered on ...", and any
            // other source as " by <source>". An auto-close reason takes precedence over the
            // needs-review note.
            string source = incident.Source ?? "";
            editor.Mode = DialogFrame.CreateHeader(
                "shield", incident.Title,
                incident.Id + " - detected " + DateTimeConvert.ToLocal(incident.Detected).ToString("yyyy-MM-dd HH:mm")
                    + (source.Length == 0 ? "" : source.StartsWith("entered on", StringComparison.OrdinalIgnoreCase) ? " - " + source : " by " + source)
                    + (incident.AutoClosed ? " - closed automatically: " + incident.AutoCloseReason : incident.NeedsReview ? " - needs review: the firewall was changed outside Quametix (never closed automatically)" : "")
            );

            var bar = DialogFrame.CreateBar();

            var askAiButton = new Button { Text = "Ask AI..." };
            var reportButton = new Button { Text = "Incident report (DORA)..." };

            // Reopen is visible only when Status equals "closed" exactly; the comparison is
            // case-sensitive.
            editor.ApplyButton = new Button { Text = "Reopen", Visible = incident.Status == "closed" };

            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            // Save has no DialogResult, so clicking it does not close the form by itself. Its
            // Click handler, OnCloseClicked, is wired below.
            var saveButton = new Button { Text = "Save" };
            DialogFrame.StyleButton(saveButton, Phase.Starting);
            bar.AddLeft(askAiButton);
            bar.AddLeft(reportButton);
            bar.AddRight(editor.ApplyButton);
            bar.AddRight(cancelButton);
            bar.AddRight(saveButton);

            ToolTips.SetToolTip(askAiButton, "Checks the classification and drafts the text for the report");
            ToolTips.SetToolTip(reportButton, "The information for the notification to the authority - opens in the browser (print / save as PDF)");
            ToolTips.SetToolTip(editor.ApplyButton, "Opens the incident again - saved with Save, recorded in the timeline");

            // With CancelButton set, pressing Escape clicks Cancel, which closes the dialog with
            // DialogResult.Cancel.
            form.CancelButton = cancelButton;

            form.Controls.Add(editor.LeftPanel);
            form.Controls.Add(editor.Mode);
            form.Controls.Add(bar);

            editor.OnApply = editor.RefreshAuditTrail;
            editor.Reload = editor.RefreshControlState;
            // Every one of the eight criteria boxes triggers OnLayoutInvalidated when its tick
            // changes.
            for (int i = 0; i < editor.OptionBoxes.Length; i++) editor.OptionBoxes[i].CheckedChanged += editor.OnLayoutInvalidated;
            editor.DurationCombo.SelectedIndexChanged += editor.OnCriteriaToggled;

            editor.ImpactCombo.SelectedIndexChanged += editor.OnDecisionChanged;
            editor.StatusCombo.TextChanged += editor.OnSeverityChanged;
            editor.ApplyButton.Click += editor.ResetStatusToOpen;

            // Start-up expansion: the Incident group opens only when the timeline has more than 8
            // rows. Classification opens only when the timeline is that long, no box is ticked, no
            // decision is stored and Classified is unset. Reporting opens only for a non-major
            // incident with no report sent. Notes open only with a long timeline and all note
            // fields empty.
            bool longTimeline = editor.Editor.RowCount > 8;
            incidentGroup.IsExpanded = longTimeline;
            editor.ActiveGroup.IsExpanded = longTimeline && !editor.OptionBoxes.Any(IsChecked)
                && !incident.MajorDecided && incident.Classified == DateTime.MinValue;
            editor.SelectedGroup.IsExpanded = !incident.IsMajor
                && editor.StartTime == DateTime.MinValue && editor.EndTime == DateTime.MinValue && editor.UpdateTime == DateTime.MinValue;
            editor.TargetGroup.IsExpanded = longTimeline && editor.FieldPairs.All(IsNoteFieldEmpty);

            editor.GroupIndexer = state.LayoutGroup;
            // This sum is 84 logical units (24 + 8 + 30 + 10 + 12) before scaling. At a scale of 1
            // it is 84 pixels.
            editor.Index = scale(24) + scale(8) + scale(30) + scale(10) + scale(12);
            // Dirty is cleared after all initial values are loaded.
            editor.Dirty = false;

            editor.RefreshLayout = editor.FitFormToContent;

            editor.LeftPanel.Resize += editor.RefreshSummary;
            editor.Title = null;
            editor.CanApply = editor.ConfirmClosureReason;
            editor.OnCancel = editor.AddAuditNote;

            editor.SearchButton.Click += editor.OnNoteSubmitted;
            editor.SearchBox.KeyDown += editor.OnNoteKeyDown;

            editor.OnClose = editor.SaveIncident;

            saveButton.Click += editor.OnCloseClicked;
            reportButton.Click += editor.OnSaveClicked;
            askAiButton.Click += state.OpenIncident;

            DialogFrame.ApplyTheme(form);
            // These three refreshes fill the classification, deadline and audit displays once.
            // They run after the theme is applied and before the first layout pass, so the
            // measured sizes include their text.
            editor.ClearFields();
            editor.Save();
            editor.OnApply();

            form.PerformLayout();
            editor.RefreshLayout();
            Rectangle workArea = DialogFrame.GetWorkArea(form);
            int frameWidth = form.Width - form.ClientSize.Width, frameHeight = form.Height - form.ClientSize.Height;

            // The list's ItemCount reserve is swapped for its real height, with a minimum of
            // scale(150). For example, at scale 1 with a header of 60, a GroupsPanel of 900 and
            // list content of 400, the result is 60 + 56 + 750 + 402 = 1268.
            int wantedHeight = editor.Mode.Height + scale(56) + (editor.GroupsPanel.Height - editor.ItemCount) + Math.Max(scale(150), editor.Editor.ContentHeight + 2);
            // The width can only shrink to fit the work area. The height is capped at the work
            // area minus the window frame, but never goes below scale(360).
            form.ClientSize = new Size(Math.Min(form.ClientSize.Width, workArea.Width - frameWidth), Math.Max(scale(360), Math.Min(wantedHeight, workArea.Height - frameHeight)));

            // The minimum size is 640 by 420 scaled, plus the frame, but never larger than the
            // work area.
            form.MinimumSize = new Size(Math.Min(workArea.Width, scale(640) + frameWidth), Math.Min(workArea.Height, scale(420) + frameHeight));
            form.Shown += editor.OnActivated;
            // The timeline list is the control that receives focus when the form opens.
            form.ActiveControl = editor.Editor;
            return form;
        }

        /// <summary>
        /// This draws a panel as a rounded card. The panel's Tag must be a Color[] holding a fill
        /// colour followed by a border colour. Without one, the handler returns before painting
        /// anything.
        /// </summary>
        private static void PaintRoundedPanel(object sender, PaintEventArgs e) {
            var panel = sender as Panel;
            if (panel == null) return;
            var colors = panel.Tag as Color[];
            if (colors == null || colors.Length < 2) return;
            Graphics g = e.Graphics;
            // The corners outside the rounded path are first cleared to the parent's opaque
            // background, so they blend into the surroundings. A panel with no parent uses its own
            // background.
            g.Clear(DialogFrame.OpaqueBackground(panel.Parent ?? panel));
            Theme.ApplySmoothing(g);
            // Offsetting by 0.5 and shrinking by 1.5 keeps the one-pixel border inside the panel
            // bounds. The corner radius is 8 scaled units.
            using (GraphicsPath path = Theme.CreateRoundedPath(new RectangleF(0.5f, 0.5f, panel.Width - 1.5f, panel.Height - 1.5f), Theme.ScaleToPixels(8f))) {
                using (var brush = new SolidBrush(colors[0])) {
                    g.FillPath(brush, path);
                }
                using (var pen = new Pen(colors[1])) {
                    g.DrawPath(pen, path);
                }
            }
        }

        /// <summary>
        /// This builds an incident with no report sent and no closure, marked as detected two hours
        /// ago. When classified is true, it is also marked as classified one hour ago, with the
        /// first two criteria flags ticked.
        /// </summary>
        private static Incident CreateIncident(string id, string kind, string category, string status, string title, bool classified, string[] timeline, int minutesApart) {
            DateTime now = DateTime.UtcNow;
            var incident = new Incident {
                Id = id,
                Kind = kind,
                Category = category,
                Status = status,
                Title = title,
                Source = "Quametix on PC-1",
                Detected = now.AddHours(-2),
                Classified = classified ? now.AddHours(-1) : DateTime.MinValue,
                CriticalServices = classified,
                MaliciousAccess = classified,
                InitialSent = DateTime.MinValue,
                IntermediateSent = DateTime.MinValue,
                FinalSent = DateTime.MinValue,
                Closed = DateTime.MinValue
            };
            // Each timeline string must contain a '|'. The text before the first '|' and the text
            // after it are passed as the two parts of the entry. Without a '|', IndexOf returns -1
            // and Substring throws.
            foreach (string entry in timeline) {
                int separator = entry.IndexOf('|');
                IncidentStore.AddTimelineEntry(incident, entry.Substring(0, separator), entry.Substring(separator + 1));
            }
            // Entry times are overwritten after the entries are added. Entry i is placed at
            // detection time plus i × minutesApart; for example, with minutesApart 15, the third
            // entry falls 30 minutes after detection.
            for (int i = 0; i < incident.Timeline.Count; i++) incident.Timeline[i].Time = now.AddHours(-2).AddMinutes(i * minutesApart);
            return incident;
        }
    }
}
