/*
 * Builds two pages of the main form and the report and export actions behind the first. The
 * security-report page has a period picker, three action buttons and a history group. The
 * incidents page has a filter bar, a row of toolbar buttons, a "More" menu and a list. Small
 * layout objects (ReportLayout, IncidentsLayout) carry a running position while controls are
 * placed and keep the controls their handlers read later. CreateReport gathers dates and scan text
 * on the UI thread and hands them to a background thread. ExportEvents queries the history store
 * for a date range and writes CSV.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm
    {
        // ---- Security reports page ------------------------------------------------

        void InitializeReportTab()
        {
            // The layout object's nextTop is the running vertical position; every row below is
            // placed at it and it is advanced by hand after each row.
            ReportLayout layout = new ReportLayout();
            layout.Form = this;
            // The page starts hidden and scrolls when its fixed-position controls overflow.
            ScheduleBar = new Panel { Dock = DockStyle.Fill, Visible = false, AutoScroll = true, BackColor = Color.White };
            layout.nextTop = 14;
            Func<string, int, Label> addLabel = layout.AddLabel;
            Label title = addLabel("Security reports", 30);
            title.Font = new Font(Font.FontFamily, 14f, FontStyle.Bold);
            addLabel("The security report shows a whole period with charts: blocked attacks, bans, password and web attacks, who attacked and from where, firewall changes and Under Attack mode - for management and auditors. It also lists the incidents of that period from the Incidents page, so the report doubles as evidence for DORA's regular ICT review.\nThe Incidents page is different: there you record ONE incident and create its notification for the authority. The report opens in your browser at once (print or save as PDF) and is kept in the reports folder.", 76);
            // Placed 4 pixels lower than the combo box on the same row so the caption lines up
            // with the combo's text.
            ScheduleBar.Controls.Add(new Label { Left = 16, Top = layout.nextTop + 4, AutoSize = true, Text = "Period:" });

            periodBox = new ComboBox { Left = 76, Top = layout.nextTop, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            periodBox.Items.AddRange(new object[] { "Last 7 days", "Last 30 days", "Last calendar month", "Last 3 months", "Last 12 months", "Custom" });
            // Index 2 is "Last calendar month". The handler is not attached yet, so this does not
            // raise SelectedIndexChanged.
            periodBox.SelectedIndex = 2;
            fromPicker = new DateTimePicker { Left = 290, Top = layout.nextTop, Width = 130, Format = DateTimePickerFormat.Short };
            toPicker = new DateTimePicker { Left = 440, Top = layout.nextTop, Width = 130, Format = DateTimePickerFormat.Short };
            ScheduleBar.Controls.AddRange(new Control[] { periodBox, fromPicker, toPicker });
            ScheduleBar.Controls.Add(new Label { Left = 424, Top = layout.nextTop + 4, Width = 14, Text = "-" });
            // The period combo calls refreshAction through OnRefreshClick on each change.
            layout.refreshAction = UpdateDateRange;
            periodBox.SelectedIndexChanged += layout.OnRefreshClick;
            // Called once by hand because the initial SelectedIndex was set before the event was
            // wired, so no change event applied it.
            layout.refreshAction();
            layout.nextTop += 36;

            // Captions, not field names, tell what each button does: CreateReportButton makes the
            // report, OpenReportButton exports CSV and DeleteReportButton asks for the AI summary.
            // Their handlers are attached at the end of this method.
            CreateReportButton = new Button { Text = "Create security report", Left = 16, Top = layout.nextTop, Width = 180, Height = 32, Font = new Font(Font, FontStyle.Bold) };
            OpenReportButton = new Button { Text = "Export events (CSV)...", Left = 204, Top = layout.nextTop, Width = 160, Height = 32 };
            DeleteReportButton = new Button { Text = "Ask AI for a management summary", Left = 372, Top = layout.nextTop, Width = 230, Height = 32 };
            ScheduleBar.Controls.AddRange(new Control[] { CreateReportButton, OpenReportButton, DeleteReportButton });
            layout.nextTop += 44;
            // Left empty here; UpdateReportButtons fills it with licence and history state.
            PeriodLabel = addLabel("", 40);
            PeriodLabel.ForeColor = Color.DimGray;
            layout.nextTop += 6;

            // Positions of controls inside the group box are relative to the box, not to the page.
            GroupBox history = new GroupBox { Left = 16, Top = layout.nextTop, Width = 720, Height = 200, Text = "History and monthly report" };
            ScheduleBar.Controls.Add(history);
            history.Controls.Add(new Label { Left = 12, Top = 124, AutoSize = true, Text = "Reports folder:" });
            // Shows the folder as read when the page is built; clicking it opens the folder
            // through OnOpenDataFolder.
            layout.linkLabel = new LinkLabel { Left = 110, Top = 124, Width = 420, Height = 18, AutoEllipsis = true, Text = SecurityReport.Folder };
            history.Controls.Add(layout.linkLabel);
            Button change = new Button { Text = "Change...", Left = 540, Top = 119, Width = 80, Height = 24 };
            history.Controls.Add(change);
            // Checked is set in the initializer, before CheckedChanged is wired, so building the
            // page does not trigger OnSaveMonthlyChanged.
            layout.monthlyCheck = new CheckBox
            {
                Left = 12, Top = 150, Width = 600,
                Text = "Save the monthly report in the reports folder on the 1st (an archive for auditors / DORA)",
                Checked = SecurityReport.SaveMonthly,
            };
            history.Controls.Add(layout.monthlyCheck);
            layout.linkLabel.LinkClicked += OnOpenDataFolder;
            change.Click += layout.OnChooseFolderClick;
            layout.monthlyCheck.CheckedChanged += layout.OnSaveMonthlyChanged;

            history.Controls.Add(new Label { Left = 12, Top = 28, AutoSize = true, Text = "Keep the history for:" });
            layout.historyCombo = new ComboBox { Left = 150, Top = 24, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            // Items are added in this array's order, so a combo index is also an index into
            // historyValues.
            layout.historyValues = new int[] { 3, 6, 13, 24, 60, 120 };
            foreach (int months in layout.historyValues)
                layout.historyCombo.Items.Add(months == 13 ? "13 months (a year + 1)" : months >= 24 ? (months / 12) + " years" : months + " months");
            // A stored value not in the list makes IndexOf return -1. Math.Max then selects 0, and
            // the next line replaces that with index 2 (13 months). For example, a stored 12 is
            // shown as 13 months.
            layout.historyCombo.SelectedIndex = Math.Max(0, Array.IndexOf(layout.historyValues, HistoryStore.HistoryMonths));
            if (Array.IndexOf(layout.historyValues, HistoryStore.HistoryMonths) < 0) layout.historyCombo.SelectedIndex = 2;
            // Wired after the initial selection so that setting it does not count as a user
            // change.
            layout.historyCombo.SelectedIndexChanged += layout.OnHistoryChanged;
            history.Controls.Add(layout.historyCombo);
            history.Controls.Add(new Label
            {
                Left = 320, Top = 28, Width = 390, Height = 32, ForeColor = Color.DimGray,
                Text = "DORA: keep incident records as your policy requires (often 5 years).",
            });

            layout.mailMonthlyCheck = new CheckBox
            {
                Left = 12, Top = 60, Width = 520,
                Text = "E-mail the monthly report on the 1st to the alert recipients (Security > Alerts & reporting > Alerts)",
                Checked = SecurityReport.MailMonthly,
            };
            layout.mailMonthlyCheck.CheckedChanged += layout.OnMailMonthlyChanged;
            history.Controls.Add(layout.mailMonthlyCheck);
            Button sendNow = new Button { Text = "Send last month's now", Left = 12, Top = 86, Width = 170, Height = 26 };
            history.Controls.Add(sendNow);
            // Wired to a form handler directly, not through the layout object.
            sendNow.Click += OnSendMonthlyReport;

            CreateReportButton.Click += OnStartTimer;
            OpenReportButton.Click += OnRefreshTotals;
            DeleteReportButton.Click += OnRunCustomReport;
        }

        // Reports need the Pro plan and a working history store.
        void UpdateReportButtons()
        {
            // PeriodLabel is assigned after the three buttons, so a non-null label means the page
            // and its buttons exist. Before InitializeReportTab has run, the method does nothing.
            if (PeriodLabel == null) return;
            bool licensed = LicenseManager.HasFeature("server");
            // The chained assignment sets the AI button and reuses the same value for the other
            // two buttons.
            bool enabled = DeleteReportButton.Enabled = licensed && HistoryStore.Available;
            OpenReportButton.Enabled = enabled;
            CreateReportButton.Enabled = enabled;
            // The licence line is prepended only when the feature check fails; the history state
            // is always shown.
            PeriodLabel.Text = (!licensed ? "Reports are part of the Quametix Pro plan - Help > License.\n" : "") + "History: " + HistoryStore.State;
            // Red when either the licence or the history store is missing.
            PeriodLabel.ForeColor = !(licensed && HistoryStore.Available) ? Color.FromArgb(190, 0, 0) : Color.DimGray;
        }

        // The current security scan (top 15 findings) followed by the status report.
        string BuildSecurityScanText()
        {
            StringBuilder sb = new StringBuilder();
            // A failure while collecting findings only replaces the scan section with its message;
            // the status report is still appended below.
            try
            {
                List<Finding> open, accepted;
                // Accepted findings are left out of the severity counts, but their number is still
                // shown in brackets.
                SplitFindings(GetFindings(), out open, out accepted);
                sb.AppendLine("Security scan now: " +
                    open.Count(IsHighSeverity) + " high, " +
                    open.Count(IsMediumSeverity3) + " medium, " +
                    open.Count(IsLowSeverity) + " low, " +
                    open.Count(IsInfoSeverity) + " info" +
                    (accepted.Count > 0 ? " (" + accepted.Count + " accepted by the administrator, not counted)" : ""));
                // Highest SeverityLevel first, at most 15 lines. Severity is clamped to 0..3
                // before indexing SeverityLabels, so 5 uses index 3 and -1 uses index 0.
                foreach (Finding f in open.OrderByDescending(SeverityLevel).Take(15))
                    sb.AppendLine("  [" + SeverityLabels[Math.Max(0, Math.Min(3, f.Severity))] + "] " + f.Status);
            }
            catch (Exception ex)
            {
                sb.AppendLine("Security scan not available: " + ex.Message);
            }
            // Blank line between the scan section and the status report.
            sb.AppendLine();
            sb.Append(BuildStatusReport());
            return sb.ToString();
        }

        void CreateReport()
        {
            // Every input is copied into the builder on the UI thread, because the worker thread
            // should not read WinForms controls.
            ReportBuilder builder = new ReportBuilder();
            builder.Form = this;
            builder.from = fromPicker.Value.Date;
            builder.to3 = toPicker.Value.Date;
            // Reversed picker values are swapped rather than rejected. For example, the 10th to
            // the 3rd becomes the 3rd to the 10th.
            if (builder.to3 < builder.from)
            {
                DateTime swap = builder.from;
                builder.from = builder.to3;
                builder.to3 = swap;
            }
            builder.savedPath = null;
            // The busy count is raised before the worker starts.
            ChangeBusyCount(true);
            statusLabel.Text = "creating the report (looking up the attackers' owners)...";
            // Built synchronously here, so the scan runs on the UI thread before the background
            // work begins.
            builder.stateText = BuildSecurityScanText();
            Thread worker = new Thread(builder.SaveReportToFile);
            // A background thread does not keep the process alive if the form closes while the
            // report is still being written.
            worker.IsBackground = true;
            worker.Start();
        }

        // Saves the logged events of the chosen period as CSV.
        void ExportEvents()
        {
            DateTime from = fromPicker.Value.Date;
            // The upper bound is exclusive: the day after the chosen end date. An end date of the
            // 31st gives midnight at the start of the next day, so events late on the 31st are
            // still included.
            DateTime to = toPicker.Value.Date.AddDays(1);
            // The suggested name uses the machine name and the inclusive end date, which is why
            // one day is subtracted again.
            using (SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = "CSV|*.csv",
                FileName = "quametix-events-" + Environment.MachineName + "-" + from.ToString("yyyy-MM-dd") + "_" + to.AddDays(-1).ToString("yyyy-MM-dd") + ".csv",
            })
            {
                // Cancelling the dialog writes nothing and leaves the status text unchanged.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The header columns follow the same order as the SELECT list and the values added
                // for each row.
                CsvWriter csv = new CsvWriter().AddRow(new object[] { "Time", "Kind", "Address", "Port", "Service", "User", "Detail", "Action", "Banned", "Severity" });
                string sql = "SELECT t, kind, ip, port, service, user, detail, action, banned, severity FROM events WHERE t>=? AND t<? ORDER BY t";
                // The bounds are converted to the store's time format and passed as parameters, so
                // the text comparison on t matches how times are stored.
                foreach (Dictionary<string, object> row in HistoryStore.Query(sql, new object[] { HistoryStore.FormatStoredTime(from), HistoryStore.FormatStoredTime(to) }))
                {
                    DateTime time = HistoryStore.ParseStoredTime(row["t"]);
                    // A timestamp that ParseStoredTime cannot read comes back as MinValue; in that
                    // case the raw stored value is written instead.
                    object when = time != DateTime.MinValue ? (object)time : row["t"];
                    csv.AddRow(new object[] { when, row["kind"], row["ip"], row["port"], row["service"], row["user"], row["detail"], row["action"], row["banned"], row["severity"] });
                }
                // The file is saved once, after every row has been added.
                csv.Save(dlg.FileName);
                statusLabel.Text = "events saved: " + dlg.FileName;
            }
        }

        // ---- Incidents page -------------------------------------------------------

        void InitializeIncidentsTab()
        {
            // The layout object's nextLeft is the running horizontal position used by AddButton.
            IncidentsLayout layout = new IncidentsLayout();
            layout.Form = this;
            ListPanel = new Panel { Dock = DockStyle.Fill, Visible = false };
            ReportsHint = new Label
            {
                Dock = DockStyle.Top, Height = 54, Padding = new Padding(8, 6, 8, 0),
                BackColor = Color.FromArgb(244, 248, 253), UseMnemonic = false,
            };
            layout.panel = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(244, 248, 253) };
            layout.panel.Controls.Add(new Label { Left = 8, Top = 9, AutoSize = true, Text = "Filter:" });
            // Each change of the filter text calls OnRefreshSummary.
            filterBox = new TextBox { Left = 54, Top = 6, Width = 200 };
            layout.panel.Controls.Add(filterBox);
            filterBox.TextChanged += OnRefreshSummary;

            // The first button starts just right of the filter box, which ends at 254.
            layout.nextLeft = 266;
            Func<string, int, Button> addButton = layout.AddButton;
            Button newButton = addButton("New incident...", 110);
            Button openButton = addButton("Open...", 70);
            Button closeButton = addButton("Close selected...", 110);
            Button reportButton = addButton("Report (DORA)...", 120);
            Button askAiButton = addButton("Ask AI...", 80);
            // Kept on the layout because ShowButtonMenu uses it to show the menu.
            layout.button = addButton("More ▾", 80);

            layout.buttonMenu = new ContextMenuStrip();
            ToolStripItem registerItem = layout.buttonMenu.Items.Add("Incident register (CSV)...");
            ToolStripItem forwardingItem = layout.buttonMenu.Items.Add("Forwarding (REST API, database, e-mail)...");
            layout.buttonMenu.Items.Add(new ToolStripSeparator());
            // Only administrators can toggle this item. Its check state starts from
            // IncidentStore.AutoCloseOn, and UpdateAutoCloseItem runs each time the menu opens.
            layout.autoCloseItem = new ToolStripMenuItem("Close Quametix's own incidents automatically when resolved")
            {
                CheckOnClick = true,
                Checked = IncidentStore.AutoCloseOn,
                Enabled = isAdministrator,
                ToolTipText = "A stopped protection service / interrupted security logging / Under Attack mode incident is closed once the condition is over and quiet for 24 hours.\nNever: major incidents, ones a person has worked on, firewall tampering (needs review)." +
                    (isAdministrator ? "" : "\nViewer mode: needs administrator rights."),
            };
            layout.buttonMenu.Items.Add(layout.autoCloseItem);
            layout.buttonMenu.ShowItemToolTips = true;
            layout.autoCloseItem.Click += layout.OnAutoCloseClick;
            layout.buttonMenu.Opening += layout.UpdateAutoCloseItem;
            layout.button.Click += layout.ShowButtonMenu;
            forwardingItem.Click += OnRefreshCharts;

            IncidentList = CreateListView("incidents", new string[] { "Id", "Detected", "Title", "Category", "Status", "Major", "Next report due" });
            IncidentList.Dock = DockStyle.Fill;
            IncidentList.Visible = true;
            // WinForms docks the last-added control first. So ReportsHint takes the top, the
            // filter panel sits under it and the fill-docked list gets the remaining space.
            ListPanel.Controls.Add(IncidentList);
            ListPanel.Controls.Add(layout.panel);
            ListPanel.Controls.Add(ReportsHint);
            // A method reference, so layout handlers ask for the current selection when they run.
            layout.incidentSource = SelectedIncident;

            newButton.Click += OnReloadIncidents;
            openButton.Click += layout.OnReportIncidentClick;
            IncidentList.DoubleClick += layout.OnReviewIncidentClick;
            closeButton.Click += OnCloseSelectedIncidents;
            ToolTips.SetToolTip(closeButton, "Close the selected incident(s) - one reason for all, written into each incident's timeline");
            reportButton.Click += OnReportIncidents;
            ToolTips.SetToolTip(reportButton, "The report for the notification to the authority - for the selected incident(s); several selected (Ctrl / Shift + click) = one document, each incident on a new page");
            registerItem.Click += OnExportRegister;
            askAiButton.Click += layout.OnReviewRegisterClick;

            // Both timers start now, whether or not the incidents page is shown, and tick every 10
            // seconds and every 10 minutes.
            System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            refreshTimer.Tick += OnRefreshLogs;
            refreshTimer.Start();
            System.Windows.Forms.Timer heldTimer = new System.Windows.Forms.Timer { Interval = 600000 };
            heldTimer.Tick += ShowHeldConnections;
            heldTimer.Start();
        }
    }
}
