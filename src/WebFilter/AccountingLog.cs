/*
 * Reads the accounting logs named IN*.log under the system LogFiles folder, parses each line
 * either as attribute/value pairs or as fixed-position columns, and keeps in-memory indexes of the
 * parsed records. Every public query first calls ReadNewRecords, which under syncRoot continues
 * the newest file from the byte offset where the previous call stopped, so the indexes grow
 * between calls. AddRecord routes each record: rejects to one capped list, accepted logons to
 * another, records with a caller address to logons, and the latest per user to lastByUser.
 * MatchSession pairs a session with a logon by VPN address or by nearest time, then fills gaps
 * from nearby records of the same caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WebFilter
{
    // The RADIUS / RRAS accounting LOG in C:\Windows\System32\LogFiles\IN*.log.
    internal static class AccountingLog
    {
        /// <summary>
        /// One parsed log line; the parsers fill every text field, using an empty string where the
        /// line has no value, and Time is DateTime.MinValue when the date could not be read.
        /// </summary>
        public sealed class AccountingRecord
        {
            public DateTime Time;
            public int     EventType;      // Packet-Type:  2 accepted, 3 rejected, 4 accounting
            public int     Code;           // Acct-Status-Type (1 = Start)
            public string  UserName;
            public string  CallerAddress;  // Calling-Station-Id
            public string  VpnAddress;     // Framed-IP-Address
            public string  Device;
            public string  Auth;
        }

        /// <summary>
        /// Guards the collections and the read position; ReadNewRecords holds it while parsing, so
        /// AddRecord always runs under it.
        /// </summary>
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Keyed by the user name exactly as logged, compared case-insensitively; holds the newest
        /// record that has a caller address, or the user's first record until such a record
        /// arrives.
        /// </summary>
        private static readonly Dictionary<string, AccountingRecord> lastByUser = new Dictionary<string, AccountingRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// AddRecord keeps at most 1000 entries, removing the oldest when a new reject makes the
        /// count 1001.
        /// </summary>
        private static readonly List<AccountingRecord>               rejects = new List<AccountingRecord>();     // rejected attempts - no session is opened for them
        /// <summary>
        /// Also limited to 1000 in arrival order, with repeated attempts of the same caller within
        /// two minutes stored once.
        /// </summary>
        private static readonly List<AccountingRecord>               accepts = new List<AccountingRecord>();     // accepted attempts
        // Accepted and accounting records with a caller address, for session reconstruction.
        private static readonly List<AccountingRecord>               logons = new List<AccountingRecord>();

        // The files are read entirely and incrementally.
        private static string currentFile;              // the file currently being read
        /// <summary>
        /// Byte offset in currentFile up to which lines have been parsed; set back to 0 when a
        /// newer file appears.
        /// </summary>
        private static long   currentPosition;

        /// <summary>
        /// Tolerance MatchSession uses both for choosing a logon around the session start and for
        /// gathering companion records around the chosen logon.
        /// </summary>
        internal static readonly TimeSpan sessionWindow = TimeSpan.FromMinutes(10);

        // Accepted attempts.
        public static List<AccountingRecord> Accepts
        {
            // Parses pending lines first, then returns a copy taken under the lock, so callers can
            // iterate while other threads keep adding.
            get { ReadNewRecords(); lock (syncRoot) { return accepts.ToList(); } }
        }

        // Where the log is: Windows writes it to its System32\LogFiles.
        private static string Dir
        {
            // Environment.SpecialFolder.System resolves to the System32 folder on Windows.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "LogFiles"); }
        }

        // Accounting logging enabled and readable?
        public static bool Available
        {
            // Any exception from the directory calls, such as missing access rights, yields false
            // instead of propagating.
            get { try { return Directory.Exists(Dir) && Directory.GetFiles(Dir, "IN*.log").Length > 0; } catch { return false; } }
        }

        // Last record of a user, also for the forms 'DOMAIN\user' and 'user@domain'.
        // Returns null if there is no accounting record yet / accounting is off.
        public static AccountingRecord FindByUser(string user)
        {
            // New lines are parsed before this method takes the lock; ReadNewRecords takes the
            // same lock itself.
            ReadNewRecords();

            AccountingRecord record;
            int slash;
            lock (syncRoot)
            {
                if (string.IsNullOrEmpty(user)) return null;
                if (lastByUser.TryGetValue(user, out record)) return record;
                int at = user.IndexOf('@');
                // at > 0 skips a leading '@', which would otherwise leave an empty key.
                if (at > 0 && lastByUser.TryGetValue(user.Substring(0, at), out record)) return record;
                slash = user.IndexOf('\\');
                if (slash >= 0 && lastByUser.TryGetValue(user.Substring(slash + 1), out record)) return record;
            }
            return null;
        }

        // The logon belonging to a session of the user, from all records read so far.
        public static AccountingRecord FindSession(string user, string vpnAddress, DateTime sessionStart)
        {
            ReadNewRecords();
            lock (syncRoot)
            {
                return MatchSession(logons, user, vpnAddress, sessionStart);
            }
        }

        internal static string NormalizeUser(string user)                   // 'DOMAIN\\user' / 'user@domain' -> 'user'
        {
            user = user ?? "";
            int slash = user.IndexOf('\\');
            if (slash >= 0) user = user.Substring(slash + 1);
            int at = user.IndexOf('@');
            if (at > 0) user = user.Substring(0, at);
            return user;
        }

        // Assigns a logon to a session: the logon of the user with the session's VPN address,
        // or else the one closest to the session start. Returns a copy, completed from the records of the same caller.
        internal static AccountingRecord MatchSession(IEnumerable<AccountingRecord> records, string user, string vpnAddress, DateTime sessionStart)
        {
            // MinValue is what ParseTime returns for an unreadable date, so such a session start
            // is never matched.
            if (string.IsNullOrEmpty(user) || sessionStart == DateTime.MinValue) return null;
            List<AccountingRecord> candidates = records.Where(r => !string.IsNullOrEmpty(r.CallerAddress) && string.Equals(NormalizeUser(r.UserName), NormalizeUser(user), StringComparison.OrdinalIgnoreCase)).ToList();
            // The logon with exactly the session's VPN address is the right one.
            AccountingRecord match = null;
            if (!string.IsNullOrEmpty(vpnAddress))
                match = candidates.Where(r => r.VpnAddress == vpnAddress && r.Time >= sessionStart - sessionWindow).OrderBy(r => r.Time).FirstOrDefault();
            // Without a hit the nearest record within ten minutes either side is taken; a
            // different VPN address excludes a record only when the session also has one, e.g.
            // records at start − 3 s and start + 1 s give + 1 s.
            if (match == null)
            {
                // Otherwise: the logon closest to the session start that does not name another VPN address
                match = candidates.Where(r => (r.Time - sessionStart).Duration() <= sessionWindow && (!string.IsNullOrEmpty(vpnAddress) && !string.IsNullOrEmpty(r.VpnAddress) ? r.VpnAddress == vpnAddress : true))
                                .OrderBy(r => (r.Time - sessionStart).Duration()).FirstOrDefault();
            }
            // Nothing inside the window means no result rather than a guess from older logons.
            if (match == null) return null;
            // A new object is built so that filling fields below never changes the stored record.
            AccountingRecord result = new AccountingRecord
            {
                Time          = match.Time,
                EventType     = match.EventType,
                Code          = match.Code,
                UserName      = match.UserName,
                CallerAddress = match.CallerAddress,
                VpnAddress    = match.VpnAddress,
                Device        = match.Device,
                Auth          = match.Auth,
            };
            // Fields missing in the logon come from the other records of the same caller around it.
            foreach (AccountingRecord other in candidates.Where(r => r.CallerAddress == match.CallerAddress && (r.Time - match.Time).Duration() <= sessionWindow))
            {
                // Companion records are visited in candidate order, the match itself among them;
                // the first non-empty value found for each field is kept.
                if (string.IsNullOrEmpty(result.Auth)) result.Auth = other.Auth;
                if (string.IsNullOrEmpty(result.Device)) result.Device = other.Device;
                // A VPN address is borrowed only if the session has none or it equals the
                // session's, so another session's address from the same caller is not attached.
                if (string.IsNullOrEmpty(result.VpnAddress) && (string.IsNullOrEmpty(vpnAddress) || other.VpnAddress == vpnAddress)) result.VpnAddress = other.VpnAddress;
            }
            return result;
        }

        // Reads the newest file incrementally since the last call.
        public static void ReadNewRecords()
        {
            // The whole pass runs under the lock, so concurrent queries wait instead of parsing
            // the same bytes twice.
            lock (syncRoot)
            {
                // Any I/O error ends the pass silently without advancing the saved offset.
                try
                {
                    string[] files = Directory.GetFiles(Dir, "IN*.log");
                    // The last name in ordinal order is treated as the newest file and the one
                    // before it as the previous one.
                    List<string> sorted = files.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                    if (sorted.Count == 0) return;
                    // On the first call the previous file is read as well.
                    if (currentFile == null && sorted.Count > 1)
                        ReadFile(sorted[sorted.Count - 2], 0);
                    string newest = sorted[sorted.Count - 1];
                    // When the newest name changes, reading of the new file starts at offset 0.
                    if (newest != currentFile) { currentFile = newest; currentPosition = 0; }
                    // The returned length becomes the offset the next call seeks to.
                    currentPosition = ReadFile(newest, currentPosition);
                }
                catch { }
            }
        }

        #region readers
        // Reads one file from the given byte position to the end. Returns the new end position.
        private static long ReadFile(string path, long position)
        {
            // The share flags let the file be opened while the logging service still holds it open
            // for writing.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // If the file is smaller than the position, restart from the beginning.
                if (stream.Length < position) position = 0;
                stream.Seek(position, SeekOrigin.Begin);
                // Encoding.Default is the system ANSI code page on .NET Framework.
                using (StreamReader reader = new StreamReader(stream, Encoding.Default))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // A line that fails to parse is skipped so that one bad line does not stop
                        // the rest of the file.
                        try { ParseRecord(SplitCsv(line)); }
                        catch { }
                    }
                    return stream.Length;
                }
            }
        }

        private static void ParseRecord(List<string> fields)
        {
            // The count check comes first because IsIasFormat reads fields[6]; anything not
            // recognised falls through to the fixed-position parser.
            if (fields.Count >= 8 && IsIasFormat(fields)) { ParseIas(fields); return; }
            ParseDatabaseFormat(fields);
        }

        // IAS format: 'NAS-IP-Address,User-Name,Date,Time,Service-Name,Computer-Name', then attribute-ID/value pairs.
        private static bool IsIasFormat(List<string> fields)
        {
            System.Net.IPAddress address; int number;
            // An even number of fields from index 6 on means every attribute ID has its value,
            // e.g. 12 fields give three pairs while 13 fail.
            return System.Net.IPAddress.TryParse(fields[0], out address) && int.TryParse(fields[6], out number) && (fields.Count - 6) % 2 == 0;
        }

        // Attributes that are not set are missing.
        private static void ParseIas(List<string> fields)
        {
            Dictionary<int, string> attributes = new Dictionary<int, string>();
            for (int n = 6; n + 1 < fields.Count; n += 2)
            {
                int id;
                // The first value of a repeated ID is kept; non-numeric IDs are skipped.
                if (int.TryParse(fields[n], out id) && !attributes.ContainsKey(id)) attributes[id] = fields[n + 1];
            }
            // Missing attributes read as an empty string, which ToInt turns into 0.
            Func<int, string> attribute = id => attributes.TryGetValue(id, out var value) ? value : "";
            // Auth prefers the text of attribute 4155 and otherwise names the number in attribute
            // 4127; Device stays empty for this format.
            AccountingRecord record = new AccountingRecord
            {
                EventType     = ToInt(attribute(4136)),                    // Packet-Type
                UserName      = fields[1],
                Time          = ParseTime(fields[2], fields[3]),
                CallerAddress = attribute(31),                             // Calling-Station-Id
                VpnAddress    = attribute(8),                              // Framed-IP-Address
                Code          = ToInt(attribute(40)),                      // Acct-Status-Type
                Auth          = attribute(4155).Length > 0 ? attribute(4155) : AuthName(attribute(4127)),
                Device        = "",
            };
            AddRecord(record);
        }

        // Database-compatible format: fixed field positions.
        private static void ParseDatabaseFormat(List<string> fields)
        {
            // fields[8] is read unconditionally, so shorter lines are dropped; each later optional
            // column is guarded by its own count check.
            if (fields.Count < 9) return;
            int type;
            // A non-numeric type column or, below, an empty user name drops the line.
            if (!int.TryParse(fields[4], out type)) return;
            string user = fields[5];
            if (string.IsNullOrEmpty(user)) return;

            // Auth takes column 30's text when present, otherwise the name for the number in
            // column 23.
            AccountingRecord record = new AccountingRecord
            {
                EventType     = type,
                UserName      = user,
                Time          = ParseTime(fields[2], fields[3]),
                CallerAddress = fields[8],                                      // Calling-Station-Id
                VpnAddress    = fields.Count > 10 ? fields[10] : "",            // Framed-IP-Address
                Auth          = fields.Count > 30 && fields[30].Length > 0 ? fields[30] : (fields.Count > 23 ? AuthName(fields[23]) : ""),
                Code          = fields.Count > 31 ? ToInt(fields[31]) : 0,      // Acct-Status-Type
                Device        = fields.Count > 64 ? StripDevicePrefix(fields[64]) : "",
            };
            AddRecord(record);
        }

        private static void AddRecord(AccountingRecord record)
        {
            if (string.IsNullOrEmpty(record.UserName)) return;
            string user = record.UserName;
            // Rejected attempts go only to rejects and never reach accepts, logons or lastByUser.
            if (record.EventType == 3)
            {
                rejects.Add(record);
                if (rejects.Count > 1000) rejects.RemoveAt(0);
            }
            else
            {
                // Repeats of the same attempt within 2 minutes are kept once.
                if ((record.EventType == 2 || (record.EventType == 4 && record.Code == 1)) && !string.IsNullOrEmpty(record.CallerAddress)
                    && !accepts.Any(r => r.UserName == record.UserName && r.CallerAddress == record.CallerAddress && Math.Abs((r.Time - record.Time).TotalMinutes) < 2))
                {
                    // Reached for type 2 or accounting start records with a caller address when no
                    // stored accept has the same user name, compared case-sensitively, and caller
                    // within two minutes either side; e.g. an accept at 10:00:00 and a start at
                    // 10:00:01 keep only the first.
                    accepts.Add(record);
                    if (accepts.Count > 1000) accepts.RemoveAt(0);
                }
                if ((record.EventType == 2 || record.EventType == 4) && !string.IsNullOrEmpty(record.CallerAddress))
                {
                    // Every accept or accounting record with a caller address is kept here,
                    // repeats included, for MatchSession.
                    logons.Add(record);
                    // Past 20000 entries the oldest 1000 go at once, leaving 19001, so trimming
                    // does not run on every add.
                    if (logons.Count > 20000) logons.RemoveRange(0, 1000);
                }
                AccountingRecord last;
                // Gaps are filled after the record was already added to accepts and logons; since
                // those lists hold the same object, they see the filled fields too.
                lastByUser.TryGetValue(user, out last);
                // Missing fields are taken from the user's previous record of the same minute.
                if (last != null && last.Time > record.Time.AddMinutes(-1)) { if (string.IsNullOrEmpty(record.CallerAddress)) record.CallerAddress = last.CallerAddress; if (string.IsNullOrEmpty(record.VpnAddress)) record.VpnAddress = last.VpnAddress; if (string.IsNullOrEmpty(record.Device)) record.Device = last.Device; if (string.IsNullOrEmpty(record.Auth)) record.Auth = last.Auth; }
                // A record without caller address does not overwrite the last known record of the user.
                if (string.IsNullOrEmpty(record.CallerAddress) && last != null) return;
                // Reached when the record has a caller address or the user has no entry yet; it
                // replaces any previous record.
                lastByUser[user] = record;
            }
        }

        // Authentication type numbers shown as the words the admin consoles use.
        private static string AuthName(string code)
        {
            // The code is trimmed; unknown, empty or null codes give an empty string, which then
            // stays as Auth.
            switch ((code ?? "").Trim())
            {
                case "1": return "PAP (unencrypted!)";
                case "2": return "CHAP";
                case "3": return "MS-CHAP v1";
                case "4": return "MS-CHAP v2";
                case "5": return "EAP";
                case "7": return "none";
                case "8": return "extension";
                case "11": return "PEAP";
                default: return "";
            }
        }

        // Latest accepted logon per user name (without domain).
        public static Dictionary<string, DateTime> LatestLogonByUser()
        {
            Dictionary<string, DateTime> latest = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            // Accepts parses new lines and returns a copy, so this loop runs outside the lock.
            foreach (AccountingRecord record in Accepts)
            {
                string user = record.UserName ?? "";
                int slash = user.IndexOf('\\');
                if (slash >= 0) user = user.Substring(slash + 1);
                int at = user.IndexOf('@');
                if (at > 0) user = user.Substring(0, at);
                DateTime time;
                if (!latest.TryGetValue(user, out time) || record.Time > time) latest[user] = record.Time;
            }
            return latest;
        }

        public static List<AccountingRecord> Rejects
        {
            // Same pattern as Accepts: parse pending lines, then copy under the lock.
            get { ReadNewRecords(); lock (syncRoot) { return rejects.ToList(); } }
        }

        // 'MSRAS-0-NAME' - the part after the position number is the device name.
        private static string StripDevicePrefix(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.StartsWith("MSRAS-", StringComparison.OrdinalIgnoreCase))
            {
                // The search starts at index 6, just past the prefix, so 'MSRAS-0-NAME' finds the
                // dash at 7 and yields 'NAME'; without a second dash the value is returned whole.
                int dash = value.IndexOf('-', 6);
                if (dash > 0) return value.Substring(dash + 1);
            }
            return value;
        }

        private static int ToInt(string text)
        {
            int number;
            // Empty or non-numeric text gives 0.
            return int.TryParse(text, out number) ? number : 0;
        }

        // The date format depends on the OS.
        private static DateTime ParseTime(string date, string time)
        {
            DateTime parsed;
            // Formats are tried in order and the first exact match wins, so a date whose first two
            // numbers are both 12 or less is read month first; a day-first slash date parses only
            // through the last format when its day exceeds 12.
            string[] formats = { "MM/dd/yyyy HH:mm:ss", "M/d/yyyy H:mm:ss", "dd.MM.yyyy HH:mm:ss", "d.M.yyyy H:mm:ss", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy HH:mm:ss" };
            foreach (string format in formats)
                if (DateTime.TryParseExact(date + " " + time, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return parsed;
            // The fallback uses the current culture; MinValue marks an unreadable time, which
            // MatchSession rejects.
            return DateTime.TryParse(date + " " + time, out parsed) ? parsed : DateTime.MinValue;
        }

        // A quoted field may contain a comma.
        private static List<string> SplitCsv(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            foreach (char ch in line)
            {
                // Quote characters toggle the state and are not kept, so a doubled quote
                // disappears.
                if (ch == '"') { quoted = !quoted; continue; }
                // Example: a,"b,c",d gives three fields: a, then b,c, then d.
                if (ch == ',' && !quoted) { fields.Add(field.ToString()); field.Length = 0; continue; }
                field.Append(ch);
            }
            // The last field is added after the loop, so an empty line gives one empty field and a
            // trailing comma gives an empty last field.
            fields.Add(field.ToString());
            return fields;
        }
        #endregion readers

        // Self-test of the parsers and the session matching. Returns the defects found.
        internal static List<string> RunSelfTest()
        {
            // An empty list means every check passed; each entry names one failed check.
            List<string> defects = new List<string>();
            // 1. Database-format record
            List<string> database = SplitCsv("");
            if (database.Count < 9 || database[5] != "m.roe@ixratra.com" || database[8] != "203.0.113.152" || database[10] != "192.168.11.104") defects.Add("accounting record fields at wrong positions");
            // 2. Date formats
            if (ParseTime("10/21/2026", "17:17:47") != new DateTime(2026, 10, 21, 17, 17, 47)) defects.Add("date MM/dd/yyyy");
            // Day-first dotted dates parse through the third format.
            if (ParseTime("21.10.2026", "17:17:47") != new DateTime(2026, 10, 21, 17, 17, 47)) defects.Add("date dd.MM.yyyy");
            // Only the first dash after the prefix splits, so a device name containing dashes
            // stays whole.
            if (StripDevicePrefix("MSRAS-0-DESKTOP-PVIE68P") != "DESKTOP-PVIE68P") defects.Add("device name");
            // 3. Format detection
            List<string> ias = SplitCsv("");
            if (!IsIasFormat(ias)) defects.Add("IAS format not recognised");
            if (IsIasFormat(database)) defects.Add("database format taken for IAS");
            // 4. Session reconstruction
            DateTime reference = new DateTime(2026, 11, 19, 9, 0, 0);
            // The session start is tied to a fixed reference so that records can be placed seconds
            // around it.
            DateTime sessionStart = reference.AddDays(-6).AddMinutes(-35);
            // Builds records with an empty VPN address, like an accept line that carries none.
            Func<int, string, string, DateTime, AccountingRecord> logon = (type, user, caller, time) => new AccountingRecord { EventType = type, UserName = user, CallerAddress = caller, Time = time, VpnAddress = "" };
            var records = new List<AccountingRecord>
            {
                logon(2, "j.doe", "203.0.113.60", new DateTime(2026, 10, 21, 17, 17, 46)),
                new AccountingRecord { EventType = 4, Code = 1, UserName = "j.doe", CallerAddress = "203.0.113.60", VpnAddress = "192.168.11.103", Time = new DateTime(2026, 10, 21, 17, 17, 47) },
                logon(2, "ALMEREN\\j.doe", "203.0.113.3", sessionStart.AddSeconds(-3)),
                new AccountingRecord { EventType = 4, Code = 1, UserName = "j.doe", CallerAddress = "203.0.113.3", VpnAddress = "192.168.11.105", Time = sessionStart.AddSeconds(1), Auth = "" },
                logon(2, "j.doe@ixratra.com", "203.0.113.60", reference.AddHours(-2)),
                new AccountingRecord { EventType = 4, Code = 1, UserName = "m.roe@ixratra.com", CallerAddress = "203.0.113.152", VpnAddress = "192.168.11.101", Time = reference.AddMinutes(-38) },
            };
            // Only one candidate carries the requested VPN address, the accounting start one
            // second after the session start, so its caller must come back.
            AccountingRecord withAddress = MatchSession(records, "j.doe", "192.168.11.105", sessionStart);
            if (withAddress == null || withAddress.CallerAddress != "203.0.113.3") defects.Add("session with VPN address: wrong logon picked (" + (withAddress == null ? "none" : withAddress.CallerAddress) + ")");
            // Without an address the nearest record wins: the one at + 1 s beats the accept at − 3
            // s and brings its own VPN address.
            AccountingRecord withoutAddress = MatchSession(records, "j.doe", "", sessionStart);
            if (withoutAddress == null || withoutAddress.CallerAddress != "203.0.113.3" || withoutAddress.VpnAddress != "192.168.11.105") defects.Add("session without VPN address: wrong logon or VPN address (" + (withoutAddress == null ? "none" : withoutAddress.CallerAddress + " " + withoutAddress.VpnAddress) + ")");
            // Two days earlier no record lies within ten minutes, so null is expected.
            if (MatchSession(records, "j.doe", "", sessionStart.AddDays(-2)) != null) defects.Add("no logon near the session start must give no address (no guess)");
            // 5. Sessions of other users must not be taken over
            if (MatchSession(records, "j.doe", "192.168.11.101", sessionStart) != null) defects.Add("another user's VPN address taken for this session");
            // 6. User name forms 'DOMAIN\\user' and 'user@domain'
            AccountingRecord otherForm = MatchSession(records, "ALMEREN\\m.roe", "", reference.AddMinutes(-38));
            // NormalizeUser reduces the backslash form of the query and the '@' form of the record
            // to the same bare name.
            if (otherForm == null || otherForm.CallerAddress != "203.0.113.152") defects.Add("user name forms (DOMAIN\\user / user@domain) not matched");
            return defects;
        }
    }
}
