/*
 * Builds two pages of the main window and the text behind them: the Under Attack activity page
 * (header chip, five summary cards, filter chips and a list of attack rows) and the Programs page
 * (decision chips over a multi-select program list). RefreshUnderAttackView renders the
 * ActivityReport held in DetailsView, using LastCommand (set by SetFilter) to pick the active
 * filter. StartRefreshWorker runs a RefreshWorker2 lookup on a background thread, and
 * EnsureRefreshTimer2 keeps a 1.5 s timer ticking. BuildAttackSummary, FormatEntryDetails and
 * BuildActivityReport turn the same report into plain text for the status line, tooltips and the
 * Ask AI prompt. The page-building methods must run first: the refresh and button methods return
 * early while AdapterRule or programsPage is still null.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Linq;
using Firewall;
using App.Controls;
using WebFilter;

namespace WinFwView {
public partial class MainForm : Form {

  /// <summary>
  /// Maps report counters to phrases in a fixed order: Attempts are bans, Failures failed logins,
  /// Warnings the number of addresses behind them (added only when above zero), Errors closed-port
  /// blocks, AllowedCount other blocked attempts (with "(last N min)" when IsPaused), OpenPorts
  /// port scans.
  /// </summary>
  static string BuildAttackSummary(ActivityReport @do) {
    return FormatCount((long)@do.Attempts, "address banned", "addresses banned") + ", " + FormatCount((long)@do.Failures, "failed login", "failed logins") +
      (@do.Warnings > 0 ? " from " + FormatCount((long)@do.Warnings, "address", "addresses") : "") + ", " +
      FormatCount((long)@do.Errors, "blocked attempt", "blocked attempts") + " on the closed ports, " +
      FormatCount((long)@do.AllowedCount, "other blocked internet attempt", "other blocked internet attempts") + (@do.IsPaused ? " (last " + @do.IntervalSeconds + " min)" : "") + ", " +
      FormatCount((long)@do.OpenPorts, "port scan", "port scans") + " detected";
  }

  /// <summary>
  /// One row as a " | "-separated line. A negative MinPort or MaxPort leaves its part out, and the
  /// last-attempt time appears only for rows whose Heading is "bans". For example, Filter "X" with
  /// an empty Owner gives "(X)", and with both set gives "(X, Y)".
  /// </summary>
  static string FormatEntryDetails(AttackRow @do) {
    string ev = @do.Filter + (@do.Owner.Length > 0 ? (@do.Filter.Length > 0 ? ", " : "") + @do.Owner : "");
    return @do.From.ToString("MM-dd HH:mm:ss") + " | " + @do.Prefix + " | " + @do.Category + (ev.Length > 0 ? " (" + ev + ")" : "") + " | " + @do.Host +
      (@do.MinPort >= 0 ? " | count " + @do.MinPort : "") + (@do.Scope.Length > 0 ? " | users tried: " + @do.Scope : "") + (@do.Region.Length > 0 ? " | ports tried: " + @do.Region : "") + (@do.Label.Length > 0 ? " | reason: " + @do.Label : "") +
      (@do.MaxPort >= 0 ? " | attempts since ban: " + @do.MaxPort : "") + (@do.LastSeen != null && @do.Heading == "bans" ? " | last attempt " + @do.LastSeen.Value.ToString("MM-dd HH:mm") : "") + (@do.Text.Length > 0 ? " | expiry: " + @do.Text : "") + " | " + @do.Summary;
  }

  /// <summary>
  /// The int parameter is the row limit for the Activity section. The text is built for the Ask AI
  /// prompt, and when Under Attack was never started only the one sentence is returned.
  /// </summary>
  string BuildActivityReport(ActivityReport @do, int ev) {
    StringBuilder fe = new StringBuilder();
    if (!MainForm.UnderAttackEverStarted) {
      fe.AppendLine("Under Attack mode has never been started on this computer.");
      return fe.ToString();
    }
    fe.AppendLine("Under Attack mode " + (@do.IsRunning ? "is ON since " + @do.LastScanAt.ToString("yyyy-MM-dd HH:mm") + ", " + UnderAttackMode.UntilText :
      "is OFF - it last started " + @do.LastScanAt.ToString("yyyy-MM-dd HH:mm")) + (UnderAttackMode.Why.Length > 0 ? " (" + UnderAttackMode.Why + ")" : "") + ". Ports closed to the internet: " + DescribePorts(@do.SeenPorts) + ".");
    fe.AppendLine("While it was on, bans got at least 1 month (shown as '1 month (Under Attack)'), an address was banned at its first failed login even with automatic banning off, port scans counted from 3 ports.");
    fe.AppendLine("Since the start: " + BuildAttackSummary(@do) + ".");
    if (@do.Status.Length > 0) fe.AppendLine("Insight: " + @do.Status);
    BlockedPortStats @if = @do.Histogram;
    // The per-port breakdown is added only when a histogram exists and has at least one bucket;
    // Low is printed as the window in minutes.
    if (@if != null && @if.Buckets.Count > 0) {
      fe.AppendLine("Other blocked internet attempts per port (not closed by Under Attack - blocked anyway), last " + @if.Low + " min: " +
        string.Join(", ", @if.Buckets.Select(BuildPortLabel).ToArray()) + ". A port getting most of them is usually forwarded to this computer by the router.");
    }
    // Failed-login rows (IsLoginEntry) are grouped by GetEntryDetail into one label per service;
    // the line is skipped when none match.
    string[] @in = @do.Reports.Where(IsLoginEntry).GroupBy(GetEntryDetail).Select(BuildGroupLabel).ToArray();
    if (@in.Length > 0) fe.AppendLine("Failed logins by service: " + string.Join(", ", @in));
    if (@do.Reports.Count == 0) fe.AppendLine("Activity: none - quiet so far.");
    else {
      // Over the limit, the rows matching IsBanOrLogin get up to two thirds of it and the other
      // rows fill what is left. With ev = 90, up to 60 ban/login rows are taken, the rest are
      // appended, the whole is cut to 90 and then sorted newest first. At or under the limit,
      // Reports is used as it stands.
      List<AttackRow> ip = @do.Reports.Count > ev ? @do.Reports.Where(IsBanOrLogin).Take(ev * 2 / 3)
        .Concat(@do.Reports.Where(IsNotBanOrLogin)).Take(ev).OrderByDescending(GetEntryTimestamp).ToList() : @do.Reports;
      // The header shows "N rows" when nothing was cut and "x of N rows" otherwise.
      fe.AppendLine("Activity (" + (ip.Count >= @do.Reports.Count ? @do.Reports.Count + " rows" : ip.Count + " of " + @do.Reports.Count + " rows") + ", newest first): time | what | address (owner, country) | port / service | count | users tried | ports tried | reason | attempts since ban | expiry | details");
      foreach (AttackRow @is in ip) {
        // Remote rows with no owner yet get Filter and Owner filled from the Whois lookups on the
        // bare address. The row object itself is changed, so GetOwnerCountryText shows the values
        // afterwards; login rows and rows flagged IncludeBans are left alone.
        if (@is.Filter.Length == 0 && !@is.IncludeLogins && !@is.IncludeBans) {
          string kv = StripIpRange(@is.Category);
          @is.Filter = Whois.Owner(kv);
          @is.Owner = Whois.Country(kv);
        }
        fe.AppendLine("  " + FormatEntryDetails(@is));
      }
    }
    return fe.ToString();
  }

  /// <summary>
  /// True only when the stored UnderAttackSince setting, after trimming, is neither empty nor the
  /// "0" default.
  /// </summary>
  static bool UnderAttackEverStarted {
    get {
      string @do = ProtectionSettings.GetString("UnderAttackSince", "0").Trim();
      return @do.Length > 0 && @do != "0";
    }
  }

  /// <summary>
  /// Text for the gallery's expanded panel. The tools sentence depends on
  /// UnderAttackMode.BlockTools, the probe paragraph on a histogram being present, and the closing
  /// hint appears only while showBlocked is off.
  /// </summary>
  string BuildUnderAttackExplanation(ActivityReport @do) {
    return "Under Attack closes these ports to the internet: " + DescribePorts(@do.SeenPorts) + ". Your LAN, VPN and whitelisted addresses are not blocked. " +
      "It bans an address at its first failed login (also when automatic banning is off), counts a port scan from 3 ports and makes bans last at least 1 month - the Expiry column then says \"1 month (Under Attack)\"." +
      (UnderAttackMode.BlockTools ? " PowerShell and download tools cannot reach the internet." : "") +
      (@do.Histogram != null ? "\n\n" + DescribeProbeResult(@do.Histogram) : "") +
      "\n\nSources: the ban list, the failed logins and port scans the protection service recorded, the blocked connections in this window's live log and the blocked internet attempts the service keeps for one hour." +
      (showBlocked ? "" : " Blocked lines are switched off for the log (Log page, Show: Blocked) - switch them on to see every attempt.");
  }

  void ShowBlockedLog() {
    ShowPage2("UaBlocked");
    StartRefreshWorker();
  }

  AttackRow GetSelectedEntry() {
    // AdapterRule stays null until BuildUnderAttackPage has run, so this returns null before then
    // as well as when nothing is selected.
    EntryListView @do = AdapterRule == null ? null : AdapterRule.Notice;
    return @do != null && @do.SelectedItems.Count > 0 ? @do.SelectedItems[0].Tag as AttackRow : null;
  }

  static string GetLookupAddress(AttackRow @do) {
    // Returns the address to look up, or null when there is no row, the row has IncludeLogins set,
    // or Category is empty; UpdateActionButtons keys both buttons on this.
    return @do == null || @do.IncludeLogins || string.IsNullOrEmpty(@do.Category) ? null : StripIpRange(@do.Category);
  }

  void UpdateActionButtons() {
    string @do = GetLookupAddress(GetSelectedEntry());
    if (showInLogButton != null) showInLogButton.Enabled = @do != null;
    if (whoIsButton != null) whoIsButton.Enabled = @do != null;
  }

  void SetFilter(string @do) {
    LastCommand = @do;
    // LastCommand is stored first, so the redraw picks up the new filter; any exception from the
    // redraw is swallowed here.
    try { RefreshUnderAttackView(); } catch {}
  }

  void BuildUnderAttackPage() {
    // The panel goes into AdapterRule, which the refresh, selection and worker methods check
    // before doing anything.
    ContentPanel @do = AdapterRule = new ContentPanel();
    @do.Header.Title = "What was blocked?";
    @do.Header.BackClicked += OnShowOverview;

    CardGallery ev = @do.AddGallery();
    ev.MoreText = "What does Under Attack do?";
    ev.CardClicked += ToggleFilter;
    showInLogButton = @do.AddChip("Show in log", false, false);
    whoIsButton = @do.AddChip("Who is?", false, false);
    askAiButton4 = @do.AddChip("Ask AI", false, false);

    // One chip per filter key, each with its own ActionInvoker carrying that key as ActionName, so
    // a click passes on the key it was built for. FilterLabels is indexed in step with FilterKeys
    // and needs at least as many entries.
    ButtonGroup = new PillButton[FilterKeys.Length];
    for (int fe = 0; fe < FilterKeys.Length; fe++) {
      ActionInvoker @if = new ActionInvoker();
      @if.Host = this;
      @if.ActionName = FilterKeys[fe];
      ButtonGroup[fe] = @do.AddChip(FilterLabels[fe], false, true);
      ButtonGroup[fe].Click += @if.OnInvoke;
    }

    EntryListView @or = @do.Notice;
    // Thirteen names, weights and styles, matching the thirteen widths below and the thirteen
    // strings each ListViewItem gets in RefreshUnderAttackView; the counts must stay equal.
    @or.SetColumns(new string[] { "Time", "What", "Address", "Owner / Country", "Port / Service", "Count", "User names tried", "Ports tried", "Reason", "Attempts since ban", "Last attempt", "Expiry", "Details" },
      new float[] { 7f, 11f, 10f, 12f, 10f, 5f, 9f, 9f, 14f, 6f, 7f, 10f, 15f },
      new string[] { "dim", "pill", "bold", "text", "text", "text", "text", "text", "text", "text", "dim", "text", "text" });
    @do.Notice.ColumnWidths = new int[] { 64, 132, 110, 110, 100, 50, 88, 80, 130, 70, 64, 132, 130 };
    @do.Notice.jdc = true;
    // Pill colours are keyed by the exact "What" text of a row, so a row whose Prefix matches no
    // key gets no listed colour.
    @do.Notice.PillColors["Banned"] = Theme.HighlightColor;
    @do.Notice.PillColors["Failed login"] = Theme.SelectedColor;
    @do.Notice.PillColors["Blocked (closed port)"] = Theme.DangerColor;
    @do.Notice.PillColors["Blocked"] = Theme.ColorFromRgb(7043208);
    @do.Notice.PillColors["Port scan"] = Theme.ColorFromRgb(8015808);
    @do.Notice.SetCellText(new Func<ListViewItem, int, object>(GetColumnValue));
    @do.Notice.SelectedIndexChanged += OnRefreshResults;
    @do.Notice.DoubleClick += OnShowEntryInfo;
    @do.Notice.ContextMenuStrip = BuildEntryContextMenu();

    showInLogButton.Click += OnBlockEntry;
    whoIsButton.Click += OnLookupAddress;
    askAiButton4.Click += OnReloadOverview;

    mainSplit.Panel2.Controls.Add(@do);
  }

  ContextMenuStrip BuildEntryContextMenu() {
    ContextMenuStrip @do = new ContextMenuStrip();
    // The updater holds the menu items and handles Opening, so it runs each time just before the
    // menu is shown.
    ContextMenuUpdater fe = new ContextMenuUpdater();
    fe.Host = this;
    fe.BanItem = @do.Items.Add("Who is this?", null, OnOpenWhois);
    fe.AllowItem = @do.Items.Add("Copy address", null, OnCopyAddress);
    ToolStripItem ev = @do.Items.Add("Ask AI about this", null, OnRefreshAll);
    fe.ReportItem = @do.Items.Add("Filter log for this address (Show in log)", null, OnBlockSelected);
    @do.Items.Add(new ToolStripSeparator());
    fe.UnbanItem = @do.Items.Add("Ban this address", null, OnManualBan);
    fe.DetailsItem = @do.Items.Add("Edit ban...", null, OnBanEntry);
    fe.ClearItem = @do.Items.Add("Remove (unban)", null, OnUnbanEntry);
    fe.WhoisItem = @do.Items.Add("Whitelist (never ban)", null, OnWhitelistEntry);
    @do.Opening += fe.OnOpening;
    @do.Closed += this.OnFilterMenuClosed;
    return @do;
  }

  void StartRefreshWorker() {
    // LastSortTime is set before the busy check, so a request made while a lookup or save is
    // running still records its time.
    if (AdapterRule == null || !this.IsHandleCreated) return;
    LastSortTime = DateTime.UtcNow;
    if (IsReloading || IsSaving) return;
    // IsReloading is set before the thread starts, so calls made while it stays set start no
    // second worker; the thread is a background thread and does not keep the process alive at
    // exit.
    IsReloading = true;
    RefreshWorker2 ev = new RefreshWorker2();
    ev.Host = this;
    ev.Engine = engine;
    Thread @do = new Thread(ev.Lookup);
    @do.IsBackground = true;
    @do.Name = "Quametix under attack activity";
    @do.Start();
  }

  static string GetOwnerCountryText(AttackRow @do) {
    // Login rows get an empty cell and IncludeBans rows a fixed network label. With neither name
    // known the cell shows "looking up..." until the Whois step fills Filter or Owner; otherwise
    // the two are joined, with the comma only when both are set.
    return @do.IncludeLogins ? "" : @do.IncludeBans ? "your network (LAN)" : @do.Filter.Length == 0 && @do.Owner.Length == 0 ? "looking up..." : @do.Filter + (@do.Owner.Length > 0 ? (@do.Filter.Length > 0 ? ", " : "") + @do.Owner : "");
  }

  void RefreshUnderAttackView() {
    ActivityReport @do = DetailsView;
    ContentPanel ev = AdapterRule;
    if (@do == null || ev == null) return;
    // Start time as "HH:mm" when it is today, otherwise with the full date.
    string fe = @do.LastScanAt.Date == DateTime.Today ? @do.LastScanAt.ToString("HH:mm") : @do.LastScanAt.ToString("yyyy-MM-dd HH:mm");

    // The blocked figure adds closed-port blocks (Errors) and other blocks (AllowedCount); a Quiet
    // report shows "Quiet so far" instead.
    ev.Header.ChipText = !@do.Quiet ? FormatCount((long)@do.Attempts, "ban", "bans") + " · " + FormatCount((long)@do.Failures, "failed login", "failed logins") + " · " + FormatCount((long)(@do.Errors + @do.AllowedCount), "blocked attempt", "blocked attempts") : "Quiet so far";
    // Colour priority: any bans, failed logins, scans or closed-port blocks give HighlightColor;
    // only other blocks give SelectedColor; nothing at all gives AccentColor.
    ev.Header.ChipColor = @do.Attempts + @do.Failures + @do.OpenPorts + @do.Errors > 0 ? Theme.HighlightColor : @do.AllowedCount > 0 ? Theme.SelectedColor : Theme.AccentColor;
    ev.Header.BodyText = !@do.IsRunning ? "Under Attack mode is off - this is what happened since it last started (" + fe + "): bans, failed logins, blocked attempts and port scans." :
      "Under Attack mode is on since " + fe + ", " + UnderAttackMode.UntilText + ". Everything that happened since then - bans, failed logins, blocked attempts and port scans:";
    // The gallery cards are cleared and the five rows are added again on every refresh. An "all"
    // filter is shown as an empty SelectedKey, so no card is highlighted.
    ReportBuilder2 all = new ReportBuilder2();
    all.Host = this;
    all.Document = ev.Gallery;
    all.Document.Cards.Clear();
    Action<string, long, string, Color> @if = all.AddRow;
    @if("bans", @do.Attempts, @do.Attempts == 1 ? "address banned" : "addresses banned", Theme.HighlightColor);
    @if("logins", @do.Failures, (@do.Failures == 1 ? "failed login" : "failed logins") + (@do.Warnings > 0 ? " · " + FormatCount((long)@do.Warnings, "address", "addresses") : ""), Theme.SelectedColor);
    @if("closed", (long)@do.Errors, "blocked on closed ports", Theme.DangerColor);
    @if("other", @do.AllowedCount, "other blocked" + (@do.IsPaused ? " (last " + @do.IntervalSeconds + " min)" : ""), Theme.ColorFromRgb(7043208));
    @if("scans", @do.OpenPorts, @do.OpenPorts == 1 ? "port scan detected" : "port scans detected", Theme.ColorFromRgb(8015808));
    all.Document.SelectedKey = LastCommand == "all" ? "" : LastCommand;
    all.Document.Note = @do.Status;
    all.Document.ExpandedText = this.BuildUnderAttackExplanation(@do);

    // A FilterMatcher carries each key so its MatchesStatus can be used as the Count predicate;
    // "all" skips matching and uses the plain count.
    for (int @in = 0; @in < FilterKeys.Length; @in++) {
      FilterMatcher @is = new FilterMatcher();
      @is.Builder = all;
      @is.Status = FilterKeys[@in];
      int ip = @is.Status == "all" ? @do.Reports.Count : @do.Reports.Count(@is.MatchesStatus);
      ButtonGroup[@in].Text = FilterLabels[@in] + " (" + ip.ToString("N0") + ")";
      ButtonGroup[@in].Highlighted = LastCommand == @is.Status;
    }

    // The list is capped at 500 rows. If 800 rows match, 500 are shown and the status line below
    // adds "showing the newest 500".
    List<AttackRow> kv = @do.Reports.Where(this.MatchesFilter).Take(500).ToList();
    List<ListViewItem> @on = new List<ListViewItem>();
    foreach (AttackRow @or in kv) {
      ListViewItem @add = new ListViewItem(new string[] { FormatEventTime(@or.From), @or.Prefix, @or.Category, GetOwnerCountryText(@or), @or.Host, @or.MinPort >= 0 ? @or.MinPort.ToString("N0") : "", @or.Scope, @or.Region, @or.Label, (@or.MaxPort >= 0 ? @or.MaxPort.ToString("N0") : ""), (@or.LastSeen != null ? FormatEventTime(@or.LastSeen.Value) : ""), @or.Text, @or.Summary });
      // Item keys join heading, address and port. Scan rows also append the start ticks, so
      // several scans from one address and port still get distinct keys.
      @add.Name = @or.Heading + "|" + @or.Category + "|" + @or.Host + (@or.Heading == "scans" ? "|" + @or.From.Ticks : "");
      @add.Tag = @or;
      // The tooltip is the one-line detail text with each separator turned into a line break.
      @add.ToolTipText = FormatEntryDetails(@or).Replace(" | ", "\n");
      @on.Add(@add);
    }
    ev.Notice.SetItems(@on);
    // The message is empty when rows are shown. A Quiet report gets a quiet message that depends
    // on IsRunning; otherwise the filter hid everything and the user is pointed to All.
    ev.SetNotice(kv.Count > 0 ? "" : @do.Quiet ? !@do.IsRunning ? "Quiet - no attacks, bans or blocked attempts while Under Attack was on (it started at " + fe + ")." : "Quiet so far - no attacks, bans or blocked attempts since Under Attack started at " + fe + "." : "Nothing of this kind since " + fe + " - click All to see everything.");
    ev.LayoutChildren();
    SetStatusText("UaBlocked", @do.Quiet ? "Quiet since " + fe : BuildAttackSummary(@do) + (kv.Count < @do.Reports.Count(this.MatchesCurrentFilter) ? " · showing the newest " + kv.Count : ""));
    UpdateActionButtons();
    EnsureRefreshTimer2();
  }

  /// <summary>
  /// The timer is created and given its Tick handler only once, so repeated calls never add a
  /// second handler; later calls only restart it when stopped.
  /// </summary>
  void EnsureRefreshTimer2() {
    if (DetailsTimer == null) {
      System.Windows.Forms.Timer @do;
      DetailsTimer = @do = new System.Windows.Forms.Timer();
      @do.Interval = 1500;
      DetailsTimer.Tick += new EventHandler(OnWhoisTick);
    }
    if (!DetailsTimer.Enabled) DetailsTimer.Start();
  }

  void AskAiAboutAttacks() {
    // Uses the last rendered report, or builds one from the engine if none exists yet.
    // DefaultScanGapSec is passed as the row limit, and the selected row plus, when it has a
    // lookup address, the address report are appended.
    ActivityReport @do = DetailsView ?? this.BuildStatusReport(engine);
    AttackRow @if = GetSelectedEntry();
    string @in = GetLookupAddress(@if), ev = this.BuildActivityReport(@do, DefaultScanGapSec) + (@if != null ? "\nSelected row: " + FormatEntryDetails(@if) + "\n" + (@in != null ? IpAddressReport(@in) : "") : "");
    this.OpenAskAi(@if != null ? "Explain this entry from the Under Attack activity list: who is this address (owner, country), what did it try, is Quametix's reaction (ban / block) right, and should I do anything else?" :
      "What happened while Under Attack mode was on? Summarise the attacks (a targeted attack or a botnet, which services), say whether anything is at risk and what I should do beyond Under Attack mode (e.g. remove a router port forwarding).", ev, null);
  }

  void BuildProgramsPage() {
    // The panel goes into programsPage, which GetSelectedPrograms and UpdateProgramButtons check;
    // the closing UpdateProgramButtons call sets the chips' first enabled state.
    ContentPanel @do = programsPage = new ContentPanel();
    @do.Header.Title = "Programs";
    @do.Header.BackClicked += OnShowOverviewTab;
    outboundControlButton = @do.AddChip("Outbound control...", true, false);
    outboundControlButton.Selected = true;
    LastRule = @do.AddChip("Trust this program", true, false);
    LastRule.Selected = true;
    allowEverywhereButton = @do.AddChip("Allow everywhere", false, false);
    lanOnlyButton = @do.AddChip("LAN only", false, false);
    blockButton = @do.AddChip("Block", false, false);
    removeButton = @do.AddChip("Remove (ask again)", false, false);
    FirstRule = @do.AddChip("Release", false, false);
    FirstRule.Selected = true;
    askAiProgramButton = @do.AddChip("Ask AI", false, false);
    advancedButton = @do.AddChip("Advanced...", false, false);
    ToolTips.SetToolTip(outboundControlButton, "Block programs from going online until you allow them");
    ToolTips.SetToolTip(LastRule, "You know this program (your own tool, a program you installed): no more 'unusual location' / regular-contact alerts for it");
    ToolTips.SetToolTip(allowEverywhereButton, "May connect to your network and the internet");
    ToolTips.SetToolTip(lanOnlyButton, "Your network and VPN only - no internet");
    ToolTips.SetToolTip(blockButton, "No network access - never asked again");
    ToolTips.SetToolTip(removeButton, "Forget the decision - asks again next time");
    ToolTips.SetToolTip(FirstRule, "Give the quarantined program its internet back");
    ToolTips.SetToolTip(advancedButton, "All decisions and Windows rules, with every option");
    @do.AddSearchBox("Filter: name, folder, decision ...");
    @do.SearchBox.TextChanged += new EventHandler(OnShowFindings);
    // Multi-select lets the decision chips act on several programs at once.
    @do.Notice.MultiSelect = true;
    @do.Notice.SetColumns(new string[] { "Program", "Decision", "Where to", "Publisher" },
      new float[] { 38f, 17f, 27f, 18f },
      new string[] { "path", "pill", "dim", "text" });
    @do.Notice.PillColors["Check"] = Theme.SelectedColor;
    @do.Notice.PillColors["Allowed everywhere"] = Theme.AccentColor;
    @do.Notice.PillColors["All versions"] = Theme.AccentColor;
    @do.Notice.PillColors["Blocked"] = Theme.HighlightColor;
    @do.Notice.PillColors["Quarantined"] = Theme.HighlightColor;
    @do.Notice.SelectedIndexChanged += new EventHandler(OnShowFixes);
    @do.Notice.DoubleClick += new EventHandler(OnFixSingle);
    LastRule.Click += OnFixMatching;
    outboundControlButton.Click += OnShowFilterMenu;
    allowEverywhereButton.Click += OnFilterAll;
    lanOnlyButton.Click += OnFilterLan;
    blockButton.Click += OnFilterBlock;
    removeButton.Click += this.OnConfirmRules;
    askAiProgramButton.Click += OnApplyChanges;
    FirstRule.Click += OnRemoveSelected;
    advancedButton.Click += OnApplyRules;
    mainSplit.Panel2.Controls.Add(@do);
    UpdateProgramButtons();
  }

  /// <summary>
  /// Switches to the Programs page and then reloads its list.
  /// </summary>
  void ShowProgramsPage() {
    this.ShowPage2("Programs");
    RefreshPrograms();
  }

  List<ProgramEntry> GetSelectedPrograms() {
    EntryListView @do = programsPage == null ? null : programsPage.Notice;
    // Selected items are mapped through GetRuleFromItem and kept only when IsPresentRule accepts
    // them, giving an empty list before the page exists or with nothing selected.
    List<ProgramEntry> @in = @do == null ? new List<ProgramEntry>() : @do.SelectedItems.Cast<ListViewItem>().Select(GetRuleFromItem).Where(IsPresentRule).ToList<ProgramEntry>();
    return @in;
  }

  void UpdateProgramButtons() {
    // Returns early until BuildProgramsPage has created the chips.
    if (allowEverywhereButton == null) return;
    List<ProgramEntry> @do = GetSelectedPrograms();
    // Allow, LAN-only and Block need at least one selected program and every one passing
    // IsNotByName. Remove needs any selection, Release one program with HasRuleTarget, Trust
    // exactly one program with a non-empty Hash, and Ask AI a non-empty list.
    bool ev = @do.Count > 0 && @do.All(IsNotByName);
    allowEverywhereButton.Enabled = blockButton.Enabled = lanOnlyButton.Enabled = ev;
    removeButton.Enabled = @do.Count > 0;
    FirstRule.Enabled = @do.Any(HasRuleTarget);
    LastRule.Enabled = @do.Count == 1 && @do[0].Hash.Length > 0;
    askAiProgramButton.Enabled = programsPage.Notice.Items.Count > 0;
  }
}
}
