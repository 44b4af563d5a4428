/*
 * Shows a four-tab editor for one firewall rule, checks the input when OK is clicked and writes
 * the rule only when the caller calls Apply. A constructor first builds every control with
 * BuildControls, then fills them, either from the values of a packet or from an existing FwRule.
 * Every change to the Hours of Use controls, the action or the direction re-parses the schedule
 * field and refreshes its note. CheckInput, run on OK, looks up any DNS names into dnsNames and
 * dnsAddresses. Apply reads those fields and the schedule as they were left, rewrites the rule
 * through netsh only when RuleChanged finds a difference, then saves DNS names, Hours of Use and
 * the optional ban.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Controls;
using Firewall;

namespace WinFwView
{
    /// <summary>
    /// The firewall rule editor, for a new rule (from a log line, a port or empty) and for an
    /// existing one. Four tabs: General (action, direction, protocol, profiles, program),
    /// Filtering (service preset, ports, addresses, DNS names), Restrictions (interface types,
    /// Hours of Use) and Actions (also ban the packet's address). OK only checks the input;
    /// Apply writes the rule and returns null or the error text.
    /// </summary>
    internal sealed class RuleDialog : Form
    {
        // name, protocol, port
        static readonly string[][] Services =
        {
            new[] { "Remote Desktop (RDP)", "TCP", "3389" }, new[] { "SSH", "TCP", "22" }, new[] { "HTTP", "TCP", "80" },
            new[] { "HTTPS", "TCP", "443" }, new[] { "FTP", "TCP", "21" }, new[] { "SMB (file sharing)", "TCP", "445" },
            new[] { "SMTP (mail)", "TCP", "25" }, new[] { "IMAPS", "TCP", "993" }, new[] { "DNS", "UDP", "53" },
            new[] { "MS SQL", "TCP", "1433" }, new[] { "MySQL", "TCP", "3306" }, new[] { "PostgreSQL", "TCP", "5432" },
            new[] { "VNC", "TCP", "5900" }, new[] { "WinRM", "TCP", "5985,5986" }, new[] { "NTP", "UDP", "123" },
        };

        /// <summary>
        /// Each entry holds the label shown in quickCombo, the days text for
        /// WeeklySchedule.ParseDayMask and the times text. Entry i sits at combo index i + 1, after
        /// the "Quick choice..." item.
        /// </summary>
        static readonly string[][] QuickHours =
        {
            new[] { "Working hours", "Mon-Fri", "08:00-18:00" }, new[] { "Evenings", "every day", "18:00-23:00" },
            new[] { "Nights", "every day", "22:00-06:00" }, new[] { "Weekend", "Sat,Sun", "00:00-24:00" },
        };

        /// <summary>
        /// Null for a new rule. RuleChanged, SetDescription and Apply use this to tell creating a
        /// rule from replacing one.
        /// </summary>
        readonly FwRule original;
        /// <summary>
        /// Called with the address, a duration letter and a reason text. It may be null, and the
        /// ban controls then stay disabled.
        /// </summary>
        readonly Action<string, char, string> banAddress;
        /// <summary>
        /// The DNS names already registered for the edited rule. When it is non-empty, Apply must
        /// update or drop them even if the DNS box was emptied.
        /// </summary>
        readonly List<string> originalNames;
        /// <summary>
        /// The Hours of Use entry found for the edited rule. It is passed to SaveRule so the old
        /// entry can be replaced, moved or removed.
        /// </summary>
        readonly HoursOfUseService.ScheduledRule originalSchedule;
        string packetIp;
        /// <summary>
        /// Set by CheckInput from a successful lookup. When it is non-null, it replaces the remote
        /// address in BuildArguments and makes RuleChanged report a change.
        /// </summary>
        string dnsAddresses;
        List<string> dnsNames;
        /// <summary>
        /// Recomputed by UpdateHoursControls. It is null when Hours of Use is unticked or when the
        /// times text cannot be parsed.
        /// </summary>
        WeeklySchedule schedule;

        TextBox nameBox, descriptionBox, programBox, localPortBox, remotePortBox, localIpBox, remoteIpBox, dnsBox, hoursBox;
        ComboBox actionCombo, directionCombo, protocolCombo, serviceCombo, interfaceCombo, quickCombo, banCombo;
        CheckBox enabledCheck, domainCheck, privateCheck, publicCheck, hoursCheck, banCheck;
        CheckBox[] dayChecks;
        Label hoursNote, banLabel;

        /// <summary>A new rule; the packet's values pre-fill it (empty strings = not known).</summary>
        public RuleDialog(string action, string direction, string protocol, string srcIp, string dstIp, string dstPort, string srcPort, Action<string, char, string> banAddress)
        {
            this.banAddress = banAddress;
            // All control fields are created here, so this call must come before any of them is
            // used.
            BuildControls("New rule");
            // Both spellings are accepted. Anything else counts as inbound.
            bool outbound = direction == "Outbound" || direction == "Out";
            // Only "Allowed" or "Allow" selects Allow. Every other action text, including an empty
            // one, selects Block.
            actionCombo.SelectedIndex = action == "Allowed" || action == "Allow" ? 0 : 1;
            directionCombo.SelectedIndex = outbound ? 1 : 0;
            protocolCombo.Text = HoursOfUseService.NormalizeProtocol(protocol);
            // For an inbound packet the source is the other side; outbound it is the destination.
            remoteIpBox.Text = outbound ? dstIp ?? "" : srcIp ?? "";
            // The packet's destination port is the port on the remote side for outbound traffic
            // and the port on this computer for inbound traffic.
            if (outbound) remotePortBox.Text = dstPort ?? ""; else localPortBox.Text = dstPort ?? "";
            string port = dstPort ?? "";
            nameBox.Text = (actionCombo.SelectedIndex == 0 ? "Allow " : "Block ") + (outbound ? "out " : "in ") + protocolCombo.Text + (port.Length > 0 ? " " + port : "") + (remoteIpBox.Text.Length > 0 ? " " + remoteIpBox.Text : "");
            enabledCheck.Checked = true;
            domainCheck.Checked = privateCheck.Checked = publicCheck.Checked = true;
            interfaceCombo.SelectedIndex = 0;
        }

        /// <summary>An existing rule.</summary>
        public RuleDialog(FwRule rule, Action<string, char, string> banAddress)
        {
            original = rule;
            this.banAddress = banAddress;
            BuildControls("Edit rule");
            nameBox.Text = rule.Name ?? "";
            descriptionBox.Text = ReadDescription(rule);
            // Only "Yes", in any case, ticks Enabled.
            enabledCheck.Checked = string.Equals(rule.Enabled, "Yes", StringComparison.OrdinalIgnoreCase);
            actionCombo.SelectedIndex = string.Equals(rule.Action, "Allow", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
            directionCombo.SelectedIndex = rule.Dir == "Out" ? 1 : 0;
            protocolCombo.Text = HoursOfUseService.NormalizeProtocol(rule.Protocol);
            string profiles = rule.Profiles ?? "";
            // An empty profile list, or one containing "Any", ticks all three profiles.
            // RuleChanged expands the original value the same way.
            bool all = profiles.Length == 0 || profiles.IndexOf("Any", StringComparison.OrdinalIgnoreCase) >= 0;
            domainCheck.Checked = all || profiles.IndexOf("Domain", StringComparison.OrdinalIgnoreCase) >= 0;
            privateCheck.Checked = all || profiles.IndexOf("Private", StringComparison.OrdinalIgnoreCase) >= 0;
            publicCheck.Checked = all || profiles.IndexOf("Public", StringComparison.OrdinalIgnoreCase) >= 0;
            // "Any", "*", null and empty all show as an empty box, because an empty box means any.
            programBox.Text = IsAny(rule.Program) ? "" : rule.Program;
            localPortBox.Text = IsAny(rule.LocalPort) ? "" : rule.LocalPort;
            remotePortBox.Text = IsAny(rule.RemotePort) ? "" : rule.RemotePort;
            localIpBox.Text = IsAny(rule.LocalIp) ? "" : rule.LocalIp;
            remoteIpBox.Text = IsAny(rule.RemoteIp) ? "" : rule.RemoteIp;
            interfaceCombo.SelectedIndex = InterfaceIndex(rule.InterfaceTypes);
            // A rule that follows DNS names shows the names instead of its current addresses.
            originalNames = DnsRuleEngine.GetRule(rule.Name);
            // The remote address box is cleared so that CheckInput's check for "address or names,
            // not both" passes for an unedited rule.
            if (originalNames != null && originalNames.Count > 0) { dnsBox.Text = string.Join(", ", originalNames.ToArray()); remoteIpBox.Text = ""; }
            originalSchedule = HoursOfUseService.FindRule(rule);
            if (originalSchedule != null && originalSchedule.Schedule != null)
            {
                hoursCheck.Checked = true;
                // Day index i of the schedule ticks dayChecks[i], which are laid out in the same
                // order in BuildControls.
                for (int i = 0; i < 7; i++) dayChecks[i].Checked = originalSchedule.Schedule.IsDayOn(i);
                hoursBox.Text = originalSchedule.Schedule.RangesText;
            }
            // Refreshes the enabled states and the note after all loaded values are in place.
            UpdateHoursControls();
        }

        /// <summary>
        /// Treats null, empty, "Any" and "*" as meaning any value.
        /// </summary>
        static bool IsAny(string value) { return string.IsNullOrEmpty(value) || value == "Any" || value == "*"; }

        public void SetProgram(string path) { programBox.Text = path ?? ""; }

        public void SetDescription(string text)
        {
            descriptionBox.Text = text ?? "";
            // For a new rule, a non-empty description also replaces the generated name.
            if (original == null && !string.IsNullOrEmpty(text)) nameBox.Text = text;
        }

        /// <summary>The other side of the packet the rule is made from: it can be banned at once (Actions tab).</summary>
        public void SetPacketIp(string ip)
        {
            // An empty address becomes null, so the checks below and in Apply need only a null
            // test.
            packetIp = string.IsNullOrEmpty(ip) ? null : ip;
            // The ban can be offered only when both a packet address and the ban callback exist.
            banCheck.Enabled = banCombo.Enabled = packetIp != null && banAddress != null;
            banLabel.Text = packetIp != null ? "The address of this packet: " + packetIp : "No address known - ban from the Ban List instead.";
        }

        /// <summary>
        /// The Hours of Use note: what the rule does within and outside the hours. block / outbound
        /// describe the rule; serviceRuns false adds that the protection service must run.
        /// </summary>
        public static string HoursSummary(WeeklySchedule schedule, bool block, bool outbound, bool serviceRuns)
        {
            if (schedule == null) return "The rule applies always.";
            // The schedule's own text describes the days and times. serviceRuns only chooses the
            // closing sentence.
            return (block ? "Blocks " : "Allows ") + (outbound ? "outbound" : "inbound") + " only " + schedule + " (this computer's clock) - outside these hours the rule is off."
                + (serviceRuns ? " The Quametix Protection service switches it on and off." : " The Quametix Protection service switches it - it is not running now.");
        }

        /// <summary>
        /// Lays out the form and its four tabs. Each tab uses its own y cursor, which starts at 12
        /// and is advanced by AddField and AddCombo.
        /// </summary>
        void BuildControls(string title)
        {
            Text = title;
            Font = DialogFrame.Body;
            ClientSize = new Size(520, 430);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;

            TabControl tabs = new TabControl { Left = 8, Top = 8, Width = 504, Height = 370 };
            TabPage general = new TabPage("General"), filtering = new TabPage("Filtering"), restrictions = new TabPage("Restrictions"), actions = new TabPage("Actions");
            tabs.TabPages.AddRange(new[] { general, filtering, restrictions, actions });
            Controls.Add(tabs);

            int y = 12;
            nameBox = AddField(general, "Name:", ref y);
            descriptionBox = AddField(general, "Description:", ref y);
            enabledCheck = new CheckBox { Left = 110, Top = y, Width = 200, Text = "Enabled" }; general.Controls.Add(enabledCheck); y += 30;
            actionCombo = AddCombo(general, "Action:", new object[] { "Allow", "Block" }, ref y);
            directionCombo = AddCombo(general, "Direction:", new object[] { "Inbound", "Outbound" }, ref y);
            protocolCombo = AddCombo(general, "Protocol:", new object[] { "Any", "TCP", "UDP", "ICMPv4", "ICMPv6" }, ref y);
            // Left editable so that a protocol number can be typed. CheckInput accepts a number
            // from 0 to 255.
            protocolCombo.DropDownStyle = ComboBoxStyle.DropDown;
            general.Controls.Add(new Label { Left = 12, Top = y + 3, Width = 95, Text = "Profiles:" });
            domainCheck = new CheckBox { Left = 110, Top = y, Width = 80, Text = "Domain" };
            privateCheck = new CheckBox { Left = 195, Top = y, Width = 80, Text = "Private" };
            publicCheck = new CheckBox { Left = 280, Top = y, Width = 80, Text = "Public" };
            general.Controls.AddRange(new Control[] { domainCheck, privateCheck, publicCheck }); y += 32;
            programBox = AddField(general, "Program:", ref y);
            // Narrowed so the Browse button fits at its right.
            programBox.Width = 270;
            Button browse = new Button { Left = 386, Top = programBox.Top - 1, Width = 90, Height = 25, Text = "Browse..." };
            browse.Click += OnBrowseProgram;
            general.Controls.Add(browse);
            general.Controls.Add(new Label { Left = 110, Top = y, Width = 370, Height = 36, ForeColor = Color.DimGray, Text = "Empty = every program." });

            y = 12;
            // Item 0 is a placeholder, and item i stands for Services[i - 1]. For example, item 2
            // reads "SSH - TCP 22".
            serviceCombo = AddCombo(filtering, "Service:", new object[] { "(choose to fill protocol and port)" }.Concat(Services.Select(s => (object)(s[0] + " - " + s[1] + " " + s[2]))).ToArray(), ref y);
            serviceCombo.SelectedIndex = 0;
            serviceCombo.SelectedIndexChanged += OnServiceChosen;
            localPortBox = AddField(filtering, "Local port:", ref y);
            remotePortBox = AddField(filtering, "Remote port:", ref y);
            filtering.Controls.Add(new Label { Left = 110, Top = y - 4, Width = 370, Height = 30, ForeColor = Color.DimGray, Text = "e.g. 443 or 5000-5100, several with commas, or a port group name (Rules > Port groups). Empty = any. TCP / UDP only." }); y += 30;
            localIpBox = AddField(filtering, "Local address:", ref y);
            remoteIpBox = AddField(filtering, "Remote address:", ref y);
            filtering.Controls.Add(new Label { Left = 110, Top = y - 4, Width = 370, Height = 30, ForeColor = Color.DimGray, Text = "An address, range (1.2.3.4-1.2.3.9), subnet (1.2.3.0/24), several with commas, or an IP group name. Empty = any." }); y += 30;
            dnsBox = AddField(filtering, "DNS name(s):", ref y);
            filtering.Controls.Add(new Label { Left = 110, Top = y - 4, Width = 370, Height = 46, ForeColor = Color.DimGray, Text = "Instead of a remote address, e.g. www.example.com, example.com - no wildcards. Looked up at OK; Quametix keeps the rule's addresses up to date." });

            y = 12;
            interfaceCombo = AddCombo(restrictions, "Interfaces:", new object[] { "All", "LAN (wired)", "Wireless", "Remote access (VPN)" }, ref y);
            GroupBox hours = new GroupBox { Left = 8, Top = y, Width = 476, Height = 270, Text = "Hours of Use" };
            restrictions.Controls.Add(hours);
            hoursCheck = new CheckBox { Left = 12, Top = 22, Width = 300, Text = "Only at these times" };
            hoursCheck.CheckedChanged += OnHoursChanged;
            hours.Controls.Add(hoursCheck);
            dayChecks = new CheckBox[7];
            for (int i = 0; i < 7; i++)
            {
                // Each box is 64 pixels right of the previous one. The first five days start
                // ticked.
                dayChecks[i] = new CheckBox { Left = 12 + i * 64, Top = 50, Width = 60, Text = WeeklySchedule.DayName(i), Checked = i < 5 };
                dayChecks[i].CheckedChanged += OnHoursChanged;
                hours.Controls.Add(dayChecks[i]);
            }
            hours.Controls.Add(new Label { Left = 12, Top = 84, Width = 50, Text = "Times:" });
            hoursBox = new TextBox { Left = 66, Top = 81, Width = 200, Text = "08:00-18:00" };
            hoursBox.TextChanged += OnHoursChanged;
            hours.Controls.Add(hoursBox);
            quickCombo = new ComboBox { Left = 276, Top = 81, Width = 186, DropDownStyle = ComboBoxStyle.DropDownList };
            quickCombo.Items.Add("Quick choice...");
            foreach (string[] q in QuickHours) quickCombo.Items.Add(q[0]);
            quickCombo.SelectedIndex = 0;
            quickCombo.SelectedIndexChanged += OnQuickChosen;
            hours.Controls.Add(quickCombo);
            hours.Controls.Add(new Label { Left = 66, Top = 108, Width = 396, Height = 30, ForeColor = Color.DimGray, Text = "One or more times, e.g. 08:00-12:00, 13:00-17:00; 22:00-06:00 runs into the next morning; 00:00-24:00 = the whole day." });
            // UseMnemonic is off so that an ampersand in the parse reason or the summary is shown
            // as it is.
            hoursNote = new Label { Left = 12, Top = 146, Width = 452, Height = 90, UseMnemonic = false };
            hours.Controls.Add(hoursNote);

            y = 12;
            banCheck = new CheckBox { Left = 12, Top = y, Width = 460, Text = "Also ban this address (Ban List)", Enabled = false };
            actions.Controls.Add(banCheck); y += 30;
            banCombo = AddCombo(actions, "Ban for:", new object[] { "1 day", "1 week", "permanently" }, ref y);
            banCombo.SelectedIndex = 1;
            banCombo.Enabled = false;
            banLabel = new Label { Left = 12, Top = y, Width = 460, Height = 40, ForeColor = Color.DimGray, Text = "No address known - ban from the Ban List instead.", UseMnemonic = false };
            actions.Controls.Add(banLabel);

            Button ok = new Button { Text = "OK", Left = 332, Top = 392, Width = 85, Height = 28 };
            Button cancel = new Button { Text = "Cancel", Left = 427, Top = 392, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
            ok.Click += OnOkClicked;
            Controls.AddRange(new Control[] { ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            // The action and the direction change the wording of the Hours of Use summary, so they
            // refresh it as well.
            actionCombo.SelectedIndexChanged += OnHoursChanged;
            directionCombo.SelectedIndexChanged += OnHoursChanged;
            // hoursCheck exists by now, so this first call passes the guard and fills the note.
            UpdateHoursControls();
        }

        /// <summary>
        /// The label sits 3 pixels lower so that it lines up with the box text. The shared cursor y
        /// moves down 30 pixels for the next row.
        /// </summary>
        static TextBox AddField(Control parent, string label, ref int y)
        {
            parent.Controls.Add(new Label { Left = 12, Top = y + 3, Width = 95, Text = label });
            TextBox box = new TextBox { Left = 110, Top = y, Width = 366 };
            parent.Controls.Add(box);
            y += 30;
            return box;
        }

        static ComboBox AddCombo(Control parent, string label, object[] items, ref int y)
        {
            parent.Controls.Add(new Label { Left = 12, Top = y + 3, Width = 95, Text = label });
            ComboBox combo = new ComboBox { Left = 110, Top = y, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.AddRange(items);
            parent.Controls.Add(combo);
            y += 30;
            return combo;
        }

        void OnBrowseProgram(object sender, EventArgs e)
        {
            // Only an existing file can be chosen. Cancel leaves the program box unchanged.
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Programs (*.exe)|*.exe|All files|*.*", CheckFileExists = true })
                if (dlg.ShowDialog(this) == DialogResult.OK) programBox.Text = dlg.FileName;
        }

        // The preset fills the protocol and the port on this computer's side of the direction.
        void OnServiceChosen(object sender, EventArgs e)
        {
            // Index 0 is the placeholder and -1 means no choice; neither fills anything.
            if (serviceCombo.SelectedIndex <= 0) return;
            string[] service = Services[serviceCombo.SelectedIndex - 1];
            protocolCombo.Text = service[1];
            // Outbound fills the remote port and inbound fills the local port. Example: HTTPS
            // chosen for an inbound rule sets TCP and local port 443.
            if (directionCombo.SelectedIndex == 1) remotePortBox.Text = service[2]; else localPortBox.Text = service[2];
        }

        void OnQuickChosen(object sender, EventArgs e)
        {
            if (quickCombo.SelectedIndex <= 0) return;
            string[] quick = QuickHours[quickCombo.SelectedIndex - 1];
            // Bit i of the mask ticks dayChecks[i].
            int mask = WeeklySchedule.ParseDayMask(quick[1]);
            for (int i = 0; i < 7; i++) dayChecks[i].Checked = (mask & (1 << i)) != 0;
            hoursBox.Text = quick[2];
            hoursCheck.Checked = true;
            // Resetting to the placeholder lets the same quick choice be picked again. The
            // re-entered handler returns at once on index 0.
            quickCombo.SelectedIndex = 0;
        }

        void OnHoursChanged(object sender, EventArgs e) { UpdateHoursControls(); }

        void UpdateHoursControls()
        {
            // Events can fire while BuildControls is still creating controls. Until the Hours of
            // Use check box exists, there is nothing to update.
            if (hoursCheck == null) return;
            foreach (CheckBox day in dayChecks) day.Enabled = hoursCheck.Checked;
            hoursBox.Enabled = quickCombo.Enabled = hoursCheck.Checked;
            string why = null;
            // Parses the ticked day names, joined by commas, followed by a space and the times
            // text. Example: the first five days with "08:00-18:00". On failure the schedule is
            // null and why holds the reason.
            schedule = hoursCheck.Checked ? WeeklySchedule.Parse(DaysText() + " " + hoursBox.Text, out why) : null;
            bool serviceRuns = false;
            // Any failure to ask for the service status counts as the service not running.
            try { serviceRuns = PipeClient.GetServiceStatus() == System.ServiceProcess.ServiceControllerStatus.Running; } catch { }
            // Red marks an unreadable schedule while Hours of Use is ticked.
            hoursNote.ForeColor = hoursCheck.Checked && schedule == null ? Color.FromArgb(190, 0, 0) : Color.DimGray;
            hoursNote.Text = hoursCheck.Checked && schedule == null ? "Not readable: " + why : HoursSummary(schedule, actionCombo.SelectedIndex == 1, directionCombo.SelectedIndex == 1, serviceRuns);
        }

        string DaysText()
        {
            // Produces the ticked days' names in day order, joined by commas. It gives an empty
            // string when no day is ticked.
            return string.Join(",", Enumerable.Range(0, 7).Where(i => dayChecks[i].Checked).Select(i => WeeklySchedule.DayName(i)).ToArray());
        }

        static string ResolvePorts(string text) { return ResolveGroup(PortGroups.Store, text); }
        static string ResolveAddresses(string text) { return ResolveGroup(IpGroups.Store, text); }

        // A group's name (any case) gives its entries; anything else is taken as typed, without spaces.
        static string ResolveGroup(NamedGroups groups, string text)
        {
            // Example: " web " gives the entries of a group named "Web". "80, 443" gives "80,443".
            // Blank text gives "".
            string t = (text ?? "").Trim();
            if (t.Length == 0) return "";
            string group = groups.Names.FirstOrDefault(n => string.Equals(n, t, StringComparison.OrdinalIgnoreCase));
            return group != null ? groups.Resolve(group) : t.Replace(" ", "");
        }

        /// <summary>
        /// Every comma-separated entry must pass PortGroups.CheckEntry, which returns null for a
        /// valid entry.
        /// </summary>
        static bool IsPortList(string ports) { return ports.Split(',').All(p => PortGroups.CheckEntry(p) == null); }

        // OK checks everything that can be checked before writing; the dialog stays open on a problem.
        void OnOkClicked(object sender, EventArgs e)
        {
            string problem = CheckInput();
            // Returning without setting DialogResult keeps the dialog open, so the user can
            // correct the input.
            if (problem != null) { MessageDialogs.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Returns the first problem found, or null. The protocol names are compared
        /// case-sensitively: "TCP" passes, "tcp" fails and "6" passes as a number.
        /// </summary>
        string CheckInput()
        {
            if (nameBox.Text.Trim().Length == 0) return "Give the rule a name.";
            if (nameBox.Text.IndexOf('"') >= 0) return "The name cannot contain quotes.";
            if (!domainCheck.Checked && !privateCheck.Checked && !publicCheck.Checked) return "Choose at least one profile.";
            string protocol = protocolCombo.Text.Trim();
            int number;
            if (protocol.Length == 0 || (protocol != "Any" && protocol != "TCP" && protocol != "UDP" && protocol != "ICMPv4" && protocol != "ICMPv6" && !(int.TryParse(protocol, out number) && number >= 0 && number <= 255)))
                return "The protocol must be Any, TCP, UDP, ICMPv4, ICMPv6 or a number 0-255.";
            string local = ResolvePorts(localPortBox.Text), remote = ResolvePorts(remotePortBox.Text);
            // Ports are checked after group names are resolved, so a port group counts as given
            // ports.
            if ((local.Length > 0 || remote.Length > 0) && protocol != "TCP" && protocol != "UDP") return "Ports need the protocol TCP or UDP.";
            if (local.Length > 0 && !IsPortList(local)) return "The local port is not a port, range or port group: " + localPortBox.Text;
            if (remote.Length > 0 && !IsPortList(remote)) return "The remote port is not a port, range or port group: " + remotePortBox.Text;
            if (programBox.Text.Trim().Length > 0 && programBox.Text.IndexOf('"') >= 0) return "The program path cannot contain quotes.";
            // The note already holds "Not readable: " and the parse reason.
            if (hoursCheck.Checked && schedule == null) return "Hours of Use: " + hoursNote.Text;
            // Reset on every OK, so that results from an earlier attempt never reach Apply.
            dnsNames = null;
            dnsAddresses = null;
            if (dnsBox.Text.Trim().Length > 0)
            {
                if (remoteIpBox.Text.Trim().Length > 0) return "Give either a remote address or DNS names, not both.";
                string reason;
                dnsNames = DnsRuleEngine.ParseNameList(dnsBox.Text, out reason);
                if (reason != null) return reason;
                string note;
                // The lookup can take a while. The finally block restores the cursor even when the
                // lookup throws.
                Cursor = Cursors.WaitCursor;
                try { dnsAddresses = DnsRuleEngine.RefreshNames(dnsNames, out note); }
                finally { Cursor = Cursors.Default; }
                // A name nobody can find keeps the editor open - an empty list would mean any address.
                if (string.IsNullOrEmpty(dnsAddresses)) return note ?? "No address found for these names.";
                // Addresses were found, but the note reports something about the lookup. It is
                // shown and the dialog still closes.
                if (note != null) MessageDialogs.Show(this, note, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return null;
        }

        /// <summary>
        /// Builds the netsh arguments for the rule. Example: an outbound Block rule for TCP remote
        /// port 443 with all profiles ticked gives name="X" dir=out action=block protocol=tcp
        /// profile=any enable=yes interfacetype=any remoteport=443.
        /// </summary>
        string BuildArguments(string name)
        {
            bool outbound = directionCombo.SelectedIndex == 1;
            string protocol = protocolCombo.Text.Trim();
            List<string> profiles = new List<string>();
            if (domainCheck.Checked) profiles.Add("domain");
            if (privateCheck.Checked) profiles.Add("private");
            if (publicCheck.Checked) profiles.Add("public");
            string args = "name=\"" + name + "\" dir=" + (outbound ? "out" : "in") + " action=" + (actionCombo.SelectedIndex == 0 ? "allow" : "block")
                + " protocol=" + (protocol == "Any" ? "any" : protocol.ToLowerInvariant())
                + " profile=" + (profiles.Count == 3 ? "any" : string.Join(",", profiles.ToArray()))
                + " enable=" + (enabledCheck.Checked ? "yes" : "no")
                + " interfacetype=" + new[] { "any", "lan", "wireless", "ras" }[Math.Max(0, interfaceCombo.SelectedIndex)];
            string local = ResolvePorts(localPortBox.Text), remote = ResolvePorts(remotePortBox.Text);
            if (local.Length > 0) args += " localport=" + local;
            if (remote.Length > 0) args += " remoteport=" + remote;
            // Addresses found for DNS names take the place of the remote address box.
            string localIp = ResolveAddresses(localIpBox.Text), remoteIp = dnsAddresses ?? ResolveAddresses(remoteIpBox.Text);
            if (localIp.Length > 0) args += " localip=" + localIp;
            if (remoteIp.Length > 0) args += " remoteip=" + remoteIp;
            if (programBox.Text.Trim().Length > 0) args += " program=\"" + programBox.Text.Trim() + "\"";
            // The value is wrapped in double quotes, so any double quote inside it becomes an
            // apostrophe.
            if (descriptionBox.Text.Trim().Length > 0) args += " description=\"" + descriptionBox.Text.Trim().Replace("\"", "'") + "\"";
            return args;
        }

        // Also SafeDnsSwitcher's runner: TrackCommand only records advfirewall commands.
        internal static string RunNetsh(string arguments)
        {
            // The command is recorded before netsh runs.
            OwnChangeTracker.TrackCommand(arguments);
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    // Both output streams are read to the end before waiting for the process to
                    // exit.
                    string output = p.StandardOutput.ReadToEnd(), error = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    // Returns null on exit code 0. Otherwise it returns netsh's output and error
                    // text joined and trimmed, which serves as the error message.
                    return p.ExitCode == 0 ? null : (output + " " + error).Trim();
                }
            }
            catch (Exception ex) { return ex.Message; }
        }

        bool RuleChanged()
        {
            // A new rule always counts as changed.
            if (original == null) return true;
            string profiles = string.Join(",", new[] { domainCheck.Checked ? "Domain" : null, privateCheck.Checked ? "Private" : null, publicCheck.Checked ? "Public" : null }.Where(p => p != null).ToArray());
            string origProfiles = original.Profiles ?? "";
            // An original with no profiles or with "Any" is expanded so that it matches three
            // ticked boxes. Example: "Any" against all boxes ticked gives "Domain,Private,Public"
            // on both sides, which is no change.
            if (origProfiles.Length == 0 || origProfiles.IndexOf("Any", StringComparison.OrdinalIgnoreCase) >= 0) origProfiles = "Domain,Private,Public";
            // Compares each control with the original in the form used when loading it. Looked-up
            // DNS addresses always count as a change. DNS names that have been removed count when
            // the original had names and dnsNames is null.
            return nameBox.Text.Trim() != original.Name || (directionCombo.SelectedIndex == 1 ? "Out" : "In") != original.Dir || !string.Equals(actionCombo.SelectedIndex == 0 ? "Allow" : "Block", original.Action, StringComparison.OrdinalIgnoreCase)
                || enabledCheck.Checked != string.Equals(original.Enabled, "Yes", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(HoursOfUseService.NormalizeProtocol(original.Protocol), protocolCombo.Text.Trim(), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(profiles.Replace(" ", ""), origProfiles.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)
                || (IsAny(original.Program) ? "" : original.Program) != programBox.Text.Trim()
                || (IsAny(original.LocalPort) ? "" : original.LocalPort) != ResolvePorts(localPortBox.Text)
                || (IsAny(original.RemotePort) ? "" : original.RemotePort) != ResolvePorts(remotePortBox.Text)
                || (IsAny(original.LocalIp) ? "" : original.LocalIp) != ResolveAddresses(localIpBox.Text)
                || dnsAddresses != null || (IsAny(original.RemoteIp) ? "" : original.RemoteIp) != ResolveAddresses(remoteIpBox.Text)
                || (originalNames != null && originalNames.Count > 0 && dnsNames == null)
                || descriptionBox.Text.Trim() != ReadDescription(original).Trim()
                || interfaceCombo.SelectedIndex != InterfaceIndex(original.InterfaceTypes);
        }

        // The rule's stored data ("value: v2.30|Action=...|Desc=...|") holds the description.
        static string ReadDescription(FwRule rule)
        {
            // Returns the text after "Desc=" in the first '|'-separated part that starts with it.
            // If there is no such part, or reading the info throws, it returns an empty string.
            string info;
            try { info = FirewallHelper.GetRuleInfo(rule) ?? ""; } catch { return ""; }
            foreach (string part in info.Split('|'))
                if (part.StartsWith("Desc=", StringComparison.Ordinal)) return part.Substring(5);
            return "";
        }

        static int InterfaceIndex(string types)
        {
            types = types ?? "";
            // Wireless is checked first, then RemoteAccess or RAS, then Lan, so a mixed value such
            // as "Lan,Wireless" gives 2. Anything else gives 0 (All).
            return types.IndexOf("Wireless", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : types.IndexOf("RemoteAccess", StringComparison.OrdinalIgnoreCase) >= 0 || types.IndexOf("RAS", StringComparison.OrdinalIgnoreCase) >= 0 ? 3 : types.IndexOf("Lan", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
        }

        /// <summary>
        /// Writes the rule (a new one, or the edited one replaced), its DNS names, its Hours of Use
        /// and the ban. Returns null, or what failed.
        /// </summary>
        public string Apply()
        {
            // The trimmed name is used for netsh, the DNS names and the Hours of Use alike.
            string name = nameBox.Text.Trim();
            bool outbound = directionCombo.SelectedIndex == 1;
            // An unchanged rule skips netsh, and only its DNS names, Hours of Use and ban are
            // handled.
            if (RuleChanged())
            {
                // Per-user app rules of Windows cannot be written back through netsh.
                if (original != null && (!string.IsNullOrEmpty(original.User) || !string.IsNullOrEmpty(original.Package)))
                    return "this is one of Windows' per-user app rules - only its Hours of Use can be changed here";
                // The new name is recorded before any firewall change is made.
                OwnChangeTracker.Record(name);
                string parked = null;
                if (original != null)
                {
                    // The old rule is set aside under a unique name, so a failed write can put it back.
                    parked = "Quametix-edit-" + Guid.NewGuid().ToString("N");
                    // If the rename fails, nothing has been added yet, so Apply can simply return
                    // the error.
                    string renameError = FirewallHelper.RenameRule(original, parked);
                    if (renameError != null) return renameError;
                }
                string error = RunNetsh("advfirewall firewall add rule " + BuildArguments(name));
                if (original != null)
                {
                    // If the add failed, the parked rule is renamed back, using a copy of the
                    // original that carries the parked name. If the add succeeded, the parked rule
                    // is deleted.
                    if (error != null) FirewallHelper.RenameRule(new FwRule { Name = parked, Dir = original.Dir, Action = original.Action, Protocol = original.Protocol, LocalPort = original.LocalPort, RemotePort = original.RemotePort, LocalIp = original.LocalIp, RemoteIp = original.RemoteIp, Program = original.Program, Profiles = original.Profiles, Enabled = original.Enabled, User = original.User, Package = original.Package }, original.Name);
                    else FirewallHelper.RemoveRulesNamed(parked);
                }
                // After this point the rule is in the firewall. Any later failure returns a
                // message saying the rule was written.
                if (error != null) return error;
            }
            // DNS names: registered for the rule (or dropped when the box was emptied).
            if (dnsNames != null || (originalNames != null && originalNames.Count > 0))
                if (!DnsRuleEngine.SetRuleNames(name, dnsNames, original != null ? original.Name : null)) return "the rule was written, but its DNS names could not be saved";
            // Hours of Use belong to the rule's identity; a changed identity moves them.
            HoursOfUseService.ScheduledRule scheduled = HoursOfUseService.CreateRule(name, outbound ? "Out" : "In", protocolCombo.Text.Trim(), programBox.Text.Trim(), original != null ? original.User ?? "" : "", original != null ? original.Package ?? "" : "");
            // Saves only when there is a schedule now or there was one before. Unticking Hours of
            // Use passes null, and originalSchedule lets SaveRule drop or move the old entry.
            if (schedule != null || originalSchedule != null)
                if (!HoursOfUseService.SaveRule(scheduled, hoursCheck.Checked ? schedule : null, originalSchedule)) return "the rule was written, but its Hours of Use could not be saved";
            // The ban needs the box ticked and enabled, a packet address and the callback. Combo
            // index 0, 1 or 2 becomes 'd', 'w' or 'p', and the reason names the rule.
            if (banCheck.Checked && banCheck.Enabled && packetIp != null && banAddress != null)
                banAddress(packetIp, banCombo.SelectedIndex == 0 ? 'd' : banCombo.SelectedIndex == 1 ? 'w' : 'p', "rule \"" + name + "\"");
            // Null tells the caller that everything was written.
            return null;
        }
    }
}
