/*
 * Watches the machine's internet connections, learns how much traffic is normal for each hour of
 * the week, and after the learning period reacts to unusual inbound load, new listening ports,
 * beaconing, port 25 use and other outbound findings. Firewall events go through OnFirewallEvent
 * into per-program activity and per-contact timestamps. A one-minute timer runs Sample, which adds
 * a snapshot of the connection table, rolls everything into minute and hour windows, compares it
 * with the learned baseline and calls the Check methods. Findings end in HandleFinding or Trigger,
 * which quarantine a program, stop only a script, start a lockdown, or just log and alert, each
 * rate-limited through ShouldFire. A ten-second tick reconciles the quarantine list and ends
 * processes of stopped scripts, the baseline persists in baseline.dat under a named mutex, and a
 * JSON snapshot in traffic.json feeds BuildStatusText; OnFirewallEvent, SaveLearning and
 * QueueTrafficCheck do nothing until Start has set Running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Firewall;
using WebFilter;
using WinFwView;

namespace App.Controls
{
    /// <summary>
    /// Learns the normal internet traffic per hour of the week and reacts to unusual inbound and outbound activity.
    /// </summary>
    internal static class TrafficMonitor
    {
        /// <summary>
        /// Named mutex that LoadBaseline and SaveBaseline hold for up to 10 s, so that processes
        /// using the same data folder do not read and write baseline.dat at the same time; the
        /// Global prefix puts it in the namespace shared by all sessions.
        /// </summary>
        const string BaselineMutexName = "Global\\Quametix.Baseline";
        public static readonly string BaselinePath = Path.Combine(SettingsStore.DataFolder, "baseline.dat");
        public static readonly string TrafficJsonPath = Path.Combine(SettingsStore.DataFolder, "traffic.json");
        /// <summary>
        /// Guards current, history, contacts and internetCache, which are written both by firewall
        /// events and by the minute sample; for that reason every call to IsInternetAddress happens
        /// while this lock is held.
        /// </summary>
        static readonly object sync = new object();
        static Action<string> log = Ignore;
        static Timer minuteTimer;
        static Timer fastTimer;
        static Timer scriptTimer;
        public static volatile bool Running;
        /// <summary>
        /// Activity gathered from firewall events since the last sample; Sample swaps in a fresh
        /// dictionary and merges the old one into that minute's record.
        /// </summary>
        static Dictionary<string, ProgramActivity> current = new Dictionary<string, ProgramActivity>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One dictionary per past minute, oldest first, trimmed to FanOutWindowMinutes entries;
        /// Sample merges these into the window that fan-out counts use.
        /// </summary>
        static readonly List<Dictionary<string, ProgramActivity>> history = new List<Dictionary<string, ProgramActivity>>();
        /// <summary>
        /// Maps each "program|remote" key to the times of recent connection attempts (the last 70)
        /// for beaconing detection; Sample drops entries not seen for 3 hours.
        /// </summary>
        static readonly Dictionary<string, ConnectionTimes2> contacts = new Dictionary<string, ConnectionTimes2>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The four inbound lists hold the last 15 per-minute values: the actual connections and
        /// ban ranges, each next to the learned normal peak for that moment, and all four feed the
        /// rate finding.
        /// </summary>
        static readonly List<int> inboundConnHistory = new List<int>();
        static readonly List<int> inboundConnNormalHistory = new List<int>();
        static readonly List<int> inboundAddrHistory = new List<int>();
        static readonly List<int> inboundAddrNormalHistory = new List<int>();
        /// <summary>
        /// Learned per-hour-of-week peaks; it stays null until the first Sample loads it, and
        /// CheckReset replaces it.
        /// </summary>
        static UsageTracker baseline;
        /// <summary>
        /// hourSlot identifies the current week-and-hour bucket (-1 before the first sample or
        /// after a reset), and hourStart holds the local time of its first sample; hourSamples
        /// collects the per-minute values until FlushHour turns them into percentiles.
        /// </summary>
        static int hourSlot = -1;
        static DateTime hourStart;
        static readonly Dictionary<string, List<int>> hourSamples = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last firing time per rate-limit key, used by ShouldFire; keys fired with a window of an
        /// hour or more also cause the map to be written to FiredFilePath.
        /// </summary>
        static readonly Dictionary<string, DateTime> fired = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the time of each new listener seen in the last hour, one entry per listener;
        /// NewListenersMessage counts them.
        /// </summary>
        static readonly List<DateTime> newListenerTimes = new List<DateTime>();
        /// <summary>
        /// Newest 100 trigger records, which WriteSnapshot writes into traffic.json.
        /// </summary>
        static List<Dictionary<string, object>> recentEvents = new List<Dictionary<string, object>>();
        static DateTime lastSave = DateTime.MinValue;
        /// <summary>
        /// Caches whether an address is on the internet; Sample replaces it with an empty map every
        /// minute, so no answer is older than a minute, and it is capped at 50 000 entries.
        /// </summary>
        static Dictionary<string, bool> internetCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        static int lastInConns;
        static int lastInAddrs;
        static int lastPorts;
        /// <summary>
        /// -1 means no normal value is known yet, which DescribeLearnedLimit shows as "not learned
        /// yet".
        /// </summary>
        static int lastPortsNormal = -1;
        static int lastOutPrograms;
        static int lastOutConns;
        static List<object> topPrograms = new List<object>();
        /// <summary>
        /// Interlocked flag (0 or 1) that makes a minute sample return at once while the previous
        /// one is still running; fastTickBusy does the same for the fast tick.
        /// </summary>
        static int sampleBusy;
        public static readonly string FiredFilePath = Path.Combine(SettingsStore.DataFolder, "traffic-fired.txt");
        static bool firedLoaded;
        /// <summary>
        /// Last queue time per program, so a port 25 check for the same program runs at most once
        /// every 30 seconds.
        /// </summary>
        static readonly Dictionary<string, DateTime> port25Checks = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        static int fastTickBusy;
        static DateTime lastReconcile = DateTime.MinValue;
        /// <summary>
        /// Last seen file stamp of the quarantine list, so RunFastTick reconciles only when the
        /// stamp changed or five minutes have passed.
        /// </summary>
        static string quarantineStamp = "";
        /// <summary>
        /// Quarantine entries whose script is on the stop list. The list is replaced as a whole and
        /// never changed in place, so a reader takes one reference and loops over it without a
        /// lock.
        /// </summary>
        static volatile List<ProgramState> stoppedScripts = new List<ProgramState>();
        /// <summary>
        /// Process ids whose script check CheckScriptStart has already queued; guarded by locking
        /// the set itself.
        /// </summary>
        static readonly HashSet<int> stoppingPids = new HashSet<int>();
        public static readonly string WindowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        static readonly bool isServer = MainForm.IsServerOperatingSystem();
        /// <summary>
        /// Both caches map a path to a result tagged with the file's size and write time, so a
        /// changed file is examined again; each cache is emptied once it holds more than 5000
        /// entries.
        /// </summary>
        static readonly Dictionary<string, SignerCacheEntry> signerCache = new Dictionary<string, SignerCacheEntry>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, SignerCacheEntry> hashCache = new Dictionary<string, SignerCacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Raises the serializer limit to 8 MiB (8 388 608 characters) so a large snapshot still
        /// serializes.
        /// </summary>
        static readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 8388608 };
        /// <summary>
        /// Serializes writes of traffic.json between the sample timer and callers of
        /// PublishSnapshot.
        /// </summary>
        static readonly object publishLock = new object();

        /// <summary>
        /// Native call used by CloseProgramConnections with a MibTcpRow; a return of zero counts as
        /// success.
        /// </summary>
        [DllImport("iphlpapi.dll", EntryPoint = "SetTcpEntry")]
        static extern uint SetTcpEntry(ref MibTcpRow row);

        /// <summary>
        /// Starts monitoring once: the check under sync turns a second call into a no-op. The
        /// timers start staggered: the script scan after 3 s and then every 3 s, the fast tick
        /// after 5 s and then every 10 s, and the first minute sample after 20 s.
        /// </summary>
        public static void Start(Action<string> logger)
        {
            lock (sync)
            {
                if (Running) return;
                Running = true;
            }
            // A null logger becomes Ignore, so log calls never need a null check.
            log = logger ?? Ignore;
            // Restores the recent events before any timer can write a snapshot, so traffic.json
            // keeps the earlier list; if this fails the list just starts empty.
            try { LoadRecentEvents(); } catch { }
            minuteTimer = new Timer(_ => RunMinuteSample(), null, 20000, 60000);
            fastTimer = new Timer(_ => RunFastTick(), null, 5000, 10000);
            scriptTimer = new Timer(_ => ScriptResolver.ScanRunningInterpreters(), null, 3000, 3000);
        }

        /// <summary>
        /// Flushes the partial hour into the baseline and writes baseline.dat. It does nothing
        /// before Start or before the first sample has loaded a baseline, and it swallows every
        /// error.
        /// </summary>
        public static void SaveLearning()
        {
            if (!Running) return;
            try
            {
                if (baseline != null)
                {
                    FlushHour();
                    SaveBaseline();
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles one firewall event. Only TCP events with a remote address and a positive port
        /// are used. The method normalizes the program, may end a stopped script, and queues script
        /// resolution and a port 25 check. Then, under sync, it records the connection in the
        /// current minute and in the contact timeline, but only when the remote is on the internet.
        /// </summary>
        public static void OnFirewallEvent(FwEvent ev)
        {
            if (!Running || ev == null || !string.Equals(ev.Protocol, "TCP", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                string remote = ev.DstIp;
                if (string.IsNullOrEmpty(remote) || ev.DstPort <= 0) return;
                string program = NormalizeProgram(ev.Process, ev.Pid);
                if (program == null) return;
                // CheckScriptStart and the port 25 queue run before the internet test below; the
                // port 25 check does its own internet test.
                CheckScriptStart(program, ev.Pid);
                ScriptResolver.QueueResolve(ev.Pid, program);
                if (ev.DstPort == 25) QueuePort25Check(program, NetworkInfo.CanonicalAddress(remote) ?? remote, ev.Pid, DateTimeConvert.ToUtc(ev.Time));
                DateTime time = DateTimeConvert.ToUtc(ev.Time);
                lock (sync)
                {
                    if (!IsInternetAddress(remote)) return;
                    ProgramActivity activity;
                    if (!current.TryGetValue(program, out activity))
                    {
                        // A new program is ignored once 3000 programs are tracked this minute, and
                        // a new program-remote pair once 20 000 contacts exist; entries that
                        // already exist keep recording.
                        if (current.Count >= 3000) return;
                        current[program] = activity = new ProgramActivity();
                    }
                    activity.RecordConnection(remote, ev.DstPort, ev.SrcPort, ev.Pid, false);
                    // RecordConnection stamps Port25Time with the current time; the event's own
                    // time replaces that stamp, so a script lookup for this connection uses the
                    // moment it actually happened.
                    if (ev.DstPort == 25 && ev.Pid > 0) activity.Port25Time = time;
                    string key = program + "|" + remote;
                    ConnectionTimes2 times;
                    if (!contacts.TryGetValue(key, out times))
                    {
                        if (contacts.Count >= 20000) return;
                        contacts[key] = times = new ConnectionTimes2();
                    }
                    times.Times.Add(time);
                    times.LastSeen = time;
                    // Keeps only the latest 70 times per contact; with 72 entries, for example,
                    // the first two are removed.
                    if (times.Times.Count > 70) times.Times.RemoveRange(0, times.Times.Count - 70);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs Sample in self-test mode once to time a cold start, then runs it rounds more times
        /// to average wall and CPU time, and reports the counts of the last round. Self-test mode
        /// skips the checks, saving and publishing, but it still updates the in-memory history and,
        /// when one is loaded, the baseline.
        /// </summary>
        internal static string BuildLiveSampleReport(int rounds)
        {
            Stopwatch first = Stopwatch.StartNew();
            Sample(true);
            first.Stop();
            Process self = Process.GetCurrentProcess();
            TimeSpan cpuBefore = self.TotalProcessorTime;
            Stopwatch all = Stopwatch.StartNew();
            for (int i = 0; i < rounds; i++) Sample(true);
            all.Stop();
            self.Refresh();
            // CPU time per round: 30 ms of process CPU over 10 rounds gives 3 ms, for example;
            // Math.Max keeps rounds of 0 from dividing by zero.
            double cpuPerRound = (self.TotalProcessorTime - cpuBefore).TotalMilliseconds / Math.Max(1, rounds);
            var sb = new StringBuilder();
            sb.AppendLine("INFO  live sample (read-only, " + rounds + " rounds): inbound from the internet " + lastInConns + " connections from " + lastInAddrs + " addresses; " + lastPorts + " listening ports (" + baseline.KeyTotals.Count + " port+program pairs); outbound " + lastOutConns + " internet connections by " + lastOutPrograms + " programs");
            foreach (Dictionary<string, object> top in topPrograms.Cast<Dictionary<string, object>>().Take(5))
                sb.AppendLine("INFO    " + top["p"] + ": " + top["conns"] + " connections, " + top["remotes"] + " addresses");
            sb.AppendLine("INFO  first sample (caches empty): " + first.Elapsed.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms wall");
            // A sample runs every 60 s, so CPU milliseconds divided by 600 give the percent of one
            // core: 3 ms / 60 000 ms × 100 = 0.005 %.
            sb.AppendLine("INFO  cost: " + (all.Elapsed.TotalMilliseconds / Math.Max(1, rounds)).ToString("0.0", CultureInfo.InvariantCulture) + " ms wall, " + cpuPerRound.ToString("0.0", CultureInfo.InvariantCulture) + " ms CPU per 60 s sample = " + (cpuPerRound / 600d).ToString("0.000", CultureInfo.InvariantCulture) + " % of one core; baseline in memory after it: " + baseline.Serialize().Length.ToString("N0", CultureInfo.InvariantCulture) + " bytes as a file");
            return sb.ToString();
        }

        /// <summary>
        /// Turns a process path into the program key used everywhere else. Pid 4 or a "System" path
        /// becomes "System". An empty path, "-" or a "[Process ID" placeholder gives null, and the
        /// caller skips it. Any other path comes back in its DOS form.
        /// </summary>
        internal static string NormalizeProgram(string path, int pid)
        {
            string dos = string.IsNullOrEmpty(path) || path == "-" ? "" : NtPath.ToDos(path);
            if (pid == 4 || string.Equals(dos, "System", StringComparison.OrdinalIgnoreCase) || dos.StartsWith("[Process ID : 4]")) return "System";
            if (dos.Length == 0 || dos.StartsWith("[Process ID")) return null;
            return dos;
        }

        /// <summary>
        /// Decides whether an address is on the internet: it must not be private or loopback, and
        /// an IPv6 address (one that contains a colon) must also not be LAN. Callers must hold
        /// sync, because the cache is a plain dictionary.
        /// </summary>
        static bool IsInternetAddress(string address)
        {
            bool result;
            if (internetCache.TryGetValue(address, out result)) return result;
            result = !NetworkInfo.IsPrivateAddress(address) && !NetworkInfo.IsLoopbackAddress(address) && (address.IndexOf(':') < 0 || !NetworkInfo.IsLanAddress(address));
            if (internetCache.Count < 50000) internetCache[address] = result;
            return result;
        }

        /// <summary>
        /// Minute timer callback. The flag makes an overlapping tick return at once, and any
        /// failure is logged and saved as a problem note instead of stopping the timer.
        /// </summary>
        static void RunMinuteSample()
        {
            if (Interlocked.Exchange(ref sampleBusy, 1) == 1) return;
            try
            {
                try
                {
                    Sample(false);
                }
                catch (Exception ex)
                {
                    log("traffic: " + ex.Message);
                    ProblemReporter.SaveProblemNote("traffic-sample", "Automatic protection (unusual traffic) failed", "TrafficWatch.Minute failed.", ex, false);
                }
            }
            finally
            {
                Interlocked.Exchange(ref sampleBusy, 0);
            }
        }

        /// <summary>
        /// The minute sample. It reads the connection table, counts inbound internet connections on
        /// listening TCP ports and gathers outbound activity per program, then merges this with the
        /// minute's firewall events. Next it updates the hour samples and the listener memory;
        /// after learning, with an active licence, it runs the inbound, listener and outbound
        /// checks. With selfTest it uses default settings and a fresh baseline when none is loaded,
        /// and returns before the checks.
        /// </summary>
        static void Sample(bool selfTest)
        {
            DateTime now = DateTime.UtcNow;
            DateTime localNow = now.ToLocalTime();
            if (baseline == null)
            {
                // A null from LoadBaseline means the file could not be read or the mutex was not
                // taken; the sample is skipped and the next minute tries again.
                if (!selfTest) baseline = LoadBaseline();
                else baseline = new UsageTracker { StartTicks = now.Ticks };
                if (baseline == null) return;
            }
            DetectionSettings settings = selfTest ? new DetectionSettings() : TrafficSettings.Current;
            if (!selfTest) CheckReset(now);
            // Learning stays true while now is within LearningDays of the baseline's start;
            // nothing triggers during learning.
            bool learning = baseline.IsWithinWindow(now, settings.LearningDays);
            List<Conn> conns = Connections.List();
            var tcpListenPorts = new HashSet<int>();
            var listeners = new Dictionary<string, Conn>(StringComparer.OrdinalIgnoreCase);
            var listenPorts = new HashSet<string>();
            foreach (Conn conn in conns)
            {
                // First pass over the table, for listening sockets only; the TCP ports collected
                // here let the second pass tell inbound connections apart.
                if (conn.State != "LISTEN") continue;
                if (conn.Proto == "TCP") tcpListenPorts.Add(conn.LocalPort);
                string program = NormalizeProgram(conn.Path, conn.Pid) ?? "?";
                listenPorts.Add(conn.Proto + "/" + conn.LocalPort);
                string key = Heuristics.FormatEndpoint(conn.Proto, conn.LocalPort, program);
                Conn known;
                // Several sockets can share one listener key. The first one is kept unless it is
                // bound to loopback, so a non-loopback binding wins whenever one exists.
                if (!listeners.TryGetValue(key, out known) || IsLoopback(NetworkInfo.HostOf(known.Local))) listeners[key] = conn;
            }
            int inboundConns = 0;
            var inboundRanges = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var live = new Dictionary<string, ProgramActivity>(StringComparer.OrdinalIgnoreCase);
            var allowedCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ProgramActivity> minute;
            lock (sync)
            {
                // Fresh cache every minute, replaced under sync because firewall events use it
                // too.
                internetCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (Conn conn in conns)
                {
                    // Only TCP connections that are established or still opening count; && binds
                    // tighter than ||, so a non-TCP entry is skipped whatever its state.
                    if (conn.Proto != "TCP" || conn.State != "ESTABLISHED" && conn.State != "SYN-SENT") continue;
                    string remote = NetworkInfo.HostOf(conn.Remote);
                    int remotePort;
                    int.TryParse(NetworkInfo.PortOf(conn.Remote), out remotePort);
                    if (string.IsNullOrEmpty(remote) || !IsInternetAddress(remote)) continue;
                    // A connection whose local port is a TCP listening port counts as inbound;
                    // every other connection counts as outbound for the program that owns it.
                    // Inbound counts only established connections and skips remotes the exception
                    // list allows, and an error from that list counts as not allowed. Answers are
                    // cached per remote for this sample.
                    if (tcpListenPorts.Contains(conn.LocalPort))
                    {
                        if (conn.State != "ESTABLISHED") continue;
                        bool allowed;
                        if (!allowedCache.TryGetValue(remote, out allowed))
                        {
                            try { allowed = ScanExceptionList.IsAddressAllowed(remote); }
                            catch { allowed = false; }
                            allowedCache[remote] = allowed;
                        }
                        if (allowed) continue;
                        inboundConns++;
                        // Addresses are counted as ban ranges, so several addresses in one range
                        // count once.
                        inboundRanges.Add(NetworkInfo.ToBanRange(remote));
                    }
                    else
                    {
                        string program = NormalizeProgram(conn.Path, conn.Pid);
                        if (program == null) continue;
                        ProgramActivity activity;
                        if (!live.TryGetValue(program, out activity)) live[program] = activity = new ProgramActivity();
                        activity.RecordConnection(remote, remotePort, conn.LocalPort, conn.Pid, conn.State == "ESTABLISHED");
                    }
                }
                // The firewall events gathered since the last sample become this minute's record,
                // and the live connections are merged in; a program seen both ways is counted once
                // per connection key.
                minute = current;
                current = new Dictionary<string, ProgramActivity>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, ProgramActivity> pair in live)
                {
                    ProgramActivity known;
                    if (!minute.TryGetValue(pair.Key, out known)) minute[pair.Key] = pair.Value;
                    else Merge(known, pair.Value);
                }
                history.Add(minute);
                while (history.Count > Math.Max(1, settings.FanOutWindowMinutes)) history.RemoveAt(0);
                foreach (string key in contacts.Where(p => (now - p.Value.LastSeen).TotalHours > 3d).Select(p => p.Key).ToList())
                    contacts.Remove(key);
            }
            // RollHour runs before the normal values are read and the new samples are added, so a
            // new hour starts with an empty sample set; the normal values come from the baseline,
            // not from this minute.
            RollHour(localNow);
            int normalInConns = baseline.PeakUsage("in.conn", localNow);
            int normalInAddrs = baseline.PeakUsage("in.addr", localNow);
            int normalPorts = baseline.PeakUsage("ports", localNow);
            AddHourSample("in.conn", inboundConns);
            AddHourSample("in.addr", inboundRanges.Count);
            AddHourSample("ports", listenPorts.Count);
            PushHistory(inboundConnHistory, inboundConns);
            PushHistory(inboundConnNormalHistory, normalInConns);
            PushHistory(inboundAddrHistory, inboundRanges.Count);
            PushHistory(inboundAddrNormalHistory, normalInAddrs);
            // Sums every minute in history, this one included, per program; the remote counts over
            // this window feed the fan-out findings and the "pr:" hour samples.
            var window = new Dictionary<string, ProgramActivity>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, ProgramActivity> past in history)
            {
                foreach (KeyValuePair<string, ProgramActivity> pair in past)
                {
                    ProgramActivity sum;
                    if (!window.TryGetValue(pair.Key, out sum)) window[pair.Key] = sum = new ProgramActivity();
                    Merge(sum, pair.Value);
                }
            }
            int outboundConns = 0;
            foreach (KeyValuePair<string, ProgramActivity> pair in minute)
            {
                // "pc:" samples hold each program's connection count this minute; "pr:" samples
                // hold its distinct remote ranges over the window and are recorded only for
                // programs active this minute.
                AddHourSample("pc:" + pair.Key, pair.Value.ConnectionKeys.Count);
                outboundConns += pair.Value.ConnectionKeys.Count;
            }
            foreach (KeyValuePair<string, ProgramActivity> pair in window)
            {
                if (minute.ContainsKey(pair.Key)) AddHourSample("pr:" + pair.Key, pair.Value.RemoteAddresses.Count);
            }
            UpdateSparkline(now, inboundConns, outboundConns);
            lastInConns = inboundConns;
            lastInAddrs = inboundRanges.Count;
            lastPorts = listenPorts.Count;
            lastPortsNormal = normalPorts;
            lastOutPrograms = minute.Count;
            lastOutConns = outboundConns;
            // Keeps the 8 programs with the most connections this minute, for the snapshot and the
            // live report.
            topPrograms = minute.OrderByDescending(p => p.Value.ConnectionKeys.Count).Take(8).Select(p => DescribeProgram(p, window, localNow)).ToList();
            var newListeners = new List<string>();
            // Here KeyTotals holds the last-seen time of each listener key in UTC ticks. A
            // listener not seen in the last 7 days counts as new, and every current listener is
            // stamped with now.
            foreach (string key in listeners.Keys)
            {
                long seen;
                bool known = baseline.KeyTotals.TryGetValue(key, out seen) && (now - new DateTime(seen, DateTimeKind.Utc)).TotalDays <= 7d;
                if (!known) newListeners.Add(key);
                baseline.KeyTotals[key] = now.Ticks;
            }
            // Above 5000 keys the oldest stamps are dropped: 5003 keys lose the 3 with the
            // smallest ticks, for example. After that, keys not seen for 30 days are removed as
            // well.
            if (baseline.KeyTotals.Count > 5000)
            {
                foreach (string key in baseline.KeyTotals.OrderBy(p => p.Value).Take(baseline.KeyTotals.Count - 5000).Select(p => p.Key).ToList())
                    baseline.KeyTotals.Remove(key);
            }
            foreach (string key in baseline.KeyTotals.Where(p => (now - new DateTime(p.Value, DateTimeKind.Utc)).TotalDays > 30d).Select(p => p.Key).ToList())
                baseline.KeyTotals.Remove(key);
            // Self-test flushes the samples into the baseline, so the reported file size includes
            // them, and stops before the checks, saving and publishing.
            if (selfTest)
            {
                FlushHour();
                return;
            }
            // Checks run only after learning and with an active licence; the listener and outbound
            // groups also need their own setting, while the inbound check runs whenever these two
            // conditions hold.
            if (!learning && LicenseManager.Active)
            {
                CheckInbound(settings, now);
                if (settings.FanOutEnabled) CheckListeners(settings, now, newListeners, listeners, listenPorts.Count, normalPorts);
                if (settings.AttackerWaveEnabled) CheckOutbound(settings, now, localNow, window, minute);
            }
            else if (learning)
            {
                // While learning, the new-listener times are dropped, so the first hour after
                // learning does not count listeners seen during it.
                lock (newListenerTimes) newListenerTimes.Clear();
            }
            // Saves at most every 10 minutes; the flush first writes the samples of the hour so
            // far into the baseline.
            if ((now - lastSave).TotalMinutes >= 10d)
            {
                FlushHour();
                SaveBaseline();
            }
            Publish(settings, now, learning);
        }

        /// <summary>
        /// Builds one entry of the top list: the program key, its connections this minute, its
        /// distinct remote ranges over the window (this minute's ranges when the program is not in
        /// the window) and the learned "pr:" peak for now.
        /// </summary>
        static object DescribeProgram(KeyValuePair<string, ProgramActivity> pair, Dictionary<string, ProgramActivity> window, DateTime localNow)
        {
            ProgramActivity sum;
            window.TryGetValue(pair.Key, out sum);
            var description = new Dictionary<string, object>();
            description.Add("p", pair.Key);
            description.Add("conns", pair.Value.ConnectionKeys.Count);
            description.Add("remotes", sum != null ? sum.RemoteAddresses.Count : pair.Value.RemoteAddresses.Count);
            description.Add("normal", baseline.PeakUsage("pr:" + pair.Key, localNow));
            return description;
        }

        static bool IsLoopback(string address)
        {
            return address == "127.0.0.1" || address == "::1" || (address ?? "").StartsWith("127.");
        }

        /// <summary>
        /// Adds source into target under the same limits RecordConnection keeps: 20 000 connection
        /// keys and ranges, 5000 remotes with up to 2000 ports each, 2000 ports with up to 5000
        /// ranges each, and 64 process ids. Pids already known keep counting past that limit.
        /// Single values, such as the port 25 details and the last pid, take the source's value
        /// whenever the source has one.
        /// </summary>
        static void Merge(ProgramActivity target, ProgramActivity source)
        {
            foreach (string key in source.ConnectionKeys)
                if (target.ConnectionKeys.Count < 20000) target.ConnectionKeys.Add(key);
            foreach (string range in source.RemoteAddresses)
                if (target.RemoteAddresses.Count < 20000) target.RemoteAddresses.Add(range);
            foreach (KeyValuePair<string, HashSet<int>> pair in source.PortsByRemote)
            {
                HashSet<int> ports;
                if (!target.PortsByRemote.TryGetValue(pair.Key, out ports))
                {
                    if (target.PortsByRemote.Count >= 5000) continue;
                    target.PortsByRemote[pair.Key] = ports = new HashSet<int>();
                }
                foreach (int port in pair.Value)
                    if (ports.Count < 2000) ports.Add(port);
            }
            foreach (KeyValuePair<int, HashSet<string>> pair in source.RemotesByPort)
            {
                HashSet<string> remotes;
                if (!target.RemotesByPort.TryGetValue(pair.Key, out remotes))
                {
                    if (target.RemotesByPort.Count >= 2000) continue;
                    target.RemotesByPort[pair.Key] = remotes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
                foreach (string remote in pair.Value)
                    if (remotes.Count < 5000) remotes.Add(remote);
            }
            if (source.Port25Seen)
            {
                target.Port25Seen = true;
                target.Port25Remote = source.Port25Remote;
            }
            foreach (KeyValuePair<int, int> pair in source.CountByPid)
            {
                int count;
                target.CountByPid.TryGetValue(pair.Key, out count);
                if (count > 0 || target.CountByPid.Count < 64) target.CountByPid[pair.Key] = count + pair.Value;
            }
            if (source.Port25Pid > 0)
            {
                target.Port25Pid = source.Port25Pid;
                target.Port25Time = source.Port25Time;
            }
            if (source.LastPid > 0) target.LastPid = source.LastPid;
            if (source.LastLocalPort > 0) target.LastLocalPort = source.LastLocalPort;
            if (source.HasEstablished) target.HasEstablished = true;
        }

        /// <summary>
        /// Appends the value and keeps the newest 15; the 16th push drops the oldest, for example.
        /// </summary>
        static void PushHistory(List<int> list, int value)
        {
            list.Add(value);
            if (list.Count > 15) list.RemoveAt(0);
        }

        /// <summary>
        /// Computes the week-and-hour bucket as WeekIndex × 168 hours plus the hour of the week:
        /// week 3 at hour 50 gives 3 × 168 + 50 = 554. When the bucket changes, the old hour is
        /// flushed and its samples cleared; the very first call (hourSlot -1) only sets the bucket.
        /// </summary>
        static void RollHour(DateTime localTime)
        {
            int slot = UsageTracker.WeekIndex(localTime) * 168 + UsageTracker.HourOfWeek(localTime);
            if (hourSlot >= 0 && slot != hourSlot)
            {
                FlushHour();
                hourSamples.Clear();
            }
            if (slot != hourSlot)
            {
                hourSlot = slot;
                hourStart = localTime;
            }
        }

        /// <summary>
        /// Adds one minute value to the current hour, with at most 4000 keys and 120 values per
        /// key; values over either limit are dropped.
        /// </summary>
        static void AddHourSample(string key, int value)
        {
            List<int> samples;
            if (!hourSamples.TryGetValue(key, out samples))
            {
                if (hourSamples.Count >= 4000) return;
                hourSamples[key] = samples = new List<int>();
            }
            if (samples.Count < 120) samples.Add(value);
        }

        /// <summary>
        /// Writes the 95th percentile of each key's minute values into the baseline, for the span
        /// from hourStart to now. The samples are not cleared here: a mid-hour save records the
        /// values so far, and the flush at the hour change records them again along with the rest.
        /// It then sets the start time if it is unset and trims the tracked programs to the default
        /// MaxTrackedEntries.
        /// </summary>
        static void FlushHour()
        {
            if (baseline == null || hourSlot < 0) return;
            DateTime now = DateTime.UtcNow;
            foreach (KeyValuePair<string, List<int>> pair in hourSamples)
            {
                if (pair.Value.Count > 0) baseline.RecordSample(pair.Key, hourStart, now, UsageTracker.Percentile(pair.Value, 95d));
            }
            if (baseline.StartTicks <= 0L) baseline.StartTicks = now.Ticks;
            baseline.RemoveTopPrograms(new DetectionSettings().MaxTrackedEntries);
        }

        /// <summary>
        /// Keeps 24 hourly maxima for the sparkline; here TotalEvents stores, as ticks, the UTC
        /// hour that slot 23 belongs to. When the hour moves on, both arrays shift left once per
        /// elapsed hour, at most 24 times, zeroing the new slot: a last hour of 10:00 and now 13:00
        /// give 3 shifts, so 11:00 and 12:00 show 0. A clock that went back gives 0 shifts, and an
        /// unset hour clears all 24 slots.
        /// </summary>
        static void UpdateSparkline(DateTime now, int inbound, int outbound)
        {
            long hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).Ticks;
            if (baseline.TotalEvents != hour)
            {
                long elapsed = baseline.TotalEvents <= 0L ? 24L : Math.Max(0L, (hour - baseline.TotalEvents) / TimeSpan.TicksPerHour);
                for (long i = 0; i < Math.Min(24L, elapsed); i++)
                {
                    Array.Copy(baseline.HourlyOffsetsA, 1, baseline.HourlyOffsetsA, 0, 23);
                    baseline.HourlyOffsetsA[23] = 0;
                    Array.Copy(baseline.HourlyOffsetsB, 1, baseline.HourlyOffsetsB, 0, 23);
                    baseline.HourlyOffsetsB[23] = 0;
                }
                baseline.TotalEvents = hour;
            }
            // Slot 23 keeps the highest minute value of the current hour.
            baseline.HourlyOffsetsA[23] = Math.Max(baseline.HourlyOffsetsA[23], inbound);
            baseline.HourlyOffsetsB[23] = Math.Max(baseline.HourlyOffsetsB[23], outbound);
        }

        /// <summary>
        /// A reset is requested by writing a new TrafficResetAt stamp. When that stamp differs from
        /// the baseline's label, a new baseline starts learning now, labelled with the stamp so the
        /// reset happens only once. Hour samples and inbound histories are cleared, while the
        /// minute history and the contacts are kept.
        /// </summary>
        static void CheckReset(DateTime now)
        {
            string stamp = ProtectionSettings.GetString("TrafficResetAt", "");
            if (stamp.Length == 0 || stamp == baseline.Label) return;
            baseline = new UsageTracker { StartTicks = now.Ticks, Label = stamp };
            hourSamples.Clear();
            hourSlot = -1;
            inboundConnHistory.Clear();
            inboundConnNormalHistory.Clear();
            inboundAddrHistory.Clear();
            inboundAddrNormalHistory.Clear();
            Trigger("reset", "", "Learning restarted - the normal traffic is learned again for " + TrafficSettings.Current.LearningDays + " days", "learning", 0, "", 0, false);
            SaveBaseline();
        }

        /// <summary>
        /// Rate limit: returns true and records now when key has not fired within the given number
        /// of minutes. The map is loaded once from FiredFilePath, so long windows survive a
        /// restart. Above 5000 keys, entries older than 2 days are pruned. Only windows of 60
        /// minutes or more rewrite the file, which then holds every key fired in the last 2 days,
        /// with tabs and line breaks in keys replaced by spaces.
        /// </summary>
        static bool ShouldFire(string key, double minutes)
        {
            DateTime now = DateTime.UtcNow;
            lock (fired)
            {
                if (!firedLoaded)
                {
                    firedLoaded = true;
                    try
                    {
                        if (File.Exists(FiredFilePath))
                        {
                            foreach (string line in File.ReadAllLines(FiredFilePath))
                            {
                                // Splits each "key<TAB>ticks" line at the last tab; tab > 0
                                // rejects lines with no tab or an empty key, and stamps that are
                                // zero, negative or in the future are skipped.
                                int tab = line.LastIndexOf('\t');
                                long ticks;
                                if (tab > 0 && long.TryParse(line.Substring(tab + 1), out ticks) && ticks > 0L && ticks <= now.Ticks)
                                    fired[line.Substring(0, tab)] = new DateTime(ticks, DateTimeKind.Utc);
                            }
                        }
                    }
                    catch { }
                }
                DateTime last;
                if (fired.TryGetValue(key, out last) && (now - last).TotalMinutes < minutes) return false;
                fired[key] = now;
                if (fired.Count > 5000)
                {
                    foreach (string old in fired.Where(p => (now - p.Value).TotalDays > 2d).Select(p => p.Key).ToList())
                        fired.Remove(old);
                }
                if (minutes >= 60d)
                {
                    try
                    {
                        File.WriteAllLines(FiredFilePath, fired.Where(p => (now - p.Value).TotalDays <= 2d)
                            .Select(p => p.Key.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ") + "\t" + p.Value.Ticks).ToArray());
                    }
                    catch { }
                }
            }
            return true;
        }

        /// <summary>
        /// Inbound flood check: the rate finding compares the recent actual and normal inbound
        /// counts. When Under Attack mode is already on, it only logs, at most hourly per finding.
        /// Otherwise, at most every 30 minutes per finding, it starts Under Attack mode for
        /// ReportIntervalHours and notifies.
        /// </summary>
        static void CheckInbound(DetectionSettings settings, DateTime now)
        {
            DisplayOptions finding = Heuristics.BuildRateFinding(inboundConnHistory, inboundConnNormalHistory, inboundAddrHistory, inboundAddrNormalHistory, false, settings);
            if (finding == null) return;
            if (UnderAttackMode.Active)
            {
                if (ShouldFire("ua-on|" + finding.Title, 60d)) Trigger(finding.Title, "", finding.Description, "Under Attack mode is already on", 1, "", 0, false);
            }
            else
            {
                if (!ShouldFire(finding.Title, 30d)) return;
                UnderAttackMode.Engage(TimeSpan.FromHours(settings.ReportIntervalHours), "automatic: " + Heuristics.KindLabel(finding.Title).ToLowerInvariant() + " - " + finding.Description, null, UnderAttackMode.BlockTools);
                Trigger(finding.Title, "", finding.Description, "Under Attack started automatically (" + settings.ReportIntervalHours + " h)", 2, "", 0, true);
            }
        }

        /// <summary>
        /// Runs two checks on listening ports. First, the count of new listeners in the last hour
        /// may produce a summary alert, rate-limited by NewListenPortWindowMinutes and naming up to
        /// 8 of this sample's new listeners. Second, each new listener of an unsigned program that
        /// is reachable from the internet gets its own alert, at most once a day per listener key.
        /// </summary>
        static void CheckListeners(DetectionSettings settings, DateTime now, List<string> newListeners, Dictionary<string, Conn> listeners, int portCount, int normalPorts)
        {
            List<DateTime> recent;
            lock (newListenerTimes)
            {
                for (int i = 0; i < newListeners.Count; i++) newListenerTimes.Add(now);
                newListenerTimes.RemoveAll(t => (now - t).TotalMinutes > 60d);
                recent = newListenerTimes.ToList();
            }
            int count;
            string message = Heuristics.NewListenersMessage(recent, now, settings, out count);
            if (message != null && ShouldFire("listeners", settings.NewListenPortWindowMinutes))
            {
                string[] names = newListeners.Select(key => DescribeListener(listeners[key])).Take(8).ToArray();
                Trigger("listeners", "", message + (names.Length > 0 ? ": " + string.Join(", ", names) : ""), "notified", 1, "", 0, true);
            }
            List<FwRule> rules = null;
            bool? inboundBlocked = null;
            bool? inboundAllowed = null;
            foreach (string key in newListeners)
            {
                Conn conn = listeners[key];
                string program = NormalizeProgram(conn.Path, conn.Pid);
                // Skipped here: System, loopback-only bindings, UDP ports from 49152 up, this
                // program and processes the classifier names, signed files, and programs that
                // already have their block rule.
                if (program == null || program == "System") continue;
                if (IsLoopback(NetworkInfo.HostOf(conn.Local))) continue;
                if (conn.Proto == "UDP" && conn.LocalPort >= 49152) continue;
                if (MainForm.IsQuametixExecutable(program) || Heuristics.ClassifyProcess(program, WindowsFolder, OutboundGuard.OwnExe) != null) continue;
                if (!IsUnsigned(program)) continue;
                if (FirewallHelper.FindRule("Quametix Block internet inbound " + FileNameOnly(program) + " {" + MainForm.ComputeShortHash(program) + "}") != null) continue;
                // The daily mark is set here, before the firewall checks below, so a listener that
                // those checks skip is not checked again for a day.
                if (!ShouldFire("listener|" + key, 1440d)) continue;
                try
                {
                    // The rule list and the inbound state are fetched at most once per call, and
                    // only when a listener gets this far; a failure leaves openBy null, and the
                    // listener is skipped.
                    if (rules == null) rules = FirewallRules.List() ?? new List<FwRule>();
                    if (OutboundGuard.IsPublished(program, new[] { conn.LocalPort }, rules)) continue;
                }
                catch { }
                string openBy = null;
                try
                {
                    if (!inboundBlocked.HasValue)
                    {
                        bool blocked, allowed;
                        OutboundGuard.CurrentInboundState(out blocked, out allowed);
                        inboundBlocked = blocked;
                        inboundAllowed = allowed;
                    }
                    openBy = OutboundGuard.InboundOpen(rules, conn.Proto, inboundBlocked.Value, inboundAllowed.Value);
                }
                catch { }
                if (openBy == null) continue;
                Trigger("listener", program, "the UNSIGNED program " + FileNameOnly(program) + " started listening on " + conn.Proto + " port " + conn.LocalPort + " (" + NetworkInfo.HostOf(conn.Local) + ") - reachable from the internet: " + openBy + "; Security > Run security scan can close it to the internet", "notified", 2, "", conn.LocalPort, true);
            }
            // The listening-port count message is checked only in a sample without new listeners,
            // and at most every 6 hours.
            if (newListeners.Count == 0)
            {
                string ports = Heuristics.ListeningPortsMessage(portCount, normalPorts, true, settings);
                if (ports != null && ShouldFire("ports", 360d)) Trigger("ports", "", ports, "info", 0, "", 0, false);
            }
        }

        static string DescribeListener(Conn conn)
        {
            return conn.Proto + " " + conn.LocalPort + " " + FileNameOnly(NormalizeProgram(conn.Path, conn.Pid) ?? "?");
        }

        /// <summary>
        /// Outbound checks. First it finds beaconing per program from the contact timelines. Then
        /// it builds a snapshot for each program seen in the window or beaconing and lets the
        /// heuristics produce findings: the first enabled finding goes to HandleFinding, and the
        /// others are logged or alerted. Finally, while any quarantine entry is active, it looks
        /// for quarantined files running again under another path.
        /// </summary>
        static void CheckOutbound(DetectionSettings settings, DateTime now, DateTime localNow, Dictionary<string, ProgramActivity> window, Dictionary<string, ProgramActivity> minute)
        {
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var beacons = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<string, ConnectionTimes2>> busy;
            lock (sync)
            {
                // Only contacts with more than BeaconingCount times are tested; the times are
                // copied under sync because firewall events keep appending to them.
                busy = contacts.Where(p => p.Value.Times.Count > settings.BeaconingCount).ToList();
            }
            foreach (KeyValuePair<string, ConnectionTimes2> pair in busy)
            {
                List<DateTime> times;
                lock (sync) times = pair.Value.Times.ToList();
                double interval;
                string message = Heuristics.DetectBeaconing(times, settings, out interval);
                if (message == null) continue;
                int bar = pair.Key.LastIndexOf('|');
                string program = pair.Key.Substring(0, bar);
                string remote = pair.Key.Substring(bar + 1);
                string owner = ProxyRanges.ProviderOf(remote) ?? Whois.Cached(remote);
                if (Heuristics.IsTrustedVendor(owner)) continue;
                // Without a known owner, a whois lookup is started the first time, with FirstSeen
                // marking when. The contact is then held back for 10 minutes, so the owner can
                // arrive and a trusted vendor can still be skipped.
                if (string.IsNullOrEmpty(owner))
                {
                    if (pair.Value.FirstSeen == DateTime.MinValue)
                    {
                        pair.Value.FirstSeen = now;
                        Whois.Owner(remote);
                    }
                    if ((now - pair.Value.FirstSeen).TotalMinutes < 10d) continue;
                }
                // One beacon per program, and the first contact found wins; the array holds the
                // message and the remote address.
                if (!beacons.ContainsKey(program))
                    beacons[program] = new[] { message + " - " + remote + (string.IsNullOrEmpty(owner) || owner == "?" ? " (owner unknown)" : " (" + owner + ")"), remote };
            }
            List<ProgramState> quarantined = QuarantineList.LoadEntries().Where(e => e.Active).ToList();
            var programs = new HashSet<string>(window.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (string program in beacons.Keys) programs.Add(program);
            foreach (string program in programs)
            {
                if (program == "System" || QuarantineList.ContainsActivePath(quarantined, program)) continue;
                if (Heuristics.ClassifyProcess(program, WindowsFolder, OutboundGuard.OwnExe) == "Quametix itself") continue;
                ProgramActivity recent, thisMinute;
                string[] beacon;
                window.TryGetValue(program, out recent);
                minute.TryGetValue(program, out thisMinute);
                beacons.TryGetValue(program, out beacon);
                bool userWritable = Heuristics.IsUserWritableLaunch(program, commonData);
                // IsSigned takes the user-writable-launch test and FanoutCount the window's remote
                // ranges. ConnectionCount takes this minute's keys, the Expected values the
                // learned "pr:" and "pc:" peaks, and the beacon fields the beacon message and its
                // remote.
                var snapshot = new Heuristics.ConnectionSnapshot
                {
                    ProcessPath = program,
                    IsSigned = userWritable,
                    LocationHint = commonData,
                    FanoutCount = recent != null ? recent.RemoteAddresses.Count : 0,
                    ExpectedPortCount = baseline.PeakUsage("pr:" + program, localNow),
                    ConnectionCount = thisMinute != null ? thisMinute.ConnectionKeys.Count : 0,
                    ExpectedConnections = baseline.PeakUsage("pc:" + program, localNow),
                    PortsByAddress = recent != null ? recent.PortsByRemote : null,
                    AddressesByPort = recent != null ? recent.RemotesByPort : null,
                    IsOutbound = recent != null && recent.Port25Seen,
                    ProcessDirectory = recent != null ? recent.Port25Remote : "",
                    BeaconNote = beacon != null ? beacon[0] : null,
                    DestinationName = beacon != null ? beacon[1] : ""
                };
                snapshot.IsKnownSafe = IsUnsigned(program);
                snapshot.IsSuspicious = ScriptResolver.IsInterpreterImage(program);
                snapshot.ChecksLocation = isServer;
                // For non-interpreters, trust is tested on the file itself; an interpreter is
                // judged by its script below.
                if (!snapshot.IsSuspicious) snapshot.IsCritical = TrustList.IsTrustedFile(program, GetFileHash);
                List<DisplayOptions> findings = Heuristics.BuildFindings(snapshot, false, settings);
                if (findings.Count == 0) continue;
                ScriptPackage script = null;
                // For an interpreter, the script is looked up from the process ids behind the
                // leading finding, with port 25 taking priority. A trusted or inline script
                // rebuilds the findings with those flags. A script with a file path instead clears
                // IsSuspicious and IsKnownSafe and sets IsSigned from the location of
                // script.Signature before the rebuild.
                if (snapshot.IsSuspicious)
                {
                    DisplayOptions leading = findings.FirstOrDefault(f => f.Title == "port25") ?? findings[0];
                    script = PickRule(program, recent ?? thisMinute, leading.Title);
                    if (script != null && (TrustList.IsTrustedProgram(program, script) || script.Inline))
                    {
                        snapshot.IsCritical = TrustList.IsTrustedProgram(program, script);
                        snapshot.IsPrimaryAlert = script.Inline;
                        findings = Heuristics.BuildFindings(snapshot, false, settings);
                    }
                    else if (script != null && ScriptResolver.ScriptPathOf(script) != null)
                    {
                        snapshot.IsSuspicious = false;
                        snapshot.IsKnownSafe = false;
                        snapshot.IsSigned = Heuristics.IsUserWritableLaunch(script.Signature, commonData);
                        findings = Heuristics.BuildFindings(snapshot, false, settings);
                    }
                }
                DisplayOptions primary = findings.FirstOrDefault(f => f.IsEnabled);
                if (primary != null)
                {
                    // The summary joins all enabled findings plus the location finding, so
                    // HandleFinding reports them together.
                    string summary = string.Join("; ", findings.Where(f => f.IsEnabled || f.Title == "location").Select(f => Heuristics.KindLabel(f.Title) + ": " + f.Description).ToArray());
                    HandleFinding(primary, summary, recent ?? thisMinute, settings, script);
                }
                // Findings that do not act are logged or alerted on their own; the location
                // finding only when no primary finding already carried it. Beacon and location
                // findings repeat at most daily and the others hourly, and beacon keys include the
                // address, so each remote counts once.
                foreach (DisplayOptions finding in findings.Where(f => !f.IsEnabled && (primary == null || f.Title != "location")))
                {
                    string key = finding.Title + "|" + program + (finding.Title == "beacon" ? "|" + finding.ShortName : "");
                    if (!ShouldFire(key, finding.Title == "beacon" || finding.Title == "location" ? 1440 : 60)) continue;
                    string detail = (script != null && script.Label.Length > 0 ? "running " + script.Label + ": " : "") + finding.Description;
                    bool alert = true;
                    // For a trusted program, port 25 and scan findings alert only until
                    // CheckKnownBehaviour has seen them for this file or script. The version key
                    // is "ANY" when the program is trusted for any version, otherwise the script
                    // or file hash.
                    if (snapshot.IsCritical && (finding.Title == "port25" || finding.Title == "scan"))
                        alert = !TrustList.CheckKnownBehaviour(finding.Title, script != null && script.Signature.Length > 0 ? script.Signature : program, script != null ? (TrustList.IsTrustedForAnyVersion(program, script) ? "ANY" : script.Hash) : GetFileHash(program));
                    if (!alert) Trigger(finding.Title, program, detail, "logged - known behaviour of a program you trusted (same file)", 0, finding.ShortName, finding.Index, false);
                    else Trigger(finding.Title, program, detail, finding.Level == 0 ? "logged" : "alert", finding.Level, finding.ShortName, finding.Index, finding.Level > 0);
                }
            }
            // Reappearance check: a program with an established connection this minute whose
            // SHA-256 equals an active entry's target is the same file under a new path. For an
            // interpreter, the entry must name a script, and one of the program's pids must be
            // running it.
            if (quarantined.Count > 0)
            {
                foreach (KeyValuePair<string, ProgramActivity> pair in minute)
                {
                    string program = pair.Key;
                    if (!pair.Value.HasEstablished || program == "System" || QuarantineList.ContainsActivePath(quarantined, program)) continue;
                    if (Heuristics.ClassifyProcess(program, WindowsFolder, OutboundGuard.OwnExe) != null) continue;
                    if (TrustList.IsTrustedFile(program, GetFileHash)) continue;
                    string hash = GetFileHash(program);
                    if (hash == null) continue;
                    ProgramState entry = quarantined.FirstOrDefault(e => e.Target == hash);
                    if (entry == null) continue;
                    string message = "the quarantined program " + FileNameOnly(entry.Label) + " is running again as " + program + " (the same file)";
                    ScriptPackage script = null;
                    if (ScriptResolver.IsInterpreterImage(program) || ScriptResolver.IsInterpreterImage(entry.Label))
                    {
                        if (!entry.HasScript) continue;
                        ProgramActivity activity = pair.Value;
                        // Tries every pid that made connections, plus the last one; the first pid
                        // whose script source matches the entry wins.
                        foreach (int pid in activity.CountByPid.Keys.Concat(new[] { activity.LastPid }))
                        {
                            ScriptPackage candidate = ScriptResolver.ResolveScript(pid, program, null);
                            if (candidate != null && candidate.Source == entry.Script)
                            {
                                script = candidate;
                                break;
                            }
                        }
                        if (script == null) continue;
                        message = "the quarantined script " + entry.Version + " is running again with " + program;
                    }
                    var finding = new DisplayOptions { Title = "reappear", Subtitle = program, Description = message, IsEnabled = true, Level = 2 };
                    HandleFinding(finding, Heuristics.KindLabel("reappear") + ": " + message, pair.Value, settings, script);
                    // Checked after HandleFinding, so a quarantine it has just added counts. An
                    // outbound lockdown then starts for LockdownHours, unless one is already
                    // active or the licence is not.
                    if (script == null && !QuarantineList.IsPathQuarantined(program)) continue;
                    if (!OutboundLockdown.Active && LicenseManager.Active)
                    {
                        if (OutboundLockdown.Start(TimeSpan.FromHours(settings.LockdownHours), "automatic: " + message))
                            Trigger("lockdown", program, message, "outbound lockdown started (" + settings.LockdownHours + " h)", 2, "", 0, false);
                    }
                }
            }
        }

        /// <summary>
        /// Queues a port 25 check on the thread pool for an internet remote, at most once every 30
        /// seconds per program; the throttle map is simply emptied once it passes 2000 entries.
        /// </summary>
        static void QueuePort25Check(string program, string remote, int pid, DateTime time)
        {
            if (!Running || program == "System") return;
            bool internet;
            lock (sync) internet = IsInternetAddress(remote);
            if (!internet) return;
            lock (port25Checks)
            {
                DateTime last;
                if (port25Checks.TryGetValue(program, out last) && (DateTime.UtcNow - last).TotalSeconds < 30d) return;
                if (port25Checks.Count > 2000) port25Checks.Clear();
                port25Checks[program] = DateTime.UtcNow;
            }
            ThreadPool.QueueUserWorkItem(_ => RunPort25Check(program, remote, pid, time));
        }

        /// <summary>
        /// Background port 25 check. It runs only after learning, with the outbound group on and an
        /// active licence, and only for a program not already quarantined. A warning from the mail
        /// server heuristic becomes a level 2 port25 finding over a one-connection activity; for an
        /// interpreter, the script is picked from the connection's pid.
        /// </summary>
        static void RunPort25Check(string program, string remote, int pid, DateTime time)
        {
            try
            {
                DetectionSettings settings = TrafficSettings.Current;
                DateTime now = DateTime.UtcNow;
                UsageTracker learned = baseline;
                if (learned == null || !settings.AttackerWaveEnabled || !LicenseManager.Active || learned.IsWithinWindow(now, settings.LearningDays)) return;
                if (QuarantineList.IsPathQuarantined(program)) return;
                string warning = Heuristics.FindMailServerWarning(program, true, remote);
                if (warning == null) return;
                var activity = new ProgramActivity();
                activity.RecordConnection(remote, 25, 0, pid, false);
                activity.Port25Time = time;
                var finding = new DisplayOptions { Title = "port25", Subtitle = program, Description = warning, ShortName = remote, Index = 25, IsEnabled = true, Level = 2 };
                ScriptPackage script = ScriptResolver.IsInterpreterImage(program) ? PickRule(program, activity, "port25") : null;
                HandleFinding(finding, Heuristics.KindLabel("port25") + ": " + warning, activity, settings, script);
            }
            catch (Exception ex)
            {
                log("traffic (port 25): " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the script an interpreter was running. For port 25 it asks only about the pid that
        /// made the port 25 connection, at that connection's time when known. Otherwise it tries up
        /// to 6 pids, busiest first with the last seen pid after them, and returns the first script
        /// that resolves; a pid whose lookup fails is skipped. It returns null when nothing
        /// resolves.
        /// </summary>
        internal static ScriptPackage PickRule(string program, ProgramActivity activity, string kind)
        {
            if (activity == null) return null;
            if (kind == "port25" && activity.Port25Pid > 0)
            {
                try
                {
                    return ScriptResolver.ResolveScript(activity.Port25Pid, program, activity.Port25Time != default(DateTime) ? activity.Port25Time : (DateTime?)null);
                }
                catch
                {
                    return null;
                }
            }
            var pids = new List<int>();
            pids.AddRange(activity.CountByPid.OrderByDescending(p => p.Value).Select(p => p.Key).Where(pid => !pids.Contains(pid)));
            if (activity.LastPid > 0 && !pids.Contains(activity.LastPid)) pids.Add(activity.LastPid);
            foreach (int pid in pids.Take(6))
            {
                try
                {
                    ScriptPackage script = ScriptResolver.ResolveScript(pid, program, null);
                    if (script != null) return script;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Decides and carries out the response to one acting finding; the first match wins. Core
        /// processes only get an urgent alert, hourly. A trusted script, or an entry the
        /// administrator released before, gets a daily log line, and an already quarantined path
        /// gets nothing. Otherwise ClassifyAction picks one of three responses: alert only, for an
        /// interpreter whose script is unknown; stop only the script; or quarantine the whole
        /// program, which may also start a lockdown.
        /// </summary>
        static void HandleFinding(DisplayOptions finding, string detail, ProgramActivity activity, DetectionSettings settings, ScriptPackage script = null)
        {
            string program = finding.Subtitle;
            if (script != null) detail = "running " + script.Label + ": " + detail;
            string core = Heuristics.ClassifyProcess(program, WindowsFolder, OutboundGuard.OwnExe);
            if (core != null)
            {
                if (!ShouldFire("urgent|" + finding.Title + "|" + program, 60d)) return;
                string service = activity != null && activity.LastPid > 0 ? DescribeService(activity.LastPid, activity.LastLocalPort) : "";
                Trigger(finding.Title, program, detail + " - " + core + " is never quarantined: CHECK URGENTLY" + (service.Length > 0 ? " (service: " + service + ")" : ""), "check urgently", 2, finding.ShortName, finding.Index, true);
                return;
            }
            string hash = GetFileHash(program) ?? "";
            if (script != null && TrustList.IsTrustedProgram(program, script))
            {
                if (ShouldFire("trusted|" + finding.Title + "|" + program + "|" + script.Source, 1440d))
                    Trigger(finding.Title, program, detail, "not quarantined - the administrator trusts this script (same file)", 1, finding.ShortName, finding.Index, false);
                return;
            }
            if (QuarantineList.HasMatchingEntry(program, hash, finding.Title, script))
            {
                if (ShouldFire("exempt|" + finding.Title + "|" + program + (script != null ? "|" + script.Source : ""), 1440d))
                    Trigger(finding.Title, program, detail, "not quarantined - released by the administrator before (same " + (script != null && script.Signature.Length > 0 ? "script" : "file") + ")", 1, finding.ShortName, finding.Index, false);
                return;
            }
            if (QuarantineList.IsPathQuarantined(program)) return;
            string action = ClassifyAction(program, script);
            if (action == "alert")
            {
                if (ShouldFire("noscript|" + finding.Title + "|" + program, 60d))
                    Trigger(finding.Title, program, detail + " - the script had already ended; " + FileNameOnly(program) + " runs other scripts too, so it was NOT blocked", "alert only (script unknown)", 2, finding.ShortName, finding.Index, true);
                return;
            }
            if (action == "script")
            {
                // Nothing happens when the same program and script source are already on the stop
                // list; otherwise the stop runs at most once per 10 minutes for each pair.
                if (QuarantineList.GetScriptStoppedEntries().Any(e => string.Equals(e.Label, program, StringComparison.OrdinalIgnoreCase) && e.Script == script.Source)) return;
                if (!ShouldFire("qs|" + program + "|" + script.Source, 10d)) return;
                string error;
                ProgramState entry = QuarantineList.AddEntryWithState(program, hash, finding.Title, detail, script, out error, "script");
                if (entry == null)
                {
                    Trigger(finding.Title, program, detail, "stopping the script FAILED: " + error, 2, finding.ShortName, finding.Index, true);
                    return;
                }
                // The stop list is read again and its processes are ended at once, instead of
                // waiting for the next fast tick.
                stoppedScripts = QuarantineList.GetScriptStoppedEntries();
                StopQuarantinedScripts();
                string message = "Quametix stopped the script " + script.Label + " - " + FileNameOnly(program) + " and its other scripts keep their internet: " + detail;
                log("traffic: " + message + " (" + program + ")");
                HistoryStore.Record("quarantine", finding.ShortName, finding.Index, program, finding.Title, detail, "only the script stopped", false, 2);
                AddRecentEvent(entry.Name, "quarantine", finding.Title, program, detail, "only the script stopped", 2);
                var fields = new Dictionary<string, string>();
                fields.Add("Program", program);
                fields.Add("Script", script.Label);
                if (script.Note.Length > 0) fields["Command line"] = script.Note;
                fields["Detail"] = detail;
                fields["Address"] = finding.ShortName;
                fields["Action"] = "only this script stopped - undo: Outbound > Unusual traffic & quarantine > select it > Release";
                AlertService.Raise("quarantine", message, fields);
                return;
            }
            // Whole-program quarantine, at most once per 10 minutes per program. After the entry
            // is added, the outbound block rule is ensured and the program's IPv4 internet
            // connections are closed; both results go into the history line.
            if (!ShouldFire("q|" + program, 10d)) return;
            string failure;
            ProgramState added = QuarantineList.AddEntryWithScript(program, hash, finding.Title, detail, script, out failure);
            if (added == null)
            {
                Trigger(finding.Title, program, detail, "quarantine FAILED: " + failure, 2, finding.ShortName, finding.Index, true);
                return;
            }
            bool blocked = QuarantineList.EnsureOutboundBlock(added);
            int closed = CloseProgramConnections(program);
            string text = "Quametix stopped " + (script == null || script.Label.Length <= 0 ? FileNameOnly(program) : "the script " + script.Label + " (" + FileNameOnly(program) + ")") + " from reaching the internet: " + detail;
            log("traffic: " + text + " (" + program + ")");
            HistoryStore.Record("quarantine", finding.ShortName, finding.Index, program, finding.Title, detail, (blocked ? "quarantined" : "quarantine rule FAILED") + (closed > 0 ? ", " + closed + " connection(s) closed" : ""), false, 2);
            AddRecentEvent(added.Name, "quarantine", finding.Title, program, detail, blocked ? "quarantined" : "rule failed", 2);
            var info = new Dictionary<string, string>();
            info.Add("Program", program);
            if (script != null)
            {
                info["Script"] = script.Label;
                if (script.Note.Length > 0) info["Command line"] = script.Note;
            }
            info["Detail"] = detail;
            info["Address"] = finding.ShortName;
            AlertService.Raise("quarantine", text, info);
            bool skipLockdown;
            // Lockdown is considered only when none is active and the licence is active. Entries
            // where Quametix only stopped a script do not count towards the recent quarantine
            // count.
            if (!OutboundLockdown.Active && LicenseManager.Active)
                skipLockdown = !Heuristics.HasRecentContact(QuarantineList.LoadEntries().Where(e => e.State != "script" || e.Owner != "Quametix").Select(e => e.CreatedUtc), DateTime.UtcNow, settings);
            else
                skipLockdown = true;
            if (!skipLockdown)
            {
                // The lockdown reason names the programs quarantined within the lockdown window,
                // with the same exclusion of script-only stops as the count above.
                string[] names = Heuristics.CollapseDuplicateNames(QuarantineList.LoadEntries()
                    .Where(e => (e.State != "script" || e.Owner != "Quametix") && (DateTime.UtcNow - e.CreatedUtc).TotalMinutes <= settings.LockdownWindowMinutes)
                    .Select(e => e.Label));
                string reason = names.Length + " programs quarantined within " + settings.LockdownWindowMinutes + " minutes (" + string.Join(", ", names) + ")";
                if (OutboundLockdown.Start(TimeSpan.FromHours(settings.LockdownHours), "automatic: " + reason))
                    Trigger("lockdown", "", reason, "outbound lockdown started (" + settings.LockdownHours + " h)", 2, "", 0, false);
            }
        }

        /// <summary>
        /// Returns "quarantine" for any program the resolver does not see as an interpreter. For an
        /// interpreter it returns "script" when a script with a source is known, and "alert"
        /// otherwise.
        /// </summary>
        internal static string ClassifyAction(string program, ScriptPackage script)
        {
            if (!ScriptResolver.IsInterpreterImage(program)) return "quarantine";
            return script != null && !string.IsNullOrEmpty(script.Source) ? "script" : "alert";
        }

        /// <summary>
        /// Shared sink for findings: it writes the log line, a history record and a recent event
        /// with a new 12-character id. An alert is raised only when notify is set and severity is
        /// above 0, and the action "check urgently" adds that prefix to the alert text.
        /// </summary>
        static void Trigger(string kind, string program, string detail, string action, int severity, string address, int port, bool notify)
        {
            string text = Heuristics.KindLabel(kind) + (string.IsNullOrEmpty(program) ? "" : ": " + FileNameOnly(program)) + " - " + detail;
            log("traffic: " + text + " -> " + action);
            HistoryStore.Record("traffic", address ?? "", port, program ?? "", kind, detail, action, false, severity);
            AddRecentEvent(Guid.NewGuid().ToString("N").Substring(0, 12), "traffic", kind, program ?? "", detail, action, severity);
            if (notify && severity > 0)
            {
                var fields = new Dictionary<string, string>();
                fields.Add("Program", program ?? "");
                fields.Add("Detail", detail);
                fields.Add("Action", action);
                fields.Add("Address", address ?? "");
                AlertService.Raise("traffic", (action == "check urgently" ? "CHECK URGENTLY - " : "") + text, fields);
            }
        }

        /// <summary>
        /// Appends under the list's lock and keeps the newest 100 events; the 101st drops the
        /// oldest, for example.
        /// </summary>
        internal static void AddRecentEvent(string id, string kind, string rule, string program, string why, string action, int severity)
        {
            lock (recentEvents)
            {
                var entry = new Dictionary<string, object>();
                entry.Add("id", id);
                entry.Add("t", DateTime.UtcNow.Ticks);
                entry.Add("kind", kind);
                entry.Add("rule", rule);
                entry.Add("prog", program);
                entry.Add("why", why);
                entry.Add("action", action);
                entry.Add("sev", severity);
                recentEvents.Add(entry);
                if (recentEvents.Count > 100) recentEvents.RemoveRange(0, recentEvents.Count - 100);
            }
        }

        /// <summary>
        /// Names what runs in a process, for an urgent alert. It uses the port owner lookup when
        /// that gives a name not ending in ".exe", and otherwise the service names of the pid; any
        /// failure falls through to the next step, and finally to "".
        /// </summary>
        static string DescribeService(int pid, int localPort)
        {
            try
            {
                string owner = localPort > 0 ? PortOwnerLookup.LookupOwner(6, localPort, pid, null) : "";
                if (!string.IsNullOrEmpty(owner) && !owner.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return owner;
            }
            catch { }
            try
            {
                return ServiceDirectory.GetServiceNames(pid);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Runs a fast tick now, on the thread pool; the tick's own flag keeps it from overlapping
        /// a timer tick.
        /// </summary>
        public static void QueueTrafficCheck()
        {
            if (Running) ThreadPool.QueueUserWorkItem(_ => RunFastTick());
        }

        /// <summary>
        /// Ten-second tick. It advances the outbound lockdown and, when the quarantine file changed
        /// or five minutes have passed, reconciles the quarantine list and refreshes the script
        /// stop list from it. Each tick then ends any process running a stopped script. Errors are
        /// logged, and the next tick tries again.
        /// </summary>
        public static void RunFastTick()
        {
            if (Interlocked.Exchange(ref fastTickBusy, 1) == 1) return;
            try
            {
                try
                {
                    OutboundLockdown.Tick(log);
                    string stamp = QuarantineList.DescribeFileStamp();
                    if (stamp != quarantineStamp || (DateTime.UtcNow - lastReconcile).TotalMinutes >= 5d)
                    {
                        QuarantineList.ReconcileEntries(log);
                        // The stamp is taken after reconciling, so changes written by the
                        // reconcile itself do not trigger another one.
                        quarantineStamp = QuarantineList.DescribeFileStamp();
                        lastReconcile = DateTime.UtcNow;
                        stoppedScripts = QuarantineList.GetScriptStoppedEntries();
                    }
                    StopQuarantinedScripts();
                }
                catch (Exception ex)
                {
                    log("traffic (10 s): " + ex.Message);
                }
            }
            finally
            {
                Interlocked.Exchange(ref fastTickBusy, 0);
            }
        }

        /// <summary>
        /// Ends every process that runs a script on the stop list; the list reference is read once,
        /// so a concurrent replacement does not affect this pass.
        /// </summary>
        static void StopQuarantinedScripts()
        {
            List<ProgramState> entries = stoppedScripts;
            if (entries.Count == 0) return;
            foreach (ProgramState entry in entries)
            {
                foreach (int pid in ScriptResolver.FindProcessesRunning(entry.Label, entry.Script)) StopScriptProcess(entry, pid);
            }
        }

        /// <summary>
        /// Called for every firewall event. When the program is an interpreter with a stopped
        /// script, the pid's script is resolved on the thread pool, and the process is ended if the
        /// script matches. Pids of 4 and below are ignored, and a pid already being checked is not
        /// queued again until its check ends.
        /// </summary>
        static void CheckScriptStart(string program, int pid)
        {
            List<ProgramState> entries = stoppedScripts;
            if (entries.Count == 0 || pid <= 4) return;
            if (!entries.Any(e => string.Equals(e.Label, program, StringComparison.OrdinalIgnoreCase))) return;
            lock (stoppingPids)
            {
                if (stoppingPids.Contains(pid)) return;
                stoppingPids.Add(pid);
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    try
                    {
                        foreach (ProgramState entry in entries.Where(e => string.Equals(e.Label, program, StringComparison.OrdinalIgnoreCase)))
                        {
                            ScriptPackage script = ScriptResolver.ResolveScript(pid, program, null);
                            if (script != null && script.Source == entry.Script)
                            {
                                StopScriptProcess(entry, pid);
                                break;
                            }
                        }
                    }
                    catch { }
                }
                finally
                {
                    lock (stoppingPids) stoppingPids.Remove(pid);
                }
            });
        }

        /// <summary>
        /// Logs, records and lists the stop only when the kill succeeded.
        /// </summary>
        static void StopScriptProcess(ProgramState entry, int pid)
        {
            if (!ScriptResolver.KillProcess(pid)) return;
            string message = "Stopped again: " + entry.Version + " is on the stop list (since " + DateTimeConvert.ToLocal(entry.UpdatedUtc).ToString("dd MMM") + ", by " + entry.Owner + ") - process " + pid;
            log("traffic: " + message);
            HistoryStore.Record("quarantine", null, 0, entry.Label, entry.Detail, message, "script ended", false, 2);
            AddRecentEvent(Guid.NewGuid().ToString("N").Substring(0, 12), "traffic", "script", entry.Label, message, "script ended", 2);
        }

        /// <summary>
        /// Returns the file name part of a path; null gives "", and a path that Path rejects is
        /// returned unchanged.
        /// </summary>
        public static string FileNameOnly(string path)
        {
            try
            {
                return Path.GetFileName(path ?? "");
            }
            catch
            {
                return path ?? "";
            }
        }

        /// <summary>
        /// Returns size and last write time as "length/ticks", or null when the file is missing or
        /// unreadable; the caches compare this stamp to see whether a file changed.
        /// </summary>
        static string FileStamp(string path)
        {
            try
            {
                var info = new FileInfo(path);
                return info.Exists ? info.Length + "/" + info.LastWriteTimeUtc.Ticks : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only for an existing file whose signature check did not come out valid; a check
        /// that threw caches "" as the signer, and that counts as signed here.
        /// </summary>
        public static bool IsUnsigned(string path)
        {
            string stamp = FileStamp(path);
            return stamp != null && GetSigner(path) == null;
        }

        /// <summary>
        /// Returns the trimmed subject of a valid signature. It returns null when the file is
        /// missing or not validly signed, and "" when the check threw. The check runs outside the
        /// lock, so two threads may check the same file, and the later result is the one that
        /// stays.
        /// </summary>
        public static string GetSigner(string path)
        {
            string stamp = FileStamp(path);
            if (stamp == null) return null;
            lock (signerCache)
            {
                SignerCacheEntry cached;
                if (signerCache.TryGetValue(path, out cached) && cached.FileStamp == stamp) return cached.Signer;
            }
            string signer = null;
            try
            {
                string subject;
                if (Signature.Check(path, out subject) == Signature.Status.Valid) signer = (subject ?? "").Trim();
            }
            catch
            {
                signer = "";
            }
            lock (signerCache)
            {
                if (signerCache.Count > 5000) signerCache.Clear();
                signerCache[path] = new SignerCacheEntry { FileStamp = stamp, Signer = signer };
            }
            return signer;
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the file (64 characters), cached per path until its
        /// size or write time changes. Files larger than 512 MiB (536 870 912 bytes) and read
        /// errors give null, which is not cached. The share flags let the file be read while
        /// another process writes to it or deletes it.
        /// </summary>
        public static string GetFileHash(string path)
        {
            string stamp = FileStamp(path);
            if (stamp == null) return null;
            lock (hashCache)
            {
                SignerCacheEntry cached;
                if (hashCache.TryGetValue(path, out cached) && cached.FileStamp == stamp) return cached.Signer;
            }
            string hash = null;
            try
            {
                if (new FileInfo(path).Length <= 536870912L)
                {
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (SHA256 sha = SHA256.Create())
                    {
                        hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            catch
            {
                hash = null;
            }
            if (hash != null)
            {
                lock (hashCache)
                {
                    if (hashCache.Count > 5000) hashCache.Clear();
                    hashCache[path] = new SignerCacheEntry { FileStamp = stamp, Signer = hash };
                }
            }
            return hash;
        }

        /// <summary>
        /// Closes the program's established or opening TCP connections to internet addresses
        /// through SetTcpEntry and returns how many calls succeeded. Only IPv4 pairs are handled,
        /// since the row holds 32-bit addresses. Any error ends the pass and returns the count so
        /// far.
        /// </summary>
        internal static int CloseProgramConnections(string program)
        {
            int closed = 0;
            try
            {
                foreach (Conn conn in Connections.List())
                {
                    if (conn.Proto != "TCP" || conn.State != "ESTABLISHED" && conn.State != "SYN-SENT" || !string.Equals(NormalizeProgram(conn.Path, conn.Pid), program, StringComparison.OrdinalIgnoreCase)) continue;
                    string remote = NetworkInfo.HostOf(conn.Remote);
                    IPAddress localAddress, remoteAddress;
                    if (!IPAddress.TryParse(NetworkInfo.HostOf(conn.Local), out localAddress) || !IPAddress.TryParse(remote, out remoteAddress)) continue;
                    if (localAddress.AddressFamily != AddressFamily.InterNetwork || remoteAddress.AddressFamily != AddressFamily.InterNetwork) continue;
                    bool internet;
                    lock (sync) internet = IsInternetAddress(remote);
                    if (!internet) continue;
                    int remotePort;
                    int.TryParse(NetworkInfo.PortOf(conn.Remote), out remotePort);
                    // Addresses from GetAddressBytes are already in network order and are read as
                    // one 32-bit value without reordering; ports are swapped into network byte
                    // order.
                    var row = new MibTcpRow
                    {
                        State = 12u,
                        LocalAddr = BitConverter.ToUInt32(localAddress.GetAddressBytes(), 0),
                        LocalPort = SwapPort(conn.LocalPort),
                        RemoteAddr = BitConverter.ToUInt32(remoteAddress.GetAddressBytes(), 0),
                        RemotePort = SwapPort(remotePort)
                    };
                    if (SetTcpEntry(ref row) == 0u) closed++;
                }
            }
            catch { }
            return closed;
        }

        /// <summary>
        /// Swaps the two low bytes of a port: 443 (0x01BB) becomes 0xBB01 = 47873.
        /// </summary>
        static uint SwapPort(int port)
        {
            return (uint)((port & 255) << 8 | port >> 8 & 255);
        }

        /// <summary>
        /// Runs netsh without a window and returns true when it exits with 0; the command is
        /// registered with OwnChangeTracker before it runs. A failed "advfirewall firewall add" or
        /// "advfirewall set" is saved as a problem note together with its output. A netsh that
        /// cannot be started is noted as well and returns false.
        /// </summary>
        internal static bool RunNetsh(string arguments)
        {
            OwnChangeTracker.TrackCommand(arguments);
            try
            {
                var info = new ProcessStartInfo("netsh", arguments);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                using (Process process = Process.Start(info))
                {
                    // Both outputs are read to the end before waiting for the exit.
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0 && arguments.StartsWith("advfirewall firewall add", StringComparison.OrdinalIgnoreCase) || process.ExitCode != 0 && arguments.StartsWith("advfirewall set", StringComparison.OrdinalIgnoreCase))
                        ProblemReporter.SaveProblemNote("traffic-rules", "Automatic protection: Windows refused a firewall change", "netsh " + ProblemReporter.Truncate(arguments, 3000) + "\r\n  exit code " + process.ExitCode + ": " + (output + " " + error).Trim(), null, false);
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                ProblemReporter.SaveProblemNote("traffic-rules", "Automatic protection: netsh could not be run", "netsh " + ProblemReporter.Truncate(arguments, 3000), ex, false);
                return false;
            }
        }

        /// <summary>
        /// Makes text fit on one line of a quoted log field: double quotes become single quotes, CR
        /// and LF become spaces, and null becomes "".
        /// </summary>
        internal static string SanitizeLogText(string text)
        {
            return (text ?? "").Replace("\"", "'").Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Reads baseline.dat under the named mutex. Null (mutex not taken within 10 s, or file
        /// unreadable) makes Sample try again the next minute. No text gives a new baseline
        /// labelled with the current reset stamp, so CheckReset does not reset it at once. A file
        /// that does not parse is copied to .broken and replaced by the .bak copy when that parses,
        /// otherwise by a new baseline; either outcome is recorded as a setting change.
        /// </summary>
        static UsageTracker LoadBaseline()
        {
            using (SettingsStore.NamedMutexLock guard = SettingsStore.AcquireLock(BaselineMutexName, 10000))
            {
                if (!guard.Acquired) return null;
                string text, error;
                if (!SettingsStore.TryReadFile(BaselinePath, false, out text, out error))
                {
                    log("traffic: baseline.dat not readable (" + error + ") - tried again");
                    return null;
                }
                if (text == null)
                    return new UsageTracker { StartTicks = DateTime.UtcNow.Ticks, Label = ProtectionSettings.GetString("TrafficResetAt", "") };
                UsageTracker loaded = UsageTracker.Deserialize(text);
                if (loaded != null) return loaded;
                string backup;
                if (SettingsStore.TryReadFile(BaselinePath + ".bak", false, out backup, out error) && backup != null) loaded = UsageTracker.Deserialize(backup);
                try { File.Copy(BaselinePath, BaselinePath + ".broken", true); } catch { }
                SettingsStore.RecordSettingChange("baseline.dat was damaged - " + (loaded != null ? "restored from baseline.dat.bak" : "learning starts again") + " (the damaged file is kept as baseline.dat.broken)");
                return loaded ?? new UsageTracker { StartTicks = DateTime.UtcNow.Ticks, Label = ProtectionSettings.GetString("TrafficResetAt", "") };
            }
        }

        /// <summary>
        /// Serializes outside the mutex and writes under it. lastSave is set before trying, so
        /// after a busy mutex or a failed write the next attempt comes at the next 10-minute turn;
        /// both cases only log.
        /// </summary>
        static void SaveBaseline()
        {
            if (baseline == null) return;
            lastSave = DateTime.UtcNow;
            string text = baseline.Serialize();
            using (SettingsStore.NamedMutexLock guard = SettingsStore.AcquireLock(BaselineMutexName, 10000))
            {
                if (!guard.Acquired)
                {
                    log("traffic: baseline.dat not saved (busy) - next time");
                    return;
                }
                string error;
                if (!SettingsStore.TryWriteFile(BaselinePath, text, out error)) log("traffic: baseline.dat not saved: " + error);
            }
        }

        /// <summary>
        /// Writes traffic.json on demand. With no baseline loaded it counts as learning, and any
        /// error is swallowed.
        /// </summary>
        internal static void PublishSnapshot()
        {
            try
            {
                DetectionSettings settings = TrafficSettings.Current;
                DateTime now = DateTime.UtcNow;
                UsageTracker learned = baseline;
                Publish(settings, now, learned == null || learned.IsWithinWindow(now, settings.LearningDays));
            }
            catch { }
        }

        static void Publish(DetectionSettings settings, DateTime now, bool learning)
        {
            lock (publishLock) WriteSnapshot(settings, now, learning);
        }

        /// <summary>
        /// Builds the snapshot that TrafficStatus reads back for the status text: the learning
        /// state, the last sample's counts, the newest normal values (-1 before any exist), the top
        /// programs, both 24-hour sparklines with their hour, the tracked program count and the
        /// recent events. A write failure is ignored.
        /// </summary>
        static void WriteSnapshot(DetectionSettings settings, DateTime now, bool learning)
        {
            List<object> recent;
            lock (recentEvents) recent = recentEvents.Cast<object>().ToList();
            var snapshot = new Dictionary<string, object>();
            snapshot.Add("v", 1);
            snapshot.Add("t", now.Ticks);
            snapshot.Add("learnStart", baseline.StartTicks);
            snapshot.Add("learnDays", settings.LearningDays);
            snapshot.Add("learning", learning);
            snapshot.Add("daysLeft", Math.Round(baseline.RemainingDays(now, settings.LearningDays), 1));
            snapshot.Add("inConns", lastInConns);
            snapshot.Add("inAddrs", lastInAddrs);
            snapshot.Add("inNormConns", inboundConnNormalHistory.Count > 0 ? inboundConnNormalHistory[inboundConnNormalHistory.Count - 1] : -1);
            snapshot.Add("inNormAddrs", inboundAddrNormalHistory.Count > 0 ? inboundAddrNormalHistory[inboundAddrNormalHistory.Count - 1] : -1);
            snapshot.Add("ports", lastPorts);
            snapshot.Add("portsNormal", lastPortsNormal);
            snapshot.Add("outPrograms", lastOutPrograms);
            snapshot.Add("outConns", lastOutConns);
            snapshot.Add("top", topPrograms);
            snapshot.Add("sparkIn", baseline.HourlyOffsetsA.Cast<object>().ToList());
            snapshot.Add("sparkOut", baseline.HourlyOffsetsB.Cast<object>().ToList());
            snapshot.Add("sparkHour", baseline.TotalEvents);
            snapshot.Add("programs", baseline.ProgramCount);
            snapshot.Add("recent", recent);
            string error;
            SettingsStore.TryWriteFile(TrafficJsonPath, serializer.Serialize(snapshot), out error);
        }

        /// <summary>
        /// Replaces the recent events with those of the last written status, so events survive a
        /// restart; without a status the list stays as it is.
        /// </summary>
        static void LoadRecentEvents()
        {
            TrafficStatus status = TrafficStatus.Load();
            if (status == null) return;
            lock (recentEvents)
            {
                recentEvents = status.RecentEvents.Select(e => e.Data).ToList();
            }
        }

        /// <summary>
        /// Builds the status text from the stored status file instead of this process's fields, so
        /// it also works in a process that does not sample. With full, it lists up to 30 quarantine
        /// entries instead of 15 and 40 recent triggers instead of 20, and adds the interpreter and
        /// where-to-act paragraphs.
        /// </summary>
        public static string BuildStatusText(bool full)
        {
            var sb = new StringBuilder();
            TrafficStatus status = TrafficStatus.Load();
            DetectionSettings settings = TrafficSettings.Current;
            sb.AppendLine("AUTOMATIC PROTECTION - UNUSUAL TRAFFIC (" + (TrafficSettings.Adjustable ? "Pro: thresholds adjustable" : "Essentials: default thresholds, adjustable in Pro") + ")");
            sb.AppendLine("Groups: inbound " + (settings.InboundFloodEnabled ? "on" : "off") + ", outbound " + (settings.AttackerWaveEnabled ? "on" : "off") + ", listening ports " + (settings.FanOutEnabled ? "on" : "off") + ".");
            if (status == null)
            {
                sb.AppendLine("State: no data yet - it runs in the Quametix Protection service (or in the Quametix window as administrator when no service is installed); the first numbers come after a minute.");
            }
            else
            {
                if (status.Stale) sb.AppendLine("State: the last sample is from " + DateTimeConvert.ToLocal(status.LastSyncUtc).ToString("yyyy-MM-dd HH:mm") + " - the protection service (or the window running it) is not sampling now.");
                sb.AppendLine(!status.Learning
                    ? "Learned since " + DateTimeConvert.ToLocal(status.LearnStartUtc).ToString("yyyy-MM-dd") + " - normal = 95th percentile of the same hour of the week over the previous 14 days."
                    : "Learning: " + status.DaysLeftText + " left (started " + DateTimeConvert.ToLocal(status.LearnStartUtc).ToString("yyyy-MM-dd HH:mm") + ") - nothing is triggered while learning.");
                sb.AppendLine("Inbound from the internet now: " + status.InConns + " connections from " + status.InAddrs + " addresses (normal at this time: " + DescribeLearnedLimit(status.InNormConns) + " connections, " + DescribeLearnedLimit(status.InNormAddrs) + " addresses).");
                sb.AppendLine("Listening ports: " + status.Ports + " (normal " + DescribeLearnedLimit(status.PortsNormal) + "). Outbound: " + status.OutConns + " internet connections by " + status.OutPrograms + " programs this minute; " + status.Programs + " programs learned.");
                foreach (TrafficStatus.ProgramSummary program in status.TopPrograms)
                    sb.AppendLine("  " + program.Name + ": " + program.Connections + " connections, " + program.Remotes + " addresses in 5 min (normal " + DescribeLearnedLimit(program.Normal) + ")");
                sb.AppendLine("Last 24 h (highest inbound connections per hour, oldest first): " + string.Join(" ", status.SparkIn.Select(v => v.ToString(CultureInfo.InvariantCulture)).ToArray()));
            }
            List<TrustList.TrustEntry> trusted = TrustList.All;
            sb.AppendLine("WHO the program is decides first: unsigned -> quarantined for unusual volume (many addresses, sudden traffic, beaconing) and for port 25 / port scans; signed in a user folder (AppData, Downloads, Temp) -> volume only logged, port 25 / scan quarantined; signed in Program Files / Windows -> volume only logged, port 25 / scan = alert; interpreters (python, powershell, mshta ...) are judged by the SCRIPT -> volume = alert, port 25 / scan (and inline / encoded code for volume) = only the script stopped; programs marked as yours -> nothing, port 25 / scan = alert the first time, then 'logged - known behaviour' while the file (script) is unchanged. Remote-control tools (AnyDesk, TeamViewer, VNC ...) beaconing = always an alert. Logged-only lines (action 'logged') are NOT alerts and need nothing.");
            sb.AppendLine("ClickFix protection (rule 'clickfix'): a PowerShell / mshta / curl ... process started from the Run box or Explorer with a download-and-run command, or started by Word / Outlook / a browser / a PDF reader, was ENDED when it connected out (action 'ended: ...'); typed in a console = logged only (severity 0); services / installers / RMM = never touched.");
            sb.AppendLine("Trusted programs = 'yours' (never stopped for their traffic; port 25 / scans an alert the first time, then logged as known behaviour while the file is unchanged; a signed file stays trusted after updates by the same publisher): " + (trusted.Count != 0 ? string.Join("; ", trusted.Select(t => t.Text).ToArray()) : "none"));
            sb.AppendLine("OUTBOUND LOCKDOWN: " + (!OutboundLockdown.Active
                ? "off"
                : "ON " + OutboundLockdown.UntilText + " since " + OutboundLockdown.Since.ToString("yyyy-MM-dd HH:mm") + (OutboundLockdown.Why.Length > 0 ? " (" + OutboundLockdown.Why + ")" : "") + " - only Windows essentials, Quametix and programs allowed 'anywhere' before it reach the internet; LAN stays allowed"));
            List<ProgramState> entries = QuarantineList.LoadEntries();
            List<ProgramState> active = entries.Where(e => e.Active).ToList();
            sb.AppendLine("QUARANTINED PROGRAMS (outbound to the internet blocked, LAN allowed): " + (active.Count == 0 ? "none" : active.Count.ToString(CultureInfo.InvariantCulture)));
            foreach (ProgramState entry in active.Take(full ? 30 : 15))
                sb.AppendLine("  " + entry.Label + (entry.HasScript ? " running " + entry.Version : "") + " - since " + DateTimeConvert.ToLocal(entry.CreatedUtc).ToString("yyyy-MM-dd HH:mm") + " - " + entry.Source + (entry.State == "kept" ? " (kept blocked by " + entry.Owner + ")" : " (waiting for a decision)") + (full && entry.Notes.Length > 0 ? " - command line: " + entry.Notes : ""));
            List<ProgramState> scripts = entries.Where(e => e.ScriptStopped).ToList();
            if (scripts.Count > 0)
                sb.AppendLine("STOPPED SCRIPTS (the interpreter may use the internet, every process running this script is ended): " + string.Join("; ", scripts.Select(e => FileNameOnly(e.Label) + " running " + e.Version + " (by " + e.Owner + ")").ToArray()));
            List<ProgramState> released = entries.Where(e => e.State == "released").OrderByDescending(e => e.UpdatedUtc).Take(5).ToList();
            if (released.Count > 0)
                sb.AppendLine("Released by the administrator (not quarantined again for the same reason while the file - for an interpreter: the script - is unchanged): " + string.Join("; ", released.Select(e => FileNameOnly(e.Label) + (e.HasScript ? " running " + e.Version : "") + " (" + Heuristics.KindLabel(e.Detail) + ")").ToArray()));
            if (status != null && status.RecentEvents.Count > 0)
            {
                sb.AppendLine("RECENT TRIGGERS (newest first):");
                foreach (TrafficStatus.RecentEvent ev in status.RecentEvents.OrderByDescending(e => e.TimeUtc).Take(full ? 40 : 20))
                    sb.AppendLine("  " + DateTimeConvert.ToLocal(ev.TimeUtc).ToString("MM-dd HH:mm") + "  " + Heuristics.KindLabel(ev.Rule) + (ev.Program.Length > 0 ? " - " + ev.Program : "") + ": " + ev.Why + " -> " + ev.Action);
            }
            sb.AppendLine("THRESHOLDS: " + settings.DescribeThresholds() + ".");
            if (full) sb.AppendLine("Interpreters (python, node, powershell, java, wscript, cmd ...) run many scripts: the firewall can only block the whole program file, so Quametix names the SCRIPT that caused it and offers: 'Yes, it's mine' (this script file is trusted - path + SHA-256 - and allowed), stop only this script (the interpreter gets its internet back, every process running the script is ended), or keep it blocked.");
            if (full) sb.AppendLine("Where the user acts: the Overview banner / 'Stopped programs' card > Decide (one card per program: Yes, it's mine (allowed + trusted) / stop only this script (interpreters) / keep blocked); Security > Detection > Automatic protection... (on/off, thresholds in Pro, learning, Reset learning); Outbound > Unusual traffic & quarantine... (Full view: history, Release / Keep blocked); Programs page (Quarantined - Release); Security > Outbound lockdown... (stop / extend / start). A quarantined program can still use the LAN. Quametix itself and Windows core processes (lsass, svchost, csrss, wininit, services, smss, winlogon, System) are never quarantined - they get an urgent alert instead.");
            return sb.ToString();
        }

        /// <summary>
        /// Any negative value (-1 in practice) means nothing has been learned yet; 7, for example,
        /// gives "≤ 7".
        /// </summary>
        public static string DescribeLearnedLimit(int value)
        {
            return value < 0 ? "not learned yet" : "≤ " + value.ToString(CultureInfo.InvariantCulture);
        }

        static void Ignore(string text)
        {
        }

        /// <summary>
        /// Connections of one program over a minute or a window: connection keys (remote|remote
        /// port|local port), remote ranges, ports per remote, ranges per port, per-pid counts, the
        /// last pid and local port, and the latest port 25 details. Every collection has a fixed
        /// cap.
        /// </summary>
        internal sealed class ProgramActivity
        {
            public readonly HashSet<string> ConnectionKeys = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> RemoteAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, HashSet<int>> PortsByRemote = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<int, HashSet<string>> RemotesByPort = new Dictionary<int, HashSet<string>>();
            public bool Port25Seen;
            public string Port25Remote = "";
            public int LastPid;
            public int LastLocalPort;
            public bool HasEstablished;
            public readonly Dictionary<int, int> CountByPid = new Dictionary<int, int>();
            public int Port25Pid;
            public DateTime Port25Time;

            /// <summary>
            /// Records one connection. It counts the pid (a new pid only while fewer than 64 are
            /// known), uses the canonical form of the remote where NetworkInfo gives one, and notes
            /// port 25 use. The caps are 20 000 keys and ranges, 5000 remotes with 2000 ports each,
            /// and 2000 ports with 5000 ranges each; beyond them the data is dropped, while the
            /// call still updates the single values.
            /// </summary>
            public void RecordConnection(string remote, int remotePort, int localPort, int pid, bool established)
            {
                if (pid > 0)
                {
                    int count;
                    CountByPid.TryGetValue(pid, out count);
                    if (count > 0 || CountByPid.Count < 64) CountByPid[pid] = count + 1;
                    if (remotePort == 25)
                    {
                        Port25Pid = pid;
                        Port25Time = DateTime.UtcNow;
                    }
                }
                remote = NetworkInfo.CanonicalAddress(remote) ?? remote;
                if (ConnectionKeys.Count < 20000) ConnectionKeys.Add(remote + "|" + remotePort + "|" + localPort);
                string range = NetworkInfo.ToBanRange(remote);
                if (RemoteAddresses.Count < 20000) RemoteAddresses.Add(range);
                HashSet<int> ports;
                if (!PortsByRemote.TryGetValue(remote, out ports))
                {
                    if (PortsByRemote.Count < 5000) PortsByRemote[remote] = ports = new HashSet<int>();
                    else ports = null;
                }
                if (ports != null && ports.Count < 2000) ports.Add(remotePort);
                HashSet<string> remotes;
                if (!RemotesByPort.TryGetValue(remotePort, out remotes))
                {
                    if (RemotesByPort.Count < 2000) RemotesByPort[remotePort] = remotes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    else remotes = null;
                }
                if (remotes != null && remotes.Count < 5000) remotes.Add(range);
                if (remotePort == 25)
                {
                    Port25Seen = true;
                    Port25Remote = remote;
                }
                if (pid > 0) LastPid = pid;
                if (localPort > 0) LastLocalPort = localPort;
                if (established) HasEstablished = true;
            }
        }

        /// <summary>
        /// Times of connections from one program to one remote; FirstSeen is set only when
        /// CheckOutbound starts an owner lookup.
        /// </summary>
        sealed class ConnectionTimes2
        {
            public DateTime LastSeen;
            public DateTime FirstSeen;
            public readonly List<DateTime> Times = new List<DateTime>();
        }

        /// <summary>
        /// Entry shared by the signer and hash caches; in the hash cache, Signer holds the hash.
        /// </summary>
        sealed class SignerCacheEntry
        {
            public string FileStamp;
            public string Signer;
        }

        /// <summary>
        /// Sequential layout of five 32-bit fields, passed by reference to SetTcpEntry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MibTcpRow
        {
            public uint State;
            public uint LocalAddr;
            public uint LocalPort;
            public uint RemoteAddr;
            public uint RemotePort;
        }
    }
}
