/*
 * Keeps one outbound decision per program in in-memory stores: allow/block flags, LAN programs,
 * allowed IPs, cert ports, DNS-name rules, until values, plus publisher, alias, parameter and held
 * entries. It mirrors each decision as netsh advfirewall outbound rules. The public entry points
 * update these stores and the matching rules together and persist through SaveDecisions.
 * SaveDecisions turns every store into pipe-separated lines and merges them with the file on disk
 * under a machine-wide named mutex. ReloadDecisions and ApplyLines rebuild the stores from those
 * lines. Profile-wide outbound defaults and the default allows for essential programs and explorer
 * are handled here too.
 */
using App;
using App.Controls;
using Firewall;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

namespace WinFwView
{
    // ============================================================
    //  The outbound guard - one decision per program that connects
    //  out, kept in the outbound decisions file and applied as
    //  outbound firewall rules:
    //
    //     allow / block            the program everywhere
    //     <program> (LAN)          allow -> this computer's LAN / VPN networks only
    //     <program> (IPs)          allow -> only the listed IPs
    //     <program> (<DNS name>)   allow -> only IPs resolving from that name
    // ============================================================

    public partial class OutboundGuard
    {

        public void AllowLan(string program)
        {
            string ata = NormalizePath(program);

            // The normalised path is the key for every store and rule name, so an empty result or
            // "-" means there is no program and nothing is changed.
            if (string.IsNullOrEmpty(ata) || ata == "-")
                return;

            // Quametix's own exe keeps its own allow rule
            if (IsOwnExe(ata))
            {
                // The program's own exe never gets a LAN scope; only its own allow rule is
                // ensured, and no decision is stored for it.
                EnsureOwnRule();

                return;
            }

            allowedPrograms.Add(ata);

            // Only an allow flag (true) is dropped here; a block flag (false) stays in Flags, and
            // in that case the plain rule below is not deleted either.
            bool atb = Flags.ContainsKey(ata) && Flags[ata];

            // was allowed - one decision per program, in one store
            if (atb)
                Flags.Remove(ata);

            // The file records the LAN choice before any rule is deleted or added.
            SaveDecisions();

            if (atb)
                DeleteRule(ata, "");

            AddLanRule(ata);
        }

        // Apply (or refresh) the rule that allows the program outbound to this computer's
        // LAN and VPN networks only.  A rule that already matches, or whose addresses could
        // be brought up to date, is left in place.
        private void AddLanRule(string ata)
        {
            string ate = BuildRuleName(ata, "");

            try

            {

                // The current LAN/VPN address list is read once for the comparison. ati then says
                // whether the rule must be deleted and added again.
                string atf = NetworkInfo.LanRuleRemoteIps;

                FwRule ath = FirewallHelper.FindRule(ate);

                bool ati;

                // The existing rule counts as the LAN rule only if it is an enabled outbound allow
                // for any protocol and any local address. Its program path, after expanding
                // environment variables and ignoring case, must also equal this program. Anything
                // else, including no rule at all, forces a reapply.
                if (ath != null && ath.Dir == "Out" && ath.Action == "Allow" &&

                    ath.Enabled == "Yes" && ath.Protocol == "Any" &&

                    (string.IsNullOrEmpty(ath.LocalIp) || ath.LocalIp == "Any") &&

                    string.Equals(Environment.ExpandEnvironmentVariables(ath.Program ?? ""), ata,

                        StringComparison.OrdinalIgnoreCase))

                {

                    string atg;

                    // A reapply is needed only when the remote addresses differ and updating them
                    // in place failed, that is, AddRemoteAddresses returned 0 or less or gave back
                    // a message in atg. Example: the rule lacks a new VPN range,
                    // AddRemoteAddresses returns a positive count and atg stays null, so ati is
                    // false and the rule is kept.
                    ati = !FirewallHelper.AddressSetsEqual(ath.RemoteIp, atf) &&
                          (FirewallHelper.AddRemoteAddresses(ate, atf, out atg) <= 0 || atg != null);

                }

                else ati = true;

                if (!ati) return;

            }

            catch { /* fall through - reapply */ }

            // This point is reached on a mismatch or on any exception above.
            DeleteRule(ata, " (LAN)");

            string[] atj = new string[7];
            atj[0] = "advfirewall firewall add rule name=\"";
            atj[1] = ate;
            atj[2] = "\" dir=out action=allow program=\"";
            atj[3] = ata;
            atj[4] = "\" remoteip=";
            atj[5] = NetworkInfo.LanRuleRemoteIps;
            atj[6] = " enable=yes description=\"Quametix outbound allow (this computer's LAN and VPN networks - internet blocked)\"";

            // The arguments read: advfirewall firewall add rule name="<name>" dir=out action=allow
            // program="<path>" remoteip=<LAN list> enable=yes description="...".
            RunCommand(string.Concat(atj));
        }

        public void UpdateLanRules()
        {
            // re-applies the LAN rules only when this computer's networks changed since the last pass

            try

            {

                // With no LAN programs, the signature file is neither read nor written.
                if (allowedPrograms.Count == 0) return;

                // The signature file sits in the same folder as the decisions file.
                string asf = Path.Combine(Path.GetDirectoryName(InstallPath), "lanrules.sig");

                string asg = NetworkInfo.LanSignature;

                // Equal text means this computer's networks are unchanged since the last full
                // pass, so no rule is touched.
                if (File.Exists(asf) && File.ReadAllText(asf) == asg) return;

                // A copy is iterated. Each LAN program is refreshed, and AddLanRule itself leaves
                // rules that already match in place.
                foreach (string ash in allowedPrograms.ToArray()) AddLanRule(ash);

                // The signature is written only after every program was processed, so if anything
                // throws first, the old signature stays and the next call retries all rules.
                File.WriteAllText(asf, asg);

            }
            catch (Exception asi)
            {
                // Errors go only to onError; with no handler set, they are dropped.
                if (onError != null) onError(asi.Message);
            }
        }

        // Block one program outright - and forget any allow-list, LAN, certs or DNS scope it had.

        public void Block(string program)
        {
            string atg = NormalizePath(program);

            if (string.IsNullOrEmpty(atg) || atg == "-")
                return;

            if (IsOwnExe(atg))
                return;                     // Quametix itself is never blocked - allow-only

            // The block is stored as a false flag that replaces any allow, and every scope store
            // drops the program.
            Flags[atg] = false;
            allowedIps.Remove(atg);

            allowedPrograms.Remove(atg);

            certPorts.Remove(atg);

            dnsRules.Remove(atg);

            untilDates.Remove(atg);
            // The decision is saved before any rule is removed.
            SaveDecisions();

            // All four rule variants are deleted, and RemoveNameRules with null removes the
            // DNS-name rules too.
            DeleteRule(atg, "");
            DeleteRule(atg, " (IPs)");

            DeleteRule(atg, " (LAN)");

            DeleteRule(atg, CertSuffix);

            RemoveNameRules(atg, null);

        }

        // The program's saved scope: Anywhere / LAN / Only-these-IPs
        public void GetScope(string path, out bool? all, out bool lan, out List<string> ips)
        {
            string path1;

            // This overload discards the cert ports.
            GetScope(path, out all, out lan, out ips, out path1);
        }

        public void GetScope(string path, out bool? all, out bool lan, out List<string> ips, out string certs)
        {
            bool atk;

            HashSet<string> atl;

            string atm;

            bool? atn;

            // all is null when no plain decision exists, true for allow and false for block.
            if (!Flags.TryGetValue(path, out atk))

            {

                bool? path3 = null;

                atn = path3;

            }
            else atn = atk;

            all = atn;
            lan = allowedPrograms.Contains(path);

            // ips is a new list ordered by PassThroughText, empty when no IP scope is stored;
            // certs is "" when none is stored.
            List<string> ato = allowedIps.TryGetValue(path, out atl) ? atl.OrderBy(PassThroughText).ToList() : new List<string>();

            ips = ato;
            certs = certPorts.TryGetValue(path, out atm) ? atm : "";

        }

        // Set the full scope: Anywhere(allow all) / LAN(+allow IPs) /
        // Only these IPs.  Returns false if a refused lsass scope.
        public bool SetScope(string path, bool anywhere, bool block, bool lan, IList<string> ips)
        {
            // Passing null for certPorts leaves any stored cert scope untouched.
            return SetScope(path, anywhere, block, lan, ips, null);
        }

        public bool SetScope(string path, bool anywhere, bool block, bool lan, IList<string> ips,
            string certPorts)
        {
            if (string.IsNullOrEmpty(path) || path == "-") return false;

            // Quametix's own exe is always the Anywhere allow - never block, never scope
            if (IsOwnExe(path))
            {
                EnsureOwnRule();
                // Only an Anywhere allow is reported as accepted; any other request returns false,
                // though the own rule is still ensured.
                return anywhere && !block;
            }

            // lsass takes a block, or a scope of LAN addresses only
            bool ato = !IsLsass(path) || block
                || (!anywhere && string.IsNullOrEmpty(certPorts) && (ips == null || !ips.Any(IsNotLanScope)));

            if (!ato) return false;



            if (block)

            {

                // Block clears every scope store, so lan, ips and certPorts are ignored on this
                // path.
                Block(path);

                return true;

            }



            if (anywhere)

            {

                // Anywhere subsumes the LAN toggle - clearing it first leaves no stale
                // "<program> (LAN)" rule behind
                allowedPrograms.Remove(path);

                DeleteRule(path, " (LAN)");

                // The result is whatever Allow returns.
                return Allow(path);

            }

            // Scoped: no longer the plain allow / block decision

            Flags.Remove(path);
            DeleteRule(path, "");

            // When certPorts is null, the stored cert scope stays as it is. An empty string
            // removes it. Other text is normalised, and it is removed as well if NormalizePorts
            // rejects it by returning null.
            if (certPorts != null)

            {

                string ati = certPorts.Length > 0 ? NormalizePorts(certPorts) : null;

                if (ati != null) { this.certPorts[path] = ati; AddCertRule(path); }

                else { this.certPorts.Remove(path); DeleteRule(path, CertSuffix); }

            }



            if (lan)

            {

                // LAN = allow outbound to this computer's LAN and VPN networks only - not
                // "allow outbound anywhere" (that's the Anywhere scope)

                allowedPrograms.Add(path);

                AddLanRule(path);

            }
            else

            {

                allowedPrograms.Remove(path);

                DeleteRule(path, " (LAN)");

            }

            // The IP rule is always deleted and then rebuilt from the new list, so addresses
            // dropped from the list do not linger.
            DeleteRule(path, " (IPs)");

            if (ips != null && ips.Count > 0)

            {

                // The store keeps every given IP, de-duplicated case-insensitively; only those
                // that pass IsSafeRemoteAddress reach the command.
                allowedIps[path] = new HashSet<string>(ips, StringComparer.OrdinalIgnoreCase);

                string[] atj = new string[7];
                atj[0] = "advfirewall firewall add rule name=\"";
                atj[1] = BuildRuleName(path, "");
                atj[2] = "\" dir=out action=allow program=\"";
                atj[3] = path;
                atj[4] = "\" remoteip=";
                atj[5] = string.Join(",", ips.Where(IsSafeRemoteAddress).ToArray());
                atj[6] = " enable=yes description=\"Quametix outbound allow (specific IPs)\"";

                RunCommand(string.Concat(atj));

            }
            else allowedIps.Remove(path);

            // Here the save comes after the rule commands, unlike in AllowLan and Block.
            SaveDecisions();

            return true;

        }

        // remoteip= goes into the command unquoted - only address characters may reach it
        private static bool IsSafeRemoteAddress(string address)
        {
            return !string.IsNullOrEmpty(address) &&
                   address.All(ch => char.IsLetterOrDigit(ch) || ".:/-".IndexOf(ch) >= 0);
        }

        // Stop asking about a program at all.

        public void Ignore(string program)
        {
            string atj = NormalizePath(program);

            // The program is held only in ignoredPrograms; SaveDecisions writes no line for it.
            if (!string.IsNullOrEmpty(atj) && atj != "-") ignoredPrograms.Add(atj);

        }

        // Forget one program entirely - no allow, no block - so the next
        // connection asks again.

        public void Forget(string path)
        {

            // The single | (not ||) makes every Remove run, so the program leaves all six stores
            // even after an early match; atk is true if any store held it. Publisher, alias,
            // parameter and held entries are kept.
            bool atk = Flags.Remove(path) | allowedIps.Remove(path) | allowedPrograms.Remove(path) | certPorts.Remove(path) | dnsRules.Remove(path) | untilDates.Remove(path);
            // When nothing was stored, nothing is saved and no rule is deleted.
            if (atk)

            {

                this.SaveDecisions();

                DeleteRule(path, "");

                DeleteRule(path, " (IPs)");

                DeleteRule(path, " (LAN)");

                DeleteRule(path, CertSuffix);

                RemoveNameRules(path, null);

            }

        }

        public static bool RemoteIsInternetOrAny(string remote)
        {
            if (string.IsNullOrEmpty(remote) || remote == "Any" || remote == "*") return true;

            if (LanScopeOnly(remote)) return false;

            return remote.IndexOf('-') > 0;

        }

        public void AllowEssentials()
        {
            string atl;

            string[] atm = EssentialPrograms;

            foreach (string atn in atm)

            {

                atl = atn;
                // Only programs that exist and have no entry in any of the five scope stores are
                // touched, so an existing decision there is kept. lsass and any file named
                // services.exe get the LAN allow, and the rest get a plain allow.
                if (File.Exists(atl) && !Flags.ContainsKey(atl) && !allowedIps.ContainsKey(atl) && !allowedPrograms.Contains(atl) && !certPorts.ContainsKey(atl) && !dnsRules.ContainsKey(atl))

                    if (IsLsass(atl)) AllowLan(atl);
                    else if (string.Equals(Path.GetFileName(atl), "services.exe", StringComparison.OrdinalIgnoreCase)) AllowLan(atl);

                    else Allow(atl);
            }



            // Explorer is handled separately because it also needs the path and signature check.
            AllowExplorerDefault();

        }

        // The Windows-shipped explorer
        public static string ExplorerPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"); }
        }

        // explorer gets the Windows-default allow ONLY at the Windows folder's own path
        // AND with a valid signature by Windows itself
        public static bool ExplorerDefaultOk(string path, string windowsDir, Signature.Status status, string signer)
        {
            // Any exception, for example from GetFullPath on a malformed path, makes the answer
            // false.
            try
            {
                if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(windowsDir)) return false;

                string ati = Path.GetFullPath(Path.Combine(windowsDir, "explorer.exe"));

                // Full paths are compared with case ignored, so "C:\Windows\.\explorer.exe"
                // matches while a copy in another folder does not.
                if (!string.Equals(Path.GetFullPath(path), ati, StringComparison.OrdinalIgnoreCase)) return false;

                // The signer is trimmed and compared case-insensitively with WindowsPublisher; any
                // status other than Valid fails.
                return status == Signature.Status.Valid &&
                       string.Equals((signer ?? "").Trim(), WindowsPublisher, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public bool AllowExplorerDefault()
        {
            try
            {
                string ati = ExplorerPath;

                // Any existing decision for explorer wins, and the method then reports false.
                if (!File.Exists(ati) || Flags.ContainsKey(ati) || allowedIps.ContainsKey(ati) ||
                    allowedPrograms.Contains(ati) || certPorts.ContainsKey(ati) || dnsRules.ContainsKey(ati)) return false;

                string atl;
                bool ato = ExplorerDefaultOk(ati, Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                            Signature.Check(ati, out atl), atl);

                // Allow is called only when the path and signature checks passed.
                return ato && Allow(ati);
            }
            catch { return false; }

        }

        // Switch a profile's outbound default between block and allow - its inbound
        // policy is read first and written back unchanged.
        public static void SetProfileBlockOutbound(string profile, bool block)
        {
            // The current state is backed up before anything is changed.
            FirewallBackup.SaveBeforeState();

            // netsh sets the inbound and outbound policy together, so the current inbound policy
            // is read and passed back.
            string ati = InboundPolicy(profile);

            string[] atj = new string[6];
            atj[0] = "advfirewall set ";
            atj[1] = profile;
            atj[2] = "profile firewallpolicy ";
            atj[3] = ati;

            atj[4] = ",";
            atj[5] = block ? "blockoutbound" : "allowoutbound";
            // Example for "domain" with block=true and inbound currently blocked: advfirewall set
            // domainprofile firewallpolicy blockinbound,blockoutbound.
            RunNetshCommand(string.Concat(atj));
        }

        // Whether the given profile currently blocks outbound.
        public static bool IsProfileBlockingOutbound(string profile)
        {
            int? ati = FirewallHelper.GetDefaultOutboundAction(profile);

            // Only a read value of 0 counts as blocking; an unreadable value (null) counts as not
            // blocking.
            return ati.GetValueOrDefault() == 0 && ati.HasValue;

        }

        // The profile's current inbound policy, in netsh's words
        private static string InboundPolicy(string ati)
        {
            bool? atj = FirewallHelper.GetBlockAllInbound(ati);
            // Block-all-inbound takes precedence over the default action.
            if (atj.GetValueOrDefault() && atj.HasValue) return "blockinboundalways";

            int? atk = FirewallHelper.GetDefaultInboundAction(ati);

            // A default action of 1 maps to allowinbound; 0 or an unreadable value maps to
            // blockinbound.
            return atk.GetValueOrDefault() == 1 && atk.HasValue ? "allowinbound" : "blockinbound";
        }

        // ---- persistence: the same outbound_decisions.txt ----

        // Read the decisions file and rebuild every store from it
        private void ReloadDecisions()
        {

            string[] ati;
            string atj;

            DateTime atk = DateTime.MinValue;

            // The write time is taken before the read. If it cannot be read, it stays
            // DateTime.MinValue.
            try { if (File.Exists(InstallPath)) atk = File.GetLastWriteTimeUtc(InstallPath); } catch { }

            if (!SettingsStore.TryReadLines(InstallPath, false, out ati, out atj))
            {
                // When the read fails, every store keeps its current content and lastChecked is
                // unchanged.
                if (onError != null) onError("outbound decisions could not be read (" + atj + ") - tried again later");

            }
            else

            {

                lastChecked = atk;

                // A null line array counts as an empty file, which clears every store.
                this.ApplyLines(ati ?? new string[0]);

                // The raw lines become the base that SaveDecisions hands to MergeEntries as what
                // was last read.
                pendingPrograms = new List<string>(ati ?? new string[0]);

            }

        }

        private void ApplyLines(IEnumerable<string> ati)
        {
            // Every store is cleared first, so the lines fully replace what is in memory;
            // heldEntries and pendingFlags are cleared under locks on themselves.
            Flags.Clear();
            allowedIps.Clear();

            allowedPrograms.Clear();

            certPorts.Clear();

            dnsRules.Clear();

            expectedPublishers.Clear();
            untilDates.Clear();
            displayNames.Clear();
            programAliases.Clear();

            ruleParameters.Clear();
            lock (heldEntries) heldEntries.Clear();
            lock (pendingFlags) pendingFlags.Clear();

            string[] li;

            for (int atm = 0; atm < ati.Count(); atm++)
            {

                // Each line is split on '|' and matched by its first field and field count, and
                // lines of no known shape are skipped. Two-field lines other than name and lan
                // fall to the allow/block case, where any first field other than "allow" becomes a
                // block.
                li = ati.ElementAt(atm).Split('|');

                if (li.Length >= 2 && li[0] == "name")
                {

                    // The publisher is optional: "name|C:\a.exe" stores "" for it.
                    expectedPublishers[li[1]] = li.Length >= 3 ? li[2] : "";
                    continue;

                }



                else if (li.Length == 3 && li[0] == "ver") programAliases[li[1]] = li[2];



                else if (li.Length == 4 && li[0] == "verf")

                {

                    if (!ruleParameters.TryGetValue(li[1], out Dictionary<string, string> atn))

                        ruleParameters[li[1]] = atn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    // A "-" parameter name only creates the empty set, matching the
                    // "verf|<key>|-|-" line that SaveDecisions writes for an empty one.
                    if (li[2] != "-") atn[li[2]] = li[3];
                    continue;
                }



                else if (li.Length == 3 && li[0] == "held")

                {

                    lock (heldEntries) heldEntries[li[1]] = li[2];

                }

                else if (li.Length == 2 && li[0] == "lan") allowedPrograms.Add(li[1]);

                else if (li.Length == 3 && li[0] == "drv") { if (DriverFolderPattern(li[1].Replace("_*\\", "_0000000000000000\\")) != null && li[2].Trim().Length > 0) displayNames[li[1]] = li[2].Trim(); }

                else if (li.Length == 3 && li[0] == "until") untilDates[li[1]] = li[2];

                else if (li.Length == 3 && li[0] == "cert")

                {
                    // Ports are normalised, and a value that NormalizePorts rejects drops the
                    // line.
                    string path5 = NormalizePorts(li[2]);
                    if (path5 != null) certPorts[li[1]] = path5;
                    continue;
                }

                // "allow|<path>" / "block|<path>"
                else if (li.Length == 2) Flags[li[1]] = li[0] == "allow";

                // Scoped allow store (IPs), rehydrated on restart

                else if (li.Length == 3 && li[0] == "ip")

                {

                    if (!allowedIps.TryGetValue(li[1], out HashSet<string> atn))

                        allowedIps[li[1]] = atn = new HashSet<string>();

                    // Each ip line adds one address to the program's set.
                    atn.Add(li[2]);

                }



                else if (li.Length == 5 && li[0] == "dns")

                {

                    // The host name is normalised, and a null result adds no entry.
                    string q = DnsRuleEngine.NormalizeHostName(li[2], out _);

                    // A protocol field of "any" means any protocol and port. Otherwise
                    // ParseProtoPort gets the port field parsed as an int, or 0 when it is not a
                    // number.
                    string[] att = li[3] == "any" ? new[] { "any", "any" }

                                 : ParseProtoPort(li[3], int.TryParse(li[4], out int path5) ? path5 : 0);

                    if (!dnsRules.TryGetValue(li[1], out List<string[]> list)) dnsRules[li[1]] = list = new List<string[]>();

                    // Entries are de-duplicated on host, protocol and port; a program whose list
                    // stays empty is removed again.
                    if (q != null && !list.Any(r => r[0] == q && r[1] == att[0] && r[2] == att[1])) list.Add(new[] { q, att[0], att[1] });

                    if (list.Count == 0) dnsRules.Remove(li[1]);
                }
            }
        }

        // Write every store back to the decisions file - merged with what another
        // Quametix process saved meanwhile, under a machine-wide lock
        private void SaveDecisions()
        {

            try

            {

                // Lines are built from every store in memory: one per flag, IP, LAN program, cert
                // scope, DNS entry, publisher, driver name, alias, parameter, held entry and until
                // value.
                List<string> ati = new List<string>();

                foreach (string atj in Flags.Select(DescribeAllowBlock))

                    ati.Add(atj);



                foreach (KeyValuePair<string, HashSet<string>> atk in allowedIps)

                    foreach (string atl in atk.Value)

                        ati.Add("ip|" + atk.Key + "|" + atl);



                foreach (string atm in allowedPrograms)

                    ati.Add("lan|" + atm);



                foreach (KeyValuePair<string, string> atn in certPorts)
                    ati.Add("cert|" + atn.Key + "|" + atn.Value);



                foreach (KeyValuePair<string, List<string[]>> ato in dnsRules)

                    foreach (string[] att in ato.Value)

                        ati.Add("dns|" + ato.Key + "|" + att[0] + "|" + att[1] + "|" + att[2]);



                foreach (KeyValuePair<string, string> atp in expectedPublishers)

                    ati.Add("name|" + atp.Key + (atp.Value.Length > 0 ? "|" + atp.Value : ""));

                foreach (KeyValuePair<string, string> asi in displayNames) ati.Add("drv|" + asi.Key + "|" + asi.Value);

                foreach (KeyValuePair<string, string> ash in programAliases) ati.Add("ver|" + ash.Key + "|" + ash.Value);

                foreach (KeyValuePair<string, Dictionary<string, string>> asq in ruleParameters)

                {

                    // An empty parameter set is written as "verf|<key>|-|-" so that it survives a
                    // reload.
                    if (asq.Value.Count == 0) ati.Add("verf|" + asq.Key + "|-|-");

                    foreach (KeyValuePair<string, string> asr in asq.Value)

                        ati.Add("verf|" + asq.Key + "|" + asr.Key + "|" + asr.Value);

                }

                lock (heldEntries)
                    foreach (KeyValuePair<string, string> ass in heldEntries)
                        ati.Add("held|" + ass.Key + "|" + ass.Value.Replace("|", "/"));

                foreach (KeyValuePair<string, string> ast in untilDates)

                    ati.Add("until|" + ast.Key + "|" + ast.Value);

                // This is set before the save is attempted, so it stays true whenever a step below
                // returns early.
                hasChanges = true;

                // The lock is a machine-wide named mutex with a wait of up to 10000 ms; without
                // it, nothing is written.
                SettingsStore.NamedMutexLock asu = SettingsStore.AcquireLock("Global\\Quametix.Outbound", 10000);

                try

                {

                    if (!asu.Acquired)

                    {

                        if (onError != null) onError("outbound decisions not saved - locked by another Quametix process");

                        return;

                    }



                    string[] asv; string asw;

                    // The file is read again under the lock; if that read fails, nothing is
                    // overwritten.
                    if (!SettingsStore.TryReadLines(InstallPath, false, out asv, out asw))

                    {

                        if (onError != null) onError("outbound decisions not saved - the file could not be read (" + asw + "); nothing overwritten");

                        return;

                    }



                    int atj;

                    // MergeEntries gets the lines last read or written, the lines just built and
                    // the file's current lines, keyed by LineKey; atj is the count the log message
                    // reports as kept from another process.
                    List<string> asx = SettingsStore.MergeEntries(pendingPrograms, ati, asv ?? new string[0], ln => LineKey(ln), out atj);

                    if (!SettingsStore.TryWriteLines(InstallPath, asx, out asw)) { if (onError != null) onError("outbound decisions not saved: " + asw); return; }

                    // The merged lines become the base for the next merge.
                    pendingPrograms = asx;

                    hasChanges = false;

                    lastChecked = File.GetLastWriteTimeUtc(InstallPath);

                    // If the merge added lines that memory lacks, or dropped some, the stores are
                    // rebuilt from the merged lines.
                    if (!new HashSet<string>(asx).SetEquals(ati)) this.ApplyLines(asx);

                    if (atj > 0) SettingsStore.RecordSettingChange("outbound_decisions.txt: kept " + atj + " entr" + (atj == 1 ? "y" : "ies") + " that another Quametix process saved meanwhile");

                }

                finally { if (asu != null) asu.Dispose(); }

            }
            catch (Exception asy)
            {
                if (onError != null) onError(asy.Message);
            }

        }

        // The key two lines share when they hold the same decision - used by the merge
        private static string LineKey(string ati)
        {
            string asg = ati;

            // Allow and block lines for one path share the key "d|<path>", so "allow|C:\a.exe" and
            // "block|C:\a.exe" count as one decision. Name, until, cert, drv, ver and held lines
            // are keyed by type and first value, so a new value replaces the old one. Verf lines
            // are keyed by type and two fields.
            string[] ati2 = asg.Split('|');

            // Lines with fewer than two fields get a null key.
            if (ati2.Length < 2) return null;

            else if (ati2.Length == 2 && (ati2[0] == "allow" || ati2[0] == "block")) return "d|" + ati2[1];

            else if (ati2[0] == "name" || ati2[0] == "until" || ati2[0] == "cert" || ati2[0] == "drv" || ati2[0] == "ver"
                || ati2[0] == "held") return ati2[0] + "|" + ati2[1];

            else if (ati2[0] == "verf" && ati2.Length >= 3) return "verf|" + ati2[1] + "|" + ati2[2];

            // ip, dns and lan lines, and any other shape, are keyed on the whole line, so each
            // distinct line is its own entry.
            return asg;

        }
    }
}
