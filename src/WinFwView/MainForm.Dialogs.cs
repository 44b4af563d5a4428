/*
 * Builds the main window's modal dialogs and the checks that decide which firewall log rows are
 * shown. The DNS-name dialog and report read each name's lookup state from DnsRuleEngine. The
 * group dialog edits either the port or the IP group store through one list-plus-editor layout,
 * and a small text prompt serves both group naming and other callers. The AI-access dialog keeps
 * port, listen address and on/off choice in the registry, then re-syncs the server and an inbound
 * firewall rule after each change. MatchesEvent chains the process, address, action and
 * zone/interface checks, and a parsed address range is cached in SortOrder until the filter text
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Firewall;
using App;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm
    {

        /// <summary>
        /// Returns a plain-text summary with one line per DNS-name entry, or a how-to hint when
        /// there are none. DateTime.MinValue in LastLookup or ExpiresAt means that step has not
        /// happened yet and prints "-"; a non-empty Status is appended as an error.
        /// </summary>
        private static string BuildDnsRulesReport()
        {
            var rules = DnsRuleEngine.ListEntries();
            if (rules.Count == 0)
                return "No rule uses a DNS name. Add one: edit a rule > Filtering > Remote: " +
                    "Address must match > DNS Name(s) (e.g. www.example.com, example.com).";
            // The header's bounds come from DefaultScanGapSec and the fixed 3600 s and 24 h
            // figures written here, not from the engine.
            var sb = new StringBuilder("Rules by DNS name - looked up again when the TTL ends (min " +
                MainForm.DefaultScanGapSec + " s, max " + 3600 +
                " s); an address stays " + 24 +
                " h after it was last seen; never an empty list (= any address).\n");
            foreach (var d in rules)
                sb.AppendLine("- " + d.Name +
                    "  rule(s): " + string.Join(", ", DnsRuleEngine.RulesContainingName(d.Name).ToArray()) +
                    "  addresses: " + (d.AddressSeen.Count == 0
                        ? "none yet" : string.Join(", ", d.AddressSeen.Keys.ToArray())) +
                    "  last lookup: " + (d.LastLookup == DateTime.MinValue ? "-" : DateTimeConvert.FormatIsoUtc(d.LastLookup)) +
                    "  next: " + (d.ExpiresAt == DateTime.MinValue ? "-" : DateTimeConvert.FormatIsoUtc(d.ExpiresAt)) +
                    "  TTL: " + d.TtlSeconds + " s" +
                    (string.IsNullOrEmpty(d.Status) ? "" : "  ERROR: " + d.Status));
            return sb.ToString();
        }

        private void ShowDnsNamesDialog()
        {
            // The using block disposes the form and every control added to it once ShowDialog
            // returns.
            using (var form = new Form
            {
                Text = "DNS names", Width = 900, Height = 460,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimizeBox = false
            })
            {
                var frame = DialogFrame.Create(form, "list", form.Text,
                    "Rules by name: the addresses Quametix found for each name and when it looks again.");
                form.Controls.Add(new Label { Left = 12, Top = 10, Width = 860, Height = 32, Text =
                    "Add a name in a rule: Edit rule > Filtering > Remote: Address must match > DNS Name(s). " +
                    "Each name is looked up again when its time to live ends (at least every minute, at most " +
                    "every hour); an address stays in the rule for 24 hours after it was last seen." });
                var list = new ListView { Left = 12, Top = 46, Width = 860, Height = 318,
                    View = View.Details, FullRowSelect = true, HideSelection = false };
                // Each column spec is "title|width"; for example "TTL|50" becomes a 50-pixel
                // column titled TTL.
                foreach (var col in ("DNS name|170;Rule(s)|150;Addresses|220;Last lookup|110;" +
                                     "TTL|50;Next lookup|110;Status|140").Split(';'))
                {
                    var p = col.Split('|');
                    list.Columns.Add(p[0], int.Parse(p[1]));
                }
                form.Controls.Add(list);

                Func<DateTime, string> formatTime = FormatTimestamp;
                // Rebuilds all rows from the engine's current entries. The selected name is read
                // from the row Tag before clearing and reselected afterwards, so a refresh keeps
                // the user's place; BeginUpdate/EndUpdate stop the list from repainting once per
                // row.
                Action refresh = () =>
                {
                    var selected = list.SelectedItems.Count == 0 ? null : list.SelectedItems[0].Tag as string;
                    list.BeginUpdate();
                    list.Items.Clear();
                    foreach (var d in DnsRuleEngine.ListEntries())
                    {
                        var item = new ListViewItem(d.Name);
                        item.SubItems.Add(string.Join(", ", DnsRuleEngine.RulesContainingName(d.Name).ToArray()));
                        item.SubItems.Add(d.AddressSeen.Count == 0
                            ? "none yet" : string.Join(", ", d.AddressSeen.Keys.ToArray()));
                        item.SubItems.Add(d.LastLookup == DateTime.MinValue ? "-" : formatTime(d.LastLookup));
                        item.SubItems.Add(d.TtlSeconds.ToString());
                        item.SubItems.Add(d.ExpiresAt == DateTime.MinValue ? "-" : formatTime(d.ExpiresAt));
                        // Status priority: a lookup error wins, then "Waiting" while no lookup has
                        // run, otherwise the name is shown as followed.
                        var status = !string.IsNullOrEmpty(d.Status) ? "Failed: " + d.Status
                            : (d.LastLookup == DateTime.MinValue ? "Waiting for the first lookup" : "Followed");
                        item.SubItems.Add(status);
                        item.Tag = d.Name;
                        list.Items.Add(item);
                        if (item.Tag != null && item.Tag.Equals(selected))
                            item.Selected = true;
                    }
                    list.EndUpdate();
                };
                refresh();

                int buttonX = 12;
                // Creates a button at the running x position, advances that position by the width
                // plus a 6-pixel gap, and hands the button to the frame's leading button row.
                Action<string, int, Action> addButton = (label, w, fn) =>
                {
                    var b = new Button { Text = label, Width = w, Left = buttonX };
                    buttonX += w + 6;
                    b.Click += delegate { fn(); };
                    frame.AddLeadingButtons(new Control[] { b });
                };
                addButton("Update DNS details now", 170, () =>
                {
                    // The callback can arrive after the dialog has closed or off the UI thread, so
                    // it returns once the form is disposed and marshals the refresh through
                    // BeginInvoke when needed.
                    DnsRuleEngine.UpdateAllRules(_ =>
                    {
                        if (form.IsDisposed) return;
                        if (form.InvokeRequired) form.BeginInvoke(refresh); else refresh();
                    }, true);
                });
                addButton("Delete", 70, () =>
                {
                    var selected = list.SelectedItems.Count == 0 ? null : list.SelectedItems[0].Tag as string;
                    if (selected == null) { MessageBox.Show(form, "Select a DNS name first."); return; }
                    if (MessageBox.Show(form, "Delete the DNS name " + selected + "?",
                            "Quametix", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    // The list is rebuilt straight away so the removed name disappears without
                    // waiting for another lookup.
                    DnsRuleEngine.RemoveNameFromRules(selected);
                    refresh();
                });
                addButton("Copy addresses", 120, () =>
                {
                    // Sub-item 2 is the Addresses column; its "none yet" placeholder counts as
                    // nothing to copy.
                    if (list.SelectedItems.Count == 0 || list.SelectedItems[0].SubItems[2].Text == "none yet")
                    { MessageBox.Show(form, "Select a DNS name."); return; }
                    Clipboard.SetText(list.SelectedItems[0].SubItems[2].Text);
                });
                var close = new Button { Text = "Close", Width = 90, DialogResult = DialogResult.OK };
                frame.AddTrailingButtons(new Control[] { close });

                frame.SetScrollAnchor(list, 120);
                frame.IsResizable = true;
                frame.IsBare = true;
                frame.Layout();
                form.ShowDialog(this);
            }
        }

        private void ShowIpGroups()
        {
            ShowGroups(false);
        }

        private void ShowGroups(bool isPorts)
        {
            ShowGroupsDialog(this, isPorts);
        }

        /// <summary>
        /// Shared editor for port groups (isPorts true) and IP address groups, backed by the
        /// matching store. The left list shows group names; the text box holds the selected group's
        /// entries, one per line, and is read-only while no group is selected. current names the
        /// group being edited, and the paths that switch it call save first so pending edits go to
        /// the old group.
        /// </summary>
        internal static void ShowGroupsDialog(IWin32Window parent, bool isPorts)
        {
            var store = isPorts ? PortGroups.Store : IpGroups.Store;
            using (var form = new Form
            {
                Text = isPorts ? "Port groups" : "IP address groups",
                Width = 640, Height = 460,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimizeBox = false
            })
            {
                var frame = DialogFrame.Create(form, "list", form.Text,
                    isPorts ? "Named sets of ports - pick one in a rule instead of typing ports."
                            : "Named sets of addresses - pick one in a rule or the whitelist instead of typing addresses.");
                form.Controls.Add(new Label { Left = 12, Top = 10, Width = 600, Text =
                    isPorts ? "Define a named group of ports, then pick it in a rule's " +
                        "\"Port must be\" dropdown (Local or Remote)."
                            : "Define a named group of IPs / ranges / subnets, then pick it in a rule's Address dropdown (Remote or Local)." });
                var list = new ListBox { Left = 12, Top = 36, Width = 200, Height = 330,
                    IntegralHeight = false };
                form.Controls.Add(new Label { Left = 224, Top = 36, Width = 380, Text =
                    isPorts ? "Entries (one per line - a port, e.g. 443, or a range 5000-5100):"
                            : "Entries (one per line - IP, 1.2.3.4-1.2.3.9, or 1.2.3.0/24):" });
                var entries = new TextBox { Left = 224, Top = 58, Width = 388, Height = 308,
                    Multiline = true, ScrollBars = ScrollBars.Vertical,
                    Font = new System.Drawing.Font("Consolas", 9), WordWrap = false };
                form.Controls.Add(list);
                form.Controls.Add(entries);

                string current = null;
                // Reloads the name list from the store and locks the editor when no group is
                // current; when a group is current the text is left alone so the caller can fill
                // it.
                Action refresh = () =>
                {
                    list.BeginUpdate();
                    list.Items.Clear();
                    foreach (var name in store.Names) list.Items.Add(name);
                    list.EndUpdate();
                    entries.ReadOnly = current == null;
                    if (current == null)
                        entries.Text = "";
                };
                // Writes the editor's lines back to the current group; does nothing when none is
                // selected.
                Action save = () =>
                {
                    if (current != null) store.Set(current, entries.Text.Split('\n'));
                };
                refresh();
                // Order matters: save writes the text box to the group that was current before the
                // selection moved, and only then does current switch and the box load the new
                // group's lines.
                list.SelectedIndexChanged += delegate
                {
                    save();
                    // Maps the list index to a name through store.Names, which relies on the list
                    // having been filled from that same sequence in the same order.
                    current = list.SelectedIndex >= 0 ? store.Names.ElementAt(list.SelectedIndex) : null;
                    refresh();
                    entries.Text = current == null ? "" : string.Join("\r\n", store.Get(current));
                };

                int buttonX = 12;
                Action<string, int, Action> addButton = (label, w, fn) =>
                {
                    var b = new Button { Text = label, Width = w, Left = buttonX };
                    buttonX += w + 6;
                    b.Click += delegate { fn(); };
                    frame.AddLeadingButtons(new Control[] { b });
                };
                addButton("New", 60, delegate
                {
                    // A cancelled or empty name does nothing; names are compared
                    // case-insensitively, so "Web" is refused when "web" exists.
                    var name = ShowTextPrompt(form, isPorts
                        ? "New port group - name:" : "New IP address group - name:", "New", "");
                    if (name == null || name.Length == 0) return;
                    if (store.Names.Contains(name, StringComparer.OrdinalIgnoreCase)) { MessageBox.Show(form, "A group with that name already exists."); return; }
                    store.Set(name, new string[0]); current = name;
                    refresh();
                    list.SelectedIndex = list.Items.IndexOf(name);
                });
                addButton("Rename", 72, delegate
                {
                    if (current == null) return;
                    var name = ShowTextPrompt(form, "Rename group:", "Rename", current);
                    if (name == null || name.Length == 0 || name == current) return;
                    if (store.Names.Contains(name, StringComparer.OrdinalIgnoreCase)) { MessageBox.Show(form, "A group with that name already exists."); return; }
                    // The new name is stored with the editor's text before the old one is removed,
                    // so the entries exist under one name or the other at every step.
                    store.Set(name, entries.Text.Split('\n'));
                    store.Remove(current);
                    current = name;
                    refresh();
                    list.SelectedIndex = list.Items.IndexOf(name);
                });
                addButton("Delete", 66, delegate
                {
                    if (current == null) return;
                    // Deletes without confirmation and clears the editor through refresh.
                    store.Remove(current);
                    current = null;
                    refresh();
                });
                addButton("Import...", 80, delegate
                {
                    var dlg = new OpenFileDialog { Title = "Import group", Filter = "Text file (*.txt)|*.txt|All files|*.*", CheckFileExists = true };
                    if (dlg.ShowDialog(form) != DialogResult.OK) return;
                    // The group is named after the file, so importing "office.txt" creates group
                    // "office"; a clash with an existing name aborts the import.
                    var name = Path.GetFileNameWithoutExtension(dlg.FileName);
                    if (store.Names.Contains(name, StringComparer.OrdinalIgnoreCase)) { MessageBox.Show(form, "A group with that name already exists."); return; }
                    // Blank lines and lines starting with '#' after leading spaces are dropped,
                    // which also skips the header line that Export writes.
                    var lines = File.ReadAllLines(dlg.FileName)
                        .Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#"));
                    // Pending edits go to the previously current group before current is switched
                    // to the imported one.
                    save();
                    current = name;
                    store.Set(name, lines);
                    refresh();
                    list.SelectedIndex = list.Items.IndexOf(name);
                });
                addButton("Export...", 80, delegate
                {
                    if (current == null) return;
                    // Saving first makes the exported file match what is on screen rather than the
                    // last stored version.
                    save();
                    var dlg = new SaveFileDialog { Title = "Export group", FileName = current, Filter = "Text file (*.txt)|*.txt" };
                    if (dlg.ShowDialog(form) != DialogResult.OK) return;
                    // Writes a '#' header line, the entries and a trailing line break, all
                    // separated by "\r\n".
                    var sb = new StringBuilder("# Quametix " + (isPorts ? "port group" : "IP address group") + "\r\n");
                    sb.Append(string.Join("\r\n", store.Get(current)));
                    sb.Append("\r\n");
                    File.WriteAllText(dlg.FileName, sb.ToString());
                });
                // Closing the dialog by any route keeps the last edits.
                form.FormClosing += delegate { save(); };

                var close = new Button { Text = "Close", Width = 90, DialogResult = DialogResult.OK };
                frame.AddTrailingButtons(new Control[] { close });
                frame.SetScrollAnchor(entries, 120);
                frame.IsResizable = true;
                frame.IsBare = true;
                frame.Layout();
                // Keeps the name list's bottom edge aligned with the editor after the frame lays
                // out or resizes the form.
                entries.SizeChanged += delegate { list.Height = entries.Bottom - list.Top; };
                list.Height = entries.Bottom - list.Top;
                form.ShowDialog(parent);
            }
        }

        private string PromptText(string prompt, string title, string initial)
        {
            return ShowTextPrompt(this, prompt, title, initial, null);
        }

        /// <summary>
        /// Shows a one-line text prompt and returns the trimmed text on OK, or null on Cancel or
        /// close; an all-space entry comes back as an empty string, which the group callers here
        /// treat like a cancel. hint replaces the default subtitle.
        /// </summary>
        internal static string ShowTextPrompt(IWin32Window parent, string prompt, string title, string initial, string hint = null)
        {
            using (var form = new Form
            {
                Text = title, Width = 420, Height = 150,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false
            })
            {
                var frame = DialogFrame.Create(form, "list", title, hint ?? "The group's name - rules and the whitelist show it.");
                form.Controls.Add(new Label { Left = 12, Top = 14, Width = 380, Text = prompt });
                var box = new TextBox { Left = 12, Top = 40, Width = 380, Text = initial ?? "" };
                form.Controls.Add(box);
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 196, Top = 74, Width = 80 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 282, Top = 74, Width = 80 };
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                // Enter clicks OK and Escape clicks Cancel.
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                frame.AddTrailingButtons(new Control[] { cancel, ok });
                frame.IsBare = true;
                frame.Layout();
                return form.ShowDialog(parent) == DialogResult.OK ? box.Text.Trim() : null;
            }
        }

        /// <summary>
        /// Dialog for the read-only MCP server. Current values are loaded into the controls before
        /// any event handler is attached, so filling them triggers no restart; each later change is
        /// written to the registry and followed by a server reconfigure, a firewall-rule update and
        /// a status refresh.
        /// </summary>
        private void ShowMcpDialog()
        {
            // The controls below read mcpServer.Running and BindHost, so the server object must
            // exist first.
            if (mcpServer == null) ConfigureMcpServer();

            using (var form = new Form
            {
                Text = "AI access (MCP server)", Width = 680, Height = 530,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false
            })
            {
                var frame = DialogFrame.Create(form, "plug", form.Text,
                    "Lets your own AI tools read Quametix's data - read-only.");
                form.Controls.Add(new Label { Left = 14, Top = 12, Width = 640, Height = 48, Text =
                    "Lets an AI (Claude, Codex, or any MCP client) READ the firewall data you see here - " +
                    "log, rules, bans, ports, connections - so it can answer questions and make " +
                    "recommendations. It is READ-ONLY and never changes anything." });
                var chkEnable = new CheckBox { Left = 16, Top = 64, Width = 150, Text = "Enable server", Checked = mcpServer.Running };
                form.Controls.Add(chkEnable);
                var lblPort = new Label { Left = 190, Top = 66, Width = 90, Text = "Port:" };
                form.Controls.Add(lblPort);
                // The port comes from the registry value McpPort, defaulting to 8731.
                var txtPort = new TextBox { Left = 284, Top = 63, Width = 70, Text = ReadRegistryInt("McpPort", 8731).ToString() };
                form.Controls.Add(txtPort);
                var btnToken = new Button { Left = 380, Top = 62, Width = 120, Text = "New token" };
                ToolTips.SetToolTip(btnToken, "Make a new secret key - the old one stops working");
                form.Controls.Add(btnToken);

                var lblBind = new Label { Left = 16, Top = 100, Width = 130, Text = "Listen on:" };
                form.Controls.Add(lblBind);
                var cmbBind = new ComboBox { Left = 150, Top = 97, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
                cmbBind.Items.Add("127.0.0.1");
                foreach (var ip in GetLanAddresses()) cmbBind.Items.Add(ip);
                // A running server reports its actual bind address; otherwise the saved McpHost is
                // shown. If that address is no longer among the listed ones, the selection falls
                // back to the first item, 127.0.0.1.
                var currentBind = mcpServer.Running ? mcpServer.BindHost : ReadRegistryString("McpHost", "127.0.0.1");
                cmbBind.SelectedItem = currentBind;
                if (cmbBind.SelectedIndex < 0) cmbBind.SelectedIndex = 0;
                form.Controls.Add(cmbBind);
                var lblBindNote = new Label { Left = 360, Top = 94, Width = 300, Height = 30,
                    ForeColor = System.Drawing.Color.DimGray,
                    Text = "127.0.0.1 = this PC only (safest). A LAN/VPN address lets other PCs on your network connect." };
                form.Controls.Add(lblBindNote);

                var lblSetup = new Label { Left = 16, Top = 128, Width = 640, Height = 20,
                    Text = "Endpoint + setup for any MCP client (copy what you need):" };
                form.Controls.Add(lblSetup);
                var txtEndpoint = new TextBox { Left = 16, Top = 148, Width = 644, ReadOnly = true, Multiline = true,
                    Height = 250, ScrollBars = ScrollBars.Vertical,
                    Font = new System.Drawing.Font("Consolas", 9), WordWrap = false };
                form.Controls.Add(txtEndpoint);
                var lblMcpStatus = new Label { Left = 16, Top = 404, Width = 644, Height = 74,
                    ForeColor = System.Drawing.Color.DimGray };
                form.Controls.Add(lblMcpStatus);

                frame.SetScrollAnchor(txtEndpoint, 110);
                frame.IsBare = true;
                frame.Layout();

                Action updateStatus = () =>
                {
                    txtEndpoint.Text = McpEndpointUrl(false);
                    lblMcpStatus.Text = mcpServer.Running
                        ? "Running on " + mcpServer.BindHost + ":" + mcpServer.Port + "."
                        : "The server is off.";
                };
                // Reconfigures the server from the settings just written, re-applies the firewall
                // rule for the resulting state, then shows that state.
                Action startServer = () =>
                {
                    ConfigureMcpServer();
                    ApplyFirewallRule();
                    updateStatus();
                };
                // Normalises the typed port through ClampPort, writes the result back to the box
                // and the registry, and calls StartOrRestart only while the server is running, so
                // a stopped server stays stopped.
                Action applyPort = () =>
                {
                    var p = mcpServer.ClampPort(txtPort.Text);
                    txtPort.Text = p.ToString();
                    WriteRegistryInt("McpPort", p);
                    if (mcpServer.Running) mcpServer.StartOrRestart();
                    ApplyFirewallRule();
                    updateStatus();
                };
                // The port is applied when the box loses focus, on Enter with the key press
                // suppressed, and once more when the dialog closes.
                txtPort.Leave += delegate { applyPort(); };
                txtPort.KeyDown += (s, e) =>
                {
                    if (e.KeyCode == Keys.Enter) { applyPort(); e.SuppressKeyPress = true; }
                };
                form.FormClosing += delegate { applyPort(); };
                cmbBind.SelectedIndexChanged += delegate
                {
                    // In a DropDownList every item here is a string, so the fallback only covers a
                    // missing selection.
                    var bind = cmbBind.SelectedItem as string ?? "127.0.0.1";
                    WriteRegistryString("McpHost", bind);
                    startServer();
                };
                chkEnable.CheckedChanged += (s, e) =>
                {
                    WriteRegistryInt("McpEnabled", chkEnable.Checked ? 1 : 0);
                    startServer();
                };
                // The status refresh rebuilds the endpoint text after ResetToken replaces the key.
                btnToken.Click += delegate { mcpServer.ResetToken(); updateStatus(); };

                updateStatus();
                form.ShowDialog(this);
            }
        }

        private static string FirstLanAddress()
        {
            var cand = GetLanAddresses();
            return cand.Count > 0 ? cand[0] : "127.0.0.1";
        }

        /// <summary>
        /// Collects IPv4 addresses of interfaces that are up, in interface order and without
        /// duplicates, skipping loopback, non-private (by NetworkInfo.IsPrivateAddress) and
        /// 169.254.x.x link-local ones. An exception ends the scan and returns whatever was
        /// gathered so far.
        /// </summary>
        private static List<string> GetLanAddresses()
        {
            var list = new List<string>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(ua.Address)) continue;
                        var ip = ua.Address.ToString();
                        if (NetworkInfo.IsPrivateAddress(ip) && !ip.StartsWith("169.254.") && !list.Contains(ip)) list.Add(ip);
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>Removes the inbound rule for the AI access port and, when the server listens
        /// on an address other than 127.0.0.1, adds it again for that local address, LAN peers
        /// and this program only. Administrators only.</summary>
        private void ApplyFirewallRule()
        {
            if (!isAdministrator) return;
            var name = "Quametix AI access (MCP)";
            RunNetsh2("advfirewall firewall delete rule name=\"" + name + "\"");
            if (mcpServer == null || !mcpServer.Running || string.IsNullOrEmpty(mcpServer.BindHost) ||
                mcpServer.BindHost == "127.0.0.1") return;
            // The rule is rebuilt from the server's current port and bind address on every call,
            // so a port or address change moves the opening with it.
            RunNetsh2("advfirewall firewall add rule name=\"" + name + "\" dir=in action=allow " +
                "protocol=tcp " + "localport=" + mcpServer.Port + " localip=" + mcpServer.BindHost +
                " remoteip=" + NetworkInfo.LanRuleRemoteIps + " program=\"" + Application.ExecutablePath +
                "\" profile=any enable=yes " +
                "description=\"Quametix: read-only AI access from LAN/VPN addresses only\"");
        }

        private static string ProcessFileName(FwEvent ev)
        {
            if (ev == null || string.IsNullOrEmpty(ev.Process) || ev.Process == "-") return "";
            try { return Path.GetFileName(NtPath.ToDos(ev.Process)).ToLowerInvariant(); }
            catch { return ""; }
        }

        /// <summary>
        /// A row is shown only when it passes every active filter, checked in this order. The
        /// process filter compares against the lower-cased name from ProcessFileName, so
        /// FilterProfile has to be lower-case to match.
        /// </summary>
        private bool MatchesEvent(FwEvent ev)
        {
            if (FilterProfile != null && ProcessFileName(ev) != FilterProfile) return false;
            if (!MatchesAddress(ev)) return false;
            if (!MatchesAction(ev)) return false;
            if (!MatchesInterface(ev)) return false;
            return true;
        }

        private bool MatchesAction(FwEvent ev)
        {
            // Null rows and rows with RawLine set always pass the Allowed/Blocked/Dropped toggles.
            if (ev == null || ev.RawLine != null) return true;
            // While an address filter is active, a matching row that is not Dropped is shown even
            // if its action's toggle is off; Dropped rows still obey showDropped. Actions other
            // than the three known ones always pass.
            if (FilterAdapter != null && ev.Action != "Dropped" && MatchesAddress(ev)) return true;
            if (ev.Action == "Allowed") return showAllowed;
            if (ev.Action == "Blocked") return showBlocked;
            if (ev.Action == "Dropped") return showDropped;
            return true;
        }

        /// <summary>True if either endpoint of the row matches the address filter - an
        /// exact address or, when the filter is a range ('-') or subnet ('/'), an
        /// address contained in it.</summary>
        private bool MatchesAddress(FwEvent ev)
        {
            var filter = FilterAdapter;
            if (filter == null) return true;
            if (ev == null) return false;
            // Exact text match is tried first; a filter with no '-' or '/' can match only this
            // way.
            if (ev.SrcIp == filter || ev.DstIp == filter) return true;
            if (filter.IndexOf('-') < 0 && filter.IndexOf('/') < 0) return false;
            // SortOrder caches the parsed range keyed by its Label, so the filter text is parsed
            // once and again only when it changes.
            var parsed = SortOrder;
            if (parsed == null || parsed.Label != filter)
                SortOrder = parsed = ParseAddressRange(filter);
            // A null Salt marks a filter that failed to parse, which then matches nothing beyond
            // the exact-text check.
            return parsed.Salt != null &&
                (AddressInRange(ev.SrcIp, parsed) || AddressInRange(ev.DstIp, parsed));
        }

        /// <summary>
        /// Parses "first-last" or "base/prefix" into inclusive byte bounds, putting the low address
        /// in Salt and the high one in Cipher. On any parse failure, prefix out of range or mixed
        /// address families both stay null, which callers treat as unusable.
        /// </summary>
        private static CidrRange ParseAddressRange(string raw)
        {
            var p = new CidrRange { Label = raw };
            try
            {
                var dash = raw.IndexOf('-');
                var slash = raw.IndexOf('/');
                // dash > 0 requires text before the dash, and a range is tried before a subnet.
                if (dash > 0 &&
                    IPAddress.TryParse(raw.Substring(0, dash).Trim(), out var first) &&
                    IPAddress.TryParse(raw.Substring(dash + 1).Trim(), out var last))
                {
                    p.Salt = first.GetAddressBytes();
                    p.Cipher = last.GetAddressBytes();
                }
                else if (slash > 0 &&
                    IPAddress.TryParse(raw.Substring(0, slash).Trim(), out var baseAddr))
                {
                    var baseBytes = baseAddr.GetAddressBytes();
                    var lo = (byte[])baseBytes.Clone();
                    var hi = (byte[])baseBytes.Clone();
                    // The prefix must be 0 to 32 for IPv4 or 0 to 128 for IPv6; otherwise the
                    // bounds stay null.
                    if (int.TryParse(raw.Substring(slash + 1).Trim(), out var prefix) &&
                        prefix >= 0 && prefix <= baseBytes.Length * 8)
                    {
                        for (int i = prefix; i < baseBytes.Length * 8; i++)
                        {
                            var bit = 128 >> (i % 8);
                            lo[i / 8] = (byte)(lo[i / 8] & ~bit);
                            hi[i / 8] = (byte)(hi[i / 8] | bit);
                        }
                        p.Salt = lo;
                        p.Cipher = hi;
                    }
                }
                // An IPv4 bound paired with an IPv6 bound gives 4 and 16 bytes, and such a pair is
                // discarded.
                if (p.Salt != null && p.Salt.Length != p.Cipher.Length) p.Salt = p.Cipher = null;
            }
            catch { p.Salt = p.Cipher = null; }
            return p;
        }

        private static bool AddressInRange(string ip, CidrRange p)
        {
            if (string.IsNullOrEmpty(ip) || !IPAddress.TryParse(ip, out var a)) return false;
            var b = a.GetAddressBytes();
            if (b.Length != p.Salt.Length) return false;
            return CompareBytes(b, p.Salt) >= 0 && CompareBytes(b, p.Cipher) <= 0;
        }

        /// <summary>
        /// Lexicographic compare over x.Length bytes returning -1, 0 or 1; y must be at least as
        /// long, which the equal-length check in AddressInRange ensures.
        /// </summary>
        private static int CompareBytes(byte[] x, byte[] y)
        {
            for (int i = 0; i < x.Length; i++)
                if (x[i] != y[i]) return x[i] < y[i] ? -1 : 1;
            return 0;
        }

        /// <summary>
        /// Splits LogFilterMode on '|' into the chosen zone names ("lan", "internet"), compared
        /// case-sensitively; null or empty gives an empty set.
        /// </summary>
        private HashSet<string> GetZoneFilters()
        {
            return new HashSet<string>(
                (LogFilterMode ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Splits LogFilterText on '|' into "profile:..." and "adapter:..." keys, compared
        /// case-insensitively.
        /// </summary>
        private HashSet<string> GetInterfaceFilters()
        {
            return new HashSet<string>(
                (LogFilterText ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The zone check applies only when exactly one zone is chosen; none or both mean no zone
        /// limit. Choosing "internet" also rejects rows whose remote address is empty or "-".
        /// </summary>
        private bool MatchesInterface(FwEvent ev)
        {
            if (ev == null) return true;
            var inbound = string.Equals(ev.Direction, "Inbound", StringComparison.OrdinalIgnoreCase);
            var scope = GetZoneFilters();
            if (scope.Count == 1)
            {
                var raw = inbound ? ev.SrcIp : ev.DstIp; // the remote (other) side of the packet
                var localPeer = NetworkInfo.IsPrivateAddress(raw);
                if (scope.Contains("lan") && !localPeer) return false;
                if (scope.Contains("internet") &&
                    (localPeer || string.IsNullOrEmpty(raw) || raw == "-")) return false;
            }
            // With no interface keys every row passes; otherwise the local and remote addresses,
            // swapped by direction, go to NetworkInfo.FindInterface, and the row passes when
            // either its profile or its adapter was chosen.
            var keys = GetInterfaceFilters();
            if (keys.Count == 0) return true;
            string prof, adapter;
            NetworkInfo.FindInterface(inbound ? ev.DstIp : ev.SrcIp, inbound ? ev.SrcIp : ev.DstIp, out adapter, out prof);
            return (prof.Length > 0 && keys.Contains("profile:" + prof)) ||
                   (adapter.Length > 0 && keys.Contains("adapter:" + adapter));
        }

        /// <summary>
        /// Both prefixes are eight characters long, so Substring(8) leaves the bare name; other
        /// keys come back unchanged.
        /// </summary>
        private static string StripFilterPrefix(string key)
        {
            if (key == null) return "";
            return key.StartsWith("profile:") ? key.Substring(8) :
                   key.StartsWith("adapter:") ? key.Substring(8) : key;
        }

        // Filter-button text: the chosen profiles and adapters, then "LAN only" or
        // "internet only" when exactly one side is chosen.
        private string DescribeFilters()
        {
            var parts = GetInterfaceFilters().Select(StripFilterPrefix).ToList();
            var zones = GetZoneFilters();
            // Any single zone other than "lan" is described as internet only.
            if (zones.Count == 1) parts.Add(zones.Contains("lan") ? "LAN only" : "internet only");
            return string.Join(" + ", parts.ToArray());
        }
    }
}
