using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using App.Controls;

namespace WebFilter
{
    /// <summary>
    /// Holds a parsed snapshot of the service's traffic summary file; Load returns a shared cached
    /// instance.
    /// </summary>
    internal sealed class TrafficStatus
    {
        /// <summary>When the server last wrote the traffic summary.</summary>
        public DateTime LastSyncUtc; // t

        /// <summary>
        /// When the current (or, once finished, the last) learning period began. 0 ticks when
        /// the file carries no learning fields.
        /// </summary>
        public DateTime LearnStartUtc;

        /// <summary>
        /// True while traffic detection is still LEARNING the machine's normal pattern rather
        /// than watching for anything unusual.
        /// </summary>
        public bool Learning;

        /// <summary>Days of learning still to go.</summary>
        public double DaysLeft; // daysLeft

        /// <summary>The learning period's configured length, in days.</summary>
        public int LearnDays; // learnDays

        /// <summary>Established inbound connections right now (-1 if the field was missing).</summary>
        public int InConns; // inConns

        /// <summary>Distinct remote addresses on established inbound connections right now.</summary>
        public int InAddrs; // inAddrs

        /// <summary>Established inbound connections from a normal address.</summary>
        public int InNormConns = -1; // inNormConns

        /// <summary>Distinct normal remote addresses on established inbound connections.</summary>
        public int InNormAddrs = -1; // inNormAddrs

        /// <summary>Distinct local ports with something listening right now.</summary>
        public int Ports; // ports

        /// <summary>Of those, how many are the machine's own normal ports.</summary>
        public int PortsNormal = -1; // portsNormal

        /// <summary>Distinct programs with live connections or listening ports right now.</summary>
        public int OutPrograms; // outPrograms

        /// <summary>Established outbound connections right now.</summary>
        public int OutConns; // outConns

        /// <summary>Distinct applications using the network right now.</summary>
        public int Programs; // programs

        /// <summary>Recent inbound connection counts.</summary>
        public List<int> SparkIn = new List<int>(); // sparkIn

        /// <summary>Recent outbound connection counts.</summary>
        public List<int> SparkOut = new List<int>(); // sparkOut

        /// <summary>The busiest programs right now.</summary>
        public List<ProgramSummary> TopPrograms = new List<ProgramSummary>();

        /// <summary>The last few "Things to look at" entries.</summary>
        public List<RecentEvent> RecentEvents = new List<RecentEvent>();

        /// <summary>True once the file is more than 3 minutes old.</summary>
        public bool Stale
        {
            // The three-minute threshold is measured against the server's "t" stamp, not the file
            // time.
            get { return (DateTime.UtcNow - LastSyncUtc).TotalMinutes > 3; }
        }

        /// <summary>The days-left estimate as the dashboard words it.</summary>
        public string DaysLeftText
        {
            get
            {
                double d = Math.Max(0, DaysLeft);
                if (d >= 1)
                {
                    // At one day or more the value is rounded up to whole days, so 1.2 reads "2
                    // days" and exactly 1.0 reads "1 day".
                    double whole = Math.Ceiling(d);
                    return whole.ToString("0", CultureInfo.InvariantCulture) + (whole == 1 ? " day" : " days");
                }

                // Below one day the estimate switches to hours, rounded up and never under 1, so
                // 0.3 days (7.2 hours) reads "8 hours" and 0 or a negative value reads "1 hours".
                return Math.Max(1, (int)Math.Ceiling(d * 24)) + " hours";
            }
        }

        public static TrafficStatus Load()
        {
            try
            {
                var f = new FileInfo(TrafficMonitor.TrafficJsonPath);
                if (!f.Exists) return null;
                // The modification time plus the file length serve as a cheap change signature, so
                // an unchanged file is never parsed twice.
                string sig = f.LastWriteTimeUtc.Ticks + "/" + f.Length;
                // The cached object is returned itself, not a copy, so callers must not modify it.
                if (sig == cachedSignature && cached != null) return cached; // nothing changed since the last read

                string json, err;
                // When the read fails, the last good status is returned, which is null if no read
                // has ever succeeded.
                if (!SettingsStore.TryReadFile(TrafficMonitor.TrafficJsonPath, true, out json, out err) || json == null) return cached; // keep the last good read rather than blanking the page

                var d = Serializer.DeserializeObject(json) as Dictionary<string, object>;
                if (d == null) return cached;

                var s = new TrafficStatus
                {
                    LastSyncUtc = new DateTime(GetLong(d, "t"), DateTimeKind.Utc),

                    LearnStartUtc = new DateTime(Math.Max(0L, GetLong(d, "learnStart")), DateTimeKind.Utc),
                    Learning = GetBool(d, "learning"),
                    DaysLeft = GetDouble(d, "daysLeft"),
                    LearnDays = GetInt(d, "learnDays"),

                    InConns = GetInt(d, "inConns"),
                    InAddrs = GetInt(d, "inAddrs"),
                    InNormConns = GetInt(d, "inNormConns"),
                    InNormAddrs = GetInt(d, "inNormAddrs"),
                    Ports = GetInt(d, "ports"),
                    PortsNormal = GetInt(d, "portsNormal"),
                    OutPrograms = GetInt(d, "outPrograms"),
                    OutConns = GetInt(d, "outConns"),
                    Programs = GetInt(d, "programs"),
                };

                s.SparkIn = GetIntList(d, "sparkIn");
                s.SparkOut = GetIntList(d, "sparkOut");

                object raw;
                // Entries that are not JSON objects are skipped rather than failing the whole
                // read.
                if (d.TryGetValue("top", out raw) && raw is System.Collections.IEnumerable)
                {
                    foreach (object o in (System.Collections.IEnumerable)raw)
                    {
                        var m = o as Dictionary<string, object>;
                        if (m == null) continue;
                        s.TopPrograms.Add(new ProgramSummary { Name = GetText(m, "p"), Connections = GetInt(m, "conns"), Remotes = GetInt(m, "remotes"), Normal = GetInt(m, "normal") });
                    }
                }

                if (d.TryGetValue("recent", out raw) && raw is System.Collections.IEnumerable)
                {
                    foreach (object o in (System.Collections.IEnumerable)raw)
                    {
                        var m = o as Dictionary<string, object>;
                        if (m == null) continue;
                        s.RecentEvents.Add(new RecentEvent
                        {
                            Id = GetText(m, "id"),
                            Kind = GetText(m, "kind"),
                            Rule = GetText(m, "rule"),
                            Program = GetText(m, "prog"),
                            Why = GetText(m, "why"),
                            Action = GetText(m, "action"),
                            Severity = GetInt(m, "sev"),
                            TimeUtc = new DateTime(Math.Max(0L, GetLong(m, "t")), DateTimeKind.Utc),
                            Data = m
                        });
                    }
                }

                // The cache and signature are updated only after a full parse succeeds, so a
                // half-read file never replaces the last good status.
                cached = s;
                cachedSignature = sig;
                return s;
            }
            catch { return cached; }
        }

        private static string GetText(Dictionary<string, object> d, string k)
        {
            object v;
            // A missing key or a null value yields an empty string, which makes the number readers
            // below fall back to their defaults.
            return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        private static long GetLong(Dictionary<string, object> d, string k)
        {
            long x;
            // A missing or non-integer value gives 0; a fractional JSON number such as 1.5 also
            // fails to parse here and gives 0.
            return long.TryParse(GetText(d, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out x) ? x : 0;
        }

        private static int GetInt(Dictionary<string, object> d, string k)
        {
            int x;
            // Here the fallback is -1, not 0, so a missing count is distinguishable from a real
            // zero; this is why several fields start at -1.
            return int.TryParse(GetText(d, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out x) ? x : -1;
        }

        private static double GetDouble(Dictionary<string, object> d, string k)
        {
            double x;
            return double.TryParse(GetText(d, k), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ? x : 0;
        }

        private static bool GetBool(Dictionary<string, object> d, string k)
        {
            // Only the text "true", in any case, counts as true; JSON true is converted to "True"
            // and matches.
            return string.Equals(GetText(d, k), "true", StringComparison.OrdinalIgnoreCase);
        }

        private static List<int> GetIntList(Dictionary<string, object> d, string k)
        {
            var o = new List<int>();
            object raw;
            if (d.TryGetValue(k, out raw) && raw is System.Collections.IEnumerable)
            {
                foreach (object x in (System.Collections.IEnumerable)raw)
                {
                    int v;
                    // Elements that are not integers are dropped, so the list can be shorter than
                    // the source array.
                    if (int.TryParse(Convert.ToString(x, CultureInfo.InvariantCulture), out v)) o.Add(v);
                }
            }
            return o;
        }
        /// <summary>
        /// The JSON length limit is raised to 8 MB so a large summary still deserializes.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        private static TrafficStatus cached;
        private static string cachedSignature = "";

        /// <summary>One of the busiest programs on the machine.</summary>
        public sealed class ProgramSummary
        {
            public string Name = ""; // p
            public int Connections; // conns
            public int Remotes; // remotes
            public int Normal = -1; // normal
        }

        /// <summary>One row of "Things to look at".</summary>
        public sealed class RecentEvent
        {
            public string Id = ""; // id
            public string Kind = ""; // kind
            public string Rule = ""; // rule
            public string Program = ""; // prog
            public string Why = ""; // why
            public string Action = ""; // action
            public int Severity; // sev
            public DateTime TimeUtc;
            /// <summary>The full object, kept as-is for details and actions.</summary>
            public Dictionary<string, object> Data;
        }
    }
}
