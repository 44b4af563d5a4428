/*
 * Decides which firewall events count as blocked inbound attempts from the internet, gathers them
 * into an in-memory batch under one lock, writes the batch to SQLite as day totals and detail
 * rows, and reads those rows back into period summaries and texts. RecordIfCounted filters an
 * event with IsCountedInboundBlock and passes it to AddToBatch, and TakeBatchIfDue swaps the batch
 * out at most every FlushIntervalSeconds. FlushBatch merges a batch into counters, blocked_ports
 * and blocked_ips and trims each day to its caps, while PruneOldRows removes old details.
 * GetSummary adds up a range of days, which DescribePeriod, BuildSummaryText and BuildReport turn
 * into text; port keys have the form PROTO:PORT throughout.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Firewall
{
    // Anonymous statistics counting - tells users WHAT happens to them day by day, in a per-device SQLite database:
    // per day, how many inbound connection attempts each blocked service received and from which internet address.
    //
    // The firewall keeps its doors closed by itself. Without counting, 'Blocked' connections would leave nothing -
    // so nobody would be able to look back and say how the protection works, bot by bot.
    // WHAT counts (IsCountedInboundBlock): Direction = Inbound, Action != Allowed (Blocked OR Dropped), IPsec events
    // excluded, destination not a multicast / broadcast address, source address an INTERNET address - not a private
    // address and not one of this computer's own addresses.
    // HOW IT IS STORED (never one write per connection - bot storms reach the thousands): the service keeps a small
    // batch in memory and takes it only when FlushIntervalSeconds have passed since the last take (or when forced,
    // e.g. when the service stops); the batch write does UPSERTs (counters: the day total; blocked_ports:
    // day+protocol+port+n; blocked_ips: day+address+n+first+last+ports snapshot).
    // Per day each device keeps at most MaxAddressesPerDay addresses (the busiest ones; a full day shows a '+')
    // and MaxPortsPerDay ports; day details are deleted after RetentionDays days; the daily totals (counters) stay.
    internal static partial class BlockStats
    {
        // limits per day: details of up to MaxAddressesPerDay source addresses with up to MaxPortsPerAddress services
        // each, plus the MaxPortsPerDay top ports.
        public const int MaxAddressesPerDay = 2000;
        /// <summary>
        /// Enforced after each flush by TrimDay on blocked_ports; the day total in counters is not
        /// capped.
        /// </summary>
        public const int MaxPortsPerDay = 1000;
        /// <summary>
        /// PruneOldRows deletes detail days more than 30 days before the given day; the day exactly
        /// 30 back is kept because the comparison is strict.
        /// </summary>
        public const int RetentionDays = 30;
        /// <summary>
        /// TakeBatchIfDue hands over the batch no sooner than this many seconds after the previous
        /// take, unless forced or the clock went back.
        /// </summary>
        public const int FlushIntervalSeconds = 30;

        // Whether an inbound firewall block counts as an attempt the anonymous statistics record: internet only.
        internal static Func<string, bool> ExcludedAddressTest = null;   // self-test override (the computer's own addresses)
        internal static bool ForceRecording = false;                     // a self-test forces counting

        // caps of the in-memory batch
        internal static int MaxBatchAddresses = 20000;
        /// <summary>
        /// Per day; once the limit is reached, new port keys are skipped, but keys already present
        /// still count.
        /// </summary>
        internal static int MaxBatchPortKeys = 5000;
        /// <summary>
        /// Applied when a blocked_ips row is written and again when GetSummary merges days, so each
        /// address keeps only its six busiest port keys.
        /// </summary>
        internal static int MaxPortsPerAddress = 6;

        /// <summary>
        /// Guards pending and lastTaken; AddToBatch and TakeBatchIfDue both take it, and the
        /// self-test takes it to reset or read the batch.
        /// </summary>
        private static readonly object BatchLock = new object();
        /// <summary>
        /// Replaced rather than cleared on each take, so a taken batch can be written outside the
        /// lock while new hits go into a fresh one.
        /// </summary>
        private static PendingBatch pending = new PendingBatch();
        /// <summary>
        /// Set at type initialization, so the first unforced take is due FlushIntervalSeconds after
        /// that.
        /// </summary>
        private static DateTime lastTaken = DateTime.UtcNow;

        /// <summary>
        /// Keyed by port only, so a port maps to one name whatever the protocol; DescribeService
        /// adds the UDP marker itself.
        /// </summary>
        private static readonly Dictionary<int, string> ServiceNames = new Dictionary<int, string>
        {
            { 20, "FTP" }, { 21, "FTP" }, { 22, "SSH (remote login)" }, { 23, "Telnet" }, { 25, "Mail (SMTP)" },
            { 53, "DNS" }, { 80, "Web (HTTP)" }, { 81, "Web (HTTP)" }, { 110, "Mail (POP3)" }, { 111, "RPC (Unix)" },
            { 123, "Time (NTP)" }, { 135, "Windows RPC" }, { 137, "NetBIOS" }, { 138, "NetBIOS" }, { 139, "File sharing" },
            { 143, "Mail (IMAP)" }, { 161, "SNMP" }, { 389, "LDAP" }, { 443, "Web (HTTPS)" }, { 445, "File sharing" },
            { 465, "Mail (SMTP)" }, { 500, "VPN (IPsec)" }, { 587, "Mail (SMTP)" }, { 636, "LDAP" }, { 993, "Mail (IMAP)" },
            { 995, "Mail (POP3)" }, { 1080, "Proxy (SOCKS)" }, { 1194, "VPN (OpenVPN)" }, { 1433, "SQL Server" },
            { 1434, "SQL Server" }, { 1521, "Oracle database" }, { 1723, "VPN (PPTP)" }, { 1900, "UPnP" }, { 2049, "NFS" },
            { 2087, "cPanel" }, { 3306, "MySQL" }, { 3389, "Remote Desktop" }, { 4500, "VPN (IPsec)" },
            { 5060, "Internet telephony (SIP)" }, { 5061, "Internet telephony (SIP)" }, { 5353, "mDNS" },
            { 5432, "PostgreSQL" }, { 5800, "VNC remote control" }, { 5900, "VNC remote control" },
            { 5901, "VNC remote control" }, { 5902, "VNC remote control" }, { 5903, "VNC remote control" },
            { 5985, "Windows Remote Management" }, { 5986, "Windows Remote Management" }, { 6379, "Redis" },
            { 8080, "Web (HTTP)" }, { 8443, "Web (HTTPS)" }, { 8888, "Web (HTTP)" }, { 9200, "Elasticsearch" },
            { 11211, "Memcached" }, { 27017, "MongoDB" }, { 51820, "VPN (WireGuard)" }
        };

        // NOT a private address and NOT one of this computer's own addresses (or what the self-test override excludes).
        public static bool IsInternetAddress(string address)
        {
            // Placeholder sources from the log never count.
            if (string.IsNullOrEmpty(address) || address == "-" || address == "*")
                return false;
            // The canonical form feeds every later test and the override; a string that can't be
            // canonicalized is not counted.
            string canonical = App.NetworkInfo.CanonicalAddress(address);
            if (canonical == null)
                return false;
            if (App.NetworkInfo.IsPrivateAddress(canonical))
                return false;
            try
            {
                // In normal runs the loopback test from NetworkInfo decides; when
                // ExcludedAddressTest is set, it replaces that call entirely.
                if ((ExcludedAddressTest != null ? ExcludedAddressTest(canonical) : App.NetworkInfo.IsLoopbackAddress(canonical)))
                    return false;
            }
            catch
            {
                // The address test is advisory: better to count than to lose the event.
            }
            return true;
        }

        // Broadcast / multicast addresses (255.255.255.255, 224.0.0.251 mDNS, 239.255.255.250 SSDP, ff02::fb...) - a
        // destination that is never an inbound attempt.
        private static bool IsMulticastOrBroadcast(string address)
        {
            // A null address becomes an empty string before canonicalizing; anything that doesn't
            // parse is treated as not multicast, leaving the source test to decide.
            string canonical = App.NetworkInfo.CanonicalAddress(address ?? "");
            IPAddress parsed;
            if (canonical == null || !IPAddress.TryParse(canonical, out parsed))
                return false;
            if (parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                return parsed.GetAddressBytes()[0] >= 224;    // 224.0.0.0/4 + 240/4 + 255.255.255.255
            return parsed.IsIPv6Multicast;
        }

        public static bool IsCountedInboundBlock(WinFwView.FwEvent fwEvent)
        {
            if (fwEvent == null)
                return false;
            if (fwEvent.Kind != null || fwEvent.RawLine != null)     // IPsec / IKE / AuthIP negotiations don't count here
                return false;
            // Any action string other than Allowed passes, so Blocked and Dropped both count.
            if (fwEvent.Action == "Allowed" || fwEvent.Direction != "Inbound")
                return false;
            if (IsMulticastOrBroadcast(fwEvent.DstIp) || !IsInternetAddress(fwEvent.SrcIp))    // multicast / broadcast destination, or no internet source
                return false;
            return true;
        }

        // Offer one firewall line to the statistics. True = it counts; it goes into the batch only where this
        // process writes the history (or a self-test forces it).
        public static bool RecordIfCounted(WinFwView.FwEvent fwEvent)
        {
            if (!IsCountedInboundBlock(fwEvent))
                return false;
            // The pending counter moves for every counted event in every process, so the anonymous
            // statistics match what the page counts even where no batch is kept.
            App.Controls.BanStatistics.RecordInbound();
            if (HistoryStore.Writer || ForceRecording)
                AddToBatch(App.NetworkInfo.CanonicalAddress(fwEvent.SrcIp), fwEvent.Protocol, fwEvent.DstPort, DateTime.UtcNow);
            return true;
        }

        // Stored port key 'PROTO:PORT'; all ICMP variants share one key.
        internal static string BuildPortKey(string protocol, int port)
        {
            // Case and surrounding spaces are folded, so 'tcp ' and 'TCP' give the same key.
            string proto = (protocol ?? "").Trim().ToUpperInvariant();
            if (proto.Length == 0)
                proto = "?";
            if (proto == "ICMP" || proto == "ICMPV6" || proto == "IPV6-ICMP")
            {
                proto = "ICMP";
                port = 0;    // the log sometimes lists the ICMP type as port - same service whatever it is
            }
            // Negative ports clamp to 0. Example: ('udp', 161) gives 'UDP:161', and ('ICMPv6', 8)
            // gives 'ICMP:0'.
            return proto + ":" + Math.Max(0, port).ToString(CultureInfo.InvariantCulture);
        }

        // One inbound qualifying block. The day totals always count; per day the batch keeps up to MaxBatchPortKeys
        // port keys and MaxBatchAddresses addresses, with first / last seen and up to 64 port keys per address.
        internal static void AddToBatch(string address, string protocol, int port, DateTime when)
        {
            // An empty address is ignored entirely and does not even reach the day total.
            if (string.IsNullOrEmpty(address))
                return;
            // The day key comes from the event time, so a batch spanning midnight fills two days.
            string day = WebFilter.DateTimeConvert.FormatDate(when);
            string portKey = BuildPortKey(protocol, port);
            lock (BatchLock)
            {
                PendingBatch batch = pending;
                // TryGetValue leaves count at 0 for a new day, so the first hit stores 1.
                batch.TotalsByDay.TryGetValue(day, out long count);
                batch.TotalsByDay[day] = count + 1;

                Dictionary<string, long> dayPorts;
                if (!batch.PortsByDay.TryGetValue(day, out dayPorts))
                    batch.PortsByDay[day] = dayPorts = new Dictionary<string, long>();
                // An existing key always increments; a new key is added only while the day holds
                // fewer than MaxBatchPortKeys keys.
                if (dayPorts.TryGetValue(portKey, out count) || dayPorts.Count < MaxBatchPortKeys)
                    dayPorts[portKey] = count + 1;

                Dictionary<string, AddressHits> dayAddresses;
                if (!batch.AddressesByDay.TryGetValue(day, out dayAddresses))
                    batch.AddressesByDay[day] = dayAddresses = new Dictionary<string, AddressHits>(StringComparer.OrdinalIgnoreCase);
                AddressHits hits;
                if (!dayAddresses.TryGetValue(address, out hits))
                {
                    // The cap is tested after the day total and port counts are raised, so a
                    // refused address still shows in both.
                    if (dayAddresses.Count >= MaxBatchAddresses)
                        return;    // the total above still counts it
                    dayAddresses[address] = hits = new AddressHits { FirstSeen = when, LastSeen = when };
                }
                // Hits may arrive out of order, so first and last seen are widened rather than
                // overwritten.
                hits.HitCount++;
                if (when < hits.FirstSeen)
                    hits.FirstSeen = when;
                if (when > hits.LastSeen)
                    hits.LastSeen = when;
                if (hits.PortHits.TryGetValue(portKey, out count) || hits.PortHits.Count < 64)
                    hits.PortHits[portKey] = count + 1;
            }
        }

        // Hands over the pending batch when FlushIntervalSeconds have passed since the last take (or the clock went
        // back), or when forced. Null when nothing is due or the batch is empty, so nothing is written when nobody is blocked.
        internal static PendingBatch TakeBatchIfDue(DateTime now, bool force)
        {
            lock (BatchLock)
            {
                // Not due while under FlushIntervalSeconds since the last take and the clock has
                // not gone back. Example: with the last take at t, now at t + 25 s gives 25 < 30
                // and returns null; at t + 30 s the batch is taken; a now earlier than t is taken
                // at once.
                if (!force && (now - lastTaken).TotalSeconds < FlushIntervalSeconds && now >= lastTaken)
                    return null;
                // Moved even when the batch is empty, so the next check waits a full interval
                // again.
                lastTaken = now;
                if (pending.Empty)
                    return null;
                PendingBatch batch = pending;
                // The caller now owns the old batch, and later AddToBatch calls fill the new one.
                pending = new PendingBatch();
                return batch;
            }
        }

        internal static void CreateTables(WebFilter.SqliteDatabase db)
        {
            // The primary keys give one row per day and port, or per day and address, which the
            // INSERT OR IGNORE and INSERT OR REPLACE statements in FlushBatch rely on.
            db.Execute("CREATE TABLE IF NOT EXISTS blocked_ports(day TEXT NOT NULL, proto TEXT NOT NULL, port INTEGER NOT NULL, n INTEGER NOT NULL, PRIMARY KEY(day, proto, port))");
            db.Execute("CREATE TABLE IF NOT EXISTS blocked_ips(day TEXT NOT NULL, ip TEXT NOT NULL, n INTEGER NOT NULL, first TEXT, last TEXT, ports TEXT, PRIMARY KEY(day, ip))");
        }

        // The day and day+port totals go out with UPSERTs, and the per-address details merge with what the same day
        // already holds (restart mid-day, two flushes) under the caps (MaxPortsPerAddress ports per address; the
        // busiest MaxAddressesPerDay addresses and MaxPortsPerDay ports per day).
        internal static void FlushBatch(WebFilter.SqliteDatabase db, PendingBatch batch)
        {
            // Creating the detail tables first lets a flush land in a fresh database file.
            CreateTables(db);
            foreach (KeyValuePair<string, long> dayTotal in batch.TotalsByDay)
            {
                // Insert-if-missing then add acts as an upsert: a new day starts at 0, and an
                // existing one grows, e.g. 79 plus a batch of 3 gives 82.
                db.Execute("INSERT OR IGNORE INTO counters(day, name, n) VALUES(?,'inbound_blocked',0)", dayTotal.Key);
                db.Execute("UPDATE counters SET n = n + ? WHERE day=? AND name='inbound_blocked'",
                     new object[] { dayTotal.Value, dayTotal.Key });
            }

            foreach (KeyValuePair<string, Dictionary<string, long>> dayPorts in batch.PortsByDay)
            {
                foreach (KeyValuePair<string, long> portCount in dayPorts.Value)
                {
                    string protocol;
                    int port;
                    // Keys are split back into protocol and port to fill the separate columns;
                    // 'ICMP:0' becomes ICMP and 0.
                    SplitPortKey(portCount.Key, out protocol, out port);
                    db.Execute("INSERT OR IGNORE INTO blocked_ports(day, proto, port, n) VALUES(?,?,?,0)",
                         new object[] { dayPorts.Key, protocol, port });
                    db.Execute("UPDATE blocked_ports SET n = n + ? WHERE day=? AND proto=? AND port=?",
                         new object[] { portCount.Value, dayPorts.Key, protocol, port });
                }
                // Trimmed after the day's ports are written, so the cap applies to the merged day,
                // not only to this batch.
                TrimDay(db, "blocked_ports", dayPorts.Key, MaxPortsPerDay);
            }

            foreach (KeyValuePair<string, Dictionary<string, AddressHits>> dayAddresses in batch.AddressesByDay)
            {
                foreach (KeyValuePair<string, AddressHits> entry in dayAddresses.Value)
                {
                    AddressHits hits = entry.Value;
                    // A copy, so merging stored counts leaves the batch's own dictionary
                    // unchanged.
                    Dictionary<string, long> ports = new Dictionary<string, long>(hits.PortHits);
                    long total = hits.HitCount;
                    // Stamps become text before merging, and the comparisons below are ordinal
                    // string comparisons on that text.
                    string first = WebFilter.DateTimeConvert.FormatLocal(hits.FirstSeen), last = WebFilter.DateTimeConvert.FormatLocal(hits.LastSeen);
                    Dictionary<string, object> existing = db.Query("SELECT n, first, last, ports FROM blocked_ips WHERE day=? AND ip=?",
                                                         new object[] { dayAddresses.Key, entry.Key }).FirstOrDefault();
                    if (existing != null)
                    {
                        total += HistoryStore.ToLong(existing["n"]);
                        string storedFirst = Convert.ToString(existing["first"]), storedLast = Convert.ToString(existing["last"]);
                        // The earlier first-seen text wins, ignoring an empty stored value; the
                        // later last-seen text wins.
                        if (storedFirst.Length > 0 && string.CompareOrdinal(storedFirst, first) < 0)
                            first = storedFirst;
                        if (string.CompareOrdinal(storedLast, last) > 0)
                            last = storedLast;
                        // Stored per-port counts are added to the batch's, so a port seen in both
                        // flushes sums, e.g. a stored TCP:3389=50 stays 50 while a new TCP:22 gets
                        // 3.
                        foreach (KeyValuePair<string, long> stored in ParsePortCounts(Convert.ToString(existing["ports"])))
                        {
                            long count;
                            ports.TryGetValue(stored.Key, out count);
                            ports[stored.Key] = count + stored.Value;
                        }
                    }
                    // The row is replaced as a whole; its ports text keeps only the top
                    // MaxPortsPerAddress keys, so ports beyond those leave the text while n still
                    // counts their hits.
                    db.Execute("INSERT OR REPLACE INTO blocked_ips(day, ip, n, first, last, ports) VALUES(?,?,?,?,?,?)",
                         new object[] { dayAddresses.Key, entry.Key, total, first, last, FormatTopPorts(ports, MaxPortsPerAddress) });
                }
                // Trimmed once per day after all its addresses are merged, so the busiest across
                // both flushes survive.
                TrimDay(db, "blocked_ips", dayAddresses.Key, MaxAddressesPerDay);
            }
        }

        // Busiest rows survive; the rest of the day's detail rows are dropped, least-hit first (addresses: the
        // longest-quiet first among equals).
        private static void TrimDay(WebFilter.SqliteDatabase db, string table, string day, int max)
        {
            // The table name is one of the two fixed names FlushBatch passes and goes straight
            // into the SQL.
            long rows = HistoryStore.ToLong(db.QueryScalar("SELECT COUNT(*) FROM " + table + " WHERE day=?", day));
            if (rows <= max)
                return;
            string order = table == "blocked_ips" ? "n ASC, last ASC" : "n ASC";
            // Deletes exactly rows - max rows. Example: 2504 address rows with max 2000 removes
            // 504, lowest n first and, among equal n, the oldest last seen.
            db.Execute("DELETE FROM " + table + " WHERE rowid IN (SELECT rowid FROM " + table + " WHERE day=? ORDER BY " + order + " LIMIT ?)",
                 new object[] { day, rows - max });
        }

        // Day details older than RetentionDays days are deleted (the daily totals stay).
        internal static void PruneOldRows(WebFilter.SqliteDatabase db, DateTime now)
        {
            // Example: on day D the cutoff is D - 30 days; day keys are yyyy-MM-dd, so the string
            // comparison < orders them like dates.
            string cutoff = now.Date.AddDays(-RetentionDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            try
            {
                db.Execute("DELETE FROM blocked_ports WHERE day < ?", cutoff);
                db.Execute("DELETE FROM blocked_ips WHERE day < ?", cutoff);
            }
            catch
            {
                // Pruning is best effort
            }
        }

        internal static void SplitPortKey(string key, out string protocol, out int port)
        {
            // The last colon splits, so the protocol part may itself contain colons; a key without
            // a colon, or starting with one, becomes the protocol with port 0.
            int colon = (key ?? "").LastIndexOf(':');
            protocol = colon > 0 ? key.Substring(0, colon) : (key ?? "?");
            port = 0;
            // A non-numeric port leaves 0, because TryParse sets its out value to 0 on failure.
            if (colon > 0)
                int.TryParse(key.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out port);
        }

        internal static string FormatTopPorts(Dictionary<string, long> ports, int max)
        {
            // Sorted by count descending, ties by key in ordinal order, so the same counts always
            // give the same text; e.g. {TCP:445=7, TCP:3389=50} gives 'TCP:3389=50,TCP:445=7'.
            return string.Join(",", ports.OrderByDescending(pair => pair.Value)
                                      .ThenBy(pair => pair.Key, StringComparer.Ordinal)
                                      .Take(max)
                                      .Select(pair => pair.Key + "=" + pair.Value.ToString(CultureInfo.InvariantCulture))
                                      .ToArray());
        }

        internal static List<KeyValuePair<string, long>> ParsePortCounts(string text)
        {
            List<KeyValuePair<string, long>> result = new List<KeyValuePair<string, long>>();
            // Null or empty text gives an empty list.
            foreach (string item in (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the last '='; an item with no key or a non-numeric count is skipped,
                // so a damaged item costs only itself.
                int equals = item.LastIndexOf('=');
                if (equals > 0 && long.TryParse(item.Substring(equals + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out long count))
                    result.Add(new KeyValuePair<string, long>(item.Substring(0, equals), count));
            }
            return result;
        }

        // Plain name of a service: ICMP is "Ping (ICMP)", common ports come from ServiceNames, the rest from the
        // port label; null when the port is unknown.
        public static string ServiceNameFor(string protocol, int port)
        {
            string proto = (protocol ?? "").ToUpperInvariant();
            if (proto == "ICMP" || proto == "ICMPV6")
                return "Ping (ICMP)";
            // Looked up by port alone, so TCP 161 and UDP 161 both give SNMP.
            if (ServiceNames.TryGetValue(port, out string name))
                return name;
            // Falls back to the text after the first space of PortLabel; with no space past the
            // first character the result is null.
            string label = WinFwView.ProtectionEngine.PortLabel(port);
            int space = label.IndexOf(' ');
            return space > 0 ? label.Substring(space + 1) : null;
        }

        public static string DescribeService(string protocol, int port)
        {
            string proto = (protocol ?? "").ToUpperInvariant();
            string name = ServiceNameFor(protocol, port);
            // ICMP returns its name unchanged, 'Ping (ICMP)', with no port.
            if (proto == "ICMP" || proto == "ICMPV6")
                return name;
            // A zero port outside ICMP names the protocol instead: ('UDP', 0) gives 'UDP packets',
            // and '?' or an empty protocol gives 'Other packets'.
            if (port <= 0)
                return (proto.Length > 0 && proto != "?" ? proto : "Other") + " packets";
            // Only UDP is marked, so 'Remote Desktop (3389)' shows the bare number while 'SNMP
            // (UDP 161)' names the protocol.
            bool udp = proto == "UDP";
            if (name == null)
                return (udp ? "UDP port " : "Port ") + port.ToString(CultureInfo.InvariantCulture);
            return name + " (" + (udp ? "UDP " : "") + port.ToString(CultureInfo.InvariantCulture) + ")";
        }

        // Stored key 'PROTO:PORT' -> "Remote Desktop (3389)".
        internal static string DescribePortKey(string key)
        {
            SplitPortKey(key, out string protocol, out int port);
            return DescribeService(protocol, port);
        }

        // ----------------------------------------------------------------- reader --

        // Day key as stored: yyyy-MM-dd.
        private static string FormatDay(DateTime day)
        {
            return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static PeriodSummary GetSummary(DateTime from, DateTime to)
        {
            // Both ends are cut to their dates, and the queries include both end days.
            PeriodSummary summary = new PeriodSummary { From = from.Date, To = to.Date };
            string fromDay = FormatDay(summary.From);
            string toDay = FormatDay(summary.To);
            try
            {
                // A missing library or database file returns an empty summary with Error set,
                // rather than throwing.
                if (!HistoryStore.Available || !File.Exists(HistoryStore.DbFile))
                {
                    summary.Error = HistoryStore.Available ? "no history yet" : HistoryStore.StatusMessage;
                    return summary;
                }
                // The total comes from the day counters, which trimming and pruning never touch,
                // so it still counts everyone.
                summary.TotalBlocked = HistoryStore.ToLong(HistoryStore.Query("SELECT SUM(n) AS n FROM counters WHERE name='inbound_blocked' AND day>=? AND day<=?", fromDay, toDay)
                                                       .Select(r => r["n"]).FirstOrDefault());
                // Ports of every day in the range are summed per protocol and port, busiest first.
                foreach (Dictionary<string, object> row in HistoryStore.Query("SELECT proto, port, SUM(n) AS n FROM blocked_ports WHERE day>=? AND day<=? GROUP BY proto, port ORDER BY SUM(n) DESC", fromDay, toDay))
                {
                    summary.ServiceBreakdown.Add(new ServiceTotal
                    {
                        Protocol = Convert.ToString(row["proto"]),
                        Port = (int)HistoryStore.ToLong(row["port"]),
                        Total = HistoryStore.ToLong(row["n"])
                    });
                }
                // DetailedCount is what the detail rows account for; it falls short of the total
                // when ports were trimmed or days predate details.
                summary.DetailedCount = summary.ServiceBreakdown.Sum(service => service.Total);

                Dictionary<string, AddressSummary> addresses = new Dictionary<string, AddressSummary>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, Dictionary<string, long>> portsByAddress = new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);
                // One row per address and day; an address seen on several days is merged into one
                // entry here.
                foreach (Dictionary<string, object> row in HistoryStore.Query("SELECT ip, n, first, last, ports FROM blocked_ips WHERE day>=? AND day<=?", fromDay, toDay))
                {
                    string ip = Convert.ToString(row["ip"]);
                    DateTime first = ParseUtcStamp(row["first"]);
                    DateTime last = ParseUtcStamp(row["last"]);
                    AddressSummary address;
                    if (!addresses.TryGetValue(ip, out address))
                    {
                        addresses[ip] = address = new AddressSummary { Address = ip, FirstSeen = first, LastSeen = last };
                        portsByAddress[ip] = new Dictionary<string, long>();
                    }
                    address.TotalHits += HistoryStore.ToLong(row["n"]);
                    // A missing or unparsable first stamp becomes MinValue and is skipped, so it
                    // can never become the earliest time.
                    if (first != DateTime.MinValue && (address.FirstSeen == DateTime.MinValue || first < address.FirstSeen))
                        address.FirstSeen = first;
                    if (last > address.LastSeen)
                        address.LastSeen = last;
                    foreach (KeyValuePair<string, long> portCount in ParsePortCounts(Convert.ToString(row["ports"])))
                    {
                        long count;
                        portsByAddress[ip].TryGetValue(portCount.Key, out count);
                        portsByAddress[ip][portCount.Key] = count + portCount.Value;
                    }
                }
                foreach (AddressSummary address in addresses.Values)
                {
                    // Only the MaxPortsPerAddress busiest merged ports are kept, in the same order
                    // FormatTopPorts uses.
                    address.PortCounts = portsByAddress[address.Address].OrderByDescending(pair => pair.Value)
                                                                       .ThenBy(pair => pair.Key, StringComparer.Ordinal)
                                                                       .Take(MaxPortsPerAddress)
                                                                       .ToList();
                }
                // Ordered by hits, then by latest last seen, so among equals the most recently
                // heard address comes first.
                summary.TopAddresses = addresses.Values.OrderByDescending(entry => entry.TotalHits)
                                                       .ThenByDescending(entry => entry.LastSeen)
                                                       .ToList();
                // A day holding MaxAddressesPerDay address rows may have lost some to TrimDay;
                // this flag drives the '+' in DescribeAddressCount.
                summary.HasCappedDay = HistoryStore.Query("SELECT day FROM blocked_ips WHERE day>=? AND day<=? GROUP BY day HAVING COUNT(*)>=?", fromDay, toDay, MaxAddressesPerDay).Count > 0;
                // Taken over the whole table, not only the range, and an empty string when no
                // detail day exists.
                summary.DetailsSince = Convert.ToString(HistoryStore.Query("SELECT MIN(day) AS d FROM blocked_ports").Select(r => r["d"]).FirstOrDefault()) ?? "";
            }
            catch (Exception ex)
            {
                summary.Error = ex.Message;
            }
            // The total never shows less than the details add up to, even if the counters query
            // failed or returned less.
            if (summary.TotalBlocked < summary.DetailedCount)
                summary.TotalBlocked = summary.DetailedCount;
            return summary;
        }

        private static DateTime ParseUtcStamp(object value)
        {
            DateTime parsed;
            // Only the exact 'yyyy-MM-dd HH:mm:ss' form parses and is marked UTC; anything else
            // becomes MinValue.
            return DateTime.TryParseExact(Convert.ToString(value), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
                ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                : DateTime.MinValue;
        }

        // The day's most-tried service for the overview card; null when nothing is recorded.
        public static string GetTopServiceOfDay(DateTime day, out long count)
        {
            count = 0;
            try
            {
                // Reads the single busiest port row of that day; once a day is pruned it has no
                // rows and gives null.
                Dictionary<string, object> row = HistoryStore.Query("SELECT proto, port, n FROM blocked_ports WHERE day=? ORDER BY n DESC LIMIT 1", FormatDay(day)).FirstOrDefault();
                if (row == null)
                    return null;
                count = HistoryStore.ToLong(row["n"]);
                return DescribeService(Convert.ToString(row["proto"]), (int)HistoryStore.ToLong(row["port"]));
            }
            catch
            {
                // A query error gives null, just like an empty day.
                return null;
            }
        }

        public static string DescribePeriod(PeriodSummary summary)
        {
            // Both single-day names are compared against today's date at call time.
            if (summary.OneDay)
                return summary.From == DateTime.Today ? "today" : summary.From == DateTime.Today.AddDays(-1) ? "yesterday" : "on " + FormatDay(summary.From);
            // Example: From = today - 6 and To = today gives 6 + 1 = 7, 'in the last 7 days'; a
            // range not ending today names both days.
            return summary.To == DateTime.Today
                ? "in the last " + ((int)(summary.To - summary.From).TotalDays + 1) + " days"
                : "from " + FormatDay(summary.From) + " to " + FormatDay(summary.To);
        }

        public static string DescribeAddressCount(PeriodSummary summary)
        {
            // Example: 1 address on uncapped days gives '1 address'; with a capped day the '+' is
            // added and the plural 'addresses' is forced.
            return summary.TopAddresses.Count.ToString("N0") + (summary.HasCappedDay ? "+" : "") + " address"
                   + (summary.TopAddresses.Count != 1 || summary.HasCappedDay ? "es" : "");
        }

        public static string BuildSummaryText(PeriodSummary summary)
        {
            string period = DescribePeriod(summary);
            // Four texts, tried in order: nothing counted, a total with no details, details
            // covering only part of the period, and the full case.
            if (summary.TotalBlocked == 0)
                return "Nothing from the internet was blocked " + period + ". Devices in your own network (printers, TVs, phones) are never counted.";
            if (summary.DetailedCount == 0)
                return summary.TotalBlocked.ToString("N0") + " blocked connection attempt" + (summary.TotalBlocked == 1 ? " was" : "s were")
                       + " counted " + period
                       + " by an older Quametix version - it also counted devices in your own network. From now on only attempts from the internet are counted, with what was tried and by whom.";
            // Example: a total of 100 with 60 detailed gives '60 attempts ... since the update',
            // followed by 'Another 40 were counted earlier'.
            if (IsDetailsPartial(summary))
                return summary.DetailedCount.ToString("N0") + " attempt" + (summary.DetailedCount == 1 ? "" : "s")
                       + " from the internet " + (summary.DetailedCount == 1 ? "was" : "were") + " blocked since the update"
                       + (summary.TopAddresses.Count > 0 ? " from " + DescribeAddressCount(summary) : "")
                       + " - mostly bots knocking on closed doors; nothing got in. Another "
                       + (summary.TotalBlocked - summary.DetailedCount).ToString("N0")
                       + " were counted earlier by the older Quametix version, which also counted devices in your own network - no details for those.";
            return summary.TotalBlocked.ToString("N0") + " attempt" + (summary.TotalBlocked == 1 ? "" : "s")
                   + " from the internet " + (summary.TotalBlocked == 1 ? "was" : "were") + " blocked " + period
                   + (summary.TopAddresses.Count > 0 ? " from " + DescribeAddressCount(summary) : "")
                   + " - mostly bots that knock on every computer on the internet, looking for an open door. The firewall kept the doors closed: nothing got in.";
        }

        // Part of the period lies before details were recorded.
        public static bool IsDetailsPartial(PeriodSummary summary)
        {
            // All four must hold: totals exceed details, details exist, a first detail day is
            // known, and the period starts on or before it. Example: a period starting seven days
            // ago with details since three days ago is partial.
            return summary.TotalBlocked > summary.DetailedCount && summary.DetailedCount > 0 && summary.DetailsSince.Length > 0
                   && string.CompareOrdinal(summary.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), summary.DetailsSince) <= 0;
        }

        public static string FormatPercent(long part, long total)
        {
            // A zero or negative total gives an empty string instead of dividing by zero.
            if (total <= 0)
                return "";
            // The integer percent is rounded down: 50 of 79 gives 5000 / 79 = 63 %, and a part
            // under one percent, such as 1 of 6682, gives '< 1 %'.
            return part * 100 >= total ? (part * 100 / total).ToString(CultureInfo.InvariantCulture) + " %" : "< 1 %";
        }

        public static string FormatPortBreakdown(AddressSummary address)
        {
            // Counts appear only when an address tried more than one port: 'Remote Desktop (3389)
            // 50x, File sharing (445) 7x', otherwise just 'Remote Desktop (3389)'.
            return string.Join(", ", address.PortCounts
                .Select(pair => DescribePortKey(pair.Key) + (address.PortCounts.Count > 1 ? " " + pair.Value.ToString("N0") + "x" : ""))
                .ToArray());
        }

        // Text for the AI assistant: totals, what is and isn't counted, services and the top addresses.
        public static string BuildReport(PeriodSummary summary, int maxAddresses, bool lookupOwners)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("Blocked " + DescribePeriod(summary) + " ("
                            + (summary.OneDay ? FormatDay(summary.From) : FormatDay(summary.From) + " .. " + FormatDay(summary.To))
                            + ", local calendar days): " + summary.TotalBlocked.ToString("N0")
                            + " connection attempts FROM THE INTERNET were blocked by the firewall"
                            + (summary.TopAddresses.Count > 0 ? ", from " + DescribeAddressCount(summary) : "")
                            + ". Nothing got in - blocked means the door stayed closed.");
            text.AppendLine("Counted: blocked inbound attempts whose source is an internet address. NOT counted: your LAN / private / VPN-range addresses, loopback, link-local, multicast and broadcast (printers, TVs, SSDP) and this computer's own addresses. Details (by service, per address) are kept "
                            + RetentionDays + " days"
                            + (summary.DetailsSince.Length > 0 ? ", recorded since " + summary.DetailsSince : ", none recorded yet")
                            + "; at most " + MaxAddressesPerDay.ToString("N0") + " addresses a day (the busiest).");
            // Error starts as an empty string, so a summary without an error adds nothing here.
            if (summary.Error.Length > 0)
                text.AppendLine("Note: " + summary.Error);
            if (summary.TotalBlocked > 0 && summary.DetailedCount == 0)
                text.AppendLine("No details for this period (recorded by an older Quametix version, or not yet written - the protection service writes them every " + FlushIntervalSeconds + " s).");
            if (summary.ServiceBreakdown.Count > 0)
            {
                // At most 25 services are listed, each with its share of the full total rather
                // than the detailed count.
                text.AppendLine("By service (attempts, share): "
                                + string.Join(", ", summary.ServiceBreakdown.Take(25)
                                    .Select(service => service.Text + " " + service.Total.ToString("N0") + " (" + FormatPercent(service.Total, summary.TotalBlocked) + ")")
                                    .ToArray())
                                + (summary.ServiceBreakdown.Count > 25 ? ", ... " + (summary.ServiceBreakdown.Count - 25) + " more ports" : ""));
                // Explains the gap between total and details whenever one exists.
                if (summary.TotalBlocked > summary.DetailedCount)
                    text.AppendLine("Without details: " + (summary.TotalBlocked - summary.DetailedCount).ToString("N0")
                                    + " (beyond the per-day limit of " + MaxPortsPerDay + " ports, or from before details were recorded).");
            }
            if (summary.TopAddresses.Count > 0)
            {
                text.AppendLine("Top addresses (address | owner, country | attempts | services tried | first - last seen, local time):");
                // At least one address is listed even when maxAddresses is 0 or less.
                foreach (AddressSummary address in summary.TopAddresses.Take(Math.Max(1, maxAddresses)))
                {
                    // Lookups are written back into the AddressSummary, so a second report over
                    // the same summary skips addresses that already have an owner.
                    if (lookupOwners && address.Owner.Length == 0)
                    {
                        address.Owner = WinFwView.Whois.Owner(address.Address);
                        address.Country = WinFwView.Whois.Country(address.Address);
                    }
                    string owner = address.Owner + (address.Country.Length > 0 ? (address.Owner.Length > 0 ? ", " : "") + address.Country : "");
                    text.AppendLine("  " + address.Address + " | " + (owner.Length > 0 ? owner : "-") + " | " + address.TotalHits.ToString("N0")
                                    + " | " + FormatPortBreakdown(address) + " | " + FormatLocalStamp(address.FirstSeen) + " - " + FormatLocalStamp(address.LastSeen));
                }
                if (summary.TopAddresses.Count > maxAddresses)
                    text.AppendLine("  ... " + (summary.TopAddresses.Count - maxAddresses).ToString("N0") + " more addresses");
                // Counts over every address in the summary, not only the listed ones; an address
                // with one or two port keys counts as background scanning.
                int scanners = summary.TopAddresses.Count(entry => entry.PortCounts.Count <= 2);
                text.AppendLine(scanners.ToString("N0") + " of " + summary.TopAddresses.Count.ToString("N0")
                                + " addresses tried only 1-2 services: normal internet background scanning by bots, not a targeted attack. Only an address that keeps hammering one service you really run (e.g. Remote Desktop forwarded by the router), port scans (recent_port_scans) or failed logins (recent_failed_logins) deserve the word 'attack'.");
            }
            return text.ToString();
        }

        private static string FormatLocalStamp(DateTime utc)
        {
            // MinValue marks a missing or unparsable stamp.
            if (utc == DateTime.MinValue)
                return "-";
            DateTime local = utc.ToLocalTime();
            // Today's stamps show only the time; other days show month, day and time.
            return local.ToString(local.Date == DateTime.Today ? "HH:mm" : "MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One address's hits within one day of the batch; AddToBatch caps its port keys at 64.
        /// </summary>
        internal sealed class AddressHits
        {
            public long HitCount;
            public DateTime FirstSeen;
            public DateTime LastSeen;
            public readonly Dictionary<string, long> PortHits = new Dictionary<string, long>();
        }

        /// <summary>
        /// Three maps keyed by day text, filled by AddToBatch under BatchLock and handed whole to
        /// FlushBatch.
        /// </summary>
        internal sealed class PendingBatch
        {
            public bool Empty
            {
                // Every accepted hit adds to TotalsByDay, so an empty map means no hits at all.
                get { return TotalsByDay.Count == 0; }
            }

            public readonly Dictionary<string, long> TotalsByDay = new Dictionary<string, long>();
            public readonly Dictionary<string, Dictionary<string, long>> PortsByDay = new Dictionary<string, Dictionary<string, long>>();
            public readonly Dictionary<string, Dictionary<string, AddressHits>> AddressesByDay = new Dictionary<string, Dictionary<string, AddressHits>>();
        }

        internal sealed class ServiceTotal
        {
            public int Port;
            public long Total;

            /// <summary>
            /// Computed on each read, so the wording follows DescribeService and ServiceNames at
            /// call time.
            /// </summary>
            public string Text
            {
                get { return DescribeService(Protocol, Port); }
            }

            public string Key
            {
                get { return BuildPortKey(Protocol, Port); }
            }

            public string Protocol = "";
        }

        /// <summary>
        /// One address merged over the summary's days; Owner and Country stay empty until
        /// BuildReport looks them up.
        /// </summary>
        internal sealed class AddressSummary
        {
            public long TotalHits;
            public DateTime FirstSeen;
            public DateTime LastSeen;
            public string Address = "";
            public List<KeyValuePair<string, long>> PortCounts = new List<KeyValuePair<string, long>>();
            public string Owner = "";
            public string Country = "";
        }

        /// <summary>
        /// Result of GetSummary; lists and strings start empty, so callers can read them even when
        /// Error is set.
        /// </summary>
        internal sealed class PeriodSummary
        {
            public DateTime From;
            public DateTime To;
            public long TotalBlocked;
            public long DetailedCount;
            public bool HasCappedDay;

            public bool OneDay
            {
                get { return From.Date == To.Date; }
            }

            public List<ServiceTotal> ServiceBreakdown = new List<ServiceTotal>();
            public List<AddressSummary> TopAddresses = new List<AddressSummary>();
            public string DetailsSince = "";
            public string Error = "";
        }
    }
}
