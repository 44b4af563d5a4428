using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using WinFwView;
using Firewall;
using App.Controls;
using WebFilter;

namespace App
{
    // Incident forwarding: every saved incident is queued and, in the background, passed
    // on to a central register - to the customer's own REST API, their own database server
    // and/or an e-mail address (each optional, any combination). Forwarding only runs
    // when it is configured and the installation runs in server mode.
    //
    // What is forwarded - the incident from the local register (title, category, DORA
    // criteria, the full timeline with its chain hashes, the computer name, ...), nothing
    // else.
    internal static class IncidentForwarder
    {
        // ------------ settings ------------
        // The customer's REST endpoint; the incident is POSTed to it as JSON.
        public static string WebUrl
        {
            get { return ProtectionSettings.GetString("FwdWebUrl", ""); }
            set { ProtectionSettings.SetString("FwdWebUrl", (value ?? "").Trim()); }
        }

        // The request header the web secret goes into, eg. X-Api-Key, or Authorization
        // (then the secret is used as the Authorization header's value as-is, so it can
        // carry the "Bearer " or "ApiKey " prefix itself).
        public static string WebHeader
        {
            get { return ProtectionSettings.GetString("FwdWebHeader", "Authorization"); }
            set { ProtectionSettings.SetString("FwdWebHeader", (value ?? "").Trim()); }
        }

        // The secret sent in the header. Stored encrypted (DPAPI, machine-wide).
        public static string WebSecret
        {
            get { return protect("FwdWebSecret"); }
            set { protect("FwdWebSecret", value); }
        }

        // The customer's own database; the tables are created if they are not there and
        // the computer's rows for an incident are replaced whole on every save.
        // Kind - one of:
        //   "sqlserver" - Microsoft SQL Server; the connection string is used as it is,
        //                 eg. Server=dbhost\SQLEXPRESS;Database=clm;Integrated Security=True
        //                 or  Server=tcp:dbhost,1433;Database=clm;User ID=...;Password=...;Encrypt=True;TrustServerCertificate=False
        //   anything else - via ODBC: any database with a driver on the machine - Oracle,
        //                 PostgreSQL, MySQL/MariaDB, or SQL Server via the ODBC driver
        //                 eg. Driver={PostgreSQL Unicode};Server=dbhost;Port=5432;Database=clm;Uid=...;Pwd=...
        public static string DbKind
        {
            get { return ProtectionSettings.GetString("FwdDbKind", ""); }
            set { ProtectionSettings.SetString("FwdDbKind", value ?? ""); }
        }

        // The connection string - encrypted like the web secret.
        public static string DbConnection
        {
            get { return protect("FwdDbConn"); }
            set { protect("FwdDbConn", value); }
        }

        // E-mail: the central register's address. The incident's summary goes in the
        // body, the full record attached as an HTML document.
        public static string MailTo
        {
            get { return ProtectionSettings.GetString("FwdMailTo", ""); }
            set { ProtectionSettings.SetString("FwdMailTo", (value ?? "").Trim()); }
        }

        public static bool Configured
        {
            get { return WebUrl.Length > 0 || (DbKind.Length > 0 && DbConnection.Length > 0) || MailTo.Length > 0; }
        }

        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("Quametix incident forwarding");

        static void protect(string name, string v)
        {
            if (string.IsNullOrEmpty(v)) ProtectionSettings.SetString(name, "");
            else ProtectionSettings.SetString(name, Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(v), entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine)));
        }

        static string protect(string name)
        {
            try
            {
                string s = ProtectionSettings.GetString(name, "");
                if (s.Length == 0) return "";
                return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(s), entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine));
            }
            catch { return ""; }
        }

        // ------------ the outbox ------------
        // When an incident is saved a flag file is left in the outbox; the flags are picked
        // up in the background and each one is deleted only once the incident is written
        // to every configured target - until then it is retried.
        static readonly string outbox = Path.Combine(IncidentStore.StorageFolder, "outbox");

        // Called whenever an incident is saved (best-effort; a failure is ignored).
        public static void QueueIncidentFile(string id)
        {
            try
            {
                if (!Configured) return;
                Directory.CreateDirectory(outbox);
                File.WriteAllText(Path.Combine(outbox, id + ".q"),
                    DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }

        // How many incidents are waiting to reach their targets.
        public static int Waiting
        {
            get
            {
                try { return Directory.Exists(outbox) ? Directory.GetFiles(outbox, "*.q").Length : 0; }
                catch { return 0; }
            }
        }

        static System.Threading.Timer timer;
        static int busy;
        static Action<string> log = delegate { };
        static DateTime backoff = DateTime.MinValue;  // nothing is retried before this
        static int failures;
        static DateTime failingSince = DateTime.MinValue;
        static bool warned;
        public static string LastError = "", LastAttempt = "";

        // Hook the service's log in and start the background timer.
        public static void StartRetryTimer(Action<string> logger)
        {
            log = logger ?? delegate { };
            if (timer == null) timer = new System.Threading.Timer(delegate { ForwardQueuedIncidents(false); }, null, 20000, 30000);
        }

        // Sends whatever is waiting: flags whose incident is gone are deleted; delivered
        // ones are deleted; the first failure stops the round and sets a backoff.
        //
        // `due` - try now even while the backoff is running.
        public static void ForwardQueuedIncidents(bool due)
        {
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            try
            {
                try
                {
                if (!Configured || !LicenseManager.HasFeature("server")) return;
                if (!due && DateTime.UtcNow < backoff) return;
                if (!Directory.Exists(outbox)) return;
                foreach (string f in Directory.GetFiles(outbox, "*.q").OrderBy(File.GetLastWriteTimeUtc))
                {
                    string id = Path.GetFileNameWithoutExtension(f);
                    Incident inc = IncidentStore.LoadById(id);
                    if (inc == null) { try { File.Delete(f); } catch { } continue; }   // incident gone - nothing to send
                    string fingerprint = File.ReadAllText(f);                          // not deleted while we send: catches a save that happens meanwhile
                    string err = ForwardIncident(inc);
                    if (err != null)
                    {
                        failures++;
                        backoff = DateTime.UtcNow.AddSeconds(Math.Min(3600, 30 * Math.Pow(2, Math.Min(7, failures))));
                        if (LastError != err) log("incident forwarding: " + id + " not delivered - " + err + " (tried again later)");
                        LastError = err;
                        if (failingSince == DateTime.MinValue) failingSince = DateTime.UtcNow;
                        // any failure is logged, but the case is reported to the owner only once -
                        // after more than ten failures or more than an hour of failing
                        if (!warned && (failures > 10 || (DateTime.UtcNow - failingSince).TotalHours > 1))
                        {
                            warned = true;
                            ProblemReporter.SaveProblemNote("incident-forward", "Incident forwarding keeps failing",
                                "Forwarding DORA incidents to the central register has failed " + failures + " times since " +
                                   failingSince.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " (local time).\r\n" +
                                   "Last error: " + err + "\r\nIncident: " + id + ", waiting: " + Waiting + "\r\n" +
                                   "Targets: " + (WebUrl.Length > 0 ? "web API " + WebUrl.Split('?')[0] + "; " : "") +
                                   (DbKind.Length > 0 ? "database (" + DbKind + "); " : "") + (MailTo.Length > 0 ? "e-mail" : ""),
                                null, false);
                        }
                        return;        // this stays queued; later ones are tried next round
                    }
                    failures = 0; LastError = ""; failingSince = DateTime.MinValue; warned = false;
                    LastAttempt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + id;
                    try { if (File.ReadAllText(f) == fingerprint) File.Delete(f); } catch { }
                }
                }
                catch (Exception ex) { LastError = ex.Message; }
            }
            finally { Interlocked.Exchange(ref busy, 0); }
        }

        // Sends to every configured target in turn (REST API, database, e-mail) and returns
        // the first failure with its target; null when all configured targets succeeded.
        public static string ForwardIncident(Incident inc)
        {
            string err;
            if (WebUrl.Length > 0 && (err = PostToRestApi(BuildIncidentPayload(inc))) != null) return "REST API: " + err;
            if (DbKind.Length > 0 && DbConnection.Length > 0 && (err = ForwardToDatabase(inc)) != null) return "database: " + err;
            if (MailTo.Length > 0 && (err = SendIncidentEmail(inc)) != null) return "e-mail: " + err;
            return null;
        }

        // The e-mail to the central register: the incident's summary and the full record
        // as an HTML attachment - opens in any browser, and print / save as PDF give a
        // document to keep. null on success, the failure otherwise.
        public static string SendIncidentEmail(Incident inc)
        {
            string body = "Incident " + inc.Id + " on " + Environment.MachineName + Environment.NewLine + Environment.NewLine +
                          "Title:     " + inc.Title + Environment.NewLine +
                          "Category:  " + inc.Category + Environment.NewLine +
                          "Status:    " + inc.Status + Environment.NewLine +
                          "Major:     " + (inc.IsMajor ? "YES" : "no") + Environment.NewLine +
                          "Detected:  " + DateTimeConvert.ToLocal(inc.Detected).ToString("yyyy-MM-dd HH:mm") +
                              (inc.NextDue.Length > 0 ? "   next report due: " + inc.NextDue : "") + Environment.NewLine + Environment.NewLine +
                          "The full incident report is attached (open it in a browser; print or save as PDF).";
            return AlertService.SendMail(MailTo, "Incident " + inc.Id + (inc.IsMajor ? " (MAJOR)" : "") + " - " + inc.Status + ": " + inc.Title,
                body, IncidentStore.BuildHtmlReport(inc), inc.Id + ".html");
        }

        // The incident as plain values (dates as ISO strings in UTC), nested for the JSON send.
        public static Dictionary<string, object> BuildIncidentPayload(Incident inc)
        {
            Func<DateTime, object> d = delegate(DateTime t) { return t > DateTime.MinValue ? (object)DateTimeConvert.FormatIsoUtc(t) : null; };
            return new Dictionary<string, object>
            {
                { "source", "Quametix" }, { "computer", Environment.MachineName },
                { "quametixVersion", typeof(IncidentForwarder).Assembly.GetName().Version.ToString() }, { "sent", DateTimeConvert.FormatIsoUtc(DateTime.UtcNow) },
                { "id", inc.Id }, { "title", inc.Title }, { "category", inc.Category }, { "status", inc.Status },
                { "responsible", inc.Owner }, { "origin", inc.Source },
                { "detected", d(inc.Detected) }, { "classified", d(inc.Classified) }, { "closed", d(inc.Closed) },
                { "major", inc.IsMajor }, { "majorDecided", inc.MajorDecided },
                { "criteria", new Dictionary<string, object> {
                    { "criticalServices", inc.CriticalServices }, { "maliciousAccess", inc.MaliciousAccess },
                    { "clients", inc.Clients }, { "reputation", inc.Reputation }, { "duration", inc.Duration },
                    { "geographicalSpread", inc.Spread }, { "dataLosses", inc.DataLoss }, { "economicImpact", inc.Economic } } },
                { "reporting", new Dictionary<string, object> {
                    { "initialDue", inc.IsMajor ? d(inc.InitialDue) : null }, { "initialSent", d(inc.InitialSent) },
                    { "intermediateSent", d(inc.IntermediateSent) }, { "finalSent", d(inc.FinalSent) },
                    { "nextDue", inc.NextDue }, { "overdue", inc.Overdue } } },
                { "impact", inc.Impact }, { "rootCause", inc.RootCause }, { "measures", inc.Measures },
                { "timeline", inc.Timeline.Select(delegate(Incident.Entry x) { return (object)new Dictionary<string, object> {
                    { "time", DateTimeConvert.FormatIsoUtc(x.Time) }, { "by", x.Who }, { "text", x.Text }, { "hash", x.Hash } }; }).ToList() },
                { "timelineIntact", IncidentStore.VerifyTimeline(inc) == null }
            };
        }

        // POST the JSON to the customer's API; null on success, a short description otherwise.
        public static string PostToRestApi(Dictionary<string, object> payload)
        {
            try
            {
                RelayClient.ApplySecurityProtocol();
                SentLog.Record("Incident forwarding (your REST API)", SentLog.HostOf(WebUrl),
                    "the incident record (title, category, status, DORA criteria, timeline, computer name)" + (WebSecret.Length > 0 ? " and the header secret you set" : ""), 1, true);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(WebUrl);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = 30000;
                req.UserAgent = "Quametix incident forwarding";
                string secret = WebSecret, header = WebHeader;
                if (secret.Length > 0) req.Headers[header.Length > 0 ? header : "Authorization"] = secret;
                byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Serialize(payload));
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    return (int)resp.StatusCode < 300
                        ? null : "HTTP " + (int)resp.StatusCode;
            }
            catch (WebException ex)
            {
                int code = ex.Response is HttpWebResponse ? (int)((HttpWebResponse)ex.Response).StatusCode : 0;
                return code > 0 ? "HTTP " + code + (code == 401 || code == 403 ? " (authentication refused - check the header / secret)" : "") : ex.Message;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // ------------ the customer's database ------------
        // Replaces the computer's rows for the incident whole - delete + insert in one
        // transaction. Creates the tables if they are not there yet.
        static System.Data.Common.DbConnection dbConnect()
        {
            System.Data.Common.DbConnection conn = DbKind == "sqlserver" ? (System.Data.Common.DbConnection)new SqlConnection(DbConnection) : new OdbcConnection(DbConnection);
            conn.Open();
            return conn;
        }

        static bool sql { get { return DbKind == "sqlserver"; } }

        // SQL with ?-style parameters (SQL Server gets them numbered as @p0, @p1, ...).
        static void run(System.Data.Common.DbConnection conn, DbTransaction tx, string q, params object[] args)
        {
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                if (sql)
                {
                    int n = 0; StringBuilder sb = new StringBuilder();
                    foreach (char ch in q) { if (ch == '?') sb.Append("@p" + n++); else sb.Append(ch); }
                    cmd.CommandText = sb.ToString();
                }
                else cmd.CommandText = q;
                for (int i = 0; i < args.Length; i++)
                {
                    DbParameter p = cmd.CreateParameter();
                    p.ParameterName = sql ? "@p" + i : "p" + i;
                    object v = args[i];
                    if (v is DateTime)
                    {
                        DateTime t = (DateTime)v;
                        if (t > DateTime.MinValue) t = DateTimeConvert.ToUtc(t);   // the database always gets UTC
                        p.DbType = System.Data.DbType.DateTime; p.Value = t > DateTime.MinValue ? (object)new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond) : System.DBNull.Value;
                    }
                    else if (v is bool) { p.DbType = System.Data.DbType.Int16; p.Value = (bool)v ? (short)1 : (short)0; }
                    else if (v is int) { p.DbType = System.Data.DbType.Int32; p.Value = v; }
                    else { p.DbType = System.Data.DbType.String; p.Value = v == null ? (object)System.DBNull.Value : v.ToString(); }
                    cmd.Parameters.Add(p);
                }
                cmd.ExecuteNonQuery();
            }
        }

        static bool tableExists(System.Data.Common.DbConnection conn, string table)
        {
            try
            {   // does not respond -> no
                using (DbCommand cmd = conn.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM " + table + " WHERE 1=0"; cmd.ExecuteScalar(); return true; }
            }
            catch { return false; }
        }

        // The customer's database flavour, from the ODBC driver's name.
        static string flavour(System.Data.Common.DbConnection conn)
        {
            if (sql) return "mssql";
            string d = ((conn as OdbcConnection)?.Driver ?? "").ToLowerInvariant();
            if (d.Contains("sqlsrv") || d.Contains("msodbcsql") || d.Contains("sqlncli") || d == "sqlsrv32.dll") return "mssql";
            if (d.Contains("ora") || d.Contains("sqora")) return "oracle";
            return "standard";
        }

        // Creates the QUAMETIX_* tables when not there yet (an existing table of the same
        // name is used as it is).
        public static void EnsureSchema(System.Data.Common.DbConnection conn)
        {
            string fl = flavour(conn);
            string txt = fl == "mssql" ? "NVARCHAR(MAX)" : fl == "oracle" ? "CLOB" : "TEXT";
            string ts = fl == "mssql" ? "DATETIME2" : "TIMESTAMP";
            string str = fl == "mssql" ? "NVARCHAR" : fl == "oracle" ? "VARCHAR2" : "VARCHAR";   // key/status columns - indexable
            if (!tableExists(conn, "quametix_incidents"))
                run(conn, null, "CREATE TABLE quametix_incidents (computer " + str + "(64) NOT NULL, id " + str + "(20) NOT NULL, title " + str + "(400), category " + str + "(100), status " + str + "(20), " +
                    "responsible " + str + "(200), origin " + str + "(200), detected " + ts + " NULL, classified " + ts + " NULL, closed " + ts + " NULL, major SMALLINT, major_decided SMALLINT, " +
                    "critical_services SMALLINT, malicious_access SMALLINT, clients SMALLINT, reputation SMALLINT, duration SMALLINT, geographical_spread SMALLINT, data_losses SMALLINT, economic_impact SMALLINT, " +
                    "initial_due " + ts + " NULL, initial_sent " + ts + " NULL, intermediate_sent " + ts + " NULL, final_sent " + ts + " NULL, " +
                    "impact " + txt + ", root_cause " + txt + ", measures " + txt + ", timeline_intact SMALLINT, updated " + ts + " NULL, PRIMARY KEY (computer, id))");
            if (!tableExists(conn, "quametix_incident_timeline"))
                run(conn, null, "CREATE TABLE quametix_incident_timeline (computer " + str + "(64) NOT NULL, incident_id " + str + "(20) NOT NULL, seq INT NOT NULL, entry_time " + ts +
                    " NULL, entry_by " + str + "(200), entry_text " + txt + ", entry_hash " + str + "(64), PRIMARY KEY (computer, incident_id, seq))");
        }

        static string clip(string s, int n) { s = s ?? ""; return s.Length > n ? s.Substring(0, n) : s; }

        // null on success (strings are clipped to a size that works across databases -
        // the full text travels in the JSON).
        public static string ForwardToDatabase(Incident inc)
        {
            try
            {
                SentLog.Record("Incident forwarding (your database)", DbKind, "the incident record (title, category, status, DORA criteria, timeline, computer name)", 1, true);
                using (System.Data.Common.DbConnection conn = dbConnect())
                {
                    EnsureSchema(conn);
                    using (DbTransaction tx = conn.BeginTransaction())
                    {
                        string c = Environment.MachineName;
                        run(conn, tx, "DELETE FROM quametix_incident_timeline WHERE computer=? AND incident_id=?", c, inc.Id);
                        run(conn, tx, "DELETE FROM quametix_incidents WHERE computer=? AND id=?", c, inc.Id);
                        run(conn, tx, "INSERT INTO quametix_incidents (computer, id, title, category, status, responsible, origin, detected, classified, closed, major, major_decided, " +
                            "critical_services, malicious_access, clients, reputation, duration, geographical_spread, data_losses, economic_impact, " +
                            "initial_due, initial_sent, intermediate_sent, final_sent, impact, root_cause, measures, timeline_intact, updated) " +
                            "VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                            c, inc.Id, clip(inc.Title, 400), clip(inc.Category, 100), inc.Status, clip(inc.Owner, 200), clip(inc.Source, 200), inc.Detected, inc.Classified, inc.Closed,
                            inc.IsMajor, inc.MajorDecided, inc.CriticalServices, inc.MaliciousAccess, inc.Clients, inc.Reputation, inc.Duration, inc.Spread, inc.DataLoss, inc.Economic,
                            inc.IsMajor ? inc.InitialDue : DateTime.MinValue, inc.InitialSent, inc.IntermediateSent, inc.FinalSent,
                            inc.Impact, inc.RootCause, inc.Measures, IncidentStore.VerifyTimeline(inc) == null, DateTime.UtcNow);
                        int seq = 0;
                        foreach (Incident.Entry e in inc.Timeline)
                            run(conn, tx, "INSERT INTO quametix_incident_timeline (computer, incident_id, seq, entry_time, entry_by, entry_text, entry_hash) VALUES (?,?,?,?,?,?,?)",
                                c, inc.Id, ++seq, e.Time, clip(e.Who, 200), e.Text, e.Hash);
                        tx.Commit();
                    }
                }
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // Connects and creates the customer's tables now; null on success.
        public static string TestDatabaseConnection()
        {
            try { using (System.Data.Common.DbConnection conn = dbConnect()) EnsureSchema(conn); return null; }
            catch (Exception ex) { return ex.Message; }
        }
    }
}
