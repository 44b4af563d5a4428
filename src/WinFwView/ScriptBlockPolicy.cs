using System;
using Microsoft.Win32;
using Firewall;

namespace WinFwView
{
    /// <summary>
    /// Switches the PowerShell script block logging policy (event 4104) on and off, for Windows
    /// PowerShell and PowerShell 7. ClickFixDetector reads the same values to see a command pasted
    /// into a PowerShell window.
    /// </summary>
    public static class ScriptBlockPolicy
    {
        const string WindowsKey = "SOFTWARE\\Policies\\Microsoft\\Windows\\PowerShell\\ScriptBlockLogging";
        const string CoreKey = "SOFTWARE\\Policies\\Microsoft\\PowerShellCore\\ScriptBlockLogging";
        const string ValueName = "EnableScriptBlockLogging";

        /// <summary>Switches logging on; who names the caller for the history. Null on success,
        /// otherwise why it failed.</summary>
        public static string EnableLogging(string who)
        {
            try
            {
                using (RegistryKey root = OpenMachine())
                {
                    foreach (string path in new[] { WindowsKey, CoreKey })
                        using (RegistryKey key = root.CreateSubKey(path))
                            key.SetValue(ValueName, 1, RegistryValueKind.DWord);
                }
                HistoryStore.Record("check", null, 0, null, null, "PowerShell script block logging switched on by " + who, null, false, 0);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Switches logging off again by removing the values. Null on success, otherwise
        /// why it failed.</summary>
        public static string DisableLogging()
        {
            try
            {
                using (RegistryKey root = OpenMachine())
                {
                    foreach (string path in new[] { WindowsKey, CoreKey })
                        using (RegistryKey key = root.OpenSubKey(path, true))
                            if (key != null) key.DeleteValue(ValueName, false);
                }
                HistoryStore.Record("check", null, 0, null, null, "PowerShell script block logging switched off", null, false, 0);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // The 64-bit view on a 64-bit system, so a 32-bit process writes the real policy keys.
        static RegistryKey OpenMachine()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
        }
    }
}
