using App;
using App.Controls;
using Firewall;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using WebFilter;

namespace WinFwView
{
    /// <summary>
    /// The start of Quametix.exe: the --selftest-&lt;name&gt; switches, the elevated helper
    /// (/outbound-decide), the protection service (--service) and the main window.
    /// </summary>
    static class Program
    {
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        // Each switch runs a self-test that returns the number of failures (or 1 when any failed)
        // and writes %TEMP%\quametix-selftest-<name>.txt; the report is shown on standard output.
        static readonly Dictionary<string, Func<int>> Switches = new Dictionary<string, Func<int>>(StringComparer.OrdinalIgnoreCase)
        {
            { "banrules", BanRuleSelfTest.Run },
            { "fwlog", SelfTest.RunSelfTest },
            { "cloudflare", CloudflareSync.RunSelfTest },
            { "anomaly", AnomalySelfTest.RunSelfTest },
            { "tray", StartupTaskManager.RunSelfTest },
            { "wfpevents", EventProbe.RunEventComparison },
            { "scripts", App.Controls.SelfTests.RunSelfTests },
            { "webprobe", WebServedCache.RunSelfTest },
            { "history", LoginGuard.RunHistorySelfTest },
            { "scanspeed", MainForm.RunSelfTest2 },
            { "outnames", OutboundGuard.SelfTestNames },
            { "incidentform", MainForm.RunSelfTest },
            { "eula", LicenceAgreement.RunSelfTest },
            { "dialogframe", DialogFrame.ShowDialogSelfTest },
            { "helplink", Firewall.HelpNavigator.RunSelfTest },
            { "dnsrules", DnsRuleEngine.RunSelfTest },
            { "allowedrule", FirewallAllowList.RunSelfTest },
            { "geoip", GeoIp.RunSelfTest },
            { "blocked", BlockStats.RunSelfTest },
            { "mcpusage", UsageReporter.RunSelfTest },
            { "knock", KnockSelfTest.RunSelfTest },
            { "phish", PhishChecks.RunSelfTests },
            { "contact", ContactClient.RunSelfTest },
            { "netlist", NetworkListSelfTest.RunSelfTest },
            { "schedule", HoursOfUseService.RunSelfTest },
            { "scanignore", ScanIgnores.RunSelfTest },
            { "closest", RuleMatcher.RunSelfTest },
            { "preinstall", Preinstall.RunSelfTest },
        };

        [STAThread]
        static int Main(string[] args)
        {
            string first = args.Length > 0 ? args[0] : "";
            if (first.StartsWith("--selftest-", StringComparison.OrdinalIgnoreCase))
            {
                return RunSelfTest(first.Substring("--selftest-".Length));
            }
            if (string.Equals(first, "/outbound-decide", StringComparison.OrdinalIgnoreCase))
            {
                return OutboundDecision.RunFromArgs(args);
            }
            // Started by Windows as the Quametix Protection service (QuametixService.Install
            // registers "<exe>" --service); off Windows mono-service runs Main with the same switch.
            if (string.Equals(first, "--service", StringComparison.OrdinalIgnoreCase))
            {
                ServiceBase.Run(new QuametixService());
                return 0;
            }
            Application.ThreadException += MainForm.OnUiThreadException;
            AppDomain.CurrentDomain.UnhandledException += MainForm.OnBackgroundException;
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm.ExitHelper.StartTracking();
            if (!LicenceAgreement.ShowAgreement())
            {
                MainForm.ExitHelper.StopTracking("licence agreement declined");
                return 0;
            }
            // Started by the logon task: the window stays hidden, with its tray icon.
            if (StartupTaskManager.HasTrayArgument(args))
            {
                MainForm.ShowBalloonTips = true;
            }
            Application.Run(new MainForm());
            return 0;
        }

        static int RunSelfTest(string name)
        {
            // A window program has no console of its own: the report goes to the one it was started from.
            try { AttachConsole(-1); } catch { }
            Func<int> test;
            if (!Switches.TryGetValue(name, out test))
            {
                Console.Error.WriteLine("Unknown switch --selftest-" + name);
                return 2;
            }
            string report = Path.Combine(Path.GetTempPath(), "quametix-selftest-" + name.ToLowerInvariant() + ".txt");
            try { File.Delete(report); } catch { }
            // Some tests print their report themselves: the file is shown only when nothing was printed.
            CountingWriter console = new CountingWriter(Console.Out);
            Console.SetOut(console);
            int result;
            try { result = test(); }
            finally { Console.SetOut(console.Inner); }
            if (console.Count == 0 && File.Exists(report))
            {
                Console.Out.Write(File.ReadAllText(report));
            }
            Console.Out.Flush();
            return result;
        }

        sealed class CountingWriter : TextWriter
        {
            public readonly TextWriter Inner;
            public long Count;
            public CountingWriter(TextWriter inner) { Inner = inner; }
            public override System.Text.Encoding Encoding { get { return Inner.Encoding; } }
            public override void Write(char value) { Count++; Inner.Write(value); }
            public override void Write(string value) { Count += value == null ? 0 : value.Length; Inner.Write(value); }
            public override void Flush() { Inner.Flush(); }
        }
    }
}
