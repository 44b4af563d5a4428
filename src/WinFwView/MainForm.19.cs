/*
 * Builds the detail panel for one network adapter, manages the ban list and its editor dialog, and
 * runs a deferred queue of owner and country lookups for list rows. The adapter panel shows the
 * adapter's network profile and the firewall's default actions, plus a profile-lock checkbox. It
 * also offers radio buttons that replace blanket netsh rules scoped by interface type; each change
 * redraws the panel from the same data string. The ban list compares a text snapshot held in
 * CurrentRuleGroup before rebuilding, and EditBan clears that snapshot to force a redraw. List
 * rows queue lookups in ScheduledRules, and a 1.5-second WinForms timer drains that queue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        private void ShowAdapterDetails(string data)
        {
            string[] p     = data.Split('|');
            string   iface = p.Length > 0 ? p[0] : "";
            string   alias = p.Length > 1 ? p[1] : "";
            string   ip    = p.Length > 2 ? p[2] : "";
            // Clearing the panel is required because this method is re-entered to refresh it;
            // without the clear, each redraw would stack new controls on top of the old ones.
            HeaderPanel.Controls.Clear();

            // The delegate's Label return value is used below to widen the profile row so its
            // longer text fits.
            Func<string, string, int, Label> row = AddDetailRow;

            // An empty interface type is shown as Loopback; ClassifyInterfaceType also returns
            // null for empty input, so no type controls are offered for it.
            string ifText  = iface == "" ? "Loopback" : iface;
            var head = new Label { Text = alias, Left = 20, Top = 15, Width = 500, Font = new Font(Font.FontFamily, 11, FontStyle.Bold) };
            HeaderPanel.Controls.Add(head);

            row("Interface type:", ifText, 55);
            row("IP address:", string.IsNullOrEmpty(ip) ? "-" : ip.Replace(",", ", "), 80);

            // An empty category means no profile is known for this alias, and the else branch then
            // describes the active profiles in general.
            string prof = App.NetworkInfo.GetNetworkCategory(alias);
            if (prof.Length > 0)
            {
                // The lower-case name, such as "public", is the key passed to the FirewallHelper
                // default-policy queries below.
                string ipl = prof.ToLowerInvariant();
                row("Network profile:", prof + (prof == "Public"  ? "   (strictest - untrusted network)"
                                             : (prof == "Domain"  ? "   (authenticated to your domain)" : "   (trusted network)")), 105)
                    .Width = 290;
                // "Profile lock": Windows may pick the wrong profile at start; while the lock is on, the
                // protection service puts the chosen profile back.
                string adapterId = App.NetworkInfo.GetAdapterIdByName(alias);
                // No adapter id means no lock checkbox is shown.
                if (adapterId != null)
                {
                    // A null lockProfile means unlocked. A value that differs from the current
                    // profile means Windows switched it, and the text says it is being restored.
                    string lockProfile = App.Controls.ProfileLockGuard.GetLockedProfile(adapterId);
                    var lockBox = new CheckBox
                    {
                        Left = 450, Top = 102, Width = 300,
                        Checked = lockProfile != null,
                        Text = lockProfile != null && lockProfile != prof
                               ? "Profile lock on " + lockProfile + " (Windows changed it - being restored)"
                               : "Profile lock on " + (lockProfile ?? prof)
                    };
                    ToolTips.SetToolTip(lockBox,
                        "Windows decides the profile again at every start and sometimes gets it wrong (e.g. Domain -> Public,\n" +
                        "Public -> Private). Locked, the Quametix Protection service puts it back automatically.\n" +
                        "Domain can only be restored by making Windows re-detect the domain; a network Windows authenticated\n" +
                        "as Domain cannot be forced to Public/Private.");
                    // Click fires after Checked has toggled. Checked locks the currently shown
                    // profile, and unchecked passes null to clear the lock. The panel is redrawn
                    // even after an error, so the box shows the stored state again.
                    lockBox.Click += (s2, e2) =>
                    {
                        try
                        {
                            App.Controls.ProfileLockGuard.SetLockedProfile(adapterId, lockBox.Checked ? prof : null, alias);
                        }
                        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Profile lock", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                        ShowAdapterDetails(data);
                    };
                    HeaderPanel.Controls.Add(lockBox);
                }

                // Block-all takes precedence. Otherwise only a default inbound action equal to 1
                // is shown as Allow, and any other result, null included, is shown as Block.
                bool? blockAll = Firewall.FirewallHelper.GetBlockAllInbound(ipl);
                string din = blockAll == true
                    ? "Block all (even allowed programs)"
                    : (Firewall.FirewallHelper.GetDefaultInboundAction(ipl) == 1 ? "Allow  - every port open unless a rule blocks it!" : "Block (unless a rule allows it)");
                row("Default inbound:", din, 130);
                // Only 0 is shown as Block; any other value, null included, is shown as Allow.
                int? dout = Firewall.FirewallHelper.GetDefaultOutboundAction(ipl);
                row("Default outbound:", dout == 0 ? "Block - Quametix asks per program" : "Allow (any program may connect out)", 155);
            }
            else
            {
                // Without a per-adapter profile, these rows fall back to the profiles active on
                // the machine.
                row("Current profile:", DescribeCurrentProfile(), 105);
                row("Default inbound:", DescribeDefaultPolicies(), 130);
            }

            var note = new Label
            {
                Text = "Each adapter belongs to one network profile (Domain / Private / Public); the profile's defaults apply to it.\n" +
                       "Rules are scoped by profile and interface type, not by adapter name. The Rules sub-node shows the rules\n" +
                       "that apply to this interface. Outbound defaults are changed in the Outbound menu.",
                Left = 20, Top = 185, Width = 640, Height = DefaultScanGapSec, ForeColor = Color.DimGray
            };
            HeaderPanel.Controls.Add(note);

            // ============ Interface-type controls ============
            // Windows can't scope a firewall rule to one adapter by NAME, but it CAN by interface TYPE
            // (interfacetype=lan|wireless|ras). So these radios act on every adapter of the same type as the one here.
            string ifType = ClassifyInterfaceType(iface);
            // Null only comes from an empty interface type, so the panel ends here with just a
            // note.
            if (ifType == null)
            {
                HeaderPanel.Controls.Add(new Label { Text = "(No interface-type controls for this adapter - e.g. loopback.)", Left = 20, Top = 250, Width = 560, ForeColor = Color.DimGray });
                return;
            }
            // Rule names are the prefix plus a mode; for the wireless type, the block rule is the
            // prefix followed by "blockall".
            string pfx = "Quametix iface " + ifType + " ";
            // The modes are checked in the order blockall, allowall, allowlan, and the first rule
            // found wins; with none of them present, the mode is filter. ApplyInterfaceMode
            // deletes all three before adding one, so normally at most one exists.
            string currentMode = HasInterfaceRule(pfx + "blockall") ? "blockall"
                               : HasInterfaceRule(pfx + "allowall") ? "allowall"
                               : HasInterfaceRule(pfx + "allowlan") ? "allowlan" : "filter";

            var ifBox = new GroupBox { Text = "Controls (" + ifType.ToUpperInvariant() + "-type interfaces)", Left = 20, Top = 250, Width = 440, Height = 150 };
            HeaderPanel.Controls.Add(ifBox);
            // While IsFiltered is true, the radio handlers return early, so building the radios
            // cannot trigger ApplyInterfaceMode; the flag is reset once all four are added.
            IsFiltered = true;

            Action<string, string, int, string> addOption = (text, mode, top, hint) =>
            {
                var rb = new RadioButton { Text = text, Left = 15, Top = top, Width = 410, Checked = mode == currentMode };
                ToolTips.SetToolTip(rb, hint);
                // CheckedChanged fires for both the radio losing its check and the one gaining it;
                // only the newly checked radio applies its mode.
                rb.CheckedChanged += (s2, e2) =>
                {
                    if (IsFiltered || !rb.Checked) return;
                    ApplyInterfaceMode(ifType, mode, data);
                };
                ifBox.Controls.Add(rb);
            };
            addOption("Filter traffic (let the firewall rules decide)", "filter", 22, "Remove Quametix's blanket interface rules - normal Windows behaviour, the individual rules + profile default apply.");
            addOption("Allow ALL traffic on this interface", "allowall", 48, "Allow all inbound+outbound on every " + ifType.ToUpperInvariant() + " interface.");
            addOption("Allow LAN only (this computer's LAN / VPN networks)", "allowlan", 74, "Allow only traffic with this computer's own private networks (adapter subnets + routed LAN/VPN networks); everything else falls to the profile default.");
            addOption("Block ALL traffic on this interface", "blockall", 100, "Block all traffic on " + ifType.ToUpperInvariant() + " interfaces (a block rule overrides allow rules).");
            IsFiltered = false;
        }

        /// <summary>
        /// Looks up a firewall rule by its exact name, as built from the interface prefix.
        /// </summary>
        private static bool HasInterfaceRule(string name)
        {
            return Firewall.FirewallHelper.RuleExists(name);
        }

        /// <summary>Applies the interface-scoped Windows rule for the selected mode.</summary>
        private void ApplyInterfaceMode(string iface, string mode, string data)
        {
            // In viewer mode, nothing is changed.
            if (BlockIfViewerMode()) return;

            string pfx = "Quametix iface " + iface + " ";

            // Blocking all network traffic on an interface type is disruptive (it cuts every adapter of that type
            // until fixed) - confirm first.
            if (mode == "blockall" &&
                Firewall.MessageDialogs.ShowWithDetails(null, "Block ALL traffic on " + iface.ToUpperInvariant() + " interfaces?\n\n" +
                    "This cuts every connection on these interfaces until you pick another mode. (Affects all interfaces of this " +
                    "type - Windows can't target one adapter by name.)",
                    "Block all traffic", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, "Block all traffic") != DialogResult.Yes)
            {
                // Redrawing from data re-detects the mode from the existing rules, which rechecks
                // the radio that was active before.
                ShowAdapterDetails(data);   // back to the mode we were in (revert the checked radio)
                return;
            }

            // All three blanket rules for this type are deleted first, so filter mode is just this
            // deletion, and the other modes leave only their own rule behind.
            foreach (string v in new[] { "allowall", "allowlan", "blockall" })
                RunNetsh("advfirewall firewall delete rule name=\"" + pfx + v + "\"");

            if (mode != "filter")
            {
                // Adds two rules under one name, one inbound and one outbound. For example,
                // wireless allowlan adds two allow rules with interfacetype=wireless and a
                // remoteip list taken from LanRuleRemoteIps.
                string name = pfx + mode;
                string act  = mode == "blockall" ? "block" : "allow";
                string remote = mode == "allowlan"
                    ? " remoteip=" + App.NetworkInfo.LanRuleRemoteIps
                    : "";
                foreach (string dir in new[] { "in", "out" })
                    RunNetsh("advfirewall firewall add rule name=\"" + name + "\" dir=" + dir + " action=" + act +
                             " interfacetype=" + iface + remote + " enable=yes profile=any " +
                             "description=\"Quametix interface-scoped rule\"");
            }

            statusLabel.Text = iface + ": " + (mode == "filter" ? "filter (rules decide)" : mode);
            // The rule map is rebuilt on a background thread, while ReloadRules2 runs on the
            // calling thread straight after.
            var t = new System.Threading.Thread(RefreshRuleMap);
            t.IsBackground = true;
            t.Start();
            ReloadRules2();
        }

        /// <summary>Map a Windows adapter TYPE to the firewall interfacetype keyword, or null for none (loopback).</summary>
        private static string ClassifyInterfaceType(string type)
        {
            // Null counts as empty, and matching is by case-insensitive substring. The VPN
            // keywords are tested before the wireless ones, so a type containing both gives "ras".
            // "Wireless80211" gives "wireless", and "Ethernet" falls through to "lan".
            string t = (type ?? "").ToLowerInvariant();
            if (t.Length == 0) return null;   // loopback
            if (t.Contains("remoteaccess") || t.Contains("ras") || t.Contains("ppp") || t.Contains("vpn"))
                return "ras";
            if (t.Contains("wireless") || t.Contains("wifi") || t.Contains("802.11") || t.Contains("wi-fi"))
                return "wireless";
            return "lan";  // every other adapter counts as a normal LAN/Ethernet network
        }

        private static string DescribeCurrentProfile()
        {
            // pm is a bit mask of active profiles. pm & (pm - 1) is nonzero only when more than
            // one bit is set, so 3 & 2 = 2 makes the word plural.
            int? pm = Firewall.FirewallHelper.GetCurrentProfileTypes();
            return pm == null ? "?" : Firewall.FirewallHelper.FormatProfiles(pm.Value).Replace(",", ", ") + " profile" + ((pm.Value & (pm.Value - 1)) != 0 ? "s" : "");
        }

        private static string DescribeDefaultPolicies()
        {
            // Describe the defaults of the ACTIVE profiles only (not all three).
            int? pm = Firewall.FirewallHelper.GetCurrentProfileTypes();
            // An unknown mask is shown as "?".
            if (pm == null) return "?";
            List<string> parts = new List<string>();
            foreach (string p in new[] { "domain", "private", "public" })
            {
                // Profiles whose flag is not in the active mask are skipped.
                if ((pm.Value & Firewall.FirewallHelper.ParseProfileFlags(p)) == 0) continue;
                bool? blockAll = Firewall.FirewallHelper.GetBlockAllInbound(p);
                string inMode = blockAll == true ? "Block all (ignore allow rules)"
                                : (Firewall.FirewallHelper.GetDefaultInboundAction(p) == 1 ? "Allow" : "Block (unmatched)");
                // Capitalises the key, giving entries such as "Private: Block (unmatched)".
                parts.Add(char.ToUpperInvariant(p[0]) + p.Substring(1) + ": " + inMode);
            }
            // If no profile matched the mask, "?" is returned rather than an empty string.
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "?";
        }

        /// <summary>"2 hours", "3 days", "1 week", "Never", ... from ban duration</summary>
        private static string FormatBanDuration(BanRecord b)
        {
            // A ban without an expiry is permanent.
            if (b.Expires == null) return "Never";
            // The ban length in whole hours is rounded from the UTC difference between the expiry
            // and the ban time.
            int hours = (int)Math.Round((WebFilter.DateTimeConvert.ToUtc(b.Expires.Value) - WebFilter.DateTimeConvert.ToUtc(b.Banned)).TotalHours);
            // The exact lengths 1, 24, 168 and 720 hours use DescribeHours. Otherwise, a length
            // under 48 hours is given in hours, with a minimum of 1, so 0 becomes "1 hours". Whole
            // multiples of 168 are given in weeks, and anything else in rounded days: 336 gives "2
            // weeks", 72 gives "3 days", and 60 gives 2.5, which Math.Round sends to the even
            // value, "2 days".
            return hours == 1 || hours == 24 || hours == 168 || hours == 720
                ? Firewall.ProtectionSettings.DescribeHours(hours)
                : (hours < 48 ? Math.Max(1, hours) + " hours" : hours % 168 == 0 ? (hours / 168) + " weeks" : (int)Math.Round(hours / 24.0) + " days");
        }

        /// <summary>Strip a 'start-end' range down to its start address.</summary>
        private static string StripIpRange(string ip)
        {
            // Null passes through as null.
            if (ip == null) return null;
            int dash = ip.IndexOf('-');
            return dash > 0 ? ip.Substring(0, dash) : ip;
        }

        /// <summary>Re-render the banned list, but only rebuild the rows when the displayed data changed.</summary>
        private void RefreshBanList()
        {
            List<BanRecord> list = banStore.Active;

            // Snapshot of the displayed data.
            var snap = new System.Text.StringBuilder();
            // The snapshot also records whether a whois owner is known yet, so a lookup that
            // completes later changes the snapshot and causes a rebuild.
            foreach (BanRecord b in list)
                snap.Append(b.Ip).Append('|').Append(b.Attempts).Append('|').Append(b.Expires).Append('|')
                    .Append(b.UnderAttack).Append('|').Append(b.Reason).Append('|').Append(Whois.Owner(StripIpRange(b.Ip)).Length > 0).Append(';');
            string s = snap.ToString();
            // Filter text is not part of the snapshot, so a filter change only shows once
            // CurrentRuleGroup has been cleared, as EditBan does.
            if (s == CurrentRuleGroup) return;        // nothing visible changed
            CurrentRuleGroup = s;

            // BeginUpdate is paired with EndUpdate in the finally block, so the list repaints even
            // if building a row throws.
            ConnectionsList.BeginUpdate();
            try
            {
                ConnectionsList.Items.Clear();
                // AND-filter: every space-separated word must occur somewhere in the row.
                string[] terms = FilterBox != null ? FilterBox.Text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                                   : new string[0];

                foreach (BanRecord b in list)
                {
                    // The searched text joins the address, owner, country, reason, ban date and
                    // status. With the filter "de ssh", a row is kept only if it contains both
                    // words, ignoring case.
                    if (terms.Length > 0)
                    {
                        string ipO = StripIpRange(b.Ip);
                        string r = b.Ip + " " + Whois.Owner(ipO) + " " + Whois.Country(ipO) + " "
                                   + b.Reason + " " + b.Banned.ToString("yyyy-MM-dd HH:mm") + " "
                                   + BanStatusText(b);
                        if (!terms.All(w => r.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    }
                    string ipO2 = StripIpRange(b.Ip);
                    string released = "Banned permanently - released only when removed by hand";
                    // Time left is shown in days, truncated, from 48 hours up; in rounded hours
                    // from 90 minutes up; and in minutes otherwise, with a minimum of 1. 190
                    // minutes left gives "3 h", and an already-past expiry gives "1 min".
                    if (b.Expires != null)
                    {
                        TimeSpan left = WebFilter.DateTimeConvert.ToUtc(b.Expires.Value) - DateTime.UtcNow;
                        released = "Released " + b.Expires.Value.ToString("yyyy-MM-dd HH:mm") + " (in " +
                                   (left.TotalHours >= 48 ? (int)left.TotalDays + " days"
                                    : left.TotalMinutes >= 90 ? (int)Math.Round(left.TotalHours) + " h"
                                    : Math.Max(1, (int)left.TotalMinutes) + " min") + ")";
                    }
                    // The eighth column, index 7, holds the reason. The last-attempt column shows
                    // the ban time unless a later attempt was recorded.
                    var li = new ListViewItem(new[]
                    {
                        b.Ip, Whois.Owner(ipO2), Whois.Country(ipO2), b.Banned.ToString("yyyy-MM-dd HH:mm"), BanStatusText(b), b.Attempts.ToString(),
                        (b.LastAttempt != null && b.LastAttempt > b.Banned ? b.LastAttempt.Value : b.Banned).ToString("yyyy-MM-dd HH:mm"),
                        BanReasonText(b)
                    });
                    if (b.UnderAttack) released += "\nLength from Under Attack mode: its bans last at least 1 month.";
                    // A non-null rule name means an allow rule covers this address. The reason
                    // column is then prefixed and the row turns orange.
                    string allowRule = Firewall.FirewallAllowList.GetAllowedRuleName(ipO2);
                    if (allowRule != null)
                    {
                        li.SubItems[7].Text = "ALLOWED by your rule \"" + allowRule + "\" - this ban beats it. " + li.SubItems[7].Text;
                        released += "\nYour rule \"" + allowRule + "\" allows this address, but a ban is a block rule and a block always wins.\nRight-click > Remove (unban), then Whitelist: whitelisted addresses are never banned.";
                        li.ForeColor = Color.DarkOrange;
                    }
                    li.ToolTipText = released;
                    // Dark red marks rows with 50 or more attempts, but only when the orange
                    // allow-rule colour was not applied.
                    if (allowRule == null && b.Attempts >= 50) li.ForeColor = Color.FromArgb(170, 0, 0);
                    ConnectionsList.Items.Add(li);
                    // Column 1 receives the owner and column 2 the country once the queued lookup
                    // succeeds.
                    QueueOwnerLookup(li, ipO2, 1, 2);
                }
            }
            finally { ConnectionsList.EndUpdate(); }
            AutoSizeColumns(ConnectionsList, false);
            int ip = list.Count(IsPermanentBan);
            // When the filter hides rows, the status reads "Shown: 3 of 10 IPs"; otherwise it
            // reads "Banned: 10 IPs", with the permanent count appended when there are any.
            SetStatusText("Bans", (ConnectionsList.Items.Count < list.Count ? "Shown: " + ConnectionsList.Items.Count + " of " : "Banned: ") + list.Count + " IPs" + (ip > 0 ? " (" + ip + " permanent)" : ""));
            UpdateStatusLabels();
        }

        /// <summary>Edit one banned address in place.</summary>
        private void EditBan(string key)
        {
            // The key is the full stored Ip value, including any "start-end" range.
            if (string.IsNullOrEmpty(key) || BlockIfViewerMode()) return;
            BanRecord existing = banStore.Active.FirstOrDefault(b => b.Ip == key);
            if (existing == null) return;
            // False means the dialog was cancelled or closed without a successful OK, and nothing
            // is redrawn.
            if (!ShowBanEditor(existing)) return;

            // Clearing the snapshot makes RefreshBanList rebuild even if the compared text happens
            // to be unchanged.
            CurrentRuleGroup = null;          // force the next render to rebuild
            RefreshBanList();
            statusLabel.Text = "ban " + key + " updated";
        }

        /// <summary>
        /// Returns true only after the store accepted the edit and OK closed the dialog.
        /// </summary>
        private bool ShowBanEditor(BanRecord existing)
        {
            string ip1 = StripIpRange(existing.Ip);
            // The range end is the text after the first dash, and it is empty for a single
            // address.
            string ip2 = (existing.Ip.IndexOf('-') > 0) ? existing.Ip.Substring(existing.Ip.IndexOf('-') + 1) : "";
            // Pushes the lower controls down 22 pixels to make room for the Under Attack note.
            int extra = existing.UnderAttack ? 22 : 0;       // note line above Attempts
            Form dlg = new Form();
            dlg.Text = "Edit banned address"; dlg.ClientSize = new Size(420, 268 + extra);
            dlg.StartPosition = FormStartPosition.CenterParent; dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MaximizeBox = false; dlg.MinimizeBox = false; dlg.ShowInTaskbar = false;
            try
            {
                Firewall.DialogFrame frame = Firewall.DialogFrame.Create(dlg, @"shield", dlg.Text, "Change the address or range, the reason and how long the ban lasts.");
                Func<string, int, Label> addLabel = (t, top) =>
                {
                    var l = new Label { Text = t, Left = 14, Top = top, Width = 95 };
                    dlg.Controls.Add(l);
                    return l;
                };
                addLabel("IP address:", 14);
                var e1 = new TextBox { Left = 120, Top = 14, Width = 160, Text = ip1 }; dlg.Controls.Add(e1);
                addLabel("To (range):", 44);
                var e2 = new TextBox { Left = 120, Top = 44, Width = 160, Text = ip2 }; dlg.Controls.Add(e2);
                dlg.Controls.Add(new Label { Text = "empty = one address", Left = 288, Top = 47, Width = 125, ForeColor = Color.DimGray });
                addLabel("Reason:", 74);
                var er = new TextBox { Left = 120, Top = 74, Width = 284, Text = existing.Reason }; dlg.Controls.Add(er);
                addLabel("Date banned:", 104);
                var ed = new TextBox { Left = 120, Top = 104, Width = 160, Text = existing.Banned.ToString("yyyy-MM-dd HH:mm"), ReadOnly = true }; dlg.Controls.Add(ed);
                addLabel("Expires:", 134);
                var cbExp = new ComboBox { Left = 120, Top = 134, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
                string[] codes = { "h", "d", "w", "m", "never" };
                // The combo items follow AllowedAutoBanHours in order, so an item's index also
                // indexes codes once any inserted row is discounted.
                foreach (int h in Firewall.ProtectionSettings.AllowedAutoBanHours) cbExp.Items.Add(Firewall.ProtectionSettings.DescribeHours(h));
                string cur = FormatBanDuration(existing);
                int ix = cbExp.Items.IndexOf(cur);
                // A current length that is not one of the offered choices is inserted at the top
                // as "(unchanged)" and preselected.
                if (ix < 0) { cbExp.Items.Insert(0, cur + " (unchanged)"); ix = 0; }
                cbExp.SelectedIndex = ix; dlg.Controls.Add(cbExp);
                Label lExp = new Label { Left = 288, Top = 137, Width = 125, ForeColor = Color.DimGray,
                    Text = existing.Expires != null ? "until " + existing.Expires.Value.ToString("MM-dd HH:mm") : "" };
                dlg.Controls.Add(lExp);
                if (existing.UnderAttack) { dlg.Controls.Add(new Label { Left = 120, Top = 160, Width = 290, Height = 18, ForeColor = Color.FromArgb(170, 0, 0),
                    UseMnemonic = false, Text = BanStatusText(existing) + " - Under Attack mode makes bans last at least 1 month" }); }
                addLabel("Attempts:", 164 + extra);
                var atl = new Label { Left = 120, Top = 167 + extra, Width = DefaultScanGapSec, Text = existing.Attempts.ToString() }; dlg.Controls.Add(atl);
                // Reset only sets this flag and the shown count; the store receives it when OK
                // succeeds.
                bool countReset = false;
                var btnReset = new Button { Text = "Reset", Left = 186, Top = 162 + extra, Width = 80 };
                btnReset.Click += (s3, a3) =>
                {
                    countReset = true;
                    atl.Text = "0";
                };
                dlg.Controls.Add(btnReset);
                Label lEditErr = new Label { Left = 14, Top = 196 + extra, Width = 392, Height = 30, ForeColor = Color.FromArgb(190, 0, 0) }; dlg.Controls.Add(lEditErr);
                var bOK = new Button { Text = "OK", Left = 228, Top = 230 + extra, Width = 85, Height = 28 };
                var bCancel = new Button { Text = "Cancel", Left = 319, Top = 230 + extra, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
                dlg.Controls.AddRange(new Control[] { bOK, bCancel }); dlg.AcceptButton = bOK; dlg.CancelButton = bCancel;

                // OK: validate first and only change the ban on the success path - a failed check leaves the
                // dialog open for retry.
                bOK.Click += (s2, e) =>
                {
                    try
                    {
                        string a1 = e1.Text.Trim();
                        if (a1 == "") throw new Exception("Give the address.");
                        string range = e2.Text.Trim();
                        string newIp = (range == "" || range == a1) ? a1 : a1 + "-" + range;
                        // The duplicate check skips the ban's own unchanged key, so saving without
                        // changing the address is allowed.
                        if (newIp != existing.Ip && banStore.Active.Any(b => b.Ip == newIp))
                            throw new Exception("That IP is already banned - use a different address.");

                        // This subtracts the inserted "(unchanged)" row when present. A pick of -1
                        // means that row was kept, and the expiry stays as it was.
                        int pick = cbExp.SelectedIndex - (cbExp.Items.Count > Firewall.ProtectionSettings.AllowedAutoBanHours.Length ? 1 : 0);
                        // The store changes the ban under its old key (a non-owner copy forwards
                        // the edit to the service); the codes match AllowedAutoBanHours.
                        string error = banStore.Edit(existing.Ip, newIp, er.Text.Trim(), pick >= 0 && pick < codes.Length ? codes[pick] : "keep", countReset);
                        // The store reports failure as a message string; throwing routes it to the
                        // error label while the dialog stays open.
                        if (error != null) throw new Exception(error);
                        dlg.DialogResult = DialogResult.OK;
                    }
                    catch (Exception ex) { lEditErr.Text = ex.Message; }
                };
                frame.AddTrailingButtons(new Control[] { bCancel, bOK });
                frame.IsBare = true;
                // The frame is laid out after every control and button has been added, and before
                // the dialog is shown.
                frame.Layout();
                // Shown modally over this form; the finally block disposes the dialog whatever the
                // outcome.
                return dlg.ShowDialog(this) == DialogResult.OK;
            }
            finally { if (dlg != null) dlg.Dispose(); }
        }

        /// <summary>
        /// Maps the formatted length back to a one-letter code only when FormatBanDuration yields
        /// exactly one of these strings; any other length gives "".
        /// </summary>
        private static string BanDurationCode(BanRecord b)
        {
            string d = FormatBanDuration(b);
            return d == "Never" ? "never" : d == "1 hour" ? "h" : d == "1 day" ? "d" : d == "1 week" ? "w" : d == "1 month" ? "m" : "";
        }

        /// <summary>
        /// Returns the first local unicast address whose byte length matches the range, which keeps
        /// IPv4 and IPv6 apart, and which lies between the two bounds inclusive. It returns null
        /// when the range fails to parse, when no address matches, or when enumerating the adapters
        /// throws.
        /// </summary>
        static string FindLocalAddressInRange(string data)
        {
            byte[] lo, hi;
            if (!App.Controls.ScanExceptionList.TryParseRange(data, out lo, out hi)) return null;

            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        byte[] ip = ua.Address.GetAddressBytes();
                        if (ip.Length == lo.Length && App.Controls.ScanExceptionList.CompareAddresses(ip, lo) >= 0 && App.Controls.ScanExceptionList.CompareAddresses(ip, hi) <= 0)
                            return ua.Address.ToString();
                    }
                }
            }
            catch { }
            return null;
        }

        static string DescribeListenAddress(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return "";
            if (ip == "0.0.0.0") return "all IPv4 addresses";
            if (ip == "::" || ip == "[::]") return "all IPv6 addresses";
            return ip;
        }

        private void StartBanRefreshWorker()
        {
            // IsRuleDirty lets only one worker start; StartOwnerLookupWorker checks and sets the
            // same flag, so while it is set, neither method starts another thread.
            if (IsRuleDirty) return;
            IsRuleDirty = true;
            ChangeBusyCount(true);
            var t = new System.Threading.Thread(RefreshConnections);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// A right-click builds a fresh menu listing every column, ticked if its width is above 0.
        /// Clicking an item hides the column by setting its width to 0, or shows it again at 100
        /// pixels.
        /// </summary>
        private void EnableColumnSorting(ListView listView)
        {
            listView.ColumnClick += OnEmptyColumnClick;
            listView.MouseClick += (s, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                var menu = new ContextMenuStrip();
                foreach (ColumnHeader col in listView.Columns)
                {
                    // c holds this column for the item's click handler.
                    ColumnHeader c = col;
                    var item = new ToolStripMenuItem(c.Text) { Checked = c.Width > 0 };
                    item.Click += (s2, e2) => c.Width = c.Width > 0 ? 0 : 100;
                    menu.Items.Add(item);
                }
                menu.Show(listView, e.Location);
            };
        }

        private void StartOwnerLookupWorker()
        {
            if (IsRuleDirty) return;
            IsRuleDirty = true;
            ChangeBusyCount(true);
            var t = new System.Threading.Thread(RefreshDnsCache);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Returns early when the owner cell, and the country cell if one is given, already have
        /// text, or when there is no address. Calls from other threads are re-posted to the UI
        /// thread, because the queue and timer are only touched there.
        /// </summary>
        void QueueOwnerLookup(ListViewItem item, string lookupip, int ownCol, int ccCol = -1)
        {
            if (!string.IsNullOrEmpty(item.SubItems[ownCol].Text) &&
                (ccCol < 0 || !string.IsNullOrEmpty(item.SubItems[ccCol].Text))) return;      // already cached
            if (string.IsNullOrEmpty(lookupip)) return;
            if (InvokeRequired)
            {
                try { Action a = delegate { QueueOwnerLookup(item, lookupip, ownCol, ccCol); }; BeginInvoke(a); } catch { }
                return;
            }
            // The entry fields are reused: Count is the owner column, Rank the country column or
            // -1, and LastSeen the deadline 15 minutes ahead.
            ScheduledRules.Add(new ListItemEntry
            {
                Item     = item,
                Key      = lookupip,
                Count    = ownCol,
                Rank     = ccCol,
                LastSeen = DateTime.UtcNow.AddMinutes(15)
            });
            // The timer is created once and keeps ticking every 1.5 seconds after that.
            if (ScheduleTimer == null)
            {
                ScheduleTimer          = new System.Windows.Forms.Timer();
                ScheduleTimer.Interval = 1500;
                ScheduleTimer.Tick    += OnRefreshEvents2;
                ScheduleTimer.Start();
            }
        }

        void ProcessOwnerLookupQueue()
        {
            if (ScheduledRules.Count == 0) return;
            DateTime now = DateTime.UtcNow;
            // Iterates backwards so that RemoveAt does not shift entries still to be visited.
            for (int i = ScheduledRules.Count - 1; i >= 0; i--)
            {
                ListItemEntry r = ScheduledRules[i];
                // An entry is dropped once its deadline passes, or when its row has left the list,
                // unless the row's Tag is a DateTime.
                if (now > r.LastSeen || (r.Item.ListView == null && !(r.Item.Tag is DateTime)))
                {
                    // Expired, or the row was removed from its list.
                    ScheduledRules.RemoveAt(i);
                    continue;
                }
                bool visible = false;
                try
                {
                    ListView lv = r.Item.ListView;
                    if (lv != null && lv.Visible && lv.TopItem != null)
                    {
                        int idx = r.Item.Index, first = lv.TopItem.Index;
                        // A row counts as visible when it is within 80 rows of the top item; this
                        // flag is passed to Whois.Owner.
                        visible = idx >= first && idx < first + 80;  // prioritize visible rows
                    }
                }
                catch { }
                string owner = Whois.Owner(r.Key, visible);
                // With no owner yet, the entry stays queued and is retried on a later tick until
                // its deadline.
                if (string.IsNullOrEmpty(owner)) continue;
                try
                {
                    r.Item.SubItems[r.Count].Text = owner;
                    if (r.Rank >= 0) r.Item.SubItems[r.Rank].Text = Whois.Country(r.Key);
                }
                catch { }
                // The entry is removed only after the owner was found and written, even if writing
                // to the cells threw.
                ScheduledRules.RemoveAt(i);
            }
        }
    }
}
