/*
 * Builds the left-hand navigation tree and routes a selected node to its panel. BuildNavTree
 * creates one node per running network adapter, fixed nodes for bans, scans, logins and the like,
 * and optional web, FTP and VPN nodes depending on what is detected and on elevation. While doing
 * so it fills the shared local-address and whitelist sets and loads the saved log filters. Each
 * node's Tag string is the key that ShowPanelFor later parses to pick a page. BuildImageList
 * supplies the icons under the same string keys the nodes use as ImageKey.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace WinFwView {
    public partial class MainForm : Form {
        /// <summary>
        /// Each key here must match an ImageKey used in BuildNavTree. "adapters" and "adapter"
        /// reuse one drawing delegate, so both show the same icon.
        /// </summary>
        private static ImageList BuildImageList() {
            var images = new ImageList();
            images.ImageSize = new Size(16, 16);
            images.ColorDepth = ColorDepth.Depth32Bit;
            Func<Action<Graphics>, Bitmap> render = CreateIcon;
            images.Images.Add("server", render(DrawShieldIcon));
            Action<Graphics> adapterIcon = DrawCheckIcon;
            images.Images.Add("adapters", render(adapterIcon));
            images.Images.Add("adapter", render(adapterIcon));
            images.Images.Add("config", render(DrawSpinnerIcon));
            images.Images.Add("rules", render(DrawListIcon));
            images.Images.Add("bans", render(DrawStopIcon));
            images.Images.Add("scans", render(DrawWarningIcon));
            images.Images.Add("logins", render(DrawBlockedIcon));
            images.Images.Add("ports", render(DrawBarsIcon));
            images.Images.Add("conns", render(DrawNetworkIcon));
            images.Images.Add("web", render(DrawGlobeIcon));
            images.Images.Add("websrv", render(DrawFolderIcon));
            images.Images.Add("reports", render(DrawChartIcon));
            images.Images.Add("incidents", render(DrawClipboardIcon));
            images.Images.Add("ftp", render(DrawSortIcon));
            images.Images.Add("vpn", render(DrawLockIcon));
            images.Images.Add("log", render(DrawListIcon2));
            return images;
        }
        /// <summary>
        /// AfterSelect is attached only at the very end, so expanding nodes or restoring filters
        /// during construction never calls NavigateToSelectedNode.
        /// </summary>
        private void BuildNavTree() {
            navTree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, ImageList = BuildImageList(), ShowLines = true };
            navTree.AfterExpand += new TreeViewEventHandler(this.HandleNavTreeAfterSelect);
            navTree.AfterCollapse += new TreeViewEventHandler(this.HandleNavTreeBeforeSelect);
            navTree.HandleCreated += new EventHandler(this.QueueRefreshAll);
            var root = new TreeNode(Environment.MachineName) { Tag = "server", ImageKey = "server", SelectedImageKey = "server" };
            var adaptersNode = new TreeNode("Network Adapters") { Tag = "adapters", ImageKey = "adapters", SelectedImageKey = "adapters" };
            try {
                // Only adapters that are Up get a node. If enumeration throws, the outer catch
                // keeps whatever adapter nodes were already added.
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()) if (adapter.OperationalStatus == OperationalStatus.Up) {
                    var addresses = new List<string>();
                    // A failure reading IP properties is swallowed, leaving the address list empty
                    // or partial for this adapter rather than dropping it.
                    try { foreach (var unicast in adapter.GetIPProperties().UnicastAddresses) addresses.Add(unicast.Address.ToString()); } catch { }
                    foreach (var ip in addresses) {
                        this._localIps.Add(ip);
                        var canonical = App.NetworkInfo.CanonicalAddress(ip);
                        // Both the raw text and its canonical form, when CanonicalAddress returns
                        // one, go into _localIps, so either spelling matches later lookups.
                        if (canonical != null) this._localIps.Add(canonical);
                    }
                    var typeLabel = InterfaceTypeLabel(adapter.NetworkInterfaceType);
                    var adapterNode = new TreeNode(adapter.Name + "  (" + adapter.NetworkInterfaceType + ")") { Tag = "adapter:" + typeLabel, ImageKey = "adapter", SelectedImageKey = "adapter" };
                    // The node's Name stores the addresses joined by ';', which keeps them with
                    // the node without changing its visible text.
                    adapterNode.Name = string.Join(";", addresses.ToArray());
                    var isLoopback = adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback;
                    adapterNode.Checked = !isLoopback;
                    // Loopback adapters start unchecked and their addresses are whitelisted. The
                    // lock guards WhitelistedAddresses against concurrent readers.
                    if (isLoopback) lock (this.WhitelistedAddresses) { foreach (var ip in addresses) this.WhitelistedAddresses.Add(ip); }
                    var configTag = "config:" + typeLabel + "|" + adapter.Name + "|" + string.Join(",", addresses.ToArray());
                    adapterNode.Nodes.Add(new TreeNode("Configuration") { Tag = configTag, ImageKey = "config", SelectedImageKey = "config" });
                    // The Rules child carries the same tag as its adapter node, so selecting
                    // either shows rules filtered to this adapter type.
                    adapterNode.Nodes.Add(new TreeNode("Rules") { Tag = "adapter:" + typeLabel, ImageKey = "rules", SelectedImageKey = "rules" });
                    adaptersNode.Nodes.Add(adapterNode);
                }
            } catch { }
            root.Nodes.Add(adaptersNode);
            root.Nodes.Add(new TreeNode("Incidents") { Tag = "incidents", ImageKey = "incidents", SelectedImageKey = "incidents" });
            root.Nodes.Add(new TreeNode("Reports") { Tag = "reports", ImageKey = "reports", SelectedImageKey = "reports" });
            root.Nodes.Add(new TreeNode("Ban List") { Tag = "bans", ImageKey = "bans", SelectedImageKey = "bans" });
            root.Nodes.Add(new TreeNode("Port Scans") { Tag = "scans", ImageKey = "scans", SelectedImageKey = "scans" });
            root.Nodes.Add(new TreeNode("Failed Logins") { Tag = "logins", ImageKey = "logins", SelectedImageKey = "logins" });
            try {
                var webServers = WebServers.Detect();
                var kinds = webServers.Select(p => p.Kind).Distinct().ToList();
                var webLogs = LoginGuard.WebLogList(Firewall.ProtectionSettings.WebLogs);
                // An "Other" entry is added when any configured web log matches
                // EntryMatchesSelectedKey, even if no web server was detected.
                if (webLogs.Any(EntryMatchesSelectedKey)) kinds.Add("Other");
                if (kinds.Count > 0) {
                    var webNode = new TreeNode("Web Server") { Tag = "web", ImageKey = "web", SelectedImageKey = "web" };
                    foreach (var kind in kinds) {
                        var server = webServers.FirstOrDefault(p => p.Kind == kind);
                        // A kind with a detected server shows that server's Title. "Other" has no
                        // server and shows the kind name itself.
                        webNode.Nodes.Add(new TreeNode(server != null ? server.Title : kind) { Tag = "web:" + kind, ImageKey = "websrv", SelectedImageKey = "websrv" });
                    }
                    root.Nodes.Add(webNode);
                }
            } catch { }
            try {
                var ftpServers = FtpServers.Detect();
                if (ftpServers.Count > 0) {
                    var ftpNode = new TreeNode("FTP Server") { Tag = "ftp", ImageKey = "ftp", SelectedImageKey = "ftp" };
                    // Servers are grouped by Kind, so each kind appears once under the title of
                    // its first detected server.
                    foreach (var ftpServer in ftpServers.GroupBy(p => p.Kind).Select(p => p.First())) ftpNode.Nodes.Add(new TreeNode(ftpServer.Title) { Tag = "ftp:" + ftpServer.Kind, ImageKey = "websrv", SelectedImageKey = "websrv" });
                    root.Nodes.Add(ftpNode);
                }
            } catch { }
            // The VPN Users node exists only when the process is elevated.
            if (IsElevated) root.Nodes.Add(new TreeNode("VPN Users") { Tag = "vpn", ImageKey = "vpn", SelectedImageKey = "vpn" });
            root.Nodes.Add(new TreeNode("Open Ports") { Tag = "ports", ImageKey = "ports", SelectedImageKey = "ports" });
            root.Nodes.Add(new TreeNode("Connections") { Tag = "conns", ImageKey = "conns", SelectedImageKey = "conns" });
            root.Nodes.Add(new TreeNode("Log") { Tag = "log", ImageKey = "log", SelectedImageKey = "log" });
            navTree.Nodes.Add(root);
            root.Expand();
            adaptersNode.Expand();
            navTree.NodeMouseClick += new TreeNodeMouseClickEventHandler(this.ShowNavContextMenu);
            LogFilterText = ReadRegistryString("LogNetFilter", "");
            // An empty saved filter is stored as null, so callers test for null rather than for an
            // empty string.
            if (LogFilterText.Length == 0) LogFilterText = null;
            var destFilter = ReadRegistryString("LogDestFilter", "");
            // Only "lan" and "internet" are accepted as the destination filter. Any other stored
            // value, including an empty one, becomes null.
            LogFilterMode = destFilter == "lan" || destFilter == "internet" ? destFilter : null;
            RefreshFilterLabel();
            navTree.AfterSelect += new TreeViewEventHandler(this.NavigateToSelectedNode);
        }

        /// <summary>
        /// Branches are chosen by exact tag or by prefix, and any unrecognised tag falls back to
        /// the Log page. "adapter:" is 8 characters and "config:" is 7, which is why those
        /// Substring offsets are used.
        /// </summary>
        private void ShowPanelFor(string tag) {
            if (tag == "bans") { RefreshBanList(); ShowPage2("Bans"); }
            else if (tag == "conns") { StartOwnerLookupWorker(); ShowPage2("Conns"); }
            else if (tag == "ports") { StartBanRefreshWorker(); ShowPage2("Ports"); }
            else if (tag == "rules") { FilterRules(null); ShowPage2("Rules"); }
            else if (tag.StartsWith("adapter:")) { FilterRules(tag.Substring(8)); ShowPage2("Rules"); }
            else if (tag.StartsWith("config:")) { ShowAdapterDetails(tag.Substring(7)); ShowPage2("Config"); }
            else if (tag == "scans") ShowPage2("Scans");
            else if (tag == "incidents") { ShowPage2("Incidents"); RefreshIncidentList(); }
            else if (tag == "reports") { UpdateReportButtons(); ShowPage2("Reports"); }
            else if (tag == "logins") { if (FtpFilter != null) { FtpFilter = null; FilterBox2.Text = ""; } RefreshLoginList(); ShowPage2("Logins"); }
            else if (tag == "ftp" || tag.StartsWith("ftp:")) {
                // Plain "ftp" is 3 characters long, so kind becomes "" (all FTP logins), while
                // "ftp:IIS" gives "IIS". The filter box is cleared only when the kind actually
                // changes, so re-selecting the same node keeps the typed text.
                var kind = tag.Length > 4 ? tag.Substring(4) : "";
                if (kind != FtpFilter) { FtpFilter = kind; FilterBox2.Text = ""; }
                RefreshLoginList(); ShowPage2("Logins");
            }
            else if (tag == "vpn") ShowPage2("Vpn");
            else if (tag == "web" || tag.StartsWith("web:")) { IncidentFilter = tag.Length > 4 ? tag.Substring(4) : null; ShowPage2("Web"); }
            else if (tag == "log" || tag == "server") ShowPage2("Log");
            else ShowPage2("Log");
        }
    }
}
