using System;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using Firewall;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The constructor's handlers: message filters released on close, the splitter width
        /// saved after a drag, and the three filter boxes debounced by their 300 ms timers.
        /// </summary>
        private sealed class FormEventHandlers
        {
            public MainForm Form;
            public GlobalMessageFilter MessageFilter;
            public global::Firewall.HelpNavigator.F1HelpMessageFilter ActivityMessageFilter;
            public bool splitterMoved;
            public System.Windows.Forms.Timer autoRefreshTimer;
            public System.Windows.Forms.Timer autoScanTimer;
            public System.Windows.Forms.Timer attackCheckTimer;

            public void OnFormClosedReleaseServices(object sender, FormClosedEventArgs e)
            {
                Application.RemoveMessageFilter(MessageFilter);
            }

            public void OnFormClosedRemoveFilter(object sender, FormClosedEventArgs e)
            {
                Application.RemoveMessageFilter(ActivityMessageFilter);
            }

            // Only a drag by the user raises SplitterMoving, so a width set by FitSplitterToTree
            // or RestoreWindowBounds is not saved as the user's choice.
            public void OnSplitterMoving(object sender, SplitterCancelEventArgs e)
            {
                splitterMoved = true;
            }

            public void OnSplitterMoved(object sender, SplitterEventArgs e)
            {
                if (!splitterMoved) return;
                splitterMoved = false;
                WriteRegistryInt("Splitter", Form.mainSplit.SplitterDistance);
                WriteRegistryInt("SplitterUser", 1);
            }

            public void RestartAutoRefresh(object sender, EventArgs e)
            {
                autoRefreshTimer.Stop();
                autoRefreshTimer.Start();
            }

            public void OnAutoRefreshTick(object sender, EventArgs e)
            {
                autoRefreshTimer.Stop();
                Form.RefreshDetections();
            }

            public void RestartAutoScan(object sender, EventArgs e)
            {
                autoScanTimer.Stop();
                autoScanTimer.Start();
            }

            public void OnAutoScanTick(object sender, EventArgs e)
            {
                autoScanTimer.Stop();
                // The ban list skips a rebuild while its rows are unchanged; the filter is not
                // part of that key, so the key is cleared first.
                Form.CurrentRuleGroup = null;
                Form.RefreshBanList();
            }

            public void RestartAttackCheck(object sender, EventArgs e)
            {
                attackCheckTimer.Stop();
                attackCheckTimer.Start();
            }

            public void OnAttackCheckTick(object sender, EventArgs e)
            {
                attackCheckTimer.Stop();
                Form.RefreshLoginList();
            }
        }

        /// <summary>
        /// One per list: a width the user drags is remembered as user-sized and the layouts are
        /// saved once the 700 ms timer runs out.
        /// </summary>
        private sealed class ColumnResizeHandler
        {
            public MainForm Form;
            public ListView listView;

            public void OnColumnWidthChanged(object sender, ColumnWidthChangedEventArgs e)
            {
                // Widths set by the program (restore, auto-size) run with LogPaused set.
                if (Form.LogPaused) return;
                if (e.ColumnIndex >= 0 && e.ColumnIndex < listView.Columns.Count) Form.HiddenAddresses.Add(ColumnKey(listView, listView.Columns[e.ColumnIndex]));
                Form.LiveTimer.Stop();
                Form.LiveTimer.Start();
            }
        }

        private sealed class ColumnSetting
        {
            public string Text;
        }

        private sealed class ColumnWidthParser
        {
            public ColumnSetting holder;
            public int prefixLength;

            public bool MatchesPrefix(ColumnHeader c)
            {
                return c.Text == holder.Text.Substring(0, prefixLength);
            }
        }

        private sealed class SplitterFitter
        {
            public int maxRight;
            public Action<TreeNodeCollection> expandedNodeVisitor;

            // Only nodes that are shown count: children are visited only below expanded nodes.
            public void MeasureNodes(TreeNodeCollection nodes)
            {
                foreach (TreeNode node in nodes)
                {
                    maxRight = Math.Max(maxRight, node.Bounds.Right);
                    if (node.IsExpanded) expandedNodeVisitor(node.Nodes);
                }
            }
        }

        private sealed class ServiceStatusMenu
        {
            public MainForm Form;
            public ContextMenuStrip contextMenu;
            public ToolStripMenuItem statusMenuItem;

            public void AddMenuAction(string text, string section)
            {
                contextMenu.Items.Add(text, null, (s, e) => Form.RevealWindow(section));
            }

            public void UpdateServiceStatusText(object sender, System.ComponentModel.CancelEventArgs e)
            {
                ServiceControllerStatus? status = PipeClient.GetServiceStatus();
                statusMenuItem.Text = "Protection service: " + (!status.HasValue ? "not installed" : status.Value == ServiceControllerStatus.Running ? "running" : "not running");
            }
        }

        private sealed class StartWithWindowsToggle
        {
            public MainForm Form;
            public ToolStripMenuItem menuItem;

            public void OnStartWithWindowsClick(object sender, EventArgs e)
            {
                string exePath = StartupTaskManager.FindInstalledExe();
                if (exePath == null || Form.BlockIfViewerMode()) return;
                StartupTaskManager.Wanted = !menuItem.Checked;
                string result = StartupTaskManager.ApplyAutostartSetting(exePath);
                Form.UpdateStartupMenuItem(menuItem);
                Form.statusLabel.Text = "Start with Windows: " + result;
            }
        }
    }
}
