using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace WinFwView
{
    // The firewall log names programs by their NT device path
    // ("\device\harddiskvolume3\windows\system32\svchost.exe"); rules and the user want the drive
    // path ("C:\windows\system32\svchost.exe").
    public static class NtPath
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint QueryDosDevice(string deviceName, StringBuilder targetPath, int max);

        private static readonly object Sync = new object();
        private static Dictionary<string, string> devices;     // "\device\harddiskvolume3" -> "C:"
        private static DateTime devicesRead = DateTime.MinValue;

        // The drive path of an NT device path; any other text (a drive path, "-", "System")
        // comes back as it is, null as null.
        public static string ToDos(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith("\\device\\", StringComparison.OrdinalIgnoreCase)) return path;
            // A program on a network share: \device\mup\server\share\... is \\server\share\...
            if (path.StartsWith("\\device\\mup\\", StringComparison.OrdinalIgnoreCase)) return "\\\\" + path.Substring(12);
            Dictionary<string, string> map = Devices();
            foreach (KeyValuePair<string, string> device in map)
            {
                // The device name must end at a backslash, so \device\harddiskvolume1 does not
                // match \device\harddiskvolume10.
                if (path.Length > device.Key.Length && path[device.Key.Length] == '\\' && path.StartsWith(device.Key, StringComparison.OrdinalIgnoreCase))
                    return device.Value + path.Substring(device.Key.Length);
            }
            return path;
        }

        // The drive letters' devices, read again after a minute (a USB drive or a mounted image
        // gets a new volume).
        private static Dictionary<string, string> Devices()
        {
            lock (Sync)
            {
                if (devices != null && (DateTime.UtcNow - devicesRead).TotalSeconds < 60) return devices;
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (string drive in Environment.GetLogicalDrives())
                    {
                        string letter = drive.Substring(0, 2);
                        StringBuilder target = new StringBuilder(1024);
                        if (QueryDosDevice(letter, target, target.Capacity) == 0) continue;
                        string device = target.ToString();
                        if (device.Length > 0 && !map.ContainsKey(device)) map[device] = letter;
                    }
                }
                catch { }
                devices = map; devicesRead = DateTime.UtcNow;
                return devices;
            }
        }
    }
}
