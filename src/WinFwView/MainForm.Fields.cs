using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using App.Controls;
using Firewall;

namespace WinFwView
{
    /// <summary>
    /// The fields of the main window. Several names do not say what they hold (the list views in
    /// particular); the comments give what each one is used for.
    /// </summary>
    public partial class MainForm : Form
    {
        // ---- Values that stand for plain numbers ----
        // Used wherever the code needs 10 or 60: port counts, layout offsets, widths, colours.
        private const int DefaultScanPorts = 10;
        private const int DefaultScanGapSec = 60;

        // ---- Set once by the static constructor ----
        /// <summary>True when the protection service was running when the type loaded.</summary>
        internal static bool IsDesignMode;
        /// <summary>True when Routing and Remote Access (the VPN server) is running.</summary>
        internal static bool IsElevated;
        /// <summary>Started with --tray: the window starts hidden in the notification area.</summary>
        internal static bool ShowBalloonTips;
        internal static bool IsDarkMode;
        internal static ToolTip ToolTips;
        static string[] DayRangeLabels;
        static string[] ShowModes;
        static string[] CategoryNames;
        /// <summary>Script hosts and download tools (powershell.exe, certutil.exe, ...).</summary>
        static HashSet<string> KnownPorts;
        static string[] ComboValues;
        static string[] ClosedPortNames;
        static string[] ChangeKinds;
        static Regex ParsePattern;
        static Dictionary<int, string> PortNames;
        static string[] SeverityLabels;
        static Color[] SeverityColors;
        static string[] NotifyKeys;
        static int[] DefaultPortSet;
        static string[] CommonPortNames;
        static string[] FilterKeys;
        static string[] FilterLabels;
        internal static string[] SectionUrlKeys;
        internal static string[] SectionIds;
        internal static Dictionary<string, string> AdviceByCode;
        internal static Dictionary<string, string> ColorNames;
        internal static Dictionary<string, string> AlertTargetSections;
        static Regex HostPattern;
        static Color AccentBlue;
        static Color WarnColor;
        /// <summary>The Windows edition, read once (GetWindowsEdition).</summary>
        static string ExportFolder;

        // Delegates created on first use and kept.
        static EventHandler ClickHandlerOne;
        static EventHandler ClickHandlerTwo;
        static EventHandler ClickHandlerThree;
        static Action<ContentPanel, bool, string> SetStatusAction;
        static Func<int, int> NextIndex;
        static Func<int, int> PreviousIndex;
        static Func<int, DateTimePicker> PickerFactory;
        static Func<CloudflareSync.HostEntry, string[]> ProgramCells;
        static Func<int, string> PortLabel2;

        // ---- Engine, stores and collected data ----
        IEngine engine;
        FirewallLog firewallLog;
        BanStore banStore;
        OutboundGuard outboundGuard;
        McpServer mcpServer;
        /// <summary>WFP filter id to rule name, for the log.</summary>
        RuleMap RuleMap;
        /// <summary>Holds the outbound prompts back during quiet hours.</summary>
        global::App.SummaryGate DeviceStore;
        bool isAdministrator;
        bool isExiting;
        DateTime startedAt;
        List<Action> pendingActions;
        List<Action> DeferredActions;
        List<FwEvent> LogEvents;
        List<FwEvent> BanEvents;
        Queue<FwEvent> EventQueue;
        HashSet<string> SeenEvents;
        List<FwRule> RulesCache;
        List<FwRule> _allRules;
        List<FwRule> FilteredRules;
        /// <summary>The names of the rules in FilteredRules (IsPathBlocked).</summary>
        HashSet<string> RuleNames;
        List<string> _recentLog;
        object _recentLock;
        List<string> PendingLines;
        HashSet<string> _localIps;
        HashSet<string> WhitelistedAddresses;
        HashSet<string> HiddenAddresses;
        HashSet<string> KnownIncidentIds;
        List<LoginFailure> loginFailures;
        List<FirewallChange> firewallChanges;
        object ChangesLock;
        List<ScanInfo> recentScans;
        List<string> _fixErrors;
        Dictionary<string, ColumnState> ProgramPolicies;
        Dictionary<string, ListViewItem> FailureRows;
        Dictionary<string, ListViewItem> ItemsByKey;
        List<ListViewItem> PendingRows;
        List<ListItemEntry> ScheduledRules;
        List<FirewallChange2> ActionRows;
        List<ProgramEntry> PendingDetails;
        Dictionary<string, string> ColumnTexts;
        Dictionary<string, string> TooltipTexts;
        Dictionary<string, DateTime> LastSeenByAddress;
        List<VpnAllowed> AllowedVpnUsers;
        DateTime AllowedVpnLoadedUtc;
        HashSet<ContextMenuStrip> OpenMenus;
        HashSet<string> ExpandedNodes;
        /// <summary>The public address lookup (GetCachedPublicIp), kept for ten minutes.</summary>
        static string AppDataFolder;
        static DateTime LastUpdateCheck;
        int eventCount;

        // ---- The list views (the names do not match what they show) ----
        /// <summary>The live log.</summary>
        ListView LogList;
        /// <summary>The ban list.</summary>
        ListView ConnectionsList;
        /// <summary>The current connections.</summary>
        ListView BansList;
        /// <summary>The port scans.</summary>
        ListView ProgramsList;
        /// <summary>The failed logins.</summary>
        ListView CardsList;
        /// <summary>The VPN sessions.</summary>
        ListView InsightsList;
        /// <summary>The VPN accounts.</summary>
        ListView ExtraList;
        /// <summary>The listening (open) ports.</summary>
        ListView FailedLoginsList;
        /// <summary>The firewall rules.</summary>
        ListView ScansList;
        /// <summary>The web server errors.</summary>
        ListView IncidentsList;
        /// <summary>The incident register.</summary>
        ListView IncidentList;

        // ---- Window layout ----
        SplitContainer mainSplit;
        TreeView navTree;
        ImageList TreeIcons;
        TabControl MainTabs;
        Panel ContentPanel;
        Panel SummaryPanel;
        Label SummaryLabel;
        TextBox DescriptionBox;
        Label DescriptionLabel;
        Panel FilterPanel;
        TextBox FilterBox;
        Panel LogPanel;
        TextBox FilterBox2;
        Label FtpHintLabel;
        Panel FooterPanel;
        Label FooterLabel;
        Panel IncidentsPanel;
        Label IncidentsLabel;
        Panel HeaderPanel;
        Panel ListPanel;
        Label ReportsHint;
        TextBox filterBox;
        Panel ScheduleBar;
        ComboBox periodBox;
        DateTimePicker fromPicker;
        DateTimePicker toPicker;
        Button CreateReportButton;
        Button OpenReportButton;
        Button DeleteReportButton;
        Label PeriodLabel;
        Panel BannerPanel;
        CategoryPanel ReportStore;
        SidebarControl buy;
        NotifyIcon trayIcon;
        Font HeaderFont;
        Font BoldFont;

        // ---- Menu, tool and status bar ----
        ToolStripMenuItem ContextMenuItem;
        ToolStripButton pauseButton;
        ToolStripButton underAttackButton;
        ToolStripButton RefreshButton;
        ToolStripButton ToggleButton;
        ToolStripItem[] ToolItems;
        ToolStripStatusLabel statusLabel;
        ToolStripStatusLabel StatusLastLabel;
        ToolStripStatusLabel StatusFilterLabel;
        ToolStripStatusLabel StatusServiceLabel;
        ToolStripStatusLabel StatusClockLabel;
        ToolStripStatusLabel StatusAutoBanLabel;
        ToolStripStatusLabel StatusEventsLabel;
        ToolStripStatusLabel StatusLicenseLabel;
        ToolStripStatusLabel StatusRateLabel;
        ToolStripStatusLabel StatusFeedLabel;

        // ---- Pages of the simple view ----
        ContentPanel Overview;
        PillButton ReviewButton;
        PillButton trustButton;
        PillButton untrustButton;
        PillButton showLogButton;
        PillButton askAiButton3;
        PillButton[] ActionButtons;
        int SelectedIndex;

        ContentPanel AdapterRule;
        PillButton showInLogButton;
        PillButton whoIsButton;
        PillButton askAiButton4;
        PillButton[] ButtonGroup;
        string LastCommand;
        ActivityReport DetailsView;

        ContentPanel programsPage;
        PillButton outboundControlButton;
        PillButton LastRule;
        PillButton allowEverywhereButton;
        PillButton lanOnlyButton;
        PillButton blockButton;
        PillButton removeButton;
        PillButton FirstRule;
        PillButton askAiProgramButton;
        PillButton advancedButton;

        ContentPanel checkPage;
        PillButton checkNowButton;
        PillButton fixSelectedButton;
        PillButton ignoreSelectedButton;
        PillButton showIgnoredButton;
        PillButton copyReportButton;
        PillButton askAiButton;
        PillButton reviewButton;
        PillButton undoAcceptButton;
        PillButton copyAdminTextButton;
        PillButton deviceApprovalButton;
        PillButton eventFeed;
        RichTextBox findingDetails;
        Finding pendingFinding;
        List<Finding> scanFindings;
        ProgressTracker fixProgress;
        JobRunner<List<Finding>> SourceRows;

        ContentPanel SelectedRule;
        PillButton acceptButton;
        PillButton closePortButton;
        PillButton allowToggle;
        PillButton banButton;
        PillButton askAiButton2;
        RichTextBox DetailsBox;

        ContentPanel blockedPage;
        EntryListView connectionList;
        PillButton whoButton;
        PillButton logButton;
        PillButton allServicesButton;
        PillButton[] serviceButtons;
        BlockStats.PeriodSummary Settings;
        int FilterIndex;
        string FilterText;

        // ---- Timers ----
        System.Windows.Forms.Timer StatusTimer;
        System.Windows.Forms.Timer FeedTimer;
        System.Windows.Forms.Timer LiveTimer;
        System.Windows.Forms.Timer ScheduleTimer;
        System.Windows.Forms.Timer DetailsTimer;
        System.Windows.Forms.Timer ContextTimer;
        System.Windows.Forms.Timer PaintTimer;
        System.Windows.Forms.Timer BlinkTimer;
        System.Windows.Forms.Timer WatcherTimer;
        System.Windows.Forms.Timer refreshTimer;

        // ---- Tray and taskbar icons ----
        Icon IconOk;
        Icon IconWarn;
        Icon IconError;
        Icon IconInfo;
        Icon IconShield;
        Icon IconLock;
        Icon IconGlobe;
        Icon IconBanner;
        Icon IconQuiet;
        IntPtr WindowHandle;
        IShellBridge ScanRow;
        int TrayIconIndex;
        int IconIndex;
        string IconKey;

        // ---- Log view state ----
        bool showAllowed;
        bool showBlocked;
        bool showDropped;
        /// <summary>Hide loopback traffic in the log.</summary>
        bool IsProtectionRunning;
        /// <summary>Hide traffic between allowed (own) addresses in the log.</summary>
        bool IsReportingEnabled;
        bool IsShowAllowed;
        bool IsShowBlocked;
        bool IsPaintPending;
        bool IsLayoutDirty;
        bool IsSortDescending;
        string FilterAdapter;
        /// <summary>FilterAdapter parsed as a range or subnet.</summary>
        CidrRange SortOrder;
        string FilterProfile;
        string LogFilterMode;
        string LogFilterText;
        string CustomFilter;
        DateTime LastFeedEvent;
        int FeedRetryCount;
        int FeedMaxRetries;
        int ScanCount;
        DateTime LastScanTime;

        // ---- Rules view state ----
        int sortColumn;
        bool sortAscending;
        /// <summary>Show: all rules (0), only Quametix rules (1), hide Quametix rules (2).</summary>
        int SortColumn;
        bool IsAscending;
        string LastSelectedRule;
        bool IsParsing;
        bool IsFiltered;
        bool IsRuleDirty;

        // ---- Page and selection state ----
        string currentPage;
        bool simpleView;
        bool IsSaving;
        string SavedPath;
        string ExportPath;
        string CurrentRuleGroup;
        string FtpFilter;
        string IncidentFilter;
        string ThemeName;
        char SeparatorChar;
        string DeviceToken;
        string DeviceName;
        int PendingRequests;
        bool LogPaused;
        bool IsAlertDismissed;
        bool IsAutoStart;
        bool IsWindowShown;
        bool IsQuietHours2;
        bool IsApprovalPending;
        bool IsClosing;
        bool IsLanOnly;
        bool IsQuarantined;
        bool IsContextBusy;
        bool IsContextOpen;
        bool IsContextEnabled;
        bool IsNotifying;
        bool IsBusy;
        bool IsAllowAll;
        bool IsBlocking;
        bool IsScanning;
        bool IsRefreshing;
        bool IsReloading;
        bool IsUpdating;
        bool IsLoaded;
        bool IsVpnConnected;
        bool IsDescriptionDirty;
        bool IsRefreshRequested;
        bool IsExpanding;
        bool IsFeedStale;
        bool IsBannerBusy;
        DateTime LastRefresh;
        DateTime LastRefreshStamp;
        DateTime LastRepaint;
        DateTime LastSortTime;
        DateTime LastSelectionTime;
        DateTime LastContextTime;
        DateTime DetailsTime;
        string PaintText;

        // ---- Security check and overview status ----
        DateTime SnoozeUntil;
        int highRiskCount;
        int WarnCount;
        int ErrorCount;
        int InfoCount;
        string BannerText;
        bool IsBannerShown;
        bool IsBannerDismissed;
        bool IsBlinking;
        bool IsBlinkOn;
        bool IsDeferring;
        bool IsAlertShown;
        bool IsFirstLoad;
        DateTime AlertTime;
        string ToolTipText;
        string SettingsFile;
    }
}
