/*
 * Turns automatic ban reasons into AbuseIPDB reports, queues them as tab-separated lines in the
 * data folder, and lets a one-shot timer send them, either directly with the user's own encrypted
 * API key or as one batch through a relay request. ExplainNotReported is the shared exclusion
 * check, built from replaceable delegate fields and several caches, each with its own refresh
 * interval; ExplainSkipReason adds the "do not report" mark and neighbours on top of it.
 * ReportAttack and RecordFailedLogin feed the queue. SendQueued drains it, drops lines older than
 * a day, removes only what was delivered, and schedules a retry ten minutes later on failure.
 * Edits to the queue, own-address and do-not-report files are made while holding one named lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using App;
using App.Controls;
using WebFilter;

namespace Firewall
{
    // Reports the attackers Quametix bans automatically to AbuseIPDB - through the Quametix server
    // (no account) or with the customer's own key (directly from this computer). Sent: the
    // attacker's address, the kind of attack, ports, count, time (UTC); never this computer's
    // address, user names or log lines. One central never-report check (fail-safe): LAN, this
    // computer, whitelist, allow rules for the address, own networks, phones, own VPN servers -
    // those are never reported, and never banned either; neighbours and addresses marked "do not
    // report" are banned like anyone, only not reported.
    internal static class AbuseReporter
    {
        /// <summary>
        /// CallApi appends a relative path such as "report", "check?ipAddress=..." or
        /// "clear-address?ipAddress=..." to this base.
        /// </summary>
        public const string ApiBase = "https://api.abuseipdb.com/api/v2/";
        /// <summary>
        /// PublicAddress downloads this page and takes the value of its "ip=" line as the network's
        /// public address.
        /// </summary>
        public const string TraceUrl = "https://www.vendor.example/cdn-cgi/trace";
        /// <summary>
        /// Name of the lock that SettingsStore.AcquireLock takes around each read-modify-write of
        /// the queue, own-address and do-not-report files, so two writers cannot lose each other's
        /// lines.
        /// </summary>
        private const string MutexName = "Global\\Quametix.AbuseReports";
        /// <summary>
        /// ReportAttack starts the send timer this many seconds ahead; further reports in that
        /// window find the timer pending and are sent in the same run.
        /// </summary>
        private const int SendDelaySeconds = 120;
        /// <summary>
        /// After a failed send or a busy lock, the next attempt comes 10 * 60 = 600 seconds later.
        /// </summary>
        private const int RetryMinutes = 10;
        /// <summary>
        /// Queue lines whose timestamp is older than this are dropped by SendQueued and not counted
        /// as waiting by DescribeStatus.
        /// </summary>
        private const int QueueHours = 24;
        /// <summary>
        /// Extra entropy for ProtectedData. Unprotect needs the same bytes, so a change here makes
        /// every stored key unreadable, and OwnKey then returns "".
        /// </summary>
        private static readonly byte[] KeyEntropy = Encoding.UTF8.GetBytes("Quametix AbuseIPDB key");
        // user names that only an attacker tries
        private static readonly string[] AttackUserNames = { "admin", "administrator", "administrador", "administrateur", "root", "test", "user", "guest", "sa", "support", "scanner", "ftp", "oracle", "postgres", "mysql", "ubuntu", "pi", "backup", "sql", "server", "adm", "webadmin" };

        /// <summary>
        /// A writable field, so the four file paths below follow it whenever it is reassigned.
        /// </summary>
        internal static string DataFolder = SettingsStore.DataFolder;
        /// <summary>
        /// ExplainNotReported calls each of its checks only through these internal, writable
        /// delegate fields, so code in the assembly can replace any single check.
        /// </summary>
        internal static Func<string, bool> IsWhitelistedCheck = ScanExceptionList.IsAddressAllowed;
        internal static Func<string, bool> IsOwnAddressCheck = IsThisComputer;
        internal static Func<string, bool> IsOwnIpv6PrefixCheck = IsOwnIpv6Prefix;
        /// <summary>
        /// Used only by ExplainSkipReason, so neighbours are still banned but are not reported.
        /// </summary>
        internal static Func<string, bool> IsNeighbourCheck = NetworkInfo.IsNeighborAddress;
        // networks confirmed as the user's own
        internal static Func<IEnumerable<string>> OwnAddressSource = () => SavedAddresses("own");
        // addresses a registered phone unlocked from
        internal static Func<IEnumerable<string>> PhoneAddressSource = () => SavedAddresses("phone");
        // own VPN servers: the ones this computer dialled, successful VPN logons, the Windows VPN phonebooks
        internal static Func<IEnumerable<string>> VpnAddressSource = () => SavedAddresses("vpn").Concat(PhonebookServers());
        // the enabled inbound allow rule for exactly this address (e.g. IPBan_GlobalWhitelist_0), or null
        internal static Func<string, string> FirewallRuleLookup = FindAllowRule;

        /// <summary>
        /// Guards only sendTimer. The login counters lock their own dictionary instead.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// Null means no send is pending. ScheduleSend creates the timer only when it is null, and
        /// SendQueued clears it first.
        /// </summary>
        private static Timer sendTimer;
        /// <summary>
        /// Keyed by canonical address and compared ignoring case, so upper- and lower-case IPv6 hex
        /// do not split one address into two entries. Access happens only under lock on the
        /// dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, LoginTries> loginTries = new Dictionary<string, LoginTries>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays null until the first background lookup succeeds. A later failed lookup keeps the
        /// previous value.
        /// </summary>
        private static string publicAddress;
        /// <summary>
        /// Set when a lookup starts, not when it ends, so a failing lookup is also retried only
        /// after an hour.
        /// </summary>
        private static DateTime publicCheckedAt = DateTime.MinValue;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so that at most one lookup thread runs at a time.
        /// </summary>
        private static int publicRunning;
        /// <summary>
        /// Pairs of firewall rule name and [start, end] address bytes from enabled inbound allow
        /// rules, rebuilt every 5 minutes.
        /// </summary>
        private static List<KeyValuePair<string, byte[][]>> allowRules;
        private static DateTime allowRulesAt = DateTime.MinValue;
        /// <summary>
        /// Server addresses from the VPN phonebooks, cached for an hour from phonebookAt.
        /// </summary>
        private static List<string> phonebook;
        /// <summary>
        /// Holds the full 16-byte IPv6 addresses of this computer. IsOwnIpv6Prefix compares only
        /// their first 8 bytes.
        /// </summary>
        private static List<byte[]> ownPrefixes;
        private static DateTime ownPrefixesAt = DateTime.MinValue;
        /// <summary>
        /// The key is the own-address file path plus its file stamp, and the value is its rows. A
        /// changed stamp forces SavedAddresses to read the file again.
        /// </summary>
        private static KeyValuePair<string, List<string[]>> ownRows;
        private static DateTime phonebookAt = DateTime.MinValue;

        /// <summary>
        /// Failed-login state for one address during the hour that starts at First.
        /// </summary>
        private sealed class LoginTries
        {
            /// <summary>
            /// Start of the fixed one-hour window. Entries older than an hour are pruned on the
            /// next failed login from any address.
            /// </summary>
            public DateTime First;
            public int Count;
            public readonly HashSet<string> Users = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Set once the address has been queued, so a window produces at most one report
            /// however many tries follow.
            /// </summary>
            public bool Reported;
        }

        /// <summary>What AbuseIPDB gets from a ban reason.</summary>
        internal sealed class AttackRecord
        {
            public string Kind = "";        // scan, trap, knock, login, web, flood
            public string Categories = "";  // AbuseIPDB categories, comma separated
            /// <summary>
            /// 0 when the reason text holds no number for the pattern, except for web reasons,
            /// which have a minimum of 1.
            /// </summary>
            public int Count;
            public string Ports = "";       // comma separated, no spaces
            /// <summary>
            /// The only free text sent to AbuseIPDB. It is built from counts, ports and service
            /// names only.
            /// </summary>
            public string Comment = "";
        }

        /// <summary>
        /// Rows: queued time (ISO UTC), address, categories, comment. SendQueued reads fields 0 to
        /// 3 by position.
        /// </summary>
        private static string QueueFile { get { return Path.Combine(DataFolder, "abuse_queue.txt"); } }
        /// <summary>
        /// Name/value rows: sent, last_utc, last_error, last_error_utc and skipped.
        /// </summary>
        private static string StatusFile { get { return Path.Combine(DataFolder, "abuse_status.txt"); } }
        /// <summary>
        /// Rows: address, time it was marked.
        /// </summary>
        private static string NoReportFile { get { return Path.Combine(DataFolder, "abuse_noreport.txt"); } }
        /// <summary>
        /// Rows: address, kind ("own", "phone" or "vpn"), reason, last seen time.
        /// </summary>
        private static string OwnFile { get { return Path.Combine(DataFolder, "abuse_own.txt"); } }

        #region settings

        // Default on, through Quametix.
        public static bool ReportingEnabled
        {
            // A missing setting reads as 1, so reporting stays on until it is switched off.
            get { return ProtectionSettings.GetInt("AbuseReport", 1) != 0; }
            set { ProtectionSettings.SetInt("AbuseReport", value ? 1 : 0); }
        }

        // The customer's own AbuseIPDB key ("" = through Quametix), kept encrypted for this machine.
        public static string OwnKey
        {
            get
            {
                // An empty stored value means the relay route.
                string stored = ProtectionSettings.GetString("AbuseIpdbKey", "");
                // The cipher is bound to this machine by DataProtectionScope.LocalMachine. A value
                // copied from another computer, bad base64 or any other failure reads as "", which
                // switches sending to the relay route.
                try { return stored.Length == 0 ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), KeyEntropy, DataProtectionScope.LocalMachine)); }
                catch { return ""; }
            }
            set
            {
                // Null or whitespace-only input stores "" and so clears the key.
                string key = (value ?? "").Trim();
                ProtectionSettings.SetString("AbuseIpdbKey", key.Length == 0 ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), KeyEntropy, DataProtectionScope.LocalMachine)));
            }
        }

        #endregion

        #region the never-report check

        /// <summary>
        /// Why the address is never reported - and never banned - or null. A failing check counts
        /// as a reason (fail-safe).
        /// </summary>
        public static string ExplainNotReported(string address)
        {
            // The checks run in order and the first match supplies the reason text. Cheap local
            // tests come before the file-backed lists.
            try
            {
                // CanonicalAddress gives null for text that is not one address, such as a range,
                // and that alone blocks reporting.
                string ip = NetworkInfo.CanonicalAddress(address);
                if (ip == null) return "not a single address";
                if (NetworkInfo.IsPrivateAddress(ip) || NetworkInfo.IsLoopbackAddress(ip)) return "not a public internet address (LAN)";
                // An address inside a known proxy provider's range belongs to the proxy, so the
                // provider's name goes into the reason.
                string proxy = ProxyRanges.ProviderOf(ip);
                if (proxy != null) return "a " + proxy + " address (the proxy, not the sender)";
                if (IsOwnAddressCheck(ip)) return "this computer's own address";
                if (IsOwnIpv6PrefixCheck(ip)) return "this computer's own IPv6 network (/64)";
                if (IsWhitelistedCheck(ip)) return "whitelisted";
                // FindAllowRule only matches rules narrower than a /24 (IPv6 /48), so a wide allow
                // rule does not exempt an address.
                string rule = FirewallRuleLookup(ip);
                if (rule != null) return "allowed by the firewall rule '" + rule + "'";
                // The saved addresses are joined into one comma list because AddressInAllowList
                // takes that form.
                if (ApprovalStore.AddressInAllowList(string.Join(",", OwnAddressSource()), ip)) return "a network you confirmed as yours";
                if (ApprovalStore.AddressInAllowList(string.Join(",", PhoneAddressSource()), ip)) return "a registered phone unlocked from it";
                if (ApprovalStore.AddressInAllowList(string.Join(",", VpnAddressSource()), ip)) return "your own VPN server";
                return null;
            }
            catch (Exception ex)
            {
                // Any exception turns into a reason rather than null, so a broken check stops the
                // report instead of letting it through.
                return "the never-report check failed (" + ex.Message + ") - not reported";
            }
        }

        /// <summary>
        /// Why a banned address is not reported, or null: the never-report check, the "do not
        /// report" mark, a neighbour (same network or /24 as this computer - banned, but not
        /// reported when in doubt).
        /// </summary>
        public static string ExplainSkipReason(string address)
        {
            // The never-report reasons take precedence over the do-not-report mark and neighbour
            // test.
            string why = ExplainNotReported(address);
            if (why != null) return why;
            try
            {
                // ExplainNotReported has already returned for text that is not a single address,
                // so ip is non-null here.
                string ip = NetworkInfo.CanonicalAddress(address);
                // IsNoReport reads the file on every call, so a new mark applies at once.
                if (IsNoReport(ip)) return "marked \"do not report\"";
                if (IsNeighbourCheck(ip)) return "a neighbour of this computer (same network or /24)";
                return null;
            }
            catch (Exception ex)
            {
                return "the never-report check failed (" + ex.Message + ") - not reported";
            }
        }

        // This computer: its own addresses and networks, and the network's public address.
        private static bool IsThisComputer(string ip)
        {
            // Local adapter addresses are tested first. The public address comes from a background
            // lookup, so until that lookup finishes only local addresses match.
            if (NetworkInfo.IsLocalAddress(ip)) return true;
            string mine = PublicAddress();
            return mine != null && string.Equals(mine, NetworkInfo.CanonicalAddress(ip), StringComparison.OrdinalIgnoreCase);
        }

        // An IPv6 address in the /64 of one of this computer's IPv6 addresses (read at most once a minute).
        private static bool IsOwnIpv6Prefix(string ip)
        {
            IPAddress parsed;
            // IPv4 addresses and unparsable text are never in an own IPv6 prefix.
            if (!IPAddress.TryParse(ip ?? "", out parsed) || parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) return false;
            List<byte[]> prefixes = ownPrefixes;
            // The adapter list is rebuilt when it is missing or at least one minute old. Otherwise
            // the cached list is used.
            if (prefixes == null || (DateTime.UtcNow - ownPrefixesAt).TotalMinutes >= 1)
            {
                prefixes = new List<byte[]>();
                // Link-local addresses are skipped because every adapter shares fe80::/64, which
                // would make every link-local sender count as own.
                foreach (System.Net.NetworkInformation.NetworkInterface adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation own in adapter.GetIPProperties().UnicastAddresses)
                        if (own.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !own.Address.IsIPv6LinkLocal)
                            prefixes.Add(own.Address.GetAddressBytes());
                ownPrefixes = prefixes;
                ownPrefixesAt = DateTime.UtcNow;
            }
            // Comparing the first 8 bytes is a /64 test. For example, 2001:db8:1:2::5 matches an
            // own address 2001:db8:1:2:abcd::1, but 2001:db8:1:3::5 does not.
            byte[] b = parsed.GetAddressBytes();
            foreach (byte[] o in prefixes)
            {
                bool same = true;
                for (int i = 0; i < 8 && same; i++) same = o[i] == b[i];
                if (same) return true;
            }
            return false;
        }

        // The network's public address, looked up at most once an hour in the background; null until known.
        private static string PublicAddress()
        {
            // Interlocked.Exchange returns the previous flag, so only the caller that turns 0 into
            // 1 queues a lookup; the others return the cached value at once.
            if ((DateTime.UtcNow - publicCheckedAt).TotalHours >= 1 && Interlocked.Exchange(ref publicRunning, 1) == 0)
            {
                publicCheckedAt = DateTime.UtcNow;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        RelayClient.ApplySecurityProtocol();
                        // The outgoing request is recorded in SentLog before it is made.
                        SentLog.Record("Public address check", SentLog.HostOf(TraceUrl), "nothing - asks for this network's public address", 1, true);
                        using (WebClient client = new WebClient())
                        {
                            // The trace page is key=value lines. (?m) lets ^ match at each line
                            // start, so only a line beginning "ip=" is taken.
                            Match m = Regex.Match(client.DownloadString(TraceUrl), @"(?m)^ip=(\S+)");
                            // A missing match leaves publicAddress unchanged, and the catch below
                            // swallows network errors, so a failed lookup keeps the old address.
                            if (m.Success) publicAddress = NetworkInfo.CanonicalAddress(m.Groups[1].Value);
                        }
                    }
                    catch { }
                    finally { Interlocked.Exchange(ref publicRunning, 0); }
                });
            }
            // May be null or up to an hour stale. Callers treat null as "no public address known".
            return publicAddress;
        }

        // The enabled inbound allow rule that names this address (not "any"), read at most every 5 minutes.
        private static string FindAllowRule(string ip)
        {
            // Works on a local copy, so a refresh by another call does not change the list while
            // it is being scanned.
            List<KeyValuePair<string, byte[][]>> rules = allowRules;
            if (rules == null || (DateTime.UtcNow - allowRulesAt).TotalMinutes >= 5)
            {
                rules = new List<KeyValuePair<string, byte[][]>>();
                // A null rule list counts as no rules.
                foreach (WinFwView.FwRule rule in FirewallHelper.GetAllRules() ?? new List<WinFwView.FwRule>())
                {
                    // The exact strings "Yes", "In" and "Allow" are required. Disabled, outbound
                    // and block rules never exempt an address.
                    if (rule.Enabled != "Yes" || rule.Dir != "In" || rule.Action != "Allow") continue;
                    // Each comma-separated remote entry becomes its own range. Entries
                    // TryParseRange cannot read, such as "Any", are skipped.
                    foreach (string entry in (rule.RemoteIp ?? "").Split(','))
                    {
                        byte[] start, end;
                        if (ScanExceptionList.TryParseRange(entry, out start, out end)) rules.Add(new KeyValuePair<string, byte[][]>(rule.Name, new[] { start, end }));
                    }
                }
                allowRules = rules;
                allowRulesAt = DateTime.UtcNow;
            }
            byte[] address, unused;
            // Parsing a single address gives its bytes in address. An unreadable address matches
            // no rule.
            if (!ScanExceptionList.TryParseRange(ip, out address, out unused)) return null;
            foreach (KeyValuePair<string, byte[][]> rule in rules)
            {
                // Only a rule for specific addresses whitelists them: a range wider than a /24
                // (IPv6: a /48) is a part of the internet, not an address of a partner.
                byte[] start = rule.Value[0], end = rule.Value[1];
                // A 4-byte IPv4 address is never compared with a 16-byte IPv6 range.
                if (start.Length != address.Length) continue;
                int fixedBytes = start.Length == 4 ? 3 : 6;
                bool narrow = true;
                for (int i = 0; i < fixedBytes && narrow; i++) narrow = start[i] == end[i];
                if (!narrow) continue;
                // Both ends are inclusive. The first matching rule's name is returned.
                if (ScanExceptionList.CompareAddresses(address, start) >= 0 && ScanExceptionList.CompareAddresses(address, end) <= 0) return rule.Key;
            }
            return null;
        }

        // The servers of the Windows VPN connections (the phonebooks of all users and of this user), re-read hourly.
        private static IEnumerable<string> PhonebookServers()
        {
            // A list read within the last hour is returned as is, even when it is empty.
            if (phonebook != null && (DateTime.UtcNow - phonebookAt).TotalHours < 1) return phonebook;
            List<string> servers = new List<string>();
            // The all-users phonebook is read first, then the current user's. A missing or
            // unreadable file only skips that folder.
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData })
            {
                try
                {
                    string file = Path.Combine(Environment.GetFolderPath(folder), @"Microsoft\Network\Connections\Pbk\rasphone.pbk");
                    if (!File.Exists(file)) continue;
                    foreach (string line in File.ReadAllLines(file))
                    {
                        // "PhoneNumber=" is 12 characters long, so Substring(12) is the server
                        // entry.
                        if (!line.StartsWith("PhoneNumber=", StringComparison.OrdinalIgnoreCase)) continue;
                        string host = line.Substring(12).Trim();
                        IPAddress parsed;
                        if (host.Length == 0) continue;
                        // Literal addresses are normalised through IPAddress. Host names are
                        // resolved by DNS, and a name that fails to resolve is skipped.
                        if (IPAddress.TryParse(host, out parsed)) servers.Add(parsed.ToString());
                        else try { servers.AddRange(Dns.GetHostAddresses(host).Select(a => a.ToString())); } catch { }
                    }
                }
                catch { }
            }
            // The timestamp is set even when nothing was found, so missing phonebooks are not
            // searched again within the hour.
            phonebookAt = DateTime.UtcNow;
            return phonebook = servers;
        }

        /// <summary>Remembers an address that is the user's own (a VPN server, a VPN logon, a phone's unlock) - never reported, never banned.</summary>
        public static void SaveOwnAddress(string address, string reason)
        {
            string ip = NetworkInfo.CanonicalAddress(address);
            // Private addresses are never saved; ExplainNotReported already excludes them.
            if (ip == null || NetworkInfo.IsPrivateAddress(ip)) return;
            // "phone" is tested before "VPN", so a reason that mentions both is saved as phone,
            // "VPN logon" becomes vpn, and anything else becomes own.
            string kind = (reason ?? "").IndexOf("phone", StringComparison.OrdinalIgnoreCase) >= 0 ? "phone"
                : (reason ?? "").IndexOf("VPN", StringComparison.OrdinalIgnoreCase) >= 0 ? "vpn" : "own";
            try
            {
                using (SettingsStore.NamedMutexLock gate = SettingsStore.AcquireLock(MutexName, 5000))
                {
                    // When the lock is not acquired within the wait, the address is not saved and
                    // nothing is reported.
                    if (!gate.Acquired) return;
                    List<string[]> rows = ReadRows(OwnFile);
                    // Only a row with all four fields can take part in the once-a-day test below.
                    string[] row = rows.FirstOrDefault(r => r.Length >= 4 && r[0] == ip && r[1] == kind);
                    string now = DateTimeConvert.FormatIsoUtc(DateTime.UtcNow);
                    // Seen again: only the time changes, written at most once a day.
                    if (row != null && row[3].Length >= 10 && now.StartsWith(row[3].Substring(0, 10), StringComparison.Ordinal)) return;
                    // Removing before adding keeps one row per address and kind. The same address
                    // may still have rows of different kinds.
                    rows.RemoveAll(r => r.Length >= 2 && r[0] == ip && r[1] == kind);
                    rows.Add(new[] { ip, kind, HoursOfUseService.Clean(reason), now });
                    WriteRows(OwnFile, rows);
                }
            }
            catch { }
        }

        // The saved own addresses of one kind; the file is read again only when it changed.
        private static IEnumerable<string> SavedAddresses(string kind)
        {
            // The file stamp changes when the file does, so the key tells whether the cached rows
            // are still current.
            string key = OwnFile + "|" + ApprovalStore.FileStamp(OwnFile);
            KeyValuePair<string, List<string[]>> cached = ownRows;
            // One cache serves all three kinds. A fresh list is returned each call through ToList,
            // so callers cannot change the cache.
            if (cached.Value == null || cached.Key != key) ownRows = cached = new KeyValuePair<string, List<string[]>>(key, ReadRows(OwnFile));
            return cached.Value.Where(r => r.Length >= 2 && r[1] == kind).Select(r => r[0]).ToList();
        }

        #endregion

        #region do not report

        public static bool IsNoReport(string address)
        {
            // Text that is not a single address is looked up as trimmed text, so entries saved
            // that way still match.
            string ip = NetworkInfo.CanonicalAddress(address) ?? (address ?? "").Trim();
            return ReadRows(NoReportFile).Any(r => r.Length >= 1 && string.Equals(r[0], ip, StringComparison.OrdinalIgnoreCase));
        }

        // Marks an address "do not report" (true) or takes the mark away (false).
        public static void UpdateNoReport(string address, bool noReport)
        {
            string ip = NetworkInfo.CanonicalAddress(address) ?? (address ?? "").Trim();
            // Empty input writes nothing and logs no change.
            if (ip.Length == 0) return;
            using (SettingsStore.NamedMutexLock gate = SettingsStore.AcquireLock(MutexName, 5000))
            {
                if (!gate.Acquired) return;
                List<string[]> rows = ReadRows(NoReportFile);
                // Removing first means marking twice leaves one row, and unmarking removes every
                // row for the address.
                rows.RemoveAll(r => r.Length >= 1 && string.Equals(r[0], ip, StringComparison.OrdinalIgnoreCase));
                if (noReport) rows.Add(new[] { ip, DateTimeConvert.FormatIsoUtc(DateTime.UtcNow) });
                WriteRows(NoReportFile, rows);
                // Marking also drops this address's queued, unsent lines, so the mark holds even
                // for reports already waiting.
                if (noReport) WriteRows(QueueFile, ReadRows(QueueFile).Where(r => r.Length < 2 || !string.Equals(r[1], ip, StringComparison.OrdinalIgnoreCase)).ToList());
            }
            // Only reached when the lock was taken, because a missing lock returns from the method
            // inside the using block.
            SettingsStore.RecordSettingChange("AbuseIPDB: " + ip + (noReport ? " marked \"do not report\"" : " may be reported again"));
        }

        /// <summary>
        /// Marks the address "do not report" and deletes its earlier reports at AbuseIPDB (through
        /// Quametix: what this licence reported; own key: clear-address). The result as one line.
        /// </summary>
        public static string WithdrawAddress(string address)
        {
            string ip = NetworkInfo.CanonicalAddress(address) ?? (address ?? "").Trim();
            // The mark is set first, so the address is not queued again even when the deletion
            // below fails.
            UpdateNoReport(ip, true);
            string error;
            string key = OwnKey;
            try
            {
                // An own key deletes directly at AbuseIPDB. Without one, the relay is asked to
                // withdraw what this licence reported.
                if (key.Length > 0)
                {
                    int status;
                    string answer = CallApi("DELETE", "clear-address?ipAddress=" + Uri.EscapeDataString(ip), null, key, "delete the reports of the address you marked", out status);
                    // Only HTTP 200 counts as deleted. Any other status becomes the error text.
                    error = status == 200 ? null : DescribeApiError(status, answer);
                }
                else
                {
                    // The relay answer's "error" field is empty on success.
                    string refused = ApprovalStore.GetString(RelayClient.SendRequest(new Dictionary<string, object> { { "cmd", "abuse_withdraw" }, { "ip", ip } }, 30, false), "error");
                    error = refused.Length > 0 ? refused : null;
                }
            }
            catch (Exception ex) { error = ex.Message; }
            return ip + ": never reported to AbuseIPDB" + (error == null ? " - earlier reports deleted" : " - its earlier reports could not be deleted (" + error + ")");
        }

        #endregion

        #region reading ban reasons

        /// <summary>The kind of attack, its AbuseIPDB categories, count and ports from a ban reason; null for a reason that is not reported.</summary>
        public static AttackRecord ParseAttackLine(string reason)
        {
            // Prefixes are matched case-sensitively at the start. Reasons with no known prefix
            // return null and are never reported.
            string text = (reason ?? "").Trim();
            AttackRecord r = new AttackRecord();
            if (text.StartsWith("Repeated knocking", StringComparison.Ordinal))
            {
                r.Kind = "knock"; r.Categories = "14";
                r.Count = Number(text, @"(\d+) blocked attempts");
                // Ports come from the parentheses. For example, "Repeated knocking: 12 blocked
                // attempts (ports 22 SSH, 23)" gives Count 12 and Ports "22,23".
                r.Ports = PortsOf(Regex.Match(text, @"\(ports? ([^)]*)\)").Groups[1].Value);
                r.Comment = "Repeated knocking on closed ports: " + r.Count + " blocked attempts" + (r.Ports.Length > 0 ? " (ports " + r.Ports + ")" : "");
            }
            else if (text.StartsWith("Port scan", StringComparison.Ordinal) || text.StartsWith("Slow port scan", StringComparison.Ordinal))
            {
                r.Kind = "scan"; r.Categories = "14";
                r.Count = Number(text, @"(\d+) ports");
                int colon = text.IndexOf(':');
                // Everything after the first colon is read as the port list.
                r.Ports = colon < 0 ? "" : PortsOf(text.Substring(colon + 1));
                r.Comment = "Port scan: " + r.Count + " ports" + (r.Ports.Length > 0 ? " (" + r.Ports + ")" : "");
            }
            else if (text.StartsWith("Trap port", StringComparison.Ordinal))
            {
                r.Kind = "trap"; r.Categories = "14";
                r.Count = 1;
                // "Trap port" is 9 characters long, so the rest is the port list. For example,
                // "Trap port 3389 RDP" gives "3389".
                r.Ports = PortsOf(text.Substring(9));
                r.Comment = "Probe of a trap port (a port nothing serves)" + (r.Ports.Length > 0 ? ": " + r.Ports : "");
            }
            else if (text.StartsWith("Failed logins", StringComparison.Ordinal) || text.StartsWith("Password guessing", StringComparison.Ordinal))
            {
                r.Kind = "login";
                string lower = text.ToLowerInvariant();
                // The service text is lower-cased, so "SSH" and "ssh" both add the extra category.
                r.Categories = "18" + (lower.Contains("ssh") ? ",22" : "") + (lower.Contains("ftp") ? ",5" : "");
                // The larger of the two numbers wins. RecordFailedLogin's "Failed logins: 7x RDP"
                // gives 7 from both patterns.
                r.Count = Math.Max(Number(text, @"(\d+)x"), Number(text, @": (\d+)"));
                // The service only - the user name tried stays here.
                Match service = Regex.Match(text, @"\d+x ([^(]+)");
                r.Comment = "Failed logins" + (r.Count > 0 ? ": " + r.Count : "") + (service.Success ? " (" + service.Groups[1].Value.Trim() + ")" : "");
            }
            else if (text.StartsWith("Web", StringComparison.Ordinal))
            {
                r.Kind = "web"; r.Categories = "21";
                // A web reason counts at least once even without an "N errors" figure.
                r.Count = Math.Max(1, Number(text, @"(\d+) errors"));
                r.Comment = text.StartsWith("Web probe", StringComparison.Ordinal) ? "Web probe for a path this site never serves"
                    : text.StartsWith("Web filter", StringComparison.Ordinal) ? "Web attack (web filter)"
                    : "Web attack" + (r.Count > 1 ? ": " + r.Count + " errors" : "");
            }
            else if (text.StartsWith("Connection flood", StringComparison.Ordinal))
            {
                r.Kind = "flood"; r.Categories = "4";
                r.Count = Number(text, @"(\d+) connections");
                // Only the single port after "to port" is taken, for example "to port 443" gives
                // "443".
                r.Ports = PortsOf(Regex.Match(text, @"to port (\d+)").Groups[1].Value);
                r.Comment = "Connection flood: " + r.Count + " connections in 1 minute" + (r.Ports.Length > 0 ? " (port " + r.Ports + ")" : "");
            }
            else return null;
            return r;
        }

        private static int Number(string text, string pattern)
        {
            int n;
            Match m = Regex.Match(text, pattern);
            // Gives 0 when there is no match or when the digits overflow an int.
            return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        // "3389 RDP, 445 SMB +2" -> "3389,445": the leading number of each item.
        private static string PortsOf(string list)
        {
            List<string> ports = new List<string>();
            foreach (string item in (list ?? "").Split(','))
            {
                // Each item must start with 1 to 5 digits followed by a word boundary. An item
                // like "+2" has no leading digit and adds nothing.
                Match m = Regex.Match(item.Trim(), @"^(\d{1,5})\b");
                // Duplicates are dropped and first-seen order is kept, so "22 SSH, 22, 80" gives
                // "22,80".
                if (m.Success && !ports.Contains(m.Groups[1].Value)) ports.Add(m.Groups[1].Value);
            }
            return string.Join(",", ports.ToArray());
        }

        #endregion

        #region reporting

        /// <summary>An automatic ban: queued for AbuseIPDB (sent within about 2 minutes) unless it is never reported.</summary>
        public static void ReportAttack(string address, string reason)
        {
            try
            {
                // Every gate returns quietly, and the outer catch swallows errors, so a reporting
                // problem never throws into the caller that banned the address.
                if (!ReportingEnabled) return;
                AttackRecord attack = ParseAttackLine(reason);
                if (attack == null) return;
                string ip = NetworkInfo.CanonicalAddress(address);
                if (ip == null) return;
                // Skips raise the "skipped" counter that DescribeStatus shows.
                if (ExplainSkipReason(ip) != null) { Count("skipped", 1); return; }
                using (SettingsStore.NamedMutexLock gate = SettingsStore.AcquireLock(MutexName, 5000))
                {
                    if (!gate.Acquired) return;
                    List<string[]> rows = ReadRows(QueueFile);
                    // The field order here is the order SendQueued and UpdateNoReport read by
                    // position: time, address, categories, comment.
                    rows.Add(new[] { DateTimeConvert.FormatIsoUtc(DateTime.UtcNow), ip, attack.Categories, attack.Comment });
                    WriteRows(QueueFile, rows);
                }
                // Runs only after a successful append. An already pending timer is left as it is.
                ScheduleSend(SendDelaySeconds);
            }
            catch { }
        }

        /// <summary>
        /// A failed login without a ban is reported only when it is clearly an attack: a user name
        /// only attackers try with Under Attack on or 2+ tries, or 3+ different user names from
        /// one address within an hour. A mistyped real user name is never reported.
        /// </summary>
        public static void RecordFailedLogin(string address, string user, string service)
        {
            string ip = NetworkInfo.CanonicalAddress(address);
            if (ip == null || !ReportingEnabled) return;
            int count;
            bool report;
            lock (loginTries)
            {
                DateTime now = DateTime.UtcNow;
                // Entries are pruned by age from First, so the hour is fixed from the first try
                // rather than sliding.
                foreach (string stale in loginTries.Where(p => (now - p.Value.First).TotalHours >= 1).Select(p => p.Key).ToList()) loginTries.Remove(stale);
                LoginTries tries;
                if (!loginTries.TryGetValue(ip, out tries)) loginTries[ip] = tries = new LoginTries { First = now };
                tries.Count++;
                string name = (user ?? "").Trim();
                // LastIndexOfAny finds the last backslash or @. "CORP\admin" keeps the part after
                // the backslash and "admin@corp" keeps the part before the @, so both become
                // "admin".
                int slash = name.LastIndexOfAny(new[] { '\\', '@' });
                if (slash >= 0) name = name[slash] == '@' ? name.Substring(0, slash) : name.Substring(slash + 1);
                if (name.Length > 0) tries.Users.Add(name);
                bool attackName = name.Length > 0 && AttackUserNames.Contains(name, StringComparer.OrdinalIgnoreCase);
                // && binds tighter than ||. A listed name such as "root" reports on its second
                // try, or on its first with Under Attack on; three different names report even if
                // none is listed.
                report = !tries.Reported && (attackName && (UnderAttackMode.Active || tries.Count >= 2) || tries.Users.Count >= 3);
                // Reported is set inside the lock, so two threads cannot both decide to report the
                // same window.
                if (report) tries.Reported = true;
                count = tries.Count;
            }
            // The report is queued outside the lock. The text starts with "Failed logins" and has
            // the "Nx service" form that ParseAttackLine reads.
            if (report) ReportAttack(ip, "Failed logins: " + count + "x " + (service ?? "login"));
        }

        private static void ScheduleSend(int seconds)
        {
            lock (sync)
            {
                // A pending timer will send everything in the queue file, so a second timer is not
                // needed.
                if (sendTimer != null) return;
                // The period is Timeout.Infinite, so the timer fires once.
                sendTimer = new Timer(delegate { SendQueued(); }, null, seconds * 1000, Timeout.Infinite);
            }
        }

        // Sends what waits; lines older than 24 h are dropped; a failure keeps the rest for 10 minutes later.
        private static void SendQueued()
        {
            lock (sync)
            {
                // Cleared before sending, so reports queued during a slow send start a new timer
                // instead of waiting on this one.
                if (sendTimer != null) sendTimer.Dispose();
                sendTimer = null;
            }
            List<string[]> rows;
            using (SettingsStore.NamedMutexLock gate = SettingsStore.AcquireLock(MutexName, 5000))
            {
                // A busy lock defers the whole run by ten minutes.
                if (!gate.Acquired) { ScheduleSend(RetryMinutes * 60); return; }
                DateTime oldest = DateTime.UtcNow.AddHours(-QueueHours);
                // Rows with fewer than four fields or older than 24 hours are discarded, and the
                // pruned list is written back.
                rows = ReadRows(QueueFile).Where(r => r.Length >= 4 && DateTimeConvert.ParseUtc(r[0]) >= oldest).ToList();
                WriteRows(QueueFile, rows);
            }
            // With reporting off the rows stay in the file and age out after 24 hours.
            if (rows.Count == 0 || !ReportingEnabled) return;
            string key = OwnKey;
            List<string[]> sent = new List<string[]>();
            string error = null;
            try
            {
                // One POST per row. The loop stops at the first failure, so that row and the ones
                // after it stay queued.
                if (key.Length > 0)
                {
                    foreach (string[] row in rows)
                    {
                        int status;
                        // The row's own queued time is sent as the report timestamp.
                        string body = "ip=" + Uri.EscapeDataString(row[1]) + "&categories=" + Uri.EscapeDataString(row[2])
                            + "&comment=" + Uri.EscapeDataString("Quametix: " + row[3]) + "&timestamp=" + Uri.EscapeDataString(row[0]);
                        string answer = CallApi("POST", "report", body, key, "the attacker's address, the kind of attack, ports, count and time", out status);
                        // 422 = AbuseIPDB refuses this one (e.g. reported within 15 minutes): done with it.
                        if (status == 200 || status == 422) { sent.Add(row); continue; }
                        error = DescribeApiError(status, answer);
                        break;
                    }
                }
                else
                {
                    // All rows go in one relay request, so the batch is accepted or refused as a
                    // whole.
                    List<object> reports = rows.Select(r => (object)new Dictionary<string, object> { { "ip", r[1] }, { "categories", r[2] }, { "comment", r[3] }, { "time", r[0] } }).ToList();
                    string refused = ApprovalStore.GetString(RelayClient.SendRequest(new Dictionary<string, object> { { "cmd", "abuse_report" }, { "reports", reports } }, 30, false), "error");
                    if (refused.Length > 0) error = refused;
                    else sent.AddRange(rows);
                }
            }
            catch (Exception ex) { error = ex.Message; }
            // The queue is read again because ReportAttack may have added lines during the send.
            // Only lines whose tab-joined text equals a sent row are removed.
            using (SettingsStore.NamedMutexLock gate = SettingsStore.AcquireLock(MutexName, 5000))
            {
                if (gate.Acquired && sent.Count > 0)
                {
                    HashSet<string> done = new HashSet<string>(sent.Select(r => string.Join("\t", r)));
                    WriteRows(QueueFile, ReadRows(QueueFile).Where(r => !done.Contains(string.Join("\t", r))).ToList());
                }
            }
            // The status file keeps a running total, the time of the last delivery, and the last
            // error. A run without an error clears last_error.
            Dictionary<string, string> status2 = ReadStatus();
            int handed;
            int.TryParse(status2.ContainsKey("sent") ? status2["sent"] : "0", out handed);
            status2["sent"] = (handed + sent.Count).ToString(CultureInfo.InvariantCulture);
            if (sent.Count > 0) status2["last_utc"] = DateTimeConvert.FormatIsoUtc(DateTime.UtcNow);
            status2["last_error"] = error ?? "";
            if (error != null) status2["last_error_utc"] = DateTimeConvert.FormatIsoUtc(DateTime.UtcNow);
            WriteStatus(status2);
            // Any error, including a partial send, schedules the next attempt in ten minutes.
            if (error != null) ScheduleSend(RetryMinutes * 60);
        }

        /// <summary>Checks an own AbuseIPDB key: null when AbuseIPDB accepts it, else the reason.</summary>
        public static string TestKey(string key)
        {
            try
            {
                int status;
                string answer = CallApi("GET", "check?ipAddress=127.0.0.1", null, (key ?? "").Trim(), "your key test (asks about 127.0.0.1)", out status);
                return status == 200 ? null : DescribeApiError(status, answer);
            }
            catch (Exception ex) { return "AbuseIPDB cannot be reached: " + ex.Message; }
        }

        // One call to the AbuseIPDB API with the own key; the HTTP status and the answer text.
        private static string CallApi(string method, string path, string form, string key, string what, out int status)
        {
            RelayClient.ApplySecurityProtocol();
            // The call is recorded in SentLog before the request is made.
            SentLog.Record("AbuseIPDB (your own key)", "api.abuseipdb.com", what + "; your API key", 1, true);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ApiBase + path);
            request.Method = method;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.Accept = "application/json";
            request.UserAgent = "Quametix";
            // AbuseIPDB reads the API key from the "Key" header.
            request.Headers["Key"] = key;
            // Only calls with a form, meaning report posts, get a form-encoded body. GET and
            // DELETE are sent without one.
            if (form != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(form);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    status = (int)response.StatusCode;
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                HttpWebResponse response = (HttpWebResponse)ex.Response;
                status = (int)response.StatusCode;
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
            }
        }

        // AbuseIPDB's own error text ("errors":[{"detail":...}]) when it sent one.
        private static string DescribeApiError(int status, string answer)
        {
            string detail = null;
            try
            {
                // An answer that is not JSON, or not an object, leaves detail null, and only the
                // status text is returned.
                Dictionary<string, object> parsed = new JavaScriptSerializer().DeserializeObject(answer ?? "") as Dictionary<string, object>;
                object errors;
                if (parsed != null && parsed.TryGetValue("errors", out errors) && errors is object[] && ((object[])errors).Length > 0)
                {
                    Dictionary<string, object> first = ((object[])errors)[0] as Dictionary<string, object>;
                    object text;
                    if (first != null && first.TryGetValue("detail", out text) && text != null) detail = text.ToString();
                }
            }
            catch { }
            // 401 and 403 mean the key was refused, and 429 means its limit was reached. Any other
            // status is reported by number.
            string what = status == 401 || status == 403 ? "AbuseIPDB refused the key" : status == 429 ? "AbuseIPDB's daily limit of the key is reached" : "AbuseIPDB answered HTTP " + status;
            return what + (detail != null ? " (" + detail + ")" : "");
        }

        /// <summary>On / off, the route, how many wait, how many were handed on, the last time (UTC) and the last problem.</summary>
        public static string DescribeStatus()
        {
            if (!ReportingEnabled) return "Reporting is off.";
            // Counts waiting lines by the same 24-hour rule that SendQueued uses to drop them.
            int waiting = ReadRows(QueueFile).Count(r => r.Length >= 4 && DateTimeConvert.ParseUtc(r[0]) >= DateTime.UtcNow.AddHours(-QueueHours));
            Dictionary<string, string> status = ReadStatus();
            string value;
            StringBuilder sb = new StringBuilder("Reporting is on - " + (OwnKey.Length > 0 ? "with your own AbuseIPDB key." : "through Quametix."));
            sb.Append(" Waiting: " + waiting + ". Handed on: " + (status.TryGetValue("sent", out value) ? value : "0"));
            // The ISO time is shown with "T" replaced by a space and the trailing "Z" removed,
            // followed by " UTC".
            if (status.TryGetValue("last_utc", out value) && value.Length > 0) sb.Append(" (last " + value.Replace("T", " ").TrimEnd('Z') + " UTC)");
            sb.Append(".");
            if (status.TryGetValue("skipped", out value) && value != "0") sb.Append(" Not reported (own, whitelisted, neighbours, do not report): " + value + ".");
            if (status.TryGetValue("last_error", out value) && value.Length > 0) sb.Append("\nLast problem: " + value);
            return sb.ToString();
        }

        /// <summary>
        /// Reads, increments and rewrites one counter in the status file. A missing or non-numeric
        /// value counts from 0.
        /// </summary>
        private static void Count(string field, int add)
        {
            Dictionary<string, string> status = ReadStatus();
            int n;
            int.TryParse(status.ContainsKey(field) ? status[field] : "0", out n);
            status[field] = (n + add).ToString(CultureInfo.InvariantCulture);
            WriteStatus(status);
        }

        #endregion

        #region files

        // Tab-separated lines; a missing or unreadable file is empty.
        private static List<string[]> ReadRows(string path)
        {
            try
            {
                if (!File.Exists(path)) return new List<string[]>();
                // Blank lines and lines starting with "#" are skipped. Every other line is split
                // on tabs.
                return File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).Select(l => l.Split('\t')).ToList();
            }
            catch { return new List<string[]>(); }
        }

        private static void WriteRows(string path, List<string[]> rows)
        {
            string error;
            // A file that cannot be written (a window without the rights) is left as it is.
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)); } catch { return; }
            // Each field passes through HoursOfUseService.Clean, and each row ends with CRLF.
            SettingsStore.TryWriteFile(path, string.Concat(rows.Select(r => string.Join("\t", r.Select(HoursOfUseService.Clean).ToArray()) + "\r\n").ToArray()), out error);
        }

        private static Dictionary<string, string> ReadStatus()
        {
            Dictionary<string, string> status = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Rows with fewer than two fields are ignored, and a later duplicate name overwrites
            // an earlier one.
            foreach (string[] row in ReadRows(StatusFile)) if (row.Length >= 2) status[row[0]] = row[1];
            return status;
        }

        private static void WriteStatus(Dictionary<string, string> status)
        {
            // Writes the whole dictionary back, one name/value row each.
            WriteRows(StatusFile, status.Select(p => new[] { p.Key, p.Value }).ToList());
        }

        #endregion
    }
}
