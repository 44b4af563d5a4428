using System;
using System.IO;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>The relay's Ask AI look-ups are answered by the read-only MCP server.</summary>
        private sealed class McpBodyHandler
        {
            public MainForm owner;
            public McpServer server;

            public string HandleBody(string body)
            {
                return server.HandleBody(body);
            }
        }

        /// <summary>An error of the ban store, shown in the status bar on the UI thread.</summary>
        private sealed class BanListLabelUpdater
        {
            public string banListSummary;
            public MainForm Form;

            public void ApplyBanListText()
            {
                Form.statusLabel.Text = banListSummary;
            }
        }

        /// <summary>An error of the firewall log reader, shown in the status bar on the UI thread.</summary>
        private sealed class PostedCall
        {
            public string statusText;
            public MainForm Form;

            public void ApplyStatusText()
            {
                Form.statusLabel.Text = statusText;
            }
        }

        /// <summary>A click on a "held" notification opens the window on that program.</summary>
        private sealed class FilterApplier
        {
            public MainForm Form;
            public string filterText;

            public void ApplyFilter()
            {
                Form.RevealWindow(null);
                Form.ShowQuarantineDialog(Path.GetFileName(filterText), filterText);
            }
        }

        /// <summary>The program of a deleted "Quametix Allow out" rule is forgotten by the outbound guard.</summary>
        private sealed class ForgetDomainCommand
        {
            public MainForm Owner;
            public string Name7;

            public void ForgetName()
            {
                try { Owner.outboundGuard.Forget(Name7); }
                catch { }
            }
        }

        private sealed class NamePrefixFilter
        {
            public FwRule rule2;

            public bool MatchesNamePrefix(string prefix)
            {
                return (rule2.Name ?? "").StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class RuleNumberFilter
        {
            public int doc;

            public bool MatchesNumber(FwRule rule)
            {
                return rule.Num == doc;
            }
        }
    }
}
