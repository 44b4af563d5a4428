/*
 * Turns Windows Firewall's COM policy objects into WinFwView.FwRule values and writes changes back
 * to them. The COM types are created late-bound from a ProgID and driven through reflection
 * InvokeMember. Each public operation creates its own policy object and walks or indexes its Rules
 * collection. Every COM object it touched is released in finally blocks, so nothing COM-related
 * lives between calls. Separately, registry firewall rule entries are parsed into a cache keyed by
 * name, direction and program, which lets a rule read from COM be matched to its raw source text.
 * Failures mostly come back as null, zero, false or an error string rather than exceptions, and
 * the rule-changing methods pass the affected name to OwnChangeTracker.Record before writing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Firewall
{
    /// <summary>
    /// Windows Firewall access through the late-bound COM policy API (HNetCfg.FwPolicy2):
    /// reads the rules, creates and updates block and allow rules with remote address
    /// lists, enables, renames, removes and de-duplicates rules, and maps each rule to
    /// its registry source entry.
    /// </summary>
    internal static class FirewallHelper
    {
        // Registry source entries keyed by name|direction|program, refreshed every minute.
        private static Dictionary<string, string> ruleSources;

        /// <summary>
        /// Time of the last registry load, in UTC. MinValue makes the first LoadRuleSources call
        /// read the registry because the age test fails.
        /// </summary>
        private static DateTime ruleSourcesTime = DateTime.MinValue;

        /// <summary>
        /// Cache of SID text to account name, filled by ResolveAccountName and locked on itself.
        /// Keys compare case-insensitively, and a SID that cannot be translated is cached as
        /// itself, so each SID is translated at most once.
        /// </summary>
        private static readonly Dictionary<string, string> accountNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per-thread: each thread sees only the failure reason set by its own last CreateRule
        /// call, and it is reset to null at the start of every CreateRule.
        /// </summary>
        [ThreadStatic]
        public static string LastError;

        /// <summary>
        /// Incremented with Interlocked by CreateRule, once for a newly added rule and once per
        /// property written on an existing rule. Other writers here leave it unchanged.
        /// </summary>
        public static int ChangeCount;

        /// <summary>
        /// Expands an indirect resource string (text starting with '@') into its loaded text; the
        /// int result is an HRESULT, where 0 means success.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "SHLoadIndirectString", CharSet = CharSet.Unicode)]
        private static extern int SHLoadIndirectString(string source, StringBuilder output, int capacity, IntPtr reserved);

        /// <summary>
        /// Returns ordinary values unchanged and null as "". For '@' values it tries the shell
        /// loader with a 512-character buffer; on a nonzero HRESULT or any exception the raw '@'
        /// text is returned, so a rule name is never lost.
        /// </summary>
        private static string ResolveIndirectString(string value)
        {
            if (string.IsNullOrEmpty(value) || value[0] != '@') return value ?? "";
            try
            {
                var buffer = new StringBuilder(512);
                return SHLoadIndirectString(value, buffer, buffer.Capacity, IntPtr.Zero) == 0 ? buffer.ToString() : value;
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// Builds the lookup key shared by the registry cache and GetRuleInfo. Name, direction and
        /// program are trimmed and lowercased, and the program also has environment variables
        /// expanded. For example, name " Foo ", direction "In" and no program give "foo|in|". Both
        /// sides must build keys here, or lookups miss.
        /// </summary>
        private static string BuildRuleKey(string name, string dir, string app)
        {
            string program = string.IsNullOrEmpty(app) ? "" : Environment.ExpandEnvironmentVariables(app).Trim().ToLowerInvariant();
            return (name ?? "").Trim().ToLowerInvariant() + "|" + (dir ?? "").Trim().ToLowerInvariant() + "|" + program;
        }

        /// <summary>
        /// Reads the firewall rule values under the local and the group policy registry paths and
        /// maps each rule's key to "valueName: data". The whole method runs under a lock on the
        /// class type, so concurrent callers share one load. A map younger than 60 seconds is
        /// returned as is.
        /// </summary>
        private static Dictionary<string, string> LoadRuleSources()
        {
            lock (typeof(FirewallHelper))
            {
                if (ruleSources != null && (DateTime.UtcNow - ruleSourcesTime).TotalSeconds < 60d) return ruleSources;
                var map = new Dictionary<string, string>();

                // Local rules and group policy rules.
                var groups = new[] {
              @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules",
              @"SOFTWARE\Policies\Microsoft\WindowsFirewall\FirewallRules"};
                // The group policy path comes second, so when both paths hold an entry with the
                // same key the policy entry overwrites the local one.
                foreach (var group in groups)
                {
                    // A missing or unreadable key only skips that path; the map keeps whatever the
                    // other path provided.
                    try
                    {
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(group))
                        {
                            if (key == null) continue;
                            foreach (string valueName in key.GetValueNames())
                            {
                                string data = key.GetValue(valueName) as string;
                                if (string.IsNullOrEmpty(data)) continue;
                                string name = "", dir = "", app = "";
                                // Entry data is a '|'-separated list of Field=Value parts. Parts
                                // with no '=' or with '=' in first position carry no field name
                                // and are skipped. Only Name, Dir and App feed the key, and Name
                                // may be an indirect string that gets resolved first.
                                foreach (string part in data.Split('|'))
                                {
                                    int eq = part.IndexOf('=');
                                    if (eq <= 0) continue;
                                    string field = part.Substring(0, eq);
                                    string value = part.Substring(eq + 1);
                                    if (field == "Name") name = ResolveIndirectString(value);
                                    else if (field == "Dir") dir = value;
                                    else if (field == "App") app = value;
                                }
                                map[BuildRuleKey(name, dir, app)] = valueName + ": " + data;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // The map is swapped in whole together with its timestamp, so readers holding the
                // old dictionary keep a consistent copy.
                ruleSources = map;
                ruleSourcesTime = DateTime.UtcNow;
                return map;
            }
        }

        /// <summary>
        /// Returns the raw registry entry text for a rule read from COM, or null when the rule is
        /// null or no entry has the same name, direction and program. Uses the cached map, so
        /// entries added within the last minute may not be found yet.
        /// </summary>
        public static string GetRuleInfo(WinFwView.FwRule rule)
        {
            if (rule == null) return null;
            string info;
            return LoadRuleSources().TryGetValue(BuildRuleKey(rule.Name, rule.Dir, rule.Program), out info) ? info : null;
        }

        /// <summary>
        /// Appending '|' means a key matches only when its name part equals the given text exactly
        /// (case-insensitive), for any direction and program. The result holds the matching
        /// registry entry strings, not rule names; a null or empty prefix matches entries with an
        /// empty name.
        /// </summary>
        public static List<string> GetRuleNamesByPrefix(string prefix)
        {
            string keyPrefix = (prefix ?? "").Trim().ToLowerInvariant() + "|";
            return LoadRuleSources()
                .Where(p => p.Key.StartsWith(keyPrefix, StringComparison.Ordinal))
                .Select(p => p.Value)
                .ToList();
        }

        /// <summary>
        /// True only when the rule's registry entry contains a "|TTK=" field or a field starting
        /// "|TTK2_". Rules with no registry entry give false.
        /// </summary>
        public static bool IsTtkRule(WinFwView.FwRule rule)
        {
            string info = GetRuleInfo(rule);
            return info != null && (info.IndexOf("|TTK=", StringComparison.Ordinal) >= 0 || info.IndexOf("|TTK2_", StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Late-bound property read through IDispatch. Extra args select a parameterized property,
        /// such as a profile-specific value on the policy object.
        /// </summary>
        private static object GetProperty(object target, string name, params object[] args)
        {
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, args);
        }

        /// <summary>
        /// Returns null instead of throwing when the firewall policy ProgID is not registered;
        /// callers treat null as "firewall API not available".
        /// </summary>
        private static object CreatePolicy()
        {
            Type type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", false);
            return type == null ? null : Activator.CreateInstance(type);
        }

        /// <summary>
        /// Maps a profile name to its bit: domain 1, private 2, public 4. Null or any other text
        /// gives 0, which is then passed to the policy as is.
        /// </summary>
        public static int ParseProfileFlags(string profile)
        {
            switch ((profile ?? "").ToLowerInvariant())
            {
                case "domain":
                    return 1;
                case "private":
                    return 2;
                case "public":
                    return 4;
            }
            return 0;
        }

        /// <summary>
        /// These getters all go through QueryPolicy, so a missing API, a COM error or an
        /// unconvertible value yields null rather than an exception.
        /// </summary>
        public static bool? GetFirewallEnabled(string profile)
        {
            return ToBool(QueryPolicy(policy => GetProperty(policy, "FirewallEnabled", ParseProfileFlags(profile))));
        }

        public static bool? GetBlockAllInbound(string profile)
        {
            return ToBool(QueryPolicy(policy => GetProperty(policy, "BlockAllInboundTraffic", ParseProfileFlags(profile))));
        }

        public static int? GetDefaultInboundAction(string profile)
        {
            return ToInt(QueryPolicy(policy => GetProperty(policy, "DefaultInboundAction", ParseProfileFlags(profile))));
        }

        public static int? GetDefaultOutboundAction(string profile)
        {
            return ToInt(QueryPolicy(policy => GetProperty(policy, "DefaultOutboundAction", ParseProfileFlags(profile))));
        }

        public static int? GetCurrentProfileTypes()
        {
            return ToInt(QueryPolicy(policy => GetProperty(policy, "CurrentProfileTypes")));
        }

        /// <summary>
        /// Turns a profile bit mask into names. Any mask with all three low bits set, including
        /// int.MaxValue, gives "Domain,Private,Public"; 3 gives "Domain,Private"; 0 gives "".
        /// </summary>
        public static string FormatProfiles(int profiles)
        {
            if ((profiles & 7) == 7) return "Domain,Private,Public";
            var names = new List<string>();
            if ((profiles & 1) != 0) names.Add("Domain");
            if ((profiles & 2) != 0) names.Add("Private");
            if ((profiles & 4) != 0) names.Add("Public");
            return string.Join(",", names.ToArray());
        }

        /// <summary>
        /// Reads every rule into a list, numbering them from 1 in enumeration order. A rule that
        /// fails to read is skipped and does not use up a number. Returns null when the API is
        /// missing or the collection cannot be read, which callers can tell apart from an empty
        /// list.
        /// </summary>
        public static List<WinFwView.FwRule> GetAllRules()
        {
            object policy = null;
            object rules = null;
            try
            {
                policy = CreatePolicy();
                if (policy == null) return null;
                rules = GetProperty(policy, "Rules");
                var list = new List<WinFwView.FwRule>();
                int num = 0;
                foreach (object item in (IEnumerable)rules)
                {
                    try
                    {
                        WinFwView.FwRule rule = ReadRule(item);
                        rule.Num = ++num;
                        list.Add(rule);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Each enumerated item is its own COM reference and is released right
                        // after reading, whether or not ReadRule succeeded.
                        Release(item);
                    }
                }
                return list;
            }
            catch
            {
                return null;
            }
            finally
            {
                Release(rules);
                Release(policy);
            }
        }

        /// <summary>
        /// Looks up a rule through the collection's Item method by name. Item throws when no rule
        /// has that name, and that exception ends here as null, the same as an empty name or a
        /// missing API.
        /// </summary>
        public static WinFwView.FwRule FindRule(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            object policy = null;
            object rules = null;
            object item = null;
            try
            {
                policy = CreatePolicy();
                if (policy == null) return null;
                rules = GetProperty(policy, "Rules");
                item = rules.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, rules, new object[] { name });
                return item == null ? null : ReadRule(item);
            }
            catch
            {
                return null;
            }
            finally
            {
                Release(item);
                Release(rules);
                Release(policy);
            }
        }

        public static bool RuleExists(string name)
        {
            return FindRule(name) != null;
        }

        /// <summary>
        /// Maps each rule name starting with the prefix (case-insensitive) to its raw
        /// RemoteAddresses text. For repeated names the first one enumerated wins. A null prefix
        /// makes StartsWith throw for every rule, so the result stays empty; failures never escape.
        /// </summary>
        public static Dictionary<string, string> GetRemoteAddressesByPrefix(string prefix)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            object policy = null;
            object rules = null;
            try
            {
                try
                {
                    policy = CreatePolicy();
                    if (policy == null) return result;
                    rules = GetProperty(policy, "Rules");
                    foreach (object item in (IEnumerable)rules)
                    {
                        try
                        {
                            string name = AsString(GetProperty(item, "Name"));
                            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !result.ContainsKey(name))
                                result[name] = AsString(GetProperty(item, "RemoteAddresses"));
                        }
                        catch
                        {
                        }
                        finally
                        {
                            Release(item);
                        }
                    }
                }
                catch
                {
                }
            }
            finally
            {
                Release(rules);
                Release(policy);
            }
            return result;
        }

        /// <summary>
        /// Creates or updates a block rule for the given remote addresses, applying only
        /// the properties that differ. LastError holds the reason on failure.
        /// </summary>
        public static bool CreateRule(string name, bool inbound, string remoteAddresses, string description, string grouping)
        {
            // LastError is cleared first so a stale reason from an earlier call on this thread is
            // not read after a success.
            LastError = null;
            // An empty list or "*" would make a block rule cover every remote address, so both are
            // refused.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(remoteAddresses) || remoteAddresses == "*")
            {
                LastError = "no address list";
                return false;
            }
            object policy = null;
            object rules = null;
            object item = null;
            bool isNew = false;
            try
            {
                policy = CreatePolicy();
                if (policy == null)
                {
                    LastError = "firewall API not available";
                    return false;
                }
                rules = GetProperty(policy, "Rules");
                // Item throws for an unknown name; that is taken as "create a new rule" rather
                // than as a failure.
                try
                {
                    item = rules.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, rules, new object[] { name });
                }
                catch
                {
                    item = null;
                }
                if (item == null)
                {
                    // Direction 1 is inbound and 2 outbound, Action 0 is block, and int.MaxValue
                    // sets every profile bit; ReadRule decodes the same values.
                    Type ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule", false);
                    if (ruleType == null) return false;
                    OwnChangeTracker.Record(name);
                    item = Activator.CreateInstance(ruleType);
                    isNew = true;
                    SetProperty(item, "Name", name);
                    SetProperty(item, "Direction", inbound ? 1 : 2);
                    SetProperty(item, "Action", 0);
                    SetProperty(item, "Profiles", int.MaxValue);
                    SetProperty(item, "InterfaceTypes", "All");
                    SetProperty(item, "Description", description ?? "");
                    if (!string.IsNullOrEmpty(grouping)) SetProperty(item, "Grouping", grouping);
                    SetProperty(item, "RemoteAddresses", remoteAddresses);
                    SetProperty(item, "Enabled", true);
                    // The rule only takes effect once Add succeeds, after all properties are set
                    // on the detached object.
                    rules.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, rules, new object[] { item });
                    Interlocked.Increment(ref ChangeCount);
                    return true;
                }
                // For an existing rule only the differing properties are written, so an up-to-date
                // rule causes no write, no Record call and no ChangeCount increment.
                object existing = item;
                List<KeyValuePair<string, object>> changes = BuildRuleChanges(property => GetProperty(existing, property), remoteAddresses, description, grouping);
                if (changes.Count == 0) return true;
                OwnChangeTracker.Record(name);
                foreach (KeyValuePair<string, object> change in changes)
                {
                    SetProperty(item, change.Key, change.Value);
                    Interlocked.Increment(ref ChangeCount);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Reflection wraps COM errors, so the inner exception carries the real reason; the
                // suffix records whether the rule was being created or updated.
                LastError = global::App.Controls.ProblemReporter.DescribeException(ex.InnerException ?? ex) + (isNew ? " (new rule)" : " (existing rule)");
                return false;
            }
            finally
            {
                Release(item);
                Release(rules);
                Release(policy);
            }
        }

        /// <summary>
        /// Computes the property writes that turn an existing rule into the wanted block rule, in
        /// the order they should be applied. Any getter failure reads as null and therefore counts
        /// as different, except for InterfaceTypes, where an empty or missing value is left alone.
        /// Example: stored Profiles 3 gives 3 &amp; 7 = 3, not 7, so Profiles is reset to
        /// int.MaxValue.
        /// </summary>
        internal static List<KeyValuePair<string, object>> BuildRuleChanges(Func<string, object> getter, string remoteAddresses, string description, string grouping)
        {
            var changes = new List<KeyValuePair<string, object>>();
            Func<string, object> get = property =>
            {
                try
                {
                    return getter(property);
                }
                catch
                {
                    return null;
                }
            };
            int? action = ToInt(get("Action"));
            if (action != 0) changes.Add(new KeyValuePair<string, object>("Action", 0));
            int? profiles = ToInt(get("Profiles"));
            if (!profiles.HasValue || (profiles.Value & 7) != 7) changes.Add(new KeyValuePair<string, object>("Profiles", int.MaxValue));
            string interfaceTypes = AsString(get("InterfaceTypes"));
            if (interfaceTypes.Length > 0 && !interfaceTypes.Equals("All", StringComparison.OrdinalIgnoreCase)) changes.Add(new KeyValuePair<string, object>("InterfaceTypes", "All"));
            if (AsString(get("Description")) != (description ?? "")) changes.Add(new KeyValuePair<string, object>("Description", description ?? ""));
            // Grouping is checked only when a value is given; with no grouping the rule's current
            // grouping is kept.
            if (!string.IsNullOrEmpty(grouping) && AsString(get("Grouping")) != grouping) changes.Add(new KeyValuePair<string, object>("Grouping", grouping));
            // Addresses are compared as sets, so reordering or spacing differences cause no write.
            if (!AddressSetsEqual(AsString(get("RemoteAddresses")), remoteAddresses)) changes.Add(new KeyValuePair<string, object>("RemoteAddresses", remoteAddresses));
            if (ToBool(get("Enabled")) != true) changes.Add(new KeyValuePair<string, object>("Enabled", true));
            return changes;
        }

        /// <summary>
        /// Returns the names of the properties that would change on the named rule when its
        /// remote addresses are replaced by the transformed list, or null when the rule is missing.
        /// </summary>
        internal static List<string> GetRemoteAddressList(string name, Func<string, string> transform, string description, string grouping)
        {
            // Read-only: it builds the change list but writes nothing. Returns null for a missing
            // API, an unknown name or any COM failure. The transform receives the rule's current
            // RemoteAddresses text and returns the list to compare against.
            object policy = null;
            object rules = null;
            object item = null;
            try
            {
                policy = CreatePolicy();
                if (policy == null) return null;
                rules = GetProperty(policy, "Rules");
                try
                {
                    item = rules.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, rules, new object[] { name });
                }
                catch
                {
                    item = null;
                }
                if (item == null) return null;
                object existing = item;
                List<KeyValuePair<string, object>> changes = BuildRuleChanges(
                    property => GetProperty(existing, property),
                    transform(AsString(GetProperty(existing, "RemoteAddresses"))),
                    description,
                    grouping);
                return changes.Select(c => c.Key).ToList();
            }
            catch
            {
                return null;
            }
            finally
            {
                Release(item);
                Release(rules);
                Release(policy);
            }
        }

        internal static bool AddressSetsEqual(string first, string second)
        {
            return ParseAddressSet(first).SetEquals(ParseAddressSet(second));
        }

        /// <summary>
        /// Gives every rule of that name whose remote address list is empty or "*" the given
        /// list, falling back to the IPv4 part and then to the IPv4 unicast part when the
        /// firewall rejects the full list. Returns the number of rules updated.
        /// </summary>
        public static int UpdateRemoteAddresses(string name, string addresses, out string error)
        {
            // Only rules of that name whose remote list is empty or "*" are filled in; rules that
            // already have a list are left as they are. The error keeps the message of the last
            // failure, even when other rules were updated.
            error = null;
            int updated = 0;
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(addresses) || addresses == "*")
            {
                error = "no address list";
                return 0;
            }
            OwnChangeTracker.Record(name);
            List<string> all = addresses.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            var candidates = new List<string> { string.Join(",", all.ToArray()) };
            List<string> ipv4 = all.Where(s => s.IndexOf(':') < 0).ToList();
            if (ipv4.Count > 0 && ipv4.Count < all.Count) candidates.Add(string.Join(",", ipv4.ToArray()));
            List<string> unicast = ipv4.Where(s => !s.StartsWith("224.") && s != "255.255.255.255").ToList();
            if (unicast.Count > 0 && unicast.Count < ipv4.Count) candidates.Add(string.Join(",", unicast.ToArray()));
            object policy = null;
            object rules = null;
            try
            {
                try
                {
                    policy = CreatePolicy();
                    if (policy == null)
                    {
                        error = "firewall API not available";
                        return 0;
                    }
                    rules = GetProperty(policy, "Rules");
                    foreach (object item in (IEnumerable)rules)
                    {
                        try
                        {
                            if (!string.Equals(AsString(GetProperty(item, "Name")), name, StringComparison.OrdinalIgnoreCase)) continue;
                            string current = AsString(GetProperty(item, "RemoteAddresses"));
                            if (current.Length > 0 && current != "*") continue;
                            Exception lastFailure = null;
                            bool applied = false;
                            // Candidates are tried from widest to narrowest, and the first one the
                            // firewall accepts is kept for that rule.
                            foreach (string candidate in candidates)
                            {
                                try
                                {
                                    SetProperty(item, "RemoteAddresses", candidate);
                                    applied = true;
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    lastFailure = ex.InnerException ?? ex;
                                }
                            }
                            if (applied) updated++;
                            else error = lastFailure != null ? lastFailure.Message : "rejected";
                        }
                        catch (Exception ex)
                        {
                            error = (ex.InnerException ?? ex).Message;
                        }
                        finally
                        {
                            Release(item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = (ex.InnerException ?? ex).Message;
                }
            }
            finally
            {
                Release(rules);
                Release(policy);
            }
            return updated;
        }

        /// <summary>
        /// Sets the remote address list on every rule of that name. Returns the number of
        /// rules that now carry the list.
        /// </summary>
        public static int AddRemoteAddresses(string name, string addresses, out string error)
        {
            // Unlike UpdateRemoteAddresses this overwrites any current list and accepts "*". A
            // rule whose list is already set-equal is counted without being written.
            error = null;
            int updated = 0;
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(addresses))
            {
                error = "no address list";
                return 0;
            }
            OwnChangeTracker.Record(name);
            object policy = null;
            object rules = null;
            try
            {
                try
                {
                    policy = CreatePolicy();
                    if (policy == null)
                    {
                        error = "firewall API not available";
                        return 0;
                    }
                    rules = GetProperty(policy, "Rules");
                    foreach (object item in (IEnumerable)rules)
                    {
                        try
                        {
                            if (!string.Equals(AsString(GetProperty(item, "Name")), name, StringComparison.OrdinalIgnoreCase)) continue;
                            if (AddressSetsEqual(AsString(GetProperty(item, "RemoteAddresses")), addresses))
                            {
                                updated++;
                                continue;
                            }
                            SetProperty(item, "RemoteAddresses", addresses);
                            updated++;
                        }
                        catch (Exception ex)
                        {
                            error = (ex.InnerException ?? ex).Message;
                        }
                        finally
                        {
                            Release(item);
                        }
                    }
                    // The "no rule named" message is set only when nothing matched and no other
                    // error was recorded.
                    if (updated == 0 && error == null) error = "no rule named \"" + name + "\"";
                }
                catch (Exception ex)
                {
                    error = (ex.InnerException ?? ex).Message;
                }
            }
            finally
            {
                Release(rules);
                Release(policy);
            }
            return updated;
        }

        /// <summary>
        /// Makes sure an inbound allow rule for the given port and remote addresses exists
        /// and is enabled.
        /// </summary>
        public static bool EnsureAllowRule(string name, string protocol, int port, string remoteAddresses, string description, string grouping, out string error)
        {
            // Ports outside 1 to 65535 are rejected with the same "no address list" text as a
            // missing address list.
            error = null;
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(remoteAddresses) || remoteAddresses == "*" || port <= 0 || port > 65535)
            {
                error = "no address list";
                return false;
            }
            OwnChangeTracker.Record(name);
            object policy = null;
            object rules = null;
            object item = null;
            try
            {
                policy = CreatePolicy();
                if (policy == null)
                {
                    error = "firewall API not available";
                    return false;
                }
                rules = GetProperty(policy, "Rules");
                try
                {
                    item = rules.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, rules, new object[] { name });
                }
                catch
                {
                    item = null;
                }
                // An existing rule has only its remote addresses and enabled state brought in
                // line; its protocol, port and action are not compared.
                if (item != null)
                {
                    if (!AddressSetsEqual(AsString(GetProperty(item, "RemoteAddresses")), remoteAddresses)) SetProperty(item, "RemoteAddresses", remoteAddresses);
                    if (ToBool(GetProperty(item, "Enabled")) != true) SetProperty(item, "Enabled", true);
                    return true;
                }
                Type ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule", false);
                if (ruleType == null)
                {
                    error = "firewall API not available";
                    return false;
                }
                item = Activator.CreateInstance(ruleType);
                SetProperty(item, "Name", name);
                SetProperty(item, "Description", description ?? "");
                if (!string.IsNullOrEmpty(grouping)) SetProperty(item, "Grouping", grouping);
                // New rule: direction 1 is inbound, Action 1 is allow, and the protocol is 17 for
                // "UDP" (any case) and 6 for anything else.
                SetProperty(item, "Direction", 1);
                SetProperty(item, "Action", 1);
                SetProperty(item, "Protocol", string.Equals(protocol, "UDP", StringComparison.OrdinalIgnoreCase) ? 17 : 6);
                SetProperty(item, "LocalPorts", port.ToString(CultureInfo.InvariantCulture));
                SetProperty(item, "Profiles", int.MaxValue);
                SetProperty(item, "InterfaceTypes", "All");
                SetProperty(item, "RemoteAddresses", remoteAddresses);
                SetProperty(item, "Enabled", true);
                rules.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, rules, new object[] { item });
                return true;
            }
            catch (Exception ex)
            {
                error = (ex.InnerException ?? ex).Message;
                return false;
            }
            finally
            {
                Release(item);
                Release(rules);
                Release(policy);
            }
        }

        /// <summary>
        /// Compares two rules by their display fields as ReadRule produces them; only Program
        /// ignores case. Enabled is not compared, so a rule still matches after being switched on
        /// or off.
        /// </summary>
        private static bool RulesMatch(WinFwView.FwRule first, WinFwView.FwRule second)
        {
            return first.Name == second.Name
                && first.Dir == second.Dir
                && first.Action == second.Action
                && first.Protocol == second.Protocol
                && first.LocalPort == second.LocalPort
                && first.RemotePort == second.RemotePort
                && first.LocalIp == second.LocalIp
                && first.RemoteIp == second.RemoteIp
                && first.Profiles == second.Profiles
                && string.Equals(first.Program ?? "", second.Program ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts with an exact, case-sensitive name match. A missing API or unreadable collection
        /// gives 0.
        /// </summary>
        public static int CountRulesNamed(string name)
        {
            List<WinFwView.FwRule> rules = GetAllRules();
            return rules == null ? 0 : rules.Count(r => r.Name == name);
        }

        /// <summary>
        /// Runs the action on the first live rule that RulesMatch pairs with the given one, and
        /// returns null on success or an error message. A failure reading or changing any rule ends
        /// the scan with that exception's message.
        /// </summary>
        private static string ApplyToRule(WinFwView.FwRule rule, Action<object> action)
        {
            object policy = null;
            object rules = null;
            try
            {
                policy = CreatePolicy();
                if (policy == null) return "the firewall API is not available";
                rules = GetProperty(policy, "Rules");
                foreach (object item in (IEnumerable)rules)
                {
                    try
                    {
                        if (RulesMatch(ReadRule(item), rule))
                        {
                            action(item);
                            return null;
                        }
                    }
                    finally
                    {
                        Release(item);
                    }
                }
                return "the rule was not found (changed meanwhile?) - refresh the rules (F5)";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                Release(rules);
                Release(policy);
            }
        }

        public static string SetRuleEnabled(WinFwView.FwRule rule, bool enabled)
        {
            OwnChangeTracker.Record(rule.Name);
            return ApplyToRule(rule, item => SetProperty(item, "Enabled", enabled));
        }

        /// <summary>
        /// Switches on or off every rule with that name (case-insensitive) that passes the filter
        /// and is not already in the wanted state; the changed count reports how many were written.
        /// Record is called once, before the first write, so nothing is recorded when nothing
        /// changes.
        /// </summary>
        public static string SetEnabledByName(string name, Func<WinFwView.FwRule, bool> filter, bool enabled, out int changed)
        {
            changed = 0;
            object policy = null;
            object rules = null;
            bool recorded = false;
            try
            {
                policy = CreatePolicy();
                if (policy == null) return "the firewall API is not available";
                rules = GetProperty(policy, "Rules");
                foreach (object item in (IEnumerable)rules)
                {
                    try
                    {
                        if (!string.Equals(AsString(GetProperty(item, "Name")), name, StringComparison.OrdinalIgnoreCase)) continue;
                        WinFwView.FwRule rule = ReadRule(item);
                        if (!filter(rule) || (rule.Enabled == "Yes") == enabled) continue;
                        if (!recorded)
                        {
                            OwnChangeTracker.Record(rule.Name);
                            recorded = true;
                        }
                        SetProperty(item, "Enabled", enabled);
                        changed++;
                    }
                    finally
                    {
                        Release(item);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return (ex.InnerException ?? ex).Message;
            }
            finally
            {
                Release(rules);
                Release(policy);
            }
        }

        /// <summary>
        /// Both names are recorded, since the rule disappears under the old name and appears under
        /// the new one.
        /// </summary>
        public static string RenameRule(WinFwView.FwRule rule, string newName)
        {
            OwnChangeTracker.Record(rule.Name);
            OwnChangeTracker.Record(newName);
            return ApplyToRule(rule, item => SetProperty(item, "Name", newName));
        }

        public static string DeleteRule(WinFwView.FwRule rule)
        {
            // With at most one rule of this name, which includes 0 when the rules cannot be read,
            // removal by name is used directly. RemoveRulesNamed reports no errors, so this path
            // always returns null.
            if (CountRulesNamed(rule.Name) <= 1)
            {
                RemoveRulesNamed(rule.Name);
                return null;
            }
            // Several rules share the name: give this one a unique name first so only it is removed.
            string tempName = "Quametix-delete-" + Guid.NewGuid().ToString("N");
            string error = RenameRule(rule, tempName);
            if (error != null) return error;
            RemoveRulesNamed(tempName);
            return null;
        }

        /// <summary>
        /// Identity key used to find exact copies. Program, User and Package are lowercased;
        /// Enabled is left out, so copies that differ only in enabled state fall into the same
        /// group.
        /// </summary>
        public static string GetRuleKey(WinFwView.FwRule rule)
        {
            return string.Join("|", new[]
            {
                rule.Name,
                rule.Dir,
                rule.Action,
                rule.Protocol,
                rule.LocalPort,
                rule.RemotePort,
                rule.LocalIp,
                rule.RemoteIp,
                (rule.Program ?? "").ToLowerInvariant(),
                rule.Profiles,
                (rule.User ?? "").ToLowerInvariant(),
                (rule.Package ?? "").ToLowerInvariant()
            });
        }

        /// <summary>
        /// Removes identical copies of the named rule, keeping an enabled one where possible.
        /// Returns the number of rules removed.
        /// </summary>
        public static int RemoveDuplicateRules(string name, out string error)
        {
            error = null;
            object policy = null;
            object rules = null;
            // The name is recorded up front, before anything is known about duplicates.
            OwnChangeTracker.Record(name);
            try
            {
                policy = CreatePolicy();
                if (policy == null)
                {
                    error = "the firewall API is not available";
                    return 0;
                }
                rules = GetProperty(policy, "Rules");
                var named = new List<WinFwView.FwRule>();
                foreach (object item in (IEnumerable)rules)
                {
                    try
                    {
                        WinFwView.FwRule rule = ReadRule(item);
                        if (rule.Name == name) named.Add(rule);
                    }
                    finally
                    {
                        Release(item);
                    }
                }
                // Holds positions, within the rules of this name in enumeration order, of the
                // copies to delete. Each rule is paired with its position so a group can point
                // back to it.
                var duplicates = new HashSet<int>();
                var groups = named
                    .Select((r, i) => new global::WebFilter.KeyValue<WinFwView.FwRule, int>(r, i))
                    .GroupBy(p => GetRuleKey(p.Key))
                    .Where(g => g.Count() > 1);
                foreach (var group in groups)
                {
                    // Within a group of identical copies, the first enabled one is kept, otherwise
                    // the first one; every other copy is marked. ReferenceEquals works because
                    // each pair is a distinct object.
                    var keep = group.FirstOrDefault(p => p.Key.Enabled == "Yes") ?? group.First();
                    foreach (var entry in group)
                        if (!ReferenceEquals(entry, keep)) duplicates.Add(entry.Value);
                }
                if (duplicates.Count == 0) return 0;
                var renamed = new List<string>();
                int index = -1;
                // Positions are counted the same way as in the first pass, among rules whose name
                // equals this one exactly, so position i here refers to entry i of named.
                foreach (object item in (IEnumerable)rules)
                {
                    try
                    {
                        if (AsString(GetProperty(item, "Name")) != name) continue;
                        index++;
                        if (!duplicates.Contains(index)) continue;
                        // Each marked copy gets a unique temporary name so the later Remove by
                        // name deletes exactly that copy.
                        string tempName = "Quametix-dup-" + Guid.NewGuid().ToString("N");
                        SetProperty(item, "Name", tempName);
                        renamed.Add(tempName);
                    }
                    finally
                    {
                        Release(item);
                    }
                }
                // Removal failures are ignored, and the result counts renamed copies whether or
                // not their removal succeeded.
                foreach (string tempName in renamed)
                {
                    try
                    {
                        rules.GetType().InvokeMember("Remove", BindingFlags.InvokeMethod, null, rules, new object[] { tempName });
                    }
                    catch
                    {
                    }
                }
                return renamed.Count;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return 0;
            }
            finally
            {
                Release(rules);
                Release(policy);
            }
        }

        /// <summary>
        /// Removes every rule with this name by calling Remove repeatedly until RuleExists reports
        /// none. Each check opens a fresh policy object through FindRule. At most 20 removals are
        /// attempted, and errors are swallowed.
        /// </summary>
        public static void RemoveRulesNamed(string name)
        {
            OwnChangeTracker.Record(name);
            object policy = null;
            object rules = null;
            try
            {
                try
                {
                    policy = CreatePolicy();
                    if (policy == null) return;
                    rules = GetProperty(policy, "Rules");
                    for (int attempt = 0; attempt < 20 && RuleExists(name); attempt++)
                        rules.GetType().InvokeMember("Remove", BindingFlags.InvokeMethod, null, rules, new object[] { name });
                }
                catch
                {
                }
            }
            finally
            {
                Release(rules);
                Release(policy);
            }
        }

        /// <summary>
        /// Late-bound property write. A COM rejection surfaces as a TargetInvocationException,
        /// which is why callers unwrap InnerException.
        /// </summary>
        private static void SetProperty(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new object[] { value });
        }

        /// <summary>
        /// Converts a COM rule into display strings. Missing values default to protocol 256
        /// ("Any"), inbound, allow and all profiles. Ports are read only for TCP (6) and UDP (17)
        /// and are otherwise "". Address and port lists go through the normalizers, so empty or "*"
        /// shows as "Any".
        /// </summary>
        private static WinFwView.FwRule ReadRule(object item)
        {
            int protocol = ToInt(GetProperty(item, "Protocol")) ?? 256;
            int direction = ToInt(GetProperty(item, "Direction")) ?? 1;
            int action = ToInt(GetProperty(item, "Action")) ?? 1;
            int profiles = ToInt(GetProperty(item, "Profiles")) ?? int.MaxValue;
            string interfaceTypes = AsString(GetProperty(item, "InterfaceTypes"));
            var rule = new WinFwView.FwRule();
            rule.Name = AsString(GetProperty(item, "Name"));
            rule.Enabled = (ToBool(GetProperty(item, "Enabled")) ?? false) ? "Yes" : "No";
            rule.Dir = direction == 2 ? "Out" : "In";
            rule.Action = action == 0 ? "Block" : "Allow";
            string protocolName;
            switch (protocol)
            {
                case 6:
                    protocolName = "TCP";
                    break;
                case 17:
                    protocolName = "UDP";
                    break;
                case 1:
                    protocolName = "ICMPv4";
                    break;
                case 58:
                    protocolName = "ICMPv6";
                    break;
                case 256:
                    protocolName = "Any";
                    break;
                default:
                    protocolName = protocol.ToString();
                    break;
            }
            rule.Protocol = protocolName;
            bool hasPorts = protocol == 6 || protocol == 17;
            rule.LocalPort = hasPorts ? NormalizeList(AsString(GetProperty(item, "LocalPorts"))) : "";
            rule.RemotePort = hasPorts ? NormalizeList(AsString(GetProperty(item, "RemotePorts"))) : "";
            rule.LocalIp = NormalizeAddresses(AsString(GetProperty(item, "LocalAddresses")));
            rule.RemoteIp = NormalizeAddresses(AsString(GetProperty(item, "RemoteAddresses")));
            rule.Profiles = FormatProfiles(profiles);
            rule.Program = NullIfEmpty(AsString(GetProperty(item, "ApplicationName")));
            // An empty interface list or "All" is shown as "Any"; any other value is kept as
            // stored.
            rule.InterfaceTypes = string.IsNullOrEmpty(interfaceTypes) || interfaceTypes.Equals("All", StringComparison.OrdinalIgnoreCase) ? "Any" : interfaceTypes;
            // These properties go through GetOptionalString, so a failed read gives "" instead of
            // abandoning the whole rule.
            rule.User = ResolveAccountName(GetOptionalString(item, "LocalUserOwner"));
            rule.Package = GetOptionalString(item, "LocalAppPackageId");
            rule.Grouping = GetOptionalString(item, "Grouping");
            return rule;
        }

        /// <summary>
        /// Returns the property text, or "" when it is null, empty or cannot be read.
        /// </summary>
        private static string GetOptionalString(object item, string property)
        {
            try
            {
                return NullIfEmpty(AsString(GetProperty(item, property))) ?? "";
            }
            catch
            {
                return "";
            }
        }

        internal static string ResolveAccountName(string sid)
        {
            if (string.IsNullOrEmpty(sid)) return "";
            lock (accountNames)
            {
                string account;
                if (accountNames.TryGetValue(sid, out account)) return account;
                try
                {
                    account = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
                }
                catch
                {
                    account = sid;
                }
                accountNames[sid] = account;
                return account;
            }
        }

        // Turns dotted IPv4 masks (a.b.c.d/255.255.255.0) into prefix lengths (a.b.c.d/24).
        private static string NormalizeAddresses(string list)
        {
            list = NormalizeList(list);
            if (list == "Any") return list;
            string[] parts = list.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                int slash = part.IndexOf('/');
                if (slash > 0 && part.IndexOf('.', slash) > slash)
                {
                    IPAddress mask;
                    if (IPAddress.TryParse(part.Substring(slash + 1), out mask) && mask.AddressFamily == AddressFamily.InterNetwork)
                    {
                        int bits = 0;
                        foreach (byte octet in mask.GetAddressBytes())
                            for (int bit = 0; bit < 8; bit++)
                                if ((octet & (128 >> bit)) != 0) bits++;
                        part = part.Substring(0, slash) + "/" + bits;
                    }
                }
                parts[i] = part;
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// Creates a policy object, runs one query on it and releases it. Any failure, including an
        /// unregistered ProgID, gives null.
        /// </summary>
        private static object QueryPolicy(Func<object, object> query)
        {
            object policy = null;
            try
            {
                policy = CreatePolicy();
                return policy == null ? null : query(policy);
            }
            catch
            {
                return null;
            }
            finally
            {
                Release(policy);
            }
        }

        /// <summary>
        /// Trims each entry and drops empty ones, returning "Any" for null, "", "*" or a list with
        /// nothing left. For example " 80, ,443" becomes "80,443".
        /// </summary>
        private static string NormalizeList(string list)
        {
            if (string.IsNullOrEmpty(list) || list == "*") return "Any";
            var items = new List<string>();
            foreach (string part in list.Split(','))
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0) items.Add(trimmed);
            }
            return items.Count == 0 ? "Any" : string.Join(",", items.ToArray());
        }

        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static string AsString(object value)
        {
            return value == null ? "" : value.ToString();
        }

        /// <summary>
        /// Converts COM values such as int or variant types. Null or an unconvertible value gives
        /// null, and callers read null as "missing".
        /// </summary>
        private static int? ToInt(object value)
        {
            try
            {
                return value != null ? Convert.ToInt32(value) : (int?)null;
            }
            catch
            {
                return null;
            }
        }

        private static bool? ToBool(object value)
        {
            try
            {
                return value != null ? Convert.ToBoolean(value) : (bool?)null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decrements the runtime callable wrapper's reference count for COM objects; null, plain
        /// managed objects and release errors are ignored.
        /// </summary>
        private static void Release(object comObject)
        {
            try
            {
                if (comObject != null && Marshal.IsComObject(comObject)) Marshal.ReleaseComObject(comObject);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each non-empty entry is normalized by BanStore.Norm, or lowercased when Norm returns
        /// null. "*" is kept as is, and a list with no entries becomes {"*"} so an empty list and
        /// "*" compare equal.
        /// </summary>
        private static HashSet<string> ParseAddressSet(string list)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (list ?? "").Split(','))
            {
                string address = part.Trim();
                if (address.Length == 0) continue;
                set.Add(address == "*" ? "*" : (WinFwView.BanStore.Norm(address) ?? address.ToLowerInvariant()));
            }
            if (set.Count == 0) set.Add("*");
            return set;
        }
    }
}
