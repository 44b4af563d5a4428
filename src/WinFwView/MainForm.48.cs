/*
 * Holds the form's event handlers for the firewall change list, the attack list, program rules and
 * scan findings, plus many small static helpers that take one row, grouping or pair and return a
 * key, count, label or test. Most handlers read the current selection through GetSelectedEntry,
 * GetSelectedPrograms or GetSelectedFindings, act on it, and then rebuild a view through
 * StartRefreshWorker, RefreshPrograms or RefreshScanView. Attack rows are told apart by their
 * Heading string ("bans", "logins", "closed", "other"). For "bans" rows the address is taken from
 * Category; for all other rows it comes from GetLookupAddress. Handlers share the LastCommand
 * filter, banStore and CurrentRuleGroup, and OnWhoisTick fills in owner data row by row on a
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView {
public partial class MainForm : Form {
  /// <summary>
  /// Returns without a dialog when nothing is selected; otherwise shows the change time, a blank
  /// line, then the title.
  /// </summary>
  void OnShowChangeDetails(object sender, EventArgs ev) {
    FirewallChange2 change = SelectedChange();
    if (change == null) return;
    MessageDialogs.Show(this, change.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss") + "\n\n" + change.Title,
      "Firewall change", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
  }

  /// <summary>
  /// Both menu entries go through ToggleTrust and differ only in the flag they pass.
  /// </summary>
  void OnEnableAutoRefresh(object sender, EventArgs ev) { ToggleTrust(true); }
  void OnDisableAutoRefresh(object sender, EventArgs ev) { ToggleTrust(false); }

  /// <summary>
  /// Stores the current UTC time as Unix ticks under "FwReviewed", sets the status text, and only
  /// then rebuilds the change list and the Overview.
  /// </summary>
  void OnMarkReviewed(object sender, EventArgs ev) { WriteRegistryString("FwReviewed", DateTimeConvert.ToUnixTicks(DateTime.UtcNow));
    statusLabel.Text = "firewall changes marked as reviewed - the Overview is green " +
      "again until the next serious change"; RefreshChanges(); RefreshOverview(); }

  void OnShowSelectedChange(object sender, EventArgs ev) { FirewallChange2 change = SelectedChange(); if (change != null) ShowChangeInLog(change); }

  void OnResetView2(object sender, EventArgs ev) { AskAssistant(); }

  /// <summary>
  /// A change counts as unresolved only while it is new and not pinned; any pinned change counts as
  /// reviewed, whether new or not.
  /// </summary>
  static bool IsUnresolvedChange(FirewallChange2 f) { return f.IsNew && !f.IsPinned; }
  static bool IsReviewedChange(FirewallChange2 f) { return f.IsPinned; }
  static bool IsSerious(FirewallChange2 f) { return f.IsEdited; }
  /// <summary>
  /// Reads Owner.Length, so Owner must not be null here.
  /// </summary>
  static bool HasDetailText(FirewallChange2 f) { return f.Owner.Length > 0; }
  static string GetDetailText(FirewallChange2 f) { return f.Owner; }
  static int CountAttempts(IGrouping<string, FirewallChange2> g) { return g.Count(); }
  static string GetChangeTitle(FirewallChange2 f) { return f.Notes; }
  static bool IsNonEmpty(string s) { return s.Length > 0; }
  static int ToInt(int p) { return p; }
  /// <summary>
  /// True when PortServiceName has no name for the port.
  /// </summary>
  static bool IsMissingKey(int p) { return PortServiceName(p) == null; }
  /// <summary>
  /// Labels a port with its count using N0 grouping; for example, key 22 and value 1234 give the
  /// PortLabel text plus " (1,234)" under an English culture.
  /// </summary>
  static string EntryMatchesSelectedKey(KeyValuePair<int, int> q) {
    return ProtectionEngine.PortLabel(q.Key) + " (" + q.Value.ToString("N0") + ")";
  }

  static bool IsIgnoredLogin(LoginFailure f) { return f.Ignored; }
  /// <summary>
  /// Keys a login failure by source and service: the IP when present, otherwise "ws:" plus the
  /// workstation. For example, empty Ip, Workstation "PC1" and Service "RDP" give "ws:PC1|RDP".
  /// </summary>
  static string GetLoginKey(LoginFailure x) { return (string.IsNullOrEmpty(x.Ip) ? "ws:" + x.Workstation : x.Ip) + "|" + x.Service; }
  static DateTime GetLoginTime(LoginFailure x) { return x.Utc; }

  static bool HasText2(string s) { return s.Length > 0; }
  static string PassThrough(string s) { return s; }
  static int CountFailures(IGrouping<string, string> g) { return g.Count(); }
  static string CountExtraRules(IGrouping<string, string> g) { return g.Key; }
  static bool HasAction(LoginFailure x) { return !string.IsNullOrEmpty(x.Action); }
  /// <summary>
  /// Same source rule as GetLoginKey, without the service part.
  /// </summary>
  static string GetLoginSource(LoginFailure x) { return string.IsNullOrEmpty(x.Ip) ? "ws:" + x.Workstation : x.Ip; }
  static bool IsBannedScan(ScanInfo i) { return i.Banned; }

  static bool IsClosedEntry(AttackRow r) { return r.Heading == "closed"; }
  static string GetEntryName(AttackRow r) { return r.Category; }
  static bool IsOtherEntry(AttackRow r) { return r.Heading == "other"; }
  static string GetEntryLabel(AttackRow r) { return r.Category; }
  static DateTime GetEntryTime(AttackRow r) { return r.From; }
  /// <summary>
  /// Counts a login as remote only if it has an IP that NetworkInfo does not class as private.
  /// </summary>
  static bool IsRemoteLogin(LoginFailure x) { return !string.IsNullOrEmpty(x.Ip) && !NetworkInfo.IsPrivateAddress(x.Ip); }
  static string GetServiceLabel(LoginFailure x) { return StripProgramArguments(x.Service); }
  static bool HasDuplicateGroup(IGrouping<string, LoginFailure> g) { return g.Key.Length > 0; }
  /// <summary>
  /// Builds a triple from the group key, the number of failures in the group, and the number of
  /// distinct Ip values. Null and empty strings each count as one distinct value.
  /// </summary>
  static ServiceAddresses<string, int, int> GetGroupName(IGrouping<string, LoginFailure> g) {
    return new ServiceAddresses<string, int, int>(g.Key, g.Count(), g.Select(x => GetIp(x)).Distinct().Count());
  }
  static int GetAddressCount(ServiceAddresses<string, int, int> q) { return q.Addrs; }
  static int GetLoginCount(ServiceAddresses<string, int, int> q) { return q.Name; }
  /// <summary>
  /// Matches "other" and "closed" rows that have a positive MinPort, which these helpers treat as
  /// the row's count.
  /// </summary>
  static bool IsBlockingEntry(AttackRow r) { return (r.Heading == "other" || r.Heading == "closed") && r.MinPort > 0; }
  /// <summary>
  /// Takes the first space-separated token of Host as the port; if it does not parse, TryParse
  /// leaves port at 0. For example, Host "5900 tcp" with MinPort 3 gives (5900, 3).
  /// </summary>
  static KeyNamePair<int, int> ToPortCount(AttackRow r) {
    int port;
    int.TryParse(r.Host.Split(' ')[0], out port);
    return new KeyNamePair<int, int>(port, r.MinPort);
  }
  /// <summary>
  /// Inclusive range 5800 to 5999.
  /// </summary>
  static bool IsPortInRange(KeyNamePair<int, int> p) { return p.Key >= 5800 && !(p.Key > 5999); }
  static int GetPort(KeyNamePair<int, int> p) { return p.Key; }
  /// <summary>
  /// Sums the per-row counts of every pair that shares one port.
  /// </summary>
  static int CountAttempts(IGrouping<int, KeyNamePair<int, int>> g) { return g.Sum(p => GetPortCount(p)); }
  static bool IsActionableEntry(AttackRow r) { return r.Heading == "other" || r.Heading == "closed"; }
  static string GetEntryCode(AttackRow r) { return r.Host; }
  /// <summary>
  /// Packs the key, the sum of MinPort over the group, the number of distinct Category values, and
  /// whether the group's first row is "closed". First cannot throw, because a LINQ grouping always
  /// holds at least one row.
  /// </summary>
  static Connection<string, int, int, bool> CountAttempts(IGrouping<string, AttackRow> g) {
    return new Connection<string, int, int, bool>(g.Key, g.Sum(r => GetEntryCount(r)),
      g.Select(r => GetEntryValue(r)).Distinct().Count(), g.First().Heading == "closed");
  }
  static int GetEntryGroupCount(Connection<string, int, int, bool> c) { return c.Node; }
  static string GetIp(LoginFailure x) { return x.Ip; }
  static int GetPortCount(KeyNamePair<int, int> p) { return p.Name; }
  static int GetEntryCount(AttackRow r) { return r.MinPort; }
  static string GetEntryValue(AttackRow r) { return r.Category; }
  /// <summary>
  /// Same label as EntryMatchesSelectedKey, but the count has no digit grouping, so 1234 gives "
  /// (1234)".
  /// </summary>
  static string BuildPortLabel(KeyValuePair<int, int> q) {
    return ProtectionEngine.PortLabel(q.Key) + " (" + q.Value + ")";
  }
  static bool IsLoginEntry(AttackRow r) { return r.Heading == "logins"; }
  static string GetEntryDetail(AttackRow r) { return r.Host; }
  /// <summary>
  /// For example, key "ssh" with rows whose MinPort is 2 and 5 gives "ssh 7".
  /// </summary>
  static string BuildGroupLabel(IGrouping<string, AttackRow> g) { return g.Key + " " + g.Sum(r => GetEntryTotal(r)); }
  /// <summary>
  /// IsNotBanOrLogin is the exact complement of this test.
  /// </summary>
  static bool IsBanOrLogin(AttackRow r) { return r.Heading == "bans" || r.Heading == "logins"; }
  static bool IsNotBanOrLogin(AttackRow r) { return r.Heading != "bans" && r.Heading != "logins"; }
  static DateTime GetEntryTimestamp(AttackRow r) { return r.From; }
  static int GetEntryTotal(AttackRow r) { return r.MinPort; }

  void OnShowOverview() { ShowPage2("Overview"); }
  /// <summary>
  /// Choosing the filter that is already active switches back to "all".
  /// </summary>
  void ToggleFilter(string kind) { SetFilter(LastCommand == kind ? "all" : kind); }

  /// <summary>
  /// Returns typed values for the sortable columns 0, 5, 9 and 10. A negative port, a missing
  /// LastSeen, any other column, or a Tag that is not an AttackRow gives null. The casts to object
  /// give both branches of each conditional a common type.
  /// </summary>
  static object GetColumnValue(ListViewItem li, int column) {
    AttackRow r = li.Tag as AttackRow;
    if (r == null) return null;
    switch (column) {
      case 0: return r.From;
      case 5: return r.MinPort >= 0 ? (object)r.MinPort : null;
      case 9: return r.MaxPort >= 0 ? (object)r.MaxPort : null;
      case 10: return r.LastSeen.HasValue ? (object)r.LastSeen.Value : null;
    }
    return null;
  }

  void OnRefreshResults(object sender, EventArgs ev) { UpdateActionButtons(); }

  /// <summary>
  /// Opens the ban editor only for a "bans" row whose address matches an active ban, then starts a
  /// refresh. Every other row gets a message box where each " | " separator becomes a line break.
  /// </summary>
  void OnShowEntryInfo(object sender, EventArgs ev) {
    BanIpMatcher2 matcher = new BanIpMatcher2();
    matcher.Entry = GetSelectedEntry();
    if (matcher.Entry == null) return;
    if (matcher.Entry.Heading == "bans" && banStore.Active.Any(matcher.MatchesIp)) {
      EditBan(matcher.Entry.Category); StartRefreshWorker();
    } else MessageDialogs.Show(this, FormatEntryDetails(matcher.Entry).Replace(" | ", "\n"),
      matcher.Entry.Prefix + " - " + matcher.Entry.Category, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
  }

  /// <summary>
  /// Filters the log by the row's address; for "bans" rows that address is Category.
  /// OnBlockSelected does the same.
  /// </summary>
  void OnBlockEntry(object sender, EventArgs ev) {
    AttackRow r = GetSelectedEntry();
    if (GetLookupAddress(r) != null) FilterLogByAddress(r.Heading == "bans" ? r.Category : GetLookupAddress(r));
  }

  void OnLookupAddress(object sender, EventArgs ev) { string ip = GetLookupAddress(GetSelectedEntry()); if (ip != null) StartWhois(ip); }
  void OnReloadOverview(object sender, EventArgs ev) { AskAiAboutAttacks(); }
  void OnOpenWhois(object sender, EventArgs ev) { string ip = GetLookupAddress(GetSelectedEntry()); if (ip != null) StartWhois(ip); }

  void OnCopyAddress(object sender, EventArgs ev) {
    string ip = GetLookupAddress(GetSelectedEntry());
    if (ip == null) return;
    // Clipboard errors are swallowed, so the status text changes only when the copy succeeds.
    try { Clipboard.SetText(ip); statusLabel.Text = "Copied: " + ip; } catch { }
  }

  void OnRefreshAll(object sender, EventArgs ev) { AskAiAboutAttacks(); }

  void OnBlockSelected(object sender, EventArgs ev) {
    AttackRow r = GetSelectedEntry();
    if (GetLookupAddress(r) != null) FilterLogByAddress(r.Heading == "bans" ? r.Category : GetLookupAddress(r));
  }

  /// <summary>
  /// Bans the looked-up address with a fixed note, then starts a background refresh so the lists
  /// show the new ban.
  /// </summary>
  void OnManualBan(object sender, EventArgs ev) {
    string ip = GetLookupAddress(GetSelectedEntry());
    if (ip == null) return;
    BanAddressWithNote(ip, SeparatorChar, "Manual ban (Under Attack activity)");
    StartRefreshWorker();
  }

  void OnBanEntry(object sender, EventArgs ev) {
    AttackRow r = GetSelectedEntry();
    if (r == null) return;
    // "bans" rows already carry the address in Category; other rows resolve it through
    // GetLookupAddress.
    EditBan(r.Heading == "bans" ? r.Category : GetLookupAddress(r));
    StartRefreshWorker();
  }

  void OnUnbanEntry(object sender, EventArgs ev) {
    AttackRow r = GetSelectedEntry();
    // BlockIfViewerMode returning true stops the unban before anything is removed.
    if (r == null || BlockIfViewerMode()) return;
    banStore.Remove(r.Heading == "bans" ? r.Category : GetLookupAddress(r));
    // Clears CurrentRuleGroup after the ban store changes, before the ban list is rebuilt.
    CurrentRuleGroup = null;
    RefreshBanList();
    StartRefreshWorker();
    // The status uses Category, which can differ from the removed address on non-ban rows.
    statusLabel.Text = r.Category + " unbanned";
  }

  void OnWhitelistEntry(object sender, EventArgs ev) {
    AttackRow r = GetSelectedEntry();
    string ip = GetLookupAddress(r);
    if (ip == null || BlockIfViewerMode()) return;
    // Forgets the address as a program entry first; it is unbanned only if banStore still lists it
    // as banned.
    ForgetProgram(ip);
    if (banStore.IsBanned(ip)) {
      banStore.Remove(r.Heading == "bans" ? r.Category : ip);
      CurrentRuleGroup = null;
      RefreshBanList();
    }
    StartRefreshWorker();
    statusLabel.Text = ip + " whitelisted";
  }

  /// <summary>
  /// Clears IsSaving whenever the filter drop-down closes, however it was closed.
  /// </summary>
  void OnFilterMenuClosed(object sender, ToolStripDropDownClosedEventArgs ev) { IsSaving = false; }
  /// <summary>
  /// MatchesCurrentFilter has the same body.
  /// </summary>
  bool MatchesFilter(AttackRow r) { return LastCommand == "all" || r.Heading == LastCommand; }
  bool MatchesCurrentFilter(AttackRow r) { return LastCommand == "all" || r.Heading == LastCommand; }

  /// <summary>
  /// Timer step that fills owner and country for attack rows. It stops at once if the list is gone
  /// or hidden, and keeps running while any row still waits for an answer.
  /// </summary>
  void OnWhoisTick(object sender, EventArgs ev) {
    EntryListView list = AdapterRule == null ? null : AdapterRule.Notice;
    if (list == null || !AdapterRule.Visible) { DetailsTimer.Stop(); return; }
    int top = 0;
    // If TopItem cannot be read, top stays 0.
    try { if (list.TopItem != null) top = list.TopItem.Index; } catch { }
    bool pending = false;
    foreach (ListViewItem li in list.Items) {
      AttackRow r = li.Tag as AttackRow;
      // Skips rows that are not AttackRows, rows flagged IncludeLogins or IncludeBans, and rows
      // whose Filter already holds an owner. Because of that last case, a row is resolved once.
      if (r == null || r.IncludeLogins || r.IncludeBans || r.Filter.Length > 0) continue;
      string ip = StripIpRange(r.Category);
      // A row counts as visible from the top item for DefaultScanGapSec rows; for example, top 10
      // and a window of 30 covers indices 10 to 39.
      bool visible = li.Index >= top && li.Index < top + DefaultScanGapSec;
      string owner = Whois.Owner(ip, visible);
      // An empty owner means no answer yet, so the timer must keep running.
      if (owner.Length == 0) { pending = true; continue; }
      r.Filter = owner;
      r.Owner = Whois.Country(ip);
      // Owner and country are already stored on the row, so a failed UI update is not retried on
      // later ticks.
      try {
        li.SubItems[3].Text = GetOwnerCountryText(r);
        li.ToolTipText = FormatEntryDetails(r).Replace(" | ", "\n");
        list.Invalidate(li.Bounds);
      } catch { }
    }
    // Stops the timer only when every eligible row has an owner.
    if (!pending) DetailsTimer.Stop();
  }

  void OnShowOverviewTab() { ShowPage2("Overview"); }

  void OnShowFindings(object sender, EventArgs ev) { FillProgramList(); }
  void OnShowFixes(object sender, EventArgs ev) { UpdateProgramButtons(); }

  void OnFixSingle(object sender, EventArgs ev) {
    List<ProgramEntry> rows = GetSelectedPrograms();
    // Acts only on exactly one selected program, and not on one flagged IsElevated.
    if (rows.Count != 1 || rows[0].IsElevated) return;
    // Entries with a Hash go to PromptForFile; the rest go to ShowOutboundDialog. The list is
    // reloaded only when the dialog reports a change.
    if (rows[0].Hash.Length > 0) { if (PromptForFile(rows[0].Name3, this)) RefreshPrograms(); }
    else if (ShowOutboundDialog(this, rows[0].Name3)) RefreshPrograms();
  }

  void OnFixMatching(object sender, EventArgs ev) {
    // Keeps only entries with a Hash; TrustFile runs only when exactly one remains.
    List<ProgramEntry> rows = GetSelectedPrograms().Where(p => HasRuleName(p)).ToList();
    if (rows.Count == 1 && TrustFile(rows[0].Name3, this)) RefreshPrograms();
  }

  void OnShowFilterMenu(object sender, EventArgs ev) {
    if (ContextMenuItem != null) {
      // Errors from opening the drop-down are ignored.
      try { ContextMenuItem.ShowDropDown(); } catch { }
    }
  }

  void OnFilterAll(object sender, EventArgs ev) { ApplyDecision("all"); }
  void OnFilterLan(object sender, EventArgs ev) { ApplyDecision("lan"); }
  void OnFilterBlock(object sender, EventArgs ev) { ApplyDecision("block"); }

  void OnConfirmRules(object sender, EventArgs ev) {
    List<ProgramEntry> sels = GetSelectedPrograms();
    bool cancelled;
    // With nothing selected the step counts as cancelled; otherwise each program becomes a row of
    // its name plus "byname" or an empty string.
    if (sels.Count > 0) cancelled = !ConfirmFixes(this, sels.Select(p => GetRuleRow(p)).ToList());
    else cancelled = true;
    if (!cancelled) RefreshPrograms();
  }

  void OnApplyChanges(object sender, EventArgs ev) { CopySelectedPrograms(); }
  void OnRemoveSelected(object sender, EventArgs ev) { ResolveDecisions(); }
  void OnApplyRules(object sender, EventArgs ev) { ReloadRules(); RefreshPrograms(); }

  static bool HasRuleName(ProgramEntry p) { return p.Hash.Length > 0; }
  static string[] GetRuleRow(ProgramEntry p) { return new string[] { p.Name3, p.IsElevated ? "byname" : "" }; }
  static ProgramEntry GetRuleFromItem(ListViewItem li) { return li.Tag as ProgramEntry; }
  static bool IsPresentRule(ProgramEntry p) { return p != null; }
  static bool IsNotByName(ProgramEntry p) { return !p.IsElevated; }
  static bool HasRuleTarget(ProgramEntry p) { return p.Command.Length > 0; }
  /// <summary>
  /// Sorting ascending on this key puts entries with a Hash (0) ahead of those without (1).
  /// </summary>
  static int GetRuleSortKey(ProgramEntry p) { return p.Hash.Length > 0 ? 0 : 1; }
  static bool IsByName(ProgramEntry p) { return p.IsElevated; }
  /// <summary>
  /// An instance method because it checks the form's ColumnTexts map.
  /// </summary>
  bool IsUnlistedRule(ProgramEntry p) { return !p.IsElevated && !ColumnTexts.ContainsKey(p.Name3); }
  static string GetRuleName(ProgramEntry p) { return p.Name3; }
  /// <summary>
  /// Exact, case-sensitive match on "Blocked".
  /// </summary>
  static bool IsBlockedRule(ProgramEntry p) { return p.Path == "Blocked"; }
  static bool HasRuleAddress(ProgramEntry p) { return p.Command.Length > 0; }
  static bool HasRuleOwner(ProgramEntry p) { return p.Hash.Length > 0; }
  static bool HasRuleDetail(ProgramEntry p) { return p.Command.Length > 0; }
  static bool IsAddressRule(ProgramEntry p) { return !p.IsElevated; }
  static string GetRuleLabel(ProgramEntry p) { return p.Name3; }
  static string GetRuleDisplay(ProgramEntry p) { return p.Name3; }
  static ProgramEntry GetRuleFromRow(ListViewItem li) { return li.Tag as ProgramEntry; }
  static bool IsRulePresent(ProgramEntry p) { return p != null; }
  static IEnumerable<string[]> GetRuleRows(ProgramEntry p) { return p.Rows; }

  void OnShowOverviewPage() { ShowPage2("Overview"); }

  void OnRunCheck(object sender, EventArgs ev) { UpdateProgress(); }
  void OnStartScan(object sender, EventArgs ev) { UpdateButtonStates(); ShowSelectedFinding(); }

  void OnStartRefresh(object sender, EventArgs ev) {
    // A second start while a check is already running is ignored.
    if (CheckWorking) return;
    StartCheck(true); UpdateCheckView();
  }

  /// <summary>
  /// Runs one-click repairs for the selected findings on a background thread after several gates.
  /// </summary>
  void OnFixSelected(object sender, EventArgs ev) {
    FixWorker worker = new FixWorker();
    worker.Host = this;
    if (CheckWorking) return;
    // Non-administrators go through BlockIfViewerMode and stop here.
    if (!isAdministrator) { BlockIfViewerMode(); return; }
    // Keeps only findings whose Action is set.
    worker.Items = GetSelectedFindings().Where(f => HasFixSteps(f)).ToList();
    if (worker.Items.Count == 0) {
      MessageDialogs.Show(this, "Select one or more findings with a one-click fix first (Fix column: one click). The others show the manual steps below the list.",
        "Fix selected");
      return;
    }
    if (!ConfirmFixes(this, worker.Items)) return;
    // The same tracker is given to the worker and kept in fixProgress, and is sized to the number
    // of items.
    worker.Progress = fixProgress = new ProgressTracker(worker.Items.Count, "Fixing");
    UpdateCheckView();
    ContextTimer.Start();
    // The view, the timer and the busy count are set up before the thread starts. The thread is a
    // background thread, so it does not keep the process alive on exit.
    ChangeBusyCount(true);
    Thread tr = new Thread(worker.Run);
    tr.IsBackground = true; tr.Name = "Quametix fixes"; tr.Start();
  }

  void OnIgnoreSelected(object sender, EventArgs ev) {
    if (CheckWorking) return;
    List<Finding> sel = GetSelectedFindings();
    if (sel.Count == 0) { MessageDialogs.Show(this, "Select the findings to ignore first.", "Ignore"); return;
    } IgnoreFindings(this, sel);
  }

  void OnSplitFindings(object sender, EventArgs ev) {
    // Shows the ignored list only when at least one finding was ignored.
    List<Finding> kept, ignored; SplitFindings(scanFindings, out kept, out ignored); if (ignored.Count > 0) ShowIgnoredFindings(this, ignored);
  }

  /// <summary>
  /// Uses the first selected finding; the view is rebuilt only if AcceptRisk returns true.
  /// </summary>
  void OnFixFirst(object sender, EventArgs ev) { Finding one = GetSelectedFindings().FirstOrDefault();
    if (one != null && AcceptRisk(this, one)) RefreshScanView(); }
  /// <summary>
  /// Passes null when no finding is selected.
  /// </summary>
  void OnShowFirstFinding(object sender, EventArgs ev) { UndoAcceptedRisk(this, GetSelectedFindings().FirstOrDefault()); }
  void OnSetFirstRule(object sender, EventArgs ev) {
    CandidateSelector sel = new CandidateSelector();
    // Picks the first selected finding that sel.TryParse accepts.
    Finding pick = GetSelectedFindings().FirstOrDefault(sel.TryParse);
    if (pick != null) {
      TryGetSiteInfo(pick, out sel.ProgramName, out sel.RuleName, out sel.Port);
      // The port is formatted with the invariant culture, so the text has no culture-dependent
      // grouping.
      ShowDeviceApproval(sel.Port.ToString(CultureInfo.InvariantCulture), sel.RuleName);
    } else ShowDeviceApproval("", "TCP");
    RefreshScanView();
  }
  void OnShowInfo(object sender, EventArgs ev) { ActivateWatchedPage(); }
  void OnExportText(object sender, EventArgs ev) { CopyReport(GetFindings2()); }
  void OnCopyAdminText(object sender, EventArgs ev) {
    // Copies the Tooltip of the first selected finding that has one; clipboard errors are
    // swallowed.
    Finding fo = GetSelectedFindings().FirstOrDefault(a => HasFixText(a));
    if (fo != null) { try { Clipboard.SetText(fo.Tooltip);
    statusLabel.Text = "text for the administrator copied - paste it into a mail"; } catch {
    } } }
  void OnMailText(object sender, EventArgs ev) { AskAi(GetFindings2()); }
  void OnConfigChanged(object sender, EventArgs ev) {
    // Does nothing while the ignore file's stamp equals PaintText.
    if (ScanIgnores.GetFileStamp() == PaintText) return;
    // Refreshes the status first only when there are no scan results, a snooze time is set and no
    // banner is shown.
    if (scanFindings == null && SnoozeUntil != DateTime.MinValue && !IsBannerShown) RefreshStatus();
    RefreshScanView();
  }

  static bool HasFixSteps(Finding q) { return q.Action != null; }
  static bool HasFixText(Finding q) { return q.Tooltip != null; }
  static Finding GetFindingFromItem(ListViewItem li) { return li.Tag as Finding; }
  static bool IsFindingPresent(Finding q) { return q != null; }
  static bool HasFixCommand(Finding q) { return q.Action != null; }
  static bool IsScanError(Finding q) { return q.Status == "Scan error"; }
  static bool IsSeverityHigh(Finding q) { return q.Severity == 3; }
  static bool IsSeverityMedium(Finding q) { return q.Severity == 2; }
  /// <summary>
  /// Every severity of 1 or lower, including 0 and negative values, counts as low.
  /// </summary>
  static bool IsSeverityLow(Finding q) { return q.Severity <= 1; }

  /// <summary>
  /// OnScanQuick differs only in passing false as the first argument.
  /// </summary>
  void OnScanAll(object sender, EventArgs ev) { ApplyViewMode(true, true); }
  void OnScanQuick(object sender, EventArgs ev) { ApplyViewMode(false, true); }
  /// <summary>
  /// The three handlers store "simple", "full" or "last" under "StartIn".
  /// </summary>
  static void OnStartSimple(object sender, EventArgs ev) { WriteRegistryString("StartIn", "simple"); }
  static void OnStartFull(object sender, EventArgs ev) { WriteRegistryString("StartIn", "full"); }
  static void OnStartLast(object sender, EventArgs ev) { WriteRegistryString("StartIn", "last"); }
  /// <summary>
  /// OnToggleMonitoring does the same: it dismisses the hint, then flips simpleView.
  /// </summary>
  void OnToggleScan(object sender, EventArgs ev) { DismissViewHint(); ApplyViewMode(!simpleView, true); }
  void OnToggleMonitoring(object sender, EventArgs ev) { DismissViewHint(); ApplyViewMode(!simpleView, true); }
}
}
