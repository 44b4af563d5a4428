/*
 * Runs an offline self-test of NetworkList's dynamic firewall rules. The static hooks of
 * NetworkList and AbuseReporter are pointed at a temporary folder, a settable clock, a fake list
 * server and the recording FakeFirewall, and all of them are put back in the finally block. The
 * pure PlanRules planner is checked first on hand-built rule maps. A simulated timeline then
 * drives NetworkList.Refresh minute by minute, changing the served list, the server mode, the plan
 * flag and the on/off switch between checks. The end-to-end checks depend on their order, because
 * rules, fetch counts and the clock carry over from one to the next, and the number of failures is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Firewall;

namespace App {
	// End-to-end tests for the Quametix network list (dynamic firewall rules):
	// a fake relayer, a recorded rule backend, and the real file/status code.
	// Fully temporary - before and after, no network, firewall or real relayer.
	internal static class NetworkListSelfTest {
		/// <summary>
		/// In-memory IRuleStore that records every call so checks can count rule writes, deletions
		/// and attempts to write a rule with no address filter.
		/// </summary>
		sealed class FakeFirewall : IRuleStore {
			/// <summary>
			/// Rule name to stored address text, with names compared case-insensitively; the checks
			/// also write to it directly to plant existing rules.
			/// </summary>
			public readonly Dictionary<string, string> RuleAddresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			/// <summary>
			/// Holds the inbound flag passed to TryAddRule, so "all true" means every rule written
			/// was inbound.
			/// </summary>
			public readonly Dictionary<string, bool> RuleEnabled = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
			/// <summary>
			/// WriteCount grows on every TryAddRule call, including refused and empty ones, so it
			/// measures attempts rather than successes.
			/// </summary>
			public int WriteCount, DeleteCount, EmptyRuleCount;
			/// <summary>
			/// When set, every write with a real address list fails, which stands in for the
			/// platform refusing a rule.
			/// </summary>
			public bool RefuseWrites;
			/// <summary>
			/// Returns a copy of the rules whose names start with the prefix, ignoring case, so
			/// callers cannot change the store through the result.
			/// </summary>
			public Dictionary<string, string> LoadRules(string prefix) {
				return RuleAddresses.Where(ab => ab.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToDictionary(ab => ab.Key, ab => ab.Value, StringComparer.OrdinalIgnoreCase);
			}
			public bool TryAddRule(string name, bool inbound, string remoteAddresses, string description, string group) {
				WriteCount++;
				// An empty or "*" remote address list would make the rule match every address, so
				// it is counted in EmptyRuleCount and rejected before RefuseWrites is looked at.
				if (string.IsNullOrEmpty(remoteAddresses) || remoteAddresses == "*") { EmptyRuleCount++; return false; }
				if (RefuseWrites) return false;
				RuleAddresses[name] = string.Join(",", remoteAddresses.Split(',').Select(x => x.IndexOf(':') < 0 ? x + "/255.255.255.255" : x).ToArray());
				RuleEnabled[name] = inbound;
				return true;
			}
			public void RemoveRule(string name) { DeleteCount++; RuleAddresses.Remove(name); RuleEnabled.Remove(name); }
			/// <summary>
			/// Gives an error text only while writes are refused, so the status checks can find
			/// "refused" in last_error.
			/// </summary>
			public string LastError { get { return RefuseWrites ? "refused (test)" : null; } }
			/// <summary>
			/// Flattens all rules back into bare addresses by removing the host mask added in
			/// TryAddRule, which lets checks compare them with the served list.
			/// </summary>
			public HashSet<string> GetAllAddresses() {
				return new HashSet<string>(RuleAddresses.Values.SelectMany(ab => ab.Split(',')).Select(ab => ab.Replace("/255.255.255.255", "")), StringComparer.OrdinalIgnoreCase);
			}
		}

		/// <summary>
		/// Returns the number of failed checks, with an unexpected exception counted as one
		/// failure, so zero means every check passed.
		/// </summary>
		public static int RunSelfTest() {
			var log = new StringBuilder(); int failCount = 0, totalCount = 0;
			// Records one check: the description, whether it passed, and an optional detail that
			// is shown in brackets to help explain a failure.
			Action<string, bool, string> check = (ab, ac, ad) => {
				totalCount++; if (!ac) failCount++;
				log.AppendLine((ac ? "PASS  " : "FAIL  ") + ab + (string.IsNullOrEmpty(ad) ? "" : "   [" + ad + "]"));
			};
			// A fresh folder under the temp path, named with the first eight hex digits of a GUID,
			// so repeated runs never share state files.
			var saveDir = Path.Combine(Path.GetTempPath(), "quametix-selftest-netlist-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			// Every static hook that the test replaces is saved before the try, so the finally
			// block can put back exactly what the application had.
			var oldDir = NetworkList.DataDirectory; var oldNow = NetworkList.UtcClock; var oldOk = NetworkList.InPlanCheck; var oldBackend = NetworkList.FetchList; var oldEffective = NetworkList.Firewall;
			var oldMode = NetworkList.EntriesSnapshot; var oldEnabled = NetworkList.OnOverride; var oldQuery = NetworkList.OwnerLookup;
			var oldPPath = AbuseReporter.DataFolder; var oldInNet = AbuseReporter.IsWhitelistedCheck; var oldIp = AbuseReporter.IsOwnAddressCheck;
			var oldLocal = AbuseReporter.OwnAddressSource; var oldMembers = AbuseReporter.PhoneAddressSource; var oldLanServers = AbuseReporter.VpnAddressSource;
			var oldOpenVpn = AbuseReporter.FirewallRuleLookup; var oldOpenVpn2 = AbuseReporter.IsOwnIpv6PrefixCheck;
			try {
				// From here until the finally block, status and list files are written only to the
				// temporary folder.
				Directory.CreateDirectory(saveDir);
				NetworkList.DataDirectory = saveDir;
				AbuseReporter.DataFolder = saveDir;
				// The clock hook reads this local through a closure, so any later assignment to
				// now moves time for NetworkList without real waiting.
				DateTime now = new DateTime(2026, 11, 2, 8, 0, 0, DateTimeKind.Utc);
				NetworkList.UtcClock = () => now;
				// serverAccepts is captured the same way, so flipping it later simulates the plan
				// check failing.
				var serverAccepts = true; NetworkList.InPlanCheck = () => serverAccepts;
				// Forces the feature on no matter what the settings say; it is set to false later
				// to test switching off.
				NetworkList.OnOverride = true;
				var whitelist = new HashSet<string> { "203.0.113.206" };
				var mode = "1";
				// The whitelist set stays live, so adding an address to it later makes that
				// address whitelisted from the next tick on.
				AbuseReporter.IsWhitelistedCheck = x => whitelist.Contains(x);
				AbuseReporter.IsOwnAddressCheck = x => x == "203.0.113.200"; // this PC's outside address
				AbuseReporter.OwnAddressSource = () => new[] { "203.0.113.0/25" };
				AbuseReporter.PhoneAddressSource = () => new[] { "93.184.216.34" };
				AbuseReporter.VpnAddressSource = () => new[] { "203.0.113.150" };
				// Simulates one address being covered by an existing allow rule, which must keep
				// it out of every block rule.
				AbuseReporter.FirewallRuleLookup = x => x == "80.90.100.110" ? "IPBan_GlobalWhitelist_0" : null;
				// Anything in this /64 counts as the computer's own IPv6 prefix, so
				// 2a01:4f8:aa:bb::77 must never be blocked.
				AbuseReporter.IsOwnIpv6PrefixCheck = x => x.StartsWith("2a01:4f8:aa:bb:", StringComparison.OrdinalIgnoreCase);
				// The snapshot value returned to NetworkList is changed from "1" to "2" at the
				// same time as the whitelist, so the next tick sees different data.
				NetworkList.EntriesSnapshot = () => mode;
				var backend = new FakeFirewall();
				NetworkList.Firewall = backend;
				// a fake relayer: serves the list with an etag; asked with the same etag it answers 'unchanged'
				var serverList = new List<string>();
				// Mode switch for the fake server: "ok" serves the list, "down" fails as
				// unreachable, "old" reports that approval is unsupported, "essentials" says the
				// list is not included.
				var serverMode = "ok";
				int fetches = 0;
				string sentEtag = null;
				// The etag is built from the list count plus the hash of the joined list, so it
				// stays the same within a run and changes when the list changes; NetworkList
				// stores it and sends it back on the next fetch.
				Func<string> serverEtag = () => "e" + serverList.Count + "-" + string.Join(",", serverList.ToArray()).GetHashCode().ToString("x8");
				// Counts every fetch and remembers the etag sent, so checks can prove how often
				// and how NetworkList asked.
				Func<string, NetworkList.ListFetchResult> query = etag => {
					fetches++; sentEtag = etag;
					if (serverMode == "down") return new NetworkList.ListFetchResult { Error = "the Quametix relayer cannot be reached (timeout)" };
					if (serverMode == "old") return new NetworkList.ListFetchResult { Error = "the relayer does not support device approval yet", ApprovalUnsupported = true };
					var answer = new Dictionary<string, object> { { "ok", true } };
					if (serverMode == "essentials") { answer["included"] = false; answer["count"] = 0; answer["etag"] = ""; return new NetworkList.ListFetchResult { Values = answer }; }
					answer["included"] = true; answer["etag"] = serverEtag(); answer["count"] = serverList.Count; answer["updated"] = "2026-11-02T07:00:00Z";
					// When the etag matches, only "unchanged" is returned and no list, so
					// NetworkList must keep the rules it already has.
					if (etag == serverEtag()) answer["unchanged"] = true; else answer["list"] = string.Join("\n", serverList.ToArray());
					return new NetworkList.ListFetchResult { Values = answer };
				};
				NetworkList.FetchList = query;
				// One tick is one Refresh call with the clock unchanged; minutes(m) moves the
				// clock forward one minute before each of m ticks.
				Action tick = () => NetworkList.Refresh(null);
				Action<int> minutes = m => { for (int n = 0; n < m; n++) { now = now.AddMinutes(1); tick(); } };
				// the addresses the relayer may serve but that must never be blocked
				var protectedAddresses = new[] { "10.0.0.7", "192.168.1.20", "172.16.3.3", "100.64.0.9", "127.0.0.1", "169.254.1.1", "fd00::5", "fe80::1",
					"203.0.113.206", "203.0.113.200", "203.0.113.44", "93.184.216.34", "203.0.113.150", "80.90.100.110", "2a01:4f8:aa:bb::77", "104.16.1.1", "2606:4700::1" };
				for (int n = 1; n <= 400; n++) serverList.Add("45." + (n / 100 + 1) + "." + (n % 100) + ".9");
				// The 17 protected entries are served too, so the exclusion logic has to filter
				// them; that is why the status later expects excluded=17.
				serverList.AddRange(protectedAddresses);
				// One public IPv6 address that must be blocked brings the blockable total to 401.
				serverList.Add("2a03:9:8:7::1");
				// The rule names have to share the product prefix, yet never match the ban-rule
				// prefix.
				check("rule names: 'Quametix Network list N (in)' - removed by the uninstaller (a 'Quametix' rule), never kept as a ban ('Quametix Ban ...')", NetworkList.RuleName(3) == "Quametix Network list 3 (in)" && "Quametix Network list ".StartsWith("Quametix") && !"Quametix Network list ".StartsWith("Quametix Ban ", StringComparison.OrdinalIgnoreCase), NetworkList.RuleName(3));
				// the relayer's text: single addresses only
				var parsed = NetworkList.ParseIpList("");
				check("the relayer's text: only single valid addresses (never '*', a range, a CIDR, a name), duplicates once, canonical", string.Join(",", parsed.ToArray()) == "1.2.3.4,9.9.9.9,2a03:9::1,4.3.2.1", string.Join(",", parsed.ToArray()));

				// ===== planning =====
				var rules = new SortedDictionary<int, List<string>>();
				// 120 distinct addresses: n/100 is 0 or 1 and n%100 gives the last octet, so n=100
				// gives 60.0.1.0.
				var target = new HashSet<string>(Enumerable.Range(1, 120).Select(n => "60.0." + (n / 100) + "." + (n % 100)));
				// Arguments are existing rules, wanted addresses, addresses that must be removed,
				// at most 50 per rule, and a 0.3 stale fraction; on an empty map, Action 3 marks a
				// new rule.
				var steps = NetworkList.PlanRules(rules, target, new string[0], 50, 0.3);
				check("plan: 120 addresses -> 3 new rules (50, 50, 20)", steps.Count == 3 && steps.All(st => st.Action == 3) && steps.Select(st => st.Addresses.Count).SequenceEqual(new[] { 50, 50, 20 }), string.Join(",", steps.Select(st => st.Addresses.Count.ToString()).ToArray()));
				// Applying the planned steps to the map gives the later plans a realistic
				// three-rule state: rules 1 and 2 full, rule 3 holding 20.
				foreach (var st in steps) rules[st.RuleId] = st.Addresses;
				check("plan: nothing changed -> no rule write", NetworkList.PlanRules(rules, target, new string[0], 50, 0.3).Count == 0, "");
				// a few addresses gone (10 % of a rule): the full rules are NOT rewritten, the new
				// addresses go to one place
				var c1b = new HashSet<string>(target);  foreach (var old in rules[1].Take(5).Concat(rules[2].Take(5)).ToList()) c1b.Remove(old);
				for (int n = 0; n < 10; n++) c1b.Add("61.0.0." + n);
				var steps2 = NetworkList.PlanRules(rules, c1b, new string[0], 50, 0.3);
				check("plan: a few addresses dropped (10 % of a rule) + 10 new -> the full rules are NOT rewritten; the new ones go to one place", steps2.Count == 1 && steps2.Count(st => st.RuleId == 1 || st.RuleId == 2) == 0, string.Join(";", steps2.Select(st => st.RuleId.ToString() + ":" + st.Addresses.Count + "/p" + st.Action).ToArray()));
				// a rule with an address that may not be blocked -> rewritten at once (priority 0)
				var mine = rules[2][7];
				var stepsM = NetworkList.PlanRules(rules, new HashSet<string>(target.Where(x => x != mine)), new[] { mine }, 50, 0.3);
				check("plan: an address that must go (whitelisted / own) -> its rule rewritten at once (priority 0), only that rule", stepsM.Count == 1 && stepsM[0].RuleId == 2 && stepsM[0].Action == 0 && !stepsM[0].Addresses.Contains(mine) && stepsM[0].Addresses.Count == 49, string.Join(";", stepsM.Select(st => st.RuleId.ToString() + ":" + st.Addresses.Count + "/p" + st.Action).ToArray()));
				// a rule 40 % stale: rewritten and refilled with the new addresses
				var stale = new HashSet<string>(target.Except(rules[1].Take(20)));
				for (int n = 0; n < 20; n++) stale.Add("62.0.0." + n);
				var stepsS = NetworkList.PlanRules(rules, stale, new string[0], 50, 0.3);
				check("plan: a rule 40 % stale -> rewritten and refilled with the new addresses (no extra rule)", stepsS.Count == 1 && stepsS[0].RuleId == 1 && stepsS[0].Addresses.Count == 50 && stepsS[0].Addresses.Count(x => x.StartsWith("62.")) == 20, string.Join(";", stepsS.Select(st => st.RuleId + ":" + st.Addresses.Count).ToArray()));
				// empty list -> every rule removed (and never a rule with no address - a rule with no filter blocks everything)
				var stepsE = NetworkList.PlanRules(rules, new HashSet<string>(), new string[0], 50, 0.3);
				check("plan: an empty list -> every rule deleted (never an empty rule = block everything)", stepsE.Count == 3 && stepsE.All(st => st.Addresses.Count == 0), "");
				// compaction: many tiny rules -> at most twice the rules needed + 2
				var spread = new SortedDictionary<int, List<string>>();
				// Twelve rules of one address each; 12 addresses need one rule of 50, so the limit
				// works out to 2×1+2 = 4 rules.
				for (int n = 1; n <= 12; n++) spread[n] = new List<string> { "63.0.0." + n };
				// The check counts rules left after deletions plus new rules, and it also requires
				// that the planned addresses plus the addresses in untouched rules still add up to
				// 12.
				var stepsK = NetworkList.PlanRules(spread, new HashSet<string>(spread.Values.SelectMany(vv => vv)), new string[0], 50, 0.3);
				check("plan: many tiny rules -> compacted (at most twice the rules needed + 2)", spread.Count - stepsK.Count(st => st.Addresses.Count == 0) + stepsK.Count(st => st.Action == 3) <= 4 && stepsK.SelectMany(st => st.Addresses).Count() + spread.Where(kv => !stepsK.Any(st => st.RuleId == kv.Key)).Sum(kv => kv.Value.Count) == 12, string.Join(";", stepsK.Select(st => st.RuleId.ToString() + ":" + st.Addresses.Count + "/p" + st.Action).ToArray()));

				// ===== end to end (offline: fake relayer, recording backend, temporary folder) =====
				tick();
				check("first tick: the list is fetched once", fetches == 1 && sentEtag == "", "fetches " + fetches);
				check("at most 5 rule writes a minute (no burst)", backend.WriteCount == 5, "writes " + backend.WriteCount);
				minutes(1);
				// 401 addresses need nine rules of 50 (8×50+1), so the second minute may finish
				// after nine writes or end at ten.
				check("... 5 more the next minute", backend.WriteCount == 9 || backend.WriteCount == 10, "writes " + backend.WriteCount);
				minutes(5);
				var after = backend.GetAllAddresses();
				// 400 generated IPv4 addresses plus the one public IPv6 address give 401.
				check("after a few minutes all wanted addresses are blocked", serverList.Count(after.Contains) == 401, after.Count + " in rules");
				check("NEVER in a rule: LAN, loopback, CGNAT, link-local, own, own /64, whitelisted, own network, phones, VPN server, allow-rule address, Cloudflare", !protectedAddresses.Any(after.Contains), string.Join(",", protectedAddresses.Where(after.Contains).ToArray()));
				check("inbound only, 50 addresses at most per rule, names 'Quametix Network list N (in)', never an empty rule", backend.RuleEnabled.Values.All(bb => bb) && backend.RuleAddresses.Values.All(bb => bb.Split(',').Length <= 50) && backend.RuleAddresses.Keys.All(bb => bb.StartsWith("Quametix Network list ") && bb.EndsWith(" (in)")) && backend.EmptyRuleCount == 0, string.Join(",", backend.RuleAddresses.Keys.ToArray()));
				var st1 = NetworkList.ReadStatus();
				// The status file is read back through NetworkList, so its keys and formats are
				// part of what is tested.
				check("status file: counts, UTC times, etag", st1.ContainsKey("blocked") && st1["blocked"] == "401" && st1["excluded"] == "17" && st1["etag"] == serverEtag() && st1["checked_utc"].EndsWith("Z") && st1["pending"] == "0", string.Join(" ", st1.Select(bb => bb.Key + "=" + bb.Value).ToArray()));
				var wrAfter = backend.WriteCount; var offAfter = backend.DeleteCount;
				// An hour of ticks with nothing changed must cause no write, no delete and no
				// fetch, which shows the list is not fetched again within an hour.
				minutes(60);
				check("an hour with nothing changed: NO rule write (no churn) and no new fetch", backend.WriteCount == wrAfter && backend.DeleteCount == offAfter && fetches == 1, "writes " + (backend.WriteCount - wrAfter) + ", fetches " + fetches);
				// A six-hour jump must lead to a fetch that sends back the stored etag, which the
				// fake answers with "unchanged".
				now = now.AddHours(6);
				tick();
				check("after 6 hours: fetched again with the etag - 'unchanged', no rule write", fetches == 2 && sentEtag == serverEtag() && backend.WriteCount == wrAfter, "etag " + sentEtag);
				// a whitelisted address is blocked - removed from its rule
				const string wl = "45.1.50.9";
				whitelist.Add(wl); mode = "2"; now = now.AddMinutes(1); tick();
				check("whitelisted now: removed from its rule in the next minute", !backend.GetAllAddresses().Contains(wl) && backend.WriteCount == wrAfter + 1, "writes " + (backend.WriteCount - wrAfter));
				check("the AI / dialog says why it is not blocked", NetworkList.Explain(wl).Contains("NOT blocked on this computer: whitelisted"), NetworkList.Explain(wl));
				check("lookup: on the list and blocked, with the rule", NetworkList.Explain("45.1.20.9").Contains("blocked inbound by the rule 'Quametix Network list"), NetworkList.Explain("45.1.20.9"));
				check("lookup: not on the list", NetworkList.Explain("8.8.4.4").Contains("NOT on the Quametix network list"), NetworkList.Explain("8.8.4.4"));
				check("lookup: LAN address on the list is never blocked (and says why)", NetworkList.Explain("192.168.1.20").Contains("not a public internet address"), NetworkList.Explain("192.168.1.20"));
				// a list change
				wrAfter = backend.WriteCount; var offb = backend.DeleteCount;
				// Removing the first four addresses leaves their rules at most 8 % stale, so they
				// are left alone, and the eight new addresses should fit into a single new rule.
				serverList.RemoveRange(0, 4); for (int n = 0; n < 8; n++) serverList.Add("46.0.0." + (n + 1));
				now = now.AddHours(6); tick(); minutes(3);
				var after2 = backend.GetAllAddresses();
				check("a changed list: the new addresses are blocked with ONE new rule; the full rules are not rewritten", serverList.Where(bb => !protectedAddresses.Contains(bb) && bb != wl).All(after2.Contains) && backend.WriteCount - wrAfter == 1 && backend.DeleteCount == offb, "writes " + (backend.WriteCount - wrAfter) + ", deletes " + (backend.DeleteCount - offb));
				// Windows refuses a rule: next time in 10 minutes, shown in the status
				backend.RefuseWrites = true; wrAfter = backend.WriteCount;
				// After the six-hour jump the fetch brings the new address, and the refused write
				// must not be retried during the next five minutes.
				serverList.Add("47.0.0.1"); now = now.AddHours(6); tick(); minutes(5);
				check("Windows refuses a rule: tried again only after 10 minutes, the problem is in the status", backend.WriteCount - wrAfter == 1 && NetworkList.ReadStatus()["last_error"].Contains("refused"), "writes " + (backend.WriteCount - wrAfter));
				backend.RefuseWrites = false;
				// Six more minutes makes eleven after the refused write, past the 10-minute retry
				// delay.
				minutes(6);
				check("... and written then", backend.GetAllAddresses().Contains("47.0.0.1"), "");
				// relayer unreachable: the rules stay, retried after 30 minutes
				int rulesBefore = backend.RuleAddresses.Count; serverMode = "down"; int fetchesBefore = fetches;
				// The tick after the jump fetches and fails, and then 29 minutes go by without
				// another fetch.
				now = now.AddHours(6); tick(); minutes(29);
				check("relayer unreachable: the rules stay, retried after 30 minutes (not every minute)", backend.RuleAddresses.Count == rulesBefore && fetches == fetchesBefore + 1 && NetworkList.ReadStatus()["last_error"].Contains("cannot be reached"), "fetches " + (fetches - fetchesBefore));
				minutes(1);
				check("... retried after 30 minutes", fetches == fetchesBefore + 2, "fetches " + (fetches - fetchesBefore));
				// an older relayer ('unknown request'): the rules stay, asked again after 6 h
				serverMode = "old"; now = now.AddMinutes(30); tick(); fetchesBefore = fetches;
				minutes(60);
				check("an older relayer ('unknown request'): rules unchanged, asked again only after 6 hours", backend.RuleAddresses.Count == rulesBefore && fetches == fetchesBefore && NetworkList.Describe().Contains("does not offer the network list yet"), NetworkList.Describe());
				serverMode = "ok";
				// off: rules removed
				NetworkList.OnOverride = false;
				// Switching off removes at most 25 rules per tick, and Math.Max handles the case
				// of fewer rules than that.
				tick();
				check("switched off: rules removed (25 a minute)", backend.RuleAddresses.Count == Math.Max(0, rulesBefore - 25), backend.RuleAddresses.Count + " left");
				minutes(2);
				// The saved list file has to be deleted along with the rules.
				check("switched off: all network list rules gone, the list file too", backend.RuleAddresses.Count == 0 && !File.Exists(Path.Combine(saveDir, "netlist.txt")) && NetworkList.Describe().StartsWith("Switched off"), NetworkList.Describe());
				NetworkList.OnOverride = true;
				fetchesBefore = fetches;
				// Turning the feature back on must fetch within these ten minutes instead of
				// waiting for the six-hour interval, and only once.
				minutes(10);
				check("on again: fetched at once (not after 6 h) and applied again", fetches == fetchesBefore + 1 && serverList.Where(bb => !protectedAddresses.Contains(bb) && bb != wl).All(backend.GetAllAddresses().Contains), backend.RuleAddresses.Count + " rules");
				// plan downgrade: the licence no longer includes the list - every rule removed
				serverAccepts = false;
				minutes(2);
				check("plan downgrade to Essentials / licence not valid: every rule removed, the AI says it is a Pro feature", backend.RuleAddresses.Count == 0 && NetworkList.Explain("45.1.20.9") == "The Quametix network list is part of the Pro plan (Help > License).", NetworkList.Explain("45.1.20.9"));
				serverAccepts = true;
				serverMode = "essentials";
				minutes(10);
				// Here the plan check passes but the server reports the list as not included,
				// which must also leave nothing blocked.
				check("the relayer says 'not included' (Essentials licence): nothing is blocked", backend.RuleAddresses.Count == 0 && NetworkList.ReadStatus()["state"] == "not in plan", NetworkList.ReadStatus()["state"]);
				serverMode = "ok";
				// After Reset and a jump past the refetch interval, ten minutes are allowed to
				// rebuild the rules, so the kill-switch check has rules to remove.
				NetworkList.Reset(); now = now.AddHours(7); minutes(10);
				rulesBefore = backend.RuleAddresses.Count;
				serverList.Clear(); now = now.AddHours(6);
				tick();
				minutes(3);
				// rulesBefore > 0 makes sure removal was really tested, and EmptyRuleCount shows
				// the empty list never turned into a catch-all rule.
				check("the relayer's kill switch (empty list): every rule removed", rulesBefore > 0 && backend.RuleAddresses.Count == 0 && backend.EmptyRuleCount == 0, rulesBefore + " -> " + backend.RuleAddresses.Count);

				// start-up sweep: a rule with our prefix that is not ours as we write it is removed, a range in our rule is rewritten away
				NetworkList.Reset(); File.Delete(Path.Combine(saveDir, "netlist_status.txt"));
				backend.RuleAddresses.Clear();
				// serverList was cleared just before, so after this it holds only these two
				// addresses.
				serverList.AddRange(new[] { "48.0.0.1", "48.0.0.2" });
				// The rule has a valid name but holds a range, so it must be rewritten down to
				// single addresses.
				backend.RuleAddresses["Quametix Network list 1 (in)"] = "48.0.0.1/255.255.255.255,10.0.0.0-10.255.255.255"; // a range in our rule
				backend.RuleEnabled["Quametix Network list 1 (in)"] = true;
				// This name has the prefix but not the numbered "(in)" format, so the sweep must
				// remove it.
				backend.RuleAddresses["Quametix Network list old"] = "*"; // our prefix, not our name format
				tick();
				check("start-up: a rule with our prefix that is not ours as we write it is removed; a range in our rule is rewritten away", !backend.RuleAddresses.ContainsKey("Quametix Network list old") && !backend.RuleAddresses.Values.Any(bb => bb.Contains("10.0.0.0")) && backend.GetAllAddresses().Contains("48.0.0.2"), string.Join(" | ", backend.RuleAddresses.Select(bb => bb.Key + "=" + bb.Value).ToArray()));
			} catch (Exception ex) { failCount++; log.AppendLine("FAIL  exception: " + ex); } finally {
				NetworkList.DataDirectory = oldDir; NetworkList.UtcClock = oldNow; NetworkList.InPlanCheck = oldOk; NetworkList.FetchList = oldBackend; NetworkList.Firewall = oldEffective; NetworkList.EntriesSnapshot = oldMode;
				NetworkList.OnOverride = oldEnabled; NetworkList.OwnerLookup = oldQuery;
				AbuseReporter.DataFolder = oldPPath; AbuseReporter.IsWhitelistedCheck = oldInNet; AbuseReporter.IsOwnAddressCheck = oldIp;
				AbuseReporter.OwnAddressSource = oldLocal; AbuseReporter.PhoneAddressSource = oldMembers; AbuseReporter.VpnAddressSource = oldLanServers;
				AbuseReporter.FirewallRuleLookup = oldOpenVpn; AbuseReporter.IsOwnIpv6PrefixCheck = oldOpenVpn2;
				// Called after the hooks are back, so the in-memory state left by the test is
				// cleared under the application's own settings.
				NetworkList.Reset();
				// The temporary folder is deleted on a best-effort basis, and a failure to delete
				// it does not change the result.
				try { Directory.Delete(saveDir, true); } catch { }
			}
			// The summary goes in front of the log, so the first line shows the pass count and any
			// failures.
			log.Insert(0, "Quametix network list self-test " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": " + (totalCount - failCount) + " of " + totalCount + " passed" + (failCount > 0 ? ", " + failCount + " FAILED" : "") + " (offline - fake relayer + firewall, temporary folder)\r\n\r\n");
			// The log file is written to the temp path, and a failed write is ignored so it cannot
			// change the returned count.
			try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-netlist.txt"), log.ToString()); } catch { }
			return failCount;
		}
	}
}
