/*
 * Finds web servers on this machine and, for each one, its config file and the access-log paths it
 * writes. Detect checks IIS through the registry and applicationHost.config. It then gathers
 * candidate caddy, nginx and httpd executables from service registry entries (including NSSM/WinSW
 * wrappers) and from running processes. Each distinct existing exe goes to a per-kind detector,
 * gets a service name and running state, and near-duplicates are merged at the end. The result is
 * kept in static fields for 60 seconds, and each probe swallows its own exceptions, so a failing
 * source is simply skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;

namespace WinFwView
{
    /// <summary>Detects installed web servers (IIS, Caddy, nginx, Apache) and locates
    /// their traffic logs so Quametix can tell you what your server is doing.</summary>
    public static class WebServers
    {
        /// <summary>
        /// The last Detect result and the UTC time it was built; callers within 60 seconds get this
        /// same list instance, so any change one caller makes to it is seen by the others.
        /// </summary>
        private static List<WebServerInfo> cache;
        private static DateTime cacheTime;

        // Windows API for reading another process's executable path.
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>Every server found on this machine, most useful first. Cached briefly.</summary>
        public static List<WebServerInfo> Detect()
        {
            // Reuse is strictly under 60 seconds: a call 59.9 s after the last build returns the
            // cached list, one at 60 s rebuilds it.
            if (cache != null && (DateTime.UtcNow - cacheTime).TotalSeconds < 60)
                return cache;
            var found = new List<WebServerInfo>();
            // Holds the full exe paths already handled, compared case-insensitively, so an install
            // found both as a service and as a process is detected only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) IIS - found through its registry key or applicationHost.config.
            try
            {
                // DetectIis returns null when neither the InetStp key nor applicationHost.config
                // exists.
                var iis = DetectIis();
                if (iis != null) found.Add(iis);
            }
            catch { }

            // 2) Caddy / nginx / Apache - a running service is traced to its executable;
            //    a registered service identifies itself by the executable in its ImagePath.
            var candidates = new List<KeyValuePair<string, string>>();   // exe path, service name
            try
            {
                // An exception anywhere in this scan ends the registry pass, but candidates
                // already added are kept.
                using (var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                    foreach (var name in services.GetSubKeyNames())
                    {
                        string imagePath;
                        using (var svc = services.OpenSubKey(name))
                            imagePath = svc != null ? svc.GetValue("ImagePath") as string : null;
                        if (string.IsNullOrEmpty(imagePath)) continue;
                        // Matches the expanded ImagePath: an optional quote, then the path up to a
                        // caddy*, nginx or httpd exe. For example, "C:\nginx\nginx.exe" -p
                        // C:\nginx captures C:\nginx\nginx.exe. Caddy may carry a suffix such as
                        // caddy_windows_amd64.exe.
                        var m = Regex.Match(Environment.ExpandEnvironmentVariables(imagePath),
                            @"^""?([^""]*?\\(caddy[^\\""]*|nginx|httpd)\.exe)""?", RegexOptions.IgnoreCase);
                        if (m.Success)
                            candidates.Add(new KeyValuePair<string, string>(m.Groups[1].Value, name));
                        else if (Regex.IsMatch(imagePath, @"nssm|winsw", RegexOptions.IgnoreCase))
                        {
                            // A service wrapper (NSSM/WinSW): the real exe is in its Parameters\Application.
                            try
                            {
                                using (var p = services.OpenSubKey(name + @"\Parameters"))
                                {
                                    var app = p != null ? p.GetValue("Application") as string : null;
                                    // The wrapper's Application value must end in one of the
                                    // server exe names; it is taken as written, without expanding
                                    // environment variables.
                                    if (app != null && Regex.IsMatch(app, @"(caddy[^\\]*|nginx|httpd)\.exe$", RegexOptions.IgnoreCase))
                                        candidates.Add(new KeyValuePair<string, string>(app, name));
                                }
                            }
                            catch { }
                        }
                    }
            }
            catch { }

            // Process-based candidates carry an empty service name, which is filled in later from
            // a registry candidate with the same path.
            foreach (var proc in new[] { "caddy", "nginx", "httpd" })
                try
                {
                    foreach (var p in Process.GetProcessesByName(proc))
                        using (p)
                        {
                            // ExePathOf returns null when the process cannot be opened, and such
                            // processes are skipped.
                            var exe = ExePathOf(p.Id);
                            if (exe != null) candidates.Add(new KeyValuePair<string, string>(exe, ""));
                        }
                }
                catch { }

            foreach (var c in candidates)
            {
                var exe = c.Key;
                // Normalizes the path; a path that GetFullPath rejects skips the candidate.
                try { exe = Path.GetFullPath(exe); } catch { continue; }
                // Registry candidates were added before process ones, so when both name the same
                // exe the first, serviced entry is the one processed.
                if (!File.Exists(exe) || !seen.Add(exe)) continue;
                // Picks the detector by file name: a name starting with caddy means Caddy, exactly
                // nginx means nginx, and anything else (httpd) means Apache.
                var kind = Path.GetFileNameWithoutExtension(exe).ToLowerInvariant();
                WebServerInfo info = kind.StartsWith("caddy") ? DetectCaddy(exe)
                                   : kind == "nginx" ? DetectNginx(exe)
                                   : DetectApache(exe);
                if (info == null) continue;
                // For a process-found exe, looks up a service name among candidates with the same
                // raw path, case-insensitively; it stays empty if none is found.
                info.Service = c.Value.Length > 0 ? c.Value
                    : (candidates.Where(x => string.Equals(x.Key, c.Key, StringComparison.OrdinalIgnoreCase) && x.Value.Length > 0)
                        .Select(x => x.Value).FirstOrDefault() ?? "");
                try
                {
                    // Running is true only if a process of that name runs exactly this exe, so two
                    // nginx installs in different folders are told apart.
                    info.Running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))
                        .Any(p => { using (p) return string.Equals(ExePathOf(p.Id), exe, StringComparison.OrdinalIgnoreCase); });
                }
                catch { }
                found.Add(info);
            }

            // Collapse duplicates of the same install (same kind with/without a service).
            found = found
                .GroupBy(x => x.Kind + "|" + string.Join(";", x.Logs.Select(l => l.ToLowerInvariant()).OrderBy(l => l).ToArray()))
                .Select(g => { var best = g.OrderByDescending(x => (x.Service.Length > 0 ? 2 : 0) + (x.Version.Length > 0 ? 1 : 0)).First();
                               // The group counts as running if any member was running.
                               best.Running = g.Any(x => x.Running); return best; })
                .ToList();
            cache = found;
            cacheTime = DateTime.UtcNow;
            return found;
        }

        /// <summary>Executable path of a process, via the Windows API.</summary>
        private static string ExePathOf(int pid)
        {
            // 0x1000 asks only for limited query rights, which is enough for
            // QueryFullProcessImageName.
            var h = OpenProcess(0x1000, false, pid);   // PROCESS_QUERY_LIMITED_INFORMATION
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                // size goes in as the buffer length in characters and comes back as the length
                // written; a path longer than 1024 characters makes the call fail, giving null.
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        /// <summary>Version string of an EXE - taken from the file metadata (no process run).</summary>
        private static string ExeVersion(string exe)
        {
            try
            {
                var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
                // Prefers ProductVersion and keeps only its first space-separated token, so "2.7.6
                // extra" gives "2.7.6"; missing metadata or an error gives "".
                return ((fv.ProductVersion ?? fv.FileVersion) ?? "").Split(' ')[0].Trim();
            }
            catch { return ""; }
        }

        private static WebServerInfo DetectIis()
        {
            string version = null;
            try
            {
                // Builds the version from MajorVersion and MinorVersion, e.g. 10 and 0 give
                // "10.0"; a missing minor value is written as 0.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
                    if (key != null && key.GetValue("MajorVersion") != null)
                        version = key.GetValue("MajorVersion") + "." + (key.GetValue("MinorVersion") ?? 0);
            }
            catch { }
            string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                         @"inetsrv\config\applicationHost.config");
            // IIS counts as installed if either the registry version or the config file is
            // present.
            if (version == null && !File.Exists(config)) return null;

            // Exe and Service are fixed IIS defaults, not discovered values.
            var info = new WebServerInfo { Kind = "IIS", Version = version ?? "",
                Exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\w3wp.exe"),
                Service = "W3SVC", Config = config };
            try
            {
                // If W3SVC does not exist or cannot be queried, Running stays false.
                using (var sc = new ServiceController("W3SVC"))
                    info.Running = sc.Status == ServiceControllerStatus.Running;
            }
            catch { }

            // Log directories come from applicationHost.config; without any, the IIS default is used.
            var roots = new List<string>();
            try
            {
                if (File.Exists(config))
                {
                    var doc = new XmlDocument();
                    doc.Load(config);
                    // Reads logFile elements under both siteDefaults and individual sites; their
                    // directory values may contain variables such as %SystemDrive%.
                    foreach (XmlNode n in doc.SelectNodes("//sites/siteDefaults/logFile | //sites/site/logFile"))
                    {
                        string dir = n.Attributes != null && n.Attributes["directory"] != null ? n.Attributes["directory"].Value : null;
                        if (!string.IsNullOrEmpty(dir)) roots.Add(Environment.ExpandEnvironmentVariables(dir));
                    }
                }
            }
            catch { }
            if (roots.Count == 0)
                roots.Add(Environment.ExpandEnvironmentVariables(@"%SystemDrive%\inetpub\logs\LogFiles"));
            // IIS logs are listed as the per-site W3SVC* folders under each root, not as single
            // files.
            foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
                try { info.Logs.AddRange(Directory.GetDirectories(root, "W3SVC*")); }
                catch { }
            if (info.Logs.Count == 0)
                info.Hint = "IIS writes no access log yet: IIS Manager > the site > Logging > enable (format W3C).";
            return info;
        }

        private static WebServerInfo DetectCaddy(string exe)
        {
            var info = new WebServerInfo { Kind = "Caddy", Exe = exe, Version = ExeVersion(exe) };
            string dir = Path.GetDirectoryName(exe);
            // Takes the first existing name of the three, so the loop body runs at most once.
            foreach (var cfg in new[] { Path.Combine(dir, "Caddyfile"), Path.Combine(dir, "caddyfile"), Path.Combine(dir, "Caddyfile.txt") }
                                   .Where(File.Exists).Take(1))
            {
                info.Config = cfg;
                try
                {
                    // Captures the path after "output file", stopping at whitespace, a quote or a
                    // brace. For example, output file C:/caddy/logs/access.log becomes
                    // C:\caddy\logs\access.log; a relative path is resolved against the exe's
                    // folder.
                    foreach (Match m in Regex.Matches(File.ReadAllText(cfg), @"output\s+file\s+""?([^\s""{}]+)"))
                    {
                        // Doubled backslashes are collapsed and forward slashes turned into
                        // backslashes.
                        string p = Environment.ExpandEnvironmentVariables(m.Groups[1].Value).Replace(@"\\", @"\").Replace('/', '\\');
                        info.Logs.Add(Path.IsPathRooted(p) ? p : Path.Combine(dir, p));
                    }
                }
                catch { }
            }
            if (info.Logs.Count == 0)
                info.Hint = "Caddy writes its access log only to the console by default. Add to each site in the Caddyfile:"
                          + "  log { output file C:/caddy/logs/access.log  format json }  - Quametix then reads it.";
            return info;
        }

        private static WebServerInfo DetectNginx(string exe)
        {
            string dir = Path.GetDirectoryName(exe); // nginx root (folder of nginx.exe)
            var info = new WebServerInfo { Kind = "nginx", Exe = exe, Version = ExeVersion(exe) };
            if (info.Version.Length == 0)
            {
                // As a fallback, reads the version from a folder name such as nginx-1.24.0, giving
                // "1.24.0".
                var m = Regex.Match(Path.GetFileName(dir) ?? "", @"nginx-([\d.]+)");
                if (m.Success) info.Version = m.Groups[1].Value;
            }
            string conf = Path.Combine(dir, @"conf\nginx.conf");
            if (File.Exists(conf)) info.Config = conf;
            try
            {
                if (File.Exists(conf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(conf), @"(?m)^\s*access_log\s+([^\s;]+)"))
                    {
                        string p = m.Groups[1].Value.Trim('"');
                        // access_log off and syslog: targets are not files, so they are skipped.
                        if (p == "off" || p.StartsWith("syslog:")) continue;
                        info.Logs.Add(Path.IsPathRooted(p) ? p : Path.Combine(dir, p.Replace('/', '\\')));
                    }
            }
            catch { }
            string def = Path.Combine(dir, @"logs\access.log");
            // The default logs\access.log is used only when the config yielded no paths and the
            // file exists.
            if (info.Logs.Count == 0 && File.Exists(def)) info.Logs.Add(def);
            if (info.Logs.Count == 0) info.Hint = "No access log found: set  access_log logs/access.log;  in nginx.conf.";
            return info;
        }

        private static WebServerInfo DetectApache(string exe)
        {
            // Assumes httpd.exe sits in a bin folder, e.g. C:\Apache24\bin\httpd.exe gives root
            // C:\Apache24.
            string root = Path.GetDirectoryName(Path.GetDirectoryName(exe)); // Apache root (parent of bin)
            var info = new WebServerInfo { Kind = "Apache", Exe = exe, Version = ExeVersion(exe) };
            string conf = Path.Combine(root, @"conf\httpd.conf");
            if (File.Exists(conf)) info.Config = conf;
            try
            {
                if (File.Exists(conf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(conf), @"(?m)^\s*CustomLog\s+""?([^\s""]+)"))
                    {
                        string p = m.Groups[1].Value;
                        // A target starting with | is a piped logger program, not a file, so it is
                        // skipped.
                        if (p.StartsWith("|")) continue;
                        info.Logs.Add(Path.IsPathRooted(p) ? p : Path.Combine(root, p.Replace('/', '\\')));
                    }
            }
            catch { }
            string def = Path.Combine(root, @"logs\access.log");
            if (info.Logs.Count == 0 && File.Exists(def)) info.Logs.Add(def);
            if (info.Logs.Count == 0) info.Hint = "No access log found: enable  CustomLog \"logs/access.log\" combined  in httpd.conf.";
            return info;
        }
    }
}
