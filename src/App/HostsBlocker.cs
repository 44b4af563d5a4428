using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Firewall;

namespace App
{
    internal static class HostsBlocker
    {
        /// <summary>
        /// The section is found by matching this prefix, so if the text changes, an existing
        /// section is no longer recognized or replaced.
        /// </summary>
        private const string BeginMarker = "# BEGIN Quametix AI Security - blocked phishing sites (change them in Quametix: Security > Phishing warnings)";
        private const string EndMarker = "# END Quametix AI Security";

        /// <summary>
        /// Supplies the hosts file path to every read and write; it is an internal field so another
        /// path can be swapped in.
        /// </summary>
        internal static Func<string> hostsPathProvider = () => Hosts;

        /// <summary>
        /// Names blocked in strict mode; they are matched exactly, so their subdomains are not
        /// covered.
        /// </summary>
        public static readonly string[] FreeHostingDomains = new string[]
        {
            "storage.googleapis.com", "firebasestorage.googleapis.com", "storage.cloud.google.com", "ipfs.io", "cloudflare-ipfs.com",
            "gateway.pinata.cloud", "dweb.link", "w3s.link", "nftstorage.link", "4everland.io"
        };

        /// <summary>
        /// Calls DnsFlushResolverCache in dnsapi.dll after each write so that cached answers do not
        /// outlast a change to the hosts file.
        /// </summary>
        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern bool FlushResolverCache();

        private static string Hosts
        {
            get
            {
                return Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");
            }
        }

        public static List<string> ReadBlockedHosts()
        {
            List<string> hosts = new List<string>();
            string[] lines;
            try
            {
                lines = File.ReadAllLines(hostsPathProvider());
            }
            catch
            {
                // A hosts file that cannot be read counts as having no blocked names.
                return hosts;
            }
            bool inBlock = false;
            foreach (string line in lines)
            {
                if (line.StartsWith(BeginMarker, StringComparison.Ordinal))
                {
                    inBlock = true;
                }
                else if (line.StartsWith(EndMarker, StringComparison.Ordinal))
                {
                    inBlock = false;
                }
                else if (inBlock)
                {
                    string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && parts[0] == "0.0.0.0" && !hosts.Contains(parts[1])) hosts.Add(parts[1]);
                }
            }
            return hosts;
        }

        public static bool IsBlocked(string host)
        {
            // Reads the file on every call; the host is trimmed and lowercased but keeps any
            // trailing dot.
            return ReadBlockedHosts().Contains((host ?? "").Trim().ToLowerInvariant());
        }

        public static bool StrictOn
        {
            get
            {
                return ProtectionSettings.GetInt("PhishStrict", 0) != 0;
            }
        }

        public static List<string> StrictAllowed
        {
            get
            {
                // The setting is a semicolon-separated list: "a.com; ;B.com" gives "a.com" and
                // "b.com".
                return ProtectionSettings.GetString("PhishStrictAllow", "").Split(';')
                    .Select(h => h.Trim().ToLowerInvariant())
                    .Where(h => h.Length > 0)
                    .ToList();
            }
        }

        public static bool IsStrictBlocked(string host)
        {
            host = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            return StrictOn && FreeHostingDomains.Contains(host) && !StrictAllowed.Contains(host);
        }

        public static List<string> ReadStrictHosts()
        {
            List<string> hosts = new List<string>();
            string[] lines;
            try
            {
                lines = File.ReadAllLines(hostsPathProvider());
            }
            catch
            {
                return hosts;
            }
            foreach (string line in lines)
            {
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Strict lines are found by their "# strict" ending anywhere in the file, not only
                // inside the marked section.
                if (parts.Length >= 3 && parts[0] == "0.0.0.0" && line.EndsWith("# strict", StringComparison.Ordinal)) hosts.Add(parts[1]);
            }
            return hosts;
        }

        public static string ApplyStrictMode(bool on)
        {
            List<string> strictHosts = ReadStrictHosts();
            // Strict names are removed from the blocked list so that only the user's own blocks
            // are carried over, while the strict entries are rebuilt from the current list.
            List<string> blocked = ReadBlockedHosts().Where(h => !strictHosts.Contains(h)).ToList();
            List<string> strict = on
                ? FreeHostingDomains.Where(h => !StrictAllowed.Contains(h)).ToList()
                : new List<string>();
            string error = WriteHostsFile(blocked, strict);
            if (error != null) return error;
            // The flag is saved only after the file write succeeds; on failure the error text is
            // returned and the setting is unchanged.
            ProtectionSettings.SetInt("PhishStrict", on ? 1 : 0);
            return null;
        }

        public static string SetStrictAllowed(string host, bool allowed)
        {
            host = (host ?? "").Trim().ToLowerInvariant();
            List<string> allowedHosts = StrictAllowed;
            // Removing before the optional add keeps each host in the list at most once.
            allowedHosts.Remove(host);
            if (allowed) allowedHosts.Add(host);
            ProtectionSettings.SetString("PhishStrictAllow", string.Join(";", allowedHosts.ToArray()));
            // Rewrites the section so that the strict entries match the new allow list.
            return ApplyStrictMode(StrictOn);
        }

        public static string BlockSite(string host)
        {
            host = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            // Accepts only ASCII letters, digits, dots and hyphens, with at least four characters
            // and at least one dot.
            bool valid = host.Length >= 4 && host.IndexOf('.') >= 0 && !host.Any(IsInvalidHostChar);
            if (!valid) return "not a site name";
            // Refuses names that scan with severity 0 and belong to a known brand domain.
            if (PhishChecks.ScanHost(host).Severity == 0 && PhishChecks.IsBrandDomain(host)) return "this is the real site of a well-known brand - never blocked";
            List<string> blocked = ReadBlockedHosts();
            // A name that is already blocked counts as success without a write.
            if (blocked.Contains(host)) return null;
            List<string> strictHosts = ReadStrictHosts();
            blocked.Add(host);
            return WriteHostsFile(blocked.Where(h => !strictHosts.Contains(h)).ToList(), strictHosts);
        }

        public static string UnblockSite(string host)
        {
            host = (host ?? "").Trim().ToLowerInvariant();
            // A strict name is unblocked by adding it to the allow list, because strict entries
            // are rebuilt from that list on each write.
            if (ReadStrictHosts().Contains(host)) return SetStrictAllowed(host, true);
            List<string> blocked = ReadBlockedHosts();
            // A name that is not blocked returns success without writing.
            if (!blocked.Remove(host)) return null;
            List<string> strictHosts = ReadStrictHosts();
            return WriteHostsFile(blocked.Where(h => !strictHosts.Contains(h)).ToList(), strictHosts);
        }

        private static string WriteHostsFile(List<string> blocked, List<string> strict)
        {
            try
            {
                string path = hostsPathProvider();
                List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                // The backup is made only when none exists, so it keeps the file as it was before
                // the first change.
                if (!File.Exists(path + ".quametix.bak") && File.Exists(path)) File.Copy(path, path + ".quametix.bak");
                int begin = lines.FindIndex(l => l.StartsWith(BeginMarker, StringComparison.Ordinal));
                int end = lines.FindIndex(l => l.StartsWith(EndMarker, StringComparison.Ordinal));
                // Removes the old section together with both marker lines, but only when the end
                // marker comes after the begin marker.
                if (begin >= 0 && end > begin) lines.RemoveRange(begin, end - begin + 1);
                // A name found in both lists is written once, as a user block.
                strict = strict.Where(h => !blocked.Contains(h)).ToList();
                // When both lists are empty, no section is written, not even the markers.
                if (blocked.Count + strict.Count > 0)
                {
                    // Adds a blank separator line unless the file already ends with one.
                    if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add("");
                    lines.Add(BeginMarker);
                    lines.AddRange(blocked.Select(h => "0.0.0.0 " + h));
                    lines.AddRange(strict.Select(h => "0.0.0.0 " + h + "   # strict"));
                    lines.Add(EndMarker);
                }
                // Rewrites the whole file with CRLF line endings and UTF-8 without a BOM.
                File.WriteAllText(path, string.Join("\r\n", lines.ToArray()) + "\r\n", new UTF8Encoding(false));
                try
                {
                    FlushResolverCache();
                }
                catch
                {
                }
                return null;
            }
            catch (Exception ex)
            {
                // Failures come back as message text; every public changer returns null on
                // success.
                return ex.Message;
            }
        }

        private static bool IsInvalidHostChar(char c)
        {
            // Non-ASCII letters and digits are rejected through the c >= 128 test.
            return (!char.IsLetterOrDigit(c) || c >= 128) && c != '.' && c != '-';
        }
    }
}
