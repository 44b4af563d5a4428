using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Globalization;

namespace App.Controls
{
    // Shared settings-file helpers: cross-process locks, atomic reads and writes, merging of
    // concurrently edited lists and the settings-history log.
    internal static partial class SettingsStore
    {
        /// <summary>
        /// The history log is rotated once it grows past this size, keeping one previous file as
        /// ".1".
        /// </summary>
        private const long HistoryRotateBytes = 1024 * 1024;

        public static readonly string DataFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix");
        public static string HistoryFilePath = Path.Combine(DataFolder, "settings-history.log");
        /// <summary>
        /// Replaced by the host to route messages elsewhere. The default discards them, so
        /// RecordSettingChange never needs a null check.
        /// </summary>
        public static Action<string> LogSink = IgnoreMessage;

        // ---- identity ----

        public static string Role
        {
            // Identifies the writer in history lines, so entries from the window and the service
            // can be told apart.
            get { return (Environment.UserInteractive ? "window" : "service") + " pid " + Process.GetCurrentProcess().Id; }
        }

        private static void IgnoreMessage(string message) { }

        // ---- shared locks (one helper for both processes) ----
        //   Global\<name> - cross-session cross-process
        // When the named mutex cannot be created or opened, the caller proceeds unlocked and this is recorded once per name.
        static readonly Dictionary<string, System.Threading.Mutex> Mutexes = new Dictionary<string, System.Threading.Mutex>(StringComparer.Ordinal);
        static readonly HashSet<string> ReportedUnavailable = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Opens or creates the named mutex once per name and caches it for the life of the
        /// process. Returns null when neither works, and a null is not cached, so the next call
        /// tries again.
        /// </summary>
        static Mutex OpenMutex(string name)
        {
            lock (Mutexes)
            {
                Mutex mutex = default(Mutex);
                if (Mutexes.TryGetValue(name, out mutex)) return mutex;
                try
                {
                    // Local system and administrators get full control, and authenticated users
                    // get wait and release. This lets a process running as a normal user share the
                    // lock with the service.
                    MutexSecurity security = new MutexSecurity();
                    security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), MutexRights.FullControl, AccessControlType.Allow));
                    security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), MutexRights.FullControl, AccessControlType.Allow));
                    security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
                    bool createdNew;
                    mutex = new Mutex(false, name, out createdNew, security);
                }
                catch (UnauthorizedAccessException)
                {
                    // Another process created the mutex with rights this one cannot claim, so it
                    // opens the existing one with only the rights needed to wait and release.
                    try { mutex = Mutex.OpenExisting(name, MutexRights.Modify | MutexRights.Synchronize); }
                    catch { mutex = null; }
                }
                catch
                {
                    mutex = null;
                }
                if (mutex != null) Mutexes[name] = mutex;
                return mutex;
            }
        }

        /// <summary>
        /// The handle returned by AcquireLock. Acquired tells the caller whether it may proceed,
        /// and IsHeld tells Dispose whether there is ownership to release.
        /// </summary>
        public sealed class NamedMutexLock : IDisposable
        {
            internal Mutex HeldMutex;
            internal bool IsHeld;
            public bool Acquired;
            public bool Abandoned;
            public void Dispose()
            {
                // IsHeld is cleared before releasing, so a second Dispose does not release twice.
                if (IsHeld)
                {
                    IsHeld = false;
                    try { HeldMutex.ReleaseMutex(); } catch { }
                }
            }
        }

        /// <summary>
        /// Waits up to msToWait milliseconds. When no mutex is available at all, Acquired is still
        /// true and the caller runs unlocked. That case is reported to the history log only the
        /// first time for each name.
        /// </summary>
        public static NamedMutexLock AcquireLock(string name, int msToWait)
        {

            NamedMutexLock h = new NamedMutexLock();
            Mutex m = OpenMutex(name);
            if (m == null)
            {
                bool first;
                lock (ReportedUnavailable) { first = ReportedUnavailable.Add(name); }
                if (first) RecordSettingChange("lock " + name + " not available - continuing with the in-process lock only");
                // IsHeld stays false, so Dispose releases nothing.
                h.Acquired = true;
                return h;
            }
            h.HeldMutex = m;
            try
            {
                h.IsHeld = m.WaitOne(msToWait);
            }
            catch (AbandonedMutexException)
            {
                // The previous owner died holding it. Taking ownership is correct for this lock - it guards a store that is committed atomically.
                h.IsHeld = true;
                h.Abandoned = true;
            }
            catch { h.IsHeld = false; }
            // A timeout or any other wait failure gives Acquired = false.
            h.Acquired = h.IsHeld;
            return h;
        }

        /// <summary>
        /// Reads the file with up to 5 attempts, 50 ms apart. A missing file counts as success with
        /// text = null and error = null. An error only fails the call if it persists through every
        /// attempt. Files over 64 MB fail at once, with no retry.
        /// </summary>
        public static bool TryReadFile(string path, bool requireContent, out string text, out string error)
        {
            text = null;
            error = null;
            bool missing = false;
            for (int tries = 0; tries < 5; tries++)
            {
                if (tries > 0) Thread.Sleep(50);
                missing = false; ;
                try
                {
                    // Skipped with "continue", so a file that is briefly absent during another
                    // process's replace is retried before being reported as missing.
                    if (!File.Exists(path)) { missing = true; continue; }
                    // Sharing read, write and delete lets this open succeed while a writer holds
                    // the file or is swapping it.
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {

                        long length = stream.Length;
                        if (length > 64L * 1024 * 1024) { error = "file too large (" + length + " bytes)"; return false; }
                        byte[] buffer = new byte[length];

                        int total = 0;
                        int read;
                        while (total < length && (read = stream.Read(buffer, total, (int)(length - total))) > 0) total += read;
                        // The file shrank while being read. The partial content is thrown away and
                        // the read is retried.
                        if (total != length) { error = "partial read (" + total + " of " + length + " bytes)"; continue; }
                        if (length == 0 && requireContent) { error = "the file is empty"; continue; }
                        // With no byte-order mark the text is read as UTF-8. A byte-order mark, if
                        // present, selects the encoding.
                        using (StreamReader reader = new StreamReader(new MemoryStream(buffer), new UTF8Encoding(false), true))
                        {
                            text = reader.ReadToEnd();
                        }
                        error = null;
                        return true;
                    }
                }
                catch (FileNotFoundException) { missing = true; }
                catch (DirectoryNotFoundException) { missing = true; }
                catch (IOException exc) { error = exc.Message; }
                catch (UnauthorizedAccessException exc) { error = exc.Message; }
                catch (Exception exc) { error = exc.GetType().Name + ": " + exc.Message; }
            }
            // Missing is reported only if the last attempt found no file and it is still absent,
            // so an earlier I/O error is not hidden by a later miss.
            if (missing && !File.Exists(path))
            {
                text = null;
                error = null;
                return true;
            }
            if (error == null) error = "not readable";
            return false;
        }

        public static bool TryReadLines(string path, bool requireContent, out string[] lines, out string error)
        {
            lines = null;
            string text;
            if (!TryReadFile(path, requireContent, out text, out error)) return false;
            if (text == null) return true; // missing file: caller decides

            // CRLF and bare LF both split into lines. One trailing empty element is dropped, so
            // "a\r\nb\r\n" gives ["a","b"].
            string normalized = text.Replace("\r\n", "\n");
            List<string> list = new List<string>(normalized.Split('\n'));
            if (list.Count > 0 && list[list.Count - 1].Length == 0) list.RemoveAt(list.Count - 1);
            lines = list.ToArray();
            return true;
        }

        /// <summary>
        /// Writes to a temporary file named after the process and thread, then swaps it into place.
        /// Readers therefore see either the old content or the new, never a half-written file. The
        /// temporary file is always removed in finally.
        /// </summary>
        public static bool TryWriteFile(string path, string text, out string error)
        {
            error = null;
            string tmp;
            tmp = path + "." + Process.GetCurrentProcess().Id + "." + System.Threading.Thread.CurrentThread.ManagedThreadId + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                byte[] bytes;
                bytes = new UTF8Encoding(false).GetBytes(text ?? "");
                using (FileStream stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true); // to the platter: the rename below must not be able to overtake the data
                }
                int attempt = 0;
                while (true)
                {
                    try
                    {
                        if (File.Exists(path))
                        {
                            // File.Replace keeps the previous content as path.bak. If the .bak
                            // cannot be written, the replace is done without a backup rather than
                            // failing the save.
                            try { File.Replace(tmp, path, path + ".bak", true); }
                            catch (UnauthorizedAccessException)
                            {
                                File.Replace(tmp, path, null, true);
                                RecordSettingChange(Path.GetFileName(path) + ": " + Path.GetFileName(path) + ".bak could not be updated (access denied)");
                            }
                        }
                        else File.Move(tmp, path);
                        return true;
                    }
                    catch (IOException)
                    {
                        // Five replace attempts, 50 ms apart, while another process has the target
                        // open. After that the IOException reaches the outer catch and becomes the
                        // error.
                        if (attempt >= 4) throw;
                        Thread.Sleep(50);
                    }
                    attempt++;
                }
            }
            catch (Exception exc) { error = exc.Message; return false; }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }

        public static bool TryWriteLines(string path, IEnumerable<string> lines, out string error)
        {
            StringBuilder sb = new StringBuilder();
            // Every line, including the last, ends with CRLF.
            foreach (string line in lines) sb.Append(line).Append("\r\n");
            return TryWriteFile(path, sb.ToString(), out error);
        }

        /// <summary>Three-way merge of a keyed list. For every key whose line differs between <paramref name="original"/> and
        /// <paramref name="current"/> (added, removed or edited) the current line wins; every other line is taken from <paramref name="latest"/>.
        /// The result keeps the order of <paramref name="latest"/>, followed by changed lines that only <paramref name="current"/> holds.
        /// <paramref name="keyOf"/> gives a line's key (compared case-insensitively), or null for a line that is skipped.
        /// <paramref name="keptFromLatest"/> counts the lines taken from <paramref name="latest"/> that <paramref name="current"/> does not have.</summary>
        public static List<string> MergeEntries(IList<string> original, IList<string> current, IList<string> latest, System.Func<string,string> keyOf, out int keptFromLatest)
        {
            keptFromLatest = 0;
            // When several lines share a key, the last one wins in each map.
            System.Func<IList<string>,Dictionary<string,string>> byKey = delegate(IList<string> list)
            {
                Dictionary<string,string> map = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                if (list != null) foreach (string line in list) { string key = keyOf(line); if (key != null) map[key] = line; }
                return map;
            };
            Dictionary<string,string> originalByKey = byKey(original);
            Dictionary<string,string> currentByKey = byKey(current);
            List<string> merged = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            System.Func<string,bool> changed = delegate(string key)
            {
                string before, after;
                bool hadBefore = originalByKey.TryGetValue(key, out before);
                bool hasAfter = currentByKey.TryGetValue(key, out after);
                // The key counts as changed when it was added, removed, or its text differs
                // ordinally. An edit in letter case alone therefore counts as a change.
                return hadBefore != hasAfter || hadBefore && !String.Equals(before, after, StringComparison.Ordinal);
            };
            foreach (string line in latest ?? new string[0])
            {
                string key = keyOf(line);
                if (key == null || !seen.Add(key)) continue;
                if (changed(key))
                {
                    string mine;
                    // A key that current removed is dropped from the result, even if latest still
                    // has it.
                    if (currentByKey.TryGetValue(key, out mine)) merged.Add(mine);
                }
                else
                {
                    merged.Add(line);
                    if (!currentByKey.ContainsKey(key)) keptFromLatest++;
                }
            }
            foreach (string line in current ?? new string[0])
            {
                string key = keyOf(line);
                if (key == null || !seen.Add(key)) continue;
                // These lines are additions or edits in current that latest lacks. They go after
                // latest's order.
                if (changed(key)) merged.Add(line);
            }
            return merged;
        }

        /// <summary>Records one line in the settings-history log and passes it on to <see cref="LogSink"/>.</summary>
        public static void RecordSettingChange(string message)
        {
            string[] one = { message };
            AppendHistory(one);
            try { LogSink.Invoke("settings: " + message); } catch { }
        }

        /// <summary>Appends one UTF-8 line per entry to <see cref="HistoryFilePath"/> under the shared lock, rotating the file once it exceeds 1 MB.
        /// Best-effort: a locking or I/O failure never disturbs the caller.</summary>
        public static void AppendHistory(IList<string> entries)
        {
            if (entries == null || entries.Count == 0) return;
            string path = HistoryFilePath;
            try
            {
                using (NamedMutexLock lck = AcquireLock("Global\\Quametix.SettingsHistory", 3000))
                {
                    // A history line is dropped rather than written without the lock, because
                    // writers without the lock could interleave.
                    if (!lck.Acquired) return; // no lock can be honoured - do not risk a corrupt log
                    if (File.Exists(path) && new FileInfo(path).Length > HistoryRotateBytes)
                    {
                        string old = path + ".1";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                    StringBuilder sb = new StringBuilder();
                    string stamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC  " + Role + "  ";
                    // Every entry in one call gets the same stamp. CR and LF inside an entry
                    // become spaces, so each entry stays on one log line.
                    foreach (string e in entries) sb.Append(stamp).Append((e ?? "").Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
                    File.AppendAllText(path, sb.ToString(), new UTF8Encoding(false));
                }
            }
            catch { }
        }

        // Strings that look like credentials or keys must not be written into a log the operator copies to a ticket. A value is recorded as "changed" rather than as itself for the known name fragments below.
        public static string RedactValue(string name, string value)
        {
            string low = (name ?? "").ToLowerInvariant();
            string[] flagged = { "pass", "token", "secret", "key", "licensesig", "conn", "licensedata", "cred" };
            // A name fragment match is enough, so "apikey" or "connection" are masked whatever the
            // value.
            foreach (string f in flagged) if (low.Contains(f)) return value == null ? "(none)" : "(changed)";
            if (value == null) return "(none)";
            string v = value;
            // Connection strings carry user + password inline. Cut the query tail (where key material usually lives) and never log the whole thing.
            if (v.Contains("://") && v.Contains("?")) v = v.Substring(0, v.IndexOf('?')) + "?...";
            // A value of 130 characters is logged as its first 120 characters followed by "...".
            if (v.Length > 120) v = v.Substring(0, 120) + "...";
            return "'" + v + "'";
        }
    }
}
