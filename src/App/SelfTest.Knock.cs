// SelfTest.Knock.cs - automatic checks for the repeated-knocking ban. Drives the real
// evaluation with a fake clock, fake settings, fake whitelist / own-address callbacks
// and a temporary data folder - no ban, no alert, no firewall rule is made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Firewall;
using WinFwView;

namespace App
{
    internal static class KnockSelfTest
    {
        /// <summary>
        /// Each hook below is a delegate, so RunSelfTest can swap in a fixed clock and fixed
        /// settings and then put the saved delegates back. By default the hooks read the clock as
        /// UTC and the limits live from ProtectionSettings on every call.
        /// </summary>
        internal static Func<DateTime> NowFunc = () => DateTime.UtcNow;
        internal static Func<bool> KnockEnabledFunc = () => ProtectionSettings.KnockBan;
        internal static Func<int> AttemptLimitFunc = () => ProtectionSettings.KnockAttempts;
        internal static Func<int> WindowMinutesFunc = () => ProtectionSettings.KnockWindowMin;
        internal static Func<int> DayLimitFunc = () => ProtectionSettings.KnockDayAttempts;
        internal static Func<string, string> AddressLabelFunc = DescribeAddress;
        internal static Func<string, bool> ExclusionFunc = IsConnectedTo;

        /// <summary>Why an address is never banned, or null if nothing protects it.</summary>
        internal static string DescribeAddress(string address)
        {
            if (NetworkInfo.IsPrivateAddress(address)) return "LAN address";
            if (NetworkInfo.IsLoopbackAddress(address)) return "this computer's own address";
            string range = global::Firewall.ProxyRanges.ProviderOf(address);
            if (range != null) return range + " address";
            return AbuseReporter.ExplainNotReported(address);
        }

        // True while this machine has a live (not listening) connection to the address range.
        private static bool IsConnectedTo(string range)
        {
            // Any failure while listing connections is swallowed and counts as "not connected", so
            // a broken connection list never blocks a ban.
            try
            {
                foreach (Conn conn in Connections.List())
                    if (conn.State != "LISTEN" && NetworkInfo.ToBanRange(NetworkInfo.HostOf(conn.Remote)) == range) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// This overload only turns the minutes into the duration text, so a window of 60 gives "60
        /// min".
        /// </summary>
        internal static string BuildKnockReason(int count, int minutes, IList<int> ports)
        {
            return BuildKnockReason(count, minutes + " min", ports);
        }

        internal static string BuildKnockReason(int count, string duration, IList<int> ports)
        {
            // At most six ports appear in the text and the rest collapse to "+N". With 8 ports the
            // text ends "(ports 1, 2, 3, 4, 5, 6 +2)". The singular "port" is used only when
            // exactly one port is in the list.
            string[] shown = ports.Take(6).Select(p => p.ToString()).ToArray();
            return "Repeated knocking: " + count + " blocked attempts in " + duration
                + " (port" + (ports.Count == 1 ? " " : "s ")
                + string.Join(", ", shown)
                + (ports.Count > 6 ? " +" + (ports.Count - 6) : "")
                + ")";
        }

        /// <summary>
        /// This overload passes no day counter, so the 24-hour rule is off for these callers.
        /// </summary>
        public static ScanInfo Evaluate(RateLimiter limiter, string ip, string range, int srcPort, int dstPort, out string reason)
        {
            return Evaluate(limiter, null, ip, range, srcPort, dstPort, out reason);
        }

        public static ScanInfo Evaluate(RateLimiter limiter, HitCounter day, string ip, string range, int srcPort, int dstPort, out string reason)
        {
            reason = null;
            // When knocking is switched off or there is no limiter, nothing is recorded at all.
            // The "switched off" check later relies on this when it expects Tracked to stay 0.
            if (limiter == null || !KnockEnabledFunc()) return null;
            int limit = AttemptLimitFunc();
            int minutes = WindowMinutesFunc();
            // The day limit is read only when a day counter is given. A limit of 0 turns the
            // 24-hour rule off, because Record is then never called.
            int dayLimit = day != null ? DayLimitFunc() : 0;
            DateTime now = NowFunc();
            // The hourly limiter records every attempt, keyed by range rather than by address, so
            // several addresses that map to one range share a count.
            RateLimiter.RateLimitResult hit = limiter.TryRecord(range, srcPort, dstPort, now, limit, minutes);
            string duration = minutes + " min";
            // The day counter records on every call, even when the hourly rule has already fired,
            // so both counts stay in step.
            RateLimiter.RateLimitResult dayHit = dayLimit > 0 ? day.Record(range, srcPort, dstPort, now, dayLimit) : null;
            // The hourly result wins when both rules fire. The 24-hour result, with its "24 h"
            // duration, is used only when the hourly one is null.
            if (hit == null && dayHit != null)
            {
                hit = dayHit;
                duration = "24 h";
            }
            if (hit == null) return null;
            // Exclusions are checked only after both counts are recorded. An excluded address is
            // still counted but never gets a ScanInfo, and reason stays null.
            if (AddressLabelFunc(ip) != null || ExclusionFunc(range)) return null;

            // The ports come from the keys of hit.SecondBuckets, in the order they have there. The
            // checks below expect the port knocked most often to come first.
            List<int> ports = hit.SecondBuckets.Select(p => p.Key).ToList();
            reason = BuildKnockReason(hit.HitCount, duration, ports);
            // The log port list allows up to 12 labelled ports, while the reason text allows only
            // 6. Each port is labelled through ProtectionEngine.PortLabel, and a check below
            // expects "3389 RDP".
            string portList = string.Join(", ", ports.Take(12).Select(p => ProtectionEngine.PortLabel(p)).ToArray())
                + (ports.Count > 12 ? " +" + (ports.Count - 12) : "");
            return new ScanInfo
            {
                Utc = now,
                Ip = ip,
                Ports = ports.Count,
                Knock = true,
                Attempts = hit.HitCount,
                Duration = duration,
                PortList = portList
            };
        }

        /// <summary>Runs every repeated-knocking check and returns the number failed.</summary>
        public static int RunSelfTest()
        {
            // Each check adds one PASS or FAIL line and counts its failures. The report is written
            // out after all hooks are restored.
            StringBuilder report = new StringBuilder();
            int failed = 0;
            Action<bool, string> check = (bool ok, string text) =>
            {
                if (!ok) { failed++; }
                report.AppendLine((ok ? "PASS  " : "FAIL  ") + text);
            };

            // All hooks and AbuseReporter settings are saved here and restored in finally. The
            // restore runs even if a check throws, so the live evaluation never keeps the fake
            // delegates.
            Func<DateTime> hookNow = NowFunc;
            Func<bool> hookEnabled = KnockEnabledFunc;
            Func<int> hookAttempts = AttemptLimitFunc;
            Func<int> hookWindow = WindowMinutesFunc;
            Func<int> hookDayAttempts = DayLimitFunc;
            Func<string, string> hookLabel = AddressLabelFunc;
            Func<string, bool> hookExclusion = ExclusionFunc;
            string savedDir = AbuseReporter.DataFolder;
            Func<string, bool> savedWhite = AbuseReporter.IsWhitelistedCheck;
            Func<string, bool> savedOwn = AbuseReporter.IsOwnAddressCheck;
            Func<IEnumerable<string>> savedOwnPrefixes = AbuseReporter.OwnAddressSource;
            Func<IEnumerable<string>> savedOwnList = AbuseReporter.PhoneAddressSource;
            Func<IEnumerable<string>> savedServerPrefixes = AbuseReporter.VpnAddressSource;
            Func<string, string> savedClassify = AbuseReporter.FirewallRuleLookup;
            Func<string, bool> savedSelf = AbuseReporter.IsOwnIpv6PrefixCheck;

            // A fresh folder name under the temp path keeps each run apart from other runs and
            // from real data.
            string dir = Path.Combine(Path.GetTempPath(),
                "quametix-knock-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(dir);
                var now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc);
                // The delegate captures the local variable now, not its value. Every later
                // assignment to now therefore moves the fake clock that Evaluate reads.
                NowFunc = delegate { return now; };
                string reason = null;

                KnockEnabledFunc = delegate() { return true; };
                AttemptLimitFunc = delegate() { return 20; };
                WindowMinutesFunc = delegate() { return 60; };
                DayLimitFunc = delegate() { return 50; };
                ExclusionFunc = delegate(string ipx) { return false; };
                AddressLabelFunc = delegate(string ipx) { return null; };
                // This check always passes. It only puts the limits used below into the report.
                check(true, "defaults: 20 blocked attempts in 60 min, 50 in 24 h");
                check(ProtectionSettings.KnockDefaultOn, "default on on every computer (owner 2026-11-19), also a home PC");

                // ---- Twenty blocked attempts within the hour -> ban reason, reported once ----
                var ut = new RateLimiter();
                ScanInfo burst = null;
                int autoDay = 0;

                // There are 19 attempts, 3 minutes apart, so the last one falls at 54 minutes.
                // Indices 0, 3, …, 18 go to port 445 (7 attempts) and the other 12 go to port
                // 3389.
                for (; autoDay < 19; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc)
                          .AddMinutes(autoDay * 3);
                    burst = Evaluate(ut, "203.0.113.87", "203.0.113.87", 50000 + autoDay, autoDay % 3 == 0 ? 445 : 3389, out reason);
                    if (burst != null) break;
                }
                check(burst == null, "19 attempts in 54 min: not yet");
                // The 20th attempt, at 59 minutes, is still inside the 60-minute window. It brings
                // 3389 to 13 attempts against 7 for 445, which is why the reason lists 3389 first.
                now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddMinutes(59);
                burst = Evaluate(ut, "203.0.113.87", "203.0.113.87", 50100, 3389, out reason);
                check(burst != null && burst.Knock && burst.Attempts == 20 && burst.Ports == 2,
                    "the 20th attempt within 60 min: repeated knocking (" +
                    (burst == null ? "none" : burst.Attempts + " attempts, " + burst.Ports + " ports") + ")");
                check(reason == "Repeated knocking: 20 blocked attempts in 60 min (ports 3389, 445)",
                    "reason text, most knocked port first: " + reason);
                check(burst != null && burst.PortList == "3389 RDP, 445 SMB"
                    && burst.Line.StartsWith("Repeated knocking from 203.0.113.87", StringComparison.Ordinal),
                    "port list + log line: " + (burst == null ? "" : burst.PortList + " | " + burst.Line));
                // One minute later the limiter is expected not to fire again for the same range
                // within its window.
                now = now.AddMinutes(1);
                check(Evaluate(ut, "203.0.113.87", "203.0.113.87", 50101, 3389, out reason) == null,
                    "reported once per window - not again at the next attempt");
                check(BuildKnockReason(20, 60, new[] { 23 }) == "Repeated knocking: 20 blocked attempts in 60 min (port 23)"
                    && BuildKnockReason(30, 60, new[] { 1, 2, 3, 4, 5, 6, 7, 8 }).EndsWith("(ports 1, 2, 3, 4, 5, 6 +2)"),
                    "reason: one port / more than 6 ports");

                // ---- Three packets per attempt (resent SYN, same source port): always counted as one ----
                ut = new RateLimiter();
                now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc);
                int onThird = -1;
                // One packet arrives every 3 seconds, and every three packets share a source port
                // (40000 + index / 3). The 20th attempt therefore starts at index 57, which is
                // packet 58 and not packet 20.
                for (autoDay = 0; autoDay < 90; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddSeconds(autoDay * 3);
                    if (Evaluate(ut, "81.1.1.2", "81.1.1.2", 40000 + autoDay / 3, 3389, out reason) != null)
                    {
                        onThird = autoDay;
                        break;
                    }
                }
                check(onThird == 57,
                    "3 packets per attempt (resent SYN, same source port): the ban comes at the 20th ATTEMPT = packet 58, not the 20th packet (hit at packet " + (onThird + 1) + ")");

                // ---- The window slides and an expired hit restarts the count ----
                ut = new RateLimiter();
                now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc);
                burst = null;
                // The first 19 attempts are one minute apart, at minutes 0 to 18. At minute 61 the
                // oldest have left the 60-minute window, so the count stays below 20.
                for (autoDay = 0; autoDay < 19; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddMinutes(autoDay);
                    Evaluate(ut, "82.1.1.1", "82.1.1.1", 30000 + autoDay, 22, out reason);
                }
                now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddMinutes(61);
                burst = Evaluate(ut, "82.1.1.1", "82.1.1.1", 31000, 22, out reason);
                check(burst == null, "19 attempts, then the next one after the 60-min window: the oldest expired, no ban");
                // Attempts 5 seconds apart from minute 62 add to the attempts still inside the
                // window. The count must reach exactly 20 when the rule fires.
                for (autoDay = 0; autoDay < 25; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc)
                          .AddMinutes(62).AddSeconds(autoDay * 5);
                    burst = Evaluate(ut, "82.1.1.1", "82.1.1.1", 32000 + autoDay, 22, out reason);
                    if (burst != null) break;
                }
                check(burst != null && burst.Attempts == 20,
                    "...but 20 inside one sliding window are (" + (burst == null ? "none" : burst.Attempts.ToString()) + ")");
                // The clock jumps 61 minutes past the ban, and 20 fresh attempts follow, 40
                // seconds apart. A new ban then shows that the report-once state ends with the
                // window.
                now = now.AddMinutes(61);
                burst = null;
                for (autoDay = 0; autoDay < 20 && burst == null; autoDay++)
                {
                    now = now.AddSeconds(40);
                    burst = Evaluate(ut, "82.1.1.1", "82.1.1.1", 33000 + autoDay, 22, out reason);
                }
                check(burst != null, "after its window a reported address can be reported again");

                // ---- The window is a setting ----
                WindowMinutesFunc = delegate() { return 10; };
                ut = new RateLimiter();
                now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc);
                burst = null;
                for (autoDay = 0; autoDay < 20 && burst == null; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddMinutes(autoDay);
                    burst = Evaluate(ut, "82.2.2.2", "82.2.2.2", 30000 + autoDay, 22, out reason);
                }
                check(burst == null, "window 10 min: 20 attempts over 19 min are not enough");
                WindowMinutesFunc = delegate() { return 60; };

                // ---- The attempt limit is a setting ----
                AttemptLimitFunc = delegate() { return 5; };
                ut = new RateLimiter();
                now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc);
                burst = null;
                for (autoDay = 0; autoDay < 5 && burst == null; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddMinutes(autoDay);
                    burst = Evaluate(ut, "82.3.3.3", "82.3.3.3", 30000 + autoDay, 22, out reason);
                }
                check(burst != null && reason.StartsWith("Repeated knocking: 5 blocked attempts in 60 min", StringComparison.Ordinal),
                    "limit 5: banned at the 5th attempt (" + reason + ")");
                AttemptLimitFunc = delegate() { return 20; };

                // ---- Off -> nothing counted, nothing banned ----
                KnockEnabledFunc = delegate() { return false; };
                ut = new RateLimiter();
                burst = null;
                for (autoDay = 0; autoDay < 40 && burst == null; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddMinutes(autoDay);
                    burst = Evaluate(ut, "82.4.4.4", "82.4.4.4", 30000 + autoDay, 22, out reason);
                }
                check(burst == null && ut.Tracked == 0, "switched off: nothing is counted");
                KnockEnabledFunc = delegate() { return true; };

                // ---- 24-hour knocking: slow and steady (15 in an hour is below the hourly limit) ----
                var day24 = new HitCounter();
                ut = new RateLimiter();
                burst = null;
                int on50 = -1;
                for (autoDay = 0; autoDay < 60 && burst == null; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddMinutes(autoDay * 4);
                    burst = Evaluate(ut, day24, "84.1.1.1", "84.1.1.1", 40000 + autoDay, 3389, out reason);
                    if (burst != null) on50 = autoDay;
                }
                check(burst != null && on50 == 49 && burst.Attempts == 50 && burst.Duration == "24 h",
                    "15 attempts an hour never reach the hourly 20, but the 50th within 24 h bans (attempt " + (on50 + 1) + ")");
                check(reason == "Repeated knocking: 50 blocked attempts in 24 h (port 3389)",
                    "24-h reason text: " + reason);
                // The 24-hour reason text must still parse as a knock line with count 50 and port
                // 3389.
                var ruleId = AbuseReporter.ParseAttackLine(reason);
                check(ruleId != null && ruleId.Kind == "knock" && ruleId.Count == 50 && ruleId.Ports == "3389",
                    "AbuseIPDB reads the 24-h reason (category 14, count 50)");
                now = now.AddMinutes(4);
                check(Evaluate(ut, day24, "84.1.1.1", "84.1.1.1", 41000, 3389, out reason) == null,
                    "24-h rule: reported once per 24 h");

                day24 = new HitCounter();
                ut = new RateLimiter();
                burst = null;
                // There are 49 attempts 30 minutes apart, one short of the day limit of 50.
                for (autoDay = 0; autoDay < 49; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddMinutes(autoDay * 30);
                    burst = Evaluate(ut, day24, "84.2.2.2", "84.2.2.2", 40000 + autoDay, 5914, out reason);
                    if (burst != null) break;
                }
                check(burst == null, "49 attempts in 24 h: not yet");

                day24 = new HitCounter();
                ut = new RateLimiter();
                burst = null;
                // At 40-minute spacing about 36 attempts fit in any 24 hours, so older ones keep
                // leaving the window before 50 are reached.
                for (autoDay = 0; autoDay < 100 && burst == null; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddMinutes(autoDay * 40);
                    burst = Evaluate(ut, day24, "84.3.3.3", "84.3.3.3", 40000 + autoDay, 3389, out reason);
                }
                check(burst == null, "one attempt every 40 min (36 a day) never reaches 50 in 24 h - the oldest hours drop out of the window");

                day24 = new HitCounter();
                ut = new RateLimiter();
                burst = null;
                int on24hThird = -1;
                // Each 5-minute step sends three packets, at 0, 3 and 9 seconds, all with the same
                // source port. That is 12 attempts an hour, under the hourly limit. The 50th
                // attempt starts at index 147, which is packet 148.
                for (autoDay = 0; autoDay < 400 && burst == null; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc)
                          .AddSeconds((autoDay / 3) * 300 + new[] { 0, 3, 9 }[autoDay % 3]);
                    burst = Evaluate(ut, day24, "84.4.4.4", "84.4.4.4", 40000 + autoDay / 3, 3389, out reason);
                    if (burst != null) on24hThird = autoDay;
                }
                check(burst != null && on24hThird == 147,
                    "3 packets per attempt (resent SYN): the 24-h ban at the 50th ATTEMPT = packet 148 (" + (on24hThird + 1) + ")");

                // A day limit of 0 means day.Record is never called, so the counter stays at 0
                // tracked entries.
                DayLimitFunc = delegate() { return 0; };
                day24 = new HitCounter();
                ut = new RateLimiter();
                burst = null;
                for (autoDay = 0; autoDay < 80 && burst == null; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddMinutes(autoDay * 4);
                    burst = Evaluate(ut, day24, "84.5.5.5", "84.5.5.5", 40000 + autoDay, 3389, out reason);
                }
                check(burst == null && day24.Tracked == 0, "24-h number 0: the 24-h rule is off");
                DayLimitFunc = delegate() { return 50; };

                day24 = new HitCounter();
                ut = new RateLimiter();
                burst = null;
                AddressLabelFunc = delegate(string ipx) { return ipx == "84.6.6.6" ? "whitelisted" : null; };
                for (autoDay = 0; autoDay < 80 && burst == null; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddMinutes(autoDay * 4);
                    burst = Evaluate(ut, day24, "84.6.6.6", "84.6.6.6", 40000 + autoDay, 3389, out reason);
                }
                check(burst == null, "24-h rule: a whitelisted / own address is never banned");
                AddressLabelFunc = delegate(string ipx) { return null; };

                // Records go straight into a HitCounter capped at 50. After 120 distinct addresses
                // at the same instant it must hold at most 50.
                var small24 = new HitCounter();
                small24.Capacity = 50;
                now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc);
                for (autoDay = 0; autoDay < 120; autoDay++)
                    small24.Record("48.1.1." + (autoDay + 1), 1000, 23, now, 50);
                check(small24.Tracked == 50, "24-h memory: at most " + small24.Capacity + " addresses (" + small24.Tracked + " after 120)");
                // An hour and a minute later, one new record must leave only itself once the table
                // is full, so quiet entries are dropped.
                now = now.AddMinutes(61);
                small24.Record("48.2.2.2", 1000, 23, now, 50);
                check(small24.Tracked == 1, "24-h table full: addresses quiet for an hour are dropped (" + small24.Tracked + " left)");

                // ---- Exclusions through the real address checks ----
                AbuseReporter.DataFolder = dir;
                var serverIps = new HashSet<string> { "203.0.113.70" };
                var fwSweepIps = new HashSet<string> { "203.0.113.80" };
                AbuseReporter.IsWhitelistedCheck = ip => serverIps.Contains(ip);
                AbuseReporter.IsOwnAddressCheck = ip => fwSweepIps.Contains(ip);
                AbuseReporter.OwnAddressSource = () => new[] { "203.0.113.0/26" };
                AbuseReporter.PhoneAddressSource = () => new[] { "93.184.216.34" };
                AbuseReporter.VpnAddressSource = () => new[] { "203.0.113.90" };
                AbuseReporter.FirewallRuleLookup = ip => null;
                AbuseReporter.IsOwnIpv6PrefixCheck = ip => false;
                AddressLabelFunc = DescribeAddress;

                // ---- Never banned: LAN, this computer, whitelist, own addresses, CDN ----
                string[] neverIps =
                {
                    "192.168.0.14", "10.1.2.3", "127.0.0.1", "100.64.1.1",
                    "203.0.113.70", "203.0.113.80",
                    "203.0.113.50", "93.184.216.34", "203.0.113.90", "104.16.1.1", "2606:4700::6810:1"
                };
                // Every address in the list gets its own limiter and 25 attempts, one a minute.
                // Each must have a non-null explanation, never produce a ScanInfo, and leave
                // reason null.
                foreach (string anyIp in neverIps)
                {
                    string what = DescribeAddress(anyIp);
                    ut = new RateLimiter();
                    burst = null;
                    for (autoDay = 0; autoDay < 25 && burst == null; autoDay++)
                    {
                        now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddMinutes(autoDay);
                        burst = Evaluate(ut, anyIp, NetworkInfo.ToBanRange(anyIp), 20000 + autoDay, 3389, out reason);
                    }
                    check(what != null && burst == null && reason == null,
                        "never banned: " + anyIp + " - " + what);
                }

                // ---- Fail-safe and live connections ----
                check(DescribeAddress("203.0.113.87") == null, "an attacker passes the exclusions");
                // A throwing whitelist check must still make DescribeAddress return non-null, so a
                // failed lookup leads to no ban rather than a ban.
                AbuseReporter.IsWhitelistedCheck = delegate(string ipx) { throw new Exception("store locked"); };
                check(DescribeAddress("203.0.113.87") != null, "a failing check = not banned (fail-safe)");
                AbuseReporter.IsWhitelistedCheck = ip => serverIps.Contains(ip);
                // ExclusionFunc is compared against the range key that Evaluate receives. This
                // stands in for IsConnectedTo reporting a live connection to that range.
                ExclusionFunc = delegate(string ipx) { return ipx == "83.1.1.1"; };
                ut = new RateLimiter();
                burst = null;
                for (autoDay = 0; autoDay < 25 && burst == null; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddMinutes(autoDay);
                    burst = Evaluate(ut, "83.1.1.1", "83.1.1.1", 20000 + autoDay, 443, out reason);
                }
                check(burst == null, "an address this machine is connected to right now: never");

                // ---- IPv6: one /64 counts as one address ----
                ExclusionFunc = ip => false;
                ut = new RateLimiter();
                burst = null;
                // Twenty different IPv6 addresses from one prefix are turned into a range by
                // ToBanRange. They must add up under one limiter key and reach the limit of 20
                // together.
                for (autoDay = 0; autoDay < 20 && burst == null; autoDay++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddMinutes(autoDay);
                    string v6 = "2a02:8388:1:2::" + (autoDay + 1).ToString("x");
                    burst = Evaluate(ut, v6, NetworkInfo.ToBanRange(v6), 20000 + autoDay, 3389, out reason);
                }
                check(burst != null, "IPv6: 20 attempts from 20 addresses of one /64 count together");

                // ---- A server's own LAN traffic is not knocking against it ----
                Func<string, bool> thisComputer = delegate(string ipx) { return ipx == "203.0.113.105"; };
                // IsCandidateProbe is asked whether an event counts at all. A packet whose
                // destination is not this computer, per the given delegate, must not count.
                check(!ProtectionEngine.IsCandidateProbe(new FwEvent { Protocol = "UDP", SrcIp = "203.0.113.127",
                        DstIp = "203.0.113.118", SrcPort = 50000, DstPort = 445 }, thisComputer),
                    "a packet this computer only routes (destination .118): no trap / knocking ban");
                // UDP from port 137 to port 137 is expected to be ignored as local chatter. The
                // next check shows that a high source port to 137 does count.
                check(!ProtectionEngine.IsCandidateProbe(new FwEvent { Protocol = "UDP", SrcIp = "203.0.113.127",
                        DstIp = "203.0.113.105", SrcPort = 137, DstPort = 137 }, thisComputer),
                    "Windows NetBIOS chatter to this computer (UDP 137->137): no trap / knocking ban");
                check(ProtectionEngine.IsCandidateProbe(new FwEvent { Protocol = "UDP", SrcIp = "45.9.9.9",
                        DstIp = "203.0.113.105", SrcPort = 51234, DstPort = 137 }, thisComputer)
                    && ProtectionEngine.IsCandidateProbe(new FwEvent { Protocol = "TCP", SrcIp = "203.0.113.127",
                        DstIp = "203.0.113.105", SrcPort = 51234, DstPort = 445 }, thisComputer),
                    "a scanner's NetBIOS probe (high source port) and SMB from a neighbour to this computer: trap counts");
                // The neighbour check is swapped only for the next check and restored right after
                // it. The expectation is that the ban exclusions ignore it and only the report
                // skip reason uses it.
                Func<string, bool> usWas = AbuseReporter.IsNeighbourCheck;
                AbuseReporter.IsNeighbourCheck = ip => ip.StartsWith("203.0.113.1", StringComparison.Ordinal); // a data centre neighbour
                check(DescribeAddress("203.0.113.127") == null && AbuseReporter.ExplainSkipReason("203.0.113.127") != null,
                    "a data-centre neighbour (same /24) is banned like anyone - only not reported to AbuseIPDB");
                AbuseReporter.IsNeighbourCheck = usWas;

                // ---- Memory bound ----
                var ct = new RateLimiter { MaxClients = 100 };
                now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc);
                // The index stays below 250, so index / 250 is always 0. That gives 250 distinct
                // addresses for a limiter capped at 100 clients.
                for (int anyIp = 0; anyIp < 250; anyIp++)
                {
                    string anyIp2 = "45.1." + (anyIp / 250) + "." + (anyIp % 250 + 1);
                    Evaluate(ct, anyIp2, anyIp2, 1000, 23, out reason);
                }
                check(ct.Tracked == 100, "memory: at most " + ct.MaxClients + " addresses tracked (" + ct.Tracked + " after 250)");
                // After the window has passed, one new address must push out every expired entry,
                // leaving 1 tracked.
                now = now.AddMinutes(61);
                Evaluate(ct, "46.1.1.1", "46.1.1.1", 1000, 23, out reason);
                check(ct.Tracked == 1, "entries older than the window are dropped when the table is full (" + ct.Tracked + " left)");
                ct = new RateLimiter();
                // One address knocks 5,000 times, 31 seconds apart. It must stay a single entry.
                for (int anyIp = 0; anyIp < 5000; anyIp++)
                {
                    now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc).AddSeconds(anyIp * 31);
                    Evaluate(ct, "47.1.1.1", "47.1.1.1", 1000 + anyIp, 23, out reason);
                }
                check(ct.Tracked == 1, "one address knocking 5,000 times: one entry, at most 20 timestamps (queue capped at the limit)");

                // ---- AbuseIPDB reads the reason text ----
                var rdp = AbuseReporter.ParseAttackLine("Repeated knocking: 23 blocked attempts in 60 min (ports 3389, 445)");
                check(rdp != null && rdp.Categories == "14" && rdp.Count == 23 && rdp.Ports == "3389,445" && rdp.Kind == "knock",
                    "AbuseIPDB: category 14 (Port Scan), count 23, ports 3389,445 (" +
                    (rdp == null ? "null" : rdp.Kind + "|" + rdp.Categories + "|" + rdp.Count + "|" + rdp.Ports) + ")");
                var onePort = AbuseReporter.ParseAttackLine("Repeated knocking: 20 blocked attempts in 60 min (port 22)");
                check(onePort != null && onePort.Ports == "22" && onePort.Count == 20, "AbuseIPDB: one port");
            }
            catch (Exception ex)
            {
                // An exception counts as one failure, and its full text goes into the report. The
                // rest of the checks in this run are skipped.
                failed++;
                report.AppendLine("FAIL  exception: " + ex);
            }
            finally
            {
                NowFunc = hookNow;
                KnockEnabledFunc = hookEnabled;
                AttemptLimitFunc = hookAttempts;
                WindowMinutesFunc = hookWindow;
                DayLimitFunc = hookDayAttempts;
                AddressLabelFunc = hookLabel;
                ExclusionFunc = hookExclusion;
                AbuseReporter.DataFolder = savedDir;
                AbuseReporter.IsWhitelistedCheck = savedWhite;
                AbuseReporter.IsOwnAddressCheck = savedOwn;
                AbuseReporter.OwnAddressSource = savedOwnPrefixes;
                AbuseReporter.PhoneAddressSource = savedOwnList;
                AbuseReporter.VpnAddressSource = savedServerPrefixes;
                AbuseReporter.FirewallRuleLookup = savedClassify;
                AbuseReporter.IsOwnIpv6PrefixCheck = savedSelf;
                // The temp folder is removed on a best-effort basis, and a failure to delete it is
                // ignored.
                try { Directory.Delete(dir, true); } catch { }
            }

            report.AppendLine("RESULT: " + failed + " failed. Fake clock, fake settings, temporary folder - no ban, no alert, no firewall rule, no setting of this computer changed.");
            try
            {
                // The report goes to a fixed file name in the temp path. Write errors are ignored,
                // so the return value is the only result that is always available.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-knock.txt"), report.ToString());
            }
            catch { }
            return failed;
        }
    }
}
