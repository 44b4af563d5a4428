using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace App.Controls
{
    // Settings Export / Import (HELP menu). Export writes a folder with: engine.ini (every setting EXCEPT secrets and per-machine state), banlist.txt, outbound_decisions.txt, ipgroups.txt, portgroups.txt, dnsrules.txt, rulehours.txt, scan_exceptions.txt, scan_ignored.txt and a README
    // SECRETS NOTE: passwords, tokens, keys and the license state are NEVER exported - after importing on another computer the passwords are entered again there
    internal static class SettingsBackup
    {
        // The list files copied into the backup as stored
        public static readonly string[] BackupFileNames = new string[]
        {
            "banlist.txt", "outbound_decisions.txt", "ipgroups.txt", "portgroups.txt", "dnsrules.txt",
            "rulehours.txt", "scan_exceptions.txt", "scan_ignored.txt"
        };

        // Keys containing any of these fragments (case-insensitive) are secrets and/or machine-specific state - never exported
        private static readonly string[] SecretKeyFragments = new string[]
        {
            "pass", "token", "secret", "key", "licensesig", "licensedata", "conn", "cred"
        };
        // Prefix-matched machine-specific state that never travels between computers
        private static readonly string[] ReservedKeyPrefixes = new string[]
        {
            "License", "ProfileLock.", "UnderAttack", "AiRelayThumb", "AiRelayPin", "_touched", "Eula"
        };

        /// <summary>
        /// A plain substring test: "key" also drops any key that merely contains those letters,
        /// such as "Hotkey", so the rule errs toward leaving settings out.
        /// </summary>
        public static bool IsSecretKey(string aa)
        {
            string lower = (aa ?? "").ToLowerInvariant();
            return SecretKeyFragments.Any(delegate (string ab) { return lower.Contains(ab); });
        }

        /// <summary>
        /// Prefix match, case-insensitive; a null key is treated as empty and matches no prefix.
        /// </summary>
        public static bool IsReservedKey(string aa) => ReservedKeyPrefixes.Any(delegate (string ab) { return (aa ?? "").StartsWith(ab, StringComparison.OrdinalIgnoreCase); });

        // Writes the export folder (created inside `aa`) and returns its path
        public static string ExportSettings(string aa)
        {
            // Machine name and minute timestamp make the folder name distinct per computer and per
            // minute; a second export in the same minute writes into the same folder.
            string ab = Path.Combine(aa, "Quametix settings " + Environment.MachineName + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(ab);

            // engine.ini: all keys minus secrets/machine state
            Dictionary<string, string> ac = Firewall.ProtectionSettings.LoadSnapshot();
            // Thrown before anything else is written, so a failed read leaves only the empty
            // folder behind.
            if (ac == null) throw new IOException("engine.ini could not be read - nothing exported");
            StringBuilder ad = new StringBuilder();
            ad.Append("# Quametix settings exported " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " (local time) on " + Environment.MachineName + "\r\n");
            ad.Append("# Passwords, tokens, keys and this computer's license / network state are NOT included.\r\n");
            int ae = 0, af = 0;
            foreach (KeyValuePair<string, string> ag in ac)
            {
                // Only secrets are counted, for the README; reserved machine-state keys are
                // skipped silently.
                if (IsSecretKey(ag.Key)) { af++; continue; }      // secret
                if (IsReservedKey(ag.Key)) continue;                 // machine-specific state
                ad.Append(ag.Key).Append('=').Append(ag.Value).Append("\r\n");
                ae++;
            }
            // UTF-8 without BOM, so the first line is the comment itself rather than a byte-order
            // mark in front of '#'.
            File.WriteAllText(Path.Combine(ab, "engine.ini"), ad.ToString(), new UTF8Encoding(false));

            // The list files (stored form)
            List<string> ah = new List<string>();
            foreach (string ai in BackupFileNames)
            {
                string aj, ak;
                // A list file that is missing, unreadable or empty-null is skipped and left out of
                // the README list rather than failing the export.
                if (!SettingsStore.TryReadFile(Path.Combine(SettingsStore.DataFolder, ai), false, out aj, out ak) || aj == null) continue;
                File.WriteAllText(Path.Combine(ab, ai), aj, new UTF8Encoding(false));
                ah.Add(ai);
            }

            // README
            File.WriteAllText(Path.Combine(ab, "README.txt"),
                "Quametix settings backup\r\n\r\n"
                + "engine.ini: " + ae + " settings (" + af + " secrets left out - enter passwords again after an import on another computer)\r\n"
                + (ah.Count > 0 ? "Lists: " + string.Join(", ", ah.ToArray()) + "\r\n" : "")
                + "\r\nImport: Quametix > Help > Settings backup... > Import settings... (as administrator), choose this folder.\r\n"
                + "Settings are merged over the current ones; bans, outbound decisions, IP groups and exceptions are added - nothing is removed.\r\n",
                new UTF8Encoding(false));
            return ab;
        }

        // engine.ini content of a settings folder; empty if the folder has no engine.ini
        public static Dictionary<string, string> ReadSettingsFile(string aa)
        {
            // Keys compare case-insensitively, so a later line with differently cased key
            // overwrites an earlier one.
            Dictionary<string, string> ab = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string ac = Path.Combine(aa, "engine.ini");
            if (!File.Exists(ac)) return ab;
            foreach (string ad in File.ReadAllLines(ac))
            {
                string ae = ad.Trim();
                if (ae.Length == 0 || ae.StartsWith("#")) continue;
                int af = ae.IndexOf('=');
                // Lines with no '=' or with '=' first (empty key) are ignored; values may
                // themselves contain '=' since only the first splits.
                if (af <= 0) continue;
                string ag = ae.Substring(0, af).Trim();
                // The same secret and reserved filters are applied again on import, so a
                // hand-edited engine.ini cannot set these keys.
                if (IsSecretKey(ag) || IsReservedKey(ag)) continue;            // never import secrets / machine state, even from a crafted file
                ab[ag] = ae.Substring(af + 1).Trim();
            }
            return ab;
        }

        // One list file from a settings folder
        public static string[] ReadLinesIfExists(string aa, string ab)
        {
            string ac = Path.Combine(aa, ab);
            // A missing list file reads as no lines, so import just adds nothing for it.
            return File.Exists(ac) ? File.ReadAllLines(ac) : new string[0];
        }
    }
}
