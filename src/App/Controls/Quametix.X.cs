/*
 * Finds the enabled firewall rule that a logged connection event came closest to matching and says
 * in plain sentences which fields did not fit. Only rules of the same direction and the opposite
 * action are considered. FindClosestRule scores each candidate, using IsAny, AddressFits and
 * ShortList to judge and word each field, and keeps the best. DescribeMatch turns that result into
 * display text. RunSelfTest runs both over hand-built rules and events, writes PASS/FAIL lines to
 * a temp file and returns 0 or 1; nothing is kept between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Xsl;
using System.IO;
using System.Xml.Xsl;
namespace App.Controls
{
    static class RuleMatcher
    {
        /// <summary>
        /// Pairs the chosen rule with the reasons it did not apply; an empty Misfits list means
        /// every checked field fit.
        /// </summary>
        internal sealed class MatchResult
        {
            public WinFwView.FwRule Rule;
            /// <summary>
            /// Holds one readable line per failing field, in the order protocol, port, program,
            /// address, network type, and DescribeMatch joins these lines with newlines.
            /// </summary>
            public System.Collections.Generic.List<string> Misfits = new System.Collections.Generic.List<string>();
        }
        // pick the rule a connection attempt came closest to: it must share the port or the program, fewest misfits wins,
        // a rule with a specific port or program counts more than one that allows any
        public static MatchResult FindClosestRule(System.Collections.Generic.IEnumerable<WinFwView.FwRule> rules, WinFwView.FwEvent evt, int profileMask)
        {
            if (evt == null || rules == null) return null;
            // Any direction other than exactly "Outbound", including null, is handled as inbound.
            bool inbound = evt.Direction != "Outbound";
            // A blocked packet is explained by the nearest Allow rule that failed to let it
            // through, and an allowed one by the nearest Block rule that failed to stop it.
            string wantedAction = evt.Action == "Allowed" ? "Block" : "Allow";
            // Protocol numbers 6 and 17 become the names rules use; any other number falls back to
            // the event's own protocol text.
            string protocol = evt.ProtoNum == 6 ? "TCP" : (evt.ProtoNum == 17 ? "UDP" : (evt.Protocol ?? ""));
            // The remote side is the source for inbound traffic and the destination for outbound
            // traffic.
            string remoteAddress = inbound ? evt.SrcIp : evt.DstIp;
            string program = (WinFwView.NtPath.ToDos(evt.Process ?? "") ?? "");
            // A process of "-" becomes unknown, so it can only fit a rule that allows any program.
            if (program == "-") program = "";
            // A later rule replaces the best only with a strictly higher score, so ties keep the
            // earlier rule.
            MatchResult best = null; int bestScore = int.MinValue;
            foreach (WinFwView.FwRule rule in rules)
            {
                if (rule == null || rule.Enabled != "Yes" || rule.Action != wantedAction) continue;
                if (rule.Dir != (inbound ? "In" : "Out")) continue;
                System.Collections.Generic.List<string> misfits = new System.Collections.Generic.List<string>();
                int score = 0;
                // An event without a protocol number fits every protocol.
                bool protocolFits = IsAny(rule.Protocol) || string.Equals(rule.Protocol, protocol, System.StringComparison.OrdinalIgnoreCase) || evt.ProtoNum <= 0;
                if (!protocolFits) misfits.Add("protocol - the rule is for " + rule.Protocol + ", this packet is " + (protocol.Length > 0 ? protocol : "another protocol"));
                // Inbound rules are judged by their local port and outbound rules by their remote
                // port, but both are compared with the event's destination port; a port of zero or
                // less counts as fitting.
                string port = inbound ? rule.LocalPort : rule.RemotePort;
                bool portAny = IsAny(port);
                bool portFits = portAny || evt.DstPort <= 0 || HoursOfUseService.PortInList(port, evt.DstPort);
                // A specific port that fits earns 4, more than the 3 a specific program earns, so
                // between two otherwise equal rules the port match wins.
                if (!portFits) misfits.Add("port - the rule is for " + port + ", this packet went to port " + evt.DstPort);
                else if (!portAny) score += 4;
                bool programAny = IsAny(rule.Program);
                bool programFits = programAny || (program.Length > 0 && ApprovalStore.SameProgram(program, rule.Program));
                if (!programFits) misfits.Add("program - the rule is for " + System.IO.Path.GetFileName(System.Environment.ExpandEnvironmentVariables(rule.Program)) + ", this packet came from " + (program.Length > 0 ? System.IO.Path.GetFileName(program) : "an unknown program") + (string.IsNullOrEmpty(evt.Service) ? "" : " (" + evt.Service + ")"));
                else if (!programAny) score += 3;
                bool addressFits = AddressFits(rule.RemoteIp, remoteAddress);
                if (!addressFits) misfits.Add("address - the rule allows " + ShortList(rule.RemoteIp) + ", this packet " + (inbound ? "came from " : "went to ") + remoteAddress);
                // A mask of 0 skips the network-type check; otherwise the rule's profile bits must
                // share at least one bit with the current mask.
                bool profileFits = profileMask == 0 || (ApprovalStore.ProfileMask(rule.Profiles) & profileMask) != 0;
                if (!profileFits) misfits.Add("network type - the rule is for " + rule.Profiles + " networks, this computer is on another type now");
                // Rules that fit only through "any" values are dropped, so a catch-all rule such
                // as "Allow everything out" is never offered.
                if (!(portFits && !portAny) && !(programFits && !programAny)) continue;
                // Each misfit costs 10, more than both bonuses together (7), so fewer misfits
                // always wins. In the self test, the outbound 443 event from svchost gives the
                // caddy rule 4 - 10 = -6.
                score -= misfits.Count * 10;
                if (score > bestScore) { bestScore = score; best = new MatchResult { Rule = rule, Misfits = misfits }; }
            }
            return best;
        }
        public static string DescribeMatch(MatchResult match)
        {
            if (match == null) return "";
            // Fixed text used when nothing checked here failed, pointing at the conditions this
            // matcher does not compare.
            if (match.Misfits.Count == 0) return "Direction, protocol, port, program and address all fit. Windows also checks the network adapter type, the user and the service a rule is limited to - one of these did not fit, or the packet came after its connection had ended.";
            return string.Join("\n", match.Misfits.ToArray());
        }
        // an empty field, "*" or "Any" means the rule does not limit it
        private static bool IsAny(string value)
        {
            return string.IsNullOrEmpty(value) || value == "*" || value.Equals("Any", System.StringComparison.OrdinalIgnoreCase);
        }
        // does the rule's address cover the address the packet came from or went to?
        private static bool AddressFits(string ruleAddress, string address)
        {
            string trimmed = (ruleAddress ?? "").Trim();
            if (IsAny(trimmed)) return true;
            // An unknown address cannot rule the rule out, so it counts as a fit.
            if (string.IsNullOrEmpty(address)) return true;
            // Any list mentioning LocalSubnet accepts every address NetworkInfo.IsPrivateAddress
            // reports as private, without comparing actual subnets.
            if (trimmed.IndexOf("LocalSubnet", System.StringComparison.OrdinalIgnoreCase) >= 0 && NetworkInfo.IsPrivateAddress(address)) return true;
            // An exception from the allow-list check counts as a misfit instead of ending the
            // search.
            try { return ApprovalStore.AddressInAllowList(trimmed, address); } catch { return false; }
        }
        private static string ShortList(string addresses)
        {
            // Long lists are cut after three entries, e.g. "a,b,c,d,e" becomes "a, b, c and 2
            // more".
            string[] parts = (addresses ?? "").Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 3 ? string.Join(", ", parts.Take(3).ToArray()) + " and " + (parts.Length - 3) + " more" : string.Join(", ", parts);
        }
        // Builds a few rule sets and blocked packets by hand and checks the rule that comes back is the one a person would name.
        internal static int RunSelfTest()
        {
            var lines = new List<string>();
            int failures = 0;
            // Each check adds one PASS or FAIL line and counts its failures for the return value.
            Action<bool, string> record = (passed, s) =>
            {
                lines.Add((passed ? "PASS  " : "FAIL  ") + s);
                if (!passed) failures++;
            };
            try
            {
                // Puts the port on LocalPort for inbound rules and RemotePort for outbound, the
                // same side FindClosestRule reads; the other side is "Any".
                Func<string, string, string, string, string, string, string, WinFwView.FwRule> makeRule = (name, dir, act, proto, port, prog, ip) =>
                    new WinFwView.FwRule { Name = name, Enabled = "Yes", Dir = dir, Action = act, Protocol = proto, LocalPort = dir == "In" ? port : "Any", RemotePort = dir == "Out" ? port : "Any", Program = prog, RemoteIp = ip, Profiles = "All" };
                var rules = new List<WinFwView.FwRule>
                {
                    makeRule("Web out 80,443,8443,7443", "Out", "Allow", "TCP", "80,443,8443,7443", @"C:\caddy\caddy.exe", "Any"),
                    makeRule("Allow everything out", "Out", "Allow", "Any", "Any", "", "Any"),
                    makeRule("Mail in", "In", "Allow", "TCP", "25", "", "203.0.113.128-203.0.113.135"),
                    makeRule("VNC partner", "In", "Allow", "TCP", "5914", "", "203.0.113.7"),
                    makeRule("Block telnet", "In", "Block", "TCP", "23", "", "Any"),
                    new WinFwView.FwRule { Name = "Disabled 443", Enabled = "No", Dir = "Out", Action = "Allow", Protocol = "TCP", RemotePort = "443", LocalPort = "Any", Program = "", RemoteIp = "Any", Profiles = "All" },
                };
                // The caddy rule fits on port only, and the catch-all rule is dropped for fitting
                // only through "any", so one program misfit is expected.
                var blocked = new WinFwView.FwEvent { Action = "Blocked", Direction = "Outbound", ProtoNum = 6, Protocol = "TCP", SrcIp = "192.168.10.1", DstIp = "203.0.113.166", DstPort = 443, Process = @"C:\Windows\System32\svchost.exe", Service = "RemoteAccess" };
                var best = FindClosestRule(rules, blocked, 0);
                record(best != null && best.Rule.Name == "Web out 80,443,8443,7443", "blocked 443 from svchost: closest = the 443 rule (" + (best == null ? "none" : best.Rule.Name) + ")");
                record(best != null && best.Misfits.Count == 1 && best.Misfits[0].StartsWith("program - the rule is for caddy.exe, this packet came from svchost.exe (RemoteAccess)"), "... and the one misfit is the program: " + (best == null ? "" : string.Join(" | ", best.Misfits.ToArray())));
                // Mail in fits on port 25 but not the sender range; VNC partner shares neither
                // port nor program and is dropped.
                var best2 = FindClosestRule(rules, new WinFwView.FwEvent { Action = "Blocked", Direction = "Inbound", ProtoNum = 6, SrcIp = "203.0.113.45", DstIp = "192.168.10.1", DstPort = 25 }, 0);
                record(best2 != null && best2.Rule.Name == "Mail in" && best2.Misfits.Count == 1 && best2.Misfits[0].StartsWith("address"), "blocked port 25 from an unlisted sender: the mail rule, misfit = address");
                // The caddy rule fails both port and program, so nothing qualifies and null is
                // expected.
                var best3 = FindClosestRule(rules, new WinFwView.FwEvent { Action = "Blocked", Direction = "Outbound", ProtoNum = 17, DstIp = "8.8.8.8", DstPort = 5353, Process = @"C:\x\other.exe" }, 0);
                record(best3 == null, "no rule shares port or program: none offered (" + (best3 == null ? "none" : best3.Rule.Name) + ")");
                // An allowed event searches Block rules, so only Block telnet can match.
                var best4 = FindClosestRule(rules, new WinFwView.FwEvent { Action = "Allowed", Direction = "Inbound", ProtoNum = 6, SrcIp = "1.2.3.4", DstPort = 23 }, 0);
                record(best4 != null && best4.Rule.Name == "Block telnet", "allowed by default: the closest block rule is looked for");
                // Without the caddy rule, only the catch-all and the disabled rule remain, and
                // neither may be offered.
                var best5 = FindClosestRule(rules.Where(r => r.Name != "Web out 80,443,8443,7443").ToList(), blocked, 0);
                record(best5 == null, "a disabled rule is never offered");
                var domainRules = new List<WinFwView.FwRule> { makeRule("VNC domain", "In", "Allow", "TCP", "5914", "", "Any") }; domainRules[0].Profiles = "Domain";
                // Mask 4 is passed as the current network, and the Domain-only rule is expected to
                // miss on network type alone.
                var best6 = FindClosestRule(domainRules, new WinFwView.FwEvent { Action = "Blocked", Direction = "Inbound", ProtoNum = 6, SrcIp = "203.0.113.7", DstPort = 5914 }, 4);
                record(best6 != null && best6.Misfits.Count == 1 && best6.Misfits[0].StartsWith("network type"), "rule for Domain networks on a Public network: misfit = network type");
                var best7 = FindClosestRule(rules, new WinFwView.FwEvent { Action = "Blocked", Direction = "Inbound", ProtoNum = 6, SrcIp = "203.0.113.7", DstPort = 5914 }, 0);
                record(best7 != null && best7.Misfits.Count == 0 && DescribeMatch(best7).StartsWith("Direction, protocol, port, program and address all fit"), "all fields fit: the text says so and names what Windows checks beyond them");
            }
            catch (Exception x)
            {
                // An exception anywhere in the checks is recorded as one failure.
                record(false, "exception " + x);
            }
            // A failed write of the log is ignored and does not change the result.
            try { File.WriteAllLines(Path.Combine(Path.GetTempPath(), "quametix-selftest-closest.txt"), lines.ToArray()); } catch { }
            // Returns 0 when every check passed and 1 otherwise.
            return failures == 0 ? 0 : 1;
        }
    }
}
