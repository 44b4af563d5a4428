using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using WinFwView;

namespace Firewall {
    // Self-test: "Quametix --selftest-banrules".
    internal static class BanRuleSelfTest {
        // The log goes to quametix-selftest-banrules.txt in the temp
        // directory. Only a temporary ban list and a fake firewall are
        // used; the real rules and the real ban list are not touched.

        [DllImport("kernel32.dll")] static extern bool AttachConsole(int processId);
        [DllImport("kernel32.dll")] static extern IntPtr GetStdHandle(int handle);
        static readonly StringBuilder output = new StringBuilder();
        static int passed;
        static int failed;
        static void Log(string line) { output.AppendLine(line); }
        static void Check(string name, bool ok, string detail = null) {
            if (ok) passed++; else failed++;
            Log((ok ? "PASS  " : "FAIL  ") + name + (string.IsNullOrEmpty(detail) ? "" : "  -> " + detail));
        }
        // builds one line in the format the BanStore reads (ten tab-separated fields)
        static string FormatBanLine(string address, DateTime banned, DateTime? expires, string state, int attempts) {
            return string.Join("\t", new string[] { address, banned.ToLocalTime().ToString("o", CultureInfo.InvariantCulture), (expires.HasValue ? expires.Value.ToLocalTime().ToString("o", CultureInfo.InvariantCulture) : "never"), "Failed logins: 1x VNC (self-test)", "1", "manual", state, attempts.ToString(CultureInfo.InvariantCulture), "", "" });
        }
        // addresses no other part writes
        static List<string> MakeAddresses(int count, int block) {
            List<string> addresses = new List<string>();
            for (int i = 0; i < count; i++) addresses.Add("198.51." + block + "." + (i + 1));
            return addresses;
        }
        public static int Run() {
            Log("Quametix --selftest-banrules  (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " local)");
            string folder = Path.Combine(Path.GetTempPath(), "quametix-selftest-banrules-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try {
                Directory.CreateDirectory(folder);
                foreach (Action<string> part in new Action<string>[] { TestRulePlan, TestUnchangedBanSet, TestScannerStorm, TestOneExpiry, TestAllReleased }) {
                    try { part(folder); }
                    catch (Exception partError) { failed++; Log("FAIL  exception: " + partError); }
                }
            } catch (Exception error) { failed++; Log("FAIL  exception: " + error); }
            Log("");
            Log("RESULT: " + passed + " passed, " + failed + " failed. Only a temporary ban list (" + folder + ", removed) and a fake firewall were used - nothing real was changed.");
            string text = output.ToString();
            try { Directory.Delete(folder, true); } catch { }
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-banrules.txt"), text, new UTF8Encoding(false)); } catch { }
            // plus a console when started from one; otherwise there is none
            try {
                IntPtr handle = GetStdHandle(-11);
                if (handle == IntPtr.Zero || handle == new IntPtr(-1)) AttachConsole(-1);
                StreamWriter writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
                writer.AutoFlush = true;
                writer.Write(text);
            } catch { }
            return failed;
        }
        // ------------------------ part 1: FwApi / SameAddressSet ------------------------
        static void TestRulePlan(string folder) {
            Log("");
            Log("1. FwApi.BlockRulePlan / SameAddressSet");
            List<string> addresses = MakeAddresses(105, 7);
            string addressList = string.Join(",", addresses.ToArray());
            Func<Dictionary<string, object>> buildRule = () => new Dictionary<string, object> { { "Direction", 1 }, { "Action", 0 }, { "Profiles", int.MaxValue } , { "InterfaceTypes", "All" }, { "Description", "Quametix ban list - addresses banned by Quametix (Ban List). Do not edit: Quametix rewrites this rule." }, { "Grouping", "Quametix" }, { "RemoteAddresses", FakeFirewall.CanonicalRemoteAddresses(addressList) }, { "Enabled", true } };
            Func<Dictionary<string, object>, List<KeyValuePair<string, object>>> plan = current => FirewallHelper.BuildRuleChanges(field => { object value; return current.TryGetValue(field, out value) ? value : null; }, addressList, "Quametix ban list - addresses banned by Quametix (Ban List). Do not edit: Quametix rewrites this rule.", "Quametix");
            Func<List<KeyValuePair<string, object>>, string> describe = list => list.Count == 0 ? "(none)" : string.Join(",", list.Select(change => change.Key).ToArray());
            List<KeyValuePair<string, object>> unchanged = plan(buildRule());
            Check("unchanged rule in Windows' notation (a/255.255.255.255, reversed order): no property put", unchanged.Count == 0, describe(unchanged));
            Dictionary<string, object> profilesRule = buildRule(); profilesRule["Profiles"] = 7;
            List<KeyValuePair<string, object>> profilesChanges = plan(profilesRule);
            Check("Profiles returned as 7 (all three) counts as all profiles: no put", profilesChanges.Count == 0, describe(profilesChanges));
            Dictionary<string, object> interfaceRule = buildRule(); interfaceRule["InterfaceTypes"] = "all";
            List<KeyValuePair<string, object>> interfaceChanges = plan(interfaceRule);
            Check("InterfaceTypes case ignored: no put", interfaceChanges.Count == 0, describe(interfaceChanges));
            Dictionary<string, object> descriptionRule = buildRule(); descriptionRule["Description"] = "edited";
            List<KeyValuePair<string, object>> descriptionChanges = plan(descriptionRule);
            Check("only the edited Description is put", describe(descriptionChanges) == "Description", describe(descriptionChanges));
            Dictionary<string, object> addressRule = buildRule(); addressRule["RemoteAddresses"] = FakeFirewall.CanonicalRemoteAddresses(string.Join(",", addresses.Take(104).ToArray()));
            List<KeyValuePair<string, object>> addressChanges = plan(addressRule);
            Check("one address more: only RemoteAddresses is put (one re-plumb, not four)", describe(addressChanges) == "RemoteAddresses", describe(addressChanges));
            Dictionary<string, object> disabledRule = buildRule(); disabledRule["Enabled"] = false;
            List<KeyValuePair<string, object>> disabledChanges = plan(disabledRule);
            Check("disabled by someone: only Enabled is put", describe(disabledChanges) == "Enabled", describe(disabledChanges));
            Dictionary<string, object> allowRule = buildRule(); allowRule["Action"] = 1;
            List<KeyValuePair<string, object>> allowChanges = plan(allowRule);
            Check("switched to allow by someone: only Action is put", describe(allowChanges) == "Action", describe(allowChanges));
            Check("SameAddressSet: /32, dotted mask, CIDR = a-b range, spaces, order", FirewallHelper.AddressSetsEqual("1.2.3.4/32, 5.6.7.0/24,9.9.9.9/255.255.255.255", "9.9.9.9,5.6.7.0-5.6.7.255 ,1.2.3.4"), null);
            Check("SameAddressSet: IPv6 notations (/128, zero groups, case)", FirewallHelper.AddressSetsEqual("2001:DB8::1/128,2001:db8:0:1::-2001:db8:0:1:ffff:ffff:ffff:ffff", "2001:db8:0:0:0:0:0:1,2001:db8:0:1::/64"), null);
            Check("SameAddressSet: '*' (any address) is never the same as a list", !FirewallHelper.AddressSetsEqual("*", "1.2.3.4") && !FirewallHelper.AddressSetsEqual("", "1.2.3.4"), null);
            Check("SameAddressSet: one address different -> not the same", !FirewallHelper.AddressSetsEqual("1.2.3.4,1.2.3.5", "1.2.3.4,1.2.3.6"), null);
            Dictionary<string, string> realRules = FirewallHelper.GetRemoteAddressesByPrefix("Quametix Ban list ");
            if (realRules.Count == 0) Log("SKIP  no \"Quametix Ban list N\" rules on this machine (read-only check)");
            foreach (string ruleName in realRules.Keys.OrderBy(name => name)) {
                List<string> changes = FirewallHelper.GetRemoteAddressList(ruleName, list => string.Join(",", list.Split(',').Select(address => BanStore.Norm(address) ?? address.Trim()).OrderBy(address => address).ToArray()), "Quametix ban list - addresses banned by Quametix (Ban List). Do not edit: Quametix rewrites this rule.", "Quametix");
                Check("real rule \"" + ruleName + "\" (" + realRules[ruleName].Split(',').Length + " addresses, read only): Windows' own values need no property put", changes != null && changes.Count == 0, changes == null ? "could not read" : changes.Count == 0 ? "(none)" : string.Join(",", changes.ToArray()));
            }
        }
        static BanStore CreateStore(string path, FakeFirewall firewall, bool owner, string mutexName) {
            BanStore store = new BanStore(owner, path, firewall, mutexName);
            return store;
        }
        // a fresh name for each part's stores
        static string NewMutexName() { return "Local\\Quametix.BanList.selftest." + Guid.NewGuid().ToString("N"); }
        // ------------------ part 2: unchanged rules - zero writes, ever ------------------
        static void TestUnchangedBanSet(string folder) {
            Log("");
            Log("2. unchanged ban set (106 bans as on the owner's PC): counters, saves, reloads, edits -> zero rule writes");
            string path = Path.Combine(folder, "banlist-unchanged.txt");
            DateTime baseTime = DateTime.UtcNow;
            List<string> addresses = MakeAddresses(106, 1);
            List<string> lines = addresses.Select((address, index) => FormatBanLine(address, baseTime.AddDays(-1), baseTime.AddDays(6).AddMinutes(index), "active", index)).ToList();
            lines.Add(FormatBanLine("198.51.99.1", baseTime.AddDays(-20), baseTime.AddDays(-13), "history", 3));
            File.WriteAllLines(path, lines.ToArray());
            FakeFirewall firewall = new FakeFirewall();
            firewall.AddSplitRules(addresses);
            string mutexName = NewMutexName();
            BanStore store = CreateStore(path, firewall, true, mutexName);
            Check("start-up against rules already right (Windows' notation, other order): no write", firewall.callCount == 0 && firewall.deleteCount == 0 && store.ruleChanges == 0, firewall.Summary());
            BanStore viewer = CreateStore(path, firewall, false, mutexName);
            Random random = new Random(7);
            int reloads = 0;
            int edits = 0;
            int foreignSaves = 0;
            int flushes = 0;
            for (int i = 1; i <= 6000; i++) {
                store.NoteAttempt(addresses[random.Next(addresses.Count)]);
                if (i % 7 == 0) store.NoteAttempt("::ffff:" + addresses[random.Next(addresses.Count)]);
                if (i % 200 == 0) {
                    store.Flush();
                    flushes++;
                }
                if (i % 300 == 0) store.Purge();
                if (i % 500 == 0) {
                    string address = addresses[random.Next(addresses.Count)];
                    store.Edit(address, address, null, "keep", true);
                    edits++;
                }
                if (i % 400 == 0) {
                    viewer.ReloadIfChanged();
                    reloads++;
                }
                if (i % 1500 == 0) {
                    string[] saved = File.ReadAllLines(path).Select(AddForeignAttempts).ToArray();
                    File.WriteAllLines(path, saved);
                    foreignSaves++;
                    store.Edit(addresses[0], addresses[0], "self-test reason", "keep", false);
                    store.Flush();
                }
            }
            Thread.Sleep(1500);
            store.Flush();
            viewer.ReloadIfChanged();
            Check("6000 attempt counters (" + flushes + " flushes, " + edits + " edits, " + reloads + " viewer reloads, " + foreignSaves + " saves by another process, timers): ZERO rule writes",
                firewall.callCount == 0 && firewall.deleteCount == 0 && firewall.propertyPutCount == 0 && store.ruleChanges == 0 && viewer.ruleChanges == 0,
                firewall.Summary() + ", store writes " + store.ruleChanges + " / viewer " + viewer.ruleChanges);
            int ownerAttempts = store.Active.Sum(ban => ban.Attempts);
            Check("the counters themselves were kept and saved (list read back)", ownerAttempts > 3000 && viewer.Active.Count == 106 && viewer.Active.Sum(ban => ban.Attempts) > 0, "owner attempts " + ownerAttempts + ", viewer sees " + viewer.Active.Count + " bans");
            Check("the rules still hold exactly the 106 banned addresses", firewall.AddressesInRules("(in)").SetEquals(addresses) && firewall.AddressesInRules("(out)").SetEquals(addresses), null);
            BanStore secondOwner = CreateStore(path, firewall, true, mutexName);
            Check("a second owner starting up (window without service) against the same rules: no write", firewall.callCount == 0 && secondOwner.ruleChanges == 0, firewall.Summary());
        }
        // ------------------ part 3: scanner storm ------------------
        static void TestScannerStorm(string folder) {
            Log("");
            Log("3. scanner storm: 60 new bans within ~3 s");
            string path = Path.Combine(folder, "banlist-storm.txt");
            DateTime baseTime = DateTime.UtcNow;
            List<string> addresses = MakeAddresses(106, 2);
            File.WriteAllLines(path, addresses.Select(address => FormatBanLine(address, baseTime.AddDays(-1), baseTime.AddDays(6), "active", 5)).ToArray());
            FakeFirewall firewall = new FakeFirewall();
            firewall.AddRule("Quametix Ban list 1 (in)", true, addresses);
            firewall.AddRule("Quametix Ban list 1 (out)", false, addresses);
            BanStore store = CreateStore(path, firewall, true, NewMutexName());
            store.firewallSyncInterval = TimeSpan.FromSeconds(2);
            Check("start-up: the older 106-address list 1 is split once into lists of at most 50", firewall.AddressesOf("Quametix Ban list 1 (in)").Count == 50 && firewall.AddressesInRules("(in)").SetEquals(addresses) && firewall.AddressesInRules("(out)").SetEquals(addresses) && firewall.LoadRules("Quametix Ban list ").Keys.All(name => firewall.AddressesOf(name).Count <= 50), firewall.Summary());
            int callsBefore;
            int timesBefore;
            int putsBefore;
            int addsBefore;
            lock (firewall.syncRoot) {
                callsBefore = firewall.callCount;
                timesBefore = firewall.attemptTimes.Count;
                putsBefore = firewall.propertyPutCount;
                addsBefore = firewall.addCount;
            }
            List<string> newAddresses = MakeAddresses(60, 3);
            foreach (string address in newAddresses) {
                store.Add(address, 'd', "Port scan (self-test)");
                Thread.Sleep(50);
            }
            for (int i = 0; i < 300; i++) store.NoteAttempt(newAddresses[i % newAddresses.Count]);
            Thread.Sleep(3500);
            int calls;
            List<DateTime> times;
            lock (firewall.syncRoot) {
                calls = firewall.callCount - callsBefore;
                times = firewall.attemptTimes.Skip(timesBefore).ToList();
            }
            List<DateTime> syncs = new List<DateTime>();
            foreach (DateTime time in times) if (syncs.Count == 0 || (time - syncs[syncs.Count - 1]).TotalSeconds > 0.5) syncs.Add(time);
            double smallestGap = 999;
            for (int i = 1; i < syncs.Count; i++) smallestGap = Math.Min(smallestGap, (syncs[i] - syncs[i - 1]).TotalSeconds);
            Check("60 bans -> few coalesced writes (in + out each), not one per ban", calls >= 2 && calls <= 12 && calls % 2 == 0, firewall.Summary() + ", " + syncs.Count + " sync(s)");
            Check("syncs at least MinWriteGap (2 s) apart", syncs.Count < 2 || smallestGap >= 1.9, syncs.Count + " syncs, smallest gap " + smallestGap.ToString("0.00") + " s");
            Check("existing rules get only RemoteAddresses (one re-plumb), new lists are added once", firewall.propertyPutCount - putsBefore + (firewall.addCount - addsBefore) == calls, firewall.Summary());
            List<string> ruleNames = firewall.LoadRules("Quametix Ban list ").Keys.ToList();
            Check("every list holds at most 50 addresses (one ban change re-plumbs a small rule only)", ruleNames.Count > 0 && ruleNames.All(name => firewall.AddressesOf(name).Count <= 50), string.Join(", ", ruleNames.Select(name => name.Substring("Quametix Ban list ".Length) + "=" + firewall.AddressesOf(name).Count).ToArray()));
            HashSet<string> allAddresses = new HashSet<string>(addresses.Concat(newAddresses), StringComparer.OrdinalIgnoreCase);
            Check("the rules finally hold all 166 addresses (in and out)", firewall.AddressesInRules("(in)").SetEquals(allAddresses) && firewall.AddressesInRules("(out)").SetEquals(allAddresses), null);
            int callsAfterStorm = firewall.callCount;
            for (int i = 0; i < 2000; i++) store.NoteAttempt(newAddresses[i % newAddresses.Count]);
            store.Purge();
            store.Flush();
            Thread.Sleep(1200);
            Check("after the storm: counters, purge, flush -> no further write", firewall.callCount == callsAfterStorm, firewall.Summary());
        }
        // ------------------ part 4: one ban expires ------------------
        static void TestOneExpiry(string folder) {
            Log("");
            Log("4. one ban expires");
            string path = Path.Combine(folder, "banlist-expiry.txt");
            DateTime baseTime = DateTime.UtcNow;
            List<string> addresses = MakeAddresses(106, 4);
            string[] lines = addresses.Select((address, index) => FormatBanLine(address, baseTime.AddDays(-1), index == 0 ? baseTime.AddSeconds(2) : baseTime.AddDays(6), "active", 9)).ToArray();
            File.WriteAllLines(path, lines);
            FakeFirewall firewall = new FakeFirewall();
            firewall.AddSplitRules(addresses);
            BanStore store = CreateStore(path, firewall, true, NewMutexName());
            Check("start-up: no write", firewall.callCount == 0, firewall.Summary());
            Thread.Sleep(2600);
            store.Purge();
            HashSet<string> remaining = new HashSet<string>(addresses.Skip(1), StringComparer.OrdinalIgnoreCase);
            Check("expiry: exactly one write per direction", firewall.callCount == 2 && firewall.deleteCount == 0, firewall.Summary());
            Check("... each putting only RemoteAddresses (was: Description, Grouping, RemoteAddresses, Enabled = 4 re-plumbs)", firewall.propertyPutCount == 2, firewall.Summary());
            Check("the released address is out of both rules", firewall.AddressesInRules("(in)").SetEquals(remaining) && firewall.AddressesInRules("(out)").SetEquals(remaining), null);
            for (int i = 0; i < 1000; i++) store.NoteAttempt(addresses[1 + i % 100]);
            store.Purge();
            store.Flush();
            Thread.Sleep(1000);
            Check("then quiet again: no further write", firewall.callCount == 2, firewall.Summary());
        }
        // ------------------ part 5: all bans released ------------------
        static void TestAllReleased(string folder) {
            Log("");
            Log("5. all bans released");
            string path = Path.Combine(folder, "banlist-empty.txt");
            DateTime baseTime = DateTime.UtcNow;
            List<string> addresses = MakeAddresses(2, 5);
            File.WriteAllLines(path, addresses.Select(address => FormatBanLine(address, baseTime.AddDays(-1), baseTime.AddDays(6), "active", 1)).ToArray());
            FakeFirewall firewall = new FakeFirewall();
            firewall.AddSplitRules(addresses);
            BanStore store = CreateStore(path, firewall, true, NewMutexName());
            foreach (string address in addresses) store.Remove(address);
            store.Flush();
            Check("the empty list's rules are deleted, never written empty (= block everything)", firewall.blockedCount == 0 && firewall.deleteCount == 2 && firewall.rulesByName.Count == 0, firewall.Summary());
            store.Flush();
            store.Purge();
            Check("nothing more afterwards", firewall.deleteCount == 2 && firewall.callCount == 0, firewall.Summary());
        }
        // another process's save: active bans get 1000 more attempts and a new last-seen time
        static string AddForeignAttempts(string line) { string[] fields = line.Split('\t'); if (fields.Length > 8 && fields[6] == "active") { fields[7] = (int.Parse(fields[7], CultureInfo.InvariantCulture) + 1000).ToString(CultureInfo.InvariantCulture); fields[8] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture); } return string.Join("\t", fields); }

        // In-memory stand-in for the firewall rules; counts every call.
        sealed class FakeFirewall : IRuleStore {
            public readonly Dictionary<string, Dictionary<string, object>> rulesByName = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            public int callCount;
            public int addCount;
            public int propertyPutCount;
            public int deleteCount;
            public int blockedCount;
            public readonly List<DateTime> attemptTimes = new List<DateTime>();
            public readonly object syncRoot = new object();
            // the notation Windows returns: single IPv4 addresses get
            // /255.255.255.255, and the order is reversed
            public static string CanonicalRemoteAddresses(string addresses) {
                if (addresses == null) { addresses = ""; }
                List<string> result = addresses.Split(',').Select(address => address.Trim()).Where(address => address.Length > 0).Select(address => address.IndexOf(':') < 0 && address.IndexOf('-') < 0 && address.IndexOf('/') < 0 ? address + "/255.255.255.255" : address).ToList();
                result.Reverse();
                return string.Join(",", result.ToArray());
            }
            public void AddRule(string name, bool inbound, IEnumerable<string> addresses) {
                this.rulesByName[name] = new Dictionary<string, object> { { "Direction", inbound ? 1 : 2 }, { "Action", 0 }, { "Profiles", int.MaxValue }, { "InterfaceTypes", "All" }, { "Description", "Quametix ban list - addresses banned by Quametix (Ban List). Do not edit: Quametix rewrites this rule." }, { "Grouping", "Quametix" }, { "RemoteAddresses", CanonicalRemoteAddresses(string.Join(",", addresses.ToArray())) }, { "Enabled", true } };
            }
            public Dictionary<string, string> LoadRules(string prefix) {
                lock (syncRoot) {
                    return this.rulesByName.Where(rule => rule.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToDictionary(rule => rule.Key, rule => (string)rule.Value["RemoteAddresses"], StringComparer.OrdinalIgnoreCase);
                }
            }
            // an empty list or "*" is refused; a new rule is added, an
            // existing one gets only the properties that differ
            public bool TryAddRule(string name, bool inbound, string addresses, string description, string grouping) {
                lock (syncRoot) {
                    callCount++;
                    attemptTimes.Add(DateTime.UtcNow);
                    if (string.IsNullOrEmpty(addresses) || addresses == "*") { blockedCount++; return false; }
                    Dictionary<string, object> rule;
                    if (!rulesByName.TryGetValue(name, out rule)) { addCount++; this.AddRule(name, inbound, addresses.Split(',')); return true; }
                    foreach (KeyValuePair<string, object> change in FirewallHelper.BuildRuleChanges(field => { object value; return rule.TryGetValue(field, out value) ? value : null; }, addresses, description, grouping)) { propertyPutCount++; rule[change.Key] = change.Key == "RemoteAddresses" ? CanonicalRemoteAddresses((string)change.Value) : change.Value; }
                    return true;
                }
            }
            public void RemoveRule(string name) {
                lock (syncRoot) {
                    deleteCount++; rulesByName.Remove(name);
                }
            }
            public string LastError { get { return null; } }
            public HashSet<string> AddressesOf(string name) {
                lock (syncRoot) {
                    HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    Dictionary<string, object> rule; if (rulesByName.TryGetValue(name, out rule)) { string address; string normalized; foreach (string entry in ((string)rule["RemoteAddresses"]).Split(',')) { address = entry; normalized = BanStore.Norm(address); if (normalized != null) result.Add(normalized); } }
                    return result;
                }
            }
            // ban lists of at most 50 addresses each, in both directions
            public void AddSplitRules(List<string> addresses) {
                for (int start = 0, number = 1; start < addresses.Count; start += 50, number++) { List<string> chunk = addresses.Skip(start).Take(50).ToList(); this.AddRule("Quametix Ban list " + number + " (in)", true, chunk); this.AddRule("Quametix Ban list " + number + " (out)", false, chunk); }
            }
            // the ban set the rules hold, in one direction
            public HashSet<string> AddressesInRules(string direction) { HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (string name in this.LoadRules("Quametix Ban list ").Keys) if (name.EndsWith(direction, StringComparison.OrdinalIgnoreCase)) result.UnionWith(this.AddressesOf(name)); return result; }
            // diagnosis for the log: totals accumulated over all calls
            public string Summary() { lock (syncRoot) { return "calls " + callCount + ", added " + addCount + ", property puts " + propertyPutCount + ", deletes " + deleteCount; } }
        }
    }
}
