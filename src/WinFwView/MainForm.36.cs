/*
 * Backs the firewall-change view and the label text around it. UpdateSummary reads ActionRows and
 * fills the Overview panel's chip, explanation text and change list. ToggleTrust, ShowChangeInLog
 * and AskAssistant act on the change picked by SelectedChange. ToggleTrust and ShowChangeInLog
 * then rebuild the view or jump to the log. The static helpers turn port sets, probe statistics,
 * alert summaries, bans and login failures into the short texts that the panels and status bar
 * show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        #region Win32: window state
        #endregion

        #region Win32: windows, messages, domain join
        #endregion

        #region Win32: redraw and icons
        #endregion

        #region Firewall changes
        private void UpdateSummary(int days)
        {
            // Counts are taken once over the whole of ActionRows. The chip, the review button, the
            // text and the list therefore all describe the same set of changes.
            ContentPanel panel = Overview;
            List<FirewallChange2> changes = ActionRows;
            // A days value of 1 reads "today", while 7 reads "in the last 7 days". The same phrase
            // is reused in the chip, the body text and the empty-list notice.
            string period = days == 1 ? "today" : "in the last " + days + " days";
            int toReview = changes.Count(c => IsUnresolvedChange(c));
            int reviewed = changes.Count(c => IsReviewedChange(c));
            int trustedCount = changes.Count(c => IsSerious(c));

            string chipText;
            // With 12 changes and 3 unresolved over 7 days, the chip reads "12 changes in the last
            // 7 days · 3 serious to review".
            if (changes.Count != 0)
                chipText = FormatCount(changes.Count, "change", "changes") + " " + period + " · " +
                    (toReview > 0 ? toReview.ToString("N0") + " serious to review" : reviewed > 0 ? "all reviewed" : "nothing serious");
            else chipText = "No changes " + period;
            panel.Header.ChipText = chipText;

            Color chipColor;
            // With unresolved changes, the chip takes the highlight colour. With changes but
            // nothing unresolved or reviewed, it takes the danger colour. In every other case,
            // including no changes at all, it takes the accent colour.
            if (changes.Count != 0 && (toReview != 0 || reviewed <= 0))
                chipColor = toReview > 0 ? Theme.HighlightColor : Theme.DangerColor;
            else chipColor = Theme.AccentColor;
            panel.Header.ChipColor = chipColor;

            if (ReviewButton != null)
            {
                // The review button is only usable while at least one change is unresolved. It is
                // invalidated so its look repaints at once.
                ReviewButton.Enabled = toReview > 0;
                ReviewButton.Invalidate();
            }

            string text = FirewallWatcher.On
                ? "Changes other programs made to the Windows Firewall " + period + " (Quametix's own changes are not listed). Serious = the change opens this computer to the internet, switches the firewall off or removes Quametix's bans."
                : "The firewall change watch is off - nothing new is recorded. Switch it on under Security > Firewall changes > Watch for firewall changes made outside Quametix.";
            // Changes with detail text are grouped case-insensitively by that text, and the group
            // with the highest CountAttempts is picked. That group names the source of most
            // changes.
            IGrouping<string, FirewallChange2> top = changes
                .Where(c => HasDetailText(c))
                .GroupBy(c => GetDetailText(c), StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => CountAttempts(g))
                .FirstOrDefault();
            // The "most came from" hint is only added when there is more than one change. With a
            // single change, the hint would just repeat it.
            if (top != null && changes.Count > 1)
                text = text + " Most came from " + SafeFileName(top.Key) + " (" + top.Count().ToString("N0") + ").";
            if (top != null && changes.Count > 1 && TrustedPrograms.IsSystemProcess(top.Key))
                text = text + " " + SafeFileName(top.Key) + " is Windows itself, acting for an app or a Windows feature (e.g. a Store app installing its rules) - look at the rule name to see which app.";
            text += " Checked them and they are fine? Mark all as reviewed - the Overview turns green. From a program you know that keeps changing its own rules (a backup or VPN client, IPBan)? Select a change and choose Trust this program's changes (not possible for Windows' own svchost.exe & co.).";
            List<string> trusted = TrustedPrograms.Programs;
            // Lists the trusted programs by file name and, when any, how many of the shown changes
            // they account for.
            if (trusted.Count > 0)
                text = text + " Trusted: " + string.Join(", ", trusted.Select(p => SafeFileName(p)).ToArray()) +
                    (trustedCount > 0 ? " (" + trustedCount.ToString("N0") + " of these changes)" : "") + ".";
            panel.Header.BodyText = text;

            List<ListViewItem> items = new List<ListViewItem>();
            // The list is capped at 3000 rows so that a flood of changes cannot stall the
            // ListView.
            foreach (FirewallChange2 change in changes.Take(3000))
            {
                ListViewItem item = new ListViewItem(new[]
                {
                    days == 1 ? change.CreatedAt.ToString("HH:mm:ss") : change.CreatedAt.ToString("MM-dd HH:mm"),
                    change.Summary,
                    change.Notes,
                    change.Owner,
                    change.IsEdited ? "trusted" : change.IsPinned ? "serious - reviewed" : change.IsNew ? "serious" : "info"
                });
                // The item name joins the change time's ticks, written in invariant culture, with
                // the full text. Two changes at different moments therefore get different names
                // even when their text is the same.
                item.Name = change.CreatedAt.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + change.Title;
                item.Tag = change;
                // Tooltips are cut to 400 characters plus "..." so that very long rule texts stay
                // readable.
                item.ToolTipText = change.Title.Length > 400 ? change.Title.Substring(0, 400) + "..." : change.Title;
                items.Add(item);
            }
            panel.Notice.SetItems(items);
            // An empty notice string is passed when there are changes. Otherwise the notice says
            // whether nothing happened or the watch is off.
            panel.SetNotice(changes.Count > 0 ? "" : FirewallWatcher.On ? "No other program changed the firewall " + period + "." : "The firewall change watch is off.");
            panel.LayoutChildren();
            SetStatusText("FwChanges", FormatCount(changes.Count, "change", "changes"));
            UpdateButtons();
        }

        private void ToggleTrust(bool approve)
        {
            FirewallChange2 f = SelectedChange();
            // Nothing is done without a selected change that names its owner program, since trust
            // is stored per program.
            if (f == null || f.Owner.Length == 0) return;
            if (BlockIfViewerMode()) return;
            // Safety interlock: Windows' own hosting processes (svchost.exe &
            // co.) are shared by every service, so trusting one of them would
            // wave through every rule any of them creates. Such a name is never
            // added (a name already written as trusted can still be removed here).
            if (approve && TrustedPrograms.IsSystemProcess(f.Owner)) return;
            // Only trusting asks for confirmation. Removing trust (approve false) goes straight to
            // saving.
            bool confirmed = !approve || MessageDialogs.Show(this,
                "Trust the firewall changes made by\n\n" + f.Owner + "\n\nQuametix keeps recording the rule changes this program makes (marked \"trusted program\" in the history and the log), but they no longer count as needing your attention and raise no alert, e-mail or incident.\n\n" +
                "Switching the firewall off, allowing all inbound connections and deleting Quametix's bans are always reported, whoever does it.\n\n" +
                "Trust this program?", "Trust this program's changes",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            if (!confirmed) return;
            // If saving throws, the error chain is shown and the method returns before the status
            // text or the view changes.
            try { TrustedPrograms.SetTrusted(f.Owner, approve); }
            catch (Exception ex) { MessageDialogs.ShowError(this, "The setting could not be saved:", "Firewall changes", MessageDialogs.FormatExceptionChain(ex)); return; }
            statusLabel.Text = (approve ? "trusted: " : "no longer trusted: ") + f.Owner;
            // The view is rebuilt so the status column and the trusted counts reflect the new
            // setting.
            RefreshChanges();
        }

        private void ShowChangeInLog(FirewallChange2 chg)
        {
            // Clear the profile and adapter filters, then select the line by
            // content (the change's rule, or its full text).
            FilterProfile = null;
            // Both filters are cleared before the rebuild, so a profile or adapter filter cannot
            // hide the line being searched for.
            FilterAdapter = null;
            SelectTreeNode("log");
            RebuildLogView();
            RefreshFilterLabel();
            // The rule name is searched for when the change has one; otherwise its full text is
            // used.
            string needle = chg.Notes.Length > 0 ? chg.Notes : chg.Title;
            ListViewItem match = null;
            // The list is walked from its last item backwards, and the first line that fits stops
            // the loop.
            for (int i = LogList.Items.Count - 1; i >= 0 && match == null; i--)
            {
                FwEvent ev = LogList.Items[i].Tag as FwEvent;
                if (ev == null || ev.RawLine == null) continue;
                // A log line only counts if it lies within 120 seconds of the change's time,
                // either side. This keeps the same rule text from an unrelated moment from being
                // picked.
                if (Math.Abs((ev.Time - chg.CreatedAt).TotalSeconds) > 120) continue;
                if (ev.RawLine.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0) continue;
                match = LogList.Items[i];
            }
            if (match != null)
            {
                match.Selected = true;
                match.Focused = true;
                match.EnsureVisible();
                // A focus failure is ignored, because the line is already selected and scrolled
                // into view.
                try { LogList.Focus(); } catch { }
                statusLabel.Text = "the change is selected in the log - Esc returns to the live log";
            }
            else statusLabel.Text = "this change is not in this window's log (it happened before the window opened) - it is in the history (Firewall changes, Reports)";
        }
        #endregion

        #region Firewall change analysis
        private void AskAssistant()
        {
            BanMatcher matcher = new BanMatcher();
            // The matcher is given the selected change. Its Matches then picks the related rows
            // out of ActionRows below.
            matcher.TargetRow = SelectedChange();
            FirewallChange2 chg = matcher.TargetRow;
            if (chg == null) return;
            List<FirewallChange2> related = ActionRows.Where(matcher.Matches).ToList();
            var trusted = TrustedPrograms.Programs;
            // The prompt carries the change's fields, the owner's other changes and the
            // trusted-program list, so the assistant sees the same context as the user.
            string prompt =
                "A change made to the Windows Firewall outside Quametix, seen by Quametix's firewall change watch:" + "\n" +
                "Time: " + chg.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss") + "\n" +
                "What: " + chg.Summary + "\n" +
                "Rule: " + (chg.Notes.Length > 0 ? chg.Notes : "-") + "\n" +
                "Program that made the change: " + (chg.Owner.Length > 0 ? chg.Owner : "not recorded by Windows") + "\n" +
                "Severity: " + (chg.IsEdited ? "trusted program" : chg.IsNew ? "serious" : "info") + "\n" +
                "Full text: " + chg.Title +
                (chg.Owner.Length > 0
                    ? "\nChanges by the same program in the period shown: " + related.Count +
                      " (rules: " + string.Join(", ", related.Select(delegate(FirewallChange2 c) { return GetChangeTitle(c); }).Where(delegate(string s) { return IsNonEmpty(s); }).Distinct().Take(8).ToArray()) + ")"
                    : "") +
                "\nPrograms trusted in Quametix (their rule changes raise no alert): " + (trusted.Count > 0 ? string.Join("; ", trusted.ToArray()) : "none");
            OpenAskAi("Is this firewall change legitimate or suspicious? What is the program that made it, what does the rule do, should I use \"Trust this program's changes\" for it in Quametix, and what should I check?", prompt, null);
        }
        #endregion

        #region Known app and service port names
        // Name of a well-known application port, or null.
        private static string PortServiceName(int p)
        {
            // Ports not listed here yield null, and callers fall back to other labels.
            switch (p)
            {
                case 22: return "SSH";
                case 23: return "Telnet";
                case 135: return "RPC";
                case 139: case 445: return "SMB";
                case 1433: case 1434: return "SQL Server";
                case 3306: return "MySQL";
                case 3389: return "Remote Desktop";
                case 5432: return "PostgreSQL";
                case 5900: case 5901: case 5902: return "VNC";
                case 5985: case 5986: return "WinRM";
                default: return null;
            }
        }

        // "21-29, 80, 135" - runs of three or more ports collapse to a range.
        private static string AddEvents(IEnumerable<int> ports)
        {
            // Sorting and de-duplicating first is what lets runs be found by comparing neighbours.
            List<int> l = ports.Distinct().OrderBy(x => x).ToList();
            List<string> parts = new List<string>();
            int i = 0;
            while (i < l.Count)
            {
                int j = i;
                while (j + 1 < l.Count && l[j + 1] == l[j] + 1) j++;
                // Only runs of three or more collapse. Input 21,22,23,80,81 gives "21-23", then
                // "80" and "81" separately, because 80-81 is a run of two.
                if (j - i >= 2)
                    parts.Add(l[i] + "-" + l[j]);
                else
                    for (int k = i; k <= j; k++) parts.Add(l[k].ToString(CultureInfo.InvariantCulture));
                i = j + 1;
            }
            return string.Join(", ", parts.ToArray());
        }

        // Ports grouped by the application they belong to, the rest listed plainly.
        private static string DescribePorts(HashSet<int> ports)
        {
            List<string> parts = new List<string>();
            foreach (string name in CommonPortNames)
            {
                ChangeCategoryMatcher matcher = new ChangeCategoryMatcher();
                matcher.Category = name;
                // A fresh matcher per name filters the ports belonging to that application. Each
                // non-empty group is written as "Name (ports)".
                List<int> matching = ports.Where(matcher.MatchesCategory).ToList();
                if (matching.Count > 0) parts.Add(matcher.Category + " (" + AddEvents(matching) + ")");
            }
            // Ports picked by IsMissingKey are added last, as "port N" or "ports N, M".
            List<int> other = ports.Where(p => IsMissingKey(p)).ToList();
            if (other.Count > 0) parts.Add((other.Count == 1 ? "port " : "ports ") + AddEvents(other));
            // "no ports" only appears when no group and no plain port produced any text.
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "no ports";
        }
        #endregion

        #region Port exposure
        private static string DescribeExposure(string rule)
        {
            HashSet<int> ports = ProtectionSettings.ParsePortList(rule);
            List<string> o = new List<string>();
            // Web and mail are only called still open when the rule covers none of their ports. A
            // rule holding 443 drops the web entry.
            if (!ports.Contains(80) && !ports.Contains(443)) o.Add("web server (80/443)");
            if (!ports.Contains(25) && !ports.Contains(587) && !ports.Contains(465)) o.Add("mail");
            // VPN and the LAN are always listed as still open, whatever the rule holds.
            o.Add("VPN");
            o.Add("your LAN and whitelisted addresses");
            return "Closed to the internet: " + DescribePorts(ports) + " - still open: " + string.Join(", ", o.ToArray()) + "." + (UnderAttackMode.BlockTools ? " PowerShell and download tools cannot reach the internet." : "");
        }

        // Blocked attempts since the given time (at most the last hour), or in
        // the last hour when no time is given.
        private static BlockedPortStats RunPortProbe(IEngine engine, bool hasTime, DateTime probeTime, string ports)
        {
            if (engine == null) return null;
            int minutes = 60;
            bool historical = !hasTime;
            if (hasTime)
            {
                // A probe time 5.2 minutes ago rounds up to 6 minutes. The window is at least 1
                // minute.
                double m = Math.Ceiling((DateTime.UtcNow - probeTime).TotalMinutes);
                // Times older than an hour, and a missing time, fall back to the last 60 minutes
                // and mark the result as a fixed window.
                if (m > 60) { minutes = 60; historical = true; }
                else minutes = (int)Math.Max(1, m);
            }
            try
            {
                int total, low;
                List<KeyValuePair<int, int>> byPort = engine.ProbePorts(minutes, ports, out total, out low);
                if (byPort == null) return null;
                // Low holds the window in minutes, HasData whether it is the fixed window, Medium
                // the total blocked and High the engine's second count.
                return new BlockedPortStats { Low = minutes, HasData = historical, Medium = total, High = low, Buckets = byPort };
            }
            catch { return null; }
        }

        private static string DescribeProbeResult(BlockedPortStats stats)
        {
            if (stats == null) return "";
            // A fixed window is worded "In the last N minutes". A window that starts at the given
            // time is worded "Meanwhile".
            string start = stats.HasData ? "In the last " + stats.Low + " minutes the firewall" : "Meanwhile the firewall";
            if (stats.Medium == 0) return start + " blocked no other attempts from the internet either.";
            string text = start + " blocked " + FormatCount(stats.Medium, "other attempt", "other attempts") + " from the internet" +
                (stats.Buckets.Count > 0
                    ? " (top ports: " + string.Join(", ", stats.Buckets.Take(5).Select(p => EntryMatchesSelectedKey(p)).ToArray()) + ")"
                    : "") +
                " - these are blocked anyway, with or without Under Attack.";
            KeyValuePair<int, int> top = stats.Buckets.Count > 0 ? stats.Buckets[0] : new KeyValuePair<int, int>(0, 0);
            // The forwarding hint needs at least 20 attempts on the first port and more than half
            // of the total. With 30 of 50 the hint shows, since 60 > 50.
            if (top.Value >= 20 && top.Value * 2 > stats.Medium)
                text = text + " Most attempts target port " + top.Key + " - if your router forwards this port to this computer and you don't need it, remove the forwarding.";
            return text;
        }
        #endregion

        #region Alert summaries
        // The summary up to its first " (" detail.
        private static string StripProgramArguments(string s)
        {
            string v = (s ?? "").Trim();
            int i = v.IndexOf(" (");
            // The cut needs i > 0, so a text whose detail starts at the very beginning is returned
            // whole. A null input yields "".
            return i > 0 ? v.Substring(0, i) : v;
        }

        // Alerts from the VPN, web, Exchange and hMailServer login watches.
        private static bool IsWellKnownService(string a)
        {
            return a.StartsWith("VPN") || a.StartsWith("Web") || a.StartsWith("Exchange") || a.StartsWith("hMailServer");
        }

        // Pull the target and the attempt count out of an alert summary.
        private static void ParseAttackSummary(string s, out string endPoint, out int count)
        {
            endPoint = "";
            count = 0;
            string v = s ?? "";
            // Take "Failed logins: 12x RDP (user admin)". After the 15-character prefix, "12" is
            // read as the count. The user part is then dropped, leaving "RDP".
            if (v.StartsWith("Failed logins: "))
            {
                string w = v.Substring(15);
                int x = w.IndexOf("x ");
                // If there is no count before "x ", count stays 0 and the text is kept from the
                // start.
                if (x > 0 && int.TryParse(w.Substring(0, x), out count)) w = w.Substring(x + 2);
                int at = w.LastIndexOf(" (user ");
                if (at > 0) w = w.Substring(0, at);
                endPoint = w.Trim();
            }
            else if (v.StartsWith("Trap port ")) endPoint = v.Substring(10).Trim();
            else if (v.StartsWith("Port scan") || v.StartsWith("Slow port scan")) endPoint = "port scan";
            else if (v.StartsWith("Repeated knocking"))
            {
                int i = v.IndexOf(" (port");
                // "Repeated knocking (port 3389)" gives "port 3389 (repeated knocking)". The
                // closing bracket is trimmed.
                endPoint = i > 0 ? v.Substring(i + 2).TrimEnd(new[] { ')' }) + " (repeated knocking)" : "repeated knocking";
            }
            else if (v.StartsWith("Connection flood"))
            {
                int i = v.IndexOf(" to port ");
                // The first word after " to port " is taken as the port. "Connection flood to port
                // 80 from ..." gives "port 80 (flood)".
                endPoint = i > 0 ? "port " + v.Substring(i + 9).Split(new[] { ' ' })[0] + " (flood)" : "flood";
            }
        }
        #endregion

        #region Ban, event and port labels
        // Ban reason, with the offence number from the second offence on.
        private static string BanReasonText(BanRecord ban)
        {
            // The offence number is only added for a second or later offence. Offence 3 appends "
            // [3. offence]".
            return (ban.Reason ?? "") + (ban.Offense > 1 ? "  [" + ban.Offense + ". offence]" : "");
        }

        private static string BanStatusText(BanRecord ban)
        {
            // The Under Attack mark is appended after the duration text from FormatBanDuration.
            return FormatBanDuration(ban) + (ban.UnderAttack ? " (Under Attack)" : "");
        }

        // Time only for today, month-day and time otherwise.
        private static string FormatEventTime(DateTime t)
        {
            // "Today" is the local date, so events just after midnight switch to the month-day
            // form.
            return t.Date == DateTime.Today ? t.ToString("HH:mm:ss") : t.ToString("MM-dd HH:mm");
        }

        // Number of entries in a "a, b, c +N" list.
        private static int CountListedItems(string list)
        {
            string t = (list ?? "").Trim();
            if (t.Length == 0) return 0;
            // Every comma-separated piece counts, the piece carrying the " +N" suffix included.
            // "a, b, c +5" gives 3 + 5 = 8.
            int count = t.Split(new[] { ',' }).Length;
            int plus = t.LastIndexOf(" +");
            int more;
            // If the text after " +" is not a number, only the listed pieces are counted.
            if (plus > 0 && int.TryParse(t.Substring(plus + 2).Trim(), out more)) count += more;
            return count;
        }

        private static string PortDisplayName(int port)
        {
            string name = PortServiceName(port);
            // Well-known ports come first, so 3389 reads "3389 Remote Desktop".
            if (name != null) return port + " " + name;
            string label = ProtectionEngine.PortLabel(port);
            // The engine's label is used when it says more than the bare number.
            if (label != port.ToString(CultureInfo.InvariantCulture)) return label;
            // Otherwise ports 5800–5999 are marked as the VNC range, and any other port is shown
            // as its bare number.
            return port >= 5800 && port <= 5999 ? port + " (VNC range)" : label;
        }

        // VNC password attempts carry no user name.
        private static string LoginUserLabel(LoginFailure failure)
        {
            // The label is only used when the user is empty and the service name starts with
            // "VNC". Any other empty or null user shows as "".
            if (string.IsNullOrEmpty(failure.User) && (failure.Service ?? "").StartsWith("VNC")) return "(none - VNC password)";
            return failure.User ?? "";
        }
        #endregion
    }
}
