using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Firewall;

namespace WinFwView
{
    // Turns the raw firewall rule list into a plain-English outbound summary.
    public partial class OutboundGuard
    {

        // ---------------- who owns a rule ----------------

        public static string RulePath(string program)
        {
            if (NoProgram(program)) return null;
            try
            {
                string dos = NtPath.ToDos(program).Trim();
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(dos.Trim('"')));
            }
            catch
            {
                return program;
            }
        }

        // Any/empty remote means these rules cover every address.
        private static bool IsAnyAddress(string ad)
        {
            string ae = (ad ?? "").Trim();
            return ae.Length == 0 || ae == "*" || ae.Equals("Any", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAnyPort(string ad)
        {
            string ae = (ad ?? "").Trim();
            return ae.Length == 0 || ae == "*" || ae.Equals("Any", StringComparison.OrdinalIgnoreCase);
        }

        // First few addresses of a remote list, with a count when there are more.
        public static string ShortAddresses(string remote)
        {
            // A rule written by anything else may have no space after its commas,
            // so each address is trimmed.
            List<string> parts = (remote ?? "").Split(',').Select(TrimmedText).Where(HasTrimmedText).ToList();
            if (parts.Count > 4)
            {
                return string.Join(", ", parts.Take(3).ToArray()) + " ... (" + parts.Count + " addresses)";
            }
            return string.Join(", ", parts.ToArray());
        }

        public static string RuleWhere(FwRule r)
        {
            string w = IsAnyAddress(r.RemoteIp) ? "anywhere (LAN and internet)" : (LanScopeOnly(r.RemoteIp) ? "LAN / VPN only" : ShortAddresses(r.RemoteIp));
            string port = IsAnyPort(r.RemotePort) ? "" : ", " + r.Protocol + " port " + r.RemotePort;
            return w + port + "  - rule \"" + r.Name + "\"";
        }

        // Every rule line that lets a program out, as an entry for the view.
        public static List<KeyValuePair<FwRule, string[]>> RuleEntries(IEnumerable<FwRule> rules)
        {
            return (rules ?? new FwRule[0]).Where(IsRuleAllowOut)
                   .Select(BuildAllowEntry)
                   .OrderBy(EntryFileName, StringComparer.OrdinalIgnoreCase)
                   .ThenBy(EntryPath, StringComparer.OrdinalIgnoreCase)
                   .ThenBy(EntryRuleName, StringComparer.OrdinalIgnoreCase)
                   .ToList();
        }

        // The entries, without the rules Windows brought with it unless asked for;
        // hidden counts those left out.
        public static List<KeyValuePair<FwRule, string[]>> RuleEntries(IEnumerable<FwRule> rules, bool withWindows, out int hidden)
        {
            List<KeyValuePair<FwRule, string[]>> kept = OutboundGuard.RuleEntries(rules);
            string windowsDir;
            try { windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows); }
            catch { windowsDir = ""; }
            var windows = withWindows ? kept : kept.Where(delegate(KeyValuePair<FwRule, string[]> r) { return !IsWindowsRule(r.Key, windowsDir); }).ToList();
            hidden = kept.Count - windows.Count;
            return windows;
        }

        // A rule Windows brought with it: built in (grouping or name in the "@..."
        // form) or one written for a program under the Windows folder or WindowsApps.
        public static bool IsWindowsRule(FwRule r, string windowsDir)
        {
            if (r == null) return false;
            string g = (r.Grouping ?? "").Trim();
            if (g.StartsWith("@") || (r.Name ?? "").StartsWith("@")) return true;
            if (g.Length == 0) return false;
            string ae = RulePath(r.Program) ?? "";
            string root = (windowsDir ?? "").TrimEnd('\\');
            return (root.Length > 0 && ae.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                || ae.IndexOf("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static List<string> AllProgramsNotes(IEnumerable<FwRule> rules)
        {
            return (rules ?? new FwRule[0]).Where(IsOpenOutboundAllowRule).Select(DescribeAllProgramsRule).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ---------------- diagnostics ----------------

        // The inbound rules that let a running process be reached on one of its
        // open ports.
        public static List<FwRule> PublishedBy(string path, IEnumerable<int> ports, IEnumerable<FwRule> rules)
        {
            var found = new List<FwRule>();
            string want = RulePath(path);
            var open = new List<int>((ports ?? new int[0]).Where(IsPositive).Distinct());
            // A rule that names the program publishes its ports when it lists one of
            // them or lists none at all; a rule for no program only when it names
            // the port too.
            foreach (var r in rules ?? new FwRule[0])
            {
                if (r == null || r.Enabled != "Yes" || r.Dir != "In" || r.Action != "Allow"
                    || LanScopeOnly(r.RemoteIp)) continue;
                bool portOwner = open.Any(p => (r.LocalPort ?? "").Split(',').Select(s => s.Trim().Split('-')).Any(s =>
                {
                    int lo, hi;
                    return int.TryParse(s[0].Trim(), out lo) && int.TryParse(s[s.Length - 1].Trim(), out hi) && p >= lo && p <= hi;
                }));
                bool namedUs = !NoProgram(r.Program) && want != null
                    && string.Equals(RulePath(r.Program), want, StringComparison.OrdinalIgnoreCase);
                bool programFree = NoProgram(r.Program) && string.IsNullOrEmpty(r.Package);   // "public all" style
                if ((namedUs && (IsAnyPort(r.LocalPort) || portOwner)) || (programFree && portOwner)) found.Add(r);
            }
            return found;
        }

        public static bool IsPublished(string path, IEnumerable<int> ports, IEnumerable<FwRule> rules)
        {
            return PublishedBy(path, ports, rules).Count > 0;
        }

        // Why every port of the protocol is open inbound, or null when none is.
        // Disabled lines and the LAN-only rules are kept out.
        public static string InboundOpen(IEnumerable<FwRule> rules, string proto, bool firewallOff, bool defaultAllow)
        {
            if (firewallOff) return "the Windows Firewall is off";
            if (defaultAllow) return "the firewall lets every port in by default";
            foreach (var r in rules ?? new FwRule[0])
            {
                if (r == null || r.Enabled != "Yes" || r.Dir != "In" || r.Action != "Allow" || LanScopeOnly(r.RemoteIp)) continue;
                string p = (r.Protocol ?? "").Trim();
                if (p.Length > 0 && !p.Equals("Any", StringComparison.OrdinalIgnoreCase) && !p.Equals(proto ?? "", StringComparison.OrdinalIgnoreCase)) continue;
                if (NoProgram(r.Program) && string.IsNullOrEmpty(r.Package) && IsAnyPort(r.LocalPort))
                    return "the rule \"" + r.Name + "\" lets every port in";
            }
            return null;
        }

        // The current inbound posture: whether the firewall is off, and whether it
        // would take every unlisted port in.
        public static void CurrentInboundState(out bool firewallOff, out bool defaultAllow)
        {
            firewallOff = false;
            defaultAllow = false;
            int effective = FirewallHelper.GetCurrentProfileTypes().GetValueOrDefault(7);
            foreach (string profile in new[] { "domain", "private", "public" })
            {
                if ((effective & FirewallHelper.ParseProfileFlags(profile)) == 0) continue;   // that network is not in use
                if (FirewallHelper.GetFirewallEnabled(profile) == false) { firewallOff = true; continue; }
                if (FirewallHelper.GetDefaultInboundAction(profile) == 1 && FirewallHelper.GetBlockAllInbound(profile) != true)
                    defaultAllow = true;
            }
        }

        // Permit a program to connect to the internet, anywhere.
        public bool Allow(string program)
        {
            string path = NormalizePath(program);
            if (String.IsNullOrEmpty(path) || path == "-") return false;
            if (IsLsass(path)) return false; // never allowed; handled in the view
            if (IsOwnExe(path)) { EnsureOwnRule(); return true; }

            Flags[path] = true;
            allowedIps.Remove(path);
            bool hadProgram = allowedPrograms.Remove(path), hadCerts = certPorts.Remove(path), hadNames = dnsRules.Remove(path);
            SaveDecisions();
            if (hadProgram) DeleteRule(path, "");
            if (hadCerts) DeleteRule(path, CertSuffix);
            if (hadNames) RemoveNameRules(path, null);

            DeleteRule(path, "");
            DeleteRule(path, "");
            RunCommand("advfirewall firewall add rule name=\"" + BuildRuleName(path, "") + "\" dir=out action=allow program=\"" + path
               + "\" enable=yes description=\"Quametix outbound allow (all)\"");
            return true;
        }

        // Allow a program to connect to specific remote addresses (LAN, multicast, etc.).
        public bool AllowIp(string program, string ip)
        {
            string path = NormalizePath(program);
            if (String.IsNullOrEmpty(path) || path == "-" || String.IsNullOrEmpty(ip)) return false;
            ip = new string(ip.Where(c => !char.IsWhiteSpace(c) && c != '"').ToArray());
            if (ip.Length == 0) return false;
            if (IsLsass(path) && !LanScopeOnly(ip)) return false;
            if (IsOwnExe(path)) { EnsureOwnRule(); return true; }
            HashSet<string> set;
            if (!allowedIps.TryGetValue(path, out set)) allowedIps[path] = set = new HashSet<string>();
            set.Add(ip);
            SaveDecisions();
            string name = BuildRuleName(path, "");
            DeleteRule(path, "");
            RunCommand("advfirewall firewall add rule name=\"" + name + "\" dir=out action=allow program=\"" + path
               + "\" remoteip=" + String.Join(",", set.ToArray())
               + " enable=yes description=\"Quametix outbound allow (specific IPs)\"");
            return true;
        }

        // Allow certificate revocation checks: TCP port 80 (plus 443 when wanted)
        // to any host - addresses change with every CA refresh, so the port is the
        // durable fence.
        public bool AllowCerts(string program, bool https)
        {
            string path = NormalizePath(program);
            if (String.IsNullOrEmpty(path) || path == "-") return false;
            if (IsLsass(path)) return false;          // never allowed; handled in the view
            if (IsOwnExe(path)) { EnsureOwnRule(); return true; }
            var ports = new HashSet<string> { "80" };
            string had;
            if (certPorts.TryGetValue(path, out had)) foreach (string p in had.Split(','))
                if (p.Trim().Length > 0) ports.Add(p.Trim());
            if (https) ports.Add("443");
            certPorts[path] = NormalizePorts(string.Join(",", ports.ToArray())) ?? "80";
            bool hadExact = Flags.ContainsKey(path) && Flags[path];
            if (hadExact) Flags.Remove(path);
            SaveDecisions();
            // The two decisions are mutually exclusive: the allow-all rule goes
            // before the cert rule is written.
            if (hadExact) DeleteRule(path, "");
            AddCertRule(path);
            return true;
        }

        // One cert rule per exe, rewritten whole from the saved ports.
        private void AddCertRule(string path)
        {
            string ports;
            if (!certPorts.TryGetValue(path, out ports) || string.IsNullOrEmpty(ports)) return;
            string it = BuildRuleName(path, CertSuffix);
            DeleteRule(path, CertSuffix);
            RunCommand("advfirewall firewall add rule name=\"" + it + "\" dir=out action=allow program=\"" + path
               + "\" protocol=TCP remoteport=" + ports + " enable=yes description=\"Quametix outbound allow (certificate revocation checks only - TCP port "
               + ports + ", everything else blocked)\"");
        }

        public static string CertWhere(string ports)
        {
            return string.IsNullOrEmpty(ports) || ports == "80" ? "TCP port 80"
                : ports.Contains(",") ? "TCP ports " + ports.Replace(",", " and ") : "TCP port " + ports;
        }

        // ---------------- allow by DNS name ("(names" rules) ----------------
        // An entry is name, protocol, port; protocol and port are "any" unless a
        // TCP or UDP port was given.

        private static string[] ParseProtoPort(string p, int k)
        {
            string g = (p ?? "").Trim().ToUpperInvariant();
            return (g == "TCP" || g == "UDP") && k > 0 && k < 65536 ? new[] { g, k.ToString() } : new[] { "any", "any" };
        }

        // The distinct protocol/port lines of a list.
        private static List<string[]> DistinctPrograms(List<string[]> l)
        {
            return l.Select(JoinSecondAndThird).Distinct().Select(SplitBySpace).ToList();
        }

        private static List<string> NamesForEndpoint(List<string[]> l, string protocol, string port)
        {
            return l.Where(e => e[1] == protocol && e[2] == port).Select(FirstField).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // The names of a list, grouped by name.
        public static string NamesText(List<string[]> l)
        {
            return string.Join(", ", l.GroupBy(FirstColumn, StringComparer.OrdinalIgnoreCase).Select(DescribeGroup).ToArray());
        }

        public List<string[]> NameEntries(string path)
        {
            List<string[]> l;
            return path != null && dnsRules.TryGetValue(path, out l) ? l.Select(CloneRow).ToList()
                : new List<string[]>();
        }

        public bool HasNames(string program)
        {
            return dnsRules.Count > 0 && !String.IsNullOrEmpty(program) && program != "-"
                && dnsRules.ContainsKey(NormalizePath(program));
        }

        // Allows a program to reach a DNS name: null once the rule is written, or
        // why it was not (a name that resolves to nothing cannot go on a rule).
        public string AllowName(string program, string host, string proto, int port)
        {
            string path = NormalizePath(program);
            if (String.IsNullOrEmpty(path) || path == "-") return "no program";
            if (IsLsass(path)) return LsassNote;
            if (IsOwnExe(path)) { EnsureOwnRule(); return null; }
            string error;
            string name = DnsRuleEngine.NormalizeHostName(host, out error);
            if (name == null) return error;
            string[] n = ParseProtoPort(proto, port);
            List<string[]> l;
            if (!dnsRules.TryGetValue(path, out l)) dnsRules[path] = l = new List<string[]>();
            bool added = !l.Any(e => e[0] == name && e[1] == n[0] && e[2] == n[1]);
            if (added) l.Add(new[] { name, n[0], n[1] });
            error = AddNameRule(path, n[0], n[1]);
            if (error != null)                                            // resolution failed: take it back
            {
                if (added)
                {
                    l.RemoveAt(l.Count - 1);
                    if (l.Count == 0) dnsRules.Remove(path);
                }
                return error;
            }
            bool hadExact = Flags.ContainsKey(path) && Flags[path];
            if (hadExact) Flags.Remove(path);
            SaveDecisions();
            if (hadExact) DeleteRule(path, "");
            return null;
        }

        // Rewrites the name rule of one protocol/port line; null, or why no rule was written.
        private string AddNameRule(string path, string protocol, string port)
        {
            List<string[]> known;
            List<string> desc = dnsRules.TryGetValue(path, out known) ? NamesForEndpoint(known, protocol, port) : new List<string>();
            string group = BuildRuleName(path, NamesSuffix(protocol, port));
            if (desc.Count == 0) { DeleteRule(path, NamesSuffix(protocol, port)); DnsRuleEngine.SetRuleNames(group, null, null); return null; }

            string resolved;
            string remote = DnsRuleEngine.RefreshNames(desc, out resolved);
            if (String.IsNullOrEmpty(remote)) return resolved ?? "No address found for " + String.Join(", ", desc.ToArray()) + ".";
            DeleteRule(path, NamesSuffix(protocol, port));

            RunCommand("advfirewall firewall add rule name=\"" + group + "\" dir=out action=allow program=\"" + path + "\""
               + (protocol == "any" ? "" : " protocol=" + protocol + " remoteport=" + port)
               + " remoteip=" + remote
               + " enable=yes description=\"Quametix outbound allow (only the DNS names " + String.Join(", ", desc.ToArray())
               + (protocol == "any" ? "" : ", " + protocol + " port " + port) + " - addresses followed automatically)\"");
            DnsRuleEngine.SetRuleNames(group, desc, null);
            return null;
        }

        private static void RemoveNameRules(string path, List<string[]> entries)
        {
            string prefix = BuildRuleName(path, NamesTag);
            HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try { foreach (string g in DnsRuleEngine.LoadRules().Keys) if (g.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) have.Add(g); }
            catch { }
            // the name rules recorded for the program, plus one per protocol/port
            // line of the given entries
            if (entries != null) foreach (string[] e in DistinctPrograms(entries)) have.Add(BuildRuleName(path, NamesSuffix(e[0], e[1])));
            foreach (string g in have)
            {
                RunNetshCommand("advfirewall firewall delete rule name=\"" + g + "\"");
                try { DnsRuleEngine.SetRuleNames(g, null, null); } catch { }
            }
        }

        // Replaces a program's DNS names with the given list; null, or why a rule
        // could not be written.
        public string SetNames(string path, IList<string> names)
        {
            if (String.IsNullOrEmpty(path) || path == "-") return "no program";
            names = names ?? new List<string>();
            if (IsLsass(path) && names.Count > 0) return LsassNote;
            if (IsOwnExe(path)) return null;
            List<string[]> l;
            l = dnsRules.TryGetValue(path, out l) ? l : new List<string[]>();
            var kept = l.Where(e => names.Contains(e[0])).ToList();
            foreach (string n in names)
                if (!kept.Any(e => e[0] == n)) kept.Add(new[] { n, "any", "any" });
            // only the lines whose names changed are rewritten: those that stay
            // keep their rule
            var desired = DistinctPrograms(l.Concat(kept).ToList())
                .Where(p => !new HashSet<string>(NamesForEndpoint(l, p[0], p[1]), StringComparer.OrdinalIgnoreCase).SetEquals(NamesForEndpoint(kept, p[0], p[1])))
                .ToList();
            if (kept.Count > 0) dnsRules[path] = kept; else dnsRules.Remove(path);
            String building = null;
            foreach (string[] e in desired)
            {
                string built = AddNameRule(path, e[0], e[1]);
                if (built == null) continue;
                building = built;
                List<string> hosts = NamesForEndpoint(l, e[0], e[1]);
                kept.RemoveAll(x => x[1] == e[0] && x[2] == e[1]);            // drop this line's new names
                foreach (string h in hosts) kept.Add(new[] { h, e[0], e[1] });     // and put its previous ones back
                if (kept.Count > 0) dnsRules[path] = kept; else dnsRules.Remove(path);
            }
            SaveDecisions();
            return building;
        }

        // The entry of a name list for a name and protocol/port, or null.
        internal static string[] FindNameRule(List<string[]> nameRules, string remote, string proto, int port)
        {
            if (nameRules == null || String.IsNullOrEmpty(remote)) return null;
            string[] n = ParseProtoPort(proto, port);
            return nameRules.FirstOrDefault(e => e[1] == n[0] && e[2] == n[1] && e[0] == remote);
        }

        // The destination is a name the program's name rule follows: its address is
        // added to that rule (at most once per address and line per hour), so the
        // connection proceeds. Returns the name, or null.
        public string FollowName(string program, string ip, string proto, int port, Func<string, string> hostOf)
        {
            if (String.IsNullOrEmpty(ip) || !HasNames(program)) return null;
            string path = NormalizePath(program);
            if (IsLsass(path)) return null;
            List<string[]> known;
            if (!dnsRules.TryGetValue(path, out known)) return null;
            string host;
            try { host = hostOf(ip); } catch { return null; }
            string err;
            string listed = DnsRuleEngine.NormalizeHostName(host, out err);
            string[] entry = listed == null ? null : FindNameRule(known, listed, proto, port);
            if (entry == null) return null;                               // not a followed destination
            string key = path + "|" + ip + "|" + entry[1] + "|" + entry[2];
            lock (lastFollowed) { DateTime d; if (lastFollowed.TryGetValue(key, out d) && (DnsRuleEngine.UtcClock() - d).TotalHours < 1) return listed; }
            string group = BuildRuleName(path, NamesSuffix(entry[1], entry[2]));
            if (DnsRuleEngine.PushRuleAddresses(listed, ip, group, NamesForEndpoint(known, entry[1], entry[2])) != null) return null;
            lock (lastFollowed) lastFollowed[key] = DnsRuleEngine.UtcClock();
            try { EventLogger("outbound: " + Path.GetFileName(path) + " -> " + ip + " (" + listed + ") added to its name rule"); } catch { }
            return listed;
        }
    }
}
