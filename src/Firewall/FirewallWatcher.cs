using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Firewall
{
    // Background watch for changes to the firewall rules and profile settings that did not come from Quametix.
    // The first look after the guard is on becomes the baseline; every 15 seconds the rules are read again,
    // and anything that appeared, disappeared or changed (a changed rule reads as removed + added) is logged,
    // raised as an alert when it weakens the firewall, and passed on to the Changed event.
    //
    // Quametix's own rules are told apart by their name starting with "Quametix", and rule names Quametix
    // recorded as its own work in the last few minutes are skipped as well.
    internal sealed class FirewallWatcher
    {
        public static bool AutoRestore { get { return ProtectionSettings.GetInt("TamperRestore", 1) == 1; } set { ProtectionSettings.SetInt("TamperRestore", value ? 1 : 0); } }
        public static bool On { get { return ProtectionSettings.GetInt("TamperGuard", 1) == 1; } set { ProtectionSettings.SetInt("TamperGuard", value ? 1 : 0); } }

        public event Action<WinFwView.FirewallChange> Changed;

        readonly Action<string> log;
        Timer timer;
        int busy;
        /// <summary>
        /// Counts rather than a set, because several rules can share one identity.
        /// </summary>
        Dictionary<string, int> lastCounts;                       // rule identity -> count last look
        Dictionary<string, WinFwView.FwRule> lastRules;
        Dictionary<string, int?[]> lastStates;                    // profile -> state snapshot
        static readonly string[] Profiles = new string[] { "domain", "private", "public" };

        public FirewallWatcher(Action<string> logger) { log = logger ?? delegate { }; }

        public List<WinFwView.FirewallChange> Recent
        {
            get { lock (recent) { return recent.ToList(); } }
        }
        readonly List<WinFwView.FirewallChange> recent = new List<WinFwView.FirewallChange>();

        public void StartTimer()
        {
            timer = new Timer(delegate { Check(); }, null, 15000, 15000);
        }

        public void StopTimer() { if (timer != null) timer.Dispose(); }

        // identity for comparing rule sets: enough to detect a rule appearing, disappearing or being edited
        static string RuleId(WinFwView.FwRule rule)
        {
            // Enabled is part of the identity, so enabling or disabling a rule reads as one
            // removal plus one addition.
            return FirewallHelper.GetRuleKey(rule) + "|" + rule.Enabled;
        }

        // "'name' (block inbound, TCP port 135, from 10.10.4.5, disabled)" - what the change reports talk about
        static string Describe(WinFwView.FwRule rule)
        {
            return "'" + rule.Name + "' (" + rule.Action.ToLowerInvariant() + " " + (rule.Dir == "In" ? "inbound" : "outbound")
                + ", " + rule.Protocol + (rule.LocalPort.Length > 0 && rule.LocalPort != "Any" ? " port " + rule.LocalPort : "")
                + (rule.Program != null ? ", " + rule.Program : "")
                + (rule.RemoteIp != "Any" ? ", from " + (rule.RemoteIp.Length > 60 ? rule.RemoteIp.Substring(0, 60) + "..." : rule.RemoteIp) : ", from ANY address")
                + (rule.Enabled == "Yes" ? "" : ", disabled") + ")";
        }

        void Check()
        {
            // Interlocked.Exchange makes overlapping timer ticks skip instead of running Check
            // twice at once; busy is set back to 0 in the finally block, so an exception cannot
            // leave the watch stuck.
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            try
            {
                // Turning the guard off or losing the licence clears the baseline, so changes made
                // while it was off are not reported once it is back on.
                if (!On || !global::App.LicenseManager.Active)
                {
                    lastCounts = null; lastStates = null;                 // re-baseline the next time it is turned on
                    return;
                }
                List<WinFwView.FwRule> rules = FirewallHelper.GetAllRules();
                if (rules == null) return;                   // the read failed - nothing to compare safely

                Dictionary<string, int> idCount = new Dictionary<string, int>();
                Dictionary<string, WinFwView.FwRule> idRule = new Dictionary<string, WinFwView.FwRule>();
                foreach (WinFwView.FwRule r in rules)
                {
                    // Rules with the same identity are counted, not just collected, so deleting
                    // one of two identical rules still shows up; idRule keeps only the last rule
                    // seen for each identity.
                    string id = RuleId(r);
                    int cnt;
                    idCount.TryGetValue(id, out cnt); idCount[id] = cnt + 1;
                    idRule[id] = r;
                }
                Dictionary<string, int?[]> state = Profiles.ToDictionary(p => p, ReadProfileState);

                // If either snapshot is null, this look is stored as the baseline and nothing is
                // reported, so switching the guard on never floods the log with every existing
                // rule.
                if (lastCounts == null || lastStates == null) { lastCounts = idCount; lastRules = idRule; lastStates = state; return; }   // first look = the baseline

                HashSet<string> recentWork = OwnChangeTracker.GetRecentChanges(TimeSpan.FromMinutes(3));
                bool allPaused = recentWork.Contains("*");
                // When Quametix itself changed the profile policy in the last three minutes
                // ("policy"), or paused everything ("*"), the profile comparison is skipped so
                // that its own netsh calls are not reported.
                bool debugMode = allPaused || recentWork.Contains("policy");   // Quametix changed the profile policy itself lately
                Func<WinFwView.FwRule, bool> notOurs = delegate(WinFwView.FwRule rule)
                {
                    return !rule.Name.StartsWith("Quametix", StringComparison.OrdinalIgnoreCase) && !recentWork.Contains(rule.Name);
                };

                // 1) a profile state that changed (firewall switched off, inbound default changed, outbound open)
                Lazy<Dictionary<string, string>> trail = new Lazy<Dictionary<string, string>>(ReadChangeAuthors);
                if (!debugMode)
                    foreach (string profile in Profiles)
                    {
                        int?[] before = lastStates[profile], now = state[profile];
                        string word = char.ToUpper(profile[0]) + profile.Substring(1);
                        if (before[0] == 1 && now[0] == 0)
                        {
                            bool back = AutoRestore && RunNetsh("advfirewall set " + profile + "profile state on");
                            Report(true, "Windows Firewall was switched OFF for the " + word + " profile"
                                + AuthorSuffix(trail.Value, "") + (back ? " - Quametix switched it back ON" : AutoRestore ? " - switching it back on FAILED" : ""));
                            global::WebFilter.UnderAttackMode.EngageAutomatic("the Windows Firewall was switched off for the " + word + " profile by something else");
                            // After a successful restore the snapshot is corrected to the restored
                            // value, so the next look does not compare against "off" and miss a
                            // second switch-off.
                            if (back) now[0] = 1;
                        }
                        if (before[1] == 0 && now[1] == 1)
                        {
                            // The restore keeps the other halves of the policy: block-all-inbound
                            // stays on if it was on, and outbound stays blocked if its default was
                            // block (0).
                            bool back = AutoRestore && RunNetsh("advfirewall set " + profile + "profile firewallpolicy " + (now[3] == 1 ? "blockinboundalways" : "blockinbound") + "," + (now[2] == 0 ? "blockoutbound" : "allowoutbound"));
                            Report(true, "The " + word + " profile was set to ALLOW all inbound connections"
                                + AuthorSuffix(trail.Value, "") + (back ? " - Quametix set it back to block" : ""));
                            if (back) now[1] = 0;
                        }
                        if (before[2] == 0 && now[2] == 1)
                            Report(true, "Outbound blocking was switched OFF for the " + word + " profile" + AuthorSuffix(trail.Value, "") + " - programs now connect out without Quametix asking");
                    }

                // 2) rule changes - a rule edited shows as the old state removed and the new state added
                List<WinFwView.FwRule> added = idCount.Where(GrewSinceLast).Select(kv => idRule[kv.Key]).ToList();
                // A rule counts as removed when its identity occurs fewer times than last look,
                // e.g. 3 copies before and 1 now gives one entry; LastRuleFor can index lastRules
                // directly because every key in lastCounts was stored in lastRules at the same
                // time.
                List<WinFwView.FwRule> removed = lastCounts.Where(kv => { int now2; idCount.TryGetValue(kv.Key, out now2); return kv.Value > now2; }).Select(LastRuleFor).ToList();

                if (!allPaused)
                {
                    // a Quametix ban rule that vanished completely without Quametix removing it
                    List<string> banGone = removed.Where(r => r.Name.StartsWith("Quametix Ban ", StringComparison.OrdinalIgnoreCase)
                            && !recentWork.Contains(r.Name)
                            && !idCount.Keys.Any(k => k.StartsWith(r.Name + "|", StringComparison.OrdinalIgnoreCase)))
                        .Select(r => r.Name).Distinct().ToList();
                    if (banGone.Count > 0)
                        Report(true, "Quametix's ban rules were deleted outside Quametix: " + string.Join(", ", banGone.Take(5).ToArray()) + AuthorSuffix(trail.Value, banGone[0])
                            + " - the banned addresses may reach this computer again (Quametix re-creates them)");

                    Func<WinFwView.FwRule, bool> mine = notOurs;
                    List<WinFwView.FwRule> addedNow = added.Where(mine).ToList(), removedNow = removed.Where(mine).ToList();
                    // Above 20 rule changes in one look, a single summary is reported instead, and
                    // the author is taken from the first changed rule's name only.
                    if (addedNow.Count + removedNow.Count > 20)
                    {
                        // a lot at once - report one summary line, not a flood of evidence per rule
                        string first = (addedNow.Concat(removedNow)).First().Name, trailLine = AuthorOf(trail.Value, first);
                        bool trusted = TrustedPrograms.IsTrusted(trailLine);
                        Report(!trusted, addedNow.Count + removedNow.Count + " firewall rules were changed at once outside Quametix (" + addedNow.Count + " added / changed, " + removedNow.Count + " removed)" + AuthorSuffix(trail.Value, first), "", trailLine, trusted);
                    }
                    else
                    {
                        // A name that is both added and removed is reported once, as "changed";
                        // the matching removal is skipped further down.
                        var changed = new HashSet<string>(addedNow.Select(r => r.Name).Intersect(removedNow.Select(r => r.Name), StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
                        bool outboundOpen = Profiles.Any(p => state[p][2] == 0);
                        foreach (WinFwView.FwRule r in addedNow)
                        {
                            string verb = changed.Contains(r.Name) ? "changed" : "added", trailLine = AuthorOf(trail.Value, r.Name);
                            bool trusted = TrustedPrograms.IsTrusted(trailLine);
                            if (r.Enabled == "Yes" && r.Dir == "In" && r.Action == "Allow" && r.RemoteIp == "Any")
                                Report(!trusted, "Firewall rule " + verb + " outside Quametix - opens this computer to the internet: " + Describe(r) + AuthorSuffix(trail.Value, r.Name), r.Name, trailLine, trusted);
                            else if (r.Enabled == "Yes" && r.Dir == "Out" && r.Action == "Allow" && outboundOpen)
                                Report(false, "Outbound rule " + verb + " outside Quametix - this program connects out without Quametix asking: " + Describe(r) + AuthorSuffix(trail.Value, r.Name), r.Name, trailLine, trusted);
                            else
                                Report(false, "Firewall rule " + verb + " outside Quametix: " + Describe(r) + AuthorSuffix(trail.Value, r.Name), r.Name, trailLine, trusted);
                        }
                        foreach (WinFwView.FwRule r in removedNow.Where(r2 => !changed.Contains(r2.Name)))
                        {
                            string trailLine = AuthorOf(trail.Value, r.Name);
                            Report(false, "Firewall rule removed outside Quametix: " + Describe(r) + AuthorSuffix(trail.Value, r.Name), r.Name, trailLine, TrustedPrograms.IsTrusted(trailLine));
                        }
                    }
                }
                // The snapshots advance only after a full pass; an exception or a failed rule read
                // keeps the old baseline, so the change is reported on a later look.
                lastCounts = idCount; lastRules = idRule; lastStates = state;
            }
            catch (Exception ex)
            {
                log("firewall change watch: " + ex.Message);
            }
            finally { Interlocked.Exchange(ref busy, 0); }
        }

        // on / off / unknown as 1 / 0 / null
        static int? ToInt(bool? value) { return value.HasValue ? (int?)(value.Value ? 1 : 0) : null; }

        // run netsh and wait (used only to re-assert a profile setting that something else switched away)
        static bool RunNetsh(string arguments)
        {
            // The tracker is written before netsh runs, so the change it makes is seen as
            // Quametix's own in the following looks, even when netsh fails.
            OwnChangeTracker.Record("policy");
            try
            {
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    // Both redirected streams are read to the end before waiting, so a full output
                    // buffer cannot hold netsh up; any start failure returns false.
                    p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        void Report(bool alert, string text, string rule = null, string program = null, bool trusted = false)
        {
            if (trusted) text += " (trusted program)";
            WinFwView.FirewallChange change = new WinFwView.FirewallChange { Utc = DateTime.UtcNow, Alert = alert, Text = text, Rule = rule ?? "", Program = program ?? "" };
            // The history is capped at the newest 300 entries; older ones are dropped from the
            // front.
            lock (recent) { recent.Add(change); if (recent.Count > 300) recent.RemoveRange(0, recent.Count - 300); }
            log((alert ? "FIREWALL CHANGED: " : "firewall change: ") + text);
            if (alert) AlertService.Raise("tamper", text, null);
            Action<WinFwView.FirewallChange> handler = Changed;
            // An exception from a subscriber is ignored so that it cannot break the check or the
            // rest of the report.
            if (handler != null) try { handler(change); } catch { }
        }

        // Which program made each firewall rule change in the last three minutes, from the Windows Firewall
        // event log (the writing program is in "ModifyingApplication").
        // Name comes back "" for changes that are not about one rule, e.g. to a profile.
        static Dictionary<string, string> ReadChangeAuthors()
        {
            Dictionary<string, string> out1 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The query covers events from the last 180000 ms (three minutes), the same window
                // used for Quametix's own recent work.
                System.Diagnostics.Eventing.Reader.EventLogQuery query = new System.Diagnostics.Eventing.Reader.EventLogQuery("Microsoft-Windows-Windows Firewall With Advanced Security/Firewall", System.Diagnostics.Eventing.Reader.PathType.LogName, "*[System[TimeCreated[timediff(@SystemTime) <= 180000]]]");
                using (System.Diagnostics.Eventing.Reader.EventLogReader reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query))
                    for (System.Diagnostics.Eventing.Reader.EventRecord rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
                        using (rec)
                        {
                            System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
                            xml.LoadXml(rec.ToXml());
                            string name = "", program = "";
                            foreach (System.Xml.XmlNode node in xml.GetElementsByTagName("Data"))
                            {
                                System.Xml.XmlAttribute id = node.Attributes != null ? node.Attributes["Name"] : null;
                                if (id == null) continue;
                                if (id.Value == "RuleName") name = node.InnerText;
                                else if (id.Value == "ModifyingApplication") program = node.InnerText;
                            }
                            if (program.Length == 0) continue;
                            // When one name occurs in several events, the later event overwrites
                            // the earlier; changes without a rule name all share the "" key, which
                            // is the entry profile alerts look up.
                            if (name.Length > 0) out1[name] = program; else out1[""] = program;
                        }
            }
            catch { }
            return out1;
        }

        static string AuthorOf(Dictionary<string, string> authors, string ruleName)
        {
            string cur;
            return authors != null && authors.TryGetValue(ruleName ?? "", out cur) && !string.IsNullOrEmpty(cur) ? cur : "";
        }

        static string AuthorSuffix(Dictionary<string, string> authors, string ruleName)
        {
            string by = AuthorOf(authors, ruleName);
            return by.Length == 0 ? "" : " - by " + by;
        }

        static int?[] ReadProfileState(string profile)
        {
            // Slot order is enabled, default inbound, default outbound, block-all-inbound; Check
            // reads them as [0]..[3], and null (unknown) never matches a transition test.
            return new int?[] { ToInt(FirewallHelper.GetFirewallEnabled(profile)), FirewallHelper.GetDefaultInboundAction(profile), FirewallHelper.GetDefaultOutboundAction(profile), ToInt(FirewallHelper.GetBlockAllInbound(profile)) };
        }

        bool GrewSinceLast(KeyValuePair<string, int> entry)
        {
            int old; lastCounts.TryGetValue(entry.Key, out old);
            return entry.Value > old;
        }

        WinFwView.FwRule LastRuleFor(KeyValuePair<string, int> entry) { return lastRules[entry.Key]; }
    }
}
