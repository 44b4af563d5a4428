using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.Controls;

namespace WinFwView
{
    // A set of named, reusable lists of entries, kept in a plain text file in the common
    // application data folder. Stored as
    //
    //   [Name]
    //   one per line
    //
    // One list per group.
    public class NamedGroups
    {
        private readonly string fileName;
        private readonly string mutexName;
        private readonly string headerLine;
        private DateTime cacheStamp = DateTime.MinValue;      // file timestamp the cache was read at
        private Dictionary<string, List<string>> cache;       // name -> entries, cached so lookups do not read the disk each time
        private readonly object sync = new object();          // the cache and its timestamp are written together

        // mutex - name of the system-wide lock held while the file is rewritten.
        public NamedGroups(string file, string mutex, string header) { fileName = file; mutexName = mutex; headerLine = header; }
        /// <summary>
        /// The folder is created on every call, so writes never fail because the directory is
        /// missing.
        /// </summary>
        private string GetPath() { string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix"); Directory.CreateDirectory(folder); return Path.Combine(folder, fileName); }
        /// <summary>
        /// DateTime.MinValue stands for "no file" and also for "unreadable", so both count as the
        /// same stamp.
        /// </summary>
        private DateTime GetStamp() { try { string path = GetPath(); return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; } catch { return DateTime.MinValue; } }

        // Parses the file's text into name -> entries. Blank lines, # comments and entries
        // before the first [name] header are ignored; a section may repeat and its entries
        // accumulate. Entries are kept in file order.
        internal static Dictionary<string, List<string>> ParseGroups(string[] lines)
        {
            // Group names are case-insensitive: "[Web]" and "[web]" fill the same list.
            Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            string current = null;
            foreach (string line in lines ?? new string[0])
            {
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#")) continue;
                // "[]" and "[ ]" still become the current section but create no group. Their
                // entries then reach groups[current] with no key, which throws.
                if (text.StartsWith("[") && text.EndsWith("]")) { current = text.Substring(1, text.Length - 2).Trim(); if (current.Length > 0 && !groups.ContainsKey(current)) groups[current] = new List<string>(); }
                else if (current != null) groups[current].Add(text);
            }
            return groups;
        }

        // Reloads the cache, but only when the file changed since the last read. A failed read
        // keeps the groups already cached.
        private void Refresh()
        {
            lock (sync)
            {
                DateTime stamp = GetStamp();
                // When a missing file stays missing, the stamp stays MinValue and the empty cache
                // is reused without reading again.
                if (cache != null && stamp == cacheStamp) return;
                if (SettingsStore.TryReadLines(GetPath(), false, out string[] lines, out string error)) { cache = ParseGroups(lines); cacheStamp = stamp; }
                else if (cache == null) cache = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            }
        }

        // Read-modify-write of the group file: mutation and save run under one lock, the file
        // is re-read inside it (a concurrent writer's change is kept, not overwritten) and
        // the cache refreshes from what was written. False when the file stayed locked past the
        // timeout or could not be re-read - and nothing is overwritten then.
        private bool Update(Action<Dictionary<string, List<string>>> change)
        {
            lock (sync)
            {
                // The named mutex serialises writers across processes, while the lock on sync
                // serialises writers inside this one. A wait of 10000 ms is allowed before giving
                // up.
                SettingsStore.NamedMutexLock fileLock = SettingsStore.AcquireLock(mutexName, 10000);
                try
                {
                    if (!fileLock.Acquired) { SettingsStore.RecordSettingChange(fileName + ": not saved - locked by another Quametix process"); return false; }
                    // Reading again under the mutex means a change saved by another process since
                    // the last Refresh is merged rather than lost.
                    if (!SettingsStore.TryReadLines(GetPath(), false, out string[] lines, out string error)) { SettingsStore.RecordSettingChange(fileName + ": not saved - could not be read (" + error + "); nothing overwritten"); return false; }
                    Dictionary<string, List<string>> groups = ParseGroups(lines);
                    change(groups);
                    StringBuilder text = new StringBuilder();
                    text.AppendLine(headerLine);
                    // Groups are written in name order, whatever order they were added in, so a
                    // save always produces the same file for the same groups.
                    foreach (KeyValuePair<string, List<string>> group in groups.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        text.AppendLine("[" + group.Key + "]");
                        foreach (string entry in group.Value) text.AppendLine(entry);
                        text.AppendLine();
                    }
                    if (!SettingsStore.TryWriteFile(GetPath(), text.ToString(), out error)) { SettingsStore.RecordSettingChange(fileName + ": not saved - " + error); return false; }
                    // The stamp is taken after the write so the next Refresh does not read the
                    // file back again.
                    cache = groups; cacheStamp = GetStamp();
                    return true;
                }
                finally { if (fileLock != null) fileLock.Dispose(); }
            }
        }

        public IEnumerable<string> Names { get { Refresh(); return cache.Keys.OrderBy(key => key, StringComparer.OrdinalIgnoreCase).ToList(); } }
        public bool Any { get { Refresh(); return cache.Count > 0; } }
        /// <summary>
        /// A copy is returned so callers cannot change the cached list.
        /// </summary>
        public List<string> Get(string name) { Refresh(); return cache.TryGetValue(name ?? "", out List<string> entries) ? new List<string>(entries) : new List<string>(); }
        // "," joined, for the firewall command line: empty when the group is missing.
        public string Resolve(string name) { Refresh(); return cache.TryGetValue(name ?? "", out List<string> entries) ? string.Join(",", entries.ToArray()) : ""; }
        /// <summary>
        /// Entries are trimmed and blanks dropped before saving. An empty result still keeps the
        /// group, with no entries.
        /// </summary>
        public void Set(string name, IEnumerable<string> entries) { name = (name ?? "").Trim(); if (name.Length == 0) return; List<string> cleaned = entries.Select(entry => (entry ?? "").Trim()).Where(entry => entry.Length > 0).ToList(); Update(groups => groups[name] = cleaned); }
        public void Remove(string name) { Update(groups => groups.Remove(name ?? "")); }

        // Renames the group, keeping its entries; overwriting an existing group or a blank name is refused.
        public void Rename(string oldName, string newName) { newName = (newName ?? "").Trim(); if (newName.Length == 0) return; Update(groups => { if (!groups.TryGetValue(oldName ?? "", out List<string> entries) || groups.ContainsKey(newName)) return; groups.Remove(oldName); groups[newName] = entries; }); }

        // Backup / restore of the group file.
        public void ExportTo(string path) { try { File.Copy(GetPath(), path, true); } catch { } }
        /// <summary>
        /// Imported groups replace same-named groups and leave the others alone. Read or parse
        /// failures are ignored silently.
        /// </summary>
        public void ImportFrom(string path) { try { Dictionary<string, List<string>> imported = ParseGroups(File.ReadAllLines(path)); Update(groups => { foreach (KeyValuePair<string, List<string>> group in imported) groups[group.Key] = group.Value; }); } catch { } }
    }

    // Named IP-address groups, stored in ipgroups.txt.
    public static class IpGroups
    {
        public static readonly NamedGroups Store = new NamedGroups("ipgroups.txt", @"Global\Quametix.IpGroups", "# Quametix IP address groups");
        public static IEnumerable<string> Names { get { return Store.Names; } }
        public static bool Any { get { return Store.Any; } }
        public static List<string> Get(string name) { return Store.Get(name); }
        public static string Resolve(string name) { return Store.Resolve(name); }
        public static void Set(string name, IEnumerable<string> entries) { Store.Set(name, entries); }
        public static void Remove(string name) { Store.Remove(name); }
        public static void Rename(string oldName, string newName) { Store.Rename(oldName, newName); }
        public static void ExportTo(string path) { Store.ExportTo(path); }
        public static void ImportFrom(string path) { Store.ImportFrom(path); }
    }

    // Named port groups, stored in portgroups.txt.
    public static class PortGroups
    {
        public static readonly NamedGroups Store = new NamedGroups("portgroups.txt", @"Global\Quametix.PortGroups", "# Quametix port groups");
        public static IEnumerable<string> Names { get { return Store.Names; } }
        public static string Resolve(string name) { return Store.Resolve(name); }

        // null when the entry is a valid port (1-65535) or port range (lower-upper); otherwise an error.
        public static string CheckEntry(string e)
        {
            string text = (e ?? "").Trim(); string[] parts = text.Split('-');
            // A single part must be a plain integer, so "80" passes and "0" or "70000" fail.
            if (parts.Length == 1 && int.TryParse(parts[0], out int lower) && lower >= 1 && lower <= 65535) return null;
            // The parts of a range are trimmed, so "5000 - 5100" is accepted. A reversed range
            // such as "5100-5000" is rejected.
            if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out lower) && int.TryParse(parts[1].Trim(), out int upper) && lower >= 1 && upper <= 65535 && lower <= upper) return null;
            return "\"" + text + "\" is not a port (1-65535) or a range (5000-5100)";
        }
    }
}
