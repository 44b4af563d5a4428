/*
 * Records the outcome of each security check and builds the data for the status overview.
 * SaveCheckState and LoadCheckState keep the latest severity counts and banner text in one
 * pipe-separated registry value named "LastCheck". BeginCheck starts a background scan through
 * SourceRows. While IsBannerShown is set, later calls only queue their callbacks and flags.
 * RefreshOverview reads live state on the calling thread, copies the shared lists under their
 * locks and hands them to a background thread, then starts a new check once the saved result is
 * six hours old. FillReport fills a StatusSnapshot from the in-memory lists first, then overwrites
 * many of those counts with today's figures from the history database when it exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns without saving when the list is null or any finding is a scan error, so a failed
        /// scan never replaces the stored result. Findings are split into counted and informational
        /// ones. The banner takes the Status of the most severe medium-or-higher finding, or ""
        /// when there is none. InfoCount is set here but is not part of the stored record.
        /// </summary>
        private void SaveCheckState(List<Finding> findings, DateTime checkedAt)
        {
            if (findings == null || findings.Any(IsScanError2))
                return;

            List<Finding> counted, info;
            SplitFindings(findings, out counted, out info);
            InfoCount = info.Count;
            highRiskCount = counted.Count(IsHighSeverity3);
            WarnCount = counted.Count(IsMediumSeverity2);
            ErrorCount = counted.Count(IsLowSeverity3);
            Finding top = counted.Where(IsMediumOrHigher).OrderByDescending(GetSeverityLevel).FirstOrDefault();
            BannerText = top != null ? top.Status : "";
            SnoozeUntil = checkedAt;
            // The record is ticks|high|warn|error|banner, for example "…|2|1|0|Firewall off". Any
            // '|' in the banner becomes '/' so that the five-way split in LoadCheckState stays
            // aligned.
            WriteRegistryString("LastCheck", string.Concat(DateTimeConvert.ToUnixTicks(SnoozeUntil), "|", highRiskCount, "|", WarnCount, "|", ErrorCount, "|", BannerText.Replace("|", "/")));
        }

        /// <summary>
        /// Restores the fields written by SaveCheckState. A missing or short record, or a time that
        /// parses to DateTime.MinValue, leaves every field unchanged. Any exception is swallowed.
        /// </summary>
        private void LoadCheckState()
        {
            try
            {
                string saved = ReadRegistryString("LastCheck", "");
                // The limit of 5 keeps any further '|' inside the last part, so the banner text
                // always comes back whole.
                string[] parts = saved.Split(new[] { '|' }, 5);
                if (parts.Length < 5) return;
                DateTime checkedAt = DateTimeConvert.ParseUnixTicks(parts[0]);
                if (checkedAt == DateTime.MinValue) return;
                // A count that fails to parse becomes 0, because TryParse writes 0 to its out
                // argument on failure.
                int.TryParse(parts[1], out highRiskCount);
                int.TryParse(parts[2], out WarnCount);
                int.TryParse(parts[3], out ErrorCount);
                BannerText = parts[4];
                SnoozeUntil = checkedAt;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Warns only when the audit read succeeded and the log lags by at least 600 seconds.
        /// SettingsFile holds the UTC date of the last warning, which limits the warning to once
        /// per UTC day. That date is stored only when Notify returns true, so a notification that
        /// was not shown is tried again on the next call.
        /// </summary>
        private void NotifyEventLogLag(AuditRules.AuditSnapshot backup)
        {
            if (backup == null || !backup.ReadSucceeded || backup.LogDelaySeconds < 600)
                return;

            string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (SettingsFile == today)
                return;

            string d = AuditRules.FormatDuration(backup.LogDelaySeconds);
            if (TrayAlerts.Notify("check", "Windows Event Log is " + d + " behind",
                    "Quametix sees failed logins and port scans that much later. Click for the cause and what to do.",
                    ToolTipIcon.Info, OpenAboutBox))
                SettingsFile = today;
        }

        /// <summary>
        /// A periodic check: not manual, no wait and no callback.
        /// </summary>
        private void RefreshStatus()
        {
            StartCheck(false);
        }

        private void StartCheck(bool manual)
        {
            BeginCheck(manual, false, null);
        }

        /// <summary>
        /// The manual flag and the callback are recorded before the running-check test. A caller
        /// that joins a check already in progress still gets its callback queued in DeferredActions
        /// and its manual request noted.
        /// </summary>
        private void BeginCheck(bool manual, bool wait, Action after)
        {
            CheckContext context = new CheckContext();
            context.Host = this;
            if (manual) IsContextEnabled = true;
            if (after != null) DeferredActions.Add(after);
            // IsBannerShown marks a check in progress, so a second scan never starts on top of the
            // first. Only a waiting caller leaves a trace, through IsDeferring.
            if (IsBannerShown)
            {
                if (wait) IsDeferring = true;
                return;
            }

            IsBannerShown = true;
            context.ReportStatus = manual;
            // Only manual checks raise the busy count and report status through the context.
            if (context.ReportStatus) ChangeBusyCount(true);
            try
            {
                if (ContextTimer != null) ContextTimer.Start();
            }
            catch
            {
            }
            // BuildStatusRows produces the findings on the tracker and context.OnScanFinished
            // receives them or the exception.
            SourceRows.Start(12, "Checking", new Func<ProgressTracker, List<Finding>>(BuildStatusRows), new Action<List<Finding>, Exception>(context.OnScanFinished), "Quametix check");
        }

        /// <summary>
        /// IsBlinking marks a refresh in progress. A call made during one only sets IsBlinkOn and
        /// returns. All live state is read here, before the background thread starts.
        /// </summary>
        private void RefreshOverview()
        {
            OverviewContext refreshState = new OverviewContext();
            refreshState.Host = this;
            // No refresh until the report store exists and the window handle is created.
            if (ReportStore == null || !IsHandleCreated) return;

            if (IsBlinking)
            {
                IsBlinkOn = true;
                return;
            }
            IsBlinking = true;
            AlertTime = DateTime.UtcNow;
            refreshState.Filter = new StatusSnapshot();

            // One try covers these reads, so an exception skips the rest of this block. The
            // overview is still rendered with the fields that remain at their defaults.
            try
            {
                refreshState.Filter.ShowTimeline = LicenseManager.HasFeature("server");
                refreshState.Filter.ForceTimeline = LicenseManager.Active;
                refreshState.Filter.Title = LicenseManager.StateText;
                refreshState.Filter.ShowDetails = UnderAttackMode.Active;
                refreshState.Filter.Header = UnderAttackMode.UntilText;
                refreshState.Filter.Hint = UnderAttackMode.Ports;
                IsAlertShown = refreshState.Filter.ShowDetails;
                refreshState.Filter.IsLoaded = OutboundLockdown.Active;
                refreshState.Filter.Prefix = OutboundLockdown.UntilText;
                refreshState.Filter.Suffix = OutboundLockdown.Why;
                IsFirstLoad = refreshState.Filter.IsLoaded;
                ToolTipText = QuarantineList.DescribeFileStamp();
                refreshState.Filter.ForceDetails = FirewallWatcher.On;
                refreshState.Filter.ShowIcons = IsQuarantined;
                // The count of queued events is taken under the SeenEvents lock, plus 1 while the
                // form is closing.
                lock (SeenEvents) refreshState.Filter.Margin = EventQueue.Count +
                       (IsClosing ? 1 : 0);
                // This has its own try, so a failure in outboundGuard leaves only
                // DecidedProgramCount at its default.
                try { refreshState.Filter.DecidedProgramCount = outboundGuard.Entries.Count(IsAllowRule); }
                catch { }
                refreshState.Filter.ForceIcons = HasNavNode("web");
            }
            catch
            {
            }
            // Cutoff is today's local midnight expressed in UTC.
            refreshState.Cutoff = DateTimeConvert.ToUtc(DateTime.Today);
            refreshState.Bans = banStore.Active;
            // ToList makes new lists inside each lock, so the renderer thread never reads the
            // shared collections.
            lock (loginFailures) refreshState.Failures = loginFailures.Where(refreshState.IsRecentFailure).ToList();
            lock (firewallChanges) refreshState.Changes = firewallChanges.Where(refreshState.IsRecentChange).ToList();
            // A background thread, so it does not keep the process alive on exit.
            Thread renderer = new Thread(new ThreadStart(refreshState.Refresh));
            renderer.IsBackground = true;
            renderer.Name = "Quametix overview";
            renderer.Start();
            bool emptyFindings = (scanFindings == null && !IsBannerDismissed);
            // A check starts when no result is saved, or the last one is at least 6 hours old, or
            // no findings exist yet. Example: last check at 08:00 UTC and now 14:05 gives 6.08
            // hours, so a check starts. It also needs more than 15 seconds since startup and no
            // check running. Setting IsBannerDismissed lets the no-findings case fire only once.
            if ((SnoozeUntil == DateTime.MinValue || (DateTime.UtcNow - SnoozeUntil).TotalHours >= 6 || emptyFindings) && (DateTime.UtcNow - startedAt).TotalSeconds > 15 && !IsBannerShown)
            {
                IsBannerDismissed = true;
                RefreshStatus();
            }
        }

        /// <summary>
        /// Counts come from the passed bans, failures and changes. When the history database file
        /// exists, many of them are replaced by today's SQL figures, and a seven-day series and
        /// last-month totals are added. Failures in any section are swallowed and leave those
        /// fields as they were.
        /// </summary>
        private void FillReport(StatusSnapshot s, List<BanRecord> bans, List<LoginFailure> failures, List<FirewallChange> fwChanges)
        {
            DateTime today = DateTime.Today;
            string todayText = HistoryStore.FormatStoredTime(today);
            BanAgeFilter banFilter = new BanAgeFilter();
            banFilter.Cutoff = DateTimeConvert.ToUtc(today);
            try
            {
                // ShowTotals means the service status could be read. ForceTotals means the service
                // is Running.
                ServiceControllerStatus? st = PipeClient.GetServiceStatus();
                s.ShowTotals = st.HasValue;
                s.ForceTotals = st.HasValue && st.Value == ServiceControllerStatus.Running;
            }
            catch { }
            // Width counts every ban passed in. Height counts only the bans that pass the
            // recent-ban filter.
            s.Width = bans.Count;
            try
            {
                s.Traffic = TrafficStatus.Load();
                List<ProgramState> entries = QuarantineList.LoadEntries();
                List<ProgramState> liveBlocks = entries.Where(IsActive).OrderByDescending(GetCreatedAt).ToList();
                s.Index = liveBlocks.Count;
                s.Rank = liveBlocks.Count(IsActiveStatusEntry);
                // Shows the three newest active entries. With five entries this gives "a, b, c
                // ...".
                s.Format = String.Join(", ", liveBlocks.Take(3).Select(FormatProgramLabel).ToArray()) + (liveBlocks.Count > 3 ? " ..." : "");
                s.IsReady = s.Traffic != null && s.Traffic.RecentEvents.Any(HasRecentAlert);
                s.Order = TrafficChecker.GetEntries(false).Count;
            }
            catch
            {
            }
            List<string> shownBans = bans.Where(banFilter.IsRecentBan).Select(GetBanIp).ToList();
            s.Height = shownBans.Count;
            // Maps each attacker IP to whether any of its failures led to a ban. The OR keeps a
            // ban once one is seen. Web failures are counted only in Offset and Scroll, and
            // ignored failures are skipped.
            Dictionary<string, bool> banSecond = new Dictionary<string, bool>();
            int uniqueTries = 0;
            foreach (var f in failures)
            {
                string svc = f.Service ?? "";
                if (svc.StartsWith("Web ("))
                {
                    s.Offset++;
                    if (f.Banned) s.Scroll++;
                }
                else if (!f.Ignored)
                {
                    uniqueTries++;
                    string k = f.Ip ?? "";
                    // A null IP is stored as "" and skipped later in the per-IP loop.
                    banSecond.TryGetValue(k, out var a); banSecond[k] = a || f.Banned;
                }
            }
            // Changes are walked newest first, so Description takes the text of the newest
            // unreviewed new change. Selected counts all changes, MinWidth the edited ones,
            // Focused the new unreviewed ones and MinHeight the new reviewed ones.
            foreach (var c in fwChanges.OrderByDescending(GetChangeTime2))
            {
                FirewallChange2 parts = BuildFinding(c.Time, c.Text, c.Alert ? 1 : 0, c.Program, c.Rule);
                s.Selected++;
                if (parts.IsEdited) s.MinWidth++;
                if (parts.IsNew && !IsReviewedSince(parts.CreatedAt))
                {
                    s.Focused++;
                    if (s.Description.Length == 0) s.Description = c.Text;
                }
                else if (parts.IsNew) s.MinHeight++;
            }
            bool sqlCanQuery = false;
            // An error while checking is treated the same as a missing database.
            try { sqlCanQuery = HistoryStore.Available && File.Exists(HistoryStore.DbFile); }
            catch { }
            if (sqlCanQuery)
            {
                try
                {
                    ApiFieldReader reader = new ApiFieldReader();
                    reader.Filter = banFilter;
                    Func<object, string> Day = ToTextOrEmpty;
                    reader.Reader = Day;
                    string[] last7 = new string[7];
                    // Index 0 is six days ago and index 6 is today. The invariant yyyy-MM-dd form
                    // matches the day column.
                    for (int i = 0; i < 7; i++) last7[i] = today.AddDays(i - 6).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    long[] series = new long[7];
                    foreach (Dictionary<string, object> row in HistoryStore.Query("SELECT day, n FROM counters WHERE name='inbound_blocked' AND day>=?", new object[] { last7[0] }))
                    {
                        // Rows whose day is not one of the seven keys are ignored.
                        int idx = Array.IndexOf(last7, reader.Reader(row["day"]));
                        if (idx >= 0) series[idx] += HistoryStore.ToLong(row["n"]);
                    }
                    // When no day has a positive blocked count, per-day counts of attack events
                    // are added instead.
                    s.ForceGrid = series.Any(IsPositive);
                    if (!s.ForceGrid)
                    {
                        foreach (Dictionary<string, object> row in HistoryStore.Query("SELECT day, COUNT(*) AS n FROM events WHERE kind IN ('scan','trap','login','web','flood') AND t>=? GROUP BY day", new object[] { HistoryStore.FormatStoredTime(today.AddDays(-6)) }))
                        {
                            int idx = Array.IndexOf(last7, reader.Reader(row["day"]));
                            if (idx >= 0) series[idx] += HistoryStore.ToLong(row["n"]);
                        }
                    }
                    s.Samples = series;
                    // StartTicks is today's value.
                    s.StartTicks = series[6];
                    s.ShowGrid = true;
                    s.Caption = BlockStats.GetTopServiceOfDay(today, out long lifetimeBlocked);
                    List<string> todayChecks = HistoryStore.Query("SELECT DISTINCT ip FROM events WHERE kind='ban' AND t>=?", new object[] { todayText }).Select(reader.ReadIp).Where(IsNotEmpty).ToList();
                    // Today's distinct banned IPs from the database replace the in-memory list,
                    // for both Height and the country tally below.
                    shownBans = todayChecks;
                    s.Height = shownBans.Count;
                    // Per-IP data is rebuilt from the database. uniqueTries now sums the login
                    // event counts and skips IPs that NotAnAttack rejects.
                    banSecond.Clear();
                    uniqueTries = 0;
                    foreach (Dictionary<string, object> row in HistoryStore.Query("SELECT ip, COUNT(*) AS n, MAX(banned) AS b FROM events WHERE kind='login' AND t>=? GROUP BY ip", new object[] { todayText }))
                    {
                        if (LoginFailure.NotAnAttack(reader.Reader(row["ip"])))
                            continue;
                        uniqueTries += (int)HistoryStore.ToLong(row["n"]);
                        banSecond[reader.Reader(row["ip"])] = HistoryStore.ToLong(row["b"]) > 0;
                    }
                    foreach (Dictionary<string, object> row in HistoryStore.Query("SELECT COUNT(*) AS n, SUM(banned) AS b FROM events WHERE kind='web' AND t>=?", new object[] { todayText }))
                    {
                        // These aggregate queries return one row, so the web totals are
                        // overwritten and not added.
                        s.Offset = (int)HistoryStore.ToLong(row["n"]);
                        s.Scroll = (int)HistoryStore.ToLong(row["b"]);
                    }
                    List<Dictionary<string, object>> changes = HistoryStore.Query("SELECT t, detail, severity, service, user FROM events WHERE kind='fwchange' AND t>=? ORDER BY t DESC", new object[] { todayText });
                    // The in-memory change counts are replaced only when the database holds
                    // changes for today.
                    if (changes.Count > 0)
                    {
                        s.Selected = 0;
                        s.Focused = 0;
                        s.MinWidth = 0;
                        s.MinHeight = 0;
                        s.Description = "";
                        foreach (Dictionary<string, object> row in changes)
                        {
                            string detail = reader.Reader(row["detail"]);
                            s.Selected++;
                            FirewallChange2 parts = BuildFinding(HistoryStore.ParseStoredTime(row["t"]), detail,
                                (int)HistoryStore.ToLong(row["severity"]), reader.Reader(row["service"]), reader.Reader(row["user"]));
                            if (parts.IsEdited) s.MinWidth++;
                            if (parts.IsNew && !IsReviewedSince(parts.CreatedAt))
                            {
                                s.Focused++;
                                if (s.Description.Length == 0) s.Description = detail;
                            }
                            else if (parts.IsNew) s.MinHeight++;
                        }
                    }
                    foreach (string sql in new[] { "SELECT MIN(day) AS d FROM counters", "SELECT MIN(day) AS d FROM events" })
                    {
                        string raw = HistoryStore.Query(sql, new object[0]).Select(reader.ReadDescription).FirstOrDefault() ?? "";
                        // LastRefresh becomes the earliest day in either table. An empty table
                        // gives "", which fails to parse and is skipped.
                        if (DateTime.TryParseExact(raw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d) && (!s.LastRefresh.HasValue || d < s.LastRefresh.Value))
                            s.LastRefresh = d;
                    }
                    if (s.ShowTimeline)
                    {
                        // The window runs from the first day of last month up to the first day of
                        // this month. From March it covers February. From January, AddMonths wraps
                        // back to December of the previous year.
                        DateTime lastMonth = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                        DateTime thisMonth = lastMonth.AddMonths(1);
                        s.Tooltip = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(lastMonth.Month);
                        string monthStart = lastMonth.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                        string monthEnd = thisMonth.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                        s.EndTicks = HistoryStore.ToLong(HistoryStore.Query("SELECT SUM(n) AS n FROM counters WHERE name='inbound_blocked' AND day>=? AND day<?", new object[] { monthStart, monthEnd }).Select(ReadNameKey).FirstOrDefault());
                        s.Caption2 = "attacks blocked";
                        long monthChecks = HistoryStore.ToLong(HistoryStore.Query("SELECT COUNT(*) AS n FROM counters WHERE day>=? AND day<?", new object[] { monthStart, monthEnd }).Select(ReadNameOrNull).FirstOrDefault()) +
                                           HistoryStore.ToLong(HistoryStore.Query("SELECT COUNT(*) AS n FROM events WHERE day>=? AND day<?", new object[] { monthStart, monthEnd }).Select(ReadNameRaw).FirstOrDefault());
                        // IsDirty is set when either table has any row in that month.
                        s.IsDirty = monthChecks > 0;
                        // When no blocked counter exists for the month, detected attack events are
                        // counted and the caption changes to match.
                        if (s.EndTicks == 0)
                        {
                            s.EndTicks = HistoryStore.ToLong(HistoryStore.Query("SELECT COUNT(*) AS n FROM events WHERE kind IN ('scan','trap','login','web','flood') AND t>=? AND t<?", new object[] { HistoryStore.FormatStoredTime(lastMonth), HistoryStore.FormatStoredTime(thisMonth) }).Select(ReadNameEntry).FirstOrDefault());
                            s.Caption2 = "attacks detected";
                        }
                    }
                }
                catch { }
            }
            // Columns holds the in-memory count of non-web, non-ignored failures, or the database
            // login total once that section ran.
            s.Columns = uniqueTries;
            foreach (KeyValuePair<string, bool> attempt in banSecond)
            {
                string attackerIP = attempt.Key;
                // Empty and "-" addresses are skipped. Private addresses go to Zoom. Public ones
                // go to Rows, and to Spacing when they were banned or are banned now.
                if (attackerIP.Length == 0 || attackerIP == "-") continue;
                if (NetworkInfo.IsPrivateAddress(attackerIP)) s.Zoom++;
                else
                {
                    s.Rows++;
                    if (attempt.Value || banStore.IsBanned(attackerIP)) s.Spacing++;
                }
            }
            try
            {
                Dictionary<string, int> otherCountryCounts = new Dictionary<string, int>();
                // At most 150 distinct IPs are looked up. A "/prefix" is stripped, ranges
                // containing '-' and unparseable text are skipped, and IPs with no country are not
                // counted. Footer lists the top three.
                foreach (string attackerIP in shownBans.Distinct().Take(150))
                {
                    string hostIP = attackerIP; int slash = hostIP.IndexOf('/'); if (slash > 0) hostIP = hostIP.Substring(0, slash);
                    if (hostIP.IndexOf('-') >= 0 || !System.Net.IPAddress.TryParse(hostIP, out _))
                        continue;
                    string country = Whois.Country(hostIP);
                    if (country.Length == 0) continue;
                    otherCountryCounts.TryGetValue(country, out int count);
                    otherCountryCounts[country] = count + 1;
                }
                s.Footer = string.Join(", ", otherCountryCounts.OrderByDescending(EntryMatchesSelectedKey).Take(3).Select(BuildPortLabel).ToArray());
            }
            catch { }

            // Incident figures are filled only when the timeline is shown.
            if (s.ShowTimeline)
            {
                try
                {
                    List<Incident> unfixedAttacks = IncidentStore.LoadAll();
                    List<Incident> active = unfixedAttacks.Where(IsIncidentOpen).ToList();
                    s.MaxWidth = active.Count;
                    s.Depth = active.Count(IsReviewPending);
                    s.MaxHeight = unfixedAttacks.Count(IsRecentlyAutoClosed);
                    List<Incident> checks = active.Where(HasNextDue).OrderByDescending(IsOverdue2).ToList();
                    s.ShowLegend = checks.Count > 0;
                    s.ForceLegend = checks.Any(IsOverdueIncident);
                    // Note shows the Id and NextDue of the first incident after sorting.
                    if (checks.Count > 0) s.Note = checks[0].Id + " - " + checks[0].NextDue;
                }
                catch { }
            }
        }

        /// <summary>
        /// "N0" adds group separators in the current culture, for example 1234 gives "1,234" in
        /// English. The singular word is used only when n is exactly 1.
        /// </summary>
        private static string FormatCount(long n, string one, string many) { return n.ToString("N0") + " " + (n == 1 ? one : many); }
    }
}
