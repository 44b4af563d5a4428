using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.IO;
using System.Threading;
using System.Net;
using App;
using App.Controls;
using Firewall;
using FirewallBridge;
using WebFilter;

namespace WinFwView
{
    /// <summary>
    /// The ban list: active and remembered bans, stored in banlist.txt and mirrored into
    /// grouped firewall block rules.
    /// </summary>
    public class BanStore
    {
        public const string RulePrefix = "Quametix Ban ";
        public const string ListRulePrefix = "Quametix Ban list ";
        internal const string ListRuleDescription = "Quametix ban list - addresses banned by Quametix (Ban List). Do not edit: Quametix rewrites this rule.";

        /// <summary>Firewall rules changed by this copy.</summary>
        internal int ruleChanges;

        /// <summary>Addresses per ban list rule.</summary>
        const int ListChunk = 50;

        /// <summary>Shortest pause between two firewall rewrites.</summary>
        internal TimeSpan firewallSyncInterval = TimeSpan.FromSeconds(5);

        /// <summary>Ban tiers in hours.</summary>
        static readonly int[] tiers = new int[] { 1, 24, 168, 720 };

        /// <summary>How long a lapsed automatic ban counts towards the next offence.</summary>
        static readonly TimeSpan offenceWindow = TimeSpan.FromDays(90);

        /// <summary>When an address covered by an allow rule was last reported as not banned.</summary>
        static readonly Dictionary<string, DateTime> quiet = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        const int MuteKeyMinutes = 60;

        readonly string file;
        readonly System.Threading.Timer saver;
        readonly System.Threading.Timer watcher;
        readonly object gate = new object();
        List<BanRecord> all = new List<BanRecord>();
        readonly Dictionary<string, BanRecord> history = new Dictionary<string, BanRecord>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> activeSingles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly List<FirewallRange> activeRanges = new List<FirewallRange>();
        readonly string banlistMutex = @"Global\Quametix.BanList";

        SortedDictionary<int, List<string>> desired;  // the batches last written to the firewall, by batch number
        readonly HashSet<int> failedBatches = new HashSet<int>();  // batches whose last write failed
        readonly bool owner;
        DateTime lastRewrite = DateTime.MinValue;
        DateTime lastReadDate;
        DateTime lastAttemptSave = DateTime.UtcNow;
        bool syncTimerArmed;
        bool attemptsChanged;
        bool dirtyFile;
        List<string> diskLines;

        /// <summary>Forwards an edit of a non-owner copy to the service; returns an error text, or null when it was applied.</summary>
        public static Func<string, Dictionary<string, object>, string> Forward;

        public event Action<string> OnError;
        public event Action<string> OnInfo;

        /// <summary>Fires when the ban list changed, here or on disk.</summary>
        public event Action Changed;

        /// <returns>True when this copy owns the ban list file and the firewall rules.</returns>
        public bool IsOwner { get { return owner; } }

        readonly IRuleStore fw;

        public BanStore() : this(true) { }

        /// <param name="owner">Only the owner writes banlist.txt and the firewall rules; other copies forward their edits.</param>
        public BanStore(bool owner) : this(owner, null, null, null) { }

        internal BanStore(bool owner, string file, IRuleStore fw, string mutex)
        {
            this.owner = owner;
            this.fw = fw ?? new FirewallClient();
            if (mutex != null) this.banlistMutex = mutex;
            if (file != null) this.file = file;
            else
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix");
                Directory.CreateDirectory(dir);
                this.file = Path.Combine(dir, "banlist.txt");
            }

            if (owner)
            {
                this.saver = new System.Threading.Timer(Save, null, Timeout.Infinite, Timeout.Infinite);
                lock (gate) { ReadFile(); PruneLegacyAddressRules(); Sweep(); SyncFirewall(true); }
                this.watcher = new System.Threading.Timer(PurgeTick, null, 60000, 60000);
            }
            else
            {
                // A non-owner copy only follows the file.
                lock (gate)
                {
                    DateTime t = FileDate();
                    if (ReadFile()) lastReadDate = t;
                }
                this.watcher = new System.Threading.Timer(ReloadTick, null, 2000, 2000);
            }
        }

        DateTime FileDate() { try { return File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue; } catch { return DateTime.MinValue; } }

        /// <summary>Re-reads banlist.txt when it changed behind our back and fires Changed. Non-owner copies only.</summary>
        public void ReloadIfChanged()
        {
            if (owner) return;
            DateTime d = FileDate();
            bool b;
            lock (gate)
            {
                b = d != lastReadDate;
                if (b) try { if (ReadFile()) lastReadDate = d; else b = false; } catch { b = false; }
            }
            Action changed = Changed;
            if (b && changed != null) try { changed(); } catch { }
        }

        /// <summary>Builds the map the service protocol carries from a flat key/value list.</summary>
        static Dictionary<string, object> Args(params object[] kv)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) o[(string)kv[i]] = kv[i + 1];
            return o;
        }

        /// <summary>Offers an edit to the service. On failure reports it through OnError and returns the reason.</summary>
        string ForwardEdit(string act, Dictionary<string, object> a)
        {
            Func<string, Dictionary<string, object>, string> f = Forward;
            string e = f == null ? "the Quametix Protection service is not reachable" : f(act, a);
            // Give the service a moment to write, then pick its change up.
            if (e != null) Error(e); else { Thread.Sleep(300); ReloadIfChanged(); }
            return e;
        }

        /// <summary>The bans that are live right now, newest first.</summary>
        public List<BanRecord> Active
        {
            get
            {
                lock (gate) return all.Where(b => !b.Expired).OrderByDescending(b => b.Banned).ToList();
            }
        }

        /// <summary>True when the address has an active ban, alone or inside a range.</summary>
        public bool IsBanned(string ip)
        {
            lock (gate) return FindActive(ip) != null;
        }

        BanRecord FindActive(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return null;
            ip = NetworkInfo.CanonicalAddress(ip) ?? ip;
            if (activeSingles.Contains(ip))
                return all.FirstOrDefault(b => !b.Expired && string.Equals(b.Ip, ip, StringComparison.OrdinalIgnoreCase));
            if (activeRanges.Count == 0) return null;

            IPAddress addr;
            if (!IPAddress.TryParse(ip, out addr)) return null;
            byte[] bytes = addr.GetAddressBytes();
            foreach (FirewallRange r in activeRanges)
                if (r.Low.Length == bytes.Length && ScanExceptionList.CompareAddresses(bytes, r.Low) >= 0 && ScanExceptionList.CompareAddresses(bytes, r.High) <= 0)
                    return r.Source;
            return null;
        }

        /// <summary>
        /// Edit an existing ban. The original ip is the key. Expiry: h d w m never, or keep.
        /// Null on success, otherwise the reason the edit failed.
        /// </summary>
        public string Edit(string oldIp, string newIp, string reason, string expiry, bool resetAttempts)
        {
            string oldKey = Norm(oldIp), newKey = Norm(newIp);
            if (oldKey == null) return "unknown ban";
            if (newKey == null) return "not a valid address or range";

            // The service owns the list; a non-owner copy forwards the edit.
            if (!owner) return ForwardEdit("edit", Args("ip", oldKey, "new", newKey, "reason", reason ?? "", "expiry", expiry ?? "keep", "reset", resetAttempts ? "1" : "0"));

            lock (gate)
            {
                var ban = all.FirstOrDefault(b => !b.Expired && b.Ip == oldKey);
                if (ban == null) return "this ban no longer exists (it may just have expired)";

                // Another ban already stored under the new address gives way.
                if (newKey != oldKey) all.RemoveAll(b => !ReferenceEquals(b, ban) && b.Ip == newKey);
                ban.Ip = newKey;
                if (reason != null) ban.Reason = reason.Trim().Length > 0 ? reason.Trim() : ban.Reason;

                TimeSpan? len = expiry == "h" ? (TimeSpan?)TimeSpan.FromHours(1) : expiry == "d" ? (TimeSpan?)TimeSpan.FromDays(1) : expiry == "w" ? (TimeSpan?)TimeSpan.FromDays(7) : expiry == "m" ? (TimeSpan?)TimeSpan.FromDays(30) : null;
                if (expiry == "never") ban.Expires = null;
                else if (len != null)
                {
                    DateTime until = DateTimeConvert.ToUtc(ban.Banned) + len.Value;
                    ban.Expires = (until > DateTime.UtcNow ? until : DateTime.UtcNow + len.Value).ToLocalTime();
                }
                // A chosen expiry replaces the tiered escalation.
                if (expiry != "keep") { ban.Auto = false; ban.UnderAttack = false; }
                if (resetAttempts) { ban.Attempts = 0; ban.LastAttempt = null; }
                AfterChange();
            }
            return null;
        }

        /// <summary>Manual ban from the ban list dialog. Expiry letters: d (a day), w (a week), anything else permanent.</summary>
        public void Add(string ip, char expiry, string reason)
        {
            ip = Norm(ip);
            if (ip == null) return;

            // Any earlier ban of the same address is replaced. A non-owner copy forwards the ban to the service.
            if (!owner) { ForwardEdit("ban", Args("ip", ip, "expiry", expiry.ToString(), "reason", reason ?? "")); return; }

            DateTime? exp = expiry == 'd' ? (DateTime?)DateTime.UtcNow.AddDays(1).ToLocalTime() : expiry == 'w' ? (DateTime?)DateTime.UtcNow.AddDays(7).ToLocalTime() : null;
            lock (gate)
            {
                all.RemoveAll(b => b.Ip == ip);
                all.Add(new BanRecord { Ip = ip, Banned = DateTime.Now, Expires = exp, Reason = string.IsNullOrEmpty(reason) ? "Added by Quametix" : reason });
                AfterChange();
                HistoryStore.Record("ban", ip, 0, null, null, string.IsNullOrEmpty(reason) ? "Added by Quametix" : reason, exp == null ? "permanent" : "until " + exp.Value.ToString("yyyy-MM-dd HH:mm"), true, 0);
            }
        }

        /// <summary>
        /// Tiered ban from the attack detector: 1 hour, 1 day, 7 days, 30 days. A repeat offence within 90 days
        /// climbs one tier. Returns a description of the ban, or null when none was made.
        /// </summary>
        public string AddAuto(string ip, string reason) { return AddAuto(ip, reason, 0); }

        /// <summary>As AddAuto; fixedHours, when above zero, replaces the tier's length.</summary>
        public string AddAuto(string ip, string reason, int fixedHours)
        {
            ip = Norm(ip);
            if (ip == null) return null;
            if (!owner) return null;
            if (!LicenseManager.Active) return null;

            // Addresses on the scan exception list are never banned.
            if (ScanExceptionList.IsAddressAllowed(ip)) return null;

            // An address an allow rule covers is not banned; say so at most once an hour.
            string allowed = FirewallAllowList.GetAllowedRuleName(ip);
            if (allowed != null)
            {
                lock (quiet)
                {
                    DateTime last;
                    if (!quiet.TryGetValue(ip, out last) || (DateTime.UtcNow - last).TotalMinutes >= MuteKeyMinutes)
                    {
                        quiet[ip] = DateTime.UtcNow;
                        if (quiet.Count > 5000) quiet.Clear();
                        HistoryStore.Record("ban", ip, 0, null, null, reason, "not banned - allowed by your rule \"" + allowed + "\" (whitelist it in Inbound > Whitelist to make this permanent)", false, 0);
                    }
                }
                return null;
            }

            string original = ip;
            ip = Subnet(ip);               // one block rule covers the whole /64

            lock (gate)
            {
                if (FindActive(original) != null || ip != original && activeSingles.Contains(ip))
                    return null;            // lost a race

                // Strikes come from the remembered ban, and only within the offence window.
                int strike = 1;
                BanRecord past;
                if (history.TryGetValue(ip, out past) && DateTime.UtcNow - DateTimeConvert.ToUtc(past.Banned) <= offenceWindow)
                    strike = past.Offense + 1;

                int configured = ProtectionSettings.AutoBanHours;
                int baseHours = UnderAttackMode.ExtendMinimum(configured);
                DateTime? exp = null;
                string duration = "permanently";
                bool attackTop = false;
                if (baseHours > 0)
                {
                    int baseIdx = Array.IndexOf(tiers, baseHours); if (baseIdx < 0) baseIdx = 2; // a hand-edited config value
                    int hours = fixedHours > 0 ? fixedHours : tiers[Math.Min(baseIdx + strike - 1, tiers.Length - 1)];
                    int normalIdx = Array.IndexOf(tiers, configured); if (normalIdx < 0) normalIdx = 2;
                    attackTop = baseHours != configured && hours > tiers[Math.Min(normalIdx + strike - 1, tiers.Length - 1)];
                    exp = DateTime.UtcNow.AddHours(hours).ToLocalTime();
                    duration = ProtectionSettings.DescribeHours(hours) + (attackTop ? ", Under Attack" : "");
                }

                all.Add(new BanRecord { Ip = ip, Banned = DateTime.Now, Expires = exp, Reason = reason, Offense = strike, Auto = true, UnderAttack = attackTop });
                AfterChange();
                HistoryStore.Record("ban", ip, 0, null, null, reason, duration + (strike > 1 ? ", offence " + strike : ""), true, 0);
                BanStatistics.RecordBan(reason);
                AbuseReporter.ReportAttack(original, reason);
                return duration + (strike > 1 ? " (" + Ordinal(strike) + " offence)" : "") + (ip != original ? ", its /64 network" : "");
            }
        }

        /// <summary>
        /// Widens a global IPv6 address to its /64, unless that network is private, local, on the scan exception
        /// list or one of our own adapters'. Anything else comes back unchanged.
        /// </summary>
        static string Subnet(string ip)
        {
            string body = NetworkInfo.ToBanRange(ip);
            byte[] lo, hi;
            if (body.IndexOf('/') < 0 || !ScanExceptionList.TryParseRange(body, out lo, out hi)) return ip;
            if ((lo[0] & 0xE0) != 0x20 || NetworkInfo.IsPrivateAddress(ip) || NetworkInfo.IsLocalAddress(ip)) return ip; // not a global IPv6 address
            if (ScanExceptionList.OverlapsRange(lo, hi) || NetworkInfo.AddressInAdapterRange(lo, hi)) return ip;
            return Norm(body) ?? ip;
        }

        /// <summary>A connection attempt on a banned address - feeds the ban list grid so the user sees what the bans did.</summary>
        public void NoteAttempt(string ip)
        {
            if (!owner || string.IsNullOrEmpty(ip)) return;
            lock (gate)
            {
                BanRecord ban = FindActive(ip);
                if (ban == null) return;
                ban.Attempts++;
                ban.LastAttempt = DateTime.Now;
                BanStatistics.RecordRetry();
                attemptsChanged = true;
                if ((DateTime.UtcNow - lastAttemptSave).TotalSeconds >= 15) { attemptsChanged = !WriteFile(); lastAttemptSave = DateTime.UtcNow; }
            }
        }

        /// <summary>Remove a ban by hand. An address inside an automatic ban's range removes that whole ban.</summary>
        public void Remove(string ip)
        {
            ip = Norm(ip) ?? ip;
            if (!owner)
            {
                ForwardEdit("unban", Args("ip", ip));
                return;
            }
            lock (gate)
            {
                if (!all.Any(b => b.Ip == ip))
                {
                    BanRecord mirror = FindActive(ip);
                    if (mirror != null && mirror.Auto) ip = mirror.Ip;
                }
                all.RemoveAll(b => b.Ip == ip);
                history.Remove(ip);          // gone is gone, not a prior offence
                AfterChange();
            }
            HistoryStore.Record("unban", ip, 0, null, null, "removed by hand", null, false, 0);
        }

        /// <summary>Remove bans that have expired and bring the file and the firewall along.</summary>
        public void Purge()
        {
            if (!owner) return;
            bool lapsed;
            lock (gate)
            {
                lapsed = Sweep();
                if (lapsed)
                {
                    RebuildIndexes();
                    if (!WriteFile()) dirtyFile = true;
                    SyncFirewall(false);
                }
            }
            Action changed = Changed;
            if (lapsed && changed != null) try { changed(); } catch { }
        }

        /// <summary>Drops lapsed bans, keeping automatic ones as history, and stale history. Returns whether any ban lapsed.</summary>
        bool Sweep()
        {
            var lapsed = all.Where(b => b.Expired).ToList();
            foreach (BanRecord b in lapsed) if (b.Auto) history[b.Ip] = b;
            Action<string> info = OnInfo;
            if (info != null) foreach (BanRecord b in lapsed) try { info("released " + b.Ip + " (ban expired, " + b.Attempts + " attempts blocked)"); } catch { }
            foreach (BanRecord b in lapsed) HistoryStore.Record("unban", b.Ip, 0, null, null, "ban expired, " + b.Attempts + " attempts blocked while banned", null, false, 0);

            int removed = all.RemoveAll(b => b.Expired);
            var stale = history.Where(kv => DateTime.UtcNow - DateTimeConvert.ToUtc(kv.Value.Banned) > offenceWindow).Select(kv => kv.Key).ToList();
            foreach (string k in stale) history.Remove(k);

            RebuildIndexes();
            return removed > 0;
        }

        /// <summary>Records a ban change: refreshes the lookups, marks the file dirty and arms the delayed save and firewall rewrite.</summary>
        void AfterChange()
        {
            RebuildIndexes();
            dirtyFile = true;
            SyncUrgent(800);
            Action changed = Changed;
            if (changed != null) try { changed(); } catch { }
        }

        /// <summary>Arms the delayed save and rewrite unless it is already armed.</summary>
        void SyncUrgent(int delayMs)
        {
            if (syncTimerArmed) return;
            syncTimerArmed = true;
            saver.Change(Math.Max(1, delayMs), Timeout.Infinite);
        }

        /// <summary>Writes pending changes to the file and rewrites the firewall rules at once.</summary>
        public void Flush()
        {
            if (!owner) return;
            lock (gate)
            {
                if (dirtyFile) dirtyFile = !WriteFile();
                SyncFirewall(true);
            }
        }

        /// <summary>Refills the lookups of active single addresses and ranges.</summary>
        void RebuildIndexes()
        {
            activeSingles.Clear(); activeRanges.Clear();
            foreach (BanRecord b in all)
            {
                if (b.Expired) continue;
                activeSingles.Add(b.Ip);
                byte[] lo, hi;
                if (b.Ip.IndexOf('-') > 0 && ScanExceptionList.TryParseRange(b.Ip, out lo, out hi)) activeRanges.Add(new FirewallRange { Low = lo, High = hi, Source = b });
            }
        }

        /// <summary>
        /// Brings the ban list rules in line with the active bans. Each batch keeps the addresses it already
        /// holds; new addresses fill the batches up, and only batches that changed are rewritten. Without
        /// force, rewrites closer together than the sync interval are postponed.
        /// </summary>
        void SyncFirewall(bool force)
        {
            try
            {
                var wanted = new HashSet<string>(activeSingles, StringComparer.OrdinalIgnoreCase);
                bool fresh = desired == null;
                Dictionary<string, string> rules = null;
                if (fresh)
                {
                    rules = fw.LoadRules(ListRulePrefix);
                    desired = new SortedDictionary<int, List<string>>();
                    foreach (KeyValuePair<string, string> kv in rules)
                    {
                        int num;
                        if (!ParseBatchName(kv.Key, out num) || desired.ContainsKey(num) || !kv.Key.EndsWith("(in)", StringComparison.OrdinalIgnoreCase)) continue;
                        desired[num] = ParseAddresses(kv.Value);
                    }
                }

                var batches = new SortedDictionary<int, List<string>>();
                foreach (KeyValuePair<int, List<string>> kv in desired)
                    batches[kv.Key] = kv.Value.Where(wanted.Contains).Take(ListChunk).ToList();

                var placed = new HashSet<string>(batches.Values.SelectMany(v => v), StringComparer.OrdinalIgnoreCase);
                var queue = new Queue<string>(wanted.Where(a => !placed.Contains(a)).OrderBy(a => a));
                foreach (List<string> list in batches.Values)
                {
                    while (list.Count < ListChunk && queue.Count > 0) list.Add(queue.Dequeue());
                }
                int next = batches.Count == 0 ? 1 : batches.Keys.Max() + 1;
                while (queue.Count > 0)
                {
                    var list = new List<string>();
                    while (list.Count < ListChunk && queue.Count > 0) list.Add(queue.Dequeue());
                    batches[next++] = list;
                }

                // Per batch: whether its inbound and its outbound rule need writing.
                var pending = new List<KeyValuePair<int, bool[]>>();
                foreach (KeyValuePair<int, List<string>> kv in batches)
                {
                    if (kv.Value.Count == 0)
                        pending.Add(new KeyValuePair<int, bool[]>(kv.Key, new[] { true, true }));
                    else if (!fresh)
                    {
                        List<string> had;
                        bool same = !failedBatches.Contains(kv.Key) && desired.TryGetValue(kv.Key, out had) && new HashSet<string>(had, StringComparer.OrdinalIgnoreCase).SetEquals(kv.Value);
                        if (!same) pending.Add(new KeyValuePair<int, bool[]>(kv.Key, new[] { true, true }));
                    }
                    else
                    {
                        string text;
                        bool inOk = rules.TryGetValue(BatchName(kv.Key, "in"), out text) && RuleMatches(text, kv.Value);
                        bool outOk = rules.TryGetValue(BatchName(kv.Key, "out"), out text) && RuleMatches(text, kv.Value);
                        if (!inOk || !outOk) pending.Add(new KeyValuePair<int, bool[]>(kv.Key, new[] { !inOk, !outOk }));
                    }
                }
                if (pending.Count == 0)
                {
                    desired = batches;
                    return;
                }

                TimeSpan since = DateTime.UtcNow - lastRewrite;
                if (!force && !fresh && since < firewallSyncInterval && since >= TimeSpan.Zero)
                {
                    SyncUrgent((int)Math.Ceiling((firewallSyncInterval - since).TotalMilliseconds));
                    return;
                }

                var failures = new List<string>();
                foreach (KeyValuePair<int, bool[]> p in pending)
                {
                    List<string> list = batches[p.Key];
                    string inName = BatchName(p.Key, "in");
                    string outName = BatchName(p.Key, "out");
                    if (list.Count == 0)
                    {
                        ruleChanges += 2;
                        fw.RemoveRule(inName);
                        fw.RemoveRule(outName);
                        batches.Remove(p.Key);
                        failedBatches.Remove(p.Key);
                    }
                    else
                    {
                        string joined = string.Join(",", list.ToArray());
                        bool ok = true;
                        if (p.Value[0] && !WriteRule(inName, true, joined, list, failures)) ok = false;
                        if (p.Value[1] && !WriteRule(outName, false, joined, list, failures)) ok = false;
                        if (ok) failedBatches.Remove(p.Key); else failedBatches.Add(p.Key);
                    }
                }
                lastRewrite = DateTime.UtcNow;

                if (failures.Count > 0)
                {
                    ProblemReporter.SaveProblemNote("ban-rules", "Windows refused to write " + failures.Count + " ban list firewall rule(s)",
                        "Writing the ban list rules (BanStore firewall sync, firewall API) failed:\r\n- " + string.Join("\r\n- ", failures.ToArray()) + "\r\n\r\nActive bans: " + wanted.Count + ", rules per list: " + ListChunk + ".", null, false);
                    SyncUrgent(60000);
                }
                desired = batches;
            }
            catch (Exception e)
            {
                Error("firewall sync: " + e.Message);
                ProblemReporter.SaveProblemNote("ban-rules-sync", "The ban list could not be written to the firewall", "BanStore firewall sync failed.", e, false);
            }
        }

        /// <summary>Writes one ban list rule; on failure reports it and notes it for the problem report.</summary>
        bool WriteRule(string name, bool inbound, string addresses, List<string> list, List<string> failures)
        {
            ruleChanges++;
            if (fw.TryAddRule(name, inbound, addresses, ListRuleDescription, "Quametix")) return true;
            Error("could not write firewall rule " + name + (fw.LastError != null ? " (" + fw.LastError + ")" : ""));
            failures.Add(name + ": " + (fw.LastError ?? "refused") + " - " + list.Count + " addresses, e.g. " + string.Join(",", list.Take(5).ToArray()));
            return false;
        }

        static string BatchName(int number, string direction) { return ListRulePrefix + number + " (" + direction + ")"; }

        static bool ParseBatchName(string name, out int batch)
        {
            batch = 0;
            string rest = name.Substring(ListRulePrefix.Length);
            int i = rest.IndexOf(' ');
            return i > 0 && int.TryParse(rest.Substring(0, i), out batch);
        }

        /// <summary>The addresses of a rule's comma separated address field, in normal form.</summary>
        static List<string> ParseAddresses(string rule)
        {
            var list = new List<string>();
            foreach (string part in (rule ?? "").Split(','))
            {
                string s = part.Trim();
                if (s.Length == 0 || s == "*") continue;
                string n = Norm(s);
                if (n != null) list.Add(n);
            }
            return list;
        }

        static bool RuleMatches(string actual, List<string> want)
        {
            return new HashSet<string>(ParseAddresses(actual), StringComparer.OrdinalIgnoreCase).SetEquals(want);
        }

        /// <summary>Removes the old one-rule-per-address ban rules; the ban list rules stay.</summary>
        void PruneLegacyAddressRules()
        {
            try
            {
                IPAddress addr;
                foreach (string name in fw.LoadRules(RulePrefix).Keys.ToList())
                {
                    if (name.StartsWith(ListRulePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    if (IPAddress.TryParse(name.Substring(RulePrefix.Length).Trim(), out addr))
                    {
                        ruleChanges++;
                        fw.RemoveRule(name);
                    }
                }
            }
            catch { }
        }

        /// <summary>Loads the bans from banlist.txt. False when the file could not be read.</summary>
        bool ReadFile()
        {
            string[] lines; string err;
            if (!SettingsStore.TryReadLines(file, false, out lines, out err)) { Error("ban list could not be read (" + err + ") - tried again later"); return false; }
            Load(lines ?? new string[0]);
            diskLines = new List<string>(lines ?? new string[0]);
            return true;
        }

        void Load(IEnumerable<string> lines)
        {
            all.Clear(); history.Clear();
            foreach (string line in lines)
            {
                string[] f = line.Split('\t');
                if (f.Length < 3) continue;
                try
                {
                    string ip = Norm(f[0]);          // also migrates older notations of the same address
                    if (ip == null) continue; // an unrecognized address is dropped, not carried along
                    BanRecord ban = new BanRecord
                    {
                        Ip = ip,
                        Banned = DateTime.Parse(f[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                        Expires = f[2] == "never" ? (DateTime?)null : DateTime.Parse(f[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                        Reason = f.Length > 3 ? f[3] : "",
                        Offense = f.Length > 4 ? Math.Max(1, int.Parse(f[4], CultureInfo.InvariantCulture)) : 1,
                        Auto = f.Length > 5 && f[5] == "auto",
                        Attempts = f.Length > 7 ? int.Parse(f[7], CultureInfo.InvariantCulture) : 0,
                        LastAttempt = f.Length > 8 && f[8].Length > 0 ? DateTime.Parse(f[8], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : (DateTime?)null,
                        UnderAttack = f.Length > 9 && f[9] == "ua"
                    };
                    // Older files lack the Under Attack column: infer it from the ban's length.
                    if (!ban.UnderAttack && ban.Auto && f.Length <= 9) ban.UnderAttack = InferredAttack(ban);
                    if (f.Length > 6 && f[6] == "history") history[ip] = ban; else all.Add(ban);
                }
                catch { /* bad row */ }
            }
            RebuildIndexes();
        }

        static bool InferredAttack(BanRecord ban)
        {
            try
            {
                if (!ban.Expires.HasValue) return false;
                int hours = (int)Math.Round((DateTimeConvert.ToUtc(ban.Expires.Value) - DateTimeConvert.ToUtc(ban.Banned)).TotalHours);
                if (hours != tiers[tiers.Length - 1]) return false;
                int baseHours = ProtectionSettings.AutoBanHours;
                if (baseHours <= 0 || baseHours >= tiers[tiers.Length - 1]) return false;
                int baseIdx = Array.IndexOf(tiers, baseHours); if (baseIdx < 0) baseIdx = 2;
                if (tiers[Math.Min(baseIdx + ban.Offense - 1, tiers.Length - 1)] >= tiers[tiers.Length - 1]) return false;   // the normal ladder reaches the top tier
                string since = ProtectionSettings.GetString("UnderAttackSince", "0").Trim();
                if (since.Length == 0 || since == "0") return false;
                return DateTimeConvert.ToUtc(ban.Banned) >= DateTimeConvert.ToUtc(UnderAttackMode.Since).AddMinutes(-1);   // clock skew
            }
            catch { return false; }
        }

        /// <summary>Stores one line per ban - active and remembered - merged with what another process saved meanwhile. Returns false on any failure.</summary>
        bool WriteFile()
        {
            var sb = new StringBuilder();
            foreach (BanRecord b in all) sb.AppendLine(Line(b, "active"));
            foreach (BanRecord b in history.Values) sb.AppendLine(Line(b, "history"));
            try
            {
                List<string> mine = sb.ToString().Replace("\r\n", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                SettingsStore.NamedMutexLock probe = SettingsStore.AcquireLock(banlistMutex, 10000);
                try
                {
                    if (!probe.Acquired) { Error("save: the ban list is locked by another Quametix process - tried again"); return false; }
                    string[] disk; string err;
                    if (!SettingsStore.TryReadLines(file, false, out disk, out err)) { Error("save: the ban list could not be read (" + err + ") - nothing overwritten, tried again"); return false; }
                    int kept;
                    List<string> merged = SettingsStore.MergeEntries(diskLines, mine, disk ?? new string[0], MergeKey, out kept);
                    if (!SettingsStore.TryWriteLines(file, merged, out err)) { Error("save: " + err); return false; }
                    diskLines = merged;   // the next save merges against this
                    if (!new HashSet<string>(merged).SetEquals(mine)) Load(merged);
                    if (kept > 0) SettingsStore.RecordSettingChange("banlist.txt: kept " + kept + " ban(s) that another Quametix process saved meanwhile");
                    return true;
                }
                finally { if (probe != null) ((IDisposable)probe).Dispose(); }
            }
            catch (Exception e) { Error("save: " + e.Message); return false; }
        }

        /// <summary>The key a file line merges on: address and list, or the address alone for short lines.</summary>
        static string MergeKey(string line)
        {
            string[] f = line.Split('\t');
            return f.Length >= 7 ? f[0] + "\t" + f[6] : f.Length >= 3 ? f[0] : null;
        }

        public static string Norm(string ip)
        {
            ip = (ip ?? "").Trim();
            byte[] lo, hi;
            if (ip.Length == 0 || !ScanExceptionList.TryParseRange(ip, out lo, out hi)) return null;
            Func<byte[], string> text = Printable;                       // one canonical printable form
            return ScanExceptionList.CompareAddresses(lo, hi) == 0 ? text(lo) : text(lo) + "-" + text(hi);
        }

        static string Printable(byte[] address) { return new IPAddress(address).ToString(); }

        static string Ordinal(int n)
        {
            return n + ((n % 100 < 11 || n % 100 > 13) ? (n % 10 == 1 ? "st" : n % 10 == 2 ? "nd" : n % 10 == 3 ? "rd" : "th") : "th");
        }

        void Error(string m)
        {
            Action<string> error = OnError;
            if (error != null) try { error(m); } catch { }
        }

        /// <summary>The delayed save: writes the file if dirty and rewrites the firewall rules.</summary>
        void Save(object state)
        {
            try
            {
                lock (gate)
                {
                    syncTimerArmed = false;
                    if (dirtyFile) dirtyFile = !WriteFile();
                    SyncFirewall(false);
                }
            }
            catch { }
        }

        /// <summary>The owner's minute tick: lapses expired bans and saves the attempt counters.</summary>
        void PurgeTick(object state)
        {
            try
            {
                Purge();
                lock (gate)
                {
                    if (attemptsChanged) { attemptsChanged = !WriteFile(); lastAttemptSave = DateTime.UtcNow; }
                }
            }
            catch { }
        }

        void ReloadTick(object state)
        {
            try { ReloadIfChanged(); } catch { }
        }

        static string Line(BanRecord ban, string list)
        {
            string[] f = { ban.Ip, ban.Banned.ToString("o", CultureInfo.InvariantCulture), ban.Expires.HasValue ? ban.Expires.Value.ToString("o", CultureInfo.InvariantCulture) : "never", (ban.Reason ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "), ban.Offense.ToString(CultureInfo.InvariantCulture), ban.Auto ? "auto" : "manual", list, ban.Attempts.ToString(CultureInfo.InvariantCulture), ban.LastAttempt.HasValue ? ban.LastAttempt.Value.ToString("o", CultureInfo.InvariantCulture) : "", ban.UnderAttack ? "ua" : "" };
            return string.Join("\t", f);
        }

        /// <summary>An active range ban with its bounds.</summary>
        private sealed class FirewallRange
        {
            public byte[] Low;
            public byte[] High;
            public BanRecord Source;
        }
    }
}
