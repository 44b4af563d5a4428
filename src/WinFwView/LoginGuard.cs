/*
 * Watches the Windows event logs, the text logs of the mail, VNC and FTP servers, and the web
 * server access logs for refused logins and hostile requests, and turns each one into a
 * LoginFailure that is counted per address range and may lead to an automatic ban, an alert or a
 * row in the list the window shows. Event records arrive both through EventLogWatcher callbacks
 * and through a 10-second timer that replays everything after the stored bookmark; both paths go
 * through Handle, which drops records already handled, and then to a per-log parser that calls
 * ReportAttempt with an address, user and service. Text logs are followed by LogTail objects
 * polled on the same timer, and their lines end in ReportAttempt, RecordWebFailure or
 * ApplyWebFilter. The counters, the recent list and the alert times are shared between the watcher
 * threads and the timer and are guarded by the sync lock; Start must run before anything is
 * watched, and Stop ends the timer and the watchers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
using Microsoft.Win32;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    /// <summary>
    /// Bans computers that keep failing to log in:
    /// wrong logins on the Windows Security log and on the accounts this
    /// computer stores, Exchange SMTP logins the mailbox server refuses,
    /// VPN sign-ins, and remote logins to web sites.
    /// </summary>
    public sealed class LoginGuard
    {
        /// <summary>
        /// Hours of stored history the history self test asks LoadHistory for; LoadHistory itself
        /// takes its hours as an argument.
        /// </summary>
        public const int HistoryHours = 24;
        /// <summary>
        /// Prefix of the stored detail of a failure without an address: DescribeFailure writes it
        /// before the computer name and LoadHistory strips it off again, so both rely on this exact
        /// text, trailing space included.
        /// </summary>
        public const string NoAddressDetail = "computer ";
        /// <summary>
        /// Wrong passwords at this computer within 10 minutes that raise the console alert; the
        /// fifth one alerts, at most once an hour.
        /// </summary>
        public const int ConsoleGuesses = 5;
        /// <summary>
        /// Distinct user names from one LAN address within an hour that JudgeLanFailure treats as
        /// password guessing.
        /// </summary>
        public const int LanGuessUsers = 5;
        /// <summary>
        /// Failures of the same user (or, with the LAN ban setting on, of any users) from one LAN
        /// address within an hour that JudgeLanFailure treats as an old saved password.
        /// </summary>
        public const int LanStaleFailures = 20;
        /// <summary>
        /// Hours that a ban made by JudgeLanFailure lasts.
        /// </summary>
        public const int LanBanHours = 24;

        /// <summary>
        /// Older FTP log line: a parenthesised session number, date and time with an optional
        /// AM/PM, then the user, the client address in parentheses and the three-digit reply code;
        /// the groups u, ip and code feed TryParseFtpLine.
        /// </summary>
        static readonly Regex FileZillaClassicLine = new Regex("^\\(\\d+\\)\\s*\\S+ \\S+(?: [AP]M)? - (?<u>.*?) \\((?<ip>[0-9A-Fa-f:.]+)\\)> (?<code>\\d{3})", RegexOptions.Compiled);
        /// <summary>
        /// Newer FTP log line: a session bracket holding the address and an optional user, then a
        /// response or command with an optional reply code; a command line matches with an empty
        /// code group.
        /// </summary>
        static readonly Regex FileZillaSessionLine = new Regex("\\[FTP Session \\d+ (?<ip>[0-9A-Fa-f:.]+)(?: (?<u>[^\\]]*))?\\] (?:Response|Command): ?(?<code>\\d{3})?", RegexOptions.Compiled);

        /// <summary>
        /// Logon type numbers of the failed-logon event mapped to the word shown in the service
        /// name, e.g. type 3 gives "Windows logon (network)"; a type that is not listed gives plain
        /// "Windows logon".
        /// </summary>
        static readonly Dictionary<string, string> logonNames = new Dictionary<string, string>
        {
            { "2", "console" }, { "3", "network" }, { "4", "batch" }, { "5", "service" },
            { "7", "unlock" }, { "8", "network cleartext" }, { "10", "RDP" }, { "11", "cached" }
        };

        /// <summary>
        /// Takes the user and the host out of a database's access-denied text; the opening quote of
        /// the user is optional.
        /// </summary>
        static readonly Regex MySqlDenied = new Regex("Access denied for user '?(?<u>[^']+)'@'(?<ip>[^']+)'", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches the address on either side of the failure wording, so both orders of the text
        /// are caught; the group ip is named in both branches and is read from whichever one
        /// matched.
        /// </summary>
        static readonly Regex PgFailed = new Regex("(?:authentication failed|no pg_hba\\.conf entry).*?host[= \"]+(?<ip>[0-9a-fA-F.:]+)|host[= \"]+(?<ip>[0-9a-fA-F.:]+).*?(?:authentication failed|no pg_hba\\.conf entry)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Address after the failed-authentication wording; used only for event 258 of the
        /// Application log.
        /// </summary>
        static readonly Regex RealVncFailed = new Regex("Authentication failed from (?<ip>[0-9a-fA-F.:]+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Wordings of refused VNC logins; FailedAddressOf needs one of them before it looks for an
        /// address at all.
        /// </summary>
        static readonly Regex VncFailureWords = new Regex("blacklisted:|rejecting blacklisted|auth(?:entication)?[ _-]?fail|authfailure|invalid (?:viewer |vnc )?password|bad password|password (?:check )?failed|wrong password|invalid logon|logon (?:failed|refused)|access denied|incorrect password|password was incorrect", RegexOptions.IgnoreCase);
        /// <summary>
        /// Wordings that mark a text as not a refused login even when a failure word appears in it
        /// too.
        /// </summary>
        static readonly Regex VncNotFailure = new Regex("cleared from blacklist|timeout expired|authenticated:", RegexOptions.IgnoreCase);
        /// <summary>
        /// Three rejection forms of the SSH server: failed password (optionally for an invalid
        /// user), invalid user, and no identification string; the last has no user group, so its
        /// reported user is empty.
        /// </summary>
        static readonly Regex OpenSshRejection = new Regex("(?:Failed password for (?:invalid user )?(?<u>\\S+) from (?<ip>\\S+) port|Invalid user (?<u>\\S+) from (?<ip>\\S+)|Did not receive identification string from (?<ip>\\S+))", RegexOptions.IgnoreCase);
        /// <summary>
        /// Tab-separated mail server log line with quoted fields: the service name first, the
        /// client address in the fifth field, and a reply starting with SENT: that is an
        /// authentication refusal; any other reply does not match.
        /// </summary>
        static readonly Regex HMailRejection = new Regex("^\"(?<svc>SMTPD|IMAPD|POP3D)\"\\t[^\\t]*\\t[^\\t]*\\t\"[^\"]*\"\\t\"(?<ip>[^\"]+)\"\\t\"SENT: (?:535 |[^\"]*NO Invalid user|-ERR Invalid user)");

        /// <summary>
        /// Shared by every instance: per directory, when its newest log was last looked up and
        /// which file that was; NewestLog serves this answer for 60 seconds.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<DateTime, string>> newestLogCache = new Dictionary<string, KeyValuePair<DateTime, string>>(StringComparer.OrdinalIgnoreCase);

        // Request texts that are attacks on their own: one of them is enough.
        static readonly string[] WebSignatures = { "/.env", "/.git/", "/.svn/", "/.aws/", "/.ssh/",
            "/etc/passwd", "/proc/self/", "/win.ini", "../", "..\\", "%2e%2e/", "..%2f", "%2e%2e%2f", "..%5c",
            "${jndi:", "%24%7bjndi", "eval-stdin.php", "/vendor/phpunit/", "/boaform/", "/hnap1", "/cgi-bin/luci",
            "/shell?", "/setup.cgi", "wget%20http", "wget+http", "<script", "%3cscript", "union%20select", "union+select",
            "/wp-config.php.", "/phpmyadmin/scripts/setup.php", "/autodiscover/autodiscover.json?@" };

        /// <summary>
        /// Called at each web failure, so a change of the setting takes effect at once; as a
        /// settable field it decides whether a single attack pattern or web probe is enough to
        /// reach the ban.
        /// </summary>
        internal static Func<bool> WebSignatureCheck = () => ProtectionSettings.WebSignatures;

        /// <summary>
        /// The ban list; null in self-test guards, in which case no ban is made and the action says
        /// a ban needs an administrator.
        /// </summary>
        readonly BanStore bans;
        /// <summary>
        /// Whether this process may write bans; with false every reached limit is still listed and
        /// alerted but nothing is banned.
        /// </summary>
        readonly bool canBan;
        /// <summary>
        /// Receives lines for the service log; never null after the constructor.
        /// </summary>
        readonly Action<string> log;
        /// <summary>
        /// Fires Tick every 10 seconds from Start until Stop disposes it.
        /// </summary>
        System.Threading.Timer timer;

        // Self tests run without the service: alarms are only counted.
        internal bool SelfTest;
        /// <summary>
        /// Alarms swallowed by Alert while SelfTest is set; the self tests compare it with the
        /// number of alarms they expect.
        /// </summary>
        internal int HeldAlarms;

        /// <summary>
        /// Raised for every failure entered into the recent list, live or in a self test;
        /// LoadHistory never raises it, and exceptions thrown by the handlers are swallowed.
        /// </summary>
        public event Action<LoginFailure> Failed;

        /// <summary>
        /// The FTP logs being followed, keyed by "dir:" or "file:" plus the path; guarded by
        /// locking the dictionary itself, which also covers ftpHits.
        /// </summary>
        readonly Dictionary<string, LogTail> ftpTails = new Dictionary<string, LogTail>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per FTP log key, a one-element array with the number of lines of a known format; an
        /// array so the line lambda can increment it through Interlocked.
        /// </summary>
        readonly Dictionary<string, long[]> ftpHits = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When the FTP servers were last detected; detection runs at most every 2 minutes.
        /// </summary>
        DateTime lastFtpScan = DateTime.MinValue;

        /// <summary>
        /// Guards failures, webFailures, recent, recentVpnFailures, ownDialled, lanAlerts and
        /// lastConsoleAlert, which are touched from the event watcher threads and from the timer.
        /// </summary>
        readonly object sync = new object();
        /// <summary>
        /// Login failure times per ban range key from NetworkInfo.ToBanRange, trimmed to the login
        /// window at each new failure; the number of times left decides the ban.
        /// </summary>
        readonly Dictionary<string, List<DateTime>> failures = new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The failures the window shows, oldest first, capped at 2000 by removing the oldest; also
        /// the source of the console, workstation and LAN counts.
        /// </summary>
        readonly List<LoginFailure> recent = new List<LoginFailure>();
        /// <summary>
        /// The event logs Watch opened successfully; Tick replays each of them and Stop disables
        /// them.
        /// </summary>
        readonly List<LogWatch> eventWatches = new List<LogWatch>();
        /// <summary>
        /// Text logs of the mail and VNC servers found at Start; the list is not rebuilt later.
        /// </summary>
        List<LogTail> fileTails = new List<LogTail>();

        /// <summary>
        /// Guards vpnUsers only.
        /// </summary>
        readonly object vpnLock = new object();
        // The VPN address each user logged on from, kept in memory only.
        readonly Dictionary<string, KeyValuePair<string, DateTime>> vpnUsers = new Dictionary<string, KeyValuePair<string, DateTime>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time of the newest accounting reject already handled; set to the start time, so rejects
        /// from before Start are skipped.
        /// </summary>
        DateTime lastAccountingTime;
        // The VPN failures already counted from the event logs: the accounting log's
        // rejection of the same sign-in within 15 seconds is not counted again.
        readonly Dictionary<string, DateTime> recentVpnFailures = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // Gateways this computer dialled itself: their rejections are never banned for 7 days.
        readonly Dictionary<string, DateTime> ownDialled = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When the console alert was last raised; RecordConsoleFailure allows one per hour.
        /// </summary>
        DateTime lastConsoleAlert = DateTime.MinValue;
        /// <summary>
        /// Per LAN address, when JudgeLanFailure last raised its alarm; one alarm per address every
        /// 6 hours.
        /// </summary>
        readonly Dictionary<string, DateTime> lanAlerts = new Dictionary<string, DateTime>();

        /// <summary>
        /// Web logs being followed, keyed like ftpTails; locking it also guards webParsers.
        /// </summary>
        readonly Dictionary<string, LogTail> webTails = new Dictionary<string, LogTail>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Web error times per ban range key, trimmed to the web window in minutes.
        /// </summary>
        readonly Dictionary<string, List<DateTime>> webFailures = new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When the web logs were last rebuilt; a rebuild runs every 2 minutes or whenever the
        /// setting text changes.
        /// </summary>
        DateTime lastWebScan = DateTime.MinValue;
        /// <summary>
        /// Setting text of the last rebuild; it starts null, so the first TickWeb always rebuilds.
        /// </summary>
        string lastWebLogs;
        /// <summary>
        /// One parser per web log key, kept across rebuilds so a W3C #Fields header and the hit
        /// count survive; it is replaced only when the server kind of the key changes.
        /// </summary>
        readonly Dictionary<string, WebLogParser> webParsers = new Dictionary<string, WebLogParser>(StringComparer.OrdinalIgnoreCase);

        public LoginGuard(BanStore bans, bool canBan, Action<string> log)
        {
            this.bans = bans;
            this.canBan = canBan;
            // A null log becomes a no-op delegate, so every later log call can skip the null
            // check.
            this.log = log ?? delegate { };
        }

        /// <summary>
        /// A guard with no ban list, no right to ban and its alarms held back: the self tests drive
        /// its parsers and counters without touching the firewall or the alert service.
        /// </summary>
        internal static LoginGuard CreateSelfTestGuard()
        {
            LoginGuard g = new LoginGuard(null, false, null);
            g.SelfTest = true;
            return g;
        }

        /// <summary>
        /// Alerts routed through here are counted instead of sent while SelfTest is set; calls that
        /// go straight to AlertService.Raise are not affected.
        /// </summary>
        void Alert(string kind, string detail, Dictionary<string, string> fields = null)
        {
            if (SelfTest) HeldAlarms++;
            else AlertService.Raise(kind, detail, fields);
        }

        /// <summary>
        /// A copy taken under the lock, so the caller can enumerate it while the watchers keep
        /// adding.
        /// </summary>
        public List<LoginFailure> Recent
        {
            get { lock (sync) return recent.ToList(); }
        }

        /// <summary>
        /// A failure as the window shows it: "computer PC7" when the event gave no address,
        /// otherwise the recorded detail.
        /// </summary>
        internal static string DescribeFailure(LoginFailure f)
        {
            if (f == null) return "";
            // Only a failure with neither address nor detail but with a computer name gets the
            // prefix: workstation PC7 gives "computer PC7", while a failure with an address and an
            // empty detail gives "".
            if (string.IsNullOrEmpty(f.Ip) && string.IsNullOrEmpty(f.Detail)
                && !string.IsNullOrEmpty(f.Workstation)) return NoAddressDetail + f.Workstation;
            return f.Detail ?? "";
        }

        /// <summary>
        /// The failed logins written at earlier runs of this program to
        /// events.db, read back for the window, oldest first. Ban counters and
        /// alerts are not touched, no Failed event is raised.
        /// </summary>
        public List<LoginFailure> LoadHistory(int hours)
        {
            List<LoginFailure> result = new List<LoginFailure>();
            // Without the SQLite library or the database file nothing is read and nothing is added
            // to Recent.
            if (!HistoryStore.Available || !File.Exists(HistoryStore.DbFile)) return result;
            // Fewer than one hour is raised to one, so zero or a negative argument still reads the
            // last hour.
            DateTime cutoff = DateTime.UtcNow.AddHours(-Math.Max(1, hours));
            // The newest 2000 login and web rows of the window; other kinds, such as port scans,
            // are left out by the query itself.
            foreach (Dictionary<string, object> row in HistoryStore.Query(
                "SELECT t, kind, ip, service, user, detail, action, banned FROM events " +
                "WHERE kind IN ('login','web') AND t>=? ORDER BY t DESC LIMIT 2000",
                new object[] { HistoryStore.FormatStoredTime(cutoff) }))
            {
                DateTime t = HistoryStore.ParseStoredTime(row["t"]);
                // A time that does not parse comes back as DateTime.MinValue and its row is
                // skipped.
                if (t == DateTime.MinValue) continue;
                LoginFailure f = new LoginFailure
                {
                    Time = t,
                    Ip = Convert.ToString(row["ip"]) ?? "",
                    Service = Convert.ToString(row["service"]) ?? "",
                    User = Convert.ToString(row["user"]) ?? "",
                    Detail = Convert.ToString(row["detail"]) ?? "",
                    Action = Convert.ToString(row["action"]) ?? "",
                    Banned = HistoryStore.ToLong(row["banned"]) != 0
                };
                // Checked again on the row's UTC time: rows older than the cutoff, or more than
                // five minutes ahead of the clock, are dropped.
                if (f.Utc < cutoff || f.Utc > DateTime.UtcNow.AddMinutes(5d)) continue;
                // The addressless failure written with a computer name is recovered
                // from its stored detail.
                if (f.Ip.Length == 0)
                {
                    // A detail without the prefix leaves the name empty, which becomes "unknown";
                    // the detail is cleared so that DescribeFailure rebuilds the same text when
                    // the row is shown.
                    f.Workstation = f.Detail.StartsWith(NoAddressDetail, StringComparison.Ordinal)
                        ? f.Detail.Substring(NoAddressDetail.Length).Trim() : "";
                    if (f.Workstation.Length == 0) f.Workstation = "unknown";
                    f.Detail = "";
                }
                result.Add(f);
            }
            result.Reverse(); // oldest first: per source the last row carries the highest count
            // Rebuild the counts shown per row: each source's kind and its window.
            Dictionary<string, List<DateTime>> recon = new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);
            foreach (LoginFailure f in result)
            {
                // Web and login failures are counted apart, as they are live: web rows in the web
                // window in minutes, login rows in the login window in hours, each window at least
                // one unit.
                bool web = f.Service.StartsWith("Web (");
                TimeSpan w = web ? TimeSpan.FromMinutes(Math.Max(1, ProtectionSettings.WebWindowMin)) : TimeSpan.FromHours(Math.Max(1, ProtectionSettings.LoginWindowHours));
                // Rows with an address are grouped by ban range as ReportAttempt groups them; rows
                // without one by their computer name.
                string key = (web ? "w|" : "l|") + (f.Ip.Length > 0 ? NetworkInfo.ToBanRange(f.Ip) : "ws:" + f.Workstation);
                List<DateTime> list;
                if (!recon.TryGetValue(key, out list)) recon[key] = list = new List<DateTime>();
                // Times older than the window before this row are dropped first. With a 24-hour
                // window, three rows of one address 30, 20 and 10 minutes ago get the counts 1, 2
                // and 3.
                list.RemoveAll(t => f.Utc - t > w);
                list.Add(f.Utc);
                f.Count = list.Count;
            }
            lock (sync)
            {
                // Inserted at the front because they are older than any failure recorded since
                // Start; the oldest beyond 2000 are then removed.
                recent.InsertRange(0, result);
                if (recent.Count > 2000) recent.RemoveRange(0, recent.Count - 2000);
            }
            return result;
        }

        /// <summary>
        /// The address a user last logged on from through the VPN.
        /// </summary>
        public bool VpnLogonOf(string user, out string ip, out DateTime when)
        {
            // Both outputs are reset first, so a false result always leaves null and
            // DateTime.MinValue.
            ip = null; when = DateTime.MinValue;
            if (string.IsNullOrEmpty(user)) return false;
            lock (vpnLock)
            {
                KeyValuePair<string, DateTime> hit;
                // The exact name is tried first, then the part before an '@' when the name has one
                // after its first character, so "bob@corp" finds an entry stored as "bob".
                if (vpnUsers.TryGetValue(user, out hit)
                    || user.IndexOf('@') > 0 && vpnUsers.TryGetValue(user.Substring(0, user.IndexOf('@')), out hit))
                {
                    ip = hit.Key; when = hit.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only when a VPN logon of the user is known and its time lies within
        /// AccountingLog.sessionWindow of start, before or after it; a start of DateTime.MinValue
        /// never matches.
        /// </summary>
        public bool VpnLogonOf(string user, DateTime start, out string ip, out DateTime when)
        {
            return VpnLogonOf(user, out ip, out when)
                && start != DateTime.MinValue && (when - start).Duration() <= AccountingLog.sessionWindow;
        }

        public void Start()
        {
            // Security log: failed logons, Kerberos failures, NPS grants and denials, and the
            // IPsec key exchange failures.
            Watch("Security", "*[System[(EventID=4625 or EventID=4771 or EventID=4768 " +
                "or EventID=6273 or EventID=6272 or EventID=4653 or EventID=4976)]]", ProcessSecurityEvent);
            // System log: the remote access and mail transport events; the handler checks the
            // provider as well as the id.
            Watch("System", "*[System[(EventID=20271 or EventID=1035)]]", ProcessSystemEvent);
            // Application log: the database login failure, event 258 and the listed database and
            // VNC providers by name; ProcessApplicationEvent sorts them by provider.
            Watch("Application",
                "*[System[(EventID=18456 or EventID=258 " +
                "or Provider[@Name='MySQL' or @Name='MariaDB' " +
                "or @Name='PostgreSQL' or @Name='WinVNC4' or @Name='VNC Server' " +
                "or @Name='vncserver' or @Name='WinVNC' or @Name='UltraVNC' " +
                "or @Name='uvnc_service' or @Name='tvnserver' or @Name='TightVNC' " +
                "or @Name='TightVNC Server' or @Name='TigerVNC' or @Name='TigerVNC Server'])]]",
                ProcessApplicationEvent);
            // Every event of the SSH server's operational log; the handler keeps only the texts
            // its pattern recognises.
            Watch("OpenSSH/Operational", "*", ProcessOpenSshEvent);
            Watch("Microsoft-Windows-RemoteDesktopServices-RdpCoreTS/Operational",
                "*[System[(EventID=140)]]", ProcessRdpCoreTsEvent);
            // The first Poll of each tail moves it to the end of its file, so lines written before
            // Start are never counted; an error leaves the file tails empty or as far as they were
            // built.
            try { fileTails = BuildFileTails(); foreach (LogTail t in fileTails) t.Poll(); }
            catch { }
            // Accounting rejects older than this are ignored by CheckVpnRejects.
            lastAccountingTime = DateTime.Now;
            // First tick after 10 seconds, then every 10 seconds.
            timer = new System.Threading.Timer(Tick, null, 10000, 10000);
            // Lists only the logs actually being watched, since Watch adds a log only when it
            // could open it.
            log("failed-login protection: watching " + string.Join(", ", eventWatches.Select(w => WatcherName(w)).ToArray())
                + string.Join("", fileTails.Select(t => ", " + t.Label).ToArray()));
        }

        /// <summary>
        /// E.g. "Microsoft-Windows-RemoteDesktopServices-RdpCoreTS/Operational" is shown as
        /// "RemoteDesktopServices-RdpCoreTS/Operational".
        /// </summary>
        static string WatcherName(LogWatch w) { return w.LogName.Replace("Microsoft-Windows-", ""); }

        public void Stop()
        {
            // Disposing the timer first stops further replays of the watches disabled next; file
            // tails hold no open file between polls and need no cleanup.
            if (timer != null) timer.Dispose();
            foreach (LogWatch w in eventWatches)
            {
                try { w.Watcher.Enabled = false; w.Watcher.Dispose(); }
                catch { }
            }
        }

        /// <summary>
        /// Opens one event log for live records matching the XPath query and registers it for
        /// replay; a log that cannot be read or watched is skipped without any trace.
        /// </summary>
        void Watch(string logName, string query, EventRecordHandler handler)
        {
            try
            {
                LogWatch watch = new LogWatch { LogName = logName, Query = query, Handler = handler };
                // Reads the newest record of the whole log, unfiltered, to set the starting record
                // id and bookmark: only records written after it are handled, so starting does not
                // replay old failures.
                using (EventLogReader last = new EventLogReader(new EventLogQuery(logName, PathType.LogName) { ReverseDirection = true }))
                {
                    EventRecord rec = last.ReadEvent();
                    // An empty log leaves the bookmark null, and ReplayMissed then reads the query
                    // from the start of the log.
                    if (rec != null)
                        using (rec)
                        {
                            watch.LastRecordId = rec.RecordId ?? 0;
                            watch.Bookmark = rec.Bookmark;
                        }
                }
                watch.Watcher = new EventLogWatcher(new EventLogQuery(logName, PathType.LogName, query));
                // Live records go through the same Handle as replayed ones, so its record id check
                // drops whichever copy of a record comes second.
                watch.Watcher.EventRecordWritten += delegate(object s, EventRecordWrittenEventArgs a)
                {
                    if (a.EventRecord == null) return;
                    using (a.EventRecord) Handle(watch, a.EventRecord);
                };
                // Enabling can throw when the log cannot be subscribed to; the catch then drops
                // the watch before it is added to the list.
                watch.Watcher.Enabled = true;
                eventWatches.Add(watch);
            }
            catch { }
        }

        /// <summary>
        /// Runs at every tick: reads every record of the query after the stored bookmark, so
        /// records the watcher missed are still handled, while those already handled are dropped by
        /// Handle's id check.
        /// </summary>
        void ReplayMissed(LogWatch w)
        {
            EventBookmark bm;
            // The bookmark is read under the watch's lock because Handle replaces it from other
            // threads.
            lock (w) bm = w.Bookmark;
            try
            {
                // With no bookmark the reader starts at the oldest record of the log.
                EventLogReader reader = bm != null ? new EventLogReader(new EventLogQuery(w.LogName, PathType.LogName, w.Query), bm)
                                                   : new EventLogReader(new EventLogQuery(w.LogName, PathType.LogName, w.Query));
                using (reader)
                {
                    EventRecord rec;
                    while ((rec = reader.ReadEvent()) != null)
                        using (rec) Handle(w, rec);
                }
            }
            catch { }
        }

        /// <summary>
        /// Both the live watcher and ReplayMissed come here; the lock on the watch makes the id
        /// check and update one step, so each record id is handled once even when both deliver it.
        /// </summary>
        void Handle(LogWatch w, EventRecord rec)
        {
            long id = rec.RecordId ?? 0;
            lock (w)
            {
                // Any id up to the last one handled counts as seen and is skipped; an id of 0,
                // given when the record has none, is never filtered.
                if (id != 0 && id <= w.LastRecordId) return;
                w.LastRecordId = id;
                // A bookmark that cannot be taken keeps the previous one, so the next replay
                // starts earlier and relies on the id check.
                try { w.Bookmark = rec.Bookmark; }
                catch { }
            }
            try
            {
                XmlDocument x = new XmlDocument();
                // No resolver, so the event XML is parsed without fetching any external entity.
                x.XmlResolver = null;
                x.LoadXml(rec.ToXml());
                // Only id and provider are copied out; the handler reads the fields from the XML
                // and reports through ReportAttempt. Any exception of parser or handler is
                // swallowed so one bad record cannot stop the watcher.
                w.Handler(new EventInfo { EventId = rec.Id, Provider = rec.ProviderName }, x, ReportAttempt);
            }
            catch { }
        }

        /// <summary>
        /// Named Data fields of the event, case-insensitive; a repeated name keeps its last value
        /// and unnamed fields are left out.
        /// </summary>
        static Dictionary<string, string> EventData(XmlDocument x)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode n in x.GetElementsByTagName("Data"))
            {
                XmlAttribute name = n.Attributes != null ? n.Attributes["Name"] : null;
                if (name != null) d[name.Value] = n.InnerText;
            }
            return d;
        }

        /// <summary>
        /// All Data values in document order, named or not, for events whose fields are positional.
        /// </summary>
        static List<string> EventDataValues(XmlDocument x)
        {
            List<string> values = new List<string>();
            foreach (XmlNode n in x.GetElementsByTagName("Data")) values.Add(n.InnerText);
            return values;
        }

        /// <summary>
        /// A missing field reads as "", so callers compare it and test its Length without null
        /// checks.
        /// </summary>
        static string Get(Dictionary<string, string> d, string key) { string v; return d.TryGetValue(key, out v) ? v : ""; }

        /// <summary>
        /// The first address in the text that NormalizeIp accepts; loopback or unspecified
        /// candidates are passed over, and null is returned when none is left.
        /// </summary>
        static string AddressIn(string text)
        {
            foreach (string candidate in NetworkInfo.ExtractAddresses(text))
            {
                string ip = NormalizeIp(candidate);
                if (ip != null) return ip;
            }
            return null;
        }

        // ---- Windows logins ----

        void ProcessSecurityEvent(EventInfo rec, XmlDocument x, Action<string, string, string> report)
        {
            // Turns one Security log event into a report call, a console or workstation entry, or
            // a note about VPN peers; the report callback is ReportAttempt when live and a capture
            // in the self tests.
            Dictionary<string, string> d = EventData(x);
            switch (rec.EventId)
            {
                case 4625: // failed logon
                {
                    // Lower-cased so the check for the web worker process does not depend on the
                    // case of the path.
                    string process = Get(d, "ProcessName").ToLowerInvariant();
                    string logonType = Get(d, "LogonType");
                    string logonVia;
                    // Order decides: the web worker process wins over any logon type, then type 10
                    // is RDP, then the Windows logon with its type word; type 8 from w3wp.exe is a
                    // web login, elsewhere "Windows logon (network cleartext)".
                    string how = process.EndsWith("w3wp.exe") ? "Web login (IIS / OWA)" :
                                 logonType == "10" ? "RDP" :
                                 "Windows logon" + (logonNames.TryGetValue(logonType, out logonVia)
                                     ? " (" + logonVia + ")" : "");
                    string domain = Get(d, "TargetDomainName"); string user = Get(d, "TargetUserName");
                    // A domain of "-" or empty is left out; domain CORP and user bob give
                    // "CORP\bob".
                    string who = (domain.Length > 0 && domain != "-" ? domain + "\\" : "") + user;
                    // A wrong password at the keyboard or on the lock screen of THIS
                    // computer (interactive logon types 2 / 7 / 11 without address)
                    // is the person sitting here: listed, never banned.
                    if (NormalizeIp(Get(d, "IpAddress")) == null && (logonType == "2" || logonType == "7" || logonType == "11"))
                        RecordConsoleFailure(who, logonType == "7" ? "Unlock (at this computer)" : "Console (at this computer)");
                    else if (NormalizeIp(Get(d, "IpAddress")) == null)
                        // Only the computer's name is known: listed, never banned.
                        RecordWorkstationFailure(Get(d, "WorkstationName"), who, how);
                    else report(Get(d, "IpAddress"), who, how);
                    break;
                }
                case 4771: // Kerberos pre-authentication failed
                    // Reported with whatever address the event holds; an address NormalizeIp
                    // rejects makes ReportAttempt drop the failure.
                    report(Get(d, "IpAddress"), Get(d, "TargetUserName"), "Kerberos (domain logon)");
                    break;
                case 4768: // Kerberos TGT requested - failure code set
                    // Only a status other than "0x0" is reported; the self test checks that "0x0"
                    // is not.
                    if (Get(d, "Status") != "0x0") report(Get(d, "IpAddress"), Get(d, "TargetUserName"), "Kerberos (domain logon)");
                    break;
                case 4653: // IPsec key exchange failed
                case 4976:
                {
                    // This computer started the exchange itself: the peer is our own
                    // VPN server, and its rejections are not banned for 7 days.
                    string role = Get(d, "Role");
                    // A missing or loopback peer address is keyed as "".
                    string peer = NormalizeIp(Get(d, "RemoteAddress")) ?? "";
                    // Either this role value or a role text containing Initiator means this
                    // computer started the exchange; such a failure is never reported.
                    if (role == "%%8205" || role.IndexOf("Initiator", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The dial time is refreshed at every exchange this computer starts, so
                        // the 7-day exemption keeps running while the connection is in use.
                        lock (sync) ownDialled[peer] = DateTime.UtcNow;
                        AbuseReporter.SaveOwnAddress(peer, "your own VPN server (this computer dialled it)");
                        break;
                    }
                    bool own;
                    DateTime when;
                    // A peer this computer dialled within the last 7 days is skipped when it is
                    // the one that started the exchange too.
                    lock (sync) own = ownDialled.TryGetValue(peer, out when) && (DateTime.UtcNow - when).TotalDays <= 7;
                    if (own) break;
                    // Reported only when the IPsec protection setting is on.
                    if (ProtectionSettings.LoginIpsec) report(Get(d, "RemoteAddress"), "", "VPN key exchange (IPsec)");
                    break;
                }
                case 6273: // NPS: network policy denied access
                    // The calling station id holds the client's address; NormalizeIp drops it when
                    // it is not an address.
                    report(Get(d, "CallingStationID"), Get(d, "SubjectUserName"), "VPN (NPS / RADIUS)");
                    break;
                case 6272: // a VPN logon succeeded: its source is recorded against the user
                {
                    // Only a usable address is recorded against the user, with the local time of
                    // DateTime.Now.
                    string src = NormalizeIp(Get(d, "CallingStationID"));
                    string user = Get(d, "SubjectUserName");
                    string user2 = Get(d, "FullyQualifiedSubjectUserName");
                    if (src != null && user.Length > 0)
                        lock (vpnLock)
                        {
                            vpnUsers[user] = new KeyValuePair<string, DateTime>(src, DateTime.Now);
                            // The fully qualified name points to the same entry, so VpnLogonOf
                            // finds the user under either name.
                            if (user2.Length > 0) vpnUsers[user2] = vpnUsers[user];
                        }
                    // The source of a successful logon is handed to AbuseReporter as one of this
                    // network's own addresses, even when no user name came with it.
                    if (src != null) AbuseReporter.SaveOwnAddress(src, "a successful VPN logon came from it");
                    break;
                }
            }
        }

        void ProcessSystemEvent(EventInfo rec, XmlDocument x, Action<string, string, string> report)
        {
            // Positional values. For the remote access event the third value is the address and
            // the second the user, and fewer than three values are ignored; for the mail transport
            // event the first value holding an address is taken and the first value is the user.
            List<string> d = EventDataValues(x);
            if (rec.EventId == 20271 && (rec.Provider ?? "").IndexOf("RemoteAccess", StringComparison.OrdinalIgnoreCase) >= 0 && d.Count >= 3)
                report(d[2], d[1], "VPN (Routing and Remote Access)");
            else if (rec.EventId == 1035 && (rec.Provider ?? "").IndexOf("MSExchange", StringComparison.OrdinalIgnoreCase) >= 0)
                report(d.Select(v => AddressIn(v)).FirstOrDefault(f => f != null), d.Count > 0 ? d[0] : "", "Exchange SMTP");
        }

        /// <summary>
        /// The address in a VNC log text that reports a refused login; null for
        /// successful, cleared or timed-out connections.
        /// </summary>
        internal static string FailedAddressOf(string value)
        {
            // Both word checks come before the address: a text needs a failure word and none of
            // the success words, so a text with "authenticated:" is never a failure even if a
            // failure word appears too.
            if (string.IsNullOrEmpty(value) || !VncFailureWords.IsMatch(value) || VncNotFailure.IsMatch(value)) return null;
            return AddressIn(value);
        }

        void ProcessApplicationEvent(EventInfo rec, XmlDocument x, Action<string, string, string> report)
        {
            // All values joined with spaces, so the patterns see the whole text however the
            // provider splits it into fields.
            List<string> d = EventDataValues(x);
            string all = string.Join(" ", d.ToArray());
            string provider = rec.Provider ?? "";
            // Database server login failure: the first value is the user, the second the reason,
            // the third the client text holding the address.
            if (rec.EventId == 18456 && provider.IndexOf("MSSQL", StringComparison.OrdinalIgnoreCase) >= 0 && d.Count >= 3)
            {
                // Open problems of a whole database land on the same event and say
                // nothing about a person's password.
                if (d[1].IndexOf("Failed to open the", StringComparison.OrdinalIgnoreCase) >= 0) return;
                // AddressIn takes the address out of the bracketed client text; a mapped IPv6 form
                // comes back as its IPv4 address, as the self test expects.
                report(AddressIn(d[2]), d[0], "SQL Server");
                return;
            }
            Match m;
            // Provider names are compared exactly for the two database families, and PgFailed
            // reports no user; event 258 is matched by id whatever its provider, and any other
            // provider containing "vnc" falls to the generic wording check.
            if ((provider == "MySQL" || provider == "MariaDB") && (m = MySqlDenied.Match(all)).Success) report(m.Groups["ip"].Value, m.Groups["u"].Value, provider);
            else if (provider == "PostgreSQL" && (m = PgFailed.Match(all)).Success) report(m.Groups["ip"].Value, "", "PostgreSQL");
            else if (rec.EventId == 258 && (m = RealVncFailed.Match(all)).Success) report(m.Groups["ip"].Value, "", "VNC");
            else if (provider.IndexOf("vnc", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Every other VNC build logs its own wording: count only the refused attempts.
                string ip = FailedAddressOf(all);
                if (ip != null) report(ip, "", "VNC (" + provider + ")");
            }
        }

        // ---- SSH (OpenSSH for Windows) ----

        void ProcessOpenSshEvent(EventInfo rec, XmlDocument x, Action<string, string, string> report)
        {
            // Fields joined with spaces; the first rejection form found gives the address and the
            // user.
            List<string> fields = EventDataValues(x);
            Match m = OpenSshRejection.Match(string.Join(" ", fields.ToArray()));
            if (m.Success) report(m.Groups["ip"].Value, m.Groups["u"].Value, "SSH");
        }

        // ---- Remote Desktop ----

        void ProcessRdpCoreTsEvent(EventInfo rec, XmlDocument x, Action<string, string, string> report)
        {
            Dictionary<string, string> d = EventData(x);
            // The address field has either name depending on the event; an event with neither
            // gives "", which ReportAttempt drops.
            string ip = Get(d, "IPString"); if (ip.Length == 0) ip = Get(d, "ClientIP");
            report(ip, "", "RDP");
        }

        // ---- Remote access log files ----

        void HandleHMailLine(string line)
        {
            // A null line is matched as empty and so never matches.
            Match m = HMailRejection.Match(line ?? "");
            if (!m.Success) return;
            string svc = m.Groups["svc"].Value;
            // SMTPD, IMAPD and POP3D become SMTP, IMAP and POP3 in the service name; this line
            // never gives a user.
            ReportAttempt(m.Groups["ip"].Value, "", "hMailServer " + (svc == "SMTPD" ? "SMTP" : svc == "IMAPD" ? "IMAP" : "POP3"));
        }

        void HandleVncLine(string line)
        {
            // A refused login found in a VNC text log counts under the plain VNC service name,
            // which IsCountedService treats as a login service.
            string ip = FailedAddressOf(line);
            if (ip != null) ReportAttempt(ip, "", "VNC");
        }

        // ---- VPN logins rejected by the remote access accounting ----

        void CheckVpnRejects()
        {
            try
            {
                // Nothing to do unless the remote access service runs and its accounting log can
                // be read; an error anywhere ends this pass silently.
                if (!RemoteAccessNative.IsRemoteAccessRunning() || !AccountingLog.Available) return;
                foreach (AccountingLog.AccountingRecord r in AccountingLog.Rejects)
                {
                    // Only rejects newer than the last one handled; the newest time is kept, so
                    // each reject is reported once across ticks.
                    if (r.Time <= lastAccountingTime) continue;
                    lastAccountingTime = r.Time;
                    string ip = NormalizeIp(r.CallerAddress);
                    if (ip == null) continue;
                    lock (sync)
                    {
                        DateTime seen;
                        // Within 15 seconds of a failure of the same address already reported from
                        // the event log, this reject is taken as the same sign-in and skipped; it
                        // does not matter which of the two came first.
                        if (recentVpnFailures.TryGetValue(ip, out seen) && Math.Abs((seen - r.Time).TotalSeconds) < 15d) continue;
                    }
                    ReportAttempt(ip, r.UserName, "VPN (rejected login)");
                }
            }
            catch { }
        }

        static string NormalizeIp(string value)
        {
            value = NetworkInfo.CanonicalAddress(value);
            System.Net.IPAddress address;
            if (value == null || !System.Net.IPAddress.TryParse(value, out address)) return null;
            if (System.Net.IPAddress.IsLoopback(address) || address.Equals(System.Net.IPAddress.Any) || address.Equals(System.Net.IPAddress.IPv6Any)) return null;
            return value;
        }

        // ---- Failures without a network address ----

        internal void RecordConsoleFailure(string user, string service)
        {
            // A console failure carries no address and this computer's name, and is never counted
            // toward a ban.
            LoginFailure f = new LoginFailure
            {
                Utc = DateTime.UtcNow,
                Ip = "",
                Workstation = Environment.MachineName,
                Service = service,
                User = (user ?? "").Trim(),
                Action = "at this computer - not banned"
            };
            bool alert = false;
            int inTenMinutes;
            lock (sync)
            {
                // Counts are taken from recent before this failure is added, hence the +1; only
                // addressless entries whose service ends with "(at this computer)" count, within
                // the login window for the shown count and within 10 minutes for the alert.
                f.Count = recent.Count(e => e.Ip == "" && e.Service.EndsWith("(at this computer)") && (f.Utc - e.Utc).TotalHours <= ProtectionSettings.LoginWindowHours) + 1;
                inTenMinutes = recent.Count(e => e.Ip == "" && e.Service.EndsWith("(at this computer)") && (f.Utc - e.Utc).TotalMinutes <= 10d) + 1;
                // Four console failures in the last 10 minutes plus this one make 5, which alerts
                // if the last alert was an hour or more ago; a sixth within that hour is listed
                // without an alert.
                if (inTenMinutes >= ConsoleGuesses && (f.Utc - lastConsoleAlert).TotalHours >= 1d)
                {
                    lastConsoleAlert = f.Utc;
                    alert = true;
                }
                // Added before the alert and the event, so Recent and the Failed handlers hold the
                // same object; its action text is updated on it afterwards.
                recent.Add(f);
                if (recent.Count > 2000) recent.RemoveRange(0, recent.Count - 2000);
            }
            if (alert)
            {
                f.Action = "at this computer - " + inTenMinutes + " wrong passwords in 10 min, alert sent";
                try
                {
                    // Alert errors are swallowed; the failure is still raised below.
                    Alert("loginlimit", "Someone is guessing passwords at the console of " + Environment.MachineName + ": "
                        + inTenMinutes + " wrong passwords in 10 minutes" + (f.User.Length > 0 ? " (last user " + f.User + ")" : ""), null);
                }
                catch { }
            }
            // Copied to a local first, so a handler removed meanwhile cannot leave a null delegate
            // between the check and the call.
            Action<LoginFailure> failed = Failed;
            if (failed != null)
                try { failed(f); }
                catch { }
        }

        /// <summary>
        /// A computer in the own network: many different user names in an hour is
        /// password guessing, the same user failing over and over an old saved password.
        /// One alarm per computer every 6 hours.
        /// </summary>
        void JudgeLanFailure(LoginFailure f, string ip, string service, bool allowed)
        {
            // Looks back 60 minutes from the failure's own time.
            DateTime since = f.Utc.AddMinutes(-60d);
            List<LoginFailure> lastHour;
            // A snapshot taken under the lock; this failure is not in recent yet when
            // ReportAttempt calls here, so it is added once by hand.
            lock (sync) lastHour = recent.Where(e => e.Ip == ip && e.Utc >= since).ToList();
            lastHour.Add(f);
            // Distinct non-empty names, trimmed and lower-cased: administrator, Admin and admin
            // count as two names.
            int users = lastHour.Select(e => (e.User ?? "").Trim().ToLowerInvariant()).Where(u => u.Length > 0).Distinct().Count();
            // f.User is already trimmed by ReportAttempt; failures without a user match each other
            // as well.
            int sameUser = lastHour.Count(e => string.Equals((e.User ?? "").Trim(), f.User, StringComparison.OrdinalIgnoreCase));
            bool guessing = users >= LanGuessUsers;
            // Stale needs 20 failures of the same user, or 20 of any users when the LAN ban
            // setting is on; guessing takes precedence, so a failure is never both.
            bool stale = !guessing && (sameUser >= LanStaleFailures || ProtectionSettings.LoginBanLan && lastHour.Count >= LanStaleFailures);
            if (!guessing && !stale) return;
            // A reason not to ban: "whitelisted", or what HostClassifier says about the address;
            // null means nothing exempts it.
            string exempt = allowed ? "whitelisted" : HostClassifier.DescribeAddress(ip);
            // Password guessing and old passwords each have their own ban setting.
            bool banOn = guessing ? ProtectionSettings.LoginBanLanGuess : ProtectionSettings.LoginBanLan;
            string banned = null;
            // Bans only with the setting on, no exemption, the right to ban, a ban list and no ban
            // already in place; the text AddAuto returns on success goes into the action and the
            // alarm.
            if (banOn && exempt == null && canBan && bans != null && !bans.IsBanned(ip))
                banned = bans.AddAuto(ip, (guessing ? "Password guessing from the LAN: " + users + " user names" : "Failed logins from the LAN: " + lastHour.Count)
                    + " in 1 h (" + service + ")", LanBanHours);
            f.Banned = banned != null;
            // Replaces the action ReportAttempt set, e.g. "LAN computer - password guessing (5
            // user names in 1 h), not banned (setting)".
            f.Action = "LAN computer - "
                + (guessing ? "password guessing (" + users + " user names in 1 h)"
                            : "old password? (" + sameUser + "x user " + (f.User.Length > 0 ? f.User : "-") + " in 1 h)")
                + (f.Banned ? ", auto-banned (" + banned + ")"
                   : bans != null && bans.IsBanned(ip) ? ", already banned"
                   : exempt != null ? ", not banned (" + exempt + ")"
                   : banOn ? ", not banned" : ", not banned (setting)");
            bool alarm;
            lock (sync)
            {
                DateTime last;
                // The first alarm for an address, or 6 hours since its last one; the time is
                // stored at once, so a failure handled in parallel cannot alarm a second time.
                alarm = !lanAlerts.TryGetValue(ip, out last) || (f.Utc - last).TotalHours >= 6d;
                if (alarm) lanAlerts[ip] = f.Utc;
            }
            if (!alarm) return;
            f.Action += ", alarm sent";
            Dictionary<string, string> fields = new Dictionary<string, string>
            {
                { "Address", ip },
                { "User", f.User },
                { "Service", service },
                { "Failures", lastHour.Count + " in 1 h, " + users + " user names" },
                { "Action", f.Action }
            };
            try
            {
                // Alarm errors are swallowed; the failure keeps "alarm sent" in its action either
                // way.
                Alert("lanlogin", guessing
                    ? "Password guessing from the computer " + ip + " in your own network: " + users + " different user names in 1 hour ("
                      + service + ") - it may be infected, check it" + (f.Banned ? "; banned for " + banned : "")
                    : "The computer " + ip + " in your own network keeps failing to log in as " + (f.User.Length > 0 ? f.User : "an unknown user")
                      + " (" + sameUser + " times in 1 hour, " + service + ") - most likely an old saved password there (phone, mapped drive, scheduled task)",
                    fields);
            }
            catch { }
        }

        /// <summary>
        /// Lists a failure known only by the name of the computer it came from; it is counted per
        /// name for display and never banned.
        /// </summary>
        void RecordWorkstationFailure(string workstation, string user, string service)
        {
            // "-" is treated as no name; an empty name or this computer's own name is not listed
            // at all.
            string name = (workstation ?? "").Trim();
            if (name == "-") name = "";
            if (name.Length == 0 || string.Equals(name, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return;
            LoginFailure f = new LoginFailure
            {
                Utc = DateTime.UtcNow,
                Ip = "",
                Workstation = name,
                Service = service,
                User = (user ?? "").Trim(),
                Action = "no address recorded - not banned"
            };
            lock (sync)
            {
                // Earlier addressless failures with the same computer name within the login
                // window, plus this one; the number is shown, never used for a ban.
                f.Count = recent.Count(e => e.Ip == "" && e.Workstation == name && (f.Utc - e.Utc).TotalHours <= ProtectionSettings.LoginWindowHours) + 1;
                recent.Add(f);
                if (recent.Count > 2000) recent.RemoveRange(0, recent.Count - 2000);
            }
            Action<LoginFailure> failed = Failed;
            if (failed != null)
                try { failed(f); }
                catch { }
        }

        /// <summary>
        /// Login services that one failure bans while under attack: RDP, Windows logon, Kerberos,
        /// SSH, the three database names listed and VNC, matched exactly or by prefix; FTP, VPN,
        /// mail and web login names do not match.
        /// </summary>
        internal static bool IsCountedService(string service)
        {
            string s = service ?? "";
            return s == "RDP" || s.StartsWith("Windows logon") || s.StartsWith("Kerberos") || s == "SSH" || s.StartsWith("OpenSSH")
                || s == "SQL Server" || s == "MySQL" || s == "PostgreSQL" || s == "VNC" || s.StartsWith("VNC ");
        }

        /// <summary>
        /// The failure limit: while under attack, one failure bans for the login
        /// services, half the limit (at least 3) for the rest.
        /// </summary>
        internal static int LimitFor(string service, int limit)
        {
            // Outside under-attack mode the configured limit stands.
            if (!UnderAttackMode.Active) return limit;
            // A limit of 10 gives 1 for RDP and min(10, max(3, 5)) = 5 for FTP; a limit of 4 gives
            // 3, and a limit of 2 stays 2 because the minimum with the limit is taken last.
            return IsCountedService(service) ? 1 : Math.Min(limit, Math.Max(3, limit / 2));
        }

        public void ResetCount(string ip)
        {
            // The counter is keyed by ban range, so resetting one address clears the count of its
            // whole range; a value that is not an address does nothing.
            string src = NormalizeIp(ip);
            if (src == null) return;
            lock (sync) failures.Remove(NetworkInfo.ToBanRange(src));
        }

        internal int FailureCount(string ip)
        {
            // 0 for text that is not an address and for a range without a counter.
            string src = NormalizeIp(ip);
            if (src == null) return 0;
            List<DateTime> list;
            lock (sync) return failures.TryGetValue(NetworkInfo.ToBanRange(src), out list) ? list.Count : 0;
        }

        /// <summary>
        /// Every failure with a remote address goes through here: the address is normalised and
        /// counted per ban range in the login window, the action text is chosen, a ban is made at
        /// the limit, LAN sources are judged, and the failure is listed and raised.
        /// </summary>
        void ReportAttempt(string rawIp, string user, string service)
        {
            string ip = NormalizeIp(rawIp);
            // Addresses that do not normalise, and loopback ones, are dropped without being
            // listed.
            if (ip == null || NetworkInfo.IsLoopbackAddress(ip)) return;
            DateTime now = DateTime.Now;
            int windowHours = ProtectionSettings.LoginWindowHours;
            // The limit is read once per failure, so under-attack mode applies as it stands at
            // this failure.
            int limit = LimitFor(service, ProtectionSettings.LoginFailures);
            bool allowed = ScanExceptionList.IsAddressAllowed(ip);
            // Under-attack mode learns only from public, non-whitelisted sources.
            if (!NetworkInfo.IsPrivateAddress(ip) && !allowed) UnderAttackMode.RecordFailure(ip, user);
            LoginFailure f = new LoginFailure
            {
                Utc = DateTime.UtcNow,
                Ip = ip,
                Service = service,
                User = (user ?? "").Trim() == "-" ? "" : (user ?? "").Trim()
            };
            // Remote access and NPS failures remember when they were seen, so CheckVpnRejects
            // skips the accounting log's record of the same sign-in.
            if (service.StartsWith("VPN (Routing") || service.StartsWith("VPN (NPS"))
                lock (sync) recentVpnFailures[ip] = now;
            // LAN sources are counted like the others but never banned by the branch below;
            // JudgeLanFailure decides for them.
            bool lan = NetworkInfo.IsPrivateAddress(ip);
            string key = NetworkInfo.ToBanRange(ip);
            bool reached;
            lock (sync)
            {
                List<DateTime> list;
                if (!failures.TryGetValue(key, out list)) failures[key] = list = new List<DateTime>();
                DateTime utcNow = DateTime.UtcNow;
                // The new time is added before trimming, so the count always includes this
                // failure: with a 24-hour window and failures 30 and 10 hours ago, the 30-hour one
                // is dropped and the count is 2.
                list.Add(utcNow);
                list.RemoveAll(t => (utcNow - t).TotalHours > windowHours);
                // Past 50000 ranges, every range whose newest failure has left the window is
                // removed; the current range has just been updated and stays.
                if (failures.Count > 50000)
                    foreach (string stale in failures.Where(p => p.Value.Count == 0 || (utcNow - p.Value.Last()).TotalHours > windowHours).Select(p => p.Key).ToList())
                        failures.Remove(stale);
                f.Count = list.Count;
                // Reached at the limit and at every failure above it until a ban clears the
                // counter.
                reached = list.Count >= limit;
            }
            // Only these service names can ban without the server license feature; any other
            // reached limit is listed as a plan limitation and not banned.
            bool windowsLogin = service == "RDP" || service.StartsWith("Windows logon") || service.StartsWith("Kerberos");
            // Action when under the limit, checked in this order: already banned, LAN,
            // whitelisted, else e.g. "counted 3 of 5 in 24 h - not banned yet".
            if (!reached)
                f.Action = bans != null && bans.IsBanned(ip) ? "already banned"
                    : lan ? "LAN address - not banned"
                    : allowed ? "whitelisted - not banned"
                    : "counted " + f.Count + " of " + limit + " in " + windowHours + " h - not banned yet";
            if (reached && !windowsLogin && !LicenseManager.HasFeature("server"))
            {
                f.Action = "not banned - part of the Quametix Pro plan - Help > License";
                reached = false;
            }
            // Reasons not to ban, in this order: LAN, whitelisted, auto-ban off as ActiveOr
            // decides from the LoginBan setting, no right or no ban list, already banned.
            if (reached)
            {
                if (lan) f.Action = "LAN address - not banned";
                else if (allowed) f.Action = "whitelisted - not banned";
                else if (!UnderAttackMode.ActiveOr(ProtectionSettings.LoginBan)) f.Action = "limit reached (auto-ban off)";
                else if (!canBan || bans == null) f.Action = "limit reached (ban needs administrator)";
                else if (bans.IsBanned(ip)) f.Action = "already banned";
                else
                {
                    // The reason names the count, service and user; AddAuto returns null when no
                    // ban was made, and the whitelist is asked again to explain that case.
                    string until = bans.AddAuto(ip, "Failed logins: " + f.Count + "x " + service + (f.User.Length > 0 ? " (user " + f.User + ")" : ""));
                    f.Banned = until != null;
                    f.Action = until != null ? "auto-banned (" + until + ")" : ScanExceptionList.IsAddressAllowed(ip) ? "whitelisted - not banned" : "not banned";
                    // After a ban the range's counter is removed, so a later failure starts again
                    // at 1.
                    if (until != null)
                        lock (sync) failures.Remove(key);
                }
            }
            // May replace the action and ban a LAN address of its own; it runs before the failure
            // is added to recent, which its one-hour count depends on.
            if (lan) JudgeLanFailure(f, ip, service, allowed);
            lock (sync)
            {
                recent.Add(f);
                if (recent.Count > 2000) recent.RemoveRange(0, recent.Count - 2000);
            }
            // Bans are written to the service log; other public failures go to AbuseReporter,
            // which self tests skip.
            if (f.Banned) log(f.Line);
            else if (!lan && !SelfTest) AbuseReporter.RecordFailedLogin(ip, f.User, service);
            // Alerts only for public, non-whitelisted sources at or over the limit.
            if (reached && !lan && !allowed)
            {
                Dictionary<string, string> fields = new Dictionary<string, string>
                {
                    { "Address", ip },
                    { "User", f.User },
                    { "Service", service },
                    { "Owner", Whois.Owner(ip) },
                    { "Country", Whois.Country(ip) },
                    { "Failures", f.Count + " in " + windowHours + " h" },
                    { "Action", f.Action }
                };
                // A ban alerts every time; a reached limit without a ban alerts only at exactly
                // the limit, so further failures of the same range raise no new alert.
                if (f.Banned)
                    Alert("ban", ip + " banned after " + f.Count + " failed logins (" + service + ")", fields);
                else if (f.Count == limit)
                    Alert("loginlimit", "Failed-login limit reached: " + ip + " (" + service + (f.User.Length > 0 ? ", user " + f.User : "") + ") - " + f.Action, fields);
            }
            Action<LoginFailure> failed = Failed;
            if (failed != null)
                try { failed(f); }
                catch { }
        }

        static string FindInstallPath(params string[] keys)
        {
            // Tries every value name under each key in turn and returns the first directory that
            // exists; missing keys and read errors are passed over.
            foreach (string key in keys)
                foreach (string value in new[] { "InstallLocation", "Path", "InstallPath" })
                {
                    try
                    {
                        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                        {
                            string dir = k != null ? k.GetValue(value) as string : null;
                            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) return dir;
                        }
                    }
                    catch { }
                }
            return null;
        }

        // The text logs the remote access programs of this computer write their
        // failed logins to: hMailServer and the VNC servers.
        List<LogTail> BuildFileTails()
        {
            List<LogTail> result = new List<LogTail>();
            // Both registry views of the mail server are tried; the file name is computed at every
            // poll, so at the change of day the tail moves to the new file and reads it from its
            // start.
            string hMailDir = FindInstallPath("SOFTWARE\\hMailServer", "SOFTWARE\\Wow6432Node\\hMailServer");
            // hMailServer writes one file a day, named after the day.
            if (hMailDir != null && Directory.Exists(Path.Combine(hMailDir, "Logs")))
                result.Add(new LogTail("hMailServer log",
                    () => Path.Combine(hMailDir, "Logs", "hmailserver_" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log"),
                    HandleHMailLine));
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The program files variables can name the same folder, so empty ones are dropped and
            // duplicates merged.
            List<string> programDirs = new[]
            {
                Environment.GetEnvironmentVariable("ProgramFiles"),
                Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                Environment.GetEnvironmentVariable("ProgramW6432")
            }.Where(d => !string.IsNullOrEmpty(d)).Distinct().ToList();
            // One fixed file under the common application data folder, plus each program files
            // folder combined with three product folders and three file names, 9 paths per folder.
            List<string> candidates = new List<string> { Path.Combine(programData, "TightVNC\\Server\\Logs\\tvnserver.log") };
            foreach (string dir in programDirs)
                foreach (string product in new[] { "uvnc bvba\\UltraVNC", "UltraVNC", "TightVNC" })
                    foreach (string file in new[] { "mslogon.log", "WinVNC.log", "tvnserver.log" })
                        candidates.Add(Path.Combine(dir, product, file));
            // Only files that exist now get a tail; a VNC log created later is not followed, since
            // fileTails is built only at Start.
            foreach (string file in candidates.Distinct(StringComparer.OrdinalIgnoreCase).Where(c => File.Exists(c)))
            {
                string path = file;
                result.Add(new LogTail("VNC log " + Path.GetFileName(path), () => path, HandleVncLine));
            }
            return result;
        }

        // ---- FTP servers ----

        IEnumerable<string> FtpStatus()
        {
            // Each entry is "path|lines read|lines understood|u" plus the ticks of the last read;
            // the path is taken after the first colon, so the dir: or file: prefix is dropped.
            List<string> result = new List<string>();
            lock (ftpTails)
                foreach (KeyValuePair<string, LogTail> t in ftpTails)
                {
                    long[] hits;
                    ftpHits.TryGetValue(t.Key, out hits);
                    result.Add(t.Key.Substring(t.Key.IndexOf(':') + 1) + "|" + t.Value.LinesRead + "|" + (hits != null ? hits[0] : 0L) + "|u" + t.Value.LastRead.Ticks);
                }
            return result;
        }

        /// <summary>
        /// Keeps the FTP tails in line with the FTP servers detected and polls them.
        /// </summary>
        void TickFtp()
        {
            // Without the server license feature the FTP tails are dropped; detection resumes at
            // the next 2-minute scan once the feature is back.
            if (!LicenseManager.HasFeature("server"))
            {
                lock (ftpTails) ftpTails.Clear();
                return;
            }
            // Detection of FTP servers and their logs at most every 2 minutes; the known tails are
            // polled at every tick.
            if ((DateTime.UtcNow - lastFtpScan).TotalMinutes >= 2d)
            {
                lastFtpScan = DateTime.UtcNow;
                try
                {
                    // Keyed by whether the log path is a directory, whose newest log is followed,
                    // or a file; a later entry with the same key replaces the kind.
                    Dictionary<string, KeyValuePair<string, string>> found = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (FtpServerInfo server in FtpServers.Detect())
                        foreach (string logPath in server.Logs)
                            found[(Directory.Exists(logPath) ? "dir:" : "file:") + logPath] = new KeyValuePair<string, string>(logPath, server.Kind);
                    lock (ftpTails)
                    {
                        // Tails of logs no longer detected are dropped; those still present keep
                        // their position and context.
                        foreach (string gone in ftpTails.Keys.Where(k => !found.ContainsKey(k)).ToList()) ftpTails.Remove(gone);
                        foreach (KeyValuePair<string, KeyValuePair<string, string>> f in found)
                        {
                            if (ftpTails.ContainsKey(f.Key)) continue;
                            string path = f.Value.Key;
                            string kind = f.Value.Value;
                            // The counter and the parse context belong to this tail alone; the
                            // context keeps the W3C field header between lines.
                            long[] hits = new long[1];
                            ftpHits[f.Key] = hits;
                            FtpContext session = new FtpContext(kind);
                            LogTail tail = new LogTail("FTP log " + path,
                                () => Directory.Exists(path) ? NewestLog(path) : path,
                                line => { if (HandleFtpLine(session, line)) System.Threading.Interlocked.Increment(ref hits[0]); });
                            ftpTails[f.Key] = tail;
                            // The first poll places the tail at the end of the current file, so
                            // failures written before are not counted.
                            tail.Poll();
                            log("FTP protection: watching " + kind + " log " + path);
                        }
                    }
                }
                catch { }
            }
            // Polled outside the lock on a copy, so status readers are not held up by slow file
            // reads.
            List<LogTail> tails;
            lock (ftpTails) tails = ftpTails.Values.ToList();
            foreach (LogTail t in tails) t.Poll();
        }

        /// <summary>
        /// Returns true when the line was of a known format, reported or not, so the tail's counter
        /// counts understood lines; only a failed login is reported.
        /// </summary>
        bool HandleFtpLine(FtpContext context, string line)
        {
            string ip, user;
            bool understood;
            if (!TryParseFtpLine(context, line, out ip, out user, out understood)) return understood;
            ReportAttempt(ip, user, "FTP (" + context.Service + ")");
            return true;
        }

        /// <summary>
        /// A failed FTP login (reply 530) in an IIS FTP or FileZilla Server log line.
        /// understood: the line was of a known format.
        /// </summary>
        internal static bool TryParseFtpLine(FtpContext context, string line, out string ip, out string user, out bool understood)
        {
            // Outputs start as null and not understood; every path below sets understood as soon
            // as the line matched a known format.
            ip = user = null;
            understood = false;
            if (string.IsNullOrEmpty(line)) return false;
            // Header lines are understood but never failures; #Fields sets the column names for
            // the W3C lines that follow in this context.
            if (line[0] == '#')
            {
                if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase))
                    context.FieldNames = line.Substring(8).Trim().Split(' ');
                understood = true;
                return false;
            }
            // Once a header has been seen every line is read as W3C: a line with another number of
            // columns is neither understood nor tried against the other formats.
            if (context.FieldNames != null)
            {
                string[] values = line.Split(' ');
                if (values.Length != context.FieldNames.Length) return false;
                understood = true;
                Func<string, string> get = field =>
                {
                    int i = Array.IndexOf(context.FieldNames, field);
                    // A missing column or "-" reads as "".
                    return i < 0 || values[i] == "-" ? "" : values[i];
                };
                // Only a PASS command answered 530 is a failure; a PASS answered 230 is understood
                // and not reported.
                if (!get("cs-method").Equals("PASS", StringComparison.OrdinalIgnoreCase) || get("sc-status") != "530") return false;
                ip = get("c-ip");
                user = get("cs-username");
                // A 530 line without a client address is understood but not reported.
                return ip.Length > 0;
            }
            Match m = FileZillaClassicLine.Match(line);
            if (m.Success)
            {
                understood = true;
                // Any other reply code is understood and ignored.
                if (m.Groups["code"].Value != "530") return false;
                ip = m.Groups["ip"].Value;
                string name = m.Groups["u"].Value.Trim();
                // The placeholder "(not logged in)" means no user name was given yet.
                user = name == "(not logged in)" ? "" : name;
                return true;
            }
            m = FileZillaSessionLine.Match(line);
            // No known format: not understood.
            if (!m.Success) return false;
            understood = true;
            // A command line has an empty code group and is understood but not a failure.
            if (m.Groups["code"].Value != "530") return false;
            ip = m.Groups["ip"].Value;
            user = m.Groups["u"].Success ? m.Groups["u"].Value.Trim() : "";
            return true;
        }

        internal static void RunFtpSelfTest(List<string> errors)
        {
            // Each check reduces the outcome to "ip|user" for a failure, or to "understood" or
            // "not understood", and compares it with the expected text.
            Action<string, FtpContext, string, string> check = (name, context, line, expect) =>
            {
                string ip, user;
                bool understood;
                string got = TryParseFtpLine(context, line, out ip, out user, out understood) ? ip + "|" + user
                    : understood ? "understood" : "not understood";
                if (got != expect) errors.Add("FTP " + name + ": expected [" + expect + "] got [" + got + "]");
            };
            // The header must come first: it sets the column names on this context for the two
            // lines after it.
            FtpContext iis = new FtpContext("IIS FTP");
            check("IIS header", iis, "#Fields: date time c-ip cs-username s-ip s-port cs-method cs-uri-stem sc-status sc-win32-status sc-substatus x-session x-fullpath", "understood");
            check("IIS PASS 530", iis, "2026-10-23 10:00:01 45.11.230.58 administrator 10.0.0.5 21 PASS *** 530 1326 41 7d3f-... -", "45.11.230.58|administrator");
            check("IIS PASS 230 ok", iis, "2026-10-23 10:00:02 1.2.3.4 bob 10.0.0.5 21 PASS *** 230 0 0 7d3f-... /", "understood");
            // One context serves both the older and the newer session lines, since neither uses
            // the field header.
            FtpContext fileZilla = new FtpContext("FileZilla Server");
            check("FileZilla 0.9 530", fileZilla, "(000012)23.10.2026 10:00:00 - (not logged in) (93.123.109.228)> 530 Login or password incorrect!", "93.123.109.228|");
            check("FileZilla 0.9 US date", fileZilla, "(000013)10/23/2026 10:00:00 AM - admin (5.6.7.8)> 530 Login or password incorrect!", "5.6.7.8|admin");
            check("FileZilla 0.9 230 ok", fileZilla, "(000014)23.10.2026 10:00:05 - bob (5.6.7.8)> 230 Logged on", "understood");
            check("FileZilla 1.x 530", fileZilla, "2026-10-23T10:00:00.123Z == [FTP Session 7 77.1.2.3 root] Response: 530 Login incorrect.", "77.1.2.3|root");
            check("FileZilla 1.x no user", fileZilla, "2026-10-23T10:00:00.123Z == [FTP Session 8 77.1.2.4] Response: 530 Login incorrect.", "77.1.2.4|");
            check("FileZilla 1.x IPv6", fileZilla, "2026-10-23T10:00:00.123Z == [FTP Session 9 2001:db8::4 root] Response: 530 Login incorrect.", "2001:db8::4|root");
            check("FileZilla 0.9 IPv6", fileZilla, "(000015)23.10.2026 10:00:00 - (not logged in) (2001:db8::3)> 530 Login or password incorrect!", "2001:db8::3|");
            check("FileZilla 1.x command", fileZilla, "2026-10-23T10:00:00.100Z == [FTP Session 7 77.1.2.3] Command: USER root", "understood");
        }

        // ---- Self tests ----

        internal static List<string> RunSelfTest()
        {
            // Runs the event, console, reset, LAN, mail, web, web filter, request filtering and
            // FTP checks with self-test guards and returns one text per failed check; an empty
            // list means every check passed.
            List<string> problems = new List<string>();
            // One guard serves the stateless parser checks; separate guards keep the counts of the
            // other checks apart.
            LoginGuard parser = CreateSelfTestGuard();
            // Wraps Data elements in a minimal Event document, the shape EventData and
            // EventDataValues read.
            Func<string, XmlDocument> makeXml = data =>
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<Event><EventData>" + data + "</EventData></Event>");
                return doc;
            };

            LoginGuard console = CreateSelfTestGuard();
            List<LoginFailure> seen = new List<LoginFailure>();
            // Every failure the guard lists is captured in seen, in order.
            console.Failed += seen.Add;
            // A loopback address with logon type 2 counts as at the keyboard because NormalizeIp
            // rejects loopback, so the report callback must not run.
            console.ProcessSecurityEvent(new EventInfo { EventId = 4625 },
                makeXml("<Data Name='TargetUserName'>jdoe</Data><Data Name='TargetDomainName'>EXAMPLEDOM</Data><Data Name='LogonType'>2</Data><Data Name='IpAddress'>127.0.0.1</Data><Data Name='WorkstationName'>" + Environment.MachineName + "</Data>"),
                (ip, user, service) => problems.Add("console: must not count as a network failure"));
            if (seen.Count != 1 || seen[0].Service != "Console (at this computer)" || seen[0].User != "EXAMPLEDOM\\jdoe"
                || seen[0].Workstation != Environment.MachineName || !seen[0].Action.StartsWith("at this computer"))
                problems.Add("console: wrong password at the keyboard listed as 'Console (at this computer)' - got "
                    + (seen.Count != 0 ? seen[0].Service + " / " + seen[0].User + " / " + seen[0].Action : "nothing"));
            // "-" as address and logon type 7 must give the unlock service name.
            console.ProcessSecurityEvent(new EventInfo { EventId = 4625 },
                makeXml("<Data Name='TargetUserName'>jdoe</Data><Data Name='TargetDomainName'>-</Data><Data Name='LogonType'>7</Data><Data Name='IpAddress'>-</Data>"),
                (ip, user, service) => problems.Add("unlock: must not count as a network failure"));
            if (seen.Count != 2 || seen[1].Service != "Unlock (at this computer)")
                problems.Add("console: a wrong password on the lock screen listed as 'Unlock (at this computer)'");
            // Three more console failures make five within 10 minutes: the fifth alerts, the
            // fourth does not.
            for (int i = 0; i < 3; i++) console.RecordConsoleFailure("x", "Console (at this computer)");
            if (seen.Count != 5 || seen[4].Action.IndexOf("alert sent") < 0 || seen[3].Action.IndexOf("alert") >= 0)
                problems.Add("console: the 5th wrong password in 10 min raises the alert, the 4th not");
            // The sixth falls within the hour after the alert and must not alert.
            console.RecordConsoleFailure("x", "Console (at this computer)");
            if (seen[5].Action.IndexOf("alert") >= 0) problems.Add("console: at most one alert an hour");

            LoginGuard reset = CreateSelfTestGuard();
            seen = new List<LoginFailure>();
            reset.Failed += seen.Add;
            // A private address, so the counter works while nothing is banned or passed to
            // AbuseReporter.
            reset.ReportAttempt("10.99.0.21", "m.user", "VPN (NPS / RADIUS)");
            reset.ReportAttempt("10.99.0.21", "m.user", "VPN (NPS / RADIUS)");
            int before = reset.FailureCount("10.99.0.21");
            reset.ResetCount("10.99.0.21");
            int after = reset.FailureCount("10.99.0.21");
            reset.ReportAttempt("10.99.0.21", "m.user", "VPN (NPS / RADIUS)");
            // Two failures, a reset to zero, then the next failure must count 1.
            if (before != 2 || after != 0 || seen.Count != 3 || seen[2].Count != 1)
                problems.Add("reset failure count: 2 -> 0, the next failure counts 1 - got " + before + " -> " + after
                    + ", next " + (seen.Count > 2 ? seen[2].Count.ToString() : "none"));
            // Null and text that is not an address must be ignored without throwing.
            reset.ResetCount(null);
            reset.ResetCount("not an address");
            problems.AddRange(ClearedLoginLog.SelfTest().Select(p => "Remove IP / Reset failure count: " + p));

            LoginGuard lan = CreateSelfTestGuard();
            seen = new List<LoginFailure>();
            lan.Failed += seen.Add;
            // Four distinct names from one LAN address stay below the guessing threshold of 5.
            foreach (string account in new[] { "administrator", "admin", "test", "backup" }) lan.ReportAttempt("10.99.0.7", account, "RDP");
            if (seen.Count != 4 || seen.Any(f => f.Action != "LAN address - not banned"))
                problems.Add("LAN: 4 user names are no guessing yet - got " + (seen.Count > 0 ? seen.Last().Action : "nothing"));
            // The fifth name is guessing and raises the first alarm for that address.
            lan.ReportAttempt("10.99.0.7", "user", "RDP");
            if (seen.Count != 5 || seen[4].Action.IndexOf("password guessing (5 user names in 1 h)") < 0 || seen[4].Action.IndexOf("alarm sent") < 0)
                problems.Add("LAN: the 5th user name = password guessing + alarm - got " + (seen.Count > 4 ? seen[4].Action : "nothing"));
            // A sixth name is still guessing, but it falls within 6 hours of the alarm, so none is
            // raised.
            lan.ReportAttempt("10.99.0.7", "sql", "RDP");
            if (seen.Count != 6 || seen[5].Action.IndexOf("guessing") < 0 || seen[5].Action.IndexOf("alarm sent") >= 0)
                problems.Add("LAN: still guessing, but one alarm in 6 h - got " + (seen.Count > 5 ? seen[5].Action : "nothing"));
            // Twenty failures of one user from another LAN address: the twentieth is an old
            // password with an alarm, the nineteenth still the plain LAN action, and there is no
            // ban, since self-test guards have no ban list.
            for (int i = 0; i < LanStaleFailures; i++) lan.ReportAttempt("10.99.0.8", "CORPNET\\svcbackup", "Windows logon (network)");
            LoginFailure last = seen.Last();
            if (last.Action.IndexOf("old password? (20x user CORPNET\\svcbackup") < 0 || last.Action.IndexOf("alarm sent") < 0 || last.Banned)
                problems.Add("LAN: 20x the same user = old password, alarm, no ban - got " + last.Action);
            if (seen[seen.Count - 2].Action != "LAN address - not banned")
                problems.Add("LAN: 19x the same user is still quiet - got " + seen[seen.Count - 2].Action);
            // HostClassifier must give a reason not to ban this computer's loopback address.
            if (HostClassifier.DescribeAddress("127.0.0.1") == null) problems.Add("LAN: this computer is never banned");
            // The two LAN alarms, one per address, must have been counted instead of sent.
            if (lan.HeldAlarms != 2)
                problems.Add("LAN: the self-test's alarms are held back, never sent (expected 2 held back, got " + lan.HeldAlarms + ")");

            // Runs one handler on one event and reduces the report to "ip|user|service" after
            // NormalizeIp; null when nothing was reported, an exception text when the handler
            // threw.
            Action<string, EventRecordHandler, EventInfo, string, string> expect = (name, handler, info, data, expected) =>
            {
                string got = null;
                try { handler(info, makeXml(data), (ip, user, service) => got = NormalizeIp(ip) + "|" + user + "|" + service); }
                catch (Exception ex) { got = "EXCEPTION " + ex.Message; }
                if (got != expected) problems.Add(name + ": expected [" + expected + "] got [" + (got ?? "no hit") + "]");
            };
            // Each case gives the event's fields and the expected report; a null expectation means
            // the event must not report at all.
            expect("4625 RDP", parser.ProcessSecurityEvent, new EventInfo { EventId = 4625 },
                "<Data Name='TargetUserName'>administrator</Data><Data Name='TargetDomainName'>WWW2</Data><Data Name='LogonType'>10</Data><Data Name='IpAddress'>45.11.230.58</Data><Data Name='ProcessName'>C:\\Windows\\System32\\winlogon.exe</Data>",
                "45.11.230.58|WWW2\\administrator|RDP");
            expect("4625 OWA", parser.ProcessSecurityEvent, new EventInfo { EventId = 4625 },
                "<Data Name='TargetUserName'>bob</Data><Data Name='TargetDomainName'>-</Data><Data Name='LogonType'>8</Data><Data Name='IpAddress'>1.2.3.4</Data><Data Name='ProcessName'>c:\\windows\\system32\\inetsrv\\w3wp.exe</Data>",
                "1.2.3.4|bob|Web login (IIS / OWA)");
            expect("4771 Kerberos", parser.ProcessSecurityEvent, new EventInfo { EventId = 4771 },
                "<Data Name='TargetUserName'>bob</Data><Data Name='IpAddress'>::ffff:5.6.7.8</Data>",
                "5.6.7.8|bob|Kerberos (domain logon)");
            expect("4768 success ignored", parser.ProcessSecurityEvent, new EventInfo { EventId = 4768 },
                "<Data Name='TargetUserName'>bob</Data><Data Name='Status'>0x0</Data><Data Name='IpAddress'>::ffff:5.6.7.8</Data>",
                null);
            expect("6273 NPS", parser.ProcessSecurityEvent, new EventInfo { EventId = 6273 },
                "<Data Name='SubjectUserName'>vpnuser</Data><Data Name='CallingStationID'>9.9.9.9</Data><Data Name='ClientIPAddress'>10.0.0.1</Data>",
                "9.9.9.9|vpnuser|VPN (NPS / RADIUS)");
            // Positional values: the address third and the user second, whatever the language of
            // the fourth.
            expect("20271 RRAS", parser.ProcessSystemEvent, new EventInfo { EventId = 20271, Provider = "RemoteAccess" },
                "<Data>{guid}</Data><Data>hacker</Data><Data>31.172.107.60</Data><Data>text in any language</Data>",
                "31.172.107.60|hacker|VPN (Routing and Remote Access)");
            // The reason is in German here; only the address in the third value and the user in
            // the first matter.
            expect("18456 SQL", parser.ProcessApplicationEvent, new EventInfo { EventId = 18456, Provider = "MSSQLSERVER" },
                "<Data>sa</Data><Data>Grund: Kennwort falsch.</Data><Data>[CLIENT: 77.1.2.3]</Data>",
                "77.1.2.3|sa|SQL Server");
            expect("MySQL", parser.ProcessApplicationEvent, new EventInfo { EventId = 100, Provider = "MySQL" },
                "<Data>Access denied for user 'root'@'8.8.4.4' (using password: YES)</Data>",
                "8.8.4.4|root|MySQL");
            expect("VNC 258", parser.ProcessApplicationEvent, new EventInfo { EventId = 258, Provider = "WinVNC4" },
                "<Data>Authentication failed from 3.3.3.3</Data>",
                "3.3.3.3||VNC");
            expect("RealVNC blacklisted", parser.ProcessApplicationEvent, new EventInfo { EventId = 1, Provider = "WinVNC4" },
                "<Data>Connections</Data><Data>blacklisted: 69.5.169.172</Data>",
                "69.5.169.172||VNC (WinVNC4)");
            expect("RealVNC rejecting", parser.ProcessApplicationEvent, new EventInfo { EventId = 1, Provider = "WinVNC4" },
                "<Data>Connections</Data><Data>rejecting blacklisted connection: 86.38.187.163::26206</Data>",
                "86.38.187.163||VNC (WinVNC4)");
            expect("RealVNC 6 AuthFailure", parser.ProcessApplicationEvent, new EventInfo { EventId = 1, Provider = "VNC Server" },
                "<Data>Connections: disconnected: 5.5.5.5::50123 ([AuthFailure] Either the username was not recognised, or the password was incorrect)</Data>",
                "5.5.5.5||VNC (VNC Server)");
            expect("UltraVNC invalid password", parser.ProcessApplicationEvent, new EventInfo { EventId = 1, Provider = "UltraVNC" },
                "<Data>Invalid password from 7.7.7.7</Data>",
                "7.7.7.7||VNC (UltraVNC)");
            // FailedAddressOf is also checked directly, since the VNC text log handler uses it.
            if (FailedAddressOf("10/21/2026 11:40:23 Authentication failed from 8.8.8.8") != "8.8.8.8") problems.Add("TightVNC log line not recognised");
            if (FailedAddressOf("Connections: authenticated: 8.8.8.8, as (anonymous)") != null) problems.Add("a SUCCESSFUL VNC login was counted");
            expect("RealVNC cleared (no hit)", parser.ProcessApplicationEvent, new EventInfo { EventId = 1, Provider = "WinVNC4" },
                "<Data>Connections</Data><Data>cleared from blacklist: 86.38.187.163</Data>",
                null);
            expect("RealVNC connected (no hit)", parser.ProcessApplicationEvent, new EventInfo { EventId = 1, Provider = "WinVNC4" },
                "<Data>Connections</Data><Data>connected: 86.38.187.163::26206</Data>",
                null);
            expect("SSH", parser.ProcessOpenSshEvent, new EventInfo { EventId = 4 },
                "<Data Name='process'>sshd</Data><Data Name='payload'>Failed password for invalid user oracle from 1.2.3.4 port 51234 ssh2</Data>",
                "1.2.3.4|oracle|SSH");
            expect("RdpCoreTS 140", parser.ProcessRdpCoreTsEvent, new EventInfo { EventId = 140 },
                "<Data Name='IPString'>6.6.6.6</Data>",
                "6.6.6.6||RDP");
            expect("4625 RDP IPv6", parser.ProcessSecurityEvent, new EventInfo { EventId = 4625 },
                "<Data Name='TargetUserName'>administrator</Data><Data Name='TargetDomainName'>-</Data><Data Name='LogonType'>10</Data><Data Name='IpAddress'>2001:DB8::66</Data><Data Name='ProcessName'>-</Data>",
                "2001:db8::66|administrator|RDP");
            expect("SSH IPv6", parser.ProcessOpenSshEvent, new EventInfo { EventId = 4 },
                "<Data Name='payload'>Failed password for root from 2001:db8::7 port 51234 ssh2</Data>",
                "2001:db8::7|root|SSH");
            expect("18456 SQL IPv6", parser.ProcessApplicationEvent, new EventInfo { EventId = 18456, Provider = "MSSQLSERVER" },
                "<Data>sa</Data><Data>Reason: wrong password.</Data><Data>[CLIENT: 2001:db8::5]</Data>",
                "2001:db8::5|sa|SQL Server");
            expect("18456 SQL mapped", parser.ProcessApplicationEvent, new EventInfo { EventId = 18456, Provider = "MSSQLSERVER" },
                "<Data>sa</Data><Data>Reason: wrong password.</Data><Data>[CLIENT: ::ffff:77.1.2.3]</Data>",
                "77.1.2.3|sa|SQL Server");
            expect("RealVNC IPv6 blacklisted", parser.ProcessApplicationEvent, new EventInfo { EventId = 1, Provider = "WinVNC4" },
                "<Data>Connections</Data><Data>blacklisted: 2001:db8::abcd</Data>",
                "2001:db8::abcd||VNC (WinVNC4)");
            // An IPv6 address followed by a port after a double colon must come back without the
            // port.
            if (FailedAddressOf("rejecting blacklisted connection: 2001:db8::9::26206") != "2001:db8::9")
                problems.Add("RealVNC IPv6 addr::port not recognised: got [" + (FailedAddressOf("rejecting blacklisted connection: 2001:db8::9::26206") ?? "null") + "]");
            if (FailedAddressOf("Authentication failed from [2001:db8::8]:5900") != "2001:db8::8") problems.Add("VNC [v6]:port not recognised");
            expect("RdpCoreTS 140 IPv6", parser.ProcessRdpCoreTsEvent, new EventInfo { EventId = 140 },
                "<Data Name='IPString'>2001:db8::6</Data>",
                "2001:db8::6||RDP");

            string lastHit = null;
            LoginGuard mail = CreateSelfTestGuard();
            // Only the address and service of the last listed failure are kept.
            mail.Failed += f => lastHit = f.Ip + "|" + f.Service;
            mail.HandleHMailLine("\"IMAPD\"\t4600\t24\t\"2026-10-21 10:00:01.000\"\t\"45.11.230.58\"\t\"SENT: A01 NO Invalid user name or password.\"");
            if (lastHit != "45.11.230.58|hMailServer IMAP") problems.Add("hMailServer IMAP: got [" + (lastHit ?? "no hit") + "]");
            lastHit = null;
            // An empty line must not be listed.
            mail.HandleHMailLine("");
            if (lastHit != null) problems.Add("hMailServer: a normal 250 OK was counted as a failure");

            // The web, web filter, request filtering and FTP checks add their problems to the same
            // list.
            RunWebSelfTest(problems);
            WebFilterEngine.RunSelfTests(problems);
            IisRequestFiltering.SelfCheck(problems);
            RunFtpSelfTest(problems);
            return problems;
        }

        /// <summary>
        /// Writes failures to a temporary events.db and reads them back with
        /// LoadHistory; returns the number of failed checks.
        /// </summary>
        internal static int RunHistorySelfTest()
        {
            // Each check appends a PASS or FAIL line to the report and counts the failures.
            StringBuilder report = new StringBuilder();
            int failed = 0;
            Action<bool, string> check = (ok, what) =>
            {
                if (!ok) failed++;
                report.AppendLine((ok ? "PASS  " : "FAIL  ") + what);
            };
            // A fresh folder under the temp path with a random suffix, removed at the end.
            string dir = Path.Combine(Path.GetTempPath(), "quametix-selftest-history-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                Directory.CreateDirectory(dir);
                string dbFile = Path.Combine(dir, "events.db");
                // SetDatabasePath must accept the temporary file, so nothing below touches the
                // live database.
                if (!HistoryStore.Available) check(false, "sqlite3.dll found (" + HistoryStore.NativePath + ")");
                else if (!HistoryStore.SetDatabasePath(dbFile)) check(false, "temporary database accepted instead of the live one");
                else
                {
                    bool raised = false;
                    DateTime now = DateTime.UtcNow;
                    using (new SqliteDatabase(dbFile)) { }
                    HistoryStore.Query("SELECT COUNT(*) AS n FROM events", new object[0]);
                    using (SqliteDatabase database = new SqliteDatabase(dbFile))
                    {
                        database.Execute("CREATE TABLE IF NOT EXISTS meta(k TEXT PRIMARY KEY, v TEXT)", new object[0]);
                        // The meta row records that times are stored as UTC.
                        database.Execute("INSERT OR REPLACE INTO meta(k, v) VALUES('time', 'utc')", new object[0]);
                        Action<DateTime, string, string, string, string, string, string, bool> insert = (t, kind, ip, service, user, detail, action, banned) =>
                            database.Execute("INSERT INTO events(t, day, kind, ip, port, service, user, detail, action, banned, severity) VALUES(?,?,?,?,0,?,?,?,?,?,0)",
                                new object[] { DateTimeConvert.FormatLocal(t), DateTimeConvert.FormatDate(t), kind, ip, service, user, detail, action, banned });
                        // Seven rows: one 30 hours old, three RDP failures of one address, a
                        // banned web error, an addressless logon with a computer name in its
                        // detail, and a port scan; five fall within the 24 hours and the kinds
                        // LoadHistory reads.
                        insert(now.AddHours(-30d), "login", "198.51.100.9", "RDP", "admin", "", "counted 1 of 5 in 24 h - not banned yet", false);
                        insert(now.AddMinutes(-30d), "login", "203.0.113.5", "RDP", "administrator", "", "counted 1 of 5 in 24 h - not banned yet", false);
                        insert(now.AddMinutes(-20d), "login", "203.0.113.5", "RDP", "administrator", "", "counted 2 of 5 in 24 h - not banned yet", false);
                        insert(now.AddMinutes(-10d), "login", "203.0.113.5", "RDP", "administrator", "", "counted 3 of 5 in 24 h - not banned yet", false);
                        insert(now.AddMinutes(-8d), "web", "203.0.113.7", "Web (IIS)", "", "GET /.env", "auto-banned (1 day)", true);
                        insert(now.AddMinutes(-6d), "login", "", "Windows logon (network)", "bob",
                            DescribeFailure(new LoginFailure { Ip = "", Workstation = "PC7" }), "no address recorded - not banned", false);
                        insert(now.AddMinutes(-5d), "scan", "203.0.113.9", "", "", "22 SSH, 23 Telnet", "detected", false);
                    }
                    // Loaded through a self-test guard whose Failed handler must never run.
                    LoginGuard guard = CreateSelfTestGuard();
                    guard.Failed += f => raised = true;
                    List<LoginFailure> loaded = guard.LoadHistory(HistoryHours);
                    check(loaded.Count == 5, "5 failures of the last " + HistoryHours + " h read back (got " + loaded.Count + "); the 30 h old one and the port scan left out");
                    check(guard.Recent.Count == 5, "they are in Recent - what the service hands the window (IPC \"logins\") - got " + guard.Recent.Count);
                    List<LoginFailure> rdp = loaded.Where(f => f.Ip == "203.0.113.5").ToList();
                    // Counts are rebuilt per source in time order: 1, 2 and 3 for the three RDP
                    // rows.
                    check(rdp.Count == 3 && rdp[0].Count == 1 && rdp[1].Count == 2 && rdp[2].Count == 3 && rdp[0].Utc < rdp[2].Utc, "counts 1, 2, 3 per source, oldest first");
                    check(rdp.Count == 3 && Math.Abs((rdp[2].Utc - now.AddMinutes(-10d)).TotalSeconds) < 2d && rdp[2].Utc.Kind == DateTimeKind.Utc, "time read back as UTC, unchanged");
                    check(rdp.Count == 3 && rdp[2].User == "administrator" && rdp[2].Service == "RDP" && rdp[2].Action.StartsWith("counted 3"), "user, service and action kept");
                    LoginFailure noAddress = loaded.FirstOrDefault(f => f.Ip == "");
                    check(noAddress != null && noAddress.Workstation == "PC7" && noAddress.Detail == "", "a failure without address keeps its computer name (PC7)");
                    LoginFailure web = loaded.FirstOrDefault(f => f.Ip == "203.0.113.7");
                    check(web != null && web.Service == "Web (IIS)" && web.Detail == "GET /.env" && web.Banned, "a web error keeps its request and its ban");
                    check(!raised, "no Failed event (no second history row, no alert)");
                    int counters;
                    // The ban counters are read directly: loading history must leave them empty.
                    lock (guard.sync) counters = guard.failures.Count;
                    check(counters == 0, "ban counters untouched: a failure from before the restart never counts again towards a ban");
                    check(DescribeFailure(new LoginFailure { Ip = "1.2.3.4", Workstation = "X", Detail = "" }) == ""
                        && DescribeFailure(new LoginFailure { Ip = "1.2.3.4", Detail = "GET /" }) == "GET /",
                        "stored detail: computer name only for failures without address");
                }
            }
            catch (Exception ex)
            {
                check(false, "exception: " + ex);
            }
            // The report names the temporary folder; it is written to the temp path whether the
            // checks passed or failed.
            report.AppendLine("RESULT: " + failed + " failed. Only a temporary database was used (" + dir + ", removed).");
            try { Directory.Delete(dir, true); }
            catch { }
            // An error writing the report is ignored; the count of failed checks is the result.
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-history.txt"), report.ToString()); }
            catch { }
            return failed;
        }

        // ---- Web site protection: the log files of the web servers ----

        public List<string> WebLogNames
        {
            // Labels of the web tails, copied under the lock.
            get { lock (webTails) return webTails.Values.Select(t => t.Label).ToList(); }
        }

        /// <summary>
        /// Status lines of the web logs in the same "path|lines|hits|u" plus ticks form as
        /// FtpStatus, followed by the FTP ones.
        /// </summary>
        public List<string> WebStatus
        {
            get
            {
                List<string> result = new List<string>();
                lock (webTails)
                    foreach (KeyValuePair<string, LogTail> t in webTails)
                    {
                        WebLogParser parser;
                        webParsers.TryGetValue(t.Key, out parser);
                        string path = t.Key.Substring(t.Key.IndexOf(':') + 1);
                        result.Add(path + "|" + t.Value.LinesRead + "|" + (parser != null ? parser.Hits : 0L) + "|u" + t.Value.LastRead.Ticks);
                    }
                result.AddRange(FtpStatus());
                return result;
            }
        }

        void TickWeb()
        {
            // Web protection off, or the license feature missing, drops every web tail; the
            // parsers are kept.
            if (!ProtectionSettings.WebBan || !LicenseManager.HasFeature("server"))
            {
                lock (webTails) webTails.Clear();
                return;
            }
            string setting = ProtectionSettings.WebLogs;
            // A changed setting rebuilds at once; otherwise every 2 minutes, so newly created logs
            // and newly detected servers are picked up.
            if ((DateTime.UtcNow - lastWebScan).TotalMinutes >= 2d || setting != lastWebLogs)
            {
                lastWebScan = DateTime.UtcNow;
                lastWebLogs = setting;
                try
                {
                    // Fresh tails are built for every log, but only those with new keys are taken;
                    // existing tails keep their position, so a rebuild never rereads a log.
                    Dictionary<string, LogTail> found = BuildWebTails(setting);
                    lock (webTails)
                    {
                        foreach (string gone in webTails.Keys.Where(k => !found.ContainsKey(k)).ToList()) webTails.Remove(gone);
                        foreach (KeyValuePair<string, LogTail> t in found)
                            if (!webTails.ContainsKey(t.Key))
                            {
                                webTails[t.Key] = t.Value;
                                // The first poll moves the new tail to the end of its file.
                                t.Value.Poll();
                                log("web protection: watching " + t.Value.Label);
                            }
                    }
                }
                catch { }
            }
            List<LogTail> tails;
            lock (webTails) tails = webTails.Values.ToList();
            foreach (LogTail t in tails) t.Poll();
        }

        /// <summary>
        /// The web server logs to follow, each with its server kind: the ones
        /// found on this computer and the ones given in the setting.
        /// </summary>
        public static List<KeyValuePair<string, string>> WebLogList(string setting)
        {
            // Detected servers come first, so on a duplicate path their kind wins over the one
            // guessed from the setting.
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            foreach (WebServerInfo s in WebServers.Detect()) foreach (string l in s.Logs) result.Add(new KeyValuePair<string, string>(l, s.Kind));
            // The setting lists paths separated by semicolons or line breaks; each is trimmed,
            // unquoted and has its environment variables expanded.
            foreach (string raw in (setting ?? "").Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string part = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));
                if (part.Length == 0) continue;
                // The server kind is guessed from words in the path, first match wins: a path with
                // both nginx and apache is nginx, and a path with none of the words is Other.
                string group = part.IndexOf("caddy", StringComparison.OrdinalIgnoreCase) >= 0 ? "Caddy"
                    : part.IndexOf("nginx", StringComparison.OrdinalIgnoreCase) >= 0 ? "nginx"
                    : part.IndexOf("apache", StringComparison.OrdinalIgnoreCase) >= 0 || part.IndexOf("httpd", StringComparison.OrdinalIgnoreCase) >= 0 ? "Apache"
                    : part.IndexOf("inetpub", StringComparison.OrdinalIgnoreCase) >= 0 || part.IndexOf("W3SVC", StringComparison.OrdinalIgnoreCase) >= 0 ? "IIS"
                    : "Other";
                result.Add(new KeyValuePair<string, string>(part, group));
            }
            // Paths are compared case-insensitively and the first entry of each is kept.
            return result.GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Makes a tail and a parser for every log WebLogList names; the caller keeps only the
        /// tails with new keys.
        /// </summary>
        Dictionary<string, LogTail> BuildWebTails(string setting)
        {
            Dictionary<string, LogTail> result = new Dictionary<string, LogTail>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> entry in WebLogList(setting))
            {
                string path = entry.Key;
                // A directory and a file of the same path get different keys, so a path that turns
                // from file into directory is treated as a new log.
                string key = (Directory.Exists(path) ? "dir:" : "file:") + path;
                WebLogParser parser;
                lock (webTails)
                {
                    // The lock on webTails also guards webParsers, which TickWeb and WebStatus
                    // read.
                    if (!webParsers.TryGetValue(key, out parser) || parser.Kind != entry.Value)
                        webParsers[key] = parser = new WebLogParser(entry.Value) { LogPath = key };
                }
                // A directory is followed through its newest .log file; a file is followed as
                // given.
                if (Directory.Exists(path))
                    result[key] = new LogTail(entry.Value + " log " + path, () => NewestLog(path), line => HandleWebLine(parser, line));
                else
                    result[key] = new LogTail(entry.Value + " log " + path, () => path, line => HandleWebLine(parser, line));
            }
            return result;
        }

        static string NewestLog(string dir)
        {
            // One lock for all directories: each lookup is short and runs at most once per
            // directory every 60 seconds.
            lock (newestLogCache)
            {
                KeyValuePair<DateTime, string> hit;
                // A cached answer, even null, is served for 60 seconds.
                if (newestLogCache.TryGetValue(dir, out hit) && (DateTime.UtcNow - hit.Key).TotalSeconds < 60) return hit.Value;
                string newest = null;
                DateTime newestTime = DateTime.MinValue;
                try
                {
                    // Only files matching *.log directly in the folder; the most recently written
                    // one wins, and null stays when there is none or listing fails.
                    foreach (FileInfo f in new DirectoryInfo(dir).EnumerateFiles("*.log"))
                        if (f.LastWriteTimeUtc > newestTime) { newestTime = f.LastWriteTimeUtc; newest = f.FullName; }
                }
                catch { }
                newestLogCache[dir] = new KeyValuePair<DateTime, string>(DateTime.UtcNow, newest);
                return newest;
            }
        }

        internal static bool IsAttackPattern(string s)
        {
            // An exact, case-sensitive match of the whole text with one signature, unlike the
            // substring search of MatchWebRequest.
            return s != null && Array.IndexOf(WebSignatures, s) >= 0;
        }

        /// <summary>
        /// The detail of a web request that counts as an error: an attack pattern
        /// (signature = true), a CONNECT, or an error response. Null for the rest.
        /// </summary>
        internal static string MatchWebRequest(WebRequest2 request, out bool signature)
        {
            // Signatures are searched in the lower-cased URI and the first match decides; a
            // signature hit counts whatever the status, even 200.
            signature = false;
            // A request without a client address never counts.
            if (request == null || string.IsNullOrEmpty(request.ClientIp)) return null;
            string uri = (request.Uri ?? "").ToLowerInvariant();
            foreach (string s in WebSignatures)
                if (uri.Contains(s))
                {
                    signature = true;
                    return request.Status + " " + request.Method + " " + Short(request.Uri) + "  [attack pattern " + s + "]";
                }
            // Any CONNECT counts, whatever its status.
            if (request.Method == "CONNECT") return request.Status + " CONNECT " + Short(request.Uri);
            // Only these statuses count as errors; a 500 or a 302 gives null.
            if (request.Status == 400 || request.Status == 401 || request.Status == 403 || request.Status == 404 || request.Status == 405 || request.Status == 444)
                return request.Status + " " + request.Method + " " + Short(request.Uri);
            return null;
        }

        static string Short(string s)
        {
            s = s ?? "";
            // Texts over 90 characters are cut to 90 and marked with "...".
            return s.Length > 90 ? s.Substring(0, 90) + "..." : s;
        }

        /// <summary>
        /// Takes one web log line through parsing, error counting and the web filter.
        /// </summary>
        void HandleWebLine(WebLogParser parser, string line)
        {
            WebRequest2 request = parser.Parse(line);
            // Hits counts every line that parsed as a request.
            if (request != null) System.Threading.Interlocked.Increment(ref parser.Hits);
            WebServedCache served = WebServedCache.Instance;
            // Successful requests are recorded per log in WebServedCache, which GetProbeReason
            // consults for a later 404 of the same log.
            if (request != null && WebServedCache.IsSuccessStatus(request.Status))
            {
                try { served.Record(parser.LogPath, request.Uri); }
                catch { }
            }
            bool signature;
            string detail = MatchWebRequest(request, out signature);
            string probe = null;
            // Only a 404 that already counts as an error and is not a signature is asked for a
            // probe reason.
            if (detail != null && !signature && request.Status == 404)
            {
                try { probe = served.GetProbeReason(parser.LogPath, request.Uri); }
                catch { }
            }
            if (probe != null) detail = detail + "  [web probe: " + probe + "]";
            // Errors are counted and may ban; the web filter below runs for every parsed request,
            // error or not, and its exceptions are swallowed.
            if (detail != null) RecordWebFailure(request.ClientIp, detail, parser.Kind, signature, probe, request.Uri);
            if (request != null)
            {
                try { ApplyWebFilter(request, parser.Kind); }
                catch { }
            }
        }

        /// <summary>
        /// Evaluates the request against the current filter policy and, when enforcing, lists a
        /// report or a ban.
        /// </summary>
        void ApplyWebFilter(WebRequest2 request, string kind)
        {
            FilterPolicy policy = FilterPolicy.Current;
            // A mode of "off" disables the filter entirely.
            if (policy.mode == "off") return;
            // The policy is saved when its file is missing, so the config file exists once the
            // filter has run.
            if (!File.Exists(FilterPolicy.ConfigPath)) policy.Save();
            // Every response is recorded before evaluation.
            WebFilterEngine.RecordResponse(request.Method, request.Uri, request.Status);
            List<FilterEntry> hits = WebFilterEngine.Evaluate(policy, request.Method, request.Uri, request.Status, request.SubStatus);
            if (hits.Count == 0) return;
            // When not enforcing, hits with a block, report or ban flag are only recorded by their
            // description; nothing is listed or banned.
            if (!policy.Enforcing)
            {
                foreach (FilterEntry e in hits)
                    if (e.Flags.Block || e.Flags.Report || e.Flags.Ban) WebFilterEngine.RecordFilterHit(e.Description);
                return;
            }
            FilterEntry ban = hits.FirstOrDefault(e => e.Flags.Ban);
            // A ban entry takes precedence, otherwise the first report entry; hits with neither
            // flag end here.
            FilterEntry hit = ban ?? hits.FirstOrDefault(e => e.Flags.Report);
            if (hit == null) return;
            string ip = NormalizeIp(request.ClientIp);
            if (ip == null || NetworkInfo.IsLoopbackAddress(ip)) return;
            // Status 403 with substatus 4 gives "403.4 GET /path  [web filter: description]"; a
            // substatus of 0 is left out.
            string detail = request.Status + (request.SubStatus > 0 ? "." + request.SubStatus : "") + " " + request.Method + " "
                + Short(request.Uri) + "  [web filter: " + hit.Description + "]";
            LoginFailure f = new LoginFailure
            {
                Utc = DateTime.UtcNow,
                Ip = ip,
                Service = "Web (" + kind + ")",
                User = "",
                Detail = detail,
                Count = 1
            };
            // Addresses of a known proxy provider are never banned; the action names the provider
            // to block at.
            string proxy = ProxyRanges.ProviderOf(ip);
            // Action in this order: report only, proxy, LAN, no right to ban, already banned, else
            // ban.
            if (ban == null) f.Action = "reported (web filter)";
            else if (proxy != null) f.Action = proxy + " proxy - not banned (web filter: block it at " + proxy + ")";
            else if (NetworkInfo.IsPrivateAddress(ip)) f.Action = "LAN address - not banned (web filter)";
            else if (!canBan || bans == null) f.Action = "web filter: ban needs administrator";
            else if (bans.IsBanned(ip)) f.Action = "already banned";
            else
            {
                string reason = "Web filter (" + kind + "): " + ban.Description;
                string until = bans.AddAuto(ip, reason);
                f.Banned = until != null;
                f.Action = until != null ? "auto-banned (" + until + ") - web filter" : ScanExceptionList.IsAddressAllowed(ip) ? "whitelisted - not banned" : "not banned";
                if (until != null)
                {
                    log("web filter: " + ip + " banned - " + reason);
                    // Raised straight through AlertService, not through Alert.
                    AlertService.Raise("ban", ip + " banned (" + until + "): " + reason, new Dictionary<string, string>
                    {
                        { "Address", ip },
                        { "Service", kind },
                        { "Owner", Whois.Owner(ip) },
                        { "Country", Whois.Country(ip) },
                        { "Detail", detail }
                    });
                }
            }
            // Listed whether banned or not; Count is always 1, since filter hits are not counted
            // per range.
            lock (sync)
            {
                recent.Add(f);
                if (recent.Count > 2000) recent.RemoveRange(0, recent.Count - 2000);
            }
            Action<LoginFailure> failed = Failed;
            if (failed != null)
                try { failed(f); }
                catch { }
        }

        internal void ForwardWebLine(WebLogParser parser, string line)
        {
            // Lets other code feed a line through the same parsing, counting and filter path as a
            // followed log.
            HandleWebLine(parser, line);
        }

        internal static string WebProbeNote(string uri, string reason)
        {
            // The query is removed before shortening: "/a.php?x=1" with reason R gives "Web probe:
            // /a.php (R)".
            string path = uri ?? "";
            int q = path.IndexOf('?');
            if (q >= 0) path = path.Substring(0, q);
            return "Web probe: " + Short(path) + " (" + reason + ")";
        }

        /// <summary>
        /// Counts a web error per ban range within the web window in minutes and bans at the limit,
        /// or at once for an attack pattern or probe when WebSignatureCheck allows it.
        /// </summary>
        void RecordWebFailure(string rawIp, string detail, string kind, bool signature, string probe, string uri)
        {
            string ip = NormalizeIp(rawIp);
            // The same dropping of unusable and loopback addresses as in ReportAttempt.
            if (ip == null || NetworkInfo.IsLoopbackAddress(ip)) return;
            DateTime now = DateTime.UtcNow;
            int windowMinutes = ProtectionSettings.WebWindowMin;
            int limit = UnderAttackMode.LimitWhileActive(ProtectionSettings.WebFailures, 5);
            LoginFailure f = new LoginFailure
            {
                Utc = now,
                Ip = ip,
                Service = "Web (" + kind + ")",
                User = "",
                Detail = detail
            };
            bool lan = NetworkInfo.IsPrivateAddress(ip);
            string key = NetworkInfo.ToBanRange(ip);
            bool reached;
            lock (sync)
            {
                List<DateTime> list;
                if (!webFailures.TryGetValue(key, out list)) webFailures[key] = list = new List<DateTime>();
                DateTime utcNow = DateTime.UtcNow;
                list.Add(utcNow);
                // Times beyond the web window are dropped after adding this one; with 10 minutes,
                // errors 12 and 3 minutes ago plus this one give 2.
                list.RemoveAll(t => (utcNow - t).TotalMinutes > windowMinutes);
                // Past 50000 ranges, every range whose newest error has left the window is
                // removed; the current range stays.
                if (webFailures.Count > 50000)
                    foreach (string stale in webFailures.Where(p => p.Value.Count == 0 || (utcNow - p.Value.Last()).TotalMinutes > windowMinutes).Select(p => p.Key).ToList())
                        webFailures.Remove(stale);
                f.Count = list.Count;
                // A single attack pattern or web probe reaches the ban when WebSignatureCheck
                // allows it; otherwise only the error count does.
                reached = list.Count >= limit || (signature || probe != null) && WebSignatureCheck();
            }
            string proxy = ProxyRanges.ProviderOf(ip);
            // A proxy address is never banned, reached or not, and the text tells whether it would
            // have been a web probe.
            if (proxy != null)
                f.Action = proxy + " proxy - not banned: the sender (scanner or visitor) is behind it - block scanners at " + proxy + " (WAF / bot rules)"
                    + (probe != null ? " - would have been a web probe (" + probe + ")" : "");
            else if (reached)
            {
                if (lan) f.Action = "LAN address - not banned";
                else if (!canBan || bans == null) f.Action = "limit reached (ban needs administrator)";
                else if (bans.IsBanned(ip)) f.Action = "already banned";
                else
                {
                    // A probe under the count limit bans with the probe note as its reason; at or
                    // over the limit the count reason is used, even for a probe.
                    bool asProbe = probe != null && f.Count < limit;
                    // E.g. "Web (IIS): 12 errors in 10 min, last 404 GET /x", or the detail alone
                    // for a signature.
                    string reason = asProbe ? WebProbeNote(uri, probe)
                        : "Web (" + kind + "): " + (signature ? detail : f.Count + " errors in " + windowMinutes + " min, last " + detail);
                    string until = bans.AddAuto(ip, reason);
                    f.Banned = until != null;
                    f.Action = until != null ? "auto-banned (" + until + ")" + (signature ? " - attack pattern" : asProbe ? " - web probe" : "")
                        : ScanExceptionList.IsAddressAllowed(ip) ? "whitelisted - not banned" : "not banned";
                    if (until != null)
                    {
                        // After a ban the web counter of the range is removed, so counting starts
                        // again at 1.
                        lock (sync) webFailures.Remove(key);
                        log("web protection: " + ip + " banned - " + reason);
                        AlertService.Raise("ban", ip + " banned (" + until + "): " + reason, new Dictionary<string, string>
                        {
                            { "Address", ip },
                            { "Service", kind },
                            { "Owner", Whois.Owner(ip) },
                            { "Country", Whois.Country(ip) },
                            { "Detail", detail }
                        });
                    }
                }
            }
            lock (sync)
            {
                // Every web error is listed, banned or not; unlike login failures nothing is
                // passed to AbuseReporter here.
                recent.Add(f);
                if (recent.Count > 2000) recent.RemoveRange(0, recent.Count - 2000);
            }
            Action<LoginFailure> failed = Failed;
            if (failed != null)
                try { failed(f); }
                catch { }
        }

        internal static void RunWebSelfTest(List<string> errors)
        {
            // Each case parses one line with the given parser and reduces it to "ip|result": ok,
            // SIGNATURE, the error detail, or no parse.
            Action<string, string, WebLogParser, string> T = (name, line, parser, expect) =>
            {
                string got;
                try
                {
                    WebRequest2 h = parser.Parse(line);
                    bool sig;
                    string r = MatchWebRequest(h, out sig);
                    got = h == null ? "no parse" : NormalizeIp(h.ClientIp) + "|" + (r == null ? "ok" : (sig ? "SIGNATURE" : r));
                }
                catch (Exception ex) { got = "EXCEPTION " + ex.Message; }
                if (got != expect) errors.Add("web " + name + ": expected [" + expect + "] got [" + got + "]");
            };
            WebLogParser caddy = new WebLogParser("Caddy");
            T("Caddy 404", "{\"level\":\"info\",\"ts\":1729600000.1,\"logger\":\"http.log.access\",\"msg\":\"handled request\",\"request\":{\"remote_ip\":\"93.123.109.228\",\"remote_port\":\"51022\",\"client_ip\":\"93.123.109.228\",\"proto\":\"HTTP/1.1\",\"method\":\"GET\",\"host\":\"x.com\",\"uri\":\"/wp-login.php\"},\"status\":404}", caddy, "93.123.109.228|404 GET /wp-login.php");
            T("Caddy 200", "{\"request\":{\"client_ip\":\"1.2.3.4\",\"method\":\"GET\",\"uri\":\"/\"},\"status\":200}", caddy, "1.2.3.4|ok");
            T("Caddy .env", "{\"request\":{\"remote_ip\":\"5.6.7.8\",\"method\":\"GET\",\"uri\":\"/.env\"},\"status\":404}", caddy, "5.6.7.8|SIGNATURE");
            WebLogParser iis = new WebLogParser("IIS");
            // The W3C header is fed first so the parser knows the columns of the IIS lines below.
            iis.Parse("#Fields: date time s-ip cs-method cs-uri-stem cs-uri-query s-port cs-username c-ip cs(User-Agent) cs(Referer) sc-status sc-substatus sc-win32-status time-taken");
            T("IIS 401", "2026-10-22 10:00:01 10.0.0.5 POST /owa/auth.owa - 443 - 45.11.230.58 Mozilla/5.0 - 401 1 0 15", iis, "45.11.230.58|401 POST /owa/auth.owa");
            T("IIS jndi", "2026-10-22 10:00:02 10.0.0.5 GET /index.html x=${jndi:ldap://a/b} 443 - 45.11.230.58 curl - 200 0 0 3", iis, "45.11.230.58|SIGNATURE");
            // Addresses of a CDN in front of the site are recognised, IPv4 and IPv6.
            foreach (string known in new string[] { "104.16.1.1|Cloudflare", "162.159.200.1|Cloudflare", "2606:4700::6810:1|Cloudflare", "172.71.0.1|Cloudflare", "8.8.8.8|", "93.123.109.228|", "104.28.1.1|" })
            {
                // Each entry is address|expected provider, with an empty provider for addresses
                // outside the proxy ranges.
                string[] e = known.Split('|');
                string got = ProxyRanges.ProviderOf(e[0]) ?? "";
                if (got != e[1]) errors.Add("cdn " + e[0] + ": expected [" + e[1] + "] got [" + got + "]");
            }
            WebLogParser nginx = new WebLogParser("nginx");
            T("nginx 403", "203.0.113.9 - - [22/Oct/2026:10:00:00 +0200] \"POST /login HTTP/1.1\" 403 162 \"-\" \"python-requests\"", nginx, "203.0.113.9|403 POST /login");
            T("nginx traversal", "203.0.113.9 - - [22/Oct/2026:10:00:00 +0200] \"GET /../../etc/passwd HTTP/1.1\" 400 0 \"-\" \"-\"", nginx, "203.0.113.9|SIGNATURE");
            T("nginx IPv6", "2001:db8::9 - - [22/Oct/2026:10:00:00 +0200] \"POST /login HTTP/1.1\" 403 162 \"-\" \"-\"", nginx, "2001:db8::9|403 POST /login");
            T("Caddy IPv6 remote_addr", "{\"request\":{\"remote_addr\":\"[2001:db8::5]:51022\",\"method\":\"GET\",\"uri\":\"/.env\"},\"status\":404}", caddy, "2001:db8::5|SIGNATURE");
        }

        void Tick(object state)
        {
            // Order per tick: replay missed events, poll the mail and VNC logs, check the VPN
            // accounting rejects, then the web and FTP logs; each of the last two is wrapped so an
            // error in one does not stop the other.
            foreach (LogWatch w in eventWatches) ReplayMissed(w);
            foreach (LogTail t in fileTails) t.Poll();
            CheckVpnRejects();
            try { TickWeb(); }
            catch { }
            try { TickFtp(); }
            catch { }
        }

        /// <summary>
        /// Parse state of one FTP log: the service name shown in its failures and the W3C column
        /// names of the last #Fields header.
        /// </summary>
        internal sealed class FtpContext
        {
            public readonly string Service;
            public string[] FieldNames;

            public FtpContext(string service)
            {
                Service = service;
            }
        }

        /// <summary>
        /// The event id and provider of a record, which the handlers need besides its XML; the self
        /// tests build it by hand.
        /// </summary>
        internal sealed class EventInfo
        {
            public int EventId;
            public string Provider;
        }

        /// <summary>
        /// One watched event log: query and handler, the watcher, and the last handled record id
        /// and bookmark, the last two guarded by locking the instance.
        /// </summary>
        private sealed class LogWatch
        {
            public string LogName;
            public string Query;
            public EventRecordHandler Handler;
            public EventLogWatcher Watcher;
            public EventBookmark Bookmark;
            public long LastRecordId;
        }

        // Follows a growing text log: the first file from its end, later files
        // from their start; a shrunk file is read again from the start.
        private sealed class LogTail
        {
            /// <summary>
            /// Gives the path to read at each poll, so a tail can move to a new daily file or to
            /// the newest log of a folder.
            /// </summary>
            readonly Func<string> pathOf;
            readonly Action<string> onLine;
            /// <summary>
            /// Path of the file being read; a different path from pathOf starts a new file.
            /// </summary>
            string current;
            /// <summary>
            /// Byte position after the last read; set to the file length after each poll.
            /// </summary>
            long offset;
            /// <summary>
            /// True until the first poll that finds a file: only that file is started at its end.
            /// </summary>
            bool first = true;
            public readonly string Label;
            /// <summary>
            /// Non-empty lines handed to onLine, and when the last one was read; the status lists
            /// show both.
            /// </summary>
            public long LinesRead;
            public DateTime LastRead;

            /// <summary>
            /// The path last read; null until a file was found.
            /// </summary>
            public string Current
            {
                get { return current; }
            }

            public LogTail(string label, Func<string> pathOf, Action<string> onLine)
            {
                Label = label;
                this.pathOf = pathOf;
                this.onLine = onLine;
            }

            /// <summary>
            /// Reads all lines added since the last poll and hands each non-empty one to onLine; an
            /// error such as a vanished file ends the poll quietly.
            /// </summary>
            public void Poll()
            {
                try
                {
                    // A missing file, or null from pathOf, leaves the tail unchanged until the
                    // next poll.
                    string path = pathOf();
                    if (path == null || !File.Exists(path)) return;
                    if (path != current)
                    {
                        current = path;
                        // At Start a 5 MB log is opened at 5 MB, so its old lines are skipped;
                        // when the path changes later, the new file is read from byte 0.
                        offset = first ? new FileInfo(path).Length : 0L;
                    }
                    first = false;
                    // Shared for writing and deletion, so the server can keep writing and rotate
                    // its log while it is being read.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        // A file shorter than the offset was truncated or replaced under the same
                        // name and is read again from its start.
                        if (fs.Length < offset) offset = 0L;
                        fs.Seek(offset, SeekOrigin.Begin);
                        using (StreamReader reader = new StreamReader(fs))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                                if (line.Length > 0)
                                {
                                    LinesRead++;
                                    LastRead = DateTime.UtcNow;
                                    onLine(line);
                                }
                            // The offset moves to the file length at the end, so the next poll
                            // starts after what was just read; empty lines are skipped and not
                            // counted.
                            offset = fs.Length;
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// One access log request as the web checks need it; Status and SubStatus are 0 when absent
        /// or not numeric.
        /// </summary>
        internal sealed class WebRequest2
        {
            public string ClientIp;
            public string Method;
            public string Uri;
            public int Status;
            public int SubStatus;
        }

        // Reads one access log line: Caddy JSON, the common/combined log format
        // (nginx, Apache) or the W3C format with a #Fields header (IIS).
        internal sealed class WebLogParser
        {
            /// <summary>
            /// Server kind, shown in the service name and the ban reason of web failures.
            /// </summary>
            public readonly string Kind;
            /// <summary>
            /// Column names of the last #Fields header; null until one is seen, and W3C lines are
            /// not parsed before then.
            /// </summary>
            string[] fieldNames;
            /// <summary>
            /// Lines that parsed as requests; a public field so HandleWebLine can increment it
            /// through Interlocked.
            /// </summary>
            public long Hits;
            /// <summary>
            /// The log key, which keeps the served paths of each log apart in WebServedCache.
            /// </summary>
            public string LogPath = "";

            public WebLogParser(string kind)
            {
                Kind = kind;
            }

            public WebRequest2 Parse(string line)
            {
                if (string.IsNullOrEmpty(line)) return null;
                // Header lines give no request; #Fields replaces the column names for the lines
                // after it.
                if (line[0] == '#')
                {
                    if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase))
                        fieldNames = line.Substring(8).Trim().Split(' ');
                    return null;
                }
                // A line starting with '{' is read only as the JSON access log: a parse error, or
                // a missing request or status, gives null.
                if (line[0] == '{')
                {
                    try
                    {
                        Dictionary<string, object> root = Json.DeserializeObject(line) as Dictionary<string, object>;
                        if (root == null) return null;
                        object requestValue, statusValue;
                        if (!root.TryGetValue("request", out requestValue) || !root.TryGetValue("status", out statusValue)) return null;
                        Dictionary<string, object> request = requestValue as Dictionary<string, object>;
                        if (request == null) return null;
                        Func<string, string> get = key =>
                        {
                            object v;
                            return request.TryGetValue(key, out v) && v != null ? v.ToString() : "";
                        };
                        // The client address is tried as client_ip, then remote_ip, then the host
                        // part of remote_addr, so a bracketed IPv6 address with a port gives the
                        // address alone.
                        string ip = get("client_ip");
                        if (ip.Length == 0) ip = get("remote_ip");
                        if (ip.Length == 0) ip = NetworkInfo.HostOf(get("remote_addr"));
                        int code;
                        // A status that is not a number leaves 0.
                        int.TryParse(statusValue.ToString(), out code);
                        return new WebRequest2 { ClientIp = ip, Method = get("method"), Uri = get("uri"), Status = code };
                    }
                    catch
                    {
                        return null;
                    }
                }
                // Common or combined format: address, method, URI and a three-digit status
                // followed by a space.
                Match m = CommonLogLine.Match(line);
                if (m.Success)
                {
                    int code;
                    int.TryParse(m.Groups[4].Value, out code);
                    return new WebRequest2 { ClientIp = m.Groups[1].Value, Method = m.Groups[2].Value, Uri = m.Groups[3].Value, Status = code };
                }
                // Tried only when no other format matched and a header has been seen; a line with
                // another column count gives null.
                if (fieldNames == null) return null;
                string[] values = line.Split(' ');
                if (values.Length != fieldNames.Length) return null;
                Func<string, string> field = name =>
                {
                    int i = Array.IndexOf(fieldNames, name);
                    return i < 0 || values[i] == "-" ? "" : values[i];
                };
                int statusCode, subStatus;
                int.TryParse(field("sc-status"), out statusCode);
                int.TryParse(field("sc-substatus"), out subStatus);
                // The query is appended to the stem with '?', so signatures in the query are found
                // as well.
                string query = field("cs-uri-query");
                return new WebRequest2
                {
                    ClientIp = field("c-ip"),
                    Method = field("cs-method"),
                    Uri = field("cs-uri-stem") + (query.Length > 0 ? "?" + query : ""),
                    Status = statusCode,
                    SubStatus = subStatus
                };
            }

            /// <summary>
            /// One serializer shared by every parser.
            /// </summary>
            static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
            /// <summary>
            /// Groups: 1 client address, 2 method, 3 URI, 4 status; the rest of the request line
            /// and of the entry is ignored.
            /// </summary>
            static readonly Regex CommonLogLine = new Regex("^(\\S+) \\S+ \\S+ \\[[^\\]]+\\] \"(\\S+) (\\S+)[^\"]*\" (\\d{3}) ", RegexOptions.Compiled);
        }

        /// <summary>
        /// Each event handler gets the record's id and provider, its XML, and the callback to
        /// report an address, user and service with; Handle passes ReportAttempt.
        /// </summary>
        private delegate void EventRecordHandler(EventInfo info, XmlDocument x, Action<string, string, string> report);
    }
}
