/*
 * Renders the connection-details pane, the watch and device-approval report, local "who is"
 * answers and the privacy menu and dialog of the main window. ShowConnectionDetail writes details
 * for the selected connection, or the report from BuildWatchReport when none is selected. Both
 * read the approval stores and the watch status that TrialStatus.Load returns. ShowWhoIs answers
 * from the computer's own adapters with the help of SameAddress, AddressText and DescribeAddress,
 * and only falls back to StartWhois for an address that no adapter owns. The privacy menu and
 * dialog hand their per-item state to small holder objects whose handlers run later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        // machine's domain/workgroup membership

        void ShowConnectionDetail()
        {
            // The context carries the selected profile so that its MatchesProfile can filter the
            // alerts further down.
            var context = new ConnectionContext();
            context.Profile = GetSelectedConnection();
            // Nothing is drawn when the details box does not exist; the profile has already been
            // read at this point.
            var box = DetailsBox; if (box == null) return;
            // re-align the buttons with the selected connection
            if (allowToggle != null)
            {
                // That's me is offered for an empty selection and for any class other than
                // "unknown"; Ban is offered only when nothing is selected.
                bool canAllow = context.Profile == null || context.Profile.State != "unknown";
                bool canBan = context.Profile == null;
                // The buttons are set and re-laid out only when a value actually changes, so
                // refreshing the same selection does not redo the layout.
                if (allowToggle.Selected != canAllow || banButton.Selected != canBan)
                {
                    allowToggle.Selected = canAllow;
                    banButton.Selected = canBan;
                    SelectedRule.LayoutChildren();
                }
            }
            // The box is cleared first because everything below appends, and text from the
            // previous selection would otherwise remain.
            box.Clear();
            var titleFont = Theme.GetCachedFont(10.5f, FontStyle.Bold);
            var bodyFont = Theme.GetCachedFont(9.5f, FontStyle.Regular);
            var cur = context.Profile;
            if (cur != null)
            {
                box.SelectionFont = titleFont;
                // The title colour follows the retry count: 3 or more gives dark red, exactly 2
                // gives amber, and 0 or 1 gives the normal dark text colour. For example, Retries
                // = 4 gives dark red.
                box.SelectionColor = cur.Retries >= 3 ? Color.FromArgb(180, 0, 0) : cur.Retries == 2 ? Color.FromArgb(170, 100, 0) : Color.FromArgb(20, 34, 51);
                box.AppendText(ApprovalStore.PortLabel(cur.PacketsIn) + " - " + cur.ProcessName + "\n");
                box.SelectionFont = bodyFont;
                box.SelectionColor = Color.FromArgb(38, 49, 65);
                // A stored RemoteAddress is preferred; only when it is empty is Whois.Owner
                // consulted, and an empty answer from it is shown as "looking up...".
                string ownerNow = cur.RemoteAddress.Length > 0 ? cur.RemoteAddress : Whois.Owner(cur.ProcessName, true);
                string countryNow = cur.RemoteHost.Length > 0 ? cur.RemoteHost : Whois.Country(cur.ProcessName);
                box.AppendText("Owner / country: " + (ownerNow.Length > 0 ? ownerNow : "looking up...") + (countryNow.Length > 0 ? ", " + countryNow : "") + "\n");
                // The ending shows "still open" when UseCurrentTime is set, the end time when
                // IsListening is set, and otherwise reports a short connection with no session.
                box.AppendText("Started: " + DateTimeConvert.ToLocal(cur.StartedAt).ToString("yyyy-MM-dd HH:mm:ss")
                    + (cur.UseCurrentTime ? " - still open" : cur.IsListening ? ", ended " + DateTimeConvert.ToLocal(cur.EndedAt).ToString("HH:mm:ss") : " - a short connection, no session")
                    + (cur.IsEstablished ? " (first seen in the connection table)" : "") + "\n");
                // The four State strings "device", "known", "whitelisted" and "unknown" are
                // compared literally; any other value also prints "unknown".
                box.AppendText("Class: " + (cur.State == "device" ? "registered phone (" + cur.Owner + ")" : cur.State == "known" ? "confirmed network - " + cur.Owner : cur.State == "whitelisted" ? cur.Owner + " - a firewall allow rule lets exactly this address in, whatever the port mode (no alert; keep such rules to your own addresses)" : "unknown") + "\n");
                // The port mode is recomputed here from the current device ports and accepted
                // risks rather than taken from the profile, so it reflects any change made since
                // the connection was recorded.
                box.AppendText("Assessment: " + cur.Error + "\n"
                    + (cur.LocalAddress.Length > 0 ? "Program: " + cur.LocalAddress + "\n" : "")
                    + "Port mode: " + ApprovalStore.DescribeMode(ApprovalStore.ClassifyPort(cur.PacketsIn, cur.Protocol, ApprovalStore.LoadDevicePorts(), ApprovalStore.CachedAcceptedRisks())) + "\n");
                var ws = TrialStatus.Load();
                // With no watch data there are no alerts; otherwise the five most recent alerts
                // matching this connection are kept, ordered by GetAlertMoment.
                var lastAlerts = ws == null ? new List<WatchService.AlertEntry>() : ws.Alerts.Where(context.MatchesProfile).OrderByDescending(GetAlertMoment).Take(5).ToList();
                if (lastAlerts.Count > 0) box.AppendText("\nAlerts:\n" + string.Join("\n", lastAlerts.Select(FormatAlertLine).ToArray()) + "\n");
                // The guidance text is shown only for the "unknown" class, the same case in which
                // That's me is disabled above.
                if (cur.State == "unknown") box.AppendText("\nWas it you? Press That's me (refused for an address with a record). If not: Ban - it bans the address and closes the port (or switches it to device approval).");
                // The caret moves back to the start so the box shows the top of the text rather
                // than scrolling to the last append.
                box.Select(0, 0);
                return;
            }
            // With no connection selected, the pane shows the short (non-verbose) report instead.
            box.AppendText(BuildWatchReport(false));
            box.Select(0, 0);
        }

        // The full watch / device-approval report as text. verbose shows more rows.
        string BuildWatchReport(bool verbose)
        {
            var sb = new StringBuilder();
            // One timestamp is used for every grant and review-date check, so all rows in the
            // report are judged against the same instant.
            var nowUtc = DateTime.UtcNow;
            var accMain = ApprovalStore.CachedAcceptedRisks();
            var devMain = ApprovalStore.LoadDevicePorts();
            var phsMain = ApprovalStore.LoadDevices();
            var grantsMain = ApprovalStore.LoadGrants();
            var wsMain = TrialStatus.Load();

            sb.AppendLine("WATCHED PORTS (accept risk and watch / device approval - 'Unlock from my phone'). Port modes: closed (LAN / VPN only), accepted + watched (open to everybody, risk accepted with a reason and a review date, every connection recorded), device approval (closed to strangers, a registered phone opens it for its own address for some hours, always watched).");
            // This line appears only when both lists are empty; if either has entries, the rows
            // below describe them instead.
            if (accMain.Count == 0 && devMain.Count == 0) sb.AppendLine("No port is accepted or in device-approval mode.");
            foreach (var d in devMain)
            {
                // When no grant is currently active on a device-approval port, its row says the
                // port is closed to the internet.
                var grants = ApprovalStore.ActiveGrantsOnPort(grantsMain, d.Port, nowUtc);
                // The explicit address list is shown when present; otherwise the row falls back to
                // OwnRule.
                sb.AppendLine("- " + ApprovalStore.PortLabel(d.Port) + " (" + d.Protocol + "): DEVICE APPROVAL since " + DateTimeConvert.ToLocal(d.Timestamp).ToString("yyyy-MM-dd") + ", unlock " + d.Priority + " h, rules: " + (d.Addresses.Count > 0 ? string.Join(", ", d.Addresses.ToArray()) : d.OwnRule) + "; active grants: " + (grants.Count != 0 ? string.Join("; ", grants.Select(FormatBanDetail).ToArray()) : "none (closed to the internet)"));
            }
            foreach (var risk in accMain)
            {
                var item = new AcceptedRiskItem();
                item.Entry = risk;
                var e = item.Entry;
                // An expired review date is marked as due, and the row notes when a
                // device-approval entry matching this risk overrides it.
                sb.AppendLine("- " + ApprovalStore.PortLabel(e.HitCount) + " (" + e.Protocol + "): ACCEPTED RISK by " + e.RemoteAddress + " on " + DateTimeConvert.ToLocal(e.FirstSeen).ToString("yyyy-MM-dd") + ", reason \"" + e.LocalPort + "\", review " + DateTimeConvert.ToLocal(e.ExpiresAt).ToString("yyyy-MM-dd") + (e.IsExpired(nowUtc) ? " (DUE - shown as an open finding again)" : "") + ", watching " + (e.Enabled ? "on" : "off") + (devMain.Any(item.MatchesEntryId) ? " (device approval overrides it)" : ""));
            }
            if (phsMain.Count > 0)
                sb.AppendLine("Registered phones (key = the phone's public key pinned by Quametix: every unlock's signature is checked here against it, the relayer only passes messages on): " + string.Join("; ", phsMain.Select(FormatKeySummary).ToArray()));
            var nets = ApprovalStore.LoadWatchedPorts();
            if (nets.Count > 0) sb.AppendLine("Networks confirmed as the administrator's own ('that's me'): " + string.Join(", ", nets.Select(FormatPortLabel).ToArray()));

            if (wsMain != null)
            {
                // Relayer holds a status word: "ok" and "unsupported" get fixed wording, and any
                // other value is replaced by RelayerError.
                if (wsMain.Relayer.Length > 0)
                    sb.AppendLine("Relayer: " + (wsMain.Relayer == "ok" ? "connected" : wsMain.Relayer == "unsupported" ? "does not support device approval yet" : wsMain.RelayerError) + (wsMain.Enforce.Length > 0 ? "; " + wsMain.Enforce : ""));
                // The poll line is skipped while LastPollUtc still holds DateTime.MinValue, and
                // the failure count is printed only when it is above zero.
                if (wsMain.Relayer.Length > 0 && wsMain.LastPollUtc != DateTime.MinValue)
                    sb.AppendLine("Checks for phone unlocks: last " + DateTimeConvert.ToLocal(wsMain.LastPollUtc).ToString("yyyy-MM-dd HH:mm:ss") + (wsMain.PollTiming.Length > 0 ? " (" + wsMain.PollTiming + ")" : "") + (wsMain.PollErrorCount > 0 ? "; FAILING - " + wsMain.PollErrorCount + " in a row" : "") + (wsMain.PollError.Length > 0 && wsMain.PollErrorUtc != DateTime.MinValue ? "; last error " + DateTimeConvert.ToLocal(wsMain.PollErrorUtc).ToString("yyyy-MM-dd HH:mm:ss") + ": " + wsMain.PollError : ""));
                // Open connections come first, followed by the stored recent list read from its
                // end. The total is capped at 25 rows (60 when verbose). For example, 3 open and
                // 40 recent connections yield the 3 open ones plus the last 22 recent ones.
                var sessions = wsMain.OpenConnections.Concat(wsMain.RecentConnections.AsEnumerable().Reverse()).Take(verbose ? 60 : 25).ToList();
                sb.AppendLine("Sessions (newest first, times local; class device = registered phone, whitelisted = an enabled inbound allow rule with a specific address list lets exactly this address in (e.g. IPBan_GlobalWhitelist_0 - the rule is named; legitimate, no alert, also on a device-approval port), known = confirmed network, unknown):");
                if (sessions.Count == 0) sb.AppendLine("  none recorded yet");
                foreach (var g in sessions)
                    sb.AppendLine("  " + DateTimeConvert.ToLocal(g.StartedAt).ToString("yyyy-MM-dd HH:mm:ss") + "  " + ApprovalStore.PortLabel(g.PacketsIn) + "  " + g.ProcessName + ((g.RemoteAddress.Length > 0 || g.RemoteHost.Length > 0) ? " (" + string.Join(", ", new[] { g.RemoteAddress, g.RemoteHost }.Where(HasContent).ToArray()) + ")" : "") + "  " + (g.Protocol == "UDP" ? "UDP" : !g.IsListening ? "short connection" : g.UseCurrentTime ? "open " + ApprovalStore.FormatDuration(g.LastActivity - g.StartedAt) : ApprovalStore.FormatDuration(g.EndedAt - g.StartedAt)) + "  " + g.State + "  " + g.Error);
                // Alerts are read from the end of the stored list and capped at 15 (40 when
                // verbose). A severity of 3 or more prints HIGH; anything lower prints MEDIUM.
                var alerts = wsMain.Alerts.AsEnumerable().Reverse().Take(verbose ? 40 : 15).ToList();
                sb.AppendLine("Alerts (newest first):");
                if (alerts.Count == 0) sb.AppendLine("  none");
                foreach (var a in alerts)
                    sb.AppendLine("  " + DateTimeConvert.ToLocal(a.Time).ToString("yyyy-MM-dd HH:mm") + "  " + (a.Severity >= 3 ? "HIGH" : "MEDIUM") + "  " + a.Text);
                var unlocks = wsMain.Unlocks.AsEnumerable().Reverse().Take(verbose ? 30 : 10).ToList();
                // The unlock section, including its heading, is left out entirely when there are
                // no unlock events.
                if (unlocks.Count > 0)
                {
                    sb.AppendLine("Unlock events (newest first):");
                    foreach (var u in unlocks)
                        sb.AppendLine("  " + DateTimeConvert.ToLocal(u.Time).ToString("yyyy-MM-dd HH:mm") + "  " + u.Kind + "  " + u.Text);
                }
            }
            else
                sb.AppendLine("No watch data yet (the protection service writes it once a port is watched).");
            sb.AppendLine("Where the user changes it: Security check page (Ignore selected on an open-port finding = Accept this risk; Review / Undo on accepted ones; Device approval...), Simple view > Security check > Watched ports, Inbound > Watched ports / Device approval... .");
            return sb.ToString();
        }

        // Answers "who is" locally for an address of this computer (or for all its IPv4 / IPv6
        // addresses); any other address goes to the whois lookup.
        void ShowWhoIs(string text)
        {
            // A null input is treated as empty, and empty input does nothing.
            string input = (text ?? "").Trim();
            if (input.Length == 0) return;
            bool allV4 = input.StartsWith("all IPv4", StringComparison.OrdinalIgnoreCase);
            bool allV6 = input.StartsWith("all IPv6", StringComparison.OrdinalIgnoreCase);
            IPAddress address = null;
            // Surrounding brackets and an IPv6 zone suffix are removed before parsing, so
            // "[fe80::1%12]" parses as fe80::1. Text that is neither an "all" request nor an
            // address returns without showing anything.
            if (!allV4 && !allV6 && !IPAddress.TryParse(input.Trim('[', ']').Split('%')[0], out address)) return;
            var adapters = new List<KeyValuePair<string, string>>();
            try
            {
                foreach (var net in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only adapters that are up are considered, so addresses on disconnected
                    // adapters do not count as this computer's.
                    if (net.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var ua in net.GetIPProperties().UnicastAddresses)
                    {
                        var own = ua.Address;
                        bool match = allV4 ? own.AddressFamily == AddressFamily.InterNetwork
                            : allV6 ? own.AddressFamily == AddressFamily.InterNetworkV6
                            : SameAddress(own, address);
                        if (match)
                            adapters.Add(new KeyValuePair<string, string>(AddressText(own), net.Name + (net.Description.Length > 0 && net.Description != net.Name ? " (" + net.Description + ")" : "")));
                    }
                }
            }
            catch { }
            // A specific address that no active adapter owns is treated as remote and handed to
            // the whois lookup instead of the local dialog.
            if (address != null && adapters.Count == 0)
            {
                StartWhois(AddressText(address));
                return;
            }
            var spec = new TaskDialogBuilder();
            spec.Icon = ModeStatus.Off;
            spec.Title = "Who is " + input;
            spec.DefaultResult = DialogResult.OK;
            if (address != null)
            {
                spec.Content = "An address of this computer";
                // adapters[0] is present here, because an address with no matching adapter has
                // already returned above.
                spec.AddLink("Address", AddressText(address), true).AddLink("Adapter", adapters[0].Value).AddLink("Kind", DescribeAddress(address));
            }
            else
            {
                spec.Content = "The program listens on every " + (allV4 ? "IPv4" : "IPv6") + " address of this computer";
                // At most 12 adapter addresses are listed as links, so a machine with many
                // addresses keeps the dialog short.
                foreach (var pair in adapters.Take(12)) spec.AddLink(pair.Key, pair.Value, false);
                if (adapters.Count == 0) spec.Footer = "No " + (allV4 ? "IPv4" : "IPv6") + " address on a connected adapter right now.";
                else spec.Footer = "Who can really reach the port is decided by the firewall rules - right-click > Ask AI about this port.";
            }
            spec.AddResultButton("OK", DialogResult.OK, true);
            MessageDialogs.ShowSpec(spec);
        }

        static bool SameAddress(IPAddress a, IPAddress b)
        {
            // Addresses of different families never match, so an IPv4 address and its IPv4-mapped
            // IPv6 form are treated as different.
            if (a == null || b == null || a.AddressFamily != b.AddressFamily) return false;
            // Matching compares raw address bytes, which do not include an IPv6 scope id, so
            // fe80::1%3 and fe80::1%12 compare equal.
            return a.GetAddressBytes().SequenceEqual(b.GetAddressBytes());
        }
        static string AddressText(IPAddress a)
        {
            string s = a.ToString();
            int pct = s.IndexOf('%');                     // drop an IPv6 zone index
            // "fe80::1%12" becomes "fe80::1"; a string with no "%" is returned unchanged.
            return pct > 0 ? s.Substring(0, pct) : s;
        }
        // Plain words for an address: what kind of address it is (loopback, LAN, link-local,
        // IPv6, public). Empty for null.
        internal static string DescribeAddress(IPAddress address)
        {
            if (address == null) return "";
            // Loopback is checked before the family branch, so both 127.x.x.x and ::1 get this
            // text.
            if (IPAddress.IsLoopback(address)) return "this computer only (loopback) - no other device can reach it";
            byte[] b = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (address.IsIPv6LinkLocal) return "IPv6 link-local - only devices on the same network segment, never from the internet";
                // Masking the low bit accepts a first byte of 0xFC or 0xFD, which is the whole
                // unique-local range; for example, fd12:: is private.
                if ((b[0] & 0xFE) == 0xFC) return "IPv6 private (unique local) - your own networks only, not from the internet";
                return "IPv6 public address - can be reachable from the internet (the firewall rules decide)";
            }
            bool isPrivate = b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
            if (isPrivate) return "private (LAN) address - your network, not reachable from the internet directly";
            if (b[0] == 169 && b[1] == 254) return "automatic address (no DHCP answer) - only the same network segment";
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return "carrier / VPN shared address - your provider's or VPN's network";
            return "public address - can be reachable from the internet (the firewall rules decide)";
        }

        ToolStripMenuItem BuildPrivacyMenu()
        {
            // The state object keeps the statistics item and the owning form, so its handlers can
            // reach them after this method returns.
            var state = new PrivacyMenuState();
            state.Owner = this;
            var privacy = new ToolStripMenuItem("Privacy");
            privacy.DropDownItems.Add("Who is my PC talking to?", null, OnScanToggleClicked);
            privacy.DropDownItems.Add(new ToolStripMenuItem("Block tracking and telemetry...", null, OnClearClicked) { Font = new Font(this.Font, FontStyle.Bold) });
            privacy.DropDownItems.Add("Private DNS...", null, OnExportClicked);
            privacy.DropDownItems.Add("Protect public Wi-Fi...", null, OnDeleteClicked);
            privacy.DropDownItems.Add("Outbound lockdown...", null, OnApplyClicked);
            privacy.DropDownItems.Add(new ToolStripSeparator());
            privacy.DropDownItems.Add(new ToolStripLabel("What Quametix sends") { ForeColor = Color.DimGray });
            // The check mark starts from BanStatistics.Enabled, and CheckOnClick flips it before
            // OnToggle runs.
            state.MenuItem = new ToolStripMenuItem("Share anonymous statistics (counts only)") { CheckOnClick = true, Checked = BanStatistics.Enabled };
            state.MenuItem.Click += state.OnToggle;
            privacy.DropDownItems.Add(state.MenuItem);
            privacy.DropDownItems.Add("Report attackers (AbuseIPDB)...", null, OnResetClicked);
            privacy.DropDownItems.Add("Problem reports...", null, OnOpenFirewallClicked);
            privacy.DropDownItems.Add(new ToolStripMenuItem("What Quametix sent...", null, OnFilterClicked));
            privacy.DropDownItems.Add(new ToolStripSeparator());
            privacy.DropDownItems.Add("History on this PC...", null, OnSettingsClicked);
            // The check mark is re-synced every time the menu opens, so a setting changed
            // elsewhere shows correctly without rebuilding the menu.
            privacy.DropDownOpening += state.SyncChecked;
            return privacy;
        }

        void ShowPrivacyDialog()
        {
            var state = new PrivacyDialogState();
            // The window is built by hand and sized to a fixed client area; the controls below are
            // placed at absolute positions.
            state.Window = new Form();
            state.Window.Text = "Block tracking and telemetry";
            state.Window.ClientSize = new Size(640, 560);
            state.Window.StartPosition = FormStartPosition.CenterParent;
            state.Window.FormBorderStyle = FormBorderStyle.FixedDialog;
            state.Window.MaximizeBox = false;
            state.Window.MinimizeBox = false;
            state.Window.ShowInTaskbar = false;
            state.Window.Font = this.Font;
            try
            {
                var check = new RuleCheckState();
                var frame = DialogFrame.Create(state.Window, "eye", state.Window.Text, "Stop apps and Windows from sending usage data. Everything is off until you switch it on.");
                // y is the running top edge: each control is placed at y, and y then advances past
                // it.
                int y = 8;
                state.Window.Controls.Add(new Label { Left = 14, Top = y, Width = 610, Height = 48,
                    Text = "Each switch adds one outbound block rule ('Quametix Privacy - ...' in the rules list). Quametix keeps its addresses up to date. Switching it off removes the rule again - nothing else on your PC is changed."
                });
                y += 54;
                // A null Name14 means there is no caution text, and no caution label or vertical
                // space is added for it.
                check.Name14 = TelemetryBlocker.ServerNote(IsServerOperatingSystem());
                if (check.Name14 != null)
                {
                    state.Window.Controls.Add(new Label { Left = 14, Top = y, Width = 610, Height = 48, ForeColor = DialogFrame.CautionFill, Text = check.Name14 });
                    y += 54;
                }
                TelemetryBlocker.ReadSkipped();
                foreach (var group in TelemetryEndpoints.Groups)
                {
                    // Each group gets its own handler holding the checkbox, its status label and
                    // the shared dialog state, so a click affects only its own group.
                    var row = new PrivacyToggleHandler();
                    row.NameHolder = check;
                    row.FormHolder = state;
                    row.Owner = this;
                    row.Rule4 = group;
                    row.Toggle = new CheckBox { Left = 14, Top = y, Width = 610, Height = 22,
                        Text = row.Rule4.Title, UseMnemonic = false,
                        Checked = TelemetryBlocker.IsGroupOn(row.Rule4), Font = new Font(this.Font, FontStyle.Bold) };
                    state.Window.Controls.Add(row.Toggle);
                    y += 24;
                    state.Window.Controls.Add(new Label { Left = 32, Top = y, Width = 592, Height = 32,
                        Text = "Blocks: " + row.Rule4.Summary });
                    y += 32;
                    state.Window.Controls.Add(new Label { Left = 32, Top = y, Width = 592, Height = 32, ForeColor = Color.DimGray,
                        Text = "Might stop: " + row.Rule4.Note });
                    // Each group takes 24 + 32 + 32 + 26 = 114 pixels, so with three groups the
                    // note starts 342 pixels below the caution area.
                    y += 32;
                    row.StatusLabel = new Label { Left = 32, Top = y, Width = 592, Height = 18,
                        ForeColor = Color.FromArgb(0, 110, 50), UseMnemonic = false };
                    state.Window.Controls.Add(row.StatusLabel);
                    y += 26;
                    row.OnChanged = row.UpdateStatus;
                    // Calling the status update once fills the label before any click, so it
                    // matches the initial check state.
                    row.OnChanged();
                    // Click is used rather than CheckedChanged, so the initial Checked assignment
                    // above does not trigger a rule change.
                    row.Toggle.Click += row.OnToggleChanged;
                }
                var note = new Label { Left = 14, Top = y, Width = 610, Height = 64, ForeColor = Color.DimGray,
                    Text = "Never blocked: Windows Update, Microsoft Store, activation, Defender and SmartScreen, Microsoft sign-in, certificate checks, time, the internet connection test, Office sign-in and activation, Quametix itself and public DNS - nor any address they use, Cloudflare, or the shared addresses of Google and Microsoft (which also carry Search, YouTube and Microsoft 365). Lists of 2026-11-01."
                };
                state.Window.Controls.Add(note);
                var close = new Button { Text = "Close", Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
                state.Window.Controls.Add(close);
                // Assigning CancelButton lets Esc close the dialog the same way as the Close
                // button.
                state.Window.CancelButton = close;
                frame.AddTrailingButtons(new Control[] { close });
                frame.IsBare = true;
                // Layout runs after all controls, including the trailing button, have been added,
                // so the frame can place them together.
                frame.Layout();
                state.Window.ShowDialog(this);
            }
            finally
            {
                // A form shown with ShowDialog is not disposed when it closes, so it is disposed
                // here even if building the window throws.
                if (state.Window != null) state.Window.Dispose();
            }
        }
    }
}
