/*
 * Implements the engine interface by polling a service over a pipe instead of reading a local
 * database. A timer runs A every 3 seconds. Each run sends one "logins" request that returns both
 * firewall changes and login failures, then a "scans" request. It raises an event per usable
 * record and moves a per-stream watermark up to the newest timestamp seen, so each next request
 * sends that newer time. The probe and forget methods are separate request/response calls with a 3
 * second timeout, and the probe calls parse delimited strings from the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Firewall;

namespace WinFwView
{
    // RemoteEngine — polls QuametixSvc, which owns the database. The MONITOR reads through
    // here the same four streams it reads from the local database.
    public class RemoteEngine : IEngine
    {
        public event Action<ScanInfo> ScanDetected;
        public event Action<LoginFailure> LoginFailed;
        public event Action<FirewallChange> FirewallChanged;
        public bool IsRemote { get { return true; } }

        // full status text, one entry per source
        public List<string> WebStatus { get; private set; }

        /// <summary>
        /// Firewall-change watermark; it starts at construction time, so earlier changes are not
        /// requested.
        /// </summary>
        DateTime fmm = DateTime.UtcNow;
        /// <summary>
        /// Login-failure watermark; the first poll asks for the last 24 hours.
        /// </summary>
        DateTime fmn = DateTime.UtcNow.AddHours(-24);
        /// <summary>
        /// Scan watermark; the first poll asks for the last 30 days.
        /// </summary>
        DateTime B = DateTime.UtcNow.AddDays(-30);
        readonly Timer fmo;
        /// <summary>
        /// Poll guard: 1 while A runs, 0 otherwise, swapped atomically.
        /// </summary>
        int fmp = 0;
        public RemoteEngine()
        {
            // First poll after 500 ms, then every 3000 ms; callbacks run on pool threads and can
            // overlap, which the guard in A handles.
            fmo = new Timer(delegate(object d) { A(); }, null, 500, 3000);
        }

        /// <summary>
        /// Does nothing here; in this class, events come only from the polled service.
        /// </summary>
        public void Observe(FwEvent fe) { }

        // the tray count and the Analysis tab's sample
        public string ProbeSummary(int minutes, bool forAi)
        {
            // forAi travels as "1" or "0"; a null reply returns placeholder text instead of a
            // summary.
            Dictionary<string, object> r = PipeClient.SendRequest("probe_summary", new Dictionary<string, object>
                { { "minutes", minutes }, { "ai", forAi ? "1" : "0" } }, 3000);
            return r == null ? "(the Quametix Protection service is not reachable)" : PipeClient.GetString(r, "text");
        }
        public int ProbeCount(int minutes, out int sources)
        {
            sources = 0;
            Dictionary<string, object> r = PipeClient.SendRequest("probe_summary", new Dictionary<string, object>
                { { "minutes", minutes } }, 3000);
            if (r == null) return 0;
            // A count or sources value that does not parse yields 0, because TryParse writes 0 on
            // failure.
            int n; int.TryParse(PipeClient.GetString(r, "count"), out n); int.TryParse(PipeClient.GetString(r, "sources"), out sources);
            return n;
        }
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>> ProbePorts(int minutes, string exclude, out int total, out int sources)
        {
            total = 0; sources = 0;
            Dictionary<string, object> r = PipeClient.SendRequest("probe_ports", new Dictionary<string, object>
                { { "minutes", minutes }, { "exclude", exclude ?? "" } }, 3000);
            // Returns null on failure, so callers can tell a failed call from an empty list.
            if (r == null || PipeClient.GetString(r, "ok") != "True") return null;
            int.TryParse(PipeClient.GetString(r, "count"), out total); int.TryParse(PipeClient.GetString(r, "sources"), out sources);
            var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>>();
            // "ports" looks like "80:12,443:3", giving pairs (80,12) and (443,3); entries without
            // exactly one colon or with non-numeric parts are skipped.
            foreach (string part in PipeClient.GetString(r, "ports").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split(':');
                int port, n;
                if (kv.Length == 2 && int.TryParse(kv[0], out port) && int.TryParse(kv[1], out n))
                    list.Add(new System.Collections.Generic.KeyValuePair<int, int>(port, n));
            }
            return list;
        }
        // the Probe screen, remote mode
        public List<ProbeGroup> ProbeGroups(int minutes, int max)
        {
            Dictionary<string, object> r = PipeClient.SendRequest("probe_groups", new Dictionary<string, object>
                { { "minutes", minutes }, { "max", max } }, 3000);
            if (r == null || PipeClient.GetString(r, "ok") != "True") return null;
            var list = new List<ProbeGroup>();
            // Each group is "ip|port|count|firstTicks|lastTicks", with groups separated by ';'.
            foreach (string g in PipeClient.GetString(r, "groups").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = g.Split('|');
                int port, n; long first, last;
                // Bad groups are dropped; the tick bounds keep both values inside the range the
                // DateTime constructor accepts, so it cannot throw.
                if (f.Length != 5 || !int.TryParse(f[1], out port) || !int.TryParse(f[2], out n) ||
                    !long.TryParse(f[3], out first) || !long.TryParse(f[4], out last) || first <= 0 || last <= 0 ||
                    first >= DateTime.MaxValue.Ticks || last >= DateTime.MaxValue.Ticks) continue;
                list.Add(new ProbeGroup { Ip = f[0], Port = port, Count = n,
                    FirstUtc = new DateTime(first, DateTimeKind.Utc), LastUtc = new DateTime(last, DateTimeKind.Utc) });
            }
            return list;
        }
        /// <summary>
        /// The reply is ignored; this call and Forget only send the request.
        /// </summary>
        public void ForgetSessions() { PipeClient.SendRequest("forget_all", null, 3000); }
        public void Forget(string ip) { PipeClient.SendRequest("forget", new Dictionary<string, object> { { "ip", ip } }, 3000); }

        void A()
        {
            // Exchange returns the old value; if it was 1, a previous poll is still running and
            // this tick is skipped.
            if (Interlocked.Exchange(ref fmp, 1) == 1) return;
            try
            {
                // fw ticks are UTC — the service serves usince/ufsince
                Dictionary<string, object> r = PipeClient.SendRequest("logins", new Dictionary<string, object>
                    { { "usince", fmn.Ticks }, { "ufsince", fmm.Ticks },
                      { "since", fmn.ToLocalTime().Ticks }, { "fsince", fmm.ToLocalTime().Ticks } }, 3000);
                object fob = null;
                // Firewall entries arrive in the same reply as logins, under "fw".
                if (r != null && r.TryGetValue("fw", out fob) && fob is object[])
                    foreach (object o in (object[])fob)
                    {
                        var d = o as Dictionary<string, object>; if (d == null) continue;
                        DateTime u = PipeClient.ReadTimestamp(d);
                        // Records without a readable timestamp are skipped and do not move the
                        // watermark.
                        if (u == DateTime.MinValue) continue;
                        if (u > fmm) fmm = u;
                        FirewallChange c = new FirewallChange();
                        c.Utc = u;
                        c.Alert = PipeClient.GetString(d, "a") == "True"; c.Text = PipeClient.GetString(d, "x");
                        c.Rule = PipeClient.GetString(d, "r"); c.Program = PipeClient.GetString(d, "p");
                        Action<FirewallChange> h = FirewallChanged;
                        // Subscriber exceptions are swallowed, so one failing handler does not
                        // stop the rest of the batch.
                        if (h != null) { try { h(c); } catch { } }
                    }
                // If the reply lacks a "logins" key, the indexer throws and the outer catch ends
                // this poll; any firewall watermark advance made above is kept.
                object[] logins = r == null ? null : r["logins"] as object[];

                // WEB SERVERS STATUS: read the Quametix Protection service's live
                // detect / disarm / arm of each web server.
                object wob = null;
                if (r != null && r.TryGetValue("web", out wob) && wob is object[])
                    WebStatus = ((object[])wob).Select(delegate(object o) { return o == null ? "" : o.ToString(); }).ToList();
                if (logins != null)
                    foreach (object o in logins)
                    {
                        var d = o as Dictionary<string, object>; if (d == null) continue;
                        DateTime u = PipeClient.ReadTimestamp(d);
                        if (u == DateTime.MinValue) continue;
                        // Raising the watermark to the newest login seen limits the next request
                        // to later failures.
                        if (u > fmn) fmn = u;
                        int n; int.TryParse(PipeClient.GetString(d, "n"), out n);
                        LoginFailure f = new LoginFailure();
                        f.Utc = u; f.Ip = PipeClient.GetString(d, "ip"); f.Service = PipeClient.GetString(d, "svc");
                        f.User = PipeClient.GetString(d, "user"); f.Count = n; f.Action = PipeClient.GetString(d, "act");
                        f.Banned = PipeClient.GetString(d, "banned") == "True";
                        f.Workstation = PipeClient.GetString(d, "ws"); f.Detail = PipeClient.GetString(d, "det");
                        Action<LoginFailure> h = LoginFailed;
                        if (h != null) { try { h(f); } catch { } }
                    }

                // Scans are fetched in their own request after logins, using their own watermark.
                Dictionary<string, object> s = PipeClient.SendRequest("scans", new Dictionary<string, object>
                    { { "usince", B.Ticks }, { "since", B.ToLocalTime().Ticks } }, 3000);
                object[] scans = s == null ? null : s["scans"] as object[];
                // Returning here still runs the finally block, so the guard is cleared.
                if (scans == null) return;
                foreach (object o in scans)
                {
                    var d = o as Dictionary<string, object>; if (d == null) continue;
                    DateTime u = PipeClient.ReadTimestamp(d);
                    if (u == DateTime.MinValue) continue;
                    // Same watermark rule as above, for scans.
                    if (u > B) B = u;
                    // An unparsable port count becomes 0.
                    int p; int.TryParse(PipeClient.GetString(d, "ports"), out p);
                    ScanInfo si = new ScanInfo();
                    si.Utc = u; si.Ip = PipeClient.GetString(d, "ip"); si.Ports = p; si.Slow = PipeClient.GetString(d, "slow") == "True";
                    si.Duration = PipeClient.GetString(d, "dur"); si.Action = PipeClient.GetString(d, "act"); si.Banned = PipeClient.GetString(d, "banned") == "True";
                    si.PortList = PipeClient.GetString(d, "pl");
                    si.Trap = PipeClient.GetString(d, "trap") == "True"; si.Knock = PipeClient.GetString(d, "knock") == "True";
                    si.Alarm = PipeClient.GetString(d, "alarm") == "True";
                    // Unlike Ports, Attempts is assigned only when "att" parses; otherwise it
                    // keeps the value ScanInfo starts with.
                    int att; if (int.TryParse(PipeClient.GetString(d, "att"), out att)) si.Attempts = att;
                    Action<ScanInfo> h = ScanDetected;
                    if (h != null) { try { h(si); } catch { } }
                }
            }
            catch { /* service not reachable; keep polling */ }
            finally { Interlocked.Exchange(ref fmp, 0); }
        }
    }
}
