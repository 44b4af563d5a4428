using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Firewall;

namespace WinFwView
{
    // Outbound control: rule repair, allow-by-signer (all versions of one signed app) and the listing of every decision.
    public partial class OutboundGuard
    {
        // Re-creates missing allow rules for every remembered decision; returns the number of rules touched.
        public int RepairRules()
        {
            // The count mixes entries removed by the first three loops with rules added or updated
            // afterwards, so it measures work done rather than missing rules found.
            int repaired = 0;
            // Any exception ends all remaining passes at once; the message goes to onError and the
            // count reached so far is returned.
            try
            {
                // ToList takes a snapshot because the loop body removes from the same set, and
                // changing a collection while enumerating it throws.
                foreach ( string program in allowedPrograms.Where( IsFlagged).ToList())
                {
                    allowedPrograms.Remove( program);
                    // The " (LAN)" suffix is the same one the LAN pass below uses to look these
                    // rules up.
                    DeleteRule( program, " (LAN)");
                    repaired++;
                }
                foreach ( string program in certPorts.Keys.Where( IsFlaggedUpper).ToList())
                {
                    certPorts.Remove( program);
                    DeleteRule( program, CertSuffix);
                    repaired++;
                }
                foreach ( string program in dnsRules.Keys.Where( IsFlaggedAlt).ToList())
                {
                    dnsRules.Remove( program);
                    RemoveNameRules( program, null);
                    repaired++;
                }
                // The removals are persisted before the helper passes run; when nothing was
                // removed the write is skipped.
                if (repaired > 0) SaveDecisions();
                repaired += ReconcileRules();
                // A non-null result from EnsureOwnRule is counted as one repair.
                if ( EnsureOwnRule() != null) repaired++;
                repaired += RemoveStaleEntries() + CleanOwnRules();
                repaired += ExpandWildcardTrusts();
                repaired += MigrateNames();

                // Flags maps a program path to true for allow and false for block; only allows
                // whose file still exists and that lack an enabled allow rule need work here.
                foreach ( KeyValuePair<string, bool> decision in Flags.ToList())
                {
                    if (! decision.Value || ! File.Exists( decision.Key) || HasEnabledAllowRule( decision.Key)) continue;
                    // A rule that exists for the program but failed the enabled check is
                    // re-applied instead of adding a second rule next to it.
                    FwRule existing = FindAllowRule( decision.Key);
                    if (existing != null)
                    {
                        if ( ApplyAllowRule( decision.Key, existing)) repaired++;
                    }
                    else
                    {
                        RunCommand( "advfirewall firewall add rule name=\"" + BuildRuleName( decision.Key, "") + "\" dir=out action=allow program=\""
                                  + decision.Key + "\" enable=yes description=\"Quametix outbound allow (all)\"");
                        repaired++;
                    }
                }

                foreach ( KeyValuePair<string, HashSet<string>> entry in allowedIps.ToList())
                {
                    // A program is skipped if its file is gone or a rule already carries the
                    // current name with the " (IPs)" suffix.
                    if (! File.Exists( entry.Key) || FirewallHelper.FindRule( BuildRuleName( entry.Key, " (IPs)")) != null) continue;
                    // A rule under the legacy name also counts, but only when its program equals
                    // the entry path ignoring case; otherwise a new rule is added.
                    FwRule legacy = FirewallHelper.FindRule( BuildLegacyRuleName( entry.Key, " (IPs)"));
                    if (legacy != null && string.Equals( legacy.Program, entry.Key, StringComparison.OrdinalIgnoreCase)) continue;
                    RunCommand( "advfirewall firewall add rule name=\"" + BuildRuleName( entry.Key, " (IPs)") + "\" dir=out action=allow program=\""
                              + entry.Key + "\" remoteip=" + string.Join( ",", entry.Value.ToArray())
                              + " enable=yes description=\"Quametix outbound allow (specific IPs)\"");
                    repaired++;
                }

                foreach ( string program in allowedPrograms.ToList())
                {
                    if (! File.Exists( program) || FirewallHelper.FindRule( BuildRuleName( program, " (LAN)")) != null) continue;
                    FwRule legacy = FirewallHelper.FindRule( BuildLegacyRuleName( program, " (LAN)"));
                    if (legacy != null && string.Equals( legacy.Program, program, StringComparison.OrdinalIgnoreCase)) continue;
                    AddLanRule( program);
                    repaired++;
                }

                foreach ( KeyValuePair<string, string> entry in certPorts.ToList())
                {
                    // Unlike the IP and LAN passes, certificate rules are checked only under the
                    // current name, with no legacy-name lookup.
                    if ( File.Exists( entry.Key) && FirewallHelper.FindRule( BuildRuleName( entry.Key, CertSuffix)) == null)
                    {
                        AddCertRule( entry.Key);
                        repaired++;
                    }
                }

                foreach ( KeyValuePair<string, List<string[]>> entry in dnsRules.ToList())
                {
                    if (! File.Exists( entry.Key)) continue;
                    // Each distinct endpoint pair gets its own rule, whose name suffix is built
                    // from both pair fields and whose name list gathers every entry for that pair.
                    foreach ( string[] pair in DistinctPrograms( entry.Value))
                    {
                        string ruleName = BuildRuleName( entry.Key, NamesSuffix( pair[0], pair[1]));
                        List<string> names = NamesForEndpoint( entry.Value, pair[0], pair[1]);
                        if ( FirewallHelper.FindRule( ruleName) == null)
                        {
                            // A null result from AddNameRule is counted as a repair;
                            // FirewallHelper.DeleteRule is counted the same way in Untrust.
                            if ( AddNameRule( entry.Key, pair[0], pair[1]) == null) repaired++;
                        }
                        else
                        {
                            List<string> current = DnsRuleEngine.GetRule( ruleName);
                            // The comparison ignores case but keeps order, so the same names
                            // listed in a different order still count as changed and are
                            // rewritten.
                            if (current == null || ! current.SequenceEqual( names, StringComparer.OrdinalIgnoreCase))
                            {
                                DnsRuleEngine.SetRuleNames( ruleName, names, null);
                                repaired++;
                            }
                        }
                    }
                }
            }
            catch ( Exception ex) { onError?.Invoke( ex.Message); }
            return repaired;
        }

        public IEnumerable<KeyValuePair<string, bool>> Decisions
        {
            // OrderBy runs on each enumeration, so callers see Flags as it is when they iterate,
            // not as it was when the property was read.
            get { return Flags.OrderBy( FlagKeyText); }
        }

        public IEnumerable<KeyValuePair<string, HashSet<string>>> IpDecisions
        {
            get { return allowedIps.OrderBy( ProgramOf); }
        }

        // ---------- allow by signer: every program file of that publisher, from the same installed place ----------
        public bool TrustName( string program)
        {
            string note;
            // This overload drops the explanatory note and returns only whether the program was
            // allowed.
            return TrustName( program, out note);
        }

        public bool TrustName( string program, out string note)
        {
            note = null;
            string exe = NormalizePath( program);
            // "-" is passed through unchanged by NormalizePath and is rejected here along with
            // empty paths.
            if (string.IsNullOrEmpty( exe) || exe == "-") return false;
            if ( IsLsass( exe)) return false;
            if ( IsOwnExe( exe))                            // a run of this program trusts the running build itself
            {
                // Whatever EnsureOwnRule returns, the running build is reported as trusted.
                EnsureOwnRule();
                return true;
            }
            string signerStr;
            Signature.Status signer = CheckSignature( exe, out signerStr);
            string drvKey = DriverFolderPattern( exe);
            if (drvKey != null)
            {
                // A driver: all versions of it, signed by the same publisher
                if (signer != Signature.Status.Valid || string.IsNullOrEmpty(( signerStr ?? "").Trim()))
                {
                    note = "not validly signed - allowed in this version only (Quametix asks again after a driver update)";
                    return Allow( exe);
                }
                // The signer is stored under the pattern key; ExpandWildcardTrusts later heals the
                // rule of each installed copy that matches.
                displayNames[drvKey] = signerStr.Trim();
                SaveDecisions();
                AutoHeal( exe);
                note = "every driver version of " + Path.GetFileName( exe) + " signed by "
                     + signerStr.Trim() + " is allowed";
                return true;
            }
            if (signer != Signature.Status.Valid || string.IsNullOrEmpty(( signerStr ?? "").Trim()))
            {
                note = "not validly signed - allowed in this version only (Quametix asks again after an update)";
                return Allow( exe);
            }
            // Even a validly signed program in a temp or downloads path gets only the
            // single-version allow, never the all-versions trust.
            if ( FileIntegrity.IsTempPath( exe))
            {
                note = "it runs from a Temp / Downloads folder - allowed in this version only (Quametix asks again after an update)";
                return Allow( exe);
            }
            programAliases[exe] = signerStr.Trim().Replace( "|", "/");     //  "|" separates fields in persisted rules
            // The signature map is stored per path; RevokeTrust removes it together with the
            // alias.
            ruleParameters[exe] = FileIntegrity.BuildSignatureMap( exe);
            lock ( heldEntries) heldEntries.Remove( exe);   //  an explicit choice over a held state
            // The whole pending set is cleared, not just this program's entries.
            lock ( pendingFlags) pendingFlags.Clear();
            expectedPublishers.Remove( Path.GetFileName( exe));            //  the name-only remembered allow is gone
            SaveDecisions();
            // AutoHeal acts only once per program per run, because heldPrograms remembers what it
            // has already handled.
            AutoHeal( exe);
            note = Path.GetFileName( exe) + " and its updates are allowed: the same place (one folder may change), signed by "
                 + signerStr.Trim() + ", no new unsigned program files next to it";
            return true;
        }

        /// <summary>
        /// The argument is either a full path (a programAliases key), a driver pattern (a
        /// displayNames key) or a bare file name (an expectedPublishers key); the return value
        /// counts deleted firewall rules.
        /// </summary>
        public int Untrust( string fileName)
        {
            if (string.IsNullOrEmpty( fileName)) return 0;
            if ( programAliases.ContainsKey( fileName)) return RevokeTrust( fileName); //  a fixed allow, by publisher and place, has its own removal
            bool byPattern = displayNames.Remove( fileName);  //  an all-versions driver trust
            // If neither store held the key, nothing is saved and 0 is returned.
            if (! byPattern && ! expectedPublishers.Remove( fileName)) return 0;
            SaveDecisions();
            string fileShown = Path.GetFileName( fileName);
            // For a driver pattern, a path matches when its computed pattern equals the key;
            // otherwise only file names are compared, so "app.exe" matches "C:\Tools\app.exe".
            Func<string, bool> same = p => string.Equals( byPattern ? DriverFolderPattern( p) : Path.GetFileName( p ?? ""), fileName, StringComparison.OrdinalIgnoreCase);
            // Taking matching programs out of heldPrograms lets AutoHeal run for them again later
            // in this run.
            heldPrograms.RemoveWhere( a => same( a));
            lock ( pendingFlags) pendingFlags.Clear();
            int n = 0;
            // When LogSink is set, the stored trust is removed but no rules are deleted, and 0 is
            // returned.
            if ( LogSink != null) return n;
            try
            {
                // The prefix matches rule names in the shape AutoHeal builds: file name, a space
                // and the opening brace of the path hash.
                string prefix = "Quametix Allow out " + fileShown + " {";
                foreach ( FwRule r in FirewallHelper.GetAllRules().Where( w => (w.Name ?? "").StartsWith( prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    string program = r.Program ?? "";
                    if (program.Length > 0 && Flags.ContainsKey( program)) continue;   // a decision of its own keeps the rule
                    // For driver patterns, only rules whose program matches the pattern are
                    // deleted; for a name trust, every rule with the prefix goes unless Flags
                    // holds the program.
                    if (byPattern && ! same( program)) continue;
                    if ( FirewallHelper.DeleteRule( r) == null) n++;
                }
            }
            catch ( Exception ex) { onError?.Invoke( ex.Message); }
            return n;
        }

        private int RevokeTrust( string program)
        {
            programAliases.Remove( program);
            Func<string, bool> same = p => string.Equals( p, program, StringComparison.OrdinalIgnoreCase);
            // A matching signature map is kept when programAliases still holds its key.
            foreach ( string key in ruleParameters.Keys.Where( same).ToList())
            {
                if (! programAliases.ContainsKey( key)) ruleParameters.Remove( key);
            }
            lock ( heldEntries)
            {
                foreach ( string key in heldEntries.Keys.Where( same).ToList())
                    heldEntries.Remove( key);
            }
            heldPrograms.RemoveWhere( a => same( a));
            lock ( pendingFlags) pendingFlags.Clear();
            SaveDecisions();
            if ( LogSink != null)
            {
                // With LogSink set, the rule is deleted through a command by its exact AutoHeal
                // name, and 1 is reported whatever the command does.
                RunCommand( "advfirewall firewall delete rule name=\"Quametix Allow out " + Path.GetFileName( program) + " {" + PathHash( program) + "}\"");
                return 1;
            }
            int n = 0;
            try
            {
                string prefix = "Quametix Allow out " + Path.GetFileName( program) + " {";
                foreach ( FwRule r in FirewallHelper.GetAllRules().Where( w => (w.Name ?? "").StartsWith( prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    string ruleProgram = r.Program ?? "";
                    // Only rules for this exact path are deleted, and none whose program has its
                    // own decision in Flags.
                    if (! same( ruleProgram) || Flags.ContainsKey( ruleProgram)) continue;
                    if ( FirewallHelper.DeleteRule( r) == null) n++;
                }
            }
            catch ( Exception ex) { onError?.Invoke( ex.Message); }
            return n;
        }

        // Remembered name-only trusts are replaced by publisher + place trusts of their currently installed, validly signed programs;
        // rules of programs that do not qualify are removed and asked again. Returns the number of names converted.
        public int MigrateNames()
        {
            // With no name trusts left, the method returns without reading rules or saving.
            if ( expectedPublishers.Count == 0) return 0;
            int migrated = 0;
            List<FwRule> index;
            try
            {
                // The rule list is read once, from RuleSource when set and otherwise from the live
                // firewall; if reading fails, nothing is changed and 0 is returned.
                index = ( RuleSource != null ? RuleSource() : FirewallHelper.GetAllRules()).ToList();
            }
            catch ( Exception ex)
            {
                onError?.Invoke( ex.Message);
                return 0;
            }
            foreach ( KeyValuePair<string, string> kv in expectedPublishers.ToList())       // each remembered name
            {
                string prefix = "Quametix Allow out " + kv.Key + " {";
                var trusted = new List<string>();
                foreach ( FwRule r in index.Where( w => (w.Name ?? "").StartsWith( prefix, StringComparison.OrdinalIgnoreCase)))
                {
                    string exe = NormalizePath( r.Program ?? "");
                    if (string.IsNullOrEmpty( exe)) continue;
                    Signature.Status signer = CheckSignature( exe, out string already);
                    already = (already ?? "").Trim();
                    // With RuleSource set, the file need not exist; an empty remembered publisher
                    // accepts any valid signer, and a non-empty one must match it ignoring case.
                    bool good = ( RuleSource != null || File.Exists( exe)) && signer == Signature.Status.Valid && already.Length > 0
                        && (kv.Value.Length == 0 || string.Equals( already, kv.Value, StringComparison.OrdinalIgnoreCase))
                        && ! FileIntegrity.IsTempPath( exe) && ! IsLsass( exe);
                    if (good)
                    {
                        // Several rules for the same path add its alias only once, but the
                        // signature map is rebuilt for each of them.
                        if (! trusted.Any( w => string.Equals( w, exe, StringComparison.OrdinalIgnoreCase)))
                        {
                            programAliases[exe] = already.Replace( "|", "/");
                            trusted.Add( exe);
                        }
                        ruleParameters[exe] = FileIntegrity.BuildSignatureMap( exe);
                    }
                    else
                    {
                        if ( Flags.ContainsKey( exe)) continue;    // the exe's own decision outranks the name trust
                        // With RuleSource set, the rule is deleted by name through a command;
                        // otherwise it is deleted directly and errors are ignored.
                        if ( RuleSource != null) RunCommand( "advfirewall firewall delete rule name=\"" + r.Name + "\"");
                        else try { FirewallHelper.DeleteRule( r); } catch { }
                        try
                        {
                            // The reason is chosen in order: an invalid signature first, then a
                            // temp path, and any other failing case is reported as another
                            // publisher.
                            EventLogger( "outbound: " + exe + " - no longer allowed by the old trust of the name " + kv.Key
                                       + " (" + (signer != Signature.Status.Valid ? "not validly signed" : FileIntegrity.IsTempPath( exe) ? "in Temp / Downloads" : "another publisher: " + already)
                                       + ") - asked at its next connection");
                        }
                        catch { }
                    }
                }
                // The name is dropped and counted even when no copy qualified; its programs are
                // then asked about at their next connection.
                expectedPublishers.Remove( kv.Key);
                migrated++;
                try
                {
                    EventLogger( "outbound: all versions of " + kv.Key + " now = publisher + place: "
                               + (trusted.Count > 0 ? string.Join( ", ", trusted.ToArray()) : "no qualifying installed copy - asked again at its next connection"));
                }
                catch { }
            }
            // Pending flags are cleared and decisions saved once, after all names are done.
            lock ( pendingFlags) pendingFlags.Clear();
            SaveDecisions();
            return migrated;
        }

        internal static string NormalizePath( string program)
        {
            // Null, empty and "-" come back unchanged.
            if (string.IsNullOrEmpty( program) || program == "-") return program;
            // Outer whitespace and quotes are removed, so " \"\\\\?\\C:\\App\\a.exe\" " becomes
            // \\?\C:\App\a.exe, and the next step strips the four-character prefix to leave
            // C:\App\a.exe.
            string path = program.Trim().Trim( '"').Trim();
            if (path.StartsWith( "\\\\?\\", StringComparison.Ordinal) || path.StartsWith( "\\??\\", StringComparison.Ordinal)) path = path.Substring( 4);
            path = NtPath.ToDos( path);
            if (path.IndexOf( '%') >= 0)
            {
                try { path = Environment.ExpandEnvironmentVariables( path); } catch { }
            }
            // Only drive-letter paths go on to GetFullPath; UNC, relative or very short strings
            // such as "C:" are returned as they are.
            if (path.Length < 3 || path[1] != ':' || ! char.IsLetter( path[0])) return path;
            try { path = Path.GetFullPath( path); }
            catch { return path; }
            if (path.IndexOf( '~') >= 0)             // a short 8.3 name: expand it to the long one
            {
                try
                {
                    var buffer = new StringBuilder( 1024);
                    uint length = GetLongPathName( path, buffer, (uint)buffer.Capacity);
                    // GetLongPathName returns the required size when the buffer is too small, so a
                    // length at or above capacity keeps the short form.
                    if (length > 0 && length < buffer.Capacity) path = buffer.ToString();
                }
                catch { }
            }
            return path;
        }

        public bool ReloadIfChanged()
        {
            try
            {
                // Unsaved local changes take priority: they are written out instead of being
                // overwritten by a reload.
                if ( hasChanges)
                {
                    SaveDecisions();
                    return true;
                }
                // A reload happens only when the file's write time differs from lastChecked; any
                // exception makes the method return false.
                if ( File.Exists( InstallPath) && File.GetLastWriteTimeUtc( InstallPath) != lastChecked)
                {
                    ReloadDecisions();
                    return true;
                }
            }
            catch { }
            return false;
        }

        public bool IsTrustedName( string program)
        {
            string exe = NormalizePath( program);
            // A path that normalizes to empty is never trusted.
            return ! string.IsNullOrEmpty( exe) && IsAllowedOutbound( exe);
        }

        // Re-creates the allow rule of a trusted program once per run.
        public bool AutoHeal( string program)
        {
            string exe = NormalizePath( program);
            if (string.IsNullOrEmpty( exe) || exe == "-" || IsLsass( exe) || IsOwnExe( exe)) return false;
            if (! IsAllowedOutbound( exe)) return false;
            // HashSet.Add returns false for a path already present, which limits healing to once
            // per program until Untrust or RevokeTrust removes it.
            if (! heldPrograms.Add( exe)) return false;
            string ruleName = "Quametix Allow out " + Path.GetFileName( exe) + " {" + PathHash( exe) + "}";
            // The old rule is deleted first because the firewall accepts duplicate rule names, so
            // adding alone would stack copies.
            RunCommand( "advfirewall firewall delete rule name=\"" + ruleName + "\"");
            RunCommand( "advfirewall firewall add rule name=\"" + ruleName + "\" dir=out action=allow program=\"" + exe
                      + "\" enable=yes profile=any description=\"Quametix: trusted app (self-heal, all versions)\"");
            return true;
        }

        // Driver trusts hold a "<folder>_*\<file>" pattern: heal the rule of every matching installed copy.
        private int ExpandWildcardTrusts()
        {
            int healed = 0;
            foreach ( string pattern in displayNames.Keys.ToList())
            {
                try
                {
                    // For "C:\Drv\nvd_*\app.exe", star points at the underscore, slash at the
                    // backslash before "nvd", parent is "C:\Drv", folderMask is "nvd_*" and file
                    // is "app.exe".
                    int star = pattern.IndexOf( "_*\\", StringComparison.Ordinal);
                    if (star < 0) continue;
                    int slash = pattern.LastIndexOf( '\\', star);
                    if (slash < 0) continue;
                    string parent = pattern.Substring( 0, slash);
                    string folderMask = pattern.Substring( slash + 1, star - slash) + "*";
                    string file = pattern.Substring( star + 3);
                    if (! Directory.Exists( parent)) continue;
                    foreach ( string folder in Directory.GetDirectories( parent, folderMask))
                    {
                        string candidate = Path.Combine( folder, file);
                        if ( File.Exists( candidate) && AutoHeal( candidate)) healed++;
                    }
                }
                catch { }
            }
            return healed;
        }

        // FNV-1a hash of the lower-cased path
        internal static string PathHash( string path)
        {
            // These are the standard 32-bit FNV offset basis and prime; each step XORs in one
            // UTF-16 code unit, which for ASCII is the same as the byte form.
            uint hash = 2166136261u;
            // Lower-casing first gives paths that differ only in case the same hash, so "A" and
            // "a" both give e40c292c.
            string lower = path.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                hash ^= lower[i];
                hash *= 16777619u;
            }
            // The result is always eight lower-case hex digits, which is how rule names embed it
            // between braces.
            return hash.ToString( "x8");
        }

        public List<string[]> Entries
        {
            get
            {
                // One row is added per entry in each store, so a program can appear in several
                // rows.
                var rows = new List<string[]>();
                foreach ( KeyValuePair<string, bool> decision in Flags)
                {
                    rows.Add( decision.Value
                        ? new[] { "Allow", "anywhere (LAN and internet)" + UntilText( decision.Key), decision.Key }
                        : new[] { "Block", "nowhere - stays blocked, not asked again", decision.Key });
                }
                foreach ( string program in allowedPrograms)
                {
                    // A program in both the LAN set and the certificate set gets a single combined
                    // row, and the certificate loop below skips it.
                    rows.Add( certPorts.ContainsKey( program)
                        ? new[] { "Allow", "LAN + certificate checks: LAN / VPN networks, and on the internet only " + CertWhere( certPorts[program]) + " - rest of the internet blocked" + UntilText( program), program }
                        : new[] { "Allow", "LAN / VPN networks only - internet blocked" + UntilText( program), program });
                }
                foreach ( KeyValuePair<string, string> entry in certPorts)
                {
                    if (! allowedPrograms.Contains( entry.Key))
                        rows.Add( new[] { "Allow", "certificate checks only: " + CertWhere( entry.Value) + " on the internet - everything else blocked" + UntilText( entry.Key), entry.Key });
                }
                foreach ( KeyValuePair<string, HashSet<string>> entry in allowedIps)
                {
                    // Addresses are sorted only for display; the stored set keeps no order.
                    rows.Add( new[] { "Allow", "only " + string.Join( ", ", entry.Value.OrderBy( Passthrough).ToArray()) + UntilText( entry.Key), entry.Key });
                }
                foreach ( KeyValuePair<string, List<string[]>> entry in dnsRules)
                {
                    // Programs with an empty name list get no row.
                    if (entry.Value.Count > 0)
                        rows.Add( new[] { "Allow", "only the names " + NamesText( entry.Value) + " (their addresses are followed automatically)" + UntilText( entry.Key), entry.Key });
                }
                foreach ( KeyValuePair<string, string> entry in expectedPublishers)
                {
                    rows.Add( new[] { "Allow (all versions)", "old trust by name - converted at the next start (publisher + place)", entry.Key });
                }
                foreach ( KeyValuePair<string, string> entry in programAliases)
                {
                    rows.Add( new[] { "Allow (all versions)", "anywhere - this program and its updates (the same place, one folder may change), signed by " + entry.Value, entry.Key });
                }
                lock ( heldEntries)
                {
                    foreach ( KeyValuePair<string, string> entry in heldEntries)
                        rows.Add( new[] { "Held", "asked again at its next connection - " + entry.Value, entry.Key });
                }
                foreach ( KeyValuePair<string, string> entry in displayNames)
                {
                    rows.Add( new[] { "Allow (all versions)", "anywhere - every driver version (the * folder changes with driver updates) signed by " + entry.Value, entry.Key });
                }
                // Rows are sorted by the file name of the third field, then by the full text, so
                // copies of one program in different folders end up next to each other.
                return rows.OrderBy( ThirdFieldFileName, StringComparer.OrdinalIgnoreCase)
                           .ThenBy( ThirdField, StringComparer.OrdinalIgnoreCase)
                           .ToList();
            }
        }

        public IEnumerable<string> TrustedNames
        {
            get
            {
                // Path trusts contribute only their file names, and name trusts contribute their
                // keys as they are.
                IEnumerable<string> names = programAliases.OrderBy( PairKeyOf).Select( PairKeyFileName)
                    .Concat( expectedPublishers.Keys.OrderBy( Echo));
                // Duplicates across the stores are removed ignoring case, and the list is built at
                // once, so later changes to the stores do not show in it.
                return names.Concat( displayNames.OrderBy( EntryKeyOf).Select( EntryKeyAlt))
                            .Distinct( StringComparer.OrdinalIgnoreCase)
                            .ToList();
            }
        }

        public static bool NoProgram( string program)
        {
            // "Any" and "*" count as no program, and the comparison is case-sensitive.
            return string.IsNullOrEmpty( program) || program == "Any" || program == "*";
        }

        public static bool IsRuleAllowOut( FwRule r)
        {
            // Rules created by this program, recognised by their "Quametix" prefix, and rules
            // without a specific program are excluded. The field values are compared
            // case-sensitively.
            return r != null && r.Enabled == "Yes" && r.Dir == "Out" && r.Action == "Allow" && ! NoProgram( r.Program)
                && ! (r.Name ?? "").StartsWith( "Quametix", StringComparison.OrdinalIgnoreCase);
        }
    }
}
