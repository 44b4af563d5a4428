/*
 * Builds the main window, then persists and restores its layout. The constructor seeds all state,
 * wires filters, timers and event handlers, builds the bars and nav tree, and stacks one panel per
 * page in the right pane of a split container. A helper object keeps the debounce timers and
 * message filters and gets the form's events. Column widths, sort choices, the tab, window bounds
 * and splitter position live in registry values read here and written by SaveColumnLayouts and
 * other code. SetVisibleCore keeps the form hidden while a tray icon exists and IsWindowShown is
 * set, until RevealWindow clears that flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        public MainForm()
        {
            // State is seeded first, before ConnectEngine, the builders or any event hook runs, so
            // nothing later in the constructor meets these fields unset.
            serviceButtons = new global::App.Controls.PillButton[0];
            LastRefresh = DateTime.MinValue;
            // Ordinal comparer: keys here are case-sensitive, unlike SeenEvents and
            // LastSeenByAddress below.
            ProgramPolicies = new Dictionary<string, ColumnState>(StringComparer.Ordinal);
            firewallLog = new FirewallLog();
            RuleMap = new RuleMap();
            banStore = new BanStore(!IsDesignMode);
            pendingActions = new List<Action>();
            outboundGuard = new OutboundGuard();
            EventQueue = new Queue<FwEvent>();
            SeenEvents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            RulesCache = new List<FwRule>();
            _allRules = new List<FwRule>();
            // These are only defaults; LoadSortSettings passes them as fallbacks and replaces them
            // when the registry holds a value.
            sortColumn = 2;
            sortAscending = true;
            LogEvents = new List<FwEvent>();
            HiddenAddresses = new HashSet<string>();
            _recentLog = new List<string>();
            PendingLines = new List<string>();
            _recentLock = new object();
            showAllowed = true;
            showBlocked = true;
            showDropped = false;
            IsProtectionRunning = true;
            IsReportingEnabled = false;
            SeparatorChar = 'w';
            _localIps = new HashSet<string>();
            WhitelistedAddresses = new HashSet<string>();
            BanEvents = new List<FwEvent>();
            LastFeedEvent = DateTime.MinValue;
            currentPage = "Log";
            TooltipTexts = new Dictionary<string, string>();
            // Must be set before LoadSortSettings at the call below, which reads it to decide
            // whether to seed protection settings.
            isAdministrator = IsAdministrator();
            // SetVisibleCore reads this flag; while it is true and a tray icon exists, showing the
            // form is suppressed.
            IsWindowShown = ShowBalloonTips;
            KnownIncidentIds = new HashSet<string>();
            DeviceStore = new global::App.SummaryGate();
            DeviceToken = "always";
            LastScanTime = DateTime.MinValue;
            LastSeenByAddress = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            loginFailures = new List<LoginFailure>();
            FailureRows = new Dictionary<string, ListViewItem>();
            OpenMenus = new HashSet<ContextMenuStrip>();
            ItemsByKey = new Dictionary<string, ListViewItem>();
            startedAt = DateTime.UtcNow;
            PendingRows = new List<ListViewItem>();
            firewallChanges = new List<FirewallChange>();
            ChangesLock = new object();
            ScheduledRules = new List<ListItemEntry>();
            _fixErrors = new List<string>();
            LastRepaint = DateTime.UtcNow;
            LastRefreshStamp = DateTime.MinValue;
            ExpandedNodes = new HashSet<string>();
            DetailsTime = DateTime.MinValue;
            SourceRows = new global::App.Controls.JobRunner<List<Finding>>();
            ButtonGroup = new global::App.Controls.PillButton[0];
            LastCommand = "all";
            ActionButtons = new global::App.Controls.PillButton[0];
            SelectedIndex = 1;
            LastSelectionTime = DateTime.MinValue;
            LastSortTime = DateTime.MinValue;
            ActionRows = new List<FirewallChange2>();
            recentScans = new List<ScanInfo>();
            LastContextTime = DateTime.MinValue;
            PendingDetails = new List<ProgramEntry>();
            ColumnTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ToolTipText = "";
            AlertTime = DateTime.MinValue;
            SnoozeUntil = DateTime.MinValue;
            BannerText = "";
            DeferredActions = new List<Action>();
            IconIndex = -1;
            IconKey = "";

            // This object holds the timers and message filters that the form's event handlers need
            // later, with a back-reference to the form.
            FormEventHandlers handlers = new FormEventHandlers();
            handlers.Form = this;
            ConnectEngine();
            // The title calls IsAdministrator again rather than reading the cached isAdministrator
            // field.
            this.Text = "Quametix AI Security   [ " + (IsAdministrator() ? "Administrator" : "Viewer - read only") + " ]";
            // If no icon can be taken from the executable, the form keeps its default icon.
            try { this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }
            this.Width = 1100;
            this.Height = 680;
            this.StartPosition = FormStartPosition.CenterScreen;
            LoadSortSettings();
            handlers.MessageFilter = new GlobalMessageFilter(this);
            // Application filters see messages for every window in this process, not only this
            // form.
            Application.AddMessageFilter(handlers.MessageFilter);
            this.FormClosed += handlers.OnFormClosedReleaseServices;
            this.KeyPreview = true;
            // The F1 filter gets delegates, not results: ViewTag and ShowQuickReference run when
            // it calls them, so it picks up whatever view is current at that moment.
            handlers.ActivityMessageFilter = new global::Firewall.HelpNavigator.F1HelpMessageFilter(this, new Func<string>(ViewTag), new Action(ShowQuickReference));
            Application.AddMessageFilter(handlers.ActivityMessageFilter);
            this.FormClosed += handlers.OnFormClosedRemoveFilter;
            // The image list is created before the nav tree that uses it.
            TreeIcons = CreateStatusImageList();
            BuildMenuBar();
            BuildToolBar();
            BuildStatusBar();
            BuildNavTree();
            BuildLayout();

            mainSplit = new SplitContainer();
            mainSplit.Dock = DockStyle.Fill;
            // With Panel1 fixed, resizing the form changes only the right pane; the tree pane
            // keeps its width.
            mainSplit.FixedPanel = FixedPanel.Panel1;
            mainSplit.Panel1MinSize = 160;
            handlers.splitterMoved = false;
            mainSplit.SplitterMoving += handlers.OnSplitterMoving;
            mainSplit.SplitterMoved += handlers.OnSplitterMoved;
            // Settings that saved a splitter width but no SplitterUser flag are treated as
            // user-sized. For example, Splitter=300 with no SplitterUser writes SplitterUser=1, so
            // FitSplitterToTree returns early and keeps 300.
            if (ReadRegistryInt("SplitterUser", -1) == -1 && ReadRegistryInt("Splitter", -1) != -1) WriteRegistryInt("SplitterUser", 1);
            mainSplit.SizeChanged += OnResizeSplitter;
            Label controlsHeader = new Label();
            controlsHeader.Text = "Controls";
            controlsHeader.Dock = DockStyle.Top;
            controlsHeader.Height = 20;
            controlsHeader.BackColor = SystemColors.ControlDark;
            controlsHeader.ForeColor = Color.White;
            controlsHeader.TextAlign = ContentAlignment.MiddleLeft;
            mainSplit.Panel1.Controls.Add(navTree);
            // Added after the tree, the header is laid out first and takes the top 20 pixels.
            mainSplit.Panel1.Controls.Add(controlsHeader);

            SummaryPanel = new Panel();
            SummaryPanel.Dock = DockStyle.Fill;
            SummaryPanel.Visible = false;
            SummaryLabel = new Label();
            SummaryLabel.Dock = DockStyle.Top;
            SummaryLabel.Height = 74;
            SummaryLabel.Padding = new Padding(10, 8, 10, 6);
            SummaryLabel.BackColor = Color.FromArgb(244, 248, 253);
            SummaryLabel.Font = new Font("Segoe UI", 9f);
            // The label starts hidden, so this text shows only once other code makes it visible.
            SummaryLabel.Text = "No blocked attempts from the internet recorded yet.";
            ProgramsList.Visible = true;
            SummaryPanel.Controls.Add(ProgramsList);
            SummaryLabel.Visible = false;
            SummaryPanel.Controls.Add(SummaryLabel);

            Panel summaryBar = new Panel();
            summaryBar.Dock = DockStyle.Top;
            summaryBar.Height = 30;
            summaryBar.BackColor = Color.FromArgb(244, 248, 253);
            DescriptionBox = new TextBox();
            DescriptionBox.Left = 54;
            DescriptionBox.Top = 4;
            DescriptionBox.Width = 260;
            DescriptionLabel = new Label();
            DescriptionLabel.Left = 324;
            DescriptionLabel.Top = 7;
            DescriptionLabel.AutoSize = true;
            DescriptionLabel.ForeColor = Color.DimGray;
            summaryBar.Controls.Add(new Label { Left = 8, Top = 7, AutoSize = true, Text = "Filter:" });
            summaryBar.Controls.Add(DescriptionBox);
            summaryBar.Controls.Add(DescriptionLabel);
            // Each filter box has its own 300 ms timer; the TextChanged and Tick handlers share it
            // through the handlers object.
            handlers.autoRefreshTimer = new System.Windows.Forms.Timer();
            handlers.autoRefreshTimer.Interval = 300;
            handlers.autoRefreshTimer.Tick += handlers.OnAutoRefreshTick;
            DescriptionBox.TextChanged += handlers.RestartAutoRefresh;
            // Added last, the filter bar is laid out first, so it sits above SummaryLabel, which
            // is also docked to the top.
            SummaryPanel.Controls.Add(summaryBar);

            // Only a local refers to this timer, yet it keeps ticking every 10 seconds: an enabled
            // WinForms timer stays alive until stopped.
            System.Windows.Forms.Timer panelTimer = new System.Windows.Forms.Timer();
            panelTimer.Interval = 10000;
            panelTimer.Tick += RefreshVisiblePanels;
            panelTimer.Start();

            FilterPanel = new Panel();
            FilterPanel.Dock = DockStyle.Fill;
            FilterPanel.Visible = false;
            Panel filterBar = new Panel();
            filterBar.Dock = DockStyle.Top;
            filterBar.Height = 30;
            filterBar.BackColor = Color.FromArgb(244, 248, 253);
            FilterBox = new TextBox();
            FilterBox.Left = 54;
            FilterBox.Top = 4;
            FilterBox.Width = 260;
            filterBar.Controls.Add(new Label { Left = 8, Top = 7, AutoSize = true, Text = "Filter:" });
            filterBar.Controls.Add(FilterBox);
            handlers.autoScanTimer = new System.Windows.Forms.Timer();
            handlers.autoScanTimer.Interval = 300;
            handlers.autoScanTimer.Tick += handlers.OnAutoScanTick;
            FilterBox.TextChanged += handlers.RestartAutoScan;
            ConnectionsList.Dock = DockStyle.Fill;
            ConnectionsList.Visible = true;
            FilterPanel.Controls.Add(ConnectionsList);
            // Same stacking as the summary page: the bar docks top first and the list fills the
            // rest.
            FilterPanel.Controls.Add(filterBar);

            LogPanel = new Panel();
            LogPanel.Dock = DockStyle.Fill;
            LogPanel.Visible = false;
            Panel logBar = new Panel();
            logBar.Dock = DockStyle.Top;
            logBar.Height = 30;
            logBar.BackColor = Color.FromArgb(244, 248, 253);
            FilterBox2 = new TextBox();
            FilterBox2.Left = 54;
            FilterBox2.Top = 4;
            FilterBox2.Width = 260;
            logBar.Controls.Add(new Label { Left = 8, Top = 7, AutoSize = true, Text = "Filter:" });
            logBar.Controls.Add(FilterBox2);
            FtpHintLabel = new Label();
            FtpHintLabel.Dock = DockStyle.Top;
            FtpHintLabel.Height = 26;
            FtpHintLabel.Padding = new Padding(6, 4, 6, 0);
            FtpHintLabel.BackColor = Color.FromArgb(244, 248, 253);
            FtpHintLabel.Visible = false;
            // With mnemonics off, an '&' in the hint text shows as itself and is not taken as an
            // access-key marker.
            FtpHintLabel.UseMnemonic = false;
            handlers.attackCheckTimer = new System.Windows.Forms.Timer();
            handlers.attackCheckTimer.Interval = 300;
            handlers.attackCheckTimer.Tick += handlers.OnAttackCheckTick;
            FilterBox2.TextChanged += handlers.RestartAttackCheck;
            CardsList.Dock = DockStyle.Fill;
            CardsList.Visible = true;
            LogPanel.Controls.Add(CardsList);
            // The hint is added after the list and before the bar, so it docks just below the
            // filter bar.
            LogPanel.Controls.Add(FtpHintLabel);
            LogPanel.Controls.Add(logBar);

            // Two more untracked timers: details every 5 seconds and the window watchdog every 2
            // seconds.
            System.Windows.Forms.Timer detailsTimer = new System.Windows.Forms.Timer();
            detailsTimer.Interval = 5000;
            detailsTimer.Tick += OnDetailsVisibilityChanged;
            detailsTimer.Start();
            System.Windows.Forms.Timer watchdogTimer = new System.Windows.Forms.Timer();
            watchdogTimer.Interval = 2000;
            watchdogTimer.Tick += OnEnableWindowWatchdog;
            watchdogTimer.Start();

            InitializeIncidentsTab();
            InitializeReportTab();
            // Every page is a child of the right pane at once; which one shows depends only on
            // each panel's Visible state.
            foreach (Control pagePanel in new Control[] { LogList, FilterPanel, BansList, SummaryPanel, LogPanel, ListPanel, ScheduleBar, IncidentsPanel, FooterPanel, FailedLoginsList, ContentPanel, HeaderPanel })
                mainSplit.Panel2.Controls.Add(pagePanel);
            this.Controls.Add(mainSplit);
            // Index 0 puts the split container at the front of the z-order, so it docks last and
            // fills whatever the docked bars already on the form leave.
            this.Controls.SetChildIndex(mainSplit, 0);
            InitializeSidebar();

            RuleMap.OnError += ReservedHook;
            banStore.OnError += ShowOnUiThread;
            banStore.Changed += RefreshOnUiThread;
            firewallLog.OnError += PostToUiThread;
            firewallLog.OnEvent += OnFirewallEvent;
            global::App.DnsPhishMonitor.Line += OnFirewallEvent2;
            firewallLog.UseService = IsDesignMode;
            // Widths are restored before WireColumnTracking attaches the ColumnWidthChanged
            // handlers, so the restore does not trigger them.
            RestoreColumnWidths();
            WireColumnTracking();

            try
            {
                // A saved tab title wins. Without one, the older numeric Tab value maps through
                // this table: Tab=2 gives "TCP". If no page has that text, the selection stays as
                // is, and any error is ignored.
                if (MainTabs != null)
                {
                    string name = ReadRegistryString("TabName", "");
                    if (name.Length == 0)
                    {
                        string[] legacyTabs = new string[] { "ALL", "ANY", "TCP", "UDP", "ICMP", "ARP", "RARP", "MAC Address" };
                        int idx = ReadRegistryInt("Tab", 0);
                        if (idx >= 0 && idx < legacyTabs.Length) name = legacyTabs[idx];
                    }
                    foreach (TabPage page in MainTabs.TabPages)
                    {
                        if (page.Text == name) { MainTabs.SelectedTab = page; break; }
                    }
                }
            }
            catch { }

            // Handlers on one event run in the order added: Load runs OnResumeRequested, then
            // OnFirstShow; Shown runs OnShownAsync, then OnFormShown.
            this.Load += OnResumeRequested;
            this.Shown += OnShownAsync;
            this.Shown += OnFormShown;
            this.FormClosing += OnFormClosing;
            // Whether this leaves trayIcon set decides if SetVisibleCore can hide the form at
            // startup.
            CreateTrayIcon();
            // The first page is chosen here, before Load, matching the "Log" default in
            // currentPage.
            ShowPage2("Log");
            this.Load += OnFirstShow;
        }

        /// <summary>
        /// Saving, restoring and wiring column widths all take their lists from here, so a list
        /// added to this array joins all three.
        /// </summary>
        private ListView[] GetListViews()
        {
            return new ListView[] { LogList, ConnectionsList, BansList, ProgramsList, FailedLoginsList, ScansList, CardsList, InsightsList, ExtraList };
        }

        /// <summary>
        /// Writes one line per list, "tag=column|column|...". RestoreColumnWidths splits each entry
        /// at its last ':' and reads a width after it, so FormatColumnHeader's output has to end
        /// that way for a width to come back. Any error drops the save with no message.
        /// </summary>
        private void SaveColumnLayouts()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (ListView lv in GetListViews())
                    sb.AppendLine((lv.Tag ?? "") + "=" + string.Join("|", lv.Columns.Cast<ColumnHeader>().Select(c => FormatColumnHeader(c)).ToArray()));
                WriteRegistryString("ColumnsByName", sb.ToString());
                // Saved as lines joined by '\n'; RestoreColumnWidths splits on CR and LF and drops
                // blanks, so either line ending reads back.
                WriteRegistryString("ColumnsUser", string.Join("\n", HiddenAddresses.ToArray()));
            }
            catch { }
        }

        /// <summary>
        /// LiveTimer is created and given its 700 ms handler, but nothing here starts it. Each list
        /// gets its own handler object that holds that list, so a width change names the list it
        /// came from.
        /// </summary>
        private void WireColumnTracking()
        {
            LiveTimer = new System.Windows.Forms.Timer();
            LiveTimer.Interval = 700;
            LiveTimer.Tick += OnResizeTimerTick;
            foreach (ListView lv in GetListViews())
            {
                ColumnResizeHandler handler = new ColumnResizeHandler();
                handler.Form = this;
                handler.listView = lv;
                handler.listView.ColumnWidthChanged += handler.OnColumnWidthChanged;
            }
            ConnectionsList.Resize += OnColumnResize;
        }

        // Apply per-list column widths: by column title, or by position as the older fallback.
        private void RestoreColumnWidths()
        {
            try
            {
                // LogPaused stays true for the whole restore, and the finally clears it even when
                // parsing throws.
                LogPaused = true;
                Dictionary<string, string> byName = ParseSettings(ReadRegistryString("ColumnsByName", ""));
                Dictionary<string, string> byIndex = ParseSettings(ReadRegistryString("Columns", ""));
                String[] userKeys = ReadRegistryString("ColumnsUser", "").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (String key in userKeys) HiddenAddresses.Add(key);

                foreach (ListView lv in GetListViews())
                {
                    String tag = (String)lv.Tag ?? "";
                    String val;
                    int w;
                    // Lists with a by-title entry ignore the by-position one completely; the older
                    // format is used only when no by-title entry exists for the tag.
                    if (byName.TryGetValue(tag, out val))
                    {
                        foreach (String part in val.Split(new char[] { '|' }))
                        {
                            ColumnSetting setting = new ColumnSetting();
                            setting.Text = part;
                            ColumnWidthParser parser = new ColumnWidthParser();
                            parser.holder = setting;
                            // A part like "Time:120" gives prefixLength 4 and width 120. "Time:15"
                            // is skipped because the width is below 20, ":120" because the colon
                            // is at 0, and "Time" because it has no colon. Because the last colon
                            // is used, titles that contain ':' still parse.
                            parser.prefixLength = setting.Text.LastIndexOf(':');
                            if (parser.prefixLength <= 0 || !Int32.TryParse(setting.Text.Substring(parser.prefixLength + 1), out w) || w < 20) continue;
                            // A part that matches no column is dropped without error; when several
                            // match, only the first gets the width.
                            ColumnHeader col = lv.Columns.Cast<ColumnHeader>().FirstOrDefault(c => parser.MatchesPrefix(c));
                            if (col != null) col.Width = w;
                        }
                    }
                    else if (byIndex.TryGetValue(tag, out val))
                    {
                        String[] parts = val.Split(new char[] { ',' });
                        // Widths by position apply only when the entry count equals the column
                        // count. For three columns, "100,80,200" works, but "100,80" skips the
                        // list entirely.
                        if (parts.Length != lv.Columns.Count) continue;
                        for (int i = 0; i < lv.Columns.Count; i++)
                        {
                            if (Int32.TryParse(parts[i], out w) && w >= 20) lv.Columns[i].Width = w;
                        }
                    }
                }
            }
            catch { }
            finally { LogPaused = false; }
        }

        /// <summary>
        /// Each current value is passed as its own fallback, so a missing key leaves the
        /// constructor default in place. Only a stored 0 makes sorting descending.
        /// </summary>
        private void LoadSortSettings()
        {
            sortColumn = ReadRegistryInt("SortCol", sortColumn);
            sortAscending = !(ReadRegistryInt("SortAsc", 1) == 0);
            SortColumn = ReadRegistryInt("RuleFilter", SortColumn);
            IsProtectionRunning = !(ReadRegistryInt("HideLoopback", IsProtectionRunning ? 1 : 0) == 0);
            // Runs only for administrators and only when no protection settings exist yet. It
            // seeds them from the registry or the Default constants and always turns on
            // AutoBanScans.
            if (!global::Firewall.ProtectionSettings.Exists && isAdministrator)
            {
                global::Firewall.ProtectionSettings.ScanPorts = ReadRegistryInt("ScanPorts", DefaultScanPorts);
                global::Firewall.ProtectionSettings.ScanGapSec = ReadRegistryInt("ScanGapSec", DefaultScanGapSec);
                global::Firewall.ProtectionSettings.AutoBanScans = true;
            }
        }

        private void RestoreWindowBounds()
        {
            try
            {
                int w = ReadRegistryInt("WinW", 0), ht = ReadRegistryInt("WinH", 0);
                int x = ReadRegistryInt("WinX", Int32.MinValue), y = ReadRegistryInt("WinY", Int32.MinValue);
                // Saved bounds below 640 by 400, or never saved, leave the constructor's 1100 by
                // 680 centred window.
                if (w >= 640 && ht >= 400)
                {
                    // The restored spot wins unless it is off every screen (a disconnected monitor); then the window centres like a fresh launch.
                    this.StartPosition = FormStartPosition.Manual;
                    // A missing coordinate is measured as 0, so the screen holding the origin
                    // gives the working area used for centring.
                    Rectangle wa = Screen.FromPoint(new Point(x == Int32.MinValue ? 0 : x, y == Int32.MinValue ? 0 : y)).WorkingArea;
                    if (x == Int32.MinValue || y == Int32.MinValue || !IsRectVisibleOnAnyScreen(x, y, w, ht))
                    {
                        // Example: working area 0,0 1920x1040 with a 1100x680 window gives x = 410
                        // and y = 180.
                        x = wa.X + (wa.Width - w) / 2;
                        y = wa.Y + (wa.Height - ht) / 2;
                    }
                    this.Bounds = new Rectangle(x, y, w, ht);
                }
                // Maximising after setting Bounds makes those bounds the size the window goes back
                // to when restored.
                if (ReadRegistryInt("WinMax", 0) != 0) this.WindowState = FormWindowState.Maximized;
                int sp = ReadRegistryInt("Splitter", 230);
                // Widths below Panel1MinSize (160), or within 26 pixels of the larger of the
                // client and screen widths, fall back to 230. With a 1920-wide screen, anything
                // from 1894 up is rejected.
                if (sp < mainSplit.Panel1MinSize || sp >= Math.Max(ClientSize.Width, Screen.FromControl(this).WorkingArea.Width) - 26) sp = 230;
                PendingRequests = sp;
                // The checked width is always kept in PendingRequests, but it is applied now only
                // if the split container is already wider than it by more than 26 pixels.
                if (mainSplit.Width > sp + 26) mainSplit.SplitterDistance = sp;
            }
            catch { try { mainSplit.SplitterDistance = 230; } catch { } }
        }

        // The pane hugs the widest tree node so long titles are not clipped, unless the user sized it.
        private void FitSplitterToTree()
        {
            // Once the splitter counts as user-sized, auto-fitting never moves it.
            if (ReadRegistryInt("SplitterUser", 0) != 0) return;
            try
            {
                SplitterFitter fitter = new SplitterFitter();
                fitter.maxRight = 0;
                fitter.expandedNodeVisitor = new Action<TreeNodeCollection>(fitter.MeasureNodes);
                fitter.expandedNodeVisitor(navTree.Nodes);
                // maxRight stays 0 when the visitor records nothing, as with an empty tree, and
                // the width is left alone.
                if (fitter.maxRight == 0) return;
                // Example: maxRight 200 plus a 17-pixel scrollbar plus 8 gives 225. With a
                // 1100-pixel client the cap is 440, so 225 stands; the result is never below 160.
                int want = fitter.maxRight + SystemInformation.VerticalScrollBarWidth + 8;
                want = Math.Max(mainSplit.Panel1MinSize, Math.Min(want, Math.Max(mainSplit.Panel1MinSize, ClientSize.Width * 2 / 5)));
                // A difference of 2 pixels or less is ignored, so tiny measuring drift does not
                // move the splitter again.
                if (Math.Abs(mainSplit.SplitterDistance - want) > 2) mainSplit.SplitterDistance = want;
            }
            catch { }
        }

        /// <summary>
        /// Builds the tray icon and its menu: open, four section shortcuts, the under-attack item,
        /// a status line and exit. Any failure sets trayIcon to null, which makes SetVisibleCore
        /// show the window normally, and StartPollTimer is then never reached.
        /// </summary>
        private void CreateTrayIcon()
        {
            try
            {
                ServiceStatusMenu menu = new ServiceStatusMenu();
                menu.Form = this;
                NotifyIcon icon = new NotifyIcon();
                icon.Icon = global::Firewall.IconHelper.GetProgramIcon(this.Icon);
                icon.Text = "Quametix AI Security";
                icon.Visible = true;
                trayIcon = icon;
                menu.contextMenu = new ContextMenuStrip();
                Action<String, String> add = new Action<String, String>(menu.AddMenuAction);
                ToolStripMenuItem openItem = (ToolStripMenuItem)menu.contextMenu.Items.Add("Open Quametix", null, OnFilterReset);
                openItem.Font = new Font(openItem.Font, FontStyle.Bold);
                add("View Log", "log");
                add("Ban List", "bans");
                add("Port Scans", "scans");
                add("Failed Logins", "logins");
                menu.contextMenu.Items.Add(new ToolStripSeparator());
                ToolStripMenuItem attackItem = (ToolStripMenuItem)menu.contextMenu.Items.Add("Under Attack mode...", null, OnRefreshAll2);
                attackItem.ForeColor = Color.FromArgb(180, 0, 0);
                menu.contextMenu.Items.Add(new ToolStripSeparator());
                // The status line is disabled and starts empty; UpdateServiceStatusText sets its
                // text each time the menu opens.
                menu.statusMenuItem = new ToolStripMenuItem("");
                menu.statusMenuItem.Enabled = false;
                menu.contextMenu.Items.Add(menu.statusMenuItem);
                menu.contextMenu.Items.Add(new ToolStripSeparator());
                menu.contextMenu.Items.Add("Exit Quametix", null, OnRefreshList);
                menu.contextMenu.Opening += menu.UpdateServiceStatusText;
                trayIcon.ContextMenuStrip = menu.contextMenu;
                trayIcon.DoubleClick += OnRunCheck2;
                trayIcon.MouseClick += OnLeftClickRun;
                StartPollTimer();
            }
            catch
            {
                trayIcon = null;
            }
        }

        protected override void SetVisibleCore(bool value)
        {
            // The first show request while the flag is set creates the handle anyway, because
            // BeginInvoke needs one, and queues Initialize. Every such request is turned into a
            // hide until RevealWindow clears the flag.
            if (value && IsWindowShown && trayIcon != null)
            {
                if (!this.IsHandleCreated)
                {
                    this.CreateHandle();
                    this.BeginInvoke(new Action(Initialize));
                }
                value = false;
            }
            base.SetVisibleCore(value);
        }

        // Shows the window from the notification area and optionally opens a section.
        internal void RevealWindow(String section)
        {
            // The flag is cleared before base.Show so SetVisibleCore lets this show through.
            // wasHidden is true only on the first reveal of a window started hidden.
            bool wasHidden = IsWindowShown;
            IsWindowShown = false;
            base.Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            if (wasHidden && IsQuietHours2)
            {
                IsQuietHours2 = false;
                this.BeginInvoke(new Action(StartScanTimer));
            }
            if (wasHidden)
            {
                // Reloading runs on a background thread, so it does not block the window just
                // revealed and does not keep the process alive at exit.
                System.Threading.Thread loader = new System.Threading.Thread(new System.Threading.ThreadStart(ReloadAll));
                loader.IsBackground = true;
                loader.Start();
            }
            Activate();
            this.BringToFront();
            IsApprovalPending = true;
            // With a null section, the current page stays as it is.
            if (section != null) SelectTreeNode(section);
        }

        private void ConfirmAndClose()
        {
            bool exit = true;
            // It asks only outside design mode and only when GetServiceStatus returns no value;
            // any answer but Yes cancels the exit.
            if (!IsDesignMode && !global::Firewall.PipeClient.GetServiceStatus().HasValue)
                exit = global::Firewall.MessageDialogs.ShowWithDetails(this, "The Quametix Protection service is not installed, so closing Quametix stops port-scan detection, failed-login protection and the expiry of bans until it is started again.\n\nExit anyway?", "Exit Quametix", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, "Exit") == DialogResult.Yes;
            if (!exit) return;
            // Raised before Close, so the flag is already set when the FormClosing and FormClosed
            // handlers run.
            isExiting = true;
            Close();
        }

        internal void ExitApplication()
        {
            isExiting = true;
            try { Close(); }
            catch { }
            // The tray icon is hidden and disposed by hand because Environment.Exit below ends the
            // process without normal form teardown.
            try
            {
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                    trayIcon = null;
                }
            }
            catch { }
            ExitHelper.StopTracking("exit for update");
            // Ends the process with code 0 whatever happened in Close, including background
            // threads and any other open windows.
            Environment.Exit(0);
        }

        private ToolStripMenuItem CreateStartupMenuItem()
        {
            // The toggle object keeps the form and its own menu item for the click handler to use.
            StartWithWindowsToggle toggle = new StartWithWindowsToggle();
            toggle.Form = this;
            toggle.menuItem = new ToolStripMenuItem("Start with Windows (in the tray)");
            toggle.menuItem.Click += toggle.OnStartWithWindowsClick;
            return toggle.menuItem;
        }

        private void UpdateStartupMenuItem(ToolStripMenuItem item)
        {
            string exePath = global::WebFilter.StartupTaskManager.FindInstalledExe();
            // Checked only when an installed executable is found and the startup task points to
            // it; enabled only for administrators when one is found.
            item.Checked = exePath != null && global::WebFilter.StartupTaskManager.IsTaskPointingTo(exePath);
            item.Enabled = isAdministrator && exePath != null;
            // At most one note is added, and the not-installed note takes precedence over the
            // viewer-mode note.
            item.ToolTipText = "At logon Quametix starts hidden in the notification area: the tray icon, notifications and AI access run, no window opens.\nAdministrators get it without a Windows prompt; standard users get the read-only view (on a Server: administrators only)."
                + (exePath == null ? "\nAvailable once Quametix is installed with QuametixSetup.exe." : !isAdministrator ? "\nViewer mode: needs administrator rights." : "");
        }

        /// <summary>
        /// True if the rectangle overlaps any screen's working area by even one pixel, so a window
        /// mostly off-screen still counts as visible; the taskbar is outside the working area.
        /// </summary>
        private static bool IsRectVisibleOnAnyScreen(int x, int y, int width, int height)
        {
            Rectangle rect = new Rectangle(x, y, width, height);
            foreach (Screen screen in Screen.AllScreens)
            {
                if (screen.WorkingArea.IntersectsWith(rect)) return true;
            }
            return false;
        }
    }
}
