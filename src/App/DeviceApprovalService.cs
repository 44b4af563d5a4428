/*
 * Keeps phone device-approval grants in memory, polls a relayer for unlocks on a background
 * thread, and keeps the firewall rules of the device ports limited to this computer's LAN / VPN
 * addresses plus the addresses granted now. Start loads grants, devices and nonces into the shared
 * catalog, then a timer runs a pass every 5 s. Each pass expires holds, reads the poll-now flag
 * and the confirmations file, starts polling when ports, devices and the license allow it, and
 * reconciles the firewall. A successful poll merges the reply into the catalog under Sync and
 * enqueues a batch, which ApprovalQueue handles with ApplyFromQueue, Acknowledge and the batch
 * callbacks. The timer pass and ApplyFromQueue both take the named mutex and firewallLock, and a
 * waiting apply raises applyWaiters so the timer pass gives way.
 */
using App;
using App.Controls;
using Firewall;
using WebFilter;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
namespace App
{
    static class DeviceApprovalService
    {
        public const int SlowCheckSeconds = 20;
        /// <summary>
        /// Global named mutex, so it is shared by every process on the machine that changes these
        /// rules; both the timer pass and ApplyFromQueue hold it while editing the firewall.
        /// </summary>
        public const string ApplyMutexName = @"Global\Quametix.DeviceApply";

        /// <summary>
        /// Guards State, which holds rules, peers and seen nonces; callers copy lists under it and
        /// then save or iterate outside it.
        /// </summary>
        static readonly object Sync = new object();
        static readonly SecurityCatalog State = new SecurityCatalog();

        static System.Threading.Timer timer;
        /// <summary>
        /// Set to 1 for the length of a timer pass; RunApply swaps it in so a tick that overlaps a
        /// slow pass returns at once.
        /// </summary>
        static int busy;
        /// <summary>
        /// Set once by Start, and also checked by PollLoop on every turn.
        /// </summary>
        public static volatile bool started;
        static Action<string> Log = s => { };

        /// <summary>
        /// Read by the poll thread and written by the timer and poll paths, so access goes through
        /// the locked NextPoll and UnsupportedUntil properties.
        /// </summary>
        static DateTime nextPoll = DateTime.MinValue, unsupportedUntil = DateTime.MinValue;
        /// <summary>
        /// nextRuleRefresh forces UpdateFirewall to re-read every rule at least every 2 minutes;
        /// remoteIpsAt is when the LAN / VPN addresses were last read.
        /// </summary>
        static DateTime nextRuleRefresh = DateTime.MinValue, remoteIpsAt = DateTime.MinValue;
        static int pollIntervalSeconds = 30;
        /// <summary>
        /// lastPollFlag and lastConfirmations hold the last file stamps seen, so a changed file is
        /// acted on once; "none" is the stamp Pass treats as no flag file.
        /// </summary>
        static string lastPollFlag = "none", remoteIps = "", lastConfirmations = "";
        /// <summary>
        /// pollRunning is 1 while a poll thread exists and is changed only with Interlocked;
        /// stableCount is passed by ref to NextPollDelayFast between polls.
        /// </summary>
        static int pollRunning, stableCount;
        /// <summary>
        /// Recomputed on every timer pass; when it turns false the poll loop ends after its current
        /// turn.
        /// </summary>
        static volatile bool relaying;
        /// <summary>
        /// Taken from each successful reply and sent with the next poll.
        /// </summary>
        static string pollCursor = "";
        /// <summary>
        /// Set after a success to ask for a 25 s long poll next time; cleared when used or when a
        /// long poll fails.
        /// </summary>
        static bool wantLongPoll;
        static DateTime pollStartedAt = DateTime.MinValue, longPollBackoffUntil = DateTime.MinValue, firstErrorAt = DateTime.MinValue;
        /// <summary>
        /// Names what the poll thread is doing, for the stuck-thread log line.
        /// </summary>
        static volatile string pollStep = "";
        /// <summary>
        /// pollErrors counts failed polls in a row; applyWaiters counts queued applies waiting for
        /// the mutex.
        /// </summary>
        static int pollErrors, applyWaiters;

        /// <summary>
        /// Overhead of the last 6 fully successful trips; their maximum is sent with every poll.
        /// </summary>
        static readonly Queue<long> recentOverhead = new Queue<long>();
        /// <summary>
        /// Each limiter lets one note of its kind through per 10 minutes and reports how many were
        /// held back.
        /// </summary>
        static readonly RateLimiter2 slowPollNotes = new RateLimiter2(TimeSpan.FromMinutes(10));
        static readonly RateLimiter2 pollErrorNotes = new RateLimiter2(TimeSpan.FromMinutes(10));
        static readonly RateLimiter2 slowCheckNotes = new RateLimiter2(TimeSpan.FromMinutes(10));
        static readonly RateLimiter2 stuckNotes = new RateLimiter2(TimeSpan.FromMinutes(10));

        public static volatile string lastPollText = "";
        public static volatile string lastErrorText = "";
        public static long lastPollMs = -1;
        public static long lastCheckMs = -1;
        public static DateTime lastErrorAt = DateTime.MinValue;

        /// <summary>
        /// Runs the batches built by Poll apart from the poll thread, calling ApplyFromQueue for
        /// the firewall and Acknowledge to answer the relayer.
        /// </summary>
        static readonly ApprovalQueue applyQueue = new ApprovalQueue("Quametix device approval apply", ApplyFromQueue, Acknowledge, s => Log(s));
        static readonly object scheduleLock = new object();
        static readonly object firewallLock = new object();
        static readonly object saveLock = new object();
        /// <summary>
        /// Remote-address list last written or confirmed per rule name, so unchanged rules are
        /// skipped; read and written under firewallLock.
        /// </summary>
        static readonly Dictionary<string, string> ruleScopes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rule names already logged as missing or not creatable, so each message appears once
        /// until the rule is found again.
        /// </summary>
        static readonly HashSet<string> missingRules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set to "", "ok", "error" or "unsupported" by the code below.
        /// </summary>
        public static volatile string status = "";
        public static volatile string statusDetail = "";
        public static volatile string scopeError = "";
        public static DateTime lastPollAt = DateTime.MinValue;
        public static DateTime nextPollAt = DateTime.MinValue;

        /// <summary>
        /// Extra rules from the holds file, cached together with the file stamp they were read at.
        /// </summary>
        static List<FilterRule> sessionKeeps = new List<FilterRule>();
        static string sessionKeepsStamp = "";
        /// <summary>
        /// Earliest time a new port-change command may be sent to the relayer.
        /// </summary>
        static DateTime portRequestRetryAt = DateTime.MinValue;

        public static int PollErrorsInRow { get { return pollErrors; } }
        public static string ApplyStage { get { return applyQueue.Stage; } }

        static DateTime NextPoll { get { lock (scheduleLock) { return nextPoll; } } set { lock (scheduleLock) nextPoll = value; } }
        static DateTime UnsupportedUntil { get { lock (scheduleLock) { return unsupportedUntil; } } set { lock (scheduleLock) unsupportedUntil = value; } }

        /// <summary>
        /// Writes a copy of the rules through ApprovalStore.SaveDevices; saveLock keeps the timer
        /// pass and queued callbacks from writing at once.
        /// </summary>
        static void SaveGrants()
        {
            lock (saveLock) ApprovalStore.SaveDevices(SnapshotGrants());
        }

        /// <summary>
        /// Returns a copy, so callers can iterate without holding Sync.
        /// </summary>
        public static List<FilterRule> SnapshotGrants()
        {
            lock (Sync) return State.Rules.ToList();
        }

        /// <summary>
        /// Adds the session keeps to a copy of the grants, re-reading the holds file only when its
        /// stamp changes; a read error leaves an empty keep list until the stamp changes again.
        /// </summary>
        public static List<FilterRule> GrantsWithLanRules()
        {
            string stamp = ApprovalStore.FileStamp(ApprovalStore.HoldsPath);
            if (stamp != sessionKeepsStamp)
            {
                try { sessionKeeps = ApprovalStore.LoadSessionKeeps(); }
                catch { sessionKeeps = new List<FilterRule>(); }
                sessionKeepsStamp = stamp;
            }
            List<FilterRule> l = SnapshotGrants();
            l.AddRange(sessionKeeps);
            return l;
        }

        public static void Start(Action<string> log)
        {
            // Only the first call goes on; the flag is set under Sync so two concurrent calls
            // cannot both pass.
            lock (Sync) { if (started) return; started = true; }
            // Set before any loading so start errors reach the caller's log.
            Log = log ?? (s => { });
            try
            {
                DateTime now = DateTime.UtcNow;
                var exp = new SecurityState();
                lock (Sync)
                {
                    State.Rules = ApprovalStore.LoadGrants();
                    State.Peers = ApprovalStore.LoadDevices();
                    State.Seen = ApprovalStore.LoadNonces();
                    // Holds that ran out while the program was stopped are moved into exp;
                    // exp.IsEnabled means something expired and must be saved and reported.
                    ApprovalStore.ExpireHolds(State, now, exp);
                }
                if (exp.IsEnabled)
                {
                    SaveGrants();
                    ReportResult(exp, new HashSet<string>(), " while Quametix was not running");
                }
                int restored;
                lock (Sync) restored = State.Rules.Count;
                if (restored > 0)
                    Log("device approval: " + restored + " active grant(s) restored");
            }
            catch (Exception ex) { Log("device approval: start: " + ex.Message); }
            // First tick after 3 s, then every 5 s on a thread-pool thread.
            timer = new System.Threading.Timer(state => RunApply(), null, 3000, 5000);
        }

        static void RunApply()
        {
            // Timer ticks can overlap when a pass runs longer than 5 s; the second tick sees 1 and
            // returns.
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            try
            {
                try { Apply(); }
                catch (Exception ex) { Log("device approval: " + ex.Message); }
            }
            finally { Interlocked.Exchange(ref busy, 0); }
        }

        static void Apply()
        {
            // Passes longer than 20 s are logged, listing every step that took 1 s or more.
            const int budgetMs = 20000;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var slowSteps = new List<string>();
            long last = 0;
            // Records a step only when at least 1 s passed since the previous mark: marks at 300
            // ms and 2700 ms give "firewall 2.4 s" for the second step.
            Action<string> progress = step =>
            {
                long now = clock.ElapsedMilliseconds;
                if (now - last >= 1000) slowSteps.Add(step + " " + ((now - last) / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s");
                last = now;
            };
            try { Pass(progress); }
            finally
            {
                lastCheckMs = clock.ElapsedMilliseconds;
                // The log line appears at most once per 10 minutes and counts the slow checks held
                // back in between.
                if (lastCheckMs > budgetMs)
                {
                    int skipped;
                    if (slowCheckNotes.TryAcquire(DateTime.UtcNow, out skipped))
                        Log("device approval: the 5-s check took " + (lastCheckMs / 1000)
                            + " s (" + (slowSteps.Count > 0 ? string.Join(", ", slowSteps.ToArray()) : "no single step over 1 s")
                            + ")" + (skipped > 0 ? " - " + skipped + " more slow check(s) since the last note" : "")
                            + "; polling and grants do not wait for it");
                }
            }
        }

        static void Pass(Action<string> progress)
        {
            DateTime now = DateTime.UtcNow;
            // An empty list means no device port is protected, so polling is off.
            List<FirewallRuleSpec> ports = ApprovalStore.LoadDevicePorts();
            var exp = new SecurityState();
            // Expired holds are removed on every pass, not just at start.
            lock (Sync) ApprovalStore.ExpireHolds(State, now, exp);
            if (exp.IsEnabled)
            {
                SaveGrants();
                ReportResult(exp, new HashSet<string>(), "");
            }
            // A flag file holding a UTC time in the future keeps polling on even with no devices;
            // a new stamp also moves the next poll to now, but only once per change.
            string flagStamp = ApprovalStore.FileStamp(ApprovalStore.PollNowFlagPath);
            bool pollRequested = false;
            if (flagStamp != "none")
            {
                string flagText, flagError;
                if (SettingsStore.TryReadFile(ApprovalStore.PollNowFlagPath, false, out flagText, out flagError) && flagText != null)
                    pollRequested = ApprovalStore.ParseUtc(flagText.Trim()) > now;
                if (flagStamp != lastPollFlag)
                {
                    lastPollFlag = flagStamp;
                    NextPoll = now;
                }
            }
            progress("grants / files");
            string confirmationsStamp = ApprovalStore.FileStamp(ApprovalStore.ConfirmationsPath);
            // Confirmations are re-applied only when their file's stamp changes.
            if (confirmationsStamp != lastConfirmations)
            {
                lastConfirmations = confirmationsStamp;
                List<PeerKey> confirmed;
                List<PeerKey> devices;
                lock (Sync)
                {
                    confirmed = ApprovalStore.ApplyConfirmations(State, ApprovalStore.LoadConfirmations());
                    devices = State.Peers.ToList();
                }
                if (confirmed.Count > 0)
                {
                    // Saved from the copy taken under Sync, so the write does not hold the lock.
                    ApprovalStore.SaveDevices(devices);
                    foreach (PeerKey device in confirmed)
                    {
                        string msg = "Key of " + device.Address + " confirmed by the administrator (" + ApprovalStore.KeyFingerprint(device.Tag) + ")";
                        WatchService.AddUnlock("confirmed", device.Address, "", "", "", DateTime.MinValue, 0, msg);
                        HistoryStore.Record("unlock", null, 0, "device approval", device.Address, msg, "key confirmed", false, 0);
                        Log("device approval: " + msg);
                    }
                }
            }
            int deviceCount;
            lock (Sync) deviceCount = State.Peers.Count;
            // Example: one port, no devices and no future flag time gives false, so relaying turns
            // false and the poll thread ends after its current turn.
            bool active = ports.Count > 0 && (deviceCount > 0 || pollRequested) && LicenseManager.Active;
            relaying = active;
            progress("confirmations / settings");
            if (active)
            {
                StartPoll();
                CheckPollThread(now);
            }
            else
            {
                // Status is cleared only when no ports remain, so an error stays visible while
                // ports exist.
                nextPollAt = DateTime.MinValue;
                if (ports.Count == 0) status = "";
            }
            int ruleCount;
            lock (firewallLock) ruleCount = ruleScopes.Count;
            // Still runs when ports were removed but rules are cached, so UpdateFirewall can drop
            // the old cache entries.
            if (ports.Count > 0 || ruleCount > 0)
            {
                // Waits up to 5 s for the cross-process mutex; gate.Acquired tells whether it was
                // obtained.
                using (SettingsStore.NamedMutexLock gate = SettingsStore.AcquireLock(ApplyMutexName, 5000))
                {
                    progress("waiting for the window's port change");
                    // Skips the pass when an apply from the queue is waiting or firewallLock is
                    // already held; TryEnter does not block, and the next tick tries again 5 s
                    // later.
                    if (gate.Acquired && Thread.VolatileRead(ref applyWaiters) == 0 && Monitor.TryEnter(firewallLock))
                    {
                        // Ports are read again inside the mutex, so a change made by another
                        // holder is picked up.
                        try { UpdateFirewall(ApprovalStore.LoadDevicePorts(), now, true); }
                        finally { Monitor.Exit(firewallLock); }
                    }
                }
                progress("firewall");
            }
        }

        static void CheckPollThread(DateTime now)
        {
            DateTime pollStarted;
            lock (scheduleLock) pollStarted = pollStartedAt;
            // A turn longer than the poll timeout plus 60 s is logged as stuck.
            int limitSeconds = RelayerClient.ComputePollTimeout(25, 30) + 60;
            int skipped;
            // pollStartedAt is restamped at the start of every loop turn, so this measures the
            // current turn, its sleeps included.
            if (Thread.VolatileRead(ref pollRunning) == 1 && pollStarted != DateTime.MinValue
                && (now - pollStarted).TotalSeconds > limitSeconds && stuckNotes.TryAcquire(now, out skipped))
                Log("device approval: the poll thread has not moved for " + (int)(now - pollStarted).TotalSeconds + " s (step: " + (pollStep.Length > 0 ? pollStep : "?") + ")");
            // Both stuck notes share stuckNotes, so together they log at most once per 10 minutes.
            TimeSpan busyFor = applyQueue.StageAge(now);
            if (busyFor.TotalSeconds > 60 && stuckNotes.TryAcquire(now, out skipped))
                Log("device approval: applying a poll's result has been busy for " + (int)busyFor.TotalSeconds + " s (step: " + applyQueue.Stage + ") - polling goes on");
        }

        static void StartPoll()
        {
            // Only one poll thread runs; the flag is cleared when the thread ends or cannot start.
            if (Interlocked.CompareExchange(ref pollRunning, 1, 0) != 0) return;
            try
            {
                // Stamped before the thread starts, so CheckPollThread never measures from an old
                // time.
                lock (scheduleLock) { pollStartedAt = DateTime.UtcNow; }
                var T = new Thread(PollLoop) { IsBackground = true, Name = "Quametix device approval poll" };
                T.Start();
            }
            catch (Exception ex) { Interlocked.Exchange(ref pollRunning, 0); Log("device approval: poll thread: " + ex.Message); }
        }

        static void PollLoop()
        {
            try
            {
                while (started && relaying)
                {
                    DateTime start = DateTime.UtcNow;
                    lock (scheduleLock) pollStartedAt = start;
                    int waitMs;
                    // Returns false with a wait in waitMs when neither the next poll time nor the
                    // unsupported window allows a poll yet.
                    if (!ApprovalStore.ReconnectWaitMs(start, NextPoll, UnsupportedUntil, out waitMs))
                    {
                        pollStep = "waiting";
                        Thread.Sleep(waitMs);
                    }
                    else
                    {
                        // Exceptions go through PollFailed, so they count and back off like a
                        // failed answer.
                        try { Poll(); }
                        catch (Exception ex) { PollFailed("poll: " + ex.Message, false, DateTime.UtcNow, null); }
                        pollStep = "";
                    }
                }
            }
            catch (Exception ex) { Log("device approval: poll thread: " + ex.Message); NextPoll = DateTime.UtcNow.AddSeconds(5); }
            finally { pollStep = "ended"; Interlocked.Exchange(ref pollRunning, 0); }
        }

        /// <summary>
        /// Syncs trusted peers to the TCP ports and hours this machine allows, and queues a
        /// port-change command when the relayer's device list disagrees. Returns whether local
        /// peers changed.
        /// </summary>
        static bool UpdatePeerList(IDictionary<string, object> reply, List<FirewallRuleSpec> ports, DateTime requestedAt, List<Action> requests)
        {
            // Distinct TCP ports, sorted, at most 10, comma-joined: TCP 443 and 22 plus UDP 53
            // give "22,443".
            string allowedPorts = string.Join(",", ports
                .Where(p => p.Protocol == "TCP")
                .Select(p => p.Port)
                .Distinct()
                .OrderBy(x => x)
                .Take(10)
                .Select(x => x.ToString(CultureInfo.InvariantCulture))
                .ToArray());
            if (allowedPorts.Length == 0) return false;
            // Largest Priority among TCP ports, clamped to 1..24 hours: priorities 0 and 30 give
            // 24.
            int hours = Math.Max(1, Math.Min(24, ports
                .Where(p => p.Protocol == "TCP")
                .Select(p => p.Priority)
                .DefaultIfEmpty(8)
                .Max()));
            bool changed = false;
            lock (Sync)
                foreach (PeerKey device in State.Peers)
                {
                    // Only trusted peers are updated; a change is later saved through the
                    // SavePeers callback.
                    if (device.Trusted && device.Fingerprint != allowedPorts) { device.Fingerprint = allowedPorts; changed = true; }
                    if (device.Trusted && device.SuccessCount != hours) { device.SuccessCount = hours; changed = true; }
                }
            if (changed)
                Log("device approval: registered phones may now unlock " + allowedPorts
                    + " for up to " + hours + " h");
            bool stale = false;
            object o;
            // Any device entry whose ports or hours differ from these values marks the relayer's
            // list as stale; an entry with no readable hours counts as 0.
            if (reply.TryGetValue("devices", out o) && o is IEnumerable)
                foreach (object it in (IEnumerable)o)
                {
                    IDictionary<string, object> item = it as IDictionary<string, object>;
                    if (item == null) continue;
                    int parsedHours;
                    int.TryParse(ApprovalStore.GetString(item, "hours"), out parsedHours);
                    if (ApprovalStore.GetString(item, "ports") != allowedPorts || parsedHours != hours) stale = true;
                }
            // At most one request per 10 minutes, or per hour after a failed one; the command runs
            // later as a batch callback, not on the poll thread.
            if (stale && requestedAt >= portRequestRetryAt)
            {
                // Set before the request runs, so the polls in between do not queue it again.
                portRequestRetryAt = requestedAt.AddMinutes(10);
                requests.Add(() =>
                {
                    string err;
                    var args = new Dictionary<string, object>();
                    args.Add("ports", allowedPorts);
                    args.Add("hours", hours);
                    if (RelayerClient.SendCommand("unlock_ports", args, out err) == null)
                    {
                        portRequestRetryAt = requestedAt.AddHours(1);
                        if (err == "the relayer does not support device approval yet") err = "the relayer is older and does not know port changes yet - update it";
                        Log("device approval: the relayer could not take the new ports (" + err + ") - asked again in 1 hour");
                    }
                });
            }
            return changed;
        }

        static void Poll()
        {
            DateTime now = DateTime.UtcNow;
            // A long poll is used only when one was asked for and no long-poll backoff is running;
            // the request is used up either way.
            bool preferLongPoll = wantLongPoll && now >= longPollBackoffUntil;
            wantLongPoll = false;
            string method = preferLongPoll ? "long poll" : "short poll";
            pollStep = method;
            // Captured before the call; if LastTrip is the same object afterwards, this poll
            // recorded no trip timings and trip is set to null.
            RelayClient.RelayTimings lastTrip = RelayClient.LastTrip;
            int overhead;
            lock (recentOverhead) overhead = ApprovalStore.MaxLatencySeconds(recentOverhead);
            string err;
            // Asks the relayer to hold the request up to 25 s for a long poll, 0 for a short one.
            Dictionary<string, object> reply = RelayerClient.SendPoll(preferLongPoll ? 25 : 0, pollCursor, overhead, out err);
            DateTime answeredAt = DateTime.UtcNow;
            TimeSpan elapsed = answeredAt - now;
            lastPollAt = answeredAt;
            RelayClient.RelayTimings trip = RelayClient.LastTrip;
            if (ReferenceEquals(trip, lastTrip)) trip = null;
            RecordTrip(trip, elapsed, preferLongPoll, answeredAt);
            if (reply == null)
            {
                PollFailed(err ?? "no answer", preferLongPoll, answeredAt, trip);
                return;
            }
            pollStep = "reading the answer";

            var approvedAgain = new HashSet<string>(StringComparer.Ordinal);
            // Carries the machine id, ports and enrolments into the reply application.
            var machineInfo = new DeviceGroup();
            machineInfo.Name = LicenseManager.MachineId;
            machineInfo.Entries = ApprovalStore.LoadDevicePorts();
            machineInfo.Windows = ApprovalStore.LoadEnrolments();
            SecurityState result;
            lock (Sync)
            {
                // Applied under Sync, so the timer pass never sees a half-merged reply.
                result = ApprovalStore.ApplyRelayerReplyWithKeys(State, reply, answeredAt, machineInfo);
                if (result.LastError == null)
                {
                    foreach (FilterRule grant in result.AllowRules)
                    {
                        PeerKey device = State.Peers.FirstOrDefault(x => x.PeerName == grant.Name);
                        // Collects the Comment of each grant whose country is new for its device;
                        // ReportResult reports those as an unusual country.
                        if (ApprovalStore.IsDeviceCountryNew(device, grant.Mode)) approvedAgain.Add(grant.Comment);
                    }
                    ApprovalStore.ApplyConfirmations(State, result.AllowRules);
                }
            }
            // Treated as a relayer without device approval: the unsupported line is logged only
            // when the status changes, and polling pauses for 1 hour.
            if (result.IsRunning)
            {
                if (status != "unsupported") Log("device approval: the relayer does not support device approval yet - asked again in 1 hour");
                status = "unsupported";
                statusDetail = "the relayer does not support device approval yet";
                UnsupportedUntil = answeredAt.AddHours(1);
                nextPollAt = UnsupportedUntil;
                return;
            }
            if (result.LastError != null)
            {
                PollFailed("the relayer answered: " + result.LastError, false, answeredAt, trip);
                return;
            }
            // Resets the failure streak before the next poll is scheduled.
            PollSucceeded(answeredAt);
            bool backingOff = answeredAt < longPollBackoffUntil;
            // RetentionDays is kept here as the poll interval in seconds.
            pollIntervalSeconds = result.RetentionDays;
            TimeSpan pause = ApprovalStore.NextPollDelayFast(result, elapsed, preferLongPoll, ref stableCount, backingOff);
            NextPoll = answeredAt + pause;
            nextPollAt = NextPoll;
            // A long poll comes next only when the result is dirty, no backoff runs and the pause
            // is shorter than the interval.
            wantLongPoll = result.IsDirty && !backingOff && pause < TimeSpan.FromSeconds(result.RetentionDays);
            // The poll itself succeeded, but the status becomes unsupported and UpdatePeerList is
            // skipped.
            if (result.ShowTray)
            {
                if (status != "unsupported")
                    Log("device approval: the relayer does not support device approval yet (no signed unlocks - update the relayer); the ports stay closed to the internet");
                status = "unsupported";
                statusDetail = "the relayer does not support device approval yet";
            }
            else { status = "ok"; statusDetail = ""; }
            pollCursor = result.ConfigPath;

            // Holds the ids to acknowledge and the callbacks the queue runs after applying the
            // firewall.
            var batch = new ApprovalQueue.ApprovalBatch();
            batch.ScopeChanged = ApprovalStore.HasNewUnlocks(result);
            batch.RefusedReason = result.PendingEntries.Count > 0 ? result.PendingEntries[0].Reason : null;
            batch.GrantIds.AddRange(result.AllowedHosts);
            batch.RevokedIds.AddRange(result.BlockedHosts);
            batch.RefusedIds.AddRange(result.Warnings);
            var portRequests = new List<Action>();
            // When ShowTray is set, the && stops before UpdatePeerList, so peers and port requests
            // are left alone.
            bool changed = !result.ShowTray && UpdatePeerList(reply, machineInfo.Entries, answeredAt, portRequests);
            if (result.Debug) batch.Callbacks.Add(() => ApprovalStore.MaxLatencySeconds(machineInfo.Windows));
            // Each callback is added only when its part of the state changed.
            if (result.AutoStart) batch.Callbacks.Add(SaveSeen);
            if (result.IsEnabled || changed) batch.Callbacks.Add(SavePeers);
            batch.Callbacks.AddRange(portRequests);
            // The closure keeps this poll's result and approvedAgain until the queue reports them.
            if (HasAnythingToReport(result)) batch.Callbacks.Add(() => ReportResult(result, approvedAgain, ""));
            // Returns at once; the poll loop goes on while the queue works.
            applyQueue.Enqueue(batch);
        }

        static bool HasAnythingToReport(SecurityState result)
        {
            return result.PendingEntries.Count > 0 || result.Ignored.Count > 0 || result.NewPeers.Count > 0 || result.RevokedPeers.Count > 0
                || result.Labels.Count > 0 || result.KnownPeers.Count > 0 || result.BlockRules.Count > 0 || result.AllowRules.Count > 0;
        }

        /// <summary>
        /// Raises applyWaiters so a running timer pass stops and later passes skip, then tries up
        /// to 12 times, 5 s each, for the mutex. Unlike the timer pass it blocks on firewallLock;
        /// false means the mutex never came.
        /// </summary>
        static bool ApplyFromQueue()
        {
            Interlocked.Increment(ref applyWaiters);
            try
            {
                for (int i = 0; i < 12; i++)
                    using (SettingsStore.NamedMutexLock gate = SettingsStore.AcquireLock(ApplyMutexName, 5000))
                        if (gate.Acquired)
                        {
                            lock (firewallLock) UpdateFirewall(ApprovalStore.LoadDevicePorts(), DateTime.UtcNow, false);
                            return true;
                        }
                return false;
            }
            finally { Interlocked.Decrement(ref applyWaiters); }
        }

        static void RecordTrip(RelayClient.RelayTimings trip, TimeSpan elapsed, bool preferLongPoll, DateTime answeredAt)
        {
            lastPollMs = (long)elapsed.TotalMilliseconds;
            // Uses the relay's timing text when this poll recorded one, else only the total time.
            lastPollText = trip != null ? trip.Text : "total " + lastPollMs + " ms";
            // Only complete trips feed the overhead samples; the queue keeps the newest 6.
            if (trip != null && trip.FailedStage.Length == 0)
                lock (recentOverhead) { recentOverhead.Enqueue(trip.OverheadMs); while (recentOverhead.Count > 6) recentOverhead.Dequeue(); }
            int skipped;
            // Slow polls are logged at most once per 10 minutes with a count of the ones held
            // back.
            if (trip != null && ApprovalStore.IsSlowLink(trip, preferLongPoll) && slowPollNotes.TryAcquire(answeredAt, out skipped))
                Log("device approval: slow " + (preferLongPoll ? "long" : "short") + " poll - " + trip.Text + (skipped > 0 ? " (" + skipped + " more slow poll(s) since the last note)" : ""));
        }

        static void PollFailed(string err, bool longPoll, DateTime now, RelayClient.RelayTimings trip)
        {
            // The first failure stamps firstErrorAt and logs at once; later failures in the streak
            // log at most once per 10 minutes.
            int failures = Interlocked.Increment(ref pollErrors);
            if (failures == 1) firstErrorAt = now;
            status = "error";
            statusDetail = err;
            lastErrorText = err;
            lastErrorAt = now;
            // A failed long poll blocks long polls for 120 s.
            if (longPoll) { longPollBackoffUntil = now.AddSeconds(120); wantLongPoll = false; }
            // The wait comes from ApprovalStore.BackoffDelay and depends on the failure count and
            // poll kind.
            TimeSpan pause = ApprovalStore.BackoffDelay(longPoll, failures);
            NextPoll = now + pause;
            nextPollAt = NextPoll;
            int skipped;
            if (failures == 1)
            {
                // Reset, then taken at once, so the next streak note comes 10 minutes after this
                // first one.
                pollErrorNotes.Reset();
                pollErrorNotes.TryAcquire(now, out skipped);
                Log("device approval: poll failed (" + err + ")" + (trip != null ? " - " + trip.Text : "") + " - next try in " + (int)pause.TotalSeconds + " s");
            }
            else if (pollErrorNotes.TryAcquire(now, out skipped))
                Log("device approval: polls still failing - " + failures + " in a row since " + DateTimeConvert.FormatIsoUtc(firstErrorAt) + ", last: " + err + " - next try in " + (int)pause.TotalSeconds + " s");
        }

        static void PollSucceeded(DateTime now)
        {
            // Reads and clears the streak in one step; a reconnect is logged only after failures.
            int failures = Interlocked.Exchange(ref pollErrors, 0);
            if (failures > 0)
            {
                Log("device approval: the relayer answers again after " + failures + " failed poll(s) in " +
                    (int)(now - firstErrorAt).TotalSeconds + " s (last error: " + lastErrorText + ")");
            }
        }

        /// <summary>
        /// Turns each list in the result into watch entries, history records, alerts and log lines;
        /// suffix is appended to the lines for ended access.
        /// </summary>
        static void ReportResult(SecurityState result, HashSet<string> approvedAgain, string suffix)
        {
            foreach (RuleMatch refused in result.PendingEntries)
            {
                FilterRule g = refused.Rule;
                int port = FirstPort(g.Ports);
                // A strict refusal means the proof did not verify: severity 3, plus a raised
                // alert.
                if (refused.IsStrict)
                {
                    string Det = "Unlock refused: proof did not verify (" + refused.Reason + ") - possible relayer compromise. " + (g.Program.Length > 0 ? g.Program : "A phone") + " for " + g.Path + " - the port stays closed.";
                    WatchService.AddAlert(port, g.Path, g.Mode, 3, "unlock-refused", Det);
                    WatchService.AddUnlock("refused", g.Program, g.Path, g.Ports, g.Mode, g.ValidUntil, 3, Det);
                    HistoryStore.Record("unlock", g.Path, port, "device approval", g.Program, Det, "refused - proof did not verify", false, 3);
                    Dictionary<string, string> rjPairs = new Dictionary<string, string>();
                    rjPairs.Add("Address", g.Path);
                    rjPairs.Add("Country", g.Mode);
                    rjPairs.Add("Ports", g.Ports);
                    rjPairs.Add("Detail", Det);
                    AlertService.Raise("unlock", Det, rjPairs);
                    Log("device approval: HIGH " + Det);
                }
                else
                {
                    string Det = "Unlock by " + (g.Program.Length > 0 ? g.Program : "a phone") + " for " + g.Path + " not applied: " + refused.Reason;
                    WatchService.AddUnlock("refused", g.Program, g.Path, g.Ports, g.Mode, g.ValidUntil, 1, Det);
                    HistoryStore.Record("unlock", g.Path, port, "device approval", g.Program, Det, "not applied", false, 0);
                    Log("device approval: " + Det);
                }
            }
            // Each ignored entry is a key message that is raised as a severity-3 alert.
            foreach (string K in result.Ignored)
            {
                WatchService.AddAlert(0, "", "", 3, "unlock-key", K);
                HistoryStore.Record("unlock", null, 0, "device approval", "", K, "key refused", false, 3);
                Dictionary<string, string> kPairs = new Dictionary<string, string>();
                kPairs.Add("Detail", K);
                AlertService.Raise("unlock", K, kPairs);
                Log("device approval: HIGH " + K);
            }
            foreach (PeerKey d in result.NewPeers)
            {
                string Det = "Device approval was upgraded - please confirm " + d.Address + "'s key once (Inbound > Device approval... > Confirm; key " + ApprovalStore.KeyFingerprint(d.Tag) + ")";
                WatchService.AddUnlock("upgrade", d.Address, "", d.Fingerprint, "", DateTime.MinValue, 1, Det);
                HistoryStore.Record("unlock", null, 0, "device approval", d.Address, Det, "key pinned (upgrade)", false, 0);
                Log("device approval: " + d.Address + ": key pinned on the first poll after the upgrade (" + ApprovalStore.KeyFingerprint(d.Tag) + ") - unlocks need a valid signature from now on; waiting for the administrator's confirmation");
            }
            foreach (PeerKey d in result.RevokedPeers)
                Log("device approval: " + d.Address + ": key pinned (registered from this computer, " + ApprovalStore.KeyFingerprint(d.Tag) + ") - ports " + d.Fingerprint + ", up to " + d.SuccessCount + " h");
            foreach (string K in result.Labels) Log("device approval: " + K);
            foreach (PeerKey d in result.KnownPeers)
            {
                string Det = "All access by " + d.Address + " closed (the phone was blocked)";
                WatchService.AddUnlock("blocked", d.Address, "", "", "", DateTime.MinValue, 1, Det);
                HistoryStore.Record("unlock", null, 0, "device approval", d.Address, Det, "blocked", false, 0);
                Log("device approval: " + Det);
            }
            // BlockRules and Programs are paired by index, so Programs must have at least as many
            // entries.
            for (int i = 0; i < result.BlockRules.Count; i++)
            {
                FilterRule g = result.BlockRules[i];
                string why = result.Programs[i];
                string Det = g.Program + ": access for " + g.Path + " to " + DescribePorts(g.Ports) + " ended (" + why + ")" + suffix;
                WatchService.AddUnlock(why, g.Program, g.Path, g.Ports, g.Mode, g.ValidUntil, 0, Det);
                HistoryStore.Record("unlock", g.Path, FirstPort(g.Ports), "device approval", g.Program, Det, why, false, 0);
                Log("device approval: " + Det);
            }
            foreach (FilterRule g in result.AllowRules)
            {
                // Grants from a new country get severity 2 in the watch and history entries and an
                // extra unusual-country alert.
                bool known = approvedAgain.Contains(g.Comment);
                string Det = g.Program + " unlocked " + DescribePorts(g.Ports) + " for " + g.Path + (g.Mode.Length > 0 ? " (" + g.Mode + ")" : "")
                    + " until " + DateTimeConvert.FormatIsoUtc(g.ValidUntil);
                WatchService.AddUnlock("unlock", g.Program, g.Path, g.Ports, g.Mode, g.ValidUntil, known ? 2 : 0, Det);
                HistoryStore.Record("unlock", g.Path, FirstPort(g.Ports), "device approval", g.Program, Det, known ? "unlock - unusual country" : "unlock", false, known ? 2 : 0);
                Log("device approval: " + Det);
                AbuseReporter.SaveOwnAddress(g.Path, "a registered phone unlocked from it");
                if (known)
                {
                    string unlockCountryPair = "Unusual unlock: " + g.Program + " unlocked " + DescribePorts(g.Ports) + " from " + g.Mode
                        + " (" + g.Path + ") - a country this phone never unlocked from";
                    WatchService.AddAlert(FirstPort(g.Ports), g.Path, g.Mode, 2, "unlock-country", unlockCountryPair);
                    Dictionary<string, string> ucPairs = new Dictionary<string, string>();
                    ucPairs.Add("Address", g.Path);
                    ucPairs.Add("Country", g.Mode);
                    ucPairs.Add("Ports", g.Ports);
                    ucPairs.Add("Detail", unlockCountryPair);
                    AlertService.Raise("unlock", unlockCountryPair, ucPairs);
                }
            }
        }

        /// <summary>
        /// Sorted port names with numbers, so "443,22" lists 22 before 443; an empty or unparsable
        /// list reads "the approved ports".
        /// </summary>
        internal static string DescribePorts(string Ports)
        {
            string[] Names = ProtectionSettings.ParsePortList(Ports).OrderBy(x => x).Select(n => ApprovalStore.PortName(n) + " (" + n + ")").ToArray();
            return Names.Length == 0 ? "the approved ports" : string.Join(", ", Names);
        }

        /// <summary>
        /// Lowest listed port, or 0 when none parse.
        /// </summary>
        static int FirstPort(string Ports)
        {
            HashSet<int> p = ProtectionSettings.ParsePortList(Ports);
            return p.Count == 0 ? 0 : p.Min();
        }

        /// <summary>
        /// Brings every rule of every port to the expected remote-address list, reading the
        /// firewall only when the cached scope differs or a refresh is due. yieldToApply lets the
        /// timer pass stop early for a waiting queued apply.
        /// </summary>
        static void UpdateFirewall(List<FirewallRuleSpec> ports, DateTime now, bool yieldToApply)
        {
            // Addresses are read again every 30 s or while empty; a read error keeps the old
            // value, but the time still moves on.
            if ((now - remoteIpsAt).TotalSeconds >= 30 || remoteIps.Length == 0)
            {
                try { remoteIps = NetworkInfo.LanRuleRemoteIps; }
                catch { }
                remoteIpsAt = now;
            }
            // Every 2 minutes rules are read even when the cache matches, which catches changes
            // made from outside.
            bool refresh = now >= nextRuleRefresh;
            if (refresh) nextRuleRefresh = now.AddMinutes(2);
            List<FilterRule> grants = GrantsWithLanRules();
            var errors = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FirewallRuleSpec port in ports)
            {
                // Expected scope is the LAN / VPN addresses plus the grants active on this port at
                // now.
                string expected = ApprovalStore.ComposeAllowList(remoteIps, grants, port.Port, now);
                int grantCount = ApprovalStore.ActiveGrantsOnPort(grants, port.Port, now).Count;
                // A port without listed Addresses uses its own rule name, and only that rule may
                // be created.
                List<string> names = port.Addresses.Count > 0 ? port.Addresses : new List<string> { port.OwnRule };
                foreach (string name in names)
                {
                    // Resets nextRuleRefresh when this pass was a refresh, so the next pass
                    // refreshes again instead of waiting 2 minutes.
                    if (yieldToApply && Thread.VolatileRead(ref applyWaiters) > 0) { if (refresh) nextRuleRefresh = now; return; }
                    // Added before any skip, so cached names stay in ruleScopes.
                    seen.Add(name);
                    string same;
                    bool sameScope = ruleScopes.TryGetValue(name, out same) && same == expected;
                    if (sameScope && !refresh) continue;
                    WinFwView.FwRule r = FirewallHelper.FindRule(name);
                    string ruleErr;
                    if (r == null)
                    {
                        if (port.Addresses.Count == 0)
                        {
                            if (FirewallHelper.EnsureAllowRule(
                            name,
                            port.Protocol,
                            port.Port,
                            expected,
                            "Quametix device approval: " + ApprovalStore.PortLabel(port.Port) + " - this computer's LAN / VPN networks + phones approved for a few hours (Quametix manages the addresses)",
                            "Quametix",
                            out ruleErr))
                            {
                                ruleScopes[name] = expected;
                                Log("device approval: rule \"" + name + "\" created (" + (grantCount == 0 ? "internet closed" : grantCount + " grant(s)") + ")");
                            }
                            else if (missingRules.Add(name))
                                Log("device approval: rule \"" + name + "\" could not be created: " + ruleErr);
                        }
                        else if (missingRules.Add(name))
                            Log("device approval: the rule \"" + name + "\" of port " + port.Port + " no longer exists");
                        // A missing or uncreated rule is not cached, so it is tried again on the
                        // next pass.
                        continue;
                    }
                    missingRules.Remove(name);
                    // For these rules the expected scope is cached and the rule is left unchanged.
                    if (FirewallHelper.IsTtkRule(r))
                    {
                        ruleScopes[name] = expected;
                        continue;
                    }
                    // Rewrites only when both comparisons call the sets different.
                    if (!ApprovalStore.SameHostSet(r.RemoteIp, expected) && !FirewallHelper.AddressSetsEqual(r.RemoteIp, expected))
                    {
                        int n = FirewallHelper.AddRemoteAddresses(name, expected, out ruleErr);
                        // sameScope here means the cache matched but the rule did not, which only
                        // happens on a refresh, so it is logged as changed from outside.
                        if (n > 0 && !sameScope)
                            Log("device approval: \"" + name + "\" -> LAN / VPN"
                                + (grantCount > 0 ? " + " + grantCount + " approved address(es)" : " only (internet closed)"));
                        else if (n > 0)
                            Log("device approval: \"" + name + "\" was changed from outside (" + r.RemoteIp + ") - put back");
                        else
                        {
                            // Failed rules keep their old cache entry and are retried on the next
                            // pass.
                            errors.Add(name + ": " + ruleErr);
                            continue;
                        }
                    }
                    ruleScopes[name] = expected;
                }
            }
            // Drops names not met in this pass; with no ports everything is dropped, and ruleCount
            // 0 then stops firewall passes.
            foreach (string old in ruleScopes.Keys.ToList()) if (!seen.Contains(old)) ruleScopes.Remove(old);
            // Replaced on every pass that runs to the end, so a fixed rule clears the message.
            scopeError = errors.Count == 0 ? "" : "could not set the scope: " + string.Join("; ", errors.ToArray());
        }

        static void SaveSeen()
        {
            Dictionary<string, DateTime> seen;
            // Copied under Sync and written outside it.
            lock (Sync) seen = new Dictionary<string, DateTime>(State.Seen, StringComparer.Ordinal);
            ApprovalStore.SaveNonces(seen);
        }

        static void SavePeers()
        {
            List<PeerKey> devices;
            lock (Sync) devices = State.Peers.ToList();
            // Saves the grants first, then the peer list.
            SaveGrants();
            ApprovalStore.SaveDevices(devices);
        }

        static string Acknowledge(IList<string> granted, IList<string> refused, IList<string> revoked, string reason)
        {
            string error;
            // Null tells the queue the acknowledgement went through; otherwise the relayer error
            // text is returned.
            return RelayerClient.SendAcknowledgement(granted, refused, revoked, reason, out error) ? null : error;
        }
    }
}
