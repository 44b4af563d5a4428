/*
 * Data holders for firewall rule specs and rules, hosts entries, filter rules, known peers,
 * connection counts and sessions, with a few computed members. Their only behaviour is small
 * checks: expiry and validity against a given time, port matching through
 * ProtectionSettings.ParsePortList, trust and status text for a peer derived from its TrustState
 * and KeyChanged, counting per hour and per name, and session duration. SecurityState and
 * SecurityCatalog group lists of these objects and take no locks, so callers share them as plain
 * mutable collections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Web.Script.Serialization;
using Firewall;
using WinFwView;

namespace App
{
    internal class FirewallRuleSpec
    {
        public int Port;
        public DateTime Timestamp;
        /// <summary>
        /// Worked out on each read from Protocol and Port through ApprovalStore, so it follows
        /// later changes to either field.
        /// </summary>
        public string OwnRule
        {
            get
            {
                return ApprovalStore.ApprovalTitle(Protocol, Port);
            }
        }
        public int Priority = 8;
        public string Protocol = "TCP";
        public string Program = "";
        public string LocalAddress = "";
        public string RemoteAddress = "";
        public List<string> Addresses = new List<string>();
        public FirewallRuleSpec()
        {
        }
    }
    internal class FirewallRule
    {
        public int HitCount;
        public DateTime FirstSeen;
        public DateTime ExpiresAt;
        public bool IsExpired(DateTime now)
        {
            // An ExpiresAt of DateTime.MinValue means the rule never expires; otherwise it is
            // expired at or after that moment.
            return ExpiresAt != DateTime.MinValue && now >= ExpiresAt;
        }
        public string RuleName = "";
        public string Protocol = "TCP";
        public string LocalAddress = "";
        public string LocalPort = "";
        public string RemoteAddress = "";
        public string RemotePort = "";
        public bool Enabled = true;
        public FirewallRule()
        {
        }
    }
    internal class HostEntry
    {
        public DateTime AddedAt;
        public string Host = "";
        public string Reason = "";
        public string Label = "";
        public string Source = "";
        public HostEntry()
        {
        }
    }
    internal class FilterRule
    {
        public DateTime ValidUntil;
        public DateTime LastUsed;
        public bool IsValidAt(DateTime now)
        {
            // Uses a strict comparison, so a rule whose ValidUntil equals now is already invalid,
            // and an unset ValidUntil is never valid.
            return ValidUntil > now;
        }
        public bool MatchesPort(int port)
        {
            // Blank Ports matches every port; otherwise the list is parsed again on each call.
            return this.Ports.Trim().Length == 0 || ProtectionSettings.ParsePortList(this.Ports).Contains(port);
        }
        public string Comment = "";
        public string Name = "";
        public string Program = "";
        public string Path = "";
        public string Ports = "";
        public string Mode = "";
        public FilterRule()
        {
        }
    }
    internal class PeerKey
    {
        public DateTime EnrolledAt;
        public DateTime LastSeen;
        public bool IsNew;
        public int FailureCount;
        public int SuccessCount;
        public long TotalBytes;
        public bool KeyChanged;
        public DateTime ChangedAt;
        public bool Trusted
        {
            get
            {
                // Trusted requires a non-empty Tag, an unchanged key and one of three states;
                // "untrusted" and the default "nokey" are never trusted.
                return this.Tag.Length > 0 && !KeyChanged && (this.TrustState == "enrolled" || this.TrustState == "legacy" || this.TrustState == "confirmed");
            }
        }
        public bool NeedsConfirm
        {
            get
            {
                // Only legacy keys that have not changed need a one-time confirmation.
                return this.TrustState == "legacy" && !KeyChanged;
            }
        }
        public string KeyText
        {
            get
            {
                // A changed key overrides every TrustState.
                if (KeyChanged) return "KEY CHANGED - refused";
                string state = this.TrustState;
                if (state != null) switch (state)
                {
                    case "enrolled":
                        return "verified";
                    case "confirmed":
                        return "verified (confirmed)";
                    case "legacy":
                        return "confirm once";
                    case "untrusted":
                        return "not registered here - refused";
                }
                // Null, the default "nokey" and any unlisted state all show "no key yet".
                return "no key yet";
            }
        }
        public string PeerName = "";
        public string Address = "";
        public string Alias = "";
        public string Notes = "";
        public Dictionary<string, int> FailureCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public string Tag = "";
        public string TrustState = "nokey";
        public string Fingerprint = "";
        public PeerKey()
        {
        }
    }
    internal class ConnectionStats
    {
        public int PeakCount;
        public int Total;
        public void Record(string name, int hour)
        {
            this.Total++;
            // Hours outside 0–23 still count: Record("x", 24) raises Total and CountsByName["x"]
            // but no hour slot.
            if (hour >= 0 && hour < 24) CountsByHour[hour]++;
            if (!string.IsNullOrEmpty(name))
            {
                int count;
                // For a new name, TryGetValue leaves count at 0, so the first record stores 1;
                // names are compared without regard to case.
                CountsByName.TryGetValue(name, out count);
                CountsByName[name] = count + 1;
            }
        }
        public readonly int[] CountsByHour = new int[24];
        public readonly Dictionary<string, int> CountsByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public ConnectionStats()
        {
        }
    }
    internal class ConnectionSession
    {
        public int PacketsIn;
        public int PacketsOut;
        public int Retries;
        public bool IsListening;
        public bool IsClosed;
        public bool IsEstablished;
        public bool IsFlagged;
        public DateTime StartedAt;
        public DateTime LastActivity;
        public DateTime EndedAt;
        public TimeSpan ElapsedAt(DateTime now)
        {
            // While UseCurrentTime is true, the duration runs to the given now; otherwise it runs
            // to EndedAt.
            DateTime end = UseCurrentTime ? now : this.EndedAt;
            // Negative spans become zero; with UseCurrentTime false and EndedAt unset (MinValue),
            // the result is TimeSpan.Zero.
            return end > this.StartedAt ? end - this.StartedAt : TimeSpan.Zero;
        }
        public string Path = "";
        public string ProcessName = "";
        public string Protocol = "TCP";
        public string LocalAddress = "";
        public string RemoteAddress = "";
        public string RemoteHost = "";
        public string State = "unknown";
        public string Owner = "";
        public string Error = "";
        /// <summary>
        /// New sessions count as ongoing until this is cleared and EndedAt is set.
        /// </summary>
        public bool UseCurrentTime = true;
        public ConnectionSession()
        {
        }
    }
    internal class Tally
    {
        public int Count;
        public string Label = "";
        public string Name = "";
        public Tally()
        {
        }
    }
    internal class SecurityState
    {
        public bool IsRunning;
        public bool IsEnabled;
        public string LastError;
        public TimeSpan Interval;
        public bool Verbose;
        public bool IsDirty;
        public bool ShowTray;
        public bool AutoStart;
        public bool Debug;
        public readonly List<string> AllowedHosts = new List<string>();
        public readonly List<string> BlockedHosts = new List<string>();
        public readonly List<FilterRule> AllowRules = new List<FilterRule>();
        public readonly List<FilterRule> BlockRules = new List<FilterRule>();
        public readonly List<string> Programs = new List<string>();
        public readonly List<PeerKey> KnownPeers = new List<PeerKey>();
        public int RetentionDays = 30;
        public string ConfigPath = "";
        public readonly List<RuleMatch> PendingEntries = new List<RuleMatch>();
        public readonly List<string> Warnings = new List<string>();
        public readonly List<string> Ignored = new List<string>();
        public readonly List<PeerKey> NewPeers = new List<PeerKey>();
        public readonly List<PeerKey> RevokedPeers = new List<PeerKey>();
        public readonly List<string> Labels = new List<string>();
        public SecurityState()
        {
        }
    }
    internal class RuleMatch
    {
        public FilterRule Rule;
        public bool IsStrict;
        public string Reason = "";
        public RuleMatch()
        {
        }
    }
    internal class SecurityCatalog
    {
        public List<FilterRule> Rules = new List<FilterRule>();
        public List<PeerKey> Peers = new List<PeerKey>();
        /// <summary>
        /// Seen compares keys ordinally and with case, unlike the dictionaries in PeerKey and
        /// ConnectionStats, which ignore case.
        /// </summary>
        public Dictionary<string, DateTime> Seen = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        public SecurityCatalog()
        {
        }
    }
}
