using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace App
{
    // Works out how the installer was launched: from its arguments, the environment and the
    // chain of parent processes.
    internal static class ProcessAncestry
    {
        // CreateToolhelp32Snapshot flag - include all processes in the snapshot.
        private const uint SnapshotProcesses = 0x00000002;

        // PROCESSENTRY32W.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessEntry
        {
            public uint Size;                // dwSize - must hold Marshal.SizeOf before Process32First
            public uint Usage;               // cntUsage
            public uint ProcessId;           // th32ProcessID
            public IntPtr DefaultHeapId;     // th32DefaultHeapID
            public uint ModuleId;            // th32ModuleID
            public uint ThreadCount;         // cntThreads
            public uint ParentProcessId;     // th32ParentProcessID
            public int PriorityClassBase;    // pcPriClassBase
            public uint Flags;               // dwFlags
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string ExeFile;           // szExeFile
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Process32FirstW(IntPtr hSnapshot, ref ProcessEntry lppe);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Process32NextW(IntPtr hSnapshot, ref ProcessEntry lppe);

        // Decides which manager launched the installer.
        //   /source=<name> or -source=<name> - explicit; a name of 1 to 20 characters, lower-cased.
        //   ChocolateyPackageName set, or choco.exe/chocolatey.exe among the parent processes - "chocolatey".
        //   winget.exe, AppInstallerCli.exe or WindowsPackageManagerServer.exe among the parents - "winget".
        //   anything else - "silent" for a silent run, otherwise "download".
        public static string GetInstallSource(string[] args, bool silent)
        {
            foreach (string arg in args ?? new string[0])
            {
                string text = (arg ?? "").Trim();
                if (text.StartsWith("/source=", StringComparison.OrdinalIgnoreCase) || text.StartsWith("-source=", StringComparison.OrdinalIgnoreCase))
                {
                    // Substring(8) skips the prefix, since "/source=" and "-source=" are both
                    // eight characters long; surrounding quotes are removed, so /source="Winget"
                    // gives "winget".
                    string source = text.Substring(8).Trim().Trim('"').ToLowerInvariant();
                    // An empty value or one longer than 20 characters is ignored and the search
                    // goes on to the next argument.
                    if (source.Length > 0 && source.Length <= 20) return source;
                }
            }
            // A failed snapshot or environment read must not stop the installer, so any exception
            // falls through to the silent/download default.
            try
            {
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ChocolateyPackageName"))) return "chocolatey";
                foreach (string name in GetParentProcessNames())
                {
                    if (name == "choco.exe" || name == "chocolatey.exe") return "chocolatey";
                    if (name == "winget.exe" || name == "appinstallercli.exe" || name == "windowspackagemanagerserver.exe") return "winget";
                }
            }
            catch { }
            return silent ? "silent" : "download";
        }

        // File names of our ancestors (immediate parent first), lower-case, at most eight levels;
        // stops at a cycle or a parent that is no longer running.
        internal static List<string> GetParentProcessNames()
        {
            List<string> names = new List<string>();
            Dictionary<int, KeyValuePair<int, string>> processes = new Dictionary<int, KeyValuePair<int, string>>(); // pid -> (parent, exe file name, lowercase)
            IntPtr snapshot = CreateToolhelp32Snapshot(SnapshotProcesses, 0);
            if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1)) return names;
            try
            {
                ProcessEntry entry;
                entry = new ProcessEntry();
                // Process32FirstW fails unless dwSize holds the size of the marshalled structure.
                entry.Size = (uint)Marshal.SizeOf(typeof(ProcessEntry));
                if (Process32FirstW(snapshot, ref entry))
                {
                    do
                    {
                        // A process ID that appears twice keeps its last entry.
                        processes[(int)entry.ProcessId] = new KeyValuePair<int, string>((int)entry.ParentProcessId, (entry.ExeFile ?? "").ToLowerInvariant());
                    } while (Process32NextW(snapshot, ref entry));
                }
            }
            finally { CloseHandle(snapshot); }
            // The walk starts from this process's own entry, and the first name added is its
            // direct parent.
            int current = Process.GetCurrentProcess().Id;
            HashSet<int> seen = new HashSet<int> { current };
            for (int depth = 0; depth < 8; depth++)
            {
                KeyValuePair<int, string> self;
                if (!processes.TryGetValue(current, out self)) break;
                int parentId = self.Key;
                // Parent ID 0 ends the chain. A parent ID already visited means the IDs loop,
                // which can happen when a dead parent's ID has been reused, so the walk stops
                // there.
                if (parentId == 0 || !seen.Add(parentId)) break;
                KeyValuePair<int, string> parent;
                // A parent that has already exited has no entry in the snapshot, so the chain ends
                // at it.
                if (!processes.TryGetValue(parentId, out parent)) break;
                names.Add(Path.GetFileName(parent.Value));
                current = parentId;
            }
            return names;
        }
    }
}
