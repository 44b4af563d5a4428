using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace App.Controls
{
    // Maps process ids to the Windows services running inside them, refreshed at most every five seconds
    internal static class ServiceDirectory
    {
        // One running service: its internal name and the human-readable display name
        public sealed class ServiceInfo
        {
            public string ServiceName;
            public string DisplayName;
        }

        private static DateTime lastRefresh;
        private static Dictionary<int, List<ServiceInfo>> cachedMap = new Dictionary<int, List<ServiceInfo>>();
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Hands out the shared cached dictionary itself, not a copy, so callers must treat it as
        /// read-only; the lock only guards the refresh.
        /// </summary>
        public static Dictionary<int, List<ServiceInfo>> GetCachedServiceMap()
        {
            lock (syncRoot)
            {
                // New connections can ask about it several times a second, so refresh at most every five seconds
                if ((DateTime.UtcNow - lastRefresh).TotalSeconds < 5) return cachedMap;
                Dictionary<int, List<ServiceInfo>> aa = EnumerateServices();
                // If the enumeration fails keep the previous snapshot rather than clearing
                if (aa != null) cachedMap = aa;
                // The timestamp advances even when the enumeration fails, so a failing service
                // manager is retried at most once per five seconds.
                lastRefresh = DateTime.UtcNow;
                return cachedMap;
            }
        }

        // Every running service in a process
        public static List<ServiceInfo> GetServicesForProcess(int aa)
        {
            // Zero and negative ids never appear as keys, since the enumeration skips them, so
            // answer null without touching the cache.
            if (aa <= 0) return null;
            List<ServiceInfo> ab;
            return GetCachedServiceMap().TryGetValue(aa, out ab) ? ab : null;
        }

        // A process's service names, for the popup and the live connections list (svchost.exe alone is useless there)
        public static string GetServiceNames(int aa)
        {
            List<ServiceInfo> ab = GetServicesForProcess(aa);
            if (ab == null || ab.Count == 0) return "";
            List<string> ac = new List<string>();
            foreach (ServiceInfo ad in ab) ac.Add(ad.ServiceName);
            // A shared host (svchost) can run dozens - show the first few so the text stays short
            return ac.Count > 4 ? string.Join(", ", ac.GetRange(0, 4).ToArray()) + " +" + (ac.Count - 4) : string.Join(", ", ac.ToArray());
        }

        // "Dnscache", or "name - display name" when they differ; joined with '; ' (it goes through a comma-separated log field)
        public static string GetServiceDescriptions(int aa)
        {
            List<ServiceInfo> ab = GetServicesForProcess(aa);
            if (ab == null || ab.Count == 0) return "";
            List<string> ac = new List<string>();
            // An empty or null display name, or one equal to the service name, adds no " - "
            // suffix.
            foreach (ServiceInfo ad in ab) ac.Add(ad.ServiceName + ((!string.IsNullOrEmpty(ad.DisplayName) && ad.DisplayName != ad.ServiceName) ? " - " + ad.DisplayName : ""));
            return string.Join("; ", ac.ToArray());
        }

        // OpenSCManager/EnumServicesStatusEx/CloseServiceHandle as local P/Invokes; on failure the enumeration returns null
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string p0, string p1, uint p2);

        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr p0);

        [DllImport("advapi32.dll", EntryPoint = "EnumServicesStatusEx", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumServicesStatusEx(IntPtr p0, int p1, uint p2, uint p3, IntPtr p4, int p5, out int p6, out int p7, ref int p8, string p9);

        private static Dictionary<int, List<ServiceInfo>> EnumerateServices()
        {
            // These values must match the Win32 constants named beside them; the service type and
            // state filters restrict the list to running Win32 services.
            const uint ScManagerEnumerateService = 4u;      // SC_MANAGER_ENUMERATE_SERVICE
            const uint ServiceWin32 = 48u;     // SERVICE_WIN32 (SERVICE_WIN32_OWN_PROCESS | SERVICE_WIN32_SHARE_PROCESS)
            const uint ServiceActive = 1u;      // SERVICE_ACTIVE (running only)
            const int ScEnumProcessInfo = 0;        // SC_ENUM_PROCESS_INFO
            const int ErrorMoreData = 234;      // ERROR_MORE_DATA

            IntPtr aa = IntPtr.Zero;
            IntPtr ab = IntPtr.Zero;
            try
            {
                aa = OpenSCManager(null, null, ScManagerEnumerateService);
                if (aa == IntPtr.Zero) return null;

                Dictionary<int, List<ServiceInfo>> ac = new Dictionary<int, List<ServiceInfo>>();
                // The resume index is passed by ref so each ERROR_MORE_DATA round continues after
                // the entries already read instead of starting over.
                int ad = 0;               // resume index
                // A 64 KB first buffer usually holds every running service in one call; the loop
                // grows it only when asked to.
                int ae = 64 * 1024;       // buffer size (grown if ERROR_MORE_DATA says we need more)
                int af = Marshal.SizeOf(typeof(ServiceStatusProcess));
                ab = Marshal.AllocHGlobal(ae);

                while (true)
                {
                    int ag, ah;
                    bool ai = EnumServicesStatusEx(aa, ScEnumProcessInfo, ServiceWin32, ServiceActive, ab, ae, out ag, out ah, ref ad, null);
                    // GetLastWin32Error is read immediately after the call because SetLastError is
                    // only reliable before any other P/Invoke runs.
                    int aj = ai ? 0 : Marshal.GetLastWin32Error();
                    if (!ai && aj != ErrorMoreData) return null;

                    // On ERROR_MORE_DATA the buffer still holds a partial batch of entries, so
                    // they are collected here before the next call.
                    for (int ak = 0; ak < ah; ak++)
                    {
                        // Entries are laid out back to back with the struct size as stride; the
                        // name pointers point into this same buffer, so strings must be copied
                        // before it is freed or reused.
                        ServiceStatusProcess al = (ServiceStatusProcess)Marshal.PtrToStructure(new IntPtr(ab.ToInt64() + (long)ak * af), typeof(ServiceStatusProcess));
                        int am = (int)al.Status.ProcessId;
                        // Stopped or starting services can report process id 0; they are not
                        // mapped to any process.
                        if (am <= 0) continue;
                        List<ServiceInfo> an;
                        if (!ac.TryGetValue(am, out an)) ac[am] = an = new List<ServiceInfo>();
                        an.Add(new ServiceInfo { ServiceName = Marshal.PtrToStringUni(al.ServiceNamePointer), DisplayName = Marshal.PtrToStringUni(al.DisplayNamePointer) });
                    }

                    if (ai) break;       // whole list fetched
                    // ERROR_MORE_DATA: the API reports how big a buffer it wants - regrow and fetch from the same position
                    if (ag > ae)
                    {
                        Marshal.FreeHGlobal(ab);
                        ae = ag;
                        ab = Marshal.AllocHGlobal(ae);
                    }
                }
                return ac;
            }
            catch { return null; }
            finally
            {
                // Both handles start as IntPtr.Zero, so an early return or exception frees only
                // what was actually obtained.
                if (ab != IntPtr.Zero) Marshal.FreeHGlobal(ab);
                if (aa != IntPtr.Zero) CloseServiceHandle(aa);
            }
        }

        // ENUM_SERVICE_STATUS_PROCESS: name pointers followed by the SERVICE_STATUS_PROCESS block
        private struct ServiceStatusProcess
        {
            public IntPtr ServiceNamePointer;
            public IntPtr DisplayNamePointer;
            public ServiceStatus Status;
        }

        private struct ServiceStatus
        {
            public uint ServiceType;
            public uint CurrentState;
            public uint ControlsAccepted;
            public uint Win32ExitCode;
            public uint ServiceSpecificExitCode;
            public uint CheckPoint;
            public uint WaitHint;
            public uint ProcessId;
            public uint ServiceFlags;
        }
    }
}
