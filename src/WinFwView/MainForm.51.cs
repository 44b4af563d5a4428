/*
 * Lays out, refreshes and saves the incident editor: criteria checkboxes, a classification banner,
 * a three-step timeline of notifications to the authority, free-text note fields and an audit area
 * with a note box. Control values are read into Incident objects. On save, they are compared with
 * the copy reloaded from IncidentStore by id, and every difference goes into one "Changed - ..."
 * timeline entry before the incident is stored and shown again. Small nested classes hold the
 * state that event handlers and LINQ predicates need. The rest of the file holds a PASS/FAIL
 * control checker, a stale-session filter, a one-time replay of startup events, and a loop that
 * turns wait-handle signals into UI-thread refreshes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App;
using Firewall;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        private sealed partial class IncidentEditor
        {
            /// <summary>
            /// Uses two columns only if every option box's preferred width fits half the width,
            /// less a 24-unit gap; otherwise it uses one full-width column. For example, at scale 1
            /// with w=600 each column is (600-24)/2 = 288. In two-column mode box i goes to column
            /// i%2 and row i/2. Returns the total height used, so callers can stack the next block
            /// below it.
            /// </summary>
            public int LayoutCriteria(int w)
            {
                ColumnFitter fitter = new ColumnFitter();
                fitter.incidentView = this;
                fitter.appState = HostLayout;
                fitter.columnWidth = (w - HostLayout.Scale(24f)) / 2;
                int rowH = HostLayout.Scale(24f),
                    majorBtnH = HostLayout.Scale(42f);
                // All stops at the first box that is too wide. An empty OptionBoxes counts as
                // fitting, because All on an empty sequence is true.
                bool twoColumns = OptionBoxes.All(fitter.FitsColumn);
                if (!twoColumns) fitter.columnWidth = w;
                for (int i = 0; i < OptionBoxes.Length; i++)
                    if (twoColumns) OptionBoxes[i].SetBounds(i % 2 == 0 ? 0 : fitter.columnWidth + HostLayout.Scale(24f), i / 2 * rowH, fitter.columnWidth, HostLayout.Scale(22f));
                    else OptionBoxes[i].SetBounds(0, i * rowH, fitter.columnWidth, HostLayout.Scale(22f));

                // The banner panel starts below a fixed 4 rows (two columns) or 8 rows (one
                // column), plus 6 units of spacing, whatever the box count.
                int fitTop = (twoColumns ? 4 : 8) * rowH + HostLayout.Scale(6f);
                ExtraPanel.SetBounds(0, fitTop, w, majorBtnH);

                // The duration combo is 250 units wide, right-aligned with a 12-unit margin, and
                // centred vertically in the 42-unit banner.
                DurationCombo.SetBounds(w - HostLayout.Scale(12f) - HostLayout.Scale(250f), (majorBtnH - DurationCombo.Height) / 2, HostLayout.Scale(250f), DurationCombo.Height);
                StartLabel.Location = new Point(HostLayout.Scale(12f), (majorBtnH - StartLabel.PreferredHeight) / 2);
                // EndLabel starts 12 units past StartLabel's right edge and stretches to 12 units
                // before the combo, but is never narrower than 20. Example at scale 1: w=600 and
                // StartLabel width 150 give combo left 338, x=174 and width max(20, 338-12-174) =
                // 152.
                EndLabel.SetBounds(HostLayout.Scale(12f) + StartLabel.PreferredWidth + HostLayout.Scale(12f),
                                   (majorBtnH - StartLabel.PreferredHeight) / 2,
                                   Math.Max(HostLayout.Scale(20f), DurationCombo.Left - HostLayout.Scale(12f) - (HostLayout.Scale(24f) + StartLabel.PreferredWidth)),
                                   StartLabel.PreferredHeight);
                return fitTop + majorBtnH + HostLayout.Scale(2f);
            }

            /// <summary>
            /// Copies each criteria checkbox into one flag of a new Incident. No timestamps or text
            /// fields are set, so the result carries only the eight flags.
            /// </summary>
            public Incident ReadCriteria()
            {
                Incident x = new Incident();
                x.CriticalServices = AffectsWebBox.Checked;
                x.MaliciousAccess = AffectsApiBox.Checked;
                x.Clients = AffectsLoginBox.Checked;
                x.Reputation = AffectsPaymentsBox.Checked;
                x.Duration = NotifyCustomersBox.Checked;
                x.Spread = PublicBox.Checked;
                x.DataLoss = PostmortemBox.Checked;
                x.Economic = OtherOptionBox.Checked;
                return x;
            }

            public bool IsMajorSelected()
            {
                // Index 0 follows the suggestion that GetIncident computes, and index 1 forces
                // major. Every other index, including -1 when nothing is selected, means not
                // major.
                return DurationCombo.SelectedIndex == 0 ? GetIncident().SuggestMajor : DurationCombo.SelectedIndex == 1;
            }

            public string BuildClassificationSummary()
            {
                // Builds text such as "MAJOR incident - 3 criteria ticked - your decision". n=1
                // gives "1 criterion ticked", and the last part appears only when the combo is off
                // index 0.
                int n = OptionBoxes.Count(IsChecked);
                return (IsValid() ? "MAJOR incident" : "✓ Not major") + " - " +
                    (n != 0 ? n + " criteri" + (n == 1 ? "on" : "a") + " ticked" : "no criteria ticked") +
                    (DurationCombo.SelectedIndex != 0 ? " - your decision" : "");
            }

            /// <summary>
            /// The tint follows the final outcome from IsValid. When the user has overridden the
            /// combo, the label also reports the criteria's own suggestion, which may differ. The
            /// tint is stored twice in the panel's Tag, and the panel is invalidated so it
            /// repaints.
            /// </summary>
            public void RefreshClassification()
            {
                bool major = IsValid();
                bool suggestion = GetIncident().SuggestMajor;
                Color tint = major ? DialogFrame.AccentFill : DialogFrame.InfoFill;
                ExtraPanel.Tag = new Color[] { tint, tint };
                StartLabel.BackColor = tint;
                EndLabel.BackColor = tint;
                StartLabel.ForeColor = major ? DialogFrame.AccentColor : DialogFrame.SuccessFill;
                StartLabel.Text = major ? "MAJOR incident - report it" : "✓ Not major";
                EndLabel.Text = DurationCombo.SelectedIndex == 0
                    ? (major
                        ? "Suggestion: report it to the competent authority - the decision is yours."
                        : "Suggestion: no report needed - the decision is yours.")
                    : "Your decision - the criteria suggest " + (suggestion ? "major" : "not major") + ".";
                ExtraPanel.Invalidate();
            }

            /// <summary>
            /// Lays out three equal boxes separated by two gaps. For example, w=620 with gap 10
            /// gives boxW = (620-20)/3 = 200. Each link and its state label share one position;
            /// RefreshDeadlines shows only one of them.
            /// </summary>
            public int LayoutTimelineSteps(int w)
            {
                int gap = HostLayout.Scale(10f),
                    boxW = (w - 2 * gap) / 3,
                    boxH = HostLayout.Scale(74f);
                for (int i = 0; i < 3; i++)
                {
                    GroupPanels[i].SetBounds(i * (boxW + gap), 0, boxW, boxH);
                    GroupLabels[i].SetBounds(HostLayout.Scale(12f), HostLayout.Scale(8f), boxW - HostLayout.Scale(24f), HostLayout.Scale(18f));
                    GroupTitles[i].SetBounds(HostLayout.Scale(12f), HostLayout.Scale(28f), boxW - HostLayout.Scale(24f), HostLayout.Scale(18f));
                    GroupLinks[i].Location = new Point(HostLayout.Scale(12f), HostLayout.Scale(49f));
                    GroupStates[i].Location = new Point(HostLayout.Scale(12f), HostLayout.Scale(49f));
                }
                return boxH + HostLayout.Scale(2f);
            }

            /// <summary>
            /// Detection and classification times come from the host's incident, and the three sent
            /// times come from the editor's unsaved fields.
            /// </summary>
            public Incident ReadTimestamps()
            {
                Incident x = new Incident();
                x.Detected = HostLayout.Incident.Detected;
                x.Classified = HostLayout.Incident.Classified;
                x.InitialSent = StartTime;
                x.IntermediateSent = EndTime;
                x.FinalSent = UpdateTime;
                return x;
            }

            /// <summary>
            /// The result depends only on the three sent times in the editor, not on x. They are
            /// checked in order, so the first unset one wins even if a later step is set. -1 means
            /// all three were sent.
            /// </summary>
            public int FirstUnsentStep(Incident x)
            {
                if (StartTime == DateTime.MinValue) return 0;
                if (EndTime == DateTime.MinValue) return 1;
                if (UpdateTime == DateTime.MinValue) return 2;
                return -1;
            }

            /// <summary>
            /// For each step: done means a sent time is set; eligible means the incident is major
            /// and this is the step GetImpact returns; overdue means eligible and the current UTC
            /// time is past GetTimeOf. Due times are compared in UTC and shown via ToLocal. The
            /// intermediate and final due times appear only after the step before them has been
            /// sent.
            /// </summary>
            public void RefreshDeadlines()
            {
                Incident x = GetCurrentIncident();
                bool major = IsValid();
                int next = GetImpact(x);
                DateTime[] sent = new DateTime[] { StartTime, EndTime, UpdateTime };
                for (int i = 0; i < 3; i++)
                {
                    bool done = sent[i] > DateTime.MinValue;
                    bool eligible = major && i == next;
                    bool overdue = eligible && DateTime.UtcNow > GetTimeOf(x, i);
                    GroupTitles[i].Text = done ? "sent to the authority"
                                    : i == 0 ? "due " + DateTimeConvert.ToLocal(x.InitialDue).ToString("yyyy-MM-dd HH:mm") + " - " + FormatTime(x.InitialDue)
                                    : i == 1 ? (StartTime > DateTime.MinValue ? "due " + DateTimeConvert.ToLocal(x.IntermediateDue).ToString("yyyy-MM-dd HH:mm") + " - " + FormatTime(x.IntermediateDue) : "after the initial one")
                                    : (EndTime > DateTime.MinValue ? "due " + DateTimeConvert.ToLocal(x.FinalDue).ToString("yyyy-MM-dd") + " - " + FormatTime(x.FinalDue) : "when the cause is known");
                    GroupTitles[i].ForeColor = overdue ? DialogFrame.AccentColor : DialogFrame.MutedTextColor;
                    GroupStates[i].Text = done ? "Sent " + DateTimeConvert.ToLocal(sent[i]).ToString(i == 2 ? "yyyy-MM-dd" : "MM-dd HH:mm") : "";
                    GroupStates[i].Visible = done;
                    GroupLinks[i].Visible = !done;
                    // Tint priority: sent beats overdue, overdue beats next-eligible, and anything
                    // else stays white.
                    Color tint = done ? DialogFrame.InfoFill : overdue ? DialogFrame.AccentFill : eligible ? DialogFrame.WarningFill : Color.White;
                    GroupPanels[i].Tag = new Color[] { tint, DialogFrame.DisabledFill };
                    // Child controls take the panel tint so the labels do not show a different
                    // background.
                    foreach (Control inside in GroupPanels[i].Controls) inside.BackColor = tint;
                    GroupPanels[i].Invalidate();
                }
            }

            /// <summary>
            /// Builds a multiline note box under a caption and registers the pair in FieldPairs,
            /// which LayoutNoteFields and SummarizeNotes read. A muted hint label sits inside the
            /// box at (2,2). It is hidden while the box has text or focus, and clicking it moves
            /// focus into the box. Returns the box so the caller can read its text later.
            /// </summary>
            public TextBox AddNoteField(string caption, string text, string hintText)
            {
                NoteFieldBinder binder = new NoteFieldBinder();
                binder.incidentView = this;
                binder.appState = HostLayout;
                Label label = CreateLabel(caption);
                TextBox box = new TextBox();
                box.Multiline = true;
                box.AcceptsReturn = true;
                box.ScrollBars = ScrollBars.Vertical;
                // A null text becomes empty. Bare line feeds become CRLF so the multiline TextBox
                // shows them as line breaks.
                box.Text = (text ?? "").Replace("\n", "\r\n");
                binder.noteBox = box;
                TargetGroup.ContentPanel.Controls.Add(label);
                TargetGroup.ContentPanel.Controls.Add(binder.noteBox);
                FieldPairs.Add(new KeyValuePair<Label, TextBox>(label, binder.noteBox));
                Label hint = new Label();
                hint.AutoSize = true;
                hint.Text = hintText;
                hint.ForeColor = DialogFrame.MutedTextColor;
                hint.BackColor = SystemColors.Window;
                hint.Location = new Point(HostLayout.Scale(2f), HostLayout.Scale(2f));
                hint.Cursor = Cursors.IBeam;
                binder.noteLabel = hint;
                binder.noteBox.Controls.Add(binder.noteLabel);
                EventHandler update = binder.UpdateLabelVisibility;
                binder.noteBox.TextChanged += update;
                binder.noteBox.GotFocus += update;
                binder.noteBox.LostFocus += update;
                binder.noteLabel.Click += binder.FocusNoteBox;
                // Sets the hint's first visibility before any event fires. The sender is not read,
                // so null is fine.
                update(null, EventArgs.Empty);
                return binder.noteBox;
            }

            /// <summary>
            /// Each field takes 52 units: a 46-unit box starting at x=96, and a caption 4 units
            /// lower. The trailing 4 units are dropped from the height. For example, three fields
            /// give y=156 and return 152; with no fields the result is -4 units.
            /// </summary>
            public int LayoutNoteFields(int w)
            {
                int y = 0;
                foreach (KeyValuePair<Label, TextBox> pair in FieldPairs)
                {
                    pair.Key.Location = new Point(0, y + HostLayout.Scale(4f));
                    pair.Value.SetBounds(HostLayout.Scale(96f), y, w - HostLayout.Scale(96f), HostLayout.Scale(46f));
                    y += HostLayout.Scale(52f);
                }
                return y - HostLayout.Scale(4f);
            }

            /// <summary>
            /// Lists the lowercased captions of fields whose trimmed text is not empty, in
            /// FieldPairs order, for example "Filled in: impact, measures".
            /// </summary>
            public string SummarizeNotes()
            {
                string[] filled = FieldPairs.Where(HasNoteText).Select(NoteLabelText).ToArray();
                return filled.Length == 0 ? "Impact, root cause and measures are still empty" : "Filled in: " + string.Join(", ", filled);
            }

            /// <summary>
            /// Width and height are reduced by 1 because DrawRectangle covers one pixel more than
            /// its size, so the border stays inside the panel.
            /// </summary>
            public void PaintSectionBorder(object sender, PaintEventArgs e)
            {
                using (Pen pen = new Pen(DialogFrame.DisabledFill))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, SecondaryPanel.Width - 1, SecondaryPanel.Height - 1);
                }
            }

            public void CopyPeopleOnlyFlag(object sender, EventArgs e)
            {
                Editor.PeopleOnly = ProtectionState.PeopleOnly;
            }

            /// <summary>
            /// SecondaryPanel takes ItemCount as its height, which FitFormToContent computes. The
            /// search row sits 8 units below it, with an 80-unit button on the right and the box
            /// filling the rest minus an 8-unit gap. Returns the bottom of the search row.
            /// </summary>
            public int LayoutAuditArea(int w)
            {
                SecondaryPanel.SetBounds(0, 0, w, ItemCount);
                int field = ItemCount + HostLayout.Scale(8f);
                SearchButton.SetBounds(w - HostLayout.Scale(80f), field - HostLayout.Scale(2f), HostLayout.Scale(80f), HostLayout.Scale(28f));
                SearchBox.SetBounds(0, field, w - HostLayout.Scale(88f), SearchBox.Height);
                return field + HostLayout.Scale(30f);
            }

            public void UpdateTimelineTitle()
            {
                // The count includes notes added but not yet saved; Tags holds them until
                // SaveIncident writes them to the store.
                int total = HostLayout.Incident.Timeline.Count + Tags.Count;
                LastGroup.Frame.Text = "Timeline - " + total + (total == 1 ? " entry" : " entries");
                LastGroup.Frame.Invalidate();
            }

            /// <summary>
            /// Rebuilds the status chips from scratch. The chips are: the status with its first
            /// letter capitalized, a "Needs review" chip for open tamper incidents, the major or
            /// not-major outcome, the next notification deadline when one is pending, and the
            /// category text. Mode is disabled for non-major incidents, and its height is
            /// recomputed for the view's current width.
            /// </summary>
            public void RefreshAuditTrail()
            {
                bool major = IsValid();
                // No selection counts as "open". Any non-empty string works, because current[0]
                // and Substring need at least one character.
                string current = (string)ImpactCombo.SelectedItem ?? "open";
                Incident x = GetCurrentIncident();
                int next = GetImpact(x);
                Mode.Items.Clear();
                // Level mapping: open is Low, investigating is Elevated, resolved is Medium, and
                // any other status is None.
                Mode.Items.Add(new KeyValuePair<string, Level>(current == "closed" && HostLayout.Incident.AutoClosed
                        ? "Closed automatically"
                        : char.ToUpperInvariant(current[0]) + current.Substring(1),
                        current == "open" ? Level.Low
                        : current == "investigating" ? Level.Elevated
                        : current == "resolved" ? Level.Medium : Level.None));
                if (HostLayout.Incident.Kind == "tamper" && current != "closed")
                    Mode.Items.Add(new KeyValuePair<string, Level>("Needs review", Level.Elevated));
                Mode.Items.Add(major ? new KeyValuePair<string, Level>(next < 0 ? "MAJOR - reported" : "MAJOR - report it", Level.High)
                                     : new KeyValuePair<string, Level>("Not major", Level.Medium));
                if (major && next >= 0)
                {
                    DateTime due = GetTimeOf(x, next);
                    bool overdue = DateTime.UtcNow > due;
                    // The names array is indexed by the step number that GetImpact returned.
                    string[] names = new string[] { "Initial notification", "Intermediate report", "Final report" };
                    string txt = names[next];
                    Mode.Items.Add(new KeyValuePair<string, Level>(txt + (overdue ? " OVERDUE - was due " : " due ") + DateTimeConvert.ToLocal(due).ToString("MM-dd HH:mm"),
                                                                   overdue ? Level.High : Level.Elevated));
                }
                if (StatusCombo.Text.Trim().Length > 0)
                    Mode.Items.Add(new KeyValuePair<string, Level>(StatusCombo.Text.Trim(), Level.None));
                Mode.State = major ? Mode2.Auto : Mode2.Disabled;
                Mode.Height = Mode.GetPreferredHeight(HostLayout.IncidentView.ClientSize.Width);
                Mode.Invalidate();
            }

            /// <summary>
            /// After clearing, saving and applying, the selected group is set to expanded exactly
            /// when the incident is not major and no notification has been sent. A group the user
            /// has toggled by hand is locked by GroupBinding and left alone. Layout runs again only
            /// when the expanded state really changes.
            /// </summary>
            public void RefreshControlState()
            {
                ClearFields();
                Save();
                OnApply();
                bool collapse = !IsValid() && StartTime == DateTime.MinValue && EndTime == DateTime.MinValue && UpdateTime == DateTime.MinValue;
                if (!SelectedGroup.IsLocked && SelectedGroup.IsExpanded != collapse)
                {
                    SelectedGroup.IsExpanded = collapse;
                    RefreshLayout();
                }
            }

            public void OnLayoutInvalidated(object sender, EventArgs e)
            {
                Reload();
            }

            public void OnCriteriaToggled(object sender, EventArgs e)
            {
                Reload();
            }

            public void OnDecisionChanged(object sender, EventArgs e)
            {
                OnApply();
            }

            public void OnSeverityChanged(object sender, EventArgs e)
            {
                OnApply();
            }

            public void ResetStatusToOpen(object sender, EventArgs e)
            {
                // Turns off ApplyButton along with the status reset.
                ImpactCombo.SelectedItem = "open";
                ApplyButton.Enabled = false;
            }

            /// <summary>
            /// Dirty guards against re-entry when resizing child controls triggers layout again.
            /// The finally block resets it even if a layout step throws. Pass 0 assumes no vertical
            /// scrollbar. If the content comes out taller than LeftPanel, pass 1 takes the
            /// scrollbar width off and lays everything out again. Pass 1 always breaks out.
            /// </summary>
            public void FitFormToContent()
            {
                if (Dirty) return;
                Dirty = true;
                try
                {
                    int width = LeftPanel.Width;
                    int height = LeftPanel.Height;
                    for (int pass = 0; pass < 2; pass++)
                    {
                        int outer = pass == 0 ? width : width - SystemInformation.VerticalScrollBarWidth;
                        // The inner width never drops below 300 units. When it is clamped, outer
                        // is widened below so the panel still holds the 40-unit margin.
                        int inner = Math.Max(HostLayout.Scale(300f), outer - HostLayout.Scale(40f));
                        int y = HostLayout.Scale(12f);
                        foreach (CollapsibleSection section in IncidentGroups)
                            if (section != LastGroup) y += GroupIndexer(section, y, inner) + HostLayout.Scale(6f);
                        // LayoutAuditArea sizes SecondaryPanel from ItemCount, so ItemCount is set
                        // before the last group is laid out. It takes the remaining height, less
                        // Index, but at least 150 units.
                        ItemCount = Math.Max(HostLayout.Scale(150f), height - y - Index);
                        y += GroupIndexer(LastGroup, y, inner) + HostLayout.Scale(12f);
                        // On pass 0, overflowing content skips the sizing and moves to the
                        // narrower scrollbar pass.
                        if (pass == 0 && y > height) continue;
                        if (inner + HostLayout.Scale(40f) > outer) outer = inner + HostLayout.Scale(40f);
                        GroupsPanel.Size = new Size(outer, y);
                        break;
                    }
                }
                finally
                {
                    Dirty = false;
                }
            }

            public void RefreshSummary(object sender, EventArgs e)
            {
                RefreshLayout();
            }

            /// <summary>
            /// Title is cleared first, so a stale reason from an earlier call cannot survive. The
            /// closing reason is asked for only when the combo says "closed" and the stored copy is
            /// not already closed; any other case counts as confirmed. A null from CloseIncidents
            /// is treated as cancelled and returns false.
            /// </summary>
            public bool ConfirmClosureReason()
            {
                Title = null;
                Incident stored = IncidentStore.LoadById(HostLayout.Incident.Id) ?? HostLayout.Incident;
                if ((string)ImpactCombo.SelectedItem != "closed" || stored.Status == "closed") return true;
                List<Incident> closing = new List<Incident>();
                closing.Add(stored);
                Title = HostLayout.Owner.CloseIncidents(closing);
                return Title != null;
            }

            /// <summary>
            /// Blank or whitespace-only text is ignored. The note goes into Tags for the store,
            /// which SaveIncident writes and clears, and is shown in the editor straight away.
            /// </summary>
            public void AddAuditNote()
            {
                string text = SearchBox.Text.Trim();
                if (text.Length == 0) return;
                Tags.Add(text);
                IncidentList.LogEntry entry = new IncidentList.LogEntry();
                entry.Timestamp = DateTime.UtcNow;
                entry.Source = Environment.UserName;
                entry.Text = text;
                entry.Saved = true;
                Editor.AddEntry(entry);
                SearchBox.Clear();
                OnChanged();
            }

            public void OnNoteSubmitted(object sender, EventArgs e)
            {
                OnCancel();
            }

            public void OnNoteKeyDown(object sender, KeyEventArgs e)
            {
                // Enter submits the note; SuppressKeyPress keeps the key from reaching the box.
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    OnCancel();
                }
            }

            /// <summary>
            /// Reloads the stored incident by id, falling back to the in-memory copy. It records
            /// each differing field through ChangeRecorder, then copies every control value over.
            /// It sets or clears timestamps and saves. All field changes become one "Changed - a;
            /// b" timeline entry, and each pending note becomes its own entry. Tags and the closing
            /// reason are cleared only after they have been written.
            /// </summary>
            public void SaveIncident()
            {
                ChangeRecorder recorder = new ChangeRecorder();
                recorder.incidentView = this;
                recorder.appState = HostLayout;
                Incident stored = IncidentStore.LoadById(HostLayout.Incident.Id) ?? HostLayout.Incident;
                recorder.changes = new List<string>();
                Action<string, string, string> record = recorder.RecordChange;
                record("title", stored.Title, TitleBox.Text.Trim());
                record("category", stored.Category, StatusCombo.Text.Trim());
                record("status", stored.Status, (string)ImpactCombo.SelectedItem);
                record("responsible", stored.Owner, ResponsibleBox.Text.Trim());
                Incident criteria = GetIncident();
                // The classification counts as changed when any criterion flag differs, when
                // decided versus not decided differs, or when "decided major" differs. Example:
                // stored as decided major with combo index 2: flags equal and (2!=0)==true, so the
                // first part is false; but (2==1)=false differs from true&&true, so it is changed.
                bool classificationChanged =
                    !(criteria.CriticalServices == stored.CriticalServices
                      && criteria.MaliciousAccess == stored.MaliciousAccess
                      && criteria.Clients == stored.Clients
                      && criteria.Reputation == stored.Reputation
                      && criteria.Duration == stored.Duration
                      && criteria.Spread == stored.Spread
                      && criteria.DataLoss == stored.DataLoss
                      && criteria.Economic == stored.Economic
                      && (DurationCombo.SelectedIndex != 0) == stored.MajorDecided)
                    || (DurationCombo.SelectedIndex == 1) != (stored.MajorDecided && stored.Major);
                stored.Title = TitleBox.Text.Trim();
                stored.Category = StatusCombo.Text.Trim();
                stored.Status = (string)ImpactCombo.SelectedItem;
                stored.Owner = ResponsibleBox.Text.Trim();
                stored.CriticalServices = criteria.CriticalServices;
                stored.MaliciousAccess = criteria.MaliciousAccess;
                stored.Clients = criteria.Clients;
                stored.Reputation = criteria.Reputation;
                stored.Duration = criteria.Duration;
                stored.Spread = criteria.Spread;
                stored.DataLoss = criteria.DataLoss;
                stored.Economic = criteria.Economic;
                stored.MajorDecided = DurationCombo.SelectedIndex != 0;
                stored.Major = DurationCombo.SelectedIndex == 1;
                if (classificationChanged)
                {
                    // The classification time is set only the first time, so later
                    // reclassifications keep the original time.
                    if (stored.Classified == DateTime.MinValue) stored.Classified = DateTime.UtcNow;
                    recorder.changes.Add("classification: " + (stored.IsMajor ? "MAJOR" : "not major") + (stored.MajorDecided ? " (decided)" : " (by the criteria)"));
                }
                // Each sent time is compared separately, so only the steps whose time changed add
                // an entry.
                if (StartTime != stored.InitialSent)
                {
                    stored.InitialSent = StartTime;
                    recorder.changes.Add("initial notification sent");
                }
                if (EndTime != stored.IntermediateSent)
                {
                    stored.IntermediateSent = EndTime;
                    recorder.changes.Add("intermediate report sent");
                }
                if (UpdateTime != stored.FinalSent)
                {
                    stored.FinalSent = UpdateTime;
                    recorder.changes.Add("final report sent");
                }
                record("impact", stored.Impact, NoteBox.Text.Trim());
                record("root cause", stored.RootCause, ImpactNoteBox.Text.Trim());
                record("measures", stored.Measures, ActionBox.Text.Trim());
                stored.Impact = NoteBox.Text.Trim();
                stored.RootCause = ImpactNoteBox.Text.Trim();
                stored.Measures = ActionBox.Text.Trim();
                // Closed is stamped when the status becomes closed and cleared when the incident
                // is reopened, so it always tracks the current status.
                if (stored.Status == "closed" && stored.Closed == DateTime.MinValue) stored.Closed = DateTime.UtcNow;
                else if (stored.Status != "closed" && stored.Closed != DateTime.MinValue) stored.Closed = DateTime.MinValue;
                if (Title != null)
                {
                    // This string matches what RecordChange writes for a status of "closed", so
                    // the reason is appended to that same entry.
                    int at = recorder.changes.IndexOf("status: closed");
                    if (at >= 0) recorder.changes[at] = "status: closed - reason: " + Title;
                }
                if (recorder.changes.Count > 0)
                    IncidentStore.AddTimelineEntry(stored, Environment.UserName, "Changed - " + string.Join("; ", recorder.changes.ToArray()));
                foreach (string note in Tags) IncidentStore.AddTimelineEntry(stored, Environment.UserName, note);
                Tags.Clear();
                Title = null;
                IncidentStore.Save(stored);
                // The host then refers to the saved object, and the editor's entries are rebuilt
                // from its timeline, including the notes just written.
                HostLayout.Incident = stored;
                Editor.SetEntries(HostLayout.Incident.Timeline.Select(ToAuditEntry));
                OnChanged();
                Editor.ScrollToBottom();
            }

            public void OnCloseClicked(object sender, EventArgs e)
            {
                // Nothing is applied or closed when viewer mode blocks the action or CanApply
                // refuses.
                if (HostLayout.Owner.BlockIfViewerMode() || !CanApply()) return;
                OnClose();
                HostLayout.IncidentView.Close();
            }

            public void OnSaveClicked(object sender, EventArgs e)
            {
                // SaveIncidentReport runs whether or not the apply step ran, using the host's
                // current incident.
                if (!HostLayout.Owner.BlockIfViewerMode() && CanApply()) OnClose();
                HostLayout.Owner.SaveIncidentReport(HostLayout.Incident);
            }

            public void OnActivated(object sender, EventArgs e)
            {
                RefreshLayout();
                Editor.ScrollToBottom();
                try
                {
                    // Select(0, 0) removes the text highlight in the category combo; any exception
                    // from it is swallowed.
                    StatusCombo.Select(0, 0);
                }
                catch
                {
                }
            }

            private static bool IsChecked(CheckBox cb)
            {
                return cb.Checked;
            }

            private static bool HasNoteText(KeyValuePair<Label, TextBox> pair)
            {
                return pair.Value.Text.Trim().Length > 0;
            }

            private static string NoteLabelText(KeyValuePair<Label, TextBox> pair)
            {
                return pair.Key.Text.ToLowerInvariant();
            }

            /// <summary>
            /// Converts a stored timeline item for display; Saved is left at its default.
            /// </summary>
            private static IncidentList.LogEntry ToAuditEntry(Incident.Entry item)
            {
                IncidentList.LogEntry entry = new IncidentList.LogEntry();
                entry.Timestamp = item.Time;
                entry.Source = item.Who;
                entry.Text = item.Text;
                return entry;
            }

            /// <summary>
            /// Holds the section that one expand link toggles. Toggling sets IsLocked, which stops
            /// RefreshControlState from changing that section's expanded state afterwards.
            /// </summary>
            private sealed class GroupBinding
            {
                public IncidentEditor incidentView;
                public AppState appState;
                public CollapsibleSection section;

                public void OnExpandToggled(object sender, LinkLabelLinkClickedEventArgs e)
                {
                    section.IsExpanded = !section.IsExpanded;
                    section.IsLocked = true;
                    incidentView.RefreshLayout();
                }
            }

            /// <summary>
            /// Carries the current column width into the All predicate in LayoutCriteria.
            /// </summary>
            private sealed class ColumnFitter
            {
                public IncidentEditor incidentView;
                public AppState appState;
                public int columnWidth;

                public bool FitsColumn(CheckBox cb)
                {
                    // Size.Empty asks for the checkbox's unconstrained preferred size, so a long
                    // caption is measured on one line.
                    return cb.GetPreferredSize(Size.Empty).Width <= columnWidth;
                }
            }

            /// <summary>
            /// Links one note box to its hint label for the event handlers set up in AddNoteField.
            /// </summary>
            private sealed class NoteFieldBinder
            {
                public IncidentEditor incidentView;
                public AppState appState;
                public TextBox noteBox;
                public Label noteLabel;

                public void UpdateLabelVisibility(object sender, EventArgs e)
                {
                    noteLabel.Visible = noteBox.TextLength == 0 && !noteBox.Focused;
                }

                public void FocusNoteBox(object sender, EventArgs e)
                {
                    noteBox.Focus();
                }
            }

            private sealed class ChangeRecorder
            {
                public IncidentEditor incidentView;
                public AppState appState;
                public List<string> changes;

                public void RecordChange(string field, string before, string after)
                {
                    // Null and empty count as equal, so a field going from null to "" is not
                    // logged. An emptied field is logged as "field: ".
                    if ((before ?? "") != (after ?? "")) changes.Add(field + ": " + (after ?? ""));
                }
            }
        }

        /// <summary>
        /// Sets a Windows cue banner on a text box through a window message. A wParam of 1 keeps
        /// the cue text shown while the box has focus. Reading Handle creates the handle if needed,
        /// and any exception is swallowed.
        /// </summary>
        private sealed class CueBannerSetter
        {
            const int EmSetCueBanner = 0x1501;

            public TextBox target;
            public string banner;

            public void ApplyBanner(object sender, EventArgs e)
            {
                try
                {
                    MainForm.SendMessageW(target.Handle, EmSetCueBanner, (IntPtr)1, banner);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Stamps the current UTC time on one of the three steps only if it is still unset, so
        /// repeated clicks keep the first time, then reloads the editor.
        /// </summary>
        private sealed class StepSentHandler
        {
            public IncidentEditor incidentView;
            public AppState appState;
            public int stepIndex;

            public void MarkStepSent(object sender, LinkLabelLinkClickedEventArgs e)
            {
                if (stepIndex == 0 && incidentView.StartTime == DateTime.MinValue) incidentView.StartTime = DateTime.UtcNow;
                if (stepIndex == 1 && incidentView.EndTime == DateTime.MinValue) incidentView.EndTime = DateTime.UtcNow;
                if (stepIndex == 2 && incidentView.UpdateTime == DateTime.MinValue) incidentView.UpdateTime = DateTime.UtcNow;
                incidentView.Reload();
            }
        }

        /// <summary>
        /// Collects PASS/FAIL result lines and counts failures. Its predicates pair a text or role
        /// test with the injected matchesFilter, and they are used as method groups over control
        /// trees.
        /// </summary>
        private sealed class ControlChecker
        {
            public List<string> results;
            public int failureCount;
            public Func<Control, IEnumerable<Control>> childrenOf;
            public Func<Control, bool> matchesFilter;

            public void RecordResult(bool ok, string text)
            {
                results.Add((ok ? "PASS  " : "FAIL  ") + text);
                if (!ok) failureCount++;
            }

            public IEnumerable<Control> DescendantsOf(Control parent)
            {
                // Flattens the tree below parent. Each direct child is followed by whatever
                // childrenOf returns for it; the parent itself is not included.
                return parent.Controls.Cast<Control>().SelectMany(SelfAndDescendants);
            }

            public bool IsPrimaryButton(Button button)
            {
                return matchesFilter(button) && DialogFrame.GetButtonRole(button) == Phase.Starting;
            }

            public bool IsReopenAvailable(Button button)
            {
                // Here matchesFilter must be false, unlike the other predicates, which require it
                // to be true.
                return button.Text == "Reopen" && !matchesFilter(button);
            }

            public bool IsMarkSentLink(LinkLabel link)
            {
                return link.Text == "Mark as sent" && matchesFilter(link);
            }

            public bool IsIntegrityOk(ToneLabel label)
            {
                return label.Text.Contains("Intact - hash chain verified") && matchesFilter(label);
            }

            public bool IsCheckableControl(Control control)
            {
                return matchesFilter(control) && control.Parent != null && !(control.Parent is Form) && !(control is IncidentList);
            }

            public IEnumerable<Control> SelfAndDescendants(Control control)
            {
                return new Control[] { control }.Concat(childrenOf(control));
            }
        }

        /// <summary>
        /// Matches text boxes whose text equals the incident's title exactly, case included.
        /// </summary>
        private sealed class IncidentContext
        {
            public ControlChecker checker;
            public Incident incident2;

            public bool MatchesTitle(TextBox box)
            {
                return box.Text == incident2.Title;
            }
        }

        private sealed class ButtonLabelCheck
        {
            public IncidentContext titleFilter;
            public ControlChecker checker;
            public string expectedText;

            public bool MatchesButtonText(Button button)
            {
                return button.Text == expectedText && checker.matchesFilter(button);
            }
        }

        private sealed class StaleSessionFilter
        {
            public DateTime cutoff;

            /// <summary>
            /// An entry is stale if its previous event is more than 30 seconds before the cutoff,
            /// or if its list row is missing or no longer in a ListView. Example: cutoff 12:00:45
            /// and previous event 12:00:10 give 35 s, so the entry is stale.
            /// </summary>
            public bool IsStale(KeyValuePair<string, ColumnState> entry)
            {
                return (cutoff - entry.Value.PreviousEvent.Time).TotalSeconds > 30d
                    || entry.Value.ListRow == null
                    || entry.Value.ListRow.ListView == null;
            }
        }

        private sealed class HandlerContext
        {
            public ProtectionEngine engine;
            public bool replayed;
            public MainForm form;

            /// <summary>
            /// The replayed flag limits this to the first call; later calls do nothing. Recent
            /// scans and restored login failures are fed through the same handlers the form uses
            /// for live events.
            /// </summary>
            public void ReplayStartupEvents(object sender, EventArgs e)
            {
                if (replayed) return;
                replayed = true;
                foreach (ScanInfo scan in engine.RecentScans) form.OnScanDetected(scan);
                foreach (LoginFailure failure in engine.RestoredLogins) form.RecordLoginFailure(failure);
            }
        }

        private sealed class ShowEventHolder
        {
            public EventWaitHandle signal;
        }

        private sealed partial class ShowWindowRunner
        {
            public ShowEventHolder signalHolder;
            public MainForm Owner;

            /// <summary>
            /// Blocks on the wait handle and, on each signal, posts RefreshStatusText to the form's
            /// UI thread with BeginInvoke. The delegate is created once and reused. WaitOne without
            /// a timeout only returns true, so the loop ends only when BeginInvoke throws, for
            /// example once the form's handle is gone.
            /// </summary>
            public void PumpSignals()
            {
                Action refresh = null;
                while (signalHolder.signal.WaitOne())
                {
                    try
                    {
                        if (refresh == null) refresh = RefreshStatusText;
                        Owner.BeginInvoke(refresh);
                    }
                    catch
                    {
                        return;
                    }
                }
            }
        }
    }
}
