/*
 * Small holder classes each keep the references and delegates that one piece of the main window's
 * UI needs, and expose methods that are hooked up as event handlers or callbacks. They cover
 * several areas: group list editing (rename, delete, import, export), the MCP server dialog, the
 * filter menus, the Security event log prompt, the address detail window with its background
 * location lookup, list view copy and select-all, the network list dialog, and locating a search
 * text in the visible lists. The MCP dialog state ties the running server, the settings saved in
 * the registry and the firewall rule together, so that starting, stopping, changing port, host or
 * token keeps them in step. Timers used here are one-shot: each handler stops and disposes its
 * timer on the first tick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Firewall;
using App;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        private sealed partial class GroupActions
        {
            /// <summary>
            /// Does nothing without a selected group. The prompt is prefilled with the current
            /// name, and an empty, cancelled or unchanged answer leaves everything as it was.
            /// </summary>
            public void RenameGroup()
            {
                if (SelectedGroup == null) return;
                string newName = MainForm.ShowTextPrompt(Holder.Dialog, "Rename group:", "Rename", SelectedGroup, null);
                if (!string.IsNullOrEmpty(newName) && newName != SelectedGroup)
                {
                    // OnSelect runs before the store is changed, as it does before every store
                    // change in this class, so it still sees the group under its old name.
                    OnSelect();
                    GroupsHolder.Groups.Rename(SelectedGroup, newName);
                    // The selection is cleared before OnChanged, so the refresh runs with no
                    // selected group. The list is then pointed at the new name by value, which
                    // selects it only if the refreshed list contains that string.
                    SelectedGroup = null;
                    OnChanged();
                    GroupList.SelectedItem = newName;
                }
            }

            /// <summary>
            /// Needs a selected group and an explicit Yes in the confirmation dialog. Any other
            /// answer leaves the group in place.
            /// </summary>
            public void DeleteGroup()
            {
                if (SelectedGroup == null) return;
                if (MessageDialogs.ShowWithDetails(null, "Delete group \"" + SelectedGroup + "\"?", "Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question, "Delete group") == DialogResult.Yes)
                {
                    // The name is copied first because SelectedGroup is nulled before the removal,
                    // so later handlers never see a selection that no longer exists.
                    string name = SelectedGroup;
                    SelectedGroup = null;
                    GroupsHolder.Groups.Remove(name);
                    // The editor is emptied because the text it showed belonged to the removed
                    // group.
                    Editor.Clear();
                    OnChanged();
                }
            }

            /// <summary>
            /// Only an OK from the file dialog changes the store. After the import the selection is
            /// dropped and OnChanged refreshes the view.
            /// </summary>
            public void ImportGroups()
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Filter = "Group files (*.txt)|*.txt|All files|*.*";
                    if (dialog.ShowDialog(Holder.Dialog) == DialogResult.OK)
                    {
                        OnSelect();
                        GroupsHolder.Groups.ImportFrom(dialog.FileName);
                        SelectedGroup = null;
                        OnChanged();
                    }
                }
            }

            /// <summary>
            /// Exporting writes the whole store to the chosen file and does not change the
            /// selection or call OnChanged.
            /// </summary>
            public void ExportGroups()
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Filter = "Group files (*.txt)|*.txt";
                    dialog.FileName = GroupsHolder.Changed ? "portgroups.txt" : "ipgroups.txt";
                    if (dialog.ShowDialog(Holder.Dialog) == DialogResult.OK)
                    {
                        OnSelect();
                        GroupsHolder.Groups.ExportTo(dialog.FileName);
                    }
                }
            }

            /// <summary>
            /// Closing the form runs OnSelect once more, so the current selection gets the same
            /// handling as before any other store change.
            /// </summary>
            public void OnClosing(object sender, FormClosingEventArgs e)
            {
                OnSelect();
            }

            public void ResizeList(object sender, EventArgs e)
            {
                // Stretches the list so its bottom edge lines up with the editor's bottom. For
                // example, with the editor bottom at 400 and the list top at 120, the height
                // becomes 280.
                GroupList.Height = Editor.Bottom - GroupList.Top;
            }

            private static bool IsSet(string value)
            {
                // Only null counts as unset, so an empty string counts as set.
                return value != null;
            }

            private static bool IsValidEntry(string value)
            {
                // Whitespace-only input is rejected before CheckEntry runs, and a null result from
                // CheckEntry means the entry is accepted. The value must not be null, because Trim
                // is called on it.
                return value.Trim().Length > 0 && PortGroups.CheckEntry(value) == null;
            }
        }

        /// <summary>
        /// Forwards an event to the stored refresh delegate. The delegate must be assigned before
        /// the event fires.
        /// </summary>
        private sealed class GroupRefreshHandler
        {
            public GroupActions owner;
            public DialogHolder mainForm;
            public GroupStoreHolder store;
            public Action refresh;

            public void OnRefresh(object sender, EventArgs e)
            {
                refresh();
            }
        }

        /// <summary>
        /// Keeps the dialog window in a shared object, so handlers created before the window exists
        /// can still reach it once it is assigned.
        /// </summary>
        private sealed class McpContext
        {
            public Form Window;
        }

        /// <summary>
        /// Holds the MCP dialog's controls and the delegates the dialog's creator assigns. The
        /// onChanged, startServer and onApply delegates are what the handlers below actually call.
        /// </summary>
        private sealed class McpDialogState
        {
            public McpContext windowHolder;
            public CheckBox enableCheck;
            public TextBox portBox;
            public ComboBox hostCombo;
            public TextBox endpointBox;
            public Label statusLabel;
            public Action onChanged;
            public Action startServer;
            public Action onApply;
            public MainForm mainForm;

            public void UpdateStatus()
            {
                // The status can be asked for after the dialog has closed, so disposed controls
                // end the update early instead of throwing.
                if (endpointBox.IsDisposed || windowHolder.Window.IsDisposed) return;
                if (!mainForm.mcpServer.Running)
                {
                    endpointBox.Text = "(server stopped - tick 'Enable server')";
                    statusLabel.Text = "Stopped.";
                    statusLabel.ForeColor = Color.DimGray;
                    return;
                }

                string token = mainForm.mcpServer.Token;
                int port = mainForm.mcpServer.Port;
                // A null bind host is shown as the loopback address.
                string host = mainForm.mcpServer.BindHost ?? "127.0.0.1";
                string url = "http://" + host + ":" + port + "/" + token + "/";

                StringBuilder text = new StringBuilder();
                text.AppendLine("ENDPOINT (HTTP / Streamable MCP)");
                text.AppendLine("  " + url);
                text.AppendLine();
                text.AppendLine("CLAUDE CODE  (CLI; with only the VS Code extension use its bundled claude.exe -");
                text.AppendLine("              ...\\.vscode\\extensions\\anthropic.claude-code-*\\resources\\native-binary\\claude.exe)");
                text.AppendLine("  claude mcp add --transport http --scope user quametix " + url);
                text.AppendLine();
                text.AppendLine("CODEX  (~/.codex/config.toml)");
                text.AppendLine("  [mcp_servers.quametix]");
                text.AppendLine("  url = \"" + url + "\"");
                text.AppendLine();
                text.AppendLine("CLAUDE DESKTOP / generic JSON (mcpServers)");
                text.AppendLine("  \"quametix\": { \"type\": \"http\", \"url\": \"" + url + "\" }");
                text.AppendLine();

                bool localOnly = host == "127.0.0.1";
                text.AppendLine(localOnly
                    ? "Listening on 127.0.0.1 only: AIs on THIS PC can connect; no other machine can reach it."
                    : "Listening on " + host + " only: PCs on your LAN/VPN can connect (firewall opened for private addresses only).");
                if (!localOnly)
                {
                    text.AppendLine("NOT ENCRYPTED: the connection is plain HTTP - on the network the token and the answers (your firewall data)");
                    text.AppendLine("can be read by anyone who can capture the traffic. Use it on a trusted LAN only, or better over a VPN.");
                }
                text.AppendLine("Web browsers are refused (Origin header), the Host must be this server, POST must be application/json.");

                bool legacyToken = McpServer.IsLegacyToken(token);
                if (legacyToken)
                {
                    text.AppendLine();
                    text.AppendLine("OLDER, SHORTER TOKEN (64 bits): it still works. Click 'New token' for a stronger 128-bit one,");
                    text.AppendLine("then put the new URL above into your AI client.");
                }
                endpointBox.Text = text.ToString();

                // Extra lines are added in a fixed order: the network warning, the short-token
                // hint, and the administrator hint. The administrator hint appears only when the
                // server is not local and the program is not running as administrator.
                statusLabel.Text = "Running on " + host + ":" + port
                    + ". The token is secret - anyone who can reach this URL can READ your firewall data (read-only)."
                    + (!localOnly ? "\nNot encrypted on the network (plain HTTP): use it on a trusted LAN only - better over a VPN." : "")
                    + (legacyToken ? "\nYour token is an older, shorter one - click 'New token' for a stronger one (then update the URL in your AI client)." : "")
                    + (!(localOnly || mainForm.isAdministrator) ? "\nViewer mode: run Quametix as administrator so it can open the firewall for LAN access." : "");
                // Green only when the server is local and the token is not a legacy one. Any
                // warning case turns the label orange.
                statusLabel.ForeColor = localOnly && !legacyToken ? Color.FromArgb(0, 120, 0) : Color.FromArgb(170, 90, 0);
            }

            public void StartServer()
            {
                int port;
                // Unparsable or out-of-range text falls back to 8731. For example, "0", "70000"
                // and "abc" all start the server on 8731.
                if (!int.TryParse(portBox.Text, out port) || port < 1 || port > 65535) port = 8731;
                // A token is generated and saved only when none is stored, so the URL stays the
                // same across restarts until 'New token' is used.
                string token = MainForm.ReadRegistryString("McpToken", "");
                if (string.IsNullOrEmpty(token))
                {
                    token = McpServer.NewToken();
                    MainForm.WriteRegistryString("McpToken", token);
                }
                // Start reports failure as a message and success as null.
                string error = mainForm.mcpServer.Start(port, token, hostCombo.Text);
                if (error != null)
                {
                    MessageDialogs.Show("Could not start: " + error + "\n\n(Pick another port.)", "MCP server");
                    // After a failed start the checkbox is cleared and the firewall rule is
                    // applied again, so the UI and the rule reflect a stopped server.
                    enableCheck.Checked = false;
                    mainForm.ApplyFirewallRule();
                    return;
                }
                // The port and host saved are the server's actual values, which may differ from
                // what was asked for. The port box is corrected to match.
                MainForm.WriteRegistryInt("McpPort", mainForm.mcpServer.Port);
                MainForm.WriteRegistryString("McpHost", mainForm.mcpServer.BindHost);
                if (mainForm.mcpServer.Port != port) portBox.Text = mainForm.mcpServer.Port.ToString();
                MainForm.WriteRegistryInt("", 1);
                mainForm.ApplyFirewallRule();
            }

            public void ApplyPort()
            {
                int port;
                // Invalid text is replaced with the running server's port, or 8731 when the server
                // has no port, and nothing else changes.
                if (!int.TryParse(portBox.Text, out port) || port < 1 || port > 65535)
                {
                    portBox.Text = mainForm.mcpServer.Port > 0 ? mainForm.mcpServer.Port.ToString() : "8731";
                    return;
                }
                // Skips the restart when the entered port equals the saved one and the server is
                // either stopped or already on that port. For example, with 8731 saved and running
                // on 8731, entering 8731 does nothing.
                if (port == MainForm.ReadRegistryInt("McpPort", 8731) && (!mainForm.mcpServer.Running || mainForm.mcpServer.Port == port)) return;
                MainForm.WriteRegistryInt("", port);
                // The server restarts on the new port only if it is running or enabled. Otherwise
                // the port is just stored for the next start.
                if (mainForm.mcpServer.Running || enableCheck.Checked) startServer();
                onChanged();
            }

            /// <summary>
            /// The Apply button, Enter in the port box and closing the dialog all go through
            /// onApply, so a typed port is never lost by leaving the dialog.
            /// </summary>
            public void OnApplyClick(object sender, EventArgs e)
            {
                onApply();
            }

            public void OnPortKeyDown(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    onApply();
                    // Stops the Enter keystroke from being passed on to the text box after the
                    // port is applied.
                    e.SuppressKeyPress = true;
                }
            }

            public void OnFormClosing(object sender, FormClosingEventArgs e)
            {
                onApply();
            }

            public void OnHostChanged(object sender, EventArgs e)
            {
                // The host is saved before any restart, and the server restarts only if it is
                // already running. A stopped server picks up the host on its next start.
                MainForm.WriteRegistryString("McpHost", hostCombo.Text);
                if (mainForm.mcpServer.Running) startServer();
                onChanged();
            }

            public void OnEnabledChanged(object sender, EventArgs e)
            {
                // Ticking the box starts the server with the current port, host and stored token.
                // Unticking stops it and re-applies the firewall rule.
                if (enableCheck.Checked)
                {
                    startServer();
                }
                else
                {
                    mainForm.mcpServer.Stop();
                    MainForm.WriteRegistryInt("", 0);
                    mainForm.ApplyFirewallRule();
                }
                onChanged();
            }

            public void OnNewToken(object sender, EventArgs e)
            {
                // A new token is saved even when the server is stopped. If it is running, it is
                // restarted on the same port and host, so the old URL stops working at once.
                string token = McpServer.NewToken();
                MainForm.WriteRegistryString("McpToken", token);
                if (mainForm.mcpServer.Running)
                {
                    string host = mainForm.mcpServer.BindHost;
                    mainForm.mcpServer.Stop();
                    mainForm.mcpServer.Start(mainForm.mcpServer.Port, token, host);
                    MainForm.WriteRegistryInt("McpPort", mainForm.mcpServer.Port);
                }
                onChanged();
            }
        }

        private sealed class FilterMenuHandler
        {
            public List<ToolStripMenuItem> groupMenuItems;
            public List<ToolStripMenuItem> adapterMenuItems;
            public ToolStripMenuItem allGroupsItem;
            public ToolStripMenuItem allAdaptersItem;
            public Action refresh;
            public Action<string> onGroupSelected;
            public Action<string> onAdapterSelected;
            public HashSet<string> knownAdapters;
            public MainForm mainForm;

            /// <summary>
            /// Check marks are rebuilt from the form's current filters each time, so the menu
            /// always shows the filters actually applied.
            /// </summary>
            public void UpdateChecks()
            {
                HashSet<string> groups = mainForm.GetInterfaceFilters();
                HashSet<string> zones = mainForm.GetZoneFilters();
                foreach (ToolStripMenuItem item in groupMenuItems)
                    item.Checked = groups.Contains((string)item.Tag);
                foreach (ToolStripMenuItem item in adapterMenuItems)
                    item.Checked = zones.Contains((string)item.Tag);
                // The 'all groups' item is checked only when no group filter is set.
                allGroupsItem.Checked = groups.Count == 0;
                // The 'all adapters' item is checked for any count other than one. Because
                // ToggleAdapter clears the set when it reaches two, in practice that means no
                // adapter filter.
                allAdaptersItem.Checked = zones.Count != 1;
            }

            public void ToggleGroup(string name)
            {
                HashSet<string> groups = mainForm.GetInterfaceFilters();
                // Remove returns false when the name was absent, so the name is then added. One
                // click turns a filter on or off.
                if (!groups.Remove(name)) groups.Add(name);
                // The filter is passed on as a "|"-joined string. An empty set becomes an empty
                // string.
                mainForm.ApplyNetFilter(string.Join("|", groups.ToArray()));
                refresh();
            }

            public void ToggleAdapter(string name)
            {
                HashSet<string> zones = mainForm.GetZoneFilters();
                if (!zones.Remove(name)) zones.Add(name);
                // Selecting both of two adapters means the same as no filter. For example, {a}
                // toggled with b becomes {a, b} and is then cleared.
                if (zones.Count == 2) zones.Clear();
                mainForm.ApplyDestFilter(string.Join("|", zones.ToArray()));
                refresh();
            }

            public void ClearGroups(object sender, EventArgs e)
            {
                mainForm.ApplyNetFilter(null);
                refresh();
            }

            public bool IsUnlistedAdapter(string name)
            {
                // True for names with the "adapter:" prefix that are not in knownAdapters. Names
                // without the prefix always give false.
                return name.StartsWith("adapter:") && !knownAdapters.Contains(name);
            }

            public void ClearAdapters(object sender, EventArgs e)
            {
                mainForm.ApplyDestFilter(null);
                refresh();
            }
        }

        /// <summary>
        /// Each menu item gets its own instance so the click passes that item's name.
        /// </summary>
        private sealed class GroupFilterHandler
        {
            public FilterMenuHandler menu;
            public string groupName;

            public void OnClick(object sender, EventArgs e)
            {
                menu.onGroupSelected(groupName);
            }
        }

        /// <summary>
        /// Passes its name to onGroupSelected, the same as GroupFilterHandler.
        /// </summary>
        private sealed class AdapterMenuItem
        {
            public FilterMenuHandler menu;
            public string groupName;

            public void OnClick(object sender, EventArgs e)
            {
                menu.onGroupSelected(groupName);
            }
        }

        /// <summary>
        /// Passes its name to onGroupSelected as well.
        /// </summary>
        private sealed class ConnectionMenuItem
        {
            public FilterMenuHandler menu;
            public string groupName;

            public void OnClick(object sender, EventArgs e)
            {
                menu.onGroupSelected(groupName);
            }
        }

        /// <summary>
        /// Passes its adapter name to onAdapterSelected.
        /// </summary>
        private sealed class AdapterFilterHandler
        {
            public FilterMenuHandler menu;
            public string adapterName;

            public void OnClick(object sender, EventArgs e)
            {
                menu.onAdapterSelected(adapterName);
            }
        }

        private sealed class SecurityLogWatcher
        {
            public bool isSecurityCheck;
            public string logStatus;
            public MainForm mainForm;
            public bool muted;

            public void Check()
            {
                // Without the security-log condition, only the status text is shown, and not at
                // all when muted.
                if (!isSecurityCheck)
                {
                    if (!muted) mainForm.statusLabel.Text = logStatus;
                    return;
                }
                // No prompt while IsWindowShown is true or after the feed has already been
                // flagged. Setting the flag before the dialog opens stops repeated checks from
                // stacking prompts.
                if (mainForm.IsWindowShown) return;
                if (mainForm.IsFeedStale) return;
                mainForm.IsFeedStale = true;
                if (MessageDialogs.Show("The Windows Security event log looks like it is halting auditing:\n\n  " + logStatus + "\n\nWhen the Security log fills up and is set to \"Do not overwrite\", Windows STOPS writing new audit events - so the firewall log freezes even though traffic is flowing.\n\nSwitch it to \"overwrite as needed\" (64 MB+) so auditing never halts? (Old audit records may be overwritten - do not do this if this server must retain the Security log for compliance.)", "Security log is full", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                {
                    string message;
                    // Returns whether the log setting was changed, and gives a message either way.
                    bool changed = FirewallLog.FixSecurityLog(out message);
                    mainForm.statusLabel.Text = changed ? message : "could not change Security log: " + message;
                    if (changed)
                    {
                        // Only on success is the flag cleared and the log reader restarted. After
                        // No or a failure the flag stays set, so the prompt is not shown again.
                        mainForm.IsFeedStale = false;
                        mainForm.firewallLog.Restart();
                    }
                }
            }
        }

        /// <summary>
        /// Binds one host to the form's actions so buttons in the detail window can call them
        /// without arguments.
        /// </summary>
        private sealed class DetailContext
        {
            public string host;
            public MainForm mainForm;

            public void Resolve()
            {
                mainForm.BanAddress(host, mainForm.SeparatorChar);
            }

            public void Reset()
            {
                mainForm.StartWhois(host);
            }
        }

        private sealed class ClosingHandler
        {
            public DetailContext resolver;
            public Form form;

            public void SaveWindowSize(object sender, FormClosingEventArgs e)
            {
                // Only a normal window size is saved, so a maximized or minimized size is never
                // stored.
                if (form.WindowState == FormWindowState.Normal) MainForm.SaveLogDialogSize(form.Size);
            }

            public void CloseAndReset()
            {
                // The window is closed first, then the form's CreateRule runs.
                form.Close();
                resolver.mainForm.CreateRule();
            }
        }

        private sealed class DetailLayout
        {
            public ClosingHandler closer;
            public DetailContext resolver;
            public Panel panel;
            public TextBox resultBox;

            /// <summary>
            /// Adds a gray caption and a bold value below it, both at the same left position. The
            /// value's font is a new bold copy of the detail window's font.
            /// </summary>
            public void AddInfoLabels(string caption, string value, int left)
            {
                Label captionLabel = new Label();
                captionLabel.Text = caption;
                captionLabel.Left = left;
                captionLabel.Top = DefaultScanPorts;
                captionLabel.AutoSize = true;
                captionLabel.ForeColor = Color.Gray;
                panel.Controls.Add(captionLabel);

                Label valueLabel = new Label();
                valueLabel.Text = value;
                valueLabel.Left = left;
                valueLabel.Top = 28;
                valueLabel.AutoSize = true;
                valueLabel.Font = new Font(closer.form.Font, FontStyle.Bold);
                panel.Controls.Add(valueLabel);
            }

            public void WaitForLookup()
            {
                // Polls once a second, up to 120 times (about two minutes). The Sleep blocks the
                // calling thread, so this is meant for a worker thread, and the result reaches the
                // text box through BeginInvoke.
                for (int attempt = 0; attempt < 120; attempt++)
                {
                    Thread.Sleep(1000);
                    LookupResultUpdater update = new LookupResultUpdater();
                    update.panel = this;
                    update.closer = closer;
                    update.resolver = resolver;
                    update.result = MainForm.LookupLocation(resolver.host, false);
                    // Results ending in "(looking up...)" are still pending, so polling goes on.
                    // If every attempt is pending, the box is never updated.
                    if (update.result.EndsWith("(looking up...)")) continue;
                    try
                    {
                        // BeginInvoke can throw once the window is gone. The error is ignored and
                        // polling ends either way.
                        resultBox.BeginInvoke(new Action(update.ApplyResult));
                    }
                    catch
                    {
                    }
                    return;
                }
            }

            public void CopyText()
            {
                try
                {
                    // The clipboard can be in use by another process. A failed copy is silently
                    // ignored.
                    Clipboard.SetText(resultBox.Text);
                }
                catch
                {
                }
            }

            private sealed class LookupResultUpdater
            {
                public DetailLayout panel;
                public ClosingHandler closer;
                public DetailContext resolver;
                public string result;

                public void ApplyResult()
                {
                    try
                    {
                        // Swaps the text that LookupLocation(host, true) returns for the final
                        // result wherever it appears in the box. If that text is no longer
                        // present, the box stays as it is.
                        panel.resultBox.Text = panel.resultBox.Text.Replace(MainForm.LookupLocation(resolver.host, true), result);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private sealed class ActionButtonHandler
        {
            public Action callback;

            public void OnClick(object sender, EventArgs e)
            {
                callback();
            }
        }

        private sealed class AddressCopyHandler
        {
            public ToolStripMenuItem copyMenuItem;
            public MainForm mainForm;
            public ListView listView;

            public void CopyAddress(object sender, EventArgs e)
            {
                int column = -1;
                // The names are tried in array order and the first that matches a column wins. For
                // example, with both "IP" and "Source IP" present, "Source IP" is used.
                foreach (string name in new[] { "Source IP", "IP", "Remote Address", "Connected from" })
                {
                    foreach (ColumnHeader header in listView.Columns)
                        if (column < 0 && header.Text == name) column = header.Index;
                }

                List<string> addresses = new List<string>();
                foreach (ListViewItem item in listView.SelectedItems)
                {
                    // When no such column exists, or the row has fewer subitems, the whole row
                    // joined with spaces is searched instead.
                    string text = column < 0 || column >= item.SubItems.Count
                        ? RowText(item)
                        : item.SubItems[column].Text;
                    string address = MainForm.ResolveDisplayName(text);
                    // If the address column's text does not resolve, the whole row is tried as a
                    // second chance.
                    if (address == null && column >= 0)
                        address = MainForm.ResolveDisplayName(RowText(item));
                    // Duplicates are dropped while the first-seen order is kept. For example,
                    // three rows from the same IP copy a single line.
                    if (address != null && !addresses.Contains(address)) addresses.Add(address);
                }

                if (addresses.Count == 0)
                {
                    mainForm.statusLabel.Text = "No address in the selected row.";
                    return;
                }
                try
                {
                    Clipboard.SetText(string.Join("\r\n", addresses.ToArray()));
                    // Shows the address itself for one, else the count, such as "Copied: 3
                    // addresses".
                    mainForm.statusLabel.Text = "Copied: " + (addresses.Count == 1 ? addresses[0] : addresses.Count + " addresses");
                }
                catch
                {
                }
            }

            /// <summary>
            /// Runs as the menu opens, so the item is greyed out when no row is selected.
            /// </summary>
            public void UpdateEnabled(object sender, CancelEventArgs e)
            {
                copyMenuItem.Enabled = listView.SelectedItems.Count > 0;
            }

            private static string RowText(ListViewItem item)
            {
                return string.Join(" ", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray());
            }
        }

        private sealed class KeyDownHandler
        {
            public ListView listView;

            public void OnKeyDown(object sender, KeyEventArgs e)
            {
                // Only Ctrl combinations are handled; anything else is left to the list.
                if (!e.Control) return;
                if (e.KeyCode == Keys.A)
                {
                    // BeginUpdate holds repainting until every item has been selected.
                    listView.BeginUpdate();
                    foreach (ListViewItem item in listView.Items)
                        item.Selected = true;
                    listView.EndUpdate();
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.C || e.KeyCode == Keys.Insert)
                {
                    // With nothing selected, the key is left unhandled and the clipboard is
                    // untouched.
                    if (listView.SelectedItems.Count == 0) return;
                    StringBuilder text = new StringBuilder();
                    // The copy is tab-separated, with the column headers as the first line, so it
                    // pastes as a table.
                    text.AppendLine(string.Join("\t", listView.Columns.Cast<ColumnHeader>().Select(c => c.Text).ToArray()));
                    foreach (ListViewItem item in listView.SelectedItems)
                        text.AppendLine(string.Join("\t", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()));
                    try
                    {
                        Clipboard.SetText(text.ToString());
                    }
                    catch
                    {
                    }
                    e.Handled = true;
                }
            }
        }

        private sealed class ListDialogState
        {
            public Form ParentWindow;
        }

        private sealed class ListDialogControls
        {
            public ListDialogState parentHolder;
            public Label updateLabel;
            public Label statusLabel;
            public TextBox inputBox;
            public Label resultLabel;

            public void CheckInput(object sender, EventArgs e)
            {
                try
                {
                    // Any exception from Explain is shown as text instead of escaping the event
                    // handler.
                    resultLabel.Text = NetworkList.Explain(inputBox.Text);
                }
                catch (Exception ex)
                {
                    resultLabel.Text = "Could not check: " + ex.Message;
                }
            }

            public void RequestUpdate(object sender, EventArgs e)
            {
                UpdateTimerHandler handler = new UpdateTimerHandler();
                handler.panel = this;
                handler.parentHolder = parentHolder;
                // Waits up to 5000 for a reply. A null reply means the service could not be
                // reached, and a non-empty "error" field is shown as it is.
                Dictionary<string, object> reply = PipeClient.SendRequest("netlist_update", null, 5000);
                statusLabel.Text = reply == null
                    ? "The protection service is not running - it fetches and applies the list."
                    : PipeClient.GetString(reply, "error").Length > 0
                        ? PipeClient.GetString(reply, "error")
                        : "Asked the protection service - the status updates in a few seconds.";
                // A single refresh of the list description runs 4 seconds later, giving the
                // service time to apply the update.
                handler.timer = new System.Windows.Forms.Timer();
                handler.timer.Interval = 4000;
                handler.timer.Tick += handler.OnTick;
                handler.timer.Start();
            }

            private sealed class UpdateTimerHandler
            {
                public ListDialogControls panel;
                public ListDialogState parentHolder;
                public System.Windows.Forms.Timer timer;

                public void OnTick(object sender, EventArgs e)
                {
                    timer.Stop();
                    timer.Dispose();
                    // The description is not written if the dialog has closed in the meantime.
                    if (!parentHolder.ParentWindow.IsDisposed) panel.updateLabel.Text = NetworkList.Describe();
                }
            }
        }

        private sealed class RenamedEventForwarder
        {
            public FileSystemEventHandler renamedHandler;

            public void OnRenamed(object sender, RenamedEventArgs e)
            {
                // The rename arguments are not passed on, so the target handler receives null for
                // its event arguments and must not use them.
                renamedHandler(sender, null);
            }
        }

        private sealed class GroupSelectionHandler
        {
            public MainForm mainForm;
            public string groupName;

            public void SelectGroup()
            {
                mainForm.HandleTab(groupName);
            }
        }

        private sealed class FocusSelectionHandler
        {
            public MainForm mainForm;
            public string groupName;
            public string focusTarget;

            public void SelectAndFocus()
            {
                mainForm.HandleTab(groupName);
                // After switching tabs, the search text is looked for with a retry count of 4, but
                // only when the form can take focus.
                if (mainForm.CanFocus) mainForm.ShowNoticeSafely(focusTarget, 4);
            }
        }

        private sealed class NoticeInvoker
        {
            public MainForm mainForm;
            public string searchText;
            public int retryCount;

            public void HighlightMatch()
            {
                try
                {
                    ItemMatcher matcher = new ItemMatcher();
                    matcher.owner = this;
                    matcher.regex = new Regex("(?<![A-Za-z0-9.])" + Regex.Escape(searchText) + "(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
                    // The first visible, non-virtual list that has a match wins. Its selection is
                    // replaced by that one item, which is scrolled into view and focused.
                    foreach (ListView list in MainForm.EnumerateControls(mainForm).OfType<ListView>().Where(IsSearchable))
                    {
                        ListViewItem match = list.Items.Cast<ListViewItem>().FirstOrDefault(matcher.MatchesItem);
                        if (match == null) continue;
                        list.SelectedItems.Clear();
                        match.Selected = true;
                        match.Focused = true;
                        match.EnsureVisible();
                        list.Focus();
                        return;
                    }
                }
                catch
                {
                    // Any exception ends the search quietly, with no retry.
                    return;
                }

                // When nothing is found, ShowNoticeSafely is scheduled 700 later with the count
                // one lower. Starting at 4, the counts go 3, 2 and 1, and a call with 1 schedules
                // nothing more.
                if (retryCount > 1)
                {
                    RetryTimerHandler retry = new RetryTimerHandler();
                    retry.owner = this;
                    retry.timer = new System.Windows.Forms.Timer();
                    retry.timer.Interval = 700;
                    retry.timer.Tick += retry.OnRetryTick;
                    retry.timer.Start();
                }
            }

            private static bool IsSearchable(ListView list)
            {
                // Lists in VirtualMode are skipped, because their Items collection cannot be
                // enumerated.
                return list.Visible && !list.VirtualMode;
            }

            private sealed class ItemMatcher
            {
                public NoticeInvoker owner;
                public Regex regex;

                public bool MatchesItem(ListViewItem item)
                {
                    return item.SubItems.Cast<ListViewItem.ListViewSubItem>().Any(MatchesSubItem);
                }

                public bool MatchesSubItem(ListViewItem.ListViewSubItem subItem)
                {
                    // Null subitem text is treated as empty.
                    return regex.IsMatch(subItem.Text ?? "");
                }
            }

            private sealed class RetryTimerHandler
            {
                public NoticeInvoker owner;
                public System.Windows.Forms.Timer timer;

                public void OnRetryTick(object sender, EventArgs e)
                {
                    // The timer is stopped and disposed on its first tick, so each retry fires
                    // once.
                    timer.Stop();
                    timer.Dispose();
                    owner.mainForm.ShowNoticeSafely(owner.searchText, owner.retryCount - 1);
                }
            }
        }

        private sealed partial class ControlEnumerator : IEnumerable<Control>, IEnumerable, IEnumerator<Control>, IEnumerator, IDisposable
        {
            private Control currentItem;
            private int state;
            private int initialThreadId;
            public Control Parent;
            public Control Origin;
            public Control Child;
            public Control Grandchild;
            public IEnumerator ChildEnumerator;
            public IDisposable Disposable;
            public IEnumerator<Control> GrandchildEnumerator;
        }
    }
}
