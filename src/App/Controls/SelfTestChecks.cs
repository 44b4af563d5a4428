/*
 * Runs a fixed series of live checks against the Windows firewall, audit policy, event logs,
 * network profiles, services, sockets and remote access, plus a few pure-logic tests, and turns
 * them into a plain-text report. Each check is a delegate passed to a local runner that times it,
 * reads a "SKIP:" or "WARN:" prefix from its returned text, and records any exception as FAIL.
 * Checks report failure only by throwing, mostly through Expect. BuildReport formats the header,
 * totals and one aligned line per result and also writes the text to a file.
 * BuildReportWithService adds the service's own run over the pipe, and ShowSelfTestWindow shows
 * that combined text and forwards failures to the problem reporter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Firewall;
using App;
using WebFilter;
using WinFwView;

namespace App.Controls
{

// The self-test: one button in the UI, or run inside the protection service.
// It touches every Windows interface Quametix relies on - firewall API, audit policy,
// Security-log reads, the Network List Manager, services, TCP tables, RRAS - and says
// exactly what it saw, so a new problem shows up as a text excerpt instead of a bug hunt.
internal static class SelfTestChecks
{
    // Runs the whole series in this process; returns the report text (and writes the file).
    public static string BuildReport(string fileSuffix = "")
    {
            List<CheckResult> results = new List<CheckResult>();
            // The runner records exactly one CheckResult per call, in call order. A null body
            // result becomes an empty PASS. The five-character prefix is cut off and the rest is
            // trimmed, so "WARN: could not be read" becomes status WARN with detail "could not be
            // read". Any exception becomes FAIL with its message as the detail.
            Action<string, string, Func<string>> check = delegate(string area, string name, Func<string> body)
            {
                Stopwatch timer = Stopwatch.StartNew();
                CheckResult result = new CheckResult { Section = area, Name = name };
                try
                {
                    string info = body() ?? "";
                    if (info.StartsWith("SKIP:")) { result.Status = "SKIP"; result.Detail = info.Substring(5).Trim(); }
                    else if (info.StartsWith("WARN:")) { result.Status = "WARN"; result.Detail = info.Substring(5).Trim(); }
                    else { result.Status = "PASS"; result.Detail = info; }
                }
                catch (Exception ex) { result.Status = "FAIL"; result.Detail = ex.Message; }
                // The time is recorded for failures too; the report line shows it only when it
                // reaches 500 ms.
                result.ElapsedMs = timer.ElapsedMilliseconds;
            
                results.Add(result);
            };
            // Read once and shared by every check; checks that write rules or need elevated reads
            // return SKIP when it is false instead of failing.
            bool admin = MainForm.IsAdministrator();

            // ---- who I am and how this Windows behaves ----
            string account = ""; try { account = System.Security.Principal.WindowsIdentity.GetCurrent().Name; } catch { }
            string osBuild = "";
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    osBuild = (key.GetValue("ProductName") as string) + " " + (key.GetValue("CSDVersion") as string ?? "") + " build " + (key.GetValue("CurrentBuildNumber") as string);
            }
            catch { }

            // ---- 1. firewall API: read rules, read state, write a rule ----
            check("Firewall", "Firewall API: read rules", delegate
            {
                // Zero rules counts as a failure, because Expect throws and the runner turns that
                // into FAIL.
                int count = FirewallHelper.GetAllRules().Count;
                Expect(count > 0, "no rules returned");
                return count + " rules";
            });
            check("Firewall", "Firewall API: profile settings", delegate
            {
                List<string> profiles = new List<string>();
                foreach (string profile in new[] { "domain", "private", "public" })
                {
                    // All three values must be readable for each of the three profiles, or the
                    // whole check fails on the first unreadable profile.
                    bool? on = FirewallHelper.GetFirewallEnabled(profile); int? inbound = FirewallHelper.GetDefaultInboundAction(profile), outbound = FirewallHelper.GetDefaultOutboundAction(profile);
                    Expect(on.HasValue && inbound.HasValue && outbound.HasValue, profile + ": could not be read");
                    // An action value of 1 is shown as allow and any other value as block, so
                    // "public on in=block out=allow" is one entry.
                    profiles.Add(profile + " " + (on.Value ? "on" : "OFF") + " in=" + ((inbound ?? 0) == 1 ? "allow" : "block") + " out=" + ((outbound ?? 0) == 1 ? "allow" : "block"));
                }
                return string.Join(", ", profiles.ToArray());
            });
            check("Firewall", "Firewall API: write + delete a rule", delegate
            {
                if (!admin) return "SKIP: needs administrator";
                const string name = "Quametix self-test (temporary)";
                // The rule has a fixed name so it can be found and removed by that name alone.
                Expect(FirewallHelper.CreateRule(name, true, "192.0.2.1", "Quametix self-test - deleted again automatically", "Quametix"), "could not create the rule");
                FwRule read = FirewallHelper.FindRule(name);          // exactly the same read path the app uses
                FirewallHelper.RemoveRulesNamed(name);                // deleted before the checks, so a failed check leaves nothing behind
                Expect(read != null, "the rule was not found after creating it");
                Expect((read.RemoteIp ?? "").Contains("192.0.2.1"), "remote address read back as '" + read.RemoteIp + "'");
                // Deletion is confirmed through the same lookup: after the rules with that name
                // are removed, nothing may be found.
                Expect(FirewallHelper.FindRule(name) == null, "the rule could not be deleted");
                return "created, read back, deleted";
            });
            check("Firewall", "Other security software", CheckOtherSecurityProducts);

            // ---- 2. audit policy ----
            check("Security log", "Audit policy readable (by GUID)", delegate
            {
                // Null means the policy could not be read. That is a warning for an administrator
                // and a skip otherwise, since only an elevated process can read it.
                bool? on = FirewallLog.AuditEnabled();
                if (!on.HasValue) return admin ? "WARN: could not be read" : "SKIP: needs administrator";
                return on.Value ? "connection auditing ON" : "WARN: connection auditing is OFF (Quametix switches it on when it starts as administrator)";
            });
            check("Security log", "All needed audit settings on", delegate
            {
                // Null means unreadable and gets the same WARN-or-SKIP choice; an empty list means
                // every needed setting is on.
                List<string> missing = FirewallLog.AuditMissing();
                if (missing == null) return admin ? "WARN: could not be read" : "SKIP: needs administrator";
                return missing.Count == 0 ? "connection, packet drop, IPsec, logon/Kerberos/NPS failures" : "WARN: OFF: " + string.Join(", ", missing.ToArray()) + " (the protection service switches them on within 15 min; if they stay off, a group policy enforces it)";
            });

            // ---- 3. Security event log reading (wevtapi.dll) ----
            check("Security log", "Size and retention", CheckSecurityLogSize);
            check("Security log", "Read newest record", delegate
            {
                // With ReverseDirection, the first ReadEvent returns the newest record, not the
                // oldest.
                using (EventLogReader r = new EventLogReader(new EventLogQuery("Security", PathType.LogName) { ReverseDirection = true }))
                using (EventRecord rec = r.ReadEvent())
                {
                    Expect(rec != null, "the Security log is empty or not readable");
                    return "record " + rec.RecordId + " from " + (rec.TimeCreated.HasValue ? rec.TimeCreated.Value.ToString("yyyy-MM-dd HH:mm") : "?");
                }
            });
            check("Security log", "Parse firewall events (5156/5157/5152)", delegate
            {
                FirewallLog parser = new FirewallLog();
                int seen = 0, parsed = 0; FwEvent sample = null;
                // The scan runs newest first and stops after 20000 records, after 20 parsed
                // events, or at the end of the log. Events that ToFwEvent returns as null are only
                // counted as seen. Any parsed event with an unknown action, direction or missing
                // address fails the whole check. With 5 seen and 0 parsed the check fails; with 0
                // seen it is skipped.
                using (EventLogReader r = new EventLogReader(new EventLogQuery("Security", PathType.LogName) { ReverseDirection = true }))
                    for (int i = 0; i < 20000 && parsed < 20; i++)
                    {
                        using (EventRecord rec = r.ReadEvent())
                        {
                            if (rec == null) break;
                            if (rec.Id != 5156 && rec.Id != 5157 && rec.Id != 5152) continue;
                            seen++;
                            FwEvent ev = parser.ToFwEvent(rec);
                            if (ev == null) continue;
                            Expect(ev.Action == "Allowed" || ev.Action == "Blocked" || ev.Action == "Dropped", "action not understood: '" + ev.Action + "'");
                            Expect(ev.Direction == "Inbound" || ev.Direction == "Outbound", "direction not understood: '" + ev.Direction + "' (translated text?)");
                            Expect(!string.IsNullOrEmpty(ev.SrcIp) && !string.IsNullOrEmpty(ev.DstIp), "addresses missing");
                            parsed++; sample = ev;
                        }
                    }
                if (seen == 0) return "SKIP: no firewall events in the newest 20000 records (auditing just switched on?)";
                Expect(parsed > 0, "none of " + seen + " firewall events could be parsed");
                return parsed + " parsed, e.g. " + sample.Action + " " + sample.Direction + " " + sample.Protocol + " " + sample.SrcIp + " -> " + sample.DstIp + ":" + sample.DstPort;
            });
            check("Security log", "Event text codes (msobjs.dll)", delegate
            {
                // A result that still begins with "%%" means the insert code was not turned into
                // text.
                string failure = MessageResolver.ResolveMessage("%%14592");
                Expect(!string.IsNullOrEmpty(failure) && !failure.StartsWith("%%"), "%%14592 not resolved");
                return "%%14592 = \"" + failure + "\" (in this Windows language)";
            });
            check("Security log", "Bookmark seek speed", delegate
            {
                // The bookmark of the newest record is taken from a reverse reader. A forward,
                // filtered reader is then opened at that bookmark, and only its open and first
                // read are timed against the 3000 ms limit.
                EventBookmark start;
                using (EventLogReader r = new EventLogReader(new EventLogQuery("Security", PathType.LogName) { ReverseDirection = true }))
                using (EventRecord rec = r.ReadEvent()) start = rec.Bookmark;
                Stopwatch timer = Stopwatch.StartNew();
                using (EventLogReader r = new EventLogReader(new EventLogQuery("Security", PathType.LogName, "*[System[(EventID=5156 or EventID=5157)]]"), start))
                using (EventRecord rec = r.ReadEvent()) { }
                Expect(timer.ElapsedMilliseconds < 3000, "took " + timer.ElapsedMilliseconds + " ms");
                return timer.ElapsedMilliseconds + " ms";
            });
            check("Security log", "Load and delay (Windows Event Log)", CheckEventLogLoad);

            // ---- 4. Network List Manager ----
            check("Network", "Adapter profiles (Network List Manager)", DescribeAdapterProfiles);
            check("Network", "Profile lock API (set same category)", delegate
            {
                if (!admin) return "SKIP: needs administrator";
                // FirstOrDefault on key/value pairs yields a default pair with a null Key when
                // every network is Domain, which the next line tests.
                KeyValuePair<string, string> pick = System.Linq.Enumerable.FirstOrDefault(NetworkInfo.GetNetworkProfileMap(), delegate(KeyValuePair<string, string> p) { return p.Value != "Domain"; });
                if (pick.Key == null) return "SKIP: only Domain networks (cannot be set - by design)";
                // Codes 0 and 1 are both accepted; 1 is reported in the result as having gone
                // through the network profile.
                int code = NetworkInfo.SetNetworkCategory(pick.Key, pick.Value);     // same setting back: exercises the API without changing anything
                Expect(code == 0 || code == 1, "returned 0x" + code.ToString("X8"));
                int fallback = NetworkInfo.ForceNetworkCategory(pick.Key, pick.Value); // the fallback path
                Expect(fallback == 0 || fallback == 1, "fallback (network profile) returned 0x" + fallback.ToString("X8"));
                return "ok (" + pick.Value + " set to " + pick.Value + (code == 1 ? ", via the network profile" : "") + "; fallback path ok)";
            });
            check("Network", "Routing table / LAN networks", delegate
            {
                // The remote-address text for LAN rules must not be empty; its content is shown as
                // the detail.
                string lan = NetworkInfo.LanRuleRemoteIps;
                Expect(!string.IsNullOrEmpty(lan), "empty");
                return lan;
            });

            // ---- 5. services and live connections ----
            check("System", "Services by process (services API)", delegate
            {
                Dictionary<int, List<ServiceDirectory.ServiceInfo>> services = ServiceDirectory.GetCachedServiceMap();
                Expect(services.Count > 0, "no services");
                return services.Count + " service processes";
            });
            check("System", "Connections table", delegate
            {
                List<Conn> list = Connections.List();
                Expect(list.Count > 0, "empty");
                return list.Count + " sockets";
            });
            check("System", "Exact service behind a socket (RPC 135)", CheckRpcOwner);

            // ---- 6. local logs that feed Bad computers and VPN banning ----
            foreach (string log in new[] { "Security", "System", "Application", "OpenSSH/Operational", "Microsoft-Windows-RemoteDesktopServices-RdpCoreTS/Operational" })
            {
                // Each delegate captures this per-iteration copy, so every check opens its own
                // log.
                string which = log;
                check("Failed logins", "Log available: " + which.Replace("Microsoft-Windows-", ""), delegate
                {
                    try
                    {
                        // The check opens the log and reads one record. Only a missing log is
                        // caught here; any other error reaches the runner and becomes FAIL.
                        using (EventLogReader r = new EventLogReader(new EventLogQuery(which, PathType.LogName) { ReverseDirection = true }))
                        using (EventRecord rec = r.ReadEvent()) { }
                        return "ok";
                    }
                    catch (EventLogNotFoundException) { return which.StartsWith("Security") || which == "System" || which == "Application" ? "FAILURE: missing" : "SKIP: not on this system (no OpenSSH / RDP log - fine)"; }
                });
            }
            check("Failed logins", "Event parsers (synthetic events)", delegate
            {
                // The parser self-test returns its error texts; all of them are joined into the
                // single FAIL message.
                List<string> error = LoginGuard.RunSelfTest();
                Expect(error.Count == 0, string.Join("; ", error.ToArray()));
                return "all samples ok (IPv4 + IPv6)";
            });
            check("VPN", "VPN users (Routing and Remote Access)", delegate
            {
                // Without a running remote-access service the check is skipped; GetVpnSessions
                // returns null and gives its reason through the out parameter.
                if (!RemoteAccessNative.IsRemoteAccessRunning()) return "SKIP: no VPN server (Routing and Remote Access) on this machine";
                string why;
                List<VpnSession> sessions = RemoteAccessNative.GetVpnSessions(out why);
                Expect(sessions != null, why ?? "not readable");
                return sessions.Count + " connected" + (sessions.Count > 0 ? ": " + string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(sessions, delegate(VpnSession s) { return s.User + " (" + s.Duration + (string.IsNullOrEmpty(s.VpnIp) ? "" : ", " + s.VpnIp) + ")"; }))) : "");
            });
            check("VPN", "RRAS accounting log reader", delegate
            {
                List<string> error = AccountingLog.RunSelfTest();
                Expect(error.Count == 0, string.Join("; ", error.ToArray()));
                return AccountingLog.Available ? "ok - accounting log present" : "ok (no accounting log on this machine)";
            });

            // ---- 7. pure logic: addresses, ports, protocols, dates ----
            check("Logic", "Address / range parsing", delegate
            {
                // Each input maps to its normalized form, and null means the input must be
                // rejected. For example, a /24 becomes its first-to-last range, and a reversed
                // range is put in ascending order.
                Dictionary<string, string> cases = new Dictionary<string, string>
                {
                    { "1.2.3.4", "1.2.3.4" }, { "1.2.3.0/24", "1.2.3.0-1.2.3.255" }, { "1.2.3.9-1.2.3.1", "1.2.3.1-1.2.3.9" },
                    { "10.1", null }, { "64", null }, { "2001:db8::/120", "2001:db8::-2001:db8::ff" }
                };
                foreach (var c in cases)
                {
                    string got = BanStore.Norm(c.Key);
                    Expect(got == c.Value, c.Key + " -> " + (got ?? "null") + " (expected " + (c.Value ?? "null") + ")");
                }
                return cases.Count + " cases";
            });
            check("Logic", "IPv6 (prefix keys, mapped, ranges, [v6]:port)", delegate
            {
                List<string> error = NetworkInfo.RunSelfTests();
                Expect(error.Count == 0, string.Join("; ", error.ToArray()));
                return "ok";
            });
            check("Logic", "Port lists", delegate
            {
                // The ports parsed from an empty string are sorted and joined, and must equal
                // exactly these five; the actual list is the failure message.
                string ports = string.Join(",", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(ProtectionSettings.ParsePortList(""), delegate(int p) { return p; }), delegate(int p) { return p.ToString(); })));
                Expect(ports == "23,445,6660,6661,6662", ports);
                return ports;
            });
            check("Logic", "Protocols", delegate
            {
                // Protocol numbers must map to names, and the ICMPv4 argument must map to the
                // lowercase form handed to netsh.
                Expect(IpProtocolCatalog.FormatProtocol("0") == "IP" && IpProtocolCatalog.FormatProtocol("47") == "GRE" && IpProtocolCatalog.FormatProtocol("50") == "ESP", "names wrong");
                string netsh;
                Expect(IpProtocolCatalog.ResolveProtocolArgument("ICMPv4", out netsh) == "icmpv4", "ICMPv4 -> netsh");
                return "ok";
            });
            check("Logic", "Dates and numbers in this culture", delegate
            {
                // Stored dates must round-trip whatever the culture: storage stays invariant.
                DateTime now = DateTime.UtcNow;
                // The "o" format with RoundtripKind keeps the full tick count and the UTC kind, so
                // exact equality is expected.
                string text = now.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                Expect(DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind) == now, "date round-trip failed");
                return "culture " + System.Globalization.CultureInfo.CurrentCulture.Name + ": stored data uses invariant formats";
            });

            // ---- 8. the installed service itself answers (pipe protocol, live state) ----
            check("Service", "Quametix Protection service", delegate
            {
                // A missing or stopped service is only a warning. A running service that returns
                // null to the "status" request fails the check.
                ServiceControllerStatus? state = PipeClient.GetServiceStatus();
                if (state == null) return "WARN: not installed (protection only while the window is open)";
                if (state != ServiceControllerStatus.Running) return "WARN: installed but " + state;
                Dictionary<string, object> status = PipeClient.SendRequest("status", null, 5000);
                Expect(status != null, "running but not answering on its pipe");
                return "running, version " + PipeClient.GetString(status, "version") + ", " + PipeClient.GetString(status, "bans") + " active bans";
            });

            // ---- the report: header, totals, one line per check ----
            StringBuilder report = new StringBuilder();
            // The header shows the assembly version, local time, machine, account with admin flag,
            // OS, bitness, runtime and cultures.
            Version version = typeof(SelfTestChecks).Assembly.GetName().Version;
            report.AppendLine("Quametix self-test   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "   Quametix " + version);
            report.AppendLine("Computer:  " + Environment.MachineName + "   account " + account + (admin ? "   (administrator)" : "   (NOT administrator - some checks skipped)"));
            report.AppendLine("Windows:   " + osBuild.Trim() + "   " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + "   .NET " + Environment.Version);
            report.AppendLine("Language:  UI " + CultureInfo.InstalledUICulture.Name + ", format " + CultureInfo.CurrentCulture.Name);
            report.AppendLine();
            // RESULT reads OK unless at least one check failed; warnings and skips never produce
            // "PROBLEMS FOUND", which ShowSelfTestWindow searches for.
            int passed = System.Linq.Enumerable.Count(results, delegate(CheckResult x) { return x.Status == "PASS"; });
            int failed = System.Linq.Enumerable.Count(results, delegate(CheckResult x) { return x.Status == "FAIL"; });
            int warnings = System.Linq.Enumerable.Count(results, delegate(CheckResult x) { return x.Status == "WARN"; });
            int skipped = System.Linq.Enumerable.Count(results, delegate(CheckResult x) { return x.Status == "SKIP"; });
            report.AppendLine("RESULT:  " + (failed == 0 ? "OK" : "PROBLEMS FOUND") + "   -   " + passed + " passed, " + failed + " failed, " + warnings + " warnings, " + skipped + " skipped");
            report.AppendLine();
            // A section heading is printed whenever the section differs from the previous entry.
            // The checks above are called section by section, so each heading appears once.
            string section = null;
            foreach (CheckResult entry in results)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    report.AppendLine("[" + section + "]");
                }
                // Status is padded to 5 columns and the name to 45, so the detail starts at column
                // 54 (2+5+1+45+1). CheckEventLogLoad indents its extra lines to that column.
                report.AppendLine(string.Format("  {0,-5} {1,-45} {2}{3}", entry.Status, entry.Name, entry.Detail, entry.ElapsedMs >= 500 ? "   (" + entry.ElapsedMs + " ms)" : ""));
            }
            string reportText = report.ToString();
            try
            {
                // The file name carries the machine name and the caller's suffix. Any failure to
                // create the folder or write the file is ignored, so the text is still returned.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "selftest-" + Environment.MachineName + fileSuffix + ".txt"), reportText);
            }
            catch { }
            return reportText;
    }

    // Runs the self-test here; with the service running, the service answers too.
    public static string BuildReportWithService()
    {
            // The local run always comes first. The service is asked only when it reports Running;
            // an answer with an "error" key is shown in parentheses, otherwise its "text" value is
            // appended.
            string report = BuildReport();
            ServiceControllerStatus? state = PipeClient.GetServiceStatus();
            if (state == ServiceControllerStatus.Running)
            {
                Dictionary<string, object> inService = PipeClient.SendRequest("selftest", null, 5000);
                report += Environment.NewLine + "==================== SAME CHECKS INSIDE THE QUAMETIX PROTECTION SERVICE ====================" + Environment.NewLine
                    + (inService == null ? "(the service did not answer)" : inService.ContainsKey("error") ? "(" + PipeClient.GetString(inService, "error") + ")" : PipeClient.GetString(inService, "text"));
            }
            else report += Environment.NewLine + "(The Quametix Protection service is not running - its checks were skipped.)" + Environment.NewLine;
            return report;
    }

    // Shows the self-test in a window.  Modal window, returns when closed.
    public static void ShowSelfTestWindow(IWin32Window owner)
    {
        string reportText;
        // The wait cursor covers the slow build, and the finally restores the default cursor even
        // when the build throws.
        Cursor.Current = Cursors.WaitCursor;
        try { reportText = BuildReportWithService(); }
        finally { Cursor.Current = Cursors.Default; }
        // Reports go out only for an interactive run with an owner and only when something failed.
        // The brief keeps the trimmed lines that start with "FAIL ". The key replaces every digit
        // run with "#", so "took 3200 ms" and "took 4100 ms" give the same key.
        if (owner != null && reportText.IndexOf("PROBLEMS FOUND", StringComparison.Ordinal) >= 0)
        {
            string brief = string.Join("\r\n", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(reportText.Replace("\r\n", "\n").Split('\n'), delegate(string line) { return line.TrimStart().StartsWith("FAIL "); }), delegate(string line) { return line.Trim(); })));
            ProblemReporter.ReportProblem("Security > System self-test", "The system self-test found problems", "Failed checks:\r\n" + brief + "\r\n\r\nThe full self-test report:\r\n" + reportText, null, "selftest|" + System.Text.RegularExpressions.Regex.Replace(brief, "\\d+", "#"));
        }
        // With no owner, the form runs as the application's main window through Application.Run;
        // otherwise it is a modal dialog. Either way it is disposed in the finally.
        Form form = new Form();
        form.Text = "Quametix - System self-test";
        form.Width = 980;
        form.Height = 640;
        form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        try
        {
            form.Font = DialogFrame.Body;
            form.BackColor = Color.White;
            form.ForeColor = DialogFrame.TextColor;
            // A fixed-width font keeps the padded status and name columns of the report aligned.
            TextBox box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9), Text = reportText, BackColor = Color.White };
            Panel pad = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(Theme.ScaleToPixels(20f), Theme.ScaleToPixels(12f), Theme.ScaleToPixels(20f), Theme.ScaleToPixels(12f)) };
            pad.Controls.Add(box);
            ActionBar bar = DialogFrame.CreateBar();
            Button copy = new Button { Text = "Copy", Left = 10, Top = 8, Width = 90, Height = 28 };
            // Clipboard errors are swallowed, so a failed copy leaves the window open and
            // unchanged.
            copy.Click += delegate { try { Clipboard.SetText(reportText); } catch { } };
            Button close = new Button { Text = "Close", Left = 106, Top = 8, Width = 90, Height = 28 };
            close.Click += delegate { form.Close(); };
            bar.AddLeft(copy);
            bar.AddLeft(new Label { Left = 210, Top = 14, Width = 700, ForeColor = Color.DimGray, Text = "Saved to C:\\ProgramData\\Quametix\\selftest-" + Environment.MachineName + ".txt", UseMnemonic = false });
            bar.AddRight(close);
            // One uniform title strip, same placement as every other form.
            OptionCard header = DialogFrame.CreateHeader("pulse", form.Text, "Checks every Windows interface Quametix uses on this computer - and shows what fails.");
            // The fill panel is added first, so it gets the space left once the later-added header
            // and bar have taken theirs.
            form.Controls.Add(pad);
            form.Controls.Add(header);
            form.Controls.Add(bar);                                                   // Dock=Bottom first = outermost = flush at the very bottom
            // The height is measured after the header is added, for the form's current client
            // width.
            header.Height = header.GetPreferredHeight(form.ClientSize.Width);         // one line at this width, full strip height
            DialogFrame.ApplyTheme(bar);
            DialogFrame.FitToScreen(form);                                            // no off-screen corners or taskbar hiding
            // Puts the caret at the start with nothing selected, so the report opens unhighlighted
            // at its first line.
            box.Select(0, 0);
            if (owner == null) Application.Run(form); else form.ShowDialog(owner);
        }
        finally { if (form != null) form.Dispose(); }
    }

    /// <summary>
    /// Check bodies signal failure only by this throw, which the runner records as FAIL with the
    /// message; when the condition holds it just returns null.
    /// </summary>
    private static string Expect(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
        return null;
    }

    // Third-party software that rewrites the Windows Firewall (AV EDR features, VPN kill switches...)
    // is reported as a warning - it explains Firewall changes later on.  Known list: WinFwView.SecurityProducts.
    private static string CheckOtherSecurityProducts()
    {
        // A product registered as the firewall is the more serious warning and is tested first.
        // Other firewall managers give a milder warning, and with neither the product summary line
        // passes as is. Duplicate names are removed before joining.
        string line = SecurityProducts.Line();
        List<SecurityProducts.Found> firewalls = SecurityProducts.ThirdPartyFirewalls();
        if (firewalls.Count > 0)
            return "WARN: " + string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(firewalls, delegate(SecurityProducts.Found f) { return f.Name; })))) + " is registered as the firewall - it may switch the Windows Firewall off or take it over; Quametix needs the Windows Firewall on (" + line + ")";
        List<SecurityProducts.Found> managers = SecurityProducts.OtherFirewallManagers();
        if (managers.Count > 0)
            return "WARN: " + string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(managers, delegate(SecurityProducts.Found f) { return f.Name; })))) + " also changes Windows Firewall rules - fine, but its changes show up under Firewall changes (" + line + ")";
        return line;
    }

    // The one check that fails real installations: a full Security log that is set to keep
    // old events silently stops accepting new ones, so auditing (connections, failed logins,
    // the Bad computers tab) goes dark with no error anywhere.
    private static string CheckSecurityLogSize()
    {
        bool wasFull;
        // When SecurityLogStatus reports the log as full it warns at once. Otherwise a maximum
        // size below 536870912 bytes (512 MB) turns the same status text into a warning.
        string state = FirewallLog.SecurityLogStatus(out wasFull);
        if (wasFull) return "WARN: " + state + " - full and set to keep old events: Windows has stopped auditing";
        EventLogConfiguration cfg = new EventLogConfiguration("Security");
        long size = cfg.MaximumSizeInBytes;
        return (size < 536870912L ? "WARN: " : "") + state + (size < 536870912L ? " - small for firewall auditing (the service enlarges it to 512 MB)" : "");
    }

    // The volume check with a verdict and a next step: only the two serious diagnoses,
    // or a log that is five minutes or more behind, turn it into a warning.
    private static string CheckEventLogLoad()
    {
        // A failed snapshot read is skipped with its error message, or "not measured" when the
        // message is empty. The headline adds the noise rate and the app's own firewall rate and
        // formats them in the invariant culture. Only findings with one of the two exact titles
        // count as serious, and a delay of 300 seconds or more counts as behind. Only when neither
        // holds does the headline pass as is.
        AuditRules.AuditSnapshot notice = AuditRules.GetSnapshot();
        if (!notice.ReadSucceeded) return "SKIP: " + (notice.ErrorMessage.Length > 0 ? notice.ErrorMessage : "not measured");
        CultureInfo culture = CultureInfo.InvariantCulture;
        string headline = (notice.WindowNoiseRate + notice.OwnFirewallRate).ToString("0.#", culture) + " entries/s (Quametix's own firewall entries "
            + notice.OwnFirewallRate.ToString("0.#", culture) + "/s)" + (notice.EventLogCpuPercent.HasValue ? ", Event Log service " + notice.EventLogCpuPercent.Value.ToString("0", culture) + " % of a core" : "")
            + ", newest entry " + AuditRules.FormatDuration(notice.LogDelaySeconds) + " old";
        List<AuditRules.Finding> diagnoses = AuditRules.BuildFindings(notice, AuditRules.ReadPolicyState(), System.Environment.MachineName);
        AuditRules.Finding serious = System.Linq.Enumerable.FirstOrDefault(diagnoses, delegate(AuditRules.Finding d) { return d.Title == "Windows is writing far more security log entries than needed" || d.Title == "The Windows Event Log is catching up after a policy change"; });
        bool behind = notice.LogDelaySeconds >= 300;
        if (serious == null && !behind) return headline;
        StringBuilder text = new StringBuilder("WARN: " + headline + (behind ? " - Quametix sees failed logins and port scans " + AuditRules.FormatDuration(notice.LogDelaySeconds) + " late" : ""));
        if (serious != null) { text.Append("\n" + serious.Title + "\n" + serious.Details + "\nWhat to do: " + serious.FixInstructions); if (!string.IsNullOrEmpty(serious.AdministratorText)) text.Append("\nText for the administrator:\n" + serious.AdministratorText); }
        // Line breaks are normalized and each one is followed by 54 spaces, the column where the
        // detail starts in the report line.
        return text.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n" + new string(' ', 54));   // diagnoses inside the checklist stay inside its column
    }

    private static string DescribeAdapterProfiles()
    {
        // The profile map is keyed by interface id. Adapter names are looked up by
        // NetworkInterface.Id, ignoring case, and the raw key is shown when no adapter matches.
        Dictionary<string, string> profiles = NetworkInfo.GetNetworkProfileMap();
        if (profiles.Count == 0) return "WARN: no connected network reported";
        Dictionary<string, string> adapterNames = System.Linq.Enumerable.ToDictionary(NetworkInterface.GetAllNetworkInterfaces(), delegate(NetworkInterface adapter) { return adapter.Id; }, delegate(NetworkInterface adapter) { return adapter.Name; }, StringComparer.OrdinalIgnoreCase);
        return string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(profiles, delegate(KeyValuePair<string, string> p)
        {
            string name;
            return (adapterNames.TryGetValue(p.Key, out name) ? name : p.Key) + "=" + p.Value;
        })));
    }

    // RpcSs (the endpoint mapper) owns the listening socket on TCP 135; the lookup must find it.
    private static string CheckRpcOwner()
    {
        // Finds the process whose service list contains RpcSs; the default pair from
        // FirstOrDefault has a null Value when none does. That process id is passed with protocol
        // 6 and port 135, and an empty owner is reported as a warning.
        Dictionary<int, List<ServiceDirectory.ServiceInfo>> services = ServiceDirectory.GetCachedServiceMap();
        KeyValuePair<int, List<ServiceDirectory.ServiceInfo>> rpc = System.Linq.Enumerable.FirstOrDefault(services, delegate(KeyValuePair<int, List<ServiceDirectory.ServiceInfo>> kv) { return System.Linq.Enumerable.Any(kv.Value, delegate(ServiceDirectory.ServiceInfo s) { return string.Equals(s.ServiceName, "RpcSs", StringComparison.OrdinalIgnoreCase); }); });
        if (rpc.Value == null) return "SKIP: RpcSs not found";
        string owner = PortOwnerLookup.LookupOwner(6 /* TCP */, 135, rpc.Key, null);
        return string.IsNullOrEmpty(owner) ? "WARN: no owner for TCP 135 (needs administrator?)" : "TCP 135 -> " + owner;
    }

    /// <summary>
    /// One record per executed check: Status holds PASS, WARN, SKIP or FAIL, Section groups the
    /// report, and ElapsedMs is the measured run time.
    /// </summary>
    private sealed class CheckResult
    {
        public string Section;
        public string Name;
        public string Status;
        public string Detail;
        public long ElapsedMs;
    }
}
}
