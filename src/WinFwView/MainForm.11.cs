/*
 * Builds the main window's list views, panels, tab strip and context menus, and then switches
 * which page's control is visible. BuildLayout creates every list through CreateListView, so each
 * list starts hidden, Fill-docked and tagged. It then groups some lists into panels and binds each
 * menu item to a form handler. One FailureListActions object is shared by the ban, failed-login
 * and log menus; it keeps their menu items and selection delegates so its Opening handlers can
 * adjust them. ShowPage2, SetStatusText and ApplyStatusText share currentPage and TooltipTexts.
 * ShowPage2 sets Visible on the page controls without null checks, so BuildLayout must run first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates and wires every page control. A list that sits inside a panel has its Visible
        /// set to true here, because CreateListView hides it and the panel's own visibility then
        /// decides what is shown.
        /// </summary>
        void BuildLayout() {
            // The same FailureListActions instance is shared by the failed-login, log and ban
            // menus. Owner lets its handlers call back into this form.
            FailureListActions actions = new FailureListActions();
            actions.Owner = this;

            // Tag "log"; the Resize and VisibleChanged handlers keep the popup's columns sized and
            // its data reloaded.
            LogList = CreateListView("log", "Log Entry", "Time");
            LogList.Columns[0].Width = 720; LogList.Columns[1].Width = 130;
            LogList.Resize += ResizePopupColumns;
            LogList.VisibleChanged += ReloadPopupData;

            // ConnectionsList gets the "ban" tag and the ban columns; ShowItemToolTips lets
            // truncated cells show their full text on hover.
            ConnectionsList = CreateListView("ban", "IP", "Owner", "Country", "Banned", "Expiry", "Attempts since ban", "Last attempt", "Reason");
            ConnectionsList.ShowItemToolTips = true;
            ConnectionsList.Columns[0].Width = 115; ConnectionsList.Columns[1].Width = 95; ConnectionsList.Columns[2].Width = 100; ConnectionsList.Columns[3].Width = 110;
            ConnectionsList.Columns[4].Width = 75; ConnectionsList.Columns[5].Width = 65; ConnectionsList.Columns[6].Width = 110; ConnectionsList.Columns[7].Width = 300;
            // Index 5 is "Attempts since ban", a count, so it is right-aligned.
            ConnectionsList.Columns[5].TextAlign = HorizontalAlignment.Right;

            // BansList gets the "conn" tag and the live-connection columns.
            BansList = CreateListView("conn", "State", "Remote Address", "Host (DNS cache)", "Owner", "Remote Port", "Local Port", "Protocol", "Process");
            BansList.Columns[0].Width = 90; BansList.Columns[1].Width = 120; BansList.Columns[2].Width = 190; BansList.Columns[3].Width = 100;
            BansList.Columns[4].Width = 85; BansList.Columns[5].Width = 70; BansList.Columns[6].Width = 65; BansList.Columns[7].Width = 160;

            ProgramsList = CreateListView("scan", "Time", "Source IP", "Owner", "Country", "Ports hit", "Action", "Ports scanned");
            CardsList = CreateListView("login", "Last attempt", "Source IP", "Owner", "Country", "Service", "User", "Failures", "Action");
            InsightsList = CreateListView("vpn", "User", "Connected from", "Owner", "Country", "VPN address", "Device", "Login method", "Connected for", "Received", "Sent");
            // Indexes 8 and 9 are the Received and Sent columns, right-aligned like the other
            // numeric columns.
            InsightsList.Columns[8].TextAlign = HorizontalAlignment.Right;
            InsightsList.Columns[9].TextAlign = HorizontalAlignment.Right;
            ExtraList = CreateListView("vpnallow", "User", "Name", "Account", "Last logon", "Password set", "Connected now");

            // FooterPanel holds the VPN page: a horizontal SplitContainer with the connected-user
            // list on top and the allowed-user list plus its caption below.
            FooterPanel = new Panel();
            FooterPanel.Dock = DockStyle.Fill; FooterPanel.Visible = false;
            actions.Split = new SplitContainer();
            actions.Split.Dock = DockStyle.Fill; actions.Split.Orientation = Orientation.Horizontal;
            InsightsList.Visible = true;
            actions.Split.Panel1.Controls.Add(InsightsList);
            FooterLabel = new System.Windows.Forms.Label();
            FooterLabel.Dock = DockStyle.Top; FooterLabel.Height = 22;
            FooterLabel.Padding = new Padding(6, 4, 0, 0);
            FooterLabel.BackColor = Color.FromArgb(244, 248, 253);
            FooterLabel.Font = new System.Drawing.Font(this.Font, FontStyle.Bold);
            FooterLabel.Text = "Allowed to connect by VPN (Active Directory: Dial-in = Allow access)";
            // In the bottom panel ExtraList is added before FooterLabel. WinForms docks controls
            // in reverse z-order, so the label takes the Top strip first and the Fill list gets
            // the rest.
            ExtraList.Visible = true;

            ContextMenuStrip ctxVpnAllow = new ContextMenuStrip();
            // The Opening and Closed handlers form a Begin/End pair that brackets the whole time
            // this menu is open.
            ctxVpnAllow.Opening += BeginNavMenuSuppression;
            ctxVpnAllow.Closed += EndNavMenuSuppression;
            ctxVpnAllow.Items.Add("Refresh from Active Directory", null, ForceRefresh);
            ExtraList.ContextMenuStrip = ctxVpnAllow;
            ToolTips.SetToolTip(FooterLabel, "Read from Active Directory when the page is opened, every 5 minutes, and on right-click > Refresh.\nA change made on another domain controller appears after AD replication (usually seconds to minutes).\n'Last logon' is the newest of: Active Directory's lastLogonTimestamp (updated by Windows only every 9-14 days), the last VPN logon in the RRAS log, and 'now' for connected users.");
            actions.Split.Panel2.Controls.Add(ExtraList);
            actions.Split.Panel2.Controls.Add(FooterLabel);
            FooterPanel.Controls.Add(actions.Split);
            // OnResizeSplitter is told whenever the VPN page is shown or hidden.
            FooterPanel.VisibleChanged += actions.OnResizeSplitter;

            ContextMenuStrip ctxVpn = new ContextMenuStrip();
            // The same Begin-on-Opening, End-on-Closed pairing is used for most of the menus
            // below; each menu has its own pair.
            ctxVpn.Opening += BeginPopupMenuSuppression;
            ctxVpn.Closed += EndPopupMenuSuppression;
            ctxVpn.Items.Add("Who is (where they connect from)?", null, BanVpnAddress);
            ctxVpn.Items.Add("Filter log for this address (where they connect from)", null, RemoveVpnBan);
            ctxVpn.Items.Add("Filter log to their VPN address", null, ClearVpnEntry);
            ctxVpn.Items.Add(new ToolStripSeparator());
            ctxVpn.Items.Add("Ask AI about this VPN user", null, ExplainVpnConnection);
            ctxVpn.Items.Add("Refresh", null, RefreshVpnList);
            InsightsList.ContextMenuStrip = ctxVpn;
            // Index 6 of CardsList is "Failures", a count.
            CardsList.Columns[6].TextAlign = HorizontalAlignment.Right;

            IncidentsList = CreateListView("web", "Last request", "Source IP", "Owner", "Country", "Server", "Errors", "Request", "Action");
            // Index 5 of IncidentsList is "Errors".
            IncidentsList.Columns[5].TextAlign = HorizontalAlignment.Right;
            IncidentsPanel = new Panel();
            IncidentsPanel.Dock = DockStyle.Fill; IncidentsPanel.Visible = false;
            IncidentsLabel = new System.Windows.Forms.Label();
            IncidentsLabel.Dock = DockStyle.Top; IncidentsLabel.Height = 78;
            IncidentsLabel.Padding = new Padding(6, 4, 6, 0);
            IncidentsLabel.BackColor = Color.FromArgb(244, 248, 253);
            IncidentsList.Visible = true;
            // As on the VPN page, the list is added before the Top-docked label, so the 78-pixel
            // label sits above it and the list fills what is left.
            IncidentsPanel.Controls.Add(IncidentsList); IncidentsPanel.Controls.Add(IncidentsLabel);
            // A WinForms timer ticks on the UI thread every 5000 ms. It is started here, whichever
            // page is showing, so RefreshWebPanel is called even while the Web page is hidden.
            System.Windows.Forms.Timer webTimer = new System.Windows.Forms.Timer();
            webTimer.Interval = 5000;
            webTimer.Tick += RefreshWebPanel;
            webTimer.Start();

            ContextMenuStrip ctxWeb = new ContextMenuStrip();
            ctxWeb.Opening += BeginWebMenuSuppression;
            ctxWeb.Closed += EndWebMenuSuppression;
            ctxWeb.Items.Add("Who is this?", null, BanWebAddress);
            ctxWeb.Items.Add("Ask AI about this address", null, ExplainWebAddress);
            ctxWeb.Items.Add(new ToolStripSeparator());
            ctxWeb.Items.Add("Ban this address", null, ManualBanWebAddress);
            ctxWeb.Items.Add("Whitelist (never ban - e.g. your reverse proxy / CDN / monitoring)", null, WhitelistWebAddress);
            ctxWeb.Items.Add("Filter log for this address", null, UnbanWebAddress);
            ctxWeb.Items.Add(new ToolStripSeparator());
            ctxWeb.Items.Add("Web && flood protection settings...", null, ClearWebEntries);
            ctxWeb.Items.Add("Cloudflare protection...", null, ExportWebEntries);
            IncidentsList.ContextMenuStrip = ctxWeb;

            ContextMenuStrip ctxLogin = new ContextMenuStrip();
            ctxLogin.Opening += BeginWebDetailSuppression;
            ctxLogin.Closed += EndWebDetailSuppression;
            ctxLogin.Items.Add("Who is this?", null, BanFailedLoginAddress);
            ctxLogin.Items.Add("Ask AI about these failed logins", null, ExplainFailedLogin);
            ctxLogin.Items.Add(new ToolStripSeparator());
            ctxLogin.Items.Add("Ban this address", null, ManualBanFailedLogin);
            // OnRemoveIp and OnResetCount read the current selection through this delegate, not
            // from CardsList directly.
            actions.GetSelectedAddresses = GetSelectedFailedLoginAddresses;
            // The returned menu items are kept on actions so OnRemoveMenuOpening can change them
            // each time the menu opens.
            actions.RemoveIpItem = ctxLogin.Items.Add("Remove IP (unban + reset failure count)", null, actions.OnRemoveIp);
            actions.ResetCountItem = ctxLogin.Items.Add("Reset failure count", null, actions.OnResetCount);
            // Opening handlers run in subscription order, so this one runs after
            // BeginWebDetailSuppression.
            ctxLogin.Opening += actions.OnRemoveMenuOpening;
            ctxLogin.Items.Add("Whitelist (never ban)", null, WhitelistFailedLogin);
            ctxLogin.Items.Add("Filter log for this address", null, UnbanFailedLogin);
            ctxLogin.Items.Add(new ToolStripSeparator());
            ctxLogin.Items.Add("Failed-login protection settings...", null, OpenFailedLoginLog);
            CardsList.ContextMenuStrip = ctxLogin;

            ProgramsList.Columns[0].Width = 90; ProgramsList.Columns[1].Width = 130; ProgramsList.Columns[2].Width = 110; ProgramsList.Columns[3].Width = 120;
            ProgramsList.Columns[4].Width = 90; ProgramsList.Columns[5].Width = 190; ProgramsList.Columns[6].Width = 420;

            // FailedLoginsList gets the "ports" tag and the listening-port columns.
            FailedLoginsList = CreateListView("ports", "Protocol", "Port", "Application", "Path", "Listens on");
            FailedLoginsList.Columns[3].Width = 340;
            FailedLoginsList.Columns[4].Width = 170;

            // ScansList gets the "rules" tag. It and LogList share the TreeIcons image list for
            // row icons.
            ScansList = CreateListView("rules", "Action", "Rule #", "Description", "Definition", "Enabled", "Profile", "Program", "For user");
            ScansList.Columns[0].Width = 90; ScansList.Columns[1].Width = 50; ScansList.Columns[2].Width = 220; ScansList.Columns[3].Width = 300; ScansList.Columns[7].Width = 160;
            ScansList.Visible = true; ScansList.ShowItemToolTips = true;
            ScansList.SmallImageList = TreeIcons; LogList.SmallImageList = TreeIcons;

            MainTabs = new System.Windows.Forms.TabControl();
            // Height 24 leaves only the tab headers visible. The tabs act as a protocol filter
            // above the rules list, not as page containers.
            MainTabs.Dock = DockStyle.Top; MainTabs.Height = 24;
            foreach (string tab in new string[] { "ALL", "ANY", "TCP", "UDP", "ICMP", "OTHER", "ARP", "RARP", "MAC Address" }) MainTabs.TabPages.Add(tab);
            // Index 5 is the "OTHER" tab.
            MainTabs.TabPages[5].ToolTipText = "Rules for other IP protocols: GRE, IPsec ESP/AH, L2TP, IPv6 tunnels, ...";
            MainTabs.ShowToolTips = true;
            MainTabs.SelectedIndexChanged += ClearFailedLogins;

            ContentPanel = new Panel();
            ContentPanel.Dock = DockStyle.Fill; ContentPanel.Visible = false;
            // ScansList is added before the Top-docked MainTabs, so the tab strip is docked first
            // and the rules list fills the space beneath it.
            ContentPanel.Controls.Add(ScansList); ContentPanel.Controls.Add(MainTabs);

            // The Config page panel is created empty here.
            HeaderPanel = new Panel();
            HeaderPanel.Dock = DockStyle.Fill; HeaderPanel.Visible = false;
            HeaderPanel.BackColor = SystemColors.Control;

            // These handlers give LogList popup behaviour: a double-click opens event details, and
            // a click outside, Escape or the form losing focus hides it.
            LogList.DoubleClick += ShowFirewallEventDetails;
            LogList.MouseDown += HideListOnOutsideClick;
            LogList.KeyDown += HideListOnEscape;
            Deactivate += HidePopupOnFocusLoss;

            ContextMenuStrip ctxLog = new ContextMenuStrip();
            // These four filter items are built up front and stored on actions, so
            // OnItemMenuOpening can adjust them before they are shown in the menu's lower section.
            actions.FilterProgramItem = new ToolStripMenuItem("Filter log to this program", null, BlockFirewallEventAddress);
            actions.ShowAllProgramsItem = new ToolStripMenuItem("Show all programs", null, PromptBlankBan);
            actions.FilterAddressItem = new ToolStripMenuItem("Filter log to this address", null, ReportBannedAddress);
            actions.ShowAllAddressesItem = new ToolStripMenuItem("Show all addresses", null, ReportEmptyAddress);
            // Unlike the other menus, this one's Opening goes only to actions, while Closed goes
            // to EndBannedMenuHold.
            ctxLog.Opening += actions.OnItemMenuOpening;
            ctxLog.Closed += EndBannedMenuHold;
            ctxLog.Items.Add("Who is this?", null, BanBannedAddress);
            ctxLog.Items.Add("Ask AI about this line", null, ExplainFirewallLogLine);
            ctxLog.Items.Add("Ban this IP address", null, ManualBanBannedAddress);
            ctxLog.Items.Add(new ToolStripSeparator());
            ctxLog.Items.Add("Edit the matching rule...", null, ClearBannedList);
            ctxLog.Items.Add("Make a rule matching this packet...", null, ExportBannedList);
            ctxLog.Items.Add("Block this program (all traffic)...", null, ReloadBannedList);
            ctxLog.Items.Add("Allow this program (all traffic)...", null, ShowProcessFile);
            ctxLog.Items.Add("Process info (publisher, signature)...", null, ShowProcessDetails);
            ctxLog.Items.Add(new ToolStripSeparator());
            ctxLog.Items.Add(actions.FilterAddressItem); ctxLog.Items.Add(actions.ShowAllAddressesItem);
            ctxLog.Items.Add(actions.FilterProgramItem); ctxLog.Items.Add(actions.ShowAllProgramsItem);
            ctxLog.Items.Add(new ToolStripSeparator());
            ctxLog.Items.Add("Copy", null, CopyPopupItems);
            LogList.ContextMenuStrip = ctxLog;

            ContextMenuStrip ctxBan = new ContextMenuStrip();
            ctxBan.Items.Add("Who is this?", null, BanListedAddress);
            ctxBan.Items.Add("Ask AI about this ban", null, ExplainBannedAddress);
            ctxBan.Items.Add(new ToolStripSeparator());
            ctxBan.Items.Add("Filter log for this address", null, UnbanListedAddress);
            ctxBan.Items.Add("Edit...", null, WhitelistListedAddress);
            // The ban menu's handlers on actions take their target addresses from
            // GetSelectedBannedAddresses.
            actions.GetSelectedAddressList = GetSelectedBannedAddresses;
            actions.ResetAttemptsItem = ctxBan.Items.Add("Reset attempts count", null, actions.OnResetAttemptsClick);
            actions.RemoveUnbanItem = ctxBan.Items.Add("Remove (unban)", null, actions.OnUnbanClick);
            actions.WhitelistItem = ctxBan.Items.Add("Whitelist (unban + never ban again)", null, actions.OnWhitelistClick);
            actions.AbuseReportItem = ctxBan.Items.Add("Do not report to AbuseIPDB (delete if reported)", null, actions.OnReportClick);
            // actions.OnReportMenuOpening is subscribed before BeginBannedMenuSuppression, so it
            // runs first when the menu opens.
            ctxBan.Opening += actions.OnReportMenuOpening;
            // The same actions object also handles keys pressed in the ban list, so keyboard
            // actions there go through the same code as the menu items.
            ConnectionsList.KeyDown += actions.OnListKeyDown;
            ctxBan.Opening += BeginBannedMenuSuppression;
            ctxBan.Closed += EndBannedListMenuSuppression;
            ConnectionsList.ContextMenuStrip = ctxBan;
            // A double-click on a ban row calls WhitelistBannedAddress.
            ConnectionsList.DoubleClick += WhitelistBannedAddress;

            ContextMenuStrip ctxConn = new ContextMenuStrip();
            // For this menu, and the scan menu below, the Opening handler saves the current
            // selection.
            ctxConn.Opening += SaveConnectionSelection;
            ctxConn.Closed += EndConnectionMenuSuppression;
            ctxConn.Items.Add("Who is this?", null, BanSelectedAddress);
            ctxConn.Items.Add("Ask AI about this connection", null, ExplainConnection);
            ctxConn.Items.Add("Filter log for this address", null, UnbanSelectedAddress);
            ctxConn.Items.Add("Ban this IP address", null, ManualBanConnection);
            ctxConn.Items.Add("Block this program (all traffic)...", null, ActOnSelectedProgram);
            ctxConn.Items.Add("Allow this program (all traffic)...", null, ShowSelectedProgramFile);
            ctxConn.Items.Add("Process info (publisher, signature)...", null, ShowSelectedProgramDetails);
            ctxConn.Items.Add("Copy", null, CopyConnectionItems);
            BansList.ContextMenuStrip = ctxConn;

            ContextMenuStrip ctxScan = new ContextMenuStrip();
            ctxScan.Opening += SaveScanSelection;
            ctxScan.Closed += EndScanMenuSuppression;
            ctxScan.Items.Add("Who is this?", null, BanSelectedScanAddress);
            ctxScan.Items.Add("Ask AI about this scan", null, ExplainPortScan);
            ctxScan.Items.Add("Filter log for this address", null, UnbanSelectedScanAddress);
            ctxScan.Items.Add("Ban this IP address", null, ManualBanPortScan);
            ctxScan.Items.Add("Whitelist this address (never treat as scanner / never ban)", null, WhitelistPortScanAddress);
            ctxScan.Items.Add(new ToolStripSeparator());
            ctxScan.Items.Add("Detection settings...", null, ReloadPortScans);
            ctxScan.Items.Add("Edit whitelist (never ban)...", null, ClearPortScans);
            ProgramsList.ContextMenuStrip = ctxScan;

            ContextMenuStrip ctxAdd = new ContextMenuStrip();
            ctxAdd.Opening += BeginListenMenuSuppression;
            ctxAdd.Closed += EndListenMenuSuppression;
            ctxAdd.Items.Add("Allow this port...", null, DisableListeningPortsFilter);
            ctxAdd.Items.Add("Block this port...", null, EnableListeningPortsFilter);
            ctxAdd.Items.Add("Block this program (all traffic)...", null, ActOnListeningPort);
            ctxAdd.Items.Add("Allow this program (all traffic)...", null, ShowListeningPortFile);
            ctxAdd.Items.Add("Stop owning process / service...", null, ShowListeningPortDetails);
            ctxAdd.Items.Add("Process info (publisher, signature)...", null, ShowListeningPortProcess);
            ctxAdd.Items.Add("Who is this address?", null, RefreshListeningPort);
            ctxAdd.Items.Add("Ask AI about this port", null, ExplainListeningPort);
            ctxAdd.Items.Add(new ToolStripSeparator());
            ctxAdd.Items.Add("Copy", null, CopyListeningPorts);
            FailedLoginsList.ContextMenuStrip = ctxAdd;
            // A double-click on a listening-port row calls HideListeningPortsFilter.
            FailedLoginsList.DoubleClick += HideListeningPortsFilter;

            ContextMenuStrip rulectx = new ContextMenuStrip();
            rulectx.Items.Add("Edit...", null, ReloadListeningPorts);
            rulectx.Items.Add("Enable", null, EnableAutoScan);
            rulectx.Items.Add("Disable", null, DisableAutoScan);
            rulectx.Items.Add("Ask AI about this rule", null, ShowRuleDetails);
            rulectx.Items.Add(new ToolStripSeparator());
            rulectx.Items.Add("Delete", null, OnRulesChanged);
            ScansList.ContextMenuStrip = rulectx;
            // A double-click on a rule row calls OnReloadClicked.
            ScansList.DoubleClick += OnReloadClicked;

            // Adds the copy-address item to the menu of each of these seven lists, but only when
            // the list exists and already has a context menu. FailedLoginsList, ScansList and
            // ExtraList are not in the array.
            foreach (ListView lv in new ListView[] { LogList, ConnectionsList, BansList, ProgramsList, CardsList, IncidentsList, InsightsList })
                if (lv != null && lv.ContextMenuStrip != null) AddCopyAddressMenu(lv);
            // ScansList handles header clicks with OnColumnClick; the four lists below get the
            // shared column sorting.
            ScansList.ColumnClick += OnColumnClick;
            EnableColumnSorting(BansList);
            EnableColumnSorting(FailedLoginsList);
            EnableColumnSorting(LogList);
            EnableColumnSorting(ScansList);
        }

        /// <summary>
        /// Makes a hidden, Fill-docked, full-row-select details list tagged with name. A column
        /// named Process, Destination, Source, Reason, Remote or Local starts 180 pixels wide and
        /// any other 80, so "Reason" gets 180 and "IP" gets 80 until a caller overrides it. Each
        /// list gets its own ListFocusHandler for mouse enter, leave and down, plus shared key-down
        /// and type-ahead hooks.
        /// </summary>
        ListView CreateListView(string name, params string[] cols) {
            ListFocusHandler handler = new ListFocusHandler();
            handler.Owner = this;
            DoubleBufferedListView lv = new DoubleBufferedListView();
            lv.Dock = DockStyle.Fill; lv.View = View.Details; lv.FullRowSelect = true; lv.GridLines = true; lv.Visible = false; lv.Tag = name;
            handler.List = lv;
            foreach (string c in cols) lv.Columns.Add(c, (c == "Process" || c == "Destination" || c == "Source" || c == "Reason" || c == "Remote" || c == "Local") ? 180 : 80);
            lv.MouseEnter += handler.OnListEnter;
            lv.MouseLeave += handler.OnListLeave;
            lv.MouseDown += handler.OnListMouseDown;
            HookListKeyDown(lv);
            AttachTypeAhead(lv);
            return lv;
        }

        /// <summary>
        /// Each list gets its own TypeAheadHandler, starting with an empty search buffer and
        /// DateTime.MinValue as the last key time, and listening to the list's KeyPress.
        /// </summary>
        internal static void AttachTypeAhead(ListView list) {
            TypeAheadHandler handler = new TypeAheadHandler();
            handler.Grid = list;
            handler.SearchText = "";
            handler.LastKeyTime = DateTime.MinValue;
            handler.Grid.KeyPress += handler.OnKeyPress;
        }

        /// <summary>
        /// An empty list has no TopItem, so 0 is returned.
        /// </summary>
        static int GetTopIndex(ListView list) { return list.TopItem != null ? list.TopItem.Index : 0; }
        /// <summary>
        /// Only an index from 1 to Count-1 is applied, so 0 and out-of-range values leave the
        /// scroll position as it is. Any exception from setting TopItem is ignored.
        /// </summary>
        static void SetTopIndex(ListView list, int index) { try { if (index > 0 && index < list.Items.Count) list.TopItem = list.Items[index]; } catch { } }

        /// <summary>
        /// Each page control's Visible is set from an equality test on tab, so a known tab name
        /// shows just its own control and an unknown name hides them all. Note that "Bans" shows
        /// FilterPanel and "Conns" shows BansList. ListPanel and ScheduleBar are the only controls
        /// checked for null.
        /// </summary>
        void ShowPage2(string tab) {
            LogList.Visible = (tab == "Log");
            FilterPanel.Visible = (tab == "Bans");
            BansList.Visible = (tab == "Conns");
            SummaryPanel.Visible = (tab == "Scans");
            LogPanel.Visible = (tab == "Logins");
            if (ListPanel != null) ListPanel.Visible = (tab == "Incidents");
            if (ScheduleBar != null) ScheduleBar.Visible = (tab == "Reports");
            FooterPanel.Visible = (tab == "Vpn");
            IncidentsPanel.Visible = (tab == "Web");
            if (tab == "Web") { RefreshBlockedList(); RefreshWebProtectionInfo(); }
            // AllowedVpnLoadedUtc is set to DateTime.MinValue before RefreshVpnUsers runs, marking
            // the allowed-user data as never loaded.
            if (tab == "Vpn") { AllowedVpnLoadedUtc = DateTime.MinValue; RefreshVpnUsers(); }
            if (tab == "Logins") AutoSizeColumns(CardsList, false);
            if (tab == "Scans") RefreshScanSummary();
            FailedLoginsList.Visible = (tab == "Ports");
            ContentPanel.Visible = (tab == "Rules");
            HeaderPanel.Visible = (tab == "Config");
            // currentPage must be set before ApplyStatusText, which looks up the help text by
            // currentPage.
            currentPage = tab;
            ApplyStatusText();
            RefreshFilterLabel();
            ShowPage(tab);
        }

        /// <summary>
        /// Stores the help text for any tab, but the label changes only when that tab is showing.
        /// Text for other tabs waits until ShowPage2 switches to them.
        /// </summary>
        void SetStatusText(string tab, string help) {
            TooltipTexts[tab] = help;
            if (tab == currentPage) ApplyStatusText();
        }

        /// <summary>
        /// Returns early when the status label does not exist yet. A tab with no stored text leaves
        /// help null, which clears the label and hides StatusRateLabel.
        /// </summary>
        void ApplyStatusText() {
            if (StatusFeedLabel == null) return;
            string help;
            TooltipTexts.TryGetValue(currentPage, out help);
            StatusFeedLabel.Text = help ?? "";
            StatusRateLabel.Visible = !string.IsNullOrEmpty(help);
        }

        /// <summary>
        /// Builds the options menu. A FilterMenuState keeps the two check items and receives their
        /// CheckedChanged events. With CheckOnClick, each click flips the check and raises that
        /// event.
        /// </summary>
        ContextMenuStrip BuildOptionsMenu() {
            FilterMenuState state = new FilterMenuState();
            state.Owner = this;
            ContextMenuStrip cm = new ContextMenuStrip();
            ToolStripMenuItem loopback = new ToolStripMenuItem("Hide loopback (127.0.0.1 / ::1)");
            // The initial checks come from IsProtectionRunning and IsReportingEnabled when the
            // menu is built.
            loopback.Checked = IsProtectionRunning; loopback.CheckOnClick = true;
            state.FirstOptionItem = loopback;
            state.FirstOptionItem.CheckedChanged += state.OnFirstOptionChanged;
            ToolStripMenuItem lanOnly = new ToolStripMenuItem("Hide LAN-to-LAN traffic");
            lanOnly.Checked = IsReportingEnabled; lanOnly.CheckOnClick = true;
            state.SecondOptionItem = lanOnly;
            state.SecondOptionItem.CheckedChanged += state.OnSecondOptionChanged;
            cm.Items.Add(state.FirstOptionItem); cm.Items.Add(state.SecondOptionItem);
            ToolStripMenuItem duration = new ToolStripMenuItem("Default ban duration");
            // Each duration choice stores its code's first character in its own handler. An item
            // is checked when SeparatorChar equals that character, so with SeparatorChar 'w' only
            // "One Week" starts checked.
            foreach (string[] choice in new string[][] { new string[] { "One Day", "d" }, new string[] { "One Week", "w" }, new string[] { "Never", "n" } }) {
                CharOptionHandler handler = new CharOptionHandler();
                handler.Handler = state;
                handler.Character = choice[1][0];
                ToolStripMenuItem item = new ToolStripMenuItem(choice[0]); item.Checked = (SeparatorChar == handler.Character);
                item.Click += handler.OnCharSelected;
                duration.DropDownItems.Add(item);
            }
            cm.Items.Add(duration);
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("Clear log", null, OnClearEventsClick);
            // The pause/resume text is chosen from IsShowBlocked only when the menu is built, so
            // it does not change while this menu instance is reused.
            cm.Items.Add(IsShowBlocked ? "Resume log view (back to live)" : "Pause log view", null, OnInspectClick);
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("Export rules...", null, OnRefreshAuditClick);
            cm.Items.Add("Import rules...", null, OnRefreshLogClick);
            cm.Items.Add("Add Remote System...", null, OnRemoteAdminClick);
            return cm;
        }
    }
}
