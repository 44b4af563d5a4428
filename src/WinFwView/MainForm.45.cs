/*
 * Holds the main window's event handlers and the drawing routines for its small icons. Navigation
 * tree clicks are dispatched on each node's string Tag: they open a context menu or show the
 * matching panel. Each list view has its own row actions: whois lookup, log filtering, manual
 * bans, whitelisting, program actions and prompts to the AI assistant. Most context menus set the
 * shared IsSaving flag when they open and clear it when they close. While that flag is set, the
 * timed refresh and the focus-loss hide leave the lists alone. Some menus also copy the selected
 * row's values into SavedPath and ExportPath when they open, and their item handlers read those
 * values later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.DirectoryServices;
using System.Management;
using System.ServiceProcess;
using System.Security;
using System.Data;
using System.Collections;
using System.Diagnostics;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        private void HandleNavTreeAfterSelect(object sender, TreeViewEventArgs E) => FitSplitterToTree();

        private void HandleNavTreeBeforeSelect(object sender, TreeViewEventArgs E) => FitSplitterToTree();

        /// <summary>
        /// BeginInvoke queues the splitter fit to run after the current message finishes, instead
        /// of running it inside the event that raised it.
        /// </summary>
        private void QueueRefreshAll(object sender, EventArgs E) => BeginInvoke(new Action(FitSplitterToTree));

        private static string GetWebServerKind(WebServerInfo info) => info.Kind;

        /// <summary>
        /// Matches only entries whose value is exactly "Other", compared ordinally and
        /// case-sensitively.
        /// </summary>
        private static bool EntryMatchesSelectedKey(KeyValuePair<string, string> entry) => entry.Value == "Other";

        private static string GetFtpServerKind(FtpServerInfo info) => info.Kind;

        /// <summary>
        /// Keeps the first element of each group, so only one entry per key survives.
        /// </summary>
        private static FtpServerInfo CountAttempts(IGrouping<string, FtpServerInfo> group) => group.First();

        /// <summary>
        /// Draws within roughly a 16 by 16 area: a key in the lower left with a cross over the
        /// top-right corner, 9 to 14 on both axes.
        /// </summary>
        private static void DrawBlockedIcon(Graphics g)
        {
            // key with a red cross
            using (var gold = new Pen(Color.FromArgb(150, 110, 20), 2))
            {
                // The ring, the shaft from x 7 to 14 and a single tooth all sit near y 8, so the
                // key reads as one horizontal shape.
                g.DrawEllipse(gold, 1, 5, 6, 6);
                g.DrawLine(gold, 7, 8, 14, 8);
                g.DrawLine(gold, 12, 8, 12, 11);
            }

            // The cross is drawn after the key, so its strokes sit on top wherever the two
            // overlap.
            using (var red = new Pen(Color.FromArgb(200, 30, 30), 2))
            {
                g.DrawLine(red, 9, 1, 14, 6);
                g.DrawLine(red, 14, 1, 9, 6);
            }
        }

        private static void DrawBarsIcon(Graphics g)
        {
            // The colour is split into named constants only to build a single solid brush; the
            // three rectangles all share it.
            const int r = 0, gr = 150, b = 150;
            var brush = new SolidBrush(Color.FromArgb(r, gr, b));
            // padlock body
            g.FillRectangle(brush, 5, 6, 6, 7);
            // shackle
            g.FillRectangle(brush, 5, 2, 2, 4);
            // Together with the bar at x 5, this forms two uprights above the body, which starts
            // at y 6.
            g.FillRectangle(brush, 9, 2, 2, 4);
        }

        private static void DrawNetworkIcon(Graphics g)
        {
            // The connecting line is drawn first so the two filled circles cover its ends.
            var brush = new SolidBrush(Color.FromArgb(120, 60, 170));
            using (var pen = new Pen(Color.FromArgb(120, 60, 170), 2))
            {
                // Runs from near the centre of the upper-left dot to near the centre of the
                // lower-right dot.
                g.DrawLine(pen, 5, 6, 11, 11);
            }
            g.FillEllipse(brush, 2, 3, 5, 5);
            g.FillEllipse(brush, 9, 9, 5, 5);
        }

        private static void DrawGlobeIcon(Graphics g)
        {
            var color = Color.FromArgb(30, 110, 200);
            // A light fill goes down first; the outline, meridian and equator drawn next use the
            // darker colour on top of it.
            g.FillEllipse(new SolidBrush(Color.FromArgb(215, 232, 250)), 1, 1, 14, 14);
            using (var pen = new Pen(color, 1.4f))
            {
                g.DrawEllipse(pen, 1, 1, 14, 14);      // world circle
                g.DrawEllipse(pen, 5, 1, 6, 14);       // meridian
                g.DrawLine(pen, 1, 8, 15, 8);          // equator
            }
            using (var pen = new Pen(color, 1f))
            {
                // These two thinner lines sit midway between the equator at y 8 and the circle's
                // top and bottom edges.
                g.DrawLine(pen, 3, 4.5f, 13, 4.5f);
                g.DrawLine(pen, 3, 11.5f, 13, 11.5f);
            }
        }

        private static void DrawFolderIcon(Graphics g)
        {
            // The page is filled and outlined, then a solid band 3 pixels high across the top and
            // two short lines inside it.
            g.FillRectangle(Brushes.White, 2, 3, 12, 10);
            g.DrawRectangle(new Pen(Color.FromArgb(30, 110, 200)), 2, 3, 12, 10);
            g.FillRectangle(new SolidBrush(Color.FromArgb(30, 110, 200)), 2, 3, 12, 3);
            g.FillRectangle(new SolidBrush(Color.FromArgb(150, 180, 220)), 4, 8, 8, 1);
            g.FillRectangle(new SolidBrush(Color.FromArgb(150, 180, 220)), 4, 10, 5, 1);
        }

        private static void DrawChartIcon(Graphics g)
        {
            // A framed white square with three bars whose bottoms all end at y 14. The last bar
            // uses a different colour.
            g.FillRectangle(Brushes.White, 1, 1, 14, 14);
            g.DrawRectangle(Pens.Gray, 1, 1, 14, 14);
            g.FillRectangle(new SolidBrush(Color.FromArgb(31, 95, 184)), 3, 9, 3, 5);
            g.FillRectangle(new SolidBrush(Color.FromArgb(31, 95, 184)), 7, 5, 3, 9);
            g.FillRectangle(new SolidBrush(Color.FromArgb(192, 39, 26)), 11, 7, 2, 7);
        }

        private static void DrawClipboardIcon(Graphics g)
        {
            // The backing board is drawn first, then a white sheet inset by one pixel and a clip
            // that overlaps the top edge.
            g.FillRectangle(new SolidBrush(Color.FromArgb(150, 110, 60)), 2, 2, 12, 13);
            g.FillRectangle(Brushes.White, 3, 4, 10, 10);
            g.FillRectangle(new SolidBrush(Color.FromArgb(120, 120, 120)), 5, 1, 6, 3);
            // A vertical bar above a small square, both in the same colour, forming an exclamation
            // mark on the sheet.
            g.FillRectangle(new SolidBrush(Color.FromArgb(200, 0, 0)), 7, 5, 2, 5);
            g.FillRectangle(new SolidBrush(Color.FromArgb(200, 0, 0)), 7, 11, 2, 2);
        }

        private static void DrawSortIcon(Graphics g)
        {
            // The two yellow rectangles form a folder: a body from y 5 and a tab on its upper
            // left.
            g.FillRectangle(new SolidBrush(Color.FromArgb(235, 190, 70)), 1, 5, 14, 9);
            g.FillRectangle(new SolidBrush(Color.FromArgb(215, 165, 40)), 1, 3, 6, 3);

            using (var arrow = new Pen(Color.FromArgb(30, 90, 190), 2))
            {
                // The left shaft is drawn upward and the right shaft downward. The arrow heads
                // below are filled polygons at their matching ends.
                g.DrawLine(arrow, 6, 13, 6, 7);
                g.DrawLine(arrow, 10, 7, 10, 13);
            }

            Point[] up = { new Point(3, 8), new Point(6, 5), new Point(9, 8) };
            g.FillPolygon(new SolidBrush(Color.FromArgb(30, 90, 190)), up);
            Point[] down = { new Point(7, 12), new Point(10, 15), new Point(13, 12) };
            g.FillPolygon(new SolidBrush(Color.FromArgb(30, 90, 190)), down);
        }

        private static void DrawLockIcon(Graphics g)
        {
            using (var pen = new Pen(Color.FromArgb(110, 110, 110), 2))
            {
                // The 180 to 180 arc draws the upper half of the ellipse as the shackle, and the
                // body rectangle drawn next covers its lower part.
                g.DrawArc(pen, 4, 1, 8, 9, 180, 180);
            }
            g.FillRectangle(new SolidBrush(Color.FromArgb(0, 120, 80)), 2, 6, 12, 9);
            g.FillRectangle(new SolidBrush(Color.FromArgb(230, 190, 60)), 7, 9, 2, 3);
        }

        private static void DrawListIcon2(Graphics g)
        {
            g.FillRectangle(Brushes.White, 3, 2, 10, 12);
            g.DrawRectangle(Pens.Gray, 3, 2, 10, 12);
            // Draws four ruled lines at y 5, 7, 9 and 11.
            for (int y = 5; y <= 11; y += 2) g.DrawLine(Pens.Gray, 5, y, 11, y);
        }

        /// <summary>
        /// Only a right click opens a menu. The clicked node is selected first, so the tree's
        /// selection matches the node the menu acts on.
        /// </summary>
        private void ShowNavContextMenu(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            navTree.SelectedNode = e.Node;
            // A node without a string tag is treated as the empty string. It matches no branch
            // below, so no menu opens.
            var tag = e.Node.Tag as string ?? "";
            if (tag == "server") BuildOptionsMenu().Show(navTree, e.Location);
            else if (tag.StartsWith("adapter:")) BuildAdapterMenu(e.Node).Show(navTree, e.Location);
            else if (tag == "log") BuildContextMenu().Show(navTree, e.Location);
            else if (tag == "scans")
            {
                // The handler object keeps a reference to this form and to the menu it wraps, and
                // its OnMenuOpening runs each time that menu opens.
                var handler = new MainForm.BanScanMenuHandler() { Owner = this };
                handler.Menu = new ContextMenuStrip();
                // The settings items are built under a temporary parent item and then moved. A
                // ToolStripItem has only one owner, so adding it to the new menu takes it out of
                // the old collection. Index 0 therefore always points to the next item still to
                // move, and the loop ends once the old collection is empty.
                var menu = BuildSettingsMenu(new ToolStripMenuItem("x"));
                while (menu.DropDownItems.Count > 0) handler.Menu.Items.Add(menu.DropDownItems[0]);
                handler.Menu.Opening += handler.OnMenuOpening;
                handler.Menu.Show(navTree, e.Location);
            }
        }

        private void NavigateToSelectedNode(object sender, TreeViewEventArgs E)
        {
            // Panel switching is skipped while IsAlertDismissed is true. A node with no string tag
            // passes an empty string.
            if (!IsAlertDismissed) ShowPanelFor(E.Node.Tag as string ?? "");
        }

        /// <summary>
        /// Worked example: a client width of 900 with a 200-pixel second column gives the first
        /// column 696. A client width of 400 would give 196, which is raised to the 300 minimum.
        /// </summary>
        private void ResizePopupColumns(object sender, EventArgs E)
        {
            // Any exception while sizing is caught and ignored, so a resize event never throws
            // from this handler.
            try
            {
                // keep the second column fixed, let the first take the rest
                LogList.Columns[0].Width = Math.Max(300, LogList.ClientSize.Width - LogList.Columns[1].Width - 4);
            }
            catch { }
        }

        private void ReloadPopupData(object sender, EventArgs E) => ScheduleLogRefresh();
        /// <summary>
        /// IsSaving stays true from the menu's Opening event to its Closed event. Other handlers in
        /// this class check the flag to skip refreshing or hiding the list while the menu is open.
        /// </summary>
        private void BeginNavMenuSuppression(object sender, System.ComponentModel.CancelEventArgs E) => IsSaving = true;
        private void EndNavMenuSuppression(object sender, ToolStripDropDownClosedEventArgs E) => IsSaving = false;

        private void ForceRefresh(object sender, EventArgs E)
        {
            // The stored load time is reset to DateTime.MinValue before the VPN users are
            // reloaded.
            AllowedVpnLoadedUtc = DateTime.MinValue;
            RefreshVpnUsers();
        }
        private void BeginPopupMenuSuppression(object sender, System.ComponentModel.CancelEventArgs E) => IsSaving = true;
        private void EndPopupMenuSuppression(object sender, ToolStripDropDownClosedEventArgs E) => IsSaving = false;

        private void BanVpnAddress(object sender, EventArgs E)
        {
            var ip = ReadSelectedSubItem(InsightsList, 1);
            // Skips an empty cell and the "-" placeholder, so a lookup only starts for a real
            // value.
            if (!string.IsNullOrEmpty(ip) && ip != "-") StartWhois(ip);
        }

        private void RemoveVpnBan(object sender, EventArgs E) => FilterLogByAddress(ReadSelectedSubItem(InsightsList, 1));

        private void ClearVpnEntry(object sender, EventArgs E)
        {
            // Column 4 is used here, not column 1, and an empty value does nothing.
            var owner = ReadSelectedSubItem(InsightsList, 4);
            if (!string.IsNullOrEmpty(owner)) FilterLogByAddress(owner);
        }

        private void ExplainVpnConnection(object sender, EventArgs E)
        {
            if (InsightsList.SelectedItems.Count == 0) return;
            ListViewItem currentRow = InsightsList.SelectedItems[0];
            // An address cell that starts with "(" gives an empty string to IpAddressReport in
            // place of the cell text. The row text and the report are joined on a newline.
            OpenAskAi("Is this VPN connection normal (where from, how long, which device), and is there anything I should check?", ItemRowText(InsightsList, currentRow) + "\n" + IpAddressReport(currentRow.SubItems[1].Text.StartsWith("(") ? "" : currentRow.SubItems[1].Text), null);
        }

        private void RefreshVpnList(object sender, EventArgs E) => RefreshVpnUsers();

        // click outside the floating details panel closes it
        private void RefreshWebPanel(object sender, EventArgs E)
        {
            // Reloads the list only while its panel is visible and no context menu holds IsSaving.
            if (IncidentsPanel.Visible && !IsSaving) RefreshBlockedList();
        }
        private void BeginWebMenuSuppression(object sender, System.ComponentModel.CancelEventArgs E) => IsSaving = true;
        private void EndWebMenuSuppression(object sender, ToolStripDropDownClosedEventArgs E) => IsSaving = false;
        private void BanWebAddress(object sender, EventArgs E) => StartWhois(ReadSelectedSubItem(IncidentsList, 1));

        private void ExplainWebAddress(object sender, EventArgs E)
        {
            // Nothing happens when no row is selected. Otherwise the prompt gets the row text plus
            // the report for column 1.
            ListViewItem currentRow = IncidentsList.SelectedItems.Count > 0 ? IncidentsList.SelectedItems[0] : null;
            if (currentRow == null) return;
            OpenAskAi("What is this address doing on my web server (scanner, bot, attack, or a normal client), and what should I do?", ItemRowText(IncidentsList, currentRow) + "\n" + IpAddressReport(ReadSelectedSubItem(IncidentsList, 1)), null);
        }

        private void ManualBanWebAddress(object sender, EventArgs E) => BanAddressWithNote(ReadSelectedSubItem(IncidentsList, 1), SeparatorChar, "Manual ban (web server)");

        private void WhitelistWebAddress(object sender, EventArgs E)
        {
            var address = ReadSelectedSubItem(IncidentsList, 1);
            // A null address or viewer mode stops the handler before ForgetProgram runs.
            // BlockIfViewerMode is evaluated only when an address exists.
            if (address == null || BlockIfViewerMode()) return;
            ForgetProgram(address);
            statusLabel.Text = address + " whitelisted";
        }

        private void UnbanWebAddress(object sender, EventArgs E) => FilterLogByAddress(ReadSelectedSubItem(IncidentsList, 1));
        private void ClearWebEntries(object sender, EventArgs E) => ShowWebProtectionDialog();
        private void ExportWebEntries(object sender, EventArgs E) => ShowCloudflareSettings();
        private void BeginWebDetailSuppression(object sender, System.ComponentModel.CancelEventArgs E) => IsSaving = true;
        private void EndWebDetailSuppression(object sender, ToolStripDropDownClosedEventArgs E) => IsSaving = false;
        private void BanFailedLoginAddress(object sender, EventArgs E) => StartWhois(ReadSelectedSubItem(CardsList, 1));

        private void ExplainFailedLogin(object sender, EventArgs E)
        {
            ListViewItem currentRow = CardsList.SelectedItems.Count > 0 ? CardsList.SelectedItems[0] : null;
            if (currentRow == null) return;
            OpenAskAi("Who is this, is it an attack or one of our own systems, and what should I do?", ItemRowText(CardsList, currentRow) + "\n" + IpAddressReport(ReadSelectedSubItem(CardsList, 1)), null);
        }

        private void ManualBanFailedLogin(object sender, EventArgs E) => BanAddressWithNote(ReadSelectedSubItem(CardsList, 1), SeparatorChar, "Manual ban (failed logins)");

        // distinct remote addresses of the selected failed-login rows
        private List<string> GetSelectedFailedLoginAddresses()
        {
            // Column 1 is read from every selected row, not just the first.
            IEnumerable<string> addresses = CardsList.SelectedItems.Cast<ListViewItem>().Select((ListViewItem lvi) => GetSecondColumnText(lvi));
            // Empty values are dropped and duplicates are removed ignoring case, so two rows with
            // the same address in different letter case give one entry.
            return addresses.Where((string address) => IsNotEmpty2(address)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private void WhitelistFailedLogin(object sender, EventArgs E)
        {
            var address = ReadSelectedSubItem(CardsList, 1);
            // Same guard order as the web list: the null address check runs before the viewer-mode
            // check.
            if (address == null || BlockIfViewerMode()) return;
            ForgetProgram(address);
            statusLabel.Text = address + " whitelisted";
        }

        private void UnbanFailedLogin(object sender, System.EventArgs E) => FilterLogByAddress(ReadSelectedSubItem(CardsList, 1));
        private void OpenFailedLoginLog(object sender, EventArgs E) => ShowLoginProtectionDialog();
        private void ClearFailedLogins(object sender, EventArgs E) => RefreshRuleList();
        /// <summary>
        /// Does nothing when no firewall event is selected.
        /// </summary>
        private void ShowFirewallEventDetails(object sender, EventArgs E) { var fwEvent = GetSelectedEvent(); if (fwEvent != null) ShowEventDetails(fwEvent); }
        private void HideListOnOutsideClick(object sender, MouseEventArgs E)
        {
            // clicking empty space deselects and closes the floating panel
            if (E.Button == MouseButtons.Left && LogList.GetItemAt(E.X, E.Y) == null)
            {
                // A left click that hits no row clears IsShowAllowed before the log is scrolled to
                // its end. Clicks on a row, and other mouse buttons, are ignored.
                IsShowAllowed = false;
                ScrollLogToEnd();
            }
        }
        private void HideListOnEscape(object sender, KeyEventArgs E)
        {
            if (E.KeyCode == Keys.Escape)
            {
                IsShowAllowed = false;
                ScrollLogToEnd();
                // Marking the key as handled keeps the Escape press from being processed any
                // further.
                E.Handled = true;
            }
        }
        /// <summary>
        /// Skipped while a context menu holds IsSaving, so opening a menu from the list does not
        /// trigger this focus-loss action.
        /// </summary>
        private void HidePopupOnFocusLoss(object sender, EventArgs E) { if (!IsSaving && LogList.Visible) ScrollLogToEnd(); }
        /// <summary>
        /// The event's process file name is used as the text filter. A null event does nothing.
        /// </summary>
        private void BlockFirewallEventAddress(object sender, EventArgs E) { var fwEvent = GetSelectedEvent(); if (fwEvent != null) ApplyTextFilter(ProcessFileName(fwEvent)); }
        /// <summary>
        /// Calls the filter with null.
        /// </summary>
        private void PromptBlankBan(object sender, EventArgs E) => ApplyTextFilter(null);
        private void ReportBannedAddress(object sender, EventArgs E) => ApplyAddressFilter(GetRemoteAddress());
        private void ReportEmptyAddress(object sender, EventArgs E) => ApplyAddressFilter(null);
        private void EndBannedMenuHold(object sender, ToolStripDropDownClosedEventArgs E) => IsSaving = false;
        private void BanBannedAddress(object sender, EventArgs E) => StartWhois(GetRemoteAddress());

        private void ExplainFirewallLogLine(object sender, EventArgs E)
        {
            var fwEvent = GetSelectedEvent();
            if (fwEvent == null) return;
            // The prompt holds the event description, its time in year-month-day 24-hour form, the
            // rule and the address report. When WinFilter is set, a note says no rule matched and
            // names that filter.
            OpenAskAi("Explain this firewall log line: what is happening, is it normal or a risk, and should I do something?", "Log line: " + DescribeEvent(fwEvent) + "\nTime: " + fwEvent.Time.ToString("yyyy-MM-dd HH:mm:ss") + "\nRule: " + fwEvent.Rule + (fwEvent.WinFilter != null ? " (no rule matched - Windows filter " + fwEvent.WinFilter + ")" : "") + "\n" + IpAddressReport(GetRemoteAddress()), null);
        }

        private void ManualBanBannedAddress(object sender, EventArgs E) => BanAddress(GetRemoteAddress(), SeparatorChar);
        private void ClearBannedList(object sender, EventArgs E) => ExplainPacket();
        private void ExportBannedList(object sender, EventArgs E) => CreateRule();
        private void ReloadBannedList(object sender, EventArgs E) => ShowProcessRules();
        private void ShowProcessFile(object sender, EventArgs E) { var fwEvent = GetSelectedEvent(); if (fwEvent != null) AllowProgram(NtPath.ToDos(fwEvent.Process)); }
        private void ShowProcessDetails(object sender, EventArgs E) { var fwEvent = GetSelectedEvent(); if (fwEvent != null) ShowProcessInfo(fwEvent.Process); }
        private void CopyPopupItems(object sender, EventArgs E) => CopySelectedRowToClipboard(LogList);
        /// <summary>
        /// The first column's value is passed through StripIpRange before the lookup starts. The
        /// unban handler below passes the raw cell instead.
        /// </summary>
        private void BanListedAddress(object sender, EventArgs E) => StartWhois(StripIpRange(ReadSelectedSubItem(ConnectionsList, 0)));

        private void ExplainBannedAddress(object sender, EventArgs E)
        {
            ListViewItem currentRow = ConnectionsList.SelectedItems.Count > 0 ? ConnectionsList.SelectedItems[0] : null;
            if (currentRow == null) return;
            // The address report also uses the value from StripIpRange, while the row text keeps
            // the full cell contents.
            OpenAskAi("Why was this address banned, is the ban justified, and could it be a legitimate service I should whitelist instead?", ItemRowText(ConnectionsList, currentRow) + "\n" + IpAddressReport(StripIpRange(ReadSelectedSubItem(ConnectionsList, 0))), null);
        }

        private void UnbanListedAddress(object sender, EventArgs E) => FilterLogByAddress(ReadSelectedSubItem(ConnectionsList, 0));
        private void WhitelistListedAddress(object sender, EventArgs E) => EditBan(ReadSelectedSubItem(ConnectionsList, 0));

        private List<string> GetSelectedBannedAddresses()
        {
            // Takes the first column of every selected row, with no empty filter and no duplicate
            // removal, unlike the failed-login version.
            IEnumerable<string> ips = ConnectionsList.SelectedItems.Cast<ListViewItem>().Select((ListViewItem lvi) => GetFirstColumnText(lvi));
            return ips.ToList();
        }
        private void BeginBannedMenuSuppression(object sender, System.ComponentModel.CancelEventArgs E) => IsSaving = true;
        private void EndBannedListMenuSuppression(object sender, ToolStripDropDownClosedEventArgs E) => IsSaving = false;
        private void WhitelistBannedAddress(object sender, EventArgs E) => EditBan(ReadSelectedSubItem(ConnectionsList, 0));
        /// <summary>
        /// Captures the address from column 1 and the program path from the row's Tag when the menu
        /// opens. The item handlers then use these saved values even if the selection changes
        /// later. A Tag that is not a string gives a null ExportPath.
        /// </summary>
        private void SaveConnectionSelection(object sender, System.ComponentModel.CancelEventArgs E) { SavedPath = ReadSelectedSubItemText(BansList, 1); ExportPath = BansList.SelectedItems.Count > 0 ? BansList.SelectedItems[0].Tag as string : null; IsSaving = true; }
        private void EndConnectionMenuSuppression(object sender, ToolStripDropDownClosedEventArgs E) => IsSaving = false;
        private void BanSelectedAddress(object sender, EventArgs E) => StartWhois(SavedPath);

        private void ExplainConnection(object sender, EventArgs E)
        {
            ListViewItem currentRow = BansList.SelectedItems.Count > 0 ? BansList.SelectedItems[0] : null;
            // This handler has no early return. With no row or no program path, it leaves those
            // lines out and still sends the report for SavedPath.
            OpenAskAi("Who is this program talking to, is this connection normal, and is anything suspicious about it?", (currentRow != null ? ItemRowText(BansList, currentRow) + "\n" : "") + (ExportPath != null ? "Program: " + ExportPath + "\n" : "") + IpAddressReport(SavedPath), null);
        }

        private void UnbanSelectedAddress(object sender, EventArgs E) => FilterLogByAddress(SavedPath);
        private void ManualBanConnection(object sender, EventArgs E) => BanAddressWithNote(SavedPath, SeparatorChar, "Manual ban (connection)");
        /// <summary>
        /// Uses the ExportPath captured at menu opening, which may be null.
        /// </summary>
        private void ActOnSelectedProgram(object sender, EventArgs E) => BlockProgram(ExportPath);
        private void ShowSelectedProgramFile(object sender, EventArgs E) => AllowProgram(ExportPath);
        private void ShowSelectedProgramDetails(object sender, EventArgs E) => ShowProcessInfo(ExportPath);
        private void CopyConnectionItems(object sender, EventArgs E) => CopySelectedRowToClipboard(BansList);
        /// <summary>
        /// Saves only the address. ExportPath is left as it was set by any earlier menu.
        /// </summary>
        private void SaveScanSelection(object sender, System.ComponentModel.CancelEventArgs E) { SavedPath = ReadSelectedSubItemText(ProgramsList, 1); IsSaving = true; }
        private void EndScanMenuSuppression(object sender, ToolStripDropDownClosedEventArgs E) => IsSaving = false;
        private void BanSelectedScanAddress(object sender, EventArgs E) => StartWhois(SavedPath);

        private void ExplainPortScan(object sender, EventArgs E)
        {
            // Nothing is sent when no address was captured.
            if (string.IsNullOrEmpty(SavedPath)) return;

            OpenAskAi("Is this a real attack on this server, what was the scanner looking for, and do I need to do anything beyond the ban?", IpAddressReport(SavedPath), null);
        }

        private void UnbanSelectedScanAddress(object sender, EventArgs E) => FilterLogByAddress(SavedPath);
        private void ManualBanPortScan(object sender, EventArgs E) => BanAddressWithNote(SavedPath, SeparatorChar, "Port scan");

        private void WhitelistPortScanAddress(object sender, EventArgs E)
        {
            // Stops when no address was captured, before any state changes.
            if (string.IsNullOrEmpty(SavedPath)) return;

            // The address is always removed through ForgetProgram. The ban itself is removed only
            // when the address is banned and the process runs as administrator, and the ban list
            // is refreshed only in that case.
            ForgetProgram(SavedPath);
            if (banStore.IsBanned(SavedPath) && isAdministrator)
            {
                // getting the ban removed
                banStore.Remove(SavedPath);
                RefreshBanList();
            }

            // The status text reports the address as whitelisted in both cases, whether or not a
            // ban was removed.
            statusLabel.Text = SavedPath + " whitelisted";
        }

        private void ReloadPortScans(object sender, EventArgs E) => ShowPortScanSettings();
        private void ClearPortScans(object sender, EventArgs E) => ShowWhitelistDialog();
        private void BeginListenMenuSuppression(object sender, System.ComponentModel.CancelEventArgs E) => IsSaving = true;
        private void EndListenMenuSuppression(object sender, ToolStripDropDownClosedEventArgs E) => IsSaving = false;
        private void DisableListeningPortsFilter(object sender, EventArgs E) => EditRule(false);
        private void EnableListeningPortsFilter(object sender, EventArgs E) => EditRule(true);

        private void ActOnListeningPort(object sender, EventArgs E)
        {
            // Column 3 of the first selected row gives the program path. Nothing happens when no
            // row is selected.
            if (FailedLoginsList.SelectedItems.Count > 0) BlockProgram(FailedLoginsList.SelectedItems[0].SubItems[3].Text);
        }

        private void ShowListeningPortFile(object sender, EventArgs E)
        {
            if (FailedLoginsList.SelectedItems.Count > 0) AllowProgram(FailedLoginsList.SelectedItems[0].SubItems[3].Text);
        }

        private void ShowListeningPortDetails(object sender, EventArgs E)
        {
            if (FailedLoginsList.SelectedItems.Count <= 0) return;
            ListViewItem currentRow = FailedLoginsList.SelectedItems[0];
            // A Tag that is not an int passes 0 as the process id, with the text from column 2.
            StopProcess(currentRow.Tag is int ? (int)currentRow.Tag : 0, currentRow.SubItems[2].Text);
        }

        private void ShowListeningPortProcess(object sender, EventArgs E)
        {
            if (FailedLoginsList.SelectedItems.Count > 0) ShowProcessInfo(FailedLoginsList.SelectedItems[0].SubItems[3].Text);
        }

        private void RefreshListeningPort(object sender, EventArgs E)
        {
            // Column 4 of the selected row is used for the lookup.
            if (FailedLoginsList.SelectedItems.Count > 0) ShowWhoIs(FailedLoginsList.SelectedItems[0].SubItems[4].Text);
        }

        private void ExplainListeningPort(object sender, EventArgs E)
        {
            if (FailedLoginsList.SelectedItems.Count == 0) return;
            ListViewItem currentRow = FailedLoginsList.SelectedItems[0];
            // If column 1 does not parse as a whole number, TryParse leaves num at 0, and that 0
            // is passed to PortRulesReport with the column 0 text.
            Int32.TryParse(currentRow.SubItems[1].Text, out var num);
            OpenAskAi("What is this program and port for, is it safe that it listens here, and who can reach it through the firewall?", ItemRowText(FailedLoginsList, currentRow) + "\n" + PortRulesReport(num, currentRow.SubItems[0].Text), null);
        }

        private void CopyListeningPorts(object sender, EventArgs E) => CopySelectedRowToClipboard(FailedLoginsList);
        private void HideListeningPortsFilter(object sender, EventArgs E) => EditRule(false);
        /// <summary>
        /// Calls EditRule with no argument, unlike the two handlers above that pass false.
        /// </summary>
        private void ReloadListeningPorts(object sender, EventArgs E) => EditRule();
        /// <summary>
        /// Both handlers call SetRuleEnabled, passing true here and false below.
        /// </summary>
        private void EnableAutoScan(object sender, EventArgs E) => SetRuleEnabled(true);
        private void DisableAutoScan(object sender, EventArgs E) => SetRuleEnabled(false);
    }
}
