/*
 * Fills two list views from monitoring data: the table of connected VPN users with address owner
 * and country, and the table of failed logins, with the status-bar summaries and FTP hint text
 * that go with them. VPN refresh also hands the session list to a VpnAccountsLoader, which loads
 * the allowed accounts on a background thread or reuses a list cached within the last five
 * minutes. New login failures are kept in a shared list under a lock, then passed to a reporter
 * and, for matching cases, raised as tray alerts about machines in the local network.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;
using Firewall;

namespace WinFwView
{
    public partial class MainForm
    {

        private void RefreshVpnList(List<VpnSession> users, string status, bool ofRemote)
        {
            // A null list means no data could be read, so only the status text is updated and the
            // list view is left as it was.
            if (users == null) { SetStatusText("Vpn", "VPN users: " + (status ?? "not available")); return; }
            Func<long, string> human = FormatByteSize;
            InsightsList.BeginUpdate();
            InsightsList.Items.Clear();
            // Longest-running sessions come first.
            foreach (VpnSession s in users.OrderByDescending(GetSessionSeconds))
            {
                // The public address doubles as the row's location key; an empty one skips the
                // owner and country cells and the lookup below.
                string lanIp = string.IsNullOrEmpty(s.PublicIp) ? "" : s.PublicIp;
                var item = new ListViewItem(new string[] { (string.IsNullOrEmpty(s.Domain) ? "" : s.Domain + "\\") + s.User,
                    lanIp.Length > 0 ? lanIp : (ofRemote ? "(after next login)" : "unknown"), lanIp.Length > 0 ? (Whois.Owner(lanIp)) : "", lanIp.Length > 0 ? (Whois.Country(lanIp)) : "",
                    s.VpnIp ?? "", string.IsNullOrEmpty(s.Device) ? "(not sent)" : s.Device,
                    DescribeVpnSession(s), s.Duration,
                    (s.BytesIn == 0 && s.BytesOut == 0) ? "-" : human(s.BytesIn),
                    (s.BytesIn == 0 && s.BytesOut == 0) ? "-" : human(s.BytesOut) });
                // 3 * 86400 = 259200 seconds, so sessions open longer than three days are drawn in
                // orange, matching the legend added to the status text.
                if (s.Seconds > 3 * 86400) item.ForeColor = Color.FromArgb(170, 90, 0);
                InsightsList.Items.Add(item);
                // Owner and country sit at cell positions 2 and 3 of this row, the values passed
                // with the address.
                if (lanIp.Length > 0) QueueOwnerLookup(item, lanIp, 2, 3);
            }
            InsightsList.EndUpdate();
            AutoSizeColumns(InsightsList, true);
            // Runs after the list is filled; when the server is not domain-joined it only sets the
            // footer text and returns.
            ComputeRulesHash(users); // show who is allowed to connect next to who is connected
            // The accounting-log hint is shown only for a local query where at least one session
            // has no public address.
            SetStatusText("Vpn", "VPN users connected: " + users.Count + (users.Any(IsLongSession) ? " · orange = connected for more than 3 days" : "") + (ofRemote || !users.Any(HasNoPublicIp) ? "" : " · to see where users connect from: RRAS console > server Properties > Security > Accounting provider: Windows Accounting > Configure > log to a file"));
        }

        private static string DescribeVpnSession(VpnSession s)
        {
            string method = DescribeAuthMethod(s.Auth);
            string protocol = s.Tunnel ?? "";
            // Keeps only the text between the first '(' and the last ')', so "Tunnel (SSTP)"
            // becomes "SSTP"; without a valid pair the whole string is used.
            int open = protocol.IndexOf('('), close = protocol.LastIndexOf(')');
            if (open >= 0 && close > open) protocol = protocol.Substring(open + 1, close - open - 1);
            // Joins method and protocol with " · " when both are present, otherwise returns
            // whichever one is non-empty, or "".
            return method.Length > 0 && protocol.Length > 0 ? method + " · " + protocol : method.Length > 0 ? method : protocol;
        }

        private static string DescribeAuthMethod(string method)
        {
            if (string.IsNullOrEmpty(method)) return "";
            int open = method.IndexOf('('), close = method.LastIndexOf(')');
            if (open >= 0 && close > open) return method.Substring(open + 1, close - open - 1);
            // Bare numeric codes are mapped to names; any other value is returned unchanged.
            switch (method) { case "1": return "PAP"; case "2": return "CHAP"; case "3": return "MS-CHAP"; case "4": return "MS-CHAP v2"; case "5": return "EAP"; }
            return method;
        }

        private void ComputeRulesHash(List<VpnSession> users)
        {
            var loader = new VpnAccountsLoader();
            loader.ActiveSessions = users;
            loader.MainWindow = this;
            if (!IsDomainJoined())
            {
                FooterLabel.Text = "Allowed to connect by VPN: this server is not in a domain - access is set per local user";
                return;
            }
            loader.LoadCompleted = new Action(loader.PopulateVpnAccounts);
            // A list loaded less than five minutes ago is reused directly, with no background
            // thread.
            if (AllowedVpnUsers != null && (DateTime.UtcNow - AllowedVpnLoadedUtc).TotalMinutes < 5) { loader.LoadCompleted(); return; }
            // While IsVpnConnected is set, further calls return here, so only one load thread is
            // started at a time.
            if (IsVpnConnected) return;
            IsVpnConnected = true;
            var th = new System.Threading.Thread(new System.Threading.ThreadStart(loader.LoadVpnAccountsAsync));
            // A background thread does not keep the process alive on exit.
            th.IsBackground = true;
            th.Start();
        }

        private bool MatchesLoginFilter(ListViewItem it)
        {
            // FtpFilter null means no FTP restriction; empty accepts any service text starting
            // "FTP ("; a server name requires "FTP (name)" exactly.
            if (FtpFilter != null && !it.SubItems[4].Text.StartsWith(FtpFilter.Length == 0 ? "FTP (" : "FTP (" + FtpFilter + ")")) return false;
            string f = FilterBox2 == null ? "" : FilterBox2.Text.Trim();
            if (f.Length == 0) return true;
            var filter = new FilterContext();
            // All cell texts are joined with spaces so that a search word can match any column.
            filter.SearchText = string.Join(" ", it.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(GetSubItemText).ToArray());
            // Every space-separated word in the filter box must be found; an all-space filter was
            // already treated as empty above.
            return f.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).All(filter.ContainsText);
        }

        private void RefreshLoginList()
        {
            CardsList.BeginUpdate();
            try
            {
                CardsList.Items.Clear();
                // Newest rows first, filtered, then capped at 2000 so the list view stays bounded.
                CardsList.Items.AddRange(FailureRows.Values.OrderByDescending(ReadItemTimestamp).Where(MatchesLoginFilter).Take(2000).ToArray());
            }
            finally { CardsList.EndUpdate(); }
            FtpHintLabel.Visible = FtpFilter != null;
            if (FtpHintLabel.Visible) UpdateFtpHint();
            // Column widths are only fitted while the log panel is visible.
            if (LogPanel.Visible) AutoSizeColumns(CardsList, false);
            UpdateLoginSummary();
        }

        private void UpdateFtpHint()
        {
            string server = FtpFilter ?? "";
            FtpHintLabel.Text = "Failed FTP logins" + (server.Length > 0 ? " on " + server : "") + " only (all failed logins: Failed Logins in the tree; Filter narrows further)\r\n" + BuildFtpServerStatus(server);
            // Height is at least 44 pixels, measured with word wrap at a width of at least 300.
            FtpHintLabel.Height = System.Math.Max(44, TextRenderer.MeasureText(FtpHintLabel.Text, FtpHintLabel.Font, new System.Drawing.Size(System.Math.Max(300, LogPanel.Width - 12), 1000), TextFormatFlags.WordBreak).Height + 10);
        }

        private string BuildFtpServerStatus(string server)
        {
            var sb = new System.Text.StringBuilder();
            var watch = new FtpLogWatcher();
            watch.ServerKind = server;
            // If reading WebStatus throws, WatchedLogs is left unset and the status is still
            // built.
            try { watch.WatchedLogs = engine.WebStatus; } catch { }
            foreach (FtpServerInfo f in FtpServers.Detect().Where(watch.MatchesKind))
            {
                sb.Append(f.Title + (f.Service.Length > 0 ? " (service " + f.Service + ", " : " (") + (f.Running ? "running" : "not running") + ")  -  ");
                if (f.Logs.Count == 0) sb.AppendLine("NO LOG: " + f.Hint);
                else sb.AppendLine("watching " + string.Join(", ", f.Logs.Take(3).Select(watch.DescribeWatch).ToArray()) + (f.Logs.Count > 3 ? " and " + (f.Logs.Count - 3) + " more" : ""));
            }
            if (!LicenseManager.HasFeature("server")) sb.AppendLine("FTP protection is part of the Quametix Pro plan - Help > License.");
            else sb.AppendLine(ProtectionSettings.LoginBan ? "Bans an internet address after " + ProtectionSettings.LoginFailures + " failed FTP logins within " + ProtectionSettings.LoginWindowHours + " h (Inbound > Failed-login protection). LAN and whitelisted addresses are never banned." : "Automatic banning is OFF (Inbound > Failed-login protection) - failures are only shown.");
            // TrimEnd removes the final line break so the label has no empty last line.
            return sb.ToString().TrimEnd();
        }

        private void UpdateLoginSummary()
        {
            int failures = 0, hosts = 0, hidden = 0, hiddenFailures = 0, n;
            foreach (ListViewItem it in CardsList.Items)
            {
                // A count that fails to parse leaves n at 0, so that row adds no failures.
                int.TryParse(it.SubItems[6].Text, out n);
                bool noAttack = LoginFailure.NotAnAttack(it.SubItems[1].Text);
                // Counted rows that were greyed earlier get the normal colour back, unless their
                // source text starts with "(".
                if (!noAttack) { failures += n; hosts++; if (it.ForeColor == Color.DimGray && !it.SubItems[1].Text.StartsWith("(")) it.ForeColor = CardsList.ForeColor; }
                else { hiddenFailures += n; hidden++; if (it.ForeColor != Color.DimGray && !it.SubItems[7].Text.StartsWith("auto-banned")) { it.ForeColor = Color.DimGray; it.Font = CardsList.Font; } }
            }
            int banned = CardsList.Items.Cast<ListViewItem>().Count(IsAutoBanned);
            SetStatusText("Logins", "Failed logins: " + failures + " from " + hosts + " sources · banned: " + banned + " · rule: " + ProtectionSettings.LoginFailures + " failures in " + ProtectionSettings.LoginWindowHours + " h" + (hidden > 0 ? " · not counted (LAN / whitelisted, grey): " + hiddenFailures + " from " + hidden : ""));
        }

        /// <summary>
        /// Only the newest 3000 failures are kept: at 3005 the oldest 5 are removed. The tray alert
        /// needs an "alarm sent" action, a private source address and a time no earlier than two
        /// minutes before startup.
        /// </summary>
        private void RecordLoginFailure(LoginFailure f)
        { lock (loginFailures) { loginFailures.Add(f); if (loginFailures.Count > 3000) loginFailures.RemoveRange(0, loginFailures.Count - 3000); } NotifyLoginFailure(f); if (f.Action != null && f.Action.IndexOf("alarm sent", System.StringComparison.Ordinal) >= 0 && f.Utc >= startedAt.AddMinutes(-2) && NetworkInfo.IsPrivateAddress(f.Ip)) { bool sp = f.Action.IndexOf("guessing", System.StringComparison.Ordinal) >= 0; TrayAlerts.Notify("lanlogin", (sp ? "Password guessing from your own network: " : "Old password? Failed logins from ") + f.Ip, sp ? "A computer in your network tries many user names. It may be infected - check that computer." : "A computer in your network keeps failing to log in as " + f.User + " - most likely an old saved password there.", ToolTipIcon.Warning, CreateOpenAction("logins", f.Ip)); } }

        private void NotifyLoginFailure(LoginFailure f)
        {
            var reporter = new LoginFailureReporter();
            reporter.Failure = f;
            reporter.MainWindow = this;
            // Web failures skip the reporter and go straight to OnLoginFailure.
            if ((reporter.Failure.Service ?? "").StartsWith("Web (")) { OnLoginFailure(reporter.Failure); return; }
            try
            {
                // If CreateIcon returns true or the window has no handle yet, nothing is queued;
                // otherwise Apply is marshalled to the UI thread, and any exception is discarded.
                if (CreateIcon(new Action(reporter.ReportFailure)) || !IsHandleCreated) return;
                BeginInvoke(new Action(reporter.Apply));
            }
            catch { }
        }
    }
}
