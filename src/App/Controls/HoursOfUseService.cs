/*
 * Keeps weekly hours for chosen firewall rules in a tab-separated file under StateFolder and
 * applies them: RunCheck runs one pass at a time, ApplySchedules loads the file, PlanChecks
 * compares every stored schedule with the live rules and the shared RuleState, and RuleSwitch
 * turns the matching rules on or off. A rule is switched only when its schedule's verdict differs
 * from the last one recorded for that signature, so a change made by hand lasts until the next
 * window boundary. A schedule whose rule is absent at two checks in a row is deleted from the
 * file. Editor saves and removals go through SaveRule and RemoveRule, which reload and rewrite the
 * file under a machine-wide named mutex and clear the three-second cache behind GetRules. Each
 * pass also publishes its matched rules; when alerts are enabled, inbound firewall events and
 * failed logins are checked against them to raise an alert, at most hourly per rule, when an
 * inbound allow rule is reached outside its hours.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Firewall;
using WebFilter;
using WinFwView;

namespace App.Controls
{
    // Hours of use: a weekly schedule kept for some rules. A pass switches each scheduled rule on within
    // its hours and off outside them, and a rule that is gone loses its schedule as well.
    internal static class HoursOfUseService
    {
        /// <summary>
        /// Number of consecutive passes a schedule's rule must be absent before PlanChecks marks it
        /// Missing; with 2, a rule that vanishes for a single pass (for example while it is being
        /// renamed) keeps its schedule.
        /// </summary>
        public const int MinMissedChecks = 2;
        /// <summary>
        /// Compared with the time of the last alert stored per schedule Key in DescribeAttempt; an
        /// attempt less than this many minutes later produces no text.
        /// </summary>
        public const int AlertIntervalMinutes = 60; // the Pro extra: minutes between alerts for one rule
        /// <summary>
        /// Only quoted in the log line written when RuleSwitch throws; the retry itself happens at
        /// the next pass, because the failed signature is removed from the state.
        /// </summary>
        public const int RetryIntervalSeconds = 30; // seconds to wait before trying a switch that Windows refused
        /// <summary>
        /// The Global prefix puts the mutex in the machine-wide namespace, so SaveRule and
        /// RemoveRule in any session or process serialise their read-modify-write of the file.
        /// </summary>
        private const string MutexName = "Global\\Quametix.RuleHours";

        // Injectable parts of the schedule logic (replaced only by the self test).
        internal static string StateFolder = SettingsStore.DataFolder;
        /// <summary>
        /// Passes and alert checks read the time through this delegate; the value is treated as UTC
        /// by IsInSchedule whatever its Kind.
        /// </summary>
        internal static Func<DateTime> NowProvider = delegate { return DateTime.UtcNow; };
        /// <summary>
        /// The zone that turns UTC into the local clock time the WeeklySchedule windows are written
        /// in.
        /// </summary>
        internal static Func<TimeZoneInfo> TimeZoneProvider = delegate { return TimeZoneInfo.Local; };
        /// <summary>
        /// A null or empty list from this delegate makes ApplySchedules stop before planning, so
        /// neither switching nor missing-rule counting happens on that pass.
        /// </summary>
        internal static Func<List<FwRule>> RulesProvider = FirewallHelper.GetAllRules;
        /// <summary>
        /// Gets the schedule and the wanted state and returns how many live rules it changed; an
        /// exception counts as a failed switch that ApplySchedules retries on the next pass.
        /// </summary>
        internal static Func<ScheduledRule, bool, int> RuleSwitch = SwitchRule;
        /// <summary>
        /// Checked by CheckAttempt before any attempt is described, so with it false no alert text
        /// is built and no alert time is recorded.
        /// </summary>
        internal static Func<bool> AlertsEnabled = delegate { return LicenseManager.HasFeature("server"); };
        /// <summary>
        /// Gets the finished alert text plus a details map with Address, Rule, Port, Hours and
        /// Detail keys.
        /// </summary>
        internal static Action<string, Dictionary<string, string>> AlertSink = delegate(string text, Dictionary<string, string> details) { AlertService.Raise("hours", text, details); };

        /// <summary>
        /// Recomputed on every access, so a changed StateFolder (as in the self test) is used by
        /// the next read or write.
        /// </summary>
        private static string FilePath { get { return Path.Combine(StateFolder, "rulehours.txt"); } }

        // Plain tab separated text - one line per rule:
        // rule name <TAB> direction <TAB> protocol <TAB> program <TAB> user <TAB> app package <TAB> days + times (local time)

        // The program as compared: quotes trimmed, "Any" = none, environment variables expanded.
        public static string NormalizeProgram(string program)
        {
            // Whitespace is trimmed before the quotes, so a quoted path with spaces around it
            // loses both; spaces inside the quotes are kept.
            string trimmed = (program ?? "").Trim();
            string path = trimmed.Trim('"');

            // The test runs before expansion and ignores case, so "any", "ANY" and a quoted "Any"
            // all give the empty string, which RuleMatches then treats like an empty program.
            if (path.Equals("Any", StringComparison.OrdinalIgnoreCase))
                return "";

            // If expansion throws, the unexpanded path is returned; a variable that is not defined
            // stays as written, as ExpandEnvironmentVariables leaves such names unchanged.
            try
            {
                path = Environment.ExpandEnvironmentVariables(path);
            }
            catch
            {
            }

            return path;
        }

        // Netsh's protocol names and number -> the firewall's word (or the number again for any other protocol used).
        public static string NormalizeProtocol(string protocol)
        {
            // Null becomes "", which falls through to the empty case below and yields "Any".
            string text = (protocol ?? "").Trim();
            int number;

            // Numbers are IP protocol numbers: 6 -> TCP, 17 -> UDP, 1 -> ICMPv4, 58 -> ICMPv6, and
            // 256 is mapped to Any. Others are re-formatted invariantly, so " 050 " becomes "50".
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                switch (number)
                {
                    case 6: return "TCP";
                    case 17: return "UDP";
                    case 1: return "ICMPv4";
                    case 58: return "ICMPv6";
                    case 256: return "Any";
                    default: return number.ToString(CultureInfo.InvariantCulture);
                }
            }

            // Word forms compare ignoring case; "icmp" is folded into ICMPv4 and empty text means
            // Any.
            switch (text.ToLowerInvariant())
            {
                case "tcp": return "TCP";
                case "udp": return "UDP";
                case "icmpv4":
                case "icmp": return "ICMPv4";
                case "icmpv6": return "ICMPv6";
                case "": return "Any";
                case "any": return "Any";
            }

            // Any other word comes back trimmed with its case kept, so "gre" and "GRE" differ
            // here; RuleMatches and Key still treat them as equal.
            return text;
        }

        public static ScheduledRule CreateRule(string name, string direction, string protocol, string program, string user, string package)
        {
            ScheduledRule rule = new ScheduledRule();
            // Trimmed, so a name entered with trailing spaces or a line break matches the same
            // schedule.
            rule.Name = (name ?? "").Trim();
            // Only the exact strings "Out" and "Outbound" give Out; every other value, including
            // null and lower-case "out", gives In.
            rule.Direction = direction == "Out" || direction == "Outbound" ? "Out" : "In";
            rule.Protocol = NormalizeProtocol(protocol);
            rule.Program = NormalizeProgram(program);
            // User and package are not trimmed; null becomes "", so Key and the comparisons never
            // see null.
            rule.User = user ?? "";
            rule.Package = package ?? "";
            return rule;
        }

        public static ScheduledRule RuleFromFirewall(FwRule rule)
        {
            // Null in gives null out; otherwise the live rule's identity fields go through the
            // same normalising as a stored line.
            return rule == null ? null : CreateRule(rule.Name, rule.Dir, rule.Protocol, rule.Program, rule.User, rule.Package);
        }

        // Same rule: same name (case ignored), same direction and protocol, the same program, user and package.
        public static bool RuleMatches(ScheduledRule schedule, FwRule rule)
        {
            // Program is normalised on both sides, so a stored %ProgramFiles% path equals the
            // expanded path the firewall reports. The live direction is Out only for exactly
            // "Out". Ports, addresses, action and enabled state take no part, so a port edited
            // elsewhere keeps the schedule.
            return schedule != null && rule != null
                && string.Equals(rule.Name ?? "", schedule.Name, StringComparison.OrdinalIgnoreCase)
                && (rule.Dir == "Out" ? "Out" : "In") == schedule.Direction
                && string.Equals(NormalizeProtocol(rule.Protocol), schedule.Protocol, StringComparison.OrdinalIgnoreCase)
                && string.Equals(NormalizeProgram(rule.Program), NormalizeProgram(schedule.Program), StringComparison.OrdinalIgnoreCase)
                && string.Equals(rule.User ?? "", schedule.User, StringComparison.OrdinalIgnoreCase)
                && string.Equals(rule.Package ?? "", schedule.Package, StringComparison.OrdinalIgnoreCase);
        }

        // The schedule's state at one moment: on/off, and the next switch moment (UTC) - null when the
        // schedule never switches (no days / a 24h window every day).

        // On at this instant (Utc)? No schedule = always on.
        public static bool IsInSchedule(WeeklySchedule schedule, DateTime utcTime, TimeZoneInfo zone)
        {
            // A null schedule counts as always on.
            if (schedule == null)
                return true;

            // SpecifyKind stamps the value as UTC without shifting it, since ConvertTimeFromUtc
            // rejects a Local-kind value; a Local or Unspecified time passed in is therefore read
            // as if it were UTC. A null zone falls back to the machine's local zone.
            DateTime utc = DateTime.SpecifyKind(utcTime, DateTimeKind.Utc);
            return schedule.IsActiveAt(TimeZoneInfo.ConvertTimeFromUtc(utc, zone ?? TimeZoneInfo.Local));
        }

        public static DateTime? NextSwitch(WeeklySchedule schedule, DateTime utcTime, TimeZoneInfo zone)
        {
            // No schedule means no switch moment at all.
            if (schedule == null)
                return null;

            // Truncates to the start of the current UTC minute, so candidates are whole minutes:
            // from 17:00:40 the first candidate is 17:01:00.
            DateTime minuteStart = new DateTime(utcTime.Ticks - utcTime.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            // The state at the exact instant given is the baseline; the first later whole minute
            // whose state differs is returned.
            bool onNow = IsInSchedule(schedule, utcTime, zone);

            // 8 * 24 * 60 = 11,520 one-minute steps, a full week even when a DST change shifts the
            // local clock. Example, CET zone, Mon-Fri 08:00-18:00: from Friday 17:00 UTC (19:00
            // local, off) across the autumn change, the first differing minute is Monday 08:00
            // local = 07:00 UTC.
            for (int minutes = 1; minutes <= 8 * 24 * 60; minutes++) // a week + the minutes that share "now"'s minute
            {
                DateTime candidate = minuteStart.AddMinutes(minutes);
                if (IsInSchedule(schedule, candidate, zone) != onNow)
                    return candidate;
            }

            // Reached when every minute of eight days has the same state: no day chosen, or a
            // window covering whole days every day.
            return null;
        }

        // The check's result: for every stored schedule, whether its rule has to be switched (and if not, why).
        public static List<RuleCheck> PlanChecks(List<ScheduledRule> schedules, List<FwRule> rules, DateTime utcNow, TimeZoneInfo zone, RuleState state)
        {
            // One RuleCheck per schedule, in input order; both lists must be non-null.
            List<RuleCheck> result = new List<RuleCheck>();

            foreach (ScheduledRule schedule in schedules)
            {
                RuleCheck check = new RuleCheck();
                check.Rule = schedule;

                // Several live rules can match one schedule; all are kept and switched together.
                check.Matches = rules.Where(rule => RuleMatches(schedule, rule)).ToList();
                result.Add(check);

                // An absent rule only updates the missing counter; IsOn and NeedsSwitch stay false
                // and its signature state is left as it was.
                if (check.Matches.Count == 0)
                {
                    int missing;
                    // TryGetValue leaves missing at 0 for an unseen key, so the first absence
                    // stores 1 and the second stores 2, which reaches MinMissedChecks.
                    state.MissingCounts.TryGetValue(schedule.Key, out missing);
                    state.MissingCounts[schedule.Key] = missing = missing + 1;
                    check.Missing = missing >= MinMissedChecks; // gone at two checks in a row -> forget (never at first sight)
                    continue;
                }

                // Finding the rule again drops its counter, so only absences in consecutive passes
                // add up.
                state.MissingCounts.Remove(schedule.Key);
                check.IsOn = IsInSchedule(schedule.Schedule, utcNow, zone);

                bool lastOn;
                // Keyed by Signature, which includes the schedule text: edited hours give an
                // unseen signature and an immediate switch. Example with Mon-Fri 08:00-18:00:
                // first pass on Saturday -> NeedsSwitch, IsOn false; a minute later -> nothing;
                // Monday 08:00 -> NeedsSwitch, IsOn true.
                bool seen = state.SignatureStates.TryGetValue(schedule.Signature, out lastOn);
                check.NeedsSwitch = !seen || lastOn != check.IsOn; // first sight -> switch once; then again only if the schedule decides a change
                // Recorded before the switch is attempted; ApplySchedules removes this entry again
                // when the switch throws.
                state.SignatureStates[schedule.Signature] = check.IsOn;
            }

            // Drops states for signatures no longer stored, such as an edited schedule's old text,
            // so the dictionary does not grow and returning to an old text counts as first sight.
            HashSet<string> signatures = new HashSet<string>(schedules.Select(schedule => schedule.Signature), StringComparer.Ordinal);
            foreach (string key in state.SignatureStates.Keys.Where(signature => !signatures.Contains(signature)).ToList())
            {
                state.SignatureStates.Remove(key);
            }

            // The same cleanup for counters of schedules that have left the list.
            HashSet<string> keys = new HashSet<string>(schedules.Select(schedule => schedule.Key), StringComparer.Ordinal);
            foreach (string key in state.MissingCounts.Keys.Where(missingKey => !keys.Contains(missingKey)).ToList())
            {
                state.MissingCounts.Remove(key);
            }

            return result;
        }

        // Single-line fields only.
        internal static string Clean(string text)
        {
            // Tab, CR and LF each become one space, so a field cannot add a column or a line.
            // Example: "Games\tconsole\r\n" is trimmed by CreateRule to "Games\tconsole" and
            // written as "Games console".
            return (text ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        // Null if rulehours.txt exists but cannot be read right now - never a reason to drop the schedules.
        public static List<ScheduledRule> LoadRules()
        {
            string[] lines;
            string error;

            // A failed read gives null instead of an empty list, so ApplySchedules, SaveRule and
            // RemoveRule can tell unreadable from empty and never rewrite or clear the file after
            // a failed read.
            if (!SettingsStore.TryReadLines(FilePath, false, out lines, out error))
                return null;

            List<ScheduledRule> list = new List<ScheduledRule>();

            // A successful read with no lines means no schedules.
            if (lines == null)
                return list;

            foreach (string line in lines)
            {
                // Blank lines and lines starting with '#', including the header WriteRules writes,
                // are skipped.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue; // a comment line

                // Columns are not trimmed here (CreateRule trims the name only); fewer than 7
                // columns or a blank name skips the line, and columns after the seventh are
                // ignored.
                string[] cols = line.Split('\t');
                if (cols.Length < 7 || cols[0].Trim().Length == 0)
                    continue;

                string why;
                // Unparsable hours such as "Mon 99:00-10:00" drop just that line; the reason text
                // is discarded.
                WeeklySchedule sched = WeeklySchedule.Parse(cols[6], out why);
                if (sched == null)
                    continue;

                ScheduledRule rule = CreateRule(cols[0], cols[1], cols[2], cols[3], cols[4], cols[5]);
                rule.Schedule = sched;

                // When two lines share a Key the first wins; later duplicates are not loaded and
                // disappear at the next write.
                if (!list.Any(known => known.Key == rule.Key))
                    list.Add(rule);
            }

            return list;
        }

        static bool WriteRules(List<ScheduledRule> rules)
        {
            // The header starts with '#', so LoadRules skips it when reading back.
            StringBuilder text = new StringBuilder("# Quametix: Hours of Use - rule <TAB> direction <TAB> protocol <TAB> program <TAB> user <TAB> app package <TAB> days + times (local time)\r\n");
            // Sorted by name ignoring case, then by Key, so the text depends only on the set of
            // schedules, not their list order. Every entry needs a Schedule, since its text fills
            // the last column.
            foreach (ScheduledRule rule in rules.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.Key, StringComparer.Ordinal))
            {
                // Direction is not cleaned because CreateRule only stores In or Out; the schedule
                // text is WeeklySchedule.ToString, the form Parse reads back.
                text.Append(string.Join("\t", new string[] { Clean(rule.Name), rule.Direction, Clean(rule.Protocol), Clean(rule.Program), Clean(rule.User), Clean(rule.Package), rule.Schedule.ToString() })).Append("\r\n");
            }

            string cause;
            // No mutex is taken here; SaveRule and RemoveRule call this while holding it.
            if (SettingsStore.TryWriteFile(FilePath, text.ToString(), out cause))
                return true;

            // A failed write is recorded with its cause and reported as false.
            SettingsStore.RecordSettingChange("rulehours.txt: not saved - " + cause);
            return false;
        }

        /// <summary>
        /// Shared by GetRules, FindRule and FindScheduleText; set to null after writes to force a
        /// reload.
        /// </summary>
        static List<ScheduledRule> cachedRules;
        static DateTime cachedAt = DateTime.MinValue;
        static readonly object cacheLock = new object();

        public static List<ScheduledRule> GetRules()
        {
            lock (cacheLock)
            {
                // Reloads when nothing is cached or the copy is over 3 seconds old, measured with
                // the real clock rather than NowProvider; an unreadable file is cached as an empty
                // list for that time.
                if (cachedRules == null || (DateTime.UtcNow - cachedAt).TotalSeconds > 3)
                {
                    cachedRules = LoadRules() ?? new List<ScheduledRule>();
                    cachedAt = DateTime.UtcNow;
                }

                // The same list object goes to every caller until the next reload, so callers must
                // not change it.
                return cachedRules;
            }
        }

        // The schedule of one rule, if it has one.
        public static ScheduledRule FindRule(FwRule rule, List<ScheduledRule> rules = null)
        {
            // The first matching schedule wins; when a list is given, neither the cache nor the
            // file is touched.
            return (rules ?? GetRules()).FirstOrDefault(schedule => RuleMatches(schedule, rule));
        }

        public static string FindScheduleText(FwRule rule, List<ScheduledRule> rules = null)
        {
            ScheduledRule found = FindRule(rule, rules);
            // Null means the rule has no schedule; otherwise the text is the form stored in the
            // file.
            return found == null ? null : found.Schedule.ToString();
        }

        // Under the schedules' mutex: attaches the schedule when it is given, removes it when it is null
        // (and the previous identity's one on a rename), and never writes the same text twice.
        public static bool SaveRule(ScheduledRule rule, WeeklySchedule schedule, ScheduledRule previous)
        {
            // Waits up to 10,000 ms for the mutex shared with other processes.
            SettingsStore.NamedMutexLock fileLock = SettingsStore.AcquireLock(MutexName, 10000);

            try
            {
                if (!fileLock.Acquired)
                {
                    SettingsStore.RecordSettingChange("rulehours.txt: not saved - locked by another Quametix process");
                    return false;
                }

                // Reloads from disk under the mutex instead of using the cache, so schedules saved
                // by another process meanwhile are kept.
                List<ScheduledRule> rules = LoadRules();
                if (rules == null)
                {
                    SettingsStore.RecordSettingChange("rulehours.txt: not saved - the file could not be read");
                    return false;
                }

                // A sorted snapshot of all signatures before the change, compared below to skip a
                // write when nothing differs.
                string before = string.Join("\n", rules.Select(item => item.Signature).OrderBy(signature => signature, StringComparer.Ordinal).ToArray());

                // On a rename the old identity's entry goes first, so the schedule moves to the
                // new name. Example: saving "RDP office" with previous "Remote Desktop" leaves
                // only "RDP office".
                if (previous != null)
                    rules.RemoveAll(item => item.Key == previous.Key);

                // Any entry for the rule itself is replaced, so one Key never appears twice.
                rules.RemoveAll(item => item.Key == rule.Key);

                // A null schedule means the rule applies always and the entry is only removed;
                // otherwise the caller's rule object gets the schedule assigned.
                if (schedule != null)
                {
                    rule.Schedule = schedule;
                    rules.Add(rule);
                }

                // The same signatures mean the same file content, so the write and the settings
                // log entry are skipped and the call reports success.
                if (string.Join("\n", rules.Select(item => item.Signature).OrderBy(signature => signature, StringComparer.Ordinal).ToArray()) == before)
                    return true;

                bool saved = WriteRules(rules);
                if (saved)
                {
                    SettingsStore.RecordSettingChange(schedule != null
                        ? "rule " + rule.Shown + ": Hours of Use " + schedule
                        : "rule " + rule.Shown + " applies always (no Hours of Use)");

                    // Clears the cache so GetRules sees the new file in this process at once; a
                    // failed write leaves the cache as it was.
                    lock (cacheLock) cachedRules = null;
                }

                return saved;
            }
            finally
            {
                // The lock object is disposed whether or not the mutex was acquired.
                if (fileLock != null)
                    ((IDisposable)fileLock).Dispose();
            }
        }

        // Drops the schedule of a rule that is gone. False when the file could not be locked, read or written.
        static bool RemoveRule(ScheduledRule rule)
        {
            // The same 10-second wait as SaveRule; when the lock is not acquired, false comes back
            // and ApplySchedules logs nothing.
            SettingsStore.NamedMutexLock fileLock = SettingsStore.AcquireLock(MutexName, 10000);

            try
            {
                if (!fileLock.Acquired)
                    return false;

                List<ScheduledRule> rules = LoadRules();
                if (rules == null)
                    return false;

                // Nothing to remove counts as success without a write.
                if (rules.RemoveAll(item => item.Key == rule.Key) == 0)
                    return true;

                bool saved = WriteRules(rules);

                // Cleared even after a failed write, so the next GetRules reads whatever is on
                // disk.
                lock (cacheLock) cachedRules = null;

                return saved;
            }
            finally
            {
                if (fileLock != null)
                    ((IDisposable)fileLock).Dispose();
            }
        }

        public static int RunCheck(Action<string> log) // one pass - one at a time (two passes must not both switch)
        {
            // Atomically marks a pass as running; a call that finds one in progress returns 0 at
            // once instead of waiting.
            if (Interlocked.Exchange(ref running, 1) == 1)
                return 0;

            try
            {
                // A null log becomes a no-op so the pass can log unconditionally.
                Action<string> write = log ?? delegate(string line) { };
                // Every RunCheck uses passState, so verdicts and missing counts carry over between
                // calls.
                return ApplySchedules(write, passState);
            }
            finally
            {
                // Reset in finally so an exception inside a pass does not block every later pass.
                Interlocked.Exchange(ref running, 0);
            }
        }

        /// <summary>
        /// State kept across passes; also the lock object guarding currentEntries.
        /// </summary>
        private static readonly RuleState passState = new RuleState();
        /// <summary>
        /// Schedules and their live rules from the last pass, replaced as a whole by ApplySchedules
        /// and read by CheckAttempt under lock(passState).
        /// </summary>
        private static List<ScheduleEntry> currentEntries = new List<ScheduleEntry>();
        /// <summary>
        /// 0 = idle, 1 = a pass running; only touched through Interlocked.Exchange.
        /// </summary>
        static int running;
        /// <summary>
        /// Time of the last alert per schedule Key, guarded by locking this dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, DateTime> lastAlerts = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        internal static int ApplySchedules(Action<string> log, RuleState state) // one pass (state: explicit for the selftest)
        {
            List<ScheduledRule> schedules = LoadRules();
            if (schedules == null)
                return 0; // unreadable (being rewritten) - try again at the next pass

            // With no schedules the published entries are cleared, so no alert can match a
            // schedule that no longer exists.
            if (schedules.Count == 0)
            {
                lock (passState) currentEntries = new List<ScheduleEntry>();
                return 0;
            }

            // Fetched only when there is something to check.
            List<FwRule> rules = RulesProvider();
            if (rules == null || rules.Count == 0)
                return 0; // firewall API not answering right now - nothing may be removed or switched on that

            int result = 0;
            List<ScheduleEntry> fresh = new List<ScheduleEntry>();
            // Now and zone come from the delegates once, so every schedule in the pass is judged
            // at the same instant.
            foreach (RuleCheck check in PlanChecks(schedules, rules, NowProvider(), TimeZoneProvider(), state))
            {
                // Missing is only set after MinMissedChecks consecutive absences.
                if (check.Missing) // the rule is gone
                {
                    // The log line appears only when removal succeeded; a lock or file failure
                    // stays silent.
                    if (RemoveRule(check.Rule))
                        log("Hours of Use: the rule " + check.Rule.Shown + " no longer exists - its schedule (" + check.Rule.Schedule + ") was removed");

                    // The counter is dropped either way, so after a failed removal the rule must
                    // be absent for two more passes before another attempt.
                    state.MissingCounts.Remove(check.Rule.Key);
                    continue;
                }

                // Absent for fewer passes than MinMissedChecks: nothing is switched and the
                // schedule is left out of this pass's entries, so it raises no alerts.
                if (check.Matches.Count == 0)
                    continue; // gone for one check only - the editor may rename the rule

                // Every schedule with at least one live rule is published for alert checks,
                // whether or not it is switched now.
                ScheduleEntry item = new ScheduleEntry();
                item.Rule = check.Rule;
                item.Matches = check.Matches;
                fresh.Add(item);

                if (!check.NeedsSwitch)
                    continue; // already as the schedule wants

                try
                {
                    // A count of 0 writes no log line but is not a failure, so the recorded
                    // verdict stays and the switch is not repeated.
                    int switched = RuleSwitch(check.Rule, check.IsOn);
                    result += switched;
                    if (switched > 0)
                        log("Hours of Use: rule " + check.Rule.Shown + " switched " + (check.IsOn ? "ON - within" : "OFF - outside") + " its hours (" + check.Rule.Schedule + ")");
                }
                catch (Exception ex)
                {
                    // Without the signature, the next pass sees first sight and sets NeedsSwitch
                    // again.
                    state.SignatureStates.Remove(check.Rule.Signature); // another try at the next check
                    log("Hours of Use: rule " + check.Rule.Shown + " could not be switched " + (check.IsOn ? "on" : "off") + " - " + ex.Message + " (tried again in " + RetryIntervalSeconds + " s)");
                }
            }

            // Published only after the loop, so CheckAttempt sees either the previous entries or
            // the complete new list.
            lock (passState) currentEntries = fresh;

            return result;
        }

        static int SwitchRule(ScheduledRule rule, bool on) // the number of rules changed
        {
            int number;
            // SetEnabledByName gets the rule name and a filter; only candidates passing the filter
            // are changed, and their number comes back in number.
            string problem = FirewallHelper.SetEnabledByName(rule.Name, delegate(FwRule candidate)
            {
                // Besides the identity match, switching ON skips an outbound allow rule for which
                // OutboundGuard.IsLsass holds and OutboundGuard.LanScopeOnly does not, unless
                // FirewallHelper.IsTtkRule accepts it; switching OFF is never filtered this way.
                return RuleMatches(rule, candidate)
                    && (!(on && candidate.Action == "Allow" && candidate.Dir == "Out" && OutboundGuard.IsLsass(candidate.Program) && !OutboundGuard.LanScopeOnly(candidate.RemoteIp))
                        || FirewallHelper.IsTtkRule(candidate));
            }, on, out number);
            // A non-null problem text becomes an exception, which ApplySchedules catches, logs and
            // retries on the next pass.
            if (problem != null) throw new Exception(problem);
            return number;
        }

        public static bool PortInList(string ports, int port)
        {
            // Port 0 or below, an empty list or exactly "Any" gives false, so an allow rule open
            // on every port never matches one port.
            if (port <= 0 || string.IsNullOrEmpty(ports) || ports == "Any")
                return false;

            // Comma-separated parts are trimmed; "a-b" is an inclusive range, anything else must
            // equal the port. Example "80,443,8000-8080" with 8080: 80 and 443 fail, 8000-8080
            // holds it -> true.
            string[] parts = ports.Split(',');
            int index = 0;

            while (index < parts.Length)
            {
                string part = parts[index].Trim();
                // dash > 0 keeps a leading dash from being read as a range; a part whose halves do
                // not both parse falls to the single-number test.
                int dash = part.IndexOf('-');
                int from, to;
                if (dash > 0 && int.TryParse(part.Substring(0, dash), out from) && int.TryParse(part.Substring(dash + 1), out to))
                {
                    if (port >= from && port <= to)
                    {
                        return true;
                    }
                }
                else if (int.TryParse(part, out from) && from == port)
                {
                    return true;
                }

                index++;
            }

            return false;
        }

        // A rule's remote addresses vs. a connection's: "Any"/empty = every address, "LocalSubnet" = a private address.
        static bool AddressMatches(string ruleAddresses, string address)
        {
            string text = (ruleAddresses ?? "").Trim();
            // Empty, "Any" in any case, or "*" admits every address.
            if (text.Length == 0 || text.Equals("Any", StringComparison.OrdinalIgnoreCase) || text == "*")
            {
                return true;
            }

            // "LocalSubnet" anywhere in the list admits a private address; for other addresses the
            // whole list still goes to the check below.
            if (text.IndexOf("LocalSubnet", StringComparison.OrdinalIgnoreCase) >= 0 && NetworkInfo.IsPrivateAddress(address))
            {
                return true;
            }

            // Single addresses, ranges and CIDR blocks are left to
            // ApprovalStore.AddressInAllowList; an exception there counts as no match.
            try
            {
                return ApprovalStore.AddressInAllowList(text, address);
            }
            catch
            {
                return false;
            }
        }

        // Did a connection attempt hit a scheduled inbound allow rule outside its hours?
        // result: the alert description, or null.
        internal static string DescribeAttempt(IList<ScheduledRule> schedules, IList<FwRule> rules, string address, string protocol, int port, DateTime utcNow, TimeZoneInfo zone, bool alertsOn, Dictionary<string, DateTime> alertTimes, out ScheduledRule matched)
        {
            // matched stays null whenever null is returned.
            matched = null;
            // Alerts off, no address, a port of 0 or below, or a null list ends here without
            // recording anything.
            if (!alertsOn || string.IsNullOrEmpty(address) || port <= 0 || schedules == null || rules == null)
                return null;

            foreach (ScheduledRule schedule in schedules)
            {
                // Only inbound schedules currently outside their hours can produce an alert.
                if (schedule.Direction != "In" || IsInSchedule(schedule.Schedule, utcNow, zone))
                    continue; // outbound, or inside the hours

                // The live rule must match the schedule, be an Allow rule, have protocol "Any" or
                // the attempt's protocol (its own text, not normalised), hold the port in its
                // local ports and admit the address.
                FwRule rule = rules.FirstOrDefault(delegate(FwRule candidate)
                {
                    return RuleMatches(schedule, candidate)
                        && candidate.Action == "Allow"
                        && (candidate.Protocol == "Any" || string.Equals(candidate.Protocol, protocol, StringComparison.OrdinalIgnoreCase))
                        && PortInList(candidate.LocalPort, port)
                        && AddressMatches(candidate.RemoteIp, address);
                });
                if (rule == null)
                    continue;

                DateTime lastAlert;
                // Checked per schedule Key; an attempt under 60 minutes after the last alert ends
                // the search with null. Example: alert at 10:00, attempt at 10:30 -> null, at
                // 11:01 -> text again.
                if (alertTimes.TryGetValue(schedule.Key, out lastAlert) && (utcNow - lastAlert).TotalMinutes < AlertIntervalMinutes)
                    return null; // at most one alert per rule per hour

                // Recorded before the text is built, so the hour counts from this alert; this
                // method writes alertTimes, so callers must serialise access to it.
                alertTimes[schedule.Key] = utcNow;
                matched = schedule;

                // the service name from the port label, else the rule's name + the port
                string label = ProtectionEngine.PortLabel(port);
                // When the label contains a space, the part after the first space names the
                // service, giving "RDP (3389)" for port 3389; otherwise the rule's quoted name and
                // the port are used.
                int space = label.IndexOf(' ');
                string service = space > 0 ? label.Substring(space + 1) + " (" + port + ")" : "\"" + schedule.Name + "\" (port " + port + ")";
                return "Connection to " + service + " outside its allowed hours (" + schedule.Schedule + ") from " + address;
            }

            return null;
        }

        static void CheckAttempt(string address, string protocol, int port, string detail)
        {
            List<ScheduleEntry> entries;
            // The reference is copied under the lock and used outside it; a published list is
            // replaced, not changed.
            lock (passState) entries = currentEntries;
            // No entries or no alert feature: return before building lists or touching lastAlerts.
            if (entries.Count == 0 || !AlertsEnabled())
                return;

            string text;
            ScheduledRule matched;

            // lastAlerts stays locked for the whole call because DescribeAttempt reads and writes
            // it; all entries' live rules are flattened into one list, and RuleMatches picks the
            // right ones per schedule.
            lock (lastAlerts)
                text = DescribeAttempt(entries.Select(entry => entry.Rule).ToList(), entries.SelectMany(entry => entry.Matches).ToList(), address, protocol, port, NowProvider(), TimeZoneProvider(), true, lastAlerts, out matched);

            if (text == null)
                return;

            // matched is always set when text is not null; Hours notes that the times are local.
            AlertSink(text, new Dictionary<string, string> { { "Address", address }, { "Rule", matched.Name }, { "Port", port.ToString(CultureInfo.InvariantCulture) }, { "Hours", matched.Schedule + " (local time)" }, { "Detail", detail } });
        }

        public static void OnFirewallEvent(FwEvent firewallEvent)
        {
            // Only inbound events that were not allowed and have a null Kind count; outbound
            // packets and allowed traffic never raise an alert.
            if (firewallEvent == null || firewallEvent.Kind != null || firewallEvent.Direction != "Inbound" || firewallEvent.Action == "Allowed")
                return;

            // The event's source address and destination port are the attempt; its protocol is
            // passed on as reported.
            CheckAttempt(firewallEvent.SrcIp, firewallEvent.Protocol, firewallEvent.DstPort, "blocked connection attempt");
        }

        // The known services' logins -> which port they came in on (a failed try == an arriving connection).
        public static int WellKnownPort(string service)
        {
            // Matched by prefix, ignoring case, so "SSH IPv6" gives 22; any other service gives 0.
            string text = service ?? "";
            if (text.StartsWith("RDP", StringComparison.OrdinalIgnoreCase))
            {
                return 3389;
            }

            if (text.StartsWith("SSH", StringComparison.OrdinalIgnoreCase))
            {
                return 22;
            }

            if (text.StartsWith("FTP", StringComparison.OrdinalIgnoreCase))
            {
                return 21;
            }

            return 0;
        }

        public static void OnLoginFailure(LoginFailure failure)
        {
            if (failure == null)
                return;

            // A service without a fixed port has nothing to match against a rule's ports, so it is
            // dropped.
            int port = WellKnownPort(failure.Service);
            if (port == 0)
                return;

            // Such a login counts as a TCP connection to the well-known port.
            CheckAttempt(failure.Ip, "TCP", port, "failed login (" + failure.Service + ")");
        }

        // Whether a rule is open right now (what the service would set it to) + when the next switch happens.
        public static string BuildStatusReport()
        {
            // Reads the file and then the real firewall, clock and local zone directly, not
            // through the delegates or cache; nothing is switched or stored.
            List<ScheduledRule> schedules = LoadRules();
            if (schedules == null)
                return "rulehours.txt could not be read.";

            if (schedules.Count == 0)
                return "No rule has Hours of Use. (Rule editor > Restrictions > Hours of Use > Limited hours.)";

            // A null answer from the firewall shows every schedule as rule not found.
            List<FwRule> rules = FirewallHelper.GetAllRules() ?? new List<FwRule>();
            DateTime utcNow = DateTime.UtcNow;
            TimeZoneInfo zone = TimeZoneInfo.Local;
            StringBuilder report = new StringBuilder("Hours of Use - the protection service switches these rules on within their hours and off outside them (local time of this computer, time zone " + zone.Id + "; checked every " + 30 + " s; switched at the window boundaries and at the service start - a rule switched by hand stays so until the next boundary).\n");
            foreach (ScheduledRule schedule in schedules)
            {
                List<FwRule> list = rules.Where(rule => RuleMatches(schedule, rule)).ToList();
                bool on = IsInSchedule(schedule.Schedule, utcNow, zone);
                DateTime? next = NextSwitch(schedule.Schedule, utcNow, zone);

                // Per schedule: the verdict now, whether its live rules are all "Yes" (on), none
                // (off) or mixed (partly on), their count when several match, and the next switch
                // in UTC when NextSwitch finds one.
                report.AppendLine("- " + schedule.Shown + ": " + schedule.Schedule + " -> should be " + (on ? "ON" : "OFF") + " now"
                    + (list.Count == 0
                        ? "; RULE NOT FOUND (the schedule is removed at the next checks)"
                        : "; rule is " + (list.All(rule => rule.Enabled == "Yes") ? "on" : (list.All(rule => rule.Enabled != "Yes") ? "off" : "partly on")) + (list.Count > 1 ? " (" + list.Count + " rules)" : ""))
                    + (next.HasValue ? "; next switch " + DateTimeConvert.FormatIsoUtc(next.Value) + " UTC" : ""));
            }

            // Alert availability follows the "server" feature, the same check AlertsEnabled makes
            // by default.
            report.AppendLine("Pro: an alert (Security > Alerts & reporting > Alerts) when someone tries to connect to a scheduled inbound allow rule's port outside its hours - " + (LicenseManager.HasFeature("server") ? "active." : "not in this plan."));
            return report.ToString();
        }

        // Self test with a fake clock, time zone, firewall, licence and alert sink in a temporary folder;
        // the results go to quametix-selftest-schedule.txt in the temp folder. Returns the number of failures.
        public static int RunSelfTest()
        {
            StringBuilder output = new StringBuilder();
            int failures = 0;
            // Each check appends a PASS or FAIL line; the failure count is the method's result.
            Action<bool, string> check = delegate(bool ok, string message)
            {
                if (!ok) failures++;

                output.AppendLine((ok ? "PASS  " : "FAIL  ") + message);
            };

            // Every replaceable delegate, the folder and the published entries are saved and
            // restored in finally, so a failed test leaves the running service as it was.
            string savedFolder = StateFolder;
            Func<DateTime> savedNow = NowProvider;
            Func<TimeZoneInfo> savedZone = TimeZoneProvider;
            Func<List<FwRule>> savedRules = RulesProvider;
            Func<ScheduledRule, bool, int> savedSwitch = RuleSwitch;
            Func<bool> savedAlertsEnabled = AlertsEnabled;
            Action<string, Dictionary<string, string>> savedSink = AlertSink;
            List<ScheduleEntry> savedEntries = currentEntries;

            // A GUID-named folder keeps test files apart from the real rulehours.txt.
            string temp = Path.Combine(Path.GetTempPath(), "quametix-schedule-" + Guid.NewGuid().ToString("N"));

            try
            {
                Directory.CreateDirectory(temp);
                StateFolder = temp;

                lock (cacheLock) cachedRules = null; // LoadRules() must read the files written here, not the real cache

                #region Schedule text -> schedule, and back

                // Builds an Unspecified-kind local clock time, the form IsActiveAt is called with.
                Func<int, int, int, int, int, DateTime> local = delegate(int year, int month, int day, int hour, int minute) { return new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Unspecified); };

                string why;
                // Five days give DayMask 31 (five bits set), and the window is stored in minutes,
                // 480 to 1080.
                WeeklySchedule schedule = WeeklySchedule.Parse("Mon-Fri 08:00-18:00", out why);
                check(schedule != null && schedule.DayMask == 31 && schedule.Ranges.Count == 1 && schedule.Ranges[0][0] == 8 * 60 && schedule.Ranges[0][1] == 18 * 60 && schedule.ToString() == "Mon-Fri 08:00-18:00", "parse + text: Mon-Fri 08:00-18:00 (" + (schedule == null ? why : schedule.ToString()) + ")");

                schedule = WeeklySchedule.Parse("mon,wed,friday 8-12, 13.30-17h", out why);
                check(schedule != null && schedule.ToString() == "Mon,Wed,Fri 08:00-12:00, 13:30-17:00", "lenient input: mon,wed,friday 8-12, 13.30-17h -> " + (schedule == null ? why : schedule.ToString()));

                schedule = WeeklySchedule.Parse("every day 22:00-06:00", out why);
                check(schedule != null && schedule.DayMask == 127 && schedule.ToString() == "every day 22:00-06:00", "every day, over midnight -> " + (schedule == null ? why : schedule.ToString()));

                schedule = WeeklySchedule.Parse("Sat,Sun 00:00-24:00", out why);
                check(schedule != null && schedule.ToString() == "Sat,Sun 00:00-24:00" && schedule.Ranges[0][1] == 24 * 60, "two days + the whole day (24:00) -> " + (schedule == null ? why : schedule.ToString()));

                schedule = WeeklySchedule.Parse("Fri-Mon 20:00-23:00", out why);
                // A day range wrapping past Sunday is stored as a day set and printed in week
                // order.
                check(schedule != null && schedule.ToString() == "Mon,Fri-Sun 20:00-23:00", "a day range over the week end (Fri-Mon) -> " + (schedule == null ? why : schedule.ToString()));

                // Each must be refused with a reason: empty, no hours, no days, an empty window,
                // an unknown day, hours past 24, a stray number, a start at 24:00, minutes over
                // 59.
                foreach (string refused in new string[] { "", "Mon-Fri", "08:00-18:00", "Mon-Fri 08:00-08:00", "Xyz 08:00-10:00", "Mon 25:00-26:00", "Mon 08:00-18:00, 7", "Mon 24:00-06:00", "Mon 08:61-09:00" })
                {
                    check(WeeklySchedule.Parse(refused, out why) == null && why != null, "refused: \"" + refused + "\" - " + why);
                }

                check(WeeklySchedule.ParseRanges("", out why) == null && why != null, "no time at all: refused");

                #endregion

                #region The window as a clock hour

                schedule = WeeklySchedule.Parse("Mon-Fri 08:00-18:00", out why);
                // The end minute is exclusive: 08:00 on, 18:00 off.
                check(!schedule.IsActiveAt(local(2026, 11, 2, 7, 59)) && schedule.IsActiveAt(local(2026, 11, 2, 8, 0)) && schedule.IsActiveAt(local(2026, 11, 2, 17, 59)) && !schedule.IsActiveAt(local(2026, 11, 2, 18, 0)), "Mon 07:59 off, 08:00 on, 17:59 on, 18:00 off (end is exclusive)");
                check(!schedule.IsActiveAt(local(2026, 11, 7, 10, 0)) && !schedule.IsActiveAt(local(2026, 11, 8, 12, 0)) && schedule.IsActiveAt(local(2026, 11, 6, 12, 0)), "Sat / Sun off, Fri on");

                // A window past midnight belongs to its start day: Friday 22:00 to Saturday 06:00,
                // not Thursday night into Friday.
                schedule = WeeklySchedule.Parse("Fri 22:00-06:00", out why);
                check(!schedule.IsActiveAt(local(2026, 11, 6, 21, 59)) && schedule.IsActiveAt(local(2026, 11, 6, 22, 0)) && schedule.IsActiveAt(local(2026, 11, 7, 0, 0)) && schedule.IsActiveAt(local(2026, 11, 7, 5, 59)) && !schedule.IsActiveAt(local(2026, 11, 7, 6, 0)), "over midnight: Fri 21:59 off, 22:00 on, Sat 00:00 + 05:59 on, 06:00 off");
                check(!schedule.IsActiveAt(local(2026, 11, 6, 3, 0)) && !schedule.IsActiveAt(local(2026, 11, 7, 23, 0)), "over midnight: the window belongs to its start day (Fri 03:00 off - Thu is not chosen; Sat 23:00 off)");

                schedule = WeeklySchedule.Parse("Sun 22:00-06:00", out why);
                check(schedule.IsActiveAt(local(2026, 11, 9, 1, 0)) && !schedule.IsActiveAt(local(2026, 11, 2, 23, 0)), "over midnight across the week end: Sun 22:00 -> Mon 06:00 (Mon 01:00 on, Mon 23:00 off)");

                schedule = WeeklySchedule.Parse("Mon 00:00-24:00", out why);
                check(schedule.IsActiveAt(local(2026, 11, 2, 0, 0)) && schedule.IsActiveAt(local(2026, 11, 2, 23, 59)) && !schedule.IsActiveAt(local(2026, 11, 3, 0, 0)) && !schedule.IsActiveAt(local(2026, 11, 1, 23, 59)), "day boundaries: Mon 00:00-24:00 = Mon 00:00 .. 23:59, not Sun 23:59 / Tue 00:00");

                schedule = WeeklySchedule.Parse("Mon-Fri 08:00-12:00, 13:00-17:00", out why);
                check(schedule.IsActiveAt(local(2026, 11, 3, 9, 0)) && !schedule.IsActiveAt(local(2026, 11, 3, 12, 30)) && schedule.IsActiveAt(local(2026, 11, 3, 16, 59)), "two windows a day (lunch break off)");

                // Built directly because Parse refuses a schedule with no day; it must never be
                // active.
                WeeklySchedule noDay = new WeeklySchedule { DayMask = 0, Ranges = new List<int[]> { new int[] { 0, 24 * 60 } } };
                check(Enumerable.Range(0, 7 * 24).All(offset => !noDay.IsActiveAt(local(2026, 11, 2, 0, 0).AddHours(offset))) && noDay.DaysText == "no day", "no day chosen: never on (and the editor / parser refuse it)");

                // UTC+1 with summer time from the last Sunday of March 02:00 to the last Sunday of
                // October 03:00 (week 5 = last), so DST cases do not depend on the machine's zone.
                TimeZoneInfo testZone = TimeZoneInfo.CreateCustomTimeZone("Quametix test CET", TimeSpan.FromHours(1), "CET test", "CET", "CEST", new TimeZoneInfo.AdjustmentRule[]
                {
                    TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(new DateTime(2000, 1, 1), new DateTime(2099, 12, 31), TimeSpan.FromHours(1), TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 5, DayOfWeek.Sunday), TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday))
                });

                Func<int, int, int, int, int, DateTime> utc = delegate(int year, int month, int day, int hour, int minute) { return new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Utc); };

                schedule = WeeklySchedule.Parse("every day 08:00-18:00", out why);
                // Across the spring change the same UTC time is 07:30 before and 08:30 after, so
                // the window follows the local clock.
                check(!IsInSchedule(schedule, utc(2026, 3, 28, 6, 30), testZone) && IsInSchedule(schedule, utc(2026, 3, 29, 6, 30), testZone), "spring 2026-03-29: 06:30 UTC is 07:30 (off) the day before, 08:30 CEST (on) on the switch day");
                check(IsInSchedule(schedule, utc(2026, 3, 28, 16, 30), testZone) && !IsInSchedule(schedule, utc(2026, 3, 29, 16, 30), testZone), "spring: 16:30 UTC is 17:30 (on) before, 18:30 CEST (off) after - the switch follows the clock");
                check(IsInSchedule(schedule, utc(2026, 10, 24, 6, 30), testZone) && !IsInSchedule(schedule, utc(2026, 10, 25, 6, 30), testZone) && IsInSchedule(schedule, utc(2026, 10, 25, 7, 0), testZone), "autumn 2026-10-25: 06:30 UTC is 08:30 CEST (on) the day before, 07:30 CET (off) on the switch day, 07:00 UTC = 08:00 CET on");

                WeeklySchedule repeatedHour = WeeklySchedule.Parse("Sun 02:00-03:00", out why);
                // In the repeated autumn hour the local window 02:00-03:00 happens twice and is on
                // both times.
                check(IsInSchedule(repeatedHour, utc(2026, 10, 25, 0, 30), testZone) && IsInSchedule(repeatedHour, utc(2026, 10, 25, 1, 30), testZone) && !IsInSchedule(repeatedHour, utc(2026, 10, 25, 2, 30), testZone), "autumn: the repeated hour 02:00-03:00 is on both times (00:30 + 01:30 UTC), 03:30 CET off");
                // The skipped spring hour never exists, so that window is never on that night.
                check(!IsInSchedule(repeatedHour, utc(2026, 3, 29, 0, 59), testZone) && !IsInSchedule(repeatedHour, utc(2026, 3, 29, 1, 0), testZone), "spring: 02:00-03:00 does not exist that night - never on (01:59 CET, then 03:00 CEST)");

                WeeklySchedule aroundGap = WeeklySchedule.Parse("every day 01:00-04:00", out why);
                check(IsInSchedule(aroundGap, utc(2026, 3, 29, 0, 30), testZone) && IsInSchedule(aroundGap, utc(2026, 3, 29, 1, 30), testZone) && !IsInSchedule(aroundGap, utc(2026, 3, 29, 2, 0), testZone), "spring: 01:00-04:00 around the gap - 01:30 CET on, 03:30 CEST on, 04:00 CEST off");

                WeeklySchedule overMidnight = WeeklySchedule.Parse("Sat 22:00-06:00", out why);
                check(IsInSchedule(overMidnight, utc(2026, 10, 25, 4, 30), testZone) && !IsInSchedule(overMidnight, utc(2026, 10, 25, 5, 0), testZone) && IsInSchedule(overMidnight, utc(2026, 3, 29, 3, 30), testZone) && !IsInSchedule(overMidnight, utc(2026, 3, 29, 4, 0), testZone), "over midnight on the switch nights: Sat 22:00 - Sun 06:00 local ends 05:00 UTC in October, 04:00 UTC in March");

                WeeklySchedule workweek = WeeklySchedule.Parse("Mon-Fri 08:00-18:00", out why);
                // Across a weekend with a DST change the next switch moves by an hour in UTC.
                DateTime? next = NextSwitch(workweek, utc(2026, 10, 23, 17, 0), testZone);
                check(next.HasValue && next.Value == utc(2026, 10, 26, 7, 0), "next switch over a DST week end: Fri 19:00 CEST -> Mon 08:00 CET = 07:00 UTC (" + (next.HasValue ? DateTimeConvert.FormatIsoUtc(next.Value) : "none") + ")");
                next = NextSwitch(workweek, utc(2026, 3, 27, 18, 0), testZone);
                check(next.HasValue && next.Value == utc(2026, 3, 30, 6, 0), "next switch, spring: Fri 19:00 CET -> Mon 08:00 CEST = 06:00 UTC (" + (next.HasValue ? DateTimeConvert.FormatIsoUtc(next.Value) : "none") + ")");

                check(!NextSwitch(WeeklySchedule.Parse("every day 00:00-24:00", out why), utc(2026, 11, 2, 12, 0), testZone).HasValue, "always on: no next switch");

                // The system zone may be absent; then this comparison is skipped.
                TimeZoneInfo westEurope = null;
                try
                {
                    westEurope = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");
                }
                catch
                {
                }

                if (westEurope != null)
                {
                    check(IsInSchedule(schedule, utc(2026, 3, 29, 6, 30), westEurope) && !IsInSchedule(schedule, utc(2026, 10, 25, 6, 30), westEurope), "Windows' own W. Europe time zone agrees on both switch days");
                }

                #endregion

                #region Identity, lines in a file

                // Builds a live rule with fixed addresses, profiles and an empty package; only the
                // given fields vary.
                Func<string, string, string, string, string, string, string, string, FwRule> fakeRule = delegate(string name, string direction, string protocol, string localPort, string program, string user, string enabled, string action)
                {
                    FwRule rule = new FwRule();
                    rule.Name = name;
                    rule.Dir = direction;
                    rule.Protocol = protocol;
                    rule.LocalPort = localPort;
                    rule.RemotePort = "Any";
                    rule.LocalIp = "Any";
                    rule.RemoteIp = "Any";
                    rule.Profiles = "Domain,Private,Public";
                    rule.Program = program;
                    rule.User = user;
                    rule.Package = "";
                    rule.Enabled = enabled;
                    rule.Action = action;
                    return rule;
                };

                // Stored "tcp" and live "TCP" match after normalising.
                FwRule rdpRule = fakeRule("Remote Desktop", "In", "TCP", "3389", null, "", "Yes", "Allow");
                ScheduledRule rdp = CreateRule("Remote Desktop", "In", "tcp", "", "", "");
                check(RuleMatches(rdp, rdpRule) && NormalizeProtocol("6") == "TCP" && NormalizeProtocol("udp") == "UDP" && NormalizeProtocol("50") == "50" && NormalizeProtocol("any") == "Any" && NormalizeProtocol("icmpv6") == "ICMPv6", "identity: name + direction + protocol (netsh tcp = TCP, 6 = TCP, 50 stays 50)");
                check(!RuleMatches(rdp, fakeRule("Remote Desktop", "In", "UDP", "3389", null, "", "Yes", "Allow")) && !RuleMatches(rdp, fakeRule("Remote Desktop", "Out", "TCP", "3389", null, "", "Yes", "Allow")), "the UDP / outbound rule of the same name is not scheduled with it");
                check(RuleMatches(rdp, fakeRule("Remote Desktop", "In", "TCP", "3390", null, "", "Yes", "Allow")), "a port changed elsewhere keeps the schedule (ports are not the identity)");

                ScheduledRule spotify = CreateRule("Spotify", "In", "TCP", "%ProgramFiles%\\Spotify\\Spotify.exe", "PC\\anna", "");
                // The stored program uses an environment variable and other case, and the user
                // differs only in case.
                check(RuleMatches(spotify, fakeRule("Spotify", "In", "TCP", "Any", Environment.ExpandEnvironmentVariables("%ProgramFiles%\\SPOTIFY\\spotify.exe"), "pc\\Anna", "Yes", "Allow")), "program: environment variables and case do not matter");
                check(!RuleMatches(spotify, fakeRule("Spotify", "In", "TCP", "Any", Environment.ExpandEnvironmentVariables("%ProgramFiles%\\Spotify\\Spotify.exe"), "PC\\ben", "Yes", "Allow")), "per-user copy of another user: not scheduled (only the copy the user edited)");

                WeeklySchedule officeHours = WeeklySchedule.Parse("Mon-Fri 08:00-18:00", out why);
                // These saves go to the temp folder; the second name's tab and line break are
                // turned into spaces.
                check(SaveRule(CreateRule("Remote Desktop", "In", "TCP", "", "", ""), officeHours, null), "saved");
                check(SaveRule(CreateRule("Games\tconsole\r\n", "Out", "Any", "C:\\Games\\game.exe", "", ""), WeeklySchedule.Parse("every day 22:00-06:00", out why), null), "a second one (tab / line break in the name are cleaned)");

                List<ScheduledRule> stored = LoadRules();
                check(stored != null && stored.Count == 2
                    && stored.Any(item => item.Name == "Remote Desktop" && item.Schedule.ToString() == "Mon-Fri 08:00-18:00")
                    && stored.Any(item => item.Name == "Games console" && item.Direction == "Out" && item.Program == "C:\\Games\\game.exe"), "read back: both, with identity + plan");

                check(File.ReadAllText(Path.Combine(temp, "rulehours.txt")).StartsWith("# Quametix: Hours of Use") && File.Exists(Path.Combine(temp, "rulehours.txt")), "rulehours.txt with its header line");

                // Adds a line with too few columns and one with invalid hours; both must be
                // skipped.
                File.AppendAllText(Path.Combine(temp, "rulehours.txt"), "broken line\r\nX\tIn\tTCP\t\t\t\tMon 99:00-10:00\r\n");
                check(LoadRules().Count == 2, "broken lines are ignored");

                // Rename: the previous identity is removed and the new one added in one save.
                check(SaveRule(CreateRule("RDP office", "In", "TCP", "", "", ""), officeHours, CreateRule("Remote Desktop", "In", "TCP", "", "", ""))
                    && LoadRules().Count(item => item.Name == "RDP office") == 1
                    && !LoadRules().Any(item => item.Name == "Remote Desktop"), "rename in the editor: the schedule moves to the new name");
                check(SaveRule(CreateRule("RDP office", "In", "TCP", "", "", ""), null, null) && LoadRules().Count == 1, "Rule applies always: the schedule is removed");

                // Makes FindRule and FindScheduleText, given no list, read the current temp file.
                lock (cacheLock) cachedRules = null;

                // The games schedule is found although the live rule is a Block with a differently
                // cased program path.
                check(FindRule(fakeRule("Games console", "Out", "Any", "Any", "c:\\games\\GAME.exe", "", "Yes", "Block"), null) != null && FindScheduleText(rdpRule, null) == null, "the rules list finds the schedule of a rule (and none for another)");

                #endregion

                #region Switching - boundaries, starts, missing rules

                // A fresh state acts like a service start: every schedule is seen for the first
                // time.
                RuleState state = new RuleState();

                List<ScheduledRule> schedules = new List<ScheduledRule>();
                schedules.Add(CreateRule("Remote Desktop", "In", "TCP", "", "", ""));
                schedules[0].Schedule = officeHours;

                List<FwRule> rules = new List<FwRule>();
                rules.Add(rdpRule);
                // The same name over UDP is another identity, so only the TCP rule is matched.
                rules.Add(fakeRule("Remote Desktop", "In", "UDP", "3389", null, "", "Yes", "Allow"));

                // 09:00 UTC on a Saturday is 10:00 in the test zone, outside Mon-Fri 08:00-18:00.
                DateTime saturday = utc(2026, 11, 7, 9, 0);
                RuleCheck result = PlanChecks(schedules, rules, saturday, testZone, state)[0];
                check(result.NeedsSwitch && !result.IsOn && result.Matches.Count == 1, "service start (first sight), outside the hours: switch OFF - only the TCP rule");

                result = PlanChecks(schedules, rules, saturday.AddMinutes(1), testZone, state)[0];
                check(!result.NeedsSwitch, "next check, same state: nothing to do");

                // PlanChecks does not read Enabled, so a manual change leaves the verdict alone.
                rdpRule.Enabled = "Yes";
                result = PlanChecks(schedules, rules, saturday.AddHours(5), testZone, state)[0];
                check(!result.NeedsSwitch, "switched on by hand in between: left as the user set it until the next boundary");

                // 07:00 UTC is 08:00 local in November (UTC+1).
                DateTime monday = utc(2026, 11, 9, 7, 0);
                result = PlanChecks(schedules, rules, monday, testZone, state)[0];
                check(result.NeedsSwitch && result.IsOn, "boundary Mon 08:00: switch ON");

                result = PlanChecks(schedules, rules, utc(2026, 11, 9, 17, 0), testZone, state)[0];
                check(result.NeedsSwitch && !result.IsOn, "boundary Mon 18:00: switch OFF");

                // New schedule text means a new signature, which counts as first sight.
                schedules[0].Schedule = WeeklySchedule.Parse("every day 00:00-24:00", out why);
                result = PlanChecks(schedules, rules, utc(2026, 11, 9, 17, 1), testZone, state)[0];
                check(result.NeedsSwitch && result.IsOn, "schedule changed in the editor: applied at once");

                check(IsInSchedule(null, saturday, testZone), "no schedule: always on");

                // The rule is gone for a moment
                RuleState missingState = new RuleState();
                // Office hours again, with a separate state so missing counters start from zero.
                schedules[0].Schedule = officeHours;
                List<FwRule> otherRules = new List<FwRule>();
                otherRules.Add(fakeRule("Something else", "In", "TCP", "80", null, "", "Yes", "Allow"));

                result = PlanChecks(schedules, otherRules, saturday, testZone, missingState)[0];
                check(!result.Missing && !result.NeedsSwitch, "rule missing at one check (the editor renames it for a moment): kept");

                // The rule is back: its counter goes and, in this state, its signature is seen for
                // the first time.
                result = PlanChecks(schedules, rules, saturday.AddSeconds(30), testZone, missingState)[0];
                check(!result.Missing && result.NeedsSwitch, "...back at the next check: the counter starts again");
                // The first absence only counts; the second reaches MinMissedChecks.
                PlanChecks(schedules, otherRules, saturday.AddSeconds(60), testZone, missingState);
                result = PlanChecks(schedules, otherRules, saturday.AddSeconds(90), testZone, missingState)[0];
                check(result.Missing, "missing at two checks in a row: the schedule is dropped");

                // Stores the Remote Desktop schedule again, since the rename test moved it away,
                // so the loop section has two schedules.
                SaveRule(CreateRule("Remote Desktop", "In", "TCP", "", "", ""), officeHours, null);

                #endregion

                #region A pass of the whole loop with fake firewall rules

                List<FwRule> fakeRules = new List<FwRule> { fakeRule("Remote Desktop", "In", "TCP", "3389", null, "", "Yes", "Allow"), fakeRule("Games console", "Out", "Any", "Any", "C:\\Games\\game.exe", "", "Yes", "Block") };
                List<string> switches = new List<string>();
                List<string> logged = new List<string>();
                DateTime fakeNow = saturday;

                // A new list each time but the same FwRule objects, so the fake switch's changes
                // are seen by later passes.
                Func<List<FwRule>> copyRules = delegate { return fakeRules.ToList(); };
                // Changes only matching rules not yet in the wanted state and counts them, as a
                // switch result.
                Func<ScheduledRule, bool, int> switchQuietly = delegate(ScheduledRule target, bool on)
                {
                    int count = 0;
                    foreach (FwRule candidate in fakeRules.Where(item => RuleMatches(target, item) && (item.Enabled == "Yes") != on))
                    {
                        candidate.Enabled = on ? "Yes" : "No";
                        count++;
                    }

                    return count;
                };

                RulesProvider = copyRules;
                RuleSwitch = delegate(ScheduledRule target, bool on)
                {
                    int count = switchQuietly(target, on);
                    switches.Add(target.Name + "=" + on);
                    return count;
                };
                NowProvider = delegate { return fakeNow; };
                TimeZoneProvider = delegate { return testZone; };

                RuleState loopState = new RuleState();

                // Saturday 10:00 local is outside both office hours and the 22:00-06:00 games
                // window, so both rules are switched off at first sight.
                int switchedCount = ApplySchedules(logged.Add, loopState);
                check(switchedCount == 2 && fakeRules[0].Enabled == "No" && fakeRules[1].Enabled == "No", "service start, Sat 10:00: RDP (Mon-Fri 08:00-18:00) and the games block (22:00-06:00) both switched off - " + string.Join(", ", switches.ToArray()));

                // 21:00 UTC is 22:00 local: only the games schedule changes its verdict.
                fakeNow = utc(2026, 11, 7, 21, 0);
                switches.Clear();
                ApplySchedules(logged.Add, loopState);
                check(fakeRules[1].Enabled == "Yes" && switches.Count == 1 && switches[0] == "Games console=True", "Sat 22:00: the games block switched on, RDP untouched");

                check(logged.Any(line => line.StartsWith("Hours of Use: rule \"Remote Desktop\" (inbound, TCP) switched OFF - outside its hours (Mon-Fri 08:00-18:00)")), "logged: " + (logged.Count > 0 ? logged[0] : "(nothing)"));

                // A switch that throws: the failure is logged and the signature dropped from
                // loopState.
                RuleSwitch = delegate(ScheduledRule target, bool on) { throw new Exception("access denied"); };
                // 05:00 UTC is Sunday 06:00 local, the end of the games window.
                fakeNow = utc(2026, 11, 8, 5, 0);
                logged.Clear();
                ApplySchedules(logged.Add, loopState);
                check(logged.Count == 1 && logged[0].Contains("could not be switched off - access denied") && !loopState.SignatureStates.ContainsKey(LoadRules().First(item => item.Name == "Games console").Signature), "a failed switch is logged and tried again at the next check");
                RuleSwitch = switchQuietly;
                // Next pass: the signature is unseen, so the switch is tried again and succeeds.
                fakeNow = fakeNow.AddSeconds(30);
                ApplySchedules(logged.Add, loopState);
                check(fakeRules[1].Enabled == "No", "...and done at the next one");

                // With no rules from the firewall the passes stop before planning, so counters do
                // not grow and nothing is removed.
                RulesProvider = delegate { return null; };
                ApplySchedules(logged.Add, loopState);
                ApplySchedules(logged.Add, loopState);
                ApplySchedules(logged.Add, loopState);
                check(LoadRules().Count == 2, "firewall API not available: nothing removed");
                // The games rule is deleted; two passes without it remove its schedule from the
                // file.
                fakeRules.RemoveAt(1);
                RulesProvider = copyRules;
                logged.Clear();
                ApplySchedules(logged.Add, loopState);
                ApplySchedules(logged.Add, loopState);

                List<ScheduledRule> remaining = LoadRules();
                check(remaining.Count == 1 && remaining[0].Name == "Remote Desktop" && logged.Any(line => line.Contains("\"Games console\" (outbound, Any, game.exe) no longer exists - its schedule (every day 22:00-06:00) was removed")), "rule deleted outside Quametix: the schedule is removed + logged (" + string.Join(" | ", logged.ToArray()) + ")");

                #endregion

                #region Hours of Use alerts

                // These calls use a local alert-time map, independent of lastAlerts.
                Dictionary<string, DateTime> alertTimes = new Dictionary<string, DateTime>(StringComparer.Ordinal);
                List<ScheduledRule> scheduled = LoadRules();
                List<FwRule> liveRules = fakeRules;

                ScheduledRule hit;
                string attempt = DescribeAttempt(scheduled, liveRules, "1.2.3.4", "TCP", 3389, saturday, testZone, true, alertTimes, out hit);
                check(attempt == "Connection to RDP (3389) outside its allowed hours (Mon-Fri 08:00-18:00) from 1.2.3.4", "Pro, Sat 10:00, blocked RDP attempt: " + attempt);
                check(DescribeAttempt(scheduled, liveRules, "1.2.3.5", "TCP", 3389, saturday.AddMinutes(30), testZone, true, alertTimes, out hit) == null, "once per rule per hour (30 min later: none)");
                check(DescribeAttempt(scheduled, liveRules, "1.2.3.5", "TCP", 3389, saturday.AddMinutes(61), testZone, true, alertTimes, out hit) != null, "...61 min later: again");

                alertTimes.Clear();
                // 08:00 UTC on Monday is 09:00 local, inside the hours.
                check(DescribeAttempt(scheduled, liveRules, "1.2.3.4", "TCP", 3389, monday.AddHours(1), testZone, true, alertTimes, out hit) == null, "within the hours: no alert");
                check(DescribeAttempt(scheduled, liveRules, "1.2.3.4", "TCP", 445, saturday, testZone, true, alertTimes, out hit) == null && DescribeAttempt(scheduled, liveRules, "1.2.3.4", "UDP", 3389, saturday, testZone, true, alertTimes, out hit) == null, "another port / protocol: no alert");
                // A remote address list on the rule limits alerts to addresses the rule would
                // admit.
                liveRules[0].RemoteIp = "203.0.113.0/24";
                check(DescribeAttempt(scheduled, liveRules, "1.2.3.4", "TCP", 3389, saturday, testZone, true, alertTimes, out hit) == null && DescribeAttempt(scheduled, liveRules, "203.0.113.9", "TCP", 3389, saturday, testZone, true, alertTimes, out hit) != null, "the rule's remote addresses: only an address the rule would let in");
                liveRules[0].RemoteIp = "Any";
                alertTimes.Clear();
                liveRules[0].Action = "Block";
                check(DescribeAttempt(scheduled, liveRules, "1.2.3.4", "TCP", 3389, saturday, testZone, true, alertTimes, out hit) == null, "a scheduled BLOCK rule: no alert");
                liveRules[0].Action = "Allow";
                // A rule open on every port gives no alert, since PortInList refuses "Any".
                liveRules[0].LocalPort = "Any";
                check(DescribeAttempt(scheduled, liveRules, "1.2.3.4", "TCP", 3389, saturday, testZone, true, alertTimes, out hit) == null, "an allow rule for any port: no alert (not one service's door)");
                liveRules[0].LocalPort = "3380-3390";
                check(DescribeAttempt(scheduled, liveRules, "1.2.3.4", "TCP", 3389, saturday, testZone, true, alertTimes, out hit) != null && PortInList("80,443,8000-8080", 8080) && !PortInList("80,443", 8443), "port lists and ranges");
                liveRules[0].LocalPort = "3389";
                alertTimes.Clear();

                check(WellKnownPort("RDP") == 3389 && WellKnownPort("SSH IPv6") == 22 && WellKnownPort("Windows logon (network)") == 0, "failed logins: RDP = 3389, SSH = 22, others have no fixed port");

                check(DescribeAttempt(scheduled, liveRules, "1.2.3.4", "TCP", 3389, saturday, testZone, false, alertTimes, out hit) == null, "Essentials: no alert text");

                #endregion

                #region The loop's alert wiring - hook details + Essentials gate

                // Alerts are collected in a list instead of being raised.
                List<string> alerts = new List<string>();
                AlertSink = delegate(string alertText, Dictionary<string, string> details) { alerts.Add(alertText); };

                // Publishes one entry directly, as a pass would, so the event hooks have something
                // to match.
                lock (passState)
                {
                    List<ScheduleEntry> entries = new List<ScheduleEntry>();
                    ScheduleEntry entry = new ScheduleEntry();
                    entry.Rule = scheduled[0];
                    entry.Matches = liveRules.ToList();
                    entries.Add(entry);
                    currentEntries = entries;
                }

                lock (lastAlerts) lastAlerts.Clear();
                // Without the feature nothing may be raised, even for matching attempts.
                AlertsEnabled = delegate { return false; };

                fakeNow = saturday;
                FwEvent blockedAttempt = new FwEvent();
                blockedAttempt.Action = "Blocked";
                blockedAttempt.Direction = "Inbound";
                blockedAttempt.Protocol = "TCP";
                blockedAttempt.SrcIp = "1.2.3.4";
                blockedAttempt.DstPort = 3389;
                OnFirewallEvent(blockedAttempt);

                LoginFailure failedLogin = new LoginFailure();
                failedLogin.Ip = "1.2.3.4";
                failedLogin.Service = "RDP";
                OnLoginFailure(failedLogin);
                check(alerts.Count == 0, "Essentials: a blocked RDP attempt and a failed RDP login outside the hours raise nothing");

                AlertsEnabled = delegate { return true; };

                FwEvent allowedPacket = new FwEvent();
                allowedPacket.Action = "Allowed";
                allowedPacket.Direction = "Inbound";
                allowedPacket.Protocol = "TCP";
                allowedPacket.SrcIp = "1.2.3.4";
                allowedPacket.DstPort = 3389;
                // OnFirewallEvent filters out allowed and outbound packets.
                OnFirewallEvent(allowedPacket);
                FwEvent outboundPacket = new FwEvent();
                outboundPacket.Action = "Blocked";
                outboundPacket.Direction = "Outbound";
                outboundPacket.Protocol = "TCP";
                outboundPacket.SrcIp = "1.2.3.4";
                outboundPacket.DstPort = 3389;
                OnFirewallEvent(outboundPacket);

                check(alerts.Count == 0, "Pro: an allowed / outbound packet is not an attempt");

                LoginFailure otherLogin = new LoginFailure();
                otherLogin.Ip = "5.6.7.8";
                otherLogin.Service = "RDP";
                // The failed login from another address raises the first alert; the blocked
                // attempt right after falls in the same hour and raises none.
                OnLoginFailure(otherLogin);
                FwEvent laterAttempt = new FwEvent();
                laterAttempt.Action = "Blocked";
                laterAttempt.Direction = "Inbound";
                laterAttempt.Protocol = "TCP";
                laterAttempt.SrcIp = "1.2.3.4";
                laterAttempt.DstPort = 3389;
                OnFirewallEvent(laterAttempt);
                check(alerts.Count == 1 && alerts[0] == "Connection to RDP (3389) outside its allowed hours (Mon-Fri 08:00-18:00) from 5.6.7.8", "Pro: a failed RDP login outside the hours raises the alert once (" + string.Join(" | ", alerts.ToArray()) + ")");

                #endregion
            }
            catch (Exception ex)
            {
                // An exception anywhere in the test counts as one failure and is written with its
                // details.
                failures++;
                output.AppendLine("FAIL  exception: " + ex);
            }
            finally
            {
                // Everything replaced above is put back, and the shared alert times and cache are
                // emptied.
                StateFolder = savedFolder;
                NowProvider = savedNow;
                TimeZoneProvider = savedZone;
                RulesProvider = savedRules;
                RuleSwitch = savedSwitch;
                AlertsEnabled = savedAlertsEnabled;
                AlertSink = savedSink;

                lock (passState)
                    currentEntries = savedEntries;

                lock (lastAlerts) lastAlerts.Clear();

                lock (cacheLock) cachedRules = null;

                try
                {
                    // Failure to delete the temp folder is ignored.
                    Directory.Delete(temp, true);
                }
                catch
                {
                }
            }

            output.AppendLine("RESULT: " + failures + " failed. Fake clock, fake time zone, fake firewall, fake licence + alert, temporary folder - no firewall rule, no alert, no setting of this computer changed.");
            // A failed write of the results file is ignored; the failure count is still returned.
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-schedule.txt"), output.ToString()); } catch { }
            return failures;
        }

        /// <summary>
        /// Identity of a scheduled rule plus its hours; built by CreateRule, so the fields are
        /// already normalised.
        /// </summary>
        public sealed class ScheduledRule
        {
            // What identifies a rule: name, direction, protocol, program, user and app package.
            public string Name = "", Direction = "In", Protocol = "Any", Program = "", User = "", Package = "";
            /// <summary>
            /// Set on load and by SaveRule; entries written to the file need it.
            /// </summary>
            public WeeklySchedule Schedule;

            /// <summary>
            /// The name keeps its case; protocol is upper-cased, program normalised and
            /// lower-cased, user and package lower-cased. Example: CreateRule("Remote Desktop",
            /// "In", "tcp", "", "", "") gives "Remote Desktop|In|TCP|||".
            /// </summary>
            public string Key { get { return Name + "|" + Direction + "|" + Protocol.ToUpperInvariant() + "|" + HoursOfUseService.NormalizeProgram(Program).ToLowerInvariant() + "|" + User.ToLowerInvariant() + "|" + Package.ToLowerInvariant(); } }

            /// <summary>
            /// Key plus a tab and the schedule text, so edited hours give a new signature.
            /// </summary>
            public string Signature { get { return Key + "\t" + (Schedule == null ? "" : Schedule.ToString()); } } // any change rechecks the rule

            /// <summary>
            /// Used in log and settings lines; only the program's file name appears, e.g. "Games
            /// console" (outbound, Any, game.exe) for C:\Games\game.exe.
            /// </summary>
            public string Shown { get { return "\"" + Name + "\" (" + (Direction == "Out" ? "outbound" : "inbound") + ", " + Protocol + (Program.Length > 0 ? ", " + System.IO.Path.GetFileName(Program) : "") + (User.Length > 0 ? ", user " + User : "") + ")"; } }
        }

        // One pass's memory: the last switch made per rule + schedule (so a schedule that keeps saying the
        // same switches the rule only once - never fighting a change made by hand), and how many checks
        // in a row each stored schedule's rule has been gone.
        public sealed class RuleState
        {
            /// <summary>
            /// PlanChecks drops entries whose signature is no longer stored; ApplySchedules drops
            /// one when its switch throws.
            /// </summary>
            public readonly Dictionary<string, bool> SignatureStates = new Dictionary<string, bool>(StringComparer.Ordinal); // "rule signature + schedule" -> on (the last switch made)
            /// <summary>
            /// Removed once the rule is found again, its schedule is dropped, or the schedule
            /// leaves the file.
            /// </summary>
            public readonly Dictionary<string, int> MissingCounts = new Dictionary<string, int>(StringComparer.Ordinal); // "rule key" -> consecutive checks gone
        }

        // The check's verdict for one stored schedule: the live rule(s), whether to switch them and to what.
        public sealed class RuleCheck
        {
            /// <summary>
            /// The stored schedule this verdict belongs to.
            /// </summary>
            public ScheduledRule Rule;
            public List<FwRule> Matches = new List<FwRule>(); // the live rules (0 = gone)
            /// <summary>
            /// The schedule's verdict at the pass time; stays false when no live rule matched.
            /// </summary>
            public bool IsOn;
            public bool NeedsSwitch; // switch now
            public bool Missing; // the rule is gone for good -> drop the schedule
        }

        /// <summary>
        /// Pairs a schedule with its live rules from the last pass; the list ApplySchedules
        /// publishes for CheckAttempt.
        /// </summary>
        private sealed class ScheduleEntry
        {
            public ScheduledRule Rule;
            public List<FwRule> Matches;
        }
    }
}
