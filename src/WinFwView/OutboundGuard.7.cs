/*
 * Builds the guard's fixed lookup data once per type, runs netsh commands that change outbound
 * firewall rules, and supplies many small selectors, predicates and formatters for LINQ over
 * rules, text lines and string rows. Every command goes through RunNetshCommand, which either
 * hands it to LogSink or records it with OwnChangeTracker and then starts netsh. Only failed add
 * or set commands are written up through ProblemReporter. The nested classes each hold one or two
 * values, such as a file name, a name prefix or an endpoint pair, so their methods can be passed
 * as delegates to Where or FirstOrDefault. FirewallTestRun and ResultLog collect PASS/FAIL lines,
 * canned DNS answers and recorded settings for one run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Firewall;
using App.Controls;

namespace WinFwView
{
    public partial class OutboundGuard
    {
        /// <summary>
        /// Runs once, before the type is first used, so every static table below is filled before
        /// any instance or static helper reads it.
        /// </summary>
        static OutboundGuard()
        {
            EventLogger = QuametixService.Log;
            // Matches only a bare folder name made of an .inf name, an architecture token and
            // exactly 16 hex digits joined by underscores, for example
            // "net.inf_amd64_0123456789abcdef". Because the inf part excludes slashes, a full path
            // never matches. IgnoreCase also accepts upper-case hex.
            DriverFolderRegex = new Regex(@"^(?<inf>[^\\/*?]+\.inf)_(?<arch>[a-z0-9]+)_(?<hex>[0-9a-f]{16})$",
                RegexOptions.IgnoreCase);
            // Keyword values that netsh accepts in place of addresses. The set ignores case, so
            // "dns" and "DNS" are the same entry.
            ProtectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "LocalSubnet", "DNS", "DHCP", "WINS", "DefaultGateway" };
            // CIDR blocks for private, link-local, loopback, multicast and broadcast space in
            // IPv4, and for link-local, unique-local, multicast and loopback in IPv6.
            PrivateRanges = new string[]
                { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16", "127.0.0.0/8", "224.0.0.0/4",
                  "255.255.255.255/32", "fe80::/10", "fc00::/7", "ff00::/8", "::1/128" };
            EssentialPrograms = new string[] { @"C:\Windows\System32\svchost.exe", @"C:\Windows\System32\lsass.exe", @"C:\Windows\System32\services.exe" };
        }

        /// <summary>
        /// Instance entry point. It adds nothing to the static runner.
        /// </summary>
        private void RunCommand(string command) { RunNetshCommand(command); }

        /// <summary>
        /// Takes the netsh argument text without the leading "netsh", for example "advfirewall
        /// firewall add rule name=...".
        /// </summary>
        private static void RunNetshCommand(string command)
        {
            // When a sink is installed, the command is only passed to it. Nothing is tracked and
            // no process starts, so callers can capture commands without touching the firewall.
            if (LogSink != null) { LogSink(command); return; }
            // Tracking happens before the process starts, so the command is recorded even if netsh
            // then fails or cannot be launched.
            OwnChangeTracker.TrackCommand(command);
            // Only rule additions and global set commands count as changes. A failing delete or
            // show command, for example "advfirewall firewall delete rule name=x" with a nonzero
            // exit, produces no problem note.
            bool isChange = command.StartsWith("advfirewall firewall add ", StringComparison.OrdinalIgnoreCase)
                || command.StartsWith("advfirewall set ", StringComparison.OrdinalIgnoreCase);
            try
            {
                // Both streams are redirected so their text can go into the problem note. No
                // console window is shown.
                var startInfo = new ProcessStartInfo("netsh", command) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var process = Process.Start(startInfo))
                {
                    // Both streams are read to the end before WaitForExit, so ExitCode is only
                    // read after the process has finished.
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    // The note stores the exit code, the command cut to 3000 characters and the
                    // combined stdout and stderr text under the "outbound-rules" category.
                    if (isChange && process.ExitCode != 0)
                        ProblemReporter.SaveProblemNote("outbound-rules", "Outbound control: Windows refused a firewall change",
                            "OutboundGuard netsh failed (exit code " + process.ExitCode + "):\r\nnetsh " + ProblemReporter.Truncate(command, 3000)
                            + "\r\n\r\nnetsh said: " + (output + " " + error).Trim(), null, false);
                }
            }
            catch (Exception ex) { if (isChange) ProblemReporter.SaveProblemNote("outbound-rules", "Outbound control: netsh could not be run", "netsh " + ProblemReporter.Truncate(command, 3000), ex, false); }
        }

        /// <summary>
        /// Key selectors for LINQ over name-to-value dictionaries. Each returns the key unchanged.
        /// </summary>
        private static string ProgramKeyOf(KeyValuePair<string, string> entry) => entry.Key;

        private static string ProgramKeyText(KeyValuePair<string, string> entry) => entry.Key;

        /// <summary>
        /// Keeps a '|' separated line when it has fewer than two fields, when it is the header
        /// whose first field is "name", or when IsMissingOwnCopy rejects its second field. For
        /// example, "name|path" is always kept.
        /// </summary>
        private static bool IsUserRuleLine(string line)
        {
            string[] parts = line.Split('|');
            return parts.Length < 2 || parts[0] == "name" || !IsMissingOwnCopy(parts[1]);
        }

        /// <summary>
        /// Expiry is judged only from the entry's value text, through IsUntilExpired.
        /// </summary>
        private static bool IsEntryExpired(KeyValuePair<string, string> entry) => IsUntilExpired(entry.Value);

        private static string EntryName(KeyValuePair<string, string> entry) => entry.Key;

        private static string TrimText(string text) => text.Trim();

        private static bool HasText(string text) => text.Length > 0;

        /// <summary>
        /// Exact text compare. Anything other than "80" or "443", including " 80" with a space,
        /// counts as a non-web port.
        /// </summary>
        private static bool IsNotWebPort(string port) => port != "80" && port != "443";

        private static int TextLength(string text) => text.Length;

        private static string Identity(string text) => text;

        /// <summary>
        /// Lower-cases and trims each comma item, drops empty items and sorts the rest with the
        /// default string comparer. Duplicates stay. For example, " TCP, udp,,Tcp" becomes
        /// "tcp","udp","","tcp", then "tcp,tcp,udp".
        /// </summary>
        private static string NormalizeList(string list)
        {
            return string.Join(",", list.Split(',').Select(NormalizeLower).Where(IsNonEmpty).OrderBy(SelfText).ToArray());
        }

        private static string TrimValue(string text) => text.Trim();

        private static bool HasValue(string text) => text.Length > 0;

        /// <summary>
        /// Invariant lower-casing, so the result does not depend on the machine's culture.
        /// </summary>
        private static string NormalizeLower(string text) => text.Trim().ToLowerInvariant();

        private static bool IsNonEmpty(string text) => text.Length > 0;

        private static string SelfText(string text) => text;

        private static string NormalizeKey(string text) => text.Trim().ToLowerInvariant();

        private static bool HasLength(string text) => text.Length > 0;

        /// <summary>
        /// True only for entries whose flag is set and whose key IsLsass accepts.
        /// </summary>
        private static bool IsLsassAllowed(KeyValuePair<string, bool> entry) => entry.Value && IsLsass(entry.Key);

        private static string FlagKeyOf(KeyValuePair<string, bool> entry) => entry.Key;

        private static bool IsLsassEntry(KeyValuePair<string, HashSet<string>> entry) => IsLsass(entry.Key);

        /// <summary>
        /// A name missing from Flags reads as false. Otherwise the stored value is returned.
        /// </summary>
        private bool IsFlagged(string name)
        {
            bool flag;
            return !Flags.TryGetValue(name, out flag) ? false : flag;
        }

        /// <summary>
        /// Absent names read as false here too.
        /// </summary>
        private bool IsFlaggedUpper(string name)
        {
            bool flag;
            return !Flags.TryGetValue(name, out flag) ? false : flag;
        }

        /// <summary>
        /// Same lookup rule: a missing key gives false.
        /// </summary>
        private bool IsFlaggedAlt(string name)
        {
            bool flag;
            return !Flags.TryGetValue(name, out flag) ? false : flag;
        }

        private static string FlagKeyText(KeyValuePair<string, bool> entry) => entry.Key;

        private static string ProgramOf(KeyValuePair<string, HashSet<string>> entry) => entry.Key;

        private static string Passthrough(string text) => text;

        /// <summary>
        /// Rows hold the program path at index 2, so each row needs at least three elements.
        /// </summary>
        private static string ThirdFieldFileName(string[] row) => Path.GetFileName(row[2]);

        private static string ThirdField(string[] row) => row[2];

        private static string PairKeyOf(KeyValuePair<string, string> entry) => entry.Key;

        private static string PairKeyFileName(KeyValuePair<string, string> entry) => Path.GetFileName(entry.Key);

        private static string Echo(string text) => text;

        private static string EntryKeyOf(KeyValuePair<string, string> entry) => entry.Key;

        private static string EntryKeyAlt(KeyValuePair<string, string> entry) => entry.Key;

        private static string TrimmedText(string text) => text.Trim();

        private static bool HasTrimmedText(string text) => text.Length > 0;

        /// <summary>
        /// The value row is {"Allow", where-text, program path}. EntryPath and EntryFileName read
        /// index 2 of this layout.
        /// </summary>
        private static KeyValuePair<FwRule, string[]> BuildAllowEntry(FwRule rule) => new KeyValuePair<FwRule, string[]>(rule, new string[] { "Allow", RuleWhere(rule), RulePath(rule.Program) });

        private static string EntryFileName(KeyValuePair<FwRule, string[]> entry) => Path.GetFileName(entry.Value[2]);

        private static string EntryPath(KeyValuePair<FwRule, string[]> entry) => entry.Value[2];

        private static string EntryRuleName(KeyValuePair<FwRule, string[]> entry) => entry.Key.Name;

        /// <summary>
        /// Every condition must hold: the rule is enabled, outbound and an allow rule, has no
        /// program and no package, uses Any, TCP, UDP or no protocol, allows any remote port, and
        /// does not limit remote addresses to LAN scope. A null rule gives false. A rule bound to
        /// one program is not counted.
        /// </summary>
        private static bool IsOpenOutboundAllowRule(FwRule rule) => rule != null && rule.Enabled == "Yes" && rule.Dir == "Out" && rule.Action == "Allow"
            && NoProgram(rule.Program) && string.IsNullOrEmpty(rule.Package)
            && (rule.Protocol == "Any" || rule.Protocol == "TCP" || rule.Protocol == "UDP" || string.IsNullOrEmpty(rule.Protocol))
            && IsAnyPort(rule.RemotePort) && !LanScopeOnly(rule.RemoteIp);

        /// <summary>
        /// For rule "X" with protocol TCP and any remote address, this gives `Rule "X" allows ALL
        /// programs out (TCP)`. With protocol Any there is no protocol suffix. Specific addresses
        /// add " to " plus their short form.
        /// </summary>
        private static string DescribeAllProgramsRule(FwRule rule) { return "Rule \"" + rule.Name + "\" allows ALL programs out" + (rule.Protocol == "TCP" || rule.Protocol == "UDP" ? " (" + rule.Protocol + ")" : "") + (IsAnyAddress(rule.RemoteIp) ? "" : " to " + ShortAddresses(rule.RemoteIp)); }

        private static bool IsPositive(int value) => value > 0;

        private static string JoinSecondAndThird(string[] row) => row[1] + " " + row[2];

        private static string[] SplitBySpace(string text) => text.Split(' ');

        private static string FirstField(string[] row) => row[0];

        private static string FirstColumn(string[] row) => row[0];

        /// <summary>
        /// Lists each distinct endpoint once, in first-seen order. For key "example.com" with rows
        /// {.., "TCP", "443"}, {.., "TCP", "443"} and {.., "any", "any"}, the result is
        /// "example.com (TCP 443, any port)".
        /// </summary>
        private static string DescribeGroup(IGrouping<string, string[]> group) => group.Key + " (" + string.Join(", ", group.Select(ShowPortOrAny).Distinct().ToArray()) + ")";

        private static string ShowPortOrAny(string[] row) => row[1] == "any" ? "any port" : row[1] + " " + row[2];

        /// <summary>
        /// Array Clone makes a new array that shares the same strings. Strings cannot change, so
        /// the copy can be edited without affecting the source row.
        /// </summary>
        private static string[] CloneRow(string[] row) => row.Clone() as string[];

        private static string PassThroughText(string text) => text;

        private static bool IsNotLanScope(string addresses) => !LanScopeOnly(addresses);

        /// <summary>
        /// Produces "allow|name" or "block|name" from the flag.
        /// </summary>
        private static string DescribeAllowBlock(KeyValuePair<string, bool> entry) => (entry.Value ? "allow" : "block") + "|" + entry.Key;

        /// <summary>
        /// Matches a row only when the path is exactly the System32 svchost path and the second
        /// field contains one fixed name-and-port label.
        /// </summary>
        private static bool IsNtpSvchostRow(string[] row) => row[2] == "C:\\Windows\\System32\\svchost.exe" && row[1].Contains("0.de.pool.ntp.org (UDP 123)");

        private static bool IsHttpsRuleLine(string line) => line.Contains("(names TCP 443)\"") && line.Contains("protocol=TCP remoteport=443");

        private static bool IsUdpNtpRuleLine(string line) => line.Contains("(names UDP 123)");

        private static bool IsAddRuleLine(string line) => line.Contains(" add rule ");

        private static bool MentionsLsass(string line) => line.Contains("lsass");

        /// <summary>
        /// Returns a fixed host name for either of two literal addresses and an empty string for
        /// every other address.
        /// </summary>
        private static string NtpOrDnsHost(string address) => address == "5.6.7.8" || address == "8.8.4.4" ? (address == "5.6.7.8" ? "0.de.pool.ntp.org" : "dns.google") : "";

        private static bool IsNtpNoticeLine(string line) => line == "outbound: svchost.exe -> 5.6.7.8 (0.de.pool.ntp.org) added to its name rule";

        private static bool IsTimeExampleRow(string[] row) => row.SequenceEqual(new string[] { "time.example.com", "any", "any" });

        /// <summary>
        /// Needs the "(names)" label, no protocol= clause and one fixed remoteip followed by a
        /// space. The trailing space stops a longer address with the same start from matching.
        /// </summary>
        private static bool IsNamesRemoteRuleLine(string line) => line.Contains("(names)\"") && !line.Contains("protocol=") && line.Contains("remoteip=198.51.100.9 ");

        private static bool IsNamesUdpLine(string line) => line.Contains("(names UDP 123)");

        /// <summary>
        /// Both fragments must appear in the same line.
        /// </summary>
        private static bool IsDeleteRuleLine(string line) => line.Contains("h.exe {") && line.Contains("delete rule");

        /// <summary>
        /// Fixes protocol TCP, any remote port, any local address, all three profiles and an empty
        /// package. The caller sets only name, direction, action, program, local port, remote
        /// address and enabled state.
        /// </summary>
        private static FwRule CreateRule(string name, string dir, string action, string program, string localPort, string remoteIp, string enabled)
        {
            return new FwRule
            {
                Name = name,
                Enabled = enabled,
                Dir = dir,
                Action = action,
                Protocol = "TCP",
                Program = program,
                LocalPort = localPort,
                RemotePort = "Any",
                LocalIp = "Any",
                RemoteIp = remoteIp,
                Profiles = "Domain,Private,Public",
                Package = ""
            };
        }

        /// <summary>
        /// Requires both the name prefix and this exact program path. Both checks are
        /// case-sensitive.
        /// </summary>
        private static bool IsQuametixBlockRule(FwRule rule) => rule.Name.StartsWith("Quametix Block ") && rule.Program == "C:\\Program Files (x86)\\hMailServer\\Bin\\hMailServer.exe";

        private static bool IsMyBlockRule(FwRule rule) => rule.Name == "my block";

        private static bool IsQuarantineRule(FwRule rule) => rule.Name.StartsWith("Quametix Quarantine");

        private static bool IsNamedMyBlockRule(FwRule rule) => rule.Name == "my block";

        private static bool IsHMailServerRule(FwRule rule) => rule.Name == "hMailServer.exe";

        private static bool IsQuarantineRuleCopy(FwRule rule) => rule.Name.StartsWith("Quametix Quarantine");

        private static bool IsUnderAttackRule(FwRule rule) => rule.Name.StartsWith("Quametix Under Attack");

        /// <summary>
        /// Entries with a null rule are excluded. The "Quametix" prefix check is case-sensitive.
        /// </summary>
        private static bool IsForeignRuleEntry(KeyValuePair<FwRule, string[]> entry) => entry.Key != null && !entry.Key.Name.StartsWith("Quametix");

        /// <summary>
        /// Compares only the file-name part of the entry key, ignoring case, so the same executable
        /// in any folder matches.
        /// </summary>
        private sealed class FileNameMatcher
        {
            public string FileName;

            public bool MatchesFileName(KeyValuePair<string, string> entry) => string.Equals(Path.GetFileName(entry.Key), FileName, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class RuleNameMatcher
        {
            public string RuleName;

            public bool MatchesRuleName(FwRule rule) => string.Equals(rule.Name, RuleName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies the same header and short-line rules as IsUserRuleLine, but tests the second
        /// field against Names. Names must be set before use.
        /// </summary>
        private sealed class NameSetFilter
        {
            public HashSet<string> Names;

            public bool IsNotInNames(string line)
            {
                string[] parts = line.Split('|');
                return parts.Length < 2 || parts[0] == "name" || !Names.Contains(parts[1]);
            }
        }

        /// <summary>
        /// MatchByProgramPath selects the comparison: the DriverFolderPattern of the path against
        /// Target, or only its file name against Target. Both ignore case.
        /// </summary>
        private sealed class ProgramMatcher
        {
            public bool MatchByProgramPath;
            public Func<string, bool> Check;
            public string Target;

            public bool Matches(string path) => MatchByProgramPath
                ? string.Equals(OutboundGuard.DriverFolderPattern(path), Target, StringComparison.OrdinalIgnoreCase)
                : string.Equals(Path.GetFileName(path), Target, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Forwards to Check, which must be assigned first.
            /// </summary>
            public bool Invoke(string path) => Check(path);
        }

        private sealed class BracedRulePrefixFilter
        {
            public ProgramMatcher Filter;
            public string NamePrefix;

            /// <summary>
            /// A null name is rejected. The name must start with the prefix, ignoring case, and end
            /// with "}".
            /// </summary>
            public bool MatchesBracedPrefix(FwRule rule) => rule.Name != null && rule.Name.StartsWith(NamePrefix, StringComparison.OrdinalIgnoreCase) && rule.Name.EndsWith("}");
        }

        private sealed class TextMatcher
        {
            public Func<string, bool> Predicate;
            public string Value;

            /// <summary>
            /// True when the texts are equal ignoring case, or when
            /// FileIntegrity.FindChangedSegment gives a non-negative index for (Value, text).
            /// </summary>
            public bool MatchesValue(string text) => string.Equals(text, Value, StringComparison.OrdinalIgnoreCase) || FileIntegrity.FindChangedSegment(Value, text) >= 0;

            public bool Invoke(string text) => Predicate(text);
        }

        private sealed class BracedRuleFilter
        {
            public TextMatcher Matcher;
            public string Prefix;

            /// <summary>
            /// Same rule as the other braced filters: the prefix ignores case and the name must end
            /// with "}".
            /// </summary>
            public bool MatchesBracedRule(FwRule rule) => rule.Name != null && rule.Name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) && rule.Name.EndsWith("}");
        }

        private sealed class BracedRuleNameFilter
        {
            public string Prefix;

            /// <summary>
            /// A null name is rejected before any string test.
            /// </summary>
            public bool MatchesBracedName(FwRule rule) => rule.Name != null && rule.Name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) && rule.Name.EndsWith("}");
        }

        private sealed class TargetTextMatcher
        {
            public BracedRuleNameFilter Matcher;
            public string Target;

            /// <summary>
            /// The argument order here is (text, Target), the reverse of TextMatcher.MatchesValue.
            /// </summary>
            public bool MatchesTargetText(string text) => FileIntegrity.FindChangedSegment(text, Target) >= 0;
        }

        private sealed class WindowsRuleExcluder
        {
            public string Scope;

            /// <summary>
            /// Scope is passed through unchanged to IsWindowsRule, so the result depends on it.
            /// </summary>
            public bool IsNotWindowsRule(KeyValuePair<FwRule, string[]> entry) => !OutboundGuard.IsWindowsRule(entry.Key, Scope);
        }

        private sealed class PortRuleMatcher
        {
            public FwRule Rule;

            /// <summary>
            /// Checks the port against the rule's local port list, not its remote port.
            /// </summary>
            public bool PortInRule(int port) => HoursOfUseService.PortInList(Rule.LocalPort, port);
        }

        private sealed class RemoteRowMatcher
        {
            public string Direction;
            public string Remote;

            /// <summary>
            /// Exact, case-sensitive compare of row fields 1 and 2.
            /// </summary>
            public bool MatchesRemoteRow(string[] row) => row[1] == Direction && row[2] == Remote;
        }

        private sealed class NamedPairMatcher
        {
            public string Name;
            public string[] Pair;

            /// <summary>
            /// The name ignores case. Both pair fields must match exactly.
            /// </summary>
            public bool MatchesNamedPair(string[] row) => string.Equals(row[0], Name, StringComparison.OrdinalIgnoreCase) && row[1] == Pair[0] && row[2] == Pair[1];
        }

        private sealed class RowNameSetComparer
        {
            public List<string[]> Before;
            public List<string[]> After;
            public IList<string> Names;

            public bool HasName(string[] row) => Names.Contains(row[0], StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Order matters because SequenceEqual compares position by position. The same names in
            /// a different order between Before and After count as a change. Letter case in names
            /// is ignored.
            /// </summary>
            public bool IsChanged(string[] row) => !OutboundGuard.NamesForEndpoint(Before, row[0], row[1]).SequenceEqual(OutboundGuard.NamesForEndpoint(After, row[0], row[1]), StringComparer.OrdinalIgnoreCase);
        }

        private sealed class RowNameMatcher
        {
            public RowNameSetComparer Source;
            public string Name;

            public bool MatchesRowName(string[] row) => string.Equals(row[0], Name, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class RowPairMatcher
        {
            public RowNameSetComparer Source;
            public string[] Pair;

            public bool MatchesRowPair(string[] row) => row[1] == Pair[0] && row[2] == Pair[1];
        }

        private sealed class RowNameAndPairMatcher
        {
            public string[] Pair;
            public string Name;

            /// <summary>
            /// &amp;&amp; binds tighter than ||, so the name must always match, and then either
            /// row[1] is "any" or both pair fields match exactly.
            /// </summary>
            public bool MatchesNameAndPair(string[] row) => string.Equals(row[0], Name, StringComparison.OrdinalIgnoreCase) && (row[1] == "any" || row[1] == Pair[0] && row[2] == Pair[1]);
        }

        private sealed class DnsRule
        {
            public string Name;
            public string[] Pair;

            /// <summary>
            /// All three fields are compared case-sensitively, unlike NamedPairMatcher.
            /// </summary>
            public bool MatchesExactPair(string[] row) => row[0] == Name && row[1] == Pair[0] && row[2] == Pair[1];
        }

        private sealed class ResultLog
        {
            public StringBuilder Output;
            public int FailureCount;

            /// <summary>
            /// Each result adds one line starting with "PASS  " or "FAIL  ". FailureCount grows
            /// only on failures.
            /// </summary>
            public void AddResult(bool passed, string message)
            {
                if (!passed) FailureCount++;
                Output.AppendLine((passed ? "PASS  " : "FAIL  ") + message);
            }
        }

        private sealed class FirewallTestRun
        {
            public ResultLog Log;
            public DateTime StartedAt;
            public Dictionary<string, DnsRuleEngine.DnsAnswer> Rules;
            public Dictionary<string, string> Settings;
            public List<string> Lines;
            public string RuleName;
            public string OtherRuleName;
            public List<KeyValuePair<FwRule, string[]>> Entries2;
            public FwRule Rule1;
            public FwRule RuleA;
            public FwRule RuleB;

            public DateTime GetStartedAt() => StartedAt;

            /// <summary>
            /// An unknown name returns an answer carrying only an error message. A known name
            /// returns a new answer with a copied address list, so callers cannot change the stored
            /// one. The stored ErrorMessage is not carried over.
            /// </summary>
            public DnsRuleEngine.DnsAnswer LookupRule(string name)
            {
                DnsRuleEngine.DnsAnswer known;
                if (!Rules.TryGetValue(name, out known))
                    return new DnsRuleEngine.DnsAnswer { ErrorMessage = "the name does not exist" };
                return new DnsRuleEngine.DnsAnswer { Addresses = new List<string>(known.Addresses), TtlSeconds = known.TtlSeconds };
            }

            /// <summary>
            /// Appends "key=value" to Lines and overwrites any earlier value for the key in
            /// Settings. It always returns null.
            /// </summary>
            public string RecordSetting(string key, string value)
            {
                Lines.Add(key + "=" + value);
                Settings[key] = value;
                return null;
            }

            /// <summary>
            /// Must be at the start of the line. The closing quote means RuleName "A" does not
            /// match a rule named "A2".
            /// </summary>
            public bool IsAddedRuleLine(string line) => line.StartsWith("advfirewall firewall add rule name=\"" + RuleName + "\"");

            public bool IsDeleteRuleLine(string line) => line.Contains("delete rule name=\"" + RuleName + "\"");

            public bool IsDeleteOtherRuleLine(string line) => line.Contains("delete rule name=\"" + OtherRuleName + "\"");

            public bool IsDeleteRuleLineAlt(string line) => line.Contains("delete rule name=\"" + RuleName + "\"");

            /// <summary>
            /// Takes the first entry whose path field equals target exactly. When none matches, the
            /// default pair has a null Value and the method returns null. Otherwise it returns
            /// fields 0 and 1, for example "Allow | where".
            /// </summary>
            public string FindRuleDescription(string target)
            {
                var matcher = new RuleTargetMatcher { Owner = this, Log = Log, Target = target };
                KeyValuePair<FwRule, string[]> entry = Entries2.FirstOrDefault(matcher.MatchesTarget);
                return entry.Value == null ? null : entry.Value[0] + " | " + entry.Value[1];
            }

            /// <summary>
            /// Matches by object identity, so a different rule object with the same name does not
            /// match.
            /// </summary>
            public bool IsRuleA(KeyValuePair<FwRule, string[]> entry) => ReferenceEquals(entry.Key, RuleA);

            public bool IsRuleB(KeyValuePair<FwRule, string[]> entry) => ReferenceEquals(entry.Key, RuleB);

            public bool IsRule1(KeyValuePair<FwRule, string[]> entry) => ReferenceEquals(entry.Key, Rule1);

            private sealed class RuleTargetMatcher
            {
                public FirewallTestRun Owner;
                public ResultLog Log;
                public string Target;

                public bool MatchesTarget(KeyValuePair<FwRule, string[]> entry) => entry.Value[2] == Target;
            }
        }
    }
}
