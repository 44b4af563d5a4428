/*
 * Keeps a SQLite history of security events and per-day counters. A writer first calls SetLogSink,
 * then Record and Increment add to in-memory collections under batchLock. A 3-second timer calls
 * Flush, which swaps those collections out and writes them in one transaction, together with any
 * due BlockStats batch, and once an hour deletes rows older than HistoryMonths. Readers open a new
 * connection for each Query. StoredUtc decides, with a one-minute cache, whether stored times are
 * UTC, and ParseStoredTime and FormatStoredTime follow that verdict. The first flush on each
 * connection runs a one-time conversion of legacy local timestamps, which is marked in a meta
 * table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading;
using WebFilter;

namespace Firewall
{
    // ---- security history -------------------------------------------------
    // A permanent record of what is happening and what was done about it, stored
    // in a SQLite database. The protection service is the sole writer:
    //    - per-event rows go into an in-memory batch,
    //    - per-day counters accumulate the same way,
    // and a timer flushes both together in one transaction every few seconds, so a
    // flood of probes never turns into a flood of disk writes. sqlite3.dll is loaded
    // lazily; without it reads return nothing and StatusMessage says why.
    internal static class HistoryStore
    {
        /// <summary>
        /// Open reads this on every call, so a changed path applies to the next connection opened;
        /// the writer's cached connection keeps its file until CloseConnection or a failed flush
        /// drops it.
        /// </summary>
        private static string dbFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix\\events.db");
        /// <summary>
        /// Set by Available when the library is missing and by FlushPending to the last error; a
        /// successful flush clears it.
        /// </summary>
        public static string StatusMessage = "";
        /// <summary>
        /// 0 means not yet probed, 1 means the library loaded, and -1 means it is missing or failed
        /// to load.
        /// </summary>
        private static int nativeState;

        /// <summary>
        /// The library is loaded by full path; only whether the returned handle is non-zero is
        /// used.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        /// <summary>The database file - by default in the ProgramData Quametix folder.</summary>
        public static string DbFile { get { return dbFile; } }

        /// <summary>Points the store at another database file. Returns true when the
        /// path actually changed; the cached UTC verdict is then reset so it is
        /// determined again for the file at the new path.</summary>
        internal static bool SetDatabasePath(string path)
        {
            // Full paths are compared case-insensitively, so "C:\Data\events.db" and
            // "c:\data\EVENTS.DB" count as the same file and give false.
            if (string.IsNullOrEmpty(path) || string.Equals(Path.GetFullPath(path), Path.GetFullPath(dbFile), StringComparison.OrdinalIgnoreCase))
                return false;
            // The writer connection is not closed here; CloseConnection does that.
            dbFile = path;
            bool locked = false;
            try
            {
                // Reset under batchLock because StoredUtc reads and writes the cache under the
                // same lock.
                Monitor.Enter(batchLock, ref locked);
                utcVerdict = 0; // fresh verdict for the file at this path
            }
            finally
            {
                if (locked)
                {
                    Monitor.Exit(batchLock);
                }
            }
            return true;
        }

        /// <summary>Months of history to keep (default 13, at most 120). Older rows
        /// are deleted by the hourly prune.</summary>
        public static int HistoryMonths
        {
            get
            {
                int months = ProtectionSettings.GetInt("HistoryMonths", 13);
                // Worked values: a stored 0 or -5 gives 13, 500 gives 120, and 6 gives 6.
                return months < 1 ? 13 : Math.Min(months, 120);
            }
            set { ProtectionSettings.SetInt("HistoryMonths", value); }
        }

        public static string NativePath
        {
            // Resolves to sqlite\x64\sqlite3.dll next to the assembly, or to the x86 folder in a
            // 32-bit process.
            get { return Path.Combine(Path.GetDirectoryName(typeof(HistoryStore).Assembly.Location) ?? "", "sqlite", Environment.Is64BitProcess ? "x64" : "x86", "sqlite3.dll"); }
        }
        public static bool Available
        {
            get
            {
                // The first access probes and caches the result, so a file installed later is not
                // picked up until the process restarts.
                if (nativeState == 0)
                {
                    string path = NativePath;
                    nativeState = File.Exists(path) && LoadLibrary(path) != IntPtr.Zero ? 1 : -1;
                    if (nativeState < 0) StatusMessage = "sqlite3.dll not found (" + path + ") - reinstall Quametix to get history and reports";
                }
                return nativeState > 0;
            }
        }

        private static readonly object openLock = new object();

        /// <summary>
        /// Returns null without the native library; otherwise the caller owns the connection and
        /// must dispose it. The schema statements are idempotent and run on every open, and
        /// openLock keeps readers and the writer from creating them at the same time.
        /// </summary>
        private static SqliteDatabase Open()
        {
            if (!Available) return null;
            bool locked = false;
            try
            {
                Monitor.Enter(openLock, ref locked);
                // Creates the folder only; the database file itself appears when SqliteDatabase
                // opens it.
                Directory.CreateDirectory(Path.GetDirectoryName(DbFile));
                SqliteDatabase db = new SqliteDatabase(DbFile);
                db.Execute(@"CREATE TABLE IF NOT EXISTS events(id INTEGER PRIMARY KEY, t TEXT NOT NULL, day TEXT NOT NULL, kind TEXT NOT NULL, ip TEXT, port INTEGER,
                          service TEXT, user TEXT, detail TEXT, action TEXT, banned INTEGER NOT NULL DEFAULT 0, severity INTEGER NOT NULL DEFAULT 0)");
                db.Execute("CREATE INDEX IF NOT EXISTS events_t ON events(t)");
                db.Execute("CREATE INDEX IF NOT EXISTS events_kind_t ON events(kind, t)");
                db.Execute("CREATE INDEX IF NOT EXISTS events_ip ON events(ip)");
                // Per-day aggregates: tiny, O(1) to read, what the charts query.
                db.Execute("CREATE TABLE IF NOT EXISTS counters(day TEXT NOT NULL, name TEXT NOT NULL, n INTEGER NOT NULL, PRIMARY KEY(day, name))");
                // A failure here is swallowed so that events and counters still work without the
                // BlockStats tables.
                try { BlockStats.CreateTables(db); } catch { }
                return db;
            }
            finally
            {
                if (locked)
                {
                    Monitor.Exit(openLock);
                }
            }
        }

        // ---- writer (service) ----
        private static readonly object batchLock = new object();
        /// <summary>
        /// FlushPending replaces this list instead of clearing it, so Record can keep adding to a
        /// fresh list while the old one is written.
        /// </summary>
        private static List<PendingEvent> pendingEvents = new List<PendingEvent>();
        /// <summary>
        /// Maps a counter name to its summed pending amount; the day is assigned only at flush
        /// time.
        /// </summary>
        private static Dictionary<string, long> pendingCounters = new Dictionary<string, long>(StringComparer.Ordinal);
        private static Timer flushTimer;
        private static SqliteDatabase connection;
        /// <summary>
        /// MinValue makes the first flush prune at once.
        /// </summary>
        private static DateTime lastPrune = DateTime.MinValue;
        /// <summary>
        /// Tracked per connection and reset whenever the connection is dropped, so each newly
        /// opened file gets the conversion check.
        /// </summary>
        private static bool conversionChecked;
        private static Action<string> log = _ => { };
        /// <summary>
        /// Flush gate: 1 while a flush runs, claimed and released with Interlocked.
        /// </summary>
        private static int flushing;
        /// <summary>
        /// 0 means unknown, 1 means UTC and -1 means legacy local times; utcVerdictTime stamps the
        /// verdict for the 60-second cache.
        /// </summary>
        private static int utcVerdict;
        private static DateTime utcVerdictTime = DateTime.MinValue;

        /// <summary>
        /// Set once by SetLogSink; Record and Increment do nothing until then.
        /// </summary>
        public static bool Writer { get; private set; }

        public static void SetLogSink(Action<string> sink)
        {
            // A null sink becomes a no-op, so log never needs a null check.
            log = sink ?? (_ => { });
            // Later calls only swap the sink; the timer is created once.
            if (Writer) return;
            Writer = true;
            // Ticks after 3 s and then every 3 s; overlapping ticks are turned away by the
            // flushing gate.
            flushTimer = new Timer(_ => Flush(), null, 3000, 3000);
        }

        /// <summary>Records one event. Cheap; the flush timer writes it. No-op unless
        /// SetLogSink has been called.</summary>
        public static void Record(string kind, string ip = null, int port = 0, string service = null, string user = null, string detail = null, string action = null, bool banned = false, int severity = 0)
        {
            if (!Writer) return;
            // The timestamp is taken here, not at flush; null strings become "", and Detail is
            // capped at 1000 characters and Action at 300.
            var pending = new PendingEvent { CreatedUtc = DateTime.UtcNow, Kind = kind, Ip = ip ?? "", Port = port, Service = service ?? "", User = user ?? "", Detail = Truncate(detail, 1000), Action = Truncate(action, 300), Banned = banned, Severity = severity };
            bool locked = false;
            try
            {
                Monitor.Enter(batchLock, ref locked);
                // At 100,000 queued events, new ones are silently dropped until a flush swaps the
                // list; counters have no such cap.
                if (pendingEvents.Count < 100000) pendingEvents.Add(pending);
            }
            finally
            {
                if (locked)
                {
                    Monitor.Exit(batchLock);
                }
            }
        }

        /// <summary>Adds to a per-day counter (bounce, refusal, sign-in, ban, ...).</summary>
        public static void Increment(string name, long amount = 1)
        {
            if (!Writer) return;
            bool locked = false;
            try
            {
                Monitor.Enter(batchLock, ref locked);
                // A missing name leaves current at 0. For example, Increment("ban") twice and then
                // Increment("ban", 3) leaves 5 pending.
                pendingCounters.TryGetValue(name, out long current);
                pendingCounters[name] = current + amount;
            }
            finally
            {
                if (locked)
                {
                    Monitor.Exit(batchLock);
                }
            }
        }

        private static string Truncate(string text, int maxLength)
        {
            text = text ?? "";
            // Null gives "", and "abcdef" with a maxLength of 4 gives "abcd".
            return text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        public static void Flush() { FlushPending(false); }

        internal static void CloseConnection()
        {
            // The connection is reopened against the current path on the next flush.
            try { connection?.Dispose(); } catch { }
            connection = null;
            // Cleared so the next flush checks the time conversion on whatever file it opens.
            conversionChecked = false;
        }

        /// <summary>Writes the batch - synchronously for the service's final flush on
        /// stop, from the timer callback otherwise. Best effort: if the database can't
        /// be written the batch is dropped.</summary>
        public static void FlushPending(bool final)
        {
            // A timer flush that finds another flush running just returns. The final flush instead
            // polls every 20 ms for up to 10 s and then gives up silently.
            if (Interlocked.Exchange(ref flushing, 1) == 1)
            {
                if (!final) return;
                DateTime deadline = DateTime.UtcNow.AddSeconds(10);
                // Exchange both tests and claims the flag: once it returns 0, this thread holds
                // the gate.
                while (Interlocked.Exchange(ref flushing, 1) == 1) { if (DateTime.UtcNow > deadline) return; Thread.Sleep(20); }
            }
            try
            {
                // The connection is cached across flushes. If Open gives null, the return happens
                // before the swap, so events stay queued and are bounded by the 100,000 cap.
                if (connection == null) connection = Open();
                if (connection == null) return;
                if (!conversionChecked)
                {
                    // Runs before the swap, so a conversion failure goes to the catch below with
                    // the pending batch still queued.
                    string conversionMessage = ConvertLocalTimesToUtc(connection);
                    conversionChecked = true;
                    if (conversionMessage != null) log(conversionMessage);
                }
                List<PendingEvent> events;
                Dictionary<string, long> counters;
                bool locked = false;
                try
                {
                    Monitor.Enter(batchLock, ref locked);
                    // Swapping under the lock keeps the lock brief; the disk writes below happen
                    // outside it, so Record never waits on I/O.
                    events = pendingEvents; pendingEvents = new List<PendingEvent>();
                    counters = pendingCounters; pendingCounters = new Dictionary<string, long>(StringComparer.Ordinal);
                }
                finally
                {
                    if (locked)
                    {
                        Monitor.Exit(batchLock);
                    }
                }
                BlockStats.PendingBatch batch = BlockStats.TakeBatchIfDue(DateTime.UtcNow, final);
                // With nothing queued and no prune due, no transaction is opened at all.
                if (events.Count == 0 && counters.Count == 0 && batch == null && (DateTime.UtcNow - lastPrune).TotalHours < 1)
                    return;
                // All rows go in one transaction. On failure everything rolls back, and the
                // swapped-out events and counters are lost.
                connection.Execute("BEGIN");
                try
                {
                    foreach (PendingEvent item in events)
                        connection.Execute("INSERT INTO events(t, day, kind, ip, port, service, user, detail, action, banned, severity) VALUES(?,?,?,?,?,?,?,?,?,?,?)",
                            DateTimeConvert.FormatLocal(item.CreatedUtc), DateTimeConvert.FormatDate(item.CreatedUtc), item.Kind, item.Ip, item.Port, item.Service, item.User, item.Detail, item.Action, item.Banned, item.Severity);
                    // Every counter in the batch is filed under the UTC date at flush time, so
                    // increments made just before UTC midnight and flushed just after land on the
                    // next day.
                    string day = DateTimeConvert.FormatDate(DateTime.UtcNow);
                    foreach (KeyValuePair<string, long> counter in counters)
                    {
                        // INSERT OR IGNORE creates the row with n = 0 when it is missing, and the
                        // UPDATE then adds the amount; together they act as an upsert.
                        connection.Execute("INSERT OR IGNORE INTO counters(day, name, n) VALUES(?,?,0)", day, counter.Key);
                        connection.Execute("UPDATE counters SET n = n + ? WHERE day=? AND name=?", counter.Value, day, counter.Key);
                    }
                    if (batch != null) BlockStats.FlushBatch(connection, batch);
                    connection.Execute("COMMIT");
                }
                catch
                {
                    try { connection.Execute("ROLLBACK"); } catch { }
                    throw;
                }
                // Pruning runs after the commit, outside the transaction, at most once an hour.
                if ((DateTime.UtcNow - lastPrune).TotalHours >= 1)
                {
                    lastPrune = DateTime.UtcNow;
                    // With HistoryMonths at 13, the cutoff is local midnight today, 13 months
                    // back.
                    DateTime cutoff = DateTime.Today.AddMonths(-HistoryMonths);
                    connection.Execute("DELETE FROM events WHERE t < ?", DateTimeConvert.FormatLocal(cutoff));
                    connection.Execute("DELETE FROM counters WHERE day < ?", DateTimeConvert.FormatDate(cutoff));
                    BlockStats.PruneOldRows(connection, DateTime.Today);
                }
                // Reached only after success, so a recovered database clears the earlier error.
                StatusMessage = "";
            }
            catch (Exception ex)
            {
                // Logs only when the message changes, so an error that repeats every 3 s is logged
                // once.
                if (StatusMessage != ex.Message) log("history database: " + ex.Message);
                StatusMessage = ex.Message;
                // The connection is dropped so the next flush reopens it and repeats the
                // conversion check.
                try { connection?.Dispose(); } catch { }
                connection = null;
                conversionChecked = false;
            }
            finally
            {
                // Always releases the gate, including after the early returns inside the try.
                Interlocked.Exchange(ref flushing, 0);
            }
        }

        /// <summary>One-time conversion of event times that were stored in local time.
        /// The meta key 'time' = 'utc' marks a converted database; the conversion runs
        /// inside an immediate transaction, records what it did under 'time_converted'
        /// and returns a log line when any rows were converted.</summary>
        internal static string ConvertLocalTimesToUtc(SqliteDatabase db)
        {
            db.Execute("CREATE TABLE IF NOT EXISTS meta(k TEXT PRIMARY KEY, v TEXT)");
            // A cheap check outside any transaction; most calls stop here once the database is
            // marked.
            if (Convert.ToString(db.QueryScalar("SELECT v FROM meta WHERE k='time'")) == "utc") return null;
            // BEGIN IMMEDIATE takes the write lock up front, and the marker is read again under it
            // because another connection may have converted in between.
            db.Execute("BEGIN IMMEDIATE");
            try
            {
                if (Convert.ToString(db.QueryScalar("SELECT v FROM meta WHERE k='time'")) == "utc")
                {
                    db.Execute("COMMIT");
                    return null;
                }
                int repeated = 0, summer = 0;
                // The returned count and the repeated and summer values feed only the meta record
                // and the log line.
                int converted = db.ShiftAmbiguousTimestamps("events", "t", ref repeated, ref summer);
                db.Execute("INSERT OR REPLACE INTO meta(k, v) VALUES('time', 'utc')");
                db.Execute("INSERT OR REPLACE INTO meta(k, v) VALUES('time_converted', ?)", DateTimeConvert.FormatIsoUtc(DateTime.UtcNow) + " - " + converted + " rows from local time (" + TimeZoneInfo.Local.Id + ")" + (repeated > 0 ? ", " + repeated + " in a repeated hour (" + summer + " as summer time)" : ""));
                db.Execute("COMMIT");
                // A cached "still legacy" verdict must not hide the converted copy.
                bool locked = false;
                try
                {
                    Monitor.Enter(batchLock, ref locked);
                    // Marks the cache as UTC right away, so StoredUtc does not keep a stale legacy
                    // verdict for up to 60 s.
                    utcVerdict = 1;
                    utcVerdictTime = DateTime.UtcNow;
                }
                finally
                {
                    if (locked)
                    {
                        Monitor.Exit(batchLock);
                    }
                }
                // Returns null when no rows changed, so the caller logs only an actual conversion.
                return converted <= 0 ? null : "history database: " + converted + " event times converted from local time to UTC (once)" + (repeated > 0 ? ", " + repeated + " in the repeated hour of a time change" : "");
            }
            catch
            {
                // Rolling back leaves the marker unset, so the next connection tries again.
                try { db.Execute("ROLLBACK"); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Text is trimmed, and from 19 characters on, every '.' after the first 11 characters
        /// becomes ':', so "yyyy-MM-dd HH.mm.ss" parses like "yyyy-MM-dd HH:mm:ss"; any extra
        /// trailing characters make the exact parse fail.
        /// </summary>
        private static bool TryParseStored(string text, out DateTime value)
        {
            text = (text ?? "").Trim();
            if (text.Length >= 19) text = text.Substring(0, 11) + text.Substring(11).Replace('.', ':');
            return DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
        }

        // ---- reader (app and report service) ----
        public static List<Dictionary<string, object>> Query(string sql, params object[] args)
        {
            // Returns an empty list when there is no library or no file, so readers never create
            // the database through Open.
            if (!Available || !File.Exists(DbFile)) return new List<Dictionary<string, object>>();
            // Each query opens its own connection and disposes it afterwards.
            using (SqliteDatabase db = Open()) return db.Query(sql, args);
        }

        /// <summary>Reads a column value as a number; values that are not numbers
        /// (or null) give 0.</summary>
        public static long ToLong(object value)
        {
            // "42" gives 42, while "4.2", an empty string or null gives 0.
            return value != null && long.TryParse(value.ToString(), out long result) ? result : 0;
        }

        /// <summary>Whether this database stores UTC times - true for a fresh or empty
        /// one, false only for a database with events still awaiting conversion. The
        /// verdict is cached for a minute.</summary>
        public static bool StoredUtc
        {
            get
            {
                bool locked = false;
                try
                {
                    Monitor.Enter(batchLock, ref locked);
                    // A verdict under 60 s old is returned without touching the database.
                    if (utcVerdict != 0 && (DateTime.UtcNow - utcVerdictTime).TotalSeconds < 60) return utcVerdict > 0;
                }
                finally
                {
                    if (locked)
                    {
                        Monitor.Exit(batchLock);
                    }
                }
                // Starts as UTC, so a failed check such as a locked file counts as UTC.
                int verdict = 1;
                try
                {
                    // A 'utc' marker gives UTC; otherwise an empty events table also counts as
                    // UTC, and only existing rows without the marker give legacy.
                    if (Available && File.Exists(DbFile))
                        using (SqliteDatabase db = Open())
                            verdict = db.Query("SELECT name FROM sqlite_master WHERE type='table' AND name='meta'").Count > 0 &&
                                  Convert.ToString(db.QueryScalar("SELECT v FROM meta WHERE k='time'")) == "utc"
                                ? 1 : (ToLong(db.QueryScalar("SELECT COUNT(*) FROM events")) == 0 ? 1 : -1);
                }
                catch { }
                bool relocked = false;
                try
                {
                    // The verdict is cached even when it came from the exception fallback.
                    Monitor.Enter(batchLock, ref relocked);
                    utcVerdict = verdict;
                    utcVerdictTime = DateTime.UtcNow;
                }
                finally
                {
                    if (relocked)
                    {
                        Monitor.Exit(batchLock);
                    }
                }
                return verdict > 0;
            }
        }

        public static string FormatStoredTime(DateTime time)
        {
            // For a UTC database the time goes straight to DateTimeConvert.FormatLocal; otherwise
            // it is passed through ToUtc and back through ToLocal and then formatted as
            // "yyyy-MM-dd HH:mm:ss".
            return StoredUtc ? DateTimeConvert.FormatLocal(time) : DateTimeConvert.ToLocal(DateTimeConvert.ToUtc(time)).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static DateTime ParseStoredTime(object value)
        {
            // UTC storage parses as UTC and converts to local time, legacy storage is taken as
            // local time, and unparsable text gives DateTime.MinValue.
            return TryParseStored(Convert.ToString(value), out DateTime parsed) ? (StoredUtc ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc).ToLocalTime() : DateTime.SpecifyKind(parsed, DateTimeKind.Local)) : DateTime.MinValue;
        }

        public static string FormatForDisplay(object value)
        {
            DateTime time = ParseStoredTime(value);
            // Unparsable values are shown as their raw text rather than as MinValue.
            return time == DateTime.MinValue ? Convert.ToString(value) : time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>Human summary, or an error message - shown by the app's dropdown.</summary>
        public static string State
        {
            get
            {
                // Without the library, StatusMessage carries the reason set by Available.
                if (!Available) return StatusMessage;
                if (!File.Exists(DbFile)) return "no history yet - the protection service starts recording with its next event";
                try
                {
                    // COUNT(*) returns one row even for an empty table; a null row, for example
                    // when the file has vanished, ends in the catch below.
                    Dictionary<string, object> row = Query("SELECT COUNT(*) AS n, MIN(t) AS first FROM events").FirstOrDefault();
                    // The size divides by 1024 as an integer and then by 1024.0, so 5,000,000
                    // bytes gives 4882 and then 4.77, shown as "4.8 MB".
                    return ToLong(row["n"]).ToString("N0") + " events since " + (row["first"] != null ? FormatForDisplay(row["first"]) : "-") + ", " + (new FileInfo(DbFile).Length / 1024 / 1024.0).ToString("0.0") + " MB, kept " + HistoryMonths + " months";
                }
                catch (Exception ex)
                {
                    return "history not readable: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Holds one Record call until FlushPending inserts it.
        /// </summary>
        private sealed class PendingEvent
        {
            public DateTime CreatedUtc;
            public string Kind;
            public string Ip;
            public int Port;
            public string Service;
            public string User;
            public string Detail;
            public string Action;
            public bool Banned;
            public int Severity;
        }
    }
}
