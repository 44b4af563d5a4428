/*
 * Builds the log page's network filter menu, the filter setters and a modal detail dialog for one
 * firewall event, plus small registry and text helpers. The destination, network and text setters
 * share LogFilterMode, LogFilterText and FilterProfile, and each one rebuilds the log view and
 * refreshes the breadcrumb label. An event handler reports how long ago the live feed last
 * delivered an event. When the feed goes silent, it restarts the feed and reloads bans on a
 * background thread. Preferences are read and written under one current-user registry key, and any
 * failure there is swallowed so a default is used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Firewall;
using App.Controls;
using App;

namespace WinFwView {
  public partial class MainForm : Form {

    /// <summary>The network filter menu: all networks, or pick from the firewall profiles, the
    /// adapters (also remembered ones that are not connected now) and the other end.</summary>
    ContextMenuStrip BuildContextMenu() {
      // One FilterMenuHandler holds the state shared by every item, and each item handler gets a
      // reference to it, so all clicks update the same lists and check marks.
      var menu = new FilterMenuHandler();
      menu.mainForm = this;
      var m = new ContextMenuStrip();
      // Adapters are refreshed before the profile and adapter queries below, so the menu lists
      // what is present when it opens.
      NetworkInfo.RefreshAdapters(true);      // current adapters and profiles
      m.Closing += KeepDropDownOpen;          // checkbox clicks update the menu but do not close it

      menu.groupMenuItems = new List<ToolStripMenuItem>();
      menu.adapterMenuItems = new List<ToolStripMenuItem>();
      menu.allGroupsItem = null;
      menu.allAdaptersItem = null;
      // The callbacks point back at the handler's own methods; refresh is called once at the end,
      // after every item exists, to set the first check marks.
      menu.refresh = menu.UpdateChecks;
      menu.onGroupSelected = menu.ToggleGroup;
      menu.onAdapterSelected = menu.ToggleAdapter;
      menu.allGroupsItem = new ToolStripMenuItem("All networks", null, menu.ClearGroups);
      m.Items.Add(menu.allGroupsItem);
      m.Items.Add(new ToolStripSeparator());

      var profileHeading = new ToolStripMenuItem("Firewall profile:");
      profileHeading.Enabled = false;
      m.Items.Add(profileHeading);
      List<string> profiles = NetworkInfo.GetNetworkCategories();
      foreach (string name in new string[] { "Domain", "Private", "Public" }) {
        var handler = new GroupFilterHandler();
        handler.menu = menu;
        // The key is "profile:" plus the name and is stored in Tag, so group items can be matched
        // back to their filter value.
        handler.groupName = "profile:" + name;
        bool present = profiles.Contains(name);
        // All three profiles are always listed; a profile with no network now can still be picked,
        // but it is labelled and greyed.
        ToolStripMenuItem it = new ToolStripMenuItem("    " + name + (present ? "" : "   (no network on this profile now)"), null, handler.OnClick);
        it.Tag = handler.groupName;
        if (!present) it.ForeColor = SystemColors.GrayText;
        menu.groupMenuItems.Add(it);
        m.Items.Add(it);
      }
      // With no category information, all three profiles show as absent, and this disabled note is
      // added below them.
      if (profiles.Count == 0) {
        var unavailable = new ToolStripMenuItem("    (profile info unavailable on this system - use adapters)");
        unavailable.Enabled = false;
        m.Items.Add(unavailable);
      }
      m.Items.Add(new ToolStripSeparator());

      var adapterHeading = new ToolStripMenuItem("Adapter:");
      adapterHeading.Enabled = false;
      m.Items.Add(adapterHeading);
      List<string> adapters = NetworkInfo.GetAdapterNames();
      menu.knownAdapters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (string name in adapters) {
        var handler = new AdapterMenuItem();
        handler.menu = menu;
        handler.groupName = "adapter:" + name;
        string category = NetworkInfo.GetNetworkCategory(name);
        // The category is appended only when it is non-empty; for example, adapter "Ethernet" on
        // the Private profile reads "    Ethernet   [Private]".
        ToolStripMenuItem it = new ToolStripMenuItem("    " + name + (category.Length > 0 ? "   [" + category + "]" : ""), null, handler.OnClick);
        it.Tag = handler.groupName;
        menu.groupMenuItems.Add(it);
        m.Items.Add(it);
        // Keys of listed adapters are kept case-insensitively, so the next loop can tell which
        // saved interface filters are not connected now.
        menu.knownAdapters.Add(handler.groupName);
      }
      // The list is materialised with ToList before items are added. Substring(8) drops the first
      // eight characters, the length of the "adapter:" prefix, to show just the name.
      foreach (string value in GetInterfaceFilters().Where(menu.IsUnlistedAdapter).ToList()) {
        var handler = new ConnectionMenuItem();
        handler.menu = menu;
        handler.groupName = value;
        ToolStripMenuItem it = new ToolStripMenuItem("    " + handler.groupName.Substring(8) + "   (not connected)", null, handler.OnClick);
        it.Tag = handler.groupName;
        menu.groupMenuItems.Add(it);
        m.Items.Add(it);
      }
      m.Items.Add(new ToolStripSeparator());

      var endHeading = new ToolStripMenuItem("Other end:");
      endHeading.Enabled = false;
      m.Items.Add(endHeading);
      menu.allAdaptersItem = new ToolStripMenuItem("    Anywhere", null, menu.ClearAdapters);
      m.Items.Add(menu.allAdaptersItem);
      string[][] ends = new string[][] {
        new string[] { "lan", "    LAN / private  (incl. VPN, multicast)" },
        new string[] { "internet", "    Internet" }
      };
      // Other-end items go into adapterMenuItems, not groupMenuItems, so they are checked
      // independently of profile and adapter picks; their Tag is the short key "lan" or
      // "internet".
      foreach (string[] end in ends) {
        var handler = new AdapterFilterHandler();
        handler.menu = menu;
        handler.adapterName = end[0];
        ToolStripMenuItem it = new ToolStripMenuItem(end[1], null, handler.OnClick);
        it.Tag = handler.adapterName;
        menu.adapterMenuItems.Add(it);
        m.Items.Add(it);
      }

      // Runs UpdateChecks now that all lists are filled, so the menu opens showing the current
      // filters.
      menu.refresh();
      return m;
    }

    /// <summary>Sets the destination filter. Values are joined by '|'; only a single valid value
    /// is kept as the filter.</summary>
    void ApplyDestFilter(string v) {
      // Only known scope names are kept, and duplicates collapse. For example, "lan" or "lan|lan"
      // sets the mode to "lan", while "lan|internet" yields two values and clears it. The current
      // text filter is then re-applied, so the view is rebuilt once, through ApplyNetFilter.
      string[] parts = (v ?? "").Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
      var values = new HashSet<string>(parts.Where(IsScopeName));
      LogFilterMode = values.Count == 1 ? values.First() : null;
      WriteRegistryString("LogDestFilter", LogFilterMode ?? "");
      ApplyNetFilter(LogFilterText);
    }

    void ApplyNetFilter(string v) {
      // An empty string is stored as null, so the breadcrumb treats "no search" and "empty search"
      // alike; the registry gets "" for null.
      LogFilterText = string.IsNullOrEmpty(v) ? null : v;
      WriteRegistryString("LogNetFilter", LogFilterText ?? "");
      RebuildLogView();
      RefreshFilterLabel();
      statusLabel.Text = "";
      // After filtering, navigation switches to the log page so the result is visible.
      SelectTreeNode("log");
    }

    /// <summary>Breadcrumb: shows why the log is filtered (local network and/or search).</summary>
    void RefreshFilterLabel() {
      if (StatusAutoBanLabel == null) return;
      // The breadcrumb exists only on the Log page; elsewhere its text is cleared and the clock
      // label is hidden.
      if (currentPage != "Log") { StatusAutoBanLabel.Text = ""; if (StatusClockLabel != null) StatusClockLabel.Visible = false; return; }
      var parts = new List<string>();
      if (FilterAdapter != null) parts.Add(FilterAdapter);
      if (FilterProfile != null) parts.Add(FilterProfile);
      if (LogFilterText != null || LogFilterMode != null) parts.Add(DescribeFilters());
      // For example, an adapter plus a text search gives "filter: <adapter> + <description>"; with
      // no parts the label is empty.
      StatusAutoBanLabel.Text = parts.Count > 0 ? "filter: " + string.Join(" + ", parts.ToArray()) : "";
      if (StatusClockLabel != null) StatusClockLabel.Visible = parts.Count > 0;
    }
    void ApplyTextFilter(string f) {
      // The value is stored lowercased and, unlike the other setters, is not written to the
      // registry.
      FilterProfile = string.IsNullOrEmpty(f) ? null : f.ToLowerInvariant();
      RebuildLogView();
      RefreshFilterLabel();
      statusLabel.Text = "";
    }

    /// <summary>Keeps the log pinned to its newest entry: clears the selection and scrolls the
    /// last line into view.</summary>
    void ScrollLogToEnd() {
      if (LogList == null) return;
      // The selection is cleared first, so no selected row holds the view away from the end.
      LogList.SelectedItems.Clear();
      if (LogList.Items.Count > 0) {
        LogList.EnsureVisible(LogList.Items.Count - 1);
        ((DoubleBufferedListView)LogList).ScrollToBottom();
      }
    }

    /// <summary>The log was written to: scroll to the end, unless saving, the log is hidden, or
    /// the notice came from the log list itself.</summary>
    internal void OnLogHandleChanged(IntPtr source) {
      try {
        // Any exception, such as reading the handle of a list being torn down, is swallowed so a
        // log notice never breaks the caller.
        if (IsSaving || LogList == null || !LogList.Visible) return;
        // Notices whose source is the list's own handle are ignored.
        if (source == LogList.Handle) return;
        ScrollLogToEnd();
      } catch { }
    }

    void UpdateLastEventStatus(object sender, EventArgs e) {
      // The watchdog runs off the UI thread: a frozen service must not freeze the window too.
      if (!IsSortDescending) {
        IsSortDescending = true;
        var poller = new Thread(PollFirewallLog);
        poller.IsBackground = true;
        poller.Start();
      }

      //// "last live line" shows whether the feed is still delivering
      double heard = (DateTime.UtcNow - firewallLog.LastEventUtc).TotalSeconds;
      // For example, 0.4 s shows "now", 45 s shows "45s" in goldenrod, 150 s shows "2m" in red,
      // and 7300 s shows "2h".
      StatusServiceLabel.Text = "last: " + (heard < 1 ? "now" : heard < 90 ? ((int)heard) + "s" : heard < 3600 ? ((int)(heard / 60)) + "m" : ((int)(heard / 3600)) + "h");
      StatusServiceLabel.ForeColor = heard > 90 ? Color.FromArgb(200, 0, 0) : heard > 30 ? Color.DarkGoldenrod : Color.Green;

      //// the feed has gone silent: re-subscribe (at most every 90s) and reload in the background
      if (heard > 90 && (DateTime.UtcNow - LastFeedEvent).TotalSeconds > 90) {
        LastFeedEvent = DateTime.UtcNow;
        try {
          // IsRemote is read before Restart, so the message describes the mode the feed was in. A
          // failed restart is swallowed, and the ban reload below still starts.
          bool remote=firewallLog.IsRemote; firewallLog.Restart();
          statusLabel.Text = (remote ? "re-synced the live log with the protection service" : "re-subscribed firewall watcher") + " (feed was silent " + (int)heard + "s)";
        } catch { }
        var reloader = new Thread(ReloadBans);
        reloader.IsBackground = true;
        reloader.Start();
      }
    }

    /// <summary>
    /// The status is gathered on the calling thread; BeginInvoke then queues Check on the form's UI
    /// thread.
    /// </summary>
    void RefreshServiceStatus(bool muted) {
      var watcher = new SecurityLogWatcher();
      watcher.muted = muted;
      watcher.mainForm = this;
      watcher.logStatus = FirewallLog.SecurityLogStatus(out watcher.isSecurityCheck);
      BeginInvoke(new Action(watcher.Check));
    }

    /// <summary>
    /// A protocol number of zero or less (not recorded) is treated like a port protocol, so ports
    /// are still shown.
    /// </summary>
    static bool UsesPorts(FwEvent ev) {
      return ev.ProtoNum<=0 || IpProtocolCatalog.IsPortProtocol(ev.ProtoNum);
    }

    /// <summary>
    /// ICMP keeps its type in SrcPort and its code in DstPort; number 58 (ICMPv6) selects the v6
    /// message texts. Other non-port protocols yield e.g. ", protocol=47". Port protocols add ports
    /// only when at least one is nonzero.
    /// </summary>
    static string BuildPortDetails(FwEvent ev) {
      int n=ev.ProtoNum;
      if (n>0 && !IpProtocolCatalog.IsPortProtocol(n)) {
        if (IpProtocolCatalog.IsIcmpNumber(n)) { string ty=IpProtocolCatalog.IcmpMessageText(ev.SrcPort,n==58); return ", type="+ev.SrcPort+(ty.Length>0?" ("+ty+")":"")+", code="+ev.DstPort; }
        string name=IpProtocolCatalog.GetProtocolPurpose(n); return ", protocol="+n+(name.Length>0?" ("+name+")":"");
      }
      return ev.SrcPort>0 || ev.DstPort>0 ? ", sport="+ev.SrcPort+", dport="+ev.DstPort : "";
    }

    internal static string DescribeEvent(FwEvent ev) {
      // A recorded raw line is returned verbatim, and none of the fields below are used.
      if (!string.IsNullOrEmpty(ev.RawLine)) return ev.RawLine;
      string direction = string.Equals(ev.Direction, "Outbound", StringComparison.OrdinalIgnoreCase) ? "outgoing" : "incoming";
      // Events from a banned IP omit the rule name and end with "from banned IP".
      string backed = !ev.FromBannedIp ? ev.Rule + ", " + ev.Action + " " + direction + " " + ev.Protocol + " packet" : ev.Action + " " + direction + " " + ev.Protocol + " packet from banned IP";
      // The process is shown by file name only, followed by its service, or, failing that, its
      // script; an empty process or "-" adds nothing.
      return backed + ", src=" + ev.SrcIp + ", dst=" + ev.DstIp + BuildPortDetails(ev) + (string.IsNullOrEmpty(ev.Process)||ev.Process=="-"?"":"  (" + Path.GetFileName(ev.Process) + (!string.IsNullOrEmpty(ev.Service)?": "+ev.Service:!string.IsNullOrEmpty(ev.Script)?": "+ev.Script:"") + ")");
    }

    string GetRemoteAddress() {
      FwEvent ev = GetSelectedEvent();
      if (ev == null) return null;
      // If the source is a local, allowed or loopback address, the destination is taken as the
      // remote end; otherwise the source is.
      return _localIps.Contains(ev.SrcIp)||IsAllowedAddress(ev.SrcIp)||IsLoopbackAddress(ev.SrcIp) ? ev.DstIp : ev.SrcIp;
    }
    FwEvent GetSelectedEvent() {
      // Only the first selected row counts; a Tag that is not an FwEvent gives null.
      return LogList.SelectedItems.Count>0 ? LogList.SelectedItems[0].Tag as FwEvent : null;
    }
    string GetRemoteIp(FwEvent ev) { return _localIps.Contains(ev.SrcIp) || IsAllowedAddress(ev.SrcIp)||IsLoopbackAddress(ev.SrcIp) ? ev.DstIp : ev.SrcIp; }

    /// <summary>Remembered, typed preferences in the registry.</summary>
    static int ReadRegistryInt(string name, int fallback) {
      // Only integer values are accepted; a missing key, another value kind or any error returns
      // the fallback.
      try { using (var k=Registry.CurrentUser.OpenSubKey(@"Software\Quametix")) { if (k!=null) { object v=k.GetValue(name); if (v is int) return (int)v; } } } catch { }
      return fallback;
    }
    static string ReadRegistryString(string name,string fallback) {
      try { using (var k=Registry.CurrentUser.OpenSubKey(@"Software\Quametix")) { if (k!=null) { string v=k.GetValue(name) as string; if (v!=null) return v; } } } catch { }
      return fallback;
    }
    static void WriteRegistryInt(string name,int value) {
      try { using (var k=Registry.CurrentUser.CreateSubKey(@"Software\Quametix")) k.SetValue(name,value,RegistryValueKind.DWord); } catch { }
    }
    static void WriteRegistryString(string name,string value) {
      try { using (var k=Registry.CurrentUser.CreateSubKey(@"Software\Quametix")) k.SetValue(name,value??"",RegistryValueKind.String); } catch { }
    }
    static Size LoadLogDialogSize() {
      try { using (var k=Registry.CurrentUser.OpenSubKey(@"Software\Quametix")) {
        // A missing value reads as 0. Sizes below 440×300 (the dialog minimum) fall back to
        // 600×400, as does any read error.
        if (k!=null) { int w=(int)(k.GetValue("LogDlgW")??0), h=(int)(k.GetValue("LogDlgH")??0);
                       if (w>=440 && h>=300) return new Size(w,h); }
      } } catch { }
      return new Size(600,400);
    }
    static void SaveLogDialogSize(Size s) {
      try { using (var k=Registry.CurrentUser.CreateSubKey(@"Software\Quametix")) { k.SetValue("LogDlgW",s.Width,RegistryValueKind.DWord); k.SetValue("LogDlgH",s.Height,RegistryValueKind.DWord); } } catch { }
    }

    /// <summary>Location line for a remote: country + owning network. Shows "looking up" while
    /// the owner is not known yet.</summary>
    static string LookupLocation(string host, bool askServices = false) {
      // Returns null for empty, "-" or private addresses; the dialog's line list drops nulls.
      if (string.IsNullOrEmpty(host) || host=="-" || NetworkInfo.IsPrivateAddress(host)) return null;
      // With askServices set, the placeholder is returned without querying.
      if (askServices) return "Location:     (looking up...)";
      string owner = Whois.Owner(host, true), country = Whois.Country(host);
      // An empty owner means the lookup has not finished. "?" means the owner is unknown and is
      // left out; with no country either, the line reads "unknown".
      if (string.IsNullOrEmpty(owner)) return "Location:     (looking up...)";
      var parts = new List<string>();
      if (!string.IsNullOrEmpty(country)) parts.Add(country);
      if (owner != "?")  parts.Add(owner);
      return "Location:     " + (parts.Count > 0 ? string.Join("  ·  ", parts.ToArray()) : "unknown");
    }

    void ShowEventDetails(FwEvent ev) {
      var context = new DetailContext();
      context.mainForm = this;
      context.host = GetRemoteIp(ev);
      var size = LoadLogDialogSize();
      var closer = new ClosingHandler();
      closer.resolver = context;
      var f=new Form();
      f.Text = "Log Display"; f.Width = size.Width; f.Height = size.Height;
      f.MinimumSize = new Size(440, 300);      // never so small that the packet text gets wrapped into mush
      f.StartPosition = FormStartPosition.CenterParent;
      f.FormBorderStyle = FormBorderStyle.Sizable; f.MaximizeBox = true; f.MinimizeBox = false;
      closer.form = f;
      try {
      var layout = new DetailLayout();
      layout.closer = closer;
      layout.resolver = context;
      // The current size is saved when the dialog closes, and LoadLogDialogSize restores it next
      // time.
      closer.form.FormClosing += closer.SaveWindowSize;
      //// details: a header strip of fields on top, the rule output below - selectable
      closer.form.Font = DialogFrame.Body; closer.form.BackColor = Color.White; closer.form.ForeColor = DialogFrame.TextColor;
      layout.panel = new Panel { Dock=DockStyle.Top, Height=56 };
      Action<string,string,int> field = layout.AddInfoLabels;
      // The last argument is the label's horizontal position in the header strip.
      field("Time:", ev.Time.ToString("yyyy/MM/dd HH:mm:ss"), 20);
      field("Direction:", ev.Direction, 210);
      field("Protocol:", ev.Protocol, 320);
      field("Packet was:", ev.Action , 420);
      layout.resultBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical,
                          Font = new Font("Consolas", 9f), BackColor = Color.White };
      // Optional lines (ICMP, service, location, script) are null when not applicable and are
      // filtered out before joining with CRLF.
      layout.resultBox.Text = string.Join("\r\n", new string[] {
        DescribeEvent(ev), "",
        "Rule:         " + ev.Rule + (ev.WinFilter != null
          ? "\r\n              (NO rule matched this packet, so the profile's default - block - applied.\r\n               Windows calls this filter \"" + ev.WinFilter + "\". To allow or block it explicitly use 'Make rule'.)" : ""),
        "Action:       " + ev.Action + "", "Direction:    " + ev.Direction,
        "Protocol:     " + ev.Protocol + (ev.ProtoNum<=0 ? ev.DstPort>0 ? "  (Windows did not record TCP or UDP for this packet - typical for traffic\r\n               that arrives through Routing and Remote Access NAT; with port " + ev.DstPort + " it is almost certainly " + (ev.DstPort==53||ev.DstPort==123||ev.DstPort==161||ev.DstPort==500||ev.DstPort==4500 ? "UDP" : "TCP") + ")" : "" : "  (IP protocol " + ev.ProtoNum + (IpProtocolCatalog.GetProtocolPurpose(ev.ProtoNum).Length > 0 ? " - " + IpProtocolCatalog.GetProtocolPurpose(ev.ProtoNum) : "") + ")"),
        "Source:       " + ev.SrcIp + (UsesPorts(ev) && ev.SrcPort>0 ? " : " + ev.SrcPort : ""),
        "Destination:  " + ev.DstIp + (UsesPorts(ev) && ev.DstPort>0 ? " : " + ev.DstPort : ""),
        IpProtocolCatalog.IsIcmpNumber(ev.ProtoNum) ? "ICMP:         type " + ev.SrcPort + (IpProtocolCatalog.IcmpMessageText(ev.SrcPort, ev.ProtoNum==58).Length>0 ? " (" + IpProtocolCatalog.IcmpMessageText(ev.SrcPort, ev.ProtoNum==58) + ")" : "") + ", code " + ev.DstPort : null,
        "External IP:  " + context.host,
        LookupLocation(context.host, false),
        "Process:      " + NtPath.ToDos(ev.Process) + (ev.Pid > 0 ? "  (PID " + ev.Pid + ")" : ""),
        string.IsNullOrEmpty(ev.ServiceInfo) ? null : "Service:      " + ev.ServiceInfo.Replace("; ", "\r\n              "),
        DescribeScript(ev),
        "Layer:        " + MessageResolver.ResolveMessage(ev.LayerName),
        "Rule id:      " + ev.FilterId,
        "",
        "(Windows records connections, not packet contents - no raw packet data is available.)"
      }.Where(IsNotNull).ToArray());
      // While the owner is still pending, a background thread runs layout.WaitForLookup; being a
      // background thread, it does not keep the process alive.
      if ((LookupLocation(context.host, false) ?? "").EndsWith("(looking up...)")) {
        var looker = new Thread(layout.WaitForLookup);
        looker.IsBackground=true; looker.Start();
      }
      // The action bar: what the user can do with this connection, where it is right there.
      ActionBar panel = DialogFrame.CreateBar();
      Func<string,Action,Button> pill = CreateActionButton;
      Button pillBan = pill("Ban IP", context.Resolve);
      Button pillWho = pill("Who is", context.Reset);
      Button pillRule = pill("Make rule", closer.CloseAndReset);
      Button pillCopy = pill("Copy", layout.CopyText);
      Button close = new Button(); close.Text = "Close"; close.Width = 90; close.DialogResult = DialogResult.OK;
      closer.form.AcceptButton = close;
      panel.AddLeft(pillWho); panel.AddLeft(pillCopy);
      panel.AddRight(pillBan); panel.AddRight(pillRule); panel.AddRight(close);
      var pnTable = new Panel { Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(Theme.ScaleToPixels(20),Theme.ScaleToPixels(4),Theme.ScaleToPixels(20),Theme.ScaleToPixels(12)) };     // the rule text padded evenly left/right/bottom
      pnTable.Controls.Add(layout.resultBox);
      OptionCard doc = DialogFrame.CreateHeader("doc", closer.form.Text, "Everything Windows recorded about this log line - and what you can do.");
      doc.Height = doc.GetPreferredHeight(closer.form.ClientSize.Width);
      closer.form.Controls.Add(pnTable); closer.form.Controls.Add(layout.panel); closer.form.Controls.Add(doc); closer.form.Controls.Add(panel);
      DialogFrame.ApplyTheme(closer.form);
      // the window CANNOT be smaller than the header row + the action bar allow - its width included,
      int extra = doc.Height + panel.Height + Theme.ScaleToPixels(8) - 40;
      // The window height grows only when the default 600×400 was used, so a saved size is kept as
      // the user left it.
      if (extra>0) { closer.form.MinimumSize=new Size(closer.form.MinimumSize.Width,closer.form.MinimumSize.Height+extra); if (size==new Size(600,400)) closer.form.Height+=extra; }
      // otherwise the buttons would be pushed off the right edge of the wrapped bottom bar (and the
      // rule text would spread its width into nonsense trying to pay for them).
      closer.form.MinimumSize=new Size(Math.Max(closer.form.MinimumSize.Width,closer.form.Width-closer.form.ClientSize.Width+Math.Max(panel.MinWidth,530)),closer.form.MinimumSize.Height);
      if (closer.form.Width<closer.form.MinimumSize.Width) closer.form.Width=closer.form.MinimumSize.Width;
      DialogFrame.FitToScreen(closer.form);
      layout.resultBox.Select(0, 0);               // open with the top of the text, not half-selected
      // After the modal dialog closes, the selection is cleared and the log returns to its newest
      // line, as in ScrollLogToEnd.
      closer.form.ShowDialog(this);
      LogList.SelectedItems.Clear();
      if (LogList.Items.Count>0) { LogList.EnsureVisible(LogList.Items.Count-1); ((DoubleBufferedListView)LogList).ScrollToBottom(); }
      } finally {
        // The dialog is disposed even if building it throws partway.
        if (closer.form!=null) closer.form.Dispose();
      }
    }

    /// <summary>List with a "Copy address" item on the right-click menu, after "Who is this?".</summary>
    void AddCopyAddressMenu(ListView lv) {
      var handler = new AddressCopyHandler();
      handler.listView = lv;
      handler.mainForm = this;
      ContextMenuStrip menu = handler.listView.ContextMenuStrip;
      handler.copyMenuItem = new ToolStripMenuItem("Copy address");
      handler.copyMenuItem.Click += handler.CopyAddress;
      int at = 0;
      // The item goes right after "Who is this?", or at the top when that item is absent.
      for (int i = 0; i < menu.Items.Count; i++) if (menu.Items[i].Text == "Who is this?") { at = i + 1; break; }
      menu.Items.Insert(at, handler.copyMenuItem);
      // The enabled state is updated each time the menu opens, to match the current selection.
      menu.Opening += handler.UpdateEnabled;
    }

    static string ResolveDisplayName(string addr) {
      return string.IsNullOrEmpty(addr) ? null : NetworkInfo.FirstAddress(addr);
    }

    string ReadSelectedSubItem(ListView lv, int col) {
      return lv.SelectedItems.Count > 0 ? lv.SelectedItems[0].SubItems[col].Text : null;
    }

    string ReadSelectedSubItemText(ListView lv, int col) {
      return lv.SelectedItems.Count > 0 ? lv.SelectedItems[0].SubItems[col].Text : null;
    }

    /// <summary>Host part of a shown address.</summary>
    static string ResolveServiceName(string addr) {
      return string.IsNullOrEmpty(addr) ? null : NetworkInfo.HostOf(addr);
    }

    static void HookListKeyDown(ListView lv) {
      var handler = new KeyDownHandler();
      handler.listView = lv;
      handler.listView.KeyDown += handler.OnKeyDown;
    }

    void CopySelectedRowToClipboard(ListView lv) {
      if (lv.SelectedItems.Count > 0)
        Clipboard.SetText(string.Join("  ", lv.SelectedItems[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(GetSubItemText2)));
    }
  }
}
