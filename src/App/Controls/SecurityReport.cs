/*
 * Builds a security report for a range of local calendar days from the event history and the
 * incident register. The constructor turns the range into half-open bounds in stored-time, UTC and
 * day-key forms. BuildReportData runs the counting and grouping queries into a ReportData. It also
 * sets the address-exclusion filter that its own later queries share. BuildTextReport and
 * BuildHtmlReport then render that data. RunMonthlyReport takes the previous month through the
 * same path, saves the page with SaveReportFile and/or mails it, and records the month in settings
 * so each action is done once per month.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Firewall;
using WebFilter;
using Incident = WinFwView.Incident;
using WebUtility = System.Net.WebUtility;
using WinFwView;

namespace App.Controls
{
    /// <summary>The security report for a chosen date range, rendered as one self-contained
    /// HTML page (with charts) that opens in any browser, can be printed to PDF, saved to its
    /// own folder and/or e-mailed as the monthly report.</summary>
    sealed class SecurityReport
    {
        /// <summary>The figures and tables of one report period.</summary>
        public sealed class ReportData
        {
            /// <summary>
            /// Period totals: InboundBlocked and OutboundBlocked are summed from daily counters,
            /// the others are counts of events whose time falls in the period.
            /// </summary>
            public long InboundBlocked, OutboundBlocked, Bans, Scans, TrapHits, FailedLogins, LoginAddresses, WebAttacks, Floods;
            public long FirewallChanges, SeriousChanges, UnderAttackActivations;
            public long TrafficAlerts, Quarantines, Lockdowns;
            /// <summary>
            /// Each trend holds one entry per local day of the period, keyed "yyyy-MM-dd", with
            /// zero for days that have no data.
            /// </summary>
            public List<KeyValuePair<string, long>> InboundTrend;
            public List<KeyValuePair<string, long>> BansTrend;
            public List<KeyValuePair<string, long>> FailedLoginsTrend;
            /// <summary>
            /// Events and distinct addresses that were left out of the attack figures because
            /// LoginFailure.NotAnAttack accepted the address.
            /// </summary>
            public long LanEvents, LanAddresses;
            /// <summary>
            /// Each row is a string array whose column order matches the headers that
            /// BuildHtmlReport passes to Table for that list.
            /// </summary>
            public List<string[]> ProtectionRows = new List<string[]>();
            public List<string[]> TopSources = new List<string[]>();
            public List<string[]> Countries = new List<string[]>();
            public List<string[]> Ports = new List<string[]>();
            public List<string[]> ServiceFailures = new List<string[]>();
            public List<string[]> UserFailures = new List<string[]>();
            public List<string[]> AttackPatterns = new List<string[]>();
            public List<string[]> FirewallChangeRows = new List<string[]>();
            public List<string[]> UnderAttackRows = new List<string[]>();
            public List<Incident> Incidents = new List<Incident>();
            /// <summary>
            /// Display form of the earliest event in the whole history, not just the period; empty
            /// when the events table has no rows.
            /// </summary>
            public string HistoryStart = "";
        }

        /// <summary>
        /// Local midnight of the first day; periodEnd is the midnight after the last day, so every
        /// query uses start &lt;= t &lt; end.
        /// </summary>
        private readonly DateTime periodStart;
        private readonly DateTime periodEnd;
        /// <summary>
        /// The same bounds in the history store's time format, compared against events.t.
        /// </summary>
        private readonly string startStored;
        private readonly string endStored;
        /// <summary>
        /// Day keys compared against counters.day; endDay is the day after the last one, so day
        /// &lt; endDay still includes the last day.
        /// </summary>
        private readonly string startDay;
        private readonly string endDay;
        /// <summary>
        /// UTC bounds, used to filter incidents by their Detected time.
        /// </summary>
        private readonly DateTime startUtc;
        private readonly DateTime endUtc;
        /// <summary>
        /// SQL fragment and its arguments, set together in BuildReportData: the fragment has one
        /// "?" per element of excluded. WithExcluded appends those elements after the other
        /// arguments, so the fragment must hold the last placeholders of any query that uses it.
        /// </summary>
        private string exclusion = "";
        private object[] excluded = new object[0];

        public SecurityReport(DateTime first, DateTime last)
        {
            // Any time of day is dropped. For a range from the 1st to the 30th of a month,
            // periodStart is 00:00 on the 1st and periodEnd is 00:00 on the 31st.
            periodStart = DateTime.SpecifyKind(first.Date, DateTimeKind.Local);
            periodEnd = DateTime.SpecifyKind(last.Date.AddDays(1), DateTimeKind.Local);
            startUtc = DateTimeConvert.ToUtc(periodStart);
            endUtc = DateTimeConvert.ToUtc(periodEnd);
            startStored = HistoryStore.FormatStoredTime(startUtc);
            endStored = HistoryStore.FormatStoredTime(endUtc);
            startDay = periodStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            endDay = periodEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Both ends are printed as given, so callers pass the last included day
        /// (periodEnd.AddDays(-1)), not periodEnd.
        /// </summary>
        public static string FormatPeriod(DateTime first, DateTime last)
        {
            return first.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + " - " + last.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        }

        private List<Dictionary<string, object>> Query(string sql, params object[] args)
        {
            return HistoryStore.Query(sql, args);
        }

        /// <summary>
        /// Reads the first column of the first row, whatever its name; a query that returns no rows
        /// yields 0.
        /// </summary>
        private long Scalar(string sql, params object[] args)
        {
            Dictionary<string, object> row = Query(sql, args).FirstOrDefault();
            return row == null ? 0L : HistoryStore.ToLong(row.Values.First());
        }

        /// <summary>
        /// Returns "" for a column that is missing or null, so callers can test Length or compare
        /// strings without null checks.
        /// </summary>
        private static string Field(Dictionary<string, object> row, string name)
        {
            object value;
            return row.TryGetValue(name, out value) && value != null ? value.ToString() : "";
        }

        /// <summary>The arguments followed by the addresses that are not counted as attackers.</summary>
        private object[] WithExcluded(params object[] args)
        {
            // The order matters: the placeholders of the exclusion fragment come after the kind
            // and time placeholders in every query that uses it.
            return args.Concat(excluded).ToArray();
        }

        private long CountEvents(string kind)
        {
            // Counts events of one kind in the period, leaving out the excluded addresses.
            return Scalar("SELECT COUNT(*) FROM events WHERE kind=? AND t>=? AND t<?" + exclusion, WithExcluded(kind, startStored, endStored));
        }

        private long SumCounter(string name)
        {
            // IFNULL makes the sum 0 when no counter row matches.
            return Scalar("SELECT IFNULL(SUM(n),0) FROM counters WHERE name=? AND day>=? AND day<?", name, startDay, endDay);
        }

        /// <summary>One value per day of the period, from the events of a kind or else from a counter.</summary>
        private List<KeyValuePair<string, long>> DailySeries(string counter, string kind)
        {
            // With a kind, the values come from events grouped by their day column, with the
            // exclusion applied; with only a counter name, they come from daily counter sums.
            var perDay = new Dictionary<string, long>();
            List<Dictionary<string, object>> rows;
            if (kind != null)
                rows = Query("SELECT day, COUNT(*) AS v FROM events WHERE kind=? AND t>=? AND t<?" + exclusion + " GROUP BY day",
                    WithExcluded(kind, startStored, endStored));
            else
                rows = Query("SELECT day, SUM(n) AS v FROM counters WHERE name=? AND day>=? AND day<? GROUP BY day", counter, startDay, endDay);
            foreach (Dictionary<string, object> row in rows)
                perDay[Field(row, "day")] = HistoryStore.ToLong(row["v"]);
            var series = new List<KeyValuePair<string, long>>();
            // Walks every local day of the period, so a 30-day range always gives 30 entries.
            // TryGetValue leaves value at 0 for days without a row.
            for (DateTime day = periodStart; day < periodEnd; day = day.AddDays(1))
            {
                string key = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                long value;
                perDay.TryGetValue(key, out value);
                series.Add(new KeyValuePair<string, long>(key, value));
            }
            return series;
        }

        public ReportData BuildReportData(bool full)
        {
            var n = new ReportData();
            // Collects up to 500 distinct addresses with attack-type or ban events in the period
            // that LoginFailure.NotAnAttack accepts. These become the excluded list for the
            // queries that follow.
            List<string> friendly = Query("SELECT DISTINCT ip FROM events WHERE kind IN ('scan','trap','login','web','flood','ban') AND ip<>'' AND t>=? AND t<?",
                    startStored, endStored)
                .Select(r => Field(r, "ip"))
                .Where(ip => LoginFailure.NotAnAttack(ip))
                .Take(500)
                .ToList();
            // From here on, every query that appends exclusion depends on this state. A second
            // call on the same instance replaces it.
            excluded = friendly.Cast<object>().ToArray();
            // With no excluded addresses the fragment is empty and the queries stay unchanged.
            // IFNULL turns a NULL ip into '', which is not in the list. Without it, NULL NOT IN
            // (...) gives NULL and the row would be dropped.
            exclusion = friendly.Count != 0
                ? " AND IFNULL(ip,'') NOT IN (" + string.Join(",", friendly.Select(ip => "?").ToArray()) + ")"
                : "";
            if (friendly.Count > 0)
            {
                n.LanAddresses = friendly.Count;
                // The IN list placeholders are filled by the excluded addresses that WithExcluded
                // appends after the two time bounds. With addresses a and b, the arguments are
                // (start, end, a, b). Ban events are not counted here.
                n.LanEvents = Scalar("SELECT COUNT(*) FROM events WHERE kind IN ('scan','trap','login','web','flood') AND t>=? AND t<? AND ip IN ("
                    + string.Join(",", friendly.Select(ip => "?").ToArray()) + ")", WithExcluded(startStored, endStored));
            }

            n.InboundBlocked = SumCounter("inbound_blocked");
            n.OutboundBlocked = SumCounter("outbound_blocked");
            // These counts leave out the excluded addresses; the SeriousChanges,
            // UnderAttackActivations and protection counts below query without the exclusion.
            n.Bans = CountEvents("ban");
            n.Scans = CountEvents("scan");
            n.TrapHits = CountEvents("trap");
            n.FailedLogins = CountEvents("login");
            n.WebAttacks = CountEvents("web");
            n.Floods = CountEvents("flood");
            // Distinct non-empty addresses behind the failed logins, shown next to FailedLogins.
            n.LoginAddresses = Scalar("SELECT COUNT(DISTINCT ip) FROM events WHERE kind='login' AND ip<>'' AND t>=? AND t<?" + exclusion,
                WithExcluded(startStored, endStored));
            n.FirewallChanges = CountEvents("fwchange");
            n.SeriousChanges = Scalar("SELECT COUNT(*) FROM events WHERE kind='fwchange' AND severity>0 AND t>=? AND t<?", startStored, endStored);
            // Only entries whose detail starts with "UNDER ATTACK mode ON" count as activations;
            // other underattack entries are left out.
            n.UnderAttackActivations = Scalar("SELECT COUNT(*) FROM events WHERE kind='underattack' AND detail LIKE 'UNDER ATTACK mode ON%' AND t>=? AND t<?",
                startStored, endStored);
            // The inbound trend comes from the daily counter; the ban and failed-login trends
            // count events per day.
            n.InboundTrend = DailySeries("inbound_blocked", null);
            n.BansTrend = DailySeries(null, "ban");
            n.FailedLoginsTrend = DailySeries(null, "login");

            // MIN over the whole table returns a NULL value when the table is empty. Field turns
            // that into "", which leaves HistoryStart empty.
            Dictionary<string, object> firstRow = Query("SELECT MIN(t) AS f FROM events").FirstOrDefault();
            n.HistoryStart = firstRow != null && Field(firstRow, "f").Length != 0 ? HistoryStore.FormatForDisplay(firstRow["f"]) : "";

            // Up to 200 addresses ranked by event count. b is "1" when the largest banned value
            // among an address's events is 1, and k is a comma-separated list of its distinct
            // kinds.
            List<Dictionary<string, object>> sources = Query("SELECT ip, COUNT(*) AS n, MAX(banned) AS b, GROUP_CONCAT(DISTINCT kind) AS k FROM events WHERE kind IN ('scan','trap','login','web','flood') AND ip<>'' AND t>=? AND t<?"
                + exclusion + " GROUP BY ip ORDER BY n DESC LIMIT 200", WithExcluded(startStored, endStored));
            // Only the 25 most active sources become table rows, each with registry lookups for
            // owner and country.
            foreach (Dictionary<string, object> row in sources.Take(25))
            {
                n.TopSources.Add(new[]
                {
                    Field(row, "ip"),
                    Whois.Owner(Field(row, "ip")),
                    Whois.Country(Field(row, "ip")),
                    HistoryStore.ToLong(row["n"]).ToString("N0"),
                    DescribeKinds(Field(row, "k")),
                    Field(row, "b") == "1" ? "banned" : ""
                });
            }
            // Countries are built from all 200 sources, not just the top 25. Each source becomes
            // (country, events); sources with no country are dropped; the rest are grouped per
            // country into (country, address count, event sum); the top 12 by events are kept. Two
            // addresses of one country with 40 and 10 events give the row [country, "2", "50"].
            n.Countries = sources
                .Select(r => new Binding<string, long>(Whois.Country(Field(r, "ip")), HistoryStore.ToLong(r["n"])))
                .Where(b => b.Code.Length > 0)
                .GroupBy(b => b.Code)
                .Select(g => new Triple<string, int, long>(g.Key, g.Count(), g.Sum(b => b.Note)))
                .OrderByDescending(t => t.Note)
                .Take(12)
                .Select(t => new[] { t.Code, t.Amount.ToString(), t.Note.ToString("N0") })
                .ToList();

            // Builds a histogram of ports from the detail text of scan and trap events. Every
            // match of a 1-5 digit number followed by a space and a word that starts with a letter
            // counts once. A detail holding "22 tcp" adds one to the key "22 tcp", and a detail
            // listing three ports adds to three keys.
            var ports = new Dictionary<string, long>();
            foreach (Dictionary<string, object> row in Query("SELECT detail FROM events WHERE kind IN ('scan','trap') AND t>=? AND t<?" + exclusion,
                WithExcluded(startStored, endStored)))
            {
                foreach (Match m in Regex.Matches(Field(row, "detail"), "\\b(\\d{1,5}) ([A-Za-z][\\w\\-./]*)"))
                {
                    string port = m.Groups[1].Value + " " + m.Groups[2].Value;
                    long count;
                    ports.TryGetValue(port, out count);
                    ports[port] = count + 1;
                }
            }
            // The 12 most frequent port keys, each with its count.
            n.Ports = ports.OrderByDescending(p => p.Value).Take(12).Select(p => new[] { p.Key, p.Value.ToString("N0") }).ToList();

            // Per service: number of failed logins and number of distinct addresses, top 12 by
            // failures.
            n.ServiceFailures = Query("SELECT service, COUNT(*) AS n, COUNT(DISTINCT ip) AS s FROM events WHERE kind='login' AND t>=? AND t<?"
                    + exclusion + " GROUP BY service ORDER BY n DESC LIMIT 12", WithExcluded(startStored, endStored))
                .Select(r => new[] { Field(r, "service"), HistoryStore.ToLong(r["n"]).ToString("N0"), HistoryStore.ToLong(r["s"]).ToString("N0") })
                .ToList();
            // User names are grouped case-insensitively through lower(user), and empty names are
            // skipped. The name shown is the user value SQLite returns for the group, so its case
            // can be any of the grouped spellings.
            n.UserFailures = Query("SELECT user, COUNT(*) AS n, COUNT(DISTINCT ip) AS s FROM events WHERE kind='login' AND user<>'' AND t>=? AND t<?"
                    + exclusion + " GROUP BY lower(user) ORDER BY n DESC LIMIT 15", WithExcluded(startStored, endStored))
                .Select(r => new[] { Field(r, "user"), HistoryStore.ToLong(r["n"]).ToString("N0"), HistoryStore.ToLong(r["s"]).ToString("N0") })
                .ToList();

            // Counts web-attack patterns. The regex captures the text after "attack pattern " up
            // to the next "]", and details without that closing bracket are not counted.
            var patterns = new Dictionary<string, long>();
            foreach (Dictionary<string, object> row in Query("SELECT detail FROM events WHERE kind='web' AND detail LIKE '%attack pattern%' AND t>=? AND t<?" + exclusion,
                WithExcluded(startStored, endStored)))
            {
                Match m = Regex.Match(Field(row, "detail"), "attack pattern ([^\\]]+)\\]");
                if (m.Success)
                {
                    long count;
                    patterns.TryGetValue(m.Groups[1].Value, out count);
                    patterns[m.Groups[1].Value] = count + 1;
                }
            }
            n.AttackPatterns = patterns.OrderByDescending(p => p.Value).Take(10).Select(p => new[] { p.Key, p.Value.ToString("N0") }).ToList();

            // Highest severity first, then newest, capped at 40 rows. Severity stays text;
            // BuildHtmlReport shows "yes" for any value other than "0".
            n.FirewallChangeRows = Query("SELECT t, detail, severity FROM events WHERE kind='fwchange' AND t>=? AND t<? ORDER BY severity DESC, t DESC LIMIT 40",
                    startStored, endStored)
                .Select(r => new[] { HistoryStore.FormatForDisplay(r["t"]), Field(r, "detail"), Field(r, "severity") })
                .ToList();
            // Under Attack mode events in time order, with no cap.
            n.UnderAttackRows = Query("SELECT t, detail FROM events WHERE kind='underattack' AND t>=? AND t<? ORDER BY t", startStored, endStored)
                .Select(r => new[] { HistoryStore.FormatForDisplay(r["t"]), Field(r, "detail") })
                .ToList();

            // Each kind has its own threshold: traffic alerts with severity above 0, quarantines
            // with severity 2 or more, and lockdowns whose action is 'started'.
            n.TrafficAlerts = Scalar("SELECT COUNT(*) FROM events WHERE kind='traffic' AND severity>0 AND t>=? AND t<?", startStored, endStored);
            n.Quarantines = Scalar("SELECT COUNT(*) FROM events WHERE kind='quarantine' AND severity>=2 AND t>=? AND t<?", startStored, endStored);
            n.Lockdowns = Scalar("SELECT COUNT(*) FROM events WHERE kind='lockdown' AND action='started' AND t>=? AND t<?", startStored, endStored);
            // Up to 60 newest protection events. Traffic rows are labelled by Heuristics.KindLabel
            // from the user column, the other two kinds by fixed text.
            n.ProtectionRows = Query("SELECT t, kind, service, user, detail, action FROM events WHERE kind IN ('traffic','quarantine','lockdown') AND severity>0 AND t>=? AND t<? ORDER BY t DESC LIMIT 60",
                    startStored, endStored)
                .Select(r => new[]
                {
                    HistoryStore.FormatForDisplay(r["t"]),
                    Field(r, "kind") == "traffic" ? Heuristics.KindLabel(Field(r, "user")) : Field(r, "kind") == "quarantine" ? "Quarantine" : "Outbound lockdown",
                    Field(r, "service"),
                    Field(r, "detail"),
                    Field(r, "action")
                })
                .ToList();

            // incidents detected in the period, and those still open at its end
            n.Incidents = IncidentStore.LoadAll()
                .Where(i => (i.Detected >= startUtc && i.Detected < endUtc) || (i.Status != "closed" && i.Detected < endUtc))
                .OrderBy(i => i.Detected)
                .ToList();
            return n;
        }

        /// <summary>
        /// Maps the comma-separated kinds from GROUP_CONCAT to readable labels, keeps unknown kinds
        /// as they are and removes duplicates. "scan,login" becomes "port scan, password guessing".
        /// </summary>
        private static string DescribeKinds(string kinds)
        {
            var labels = new Dictionary<string, string>
            {
                { "scan", "port scan" },
                { "trap", "trap port" },
                { "login", "password guessing" },
                { "web", "web attack" },
                { "flood", "flood" }
            };
            return string.Join(", ", kinds.Split(',').Select(k => labels.ContainsKey(k) ? labels[k] : k).Distinct().ToArray());
        }

        /// <summary>
        /// Plain-text summary that RunMonthlyReport uses as the mail body. Lines for countries,
        /// services, ports and excluded addresses appear only when they have data.
        /// </summary>
        public string BuildTextReport(ReportData n)
        {
            var text = new StringBuilder();
            // Only the first 10 characters of HistoryStart are shown, which is the date part when
            // the display format starts with the date.
            text.AppendLine("Security report for " + Environment.MachineName + ", " + FormatPeriod(periodStart, periodEnd.AddDays(-1))
                + (n.HistoryStart.Length > 0 ? " (history since " + n.HistoryStart.Substring(0, 10) + ")" : " (no history recorded yet)"));
            text.AppendLine("Blocked connection attempts from the internet: " + n.InboundBlocked.ToString("N0") + "; blocked outbound: " + n.OutboundBlocked.ToString("N0"));
            text.AppendLine("Addresses banned: " + n.Bans.ToString("N0") + "; port scans: " + n.Scans.ToString("N0") + "; trap-port hits: " + n.TrapHits.ToString("N0")
                + "; failed logins: " + n.FailedLogins.ToString("N0") + " from " + n.LoginAddresses.ToString("N0") + " addresses; web attacks: " + n.WebAttacks.ToString("N0")
                + "; floods: " + n.Floods.ToString("N0"));
            text.AppendLine("Firewall changes outside Quametix: " + n.FirewallChanges + " (" + n.SeriousChanges + " serious); Under Attack mode activations: " + n.UnderAttackActivations);
            text.AppendLine("Automatic protection (unusual traffic): " + n.TrafficAlerts + " alerts, " + n.Quarantines + " programs quarantined, " + n.Lockdowns + " outbound lockdowns");
            if (n.LanEvents > 0)
                text.AppendLine("Not counted as attacks: " + n.LanEvents.ToString("N0") + " events from " + n.LanAddresses + " LAN / whitelisted addresses.");
            if (n.Countries.Count > 0)
                text.AppendLine("Top countries of attackers: " + string.Join(", ", n.Countries.Take(6).Select(c => c[0] + " (" + c[2] + ")").ToArray()));
            if (n.ServiceFailures.Count > 0)
                text.AppendLine("Password attacks by service: " + string.Join(", ", n.ServiceFailures.Take(6).Select(s => s[0] + " " + s[1]).ToArray()));
            if (n.Ports.Count > 0)
                text.AppendLine("Most targeted ports: " + string.Join(", ", n.Ports.Take(8).Select(p => p[0] + " (" + p[1] + ")").ToArray()));
            // The counts cover every incident in the data, but only the first 10 are listed, in
            // order of detection.
            text.AppendLine("ICT incidents (DORA register): " + n.Incidents.Count + ", major: " + n.Incidents.Count(i => i.IsMajor)
                + ", reports overdue: " + n.Incidents.Count(i => i.Overdue));
            foreach (Incident incident in n.Incidents.Take(10))
            {
                text.AppendLine("  " + incident.Id + " " + DateTimeConvert.ToLocal(incident.Detected).ToString("yyyy-MM-dd") + " " + incident.Title
                    + " - " + incident.Status + (incident.IsMajor ? ", MAJOR" : ""));
            }
            return text.ToString();
        }

        /// <summary>
        /// null is encoded as an empty string, so callers can pass Field values or incident
        /// properties directly.
        /// </summary>
        private static string Html(string value)
        {
            return WebUtility.HtmlEncode(value ?? "");
        }

        /// <summary>
        /// Draws one SVG bar per series entry in a 760 by 150 area with a left margin for the axis
        /// labels. Returns "" for a missing or empty series, which leaves the chart container
        /// empty.
        /// </summary>
        private static string BarChart(List<KeyValuePair<string, long>> series, string color)
        {
            if (series == null || series.Count == 0) return "";
            // The maximum is at least 1, so an all-zero series draws zero-height bars instead of
            // dividing by zero.
            long max = Math.Max(1L, series.Max(p => p.Value));
            int width = 760;
            int height = 150;
            int count = series.Count;
            // The 720 units right of the axis are shared equally: 30 days give 24 units per bar,
            // and each bar is 22.5 wide.
            double step = (double)(width - 40) / count;
            var svg = new StringBuilder("<svg viewBox='0 0 " + width + " " + (height + 24) + "' width='100%' role='img'><line x1='36' y1='" + height
                + "' x2='" + width + "' y2='" + height + "' stroke='#c9d1db'/>");
            svg.Append("<text x='30' y='12' text-anchor='end' font-size='10' fill='#667'>" + max.ToString("N0") + "</text><text x='30' y='" + height
                + "' text-anchor='end' font-size='10' fill='#667'>0</text>");
            for (int i = 0; i < count; i++)
            {
                // Bars scale to at most 144 units: a value of 50 with a maximum of 200 gives a bar
                // 36 high whose top is at y = 114.
                double barHeight = (double)series[i].Value / max * (height - 6);
                double x = 38 + i * step;
                // Invariant culture keeps a "." as the decimal separator in SVG attributes under
                // any locale.
                svg.Append("<rect x='" + x.ToString("0.0", CultureInfo.InvariantCulture)
                    + "' y='" + (height - barHeight).ToString("0.0", CultureInfo.InvariantCulture)
                    + "' width='" + Math.Max(1, step - 1.5).ToString("0.0", CultureInfo.InvariantCulture)
                    + "' height='" + barHeight.ToString("0.0", CultureInfo.InvariantCulture)
                    + "' fill='" + color + "'><title>" + series[i].Key + ": " + series[i].Value.ToString("N0") + "</title></rect>");
                // For up to 31 bars, every (count/8)-th bar gets a label (every 3rd for 30 days).
                // For longer series, only the first day of each month is labelled. Substring(5)
                // drops the "yyyy-" part of the key.
                if ((count <= 31 && i % Math.Max(1, count / 8) == 0) || (count > 31 && series[i].Key.EndsWith("-01")))
                {
                    svg.Append("<text x='" + (x + step / 2).ToString("0", CultureInfo.InvariantCulture) + "' y='" + (height + 16)
                        + "' text-anchor='middle' font-size='10' fill='#667'>" + series[i].Key.Substring(5) + "</text>");
                }
            }
            return svg.Append("</svg>").ToString();
        }

        /// <summary>
        /// Headers and cells are HTML-encoded, but the empty text is inserted as given. The table
        /// has no header row at all when there are no rows.
        /// </summary>
        private static string Table(string[] headers, IEnumerable<string[]> rows, string empty)
        {
            List<string[]> list = rows.ToList();
            if (list.Count == 0) return "<p class='muted'>" + empty + "</p>";
            var table = new StringBuilder("<table><tr>");
            foreach (string header in headers) table.Append("<th>" + Html(header) + "</th>");
            table.Append("</tr>");
            foreach (string[] row in list)
            {
                table.Append("<tr>");
                foreach (string cell in row) table.Append("<td>" + Html(cell) + "</td>");
                table.Append("</tr>");
            }
            return table.Append("</table>").ToString();
        }

        /// <summary>
        /// A summary tile: the number formatted with thousands separators, the encoded label, and
        /// an optional small note.
        /// </summary>
        private static string Kpi(string label, long value, string note = null)
        {
            return "<div class='kpi'><b>" + value.ToString("N0") + "</b><span>" + Html(label) + "</span>"
                + (note != null ? "<small>" + Html(note) + "</small>" : "") + "</div>";
        }

        /// <summary>
        /// Renders the whole page with inline CSS and SVG charts, so it needs no other files.
        /// status fills section 8 (a null or empty value shows a hint instead). state is added to
        /// the subtitle and must not be null, since its Length is read.
        /// </summary>
        public string BuildHtmlReport(ReportData n, string status, string state)
        {
            var html = new StringBuilder();
            html.Append("<!doctype html><html><head><meta charset='utf-8'><title>Quametix security report - " + Html(Environment.MachineName) + " - "
                + Html(FormatPeriod(periodStart, periodEnd.AddDays(-1)))
                + "</title><style>body{font-family:'Segoe UI',Arial,sans-serif;color:#1b2430;max-width:980px;margin:28px auto;padding:0 18px;font-size:14px}h1{font-size:24px;margin:0}h2{font-size:17px;margin:28px 0 8px;padding-bottom:5px;border-bottom:2px solid #e3e9f0;color:#174a8f}.sub{color:#5b6b7c;margin:4px 0 18px}.kpis{display:grid;grid-template-columns:repeat(4,1fr);gap:10px}.kpi{background:#f4f7fb;border:1px solid #e3e9f0;border-radius:8px;padding:10px 12px}.kpi b{display:block;font-size:22px}.kpi span{color:#3a4a5c;font-size:12.5px}.kpi small{display:block;color:#8a96a4;font-size:11px}table{border-collapse:collapse;width:100%;margin:6px 0 10px;font-size:12.5px}th,td{border:1px solid #dde4ec;padding:5px 8px;text-align:left;vertical-align:top}th{background:#eef3f9}.two{display:grid;grid-template-columns:1fr 1fr;gap:16px}.muted{color:#7a8796}.red{color:#b00000;font-weight:600}.ok{color:#0b7a35;font-weight:600}.chart{margin:6px 0 14px}pre{white-space:pre-wrap;background:#f6f8fb;border:1px solid #e3e9f0;padding:10px;border-radius:6px;font-size:12px}@media print{body{margin:0}h2{break-after:avoid}table,svg{break-inside:avoid}}</style></head><body>");
            // The creation time is the local time of rendering, and the version comes from the
            // assembly that holds this class.
            html.Append("<h1>Security report &ndash; " + Html(Environment.MachineName) + "</h1><p class='sub'>" + Html(FormatPeriod(periodStart, periodEnd.AddDays(-1)))
                + " &middot; created " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " by Quametix " + Html(typeof(SecurityReport).Assembly.GetName().Version.ToString())
                + (state.Length > 0 ? " &middot; " + Html(state) : "")
                + (n.HistoryStart.Length > 0 && string.CompareOrdinal(n.HistoryStart, startDay) > 0
                    ? "<br><span class='red'>History is recorded since " + Html(n.HistoryStart.Substring(0, 16)) + " - the period before that is not covered.</span>"
                    : "")
                + "</p>");

            // The port scan tile adds scans and trap hits together. The incident tile counts every
            // incident in the data, including those that are still open from before the period.
            html.Append("<h2>1. Summary</h2><div class='kpis'>"
                + Kpi("blocked attempts from the internet", n.InboundBlocked)
                + Kpi("addresses banned", n.Bans)
                + Kpi("port scans and trap-port hits", n.Scans + n.TrapHits)
                + Kpi("failed logins", n.FailedLogins, "from " + n.LoginAddresses.ToString("N0") + " addresses")
                + Kpi("web attacks", n.WebAttacks)
                + Kpi("connection floods", n.Floods)
                + Kpi("firewall changes outside Quametix", n.FirewallChanges, n.SeriousChanges + " serious")
                + Kpi("ICT incidents (DORA)", n.Incidents.Count, n.Incidents.Count(i => i.IsMajor) + " major")
                + "</div>");
            if (n.UnderAttackActivations > 0)
                html.Append("<p class='red'>Under Attack mode was switched on " + n.UnderAttackActivations + " time(s) in this period.</p>");

            // The inbound chart spans the full width, and the ban and failed-login charts sit side
            // by side below it.
            html.Append("<h2>2. Trend</h2><p class='muted'>Blocked connection attempts from the internet per day</p><div class='chart'>" + BarChart(n.InboundTrend, "#1f5fb8") + "</div>");
            html.Append("<div class='two'><div><p class='muted'>Addresses banned per day</p>" + BarChart(n.BansTrend, "#c0271a")
                + "</div><div><p class='muted'>Failed logins per day</p>" + BarChart(n.FailedLoginsTrend, "#d9820a") + "</div></div>");

            // The country table heading points out that countries come only from the 200 most
            // active sources, as BuildReportData limits them.
            html.Append("<h2>3. Who attacked</h2><div class='two'><div><p class='muted'>Countries (of the 200 most active sources)</p>"
                + Table(new[] { "Country", "Addresses", "Events" }, n.Countries, "no attacks recorded")
                + "</div><div><p class='muted'>Most targeted ports</p>"
                + Table(new[] { "Port", "Times" }, n.Ports, "no port scans recorded")
                + "</div></div>");
            html.Append("<p class='muted'>Most active sources</p>"
                + Table(new[] { "Address", "Owner", "Country", "Events", "What", "" }, n.TopSources, "no attacks recorded"));
            if (n.LanEvents > 0)
            {
                html.Append("<p class='muted'>Not counted as attacks: " + n.LanEvents.ToString("N0") + " events from " + n.LanAddresses
                    + " LAN or whitelisted address" + (n.LanAddresses == 1 ? "" : "es")
                    + " (e.g. your own Servers) &ndash; they stay in the history, but are not attackers.</p>");
            }

            html.Append("<h2>4. Password attacks</h2><div class='two'><div><p class='muted'>By service</p>"
                + Table(new[] { "Service", "Failures", "Addresses" }, n.ServiceFailures, "no failed logins recorded")
                + "</div><div><p class='muted'>User names tried most</p>"
                + Table(new[] { "User name", "Failures", "Addresses" }, n.UserFailures, "none")
                + "</div></div>");
            // Section 5 is left out completely when no attack patterns were found, so the section
            // numbers then skip from 4 to 6.
            if (n.AttackPatterns.Count > 0)
            {
                html.Append("<h2>5. Web attacks</h2><p class='muted'>Attack patterns (banned at once)</p>"
                    + Table(new[] { "Pattern", "Requests" }, n.AttackPatterns, ""));
            }

            // The raw severity column is replaced by "yes" for any value other than "0" and by
            // blank for "0".
            html.Append("<h2>6. Integrity of the firewall</h2>"
                + Table(new[] { "Time", "Change made outside Quametix", "Serious" },
                    n.FirewallChangeRows.Select(r => new[] { r[0], r[1], r[2] != "0" ? "yes" : "" }),
                    "No changes to the firewall outside Quametix were recorded."));
            if (n.UnderAttackRows.Count > 0)
                html.Append("<p class='muted'>Under Attack mode</p>" + Table(new[] { "Time", "Event" }, n.UnderAttackRows, ""));
            if (n.ProtectionRows.Count > 0)
            {
                html.Append("<p class='muted'>Automatic protection: unusual traffic (" + n.TrafficAlerts + " alerts, " + n.Quarantines + " quarantines, "
                    + n.Lockdowns + " outbound lockdowns)</p>"
                    + Table(new[] { "Time", "What", "Program", "Why", "Action" }, n.ProtectionRows, ""));
            }

            html.Append("<h2>7. ICT incidents (DORA register)</h2>");
            // DateTime.MinValue stands for a time that is not set, and is shown as blank.
            Func<DateTime, string> formatDetected = detected =>
                detected > DateTime.MinValue ? DateTimeConvert.ToLocal(detected).ToString("yyyy-MM-dd HH:mm") : "";
            // Deadline cells are filled only for major incidents. A sent report is "on time" or
            // "LATE" by comparing its UTC times with the due time. An unsent report shows
            // "OVERDUE" once the due time has passed, and "due MM-dd HH:mm" otherwise.
            Func<DateTime, DateTime, bool, string> formatDeadline = (sent, due, major) =>
                !major ? ""
                : sent > DateTime.MinValue ? (DateTimeConvert.ToUtc(sent) <= DateTimeConvert.ToUtc(due) ? "on time" : "LATE")
                : DateTime.UtcNow > DateTimeConvert.ToUtc(due) ? "OVERDUE"
                : "due " + DateTimeConvert.ToLocal(due).ToString("MM-dd HH:mm");
            html.Append(Table(new[] { "Id", "Detected", "Incident", "Category", "Status", "Major", "Initial", "Intermediate", "Final" },
                n.Incidents.Select(i => new[]
                {
                    i.Id,
                    formatDetected(i.Detected),
                    i.Title,
                    i.Category,
                    i.Status,
                    i.IsMajor ? "yes" + (i.MajorDecided ? "" : " (criteria)") : "no",
                    formatDeadline(i.InitialSent, i.InitialDue, i.IsMajor),
                    formatDeadline(i.IntermediateSent, i.IntermediateDue, i.IsMajor),
                    formatDeadline(i.FinalSent, i.FinalDue, i.IsMajor)
                }),
                "No ICT incidents in this period."));

            // The status text is shown in a pre block, so its line breaks are kept after encoding.
            html.Append("<h2>8. Current security status</h2>"
                + (string.IsNullOrEmpty(status) ? "<p class='muted'>Open Quametix for the live security check.</p>" : "<pre>" + Html(status) + "</pre>"));
            html.Append("<p class='muted' style='margin-top:30px'>Source: Quametix's local history on " + Html(Environment.MachineName)
                + " (kept " + HistoryStore.HistoryMonths
                + " months) and the incident register. Blocked attempts are counted by the Windows Firewall audit; owners and countries come from public registries.</p></body></html>");
            return html.ToString();
        }

        #region Monthly e-mail

        /// <summary>
        /// Stored as 1 or 0 under "ReportMail"; off unless set.
        /// </summary>
        public static bool MailMonthly
        {
            get { return ProtectionSettings.GetInt("ReportMail", 0) == 1; }
            set { ProtectionSettings.SetInt("ReportMail", value ? 1 : 0); }
        }

        /// <summary>
        /// An empty setting falls back to a Reports folder under the common application data
        /// folder. The setter trims the value, and null is stored as "", which selects that
        /// default.
        /// </summary>
        public static string Folder
        {
            get
            {
                string folder = ProtectionSettings.GetString("ReportFolder", "");
                return folder.Length > 0 ? folder : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix\\Reports");
            }
            set { ProtectionSettings.SetString("ReportFolder", (value ?? "").Trim()); }
        }

        /// <summary>
        /// Stored as 1 or 0 under "ReportSave"; on unless set.
        /// </summary>
        public static bool SaveMonthly
        {
            get { return ProtectionSettings.GetInt("ReportSave", 1) == 1; }
            set { ProtectionSettings.SetInt("ReportSave", value ? 1 : 0); }
        }

        /// <summary>
        /// A range from the 1st to the month's last day is named by month alone (yyyy-MM); any
        /// other range gets both dates. The equality test needs last to carry no time of day.
        /// </summary>
        public static string ReportFileName(DateTime first, DateTime last)
        {
            bool fullMonth = first.Day == 1 && last == first.AddMonths(1).AddDays(-1);
            return "quametix-report-" + Environment.MachineName + "-"
                + (fullMonth ? first.ToString("yyyy-MM") : first.ToString("yyyy-MM-dd") + "_" + last.ToString("yyyy-MM-dd")) + ".html";
        }

        /// <summary>Write the report into the report folder, or into the temp folder when that fails.</summary>
        public static string SaveReportFile(string html, string fileName)
        {
            string path;
            try
            {
                // Folder is read from settings again on each use, and the folder is created if it
                // does not exist.
                Directory.CreateDirectory(Folder);
                path = Path.Combine(Folder, fileName);
                File.WriteAllText(path, html, new UTF8Encoding(false));
                return path;
            }
            catch
            {
                // Any failure in the report folder falls back to the temp folder. An exception
                // from this second write reaches the caller.
                path = Path.Combine(Path.GetTempPath(), fileName);
                File.WriteAllText(path, html, new UTF8Encoding(false));
                return path;
            }
        }

        /// <summary>Save and/or mail the report of the previous calendar month, at most once a month,
        /// during the first five days of the month from 6 a.m. on.</summary>
        public static void RunMonthlyReport(Action<string> note)
        {
            try
            {
                // Does nothing without the "server" feature or when the history store is not
                // available.
                if (!LicenseManager.HasFeature("server") || !HistoryStore.Available) return;
                // from is one month before today; its "yyyy-MM" is the key of the month being
                // reported, used to mark it saved and mailed.
                DateTime from = DateTime.Today.AddMonths(-1);
                string month = from.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                // Runs only on days 1 to 5 of the month, from 6:00 local time on.
                if (DateTime.Today.Day > 5 || DateTime.Now.Hour < 6) return;
                // Saving and mailing are tracked under separate keys, so one can be done while the
                // other is still pending or has already been done.
                bool save = SaveMonthly && ProtectionSettings.GetString("ReportSaved", "") != month;
                bool mail = MailMonthly && AlertService.MailConfigured && ProtectionSettings.GetString("ReportMailed", "") != month;
                if (!save && !mail) return;

                // The first and last day of the previous month, which also makes ReportFileName
                // choose the month-only name.
                DateTime first = new DateTime(from.Year, from.Month, 1);
                DateTime last = first.AddMonths(1).AddDays(-1);
                var report = new SecurityReport(first, last);
                ReportData n = report.BuildReportData(true);
                // A null status makes section 8 show the hint in place of a live status.
                string html = report.BuildHtmlReport(n, null, LicenseManager.StateText);
                // This holds the file name only. SaveReportFile adds the folder, and the mail uses
                // the same name for its attachment.
                string path = ReportFileName(first, last);
                if (save)
                {
                    string where = SaveReportFile(html, path);
                    // The month is marked saved even when the file went to the temp folder, and
                    // note reports where it was written.
                    ProtectionSettings.SetString("ReportSaved", month);
                    note("monthly security report " + month + " saved: " + where);
                }
                if (mail)
                {
                    string error = AlertService.SendMail("Monthly security report " + from.ToString("MMMM yyyy", CultureInfo.InvariantCulture),
                        report.BuildTextReport(n) + "\r\nThe full report is attached (open it in a browser; print or save as PDF).", html, path);
                    // A null error means the mail was sent. Only then is the month marked, so a
                    // failed send is tried again on later runs inside the five-day window.
                    if (error == null) ProtectionSettings.SetString("ReportMailed", month);
                    note(error == null ? "monthly security report " + month + " sent" : "monthly security report " + month + " NOT sent: " + error);
                }
            }
            catch (Exception x)
            {
                // Any exception, including one from the second write in SaveReportFile, is
                // reported through note. A step that did not finish leaves its month key unset.
                note("monthly report: " + x.Message);
            }
        }

        #endregion
    }
}
