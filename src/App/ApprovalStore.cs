using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using App.Controls;
using Firewall;
using WebFilter;
using WinFwView;

namespace App
{
    /// <summary>
    /// The files behind watched ports and device approval, shared by the window and the service:
    /// accepted risks, device-approval ports, phones, their grants, enrolments, key confirmations,
    /// kept sessions, used nonces, the port history and the networks confirmed as the
    /// administrator's own. Also the small rules both sides apply to them (classification,
    /// warnings, allow lists, poll pacing). Every file is plain text, one tab-separated entry a
    /// line, written whole through SettingsStore so a reader never sees half a file.
    /// </summary>
    internal static class ApprovalStore
    {
        public static readonly string AcceptedRisksPath = Path.Combine(SettingsStore.DataFolder, "accepted_risks.txt");
        public static readonly string DevicePortsPath = Path.Combine(SettingsStore.DataFolder, "device_ports.txt");
        public static readonly string DevicesPath = Path.Combine(SettingsStore.DataFolder, "devices.txt");
        public static readonly string GrantsPath = Path.Combine(SettingsStore.DataFolder, "unlock_grants.txt");
        public static readonly string HoldsPath = Path.Combine(SettingsStore.DataFolder, "unlock_holds.txt");
        public static readonly string NoncesPath = Path.Combine(SettingsStore.DataFolder, "unlock_nonces.txt");
        public static readonly string EnrolmentsPath = Path.Combine(SettingsStore.DataFolder, "device_enrolments.txt");
        public static readonly string ConfirmationsPath = Path.Combine(SettingsStore.DataFolder, "device_confirmations.txt");
        public static readonly string PollNowFlagPath = Path.Combine(SettingsStore.DataFolder, "device_poll_now.txt");
        // the networks confirmed as the administrator's own ("that's me"), the known hosts of the watch
        public static readonly string WatchedPortsPath = Path.Combine(SettingsStore.DataFolder, "own_networks.txt");
        public static readonly string PortHistoryPath = Path.Combine(SettingsStore.DataFolder, "watch_history.txt");

        // read-modify-write of one of these files, across the window and the service
        const string WriteMutexName = @"Global\Quametix.ApprovalStore";

        /// <summary>Names of the services bots look for, by port.</summary>
        public static readonly Dictionary<int, string> PortNames = new Dictionary<int, string>
        {
            { 21, "FTP" }, { 22, "SSH" }, { 23, "Telnet" }, { 25, "SMTP" }, { 80, "HTTP" }, { 110, "POP3" }, { 135, "RPC" },
            { 139, "NetBIOS" }, { 143, "IMAP" }, { 443, "HTTPS" }, { 445, "SMB" }, { 465, "SMTPS" }, { 587, "SMTP submission" },
            { 993, "IMAPS" }, { 995, "POP3S" }, { 1433, "SQL Server" }, { 1521, "Oracle" }, { 1723, "PPTP VPN" }, { 3306, "MySQL" },
            { 3389, "Remote Desktop" }, { 5432, "PostgreSQL" }, { 5900, "VNC" }, { 5985, "WinRM" }, { 5986, "WinRM (HTTPS)" },
            { 6379, "Redis" }, { 8080, "HTTP (alt)" }, { 8443, "HTTPS (alt)" }, { 27017, "MongoDB" }
        };

        static readonly object cacheLock = new object();
        static List<FirewallRule> cachedRisks = new List<FirewallRule>();
        static string cachedRisksStamp = null;

        // ---- plain values ----

        /// <summary>The value under key as text: "" when missing or null, booleans as True / False.</summary>
        public static string GetString(IDictionary<string, object> row, string key)
        {
            object value;
            if (row == null || !row.TryGetValue(key, out value) || value == null) return "";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        static bool GetBool(IDictionary<string, object> row, string key)
        {
            string text = GetString(row, key);
            return text == "True" || text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        static int GetInt(IDictionary<string, object> row, string key, int fallback)
        {
            int value;
            return int.TryParse(GetString(row, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>The rows of a JSON list under key; nothing when the key is missing or not a list.</summary>
        public static IEnumerable<IDictionary<string, object>> EnumerateRows(IDictionary<string, object> data, string key)
        {
            object value;
            if (data == null || !data.TryGetValue(key, out value) || !(value is IEnumerable) || value is string) yield break;
            foreach (object item in (IEnumerable)value)
            {
                IDictionary<string, object> row = item as IDictionary<string, object>;
                if (row != null) yield return row;
            }
        }

        /// <summary>A UTC time written as ISO 8601 ("2026-11-02T07:00:00Z"); MinValue when empty or unreadable.</summary>
        public static DateTime ParseUtc(string text)
        {
            return DateTimeConvert.ParseUtc(text);
        }

        /// <summary>"none" for a missing file, otherwise its size and last write time; a changed stamp means a changed file.</summary>
        public static string FileStamp(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists) return "none";
                return info.Length.ToString(CultureInfo.InvariantCulture) + "@" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            catch { return "unreadable"; }
        }

        /// <summary>"42 s", "17 min", "3 h 05 min" or "2 d 4 h".</summary>
        public static string FormatDuration(TimeSpan span)
        {
            if (span < TimeSpan.Zero) span = TimeSpan.Zero;
            if (span.TotalSeconds < 60) return (int)span.TotalSeconds + " s";
            if (span.TotalMinutes < 60) return (int)span.TotalMinutes + " min";
            if (span.TotalHours < 24) return (int)span.TotalHours + " h " + span.Minutes.ToString("00", CultureInfo.InvariantCulture) + " min";
            return (int)span.TotalDays + " d " + span.Hours + " h";
        }

        // ---- ports ----

        /// <summary>The service on a port ("Remote Desktop"), or "port N" for one without a known name.</summary>
        public static string PortName(int port)
        {
            string name;
            return PortNames.TryGetValue(port, out name) ? name : "port " + port.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>"Remote Desktop (port 3389)", or "port 5914" for a port without a known name.</summary>
        public static string PortLabel(int port)
        {
            string name;
            return PortNames.TryGetValue(port, out name) ? name + " (port " + port.ToString(CultureInfo.InvariantCulture) + ")" : "port " + port.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The name of the allow rule Quametix makes for a device-approval port of its own.</summary>
        public static string ApprovalTitle(string protocol, int port)
        {
            return "Quametix Device approval " + (protocol ?? "TCP").ToUpperInvariant() + " " + port.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The mode of a port: "device" (device approval), "accepted" (an accepted risk, open and
        /// watched), "due" (an accepted risk past its review date) or "closed". Device approval
        /// wins over an accepted risk for the same port.
        /// </summary>
        public static string ClassifyPort(int port, string protocol, List<FirewallRuleSpec> devicePorts, List<FirewallRule> acceptedRisks)
        {
            if (devicePorts != null && devicePorts.Any(p => p.Port == port && string.Equals(p.Protocol, protocol, StringComparison.OrdinalIgnoreCase))) return "device";
            FirewallRule risk = acceptedRisks == null ? null : acceptedRisks.FirstOrDefault(r => r.HitCount == port && string.Equals(r.Protocol, protocol, StringComparison.OrdinalIgnoreCase));
            if (risk != null) return risk.IsExpired(DateTime.UtcNow) ? "due" : "accepted";
            return "closed";
        }

        public static string DescribeMode(string mode)
        {
            switch (mode)
            {
                case "device": return "device approval - closed to the internet; this computer's LAN / VPN networks and registered phones (for the hours they unlock) get in; every session is watched";
                case "accepted": return "accepted risk - open to every address on the internet on purpose; every session is watched";
                case "due": return "accepted risk, review date passed - still open to the internet; please review whether it is still needed";
                default: return "closed to the internet - only this computer's LAN / VPN networks (or what the firewall rules allow)";
            }
        }

        public static string ShortModeName(string mode)
        {
            switch (mode)
            {
                case "device": return "device approval";
                case "accepted": return "accepted + watched";
                case "due": return "accepted (review due)";
                default: return "closed";
            }
        }

        /// <summary>
        /// Reads a finding such as "Remote Desktop on TCP port 3389 is reachable from the INTERNET"
        /// into the service name, the protocol and the port. False for any other text.
        /// </summary>
        public static bool ParseServiceLine(int severity, string status, out string name, out string protocol, out int port)
        {
            name = protocol = null;
            port = 0;
            Match m = Regex.Match(status ?? "", @"^\s*(.*?)\s+on\s+(TCP|UDP)\s+port\s+(\d{1,5})\b", RegexOptions.IgnoreCase);
            if (!m.Success || !int.TryParse(m.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535) { port = 0; return false; }
            name = m.Groups[1].Value;
            protocol = m.Groups[2].Value.ToUpperInvariant();
            return true;
        }

        // ---- addresses ----

        /// <summary>True for an address on the internet: not private, loopback, link-local, CGNAT or multicast.</summary>
        public static bool IsPublicAddress(string address)
        {
            string canonical = NetworkInfo.CanonicalAddress(address);
            return canonical != null && !NetworkInfo.IsPrivateAddress(canonical) && canonical != "0.0.0.0" && canonical != "::";
        }

        /// <summary>The public single addresses in a rule's remote address list; ranges, subnets and keywords are left out.</summary>
        public static List<string> PublicAddresses(string remoteAddresses)
        {
            var result = new List<string>();
            foreach (string part in (remoteAddresses ?? "").Split(','))
            {
                string entry = part.Trim();
                if (entry.EndsWith("/255.255.255.255", StringComparison.Ordinal)) entry = entry.Substring(0, entry.Length - 16);
                else if (entry.EndsWith("/32", StringComparison.Ordinal) || entry.EndsWith("/128", StringComparison.Ordinal)) entry = entry.Substring(0, entry.LastIndexOf('/'));
                if (entry.IndexOf('/') >= 0 || entry.IndexOf('-') > 0) continue;
                string canonical = NetworkInfo.CanonicalAddress(entry);
                if (canonical != null && IsPublicAddress(canonical) && !result.Contains(canonical)) result.Add(canonical);
            }
            return result;
        }

        /// <summary>
        /// True when the address is one of the entries of a firewall address list: single
        /// addresses, ranges (a-b) and subnets (a/len, a/mask). Keywords such as LocalSubnet are
        /// left to the caller and never match here.
        /// </summary>
        public static bool AddressInAllowList(string list, string address)
        {
            string canonical = NetworkInfo.CanonicalAddress(address);
            byte[] from, to, value, ignored;
            if (canonical == null || !ScanExceptionList.TryParseRange(canonical, out value, out ignored)) return false;
            foreach (string part in (list ?? "").Split(','))
            {
                string entry = part.Trim();
                if (entry.Length == 0 || entry == "*" || entry.Equals("Any", StringComparison.OrdinalIgnoreCase)) { if (entry.Length > 0) return true; continue; }
                if (!ScanExceptionList.TryParseRange(entry, out from, out to) || from.Length != value.Length) continue;
                if (ScanExceptionList.CompareAddresses(value, from) >= 0 && ScanExceptionList.CompareAddresses(value, to) <= 0) return true;
            }
            return false;
        }

        /// <summary>The same set of addresses, whatever the order, case or the /255.255.255.255 Windows adds.</summary>
        public static bool SameHostSet(string a, string b)
        {
            return FirewallHelper.AddressSetsEqual(a, b);
        }

        /// <summary>An address shown without its last part: "203.0.113.x" or "2a01:4f8:aa:bb:x".</summary>
        public static string MaskAddress(string address)
        {
            string canonical = NetworkInfo.CanonicalAddress(address) ?? (address ?? "");
            if (canonical.IndexOf(':') >= 0)
            {
                string[] groups = IPAddress.Parse(canonical).GetAddressBytes()
                    .Select((b, i) => new { b, i }).GroupBy(x => x.i / 2)
                    .Select(g => ((g.First().b << 8) | g.Last().b).ToString("x", CultureInfo.InvariantCulture)).ToArray();
                return string.Join(":", groups.Take(4).ToArray()) + ":x";
            }
            int dot = canonical.LastIndexOf('.');
            return dot > 0 ? canonical.Substring(0, dot) + ".x" : canonical;
        }

        /// <summary>The network of an address: its /24 for IPv4, its /64 for IPv6.</summary>
        public static string NetworkOf(string address)
        {
            string canonical = NetworkInfo.CanonicalAddress(address);
            if (canonical == null) return address ?? "";
            byte[] bytes = IPAddress.Parse(canonical).GetAddressBytes();
            int prefix = bytes.Length == 4 ? 24 : 64;
            for (int bit = prefix; bit < bytes.Length * 8; bit++) bytes[bit / 8] &= (byte)~(0x80 >> (bit % 8));
            return new IPAddress(bytes).ToString().ToLowerInvariant() + "/" + prefix.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A program path compared with a rule's program: environment variables expanded, case ignored.</summary>
        public static bool SameProgram(string program, string ruleProgram)
        {
            Func<string, string> norm = p =>
            {
                string expanded = Environment.ExpandEnvironmentVariables((p ?? "").Trim().Trim('"'));
                try { expanded = Path.GetFullPath(expanded); } catch { }
                return expanded;
            };
            return string.Equals(norm(program), norm(ruleProgram), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Firewall profiles as bits: Domain 1, Private 2, Public 4; "All" / "Any" / empty is 7.</summary>
        public static int ProfileMask(string profiles)
        {
            string text = (profiles ?? "").Trim();
            if (text.Length == 0 || text.Equals("All", StringComparison.OrdinalIgnoreCase) || text.Equals("Any", StringComparison.OrdinalIgnoreCase)) return 7;
            int mask = 0;
            foreach (string part in text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Equals("Domain", StringComparison.OrdinalIgnoreCase)) mask |= 1;
                else if (part.Equals("Private", StringComparison.OrdinalIgnoreCase)) mask |= 2;
                else if (part.Equals("Public", StringComparison.OrdinalIgnoreCase)) mask |= 4;
                else if (part.Equals("All", StringComparison.OrdinalIgnoreCase) || part.Equals("Any", StringComparison.OrdinalIgnoreCase)) mask |= 7;
            }
            return mask;
        }

        /// <summary>The public remote addresses of the established connections to a local port.</summary>
        public static List<string> RemoteAddressesOnPort(List<Conn> connections, int port, string protocol)
        {
            var result = new List<string>();
            foreach (Conn conn in connections ?? new List<Conn>())
            {
                if (conn == null || conn.LocalPort != port || !string.Equals(conn.Proto, protocol, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(protocol, "TCP", StringComparison.OrdinalIgnoreCase) && conn.State != "ESTABLISHED") continue;
                string address = NetworkInfo.CanonicalAddress(NetworkInfo.HostOf(conn.Remote));
                if (address != null && IsPublicAddress(address) && !result.Contains(address)) result.Add(address);
            }
            return result;
        }

        // ---- file helpers ----

        static string Ticks(DateTime time)
        {
            return time == DateTime.MinValue ? "" : DateTimeConvert.ToUnixTicks(time);
        }

        static DateTime FromTicks(string text)
        {
            return DateTimeConvert.ParseUnixTicks(text);
        }

        static string Field(string[] fields, int index)
        {
            return index < fields.Length ? fields[index] : "";
        }

        static int IntField(string[] fields, int index, int fallback)
        {
            int value;
            return int.TryParse(Field(fields, index), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        static string Num(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        // Lines of a store file; a missing file is empty, an unreadable one throws.
        static List<string[]> ReadEntries(string path)
        {
            string[] lines;
            string error;
            if (!SettingsStore.TryReadLines(path, false, out lines, out error)) throw new IOException(Path.GetFileName(path) + ": " + error);
            var result = new List<string[]>();
            if (lines == null) return result;
            foreach (string line in lines)
            {
                if (line.Trim().Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                result.Add(line.Split('\t'));
            }
            return result;
        }

        static bool WriteEntries(string path, IEnumerable<string> lines)
        {
            string error;
            return SettingsStore.TryWriteLines(path, lines, out error);
        }

        // Reads, changes and writes one file under the cross-process lock; false when it could not be read or written.
        static bool Update<T>(Func<List<T>> load, Func<List<T>, bool> change, Func<List<T>, bool> save)
        {
            using (SettingsStore.NamedMutexLock gate = SettingsStore.AcquireLock(WriteMutexName, 5000))
            {
                if (!gate.Acquired) return false;
                List<T> list;
                try { list = load(); } catch { return false; }
                if (!change(list)) return true;
                return save(list);
            }
        }

        // ---- accepted risks (FirewallRule: RuleName = the finding, HitCount = port, LocalAddress = program,
        //      LocalPort = reason, RemoteAddress = accepted by, FirstSeen = accepted on, ExpiresAt = review, Enabled = watched) ----

        public static List<FirewallRule> LoadAcceptedRisks()
        {
            var result = new List<FirewallRule>();
            foreach (string[] f in ReadEntries(AcceptedRisksPath))
            {
                if (f.Length < 4) continue;
                result.Add(new FirewallRule
                {
                    RuleName = f[0], Protocol = Field(f, 1).Length > 0 ? Field(f, 1).ToUpperInvariant() : "TCP", HitCount = IntField(f, 2, 0),
                    Enabled = Field(f, 3) != "0", FirstSeen = FromTicks(Field(f, 4)), ExpiresAt = FromTicks(Field(f, 5)),
                    LocalAddress = Field(f, 6), LocalPort = Field(f, 7), RemoteAddress = Field(f, 8), RemotePort = Field(f, 9)
                });
            }
            return result;
        }

        static bool SaveAcceptedRisks(List<FirewallRule> risks)
        {
            bool ok = WriteEntries(AcceptedRisksPath, risks.Select(r => string.Join("\t", new[] {
                HoursOfUseService.Clean(r.RuleName), HoursOfUseService.Clean(r.Protocol), Num(r.HitCount), r.Enabled ? "1" : "0", Ticks(r.FirstSeen), Ticks(r.ExpiresAt),
                HoursOfUseService.Clean(r.LocalAddress), HoursOfUseService.Clean(r.LocalPort), HoursOfUseService.Clean(r.RemoteAddress), HoursOfUseService.Clean(r.RemotePort) })));
            lock (cacheLock) cachedRisksStamp = null;
            return ok;
        }

        /// <summary>The accepted risks, read again only when the file changed; an unreadable file gives the last list read.</summary>
        public static List<FirewallRule> CachedAcceptedRisks()
        {
            string stamp = FileStamp(AcceptedRisksPath);
            lock (cacheLock)
            {
                if (stamp == cachedRisksStamp) return cachedRisks.ToList();
                try { cachedRisks = LoadAcceptedRisks(); cachedRisksStamp = stamp; } catch { }
                return cachedRisks.ToList();
            }
        }

        /// <summary>The accepted risk of a finding, compared as the scan's ignore list compares titles; null when none.</summary>
        public static FirewallRule FindRisk(string finding)
        {
            string key = ScanIgnores.Normalize(finding ?? "");
            return CachedAcceptedRisks().FirstOrDefault(r => string.Equals(ScanIgnores.Normalize(r.RuleName), key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Saves an accepted risk, replacing the one of the same finding or the same port and protocol.</summary>
        public static bool AcceptRisk(FirewallRule risk)
        {
            if (risk == null) return false;
            return Update(LoadAcceptedRisks, list =>
            {
                list.RemoveAll(r => string.Equals(ScanIgnores.Normalize(r.RuleName), ScanIgnores.Normalize(risk.RuleName), StringComparison.OrdinalIgnoreCase)
                    || (r.HitCount == risk.HitCount && string.Equals(r.Protocol, risk.Protocol, StringComparison.OrdinalIgnoreCase)));
                list.Add(risk);
                return true;
            }, SaveAcceptedRisks);
        }

        /// <summary>Removes the accepted risks of these findings (an undo, a fix, a port closed or switched to device approval).</summary>
        public static bool MaxLatencySeconds(IEnumerable<string> findings)
        {
            var keys = new HashSet<string>((findings ?? new string[0]).Select(x => ScanIgnores.Normalize(x ?? "")), StringComparer.OrdinalIgnoreCase);
            return Update(LoadAcceptedRisks, list => list.RemoveAll(r => keys.Contains(ScanIgnores.Normalize(r.RuleName))) > 0, SaveAcceptedRisks);
        }

        /// <summary>The accepted risks whose review date has come: shown as open findings again, and reminded of once a day.</summary>
        public static List<FirewallRule> ActiveRisks(List<FirewallRule> risks, DateTime now)
        {
            return (risks ?? new List<FirewallRule>()).Where(r => r.IsExpired(now)).ToList();
        }

        /// <summary>One sentence on an accepted risk, for its review reminder.</summary>
        public static string RiskSummary(FirewallRule risk)
        {
            return PortLabel(risk.HitCount) + " (" + risk.Protocol + ") was accepted as open to the internet"
                + (risk.RemoteAddress.Length > 0 ? " by " + risk.RemoteAddress : "")
                + (risk.FirstSeen != DateTime.MinValue ? " on " + DateTimeConvert.FormatDate(risk.FirstSeen) : "")
                + (risk.LocalPort.Length > 0 ? " (\"" + risk.LocalPort + "\")" : "")
                + "; the review date " + DateTimeConvert.FormatDate(risk.ExpiresAt) + " has come.";
        }

        // ---- device-approval ports (FirewallRuleSpec: Priority = unlock hours, LocalAddress = switched on by,
        //      RemoteAddress = service name, Addresses = the allow rules Quametix narrows) ----

        public static List<FirewallRuleSpec> LoadDevicePorts()
        {
            var result = new List<FirewallRuleSpec>();
            try
            {
                foreach (string[] f in ReadEntries(DevicePortsPath))
                {
                    int port = IntField(f, 0, 0);
                    if (port < 1 || port > 65535) continue;
                    result.Add(new FirewallRuleSpec
                    {
                        Port = port, Protocol = Field(f, 1).Length > 0 ? Field(f, 1).ToUpperInvariant() : "TCP", Priority = IntField(f, 2, 8),
                        Timestamp = FromTicks(Field(f, 3)), Program = Field(f, 4), LocalAddress = Field(f, 5), RemoteAddress = Field(f, 6),
                        Addresses = Field(f, 7).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                    });
                }
            }
            catch { }
            return result;
        }

        static List<FirewallRuleSpec> ReadDevicePorts()
        {
            ReadEntries(DevicePortsPath);   // throws when unreadable, so a locked file is never overwritten
            return LoadDevicePorts();
        }

        static bool SaveDevicePorts(List<FirewallRuleSpec> ports)
        {
            return WriteEntries(DevicePortsPath, ports.Select(p => string.Join("\t", new[] {
                Num(p.Port), HoursOfUseService.Clean(p.Protocol), Num(p.Priority), Ticks(p.Timestamp), HoursOfUseService.Clean(p.Program), HoursOfUseService.Clean(p.LocalAddress), HoursOfUseService.Clean(p.RemoteAddress),
                string.Join("|", p.Addresses.Select(HoursOfUseService.Clean).ToArray()) })));
        }

        /// <summary>Saves a device-approval port, replacing the entry of the same port and protocol.</summary>
        public static bool SaveDevicePort(FirewallRuleSpec spec)
        {
            return Update(ReadDevicePorts, list =>
            {
                list.RemoveAll(p => p.Port == spec.Port && string.Equals(p.Protocol, spec.Protocol, StringComparison.OrdinalIgnoreCase));
                list.Add(spec);
                return true;
            }, SaveDevicePorts);
        }

        public static bool RemoveDevicePort(int port, string protocol)
        {
            return Update(ReadDevicePorts, list => list.RemoveAll(p => p.Port == port && string.Equals(p.Protocol, protocol, StringComparison.OrdinalIgnoreCase)) > 0, SaveDevicePorts);
        }

        // ---- grants and kept sessions (FilterRule: Comment = grant id, Name = phone id, Program = phone name,
        //      Path = address, Ports, Mode = country, ValidUntil) ----

        static List<FilterRule> ReadGrantFile(string path)
        {
            var result = new List<FilterRule>();
            foreach (string[] f in ReadEntries(path))
            {
                if (f.Length < 5) continue;
                result.Add(new FilterRule
                {
                    Comment = f[0], Name = Field(f, 1), Program = Field(f, 2), Path = Field(f, 3), Ports = Field(f, 4), Mode = Field(f, 5),
                    ValidUntil = FromTicks(Field(f, 6)), LastUsed = FromTicks(Field(f, 7))
                });
            }
            return result;
        }

        static bool WriteGrantFile(string path, IEnumerable<FilterRule> grants)
        {
            return WriteEntries(path, grants.Select(g => string.Join("\t", new[] {
                HoursOfUseService.Clean(g.Comment), HoursOfUseService.Clean(g.Name), HoursOfUseService.Clean(g.Program), HoursOfUseService.Clean(g.Path), HoursOfUseService.Clean(g.Ports), HoursOfUseService.Clean(g.Mode), Ticks(g.ValidUntil), Ticks(g.LastUsed) })));
        }

        /// <summary>The phone grants the service keeps; an unreadable file gives none.</summary>
        public static List<FilterRule> LoadGrants()
        {
            try { return ReadGrantFile(GrantsPath); } catch { return new List<FilterRule>(); }
        }

        /// <summary>Writes the phone grants (the service's list, whole).</summary>
        public static bool SaveDevices(List<FilterRule> grants)
        {
            return WriteGrantFile(GrantsPath, grants);
        }

        /// <summary>The administrator's own sessions kept approved when device approval was switched on. Throws when unreadable.</summary>
        public static List<FilterRule> LoadSessionKeeps()
        {
            return ReadGrantFile(HoldsPath);
        }

        /// <summary>Adds kept sessions to the holds file; ended ones are dropped at the same time.</summary>
        public static bool ActiveRisks(List<FilterRule> holds, DateTime now)
        {
            return Update(LoadSessionKeeps, list =>
            {
                list.RemoveAll(h => !h.IsValidAt(now) || holds.Any(n => n.Comment == h.Comment));
                list.AddRange(holds);
                return true;
            }, list => WriteGrantFile(HoldsPath, list));
        }

        /// <summary>A kept session: the address stays approved on the port for the given hours.</summary>
        public static FilterRule MakeHoldGrant(string address, int port, int hours, DateTime now)
        {
            return new FilterRule
            {
                Comment = "hold-" + port.ToString(CultureInfo.InvariantCulture) + "-" + address + "-" + now.Ticks.ToString("x", CultureInfo.InvariantCulture),
                Name = "", Program = "own session", Path = address, Ports = port.ToString(CultureInfo.InvariantCulture), Mode = "",
                ValidUntil = now.AddHours(Math.Max(1, hours)), LastUsed = now
            };
        }

        /// <summary>The grants still running on a port.</summary>
        public static List<FilterRule> ActiveGrantsOnPort(IEnumerable<FilterRule> grants, int port, DateTime now)
        {
            return (grants ?? new List<FilterRule>()).Where(g => g != null && g.IsValidAt(now) && g.MatchesPort(port)).ToList();
        }

        /// <summary>
        /// The remote address list of a device-approval rule: this computer's LAN / VPN networks,
        /// then the addresses of the grants running on the port, each once.
        /// </summary>
        public static string ComposeAllowList(string lanAddresses, IEnumerable<FilterRule> grants, int port, DateTime now)
        {
            var parts = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (lanAddresses ?? "").Split(','))
                if (part.Trim().Length > 0 && seen.Add(part.Trim())) parts.Add(part.Trim());
            foreach (FilterRule grant in ActiveGrantsOnPort(grants, port, now))
            {
                string address = NetworkInfo.CanonicalAddress(grant.Path);
                if (address != null && seen.Add(address)) parts.Add(address);
            }
            // An empty list would be "any address" for Windows: loopback alone keeps the rule closed.
            return parts.Count > 0 ? string.Join(",", parts.ToArray()) : "127.0.0.1";
        }

        // ---- phones (PeerKey: PeerName = phone id, Address = phone name, Tag = pinned key, Fingerprint = ports it may
        //      unlock, SuccessCount = its maximum hours, TotalBytes = signature counter, IsNew = blocked,
        //      Alias / Notes = last address / country, FailureCounts = unlocks per country) ----

        public static List<PeerKey> LoadDevices()
        {
            var result = new List<PeerKey>();
            try
            {
                foreach (string[] f in ReadEntries(DevicesPath))
                {
                    if (f.Length < 2 || f[0].Length == 0) continue;
                    var peer = new PeerKey
                    {
                        PeerName = f[0], Address = Field(f, 1), Tag = Field(f, 2), TrustState = Field(f, 3).Length > 0 ? Field(f, 3) : "nokey",
                        Fingerprint = Field(f, 4), SuccessCount = IntField(f, 5, 0), FailureCount = IntField(f, 6, 0),
                        KeyChanged = Field(f, 8) == "1", ChangedAt = FromTicks(Field(f, 9)), EnrolledAt = FromTicks(Field(f, 10)),
                        LastSeen = FromTicks(Field(f, 11)), IsNew = Field(f, 12) == "1", Alias = Field(f, 13), Notes = Field(f, 14)
                    };
                    long counter;
                    if (long.TryParse(Field(f, 7), NumberStyles.Integer, CultureInfo.InvariantCulture, out counter)) peer.TotalBytes = counter;
                    foreach (string pair in Field(f, 15).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int eq = pair.LastIndexOf('=');
                        int n;
                        if (eq > 0 && int.TryParse(pair.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) peer.FailureCounts[pair.Substring(0, eq)] = n;
                    }
                    result.Add(peer);
                }
            }
            catch { }
            return result;
        }

        /// <summary>Writes the phones (the service's list, whole).</summary>
        public static bool SaveDevices(List<PeerKey> devices)
        {
            return WriteEntries(DevicesPath, devices.Select(d => string.Join("\t", new[] {
                HoursOfUseService.Clean(d.PeerName), HoursOfUseService.Clean(d.Address), HoursOfUseService.Clean(d.Tag), HoursOfUseService.Clean(d.TrustState), HoursOfUseService.Clean(d.Fingerprint), Num(d.SuccessCount), Num(d.FailureCount),
                Num(d.TotalBytes), d.KeyChanged ? "1" : "0", Ticks(d.ChangedAt), Ticks(d.EnrolledAt), Ticks(d.LastSeen), d.IsNew ? "1" : "0",
                HoursOfUseService.Clean(d.Alias), HoursOfUseService.Clean(d.Notes),
                string.Join(";", d.FailureCounts.Select(kv => HoursOfUseService.Clean(kv.Key).Replace(";", " ").Replace("=", " ") + "=" + Num(kv.Value)).ToArray()) })));
        }

        /// <summary>A short, readable fingerprint of a pinned key: the first 8 bytes of its SHA-256, "ab12-cd34-ef56-7890".</summary>
        public static string KeyFingerprint(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.ASCII.GetBytes(key.Trim()));
            string hex = string.Concat(hash.Take(8).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)).ToArray());
            return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
        }

        /// <summary>True when a phone unlocks from a country it never unlocked from before (its first unlock sets the baseline).</summary>
        public static bool IsDeviceCountryNew(PeerKey device, string country)
        {
            return device != null && !string.IsNullOrEmpty(country) && device.FailureCounts.Count > 0 && !device.FailureCounts.ContainsKey(country);
        }

        // ---- used nonces ----

        public static Dictionary<string, DateTime> LoadNonces()
        {
            var result = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            try
            {
                foreach (string[] f in ReadEntries(NoncesPath))
                    if (f.Length >= 2 && f[0].Length > 0) result[f[0]] = FromTicks(f[1]);
            }
            catch { }
            return result;
        }

        public static bool SaveNonces(Dictionary<string, DateTime> nonces)
        {
            return WriteEntries(NoncesPath, nonces.Select(kv => HoursOfUseService.Clean(kv.Key) + "\t" + Ticks(kv.Value)));
        }

        // ---- enrolments ----

        public static List<TimeWindow> LoadEnrolments()
        {
            var result = new List<TimeWindow>();
            try
            {
                foreach (string[] f in ReadEntries(EnrolmentsPath))
                    if (f.Length >= 2)
                        result.Add(new TimeWindow { Start = FromTicks(f[0]), End = FromTicks(f[1]), Reason = Field(f, 2), Priority = IntField(f, 3, 8) });
            }
            catch { }
            return result;
        }

        static List<TimeWindow> ReadEnrolments()
        {
            ReadEntries(EnrolmentsPath);
            return LoadEnrolments();
        }

        static bool SaveEnrolments(List<TimeWindow> windows)
        {
            return WriteEntries(EnrolmentsPath, windows.Select(w => Ticks(w.Start) + "\t" + Ticks(w.End) + "\t" + HoursOfUseService.Clean(w.Reason) + "\t" + Num(w.Priority)));
        }

        /// <summary>Opens an enrolment: a phone registering before its end gets its key pinned. Ended enrolments are dropped.</summary>
        public static bool SaveEnrolment(TimeWindow window)
        {
            DateTime now = DateTime.UtcNow;
            return Update(ReadEnrolments, list => { list.RemoveAll(w => w.End <= now); list.Add(window); return true; }, SaveEnrolments);
        }

        /// <summary>Writes back the enrolments left after a poll pinned a phone's key (the used ones are gone).</summary>
        public static bool MaxLatencySeconds(List<TimeWindow> windows)
        {
            DateTime now = DateTime.UtcNow;
            return Update(ReadEnrolments, list =>
            {
                // Only the enrolments used up by this poll are removed; one opened in the meantime stays.
                int before = list.Count;
                list.RemoveAll(w => w.End <= now || !windows.Any(x => x.Start == w.Start && x.End == w.End));
                return list.Count != before;
            }, SaveEnrolments);
        }

        // ---- key confirmations (HostEntry: Host = phone id, Label = key fingerprint, Source = confirmed by) ----

        public static List<HostEntry> LoadConfirmations()
        {
            var result = new List<HostEntry>();
            try
            {
                foreach (string[] f in ReadEntries(ConfirmationsPath))
                    if (f.Length >= 2) result.Add(new HostEntry { Host = f[0], Label = f[1], Source = Field(f, 2), AddedAt = FromTicks(Field(f, 3)) });
            }
            catch { }
            return result;
        }

        /// <summary>The administrator confirms a phone's key by its fingerprint; the service applies it on its next pass.</summary>
        public static bool SaveConfirmation(string peerName, string fingerprint, string user)
        {
            return Update(() => { ReadEntries(ConfirmationsPath); return LoadConfirmations(); }, list =>
            {
                list.RemoveAll(c => c.Host == peerName);
                list.Add(new HostEntry { Host = peerName, Label = fingerprint, Source = user ?? "", AddedAt = DateTime.UtcNow });
                return true;
            }, list => WriteEntries(ConfirmationsPath, list.Select(c => HoursOfUseService.Clean(c.Host) + "\t" + HoursOfUseService.Clean(c.Label) + "\t" + HoursOfUseService.Clean(c.Source) + "\t" + Ticks(c.AddedAt))));
        }

        /// <summary>
        /// Applies the administrator's confirmations: a phone waiting for one (a key pinned on the
        /// first poll after the upgrade) whose key has the confirmed fingerprint becomes trusted.
        /// Returns the phones confirmed now.
        /// </summary>
        public static List<PeerKey> ApplyConfirmations(SecurityCatalog state, List<HostEntry> confirmations)
        {
            var confirmed = new List<PeerKey>();
            foreach (HostEntry c in confirmations)
            {
                PeerKey peer = state.Peers.FirstOrDefault(p => p.PeerName == c.Host);
                if (peer == null || !peer.NeedsConfirm || KeyFingerprint(peer.Tag) != c.Label) continue;
                peer.TrustState = "confirmed";
                confirmed.Add(peer);
            }
            return confirmed;
        }

        /// <summary>Records the applied grants on their phones: last use, address, country and the countries it unlocked from.</summary>
        public static List<PeerKey> ApplyConfirmations(SecurityCatalog state, List<FilterRule> grants)
        {
            var touched = new List<PeerKey>();
            foreach (FilterRule grant in grants)
            {
                PeerKey peer = state.Peers.FirstOrDefault(p => p.PeerName == grant.Name);
                if (peer == null) continue;
                peer.LastSeen = DateTime.UtcNow;
                peer.Alias = grant.Path;
                peer.Notes = grant.Mode;
                if (grant.Mode.Length > 0)
                {
                    int n;
                    peer.FailureCounts.TryGetValue(grant.Mode, out n);
                    peer.FailureCounts[grant.Mode] = n + 1;
                }
                if (!touched.Contains(peer)) touched.Add(peer);
            }
            return touched;
        }

        // ---- own networks (HostEntry: Host = network, Reason = its owner, Label = the address confirmed, Source = by) ----

        /// <summary>The networks confirmed as the administrator's own. Throws when the file cannot be read.</summary>
        public static List<HostEntry> LoadWatchedPorts()
        {
            return ReadEntries(WatchedPortsPath).Where(f => f.Length >= 1 && f[0].Length > 0)
                .Select(f => new HostEntry { Host = f[0], Reason = Field(f, 1), Label = Field(f, 2), Source = Field(f, 3), AddedAt = FromTicks(Field(f, 4)) }).ToList();
        }

        /// <summary>"That's me": the address's network is remembered as the administrator's own.</summary>
        public static bool AddOwnNetwork(string address, string owner, string user)
        {
            string network = NetworkOf(address);
            return Update(LoadWatchedPorts, list =>
            {
                list.RemoveAll(h => string.Equals(h.Host, network, StringComparison.OrdinalIgnoreCase));
                list.Add(new HostEntry { Host = network, Reason = owner ?? "", Label = NetworkInfo.CanonicalAddress(address) ?? "", Source = user ?? "", AddedAt = DateTime.UtcNow });
                return true;
            }, list => WriteEntries(WatchedPortsPath, list.Select(h => string.Join("\t", new[] { HoursOfUseService.Clean(h.Host), HoursOfUseService.Clean(h.Reason), HoursOfUseService.Clean(h.Label), HoursOfUseService.Clean(h.Source), Ticks(h.AddedAt) }))));
        }

        /// <summary>False, with the reason in message, when an address may not be confirmed as one's own.</summary>
        public static bool ValidateOwnAddress(string address, string record, out string message)
        {
            message = null;
            if (!IsPublicAddress(address))
            {
                message = (address ?? "") + " is not an internet address - nothing to confirm.";
                return false;
            }
            if (!string.IsNullOrEmpty(record))
            {
                message = address + " has a record (" + record + ") - it cannot be confirmed as your own network. If it really is yours, remove the ban or the record first.";
                return false;
            }
            return true;
        }

        /// <summary>What speaks against an address: banned now, or earlier bans and attacks in the history. Null when nothing.</summary>
        public static string DescribeRiskHistory(string address, Func<string, bool> isBanned)
        {
            var parts = new List<string>();
            try { if (isBanned != null && isBanned(address)) parts.Add("banned now"); } catch { }
            try
            {
                List<Dictionary<string, object>> rows = HistoryStore.Query(
                    "SELECT COUNT(*) AS n, MAX(t) AS last FROM events WHERE ip=? AND kind NOT IN ('watch','unlock') AND (banned=1 OR severity>=2)", NetworkInfo.CanonicalAddress(address) ?? address ?? "");
                long n = rows.Count > 0 ? HistoryStore.ToLong(rows[0]["n"]) : 0;
                if (n > 0) parts.Add(n + " ban / attack event(s) in the history, last " + HistoryStore.FormatForDisplay(rows[0]["last"]));
            }
            catch { }
            return parts.Count == 0 ? null : string.Join(", ", parts.ToArray());
        }

        // ---- port history ----

        public static Dictionary<int, ConnectionStats> LoadPortHistory()
        {
            var result = new Dictionary<int, ConnectionStats>();
            foreach (string[] f in ReadEntries(PortHistoryPath))
            {
                int port = IntField(f, 0, 0);
                if (port <= 0) continue;
                var stats = new ConnectionStats { PeakCount = IntField(f, 1, port), Total = IntField(f, 2, 0) };
                string[] hours = Field(f, 3).Split(',');
                for (int h = 0; h < 24 && h < hours.Length; h++) int.TryParse(hours[h], NumberStyles.Integer, CultureInfo.InvariantCulture, out stats.CountsByHour[h]);
                foreach (string pair in Field(f, 4).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.LastIndexOf('=');
                    int n;
                    if (eq > 0 && int.TryParse(pair.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) stats.CountsByName[pair.Substring(0, eq)] = n;
                }
                result[port] = stats;
            }
            return result;
        }

        /// <summary>Writes the port history: per port, sessions by local hour and by country.</summary>
        public static bool SaveNonces(Dictionary<int, ConnectionStats> history)
        {
            return WriteEntries(PortHistoryPath, history.Select(kv => string.Join("\t", new[] {
                Num(kv.Key), Num(kv.Value.PeakCount), Num(kv.Value.Total),
                string.Join(",", kv.Value.CountsByHour.Select(n => Num(n)).ToArray()),
                string.Join(";", kv.Value.CountsByName.Select(c => HoursOfUseService.Clean(c.Key).Replace(";", " ").Replace("=", " ") + "=" + Num(c.Value)).ToArray()) })));
        }

        // ---- watched sessions ----

        /// <summary>
        /// The allow rules that may whitelist an address on a watched port: enabled inbound allow
        /// rules with a list of specific addresses, not the rules device approval manages.
        /// </summary>
        public static List<FwRule> FindUnmanagedRules(List<FwRule> rules, List<FirewallRuleSpec> devicePorts)
        {
            var managed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FirewallRuleSpec spec in devicePorts ?? new List<FirewallRuleSpec>())
            {
                managed.Add(spec.OwnRule);
                foreach (string name in spec.Addresses) managed.Add(name);
            }
            return (rules ?? new List<FwRule>()).Where(r => r != null && r.Enabled == "Yes" && r.Dir == "In" && r.Action == "Allow"
                && !managed.Contains(r.Name ?? "")
                && !string.IsNullOrEmpty(r.RemoteIp) && r.RemoteIp != "*" && !r.RemoteIp.Equals("Any", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        static bool PortFits(string rulePort, int port)
        {
            string text = (rulePort ?? "").Trim();
            return text.Length == 0 || text == "*" || text.Equals("Any", StringComparison.OrdinalIgnoreCase) || HoursOfUseService.PortInList(text, port);
        }

        /// <summary>
        /// Who a session on a watched port is: "device" (a running grant of a phone, or an own
        /// session kept, for this address and port), "whitelisted" (an allow rule with a specific
        /// address list lets exactly this address in), "known" (a network confirmed as the
        /// administrator's own) or "unknown". detail names the phone, the rule or the network.
        /// </summary>
        public static string ClassifyAddressDetailed(string address, int port, string protocol, List<string> programs, IList<FilterRule> grants, IList<HostEntry> hosts,
            List<FwRule> rules, int profiles, DateTime now, out string detail)
        {
            detail = "";
            string canonical = NetworkInfo.CanonicalAddress(address) ?? address ?? "";
            FilterRule grant = ActiveGrantsOnPort(grants, port, now).FirstOrDefault(g => string.Equals(NetworkInfo.CanonicalAddress(g.Path), canonical, StringComparison.OrdinalIgnoreCase));
            if (grant != null)
            {
                detail = (grant.Program.Length > 0 ? grant.Program : "a phone") + " until " + DateTimeConvert.FormatIsoUtc(grant.ValidUntil);
                return "device";
            }
            foreach (FwRule rule in rules ?? new List<FwRule>())
            {
                if (!string.IsNullOrEmpty(rule.Protocol) && rule.Protocol != "Any" && !string.Equals(rule.Protocol, protocol, StringComparison.OrdinalIgnoreCase)) continue;
                if (!PortFits(rule.LocalPort, port)) continue;
                string program = (rule.Program ?? "").Trim();
                if (program.Length > 0 && program != "*" && !program.Equals("Any", StringComparison.OrdinalIgnoreCase) && !programs.Any(p => SameProgram(p, program))) continue;
                if (profiles != 0 && (ProfileMask(rule.Profiles) & profiles) == 0) continue;
                if (!AddressInAllowList(rule.RemoteIp, canonical)) continue;
                detail = "allow rule \"" + rule.Name + "\"";
                return "whitelisted";
            }
            foreach (HostEntry host in hosts ?? new List<HostEntry>())
            {
                if (!AddressInAllowList(host.Host, canonical)) continue;
                detail = "your network " + host.Host + (host.Reason.Length > 0 ? " (" + host.Reason + ")" : "");
                return "known";
            }
            return "unknown";
        }

        /// <summary>
        /// The warnings of a session (Label = kind, Name = text, Count = severity 1-3):
        /// "record" - the address has bans or attacks on record (HIGH; not for a phone's own unlock),
        /// "nogrant" - in on a device-approval port with no grant (HIGH),
        /// "concurrent" - a second session from the same address on a device port,
        /// "country" - a country the port never saw, "hour" - an hour the port never saw (after 20 sessions),
        /// "unknown" - an unknown address on an accepted port that stayed 60 s (or a UDP datagram).
        /// Pass hour -1 and stats null to skip the usual-time and usual-country checks.
        /// </summary>
        public static List<Tally> BuildWarnings(ConnectionSession session, bool devicePort, string record, int concurrent, ConnectionStats stats, int hour, DateTime now)
        {
            var warnings = new List<Tally>();
            string who = session.ProcessName + (session.RemoteAddress.Length > 0 ? " (" + session.RemoteAddress + (session.RemoteHost.Length > 0 ? ", " + session.RemoteHost : "") + ")" : "");
            string where = PortLabel(session.PacketsIn);
            bool trusted = session.State == "device" || session.State == "whitelisted";
            if (!string.IsNullOrEmpty(record) && session.State != "device")
                warnings.Add(new Tally { Label = "record", Count = 3, Name = "Session on " + where + " from " + who + ", an address with a record: " + record });
            if (devicePort && !trusted)
                warnings.Add(new Tally { Label = "nogrant", Count = 3, Name = "Session on " + where + " (device approval) from " + who + " without a phone's grant" + (session.State == "known" ? " - from your confirmed network" : "") });
            if (devicePort && concurrent > 0)
                warnings.Add(new Tally { Label = "concurrent", Count = 2, Name = "Second session on " + where + " from " + who + " while " + concurrent + " earlier one(s) are still open" });
            if (stats != null && stats.Total >= 20 && session.State != "whitelisted")
            {
                if (session.RemoteHost.Length > 0 && stats.CountsByName.Count > 0 && !stats.CountsByName.ContainsKey(session.RemoteHost))
                    warnings.Add(new Tally { Label = "country", Count = 2, Name = "Session on " + where + " from " + who + " - a country this port never saw (" + session.RemoteHost + ")" });
                if (hour >= 0 && hour < 24 && stats.CountsByHour[hour] == 0)
                    warnings.Add(new Tally { Label = "hour", Count = 1, Name = "Session on " + where + " from " + who + " at an unusual time (" + hour.ToString("00", CultureInfo.InvariantCulture) + ":00 - never before)" });
            }
            if (!devicePort && session.State == "unknown" && (session.Protocol == "UDP" || session.ElapsedAt(now).TotalSeconds >= 60))
                warnings.Add(new Tally { Label = "unknown", Count = 2, Name = "Unknown session on " + where + " from " + who + " - was that you?" });
            return warnings;
        }

        // ---- the service's grant list ----

        /// <summary>
        /// Ends the grants whose time is up (reported in exp: BlockRules with "expired" in
        /// Programs, IsEnabled set) and forgets the used nonces whose proofs can no longer come back.
        /// </summary>
        public static void ExpireHolds(SecurityCatalog state, DateTime now, SecurityState exp)
        {
            foreach (FilterRule grant in state.Rules.Where(g => !g.IsValidAt(now)).ToList())
            {
                state.Rules.Remove(grant);
                exp.BlockRules.Add(grant);
                exp.Programs.Add("expired");
                exp.IsEnabled = true;
            }
            foreach (string nonce in state.Seen.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList())
            {
                state.Seen.Remove(nonce);
                exp.AutoStart = true;
            }
        }

        static UnlockProof ReadProof(IDictionary<string, object> p)
        {
            return new UnlockProof
            {
                Version = GetString(p, "v"), DeviceId = GetString(p, "device_id"), Computer = GetString(p, "computer"), IpAddress = GetString(p, "ip"),
                Ports = GetString(p, "ports"), Hours = GetString(p, "hours"), Expires = GetString(p, "expires"), Nonce = GetString(p, "nonce"),
                ClientDataJson = GetString(p, "client_data"), AuthenticatorData = GetString(p, "auth_data"), Signature = GetString(p, "sig")
            };
        }

        /// <summary>
        /// Applies one poll answer of the relayer to the phones and grants. The relayer only
        /// passes messages on: every grant needs an unlock proof signed with the phone's key that
        /// this computer pinned, or it is refused. Keys are pinned from the answer's device list
        /// when the phone registered during an enrolment opened here ("enrolled"), or - for phones
        /// registered before keys existed - on the first poll, waiting for the administrator's
        /// confirmation ("legacy"). A changed key is never taken over.
        /// </summary>
        public static SecurityState ApplyRelayerReplyWithKeys(SecurityCatalog state, IDictionary<string, object> reply, DateTime now, DeviceGroup machine)
        {
            var result = new SecurityState();
            if (IsUnsupportedReply(reply)) { result.IsRunning = true; return result; }
            string error = GetString(reply, "error");
            if (error.Length > 0)
            {
                result.LastError = error + (GetString(reply, "reason").Length > 0 ? " (" + GetString(reply, "reason") + ")" : "");
                return result;
            }
            result.RetentionDays = Math.Max(5, Math.Min(300, GetInt(reply, "interval", 30)));
            result.IsDirty = GetBool(reply, "long_poll");
            result.ShowTray = !GetBool(reply, "signed");
            result.ConfigPath = GetString(reply, "cursor");

            // phones
            foreach (IDictionary<string, object> item in EnumerateRows(reply, "devices"))
            {
                string id = GetString(item, "id");
                if (id.Length == 0) continue;
                string key = GetString(item, "key").Trim();
                DateTime registered = ParseUtc(GetString(item, "registered"));
                PeerKey peer = state.Peers.FirstOrDefault(p => p.PeerName == id);
                bool isNewPhone = peer == null;
                if (isNewPhone)
                {
                    peer = new PeerKey { PeerName = id, EnrolledAt = registered != DateTime.MinValue ? registered : now };
                    state.Peers.Add(peer);
                    result.IsEnabled = true;
                }
                string name = GetString(item, "name");
                if (name.Length > 0 && name != peer.Address) { peer.Address = name; result.IsEnabled = true; }
                if (key.Length > 0 && peer.Tag.Length == 0)
                {
                    // An enrolment opened here that was running when the phone registered pins its key.
                    TimeWindow window = machine.Windows.FirstOrDefault(w => w.Contains(registered != DateTime.MinValue ? registered : now));
                    peer.Tag = key;
                    result.IsEnabled = true;
                    if (window != null)
                    {
                        peer.TrustState = "enrolled";
                        peer.Fingerprint = window.Reason;
                        peer.SuccessCount = window.Priority;
                        machine.Windows.Remove(window);
                        result.Debug = true;
                        result.RevokedPeers.Add(peer);
                    }
                    else if (!isNewPhone)
                    {
                        peer.TrustState = "legacy";
                        result.NewPeers.Add(peer);
                    }
                    else
                    {
                        peer.TrustState = "untrusted";
                        result.Labels.Add(peer.Address + " (" + id + ") registered, but not from this computer - its unlocks are refused here");
                    }
                }
                else if (key.Length > 0 && key != peer.Tag && !peer.KeyChanged)
                {
                    peer.KeyChanged = true;
                    peer.ChangedAt = now;
                    result.IsEnabled = true;
                    result.Ignored.Add("The relayer reported a new key for " + peer.Address + " (pinned " + KeyFingerprint(peer.Tag) + ", now " + KeyFingerprint(key)
                        + ") - its unlocks are refused until the phone is registered again");
                }
                if (GetBool(item, "blocked") && !peer.IsNew)
                {
                    peer.IsNew = true;
                    result.IsEnabled = true;
                    result.KnownPeers.Add(peer);
                    foreach (FilterRule grant in state.Rules.Where(g => g.Name == id).ToList())
                    {
                        state.Rules.Remove(grant);
                        result.BlockRules.Add(grant);
                        result.Programs.Add("phone blocked");
                        result.BlockedHosts.Add(grant.Comment);
                    }
                }
                else if (!GetBool(item, "blocked") && peer.IsNew && item.ContainsKey("blocked"))
                {
                    peer.IsNew = false;
                    result.IsEnabled = true;
                    result.Labels.Add(peer.Address + " is no longer blocked");
                }
            }

            // grants revoked on the relayer
            foreach (object o in (reply.ContainsKey("revoked") && reply["revoked"] is IEnumerable && !(reply["revoked"] is string) ? (IEnumerable)reply["revoked"] : new object[0]))
            {
                string id = Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";
                FilterRule grant = state.Rules.FirstOrDefault(g => g.Comment == id);
                if (grant == null) continue;
                state.Rules.Remove(grant);
                result.BlockRules.Add(grant);
                result.Programs.Add("revoked");
                result.BlockedHosts.Add(id);
                result.IsEnabled = true;
            }

            // new grants
            foreach (IDictionary<string, object> item in EnumerateRows(reply, "grants"))
            {
                string id = GetString(item, "id");
                if (id.Length == 0 || state.Rules.Any(g => g.Comment == id)) continue;
                var grant = new FilterRule
                {
                    Comment = id, Name = GetString(item, "device_id"), Path = NetworkInfo.CanonicalAddress(GetString(item, "ip")) ?? GetString(item, "ip"),
                    Ports = GetString(item, "ports"), Mode = GetString(item, "country"), ValidUntil = ParseUtc(GetString(item, "until")), LastUsed = now
                };
                PeerKey peer = state.Peers.FirstOrDefault(p => p.PeerName == grant.Name);
                grant.Program = peer != null && peer.Address.Length > 0 ? peer.Address : GetString(item, "device_name");
                string reason = null;
                bool strict = false;
                TokenInfo token = null;
                object proofObject;
                IDictionary<string, object> proof = item.TryGetValue("proof", out proofObject) ? proofObject as IDictionary<string, object> : null;
                if (result.ShowTray) reason = "the relayer does not pass signed unlocks yet";
                else if (peer != null && peer.IsNew) reason = "the phone is blocked";
                else if (proof == null) { reason = "no unlock proof"; strict = peer != null && peer.Trusted; }
                else
                {
                    reason = UnlockProof2.VerifyProof(ReadProof(proof), grant, peer, machine.Name, state.Seen, now, out token);
                    // A proof that fails against a key pinned here is what a forged unlock looks like.
                    strict = reason != null && peer != null && peer.Trusted;
                }
                if (reason == null && grant.ValidUntil != DateTime.MinValue && grant.ValidUntil <= now) reason = "the grant has already ended";
                if (reason == null && !IsPublicAddress(grant.Path)) reason = "not an internet address";
                // The signed ports must all be in device approval here.
                if (reason == null && !token.Note.Split(',').All(p => machine.Entries.Any(e => e.Port.ToString(CultureInfo.InvariantCulture) == p.Trim())))
                    reason = "ports " + token.Note + " are not in device approval on this computer";
                if (reason != null)
                {
                    result.PendingEntries.Add(new RuleMatch { Rule = grant, IsStrict = strict, Reason = reason });
                    result.Warnings.Add(id);
                    continue;
                }
                // The grant lasts what the phone signed, never longer than the relayer says.
                DateTime signedUntil = now.AddHours(token.Code);
                grant.ValidUntil = grant.ValidUntil == DateTime.MinValue || grant.ValidUntil > signedUntil ? signedUntil : grant.ValidUntil;
                grant.Ports = token.Note;
                state.Seen[token.Label] = token.IssuedAt.AddMinutes(UnlockProof2.ClockSkewMinutes);
                if (token.Counter != 0) peer.TotalBytes = token.Counter;
                state.Rules.Add(grant);
                result.AllowRules.Add(grant);
                result.AllowedHosts.Add(id);
                result.AutoStart = true;
                result.IsEnabled = true;
            }
            return result;
        }

        /// <summary>True when the answer changes who may reach a port now (a grant applied or ended, a phone blocked).</summary>
        public static bool HasNewUnlocks(SecurityState result)
        {
            return result.AllowRules.Count > 0 || result.BlockRules.Count > 0 || result.KnownPeers.Count > 0;
        }

        // ---- relayer answers and poll pacing ----

        /// <summary>An older relayer that does not know the unlock requests.</summary>
        public static bool IsUnsupportedReply(IDictionary<string, object> answer)
        {
            string error = GetString(answer, "error").ToLowerInvariant();
            return GetBool(answer, "unsupported") || error == "unknown request" || error == "unknown cmd" || error == "unknown command" || error.StartsWith("unknown request", StringComparison.Ordinal);
        }

        /// <summary>The answer says it was done ("ok": true).</summary>
        public static bool IsOk(IDictionary<string, object> answer)
        {
            return GetBool(answer, "ok");
        }

        /// <summary>True when it is time to poll (waitMs 0); otherwise how long to sleep first, at most 1 s so a stop is noticed.</summary>
        public static bool ReconnectWaitMs(DateTime now, DateTime nextPoll, DateTime unsupportedUntil, out int waitMs)
        {
            DateTime due = nextPoll > unsupportedUntil ? nextPoll : unsupportedUntil;
            if (now >= due) { waitMs = 0; return true; }
            waitMs = (int)Math.Max(50, Math.Min(1000, (due - now).TotalMilliseconds));
            return false;
        }

        /// <summary>The relay's recent overhead (the largest of the last polls), in whole seconds, 0 to 30: the extra wait a poll allows for.</summary>
        public static int MaxLatencySeconds(Queue<long> overheadMs)
        {
            long max = overheadMs.Count == 0 ? 0 : overheadMs.Max();
            return (int)Math.Max(0, Math.Min(30, (max + 999) / 1000));
        }

        /// <summary>A poll whose relay overhead (time not spent waiting for news) took 5 s or more.</summary>
        public static bool IsSlowLink(RelayClient.RelayTimings trip, bool longPoll)
        {
            return trip != null && trip.OverheadMs >= 5000;
        }

        /// <summary>
        /// The pause before the next poll: right away for a long poll the relayer asked for, 2 s
        /// after an answer that changed something, then growing by 5 s per quiet answer up to the
        /// relayer's interval.
        /// </summary>
        public static TimeSpan NextPollDelayFast(SecurityState result, TimeSpan elapsed, bool longPoll, ref int stableCount, bool backingOff)
        {
            bool changed = result.AllowRules.Count > 0 || result.BlockRules.Count > 0 || result.KnownPeers.Count > 0 || result.PendingEntries.Count > 0;
            stableCount = changed ? 0 : stableCount + 1;
            int interval = Math.Max(5, result.RetentionDays);
            if (result.IsDirty && !backingOff) return TimeSpan.FromMilliseconds(longPoll ? 200 : 1000);
            if (changed) return TimeSpan.FromSeconds(Math.Min(2, interval));
            return TimeSpan.FromSeconds(Math.Min(interval, 5 * stableCount));
        }

        /// <summary>The pause after failed polls in a row: 5 s doubling to at most 5 minutes; a failed long poll waits at least 10 s.</summary>
        public static TimeSpan BackoffDelay(bool longPoll, int failures)
        {
            double seconds = Math.Min(300, 5 * Math.Pow(2, Math.Max(0, Math.Min(10, failures - 1))));
            return TimeSpan.FromSeconds(longPoll ? Math.Max(10, seconds) : seconds);
        }
    }
}
