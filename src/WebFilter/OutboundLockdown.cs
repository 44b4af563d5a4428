using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using App;
using App.Controls;
using Firewall;
using WinFwView;

namespace WebFilter
{
    /// Outbound lockdown: while active, only Windows essentials, this app and programs already
    /// allowed to reach any address get to the internet; the LAN stays allowed. The marker holds
    /// the end time (or -1 for "until switched off"), so the lockdown expires on its own.
    internal static class OutboundLockdown
    {
        /// <summary>
        /// Every lockdown rule name starts with this text. Removal and detection both rely on that
        /// prefix.
        /// </summary>
        public const String AppName = "Quametix Lockdown";

        // guards the decisions file between the apply, the enforcement tick and the removal
        private const String LockName = "Global\\Quametix.Lockdown";

        // the run's decisions: exempt paths and names, profiles switched to block, blocked programs
        private static readonly String StateFile = Path.Combine(SettingsStore.DataFolder, "lockdown.txt");

        private static Boolean? rulesApplied;      // whether lockdown rules are in place

        // reentrancy guard for the tick
        private static Int32 busy;

        // when the live connection scan last ran
        private static DateTime lastScan = DateTime.MinValue;


        // <summary>Parses a stored "u&lt;ticks&gt;" UTC stamp; MinValue when there is none.</summary>
        private static DateTime ParseStamp(String text)
        {
            text = (text ?? "").Trim();
            // Zero, negative or out-of-range tick counts are rejected, so the default "0" and
            // damaged values both read as "no stamp". Example: "u638000000000000000" parses as UTC
            // ticks.
            if (text.StartsWith("u") && Int64.TryParse(text.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out Int64 ticks) && ticks > 0 && ticks < DateTime.MaxValue.Ticks)
                return new DateTime(ticks, DateTimeKind.Utc);
            return DateTime.MinValue;
        }

        public static DateTime? Until
        {
            get
            {
                String stored = ProtectionSettings.GetString("LockdownUntil", "0");
                // MaxValue is the sentinel for until-off mode. UntilText compares against it, so
                // it must not be converted to local time.
                if (stored == "-1") return DateTime.MaxValue; // active until switched off
                DateTime until = ParseStamp(stored);
                // A stamp that has already passed reads as null, so the lockdown ends on its own
                // without the marker being cleared.
                return until == DateTime.MinValue ? (DateTime?)null : DateTime.UtcNow < until ? until.ToLocalTime() : (DateTime?)null;
            }
        }

        public static Boolean Active { get { return Until.HasValue; } }

        // <summary>When the current (or last) lockdown started; now when none is recorded.</summary>
        public static DateTime Since { get { DateTime since = ParseStamp(ProtectionSettings.GetString("LockdownSince", "0")); return since > DateTime.MinValue ? since.ToLocalTime() : DateTime.Now; } }

        // <summary>The stated reason the lockdown was started with.</summary>
        public static String Why { get { return ProtectionSettings.GetString("LockdownWhy", ""); } }

        // <summary>"until 14:30" for a timed lockdown, "until switched off" for until-off mode,
        // empty when no lockdown is active.</summary>
        public static String UntilText
        {
            get
            {
                DateTime? until = Until;
                return until == null ? "" : until.Value == DateTime.MaxValue ? "until switched off" : "until " +
                    (until.Value.Date == DateTime.Today ? until.Value.ToString("HH:mm") : until.Value.ToString("MM-dd HH:mm"));
            }
        }

        // <summary>True when a lockdown was started at some point.</summary>
        public static Boolean EverStarted { get { String since = ProtectionSettings.GetString("LockdownSince", "0").Trim(); return since.Length > 0 && since != "0"; } }

        // <summary>Starts (or extends) the lockdown for the given duration, or until switched off
        // when no duration is given.</summary>
        public static Boolean Start(TimeSpan? duration, String reason)
        {
            Dictionary<String, String> changes;
            changes = new Dictionary<String, String>
            {
                { "LockdownWhy", reason ?? "" },
                { "LockdownUntil", duration.HasValue ? "u" + DateTime.UtcNow.Add(duration.Value).Ticks.ToString(CultureInfo.InvariantCulture) : "-1" }
            };
            // LockdownSince is written only when no lockdown is running, so extending an active
            // lockdown keeps its original start time.
            if (!Active) changes["LockdownSince"] = "u" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);

            return ProtectionSettings.SaveChanges(changes, null);
        }

        // ===================== exemptions =====================

        // <summary>Exempts one executable from the running lockdown: it is no longer blocked and
        // its block rule is removed.</summary>
        public static void AllowProgram(String program)
        {
            if (String.IsNullOrEmpty(program)) return;
            DecisionState state = LoadState();
            // Without a decisions file the exemption is dropped. Apply takes its exemptions from
            // outbound_decisions.txt and the essentials, not from here.
            if (!state.loaded) return; // lockdown not applied yet
            state.exempt.Add(program);
            state.blocked.Remove(program);
            SaveState(state);
            // Rule removal failures are ignored. The exemption is already recorded, so no new
            // block rule is added.
            try { FirewallHelper.RemoveRulesNamed(BlockRuleName(program)); } catch { }
        }

        // <summary>True for the lockdown's own firewall rules.</summary>
        public static Boolean IsLockdownRule(String name)
        {
            // Matches by prefix, so every rule named with AppName, including allow and block
            // rules, counts as a lockdown rule.
            return (name ?? "").StartsWith(AppName, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Ends the lockdown by clearing the marker and recording the end reason;
        /// the next tick removes the rules.
        /// </summary>
        public static Boolean EndEarly(String reason)
        {
            Dictionary<String, String> changes = new Dictionary<String, String>
            {
                { "LockdownUntil", "0" },
                { "LockdownEnd", reason ?? "switched off" }
            };
            return ProtectionSettings.SaveChanges(changes, null);
        }

        private sealed class DecisionState
        {
            public Boolean loaded;
            public readonly HashSet<String> exempt = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<String> names = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<String> flip = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<String> blocked = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
        }

        private static DecisionState LoadState()
        {
            DecisionState state = new DecisionState();
            String[] lines;
            String readError;
            // An unreadable or missing file leaves loaded false. Callers treat that as "lockdown
            // not applied yet".
            if (!SettingsStore.TryReadLines(StateFile, false, out lines, out readError) || lines == null) return state;
            state.loaded = true;
            foreach (String line in lines)
            {
                Int32 separator = line.IndexOf('|');
                // Lines without a kind before the first '|' are ignored. Only the first '|'
                // separates, so a value may itself contain '|'.
                if (separator <= 0) continue;
                String kind = line.Substring(0, separator), value = line.Substring(separator + 1);
                if (kind == "exempt") state.exempt.Add(value);
                else if (kind == "name") state.names.Add(value);
                else if (kind == "flip") state.flip.Add(value);
                else if (kind == "block") state.blocked.Add(value);
            }
            return state;
        }

        private static void SaveState(DecisionState state)
        {
            using (SettingsStore.NamedMutexLock held = SettingsStore.AcquireLock(LockName, 10000))
            {
                // If another holder keeps the lock for 10 seconds, the write is skipped without
                // notice and the in-memory decisions are not persisted.
                if (!held.Acquired) return;
                List<String> lines = new List<String>();
                lines.AddRange(state.flip.Select(q => "flip|" + q));
                lines.AddRange(state.exempt.Select(q => "exempt|" + q));
                lines.AddRange(state.names.Select(q => "name|" + q));
                lines.AddRange(state.blocked.Select(q => "block|" + q));
                SettingsStore.TryWriteLines(StateFile, lines, out String writeError);
            }
        }

        // ===================== the apply, the removal and the enforcement =====================

        // a program is exempt when it has no path (kernel), was exempted by path or name,
        // or is classified as a trusted process
        private static Boolean IsExempt(DecisionState state, String program)
        {
            // The "System" pseudo-program and empty paths stand for kernel traffic, which must
            // never be blocked.
            if (String.IsNullOrEmpty(program) || program == "System") return true; // kernel connections have no program path
            if (state.exempt.Contains(program) || state.names.Contains(TrafficMonitor.FileNameOnly(program))) return true; // exempted by path or name
            // Any non-null classification counts as exempt, whatever the category.
            return Heuristics.ClassifyProcess(program, TrafficMonitor.WindowsFolder, OutboundGuard.OwnExe) != null;
        }

        // <summary>Runs every second: applies the lockdown rules once it becomes active, scans live
        // connections at most every 10 seconds while it lasts, and removes everything it built once
        // it has ended.</summary>
        public static void Tick(Action<String> log)
        {
            // skip a re-entrant call while a tick is still running
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            try
            {
                // A lockdown whose marker is still running is treated as ended when the license is
                // not active, which removes its rules.
                Boolean active = Active && LicenseManager.Active;
                // On the first tick after a start, whether rules exist is inferred from the
                // decisions file or from existing lockdown rules. This way a restart after a crash
                // still removes rules that an earlier run left behind.
                if (!rulesApplied.HasValue) rulesApplied = File.Exists(StateFile) || HasExistingRules();
                if (active)
                {
                    Boolean mustApply;
                    // A null value here counts as "not applied". After the assignment above it is
                    // always set, so this follows rulesApplied.Value.
                    if (!rulesApplied.HasValue) mustApply = true; else mustApply = !rulesApplied.Value;
                    if (mustApply)
                    {
                        Apply(log);
                        rulesApplied = true;
                        String message = "OUTBOUND LOCKDOWN ON " + UntilText + (Why.Length > 0 ? " - " + Why : "") +
                            ": only Windows essentials, Quametix and programs allowed 'anywhere' reach the internet; the LAN stays allowed";
                        log("traffic: " + message);
                        AlertService.Raise("lockdown", message, null);
                        HistoryStore.Record("lockdown", null, 0, null, null, message, "started", false, 2);
                    }
                    // live connections are scanned at most every 10 seconds
                    else if ((DateTime.UtcNow - lastScan).TotalSeconds >= 10) BlockLiveConnections(LoadState(), log);
                }
                else
                {
                    Boolean? applied = rulesApplied;
                    if (applied.HasValue && applied.Value)
                    {
                        RemoveAll();
                        String message = "Outbound lockdown OFF (" + ProtectionSettings.GetString("LockdownEnd", "time is up") + ") - outbound traffic is as before";
                        log("traffic: " + message);
                        AlertService.Raise("lockdown", message, null);
                        HistoryStore.Record("lockdown", null, 0, null, null, message, "ended", false, 1);
                        // Resets the end reason after it has been reported, so a later lockdown
                        // that simply expires is reported as "time is up".
                        if (ProtectionSettings.GetString("LockdownEnd", "") != "time is up") ProtectionSettings.SetString("LockdownEnd", "time is up");
                        rulesApplied = false;
                    }
                }
            }
            catch (Exception ex)
            {
                log("lockdown: " + ex.Message);
                // Failures are reported without rethrowing. rulesApplied stays unchanged, so the
                // next tick tries again.
                ProblemReporter.SaveProblemNote("lockdown-apply", "Outbound lockdown could not be applied", "Lockdown.Tick failed (active: " + Active + ").", ex, false);
            }
            finally { Interlocked.Exchange(ref busy, 0); }
        }

        private static Boolean HasExistingRules()
        {
            // Any firewall rule whose name starts with AppName counts as evidence that a lockdown
            // was applied.
            return FirewallHelper.GetRemoteAddressesByPrefix(AppName).Count > 0;
        }

        /// <summary>
        /// Example: a program at C:\Tools\app.exe gives "Quametix Lockdown - app.exe {&lt;path
        /// hash&gt;}". The hash keeps same-named programs in different folders apart.
        /// </summary>
        private static String BlockRuleName(String program)
        {
            String[] parts = new String[]
            {
                AppName + " - ", TrafficMonitor.FileNameOnly(program), " {", OutboundGuard.PathHash(program), "}"
            };
            return String.Concat(parts);
        }

        // the apply: collects the exemptions (own exe, Windows essentials, earlier outbound decisions),
        // switches the profiles to block outbound with allow rules for the LAN and the essentials,
        // then blocks every program that an existing allow rule lets reach anywhere, and finally
        // blocks the programs currently connected to the internet
        private static void Apply(Action<String> log)
        {
            DecisionState state = LoadState();
            String[] parts;
            // Exemptions and profiles are captured only when no decisions file can be read. Later
            // applies reuse the stored set, so profiles the lockdown already switched to block are
            // not mistaken for profiles that were blocking beforehand, and so left blocking at the
            // end.
            if (!state.loaded)
            {
                String own = OutboundGuard.OwnExe;
                if (own.Length > 0) state.exempt.Add(own);
                foreach (String program in OutboundGuard.EssentialPrograms)
                    if (!OutboundGuard.IsLsass(program)) state.exempt.Add(program); // lsass is never exempt

                // the outbound guard's earlier decisions
                String decisionsFile = "outbound_decisions.txt";
                decisionsFile = Path.Combine(SettingsStore.DataFolder, decisionsFile);
                if (SettingsStore.TryReadLines(decisionsFile, false, out String[] lines, out String readError) && lines != null)
                {
                    foreach (String line in lines)
                    {
                        String[] fields = line.Split('|');
                        // "allow" lines must have exactly two fields; "name" lines may carry extra
                        // fields after the name.
                        if (fields.Length == 2 && fields[0] == "allow" && !OutboundGuard.IsLsass(fields[1]))
                            state.exempt.Add(fields[1]); // lsass is never exempt
                        else if (fields.Length >= 2 &&
                            fields[0] == "name" &&
                            !String.Equals(fields[1], "lsass.exe", StringComparison.OrdinalIgnoreCase)) state.names.Add(fields[1]);
                    }
                }

                parts = new String[] { "domain", "private", "public" };
                foreach (String profileName in parts)
                {
                    String profile = profileName;
                    if (!OutboundGuard.IsProfileBlockingOutbound(profile)) state.flip.Add(profile); // already blocking -> nothing to switch back later
                }
                SaveState(state);
            }

            String ruleName;
            // The LAN and essential allow rules, and the profile switch, are made only for
            // profiles that were not already blocking outbound. With all three already blocking,
            // only the per-program block rules are added.
            if (state.flip.Count > 0)
            {
                String profiles = String.Join(",", state.flip.ToArray());
                // Deleting before adding keeps repeated applies from stacking duplicate rules of
                // the same name.
                TrafficMonitor.RunNetsh("advfirewall firewall delete rule name=\"Quametix Lockdown - LAN stays allowed\"");
                parts = new String[]
                {
                    "advfirewall firewall add rule name=\"Quametix Lockdown - LAN stays allowed\" dir=out action=allow remoteip=",
                    NetworkInfo.LanRuleRemoteIps, " profile=", profiles,
                    " enable=yes description=\"Quametix outbound lockdown: this computer's LAN / VPN networks stay reachable (removed when the lockdown ends)\""
                };
                TrafficMonitor.RunNetsh(String.Concat(parts));
                // explicit allow rules for the Windows essentials
                foreach (String program in OutboundGuard.EssentialPrograms)
                {
                    if (!File.Exists(program) || OutboundGuard.IsLsass(program)) continue;
                    parts = new String[]
                    {
                        AppName + " - allow ", TrafficMonitor.FileNameOnly(program), " {", OutboundGuard.PathHash(program), "}"
                    };
                    ruleName = String.Concat(parts);
                    TrafficMonitor.RunNetsh("advfirewall firewall delete rule name=\"" + ruleName + "\"");
                    parts = new String[]
                    {
                        "advfirewall firewall add rule name=\"",
                        ruleName,
                        "\" dir=out action=allow program=\"",
                        program,
                        "\" profile=",
                        profiles,
                        " enable=yes description=\"Quametix outbound lockdown: Windows essential (removed when the lockdown ends)\""
                    };
                    TrafficMonitor.RunNetsh(String.Concat(parts));
                }
                OutboundGuard.EnsureOwnRule(); // keeps this app's own path allowed
                foreach (String profileName in state.flip)
                {
                    String profile = profileName;
                    // The profile is switched only after the LAN and essential allow rules exist,
                    // so LAN and essential traffic keeps an allow rule the moment outbound
                    // blocking takes effect.
                    if (!OutboundGuard.IsProfileBlockingOutbound(profile)) OutboundGuard.SetProfileBlockOutbound(profile, true);
                }
            }

            // block the programs that existing allow rules let out
            List<WinFwView.FwRule> rules = FirewallHelper.GetAllRules() ?? new List<WinFwView.FwRule>();
            foreach (WinFwView.FwRule rule in rules)
            {
                if (rule.Dir != "Out" || rule.Action != "Allow" || !String.Equals(rule.Enabled, "Yes", StringComparison.OrdinalIgnoreCase))
                    continue;
                // never the lockdown's own rules
                if ((rule.Name ?? "").StartsWith("Quametix Lockdown", StringComparison.OrdinalIgnoreCase)) continue;
                String program = Environment.ExpandEnvironmentVariables(rule.Program ?? "");
                // Rules without a rooted program path, and rules scoped only to LAN addresses,
                // need no block because they do not let the program reach the internet.
                if (program.Length == 0 || program == "Any" || !Path.IsPathRooted(program) || OutboundGuard.LanScopeOnly(rule.RemoteIp))
                    continue; // no program path, or a LAN-only rule
                if (IsExempt(state, program)) continue;
                AddBlockRule(state, program);
            }
            SaveState(state);

            BlockLiveConnections(state, log);
        }

        // one program's internet block rule (all global IPv4 and IPv6 addresses), added once
        private static void AddBlockRule(DecisionState state, String program)
        {
            // A path containing a quote would break the quoted netsh argument, so it is skipped.
            // HashSet.Add returns false for a program already blocked, so each block rule is
            // created once per lockdown.
            if ((program ?? "").IndexOf('"') >= 0 || !state.blocked.Add(program)) return;
            String name = BlockRuleName(program);
            TrafficMonitor.RunNetsh("advfirewall firewall delete rule name=\"" + name + "\"");
            String[] parts = new String[]
            {
                "advfirewall firewall add rule name=\"", name,
                "\" dir=out action=block program=\"",
                program,
                "\" remoteip=1.0.0.0-9.255.255.255,11.0.0.0-126.255.255.255,128.0.0.0-169.253.255.255,169.255.0.0-172.15.255.255,172.32.0.0-192.167.255.255,192.169.0.0-223.255.255.255,2000::/3 enable=yes profile=any description=\"Quametix outbound lockdown: no internet for this program (removed when the lockdown ends)\""
            };
            TrafficMonitor.RunNetsh(String.Concat(parts));
        }

        // blocks every non-exempt program with an open TCP connection to a global address and
        // closes its connections
        private static void BlockLiveConnections(DecisionState state, Action<String> log)
        {
            // The stamp is taken at the start of the scan, so a failing scan still waits 10
            // seconds before it is retried.
            lastScan = DateTime.UtcNow;
            HashSet<String> blocked = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            foreach (WinFwView.Conn conn in WinFwView.Connections.List())
            {
                // Only TCP connections that are established or being opened count. UDP and
                // listening sockets never trigger a block.
                if (conn.Proto != "TCP" || (conn.State != "ESTABLISHED" && conn.State != "SYN-SENT")) continue;
                String host = NetworkInfo.HostOf(conn.Remote);
                if (String.IsNullOrEmpty(host) || NetworkInfo.IsPrivateAddress(host) || NetworkInfo.IsLoopbackAddress(host) ||
                    (host.IndexOf(':') >= 0 && NetworkInfo.IsLanAddress(host))) continue; // no global remote address
                String program = TrafficMonitor.NormalizeProgram(conn.Path, conn.Pid);
                if (program == null) continue;
                if (IsExempt(state, program)) continue;
                // The rule already exists, but the program is still collected so its new
                // connections are closed again.
                if (state.blocked.Contains(program)) { blocked.Add(program); continue; } // rule already in place
                AddBlockRule(state, program); blocked.Add(program); log("traffic: lockdown - " + program + " blocked to the internet");
            }
            // The decisions are saved before connections are closed. Closing the connections is
            // what cuts sessions that were opened before the block rule existed.
            if (blocked.Count > 0) { SaveState(state); foreach (String program in blocked) TrafficMonitor.CloseProgramConnections(program); }
        }

        // <summary>Removes every lockdown rule, switches the profiles it changed back and deletes
        // the decisions file.</summary>
        private static void RemoveAll()
        {
            DecisionState state = LoadState();
            // The rule names are copied to a list first, so removing rules does not disturb the
            // enumeration.
            foreach (String name in FirewallHelper.GetRemoteAddressesByPrefix(AppName).Keys.ToList()) FirewallHelper.RemoveRulesNamed(name);
            foreach (String profile in state.flip) // switch back only what the lockdown switched
                if (OutboundGuard.IsProfileBlockingOutbound(profile)) OutboundGuard.SetProfileBlockOutbound(profile, false);
            using (SettingsStore.NamedMutexLock held = SettingsStore.AcquireLock(LockName, 10000))
            {
                // If the lock is not acquired within 10 seconds, the decisions file is kept.
                // rulesApplied is still set to false by the caller.
                if (!held.Acquired) return;
                try { if (File.Exists(StateFile)) File.Delete(StateFile); } catch { }
            }
        }
    }
}
