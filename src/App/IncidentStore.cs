/*
 * Keeps an incident logbook as one JSON file per incident and reads each file back through
 * reflection over three name lists: text, flag and time fields. Every write goes through Save,
 * which takes the in-process lock and then the cross-process named mutex. It re-reads the file,
 * merges timeline entries written meanwhile and only then writes and queues the file for
 * forwarding. System events come in through OnSystemEvent, which either appends to a matching open
 * incident or opens a new one. A timer sweep closes minor automatic incidents using a state
 * snapshot and CanAutoClose, a decision the console preview also uses; the CSV and HTML exports
 * read through LoadAll and check the hash chain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using App.Controls;
using Firewall;
using WebFilter;
using WinFwView;

namespace App
{
    // Incident logbook - DORA Art. 17. One JSON file per incident under a folder
    // in ProgramData. Every save is a read-check-write transaction under a
    // Global\ mutex: entries another process wrote meanwhile are kept and ours
    // are appended on top of them.
    // Timeline entries are hash-chained so a past entry cannot be rewritten
    // afterwards unnoticed.
    internal static class IncidentStore
    {
        /// <summary>
        /// The setting is stored as an integer, and an unset value counts as 1, so logging is on
        /// until it is explicitly switched off; OnSystemEvent checks it on every event.
        /// </summary>
        public static bool LoggingEnabled {
            get { return ProtectionSettings.GetInt("IncidentLog", 1) == 1; }
            set { ProtectionSettings.SetInt("IncidentLog", value ? 1 : 0); }
        }

        /// <summary>
        /// The name is passed to SettingsStore.AcquireLock by Save and OpenIncident; the Global\
        /// prefix puts a Windows named object in the global namespace, so processes in other
        /// sessions share it.
        /// </summary>
        internal const string MutexName = "Global\\Quametix.Incidents";
        internal const string SourceName = "Quametix";
        /// <summary>
        /// AutoCloseNote is the prefix of the timeline text that CloseIfUnchanged writes when it
        /// closes an incident.
        /// </summary>
        internal const string AutoCloseNote = "Closed automatically: ";
        /// <summary>
        /// QuietHours serves two rules: the window in which AppendToOpen treats an event as a
        /// repeat, and the quiet period CanAutoClose requires (also the required off-time of Under
        /// Attack mode).
        /// </summary>
        internal const int QuietHours = 24;

        /// <summary>
        /// The folder is under the machine-wide application data folder, so every user and the
        /// service see the same files, each named Id + ".json".
        /// </summary>
        public static readonly string StorageFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Quametix\\incidents");

        /// <summary>
        /// syncRoot serialises threads of this process only, and the named mutex covers other
        /// processes. Monitor locks are reentrant, so OpenIncident, AppendToOpen and
        /// CloseIfUnchanged can call Save while already holding syncRoot.
        /// </summary>
        private static readonly object syncRoot = new object();
        /// <summary>
        /// A file above 8 MB makes DeserializeObject throw, so LoadIncident returns null for it. A
        /// Serialize call above the limit throws inside Save, where the exception is caught and
        /// logged.
        /// </summary>
        private static readonly JavaScriptSerializer serializer =
            new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

        /// <summary>
        /// Changed is raised after an incident is opened, appended to or auto-closed, never by Save
        /// alone; exceptions from handlers are swallowed at every raise site.
        /// </summary>
        public static event Action<Incident> Changed;

        /// <summary>
        /// Each name must be a public field of Incident, because GetField(name) returning null
        /// makes the SetValue or GetValue call throw. That exception turns a load into null and a
        /// save into a logged failure.
        /// </summary>
        private static readonly string[] textFields = {
            "Id", "Title", "Category", "Status", "Source", "Kind", "Impact", "RootCause", "Measures", "Owner"
        };
        /// <summary>
        /// Flags are stored as the strings "True"/"False"; on load anything other than exactly
        /// "True" reads as false.
        /// </summary>
        private static readonly string[] flagFields = {
            "CriticalServices", "MaliciousAccess", "Clients", "Reputation", "Duration", "Spread",
            "DataLoss", "Economic", "MajorDecided", "Major"
        };
        /// <summary>
        /// Time fields are stored as stamp strings (see ParseStamp), and the raw stamp read from
        /// disk is also kept in ExtraFields so ToJson can write it back unchanged.
        /// </summary>
        private static readonly string[] timeFields = {
            "Detected", "Classified", "InitialSent", "IntermediateSent", "FinalSent", "Closed"
        };

        /// <summary>
        /// The id goes into the file name as it stands, so ids from NextId give names like
        /// INC-2024-0001.json, which LoadAll's pattern matches.
        /// </summary>
        private static string FilePath(string id)
        {
            return Path.Combine(StorageFolder, id + ".json");
        }

        // All readable incidents, newest detection first. Unreadable files are
        // skipped here and reported by the integrity check.
        public static List<Incident> LoadAll()
        {
            // Only files matching INC-*.json count. An exception from the folder listing is
            // swallowed and yields an empty list, while LoadIncident absorbs errors for single
            // files.
            List<Incident> incidents = new List<Incident>();
            try {
                if (Directory.Exists(StorageFolder)) {
                    foreach (string path in Directory.GetFiles(StorageFolder, "INC-*.json")) {
                        Incident incident = LoadIncident(path);
                        if (incident != null) incidents.Add(incident);
                    }
                }
            } catch { }
            // Unset detection times (MinValue) sort to the end of the list.
            return incidents.OrderByDescending(i => i.Detected).ToList();
        }

        /// <summary>
        /// LoadById returns null both when the file is missing and when it cannot be parsed;
        /// callers treat both the same way.
        /// </summary>
        public static Incident LoadById(string id)
        {
            return LoadIncident(FilePath(id));
        }

        private static Incident LoadIncident(string path)
        {
            try {
                string json; string error;
                // A failed read or a read that yields no text ends the load with null, before any
                // parsing.
                if (!SettingsStore.TryReadFile(path, true, out json, out error) || json == null) return null;
                // The top level must be a JSON object; an array or a scalar casts to null and the
                // load fails.
                Dictionary<string, object> fields = serializer.DeserializeObject(json) as Dictionary<string, object>;
                if (fields == null) return null;
                // The text helper turns a missing key or a JSON null into "" and any other value
                // into its ToString(). A JSON true therefore becomes "True" and still reads as a
                // set flag.
                Func<string, string> text = key => {
                    object found;
                    return fields.TryGetValue(key, out found) && found != null ? found.ToString() : "";
                };
                Incident incident = new Incident();
                Type type = typeof(Incident);
                foreach (string name in textFields) type.GetField(name).SetValue(incident, text(name) ?? "");
                foreach (string name in flagFields) type.GetField(name).SetValue(incident, text(name) == "True");
                foreach (string name in timeFields) {
                    string stamp = text(name);
                    // Keeping the original stamp lets ToJson write an unchanged time back byte for
                    // byte, which keeps older unprefixed stamps in their own format.
                    incident.ExtraFields[name] = stamp;
                    type.GetField(name).SetValue(incident, ParseStamp(stamp));
                }
                object timeline;
                // DeserializeObject returns JSON arrays as object[]; a Timeline of any other shape
                // is ignored and the incident loads with an empty timeline, and array items that
                // are not objects are skipped.
                if (fields.TryGetValue("Timeline", out timeline) && timeline is object[]) {
                    foreach (object item in (object[])timeline) {
                        Dictionary<string, object> values = item as Dictionary<string, object>;
                        if (values == null) continue;
                        Func<string, string> entryText = entryKey => {
                            object entryValue;
                            return values.TryGetValue(entryKey, out entryValue) && entryValue != null ? entryValue.ToString() : "";
                        };
                        // The stamp used later for hashing is rebuilt from the parsed number, not
                        // copied from the file text.
                        string time = entryText("Time"), entryStamp;
                        long ticks;
                        // New writes store UTC ticks (prefixed u) so the hash chain
                        // is format-stable; old entries stay as they were.
                        if (time.StartsWith("u") && long.TryParse(time.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) && ticks >= 0)
                            entryStamp = "u" + ticks.ToString(CultureInfo.InvariantCulture);
                        else {
                            // Unprefixed values are parsed with the current culture; an unparsable
                            // value leaves ticks at 0 and a negative one is clamped, so both
                            // become stamp "0" and Time becomes MinValue. A "u" followed by junk
                            // also lands here and ends as "0".
                            long.TryParse(time, out ticks);
                            entryStamp = Math.Max(0, ticks).ToString();
                        }
                        // Time is derived from the stamp, so Time and Stamp agree after a load.
                        incident.Timeline.Add(new Incident.Entry {
                            Time = ParseStamp(entryStamp), Stamp = entryStamp,
                            Who = entryText("Who"), Text = entryText("Text"), Hash = entryText("Hash")
                        });
                    }
                }
                return incident;
            } catch {
                return null;
            }
        }

        // Stamp -> UTC time. UTC ticks, prefixed so they cannot be mistaken for
        // the older unprefixed format, which holds ticks of the local clock.
        internal static DateTime ParseStamp(string stamp)
        {
            // A null stamp is treated like "", which parses to MinValue, the value that means "not
            // set" throughout this class.
            stamp = stamp ?? "";
            long ticks;
            if (stamp.StartsWith("u")) {
                // Prefixed stamps are read as UTC ticks with the invariant culture and must be
                // strictly between 0 and DateTime.MaxValue.Ticks. For example,
                // "u638000000000000000" becomes a UTC DateTime with exactly those ticks, while
                // "u0" or "u-5" give MinValue.
                return long.TryParse(stamp.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) && ticks > 0 && ticks < DateTime.MaxValue.Ticks
                    ? new DateTime(ticks, DateTimeKind.Utc)
                    : DateTime.MinValue;
            }
            // Unprefixed stamps hold ticks of the local clock and are converted to UTC by
            // DateTimeConvert.ToUtcAmbiguous; "0", negative or unparsable values give MinValue.
            return long.TryParse(stamp, out ticks) && ticks > 0 && ticks < DateTime.MaxValue.Ticks
                ? DateTimeConvert.ToUtcAmbiguous(new DateTime(ticks), false)
                : DateTime.MinValue;
        }

        // Time -> hash-chain stamp: the exact UTC tick count.
        private static string FormatStamp(DateTime time)
        {
            // The time goes through DateTimeConvert.ToUtc first, so a local or UTC input
            // describing the same instant produces the same "u" stamp.
            return "u" + DateTimeConvert.ToUtc(time).Ticks.ToString(CultureInfo.InvariantCulture);
        }

        private static string ToJson(Incident incident)
        {
            // Every value is written as a string except Timeline, which is a list of entry
            // dictionaries.
            Dictionary<string, object> values = new Dictionary<string, object>();
            Type type = typeof(Incident);
            foreach (string name in textFields) values[name] = type.GetField(name).GetValue(incident) ?? "";
            foreach (string name in flagFields) values[name] = ((bool)type.GetField(name).GetValue(incident)) ? "True" : "False";
            foreach (string name in timeFields) {
                DateTime time = (DateTime)type.GetField(name).GetValue(incident);
                string stamp;
                // An unset time is written as "0", which ParseStamp reads back as MinValue.
                if (time == DateTime.MinValue) values[name] = "0";
                else if (incident.ExtraFields.TryGetValue(name, out stamp) && stamp.Length > 0 && ParseStamp(stamp) == DateTimeConvert.ToUtc(time)) values[name] = stamp;
                else values[name] = FormatStamp(time);
            }
            // Entries are written in list order, and that order is part of the hash chain, since
            // each hash covers the previous one.
            values["Timeline"] = incident.Timeline.Select(e => EntryToJson(e)).ToList();
            return serializer.Serialize(values);
        }

        private static object EntryToJson(Incident.Entry entry)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            // The stored Stamp is preferred so the exact string that was hashed goes back to disk;
            // an empty Stamp falls back to FormatStamp(Time), the same fallback HashEntry uses.
            values.Add("Time", entry.Stamp.Length > 0 ? entry.Stamp : FormatStamp(entry.Time));
            values.Add("Who", entry.Who);
            values.Add("Text", entry.Text);
            values.Add("Hash", entry.Hash);
            return values;
        }

        /// <summary>
        /// Save is void and reports problems only through RecordSettingChange, so a caller cannot
        /// tell whether the write happened. Only a successful write reaches the forwarding queue,
        /// and every early return skips it.
        /// </summary>
        public static void Save(Incident incident)
        {
            lock (syncRoot) {
                try {
                    Directory.CreateDirectory(StorageFolder);
                    string path = FilePath(incident.Id);
                    using (SettingsStore.NamedMutexLock mutex = SettingsStore.AcquireLock(MutexName, 10000))
                    {
                            // The mutex wait is bounded at 10 000 ms; on timeout nothing is
                            // written and the change exists only in memory.
                            if (!mutex.Acquired) { SettingsStore.RecordSettingChange("incident " + incident.Id + ": not saved - locked by another Quametix process"); return; }
                            if (File.Exists(path)) {
                                Incident onDisk = LoadIncident(path);
                                // An existing file that cannot be read is left untouched, so a
                                // damaged or oversized file is never replaced with this process's
                                // copy.
                                if (onDisk == null) {
                                    SettingsStore.RecordSettingChange("incident " + incident.Id + ": not saved - the file could not be read; nothing overwritten");
                                    return;
                                }
                                // MergeConcurrent changes the caller's incident in place, so after
                                // Save the caller holds the merged timeline.
                                MergeConcurrent(incident, onDisk);
                            }
                            string error;
                            if (!SettingsStore.TryWriteFile(path, ToJson(incident), out error)) {
                                SettingsStore.RecordSettingChange("incident " + incident.Id + ": not saved - " + error);
                                return;
                            }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from creating the folder, acquiring the lock, merging or
                    // serialising end up here and are only logged.
                    SettingsStore.RecordSettingChange("incident " + (incident != null ? incident.Id : "") + ": not saved - " + ex.Message);
                    return;
                }
                // Every save is queued for forwarding.
                IncidentForwarder.QueueIncidentFile(incident.Id);
            }
        }

        // Someone saved the incident since we read it. Merge: keep every entry
        // already on disk, then append ours that are not there, re-chained onto
        // the disk state.
        private static void MergeConcurrent(Incident incident, Incident onDisk)
        {
            // Entries are matched by hash. added counts disk entries this copy lacks, and if it is
            // zero the disk holds nothing new, so this copy (fields and timeline) is written as it
            // is. Only the timeline is merged: the non-timeline fields of this copy always win.
            HashSet<string> ourHashes = new HashSet<string>(incident.Timeline.Select(e => e.Hash));
            int added = onDisk.Timeline.Count(e => !ourHashes.Contains(e.Hash));
            if (added == 0) return;
            HashSet<string> diskHashes = new HashSet<string>(onDisk.Timeline.Select(e => e.Hash));
            // Worked example: this process loaded [A,B] and appended C, while another process
            // wrote [A,B,D]. Then ours is [C], the timeline becomes [A,B,D], and C is appended
            // with a new hash computed from D's hash, giving [A,B,D,C'].
            List<Incident.Entry> ours = incident.Timeline.Where(e => !diskHashes.Contains(e.Hash)).ToList();
            incident.Timeline = new List<Incident.Entry>(onDisk.Timeline);
            foreach (Incident.Entry entry in ours) {
                // Re-chaining gives the entry a new Hash on the same entry object, and each
                // appended entry chains onto the one added before it.
                entry.Hash = HashEntry(incident.Timeline.Count > 0 ? incident.Timeline[incident.Timeline.Count - 1].Hash : "", entry);
                incident.Timeline.Add(entry);
            }
            // The log line picks "entry" or "entries" from the count, e.g. "kept 1 timeline entry"
            // or "kept 3 timeline entries".
            SettingsStore.RecordSettingChange("incident " + incident.Id + ": kept " + added + " timeline entr" + (added == 1 ? "y" : "ies") + " that another Quametix process added meanwhile");
        }

        /// <summary>
        /// NextId uses the local year and scans only that year's files. OpenIncident calls it while
        /// holding the mutex, and the new incident's first Save follows inside that same block.
        /// </summary>
        private static string NextId()
        {
            int year = DateTime.Now.Year;
            int highest = 0;
            try {
                if (Directory.Exists(StorageFolder)) {
                    foreach (string path in Directory.GetFiles(StorageFolder, "INC-" + year + "-*.json")) {
                        int number;
                        // Substring(9) skips "INC-" plus the four-digit year and the dash. For
                        // example, INC-2024-0017 gives 17 and the next id is INC-2024-0018; names
                        // with a non-numeric rest are ignored.
                        if (int.TryParse(Path.GetFileNameWithoutExtension(path).Substring(9), out number) && number > highest) highest = number;
                    }
                }
            } catch { }
            // The number is padded to four digits; from 10000 on it simply grows longer.
            return "INC-" + year + "-" + (highest + 1).ToString("0000");
        }

        /// <summary>
        /// AddTimelineEntry changes only the in-memory incident; the caller must call Save to
        /// persist it.
        /// </summary>
        public static void AddTimelineEntry(Incident incident, string who, string text)
        {
            string previous = incident.Timeline.Count > 0 ? incident.Timeline[incident.Timeline.Count - 1].Hash : "";
            // The time is taken once and given DateTimeKind.Utc, and the stamp is built from that
            // same value, so Time, Stamp and hash all agree.
            DateTime now = new DateTime(DateTime.UtcNow.Ticks, DateTimeKind.Utc);
            Incident.Entry entry = new Incident.Entry {
                Time = now, Stamp = FormatStamp(now),
                Who = who ?? "", Text = text ?? ""
            };
            // Each hash covers the previous entry's hash, so every entry is bound to everything
            // before it; the first entry chains onto "".
            entry.Hash = HashEntry(previous, entry);
            incident.Timeline.Add(entry);
        }

        /// <summary>
        /// The hashed text is previous|stamp|who|text in UTF-8. Of the SHA-256 digest, the first 16
        /// hex characters (64 bits) are kept, in lowercase.
        /// </summary>
        private static string HashEntry(string previous, Incident.Entry entry)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    previous + "|" + (entry.Stamp.Length > 0 ? entry.Stamp : FormatStamp(entry.Time)) + "|" + entry.Who + "|" + entry.Text)))
                    .Replace("-", "").Substring(0, 16).ToLowerInvariant();
            }
        }

        /// <summary>
        /// VerifyTimeline recomputes the chain from "" in stored order and stops at the first
        /// mismatch, reporting a 1-based position; null means every entry matched. Editing entry
        /// 3's text, for example, fails at entry 3.
        /// </summary>
        public static string VerifyTimeline(Incident incident)
        {
            string previous = "";
            for (int index = 0; index < incident.Timeline.Count; index++) {
                Incident.Entry entry = incident.Timeline[index];
                if (HashEntry(previous, entry) != entry.Hash) return "entry " + (index + 1) + " (" + DateTimeConvert.ToLocal(entry.Time).ToString("yyyy-MM-dd HH:mm") + ") was changed after it was written";
                previous = entry.Hash;
            }
            return null;
        }

        // Writing a new incident is recorded in the history and notifies
        // listeners.
        public static Incident OpenIncident(string kind, string category, string title, string source, string who, string detail)
        {
            // The order is: lock, new id, first timeline entry, Save, history record, then the
            // Changed event. The incident is returned even when Save only logged a failure.
            lock (syncRoot) {
                using (SettingsStore.NamedMutexLock mutex = SettingsStore.AcquireLock(MutexName, 10000)) {
                    Incident incident = new Incident {
                        Id = NextId(), Kind = kind ?? "", Category = category ?? "", Title = title ?? "", Source = source ?? "",
                        Detected = DateTime.UtcNow, Classified = DateTime.MinValue,
                        InitialSent = DateTime.MinValue, IntermediateSent = DateTime.MinValue,
                        FinalSent = DateTime.MinValue, Closed = DateTime.MinValue
                    };
                    // The opening entry is the first link of the hash chain; any detail text is
                    // appended after a colon.
                    AddTimelineEntry(incident, who, "Incident opened" + (string.IsNullOrEmpty(detail) ? "" : ": " + detail));
                    Save(incident);
                    HistoryStore.Record("incident", null, 0, null, who, incident.Id + " " + incident.Title, incident.Category, false, 1);
                    // Copying the delegate to a local first avoids a race with a listener
                    // unsubscribing between the null check and the call.
                    Action<Incident> handler = Changed; if (handler != null) { try { handler(incident); } catch { } }
                    return incident;
                }
            }
        }

        // Quametix events that are incident-relevant: event tag -> kind,
        // category, title. Every kind is deduplicated against an open incident
        // of the same kind.
        private static readonly Dictionary<string, string[]> eventKinds = new Dictionary<string, string[]> {
            { "underattack", new[] { "attack", "Cyber attack", "Password attack from many addresses (Under Attack mode)" } },
            { "tamper", new[] { "tamper", "Unauthorised change", "Firewall changed outside Quametix" } },
            { "service", new[] { "service", "Security control unavailable", "Quametix protection service stopped unexpectedly" } },
            { "audit", new[] { "audit", "Security logging interrupted", "Security log full / auditing switched off" } },
            { "quarantine", new[] { "outbound", "Cyber attack", "Suspicious outbound traffic: program quarantined (automatic protection)" } },
            { "clickfix", new[] { "clickfix", "Cyber attack", "Pasted / document-started command stopped (ClickFix protection)" } },
            { "uninstall", new[] { "uninstall", "Security control unavailable", "Quametix removed / removal attempt / uninstall protection changed" } },
            { "lockdown", new[] { "outbound", "Cyber attack", "Suspicious outbound traffic: outbound lockdown (automatic protection)" } },
            { "watch", new[] { "access", "Unauthorised access", "Suspicious remote session on a watched port" } },
            { "unlock", new[] { "access", "Unauthorised access", "Unusual device unlock (device approval)" } }
        };

        /// <summary>
        /// Events are ignored when the tag is unknown, when logging is off or when the "server"
        /// licence feature is missing. A null text fails inside the try and is swallowed like any
        /// other error.
        /// </summary>
        public static void OnSystemEvent(string tag, string text)
        {
            try {
                string[] kind;
                if (!eventKinds.TryGetValue(tag ?? "", out kind) || !LoggingEnabled || !LicenseManager.HasFeature("server")) return;

                // Automatic protection ending its own condition is recorded on
                // the open incident of that kind.
                if (tag == "underattack" && text.StartsWith("Under Attack mode OFF")) { AppendToOpen(kind[0], text, false); return; }
                // "OFF" messages are appended to an open incident of the same kind, with no
                // "Repeated:" prefix and no age limit; if none is open, nothing happens.
                if (tag == "lockdown" && text.StartsWith("Outbound lockdown OFF")) { AppendToOpen(kind[0], text, false); return; }
                // Only a genuine stop / restart of the service counts here.
                if (tag == "service" && text.IndexOf("restarted after", StringComparison.OrdinalIgnoreCase) < 0
                    && text.IndexOf("stopped", StringComparison.OrdinalIgnoreCase) < 0) return;

                // A matching open incident with activity in the last 24 h gets a "Repeated:"
                // entry; otherwise a new incident is opened. Tags that share a kind (quarantine
                // and lockdown, watch and unlock) are deduplicated against each other. For
                // example, a second tamper event 8 h after the last entry is appended, but one
                // after 30 h opens a new incident.
                if (AppendToOpen(kind[0], text, true)) return;
                OpenIncident(kind[0], kind[1], kind[2], "Quametix on " + Environment.MachineName, "Quametix", text);
            } catch { }
        }

        private static bool AppendToOpen(string kind, string text, bool repeated)
        {
            lock (syncRoot) {
                // LoadAll sorts newest first, so the most recently detected match wins. Any status
                // other than "closed" counts as open here, and repeated=false drops the
                // quiet-window condition.
                Incident incident = LoadAll().FirstOrDefault(i => i.Kind == kind && i.Status != "closed" && (!repeated || (DateTime.UtcNow - LastActivity(i)).TotalHours < QuietHours));
                if (incident == null) return false;
                AddTimelineEntry(incident, "Quametix", repeated ? "Repeated: " + text : text);
                Save(incident);
                Action<Incident> handler = Changed; if (handler != null) { try { handler(incident); } catch { } }
                return true;
            }
        }

        /// <summary>
        /// LastActivity is the time of the last entry in list order, or Detected when the timeline
        /// is empty.
        /// </summary>
        internal static DateTime LastActivity(Incident incident)
        {
            return incident.Timeline.Count > 0 ? incident.Timeline[incident.Timeline.Count - 1].Time : incident.Detected;
        }

        // ------------------------------------------------------------------
        // Auto-close of minor automatic incidents.
        // A minor incident is closed by Quametix itself after the condition
        // has been gone for 24 hours AND untouched: no person has entered it,
        // classified it, filled responsible/impact/cause/measures or closed
        // it. Every automatic close is a timeline entry with who=Quametix, so
        // the closure is auditable and a person can always re-open / revise.
        // The sweep first runs two minutes after start, then every ten minutes.

        public static bool AutoCloseOn {
            // Sweep reads this setting on every run, so switching it off takes effect at the next
            // tick without stopping the timer.
            get { return ProtectionSettings.GetInt("IncidentAutoClose", 1) == 1; }
            set { ProtectionSettings.SetInt("IncidentAutoClose", value ? 1 : 0); }
        }

        /// <summary>
        /// Only these kinds are candidates. "tamper" is included so the preview can list it with
        /// its reason, even though CanAutoClose never closes it.
        /// </summary>
        private static readonly string[] autoCloseKinds = { "attack", "tamper", "service", "audit" };
        /// <summary>
        /// The static reference keeps the timer reachable; an unreferenced System.Threading.Timer
        /// can be garbage-collected and stop firing.
        /// </summary>
        private static System.Threading.Timer autoCloseTimer;
        /// <summary>
        /// sweepRunning is 1 while a sweep runs and 0 otherwise, and it is only changed through
        /// Interlocked.Exchange.
        /// </summary>
        private static int sweepRunning;
        private static Action<string> autoCloseLog = IgnoreLog;
        /// <summary>
        /// attackOffObservedAt is the first capture in this process that saw Under Attack mode off.
        /// It is reset to MinValue whenever the mode is seen on, and starts again after a restart.
        /// </summary>
        private static DateTime attackOffObservedAt = DateTime.MinValue;

        /// <summary>
        /// The timer first fires after 120 000 ms (two minutes) and then every 600 000 ms (ten
        /// minutes). A second call replaces only the log callback, not the timer.
        /// </summary>
        public static void StartAutoClose(Action<string> log) { autoCloseLog = log ?? IgnoreLog; if (autoCloseTimer == null) autoCloseTimer = new System.Threading.Timer(OnTimer, null, 120000, 600000); }

        // Snapshot of the conditions under which an incident may be closed
        // automatically. Built once per sweep (and per preview), never per
        // incident.
        //  - Service: the protection service is running now.
        //  - Audit: security auditing is on and the Security log is not halted;
        //    null when that cannot be read.
        //  - Attack: Under Attack mode is on now, or since when it is known to
        //    be off (the recorded end of the mode, else the first sweep that
        //    saw it off).
        internal sealed class AutoCloseContext
        {
            /// <summary>
            /// CheckedAt is the UTC reference time for every quiet-period calculation in that
            /// sweep.
            /// </summary>
            public DateTime CheckedAt;
            /// <summary>
            /// ServiceRunning stays false if the status query throws, which keeps service incidents
            /// open.
            /// </summary>
            public bool ServiceRunning;
            /// <summary>
            /// AuditEnabled is null when the audit state is unknown, which blocks audit closes.
            /// </summary>
            public bool? AuditEnabled;
            public bool UnderAttackNow;
            /// <summary>
            /// AttackOffSince stays MinValue while the mode is on.
            /// </summary>
            public DateTime AttackOffSince;   // since when Under Attack mode is known to be OFF
        }

        /// <summary>
        /// Each probe has its own try, so one failing check does not stop the others. Every call,
        /// including the one for the preview, also updates attackOffObservedAt.
        /// </summary>
        internal static AutoCloseContext CaptureState()
        {
            AutoCloseContext state = new AutoCloseContext { CheckedAt = DateTime.UtcNow };
            try { state.ServiceRunning = PipeClient.GetServiceStatus() == ServiceControllerStatus.Running; } catch { }
            try {
                List<string> missing = FirewallLog.AuditMissing();
                bool halted;
                FirewallLog.SecurityLogStatus(out halted);
                // Auditing counts as on only when no setting is missing and the Security log is
                // not halted. A null list from AuditMissing means the state is unknown.
                state.AuditEnabled = missing != null ? (bool?)(missing.Count == 0 && !halted) : null;
            } catch { state.AuditEnabled = null; }
            try {
                state.UnderAttackNow = UnderAttackMode.Active;
                if (state.UnderAttackNow) attackOffObservedAt = DateTime.MinValue;
                else {
                    if (attackOffObservedAt == DateTime.MinValue) attackOffObservedAt = state.CheckedAt;
                    DateTime until = ParseStamp(ProtectionSettings.GetString("UnderAttackUntil", "0"));
                    // The recorded end time from the setting is used only if it is set, not in the
                    // future and earlier than the first observation. For example, first seen off
                    // at 12:00 with a recorded end of 09:00 gives 09:00; a recorded end of 13:00
                    // gives 12:00.
                    state.AttackOffSince = until > DateTime.MinValue && until <= state.CheckedAt && until < attackOffObservedAt ? until : attackOffObservedAt;
                }
            } catch { state.UnderAttackNow = true; }
            return state;
        }

        private static void Sweep()
        {
            // Exchange returns the old value, so a 1 means a sweep is already running (timer
            // callbacks can overlap) and this tick is skipped.
            if (Interlocked.Exchange(ref sweepRunning, 1) == 1) return;   // one sweep at a time
            try {
                if (!AutoCloseOn) return;
                // Only incidents whose status is exactly "open" are candidates.
                List<Incident> candidates = LoadAll().Where(i => i.Status == "open" && autoCloseKinds.Contains(i.Kind)).ToList();
                if (candidates.Count == 0) return;
                // The snapshot is taken only when there is a candidate, and once for all of them.
                AutoCloseContext state = CaptureState();
                string reason, rootCause;
                // The decision is made on the copy loaded above. CloseIfUnchanged reloads the file
                // and closes only if the incident is still open with the same number of entries.
                foreach (Incident incident in candidates)
                    if (CanAutoClose(incident, state, out reason, out rootCause) && CloseIfUnchanged(incident.Id, incident.Timeline.Count, reason, rootCause))
                        autoCloseLog("incident " + incident.Id + " closed automatically: " + reason);
            } catch (Exception ex) { autoCloseLog("incident auto-close: " + ex.Message); }
            finally { Interlocked.Exchange(ref sweepRunning, 0); }
        }

        private static string FormatMinute(DateTime time)
        {
            // FormatMinute gives local time to the minute and is used in reason texts.
            return DateTimeConvert.ToLocal(time).ToString("yyyy-MM-dd HH:mm");
        }

        // The decision, pure: reads the incident and the snapshot. Shared with
        // the preview / explanation shown in the console.
        internal static bool CanAutoClose(Incident incident, AutoCloseContext state, out string reason, out string rootCause)
        {
            // Checks run in a fixed order and the first failing one sets the reason. reason is set
            // on every path, and rootCause is non-empty only when the result is true.
            rootCause = "";
            if (incident.Status != "open") { reason = "status is '" + incident.Status + "'"; return false; }
            if (!autoCloseKinds.Contains(incident.Kind)) { reason = "not opened automatically by Quametix (kind '" + incident.Kind + "')"; return false; }
            if (incident.Kind == "tamper") { reason = "needs review - an unauthorised firewall change is never closed automatically"; return false; }
            if (incident.IsMajor) { reason = "major incident - closed only by a person"; return false; }

            // Any entry not written as "Quametix" counts as work by a person.
            Incident.Entry personEntry = incident.Timeline.FirstOrDefault(e => e.Who != "Quametix");
            // Any Who that is not exactly "Quametix", including an empty one, counts as a person
            // and blocks closing.
            if (personEntry != null) {
                reason = "a person has worked on it (entry by " + personEntry.Who + " " + FormatMinute(personEntry.Time) + ")";
                return false;
            }
            // Any text in these four fields counts as human work, whatever its content.
            if (incident.Owner.Length > 0 || incident.RootCause.Length > 0 || incident.Measures.Length > 0 || incident.Impact.Length > 0) {
                reason = "a person has filled in responsible / impact / root cause / measures";
                return false;
            }
            // A set Classified time blocks closing, since classification is treated as work by a
            // person.
            if (incident.Classified != DateTime.MinValue) { reason = "classified by a person " + FormatMinute(incident.Classified); return false; }

            DateTime last = LastActivity(incident);
            TimeSpan quiet = state.CheckedAt - last;
            // Example: last entry at 08:00, check at 07:59 the next day, which is 23.98 h and
            // shown as "quiet for 23 h", so the incident stays open. Math.Max keeps the shown
            // value at 0 if the last entry lies in the future.
            if (quiet.TotalHours < QuietHours) {
                reason = "last entry " + FormatMinute(last) + " - quiet for " + Math.Max(0, (int)quiet.TotalHours) + " h, needs " + QuietHours + " h";
                return false;
            }
            // The since text is shared by the three positive reasons below.
            string since = " since " + FormatMinute(last) + " (" + (int)quiet.TotalHours + " h)";

            switch (incident.Kind) {
                case "service":
                    // Only the current state matters here; a running service after the 24-hour
                    // quiet period is enough to close.
                    if (!state.ServiceRunning) { reason = "the protection service is not running now"; return false; }
                    reason = "the protection service has run without interruption" + since;
                    rootCause = "Automatic: protection service stopped, running again";
                    return true;
                case "audit":
                    // An unknown audit state blocks closing, the same as auditing being off.
                    if (!state.AuditEnabled.HasValue) { reason = "the audit settings cannot be read now"; return false; }
                    if (!state.AuditEnabled.Value) { reason = "security auditing is still off (or the Security log is halted)"; return false; }
                    reason = "security auditing is on again and was not interrupted again" + since;
                    rootCause = "Automatic: security logging interrupted, on again";
                    return true;
                case "attack":
                    // Both markers are found with a case-sensitive search and compared by
                    // position. An OFF entry counts only if it comes after the last ON entry.
                    // Example: [ON at index 0, OFF at index 1] gives offIndex 1 > onIndex 0, so
                    // the mode counts as ended.
                    if (state.UnderAttackNow) { reason = "Under Attack mode is on now"; return false; }
                    int offIndex = incident.Timeline.FindLastIndex(e => e.Text.IndexOf("Under Attack mode OFF", StringComparison.Ordinal) >= 0);
                    int onIndex = incident.Timeline.FindLastIndex(e => e.Text.IndexOf("UNDER ATTACK mode ON", StringComparison.Ordinal) >= 0);
                    Incident.Entry offEntry = offIndex >= 0 && offIndex > onIndex ? incident.Timeline[offIndex] : null;
                    // With no such OFF entry, the snapshot must show the mode off for at least 24
                    // h. Example: off since 12:00 yesterday and checked at 13:00 today is 25 h, so
                    // the incident may close.
                    if (offEntry == null && (state.AttackOffSince == DateTime.MinValue || (state.CheckedAt - state.AttackOffSince).TotalHours < QuietHours)) {
                        reason = "no 'Under Attack mode OFF' entry after the last 'ON' and the mode is known to be off only since "
                            + (state.AttackOffSince > DateTime.MinValue ? FormatMinute(state.AttackOffSince) : "-") + " (needs 24 h)";
                        return false;
                    }
                    reason = "Under Attack mode ended " + (offEntry != null ? FormatMinute(offEntry.Time) : "(off for at least 24 h)") + " and no new attack entry" + since;
                    rootCause = "Automatic: password attack, Under Attack mode ended";
                    return true;
                // The default case is reached only if autoCloseKinds gains a kind that has no case
                // here.
                default:
                    reason = "unknown kind";
                    return false;
            }
        }

        // Close an incident found by the file sweep, but only while it is still
        // exactly as the sweep saw it (same timeline length, still open). A
        // person who clicked in the meantime invalidates the sweep's decision.
        private static bool CloseIfUnchanged(string id, int entryCount, string reason, string rootCause)
        {
            // The incident is reloaded under syncRoot. A status change or any new entry since the
            // sweep loaded it cancels the close.
            lock (syncRoot) {
                Incident incident = LoadById(id);
                if (incident == null || incident.Status != "open" || incident.Timeline.Count != entryCount) return false;
                // The closing note is added before the status changes, so the closure appears in
                // the hash chain.
                AddTimelineEntry(incident, "Quametix", AutoCloseNote + reason);
                incident.Status = "closed";
                incident.Closed = DateTime.UtcNow;
                // A root cause a person already entered is kept; the automatic text fills only an
                // empty one.
                if (incident.RootCause.Length == 0) incident.RootCause = rootCause;
                // Save still merges entries another process wrote between the reload and the
                // write.
                Save(incident);
                HistoryStore.Record("incident", null, 0, null, "Quametix", incident.Id + " closed automatically: " + reason, incident.Category, false, 0);
                Action<Incident> handler = Changed; if (handler != null) { try { handler(incident); } catch { } }
                return true;
            }
        }

        // Preview for the console's auto-close output: which open incidents
        // would the next sweep close, which stay, and why.
        internal static List<string> ReviewFolder(string folder, AutoCloseContext state)
        {
            // The preview takes any folder, reads only and closes nothing, and does not check
            // AutoCloseOn. Unreadable files are listed instead of skipped.
            List<string> lines = new List<string>();
            string[] files = Directory.GetFiles(folder, "INC-*.json");
            // An ordinal sort of the zero-padded names lists incidents by year, then by number.
            foreach (string path in files.OrderBy(p => p, StringComparer.Ordinal)) {
                Incident incident = LoadIncident(path);
                if (incident == null) { lines.Add(Path.GetFileName(path) + ": unreadable"); continue; }
                string reason, rootCause;
                bool wouldClose = CanAutoClose(incident, state, out reason, out rootCause);
                // Each line falls into one of three outcomes: would close, "not considered" for
                // incidents that are not open, or "stays open" for open ones that fail a check.
                lines.Add(incident.Id + " (" + incident.Kind + ", " + incident.StatusText + ", " + FormatMinute(incident.Detected) + " \"" + incident.Title + "\"): "
                    + (wouldClose ? "WOULD CLOSE: " + reason + " | root cause: " + rootCause : incident.Status != "open" ? "not considered: " + reason : "stays open: " + reason));
            }
            return lines;
        }

        // All incidents as a CSV table, oldest first.
        public static string ExportTable()
        {
            // The 14 header columns must stay in the same order as the row cells below.
            CsvWriter csv = new CsvWriter().AddRow(new object[] { "Id", "Detected", "Title", "Category", "Status", "Major", "Classified", "Initial sent", "Intermediate sent", "Final sent", "Closed", "Responsible", "Root cause", "Measures" });
            Func<DateTime, object> cell = CsvTime;
            // The CSV is sorted oldest first, the reverse of LoadAll's order.
            foreach (Incident incident in LoadAll().OrderBy(i => i.Detected))
                csv.AddRow(new object[] { incident.Id, cell(incident.Detected), incident.Title, incident.Category, incident.StatusText, incident.IsMajor ? "yes" : "no",
                    cell(incident.Classified), cell(incident.InitialSent), cell(incident.IntermediateSent),
                    cell(incident.FinalSent), cell(incident.Closed), incident.Owner, incident.RootCause, incident.Measures });
            return csv.ToString();
        }

        // Local time to the second, or an empty cell when not set.
        private static object CsvTime(DateTime time)
        {
            // An unset time becomes a null cell, which stays empty in the table.
            if (time <= DateTime.MinValue) return null;
            DateTime local = DateTimeConvert.ToLocal(time);
            // Ticks are cut to whole seconds; for example, 12:34:56.789 local becomes 12:34:56.
            return new DateTime(local.Ticks - local.Ticks % TimeSpan.TicksPerSecond);
        }

        // One incident: its own report; several: one document, a page per incident.
        public static string BuildReport(IList<Incident> incidents)
        {
            // At least one incident is required: an empty list reaches incidents[0] and throws.
            // With more than one, the head of the first report is reused and each body is joined
            // in.
            if (incidents.Count == 1) return BuildHtmlReport(incidents[0]);
            incidents = incidents.OrderBy(i => i.Detected).ThenBy(i => i.Id, StringComparer.Ordinal).ToList();
            string first = BuildHtmlReport(incidents[0]);
            // The + 6 is the length of "<body>", so the copied head ends just after that tag.
            int bodyStart = first.IndexOf("<body>", StringComparison.Ordinal);
            StringBuilder html = new StringBuilder(first.Substring(0, bodyStart + 6));
            html.Append("<p class='muted'>" + incidents.Count + " incidents - computer " + WebUtility.HtmlEncode(Environment.MachineName)
                + " - created " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "</p>");
            for (int index = 0; index < incidents.Count; index++) {
                string report = BuildHtmlReport(incidents[index]);
                // Each report contributes only what lies between its <body> and its last </body>;
                // a divider that forces a page break comes before every report but the first.
                int start = report.IndexOf("<body>", StringComparison.Ordinal) + 6;
                int end = report.LastIndexOf("</body>", StringComparison.Ordinal);
                if (index > 0) html.Append("<div style='page-break-before:always;border-top:3px solid #ccd;margin-top:40px;padding-top:10px'></div>");
                html.Append(report.Substring(start, end - start));
            }
            return html.Append("</body></html>").ToString();
        }

        // Per-incident report holding the information for the notification
        // under Regulation (EU) 2022/2554 (DORA).
        public static string BuildHtmlReport(Incident incident)
        {
            // The helpers are bound to short local delegates to keep the table rows compact.
            Func<string, string> html = Html;
            Func<DateTime, string> time = ReportTime;
            Func<bool, string> yesNo = YesNo;
            // Integrity is checked before the report is built, and the result is printed under the
            // timeline.
            string integrity = VerifyTimeline(incident);
            StringBuilder report = new StringBuilder();
            // Styles are inline, so the report is a single self-contained HTML string.
            report.Append("<!doctype html><html><head><meta charset='utf-8'><title>" + html(incident.Id) + " - ICT incident report</title>"
                + "<style>body{font-family:Segoe UI,Arial,sans-serif;max-width:900px;margin:30px auto;color:#1b2430}"
                + "h1{font-size:22px}h2{font-size:16px;border-bottom:1px solid #ccd;padding-bottom:4px;margin-top:26px}"
                + "table{border-collapse:collapse;width:100%}td,th{border:1px solid #ccd;padding:6px 8px;text-align:left;vertical-align:top;font-size:13px}"
                + "th{background:#eef2f8;width:34%}.muted{color:#667;font-size:12px}</style></head><body>");
            report.Append("<h1>ICT-related incident report &ndash; " + html(incident.Id) + "</h1>"
                + "<p class='muted'>Record under Regulation (EU) 2022/2554 (DORA), Art. 17. Prepared with Quametix on "
                + html(Environment.MachineName) + ", " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ". For the notification to the competent authority use its official template; this report holds the information for it.</p>");

            report.Append("<h2>1. Incident</h2><table>");
            string[][] rows = {
                new [] { "Title", incident.Title }, new [] { "Category", incident.Category }, new [] { "Detected", time(incident.Detected) },
                new [] { "Source", incident.Source }, new [] { "Status", incident.StatusText }, new [] { "Responsible", incident.Owner }
            };
            // Labels are literal text and go in unencoded; every value passes through Html.
            foreach (string[] row in rows) report.Append("<tr><th>" + row[0] + "</th><td>" + html(row[1]) + "</td></tr>");

            report.Append("</table><h2>2. Classification (DORA criteria)</h2><table>");
            rows = new [] {
                new [] { "Critical or important functions / services affected", yesNo(incident.CriticalServices) },
                new [] { "Malicious unauthorised access that may lead to data losses", yesNo(incident.MaliciousAccess) },
                new [] { "Clients, financial counterparts or transactions affected (above threshold)", yesNo(incident.Clients) },
                new [] { "Reputational impact", yesNo(incident.Reputation) },
                new [] { "Duration / service downtime above threshold", yesNo(incident.Duration) },
                new [] { "Geographical spread (two or more Member States)", yesNo(incident.Spread) },
                new [] { "Data losses (availability, authenticity, integrity, confidentiality)", yesNo(incident.DataLoss) },
                new [] { "Economic impact above threshold", yesNo(incident.Economic) },
                new [] { "Classified", time(incident.Classified) },
                new [] { "Major incident", (incident.IsMajor ? "YES" : "no") + (incident.MajorDecided ? " (decided)" : " (suggested by the criteria)") }
            };
            foreach (string[] row in rows) report.Append("<tr><th>" + row[0] + "</th><td>" + html(row[1]) + "</td></tr>");

            report.Append("</table><h2>3. Reporting</h2><table>");
            rows = new [] {
                new [] { "Initial notification", time(incident.InitialSent) + (incident.IsMajor && incident.InitialSent == DateTime.MinValue ? " (due " + time(incident.InitialDue) + ")" : "") },
                new [] { "Intermediate report", time(incident.IntermediateSent) + (incident.IsMajor && incident.IntermediateSent == DateTime.MinValue ? " (due " + time(incident.IntermediateDue) + ")" : "") },
                new [] { "Final report", time(incident.FinalSent) + (incident.IsMajor && incident.FinalSent == DateTime.MinValue ? " (due " + DateTimeConvert.ToLocal(incident.FinalDue).ToString("yyyy-MM-dd") + ")" : "") }
            };
            foreach (string[] row in rows) report.Append("<tr><th>" + row[0] + "</th><td>" + html(row[1]) + "</td></tr>");

            // Closed goes in without encoding because ReportTime only returns a formatted date or
            // "-".
            report.Append("</table><h2>4. Impact, root cause, measures</h2><table>"
                + "<tr><th>Impact</th><td>" + html(incident.Impact) + "</td></tr>"
                + "<tr><th>Root cause</th><td>" + html(incident.RootCause) + "</td></tr>"
                + "<tr><th>Measures taken / planned</th><td>" + html(incident.Measures) + "</td></tr>"
                + "<tr><th>Closed</th><td>" + time(incident.Closed) + "</td></tr></table>");

            report.Append("<h2>5. Timeline</h2><table><tr><th style='width:18%'>Time</th><th style='width:14%'>By</th><th>Entry</th><th style='width:16%'>Hash</th></tr>");
            // Entries appear in stored order, the order the hash chain covers, with times to the
            // second.
            foreach (Incident.Entry entry in incident.Timeline)
                report.Append("<tr><td>" + DateTimeConvert.ToLocal(entry.Time).ToString("yyyy-MM-dd HH:mm:ss") + "</td><td>" + html(entry.Who) + "</td><td>" + html(entry.Text) + "</td>"
                    + "<td style='font-family:Consolas,monospace'>" + html(entry.Hash) + "</td></tr>");
            // A broken chain shows the first changed entry, as found by VerifyTimeline.
            report.Append("</table><p class='muted'>Timeline integrity: "
                + (integrity == null ? "intact (hash chain verified)" : "CHANGED - " + html(integrity))
                + "</p></body></html>");
            return report.ToString();
        }

        // --- small HTML helpers for the reports ---
        private static string Html(string text)
        {
            // Encoding comes first so the inserted <br> tags stay markup; null becomes "".
            return WebUtility.HtmlEncode(text ?? "").Replace("\n", "<br>");
        }

        private static string ReportTime(DateTime time)
        {
            // Unset times show as "-".
            return time > DateTime.MinValue ? DateTimeConvert.ToLocal(time).ToString("yyyy-MM-dd HH:mm") : "-";
        }

        private static string YesNo(bool value)
        {
            // YesNo is used for the classification criteria rows.
            return value ? "yes" : "no";
        }

        /// <summary>
        /// IgnoreLog is the no-op default log used until StartAutoClose supplies a real one.
        /// </summary>
        private static void IgnoreLog(string message) { }

        /// <summary>
        /// OnTimer runs on a thread-pool thread; Sweep catches its own exceptions, so a failed
        /// sweep does not stop the timer.
        /// </summary>
        private static void OnTimer(object state) { Sweep(); }
    }
}
