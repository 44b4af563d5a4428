/*
 * Lets the user either accept an internet-facing open port as a dated, optionally watched risk or
 * put it under device approval, and adds each port's state to the details pane. ShowAcceptDialog
 * collects a reason, review date and watch flag into a FirewallRule, which AcceptRisk saves
 * through ApprovalStore before marking the finding as ignored; the dialog's link hands over to
 * ShowDeviceApproval instead. UndoAcceptedRisk and ApplyDeviceApproval both pass the finding keys
 * to ApprovalStore.MaxLatencySeconds and then un-ignore them, so those findings return to the open
 * list. ApplyDeviceApproval first lets ConfirmKeepConnections keep live remote sessions through
 * hold grants. It then works under a machine-wide named lock, saves each port, and writes the
 * allowed addresses into the port's existing inbound allow rules, found by FindAllowRuleNames, or
 * into a rule of its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm
    {

        // ---- Accepted risks and device approval for open ports ----

        /// <summary>
        /// Asks for the reason, the review date and the watching of a port kept open on purpose.
        /// deviceInstead reports that device approval was chosen instead.
        /// </summary>
        private FirewallRule ShowAcceptDialog(IWin32Window owner, Finding finding, FirewallRule existing, out bool deviceInstead)
        {
            // deviceInstead is set to false first so every early return leaves it defined; it only
            // becomes true at the end, from the link's flag.
            deviceInstead = false;
            string name, protocol;
            int port;
            // Without a name, protocol and port from the last scan there is nothing to accept, so
            // the dialog is never shown and null comes back.
            if (!TryGetSiteInfo(finding, out name, out protocol, out port)) return null;

            // picked stays null unless the OK handler validated the note, so Cancel, closing the
            // window and the device-approval link all return null.
            FirewallRule picked = null;
            bool switchToDevice = false;
            var form = new Form
            {
                Text = existing != null ? "Review accepted risk" : "Accept this risk",
                ClientSize = new Size(560, 372), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                ShowInTaskbar = false
            };
            // The finally disposes the form on every path, including exceptions thrown while
            // building controls; the results have already been copied into the locals picked and
            // switchToDevice.
            try
            {
            var title = DialogFrame.Create(form, "eye", form.Text,
                "Keep this port open on purpose - Quametix watches it and asks again later.").WithHeaderKind(Mode2.Enabled);
            form.Controls.Add(new Label { Left = 12, Top = 10, Width = 536, Height = 38,
                                          Font = new Font(Font.FontFamily, 10f, FontStyle.Bold),
                                          ForeColor = SeverityColors[finding.Severity],
                                          Text = "[" + SeverityLabels[finding.Severity] + "]  " + ScanIgnores.Normalize(finding.Status),
                                          UseMnemonic = false });
            form.Controls.Add(new Label { Left = 12, Top = 50, Width = 536, Height = 62,
                                          Text = "You keep " + name + " (" + protocol + " " + port + ") open to the internet on purpose. Quametix does not hide this: the finding stays visible under \"Accepted - watched\", and on the review date it comes back and asks whether it is still needed. Watching records every connection from the internet to this port and alerts you about unknown ones." });

            form.Controls.Add(new Label { Text = "Reason (required) - why must this port be open to the internet?", Left = 12, Top = 118, Width = 536, Height = 18 });
            // When reviewing, the earlier reason is read back from existing.LocalPort, the same
            // field the OK handler writes the note into.
            var txbNote = new TextBox { Left = 12, Top = 138, Width = 536, MaxLength = 200,
                                        Text = existing != null ? existing.LocalPort : "" };
            form.Controls.Add(txbNote);

            form.Controls.Add(new Label { Text = "Review on", Left = 12, Top = 172, Width = 120, Height = 20 });
            // The picker only allows dates from tomorrow up to two years ahead, so a review date
            // can never be today or in the past.
            var dtp = new DateTimePicker { Left = 136, Top = 168, Width = 140, Format = DateTimePickerFormat.Short,
                                           MinDate = DateTime.Today.AddDays(1), MaxDate = DateTime.Today.AddYears(2) };
            // An existing risk that has not expired keeps its own review date, converted to a
            // local date; a new or already expired one proposes today plus 90 days.
            var said = existing != null && !existing.IsExpired(DateTime.UtcNow) ? DateTimeConvert.ToLocal(existing.ExpiresAt).Date : DateTime.Today.AddDays(90);
            // The proposed date is clamped into the picker's range, because setting Value outside
            // MinDate/MaxDate would throw. For example, an existing review date three years out
            // becomes today plus two years.
            dtp.Value = said < dtp.MinDate ? dtp.MinDate : said > dtp.MaxDate ? dtp.MaxDate : said;
            form.Controls.Add(dtp);
            form.Controls.Add(new Label { Text = "default: in " + 90 + " days", Left = 284, Top = 172, Width = 264, Height = 20,
                                          ForeColor = Color.DimGray });
            var chkWatch = new CheckBox { Left = 12, Top = 200, Width = 536, Height = 22,
                                          Text = "Watch connections to this port (recommended)",
                                          Checked = existing == null || existing.Enabled };
            form.Controls.Add(chkWatch);
            form.Controls.Add(new Label { Text = "Every allowed connection from the internet is recorded with address, owner / country and duration. An unknown session lasting a minute asks \"was that you?\"; an address with a record (failed logins, scans, bans) or an unusual country / time is reported. Notifications in every plan; e-mail and incident in Pro.",
                                          Left = 30, Top = 222, Width = 518, Height = 48,
                                          ForeColor = Color.DimGray });

            // The link switches to device approval: the port closes to strangers and the phone opens it.
            var lnkApprove = new LinkLabel { Left = 12, Top = 276, Width = 536, Height = 34,
                                             Text = "Better: Protect with device approval instead... - the port is closed to strangers and your phone opens it for your address for a few hours." };
            // The link area starts after the 8 characters of "Better: " and spans 39 characters,
            // which covers exactly "Protect with device approval instead...".
            lnkApprove.LinkArea = new LinkArea(8, 39);
            // The link closes the dialog as OK, but picked remains null, so the caller sees only
            // deviceInstead = true and no risk.
            lnkApprove.LinkClicked += (s, e) => { switchToDevice = true; form.DialogResult = DialogResult.OK; };
            form.Controls.Add(lnkApprove);

            var btnOk = new Button { Text = existing != null ? "Confirm again" : "Accept risk", Left = 336, Top = 330, Width = 110, Height = 30 };
            var btnCancel = new Button { Text = "Cancel", Left = 452, Top = 330, Width = 96, Height = 30, DialogResult = DialogResult.Cancel };
            form.Controls.AddRange(new Control[]{btnOk, btnCancel});
            form.AcceptButton = btnOk; form.CancelButton = btnCancel;
            title.AddTrailingButtons(new Control[]{btnCancel, btnOk});
            title.IsBare = true;
            title.Layout();
            // btnOk has no DialogResult of its own, so the dialog stays open until this handler
            // sets one; a warning with a plain return keeps the user in the form.
            btnOk.Click += delegate
            {
                var note = txbNote.Text.Trim();
                // A trimmed note of under 3 characters is refused, so for example "ok" is rejected
                // while "RDP" passes.
                if (note.Length < 3) { MessageDialogs.Show(form, "Please say why this port has to be reachable - the note is shown on every port line and in the dialog. Without one nothing is recorded.", form.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // The risk is packed into FirewallRule fields as they stand: the finding text as
                // the key in RuleName, the port in HitCount, the note in LocalPort and the current
                // user in RemoteAddress. FirstSeen is kept from an existing risk so confirming
                // again does not reset when it was first accepted.
                picked = new FirewallRule
                {
                    RuleName = finding.Status, HitCount = port, Protocol = protocol, LocalPort = note, RemoteAddress = CurrentUser,
                    FirstSeen = existing != null ? existing.FirstSeen : DateTime.UtcNow,
                    ExpiresAt = DateTimeConvert.ToUtc(dtp.Value.Date), Enabled = chkWatch.Checked
                };
                form.DialogResult = DialogResult.OK;
            };
            form.ShowDialog(owner);
            } finally { if (form != null) form.Dispose(); }
            // This is copied only after ShowDialog returns, because the link handler can set
            // switchToDevice only while the dialog is running.
            deviceInstead = switchToDevice;
            return picked;
        }

        /// <summary>
        /// Returns true only when a risk was saved and the finding marked ignored; cancelling,
        /// switching to device approval and a failed save all return false.
        /// </summary>
        private bool AcceptRisk(IWin32Window owner, Finding finding)
        {
            bool deviceInstead;
            // A risk already stored under the finding text makes the dialog a review, which
            // prefills reason, date and watch flag.
            var risk = ShowAcceptDialog(owner, finding, ApprovalStore.FindRisk(finding.Status), out deviceInstead);
            if (deviceInstead)
            {
                string name, protocol;
                int port;
                // The dialog only offers the link after TryGetSiteInfo succeeded, so the protocol
                // and port read again here are the ones the user saw.
                TryGetSiteInfo(finding, out name, out protocol, out port);
                ShowDeviceApproval(port.ToString(CultureInfo.InvariantCulture), protocol);
                return false;
            }
            if (risk == null) return false;   // cancelled
            // The risk is saved before the finding is hidden, so a failed save leaves both the
            // risk store and the ignore list unchanged.
            if (!ApprovalStore.AcceptRisk(risk))
            {
                MessageDialogs.Show(owner, "The accepted risk could not be saved (" + ApprovalStore.AcceptedRisksPath + " is locked or not readable). Nothing was changed.",
                  "Accept this risk", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // Marking the finding ignored is what takes it off the open list; the risk itself
            // stays visible through the accepted-risk store.
            ScanIgnores.SaveIgnored(new[] { finding.Status }, true);
            statusLabel.Text = "accepted: " + ApprovalStore.PortLabel(risk.HitCount) + " - review " + DateTimeConvert.ToLocal(risk.ExpiresAt).ToString("yyyy-MM-dd") +
                      (risk.Enabled ? ", watched" : "");
            return true;
        }

        /// <summary>
        /// Removes the accepted risk for a finding after confirmation; viewer mode and a null
        /// finding end it without any prompt.
        /// </summary>
        private void UndoAcceptedRisk(IWin32Window owner, Finding finding)
        {
            if (finding == null || BlockIfViewerMode()) return;
            if (MessageDialogs.ShowWithDetails(owner, "Undo the accepted risk?\n\n" + ScanIgnores.Normalize(finding.Status) + "\n\nThe finding goes back to the open list and watching this port stops (unless it is in device-approval mode).",
                  "Undo", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, "Undo") != DialogResult.OK) return;
            // The accepted-risk entry is cleared first and the finding is un-ignored second, then
            // the view reloads so the finding shows as open again.
            ApprovalStore.MaxLatencySeconds(new[] { finding.Status });
            ScanIgnores.SaveIgnored(new[] { finding.Status }, false);
            RefreshScanView();
        }

        /// <summary>
        /// Match is by finding text against each cached risk's RuleName, ignoring case. Expired
        /// risks are still in the cache, so their findings are filtered out as well.
        /// </summary>
        private static List<Finding> ExcludeAcceptedRisks(List<Finding> findings)
        {
            var accepted = new HashSet<string>(ApprovalStore.CachedAcceptedRisks().Select(r => r.RuleName), StringComparer.OrdinalIgnoreCase);
            return findings.Where(f => !accepted.Contains(f.Status)).ToList();
        }

        /// <summary>
        /// Unlike ExcludeAcceptedRisks, this keeps only risks that ActiveRisks reports as active at
        /// the current UTC time.
        /// </summary>
        private static HashSet<string> OpenPortKeys()
        {
            return new HashSet<string>(ApprovalStore.ActiveRisks(ApprovalStore.CachedAcceptedRisks(), DateTime.UtcNow).Select(r => r.RuleName),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The lines under a port's own accepted-risk line in the main window details.</summary>
        private void ShowRiskDetails(RichTextBox box, Finding finding)
        {
            string name, protocol;
            int port;
            // found records whether the last scan knew the port; only then is the closing
            // "Options" line offered.
            bool found = TryGetSiteInfo(finding, out name, out protocol, out port);
            if (!found)
            {
                // A port protected by device approval is no longer in the last scan - protocol and port come from the finding text
                var bm = Regex.Match(finding.Status ?? "", @" on (TCP|UDP) port (\d+) is protected by device approval");
                if (!bm.Success) return;   // last scan does not know the port - nothing to add
                protocol = bm.Groups[1].Value;
                // The regex allows only digits, so this parse is culture-independent; for example
                // "... on TCP port 3389 is protected by device approval" gives TCP and 3389.
                port = int.Parse(bm.Groups[2].Value, CultureInfo.InvariantCulture);
            }
            var risk = ApprovalStore.FindRisk(finding.Status);
            var devicePorts = ApprovalStore.LoadDevicePorts();
            // The mode is worked out from the stored device ports and all cached accepted risks,
            // and decides below which extra lines are added.
            var mode = ApprovalStore.ClassifyPort(port, protocol, devicePorts, ApprovalStore.CachedAcceptedRisks());
            var build = new StringBuilder("\n\nPort mode: " + ApprovalStore.DescribeMode(mode));
            if (risk != null)
            {
                build.Append("\nAccepted by " + risk.RemoteAddress + " on " + DateTimeConvert.ToLocal(risk.FirstSeen).ToString("yyyy-MM-dd")
                    + ": \"" + risk.LocalPort + "\"");
                build.Append("\nReview: " + DateTimeConvert.ToLocal(risk.ExpiresAt).ToString("yyyy-MM-dd")
                    + (risk.IsExpired(DateTime.UtcNow) ? "  - DUE NOW: still needed? (Review... to confirm again, Undo, Fix selected to close it, or Device approval...)" : "")
                    + "   Watching: " + (risk.Enabled ? "on" : "off"));
            }
            if (mode == "device")
            {
                // Grants are counted only for this port and only those active now; with none the
                // port is reported as closed to the internet.
                var grants = ApprovalStore.ActiveGrantsOnPort(ApprovalStore.LoadGrants(), port, DateTime.UtcNow);
                build.Append("\nPhones: " + ApprovalStore.LoadDevices().Count + ", active grants for this port: " + grants.Count
                    + (grants.Count > 0 ? " (" + string.Join(", ", grants.Select(g => g.Path).ToArray()) + ")" : " - closed to the internet"));
            }
            var status = TrialStatus.Load();
            if (status != null)
            {
                // Open and recent connections are filtered on protocol and on PacketsIn equal to
                // the port. The five newest by StartedAt are listed by ProcessName.
                var sessions = status.OpenConnections.Concat(status.RecentConnections).Where(s => s.Protocol == protocol && s.PacketsIn == port);
                var recent = sessions.OrderByDescending(s => s.StartedAt).Take(5).ToList();
                if (recent.Count > 0)
                    build.Append("\nLast sessions: " + string.Join("; ", recent.Select(s => s.ProcessName).ToArray()));
            }
            // The hint appears only when the scan still knows the port and its mode is "closed".
            if (found && mode == "closed") build.Append("\nOptions: Fix selected closes it (LAN / VPN only); Ignore selected = Accept this risk and watch; Device approval... closes it to strangers and lets your phone open it.");
            // Font and colour are set on the empty selection at the end before AppendText, so only
            // the appended text takes this style.
            box.SelectionFont = Theme.GetCachedFont(9.75f, FontStyle.Regular);
            box.SelectionColor = Color.FromArgb(38, 49, 65);
            box.AppendText(build.ToString());
            // Moving the caret back to the start keeps the box from scrolling to the end after the
            // append.
            box.Select(0, 0);
        }

        /// <summary>
        /// A null rule counts as relevant, so callers keep rule names they can no longer look up.
        /// </summary>
        internal static bool IsRelevantRule(FwRule rule)
        {
            if (rule == null) return true;
            if (FirewallHelper.IsTtkRule(rule)) return false;    // one of ours
            // A rule with its own port list is relevant whatever program it names.
            if (!string.IsNullOrEmpty(rule.LocalPort) && rule.LocalPort != "Any") return true;  // it names a port itself
            // A rule scoped only by program is ignored when the program path ends in \svchost.exe;
            // all other program rules count.
            return !(rule.Program ?? "").EndsWith("\\svchost.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects the names of enabled inbound allow rules that open the port for this protocol,
        /// either by port list or, when a rule has no port, by the same program path. Each name
        /// appears once.
        /// </summary>
        private static List<string> FindAllowRuleNames(int port, string protocol, string program)
        {
            var names = new List<string>();
            try
            {
                foreach (var rule in FirewallRules.List() ?? new List<FwRule>())
                {
                    // Only rules whose Action, Dir and Enabled read Allow, In and Yes are looked
                    // at, compared without regard to case.
                    if (!string.Equals(rule.Action, "Allow", StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(rule.Dir, "In", StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(rule.Enabled, "Yes", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrEmpty(rule.Protocol) && rule.Protocol != "Any"
                        && !string.Equals(rule.Protocol, protocol, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.IsNullOrEmpty(rule.Name) || rule.Name.StartsWith("Quametix Ban ", StringComparison.OrdinalIgnoreCase)
                        || rule.Name.StartsWith("Quametix Device approval - ", StringComparison.OrdinalIgnoreCase)) continue;  // own work
                    // A port list such as "80,443" matches port 443 through ParsePortList. A rule
                    // for "Any" port can only match through its program.
                    bool byPort = rule.LocalPort != "Any" && ProtectionSettings.ParsePortList(rule.LocalPort).Contains(port);
                    bool byProgram = (string.IsNullOrEmpty(rule.LocalPort) || rule.LocalPort == "Any")
                        && !string.IsNullOrEmpty(program) && string.Equals(rule.Program, program, StringComparison.OrdinalIgnoreCase);
                    if ((byPort || byProgram) && IsRelevantRule(rule) && !names.Contains(rule.Name)) names.Add(rule.Name);
                }
            }
            catch { }
            // Any exception while listing ends the loop silently, and the names gathered so far
            // are returned, possibly none.
            return names;
        }

        // ---- Device approval (port): the port closes to the internet, the own LAN / VPN networks and
        // the approved mobile phones keep access ---------------

        private bool ApplyDeviceApproval(IWin32Window owner, List<int> ports, string protocol, int hours, bool confirm = true)
        {
            // Errors are collected per port and shown once at the end, so one failing rule does
            // not stop the remaining ports.
            var errors = new List<string>();
            if (confirm && !ConfirmKeepConnections(owner, ports, protocol, hours)) return false;
            // The named global lock waits up to 10 seconds, so two processes cannot rewrite these
            // rules at the same time.
            using (var mtx = SettingsStore.AcquireLock("Global\\Quametix.DeviceApply", 10000))
            {
                if (!mtx.Acquired) { MessageDialogs.Show(owner, "Quametix is changing these rules right now - please try again in a moment.", "Device approval"); return false; }
                var lanAddresses = NetworkInfo.LanRuleRemoteIps;
                // The allow lists are built from phone grants together with kept sessions,
                // including holds that ConfirmKeepConnections saved before the lock was taken.
                var access = ApprovalStore.LoadGrants(); access.AddRange(ApprovalStore.LoadSessionKeeps());   // phone grants and kept sessions
            foreach (var port in ports)
            {
                string program = FindConnectionPath(port, protocol);
                // The number of hours travels in Priority, and the existing allow rule names in
                // Addresses.
                var spec = new FirewallRuleSpec { Port = port, Protocol = protocol, Program = program, Addresses = FindAllowRuleNames(port, protocol, program), Priority = hours,
                                 Timestamp = DateTime.UtcNow, LocalAddress = CurrentUser, RemoteAddress = ApprovalStore.PortName(port) };
                var old = ApprovalStore.LoadDevicePorts().FirstOrDefault(p => p.Port == port && string.Equals(p.Protocol, protocol, StringComparison.OrdinalIgnoreCase));
                // A port already under device approval keeps its first timestamp. Rule names saved
                // earlier are merged in while IsRelevantRule accepts them, including names whose
                // rule can no longer be found.
                if (old != null)
                {
                    spec.Timestamp = old.Timestamp;
                    foreach (var ruleName in old.Addresses)
                        if (!spec.Addresses.Contains(ruleName) && IsRelevantRule(FirewallHelper.FindRule(ruleName))) spec.Addresses.Add(ruleName);
                }
                // A port whose entry cannot be saved is skipped completely, so the firewall is
                // never changed for a port that was not recorded.
                if (!ApprovalStore.SaveDevicePort(spec)) { errors.Add(ApprovalStore.PortLabel(port) + ": not saved (device_ports.txt locked)"); continue; }
                string allowAddrs = ApprovalStore.ComposeAllowList(lanAddresses, access, port, DateTime.UtcNow);
                // With no existing allow rule the port gets one of its own under spec.OwnRule;
                // otherwise the allowed addresses go into each existing rule.
                if (spec.Addresses.Count == 0)
                {
                    // No allow rule of its own yet: the port gets its own rule.
                    string error;
                    if (!FirewallHelper.EnsureAllowRule(spec.OwnRule, protocol, port, allowAddrs, "Quametix device approval: " + ApprovalStore.PortLabel(port) +
                                                         " - this computer's LAN / VPN networks + phones approved for a few hours (Quametix manages the addresses)",
                                                         "Quametix", out error)) errors.Add(spec.OwnRule + ": " + error);
                }
                else foreach (var ruleName in spec.Addresses)
                {
                    string error;
                    // A count of 0 from AddRemoteAddresses is treated as failure for that rule.
                    if (FirewallHelper.AddRemoteAddresses(ruleName, allowAddrs, out error) == 0) errors.Add(ruleName + ": " + error);
                }
                var acceptedKeys = ApprovalStore.CachedAcceptedRisks().Where(r => r.HitCount == port && string.Equals(r.Protocol, protocol, StringComparison.OrdinalIgnoreCase)).Select(r => r.RuleName).ToList();
                // Any accepted risk on the same port and protocol is cleared and its findings
                // un-ignored, the same two steps UndoAcceptedRisk takes.
                if (acceptedKeys.Count > 0) { ApprovalStore.MaxLatencySeconds(acceptedKeys); ScanIgnores.SaveIgnored(acceptedKeys, false); }    // a closed port does not stay accepted + watched silently
            }
            }
            // This and everything after it run after the lock is released. The method returns true
            // even when some rules failed, since each port that was saved still counts as switched
            // on.
            RecordUnlockTime(null);
            if (errors.Count > 0)
                MessageDialogs.Show(owner, "Device approval is on, but some rules could not be changed:\n\n- " + string.Join("\n- ", errors.ToArray())
                  + "\n\nThe protection service tries again every few seconds.", "Device approval", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            RefreshScanView();
            if (checkPage != null) StartCheck(true);
            return true;
        }

        private bool ConfirmKeepConnections(IWin32Window owner, List<int> ports, string protocol, int hours)
        {
            // Failing to list connections returns true, so an unknown state never blocks the
            // switch.
            List<Conn> connections;
            try { connections = Connections.List(); } catch { return true; }   // unknown state - never block the switch
            var now = DateTime.UtcNow;

            var holds = new List<FilterRule>();
            var lines = new List<string>();
            foreach (var port in ports)
                foreach (var address in ApprovalStore.RemoteAddressesOnPort(connections, port, protocol))
                {
                    // Each remote address already connected to one of the ports gets a hold grant
                    // for the chosen number of hours, starting at the same now.
                    holds.Add(ApprovalStore.MakeHoldGrant(address, port, hours, now));
                    // cached only - never blocks here
                    string whoisOwner = Whois.Cached(address);
                    lines.Add(address + (string.IsNullOrEmpty(whoisOwner) ? "" : " (" + whoisOwner + ")") + " on " + ApprovalStore.PortLabel(port));
                }
            // Without live remote connections there is nothing to keep, and no question is asked.
            if (holds.Count == 0) return true;

            var answer = MessageDialogs.Show(owner,
                    "You are connected through " + (ports.Count == 1 ? "this port" : "these ports")
                    + " right now:\n\n- " + string.Join("\n- ", lines.ToArray())
                    + "\n\nDevice approval closes the port to the internet - this connection would freeze at once.\n\nYes: keep "
                    + (holds.Count == 1 ? "this address" : "these addresses") + " approved for " + hours + " hour(s), then your phone opens it.\nNo: switch on anyway and cut "
                    + (holds.Count == 1 ? "it" : "them") + ".\nCancel: leave the port as it is.",
                    "Device approval - keep your connection?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            // Cancel is the only answer that stops the switch; No and closing the box some other
            // way go ahead and cut the connections.
            if (answer == DialogResult.Cancel) return false;
            if (answer != DialogResult.Yes) return true;   // switch on and let the own connection drop

            // A false result here means the holds could not be written, and then device approval
            // is not switched on at all.
            if (!ApprovalStore.ActiveRisks(holds, now))
            {
                MessageDialogs.Show(owner, "Your connection could not be kept approved (unlock_holds.txt could not be written) - device approval was not switched on.",
                  "Device approval", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // Each kept session is recorded in the history with its address, the port parsed from
            // hold.Ports, and the hold's expiry in UTC.
            foreach (var hold in holds)
                HistoryStore.Record("unlock", hold.Path, int.Parse(hold.Ports, CultureInfo.InvariantCulture), "device approval", hold.Program,
                    "Own session " + hold.Path + " kept approved on " + ApprovalStore.PortLabel(int.Parse(hold.Ports, CultureInfo.InvariantCulture))
                    + " until " + DateTimeConvert.FormatIsoUtc(hold.ValidUntil) + " (device approval switched on)", "session kept", false, 0);
            return true;
        }
    }
}
