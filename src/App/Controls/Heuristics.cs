/*
 * Turns per-program and per-minute network counts into warning sentences and DisplayOptions
 * findings. Each check returns null when nothing is unusual, or a readable sentence otherwise, and
 * takes its thresholds from the DetectionSettings passed in. BuildRateFinding combines the two
 * inbound rate checks. BuildFindings runs the outbound checks for one ConnectionSnapshot, picks a
 * Severity from the snapshot's flags, and uses that severity to set each finding's IsEnabled and
 * Level. Smaller helpers classify paths (mail program, user-writable folder, core process,
 * remote-control tool) and format labels, endpoints and durations.
 */
namespace App.Controls {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    /// <summary>The anomaly decisions, as pure functions. A clean result is null; a dirty one is a sentence that tells the person what is actually happening.</summary>
    internal static class Heuristics {
        /// <summary>
        /// Put in front of the normal count in messages, so the baseline reads as an upper bound.
        /// </summary>
        public const string LessOrEqualSign = "≤";
        /// <summary>Ports that are ordinary for one program to reach on many different addresses.</summary>
        public static readonly int[] WebPorts = new[] { 80, 443 };
        /// <summary>Mail servers and mail clients, which talk to port 25 by design.</summary>
        public static readonly string[] MailProgramNames = new[] {
            "edgetransport.exe", "msexchangetransport.exe", "msexchangefrontendtransport.exe", "msexchangesubmission.exe",
            "msexchangedelivery.exe", "msexchangemailboxassistants.exe", "hmailserver.exe", "inetinfo.exe", "smtpsvc.exe",
            "mesmtpc.exe", "mailenable.exe", "mailservice.exe", "mdaemon.exe", "mailserver.exe", "kerio.exe",
            "icewarpserver.exe", "smtp.exe", "axigen.exe", "xmail.exe", "argosoft.exe", "postfix.exe", "sendmail.exe",
            "outlook.exe", "thunderbird.exe", "mailclient.exe", "thebat.exe", "thebat64.exe", "hxtsr.exe", "mailbird.exe",
            "winmail.exe", "wlmail.exe",
        };
        /// <summary>Cloud, CDN and software vendors that are treated as trusted.</summary>
        public static readonly string[] TrustedVendors = new[] { "Microsoft", "Azure", "Google", "Cloudflare", "Akamai", "AWS", "AWS CloudFront", "Amazon", "Apple", "Fastly" };
        /// <summary>Processes that implement Windows.</summary>
        public static readonly string[] WindowsCoreProcesses = new[] { "lsass.exe", "svchost.exe", "csrss.exe", "wininit.exe", "services.exe", "smss.exe", "winlogon.exe" };
        /// <summary>Remote-control products.</summary>
        private static readonly HashSet<string> RemoteAccessToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "anydesk.exe", "teamviewer.exe", "teamviewer_service.exe", "screenconnect.clientservice.exe", "screenconnect.windowsclient.exe",
            "rustdesk.exe", "atera_agent.exe", "ateraagent.exe", "splashtopstreamer.exe", "srservice.exe", "ammyy_admin.exe",
            "aa_v3.exe", "supremo.exe", "supremoservice.exe", "client32.exe", "rutserv.exe", "rfusclient.exe", "meshagent.exe",
            "tacticalrmm.exe", "remotepc.exe", "dwrcs.exe", "simplehelp.exe", "winvnc.exe", "winvnc4.exe", "tvnserver.exe",
        };
        /// <summary>
        /// Inputs for one program at one poll, read by BuildFindings.
        /// </summary>
        public sealed class ConnectionSnapshot {
            public bool IsKnownSafe;
            public bool IsSigned;
            public int FanoutCount;
            public int ConnectionCount;
            public bool IsCritical;
            public bool IsSuspicious;
            public bool IsPrimaryAlert;
            public bool ChecksLocation;
            public string ProcessPath = "";
            /// <summary>
            /// Maps each remote address to the ports tried on it; DetectPortScan reads this in its
            /// first pass.
            /// </summary>
            public IDictionary<string, HashSet<int>> PortsByAddress;
            /// <summary>
            /// Maps each port to the remote addresses reached on it; DetectPortScan reads this in
            /// its second pass.
            /// </summary>
            public IDictionary<int, HashSet<string>> AddressesByPort;
            /// <summary>
            /// The default is -1. DetectPortScan treats a negative expected count as 0, and
            /// ConnectionBurstMessage clamps a negative baseline to 0.
            /// </summary>
            public int ExpectedPortCount = -1, ExpectedConnections = -1;
            /// <summary>
            /// When BeaconNote is null, no beacon finding is made. LocationHint is passed to
            /// IsUserWritableLaunch as the user folder.
            /// </summary>
            public string ProcessDirectory = "", BeaconNote = null, DestinationName = "", LocationHint = "";
            public bool IsOutbound;
        }
        /// <summary>
        /// The numeric order matters; ChooseSeverity decides which value applies.
        /// </summary>
        public enum Severity { None = 0, Low = 1, Medium = 2, High = 3, Critical = 4 }

        /// <summary>
        /// A negative value is first treated as 0 and then raised to the minimum. For example, (-3,
        /// 5) gives 5 and (12, 5) gives 12.
        /// </summary>
        public static int ClampedMax(int value, int minimum) => Math.Max(value < 0 ? 0 : value, minimum);

        /// <summary>A rate line: every one of the last minutes is above both the ratio and the margin over its normal count.</summary>
        public static string FormatRateAlert(string format, IList<int> counts, IList<int> baselines, double ratio, int margin, int baselineMinimum, int minutes) {
            int highest = 0, index, baseline;
            // Baselines are matched to counts by index, so there must be at least as many
            // baselines as counts and at least `minutes` counts; otherwise the result is null.
            if (counts == null || baselines == null || minutes < 1 || counts.Count < minutes || baselines.Count < counts.Count) return null;
            // Only the last `minutes` entries are checked. With 10 counts and minutes = 3, indices
            // 7 to 9 are checked.
            for (index = counts.Count - minutes; index < counts.Count; index++) {
                baseline = ClampedMax(baselines[index], baselineMinimum);
                // A minute must pass both tests. With ratio 3, margin 20 and a baseline of 10, it
                // needs at least 30 for both tests. With a baseline of 50 it needs 150 and 70. If
                // any minute fails, there is no alert.
                if (counts[index] < ratio * baseline || counts[index] < baseline + margin) return null;
                // The largest clamped baseline in the window is reported as the normal level.
                highest = Math.Max(highest, baseline);
            }
            // The format receives the newest minute's count, formatted with the invariant culture.
            return string.Format(CultureInfo.InvariantCulture, format, counts[counts.Count - 1]) + " for " + minutes + " min, normal at this time " + LessOrEqualSign + " " + highest;
        }

        /// <summary>
        /// The two inbound checks share the ratio and window but use different margin and
        /// baseline-floor settings.
        /// </summary>
        public static string InboundConnectionsMessage(IList<int> counts, IList<int> baselines, DetectionSettings settings) => FormatRateAlert("Inbound connections {0}", counts, baselines, settings.InboundFloodRatio, settings.InboundFloodMinimum, settings.InboundBaselineMinimum, settings.WindowMinutes);

        public static string InboundAddressSpreadMessage(IList<int> addressCounts, IList<int> baselines, DetectionSettings settings) => FormatRateAlert("Inbound connections from {0} different addresses", addressCounts, baselines, settings.InboundFloodRatio, settings.AttackerWaveMinimum, settings.AttackerWaveBaselineMinimum, settings.WindowMinutes);

        public static DisplayOptions BuildRateFinding(IList<int> connectionCounts, IList<int> connectionBaselines, IList<int> addressCounts, IList<int> addressBaselines, bool suppressed, DetectionSettings settings) {
            string message;
            // When the finding is suppressed or the feature is off, neither inbound check runs.
            if (suppressed || !settings.InboundFloodEnabled) return null;
            message = InboundConnectionsMessage(connectionCounts, connectionBaselines, settings);
            // The flood check wins. The address-spread check runs only when the flood check finds
            // nothing.
            if (message != null) return new DisplayOptions { Title = "flood", Description = message, Level = 2 };
            message = InboundAddressSpreadMessage(addressCounts, addressBaselines, settings);
            return message == null ? null : new DisplayOptions { Title = "wave", Description = message, Level = 2 };
        }

        public static string DistinctAddressMessage(int addressCount, int baseline, DetectionSettings settings) {
            // The count must reach both the absolute floor and ratio × normal. For example, with a
            // floor of 50, a ratio of 4 and a baseline of 10 raised to a minimum of 20, it needs
            // at least 80.
            int normal = ClampedMax(baseline, settings.FanOutBaselineMinimum);
            return addressCount < settings.FanOutAddressCount || addressCount < settings.FanOutRatio * normal ? null : "connected to " + addressCount + " different internet addresses in " + settings.FanOutWindowMinutes + " min, normal for this program " + LessOrEqualSign + " " + normal;
        }

        public static string DetectPortScan(IDictionary<string, HashSet<int>> portsByAddress, IDictionary<int, HashSet<string>> addressesByPort, int expectedPortCount, DetectionSettings settings, out string address, out int port) {
            address = ""; port = 0;
            // Addresses are sorted by descending port count, so the first one below ScanPortCount
            // ends the loop.
            if (portsByAddress != null) foreach (var target in portsByAddress.OrderByDescending(PortCountOf)) {
                if (target.Value.Count < settings.ScanPortCount) break;
                // An address whose tried ports include 21 is skipped, and the next address is
                // checked.
                if (target.Value.Contains(21)) continue;
                address = target.Key;
                return "tried " + target.Value.Count + " different ports of one internet address (" + target.Key + ") in " + settings.FanOutWindowMinutes + " min - a port scan";
            }
            // The per-port pass runs only when no single address qualified. It is sorted by
            // address count, so `break` works the same way.
            if (addressesByPort != null) foreach (var portEntry in addressesByPort.OrderByDescending(AddressCountOf)) {
                if (portEntry.Value.Count < settings.ScanAddressCount) break;
                // A port also needs more addresses than the expected count (a negative expected
                // count is treated as 0).
                if (WebPorts.Contains(portEntry.Key) || portEntry.Value.Count <= Math.Max(0, expectedPortCount)) continue;
                // Only one out value is set per result; the other keeps "" or 0.
                port = portEntry.Key;
                return "connected to port " + portEntry.Key + " on " + portEntry.Value.Count + " different internet addresses in " + settings.FanOutWindowMinutes + " min - scanning / worm behaviour";
            }
            return null;
        }

        /// <summary>Mail programs talk to port 25 by design.</summary>
        public static bool IsMailProgram(string path) {
            string fileName;
            // Whitespace and surrounding quotes are removed, and the file name is compared in
            // lower case. Any exception while getting the file name gives false.
            try { fileName = Path.GetFileName((path ?? "").Trim().Trim('"')).ToLowerInvariant(); } catch { return false; }
            return MailProgramNames.Contains(fileName);
        }

        /// <summary>
        /// Inbound connections never warn here. The detail is added in parentheses only when it is
        /// non-empty.
        /// </summary>
        public static string FindMailServerWarning(string path, bool isOutbound, string detail) => !isOutbound || IsMailProgram(path) ? null : "connected to a mail server on port 25" + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")") + " but is not a mail program - typical for spam malware";

        /// <summary>Beaconing: the gaps between connections to one address form a tight cluster. Returns a reason and the typical gap in seconds; null if it is not a clean pattern.</summary>
        public static string DetectBeaconing(IList<DateTime> times, DetectionSettings settings, out double interval) {
            List<DateTime> sorted, distinct;
            var gaps = new List<double>();
            int index;
            double median;
            List<double> ordered;
            int matching;
            interval = 0;
            // At least BeaconingCount + 1 timestamps are needed to form BeaconingCount gaps.
            if (times == null || times.Count < settings.BeaconingCount + 1) return null;
            sorted = times.OrderBy(TimeKey).ToList();
            distinct = new List<DateTime> { sorted[0] };
            // A time less than 1 s after the last kept time is dropped, so a burst counts once.
            // For example, 10:00:00, 10:00:00.4 and 10:00:30 keep two times and give one 30 s gap.
            foreach (var time in sorted.Skip(1)) if ((time - distinct[distinct.Count - 1]).TotalSeconds >= 1) distinct.Add(time);
            for (index = 1; index < distinct.Count; index++) gaps.Add((distinct[index] - distinct[index - 1]).TotalSeconds);
            // Only the newest 64 gaps are kept.
            if (gaps.Count > 64) gaps = gaps.Skip(gaps.Count - 64).ToList();
            // Dropping close times can leave too few gaps, so the count is checked again.
            if (gaps.Count < settings.BeaconingCount) return null;
            ordered = gaps.OrderBy(GapKey).ToList();
            // With an even count this takes the upper middle value: gaps [10, 20, 30, 40] give
            // index 2, which is 30.
            median = ordered[ordered.Count / 2];
            // The median gap must lie between settings.ScanBaselineCount and
            // settings.DefaultTimeoutSeconds seconds.
            if (median < settings.ScanBaselineCount || median > settings.DefaultTimeoutSeconds) return null;
            // The tolerance is the larger of the percentage and the fixed seconds. A median of 60
            // with 10% and 5 s gives 6 s.
            var tolerance = Math.Max(median * settings.BeaconingPercentTolerance / 100d, settings.BeaconingSecondsTolerance);
            matching = gaps.Count(gap => Math.Abs(gap - median) <= tolerance);
            // Enough gaps must match both in count and in share (80%); for example, 10 gaps need 8
            // matches.
            if (matching < settings.BeaconingCount || matching < 0.8 * gaps.Count) return null;
            interval = median;
            // n matching gaps link n + 1 contacts, so the message reports matching + 1.
            return "contacted the same address " + (matching + 1) + " times at a regular interval of about " + FormatSeconds(median) + " (" + matching + " of " + gaps.Count + " intervals within +-" + FormatSeconds(tolerance) + ") - typical for a remote-control (beaconing) program";
        }

        /// <summary>
        /// Values of 120 s or more are shown in minutes with one decimal: 150 gives "2.5 min" and
        /// 90 gives "90 s".
        /// </summary>
        public static string FormatSeconds(double seconds) => seconds >= 120 ? (seconds / 60).ToString("0.#", CultureInfo.InvariantCulture) + " min" : seconds.ToString("0.#", CultureInfo.InvariantCulture) + " s";

        /// <summary>
        /// The whole trimmed name must equal a listed vendor, ignoring case. A name that contains a
        /// vendor plus other text does not match.
        /// </summary>
        public static bool IsTrustedVendor(string name) { string trimmed = (name ?? "").Trim(); return trimmed.Length > 0 && TrustedVendors.Any(vendor => string.Equals(vendor, trimmed, StringComparison.OrdinalIgnoreCase)); }

        /// <summary>A program running from a folder that exists to be written to: under AppData, Temp, Downloads, Public, or somewhere under the given user folder.</summary>
        public static bool IsUserWritableLaunch(string path, string userFolder) {
            string normalized, folder;
            if (string.IsNullOrEmpty(path)) return false;
            normalized = path.Trim().Trim('"').ToLowerInvariant().Replace('/', '\\');
            // The backslashes on both sides mean each marker must be a whole folder name somewhere
            // in the path.
            foreach (var marker in new[] { "\\appdata\\", "\\downloads\\", "\\temp\\", "\\tmp\\", "\\users\\public\\" }) {
                if (normalized.Contains(marker)) return true;
            }
            // A trailing backslash is removed so the prefix test below adds exactly one separator.
            folder = (userFolder ?? "").Trim().TrimEnd('\\').ToLowerInvariant();
            return folder.Length > 2 && normalized.StartsWith(folder + "\\");
        }

        /// <summary>
        /// Only unsigned programs are checked; a signed program never gets this warning.
        /// </summary>
        public static string UnsignedUserFolderWarning(string path, bool isUnsigned, string userFolder) => !isUnsigned || !IsUserWritableLaunch(path, userFolder) ? null : "an UNSIGNED program in a user-writable folder (" + ShortDirectory(path) + ") is connecting to the internet";

        /// <summary>
        /// A long directory keeps its last 57 characters after "...", so the shown text is at most
        /// 60 characters.
        /// </summary>
        private static string ShortDirectory(string path) { try { string directory = Path.GetDirectoryName(path) ?? ""; return directory.Length > 60 ? "..." + directory.Substring(directory.Length - 57) : directory; } catch { return ""; } }

        /// <summary>Volume with no reason behind it: far above this program's own recent typical count.</summary>
        public static string ConnectionBurstMessage(int connections, int baseline, DetectionSettings settings) { int normal = Math.Max(0, baseline); return connections < settings.SuddenTrafficMinimum || connections < settings.SuddenTrafficRatio * normal ? null : "suddenly " + connections + " connections in one minute, normal for this program " + LessOrEqualSign + " " + normal; }

        /// <summary>New listeners: ports first seen within the recent window.</summary>
        public static string NewListenersMessage(IList<DateTime> firstSeen, DateTime now, DetectionSettings settings, out int count) {
            // Counts first-seen times no older than the window. Times after `now` give a negative
            // age, so they count too.
            count = firstSeen == null ? 0 : firstSeen.Count(time => (now - time).TotalMinutes <= settings.NewListenPortWindowMinutes);
            return count < settings.NewListenPortCount ? null : count + " new listening ports (port + program not seen in the last 7 days) within " + settings.NewListenPortWindowMinutes + " min";
        }

        /// <summary>
        /// A normal of 0 or less always gives null. Otherwise the alert needs portCount ≥
        /// LockdownMultiplier × normal.
        /// </summary>
        public static string ListeningPortsMessage(int portCount, int normal, bool enabled, DetectionSettings settings) => !enabled || normal < 1 || portCount < settings.LockdownMultiplier * normal ? null : portCount + " listening ports, normal at this time " + LessOrEqualSign + " " + normal + " (all of known programs)";

        /// <summary>One listener, interface included; dynamic ports are folded together.</summary>
        public static string FormatEndpoint(string protocol, int port, string address) { string upper = (protocol ?? "").ToUpperInvariant(); return upper + "/" + (port >= 49152 ? "dyn" : port.ToString(CultureInfo.InvariantCulture)) + "|" + (address ?? "").ToLowerInvariant(); }

        /// <summary>The Windows core processes, told apart from a copy of their name elsewhere: System32 or SysWOW64 of the Windows directory, or the System process with no path at all. The program itself is named too. null means the exe is not one of them.</summary>
        public static string ClassifyProcess(string path, string windowsDirectory, string ownPath) {
            // A path that is empty after trimming, the literal "System", or a "[Process ID : 4]"
            // prefix is labelled as the kernel.
            string trimmed = (path ?? "").Trim(), unquoted = trimmed.Trim('"'), fileName, directory, own, ownDirectory, windows;
            if (unquoted.Length == 0 || unquoted.Equals("System", StringComparison.OrdinalIgnoreCase) || unquoted.StartsWith("[Process ID : 4]", StringComparison.OrdinalIgnoreCase)) return "System (the Windows kernel)";
            try {
                fileName = Path.GetFileName(unquoted).ToLowerInvariant();
                directory = (Path.GetDirectoryName(unquoted) ?? "").TrimEnd('\\').ToLowerInvariant();
            } catch { return null; }
            own = (ownPath ?? "").Trim();
            if (own.Length > 0) {
                // The monitor's own program is matched by its exact path, or by one of its three
                // file names in its own directory.
                if (string.Equals(unquoted, own, StringComparison.OrdinalIgnoreCase)) return "Quametix itself";
                ownDirectory = ""; try { ownDirectory = (Path.GetDirectoryName(own) ?? "").TrimEnd('\\').ToLowerInvariant(); } catch { }
                if (directory == ownDirectory && (fileName == "quametix.exe" || fileName == "quametixrelayer.exe" || fileName == "quametixsetup.exe")) return "Quametix itself";
            }
            // A core-process name counts only inside System32 or SysWOW64 of the given Windows
            // directory. The same name elsewhere, or an empty Windows directory, gives null.
            windows = (windowsDirectory ?? "").TrimEnd('\\').ToLowerInvariant();
            return WindowsCoreProcesses.Contains(fileName) && windows.Length > 0 && (directory == windows + "\\system32" || directory == windows + "\\syswow64") ? "a Windows core process" : null;
        }

        /// <summary>Short names for a set of program paths: the file name, followed by its folder when several paths share that file name.</summary>
        public static string[] CollapseDuplicateNames(IEnumerable<string> paths) {
            // Null, empty and case-insensitively duplicate paths are removed before naming.
            List<string> names = ((paths ?? new string[0]).Where(path => !string.IsNullOrEmpty(path)).Distinct(StringComparer.OrdinalIgnoreCase)).ToList();
            Func<string, string> baseNameOf = FileNamePart;
            return names.Select(path => {
                string baseName = baseNameOf(path);
                // A file name used by only one path is returned bare. Otherwise the nearest folder
                // is added, so "c:\a\x\tool.exe" and "c:\b\y\tool.exe" become "tool.exe in x" and
                // "tool.exe in y".
                if (names.Count(other => string.Equals(baseNameOf(other), baseName, StringComparison.OrdinalIgnoreCase)) < 2) return baseName;
                // Cuts off the file name and its separator. A path with no backslash leaves an
                // empty parent.
                string parent = path.Substring(0, Math.Max(0, path.Length - baseName.Length - 1));
                int slash = parent.LastIndexOf('\\');
                return baseName + " in " + (slash >= 0 ? parent.Substring(slash + 1) : parent);
            }).ToArray();
        }

        /// <summary>
        /// Counts contacts inside the lockdown window before the reference, also allowing contacts
        /// up to one minute after it. It is true when the count reaches LockdownQuarantineCount.
        /// </summary>
        public static bool HasRecentContact(IEnumerable<DateTime> contacts, DateTime reference, DetectionSettings settings) => contacts != null && contacts.Count(time => time <= reference.AddMinutes(1) && (reference - time).TotalMinutes <= settings.LockdownWindowMinutes) >= settings.LockdownQuarantineCount;

        public static Severity ChooseSeverity(bool isCritical, bool isSuspicious, bool isKnownSafe, bool isSigned) {
            // Suspicious is checked first: it gives Critical when also critical, otherwise High.
            // Critical then outranks known-safe; known-safe gives None; otherwise signed gives Low
            // and unsigned gives Medium.
            if (isSuspicious) return isCritical ? Severity.Critical : Severity.High;
            if (isCritical) return Severity.Critical;
            if (isKnownSafe) return Severity.None;
            return isSigned ? Severity.Low : Severity.Medium;
        }

        public static bool IsRemoteAccessTool(string path) {
            // The set ignores case, so "AnyDesk.exe" matches. A path that Path.GetFileName rejects
            // gives false.
            try { return RemoteAccessToolNames.Contains(Path.GetFileName(path ?? "")); } catch { return false; }
        }

        /// <summary>
        /// Named key selectors for the LINQ sorts above.
        /// </summary>
        private static int PortCountOf(KeyValuePair<string, HashSet<int>> entry) => entry.Value.Count;
        private static int AddressCountOf(KeyValuePair<int, HashSet<string>> entry) => entry.Value.Count;
        private static DateTime TimeKey(DateTime time) => time;
        private static double GapKey(double gap) => gap;

        /// <summary>The file name part of a path.</summary>
        private static string FileNamePart(string path) { int slash = path.LastIndexOf('\\'); return slash < 0 ? path : path.Substring(slash + 1); }

        /// <summary>
        /// BuildFindings uses this to ask whether an earlier finding is enabled.
        /// </summary>
        private static bool IsEnabledFinding(DisplayOptions finding) => finding.IsEnabled;

        /// <summary>Every finding for one program at one poll. Mail and port-scan findings are always shown at the highest level.</summary>
        public static List<DisplayOptions> BuildFindings(ConnectionSnapshot snapshot, bool suppressed, DetectionSettings settings) {
            Action<DisplayOptions> addFinding;
            Action<DisplayOptions, bool> addIfRelevant;
            string address, message;
            int port;
            Severity level;
            bool isSuppressed, isPrimary;
            var findings = new List<DisplayOptions>();
            // Always returns a list, which is empty when the snapshot is null, the feature is off
            // or the program is suppressed.
            if (snapshot == null || !settings.AttackerWaveEnabled || suppressed) return findings;
            level = ChooseSeverity(snapshot.IsCritical, snapshot.IsSuspicious, snapshot.IsKnownSafe, snapshot.IsSigned);
            // isSuppressed is true for None, or for High when the snapshot is the primary alert.
            // isPrimary is true for None, Low and High.
            isSuppressed = level == Severity.None || level == Severity.High && snapshot.IsPrimaryAlert;
            isPrimary = level == Severity.None || level == Severity.Low || level == Severity.High;
            // Port-25 and scan findings always get Level 2 and are enabled when isPrimary is true.
            addFinding = finding => { finding.IsEnabled = isPrimary; finding.Level = 2; findings.Add(finding); };
            // Other findings get Level 2 when isSuppressed is true; otherwise 1 for High or
            // `always`, else 0. At Critical, only `always` findings are added.
            addIfRelevant = (finding, always) => { finding.IsEnabled = isSuppressed; finding.Level = isSuppressed ? 2 : level == Severity.High || always ? 1 : 0; if (level == Severity.Critical && !always) return; findings.Add(finding); };
            // ProcessDirectory is passed as the detail, so it appears in parentheses in the
            // message.
            message = FindMailServerWarning(snapshot.ProcessPath, snapshot.IsOutbound, snapshot.ProcessDirectory);
            if (message != null) addFinding(new DisplayOptions { Title = "port25", Subtitle = snapshot.ProcessPath, Description = message, ShortName = snapshot.ProcessDirectory, Index = 25 });
            if ((message = DetectPortScan(snapshot.PortsByAddress, snapshot.AddressesByPort, snapshot.ExpectedPortCount, settings, out address, out port)) != null) addFinding(new DisplayOptions { Title = "scan", Subtitle = snapshot.ProcessPath, Description = message, ShortName = address, Index = port });
            if ((message = DistinctAddressMessage(snapshot.FanoutCount, snapshot.ExpectedPortCount, settings)) != null) addIfRelevant(new DisplayOptions { Title = "fanout", Subtitle = snapshot.ProcessPath, Description = message }, false);
            // A remote-control tool passes `always` = true, so its beacon finding is kept even at
            // Critical and gets a Level of at least 1.
            if (snapshot.BeaconNote != null) { var isRemoteTool = IsRemoteAccessTool(snapshot.ProcessPath); addIfRelevant(new DisplayOptions { Title = "beacon", Subtitle = snapshot.ProcessPath, Description = snapshot.BeaconNote + (isRemoteTool ? " - a remote-control tool: if you did not install it, block it" : ""), ShortName = snapshot.DestinationName }, isRemoteTool); }
            if ((message = ConnectionBurstMessage(snapshot.ConnectionCount, snapshot.ExpectedConnections, settings)) != null) addIfRelevant(new DisplayOptions { Title = "sudden", Subtitle = snapshot.ProcessPath, Description = message }, false);
            // The location check runs only at Severity.None, and it passes isUnsigned as true
            // whatever IsSigned is.
            string locationMessage = level == Severity.None ? UnsignedUserFolderWarning(snapshot.ProcessPath, true, snapshot.LocationHint) : null;
            if (locationMessage != null) {
                var location = new DisplayOptions { Title = "location", Subtitle = snapshot.ProcessPath, Description = locationMessage };
                // This must run after the other checks: it gets Level 1 only when ChecksLocation
                // is set and no earlier finding is enabled.
                location.Level = snapshot.ChecksLocation && !findings.Any(IsEnabledFinding) ? 1 : 0;
                findings.Add(location);
            }
            return findings;
        }

        /// <summary>
        /// Maps the Title codes of findings to display labels. An unknown code is returned
        /// unchanged, and null becomes "".
        /// </summary>
        public static string KindLabel(string kind) {
            switch (kind) {
                case "flood": return "Inbound flood";
                case "wave": return "Attacker wave";
                case "fanout": return "Outbound fan-out";
                case "scan": return "Outbound scan";
                case "port25": return "Port 25 (spam)";
                case "beacon": return "Beaconing";
                case "location": return "Suspicious location";
                case "sudden": return "Sudden traffic";
                case "listeners": return "New listening ports";
                case "listener": return "New exposed listener";
                case "ports": return "More listening ports";
                case "reappear": return "Quarantined program re-appeared";
                case "script": return "Script stopped";
                case "lockdown": return "Outbound lockdown";
                case "clickfix": return "Pasted command (ClickFix)";
                case "reset": return "Learning";
                default: return kind ?? "";
            }
        }
    }
}
