/*
 * Keeps the user's outbound decisions per program in the in-memory tables below, backed by a state
 * file, and turns each decision into outbound allow rules through netsh commands. The constructors
 * set the file path and load it. Public calls such as AdoptIfAllowed, SetUntil and ExpireDue
 * change the tables, save them, and create or delete the matching rules. Temporary allows are
 * tagged expiry strings, checked against either the clock or a boot time worked out from system
 * uptime. Static helpers edit the state file directly under a global named lock, and the address
 * checks decide whether a rule stays on the LAN.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    // Outbound Guard: keeps the user's per-program decisions on outgoing connections
    // and turns each decision into matching OUTBOUND firewall rules.
    public partial class OutboundGuard
    {

        // decision tables the tab renders from; loaded from InstallPath at startup
        private readonly Dictionary<string, bool> Flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);                  // program -> allowed?
        /// <summary>
        /// Like every table here, keys use OrdinalIgnoreCase, so program paths that differ only in
        /// letter case share one entry.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> allowedIps = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase); // program -> allowed remote IPs
        private readonly HashSet<string> allowedPrograms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);                                      // allowed on the LAN
        /// <summary>
        /// Values set by ApplyAllowRule are in the canonical form produced by NormalizePorts.
        /// </summary>
        private readonly Dictionary<string, string> certPorts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);                // program -> allowed remote ports
        /// <summary>
        /// Removing a program from this table is paired with RemoveNameRules for that program.
        /// </summary>
        private readonly Dictionary<string, List<string[]>> dnsRules = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// ReconcileRules checks this table for the plain key "lsass.exe" and calls Untrust when it
        /// is present.
        /// </summary>
        private readonly Dictionary<string, string> expectedPublishers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> pendingFlags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> programAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Dictionary<string, string>> ruleParameters = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> heldEntries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> pathHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> displayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// IsDecided treats presence in this set, or in ignoredPrograms, as a decision;
        /// RemoveStaleEntries clears heldPrograms but not ignoredPrograms.
        /// </summary>
        private readonly HashSet<string> heldPrograms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> ignoredPrograms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // an allow with an expiry
        private readonly Dictionary<string, string> untilDates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);              // path -> "u:<utc ticks>", "t:<local ticks>", "uboot:<boot minute>" or "boot:<boot minute>"

        private readonly Dictionary<string, DateTime> lastFollowed = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public OutboundGuard()
        {
            // CreateDirectory does nothing if the folder already exists, and it ensures that later
            // saves have a folder to write into.
            var appdir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix");
            Directory.CreateDirectory(appdir);
            // InstallPath must be set before ReloadDecisions, because loading reads from it.
            this.InstallPath = Path.Combine(appdir, "outbound_decisions.txt");
            this.ReloadDecisions();
        }

        // Alternate state file for tests, so production decisions are never read or overwritten.
        internal OutboundGuard(string statefile)
        {
            // Unlike the default constructor, this one creates no folder, so the caller must pass
            // a path whose directory exists.
            this.InstallPath = statefile;
            this.ReloadDecisions();
        }

        // True when the user has already decided this program + destination.
        public bool IsDecided(string program, string ip)
        {
            // An empty program or the "-" placeholder returns true, the same answer as an existing
            // decision.
            if (string.IsNullOrEmpty(program) || program == "-") return true;
            // Every lookup below uses the normalized path, the form in which the tables store
            // their keys.
            var p = NormalizePath(program);
            if (IsOwnExe(p)) return true;
            return ignoredPrograms.Contains(p) || heldPrograms.Contains(p) || Flags.ContainsKey(p) || allowedPrograms.Contains(p)
                || (allowedIps.TryGetValue(p, out var s) && !string.IsNullOrEmpty(ip) && s.Contains(ip));
        }

        // Takes over a program that already has an enabled, unrestricted outbound allow rule.
        public bool AdoptIfAllowed(string program)
        {
            var p = NormalizePath(program);
            if (string.IsNullOrEmpty(p) || p == "-") return false;
            // The app's own executable always counts as allowed, and its rule is ensured on every
            // call.
            if (IsOwnExe(p)) { EnsureOwnRule(); return true; }
            // A recorded decision wins over any firewall rule. A stored false stays a block even
            // if an allow rule exists.
            if (Flags.TryGetValue(p, out var allow)) return allow;
            // lsass is never adopted from an existing rule.
            if (IsLsass(p)) return false;
            // Only an enabled, unrestricted rule is adopted. The decision is recorded as allowed
            // and saved at once.
            if (HasEnabledAllowRule(p))
            {
                Flags[p] = true;
                this.SaveDecisions();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The PathHash part gives two programs with the same file name in different folders
        /// different rule names. The legacy name below lacks it and can collide.
        /// </summary>
        private static string BuildRuleName(string pg, string suffix)
            => "Quametix Allow out " + Path.GetFileName(pg) + " {" + PathHash(pg) + "}" + suffix;

        private static string BuildLegacyRuleName(string pg, string suffix)
            => "Quametix Allow out " + Path.GetFileName(pg) + suffix;

        // Deletes the program's rule; the legacy-named rule only if it belongs to this exact program.
        private static void DeleteRule(string pg, string suffix)
        {
            // The hashed name belongs to this path alone, so it is deleted without any check.
            RunNetshCommand("advfirewall firewall delete rule name=\"" + BuildRuleName(pg, suffix) + "\"");
            // When LogSink is set, the legacy-name lookup and delete are skipped.
            if (LogSink != null) return;
            var r = FirewallHelper.FindRule(BuildLegacyRuleName(pg, suffix));
            // Because legacy names can be shared by same-named programs, the rule is deleted only
            // if its Program matches this path. The netsh call also passes program= to limit the
            // delete to it.
            if (r != null && string.Equals(r.Program, pg, StringComparison.OrdinalIgnoreCase))
                RunNetshCommand("advfirewall firewall delete rule name=\"" + BuildLegacyRuleName(pg, suffix) + "\" program=\"" + pg + "\"");
        }

        // boot time in whole minutes, UTC / local
        private static long BootTimeUtcMinutes()
        {
            // Boot time is now minus the GetTickCount64 uptime in milliseconds, truncated to whole
            // minutes. Any exception yields 0.
            try { return (DateTime.UtcNow - TimeSpan.FromMilliseconds(GetTickCount64())).Ticks / TimeSpan.TicksPerMinute; }
            catch { return 0; }
        }

        private static long BootTimeLocalMinutes()
        {
            try { return (DateTime.Now - TimeSpan.FromMilliseconds(GetTickCount64())).Ticks / TimeSpan.TicksPerMinute; }
            catch { return 0; }
        }

        // the expiry as a UTC time, or DateTime.MinValue when it is not a clock time
        private static DateTime ParseUntil(string v)
        {
            long t;
            // "u:" holds UTC ticks and "t:" holds local ticks converted through
            // DateTimeConvert.ToUtc. Ticks must lie strictly between 0 and
            // DateTime.MaxValue.Ticks. Boot forms and malformed values fall through to MinValue. v
            // must not be null, since StartsWith would throw.
            if (v.StartsWith("u:") && long.TryParse(v.Substring(2), out t) && t > 0 && t < DateTime.MaxValue.Ticks) return new DateTime(t, DateTimeKind.Utc);
            if (v.StartsWith("t:") && long.TryParse(v.Substring(2), out t) && t > 0 && t < DateTime.MaxValue.Ticks) return DateTimeConvert.ToUtc(new DateTime(t, DateTimeKind.Local));
            return DateTime.MinValue;
        }

        private static bool IsUntilExpired(string v)
        {
            long b;
            var t = ParseUntil(v);
            // A clock expiry ends once the current UTC time reaches it.
            if (t > DateTime.MinValue) return DateTime.UtcNow >= t;
            // A boot expiry ends when the current boot minute differs from the stored one by more
            // than 2. This absorbs drift between the clock and uptime. Example: stored 1000,
            // current 1002 is still active, current 1003 is expired. Unrecognised values never
            // expire.
            if (v.StartsWith("uboot:") && long.TryParse(v.Substring(6), out b)) return Math.Abs(BootTimeUtcMinutes() - b) > 2;
            if (v.StartsWith("boot:") && long.TryParse(v.Substring(5), out b)) return Math.Abs(BootTimeLocalMinutes() - b) > 2;
            return false;
        }

        // Drops the lines that are not kept from the state file, then removes the app's own rules.
        public static int CleanOwnFromFile()
        {
            int removed = 0;
            try
            {
                // This is the same path the default constructor builds for InstallPath.
                var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix\\outbound_decisions.txt");
                // The named global lock is requested with a wait of 10000. If it is not acquired,
                // or the read fails, the file stays untouched.
                if (File.Exists(p))
                    using (var gd = SettingsStore.AcquireLock("Global\\Quametix.Outbound", 10000))
                        if (gd.Acquired && SettingsStore.TryReadLines(p, false, out var l, out _) && l != null)
                        {
                            // Only lines for which IsUserRuleLine holds are written back. If the
                            // write fails, the count is reset so that no removal is reported.
                            var kept = l.Where(IsUserRuleLine).ToArray();
                            removed = l.Length - kept.Length;
                            if (removed > 0 && !SettingsStore.TryWriteLines(p, kept, out _))
                                removed = 0;
                        }
            }
            catch { }
            // Exceptions are swallowed, and the rule cleanup runs and adds its own count even when
            // the file step did nothing.
            return removed + CleanOwnRules();
        }

        private int RemoveStaleEntries()
        {
            // Programs are gathered from six tables, filtered by IsMissingOwnCopy and
            // de-duplicated case-insensitively. ToList snapshots them before the tables are
            // changed inside the loop.
            var apps = Flags.Keys.Concat(allowedIps.Keys).Concat(allowedPrograms).Concat(certPorts.Keys).Concat(dnsRules.Keys).Concat(untilDates.Keys).Where(IsMissingOwnCopy).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var p in apps)
            {
                Flags.Remove(p); allowedIps.Remove(p); allowedPrograms.Remove(p); certPorts.Remove(p);
                // Name rules are removed only when the program actually had DNS entries.
                if (dnsRules.Remove(p)) RemoveNameRules(p, null);
                untilDates.Remove(p); heldPrograms.Remove(p);
            }
            // The file is saved once, and only if something was removed.
            if (apps.Count > 0) this.SaveDecisions();
            return apps.Count;
        }

        // Set or clear an allow's expiry: "1h" / "8h" end at a UTC time, "restart" at the next
        // reboot (judged by the boot time); anything else clears it.
        public void SetUntil(string program, string duration)
        {
            var p = NormalizePath(program);
            if (string.IsNullOrEmpty(p) || p == "-") return;
            // "restart" stores the current boot minute under "uboot:". After a reboot,
            // IsUntilExpired sees a different boot minute. SetUntil sets only the expiry and
            // leaves Flags unchanged.
            if (duration == "1h") untilDates[p] = "u:" + DateTime.UtcNow.AddHours(1).Ticks;
            else if (duration == "8h") untilDates[p] = "u:" + DateTime.UtcNow.AddHours(8).Ticks;
            else if (duration == "restart") untilDates[p] = "uboot:" + BootTimeUtcMinutes();
            else untilDates.Remove(p);
            // The file is saved in every case, including clearing an expiry that did not exist.
            this.SaveDecisions();
        }

        // "" or " - until 14:30"
        public string UntilText(string path)
        {
            // The path is used as given, without NormalizePath, though the lookup ignores letter
            // case.
            if (!untilDates.TryGetValue(path, out var v)) return "";
            var t = ParseUntil(v);
            // Today's expiries show only the time; others show the month and day too. Example:
            // tomorrow at 14:30 gives " - until 05-13 14:30" if tomorrow is May 13.
            if (t > DateTime.MinValue) { var l = t.ToLocalTime(); return " - until " + (l.Date == DateTime.Today ? l.ToString("HH:mm") : l.ToString("MM-dd HH:mm")); }
            // Boot-based and unparsable values both produce the restart wording.
            return " - until the computer restarts";
        }

        // the paths whose time is up; each is forgotten and handed to the caller
        public List<string> ExpireDue()
        {
            // ReloadIfChanged runs before the scan.
            ReloadIfChanged();
            // ToList materializes the due paths before Forget modifies untilDates.
            var due = untilDates.Where(IsEntryExpired).Select(EntryName).ToList();
            foreach (var p in due) Forget(p);
            return due;
        }

        // Ends expired allows straight from the state file, without a loaded instance.
        public static List<string> ExpireFromFile()
        {
            var ended = new List<string>();
            try
            {
                var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix\\outbound_decisions.txt");
                if (!File.Exists(p)) return ended;
                using (var gd = SettingsStore.AcquireLock("Global\\Quametix.Outbound", 10000))
                {
                    if (!gd.Acquired || !SettingsStore.TryReadLines(p, false, out var l, out _) || l == null) return ended;
                    foreach (var x in l)
                    {
                        // Expiry lines have exactly three '|' fields: "until", the path and the
                        // tagged value. Lines of any other shape are ignored here.
                        var f = x.Split('|');
                        if (f.Length == 3 && f[0] == "until" && IsUntilExpired(f[2])) ended.Add(f[1]);
                    }
                    if (ended.Count == 0) return ended;
                    // state file first, then the rules
                    var done = new HashSet<string>(ended, StringComparer.OrdinalIgnoreCase);
                    // The rewrite drops every line whose second field is an ended path, not only
                    // its "until" line, so all of that program's stored decisions go.
                    if (!SettingsStore.TryWriteLines(p, l.Where(x => !done.Contains(x.Split('|')[1])), out var why))
                    {
                        // If the write fails, the failure is recorded and an empty list is
                        // returned, so no rules are deleted while the file still lists the allow.
                        SettingsStore.RecordSettingChange("outbound_decisions.txt: temporary allows not ended (" + why + ") - tried again");
                        ended.Clear();
                        return ended;
                    }
                }
                // Rules are deleted after the lock is released, once the file already reflects the
                // change.
                foreach (var pg in ended)
                {
                    DeleteRule(pg, "");
                    DeleteRule(pg, "");
                    DeleteRule(pg, "");
                    DeleteRule(pg, CertSuffix);
                    RemoveNameRules(pg, null);
                }
            }
            catch { }
            // Because exceptions are swallowed, the returned list can hold paths whose rule
            // deletions did not all run.
            return ended;
        }

        /// <summary>
        /// Returns true only when the protocol is empty or Any and both ports are empty or Any. Any
        /// specific protocol counts as a restriction.
        /// </summary>
        private static bool HasNoPortRestriction(FwRule r)
            => string.IsNullOrEmpty(r.Protocol) || r.Protocol == "Any" ? (string.IsNullOrEmpty(r.RemotePort) || r.RemotePort == "Any") && (string.IsNullOrEmpty(r.LocalPort) || r.LocalPort == "Any") : false;

        /// <summary>
        /// True when the rule's remote address is unrestricted.
        /// </summary>
        private static bool EntryProgram(FwRule r) => string.IsNullOrEmpty(r.RemoteIp) || r.RemoteIp == "Any";

        // An enabled or disabled outbound allow rule of this program, under either rule name,
        // that is limited in remote address or ports.
        private static FwRule FindAllowRule(string pg)
        {
            // The hashed name is tried before the legacy one. The first rule that is an outbound
            // allow for exactly this program and is limited by address or port is returned. Its
            // enabled state is not checked.
            foreach (var n in new[] { BuildRuleName(pg, ""), BuildLegacyRuleName(pg, "") })
            {
                var r = FirewallHelper.FindRule(n);
                if (r != null && r.Action == "Allow" && r.Dir == "Out" && string.Equals(r.Program, pg, StringComparison.OrdinalIgnoreCase) && (!EntryProgram(r) || !HasNoPortRestriction(r))) return r;
            }
            return null;
        }

        // "443,80" -> one canonical, ordered port list; null when empty or not acceptable.
        private static string NormalizePorts(string s)
        {
            // Entries are trimmed, blanks are dropped and duplicates collapse in the set.
            var set = new HashSet<string>((s ?? "").Split(',').Select(TrimText).Where(HasText));
            // One entry rejected by IsNotWebPort makes the whole list unacceptable.
            if (set.Count == 0 || set.Any(IsNotWebPort)) return null;
            // Ordering by length, then by value, puts shorter numbers first. Example: "443,
            // 80,443" becomes "80,443".
            return string.Join(",", set.OrderBy(TextLength).ThenBy(Identity).ToArray());
        }

        private bool ApplyAllowRule(string pg, FwRule r)
        {
            Func<string, string> ri = NormalizeList;
            bool sys = IsLsass(pg);
            // A port list is taken only from a TCP rule with unrestricted remote address and local
            // port.
            var ports = r.Protocol == "TCP" && EntryProgram(r) && (string.IsNullOrEmpty(r.LocalPort) || r.LocalPort == "Any") ? NormalizePorts(r.RemotePort) : null;
            // A restricted rule that cannot be expressed as a port list is left alone (false) for
            // ordinary programs. For lsass, ports are dropped and handling continues.
            if (!HasNoPortRestriction(r) && (ports == null || sys))
            {
                if (!sys) return false;
                ports = null;
            }
            var remote = r.RemoteIp ?? "";
            // The program-wide flag and its rule are removed before the narrower form replaces
            // them.
            this.Flags.Remove(pg);
            DeleteRule(pg, "");
            if (ports != null)                                     // a specific port, any destination
            {
                this.certPorts[pg] = ports;
                this.SaveDecisions();
                this.AddCertRule(pg);
            }
            else if (ri(remote) == ri(NetworkInfo.LanRuleRemoteIps) || (sys && (!HasNoPortRestriction(r) || !LanScopeOnly(remote))))
            {
                this.allowedIps.Remove(pg);
                this.allowedPrograms.Add(pg);
                this.SaveDecisions();
                this.AddLanRule(pg);
            }
            else
            {
                // The remote list is split on commas, trimmed and emptied of blanks, and the rule
                // is recreated with exactly those addresses.
                this.allowedIps[pg] = new HashSet<string>(remote.Split(',').Select(TrimValue).Where(HasValue));
                this.SaveDecisions();
                DeleteRule(pg, "");
                RunCommand("advfirewall firewall add rule name=\"" + BuildRuleName(pg, "") + "\" dir=out action=allow program=\"" + pg + "\" remoteip=" + string.Join(",", this.allowedIps[pg].ToArray()) + " enable=yes description=\"Quametix outbound allow (specific IPs)\"");
            }
            // Each of the three branches reports success.
            return true;
        }

        private static bool HasEnabledAllowRule(string pg)
        {
            foreach (var n in new[] { BuildRuleName(pg, ""), BuildLegacyRuleName(pg, "") })
            {
                var r = FirewallHelper.FindRule(n);
                // Unlike FindAllowRule, this requires the rule to be enabled and unrestricted in
                // both address and ports.
                if (r != null && r.Enabled == "Yes" && r.Action == "Allow" && r.Dir == "Out" && EntryProgram(r) && HasNoPortRestriction(r) && string.Equals(r.Program, pg, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // True when the path's file name is lsass.exe.
        public static bool IsLsass(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Surrounding whitespace and quotes are stripped first, so lsass.exe in any folder
            // matches. A path that makes GetFileName throw gives false.
            try { var t = path.Trim(); return string.Equals(Path.GetFileName(t.Trim('"')), "lsass.exe", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        // True when every entry of a remote-address list stays on the LAN: a firewall keyword,
        // one of the LAN aliases, or a private address, range or subnet.
        public static bool LanScopeOnly(string remote)
        {
            if (string.IsNullOrEmpty(remote)) return false;
            HashSet<string> alias;
            try
            {
                // A failure reading the LAN aliases leaves the alias set empty, so only keywords
                // and private addresses still qualify.
                alias = new HashSet<string>(NetworkInfo.LanRuleRemoteIps.Split(',').Select(NormalizeKey).Where(HasLength));
            }
            catch { alias = new HashSet<string>(); }
            int n = 0;
            foreach (var chunk in remote.Split(','))
            {
                var part = chunk.Trim();
                // Empty chunks are skipped and not counted, so a list of only commas returns
                // false.
                if (part.Length == 0) continue;
                n++;
                // One wildcard makes the whole list reach beyond the LAN.
                if (part == "*" || part.Equals("Any", StringComparison.OrdinalIgnoreCase)) return false;
                if (ProtectedNames.Contains(part) || alias.Contains(part.ToLowerInvariant())) continue;
                if (!IsLanAddress(part)) return false;
            }
            return n > 0;
        }
        private static bool IsInCidr(byte[] b, string cidr)
        {
            var p = cidr.Split('/');
            // cidr must be a valid "address/bits" string, because Parse and int.Parse throw
            // otherwise.
            var n = IPAddress.Parse(p[0]).GetAddressBytes();
            var bits = int.Parse(p[1]);
            if (n.Length != b.Length) return false;          // v4 rule does not cover v6
            for (var i = 0; i < bits; i++)
            {
                var m = 128 >> (i % 8);
                if ((b[i / 8] & m) != (n[i / 8] & m)) return false;
            }
            return true;
        }

        private static bool IsLanAddress(string r)
        {
            int sl = r.IndexOf('/'), dh = r.IndexOf('-');
            byte[] a, b2;
            if (sl > 0)
            {
                // "addr/prefix-length" or "addr/mask"
                if (!IPAddress.TryParse(r.Substring(0, sl), out var bad)) return false;
                var qx = r.Substring(sl + 1);
                if (!int.TryParse(qx, out var pl)) { if (!IPAddress.TryParse(qx, out var ch)) return false; pl = 0; foreach (var g in ch.GetAddressBytes()) { for (var gi = 7; gi >= 0; gi--) if ((g >> gi & 1) == 1) pl++; } }
                a = bad.GetAddressBytes();
                b2 = (byte[])a.Clone();
                if (pl < 0 || pl > a.Length * 8) return false;
                for (var i = pl; i < a.Length * 8; i++) { var m = 128 >> (i % 8); a[i / 8] = (byte)(a[i / 8] & ~m); b2[i / 8] = (byte)(b2[i / 8] | m); }
            }
            else if (dh > 0) { if (!IPAddress.TryParse(r.Substring(0, dh).Trim(), out var x) || !IPAddress.TryParse(r.Substring(dh + 1).Trim(), out var y)) return false; a = x.GetAddressBytes(); b2 = y.GetAddressBytes(); }
            else { if (!IPAddress.TryParse(r, out var iq)) return false; a = b2 = iq.GetAddressBytes(); }
            // Ends from different address families are rejected.
            if (a.Length != b2.Length) return false;
            // The address, range or subnet counts as LAN only if both ends fall inside the same
            // private range.
            foreach (var c in PrivateRanges)
                if (IsInCidr(a, c) && IsInCidr(b2, c)) return true;
            // Outside PrivateRanges, only a single IPv4 address qualifies; a range or subnet in
            // this block returns false.
            return a.Length == 4 && a.SequenceEqual(b2) && IsInCidr(a, "100.64.0.0/10");      // carrier-grade NAT
        }

        private int ReconcileRules()
        {
            var n = 0;
            // ToList snapshots the selected Flags keys, because the loop removes them. Every lsass
            // entry ends as a LAN allow: restricted rules go through ApplyAllowRule, and otherwise
            // the flag and rule are replaced directly.
            foreach (var pg in Flags.Where(IsLsassAllowed).Select(FlagKeyOf).ToList())
            {
                var r = FindAllowRule(pg);
                if (r != null) this.ApplyAllowRule(pg, r);
                else { Flags.Remove(pg); DeleteRule(pg, ""); allowedPrograms.Add(pg); this.SaveDecisions(); this.AddLanRule(pg); }
                // ApplyAllowRule cannot refuse lsass, so every entry here counts as a change.
                n++;
            }
            // Lsass keeps no port-list or name-based allows. Each removal is saved and counted.
            foreach (var pg in certPorts.Keys.Where(IsLsass).ToList()) { certPorts.Remove(pg); this.SaveDecisions(); DeleteRule(pg, CertSuffix); n++; }
            foreach (var pg in dnsRules.Keys.Where(IsLsass).ToList()) { dnsRules.Remove(pg); this.SaveDecisions(); RemoveNameRules(pg, null); n++; }
            // Each lsass IP set is cut to its LAN-only entries. Sets already fully on the LAN are
            // skipped.
            foreach (var pg in allowedIps.Where(IsLsassEntry).ToList())
            {
                var keep = pg.Value.Where(LanScopeOnly).ToList();
                if (keep.Count == pg.Value.Count) continue;
                DeleteRule(pg.Key, " (IPs)");
                if (keep.Count > 0)
                {
                    allowedIps[pg.Key] = new HashSet<string>(keep, StringComparer.OrdinalIgnoreCase);
                    RunCommand(string.Concat(new[] { "advfirewall firewall add rule name=\"" + BuildRuleName(pg.Key, " (IPs)") + "\" dir=out action=allow program=\"" + pg.Key + "\" remoteip=" + string.Join(",", keep.ToArray()) + " enable=yes description=\"Quametix outbound allow (specific IPs)\"" }));
                }
                else { allowedIps.Remove(pg.Key); if (allowedPrograms.Add(pg.Key)) AddLanRule(pg.Key); }
                this.SaveDecisions();
                n++;
            }
            if (expectedPublishers.ContainsKey("lsass.exe")) { Untrust("lsass.exe"); n++; }
            // The result counts the programs or entries changed, including the Untrust step.
            return n;
        }
    }
}
