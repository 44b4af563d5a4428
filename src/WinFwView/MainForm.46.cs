/*
 * Event handlers and small helpers for the main firewall viewer window. Toolbar and menu handlers
 * mostly forward to a single operation. Many static one-liners exist as key selectors, predicates
 * and formatters for LINQ queries and list controls. Several ban-adding wrappers differ only in
 * whether they refresh the ban list or reset the rule group. The scans (duplicate rules, version
 * conflicts, rule summary, connections) build their data on the calling thread. They then pass a
 * state object's method to BeginInvoke, so the results are applied on the UI thread.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Web.Script.Serialization;

namespace WinFwView {
  public partial class MainForm : Form {
    /// <summary>
    /// Sends the first selected scan row to the AI prompt. It uses the item's Tag when that is an
    /// FwRule; otherwise it looks the rule up by name. The matcher is created before the
    /// empty-selection return, so an empty selection does no further work.
    /// </summary>
    void ShowRuleDetails(object sender, EventArgs e) {
      RuleNameMatcher matcher = new RuleNameMatcher();
      if (ScansList.SelectedItems.Count == 0) return;
      matcher.Item = ScansList.SelectedItems[0];
      FwRule rule = matcher.Item.Tag as FwRule;
      // A null _allRules becomes an empty list, so the lookup returns null and only the row text
      // is sent, with no rule details.
      if (rule == null) rule = (_allRules ?? new List<FwRule>()).FirstOrDefault(matcher.MatchesRule);
      string question = "What does this firewall rule do, is it needed, and is it too open or risky?";
      string row = ItemRowText(ScansList, matcher.Item);
      // The user clause is added only when User is non-empty. Its note tells the reader that
      // per-user copies of an app rule are expected and are not duplicates.
      string details = rule == null ? "" : "\nFull rule: name=" + rule.Name + "; direction=" + rule.Dir + "; action=" + rule.Action + "; enabled=" + rule.Enabled + "; profiles=" + rule.Profiles + "; protocol=" + rule.Protocol + "; local ports=" + rule.LocalPort + "; remote ports=" + rule.RemotePort + "; remote addresses=" + rule.RemoteIp + "; local addresses=" + rule.LocalIp + "; program=" + rule.Program + (string.IsNullOrEmpty(rule.User) ? "" : "; for Windows user=" + rule.User + " (Windows adds one copy of an app rule per user - not a duplicate)");
      this.OpenAskAi(question, row + details, null);
    }
    /// <summary>
    /// Only forwards to DeleteRule; the handler name does not describe what it calls.
    /// </summary>
    void OnRulesChanged(object sender, EventArgs e) { DeleteRule(); }
    void OnReloadClicked(object sender, EventArgs e) { EditRule(); }
    void OnColumnClick(object sender, ColumnClickEventArgs e) {
      // Clicking the current sort column flips the direction, and clicking another column starts
      // ascending. For example, clicking column 3 twice sorts ascending and then descending.
      if (sortColumn == e.Column) sortAscending = !sortAscending; else { sortColumn = e.Column; sortAscending = true; }
      RefreshRuleList();
    }
    /// <summary>
    /// Returns "" when the item has no second column, so callers need no bounds check. The text is
    /// trimmed.
    /// </summary>
    static string GetSecondColumnText(ListViewItem item) { return item.SubItems.Count > 1 ? item.SubItems[1].Text.Trim() : ""; }
    static bool IsNotEmpty2(string text) { return text.Length > 0; }
    static string GetFirstColumnText(ListViewItem item) { return item.SubItems[0].Text; }
    void OnClearEventsClick(object sender, EventArgs e) {
      LogList.Items.Clear();
      // The list is cleared under the same lock other code takes on LogEvents, so a locked reader
      // sees it either before or after the clear. The count is then reset and the labels updated.
      lock (LogEvents) LogEvents.Clear();
      eventCount = 0;
      UpdateStatusLabels();
    }
    void OnInspectClick(object sender, EventArgs e) { TogglePause(); }
    void OnRefreshAuditClick(object sender, EventArgs e) { ExportRules(); }
    void OnRefreshLogClick(object sender, EventArgs e) { ImportFirewallRules(); }
    static void OnRemoteAdminClick(object sender, EventArgs e) { global::Firewall.MessageDialogs.Show("Remote administration of other machines is planned for a later version.", "Add Remote System"); }
    /// <summary>
    /// Always two uppercase hex digits, e.g. 10 gives "0A".
    /// </summary>
    static string FormatHexByte(byte value) { return value.ToString("X2"); }
    static bool IsIPv4Address(UnicastIPAddressInformation info) { return info.Address.AddressFamily == AddressFamily.InterNetwork; }
    static bool IsIPv6Address(UnicastIPAddressInformation info) { return info.Address.AddressFamily == AddressFamily.InterNetworkV6; }
    string GetViewModeLabel() { return simpleView ? "Simple view" : "Full view"; }
    void ClearFilter() { this.RevealWindow(null); }
    /// <summary>
    /// Each step has its own try, so a failing audit enable does not stop the rule map refresh.
    /// Audit is only attempted for administrators, and all errors are swallowed.
    /// </summary>
    void EnableAuditAndRefresh() { try { if (isAdministrator) FirewallLog.EnableAudit(); } catch { } try { RuleMap.Refresh(); } catch { } }
    void ReloadAll2() { this.RefreshServiceStatus(true); }
    /// <summary>
    /// Renaming runs before the refresh so the map sees the new names. Any failure stops both steps
    /// silently.
    /// </summary>
    void ReloadRulesSafely() { try { RenameLegacyRules(); RuleMap.Refresh(); } catch { } }
    /// <summary>
    /// Runs the LAN rule update before the repair, and shows the restored count on the UI thread
    /// only when at least one rule was restored.
    /// </summary>
    void ApplyStartupFixes() {
      OutboundRuleRestorer restorer = new OutboundRuleRestorer();
      restorer.Owner = this;
      outboundGuard.UpdateLanRules();
      restorer.RestoredCount = outboundGuard.RepairRules();
      if (restorer.RestoredCount > 0) { try { this.BeginInvoke(new Action(restorer.ShowRestored)); } catch { } }
      // A one-time step guarded by the "ExplorerDefaultV1" setting. It allows the Explorer default
      // only if any of the three profiles blocks outbound traffic. The flag is set to 1 whether or
      // not that happened. If something throws before SetInt, the flag stays 0 and the step runs
      // again next start.
      try { if (global::Firewall.ProtectionSettings.GetInt("ExplorerDefaultV1", 0) == 0) { if (OutboundGuard.IsProfileBlockingOutbound("domain") || OutboundGuard.IsProfileBlockingOutbound("private") || OutboundGuard.IsProfileBlockingOutbound("public")) outboundGuard.AllowExplorerDefault(); global::Firewall.ProtectionSettings.SetInt("ExplorerDefaultV1", 1); } } catch { }
      // Autostart is applied only when the running executable is the installed one. The paths are
      // compared case-insensitively, so a copy started from another folder leaves autostart alone.
      try { string installedExe = global::WebFilter.StartupTaskManager.FindInstalledExe(); if (installedExe != null && string.Equals(installedExe, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase)) global::WebFilter.StartupTaskManager.ApplyAutostartSetting(installedExe); } catch { }
    }
    /// <summary>
    /// The object parameter fits a timer or thread-pool callback. The state is ignored and errors
    /// are swallowed.
    /// </summary>
    void UpdateLanRulesSafely(object state) { try { outboundGuard.UpdateLanRules(); } catch { } }
    /// <summary>
    /// The dirty flag is cleared first. The log view is rebuilt only when a paint is pending,
    /// showing is not allowed, and the log list is visible.
    /// </summary>
    void ResumeAutoRefresh() { IsLayoutDirty = false; try { if (IsPaintPending && !IsShowAllowed && LogList.Visible) RebuildLogView(); } catch { } }
    /// <summary>
    /// An event counts as handled when its process and destination IP already have a decision, or
    /// the process name is trusted.
    /// </summary>
    bool IsEventHandled(FwEvent ev) { return outboundGuard.IsDecided(ev.Process, ev.DstIp) || outboundGuard.IsTrustedName(ev.Process); }
    static string GetFirstValue(string[] values) { return values[0]; }
    static string GetPrimaryValue(string[] values) { return values[0]; }
    void AddBan(string address, char kind, string note) { banStore.Add(address, kind, note); }
    /// <summary>
    /// A null RulePath becomes "", so the label ends in "()" instead of throwing.
    /// </summary>
    static string FormatRuleLabel(FwRule rule) { return "\"" + rule.Name + "\" (" + Path.GetFileName(OutboundGuard.RulePath(rule.Program) ?? "") + ")"; }
    void OnToggleRefresh(object sender, EventArgs e) { ShowPortScanSettings(); }
    void OnSettingsClick(object sender, EventArgs e) { ShowWhitelistDialog(); }
    /// <summary>
    /// Nothing changes when BlockIfViewerMode returns true.
    /// </summary>
    void OnAutoBanToggled(object sender, EventArgs e) { if (BlockIfViewerMode()) return; _autoBanScans = !_autoBanScans; UpdateStatusLabels(); }
    void OnScanClick(object sender, EventArgs e) { SelectTreeNode("scans"); }
    static int PassThrough(int value) { return value; }
    static string FormatInt(int value) { return value.ToString(); }
    /// <summary>
    /// Skips empty items and "group:" entries. It appends the owner only when Whois.Cached returns
    /// a non-empty value for the resolved name, e.g. "item - owner". A null resolved name skips the
    /// lookup.
    /// </summary>
    static void OnFormatListItem(object sender, ListControlConvertEventArgs e) {
      string item = e.ListItem as string;
      if (string.IsNullOrEmpty(item) || item.StartsWith("group:", StringComparison.OrdinalIgnoreCase)) return;
      string key = ResolveDisplayName(item), owner = key != null ? Whois.Cached(key) : null;
      if (!string.IsNullOrEmpty(owner)) e.Value = item + " - " + owner;
    }
    static string ToText2(object value) { return value.ToString(); }
    /// <summary>
    /// LoadVpnSessions fills ReportPath and IncludeAll through its out parameters. If BeginInvoke
    /// throws, for instance before the window handle exists, IsScanning is reset so a later scan
    /// can start.
    /// </summary>
    void RefreshStatusAsync() {
      ProgramLookup lookup = new ProgramLookup();
      lookup.MainWindow = this;
      lookup.Sessions = this.LoadVpnSessions(out lookup.ReportPath, out lookup.IncludeAll);
      try { this.BeginInvoke(new Action(lookup.RunRefresh)); } catch { IsScanning = false; }
    }
    /// <summary>
    /// The threshold is 1 GiB. 1.5 GiB prints "1.5 GB", and anything smaller prints in MB, e.g. 512
    /// KiB gives "0.5 MB".
    /// </summary>
    static string FormatByteSize(long bytes) { return bytes >= 1024L * 1024 * 1024 ? (bytes / 1073741824.0).ToString("0.0") + " GB" : (bytes / 1048576.0).ToString("0.0") + " MB"; }
    static long GetSessionSeconds(VpnSession session) { return session.Seconds; }
    /// <summary>
    /// Three days is 259200 seconds; only sessions strictly longer than that count.
    /// </summary>
    static bool IsLongSession(VpnSession session) { return session.Seconds > 3 * 86400; }
    static bool HasNoPublicIp(VpnSession session) { return string.IsNullOrEmpty(session.PublicIp); }
    static string GetSubItemText(ListViewItem.ListViewSubItem subItem) { return subItem.Text; }
    /// <summary>
    /// The Tag must hold a DateTime, or the cast throws.
    /// </summary>
    static DateTime ReadItemTimestamp(ListViewItem item) { return (DateTime)item.Tag; }
    /// <summary>
    /// Reads the eighth column (index 7).
    /// </summary>
    static bool IsAutoBanned(ListViewItem item) { return item.SubItems[7].Text.StartsWith("auto-banned"); }
    static Label CreateWrappedLabel(string text) { return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(3, 4, 3, 4) }; }
    static Label CreateLeftLabel(string text) { return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 7, 8, 3) }; }
    static TextBox CreateTextBox(string text) { return new TextBox { Text = text, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(3, 4, 3, 4) }; }
    static FlowLayoutPanel CreateFlowPanel2() { return new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty, Anchor = AnchorStyles.Left }; }
    static bool IsSupportedEntry(global::Firewall.AlertService.AlertDefinition entry) { return global::Firewall.AlertService.IsScriptEnabled(entry.Name); }
    /// <summary>
    /// A null IncidentFilter lets every item through; otherwise column 4 must match exactly.
    /// </summary>
    bool MatchesProfileFilter(ListViewItem item) { return IncidentFilter == null || item.SubItems[4].Text == IncidentFilter; }
    static DateTime GetItemTimestamp(ListViewItem item) { return (DateTime)item.Tag; }
    bool IsInProfileFilter(ListViewItem item) { return IncidentFilter == null || item.SubItems[4].Text == IncidentFilter; }
    /// <summary>
    /// Text that does not parse as a number gives 0.
    /// </summary>
    static int GetItemCount(ListViewItem item) { int count; int.TryParse(item.SubItems[5].Text, out count); return count; }
    static bool IsBanItem(ListViewItem item) { return item.SubItems[7].Text.StartsWith("auto-banned"); }
    bool MatchesServerKind(WebServerInfo server) { return IncidentFilter == null || server.Kind == IncidentFilter; }
    static string BuildPortLabel(KeyValuePair<string, string> pair) { return pair.Key; }
    static string[] SplitPipeFields(string line) { return line.Split('|'); }
    /// <summary>
    /// For example "Title - 2 log(s)". With no logs it shows the server's hint in brackets.
    /// </summary>
    static string FormatServerTitle(WebServerInfo server) { return server.Title + (server.Logs.Count > 0 ? " - " + server.Logs.Count + " log(s)" : " - no access log (" + server.Hint + ")"); }
    static string TrimText(string text) { return text.Trim(); }
    static string TrimValue(string text) { return text.Trim(); }
    static bool IsNonEmptyText(string text) { return text.Length > 0; }
    static string GetSubItemValue(ListViewItem.ListViewSubItem subItem) { return subItem.Text; }
    /// <summary>
    /// Only visible modal forms other than this one count.
    /// </summary>
    bool IsOtherModalForm(Form form) { return !Object.ReferenceEquals(form, this) && form.Visible && form.Modal; }
    /// <summary>
    /// The program clause is added only when Program is non-empty and not "Any". For example, a
    /// Program ending in "app.exe" gives "\"Name\" (program app.exe)".
    /// </summary>
    static string FormatRuleWithProgram(FwRule rule) { return "\"" + rule.Name + "\"" + (!(!string.IsNullOrEmpty(rule.Program) && rule.Program != "Any") ? "" : " (program " + System.IO.Path.GetFileName(rule.Program) + ")"); }
    /// <summary>
    /// Clears CurrentRuleGroup before the refresh, so the ban list is redrawn without a group
    /// selection.
    /// </summary>
    void AddBanAndReset(string address, char kind, string note) {
      banStore.Add(address, kind, note);
      CurrentRuleGroup = null;
      RefreshBanList();
    }
    void AddBanAndRefresh(string address, char kind, string note) {
      banStore.Add(address, kind, note);
      RefreshBanList();
    }
    void RefreshRuleCache() { RuleMap.Refresh(); }
    void ReloadRuleCache() { RuleMap.Refresh(); }
    static bool IsProtectedRule(FwRule rule) { return global::WebFilter.OutboundLockdown.IsLockdownRule(rule.Name); }
    void RefreshRules() { RuleMap.Refresh(); }
    static string DescribeRule2(FwRule rule) { return "  \"" + rule.Name + "\" (" + (rule.Dir == "Out" ? "outbound" : "inbound") + (rule.Enabled == "Yes" ? "" : ", switched off") + ")"; }
    static bool HasRuleName(FwRule rule) { return rule.Name != null; }
    static string GetRuleName(FwRule rule) { return rule.Name; }
    void AddBanAndUpdateView(string address, char kind, string note) { banStore.Add(address, kind, note); RefreshBanList(); }
    void RefreshRuleList2() { RuleMap.Refresh(); }
    void AddBanOnly(string address, char kind, string note) { banStore.Add(address, kind, note); }
    /// <summary>
    /// Finds rules that exist more than once under the same FirewallHelper key. It groups those
    /// duplicate sets by rule name, skipping empty, "@" and "ms-resource" names. PortCount is the
    /// total number of rules, MaxPort the number of extra copies, and Label the distinct
    /// directions. For example, one key set of 3 inbound and one of 2 outbound under "App" gives
    /// PortCount 5, MaxPort 3 and Label "In/Out". The groups are sorted by MaxPort, largest first.
    /// </summary>
    void GroupRulesByName() {
      GroupingState state = new GroupingState();
      state.owner = this;
      List<FwRule> rules = FirewallRules.List();
      List<IGrouping<string, FwRule>> repeated = rules.GroupBy(global::Firewall.FirewallHelper.GetRuleKey).Where(delegate (IGrouping<string, FwRule> g) { return g.Count() > 1; }).ToList();
      state.groups = repeated.GroupBy(delegate (IGrouping<string, FwRule> g) { return g.First().Name; }).Where(delegate (IGrouping<string, IGrouping<string, FwRule>> g) { return !string.IsNullOrEmpty(g.Key) && !g.Key.StartsWith("@") && g.Key.IndexOf("ms-resource", StringComparison.OrdinalIgnoreCase) < 0; })
        .Select(delegate (IGrouping<string, IGrouping<string, FwRule>> g) { return new AppGroup { Address = g.Key, PortCount = g.Sum(delegate (IGrouping<string, FwRule> s) { return s.Count(); }), MaxPort = g.Sum(delegate (IGrouping<string, FwRule> s) { return s.Count() - 1; }), Label = string.Join("/", g.Select(delegate (IGrouping<string, FwRule> s) { return s.First().Dir; }).Distinct().ToArray()) }; })
        .OrderByDescending(delegate (AppGroup v) { return v.MaxPort; }).ToList();
      // The summary is shown on the UI thread through state.Run.
      BeginInvoke(new Action(state.Run));
    }
    static bool CountAttempts(IGrouping<string, FwRule> group) { return group.Count() > 1; }                                                    // two or more identical rules
    static string BuildGroupLabel(IGrouping<string, FwRule> group) { return group.First().Name; }
    static bool CountAttempts(IGrouping<string, IGrouping<string, FwRule>> group) { return !string.IsNullOrEmpty(group.Key) && !group.Key.StartsWith("@") && group.Key.IndexOf("ms-resource", StringComparison.OrdinalIgnoreCase) < 0; }     // real names only
    /// <summary>
    /// Same projection as the inline delegate in GroupRulesByName.
    /// </summary>
    static AppGroup BuildGroupLabel(IGrouping<string, IGrouping<string, FwRule>> group) { return new AppGroup { Address = group.Key, PortCount = group.Sum(delegate (IGrouping<string, FwRule> s) { return s.Count(); }), MaxPort = group.Sum(delegate (IGrouping<string, FwRule> s) { return s.Count() - 1; }), Label = string.Join("/", group.Select(delegate (IGrouping<string, FwRule> s) { return s.First().Dir; }).Distinct().ToArray()) }; }
    static int GetGroupRuleCount(AppGroup group) { return group.MaxPort; }
    static int CountFailures(IGrouping<string, FwRule> group) { return group.Count(); }
    static int CountExtraRules(IGrouping<string, FwRule> group) { return group.Count() - 1; }
    static string CountGroup(IGrouping<string, FwRule> group) { return group.First().Dir; }
    /// <summary>
    /// Within each rule name, distinct program paths are grouped by NormalizeAppKey. Only paths for
    /// which ParseVersion returns a value are kept. A group needs at least two such paths. The
    /// newest becomes excludedProgram and the rest go to programs. For example, three versioned
    /// paths give one excluded path, two others, and Pid 3.
    /// </summary>
    void FindConflictingRules() {
      ConflictScan scan = new ConflictScan();
      scan.owner = this;
      List<FwRule> rules = FirewallRules.List();
      List<ConflictGroup> found = new List<ConflictGroup>();
      // Only user rules are grouped by name here. Unnamed rules, "@" resource names, the tool's
      // own "Quametix" rules and rules with an "Any" program are excluded before grouping.
      foreach (IGrouping<string, FwRule> byName in rules.Where(IsUserRule).GroupBy(GetRuleGroupKey)) {
        foreach (IGrouping<string, string> byApp in byName.Select(GetRuleProgram).Distinct().GroupBy(NormalizeAppKey)) {
          ConflictCheck check = new ConflictCheck();
          check.owner = scan;
          List<string> versions = byApp.Where(HasParsableVersion).ToList();
          // A single versioned path cannot conflict with anything, so it is skipped.
          if (versions.Count < 2) continue;
          // OrderByDescending is a stable sort, so equal versions keep the first path in input
          // order.
          check.excludedProgram = versions.OrderByDescending(ParseVersion).First();
          check.programs = versions.Where(check.IsDifferentFrom).ToArray();
          // A group is reported only when check.MatchesProgram accepts at least one rule of that
          // name; Occurrences holds that count.
          int matches = byName.Count(check.MatchesProgram);
          if (matches > 0) found.Add(new ConflictGroup { Name2 = byName.Key, Path = check.excludedProgram, Arguments = check.programs, Pid = versions.Count, Occurrences = matches });
        }
      }
      // Groups with the most matching rules come first.
      scan.entries = found.OrderByDescending(GetConflictCount).ToList();
      BeginInvoke(new Action(scan.Run));
    }
    static bool IsUserRule(FwRule rule) { return !string.IsNullOrEmpty(rule.Name) && !rule.Name.StartsWith("@") && !rule.Name.StartsWith("Quametix") && !IsAnyValue(rule.Program); }
    static string GetRuleGroupKey(FwRule rule) { return rule.Name; }
    static string GetRuleProgram(FwRule rule) { return rule.Program; }
    static bool HasParsableVersion(string path) { return ParseVersion(path) != null; }
    static int GetConflictCount(ConflictGroup group) { return group.Occurrences; }
    void AddBanAndRefreshGrid(string address, char kind, string note) { banStore.Add(address, kind, note); RefreshBanList(); }
    bool MatchesScope(FwRule rule) { return rule.AppliesTo(LastSelectedRule); }
    /// <summary>
    /// The hash is computed from the same rule list that is handed to ApplyRuleList, so both
    /// describe one snapshot.
    /// </summary>
    void RefreshRuleSummary() {
      RuleListApplier applier = new RuleListApplier();
      applier.owner = this;
      applier.rules = FirewallRules.List();
      applier.profile2 = ComputeRulesHash(applier.rules);
      this.BeginInvoke(new Action(applier.ApplyRuleList));
    }
    /// <summary>
    /// Sort key for the current column. Column 1 is zero-padded so text order matches numeric
    /// order, e.g. 42 gives "000042". Column 0 reduces every non-Block action to "Allow". Column 2
    /// and any unlisted index fall back to the name.
    /// </summary>
    string GetColumnText(FwRule rule) {
      int i = sortColumn;
      if (i == 0) return string.Equals(rule.Action, "Block", StringComparison.OrdinalIgnoreCase) ? "Block" : "Allow";
      else if (i == 1) return (rule.Num).ToString("D6");
      else if (i == 3) return DescribeRule(rule);
      else if (i == 4) return rule.Enabled ?? "";
      else if (i == 5) return rule.Profiles ?? "";
      else if (i == 6) return rule.Program ?? "";
      else if (i == 7) return rule.User ?? "";
      else return rule.Name ?? "";
    }
    static string GetRuleNameText(FwRule rule) { return rule.Name ?? ""; }
    static string GetRuleDirection(FwRule rule) { return rule.Dir ?? ""; }
    /// <summary>
    /// Puts a bold caption at x 20 and the value at x 155 on the same row. It returns the value
    /// label so the caller can update it later.
    /// </summary>
    Label AddDetailRow(string caption, string value, int top) {
      Label valueLabel;
      HeaderPanel.Controls.Add(new Label { Text = caption, Left = 20, Top = top, Width = 130, Font = new Font(Font, FontStyle.Bold) });
      HeaderPanel.Controls.Add(valueLabel = new Label { Text = value, Left = 155, Top = top, Width = 420 });
      return valueLabel;
    }
    void RefreshRuleMap() { RuleMap.Refresh(); }
    /// <summary>
    /// A ban with no expiry is treated as permanent.
    /// </summary>
    static bool IsPermanentBan(BanRecord ban) { return !ban.Expires.HasValue; }
    void RefreshConnections() {
      ConnectionRefresh refresh = new ConnectionRefresh();
      refresh.owner = this;
      refresh.connections = Connections.List();
      this.BeginInvoke(new Action(refresh.Load));
    }
    /// <summary>
    /// Intentionally does nothing when a column is clicked.
    /// </summary>
    static void OnEmptyColumnClick(object sender, ColumnClickEventArgs e) { }
    /// <summary>
    /// Lists connections and calls DnsCache.Host before handing the list to the loader on the UI
    /// thread.
    /// </summary>
    void RefreshDnsCache() {
      ConnectionsLoader loader = new ConnectionsLoader();
      loader.owner = this;
      loader.connections = Connections.List();
      DnsCache.Host("");
      this.BeginInvoke(new Action(loader.Load));
    }
    void OnRefreshEvents2(object sender, EventArgs e) { this.ProcessOwnerLookupQueue(); }
  }
}
