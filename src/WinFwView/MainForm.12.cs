/*
 * Builds the per-adapter context menu, starts the form's timers, threads and optional services,
 * and carries each firewall event from arrival to the on-screen log, plus the outbound approval
 * queue. OnFirewallEvent enriches and filters each event, then BufferEvent adds it to the capped
 * LogEvents history and to BanEvents, which holds events not yet displayed. OnRefreshTick drains
 * BanEvents into the list every 200 ms, and RebuildLogView redraws from LogEvents when filters
 * change or the list was hidden. Both locks are always taken BanEvents first, then LogEvents. Held
 * outbound events wait in EventQueue (guarded by the SeenEvents lock) until ProcessOutboundQueue
 * prompts for one at a time and OnOutboundAnswered finishes a background approval.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        // ---- per-adapter details (addresses, gateway, DNS) with a right-click log filter --------

        ContextMenuStrip BuildAdapterMenu(TreeNode adapterNode)
        {
            var menu = new ContextMenuStrip();
            // The node's Name holds a ';'-separated address list. It is shown as-is when no live
            // adapter matches, and it is reused as the log filter below. A null Name gives an
            // empty array.
            var tag = (adapterNode.Name ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // The one control that belongs on the adapter itself: display-only, leaves the firewall untouched.
            var showItem = new ToolStripMenuItem("Show this adapter's traffic in the log");
            // The tick mirrors the node's check state. Toggling it only calls ShowAdapterInLog and
            // never touches firewall rules.
            showItem.Checked = adapterNode.Checked;
            showItem.CheckOnClick = true;
            showItem.ToolTipText = "Display only. Untick to HIDE this adapter's packets from the Log (e.g. loopback noise).\n" +
                "The firewall keeps allowing/blocking exactly as before; port-scan detection keeps running.";
            showItem.CheckedChanged += delegate
            {
                ShowAdapterInLog(adapterNode, showItem.Checked);
            };
            menu.Items.Add(showItem);
            string adapterName = adapterNode.Text;
            int sepAt = adapterName.IndexOf("  (");
            if (sepAt > 0) adapterName = adapterName.Substring(0, sepAt);

            // Any exception during enumeration leaves adapter null, which selects the fallback
            // branch that lists only the tag addresses.
            NetworkInterface adapter = null;
            try
            {
                foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
                    if (network.Name == adapterName) { adapter = network; break; }
            }
            catch { }

            // Only the live-adapter branch fills details. It decides whether "Copy all details"
            // appears and supplies the text passed to OpenAskAi.
            var details = new System.Text.StringBuilder();
            Font bold = new Font("Consolas", 9.5f);
            // Heading and info rows are added disabled, so they display as text but cannot be
            // clicked. Only headings get the Consolas font.
            Action<string> heading = delegate(string text)
            {
                var label = new ToolStripMenuItem(text); label.Enabled = false; label.Font = bold;
                menu.Items.Add(label);
            };
            Action<string, string> info = delegate(string label, string value)
            {
                // Labels are padded to 13 characters so values line up. For example, "  Address  "
                // (11 characters) gains two spaces.
                var item = new ToolStripMenuItem(label.PadRight(13) + value); item.Enabled = false;
                menu.Items.Add(item);
            };

            if (adapter == null)
            {
                heading("Addresses");
                foreach (string value in tag) info("  ", value);
            }
            else
            {
                string firewallProfile = NetworkInfo.GetNetworkCategory(adapter.Name);
                // Speed uses integer division: 2,500,000,000 bps shows "2 Gbps" and 100,000,000
                // shows "100 Mbps". A zero or negative speed adds nothing to the heading.
                string speed = adapter.Speed > 0
                    ? (adapter.Speed >= 1000000000L ? (adapter.Speed / 1000000000L) + " Gbps" : (adapter.Speed / 1000000L) + " Mbps")
                    : "";
                heading(adapter.Name + "  -  " + adapter.NetworkInterfaceType +
                    (firewallProfile.Length > 0 ? ", " + firewallProfile + " profile" : "") +
                    (speed.Length > 0 ? ", " + speed : ""));
                details.AppendLine(adapter.Name + " (" + adapter.Description + ")");

                IPInterfaceProperties properties = null;
                // If GetIPProperties throws, properties stays null and the menu shows only the
                // heading and the MAC row.
                try { properties = adapter.GetIPProperties(); } catch { }

                try
                {
                    byte[] mac = adapter.GetPhysicalAddress().GetAddressBytes();
                    // Bytes are printed as two-digit hex joined by '-'. An empty physical address
                    // adds no MAC row.
                    if (mac.Length > 0)
                    {
                        info("  MAC      ", string.Join("-", System.Linq.Enumerable.ToArray(
                            System.Linq.Enumerable.Select(mac, delegate(byte octet) { return octet.ToString("X2"); }))));
                    }
                }
                catch { }

                if (properties != null)
                {
                    // Despite its name, all holds only the IPv4 unicast addresses; ipv6 holds the
                    // IPv6 ones.
                    var all = new List<System.Net.NetworkInformation.UnicastIPAddressInformation>(
                        System.Linq.Enumerable.Where(properties.UnicastAddresses,
                            delegate(System.Net.NetworkInformation.UnicastIPAddressInformation addr)
                            { return addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork; }));
                    var ipv6 = new List<System.Net.NetworkInformation.UnicastIPAddressInformation>(
                        System.Linq.Enumerable.Where(properties.UnicastAddresses,
                            delegate(System.Net.NetworkInformation.UnicastIPAddressInformation addr)
                            { return addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6; }));

                    heading("IPv4");
                    if (all.Count == 0) { var item = new ToolStripMenuItem("  (none)"); item.Enabled = false; menu.Items.Add(item); }
                    foreach (var addr in all)
                    {
                        int bits = 0;
                        try
                        {
                            if (addr.IPv4Mask != null)
                            foreach (byte octet in addr.IPv4Mask.GetAddressBytes())
                                for (int bit = 0; bit < 8; bit++) if ((octet & (0x80 >> bit)) != 0) bits++;
                        }
                        catch { }
                        info("  Address  ", addr.Address + (bits > 0 ? "/" + bits : ""));
                    }

                    try
                    {
                        // Only IPv4 gateways and DNS servers are listed under this heading. Each
                        // loop has its own try, so a failure in one does not hide the others.
                        foreach (var gateway in properties.GatewayAddresses)
                            if (gateway.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                info("  Gateway  ", gateway.Address.ToString());
                    }
                    catch { }

                    try
                    {
                        foreach (var dns in properties.DnsAddresses)
                            if (dns.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                info("  DNS      ", dns.ToString());
                    }
                    catch { }
                    if (!string.IsNullOrEmpty(properties.DnsSuffix)) info("  Domain   ", properties.DnsSuffix);

                    heading("IPv6");
                    if (ipv6.Count == 0) { var item = new ToolStripMenuItem("  (none)"); item.Enabled = false; menu.Items.Add(item); }
                    foreach (var addr in ipv6)
                    {
                        string text = addr.Address.ToString();
                        // The zone index after '%' is dropped, so "fe80::1%12" becomes "fe80::1".
                        int scope = text.IndexOf('%'); if (scope >= 0) text = text.Substring(0, scope);
                        // Masking the first byte with 0xFE tests for fc00::/7. For example, 0xFD &
                        // 0xFE = 0xFC gives unique-local. Any address that is neither link-local
                        // nor in that range is labelled global.
                        string kind = addr.Address.IsIPv6LinkLocal ? "link-local"
                            : ((addr.Address.GetAddressBytes()[0] & 0xFE) == 0xFC ? "unique-local" : "global");
                        // A Random suffix origin appends ", temporary". If reading SuffixOrigin
                        // throws, kind stays as it was.
                        try { if (addr.SuffixOrigin == System.Net.NetworkInformation.SuffixOrigin.Random) kind += ", temporary"; } catch { }
                        info("  " + kind.PadRight(21), text);
                    }
                }
            }

            // Copy appears only when a live adapter was found. The text is captured now, so later
            // changes to the adapter are not reflected until the menu is rebuilt.
            if (details.Length > 0)
            {
                menu.Items.Add(new ToolStripSeparator());
                string copied = details.ToString();
                menu.Items.Add(new ToolStripMenuItem("Copy all details", null, delegate { try { Clipboard.SetText(copied); } catch { } }));
            }
            menu.Items.Add(new ToolStripMenuItem("Show log for this adapter only", null, delegate
            {
                // Other filters are cleared first, then the log is restricted to the node's Name,
                // which is the same ';' address list split above.
                ClearFilter();
                CustomFilter = adapterNode.Name;
            }));
            // In the fallback case this is an empty string, so the AI question carries no adapter
            // details.
            string question = details.ToString();
            menu.Items.Add(new ToolStripMenuItem("Ask AI about this adapter", null,
                delegate { OpenAskAi("Explain this network adapter in plain words: its addresses, network profile and firewall settings - is anything unusual or risky?", question); }));
            return menu;
        }

        private void InitializeBackgroundServices()
        {
            // IsNotifying makes the method run once; later calls return immediately.
            if (IsNotifying) return;
            IsNotifying = true;
            // One 200 ms UI timer drives both OnRefreshTick (log draining) and OnTick.
            StatusTimer = new System.Windows.Forms.Timer();
            StatusTimer.Interval = 200;
            StatusTimer.Tick += OnRefreshTick;
            StatusTimer.Tick += OnTick;
            StatusTimer.Start();

            statusLabel.Text = "starting...";
            ProblemReporter.StartCrashWatch(this, GetViewModeLabel, ClearFilter);
            StartBackgroundRefresh();
            new Thread(EnableAuditAndRefresh) { IsBackground = true }.Start();
            // statusLabel is written several times during startup and the last write wins. With
            // MCP enabled, its line replaces the viewer-mode or log-error text.
            if (!isAdministrator) statusLabel.Text = "Viewer mode (read-only) - run as administrator to make changes";
            try { firewallLog.Start(); }
            catch (Exception logErr) { statusLabel.Text = "log error: " + logErr.Message; }
            UpdateStatusLabels();
            FeedTimer = new System.Windows.Forms.Timer();
            FeedTimer.Interval = 3000;
            FeedTimer.Tick += UpdateLastEventStatus;
            FeedTimer.Start();
            // The reload runs on a background thread so startup does not block the UI.
            new Thread(ReloadAll2) { IsBackground = true }.Start();
            // The registry flag is written before the thread starts, so the rule reload runs once
            // per installation even if it later fails.
            if (isAdministrator && ReadRegistryInt("RebrandV1", 0) == 0)
            {
                WriteRegistryInt("RebrandV1", 1);
                new Thread(ReloadRulesSafely) { IsBackground = true }.Start();
            }
            // When ScanDone is 0, a visible window only sets IsQuietHours2. Otherwise
            // StartScanTimer runs, and it writes ScanDone itself.
            if (ReadRegistryInt("ScanDone", 0) == 0)
            {
                if (IsWindowShown) IsQuietHours2 = true; else StartScanTimer();
            }

            if (isAdministrator)
            {
                // The watch state is local but stays reachable through the NetworkAddressChanged
                // subscription. Its timer is created disarmed (Infinite due time and period) for
                // the handler to arm.
                var watch = new NetworkWatchState();
                new Thread(ApplyStartupFixes) { IsBackground = true }.Start();
                watch.RefreshTimer = new System.Threading.Timer(UpdateLanRulesSafely, null, Timeout.Infinite, Timeout.Infinite);
                NetworkChange.NetworkAddressChanged += watch.OnRefreshTick;
            }
            if (ReadRegistryInt("McpEnabled", 0) != 0)
            {
                ConfigureMcpServer();
                // A token is generated once and persisted, so restarts reuse it. Port defaults to
                // 8731 and host to 127.0.0.1.
                string token = ReadRegistryString("McpToken", "");
                if (string.IsNullOrEmpty(token)) { token = McpServer.NewToken(); WriteRegistryString("McpToken", token); }
                string mcpError = mcpServer.Start(ReadRegistryInt("McpPort", 8731), token, ReadRegistryString("McpHost", "127.0.0.1"));
                if (mcpError != null) statusLabel.Text = "AI access: " + mcpError;
                // ApplyFirewallRule is called whether or not Start reported an error.
                ApplyFirewallRule();
                statusLabel.Text = mcpError != null ? "MCP server failed: " + mcpError
                                                    : "AI (MCP) server on " + mcpServer.BindHost + ":" + mcpServer.Port;
            }
        }

        private void StartScanTimer()
        {
            var context = new ScanTimerContext();
            context.Owner = this;
            WriteRegistryInt("ScanDone", 1);   // never again, whatever the user decides
            // ScanTimerContext holds the owner form and its own 4-second timer; all further work
            // happens in context.OnTick.
            context.StopTimer = new System.Windows.Forms.Timer();
            context.StopTimer.Interval = 4000;
            context.StopTimer.Tick += context.OnTick;
            context.StopTimer.Start();
        }

        private void OnFirewallEvent(FwEvent ev)
        {
            // The engine observes every event before any of the display filters below can drop it.
            engine.Observe(ev);
            // Script lookup applies only to plain events (Kind null) from a real process with PID
            // above 4. On a cache miss, resolution is queued and this event is shown without a
            // script name.
            if (ev.Kind == null && ev.Pid > 4 && !string.IsNullOrEmpty(ev.Process) && ev.Process != "-")
            {
                string path = TrafficMonitor.NormalizeProgram(ev.Process, ev.Pid);
                if (path != null)
                {
                    ScriptPackage script = ScriptResolver.TryGetCached(ev.Pid, path);
                    if (script != null) ev.Script = ScriptResolver.DisplayName(script);
                    else ScriptResolver.QueueResolve(ev.Pid, path);
                }
            }
            // Events dropped by these checks never reach the outbound queue, the recent log,
            // alerts or the buffers. The whitelist is locked because it is shared with other
            // threads.
            if (!MatchesAction(ev)) return;
            if (IsProtectionRunning && (IsLoopbackAddress(ev.SrcIp) || IsLoopbackAddress(ev.DstIp))) return;
            if (IsReportingEnabled && (IsAllowedAddress(ev.SrcIp) && IsAllowedAddress(ev.DstIp))) return;
            lock (WhitelistedAddresses)
            {
                if (WhitelistedAddresses.Contains(ev.SrcIp) || WhitelistedAddresses.Contains(ev.DstIp)) return;
            }
            // With the outbound guard on, a non-allowed outbound event from an undecided, unlocked
            // program is handled here. Trusted names are auto-healed. Otherwise, if no name-based
            // rule claims the event, it is queued once per normalized process, with up to three
            // parent processes attached.
            if (IsQuarantined && ev.Action != "Allowed" && string.Equals(ev.Direction, "Outbound", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(ev.Process) && ev.Process != "-"
                && !outboundGuard.IsDecided(ev.Process, ev.DstIp) && !IsProgramLocked(ev.Process))
            {
                if (outboundGuard.IsTrustedName(ev.Process)) outboundGuard.AutoHeal(ev.Process);
                else if (outboundGuard.FollowName(ev.Process, ev.DstIp, ev.Protocol, ev.DstPort, DnsCache.HostFresh) == null)
                {
                    bool seen;
                    lock (SeenEvents) seen = SeenEvents.Contains(QueueHelpers.NormalizeProcess(ev.Process));
                    if (!seen)
                    {
                        try { ev.Parents = ProcessTree.ParentsOf(ev.Pid, 3); } catch { }
                        QueueHelpers.TryEnqueueEvent(EventQueue, SeenEvents, ev);
                    }
                }
            }
            ev.Rule = RuleMap.Name(ev.FilterId);
            // An allowed event that matched the system rule, a pre-filter, or a rule that is not
            // path-blocked is shown simply as "(allowed)".
            if (ev.Action == "Allowed" && (ev.Rule == "(system)" || ev.Rule.IndexOf("pre-filter", StringComparison.OrdinalIgnoreCase) >= 0 || !IsPathBlocked(ev.Rule)))
                ev.Rule = "(allowed)";
            if (ev.Action != "Allowed" && (banStore.IsBanned(ev.SrcIp) || banStore.IsBanned(ev.DstIp)
                || ev.Rule != null && ev.Rule.StartsWith("Quametix Ban ", StringComparison.OrdinalIgnoreCase)))
                ev.FromBannedIp = true;
            // A non-allowed event whose rule is not path-blocked keeps its real rule in WinFilter
            // and is displayed as "Default block".
            if (ev.Action != "Allowed" && ev.Kind == null && !string.IsNullOrEmpty(ev.Rule) && !IsPathBlocked(ev.Rule))
            {
                ev.WinFilter = ev.Rule;
                ev.Rule = "Default block";
            }
            lock (_recentLock)
            {
                _recentLog.Add(ev.Time.ToString("yyyy-MM-dd HH:mm:ss") + "  " + DescribeEvent(ev));
                // The text history keeps the newest 2000 lines; at 2001 lines the oldest one is
                // removed.
                if (_recentLog.Count > 2000) _recentLog.RemoveRange(0, _recentLog.Count - 2000);
            }
            if (AlertService.Enabled && ev.Kind == null)
            {
                // Alerts match on the original rule name, so WinFilter is preferred over the
                // "Default block" relabel.
                try { AlertService.CheckRuleHit(ev.WinFilter ?? ev.Rule, ev); }
                catch { }
            }
            // Buffering comes last so the stored event already carries its rule, script and ban
            // flags.
            BufferEvent(ev);
        }

        private void BufferEvent(FwEvent ev)
        {
            // Locks are nested BanEvents then LogEvents, the same order RebuildLogView uses.
            // Reversing the order in either place risks a deadlock.
            lock (BanEvents)
            {
                lock (LogEvents)
                {
                    LogEvents.Add(ev);
                    // Trimming happens in batches. Reaching 32,001 entries removes the 2,001
                    // oldest, leaving 30,000, so most adds do no trimming at all.
                    if (LogEvents.Count > 32000) LogEvents.RemoveRange(0, LogEvents.Count - 30000);
                }
                BanEvents.Add(ev);
            }
        }

        private void OnRefreshTick(object sender, EventArgs e)
        {
            // Auto-update pauses while the list is visible and the user is saving, has selected
            // rows, has scrolled up, or IsShowAllowed is set. The state is kept in IsShowBlocked,
            // and RefreshPauseState runs on every change and on every paused tick.
            bool paused = LogList.Visible && (IsShowAllowed || IsSaving || LogList.SelectedItems.Count > 0 || !IsListAtBottom(LogList));
            if (paused != IsShowBlocked || paused)
            {
                IsShowBlocked = paused;
                RefreshPauseState();
            }
            if (paused)
            {
                lock (BanEvents)
                {
                    // While paused, only the newest 8000 undisplayed events are kept. Older ones
                    // leave the live list but remain in LogEvents for a rebuild.
                    if (BanEvents.Count > 8000) BanEvents.RemoveRange(0, BanEvents.Count - 8000);
                }
                return;
            }
            List<FwEvent> fresh;
            lock (BanEvents)
            {
                if (BanEvents.Count == 0) return;
                // The pending events are copied and cleared under the lock, so the list work below
                // runs without holding it.
                fresh = new List<FwEvent>(BanEvents);
                BanEvents.Clear();
            }
            // With the list hidden, nothing is drawn. IsPaintPending lets ScheduleLogRefresh
            // rebuild from LogEvents later, and the counter still advances.
            if (!LogList.Visible)
            {
                IsPaintPending = true;
                eventCount += fresh.Count;
                UpdateStatusLabels();
            }
            else
            {
                LogList.BeginUpdate();
                // Only events passing MatchesEvent are added, but eventCount counts every drained
                // event. Rows beyond 5000 are removed from the top.
                AddEvents(fresh.Where(MatchesEvent));
                while (LogList.Items.Count > 5000) LogList.Items.RemoveAt(0);
                LogList.EndUpdate();
                // After each batch the view scrolls to the newest row unless IsShowAllowed is set.
                if (!IsShowAllowed && LogList.Items.Count > 0)
                {
                    LogList.EnsureVisible(LogList.Items.Count - 1);
                    ((DoubleBufferedListView)LogList).ScrollToBottom();
                }
                eventCount += fresh.Count;
                UpdateStatusLabels();
            }
        }

        private ListViewItem CreateLogItem(FwEvent ev)
        {
            var item = new ListViewItem(new[] { DescribeEvent(ev), ev.Time.ToString("yyyy/MM/dd HH:mm:ss") });
            // The bold font is created once from the list font and shared by every highlighted
            // row.
            if (HeaderFont == null) HeaderFont = new Font(LogList.Font, FontStyle.Bold);
            if (ev.Kind == "ipsec")
            {
                // IPsec rows are red when failed, orange when weak and teal otherwise. Failed or
                // weak rows are bold, and only failures get image 1.
                item.ForeColor = ev.Failed ? Palette.BadColor : ev.Weak ? Color.DarkOrange : Color.FromArgb(0, 110, 130);
                if (ev.Failed || ev.Weak) item.Font = HeaderFont;
                item.ImageIndex = ev.Failed ? 1 : 0;
            }
            else
            {
                // Rows with a RawLine are orange and bold. Otherwise allowed rows are
                // good-coloured, dropped rows warn-coloured and everything else bad-coloured.
                item.ForeColor = ev.RawLine != null ? Color.DarkOrange
                    : ev.Action == "Allowed" ? Palette.GoodColor
                    : ev.Action == "Dropped" ? Palette.WarnColor : Palette.BadColor;
                if (ev.RawLine != null) item.Font = HeaderFont;
                item.ImageIndex = ev.Action == "Allowed" ? 0 : 1;
            }
            // The Tag links the row back to its event for later handlers.
            item.Tag = ev;
            return item;
        }

        private void RebuildLogView()
        {
            List<FwEvent> all;
            lock (BanEvents)
            {
                // BanEvents is cleared because the rebuild already includes everything in
                // LogEvents. Leaving it would add those events twice on the next tick.
                lock (LogEvents) all = new List<FwEvent>(LogEvents);
                BanEvents.Clear();
            }
            IsPaintPending = false;
            var shown = new List<FwEvent>();
            // The scan walks from newest to oldest and stops at 5000 matches, then reverses to
            // chronological order. With 12,000 matches among 30,000 events, the newest 5000
            // matches are shown.
            for (int index = all.Count - 1; index >= 0 && shown.Count < 5000; index--)
                if (MatchesEvent(all[index])) shown.Add(all[index]);
            shown.Reverse();
            LogList.BeginUpdate();
            LogList.Items.Clear();
            ClearGroups();
            AddEvents(shown);
            LogList.EndUpdate();
            ScrollLogToEnd();
        }

        private void ScheduleLogRefresh()
        {
            // IsLayoutDirty keeps more than one ResumeAutoRefresh from being queued at once. The
            // call is skipped while paused, while the list is hidden, or before the window handle
            // exists.
            if (!IsPaintPending || IsShowAllowed || IsLayoutDirty || LogList == null || !LogList.Visible || !IsHandleCreated) return;
            IsLayoutDirty = true;
            try { BeginInvoke(new Action(ResumeAutoRefresh)); }
            catch { IsLayoutDirty = false; }
        }

        private void ApplyAddressFilter(string address)
        {
            // An empty address or "-" clears the filter, and the line count is shown only while a
            // filter is active.
            FilterAdapter = string.IsNullOrEmpty(address) || address == "-" ? null : address;
            RebuildLogView();
            RefreshFilterLabel();
            statusLabel.Text = FilterAdapter != null ? LogList.Items.Count + " lines" : "";
        }

        private void FilterLogByAddress(string address)
        {
            address = (address ?? "").Trim();
            // Empty, "-" and placeholder values starting with "(" are rejected before the view
            // switches to the log.
            if (address.Length == 0 || address == "-" || address.StartsWith("("))
            {
                statusLabel.Text = "no address for this entry";
                return;
            }
            SelectTreeNode("log");
            ApplyAddressFilter(address);
            statusLabel.Text = LogList.Items.Count != 0
                ? LogList.Items.Count + " lines for " + address + " (allowed and blocked)"
                : "no log lines for " + address + " in this session yet - new ones appear as they come (Show all addresses: right-click the log)";
        }

        private void UpdateOutboundGuardState()
        {
            // The guard counts as on when any one of the domain, private or public profiles blocks
            // outbound traffic.
            IsQuarantined = OutboundGuard.IsProfileBlockingOutbound("domain") || OutboundGuard.IsProfileBlockingOutbound("private")
                || OutboundGuard.IsProfileBlockingOutbound("public");
            statusLabel.Text = IsQuarantined ? "outbound guard ON - will ask per program" : "outbound guard off";
        }

        private void ProcessOutboundQueue()
        {
            var context = new EventContext();
            context.Owner = this;
            // Nothing is shown while a prompt is open (IsClosing), while an elevated approval is
            // running (IsLanOnly), or when the guard is off.
            if (IsClosing || IsLanOnly || !IsQuarantined) return;
            int count;
            lock (SeenEvents) count = EventQueue.Count;
            // The pending-approval flag is consumed here, so it influences only this one
            // NextAction decision.
            bool pending = IsApprovalPending;
            IsApprovalPending = false;
            string act = DeviceStore.NextAction(DateTime.UtcNow, IsQuietHours(), count, pending);
            if (act == "summary") { ShowHeldSummary(); return; }
            if (act != "show") return;
            context.LogEvent = null;
            lock (SeenEvents) { if (EventQueue.Count > 0) context.LogEvent = EventQueue.Dequeue(); }
            if (context.LogEvent == null) return;
            FwEvent ev = context.LogEvent;
            // Rules are reloaded first so a decision made elsewhere counts. Each of the three
            // shortcuts removes the process from SeenEvents, which lets later events for it be
            // queued again.
            outboundGuard.ReloadIfChanged();
            if (outboundGuard.IsDecided(ev.Process, ev.DstIp))
            {
                QueueHelpers.RemoveProcess(SeenEvents, ev.Process);
                RefreshHeldPrograms();
                return;
            }
            if (outboundGuard.AdoptIfAllowed(ev.Process))
            {
                QueueHelpers.RemoveProcess(SeenEvents, ev.Process);
                RefreshHeldPrograms();
                return;
            }
            if (outboundGuard.FollowName(ev.Process, ev.DstIp, ev.Protocol, ev.DstPort, DnsCache.HostFresh) != null)
            {
                QueueHelpers.RemoveProcess(SeenEvents, ev.Process);
                return;
            }
            // IsClosing stays set while the prompt is on screen, which keeps re-entrant calls out;
            // finally always clears it.
            IsClosing = true;
            bool prompted = false;
            try
            {
                var approval = new OutboundApprovalContext();
                approval.Context = context;
                string pick = ShowOutboundPrompt(ev);
                var job = new OutboundDecision.DecisionData();
                job.Choice = pick;
                job.Program = OutboundGuard.NormalizePath(ev.Process) ?? "";
                job.Address = ev.DstIp ?? "";
                job.Name = DeviceName ?? "";
                // Protocol is kept only for TCP or UDP, the port is clamped to at least 0, and the
                // duration defaults to "always".
                job.Protocol = ev.Protocol == "TCP" || ev.Protocol == "UDP" ? ev.Protocol : "";
                job.Port = Math.Max(0, ev.DstPort);
                job.Duration = DeviceToken ?? "always";
                approval.Connection = job;
                // "ignore" is recorded directly. A known choice is applied in process when running
                // as administrator; without admin rights it goes to a background approval thread.
                if (pick == "ignore") outboundGuard.Ignore(ev.Process);
                else if (OutboundDecision.IsKnownChoice(pick) && isAdministrator)
                {
                    bool applied;
                    string portWarn;
                    string result = OutboundDecision.Apply(outboundGuard, approval.Connection, out applied, out portWarn);
                    if (result != null) statusLabel.Text = result;
                    if (portWarn != null)
                        MessageDialogs.Show(this, "Allow this name - not done:\n\n" + portWarn + "\n\nThe program stays blocked; Quametix asks again at its next connection.", "Outbound", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (OutboundDecision.IsKnownChoice(pick))
                {
                    // For the background path the process stays in SeenEvents, and IsLanOnly
                    // blocks further prompts until OnOutboundAnswered clears both.
                    prompted = true;
                    IsLanOnly = true;
                    string fileName = Path.GetFileName(approval.Connection.Program);
                    statusLabel.Text = "outbound: " + fileName + " - waiting for the administrator approval (Windows prompt)";
                    var approvalThread = new Thread(approval.Dispatch) { IsBackground = true, Name = "Quametix outbound approval" };
                    approvalThread.Start();
                }
                if (!prompted)
                {
                    QueueHelpers.RemoveProcess(SeenEvents, ev.Process);
                    RefreshHeldPrograms();
                }
            }
            finally { IsClosing = false; }
        }

        private void OnOutboundAnswered(FwEvent ev, OutboundDecision.DecisionData decision, int exitCode)
        {
            // Clearing IsLanOnly here reopens the queue. Rules are reloaded so the outcome of the
            // approval thread is seen before the held list is drained.
            IsLanOnly = false;
            try { outboundGuard.ReloadIfChanged(); } catch { }
            statusLabel.Text = OutboundDecision.DescribeOutcome(decision.Choice, Path.GetFileName(decision.Program), exitCode);
            QueueHelpers.RemoveProcess(SeenEvents, ev.Process);
            RefreshHeldPrograms();
        }

        private void ShowHeldSummary()
        {
            // Reloading and draining first means programs decided elsewhere are not counted in the
            // summary.
            outboundGuard.ReloadIfChanged();
            RefreshHeldPrograms();
            int count;
            lock (SeenEvents) count = EventQueue.Count;
            if (count == 0) return;
            string summary = count == 1 ? "1 program asked to go online during quiet hours" : count + " programs asked to go online during quiet hours";
            bool quiet = IsQuietHours();
            // The notification text depends on quiet hours. In both cases clicking it calls
            // OnHeldSummaryClicked.
            TrayAlerts.Notify("outheld", summary,
                quiet ? "They stay blocked. Click here to decide now - otherwise Quametix asks when quiet hours end."
                      : "Quametix now asks about each program once. Until you decide, they stay blocked.",
                ToolTipIcon.Info, OnHeldSummaryClicked);
            statusLabel.Text = summary + " - " + (quiet
                ? "click the notification (or the Programs card) to decide now, otherwise they are asked when quiet hours end"
                : "asked now, one after another");
        }

        private void OnHeldSummaryClicked()
        {
            int count;
            lock (SeenEvents) count = EventQueue.Count;
            if (count == 0) return;
            // Setting ShowLatched before ProcessOutboundQueue lets the user's click override the
            // quiet-hours hold in NextAction.
            DeviceStore.ShowLatched = true;
            ProcessOutboundQueue();
        }

        private void RefreshHeldPrograms()
        {
            // Held events for which IsEventHandled is true are drained; any exception is
            // swallowed.
            try { QueueHelpers.DrainEvents(EventQueue, SeenEvents, IsEventHandled); }
            catch { }
        }

        private static void OpenInExplorer(string path)
        {
            try
            {
                // An existing file is selected in Explorer. Otherwise its folder is opened if that
                // exists, and in all other cases nothing happens.
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else
                {
                    string folder = string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) Process.Start("explorer.exe", "\"" + folder + "\"");
                }
            }
            catch { }
        }

        private static string ReadFileDescription(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
                var parts = new List<string>();
                // Description and company are joined by "  -  ". Product name is used only when
                // both are missing, and a missing file or any error gives "".
                if (!string.IsNullOrEmpty(version.FileDescription)) parts.Add(version.FileDescription.Trim());
                if (!string.IsNullOrEmpty(version.CompanyName)) parts.Add(version.CompanyName.Trim());
                if (parts.Count == 0 && !string.IsNullOrEmpty(version.ProductName)) parts.Add(version.ProductName.Trim());
                return string.Join("  -  ", parts.ToArray());
            }
            catch { return ""; }
        }

        private static string GetSignatureStatus(string path, out bool signed)
        {
            signed = false;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
            try
            {
                string signer;
                // A successful Verify sets signed and returns the signer, or "valid
                // (catalog-signed)" when no signer name comes back.
                if (Signature.Verify(path, out signer))
                {
                    signed = true;
                    return string.IsNullOrEmpty(signer) ? "valid (catalog-signed)" : signer;
                }
            }
            catch { }
            try
            {
                // Fallback when Verify did not succeed: the embedded certificate's simple name, or
                // its Subject, is returned while signed stays false. A file with no embedded
                // certificate yields "".
                X509Certificate embedded = X509Certificate.CreateFromSignedFile(path);
                using (var certificate = new X509Certificate2(embedded))
                {
                    string name = certificate.GetNameInfo(X509NameType.SimpleName, false);
                    return string.IsNullOrEmpty(name) ? certificate.Subject : name;
                }
            }
            catch { return ""; }
        }
    }
}
