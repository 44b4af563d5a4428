/*
 * Screens each request address against a FilterPolicy and keeps a saved tally of what it sees.
 * Evaluate decodes the address once and twice, then runs the encoding, non-ASCII, length, method,
 * extension and substring-filter checks in that order. It adds one FilterEntry per hit, with flags
 * taken from the policy, and only returns them without acting on them. RecordResponse and
 * RecordFilterHit count methods, extensions and filter hits in three case-insensitive dictionaries
 * behind one lock, load the saved tally on first use and rewrite the tally file at most once a
 * minute. LoadCounts reads that file on its own, ResetCounts wipes both, and RunSelfTests checks
 * the rules against fixed cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Controls;

namespace WebFilter
{
    // Checks each address the web server is asked for against the web filter settings.
    // Every rule that recognises something adds an entry, and the flags of that entry say
    // whether it blocks, reports or bans.
    internal static class WebFilterEngine
    {
        public const int FormatVersion = 7;
        /// <summary>
        /// Returns every matching entry in check order, so one address can yield several, such as
        /// "double" followed by "filter". The status and subStatus values only let the server's own
        /// 404.11, 404.12 and 404.14 refusals count as hits even when the address text alone would
        /// pass.
        /// </summary>
        internal static List<FilterEntry> Evaluate(FilterPolicy policy, string method, string url, int status, int subStatus)
        {
            List<FilterEntry> entries = new List<FilterEntry>();
            // A null policy or a mode of exactly "off" yields an empty list; the comparison is
            // case-sensitive.
            if (policy == null || policy.mode == "off") return entries;
            // Upper-casing gives the denied and allowed method lists one spelling to compare
            // against; a null method becomes "" and skips the method checks below.
            method = (method ?? "").ToUpperInvariant();
            url = url ?? "";

            // "address" is what a match is written up as.
            string raw = url;
            // The path stops at the first '?', so the extension check ignores query text, while
            // the length and filter checks still see the whole address.
            int queryIndex = raw.IndexOf('?');
            string path = (queryIndex >= 0 ? raw.Substring(0, queryIndex) : raw);
            // Decoding twice exposes double encoding: "/%252e" decodes to "/%2e" and then to "/.",
            // so the two forms differ; a single-encoded "/my%20file.pdf" gives "/my file.pdf" both
            // times and is not flagged.
            string decoded = SafeUrlDecode(raw);
            string decodedTwice = SafeUrlDecode(decoded);

            // double-encoded. IIS answers 404.11 when it refuses a double-encoded address itself.
            if ((subStatus == 11 && status == 404) || (decodedTwice != decoded && decoded != raw))
            {
                // The description keeps at most the first 90 characters of the address as asked
                // for.
                entries.Add(new FilterEntry { Label = "double", Description = "double-encoded address (" + Truncate(raw) + ")", Flags = policy.doubleRule });
            }

            // any character of the decoded address above plain ASCII; IIS answers 404.12 for these.
            if ((subStatus == 12 && status == 404) || decoded.Any(IsHighBit))
            {
                // The test runs on the once-decoded text, so "%C3%BCber" is caught through the
                // decoded 'ü', which is above 127.
                entries.Add(new FilterEntry { Label = "highbit", Description = "non-ASCII characters in the address", Flags = policy.highBitRule });
            }

            // the maximum length of an address; IIS answers 404.14 for these.
            if ((subStatus == 14 && status == 404) || raw.Length > policy.maxUrlLength)
            {
                // The raw length is compared, so each "%20" counts as three characters, not one.
                entries.Add(new FilterEntry { Label = "urllength", Description = "address longer than " + policy.maxUrlLength + " characters (" + raw.Length + ")", Flags = policy.urlLengthRule });
            }

            if (method.Length > 0)
            {
                // the denied methods
                if (policy.deniedMethods.Contains(method))
                {
                    // A denied method always blocks, whatever methodRule.Block says; only report
                    // and ban come from methodRule. The denied list is checked first, so a method
                    // on both lists is written up as denied.
                    entries.Add(new FilterEntry { Label = "method", Description = "denied method " + method, Flags = new AccessFlags { Block = true, Report = policy.methodRule.Report, Ban = policy.methodRule.Ban } });
                }
                else if (policy.methodRule.Block && policy.allowedMethods.Count > 0 && !policy.allowedMethods.Contains(method))
                {
                    // This branch runs only when methodRule.Block is set and the allowed list is
                    // not empty, and it never bans, so an unlisted method is refused without
                    // banning the client.
                    entries.Add(new FilterEntry { Label = "method", Description = "method " + method + " is not in the allowed list", Flags = new AccessFlags { Block = true, Report = policy.methodRule.Report, Ban = false } });
                }
            }

            // The extension comes from the decoded path, so "/x/run.b%61t" yields "bat", and
            // GetExtension lower-cases it before the lists are checked.
            string extension = GetExtension(SafeUrlDecode(path));
            if (extension.Length > 0)
            {
                if (policy.deniedExtensions.Contains(extension))
                {
                    // As with methods, a denied extension always blocks and wins over the allowed
                    // list; report and ban follow extensionRule.
                    entries.Add(new FilterEntry { Label = "extension", Description = "denied extension ." + extension + " (" + Truncate(path) + ")", Flags = new AccessFlags { Block = true, Report = policy.extensionRule.Report, Ban = policy.extensionRule.Ban } });
                }
                else if (policy.extensionRule.Block && policy.allowedExtensions.Count > 0 && !policy.allowedExtensions.Contains(extension))
                {
                    // Like the method branch, this needs extensionRule.Block and a non-empty
                    // allowed list, and it never bans.
                    entries.Add(new FilterEntry { Label = "extension", Description = "extension ." + extension + " is not in the allowed list", Flags = new AccessFlags { Block = true, Report = policy.extensionRule.Report, Ban = false } });
                }
            }

            // part of the address, including its query text, as asked for and decoded once and twice.
            string haystack = (raw + "\n" + decoded + "\n" + decodedTwice).ToUpperInvariant();
            // Every matching filter adds its own entry with that filter's flags, so one address
            // can hit several filters.
            foreach (KeyValuePair<string, AccessFlags> filter in policy.filters)
            {
                // Both sides are upper-cased, so the match is a case-insensitive substring test
                // over all three forms; the newlines keep a key from matching across the end of
                // one form and the start of the next. The empty-key guard matters because every
                // string contains "", which would make an empty key hit every address.
                if (filter.Key.Length > 0 && haystack.Contains(filter.Key.ToUpperInvariant()))
                {
                    entries.Add(new FilterEntry { Label = "filter", Description = "filter \"" + filter.Key + "\" (" + Truncate(raw) + ")", Flags = filter.Value });
                }
            }
            return entries;
        }

        // the extension of the last part of a path, in lower case, or "" when there is none
        internal static string GetExtension(string value)
        {
            string name = value ?? "";
            // Both '/' and '\\' end a path part, so only the last name is examined.
            int slash = name.LastIndexOfAny(new char[] { '/', '\\' });
            if (slash >= 0) name = name.Substring(slash + 1);
            // Trailing dots and spaces are dropped first, so "/x.php." gives "php" and "file."
            // gives "".
            name = name.TrimEnd(new char[] { '.', ' ' });
            int dot = name.LastIndexOf('.');
            // A leading dot still counts, so ".htaccess" gives "htaccess", and "/a/b.TAR.GZ" gives
            // only "gz".
            return dot >= 0 && dot < name.Length - 1 ? name.Substring(dot + 1).ToLowerInvariant() : "";
        }

        // the address once; a form that will not decode is left as it was
        internal static string SafeUrlDecode(string value)
        {
            // '+' becomes a space before unescaping, as in form-encoded text, so "a+b" and "a%20b"
            // both decode to "a b"; if UnescapeDataString throws, the input comes back unchanged,
            // with null as "".
            try { return System.Uri.UnescapeDataString((value ?? "").Replace('+', ' ')); }
            catch { return value ?? ""; }
        }

        private static string Truncate(string value)
        {
            value = value ?? "";
            // A value longer than 90 characters becomes its first 90 followed by "...", 93
            // characters in all.
            return value.Length > 90 ? value.Substring(0, 90) + "..." : value;
        }

        private static bool IsHighBit(char value)
        {
            // Works on UTF-16 code units, so each half of a surrogate pair also counts as above
            // 127.
            return value > 127;
        }

        // ----- the tally

        // The counts carry on after a restart through the file below.
        private static readonly Dictionary<string, int> methodCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// All three dictionaries, loaded and lastSave are touched only under lock (methodCounts),
        /// which every tally method takes.
        /// </summary>
        private static readonly Dictionary<string, int> extensionCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> filterCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The tally file sits in the machine-wide application data folder, shared by every user of
        /// the machine.
        /// </summary>
        public static readonly string SeenFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Quametix\webfilter-seen.txt");
        /// <summary>
        /// Set before the first load runs, so the file is read at most once per process, even when
        /// it is missing or unreadable.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// MinValue makes the first SaveIfDue write at once.
        /// </summary>
        private static DateTime lastSave = DateTime.MinValue;

        // One address that came in: its method, its address and its status. Outside 200 to 399
        // nothing is counted.
        public static void RecordResponse(string method, string url, int status)
        {
            // Responses outside the 2xx and 3xx range never enter the tally, so refused or failed
            // requests are not counted.
            if (status < 200 || status >= 400) return;
            lock (methodCounts)
            {
                EnsureLoaded();
                string methodKey = (method ?? "").ToUpperInvariant();
                // Method keys longer than 16 characters are dropped, and once 100 method keys are
                // held no method is counted, including ones already present.
                if (methodKey.Length > 0 && methodKey.Length <= 16 && methodCounts.Count < 100)
                {
                    int methodCount;
                    methodCounts.TryGetValue(methodKey, out methodCount);
                    methodCounts[methodKey] = methodCount + 1;
                }
                string path = url ?? "";
                int queryIndex = path.IndexOf('?');
                if (queryIndex >= 0) { path = path.Substring(0, queryIndex); }
                // Extensions follow the same pattern: the query text is cut off as in Evaluate,
                // and only extensions of at most 10 characters are counted while fewer than 300
                // keys are held.
                string extension = GetExtension(SafeUrlDecode(path));
                if (extension.Length > 0 && extension.Length <= 10 && extensionCounts.Count < 300)
                {
                    int extensionCount;
                    extensionCounts.TryGetValue(extension, out extensionCount);
                    extensionCounts[extension] = extensionCount + 1;
                }
                // The save runs inside the lock, so the dictionaries cannot change while their
                // lines are built.
                SaveIfDue();
            }
        }

        public static void RecordFilterHit(string filter)
        {
            lock (methodCounts)
            {
                EnsureLoaded();
                // Past 500 keys new filters are dropped, but filters already held keep counting.
                if (filterCounts.Count < 500 || filterCounts.ContainsKey(filter))
                {
                    int filterCount;
                    filterCounts.TryGetValue(filter, out filterCount);
                    filterCounts[filter] = filterCount + 1;
                }
                SaveIfDue();
            }
        }

        /// <summary>
        /// Reads the file into three fresh dictionaries and leaves the live tally untouched; if the
        /// read fails, all three come back empty.
        /// </summary>
        public static void LoadCounts(out Dictionary<string, int> methods, out Dictionary<string, int> extensions, out Dictionary<string, int> filters)
        {
            lock (methodCounts)
            {
                Dictionary<string, int> loadedMethods = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, int> loadedExtensions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, int> loadedFilters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                string[] lines;
                string error;
                // each line is a kind ("m", "x" or "w"), a key and a count, separated by tabs
                if (SettingsStore.TryReadLines(SeenFilePath, false, out lines, out error) && lines != null)
                {
                    foreach (string line in lines)
                    {
                        string text = line;
                        string[] parts = text.Split('\t');
                        int count;
                        // Lines without exactly three tab-separated parts, or with a count that is
                        // not an integer, are skipped; any kind other than "m" or "x" goes to the
                        // filters, and a repeated key keeps its last count.
                        if (parts.Length != 3 || !int.TryParse(parts[2], out count)) continue;
                        (parts[0] == "m" ? loadedMethods : parts[0] == "x" ? loadedExtensions : loadedFilters)[parts[1]] = count;
                    }
                }
                methods = loadedMethods;
                extensions = loadedExtensions;
                filters = loadedFilters;
            }
        }

        /// <summary>
        /// Called with the lock held; LoadCounts takes the same lock again, which lock allows on
        /// the same thread.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            Dictionary<string, int> methods, extensions, filters;
            LoadCounts(out methods, out extensions, out filters);
            // Loaded counts overwrite any key already present in the live dictionaries.
            foreach (KeyValuePair<string, int> methodPair in methods) { KeyValuePair<string, int> pair = methodPair; methodCounts[pair.Key] = pair.Value; }
            foreach (KeyValuePair<string, int> extensionPair in extensions) { KeyValuePair<string, int> pair = extensionPair; extensionCounts[pair.Key] = pair.Value; }
            foreach (KeyValuePair<string, int> filterPair in filters) { KeyValuePair<string, int> pair = filterPair; filterCounts[pair.Key] = pair.Value; }
        }

        // the file is written at most once every sixty seconds
        private static void SaveIfDue()
        {
            // Only record calls trigger a save, so changes since the last write wait for the first
            // record call after the minute has passed.
            if ((DateTime.UtcNow - lastSave).TotalSeconds < 60) return;
            lastSave = DateTime.UtcNow;
            List<string> lines = new List<string>();
            lines.AddRange(methodCounts.Select(pair => "m\t" + pair.Key + "\t" + pair.Value));
            lines.AddRange(extensionCounts.Select(pair => "x\t" + pair.Key + "\t" + pair.Value));
            // Tabs in filter keys become spaces so each line still splits into three parts when
            // LoadCounts reads it back.
            lines.AddRange(filterCounts.Select(pair => "w\t" + pair.Key.Replace("\t", " ") + "\t" + pair.Value));
            string error;
            // A failed write is not retried here; the next due save writes the full tally again.
            SettingsStore.TryWriteLines(SeenFilePath, lines, out error);
        }

        // ----- the self tests

        internal static void RunSelfTests(List<string> failures)
        {
            // One policy object is shared by all cases and changed part way through, so the cases
            // depend on staying in this order.
            FilterPolicy settings = new FilterPolicy { mode = "enforce" };
            Func<string, string, int, int, string> run = (method, url, status, subStatus) =>
            {
                List<FilterEntry> entries = Evaluate(settings, method, url, status, subStatus);
                // Each result is the labels joined by commas, with "!" after any entry whose flags
                // ban, so "double!,filter!" means two banning hits.
                return string.Join(",", entries.Select(entry => entry.Label + (entry.Flags.Ban ? "!" : "")).ToArray());
            };
            Action<string, string, string> expect = (name, actual, expected) => { if (actual != expected) failures.Add("web filter " + name + ": expected [" + expected + "] got [" + actual + "]"); };
            // an address a browser asks for, and one that is not
            expect("normal page", run("GET", "/index.html", 200, 0), "");
            expect("normal POST login", run("POST", "/login", 200, 0), "");
            // an installer served to a user is not a dodge
            expect("download of a setup .exe", run("GET", "/download/QuametixSetup.exe", 200, 0), "");
            expect("single-encoded space", run("GET", "/my%20file.pdf", 200, 0), "");
            // a dot in the middle of a word, not "..", and not a query text
            expect("search with three dots", run("GET", "/search?q=wait...", 200, 0), "");
            // the bans
            expect("denied method PROPFIND -> ban", run("PROPFIND", "/", 405, 0), "method!");
            expect("DELETE not denied, allowed-list switch off", run("DELETE", "/api/item/1", 200, 0), "");
            expect("denied extension .bat -> ban", run("GET", "/x/run.bat", 404, 0), "extension!");
            // the encoded ones
            expect("encoded extension .b%61t", run("GET", "/x/run.b%61t", 404, 0), "extension!");
            // The once-decoded form "/%2e%2e%2fwin.ini" differs from the twice-decoded
            // "/../win.ini", which raises "double".
            expect("double-encoded traversal -> double + filter", run("GET", "/%252e%252e%252fwin.ini", 404, 0), "double!,filter!");
            expect("encoded traversal ..%2f -> filter", run("GET", "/a/..%2f..%2fetc/passwd", 400, 0), "filter!");
            // IIS refusing a double-encoded address itself with 404.11
            expect("IIS 404.11 (double escaping refused by IIS)", run("GET", "/a", 404, 11), "double!");
            // what only reports
            expect("non-ASCII address -> report only", run("GET", "/%C3%BCber", 200, 0), "highbit");
            expect("URL too long -> block + report, no ban", run("GET", "/" + new String('a', 3000), 414, 0), "urllength");
            expect("cmd.exe in the query -> filter", run("GET", "/scripts/x?c=CMD.EXE+/c+dir", 404, 0), "filter!");
            // the allowed-list switch for the methods
            settings.methodRule = AccessFlags.Parse("111");
            // The allowed-list branch never bans, so DELETE shows as "method" without "!".
            expect("allowed-list switch on: DELETE not allowed (block, no ban)", run("DELETE", "/api/item/1", 200, 0), "method");
            settings.mode = "off";
            // With mode "off" even a denied method together with a denied extension produces
            // nothing.
            expect("mode off -> nothing", run("PROPFIND", "/x.bat", 404, 0), "");
            // the saved settings survive a round trip
            FilterPolicy saved = new FilterPolicy { mode = "enforce", maxUrlLength = 4096, allowedExtensions = new List<string> { "html", "css" } };
            FilterPolicy reloaded = FilterPolicy.Parse(saved.Serialize());
            // Besides the values set above, the check expects the parsed settings to carry four
            // filters and PROPFIND among the denied methods.
            if (reloaded.mode != "enforce" || reloaded.maxUrlLength != 4096 || reloaded.allowedExtensions.Count != 2 || reloaded.filters.Count != 4 || !reloaded.deniedMethods.Contains("PROPFIND")) failures.Add("web filter: the settings file round trip lost something");
            // These follow the GetExtension traces: only the last extension, lower-cased, with
            // trailing dots dropped, and "" for an empty path.
            if (GetExtension("/a/b.TAR.GZ") != "gz" || GetExtension("") != "" || GetExtension("/x.php.") != "php") failures.Add("web filter: file extension detection");
        }

        public static void ResetCounts()
        {
            lock (methodCounts)
            {
                methodCounts.Clear();
                extensionCounts.Clear();
                filterCounts.Clear();
                // The flag stays set so a later record call does not read back a file that failed
                // to delete; a failed delete is ignored.
                loaded = true;
                try { System.IO.File.Delete(SeenFilePath); } catch { }
            }
        }
    }
}
