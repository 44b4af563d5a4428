/*
 * Reports each newly started process to Started subscribers as a PID plus executable path, and
 * reads a process's parent chain from a toolhelp snapshot. StartWatching tries the WMI queries in
 * order and keeps the first watcher that starts. Each arriving event goes to a StartEventHandler,
 * which reads the PID in the shape that query delivers, resolves the path through
 * ProcessTree.GetProcessPath and calls every subscriber. ProcessTree opens processes with limited
 * query rights to read creation times and image paths. ParentsOf walks the snapshot's parent map
 * upward and uses creation times to drop links to reused PIDs.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;

// Watches new processes as they start, so a program is seen at launch,
// not seconds or minutes later when its connections show up.
// Win32_ProcessStartTrace is tried first; if it cannot be used, the
// instance-creation query is the fallback at about 0.5 s resolution.
namespace App.Controls
{
    static class ProcessStartWatcher
    {
        // pid, program path
        public static event Action<int, string> Started;
        /// <summary>
        /// Status sink for start-up results and handler errors; the empty delegate lets it be
        /// called without a null check.
        /// </summary>
        public static Action<string> OnStatus = delegate { };
        /// <summary>
        /// Holds a readable label of the query that started, and stays empty when none could be
        /// used.
        /// </summary>
        public static string WatchMode = "";
        /// <summary>
        /// The single active watcher; once it is set, further StartWatching calls return at once.
        /// </summary>
        static ManagementEventWatcher watcher;
        /// <summary>
        /// Order matters: the trace query is tried first, and the polled instance-creation query
        /// only if the first one throws.
        /// </summary>
        static readonly string[] queries = new[] { "SELECT * FROM Win32_ProcessStartTrace", "SELECT * FROM __InstanceCreationEvent WITHIN 0.5 WHERE TargetInstance ISA 'Win32_Process'" };
        public static void StartWatching()
        {
            if (watcher != null) return;
            // errors gathers one bracketed note per failed query, taken from the text after the
            // 14-character "SELECT * FROM " prefix and cut to 40 characters, so the final status
            // says why each query was refused.
            var errors = ""; foreach (var query in queries)
            {
                try
                {
                    var handler = new StartEventHandler();
                    // The trace event carries ProcessID on the event itself, while the
                    // instance-creation event nests a Win32_Process under TargetInstance, and this
                    // flag tells the handler which shape to read. For the first query the class
                    // name sits at index 14, so the test is true.
                    handler.UseStartTrace = query.IndexOf("Win32_ProcessStartTrace", StringComparison.Ordinal) > 0;
                    var candidate = new ManagementEventWatcher(new ManagementScope(@"root\cimv2"), new EventQuery(query));
                    candidate.EventArrived += handler.OnEventArrived;
                    // watcher is assigned only after Start succeeds, so a query that throws in
                    // Start leaves it null and the loop moves on.
                    candidate.Start(); watcher = candidate;
                    WatchMode = handler.UseStartTrace ? "process trace" : "process events every 0.5 s";
                    OnStatus("watching program starts (" + WatchMode + ")" + (errors.Length > 0 ? " - before:" + errors : ""));
                    return;
                }
                catch (Exception ex) { errors += " [" + query.Substring(14, Math.Min(40, query.Length - 14)) + ": " + ex.Message.Trim() + "]"; }
            }
            // Reached only when every query threw; watcher stays null, so a later call tries both
            // queries again.
            OnStatus("program starts cannot be watched" + errors + " - ClickFix checks connections only, scripts are noted every 3 s");
        }
        /// <summary>
        /// Started is copied into a local so a concurrent unsubscribe cannot null it mid-call. PIDs
        /// 0 to 4 are skipped as system entries, and an empty path means the process could not be
        /// opened, so nothing is raised.
        /// </summary>
        sealed class StartEventHandler { public bool UseStartTrace; public void OnEventArrived(object sender, EventArrivedEventArgs e) { try { var handlers = Started; if (handlers == null) return; int pid; if (UseStartTrace) pid = Convert.ToInt32(e.NewEvent["ProcessID"]); else { var target = e.NewEvent["TargetInstance"] as ManagementBaseObject; if (target == null) return; pid = Convert.ToInt32(target["ProcessId"]); } if (pid <= 4) return; var path = WinFwView.ProcessTree.GetProcessPath(pid); if (path.Length == 0) return; // already gone (short-lived helper)
            // Each subscriber is called on its own, so one that throws is reported through
            // OnStatus and the rest still run.
            foreach (var handler in handlers.GetInvocationList()) { try { ((Action<int, string>)handler)(pid, path); } catch (Exception ex) { OnStatus("program start: " + ex.Message); } } } catch (Exception ex) { OnStatus("program start: " + ex.Message); } } }
    }
}

namespace WinFwView
{
    // Parent chain of a PID, read from a toolhelp snapshot:
    // - a parent must have started before its child - a "parent" that started later
    //   holds a reused PID, so that link is stale and the chain stops there;
    // - System (PID 0/4) ends the chain.
    public static class ProcessTree
    {
        #region P/Invoke
        /// <summary>
        /// Gives an invalid handle on failure, which ParentMap checks against both zero and -1.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32First(IntPtr snap, ref ProcessEntry entry);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32Next(IntPtr snap, ref ProcessEntry entry);
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")] static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool QueryFullProcessImageName(IntPtr h, int flags, System.Text.StringBuilder name, ref int size);
        /// <summary>
        /// Mirrors the PROCESSENTRY32W layout field for field; ExeFile is a fixed 260-character
        /// buffer, and Size must hold the struct size before the first Process32First call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct ProcessEntry
        {
            public uint Size, Usage, ProcessId;
            public IntPtr DefaultHeapId;
            public uint ModuleId;
            public uint ThreadCount, ParentProcessId;
            public int PriorityBase;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
        }
        const uint TH32CS_SNAPPROCESS = 2;
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        #endregion

        /// <summary>
        /// One link in the chain; Name falls back to "process &lt;pid&gt;" when the path could not
        /// be read.
        /// </summary>
        public sealed class Parent { public int Pid; public string Path = ""; public string Name = ""; public DateTime StartUtc; }

        // The direct parent first, then its parents.
        public static List<Parent> ParentsOf(int pid, int depth = 3)
        {
            var chain = new List<Parent>();
            // PIDs up to 4 are system entries with no useful parents.
            if (pid <= 4) return chain;
            try
            {
                var parents = ParentMap();
                // The parent map is a single snapshot taken up front, and the child's own creation
                // time is the first baseline; if the child cannot be opened, the chain stays
                // empty.
                var child = pid; var childStart = GetCreationTime(child); if (childStart == 0) return chain;
                for (int i = 0; i < depth; i++)
                {
                    int parent;
                    // Stops at a missing entry, at System, or at a self-parent, which would
                    // otherwise repeat until depth ran out.
                    if (!parents.TryGetValue(child, out parent) || parent <= 4 || parent == child) break;   // 0/4 = System: done
                    long parentStart = GetCreationTime(parent);
                    // Example: a child created at tick 500 whose recorded parent was created at
                    // tick 700 means that PID now belongs to a later process, so the walk ends
                    // there.
                    if (parentStart == 0 || parentStart > childStart) break;     // gone, or the PID has been reused since - a stale link
                    var path = GetProcessPath(parent);
                    chain.Add(new Parent { Pid = parent, Path = path, Name = path.Length > 0 ? System.IO.Path.GetFileName(path) : ("process " + parent), StartUtc = DateTime.FromFileTimeUtc(parentStart) });
                    // The parent's start becomes the baseline for the next level, so each link
                    // must be older than the one below it.
                    child = parent; childStart = parentStart;
                }
            }
            catch { }
            // Any failure returns the links gathered so far.
            return chain;
        }
        // svchost.exe <- services.exe <- wininit.exe
        public static string Text(List<Parent> chain)
        {
            // Null and empty chains both give an empty string.
            if (chain == null || chain.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            // Example: the names svchost.exe, services.exe and wininit.exe give "svchost.exe <-
            // services.exe <- wininit.exe".
            foreach (var parent in chain) { if (sb.Length > 0) sb.Append(" <- "); sb.Append(parent.Name); }
            return sb.ToString();
        }
        static Dictionary<int, int> ParentMap()
        {
            // Process ID 0 with the process flag snapshots every process; map keys are PIDs and
            // values are their recorded parent PIDs.
            var map = new Dictionary<int, int>(); var snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return map;
            try
            {
                var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf(typeof(ProcessEntry)) };
                if (Process32First(snap, ref entry)) { do { map[(int)entry.ProcessId] = (int)entry.ParentProcessId; } while (Process32Next(snap, ref entry)); }
            }
            finally { CloseHandle(snap); }
            return map;
        }
        internal static DateTime GetStartTimeUtc(int pid)
        {
            // Returns DateTime.MinValue when the time cannot be read or does not convert, since
            // FromFileTimeUtc throws for out-of-range values.
            var created = GetCreationTime(pid); if (!(created > 0)) return DateTime.MinValue; try { return DateTime.FromFileTimeUtc(created); } catch { return DateTime.MinValue; }
        }
        static long GetCreationTime(int pid)
        {
            // Returns 0 when the process cannot be opened or queried, and callers treat 0 as gone.
            var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid); if (handle == IntPtr.Zero) return 0;
            // creation is a FILETIME count of 100-ns ticks since 1601 UTC, so it can be compared
            // directly and passed to FromFileTimeUtc.
            try { long creation, exit, kernel, user; return GetProcessTimes(handle, out creation, out exit, out kernel, out user) ? creation : 0; }
            finally { CloseHandle(handle); }
        }
        internal static string GetProcessPath(int pid)
        {
            var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid); if (handle == IntPtr.Zero) return "";
            // size goes in as the buffer capacity and comes back as the number of characters
            // written, so ToString(0, size) trims the buffer; flag 0 asks for a Win32 path.
            try { var name = new System.Text.StringBuilder(1024); int size = name.Capacity; return QueryFullProcessImageName(handle, 0, name, ref size) ? name.ToString(0, size) : ""; }
            finally { CloseHandle(handle); }
        }
    }
}
