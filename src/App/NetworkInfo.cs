/*
 * Keeps a cached snapshot of this machine's up, non-loopback adapters and answers address
 * questions against it. Each snapshot entry holds the adapter's addresses, IPv4 networks, global
 * IPv6 on-link prefixes and Network List Manager category. RefreshAdapters rebuilds the snapshot
 * under one lock, at most every 20 seconds unless forced or invalidated by network-change events.
 * Queries call it first, copy the list reference under the lock and read it outside, because a
 * rebuild replaces the list instead of changing it. Text helpers split hosts and ports,
 * canonicalise addresses, pull addresses out of free-form rows and widen IPv6 ban keys to /64.
 * Category code reads categories through COM and writes them through COM, falling back to a
 * registry value plus a netprofm restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using App.Controls;
using WebFilter;

namespace App
{
    static class NetworkInfo
    {
        public const int DefaultIpv6Prefix = 64;
        public const string PublicUnicastRanges = "1.0.0.0-9.255.255.255,11.0.0.0-126.255.255.255,128.0.0.0-169.253.255.255,169.255.0.0-172.15.255.255,172.32.0.0-192.167.255.255,192.169.0.0-223.255.255.255,2000::/3";

        /// <summary>
        /// The table this returns is allocated by the system and must be handed back to
        /// FreeMibTable, which Routes does in its finally block.
        /// </summary>
        [DllImport("iphlpapi.dll")] private static extern int GetUnicastIpAddressTable(ushort Family, out IntPtr Table);
        [DllImport("iphlpapi.dll")] private static extern void FreeMibTable(IntPtr Memory);

        /// <summary>
        /// Ranges holds {network, mask} pairs as host-order uints, Addresses holds Key() forms so
        /// lookups ignore case and notation, Subnets holds global IPv6 prefixes, and Category stays
        /// "" when the Network List Manager had no entry for the Id.
        /// </summary>
        private sealed class AdapterInfo { public string Name; public string Id; public string Category = ""; public readonly List<uint[]> Ranges = new List<uint[]>(); public readonly HashSet<string> Addresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase); public readonly List<SubnetEntry> Subnets = new List<SubnetEntry>(); }
        /// <summary>
        /// Start and End are inclusive 16-byte bounds; Text renders the start and prefix, for
        /// example 2001:db8:1:2::/64.
        /// </summary>
        private sealed class SubnetEntry { public byte[] Start; public byte[] End; public int PrefixLength; public string Text { get { return new IPAddress(Start) + "/" + PrefixLength; } } }

        /// <summary>
        /// Replaced wholesale by RefreshAdapters and not changed after it is published, so readers
        /// only need the lock to copy the reference.
        /// </summary>
        private static List<AdapterInfo> _ifs = new List<AdapterInfo>();
        /// <summary>
        /// Time of the last rebuild in UTC; DateTime.MinValue marks the cache as stale so the next
        /// query rebuilds.
        /// </summary>
        private static DateTime _at = DateTime.MinValue;
        /// <summary>One lock for the adapter cache.</summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Finds candidate tokens of at least three hex digits, colons and dots that do not
        /// continue a word, number or dotted run; Sniff then decides which candidates are real
        /// addresses.
        /// </summary>
        private static readonly Regex AddressPattern = new Regex(@"(?<![0-9A-Za-z.])[0-9A-Fa-f:.]{3,}");
        /// <summary>
        /// Failures while subscribing are swallowed, so the class still works and falls back to the
        /// 20-second refresh window alone.
        /// </summary>
        static NetworkInfo()
        {
            try
            {
                // The handlers only reset the timestamp; the rebuild itself waits for the next
                // query, keeping event callbacks short.
                NetworkAddressChangedEventHandler onAddress = delegate { InvalidateCache(); };
                NetworkChange.NetworkAddressChanged += onAddress;
                NetworkAvailabilityChangedEventHandler onAvailability = delegate { InvalidateCache(); };
                NetworkChange.NetworkAvailabilityChanged += onAvailability;
            }
            catch { }
        }
        /// <summary>Called by the watchers - the next query rebuilds the adapter list.</summary>
        public static void InvalidateCache() { lock (_lock) _at = DateTime.MinValue; }

        // ============================================================ build

        public static void RefreshAdapters(bool force)
        {
            // The whole rebuild runs under the lock, so a concurrent caller waits and then sees
            // the fresh cache instead of rebuilding a second time.
            lock (_lock)
            {
                // Skipped when not forced and the last build is under 20 seconds old; a MinValue
                // timestamp always forces a rebuild.
                if (!force && _at != DateTime.MinValue && (DateTime.UtcNow - _at).TotalSeconds < 20) return;

                // Categories are read once per rebuild, keyed by braced interface GUID, and
                // matched case-insensitively against each adapter's Id.
                Dictionary<string, string> cat = ReadCategories();
                List<AdapterInfo> built = new List<AdapterInfo>();
                try
                {
                    foreach (NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // Only adapters that are up and not loopback go into the snapshot.
                        if (i.OperationalStatus != OperationalStatus.Up) continue;
                        if (i.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                        AdapterInfo r = new AdapterInfo { Name = i.Name, Id = i.Id };
                        string c; if (i.Id != null && cat.TryGetValue(i.Id, out c)) r.Category = c;

                        try
                        {
                            foreach (UnicastIPAddressInformation u in i.GetIPProperties().UnicastAddresses)
                            {
                                // Every unicast address of any family is stored through Key, so
                                // "FE80::1" and "fe80::1" land on the same entry.
                                r.Addresses.Add(Key(u.Address.ToString()));
                                if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                                // The mask defaults to /32, so an adapter with a missing or zero
                                // mask still matches its own address as a one-address network.
                                uint ip = Ip4U(u.Address), mask = 0xFFFFFFFFu;
                                try
                                {
                                    if (u.IPv4Mask != null)
                                    {
                                        uint m = Ip4U(u.IPv4Mask);
                                        if (m != 0) mask = m; // some boxes omit the mask
                                    }
                                }
                                catch { }
                                r.Ranges.Add(new uint[] { ip & mask, mask });
                            }
                        }
                        catch { }

                        // Adapters without any address are dropped from the snapshot.
                        if (r.Addresses.Count > 0) built.Add(r);
                    }
                }
                catch { }

                // on-link prefixes of the global IPv6 addresses held by each adapter
                foreach (KeyValuePair<IPAddress, int> rt in Routes())
                {
                    // Route address bytes, used below both for the global-unicast test and for the
                    // prefix bounds.
                    byte[] d = rt.Key.GetAddressBytes();
                    // Top three bits 001 means 2000::/3; prefixes outside 32..128 are ignored as
                    // well.
                    if ((d[0] & 0xE0) != 0x20 || rt.Value < 32 || rt.Value > 128) continue; // not global unicast
                    // The address is keyed the same way as AdapterInfo.Addresses, so the adapter
                    // that holds it can be found by set lookup.
                    string key = Key(rt.Key.ToString());
                    int prefix = rt.Value;
                    foreach (AdapterInfo i in built)
                        if (i.Addresses.Contains(key))
                        {
                            byte[] start, end;
                            // Expands the address to the first and last address of its prefix;
                            // ToBanRange relies on the same call to produce 2001:db8:1:2:: for
                            // 2001:db8:1:2::5 at /64.
                            IpRanges.GetPrefixBounds(d, prefix, out start, out end);
                            // Two addresses inside the same prefix on one adapter would give the
                            // same Start and length, so only the first adds an entry.
                            if (!i.Subnets.Any(delegate(SubnetEntry e) { return e.PrefixLength == prefix && IpRanges.CompareAddresses(e.Start, start) == 0; }))
                                i.Subnets.Add(new SubnetEntry { Start = start, End = end, PrefixLength = prefix });
                        }
                }

                // The list and timestamp are published together under the lock; an enumeration
                // that threw still publishes whatever was built before the failure, possibly
                // nothing.
                _ifs = built;
                _at = DateTime.UtcNow;
            }
        }

        /// <summary>Every IPv6 unicast address on this machine with its on-link prefix length.</summary>
        private static List<KeyValuePair<IPAddress, int>> Routes()
        {
            List<KeyValuePair<IPAddress, int>> r = new List<KeyValuePair<IPAddress, int>>();
            IntPtr t = IntPtr.Zero;
            try
            {
                // A nonzero result or a null table gives an empty list; 23 is the family value the
                // code uses for IPv6 here and again in the row check below.
                if (GetUnicastIpAddressTable(23, out t) != 0 || t == IntPtr.Zero) return r; // AF_INET6
                // The table starts with a row count, which bounds the loop together with the
                // 100000 cap.
                int n = Marshal.ReadInt32(t);
                for (int i = 0; i < n && i < 100000; i++)
                {
                    // Rows are read as 80-byte blocks starting 8 bytes into the table.
                    IntPtr row = new IntPtr(t.ToInt64() + 8 + i * 80L);
                    // Rows whose leading family field is not 23 are skipped.
                    if (Marshal.ReadInt16(row) != 23) continue;
                    if (Marshal.ReadInt32(row, 64) < 3) continue; // DAD state: deprecated or preferred only
                    byte[] a = new byte[16];
                    // The 16 address bytes are copied from offset 8 of the row.
                    Marshal.Copy(new IntPtr(row.ToInt64() + 8), a, 0, 16);
                    // The byte at offset 60 of the row is taken as the on-link prefix length.
                    r.Add(new KeyValuePair<IPAddress, int>(new IPAddress(a), Marshal.ReadByte(row, 60)));
                }
            }
            catch { }
            finally
            {
                // Freed even when parsing threw, and any failure while freeing is swallowed.
                if (t != IntPtr.Zero) { try { FreeMibTable(t); } catch { } }
            }
            return r;
        }
        // ============================================================ queries

        /// <summary>All prefix-derived global v6 ranges on local interfaces.</summary>
        private static List<SubnetEntry> LocalV6(bool connected)
        {
            // With connected set, only adapters whose category is Domain or Private contribute
            // their prefixes; otherwise every adapter does.
            RefreshAdapters(false);
            // Read the interface list under the lock, use it outside, because it is replaced rather
            // than mutated.
            List<AdapterInfo> ifs; lock (_lock) ifs = _ifs;
            List<SubnetEntry> r = new List<SubnetEntry>();
            foreach (AdapterInfo i in ifs) if (!connected || i.Category == "Domain" || i.Category == "Private") r.AddRange(i.Subnets);
            return r;
        }

        private static bool InRanges(List<SubnetEntry> list, byte[] v6)
        {
            // Inclusive bound test done by byte comparison; the entries hold 16-byte IPv6 bounds,
            // so v6 is expected to be 16 bytes as well.
            foreach (SubnetEntry r in list) if (IpRanges.CompareAddresses(v6, r.Start) >= 0 && IpRanges.CompareAddresses(v6, r.End) <= 0) return true;
            return false;
        }

        /// <summary>Name and category of the interface a configured address or peer IP belongs to:
        /// exact address match first, network match second. Both empty when unknown.</summary>
        public static void FindInterface(string ip, string ip2, out string name, out string cat)
        {
            // Both outputs start empty, so the caller gets "" for name and category when nothing
            // matches.
            name = ""; cat = ""; RefreshAdapters(false);
            List<AdapterInfo> ifs; lock (_lock) ifs = _ifs;
            // Order of preference: exact address of ip, exact address of ip2, network of ip,
            // network of ip2, so an exact hit on ip2 beats a network hit on ip.
            AdapterInfo m = Addr(ifs, ip) ?? Addr(ifs, ip2) ?? Net(ifs, ip) ?? Net(ifs, ip2);
            if (m != null) { name = m.Name; cat = m.Category; }
        }

        private static AdapterInfo Addr(List<AdapterInfo> ifs, string ip)
        {
            // Null or empty input never matches an adapter.
            if (string.IsNullOrEmpty(ip)) return null;
            string c = Key(ip);
            foreach (AdapterInfo n in ifs) if (n.Addresses.Contains(c)) return n;
            return null;
        }

        private static AdapterInfo Net(List<AdapterInfo> ifs, string ip)
        {
            uint v;
            // Non-IPv4 and unparsable input returns null straight away.
            if (!Ip4(ip, out v)) return null; // IPv6 is handled by address matching
            AdapterInfo best = null; uint bestMask = 0;
            foreach (AdapterInfo n in ifs)
                foreach (uint[] e in n.Ranges)
                    if ((v & e[1]) == e[0] && (best == null || e[1] >= bestMask)) { best = n; bestMask = e[1]; }
            return best;
        }

        /// <summary>Lookup key for the address sets: canonical form, or the lowercased text when it is not an address.</summary>
        private static string Key(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return "";
            // Non-address text such as a host name is stored lowercased, so it can still match
            // case-insensitively.
            return CanonicalAddress(ip) ?? ip.ToLowerInvariant();
        }

        /// <summary>Reduce an address to the form local-interface matching uses. Non-IP strings return
        /// null. The brackets and port are stripped first so a host copied from a form still
        /// matches.</summary>
        public static string CanonicalAddress(string ip)
        {
            // Strips brackets and port first, so "[2001:DB8::5]:443" is parsed as 2001:DB8::5.
            string h = HostOf(ip);
            // Scope IDs are dropped, so fe80::1%7 canonicalises to fe80::1.
            int pc = h.IndexOf('%'); if (pc >= 0) h = h.Substring(0, pc); // ::1%0
            IPAddress a; if (h.Length < 2 || !IPAddress.TryParse(h, out a)) return null;
            // IPAddress.TryParse accepts shorthand such as "10.1"; only a full dotted quad counts.
            if (a.AddressFamily == AddressFamily.InterNetwork && h.Split('.').Length != 4) return null;
            byte[] b = a.GetAddressBytes();
            if (IsMapped(b)) return new IPAddress(new byte[] { b[12], b[13], b[14], b[15] }).ToString();
            // Other addresses are re-rendered from their bytes and lowercased, giving one text
            // form for any input notation.
            return new IPAddress(b).ToString().ToLowerInvariant();
        }
        /// <summary>Host of a displayed endpoint, brackets and port stripped. Bare v6 or IPv4 is unchanged.</summary>
        public static string HostOf(string ip)
        {
            string s = (ip ?? "").Trim();
            if (s.Length == 0) return "";
            // Bracketed form: the host is the text between the brackets; with no closing bracket
            // only the leading '[' is removed.
            if (s[0] == '[')
            {
                int close = s.IndexOf(']');
                return close > 0 ? s.Substring(1, close - 1) : s.TrimStart('[');
            }
            int c = s.IndexOf(':');
            // IPv4:port has one colon; bare IPv6 has more.
            return c > 0 && c == s.LastIndexOf(':') ? s.Substring(0, c) : s;
        }
        public static string PortOf(string ip)
        {
            string s = (ip ?? "").Trim();
            if (s.Length == 0) return "";
            if (s[0] == '[')
            {
                // A port is only read after "]:", so "[::1]" with no port gives "".
                int close = s.IndexOf("]:", StringComparison.Ordinal);
                return close > 0 ? s.Substring(close + 2) : "";
            }
            int c = s.IndexOf(':');
            return c > 0 && c == s.LastIndexOf(':') ? s.Substring(c + 1) : "";
        }
        /// <summary>Bracket a v6 host so ":port" binds to the right group.</summary>
        public static string FormatEndpoint(string ip, int port)
        {
            // Any colon in ip means IPv6 and gets brackets; a null ip produces just ":" followed
            // by the port.
            return (ip ?? "").IndexOf(':') < 0 ? ip + ":" + port : "[" + ip + "]:" + port;
        }

        /// <summary>Ban key for an address: v4 as is, v6 widened to its /64. Non-addresses come back unchanged.</summary>
        public static string ToBanRange(string ban)
        {
            string h = CanonicalAddress(ban);
            // Text that is not an address comes back as given, and null comes back as "".
            if ((object)h == null) return ban ?? "";
            // Canonical IPv4, including what was an IPv4-mapped IPv6 address, is already the key.
            if (h.IndexOf(':') < 0) return h;
            byte[] first, last;
            // IPv6 is widened to the start of its /64: 2001:db8:1:2::5 becomes
            // "2001:db8:1:2::/64".
            IpRanges.GetPrefixBounds(IPAddress.Parse(h).GetAddressBytes(), 64, out first, out last);
            return new IPAddress(first) + "/" + 64;
        }

        /// <summary>Every address out of a row, one at a time.</summary>
        public static IEnumerable<string> ExtractAddresses(string ip)
        {
            // Results are produced lazily in the order they appear in the row; null input yields
            // nothing.
            foreach (Match m in AddressPattern.Matches(ip ?? ""))
            {
                string h = Sniff(m.Value);
                if (h != null) yield return h;
            }
        }
        private static string Sniff(string tok)
        {
            // Trailing dots are trimmed so "7.7.7.7." at the end of a sentence becomes 7.7.7.7.
            tok = tok.TrimEnd('.');
            // A token with neither a dot nor a colon, such as "2026", cannot be an address.
            if (tok.IndexOf('.') < 0 && tok.IndexOf(':') < 0) return null;
            string whole = CanonicalAddress(tok);
            if (whole != null) return whole; // v4, v6, [v6]:port, v4:port
            // An address that ran into a port with "::" as separator.
            int nn = tok.LastIndexOf("::", StringComparison.Ordinal);
            // "2001:db8::9::26206" fails as a whole, so the digits after the last "::" are cut and
            // "2001:db8::9" is tried.
            if (nn > 0 && nn + 2 < tok.Length && tok.Substring(nn + 2).All(char.IsDigit))
                return CanonicalAddress(tok.Substring(0, nn)) ?? CanonicalAddress(tok.Substring(0, nn + 1));
            return null;
        }
        /// <summary>First address a row mentions - see ExtractAddresses.</summary>
        public static string FirstAddress(string ip) { return ExtractAddresses(ip).FirstOrDefault(); }

        // ============================================================ addresses

        /// <summary>Loopback addresses and this box's own interface addresses.</summary>
        public static bool IsLoopbackAddress(string ip)
        {
            IPAddress a;
            if (string.IsNullOrEmpty(ip)) return false;
            ip = CanonicalAddress(ip) ?? ip;
            if (TryIP(ip, out a) && IPAddress.IsLoopback(a)) return true;
            RefreshAdapters(false);
            List<AdapterInfo> ifs; lock (_lock) ifs = _ifs;
            // An address held by any local adapter also counts as loopback here.
            return Addr(ifs, ip) != null; // this box's own addresses too
        }

        /// <summary>True when any local interface address of the same family lies between start and end.</summary>
        public static bool AddressInAdapterRange(byte[] start, byte[] end)
        {
            RefreshAdapters(false);
            List<AdapterInfo> ifs; lock (_lock) ifs = _ifs;
            foreach (AdapterInfo i in ifs)
            foreach (string ip in i.Addresses)
            {
                IPAddress a;
                if (!IPAddress.TryParse(ip, out a)) continue;
                byte[] b = a.GetAddressBytes();
                // Only addresses whose byte length matches start, so of the same family, are
                // compared, inclusively at both ends.
                if (b.Length == start.Length && IpRanges.CompareAddresses(b, start) >= 0 && IpRanges.CompareAddresses(b, end) <= 0) return true;
            }
            return false;
        }

        internal static List<string> RunSelfTests()
        {
            // Returns one message per failed check; an empty list means every check passed.
            List<string> fail = new List<string>();
            // Uses ordinal string equality and prints null values as "null" so a missing result is
            // visible in the message.
            Action<string, string, string> chk = delegate(string what, string got, string want)
            {
                if (got != want) fail.Add(what + ": expected [" + (want ?? "null") + "] got [" + (got ?? "null") + "]");
            };
            // An IPv6 address becomes one /64.
            chk("AttackKey v4", ToBanRange("1.2.3.4"), "1.2.3.4");
            chk("AttackKey mapped", ToBanRange("::ffff:1.2.3.4"), "1.2.3.4");
            chk("AttackKey v6", ToBanRange("2001:db8:1:2::5"), "2001:db8:1:2::/64");
            chk("AttackKey [v6]:port", ToBanRange("[2001:DB8:1:2::5]:443"), "2001:db8:1:2::/64");
            chk("Canon scope", CanonicalAddress("fe80::1%7"), "fe80::1");
            chk("Canon mapped", CanonicalAddress("::FFFF:5.6.7.8"), "5.6.7.8");
            chk("Canon incomplete", CanonicalAddress("10.1"), null);
            chk("HostOf [v6]:port", HostOf("[2001:db8::1]:443"), "2001:db8::1");
            chk("PortOf [v6]:port", PortOf("[2001:db8::1]:443"), "443");
            chk("HostOf v4:port", HostOf("1.2.3.4:80"), "1.2.3.4");
            chk("PortOf v4:port", PortOf("1.2.3.4:80"), "80");
            chk("HostOf bare v6", HostOf("2001:db8::1"), "2001:db8::1");
            chk("PortOf bare v6", PortOf("2001:db8::1"), "");
            chk("HostOf UDP *:*", HostOf("*:*"), "*");
            chk("Endpoint v6", FormatEndpoint("2001:db8::1", 80), "[2001:db8::1]:80");
            chk("First by position", FirstAddress("RX blk; 2001:db8::5; time8:2026 port8:26207"), "2001:db8::5");
            chk("First [v6]:port", FirstAddress("peer [2001:db8::7]:5000 (x)"), "2001:db8::7");
            chk("First %scope", FirstAddress("iface 1:fe80::1%7"), "fe80::1");
            chk("First v6::port", FirstAddress("rejecting blacklisted connection: 2001:db8::9::26206"), "2001:db8::9");
            chk("First v6:::port", FirstAddress("2001:db8::::26206"), "2001:db8::");
            chk("First v4::port", FirstAddress("4:86.38.187.163::26206"), "86.38.187.163");
            chk("First mapped", FirstAddress("[CLIENT: ::ffff:77.1.2.3]"), "77.1.2.3");
            chk("First v4 end of sentence", FirstAddress("Invalid password from 7.7.7.7."), "7.7.7.7");
            chk("First no address (time/date)", FirstAddress("time12:25:26.030304 2026-08-01"), null);
            chk("Loopback mapped is own", IsLoopbackAddress("::ffff:127.0.0.1").ToString(), "True");
            chk("Private mapped", IsPrivateAddress("::ffff:172.16.0.1").ToString(), "True");
            // The store normalizes a /64 to the same range shown by Internet v6.
            chk("/64 ban range", WinFwView.BanStore.Norm(ToBanRange("2001:db8:1:2::5")),
                "2001:db8:1:2::-2001:db8:1:2:ffff:ffff:ffff:ffff");
            chk("Ban mapped -> v4", WinFwView.BanStore.Norm("::ffff:1.2.3.4"), "1.2.3.4");
            // IPv6 rule generation: exception ranges cut out of 2000::/3.
            Func<string[], string> sv6 = delegate(string[] parts)
            {
                // Each part that ScanExceptionList.TryParseRange cannot read is skipped, and the
                // remaining ranges are passed to UnderAttackMode.ToCidrStrings.
                List<byte[][]> rs = new List<byte[][]>();
                foreach (string part in parts)
                {
                    byte[] lo, hi;
                    if (ScanExceptionList.TryParseRange(part, out lo, out hi)) rs.Add(new byte[][] { lo, hi });
                }
                return String.Join(",", UnderAttackMode.ToCidrStrings(rs).ToArray());
            };
            // With no exceptions the IPv6 Internet range is just 2000::/3.
            chk("Internet6 no exceptions", sv6(new string[0]), "2000::/3");
            // Ranges outside 2000::/3 such as fe80::/10 change nothing, and the lone address
            // inside the /64 is already covered, leaving three pieces.
            chk("Internet6 LAN + whitelist + admin", sv6(new string[] { "2001:db8::/32", "2a01:4f8:1:2::/64", "fe80::/10", "2a01:4f8:1:2::77" }),
                "2000::-2001:db7:ffff:ffff:ffff:ffff:ffff:ffff,2001:db9::-2a01:4f8:1:1:ffff:ffff:ffff:ffff,2a01:4f8:1:3::-3fff:ffff:ffff:ffff:ffff:ffff:ffff:ffff");
            chk("Internet6 at the edges", sv6(new string[] { "2000::/16", "3fff::-3fff:ffff:ffff:ffff:ffff:ffff:ffff:ffff" }), "2001::-3ffe:ffff:ffff:ffff:ffff:ffff:ffff:ffff");
            chk("Internet6 all excepted", sv6(new string[] { "::/0" }), "");
            // One excepted address splits the range around it: everything below 2400::1 and
            // everything from 2400::2 up.
            chk("Internet6 one address", sv6(new string[] { "2400::1" }), "2000::-2400::,2400::2-3fff:ffff:ffff:ffff:ffff:ffff:ffff:ffff");
            return fail;
        }

        /// <summary>This machine's own interface names.</summary>
        public static List<string> GetAdapterNames()
        {
            RefreshAdapters(false);
            List<string> r = new List<string>();
            // Names are taken from the cache under the lock, with duplicates skipped.
            lock (_lock) foreach (AdapterInfo i in _ifs) if (!r.Contains(i.Name)) r.Add(i.Name);
            return r;
        }

        public static bool IsPrivateAddress(string ip)
        {
            IPAddress a;
            // TryIP rejects null, "", "-" and "*" and drops any scope ID before parsing.
            if (!TryIP(ip, out a)) return false;
            byte[] b = a.GetAddressBytes();
            if (a.AddressFamily == AddressFamily.InterNetwork)
            {
                // 0/8, 10/8 and 127/8 count as private alongside the usual ranges below.
                if (b[0] == 10 || b[0] == 127 || b[0] == 0) return true;
                if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
                if (b[0] == 192 && b[1] == 168) return true;
                if (b[0] == 169 && b[1] == 254) return true;
                if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true; // CGNAT
                // Multicast and reserved.
                if (b[0] >= 224) return true;
                return false;
            }
            if (a.IsIPv6LinkLocal || a.IsIPv6Multicast || a.IsIPv6SiteLocal) return true;
            // IPAddress.IPv6None is the all-zero address.
            if (IPAddress.IsLoopback(a) || a.Equals(IPAddress.IPv6None)) return true;
            if ((b[0] & 0xFE) == 0xFC) return true; // fc00::/7 ULA
            if (IsMapped(b)) return IsPrivateAddress(new IPAddress(new byte[] { b[12], b[13], b[14], b[15] }).ToString());
            return false;
        }

        /// <summary>True for loopback, link-local, multicast, this machine's own addresses and anything on
        /// the same network as one of its interfaces.</summary>
        public static bool IsLocalAddress(string ip)
        {
            IPAddress a;
            if (!TryIP(ip, out a)) return false;
            // Loopback is local for both families.
            if (IPAddress.IsLoopback(a)) return true;
            if (a.AddressFamily == AddressFamily.InterNetworkV6)
            {
                byte[] v6 = a.GetAddressBytes();
                // A mapped address is judged by its IPv4 part.
                if (IsMapped(v6)) return IsLocalAddress(new IPAddress(new byte[] { v6[12], v6[13], v6[14], v6[15] }).ToString());
                // IPv6 is local when link-local, multicast or inside a global prefix of any
                // adapter, whatever its category.
                return a.IsIPv6LinkLocal || a.IsIPv6Multicast || InRanges(LocalV6(false), v6);
            }
            byte[] b = a.GetAddressBytes();
            // IPv4 multicast, reserved and 169.254/16 are local without looking at adapters.
            if (b[0] >= 224 || b[0] == 169 && b[1] == 254) return true;
            RefreshAdapters(false);
            List<AdapterInfo> ifs; lock (_lock) ifs = _ifs;
            // Otherwise local only if it is this machine's own address or lies inside one of its
            // adapter networks.
            return Addr(ifs, ip) != null || Net(ifs, ip) != null;
        }

        /// <summary>A public address that is local or shares the first three octets with one of this
        /// machine's public IPv4 addresses.</summary>
        public static bool IsNeighborAddress(string ip)
        {
            string c = CanonicalAddress(ip);
            // Private, loopback and this machine's own addresses are never neighbours, since
            // IsLoopbackAddress counts own addresses.
            if ((object)c == null || IsPrivateAddress(c) || IsLoopbackAddress(c)) return false;
            // A public address on one of the adapter networks counts as a neighbour.
            if (IsLocalAddress(c)) return true;
            // IPv6 has no /24 test, so an IPv6 address that is not local is not a neighbour.
            if (c.IndexOf(':') >= 0) return false;
            string prefix = c.Substring(0, c.LastIndexOf('.') + 1);
            RefreshAdapters(false);
            List<AdapterInfo> ifs; lock (_lock) ifs = _ifs;
            foreach (AdapterInfo i in ifs)
                foreach (string own in i.Addresses)
                    if (own.IndexOf(':') < 0 && !IsPrivateAddress(own) && own.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>Remote addresses for the LAN rule: local v4 ranges, link-local, multicast and broadcast,
        /// the v6 prefixes of Domain/Private adapters, and ULA when this machine holds one.</summary>
        public static string LanRuleRemoteIps
        {
            get
            {
                List<string> p = new List<string>();
                foreach (uint[] e in GetLanRanges())
                    p.Add(new IPAddress(new byte[] { (byte)(e[0] >> 24), (byte)(e[0] >> 16), (byte)(e[0] >> 8), (byte)e[0] }) + "/" + Pfx(e[1]));
                p.Add("169.254.0.0/16");
                p.Add("224.0.0.0/4");
                p.Add("255.255.255.255");
                // Only Domain and Private adapters contribute IPv6 prefixes, and a prefix already
                // in the list is not added twice.
                foreach (SubnetEntry r in LocalV6(true)) if (!p.Contains(r.Text)) p.Add(r.Text);
                p.Add("fe80::/10");
                p.Add("ff00::/8");
                // fc00::/7 is added only while this machine holds a unique local address.
                if (ULocalLAN()) p.Add("fc00::/7");
                // The result is one comma-separated string with IPv4 entries first, then IPv6.
                return String.Join(",", p.ToArray());
            }
        }

        public static string LanSignature
        {
            // Returns exactly the LAN rule address list, so it differs whenever that list does.
            get { return LanRuleRemoteIps; }
        }

        /// <summary>Distinguish a local recipient from an ordinary Internet recipient.</summary>
        public static bool IsLanAddress(string ip)
        {
            IPAddress a;
            if (!TryIP(ip, out a)) return false;
            if (IPAddress.IsLoopback(a)) return true;
            byte[] b = a.GetAddressBytes();
            if (a.AddressFamily == AddressFamily.InterNetwork)
            {
                if (b[0] == 169 && b[1] == 254) return true; // link-local
                // Only 224-239 counts here, unlike IsPrivateAddress which takes everything from
                // 224 up.
                if (b[0] >= 224 && b[0] <= 239) return true; // any multicast
                if (b[0] == 255 && b[1] == 255 && b[2] == 255 && b[3] == 255) return true;
                uint v = Ip4U(a);
                // IPv4 beyond the fixed cases is LAN only inside a private range from
                // GetLanRanges, so a public adapter network does not count.
                foreach (uint[] e in GetLanRanges()) if ((v & e[1]) == e[0]) return true;
                return false;
            }
            // A mapped address is judged by its IPv4 part.
            if (IsMapped(b)) return IsLanAddress(new IPAddress(new byte[] { b[12], b[13], b[14], b[15] }).ToString());
            if (b[0] == 0xFE && (b[1] & 0xC0) == 0x80) return true; // link-local
            if (b[0] == 0xFF) return true; // multicast
            // A unique local address counts as LAN only while this machine holds one.
            if ((b[0] & 0xFE) == 0xFC) return ULocalLAN(); // ULA
            // Other IPv6 is LAN only inside a prefix of a Domain or Private adapter.
            return InRanges(LocalV6(true), b);
        }

        // ============================================================ local prefixes

        public static List<uint[]> GetLanRanges()
        {
            // Adapter networks and routed networks both go through V4Range, so only private ranges
            // of /8 or longer survive, merged without overlaps.
            RefreshAdapters(false);
            List<uint[]> r = new List<uint[]>();
            // Read under the lock and release before the loop because the list is never mutated after it is
            // published.
            List<AdapterInfo> ifs; lock (_lock) ifs = _ifs;
            foreach (AdapterInfo i in ifs)
                foreach (uint[] e in i.Ranges) V4Range(r, e[0], e[1]);
            // Routed private networks count too.
            foreach (uint[] e in Routes4()) V4Range(r, e[0], e[1]);
            // Sorted by network start so callers get ranges in address order.
            r.Sort(delegate(uint[] x, uint[] y) { return x[0].CompareTo(y[0]); });
            return r;
        }

        /// <summary>Merge one more private route into the range set - covered prefixes add nothing,
        /// and ranges inside the new one are replaced by it.</summary>
        private static void V4Range(List<uint[]> r, uint ip, uint mask)
        {
            ip &= mask;
            if (mask < 0xFF000000u) return; // shorter than /8
            byte[] b = new byte[] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip };
            IPAddress a = new IPAddress(b);
            byte f = (byte)(ip >> 24);
            // Loopback, multicast and reserved, and 169.254/16 are left out; those are added
            // separately by the LAN rule.
            if (f == 127 || f >= 224 || (f == 169 && (byte)(ip >> 16) == 254)) return;
            if (f == 100 && ((ip >> 16) & 0xC0) == 0x40) return;
            if (!IsPrivateAddress(a.ToString())) return;
            foreach (uint[] e in r) if ((ip & e[1]) == e[0] && mask >= e[1]) return; // covered
            r.RemoveAll(delegate(uint[] e) { return (e[0] & mask) == ip && e[1] >= mask; });
            r.Add(new uint[] { ip, mask });
        }
        /// <summary>
        /// Counts leading one bits and stops at the first zero: 0xFFFFF000 gives 20.
        /// </summary>
        private static int Pfx(uint m) { int n = 0; while ((m & 0x80000000u) != 0) { n++; m <<= 1; } return n; }
        /// <summary>True when a local interface holds a unique local (fc00::/7) IPv6 address.</summary>
        private static bool ULocalLAN()
        {
            RefreshAdapters(false);
            List<AdapterInfo> ifs; lock (_lock) ifs = _ifs;
            foreach (AdapterInfo i in ifs)
                foreach (string ip in i.Addresses)
                {
                    IPAddress a;
                    // Only IPv6 addresses whose first seven bits match fc00::/7 count.
                    if (IPAddress.TryParse(ip, out a) && a.AddressFamily == AddressFamily.InterNetworkV6 && (a.GetAddressBytes()[0] & 0xFE) == 0xFC) return true;
                }
            return false;
        }

        private static List<uint[]> Routes4()
        {
            List<uint[]> r = new List<uint[]>();
            int size = 0;
            // The first call passes no buffer only to learn the required size.
            GetIpForwardTable(System.IntPtr.Zero, ref size, false);
            // A size of zero or less leaves nothing to read and returns an empty list.
            if (size <= 0) return r;
            IntPtr t = Marshal.AllocHGlobal(size);
            try
            {
                // The second call fills the buffer; a nonzero result returns the empty list, and
                // the finally block still frees the memory.
                if (GetIpForwardTable(t, ref size, false) != 0) return r;
                int n = Marshal.ReadInt32(t);
                for (int i = 0; i < n; i++)
                {
                    // Rows are read as 56-byte blocks after the 4-byte count, destination first
                    // and mask right after it.
                    IntPtr row = new IntPtr(t.ToInt64() + 4 + i * 56); // dest(4) mask(4) ...
                    byte[] d = new byte[4], m = new byte[4];
                    Marshal.Copy(row, d, 0, 4);
                    Marshal.Copy(new IntPtr(row.ToInt64() + 4), m, 0, 4);
                    // Bytes are assembled most significant first, the same order as Ip4U, so
                    // routes and adapter ranges compare directly.
                    r.Add(new uint[] { (uint)d[0] << 24 | (uint)d[1] << 16 | (uint)d[2] << 8 | d[3],
                                       (uint)m[0] << 24 | (uint)m[1] << 16 | (uint)m[2] << 8 | m[3] });
                }
            }
            catch { }
            finally { Marshal.FreeHGlobal(t); }
            return r;
        }
        [DllImport("iphlpapi.dll")] private static extern int GetIpForwardTable(IntPtr p, ref int size, bool order);

        private static bool TryIP(string ip, out IPAddress a)
        {
            a = null;
            // "-" and "*" stand for no address in displayed rows and are rejected with null and
            // "".
            if (string.IsNullOrEmpty(ip) || ip == "-" || ip == "*") return false;
            int pc = ip.IndexOf('%'); // fe80::1%7
            if (pc >= 0) ip = ip.Substring(0, pc);
            return IPAddress.TryParse(ip, out a);
        }
        private static bool IsMapped(byte[] v6)
        {
            if (v6.Length != 16) return false;
            // Mapped addresses have ten zero bytes followed by two 0xFF bytes, the ::ffff:0:0/96
            // block.
            for (int i = 0; i < 10; i++) if (v6[i] != 0) return false;
            return v6[10] == 255 && v6[11] == 255;
        }

        // ============================================================ category API

        /// <summary>Category of a local interface - "Domain"/"Private"/"Public"/"".</summary>
        public static string GetNetworkCategory(string name)
        {
            RefreshAdapters(false);
            // Matches the display name case-insensitively and returns the first hit, or "" when no
            // cached adapter has that name.
            lock (_lock) foreach (AdapterInfo i in _ifs) if (String.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)) return i.Category;
            return "";
        }
        /// <summary>Every category present on a local adapter, sorted for display.</summary>
        public static List<string> GetNetworkCategories()
        {
            RefreshAdapters(false);
            List<string> r = new List<string>();
            // Empty categories are skipped and each category is listed once.
            lock (_lock) foreach (AdapterInfo i in _ifs) if (i.Category.Length > 0 && !r.Contains(i.Category)) r.Add(i.Category);
            r.Sort(); return r;
        }

        /// <summary>Interface GUID to category name, read live from the Network List Manager.</summary>
        [HandleProcessCorruptedStateExceptions, System.Security.SecurityCritical]
        private static Dictionary<string, string> ReadCategories()
        {
            // Keys are compared case-insensitively so they match adapter Ids regardless of letter
            // case.
            Dictionary<string, string> r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            object mgr = null;
            try
            {
                Type t = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
                // When the class cannot be resolved, created or cast, the dictionary comes back
                // empty.
                if (t == null) return r;
                mgr = Activator.CreateInstance(t);
                INetworkListManager m = mgr as INetworkListManager;
                if (m == null) return r;
                INetworkConnectionEnum en;
                if (m.GetNetworkConnections(out en) != 0 || en == null) return r;
                try
                {
                    for (;;)
                    {
                        INetworkConnection c; uint n;
                        // Connections are fetched one at a time; any failure, an empty fetch or a
                        // null connection ends the loop.
                        if (en.NextConnection(1, out c, out n) != 0 || n == 0 || c == null) break;
                        try
                        {
                            Guid cid;
                            INetworkConnectionProperties net;
                            if (c.GetConnectionId(out cid) == 0 && c.GetNetwork(out net) == 0 && net != null)
                                try { int cc; if (net.GetCategory(out cc) == 0) r["{" + cid.ToString().ToUpperInvariant() + "}"] = CatName(cc); }
                                finally { Marshal.ReleaseComObject(net); }
                        }
                        finally { Marshal.ReleaseComObject(c); }
                    }
                }
                finally { Marshal.ReleaseComObject(en); }
            }
            catch { }
            finally { if (mgr != null) { try { Marshal.ReleaseComObject(mgr); } catch { } } }
            // Any exception leaves whatever was collected so far, so the map can be partial or
            // empty.
            return r;
        }

        /// <summary>
        /// Reads live each time and does not touch the adapter cache.
        /// </summary>
        public static Dictionary<string, string> GetNetworkProfileMap() { return ReadCategories(); }

        /// <summary>Category name of a Network List Manager value; anything unknown reads as "Public".</summary>
        private static string CatName(int v) { return v == 2 ? "Domain" : v == 1 ? "Private" : "Public"; }

        /// <summary>Interface GUID for a display name. Null when unknown.</summary>
        public static string GetAdapterIdByName(string name)
        {
            RefreshAdapters(false);
            // The cache is tried first; a live enumeration is the fallback for adapters that the
            // cache leaves out or stores without an Id.
            lock (_lock) foreach (AdapterInfo i in _ifs) if (String.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(i.Id)) return i.Id;
            try
            { foreach (NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces()) if (String.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)) return i.Id; }
            catch { }
            return null;
        }

        /// <summary>Set an interface's network category to Private or Public. The COM call is tried first;
        /// when it is refused the registry Category value of the profile is written and netprofm is
        /// restarted so it takes effect.</summary>
        [HandleProcessCorruptedStateExceptions, System.Security.SecurityCritical]
        public static int SetNetworkCategory(string target, string cat) { return SetProfile(target, cat, false); }
        /// <summary>Same as SetNetworkCategory but goes straight to the registry override.</summary>
        internal static int ForceNetworkCategory(string target, string cat) { return SetProfile(target, cat, true); }
        /// <summary>
        /// Results: 0 when COM or the registry already has the value, 1 when the registry was
        /// written, -1 for an unknown category, -2 when no connection matched, -3 when enumeration
        /// failed, -4 for a missing profile key, otherwise an HRESULT.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, System.Security.SecurityCritical]
        private static int SetProfile(string target, string cat, bool quiet)
        {
            // Only "Private" (1) and "Public" (0) are accepted; any other text returns -1 before
            // COM is touched.
            int want = cat == "Private" ? 1 : cat == "Public" ? 0 : -1;
            if (want < 0) return -1;
            object mgr = null;
            // Stays -2 when no connection matches the target.
            int hr = -2;
            try
            {
                Type t = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
                mgr = Activator.CreateInstance(t);
                INetworkListManager m = mgr as INetworkListManager;
                INetworkConnectionEnum en;
                if (m == null || m.GetNetworkConnections(out en) != 0 || en == null) return -3;
                try
                {
                    for (;;)
                    {
                        INetworkConnection c; uint n;
                        if (en.NextConnection(1, out c, out n) != 0 || n == 0 || c == null) break;
                        try
                        {
                            Guid g; INetworkConnectionProperties net;
                            // The target must be the braced GUID; the comparison ignores case.
                            if (c.GetConnectionId(out g) == 0 && String.Equals("{" + g.ToString() + "}", target, StringComparison.OrdinalIgnoreCase) && c.GetNetwork(out net) == 0 && net != null)
                            {
                                try
                                {
                                    hr = quiet ? -1 : net.SetCategory(want); // quiet: skip COM, registry override only
                                    Guid ng;
                                    // If the network id cannot be read, hr keeps the refused COM
                                    // result or -1 in quiet mode.
                                    if (hr != 0 && net.GetNetworkId(out ng) == 0) hr = SetProfileReg(ng, want); // COM refused - registry override
                                }
                                finally { Marshal.ReleaseComObject(net); }
                            }
                        }
                        finally { Marshal.ReleaseComObject(c); }
                    }
                }
                finally { Marshal.ReleaseComObject(en); }
            }
            catch (System.Exception e) { hr = Marshal.GetHRForException(e); }
            finally
            {
                if (mgr != null) { try { Marshal.ReleaseComObject(mgr); } catch { } }
            }
            return hr;
        }

        /// <summary>Registry-override fallback for SetProfile when COM refuses.</summary>
        private static int SetProfileReg(Guid gid, int val)
        {
            try
            {
                // The 64-bit view makes a 32-bit process reach the same profile key that the
                // system uses.
                RegistryView view = System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Profiles\{" + gid.ToString().ToUpperInvariant() + "}", true))
                {
                    // No profile key for this network gives -4.
                    if (key == null) return -4;
                    object old = key.GetValue("Category");
                    // An unchanged value returns 0 and skips the service restart.
                    if (old is int && (int)old == val) return 0;
                    key.SetValue("Category", val, RegistryValueKind.DWord);
                }
                try
                {
                    using (ServiceController s = new ServiceController("netprofm"))
                    {
                        // Stops then starts netprofm, waiting up to 30 seconds for each step;
                        // failures here are ignored and the written value stays.
                        if (s.Status != ServiceControllerStatus.Stopped) { s.Stop(); s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
                        s.Start(); s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                }
                catch { }
                // The next query rebuilds the cache and reads the new category.
                InvalidateCache();
                return 1;
            }
            catch (System.Exception e) { return Marshal.GetHRForException(e); }
        }

        private static uint Ip4U(IPAddress a) { byte[] b = a.GetAddressBytes(); return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3]; }
        private static bool Ip4(string ip, out uint v)
        {
            v = 0; IPAddress a;
            // Null, empty, unparsable and IPv6 input return false with v left at 0.
            if (string.IsNullOrEmpty(ip) || !IPAddress.TryParse(ip, out a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
            v = Ip4U(a); return true;
        }

        // ============================================================ Network List Manager COM

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
        private interface INetworkListManager
        {
            /// <summary>
            /// The Reserved placeholders keep the slot order so each named method sits at its
            /// vtable position; PreserveSig methods return the HRESULT instead of throwing.
            /// </summary>
            void Reserved1();
            void Reserved2();
            void Reserved3();
            void Reserved4();
            void Reserved5();
            void Reserved6();
            [PreserveSig] int GetNetworkConnections([MarshalAs(UnmanagedType.Interface)] out INetworkConnectionEnum connections);
        }

        /// <summary>
        /// Only NextConnection is called; the placeholders before it hold its slot.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("DCB00006-570F-4A9B-8D69-199FDBA5723B")]
        private interface INetworkConnectionEnum
        {
            void Reserved1();
            void Reserved2();
            void Reserved3();
            void Reserved4();
            void Reserved5();
            [PreserveSig] int NextConnection(uint count, [MarshalAs(UnmanagedType.Interface)] out INetworkConnection connection, out uint fetched);
        }

        /// <summary>
        /// GetNetwork and GetConnectionId are called; the placeholders keep their positions.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B")]
        private interface INetworkConnection
        {
            void Reserved1();
            void Reserved2();
            void Reserved3();
            void Reserved4();
            [PreserveSig] int GetNetwork([MarshalAs(UnmanagedType.Interface)] out INetworkConnectionProperties network);
            void Reserved5();
            void Reserved6();
            void Reserved7();
            void Reserved8();
            [PreserveSig] int GetConnectionId(out Guid id);
        }

        /// <summary>
        /// GetNetworkId, GetCategory and SetCategory are called; category values follow CatName, 2
        /// Domain, 1 Private, 0 Public.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
        private interface INetworkConnectionProperties
        {
            void Reserved1();
            void Reserved2();
            void Reserved3();
            void Reserved4();
            void Reserved5();
            void Reserved6();
            void Reserved7();
            void Reserved8();
            [PreserveSig] int GetNetworkId(out Guid id);
            void Reserved9();
            void Reserved10();
            void Reserved11();
            void Reserved12();
            void Reserved13();
            void Reserved14();
            [PreserveSig] int GetCategory(out int category);
            [PreserveSig] int SetCategory(int category);
        }
    }
}
