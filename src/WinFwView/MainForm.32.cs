/*
 * Runs the watched-ports part of the main form. A background poll turns new alerts and unlock
 * events from TrialStatus.Load() into tray notifications. For an unknown session, a dialog offers
 * "that's me" or ban-and-close-port, and a page lists recent sessions under a summary header.
 * PollWatchAlerts keeps two registry high-water marks in UTC ticks so each event notifies once,
 * plus a per-risk day stamp so a due review reminds at most once a day. BuildWatchPage has to run
 * first: RefreshWatchList, ActivateWatchedPage and GetSelectedConnection do nothing, or return
 * null, while SelectedRule is null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Firewall;
using App.Controls;
using App;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        #region Dialogs

        /// <summary>
        /// Shows a modal for one alert. The dialog closes with OK only when the chosen action
        /// reports success, so a cancelled confirmation or a failed save leaves it open for another
        /// choice.
        /// </summary>
        void ShowWatchedPortDialog(WatchService.AlertEntry event_)
        {
            RevealWindow(null);
            // Returns without a dialog when the form still cannot take focus after being revealed,
            // or when no alert was passed.
            if (!CanFocus || event_ == null) return;
            // Owner and country are looked up once and used both in the label and in the calls
            // behind the two buttons.
            var owner = Whois.Owner(event_.Ip, true);
            var country = Whois.Country(event_.Ip);
            using (var f = new Form { Text = "Watched port - " + ApprovalStore.PortLabel(event_.Port), ClientSize = new Size(560, 236), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false })
            {
                // Severity 3 or higher gives a red border and the Auto header kind; lower
                // severities get an amber border and Enabled.
                var icon = DialogFrame.Create(f, "eye", f.Text, event_.Text).WithHeaderKind(event_.Severity >= 3 ? Mode2.Auto : Mode2.Enabled).WithBorder(event_.Severity >= 3 ? Color.FromArgb(180, 0, 0) : Color.FromArgb(160, 90, 0));
                // The owner and country parts are left out when their strings are empty, and the
                // time is converted to local before it is formatted.
                f.Controls.Add(new Label { Left = 12, Top = 12, Width = 536, Height = 104, Text = "Address: " + event_.Ip + (owner.Length > 0 ? "  -  " + owner : "") + (country.Length > 0 ? ", " + country : "") + "   (" + DateTimeConvert.ToLocal(event_.Time).ToString("yyyy-MM-dd HH:mm") + ")" + "\n\nYes, that's me: Quametix remembers this network (" + ApprovalStore.NetworkOf(event_.Ip) + ") and does not ask again. Refused for an address with a record.\nNo: the address is banned, " + ApprovalStore.PortLabel(event_.Port) + " is closed to the internet (or switched to device approval when you have a registered phone) and an incident is opened (Pro)." });
                var yes = new Button { Text = "Yes, that's me", Left = 12, Top = 192, Width = 140, Height = 30 };
                var ban = new Button { Text = "No - ban + close port", Left = 160, Top = 192, Width = 170, Height = 30, ForeColor = Color.FromArgb(180, 0, 0) };
                var later = new Button { Text = "Later", Left = 448, Top = 192, Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { yes, ban, later });
                // CancelButton makes Escape act like Later, which closes the dialog with Cancel.
                f.CancelButton = later;
                icon.AddTrailingButtons(new Control[] { yes, ban, later });
                // Layout runs after all three buttons are registered with the frame, so it places
                // them together.
                icon.Layout();
                yes.Click += (sender, e) =>
                {
                    if (ConfirmOwnership(f, event_.Ip, owner)) f.DialogResult = DialogResult.OK;
                };
                ban.Click += (sender, e) =>
                {
                    if (BanSession(f, event_.Ip, event_.Port, owner, event_.Text)) f.DialogResult = DialogResult.OK;
                };
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Saves the address's network as the user's own. It returns false on three paths:
        /// BlockIfViewerMode, a refusal from ValidateOwnAddress (whose out message is shown), or a
        /// failed save. On success the status bar shows NetworkOf(ip).
        /// </summary>
        bool ConfirmOwnership(IWin32Window owner, string ip, string ownerName)
        {
            if (BlockIfViewerMode()) return false;
            // IsAddressBanned is passed as a delegate, and the resulting history is what
            // ValidateOwnAddress judges the address by.
            var host = ApprovalStore.DescribeRiskHistory(ip, IsAddressBanned);
            string home;
            if (!ApprovalStore.ValidateOwnAddress(ip, host, out home))
            {
                MessageDialogs.Show(owner, home, "That's me", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // A null owner name falls back to a Whois lookup, while an empty string is stored as
            // given.
            if (!ApprovalStore.AddOwnNetwork(ip, ownerName ?? Whois.Owner(ip), CurrentUser))
            {
                MessageDialogs.Show(owner, "Not saved - " + ApprovalStore.WatchedPortsPath + " is locked or not readable.", "That's me", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            statusLabel.Text = "confirmed as yours: " + ApprovalStore.NetworkOf(ip);
            // The list is refreshed only once the page exists.
            if (SelectedRule != null) RefreshWatchList();
            return true;
        }

        /// <summary>
        /// Bans the address and closes or restricts the port after confirmation. The return value
        /// is the result of the port change only; the ban and the incident do not affect it.
        /// </summary>
        bool BanSession(IWin32Window owner, string ip, int port, string ownerName, string program)
        {
            if (BlockIfViewerMode()) return false;
            // deviced is true when any loaded device passes GetLoginCount. It picks both the
            // wording of the question and which port mode is applied.
            var deviced = ApprovalStore.LoadDevices().Any(GetLoginCount);
            // The incident sentence is added only under the same feature-and-logging condition
            // that guards the incident below. Any answer but OK returns false with nothing
            // changed.
            if (MessageDialogs.ShowWithDetails(owner, "Ban " + ip + " and close " + ApprovalStore.PortLabel(port) + "?\n\n" + (deviced ? "The port is switched to device approval: closed to the internet, your registered phones can still unlock it." : "Only this computer's LAN and VPN networks can reach it afterwards (you can switch to device approval later).") + (!LicenseManager.HasFeature("server") || !IncidentStore.LoggingEnabled ? "" : "\n\nAn incident is opened (Incidents - DORA)."), "No - ban + close port", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, "Ban + close port") != DialogResult.OK) return false;
            // The ban is applied before the port change, so it stays in place even if the port
            // change fails.
            BanAddressWithNote(ip, SeparatorChar, "Unknown session on watched port " + ApprovalStore.PortLabel(port) + " - banned by the administrator");
            // Without devices the port is closed via ApplyPortMode. With devices it goes to device
            // approval, using the first configured device port's GetPortNumber, or 8 when
            // LoadDevicePorts is empty.
            var stop = !deviced ? ApplyPortMode(owner, port, ownerName, false) : ApplyDeviceApproval(owner, new List<int> { port }, ownerName, ApprovalStore.LoadDevicePorts().Select(GetPortNumber).DefaultIfEmpty(8).First(), false);
            try
            {
                // Any exception from opening the incident is swallowed so it cannot change the
                // result; a null program becomes an empty string.
                if (LicenseManager.HasFeature("server") && IncidentStore.LoggingEnabled) IncidentStore.OpenIncident("access", "Unauthorised access", "Unknown remote session on " + ApprovalStore.PortLabel(port) + " from " + ip, "Quametix on " + Environment.MachineName, CurrentUser, (program ?? "") + " - the administrator answered \"not me\": address banned, port " + (deviced ? "switched to device approval" : "closed to the internet"));
            }
            catch { }
            if (SelectedRule != null) RefreshWatchList();
            return stop;
        }

        #endregion

        #region Background

        /// <summary>
        /// Watched-port sessions and device unlocks, with one notification each, and a reminder of an accepted risk that is due its review.
        /// </summary>
        void PollWatchAlerts()
        {
            // When no tray is attached nothing is read or written, so the marks stay put and
            // events wait for a later poll.
            if (!TrayAlerts.Attached) return;
            var state = TrialStatus.Load();
            long seen, unlocks;
            // A missing or unparsable registry value leaves the mark at 0.
            long.TryParse(ReadRegistryString("WatchAlertSeen", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out seen);
            long.TryParse(ReadRegistryString("WatchUnlockSeen", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out unlocks);
            // The marks are clamped to 12 hours ago. For example, with a stored mark of 0 on a
            // first run, only events from the last 12 hours notify, and older ones are never
            // shown.
            var floor = DateTime.UtcNow.AddHours(-12).Ticks;
            seen = Math.Max(seen, floor);
            unlocks = Math.Max(unlocks, floor);
            // The new marks start from the clamped values and are written back only if they grow.
            var newSeen = seen;
            var newUnlocks = unlocks;
            if (state != null)
            {
                // Events are notified in time order. The strict greater-than skips the event whose
                // tick equals the stored mark, since that one was already shown.
                foreach (var event_ in state.Alerts.Where(a => a.Time.Ticks > seen).OrderBy(GetAlertTime))
                {
                    newSeen = Math.Max(newSeen, event_.Time.Ticks);
                    // Kinds unknown, record and nogrant get a click that opens the dialog; other
                    // alerts open the watched view for the IP, or for the port label when there is
                    // no IP.
                    var unknown = event_.Kind == "unknown" || event_.Kind == "record" || event_.Kind == "nogrant";
                    // For kind "unknown" with severity 3 the title is "Was that you? Watched port
                    // …", because the unknown prefix wins over "HIGH - ". Kinds starting with
                    // "unlock-" are titled "Device approval".
                    var title = (event_.Kind == "unknown" ? "Was that you? " : event_.Severity >= 3 ? "HIGH - " : "") + (event_.Kind.StartsWith("unlock-") ? "Device approval" : "Watched port " + ApprovalStore.PortLabel(event_.Port));
                    var body = event_.Text;
                    // Whois enrichment runs only when the alert has no owner but has an IP. Each
                    // occurrence of the IP in the text becomes "ip (owner, country)", with empty
                    // parts dropped.
                    if (event_.Owner.Length == 0 && event_.Ip.Length > 0)
                    {
                        var owner = Whois.Owner(event_.Ip);
                        var country = Whois.Country(event_.Ip);
                        if (owner.Length > 0 || country.Length > 0) body = body.Replace(event_.Ip, event_.Ip + " (" + string.Join(", ", new[] { owner, country }.Where(HasLength).ToArray()) + ")");
                    }
                    // Severity 3 or higher uses the error icon. The lambda captures this
                    // iteration's event, so each click opens its own alert.
                    TrayAlerts.Notify("watch", title, body + (unknown ? " Click: Yes, that's me / No - ban + close port." : ""), event_.Severity >= 3 ? ToolTipIcon.Error : ToolTipIcon.Warning, unknown ? (Action)(() => ShowWatchedPortDialog(event_)) : CreateOpenAction("watched", event_.Ip.Length > 0 ? event_.Ip : ApprovalStore.PortLabel(event_.Port)));
                }
                // Unlock events use their own mark, independent of the alert mark.
                foreach (var event_ in state.Unlocks.Where(a => a.Time.Ticks > unlocks).OrderBy(GetTimestamp))
                {
                    newUnlocks = Math.Max(newUnlocks, event_.Time.Ticks);
                    if (event_.Kind == "blocked")
                    {
                        TrayAlerts.Notify("watch", "Phone blocked: " + event_.Device, event_.Text, ToolTipIcon.Info, CreateOpenAction("watched", event_.Device));
                    }
                    else if (event_.Kind == "upgrade")
                    {
                        TrayAlerts.Notify("watch", "Device approval was upgraded", "Please confirm " + event_.Device + "'s key once: Inbound > Device approval... > Confirm.", ToolTipIcon.Warning, ShowTcpConnections);
                    }
                    else
                    {
                        // Severity 2 or higher adds the unusual-country note and a warning icon.
                        // The address is masked and the end time is shown as local HH:mm.
                        TrayAlerts.Notify("watch", "🔓 " + event_.Device + " unlocked " + DeviceApprovalService.DescribePorts(event_.Ports), event_.Device + " unlocked " + DeviceApprovalService.DescribePorts(event_.Ports) + " for " + ApprovalStore.MaskAddress(event_.Ip) + " until " + DateTimeConvert.ToLocal(event_.Until).ToString("HH:mm") + (event_.Severity >= 2 ? " - from an UNUSUAL country (" + event_.Country + ")" : ""), event_.Severity >= 2 ? ToolTipIcon.Warning : ToolTipIcon.Info, CreateOpenAction("watched", event_.Device));
                    }
                }
            }
            if (newSeen > seen) WriteRegistryString("WatchAlertSeen", newSeen.ToString(CultureInfo.InvariantCulture));
            if (newUnlocks > unlocks) WriteRegistryString("WatchUnlockSeen", newUnlocks.ToString(CultureInfo.InvariantCulture));
            // Today's local date is the stamp that limits each review reminder to one a day.
            var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            foreach (var rule in ApprovalStore.ActiveRisks(ApprovalStore.CachedAcceptedRisks(), DateTime.UtcNow))
            {
                // The key combines protocol and port, with HitCount used as the port as PortLabel
                // shows. The stamp is written only when Notify returns true, so a refused
                // notification is tried again on the next poll.
                var key = "WatchReview_" + rule.Protocol + rule.HitCount;
                if (ReadRegistryString(key, "") != today && TrayAlerts.Notify("watch", "Accepted risk: " + ApprovalStore.PortLabel(rule.HitCount) + " - still needed?", ApprovalStore.RiskSummary(rule) + " Click to review it.", ToolTipIcon.Warning, CreateOpenAction("check", ApprovalStore.PortLabel(rule.HitCount)))) WriteRegistryString(key, today);
            }
        }

        #endregion

        #region Page

        void BuildWatchPage()
        {
            // The page is stored in SelectedRule right away, because the other page methods check
            // that field.
            var detail = SelectedRule = new ContentPanel();
            detail.Header.Title = "Watched ports";
            detail.Header.BackClicked += ToggleView;
            PillButton deviceApprovalButton = detail.AddChip("Device approval...", true, false);
            // The chips are kept in fields because RefreshWatchList sets the Selected state of
            // allowToggle and banButton.
            acceptButton = detail.AddChip("Accept + watch...", false, false);
            closePortButton = detail.AddChip("Close port...", false, false);
            allowToggle = detail.AddChip("That's me", false, false);
            banButton = detail.AddChip("Ban", false, false);
            ToolTips.SetToolTip(deviceApprovalButton, "Keep the port closed until your phone unlocks it");
            ToolTips.SetToolTip(acceptButton, "Leave the port open to everyone - every connection is watched");
            ToolTips.SetToolTip(closePortButton, "Only your network and VPN can reach the port");
            ToolTips.SetToolTip(allowToggle, "This connection was you - remember this network");
            ToolTips.SetToolTip(banButton, "Ban the address and close the port");
            askAiButton2 = detail.AddChip("Ask AI", false, false);
            detail.Notice.MultiSelect = false;
            // Five column widths summing to 100, matching the five subitems that RefreshWatchList
            // builds per row.
            detail.Notice.SetColumns(new[] { "Time", "Address", "Owner / Country", "Duration", "Device / Assessment" }, new[] { 15f, 22f, 20f, 11f, 32f }, new[] { "dim", "bold", "text", "text", "text" });
            DetailsBox = new RichTextBox { ReadOnly = true, BorderStyle = BorderStyle.None, DetectUrls = false, Font = Theme.GetCachedFont(9.75f, FontStyle.Regular), TabStop = false, BackColor = Color.White };
            detail.SetSideContent(DetailsBox);
            detail.SplitRatio = 0.42f;
            // Each Click goes to the handler named here; that handler, not the chip text, decides
            // what happens.
            detail.Notice.SelectedIndexChanged += OnActionRequested;
            detail.Notice.ContextMenuStrip = BuildContextMenu2();
            deviceApprovalButton.Click += OnSessionSelected;
            acceptButton.Click += OnHelpClicked;
            closePortButton.Click += OnClosePortClicked;
            allowToggle.Click += OnApproveClicked;
            banButton.Click += OnAcceptRiskClicked;
            askAiButton2.Click += OnAskAssistantClicked;
            mainSplit.Panel2.Controls.Add(detail);
        }

        ContextMenuStrip BuildContextMenu2()
        {
            var menu = new ContextMenuStrip();
            var who = menu.Items.Add("Who is this?", null, OnBlockAddressClicked);
            var filter = menu.Items.Add("Filter log for this address", null, OnUnblockAddressClicked);
            menu.Items.Add(new ToolStripSeparator());
            var ban = menu.Items.Add("Ban (and close the port)...", null, OnAcceptSessionRisk);
            var mine = menu.Items.Add("That's me (trust this network)", null, OnApproveSession);
            // Enabled states are worked out each time the menu opens. Ban needs a listening row
            // whose State is not "unknown", "That's me" needs any listening row, and with no
            // selection both are disabled.
            menu.Opening += (sender, e) =>
            {
                var row = GetSelectedConnection();
                ban.Enabled = row != null && row.IsListening && row.State != "unknown";
                mine.Enabled = row != null && row.IsListening;
            };
            return menu;
        }

        /// <summary>
        /// Returns the Tag of the first selected row, or null when the page is not built, nothing
        /// is selected, or the Tag is not a ConnectionSession.
        /// </summary>
        ConnectionSession GetSelectedConnection()
        {
            var page = SelectedRule == null ? null : SelectedRule.Notice;
            return page != null && page.SelectedItems.Count != 0 ? page.SelectedItems[0].Tag as ConnectionSession : null;
        }

        void ActivateWatchedPage()
        {
            if (SelectedRule == null) return;
            ShowPage2("Watched");
            RefreshWatchList();
        }

        /// <summary>
        /// Marks a port as an accepted, watched risk. The port and protocol come from the selected
        /// row, with PacketsIn as the port, or from PickPort; cancelling the picker returns.
        /// </summary>
        void AcceptAndWatch()
        {
            if (BlockIfViewerMode()) return;
            var row = GetSelectedConnection();
            int port;
            string protocol;
            if (row != null)
            {
                port = row.PacketsIn;
                protocol = row.Protocol;
            }
            else if (!PickPort("Accept + watch", out port, out protocol)) return;
            var accessName = ApprovalStore.PortName(port);
            var finding = new Finding(3, accessName + " on " + protocol + " port " + port + " allowed inbound from ANY address", "", "");
            // If a risk already exists for the same port and protocol, the finding reuses its
            // RuleName so the dialog works on that entry.
            var existing = ApprovalStore.CachedAcceptedRisks().FirstOrDefault(r => r.HitCount == port && r.Protocol == protocol);
            if (existing != null) finding = new Finding(3, existing.RuleName, "", "");
            var deviced = ApprovalStore.ClassifyPort(port, protocol, ApprovalStore.LoadDevicePorts(), null) == "device";
            // A device-approval port asks first because accepting opens it to every address;
            // cancelling leaves it unchanged.
            if (deviced && MessageDialogs.ShowWithDetails(this, ApprovalStore.PortLabel(port) + " is in device-approval mode. Accept + watch OPENS it to every address on the internet (device approval ends, phone grants end). Continue?", "Accept + watch", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, "Accept + watch") != DialogResult.OK) return;
            bool removed;
            // removed sends the user to device approval for this port and saves nothing; a null
            // result means the dialog was cancelled.
            var stop = ShowAcceptDialog(this, finding, existing, out removed);
            if (removed)
            {
                ShowDeviceApproval(port.ToString(CultureInfo.InvariantCulture), protocol);
                return;
            }
            if (stop == null) return;
            // The device port is reopened before the risk is saved, so if the save then fails the
            // mode change remains.
            if (deviced) ApplyPortMode(this, port, protocol, true);
            if (!ApprovalStore.AcceptRisk(stop))
            {
                MessageDialogs.Show(this, "Not saved - " + ApprovalStore.AcceptedRisksPath + " is locked or not readable.", "Accept + watch");
                return;
            }
            // Both the finding text and the matching "reachable from the INTERNET" text are
            // ignored so the scan stops reporting them, and then both views refresh.
            ScanIgnores.SaveIgnored(new[] { finding.Status, accessName + " on " + protocol + " port " + port + " is reachable from the INTERNET" }, true);
            RefreshScanView();
            RefreshWatchList();
        }


        /// <summary>
        /// Rebuilds rows and header from the saved state; does nothing before the page and its
        /// window handle exist.
        /// </summary>
        void RefreshWatchList()
        {
            var page = SelectedRule;
            if (page == null || !IsHandleCreated) return;
            DetailsTime = DateTime.UtcNow;
            var state = TrialStatus.Load();
            var accepted = ApprovalStore.CachedAcceptedRisks();
            var devicePorts = ApprovalStore.LoadDevicePorts();
            var devices = ApprovalStore.LoadDevices();
            var grants = ApprovalStore.LoadGrants();
            var moment = DateTime.UtcNow;
            // Open connections come first, then recent ones in reversed stored order, capped at
            // 400 rows in total.
            var recent = state == null ? new List<ConnectionSession>() : state.OpenConnections.Concat(state.RecentConnections.AsEnumerable().Reverse()).Take(400).ToList();
            var rows = new List<ListViewItem>();
            foreach (var entry in recent)
            {
                // Stored owner and host fields win; when they are empty, Whois runs on
                // ProcessName, the value shown in the Address column.
                var owner = entry.RemoteAddress.Length > 0 ? entry.RemoteAddress : Whois.Owner(entry.ProcessName);
                var country = entry.RemoteHost.Length > 0 ? entry.RemoteHost : Whois.Country(entry.ProcessName);
                // UDP shows "UDP", non-listening rows show "short", live rows show LastActivity
                // minus StartedAt plus "(open)", and ended rows show EndedAt minus StartedAt.
                var duration = entry.Protocol == "UDP" ? "UDP" : !entry.IsListening ? "short" : entry.UseCurrentTime ? ApprovalStore.FormatDuration(entry.LastActivity - entry.StartedAt) + " (open)" : ApprovalStore.FormatDuration(entry.EndedAt - entry.StartedAt);
                var when = DateTimeConvert.ToLocal(entry.StartedAt);
                // Today's sessions show HH:mm:ss, older ones MM-dd HH:mm. Retries of 3 or more
                // prefix ⚠, exactly 2 prefix !.
                var row = new ListViewItem(new[] { (when.Date == DateTime.Today ? when.ToString("HH:mm:ss") : when.ToString("MM-dd HH:mm")) + "  " + ApprovalStore.PortLabel(entry.PacketsIn), entry.ProcessName, string.Join(", ", new[] { owner, country }.Where(IsNonEmpty2).ToArray()), duration, (entry.Retries >= 3 ? "⚠ " : entry.Retries == 2 ? "! " : "") + entry.Error });
                row.Name = entry.Path;
                // The Tag is what GetSelectedConnection and the context menu read back.
                row.Tag = entry;
                row.ToolTipText = entry.ProcessName + " -> " + ApprovalStore.PortLabel(entry.PacketsIn) + "\n" + entry.Error + (entry.LocalAddress.Length > 0 ? "\nProgram: " + entry.LocalAddress : "");
                rows.Add(row);
            }
            // The window is the last 24 hours, counted in UTC ticks.
            var watchedAlerts = state == null ? 0 : state.Alerts.Count(a => a.Time.Ticks > moment.Ticks - TimeSpan.TicksPerDay);
            var recentGrants = state != null && state.Alerts.Any(a => a.Kind.StartsWith("unlock-") && a.Time.Ticks > moment.Ticks - TimeSpan.TicksPerDay);
            var watchedCount = accepted.Count(IsHostAlerted) + devicePorts.Count;
            var unlockCount = state == null ? 0 : state.OpenConnections.Count;
            page.Header.ChipText = FormatCount(watchedCount, "port watched", "ports watched") + " · " + FormatCount(unlockCount, "open session", "open sessions") + " · " + FormatCount(watchedAlerts, "alert", "alerts") + " (24 h)";
            // Colour priority: unlock alerts in the last day first, then any alerts, then anything
            // watched, and the danger colour when nothing is watched.
            page.Header.ChipColor = recentGrants ? Theme.HighlightColor : watchedAlerts > 0 ? Theme.SelectedColor : watchedCount > 0 ? Theme.AccentColor : Theme.DangerColor;
            var watching = new List<string>();
            foreach (var device in devicePorts)
            {
                var open = ApprovalStore.ActiveGrantsOnPort(grants, device.Port, moment);
                watching.Add(ApprovalStore.PortLabel(device.Port) + ": device approval - " + FormatCount(devices.Count, "phone", "phones") + ", " + (open.Count == 0 ? "closed to the internet now" : string.Join(", ", open.Select(FormatBanWithHost).ToArray())));
            }
            // Accepted risks on a device-approval port are skipped here, since that port already
            // has a line above.
            foreach (var accepted_ in accepted.Where(a => !devicePorts.Any(p => p.Port == a.HitCount)))
            {
                watching.Add(ApprovalStore.PortLabel(accepted_.HitCount) + ": accepted" + (accepted_.Enabled ? " + watched" : " (not watched)") + " - open to everybody, review " + DateTimeConvert.ToLocal(accepted_.ExpiresAt).ToString("yyyy-MM-dd") + (accepted_.IsExpired(moment) ? " (DUE)" : ""));
            }
            page.Header.BodyText = "Every allowed connection from the internet to a watched port: who, from where, how long - and whether it was a registered phone (device approval), an address a firewall allow rule whitelists (e.g. IPBan_GlobalWhitelist), a network you confirmed (\"that's me\") or unknown. An unknown session of a minute asks \"was that you?\". Right-click a row: Who is, Filter log, Ban, That's me." + (watching.Count > 0 ? "  " + string.Join("  ·  ", watching.ToArray()) : "  No port is watched yet - accept a risk or switch on device approval from a finding on the Security check page.") + (state == null || state.Relayer != "unsupported" ? "" : "  The Quametix relayer does not support device approval yet.") + (state != null && !state.Stale ? "" : "  (The protection service has not reported for a while.)") + (isAdministrator ? "" : " Viewer mode: changes need administrator rights.");
            page.Notice.SetItems(rows);
            // The empty-list text tells apart "nothing watched" from "watched but no connections".
            page.SetNotice(rows.Count > 0 ? "" : watchedCount == 0 ? "Nothing is watched yet." : "No connection from the internet to a watched port yet.");
            page.DetailVisible = true;
            page.LayoutChildren();
            ShowConnectionDetail();
            SetStatusText("Watched", FormatCount(watchedCount, "port", "ports") + " · " + FormatCount(recent.Count, "session", "sessions"));
            var detail = GetSelectedConnection();
            // With no row selected both chips show as selected; otherwise the "That's me" chip
            // depends on the row's State.
            allowToggle.Selected = detail == null || detail.State != "unknown";
            banButton.Selected = detail == null;
        }

        #endregion
    }
}
