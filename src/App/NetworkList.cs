using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using App.Controls;
using Firewall;
using FirewallBridge;
using WebFilter;

namespace App
{
    /// <summary>
    /// The Quametix network list (Pro): attacker addresses the Quametix server shares, blocked
    /// inbound here by rules "Quametix Network list N (in)" of at most 50 addresses each. The
    /// protection service calls Refresh every minute: the list is fetched every 6 hours (with the
    /// etag, so an unchanged list is not sent again), addresses that may never be blocked here are
    /// left out, and the rules are changed a few a minute, only where their content must change.
    /// Switched off, outside the plan or with an empty list, every rule is removed.
    /// </summary>
    internal static class NetworkList
    {
        public const string RulePrefix = "Quametix Network list ";
        public const int AddressesPerRule = 50;
        public const double StaleShare = 0.3;       // a rule this much out of date is rewritten
        public const int WritesPerMinute = 5;
        public const int DeletesPerMinute = 25;
        const string ProPlanText = "The Quametix network list is part of the Pro plan (Help > License).";
        const string UnsupportedError = "the relayer does not support device approval yet";

        /// <summary>One answer of the relayer to a list request: its values, or the error.</summary>
        internal sealed class ListFetchResult
        {
            public Dictionary<string, object> Values;
            public string Error;
            public bool ApprovalUnsupported;
        }

        /// <summary>
        /// One rule change: Action 0 = rewrite at once (an address in it may not be blocked), 1 =
        /// rewrite a stale rule, 2 = add addresses to a rule or compact it, 3 = a new rule. No
        /// addresses = delete the rule.
        /// </summary>
        internal sealed class PlanStep
        {
            public int RuleId;
            public int Action;
            public List<string> Addresses = new List<string>();
        }

        // ---- what the self-test replaces ----
        public static string DataDirectory = SettingsStore.DataFolder;
        public static Func<DateTime> UtcClock = () => DateTime.UtcNow;
        public static Func<bool> InPlanCheck = () => LicenseManager.Active && LicenseManager.HasFeature("server");
        public static Func<string, ListFetchResult> FetchList = FetchFromRelayer;
        public static IRuleStore Firewall = new FirewallClient();
        /// <summary>A stamp of what decides which addresses are never blocked; a new stamp checks them again.</summary>
        public static Func<string> EntriesSnapshot = () => string.Join(",", ScanExceptionList.Entries.ToArray())
            + "|" + ApprovalStore.FileStamp(ApprovalStore.WatchedPortsPath)
            + "|" + ApprovalStore.FileStamp(Path.Combine(AbuseReporter.DataFolder, "abuse_own.txt"))
            + "|" + UtcClock().ToString("yyyyMMddHH", CultureInfo.InvariantCulture);
        /// <summary>On / off; null reads the setting (on by default).</summary>
        public static bool? OnOverride;
        public static Func<string, string> OwnerLookup = address => WinFwView.Whois.Cached(address);

        static readonly object sync = new object();
        static SortedDictionary<int, List<string>> rules;        // what the firewall holds, by rule number
        static List<string> list;                                // the relayer's list
        static string etag = "", updated = "", lastError = "", state = "";
        static string exclusionStamp;
        static Dictionary<string, string> excluded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static HashSet<string> target = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static DateTime nextFetch = DateTime.MinValue, checkedAt = DateTime.MinValue, writeRetryAt = DateTime.MinValue;
        static readonly List<DateTime> writes = new List<DateTime>();
        static readonly List<DateTime> deletes = new List<DateTime>();
        static bool wasActive;
        static int pending;

        static string ListFile { get { return Path.Combine(DataDirectory, "netlist.txt"); } }
        static string StatusFile { get { return Path.Combine(DataDirectory, "netlist_status.txt"); } }

        static bool IsOn { get { return OnOverride ?? ProtectionSettings.GetInt("NetworkList", 1) != 0; } }

        public static string RuleName(int id)
        {
            return RulePrefix + id.ToString(CultureInfo.InvariantCulture) + " (in)";
        }

        static ListFetchResult FetchFromRelayer(string knownEtag)
        {
            string error;
            Dictionary<string, object> answer = RelayerClient.SendCommand("netlist", new Dictionary<string, object> { { "etag", knownEtag ?? "" } }, out error);
            return new ListFetchResult { Values = answer, Error = answer == null ? (error ?? "no answer") : null, ApprovalUnsupported = error == UnsupportedError };
        }

        /// <summary>The single addresses of the relayer's text, canonical and each once; '*', ranges, subnets and names are dropped.</summary>
        public static List<string> ParseIpList(string text)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in (text ?? "").Split(new[] { '\n', '\r', ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string entry = line.Trim();
                if (entry.Length == 0 || entry.IndexOf('/') >= 0 || entry.IndexOf('-') >= 0 || entry.IndexOf('*') >= 0 || entry.IndexOf('[') >= 0) continue;
                // "1.2.3.4:80" is an address with a port, not an address.
                if (entry.IndexOf('.') >= 0 && entry.IndexOf(':') >= 0) continue;
                string address = NetworkInfo.CanonicalAddress(entry);
                if (address != null && seen.Add(address)) result.Add(address);
            }
            return result;
        }

        // An address as a rule holds it ("1.2.3.4/255.255.255.255" is 1.2.3.4); null for a range, subnet or keyword.
        static string RuleAddress(string entry)
        {
            string text = (entry ?? "").Trim();
            if (text.EndsWith("/255.255.255.255", StringComparison.Ordinal)) text = text.Substring(0, text.Length - 16);
            else if (text.EndsWith("/32", StringComparison.Ordinal) && text.IndexOf(':') < 0) text = text.Substring(0, text.Length - 3);
            else if (text.EndsWith("/128", StringComparison.Ordinal)) text = text.Substring(0, text.Length - 4);
            if (text.IndexOf('/') >= 0 || text.IndexOf('-') > 0) return null;
            return NetworkInfo.CanonicalAddress(text);
        }

        /// <summary>
        /// Plans the rule changes from what the rules hold to the wanted addresses: a rule with an
        /// address that must go is rewritten at once, a rule at least staleShare out of date is
        /// rewritten and refilled, new addresses go to one rule with room or to new rules of
        /// perRule each, an empty rule is deleted, and far too many small rules are compacted.
        /// Rules that need no change are left alone.
        /// </summary>
        public static List<PlanStep> PlanRules(SortedDictionary<int, List<string>> current, HashSet<string> wanted, IEnumerable<string> mustGo, int perRule, double staleShare)
        {
            var steps = new List<PlanStep>();
            var goNow = new HashSet<string>(mustGo ?? new string[0], StringComparer.OrdinalIgnoreCase);
            var contents = current.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
            // what the rules already block, each address counted in one rule only
            var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rule in contents) foreach (string address in rule.Value) if (wanted.Contains(address)) placed.Add(address);
            var missing = new Queue<string>(wanted.Where(a => !placed.Contains(a)).OrderBy(a => a, StringComparer.Ordinal));
            int needed = (wanted.Count + perRule - 1) / perRule;

            // far too many rules for the addresses: all of them are written again, as few as needed
            if (contents.Count > 2 * needed + 2)
            {
                var all = new Queue<string>(contents.SelectMany(kv => kv.Value).Where(a => wanted.Contains(a)).Distinct(StringComparer.OrdinalIgnoreCase).Concat(missing));
                foreach (int id in contents.Keys.ToList())
                {
                    var step = new PlanStep { RuleId = id, Action = 2 };
                    while (all.Count > 0 && step.Addresses.Count < perRule) step.Addresses.Add(all.Dequeue());
                    steps.Add(step);
                }
                for (int id = 1; all.Count > 0; id++)
                {
                    if (contents.ContainsKey(id)) continue;
                    var step = new PlanStep { RuleId = id, Action = 3 };
                    while (all.Count > 0 && step.Addresses.Count < perRule) step.Addresses.Add(all.Dequeue());
                    steps.Add(step);
                }
                return steps;
            }

            var seenInRules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var changed = new Dictionary<int, PlanStep>();
            foreach (var rule in contents.ToList())
            {
                var keep = new List<string>();
                int stale = 0;
                bool urgent = false;
                foreach (string address in rule.Value)
                {
                    if (address == null || goNow.Contains(address)) { urgent = true; continue; }
                    if (!wanted.Contains(address) || !seenInRules.Add(address)) { stale++; continue; }
                    keep.Add(address);
                }
                bool rewrite = urgent || (rule.Value.Count > 0 && stale >= staleShare * rule.Value.Count) || keep.Count == 0;
                if (!rewrite) continue;
                // A rewritten rule is refilled with the new addresses first.
                while (keep.Count > 0 && keep.Count < perRule && missing.Count > 0) keep.Add(missing.Dequeue());
                changed[rule.Key] = new PlanStep { RuleId = rule.Key, Action = urgent ? 0 : 1, Addresses = keep };
                contents[rule.Key] = keep;
            }
            // The rest goes to one rule that can take all of it, else into new full rules.
            while (missing.Count > 0)
            {
                int best = 0, room = 0;
                foreach (var rule in contents)
                    if (rule.Value.Count > 0 && perRule - rule.Value.Count > room) { best = rule.Key; room = perRule - rule.Value.Count; }
                if (room >= missing.Count)
                {
                    PlanStep step;
                    if (!changed.TryGetValue(best, out step)) changed[best] = step = new PlanStep { RuleId = best, Action = 2, Addresses = contents[best] };
                    while (missing.Count > 0) step.Addresses.Add(missing.Dequeue());
                    continue;
                }
                int id = 1;
                while (contents.ContainsKey(id) && contents[id].Count > 0) id++;
                var added = new PlanStep { RuleId = id, Action = contents.ContainsKey(id) ? 1 : 3 };
                while (missing.Count > 0 && added.Addresses.Count < perRule) added.Addresses.Add(missing.Dequeue());
                contents[id] = added.Addresses;
                changed[id] = added;
            }
            steps.AddRange(changed.Values.OrderBy(s => s.Action).ThenBy(s => s.RuleId));
            return steps;
        }

        // ---- the minute tick ----

        /// <summary>Fetches the list when due and brings the rules a few steps closer to it. log may be null.</summary>
        public static void Refresh(Action<string> log)
        {
            if (!Monitor.TryEnter(sync)) return;
            try { Tick(log ?? (s => { })); }
            catch (Exception ex) { lastError = ex.Message; (log ?? (s => { }))("network list: " + ex.Message); }
            finally { Monitor.Exit(sync); }
        }

        /// <summary>Asks for a fetch now (the window's "Update now"); the work runs on a pool thread.</summary>
        public static void RequestRefresh()
        {
            lock (sync) nextFetch = DateTime.MinValue;
            ThreadPool.QueueUserWorkItem(_ => Refresh(null));
        }

        /// <summary>Forgets everything held in memory; the next tick reads the rules and the list again.</summary>
        public static void Reset()
        {
            lock (sync)
            {
                rules = null; list = null;
                etag = updated = lastError = state = "";
                exclusionStamp = null;
                excluded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                target = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                nextFetch = checkedAt = writeRetryAt = DateTime.MinValue;
                writes.Clear(); deletes.Clear();
                wasActive = false;
                pending = 0;
            }
        }

        static void Tick(Action<string> log)
        {
            DateTime now = UtcClock();
            if (rules == null) LoadRules(now, log);
            bool on = IsOn, inPlan = on && InPlanCheck();
            bool active = on && inPlan;
            if (active && !wasActive) nextFetch = now;   // switched on or back in the plan: fetch at once
            wasActive = active;
            if (!active)
            {
                state = !on ? "off" : "not in plan";
                // The list is dropped with its etag, so the next fetch brings it whole.
                list = null;
                etag = "";
                exclusionStamp = null;
                TryDelete(ListFile);
                target.Clear();
                Apply(now, log);
                WriteStatus(now);
                return;
            }
            if (list == null) LoadListFile();
            if (now >= nextFetch) Fetch(now, log);
            string stamp = EntriesSnapshot();
            if (stamp != exclusionStamp)
            {
                exclusionStamp = stamp;
                ComputeTarget();
            }
            Apply(now, log);
            WriteStatus(now);
        }

        // Reads the rules with our prefix; one that is not named as we name them is removed.
        static void LoadRules(DateTime now, Action<string> log)
        {
            rules = new SortedDictionary<int, List<string>>();
            foreach (KeyValuePair<string, string> rule in Firewall.LoadRules(RulePrefix))
            {
                int id;
                string rest = rule.Key.Substring(Math.Min(rule.Key.Length, RulePrefix.Length));
                if (rest.EndsWith(" (in)", StringComparison.Ordinal) && int.TryParse(rest.Substring(0, rest.Length - 5), NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0 && RuleName(id) == rule.Key)
                    rules[id] = (rule.Value ?? "").Split(',').Where(x => x.Trim().Length > 0).Select(RuleAddress).ToList();
                else
                {
                    Firewall.RemoveRule(rule.Key);
                    log("network list: removed the rule \"" + rule.Key + "\" (not one of ours as we write them)");
                }
            }
        }

        static void LoadListFile()
        {
            string text, error;
            if (SettingsStore.TryReadFile(ListFile, false, out text, out error) && text != null)
            {
                list = ParseIpList(text);
                Dictionary<string, string> status = ReadStatus();
                etag = status["etag"];
                updated = status["updated"];
                exclusionStamp = null;
            }
            else list = new List<string>();
        }

        static void Fetch(DateTime now, Action<string> log)
        {
            ListFetchResult answer = FetchList(etag ?? "");
            checkedAt = now;
            if (answer == null || answer.Values == null)
            {
                if (answer != null && answer.ApprovalUnsupported)
                {
                    state = "unsupported";
                    lastError = "the relayer does not offer the network list yet";
                    nextFetch = now.AddHours(6);
                }
                else
                {
                    state = "error";
                    lastError = answer == null || answer.Error == null ? "no answer" : answer.Error;
                    nextFetch = now.AddMinutes(30);
                }
                log("network list: " + lastError);
                return;
            }
            nextFetch = now.AddHours(6);
            Dictionary<string, object> values = answer.Values;
            lastError = "";
            if (values.ContainsKey("included") && ApprovalStore.GetString(values, "included") != "True")
            {
                state = "not in plan";
                list = new List<string>();
                etag = "";
                TryDelete(ListFile);
                exclusionStamp = null;
                return;
            }
            state = "on";
            updated = ApprovalStore.GetString(values, "updated");
            if (ApprovalStore.GetString(values, "unchanged") == "True" && list != null) return;
            string text = ApprovalStore.GetString(values, "list");
            list = ParseIpList(text);
            etag = ApprovalStore.GetString(values, "etag");
            string error;
            if (!SettingsStore.TryWriteFile(ListFile, string.Join("\r\n", list.ToArray()), out error)) log("network list: " + ListFile + " not written: " + error);
            exclusionStamp = null;
            log("network list: " + list.Count + " address(es) fetched");
        }

        // The addresses to block: the list less what may never be blocked here.
        static void ComputeTarget()
        {
            var why = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string address in list ?? new List<string>())
            {
                string reason = AbuseReporter.ExplainNotReported(address);
                if (reason != null) why[address] = reason;
                else wanted.Add(address);
            }
            excluded = why;
            target = wanted;
        }

        // A few steps of the plan: rewrites and new rules 5 a minute, deletes 25 a minute; a refused write waits 10 minutes.
        static void Apply(DateTime now, Action<string> log)
        {
            writes.RemoveAll(t => (now - t).TotalSeconds >= 60);
            deletes.RemoveAll(t => (now - t).TotalSeconds >= 60);
            var mustGo = rules.Values.SelectMany(r => r).Where(a => a != null && excluded.ContainsKey(a)).ToList();
            List<PlanStep> steps = PlanRules(rules, target, mustGo, AddressesPerRule, StaleShare);
            int done = 0;
            foreach (PlanStep step in steps)
            {
                if (step.Addresses.Count == 0)
                {
                    if (!rules.ContainsKey(step.RuleId)) { done++; continue; }
                    if (deletes.Count >= DeletesPerMinute) continue;
                    Firewall.RemoveRule(RuleName(step.RuleId));
                    deletes.Add(now);
                    rules.Remove(step.RuleId);
                    done++;
                    continue;
                }
                if (writes.Count >= WritesPerMinute || now < writeRetryAt) continue;
                writes.Add(now);
                if (Firewall.TryAddRule(RuleName(step.RuleId), true, string.Join(",", step.Addresses.ToArray()),
                    "Quametix network list - attacker addresses several Quametix customers saw. Do not edit: Quametix rewrites this rule.", "Quametix"))
                {
                    rules[step.RuleId] = step.Addresses.ToList();
                    done++;
                }
                else
                {
                    lastError = "Windows refused the rule \"" + RuleName(step.RuleId) + "\": " + (Firewall.LastError ?? "unknown error") + " - tried again in 10 minutes";
                    writeRetryAt = now.AddMinutes(10);
                    log("network list: " + lastError);
                }
            }
            pending = steps.Count - done;
        }

        static void WriteStatus(DateTime now)
        {
            var blockedNow = new HashSet<string>(rules == null ? new string[0] : rules.Values.SelectMany(r => r).Where(a => a != null), StringComparer.OrdinalIgnoreCase);
            var lines = new List<string>
            {
                "state=" + state,
                "blocked=" + target.Count(blockedNow.Contains).ToString(CultureInfo.InvariantCulture),
                "excluded=" + excluded.Count.ToString(CultureInfo.InvariantCulture),
                "count=" + (list == null ? 0 : list.Count).ToString(CultureInfo.InvariantCulture),
                "rules=" + (rules == null ? 0 : rules.Count).ToString(CultureInfo.InvariantCulture),
                "pending=" + pending.ToString(CultureInfo.InvariantCulture),
                "etag=" + (etag ?? ""),
                "updated=" + (updated ?? ""),
                "checked_utc=" + (checkedAt == DateTime.MinValue ? "" : DateTimeConvert.FormatIsoUtc(checkedAt)),
                "next_utc=" + (nextFetch == DateTime.MinValue ? "" : DateTimeConvert.FormatIsoUtc(nextFetch)),
                "last_error=" + (lastError ?? "").Replace("\r", " ").Replace("\n", " ")
            };
            string error;
            SettingsStore.TryWriteLines(StatusFile, lines, out error);
        }

        /// <summary>The status the service wrote last; every key is there, empty when unknown.</summary>
        public static Dictionary<string, string> ReadStatus()
        {
            var status = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in new[] { "state", "blocked", "excluded", "count", "rules", "pending", "etag", "updated", "checked_utc", "next_utc", "last_error" }) status[key] = "";
            string[] lines;
            string error;
            if (SettingsStore.TryReadLines(StatusFile, false, out lines, out error) && lines != null)
                foreach (string line in lines)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) status[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            return status;
        }

        static string LocalTime(string utc)
        {
            DateTime time = DateTimeConvert.ParseUtc(utc);
            return time == DateTime.MinValue ? "never" : DateTimeConvert.ToLocal(time).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>One paragraph on the list's state for the dialog and the AI.</summary>
        public static string Describe()
        {
            Dictionary<string, string> s = ReadStatus();
            if (!IsOn || s["state"] == "off") return "Switched off - no address of the Quametix network list is blocked.";
            if (!InPlanCheck() || s["state"] == "not in plan") return ProPlanText;
            string text;
            if (s["state"] == "unsupported") text = "The Quametix relayer does not offer the network list yet - asked again every 6 hours.";
            else if (s["state"] == "") text = "Not fetched yet - the protection service fetches the list within a minute.";
            else text = s["blocked"] + " address(es) blocked inbound in " + s["rules"] + " rule(s)"
                + (s["excluded"] != "" && s["excluded"] != "0" ? ", " + s["excluded"] + " on the list but never blocked here (LAN, own, whitelisted, phones, VPN, allow rules, Cloudflare)" : "")
                + (s["pending"] != "" && s["pending"] != "0" ? ", " + s["pending"] + " rule change(s) pending" : "")
                + ". List changed " + (s["updated"].Length > 0 ? LocalTime(s["updated"]) : "?") + ", checked " + LocalTime(s["checked_utc"]) + ".";
            if (s["last_error"].Length > 0 && s["state"] != "unsupported") text += " Last problem: " + s["last_error"];
            return text;
        }

        /// <summary>Is the address on the list, and is it blocked here (by which rule) - or why not.</summary>
        public static string Explain(string address)
        {
            string ip = NetworkInfo.CanonicalAddress((address ?? "").Trim());
            if (ip == null) return "\"" + (address ?? "").Trim() + "\" is not a single IP address.";
            if (!IsOn) return "The Quametix network list is switched off on this computer - it blocks nothing.";
            if (!InPlanCheck()) return ProPlanText;
            List<string> current;
            lock (sync) current = list;
            if (current == null)
            {
                string text, error;
                current = SettingsStore.TryReadFile(ListFile, false, out text, out error) && text != null ? ParseIpList(text) : new List<string>();
            }
            string owner = OwnerLookup == null ? null : OwnerLookup(ip);
            string who = ip + (string.IsNullOrEmpty(owner) ? "" : " (" + owner + ")");
            if (!current.Contains(ip, StringComparer.OrdinalIgnoreCase)) return who + " is NOT on the Quametix network list.";
            string reason = AbuseReporter.ExplainNotReported(ip);
            if (reason != null) return who + " is on the Quametix network list but NOT blocked on this computer: " + reason + ".";
            foreach (KeyValuePair<string, string> rule in Firewall.LoadRules(RulePrefix))
                if ((rule.Value ?? "").Split(',').Any(x => string.Equals(RuleAddress(x), ip, StringComparison.OrdinalIgnoreCase)))
                    return who + " is on the Quametix network list and blocked inbound by the rule '" + rule.Key + "'.";
            return who + " is on the Quametix network list - its rule is not written yet (a few rules are written a minute).";
        }

        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
