/*
 * Runs an offline self-test of the per-name outbound rules and of several rule-classification
 * helpers, and returns the number of failed checks. It swaps the static hooks of DnsRuleEngine
 * (data folder, clock, DNS lookup, rule writer), the settings history path, the netsh log sink and
 * the event logger for fakes backed by a FirewallTestRun and in-memory lists. It then runs a fixed
 * sequence of checks through one ResultLog. Later checks depend on the state left by earlier ones:
 * the same guard, decisions file, fake DNS answers and clock carry through, so reordering steps
 * changes outcomes. A finally block restores the hooks and deletes the temporary folder, and the
 * report is written to a temp file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Firewall;
using App.Controls;

namespace WinFwView
{
    public partial class OutboundGuard
    {
        /// Self-test of the per-name outbound rules: a temporary folder, fake DNS answers, fake netsh and a fake
        /// firewall - nothing of this computer is changed. Returns the number of failed checks.
        public static int SelfTestNames()
        {
            // Every check(condition, label) call goes through log.AddResult. The value returned at
            // the end is log.FailureCount, which the catch block below also increments.
            var log = new ResultLog();
            log.Output = new StringBuilder();
            log.FailureCount = 0;
            Action<bool, string> check = log.AddResult;
            // Each static hook is saved before it is replaced so the finally block can put it
            // back; otherwise the real engine would keep using the temporary folder, fake clock,
            // fake lookup and fake writer after the test.
            string savedDataDirectory = DnsRuleEngine.DataDirectory;
            Func<DateTime> savedClock = DnsRuleEngine.UtcClock;
            Func<string, DnsRuleEngine.DnsAnswer> savedLookup = DnsRuleEngine.AnswerLookup;
            Func<string, string, string> savedWriter = DnsRuleEngine.RuleWriter;
            Action<string> savedEventLogger = EventLogger;
            string savedHistory = SettingsStore.HistoryFilePath;
            // The "N" format gives the GUID as 32 hex digits without dashes, so each run gets its
            // own folder name and never reuses a folder left behind by an earlier run.
            string folder = Path.Combine(Path.GetTempPath(), "quametix-outnames-" + Guid.NewGuid().ToString("N"));
            try
            {
                // This inner try turns any exception into one recorded failure, so the summary
                // line and the report file are still produced; the checks after the throwing one
                // are skipped.
                try
                {
                    // The run object holds the fake state (clock value, DNS answers, recorded
                    // settings and lines, rule names under test) and supplies the methods
                    // installed as hooks below.
                    var run = new FirewallTestRun();
                    run.Log = log;
                    Directory.CreateDirectory(folder);
                    DnsRuleEngine.DataDirectory = folder;
                    SettingsStore.HistoryFilePath = Path.Combine(folder, "settings-history.log");
                    // A fixed start time keeps the ageing checks further down deterministic: they
                    // move the clock forward by 23 h and then by 2 h more from this value.
                    run.StartedAt = new DateTime(2026, 11, 2, 10, 0, 0, DateTimeKind.Utc);
                    // The hook is the method group run.GetStartedAt, so later assignments to
                    // run.StartedAt move the engine's clock without the hook being reassigned.
                    DnsRuleEngine.UtcClock = run.GetStartedAt;
                    // Fake DNS answers keyed by host name, compared without case. A name with no
                    // entry here, such as "nothing.invalid", is what the refusal checks rely on to
                    // get no addresses.
                    run.Rules = new Dictionary<string, DnsRuleEngine.DnsAnswer>(StringComparer.OrdinalIgnoreCase);
                    DnsRuleEngine.AnswerLookup = run.LookupRule;
                    run.Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    run.Lines = new List<string>();
                    var netsh = new List<string>();
                    var events = new List<string>();
                    // Rule writes land in the run object. The checks read them back from run.Lines
                    // and run.Settings, keyed by rule name.
                    DnsRuleEngine.RuleWriter = run.RecordSetting;
                    // Every netsh command line is collected in the netsh list, and the checks look
                    // for add and delete lines in it. The list is cleared before each step so a
                    // check only sees that step's commands.
                    LogSink = netsh.Add;
                    EventLogger = events.Add;

                    // svchost is the program that receives names, lsass is the program that must
                    // never get a name, and hmail is the listening program used in the
                    // published-inbound checks.
                    const string svchost = "C:\\Windows\\System32\\svchost.exe";
                    const string lsass = "C:\\Windows\\System32\\lsass.exe";
                    const string hmail = "C:\\Program Files (x86)\\hMailServer\\Bin\\hMailServer.exe";

                    // The decisions file uses lines of the form kind|path|extra fields. These five
                    // lines contain no "dns|" entry, so they stand for a file written before names
                    // existed.
                    string decisions = Path.Combine(folder, "outbound_decisions.txt");
                    File.WriteAllLines(decisions, new[]
                    {
                        "allow|C:\\Apps\\a.exe",
                        "ip|C:\\Apps\\b.exe|203.0.113.7",
                        "lan|C:\\Apps\\c.exe",
                        "cert|C:\\Apps\\d.exe|80",
                        "name|claude.exe|Anthropic, PBC"
                    });
                    var guard = new OutboundGuard(decisions);
                    check(guard.Entries.Count == 5 && guard.NameEntries(svchost).Count == 0,
                        "a decisions file of an older version (no names) loads as it is (" + guard.Entries.Count + " entries)");

                    // The expected rule name is the prefix, the program's file name, PathHash of
                    // the full path in braces, and the NamesSuffix. For example,
                    // NamesSuffix("UDP", "123") gives " (names UDP 123)", while "any"/"any" gives
                    // only " (names)".
                    run.RuleName = "Quametix Allow out svchost.exe {" + PathHash(svchost) + "} (names UDP 123)";
                    check(BuildRuleName(svchost, NamesSuffix("UDP", "123")) == run.RuleName && NamesSuffix("any", "any") == " (names)",
                        "rule name: \"" + run.RuleName + "\", any port: \"... (names)\"");

                    var ntp = new DnsRuleEngine.DnsAnswer();
                    ntp.Addresses.Add("203.0.113.75");
                    ntp.Addresses.Add("1.2.3.5");
                    ntp.TtlSeconds = 300;
                    run.Rules["0.de.pool.ntp.org"] = ntp;
                    string error = guard.AllowName(svchost, "0.de.pool.ntp.org", "UDP", 123);
                    // The ?? "" keeps Contains from throwing when no add-rule line was logged, so
                    // a missing rule shows up as a failed check and not as an exception.
                    string added = netsh.FirstOrDefault(run.IsAddedRuleLine) ?? "";
                    check(error == null && added.Contains("program=\"C:\\Windows\\System32\\svchost.exe\" protocol=UDP remoteport=123 remoteip=1.2.3.5,203.0.113.75 "),
                        "Allow this name: one rule, UDP 123, the name's addresses (" + (error ?? added) + ")");

                    // GetRule gives the list of names a DNS rule follows. The check after the
                    // delete step expects null once the rule is no longer followed.
                    List<string> followedNames = DnsRuleEngine.GetRule(run.RuleName);
                    check(followedNames != null && followedNames.Count == 1 && followedNames[0] == "0.de.pool.ntp.org",
                        "the rule follows the name (dnsrules.txt) - the service keeps it current");
                    check(guard.Entries.Any(IsNtpSvchostRow), "listed: only the names 0.de.pool.ntp.org (UDP 123)");

                    // A second guard reads the same file from disk to show the entry was
                    // persisted. Six entries are expected: the five old lines plus one "dns|"
                    // line.
                    var reloaded = new OutboundGuard(decisions);
                    check(reloaded.NameEntries(svchost).Count == 1
                        && reloaded.NameEntries(svchost)[0].SequenceEqual(new[] { "0.de.pool.ntp.org", "UDP", "123" })
                        && reloaded.Entries.Count == 6
                        && File.ReadAllLines(decisions).Contains("dns|C:\\Windows\\System32\\svchost.exe|0.de.pool.ntp.org|UDP|123"),
                        "saved and read back (dns|path|name|UDP|123), the older entries kept");

                    netsh.Clear();
                    // Adding TCP 443 for the same name is expected to make a second name entry
                    // with its own rule. No UDP 123 line may appear in netsh, which means the
                    // existing rule is left as it is.
                    check(guard.AllowName(svchost, "0.de.pool.ntp.org", "TCP", 443) == null && guard.NameEntries(svchost).Count == 2
                        && netsh.Any(IsHttpsRuleLine) && !netsh.Any(IsUdpNtpRuleLine),
                        "the same name on another port adds that port (own rule), the UDP 123 rule is not touched");

                    netsh.Clear();
                    // "nothing.invalid" has no fake answer, so the lookup finds no address. The
                    // refusal must start with "No address", must log no add line and must write
                    // nothing for e.exe, because an empty remote address list would mean any
                    // address.
                    error = guard.AllowName("C:\\Apps\\e.exe", "nothing.invalid", "TCP", 443);
                    check(error != null && error.StartsWith("No address") && guard.NameEntries("C:\\Apps\\e.exe").Count == 0
                        && !netsh.Any(IsAddRuleLine) && !File.ReadAllText(decisions).Contains("\\e.exe"),
                        "a name without any address is refused - no rule (an empty list = ANY address), nothing stored");

                    // AllowName and SetNames must both return LsassNote for lsass. No name entry
                    // may be stored and no netsh line may mention lsass.
                    check(guard.AllowName(lsass, "0.de.pool.ntp.org", "UDP", 123) == LsassNote
                        && guard.SetNames(lsass, new List<string> { "0.de.pool.ntp.org" }) == LsassNote
                        && guard.NameEntries(lsass).Count == 0 && !netsh.Any(MentionsLsass),
                        "lsass: never a name (never the internet)");

                    // A literal IP address and a wildcard pattern must both produce an error
                    // string from AllowName.
                    check(guard.AllowName(svchost, "1.2.3.4", "UDP", 123) != null && guard.AllowName(svchost, "*.ntp.org", "UDP", 123) != null,
                        "an address or a wildcard is not a name");
                    // FindNameRule must compare the protocol without case ("udp" finds the UDP
                    // entry) and the port and name exactly: port 124 and "other.org" find nothing.
                    check(FindNameRule(guard.NameEntries(svchost), "0.de.pool.ntp.org", "udp", 123) != null
                        && FindNameRule(guard.NameEntries(svchost), "0.de.pool.ntp.org", "UDP", 124) == null
                        && FindNameRule(guard.NameEntries(svchost), "other.org", "UDP", 123) == null,
                        "match: same name + protocol + port only");

                    run.Lines.Clear();
                    netsh.Clear();
                    Func<string, string> resolve = NtpOrDnsHost;
                    string followed = guard.FollowName(svchost, "5.6.7.8", "UDP", 123, resolve);
                    check(followed == "0.de.pool.ntp.org" && run.Lines.Count == 1 && run.Lines[0].StartsWith(run.RuleName + "=")
                        && run.Lines[0].Contains("5.6.7.8") && run.Lines[0].Contains("203.0.113.75"),
                        "a blocked packet to a new address of the name: added to the rule at once, no prompt (" + string.Join(" | ", run.Lines.ToArray()) + ")");
                    check(events.Any(IsNtpNoticeLine), "logged: " + (events.Count > 0 ? events[0] : "nothing"));
                    // A repeat for an address already added still returns the name, but run.Lines
                    // must stay at one entry, so no duplicate write happens.
                    check(guard.FollowName(svchost, "5.6.7.8", "UDP", 123, resolve) == "0.de.pool.ntp.org" && run.Lines.Count == 1,
                        "more packets to the same address: no second write");
                    // A null return means the packet is not covered by a followed name: here the
                    // port differs or the address does not map to the name.
                    check(guard.FollowName(svchost, "5.6.7.8", "TCP", 80, resolve) == null
                        && guard.FollowName(svchost, "8.8.4.4", "UDP", 123, resolve) == null
                        && guard.FollowName(svchost, "9.9.9.9", "UDP", 123, resolve) == null,
                        "another port / another name / an unknown address: asked as usual");
                    // netsh was cleared before the first FollowName call, so netsh.Count == 0
                    // requires that every FollowName call in this group logged no netsh command.
                    check(guard.FollowName("C:\\Apps\\a.exe", "5.6.7.8", "UDP", 123, resolve) == null
                        && guard.FollowName(lsass, "5.6.7.8", "UDP", 123, resolve) == null && netsh.Count == 0,
                        "a program without names, lsass: nothing added, no netsh");

                    var serviceLog = new List<string>();
                    var ntpLater = new DnsRuleEngine.DnsAnswer();
                    ntpLater.Addresses.Add("203.0.113.75");
                    ntpLater.TtlSeconds = 300;
                    run.Rules["0.de.pool.ntp.org"] = ntpLater;
                    run.StartedAt = run.StartedAt.AddHours(23);
                    // The refresh writes through RuleWriter, so its result is read from
                    // run.Settings under the rule name.
                    DnsRuleEngine.UpdateAllRules(serviceLog.Add, true);
                    check(run.Settings[run.RuleName].Contains("5.6.7.8"),
                        "23 h later the service's lookup does not drop the seen address (" + run.Settings[run.RuleName] + ")");
                    run.StartedAt = run.StartedAt.AddHours(2);
                    DnsRuleEngine.UpdateAllRules(serviceLog.Add, true);
                    check(!run.Settings[run.RuleName].Contains("5.6.7.8") && run.Settings[run.RuleName].Contains("203.0.113.75"),
                        "not seen for 24 h: it goes like any address of the name (" + run.Settings[run.RuleName] + ")");

                    netsh.Clear();
                    // time.example.com gets a fake answer so that SetNames can resolve it; a name
                    // without an answer would be refused.
                    var example = new DnsRuleEngine.DnsAnswer();
                    example.Addresses.Add("198.51.100.9");
                    example.TtlSeconds = 300;
                    run.Rules["time.example.com"] = example;
                    // SetNames replaces the program's list of names. Three entries are expected:
                    // the two NTP entries (UDP 123 and TCP 443) keep their ports, and the new name
                    // gets one any-port entry, so netsh shows a "(names)" rule and no new UDP
                    // rule.
                    error = guard.SetNames(svchost, new List<string> { "0.de.pool.ntp.org", "time.example.com" });
                    List<string[]> nameEntries = guard.NameEntries(svchost);
                    check(error == null && nameEntries.Count == 3 && nameEntries.Any(IsTimeExampleRow)
                        && netsh.Any(IsNamesRemoteRuleLine) && !netsh.Any(IsNamesUdpLine),
                        "Change...: a new name = any port (own rule), the prompt's names keep their ports and rules");

                    netsh.Clear();
                    // Reducing the list to time.example.com must drop both NTP entries, log a
                    // matching delete and make GetRule return null for the UDP 123 rule name.
                    error = guard.SetNames(svchost, new List<string> { "time.example.com" });
                    check(error == null && guard.NameEntries(svchost).Count == 1 && netsh.Any(run.IsDeleteRuleLine)
                        && DnsRuleEngine.GetRule(run.RuleName) == null,
                        "Change...: a name taken out - its rules deleted, no longer followed");
                    check(guard.SetNames("C:\\Apps\\f.exe", new List<string> { "nothing.invalid" }) != null && guard.NameEntries("C:\\Apps\\f.exe").Count == 0,
                        "Change...: a new name nobody can find is refused, not stored");

                    // OtherRuleName is the any-port names rule made for time.example.com. Block
                    // must delete it, stop it being followed and leave no "dns|" line in the file.
                    run.OtherRuleName = BuildRuleName(svchost, " (names)");
                    netsh.Clear();
                    guard.Block(svchost);
                    check(guard.NameEntries(svchost).Count == 0 && netsh.Any(run.IsDeleteOtherRuleLine)
                        && DnsRuleEngine.GetRule(run.OtherRuleName) == null && !File.ReadAllText(decisions).Contains("dns|"),
                        "Block: the names rule deleted, DnsRules forgets it, nothing in the file");

                    // The NTP name is added again so that Allow has a names rule to replace.
                    // Allowing the program everywhere is expected to delete that rule and clear
                    // its name entries.
                    guard.AllowName(svchost, "0.de.pool.ntp.org", "UDP", 123);
                    netsh.Clear();
                    guard.Allow(svchost);
                    check(guard.NameEntries(svchost).Count == 0 && netsh.Any(run.IsDeleteRuleLineAlt) && DnsRuleEngine.GetRule(run.RuleName) == null,
                        "Allow (all): replaces the names (anywhere includes them)");

                    guard.AllowName("C:\\Apps\\h.exe", "0.de.pool.ntp.org", "UDP", 123);
                    netsh.Clear();
                    guard.Forget("C:\\Apps\\h.exe");
                    // LoadRules().Count == 0 expects no followed rule at all. That holds only
                    // because the earlier steps already removed svchost's rules, not just h.exe's.
                    check(guard.NameEntries("C:\\Apps\\h.exe").Count == 0 && netsh.Any(IsDeleteRuleLine) && DnsRuleEngine.LoadRules().Count == 0,
                        "Remove: the names rule deleted, no rule follows names any more");

                    // These are the ports the program listens on. The rule also lists 110, which
                    // no check uses; 25 and the others overlap, so the rule publishes the program.
                    int[] mailPorts = { 25, 143, 587, 993 };
                    // IsPublished gets the path in upper case, so a match requires the path
                    // comparison to ignore case.
                    FwRule mailRule = CreateRule("hamilserver 25,143,110,587,993", "In", "Allow", hmail, "25,143,110,587,993", "Any", "Yes");
                    check(PublishedBy(hmail, mailPorts, new[] { mailRule }).Count == 1 && IsPublished(hmail.ToUpperInvariant(), mailPorts, new[] { mailRule }),
                        "published by a program rule (path compared without case)");

                    // SystemRoot falls back to C:\Windows when the variable is unset. The rule
                    // keeps %SystemRoot% unexpanded, so the match requires the rule's path to be
                    // expanded.
                    string systemRoot = Environment.GetEnvironmentVariable("SystemRoot") ?? "C:\\Windows";
                    check(IsPublished(Path.Combine(systemRoot, "System32\\svchost.exe"), new[] { 3389 },
                            new[] { CreateRule("rdp", "In", "Allow", "%SystemRoot%\\System32\\svchost.exe", "Any", "Any", "Yes") }),
                        "published: the rule's %SystemRoot% is expanded");
                    // A rule for any program publishes when it covers one of the listening ports:
                    // "25,587" contains 25, and the range 20-30 also contains 25.
                    check(IsPublished(hmail, mailPorts, new[] { CreateRule("Mail ports", "In", "Allow", null, "25,587", "Any", "Yes") })
                        && IsPublished(hmail, mailPorts, new[] { CreateRule("Range", "In", "Allow", "Any", "20-30", "203.0.113.0/24", "Yes") }),
                        "published by a port rule for any program (a port of the program; also a range, also to some internet addresses)");
                    // Port 80 is not in "25,587", and an any-program any-port allow is treated as
                    // no decision about this particular program.
                    check(!IsPublished(hmail, new[] { 80 }, new[] { CreateRule("Mail ports", "In", "Allow", null, "25,587", "Any", "Yes") })
                        && !IsPublished(hmail, mailPorts, new[] { CreateRule("Any port", "In", "Allow", null, "Any", "Any", "Yes") }),
                        "not published: a port rule for other ports, a rule for any program and any port (that is no decision about this program)");
                    // Rules limited to the local subnet or to the private ranges listed here must
                    // not count as published.
                    check(!IsPublished(hmail, mailPorts, new[]
                        {
                            CreateRule("hm LAN", "In", "Allow", hmail, "Any", "LocalSubnet", "Yes"),
                            CreateRule("hm private", "In", "Allow", hmail, "25", "192.168.0.0/16,10.0.0.0/8", "Yes")
                        }),
                        "not published: LAN / VPN-only rules");
                    // A block rule never publishes, even one carrying the app's own name format
                    // with the short hash of the path.
                    check(!IsPublished(hmail, mailPorts, new[]
                        {
                            CreateRule("Quametix Block internet inbound hMailServer.exe {" + MainForm.ComputeShortHash(hmail) + "}", "In", "Block", hmail, "Any", "1.0.0.0-9.255.255.255", "Yes")
                        }),
                        "Quametix's block rule never publishes");
                    // Each rule fails one condition: disabled, outbound, a port the program does
                    // not listen on, or another path.
                    check(!IsPublished(hmail, mailPorts, new[]
                        {
                            CreateRule("off", "In", "Allow", hmail, "Any", "Any", "No"),
                            CreateRule("hmailserver out", "Out", "Allow", hmail, "Any", "Any", "Yes"),
                            CreateRule("other port", "In", "Allow", hmail, "8080", "Any", "Yes"),
                            CreateRule("other exe", "In", "Allow", "C:\\x\\y.exe", "Any", "Any", "Yes")
                        }),
                        "not published: a disabled rule, an outbound rule, the program's rule for a port it does not listen on, another program's rule");

                    // The two flags are the firewall being off and inbound being allowed by
                    // default, as the next check's label states. With both false, no rules or only
                    // an outbound allow must give null, meaning not open.
                    check(InboundOpen(new FwRule[0], "UDP", false, false) == null
                        && InboundOpen(new[] { CreateRule("nettime out", "Out", "Allow", "C:\\Program Files (x86)\\NetTime\\NetTimeService.exe", "Any", "Any", "Yes") }, "UDP", false, false) == null,
                        "listener: no inbound rule (only an outbound allow) = not open");
                    // With null rules, either flag alone must be enough to report the listener as
                    // open.
                    check(InboundOpen(null, "TCP", true, false) != null && InboundOpen(null, "TCP", false, true) != null,
                        "listener: firewall off / allow inbound by default = open");
                    FwRule allowAllIn = CreateRule("Allow all in", "In", "Allow", null, "Any", "Any", "Yes");
                    check(InboundOpen(new[] { allowAllIn }, "TCP", false, false) != null
                        && InboundOpen(new[] { CreateRule("lan all", "In", "Allow", null, "Any", "LocalSubnet", "Yes") }, "TCP", false, false) == null
                        && InboundOpen(new[] { CreateRule("off", "In", "Allow", null, "Any", "Any", "No") }, "TCP", false, false) == null
                        && InboundOpen(new[] { CreateRule("one port", "In", "Allow", null, "8080", "Any", "Yes") }, "TCP", false, false) == null,
                        "listener: an any-program any-port allow rule = open; LAN-only, disabled or one-port rules are not");
                    // The same rule object is changed after it was checked as TCP, so this check
                    // depends on the one before it running first.
                    allowAllIn.Protocol = "UDP";
                    check(InboundOpen(new[] { allowAllIn }, "TCP", false, false) == null && InboundOpen(new[] { allowAllIn }, "UDP", false, false) != null,
                        "listener: the rule's protocol must match");

                    // This is a mix of Quametix's block rules (both directions and the scan's), a
                    // rule for another path, a user rule, a quarantine rule and the mail allow
                    // rule.
                    var programRules = new List<FwRule>
                    {
                        CreateRule("Quametix Block hMailServer.exe", "In", "Block", hmail, "Any", "Any", "Yes"),
                        CreateRule("Quametix Block hMailServer.exe", "Out", "Block", hmail, "Any", "Any", "Yes"),
                        CreateRule("Quametix Block internet inbound hMailServer.exe {" + MainForm.ComputeShortHash(hmail) + "}", "In", "Block", hmail, "Any", "1.0.0.0-9.255.255.255", "No"),
                        CreateRule("Quametix Block hMailServer.exe", "Out", "Block", "D:\\old\\hMailServer.exe", "Any", "Any", "Yes"),
                        CreateRule("my block", "In", "Block", hmail, "25", "Any", "Yes"),
                        CreateRule("Quametix Quarantine hMailServer.exe {1234abcd}", "Out", "Block", hmail, "Any", "1.0.0.0-9.255.255.255", "Yes"),
                        mailRule
                    };
                    List<FwRule> removed, kept;
                    // Three rules are expected in removed (both directions plus the disabled scan
                    // rule) and two in kept (the user's block and the quarantine rule). The D:\old
                    // path and the mail allow rule land in neither list.
                    MainForm.CollectProgramRules(hmail, programRules, out removed, out kept);
                    check(removed.Count == 3 && removed.All(IsQuametixBlockRule) && kept.Count == 2 && kept.Any(IsMyBlockRule) && kept.Any(IsQuarantineRule),
                        "Allow this program: removes Quametix's 3 block rules (both directions + the scan's), names 'my block' + the quarantine rule, leaves D:\\old\\hMailServer.exe alone ("
                        + removed.Count + " / " + kept.Count + ")");

                    // A block named after the program itself, without the app's prefix, counts as
                    // a user or Windows rule.
                    FwRule userBlock = CreateRule("hMailServer.exe", "In", "Block", hmail, "Any", "Any", "Yes");
                    programRules.Add(userBlock);
                    programRules.Add(CreateRule("Quametix Under Attack - RDP", "In", "Block", hmail, "3389", "Any", "Yes"));
                    List<FwRule> toRemove, toDisable, toKeep;
                    // With the two added rules, three must be removed, two disabled (the user's
                    // blocks) and two kept (quarantine and the Under Attack rule, which shares the
                    // program's path).
                    MainForm.ClassifyProgramRules(hmail, programRules, out toRemove, out toDisable, out toKeep);
                    check(toRemove.Count == 3 && toDisable.Count == 2 && toDisable.Any(IsNamedMyBlockRule) && toDisable.Any(IsHMailServerRule)
                        && toKeep.Count == 2 && toKeep.Any(IsQuarantineRuleCopy) && toKeep.Any(IsUnderAttackRule),
                        "Allow this program: the user's / Windows' block rules are switched off, quarantine + Under Attack stay ("
                        + toRemove.Count + " / " + toDisable.Count + " / " + toKeep.Count + ")");

                    // The twins differ only in protocol, and each list puts the wrong twin first.
                    // FindBestRule must therefore pick by protocol and not by position; the UDP
                    // event also has no Process set.
                    FwRule tcpTwin = CreateRule("sad_api.exe", "In", "Block", "C:\\dev\\sad_api.exe", "Any", "Any", "Yes");
                    tcpTwin.Protocol = "TCP";
                    FwRule udpTwin = CreateRule("sad_api.exe", "In", "Block", "C:\\dev\\sad_api.exe", "Any", "Any", "Yes");
                    udpTwin.Protocol = "UDP";
                    var tcpEvent = new FwEvent { Action = "Blocked", Direction = "Inbound", ProtoNum = 6, Protocol = "TCP", Process = "C:\\dev\\sad_api.exe" };
                    check(MainForm.FindBestRule(new[] { udpTwin, tcpTwin }, tcpEvent) == tcpTwin
                        && MainForm.FindBestRule(new[] { tcpTwin, udpTwin }, new FwEvent { Action = "Blocked", Direction = "Inbound", ProtoNum = 17, Protocol = "UDP" }) == udpTwin,
                        "Edit the matching rule: the TCP twin for a TCP packet, the UDP twin for a UDP packet");

                    // Rows are expected only for four program-specific foreign rules: hmailserver
                    // out, printer, partner and web. The guard's "Allow out" rule, OwnRuleName,
                    // the disabled rule, the inbound rule and the any-program rules must produce
                    // no row.
                    var outboundRules = new List<FwRule>
                    {
                        CreateRule("hmailserver out", "Out", "Allow", hmail, "Any", "Any", "Yes"),
                        CreateRule("printer", "Out", "Allow", "C:\\Apps\\print.exe", "Any", "LocalSubnet", "Yes"),
                        CreateRule("partner", "Out", "Allow", "C:\\Apps\\sync.exe", "Any", "203.0.113.5,198.51.100.0/24", "Yes"),
                        CreateRule("Quametix Allow out a.exe {12345678}", "Out", "Allow", "C:\\Apps\\a.exe", "Any", "Any", "Yes"),
                        CreateRule(OwnRuleName, "Out", "Allow", "C:\\Program Files\\Quametix\\Quametix.exe", "Any", "Any", "Yes"),
                        CreateRule("off", "Out", "Allow", "C:\\Apps\\off.exe", "Any", "Any", "No"),
                        CreateRule("inbound", "In", "Allow", "C:\\Apps\\in.exe", "Any", "Any", "Yes"),
                        CreateRule("Allow everything out", "Out", "Allow", null, "Any", "Any", "Yes")
                    };
                    FwRule web = CreateRule("web", "Out", "Allow", "C:\\Apps\\web.exe", "Any", "Any", "Yes");
                    web.RemotePort = "443";
                    outboundRules.Add(web);
                    // This any-program rule has empty ports and an ICMPv6 protocol. The
                    // AllProgramsNotes check expects it to produce no note line.
                    FwRule icmp = CreateRule("Core Networking - ICMPv6 out", "Out", "Allow", null, "", "Any", "Yes");
                    icmp.Protocol = "ICMPv6";
                    icmp.RemotePort = "";
                    outboundRules.Add(icmp);

                    // The rows are stored on the run object because run.FindRuleDescription looks
                    // a row up by program path.
                    run.Entries2 = RuleEntries(outboundRules);
                    Func<string, string> row = run.FindRuleDescription;
                    // A row has the form "action | scope[, protocol port]  - rule \"name\"", with
                    // two spaces before the dash.
                    check(row(hmail) == "Allow | anywhere (LAN and internet)  - rule \"hmailserver out\"", "row: " + row(hmail));
                    check(row("C:\\Apps\\print.exe") == "Allow | LAN / VPN only  - rule \"printer\""
                        && row("C:\\Apps\\sync.exe") == "Allow | 203.0.113.5, 198.51.100.0/24  - rule \"partner\""
                        && row("C:\\Apps\\web.exe") == "Allow | anywhere (LAN and internet), TCP port 443  - rule \"web\"",
                        "rows: LAN / VPN only, the addresses, the port (" + row("C:\\Apps\\sync.exe") + ")");
                    check(run.Entries2.Count == 4 && run.Entries2.All(IsForeignRuleEntry),
                        "no row for the guard's / Quametix's own rules, a disabled or inbound rule, a rule for any program (" + run.Entries2.Count + " rows)");
                    check(ShortAddresses("1.1.1.1,2.2.2.2,3.3.3.3,4.4.4.4,5.5.5.5") == "1.1.1.1, 2.2.2.2, 3.3.3.3 ... (5 addresses)",
                        "a long address list is shortened");

                    run.Rule1 = CreateRule("Delivery Optimization (out)", "Out", "Allow", "%SystemRoot%\\System32\\svchost.exe", "Any", "Any", "Yes");
                    // A group starting with "@" is a resource reference. The label counts such a
                    // group as Windows' own rule whatever the program is.
                    run.Rule1.Grouping = "@FirewallAPI.dll,-28502";
                    FwRule cast = CreateRule("Cast to Device streaming", "Out", "Allow", "C:\\Windows\\System32\\mdeserver.exe", "Any", "LocalSubnet", "Yes");
                    cast.Grouping = "Cast to Device functionality";
                    FwRule teams = CreateRule("Microsoft Teams", "Out", "Allow", "C:\\Program Files\\WindowsApps\\MSTeams_1.0_x64\\ms-teams.exe", "Any", "Any", "Yes");
                    teams.Grouping = "Microsoft Teams";
                    run.RuleA = CreateRule("my tools", "Out", "Allow", "C:\\Tools\\tool.exe", "Any", "Any", "Yes");
                    run.RuleA.Grouping = "My group";
                    run.RuleB = CreateRule("my svchost", "Out", "Allow", "C:\\Windows\\System32\\svchost.exe", "Any", "Any", "Yes");
                    check(IsWindowsRule(run.Rule1, "C:\\Windows") && IsWindowsRule(cast, "C:\\Windows") && IsWindowsRule(teams, "C:\\Windows")
                        && !IsWindowsRule(run.RuleA, "C:\\Windows") && !IsWindowsRule(run.RuleB, "C:\\Windows") && !IsWindowsRule(outboundRules[0], "C:\\Windows"),
                        "Windows' own rule: a resource group (@...), or a group + a program in Windows / a Store app; a rule without group (also for svchost) or a group outside Windows is the user's");

                    // Six rows always stay when Windows' rules are hidden: the four foreign rows
                    // plus RuleA and RuleB. Each Windows rule that is not hidden adds one row,
                    // hence 6 + (3 - hidden). Rule1 must always be hidden, and showing Windows'
                    // rules gives 4 + 5 = 9 rows with none hidden.
                    int hidden, hiddenWithWindows;
                    List<KeyValuePair<FwRule, string[]>> withoutWindows =
                        RuleEntries(outboundRules.Concat(new[] { run.Rule1, cast, teams, run.RuleA, run.RuleB }), false, out hidden);
                    List<KeyValuePair<FwRule, string[]>> withWindows =
                        RuleEntries(outboundRules.Concat(new[] { run.Rule1, cast, teams, run.RuleA, run.RuleB }), true, out hiddenWithWindows);
                    check(hidden >= 2 && withoutWindows.Count == 6 + (3 - hidden) && withoutWindows.Any(run.IsRuleA) && withoutWindows.Any(run.IsRuleB)
                        && !withoutWindows.Any(run.IsRule1) && withWindows.Count == 9 && hiddenWithWindows == 0,
                        "the list without Windows' own rules: " + withoutWindows.Count + " rows, " + hidden + " hidden; with 'Show Windows' own rules': " + withWindows.Count);

                    // Only "Quametix Block ..." and "Quametix Allow <exe> {tag} (in)" survive an
                    // uninstall. An "Allow out" name with " (in)" appended does not qualify.
                    check(FirewallBackup.IsManagedRule("Quametix Block hMailServer.exe")
                        && FirewallBackup.IsManagedRule("Quametix Block internet inbound hMailServer.exe {" + MainForm.ComputeShortHash(hmail) + "}")
                        && FirewallBackup.IsManagedRule("Quametix Allow hMailServer.exe {" + MainForm.ComputeShortHash(hmail) + "} (in)")
                        && !FirewallBackup.IsManagedRule("Quametix Allow out hMailServer.exe {12345678}")
                        && !FirewallBackup.IsManagedRule(OwnRuleName)
                        && !FirewallBackup.IsManagedRule("Quametix Ban list 1")
                        && !FirewallBackup.IsManagedRule("Quametix Allow out a.exe {12345678} (in)"),
                        "uninstall keeps 'Quametix Block ...' and 'Quametix Allow <exe> {tag} (in)', removes the guard's / ban / own rules");

                    // Only the enabled "Allow everything out" rule counts, and its note names TCP.
                    // The disabled rule, the ICMPv6 rule and the program-specific rules produce no
                    // note.
                    List<string> notes = AllProgramsNotes(outboundRules);
                    check(notes.Count == 1 && notes[0] == "Rule \"Allow everything out\" allows ALL programs out (TCP)",
                        "a rule for ANY program: one note line, not a row; Windows' ICMPv6 rule is none (" + string.Join(" | ", notes.ToArray()) + ")");
                }
                catch (Exception ex)
                {
                    // An exception counts as one failure. Its full text goes into the report so
                    // the failing step can be found.
                    log.FailureCount++;
                    log.Output.AppendLine("FAIL  exception: " + ex);
                }
            }
            finally
            {
                // Restoring happens whether the checks passed, failed or threw, so the engine and
                // settings go back to their saved hooks and paths.
                DnsRuleEngine.DataDirectory = savedDataDirectory;
                DnsRuleEngine.UtcClock = savedClock;
                DnsRuleEngine.AnswerLookup = savedLookup;
                DnsRuleEngine.RuleWriter = savedWriter;
                LogSink = null;
                EventLogger = savedEventLogger;
                SettingsStore.HistoryFilePath = savedHistory;
                try
                {
                    // Recursive delete removes the folder with the decisions file, the rule files
                    // and the history log. Any error is ignored so cleanup cannot change the
                    // result.
                    Directory.Delete(folder, true);
                }
                catch
                {
                }
            }
            // This line is written after the finally block, so the report ends with the total even
            // when a check threw.
            log.Output.AppendLine("RESULT: " + log.FailureCount + " failed. Temporary folder, fake DNS, netsh and firewall - nothing of this computer was changed.");
            try
            {
                // The report always goes to the same file name in the temp folder and replaces the
                // previous run's report. A failed write is ignored and does not change the count
                // returned.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-outnames.txt"), log.Output.ToString());
            }
            catch
            {
            }
            // Zero means every check passed, and one is added for each failed check or caught
            // exception.
            return log.FailureCount;
        }
    }
}
