/*
 * Keeps a timed or open-ended protection mode whose whole state lives in ProtectionSettings keys:
 * Engage and Disengage write those keys, and the read-only properties work out from them whether
 * the mode is on. A timer calls Tick every ten seconds. Tick compares a fingerprint of the current
 * settings with the last one it applied, and adds or removes netsh block rules only when the two
 * differ, raising alerts when the mode turns on or off. Other code calls LimitWhileActive,
 * ActiveOr and ExtendMinimum to tighten its own limits while the mode is on. RecordFailure keeps a
 * ten-minute window of failed logins and can switch the mode on by itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using App;
using App.Controls;
using Firewall;

namespace WebFilter {
    internal static class UnderAttackMode {
        [System.Runtime.InteropServices.DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation", SetLastError = true)] private static extern bool WTSQuerySessionInformation(IntPtr p0, int p1, int p2, out IntPtr p3, out int p4);
        [System.Runtime.InteropServices.DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")] private static extern void WTSFreeMemory(IntPtr p0);
        /// <summary>
        /// "-1" means open-ended and maps to MaxValue. An unset or unreadable stamp gives null, and
        /// so does a stamp in the past, so the mode lapses with no write. Example: Engage with 4
        /// hours stores UTC ticks for now+4h, and this returns that moment in local time until it
        /// passes.
        /// </summary>
        public static DateTime? Until { get { var v = ProtectionSettings.GetString("UnderAttackUntil", "0"); if (v == "-1") return DateTime.MaxValue; var w = ParseStamp(v); if (w == DateTime.MinValue) return null; return DateTime.UtcNow < w ? w.ToLocalTime() : (DateTime?)null; } }
        public static bool Active { get { return Until != null; } }
        /// <summary>
        /// Falls back to the current local time when no start stamp was stored.
        /// </summary>
        public static DateTime Since { get { var v = ParseStamp(ProtectionSettings.GetString("UnderAttackSince", "0")); return v > DateTime.MinValue ? v.ToLocalTime() : DateTime.Now; } }
        /// <summary>
        /// A "u" prefix marks UTC ticks, which is the form Engage writes. A bare number is read as
        /// local ticks and converted to UTC. Zero, negative values or text return MinValue, which
        /// callers treat as "none"; for example, the default "0" gives MinValue.
        /// </summary>
        private static DateTime ParseStamp(string v) { v = (v ?? "").Trim(); long w; if (v.StartsWith("u") && long.TryParse(v.Substring(1), out w) && w > 0) return new DateTime(w, DateTimeKind.Utc); if (long.TryParse(v, out w) && w > 0) return new DateTime(w, DateTimeKind.Local).ToUniversalTime(); return DateTime.MinValue; }
        public static string Why { get { return ProtectionSettings.GetString("UnderAttackWhy", ""); } }
        public static bool BlockTools { get { return ProtectionSettings.GetInt("UnderAttackTools", 1) == 1; } }
        public static bool AutoOn { get { return ProtectionSettings.GetInt("UnderAttackAuto", 0) == 1; } set { ProtectionSettings.SetInt("UnderAttackAuto", value ? 1 : 0); } }
        public static readonly int[] AllowedHours = new[] { 1, 4, 8, 24 };
        /// <summary>
        /// Without the "server" feature this is always 4. A stored value outside AllowedHours, such
        /// as 12, also falls back to 4.
        /// </summary>
        public static int AutoHours { get { if (!LicenseManager.HasFeature("server")) return 4; var v = ProtectionSettings.GetInt("UnderAttackAutoHours", 4); return Array.IndexOf(AllowedHours, v) >= 0 ? v : 4; } }
        /// <summary>
        /// Coerces an invalid value to 4 instead of rejecting it, and returns SetInt's result.
        /// </summary>
        public static bool SetAutoHours(int v) { return ProtectionSettings.SetInt("UnderAttackAutoHours", Array.IndexOf(AllowedHours, v) >= 0 ? v : 4); }
        public static string Ports { get { return ProtectionSettings.GetString("UnderAttackPorts", DefaultPorts); } }
        /// <summary>
        /// Intersects the configured ports with ports that have an active TCP listener, plus 3389
        /// only if a UDP listener uses it, which matches the single UDP rule added in AddModeRules.
        /// If the listener query throws, the text lists the configured ports instead. Example: with
        /// the default ports and listeners on 80 and 3389, the text names only 3389.
        /// </summary>
        public static string DescribeAdminPorts() { var ports = ProtectionSettings.ParsePortList(Ports); HashSet<int> w; try { var y = IPGlobalProperties.GetIPGlobalProperties(); w = new HashSet<int>(y.GetActiveTcpListeners().Select(v => v.Port).Concat(y.GetActiveUdpListeners().Where(v => v.Port == 3389).Select(v => v.Port))); } catch { return "admin ports kept closed to the internet (" + Ports + ")"; } var y2 = ports.Where(w.Contains).OrderBy(v => v).ToList(); return y2.Count > 0 ? "the admin ports in use here (" + string.Join(", ", y2.Select(v => v.ToString()).ToArray()) + ") stay closed to the internet, even if a rule or the router's port forwarding would open them" : "no admin port is in use on this computer, so none had to be closed"; }
        /// <summary>
        /// Builds the message that Tick logs and alerts when the mode is first applied. The closing
        /// sentence differs for open-ended and timed modes, and the timed one reuses UntilText with
        /// "until " removed.
        /// </summary>
        public static string DescribeStatus() { var v = DescribeAdminPorts(); var w = Until == null ? "" : (Until.Value == DateTime.MaxValue ? " It stays on until you switch it off (the red Under Attack button)." : " Nothing to do - it ends by itself at " + UntilText.Replace("until ", "") + "."); return "UNDER ATTACK mode ON " + UntilText + (Why.Length > 0 ? " - " + Why : "") + ". What changes now: every attacker is banned at the first sign - one failed admin login (Remote Desktop, SSH, SQL ...), a scan of 3 ports or 5 web errors - and for at least a month; mail and VPN logins are banned at half the usual limit; " + v + (BlockTools ? "; PowerShell and download tools cannot reach the internet" : "") + ". Not affected: your LAN, VPN, whitelisted addresses, web and mail service." + w; }
        /// <summary>
        /// Shows only the time when the end falls today, and month-day plus time otherwise.
        /// </summary>
        public static string UntilText { get { var v = Until; return v == null ? "" : (v.Value == DateTime.MaxValue ? "until switched off" : "until " + (v.Value.Date == DateTime.Today ? v.Value.ToString("HH:mm") : v.Value.ToString("MM-dd HH:mm"))); } }
        /// <summary>
        /// Lowers a limit only while the mode is on: (10, 5) gives 5 when active and 10 otherwise.
        /// </summary>
        public static int LimitWhileActive(int v, int w) { return Active ? Math.Min(v, w) : v; }
        public static bool ActiveOr(bool v) { return v || Active; }
        /// <summary>
        /// While the mode is on, a nonzero value is raised to at least 720, so 60 becomes 720. Zero
        /// is left as is.
        /// </summary>
        public static int ExtendMinimum(int v) { return Active && v != 0 ? Math.Max(v, 720) : v; }
        /// <summary>
        /// Drops empty and duplicate keep entries before storing them. Since is written only when
        /// the mode is not already on, so engaging again keeps the first start time. A null
        /// duration stores "-1", meaning the mode stays on until switched off. No firewall change
        /// happens here; the next Tick applies it.
        /// </summary>
        public static void Engage(TimeSpan? v, string w, IEnumerable<string> x, bool y) { ProtectionSettings.SetString("UnderAttackKeep", string.Join(",", (x ?? new string[0]).Where(v_ => !string.IsNullOrEmpty(v_)).Distinct().ToArray())); ProtectionSettings.SetInt("UnderAttackTools", y ? 1 : 0); ProtectionSettings.SetString("UnderAttackWhy", w ?? ""); if (!Active) ProtectionSettings.SetString("UnderAttackSince", "u" + DateTime.UtcNow.Ticks); ProtectionSettings.SetString("UnderAttackUntil", v == null ? "-1" : "u" + DateTime.UtcNow.Add(v.Value).Ticks); }
        /// <summary>
        /// Storing "0" ends the mode at once. The End reason is read by Tick for its OFF message
        /// and then reset to "time is up".
        /// </summary>
        public static void Disengage(string v) { ProtectionSettings.SetString("UnderAttackUntil", "0"); ProtectionSettings.SetString("UnderAttackEnd", v ?? "switched off"); }
        /// <summary>
        /// The timer is created only once, with the first tick after 3 s and then every 10 s. The
        /// log callback is replaced on every call, and null becomes a no-op.
        /// </summary>
        public static void Start(Action<string> v) { log = v ?? (v_ => { }); if (timer == null) timer = new Timer(state => Tick(), null, 3000, 10000); }
        /// <summary>
        /// The busy flag makes a tick return at once while an earlier one is still running. The
        /// fingerprint w holds everything that shapes the rules, and is empty when the mode or the
        /// licence is inactive. On the first run appliedState becomes "?" if rules are left over,
        /// so the next step either removes them or applies the rules again. wasActive is true only
        /// when nothing was applied before, so the ON announcement comes on a fresh switch-on and
        /// not on a settings change. If applying throws, appliedState keeps its old value, so the
        /// next tick retries.
        /// </summary>
        public static void Tick() { if (Interlocked.Exchange(ref busy, 1) == 1) return; try { var v = Active && LicenseManager.Active; var w = v ? Ports + "|" + BlockTools + "|" + ProtectionSettings.GetString("UnderAttackKeep", "") + "|" + string.Join(",", ScanExceptionList.Entries.ToArray()) + "|" + NetworkInfo.LanRuleRemoteIps : ""; if (appliedState == null) appliedState = HasModeRules() ? "?" : ""; if (w == appliedState) return; if (v) { var wasActive = appliedState.Length == 0; ApplyRules(); appliedState = w; if (wasActive) { var v_ = DescribeStatus(); log(v_); AlertService.Raise("underattack", v_, null); HistoryStore.Record("underattack", null, 0, null, null, v_, null, false, 1); } } else { RemoveModeRules(); if (appliedState.Length > 0) { var v_ = "Under Attack mode OFF (" + ProtectionSettings.GetString("UnderAttackEnd", "time is up") + ") - admin ports and tools are as before, normal limits again"; log(v_); AlertService.Raise("underattack", v_, null); HistoryStore.Record("underattack", null, 0, null, null, v_, null, false, 0); } ProtectionSettings.SetString("UnderAttackEnd", "time is up"); appliedState = ""; } } catch (Exception ex) { log("under attack: " + ex.Message); ProblemReporter.SaveProblemNote("underattack-apply", "Under Attack mode could not be applied", "UnderAttack.Tick failed (active: " + Active + ").", ex, false); } finally { Interlocked.Exchange(ref busy, 0); } }
        /// <summary>
        /// Detects the mode's rules by a case-insensitive prefix on the rule name. A null rule list
        /// counts as none.
        /// </summary>
        private static bool HasModeRules() { var v = FirewallHelper.GetAllRules(); return v != null && v.Any(w => w.Name.StartsWith("Quametix Under Attack", StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Names are made distinct because one name can belong to several rules, and
        /// RemoveRulesNamed takes them by name.
        /// </summary>
        private static void RemoveModeRules() { var v = FirewallHelper.GetAllRules(); if (v == null) return; foreach (var w in v.Select(v_ => v_.Name).Where(v_ => v_.StartsWith("Quametix Under Attack", StringComparison.OrdinalIgnoreCase)).Distinct().ToList()) FirewallHelper.RemoveRulesNamed(w); }
        /// <summary>
        /// failures is non-null only during this call, so RunNetsh records refusals only while
        /// rules are being added. All refused commands are reported together in one problem note.
        /// </summary>
        private static void ApplyRules() { failures = new List<string>(); try { AddModeRules(); } finally { var v = failures; failures = null; if (v.Count > 0) ProblemReporter.SaveProblemNote("underattack", "Under Attack mode: Windows refused " + v.Count + " firewall rule(s)", "Applying Under Attack mode (netsh advfirewall) failed for:\r\n\r\n" + string.Join("\r\n\r\n", v.ToArray()) + "\r\n\r\nPorts: " + Ports + ", block tools: " + BlockTools, null, false); } }
        /// <summary>
        /// Existing mode rules are removed first, so the new set matches the current settings. The
        /// inbound TCP block lists the sorted ports for every remote address outside the kept
        /// ranges, and no inbound rule is added when no port parses. Outbound blocks are added only
        /// for tools that exist on disk, and paths under SysWOW64 are labelled 32-bit.
        /// </summary>
        private static void AddModeRules() { RemoveModeRules(); var v = BuildRemoteIpList(); var w = ProtectionSettings.ParsePortList(Ports); if (w.Count > 0) { RunNetsh("advfirewall firewall add rule name=\"Quametix Under Attack - admin ports (TCP)\" dir=in action=block protocol=tcp localport=" + string.Join(",", w.OrderBy(v_ => v_).Select(v_ => v_.ToString()).ToArray()) + " remoteip=" + v + " enable=yes profile=any description=\"Quametix Under Attack mode: admin ports closed to the internet (removed automatically when the mode ends)\""); if (w.Contains(3389)) RunNetsh("advfirewall firewall add rule name=\"Quametix Under Attack - admin ports (UDP)\" dir=in action=block protocol=udp localport=3389 remoteip=" + v + " enable=yes profile=any description=\"Quametix Under Attack mode: RDP over UDP closed to the internet\""); } if (BlockTools) { var x = Environment.GetFolderPath(Environment.SpecialFolder.Windows); foreach (var y in BlockedTools) { var z = Path.Combine(x, y); if (!File.Exists(z)) continue; RunNetsh("advfirewall firewall add rule name=\"Quametix Under Attack - " + Path.GetFileName(z) + " to the internet (" + (y.StartsWith("SysWOW64") ? "32-bit" : "64-bit") + ")\" dir=out action=block program=\"" + z + "\" remoteip=" + v + " enable=yes profile=any description=\"Quametix Under Attack mode: script / download tool blocked to the internet\""); } } }
        /// <summary>
        /// The command is passed to OwnChangeTracker before it runs. The failures field is copied
        /// to a local because ApplyRules may set it to null. A nonzero exit code or a failed launch
        /// is recorded only while a list is being collected, and is otherwise ignored.
        /// </summary>
        private static void RunNetsh(string v) { OwnChangeTracker.TrackCommand(v); try { using (var w = Process.Start(new ProcessStartInfo("netsh", v) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })) { var x = w.StandardOutput.ReadToEnd(); var y = w.StandardError.ReadToEnd(); w.WaitForExit(); var z = failures; if (w.ExitCode != 0 && z != null) z.Add("netsh " + ProblemReporter.Truncate(v, 3000) + "\r\n  exit code " + w.ExitCode + ": " + (x + " " + y).Trim()); } } catch (Exception ex) { var z = failures; if (z != null) z.Add("netsh " + ProblemReporter.Truncate(v, 3000) + "\r\n  could not run: " + ProblemReporter.DescribeException(ex)); } }
        internal static string BuildRemoteIpList() { var v4 = new List<uint[]>(); var v6 = new List<byte[][]>(); Action<byte[], byte[]> addRange = (first, last) => { if (first.Length == 4) v4.Add(new[] { ToUInt(first), ToUInt(last) }); else v6.Add(new[] { first, last }); }; Action<string, bool> addEntry = (entry, widen) => { entry = (entry ?? "").Trim(); if (entry.Length == 0) return; if (widen && entry.IndexOf('/') < 0 && entry.IndexOf('-') < 0) { var range = NetworkInfo.ToBanRange(entry); if (range.IndexOf('/') > 0) entry = range; } byte[] first; byte[] last; if (ScanExceptionList.TryParseRange(entry, out first, out last)) addRange(first, last); }; foreach (var ze in new[] { "0.0.0.0/8", "10.0.0.0/8", "100.64.0.0/10", "127.0.0.0/8", "169.254.0.0/16", "172.16.0.0/12", "192.168.0.0/16", "224.0.0.0/3" }) addEntry(ze, false); foreach (var ze in (NetworkInfo.LanRuleRemoteIps ?? "").Split(',')) addEntry(ze, false); foreach (var ze in ScanExceptionList.Ranges) addRange(ze[0], ze[1]); foreach (var ze in ProtectionSettings.GetString("UnderAttackKeep", "").Split(',')) addEntry(ze, true); var merged = new List<uint[]>(); foreach (var ze in v4.OrderBy(r => r[0])) { if (merged.Count > 0 && ze[0] <= merged[merged.Count - 1][1] + 1UL) merged[merged.Count - 1][1] = Math.Max(merged[merged.Count - 1][1], ze[1]); else merged.Add(new[] { ze[0], ze[1] }); } var result = new List<string>(); ulong next = 0; foreach (var ze in merged) { if (ze[0] > next) result.Add(FormatIpv4((uint)next) + "-" + FormatIpv4(ze[0] - 1u)); next = ze[1] + 1UL; } if (next <= 0xFFFFFFFFUL) result.Add(FormatIpv4((uint)next) + "-255.255.255.255"); result.AddRange(ToCidrStrings(v6)); return string.Join(",", result.ToArray()); }
        /// <summary>
        /// The IPv6 part covers only 2000::/3 minus the given ranges, so addresses outside that
        /// prefix are never listed.
        /// </summary>
        internal static List<string> ToCidrStrings(IEnumerable<byte[][]> v) { byte[] w; byte[] x; IpRanges.GetPrefixBounds(IpRanges.ParseIpv6("2000::"), 3, out w, out x); return IpRanges.ExcludeRanges(w, x, v).Select(v2 => IpRanges.FormatRange(v2[0], v2[1])).ToList(); }
        /// <summary>
        /// Packs four bytes in big-endian order, with the first octet highest.
        /// </summary>
        private static uint ToUInt(byte[] v) { return (uint)(v[0] << 24 | v[1] << 16 | v[2] << 8 | v[3]); }
        private static string FormatIpv4(uint v) { return (v >> 24) + "." + ((v >> 16) & 255) + "." + ((v >> 8) & 255) + "." + (v & 255); }
        /// <summary>
        /// Empty, private and allowed addresses are ignored. Each failure is stored with its ban
        /// range, so addresses in the same range count once, together with the user name in lower
        /// case. Entries older than 10 minutes are pruned on every call, and recording goes on even
        /// when automatic mode is off. The mode engages at 20 distinct ranges, or when one user
        /// name is tried from 10 distinct ranges. Engage runs after the lock is released.
        /// </summary>
        public static void RecordFailure(string v, string w) { if (string.IsNullOrEmpty(v) || NetworkInfo.IsPrivateAddress(v) || ScanExceptionList.IsAddressAllowed(v)) return; string x = null; var now = DateTime.UtcNow; lock (attemptLock) { attempts.Add(new KeyValuePair<DateTime, string[]>(now, new[] { NetworkInfo.ToBanRange(v), (w ?? "").Trim().ToLowerInvariant() })); attempts.RemoveAll(p => (now - p.Key).TotalMinutes > 10); if (!AutoOn || !LicenseManager.HasFeature("server") || Active) return; var y = attempts.Select(p => p.Value[0]).Distinct().Count(); var z = attempts.Where(p => p.Value[1].Length > 0).GroupBy(p => p.Value[1]).Select(g => new Item<string, int>(g.Key, g.Select(p => p.Value[0]).Distinct().Count())).OrderByDescending(i => i.Note).FirstOrDefault(); if (y >= 20) x = "automatic: failed logins from " + y + " different internet addresses within 10 minutes (password spraying)"; else if (z != null && z.Note >= 10) x = "automatic: user '" + z.Name + "' attacked from " + z.Note + " different addresses within 10 minutes"; } if (x != null) Engage(TimeSpan.FromHours(AutoHours), x, null, BlockTools); }
        /// <summary>
        /// Does nothing unless automatic mode and the server feature are enabled and the mode is
        /// not already on.
        /// </summary>
        public static void EngageAutomatic(string v) { if (AutoOn && LicenseManager.HasFeature("server") && !Active) Engage(TimeSpan.FromHours(AutoHours), "automatic: " + v, null, BlockTools); }
        /// <summary>
        /// Reads the current session's client address as a 4-byte family value followed by 20
        /// bytes. Family 2 gives bytes 2-5 as a dotted address. Family 23 tries 16 bytes from
        /// offset 2 and then from offset 0, and prefers a result whose top three bits are 001 or
        /// that is IPv4, falling back to the first non-empty one. The buffer is freed in finally,
        /// and any error returns null.
        /// </summary>
        public static string GetLocalAddress() { try { IntPtr v; int w; if (!WTSQuerySessionInformation(IntPtr.Zero, -1, 14, out v, out w) || v == IntPtr.Zero) return null; try { int x = System.Runtime.InteropServices.Marshal.ReadInt32(v); var y = new byte[20]; System.Runtime.InteropServices.Marshal.Copy(v + 4, y, 0, 20); if (x == 2) { var z = y[2] + "." + y[3] + "." + y[4] + "." + y[5]; return z == "0.0.0.0" ? null : z; } if (x != 23) return null; string aa = null; foreach (var ab in new[] { 2, 0 }) { var ac = new byte[16]; Array.Copy(y, ab, ac, 0, 16); var z = NetworkInfo.CanonicalAddress((new IPAddress(ac)).ToString()); if (z == null || z == "::" || z == "0.0.0.0") continue; if ((ac[0] & 0xE0) == 0x20 || z.IndexOf(':') < 0) return z; if (aa == null) aa = z; } return aa; } finally { WTSFreeMemory(v); } } catch { return null; } }
        /// <summary>
        /// Paths are relative to the Windows folder, and missing files are skipped when rules are
        /// built.
        /// </summary>
        private static readonly string[] BlockedTools = new[] { @"System32\WindowsPowerShell\v1.0\powershell.exe", @"SysWOW64\WindowsPowerShell\v1.0\powershell.exe", @"System32\WindowsPowerShell\v1.0\powershell_ise.exe", @"System32\mshta.exe", @"SysWOW64\mshta.exe", @"System32\certutil.exe", @"SysWOW64\certutil.exe", @"System32\bitsadmin.exe", @"SysWOW64\bitsadmin.exe", @"System32\curl.exe", @"SysWOW64\curl.exe", @"System32\wscript.exe", @"System32\cscript.exe", @"System32\regsvr32.exe", @"SysWOW64\regsvr32.exe", @"System32\ftp.exe", @"System32\tftp.exe" };
        public const string ModeTitle = "Quametix Under Attack";
        /// <summary>
        /// Used when UnderAttackPorts is unset.
        /// </summary>
        public const string DefaultPorts = "22,23,135,139,445,1433,1434,3306,3389,5432,5900,5901,5902,5985,5986";
        public const int DefaultHours = 4, DistinctAddressLimit = 20, PerUserAddressLimit = 10;
        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked.
        /// </summary>
        private static int busy;
        /// <summary>
        /// Non-null only while ApplyRules runs.
        /// </summary>
        private static List<string> failures;
        /// <summary>
        /// Null until the first Tick, "" when nothing is applied, and "?" for rules found but not
        /// yet reconciled.
        /// </summary>
        private static string appliedState;
        private static Timer timer;
        private static Action<string> log = v => { };
        private static readonly object attemptLock = new object();
        /// <summary>
        /// Each entry holds a UTC time and {ban range, lower-case user}, and is read or changed
        /// only under attemptLock.
        /// </summary>
        private static readonly List<KeyValuePair<DateTime, string[]>> attempts = new List<KeyValuePair<DateTime, string[]>>();
    }
}
