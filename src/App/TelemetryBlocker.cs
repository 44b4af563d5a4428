using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using App.Controls;
using Firewall;
using WebFilter;

namespace App
{
    // Privacy switches: one outbound block rule per group of TelemetryEndpoints ("Quametix Privacy -
    // <title>"), whose addresses follow the group's host names through DnsRuleEngine. An address a
    // telemetry host shares with something important (a never-block host, Google / Microsoft
    // front doors, a public DNS resolver) is left open and listed as skipped.
    static class TelemetryBlocker
    {
        public const string RulePrefix = "Quametix Privacy - ";
        // A block rule without addresses would block everything: when every address is left open
        // the rule holds this documentation address (TEST-NET-1) instead.
        public const string Placeholder = "192.0.2.1";
        private const int EssentialsHours = 6;

        private static string SkippedFile { get { return Path.Combine(SettingsStore.DataFolder, "privacy_skipped.txt"); } }
        private static string EssentialsFile { get { return Path.Combine(SettingsStore.DataFolder, "privacy_essentials.txt"); } }
        private static readonly object sync = new object();

        public static string GroupRuleName(TelemetryEndpoints.EndpointGroup group) { return RulePrefix + group.Title; }

        public static bool IsRuleName(string name) { return (name ?? "").StartsWith(RulePrefix, StringComparison.OrdinalIgnoreCase); }

        // On = its rule follows the group's names.
        public static bool IsGroupOn(TelemetryEndpoints.EndpointGroup group) { return group != null && DnsRuleEngine.GetRule(GroupRuleName(group)) != null; }

        // The caution shown on a Windows Server, null elsewhere.
        public static string ServerNote(bool isServer)
        {
            return isServer
                ? "This is a Windows Server. Microsoft support may ask for its diagnostic data and error reports, and on a domain the telemetry level is better set by group policy. Block it here only if you are sure."
                : null;
        }

        /// <summary>Blocks the group: looks its names up, writes the outbound block rule and lets it follow the names. null = done, else the reason.</summary>
        public static string SwitchOn(TelemetryEndpoints.EndpointGroup group, Action<string> record)
        {
            string rule = GroupRuleName(group);
            List<string> names = group.Hosts.ToList();
            try { RefreshEssentials(null, false); } catch { }
            string note;
            string addresses = BlockNames(rule, DnsRuleEngine.RefreshNames(names, out note), null);
            if (!FirewallHelper.CreateRule(rule, false, addresses, "Quametix privacy: " + group.Summary + " Quametix keeps the addresses up to date - switch it off in Privacy > Block telemetry.", "Quametix"))
                return "The rule could not be made: " + (FirewallHelper.LastError ?? "unknown error");
            if (!DnsRuleEngine.SetRuleNames(rule, names, null))
            {
                FirewallHelper.RemoveRulesNamed(rule);
                return "Not switched on - the list of DNS names is locked by another Quametix process. Try again in a moment.";
            }
            if (record != null) record("privacy: " + group.Title + " blocked (" + addresses.Split(',').Count(a => a != Placeholder) + " address(es))");
            return null;
        }

        /// <summary>Unblocks the group: the rule and its names go. null = done, else the reason.</summary>
        public static string SwitchOff(TelemetryEndpoints.EndpointGroup group)
        {
            string rule = GroupRuleName(group);
            if (!DnsRuleEngine.SetRuleNames(rule, null, null))
                return "Not switched off - the list of DNS names is locked by another Quametix process. Try again in a moment.";
            FirewallHelper.RemoveRulesNamed(rule);
            lock (sync)
            {
                Dictionary<string, Dictionary<string, string>> skipped = ReadSkipped();
                if (skipped.Remove(rule)) WriteSkipped(skipped);
            }
            SettingsStore.RecordSettingChange("privacy: " + group.Title + " no longer blocked");
            return null;
        }

        /// <summary>Rule -> (address left open -> why).</summary>
        public static Dictionary<string, Dictionary<string, string>> ReadSkipped()
        {
            Dictionary<string, Dictionary<string, string>> skipped = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(SkippedFile)) return skipped;
                foreach (string line in File.ReadAllLines(SkippedFile, Encoding.UTF8))
                {
                    string[] f = line.Split('\t');
                    if (f.Length < 3) continue;
                    Dictionary<string, string> rule;
                    if (!skipped.TryGetValue(f[0], out rule)) skipped[f[0]] = rule = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    rule[f[1]] = f[2];
                }
            }
            catch { }
            return skipped;
        }

        private static void WriteSkipped(Dictionary<string, Dictionary<string, string>> skipped)
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, Dictionary<string, string>> rule in skipped.OrderBy(r => r.Key, StringComparer.Ordinal))
                foreach (KeyValuePair<string, string> entry in rule.Value.OrderBy(e => e.Key, StringComparer.Ordinal))
                    text.Append(rule.Key).Append('\t').Append(entry.Key).Append('\t').Append(entry.Value).Append("\r\n");
            string error;
            SettingsStore.TryWriteFile(SkippedFile, text.ToString(), out error);
        }

        /// <summary>
        /// The addresses of a privacy rule without those it must not block; the ones left open are
        /// remembered (ReadSkipped). Never empty: with nothing left it is the placeholder.
        /// </summary>
        public static string BlockNames(string rule, string addresses, Action<string> log)
        {
            Dictionary<string, string> essentials = ReadEssentials();
            List<string> keep = new List<string>();
            Dictionary<string, string> open = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in (addresses ?? "").Split(','))
            {
                string address = entry.Trim();
                if (address.Length == 0 || address == Placeholder) continue;
                string why = SharedWith(address, essentials);
                if (why != null) open[address] = why;
                else if (!keep.Contains(address)) keep.Add(address);
            }
            lock (sync)
            {
                Dictionary<string, Dictionary<string, string>> skipped = ReadSkipped();
                Dictionary<string, string> before;
                bool same = skipped.TryGetValue(rule, out before) ? before.Count == open.Count && open.All(o => before.ContainsKey(o.Key)) : open.Count == 0;
                if (!same)
                {
                    if (open.Count > 0) skipped[rule] = open; else skipped.Remove(rule);
                    WriteSkipped(skipped);
                    if (log != null && open.Count > 0) log("privacy: " + open.Count + " address(es) of \"" + rule + "\" left open - shared with something important (" + string.Join(", ", open.Take(3).Select(o => o.Key + ": " + o.Value).ToArray()) + (open.Count > 3 ? " ..." : "") + ")");
                }
            }
            return keep.Count > 0 ? string.Join(",", keep.ToArray()) : Placeholder;
        }

        // Why the address must stay open, or null.
        private static string SharedWith(string address, Dictionary<string, string> essentials)
        {
            IPAddress parsed;
            if (!IPAddress.TryParse(address, out parsed)) return "not an address";
            string canonical = parsed.ToString();
            if (NetworkInfo.IsPrivateAddress(canonical)) return "a local address";
            string host;
            if (essentials.TryGetValue(canonical, out host)) return "shared with " + host;
            if (TelemetryEndpoints.PublicDnsResolvers.Contains(canonical, StringComparer.OrdinalIgnoreCase)) return "a public DNS resolver";
            foreach (string[] owner in TelemetryEndpoints.GoogleAndMicrosoftRanges)
                if (ApprovalStore.AddressInAllowList(string.Join(",", owner.Skip(1)), canonical)) return "shared with " + owner[0];
            return null;
        }

        /// <summary>
        /// Looks up the never-block hosts (Windows Update, sign-in, activation, certificates,
        /// Quametix itself ...) at most every 6 hours - or now with force - so a privacy rule never
        /// blocks an address they share.
        /// </summary>
        public static void RefreshEssentials(Action<string> log, bool force)
        {
            DateTime written = File.Exists(EssentialsFile) ? File.GetLastWriteTimeUtc(EssentialsFile) : DateTime.MinValue;
            if (!force && (DateTime.UtcNow - written).TotalHours < EssentialsHours) return;
            Dictionary<string, string> found = ReadEssentials();
            int failed = 0;
            foreach (string host in TelemetryEndpoints.NeverBlockHosts)
            {
                DnsRuleEngine.DnsAnswer answer = DnsRuleEngine.AnswerLookup(host);
                if (answer == null || answer.ErrorMessage != null) { failed++; continue; }
                foreach (string address in answer.Addresses) found[address] = host;
            }
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, string> entry in found.OrderBy(e => e.Key, StringComparer.Ordinal))
                text.Append(entry.Key).Append('\t').Append(entry.Value).Append("\r\n");
            string error;
            if (!SettingsStore.TryWriteFile(EssentialsFile, text.ToString(), out error) && log != null) log("privacy: the essential addresses were not saved - " + error);
            if (failed > 0 && log != null) log("privacy: " + failed + " essential name(s) could not be looked up - their last addresses are kept");
        }

        // address -> the never-block host it belongs to (the addresses are kept, never dropped on a failed look-up)
        private static Dictionary<string, string> ReadEssentials()
        {
            Dictionary<string, string> essentials = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(EssentialsFile)) return essentials;
                foreach (string line in File.ReadAllLines(EssentialsFile, Encoding.UTF8))
                {
                    string[] f = line.Split('\t');
                    if (f.Length >= 2) essentials[f[0]] = f[1];
                }
            }
            catch { }
            return essentials;
        }
    }
}
