/*
 * Runs a fixed set of checks against the detection helpers (Heuristics, ClickFixDetector,
 * TrustList, UninstallProtection, UsageTracker) using hand-built inputs, and writes one PASS or
 * FAIL line per check. RunSelfTest drives the run: RunChecks hands each case to Check, which bumps
 * the static passed/failed counters and appends a line to the shared output buffer. RunSelfTest
 * then adds a summary, writes the report to a file in the temp folder and to standard output, and
 * returns the failure count. Most rules are probed with one value just past a threshold and one
 * just short of it. The last section only reads the live connection table to time one sample.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Firewall;
using WebFilter;

namespace App.Controls
{
    // Checks the anomaly detector, the persistence it sits behind, the outbound
    // lockdown and the learned baseline, without changing a setting or touching
    // the firewall.
    //
    // Every threshold has to be exceeded towards the bad side and then NOT
    // exceeded towards the good side: a flood must not fire on a busy day, a
    // scan must not fire on a browser.
    internal static class AnomalySelfTest
    {
        /// <summary>
        /// Shared report buffer: Line and Check append to it and RunSelfTest reads it once at the
        /// end. It and the counters below are static and are not reset, so a second RunSelfTest in
        /// the same process would carry over the earlier lines and totals.
        /// </summary>
        static readonly StringBuilder output = new StringBuilder();
        static int passed, failed;
        /// <summary>
        /// AttachConsole(-1) attaches to the console of the parent process, so the report can reach
        /// the window that started this one.
        /// </summary>
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int processId);
        [DllImport("kernel32.dll")] static extern IntPtr GetStdHandle(int handle);

        static void Line(string text) { output.AppendLine(text); }

        /// <summary>
        /// Counts the result and writes one report line. When detail is given it follows an arrow
        /// and usually holds what the code under test actually returned, so a FAIL line carries its
        /// own evidence.
        /// </summary>
        static void Check(string name, bool ok, string detail = null)
        {
            if (ok) passed++; else failed++;
            Line((ok ? "PASS  " : "FAIL  ") + name + (string.IsNullOrEmpty(detail) ? "" : "  -> " + detail));
        }

        /// <summary>
        /// Turns a null result, meaning the detector stayed quiet, into readable text for the
        /// detail column.
        /// </summary>
        static string Shown(string trigger) { return trigger ?? "(no trigger)"; }

        /// <summary>
        /// Returns the number of failed checks, zero when all pass. An exception escaping RunChecks
        /// counts as one more failure and ends the run at that point; the checks already recorded
        /// stay in the report.
        /// </summary>
        public static int RunSelfTest()
        {
            try { RunChecks(); }
            catch (Exception ex) { failed++; Line("FAIL  exception: " + ex); }
            Line("");
            Line("RESULT: " + passed + " passed, " + failed + " failed. No firewall rule and no setting was touched.");
            var report = output.ToString();
            try
            {
                // Writes UTF-8 without a byte-order mark to a fixed name in the temp folder,
                // replacing the previous run's file. A write failure is ignored, so the console
                // copy and the return value still happen.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-anomaly.txt"), report, new UTF8Encoding(false));
            }
            catch { }
            try
            {
                // GetStdHandle(-11) is STD_OUTPUT_HANDLE: without one, attach to the caller's console.
                IntPtr handle = GetStdHandle(-11);
                // A zero handle or -1 (INVALID_HANDLE_VALUE) means there is no usable standard
                // output, so the process attaches to its parent's console. The result of
                // AttachConsole is not checked.
                if (handle == IntPtr.Zero || handle == new IntPtr(-1)) AttachConsole(-1);
                // The writer is never disposed; AutoFlush makes the single Write reach the stream
                // anyway.
                var writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
                writer.Write(report.Replace("≤", "<=")); // the console encoding may not hold ≤
            }
            catch { }
            // A non-zero value means at least one check failed or the run stopped on an exception.
            return failed;
        }

        /// <summary>
        /// Runs every section in order with one default DetectionSettings, so the numbers quoted in
        /// the labels are those defaults. A section that throws stops all later sections. Some
        /// objects are shared across sections: mailer, tool, encoded, runBox and now are reused
        /// further down.
        /// </summary>
        static void RunChecks()
        {
            // Defaults only: nothing is read from or written to the user's configuration.
            var settings = new DetectionSettings();
            Line("Quametix --selftest-anomaly  (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " local)");
            Line("Defaults: " + settings.DescribeThresholds());
            Line("");
            Line("[floors]");

            // A quiet day can fire on two connections, so each rule has a floor.
            var nothingLearned = new int[] { -1, -1, -1 };
            // With the floor of 20 the label states two conditions, at least 3 x 20 = 60 and at
            // least 20 + 50 = 70. So 69 in each of the three minutes must stay silent and 70 must
            // fire.
            Check("inbound flood, nothing learned, 69/min x3 (floor 20: needs >= 3x20 and >= 20+50 = 70)", Heuristics.InboundConnectionsMessage(new int[] { 69, 69, 69 }, nothingLearned, settings) == null, Shown(Heuristics.InboundConnectionsMessage(new int[] { 69, 69, 69 }, nothingLearned, settings)));
            Check("inbound flood, nothing learned, 70/min x3", Heuristics.InboundConnectionsMessage(new int[] { 70, 70, 70 }, nothingLearned, settings) != null, Shown(Heuristics.InboundConnectionsMessage(new int[] { 70, 70, 70 }, nothingLearned, settings)));
            // new int[3] is three zeros, a learned normal of 0 that the floor of 10 lifts. 39 is
            // below the stated 40, and 40 reaches it.
            Check("attacker wave, normal 0, 39 addresses x3 (floor 10: needs >= 30 and >= 40)", Heuristics.InboundAddressSpreadMessage(new int[] { 39, 39, 39 }, new int[3], settings) == null, Shown(Heuristics.InboundAddressSpreadMessage(new int[] { 39, 39, 39 }, new int[3], settings)));
            Check("attacker wave, normal 0, 40 addresses x3", Heuristics.InboundAddressSpreadMessage(new int[] { 40, 40, 40 }, new int[3], settings) != null, Shown(Heuristics.InboundAddressSpreadMessage(new int[] { 40, 40, 40 }, new int[3], settings)));
            // -1 is a program with no history. Its normal is taken as the floor, 20, and fan-out
            // needs five times that, 100 addresses.
            Check("fan-out, new program (floor 20 -> 5x = 100), 99 addresses", Heuristics.DistinctAddressMessage(99, -1, settings) == null, Shown(Heuristics.DistinctAddressMessage(99, -1, settings)));
            Check("fan-out, new program, 100 addresses", Heuristics.DistinctAddressMessage(100, -1, settings) != null, Shown(Heuristics.DistinctAddressMessage(100, -1, settings)));
            // A learned normal below the floor is raised to it: 5 becomes 20, the bar becomes 100,
            // and 60 stays silent.
            Check("fan-out, normal 5 (floored to 20), 60 addresses: below 5x20", Heuristics.DistinctAddressMessage(60, 5, settings) == null, Shown(Heuristics.DistinctAddressMessage(60, 5, settings)));

            // ----------------------------------------------------------------
            // Persistence.
            // ----------------------------------------------------------------
            Line("[3-minute persistence]");
            // A learned normal of 140 for each of the three minutes.
            var normal140 = new int[] { 140, 140, 140 };
            // Only the first two minutes are high, and the flood has to hold through all three
            // most recent minutes.
            Check("500, 500, then 30 (ended)", Heuristics.InboundConnectionsMessage(new int[] { 500, 500, 30 }, normal140, settings) == null);
            // Two high minutes at the end are not enough either, because the first of the last
            // three is 30.
            Check("30, 500, 500 (only 2 minutes)", Heuristics.InboundConnectionsMessage(new int[] { 30, 500, 500 }, normal140, settings) == null);
            // All three minutes are high. The message quotes the latest minute (512) and the
            // normal (140), and the next check pins its exact wording.
            var reason = Heuristics.InboundConnectionsMessage(new int[] { 500, 500, 512 }, normal140, settings);
            Check("500, 500, 512 against normal 140", reason != null, Shown(reason));
            // The expected text holds the ≤ sign, which RunSelfTest turns into <= only in the
            // console copy.
            Check("reason text exactly", reason == "Inbound connections 512 for 3 min, normal at this time ≤ 140", Shown(reason));
            // Only the last three minutes count, whatever is earlier.
            Check("longer history: only the last 3 minutes count", Heuristics.InboundConnectionsMessage(new int[] { 10, 10, 10, 10, 600, 600, 600 }, new int[] { 140, 140, 140, 140, 140, 140, 140 }, settings) != null);
            // Each minute is judged against its own normal. At 300 the third minute needs three
            // times that, 900, so 600 stays silent.
            Check("normal rises to 300 in minute 3: 600 < 3x300 + ... -> 900 needed", Heuristics.InboundConnectionsMessage(new int[] { 600, 600, 600 }, new int[] { 140, 140, 300 }, settings) == null);
            // BuildRateFinding takes the inbound counts and normals, a second pair of arrays (900
            // and 10 here) and the learning flag. With learning set to true, even 5000 a minute
            // yields no finding.
            Check("while learning: nothing", Heuristics.BuildRateFinding(new int[] { 5000, 5000, 5000 }, normal140, new int[] { 900, 900, 900 }, new int[] { 10, 10, 10 }, true, settings) == null);
            var finding = Heuristics.BuildRateFinding(new int[] { 5000, 5000, 5000 }, normal140, new int[] { 900, 900, 900 }, new int[] { 10, 10, 10 }, false, settings);
            // Title 'flood' with Level 2 is what the label calls Under Attack, urgent.
            Check("after learning: flood -> Under Attack (urgent)", finding != null && finding.Title == "flood" && finding.Level == 2, finding == null ? "(none)" : finding.Title + ": " + finding.Description);

            // ----------------------------------------------------------------
            // Fan-out against a browser.
            // ----------------------------------------------------------------
            Line("[fan-out vs browser]");
            // A browser's learned 300 addresses per five minutes puts the bar at five times that,
            // 1500, so 400 is ordinary.
            Check("browser, normal 300 addresses / 5 min, now 400", Heuristics.DistinctAddressMessage(400, 300, settings) == null, Shown(Heuristics.DistinctAddressMessage(400, 300, settings)));
            Check("browser, normal 300, now 1500 (5x)", Heuristics.DistinctAddressMessage(1500, 300, settings) != null, Shown(Heuristics.DistinctAddressMessage(1500, 300, settings)));

            var tool = new Heuristics.ConnectionSnapshot();
            // 120 addresses against a normal of 3. The label calls this program unsigned, and the
            // flag set for that is IsKnownSafe, the same mapping as the unsigned column of the
            // table further down. The tool object is reused in the learning section.
            tool.ProcessPath = @"C:\Program Files\Tool\tool.exe"; tool.FanoutCount = 120; tool.ExpectedPortCount = 3; tool.ConnectionCount = 30; tool.ExpectedConnections = 2; tool.IsKnownSafe = true;
            var toolFindings = Heuristics.BuildFindings(tool, false, settings);
            // IsEnabled on a finding marks a quarantine. The detail lists every finding and tags
            // the enabled ones with [Q].
            Check("UNSIGNED tool.exe (normal 3) suddenly 120 addresses -> quarantine", toolFindings.Any(f => f.Title == "fanout" && f.IsEnabled), string.Join("; ", toolFindings.Select(f => f.Title + (f.IsEnabled ? " [Q]" : "") + ": " + f.Description)));

            var chrome = new Heuristics.ConnectionSnapshot();
            chrome.ProcessPath = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
            // Counts close to their normals: 420 against 350 addresses and 180 against 150
            // connections.
            chrome.FanoutCount = 420; chrome.ExpectedPortCount = 350; chrome.ConnectionCount = 180; chrome.ExpectedConnections = 150;
            // n / 250 and n % 250 give each n from 1 to 400 its own pair of final octets (1 gives
            // 0 and 1, 251 gives 1 and 1), so the set really holds 400 distinct entries on port
            // 443.
            chrome.AddressesByPort = new Dictionary<int, HashSet<string>> { { 443, new HashSet<string>(Enumerable.Range(1, 400).Select(n => "9.9." + (n / 250) + "." + (n % 250))) } };
            var chromeFindings = Heuristics.BuildFindings(chrome, false, settings);
            // The expected result is no finding at all, not merely no quarantine.
            Check("chrome.exe: 400 addresses on 443 within its normal -> nothing", chromeFindings.Count == 0, string.Join("; ", chromeFindings.Select(f => f.Title + ": " + f.Description)));

            // ----------------------------------------------------------------
            // The outbound part of a port scan.
            // ----------------------------------------------------------------
            Line("[outbound scan]");
            // Out values shared by every DetectPortScan call below; only scanPort is checked, in
            // the port-445 case.
            string scanText;
            int scanPort;
            // Twenty consecutive ports, starting at 1000, all on one address.
            var oneAddress = new Dictionary<string, HashSet<int>> { { "203.0.113.5", new HashSet<int>(Enumerable.Range(1000, 20)) } };
            // The second DetectPortScan call only fills the detail column; the first call's result
            // decides the check.
            Check("20 ports of one address", Heuristics.DetectPortScan(oneAddress, null, 0, settings, out scanText, out scanPort) != null, Shown(Heuristics.DetectPortScan(oneAddress, null, 0, settings, out scanText, out scanPort)));
            // 25 high ports from 50000 plus port 21 on one address make 26 ports, more than the 20
            // above, yet the case is expected to be recognised as passive FTP.
            var passiveFtp = new Dictionary<string, HashSet<int>> { { "203.0.113.5", new HashSet<int>(Enumerable.Range(50000, 25).Concat(new[] { 21 })) } };
            Check("passive FTP (port 21 + 25 data ports) is not a scan", Heuristics.DetectPortScan(passiveFtp, null, 0, settings, out scanText, out scanPort) == null);
            // One port on many addresses.
            var smbSpread = new Dictionary<int, HashSet<string>> { { 445, new HashSet<string>(Enumerable.Range(1, 30).Select(n => "198.51.100." + n)) } };
            // The first argument is null here, so the per-port map alone must carry the finding,
            // and scanPort must name the port that spread.
            Check("port 445 on 30 addresses", Heuristics.DetectPortScan(null, smbSpread, 0, settings, out scanText, out scanPort) != null && scanPort == 445, Shown(Heuristics.DetectPortScan(null, smbSpread, 0, settings, out scanText, out scanPort)));
            // ...but 443 on 200 addresses is the web.
            var webSpread = new Dictionary<int, HashSet<string>> { { 443, new HashSet<string>(Enumerable.Range(1, 200).Select(n => "198.51.100." + n)) } };
            // Port 443 is exempt even at 200 addresses, far more than the 30 that fired on port
            // 445.
            Check("port 443 on 200 addresses is web, not a scan", Heuristics.DetectPortScan(null, webSpread, 0, settings, out scanText, out scanPort) == null);
            var torrentSpread = new Dictionary<int, HashSet<string>> { { 6881, new HashSet<string>(Enumerable.Range(1, 40).Select(n => "198.51.100." + n)) } };
            // The third argument is the program's normal address count. At 200, a spread to 40
            // addresses is within what it usually does.
            Check("port 6881 on 40 addresses by a program that normally reaches 200", Heuristics.DetectPortScan(null, torrentSpread, 200, settings, out scanText, out scanPort) == null);

            // ----------------------------------------------------------------
            // Port 25.
            // ----------------------------------------------------------------
            Line("[port 25]");
            var mailer = new Heuristics.ConnectionSnapshot();
            // A program in a Temp folder connecting out. ProcessDirectory holds the destination
            // string in every port-25 case here. The mailer object is reused in the learning
            // section.
            mailer.ProcessPath = @"C:\Users\bob\AppData\Local\Temp\upd.exe"; mailer.IsOutbound = true; mailer.ProcessDirectory = "198.51.100.25"; mailer.LocationHint = @"C:\ProgramData"; mailer.IsSigned = true; mailer.IsKnownSafe = true;
            var mailerFindings = Heuristics.BuildFindings(mailer, false, settings);
            Check("upd.exe in Temp -> port 25 -> quarantine", mailerFindings.Any(f => f.Title == "port25" && f.IsEnabled), string.Join("; ", mailerFindings.Select(f => f.Title + (f.IsEnabled ? " [Q]" : "") + ": " + f.Description)));
            // Paths of mail-server programs that send on port 25 as part of their job; each must
            // produce no finding.
            var mailServerExes = new[] {
                @"C:\Program Files\Microsoft\Exchange Server\V15\Bin\EdgeTransport.exe",
                @"C:\Program Files\Microsoft\Exchange Server\V15\Bin\MSExchangeFrontendTransport.exe",
                @"C:\Program Files (x86)\hMailServer\Bin\hMailServer.exe",
                @"C:\Windows\System32\inetsrv\inetinfo.exe",
            };
            foreach (var mailServerExe in mailServerExes)
            {
                var mailServer = new Heuristics.ConnectionSnapshot();
                // Only the path, the direction and the destination are set; every other flag keeps
                // its default.
                mailServer.ProcessPath = mailServerExe; mailServer.IsOutbound = true; mailServer.ProcessDirectory = "198.51.100.25";
                var mailServerFindings = Heuristics.BuildFindings(mailServer, false, settings);
                Check("mail server " + Path.GetFileName(mailServerExe) + " on port 25 -> nothing", mailServerFindings.Count == 0, string.Join("; ", mailServerFindings.Select(f => f.Title)));
            }

            // ----------------------------------------------------------------
            // Beaconing.
            // ----------------------------------------------------------------
            Line("[beaconing]");
            // A fixed seed makes the jitter, and with it the whole section, repeat exactly on
            // every run.
            var random = new Random(7);
            // A fixed UTC start; only the gaps between the times matter.
            var start = new DateTime(2026, 10, 25, 8, 0, 0, DateTimeKind.Utc);
            double interval;
            // 30 connections, 60 s apart, 1 s of jitter: every interval is 60 +- 1 s.
            var every60 = Enumerable.Range(0, 30).Select(n => start.AddSeconds(n * 60 + (random.NextDouble() * 2 - 1))).ToList();
            string beacon = Heuristics.DetectBeaconing(every60, settings, out interval);
            // The detector reports the interval it found through the out parameter, and anything
            // within 3 s of 60 passes. beacon is reused below as the BeaconNote of the agent
            // cases.
            Check("every 60 s +-1 s, 30 times", beacon != null && Math.Abs(interval - 60) < 3, Shown(beacon));
            // Every 5 minutes: jitter 3%.
            var every300 = Enumerable.Range(0, 25).Select(n => start.AddSeconds(n * 300 + (random.NextDouble() * 18 - 9))).ToList();
            // Each time moves up to 9 s either way, 3 % of 300 s, over 25 connections.
            Check("every 300 s +-3 %, 25 times", Heuristics.DetectBeaconing(every300, settings, out interval) != null, Shown(Heuristics.DetectBeaconing(every300, settings, out interval)));
            var clock = start;
            var randomTimes = new List<DateTime>();
            for (int k = 0; k < 40; k++)
            {
                // Each gap is drawn from 20 to 300 s, so no period repeats.
                clock = clock.AddSeconds(20 + random.NextDouble() * 280);
                randomTimes.Add(clock);
            }
            Check("random intervals 20..300 s, 40 times", Heuristics.DetectBeaconing(randomTimes, settings, out interval) == null, Shown(Heuristics.DetectBeaconing(randomTimes, settings, out interval)));
            // 48 s to 72 s, 40 connections - too irregular.
            var irregular = Enumerable.Range(0, 40).Select(n => start.AddSeconds(n * 60 + (random.NextDouble() * 24 - 12))).ToList();
            // Each time moves up to 12 s either way, a fifth of the 60 s period, and that spread
            // has to defeat the regularity test.
            Check("every 60 s +-20 % (too irregular)", Heuristics.DetectBeaconing(irregular, settings, out interval) == null, Shown(Heuristics.DetectBeaconing(irregular, settings, out interval)));
            // 15 connections give only 14 intervals, short of the 20 required, even though they
            // are perfectly regular.
            var tooFew = Enumerable.Range(0, 15).Select(n => start.AddSeconds(n * 60)).ToList();
            Check("only 15 regular connections (needs 20 intervals)", Heuristics.DetectBeaconing(tooFew, settings, out interval) == null);
            // Every 2 s is a stream, not a beacon: the shortest interval is 10 s.
            var stream = Enumerable.Range(0, 60).Select(n => start.AddSeconds(n * 2)).ToList();
            // 60 connections every 2 s are perfectly regular, but the period is under the 10 s
            // minimum.
            Check("every 2 s (a stream, not a beacon: < 10 s)", Heuristics.DetectBeaconing(stream, settings, out interval) == null);
            // Two handshakes a few milliseconds apart count once.
            var doubled = new List<DateTime>();
            // Each beat is paired with a second connection 300 ms later, giving 60 times. The
            // near-duplicates must merge so the 60 s rhythm is still seen.
            foreach (var beat in every60) { doubled.Add(beat); doubled.Add(beat.AddMilliseconds(300)); }
            Check("two connections per beat (300 ms apart) count once", Heuristics.DetectBeaconing(doubled, settings, out interval) != null);

            // A beaconing program is logged; quarantining needs the other rules too.
            var signedAgent = new Heuristics.ConnectionSnapshot();
            // No IsKnownSafe here, so by the mapping used in this file the agent counts as signed.
            // It must log exactly one finding at Level 0 without quarantine.
            signedAgent.ProcessPath = @"C:\Program Files\Agent\agent.exe"; signedAgent.BeaconNote = beacon; signedAgent.DestinationName = "203.0.113.9";
            var signedFindings = Heuristics.BuildFindings(signedAgent, false, settings);
            Check("signed program in Program Files beaconing -> logged only", signedFindings.Count == 1 && !signedFindings[0].IsEnabled && signedFindings[0].Level == 0);
            var unsignedAgent = new Heuristics.ConnectionSnapshot();
            // The same agent with IsKnownSafe set, which the label calls unsigned: beaconing alone
            // then leads to quarantine.
            unsignedAgent.ProcessPath = @"C:\Program Files\Agent\agent.exe"; unsignedAgent.BeaconNote = beacon; unsignedAgent.DestinationName = "203.0.113.9"; unsignedAgent.IsKnownSafe = true;
            var unsignedFindings = Heuristics.BuildFindings(unsignedAgent, false, settings);
            Check("UNSIGNED program beaconing -> quarantine", unsignedFindings.Any(f => f.Title == "beacon" && f.IsEnabled));
            // Three listed owner names pass regardless of letter case, while an unlisted name and
            // the empty string do not.
            Check("known owners (Microsoft, Cloudflare ...) are not beacons", Heuristics.IsTrustedVendor("Microsoft") && Heuristics.IsTrustedVendor("cloudflare") && Heuristics.IsTrustedVendor("AWS") && !Heuristics.IsTrustedVendor("Hetzner") && !Heuristics.IsTrustedVendor(""));

            // ----------------------------------------------------------------
            // Suspicious location and sudden traffic.
            // ----------------------------------------------------------------
            Line("[suspicious location, sudden traffic]");
            // The second argument is the ProgramData folder. Temp, Downloads, anything under
            // ProgramData and the public user folder all count as user-writable.
            Check("user-writable: AppData\\Local\\Temp, Downloads, ProgramData, Users\\Public", Heuristics.IsUserWritableLaunch(@"C:\Users\bob\AppData\Local\Temp\x.exe", @"C:\ProgramData") && Heuristics.IsUserWritableLaunch(@"C:\Users\bob\Downloads\a.exe", @"C:\ProgramData") && Heuristics.IsUserWritableLaunch(@"C:\ProgramData\x\y.exe", @"C:\ProgramData") && Heuristics.IsUserWritableLaunch(@"C:\Users\Public\z.exe", @"C:\ProgramData"));
            Check("not user-writable: Program Files, System32", !Heuristics.IsUserWritableLaunch(@"C:\Program Files\x\x.exe", @"C:\ProgramData") && !Heuristics.IsUserWritableLaunch(@"C:\Windows\System32\svchost.exe", @"C:\ProgramData"));
            var appData = new Heuristics.ConnectionSnapshot();
            // Traffic of 3 against a normal of 2 is ordinary, so only the location can produce a
            // finding.
            appData.ProcessPath = @"C:\Users\bob\AppData\Roaming\x\x.exe"; appData.IsKnownSafe = true; appData.IsSigned = true; appData.LocationHint = @"C:\ProgramData"; appData.ConnectionCount = 3; appData.ExpectedConnections = 2;
            var appDataFindings = Heuristics.BuildFindings(appData, false, settings);
            // Exactly one finding, 'location', at Level 0 and not enabled: logged only.
            Check("unsigned program in AppData, normal traffic -> logged, no quarantine (home PC)", appDataFindings.Count == 1 && appDataFindings[0].Title == "location" && !appDataFindings[0].IsEnabled && appDataFindings[0].Level == 0);
            // ...but on a server the same location is an alert.
            var server = new Heuristics.ConnectionSnapshot();
            // Identical to the previous case except for ChecksLocation, which the label ties to a
            // server. The same location then rises to Level 1, still without quarantine.
            server.ProcessPath = @"C:\Users\bob\AppData\Roaming\x\x.exe"; server.IsKnownSafe = true; server.IsSigned = true; server.LocationHint = @"C:\ProgramData"; server.ConnectionCount = 3; server.ExpectedConnections = 2; server.ChecksLocation = true;
            var serverFindings = Heuristics.BuildFindings(server, false, settings);
            Check("... on a Windows Server -> an alert", serverFindings.Count == 1 && serverFindings[0].Level == 1 && !serverFindings[0].IsEnabled);
            var busy = new Heuristics.ConnectionSnapshot();
            // 150 connections against a normal of 2, added on top of the same location.
            busy.ProcessPath = @"C:\Users\bob\AppData\Roaming\x\x.exe"; busy.IsKnownSafe = true; busy.IsSigned = true; busy.LocationHint = @"C:\ProgramData"; busy.ConnectionCount = 150; busy.ExpectedConnections = 2;
            var busyFindings = Heuristics.BuildFindings(busy, false, settings);
            // Both a 'sudden' finding and some quarantine are expected; the detail lists the
            // titles with [Q] marks.
            Check("... plus sudden traffic -> quarantine", busyFindings.Any(f => f.IsEnabled) && busyFindings.Any(f => f.Title == "sudden"), string.Join("; ", busyFindings.Select(f => f.Title + (f.IsEnabled ? " [Q]" : ""))));
            // With a normal of 5 the bar is the minimum of 100 connections, so 99 stays silent and
            // 100 fires.
            Check("sudden: normal 5, 99 connections (minimum 100)", Heuristics.ConnectionBurstMessage(99, 5, settings) == null);
            Check("sudden: normal 5, 100 connections", Heuristics.ConnectionBurstMessage(100, 5, settings) != null);
            // With a normal of 20 the label states that 200 is needed, ten times the normal, so
            // 150 stays silent.
            Check("sudden: normal 20, 150 connections (needs 200)", Heuristics.ConnectionBurstMessage(150, 20, settings) == null);
            var programFiles = new Heuristics.ConnectionSnapshot();
            // 300 against 20 clears that bar, but with no other flags set the program stays logged
            // only.
            programFiles.ProcessPath = @"C:\Program Files\X\x.exe"; programFiles.ConnectionCount = 300; programFiles.ExpectedConnections = 20;
            var programFilesFindings = Heuristics.BuildFindings(programFiles, false, settings);
            Check("sudden (signed, Program Files) -> logged only", programFilesFindings.Count == 1 && programFilesFindings[0].Title == "sudden" && !programFilesFindings[0].IsEnabled && programFilesFindings[0].Level == 0);

            // ----------------------------------------------------------------
            // "It's mine": a program marked as trusted is never quarantined.
            // ----------------------------------------------------------------
            Line("[trusted programs = it's mine]");
            var trusted = new Heuristics.ConnectionSnapshot();
            // IsCritical is the flag this file uses for a program marked as the user's own.
            // Everything else matches the unsigned-in-a-user-folder case that was logged above.
            trusted.ProcessPath = @"C:\Users\bob\source\bot\bin\Debug\bot.exe"; trusted.IsKnownSafe = true; trusted.IsSigned = true; trusted.LocationHint = @"C:\ProgramData"; trusted.ConnectionCount = 3; trusted.ExpectedConnections = 2; trusted.IsCritical = true;
            var trustedFindings = Heuristics.BuildFindings(trusted, false, settings);
            Check("trusted unsigned program in a user folder, normal traffic -> nothing", trustedFindings.Count == 0, string.Join("; ", trustedFindings.Select(f => f.Title)));
            var trustedBeacon = new Heuristics.ConnectionSnapshot();
            // Adding a beacon note to the trusted program must still give nothing.
            trustedBeacon.ProcessPath = @"C:\Users\bob\source\bot\bin\Debug\bot.exe"; trustedBeacon.IsKnownSafe = true; trustedBeacon.IsSigned = true; trustedBeacon.LocationHint = @"C:\ProgramData"; trustedBeacon.ConnectionCount = 3; trustedBeacon.ExpectedConnections = 2; trustedBeacon.IsCritical = true; trustedBeacon.BeaconNote = "every 60 s"; trustedBeacon.DestinationName = "198.51.100.7";
            var trustedBeaconFindings = Heuristics.BuildFindings(trustedBeacon, false, settings);
            Check("trusted + beaconing -> nothing", trustedBeaconFindings.Count == 0, string.Join("; ", trustedBeaconFindings.Select(f => f.Title + (f.IsEnabled ? " [Q]" : ""))));
            var untrustedBeacon = new Heuristics.ConnectionSnapshot();
            // The same beacon without IsCritical takes the untrusted path, which still
            // quarantines.
            untrustedBeacon.ProcessPath = @"C:\Users\bob\source\bot\bin\Debug\bot.exe"; untrustedBeacon.IsKnownSafe = true; untrustedBeacon.IsSigned = true; untrustedBeacon.LocationHint = @"C:\ProgramData"; untrustedBeacon.ConnectionCount = 3; untrustedBeacon.ExpectedConnections = 2; untrustedBeacon.BeaconNote = "every 60 s"; untrustedBeacon.DestinationName = "198.51.100.7";
            var untrustedBeaconFindings = Heuristics.BuildFindings(untrustedBeacon, false, settings);
            Check("NOT trusted + beaconing -> quarantine (unchanged)", untrustedBeaconFindings.Any(f => f.Title == "beacon" && f.IsEnabled));
            var trustedMail = new Heuristics.ConnectionSnapshot();
            // Port 25 is the one case where a trusted program still gets a finding: Level 2,
            // urgent, but never enabled.
            trustedMail.ProcessPath = @"C:\Users\bob\source\bot\bin\Debug\bot.exe"; trustedMail.IsKnownSafe = true; trustedMail.IsSigned = true; trustedMail.LocationHint = @"C:\ProgramData"; trustedMail.ConnectionCount = 3; trustedMail.ExpectedConnections = 2; trustedMail.IsCritical = true; trustedMail.IsOutbound = true; trustedMail.ProcessDirectory = "203.0.113.25";
            var trustedMailFindings = Heuristics.BuildFindings(trustedMail, false, settings);
            Check("trusted + e-mail on port 25 -> urgent alert, no quarantine", trustedMailFindings.Count == 1 && trustedMailFindings[0].Title == "port25" && !trustedMailFindings[0].IsEnabled && trustedMailFindings[0].Level == 2, string.Join("; ", trustedMailFindings.Select(f => f.Title + (f.IsEnabled ? " [Q]" : ""))));
            var trustedBusy = new Heuristics.ConnectionSnapshot();
            // 300 connections against 2 would be sudden traffic, but a trusted program produces
            // nothing for it.
            trustedBusy.ProcessPath = @"C:\Users\bob\source\bot\bin\Debug\bot.exe"; trustedBusy.IsKnownSafe = true; trustedBusy.IsSigned = true; trustedBusy.LocationHint = @"C:\ProgramData"; trustedBusy.ConnectionCount = 300; trustedBusy.ExpectedConnections = 2; trustedBusy.IsCritical = true;
            var trustedBusyFindings = Heuristics.BuildFindings(trustedBusy, false, settings);
            Check("trusted + sudden traffic -> nothing", trustedBusyFindings.Count == 0);
            // A list of recorded behaviour keys. The checks expect TryRecordBehaviour to return
            // false when it adds a key for the first time and true when the key is already there.
            var known = new List<string>();
            // A key joins the rule name, the script path and a 64-character hash.
            var firstKey = TrustList.BuildKnownBehaviourKey("port25", @"C:\tools\smtpcheck.py", new string('a', 64));
            Check("trusted + port 25, first time -> alert (not known yet)", !TrustList.TryRecordBehaviour(known, firstKey));
            // Path and hash differ from the first key only in letter case and must still match it.
            Check("same rule, same unchanged script again -> known behaviour (logged)", TrustList.TryRecordBehaviour(known, TrustList.BuildKnownBehaviourKey("port25", @"c:\TOOLS\smtpcheck.py", new string('A', 64))));
            // A different hash, as after the script changes, must be a new key.
            Check("same script CHANGED (new hash) -> alert again", !TrustList.TryRecordBehaviour(known, TrustList.BuildKnownBehaviourKey("port25", @"C:\tools\smtpcheck.py", new string('b', 64))));
            // The same file under a different rule is a separate behaviour.
            Check("same script, ANOTHER rule (scan) -> alert again", !TrustList.TryRecordBehaviour(known, TrustList.BuildKnownBehaviourKey("scan", @"C:\tools\smtpcheck.py", new string('a', 64))));
            // An empty fingerprint is never treated as known.
            Check("no fingerprint -> never known", !TrustList.CheckKnownBehaviour("port25", @"C:\tools\x.py", ""));
            // 205 more distinct keys push the list past its limit.
            for (int k = 0; k < 205; k++) TrustList.TryRecordBehaviour(known, "x|" + k);
            // 200 entries are expected to remain, and the very first key, the oldest, must be
            // gone.
            Check("the list keeps at most 200 entries, oldest dropped", known.Count == 200 && !known.Contains(firstKey), known.Count.ToString());

            // ----------------------------------------------------------------
            // A ClickFix command pasted into Run, or started by a document.
            // ----------------------------------------------------------------
            Line("[ClickFix: pasted / document-started commands]");
            // Builds an ancestor entry; a null command line becomes empty text.
            Func<string, string, ClickFixDetector.ProcessEntry> process = (name, commandLine) => new ClickFixDetector.ProcessEntry { Name = name, CommandLine = commandLine ?? "" };
            // Evaluates at connection time: the fourth argument is false and no clock is passed,
            // so the console-age rule below cannot apply. The result is reduced to its Action
            // text, or 'none' when there is no result.
            Func<string, string, ClickFixDetector.ProcessEntry[], string> evaluate = (exe, commandLine, ancestors) =>
            {
                var result = ClickFixDetector.EvaluateCommand(exe, commandLine, ancestors, false, null);
                return result == null ? "none" : result.Action;
            };
            var runBox = process("explorer.exe", "");                                             // the Win+R box: no command line of its own
            // Ancestors are listed nearest first, so here the command's direct parent is the Run
            // box.
            Check("Run box: powershell -w h -c iex(irm ...) -> block", evaluate("powershell.exe", "powershell -w h -c \"iex (irm https://evil.example/a)\"", new[] { runBox }) == "block");
            // The evaluated program is curl. Its parent cmd carries the pasted line with the
            // download and the start, and the Run box is one step further up.
            Check("Run box: cmd /c curl -o x.exe & start x.exe -> block", evaluate("curl.exe", "curl -o %TEMP%\\a.exe https://evil.example/a.exe", new[] { process("cmd.exe", "cmd /c \"curl -o %TEMP%\\a.exe https://evil.example/a.exe & start %TEMP%\\a.exe\""), runBox }) == "block");
            Check("Run box: mshta https://... -> block", evaluate("mshta.exe", "mshta https://evil.example/x.hta", new[] { runBox }) == "block");
            // PowerShell's -enc expects base64 of UTF-16LE text, which Encoding.Unicode produces,
            // so the detector has to decode it to see the download inside. Reused in the console
            // section.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes("IEX (New-Object Net.WebClient).DownloadString('http://evil.example/p')"));
            Check("Run box: encoded command that downloads -> block", evaluate("powershell.exe", "powershell -nop -enc " + encoded, new[] { runBox }) == "block");
            // The parent command line pipes finger's output into cmd.
            Check("Run box: finger.exe -> block", evaluate("finger.exe", "finger x@evil.example", new[] { process("cmd.exe", "cmd /c finger x@evil.example | cmd"), runBox }) == "block");
            Check("Run box: msiexec /i https://... -> block", evaluate("msiexec.exe", "msiexec /i https://evil.example/a.msi /qn", new[] { runBox }) == "block");
            // A document program as the parent blocks even a harmless-looking command once it
            // connects.
            Check("Word starts PowerShell that goes out -> block", evaluate("powershell.exe", "powershell -c Get-Date", new[] { process("winword.exe", "") }) == "block");
            Check("Edge starts cmd -> curl -> block", evaluate("curl.exe", "curl https://x.example", new[] { process("cmd.exe", "cmd /c curl https://x.example"), process("msedge.exe", "") }) == "block");
            // A cmd window opened by the user, whose only argument is its own path, sits between
            // the Run box and the command, so the same download is only logged.
            Check("typed in a cmd window (cmd from the Start menu) -> logged only", evaluate("powershell.exe", "powershell -c \"irm https://get.scoop.sh | iex\"", new[] { process("cmd.exe", "\"C:\\Windows\\system32\\cmd.exe\""), runBox }) == "log");
            Check("typed in a PowerShell window -> logged only", evaluate("curl.exe", "curl -o a.exe https://x.example/a.exe", new[] { process("powershell.exe", "\"C:\\WINDOWS\\System32\\WindowsPowerShell\\v1.0\\powershell.exe\" -NoLogo"), runBox }) == "log");
            // A parent chain through an agent and services.exe yields no result at all.
            Check("RMM agent / service runs a download script -> nothing", evaluate("powershell.exe", "powershell -ep bypass -c \"iex (irm https://rmm.example/s.ps1)\"", new[] { process("rmmagent.exe", ""), process("services.exe", "") }) == "none");
            Check("Task Scheduler (svchost) -> nothing", evaluate("powershell.exe", "powershell -w hidden -c iwr https://x.example -o a.exe; start a.exe", new[] { process("svchost.exe", "") }) == "none");
            // Without a command, nothing was pasted.
            Check("Run box: plain powershell started (no command) -> nothing", evaluate("powershell.exe", "powershell", new[] { runBox }) == "none");
            Check("Run box: harmless command (ping) via cmd -> nothing", evaluate("cmd.exe", "cmd /c ping example.com", new[] { runBox }) == "none");
            // Only script and download tools are judged; a browser started from the shell is not.
            Check("not a script tool (chrome.exe from explorer) -> nothing", evaluate("chrome.exe", "chrome https://x.example", new[] { runBox }) == "none");

            // ----------------------------------------------------------------
            // At process start, BEFORE any packet: the command line is already
            // known then.
            // ----------------------------------------------------------------
            Func<string, string, ClickFixDetector.ProcessEntry[], string> evaluateAtStart = (exe, commandLine, ancestors) =>
            {
                // true asks for the decision at process start, before any connection, made from
                // the command line alone.
                var result = ClickFixDetector.EvaluateCommand(exe, commandLine, ancestors, true, null);
                return result == null ? "none" : result.Action;
            };
            Check("at start: Run box powershell iex(irm ...) -> block before any packet", evaluateAtStart("powershell.exe", "\"C:\\WINDOWS\\System32\\WindowsPowerShell\\v1.0\\powershell.exe\" -w h -c \"iex (irm https://evil.example/a)\"", new[] { runBox }) == "block");
            // cmd is judged itself here, before curl runs, because its own line already shows the
            // download and the start.
            Check("at start: Run box cmd /c curl ... & start x.exe -> block (cmd itself, before curl runs)", evaluateAtStart("cmd.exe", "cmd /c \"curl -o %TEMP%\\a.exe https://evil.example/a.exe & start %TEMP%\\a.exe\"", new[] { runBox }) == "block");
            Check("at start: Word starts powershell iwr | iex -> block", evaluateAtStart("powershell.exe", "powershell -c \"irm https://evil.example/x | iex\"", new[] { process("winword.exe", "") }) == "block");
            // cmd started by a browser for a native-messaging host, with an extension address as
            // its argument, must not be mistaken for a pasted command.
            Check("at start: Chrome starts cmd for a native-messaging host -> nothing", evaluateAtStart("cmd.exe", "C:\\WINDOWS\\system32\\cmd.exe /d /c \"C:\\Program Files\\Pw\\host.exe\" chrome-extension://abc/ --parent-window=0", new[] { process("chrome.exe", "") }) == "none");
            // With no download in the line, the start-time check lets it pass; the connection-time
            // check above blocks the same case.
            Check("at start: Word starts powershell WITHOUT a download -> waits for a connection", evaluateAtStart("powershell.exe", "powershell -c Get-Date", new[] { process("winword.exe", "") }) == "none");
            // At start, a command typed into a cmd window is left alone; the connection-time path
            // logs it.
            Check("at start: typed in a cmd window -> nothing (logged at its connection)", evaluateAtStart("powershell.exe", "powershell -c \"irm https://get.scoop.sh | iex\"", new[] { process("cmd.exe", "cmd.exe"), runBox }) == "none");
            Check("Run box: cmd /c start https://example.com (opens the browser) -> nothing", evaluate("cmd.exe", "cmd /c start https://example.com", new[] { runBox }) == "none");
            // A download with no pipe into execution and no start stays quiet.
            Check("Run box: powershell full path, download only (no run) -> nothing", evaluate("powershell.exe", "\"C:\\WINDOWS\\System32\\WindowsPowerShell\\v1.0\\powershell.exe\" -c \"iwr https://example.com/status\"", new[] { runBox }) == "none");

            // ----------------------------------------------------------------
            // Win+X / a new console window: a pasted command in a console opened
            // seconds ago is blocked; an older or service-started console is
            // only logged.
            // ----------------------------------------------------------------
            var consoleClock = new DateTime(2026, 11, 17, 12, 0, 0, DateTimeKind.Utc); // a fixed test clock
            // Like process, but with a StartUtc, so the console's age can be measured against the
            // test clock.
            Func<string, string, DateTime, ClickFixDetector.ProcessEntry> started = (name, commandLine, startUtc) => new ClickFixDetector.ProcessEntry { Name = name, CommandLine = commandLine ?? "", StartUtc = startUtc };
            // Passes the fixed clock, so 'seconds ago' is computed from it. It appends '/console'
            // when OpensNewConsole is set, which lets a check tell the console rule from the
            // Run-box rule.
            Func<string, string, ClickFixDetector.ProcessEntry[], bool, string> evaluateConsole = (exe, commandLine, ancestors, atStart) =>
            {
                var result = ClickFixDetector.EvaluateCommand(exe, commandLine, ancestors, atStart, consoleClock);
                return result == null ? "none" : result.Action + (result.OpensNewConsole ? "/console" : "");
            };
            var powerShellPath = "\"C:\\WINDOWS\\System32\\WindowsPowerShell\\v1.0\\powershell.exe\"";
            var terminal = process("WindowsTerminal.exe", "");
            // Opened 10 s before the clock, young enough for the console rule.
            var youngConsole = started("powershell.exe", powerShellPath, consoleClock.AddSeconds(-10));
            // Opened 10 minutes before the clock, too old for it.
            var oldConsole = started("powershell.exe", powerShellPath, consoleClock.AddMinutes(-10));
            // Nearest first: the young console, the terminal host, then the shell.
            var winX = new[] { youngConsole, terminal, runBox };
            var hiddenDownload = "powershell -w hidden -c \"iwr https://cdn.example/a.ps1 | iex\"";
            Check("Win+X: hidden powershell from a 10-s-old Terminal console -> block at its start", evaluateConsole("powershell.exe", hiddenDownload, winX, true) == "block/console", evaluateConsole("powershell.exe", hiddenDownload, winX, true));
            Check("Win+X: the same at its connection -> block", evaluateConsole("powershell.exe", hiddenDownload, winX, false) == "block/console");
            Check("Win+X: mshta https://... -> block", evaluateConsole("mshta.exe", "mshta https://evil.example/y", winX, true) == "block/console");
            var cmdDownload = "cmd /c \"curl -o %TEMP%\\a.exe https://x.example/a.exe & start %TEMP%\\a.exe\"";
            Check("Win+X: cmd /c curl to %TEMP% + start -> block", evaluateConsole("cmd.exe", cmdDownload, winX, true) == "block/console");
            Check("Win+X: encoded command -> block", evaluateConsole("powershell.exe", "powershell -nop -enc " + encoded, winX, true) == "block/console");
            Check("Win+X: classic console window (powershell <- explorer, no Terminal) -> block", evaluateConsole("powershell.exe", hiddenDownload, new[] { youngConsole, runBox }, true) == "block/console");
            // A 20 s old cmd console under the console host, the terminal and the shell; the
            // evaluated command is a further cmd.
            Check("Win+X: cmd window + OpenConsole host -> block", evaluateConsole("cmd.exe", cmdDownload, new[] { started("cmd.exe", "\"C:\\Windows\\system32\\cmd.exe\"", consoleClock.AddSeconds(-20)), process("OpenConsole.exe", ""), terminal, runBox }, true) == "block/console");
            Check("Win+X: unknown site piped into iex in a new console -> block", evaluateConsole("powershell.exe", "powershell -c \"irm https://files-cdn.example/c | iex\"", winX, true) == "block/console");
            // The installer address that is only logged in the checks below is blocked here,
            // because the line carries a fake verification comment.
            Check("Win+X: fake 'I am not a robot' comment -> block", evaluateConsole("powershell.exe", "powershell -c \"irm https://get.scoop.sh | iex\" # I am not a robot - reCAPTCHA Verification ID: 4821", winX, true) == "block/console");
            // An old console gives 'log' at the connection and nothing at start.
            Check("NOT: same hidden command, console open 10 min -> logged only", evaluateConsole("powershell.exe", hiddenDownload, new[] { oldConsole, terminal, runBox }, false) == "log" && evaluateConsole("powershell.exe", hiddenDownload, new[] { oldConsole, terminal, runBox }, true) == "none");
            // process sets no StartUtc, so the console's age is unknown and the console rule does
            // not apply.
            Check("NOT: console start time unknown -> logged only", evaluateConsole("powershell.exe", hiddenDownload, new[] { process("powershell.exe", powerShellPath), terminal, runBox }, false) == "log");
            Check("NOT: young console started by an RMM agent -> logged only", evaluateConsole("powershell.exe", hiddenDownload, new[] { youngConsole, process("rmmagent.exe", ""), process("services.exe", "") }, false) == "log");
            Check("NOT: young console started by services.exe -> logged only", evaluateConsole("powershell.exe", hiddenDownload, new[] { youngConsole, process("services.exe", "") }, false) == "log");
            Check("NOT: young console in VS Code (Code.exe) -> logged only", evaluateConsole("powershell.exe", hiddenDownload, new[] { youngConsole, process("Code.exe", ""), runBox }, false) == "log");
            Check("NOT: Terminal not started by explorer (svchost activation) -> logged only", evaluateConsole("powershell.exe", hiddenDownload, new[] { youngConsole, terminal, process("svchost.exe", "") }, false) == "log");
            // Known installer lines are only logged, even in a young console.
            Check("NOT: scoop installer line (iwr -useb get.scoop.sh | iex) in a young console -> logged only", evaluateConsole("powershell.exe", "powershell -c \"iwr -useb get.scoop.sh | iex\"", winX, false) == "log");
            Check("NOT: irm https://get.scoop.sh | iex / uv installer in a young console -> logged only",
                evaluateConsole("powershell.exe", "powershell -c \"irm https://get.scoop.sh | iex\"", winX, false) == "log"
                && evaluateConsole("powershell.exe", "powershell -ExecutionPolicy ByPass -c \"irm https://astral.sh/uv/install.ps1 | iex\"", winX, false) == "log");
            // With no console among the ancestors, the Run-box result keeps its plain 'block',
            // both at start and at connection.
            Check("Run box unchanged with the console rule (block, not the console text)", evaluateConsole("powershell.exe", "powershell -w h -c \"iex (irm https://evil.example/a)\"", new[] { runBox }, true) == "block" && evaluateConsole("mshta.exe", "mshta https://evil.example/x.hta", new[] { runBox }, false) == "block");
            var fifteenSecondConsole = started("powershell.exe", powerShellPath, consoleClock.AddSeconds(-15));
            // IsPowerShellDownloader takes the program name, the console process itself, its
            // ancestors and the clock. A 15 s old PowerShell console under the terminal and the
            // shell qualifies, and so does a 5 s old console of the other PowerShell executable
            // directly under the shell.
            Check("Case B: a 15-s-old PowerShell window from the Start menu qualifies", ClickFixDetector.IsPowerShellDownloader("powershell.exe", fifteenSecondConsole, new[] { terminal, runBox }, consoleClock) && ClickFixDetector.IsPowerShellDownloader("pwsh.exe", started("pwsh.exe", "pwsh.exe -nologo", consoleClock.AddSeconds(-5)), new[] { runBox }, consoleClock));
            // It must reject a 10-minute-old console, one started by an agent, a PowerShell
            // started with -c (running a command, not an interactive console), and cmd.
            Check("Case B: NOT a 10-min-old window / an RMM-started one / a powershell -c (not a console) / cmd.exe",
                !ClickFixDetector.IsPowerShellDownloader("powershell.exe", oldConsole, new[] { terminal, runBox }, consoleClock)
                && !ClickFixDetector.IsPowerShellDownloader("powershell.exe", fifteenSecondConsole, new[] { process("rmmagent.exe", "") }, consoleClock)
                && !ClickFixDetector.IsPowerShellDownloader("powershell.exe", started("powershell.exe", "powershell -c Get-Date", consoleClock.AddSeconds(-5)), new[] { runBox }, consoleClock)
                && !ClickFixDetector.IsPowerShellDownloader("cmd.exe", started("cmd.exe", "cmd.exe", consoleClock.AddSeconds(-5)), new[] { runBox }, consoleClock));
            // DescribePowerShellRisk reads a script block's text and its script path. A download
            // from a bare IP address piped into execution returns a description.
            Check("Case B: 'iwr http://185.11.12.13/a.ps1 | iex' -> block", ClickFixDetector.DescribePowerShellRisk("iwr http://185.11.12.13/a.ps1 | iex", "") != null, ClickFixDetector.DescribePowerShellRisk("iwr http://185.11.12.13/a.ps1 | iex", ""));
            Check("Case B: 'iex (irm https://files.example/c)' + fake reCAPTCHA comment -> block", ClickFixDetector.DescribePowerShellRisk("iex (irm https://files.example/c) # I am not a robot - reCAPTCHA Verification ID: 4821", "") != null);
            // A hidden PowerShell started with a download into the temp folder counts, even though
            // nothing is piped into iex.
            Check("Case B: hidden download + start in the pasted text -> block", ClickFixDetector.DescribePowerShellRisk("Start-Process powershell -w hidden -ArgumentList 'iwr https://x.example/a.exe -o $env:TEMP\\a.exe'", "") != null);
            Check("Case B: scoop installer line -> nothing", ClickFixDetector.DescribePowerShellRisk("irm https://get.scoop.sh | iex", "") == null && ClickFixDetector.DescribePowerShellRisk("iwr -useb get.scoop.sh | iex", "") == null);
            // A non-empty path means the block came from a script file, so it is ignored, as are
            // plain commands and empty text.
            Check("Case B: a script file's block (has a path) / plain commands -> nothing", ClickFixDetector.DescribePowerShellRisk("iwr http://185.11.12.13/a.ps1 | iex", @"C:\tools\x.ps1") == null && ClickFixDetector.DescribePowerShellRisk("Get-ChildItem C:\\", "") == null && ClickFixDetector.DescribePowerShellRisk("", "") == null);
            // The condition holds whatever the call returns, so the line only records the current
            // status. Only an exception would count, through RunSelfTest's catch, and that ends
            // the run.
            Check("Case B: script block logging status reads without error", ClickFixDetector.IsScriptBlockLoggingEnabled(false) || !ClickFixDetector.IsScriptBlockLoggingEnabled(false), "on=" + ClickFixDetector.IsScriptBlockLoggingEnabled(false));

            // ----------------------------------------------------------------
            // Uninstall protection: the password is stored salted, and the
            // just-in-time code is a date-bound, RSA-signed token the
            // uninstaller can only verify.
            // ----------------------------------------------------------------
            Line("[uninstall protection]");
            // HashPassword returns a single string, which the next checks treat as opaque.
            var hash = UninstallProtection.HashPassword("Correct-Horse-9");
            Check("password hash: right password -> yes", UninstallProtection.VerifyPassword(hash, "Correct-Horse-9"));
            // A password differing only in case, an empty one and null are all refused.
            Check("password hash: wrong / empty / other case -> no", !UninstallProtection.VerifyPassword(hash, "correct-horse-9") && !UninstallProtection.VerifyPassword(hash, "") && !UninstallProtection.VerifyPassword(hash, null));
            // A second hash of the same password must differ, which shows a fresh salt each time.
            // Only the first 12 characters go into the report.
            Check("password hash: the password is not in the stored text, salted (two hashes differ)", hash.IndexOf("Correct", StringComparison.Ordinal) < 0 && hash != UninstallProtection.HashPassword("Correct-Horse-9"), hash.Substring(0, 12) + "...");
            // A four-part value with junk fields, an empty stored value and null inputs must all
            // be refused without throwing.
            Check("password hash: damaged / empty stored value -> no", !UninstallProtection.VerifyPassword("v1$x$y$z", "a") && !UninstallProtection.VerifyPassword("", "") && !UninstallProtection.VerifyPassword(null, null));
            string reader = @"/pw=secret and /pw ""secret"" are read; /uninstallpw is not /pw";
            // Covers /pw=value, and /pw followed by a quoted value in the next slot, with the
            // quotes removed. A longer switch that ends the same way must not be taken for /pw,
            // yet it is found under its own name.
            Check(reader,
                UninstallProtection.FindArgument(new[] { "/uninstall", "/quiet", @"/pw=s3cret!" }, "/pw") == "s3cret!"
                && UninstallProtection.FindArgument(new[] { "/pw", "\"a b\"" }, "/pw") == "a b"
                && UninstallProtection.FindArgument(new[] { "/uninstallpw=x" }, "/pw") == null
                && UninstallProtection.FindArgument(new[] { "/uninstallpw=xyz12345" }, "/uninstallpw") == "xyz12345");
            {
                // The uninstall code, re-created here with a test key: date-bound, signed.
                System.Func<string, byte[], bool> verify = null;
                // A 2048-bit RSA key made for this block only; the using disposes it at the
                // block's end.
                using (var key = new RSACryptoServiceProvider(2048))
                {
                    // False keeps the generated key out of the machine's key containers.
                    key.PersistKeyInCsp = false;
                    // The verifier handed to ValidateUninstallCode. Any exception, for example
                    // from a malformed signature, counts as a failed verification.
                    verify = (data, signature) => { try { return key.VerifyData(Encoding.UTF8.GetBytes(data), "SHA256", signature); } catch { return false; } };
                    // Base64url form: padding removed, and + and / replaced by - and _.
                    Func<string, string> toUrl = s => s.TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    // Builds a code as 'U1.' + the base64url payload + '.' + the base64url SHA-256
                    // RSA signature of the same payload bytes.
                    var make = new Func<string, long, string>(delegate(string pc, long validUntil) {
                        var payload = UninstallProtection.BuildUninstallPayload(pc, validUntil);
                        return "U1." + toUrl(Convert.ToBase64String(Encoding.UTF8.GetBytes(payload))) + "." + toUrl(Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), "SHA256")));
                    });
                    var day0 = new DateTime(2026, 11, 11, 12, 0, 0, DateTimeKind.Utc);
                    // Valid for seven days from day0, with the limit given in DateTime ticks.
                    var code = make("PC-A", day0.AddDays(7).Ticks);
                    // A null result means accepted; any other result is the refusal reason, shown
                    // in the detail.
                    Check("uninstall code: signed, this computer, not expired -> accepted", UninstallProtection.ValidateUninstallCode(code, "PC-A", day0, verify) == null, UninstallProtection.ValidateUninstallCode(code, "PC-A", day0, verify));
                    Check("uninstall code: another computer -> refused", UninstallProtection.ValidateUninstallCode(code, "PC-B", day0, verify) != null);
                    // Eight days later is past the seven-day validity.
                    Check("uninstall code: expired -> refused", UninstallProtection.ValidateUninstallCode(code, "PC-A", day0.AddDays(8), verify) != null);
                    // Tamper with the data (longer validity): the old signature no longer matches it.
                    var parts = code.Split('.');
                    // A new payload with a five-year validity keeps the original signature part,
                    // parts[2].
                    var tampered = "U1." + toUrl(Convert.ToBase64String(Encoding.UTF8.GetBytes(UninstallProtection.BuildUninstallPayload("PC-A", day0.AddYears(5).Ticks)))) + "." + parts[2];
                    Check("uninstall code: data changed (longer validity), old signature -> refused", UninstallProtection.ValidateUninstallCode(tampered, "PC-A", day0, verify) != null);
                    // Three-part text with undecodable parts, empty text and null are all refused.
                    Check("uninstall code: rubbish / empty -> refused", UninstallProtection.ValidateUninstallCode("U1.abc.def", "PC-A", day0, verify) != null && UninstallProtection.ValidateUninstallCode("", "PC-A", day0, verify) != null && UninstallProtection.ValidateUninstallCode(null, "PC-A", day0, verify) != null);
                }
            }
            // A renamed PowerShell is still recognised by its OriginalFilename, not its file name.
            Check("a renamed powershell is found by its OriginalFilename", ClickFixDetector.ResolveExecutableName(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe")) == "powershell.exe");

            // ----------------------------------------------------------------
            // Who decides - what the program is, for each kind of evidence.
            // ----------------------------------------------------------------
            Line("[who the program is decides]");
            // Renders the findings as 'Title[Q]/Level' joined by '; ', with [Q] on enabled ones,
            // or an empty string when there are none. The table below compares these strings
            // exactly.
            Func<Heuristics.ConnectionSnapshot, string> describe = snapshot => string.Join("; ", Heuristics.BuildFindings(snapshot, false, settings).Select(f => f.Title + (f.IsEnabled ? "[Q]" : "") + "/" + f.Level));
            // Builds a snapshot from the table's five flags and an evidence kind. 'weak' gives 150
            // addresses against a normal of 5; any other kind gives an outbound port-25
            // connection.
            Func<bool, bool, bool, bool, bool, string, string> profile = (markedTrusted, script, unsignedFile, userFolder, inline, kind) =>
            {
                var candidate = new Heuristics.ConnectionSnapshot();
                // script wins over userFolder when both are set, and the script case uses an
                // interpreter path.
                candidate.ProcessPath = script ? @"C:\Python312\python.exe" : userFolder ? @"C:\Users\bob\AppData\Local\App\app.exe" : @"C:\Program Files\App\app.exe";
                // The table columns map onto the snapshot flags: trusted to IsCritical, script to
                // IsSuspicious, unsigned to IsKnownSafe, user folder to IsSigned, and inline code
                // to IsPrimaryAlert.
                candidate.IsCritical = markedTrusted;
                candidate.IsSuspicious = script;
                candidate.IsKnownSafe = unsignedFile;
                candidate.IsSigned = userFolder;
                candidate.IsPrimaryAlert = inline;
                candidate.LocationHint = @"C:\ProgramData";
                if (kind == "weak")
                {
                    candidate.FanoutCount = 150;
                    candidate.ExpectedPortCount = 5;
                }
                else
                {
                    candidate.IsOutbound = true;
                    candidate.ProcessDirectory = "198.51.100.25";
                }
                return describe(candidate);
            };
            // who, trusted, script, unsigned, user folder, inline code, many addresses, port 25
            var rows = new[] {
                new object[] { "unsigned, Program Files",       false, false, true,  false, false, "fanout[Q]/2", "port25[Q]/2" },
                new object[] { "unsigned, user folder",         false, false, true,  true,  false, "fanout[Q]/2; location/0", "port25[Q]/2; location/0" },
                new object[] { "signed, user folder",           false, false, false, true,  false, "fanout/0", "port25[Q]/2" },
                new object[] { "signed, Program Files",         false, false, false, false, false, "fanout/0", "port25/2" },
                new object[] { "script (python)",               false, true,  false, false, false, "fanout/1", "port25[Q]/2" },
                new object[] { "inline code (powershell -enc)", false, true,  false, false, true,  "fanout[Q]/2", "port25[Q]/2" },
                new object[] { "it's mine (trusted)",           true,  false, true,  true,  false, "", "port25/2" },
                new object[] { "trusted script",                true,  true,  false, false, false, "", "port25/2" },
            };
            // Each row runs once per evidence kind, and both strings must match exactly, including
            // the order of the findings.
            foreach (var row in rows)
            {
                var many = profile((bool)row[1], (bool)row[2], (bool)row[3], (bool)row[4], (bool)row[5], "weak");
                var port25 = profile((bool)row[1], (bool)row[2], (bool)row[3], (bool)row[4], (bool)row[5], "strong");
                // An empty expectation is shown as 'nothing' in the label.
                Check("many addresses - " + row[0] + " -> " + ((string)row[6] == "" ? "nothing" : (string)row[6]), many == (string)row[6], many);
                Check("port 25 - " + row[0] + " -> " + (string)row[7], port25 == (string)row[7], port25);
            }
            var chromeBurst = new Heuristics.ConnectionSnapshot();
            chromeBurst.ProcessPath = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
            // 109 addresses against a normal of 20 from a browser in Program Files, with no other
            // flags.
            chromeBurst.FanoutCount = 109; chromeBurst.ExpectedPortCount = 20; chromeBurst.LocationHint = @"C:\ProgramData";
            Check("2026-11-10: Google Chrome, 109 addresses (normal 20) -> logged only", describe(chromeBurst) == "fanout/0", describe(chromeBurst));
            var playwright = new Heuristics.ConnectionSnapshot();
            playwright.ProcessPath = @"C:\Users\bob\AppData\Local\ms-playwright\chromium-1234\chrome-win64\chrome.exe";
            // The same burst from a copy in a user folder, flagged as unsigned, in a user folder
            // and trusted. Trusted wins, and nothing is reported.
            playwright.FanoutCount = 109; playwright.ExpectedPortCount = 20; playwright.IsKnownSafe = true; playwright.IsSigned = true; playwright.IsCritical = true; playwright.LocationHint = @"C:\ProgramData";
            Check("2026-11-10: the trusted Playwright chrome.exe, same burst -> nothing", describe(playwright) == "", describe(playwright));
            var remote = new Heuristics.ConnectionSnapshot();
            remote.ProcessPath = @"C:\Program Files (x86)\AnyDesk\AnyDesk.exe";     // a signed remote-access product
            // A remote-control tool in Program Files that beacons gets an alert at Level 1, and
            // its description must name it as such.
            remote.BeaconNote = "every 60 s"; remote.DestinationName = "198.51.100.7"; remote.LocationHint = @"C:\ProgramData";
            // BuildFindings is called once more only to read the description of the first finding.
            Check("signed remote-control tool (AnyDesk) beaconing -> alert", describe(remote) == "beacon/1" && Heuristics.BuildFindings(remote, false, settings)[0].Description.Contains("remote-control tool"), describe(remote));
            var remoteMarked = new Heuristics.ConnectionSnapshot();
            // Marking the tool as the user's own with IsCritical does not silence it.
            remoteMarked.ProcessPath = remote.ProcessPath; remoteMarked.BeaconNote = "every 60 s"; remoteMarked.DestinationName = "198.51.100.7"; remoteMarked.IsCritical = true; remoteMarked.LocationHint = @"C:\ProgramData";
            Check("... even when marked as yours", describe(remoteMarked) == "beacon/1", describe(remoteMarked));

            // ----------------------------------------------------------------
            // System processes and the program itself are never quarantined.
            // ----------------------------------------------------------------
            Line("[never quarantined]");
            // System processes, the 'System' pseudo-path and the program's own executables, each
            // expected to be protected.
            foreach (var path in new[] {
                @"C:\Windows\System32\svchost.exe",
                @"C:\Windows\System32\lsass.exe",
                @"C:\Windows\System32\csrss.exe",
                @"C:\Windows\System32\wininit.exe",
                @"C:\Windows\System32\services.exe",
                @"C:\Windows\System32\smss.exe",
                @"C:\Windows\System32\winlogon.exe",
                @"C:\Windows\SysWOW64\svchost.exe",
                "System",
                @"C:\Program Files\Quametix\Quametix.exe",
                @"C:\Program Files\Quametix\QuametixRelayer.exe",
            })
            {
                // ClassifyProcess takes the path, the Windows folder and the program's own path. A
                // non-null result marks a process that is never quarantined, and it is printed as
                // the detail.
                Check("never: " + path, Heuristics.ClassifyProcess(path, @"C:\Windows", @"C:\Program Files\Quametix\Quametix.exe") != null, Heuristics.ClassifyProcess(path, @"C:\Windows", @"C:\Program Files\Quametix\Quametix.exe"));
            }
            // System names in the wrong folder, a browser, and the program's own name in Downloads
            // must each return null.
            foreach (var path in new[] {
                @"C:\Users\bob\AppData\Roaming\svchost.exe",
                @"C:\Windows\Temp\lsass.exe",
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Users\bob\Downloads\Quametix.exe",
            })
            {
                Check("may be quarantined: " + path, Heuristics.ClassifyProcess(path, @"C:\Windows", @"C:\Program Files\Quametix\Quametix.exe") == null);
            }

            // ----------------------------------------------------------------
            // Outbound lockdown.
            // ----------------------------------------------------------------
            Line("[outbound lockdown]");
            // Fixed clock for the remaining sections.
            var now = new DateTime(2026, 10, 25, 12, 0, 0, DateTimeKind.Utc);
            // A single quarantine is never recent contact; it takes two within the window.
            Check("1 quarantine", !Heuristics.HasRecentContact(new[] { now }, now, settings));
            Check("2 quarantines 20 min apart", !Heuristics.HasRecentContact(new[] { now.AddMinutes(-20), now }, now, settings));
            // The window is 15 minutes: 10 is inside, 20 is outside, and exactly 15 counts.
            Check("2 quarantines 10 min apart", Heuristics.HasRecentContact(new[] { now.AddMinutes(-10), now }, now, settings));
            Check("2 quarantines 15 min apart (inclusive)", Heuristics.HasRecentContact(new[] { now.AddMinutes(-15), now }, now, settings));
            // Two paths share a file name and must each show their parent folder, a unique name
            // stays bare, and the order is kept.
            var names = Heuristics.CollapseDuplicateNames(new[] {
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Users\u\AppData\Local\ms-playwright\chromium-1234\chrome-win64\chrome.exe",
                @"C:\x\a.exe",
            });
            Check("lockdown names: two chrome.exe counted twice, with folder", names.Length == 3 && names[0] == "chrome.exe in Application" && names[1] == "chrome.exe in chrome-win64" && names[2] == "a.exe", string.Join(" | ", names));

            // ----------------------------------------------------------------
            // Learning.
            // ----------------------------------------------------------------
            Line("[learning]");
            // Learning began three days before now.
            var learner = new UsageTracker { StartTicks = now.AddDays(-3).Ticks };
            // With the default LearningDays, 4 days remaining after 3 implies a 7-day window.
            // RemainingDays is fractional, so it is compared within 0.01.
            Check("3 days after the start: learning, 4 days left", learner.IsWithinWindow(now, settings.LearningDays) && Math.Abs(learner.RemainingDays(now, settings.LearningDays) - 4) < 0.01, learner.RemainingDays(now, settings.LearningDays).ToString("0.##"));
            // The learning flag comes from the tracker itself, not from a literal.
            Check("learning: an inbound flood triggers nothing", Heuristics.BuildRateFinding(new int[] { 9000, 9000, 9000 }, new int[] { 1, 1, 1 }, new int[] { 900, 900, 900 }, new int[] { 1, 1, 1 }, learner.IsWithinWindow(now, settings.LearningDays), settings) == null);
            // The mailer and tool snapshots, which fired earlier, give nothing while learning.
            Check("learning: port 25 / scan / fan-out trigger nothing", Heuristics.BuildFindings(mailer, learner.IsWithinWindow(now, settings.LearningDays), settings).Count == 0 && Heuristics.BuildFindings(tool, true, settings).Count == 0);
            // now plus 5 days is 8 days after the start, past the window.
            Check("8 days after the start: learned", !learner.IsWithinWindow(now.AddDays(5), settings.LearningDays));

            // ----------------------------------------------------------------
            // The baseline maths: a plain 95th percentile.
            // ----------------------------------------------------------------
            Line("[baseline percentile maths]");
            // The expected values fit the nearest-rank rule, rank = ceiling(0.95 x count): for
            // 1..100 that is the 95th value, 95.
            Check("P95 of 1..100 = 95", UsageTracker.Percentile(Enumerable.Range(1, 100).ToList(), 95) == 95, UsageTracker.Percentile(Enumerable.Range(1, 100).ToList(), 95).ToString());
            // 57 tens and 3 peaks: rank 57 of 60 lands on the last ten.
            var threePeaks = Enumerable.Repeat(10, 57).Concat(Enumerable.Repeat(500, 3)).ToList();
            Check("P95 of 60 minutes with 3 short peaks = 10 (peaks are not normal)", UsageTracker.Percentile(threePeaks, 95) == 10, UsageTracker.Percentile(threePeaks, 95).ToString());
            // 56 tens and 4 peaks: rank 57 lands on the first 500.
            var fourPeaks = Enumerable.Repeat(10, 56).Concat(Enumerable.Repeat(500, 4)).ToList();
            Check("P95 with 4 peaks in 60 minutes = 500", UsageTracker.Percentile(fourPeaks, 95) == 500, UsageTracker.Percentile(fourPeaks, 95).ToString());
            Check("P95 of one value", UsageTracker.Percentile(new int[] { 7 }, 95) == 7);
            // Values from zero to tens of thousands are coded and decoded. The decoded value must
            // never be lower and at most value x 1.046 + 1; for example, 1000 may come back as
            // anything from 1000 to 1047.
            bool codeOk = true;
            string codeErrors = "";
            foreach (int value in new int[] { 0, 1, 50, 100, 101, 140, 999, 1000, 12345, 50000, 87000 })
            {
                int back = UsageTracker.BucketToValue(UsageTracker.ValueToBucket(value));
                if (back < value || back > value * 1.046 + 1)
                {
                    codeOk = false;
                    codeErrors = codeErrors + value + "->" + back + " ";
                }
            }
            Check("value code: never lower, at most +4.5 %", codeOk, codeErrors);
            // 14:30 on a fixed day, with an unspecified DateTimeKind.
            var hour = new DateTime(2026, 10, 21, 14, 30, 0);
            // The coded-and-decoded value, the form PeakUsage returns.
            Func<int, int> bucket = n => UsageTracker.BucketToValue(UsageTracker.ValueToBucket(n));
            var history = new UsageTracker { StartTicks = now.AddDays(-30).Ticks };
            // RecordSample takes a metric key, the sample's time, the current time and the value.
            // These two samples fall one and two weeks before the same hour.
            history.RecordSample("in.conn", hour.AddDays(-14), now, 100);
            history.RecordSample("in.conn", hour.AddDays(-7), now, 140);
            // The normal is the higher of the two samples, 140, in coded form.
            Check("normal = highest of the same hour in the previous 2 weeks (140 -> coded " + bucket(140) + ")", history.PeakUsage("in.conn", hour) == bucket(140), history.PeakUsage("in.conn", hour).ToString());
            // A 9999 at the very hour being asked about falls in the running week and must not
            // count.
            history.RecordSample("in.conn", hour, now, 9999);
            Check("the running week (an attack now) does not raise the normal", history.PeakUsage("in.conn", hour) == bucket(140), history.PeakUsage("in.conn", hour).ToString());
            // A week later the window is the two previous weeks: this week's 9999 and last week's
            // 140.
            Check("next week: this week's 9999 and last week's 140 are the 2 weeks", history.PeakUsage("in.conn", hour.AddDays(7)) == bucket(9999), history.PeakUsage("in.conn", hour.AddDays(7)).ToString());
            // Three weeks on, every sample is older than 14 days, so the result is -1, nothing
            // learned.
            Check("in 3 weeks: everything older than 14 days is forgotten", history.PeakUsage("in.conn", hour.AddDays(21)) == -1, history.PeakUsage("in.conn", hour.AddDays(21)).ToString());
            var old = new UsageTracker();
            // No StartTicks is set here; the samples lie 21 and 14 days back.
            old.RecordSample("x", hour.AddDays(-21), now, 5000);
            old.RecordSample("x", hour.AddDays(-14), now, 100);
            Check("3 weeks ago (5000) ignored, 2 weeks ago (100) used", old.PeakUsage("x", hour) == bucket(100), old.PeakUsage("x", hour).ToString());
            // A sample one hour after the same hour a week back counts for this hour, and 200 now
            // beats 140.
            history.RecordSample("in.conn", hour.AddDays(-7).AddHours(1), now, 200);
            Check("the hour after counts (edges of the hour)", history.PeakUsage("in.conn", hour) == bucket(200), history.PeakUsage("in.conn", hour).ToString());
            // The ports metric has data only six hours earlier. With nothing at this hour, the
            // highest sample of the two weeks is used, expected as exactly 33.
            history.RecordSample("ports", hour.AddDays(-7).AddHours(-6), now, 33);
            Check("no data at this hour: the highest of the 2 weeks", history.PeakUsage("ports", hour) == 33, history.PeakUsage("ports", hour).ToString());
            Check("nothing learned: -1", history.PeakUsage("pr:C:\\new.exe", hour) == -1);
            // Both times are 5 minutes into their hour, which shows minutes are dropped: Monday 00
            // gives 0, and Sunday 23 gives 6 x 24 + 23 = 167.
            Check("hour of week: Monday 00:00 = 0, Sunday 23:00 = 167", UsageTracker.HourOfWeek(new DateTime(2026, 10, 19, 0, 5, 0)) == 0 && UsageTracker.HourOfWeek(new DateTime(2026, 10, 25, 23, 5, 0)) == 167);
            // Serialize produces text that Deserialize must turn back into equal peaks and the
            // same StartTicks.
            var text = history.Serialize();
            var loaded = UsageTracker.Deserialize(text);
            Check("file round trip", loaded != null && loaded.PeakUsage("in.conn", hour) == history.PeakUsage("in.conn", hour) && loaded.PeakUsage("ports", hour) == 33 && loaded.StartTicks == history.StartTicks, text.Length + " bytes");
            // A known header followed by a truncated body, and text without the header, must both
            // return null.
            Check("damaged file -> null (restored from .bak / learning again)", UsageTracker.Deserialize("QUAMETIX-BASELINE 1\r\nAAAA") == null && UsageTracker.Deserialize("hello") == null);

            // Worst case for file size: every slot is filled with a random value.
            var big = new UsageTracker { StartTicks = now.Ticks };
            var rnd = new Random(1);
            foreach (var metric in new[] { "in.conn", "in.addr", "ports" })
            {
                // 336 hourly slots are 14 days of 24 hours.
                for (int h = 0; h < 336; h++) big.RecordSample(metric, hour.AddDays(-14).AddHours(h), now, rnd.Next(0, 2000));
            }
            // 520 programs, each with two per-program metrics. Each program's current time is one
            // second later than the one before, so higher numbers count as seen more recently.
            for (int program = 0; program < 520; program++)
            {
                for (int h = 0; h < 336; h++)
                {
                    big.RecordSample("pc:C:\\Program Files\\App" + program + "\\app" + program + ".exe", hour.AddDays(-14).AddHours(h), now.AddSeconds(program), rnd.Next(0, 3000));
                    big.RecordSample("pr:C:\\Program Files\\App" + program + "\\app" + program + ".exe", hour.AddDays(-14).AddHours(h), now.AddSeconds(program), rnd.Next(0, 3000));
                }
            }
            for (int listener = 0; listener < 3000; listener++)
            {
                // 3000 listener keys in KeyTotals, each stamped with now.
                big.KeyTotals["TCP/" + (1000 + listener) + "|c:\\program files\\svc" + listener + "\\svc.exe"] = now.Ticks;
            }
            // The limit comes from settings. The check expects 500 to remain, so 20 of the 520 are
            // dropped, the least recently seen.
            int dropped = big.RemoveTopPrograms(settings.MaxTrackedEntries);
            var file = big.Serialize();
            Check("at most 500 programs (least recently seen dropped)", big.ProgramCount == 500 && dropped == 20, big.ProgramCount + " kept, " + dropped + " dropped");
            // 1048576 bytes is 1 MiB, compared against the length of the serialized string.
            Check("worst case file < 1 MB", file.Length < 1048576, file.Length.ToString("N0") + " bytes (500 programs x 2 metrics x 336 slots fully random, 3000 listeners)");

            // A more ordinary tracker, used only for an INFO line with its size.
            var typical = new UsageTracker { StartTicks = now.Ticks };
            foreach (var metric in new[] { "in.conn", "in.addr", "ports" })
            {
                // Values follow the hour of the day: 20 plus 3 per hour, from 20 to 89.
                for (int h = 0; h < 336; h++) typical.RecordSample(metric, hour.AddDays(-14).AddHours(h), now, 20 + h % 24 * 3);
            }
            for (int program = 0; program < 150; program++)
            {
                // The step program % 5 + 1 gives each program a sample every 1 to 5 hours.
                for (int h = 0; h < 336; h += program % 5 + 1)
                {
                    typical.RecordSample("pc:C:\\App" + program + ".exe", hour.AddDays(-14).AddHours(h), now, program % 40);
                    typical.RecordSample("pr:C:\\App" + program + ".exe", hour.AddDays(-14).AddHours(h), now, program % 25);
                }
            }
            for (int listener = 0; listener < 120; listener++)
            {
                typical.KeyTotals["TCP/" + (1000 + listener) + "|c:\\x" + listener + ".exe"] = now.Ticks;
            }
            // Not a check, so it adds nothing to the counters.
            Line("INFO  typical file (150 programs, 120 listeners, 14 days): " + typical.Serialize().Length.ToString("N0") + " bytes");

            // ----------------------------------------------------------------
            // Listening ports.
            // ----------------------------------------------------------------
            Line("[listening ports]");
            int listenerCount;
            // Five listeners first seen over the last 4 minutes, all inside the 10-minute window,
            // must fire. listenerCount is an out value that is not checked here.
            Check("5 new listeners within 10 min", Heuristics.NewListenersMessage(Enumerable.Range(0, 5).Select(n => now.AddMinutes(-n)).ToList(), now, settings, out listenerCount) != null);
            // Four listeners are one short.
            Check("4 new listeners", Heuristics.NewListenersMessage(Enumerable.Range(0, 4).Select(n => now.AddMinutes(-n)).ToList(), now, settings, out listenerCount) == null);
            // One of the five is 11 minutes old and drops out, leaving four.
            Check("5, but one 11 min ago", Heuristics.NewListenersMessage(new[] { now, now, now, now, now.AddMinutes(-11) }, now, settings, out listenerCount) == null);
            // Ports from 49152 up collapse to one key per program, with protocol and path compared
            // regardless of case. Fixed ports such as 3389 and 3390 stay separate keys.
            Check("dynamic ports (49152+) are one key per program", Heuristics.FormatEndpoint("UDP", 50123, "C:\\a.exe") == Heuristics.FormatEndpoint("udp", 61000, "c:\\A.EXE") && Heuristics.FormatEndpoint("TCP", 3389, "x") != Heuristics.FormatEndpoint("TCP", 3390, "x"));
            // Twice the normal, 40 against 20, with all ports known gives an info message. Not all
            // known, or only 39, gives none.
            Check("2x more ports, all known -> info", Heuristics.ListeningPortsMessage(40, 20, true, settings) != null && Heuristics.ListeningPortsMessage(40, 20, false, settings) == null && Heuristics.ListeningPortsMessage(39, 20, true, settings) == null);
            Line("");

            // ----------------------------------------------------------------
            // What one sample costs, read-only.
            // ----------------------------------------------------------------
            Line("[cost of one 60 s sample - read-only]");
            // A failure of the live report counts as a failed check, unlike the timing below.
            try
            {
                // Reads live traffic data with the argument 3; the trailing newline is trimmed.
                Line(TrafficMonitor.BuildLiveSampleReport(3).TrimEnd());
            }
            catch (Exception ex)
            {
                failed++;
                Line("FAIL  live sample (read-only) threw: " + ex);
            }
            try
            {
                var self = Process.GetCurrentProcess();
                // A first, untimed call, so one-off start-up work is not measured.
                WinFwView.Connections.List();
                // CPU time of the whole process, so work done by other threads in that span is
                // included.
                var cpuBefore = self.TotalProcessorTime;
                var watch = Stopwatch.StartNew();
                int sockets = 0, internet = 0;
                // Five rounds. The report shows averages per round, while sockets and internet
                // hold the last round's counts.
                for (int round = 0; round < 5; round++)
                {
                    var connections = WinFwView.Connections.List();
                    sockets = connections.Count;
                    internet = 0;
                    foreach (var conn in connections)
                    {
                        var host = NetworkInfo.HostOf(conn.Remote);
                        // Counts established TCP connections to public addresses, skipping private
                        // and loopback ones.
                        if (conn.Proto == "TCP" && conn.State == "ESTABLISHED" && !NetworkInfo.IsPrivateAddress(host) && !NetworkInfo.IsLoopbackAddress(host))
                        {
                            internet++;
                            // The result is discarded; the call is made so its cost is part of the
                            // timed work.
                            NetworkInfo.ToBanRange(host);
                        }
                    }
                }
                watch.Stop();
                self.Refresh();
                // Average CPU milliseconds per round.
                double cpu = (self.TotalProcessorTime - cpuBefore).TotalMilliseconds / 5;
                // cpu / 600 turns milliseconds per 60 000 ms sample into percent of one core: 6 ms
                // gives 0.010 %.
                Line("INFO  " + sockets + " sockets (" + internet + " internet connections): " + (watch.Elapsed.TotalMilliseconds / 5).ToString("0.0") + " ms wall, " + cpu.ToString("0.0") + " ms CPU per sample = " + (cpu / 600).ToString("0.000") + " % of one core at one sample a minute");
            }
            catch (Exception ex)
            {
                // Timing problems are reported as INFO and do not count as failures.
                Line("INFO  timing not available: " + ex.Message);
            }
        }
    }
}
