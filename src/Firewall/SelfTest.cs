using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using App.Controls;using WinFwView;

namespace Firewall{
// firewall log self-test - `Quametix --selftest-fwlog` (headless, changes nothing).
//
// The firewall log window can be fed by the service instead of reading the Security log itself:
// the service reads the log once and answers an "fwevents" request (after=N, max=M) from its own
// ring of parsed events.
internal static class SelfTest
{
    // process of the made-up test events; the collectors keep only these
    const string SelfTestProcess = "C:\\selftest\\fwlog-selftest.exe";

    /// <summary>
    /// Collects every report line; nothing is printed until RunSelfTest has run all sections.
    /// </summary>
    static readonly StringBuilder output = new StringBuilder();
    /// <summary>
    /// Counters are static and never reset, so they add up across all sections of one run.
    /// </summary>
    static int passed;
    static int failed;

    /// <summary>
    /// MaxJsonLength is 16 * 1024 * 1024 characters; Serialize throws for a longer result, which
    /// the wide-row check in CheckRing treats as a failure.
    /// </summary>
    static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16777216 };

    /// <summary>
    /// Called with -1 (attach to the parent process's console) when this process has no usable
    /// standard output.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int dwProcessId);

    /// <summary>
    /// Called with -11, the standard-output handle id.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern IntPtr GetStdHandle(int nStdHandle);

    /// <summary>
    /// Only appends; output order is call order, so section headers must be logged before their
    /// checks.
    /// </summary>
    static void Log(string line) { output.AppendLine(line); }
    /// <summary>
    /// Each call moves exactly one counter and logs one line, e.g. Check("x", false, "3 of 5") adds
    /// "FAIL  x  -&gt; 3 of 5"; an empty detail leaves off the arrow.
    /// </summary>
    static void Check(string name, bool ok, string detail = null) { if (ok) passed++; else failed++; Log((ok ? "PASS  " : "FAIL  ") + name + (string.IsNullOrEmpty(detail) ? "" : "  -> " + detail)); }

    /// <summary>
    /// Returns the number of failures, so 0 means every check passed; the return value can serve as
    /// the process exit code.
    /// </summary>
    public static int RunSelfTest()
    {
        Log("Quametix --selftest-fwlog  (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " local)");

        // An exception escaping a section counts as one failure and is logged in full, then the
        // next section still runs, so one broken area does not hide the results of the others.
        foreach (var section in new Action[] { CompareParsers, CheckRing, CheckRowEncoding, CheckRemoteMode, CheckServiceByProtocol })
        {
            try { section(); }
            catch (Exception ex) { failed++; Log("FAIL  exception: " + ex); }
        }

        Log("");
        // failed includes sections that threw, so it can exceed the number of FAIL lines that came
        // from Check.
        Log("RESULT: " + passed + " passed, " + failed + " failed. Nothing was changed.");
        string report = output.ToString();
        // UTF-8 without a byte-order mark; a write failure is ignored so the console copy below is
        // still attempted.
        try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-fwlog.txt"), report, new UTF8Encoding(false)); }
        catch { }
        // without a standard output, the report goes to the parent's console
        try
        {
            // A zero handle or INVALID_HANDLE_VALUE (-1) means the process has no standard output
            // of its own.
            IntPtr handle = GetStdHandle(-11);
            if (handle == IntPtr.Zero || handle == new IntPtr(-1)) AttachConsole(-1);
            // AutoFlush pushes the whole report out at Write, since the writer is never flushed or
            // disposed afterwards.
            StreamWriter writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            writer.AutoFlush = true;
            writer.Write(report);
        }
        catch { }
        return failed;
    }

    // ---- events ----

    static string DescribeDifferences(FwEvent first, FwEvent second)
    {
        // Two nulls compare equal (empty result); exactly one null gives the single text "one is
        // null" instead of a field list.
        if (first == null || second == null) return ReferenceEquals(first, second) ? "" : "one is null";
        List<string> differences = new List<string>();
        // Reflects over public instance fields only, so a field added to FwEvent is compared
        // without changing this method; properties are not compared.
        foreach (FieldInfo field in typeof(FwEvent).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            object firstValue = field.GetValue(first); object secondValue = field.GetValue(second);
            // DateTime equality ignores Kind, so ticks and Kind are compared separately; a Local
            // and a Utc value with the same ticks count as different here.
            bool same = firstValue is DateTime
                ? ((DateTime)firstValue).Ticks == ((DateTime)secondValue).Ticks && ((DateTime)firstValue).Kind == ((DateTime)secondValue).Kind
                : Equals(firstValue, secondValue);
            if (!same) differences.Add(field.Name + ": " + FormatValue(firstValue) + " <> " + FormatValue(secondValue));
        }
        // An empty string means no difference; parts are joined with "; ", the separator
        // OnlyServiceFieldsDiffer splits on.
        return string.Join("; ", differences.ToArray());
    }

    /// <summary>
    /// Times print as "ticks/Kind" so Kind differences are visible; other values are quoted so an
    /// empty string shows as "" and stays distinct from null.
    /// </summary>
    static string FormatValue(object value) { return value == null ? "null" : (value is DateTime ? ((DateTime)value).Ticks + "/" + ((DateTime)value).Kind : "\"" + value + "\""); }

    // the typed-values path and the XML path over the same records
    static void CompareParsers()
    {
        Log("");
        Log("== 1. fast parse (typed values) vs XML parse - the newest 200 firewall events of this machine ==");

        List<EventRecord> records = new List<EventRecord>();
        try
        {
            // Security-log audit events 5156, 5157 and 5152 (filtering platform connection
            // allowed, connection blocked, packet dropped).
            EventLogQuery query = new EventLogQuery("Security", PathType.LogName, "*[System[(EventID=5156 or EventID=5157 or EventID=5152)]]");
            // Newest first, so the 200-record limit keeps the most recent events.
            query.ReverseDirection = true;
            using (EventLogReader reader = new EventLogReader(query))
                for (EventRecord record = reader.ReadEvent(); record != null && records.Count < 200; record = reader.ReadEvent())
                    records.Add(record);
        }
        catch (Exception ex) { Log("SKIP  cannot read the Security log (run as administrator): " + ex.Message); return; }

        // A skip logs a line but adds no check, so a machine without auditing still reports no
        // failure here.
        if (records.Count == 0) { Log("SKIP  no 5156/5157/5152 events in the Security log (firewall auditing off?)"); return; }

        int fastUsed = 0, fieldMismatches = 0, eventDiffs = 0, parseDiffs = 0;
        Dictionary<int, int> countById = new Dictionary<int, int>();
        FirewallLog firewallLog = new FirewallLog();
        // Each name must be a key of the fast-path dictionary; a missing key throws from the
        // indexer below and ends the whole section as one failure.
        string[] fields = { "ProcessID", "Application", "Direction", "SourceAddress", "SourcePort", "DestAddress", "DestPort", "Protocol", "FilterRTID", "LayerName" };
        long fastTicks = 0, xmlTicks = 0;

        // All 200 records stay open from the read loop until their own pass, where the using block
        // disposes each one.
        foreach (EventRecord record in records) using (EventRecord owned = record)
        {
            int id = record.Id;
            // TryGetValue leaves count at 0 for a new id, so the first occurrence stores 1.
            int count; countById.TryGetValue(id, out count); countById[id] = count + 1;

            // Each path is timed alone and summed over all records for the speed line at the end.
            Stopwatch watch = Stopwatch.StartNew();
            Dictionary<string, string> fast = FirewallLog.ReadNamedProperties(record);
            fastTicks += watch.ElapsedTicks;
            watch.Restart();
            Dictionary<string, string> xml = FirewallLog.ReadEventData(record);
            xmlTicks += watch.ElapsedTicks;

            // A null fast result means the fast path declined this record; it skips all
            // comparisons, is not counted in fastUsed, and is logged only while fewer than 10
            // other differences have been logged.
            if (fast == null) { if (eventDiffs + fieldMismatches < 10) Log("      record " + record.RecordId + " (" + id + "): fast path declined - the XML path parses it"); continue; }
            fastUsed++;
            foreach (string field in fields)
            {
                string xmlValue;
                // A field absent from the XML counts as "", so the fast path must return "" rather
                // than omit it.
                if (!xml.TryGetValue(field, out xmlValue)) xmlValue = "";
                if (fast[field] != xmlValue) { fieldMismatches++; if (fieldMismatches <= 10) Log("      record " + record.RecordId + " (" + id + ") " + field + ": fast \"" + fast[field] + "\" <> xml \"" + xmlValue + "\""); }
            }
            // The same time value goes into both builds, so the time field cannot differ between
            // them.
            DateTime time = record.TimeCreated ?? DateTime.Now;
            string diff = DescribeDifferences(FirewallLog.BuildFirewallEvent(id, fast, time), FirewallLog.BuildFirewallEvent(id, xml, time));
            if (diff.Length > 0) { eventDiffs++; if (eventDiffs <= 10) Log("      record " + record.RecordId + " (" + id + ") FwEvent differs: " + diff); }

            FwEvent parsed = firewallLog.ToFwEvent(record);
            string parseDiff = DescribeDifferences(parsed, FirewallLog.BuildFirewallEvent(id, xml, record.TimeCreated ?? DateTime.Now));
            // Differences limited to Service and ServiceInfo are not counted; any other field in
            // the list makes the record count as differing.
            if (parseDiff.Length > 0 && !OnlyServiceFieldsDiffer(parseDiff)) { parseDiffs++; if (parseDiffs <= 10) Log("      record " + record.RecordId + " Parse differs: " + parseDiff); }
        }

        List<string> counts = new List<string>();
        foreach (KeyValuePair<int, int> entry in countById) counts.Add(entry.Key + "=" + entry.Value);
        Log("      " + records.Count + " events (" + string.Join(", ", counts.ToArray()) + "), fast path used for " + fastUsed);
        // Four checks, each passing only on a zero count; the detail carries the count for the
        // report.
        Check("fast path used for every event", fastUsed == records.Count, fastUsed + " of " + records.Count);
        Check("every field the same as through the XML", fieldMismatches == 0, fieldMismatches + " mismatch(es)");
        Check("built FwEvent identical (fast vs XML)", eventDiffs == 0, eventDiffs + " event(s) differ");
        Check("Parse() identical to the XML-only result", parseDiffs == 0, parseDiffs + " event(s) differ");
        // Tick sums become milliseconds via Stopwatch.Frequency; e.g. 2.0 ms typed and 10.0 ms XML
        // prints x5.0, and a zero fast time prints x0.0 instead of dividing by zero.
        double fastMs = fastTicks * 1000.0 / Stopwatch.Frequency, xmlMs = xmlTicks * 1000.0 / Stopwatch.Frequency;
        Log(string.Format(CultureInfo.InvariantCulture, "      time for the {0} events: typed values {1:0.0} ms, XML {2:0.0} ms (x{3:0.0})", records.Count, fastMs, xmlMs, fastMs > 0 ? xmlMs / fastMs : 0.0));
    }

    // true when the only differences are in the Service and ServiceInfo fields
    static bool OnlyServiceFieldsDiffer(string differences)
    {
        // Relies on DescribeDifferences writing each part as "FieldName: ..."; e.g. "Service:
        // \"a\" <> \"\"" gives true, while any "Pid: ..." part gives false.
        foreach (string part in differences.Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries))
            if (!part.StartsWith("Service:") && !part.StartsWith("ServiceInfo:")) return false;
        return true;
    }

    // ---- 2: the service's event ring ----

    // a deterministic block event of this test
    static FwEvent MakeEvent(int number) { return new FwEvent { Time = DateTime.Now, Action = "Blocked", Direction = "Inbound", Protocol = "TCP", ProtoNum = 6,
        SrcIp = "203.0.113." + (number % 250), DstIp = "192.168.0.14", SrcPort = 40000 + (number % 1000), DstPort = 3389,
        Process = SelfTestProcess, Pid = number, FilterId = (ulong)number, LayerName = "%%14610" }; }

    /// <summary>
    /// Sequence numbers in the ring start at 1 and only grow; readers pass the last number they saw
    /// as "after" and get the numbers of the oldest held, the newest, and where this read started.
    /// </summary>
    static void CheckRing()
    {
        Log("");
        Log("== 2. the service's event ring (FwFeed) ==");

        // empty ring
        EventRingBuffer empty = new EventRingBuffer(10);
        long first, last, from;
        List<FwEvent> rows = empty.ReadFrom(0, 10, out first, out last, out from);
        // An empty ring reports first greater than last (1 and 0), and from=1 as the next number
        // to read.
        Check("empty: no rows, first=1 last=0 from=1", rows.Count == 0 && first == 1 && last == 0 && from == 1, first + "/" + last + "/" + from);

        // a ring smaller than the number added: only the newest 10 of 25 are held
        EventRingBuffer small = new EventRingBuffer(10);
        for (int i = 1; i <= 25; i++) small.Add(MakeEvent(i));
        rows = small.ReadFrom(0, 100, out first, out last, out from);
        // Capacity 10 with 25 added keeps numbers 16..25; after=0 lies before the oldest, so
        // reading starts at 16, and Pid equals the number because MakeEvent(i) sets Pid=i.
        Check("25 added to a ring of 10: holds 16..25, from=16", first == 16 && last == 25 && from == 16 && rows.Count == 10 && rows[0].Pid == 16 && rows[9].Pid == 25,
            first + "/" + last + "/" + from + " n=" + rows.Count);
        rows = small.ReadFrom(20, 3, out first, out last, out from);
        // "after" is exclusive: after 20 starts at 21, and max 3 stops at 23.
        Check("after 20, max 3 -> 21,22,23", from == 21 && rows.Count == 3 && rows[0].Pid == 21 && rows[2].Pid == 23);
        rows = small.ReadFrom(25, 10, out first, out last, out from);
        Check("after the newest: nothing, from=26", rows.Count == 0 && from == 26);
        rows = small.ReadFrom(long.MaxValue, 10, out first, out last, out from);
        // With long.MaxValue, after+1 would overflow; the ring must still answer nothing and
        // report from as last+1 = 26.
        Check("after long.MaxValue: nothing, no overflow", rows.Count == 0 && from == 26 && last == 25);
        rows = small.ReadFrom(-5, 100, out first, out last, out from);
        Check("negative after: from the oldest held", from == 16 && rows.Count == 10);
        rows = small.ReadFrom(3, 2, out first, out last, out from);
        // Numbers 4..15 are gone, so reading resumes at the oldest held (16); a caller sees the
        // gap because from (16) is larger than after+1 (4).
        Check("overrun (after 3, oldest 16): from=16, 2 rows", from == 16 && rows.Count == 2 && rows[0].Pid == 16 && rows[1].Pid == 17);
        rows = small.ReadFrom(0, 0, out first, out last, out from);
        // Even an empty read still reports last, so a client can move its position without
        // fetching rows.
        Check("max 0: no rows, last still reported", rows.Count == 0 && last == 25);

        // the ring stores a copy: later changes to the event do not reach the reader
        FwEvent changed = MakeEvent(99);
        EventRingBuffer copyRing = new EventRingBuffer(5);
        copyRing.Add(changed);
        changed.Rule = "changed later"; changed.FromBannedIp = true; changed.SrcIp = "x";
        rows = copyRing.ReadFrom(0, 5, out first, out last, out from);
        // The original was changed after Add; the row read back must still show the values at the
        // time of Add.
        Check("stores a copy (later changes by the service's handlers do not reach the window)", rows.Count == 1 && rows[0].Rule == null && !rows[0].FromBannedIp && rows[0].SrcIp == "203.0.113.99");

        // concurrency: 4 adders, 1 reader, while it runs
        EventRingBuffer ring = new EventRingBuffer(1000);
        Thread[] adders = new Thread[4];
        // Four threads each add MakeEvent(0..4999), 20000 events in all, while the reader thread
        // reads at positions 0, 10, ... 19990.
        for (int i = 0; i < 4; i++) { adders[i] = new Thread(delegate() { for (int n = 0; n < 5000; n++) ring.Add(MakeEvent(n)); }); adders[i].Start(); }
        Thread readerThread = new Thread(delegate() { long f, l, s; for (int n = 0; n < 2000; n++) ring.ReadFrom((long)n * 10, 500, out f, out l, out s); });
        readerThread.Start();
        foreach (Thread adder in adders) adder.Join(); readerThread.Join();
        rows = ring.ReadFrom(0, 5000, out first, out last, out from);
        bool noneMissing = true; foreach (FwEvent row in rows) { FwEvent held = row; if (held == null) noneMissing = false; }
        // 20000 adds into capacity 1000 must leave last=20000 and first=19001, which shows that no
        // concurrent Add was lost.
        Check("4 threads x 5000 adds while reading: last=20000, 1000 held, none missing",
            last == 20000 && rows.Count == 1000 && first == 19001 && noneMissing, last + " n=" + rows.Count);

        // a large request is capped at 5000 rows
        EventRingBuffer big = new EventRingBuffer(20000);
        for (int i = 1; i <= 6000; i++) big.Add(MakeEvent(i));
        Dictionary<string, object> answer = new Dictionary<string, object>();
        // Asking for 99999 rows must still produce 5000; the answer stores "first", "last" and
        // "from" as strings and the rows under "ev".
        PipeClient.CollectEvents(big, 0, 99999, answer);
        List<string> answerRows = (List<string>)answer["ev"];
        // All 6000 fit in a ring of 20000, so first stays 1.
        Check("answer: at most 5000 rows", answerRows.Count == 5000 && (string)answer["from"] == "1" && (string)answer["last"] == "6000" && (string)answer["first"] == "1", answerRows.Count + " rows");

        // 100 rows of 100 KB: the answer holds fewer rows and stays one JSON line well below 16 MB
        EventRingBuffer wide = new EventRingBuffer(200);
        string longLine = new string('x', 100000);
        // Each row carries about 100000 characters, so all 100 rows would be about 10 M
        // characters.
        for (int i = 1; i <= 100; i++) { FwEvent ev = MakeEvent(i); ev.RawLine = longLine; wide.Add(ev); }
        Dictionary<string, object> wideAnswer = new Dictionary<string, object>();
        PipeClient.CollectEvents(wide, 0, 5000, wideAnswer);
        List<string> wideRows = (List<string>)wideAnswer["ev"];
        string serialized = null;
        // A Serialize failure leaves serialized null, which fails the check below.
        try { serialized = json.Serialize(wideAnswer); } catch { }
        // The check only requires between 1 and 99 rows and a JSON text under 8 * 1024 * 1024
        // characters, half the serializer's limit.
        Check("answer: ~4 M chars cap (100 rows of 100 KB) - one JSON line well below 16 MB", wideRows.Count > 0 && wideRows.Count < 100 && serialized != null && serialized.Length < 8 * 1024 * 1024, wideRows.Count + " rows, " + (serialized == null ? "serialize FAILED" : serialized.Length + " chars"));
        Dictionary<string, object> instanceAnswer = new Dictionary<string, object>();
        PipeClient.CollectEvents(wide, 0, 5000, instanceAnswer);
        // "inst" is the ring's SessionId; two rings differ, which is how the remote-mode client
        // notices a restarted service.
        Check("answer carries the instance id", (string)instanceAnswer["inst"] == wide.SessionId && wide.SessionId != big.SessionId);
    }

    // ---- 5: the svchost service named by protocol ----

    static void CheckServiceByProtocol()
    {
        Log("");
        Log("== 5. svchost service by protocol (socket already gone) ==");

        // Builds candidate service lists in which display name equals service name, standing for
        // the services sharing one process.
        Func<string[], List<ServiceDirectory.ServiceInfo>> services = delegate(string[] names) { List<ServiceDirectory.ServiceInfo> list = new List<ServiceDirectory.ServiceInfo>(); foreach (string name in names) list.Add(new ServiceDirectory.ServiceInfo { ServiceName = name, DisplayName = name }); return list; };
        List<ServiceDirectory.ServiceInfo> dnsHost = services(new[] { "Dnscache", "NlaSvc", "LanmanWorkstation", "CryptSvc", "TermService" });

        // LLMNR and mDNS are served by Dnscache
        ServiceDirectory.ServiceInfo found = FirewallLog.FindServiceByPort(17, 54723, 5355, dnsHost);
        Check("LLMNR (remote port 5355) -> Dnscache", found != null && found.ServiceName == "Dnscache");
        found = FirewallLog.FindServiceByPort(17, 5353, 5353, dnsHost);
        Check("mDNS (local port 5353) -> Dnscache", found != null && found.ServiceName == "Dnscache");

        // a protocol port names a service only when exactly one candidate is in the process
        found = FirewallLog.FindServiceByPort(17, 1900, 50000, services(new[] { "SSDPSRV", "upnphost", "BthAvctpSvc" }));
        Check("SSDP 1900 -> SSDPSRV", found != null && found.ServiceName == "SSDPSRV");
        // Port 3702 maps to more than one candidate present here, so no service is named.
        found = FirewallLog.FindServiceByPort(17, 3702, 3702, services(new[] { "FDResPub", "fdPHost", "SSDPSRV" }));
        Check("WS-Discovery with BOTH candidates in the process -> not determined", found == null);
        found = FirewallLog.FindServiceByPort(17, 54723, 5355, services(new[] { "NlaSvc", "CryptSvc" }));
        Check("LLMNR but Dnscache is NOT in this process -> nothing named", found == null);
        found = FirewallLog.FindServiceByPort(17, 50001, 50002, dnsHost);
        Check("unknown ports -> nothing named (never a guess)", found == null);
        // 5355 matched only as a UDP port, so protocol 6 must not match.
        found = FirewallLog.FindServiceByPort(6, 5355, 5355, dnsHost);
        Check("TCP on an UDP-only protocol port -> nothing named", found == null);

        // IGMP: the multicast group names the service
        List<ServiceDirectory.ServiceInfo> routerHost = services(new[] { "RemoteAccess", "Dnscache", "NlaSvc", "SSDPSRV", "CryptSvc" });
        found = FirewallLog.FindServiceByGroup("224.0.0.1", routerHost);
        Check("outgoing IGMP query to 224.0.0.1 -> RemoteAccess (multicast router)", found != null && found.ServiceName == "RemoteAccess");
        found = FirewallLog.FindServiceByGroup("224.0.0.252", routerHost);
        Check("IGMP join LLMNR group -> Dnscache", found != null && found.ServiceName == "Dnscache");
        found = FirewallLog.FindServiceByGroup("224.0.0.1", dnsHost);
        Check("IGMP query but no RemoteAccess in the process -> nothing named", found == null);
        found = FirewallLog.FindServiceByGroup("239.255.255.250", services(new[] { "SSDPSRV", "FDResPub" }));
        Check("SSDP group with two candidates -> not determined", found == null);
        found = FirewallLog.FindServiceByGroup("239.1.2.3", routerHost);
        Check("unknown multicast group -> nothing named", found == null);

        // the owner of a socket that is already closed is remembered from an earlier lookup
        try
        {
            int pid = Process.GetCurrentProcess().Id; int port; DateTime seen; string owner, noOwner;
            // Port 0 lets the system pick a free UDP port owned by this process.
            using (UdpClient socket = new UdpClient(0)) // a socket owned by this process
            {
                port = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
                // The first lookup happens while the socket exists, which is what lets the later
                // lookups name an owner after it is closed.
                PortOwnerLookup.LookupOwner(17, port, pid, null); // the socket is looked up once while it exists
                seen = DateTime.UtcNow;
                // The socket stays open for 2.5 s, and the wait after closing adds 1.5 s, so this
                // part takes about 4 s.
                Thread.Sleep(2500);
            }
            Thread.Sleep(1500);
            owner = PortOwnerLookup.LookupOwner(17, port, pid, seen);
            // Ten minutes after the recorded time the socket no longer existed, so no owner may be
            // returned.
            noOwner = PortOwnerLookup.LookupOwner(17, port, pid, seen.AddMinutes(10));
            Check("closed socket: the owner at the event's time is remembered (" + owner + ")", owner.Length > 0);
            Check("closed socket: a time it did not exist gets no owner", noOwner.Length == 0);
        }
        catch (Exception ex) { Check("remembered socket owner", false, ex.Message); }
    }

    // ---- 3: row encoding ----

    static void CheckRowEncoding()
    {
        Log("");
        Log("== 3. row encoding (FwEvent -> row -> JSON -> FwEvent) ==");

        // built directly, so empty/localized text is covered (most real events have no failure reason)
        List<FwEvent> events = new List<FwEvent>();
        events.Add(MakeEvent(1));
        events.Add(new FwEvent { Time = DateTime.Now, Action = "Allowed", Direction = "Outbound", Protocol = "UDP", ProtoNum = 17,
            SrcIp = "fe80::1", DstIp = "ff02::fb", SrcPort = 5353, DstPort = 5353, Process = "\\device\\harddiskvolume3\\windows\\system32\\svchost.exe",
            Pid = 1234, Service = "one of 3 services",
            ServiceInfo = "one of these 3 services sharing this process (x):; Dnscache - DNS Client; a\tb", FilterId = ulong.MaxValue, LayerName = "%%14611",
            Rule = "My rule", WinFilter = "Query User", FromBannedIp = true });
        // RawLine mixes non-Latin text, control characters, tab, CR/LF, quotes and markup, all of
        // which must come back unchanged.
        events.Add(new FwEvent { Time = DateTime.Now, Kind = "ipsec", Action = "IPsec", Direction = "Outbound", SrcIp = "10.0.0.1", DstIp = "10.0.0.2", Process = "-", ProtoNum = 50, Protocol = "IPsec",
            RawLine = "IPsec tunnel FAILED, reason: überprüfung 中文 \u0001 esc \u0001e \t tab\r\nnew line \"quoted\" <tag> &amp;", Failed = true, Weak = true });
        // Every text field is empty and ProtoNum is -1, so empty values must not collapse into
        // null or defaults.
        events.Add(new FwEvent { Time = DateTime.Now, Action = "", Direction = "", Protocol = "", ProtoNum = -1, SrcIp = "", DstIp = "", Process = "", Service = "", ServiceInfo = "", LayerName = "", Rule = "", WinFilter = "", RawLine = "", Kind = "" });
        // local times around the autumn clock change of 2026-10-25, and the smallest time
        events.Add(new FwEvent { Time = new DateTime(2026, 10, 25, 0, 30, 0, DateTimeKind.Utc).ToLocalTime(), Action = "Dropped" });
        events.Add(new FwEvent { Time = new DateTime(2026, 10, 25, 1, 30, 0, DateTimeKind.Utc).ToLocalTime(), Action = "Dropped" });
        events.Add(new FwEvent { Time = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Local), Action = "Dropped" });
        // Extreme ints and control characters in Process and Kind test number and escape handling
        // at the row's limits.
        events.Add(new FwEvent { Time = DateTime.Now, Action = "Blocked", SrcPort = int.MinValue, DstPort = int.MaxValue, Pid = -1, Process = "\x01\x01\t\t", Kind = "\x01" });

        // plus up to 100 real events of this machine
        try
        {
            FirewallLog firewallLog = new FirewallLog();
            EventLogQuery query = new EventLogQuery("Security", PathType.LogName, "*[System[(EventID=5156 or EventID=5157 or EventID=5152)]]");
            query.ReverseDirection = true;
            using (EventLogReader reader = new EventLogReader(query))
                for (EventRecord record = reader.ReadEvent(); record != null && events.Count < 108; record = reader.ReadEvent())
                    using (record) { FwEvent ev = firewallLog.ToFwEvent(record); if (ev != null) events.Add(ev); }
        }
        catch { }

        int differing = 0, caseNumber = 0;
        foreach (FwEvent original in events)
        {
            FwEvent ev = original;
            string row = EventRingBuffer.Serialize(ev);
            // The row goes through JSON in the same shape as a pipe answer; the serializer returns
            // arrays as object[] and objects as Dictionary<string, object>.
            Dictionary<string, object> decoded = (Dictionary<string, object>)json.DeserializeObject(json.Serialize(new Dictionary<string, object>{{"ev",new List<string>{row}}}));
            FwEvent back = EventRingBuffer.Parse(((object[])decoded["ev"])[0] as string);
            string diff = DescribeDifferences(ev, back);
            // caseNumber is the index in events, so cases 0..7 are the built ones and later cases
            // are real events.
            if (diff.Length > 0) { differing++; Log("      case " + caseNumber + ": " + diff); }

            caseNumber++;
        }
        Check("round trip identical for " + events.Count + " events (" + (events.Count - 8) + " real)", differing == 0, differing + " differ");
        // Parse must return null for null, empty, a two-field row, and a valid row whose first
        // field has a leading "x".
        Check("an unreadable row is refused", EventRingBuffer.Parse(null) == null && EventRingBuffer.Parse("") == null && EventRingBuffer.Parse("1\t2") == null && EventRingBuffer.Parse("x" + EventRingBuffer.Serialize(MakeEvent(1))) == null);
        // Trailing fields after a complete row must not make the row unreadable.
        FwEvent extended = EventRingBuffer.Parse(EventRingBuffer.Serialize(MakeEvent(7)) + "\tfuture field\t1");
        Check("extra fields at the end (a newer service) are ignored", extended != null && extended.Pid == 7);
        // With exactly 22 tab-separated fields, tabs inside values (such as "a\tb" above) must be
        // encoded so they do not split the row.
        Check("row has 22 fields", EventRingBuffer.Serialize(MakeEvent(1)).Split('\t').Length == 22);
    }

    // ---- 4: the window, as client of the service ----

    static int fetchCount;
    /// <summary>
    /// "ok" answers from feedRing, "down" returns null, "old" returns an error object.
    /// </summary>
    static string serviceMode = "ok";
    /// <summary>
    /// Replaced with a new ring to stand for a restarted service with a new SessionId.
    /// </summary>
    static EventRingBuffer feedRing;

    // stands in for the service: "down" gives no answer, "old" the answer of a service without the command
    static Dictionary<string, object> FetchFromFeed(long after, int max)
    {
        fetchCount++;
        if (serviceMode == "down") return null;
        if (serviceMode == "old") return json.DeserializeObject("{\"error\":\"unknown command fwevents\"}") as Dictionary<string, object>;
        Dictionary<string, object> answer = new Dictionary<string, object>();
        PipeClient.CollectEvents(feedRing, after, max, answer);
        // the request's arguments must survive their text form
        Dictionary<string, object> request = new Dictionary<string, object> { { "after", after }, { "max", max } };
        long sentAfter; int sentMax;
        // after and max are turned into text and parsed back; if either does not survive, the
        // result is null, the same as a service that is down.
        long.TryParse(request["after"].ToString(), out sentAfter);
        int.TryParse(request["max"].ToString(), out sentMax);
        if (sentAfter != after || sentMax != max) return null;
        return json.DeserializeObject(json.Serialize(answer)) as Dictionary<string, object>;
    }

    // collects the window's events of this test, and its messages
    sealed class EventCollector { public List<FwEvent> delivered; public List<string> notices;
        /// <summary>
        /// Only events of this test are kept, so real events delivered by the local watcher after a
        /// fallback do not disturb the counts; the lock matters when a timer thread delivers.
        /// </summary>
        public void CollectEvent(FwEvent ev) { if (ev.Process == SelfTestProcess) lock (delivered) delivered.Add(ev); }
        public void CollectEventSynced(FwEvent ev) { if (ev.Process == SelfTestProcess) lock (delivered) delivered.Add(ev); }
        public void CollectNotice(string text) { lock (notices) notices.Add(text); }
    }

    static void CheckRemoteMode()
    {
        EventCollector collector = new EventCollector();
        Log("");
        Log("== 4. FirewallLog remote mode (the window reading the service's feed) ==");

        collector.delivered = new List<FwEvent>();
        collector.notices = new List<string>();
        feedRing = new EventRingBuffer(20);
        serviceMode = "ok";
        // pollIntervalMs 0 and explicit PollSince calls let the test decide when each poll
        // happens; the probe always reports the service present.
        FirewallLog firewallLog = new FirewallLog { UseService = true, pollIntervalMs = 0, serviceFetch = FetchFromFeed, serviceProbe = delegate() { return true; } };
        firewallLog.OnEvent += collector.CollectEvent;
        firewallLog.OnError += collector.CollectNotice;
        List<FwEvent> expected = new List<FwEvent>();
        int i;
        for (i = 1; i <= 3; i++) feedRing.Add(MakeEvent(i));

        firewallLog.Start();
        Check("service answers: remote mode", firewallLog.IsRemote);
        firewallLog.PollSince();
        // Three events were in the ring before Start; the first poll delivers none of them.
        Check("starts at the service's newest event (the 3 older ones are not shown)", collector.delivered.Count == 0, collector.delivered.Count + " delivered");

        for (i = 4; i <= 8; i++) { FwEvent ev = MakeEvent(i); expected.Add(ev); feedRing.Add(ev); }
        // PollSince returns the number of events delivered, 5 here for numbers 4..8.
        int polled = firewallLog.PollSince();
        bool identical = collector.delivered.Count == 5;
        // Each delivered event is compared field by field with the instance that was added.
        for (i = 0; identical && i < 5; i++) identical = DescribeDifferences(expected[i], collector.delivered[i]).Length == 0;
        Check("5 new events delivered in order, identical", identical && polled == 5, collector.delivered.Count + " delivered" + (collector.delivered.Count > 0 && expected.Count > 0 ? ", first diff: " + DescribeDifferences(expected[0], collector.delivered[0]) : ""));
        Check("LastEventUtc follows the delivered events", (DateTime.UtcNow - firewallLog.LastEventUtc).TotalSeconds < 5);

        // overrun: the service ring holds 20, 30 were added between two polls
        collector.delivered.Clear(); collector.notices.Clear();
        for (i = 9; i <= 38; i++) feedRing.Add(MakeEvent(i));
        firewallLog.PollSince();
        // The last poll ended at 8; the ring of 20 now holds 19..38, so delivery restarts at 19.
        Check("overrun: the 20 still held are delivered (19..38)", collector.delivered.Count == 20 && collector.delivered[0].Pid == 19 && collector.delivered[19].Pid == 38, collector.delivered.Count + " delivered");
        // Numbers 9..18 were lost: from 19 minus (8 + 1) = 10 skipped, reported in a notice.
        Check("overrun reported once", collector.notices.Exists(delegate(string text) { return text.Contains("10 event(s) skipped"); }), string.Join(" | ", collector.notices.ToArray()));

        // a restarted service is a new instance
        collector.delivered.Clear();
        // The new ring numbers from 1 again with a new SessionId while the client's position is
        // 38; the client must follow the new instance and deliver 101 and 102.
        feedRing = new EventRingBuffer(20);
        feedRing.Add(MakeEvent(101)); feedRing.Add(MakeEvent(102));
        firewallLog.PollSince();
        Check("restarted service (new instance): its events are delivered", collector.delivered.Count == 2 && collector.delivered[0].Pid == 101 && collector.delivered[1].Pid == 102, collector.delivered.Count + " delivered");

        // watchdog restart is no gap: still remote, still the same service, nothing skipped
        collector.delivered.Clear();
        feedRing.Add(MakeEvent(103));
        // 103 was added before Restart and 104 after; both must arrive, so Restart keeps the
        // position instead of jumping to the newest.
        firewallLog.Restart();
        feedRing.Add(MakeEvent(104));
        firewallLog.PollSince();
        Check("Restart (watchdog) = re-sync, same service: no gap", firewallLog.IsRemote && collector.delivered.Count == 2 && collector.delivered[0].Pid == 103 && collector.delivered[1].Pid == 104, collector.delivered.Count + " delivered");

        // service gone: 2 misses tolerated, then the local watcher takes over, and says so
        collector.delivered.Clear(); collector.notices.Clear();
        serviceMode = "down";
        // Each null answer counts as a miss; two misses keep remote mode.
        firewallLog.PollSince();
        firewallLog.PollSince();
        Check("2 missing answers tolerated", firewallLog.IsRemote);
        firewallLog.PollSince();
        Check("3rd missing answer: falls back to the local watcher, and says so", !firewallLog.IsRemote && collector.notices.Exists(delegate(string text) { return text.Contains("reading the Security log directly"); }), string.Join(" | ", collector.notices.ToArray()));
        // and the service is not asked again while the local watcher serves
        serviceMode = "ok";
        feedRing.Add(MakeEvent(105));
        firewallLog.PollSince();
        Check("local: the service is not asked again before 30 s", !firewallLog.IsRemote);
        // Moves the retry time into the past so the next poll asks the service without waiting.
        firewallLog.serviceRetryUtc = DateTime.MinValue;
        collector.notices.Clear();
        firewallLog.PollSince();
        Check("service back: remote again, and says so", firewallLog.IsRemote && collector.notices.Exists(delegate(string text) { return text.Contains("from the Quametix Protection service again"); }), string.Join(" | ", collector.notices.ToArray()));
        feedRing.Add(MakeEvent(106));
        firewallLog.PollSince();
        // 105 was added while the local watcher served and the switch back starts at the newest,
        // so only 106 is delivered.
        Check("after switching back: only events from then on", collector.delivered.Count == 1 && collector.delivered[0].Pid == 106, collector.delivered.Count + " delivered");

        // an older service (unknown command): the window switches to its own watcher at once
        collector.notices.Clear();
        serviceMode = "old";
        // The error answer contains "unknown command", which moves the window to local reading at
        // once without counting misses.
        firewallLog.PollSince();
        Check("an older service (unknown command): local at once", !firewallLog.IsRemote && collector.notices.Exists(delegate(string text) { return text.Contains("unknown command"); }), string.Join(" | ", collector.notices.ToArray()));
        firewallLog.Stop();
        Check("Stop: not remote", !firewallLog.IsRemote);
        firewallLog.serviceRetryUtc = DateTime.MinValue;
        // Even with the retry time cleared and the service answering, a stopped log must not call
        // the fetch.
        int fetchesBefore = fetchCount;
        serviceMode = "ok";
        firewallLog.PollSince();
        Check("stopped: never switches itself on again", !firewallLog.IsRemote && fetchCount == fetchesBefore);

        // started against an older service: the local watcher from the start
        FirewallLog oldServiceLog = new FirewallLog { UseService = true, pollIntervalMs = 0, serviceFetch = FetchFromFeed, serviceProbe = delegate() { return true; } };
        serviceMode = "old";
        oldServiceLog.Start();
        Check("start against an older service: local watcher", !oldServiceLog.IsRemote);
        oldServiceLog.Stop();

        // UseService off (the service itself): never asked
        fetchesBefore = fetchCount;
        // UseService is not set, so even a cleared retry time and an explicit poll must leave
        // fetchCount unchanged.
        FirewallLog serviceSideLog = new FirewallLog { pollIntervalMs = 0, serviceFetch = FetchFromFeed, serviceProbe = delegate() { return true; } };
        serviceSideLog.Start(); serviceSideLog.serviceRetryUtc = DateTime.MinValue; serviceSideLog.PollSince();
        Check("UseService off (the service itself): never asks the feed", !serviceSideLog.IsRemote && fetchCount == fetchesBefore);
        serviceSideLog.Stop();
        collector.delivered.Clear();
        serviceMode = "ok";

        // the poll timer delivers on its own
        feedRing = new EventRingBuffer(100);
        // A 200 ms poll interval lets the timer poll on its own; CollectEventSynced takes the
        // delivered list's lock, which matters for timer-thread delivery.
        FirewallLog timedLog = new FirewallLog { UseService = true, pollIntervalMs = 200, serviceFetch = FetchFromFeed, serviceProbe = delegate() { return true; } };
        timedLog.OnEvent += collector.CollectEventSynced;
        timedLog.Start();
        feedRing.Add(MakeEvent(201));
        // wait up to 3 s for the poll timer
        for (i = 0; i < 30; i++) { lock (collector.delivered) if (collector.delivered.Count > 0) break; Thread.Sleep(100); }
        timedLog.Stop();
        Check("the poll timer delivers without the watchdog", collector.delivered.Count == 1 && collector.delivered[0].Pid == 201, collector.delivered.Count + " delivered");
    }
}
}
