/*
 * SystemProfile builds a plain-text description of the machine from registry values, file and
 * folder checks, running services and the domain name, and caches it after the first read.
 * BanStatistics keeps thread-safe counters of inbound connections, retries and bans sorted by
 * reason text. At most once an hour it sends a snapshot of those counters through
 * RelayClient.SendRequest, and it subtracts that snapshot only when the reply contains "ok".
 * DetectionSettings holds the heuristic thresholds as public fields with defaults, can copy itself
 * and can render most of them as one readable sentence. SavedState pairs a write time and a label
 * with two fixed-size byte buffers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using Firewall;

namespace App.Controls {
    // Everything known about this machine - OS, shells, modules, .NET, command-line tools
    // and which server roles are running - as plain text for writing rules and scripts.
    internal static class SystemProfile
    {
        /// <summary>
        /// Filled on the first read of Text and never cleared, so the profile shows the machine as
        /// it was at that first read for the rest of the process.
        /// </summary>
        private static string cachedText;

        /// <summary>
        /// BuildProfile always returns a string and never null, so after the first call the cached
        /// value is returned without building the profile again.
        /// </summary>
        public static string Text { get { return cachedText ?? (cachedText = BuildProfile()); } }

        /// <summary>
        /// On a 32-bit OS the Default view is used. If OpenBaseKey throws, the plain
        /// Registry.LocalMachine key is returned instead.
        /// </summary>
        private static Microsoft.Win32.RegistryKey OpenLocalMachine()
        {
            try
            {
                // Read the native view even from the 32-bit process.
                return Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                    Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Default);
            }
            catch { return Microsoft.Win32.Registry.LocalMachine; }
        }

        /// <summary>
        /// Returns null when the key or value is missing or anything throws, which lets callers
        /// chain fallbacks with ??. Non-string values come back through ToString, so a DWORD such
        /// as UBR becomes its decimal text.
        /// </summary>
        private static string ReadValue(string subKey, string valueName) {
            try {
                using (Microsoft.Win32.RegistryKey baseKey = OpenLocalMachine())
                using (Microsoft.Win32.RegistryKey key = baseKey.OpenSubKey(subKey)) {
                    object value = key == null ? null : key.GetValue(valueName);
                    return value == null ? null : value.ToString();
                }
            } catch { return null; }
        }

        // The real system directory even when this 32-bit process runs on 64-bit Windows.
        private static string Sys32 {
            // "Sysnative" is only chosen for a 32-bit process on 64-bit Windows, where it reaches
            // the native System32. A 64-bit process or a 32-bit OS uses System32 directly.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32"); }
        }

        /// <summary>
        /// Each section appends one line. Most sections have their own try so one failure does not
        /// cut the rest, but an exception outside those stops every later line and appends its
        /// message instead.
        /// </summary>
        private static string BuildProfile()
        {
            var sb = new StringBuilder();
            try
            {
                // OS.
                string product = ReadValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") ?? "Windows";   // "Windows 10 Pro" even on Windows 11
                // If the registry has no build number, the build from Environment.OSVersion is
                // used.
                string build   = ReadValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber") ?? Environment.OSVersion.Version.Build.ToString();
                // bn stays 0 when build is not numeric, which skips both the Windows 11 rename and
                // the server default for the execution policy.
                int bn; int.TryParse(build, out bn);
                // For example, build 22631 with product "Windows 10 Pro" gives "Windows 11" + "
                // Pro". Substring(10) keeps everything after "Windows 10".
                if (bn >= 22000 && product.StartsWith("Windows 10")) product = "Windows 11" + product.Substring(10);
                string display = ReadValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion")
                              ?? ReadValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId")
                              ?? ReadValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion") ?? "";
                string ubr = ReadValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
                string type = ReadValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType") ?? ""; // Client | Server | Server Core
                // The line is the product, the display version if any, the build with ".UBR" only
                // when UBR exists, the installation type if non-empty, and the bitness.
                sb.AppendLine("Windows: " + product + (display.Length > 0 ? " " + display : "") + ", build " + build + (ubr != null ? "." + ubr : "") + (type.Length > 0 ? ", " + type : "") + ", " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"));

                // Human language. Command output (netsh, ipconfig, netstat, raw auditpol)
                // follows the OS display language, NOT the shell's language and not English.
                sb.AppendLine("Language: Windows display language " + System.Globalization.CultureInfo.InstalledUICulture.Name
                    + ", regional format " + System.Globalization.CultureInfo.CurrentCulture.Name
                    + " (command output such as netsh / ipconfig / auditpol text is in this language - do not parse it by English words)");

                // Shells. Windows PowerShell 5.1 ships with the OS; PowerShell 7 is installed separately.
                var shells = new List<string>();
                string pwsh51 = ReadValue(@"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine", "PowerShellVersion");
                string pwsh7 = ReadValue(@"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine", "PowerShellVersion");
                // When both engine keys exist, the version from key 3 wins, so at most one Windows
                // PowerShell entry is listed.
                if (pwsh7 != null) shells.Add("Windows PowerShell " + pwsh7 + " (powershell.exe)");
                else if (pwsh51 != null) shells.Add("Windows PowerShell " + pwsh51 + " (powershell.exe)");
                try {
                    foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetEnvironmentVariable("ProgramW6432") ?? "" }.Distinct()) {
                        string dir = Path.Combine(root, "PowerShell");
                        if (root.Length == 0 || !Directory.Exists(dir)) continue;
                        foreach (string d in Directory.GetDirectories(dir)) {
                            string exe = Path.Combine(d, "pwsh.exe");
                            if (!File.Exists(exe)) continue;
                            var vi = FileVersionInfo.GetVersionInfo(exe); // ProductVersion includes the commit suffix
                            // Only the text before the first space is kept. When ProductVersion is
                            // null, the folder name is used as the version.
                            shells.Add("PowerShell " + (vi.ProductVersion ?? Path.GetFileName(d)).Split(' ')[0] + " (pwsh.exe)");
                        }
                    }
                } catch { }
                // Distinct removes the same pwsh entry if it was found twice.
                sb.AppendLine("PowerShell: " + (shells.Count > 0 ? string.Join(", ", shells.Distinct().ToArray()) : "not found"));

                // Execution policy - the one that most often silently prevents script files
                // from running (Restricted is the desktop default).
                string ep = ReadValue(@"SOFTWARE\Policies\Microsoft\Windows\PowerShell", "ExecutionPolicy")
                         ?? ReadValue(@"SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell", "ExecutionPolicy")
                         ?? ((type.StartsWith("Server") && bn >= 9200) ? "RemoteSigned (default)" : "Restricted (default - .ps1 files do not run; use pasted commands or -ExecutionPolicy Bypass for one run)");
                // The policy key is checked before the machine ShellIds key. Without either, the
                // default is guessed: an installation type starting with "Server" and build 9200
                // or higher gives RemoteSigned, and everything else gives Restricted.
                sb.AppendLine("Execution policy (machine): " + ep);

                // Which PowerShell modules are actually on disk.
                string winModules = Path.Combine(Sys32, @"WindowsPowerShell\v1.0\Modules");
                // Only folders under the Windows module directory are checked, so modules
                // installed anywhere else are not reported.
                string[] mods = { "NetSecurity", "NetTCPIP", "NetAdapter", "Defender", "ConfigDefender", "ActiveDirectory", "GroupPolicy",
                                  "DnsServer", "DhcpServer", "RemoteAccess", "Hyper-V", "WebAdministration", "IISAdministration",
                                  "ScheduledTasks", "SmbShare", "Storage", "BitLocker", "PKI", "NetworkConnectivityStatus" };
                var present = new List<string>();
                // An exception ends the loop but keeps the modules already found.
                try { foreach (string m in mods) if (Directory.Exists(Path.Combine(winModules, m))) present.Add(m); } catch { }
                sb.AppendLine("PowerShell modules present: " + (present.Count > 0 ? string.Join(", ", present.ToArray()) : "none of the usual ones")
                    + (present.Contains("NetSecurity") ? "" : "  -> NO NetSecurity: Get-NetFirewallRule etc. do NOT exist here; use netsh advfirewall"));

                // .NET Framework version from the release number.
                int rel; string netfx = int.TryParse(ReadValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release") ?? "", out rel)
                    ? (rel >= 533320 ? "4.8.1" : rel >= 528040 ? "4.8" : rel >= 461808 ? "4.7.2" : rel >= 461308 ? "4.7.1" : rel >= 460798 ? "4.7" : rel >= 394802 ? "4.6.2" : rel >= 394254 ? "4.6.1" : rel >= 393295 ? "4.6" : rel >= 379893 ? "4.5.2" : rel >= 378675 ? "4.5.1" : "4.5")
                    : (ReadValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Version") ?? "?");
                // Release is compared from the highest threshold down and the first one met wins.
                // For example, 528040 gives "4.8", and any number below 378675 gives "4.5". A
                // missing or non-numeric Release falls back to the Version value, or "?" if that
                // is missing too.
                sb.AppendLine(".NET Framework: " + netfx);

                // The usual command-line tools (missing on Server Core / LTSC / locked-down images).
                var found = new List<string>();
                // Adds the name only when the file exists. Exceptions are swallowed so one bad
                // path does not stop the other checks, and the list keeps the call order.
                Action<string, string> tool = (name, path) => { try { if (File.Exists(path)) found.Add(name); } catch { } };
                tool("curl.exe", Path.Combine(Sys32, "curl.exe"));
                tool("ssh.exe (OpenSSH client)", Path.Combine(Sys32, "OpenSSH", "ssh.exe"));
                tool("wsl.exe", Path.Combine(Sys32, "wsl.exe"));
                // winget is looked up in the LocalApplicationData folder of the account running
                // this process, so the result depends on that account.
                tool("winget", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe"));
                tool("tar.exe", Path.Combine(Sys32, "tar.exe"));
                tool("pktmon.exe", Path.Combine(Sys32, "pktmon.exe"));
                sb.AppendLine("Command-line tools: " + (found.Count > 0 ? string.Join(", ", found.ToArray()) : "only the classic ones (netsh, sc, ipconfig, ...)")
                    + (found.Contains("curl.exe") ? "" : "  -> no curl.exe: use Invoke-WebRequest"));

                // Server roles and server software actually running right now.
                var roles = new List<string>();
                // ProductType "LanmanNt" is what marks a domain controller here. Other values add
                // nothing.
                if (ReadValue(@"SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType") == "LanmanNt") roles.Add("Active Directory domain controller");
                var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Service names are matched case-insensitively and each ServiceController is
                // disposed. If enumeration fails, the set stays empty and no service-based role is
                // listed.
                try { foreach (ServiceController sc in ServiceController.GetServices()) using (sc) { if (sc.Status == ServiceControllerStatus.Running) running.Add(sc.ServiceName); } } catch { }
                // Adds the label only when that exact service name is running.
                Action<string, string> svc = (name, label) => { if (running.Contains(name)) roles.Add(label); };
                svc("DNS", "DNS server"); svc("DHCPServer", "DHCP server"); svc("RemoteAccess", "Routing and Remote Access (RRAS / VPN server)"); svc("IAS", "NPS (RADIUS)");
                svc("W3SVC", "IIS web server"); svc("vmms", "Hyper-V host"); svc("MSSQLSERVER", "SQL Server");
                svc("hMailServer", "hMailServer"); svc("sshd", "OpenSSH server"); svc("MSExchangeIS", "Exchange"); svc("CertSvc", "Certificate Authority");
                // Named SQL instances run as "MSSQL$" plus the instance name, so Substring(6)
                // drops that prefix. For example, "MSSQL$SQLEXPRESS" gives "SQL Server instance
                // SQLEXPRESS".
                foreach (string s in running) if (s.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase)) roles.Add("SQL Server instance " + s.Substring(6));
                // The DWORD arrives as the text "0" through ReadValue. A missing value adds
                // nothing.
                if (ReadValue(@"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections") == "0") roles.Add("Remote Desktop allowed");
                // Has its own try, so a failure here only drops this line. It is printed before
                // the roles line.
                try { sb.AppendLine("Security software: " + WinFwView.SecurityProducts.Line()); } catch { }
                sb.AppendLine("Roles / server software: " + (roles.Count > 0 ? string.Join(", ", roles.Distinct().ToArray()) : "none of the usual server roles"));

                // A null or empty domain name is reported as a workgroup.
                string domain = null; try { domain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName; } catch { }
                sb.AppendLine("Domain: " + (string.IsNullOrEmpty(domain) ? "not domain-joined (workgroup)" : domain));
            }
            catch (Exception ex) { sb.AppendLine("(system profile incomplete: " + ex.Message + ")"); }
            // TrimEnd removes the final line break left by AppendLine.
            return sb.ToString().TrimEnd();
        }
    }

    // Usage statistics - one message per hour at most, with counts of inbound connections,
    // retries and bans by kind. Counters are only reduced by what was sent once the server
    // confirms, so nothing counted while offline gets lost. IP addresses never leave this computer.
    internal static class BanStatistics
    {
        /// <summary>
        /// Stored inverted as "StatsOff", so the default of 0 means statistics are enabled.
        /// </summary>
        public static bool Enabled {
            get { return ProtectionSettings.GetInt("StatsOff", 0) == 0; }
            set { ProtectionSettings.SetInt("StatsOff", value ? 0 : 1); }
        }

        /// <summary>
        /// Each counter holds what has happened since the last confirmed send. Interlocked keeps
        /// 64-bit updates atomic across threads.
        /// </summary>
        private static long inboundCount, retryCount, scanBans, loginBans, webBans, floodBans, otherBans;
        public static void RecordInbound() { Interlocked.Increment(ref inboundCount); }
        internal static long InboundPending { get { return Interlocked.Read(ref inboundCount); } }
        public static void RecordRetry() { Interlocked.Increment(ref retryCount); }
        /// <summary>
        /// Matching uses the lowercased reason and the first branch that matches wins. "trap"
        /// anywhere counts as a scan, so "Failed login trap" goes to scanBans. A null reason
        /// becomes "" and counts as other.
        /// </summary>
        public static void RecordBan(string reason) {
            string text = (reason ?? "").ToLowerInvariant();
            if (text.StartsWith("port scan") || text.StartsWith("repeated knocking") || text.Contains("trap")) Interlocked.Increment(ref scanBans);
            else if (text.StartsWith("failed login")) Interlocked.Increment(ref loginBans);
            else if (text.StartsWith("web (") || text.StartsWith("web probe")) Interlocked.Increment(ref webBans);
            else if (text.StartsWith("connection flood")) Interlocked.Increment(ref floodBans);
            else Interlocked.Increment(ref otherBans);
        }
        /// <summary>
        /// MinValue makes the first call pass the hourly check.
        /// </summary>
        private static DateTime lastSent = DateTime.MinValue;
        public static void SendStatistics(Action<string> log) {
            if ((DateTime.UtcNow - lastSent).TotalMinutes < 60) return; // at most one per hour
            // Set before the enabled and key checks and before sending, so a disabled, keyless or
            // failed attempt still blocks the next hour.
            lastSent = DateTime.UtcNow;
            if (!Enabled || LicenseManager.Key.Length == 0) return; // not set up yet / turned off -> nothing is sent; counters keep filling up
            // Snapshot of the counters. Events recorded during the request stay after the
            // subtraction: 40 sent plus 3 arriving meanwhile leaves 3.
            long pending = Interlocked.Read(ref inboundCount);
            long retries = Interlocked.Read(ref retryCount),
                 bs = Interlocked.Read(ref scanBans), bl = Interlocked.Read(ref loginBans), bw = Interlocked.Read(ref webBans), bf = Interlocked.Read(ref floodBans), bo = Interlocked.Read(ref otherBans);
            try {
                var d = RelayClient.SendRequest(new Dictionary<string, object>
                    { {"cmd","stats"}, {"inbound", pending}, {"retries", retries},
                      {"bans_scan", bs}, {"bans_login", bl}, {"bans_web", bw}, {"bans_flood", bf}, {"bans_other", bo} }, 30, false);
                // A null reply or one without "ok" subtracts nothing and logs nothing, so the
                // counts are sent again next hour.
                if (d != null && d.ContainsKey("ok")) { // subtract what was sent on success only
                    Interlocked.Add(ref inboundCount, -pending);
                    Interlocked.Add(ref retryCount, -retries);
                    Interlocked.Add(ref scanBans, -bs); Interlocked.Add(ref loginBans, -bl); Interlocked.Add(ref webBans, -bw); Interlocked.Add(ref floodBans, -bf); Interlocked.Add(ref otherBans, -bo);
                }
            } catch (Exception ex) {
                // Only a thrown exception is logged, and only when a log callback was given.
                if (log != null) log("statistics: not sent (" + ex.Message + ") - kept for the next hour");
            }
        }

    }

    /// <summary>
    /// Thresholds are public fields with defaults. Every field is a bool, int or double, so copies
    /// do not share state.
    /// </summary>
    internal sealed class DetectionSettings {
        // Detection rules for the heuristic layer.
        public bool InboundFloodEnabled = true;       // inbound flood
        public bool AttackerWaveEnabled = true;       // attacker wave (many addresses at once)
        public bool FanOutEnabled = true;             // fan-out
        public double InboundFloodRatio = 3;          // times normal, for inbound flood and attacker wave
        public int InboundFloodMinimum = 50, AttackerWaveMinimum = 30;
        /// <summary>
        /// WindowMinutes is used by both inbound flood and attacker wave, and FanOutWindowMinutes
        /// also sets the scan window in DescribeThresholds.
        /// </summary>
        public int WindowMinutes = 3, InboundBaselineMinimum = 20, AttackerWaveBaselineMinimum = 10, FanOutBaselineMinimum = 20, FanOutWindowMinutes = 5, FanOutAddressCount = 50;
        public double FanOutRatio = 5;
        public int ScanPortCount = 20, ScanAddressCount = 30, BeaconingCount = 20; // scan, beaconing
        public double BeaconingPercentTolerance = 5, BeaconingSecondsTolerance = 2; // beaconing
        public int ScanBaselineCount = 10, DefaultTimeoutSeconds = 7200;
        public double SuddenTrafficRatio = 10; // sudden traffic: both directions
        public int SuddenTrafficMinimum = 100;
        public int NewListenPortCount = 5, NewListenPortWindowMinutes = 10; // new listener
        public double LockdownMultiplier = 2;
        public int LockdownQuarantineCount = 2, LockdownWindowMinutes = 15, LockdownHours = 2; // outbound lockdown
        public int ReportIntervalHours = 4, LearningDays = 7, BaselineDays = 14; // report interval, learning period, baseline horizon
        public int MaxTrackedEntries = 500;
        /// <summary>
        /// The text covers the fields it names. ScanBaselineCount, DefaultTimeoutSeconds,
        /// LockdownMultiplier, ReportIntervalHours and MaxTrackedEntries do not appear in it.
        /// </summary>
        public string DescribeThresholds() { // readable description
            return "inbound flood: connections >= " + FormatNumber(InboundFloodRatio) + " x normal and >= normal + " + InboundFloodMinimum + " for " + WindowMinutes + " min (normal at least " + InboundBaselineMinimum + "); attacker wave: addresses >= "
                 + FormatNumber(InboundFloodRatio) + " x normal and >= normal + " + AttackerWaveMinimum + " for " + WindowMinutes + " min (normal at least " + AttackerWaveBaselineMinimum + "); fan-out: one program >= " + FanOutAddressCount + " internet addresses in " + FanOutWindowMinutes + " min and >= "
                 + FormatNumber(FanOutRatio) + " x its normal (at least " + FanOutBaselineMinimum + "); scan: >= " + ScanPortCount + " ports of one address, or one port (not 80/443) on >= " + ScanAddressCount + " addresses, in " + FanOutWindowMinutes + " min; port 25 from a program that is not a mail server; beaconing: >= " + BeaconingCount
                 + " near-identical intervals (+-" + FormatNumber(BeaconingPercentTolerance) + " % or +-" + FormatNumber(BeaconingSecondsTolerance) + " s); sudden traffic: >= " + FormatNumber(SuddenTrafficRatio) + " x normal connections, at least " + SuddenTrafficMinimum + "; new listening ports: >= " + NewListenPortCount + " in " + NewListenPortWindowMinutes
                 + " min; outbound lockdown: " + LockdownQuarantineCount + " quarantines within " + LockdownWindowMinutes + " min, for " + LockdownHours + " h; learning " + LearningDays + " days, baseline = 95th percentile per hour of the week over " + BaselineDays + " days";
        }
        /// <summary>
        /// A shallow copy is enough because every field is a value type, so changing the copy
        /// leaves the original unchanged.
        /// </summary>
        public DetectionSettings CloneSettings() { return (DetectionSettings)MemberwiseClone(); }
        /// <summary>
        /// Uses up to two decimals, drops trailing zeros and always uses a dot: 3 gives "3", 2.5
        /// gives "2.5", 1.234 gives "1.23".
        /// </summary>
        public static string FormatNumber(double value) { return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
    }
    /// <summary>
    /// Label starts empty rather than null. LastWriteTicks starts at 0.
    /// </summary>
    internal sealed class SavedState {
        public long LastWriteTicks;
        public string Label = "";
        /// <summary>
        /// readonly fixes only the array reference, so the 336 bytes of each buffer can still be
        /// written in place.
        /// </summary>
        public readonly byte[] SealedBuffer = new byte[168 * 2];
        public readonly byte[] ScratchBuffer = new byte[168 * 2];
    }
}
