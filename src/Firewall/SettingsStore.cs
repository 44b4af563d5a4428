/*
 * Reads and writes named string values in one per-user registry key, and gives the caller's
 * fallback value when a read fails for any reason.
 */
using System.Security.Principal;

namespace App.Controls {
    // The settings live under HKCU\Software\Quametix: they are per-user choices and need no administrator
    // rights to write.
    internal static partial class SettingsStore {
        /// <summary>
        /// A missing key, a missing value or any exception returns Default; a non-string value
        /// comes back through ToString, so a DWORD of 5 reads as "5".
        /// </summary>
        public static string ReadSetting(string key, string Default) {
            try {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Quametix")) {
                    var v = (k == null ? null : k.GetValue(key));
                    return v == null ? Default : v.ToString();
                }
            } catch { return Default; }
        }

        public static void WriteSetting(string key, string value) {
            try {
                // CreateSubKey opens the key or creates it, a null value is stored as an empty
                // string, and any failure is silently dropped.
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Quametix")) { k.SetValue(key, value ?? ""); }
            } catch { }
        }
    }
}
