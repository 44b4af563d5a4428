/*
 * Watches inbound sessions on watched ports and turns each one into a classified, alert-raising
 * history record. The watched set comes from the accepted-risk and device-port files and is
 * rebuilt in ReloadConfiguration whenever their file stamps change. Sessions come in two ways:
 * firewall "Allowed" events through OnFirewallEvent, and the established TCP table read by Poll
 * every five seconds. A TCP session is assessed once after it first appears in the table. Its
 * warnings go through RaiseAlert, and CloseSession moves it into the recent list and the per-port
 * history. All shared lists are guarded by sync, and Publish writes them, with the device-approval
 * status, to watch.json.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using WinFwView;
using WebFilter;
using App.Controls;
using Firewall;

namespace App
{
    // Watched ports: inbound sessions on ports that are accepted or assigned to a device.
    // Every session is classified when first seen (device, whitelisted, known or unknown),
    // its warnings raise alerts, closed sessions go to the history, and the live state is
    // written to a JSON snapshot.
    internal static class WatchService
    {
        /// <summary>
        /// Target of Publish; it sits in the same data folder as the other stores.
        /// </summary>
        public static readonly string FilePath = Path.Combine(SettingsStore.DataFolder, "watch.json");

        /// <summary>
        /// Guards the watched set, the known hosts, the open and recent sessions, alerts, unlocks,
        /// alert keys and the port history. Whois lookups, classification and BuildWarnings run
        /// outside it.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// A no-op until Start replaces it, so log calls never need a null check.
        /// </summary>
        private static Action<string> log = delegate(string message) { };
        private static System.Threading.Timer timer;
        /// <summary>
        /// 1 while a Tick is running; Tick swaps it with Interlocked so that a timer callback
        /// arriving during a slow poll returns at once instead of overlapping.
        /// </summary>
        private static int busy;
        /// <summary>
        /// Set under sync in Start so that only the first caller initialises. Public entry points
        /// return early while it is false.
        /// </summary>
        public static volatile bool started;
        // passed on to the risk history lookup; the caller of Start can replace it.
        public static Func<string, bool> addressFilter = delegate(string address) { return false; };

        // a watched port.
        private sealed class PortRule
        {
            /// <summary>
            /// The local port; together with Protocol it forms the "PROTOCOL/port" key that
            /// OnFirewallEvent and Poll look up.
            /// </summary>
            public int Port;
            public string Protocol = "TCP";
            /// <summary>
            /// "accepted" for accepted-risk rules and "device" for device ports. Device mode
            /// changes classification, the 60-second unknown recheck, the concurrency check and
            /// short-connection handling.
            /// </summary>
            public string Mode = "";
            /// <summary>
            /// Handed to classification as one of the candidate programs; empty strings are dropped
            /// there.
            /// </summary>
            public string Program = "";
        }

        /// <summary>
        /// One alert as written to the snapshot. Severity is the warning's Count, and Cls is the
        /// session's classification at the moment of the alert.
        /// </summary>
        internal sealed class AlertEntry
        {
            public int Port;
            public int Severity;
            public DateTime Time;
            public string Id = "";
            public string Kind = "";
            public string Text = "";
            public string Ip = "";
            public string Owner = "";
            public string Country = "";
            public string Session = "";
            public string Cls = "";
        }

        /// <summary>
        /// One unlock as recorded by AddUnlock. Only entries whose Kind is "unlock" feed
        /// GetUnlockedAddresses.
        /// </summary>
        internal sealed class UnlockEntry
        {
            public int Severity;
            public DateTime Time;
            public DateTime Until;
            public string Id = "";
            public string Kind = "";
            public string Device = "";
            public string Ip = "";
            public string Ports = "";
            public string Country = "";
            public string Text = "";
        }

        // each watched port, keyed PROTOCOL/port.
        private static Dictionary<string, PortRule> watchedPorts = new Dictionary<string, PortRule>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the two concatenated file stamps. It is only updated after a successful rebuild,
        /// so a failed load is retried on the next poll.
        /// </summary>
        private static string watchedPortsStamp = "";          // what the watched set was built from, to know when it changes
        // the known hosts, reloaded when their file changes.
        private static List<HostEntry> knownHosts = new List<HostEntry>();
        /// <summary>
        /// Stamp of the known-hosts file; it follows the same retry-on-failure rule as
        /// watchedPortsStamp.
        /// </summary>
        private static string knownHostsStamp = "";

        // open now, keyed protocol|address|source port|watched port. Live state, not history.
        private static readonly Dictionary<string, ConnectionSession> openSessions = new Dictionary<string, ConnectionSession>(StringComparer.OrdinalIgnoreCase);
        // closed, most recent last. Bounded to the last 300.
        private static readonly List<ConnectionSession> recentSessions = new List<ConnectionSession>();
        /// <summary>
        /// Bounded to the last 200 by RaiseAlert and AddAlert, with the oldest removed first.
        /// </summary>
        private static readonly List<AlertEntry> alerts = new List<AlertEntry>();
        /// <summary>
        /// Bounded to the last 200 by AddUnlock.
        /// </summary>
        private static readonly List<UnlockEntry> unlocks = new List<UnlockEntry>();
        // alert de-duplication: one alert per session per warning kind.
        private static readonly HashSet<string> alertKeys = new HashSet<string>(StringComparer.Ordinal);

        // per port: who connects, when and for how long.
        private static System.Collections.Generic.Dictionary<int, ConnectionStats> portHistory;
        /// <summary>
        /// Set when CloseSession records a session. Cleared only after a successful save in Poll or
        /// SaveIfDirty.
        /// </summary>
        private static bool portHistoryDirty;

        // update pacing
        private static bool dirty;
        /// <summary>
        /// Last attempt to save the port history. Poll updates it even when the save fails, so a
        /// failing save is retried a minute later rather than every tick.
        /// </summary>
        private static DateTime lastHistorySave = DateTime.UtcNow;
        /// <summary>
        /// Only set after a successful write, so a failed write keeps the 30-second condition in
        /// Poll true.
        /// </summary>
        private static DateTime lastPublish = DateTime.MinValue;
        /// <summary>
        /// Seeded from the clock so that ids differ between runs; NextId increments it atomically
        /// and prints it in hex.
        /// </summary>
        private static long idCounter = DateTime.UtcNow.Ticks;

        /// <summary>
        /// The 8 MiB limit leaves room for up to 300 recent sessions and 200 alerts and unlocks in
        /// a single JSON string.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer serializer =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        // Allow-rule list, re-read at most every 120 s, or every 10 s when forced, or when marked stale.
        private static readonly object rulesSync = new object();
        /// <summary>
        /// Allow rules that ApprovalStore.FindUnmanagedRules kept from the full firewall list,
        /// excluding those matching device ports.
        /// </summary>
        private static List<WinFwView.FwRule> cachedRules = new List<WinFwView.FwRule>();
        /// <summary>
        /// Only the low three bits of the current profile types are kept; a null profile result
        /// gives 0.
        /// </summary>
        private static int cachedProfiles;                    // profile bitmask from the same snapshot as cachedRules
        private static DateTime rulesReadAt = DateTime.MinValue;
        /// <summary>
        /// Starts true, so the first classification always reads the rule list.
        /// RequestWhitelistRefresh sets it again from any thread.
        /// </summary>
        private static volatile bool rulesStale = true;

        // Start the monitor and prime it from the saved state. onLog receives status messages.
        public static void Start(Action<string> onLog, Func<string, bool> filter)
        {
            // The check and set happen under sync so that two concurrent Start calls cannot both
            // pass; the rest of the setup runs outside the lock.
            lock (sync)
            {
                if (started) return;
                started = true;
            }
            // A null onLog falls back to a no-op, keeping every log call safe.
            log = onLog ?? delegate(string message) { };
            if (filter != null) addressFilter = filter;
            // A failed load leaves an empty history rather than null, because CloseSession and
            // Assess index into it.
            try { portHistory = ApprovalStore.LoadPortHistory(); } catch { portHistory = new Dictionary<int, ConnectionStats>(); }
            // Restoring comes before the first timer tick, so restored alerts and sessions appear
            // in the first snapshot; a corrupt saved state is ignored.
            try { RestoreState(); } catch { }
            // Forced so that both the watched set and the known hosts are read even if their
            // stamps match the initial empty strings.
            ReloadConfiguration(true);
            // First tick after 5 s, then every 5 s. Tick itself skips if the previous one is still
            // running.
            timer = new System.Threading.Timer(delegate(object state) { Tick(); }, null, 5000, 5000);
            DeviceApprovalService.Start(log);
        }

        // true for an address that is neither private nor loopback, and for IPv6 not on the LAN.
        private static bool IsWatchableSource(string address) => !NetworkInfo.IsPrivateAddress(address) && !NetworkInfo.IsLoopbackAddress(address) && (address.IndexOf(':') < 0 || !NetworkInfo.IsLanAddress(address));

        /// <summary>
        /// Saves the port history if it changed and always publishes a snapshot; any failure is
        /// swallowed.
        /// </summary>
        public static void SaveIfDirty()
        {
            if (!started) return;
            try
            {
                lock (sync)
                {
                    // The save runs under sync because CloseSession mutates portHistory under the
                    // same lock.
                    if (portHistoryDirty) { ApprovalStore.SaveNonces(portHistory); portHistoryDirty = false; }
                }
                Publish();
            }
            catch { }
        }

        /// <summary>
        /// Example: if the counter holds 254, the increment gives 255 and the id is "ff". Ids are
        /// used as session Path, alert and unlock Ids, and as part of alert keys.
        /// </summary>
        private static string NextId() => Interlocked.Increment(ref idCounter).ToString("x", CultureInfo.InvariantCulture);

        private static void ReloadConfiguration(bool force)
        {
            // Combines the stamps of both files, so a change to either one rebuilds the whole set.
            string stamp = ApprovalStore.FileStamp(ApprovalStore.AcceptedRisksPath) + "|" + ApprovalStore.FileStamp(ApprovalStore.DevicePortsPath);
            if (force || stamp != watchedPortsStamp)
            {
                // The new set is built apart from the live one and swapped in whole under sync, so
                // readers see either the old set or the new one.
                var ports = new Dictionary<string, PortRule>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (FirewallRule accepted in ApprovalStore.LoadAcceptedRisks())
                    {
                        // In accepted-risk rules the port number is stored in HitCount and the
                        // program in LocalAddress. Rules that are disabled or have no positive
                        // port are skipped.
                        if (!accepted.Enabled || accepted.HitCount <= 0) continue;   // only enabled rules with a port
                        ports[accepted.Protocol.ToUpperInvariant() + "/" + accepted.HitCount] = new PortRule
                        {
                            Port = accepted.HitCount,
                            Protocol = accepted.Protocol.ToUpperInvariant(),
                            Mode = "accepted",
                            Program = accepted.LocalAddress
                        };
                    }
                    // Device ports are added after accepted rules, so a device entry with the same
                    // PROTOCOL/port key replaces the accepted one and the port is treated in
                    // device mode.
                    foreach (FirewallRuleSpec device in ApprovalStore.LoadDevicePorts())
                    {
                        // The key is case-insensitive, so a device protocol in lower case still
                        // matches the upper-case lookups.
                        ports[device.Protocol + "/" + device.Port] = new PortRule
                        {
                            Port = device.Port,
                            Protocol = device.Protocol,
                            Mode = "device",
                            Program = device.Program
                        };
                    }
                    // Poll and OnFirewallEvent copy the reference under sync and then use their
                    // copy without the lock.
                    lock (sync) { watchedPorts = ports; }
                    watchedPortsStamp = stamp;
                    // Makes the next Poll publish the changed port list.
                    dirty = true;
                }
                catch { }
            }
            // The known hosts have a file of their own.
            {
                // The known hosts are read through LoadWatchedPorts from WatchedPortsPath and are
                // checked separately from the watched set.
                string hostsStamp = ApprovalStore.FileStamp(ApprovalStore.WatchedPortsPath);
                if (force || hostsStamp != knownHostsStamp)
                {
                    try
                    {
                        // On a failed load, knownHosts and its stamp stay unchanged, so the load
                        // is retried on the next poll.
                        List<HostEntry> hosts = ApprovalStore.LoadWatchedPorts();
                        lock (sync) { knownHosts = hosts; }
                        knownHostsStamp = hostsStamp;
                    }
                    catch { }
                }
            }
        }

        // An allowed inbound connection from the firewall log. A UDP datagram is assessed and
        // closed at once; a TCP session is assessed by the poll.
        public static void OnFirewallEvent(WinFwView.FwEvent fwEvent)
        {
            // Only allowed inbound events with a null Kind pass this gate; nothing is recorded
            // before Start.
            if (!started || fwEvent == null || fwEvent.Kind != null || fwEvent.Action != "Allowed" || !string.Equals(fwEvent.Direction, "Inbound", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                string protocol = (fwEvent.Protocol ?? "").ToUpperInvariant();
                if (protocol != "TCP" && protocol != "UDP") return; // ICMP: not a port, not a session

                PortRule rule;
                string address;
                // Unwatched ports are dropped before any address parsing is done.
                lock (sync) { if (!watchedPorts.TryGetValue(protocol + "/" + fwEvent.DstPort, out rule)) return; }

                // The address is canonicalised so that the key matches the one Poll builds from
                // the connection table for the same peer.
                address = NetworkInfo.CanonicalAddress(fwEvent.SrcIp);
                if (address == null || !IsWatchableSource(address)) return;
                string key = protocol + "|" + address + "|" + fwEvent.SrcPort + "|" + fwEvent.DstPort;
                ConnectionSession assessNow = null;
                lock (sync)
                {
                    // A session already open under this key is left alone. At 2000 open sessions,
                    // new ones are dropped rather than growing the map.
                    if (openSessions.ContainsKey(key) || openSessions.Count >= 2000) return;
                    // The program comes from the event's process and pid. The start time comes
                    // from the event's time converted to UTC.
                    ConnectionSession session = NewSession(rule, address, fwEvent.SrcPort, DateTimeConvert.ToUtc(fwEvent.Time), TrafficMonitor.NormalizeProgram(fwEvent.Process, fwEvent.Pid) ?? "");
                    if (session.StartedAt > DateTime.UtcNow || session.StartedAt < DateTime.UtcNow.AddMinutes(-10))
                        // a start time in the future or more than ten minutes back is replaced by now.
                        session.StartedAt = DateTime.UtcNow;
                    // A TCP session entered here is not yet marked as seen; Poll either finds it
                    // in the table and assesses it, or closes it as a short connection after 15 s.
                    openSessions[key] = session;
                    dirty = true;
                    // Marking UDP as seen makes CloseSession record it in the port history and end
                    // it at its start time.
                    if (protocol == "UDP") { session.IsListening = true; assessNow = session; }
                }
                // Assessment runs outside sync because it classifies, reads the rule list and
                // raises alerts; the close then retakes the lock.
                if (assessNow != null) { Assess(assessNow, rule, DateTime.UtcNow, true); lock (sync) { CloseSession(key, assessNow, DateTime.UtcNow); } }
            }
            catch { }
        }

        // a new session for a watched port. Called under sync.
        private static ConnectionSession NewSession(PortRule rule, string address, int remotePort, DateTime startedAt, string program) => new ConnectionSession
        {
            Path = NextId(), ProcessName = address, PacketsIn = rule.Port, Protocol = rule.Protocol, PacketsOut = remotePort, StartedAt = startedAt, LastActivity = startedAt,
            LocalAddress = program ?? "", RemoteAddress = WinFwView.Whois.Cached(address) ?? "", RemoteHost = WinFwView.Whois.CachedCountry(address)
        };

        /// <summary>
        /// Timer callback. An exception from Poll is logged and does not stop later ticks; busy is
        /// always reset in the finally block.
        /// </summary>
        private static void Tick()
        {
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            try
            {
                try { Poll(); }
                catch (Exception ex) { log("watched ports: " + ex.Message); }
            }
            finally { Interlocked.Exchange(ref busy, 0); }
        }

        /// <summary>
        /// One poll cycle: reload the configuration if changed, match ESTABLISHED TCP rows to
        /// watched ports, then walk every open TCP session to close, recheck or flag it. Under sync
        /// the cycle only collects work into lists; the slower assessments and alerts run
        /// afterwards without the lock. It ends with the throttled history save and the publish.
        /// </summary>
        private static void Poll()
        {
            ReloadConfiguration(false);
            DateTime now = DateTime.UtcNow;
            Dictionary<string, PortRule> ports;
            // A local copy of the set, so a reload on another thread cannot change it during this
            // cycle.
            lock (sync) { ports = watchedPorts; }

            List<Conn> connections = new List<Conn>();
            // The connection table is only read when at least one watched port is TCP. A failed
            // read leaves the list empty, which makes every unseen TCP session look closed this
            // cycle.
            if (ports.Values.Any(delegate(PortRule item) { return item.Protocol == "TCP"; }))
                try { connections = Connections.List(); } catch { }

            // Whois lookups and assessments happen after the lock is released.
            var toAssess = new List<KeyValuePair<ConnectionSession, PortRule>>();
            var shortLived = new List<KeyValuePair<ConnectionSession, PortRule>>();
            var toRecheck = new List<ConnectionSession>();
            var concurrent = new List<KeyValuePair<ConnectionSession, int>>();
            lock (sync)
            {
                // Keys of table rows found this cycle; an open TCP session whose key is missing is
                // treated as gone.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Conn conn in connections)
                {
                    if (conn.Proto != "TCP" || conn.State != "ESTABLISHED") continue;
                    PortRule rule;
                    if (!ports.TryGetValue("TCP/" + conn.LocalPort, out rule)) continue;
                    string address = NetworkInfo.CanonicalAddress(NetworkInfo.HostOf(conn.Remote));
                    // A remote port that fails to parse stays 0, so the key then ends in
                    // "|0|port".
                    int remotePort; int.TryParse(NetworkInfo.PortOf(conn.Remote), out remotePort);
                    if (address == null) continue;     // no stable address to judge: not a row
                    if (!IsWatchableSource(address)) continue;
                    string key = "TCP|" + address + "|" + remotePort + "|" + conn.LocalPort;
                    seen.Add(key);
                    ConnectionSession session;
                    if (!openSessions.TryGetValue(key, out session))
                    {
                        // The same 2000-session cap as OnFirewallEvent; extra rows are simply not
                        // tracked.
                        if (openSessions.Count >= 2000) continue;
                        // Sessions created here start at the poll time and get the connection's
                        // path as their program.
                        session = NewSession(rule, address, remotePort, now, conn.Path);
                        session.IsEstablished = true;
                        openSessions[key] = session;
                        dirty = true;
                    }
                    // A session created from a firewall event without a program takes the path
                    // from the table once one is present.
                    if (session.LocalAddress.Length == 0 && !string.IsNullOrEmpty(conn.Path)) session.LocalAddress = conn.Path;
                    session.LastActivity = now;
                    // first sighting: assessed once, after the lock is released.
                    if (!session.IsListening) { session.IsListening = true; toAssess.Add(new KeyValuePair<ConnectionSession, PortRule>(session, rule)); dirty = true; }
                }
                // Iterates a copy because CloseSession removes entries from openSessions during
                // the loop.
                foreach (KeyValuePair<string, ConnectionSession> entry in openSessions.ToList())
                {
                    ConnectionSession session = entry.Value;
                    // The lookup happens before the UDP skip so that configured also covers ports
                    // that were removed from the watched set since the session opened.
                    PortRule rule; bool configured = ports.TryGetValue(session.Protocol + "/" + session.PacketsIn, out rule);
                    if (session.Protocol != "TCP") continue;  // UDP is judged on sight, not cycled like a connection
                    // A session counts as alive only while it is both in the table and still on a
                    // watched port; dropping the port from configuration closes it.
                    if (seen.Contains(entry.Key) && configured)
                    {
                        // Still open: owner and country can catch up with the whois cache.
                        if (session.RemoteAddress.Length == 0) session.RemoteAddress = WinFwView.Whois.Cached(session.ProcessName) ?? "";
                        if (session.RemoteHost.Length == 0) session.RemoteHost = WinFwView.Whois.CachedCountry(session.ProcessName);
                        // A non-device session still classified "unknown" after 60 s is queued
                        // once for an "unknown" warning; IsClosed marks that the recheck was
                        // queued.
                        if (session.State == "unknown" && rule.Mode != "device" && !session.IsClosed && session.ElapsedAt(now).TotalSeconds >= 60)
                        { session.IsClosed = true; toRecheck.Add(session); }
                        // A device session open for two minutes is checked once for an older
                        // session from the same address on the same port.
                        if (rule.Mode == "device" && session.State == "device" && !session.IsFlagged && session.ElapsedAt(now).TotalSeconds >= 120)
                        {
                            session.IsFlagged = true;
                            // Counts other open, already assessed sessions from the same address
                            // on the same port that started no later than this one. One or more
                            // makes the session a concurrent candidate.
                            int others = openSessions.Values.Count(delegate(ConnectionSession other)
                            {
                                return !ReferenceEquals(other, session) && other.UseCurrentTime && other.IsListening && other.PacketsIn == session.PacketsIn
                                    && other.StartedAt <= session.StartedAt && string.Equals(other.ProcessName, session.ProcessName, StringComparison.OrdinalIgnoreCase);
                            });
                            if (others >= 1) concurrent.Add(new KeyValuePair<ConnectionSession, int>(session, others));
                        }
                        continue;
                    }
                    // An assessed session that disappeared is closed normally and recorded with
                    // its duration.
                    if (session.IsListening) CloseSession(entry.Key, session, now);
                    else if ((now - session.StartedAt).TotalSeconds > 15 || !configured) // vanished without being assessed
                    {
                        session.Error = "short connection (no session)";
                        // Only sessions whose port is still watched are assessed as short
                        // connections.
                        if (configured) shortLived.Add(new KeyValuePair<ConnectionSession, PortRule>(session, rule));
                        CloseSession(entry.Key, session, now);
                    }
                }
            }

            foreach (KeyValuePair<ConnectionSession, PortRule> pair in toAssess) Assess(pair.Key, pair.Value, now, true);
            foreach (KeyValuePair<ConnectionSession, PortRule> pair in shortLived) AssessShortConnection(pair.Key, pair.Value, now);
            foreach (ConnectionSession session in toRecheck)
            {
                // Rebuilds the warnings for the session and keeps only the "unknown" ones;
                // RaiseAlert's keys stop a repeat alert for a kind the session already raised.
                List<Tally> warnings = ApprovalStore.BuildWarnings(session, false, null, 0, null, -1, now);
                foreach (Tally warning in warnings.Where(delegate(Tally item) { return item.Label == "unknown"; }))
                    RaiseAlert(session, warning);
            }
            foreach (KeyValuePair<ConnectionSession, int> pair in concurrent)
            {
                // The number of earlier sessions is passed in so the "concurrent" warning can
                // reflect it.
                List<Tally> warnings = ApprovalStore.BuildWarnings(pair.Key, true, null, pair.Value, null, -1, now);
                foreach (Tally warning in warnings.Where(delegate(Tally item) { return item.Label == "concurrent"; }))
                {
                    // Severity is raised, never lowered. Example: Retries 2 with a concurrent
                    // Count of 3 becomes 3.
                    pair.Key.Retries = Math.Max(pair.Key.Retries, warning.Count);
                    pair.Key.Error += " - second session";
                    RaiseAlert(pair.Key, warning);
                    dirty = true;
                }
            }
            // The port history is saved at most once a minute.
            lock (sync)
            {
                // A failed save leaves the dirty flag set, and because lastHistorySave still
                // moves, the next attempt comes a minute later.
                if (portHistoryDirty && (now - lastHistorySave).TotalSeconds >= 60) { if (ApprovalStore.SaveNonces(portHistory)) portHistoryDirty = false; lastHistorySave = now; }
            }

            // Publish when something changed, and at least every 30 seconds.
            if (dirty || (now - lastPublish).TotalSeconds >= 30) Publish();
        }

        // Marks the cached allow-rule list stale so the next check re-reads it.
        public static void RequestWhitelistRefresh()
        {
            // Volatile, so it can be set from any thread without rulesSync; the next
            // GetWhitelistRules call re-reads the list.
            rulesStale = true;
        }

        // Allow-rule list, re-read when stale, after 120 s, or after 10 s when forced.
        private static List<FwRule> GetWhitelistRules(bool force, out int profiles)
        {
            // The rule list is served from cache unless it is stale, older than 120 s, or forced
            // and older than 10 s. Example: at an age of 30 s an unforced call gets the cache,
            // while a forced call re-reads; at 5 s a forced call also gets the cache.
            DateTime now = DateTime.UtcNow;
            double age; List<FwRule> rules; int? current;
            lock (rulesSync)
            {
                age = (now - rulesReadAt).TotalSeconds;
                if (!rulesStale && age < 120 && (!force || age < 10))
                { profiles = cachedProfiles; return cachedRules; }
                try
                {
                    // Reading the firewall rules can be slow. It runs under rulesSync, so
                    // concurrent classifications wait for a single read.
                    rules = FirewallHelper.GetAllRules();
                    // A null result or an exception keeps the previous cache and timestamps, so
                    // the next call tries again.
                    if (rules != null)
                    {
                        cachedRules = ApprovalStore.FindUnmanagedRules(rules, ApprovalStore.LoadDevicePorts());
                        current = FirewallHelper.GetCurrentProfileTypes();
                        // Masking with 7 keeps only the low three profile bits.
                        cachedProfiles = current.HasValue ? current.Value & 7 : 0;
                        rulesReadAt = now;
                        rulesStale = false;
                    }
                }
                catch (Exception ex) { log("watched ports: whitelist rules not read: " + ex.Message); }
                profiles = cachedProfiles;
                return cachedRules;
            }
        }

        /// <summary>
        /// Returns the classification of the session's source address: "device", "whitelisted",
        /// "known", "unknown" or another label from ClassifyAddressDetailed. detail carries the
        /// matching grant, host or rule.
        /// </summary>
        private static string Classify(ConnectionSession session, PortRule rule, IList<FilterRule> grants, IList<HostEntry> hosts, DateTime now, out string detail)
        {
            // Uses the cached rule list first, so most assessments make no firewall call.
            List<FwRule> rules = GetWhitelistRules(false, out int profiles);
            // Both the watched port's program and the program seen on the session are candidates;
            // empty ones are removed.
            List<string> programs = new List<string> { rule.Program, session.LocalAddress }.Where(delegate(string item) { return !string.IsNullOrEmpty(item); }).ToList();
            string result = ApprovalStore.ClassifyAddressDetailed(session.ProcessName, session.PacketsIn, session.Protocol, programs, grants, hosts, rules, profiles, now, out detail);
            // a device port gets a second look against a freshly read rule list.
            if (rule.Mode == "device" && result != "device" && result != "whitelisted")
                result = ApprovalStore.ClassifyAddressDetailed(session.ProcessName, session.PacketsIn, session.Protocol, programs, grants, hosts, GetWhitelistRules(true, out profiles), profiles, now, out detail);
            return result;
        }

        /// <summary>
        /// Classifies a session, builds its warnings from the address's risk record, the port
        /// history and the local start hour, writes a readable summary into Error and raises one
        /// alert per warning. It runs without sync except for short reads of shared state.
        /// </summary>
        private static void Assess(ConnectionSession session, PortRule rule, DateTime now, bool firstSight)
        {
            // Fetched on every assessment, so a grant made moments earlier is already taken into
            // account.
            var grants = DeviceApprovalService.GrantsWithLanRules();
            string detail;
            List<HostEntry> hosts;
            // Takes a reference to the current host list; a reload swaps in a new list rather than
            // changing this one.
            lock (sync) { hosts = knownHosts; }

            // Owner and country come from the whois cache and are backfilled here.
            if (session.RemoteAddress.Length == 0) session.RemoteAddress = WinFwView.Whois.Cached(session.ProcessName) ?? "";
            if (session.RemoteHost.Length == 0) session.RemoteHost = WinFwView.Whois.CachedCountry(session.ProcessName);
            session.State = Classify(session, rule, grants, hosts, now, out detail);
            session.Owner = detail;
            // addressFilter is passed through to the risk history lookup and can be replaced by
            // Start's caller.
            string record = ApprovalStore.DescribeRiskHistory(session.ProcessName, addressFilter);
            ConnectionStats stats;
            // stats stays null for a port with no closed sessions yet; BuildWarnings receives it
            // as it is.
            lock (sync) { portHistory.TryGetValue(session.PacketsIn, out stats); }
            List<Tally> warnings = ApprovalStore.BuildWarnings(session, rule.Mode == "device", record, 0, stats, DateTimeConvert.ToLocal(session.StartedAt).Hour, now);
            // Severity is the highest warning Count. Example: warnings with counts 2 and 3 give
            // Retries 3; no warnings give 0.
            session.Retries = warnings.Count == 0 ? 0 : warnings.Max(delegate(Tally item) { return item.Count; });
            // A device session shows its grant, known and whitelisted sessions show their detail,
            // and anything else reads "unknown address".
            session.Error = session.State == "device" ? "device grant: " + session.Owner
                 : session.State == "known" || session.State == "whitelisted" ? session.Owner
                 : "unknown address";
            if (session.State == "device" && !string.IsNullOrEmpty(record))
                session.Error += " - has a record (" + record + "), no alert: the address the phone unlocked";
            // Warning labels are turned into short phrases; labels without a mapping are shown as
            // they are.
            if (warnings.Count > 0) session.Error += " - " + string.Join("; ", warnings.Select(delegate(Tally item) {
                if (item.Label == "record")   return "has a record";
                if (item.Label == "nogrant")  return "NO GRANT";
                return item.Label == "concurrent" ? "second session" : item.Label == "country" ? "unusual country" :
                    item.Label == "hour" ? "unusual time" : item.Label;
            }).ToArray());
            // Each warning goes through RaiseAlert, which ignores a label this session has already
            // alerted on.
            foreach (Tally warning in warnings) RaiseAlert(session, warning);
            dirty = true;
        }

        // A device session that closed before it was assessed: it is classified now, and
        // anything not granted or whitelisted raises its "nogrant" alerts.
        private static void AssessShortConnection(ConnectionSession session, PortRule rule, DateTime now)
        {
            // Only device ports are checked here; short connections on accepted ports are just
            // closed.
            if (rule.Mode != "device") return;
            string detail;
            var grants = DeviceApprovalService.GrantsWithLanRules();
            List<HostEntry> hosts;
            lock (sync) { hosts = knownHosts; }
            session.State = Classify(session, rule, grants, hosts, now, out detail);
            session.Owner = detail;
            // A whitelisted short connection keeps its short-connection note and adds the matching
            // detail.
            if (session.State == "whitelisted") session.Error = "short connection (no session) - " + session.Owner;
            if (session.State == "device" || session.State == "whitelisted") return;
            // Only the "nogrant" warnings are raised, and Retries takes the Count of the last one
            // raised.
            List<Tally> warnings = ApprovalStore.BuildWarnings(session, true, null, 0, null, -1, now);
            foreach (Tally warning in warnings.Where(delegate(Tally item) { return item.Label == "nogrant"; }))
            { session.Retries = warning.Count; RaiseAlert(session, warning); }
        }

        // A session closed. It goes into the recent log with how long it lasted, and off the
        // open list. Called with sync held.
        private static void CloseSession(string key, ConnectionSession session, DateTime now)
        {
            // Must be called with sync held, because it changes openSessions, recentSessions and
            // portHistory.
            openSessions.Remove(key);
            session.UseCurrentTime = false;
            // An assessed TCP session ends now, a UDP datagram ends at its start, and a
            // never-assessed session ends at its start, which gives it no length.
            session.EndedAt = session.IsListening ? (session.Protocol == "UDP" ? session.StartedAt : now) : session.StartedAt;
            recentSessions.Add(session);
            // Keeps the newest 300. Example: at 301 entries, the one oldest entry is removed.
            if (recentSessions.Count > 300) recentSessions.RemoveRange(0, recentSessions.Count - 300);
            // Only assessed sessions feed the port history, so short connections do not shape what
            // counts as a usual country or hour later.
            if (session.IsListening)
            {
                ConnectionStats stats;
                // A new stats entry for a port gets the port number in PeakCount.
                if (!portHistory.TryGetValue(session.PacketsIn, out stats)) { portHistory[session.PacketsIn] = stats = new ConnectionStats { PeakCount = session.PacketsIn }; }
                // Records the country and the local start hour, which later feed the country and
                // hour warnings.
                stats.Record(session.RemoteHost, DateTimeConvert.ToLocal(session.StartedAt).Hour);
                portHistoryDirty = true;
            }
            string source = session.ProcessName + (session.RemoteAddress.Length <= 0 && session.RemoteHost.Length <= 0 ? ""
                : " (" + string.Join(", ", new[] { session.RemoteAddress, session.RemoteHost }.Where(delegate(string part) { return part.Length > 0; }).ToArray()) + ")");
            // UDP is shown as "UDP", an assessed TCP session shows its formatted duration, and the
            // rest show "short connection".
            string length = session.Protocol == "UDP" ? "UDP" : session.IsListening ? ApprovalStore.FormatDuration(session.ElapsedAt(now)) : "short connection";
            HistoryStore.Record("watch", session.ProcessName, session.PacketsIn, ApprovalStore.PortLabel(session.PacketsIn),
                session.State == "device" ? "device: " + session.Owner : session.State == "known" ? "known" : session.State == "whitelisted" ? "whitelisted" : session.State,
                ApprovalStore.PortLabel(session.PacketsIn) + " session from " + source + ", " + length, session.Error, false, session.Retries);
            dirty = true;
        }

        // Records an alert once per session and warning kind, writes it to the history and
        // passes it to the alert service.
        public static void RaiseAlert(ConnectionSession session, Tally warning)
        {
            // The key is session id plus warning label, so each session raises each kind of
            // warning at most once.
            lock (sync)
            {
                if (!alertKeys.Add(session.Path + "|" + warning.Label)) return;
                // Past 5000 keys the set is emptied, which bounds its size; keys recorded before
                // that no longer suppress repeats.
                if (alertKeys.Count > 5000) alertKeys.Clear();
                alerts.Add(new AlertEntry
                {
                    Id = NextId(), Time = DateTime.UtcNow,
                    Kind = warning.Label, Text = warning.Name,
                    Ip = session.ProcessName, Owner = session.RemoteAddress, Country = session.RemoteHost,
                    Session = session.Path, Cls = session.State,
                    Port = session.PacketsIn, Severity = warning.Count
                });
                // Keeps the newest 200 alerts.
                if (alerts.Count > 200) alerts.RemoveRange(0, alerts.Count - 200);
                dirty = true;
            }
            // The history record, log line and alert service call are made after the lock is
            // released.
            HistoryStore.Record("watch", session.ProcessName, session.PacketsIn, ApprovalStore.PortLabel(session.PacketsIn), session.State,
                warning.Name, "alert: " + warning.Label, false, warning.Count);
            // A warning Count of 3 or more is logged as HIGH, anything lower as MEDIUM.
            log("watched ports: " + (warning.Count >= 3 ? "HIGH " : "MEDIUM ") + warning.Name);
            AlertService.Raise("watch", warning.Name, new Dictionary<string, string>
            {
                { "Address", session.ProcessName }, { "Owner", session.RemoteAddress }, { "Country", session.RemoteHost }, { "Ports", ApprovalStore.PortLabel(session.PacketsIn) }, { "Detail", warning.Name }
            });
        }

        // The distinct addresses of the recorded unlocks.
        public static System.Collections.Generic.List<string> GetUnlockedAddresses()
        {
            // Only "unlock" entries with a non-empty address count, each address once, in the
            // order first recorded.
            lock (sync)
            {
                return unlocks.Where(delegate(UnlockEntry item) { return item.Kind == "unlock" && item.Ip.Length > 0; })
                    .Select(delegate(UnlockEntry item) { return item.Ip; })
                    .Distinct().ToList();
            }
        }

        // Records an unlock; the list keeps the last 200.
        public static void AddUnlock(string kind, string device, string ip, string ports, string country, System.DateTime until, int severity, string text)
        {
            // Null strings are stored as empty so that the snapshot and GetUnlockedAddresses never
            // see null.
            lock (sync)
            {
                unlocks.Add(new UnlockEntry
                {
                    Id = NextId(), Time = DateTime.UtcNow,
                    Kind = kind, Device = device ?? "", Ip = ip ?? "",
                    Ports = ports ?? "", Country = country ?? "",
                    Until = until, Severity = severity, Text = text ?? ""
                });
                // Keeps the newest 200 unlocks.
                if (unlocks.Count > 200) unlocks.RemoveRange(0, unlocks.Count - 200);
                dirty = true;
            }
        }

        // Records an alert raised elsewhere; the list keeps the last 200.
        public static void AddAlert(int port, string ip, string country, int severity, string kind, string text)
        {
            // Unlike RaiseAlert, this adds no de-duplication key and no history record; it only
            // adds the entry and marks the state for publishing.
            lock (sync)
            {
                alerts.Add(new AlertEntry
                {
                    Id = NextId(), Time = DateTime.UtcNow,
                    Kind = kind, Text = text,
                    Ip = ip ?? "", Country = country ?? "",
                    Port = port, Severity = severity
                });
                if (alerts.Count > 200) alerts.RemoveRange(0, alerts.Count - 200);
                dirty = true;
            }
        }

        // One session as plain values for the snapshot.
        private static Dictionary<string, object> ToSnapshot(ConnectionSession session, DateTime now)
        {
            // Maps the session's fields to snapshot names: Path is the id, ProcessName the source
            // address, PacketsIn the watched port, PacketsOut the remote port, LocalAddress the
            // program, RemoteAddress the owner, RemoteHost the country, Owner the classification
            // detail, Error the assessment text and Retries the severity. "end" is 0 while the
            // session is open.
            return new Dictionary<string, object>
            {
                { "id", session.Path }, { "ip", session.ProcessName }, { "port", session.PacketsIn }, { "proto", session.Protocol }, { "rport", session.PacketsOut },
                { "program", session.LocalAddress }, { "owner", session.RemoteAddress }, { "country", session.RemoteHost },
                { "cls", session.State }, { "device", session.Owner }, { "assess", session.Error }, { "sev", session.Retries },
                { "start", session.StartedAt.Ticks }, { "end", session.UseCurrentTime ? 0 : session.EndedAt.Ticks },
                { "seen", session.IsListening }, { "open", session.UseCurrentTime }, { "dur", (long)session.ElapsedAt(now).TotalSeconds },
                { "table", session.IsEstablished }
            };
        }

        // Writes the live state as JSON, flattened to plain numbers and strings.
        private static void Publish()
        {
            // Publishing builds the snapshot under sync but serialises and writes it outside the
            // lock.
            DateTime now = DateTime.UtcNow;
            Dictionary<string, object> snapshot;
            lock (sync)
            {
                // Sessions open but not yet assessed are left out of "open" unless they are UDP.
                snapshot = new Dictionary<string, object>
                {
                    { "t", now.Ticks },
                    { "ports", watchedPorts.Values.Select(delegate(PortRule item) { return new Dictionary<string, object>
                        { { "port", item.Port }, { "proto", item.Protocol }, { "mode", item.Mode }, { "program", item.Program } }; }).ToList() },
                    { "open", openSessions.Values.Where(delegate(ConnectionSession item) { return item.IsListening || item.Protocol == "UDP"; }).Select(delegate(ConnectionSession item) { return ToSnapshot(item, now); }).ToList() },
                    { "recent", recentSessions.Select(delegate(ConnectionSession item) { return ToSnapshot(item, now); }).ToList() },
                    { "alerts", alerts.Select(delegate(AlertEntry item) { return new Dictionary<string, object>
                        { { "id", item.Id }, { "t", item.Time.Ticks }, { "kind", item.Kind }, { "text", item.Text }, { "ip", item.Ip }, { "owner", item.Owner },
                          { "country", item.Country }, { "session", item.Session }, { "cls", item.Cls }, { "port", item.Port }, { "sev", item.Severity } }; }).ToList() },
                    { "unlocks", unlocks.Select(delegate(UnlockEntry item) { return new Dictionary<string, object>
                        { { "id", item.Id }, { "t", item.Time.Ticks }, { "kind", item.Kind }, { "device", item.Device }, { "ip", item.Ip },
                          { "ports", item.Ports }, { "country", item.Country }, { "until", item.Until.Ticks }, { "sev", item.Severity }, { "text", item.Text } }; }).ToList() },
                    { "relayer", DeviceApprovalService.status }, { "relayerError", DeviceApprovalService.statusDetail },
                    { "lastPoll", DeviceApprovalService.lastPollAt.Ticks }, { "nextPoll", DeviceApprovalService.nextPollAt.Ticks },
                    { "enforce", DeviceApprovalService.scopeError }, { "pollMs", DeviceApprovalService.lastPollMs }, { "pollTiming", DeviceApprovalService.lastPollText },
                    { "pollError", DeviceApprovalService.lastErrorText }, { "pollErrorAt", DeviceApprovalService.lastErrorAt.Ticks },
                    { "pollErrors", DeviceApprovalService.PollErrorsInRow }, { "tickMs", DeviceApprovalService.lastCheckMs },
                    { "applyStage", DeviceApprovalService.ApplyStage }
                };
                // dirty is cleared when the snapshot is taken, not when the write succeeds.
                dirty = false;
            }
            string error;
            // A failed write is not logged; lastPublish stays old, so the next poll tries again.
            if (SettingsStore.TryWriteFile(FilePath, serializer.Serialize(snapshot), out error)) lastPublish = now;
        }

        private static void RestoreState()
        {
            // Returns quietly when no saved state exists. Restored lists are not trimmed here; the
            // next add trims them to their limits.
            TrialStatus saved = TrialStatus.Load();
            if (saved == null) return;
            lock (sync)
            {
                foreach (AlertEntry alert in saved.Alerts) alerts.Add(alert);
                foreach (UnlockEntry unlock in saved.Unlocks) unlocks.Add(unlock);
                // Restored recent sessions keep their order, with sessions that were open at
                // shutdown appended after them.
                foreach (ConnectionSession session in saved.RecentConnections) { recentSessions.Add(session); }
                foreach (ConnectionSession session in saved.OpenConnections)
                {
                    // Sessions open at shutdown are restored as closed, ending at their last activity.
                    session.UseCurrentTime = false;
                    // Ending at the last activity keeps the recorded length limited to the time
                    // the session was last seen alive.
                    session.EndedAt = session.LastActivity;
                    recentSessions.Add(session);
                }
            }
        }
    }
}
