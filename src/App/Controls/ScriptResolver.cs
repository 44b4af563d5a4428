/*
 * Works out which script, module or inline code an interpreter process is running. It reads the
 * process's command line through native calls, falling back to wmic, splits it with Windows
 * argument rules and parses it by interpreter family into a ScriptPackage. ResolveScript is the
 * central path: it checks the per-PID cache, reads and parses the command line, then rereads the
 * process start time to catch PID reuse before storing the result. The cache dictionary is shared
 * by every entry point and is also the lock for it; a PID holds up to two entries linked newest
 * first. Startup scans, process-start events and thread-pool requests all end in ResolveScript,
 * while seenStartTimes and pendingLookups keep one process from being resolved repeatedly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace App.Controls
{
    // Maps a PID to the script it is running, and caches the result per process lifetime.
    internal static class ScriptResolver
    {
        /// <summary>
        /// These are access rights for OpenProcess. The limited right serves start times, image
        /// paths and the native command-line query, while the PEB read below needs full query plus
        /// memory-read rights.
        /// </summary>
        private const int ProcessQueryLimitedInformation = 0x1000;
        private const int ProcessQueryInformation = 0x400;
        private const int ProcessVmRead = 0x10;
        /// <summary>
        /// Information class used by ReadCommandLine; its result is read back as a UnicodeString
        /// header whose Buffer points at the text.
        /// </summary>
        private const int ProcessCommandLineInformation = 60;
        private const double StartTimeToleranceSeconds = 2; // PID reuse gap, in seconds
        /// <summary>
        /// FindCachedMatch skips entries this old even when their start time matches, so a
        /// long-running process is parsed again after twelve hours.
        /// </summary>
        private const double CacheLifetimeHours = 12;
        /// <summary>
        /// Once the cache holds more entries than this, Store drops the 1000 with the oldest
        /// CachedAt before inserting, e.g. 4001 entries fall to 3001.
        /// </summary>
        private const int MaxCachedProcesses = 4000;

        /// <summary>
        /// Set once the native query reports the status checked in ReadCommandLine. From then on
        /// every ReadCommandLine call goes straight to wmic. It only ever moves from false to true.
        /// </summary>
        private static bool commandLineQueryUnsupported;

        [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationProcess")]
        private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, IntPtr info, int length, out int returnLength);

        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", EntryPoint = "GetProcessTimes")]
        private static extern bool GetProcessTimes(IntPtr process, out long creationTime, out long exitTime, out long kernelTime, out long userTime);

        /// <summary>
        /// The three NtQueryInformationProcess overloads differ only in how the output is
        /// marshalled: a raw buffer, a ProcessBasicInformation filled in place, or one
        /// pointer-sized value.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationProcess")]
        private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, ref ProcessBasicInformation info, int length, out int returnLength);

        [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationProcess")]
        private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, ref IntPtr info, int length, out int returnLength);

        [DllImport("kernel32.dll", EntryPoint = "ReadProcessMemory", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr bytesRead);

        /// <summary>
        /// Returns a system-allocated array that SplitCommandLine releases with LocalFree.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", SetLastError = true)]
        private static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string commandLine, out int argumentCount);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
        private static extern IntPtr LocalFree(IntPtr memory);

        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageName", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        /// <summary>
        /// Must match the whole file name including its extension; e.g. python.exe,
        /// python3.11w.exe, pyw.exe and PWSH.EXE match, while python3.11.2.exe does not.
        /// </summary>
        private static readonly Regex InterpreterPattern = new Regex(
            @"^(python(\d+(\.\d+)?)?w?|pyw?|node|deno|bun|powershell|pwsh|wscript|cscript|javaw?|ruby|rubyw|perl|php|php-cgi|bash|sh|cmd|mshta|rscript)\.exe$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Keyed by PID; the value is the newest CachedScript, which may link to one older entry
        /// for the same PID through Previous.
        /// </summary>
        private static readonly Dictionary<int, CachedScript> resolved = new Dictionary<int, CachedScript>();

        /// <summary>
        /// Only files with these extensions get a signer lookup in ScriptPathOf, so Python or Node
        /// script files never reach it.
        /// </summary>
        private static readonly HashSet<string> ScriptExtensions = new HashSet<string>(
            new[] { ".ps1", ".psm1", ".psd1", ".ps1xml", ".vbs", ".vbe", ".js", ".jse", ".wsf" },
            StringComparer.OrdinalIgnoreCase);

        // Start time last seen for each running interpreter, so an unchanged process is not resolved again.
        private static readonly Dictionary<int, DateTime> seenStartTimes =
            new Dictionary<int, DateTime>();

        // Image paths already checked against the interpreter pattern.
        private static readonly Dictionary<string, bool> interpreterPaths =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // PIDs with a background lookup running.
        private static readonly HashSet<int> pendingLookups = new HashSet<int>();

        // Options that take the next argument as their value, which would otherwise be taken
        // for the script name.
        private static readonly HashSet<string> PythonValueOptions = new HashSet<string>(StringComparer.Ordinal)
        {
            "-W", "-X", "-Q", "--check-hash-based-pycs"
        };
        /// <summary>
        /// Node and Deno options that consume the following argument; compared ordinally, so case
        /// must match exactly.
        /// </summary>
        private static readonly HashSet<string> NodeValueOptions = new HashSet<string>(StringComparer.Ordinal)
        {
            "-r", "--require", "--import", "--loader", "--experimental-loader", "--env-file",
            "--title", "--input-type", "-C", "--conditions"
        };
        /// <summary>
        /// Java options that take a value, compared ignoring case, unlike the Python and Node sets.
        /// </summary>
        private static readonly HashSet<string> JavaValueOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "-cp", "-classpath", "--class-path", "-p", "--module-path", "--add-modules",
            "--add-opens", "--add-exports"
        };

        /// <summary>
        /// Returns true only when the file-name part matches InterpreterPattern; null, empty, the
        /// literal "System" or a path Path.GetFileName rejects all give false.
        /// </summary>
        public static bool IsInterpreterImage(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath)) return false;
            if (imagePath == "System") return false;

            string fileName;
            try { fileName = Path.GetFileName(imagePath); }
            catch { return false; }
            return InterpreterPattern.IsMatch(fileName ?? "");
        }

        /// <summary>
        /// Picks the argument syntax ParseCommandLine applies. Any name starting with python, such
        /// as python3 or pythonw, is python; unlisted interpreters such as ruby, perl or bash fall
        /// to generic.
        /// </summary>
        private static string InterpreterFamily(string imagePath)
        {
            string name = (Path.GetFileNameWithoutExtension(imagePath) ?? "").ToLowerInvariant();
            if (name.StartsWith("python") || name == "py" || name == "pyw") return "python";
            if (name == "node" || name == "bun") return "node";   // Bun is a Node replacement, not Deno
            if (name == "deno") return "deno";
            if (name == "powershell" || name == "pwsh") return "powershell";
            if (name == "wscript" || name == "cscript") return "wsh";
            if (name == "java" || name == "javaw") return "java";
            if (name == "cmd") return "cmd";
            return "generic";
        }

        // Start time of a PID, or DateTime.MinValue when it cannot be read.
        public static DateTime ProcessStartTime(int pid)
        {
            // PIDs 4 and below are never opened, here or in the other entry points. The start time
            // serves as process identity: two equal reads mean the PID still belongs to the same
            // process.
            if (pid <= 4) return DateTime.MinValue;
            IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (process == IntPtr.Zero) return DateTime.MinValue;
            try
            {
                long creation, exit, kernel, user;
                // GetProcessTimes yields FILETIME ticks, converted as UTC; a zero creation time
                // counts as unreadable.
                return (GetProcessTimes(process, out creation, out exit, out kernel, out user) && creation > 0)
                    ? DateTime.FromFileTimeUtc(creation)
                    : DateTime.MinValue;
            }
            catch { return DateTime.MinValue; }
            finally { CloseHandle(process); }
        }

        // Command line of a PID, or "" when it cannot be read.
        public static string ReadCommandLine(int pid)
        {
            if (pid <= 4) return "";
            if (!commandLineQueryUnsupported)
            {
                IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
                if (process != IntPtr.Zero)
                {
                    try
                    {
                        int size;
                        // The first call passes no buffer and is made only to learn the required
                        // size.
                        int status = NtQueryInformationProcess(process, ProcessCommandLineInformation,
                            IntPtr.Zero, 0, out size);
                        // This status marks the information class as unavailable, and the flag
                        // routes this and every later call to wmic.
                        if (status == unchecked((int)0xC0000003))
                        {
                            commandLineQueryUnsupported = true;
                        }
                        else if (size > 0 && size < 1048576)
                        {
                            // Sizes outside 1 byte to 1 MiB skip the read and end in an empty
                            // result without trying wmic.
                            IntPtr buffer = Marshal.AllocHGlobal(size);
                            try
                            {
                                if (NtQueryInformationProcess(process, ProcessCommandLineInformation,
                                        buffer, size, out size) == 0)
                                {
                                    // The header's Buffer points into this same allocation, so the
                                    // text must be copied before FreeHGlobal runs. Length counts
                                    // bytes, hence the halving, e.g. 24 bytes give 12 characters.
                                    UnicodeString text = (UnicodeString)Marshal.PtrToStructure(buffer, typeof(UnicodeString));
                                    if (text.Buffer != IntPtr.Zero && text.Length > 0)
                                        return Marshal.PtrToStringUni(text.Buffer, text.Length / 2) ?? "";
                                    return "";
                                }
                            }
                            finally { Marshal.FreeHGlobal(buffer); }
                        }
                    }
                    catch {}
                    finally { CloseHandle(process); }
                }
                // Every failure lands here. wmic is tried only when this call has just found the
                // native query unsupported; otherwise the result is empty.
                if (!commandLineQueryUnsupported) return "";
            }
            return ReadCommandLineViaWmic(pid);
        }

        /// <summary>
        /// Returns null unless the address is positive and the full length was copied, so a partial
        /// read counts as a failure.
        /// </summary>
        private static byte[] ReadMemory(IntPtr process, long address, int length)
        {
            byte[] buffer = new byte[length];
            IntPtr read;
            return (address > 0 && ReadProcessMemory(process, new IntPtr(address), buffer, new IntPtr(length), out read)
                    && read.ToInt64() == length) ? buffer : null;
        }

        // Reads a UNICODE_STRING from the process parameters in the PEB.
        public static string ReadCommandLineFromPeb(int pid)
        {
            if (pid <= 4) return "";
            // Needs memory-read rights, which the limited handle used elsewhere lacks; a process
            // that cannot be opened gives "".
            IntPtr process = OpenProcess(ProcessQueryInformation | ProcessVmRead, false, pid);
            if (process == IntPtr.Zero) return "";
            try
            {
                int returned;
                IntPtr wow64Peb = IntPtr.Zero;

                // A 32-bit host reads 32-bit layouts. A 64-bit host switches to them when the
                // target reports a nonzero WOW64 PEB address, which then replaces the one from
                // ProcessBasicInformation.
                bool is32Bit = IntPtr.Size == 4;
                if (!is32Bit)
                    if (NtQueryInformationProcess(process, 26, ref wow64Peb, IntPtr.Size, out returned) == 0 && wow64Peb != IntPtr.Zero) is32Bit = true; // ProcessWow64Information
                long peb;
                if (wow64Peb != IntPtr.Zero)
                    peb = wow64Peb.ToInt64();
                else
                {
                    ProcessBasicInformation info = new ProcessBasicInformation();
                    if (NtQueryInformationProcess(process, 0, ref info,
                            Marshal.SizeOf(typeof(ProcessBasicInformation)), out returned) != 0) return "";
                    peb = info.PebBaseAddress.ToInt64();
                }
                // Each branch reads the structure pointer stored in the PEB, then a UNICODE_STRING
                // inside that structure: a 16-bit byte length at its start and the text address
                // after it, 4 or 8 bytes wide depending on the layout.
                byte[] data; long parameters; int length; long textAddress;
                if (is32Bit)
                {
                    data = ReadMemory(process, peb + 0x10, 4);
                    if (data == null) return "";
                    parameters = BitConverter.ToUInt32(data, 0);
                    data = ReadMemory(process, parameters + 0x24, 8);
                    if (data == null) return "";
                    length = BitConverter.ToUInt16(data, 0);
                    textAddress = BitConverter.ToUInt32(data, 4);
                    // Lengths of zero or of 4096 bytes and more are not read and give "".
                    data = (length > 0 && length < 4096) ? ReadMemory(process, textAddress, length) : null;
                }
                else
                {
                    data = ReadMemory(process, peb + 0x20, 8);
                    if (data == null) return "";
                    parameters = BitConverter.ToInt64(data, 0);
                    data = ReadMemory(process, parameters + 0x38, 16);
                    if (data == null) return "";
                    length = BitConverter.ToUInt16(data, 0);
                    textAddress = BitConverter.ToInt64(data, 8);
                    data = (length > 0 && length < 4096) ? ReadMemory(process, textAddress, length) : null;
                }
                return data == null ? "" : Encoding.Unicode.GetString(data);
            }
            catch { return ""; }
            finally { CloseHandle(process); }
        }

        // Fallback for systems where the native command line query is not supported.
        private static string ReadCommandLineViaWmic(int pid)
        {
            try
            {
                // Asks wmic for this one process in key=value form, which yields a
                // "CommandLine=..." line when the value can be read.
                ProcessStartInfo startInfo = new ProcessStartInfo("wmic",
                    "process where processid=" +
                    pid.ToString(CultureInfo.InvariantCulture) +
                    " get commandline /value");
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                using (Process wmic = Process.Start(startInfo))
                {
                    // Standard output is read to its end before waiting, so a full pipe cannot
                    // stall the child; the wait is capped at ten seconds.
                    string output = wmic.StandardOutput.ReadToEnd();
                    wmic.WaitForExit(10000);
                    foreach (string rawLine in output.Split('\n'))
                    {
                        string line = rawLine.Trim();
                        // Trim removes the carriage return left by splitting on \n alone, and the
                        // 12 characters of "CommandLine=" are then cut off.
                        if (line.StartsWith("CommandLine=",
                                StringComparison.OrdinalIgnoreCase))
                            return line.Substring(12);
                    }
                }
            }
            catch {}
            return "";
        }

        // Script for (pid, path), from the cache when both still hold. A recycled PID with a
        // different start time is resolved afresh.
        public static ScriptPackage ResolveScript(int pid, string imagePath,
                                                  DateTime? expectedStart = null)
        {
            // Images that are not interpreters, and low PIDs, give null without touching the
            // cache.
            if (pid <= 4 || !IsInterpreterImage(imagePath)) return null;

            // Read once here and again after parsing, so the two values bracket the command-line
            // read.
            DateTime started = ProcessStartTime(pid);
            lock (resolved)
            {
                CachedScript head;
                if (resolved.TryGetValue(pid, out head))
                {
                    CachedScript match = FindCachedMatch(head, imagePath, expectedStart, started);
                    if (match != null) return match.Script;
                }
            }

            // A process that started after the moment asked about is not the one that was asked about.
            if (expectedStart != null && started != DateTime.MinValue && started > expectedStart.Value.AddSeconds(StartTimeToleranceSeconds))
                return null;

            // For the check above, take a process expected to start at 10:00:00: a PID whose start
            // reads 10:00:03 is past the two-second tolerance and gives null. An unreadable start
            // skips the check. An empty command line gives null and caches nothing.
            string commandLine = ReadCommandLine(pid);
            if (commandLine.Length == 0) return null;
            // The PEB string is passed as ParseCommandLine's directory argument, which matters
            // only for a relative script path and only when the string itself is rooted.
            ScriptPackage script = ParseCommandLine(imagePath, commandLine, ReadCommandLineFromPeb(pid));
            // The PID was reused while it was being read.
            DateTime startedAfter = ProcessStartTime(pid);
            // Any difference, including one read becoming unreadable, means the PID may have
            // changed hands during the read, so nothing is returned or cached.
            if (startedAfter != started) return null;

            // ParseCommandLine always returns a package, so every successful read is stored under
            // the first start time.
            if (script != null)
            {
                Store(pid, new CachedScript
                {
                    ImagePath = imagePath,
                    Script = script,
                    CachedAt = DateTime.UtcNow,
                    StartTime = started
                });
            }
            return script;
        }

        /// <summary>
        /// Walks from the newest entry to the older one, skipping entries for another image path or
        /// cached twelve hours ago or more. With an expected start, the first entry whose own start
        /// is unknown, or no more than two seconds after it, wins. Without one, the entry must have
        /// exactly the current start time; when that is unreadable, only the newest entry is
        /// accepted.
        /// </summary>
        private static CachedScript FindCachedMatch(CachedScript head, string imagePath, DateTime? expectedStart, DateTime started)
        {
            for (CachedScript entry = head; entry != null; entry = entry.Previous)
            {
                if (!string.Equals(entry.ImagePath, imagePath, StringComparison.OrdinalIgnoreCase)) continue;
                if ((DateTime.UtcNow - entry.CachedAt).TotalHours >= CacheLifetimeHours) continue;
                if (expectedStart != null)
                {
                    // E.g. with an expected start of 10:00:00 and entries started at 10:05
                    // (newest) and 09:30, the newer is rejected and the older returned, so a late
                    // query about an ended process still finds its script.
                    if (entry.StartTime == DateTime.MinValue || entry.StartTime <= expectedStart.Value.AddSeconds(StartTimeToleranceSeconds))
                        return entry;
                }
                else if (entry.StartTime == started || (started == DateTime.MinValue && entry == head))
                {
                    return entry;
                }
            }
            return null;
        }

        // Newest first, so a PID resolves to the script the process is running now.
        private static void Store(int pid, CachedScript entry)
        {
            lock (resolved)
            {
                if (resolved.Count > MaxCachedProcesses)
                    foreach (int stale in resolved.OrderBy(item => item.Value.CachedAt).Take(1000)
                                                  .Select(item => item.Key).ToList())
                        resolved.Remove(stale);

                CachedScript existing;
                if (resolved.TryGetValue(pid, out existing) && existing.StartTime != entry.StartTime)
                {
                    entry.Previous = existing;
                    existing.Previous = null;   // older than entry now, so it cannot chain onward
                }
                resolved[pid] = entry;
            }
        }

        /// <summary>
        /// Drops current and previous entries for the PID together; seenStartTimes is left
        /// unchanged.
        /// </summary>
        public static void ForgetProcess(int pid)
        {
            lock (resolved) resolved.Remove(pid);
        }

        /// <summary>
        /// Compares only the last extension, ignoring case: "run.PS1" is true, "run.ps1.txt" false.
        /// A path GetExtension rejects gives false.
        /// </summary>
        public static bool HasScriptExtension(string path)
        {
            try { return !string.IsNullOrEmpty(path) && ScriptExtensions.Contains(Path.GetExtension(path)); }
            catch { return false; }
        }

        /// <summary>
        /// Only packages whose Signature holds a path with a listed extension get a value.
        /// ParseCommandLine sets Signature for an existing rooted file. The value is whatever
        /// TrafficMonitor.GetSigner returns for that file, with empty turned into null.
        /// </summary>
        public static string ScriptPathOf(ScriptPackage script)
        {
            if (script == null || script.Signature.Length == 0 || !HasScriptExtension(script.Signature)) return null;
            string signer = TrafficMonitor.GetSigner(script.Signature);
            return string.IsNullOrEmpty(signer) ? null : signer;
        }

        // Interpreter instances already running when the monitor starts.
        public static void ScanRunningInterpreters()
        {
            // Matches on process name plus ".exe", since only the name is known before opening the
            // process. A PID already recorded with the same start time is skipped, so repeated
            // scans resolve only new or recycled processes. All exceptions are swallowed, both per
            // process and overall.
            try
            {
                var alive = new HashSet<int>();

                foreach (Process process in Process.GetProcesses())
                {
                    using (process)
                    {
                        string imageName;
                        int pid;
                        try
                        {
                            // ProcessName and Id can throw for a process that exits mid-scan; such
                            // a process is skipped.
                            imageName = process.ProcessName + ".exe";
                            pid = process.Id;
                        }
                        catch { continue; }

                        if (pid <= 4 || !InterpreterPattern.IsMatch(imageName)) continue;
                        alive.Add(pid);

                        DateTime started = ProcessStartTime(pid);
                        lock (seenStartTimes)
                        {
                            DateTime known;
                            if (seenStartTimes.TryGetValue(pid, out known) && known == started) continue;
                            seenStartTimes[pid] = started;
                        }

                        // The full path is needed because ResolveScript and the cache compare
                        // image paths, not names.
                        string path = ExecutablePath(pid);
                        if (string.IsNullOrEmpty(path)) continue;
                        try { ResolveScript(pid, path); } catch {}
                    }
                }

                // Removes PIDs absent from this scan, keeping the dictionary limited to
                // interpreters running now.
                lock (seenStartTimes)
                    foreach (int gone in seenStartTimes.Keys.Where(id => !alive.Contains(id)).ToList())
                        seenStartTimes.Remove(gone);
            }
            catch {}
        }

        /// <summary>
        /// Each reported start is resolved synchronously inside the event handler, and only while
        /// TrafficMonitor.Running is true.
        /// </summary>
        public static void HookStartedEvents()
        {
            ProcessStartWatcher.Started += (pid, path) =>
            {
                if (TrafficMonitor.Running) ResolveAndCache(pid, path);
            };
        }

        /// <summary>
        /// Records the start time first so a later ScanRunningInterpreters pass skips this process,
        /// then resolves; any exception becomes null.
        /// </summary>
        public static ScriptPackage ResolveAndCache(int pid, string imagePath)
        {
            if (pid <= 4 || !IsInterpreterImage(imagePath)) return null;

            DateTime started = ProcessStartTime(pid);
            lock (seenStartTimes) seenStartTimes[pid] = started;

            try { return ResolveScript(pid, imagePath); }
            catch { return null; }
        }

        /// <summary>
        /// Replaces the PID's whole chain with one entry whose StartTime stays DateTime.MinValue.
        /// FindCachedMatch accepts such an entry for any expected start, but without one only when
        /// the current start is also unreadable.
        /// </summary>
        internal static void CacheResult(int pid, string imagePath, ScriptPackage script, DateTime cachedAt)
        {
            lock (resolved)
            {
                resolved[pid] = new CachedScript
                {
                    ImagePath = imagePath,
                    Script = script,
                    CachedAt = cachedAt
                };
            }
        }

        /// <summary>
        /// Goes through Store, so unlike CacheResult it chains to a previous entry with another
        /// start time and can trigger eviction.
        /// </summary>
        internal static void CacheResultWithStart(int pid, string imagePath, ScriptPackage script, DateTime cachedAt, DateTime started)
        {
            Store(pid, new CachedScript
            {
                ImagePath = imagePath,
                Script = script,
                CachedAt = cachedAt,
                StartTime = started
            });
        }

        /// <summary>
        /// Looks only at the newest entry and checks neither its age nor the process start time.
        /// </summary>
        public static ScriptPackage TryGetCached(int pid, string imagePath)
        {
            CachedScript cached;
            lock (resolved)
                return resolved.TryGetValue(pid, out cached)
                    && string.Equals(cached.ImagePath, imagePath, StringComparison.OrdinalIgnoreCase)
                    ? cached.Script : null;
        }

        /// <summary>
        /// Returns "inline code" when Inline is set and null for interactive sessions. Otherwise it
        /// returns the label up to its first " (", e.g. "run.py (c:\tools\run.py)" gives "run.py".
        /// </summary>
        public static string DisplayName(ScriptPackage script)
        {
            if (script == null) return null;
            if (script.Inline) return "inline code";
            if (script.Source.StartsWith("interactive:", StringComparison.Ordinal)) return null;
            int cut = script.Label.IndexOf(" (", StringComparison.Ordinal);
            return cut > 0 ? script.Label.Substring(0, cut) : script.Label;
        }

        // Resolves the script of an interpreter on the thread pool, once per PID at a time.
        public static void QueueResolve(int pid, string imagePath)
        {
            // Cheap checks run on the caller's thread before anything is queued: a memoized
            // interpreter test, a ten-minute freshness test on the newest cache entry and a cap on
            // pending lookups.
            if (pid <= 4 || string.IsNullOrEmpty(imagePath)) return;

            bool isInterpreter;
            lock (interpreterPaths)
            {
                if (!interpreterPaths.TryGetValue(imagePath, out isInterpreter))
                {
                    isInterpreter = IsInterpreterImage(imagePath);
                    // The memo is cleared in full once it passes 5000 paths, not trimmed.
                    if (interpreterPaths.Count > 5000) interpreterPaths.Clear();
                    interpreterPaths[imagePath] = isInterpreter;
                }
            }
            if (!isInterpreter) return;

            lock (resolved)
            {
                CachedScript cached;
                // Only the newest entry's image path and age are looked at here; start time plays
                // no part.
                if (resolved.TryGetValue(pid, out cached)
                    && string.Equals(cached.ImagePath, imagePath, StringComparison.OrdinalIgnoreCase)
                    && (DateTime.UtcNow - cached.CachedAt).TotalMinutes < 10) return;
            }

            // A PID already pending is not queued twice, and once more than 200 are pending, new
            // requests are dropped.
            lock (pendingLookups) { if (pendingLookups.Count > 200 || !pendingLookups.Add(pid)) return; }

            // The finally clears the pending mark even when ResolveScript throws, so the PID can
            // be queued again.
            ThreadPool.QueueUserWorkItem(state => {
                try { ResolveScript(pid, imagePath); }
                catch {}
                finally { lock (pendingLookups) pendingLookups.Remove(pid); }
            });
        }

        /// <summary>
        /// Splitting follows CommandLineToArgvW's quoting and backslash rules, and the first item
        /// is the program name. Every string is copied out before the array is freed.
        /// </summary>
        internal static List<string> SplitCommandLine(string commandLine)
        {
            var arguments = new List<string>();
            if (string.IsNullOrEmpty(commandLine)) return arguments;
            int count;
            IntPtr argv = CommandLineToArgvW(commandLine, out count);
            if (argv == IntPtr.Zero) return arguments;
            try
            {
                for (int index = 0; index < count; index++)
                    arguments.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, index * IntPtr.Size)) ?? "");
            }
            finally { LocalFree(argv); }
            return arguments;
        }

        /// <summary>
        /// Scans arguments from index 1, past the program name, and stops at the first script path,
        /// module name or inline code, with the family choosing the syntax. The finding becomes
        /// Source, a lowercase grouping key, and Label, for display. When nothing is found, the
        /// package describes an interactive session. Note keeps the raw command line cut to 1000
        /// characters.
        /// </summary>
        public static ScriptPackage ParseCommandLine(string imagePath, string commandLine, string workingDirectory = null)
        {
            List<string> arguments = SplitCommandLine(commandLine);
            ScriptPackage script = new ScriptPackage { Note = Shorten(commandLine, 1000) };

            string family = InterpreterFamily(imagePath);
            string image = TrafficMonitor.FileNameOnly(imagePath).ToLowerInvariant();
            string scriptPath = null, inlineCode = null, moduleName = null;

            for (int i = 1; i < arguments.Count && scriptPath == null && inlineCode == null && moduleName == null; i++)
            {
                string argument = arguments[i];
                if (argument.Length == 0) continue;
                // next is "" past the last argument, so an option like -c given last still ends
                // the scan, with empty code.
                string next = i + 1 < arguments.Count ? arguments[i + 1] : "";

                switch (family)
                {
                    case "python":
                        // E.g. "python -W ignore app.py": -W consumes "ignore" through i++, and
                        // "app.py" becomes the script path.
                        if (argument == "-c") inlineCode = next;
                        else if (argument == "-m") moduleName = next;
                        else if (argument == "-") inlineCode = "(from standard input)";
                        else if (argument.StartsWith("-")) { if (PythonValueOptions.Contains(argument)) i++; }
                        else scriptPath = argument;
                        break;

                    case "node":
                    case "deno":
                        // Deno's run and task subcommands are passed over, so "deno run main.ts"
                        // yields main.ts; Bun follows the same rules as Node.
                        if (family == "deno" && (argument == "run" || argument == "task")) break;
                        if (argument == "-e" || argument == "--eval" || argument == "-p" || argument == "--print") inlineCode = next;
                        else if (argument.StartsWith("-")) { if (NodeValueOptions.Contains(argument)) i++; }
                        else scriptPath = argument;
                        break;

                    case "powershell":
                    {
                        // Options match ignoring case. Command options take all remaining
                        // arguments as code, with "(encoded) " prefixed for the -e forms, which
                        // are not decoded. Listed value options skip their value, and other dash
                        // options are skipped alone.
                        string option = argument.ToLowerInvariant();
                        if (option == "-file" || option == "-f")
                            scriptPath = next;
                        else if (option == "-command" || option == "-c" || option == "-encodedcommand"
                                 || option == "-enc" || option == "-e" || option == "-ec")
                            inlineCode = (option.StartsWith("-e") ? "(encoded) " : "")
                                         + string.Join(" ", arguments.Skip(i + 1).ToArray());
                        else if (option == "-executionpolicy" || option == "-ep" || option == "-windowstyle"
                                 || option == "-w" || option == "-workingdirectory" || option == "-wd"
                                 || option == "-configurationname" || option == "-version" || option == "-v"
                                 || option == "-psconsolefile" || option == "-inputformat"
                                 || option == "-outputformat" || option == "-settingsfile")
                            i++;
                        else if (!argument.StartsWith("-"))
                        {
                            // A bare argument is a script only if it ends in .ps1; anything else
                            // is joined with what follows as a command.
                            if (argument.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)) scriptPath = argument;
                            else inlineCode = string.Join(" ", arguments.Skip(i).ToArray());
                        }
                        break;
                    }

                    case "wsh":
                        // Arguments starting with // are host options; the first other argument is
                        // the script, whatever its extension.
                        if (!argument.StartsWith("//")) scriptPath = argument;
                        break;

                    case "java":
                        // E.g. "java -cp lib app.Main" skips lib and yields the module "class
                        // app.Main"; -jar takes the next argument as a file path.
                        if (argument == "-jar") scriptPath = next;
                        else if (JavaValueOptions.Contains(argument)) i++;
                        else if (!argument.StartsWith("-")) moduleName = "class " + argument;
                        break;

                    case "cmd":
                    {
                        string option = argument.ToLowerInvariant();
                        // Only /c, /k and /r start a command; other arguments are passed over. If
                        // the following argument, stripped of quotes and spaces, ends in .bat or
                        // .cmd, it is the script. Otherwise all the rest is inline code, possibly
                        // empty.
                        if (option == "/c" || option == "/k" || option == "/r")
                        {
                            string rest = string.Join(" ", arguments.Skip(i + 1).ToArray()).Trim();
                            string first = i + 1 < arguments.Count ? arguments[i + 1].Trim('"', ' ') : "";
                            if (first.EndsWith(".bat", StringComparison.OrdinalIgnoreCase)
                                || first.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase))
                                scriptPath = first;
                            else
                                inlineCode = rest;
                        }
                        break;
                    }

                    default:
                        // Generic interpreters share one rule: -e, -c, -r or --eval take the next
                        // argument as code, other dash options are skipped alone, and the first
                        // plain argument is the script.
                        if (argument == "-e" || argument == "-c" || argument == "-r" || argument == "--eval") inlineCode = next;
                        else if (!argument.StartsWith("-")) scriptPath = argument;
                        break;
                }
            }

            // An empty script path, e.g. from -File given last, ends the scan and then falls
            // through to the interactive case.
            if (scriptPath != null && scriptPath.Length > 0)
            {
                string fullPath = scriptPath;
                try
                {
                    // Rooted paths are normalized. Relative ones are joined to the directory
                    // argument only when it is rooted, else kept as typed; GetFullPath errors
                    // leave the path unchanged.
                    if (Path.IsPathRooted(scriptPath))
                        fullPath = Path.GetFullPath(scriptPath);
                    else if (!string.IsNullOrEmpty(workingDirectory) && Path.IsPathRooted(workingDirectory))
                        fullPath = Path.GetFullPath(Path.Combine(workingDirectory, scriptPath));
                }
                catch { }
                // Lowercasing and turning / into \ give one Source per file however it was typed,
                // e.g. C:/Tools/Run.py becomes c:\tools\run.py.
                script.Source = fullPath.ToLowerInvariant().Replace('/', '\\');
                script.Label = TrafficMonitor.FileNameOnly(fullPath)
                               + (Path.IsPathRooted(fullPath) ? " (" + fullPath + ")" : " (relative path - started in another folder)");
                // Signature and Hash are set only for a file that exists now, so a relative or
                // missing script has neither.
                if (Path.IsPathRooted(fullPath) && File.Exists(fullPath))
                {
                    script.Signature = fullPath;
                    script.Hash = TrafficMonitor.GetFileHash(fullPath) ?? "";
                }
            }
            else if (moduleName != null)
            {
                // The "class " prefix from the Java branch selects the class: form, e.g. "class
                // App.Main" becomes "class:app.main", while "http.server" becomes
                // "module:http.server".
                script.Source = (moduleName.StartsWith("class ") ? "class:" + moduleName.Substring(6)
                                                                 : "module:" + moduleName).ToLowerInvariant();
                script.Label = moduleName.StartsWith("class ") ? "Java " + moduleName : "module " + moduleName;
            }
            else if (inlineCode != null)
            {
                // Inline code is keyed by interpreter file name plus fingerprint, e.g.
                // "inline:python.exe:" and 16 hex digits, so the same code from the same
                // interpreter groups together despite whitespace changes.
                script.Source = "inline:" + image + ":" + Fingerprint(inlineCode);
                script.Label = "inline code: " + Shorten(inlineCode.Replace('\r', ' ').Replace('\n', ' '), 120);
            }
            else
            {
                script.Source = "interactive:" + image;
                script.Label = "no script (interactive " + image + ")";
            }

            return script;
        }

        /// <summary>
        /// Collapses each whitespace run to one space and trims. It then hashes the UTF-8 bytes
        /// with SHA-256 and keeps the first 16 hex digits in lowercase. E.g. "print(1)\n" and "
        /// print(1)" give the same value; null counts as empty.
        /// </summary>
        internal static string Fingerprint(string code)
        {
            string normalized = Regex.Replace(code ?? "", @"\s+", " ").Trim();
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized)))
                    .Replace("-", "").Substring(0, 16).ToLowerInvariant();
            }
        }

        /// <summary>
        /// "..." is appended after cutting, so a result can be three characters longer than
        /// maxLength.
        /// </summary>
        private static string Shorten(string text, int maxLength)
        {
            text = text ?? "";
            return text.Length > maxLength ? text.Substring(0, maxLength) + "..." : text;
        }

        /// <summary>
        /// Returns null when the process cannot be opened or the query fails, e.g. for a path
        /// longer than the 1024-character buffer. On success, size holds the character count
        /// written.
        /// </summary>
        public static string ExecutablePath(int pid)
        {
            IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (process == IntPtr.Zero) return null;
            try
            {
                StringBuilder name = new StringBuilder(1024);
                int size = name.Capacity;
                return QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString(0, size) : null;
            }
            finally { CloseHandle(process); }
        }

        // PIDs of running instances of an interpreter whose resolved script has the given source.
        public static List<int> FindProcessesRunning(string imagePath, string source)
        {
            // Candidates found by process name are kept only if the full image path matches
            // ignoring case and ResolveScript, from cache or fresh, gives exactly this Source.
            // Failures are skipped one process at a time.
            var matches = new List<int>();
            string processName;
            try { processName = Path.GetFileNameWithoutExtension(imagePath); } catch { return matches; }
            Process[] candidates;
            try { candidates = Process.GetProcessesByName(processName); } catch { return matches; }

            foreach (Process candidate in candidates)
            {
                using (Process owned = candidate)
                    try
                    {
                        string path = ExecutablePath(candidate.Id);
                        if (path == null || !string.Equals(path, imagePath, StringComparison.OrdinalIgnoreCase))
                            continue;
                        ScriptPackage script = ResolveScript(candidate.Id, path);
                        if (script != null && script.Source == source) matches.Add(candidate.Id);
                    }
                    catch {}
            }
            return matches;
        }

        /// <summary>
        /// Waits up to three seconds for the exit, then drops the PID from the cache. A true result
        /// does not prove the exit finished, and on any exception the cache is left untouched.
        /// </summary>
        public static bool KillProcess(int pid)
        {
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    process.Kill();
                    process.WaitForExit(3000);
                }
                ForgetProcess(pid);
                return true;
            }
            catch { return false; }   // already dead, or not ours to end
        }

        /// <summary>
        /// One cached resolution. ImagePath and StartTime tie it to a process, CachedAt drives
        /// expiry and eviction, and Previous links to the entry for an earlier process with the
        /// same PID.
        /// </summary>
        private sealed class CachedScript
        {
            public string ImagePath;
            public ScriptPackage Script;
            public DateTime CachedAt;
            public DateTime StartTime;
            public CachedScript Previous;
        }

        /// <summary>
        /// Native UNICODE_STRING layout: both lengths count bytes, and the text at Buffer need not
        /// end in a terminator.
        /// </summary>
        private struct UnicodeString
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Filled by information class 0, and only PebBaseAddress is read. Using IntPtr fields
        /// makes the size follow the host's bitness.
        /// </summary>
        private struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }
    }
}
