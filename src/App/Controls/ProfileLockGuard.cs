/*
 * Keeps each network the user locked to Public, Private or Domain on that profile by comparing the
 * current profiles with stored locks. Locks live in settings under "ProfileLock." keys as
 * "profile|adapter". Start must run before any check happens: it creates a one-shot debounce timer
 * that fires 3 s after network changes, and a poll timer that first runs after 5 s and then every
 * 30 s. Both timers call Check, and an interlocked flag keeps those calls from overlapping. Check
 * sets drifted Public/Private networks back, reports what cannot be forced, and restarts NLA at
 * most every 10 minutes for Domain locks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Firewall;

// The profile lock: keeps each locked network on the profile (Public, Private or Domain)
// the user chose. When Windows changes a Public/Private network, it is set back; when a
// network locked on Domain loses it, Network Location Awareness is restarted so that
// Windows re-detects the domain. A network Windows authenticated as Domain cannot be forced.
namespace App.Controls
{
    sealed class ProfileLockGuard
    {
        /// <summary>
        /// The rest of each key after this prefix is the network id.
        /// </summary>
        public const string KeyPrefix = "ProfileLock.";
        /// <summary>
        /// Never null, because the constructor substitutes a no-op.
        /// </summary>
        readonly Action<string> logger;
        Timer pollTimer; Timer debouncer;
        /// <summary>
        /// Time of the last NLA restart; MinValue lets the first Domain drift trigger a restart at
        /// once.
        /// </summary>
        DateTime notified = DateTime.MinValue;
        /// <summary>
        /// Set to 1 while a Check runs, because both timers call back on pool threads and can fire
        /// together.
        /// </summary>
        int checking;
        /// <summary>
        /// Last message per network id; it is only read and written inside Check, which the flag
        /// serializes.
        /// </summary>
        readonly Dictionary<string, string> logged = new Dictionary<string, string>();
        public ProfileLockGuard(Action<string> logger) { this.logger = logger ?? ((_) => { }); }

        public void Start()
        {
            // Created disarmed and before the event hooks, so the handlers find it set and can arm
            // it.
            debouncer = new Timer(delegate { Check(); }, null, Timeout.Infinite, Timeout.Infinite);
            try
            {
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnAddressChanged;
                System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
            }
            catch { }
            pollTimer = new Timer(delegate { Check(); }, null, 5000, 30000);
        }
        public void Stop()
        {
            try { System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnAddressChanged; System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged; } catch { }
            if (pollTimer != null) pollTimer.Dispose();
            if (debouncer != null) debouncer.Dispose();
        }
        /// <summary>
        /// Each change pushes the one-shot check back to 3 s from now, so a burst of changes yields
        /// a single Check.
        /// </summary>
        void OnAddressChanged(object sender, EventArgs e) { if (debouncer != null) debouncer.Change(3000, Timeout.Infinite); }
        void OnAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e) { if (debouncer != null) debouncer.Change(3000, Timeout.Infinite); }

        // network id => profile, adapter name
        public static Dictionary<string, string[]> LoadLockedProfiles()
        {
            // Network ids compare case-insensitively.
            var locks = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in ProtectionSettings.GetEntriesWithPrefix(KeyPrefix))
            {
                // Splits only at the first '|', so an adapter name containing '|' stays whole, and
                // a value without '|' gives an empty adapter.
                var parts = r.Value.Split(new[] { '|' }, 2);
                // Entries with any other profile text are ignored.
                if (parts[0] == "Public" || parts[0] == "Private" || parts[0] == "Domain")
                    locks[r.Key.Substring(KeyPrefix.Length)] = new[] { parts[0], parts.Length > 1 ? parts[1] : "" };
            }
            return locks;
        }
        public static string GetLockedProfile(string networkId)
        {
            string[] lock2;
            // Null for a null id or an unlocked network; settings are read afresh on each call.
            return networkId != null && LoadLockedProfiles().TryGetValue(networkId, out lock2) ? lock2[0] : null;
        }
        public static void SetLockedProfile(string networkId, string profile, string adapter)
        {
            if (string.IsNullOrEmpty(networkId)) return;
            // A null or empty profile writes nothing and passes the key to ReloadKey instead.
            if (string.IsNullOrEmpty(profile)) ProtectionSettings.ReloadKey(KeyPrefix + networkId);
            else ProtectionSettings.SetString(KeyPrefix + networkId, profile + "|" + (adapter ?? ""));
        }

        void Check()
        {
            // A call that finds the flag already at 1 returns at once; the finally resets it even
            // after the early returns below.
            if (Interlocked.Exchange(ref checking, 1) == 1) return;
            try
            {
                if (!LicenseManager.Active) return;
                // Nothing is read from the network when no locks exist.
                var locks = LoadLockedProfiles(); if (locks.Count == 0) return;
                var current = NetworkInfo.GetNetworkProfileMap();
                bool any = false;
                foreach (var entry in locks)
                {
                    string lockId = entry.Key, want = entry.Value[0], adapter = entry.Value[1], now;
                    if (!current.TryGetValue(lockId, out now)) continue;  // network not connected - nothing to do
                    // Clearing the last message means a later drift on this network is reported
                    // again, even if the text is the same.
                    if (now == want) { logged.Remove(lockId); continue; }
                    // Domain cannot be set directly, so this only marks that NLA should be
                    // restarted after the loop, once for all such networks.
                    if (want == "Domain") { any = true; Notify(lockId, adapter + ": Windows set " + now + " - locked on Domain, asking Windows to re-detect the domain"); }
                    else if (now == "Domain") Notify(lockId, adapter + ": Windows authenticated this network as Domain - a domain network cannot be forced to " + want + " (lock kept, check the routing to the domain controller)");
                    else
                    {
                        // Result: 0 is plain success, 1 is success through the network profile,
                        // and any other value is a failure code shown as 8 hex digits; for
                        // example, -1 prints as FFFFFFFF.
                        int service = NetworkInfo.SetNetworkCategory(lockId, want);
                        logger("profile lock: " + adapter + " was " + now + " -> set back to " + want + (service == 0 ? "" : (service == 1 ? " (via the network profile - Windows re-reads it)" : " FAILED (0x" + service.ToString("X8") + ")")));
                        AlertService.Raise("profile", "Windows changed the profile of " + adapter + " to " + now + " - " + (service == 0 || service == 1 ? "set back to " + want : "could NOT be set back to " + want), new Dictionary<string, string> { { "Adapter", adapter }, { "Windows set", now }, { "Locked on", want } });
                        // A problem note is saved only in the failure case.
                        if (service != 0 && service != 1) ProblemReporter.SaveProblemNote("profile-lock", "Profile lock: Windows refused to set a network back to " + want, "ProfileGuard: adapter " + adapter + " (" + lockId + ") was " + now + ", locked on " + want + ".\r\nNetProfile.SetCategory returned HRESULT 0x" + service.ToString("X8") + ".", null, false);
                        // Drops cached profile data so the next read sees the category just set.
                        NetworkInfo.InvalidateCache();
                    }
                }
                // Example: after a restart at 10:00, a Domain drift at 10:04 only raises the
                // notice; at 10:10 or later NLA is restarted again.
                if (any && (DateTime.UtcNow - notified).TotalMinutes >= 10) { notified = DateTime.UtcNow; RestartNla(); }
            }
            catch (Exception ex) { logger("profile lock: " + ex.Message); ProblemReporter.SaveProblemNote("profile-lock-check", "The profile lock check failed", "ProfileGuard.Check failed.", ex, false); }
            finally { Interlocked.Exchange(ref checking, 0); }
        }

        // Each message is logged and raised once per network until it changes.
        void Notify(string networkId, string message)
        {
            string last;
            // The same text as last time for this network means nothing new is logged or raised.
            if (logged.TryGetValue(networkId, out last) && last == message) return;
            logged[networkId] = message;
            logger("profile lock: " + message);
            AlertService.Raise("profile", "Profile lock: " + message, null);
        }

        // Restarting Network Location Awareness makes Windows re-detect the domain.
        // The dependants that were running are noted first; after NLA is running
        // again, those that are still stopped are started.
        void RestartNla()
        {
            try
            {
                using (var nla = new System.ServiceProcess.ServiceController("NlaSvc"))
                {
                    // Running dependants are recorded before the stop, because stopping NLA can
                    // stop them too.
                    var wake = new List<string>();
                    foreach (var dependant in nla.DependentServices)
                        if (dependant.Status == System.ServiceProcess.ServiceControllerStatus.Running) wake.Add(dependant.ServiceName);
                    // The stop is skipped when NLA is already stopped. A wait that passes 30 s
                    // throws and lands in the catch below, so the dependants are not restarted in
                    // that case.
                    if (nla.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        nla.Stop(); nla.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    nla.Start(); nla.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    // Only dependants that are still stopped are started, and a failure on one is
                    // skipped so the others still get started.
                    foreach (var name in wake) { try { using (var s = new System.ServiceProcess.ServiceController(name)) { if (s.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) s.Start(); } } catch { } }
                }
                logger("profile lock: restarted Network Location Awareness to re-detect the domain");
            }
            catch (Exception e) { logger("profile lock: could not restart Network Location Awareness: " + e.Message); }
        }
    }
}
