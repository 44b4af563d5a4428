/*
 * Keeps the user's trusted programs as one semicolon-separated setting. Paths are normalized
 * before any comparison: trimmed, unquoted, environment-expanded and converted from NT to DOS
 * form, so one program written different ways matches. Programs re-reads the setting on every
 * access, and SetTrusted rewrites the whole setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Firewall
{
    // Programs the user has marked as trusted, kept as a semicolon-separated setting.
    internal static class TrustedPrograms
    {
        /// <summary>
        /// Matched against lowercased file names, so every entry must be lowercase.
        /// </summary>
        private static readonly string[] SystemHosts = { "svchost.exe", "dllhost.exe", "wmiprvse.exe", "mmc.exe", "netsh.exe", "powershell.exe", "pwsh.exe",
            "cmd.exe", "rundll32.exe", "msiexec.exe", "explorer.exe", "taskhostw.exe", "services.exe", "system", "wscript.exe", "cscript.exe" };

        public const string TrustedProgramsKey = "FwTrustedPrograms";

        /// <summary>
        /// Blank entries are skipped and case-insensitive duplicates keep their first spelling.
        /// </summary>
        public static List<string> Programs => (ProtectionSettings.GetString(TrustedProgramsKey, "").Split(';').Select(delegate (string entry) { return entry.Trim(); }).Where(delegate (string entry) { return entry.Length > 0; })).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        public static string NormalizePath(string path)
        {
            // If any later step throws, the path from the step before it is kept.
            path = (path ?? "").Trim().Trim('"');
            try { path = Environment.ExpandEnvironmentVariables(path); } catch { }
            try { path = WinFwView.NtPath.ToDos(path) ?? path; }
            catch { }

            return path;
        }

        public static bool IsTrusted(string path)
        {
            string programPath = NormalizePath(path);
            if (programPath.Length == 0) return false;

            // Stored entries are normalized on each comparison, so entries saved in raw form still
            // match.
            return Programs.Any(delegate (string entry) { return string.Equals(NormalizePath(entry), programPath, StringComparison.OrdinalIgnoreCase); });
        }

        // Generic host processes such as svchost.exe or dllhost.exe run many unrelated
        // programs and services, so they are never trusted as a whole.
        public static bool IsSystemProcess(string path)
        {
            string fileName;
            // If the file name cannot be extracted, the raw path is compared as a whole.
            try { fileName = System.IO.Path.GetFileName(NormalizePath(path)); } catch { fileName = path ?? ""; }

            return SystemHosts.Contains((fileName ?? "").ToLowerInvariant());
        }

        // Adds or removes a program; host processes are never added.
        public static void SetTrusted(string path, bool trusted)
        {
            string programPath = NormalizePath(path);
            if (programPath.Length == 0) return;
            // The check applies only when adding; host processes can still be removed.
            if (trusted && IsSystemProcess(programPath)) return;

            // Existing equivalent entries are removed first, so re-adding leaves one entry in
            // normalized form.
            List<string> programs = Programs.Where(delegate (string entry) { return !string.Equals(NormalizePath(entry), programPath, StringComparison.OrdinalIgnoreCase); }).ToList();
            if (trusted) programs.Add(programPath);

            ProtectionSettings.SetString(TrustedProgramsKey, string.Join(";", programs.ToArray()));
        }
    }
}
