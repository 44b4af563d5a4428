using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    /// <summary>
    /// The Quametix Protection service: the same Quametix.exe, started by Windows with --service,
    /// does the protection while no window is open. Its log is
    /// C:\ProgramData\Quametix\service.log, at most 2 MB plus one older file (service.log.1).
    /// </summary>
    public class QuametixService : ServiceBase
    {
        public const string DisplayName = "Quametix Protection";
        private const long LogRotateBytes = 2L * 1024 * 1024;
        private static readonly object LogSync = new object();

        private static readonly string LogPath = Path.Combine(SettingsStore.DataFolder, "service.log");

        // What the service runs while it is started.
        private BanStore bans;
        private ProtectionEngine engine;
        private EventRingBuffer ring;
        private FirewallLog firewallLog;
        private PipeClient.PipeServer pipe;
        private readonly System.Collections.Generic.List<System.Threading.Timer> timers = new System.Collections.Generic.List<System.Threading.Timer>();

        public QuametixService()
        {
            ServiceName = PipeClient.ServiceName;
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            Log("service: starting (" + typeof(QuametixService).Assembly.GetName().Version + ")");
            ProblemReporter.IsService = true;
            bans = new BanStore(true);
            bans.OnError += Log;
            engine = new ProtectionEngine(bans, true);
            // Logins first: StartTamper hooks the failed logins into the history.
            engine.StartLogins(Log);
            engine.StartTamper(Log);
            ring = new EventRingBuffer();
            // The service reads the Security log itself; the window reads the events from here
            // (the pipe's fwevents).
            firewallLog = new FirewallLog { UseService = false };
            firewallLog.OnEvent += OnFirewallEvent;
            firewallLog.OnError += Log;
            try { firewallLog.Start(); }
            catch (Exception ex) { Log("service: the firewall log is not read: " + ex.Message); }
            pipe = new PipeClient.PipeServer(engine, bans) { Logger = Log, LiveLog = ring };
            pipe.Start();
            AlertService.Enabled = true;
            OutboundGuard.EnsureOwnRule();

            // Hours of Use: a refused switch is "tried again in 30 s".
            Every("hours of use", TimeSpan.FromSeconds(HoursOfUseService.RetryIntervalSeconds), TimeSpan.FromSeconds(HoursOfUseService.RetryIntervalSeconds), () => HoursOfUseService.RunCheck(Log));
            // The licence server itself is asked at most every 6 hours; a pending trial starts seconds after the start.
            Every("licence", TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1), () => LicenseManager.MonitorLicense(Log));
            Every("cloudflare", TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(CloudflareSync.SyncIntervalMinutes), () => CloudflareSync.TrySync(() => bans.Active, Log, false));
            // The network list's minute tick (it fetches the list every 6 hours).
            Every("network list", TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1), () => NetworkList.Refresh(Log));
            Every("update", TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10), CheckForUpdate);
            Every("monthly report", TimeSpan.FromMinutes(5), TimeSpan.FromHours(1), () => SecurityReport.RunMonthlyReport(Log));
            Every("vpn countries", TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1), AlertService.CheckVpnCountries);
            Log("service: started");
        }

        protected override void OnStop()
        {
            lock (timers)
            {
                foreach (System.Threading.Timer timer in timers) timer.Dispose();
                timers.Clear();
            }
            if (pipe != null) pipe.Stop();
            if (firewallLog != null) try { firewallLog.Stop(); } catch { }
            if (bans != null) bans.Flush();
            // The statistics batch and the pending history are written now, not at the next tick.
            HistoryStore.FlushPending(true);
            Log("service: stopped");
        }

        protected override void OnShutdown()
        {
            OnStop();
        }

        // The events of the Security log: detection, the live log for the window, the statistics.
        private void OnFirewallEvent(FwEvent ev)
        {
            engine.Observe(ev);
            ring.Add(ev);
            BlockStats.RecordIfCounted(ev);
        }

        // The update check: about 10 minutes after the start and then every 6 hours; a newer
        // version is installed by itself unless the mode is Notify only (Night: 02:00 - 05:00).
        private void CheckForUpdate()
        {
            System.Collections.Generic.Dictionary<string, object> status = CachedStatus.Load();
            DateTime last = DateTimeConvert.ParseUtc(status != null ? PipeClient.GetString(status, "lastCheckUtc") : "");
            if ((DateTime.UtcNow - last).TotalHours >= 6) CachedStatus.CheckNow();
            status = CachedStatus.Load();
            Version available;
            if (status == null || !Version.TryParse(PipeClient.GetString(status, "available"), out available) || !CachedStatus.IsNewer(available, CachedStatus.Current)) return;
            CachedStatus.UpdateMode mode = CachedStatus.CurrentMode;
            if (mode == CachedStatus.UpdateMode.NotifyOnly) return;
            if (mode == CachedStatus.UpdateMode.Night && (DateTime.Now.Hour < 2 || DateTime.Now.Hour >= 5)) return;
            string problem = CachedStatus.InstallNow();
            if (problem != null) Log("update: " + problem);
        }

        // Runs job after first and then every period on a pool thread; a failure is logged and
        // the next run comes as planned.
        private void Every(string name, TimeSpan first, TimeSpan period, Action job)
        {
            var timer = new System.Threading.Timer(delegate
            {
                try { job(); }
                catch (Exception ex) { Log("service: " + name + ": " + ex.Message); }
            }, null, first, period);
            lock (timers) timers.Add(timer);
        }

        /// <summary>Appends one line to service.log. Best effort: a failure never reaches the caller.</summary>
        public static void Log(string text)
        {
            try
            {
                lock (LogSync)
                {
                    string path = LogPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // The window, the service and an elevated helper may all write here, so the
                    // file is opened for each line and shared.
                    if (File.Exists(path) && new FileInfo(path).Length > LogRotateBytes)
                    {
                        string old = path + ".1";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  "
                        + (text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n    ") + "\r\n";
                    using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    {
                        byte[] bytes = new UTF8Encoding(false).GetBytes(line);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Registers the service for this exe (automatic start, restarted after a crash) and starts
        /// it. An existing registration is pointed at this exe. 0 done, else the failing step's
        /// exit code (-1: sc.exe could not be run).
        /// </summary>
        public static int Install(string exePath)
        {
            string binPath = "\"" + exePath + "\" --service";
            // Reading the status of a service that does not exist throws.
            bool exists = true;
            try { using (var controller = new ServiceController(PipeClient.ServiceName)) { ServiceControllerStatus status = controller.Status; } }
            catch (InvalidOperationException) { exists = false; }
            int code = exists
                ? RunSc("config " + PipeClient.ServiceName + " binPath= \"" + binPath.Replace("\"", "\\\"") + "\" start= auto")
                : RunSc("create " + PipeClient.ServiceName + " binPath= \"" + binPath.Replace("\"", "\\\"") + "\" start= auto DisplayName= \"" + DisplayName + "\"");
            if (code != 0) { Log("service: " + (exists ? "config" : "create") + " failed (code " + code + ")"); return code; }
            RunSc("description " + PipeClient.ServiceName + " \"Quametix firewall protection: bans, failed logins, outbound control and alerts while no Quametix window is open.\"");
            // Restarted after 5 s, twice; the counter is reset after a day.
            RunSc("failure " + PipeClient.ServiceName + " reset= 86400 actions= restart/5000/restart/5000//");
            Log("service: installed for " + exePath);
            try
            {
                using (var controller = new ServiceController(PipeClient.ServiceName))
                {
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        controller.Start();
                        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                }
            }
            catch (Exception ex) { Log("service: installed, but it did not start: " + ex.Message); return -2; }
            return 0;
        }

        /// <summary>
        /// Stops the service and removes its registration. 0 done (also when it was not
        /// installed), else sc.exe's exit code. quiet: nothing is written to service.log.
        /// </summary>
        public static int Uninstall(bool quiet)
        {
            try
            {
                using (var controller = new ServiceController(PipeClient.ServiceName))
                {
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
            }
            catch (InvalidOperationException) { return 0; }   // not installed
            catch (System.ServiceProcess.TimeoutException) { }
            int code = RunSc("delete " + PipeClient.ServiceName);
            if (!quiet) Log(code == 0 ? "service: removed" : "service: removal failed (code " + code + ")");
            return code;
        }

        private static int RunSc(string arguments)
        {
            try
            {
                var startInfo = new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var process = Process.Start(startInfo))
                {
                    process.StandardOutput.ReadToEnd();
                    process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch { return -1; }
        }
    }
}
