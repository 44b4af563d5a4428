/*
 * Runs a timed measurement that subscribes to Windows Filtering Platform net events while sampling
 * the Security log's firewall events, then writes a comparison report to a text file in the temp
 * directory. RunEventComparison saves two engine options, turns on allow events, subscribes with
 * OnNetEvent and polls the log until the window ends; a finally block unsubscribes and writes the
 * saved options back. OnNetEvent turns each classify event into a ProbeEvent, with a process id
 * from LookupPid's cached port table, and appends it under a lock. Both streams are then keyed
 * with FlowKey and compared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace WebFilter {
    /// <summary>
    /// Measurement (switch: --selftest-wfpevents, optional minutes 1-60, default 5): the Windows
    /// Filtering Platform net-event subscription compared with the Security log's firewall events
    /// (EventIDs 5156/5157/5152) - delay, coverage, process ids, layer mapping and CPU cost.
    /// The two streams are recorded separately and compared at the end; the engine options are restored.
    /// </summary>
    internal static class EventProbe {
        /// <summary>
        /// Engine option identifiers passed to FwpmEngineGetOption0 and FwpmEngineSetOption0; both
        /// are saved before the run and written back afterwards.
        /// </summary>
        private const int OptionCollectNetEvents = 0;
        private const int OptionNetEventKeywords = 1;
        /// <summary>
        /// Keyword bit OR'd into the saved keywords during the run, so the engine's other keyword
        /// bits stay as they were.
        /// </summary>
        private const int KeywordClassifyAllow = 16;
        /// <summary>
        /// The only two event types OnNetEvent turns into records; every other type, and any event
        /// without filter info, only raises ignoredEvents.
        /// </summary>
        private const int EventClassifyDrop = 3;
        private const int EventClassifyAllow = 6;
        /// <summary>
        /// Bits tested against NetEventHeader.Flags; a header field is used only when its bit is
        /// set, otherwise the address becomes "", the protocol -1 and the path "-".
        /// </summary>
        private const uint FlagIpProtocolSet = 1u;
        private const uint FlagLocalAddrSet = 2u;
        private const uint FlagRemoteAddrSet = 4u;
        private const uint FlagLocalPortSet = 8u;
        private const uint FlagRemotePortSet = 16u;
        private const uint FlagAppIdSet = 32u;
        private const uint FlagIpVersionSet = 256u;

        /// <summary>
        /// StdCall signature handed to FwpmNetEventSubscribe1; both arguments are native pointers,
        /// the second to the event read by OnNetEvent.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void NetEventCallback(nint context, nint netEvent);

        /// <summary>
        /// One accepted WFP event. EventTime (from the event's timestamp) and ArrivalTime (when the
        /// callback ran) are both UTC, and their difference is the reported delay.
        /// </summary>
        private sealed class ProbeEvent {
            public DateTime EventTime;
            public DateTime ArrivalTime;
            public WinFwView.FwEvent Event;
            public string Key;
            /// <summary>
            /// Zero when LookupPid finds no owner or the protocol is not 6 or 17; the reports only
            /// count values above zero.
            /// </summary>
            public int ProcessId;
            public int LayerId;
            public uint Attribute;
        }

        /// <summary>
        /// Guards portOwners and lastTableRead, since LookupPid reads and replaces the table from
        /// the callback.
        /// </summary>
        private static readonly object tableLock = new object();
        /// <summary>
        /// Key is "protocol:port", e.g. "6:443"; ReadConnectionTable builds a new dictionary and
        /// LookupPid swaps the whole reference.
        /// </summary>
        private static Dictionary<string, int> portOwners = new Dictionary<string, int>();
        /// <summary>
        /// Filled by OnNetEvent and read by the report, both under lock(events); capped at
        /// 2,000,000 entries, later events are dropped.
        /// </summary>
        private static readonly List<ProbeEvent> events = new List<ProbeEvent>();
        /// <summary>
        /// Tally of the raw direction attribute per value, guarded by locking the dictionary itself
        /// and printed in the delay section.
        /// </summary>
        private static readonly Dictionary<uint, int> directionCounts = new Dictionary<uint, int>();
        /// <summary>
        /// callbackKeepAlive holds the delegate given to native code so the garbage collector
        /// cannot reclaim it while the subscription is active.
        /// </summary>
        private static int receivedEvents; private static int ignoredEvents; private static NetEventCallback callbackKeepAlive; private static DateTime lastTableRead;

        /// <summary>
        /// Enumeration template for the subscription: StartTime 0 and EndTime long.MaxValue with no
        /// filter conditions, so no event is excluded by time or condition.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct EventEnumTemplate {
            public long StartTime;
            public long EndTime;
            public uint FilterConditionCount;
            public nint FilterConditions;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct EventSubscription {
            public nint EnumTemplate;
            public uint Flags;
            public Guid SessionKey;
        }
        /// <summary>
        /// Counted byte buffer; Size is in bytes, which is why OnNetEvent halves it to get a UTF-16
        /// character count.
        /// </summary>
        private struct ByteBlob {
            public uint Size;
            public nint Data;
        }
        /// <summary>
        /// Value container read by TryGetOption and written by SetOption; Type 3 is set in
        /// SetOption and only the low 32 bits of Value are used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct EngineOption {
            public int Type;
            public ulong Value;
        }
        /// <summary>
        /// Copied straight from the native event pointer with PtrToStructure, so field order and
        /// sizes decide which bytes every field receives; changing any field shifts all that
        /// follow.
        /// </summary>
        private struct NetEventHeader {
            public long TimeStamp;
            public uint Flags;
            public int AddressFamily;
            public byte Protocol;
            public uint LocalAddressWord0;
            public uint LocalAddressWord1;
            public uint LocalAddressWord2;
            public uint LocalAddressWord3;
            public uint RemoteAddressWord0;
            public uint RemoteAddressWord1;
            public uint RemoteAddressWord2;
            public uint RemoteAddressWord3;
            public ushort LocalPort;
            public ushort RemotePort;
            public uint Padding;
            public ByteBlob AppPath;
            public nint SecurityDescriptor;
            public int UserIdSize;
            public nint UserIdBlob;
            public int EventType;
            public nint FilterInfoPointer;
        }

        /// <summary>
        /// Engine calls: open, option get/set, subscription and the free call that releases buffers
        /// returned by FwpmEngineGetOption0.
        /// </summary>
        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        private static extern uint FwpmEngineOpen0(string serverName, uint authnService, nint authIdentity, nint session, out nint engine);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmEngineClose0(nint engine);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmEngineGetOption0(nint engine, int option, out nint value);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmEngineSetOption0(nint engine, int option, ref EngineOption value);
        [DllImport("fwpuclnt.dll")]
        private static extern void FwpmFreeMemory0(ref nint pointer);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmNetEventSubscribe1(nint engine, ref EventSubscription subscription, NetEventCallback callback, nint context, out nint eventsHandle);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmNetEventUnsubscribe0(nint engine, nint eventsHandle);
        /// <summary>
        /// Each table call is made twice in ReadConnectionTable: first with a null buffer to learn
        /// the size, then with an allocated buffer.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        private static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int addressFamily, int tableClass, int reserved);
        [DllImport("iphlpapi.dll")]
        private static extern uint GetExtendedUdpTable(nint table, ref int size, bool order, int addressFamily, int tableClass, int reserved);

        /// <summary>
        /// Returns 1 when the engine cannot be opened, its options cannot be read or set, or
        /// subscribing fails; otherwise 0, even if restoring the options fails, which is only
        /// reported as FAIL.
        /// </summary>
        public static int RunEventComparison() {
            var log = new List<string>();
            string logFile = Path.Combine(Path.GetTempPath(), "quametix-selftest-wfpevents.txt");
            // Each line rewrites the whole log file, so a run cut short still leaves every line
            // written so far; write errors are swallowed.
            Action<string> say = line => {
                log.Add(line);
                try { File.WriteAllLines(logFile, log.ToArray()); } catch { }
            };
            int minutes = 5;
            string[] args = Environment.GetCommandLineArgs();
            int parsed;
            // The third command-line argument is the minute count; e.g. "12" gives 12, while "0",
            // "90" or a non-number keep the default 5.
            if (args.Length > 2 && int.TryParse(args[2], out parsed) && parsed >= 1 && parsed <= 60) minutes = parsed;
            say("Quametix --selftest-wfpevents  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " local, " + minutes + " min - WFP net events vs Security log (measurement, nothing kept changed)");

            uint status = FwpmEngineOpen0(null, 10, IntPtr.Zero, IntPtr.Zero, out nint engine);   // RPC_C_AUTHN_WINNT
            if (status != 0) { say("FAIL  FwpmEngineOpen0 0x" + status.ToString("X8") + " (run as administrator)"); return 1; }
            uint collectBefore = 0, keywordsBefore = 0;
            // Both options must be readable before anything changes, because the finally block
            // restores exactly these values.
            bool readOk = TryGetOption(engine, OptionCollectNetEvents, out collectBefore) && TryGetOption(engine, OptionNetEventKeywords, out keywordsBefore);
            say("engine options before: collect net events = " + collectBefore + ", keywords = 0x" + keywordsBefore.ToString("X") + (readOk ? "" : " (could not be read)") + "   restore by hand if ever needed: the same values via FwpmEngineSetOption0");
            if (!readOk) {
                say("FAIL  the engine options could not be read - nothing changed");
                FwpmEngineClose0(engine);
                return 1;
            }
            nint subscription = IntPtr.Zero;
            var rules = new WinFwView.RuleMap();
            DateTime windowStart = DateTime.UtcNow;
            DateTime windowEnd = windowStart;
            TimeSpan cpuBefore = Process.GetCurrentProcess().TotalProcessorTime;
            var securityLag = new List<double>();
            // Every return inside this block still passes through the finally, so the options are
            // restored even after a failed switch or subscription.
            try {
                rules.Refresh();
                // The keywords are set first, then collection is switched off and back on; the
                // chain stops at the first failure, leaving the rest to the finally block.
                if (!SetOption(engine, OptionNetEventKeywords, keywordsBefore | KeywordClassifyAllow) || !SetOption(engine, OptionCollectNetEvents, 0) || !SetOption(engine, OptionCollectNetEvents, 1)) {
                    say("FAIL  could not switch on allow events (needs Windows 8 / Server 2012+ and administrator)");
                    return 1;
                }
                // Read back only for the report line; a failed read leaves 0 and shows "allow
                // events NOT on".
                TryGetOption(engine, OptionNetEventKeywords, out uint keywordsNow);
                TryGetOption(engine, OptionCollectNetEvents, out uint collectNow);
                say("during the run: collect = " + collectNow + ", keywords = 0x" + keywordsNow.ToString("X") + ((keywordsNow & KeywordClassifyAllow) != 0 ? " (allow events on)" : " (allow events NOT on)"));
                var template = new EventEnumTemplate { StartTime = 0, EndTime = long.MaxValue };
                nint templatePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EventEnumTemplate)));
                Marshal.StructureToPtr(template, templatePtr, false);
                var request = new EventSubscription { EnumTemplate = templatePtr };
                callbackKeepAlive = new NetEventCallback(OnNetEvent);
                // Subscribing with the stored delegate rather than a temporary one keeps the
                // callback alive for as long as the subscription lasts.
                status = FwpmNetEventSubscribe1(engine, ref request, callbackKeepAlive, IntPtr.Zero, out subscription);
                if (status != 0) { say("FAIL  FwpmNetEventSubscribe1 0x" + status.ToString("X8")); return 1; }
                // The window starts after subscribing; events stamped earlier are dropped later by
                // the window filter on EventTime.
                windowStart = DateTime.UtcNow;
                DateTime until = windowStart.AddMinutes(minutes);
                while (DateTime.UtcNow < until) {
                    // Every 5 s the age of the newest firewall event in the Security log is
                    // recorded; with no logged traffic nothing is added.
                    DateTime? newest = NewestSecurityEventTime();
                    if (newest.HasValue) securityLag.Add((DateTime.UtcNow - newest.Value).TotalSeconds);
                    Thread.Sleep(5000);
                }
                windowEnd = DateTime.UtcNow;
            } finally {
                // Unsubscribing before the options are restored stops callbacks from adding events
                // while the engine is reconfigured.
                if (subscription != IntPtr.Zero) FwpmNetEventUnsubscribe0(engine, subscription);
                SetOption(engine, OptionNetEventKeywords, keywordsBefore);
                SetOption(engine, OptionCollectNetEvents, collectBefore);
                // Restoring counts as passed only if both options read back equal to the saved
                // values.
                bool restored = TryGetOption(engine, OptionCollectNetEvents, out uint collectAfter) && TryGetOption(engine, OptionNetEventKeywords, out uint keywordsAfter) && collectAfter == collectBefore && keywordsAfter == keywordsBefore;
                say((restored ? "PASS  " : "FAIL  ") + "engine options restored (collect " + collectBefore + ", keywords 0x" + keywordsBefore.ToString("X") + ")");
                FwpmEngineClose0(engine);
            }
            // Whole-process CPU from before the option changes to after the engine is closed,
            // measured before the report work starts.
            double cpuSeconds = (Process.GetCurrentProcess().TotalProcessorTime - cpuBefore).TotalSeconds;
            List<ProbeEvent> wfp;
            // Copied under the lock so the report works on a fixed list even if a late callback
            // still appends.
            lock (events) wfp = events.Where(x => x.EventTime >= windowStart && x.EventTime <= windowEnd).ToList();

            DateTime waitUntil = DateTime.UtcNow.AddMinutes(20);
            DateTime? newestLogged = NewestSecurityEventTime();
            // Waits up to 20 minutes, checking every 10 s, until the log holds an event at or
            // after windowEnd; if the log returns no event at all, it does not wait.
            while (newestLogged.HasValue && newestLogged.Value < windowEnd && DateTime.UtcNow < waitUntil) {
                Thread.Sleep(10000);
                newestLogged = NewestSecurityEventTime();
            }
            bool logComplete = newestLogged.HasValue && newestLogged.Value >= windowEnd;
            List<WinFwView.FwEvent> security = ReadSecurityEvents(windowStart, windowEnd);

            say("");
            say("[delay: event time -> Quametix has it]");
            // Sorted ascending because Percentile indexes into a sorted list and Last() is taken
            // as the maximum.
            List<double> wfpDelay = wfp.Select(x => (x.ArrivalTime - x.EventTime).TotalSeconds).OrderBy(d => d).ToList();
            // The rate divides by at least one second, so a window shorter than that cannot divide
            // by zero.
            say("WFP net events: " + wfp.Count + " events (" + (wfp.Count / Math.Max(1d, (windowEnd - windowStart).TotalSeconds)).ToString("0.0", CultureInfo.InvariantCulture)
                + "/s), delay median " + Percentile(wfpDelay, 50) + " s, 95 % " + Percentile(wfpDelay, 95) + " s, max "
                + (wfpDelay.Count > 0 ? wfpDelay.Last().ToString("0.0", CultureInfo.InvariantCulture) : "-")
                + " s; other event types ignored: " + ignoredEvents + "; direction values "
                + string.Join(", ", directionCounts.Select(p => "0x" + p.Key.ToString("X") + "=" + p.Value).ToArray()));
            List<double> logLag = securityLag.OrderBy(d => d).ToList();
            say("Security log: newest event behind the clock (every 5 s): median " + Percentile(logLag, 50) + " s, 95 % " + Percentile(logLag, 95) + " s, max "
                + (logLag.Count > 0 ? logLag.Last().ToString("0", CultureInfo.InvariantCulture) : "-") + " s"
                + (logComplete ? "" : "  (NOT complete for the window after 20 min of waiting - counts below are partial)"));

            say("");
            say("[the same events? allowed + blocked connections, matched by action / protocol / local port / remote address + port]");
            // Multisets of flow keys; a key seen three times counts three.
            Dictionary<string, int> wfpCounts = CountKeys(wfp.Select(x => FlowKey(x.Event)));
            Dictionary<string, int> securityCounts = CountKeys(security.Select(x => FlowKey(x)));
            // Overlap per key is the smaller count; e.g. WFP 3 and log 5 give 3, WFP 4 and log 1
            // give 1.
            int inBoth = wfpCounts.Sum(p => securityCounts.TryGetValue(p.Key, out int n) ? Math.Min(n, p.Value) : 0);
            int securityTotal = securityCounts.Values.Sum();
            int wfpTotal = wfpCounts.Values.Sum();
            say("Security log " + securityTotal + " (" + security.Count(x => x.Action == "Allowed") + " allowed, " + security.Count(x => x.Action != "Allowed")
                + " blocked/dropped), WFP " + wfpTotal + " (" + wfp.Count(x => x.Event.Action == "Allowed") + " allowed, " + wfp.Count(x => x.Event.Action != "Allowed") + " blocked)");
            say("in both: " + inBoth + "  -> WFP has " + Percent(inBoth, securityTotal) + " of the Security log's events; the Security log has " + Percent(inBoth, wfpTotal) + " of WFP's");
            // FlowKey writes "A" for allowed and "B" for everything else, so "B" covers both
            // blocked and dropped log events.
            foreach (string action in new[] { "A", "B" }) {
                int inLog = securityCounts.Where(p => p.Key.StartsWith(action + "|")).Sum(p => p.Value);
                int matched = wfpCounts.Where(p => p.Key.StartsWith(action + "|")).Sum(p => securityCounts.TryGetValue(p.Key, out int n) ? Math.Min(n, p.Value) : 0);
                say("  " + (action == "A" ? "allowed" : "blocked") + ": WFP has " + Percent(matched, inLog) + " of the Security log's " + inLog);
            }
            // Each blocked log event uses up one WFP occurrence of its key; events left over once
            // the WFP count runs out are grouped by action, direction, protocol and rule name.
            var remaining = new Dictionary<string, int>(wfpCounts);
            var missing = new Dictionary<string, int>();
            foreach (WinFwView.FwEvent ev in security) {
                if (ev.Action == "Allowed") continue;
                string key = FlowKey(ev);
                int left;
                if (remaining.TryGetValue(key, out left) && left > 0) { remaining[key] = left - 1; continue; }
                ev.Rule = rules.Name(ev.FilterId);
                string label = ev.Action + " " + ev.Direction + " " + ev.Protocol + " - " + ev.Rule;
                int seen;
                missing.TryGetValue(label, out seen);
                missing[label] = seen + 1;
            }
            say("blocked in the Security log, NOT from WFP (top 12):");
            foreach (KeyValuePair<string, int> pair in missing.OrderByDescending(p => p.Value).Take(12)) say("  " + pair.Value + "  " + pair.Key);
            int logFlows = security.Where(x => x.Action != "Allowed").GroupBy(x => FlowKey(x)).Count();
            int wfpFlows = wfp.GroupBy(x => FlowKey(x.Event)).Count();
            say("distinct flows: Security log " + logFlows + " blocked flows, WFP " + wfpFlows + " (WFP may report a flow once where the log repeats it)");

            say("");
            say("[the process: WFP gives the program path, no process id - from the live connection table at arrival, compared with the Security log's ProcessID]");
            // Keeps the first log event for each flow key; later events of the same flow are not
            // used for the comparison.
            var firstByFlow = new Dictionary<string, WinFwView.FwEvent>();
            foreach (WinFwView.FwEvent ev in security) {
                string key = FlowKey(ev);
                if (!firstByFlow.ContainsKey(key)) firstByFlow[key] = ev;
            }
            int withPid = wfp.Count(x => x.ProcessId > 0);
            int samePid = 0, otherPid = 0, comparedPid = 0;
            foreach (ProbeEvent pe in wfp) {
                WinFwView.FwEvent match;
                // Compared only when both sides have a process id above zero; all other events are
                // left out of the counts.
                if (pe.ProcessId > 0 && firstByFlow.TryGetValue(FlowKey(pe.Event), out match) && match.Pid > 0) {
                    comparedPid++;
                    if (match.Pid == pe.ProcessId) samePid++; else otherPid++;
                }
            }
            say("process id found for " + Percent(withPid, wfp.Count) + " of the WFP events ("
                + Percent(wfp.Count(x => x.Event.Action == "Allowed" && x.ProcessId > 0), wfp.Count(x => x.Event.Action == "Allowed")) + " of allowed, "
                + Percent(wfp.Count(x => x.Event.Action != "Allowed" && x.ProcessId > 0), wfp.Count(x => x.Event.Action != "Allowed")) + " of blocked)");
            say("compared with the Security log: " + comparedPid + " - same " + samePid + ", different " + otherPid);
            say("program path set: " + Percent(wfp.Count(x => x.Event.Process != "-"), wfp.Count));

            say("");
            say("[layer id -> what the Security log says for the same events (direction / action): checks the layer mapping]");
            var byFlow = new Dictionary<string, WinFwView.FwEvent>();
            foreach (WinFwView.FwEvent ev in security) {
                string key = FlowKey(ev);
                if (!byFlow.ContainsKey(key)) byFlow[key] = ev;
            }
            // For each layer id the log verdicts of matching flows are tallied, next to how
            // LayerDirection and IsBlockLayer would map that layer.
            foreach (IGrouping<int, ProbeEvent> layer in wfp.GroupBy(x => x.LayerId).OrderBy(g => g.Key)) {
                var verdicts = new Dictionary<string, int>();
                foreach (ProbeEvent pe in layer) {
                    WinFwView.FwEvent match;
                    if (byFlow.TryGetValue(FlowKey(pe.Event), out match)) {
                        string verdict = match.Direction + " " + match.Action;
                        int seen;
                        verdicts.TryGetValue(verdict, out seen);
                        verdicts[verdict] = seen + 1;
                    }
                }
                int dir = LayerDirection(layer.Key);
                // Zero from LayerDirection means the direction attribute decides, as in
                // OnNetEvent.
                say("  layer " + layer.Key + ": " + layer.Count() + " events, mapped as " + (dir > 0 ? "outbound" : dir < 0 ? "inbound" : "by msFwpDirection")
                    + "/" + (IsBlockLayer(layer.Key) ? "Blocked" : "Dropped") + "; Security log: "
                    + (verdicts.Count != 0 ? string.Join(", ", verdicts.OrderByDescending(p => p.Value).Select(p => p.Key + " " + p.Value).ToArray()) : "no match"));
            }

            say("");
            say("[the same log lines - the first 15 that DIFFER: WFP line / Security log line]");
            int shown = 0, identical = 0, compared = 0;
            foreach (ProbeEvent pe in wfp) {
                WinFwView.FwEvent match;
                if (!firstByFlow.TryGetValue(FlowKey(pe.Event), out match)) continue;
                // Rule names are filled in on both events so the two formatted lines differ only
                // where the events differ.
                match.Rule = rules.Name(match.FilterId);
                pe.Event.Rule = rules.Name(pe.Event.FilterId);
                string wfpLine = WinFwView.MainForm.DescribeEvent(pe.Event);
                string logLine = WinFwView.MainForm.DescribeEvent(match);
                compared++;
                if (wfpLine == logLine) identical++;
                // shown is raised for every differing line, so only the first 15 differences are
                // printed while all are counted.
                if (wfpLine != logLine && shown++ < 15) {
                    say("  WFP: " + wfpLine);
                    say("  SEC: " + logLine);
                }
            }
            say("identical lines: " + Percent(identical, compared));
            say("");
            say("[CPU] Quametix (this test: subscription + both readers) " + cpuSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s CPU over "
                + (windowEnd - windowStart).TotalMinutes.ToString("0.0", CultureInfo.InvariantCulture) + " min");
            say("");
            say("RESULT: measurement done - read the numbers above (no PASS/FAIL verdict: this decides the design).");
            return 0;
        }

        /// <summary>
        /// Builds one record per classify event. Exceptions are caught and counted as ignored,
        /// since none can be allowed to escape into native code.
        /// </summary>
        private static void OnNetEvent(nint context, nint netEvent) {
            DateTime arrived = DateTime.UtcNow;
            try {
                Interlocked.Increment(ref receivedEvents);
                var header = (NetEventHeader)Marshal.PtrToStructure(netEvent, typeof(NetEventHeader));
                if ((header.EventType != EventClassifyDrop && header.EventType != EventClassifyAllow) || header.FilterInfoPointer == IntPtr.Zero) { Interlocked.Increment(ref ignoredEvents); return; }
                // The filter id and direction attribute are read at fixed byte offsets inside the
                // filter info block.
                ulong filterId = (ulong)Marshal.ReadInt64(header.FilterInfoPointer, 0);
                uint direction = (uint)Marshal.ReadInt32(header.FilterInfoPointer, 24);
                // IPv6 formatting is used only when the version flag is set and the family field
                // equals 1; otherwise the address words are read as IPv4.
                bool ipv6 = (header.Flags & FlagIpVersionSet) != 0 && header.AddressFamily == 1;
                string localAddress = (header.Flags & FlagLocalAddrSet) != 0 ? FormatAddress(ipv6, header.LocalAddressWord0, header.LocalAddressWord1, header.LocalAddressWord2, header.LocalAddressWord3) : "";
                string remoteAddress = (header.Flags & FlagRemoteAddrSet) != 0 ? FormatAddress(ipv6, header.RemoteAddressWord0, header.RemoteAddressWord1, header.RemoteAddressWord2, header.RemoteAddressWord3) : "";
                string appId = "-";
                if ((header.Flags & FlagAppIdSet) != 0 && header.AppPath.Data != IntPtr.Zero && header.AppPath.Size >= 2) {
                    // Size is in bytes, so it is halved to get UTF-16 characters; trailing NULs
                    // are trimmed, and an empty result later becomes "-".
                    appId = (Marshal.PtrToStringUni(header.AppPath.Data, (int)header.AppPath.Size / 2) ?? "").TrimEnd('\0');
                }
                lock (directionCounts) { directionCounts.TryGetValue(direction, out var count); directionCounts[direction] = count + 1; }
                // The layer id is a 16-bit field read at offset 8 and masked, so it cannot become
                // negative.
                int layer = Marshal.ReadInt16(header.FilterInfoPointer, 8) & 0xFFFF;
                int mapped = LayerDirection(layer);
                // A layer that maps to a direction wins; only for unmapped layers is the raw
                // attribute compared with 14593.
                bool outbound = mapped != 0 ? mapped > 0 : direction == 14593;
                int protocol = (header.Flags & FlagIpProtocolSet) == 0 ? -1 : (int)header.Protocol;
                // Outbound events take the local side as source, inbound events the remote side;
                // e.g. an inbound event has SrcPort = RemotePort and DstPort = LocalPort.
                var fwEvent = new WinFwView.FwEvent {
                    Time = DateTime.FromFileTimeUtc(header.TimeStamp).ToLocalTime(),
                    Action = header.EventType == EventClassifyAllow ? "Allowed" : (IsBlockLayer(layer) ? "Blocked" : "Dropped"),
                    Direction = outbound ? "Outbound" : "Inbound",
                    ProtoNum = protocol,
                    Protocol = global::App.Controls.IpProtocolCatalog.FormatProtocol(protocol.ToString(CultureInfo.InvariantCulture)),
                    SrcIp = outbound ? localAddress : remoteAddress,
                    DstIp = outbound ? remoteAddress : localAddress,
                    SrcPort = outbound ? header.LocalPort : header.RemotePort,
                    DstPort = outbound ? header.RemotePort : header.LocalPort,
                    Process = appId.Length > 0 ? appId : "-",
                    FilterId = filterId
                };
                // The process id is looked up by local port at arrival time, so a connection that
                // closed before the next table read gets 0.
                var probe = new ProbeEvent { EventTime = DateTime.FromFileTimeUtc(header.TimeStamp), ArrivalTime = arrived, Event = fwEvent, Key = MatchKey(fwEvent), ProcessId = LookupPid(protocol, header.LocalPort, arrived), LayerId = layer, Attribute = direction };
                // For svchost.exe the owning service is resolved: first by port owner, then only
                // if the process hosts exactly one service.
                if (probe.ProcessId > 0 && appId.EndsWith("svchost.exe", StringComparison.OrdinalIgnoreCase)) {
                    string service = global::App.Controls.PortOwnerLookup.LookupOwner(protocol, (int)header.LocalPort, probe.ProcessId, null);
                    if (service.Length > 0) fwEvent.Service = service; else { var services = global::App.Controls.ServiceDirectory.GetServicesForProcess(probe.ProcessId); if (services != null && services.Count == 1) fwEvent.Service = services[0].ServiceName; }
                }
                lock (events) if (events.Count < 2000000) events.Add(probe);
            } catch { Interlocked.Increment(ref ignoredEvents); }
        }

        /// <summary>
        /// Returns 1 for layer ids mapped as outbound, -1 for inbound and 0 for any other id, e.g.
        /// 4 gives 1, 13 gives -1, 8 gives 0.
        /// </summary>
        private static int LayerDirection(int layer) {
            if ((layer >= 4 && layer <= 7) || (layer >= 16 && layer <= 19) || (layer >= 32 && layer <= 35) || (layer >= 48 && layer <= 51)) return 1;
            if ((layer >= 0 && layer <= 3) || (layer >= 12 && layer <= 15) || (layer >= 28 && layer <= 31) || (layer >= 40 && layer <= 47)) return -1;
            return 0;
        }

        /// <summary>
        /// Drop events on layers 36-55 are labelled "Blocked", on any other layer "Dropped"; allow
        /// events are not affected.
        /// </summary>
        private static bool IsBlockLayer(int layer) { return layer >= 36 && layer <= 55; }

        /// <summary>
        /// For IPv4 the first octet is the top byte of word0. For IPv6 the four words are copied in
        /// machine byte order and then canonicalized, falling back to the plain form.
        /// </summary>
        private static string FormatAddress(bool ipv6, uint word0, uint word1, uint word2, uint word3) {
            if (!ipv6) return new IPAddress(new[] { (byte)(word0 >> 24), (byte)(word0 >> 16), (byte)(word0 >> 8), (byte)word0 }).ToString();
            byte[] bytes = new byte[16]; Buffer.BlockCopy(new[] { word0, word1, word2, word3 }, 0, bytes, 0, 16);
            return global::App.NetworkInfo.CanonicalAddress(new IPAddress(bytes).ToString()) ?? new IPAddress(bytes).ToString();
        }

        /// <summary>
        /// Direction-free key: the two endpoints are put in ordinal order, so X:443 to Y:5000 and
        /// Y:5000 to X:443 both give "B|6|X:443|Y:5000" when blocked over protocol 6.
        /// </summary>
        private static string FlowKey(WinFwView.FwEvent ev) {
            string source = (global::App.NetworkInfo.CanonicalAddress(ev.SrcIp) ?? "") + ":" + ev.SrcPort;
            string destination = (global::App.NetworkInfo.CanonicalAddress(ev.DstIp) ?? "") + ":" + ev.DstPort;
            return (ev.Action == "Allowed" ? "A" : "B") + "|" + ev.ProtoNum + "|" + (string.CompareOrdinal(source, destination) < 0 ? source + "|" + destination : destination + "|" + source);
        }

        /// <summary>
        /// Unlike FlowKey, this key keeps direction: local port, then remote address and remote
        /// port, picked by the Direction text.
        /// </summary>
        private static string MatchKey(WinFwView.FwEvent ev) {
            bool isOutbound = ev.Direction == "Outbound";
            return (ev.Action == "Allowed" ? "A" : "B") + "|" + ev.ProtoNum + "|" + (isOutbound ? ev.SrcPort : ev.DstPort) + "|" + (global::App.NetworkInfo.CanonicalAddress(isOutbound ? ev.DstIp : ev.SrcIp) ?? "") + "|" + (isOutbound ? ev.DstPort : ev.SrcPort);
        }

        // port -> process id from the TCP/UDP tables (IPv4 + IPv6), rebuilt at most every 200 ms
        private static int LookupPid(int protocol, int port, DateTime now) {
            // Only protocols 6 and 17 are looked up, because the connection table holds only those
            // two.
            if (protocol != 6 && protocol != 17) return 0;
            lock (tableLock) {
                string key = protocol + ":" + port;
                if (portOwners.TryGetValue(key, out var pid)) return pid;
                // A miss within 200 ms of the last read returns 0 instead of rereading, which
                // limits table reads while events arrive quickly.
                if ((now - lastTableRead).TotalMilliseconds < 200) return 0;
                lastTableRead = now; portOwners = ReadConnectionTable();
                return portOwners.TryGetValue(key, out pid) ? pid : 0;
            }
        }

        /// <summary>
        /// Reads both address families for TCP and UDP into one "protocol:port" to pid map; a later
        /// row with the same key overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, int> ReadConnectionTable() {
            var owners = new Dictionary<string, int>();
            foreach (int family in new[] { 2, 23 })
                foreach (bool tcp in new[] { true, false }) {
                    int size = 0;
                    if (tcp) GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, 5, 0); else GetExtendedUdpTable(IntPtr.Zero, ref size, false, family, 1, 0);
                    if (size <= 0) continue;
                    // 4096 bytes of slack cover rows added between the size query and the second
                    // call; if the call still fails, that table is skipped.
                    size += 4096;
                    nint table = Marshal.AllocHGlobal(size);
                    try {
                        uint result = tcp ? GetExtendedTcpTable(table, ref size, false, family, 5, 0) : GetExtendedUdpTable(table, ref size, false, family, 1, 0);
                        if (result != 0) continue;
                        // The buffer starts with a 4-byte row count, followed by fixed-size rows;
                        // row size and the local port and pid offsets depend on protocol and
                        // family.
                        int rows = Marshal.ReadInt32(table);
                        int row = tcp ? (family == 2 ? 24 : 56) : (family == 2 ? 12 : 28);
                        int local = tcp ? (family == 2 ? 8 : 20) : (family == 2 ? 4 : 20);
                        int pid = tcp ? (family == 2 ? 20 : 52) : (family == 2 ? 8 : 24);
                        for (int i = 0; i < rows; i++) {
                            nint rowStart = table + 4 + i * row;
                            int port = Marshal.ReadInt32(rowStart, local);
                            // The port sits in network byte order in the low 16 bits, so the two
                            // bytes are swapped; e.g. 0xBB01 becomes 0x01BB = 443.
                            int hostPort = ((port & 0xFF) << 8) | ((port >> 8) & 0xFF);
                            owners[(tcp ? 6 : 17) + ":" + hostPort] = Marshal.ReadInt32(rowStart, pid);
                        }
                    } finally { Marshal.FreeHGlobal(table); }
                }
            return owners;
        }

        /// <summary>
        /// Reads backwards so the first record is the newest firewall event; returns null when
        /// there is none or the query fails.
        /// </summary>
        private static DateTime? NewestSecurityEventTime() {
            try {
                var query = new EventLogQuery("Security", PathType.LogName, "*[System[(EventID=5156 or EventID=5157 or EventID=5152)]]") { ReverseDirection = true };
                using (var reader = new EventLogReader(query)) {
                    using (var record = reader.ReadEvent()) return record == null || record.TimeCreated == null ? (DateTime?)null : record.TimeCreated.Value.ToUniversalTime();
                }
            } catch { return null; }
        }

        private static List<WinFwView.FwEvent> ReadSecurityEvents(DateTime from, DateTime to) {
            var result = new List<WinFwView.FwEvent>();
            // from and to are UTC values and are formatted with a literal Z, so the time filter
            // matches the log's UTC SystemTime.
            string query = "*[System[(EventID=5156 or EventID=5157 or EventID=5152) and TimeCreated[@SystemTime>='" + from.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) + "' and @SystemTime<='" + to.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) + "']]]";
            try {
                using (var reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName, query))) {
                    for (var record = reader.ReadEvent(); record != null; record = reader.ReadEvent()) {
                        using (record) {
                            // A record that fails to parse is skipped; named properties are tried
                            // first, then the raw event data.
                            try { var data = WinFwView.FirewallLog.ReadNamedProperties(record) ?? WinFwView.FirewallLog.ReadEventData(record); result.Add(WinFwView.FirewallLog.BuildFirewallEvent(record.Id, data, record.TimeCreated ?? DateTime.Now)); } catch { }   // the app's own parsing
                            if (result.Count >= 2000000) break;
                        }
                    }
                }
            } catch { }
            return result;
        }

        private static Dictionary<string, int> CountKeys(IEnumerable<string> keys) {
            var counts = new Dictionary<string, int>();
            foreach (string key in keys) { counts.TryGetValue(key, out int count); counts[key] = count + 1; }
            return counts;
        }

        /// <summary>
        /// Expects an ascending list; e.g. 10 values at 95 give index floor(9.5) = 9, the last one,
        /// and 50 gives index 5, the sixth.
        /// </summary>
        private static string Percentile(List<double> sorted, int percent) {
            if (sorted.Count == 0) return "-";
            return sorted[Math.Min(sorted.Count - 1, (int)Math.Floor(sorted.Count * percent / 100.0))].ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// E.g. Percent(3, 4) gives "75.0 % (3 of 4)"; a zero whole gives "- (none)" instead of
        /// dividing by zero.
        /// </summary>
        private static string Percent(int part, int whole) { return whole == 0 ? "- (none)" : (100.0 * part / whole).ToString("0.0", CultureInfo.InvariantCulture) + " % (" + part + " of " + whole + ")"; }

        /// <summary>
        /// The engine allocates the returned value; it is read as an EngineOption, cut to 32 bits
        /// and always freed, even if reading throws.
        /// </summary>
        private static bool TryGetOption(nint engine, int option, out uint value) {
            value = 0;
            nint buffer;
            if (FwpmEngineGetOption0(engine, option, out buffer) != 0 || buffer == IntPtr.Zero) return false;
            try { var data = (EngineOption)Marshal.PtrToStructure(buffer, typeof(EngineOption)); value = (uint)data.Value; return true; } finally { FwpmFreeMemory0(ref buffer); }
        }
        private static bool SetOption(nint engine, int option, uint value) {
            var data = new EngineOption { Type = 3, Value = value }; return FwpmEngineSetOption0(engine, option, ref data) == 0;   // FWP_UINT32
        }
    }
}
