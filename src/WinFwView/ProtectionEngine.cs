/*
 * Watches firewall events to spot and answer hostile inbound traffic: it counts blocked probes per
 * source to report port scans, trap-port hits and repeated knocking, counts allowed inbound TCP
 * connections to ban floods, and keeps a rolling hour of probes for summaries. Observe is the
 * single entry point, routing allowed traffic to flood and outbound bookkeeping and blocked
 * traffic to scan detection. The detectors share per-source dictionaries under one lock, and every
 * reported scan is appended to a tab-separated history file that is read at construction and
 * compacted as it grows. StartTamper and StartLogins start the other watchers and wire their
 * events into history recording and the public events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    // The always-on protection layer: turns detected port scans into automatic bans and
    // keeps the recent history that the interface shows. Running here, inside the
    // administrator process, means protection works with no window open at all.
    public class ProtectionEngine : IEngine
    {
        // History of recent scans. Thousands can accumulate over months, so the store
        // is kept lean: one short tab-separated line per scan, compacted past a limit.
        static readonly string scanFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix", "scans.tsv");
        // Scans kept in memory and on disk; the file is rewritten once it holds more lines than compactAt.
        const int keepScans = 20000;
        /// <summary>
        /// Example: once appends push the file past 25000 lines, Save rewrites it with the at most
        /// 20000 scans held in memory.
        /// </summary>
        const int compactAt = 25000;

        /// <summary>
        /// Used only by PortLabel to add a service name to a port number, so 3389 is shown as "3389
        /// RDP" and an unlisted port as just its number.
        /// </summary>
        static readonly Dictionary<int, string> portNames = new Dictionary<int, string>
        {
            { 21, "FTP" }, { 22, "SSH" }, { 23, "Telnet" }, { 25, "SMTP" }, { 53, "DNS" }, { 80, "HTTP" },
            { 110, "POP3" }, { 123, "NTP" }, { 135, "RPC" }, { 137, "NetBIOS" }, { 139, "NetBIOS" }, { 143, "IMAP" },
            { 161, "SNMP" }, { 389, "LDAP" }, { 443, "HTTPS" }, { 445, "SMB" }, { 465, "SMTPS" }, { 587, "SMTP-sub" },
            { 993, "IMAPS" }, { 995, "POP3S" }, { 1080, "SOCKS" }, { 1433, "MS SQL" }, { 1521, "Oracle" }, { 1723, "PPTP" },
            { 2087, "cPanel" }, { 3306, "MySQL" }, { 3389, "RDP" }, { 5060, "SIP" }, { 5061, "SIP-TLS" }, { 5432, "PostgreSQL" },
            { 5900, "VNC" }, { 5985, "WinRM" }, { 5986, "WinRM" }, { 6379, "Redis" }, { 8080, "HTTP-alt" }, { 8443, "HTTPS-alt" },
            { 8888, "HTTP-alt" }, { 9200, "Elasticsearch" }, { 11211, "Memcached" }, { 27017, "MongoDB" }
        };

        /// <summary>
        /// Guards every per-source collection below, the scan list and the lan alarm times; the
        /// summary methods copy under it and then work lock-free.
        /// </summary>
        readonly object scanLock = new object();
        /// <summary>
        /// Serializes file appends with compaction, so no line is appended while Save rewrites the
        /// file.
        /// </summary>
        readonly object fileLock = new object();
        /// <summary>
        /// One counting window per source, keyed by NetworkInfo.ToBanRange of the address; a window
        /// restarts once the source is silent for longer than the scan gap.
        /// </summary>
        readonly Dictionary<string, SourceState> sessions = new Dictionary<string, SourceState>();
        /// <summary>
        /// Rolling record of blocked inbound probes for the summary methods, trimmed to the last 60
        /// minutes and at most 100000 entries.
        /// </summary>
        readonly Queue<ProbeRecord> probes = new Queue<ProbeRecord>();
        /// <summary>
        /// Time of the last outbound contact per ban range; a range contacted within 30 minutes is
        /// skipped by scan and knock detection.
        /// </summary>
        readonly Dictionary<string, DateTime> lastTalk = new Dictionary<string, DateTime>();
        /// <summary>
        /// Reported scans, oldest first, trimmed from the front to keepScans.
        /// </summary>
        readonly List<ScanInfo> scans = new List<ScanInfo>();
        /// <summary>
        /// Passed with lanScans to KnockSelfTest.Evaluate; both are emptied by ForgetSessions and
        /// pruned per address by Forget.
        /// </summary>
        readonly RateLimiter guardScans = new RateLimiter();
        readonly HitCounter lanScans = new HitCounter();
        /// <summary>
        /// Failures of the last 24 hours restored by StartLogins for display.
        /// </summary>
        public List<LoginFailure> RestoredLogins = new List<LoginFailure>();
        /// <summary>
        /// Last alarm time per LAN address, keyed by the raw address rather than its ban range, so
        /// each LAN computer is alarmed at most once every 6 hours.
        /// </summary>
        readonly Dictionary<string, DateTime> lanAlarms = new Dictionary<string, DateTime>();
        /// <summary>
        /// Times of allowed inbound TCP connections per ban range within the last 60 seconds, read
        /// by CheckFlood.
        /// </summary>
        readonly Dictionary<string, Queue<DateTime>> knockByHost = new Dictionary<string, Queue<DateTime>>(StringComparer.OrdinalIgnoreCase);
        readonly BanStore bans;
        readonly bool canBan;
        /// <summary>
        /// Counts every line in the file, including ones Load skipped, so compaction also removes
        /// expired and malformed lines.
        /// </summary>
        int scanLines;  // lines in the disk file (for compaction)

        /// <summary>
        /// Raised after a scan or knock is stored; exceptions from handlers are swallowed so one
        /// subscriber cannot stop detection.
        /// </summary>
        public event Action<ScanInfo> ScanDetected;
        public event Action<LoginFailure> LoginFailed;
        public event Action<FirewallChange> FirewallChanged;

        // This engine always works on the local machine.
        public bool IsRemote { get { return false; } }
        /// <summary>
        /// Empty until StartLogins has created the login guard.
        /// </summary>
        public List<string> WebStatus { get { return Logins != null ? Logins.WebStatus : new List<string>(); } }

        public LoginGuard Logins { get; private set; }
        internal FirewallWatcher Tamper { get; private set; }
        public DateTime Started { get; private set; }

        /// <summary>
        /// Loads the stored scan history at once, so RecentScans has data before any event arrives.
        /// </summary>
        public ProtectionEngine(BanStore bans, bool canBan)
        {
            this.bans = bans;
            this.canBan = canBan;
            Started = DateTime.UtcNow;
            Load();
        }

        /// <summary>
        /// Starts the firewall-change watcher and the other monitors and wires history recording.
        /// Logins.Failed gets RecordLogin only when StartLogins ran before this call;
        /// Tamper.Changed fires Notify, the whitelist refresh and AppendChange in that order.
        /// </summary>
        public void StartTamper(Action<string> log)
        {
            Tamper = new FirewallWatcher(log);
            Tamper.Changed += Notify;
            Tamper.StartTimer();
            UnderAttackMode.Start(log);
            ClickFixDetector.LogSink = log;
            ClickFixDetector.Start();
            ScriptResolver.HookStartedEvents();
            if (log != null) ProcessStartWatcher.OnStatus = log;
            ProcessStartWatcher.StartWatching();
            UninstallProtection.StartGuard(log);
            TrafficMonitor.Start(log);
            DnsPhishMonitor.StartMonitoring(log);
            WatchService.Start(log, BlockedHost);
            Tamper.Changed += ch => WatchService.RequestWhitelistRefresh();
            IncidentForwarder.StartRetryTimer(log);
            IncidentStore.StartAutoClose(log);
            HistoryStore.SetLogSink(log);
            ScanDetected += RecordScan;
            if (Logins != null) Logins.Failed += RecordLogin;
            Tamper.Changed += AppendChange;
        }

        /// <summary>
        /// Creates the login guard, restores the last 24 hours of failures for display and runs the
        /// guard on its own background thread; a failed history read is logged and startup
        /// continues.
        /// </summary>
        public void StartLogins(Action<string> log)
        {
            Logins = new LoginGuard(bans, canBan, log);
            try
            {
                RestoredLogins = Logins.LoadHistory(24);
                if (RestoredLogins.Count > 0 && log != null)
                    log("failed-login history: " + RestoredLogins.Count + " failures of the last 24 h shown again (display only - ban counters start fresh)");
            }
            catch (Exception ex)
            {
                if (log != null) log("failed-login history not read: " + ex.Message);
            }
            // Subscribed before the thread starts, so LoginFailed subscribers see the first
            // failure too.
            Logins.Failed += Forward;
            // A background thread does not keep the process alive on exit.
            var thread = new Thread(RunLogins) { IsBackground = true, Name = "Quametix logins" };
            thread.Start();
        }

        void RunLogins()
        {
            // Any exception from the guard ends the thread silently; login watching then stops
            // without a log entry.
            try { Logins.Start(); }
            catch { }
        }

        // Reads the scans of the last 30 days. Lines from older versions without the
        // knock fields are read with defaults; a legacy or oversized file is rewritten.
        void Load()
        {
            // Any error leaves the history as loaded so far and is swallowed, so a bad file cannot
            // stop construction.
            try
            {
                if (!System.IO.File.Exists(scanFile)) return;
                var cutoff = System.DateTime.UtcNow.AddDays(-30);

                var kept = new List<ScanInfo>();
                var total = 0;
                bool legacy = false;
                foreach (var line in System.IO.File.ReadAllLines(scanFile))
                {
                    total++;
                    var p = line.Split('\t');
                    // Lines with fewer than nine fields are skipped; nine or ten fields mean the
                    // older layout without knock and attempt fields.
                    if (p.Length < 9) continue;

                    // A "u" prefix marks UTC ticks; older lines hold local time and are converted.
                    bool utc = p[0].StartsWith("u");
                    if (!utc) legacy = true;
                    long ticks;
                    // Ticks that fail to parse or lie outside the DateTime range are skipped
                    // rather than throwing.
                    if (!long.TryParse(utc ? p[0].Substring(1) : p[0],
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)
                        || ticks <= 0 || ticks >= DateTime.MaxValue.Ticks)
                        continue;

                    // Legacy local-time ticks are converted to UTC, with ambiguous times resolved
                    // by DateTimeConvert.
                    var when = utc ? new System.DateTime(ticks, DateTimeKind.Utc)
                                 : DateTimeConvert.ToUtcAmbiguous(new System.DateTime(ticks), false);
                    // Keeps only scans from the last 30 days, and drops entries more than a day in
                    // the future, such as ones written under a wrong clock.
                    if (when <= cutoff || when > System.DateTime.UtcNow.AddDays(1)) continue;

                    // An unparsable port count becomes 0 instead of dropping the line.
                    int ports; int.TryParse(p[2], out ports);
                    // Older lines have no attempt count.
                    int attempts = 0;
                    // The attempt count is read only from the eleven-field layout that Line
                    // writes.
                    if (p.Length >= 11) int.TryParse(p[10], out attempts);
                    kept.Add(new ScanInfo {
                        Utc = when, Ip = p[1], Ports = ports, Slow = p[3] == "1",
                        Duration = p[4], Action = p[5], Banned = p[6] == "1",
                        PortList = p[7], Trap = p[8] == "1",
                        Knock = p.Length >= 11 && p[9] == "1", Attempts = attempts
                    });
                }
                // The file is chronological, so dropping from the front keeps the newest 20000
                // entries.
                if (kept.Count > keepScans) kept.RemoveRange(0, kept.Count - keepScans);

                lock (scanLock) { scans.Clear(); scans.AddRange(kept); }
                // Example: 23000 lines with 20500 valid leaves 20000 kept; 23000 exceeds 20000 +
                // 2000, so the file is rewritten.
                scanLines = total;
                // Rewritten when more than 2000 lines would be dropped or any line used local
                // time, so later loads see only UTC lines.
                if (total > kept.Count + 2000 || legacy) Save();
            }
            catch { }
        }

        // Writes the retained scan list to a temporary file and swaps it in.
        void Save()
        {
            List<ScanInfo> copy;
            try
            {
                // Copies under the lock so the slow disk write does not block detection.
                lock (scanLock) { copy = scans.ToList(); }
                // Writes to a temporary file first, so a failed write leaves the old file intact;
                // between Delete and Move no history file exists.
                var path = scanFile + ".tmp";
                System.IO.File.WriteAllLines(path, copy.Select(Line).ToArray());
                if (System.IO.File.Exists(scanFile)) System.IO.File.Delete(scanFile);
                System.IO.File.Move(path, scanFile);
                // On any failure scanLines stays unchanged, so the next Append past compactAt
                // tries again.
                scanLines = copy.Count;
            }
            catch { }
        }

        void Append(ScanInfo s)
        {
            // The in-memory list is trimmed here independently of the file, which is trimmed only
            // by Save.
            lock (scanLock)
            {
                scans.Add(s);
                if (scans.Count > keepScans) scans.RemoveRange(0, scans.Count - keepScans);
            }
            lock (fileLock)
            {
                try
                {
                    System.IO.File.AppendAllText(scanFile, Line(s) + "\r\n");
                    scanLines++;
                }
                catch { }
                // Compaction runs inside fileLock, after the line was written, so the rewrite
                // includes the new scan via the scans list.
                if (scanLines > compactAt) Save();
            }
        }

        /// <summary>
        /// Tabs and line breaks would split a field or a record, so they become spaces; null
        /// becomes an empty field.
        /// </summary>
        static string San(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        /// <summary>
        /// Field order is UTC ticks with a "u" prefix, address, port count, slow, duration, action,
        /// banned, port list, trap, knock, attempts, matching the indexes Load reads.
        /// </summary>
        static string Line(ScanInfo s)
        {
            return "u" + s.Utc.Ticks.ToString(CultureInfo.InvariantCulture) + "\t" + San(s.Ip) + "\t" + s.Ports + "\t"
                 + (s.Slow ? "1" : "0") + "\t" + San(s.Duration) + "\t" + San(s.Action) + "\t" + (s.Banned ? "1" : "0") + "\t" + San(s.PortList)
                 + "\t" + (s.Trap ? "1" : "0") + "\t" + (s.Knock ? "1" : "0") + "\t" + s.Attempts;
        }

        /// <summary>
        /// Returns a copy so callers can enumerate it while detection keeps appending.
        /// </summary>
        public List<ScanInfo> RecentScans
        {
            get { lock (scanLock) return scans.ToList(); }
        }

        // Clears the per-source scan and knock state.
        public void ForgetSessions()
        {
            // Probes, outbound contacts, flood counters, LAN alarm times and the scan history are
            // kept.
            lock (scanLock) sessions.Clear();
            guardScans.Clear();
            lanScans.Clear();
        }

        // It deletes one IP address history.
        public void Forget(string ip)
        {
            // Per-source state is keyed by ban range, so the whole range is forgotten; the login
            // counter is reset with the raw address.
            lock (scanLock) sessions.Remove(NetworkInfo.ToBanRange(ip));
            guardScans.Remove(NetworkInfo.ToBanRange(ip));
            lanScans.Remove(NetworkInfo.ToBanRange(ip));
            var lg = Logins;
            if (lg != null) lg.ResetCount(ip);
        }

        // ===== Arrival enforcement =============================================================

        public void Observe(FwEvent fe)
        {
            // Events with any Kind set are not connection events and are ignored.
            if (fe == null || fe.Kind != null) return;

            // Outbound connections reach the ClickFix check whether allowed or blocked.
            if (fe.Direction == "Outbound") ClickFixDetector.HandleOutboundConnection(fe);

            // Allowed traffic never counts as a scan; inbound goes to flood counting, outbound
            // marks the destination as a recent partner.
            if (fe.Action == "Allowed")
            {
                if (fe.Direction == "Inbound")
                {
                    CheckFlood(fe);
                    WatchService.OnFirewallEvent(fe);
                }
                else
                {
                    noteOutbound(fe);
                    TrafficMonitor.OnFirewallEvent(fe);
                }
                return;
            }

            // Blocked traffic from or to an already banned address only raises its attempt count
            // and is not scored again.
            if (bans != null)
            {
                if (bans.IsBanned(fe.SrcIp)) { bans.NoteAttempt(fe.SrcIp); return; }
                if (bans.IsBanned(fe.DstIp)) { bans.NoteAttempt(fe.DstIp); return; }
            }

            DetectScan(fe);
        }

        // Addresses this computer talked to recently are not treated as scanners.
        void noteOutbound(FwEvent f)
        {
            // Only outbound events with a destination are recorded.
            if (!string.Equals(f.Direction, "Outbound", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(f.DstIp)) return;
            lock (scanLock)
            {
                lastTalk[NetworkInfo.ToBanRange(f.DstIp)] = DateTime.UtcNow;
                // Entries older than 30 minutes are removed only once more than 50000 addresses
                // are held.
                if (lastTalk.Count > 50000)
                {
                    foreach (var old in lastTalk.Where(kv => (DateTime.UtcNow - kv.Value).TotalMinutes > 30).Select(kv => kv.Key).ToList())
                        lastTalk.Remove(old);
                }
            }
        }

        // Bans a source that opens too many allowed inbound TCP connections per minute.
        void CheckFlood(FwEvent f)
        {
            // Flood bans need the rate-ban setting, ban rights, a ban store, TCP and the "server"
            // license feature; otherwise nothing is counted.
            if (!ProtectionSettings.RateBan || !canBan || bans == null || f.Protocol != "TCP" || !LicenseManager.HasFeature("server")) return;
            var src = f.SrcIp;
            // Private and loopback sources are never flood-banned.
            if (string.IsNullOrEmpty(src) || NetworkInfo.IsPrivateAddress(src) || NetworkInfo.IsLoopbackAddress(src)) return;
            // Addresses that KnockSelfTest describes are skipped.
            if (KnockSelfTest.DescribeAddress(src) != null) return;

            var now = DateTime.UtcNow;
            var key = NetworkInfo.ToBanRange(src);

            int perMinute;
            lock (scanLock)
            {
                Queue<DateTime> q;
                // Sliding 60-second window: the new time is queued, then times older than 60
                // seconds are dropped, so the queue length is the per-minute rate.
                if (!knockByHost.TryGetValue(key, out q)) knockByHost[key] = q = new Queue<DateTime>();
                q.Enqueue(now);
                while (q.Count > 0 && (now - q.Peek()).TotalSeconds > 60) q.Dequeue();
                perMinute = q.Count;

                // Past 20000 hosts, entries with no connection in the last 60 seconds are removed.
                if (knockByHost.Count > 20000)
                {
                    foreach (var old in knockByHost.Where(kv => kv.Value.Count == 0 || (now - kv.Value.Last()).TotalSeconds > 60).Select(kv => kv.Key).ToList())
                        knockByHost.Remove(old);
                }
            }
            // Example: with a limit of 100, the 101st connection inside one minute triggers a ban.
            var limit = UnderAttackMode.LimitWhileActive(ProtectionSettings.RateLimit, 100);
            if (perMinute <= limit || bans.IsBanned(src)) return;

            var reason = "Connection flood: " + perMinute + " connections in 1 minute to port " + f.DstPort
                         + (string.IsNullOrEmpty(f.Process) || f.Process == "-" ? "" : " (" + Path.GetFileName(f.Process) + ")");
            // A null result is treated as no ban; the window is kept, so the next connection tries
            // again.
            var banned = bans.AddAuto(src, reason);
            if (banned == null) return;

            // Counting restarts after a ban.
            lock (scanLock) knockByHost.Remove(key);
            HistoryStore.Record("flood", src, f.DstPort, null, null, reason, "auto-banned (" + banned + ")", true, 0);
            AlertService.Raise("ban", src + " banned (" + banned + "): " + reason,
                new Dictionary<string, string> { { "Address", src }, { "Owner", Whois.Owner(src) }, { "Country", Whois.Country(src) }, { "Detail", reason } });
        }

        // Collects blocked inbound probes per source and reports a scan once enough
        // ports were tried within the gap, or a trap port was hit.
        void DetectScan(FwEvent f)
        {
            var src = f.SrcIp;
            // Events without a source address cannot be attributed and are skipped.
            if (string.IsNullOrEmpty(src) || src == "-") return;
            if (!string.Equals(f.Direction, "Inbound", StringComparison.OrdinalIgnoreCase)) return;
            if (NetworkInfo.IsLoopbackAddress(src)) return;
            // Destinations in the dynamic range 49152 and above, and invalid port numbers, are not
            // counted.
            if (f.DstPort >= 49152 || f.DstPort <= 0) return;
            bool lan = NetworkInfo.IsPrivateAddress(src);
            // A LAN source is only counted for TCP to a loopback destination.
            if (lan && (f.Protocol != "TCP" || !NetworkInfo.IsLoopbackAddress(f.DstIp))) return;

            var now = DateTime.UtcNow;
            // Excepted addresses still appear in the probe summaries but never build a session or
            // a report.
            bool excepted = ScanExceptionList.IsAddressAllowed(src);
            // Knock detection applies only to non-LAN probes aimed at this computer, and runs
            // before scan counting; its errors are swallowed.
            bool candidate = !lan && IsCandidateProbe(f, NetworkInfo.IsLoopbackAddress);
            if (!excepted && candidate)
            {
                try { DetectKnocking(f, src); }
                catch { }
            }

            // LAN sources always use the configured port count; for internet sources
            // UnderAttackMode may substitute a limit, with 3 passed in.
            int needed = lan ? ProtectionSettings.ScanPorts : UnderAttackMode.LimitWhileActive(ProtectionSettings.ScanPorts, 3);
            int gapSeconds = ProtectionSettings.ScanGapSec;
            var key = NetworkInfo.ToBanRange(src);
            ScanInfo s;
            lock (scanLock)
            {
                DateTime talked;
                // A recently contacted address is dropped before even being recorded as a probe.
                if (lastTalk.TryGetValue(key, out talked) && (now - talked).TotalMinutes <= 30) return;
                probes.Enqueue(new ProbeRecord { Time = now, Ip = src, Port = f.DstPort });
                while (probes.Count > 0 && ((now - probes.Peek().Time).TotalMinutes > 60 || probes.Count > 100000)) probes.Dequeue();
                if (excepted) return;

                // Past 20000 sources, windows idle longer than the gap are removed.
                if (sessions.Count > 20000)
                {
                    foreach (var old in sessions.Where(kv => (now - kv.Value.LastSeen).TotalSeconds > gapSeconds).Select(kv => kv.Key).ToList())
                        sessions.Remove(old);
                }

                SourceState state;
                // Example with a 60 s gap: probes at 0 s and 50 s share a window, a probe at 120 s
                // starts a new one because 70 s passed.
                if (!sessions.TryGetValue(key, out state) || (now - state.LastSeen).TotalSeconds > gapSeconds)
                    sessions[key] = state = new SourceState { FirstSeen = now };
                state.LastSeen = now;
                state.ports.Add(f.DstPort);

                bool trapHit = ProtectionSettings.TrapBan && ProtectionSettings.TrapPortSet.Contains(f.DstPort) && candidate;
                // A window reports once; later ports are still added but report again only after
                // the gap restarts it. A trap hit reports before the port count is reached.
                if (state.alarmed || !trapHit && state.ports.Count < needed) return;
                state.alarmed = true;

                // An existing connection means the address is a known partner, not a scanner.
                bool connected = false;
                try
                {
                    // Errors while listing connections are swallowed and the source counts as
                    // unconnected.
                    foreach (Conn c in Connections.List())
                        if (c.State != "LISTEN" && NetworkInfo.ToBanRange(NetworkInfo.HostOf(c.Remote)) == key)
                        {
                            connected = true;
                            break;
                        }
                }
                catch { }
                // A connected source is marked as a recent partner, so its probes are ignored for
                // 30 minutes, and its window is reset.
                if (connected)
                {
                    lastTalk[key] = now;
                    state.alarmed = false;
                    state.ports.Clear();
                    return;
                }

                // Durations of 120 s and more are shown in rounded minutes, e.g. 200 s gives "3
                // min" and 90 s gives "90 s"; more than 60 s marks the scan slow.
                double seconds = (now - state.FirstSeen).TotalSeconds;
                var ports = state.ports.OrderBy(p => p).ToList();
                // Example: 15 distinct ports list the 12 lowest with labels followed by " +3".
                var portList = string.Join(", ", ports.Take(12).Select(PortLabel).ToArray()) + (ports.Count > 12 ? " +" + (ports.Count - 12) : "");
                s = new ScanInfo
                {
                    Utc = DateTime.UtcNow, Ip = src, Ports = state.ports.Count, Slow = seconds > 60,
                    Duration = seconds >= 120 ? (int)Math.Round(seconds / 60) + " min" : (int)seconds + " s",
                    PortList = portList
                };
                // A trap hit below the port threshold is reported as the single trap port rather
                // than a scan.
                if (trapHit && state.ports.Count < needed)
                {
                    s.Trap = true;
                    s.Slow = false;
                    s.PortList = PortLabel(f.DstPort) + (f.Protocol == "UDP" ? " (UDP)" : "");
                }
            }

            // LAN sources are never auto-banned, even while UnderAttackMode is active.
            bool autoban = !lan && UnderAttackMode.ActiveOr(ProtectionSettings.AutoBanScans);
            var reason = s.Trap ? "Trap port " + s.PortList : (s.Slow ? "Slow port scan, " : "Port scan, ") + s.Ports + " ports: " + s.PortList;
            // Banning needs auto-ban enabled or under-attack mode, ban rights and a ban store.
            var banned = autoban && canBan && bans != null ? bans.AddAuto(src, reason) : null;
            s.Banned = banned != null;

            var keyed = new Dictionary<string, string>
            {
                { "Address", src }, { "Owner", Whois.Owner(src) }, { "Country", Whois.Country(src) },
                { "Ports", s.PortList }, { "Detail", reason }
            };
            if (s.Banned) AlertService.Raise("ban", src + " banned (" + banned + "): " + reason, keyed);

            // LAN scans raise the LAN alarm instead of the scan alarm.
            if (lan)
            {
                // A LAN computer is reported at most every 6 hours.
                bool alarm;
                lock (scanLock)
                {
                    DateTime last;
                    alarm = !lanAlarms.TryGetValue(src, out last) || (DateTime.UtcNow - last).TotalHours >= 6;
                    if (alarm) lanAlarms[src] = DateTime.UtcNow;
                }
                // Scans below the 6-hour throttle are still stored, with Alarm false.
                s.Alarm = alarm;
                if (alarm)
                    AlertService.Raise("lanscan", "Port scan from the computer " + src + " in your own network: " + s.Ports + " ports (" + s.PortList + ") - it may be infected, check it", keyed);
            }
            else AlertService.Raise("scan", (s.Trap ? "Trap port hit from " : "Port scan from ") + src + ": " + s.PortList, keyed);

            // The action text says why no ban happened, e.g. missing administrator rights.
            s.Action = lan ? "LAN computer - not banned (check it)"
                     : s.Banned ? "auto-banned (" + banned + ")"
                     : autoban && !canBan ? "detected (ban needs administrator)" : "detected";
            // Stored before handlers run, so RecentScans already contains the scan when
            // ScanDetected fires.
            Append(s);
            var handler = ScanDetected;
            if (handler != null) { try { handler(s); } catch { } }
        }

        // A probe counts when it targets this computer, except the NetBIOS keep-alive
        // that some routers send from and to the same port.
        internal static bool IsCandidateProbe(FwEvent f, Func<string, bool> isLocal)
        {
            // An unknown or "-" destination counts as this computer.
            bool local = string.IsNullOrEmpty(f.DstIp) || f.DstIp == "-" || isLocal(f.DstIp);
            // Example: UDP from port 137 to port 137 is a keep-alive and not counted; UDP from
            // 50000 to 137 counts.
            bool natKeepAlive = string.Equals(f.Protocol, "UDP", StringComparison.OrdinalIgnoreCase)
                                && (f.DstPort == 137 || f.DstPort == 138) && f.SrcPort == f.DstPort;
            return local && !natKeepAlive;
        }

        // Repeated knocking on few ports, which the port scan counter does not catch.
        void DetectKnocking(FwEvent f, string src)
        {
            // Knocking shares the 30-minute partner rule with scan detection.
            var key = NetworkInfo.ToBanRange(src);
            lock (scanLock)
            {
                DateTime talked;
                if (lastTalk.TryGetValue(key, out talked) && (DateTime.UtcNow - talked).TotalMinutes <= 30) return;
            }

            string reason;
            // KnockSelfTest.Evaluate decides from the two counters whether to report; null means
            // nothing to report, otherwise reason explains the finding.
            var s = KnockSelfTest.Evaluate(guardScans, lanScans, src, key, f.SrcPort, f.DstPort, out reason);
            if (s == null) return;
            // No LAN check is needed here, since only candidates reach this method and candidates
            // are never LAN sources.
            bool autoban = UnderAttackMode.ActiveOr(ProtectionSettings.AutoBanScans);
            var banned = autoban && canBan && bans != null ? bans.AddAuto(src, reason) : null;
            s.Banned = banned != null;

            var keyed = new Dictionary<string, string>
            {
                { "Address", src }, { "Owner", Whois.Owner(src) }, { "Country", Whois.Country(src) },
                { "Ports", s.PortList }, { "Detail", reason }
            };
            if (s.Banned) AlertService.Raise("ban", src + " banned (" + banned + "): " + reason, keyed);
            AlertService.Raise("scan", "Repeated knocking from " + src + ": " + s.Attempts + " blocked attempts in " + s.Duration
                + " (" + s.PortList + ")", keyed);

            // Same action wording as a port scan, without the LAN case.
            s.Action = s.Banned ? "auto-banned (" + banned + ")" : autoban && !canBan ? "detected (ban needs administrator)" : "detected";
            Append(s);
            var handler = ScanDetected;
            if (handler != null) { try { handler(s); } catch { } }
        }

        /// <summary>
        /// Example: 22 gives "22 SSH", 4444 gives "4444".
        /// </summary>
        public static string PortLabel(int p)
        {
            string name;
            if (portNames.TryGetValue(p, out name)) return p + " " + name;
            return p.ToString();
        }

        // ===== Probe summaries =======================================================

        public string ProbeSummary(int minutes, bool forAi)
        {
            // Works on a snapshot, so the lock is held only for the copy.
            ProbeRecord[] all;
            lock (scanLock) all = probes.ToArray();
            var cutoff = DateTime.UtcNow.AddMinutes(-minutes);
            var recent = all.Where(p => p.Time >= cutoff).ToList();
            // Probes exist only since this engine started, so the AI variant states that start
            // time.
            if (recent.Count == 0)
                return "No blocked attempts from the internet in the last " + minutes + " minutes."
                       + (forAi ? " (Recorded since " + Started.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + ".)" : "");

            int sources = recent.Select(p => p.Ip).Distinct().Count();
            // Fifteen ports and sources for the AI text, eight ports and five sources for display.
            var topPorts = recent.GroupBy(p => p.Port).OrderByDescending(g => g.Count()).Take(forAi ? 15 : 8)
                .Select(g => PortLabel(g.Key) + " (" + g.Count() + ")");
            var bySource = recent.GroupBy(p => p.Ip)
                .Select(g => new { Ip = g.Key, Node = g.Count(), Ports = g.Select(p => p.Port).Distinct().Count() })
                .OrderByDescending(x => x.Node).ToList();
            // Sources that tried at most two distinct ports are counted as background scanning.
            int background = bySource.Count(x => x.Ports <= 2);
            var topSources = bySource.Take(forAi ? 15 : 5).Select(x =>
            {
                var owner = Whois.Owner(x.Ip);
                var country = Whois.Country(x.Ip);
                return x.Ip + (string.IsNullOrEmpty(owner) ? "" : " " + owner) + (string.IsNullOrEmpty(country) ? "" : ", " + country)
                       + " (" + x.Node + "x, " + x.Ports + " port" + (x.Ports == 1 ? "" : "s") + ")";
            });

            var sb = new StringBuilder();
            // Singular and plural forms follow the counts, e.g. "1 blocked attempt" but "2 blocked
            // attempts".
            sb.Append("Last " + minutes + " min: " + recent.Count + " blocked attempt" + (recent.Count == 1 ? "" : "s")
                      + " from the internet, " + sources + " different address" + (sources == 1 ? "" : "es")
                      + " - all blocked by the firewall. " + background
                      + " of them tried only 1-2 ports: normal internet background scanning, not a targeted attack.");
            sb.Append("\nMost targeted ports: " + string.Join(", ", topPorts.ToArray()));
            sb.Append("\nMost active sources: " + string.Join(", ", topSources.ToArray()));
            // The AI text adds the scan thresholds, so its wording matches what DetectScan
            // reports.
            if (forAi)
                sb.Append("\nPer-address port scans (" + ProtectionSettings.ScanPorts + "+ ports with at most " + ProtectionSettings.ScanGapSec
                          + " s between probes) are listed by recent_port_scans. Only those, repeated attempts on one exposed service, or ALLOWED inbound traffic from unknown addresses deserve the word 'attack'.");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the probe count for the window and, through sources, the number of distinct
        /// addresses.
        /// </summary>
        public int ProbeCount(int minutes, out int sources)
        {
            ProbeRecord[] all;
            lock (scanLock) all = probes.ToArray();
            var cutoff = DateTime.UtcNow.AddMinutes(-minutes);
            var recent = all.Where(p => p.Time >= cutoff).ToList();
            sources = recent.Select(p => p.Ip).Distinct().Count();
            return recent.Count;
        }

        /// <summary>
        /// Excluded ports are removed before counting, so total and sources also leave them out;
        /// returns the ten busiest ports, ties ordered by port number.
        /// </summary>
        public List<KeyValuePair<int, int>> ProbePorts(int minutes, string exclude, out int total, out int sources)
        {
            ProbeRecord[] all;
            lock (scanLock) all = probes.ToArray();
            var excludedPorts = ProtectionSettings.ParsePortList(exclude);
            var cutoff = DateTime.UtcNow.AddMinutes(-minutes);
            var recent = all.Where(p => p.Time >= cutoff && !excludedPorts.Contains(p.Port)).ToList();
            total = recent.Count;
            sources = recent.Select(p => p.Ip).Distinct().Count();
            return recent.GroupBy(p => p.Port)
                .Select(g => new KeyValuePair<int, int>(g.Key, g.Count()))
                .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key)
                .Take(10).ToList();
        }

        /// <summary>
        /// One group per address and port pair, most recent first; a max below 1 still returns one
        /// group.
        /// </summary>
        public List<ProbeGroup> ProbeGroups(int minutes, int max)
        {
            ProbeRecord[] all;
            lock (scanLock) all = probes.ToArray();
            var cutoff = DateTime.UtcNow.AddMinutes(-minutes);
            return all.Where(p => p.Time >= cutoff)
                .GroupBy(p => p.Ip + "|" + p.Port)
                .Select(g => new ProbeGroup
                {
                    Ip = g.First().Ip,
                    Port = g.First().Port,
                    Count = g.Count(),
                    FirstUtc = g.Min(p => p.Time),
                    LastUtc = g.Max(p => p.Time)
                })
                .OrderByDescending(g => g.LastUtc)
                .Take(Math.Max(1, max)).ToList();
        }

        // ===== Action =======================================================

        void Notify(FirewallChange ch)
        {
            // Copying the delegate first means a handler removed meanwhile cannot leave a null
            // call.
            var handler = FirewallChanged;
            if (handler == null) return;
            try { handler(ch); } catch { }
        }

        /// <summary>
        /// Lets WatchService ask whether an address is banned; false without a ban store.
        /// </summary>
        bool BlockedHost(string ip) => bans != null && bans.IsBanned(ip);

        /// <summary>
        /// Stored as "lanscan", "trap" or "scan" depending on the scan's flags.
        /// </summary>
        static void RecordScan(ScanInfo s)
        {
            HistoryStore.Record(s.Lan ? "lanscan" : s.Trap ? "trap" : "scan", s.Ip, 0, null, null, s.PortList, s.Action, s.Banned, 0);
        }

        static void RecordLogin(LoginFailure f)
        {
            // Failures whose service starts with "Web (" are stored as web events, all others as
            // logins.
            HistoryStore.Record((f.Service ?? "").StartsWith("Web (") ? "web" : "login", f.Ip, 0, f.Service, f.User,
                LoginGuard.DescribeFailure(f), f.Action, f.Banned, 0);
        }

        /// <summary>
        /// The alert flag is stored as 1 or 0.
        /// </summary>
        static void AppendChange(FirewallChange ch)
        {
            HistoryStore.Record("fwchange", null, 0, ch.Program, ch.Rule, ch.Text, null, false, ch.Alert ? 1 : 0);
        }

        /// <summary>
        /// Forwards login failures to LoginFailed, swallowing handler exceptions.
        /// </summary>
        void Forward(LoginFailure f)
        {
            var handler = LoginFailed;
            if (handler == null) return;
            try { handler(f); } catch { }
        }

        /// <summary>
        /// Counting window of one source: when it started, its last probe, the distinct ports and
        /// whether it already reported.
        /// </summary>
        class SourceState
        {
            public DateTime FirstSeen;
            public DateTime LastSeen;
            /// <summary>
            /// Set once the window has reported, so it reports only once.
            /// </summary>
            public bool alarmed;
            public readonly HashSet<int> ports = new HashSet<int>();
        }

        /// <summary>
        /// One blocked inbound probe as kept for the summaries.
        /// </summary>
        struct ProbeRecord
        {
            public DateTime Time;
            public string Ip;
            public int Port;
        }
    }
}
