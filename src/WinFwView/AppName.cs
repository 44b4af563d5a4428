/*
 * Turns a firewall rule name into display text: a name starting with '@' goes to the shell's
 * SHLoadIndirectString, and the result, or the name itself if that fails, is kept in a static
 * dictionary.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;

namespace WinFwView {
    public static class AppName {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);

        /// <summary>A firewall rule's name is either a plain string, or an indirect one like "@{Microsoft.WindowsStore...pal.xml?ms-resource://...}".</summary>
        public static string Resolve(string name) {
            // Null, empty and plain names come back unchanged and are never cached.
            if (string.IsNullOrEmpty(name) || name[0] != '@')
                return name;
            string cached;
            if (bac.TryGetValue(name, out cached))
                return cached;
            string r = name;
            try {
                StringBuilder sb = new StringBuilder(1024);
                // Only a zero (S_OK) result with non-empty text replaces the name.
                if (SHLoadIndirectString(name, sb, sb.Capacity, IntPtr.Zero) == 0 && sb.Length > 0)
                    r = sb.ToString();
            } catch { }
            // Failures are cached too, so an unresolvable name is not retried.
            bac[name] = r;
            return r;
        }
        /// <summary>
        /// Ordinal keys: names differing only in case are cached separately.
        /// </summary>
        private static readonly Dictionary<string, string> bac = new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
