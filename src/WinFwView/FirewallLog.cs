/*
 * Turns Windows firewall connection and IPsec audit events into FwEvent objects for subscribers.
 * The events come either straight from the Security event log or from a protection service reached
 * over a pipe. In log mode, an EventLogWatcher pushes new records and PollSince reads anything
 * after the last record id or bookmark. Both log paths pass each record through FellBehind,
 * AlreadySeen and ToFwEvent and share lastRecordId and lastBookmark under positionLock, so a
 * record seen by both is delivered once. In service mode, a timer and PollSince call PumpService,
 * which pages by a sequence cursor and falls back to the log on errors; PollSince probes the
 * service again every 30 seconds. Static helpers read and set the audit policy and the Security
 * log's size and retention.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using App;
using App.Controls;
using Firewall;

namespace WinFwView {

    public class FirewallLog {
        /// <summary>
        /// The same event id list as EventQuery, without the XPath wrapper, so ReadNewEvents can
        /// add "and EventRecordID&gt;n" inside the same predicate; the two lists must be kept
        /// identical.
        /// </summary>
        private const string EventIdFilter = "EventID=5156 or EventID=5157 or EventID=5152 or EventID=4650 or EventID=4651 or EventID=4652 or EventID=4653 or EventID=4654 or EventID=4655 or EventID=5451 or EventID=5452 or EventID=4976 or EventID=4977 or EventID=4978";

        // the firewall connection and IPsec events of the Security log
        private const string EventQuery = "*[System[(EventID=5156 or EventID=5157 or EventID=5152 or EventID=4650 or EventID=4651 or EventID=4652 or EventID=4653 or EventID=4654 or EventID=4655 or EventID=5451 or EventID=5452 or EventID=4976 or EventID=4977 or EventID=4978)]]";

        // audit subcategory GUIDs
        private const string AuditFilteringConnection = "{0CCE9226-69AE-11D9-BED3-505054503030}"; // Filtering Platform Connection
        private const string AuditPacketDrop = "{0CCE9225-69AE-11D9-BED3-505054503030}"; // Filtering Platform Packet Drop
        private const string AuditIPsecMainMode = "{0CCE9218-69AE-11D9-BED3-505054503030}"; // IPsec Main Mode
        private const string AuditIPsecQuickMode = "{0CCE9219-69AE-11D9-BED3-505054503030}"; // IPsec Quick Mode
        private const string AuditLogon = "{0CCE9215-69AE-11D9-BED3-505054503030}"; // Logon
        private const string AuditKerberos = "{0CCE9242-69AE-11D9-BED3-505054503030}"; // Kerberos Authentication Service
        private const string AuditNetworkPolicyServer = "{0CCE9243-69AE-11D9-BED3-505054503030}"; // Network Policy Server

        /// <summary>
        /// The live log subscription, used only in log mode; StartWatcher replaces it, and
        /// StopWatcher disposes it and sets it to null.
        /// </summary>
        private EventLogWatcher watcher;
        /// <summary>
        /// Backing delegate for OnEvent. It is invoked on the watcher's thread, the pump timer's
        /// thread or the thread calling PollSince, so subscribers must cope with any of these.
        /// </summary>
        private Action<FwEvent> eventHandler;
        private Action<string> errorHandler;
        // diagnostics the capture pushes to the window
        private Action<string> diagHandler;
        /// <summary>
        /// Highest Security log record id already delivered. 0 means no position, which makes
        /// StartWatcher seek the newest event first; ConnectService resets it to 0.
        /// </summary>
        private long lastRecordId;
        // guards lastRecordId / lastBookmark and the service cursor
        private readonly object positionLock;
        /// <summary>
        /// Bookmark of the record at lastRecordId, which lets ReadNewEvents resume right after it.
        /// When it is null, ReadNewEvents falls back to an EventRecordID query.
        /// </summary>
        private EventBookmark lastBookmark;
        // failed reads of the Security log in a row
        private int readFailures;

        // further behind the live log than this, the view jumps to now
        public static readonly TimeSpan MaxLag = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Set on the watcher thread when a pushed record fell behind, and read and cleared by the
        /// next ReadNewEvents via JumpToNow; volatile because the two run on different threads.
        /// </summary>
        private volatile bool catchingUp;
        // only one poll of the Security log at a time
        private int polling;
        /// <summary>
        /// Guards ageCheckedUtc and newestEventTime, the five-second cache used by NewestEventTime.
        /// </summary>
        private readonly object ageLock;
        private DateTime ageCheckedUtc = DateTime.MinValue;
        private DateTime? newestEventTime;
        // when the "log written late" warning was last shown - at most once an hour
        private DateTime lagWarnedUtc = DateTime.MinValue;

        // subcategory GUID, flags that must be set (1 = success, 2 = failure), name
        private static readonly object[][] AuditSubcategories = new object[][] {
            new object[] { AuditFilteringConnection, 3u, "Filtering Platform Connection" },
            new object[] { AuditPacketDrop, 2u, "Filtering Platform Packet Drop" },
            new object[] { AuditIPsecMainMode, 3u, "IPsec Main Mode" },
            new object[] { AuditIPsecQuickMode, 3u, "IPsec Quick Mode" },
            new object[] { AuditLogon, 2u, "Logon (failures)" },
            new object[] { AuditKerberos, 2u, "Kerberos Authentication Service (failures)" },
            new object[] { AuditNetworkPolicyServer, 3u, "Network Policy Server" }
        };

        /// <summary>
        /// Read by Start and PollSince; when false, events are taken only from the Security log and
        /// the service is never probed.
        /// </summary>
        public bool UseService;
        /// <summary>
        /// Called as (after, max) and returns the service's reply as a dictionary. The constructor
        /// sets it to FetchFromService; being internal, it can be swapped by other code in the
        /// assembly.
        /// </summary>
        internal Func<long, int, Dictionary<string, object>> serviceFetch;
        /// <summary>
        /// Returns whether the service is up; PollSince calls it before trying ConnectService
        /// again. Defaults to ServiceRunning.
        /// </summary>
        internal Func<bool> serviceProbe;
        /// <summary>
        /// Period of the pump timer in milliseconds. With 0 or less, no timer is created and
        /// service events arrive only through PollSince.
        /// </summary>
        internal int pollIntervalMs;
        /// <summary>
        /// Earliest time PollSince will probe the service again; Start, FallBackToLog and each
        /// probe push it 30 seconds ahead.
        /// </summary>
        internal DateTime serviceRetryUtc;
        /// <summary>
        /// True while events come from the service; volatile because PumpService and PollSince read
        /// it without holding stateLock.
        /// </summary>
        private volatile bool usingService;
        /// <summary>
        /// True between Start and Stop; FallBackToLog and JumpToNow leave the watcher alone when it
        /// is false.
        /// </summary>
        private bool started;
        /// <summary>
        /// Sequence number of the last service event handed on (or skipped as undecodable); guarded
        /// by positionLock.
        /// </summary>
        private long serviceCursor;
        /// <summary>
        /// The service's "inst" value; a different value means the service's sequence numbering
        /// started over.
        /// </summary>
        private string serviceInstance;
        /// <summary>
        /// Whether serviceCursor and serviceInstance may be reused by the next ConnectService.
        /// Start and FallBackToLog clear it, so a reconnect after those starts at the service's
        /// newest event.
        /// </summary>
        private bool cursorValid;
        private Timer pumpTimer;
        /// <summary>
        /// 0 or 1, swapped with Interlocked.Exchange so overlapping timer ticks and PollSince calls
        /// never pump at the same time.
        /// </summary>
        private int pumping;
        /// <summary>
        /// Consecutive fetches that returned no reply at all; the third one triggers FallBackToLog.
        /// </summary>
        private int serviceFailures;
        /// <summary>
        /// Set once the skipped-events message has been sent. It is never cleared here, so that
        /// message appears at most once per instance.
        /// </summary>
        private bool gapReported;
        /// <summary>
        /// Serializes Start, Stop, FallBackToLog, reconnects from PollSince and the watcher restart
        /// in JumpToNow.
        /// </summary>
        private readonly object stateLock;

        /// <summary>
        /// The order matters: ReadNamedProperties builds one XPath per entry and maps the returned
        /// values back by index.
        /// </summary>
        private static readonly string[] SelectorFields = new string[] { "ProcessID", "Application", "Direction", "SourceAddress", "SourcePort", "DestAddress", "DestPort", "Protocol", "FilterRTID", "LayerName" };
        private static readonly object SelectorLock = new object();              // built lazily, re-used
        private static EventLogPropertySelector selector;                        // set when building the selector fails once - never retried
        private static bool selectorFailed;

        // Services sharing a host process, told apart by a well-known port.
        // (protocol, port, label, service names)
        private static readonly object[][] PortServices = new object[][] {
            new object[] { 17, 5355, "LLMNR", new string[] { "Dnscache" } },
            new object[] { 17, 5353, "mDNS", new string[] { "Dnscache" } },
            new object[] { 17, 53, "DNS", new string[] { "Dnscache" } },
            new object[] { 17, 1900, "SSDP", new string[] { "SSDPSRV" } },
            new object[] { 17, 3702, "WS-Discovery", new string[] { "FDResPub", "fdPHost" } },
            new object[] { 17, 67, "DHCP", new string[] { "Dhcp" } },
            new object[] { 17, 68, "DHCP", new string[] { "Dhcp" } },
            new object[] { 17, 546, "DHCPv6", new string[] { "Dhcp" } },
            new object[] { 17, 547, "DHCPv6", new string[] { "Dhcp" } },
            new object[] { 17, 123, "NTP (time)", new string[] { "W32Time" } },
            new object[] { 17, 500, "IKE (VPN / IPsec)", new string[] { "IKEEXT" } },
            new object[] { 17, 4500, "IKE NAT-T (VPN / IPsec)", new string[] { "IKEEXT" } },
            new object[] { 6, 3389, "Remote Desktop", new string[] { "TermService" } },
            new object[] { 17, 3389, "Remote Desktop", new string[] { "TermService" } },
            new object[] { 6, 5985, "WinRM", new string[] { "WinRM" } },
            new object[] { 6, 5986, "WinRM", new string[] { "WinRM" } }
        };

        // IGMP traffic to a multicast group names the service that joins it.
        // (remote address, description, service names)
        private static readonly object[][] GroupServices = new object[][] {
            new object[] { "224.0.0.1", "an IGMP membership query to all hosts - only a multicast router sends it (Routing and Remote Access IGMP)", new string[] { "RemoteAccess" } },
            new object[] { "224.0.0.251", "joining the mDNS group", new string[] { "Dnscache" } },
            new object[] { "224.0.0.252", "joining the LLMNR group", new string[] { "Dnscache" } },
            new object[] { "239.255.255.250", "joining the SSDP / WS-Discovery group", new string[] { "SSDPSRV", "FDResPub", "fdPHost" } }
        };

        /// <summary>
        /// Cache for IpNatRunning. It is static, so every instance shares one result and one check
        /// time.
        /// </summary>
        private static bool ipNatRunning;
        private static DateTime ipNatCheckedUtc = DateTime.MinValue;

        // negotiated algorithms that count as weak
        private static readonly HashSet<string> WeakAlgorithms = new HashSet<string> { "%%8195", "%%8196", "%%8197", "%%8198", "%%8230", "%%8231", "%%16392", "%%16393", "%%16398", "%%16399" };

        /// <summary>
        /// On success, writes to policy a buffer holding one audit policy entry per GUID, which
        /// must be released with AuditFree. The native function returns a one-byte boolean, hence
        /// the U1 marshalling.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "AuditQuerySystemPolicy", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool AuditQuerySystemPolicy([In] Guid[] subcategories, uint count, out IntPtr policy);

        [DllImport("advapi32.dll", EntryPoint = "AuditFree")]
        private static extern void AuditFree(IntPtr buffer);

        /// <summary>
        /// Add and remove build a new combined delegate and publish it with CompareExchange,
        /// retrying when another thread changed the field in between, so concurrent subscriptions
        /// are not lost and no lock is taken.
        /// </summary>
        public event Action<FwEvent> OnEvent {
            add {
                Action<FwEvent> action = eventHandler;
                Action<FwEvent> action2;
                do {
                    action2 = action;
                    Action<FwEvent> value2 = (Action<FwEvent>)Delegate.Combine(action2, value);
                    action = Interlocked.CompareExchange(ref eventHandler, value2, action2);
                }
                while (action != action2);
            }
            remove {
                Action<FwEvent> action = eventHandler;
                Action<FwEvent> action2;
                do {
                    action2 = action;
                    Action<FwEvent> value2 = (Action<FwEvent>)Delegate.Remove(action2, value);
                    action = Interlocked.CompareExchange(ref eventHandler, value2, action2);
                }
                while (action != action2);
            }
        }

        /// <summary>
        /// Receives messages about fallbacks between sources, skipped service events, repeated read
        /// failures and exceptions thrown by OnEvent handlers.
        /// </summary>
        public event Action<string> OnError {
            add {
                Action<string> action = errorHandler;
                Action<string> action2;
                do {
                    action2 = action;
                    Action<string> value2 = (Action<string>)Delegate.Combine(action2, value);
                    action = Interlocked.CompareExchange(ref errorHandler, value2, action2);
                }
                while (action != action2);
            }
            remove {
                Action<string> action = errorHandler;
                Action<string> action2;
                do {
                    action2 = action;
                    Action<string> value2 = (Action<string>)Delegate.Remove(action2, value);
                    action = Interlocked.CompareExchange(ref errorHandler, value2, action2);
                }
                while (action != action2);
            }
        }

        /// <summary>
        /// Same compare-and-swap pattern as OnEvent; it carries the jump-to-now and late-log
        /// notices.
        /// </summary>
        public event Action<string> OnDiag {
            add { Action<string> tmp, prog = diagHandler; do { tmp = prog; Action<string> new_val = (Action<string>)Delegate.Combine(tmp, value); prog = Interlocked.CompareExchange(ref diagHandler, new_val, tmp); } while (prog != tmp); }
            remove { Action<string> tmp, prog = diagHandler; do { tmp = prog; Action<string> new_val = (Action<string>)Delegate.Remove(tmp, value); prog = Interlocked.CompareExchange(ref diagHandler, new_val, tmp); } while (prog != tmp); }
        }

        // when the last firewall event was received (UTC)
        public DateTime LastEventUtc { get; private set; }

        /// <summary>
        /// LastEventUtc starts at construction time, so the time since the last event is measured
        /// from when this object was created rather than from DateTime.MinValue.
        /// </summary>
        public FirewallLog() {
            positionLock = new object();
            ageLock = new object();
            serviceFetch = FetchFromService;
            serviceProbe = ServiceRunning;
            pollIntervalMs = 1000;
            stateLock = new object();
            LastEventUtc = DateTime.UtcNow;
        }

        // true when this record is older than MaxLag and the log has moved on since it was written
        private bool FellBehind(EventRecord record) {
            // Example with MaxLag 10 s: a record created at 12:00:00 and read at 12:00:30 is 30 s
            // old. If the newest log event is from 12:00:25, the 25 s gap exceeds MaxLag and the
            // result is true. If it is from 12:00:05, Windows itself wrote late, so the reader is
            // not behind and the result is false. Record times are compared with local
            // DateTime.Now.
            DateTime? te = record.TimeCreated;
            if (te == null || DateTime.Now - te.Value <= MaxLag) return false;
            DateTime? written = NewestEventTime();
            // If the newest event could not be read, the record is treated as behind, which leads
            // to a jump to now.
            if (written == null) return true;
            WarnIfLogLate(written.Value);
            return written.Value - te.Value > MaxLag;
        }

        // the newest firewall event's time, re-read at most every 5 seconds
        private DateTime? NewestEventTime() {
            // Within five seconds of the last lookup, the cached value is returned, even when that
            // value is null.
            lock (ageLock) { if ((DateTime.UtcNow - ageCheckedUtc).TotalSeconds < 5) return newestEventTime; }
            DateTime? fe = null;
            try {
                // With ReverseDirection set, the first record read is the newest matching one. Any
                // failure leaves fe null.
                EventLogQuery query = new EventLogQuery("Security", PathType.LogName, EventQuery);
                query.ReverseDirection = true;
                using (EventLogReader reader = new EventLogReader(query)) {
                    using (EventRecord last = reader.ReadEvent()) {
                        if (last != null) fe = last.TimeCreated;
                    }
                }
            } catch {
            }
            // The check time is stored even when the query failed, so a failing lookup is retried
            // at most once every five seconds.
            lock (ageLock) { ageCheckedUtc = DateTime.UtcNow; newestEventTime = fe; }
            return fe;
        }

        private void WarnIfLogLate(DateTime newest) {
            TimeSpan ts = DateTime.Now - newest;
            // Warns only when the newest event is at least 2 minutes old and no warning went out
            // in the last 60 minutes. For example, a newest event 3 minutes old produces "3 min
            // late".
            if (ts.TotalMinutes < 2 || (DateTime.UtcNow - lagWarnedUtc).TotalMinutes < 60) return;
            lagWarnedUtc = DateTime.UtcNow;
            string msg = "Windows writes the Security log " + FormatSpan(ts) + " late (the Windows event log service is overloaded - often an audit policy that logs every connection). Quametix still reads every event, but sees them that much later.";
            if (diagHandler != null) diagHandler(msg);
        }

        // true for events already received by record id,
        // otherwise moves the read position to this event
        private bool AlreadySeen(EventRecord record) {
            long? num = record.RecordId;
            // A record without an id counts as 0.
            long num2 = num != null ? num.GetValueOrDefault() : 0L;
            lock (positionLock) {
                // An id at or below the position is a duplicate, as happens when the watcher and a
                // poll both read the same record. Id 0 is never treated as seen and never moves
                // the position.
                if (num2 != 0 && num2 <= lastRecordId) return true;
                if (num2 > lastRecordId) {
                    lastRecordId = num2;
                    // If the bookmark can't be read, the older bookmark stays; a later resume from
                    // it rereads a few records, which the id check above then filters out.
                    try { lastBookmark = record.Bookmark; } catch { }
                }
                return false;
            }
        }

        /// <returns>null = the audit policy could not be read</returns>
        public static bool? AuditEnabled() {
            // Checks only the Filtering Platform Connection subcategory: true if success or
            // failure auditing is on, false if both are off, and null if the query fails or
            // throws.
            IntPtr p;
            NativeAuditPolicy st;
            try {
                Guid[] g = new Guid[] { new Guid(AuditFilteringConnection) };
                if (!AuditQuerySystemPolicy(g, 1, out p)) return null;
                try {
                    // Reads the single entry from the returned buffer; the finally block frees the
                    // buffer even if marshalling throws.
                    st = (NativeAuditPolicy)Marshal.PtrToStructure(p, typeof(NativeAuditPolicy));
                    return (st.PolicyFlags & 3) != 0;                     // success or failure bit set
                } finally { AuditFree(p); }
            } catch { return null; }
        }

        /// <returns>the names of the subcategories not audited as needed, null = the audit policy could not be read</returns>
        public static List<string> AuditMissing() {
            // Queries each subcategory separately and compares its flags with the required mask.
            // For example, Packet Drop requires 2: flags of 1 give 1 & 2 = 0, so it is listed,
            // while flags of 3 pass. Any failed query discards the partial list and returns null;
            // an empty list means everything is audited as needed.
            List<string> missing = new List<string>();
            foreach (object[] row in AuditSubcategories) {
                try {
                    IntPtr p;
                    Guid[] g = new Guid[] { new Guid((string)row[0]) };
                    if (!AuditQuerySystemPolicy(g, 1, out p)) return null;
                    try {
                        NativeAuditPolicy st = (NativeAuditPolicy)Marshal.PtrToStructure(p, typeof(NativeAuditPolicy));
                        uint wanted = (uint)row[1];
                        if ((st.PolicyFlags & wanted) != wanted) missing.Add((string)row[2]);
                    } finally { AuditFree(p); }
                } catch { return null; }
            }
            return missing;
        }

        /// <summary>
        /// Runs auditpol once per subcategory, in sequence, with the same requirements as
        /// AuditSubcategories: mask 3 enables success and failure, mask 2 only failure. Failures
        /// are silent, so a caller can confirm the result with AuditMissing.
        /// </summary>
        public static void EnableAudit() {
            RunHidden("auditpol", "/set /subcategory:" + AuditFilteringConnection + " /success:enable /failure:enable");
            RunHidden("auditpol", "/set /subcategory:" + AuditPacketDrop + " /failure:enable");
            RunHidden("auditpol", "/set /subcategory:" + AuditIPsecMainMode + " /success:enable /failure:enable");
            RunHidden("auditpol", "/set /subcategory:" + AuditIPsecQuickMode + " /success:enable /failure:enable");
            RunHidden("auditpol", "/set /subcategory:" + AuditLogon + " /failure:enable");
            RunHidden("auditpol", "/set /subcategory:" + AuditKerberos + " /failure:enable");
            RunHidden("auditpol", "/set /subcategory:" + AuditNetworkPolicyServer + " /success:enable /failure:enable");
        }

        /// <summary>
        /// Starts the program without a shell or window and blocks until it exits. The exit code is
        /// not checked, and any exception, such as the program not being found, is swallowed.
        /// </summary>
        private static void RunHidden(string file, string arg) {
            try {
                ProcessStartInfo psi = new ProcessStartInfo(file, arg);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi)) p.WaitForExit();
            } catch { }                                                  // best-effort
        }

        // true while the events come from the protection service
        public bool IsRemote {
            get { return usingService; }
        }

        /// <summary>
        /// If UseService is set and the service answers, the service is used. Otherwise, the next
        /// service probe is set 30 seconds out, the saved cursor is invalidated and the log watcher
        /// is started.
        /// </summary>
        public void Start() {
            lock (stateLock) {
                started = true;
                if (UseService && ConnectService()) return;
                serviceRetryUtc = DateTime.UtcNow.AddSeconds(30);
                cursorValid = false;
                StartWatcher();
            }
        }

        // switches to the protection service, starting at its newest event
        private bool ConnectService() {
            // Asks for events after long.MaxValue with a maximum of 0 and uses only "ok", "last"
            // and "inst" from the reply. The reply must have "ok" equal to "True" and a numeric
            // "last", or the method returns false.
            Dictionary<string, object> r;
            try { r = serviceFetch(long.MaxValue, 0); } catch { r = null; }
            long last;
            if (r == null || PipeClient.GetString(r, "ok") != "True") return false;
            if (!long.TryParse(PipeClient.GetString(r, "last"), out last)) return false;
            string inst = PipeClient.GetString(r, "inst");
            lock (positionLock) {
                // The saved cursor is kept only when it is valid, from the same instance and not
                // ahead of the service. Example: cursor 500, service last 520, same inst: events
                // 501 to 520 are pumped next. If the instance differs, or last is 300, the cursor
                // becomes the service's newest event.
                if (!cursorValid || inst != serviceInstance || serviceCursor > last) {
                    serviceInstance = inst;
                    serviceCursor = last;
                }
                cursorValid = true;
                // Clearing the log position means a later fallback starts the watcher at the
                // newest log event instead of replaying everything logged while the service was in
                // use.
                lastRecordId = 0L;
                lastBookmark = null;
            }
            // The log watcher is stopped so the same event does not arrive from both sources.
            StopWatcher();
            usingService = true;
            serviceFailures = 0;
            // The timer is created only if none exists; its first tick and its period are both
            // pollIntervalMs.
            if (pumpTimer == null && pollIntervalMs > 0) pumpTimer = new Timer(OnPumpTimer, null, pollIntervalMs, pollIntervalMs);
            return true;
        }

        // fetches new events from the protection service in up to four batches
        private int PumpService() {
            // Returns 0 at once when not in service mode or when another thread is already
            // pumping.
            if (!usingService || Interlocked.Exchange(ref pumping, 1) == 1) return 0;
            int shown = 0;
            try {
                // Up to four requests of at most 5000 events each, so one call can work through a
                // larger backlog while its duration stays bounded. usingService is checked again
                // before each batch because FallBackToLog may clear it meanwhile.
                for (int batch = 0; batch < 4 && usingService; batch++) {
                    long after;
                    string inst;
                    lock (positionLock) { after = serviceCursor; inst = serviceInstance; }
                    Dictionary<string, object> r;
                    try { r = serviceFetch(after, 5000); } catch { r = null; }
                    if (r == null || PipeClient.GetString(r, "ok") != "True") {
                        // A missing reply is tolerated twice and the third in a row falls back to
                        // the log. A reply with "ok" not equal to "True" falls back at once, using
                        // the service's "error" text.
                        if (r != null || ++serviceFailures >= 3) FallBackToLog(r == null ? "the Quametix Protection service does not answer" : "the Quametix Protection service: " + PipeClient.GetString(r, "error"));
                        return shown;
                    }
                    serviceFailures = 0;
                    long first, last, from;
                    // Fields that fail to parse stay 0.
                    long.TryParse(PipeClient.GetString(r, "first"), out first);
                    long.TryParse(PipeClient.GetString(r, "last"), out last);
                    long.TryParse(PipeClient.GetString(r, "from"), out from);
                    string inst2 = PipeClient.GetString(r, "inst");
                    if (inst2 != inst) {       // a new service instance: its sequence starts over
                        // Resetting the cursor to 0 makes the next batch read the new instance's
                        // sequence from its start; this retry uses one of the four batches.
                        lock (positionLock) { serviceInstance = inst2; serviceCursor = 0; }
                        continue;
                    }
                    // Example: cursor 100 with a batch starting at 105 means 101 to 104 are gone,
                    // so 4 events are reported as skipped. The after > 0 test leaves out the first
                    // fetch after a cursor reset.
                    if (from > after + 1 && after > 0 && !gapReported && errorHandler != null) {
                        gapReported = true;
                        errorHandler("live log: " + (from - after - 1) + " event(s) skipped - the window could not keep up with the protection service");
                    }
                    object ev;
                    object[] events = r.TryGetValue("ev", out ev) ? ev as object[] : null;
                    int n = events == null ? 0 : events.Length;
                    for (int i = 0; i < n; i++) {
                        // The cursor is advanced before parsing, on the basis that events[i] has
                        // sequence number from + i. An undecodable event, or one whose handler
                        // throws, is therefore not fetched again.
                        lock (positionLock) { serviceCursor = from + i; }
                        FwEvent f = EventRingBuffer.Parse(events[i] as string);
                        if (f == null) continue;                          // undecodable record - skipped
                        LastEventUtc = DateTime.UtcNow;
                        // Handler exceptions are sent to OnError and the loop goes on with the
                        // next event; an event whose handler throws is not counted in shown.
                        try { if (eventHandler != null) eventHandler(f); shown++; } catch (Exception ex) { if (errorHandler != null) errorHandler(ex.Message); }
                    }
                    // An empty batch ends the call, and a cursor beyond the service's last
                    // sequence is pulled back to it. Example: cursor 900 and last 800 give a
                    // cursor of 800.
                    if (n == 0) { lock (positionLock) { if (serviceCursor > last) serviceCursor = last; } break; }
                    // Stops once the batch reached the service's last event. Example: from 101
                    // with 5000 events covers up to 5100, so with last 5100 the loop ends, and
                    // with last 7000 it fetches again.
                    if (from + n - 1 >= last) break;
                }
            } finally {
                // Cleared in finally so an exception or early return never leaves the pump locked
                // out.
                Interlocked.Exchange(ref pumping, 0);
            }
            return shown;
        }

        /// <summary>
        /// Does nothing unless started and in service mode, so fallback requests racing from the
        /// timer and PollSince report only once. Clearing cursorValid makes the next reconnect
        /// start at the service's newest event.
        /// </summary>
        private void FallBackToLog(string reason) {
            lock (stateLock) {
                if (!usingService || !started) return;
                usingService = false;
                StopPumpTimer();
                cursorValid = false;
                if (errorHandler != null) errorHandler("live log: " + reason + " - reading the Security log directly");
                serviceRetryUtc = DateTime.UtcNow.AddSeconds(30);
                StartWatcher();
            }
        }

        /// <summary>
        /// The field is cleared before disposing, so ConnectService can create a fresh timer. A
        /// tick already running finds usingService cleared, because every caller sets it false
        /// first.
        /// </summary>
        private void StopPumpTimer() {
            Timer svc = pumpTimer;
            pumpTimer = null;
            if (svc != null) { try { svc.Dispose(); } catch { } }
        }

        private void StartWatcher() {
            // With no position yet, the newest matching record becomes the position, so the
            // existing backlog is not replayed. A watcher created without a bookmark reports only
            // events written after it is enabled.
            if (lastRecordId == 0L) {
                // first start: begin after the newest event already in the log
                try {
                    EventLogQuery query = new EventLogQuery("Security", PathType.LogName, EventQuery);
                    query.ReverseDirection = true;
                    using (EventLogReader init = new EventLogReader(query)) {
                        using (EventRecord last = init.ReadEvent()) {
                            if (last != null) {
                                lock (positionLock) { lastRecordId = last.RecordId ?? 0L; try { lastBookmark = last.Bookmark; } catch { } }
                            }
                        }
                    }
                } catch { }
            }
            EventLogQuery ql = new EventLogQuery("Security", PathType.LogName, EventQuery);
            watcher = new EventLogWatcher(ql);
            watcher.EventRecordWritten += OnEventWritten;
            // If enabling fails, for example without access to the Security log, the error goes to
            // OnError. The watcher object stays in the field, and polling keeps trying to read.
            try { watcher.Enabled = true; }
            catch (Exception ex) { if (errorHandler != null) errorHandler("Cannot read the Security log (run as administrator): " + ex.Message); }
        }

        /// <returns>how many new events were shown</returns>
        public int PollSince() {
            // In service mode this pumps the service. Otherwise it may reconnect to the service,
            // and if not, it reads the log with only one reader at a time.
            if (usingService) return PumpService();
            if (UseService && started && DateTime.UtcNow >= serviceRetryUtc) {
                // The next retry time is moved forward before probing, so a slow or failing probe
                // is not repeated on every poll.
                serviceRetryUtc = DateTime.UtcNow.AddSeconds(30);
                bool up = false;
                try { up = serviceProbe(); } catch { }
                if (up) {
                    lock (stateLock) {
                        // Checked again under stateLock because Stop or another reconnect may have
                        // run between the probe and the lock. After a successful switch, events
                        // arrive with the next pump, so this call returns 0.
                        if (started && !usingService && ConnectService()) {
                            if (errorHandler != null) errorHandler("live log: from the Quametix Protection service again");
                            return 0;
                        }
                    }
                }
            }
            // A second concurrent caller returns 0 instead of reading the same range twice.
            if (Interlocked.Exchange(ref polling, 1) == 1) return 0;
            try {
                return ReadNewEvents();
            } finally {
                Interlocked.Exchange(ref polling, 0);
            }
        }

        // reads every firewall event after the last one received
        private int ReadNewEvents() {
            // The watcher thread only sets the flag; the jump happens here, and it moves
            // lastRecordId to the newest event before the read below.
            if (catchingUp) JumpToNow(null);
            long after;
            EventBookmark mark;
            // The position is taken as a snapshot; the watcher may advance it during the read, and
            // AlreadySeen filters anything it delivered.
            lock (positionLock) { after = lastRecordId; mark = lastBookmark; }
            int shown = 0;
            try {
                EventLogReader reader = null;
                // A bookmark positions the reader right after the last delivered record. If the
                // reader can't be created from it, the id query below is used instead.
                if (mark != null) {
                    try {
                        reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName, EventQuery), mark);
                    } catch {
                        reader = null;
                    }
                }
                // Example: with after = 1200, the query ends in "and EventRecordID>1200]]". With
                // after = 0, every retained matching record qualifies, and FellBehind then usually
                // triggers a jump at the first stale one.
                if (reader == null) reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName, "*[System[(" + EventIdFilter + ") and EventRecordID>" + after + "]]"));
                using (reader) {
                    for (EventRecord record = reader.ReadEvent(); record != null; record = reader.ReadEvent()) {
                        using (record) {
                            // At the first stale record, the remaining backlog is abandoned;
                            // JumpToNow moves to the newest event and reports the skip.
                            if (FellBehind(record)) {
                                JumpToNow(record.TimeCreated);
                                break;
                            }
                            // AlreadySeen advances the position before conversion, so a record
                            // whose conversion or handler throws is not read again.
                            if (AlreadySeen(record)) continue;
                            LastEventUtc = DateTime.UtcNow;
                            try {
                                FwEvent ev = ToFwEvent(record);
                                if (ev != null && eventHandler != null) eventHandler(ev);
                                shown++;
                            } catch (Exception ex) {
                                if (errorHandler != null) errorHandler(ex.Message);
                            }
                        }
                    }
                }
                // The failure count resets after a complete pass. From the third consecutive
                // failure onward, every failure is reported.
                readFailures = 0;
            } catch (Exception ex) {
                if (++readFailures >= 3 && errorHandler != null) errorHandler("reading the Security log failed " + readFailures + " times: " + ex.Message);
            }
            return shown;
        }

        // skips everything up to the newest event and restarts the watcher there
        private void JumpToNow(DateTime? behindSince) {
            // Reads the newest matching record; the position only ever moves forward here, never
            // back.
            EventRecord newest = null;
            try {
                EventLogQuery query = new EventLogQuery("Security", PathType.LogName, EventQuery);
                query.ReverseDirection = true;
                using (EventLogReader reader = new EventLogReader(query)) {
                    newest = reader.ReadEvent();
                }
            } catch {
            }
            long before;
            long newestId = 0L;
            lock (positionLock) {
                before = lastRecordId;
                if (newest != null) {
                    newestId = newest.RecordId ?? 0L;
                    if (newestId > lastRecordId) {
                        lastRecordId = newestId;
                        try { lastBookmark = newest.Bookmark; } catch { }
                    }
                }
            }
            DateTime? newestTime = null;
            // TimeCreated is read in its own try block, and the record is disposed by hand because
            // it is used outside a using block.
            try {
                if (newest != null) newestTime = newest.TimeCreated;
            } catch {
            }
            if (newest != null) newest.Dispose();
            // In log mode, the watcher is replaced; the new one subscribes at the current end of
            // the log and leaves behind whatever the old one had not delivered.
            lock (stateLock) {
                if (started && !usingService) {
                    StopWatcher();
                    StartWatcher();
                }
            }
            // Clearing the flag lets the watcher deliver again; LastEventUtc is refreshed so the
            // jump counts as activity.
            catchingUp = false;
            LastEventUtc = DateTime.UtcNow;
            // Example: a stale record from 12:00:00 with the newest at 12:03:30 gives 3 minutes 30
            // seconds, shown as "3 min". Called from the catching-up path with no time, it reports
            // MaxLag, shown as "10 s".
            TimeSpan behind = behindSince == null ? MaxLag : (newestTime ?? DateTime.Now) - behindSince.Value;
            // Counts record ids, which also include Security events outside the filter, hence
            // "about". Example: before 1000 and newest 6000 give 5000; before 0 gives 0.
            long skipped = before > 0 && newestId > before ? newestId - before : 0L;
            string msg = "Live log jumped to now: it was " + FormatSpan(behind) + " behind (a flood of firewall events)"
                + (skipped > 0 ? " - about " + skipped.ToString("N0", CultureInfo.InvariantCulture) + " Security log events in between were skipped (not shown, not checked)" : "");
            if (diagHandler != null) diagHandler(msg);
        }

        private static string FormatSpan(TimeSpan ts) {
            // Examples: 1.5 hours gives "1 h 30 min", 90 seconds gives "1 min", and 0.4 seconds or
            // a negative span gives "1 s" because of the floor of 1.
            if (ts.TotalHours >= 1) return (int)ts.TotalHours + " h " + ts.Minutes + " min";
            if (ts.TotalMinutes >= 1) return (int)ts.TotalMinutes + " min";
            return (int)Math.Max(1, ts.TotalSeconds) + " s";
        }

        /// <summary>
        /// Clearing started first stops FallBackToLog and JumpToNow from starting the watcher
        /// again. The log position and service cursor are kept, so a Restart can resume from them.
        /// </summary>
        public void Stop() {
            lock (stateLock) {
                started = false;
                usingService = false;
                StopPumpTimer();
                StopWatcher();
            }
        }

        private void StopWatcher() {
            EventLogWatcher w = watcher;
            watcher = null;
            if (w != null) {
                try { w.Enabled = false; } catch { }
                try { w.Dispose(); } catch { }
            }
        }

        public void Restart() {
            Stop();
            Start();
        }

        /// <param name="problem">true when the log is full or near its size limit without overwriting</param>
        public static string SecurityLogStatus(out bool problem) {
            // Flags a problem when the log reports itself full, or when, in Retain or AutoBackup
            // mode, the file passes 95% of the limit. Example: with a 20 MB limit in Retain mode,
            // a 19.5 MB file is above 19 MB and is flagged; in Circular mode a nearly full log is
            // not.
            problem = false;
            try {
                EventLogConfiguration cfg = new EventLogConfiguration("Security");
                EventLogInformation info = new EventLogSession().GetLogInformation("Security", PathType.LogName);
                long limit = cfg.MaximumSizeInBytes;
                long size = info.FileSize ?? 0L;
                bool full = info.IsLogFull ?? false;
                bool retainFull = cfg.LogMode == EventLogMode.Retain || cfg.LogMode == EventLogMode.AutoBackup;
                if (full || (retainFull && limit > 0 && size > limit * 0.95)) problem = true;
                return string.Format(CultureInfo.InvariantCulture, "Security log {0:0}/{1:0} MB, mode={2}{3}",
                                     size / 1048576.0, limit / 1048576.0, cfg.LogMode, full ? ", FULL" : "");
            } catch (Exception ex) { return "log status unknown: " + ex.Message; }
        }

        /// <returns>null when the log is already at least 512 MB, otherwise what was done</returns>
        public static string EnsureSecurityLogSize() {
            try {
                EventLogConfiguration cfg = new EventLogConfiguration("Security");
                // Example: a 20 MB limit is raised to 512 MB and the message says "from 20 MB". A
                // limit already at 512 MB or more returns null, and errors come back as text
                // instead of exceptions.
                if (cfg.MaximumSizeInBytes >= 512L * 1024 * 1024) return null;
                long old = cfg.MaximumSizeInBytes;
                cfg.MaximumSizeInBytes = 512L * 1024 * 1024;
                cfg.SaveChanges();
                return "Security log enlarged from " + (old / 1048576) + " MB to 512 MB (firewall auditing writes many events - older security events would be lost within minutes)";
            } catch (Exception ex) { return "could not enlarge the Security log: " + ex.Message; }
        }

        public static bool FixSecurityLog(out string msg) {
            try {
                EventLogConfiguration cfg = new EventLogConfiguration("Security");
                // A limit already above 64 MB is kept; only smaller limits are raised. On failure,
                // the exception message is returned in msg together with false.
                cfg.LogMode = EventLogMode.Circular;      // overwrite the oldest events, never go read-only
                if (cfg.MaximumSizeInBytes < 64L * 1024 * 1024) cfg.MaximumSizeInBytes = 64L * 1024 * 1024; // at least 64 MB
                cfg.SaveChanges();
                msg = "Security log set to overwrite-as-needed (" + (cfg.MaximumSizeInBytes / 1048576) + " MB).";
                return true;
            } catch (Exception ex) { msg = ex.Message; return false; }
        }

        internal FwEvent ToFwEvent(EventRecord record) {
            // Connection events (5156, 5157, 5152) first try the property selector and use the XML
            // only when it returns null; IPsec events always use the XML. A missing creation time
            // becomes the current local time.
            int id = record.Id;
            bool connection = id == 5156 || id == 5157 || id == 5152;
            Dictionary<string, string> data = connection ? ReadNamedProperties(record) : null;
            if (data == null) data = ReadEventData(record);
            DateTime time = record.TimeCreated ?? DateTime.Now;
            return connection ? BuildFirewallEvent(id, data, time) : BuildIPsecEvent(id, data, time);
        }

        // the event's named data fields, from its XML
        internal static Dictionary<string, string> ReadEventData(EventRecord record) {
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading the XML fetches no external resources. Data elements
            // without a Name are skipped, a repeated name keeps its last value, and keys ignore
            // case.
            doc.XmlResolver = null;
            doc.LoadXml(record.ToXml());
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("e", "http://schemas.microsoft.com/win/2004/08/events/event");
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode node in doc.SelectNodes("//e:EventData/e:Data", ns)) {
                string name = node.Attributes != null && node.Attributes["Name"] != null ? node.Attributes["Name"].Value : null;
                if (name != null) result[name] = node.InnerText;
            }
            return result;
        }

        // the connection event's fields through a property selector - no XML built; null = use the XML
        internal static Dictionary<string, string> ReadNamedProperties(EventRecord record) {
            // Returns null, sending the caller to the XML path, when the record is not an
            // EventLogRecord, the selector could not be built, reading throws, the count differs
            // from SelectorFields, or any value can't be turned into text by PropertyText.
            EventLogRecord logRecord = record as EventLogRecord;
            if (logRecord == null || selectorFailed) return null;
            IList<object> values;
            try {
                // The selector is built once for the whole process, and reading through it also
                // holds the lock, so watcher and poll threads take turns here.
                lock (SelectorLock) {
                    if (selector == null) {
                        string[] paths = new string[SelectorFields.Length];
                        for (int i = 0; i < paths.Length; i++) paths[i] = "Event/EventData/Data[@Name='" + SelectorFields[i] + "']";
                        try {
                            selector = new EventLogPropertySelector(paths);
                        } catch {
                            // Once building fails, selectorFailed is never cleared, so every later
                            // connection event takes the XML path.
                            selectorFailed = true;
                            return null;
                        }
                    }
                    values = logRecord.GetPropertyValues(selector);
                }
            } catch {
                return null;
            }
            if (values == null || values.Count != SelectorFields.Length) return null;
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < SelectorFields.Length; i++) {
                string text = PropertyText(values[i]);
                if (text == null) return null;
                result[SelectorFields[i]] = text;
            }
            return result;
        }

        private static string PropertyText(object value) {
            // Strings pass through unchanged and integer types are formatted with the invariant
            // culture; null or any other type gives null, which makes ReadNamedProperties give up
            // on the record.
            if (value is string) return (string)value;
            if (value is uint || value is ulong || value is ushort || value is byte || value is int || value is long || value is short || value is sbyte)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            return null;
        }

        internal static FwEvent BuildFirewallEvent(int id, Dictionary<string, string> data, DateTime time) {
            FwEvent ev = new FwEvent();
            ev.Time = time;
            // 5156 becomes Allowed and 5157 Blocked; anything else, in practice 5152, becomes
            // Dropped. Missing fields come back as "" from Value and become 0 in the numeric
            // fields.
            ev.Action = id == 5156 ? "Allowed" : id == 5157 ? "Blocked" : "Dropped";
            ev.Direction = NormalizeDirection(Value(data, "Direction"));
            ev.Protocol = IpProtocolCatalog.FormatProtocol(Value(data, "Protocol"));
            ev.ProtoNum = ToInt(Value(data, "Protocol"));
            ev.SrcIp = Canonical(Value(data, "SourceAddress"));
            ev.DstIp = Canonical(Value(data, "DestAddress"));
            ev.SrcPort = ToInt(Value(data, "SourcePort"));
            ev.DstPort = ToInt(Value(data, "DestPort"));
            ev.Process = OrDash(Value(data, "Application"));
            ev.Pid = ToInt(Value(data, "ProcessID"));
            ev.LayerName = Value(data, "LayerName");
            ev.FilterId = ToULong(Value(data, "FilterRTID"));
            if (ev.Direction == "Inbound" && NetworkInfo.IsLoopbackAddress(ev.SrcIp) && !NetworkInfo.IsLoopbackAddress(ev.DstIp)) {
                string ip = ev.SrcIp;
                ev.SrcIp = ev.DstIp;
                ev.DstIp = ip;
                int port = ev.SrcPort;
                ev.SrcPort = ev.DstPort;
                ev.DstPort = port;
            }
            // Services are attributed only for svchost.exe with a known process id; other events
            // leave Service and ServiceInfo unset.
            if (ev.Pid > 0 && ev.Process.EndsWith("svchost.exe", StringComparison.OrdinalIgnoreCase)) {
                // The local port is the destination for inbound traffic and the source for
                // outbound traffic; the remote port is the other one.
                int localPort = ev.Direction == "Inbound" ? ev.DstPort : ev.SrcPort;
                int remotePort = ev.Direction == "Inbound" ? ev.SrcPort : ev.DstPort;
                List<ServiceDirectory.ServiceInfo> services = ServiceDirectory.GetServicesForProcess(ev.Pid);
                // The port owner is looked up at the event's time in UTC; this code relies on it
                // returning "" (not null) when there is no owner.
                string owner = PortOwnerLookup.LookupOwner(ev.ProtoNum, localPort, ev.Pid, ev.Time.ToUniversalTime());
                ServiceDirectory.ServiceInfo svc = null;
                if (owner.Length > 0 && services != null) {
                    foreach (ServiceDirectory.ServiceInfo s in services) {
                        if (string.Equals(s.ServiceName, owner, StringComparison.OrdinalIgnoreCase)) {
                            svc = s;
                            break;
                        }
                    }
                }
                // Without an exact owner, a process that hosts a single service is attributed to
                // that service.
                if (svc == null && services != null && services.Count == 1) svc = services[0];
                if (svc != null) {
                    ev.Service = svc.ServiceName;
                    ev.ServiceInfo = svc.ServiceName + (string.IsNullOrEmpty(svc.DisplayName) ? "" : " - " + svc.DisplayName)
                        + (owner.Length > 0 && localPort > 0 ? "   (exact: this service owns local port " + localPort + ")" : "");
                } else if (services != null && services.Count > 1 && ev.Direction == "Inbound" && IpNatRunning() && (svc = services.Find(IsRemoteAccess)) != null) {
                    ev.Service = svc.ServiceName;
                    ev.ServiceInfo = svc.ServiceName + " - " + svc.DisplayName + "   (determined: Routing and Remote Access NAT receives traffic for all ports of the NAT/public interface; no other service in this process has a socket on port " + localPort + ")";
                } else if (services != null && services.Count > 1 && ev.ProtoNum == 2 && ev.Direction == "Outbound" && (svc = FindServiceByGroup(ev.DstIp, services)) != null) {
                    ev.Service = svc.ServiceName;
                    ev.ServiceInfo = svc.ServiceName + (string.IsNullOrEmpty(svc.DisplayName) ? "" : " - " + svc.DisplayName)
                        + "   (determined by the protocol: " + DescribeGroupAddress(ev.DstIp) + ")";
                } else if (services != null && services.Count > 1 && (svc = FindServiceByPort(ev.ProtoNum, localPort, remotePort, services)) != null) {
                    ev.Service = svc.ServiceName;
                    ev.ServiceInfo = svc.ServiceName + (string.IsNullOrEmpty(svc.DisplayName) ? "" : " - " + svc.DisplayName)
                        + "   (determined by the protocol: " + DescribePortRow(ev.ProtoNum, localPort, remotePort) + " is this service's)";
                } else if (services != null && services.Count > 1) {
                    // The explanation depends on whether the event carried any port at all.
                    string why = ev.SrcPort == 0 && ev.DstPort == 0
                        ? "Windows recorded this without any port, so the socket tag cannot say which service"
                        : "no socket was open on local port " + localPort + " to tell which";
                    ev.Service = "one of " + services.Count + " services";
                    ev.ServiceInfo = "one of these " + services.Count + " services sharing this process (" + why + "):; " + ServiceDirectory.GetServiceDescriptions(ev.Pid);
                }
            }
            return ev;
        }

        private static object[] FindPortRow(int protocol, int localPort, int remotePort) {
            foreach (object[] row in PortServices) {
                // The first row matching the protocol and either port wins, so row order decides.
                // Example: UDP with local port 53 and remote port 5353 hits the mDNS row before
                // the DNS row.
                if ((int)row[0] == protocol && ((int)row[1] == localPort || (int)row[1] == remotePort)) return row;
            }
            return null;
        }

        internal static ServiceDirectory.ServiceInfo FindServiceByPort(int protocol, int localPort, int remotePort, List<ServiceDirectory.ServiceInfo> services) {
            object[] row = FindPortRow(protocol, localPort, remotePort);
            if (row == null || services == null) return null;
            // Exactly one of the process's services must appear in the row's name list. Example: a
            // process that hosts both FDResPub and fdPHost gets two hits for WS-Discovery, so the
            // result is null.
            List<ServiceDirectory.ServiceInfo> hits = services.FindAll(s => Array.Exists((string[])row[3], n => string.Equals(n, s.ServiceName, StringComparison.OrdinalIgnoreCase)));
            return hits.Count == 1 ? hits[0] : null;
        }

        internal static ServiceDirectory.ServiceInfo FindServiceByGroup(string address, List<ServiceDirectory.ServiceInfo> services) {
            if (services == null) return null;
            foreach (object[] row in GroupServices) {
                // The address is compared as an exact string, so it relies on the canonical form
                // produced by Canonical; the first matching row decides, even when it yields no
                // single service.
                if ((string)row[0] != address) continue;
                object[] match = row;
                List<ServiceDirectory.ServiceInfo> hits = services.FindAll(s => Array.Exists((string[])match[2], n => string.Equals(n, s.ServiceName, StringComparison.OrdinalIgnoreCase)));
                return hits.Count == 1 ? hits[0] : null;
            }
            return null;
        }

        private static string DescribeGroupAddress(string address) {
            foreach (object[] row in GroupServices) {
                if ((string)row[0] == address) return (string)row[1] + " (" + address + ")";
            }
            return address;
        }

        private static string DescribePortRow(int protocol, int localPort, int remotePort) {
            object[] row = FindPortRow(protocol, localPort, remotePort);
            // Names the row that matched, with its own port. With no match, the result is "".
            return row != null ? (string)row[2] + " (port " + (int)row[1] + ")" : "";
        }

        // whether the Routing and Remote Access NAT runs, re-checked at most once a minute
        private static bool IpNatRunning() {
            // Within 60 seconds of the last check, the cached result is returned. A failed service
            // query counts as not running and is cached like any other result.
            if ((DateTime.UtcNow - ipNatCheckedUtc).TotalSeconds < 60) return ipNatRunning;
            bool running = false;
            try {
                using (ServiceController sc = new ServiceController("IPNat")) {
                    running = sc.Status == ServiceControllerStatus.Running;
                }
            } catch {
            }
            ipNatRunning = running;
            ipNatCheckedUtc = DateTime.UtcNow;
            return running;
        }

        private static FwEvent BuildIPsecEvent(int id, Dictionary<string, string> data, DateTime time) {
            // IPsec events always get direction Outbound, protocol number 50 and process "-", with
            // the local address as source whatever the negotiation role.
            string local = Canonical(Value(data, "LocalAddress"));
            string remote = Canonical(Value(data, "RemoteAddress"));
            Func<string, string> text = name => MessageResolver.ResolveMessage(Value(data, name));
            // Compares raw field values, before MessageResolver turns them into text, against
            // WeakAlgorithms; true if any one listed field matches.
            Func<string[], bool> weak = names => {
                foreach (string name in names) {
                    if (WeakAlgorithms.Contains(Value(data, name))) return true;
                }
                return false;
            };
            Func<string, string, string> endpoint = Endpoint;
            FwEvent ev = new FwEvent();
            ev.Time = time;
            ev.Kind = "ipsec";
            ev.Action = "IPsec";
            ev.Direction = "Outbound";
            ev.SrcIp = local;
            ev.DstIp = remote;
            ev.Process = "-";
            ev.ProtoNum = 50;
            ev.Protocol = "IPsec";
            string line;
            // Each case builds the readable line from the fields that event id carries. An id not
            // handled here returns null, and the caller then delivers nothing for it.
            switch (id) {
            case 4650:
            case 4651:
                ev.Weak = weak(new string[] { "MMCipherAlg", "MMIntegrityAlg", "DHGroup" });
                line = "IPsec key exchange established, local=" + endpoint(local, Value(data, "LocalKeyModPort"))
                    + ", remote=" + endpoint(remote, Value(data, "RemoteKeyModPort"))
                    + ", " + JoinParts(text("KeyModName"), text("MMAuthMethod"), JoinAlgorithms(text("MMCipherAlg"), text("MMIntegrityAlg")), text("DHGroup"), text("Role"));
                break;
            case 4652:
            case 4653:
                ev.Failed = true;
                line = "IPsec key exchange FAILED, local=" + endpoint(local, Value(data, "LocalKeyModPort"))
                    + ", remote=" + endpoint(remote, Value(data, "RemoteKeyModPort"))
                    + FailureText(text("FailureReason"), text("FailurePoint"));
                break;
            case 4654:
                ev.Failed = true;
                line = "IPsec tunnel FAILED, local=" + endpoint(local, Value(data, "LocalPort"))
                    + ", remote=" + endpoint(remote, Value(data, "RemotePort"))
                    + FailureText(text("FailureReason"), text("FailurePoint"));
                break;
            case 4976:
            case 4977:
            case 4978:
                ev.Failed = true;
                line = "IPsec INVALID negotiation packet ("
                    + (id == 4976 ? "key exchange" : id == 4977 ? "tunnel setup" : "extended mode")
                    + "), local=" + local + ", remote=" + remote
                    + (text("KeyModName").Length > 0 ? ", " + text("KeyModName") : "")
                    + " - a misconfigured IPsec/VPN peer, or a probe";
                break;
            case 4655:
                line = "IPsec key exchange ended, local=" + local + ", remote=" + remote
                    + (text("KeyModName").Length > 0 ? ", " + text("KeyModName") : "");
                break;
            case 5451:
                ev.Weak = weak(new string[] { "EspAuthType", "CipherType", "AhAuthType" });
                int lifetime;
                // Example: 3600 seconds gives "re-key every 60 min" and 90 seconds gives "re-key
                // every 90 s"; 0 or an unparsable value leaves the part out.
                int.TryParse(Value(data, "LifetimeSeconds"), out lifetime);
                string esp = JoinAlgorithms(text("EspAuthType"), text("CipherType"));
                line = "IPsec tunnel established, local=" + endpoint(local, Value(data, "LocalPort"))
                    + ", remote=" + endpoint(remote, Value(data, "RemotePort"))
                    + ", protects " + DescribeProtected(Value(data, "IpProtocol"), Value(data, "LocalPort"), Value(data, "RemotePort"))
                    + ", " + JoinParts(esp.Length > 0 ? "ESP " + esp : "",
                                       text("AhAuthType").Length > 0 ? "AH " + text("AhAuthType") : "",
                                       text("Mode"),
                                       text("Role"),
                                       lifetime > 0 ? "re-key every " + (lifetime >= 120 ? (lifetime / 60) + " min" : lifetime + " s") : "");
                break;
            case 5452:
                line = "IPsec tunnel ended (closed or re-keyed), local=" + endpoint(local, Value(data, "LocalPort")) + ", remote=" + endpoint(remote, Value(data, "RemotePort"));
                break;
            default:
                return null;
            }
            // The weakness note is appended after the switch, so both the key-exchange and tunnel
            // cases get it.
            if (ev.Weak) line += "  - WEAK ENCRYPTION (outdated algorithms)";
            ev.RawLine = line;
            return ev;
        }

        private static string DescribeProtected(string ipProtocol, string localPort, string remotePort) {
            int proto;
            // Protocol 0 or a non-number means the tunnel covers all traffic. UDP with port 1701
            // on either side is labelled L2TP.
            if (!int.TryParse(ipProtocol, out proto) || proto == 0) return "all traffic";
            if (proto == 17 && (localPort == "1701" || remotePort == "1701")) return "L2TP VPN (UDP 1701)";
            // The remote port is preferred over the local one; "0" counts as no port. Example:
            // protocol 6 with remote port 443 gives the formatted protocol followed by " 443".
            string port = remotePort.Length > 0 && remotePort != "0" ? remotePort : localPort.Length > 0 && localPort != "0" ? localPort : "";
            return IpProtocolCatalog.FormatProtocol(ipProtocol) + (port.Length > 0 ? " " + port : "");
        }

        private static string FailureText(string reason, string point) {
            // With no reason, the failure point is dropped as well; trailing periods are trimmed
            // from the reason.
            if (reason.Length <= 0) return "";
            return ", reason: " + reason.TrimEnd('.') + (point.Length > 0 ? " (" + point + ")" : "");
        }

        private static string JoinAlgorithms(string first, string second) {
            // Example: "A" and "B" give "A/B"; when one side is empty, the other is returned
            // alone.
            return first.Length > 0 && second.Length > 0 ? first + "/" + second : first + second;
        }

        private static string JoinParts(params string[] parts) {
            List<string> list = new List<string>();
            foreach (string part in parts) {
                // Empty parts and "-" are dropped, so missing fields leave no stray commas.
                if (!string.IsNullOrEmpty(part) && part != "-") list.Add(part);
            }
            return string.Join(", ", list.ToArray());
        }

        private static string Value(Dictionary<string, string> data, string key) {
            // A missing key yields "" instead of null, which the callers rely on when they use
            // .Length or parse the value.
            return data.ContainsKey(key) ? data[key] : "";
        }

        private static string OrDash(string s) {
            return string.IsNullOrEmpty(s) ? "-" : s;
        }

        private static string Canonical(string address) {
            // Keeps the raw text when NetworkInfo can't canonicalize it.
            return NetworkInfo.CanonicalAddress(address) ?? address;
        }

        private static int ToInt(string s) {
            int n;
            return int.TryParse(s, out n) ? n : 0;
        }

        private static ulong ToULong(string s) {
            ulong n;
            return ulong.TryParse(s, out n) ? n : 0UL;
        }

        private static string NormalizeDirection(string s) {
            // Accepts the two %% tokens, the words themselves, or "1" and "0". Any other value
            // passes through unchanged and then matches neither "Inbound" nor "Outbound" in the
            // checks above.
            if (string.Equals(s, "%%14592", StringComparison.OrdinalIgnoreCase) || s == "Inbound" || s == "1") return "Inbound";
            if (string.Equals(s, "%%14593", StringComparison.OrdinalIgnoreCase) || s == "Outbound" || s == "0") return "Outbound";
            return s;
        }

        private static Dictionary<string, object> FetchFromService(long after, int max) {
            const string command = "fwevents";
            Dictionary<string, object> args = new Dictionary<string, object>();
            args.Add("after", after);
            args.Add("max", max);
            // Sends the "fwevents" request with the cursor and batch size, allowing 3000 ms for
            // the reply.
            return PipeClient.SendRequest(command, args, 3000);
        }

        private static bool ServiceRunning() {
            ServiceControllerStatus? status = PipeClient.GetServiceStatus();
            return status == ServiceControllerStatus.Running;
        }

        private void OnPumpTimer(object state) {
            // Exceptions are swallowed so a failing pump cannot escape on the timer's thread.
            try { PumpService(); } catch { }
        }

        private void OnEventWritten(object sender, EventRecordWrittenEventArgs args) {
            // Runs on the watcher's thread; the record is disposed in finally on every path once
            // it is known to be present.
            if (args.EventRecord == null) return;
            try {
                if (catchingUp) return;                          // the next poll jumps to now
                if (FellBehind(args.EventRecord)) { catchingUp = true; return; }  // fell behind the live log: catch up
                if (AlreadySeen(args.EventRecord)) return;       // already received
                LastEventUtc = DateTime.UtcNow;
                FwEvent ev = ToFwEvent(args.EventRecord);
                if (ev != null && eventHandler != null) eventHandler(ev);
            } catch (Exception ex) {
                if (errorHandler != null) errorHandler(ex.Message);
            } finally {
                args.EventRecord.Dispose();
            }
        }

        private static bool IsRemoteAccess(ServiceDirectory.ServiceInfo s) => string.Equals(s.ServiceName, "RemoteAccess", StringComparison.OrdinalIgnoreCase);

        private static string Endpoint(string address, string port) => port.Length > 0 && port != "0"
            ? ((address ?? "").IndexOf(':') >= 0 ? "[" + address + "]:" + port : address + ":" + port) : address;

        /// <summary>
        /// The field order matches the native audit policy entry: subcategory GUID, flags, category
        /// GUID. Bit 1 of the flags means success auditing and bit 2 failure auditing, as used by
        /// AuditMissing.
        /// </summary>
        private struct NativeAuditPolicy {
            public Guid SubcategoryGuid;
            public uint PolicyFlags;
            public Guid ClassGuid;
        }
    }
}
