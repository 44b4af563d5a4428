using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Text;
using Firewall;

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

        private static string LogPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix\\service.log"); }
        }

        public QuametixService()
        {
            ServiceName = PipeClient.ServiceName;
            CanStop = true;
            CanShutdown = true;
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
