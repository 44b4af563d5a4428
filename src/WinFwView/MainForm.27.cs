/*
 * Helpers for the main form that render simple markdown into a RichTextBox and maintain firewall
 * rules through a firewall helper or by running netsh. They also probe the machine (domain
 * membership, server edition, folder permissions, missing files), collect security findings, and
 * show a modal progress dialog while a scan runs. Every rule change goes through RunNetsh2, which
 * records the command with OwnChangeTracker before starting netsh. Rule-restriction failures are
 * gathered in the shared _fixErrors list under its lock. Recent log lines are read from _recentLog
 * only as a copy taken under _recentLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinFwView
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Renders a small markdown subset line by line: "# " and "## " headings, "- " bullets,
        /// blank lines and inline bold or code runs. The font and colour set on the selection
        /// before each AppendText are what the appended text takes on.
        /// </summary>
        private static void RenderMarkdown(RichTextBox b, string t)
        {
            // acc is used for top headings and bullet markers, ok for second-level headings, bd
            // for plain and bold runs, and gn for code runs.
            System.Drawing.Color acc = System.Drawing.Color.FromArgb(0x1F,0x5F,0xB8);
            System.Drawing.Color ok = System.Drawing.Color.FromArgb(0x17,0x4A,0x8F);
            System.Drawing.Color bd = System.Drawing.Color.FromArgb(0x26, 0x31, 0x41), gn = System.Drawing.Color.FromArgb(0x0B, 0x1B, 0x2B);
            var body = new System.Drawing.Font("Segoe UI", 9.75f);
            b.Clear();
            // Carriage returns are removed first, so CRLF and LF input split into the same lines.
            foreach (string line in t.Replace("\r", "").Split('\n'))
            {
                // "# " is tested before "## ", but a "## " line never matches it because its
                // second character is '#'. A line holding only spaces counts as blank.
                if (line.StartsWith("# ")) { b.SelectionFont = new System.Drawing.Font("Segoe UI", 15f, System.Drawing.FontStyle.Bold); b.SelectionColor = acc; b.AppendText(line.Substring(2) + "\n"); }
                else if (line.StartsWith("## ")) { b.AppendText("\n"); b.SelectionFont = new System.Drawing.Font("Segoe UI", 11.5f, System.Drawing.FontStyle.Bold); b.SelectionColor = ok; b.AppendText(line.Substring(3) + "\n"); }
                else if (line.StartsWith("- ")) { b.SelectionFont = body; b.SelectionColor = acc; b.AppendText("   •  "); AppendFormattedText(b, line.Substring(2), body, bd, gn); b.AppendText("\n"); }
                else if (line.Trim().Length == 0) b.AppendText("\n");
                else { AppendFormattedText(b, line, body, bd, gn); b.AppendText("\n"); }
            }
            // Moves the caret to the start so the box shows the top of the text instead of its
            // end.
            b.Select(0, 0); b.ScrollToCaret();
        }

        /// <summary>
        /// Scans s left to right and appends runs: text between a "**" pair in bold, text between
        /// backticks in Consolas, everything else in the body font. For "use `netsh` **now**" the
        /// runs are "use ", "netsh" (code), " " and "now" (bold).
        /// </summary>
        private static void AppendFormattedText(RichTextBox b, string s, System.Drawing.Font body, System.Drawing.Color bd, System.Drawing.Color gn)
        {
            int i = 0;
            while (i < s.Length)
            {
                // IndexOf returns -1 when no closing "**" exists; any match lies past i, so e > 0
                // only tests for a match. An unclosed marker falls through to plain text.
                if (i + 1 < s.Length && s[i] == '*' && s[i+1] == '*') { int e = s.IndexOf("**", i + 2); if (e > 0) { b.SelectionFont = new System.Drawing.Font(body, System.Drawing.FontStyle.Bold); b.SelectionColor = bd; b.AppendText(s.Substring(i+2, e-i-2)); i = e+2; continue; } }
                if (s[i] == '`') { int e = s.IndexOf('`', i+1); if (e > 0) { b.SelectionFont = new System.Drawing.Font("Consolas", body.Size); b.SelectionColor = gn; b.AppendText(s.Substring(i+1, e-i-1)); i = e+1; continue; } }
                // Plain text runs up to the next backtick or "**", whichever comes first.
                int en = i; while (en < s.Length && s[en] != '`' && !(s[en]=='*' && en+1 < s.Length && s[en+1]=='*')) en++;
                // When the plain run would be empty, i sits on an unmatched marker. One character
                // is emitted so the loop advances. "a **b" therefore comes out literally as "a
                // **b".
                if (en == i) en++;
                b.SelectionFont = body; b.SelectionColor = bd; b.AppendText(s.Substring(i, en-i));
                i = en;
            }
        }

        // narrow a rule to the given remote addresses; failures are collected for the fix report
        private void RestrictFirewallRule(string ruleName, string remoteIps)
        {
            string error;
            // The helper update is tried first. When it changes nothing, the rule is accepted if
            // it already has a remote address other than "Any"; otherwise netsh is used as a
            // fallback.
            int updated = global::Firewall.FirewallHelper.UpdateRemoteAddresses(ruleName, remoteIps, out error);
            if (updated > 0) return;
            if (global::Firewall.FirewallHelper.FindRule(ruleName) != null && global::Firewall.FirewallHelper.FindRule(ruleName).RemoteIp != "Any") return;
            // Whitespace and double quotes are stripped from the address list, and quotes in the
            // rule name become apostrophes, so neither can break the quoted netsh argument.
            string safeRemote = Regex.Replace(remoteIps ?? "", "[\\s\"]", "");
            RunNetsh2("advfirewall firewall set rule name=\"" + (ruleName ?? "").Replace("\"", "'") + "\" new remoteip=" + safeRemote);
            FwRule rule = global::Firewall.FirewallHelper.FindRule(ruleName);
            // The rule is re-read after netsh. A missing rule or one still open to "Any" is
            // recorded, with the error from the first attempt when there was one.
            if (rule == null || rule.RemoteIp == "Any")
            {
                lock (_fixErrors)
                {
                    _fixErrors.Add("\"" + ruleName + "\": could not be restricted" + (error != null ? " (" + error + ")" : ""));
                }
            }
        }

        private static bool IsSmbBlockInPlace()
        {
            FwRule tcp = global::Firewall.FirewallHelper.FindRule("Quametix Block SMB-NetBIOS from internet (TCP)");
            FwRule udp = global::Firewall.FirewallHelper.FindRule("Quametix Block SMB-NetBIOS from internet (UDP)");
            // Both rules must exist and be enabled. The port test is a substring check for "135"
            // on each rule's LocalPort text.
            return tcp != null && udp != null && tcp.Enabled == "Yes" && udp.Enabled == "Yes"
                && (tcp.LocalPort ?? "").Contains("135") && (udp.LocalPort ?? "").Contains("135");
        }

        private static void AddSmbBlockRules()
        {
            string[] names = { "Quametix Block SMB-NetBIOS from internet (TCP)", "Quametix Block SMB-NetBIOS from internet (UDP)" };
            // netsh allows several rules with the same name, so the old pair is deleted first and
            // re-running this never stacks duplicates.
            foreach (string name in names) RunNetsh2("advfirewall firewall delete rule name=\"" + name + "\"");
            // TCP covers 135, 139 and 445 and UDP covers 135, 137 and 138, each blocked inbound
            // from the listed remote ranges on every profile.
            RunNetsh2("advfirewall firewall add rule name=\"Quametix Block SMB-NetBIOS from internet (TCP)\" dir=in action=block protocol=tcp localport=135,139,445 remoteip=1.0.0.0-9.255.255.255,11.0.0.0-126.255.255.255,128.0.0.0-169.253.255.255,169.255.0.0-172.15.255.255,172.32.0.0-192.167.255.255,192.169.0.0-223.255.255.255,2000::/3 profile=any enable=yes description=\"Quametix: RPC/NetBIOS/SMB (135, 137-139, 445) blocked from public internet addresses (LAN/VPN unaffected)\"");
            RunNetsh2("advfirewall firewall add rule name=\"Quametix Block SMB-NetBIOS from internet (UDP)\" dir=in action=block protocol=udp localport=135,137,138 remoteip=1.0.0.0-9.255.255.255,11.0.0.0-126.255.255.255,128.0.0.0-169.253.255.255,169.255.0.0-172.15.255.255,172.32.0.0-192.167.255.255,192.169.0.0-223.255.255.255,2000::/3 profile=any enable=yes description=\"Quametix: RPC/NetBIOS/SMB (135, 137-139, 445) blocked from public internet addresses (LAN/VPN unaffected)\"");
        }

        // cached for ten minutes; the lookup runs on a background thread and is given up after 8 seconds
        private static string GetCachedPublicIp()
        {
            DomainControllerReader reader = new DomainControllerReader();
            // AppDataFolder and LastUpdateCheck act as the cache value and its timestamp. A null
            // cache or one older than ten minutes triggers a new read.
            if (AppDataFolder != null && (DateTime.UtcNow - LastUpdateCheck).TotalMinutes < 10d) return AppDataFolder;
            reader.DomainControllerIps = "";
            System.Threading.Thread worker = new System.Threading.Thread(reader.ReadAddresses);
            worker.IsBackground = true;
            worker.Start();
            // Join waits at most 8 seconds and does not stop the thread. Whatever
            // DomainControllerIps holds at that moment, even "", is cached and returned.
            worker.Join(8000);
            AppDataFolder = reader.DomainControllerIps;
            LastUpdateCheck = DateTime.UtcNow;
            return reader.DomainControllerIps;
        }

        private static string FindDomainControllerGroup()
        {
            foreach (string name in IpGroups.Names)
            {
                string lower = name.ToLowerInvariant();
                // The first group name that matches wins. "Main DC" matches on " dc", but "DCs"
                // matches nothing because it has no leading space and is not exactly "dc". Returns
                // "" when no name matches.
                if (lower.Contains("domain") || lower.Contains(" dc") || lower == "dc" || lower.Contains("controller")) return IpGroups.Resolve(name);
            }
            return "";
        }

        internal static bool IsDomainJoined()
        {
            try
            {
                int status; IntPtr buf;
                // A nonzero return code, or an exception such as a failed native call, gives
                // false.
                int rc = NetGetJoinInformation(null, out buf, out status);
                // The join buffer is freed only on success, where the API allocated it.
                if (rc == 0) { if (buf != IntPtr.Zero) NetApiBufferFree(buf); return status == 3; } // NetSetupDomainName = 3
            } catch { }
            return false;
        }

        private static int GetServiceRiskLevel(string proc)
        {
            // Matching is exact and case-sensitive; any protocol not listed, including null, gets
            // level 2.
            switch (proc)
            {
                case "RDP": case "VNC": case "VNC-HTTP": case "SMB": case "Telnet":
                case "FTP": case "MS SQL": case "MySQL": case "PostgreSQL": case "Oracle":
                case "Redis": case "MongoDB": case "NFS":
                    return 3;
                default:
                    return 2;
            }
        }

        internal static bool IsServerOperatingSystem()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\ProductOptions"))
                {
                    string productType = key != null ? key.GetValue("ProductType") as string : null;
                    // Windows stores "WinNT" for workstation editions and other values such as
                    // "ServerNT" for servers. A missing key or value yields false.
                    return productType != null && !productType.Equals("WinNT", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        private static void RunProcessQuietly(string exe, string args)
        {
            try
            {
                ProcessStartInfo si = new ProcessStartInfo(exe, args);
                si.UseShellExecute = false; si.CreateNoWindow = true;
                // Waits up to 30 seconds and then returns, leaving the process running. Start
                // failures are swallowed.
                using (Process p = Process.Start(si)) p.WaitForExit(30000);
            }
            catch { }
        }

        private static string DescribeProcess(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string file = Path.GetFileName(path).ToLowerInvariant();
            string lowerPath = path.ToLowerInvariant();
            // Only the lower-cased file name is matched here. The generic fallbacks below look at
            // the whole path.
            switch (file)
            {
                case "svchost.exe":
                    return "Windows Service Host - runs many built-in Windows services. Normal.";
                case "dashost.exe":
                    return "Device Association Host - pairs Bluetooth/wireless devices. Normal Windows part.";
                case "mqsvc.exe":
                    return "Microsoft Message Queuing (MSMQ) - a Windows messaging service. Normal if installed.";
                case "spoolsv.exe":
                    return "Windows Print Spooler - handles printing. Normal Windows part.";
                case "mstsc.exe":
                    return "Remote Desktop client - the app YOU use to connect to other PCs; briefly listens for clipboard/audio. Normal.";
                case "lsass.exe":
                    return "Windows security/sign-in service. Critical Windows part.";
                case "services.exe":
                case "wininit.exe":
                case "csrss.exe":
                case "smss.exe":
                case "winlogon.exe":
                    return "Core Windows system process. Normal.";
                case "winvnc4.exe":
                case "winvnc.exe":
                case "vncserver.exe":
                    return "RealVNC server - lets others remote-control this PC. Legitimate, but must be restricted to LAN/VPN.";
                case "updater.exe":
                    return lowerPath.Contains("acronis")
                        ? "Acronis backup agent updater (peer-to-peer). Normal if you use Acronis backup."
                        : "An application updater.";
                case "aakore.exe":
                    return "Acronis Agent Core service. Normal if you use Acronis backup.";
                case "installassistservice.exe":
                    return "Wondershare installer/updater service. Legitimate (Wondershare software); can be disabled if unused.";
                case "python.exe":
                case "python312.exe":
                case "pythonw.exe":
                    return "Python runtime - runs Python programs. Legitimate if you use Python apps.";
                case "code.exe":
                    return "Visual Studio Code editor. Legitimate developer tool.";
                case "node.exe":
                    return "Node.js runtime - runs JavaScript apps. Legitimate if you use Node apps.";
            }
            // Build-output folders are checked before the Windows folder. A path such as
            // "D:\src\app\bin\Debug\app.exe" is reported as a local build.
            bool localBuild = lowerPath.Contains("\\bin\\debug\\") || lowerPath.Contains("\\bin\\release\\") || lowerPath.Contains("\\.artifacts\\")
                || lowerPath.Contains("net8.0") || lowerPath.Contains("net6.0");
            if (localBuild) return "Looks like a locally-built application (a development build). Unsigned is normal for programs you compiled yourself - only a concern if you did not build it.";
            // Only the literal "c:\windows\" prefix counts; a Windows folder on another drive
            // falls through to "Unknown program".
            if (lowerPath.StartsWith("c:\\windows\\")) return "A Windows component.";
            return "Unknown program - make sure you installed it deliberately.";
        }

        // true when the folder lies in a user profile or ordinary users may write into it
        private static bool IsWritableByUsers(string path)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                // The users root is the parent of the current profile, for example C:\Users for
                // C:\Users\<name>. Any path below it counts as writable without an ACL check.
                string usersRoot = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                if (!string.IsNullOrEmpty(usersRoot) && dir != null && dir.StartsWith(usersRoot + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                while (dir != null && !Directory.Exists(dir)) dir = Path.GetDirectoryName(dir);
                if (dir == null) return false;
                WellKnownSidType[] sidTypes = { WellKnownSidType.BuiltinUsersSid, WellKnownSidType.AuthenticatedUserSid, WellKnownSidType.WorldSid, WellKnownSidType.InteractiveSid };
                List<SecurityIdentifier> userSids = sidTypes.Select(t => GetSid(t)).ToList();
                // Explicit and inherited rules are both read. Only Allow rules granting WriteData
                // to Users, Authenticated Users, Everyone or Interactive return true; Deny rules
                // are not weighed.
                foreach (FileSystemAccessRule rule in Directory.GetAccessControl(dir).GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    if (rule.AccessControlType == AccessControlType.Allow && userSids.Contains<IdentityReference>(rule.IdentityReference)
                        && (rule.FileSystemRights & FileSystemRights.WriteData) != 0) return true;
                }
            }
            catch { }
            return false;
        }

        private List<Finding> GetFindings()
        {
            // Same as CollectFindings with no progress tracker.
            return CollectFindings(null);
        }

        // administrators get every finding; other accounts only get a summary of the admin-only ones
        private List<Finding> CollectFindings(global::App.Controls.ProgressTracker progress)
        {
            List<Finding> findings = RunSecurityChecks(progress);
            // For non-administrators the non-admin findings in rest are not returned. The result
            // is either empty or one summary finding.
            if (isAdministrator) return findings;
            List<Finding> adminOnly, rest;
            SplitFindings(findings, out adminOnly, out rest);
            if (adminOnly.Count == 0) return new List<Finding>();
            // Example: 5 admin-only findings with 2 blocked rows and 1 warning row give "2 high, 1
            // medium and 2 low / info items".
            int high = adminOnly.Count(f => IsBlockedRow(f));
            int medium = adminOnly.Count(f => IsWarningRow(f));
            List<Finding> summary = new List<Finding>();
            string title = "Security check: " + adminOnly.Count + (adminOnly.Count == 1 ? " finding" : " findings") + " for an administrator";
            string detail = "This Windows account has no administrator rights. The security check found " + high + " high, " + medium + " medium and "
                + (adminOnly.Count - high - medium) + " low / info " + (adminOnly.Count == 1 ? "item" : "items")
                + ". They concern the whole computer (firewall rules and settings), and only an administrator can change them, so the details are shown to administrators only.\n\nYou do not need to do anything yourself - Quametix keeps protecting this computer.";
            summary.Add(new Finding(0, title, detail, "Ask an administrator of this computer to open Quametix (Windows asks for administrator rights) and run Security > Run security scan."));
            return summary;
        }

        private static bool IsPathMissing(string path)
        {
            // The value uint.MaxValue is the invalid-attributes result. A readable file or folder
            // is never reported missing.
            if (File.Exists(path) || GetFileAttributes(path) != uint.MaxValue) return false;
            int error = Marshal.GetLastWin32Error();
            // Only "file not found" (2) and "path not found" (3) count as missing. Errors such as
            // access denied return false.
            return error == 2 || error == 3;
        }

        private static string GetUserFolderName(string path)
        {
            string usersRoot = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            // Returns null for null paths or paths outside the users root.
            if (string.IsNullOrEmpty(usersRoot) || path == null || !path.StartsWith(usersRoot + "\\", StringComparison.OrdinalIgnoreCase)) return null;
            string rest = path.Substring(usersRoot.Length + 1);
            int slash = rest.IndexOf('\\');
            // C:\Users\<name>\AppData\x.exe gives "<name>". A file directly in C:\Users has no
            // further backslash, so the result is null.
            return slash > 0 ? rest.Substring(0, slash) : null;
        }

        // public sources that were let in on a well-known port, grouped by port
        private Dictionary<int, HashSet<string>> CollectAttackersByPort()
        {
            var result = new Dictionary<int, HashSet<string>>();
            List<string> localCopy;
            // The log is copied under the lock so the regex work below runs without holding it.
            lock (_recentLock) { localCopy = new List<string>(_recentLog); }
            foreach (string l in localCopy)
            {
                if (l.IndexOf("Allowed incoming", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Expects "src=<address>," and later "dport=<digits>" on the same line. Lines
                // lacking either are skipped.
                var m = Regex.Match(l, @"src=([0-9A-Fa-f:.]+),.*dport=(\d+)");
                if (!m.Success) continue;
                string src = global::App.NetworkInfo.CanonicalAddress(m.Groups[1].Value);
                // Only ports that have an entry in PortNames are counted.
                int port; if (src == null || !int.TryParse(m.Groups[2].Value, out port) || !PortNames.ContainsKey(port)) continue;
                // Allowed, loopback and this machine's own addresses are dropped, so only outside
                // sources remain.
                if (IsAllowedAddress(src) || IsLoopbackAddress(src) || _localIps.Contains(src) || global::App.NetworkInfo.IsLoopbackAddress(src)) continue;
                HashSet<string> ips;
                // Each port gets one set created on first use, so an address seen many times on a
                // port appears once.
                if (!result.TryGetValue(port, out ips)) result[port] = ips = new HashSet<string>();
                ips.Add(src);
            }
            return result;
        }

        private void RenameLegacyRules()
        {
            try
            {
                // Names are collected before any change so the rule list is not modified while it
                // is enumerated; the set also removes duplicate names.
                HashSet<string> old = new HashSet<string>(StringComparer.Ordinal);
                foreach (FwRule r in FirewallRules.List()) if (!string.IsNullOrEmpty(r.Name) && r.Name.StartsWith("WinFwView ", StringComparison.Ordinal)) old.Add(r.Name);
                string name; string clean;
                foreach (string n in old)
                {
                    // legacy ban rules are deleted; everything else loses the legacy WinFwView prefix
                    name = n.Replace("\"", "'");
                    // Double quotes are replaced by apostrophes in both names so the quoted netsh
                    // arguments stay intact. Any failure ends the whole pass silently.
                    if (n.StartsWith("WinFwView Ban ", StringComparison.Ordinal)) RunNetsh2("advfirewall firewall delete rule name=\"" + name + "\"");
                    else { clean = "Quametix " + n.Substring("WinFwView ".Length); RunNetsh2("advfirewall firewall set rule name=\"" + name + "\" new name=\"" + clean.Replace("\"", "'") + "\""); }
                }
            }
            catch { }
        }

        private static void RunNetsh2(string args)
        {
            // The command is recorded before netsh starts, even if starting it later fails.
            global::Firewall.OwnChangeTracker.TrackCommand(args);
            try
            {
                ProcessStartInfo si = new ProcessStartInfo("netsh", args);
                si.UseShellExecute = false; si.CreateNoWindow = true; si.RedirectStandardOutput = true; si.RedirectStandardError = true;
                // Both redirected streams are drained before waiting, and there is no timeout.
                // Output and exit code are discarded.
                using (Process p = Process.Start(si)) { p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd(); p.WaitForExit(); }
            }
            catch { }
        }

        private static string RunNetshOutput(string args)
        {
            try
            {
                ProcessStartInfo si = new ProcessStartInfo("netsh", args);
                si.UseShellExecute = false; si.CreateNoWindow = true; si.RedirectStandardOutput = true;
                // Only standard output is captured; any exception yields "".
                using (Process p = Process.Start(si)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }
            }
            catch { return ""; }
        }

        internal static bool IsQuametixExecutable(string path)
        {
            try
            {
                string root = Path.GetDirectoryName(Application.ExecutablePath);
                string full = Path.GetFullPath(path), file = Path.GetFileName(path);
                // A relative path is resolved against the current directory. Both the folder and
                // the file name compare case-insensitively.
                return string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase)
                    && new List<string> { "Quametix.exe", "QuametixRelayer.exe", "QuametixSetup.exe" }.Contains(file, StringComparer.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        internal static string ComputeShortHash(string s)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // Input is lower-cased with the invariant culture before hashing, so "ABC" and
                // "abc" give the same value; null hashes like "".
                byte[] b = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes((s ?? "").ToLowerInvariant()));
                // Eight hex characters are the first four bytes of the SHA-256 digest, in lower
                // case.
                return BitConverter.ToString(b).Replace("-", "").Substring(0, 8).ToLowerInvariant();
            }
        }

        // true when a remote-management port is allowed inbound from any address,
        // or a sign-in from a public address was recorded in the last seven days
        private bool CopyReport(List<FwRule> rules)
        {
            // Any exception while reading rules or history makes the method return true.
            try
            {
                HashSet<int> riskyPorts = global::Firewall.ProtectionSettings.ParsePortList("22,23,135,139,445,1433,1434,3306,3389,5432,5900,5901,5902,5985,5986");
                foreach (var r in rules ?? new List<FwRule>())
                {
                    if (!string.Equals(r.Action, "Allow", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(r.Dir, "In", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(r.Enabled, "Yes", StringComparison.OrdinalIgnoreCase)) continue;
                    // Rules with a specific remote address, or those IsTtkRule accepts, are not
                    // counted as open to everyone.
                    if ((!string.IsNullOrEmpty(r.RemoteIp) && r.RemoteIp != "Any") || global::Firewall.FirewallHelper.IsTtkRule(r)) continue;
                    // Only single numeric ports are compared. Range tokens such as "3380-3390"
                    // fail to parse and are skipped.
                    foreach (string portTok in (r.LocalPort ?? "").Split(','))
                    {
                        int p; if (int.TryParse(portTok.Trim(), out p) && riskyPorts.Contains(p)) return true;
                    }
                }
                if (global::Firewall.HistoryStore.Available)
                {
                    // The cutoff is formatted with HistoryStore's own time format so the t>=?
                    // comparison matches the stored values.
                    object[] args = new object[] { global::Firewall.HistoryStore.FormatStoredTime(DateTime.Now.AddDays(-7d)) };
                    foreach (Dictionary<string, object> row in global::Firewall.HistoryStore.Query("SELECT ip FROM events WHERE kind='login' AND t>=?", args))
                    {
                        string ip = row["ip"] as string;
                        if (!string.IsNullOrEmpty(ip) && !global::App.NetworkInfo.IsPrivateAddress(ip)) return true;
                    }
                }
            }
            catch { return true; }
            return false;
        }

        private void StartScan()
        {
            RunScan(false);
        }

        private void RunScan(bool quiet)
        {
            // The closer links the dialog to the check's completion callback; CloseForm is handed
            // to BeginCheck.
            FormCloser closer = new FormCloser();
            closer.Owner = this;
            statusLabel.Text = "running security scan...";
            closer.Form = CreateScanDialog(GetCurrentRow);
            // Closing is reset before the check starts so the test below reflects only this run.
            closer.Closing = false;
            BeginCheck(true, quiet, closer.CloseForm);
            // When Closing is already true after BeginCheck returns, the dialog is never shown.
            // Otherwise ShowDialog blocks here until the dialog closes.
            if (!closer.Closing) closer.Form.ShowDialog(this);
            closer.Form.Dispose();
            // A missing scanFindings list is treated as empty before the rules hash is computed.
            List<Finding> findings = scanFindings ?? new List<Finding>();
            statusLabel.Text = ScanStatusText();
            ComputeRulesHash(findings);
        }

        private static Form CreateDefaultScanDialog()
        {
            return CreateScanDialog(null);
        }

        private static Form CreateScanDialog(Func<global::App.Controls.ProgressTracker> progressSource)
        {
            // This title also selects the scan-specific starting text in the dialog's status
            // label.
            return CreateProgressDialog(progressSource, "Security scan", "Looks for weak spots on this computer - a few seconds.");
        }

        private static Form CreateProgressDialog(Func<global::App.Controls.ProgressTracker> progressSource, string title, string subtitle)
        {
            ProgressDialogState state = new ProgressDialogState();
            state.ProgressSource = progressSource;

            Form dialog = new Form();
            dialog.Text = title;
            dialog.Width = 400;
            dialog.Height = 130;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.ControlBox = false;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.ShowInTaskbar = false;
            global::Firewall.DialogFrame frame = global::Firewall.DialogFrame.Create(dialog, "shield", dialog.Text, subtitle);

            Label status = new Label();
            status.Left = 18; status.Top = 18; status.Width = 400; status.Height = 20;
            status.AutoEllipsis = true;
            // Only the exact title "Security scan" gets the scan text; every other dialog starts
            // with "Working...".
            status.Text = title == "Security scan" ? "Scanning firewall, rules, listening ports and signatures..." : "Working...";
            state.StatusLabel = status;

            ProgressBar bar = new ProgressBar();
            bar.Left = 18; bar.Top = 46; bar.Width = 400; bar.Height = 22;
            bar.Style = ProgressBarStyle.Marquee;
            bar.MarqueeAnimationSpeed = 30;
            state.ProgressBar = bar;

            dialog.Controls.Add(state.StatusLabel);
            dialog.Controls.Add(state.ProgressBar);
            // Layout runs after the label and bar are added so the frame can arrange them.
            frame.IsBare = true;
            frame.Layout();

            // Without a progress source no timer exists, and the label and marquee stay as first
            // set.
            if (state.ProgressSource != null)
            {
                ProgressTimerHandler timerHandler = new ProgressTimerHandler();
                timerHandler.Updater = state;
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 150;
                timerHandler.Timer = timer;
                timerHandler.Timer.Tick += state.OnTick;
                // The 150 ms timer starts only once the dialog is shown and stops when it closes,
                // so OnTick never runs before the dialog is visible or after it is gone.
                dialog.Shown += timerHandler.StartTimer;
                dialog.FormClosed += timerHandler.StopTimer;
            }
            return dialog;
        }
    }
}
