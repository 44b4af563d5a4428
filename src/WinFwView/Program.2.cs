/*
 * Fills the main form's overview dashboard from a status snapshot and drives the outbound-lockdown
 * toolbar button and dialog. UpdateOverview writes a heading, value, footnote, accent colour and
 * button text into each named tile of the report panel. It also collects open problems into an
 * attention list and picks one message for the top callout: under attack first, lockdown second,
 * attention items third, all clear last. CreateLockdownButton stores the toolbar button in
 * RefreshButton, and RefreshLockdownButton then shows, hides and relabels it from
 * OutboundLockdown, raising a tray notice only when the active state flips. ShowLockdownDialog
 * builds a modal window whose content depends on whether lockdown is active, and refreshes the
 * button once the window closes.
 */
namespace WinFwView {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using App;
    using App.Controls;
    using Firewall;
    using WebFilter;
    public partial class MainForm : Form {
        /// <summary>
        /// Rewrites every overview tile and the callout from one snapshot plus the form's own
        /// security-check fields (SnoozeUntil, highRiskCount, WarnCount, InfoCount, BannerText,
        /// IsBannerShown). Tiles are mutated in place and laid out only once at the end. If the
        /// report panel does not exist yet, nothing is touched.
        /// </summary>
        private void UpdateOverview(MainForm.StatusSnapshot status) {
            CategoryPanel panel = this.ReportStore;
            if ((panel == null)) {
                return;
            }
            // Tiles are looked up by fixed keys through the dictionary indexer, so a panel without
            // one of these keys makes the method throw KeyNotFoundException partway through.
            Dictionary<string, MetricCard> tiles = panel.Tiles;
            MetricCard card = tiles["attacks"];
            card.ButtonText = "Review";
            card.accentColor = Theme.DangerColor;
            // The heading says "blocked" when the grid is off or ForceGrid is set, and "detected"
            // only when the grid is on without ForceGrid.
            if ((!status.ShowGrid || status.ForceGrid)) {
                card.Heading = "Attacks blocked today";
            }
            else {
                card.Heading = "Attacks detected today";
            }
            // Without the grid there is no count to show, so the value becomes a dash and the bar
            // chart is cleared. The footnote then says whether history is merely empty or
            // unavailable.
            if ((!status.ShowGrid)) {
                card.Value = "–";
                card.BarValues = null;
                if (HistoryStore.Available) {
                    card.Footnote = "No history recorded yet.";
                }
                else {
                    // The store's status message is appended in parentheses only when it is
                    // non-empty, so an empty message yields just "History not available".
                    card.Footnote = string.Concat("History not available", ((HistoryStore.StatusMessage.Length > 0) ? (" (" + HistoryStore.StatusMessage + ")") : ""));
                }
            }
            else {
                // StartTicks is used as the attack count, and Samples feeds the seven-day bars
                // that the footnotes below refer to.
                card.Value = status.StartTicks.ToString("N0");
                card.BarValues = status.Samples;
                if ((status.StartTicks == 0)) {
                    card.Footnote = "Nothing from the internet today\nlast 7 days";
                }
                else if ((!string.IsNullOrEmpty(status.Caption) && status.ForceGrid)) {
                    card.Footnote = "mostly " + status.Caption + "\nlast 7 days";
                }
                else {
                    card.Footnote = "last 7 days";
                }
            }
            card = tiles["bans"];
            card.Heading = "Attackers banned";
            card.ButtonText = "Review";
            card.Value = status.Height.ToString("N0");
            // The accent switches from the calm colour to the highlight colour as soon as at least
            // one ban happened today (Height > 0).
            card.accentColor = ((status.Height <= 0) ? Theme.AccentColor : Theme.HighlightColor);
            if ((status.Footer.Length <= 0)) {
                // With no top entry, the footnote leads with "No new bans today. " only when
                // Height is exactly 0; Width is the total of active bans. With a Footer, that top
                // entry comes first on its own line.
                card.Footnote = string.Concat(((status.Height == 0) ? "No new bans today. " : ""), FormatCount(status.Width, "active ban", "active bans"), " in total.");
            }
            else {
                card.Footnote = string.Concat("Top: ", status.Footer, "\n", FormatCount(status.Width, "active ban", "active bans"), " in total");
            }
            card = tiles["logins"];
            card.Heading = "Password attacks";
            card.ButtonText = "Review";
            card.Value = status.Columns.ToString("N0");
            // A zero count gets the calm accent and a fixed footnote. Any other count gets the
            // highlight colour while Under Attack details are shown, and the selected colour
            // otherwise.
            if ((status.Columns == 0)) {
                card.accentColor = Theme.AccentColor;
                card.Footnote = "No failed logins today";
            }
            else {
                card.accentColor = (status.ShowDetails ? Theme.HighlightColor : Theme.SelectedColor);
                List<string> parts = new List<string>();
                if ((status.Rows > 0)) {
                    // The ban suffix compares banned (Spacing) with attacking (Rows) addresses.
                    // Rows 5 and Spacing 5 or more gives " - all banned", Spacing 2 gives " - 2
                    // banned", and Spacing 0 adds nothing.
                    parts.Add(string.Concat("from ", FormatCount(status.Rows, "address", "addresses"), ((status.Spacing >= status.Rows) ? " - all banned" : ((status.Spacing > 0) ? (" - " + status.Spacing.ToString("N0") + " banned") : ""))));
                }
                if ((status.Zoom > 0)) {
                    parts.Add(string.Concat(FormatCount(status.Zoom, "address", "addresses"), " in your LAN (never banned)"));
                }
                // When both counts are zero but failed logins exist, a generic footnote replaces
                // the empty join.
                if ((parts.Count <= 0)) {
                    card.Footnote = "failed logins today";
                }
                else {
                    card.Footnote = string.Join("; ", parts.ToArray());
                }
            }
            card = tiles["programs"];
            card.Heading = "Programs";
            // The branches are checked in priority order: programs waiting for a decision (only
            // when ShowIcons is set), then unusual programs to check, then a quiet state with
            // outbound control on, and finally outbound control off.
            if ((status.ShowIcons && status.Margin > 0)) {
                card.Value = status.Margin.ToString("N0");
                card.Footnote = ((status.Margin == 1) ? "wants" : "want") + " to connect to the internet";
                card.accentColor = Theme.SelectedColor;
                card.ButtonText = "Decide";
            }
            else if ((status.Order > 0)) {
                card.Value = status.Order.ToString("N0");
                // Singular and plural wording follow Order. With Order 1 this reads "to check - a
                // program connects to the internet and looks unusual".
                card.Footnote = string.Concat("to check - ", ((status.Order == 1) ? "a program connects" : "programs connect"), " to the internet and ", ((status.Order == 1) ? "looks" : "look"), " unusual");
                card.accentColor = Theme.SelectedColor;
                card.ButtonText = "Check";
            }
            else if ((status.ShowIcons)) {
                card.Value = status.DecidedProgramCount.ToString("N0");
                card.Footnote = "allowed to connect out - nobody is waiting";
                card.accentColor = Theme.AccentColor;
                card.ButtonText = "Open";
            }
            else {
                card.Value = status.DecidedProgramCount.ToString("N0");
                card.Footnote = "programs decided - outbound control is off (Outbound menu)";
                card.accentColor = Theme.DangerColor;
                card.ButtonText = "Open";
            }
            FillTrafficStatus(tiles["traffic"], status.Traffic, status.Index, status.IsLoaded, status.IsReady);
            card = tiles["quarantine"];
            // The quarantine tile is highlighted exactly when Index, the number of stopped
            // programs, is zero.
            card.IsHighlighted = (status.Index == 0);
            card.Heading = "Stopped programs";
            card.BarValues = null;
            card.Value = status.Index.ToString("N0");
            // Format is the first footnote line. Rank counts programs still awaiting a decision:
            // Rank 1 gives "waits for your decision...", Rank 3 gives "3 wait for your
            // decision...", and 0 switches to the kept-blocked text. The accent and button follow
            // the same Rank test.
            card.Footnote = status.Format + "\n" + ((status.Rank > 0) ? (((status.Rank == 1) ? "waits" : (status.Rank + " wait")) + " for your decision - no internet, local network OK") : "kept blocked by you - no internet, local network OK");
            card.accentColor = ((status.Rank > 0) ? Theme.SelectedColor : Theme.HighlightColor);
            card.ButtonText = ((status.Rank > 0) ? "Decide" : "Review");
            card = tiles["lockdown"];
            // The lockdown tile always reads "ON" and is highlighted only while lockdown is not
            // loaded. Prefix and Suffix are added to the footnote only when non-empty.
            card.IsHighlighted = !status.IsLoaded;
            card.Heading = "Outbound lockdown";
            card.ButtonText = "Details";
            card.accentColor = Theme.HighlightColor;
            card.BarValues = null;
            card.Value = "ON";
            card.Footnote = string.Concat(((status.Prefix.Length > 0) ? (status.Prefix + " - ") : ""), "only Windows essentials, Quametix and programs allowed everywhere reach the internet; the LAN stays allowed.", ((status.Suffix.Length > 0) ? (" Why: " + status.Suffix) : ""));
            card = tiles["check"];
            card.Heading = "Security check";
            card.ButtonText = "Review";
            // SnoozeUntil equal to DateTime.MinValue is treated as "no check has run". In that
            // case no last-check text is built, and the tile shows the running or not-run state
            // instead.
            DateTime lastCheck = DateTimeConvert.ToLocal(this.SnoozeUntil);
            string lastCheckText;
            if ((this.SnoozeUntil == DateTime.MinValue)) {
                lastCheckText = "";
            }
            else {
                // A check from today shows only the time, while older checks show the full date. A
                // positive InfoCount adds a "· N ignored" suffix, for example "Last checked 09:15
                // · 2 ignored".
                lastCheckText = "Last checked " + ((lastCheck.Date == DateTime.Today) ? lastCheck.ToString("HH:mm") : lastCheck.ToString("yyyy-MM-dd HH:mm")) + ((this.InfoCount > 0) ? (" · " + this.InfoCount + " ignored") : "");
            }
            if ((this.SnoozeUntil == DateTime.MinValue)) {
                card.Value = (this.IsBannerShown ? "Checking..." : "Not run");
                card.Footnote = (this.IsBannerShown ? "the security check is running" : "Click to check this computer");
                card.accentColor = Theme.DangerColor;
                card.ButtonText = "Check";
            }
            else if ((this.highRiskCount > 0)) {
                card.Value = (this.highRiskCount + " high");
                card.Footnote = string.Concat(((this.WarnCount > 0) ? ("+ " + this.WarnCount + " medium. ") : ""), ((this.BannerText.Length > 0) ? (this.BannerText + ". ") : ""), lastCheckText);
                card.accentColor = Theme.HighlightColor;
            }
            else if ((this.WarnCount > 0)) {
                card.Value = (this.WarnCount + " medium");
                card.Footnote = (((this.BannerText.Length > 0) ? (this.BannerText + ". ") : "") + lastCheckText);
                card.accentColor = Theme.SelectedColor;
            }
            else {
                card.Value = "All clear";
                card.Footnote = lastCheckText;
                card.accentColor = Theme.AccentColor;
            }
            card = tiles["firewall"];
            card.Heading = "Firewall";
            card.ButtonText = "Review";
            // Without ForceDetails the firewall is reported as not watched, whatever the counts.
            // Otherwise serious changes (Focused) outrank ordinary changes by other programs
            // (Selected).
            if ((!status.ForceDetails)) {
                card.Value = "Not watched";
                card.Footnote = "Security > Firewall changes > Watch for firewall changes made outside Quametix";
                card.accentColor = Theme.DangerColor;
            }
            else if ((status.Focused > 0)) {
                card.Value = "Changed";
                card.Footnote = status.Description;
                card.accentColor = Theme.SelectedColor;
            }
            else if ((status.Selected > 0)) {
                card.Value = FormatCount(status.Selected, "change", "changes");
                // MinHeight picks between "reviewed" and "nothing serious". MinWidth, when
                // positive, adds how many changes came from trusted programs.
                card.Footnote = "by other programs today - " + ((status.MinHeight > 0) ? "reviewed" : "nothing serious") + ((status.MinWidth > 0) ? (" (" + status.MinWidth.ToString("N0") + " by trusted programs)") : "");
                card.accentColor = Theme.DangerColor;
            }
            else {
                card.Value = "Unchanged";
                card.Footnote = "No changes made by other programs";
                card.accentColor = Theme.AccentColor;
            }
            card = tiles["web"];
            card.Heading = "Web server";
            card.IsHighlighted = !status.ForceIcons;
            // ShowTimeline gates the web, incidents and report tiles: when it is off, all three
            // show "Pro" with an Upgrade button instead of data.
            card.IsPro = !status.ShowTimeline;
            if ((!status.ShowTimeline)) {
                card.Value = "Pro";
                card.Footnote = "Web attack protection is part of the Pro plan";
                card.accentColor = Theme.DangerColor;
                card.ButtonText = "Upgrade";
            }
            else {
                card.Value = status.Offset.ToString("N0");
                card.Footnote = "web attacks today" + ((status.Scroll > 0) ? (" - " + status.Scroll.ToString("N0") + " banned") : "");
                card.accentColor = Theme.DangerColor;
                card.ButtonText = "Review";
            }
            card = tiles["incidents"];
            card.Heading = "Incidents";
            card.IsPro = !status.ShowTimeline;
            if ((!status.ShowTimeline)) {
                card.Value = "Pro";
                card.Footnote = "Incident register with the DORA reporting deadlines";
                card.accentColor = Theme.AccentColor;
                card.ButtonText = "Upgrade";
            }
            else {
                card.Value = (status.MaxWidth.ToString("N0") + " open");
                card.ButtonText = "Review";
                string incidentText;
                // A due report (ShowLegend) takes the note text, prefixed "OVERDUE: " when
                // ForceLegend is set. Otherwise the text falls back to items needing review, then
                // to open incidents with no report due, then to none open.
                if ((status.ShowLegend)) {
                    incidentText = (status.ForceLegend ? "OVERDUE: " : "") + status.Note;
                }
                else if ((status.Depth > 0)) {
                    incidentText = status.Depth + " need review";
                }
                else if ((status.MaxWidth > 0)) {
                    incidentText = "No report due";
                }
                else {
                    incidentText = "No open incident";
                }
                // MaxHeight, when positive, adds how many incidents were closed automatically
                // after seven days.
                card.Footnote = (incidentText + ((status.MaxHeight > 0) ? (" - " + status.MaxHeight + " closed automatically (7 days)") : ""));
                // Accent priority mirrors the footnote: overdue gets highlight, due gets selected,
                // any open incident gets danger, and none gets the calm accent.
                card.accentColor = (status.ForceLegend ? Theme.HighlightColor : (status.ShowLegend ? Theme.SelectedColor : ((status.MaxWidth > 0) ? Theme.DangerColor : Theme.AccentColor)));
            }
            card = tiles["report"];
            card.Heading = "Monthly report";
            card.IsPro = !status.ShowTimeline;
            card.accentColor = Theme.DangerColor;
            if ((!status.ShowTimeline)) {
                card.Value = "Pro";
                card.Footnote = "Security report for management and auditors";
                card.ButtonText = "Upgrade";
            }
            else if ((!status.ShowGrid || status.Tooltip.Length == 0)) {
                card.Value = "Reports";
                card.Footnote = "History not available yet";
                card.ButtonText = "Open";
            }
            else {
                // The window is the previous calendar month: monthStart is the first day of last
                // month and monthEnd the first day of this month, on any day the code runs.
                DateTime thisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                DateTime monthStart = thisMonth.AddMonths(-1);
                DateTime monthEnd = monthStart.AddMonths(1);
                string historyStart;
                if ((status.LastRefresh == null)) {
                    historyStart = "";
                }
                else {
                    historyStart = status.LastRefresh.Value.ToString("yyyy-MM-dd");
                }
                card.ButtonText = "Open";
                // "No data yet" appears when IsDirty is false or recorded history begins on or
                // after monthEnd, so no day of last month is covered.
                if ((!status.IsDirty || ((status.LastRefresh != null) && (status.LastRefresh.Value >= monthEnd)))) {
                    card.Value = "No data yet";
                    card.Footnote = (status.Tooltip + ": " + ((historyStart.Length > 0) ? ("history starts " + historyStart) : "no history recorded"));
                }
                else {
                    card.Value = status.Tooltip;
                    string fromText;
                    // When history starts after the first day of last month, the month is only
                    // partly covered, and the footnote adds "(from <start date>)".
                    if (((status.LastRefresh != null) && (status.LastRefresh.Value > monthStart))) {
                        fromText = " (from " + historyStart + ")";
                    }
                    else {
                        fromText = "";
                    }
                    card.Footnote = (status.EndTicks.ToString("N0") + " " + status.Caption2 + fromText);
                }
            }
            // The callout later joins Keys as its sentences and compares Values[0] with
            // "quarantine". Each add call therefore pairs a message with the tile key it points
            // to, and the first pair added decides the callout subtitle and action text.
            MainForm.AttentionState attention = new MainForm.AttentionState();
            attention.Keys = new List<string>();
            attention.Values = new List<string>();
            Action<string, string> add = new Action<string, string>(attention.Add2);
            // The quarantine item is skipped during lockdown, because the lockdown callout takes
            // priority over attention items anyway.
            if ((status.Rank > 0 && !status.IsLoaded)) {
                string stopped;
                if ((status.Rank == 1)) {
                    // With a single waiting program, its name is taken as the text before the
                    // first comma of Format. With more, only a count is shown.
                    stopped = status.Format.Split(new char[] { ',' })[0];
                }
                else {
                    stopped = FormatCount(status.Rank, "program", "programs");
                }
                add("Quametix stopped " + stopped + " from reaching the internet - it behaved like malware. Your decision is needed.", "quarantine");
            }
            // A check must have run (SnoozeUntil set) and found something. With 2 high and 1
            // medium, the sentence joins the two FormatCount texts with " and ".
            if ((this.SnoozeUntil != DateTime.MinValue && ((this.highRiskCount + this.WarnCount) > 0))) {
                add(string.Concat("The security check found ", ((this.highRiskCount > 0) ? (FormatCount(this.highRiskCount, "high risk", "high risks") + ((this.WarnCount > 0) ? " and " : "")) : ""), ((this.WarnCount > 0) ? FormatCount(this.WarnCount, "medium risk", "medium risks") : ""), "."), "check");
            }
            if ((status.ForceDetails && status.Focused > 0)) {
                add("The firewall was changed by another program (" + FormatCount(status.Focused, "serious change", "serious changes") + " to review).", "firewall");
            }
            if ((status.ShowTimeline && status.ShowLegend)) {
                add((status.ForceLegend ? "An incident report is overdue." : "An incident report is due (" + status.Note + ")."), "incidents");
            }
            if ((!status.ForceTimeline)) {
                // Trailing dots and spaces are trimmed before one period is added, so a title that
                // already ends in "." does not produce "..".
                add("License: " + status.Title.TrimEnd(new char[] { '.', ' ' }) + ".", "license");
            }
            if ((status.ShowTotals && !status.ForceTotals)) {
                add("The Quametix Protection service is not running.", "check");
            }
            StatusCallout callout = panel.ConnectionList;
            callout.LinkText = (status.ShowDetails ? "What was blocked?" : "");
            // The subtitle names the section the callout belongs to: "attack", "lockdown", or the
            // target of the first attention item, which is empty when there is none.
            callout.Subtitle = (status.ShowDetails ? "attack" : (status.IsLoaded ? "lockdown" : ((attention.Values.Count > 0) ? attention.Values[0] : "")));
            // Callout priority is Under Attack details first, lockdown second, attention items
            // third, and the protected message last. ButtonState goes from 2 for the first two, to
            // 1 for attention, to 0 for protected.
            if ((status.ShowDetails)) {
                callout.ButtonState = 2;
                callout.IconText = "UNDER ATTACK";
                callout.ActionText = "Stop";
                callout.Title = ("Under Attack mode " + ((status.Header.Length > 0) ? status.Header : "is on"));
                // The pill capitalises the first letter of Header. For example, "until 18:00"
                // becomes "Until 18:00", and an empty header falls back to "Details".
                callout.PillText = ((status.Header.Length > 0) ? (char.ToUpperInvariant(status.Header[0]) + status.Header.Substring(1)) : "Details");
                callout.Body = (DescribeExposure(status.Hint) + " A wrong admin password (RDP, SSH, SQL) is banned at once." + (status.IsLoaded ? (" OUTBOUND LOCKDOWN " + status.Prefix + " as well.") : ""));
            }
            else if ((status.IsLoaded)) {
                callout.ButtonState = 2;
                callout.IconText = "LOCKDOWN";
                callout.ActionText = "Stop";
                callout.LinkText = "";
                callout.Title = ("OUTBOUND LOCKDOWN " + ((status.Prefix.Length > 0) ? status.Prefix : "is on"));
                callout.PillText = "Details";
                // The body adds a quarantined-program count only when Index is positive, using
                // FormatCount with "program is" or "programs are".
                callout.Body = (((status.Suffix.Length > 0) ? (status.Suffix + ". ") : "") + "Only Windows essentials, Quametix and programs allowed everywhere reach the internet; your LAN stays reachable." + ((status.Index > 0) ? (" " + FormatCount(status.Index, "program is", "programs are") + " quarantined.") : ""));
            }
            else if ((attention.Keys.Count > 0)) {
                callout.ButtonState = 1;
                callout.IconText = "ATTENTION";
                // The action reads "Decide now" only when the first attention item points at
                // quarantine; every other target reads "Check now".
                callout.ActionText = ((attention.Values[0] == "quarantine") ? "Decide now" : "Check now");
                callout.PillText = "Under Attack";
                callout.Title = ((attention.Keys.Count == 1) ? "1 thing needs your attention" : (attention.Keys.Count + " things need your attention"));
                callout.Body = string.Join(" ", attention.Keys.ToArray());
            }
            else {
                callout.ButtonState = 0;
                callout.IconText = "PROTECTED";
                callout.ActionText = "Check now";
                callout.PillText = "Under Attack";
                callout.Title = "You are protected";
                string summary;
                // The summary mentions blocked attacks only when the grid is on and ForceGrid is
                // set; in every other case it reports bans alone.
                if ((!status.ShowGrid || !status.ForceGrid)) {
                    summary = ("Quametix banned " + FormatCount(status.Height, "attacker", "attackers") + " today.");
                }
                else {
                    summary = string.Concat("Quametix blocked ", FormatCount(status.StartTicks, "attack", "attacks"), " today and banned ", FormatCount(status.Height, "attacker", "attackers"), ".");
                }
                callout.Body = (summary + " Nothing needs your attention.");
            }
            // The licence texts are updated before Relayout so the final layout measures the new
            // text as well.
            this.UpdateSidebarLicense();
            this.UpdateOverviewLicenseNote();
            panel.Relayout();
        }
        private void AddAutoProtectionMenuItem(ToolStripMenuItem menu) {
            // Adds a text-only item (null image) to the given menu that calls the form's report
            // button handler.
            menu.DropDownItems.Add("Automatic protection (unusual traffic)...", (Image)null, new EventHandler(this.OnReportButtonClick));
        }
        /// <summary>
        /// The button is kept in RefreshButton, which RefreshLockdownButton requires, and starts
        /// hidden until lockdown becomes active. It uses the bold main menu font, or the form font
        /// when there is no main menu strip.
        /// </summary>
        private ToolStripButton CreateLockdownButton() {
            ToolStripButton button = new ToolStripButton("OUTBOUND LOCKDOWN");
            button.ForeColor = Color.White;
            button.BackColor = Color.FromArgb(200, 0, 0);
            button.Font = new Font(this.MainMenuStrip != null ? this.MainMenuStrip.Font : this.Font, FontStyle.Bold);
            button.Visible = false;
            button.ToolTipText = "Outbound lockdown: only Windows essentials, Quametix and programs allowed everywhere reach the internet; the LAN stays allowed. Click for details / stop.";
            this.RefreshButton = button;
            this.RefreshButton.Click += new EventHandler(this.OnBackButtonClick);
            return this.RefreshButton;
        }
        /// <summary>
        /// Syncs the toolbar button with OutboundLockdown on each call. The text is reassigned only
        /// when active and different, and visibility only when it differs. The tray notice and
        /// overview refresh happen only when the active state differs from IsRefreshRequested,
        /// which remembers the last state announced.
        /// </summary>
        private void RefreshLockdownButton() {
            if ((this.RefreshButton == null)) {
                return;
            }
            bool active = OutboundLockdown.Active;
            string text = ("OUTBOUND LOCKDOWN " + OutboundLockdown.UntilText);
            if ((active && this.RefreshButton.Text != text)) {
                this.RefreshButton.Text = text;
            }
            if ((this.RefreshButton.Visible != active)) {
                this.RefreshButton.Visible = active;
            }
            if ((active == this.IsRefreshRequested)) {
                return;
            }
            // The remembered state is stored before notifying, so a failing notification is not
            // retried on the next call.
            this.IsRefreshRequested = active;
            // Any exception from the tray notice is swallowed, so the overview refresh below still
            // runs.
            try {
                TrayAlerts.Notify("lockdown", (active ? ("OUTBOUND LOCKDOWN " + OutboundLockdown.UntilText) : "Outbound lockdown ended"), (active ? (((OutboundLockdown.Why.Length > 0) ? (OutboundLockdown.Why + "\n") : "") + "Only Windows essentials, Quametix and programs allowed everywhere reach the internet. Click for details.") : "Programs reach the internet as before."), (active ? ToolTipIcon.Warning : ToolTipIcon.Info), this.CreateNavigateAction("lockdown"));
            }
            catch {
            }
            // The overview is re-rendered only in simple view with the Overview page showing.
            if ((this.simpleView && (this.currentPage == "Overview"))) {
                this.RefreshOverview();
            }
        }
        /// <summary>
        /// While lockdown is active, every path counts as locked. Otherwise the path is converted
        /// from NT to DOS form and looked up in the quarantine list. Any exception in either step
        /// yields false.
        /// </summary>
        private static bool IsProgramLocked(string path) {
            try {
                return (OutboundLockdown.Active || QuarantineList.IsPathQuarantined(NtPath.ToDos(path)));
            }
            catch {
            }
            return false;
        }
        /// <summary>
        /// Builds the lockdown dialog entirely in code, with one layout for an active lockdown
        /// (status and controls) and another for an inactive one (duration choice and a start
        /// button). The finally block disposes the window even if building or showing it throws.
        /// RefreshLockdownButton runs after the modal window closes, so the toolbar reflects
        /// whatever was started, stopped or extended.
        /// </summary>
        private void ShowLockdownDialog() {
            bool active = OutboundLockdown.Active;
            MainForm.LockdownDialog dialog = new MainForm.LockdownDialog();
            dialog.Host = this;
            dialog.Window = new Form();
            dialog.Window.Text = "Outbound lockdown";
            dialog.Window.ClientSize = new Size(600, 380);
            dialog.Window.StartPosition = FormStartPosition.CenterParent;
            dialog.Window.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.Window.MaximizeBox = false;
            dialog.Window.MinimizeBox = false;
            dialog.Window.ShowInTaskbar = false;
            try {
                Label title = new Label();
                title.Left = 14;
                title.Top = 12;
                title.Width = 572;
                title.Height = 30;
                title.Font = new Font(this.Font.FontFamily, 13f, FontStyle.Bold);
                title.ForeColor = Color.FromArgb(180, 0, 0);
                title.Text = (active ? ("OUTBOUND LOCKDOWN is ON " + OutboundLockdown.UntilText) : "Outbound lockdown");
                // The frame's header kind and background switch with the active state, and the red
                // title colour is reused as the background only while lockdown is on.
                DialogFrame frame = DialogFrame.Create(dialog.Window, "outbound", title.Text, "Only the Windows essentials, Quametix and programs allowed everywhere reach the internet - the LAN stays open.").WithHeaderKind((active ? Mode2.Auto : Mode2.Disabled)).WithBackground((active ? title.ForeColor : DialogFrame.TextColor));
                string explanation = "While it is on, nothing reaches the internet except:\n  - the Windows essentials (DNS, DHCP, Windows Update ... in svchost; services)\n  - Quametix itself\n  - the programs you allowed 'everywhere' before the lockdown\nYour LAN and VPN networks stay reachable for every program. Programs that connect to the internet during the lockdown are blocked and their open connections closed. When it ends, everything is put back exactly as it was.";
                if (active) {
                    // Only entries that pass IsActiveProgram are listed as quarantined.
                    List<ProgramState> quarantined = QuarantineList.LoadEntries().Where(MainForm.IsActiveProgram).ToList();
                    Label details = new Label();
                    details.Left = 14;
                    details.Top = 48;
                    details.Width = 572;
                    details.Height = 270;
                    details.UseMnemonic = false;
                    string quarantinedText;
                    if ((quarantined.Count <= 0)) {
                        quarantinedText = "none";
                    }
                    else {
                        // At most eight program names are shown. With ten quarantined entries,
                        // only the first eight appear, with no marker for the rest.
                        quarantinedText = string.Join(", ", quarantined.Select(MainForm.GetProgramName).Take(8).ToArray());
                    }
                    details.Text = string.Concat(new string[] {
                            "Since ",
                            OutboundLockdown.Since.ToString("yyyy-MM-dd HH:mm"),
                            ((OutboundLockdown.Why.Length > 0) ? (" - " + OutboundLockdown.Why) : ""),
                            "\n\n",
                            explanation,
                            "\n\nQuarantined programs: ",
                            quarantinedText,
                            "\n\nEverything that happened: Outbound > Unusual traffic & quarantine."});
                    dialog.Window.Controls.Add(details);
                    Button stopButton = new Button();
                    stopButton.Text = "Stop now";
                    stopButton.Left = 14;
                    stopButton.Top = 336;
                    stopButton.Width = 100;
                    stopButton.Height = 30;
                    Button extendButton = new Button();
                    extendButton.Text = "2 hours more";
                    extendButton.Left = 122;
                    extendButton.Top = 336;
                    extendButton.Width = 110;
                    extendButton.Height = 30;
                    Button askAiButton = new Button();
                    askAiButton.Text = "Ask AI";
                    askAiButton.Left = 240;
                    askAiButton.Top = 336;
                    askAiButton.Width = 100;
                    askAiButton.Height = 30;
                    Button historyButton = new Button();
                    historyButton.Text = "What happened...";
                    historyButton.Left = 348;
                    historyButton.Top = 336;
                    historyButton.Width = 130;
                    historyButton.Height = 30;
                    Button closeButton = new Button();
                    closeButton.Text = "Close";
                    closeButton.Left = 496;
                    closeButton.Top = 336;
                    closeButton.Width = 90;
                    closeButton.Height = 30;
                    closeButton.DialogResult = DialogResult.Cancel;
                    dialog.Window.Controls.AddRange(new Control[] { stopButton, extendButton, askAiButton, historyButton, closeButton });
                    // Setting CancelButton lets Escape close the dialog through the Close button's
                    // Cancel result.
                    dialog.Window.CancelButton = closeButton;
                    MainForm.ToolTips.SetToolTip(stopButton, "All programs reach the internet again");
                    MainForm.ToolTips.SetToolTip(historyButton, "The unusual traffic that started it");
                    // The frame is given the help buttons as leading buttons and the stop, extend
                    // and close buttons as trailing ones.
                    frame.AddLeadingButtons(new Control[] { askAiButton, historyButton }).AddTrailingButtons(new Control[] { stopButton, extendButton, closeButton });
                    // Each button is wired to a handler on the dialog object, which holds the host
                    // form and window for them.
                    stopButton.Click += new EventHandler(dialog.OnSaveAndRelease);
                    extendButton.Click += new EventHandler(dialog.OnUntilPassed);
                    askAiButton.Click += new EventHandler(dialog.OnWhatDoesThisMean);
                    historyButton.Click += new EventHandler(dialog.OnCancel);
                }
                else {
                    // The controls object carries the duration box and a link to the dialog, so
                    // the start handler can read the chosen duration.
                    MainForm.LockdownDialogControls controls = new MainForm.LockdownDialogControls();
                    controls.Dialog = dialog;
                    Label intro = new Label();
                    intro.Left = 14;
                    intro.Top = 48;
                    intro.Width = 572;
                    intro.Height = 150;
                    intro.UseMnemonic = false;
                    intro.Text = ("The counterpart of Under Attack mode for the OUTBOUND side - for when a program on this computer may be malware (data theft, spam, remote control). Quametix starts it automatically when 2 programs are quarantined within 15 minutes or a quarantined program comes back under another name.\n\n" + explanation);
                    dialog.Window.Controls.Add(intro);
                    Label durationLabel = new Label();
                    durationLabel.Left = 14;
                    durationLabel.Top = 232;
                    durationLabel.AutoSize = true;
                    durationLabel.Text = "How long:";
                    dialog.Window.Controls.Add(durationLabel);
                    ComboBox durationBox = new ComboBox();
                    durationBox.Left = 90;
                    durationBox.Top = 228;
                    durationBox.Width = 200;
                    durationBox.DropDownStyle = ComboBoxStyle.DropDownList;
                    controls.DurationBox = durationBox;
                    controls.DurationBox.Items.AddRange(new object[] {
                            "1 hour",
                            "2 hours",
                            "4 hours",
                            "24 hours",
                            "until I switch it off"});
                    // Index 1 preselects "2 hours". The DropDownList style allows only the five
                    // listed choices.
                    controls.DurationBox.SelectedIndex = 1;
                    dialog.Window.Controls.Add(controls.DurationBox);
                    // The last-run line appears only if lockdown has ever been started. The end
                    // reason is read from the "LockdownEnd" setting, defaulting to "time is up".
                    if (OutboundLockdown.EverStarted) {
                        Label lastRun = new Label();
                        lastRun.Left = 14;
                        lastRun.Top = 266;
                        lastRun.Width = 572;
                        lastRun.Height = 40;
                        lastRun.ForeColor = Color.DimGray;
                        lastRun.UseMnemonic = false;
                        lastRun.Text = string.Concat(new string[] {
                                "Last started ",
                                OutboundLockdown.Since.ToString("yyyy-MM-dd HH:mm"),
                                ((OutboundLockdown.Why.Length > 0) ? (" - " + OutboundLockdown.Why) : ""),
                                " (ended: ",
                                ProtectionSettings.GetString("LockdownEnd", "time is up"),
                                ")."});
                        dialog.Window.Controls.Add(lastRun);
                    }
                    Button startButton = new Button();
                    startButton.Text = "Start outbound lockdown";
                    startButton.Left = 14;
                    startButton.Top = 332;
                    startButton.Width = 200;
                    startButton.Height = 32;
                    startButton.BackColor = Color.FromArgb(200, 0, 0);
                    startButton.ForeColor = Color.White;
                    startButton.FlatStyle = FlatStyle.Flat;
                    startButton.Font = new Font(this.Font, FontStyle.Bold);
                    Button cancelButton = new Button();
                    cancelButton.Text = "Cancel";
                    cancelButton.Left = 496;
                    cancelButton.Top = 332;
                    cancelButton.Width = 90;
                    cancelButton.Height = 32;
                    cancelButton.DialogResult = DialogResult.Cancel;
                    dialog.Window.Controls.AddRange(new Control[] { startButton, cancelButton });
                    dialog.Window.CancelButton = cancelButton;
                    MainForm.ToolTips.SetToolTip(startButton, "Only Windows essentials, Quametix and programs allowed everywhere go online");
                    frame.AddTrailingButtons(new Control[] { cancelButton, startButton });
                    startButton.Click += new EventHandler(controls.OnStartClicked);
                }
                // Layout runs after every control and button has been added, just before the modal
                // display with this form as owner.
                frame.IsBare = true;
                frame.Layout();
                dialog.Window.ShowDialog(this);
            }
            finally {
                if ((dialog.Window != null)) {
                    dialog.Window.Dispose();
                }
            }
            this.RefreshLockdownButton();
        }
    }
}
