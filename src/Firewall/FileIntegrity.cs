using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WinFwView;

namespace Firewall
{
    // Files next to a program that the admin allowed.
    //  1) A binary that is new and not signed: possible DLL side-loading.
    //  2) A trusted file that changed while the program itself stayed the same: an update
    //     does not do that, so the file may have been replaced after the admin trusted it.
    // Files under Program Files\WindowsApps are not checked.
    internal static class FileIntegrity
    {
        // how far (in minutes) a file's creation time may be from the program's.
        public const int MinuteSkewLimit = 120;

        // tolerance in minutes for write times.
        public const int SmallSkewMinutes = 2;

        // at most this many files next to the program are looked at.
        public const int MaxCandidateFiles = 400;

        // extensions of the files that can carry code.
        private static readonly HashSet<string> BinaryExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".dll", ".exe", ".node", ".ocx", ".cpl" };

        // the marker that precedes the header searched for in an executable; results are cached
        // by path + length + write time, so a changed file is read again.
        private static readonly byte[] MarkerBytes = Encoding.ASCII.GetBytes("dL7pKGdnNz796PbbjQWNKmHXBZaB9tsX");
        private static readonly Dictionary<string, bool> MarkerCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>the signer of a validly signed file, or null</summary>
        internal static Func<string, string> SignerLookup = GetSigner;
        /// <summary>length and times of a file, or null if it cannot be read</summary>
        internal static Func<string, FileStamp> StampLookup = ReadStamp;
        /// <summary>the binaries next to the program, relative to its folder</summary>
        internal static Func<string, IEnumerable<string>> CandidateLister = ListBinaryFiles;
        /// <summary>the SHA-256 of a file</summary>
        internal static Func<string, string> HashLookup = ComputeHash;
        /// <summary>whether the program's executable carries the checked header after the marker</summary>
        internal static Func<string, bool> MarkerCheck = HasMarker;

        internal sealed class FileStamp
        {
            public long Size;
            public DateTime CreationTime;
            public DateTime WriteTime;
        }

        /// <summary>true for an empty path or a path through a temporary or download folder</summary>
        public static bool IsTempPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return true;
            foreach (string part in SplitPath(path))
            {
                if (part.Equals("Temp", StringComparison.OrdinalIgnoreCase) || part.Equals("Tmp", StringComparison.OrdinalIgnoreCase)
                    || part.Equals("Downloads", StringComparison.OrdinalIgnoreCase) || part.Equals("INetCache", StringComparison.OrdinalIgnoreCase)
                    || part.Equals("Temporary Internet Files", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string[] SplitPath(string path)
        {
            return (path ?? "").Replace('/', '\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>the index of the only folder that differs between two paths to the same file name, or -1</summary>
        public static int FindChangedSegment(string first, string second)
        {
            string[] firstParts = SplitPath(first);
            string[] secondParts = SplitPath(second);
            // Three parts at least: a drive, one or more folders, and the file name.
            if (firstParts.Length < 3 || firstParts.Length != secondParts.Length) return -1;
            if (!firstParts[firstParts.Length - 1].Equals(secondParts[secondParts.Length - 1], StringComparison.OrdinalIgnoreCase)) return -1;
            int changed = -1;
            for (int index = 0; index < firstParts.Length - 1; index++)
            {
                if (!firstParts[index].Equals(secondParts[index], StringComparison.OrdinalIgnoreCase))
                {
                    // A different first part, which is the drive, or a second differing folder
                    // gives -1.
                    if (changed >= 0 || index == 0) return -1;
                    changed = index;
                }
            }
            return changed;
        }

        public static bool IsWindowsAppsPath(string path)
        {
            string[] parts = SplitPath(path);
            // parts[0] is the drive, so "C:\Program Files\WindowsApps\x" matches. A path with
            // fewer than four parts does not.
            return parts.Length >= 4 && parts[1].Equals("Program Files", StringComparison.OrdinalIgnoreCase)
                && parts[2].Equals("WindowsApps", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>the baseline of the files next to the program: "s:signer" or "u:hash", then length and write time</summary>
        public static Dictionary<string, string> BuildSignatureMap(string programPath)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(programPath) || IsWindowsAppsPath(programPath)) return map;
            foreach (string name in ListCandidates(programPath))
            {
                string fullPath = CombineWithProgramFolder(programPath, name);
                FileStamp stamp = StampLookup(fullPath);
                if (stamp == null) continue;
                string signer = SignerLookup(fullPath);
                string kind = signer != null ? "s:" + signer : "u:" + HashLookup(fullPath);
                // Example value: "s:Signer;1024;637000000000000000" or "u:<hex>;1024;637...". Keys
                // are names relative to the folder, such as "resources\app.asar".
                map[name] = kind + ";" + stamp.Size + ";" + stamp.WriteTime.Ticks;
            }
            return map;
        }

        private static IEnumerable<string> ListCandidates(string programPath)
        {
            string programName = Path.GetFileName(programPath);
            IEnumerable<string> names;
            // If listing throws, no candidates are checked at all.
            try { names = CandidateLister(programPath) ?? new string[0]; }
            catch { names = new string[0]; }
            // The program's own file is never a candidate. Only the first 400 in sorted order are
            // checked, so later files are never compared.
            return names.Where(name => !name.Equals(programName, StringComparison.OrdinalIgnoreCase)).Take(MaxCandidateFiles).ToList();
        }

        private static string CombineWithProgramFolder(string programPath, string name)
        {
            return Path.Combine(Path.GetDirectoryName(programPath) ?? "", name);
        }

        private static string KindPrefix(string value)
        {
            // Gives "s:", "u:" or "" for a value that is empty or too short.
            return string.IsNullOrEmpty(value) || value.Length < 2 ? "" : value.Substring(0, 2);
        }

        private static string ValueOf(string value)
        {
            // The caller must pass a value of at least two characters. The result runs from after
            // the prefix up to the first ';'.
            string rest = value.Substring(2);
            int end = rest.IndexOf(';');
            return end < 0 ? rest : rest.Substring(0, end);
        }

        private static bool MatchesStamp(string value, FileStamp stamp)
        {
            string[] parts = value.Split(';');
            long size, ticks;
            // Length and ticks are read from the end, so a signer name that contains ';' still
            // parses.
            return parts.Length >= 3 && long.TryParse(parts[parts.Length - 2], out size) && long.TryParse(parts[parts.Length - 1], out ticks)
                && size == stamp.Size && ticks == stamp.WriteTime.Ticks;
        }

        private static bool IsAsarFile(string name)
        {
            return name.EndsWith(".asar", StringComparison.OrdinalIgnoreCase);
        }

        // a new version of an allowed program: unsigned files that were not there before, and files
        // written at another time than the program itself.
        public static string FindTimestampMismatch(string programPath, Dictionary<string, string> baseline)
        {
            if (IsWindowsAppsPath(programPath)) return null;
            FileStamp program = StampLookup(programPath);
            // A message rather than null, so a program that cannot be read is reported, not
            // passed.
            if (program == null) return "the program file cannot be read";
            bool markerFound = false, markerChecked = false;
            foreach (string name in ListCandidates(programPath))
            {
                string fullPath = CombineWithProgramFolder(programPath, name);
                FileStamp stamp = StampLookup(fullPath);
                if (stamp == null) continue;                              // gone in the meantime
                if (SignerLookup(fullPath) != null) continue;             // signed: no harm
                // an archive is protected when the program's executable carries the header.
                if (IsAsarFile(name))
                {
                    // The marker is searched at most once per call, and only when an unsigned
                    // archive is met. An error counts as no marker.
                    if (!markerChecked) { markerChecked = true; try { markerFound = MarkerCheck(programPath); } catch { markerFound = false; } }
                    if (markerFound) continue;
                }
                // A null baseline makes every unsigned candidate look new.
                baseline = baseline ?? new Dictionary<string, string>();
                if (!baseline.TryGetValue(name, out string value))
                    return name + " is new in this version and not signed - "
                        + "possible DLL side-loading (an attacker's file next to the real program)";

                if (KindPrefix(value) == "s:")
                    return name + " was signed by " + ValueOf(value) +
                        " in the version you allowed - in this version it is not";
                // && binds tighter than ||. A file is reported if it was created more than 120
                // minutes from the program's creation, or if it was written more than 2 minutes
                // after its own creation and also more than 2 minutes from the program's write
                // time.
                if (Math.Abs((stamp.CreationTime - program.CreationTime).TotalMinutes) > MinuteSkewLimit
                    || (stamp.WriteTime - stamp.CreationTime).TotalMinutes > SmallSkewMinutes
                    && Math.Abs((stamp.WriteTime - program.WriteTime).TotalMinutes) > SmallSkewMinutes)
                    return name + " was written at another time than the program itself (" +
                        stamp.WriteTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm") +
                        ", the program " + program.WriteTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + ") - it may have been changed after installation";
            }
            return null;
        }

        // the same version of an allowed program: a new unsigned file, a signed file that lost its
        // signature, or an unsigned file whose content changed.
        public static string FindTamperedFile(string programPath, Dictionary<string, string> baseline)
        {
            // Without a baseline there is nothing to compare, so nothing is reported.
            if (baseline == null || IsWindowsAppsPath(programPath)) return null;
            bool markerFound = false, markerChecked = false;
            foreach (string name in ListCandidates(programPath))
            {
                string fullPath = CombineWithProgramFolder(programPath, name);
                FileStamp stamp = StampLookup(fullPath);
                if (stamp == null) continue;
                if (!baseline.TryGetValue(name, out string value))
                {
                    if (SignerLookup(fullPath) != null) continue;         // new but signed
                    if (IsAsarFile(name))
                    {
                        // Here an error leaves markerFound false, and the check is not repeated in
                        // this call.
                        if (!markerChecked) { markerChecked = true; try { markerFound = MarkerCheck(programPath); } catch { } }
                        if (markerFound) continue;
                    }
                    return name + " appeared next to the program after you allowed it and is not signed - "
                        + "possible DLL side-loading";
                }
                // Length and write time are equal, so the content is taken as unchanged without
                // hashing.
                if (MatchesStamp(value, stamp)) continue;                 // unchanged since you trusted it
                if (KindPrefix(value) == "s:")
                {
                    // changed but still signed: an ordinary update of that file.
                    if (SignerLookup(fullPath) != null) continue;
                    return name + " was signed by " + ValueOf(value) +
                        " when you allowed the program - now it is not";
                }
                if (IsAsarFile(name))
                {
                    if (!markerChecked) { markerChecked = true; try { markerFound = MarkerCheck(programPath); } catch { } }
                    if (markerFound) continue;
                }
                // same content with a new time stamp is fine.
                if (string.Equals(HashLookup(fullPath), ValueOf(value), StringComparison.OrdinalIgnoreCase)) continue;
                return name + " changed after you allowed the program (" +
                    stamp.WriteTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm") +
                    ") while the program itself stayed the same - an update never does that";
            }
            return null;
        }

        // takes over the current length and write time of files whose stamp changed, keeping their kind.
        public static Dictionary<string, string> RefreshBaseline(string programPath, Dictionary<string, string> baseline)
        {
            // Files that are not in the old baseline are not added. Files that are gone keep their
            // old entry.
            var refreshed = new Dictionary<string, string>(baseline, StringComparer.OrdinalIgnoreCase);
            foreach (var entry in baseline)
            {
                FileStamp stamp = StampLookup(CombineWithProgramFolder(programPath, entry.Key));
                if (stamp == null || MatchesStamp(entry.Value, stamp)) continue;
                // The kind part up to the first ';' is kept unchanged. For an unsigned file the
                // stored hash is not recomputed.
                string kind = entry.Value.Substring(0, entry.Value.IndexOf(';') < 0 ? entry.Value.Length : entry.Value.IndexOf(';'));
                refreshed[entry.Key] = kind + ";" + stamp.Size + ";" + stamp.WriteTime.Ticks;
            }
            return refreshed;
        }

        private static string GetSigner(string path)
        {
            string signer;
            // Only a Valid status with a non-blank signer counts as signed.
            return Signature.Check(path, out signer) == Signature.Status.Valid && !string.IsNullOrWhiteSpace(signer) ? signer.Trim() : null;
        }
        private static FileStamp ReadStamp(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) return null;
                // Times are in UTC, so the comparisons do not move with daylight saving time.
                return new FileStamp { Size = info.Length, CreationTime = info.CreationTimeUtc, WriteTime = info.LastWriteTimeUtc };
            }
            catch { return null; }
        }

        // the binaries in the program's folder and the .asar archives in its "resources" folder.
        private static IEnumerable<string> ListBinaryFiles(string programPath)
        {
            string folder = Path.GetDirectoryName(programPath);
            List<string> names = new List<string>();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return names;
            try
            {
                foreach (string file in Directory.EnumerateFiles(folder))
                {
                    string current = file;
                    // Only the top folder is listed, not its subfolders.
                    if (BinaryExtensions.Contains(Path.GetExtension(current))) names.Add(Path.GetFileName(current));
                }
            }
            catch { }
            string resources = Path.Combine(folder, "resources");
            try
            {
                if (Directory.Exists(resources))
                    foreach (string file in Directory.EnumerateFiles(resources, "*.asar"))
                    {
                        string current = file;
                        // Named relative to the program folder, so that CombineWithProgramFolder
                        // can find the archive again.
                        names.Add("resources\\" + Path.GetFileName(current));
                    }
            }
            catch { }
            // The sort order makes the 400-file cut and the first reported file the same on every
            // run.
            return names.OrderBy(Identity, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // the SHA-256 of a file; a locked file gives "unreadable".
        private static string ComputeHash(string path)
        {
            try
            {
                // Sharing read, write and delete lets a file that another process holds open still
                // be hashed.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
            catch { return "unreadable"; }
        }
        /// <summary>
        /// At least 8 bytes are needed, since bytes 1, 6 and 7 are checked.
        /// </summary>
        internal static bool IsSignatureHeader(byte[] header) => header != null && header.Length >= 8 && header[1] >= 6 && header[6] == '1' && header[7] == '1';

        // whether the executable carries the header after the marker; the result is cached per
        // path, length and write time. An unreadable file gives false.
        private static bool HasMarker(string path)
        {
            FileStamp stamp = ReadStamp(path);
            if (stamp == null) return false;
            // Length and write time are part of the key, so a rewritten file misses the cache. Old
            // keys are never removed.
            string key = path + "|" + stamp.Size + "|" + stamp.WriteTime.Ticks;
            lock (MarkerCache) if (MarkerCache.TryGetValue(key, out bool cached)) return cached;
            bool result = false;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // the marker can be anywhere in the file: read 1 MB at a time and keep the end of
                    // each block, so a marker across two blocks is found too.
                    byte[] buffer = new byte[1 << 20];
                    int carried = 0;
                    long consumed = 0, read;
                    while ((read = stream.Read(buffer, carried, buffer.Length - carried)) > 0)
                    {
                        // found is an index into the buffer. Its first `carried` bytes come from
                        // the previous block.
                        int filled = carried + (int)read, found = IndexOf(buffer, filled, MarkerBytes);
                        if (found >= 0)
                        {
                            // the header follows the marker.
                            byte[] header = new byte[18];
                            // In the file, buffer[0] sits at consumed - carried, so this is the
                            // file offset just past the marker.
                            stream.Position = consumed + found + MarkerBytes.Length - carried;
                            int headerLength = stream.Read(header, 0, header.Length);
                            result = headerLength >= 8 && IsSignatureHeader(header);
                            break;
                        }
                        // Keeping marker length - 1 bytes is enough for a marker split across
                        // blocks to be found, without finding the same marker twice.
                        carried = Math.Min(MarkerBytes.Length - 1, filled);    // keep the end of the block
                        Buffer.BlockCopy(buffer, filled - carried, buffer, 0, carried);
                        consumed += read;
                    }
                }
            }
            catch { result = false; }
            // A failed read is cached as false too, until the file's length or write time changes.
            lock (MarkerCache) MarkerCache[key] = result;
            return result;
        }
        // the first position of a byte pattern in the filled part of a buffer (plain search).
        private static int IndexOf(byte[] buffer, int length, byte[] pattern)
        {
            // The pattern must not be empty. Only the first `length` bytes are searched.
            for (int start = 0; start + pattern.Length <= length; start++)
            {
                if (buffer[start] != pattern[0]) continue;
                int matched = 1;
                while (matched < pattern.Length && buffer[start + matched] == pattern[matched]) matched++;
                if (matched == pattern.Length) return start;
            }
            return -1;
        }
        private static string Identity(string value) => value;
    }
}
