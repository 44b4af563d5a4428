using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Firewall;

namespace WebFilter
{
    // Uninstall protection. Always on: an unattended removal (/uninstall /quiet) needs the
    // uninstall code for this computer (/code=...), a date-bound token signed by the vendor
    // that the uninstaller can only verify. Optional: an uninstall password (/pw=...) that also
    // locks the removal by hand. Every removal, attempt and change is reported.
    //
    // The password is kept salted and hashed (PBKDF2-SHA256) in engine.ini; only the protection
    // service changes it (pipe command "uninstallpw", administrators only).
    internal static class UninstallProtection
    {
        private const string PasswordKey = "UninstallPassword";
        private const int Iterations = 100000;
        private const int SaltBytes = 16;
        private const int HashBytes = 32;

        private static Action<string> log;
        private static Timer guardTimer;
        private static string guarded;          // the stored value as the service last saw or wrote it
        private static readonly object Sync = new object();

        public static bool IsSet { get { return ProtectionSettings.GetString(PasswordKey, "").Length > 0; } }

        // "v1$<iterations>$<salt>$<hash>", salt and hash in base64; a fresh salt every time.
        public static string HashPassword(string password)
        {
            byte[] salt = new byte[SaltBytes];
            using (var random = new RNGCryptoServiceProvider()) random.GetBytes(salt);
            using (var kdf = new Rfc2898DeriveBytes(password ?? "", salt, Iterations, HashAlgorithmName.SHA256))
                return "v1$" + Iterations.ToString(CultureInfo.InvariantCulture) + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(kdf.GetBytes(HashBytes));
        }

        // True only when the password gives the stored hash; an empty password, an empty or
        // damaged stored value never verifies.
        public static bool VerifyPassword(string stored, string password)
        {
            if (string.IsNullOrEmpty(stored) || string.IsNullOrEmpty(password)) return false;
            string[] parts = stored.Split('$');
            int iterations;
            if (parts.Length != 4 || parts[0] != "v1" || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out iterations) || iterations < 1000 || iterations > 10000000) return false;
            byte[] salt, hash;
            try { salt = Convert.FromBase64String(parts[2]); hash = Convert.FromBase64String(parts[3]); }
            catch (FormatException) { return false; }
            if (salt.Length < 8 || hash.Length != HashBytes) return false;
            using (var kdf = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
                return CryptoHelper.ConstantTimeEquals(kdf.GetBytes(HashBytes), hash);
        }

        // The value of a switch: "/pw=value" or "/pw value", quotes removed; null when the switch
        // is not there. The name must match whole, so /uninstallpw is not /pw.
        public static string FindArgument(string[] args, string name)
        {
            if (args == null || string.IsNullOrEmpty(name)) return null;
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i] ?? "";
                if (arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)) return Unquote(arg.Substring(name.Length + 1));
                if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase)) return i + 1 < args.Length ? Unquote(args[i + 1] ?? "") : null;
            }
            return null;
        }

        private static string Unquote(string value)
        {
            return value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"' ? value.Substring(1, value.Length - 2) : value;
        }

        // What the uninstall code signs: this computer and the end of its validity (UTC ticks).
        public static string BuildUninstallPayload(string computer, long validUntilTicks)
        {
            return "quametix-uninstall|" + (computer ?? "").Trim() + "|" + validUntilTicks.ToString(CultureInfo.InvariantCulture);
        }

        // Null when the code ("U1." + payload + "." + signature, base64url) is signed, for this
        // computer and not expired at nowUtc; otherwise why not. verify checks the signature
        // over the UTF-8 payload with the vendor's public key.
        public static string ValidateUninstallCode(string code, string computer, DateTime nowUtc, Func<string, byte[], bool> verify)
        {
            if (string.IsNullOrEmpty(code)) return "no uninstall code";
            string[] parts = code.Trim().Split('.');
            if (parts.Length != 3 || parts[0] != "U1") return "not an uninstall code";
            byte[] payloadBytes = Base64Url.DecodeBase64Url(parts[1], 1024);
            byte[] signature = Base64Url.DecodeBase64Url(parts[2], 1024);
            if (payloadBytes == null || signature == null) return "the uninstall code is damaged";
            string payload;
            try { payload = new UTF8Encoding(false, true).GetString(payloadBytes); }
            catch (ArgumentException) { return "the uninstall code is damaged"; }
            if (verify == null || !verify(payload, signature)) return "the uninstall code is not signed by the vendor";
            string[] fields = payload.Split('|');
            long validUntil;
            if (fields.Length != 3 || fields[0] != "quametix-uninstall" || !long.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out validUntil))
                return "the uninstall code is damaged";
            if (!string.Equals(fields[1], (computer ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return "the uninstall code is for another computer (" + fields[1] + ")";
            if (nowUtc.Ticks > validUntil) return "the uninstall code expired on " + new DateTime(validUntil, DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
            return null;
        }

        // The window's side: asks the service to change the password (empty new password: off).
        // Null when done, else the reason.
        public static string SetPasswordRemote(string currentPassword, string newPassword)
        {
            Dictionary<string, object> reply = PipeClient.SendRequest("uninstallpw", new Dictionary<string, object> { { "old", currentPassword ?? "" }, { "new", newPassword ?? "" } }, 15000);
            if (reply == null) return "The Quametix Protection service is not reachable - it keeps the uninstall protection (File > Protection service).";
            string error = PipeClient.GetString(reply, "error");
            return error.Length > 0 ? error : null;
        }

        // The service's side of "uninstallpw". Null when done, else the reason.
        public static string ChangePassword(string currentPassword, string newPassword, string who)
        {
            lock (Sync)
            {
                string stored = ProtectionSettings.GetString(PasswordKey, "");
                if (stored.Length > 0 && !VerifyPassword(stored, currentPassword))
                {
                    Report("uninstall protection: a change was refused - wrong current password (by " + who + ")");
                    return "The current password is not right.";
                }
                newPassword = newPassword ?? "";
                if (newPassword.Length > 0 && newPassword.Length < 8) return "At least 8 characters.";
                string value = newPassword.Length == 0 ? "" : HashPassword(newPassword);
                bool saved = value.Length == 0 ? ProtectionSettings.SaveChanges(null, new string[] { PasswordKey }) : ProtectionSettings.SetString(PasswordKey, value);
                if (!saved) return "Not saved: " + ProtectionSettings.lastError;
                guarded = value;
                string what = value.Length == 0 ? "switched off" : stored.Length > 0 ? "password changed" : "switched on";
                Report("uninstall protection: " + what + " (by " + who + ")");
                AlertService.Raise("uninstall", "Uninstall protection " + what + " on " + Environment.MachineName,
                    new Dictionary<string, string> { { "Change", what }, { "By", who ?? "" } });
                return null;
            }
        }

        // An uninstall that runs (refused = false) or was refused, told by the uninstaller.
        public static void ReportRemovalAttempt(bool refused, string how, string who)
        {
            string title = (refused ? "Removal of Quametix refused" : "Quametix is being removed") + " on " + Environment.MachineName;
            Report("uninstall: " + (refused ? "refused" : "removal started") + " - " + (string.IsNullOrEmpty(how) ? "?" : how) + " (by " + who + ")");
            AlertService.Raise("uninstall", title, new Dictionary<string, string> { { "How", how ?? "" }, { "By", who ?? "" }, { "Refused", refused ? "yes" : "no" } });
        }

        // In the service: watches that the stored password is changed only through the service.
        // A password removed or replaced behind its back (engine.ini edited) is put back and
        // reported.
        public static void StartGuard(Action<string> logger)
        {
            log = logger;
            lock (Sync)
            {
                guarded = ProtectionSettings.GetString(PasswordKey, "");
                if (guardTimer == null) guardTimer = new Timer(CheckGuard, null, 60000, 60000);
            }
            Report("uninstall protection: unattended removal needs the uninstall code; password " + (guarded.Length > 0 ? "set" : "not set"));
        }

        private static void CheckGuard(object state)
        {
            try
            {
                lock (Sync)
                {
                    string now = ProtectionSettings.GetString(PasswordKey, "");
                    if (now == guarded) return;
                    bool restored = guarded.Length == 0 ? ProtectionSettings.SaveChanges(null, new string[] { PasswordKey }) : ProtectionSettings.SetString(PasswordKey, guarded);
                    string what = "the uninstall password was " + (now.Length == 0 ? "removed" : "changed") + " outside Quametix (engine.ini)" + (restored ? " - put back" : " - could not be put back: " + ProtectionSettings.lastError);
                    Report("uninstall protection: " + what);
                    AlertService.Raise("uninstall", "Uninstall protection tampered with on " + Environment.MachineName, new Dictionary<string, string> { { "Change", what } });
                    if (!restored) guarded = now;
                }
            }
            catch (Exception ex) { Report("uninstall protection: check failed: " + ex.Message); }
        }

        private static void Report(string text)
        {
            Action<string> sink = log;
            if (sink != null) { try { sink(text); } catch { } }
        }
    }
}
