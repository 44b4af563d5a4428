using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using App.Controls;

namespace Firewall {
    internal static class ProtectionSettings {

        public const String DefaultTrapPorts = "21,22,23,135,137,138,139,161,445,1433,1434,1521,2323,2375,3306,5432,5900,5985,5986,6379,9200,11211,27017";
        public const Int32 DefaultWebFailures = 20;
        public const Int32 DefaultScanGapSec = 60;
        public const Int32 DefaultKnockDayAttempts = 50;

        private static Boolean loaded, recoveryAttempted;

        /// <summary>
        /// If the lock is busy, the file is reported as existing rather than blocking or guessing
        /// that it is absent.
        /// </summary>
        public static Boolean Exists
        { get { lock (sync) using (SettingsStore.NamedMutexLock fileLock = SettingsStore.AcquireLock(lockName, 2000))
            { if (!fileLock.Acquired) return true; RecoverFile(); return File.Exists(filePath); } } }

        public static Boolean AutoBanScans      { get { return GetInt("AutoBanScans", 1) != 0; } set { SetInt("AutoBanScans", value ? 1 : 0); } }
        /// <summary>
        /// Clamping on both read and write means a hand-edited out-of-range value is corrected when
        /// read, without rewriting the file.
        /// </summary>
        public static Int32   ScanPorts         { get { return Clamp(GetInt("ScanPorts", 10), 2, 1000); } set { SetInt("ScanPorts", Clamp(value, 2, 1000)); } }
        public static Int32   ScanGapSec        { get { return Clamp(GetInt("ScanGapSec", 60), 1, 3600); } set { SetInt("ScanGapSec", Clamp(value, 1, 3600)); } }
        public static Boolean LoginBan          { get { return GetInt("LoginBan", 1) != 0; } set { SetInt("LoginBan", value ? 1 : 0); } }
        public static Int32   LoginFailures     { get { return Clamp(GetInt("LoginFailures", 5), 1, 100); } set { SetInt("LoginFailures", Clamp(value, 1, 100)); } }
        public static Boolean LoginIpsec        { get { return GetInt("LoginIpsec", 0) != 0; } set { SetInt("LoginIpsec", value ? 1 : 0); } }
        public static Boolean LoginBanLanGuess  { get { return GetInt("LoginBanLanGuess", 1) != 0; } set { SetInt("LoginBanLanGuess", value ? 1 : 0); } }
        public static Boolean LoginBanLan       { get { return GetInt("LoginBanLan", 0) != 0; } set { SetInt("LoginBanLan", value ? 1 : 0); } }
        public static Int32   LoginWindowHours  { get { return Clamp(GetInt("LoginWindowHours", 24), 1, 168); } set { SetInt("LoginWindowHours", Clamp(value, 1, 168)); } }
        public static Boolean RateBan           { get { return GetInt("RateBan", 1) != 0; } set { SetInt("RateBan", value ? 1 : 0); } }
        public static Int32   RateLimit         { get { return Clamp(GetInt("RateLimit", 300), 30, 100000); } set { SetInt("RateLimit", Clamp(value, 30, 100000)); } }
        public static Boolean WebBan            { get { return GetInt("WebBan", 1) != 0; } set { SetInt("WebBan", value ? 1 : 0); } }
        public static Int32   WebFailures       { get { return Clamp(GetInt("WebFailures", 20), 3, 10000); } set { SetInt("WebFailures", Clamp(value, 3, 10000)); } }
        public static Int32   WebWindowMin      { get { return Clamp(GetInt("WebWindowMin", 10), 1, 1440); } set { SetInt("WebWindowMin", Clamp(value, 1, 1440)); } }
        public static Boolean WebSignatures     { get { return GetInt("WebSignatures", 1) != 0; } set { SetInt("WebSignatures", value ? 1 : 0); } }
        public static String  WebLogs           { get { return GetString("WebLogs", ""); } set { SetString("WebLogs", value ?? ""); } }
        // The newsletter address: a new one is held in memory until Save writes it, so an
        // address the server did not confirm is never kept.
        private static String newsletterEmail;
        public static String  NewsletterEmail   { get { return newsletterEmail ?? GetString("NewsletterEmail", ""); } set { newsletterEmail = value; } }
        // Writes the values held in memory to the file; throws with lastError when that fails.
        public static void Save() { String email = newsletterEmail; if (email != null && !SetString("NewsletterEmail", email)) throw new IOException(lastError); }

        public static Boolean TrapBan { get { return GetInt("TrapBan", 1) != 0; } set { SetInt("TrapBan", value ? 1 : 0); } }
        // Absent means the default list, empty means none. Comma separated.
        public static String TrapPorts { get { RefreshIfChanged(); lock (sync) { String value; return cache.TryGetValue("TrapPorts", out value) ? value : DefaultTrapPorts; } } set { SetString("TrapPorts", value); } }
        public static HashSet<Int32> TrapPortSet { get { return ParsePortList(TrapPorts); } }

        public static Boolean KnockBan { get { return GetInt("KnockBan", KnockDefaultOn ? 1 : 0) != 0; } set { SetInt("KnockBan", value ? 1 : 0); } }
        public static Int32   KnockAttempts     { get { return Clamp(GetInt("KnockAttempts", 20), 3, 100000); } set { SetInt("KnockAttempts", Clamp(value, 3, 100000)); } }
        public static Int32   KnockWindowMin    { get { return Clamp(GetInt("KnockWindowMin", 60), 1, 1440); } set { SetInt("KnockWindowMin", Clamp(value, 1, 1440)); } }
        /// <summary>
        /// Zero or a negative value is stored and read as 0, which means off. Any other value is
        /// clamped to 3..100000. For example, 2 becomes 3.
        /// </summary>
        public static Int32   KnockDayAttempts  { get { Int32 value = GetInt("KnockDayAttempts", 50); return value <= 0 ? 0 : Clamp(value, 3, 100000); } set { SetInt("KnockDayAttempts", value <= 0 ? 0 : Clamp(value, 3, 100000)); } }

        public static Boolean KnockDefaultOn { get { return true; } }

        // Parses a comma-separated list of ports and "a-b" ranges (up to 5000 ports),
        // ignoring junk.
        public static HashSet<Int32> ParsePortList(String text)
        {
            HashSet<Int32> ports = new HashSet<Int32>();
            String part; Int32 from, to, dash, port;
            // Spaces and semicolons separate entries as well as commas. For example, "80;443 8080"
            // gives three ports.
            foreach (String entry in (text ?? "").Split(new Char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                part = entry; dash = part.IndexOf('-');
                // dash > 0 means a leading minus sign, as in "-5", is not read as a range. A
                // reversed range such as "90-80" adds nothing.
                if (dash > 0 && Int32.TryParse(part.Substring(0, dash), out from) && Int32.TryParse(part.Substring(dash + 1), out to))
                { for (port = Math.Max(1, from); port <= Math.Min(65535, to) && ports.Count < 5000; port++) ports.Add(port); }
                else if (Int32.TryParse(part, out from) && from > 0 && from <= 65535) ports.Add(from);
            }
            return ports;
        }

        // How long a ban lasts, in hours; 0 means never.
        public static Int32 AutoBanHours { get { Int32 hours = GetInt("AutoBanHours", 168); return Array.IndexOf(AllowedAutoBanHours, hours) >= 0 ? hours : 168; } set { SetInt("AutoBanHours", value); } }
        public static String DescribeHours(Int32 hours) { switch (hours) { case 0: return "Never"; case 1: return "1 hour"; case 24: return "1 day"; case 168: return "1 week"; case 720: return "1 month"; default: return hours + " hours"; } }

        // Typed reads for anything that shares this file.
        public static String GetString(String key, String fallback) { RefreshIfChanged(); lock (sync) { String value; return cache.TryGetValue(key, out value) ? value : fallback; } }
        public static Int32 GetInt(String key, Int32 fallback) { RefreshIfChanged(); lock (sync) { String text; Int32 value; return cache.TryGetValue(key, out text) && Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback; } }
        // A copy of every value stored under the given prefix (case-insensitive keys).
        public static Dictionary<String, String> GetEntriesWithPrefix(String prefix) { RefreshIfChanged(); Dictionary<String, String> result = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase); lock (sync) foreach (KeyValuePair<String, String> entry in cache) if (entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) result[entry.Key] = entry.Value; return result; }

        // Differential writes. They save only what the caller changed, against a snapshot
        // taken fresh under the cross-process lock, so concurrent writers do not erase
        // each other's keys. The new file holds what is on disk plus the caller's keys
        // (`remove` drops a key). Returns false - writing nothing - when the file cannot
        // be read or written or the lock cannot be taken (lastError then says why).
        public static Boolean ReloadKey(String key) { return ApplyChanges(null, new String[] { key }); }
        public static Boolean SetInt(String key, Int32 value) { return SetString(key, value.ToString(CultureInfo.InvariantCulture)); }
        /// <summary>
        /// A new dictionary per call means each SetString is its own locked read, merge and write.
        /// Use SaveChanges to batch several keys into one write.
        /// </summary>
        public static Boolean SetString(String key, String value) { Dictionary<String, String> values = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase); values[key] = value; return ApplyChanges(values, null); }
        public static Boolean SaveChanges(IDictionary<String, String> values, IEnumerable<String> remove) { return ApplyChanges(values, remove); }
        /// <summary>
        /// Line breaks are replaced because each value must fit on one key=value line. A newline
        /// would otherwise start a new entry when the file is parsed.
        /// </summary>
        private static String OneLine(String value) { return (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }   // one line per value
        private static Boolean ApplyChanges(IDictionary<String, String> values, IEnumerable<String> remove)
        {
            // Removals match keys case-insensitively, like every other dictionary in this class.
            HashSet<String> removeSet = new HashSet<String>(remove ?? (IEnumerable<String>)new String[0], StringComparer.OrdinalIgnoreCase);
            List<String> changes = new List<String>();
            lock (sync) using (SettingsStore.NamedMutexLock fileLock = SettingsStore.AcquireLock(lockName, 10000))
            {
                // The lock waits up to 10 seconds here, longer than the 2 seconds used for reads,
                // because a save that gives up loses the caller's change. On timeout, AbortSave
                // records which keys were not saved.
                if (!fileLock.Acquired) return AbortSave("engine.ini is busy (another Quametix process holds its lock for more than 10 s)", values, removeSet);
                RecoverFile();                                      // heal from the backup first if the live file went missing
                Dictionary<String, String> onDisk; String error;
                if (!TryLoad(out onDisk, out error)) return AbortSave("engine.ini could not be read (" + error + ")", values, removeSet);
                // Keys that another process saved since this one last read the file.
                List<String> foreign = new List<String>();
                // A key counts as saved by another process only when it is on disk, missing from
                // the cache and not among the caller's keys. This is only checked once the cache
                // has been filled by an earlier load, since before that every disk key would
                // count.
                if (loaded) foreach (String key in onDisk.Keys) { if (!cache.ContainsKey(key) && (values == null || !values.ContainsKey(key))) foreign.Add(key); }
                Dictionary<String, String> merged = new Dictionary<String, String>(onDisk, StringComparer.OrdinalIgnoreCase);
                foreach (String key in removeSet) { String old; if (merged.TryGetValue(key, out old)) { merged.Remove(key); changes.Add(key + ": " + SettingsStore.RedactValue(key, old) + " -> removed"); } }
                if (values != null) foreach (KeyValuePair<String, String> entry in values)
                    { String value = OneLine(entry.Value); String old; Boolean had = merged.TryGetValue(entry.Key, out old); if (had && old == value) continue; merged[entry.Key] = value;
                      changes.Add(entry.Key + ": " + SettingsStore.RedactValue(entry.Key, had ? old : null) + " -> " + SettingsStore.RedactValue(entry.Key, value)); }    // logs old value (when present) and new value
                foreach (KeyValuePair<String, String> entry in onDisk) { if (!merged.ContainsKey(entry.Key) && !removeSet.Contains(entry.Key)) merged[entry.Key] = entry.Value; }   // foreign keys are preserved
                // This is computed before the note about foreign keys is added to the list, so
                // that note alone never causes a rewrite.
                Boolean changed = changes.Count > 0;                // foreign keys alone are not a reason to rewrite the file
                if (foreign.Count > 0) changes.Add("kept " + foreign.Count + " key(s) that another process saved meanwhile (" + String.Join(", ", foreign.GetRange(0, Math.Min(8, foreign.Count)).ToArray()) + (foreign.Count > 8 ? ", ..." : "") + ")");
                if (changed)
                {
                    StringBuilder text = new StringBuilder("# Quametix protection settings (machine-wide; used by the window and the Quametix Protection service)\r\n");
                    foreach (KeyValuePair<String, String> entry in merged) text.Append(entry.Key).Append('=').Append(entry.Value).Append("\r\n");
                    if (!SettingsStore.TryWriteFile(filePath, text.ToString(), out error)) return AbortSave("engine.ini could not be written (" + error + ")", values, removeSet);
                }
                // The cache and stamp are refreshed even when nothing was written. Later reads
                // then see the other processes' keys without waiting for the 5-second check.
                cache = merged; fileStamp = ReadStamp(); loaded = true; lastCheckUtc = DateTime.UtcNow; lastError = "";
            }
            // History is appended after both locks are released, so a slow history write does not
            // hold up other writers.
            SettingsStore.AppendHistory(changes); return true;
        }
        // save aborted before writing: keep nothing, and explain why in lastError
        private static Boolean AbortSave(String reason, IDictionary<String, String> values, ICollection<String> remove)
        { List<String> keys = new List<String>(); if (values != null) keys.AddRange(values.Keys); foreach (String key in remove) keys.Add(key + " (remove)"); lastError = reason + " - NOT saved: " + String.Join(", ", keys.ToArray()) + ". Nothing was overwritten."; SettingsStore.RecordSettingChange(lastError); return false; }

        // Re-reads the file when something else has changed it since the cached read.
        // Cheap: at most one stat call per 5 seconds.
        private static void RefreshIfChanged() { lock (sync)
            { if (loaded && (DateTime.UtcNow - lastCheckUtc).TotalSeconds < 5) return; lastCheckUtc = DateTime.UtcNow; if (loaded && ReadStamp() == fileStamp) return;
              // If the lock cannot be taken within 2 seconds, the old cache is kept and the read
              // goes ahead with possibly stale values.
              using (SettingsStore.NamedMutexLock fileLock = SettingsStore.AcquireLock(lockName, 2000))
              { if (!fileLock.Acquired) return; RecoverFile(); String stamp = ReadStamp(); Dictionary<String, String> fresh; String error;
                // On a failed load, the cache and fileStamp stay as they were. The next check, at
                // least 5 seconds later, sees the stamp still differs and tries again.
                if (TryLoad(out fresh, out error)) { cache = fresh; fileStamp = stamp; loaded = true; } } } }

        // Cheap change stamp: last write time and length of the file.
        private static String ReadStamp() { try { FileInfo info = new FileInfo(filePath); return info.Exists ? info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "/" + info.Length.ToString(CultureInfo.InvariantCulture) : "-"; } catch { return "?"; } }
        // The one read path.
        private static Boolean TryLoad(out Dictionary<String, String> values, out String error)
        { values = null; String text; if (!SettingsStore.TryReadFile(filePath, true, out text, out error)) return false; values = ParseIni(text); return true; }
        // Key=value pairs; blank lines and lines starting with '#' are skipped. The value
        // is the rest of the line, so it may itself contain an equals sign.
        private static Dictionary<String, String> ParseIni(String text)
        {
            Dictionary<String, String> values = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            if (text == null) return values;
            foreach (String rawLine in text.Replace("\r\n", "\n").Split('\n'))
            {
                String line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Int32 equals = line.IndexOf('=');
                // equals > 0 skips lines that begin with '='. A duplicate key keeps its last
                // value.
                if (equals > 0) values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
        // A fresh copy of every key read straight from the file; null when the lock
        // cannot be taken or the file cannot be read.
        public static Dictionary<String, String> LoadSnapshot()
        { lock (sync) using (SettingsStore.NamedMutexLock fileLock = SettingsStore.AcquireLock(lockName, 5000))
            { if (!fileLock.Acquired) return null; Dictionary<String, String> values; String error; return TryLoad(out values, out error) ? values : null; } }
        public static String FilePath { get { return filePath; } }

        // Brings engine.ini back when it has disappeared or broken, once per process: a
        // missing file, or a file that holds no settings and no header, is restored from
        // engine.ini.bak when the backup holds settings; a broken file without a usable
        // backup is moved aside as engine.ini.broken and the defaults take over.
        private static void RecoverFile() { if (recoveryAttempted) return; recoveryAttempted = true;
            try { String text, error; String backupPath = filePath + ".bak";
              // If the live file cannot be read, nothing is touched and recovery is not tried
              // again.
              if (!SettingsStore.TryReadFile(filePath, false, out text, out error)) return;
              // A file that has no settings but still carries the header line is treated as valid.
              // It is neither restored nor moved.
              Boolean missing = text == null, broken = !missing && ParseIni(text).Count == 0 && text.IndexOf("# Quametix", StringComparison.Ordinal) < 0;
              if (!missing && !broken) return;
              String backupText, backupError; Dictionary<String, String> restorable = null; Dictionary<String, String> backup;
              // An empty or settings-free backup never replaces the live file.
              if (SettingsStore.TryReadFile(backupPath, true, out backupText, out backupError) && backupText != null) { backup = ParseIni(backupText); if (backup.Count > 0) restorable = backup; }    // usable only when it holds settings
              if (restorable != null)
              { String tempPath = filePath + ".restore.tmp";
                File.Copy(backupPath, tempPath, true);
                // The backup is copied to a temp file first so that the .bak itself stays in
                // place. File.Replace keeps the old live file as the .broken copy.
                if (File.Exists(filePath)) File.Replace(tempPath, filePath, filePath + ".broken", true); else File.Move(tempPath, filePath);
                SettingsStore.RecordSettingChange("engine.ini was " + (missing ? "missing" : "broken (" + text.Length + " characters, no settings)") + " - restored from engine.ini.bak (" + restorable.Count + " settings)" + (missing ? "" : "; the broken file is kept as engine.ini.broken")); }
              else if (broken)                                                                // broken AND no restorable backup: move it aside, the defaults take over
              { String brokenPath = filePath + ".broken"; if (File.Exists(brokenPath)) File.Delete(brokenPath); File.Move(filePath, brokenPath);
                SettingsStore.RecordSettingChange("engine.ini was broken (" + text.Length + " characters, no settings) and there is no usable engine.ini.bak - moved aside as engine.ini.broken; settings start from their defaults"); }
            } catch (Exception ex) { SettingsStore.RecordSettingChange("engine.ini recovery failed: " + ex.Message); }
        }

        // Clamps into a range rather than falling back to the default.
        private static Int32 Clamp(Int32 value, Int32 min, Int32 max) { return value < min ? min : value > max ? max : value; }
        private static readonly String defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix", "engine.ini");
        private static String filePath = defaultPath;      // one .ini for every Quametix process, in %ProgramData%
        /// <summary>
        /// The Global\ prefix makes the mutex visible across sessions, so a service and a desktop
        /// process share it.
        /// </summary>
        private static String lockName = "Global\\Quametix.EngineIni";   // one writer of the .ini at a time across processes; `sync` only fences threads within a process
        private static Dictionary<String, String> cache = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
        private static String fileStamp = "";
        private static DateTime lastCheckUtc = DateTime.MinValue;
        private static readonly Object sync = new Object();
        /// <summary>
        /// 0 is listed so that a ban that never expires counts as a valid stored value.
        /// </summary>
        public static readonly Int32[] AllowedAutoBanHours = new Int32[] { 1, 24, 168, 720, 0 };

        // The last save problem ("" when the last save went through).
        public static String lastError = "";
    }
}
