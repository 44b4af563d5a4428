/*
 * Builds and refreshes the "Blocked today" page of the main form, which shows blocked internet
 * connection attempts for a chosen day range. The page has a service breakdown list and a side
 * list of addresses. StartRefresh runs a RefreshWorker on a background thread for the range that
 * GetDateRange derives from FilterIndex. UpdateViews then redraws both lists, the header and the
 * notice from the period summary held in Settings. The selected address row drives which chips are
 * enabled and what AskAboutAddress and the context menu act on. FormatDateRange builds the same
 * kind of report for a day count or a single date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App.Controls;
using Firewall;

namespace WinFwView {
    public partial class MainForm : Form {

        // ---- Blocked today ----
        private void ReturnToBlockedPage() {
            // The page is shown first so that StartRefresh, which returns early while blockedPage
            // is null, has a page to fill.
            ShowPage2("Blocked");
            StartRefresh();
        }

        /// <summary>
        /// Maps FilterIndex to an inclusive range of whole local days. Index 1 gives yesterday
        /// alone, with since equal to until. Index 2 gives seven days, from today minus six through
        /// today. Every other index, including 0, gives today only.
        /// </summary>
        private void GetDateRange(out DateTime since, out DateTime until) {
            DateTime today = DateTime.Today;
            if (FilterIndex == 1) { since = today.AddDays(-1); until = since; }
            else if (FilterIndex == 2) { since = today.AddDays(-6); until = today; }
            else { since = today; until = today; }
        }

        /// <summary>
        /// Returns null when the list does not exist yet, when nothing is selected, or when the
        /// first selected item's Tag is not an AddressSummary. Only the first selected item counts.
        /// </summary>
        private BlockStats.AddressSummary GetSelectedRecord() {
            return connectionList != null && connectionList.SelectedItems.Count > 0
                ? connectionList.SelectedItems[0].Tag as BlockStats.AddressSummary : null;
        }

        private string GetSelectedAddress() {
            // Returns the selected row's Address, or null when no row is selected, so callers can
            // use null to mean "no selection".
            BlockStats.AddressSummary row = GetSelectedRecord();
            return row != null ? row.Address : null;
        }

        /// <summary>
        /// The selection handler is created before the page so that both the page and the breakdown
        /// list's selection events can be wired to it.
        /// </summary>
        private void BuildPage() {
            ListSelectionHandler selection = new ListSelectionHandler();
            selection.Owner = this;
            selection.Panel = blockedPage = new ContentPanel();
            blockedPage.Header.Title = "Blocked today";
            blockedPage.Header.BackClicked += new Action(ShowOverview);
            CardGallery rangeGallery = blockedPage.AddGallery();
            rangeGallery.MoreText = "What is counted?";
            PillButton askAiButton = blockedPage.AddChip("Ask AI", true, false);
            whoButton = blockedPage.AddChip("Who is this?", false, false);
            logButton = blockedPage.AddChip("Show in log", false, false);
            allServicesButton = blockedPage.AddChip("All services", false, false);
            allServicesButton.Selected = true;
            ToolTips.SetToolTip(askAiButton, "Explains in plain words what was tried and whether you need to do anything");
            ToolTips.SetToolTip(logButton, "The live log filtered to the selected address");
            ToolTips.SetToolTip(allServicesButton, "Show the addresses of every service again");
            // Builds one chip per DayRangeLabels entry. Each chip's handler keeps its own index i,
            // so a click reports which range was chosen; UpdateViews later highlights the chip
            // whose index equals FilterIndex.
            serviceButtons = new PillButton[DayRangeLabels.Length];
            for (int i = 0; i < DayRangeLabels.Length; i++) {
                FilterClickHandler click = new FilterClickHandler();
                click.Parent = selection;
                click.FilterIndex = i;
                serviceButtons[i] = blockedPage.AddChip(DayRangeLabels[i], false, true);
                serviceButtons[i].Click += new EventHandler(click.OnFilterClicked);
            }
            // The three width values and style names line up with the three column titles, in the
            // same order.
            blockedPage.Notice.SetColumns(new string[] { "By service", "Attempts", "Share" }, new float[] { 60, 20, 20 },
                new string[] { "bold", "text", "dim" });
            blockedPage.Notice.SetCellText(GetConnectionColumn);
            blockedPage.Notice.SelectedIndexChanged += new EventHandler(selection.OnSelectionChanged);
            EntryListView addrPanel = connectionList = new EntryListView();
            // The title, width and style arrays must stay the same length and order, six entries
            // each, matching the six cells that UpdateViews puts in each address row.
            addrPanel.SetColumns(
                new string[] { "Top addresses", "Owner / Country", "Attempts", "Services tried", "First seen", "Last seen" },
                new float[] { 14, 22, 8, 34, 10, 10 },
                new string[] { "bold", "text", "text", "text", "dim", "dim" });
            addrPanel.ColumnWidths = new int[] { 110, 120, 64, 160, 70, 70 };
            addrPanel.SetCellText(GetGroupColumn);
            addrPanel.SelectedIndexChanged += new EventHandler(OnRefreshRequested);
            addrPanel.DoubleClick += new EventHandler(OnWhoisClicked);
            addrPanel.ContextMenuStrip = CreateContextMenu();
            blockedPage.SetSideContent(addrPanel);
            blockedPage.SplitRatio = 0.62f;
            askAiButton.Click += new EventHandler(OnRefreshClicked);
            whoButton.Click += new EventHandler(OnDetailsClicked);
            logButton.Click += new EventHandler(OnCopyTargetClicked);
            allServicesButton.Click += new EventHandler(OnClearSelectionClicked);
            // The page only becomes visible once it is added to the split's second panel.
            mainSplit.Panel2.Controls.Add(blockedPage);
            // Run once at the end so the selection-dependent chips start disabled, because no
            // address is selected yet.
            UpdateFilterButtons();
        }

        // Controls of the page that need a selection
        private void UpdateFilterButtons() {
            // Only "Who is this?" and "Show in log" depend on a selection; the null checks let
            // this run even when those chips have not been created.
            bool has = GetSelectedAddress() != null;
            if (whoButton != null) whoButton.Enabled = has;
            if (logButton != null) logButton.Enabled = has;
        }

        private ContextMenuStrip CreateContextMenu() {
            // The controller gets references to several menu items so its Opening handler can
            // reach them each time the menu opens. Items stored nowhere else keep their state
            // fixed.
            BanMenuController controller = new BanMenuController();
            controller.Owner = this;
            ContextMenuStrip menu = new ContextMenuStrip();
            controller.UnbanItem = menu.Items.Add("Who is this?", null, new EventHandler(OnIpLookupClicked));
            controller.BlockItem = menu.Items.Add("Copy address", null, new EventHandler(OnCopyToClipboardClicked));
            menu.Items.Add("Ask AI about this", null, new EventHandler(OnRefreshAllClicked));
            controller.AllowItem = menu.Items.Add("Filter log for this address (Show in log)", null, new EventHandler(OnCopyDetailClicked));
            menu.Items.Add(new ToolStripSeparator());
            controller.HideItem = menu.Items.Add("Ban this address", null, new EventHandler(OnBanClicked));
            controller.ExportItem = menu.Items.Add("Edit ban...", null, new EventHandler(OnRemoveRuleClicked));
            controller.ClearItem = menu.Items.Add("Remove (unban)", null, new EventHandler(OnUnbanClicked));
            controller.ReportItem = menu.Items.Add("Whitelist (never ban)", null, new EventHandler(OnAllowClicked));
            menu.Opening += new System.ComponentModel.CancelEventHandler(controller.OnMenuOpening);
            menu.Closed += new ToolStripDropDownClosedEventHandler(OnDropDownClosed);
            return menu;
        }

        private void StartRefresh() {
            // Without a page or a window handle there is nothing to update yet, so the call does
            // nothing.
            if (blockedPage == null || !IsHandleCreated) return;
            // LastRefresh is stamped before the busy check, so it records the request even when no
            // new worker is started.
            LastRefresh = DateTime.UtcNow;
            if (IsRefreshing || IsSaving) return;
            // The flag is set on the calling thread before the thread starts, so a second call
            // made meanwhile returns at the busy check instead of starting a parallel worker.
            IsRefreshing = true;
            RefreshWorker worker = new RefreshWorker();
            worker.Owner = this;
            // The worker gets its own copy of the date range, fixed at the moment the refresh
            // starts.
            GetDateRange(out worker.From, out worker.To);
            Thread thread = new Thread(new ThreadStart(worker.Run));
            // As a background thread it does not keep the process alive once the form's foreground
            // threads have ended.
            thread.IsBackground = true;
            thread.Name = "Quametix blocked today";
            thread.Start();
        }

        private static string FormatOwnerCountry(BlockStats.AddressSummary row) {
            // Example outputs: empty owner and country give "looking up..."; owner "X" with
            // country "DE" gives "X, DE"; an empty owner gives just "DE"; an empty country gives
            // just "X". Both fields are read with .Length, so neither may be null.
            return row.Owner.Length == 0 && row.Country.Length == 0 ? "looking up..."
                : row.Owner + (row.Country.Length > 0 ? (row.Owner.Length > 0 ? ", " : "") + row.Country : "");
        }

        private static string FormatLocalTime(DateTime when) {
            // DateTime.MinValue stands for "no time recorded" and gives an empty cell; any other
            // value is converted to local time before it is formatted.
            return when == DateTime.MinValue ? "" : FormatEventTime(when.ToLocalTime());
        }

        private void UpdateViews() {
            BlockStats.PeriodSummary summary = Settings;
            ContentPanel page = blockedPage;
            // Nothing is drawn until both a summary and the page exist.
            if (summary == null || page == null) return;
            string period = BlockStats.DescribePeriod(summary);
            page.Header.Title = "Blocked " + period;
            page.Header.ChipText = summary.TotalBlocked == 0 ? "Nothing blocked"
                : FormatCount(summary.TotalBlocked, "attempt", "attempts") + (summary.TopAddresses.Count > 0 ? " · " + BlockStats.DescribeAddressCount(summary) : "");
            page.Header.ChipColor = summary.TotalBlocked == 0 ? Theme.AccentColor : Theme.DangerColor;
            BlockStats.ServiceTotal top = summary.ServiceBreakdown.FirstOrDefault();
            // The hint appears only when the busiest service has at least 20 attempts and at least
            // half of the total. With 100 blocked, a top total of 50 shows the hint (50 * 2 is not
            // below 100), while 49 hides it.
            string hint = top == null || top.Total < 20 || top.Total * 2 < summary.TotalBlocked
                ? ""
                : "\nMost of them tried " + top.Text + ": bots look for computers where it is open to the internet. Nothing to do, unless you want to reach " + (BlockStats.ServiceNameFor(top.Protocol, top.Port) ?? "this port") + " from outside - then use a VPN instead of a router port forwarding.";
            page.Header.BodyText = BlockStats.BuildSummaryText(summary) + hint;

            CardGallery gallery = page.Gallery;
            // The gallery is rebuilt from scratch on every update, so cards and note from the
            // previous range do not linger.
            gallery.Cards.Clear();
            gallery.Note = "";
            gallery.ExpandedText = "Counted: connection attempts from internet addresses that the firewall blocked. Not counted: devices in your own network (printers, TVs, phones, SSDP / multicast and broadcast chatter), VPN-range and link-local addresses and this computer's own addresses - they are no attacks.\n\nA blocked attempt did not get in. Most come from bots that scan the whole internet for open doors (Remote Desktop, file sharing, databases). What deserves attention is on other pages: port scans and bans (Attacks & bans), failed logins (Logins).\n\nThe protection service writes these details every 30 seconds and keeps them 30 days - at most "
                + 2000.ToString("N0") + " addresses a day (the busiest). Days are your local calendar days."
                + (summary.DetailsSince.Length > 0 ? " Details recorded since " + summary.DetailsSince + "." : "");

            // Only chips whose highlight actually changes are repainted.
            for (int j = 0; j < serviceButtons.Length; j++) {
                bool active = j == FilterIndex;
                if (serviceButtons[j].Highlighted != active) {
                    serviceButtons[j].Highlighted = active;
                    serviceButtons[j].Invalidate();
                }
            }
            // A service filter that matches nothing in the new breakdown is dropped, so the
            // address list is not left empty by a stale choice.
            if (FilterText != null && !summary.ServiceBreakdown.Any(s => MatchesSelectedKey(s))) FilterText = null;

            List<ListViewItem> portItems = new List<ListViewItem>();
            foreach (BlockStats.ServiceTotal service in summary.ServiceBreakdown) {
                ListViewItem item = new ListViewItem(new string[] {
                    service.Text, service.Total.ToString("N0"), BlockStats.FormatPercent(service.Total, summary.TotalBlocked) });
                // The item Name holds the service key, which the selection restore below compares
                // with FilterText.
                item.Name = service.Key;
                item.Tag = service;
                item.ToolTipText = service.Text + ": " + FormatCount(service.Total, "attempt", "attempts") + " blocked (" + service.Protocol + " " + service.Port + ")";
                portItems.Add(item);
            }
            // Attempts without per-service details get one extra row. Example: 1200 blocked with
            // 1000 detailed gives a row of 200. The row is skipped when DetailedCount is 0, which
            // is the case the notice further down covers.
            if (summary.TotalBlocked > summary.DetailedCount && summary.DetailedCount > 0) {
                long other = summary.TotalBlocked - summary.DetailedCount;
                ListViewItem otherItem = new ListViewItem(new string[] {
                    BlockStats.IsDetailsPartial(summary) ? "Before the update (old count, incl. your own network)" : "Other (no details)",
                    other.ToString("N0"), BlockStats.FormatPercent(other, summary.TotalBlocked) });
                otherItem.Name = "-";
                otherItem.ToolTipText = "Beyond the per-day limit of 1000 ports, or from before the details were recorded";
                portItems.Add(otherItem);
            }
            // IsLoaded is true only while the breakdown list is refilled and its selection
            // restored; the finally block resets it even if either step throws.
            IsLoaded = true;
            try {
                page.Notice.SetItems(portItems);
                foreach (ListViewItem item in page.Notice.Items)
                    item.Selected = FilterText != null && item.Name == FilterText;
            } finally {
                IsLoaded = false;
            }

            // Applies the current service filter and caps the list at 500 rows.
            List<BlockStats.AddressSummary> shown = summary.TopAddresses.Where(a => GroupMatchesSelectedKey(a)).Take(500).ToList();
            List<ListViewItem> addressItems = new List<ListViewItem>();
            foreach (BlockStats.AddressSummary row in shown) {
                ListViewItem item = new ListViewItem(new string[] {
                    row.Address, FormatOwnerCountry(row), row.TotalHits.ToString("N0"),
                    BlockStats.FormatPortBreakdown(row), FormatLocalTime(row.FirstSeen), FormatLocalTime(row.LastSeen) });
                item.Name = row.Address;
                item.Tag = row;
                item.ToolTipText = row.Address + " - " + FormatCount(row.TotalHits, "blocked attempt", "blocked attempts") + "\n" + BlockStats.FormatPortBreakdown(row);
                addressItems.Add(item);
            }
            connectionList.SetItems(addressItems);
            // The "All services" chip is shown as selected only when no filter is active, and its
            // text names the active filter otherwise.
            allServicesButton.Selected = FilterText == null;
            allServicesButton.Text = FilterText == null ? "All services" : "All services (now: " + BlockStats.DescribePortKey(FilterText) + ")";

            string notice;
            // Three notices: nothing blocked at all; attempts counted but no per-service details
            // recorded yet; otherwise an empty notice.
            if (summary.TotalBlocked == 0)
                notice = "Nothing from the internet was blocked " + period + ".\n\nDevices in your own network are never counted. Port scans and failed logins have their own pages: Attacks & bans and Logins.";
            else if (summary.ServiceBreakdown.Count == 0)
                notice = "No details recorded for " + (summary.OneDay ? "this day" : "these days") + " yet"
                    + (summary.DetailsSince.Length > 0 ? " (details since " + summary.DetailsSince + ")" : "")
                    + ". New attempts from the internet appear here within 30 seconds.";
            else
                notice = "";
            page.SetNotice(notice);
            // The address side panel is visible only when at least one row passed the filter and
            // cap.
            page.DetailVisible = shown.Count > 0;
            page.LayoutChildren();
            SetStatusText("Blocked", summary.TotalBlocked == 0
                ? "nothing blocked " + period
                : FormatCount(summary.TotalBlocked, "attempt", "attempts") + " blocked " + period
                    + (shown.Count < summary.TopAddresses.Count && FilterText == null ? " · showing the busiest " + shown.Count + " addresses" : ""));
            // Runs after the address list is refilled, because the old selection may no longer
            // exist.
            UpdateFilterButtons();
            EnsureRefreshTimer();
        }

        /// <summary>
        /// The timer is created once, so repeated calls add no extra Tick handlers; it ticks every
        /// 1500 ms and is restarted only if it was stopped.
        /// </summary>
        private void EnsureRefreshTimer() {
            if (refreshTimer == null) {
                refreshTimer = new System.Windows.Forms.Timer();
                refreshTimer.Interval = 1500;
                refreshTimer.Tick += new EventHandler(OnResolveTimerTick);
            }
            if (!refreshTimer.Enabled) refreshTimer.Start();
        }

        // Explain what was blocked, or the selected address when there is one
        private void AskAboutAddress() {
            BlockStats.PeriodSummary summary = Settings;
            // Without a loaded summary, one is fetched here for the range that the current
            // FilterIndex gives.
            if (summary == null) {
                DateTime since, until;
                GetDateRange(out since, out until);
                summary = BlockStats.GetSummary(since, until);
            }
            BlockStats.AddressSummary row = GetSelectedRecord();
            // The report is built with a limit of 40. Details of the selected address are appended
            // only when a row is selected.
            string report = BlockStats.BuildReport(summary, 40, false);
            string detail = row == null ? ""
                : "\nSelected address: " + row.Address + " - " + row.TotalHits + " blocked attempts, services: " + BlockStats.FormatPortBreakdown(row) + "\n" + IpAddressReport(row.Address);
            // The question asked depends on whether an address is selected: the selected address,
            // or the whole blocked list.
            OpenAskAi(row != null
                    ? "Explain this address from Quametix's 'Blocked today' list in plain words: who is it (owner, country), what did it try, is it a targeted attack or normal background scanning, and do I need to do anything?"
                    : "What was blocked from the internet? Explain in plain words which services were tried, whether this is normal background scanning by bots or a targeted attack, and whether I need to do anything (for example remove a router port forwarding I don't need).",
                report + detail, null);
        }

        /// <summary>
        /// Builds a report either for one day or for the most recent days. A valid "yyyy-MM-dd"
        /// date wins and gives that single day. A missing or unparsable date falls back to the day
        /// count, clamped to between 1 and 30.
        /// </summary>
        internal static string FormatDateRange(int days, string date, int limit) {
            DateTime until = DateTime.Today;
            DateTime since;
            DateTime parsed;
            if (!string.IsNullOrEmpty(date) && DateTime.TryParseExact(date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) {
                since = parsed.Date;
                until = parsed.Date;
            } else {
                // The range ends today and spans the clamped count of days. Example: days 7 gives
                // today minus 6 through today; days 0 becomes 1, which is today only; days 45
                // becomes 30, which starts today minus 29.
                since = until.AddDays(-(Math.Max(1, Math.Min(30, days)) - 1));
            }
            return BlockStats.BuildReport(BlockStats.GetSummary(since, until), limit, true);
        }
    }
}
