using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Firewall;

namespace App
{
    static class AiTextRedactor  // keeps personal names and mail addresses off AI services
    {
        // note for the AI on how the placeholders are to be used
        public const string AiPrivacyPrompt =
            "PRIVACY: user names, e-mail addresses and people's names are replaced by placeholders (USER-1, USER-2 ...) before anything reaches you. The same placeholder always means the same person. Use the placeholders exactly as written (e.g. 'USER-3') - never guess or invent the real names; the administrator sees them resolved.";

        static readonly object sync = new object();             // guards the placeholder maps
        static readonly Dictionary<string, string> placeholderByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // name -> USER-n
        static readonly Dictionary<string, string> nameByPlaceholder = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // USER-n -> name
        static readonly HashSet<string> watchedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // every watched name
        static readonly HashSet<string> nonPersonalAccounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) // accounts that are not people
        { "administrator", "administrador", "administrateur", "administratör",
          "admin", "root", "guest", "gast", "invité", "sa", "test", "user", "users", "demo",
          "support", "backup", "scanner", "service", "system", "operator", "oracle", "postgres",
          "mysql", "ftp", "anonymous", "www", "web", "info", "mail", "default", "defaultaccount",
          "wdagutilityaccount", "krbtgt", "localsystem", "network service", "local service",
          "everyone", "jeder", "(not logged in)" };

        static readonly Regex mailPattern = new Regex(@"(?<![\w.+-])[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+", RegexOptions.Compiled);
        static readonly Regex domainUserPattern = new Regex(@"(?<![\w\\:/.$-])[A-Z0-9][A-Z0-9-]{0,14}\\(?<u>[A-Za-z0-9._$-]+[A-Za-z0-9$])", RegexOptions.Compiled);
        static readonly Regex placeholderPattern = new Regex(@"\bUSER-(\d+)\b", RegexOptions.Compiled);  // placeholders as written back
        static Regex watchedNamesPattern;  // every watched name as one whole-word pattern (built by RegisterNames)

        // true while names are replaced before text goes to the AI
        public static bool Enabled
        {
            // The setting is stored inverted: 0, the default when it was never written, means
            // names are replaced, so redaction is on unless someone turns it off.
            get { return ProtectionSettings.GetInt("AiShowNames", 0) == 0; }
            set { ProtectionSettings.SetInt("AiShowNames", value ? 0 : 1); }
        }

        // remember the watched names so they can be recognised in free text
        public static void RegisterNames(IEnumerable<string> names)
        {
            if (names == null) return;
            lock (sync)
            {
                bool added = false;
                foreach (string raw in names)
                {
                    string name = (raw ?? "").Trim();
                    // Only the part after the last backslash is kept, so "DOMAIN\name" is watched
                    // as "name". The full DOMAIN\name form is caught separately by
                    // domainUserPattern in Redact.
                    int slash = name.LastIndexOf('\\');
                    if (slash >= 0) name = name.Substring(slash + 1);
                    // Skipped entries are shorter than four characters, contain "@", are listed
                    // non-personal accounts, or consist only of digits, dots and colons (an IPv4
                    // or IPv6 address). Such entries would replace common words or addresses in
                    // outbound text.
                    if (name.Length < 4 || name.Contains("@") || nonPersonalAccounts.Contains(name)
                        || Regex.IsMatch(name, @"^[\d.:]+$")) continue;  // too short, a mail address, or an address
                    if (watchedNames.Add(name)) added = true;
                }
                // The pattern is rebuilt only when a new name was added. Because of that check the
                // set is never empty here, and the null branch below is not reached from this
                // path.
                if (!added) return;
                // longest names first, so a full name wins over its first part
                watchedNamesPattern = watchedNames.Count == 0 ? null : new Regex(
                    @"(?<![\w.@\\-])(?:" + string.Join("|", watchedNames.OrderByDescending(n => n.Length).Select(Regex.Escape).ToArray()) + @")(?![\w@-])",
                    RegexOptions.IgnoreCase);
            }
        }

        // a permanent placeholder per person; same person = same placeholder every time
        static string PlaceholderFor(string name)
        {
            string placeholder;
            if (placeholderByName.TryGetValue(name, out placeholder)) return placeholder;
            placeholder = "USER-" + (placeholderByName.Count + 1);
            placeholderByName[name] = placeholder; nameByPlaceholder[placeholder] = name;
            return placeholder;
        }

        // text that leaves for the AI
        public static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text) || !Enabled) return text;
            lock (sync)
            {
                // Mail addresses go first, so the name and domain inside an address become one
                // placeholder. If the watched-name pass ran first, it would swap out only part of
                // the address.
                text = mailPattern.Replace(text, m => PlaceholderFor(m.Value));
                text = domainUserPattern.Replace(text, m => nonPersonalAccounts.Contains(m.Groups["u"].Value) ? m.Value : PlaceholderFor(m.Value));
                if (watchedNamesPattern != null) text = watchedNamesPattern.Replace(text, m => PlaceholderFor(m.Value));
                return text;
            }
        }

        // text that comes back from there: translate placeholders back into real names
        public static string Restore(string text)
        {
            // This runs even when Enabled is false, so placeholders in answers to earlier redacted
            // text still resolve. A USER-n with no entry is left as written.
            if (string.IsNullOrEmpty(text)) return text;
            lock (sync)
                return placeholderPattern.Replace(text, m => { string name; return nameByPlaceholder.TryGetValue(m.Value, out name) ? name : m.Value; });
        }

        // quick self test: the user names must vanish from outbound text and come back in the answer
        internal static List<string> RunSelfTest()
        {
            List<string> problems = new List<string>();
            // This writes into the shared maps for the rest of the process. Placeholders created
            // here keep their numbers, and the names stay watched afterwards.
            RegisterNames(new[] { "d.verhoek", "Verhoek Daan", "administrator" });
            string redacted = Redact("VPN: ORCHARD\\d.verhoek from 203.0.113.45, mail d.verhoek@orchardlane.example; AD: d.verhoek (Verhoek Daan); attacker tried WWW2\\administrator; path C:\\Windows\\System32\\svchost.exe");
            foreach (string secret in new[] { "verhoek", "orchardlane", "Daan" })
                if (redacted.IndexOf(secret, StringComparison.OrdinalIgnoreCase) >= 0) problems.Add("privacy: '" + secret + "' reached the AI text: " + redacted);
            // These checks guard against over-redaction. An IP address, a non-personal
            // DOMAIN\account and a file path must pass through unchanged.
            foreach (string visible in new[] { "203.0.113.45", "WWW2\\administrator", "C:\\Windows\\System32\\svchost.exe" })
                if (redacted.IndexOf(visible, StringComparison.Ordinal) < 0) problems.Add("privacy: '" + visible + "' should stay visible: " + redacted);
            string restored = Restore(redacted);
            if (restored.IndexOf("ORCHARD\\d.verhoek", StringComparison.Ordinal) < 0 || restored.IndexOf("d.verhoek@orchardlane.example", StringComparison.Ordinal) < 0)
                problems.Add("privacy: names not restored: " + restored);
            return problems;
        }
    }
}
