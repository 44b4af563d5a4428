/*
 * Builds the activity report for the Under Attack protection mode. It gathers bans, failed logins,
 * port scans, automatic Under Attack starts and blocked firewall traffic from the mode's start
 * time onward, turns each into an AttackRow and tallies counters on one ActivityReport. A
 * FailureAggregator holds the report, the UTC cutoff and a dictionary of per-address port entries,
 * so its recency filters and its Record callback share that state. Logins and scans come from the
 * history database first and from in-memory lists, copied under a lock, only when the database
 * yields nothing or throws. The rows are then sorted newest first, and DescribeTopActivity turns
 * the finished report and the login list into one status sentence.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The engine may be null; probe groups are then skipped and the null is passed on to
        /// RunPortProbe as given.
        /// </summary>
        private MainForm.ActivityReport BuildStatusReport(IEngine engine)
        {
            MainForm.FailureAggregator aggregator = new MainForm.FailureAggregator();
            MainForm.ActivityReport report = new MainForm.ActivityReport();
            // The report starts from the current Under Attack state: its start time as the scan
            // time, its active flag as the running flag, and its configured ports parsed into
            // SeenPorts.
            report.LastScanAt = global::WebFilter.UnderAttackMode.Since;
            report.IsRunning = global::WebFilter.UnderAttackMode.Active;
            report.SeenPorts = global::Firewall.ProtectionSettings.ParsePortList(global::WebFilter.UnderAttackMode.Ports);
            aggregator.Report = report;
            // The cutoff is the start time converted to UTC and is also stored as LastAlertAt.
            // Every later section filters against this one value, so all parts of the report cover
            // the same time window.
            aggregator.Cutoff = aggregator.Report.LastAlertAt = global::WebFilter.DateTimeConvert.ToUtc(aggregator.Report.LastScanAt);
            foreach (BanRecord ban in banStore.Active)
            {
                // Both sides are compared in UTC, so a ban whose local time happens to look later
                // than the cutoff cannot slip through.
                if (global::WebFilter.DateTimeConvert.ToUtc(ban.Banned) < aggregator.Cutoff)
                {
                    continue;
                }
                string kind;
                int count;
                // The reason is split into a kind and a count. The kind is used both as the row's
                // Host and in the summary text chosen below.
                ParseAttackSummary(ban.Reason, out kind, out count);
                // A null reason becomes an empty string so the StartsWith checks below cannot
                // throw.
                string reason = ban.Reason ?? "";
                MainForm.AttackRow row = new MainForm.AttackRow();
                row.Heading = "bans";
                row.Prefix = "Banned";
                row.From = ban.Banned;
                row.Category = ban.Ip;
                row.Host = kind;
                row.Label = BanReasonText(ban);
                row.Text = BanStatusText(ban);
                // In ban rows MaxPort carries the ban's attempt count, not a port.
                row.MaxPort = ban.Attempts;
                // LastSeen is the later of the last attempt and the ban time. For example, banned
                // at 10:00 with a last attempt at 10:05 gives 10:05, while a last attempt at 09:58
                // or none gives 10:00.
                row.LastSeen = new DateTime?(ban.LastAttempt.HasValue && ban.LastAttempt.Value > ban.Banned ? ban.LastAttempt.Value : ban.Banned);
                string what;
                // Reasons starting with "Failed logins: " show the kind and the count. A port scan
                // kind shows "Port scan". "Trap port" applies only when the kind is non-empty and
                // the reason starts with that text. Any other automatic ban shows its reason cut
                // to 50 characters, and a manual ban shows a fixed text.
                if (!reason.StartsWith("Failed logins: "))
                {
                    if (kind == "port scan")
                    {
                        what = "Port scan";
                    }
                    else if (kind.Length <= 0 || !reason.StartsWith("Trap port"))
                    {
                        what = (ban.Auto ? global::App.Controls.ProblemReporter.Truncate(reason, 50) : "Banned by hand");
                    }
                    else
                    {
                        what = string.Concat("Trap port ", kind);
                    }
                }
                else
                {
                    // The count is raised to at least 1 so the text never reads zero; a parsed
                    // count of 0 gives "1 failed login".
                    what = string.Concat(kind, ", ", FormatCount((long)Math.Max(1, count), "failed login", "failed logins"));
                }
                // Bans with an expiry reuse the status text already stored in row.Text; bans
                // without one read "permanently".
                row.Summary = string.Concat(what, " → banned ", (ban.Expires.HasValue ? row.Text : "permanently"));
                aggregator.Report.Reports.Add(row);
                // Attempts counts ban rows added, one per ban, not the bans' own attempt numbers.
                aggregator.Report.Attempts++;
            }
            List<LoginFailure> logins = new List<LoginFailure>();
            try
            {
                if (global::Firewall.HistoryStore.Available)
                {
                    // Newest rows come first and the result is capped at 20000. The single
                    // parameter is the cutoff in the store's own time format.
                    string sql = "SELECT t, ip, service, user, action, banned FROM events WHERE kind='login' AND t>=? ORDER BY t DESC LIMIT 20000";
                    object[] args = new object[1];
                    args[0] = global::Firewall.HistoryStore.FormatStoredTime(aggregator.Cutoff);
                    foreach (Dictionary<string, object> item in global::Firewall.HistoryStore.Query(sql, args))
                    {
                        DateTime time = global::Firewall.HistoryStore.ParseStoredTime(item["t"]);
                        // A time that fails to parse comes back as MinValue, and such rows are
                        // dropped.
                        if (time == DateTime.MinValue)
                        {
                            continue;
                        }
                        LoginFailure loginFailure = new LoginFailure();
                        loginFailure.Time = time;
                        loginFailure.Ip = ToText(item["ip"]);
                        loginFailure.Service = ToText(item["service"]);
                        loginFailure.User = ToText(item["user"]);
                        loginFailure.Action = ToText(item["action"]);
                        // Any non-zero value in the banned column counts as banned.
                        loginFailure.Banned = global::Firewall.HistoryStore.ToLong(item["banned"]) != (long)0;
                        logins.Add(loginFailure);
                    }
                }
            }
            catch
            {
                // Any exception throws away the rows read so far, so the fallback below uses only
                // the in-memory list instead of mixing a partial query with it.
                logins.Clear();
            }
            // The fallback also runs when the database is available but returned no rows in the
            // window.
            if (logins.Count == 0)
            {
                lock (loginFailures)
                {
                    // The shared list is filtered and copied under its lock, so all grouping below
                    // works on this snapshot.
                    logins = loginFailures.Where<LoginFailure>(new Func<LoginFailure, bool>(aggregator.IsRecentFailure)).ToList<LoginFailure>();
                }
            }
            // Ignored logins are removed after either source has been chosen, so the filter
            // applies in both cases.
            logins.RemoveAll(new Predicate<LoginFailure>(IsIgnoredLogin));
            // One row is built per GetLoginKey group. GroupBy never yields an empty group, so the
            // last-element access below is valid.
            IEnumerable<IGrouping<string, LoginFailure>> groupings = logins.GroupBy<LoginFailure, string>(new Func<LoginFailure, string>(GetLoginKey));
            foreach (IGrouping<string, LoginFailure> grouping in groupings)
            {
                // The attempts are sorted ascending by time, so the last element is the most
                // recent attempt and supplies the row's address, service and time.
                List<LoginFailure> attempts = grouping.OrderBy<LoginFailure, DateTime>(new Func<LoginFailure, DateTime>(GetLoginTime)).ToList<LoginFailure>();
                LoginFailure last = attempts[attempts.Count - 1];
                string ip = last.Ip ?? "";
                // User labels without text are dropped, duplicates are merged case-insensitively,
                // the groups are ordered by how often each name occurs, and each group is mapped
                // to its display string.
                List<string> users = attempts
                    .Select<LoginFailure, string>(new Func<LoginFailure, string>(LoginUserLabel))
                    .Where<string>(new Func<string, bool>(HasText2))
                    .GroupBy<string, string>(new Func<string, string>(PassThrough), StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending<IGrouping<string, string>, int>(new Func<IGrouping<string, string>, int>(CountFailures))
                    .Select<IGrouping<string, string>, string>(new Func<IGrouping<string, string>, string>(CountExtraRules))
                    .ToList<string>();
                // This is the latest attempt that carries an action; it is null when none does,
                // and the action suffix is then left out.
                LoginFailure lastAction = attempts.LastOrDefault<LoginFailure>(new Func<LoginFailure, bool>(HasAction));
                MainForm.AttackRow row = new MainForm.AttackRow();
                row.Heading = "logins";
                row.Prefix = "Failed login";
                row.From = last.Time;
                // Without an IP address the row names the workstation instead.
                row.Category = (ip.Length > 0 ? ip : string.Concat("(computer ", last.Workstation, ")"));
                row.Host = last.Service ?? "";
                // In login rows MinPort carries the number of attempts.
                row.MinPort = attempts.Count;
                row.LastSeen = new DateTime?(last.Time);
                // At most four names are shown; six names give the first four followed by " +2".
                row.Scope = string.Concat(string.Join(", ", users.Take<string>(4).ToArray<string>()), users.Count > 4 ? " +" + (users.Count - 4) : "");
                // Rows with no IP, or with a private address, are flagged as coming from the local
                // network. Only rows with no IP also get IncludeLogins.
                row.IncludeBans = ip.Length == 0 || global::App.NetworkInfo.IsPrivateAddress(ip);
                row.IncludeLogins = ip.Length == 0;
                // Example: 5 attempts over 3 names from a private address read "5 failed logins
                // with 3 user names - <action> (from your network)". The user-name part appears
                // only when there is more than one name.
                row.Summary = string.Concat(FormatCount((long)attempts.Count, "failed login", "failed logins"), (users.Count > 1 ? " with " + users.Count + " user names" : ""), (lastAction != null ? " - " + lastAction.Action : ""), (row.IncludeBans ? " (from your network)" : ""));
                aggregator.Report.Reports.Add(row);
            }
            // Failures counts every remaining login attempt. Warnings counts the distinct sources
            // returned by GetLoginSource.
            aggregator.Report.Failures = logins.Count;
            aggregator.Report.Warnings = logins.Select<LoginFailure, string>(new Func<LoginFailure, string>(GetLoginSource)).Distinct<string>().Count<string>();
            List<ScanInfo> scans = new List<ScanInfo>();
            try
            {
                if (global::Firewall.HistoryStore.Available)
                {
                    // Scans follow the same database-then-memory pattern as logins. Both 'scan'
                    // and 'trap' kinds are read, newest first, capped at 5000.
                    string sql = "SELECT t, kind, ip, detail, action, banned FROM events WHERE kind IN ('scan','trap') AND t>=? ORDER BY t DESC LIMIT 5000";
                    object[] args = new object[1];
                    args[0] = global::Firewall.HistoryStore.FormatStoredTime(aggregator.Cutoff);
                    foreach (Dictionary<string, object> item in global::Firewall.HistoryStore.Query(sql, args))
                    {
                        DateTime time = global::Firewall.HistoryStore.ParseStoredTime(item["t"]);
                        if (time == DateTime.MinValue)
                        {
                            continue;
                        }
                        ScanInfo scanInfo = new ScanInfo();
                        scanInfo.Time = time;
                        scanInfo.Ip = ToText(item["ip"]);
                        // The trap flag comes from the kind column rather than from the detail
                        // text.
                        scanInfo.Trap = ToText(item["kind"]) == "trap";
                        scanInfo.PortList = ToText(item["detail"]);
                        scanInfo.Action = ToText(item["action"]);
                        scanInfo.Banned = global::Firewall.HistoryStore.ToLong(item["banned"]) != (long)0;
                        scans.Add(scanInfo);
                    }
                }
            }
            catch
            {
                // Partial results are discarded on failure, just as for logins.
                scans.Clear();
            }
            if (scans.Count == 0)
            {
                lock (recentScans)
                {
                    scans = recentScans.Where<ScanInfo>(new Func<ScanInfo, bool>(aggregator.IsRecentScan)).ToList<ScanInfo>();
                }
            }
            foreach (ScanInfo scan in scans)
            {
                // The stored Ports value is used when it is positive; otherwise the entries in the
                // port list text are counted.
                int ports = (scan.Ports > 0 ? scan.Ports : CountListedItems(scan.PortList));
                MainForm.AttackRow row = new MainForm.AttackRow();
                row.Heading = "scans";
                row.Prefix = "Port scan";
                row.From = scan.Time;
                row.Category = scan.Ip ?? "";
                row.LastSeen = new DateTime?(scan.Time);
                row.Region = scan.PortList ?? "";
                // Trap hits show "trap port" instead of a port count.
                row.Host = (scan.Trap ? "trap port" : FormatCount((long)ports, "port", "ports"));
                row.IncludeBans = global::App.NetworkInfo.IsPrivateAddress(scan.Ip ?? "");
                // A trap hit takes precedence over knocking, and knocking over a plain scan. The
                // action is appended only when it is non-empty.
                row.Summary = string.Concat((scan.Trap ? "Trap port hit" : (scan.Knock ? "Repeated knocking (" + scan.Attempts + " blocked attempts)" : "Port scan")), (string.IsNullOrEmpty(scan.Action) ? "" : " - " + scan.Action));
                aggregator.Report.Reports.Add(row);
            }
            // OpenPorts carries the number of scan rows and Window the number of those that were
            // banned; DescribeTopActivity reads both in its fallback sentence.
            aggregator.Report.OpenPorts = scans.Count;
            aggregator.Report.Window = scans.Count<ScanInfo>(new Func<ScanInfo, bool>(IsBannedScan));
            try
            {
                if (global::Firewall.HistoryStore.Available)
                {
                    // This query finds automatic Under Attack starts, at most 50 of them.
                    string sql = "SELECT t, user, detail, action FROM events WHERE kind='traffic' AND action LIKE 'Under Attack%' AND t>=? ORDER BY t DESC LIMIT 50";
                    object[] args = new object[1];
                    // The window opens 10 minutes before the cutoff, so a start logged up to 10
                    // minutes before the mode's start time is still included.
                    args[0] = global::Firewall.HistoryStore.FormatStoredTime(aggregator.Cutoff.AddMinutes(-10));
                    foreach (Dictionary<string, object> item in global::Firewall.HistoryStore.Query(sql, args))
                    {
                        DateTime time = global::Firewall.HistoryStore.ParseStoredTime(item["t"]);
                        if (time == DateTime.MinValue)
                        {
                            continue;
                        }
                        // One row per start. Its kind label is shown as the Host and, lowercased,
                        // inside the summary together with the detail and action columns.
                        aggregator.Report.Reports.Add(new MainForm.AttackRow()
                        {
                            Heading = "auto",
                            Prefix = "Started automatically",
                            From = time,
                            Category = "(automatic protection)",
                            IncludeLogins = true,
                            Host = global::App.Controls.Heuristics.KindLabel(ToText(item["user"])),
                            Summary = string.Concat(new string[] { "Under Attack started automatically: ", global::App.Controls.Heuristics.KindLabel(ToText(item["user"])).ToLowerInvariant(), " - ", ToText(item["detail"]), " (", ToText(item["action"]), ")" })
                        });
                    }
                }
            }
            catch
            {
            }
            // Both dictionaries are keyed by "ip|port". portCounts holds {port, count} per key,
            // and lastTimes holds the newest event time per key.
            Dictionary<string, int[]> portCounts = new Dictionary<string, int[]>();
            Dictionary<string, DateTime> lastTimes = new Dictionary<string, DateTime>();
            List<FwEvent> fwEvents;
            lock (LogEvents)
            {
                // Firewall log events are copied under their lock and filtered to the report
                // window by the aggregator.
                fwEvents = LogEvents.Where<FwEvent>(new Func<FwEvent, bool>(aggregator.IsRecentEvent)).ToList<FwEvent>();
            }
            foreach (FwEvent fwEvent in fwEvents)
            {
                string srcIp = fwEvent.SrcIp;
                // Events without a usable source, or with a private or loopback source, are not
                // tallied.
                if (string.IsNullOrEmpty(srcIp) || srcIp == "-" || global::App.NetworkInfo.IsPrivateAddress(srcIp) || global::App.NetworkInfo.IsLoopbackAddress(srcIp))
                {
                    continue;
                }
                // Events whose rule name starts with this prefix, in any letter case, are skipped,
                // so traffic matched by those rules is not counted here.
                if ((fwEvent.Rule ?? "").StartsWith("Quametix Ban ", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string key = string.Concat(srcIp, "|", fwEvent.DstPort);
                int[] counts;
                if (!portCounts.TryGetValue(key, out counts))
                {
                    // The array is created on first sight of a key, with the port in slot 0. The
                    // increment below runs for every event, including the first, so three events
                    // from one address to one port give {port, 3}.
                    counts = new int[2];
                    counts[0] = fwEvent.DstPort;
                    portCounts[key] = counts;
                }
                counts[1] = counts[1] + 1;
                DateTime lastTime;
                // Only a later time replaces the stored one, so each key keeps its newest event
                // time.
                if (!lastTimes.TryGetValue(key, out lastTime) || fwEvent.Time > lastTime)
                {
                    lastTimes[key] = fwEvent.Time;
                }
            }
            List<ProbeGroup> probeGroups = null;
            int interval = DefaultScanGapSec;
            // Paused starts as the opposite of running and is forced on below when the window is
            // longer than 60 minutes.
            aggregator.Report.IsPaused = !aggregator.Report.IsRunning;
            if (aggregator.Report.IsRunning)
            {
                // The minutes since the cutoff are rounded up; 7.2 minutes gives 8. Above 60 the
                // report is marked paused and the interval keeps its default; otherwise the
                // interval becomes that minute count, at least 1.
                double totalMinutes = Math.Ceiling((DateTime.UtcNow - aggregator.Cutoff).TotalMinutes);
                if (totalMinutes > 60)
                {
                    aggregator.Report.IsPaused = true;
                }
                else
                {
                    interval = (int)Math.Max(1, totalMinutes);
                }
            }
            aggregator.Report.IntervalSeconds = interval;
            try
            {
                if (engine != null)
                {
                    // Any failure leaves probeGroups null, which later lets the histogram buckets
                    // supply the blocked-port rows instead.
                    probeGroups = engine.ProbeGroups(interval, 3000);
                }
            }
            catch
            {
                probeGroups = null;
            }
            // Entries must be a fresh dictionary before Record runs, because every Record call
            // below writes into it.
            aggregator.Entries = new Dictionary<string, MainForm.AttackRow>();
            Action<string, int, int, DateTime> record = new Action<string, int, int, DateTime>(aggregator.Record);
            foreach (KeyValuePair<string, int[]> keyValuePair in portCounts)
            {
                // The address is everything before the last '|' in the key.
                string address = keyValuePair.Key.Substring(0, keyValuePair.Key.LastIndexOf('|'));
                // lastTimes always holds this key, because both dictionaries were filled for every
                // counted event.
                record(address, keyValuePair.Value[0], keyValuePair.Value[1], lastTimes[keyValuePair.Key]);
            }
            if (probeGroups != null)
            {
                foreach (ProbeGroup probeGroup in probeGroups)
                {
                    // Probe groups older than the cutoff, without an address, or from a private
                    // address are skipped. LastUtc is converted to local time before it is
                    // recorded.
                    if (probeGroup.LastUtc < aggregator.Cutoff || string.IsNullOrEmpty(probeGroup.Ip) || global::App.NetworkInfo.IsPrivateAddress(probeGroup.Ip))
                    {
                        continue;
                    }
                    record(probeGroup.Ip, probeGroup.Port, probeGroup.Count, probeGroup.LastUtc.ToLocalTime());
                }
            }
            // Every entry gets LastSeen equal to From and a summary that depends on its heading.
            // "closed" entries add their MinPort count to Errors; all others add it to
            // AllowedCount.
            foreach (MainForm.AttackRow entry in aggregator.Entries.Values)
            {
                entry.LastSeen = new DateTime?(entry.From);
                entry.Summary = (entry.Heading == "closed" ? string.Concat("Closed by Under Attack - ", FormatCount((long)entry.MinPort, "attempt", "attempts"), " blocked") : string.Concat(FormatCount((long)entry.MinPort, "attempt", "attempts"), " blocked by the firewall (blocked anyway, also without Under Attack)"));
                aggregator.Report.Reports.Add(entry);
                if (entry.Heading == "closed")
                {
                    aggregator.Report.Errors += entry.MinPort;
                }
                else
                {
                    aggregator.Report.AllowedCount += entry.MinPort;
                }
            }
            // BlockedCount is the number of distinct names among closed entries, and ScanCount the
            // number of distinct labels among the other entries.
            aggregator.Report.BlockedCount = aggregator.Entries.Values
                .Where<MainForm.AttackRow>(new Func<MainForm.AttackRow, bool>(IsClosedEntry))
                .Select<MainForm.AttackRow, string>(new Func<MainForm.AttackRow, string>(GetEntryName))
                .Distinct<string>().Count<string>();
            aggregator.Report.ScanCount = aggregator.Entries.Values
                .Where<MainForm.AttackRow>(new Func<MainForm.AttackRow, bool>(IsOtherEntry))
                .Select<MainForm.AttackRow, string>(new Func<MainForm.AttackRow, string>(GetEntryLabel))
                .Distinct<string>().Count<string>();
            aggregator.Report.Histogram = RunPortProbe(engine, aggregator.Report.IsRunning, aggregator.Cutoff, global::WebFilter.UnderAttackMode.Ports);
            // When the histogram's Medium value exceeds the tallied count, it replaces
            // AllowedCount, and ScanCount is raised to at least the histogram's High value.
            if (aggregator.Report.Histogram != null && aggregator.Report.Histogram.Medium > aggregator.Report.AllowedCount)
            {
                aggregator.Report.AllowedCount = aggregator.Report.Histogram.Medium;
                aggregator.Report.ScanCount = Math.Max(aggregator.Report.ScanCount, aggregator.Report.Histogram.High);
            }
            // Only when no probe groups were read does each histogram bucket (port, count) become
            // a row. A bucket is skipped when an existing entry already matches it via
            // MatchesBlockedPort.
            if (probeGroups == null && aggregator.Report.Histogram != null)
            {
                foreach (KeyValuePair<int, int> bucket in aggregator.Report.Histogram.Buckets)
                {
                    MainForm.PortBlockState state = new MainForm.PortBlockState();
                    state.Aggregator = aggregator;
                    state.PortPair = bucket;
                    if (aggregator.Entries.Values.Any<MainForm.AttackRow>(new Func<MainForm.AttackRow, bool>(state.MatchesBlockedPort)))
                    {
                        continue;
                    }
                    MainForm.AttackRow row = new MainForm.AttackRow();
                    row.Heading = "other";
                    row.Prefix = "Blocked";
                    row.Category = "(several addresses)";
                    row.IncludeLogins = true;
                    row.Host = PortDisplayName(state.PortPair.Key);
                    row.MinPort = state.PortPair.Value;
                    // Setting From to the current time places these rows at the top after the sort
                    // below.
                    row.From = DateTime.Now;
                    // The histogram's Low value is printed as the number of minutes covered.
                    row.Summary = FormatCount((long)state.PortPair.Value, "attempt", "attempts") + " blocked in the last " + aggregator.Report.Histogram.Low + " min (blocked anyway, also without Under Attack)";
                    aggregator.Report.Reports.Add(row);
                }
            }
            // All rows, whatever their source, are ordered newest first by GetEntryTime.
            aggregator.Report.Reports = aggregator.Report.Reports.OrderByDescending<MainForm.AttackRow, DateTime>(new Func<MainForm.AttackRow, DateTime>(GetEntryTime)).ToList<MainForm.AttackRow>();
            // The status sentence is derived from the same filtered login list that fed the login
            // rows.
            aggregator.Report.Status = DescribeTopActivity(aggregator.Report, logins);
            return aggregator.Report;
        }

        /// <summary>
        /// Prefers a service under password guessing, falls back to the busiest blocked port and
        /// then to port scans, and returns an empty string when none of them applies.
        /// </summary>
        private static string DescribeTopActivity(MainForm.ActivityReport report, List<LoginFailure> failures)
        {
            /* A sentence that explains what is interesting. */
            MainForm.BanFilter2 filter = new MainForm.BanFilter2();
            // Only remote logins are grouped by service. Groups that pass HasDuplicateGroup become
            // ServiceAddresses, ordered by address count and then by login count; the first one,
            // or null when there is none, is chosen.
            List<LoginFailure> remote = failures.Where<LoginFailure>(new Func<LoginFailure, bool>(IsRemoteLogin)).ToList<LoginFailure>();
            filter.ServiceKey = remote
                .GroupBy<LoginFailure, string>(new Func<LoginFailure, string>(GetServiceLabel))
                .Where<IGrouping<string, LoginFailure>>(new Func<IGrouping<string, LoginFailure>, bool>(HasDuplicateGroup))
                .Select<IGrouping<string, LoginFailure>, global::WebFilter.ServiceAddresses<string, int, int>>(new Func<IGrouping<string, LoginFailure>, global::WebFilter.ServiceAddresses<string, int, int>>(GetGroupName))
                .OrderByDescending<global::WebFilter.ServiceAddresses<string, int, int>, int>(new Func<global::WebFilter.ServiceAddresses<string, int, int>, int>(GetAddressCount))
                .ThenByDescending<global::WebFilter.ServiceAddresses<string, int, int>, int>(new Func<global::WebFilter.ServiceAddresses<string, int, int>, int>(GetLoginCount))
                .FirstOrDefault<global::WebFilter.ServiceAddresses<string, int, int>>();
            if (filter.ServiceKey != null)
            {
                string service = filter.ServiceKey.Service;
                // This counts the report rows that the filter treats as bans for failed logins on
                // the chosen service.
                int banned = report.Reports.Count<MainForm.AttackRow>(new Func<MainForm.AttackRow, bool>(filter.IsFailedLoginBan));
                int port = 0;
                // Known services get their standard port. VNC takes the port of the busiest
                // blocked entry in range. Any other service keeps 0, and the port text is then
                // omitted.
                switch (service)
                {
                    case "RDP":
                        port = 3389;
                        break;
                    case "SSH":
                        port = 22;
                        break;
                    case "FTP":
                        port = 21;
                        break;
                    case "SQL Server":
                        port = 1433;
                        break;
                    case "MySQL":
                        port = 3306;
                        break;
                    case "PostgreSQL":
                        port = 5432;
                        break;
                    case "VNC":
                        // Blocking entries are reduced to port-and-count pairs, filtered to the
                        // valid range, grouped by port and ordered by attempts; the top group's
                        // port is used.
                        IGrouping<int, global::WebFilter.KeyNamePair<int, int>> busiest = report.Reports
                            .Where<MainForm.AttackRow>(new Func<MainForm.AttackRow, bool>(IsBlockingEntry))
                            .Select<MainForm.AttackRow, global::WebFilter.KeyNamePair<int, int>>(new Func<MainForm.AttackRow, global::WebFilter.KeyNamePair<int, int>>(ToPortCount))
                            .Where<global::WebFilter.KeyNamePair<int, int>>(new Func<global::WebFilter.KeyNamePair<int, int>, bool>(IsPortInRange))
                            .GroupBy<global::WebFilter.KeyNamePair<int, int>, int>(new Func<global::WebFilter.KeyNamePair<int, int>, int>(GetPort))
                            .OrderByDescending<IGrouping<int, global::WebFilter.KeyNamePair<int, int>>, int>(new Func<IGrouping<int, global::WebFilter.KeyNamePair<int, int>>, int>(CountAttempts))
                            .FirstOrDefault<IGrouping<int, global::WebFilter.KeyNamePair<int, int>>>();
                        port = (busiest != null ? busiest.Key : 0);
                        break;
                }
                // Bans, when any exist, take precedence in the text; for example "Most activity:
                // SSH (port 22) - 3 addresses banned for failed SSH logins." Otherwise the
                // failed-login count and the address count are reported.
                string text = string.Concat(new string[]
                {
                    "Most activity: ",
                    service,
                    port > 0 ? " (port " + port + ")" : "",
                    " - ",
                    banned > 0
                        ? FormatCount((long)banned, "address", "addresses") + " banned for failed " + service + " logins"
                        : FormatCount((long)filter.ServiceKey.Name, "failed " + service + " login", "failed " + service + " logins") + " from " + FormatCount((long)filter.ServiceKey.Addrs, "internet address", "internet addresses"),
                    "."
                });
                // Three advice variants: a well-known service gets password advice; a port closed
                // by a running Under Attack gets a note that it reopens afterwards; any other
                // service gets a generic forwarding hint.
                if (IsWellKnownService(service))
                {
                    // Services whose name starts with "VPN" additionally get multi-factor advice.
                    text = string.Concat(new string[] { text, " ", service, " is meant to be reachable from the internet - use strong passwords", service.StartsWith("VPN") ? " and multi-factor authentication" : "", "; Quametix bans the password guessers." });
                }
                else if (port > 0 && report.IsRunning && report.SeenPorts.Contains(port))
                {
                    text = string.Concat(new string[] { text, " ", service, " is reachable from the internet - Under Attack has closed it for now, afterwards it is open again. If you don't need that, remove the router's port forwarding or allow ", service, " only via VPN." });
                }
                else
                {
                    text = string.Concat(new string[] { text, " ", service, " is reachable from the internet - if you don't need that, remove the router's port forwarding or allow ", service, " only via VPN." });
                }
                return text;
            }
            else
            {
                // Without a service, actionable rows are grouped by code and counted, and the
                // group with the most attempts is chosen.
                global::WebFilter.Connection<string, int, int, bool> top = report.Reports
                    .Where<MainForm.AttackRow>(new Func<MainForm.AttackRow, bool>(IsActionableEntry))
                    .GroupBy<MainForm.AttackRow, string>(new Func<MainForm.AttackRow, string>(GetEntryCode))
                    .Select<IGrouping<string, MainForm.AttackRow>, global::WebFilter.Connection<string, int, int, bool>>(new Func<IGrouping<string, MainForm.AttackRow>, global::WebFilter.Connection<string, int, int, bool>>(CountAttempts))
                    .OrderByDescending<global::WebFilter.Connection<string, int, int, bool>, int>(new Func<global::WebFilter.Connection<string, int, int, bool>, int>(GetEntryGroupCount))
                    .FirstOrDefault<global::WebFilter.Connection<string, int, int, bool>>();
                // The total of closed and other blocked attempts is the base for the share test
                // below.
                int blocked = report.Errors + report.AllowedCount;
                // The top port is reported only with at least 20 attempts and more than half of
                // all blocked attempts. With 100 blocked, 51 qualifies and 50 does not.
                if (top != null && top.Node >= 20 && top.Node * 2 > blocked)
                {
                    string[] parts = new string[8];
                    parts[0] = "Most activity: port ";
                    parts[1] = top.Port;
                    parts[2] = " - ";
                    parts[3] = FormatCount((long)top.Node, "blocked attempt", "blocked attempts");
                    parts[4] = " from ";
                    parts[5] = FormatCount((long)top.Addrs, "address", "addresses");
                    parts[6] = ".";
                    // The closing advice depends on whether Under Attack is the reason the port is
                    // closed.
                    parts[7] = (top.Closed ? " Under Attack keeps this port closed to the internet." : " They are blocked anyway; if your router forwards this port to this computer and you don't need it, remove the forwarding.");
                    return string.Concat(parts);
                }
                // As a last resort the scan rows are reported, with the banned share added when
                // non-zero.
                if (report.OpenPorts > 0)
                {
                    return "Most activity: " + FormatCount((long)report.OpenPorts, "port scan", "port scans") + (report.Window > 0 ? ", " + report.Window + " of them banned" : "") + ". The firewall blocked them - nothing to do unless one service keeps being hit.";
                }
                return "";
            }
        }
    }
}
