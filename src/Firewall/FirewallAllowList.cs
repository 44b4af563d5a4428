using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using App.Controls;
using WinFwView;

namespace Firewall
{
    // Inbound allow rules that exist outside this program: an address that such an enabled rule
    // lets in is not auto-banned. Only narrow ranges count; "Any", keywords such as LocalSubnet
    // and very wide ranges are ignored, and so are the program's own ban rules.
    internal static class FirewallAllowList
    {
        // the widest range that still counts; a bigger one is ignored.
        // 4096 = a /20.
        public const int MaxRangeSpan = 4096;

        /// <summary>
        /// Replaced as a whole, never changed in place, so a reader that copied the reference under
        /// the lock can scan its list without holding the lock.
        /// </summary>
        private static List<AllowedRange> ranges = new List<AllowedRange>();
        /// <summary>
        /// MinValue makes the first lookup read the rules at once.
        /// </summary>
        private static DateTime lastRead = DateTime.MinValue;
        private static readonly object sync = new object();

        // the self-test replaces the reading with fake rules.
        internal static Func<List<FwRule>> RuleSource = ReadRules;

        internal sealed class AllowedRange
        {
            public string RuleName; // the rule's name, only for the sentence
            public byte[] Start, End; // the inclusive range: the bytes of the lower and upper limit
        }

        /// <summary>the name of the enabled inbound allow rule that lets the address in, or null</summary>
        public static string GetAllowedRuleName(string address)
        {
            RefreshIfStale();
            List<AllowedRange> current;
            // Only the reference is taken under the lock; a refresh running at the same time swaps
            // in a new list and leaves this one untouched.
            lock (sync) current = ranges;
            return FindRuleName(current, address);
        }
        private static string FindRuleName(List<AllowedRange> allowed, string address)
        {
            // The self-test expects ::ffff:a.b.c.d to match an IPv4 range, so this canonical form
            // has to come before parsing. When it gives null, the input is used as it is.
            address = App.NetworkInfo.CanonicalAddress(address) ?? address;
            IPAddress parsed;
            if (string.IsNullOrEmpty(address) || !IPAddress.TryParse(address, out parsed))
                return null;
            byte[] bytes = parsed.GetAddressBytes();
            foreach (AllowedRange range in allowed)
                if (range.Start.Length == bytes.Length && ScanExceptionList.CompareAddresses(bytes, range.Start) >= 0 && ScanExceptionList.CompareAddresses(bytes, range.End) <= 0)
                    return range.RuleName;
            return null;
        }
        private static void RefreshIfStale()
        {
            // The time is set before the read, so a read that fails is not retried for 5 minutes.
            // Lookups in that time keep using the previous list.
            lock (sync)
            {
                if ((DateTime.UtcNow - lastRead).TotalMinutes < 5)
                    return;
                lastRead = DateTime.UtcNow;
            }

            List<FwRule> rules;
            // If the read throws, the old ranges stay in force. Nothing is emptied.
            try { rules = RuleSource(); }
            catch { return; }

            List<AllowedRange> built = BuildRanges(rules);
            // The list is built outside the lock, so a slow parse does not block lookups.
            lock (sync) ranges = built;
        }

        /// <summary>collects the address ranges of the enabled inbound allow rules.
        /// An entry wider than <see cref="MaxRangeSpan"/> addresses is ignored.</summary>
        internal static List<AllowedRange> BuildRanges(IEnumerable<FwRule> rules)
        {
            List<AllowedRange> result = new List<AllowedRange>();
            foreach (FwRule rule in rules ?? new FwRule[0])
            {
                // Direction, action and enabled flag must all match exactly. Only "Enabled"
                // ignores case.
                if (rule == null || rule.Dir != "In" || rule.Action != "Allow" ||
                    !string.Equals(rule.Enabled, "Yes", StringComparison.OrdinalIgnoreCase))
                    continue;
                string name = rule.Name ?? "";
                // Rules named with this prefix are the program's own ban rules, so they must never
                // count as allowing an address.
                if (name.StartsWith("Quametix Ban ", StringComparison.OrdinalIgnoreCase))
                    continue; // if by any chance one of ours is enabled
                string[] entries = (rule.RemoteIp ?? "").Split(',');
                foreach (string entry in entries)
                {
                    string item = entry.Trim();
                    // A leading letter with no ':' marks a keyword. An IPv6 entry such as fe80::1
                    // also starts with a letter, but it contains ':' and is kept.
                    if (item.Length == 0 || item == "*" || item.Equals("Any", StringComparison.OrdinalIgnoreCase) ||
                        (char.IsLetter(item[0]) && item.IndexOf(':') < 0))
                        continue; // Any, LocalSubnet, Internet, DNS and similar keywords

                    // a single address with a 255.255.255.255 mask: the mask is dropped.
                    if (item.EndsWith("/255.255.255.255"))
                        item = item.Substring(0, item.Length - 16);
                    byte[] start, end;
                    // An entry that cannot be parsed is skipped, and the rest of the rule still
                    // counts.
                    if (!ScanExceptionList.TryParseRange(item, out start, out end))
                        continue;
                    if (RangeSize(start, end) > MaxRangeSpan)
                        continue;
                    result.Add(new AllowedRange { RuleName = name, Start = start, End = end });
                }
            }
            return result;
        }

        /// <summary>
        /// Gives the number of addresses in the range, counting both ends. Any range that is too
        /// wide or reversed gives long.MaxValue. Start and end must have the same length.
        /// </summary>
        private static long RangeSize(byte[] start, byte[] end)
        {
            long size = 0;
            for (int index = 0; index < start.Length; index++)
            {
                // The bytes are read as a big-endian number. Once a leading byte differs, the
                // later bytes only make the value bigger, so stopping early is exact.
                size = size * 256 + (end[index] - start[index]);
                // The limit 8192 is above MaxRangeSpan, and stopping there keeps a 16-byte IPv6
                // span from overflowing a long. A negative size means end < start.
                if (size > 8192 || size < 0) // far too wide, or reversed
                    return long.MaxValue;
            }
            // Both ends count, so one single address gives 1.
            return size + 1;
        }

        /// <summary>for a test or a forced re-read</summary>
        internal static void Reset()
        {
            lock (sync)
            {
                // Clearing the time also forces the next lookup to read the rules again.
                ranges = new List<AllowedRange>();
                lastRead = DateTime.MinValue;
            }
        }

        /// <summary>self-test: fake rules -> are the parsing and the lookup right?
        /// 0 = all passed, 1 = at least one failed.</summary>
        public static int RunSelfTest()
        {
            List<string> lines = new List<string>();
            int failures = 0;
            // A failed check is counted, and the remaining checks still run.
            Action<bool, string> check = delegate(bool passed, string text)
            {
                lines.Add((passed ? "PASS  " : "FAIL  ") + text);
                if (!passed)
                    failures++;
            };
            try
            {
                Func<string, string, string, string, string, FwRule> makeRule = delegate(string ruleName, string direction, string action, string enabled, string remoteIp)
                {
                    return new FwRule
                    {
                        Name = ruleName, Dir = direction, Action = action, Enabled = enabled, RemoteIp = remoteIp
                    };
                };

                List<FwRule> rules = new List<FwRule>
                {
                    makeRule("SMTP MailerSend", "In", "Allow", "Yes", "212.11.79.128-212.11.79.135"),
                    makeRule("Office", "In", "Allow", "Yes", "203.0.113.7/255.255.255.255,198.51.100.0/24"),
                    makeRule("Everyone web", "In", "Allow", "Yes", "Any"),
                    makeRule("LAN", "In", "Allow", "Yes", "LocalSubnet"),
                    makeRule("A country", "In", "Allow", "Yes", "5.0.0.0-5.255.255.255"),
                    makeRule("Old partner (off)", "In", "Allow", "No", "192.0.2.50"),
                    makeRule("Blocked partner", "In", "Block", "Yes", "192.0.2.60"),
                    makeRule("Outbound only", "Out", "Allow", "Yes", "192.0.2.70"),
                    makeRule("Quametix Ban list 1 (in)", "In", "Allow", "Yes", "192.0.2.80"),
                    makeRule("IPv6 partner", "In", "Allow", "Yes", "2001:db8::/120")
                };
                List<AllowedRange> allowed = BuildRanges(rules);
                // These lookups call FindRuleName directly on the fake list. The cache and
                // RuleSource are not touched.
                check(FindRuleName(allowed, "212.11.79.133") == "SMTP MailerSend", "an address in an allowed range (MailerSend): never auto-banned");
                check(FindRuleName(allowed, "212.11.79.136") == null, "the next address after the range: banned as usual");
                check(FindRuleName(allowed, "203.0.113.7") == "Office" && FindRuleName(allowed, "198.51.100.200") == "Office", "a single address (/255.255.255.255) and a /24 count");
                check(FindRuleName(allowed, "8.8.8.8") == null, "\"Any\" never counts (every attacker would be allowed)");
                check(FindRuleName(allowed, "5.1.2.3") == null, "a wide range (a whole country) does not count");
                check(FindRuleName(allowed, "192.0.2.50") == null && FindRuleName(allowed, "192.0.2.60") == null && FindRuleName(allowed, "192.0.2.70") == null,
                    "switched-off, block and outbound rules do not count");
                check(FindRuleName(allowed, "192.0.2.80") == null, "Quametix's own ban rules do not count");
                check(FindRuleName(allowed, "2001:db8::42") == "IPv6 partner" && FindRuleName(allowed, "2001:db8::1:1") == null, "IPv6: inside the /120 yes, outside no");
                check(FindRuleName(allowed, "::ffff:212.11.79.130") == "SMTP MailerSend", "::ffff:a.b.c.d is the IPv4 address");
                check(FindRuleName(allowed, "not an address") == null && FindRuleName(allowed, "") == null, "rubbish: no match");
            }
            catch (Exception ex) { check(false, "exception: " + ex); }

            lines.Add("");
            lines.Add(failures == 0 ? "ALL PASSED" : failures + " FAILED");
            // The report goes to a file in the temp folder. If writing fails, the result is still
            // returned.
            try { File.WriteAllLines(Path.Combine(Path.GetTempPath(), "quametix-selftest-allowedrule.txt"), lines.ToArray()); } catch { }
            return failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// The second source is used only when the first one returns null.
        /// </summary>
        private static List<FwRule> ReadRules() => FirewallHelper.GetAllRules() ?? FirewallRules.List();
    }
}
