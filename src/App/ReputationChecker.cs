using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using App.Controls;
using Firewall;
using WinFwView;

namespace App
{
    // Before a site is warned about by name, three independent sources are asked:
    //
    //   1. The feed (phishunt.io): addresses of pages found to imitate someone
    //      else's login page. A name listed there, or a subdomain of it, counts.
    //
    //   2. Public DNS resolvers: Cloudflare (1.1.1.1 compared with its filtering
    //      1.1.1.2) and Quad9 (9.9.9.9). A name that resolves normally but that
    //      1.1.1.2 answers only with 0.0.0.0, or that Quad9 reports as non-existent,
    //      is listed by that resolver.
    //
    //   3. RDAP, through the registry named in IANA's bootstrap file: how old the
    //      name is.
    internal static class ReputationChecker
    {
        public const string PhishFeedUrl = "https://phishunt.io/feed.txt";
        public const string RdapBootstrapUrl = "https://data.iana.org/rdap/dns.json";
        public const int BootstrapMaxAgeDays = 7;
        public const int MaxQueuedPerDay = 300;

        // On by default; the "PhishIntel" setting at 0 switches the lookups off.
        public static bool IsEnabled
        {
            get { return ProtectionSettings.GetInt("PhishIntel", 1) != 0; }
        }

        private static string Dir { get { return SettingsStore.DataFolder; } }

        // ----- The feed: the names of pages that have been read as a fake login ----

        private static readonly object mu = new object();
        private static HashSet<string> feed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static DateTime feedReadAt = DateTime.MinValue;

        // Read at most once every six hours, from the local copy when it is fresh enough.
        private static void ReadFeed()
        {
            string f = Path.Combine(Dir, "phish-feed.txt");
            lock (mu)
                if ((DateTime.UtcNow - feedReadAt).TotalHours < 6) return;
            try
            {
                // The disk copy is only used while nothing is in memory yet. Later refreshes
                // always download.
                if (feed.Count == 0 && File.Exists(f) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalHours < 6)
                {
                    var a = ParseFeedDomains(File.ReadAllLines(f));
                    // The age is taken from the file's write time, so a copy written four hours
                    // ago is fetched again in two hours.
                    lock (mu) { feed = a; feedReadAt = File.GetLastWriteTimeUtc(f); }
                    return;
                }
                // At most about 2 MiB is kept; a longer feed is cut off, and its last line may be
                // partial.
                string t = Download(PhishFeedUrl, 2097152);
                var b = ParseFeedDomains(t.Split('\n'));
                // A list of fifty names or fewer is not kept, and is asked for again in an hour.
                if (b.Count > 50) { File.WriteAllText(f, t); lock (mu) { feed = b; feedReadAt = DateTime.UtcNow; } }
                else lock (mu) feedReadAt = DateTime.UtcNow.AddHours(-5);
            }
            catch { lock (mu) feedReadAt = DateTime.UtcNow.AddHours(-5); }
        }

        // One address per line, with or without scheme and path; only the host is kept.
        // `#` opens a comment.
        internal static HashSet<string> ParseFeedDomains(IEnumerable<string> lines)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in lines)
            {
                string line = (raw ?? "").Trim(); if (line.Length == 0 || line.StartsWith("#")) continue;
                try
                {
                    var u = new Uri(line.IndexOf("://", StringComparison.Ordinal) > 0 ? line : "http://" + line);
                    string host = u.Host.Trim('.').ToLowerInvariant();
                    // Only names with a dot after the first character are kept, so single labels
                    // never enter the set.
                    if (host.IndexOf('.') > 0) set.Add(host);
                }
                catch { }
            }
            return set;
        }

        // A host is listed when it or one of its parent names is - never a bare TLD.
        internal static bool IsListedDomain(HashSet<string> set, string host)
        {
            string h = (host ?? "").Trim('.').ToLowerInvariant();
            // For a.b.example.com this tries a.b.example.com, b.example.com and example.com, then
            // stops at "com". A TLD alone is never looked up.
            while (h.IndexOf('.') > 0) { if (set.Contains(h)) return true; int i = h.IndexOf('.'); h = h.Substring(i + 1); if (h.IndexOf('.') < 0) break; }
            return false;
        }

        // ----- DNS: the filtering resolvers ----------------------------------------

        // A query for the host's A record, recursion desired; null for an invalid name.
        internal static byte[] BuildDnsQuery(string host, ushort id)
        {
            var q = new List<byte>();
            // The flags 0x01 0x00 set only the recursion-desired bit.
            q.Add((byte)(id >> 8)); q.Add((byte)id); q.Add(0x01); q.Add(0x00);  // id, recursion desired
            // One question; the answer, authority and additional counts are zero. The header is 12
            // bytes in all.
            q.Add(0); q.Add(1); q.Add(0); q.Add(0); q.Add(0); q.Add(0); q.Add(0); q.Add(0);
            foreach (string part in host.Trim('.').Split('.'))
            {
                byte[] b = System.Text.Encoding.ASCII.GetBytes(part);
                // A label must be 1 to 63 bytes. "a..b" yields an empty label, so it returns null,
                // and no query is sent.
                if (b.Length == 0 || b.Length > 63) return null;
                q.Add((byte)b.Length);
                q.AddRange(b);
            }
            q.Add(0); q.Add(0); q.Add(1); q.Add(0); q.Add(1);  // name end, type A, class IN
            return q.ToArray();
        }

        // The address a filtering resolver answers with for a blocked name.
        private static bool BlockReply(string a) { return a == "0.0.0.0"; }

        private static List<string> Lookup(string resolver, string host, out int code)
        {
            code = -1;
            try
            {
                // A colon in the resolver text is taken as an IPv6 address.
                using (var udp = new UdpClient(resolver.IndexOf(':') < 0 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6))
                {
                    udp.Client.ReceiveTimeout = 2500;
                    byte[] rnd = new byte[2];
                    // The query id is random so that replies can't be guessed; 0 is replaced by 1.
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);
                    ushort id = (ushort)((rnd[0] << 8) | rnd[1]);
                    if (id == 0) id = 1;
                    byte[] q = BuildDnsQuery(host, id); if (q == null) return null;
                    var ep = new IPEndPoint(IPAddress.Parse(resolver), 53);
                    udp.Send(q, q.Length, ep);
                    var who = new IPEndPoint(IPAddress.Any, 0);
                    // A timeout or socket error lands in the catch and gives null with code -1.
                    return ParseDnsAnswers(udp.Receive(ref who), id, out code);
                }
            }
            catch { return null; }
        }

        // "Cloudflare" | "Quad9" | null. Only a name that resolves normally on 1.1.1.1
        // is compared with the filtering resolvers.
        public static string DetectDnsFilter(string host)
        {
            int code;
            var plain = Lookup("1.1.1.1", host, out code);
            // A name that fails or is empty on the plain resolver is never reported. Otherwise a
            // name that simply does not exist would read as a Quad9 listing.
            if (plain == null || code != 0 || plain.Count == 0) return null;
            int filteredCode;
            var filtered = Lookup("1.1.1.2", host, out filteredCode);
            // All() over a non-empty list: every address returned must be 0.0.0.0.
            if (filtered != null && filteredCode == 0 && filtered.Count > 0 && filtered.All(BlockReply)) return "Cloudflare";
            int quadCode;
            var quad = Lookup("9.9.9.9", host, out quadCode);
            return quad != null && quadCode == 3 ? "Quad9" : null;
        }

        // The response code and the A-record addresses of a reply, or null when the
        // reply is too short or answers a different query id. Name pointers and
        // lengths are never followed past the end of the datagram.
        internal static List<string> ParseDnsAnswers(byte[] reply, ushort id, out int code)
        {
            code = -1;
            // The first two bytes must echo the query id, so a stray or late datagram is rejected
            // rather than read as this answer.
            if (reply == null || reply.Length < 12 || reply[0] != (byte)(id >> 8) || reply[1] != (byte)id) return null;
            // The low four bits of the fourth header byte are the response code: 0 means no error,
            // 3 means the name does not exist.
            code = reply[3] & 0x0F;
            int qd = (reply[4] << 8) | reply[5], an = (reply[6] << 8) | reply[7], i = 12;
            var addrs = new List<string>();
            // Walks past one encoded name. A byte with both top bits set starts a two-byte
            // compression pointer, which ends the name in place. A zero byte ends it. Anything
            // else is a label length to jump over. Running off the end returns reply.Length, so
            // the later bounds checks stop the parse.
            Func<int, int> skip = p => { while (p < reply.Length) { int l = reply[p]; if ((l & 0xC0) == 0xC0) return p + 2; if (l == 0) return p + 1; p += l + 1; } return reply.Length; };
            // Each question is a name followed by four bytes of type and class. For example.com
            // that is 13 name bytes plus 4, so the first answer starts at offset 29.
            for (int q = 0; q < qd; q++) i = skip(i) + 4;
            for (int a = 0; a < an && i + 10 <= reply.Length; a++)
            {
                i = skip(i);
                if (i + 10 > reply.Length) break;
                // The fixed part of a record after its name is 10 bytes: type (2), class (2), TTL
                // (4), data length (2). Type sits at i and i+1, and length at i+8 and i+9.
                int type = (reply[i] << 8) | reply[i + 1], len = (reply[i + 8] << 8) | reply[i + 9];
                i += 10;
                // Only A records with exactly four data bytes become addresses. CNAMEs and others
                // are stepped over by their length.
                if (type == 1 && len == 4 && i + 4 <= reply.Length)
                    addrs.Add(reply[i] + "." + reply[i + 1] + "." + reply[i + 2] + "." + reply[i + 3]);
                i += len;
            }
            return addrs;
        }

        // ----- RDAP: when a name was registered ------------------------------------

        // The RDAP server of each TLD, from IANA's bootstrap file. Only https://
        // targets are kept.
        internal static Dictionary<string, string> ParseRdapBootstrap(string json)
        {
            var tld = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var d = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(json);
            // row[0] is the list of TLDs and row[1] their server URLs.
            foreach (ArrayList row in ((ArrayList)d["services"]).Cast<ArrayList>())
            {
                var names = ((ArrayList)row[0]).Cast<object>().Select(o => Convert.ToString(o));
                string url = ((ArrayList)row[1]).Cast<object>().Select(o => Convert.ToString(o)).FirstOrDefault(x => x.StartsWith("https://")) ?? "";
                if (url.Length > 0)
                    foreach (string n in names) tld[n] = url.EndsWith("/") ? url : url + "/";
            }
            return tld;
        }

        // The "registration" event of an RDAP domain reply, in UTC.
        internal static DateTime? ParseRegistrationDate(string json)
        {
            var d = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(json);
            object evs;
            if (!d.TryGetValue("events", out evs) || !(evs is ArrayList)) return null;
            // Entries that are not JSON objects are skipped.
            foreach (var e in ((ArrayList)evs).OfType<Dictionary<string, object>>())
            {
                object a, w;
                DateTime t;
                if (e.TryGetValue("eventAction", out a) && Convert.ToString(a) == "registration"
                    && e.TryGetValue("eventDate", out w) && DateTime.TryParse(Convert.ToString(w), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) return t;
            }
            return null;
        }

        private static readonly Dictionary<string, DateTime?> created = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> rdapServers;
        private static DateTime rdapServersAt = DateTime.MinValue;

        // Each name's answer is kept, and at most five hundred registry asks are made a day.
        private static DateTime rdapDay = DateTime.UtcNow.Date;
        private static int rdapAskedToday;

        public static DateTime? GetRegistrationDate(string domain)
        {
            // A null result is cached too, so a failed or unknown name is not asked again until
            // the cache is cleared.
            lock (mu) { DateTime? hit; if (created.TryGetValue(domain, out hit)) return hit; }
            try
            {
                lock (mu)
                {
                    if (DateTime.UtcNow.Date != rdapDay) { rdapDay = DateTime.UtcNow.Date; rdapAskedToday = 0; }
                    // The count rises before the registry is reached. Unknown TLDs and failed
                    // requests still use up the day's 500.
                    if (++rdapAskedToday > 500) return null;
                }
                // The server list is rebuilt after seven days, from the disk copy when that is
                // younger than seven days.
                if (rdapServers == null || (DateTime.UtcNow - rdapServersAt).TotalDays > BootstrapMaxAgeDays)
                {
                    string path = Path.Combine(Dir, "rdap-bootstrap.json");
                    string json = File.Exists(path) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(path)).TotalDays < BootstrapMaxAgeDays
                        ? File.ReadAllText(path) : null;
                    if (json == null)
                    {
                        json = Download(RdapBootstrapUrl, 1 << 20);
                        File.WriteAllText(path, json);
                    }
                    rdapServers = ParseRdapBootstrap(json);
                    rdapServersAt = DateTime.UtcNow;
                }
                // The text after the last dot; a name with no dot is used whole.
                string tld = domain.Substring(domain.LastIndexOf('.') + 1);
                DateTime? result = null;
                string server;
                // Bootstrap URLs always end in "/", so this forms ".../domain/name".
                if (rdapServers.TryGetValue(tld, out server)) result = ParseRegistrationDate(Download(server + "domain/" + domain, 524288));
                // Past 20000 entries the whole cache is dropped rather than trimmed.
                lock (mu) { created[domain] = result; if (created.Count > 20000) created.Clear(); }
                return result;
            }
            catch { lock (mu) created[domain] = null; return null; }
        }

        // ----- asking, off the hot path -------------------------------------------

        // One request with a size ceiling - the same whether it fetches the feed,
        // the bootstrap file or a registry's answer.
        private static string Download(string url, int ceiling)
        {
            // OR adds TLS 1.2 while keeping whatever protocols are already allowed.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 15000; req.ReadWriteTimeout = 15000;
            req.UserAgent = "Quametix-AI-Security";
            req.Accept = "application/rdap+json, application/json, text/plain";
            using (var res = (HttpWebResponse)req.GetResponse())
            using (var body = res.GetResponseStream())
            using (var mem = new MemoryStream())
            {
                byte[] buf = new byte[16384]; int n;
                // The loop stops once the buffer passes the ceiling, so up to ceiling + 16383
                // bytes can be kept. The text returned may be truncated.
                while ((n = body.Read(buf, 0, buf.Length)) > 0) { mem.Write(buf, 0, n); if (mem.Length > ceiling) break; }
                return System.Text.Encoding.UTF8.GetString(mem.ToArray());
            }
        }

        // ----- the warning's own words ---------------------------------------------

        // A feed listing or a resolver listing raises the severity and leads the
        // messages; a name registered less than 14 days ago adds 60, less than 30 adds 30.
        internal static void ApplyRiskRules(Findings w, bool inFeed, string resolver, DateTime? created, DateTime now)
        {
            if (inFeed) { w.Severity = Math.Max(w.Severity, 95); w.Messages.Insert(0, "listed as a phishing site (phishunt.io)"); }
            // Inserted at 0 after the feed message, so a resolver message would lead if both were
            // set.
            if (resolver != null) { w.Severity = Math.Max(w.Severity, 90); w.Messages.Insert(0, resolver + " lists it as a malware / phishing site"); }
            if (created != null)
            {
                // Floor: 13.9 days counts as 13. A date in the future gives a negative age and
                // adds nothing.
                int age = (int)Math.Floor((now - created.Value).TotalDays);
                // These add to the severity instead of raising it to a floor, so age stacks on top
                // of whatever was already there.
                if (age >= 0 && age < 14) { w.Severity += 60; w.Messages.Add("a very new site: registered " + (age == 0 ? "today" : age == 1 ? "yesterday" : age + " days ago")); }
                else if (age >= 14 && age < 30) { w.Severity += 30; w.Messages.Add("a new site: registered " + age + " days ago"); }
            }
        }

        // Only public, unknown names are asked about online - never LAN names,
        // addresses, brands or trusted hosts.
        internal static bool IsPublicDomainName(string host)
        {
            string h = (host ?? "").Trim('.').ToLowerInvariant();
            // Fewer than four characters, no dot, or a reverse-lookup or LAN suffix: never asked.
            if (h.Length < 4 || h.IndexOf('.') < 0 || h.EndsWith(".arpa") || h.EndsWith(".local") || h.EndsWith(".lan") || h.EndsWith(".internal") || h.EndsWith(".home") || h.EndsWith(".corp")) return false;
            IPAddress ip;
            if (IPAddress.TryParse(h, out ip)) return false;
            if (PhishChecks.IsBrandDomain(h) || PhishChecks.IsTrustedHost(h)) return false;
            // Leading dots were trimmed, so any remaining dot is past the first character.
            return h.IndexOf('.') > 0;
        }

        // Programs the user runs: not Windows' own, not script interpreters, not this
        // program. An unknown program counts as the user's.
        internal static bool IsUserProgram(string exe)
        {
            if (string.IsNullOrEmpty(exe)) return true;
            string path = exe.Trim().ToLowerInvariant();
            // SystemRoot is compared, and C:\Windows too, in case the two differ.
            string windows = (Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows").TrimEnd('\\').ToLowerInvariant() + "\\";
            if (path.StartsWith(windows, StringComparison.Ordinal) || path.StartsWith(@"c:\windows\", StringComparison.Ordinal)) return false;
            if (ScriptResolver.IsInterpreterImage(exe)) return false;
            try { if (MainForm.IsQuametixExecutable(exe)) return false; } catch { }
            return true;
        }

        // The registrable domain a finding is about, so that its subdomains are asked once.
        internal static string GetDomainKey(Findings w)
        {
            // A set Prefix wins over the registrable domain worked out from the title.
            string domain = string.IsNullOrEmpty(w.Prefix) ? PhishChecks.RegistrableDomain(w.Title) : w.Prefix;
            return (string.IsNullOrEmpty(domain) ? w.Title : domain).ToLowerInvariant();
        }

        private static readonly Queue<KeyValuePair<Findings, string>> Q = new Queue<KeyValuePair<Findings, string>>();

        // The domains asked about in the last week, kept on disk between runs.
        private static Dictionary<string, DateTime> saw;
        private static int pendingSaves;
        private static int askedToday;
        private static DateTime askedDay = DateTime.MinValue;
        private static string AskedFile { get { return Path.Combine(Dir, "phish-asked.txt"); } }

        private static void LoadAskedHistory()
        {
            if (saw != null) return;
            saw = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(AskedFile)) return;
                foreach (string line in File.ReadAllLines(AskedFile))
                {
                    var sep = line.Split('\t');
                    long ticks;
                    // The bounds keep the DateTime constructor from throwing on a bad line.
                    if (sep.Length == 2 && long.TryParse(sep[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) && ticks > 0 && ticks < DateTime.MaxValue.Ticks)
                    {
                        var at = new DateTime(ticks, DateTimeKind.Utc);
                        // Entries a week old or more are dropped on load.
                        if ((DateTime.UtcNow - at).TotalDays < 7) saw[sep[0]] = at;
                    }
                }
            }
            catch { }
        }

        private static void SaveAskedHistory()
        {
            try
            {
                List<string> lines;
                // saw is guarded by the Q lock. Lines are built under it, and the file is written
                // outside it.
                lock (Q)
                {
                    lines = saw.Where(kv => (DateTime.UtcNow - kv.Value).TotalDays < 7).Select(kv => kv.Key + "\t" + kv.Value.Ticks.ToString(CultureInfo.InvariantCulture)).ToList();
                    pendingSaves = 0;
                }
                File.WriteAllLines(AskedFile, lines.ToArray());
            }
            catch { }
        }

        // Queues a finding for the online checks: only public names reached by the
        // user's programs, each registrable domain once a week, and at most
        // MaxQueuedPerDay a day.
        public static void QueueLookup(Findings w, string exe)
        {
            if (!IsEnabled || w == null || !IsPublicDomainName(w.Title) || !IsUserProgram(exe)) return;
            string domain = GetDomainKey(w);
            var now = DateTime.UtcNow;
            lock (Q)
            {
                LoadAskedHistory(); DateTime prev;
                // A domain asked about in the last seven days is skipped, whether or not anything
                // was found.
                if (saw.TryGetValue(domain, out prev) && (now - prev).TotalDays < 7) return;
                if (askedDay != now.Date) { askedDay = now.Date; askedToday = 0; }
                // Both the day's count and the queue length are capped at MaxQueuedPerDay.
                if (askedToday >= MaxQueuedPerDay || Q.Count >= MaxQueuedPerDay) return;
                askedToday++;
                saw[domain] = now;               // recorded once, whatever the answers say
                pendingSaves++;
                // Past 50000 entries the history is emptied whole, so domains may be asked again
                // early.
                if (saw.Count > 50000) saw.Clear();
                Q.Enqueue(new KeyValuePair<Findings, string>(w, exe));
                // The worker is created under the lock, so only one is ever started.
                if (worker == null)
                {
                    worker = new Thread(Work) { IsBackground = true, Name = "Quametix phishing intel", Priority = ThreadPriority.BelowNormal };
                    worker.Start();
                }
                // Wakes the worker if it is waiting in Monitor.Wait.
                Monitor.Pulse(Q);
            }
        }

        // One worker, started with the first queued name, waiting for the next.
        private static Thread worker;

        private static void Work()
        {
            // Any failure is swallowed inside the loop so the single worker never ends.
            while (true)
            {
                KeyValuePair<Findings, string> item;
                // Wait releases the lock while idle and takes it back before dequeuing.
                lock (Q) { while (Q.Count == 0) Monitor.Wait(Q); item = Q.Dequeue(); }
                try
                {
                    var w = item.Key;
                    // The flags are captured first, so only a change caused by this check is
                    // reported.
                    bool wasNote = w.Note, wasWarn = w.Warn;
                    ReadFeed();
                    HashSet<string> board; lock (mu) board = feed;
                    bool inFeed = IsListedDomain(board, w.Title);
                    // Each source is asked only if the ones before found nothing. A feed hit costs
                    // no DNS or RDAP traffic.
                    string resolver = inFeed ? null : DetectDnsFilter(w.Title);
                    DateTime? created = !inFeed && resolver == null ? GetRegistrationDate(string.IsNullOrEmpty(w.Prefix) ? PhishChecks.RegistrableDomain(w.Title) : w.Prefix) : null;
                    ApplyRiskRules(w, inFeed, resolver, created, DateTime.UtcNow);
                    if (w.Note && !wasNote || w.Warn && !wasWarn) DnsPhishMonitor.ReportSite(w, item.Value);
                    // History is written every 20 new entries, or as soon as the queue drains.
                    bool save; lock (Q) save = pendingSaves >= 20 || pendingSaves > 0 && Q.Count == 0;
                    if (save) SaveAskedHistory();
                }
                catch { }
            }
        }

        // ----- the selftest: checks with no network ---------------------------------

        internal static void RunSelfTest(Action<bool, string> ok)
        {
            var set = ParseFeedDomains(new[] { "http://ogs.binanceapi.bet", "https://netflixgt.com/login", "meet-googlee1.pages.dev/x", "# comment", "" });
            ok(set.Count == 3 && IsListedDomain(set, "www.netflixgt.com") && IsListedDomain(set, "ogs.binanceapi.bet") && !IsListedDomain(set, "other.pages.dev") && !IsListedDomain(set, "pages.dev"), "feed: a listed name and its subdomains - never the whole hosting service");

            var q = BuildDnsQuery("example.com", 0x1234);
            // 12 header bytes, then 7 "example" 3 "com" 0 (13 bytes), then 4 for type and class:
            // 29. Byte 12 is the first label length, 7.
            ok(q != null && q.Length == 29 && q[12] == 7, "DNS: the query for example.com is well-formed");
            // Flags 0x81 0x80 mark a response with recursion available. Byte 7 set to 1 means one
            // answer.
            var a = new List<byte>(q); a[2] = 0x81; a[3] = 0x80; a[7] = 1;
            // An answer whose name is the pointer 0xC0 0x0C (offset 12, the question name). It has
            // type A, class IN, TTL 60, length 4 and the address 0.0.0.0.
            a.AddRange(new byte[] { 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 0, 0, 0, 0 });
            int code; var got = ParseDnsAnswers(a.ToArray(), 0x1234, out code);
            ok(code == 0 && got != null && got.Count == 1 && got[0] == "0.0.0.0", "DNS: a blocked answer (0.0.0.0) is read");
            // 0x83 keeps the same flags but sets response code 3.
            a[3] = 0x83; ParseDnsAnswers(a.ToArray(), 0x1234, out code);
            ok(code == 3, "DNS: NXDOMAIN is read");

            var boot = ParseRdapBootstrap("{\"services\":[[[\"com\",\"net\"],[\"https://rdap.verisign.com/com/v1/\"]],[[\"io\"],[\"http://x/\",\"https://rdap.identitydigital.services/rdap/\"]]]}");
            ok(boot["com"] == "https://rdap.verisign.com/com/v1/" && boot["io"] == "https://rdap.identitydigital.services/rdap/", "RDAP: the registry for a TLD (https only)");
            var when = ParseRegistrationDate("{\"events\":[{\"eventAction\":\"registration\",\"eventDate\":\"2026-10-27T10:00:00Z\"},{\"eventAction\":\"expiration\",\"eventDate\":\"2027-10-27T10:00:00Z\"}]}");
            ok(when.HasValue && when.Value == new DateTime(2026, 10, 27, 10, 0, 0, DateTimeKind.Utc), "RDAP: the registration date");

            var fresh = new DateTime(2026, 11, 9, 12, 0, 0, DateTimeKind.Utc);
            var w = new Findings { Title = "ohiocommunitycolleges.com" };
            // The registration date is 13 days and 2 hours before "fresh", which floors to 13: the
            // under-14 band.
            ApplyRiskRules(w, false, null, when, fresh);
            ok(w.Warn && w.Text.Contains("13 days ago"), "a 13-day-old site warns (ohiocommunitycolleges.com) - " + w.Text);
            var w2 = new Findings { Title = "new-shop.com" }; ApplyRiskRules(w2, false, null, fresh.AddDays(-20), fresh);
            ok(w2.Note && !w2.Warn, "20 days old: noted, no warning");
            var w3 = new Findings { Title = "old.com" }; ApplyRiskRules(w3, false, null, fresh.AddDays(-400), fresh);
            ok(!w3.Note, "an old site: nothing");
            var w4 = new Findings { Title = "x.com" }; ApplyRiskRules(w4, false, "Quad9", null, fresh);
            ok(w4.Warn && w4.Text.StartsWith("Quad9 lists it"), "listed by Quad9 / Cloudflare: warns");
            var w5 = new Findings { Title = "netflixgt.com" };
            ApplyRiskRules(w5, true, null, null, fresh);
            ok(w5.Warn && w5.Text.Contains("phishunt.io"), "in the phishing feed: warns");
            ok(!IsUserProgram(@"C:\Windows\System32\svchost.exe") && !IsUserProgram(@"C:\Python312\python.exe") && !IsUserProgram(@"C:\Program Files\nodejs\node.exe"), "never asked for background programs: Windows' own, script interpreters");
            ok(IsUserProgram(@"C:\Program Files\Google\Chrome\Application\chrome.exe") && IsUserProgram(@"C:\Program Files (x86)\Microsoft Office\Office12\OUTLOOK.EXE") && IsUserProgram(null), "asked for browsers, mail, unknown programs");
            Func<string, string> site = h => GetDomainKey(new Findings { Title = h });
            ok(site("a1.cdn-shop-x.com") == site("a2.cdn-shop-x.com") && site("a1.cdn-shop-x.com") != site("a1.other-x.com"), "asked once per domain, not per name");
            ok(!IsPublicDomainName("www.google.com") && !IsPublicDomainName("d3k2x9q8z1.cloudfront.net") && !IsPublicDomainName("nas.local") && !IsPublicDomainName("10.0.0.1") && IsPublicDomainName("domazephyron.com"), "asked online: unknown sites only - never brands, CDNs, LAN names, addresses");
        }
    }
}
