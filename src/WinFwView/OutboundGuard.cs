using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using App.Controls;
using Firewall;

/*
 * OutboundGuard - outbound lockdown, enforced with Windows Firewall itself
 * (netsh advfirewall).
 *
 *   Quametix's own exe is always allowed out; a program we allowed keeps its
 *   rule across an in-place update only when the update verifies.
 */

namespace WinFwView
{
    public partial class OutboundGuard
    {
        public const string AllowPrefix = "Quametix Allow out ";
        public const string CertSuffix = " (certs)";
        public const string NamesTag = " (names";

        public const string OwnRuleName = "Quametix (program)";
        public const string LsassNote = "lsass holds the sign-in credentials - Quametix never lets it reach the internet.";

        private const string DriverStoreRoot = "\\DriverStore\\FileRepository\\";

        public const string HealPrefix = AllowPrefix;
        public const string OwnNote = "Quametix itself is always allowed out (rule \"" + OwnRuleName + "\") - it is never blocked or restricted.";

        public const string SetupRuleName = "Quametix (setup)";
        public const string WindowsPublisher = "Microsoft Windows";
        internal const string MutexName = "Global\\Quametix.Outbound";

        private readonly string InstallPath;
        internal static Action<string> LogSink, EventLogger;
        internal static Func<string, string> SignerLookup;
        private static readonly Regex DriverFolderRegex;
        private Action<string> onError;
        private static string ownExePath;  // full path of Quametix.exe (the owner's app)
        private DateTime lastChecked;
        private static readonly HashSet<string> ProtectedNames;
        private static readonly string[] PrivateRanges;
        internal static Func<IEnumerable<FwRule>> RuleSource;
        private bool hasChanges;
        public static readonly string[] EssentialPrograms;
        private List<string> pendingPrograms;

        [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint cch);

        // ---- per-process allowed-outbound rules ("Quametix Allow out <file>") ----

        public static string NamesSuffix(string proto, string port)
        {
            // Example: ("tcp", "443") gives " (names tcp 443)", while "any" drops the protocol and
            // port entirely.
            return proto == "any" ? " (names)" : " (names " + proto + " " + port + ")";
        }

        /// True when the file's Authenticode signer is the publisher recorded
        /// for its file name.
        private bool IsSignedByPublisher(string path)
        {
            string publisher;
            if (!expectedPublishers.TryGetValue(Path.GetFileName(path), out publisher)) return false;
            // A recorded but empty publisher accepts on the file name alone, and nothing is cached
            // for it.
            if (string.IsNullOrEmpty(publisher)) return true;   // no recorded publisher: name matched, nothing to check signature against
            // pendingFlags is shared by several checks; this one keys by the bare path, and the
            // "drv|" and "ver|" prefixes keep the other checks' answers apart in the same
            // dictionary.
            lock (pendingFlags)
            {
                if (pendingFlags.TryGetValue(path, out bool cached)) return cached;
            }
            string signer;
            bool result = CheckSignature(path, out signer) == Signature.Status.Valid && string.Equals(signer, publisher, StringComparison.OrdinalIgnoreCase);
            lock (pendingFlags) pendingFlags[path] = result;
            return result;
        }

        private static Signature.Status CheckSignature(string path, out string signer)
        {
            // With SignerLookup set, any non-empty signer counts as Valid and an empty one as
            // Unsigned, so Invalid never comes from this branch.
            if (SignerLookup != null) { signer = SignerLookup(path) ?? ""; return signer.Length > 0 ? Signature.Status.Valid : Signature.Status.Unsigned; }
            return Signature.Check(path, out signer);
        }

        internal static string DriverFolderPattern(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string r = path.Replace('/', '\\');
            int root = r.IndexOf(DriverStoreRoot, StringComparison.OrdinalIgnoreCase);
            // The DriverStore root must be preceded by something, such as a drive or a Windows
            // folder, so a match at index 0 is rejected.
            if (root <= 0) return null;
            int start = root + DriverStoreRoot.Length;
            int en = r.IndexOf('\\', start);
            // There must be a package folder and at least one character after its closing
            // backslash.
            if (en <= start || en >= r.Length - 1) return null;           // need {pkg}\{relative...}
            Match m = DriverFolderRegex.Match(r.Substring(start, en - start));
            if (!m.Success) return null;
            string rel = r.Substring(en + 1);
            // A wildcard or ".." in the relative part would let the pattern reach beyond the
            // package's own files.
            if (rel.IndexOf('*') >= 0 || rel.IndexOf("..", StringComparison.Ordinal) >= 0) return null;
            // The result is "<prefix>\DriverStore\FileRepository\{inf}_{arch}_*\{rel}". Only the
            // per-build tail of the folder name becomes a wildcard, so a newer build of the same
            // pack maps to the same key.
            return r.Substring(0, start) + m.Groups["inf"].Value + "_" + m.Groups["arch"].Value + "_*\\" + rel;
        }

        /// Display name for a DriverStore path: the package folder's INF name and
        /// architecture, e.g. Netwtw10_amd64_<fp>\... -> "Netwtw10 (amd64)". null
        /// for anything that is not an editioned pack.
        internal static string DriverFolderLabel(string path)
        {
            string pattern = DriverFolderPattern(path);
            if (pattern == null) return null;
            // The wildcard is always present here because DriverFolderPattern built it, so "wild"
            // is never -1.
            int wild = pattern.IndexOf("_*\\", StringComparison.Ordinal);
            int sep = pattern.LastIndexOf('\\', wild);
            string pkg = pattern.Substring(sep + 1, wild - sep - 1);
            // The split is on the last underscore, so any underscores inside the INF name stay in
            // the name part.
            int us = pkg.LastIndexOf('_');
            return pkg.Substring(0, us) + " (" + pkg.Substring(us + 1) + ")";
        }

        /// A pack identity holds only while the file still verifies against it
        /// (publisher pinned, signature Valid) AND the path lies in that pack's own
        /// FileRepository folder.
        internal static bool IsTrustedDriverFile(string pattern, string publisher, string path, Signature.Status status, string signer)
        {
            // A blank or whitespace-only publisher never trusts a driver file, unlike the
            // empty-publisher case in IsSignedByPublisher.
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty((publisher ?? "").Trim()) || status != Signature.Status.Valid) return false;
            if (!string.Equals((signer ?? "").Trim(), publisher.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            // The path must fall back onto the same pattern, so a correctly signed file from a
            // different pack or architecture is refused.
            return string.Equals(DriverFolderPattern(path), pattern, StringComparison.OrdinalIgnoreCase);
        }

        /// True when the path is a file of an allow-listed DriverStore pack that
        /// still verifies as that pack.
        private bool IsDriverAllowed(string path)
        {
            // This skips pattern work and signature checks when no pack is allow-listed.
            if (displayNames.Count == 0) return false;
            string pattern = DriverFolderPattern(path);
            if (pattern == null || !displayNames.TryGetValue(pattern, out string publisher)) return false;
            lock (pendingFlags)
            {
                if (pendingFlags.TryGetValue("drv|" + path, out bool cached)) return cached;
            }
            string signer;
            Signature.Status status = CheckSignature(path, out signer);
            bool result = IsTrustedDriverFile(pattern, publisher, path, status, signer);
            lock (pendingFlags) pendingFlags["drv|" + path] = result;
            return result;
        }

        private bool IsAllowedOutbound(string path)
        {
            // lsass is refused before anything else, even if it matches an allowed program or
            // pack.
            if (string.IsNullOrEmpty(path) || IsLsass(path)) return false;
            // A held program stays blocked even when it would otherwise verify as an accepted
            // version.
            lock (heldEntries)
                if (heldEntries.ContainsKey(path)) return false;
            if (programAliases.Count > 0 && IsAcceptedVersion(path)) return true;
            return IsDriverAllowed(path);
        }

        /// Is <paramref name="path"/> a NEW version of a program we have allowed,
        /// installed over the top of it in the SAME place?
        ///
        /// ONE place, ONE changed folder, same publisher, no new unsigned code next
        /// to it - and when we do accept it, the files this version shipped with
        /// are pinned, so a later edit to that folder still stops it.
        private bool IsAcceptedVersion(string path)
        {
            lock (pendingFlags)
            {
                if (pendingFlags.TryGetValue("ver|" + path, out bool cached)) return cached;
            }
            string first = null, inplace = null;
            bool r = false;
            string file = Path.GetFileName(path);
            foreach (var kv in programAliases.Where(x => string.Equals(Path.GetFileName(x.Key), file, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                bool samePath = string.Equals(kv.Key, path, StringComparison.OrdinalIgnoreCase);
                // A negative result means the two paths are not one install with a single changed
                // folder, so this alias does not apply.
                if (!samePath && FileIntegrity.FindChangedSegment(kv.Key, path) < 0) continue;

                Signature.Status newSig = CheckSignature(path, out string newSigner);
                newSigner = (newSigner ?? "").Trim();
                string why = null;
                // The reason names the signer of the approved version, which is kept as the alias
                // value.
                if (newSig != Signature.Status.Valid || newSigner.Length == 0) why = file + " was signed by " + kv.Value + " in the version you allowed - this one is " + (newSig == Signature.Status.Invalid ? "signed, but the signature is broken or not trusted" : "NOT signed");
                else if (!string.Equals(newSigner, kv.Value, StringComparison.OrdinalIgnoreCase)) why = file + " was signed by " + kv.Value + " in the version you allowed - this one by " + newSigner;
                else if (samePath) { r = true; break; }   // the version the owner allowed is still the one there
                else if (FileIntegrity.IsTempPath(path)) why = "this copy of " + file + " runs from a Temp / Downloads folder - not an installed update";
                else
                {
                    // A missing baseline leaves "baseline" null; FindTimestampMismatch decides
                    // what that means.
                    ruleParameters.TryGetValue(kv.Key, out Dictionary<string, string> baseline);
                    string re = FileIntegrity.FindTimestampMismatch(path, baseline);
                    if (re != null) why = "a new version of " + file + ", but " + re;
                    else
                    {
                        r = true;
                        inplace = kv.Key;   // one folder changed, everything else under it verified against the install's records
                        break;
                    }
                }
                // Only the first reason is kept; later aliases with the same file name do not
                // overwrite it.
                if (first == null) first = why;   // keep the real explanation for the UI
            }
            // Pinning happens only for a different-path acceptance. When the same path still
            // verifies, its existing baseline stays untouched.
            if (inplace != null)
            {
                ruleParameters[path] = FileIntegrity.BuildSignatureMap(path);   // pin the files this version shipped with
                SaveDecisions();
                try { EventLogger?.Invoke("outbound: " + path + " accepted as a new version of " + inplace + " (one folder changed, same publisher, no new unsigned code next to it)"); } catch { }
            }
            // Any acceptance clears the stored warning, even if an earlier alias produced a
            // reason.
            if (r) first = null;
            // Both outcomes are cached. Only HoldProgram clears a "ver|" entry, so the signature
            // is not checked again for this path until then.
            lock (pendingFlags)
            {
                pendingFlags["ver|" + path] = r;
            }
            lock (pathHashes)
            {
                if (first != null) pathHashes[path] = first; else pathHashes.Remove(path);
            }
            return r;
        }

        /// Why this program is being WATCHED rather than allowed silently - null when
        /// it is a version of something we allowed and it stayed where we approved it.
        public string VersionWarning(string program)
        {
            // Lookups below key by the normalised path, the same key that holding and acceptance
            // use.
            string path = NormalizePath(program);
            if (string.IsNullOrEmpty(path)) return null;
            string r;
            lock (heldEntries)
                if (heldEntries.TryGetValue(path, out r)) return r;
            // This is called for its side effect of filling pathHashes; its return value is not
            // needed here.
            if (programAliases.Count > 0) IsAcceptedVersion(path);
            lock (pathHashes)
                return pathHashes.TryGetValue(path, out r) ? r : null;
        }

        /// Audit learned snapshots against the files Windows CURRENTLY has. A
        /// covered file changed since it was approved -> the program is held and
        /// its rule removed. Returns (root, reason) pairs.
        public List<KeyValuePair<string, string>> CheckTampered()
        {
            var r = new List<KeyValuePair<string, string>>();
            bool changed = false;
            // The loop runs over a copy because entries are replaced, and HoldProgram can save
            // decisions, during it.
            foreach (var kv in ruleParameters.ToList())
            {
                lock (heldEntries)
                    if (heldEntries.ContainsKey(kv.Key)) continue;   // already held/reported
                // Roots without a stamp record are skipped, neither checked nor refreshed.
                if (FileIntegrity.StampLookup(kv.Key) == null) continue;
                string hit;
                try { hit = FileIntegrity.FindTamperedFile(kv.Key, kv.Value); }
                catch { continue; }                          // an unreadable root is skipped, never auto-healed
                if (hit != null) { HoldProgram(kv.Key, hit); r.Add(new KeyValuePair<string, string>(kv.Key, hit)); continue; }
                // The baseline is refreshed only when no covered file was tampered with. The
                // order-independent comparison avoids saving when nothing changed.
                Dictionary<string, string> now = FileIntegrity.RefreshBaseline(kv.Key, kv.Value);
                if (now.OrderBy(x => x.Key).SequenceEqual(kv.Value.OrderBy(x => x.Key))) continue;
                ruleParameters[kv.Key] = now;
                changed = true;
            }
            if (changed) SaveDecisions();
            return r;
        }

        /// A previously-approved executable diverged from its snapshot: it is held,
        /// so its next connection is asked about, and the rule left over from the
        /// approved version is removed at once.
        private void HoldProgram(string path, string reason)
        {
            lock (heldEntries) heldEntries[path] = reason;
            heldPrograms.Remove(path);
            // Dropping the cached "ver|" answer forces a fresh verdict. Otherwise an earlier
            // acceptance would keep answering from the cache.
            lock (pendingFlags) { pendingFlags.Remove("ver|" + path); }
            SaveDecisions();
            RunCommand("advfirewall firewall delete rule name=\"" + AllowPrefix + Path.GetFileName(path) + " {" + (PathHash(path) ?? "") + "}\"");
            try { EventLogger?.Invoke("outbound: " + path + " HELD - " + reason + " - its next connection is asked about"); } catch { }
        }

        public event Action<string> OnError
        {
            add
            {
                // This is a lock-free add: it retries until no other thread swapped the delegate
                // between the read and the exchange.
                Action<string> current = onError;
                Action<string> old;
                do
                {
                    old = current;
                    Action<string> combined = (Action<string>)Delegate.Combine(old, value);
                    current = System.Threading.Interlocked.CompareExchange(ref onError, combined, old);
                }
                while (current != old);
            }
            remove
            {
                Action<string> current = onError;
                Action<string> old;
                do
                {
                    old = current;
                    Action<string> reduced = (Action<string>)Delegate.Remove(old, value);
                    current = System.Threading.Interlocked.CompareExchange(ref onError, reduced, old);
                }
                while (current != old);
            }
        }

        /// <summary>Full path of Quametix.exe: the install root's copy, else the
        /// running image.</summary>
        public static string OwnExe
        {
            get
            {
                // The first resolved value is cached for the whole process, including the fallback
                // to the running image.
                if (ownExePath != null) return ownExePath;
                string root = null;
                try { string ir = Logger.A(); if (ir != null) root = Path.Combine(ir, "Quametix.exe"); }
                catch { }
                try
                {
                    if (root == null || !File.Exists(root))
                        root = System.Windows.Forms.Application.ExecutablePath;
                }
                catch { }
                // If normalising fails, the unnormalised path is still cached.
                try { root = Path.GetFullPath(root); } catch { }
                return ownExePath = root ?? "";
            }
        }

        /// True when the program on a connection IS Quametix itself.
        public static bool IsOwnExe(string program)
        {
            // "-" is treated as no program.
            if (string.IsNullOrEmpty(program) || program == "-") return false;
            string full;
            try
            {
                // Connection programs may arrive as NT device paths, quoted, or containing
                // environment variables, so they are brought to the same form as OwnExe first.
                string dos = NtPath.ToDos(program).Trim();
                full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(dos.Trim('"')));
            }
            catch { return false; }
            return OwnExe.Length > 0 && string.Equals(full, OwnExe, StringComparison.OrdinalIgnoreCase);
        }

        /// True when the file name is Quametix's own exe or its setup.
        private static bool IsQuametixExeName(string path)
        {
            try
            {
                string file = Path.GetFileName(path);
                return string.Equals(file, "Quametix.exe", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(file, "QuametixSetup.exe", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// True for Quametix's own exe, or for a Quametix-named exe at a rooted,
        /// local path that no longer exists.
        private static bool IsMissingOwnCopy(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (IsOwnExe(path)) return true;
            try
            {
                // UNC paths are excluded, so a share that cannot be reached does not count as a
                // missing copy.
                if (!IsQuametixExeName(path) || !Path.IsPathRooted(path) || path.StartsWith(@"\\")) return false;
                return !File.Exists(path);
            }
            catch { return false; }
        }

        /// Make sure Quametix's own outbound "always allow" rule exists and points
        /// at the CURRENT exe - re-writing it also repairs a rule left pointing at
        /// an old path.
        public static string EnsureOwnRule()
        {
            return EnsureOwnRule(OwnExe);
        }

        public static string EnsureOwnRule(string exe)
        {
            return EnsureFirewallRule(OwnRuleName, exe, "Quametix itself (owner look-ups, licence, AI, e-mail alerts, incident forwarding) - always allowed out; Quametix re-creates this rule");
        }

        /// One always-allow outbound rule for the INSTALLER itself while it runs;
        /// none when setup is running as the installed product. Returns null when
        /// nothing changed.
        public static string EnsureSetupRule()
        {
            string self;
            try { self = Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath); }
            catch { return null; }
            try
            {
                // If TargetExe cannot be resolved, the comparison is skipped and the setup rule is
                // still written.
                if (string.Equals(self, Path.GetFullPath(Logger.TargetExe), StringComparison.OrdinalIgnoreCase)) return null;   // never while the product lives there
            }
            catch { }
            return EnsureFirewallRule(SetupRuleName, self,
                "Quametix setup (licence check while it runs) - removed when setup ends");
        }

        /// End of setup: its rule goes.
        public static void RemoveSetupRule()
        {
            try { if (FirewallHelper.FindRule(SetupRuleName) != null) RunNetshCommand("advfirewall firewall delete rule name=\"" + SetupRuleName + "\""); }
            catch { }
        }

        private static string EnsureFirewallRule(string name, string exe, string description)
        {
            try
            {
                // A missing exe writes nothing, because a rule naming a file that is not there
                // would do no good.
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return null;
                var kept = FirewallHelper.GetAllRules();
                var mine = kept?.Where(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)).ToList() ?? new List<FwRule>();
                // Nothing is rewritten only when the full rule list was readable and holds exactly
                // one rule of this name, in the expected shape.
                if (kept != null && mine.Count == 1 && IsRuleForProgram(mine[0], exe)) return null;   // settled - only if we could SEE the others
                // When the list could not be read, a delete runs anyway, so the add below never
                // sits next to a stale copy.
                if (mine.Count > 0 || kept == null) RunNetshCommand("advfirewall firewall delete rule name=\"" + name + "\"");   // named rules can duplicate
                RunNetshCommand("advfirewall firewall add rule name=\"" + name + "\" dir=out action=allow"
                    + " program=\"" + exe + "\" profile=any enable=yes description=\"" + description + "\"");
                // An unreadable list leaves "mine" empty, so that path reports "created" even
                // though a delete ran.
                return mine.Count == 0 ? "created" : "repaired";
            }
            catch (Exception ex) { return "failed: " + ex.Message; }
        }

        /// Does this rule match the shape every rule we create has: enabled, outbound,
        /// allow, every profile, any local address, naming THIS exe?
        private static bool IsRuleForProgram(FwRule r, string exe)
        {
            return string.Equals(r.Enabled, "Yes", StringComparison.OrdinalIgnoreCase)
                && r.Action == "Allow" && r.Dir == "Out" && EntryProgram(r)
                && HasNoPortRestriction(r) && (string.IsNullOrEmpty(r.LocalIp) || r.LocalIp == "Any")
                && (r.Profiles ?? "") == "Domain,Private,Public"   // all three, no more, no less
                && string.Equals(Environment.ExpandEnvironmentVariables(r.Program ?? ""),
                                 exe, StringComparison.OrdinalIgnoreCase);
        }

        /// Remove Quametix's OWN rules that no longer do any good:
        ///   * "Quametix Allow out ..." rules whose program is Quametix's own exe or
        ///     a Quametix exe that is gone;
        ///   * the setup rule once its exe is gone.
        /// Returns the count removed.
        public static int CleanOwnRules()
        {
            int removed = 0;
            try
            {
                var rules = FirewallHelper.GetAllRules(); if (rules == null) return 0;
                foreach (var r in rules)
                {
                    string name = r.Name ?? "", prog = Environment.ExpandEnvironmentVariables(r.Program ?? "");
                    // Rules not starting with the prefix or the setup name are never touched; this
                    // line also skips rules with no program.
                    if (prog.Length == 0 || prog == "Any") continue;   // a port/system rule with no program can be anyone's
                    bool stillThere = File.Exists(prog);
                    if ((name.StartsWith(AllowPrefix, StringComparison.OrdinalIgnoreCase) && IsMissingOwnCopy(prog))
                        || (string.Equals(name, SetupRuleName, StringComparison.OrdinalIgnoreCase) && !stillThere))
                    {
                        // A non-null result from DeleteRule is treated as a failure and is not
                        // counted.
                        if (FirewallHelper.DeleteRule(r) != null) continue;
                        removed++;
                    }
                }
            }
            catch { }
            return removed;
        }
    }
}
