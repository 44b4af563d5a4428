using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Firewall;
using WinFwView;

namespace WebFilter
{
    // The updater. The protection service asks quametix.io for the newest version; an update is
    // installed only when the download's SHA-256 matches, it is validly signed by Northwind
    // Software Ltd and its version is newer than the installed one (never a downgrade). What
    // the service last found is kept in C:\ProgramData\Quametix\update.json, so the window can
    // show it while the service is not reachable. The mode (engine.ini UpdateMode) is
    // machine-wide: automatic, automatic only at night, or notify only.
    internal static class CachedStatus
    {
        public enum UpdateMode { Automatic, Night, NotifyOnly }

        // The newest version as the update feed names it.
        public sealed class UpdateInfo
        {
            public Version Version;
            public string Url = "";
            public string Sha256 = "";     // lower-case hex
            public long Size;
        }

        public const string UpdateHost = "quametix.io";
        private const string FeedPath = "/update/latest.json";
        private const string Publisher = "Northwind Software Ltd";
        private const long MaxSetupBytes = 200L * 1024 * 1024;

        private static readonly object Sync = new object();
        private static int installing;

        private static string StatusPath
        {
            get { return Path.Combine(global::App.Controls.SettingsStore.DataFolder, "update.json"); }
        }

        // The running version.
        public static Version Current { get { return typeof(CachedStatus).Assembly.GetName().Version; } }

        // "3.2.1": the revision only when it is not 0.
        public static string FormatVersion(Version version)
        {
            if (version == null) return "?";
            return version.Revision > 0 ? version.ToString(4) : version.Build >= 0 ? version.ToString(3) : version.ToString(2);
        }

        // True when candidate is a higher version than current; missing parts count as 0.
        public static bool IsNewer(Version candidate, Version current)
        {
            if (candidate == null) return false;
            if (current == null) return true;
            return Normalize(candidate) > Normalize(current);
        }

        private static Version Normalize(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
        }

        public static UpdateMode ParseMode(string text)
        {
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "night": return UpdateMode.Night;
                case "notify": return UpdateMode.NotifyOnly;
                default: return UpdateMode.Automatic;
            }
        }

        public static string ModeName(UpdateMode mode)
        {
            return mode == UpdateMode.Night ? "night" : mode == UpdateMode.NotifyOnly ? "notify" : "automatic";
        }

        public static string DescribeMode(UpdateMode mode)
        {
            return mode == UpdateMode.Night ? "Automatic, only at night (02:00 - 05:00)" : mode == UpdateMode.NotifyOnly ? "Notify only" : "Automatic";
        }

        public static UpdateMode CurrentMode { get { return ParseMode(ProtectionSettings.GetString("UpdateMode", "")); } }

        // Saves the machine-wide mode; false with ProtectionSettings.lastError when it could not.
        public static bool SetMode(UpdateMode mode)
        {
            return ProtectionSettings.SetString("UpdateMode", ModeName(mode));
        }

        // What the service last stored, or null when there is nothing (yet) or it is unreadable.
        public static Dictionary<string, object> Load()
        {
            try
            {
                string text, error;
                if (!global::App.Controls.SettingsStore.TryReadFile(StatusPath, false, out text, out error) || text == null) return null;
                return new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
            }
            catch { return null; }
        }

        // Merges values into the stored status (the service's side).
        private static void Save(Dictionary<string, object> values)
        {
            lock (Sync)
            {
                Dictionary<string, object> status = Load() ?? new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> entry in values) status[entry.Key] = entry.Value;
                // The window reads the mode from here while the service is not reachable.
                status["mode"] = ModeName(CurrentMode);
                string error;
                if (!global::App.Controls.SettingsStore.TryWriteFile(StatusPath, new JavaScriptSerializer().Serialize(status), out error))
                    QuametixService.Log("update: the status could not be saved: " + error);
            }
        }

        // The answer to the pipe's update_status: the stored status, the mode and whether an
        // installation runs now.
        public static void WriteStatus(Dictionary<string, object> reply)
        {
            Dictionary<string, object> status = Load();
            if (status != null) foreach (KeyValuePair<string, object> entry in status) reply[entry.Key] = entry.Value;
            reply["mode"] = ModeName(CurrentMode);
            reply["installing"] = Thread.VolatileRead(ref installing) != 0 ? "1" : "0";
        }

        // Asks the feed now and stores the result (the pipe's update_check).
        public static void CheckNow()
        {
            string error;
            UpdateInfo latest = FetchLatest(out error);
            var values = new Dictionary<string, object>();
            values["lastCheckUtc"] = DateTimeConvert.FormatIsoUtc(DateTime.UtcNow);
            if (latest == null)
            {
                values["lastResult"] = "Check failed: " + error;
                QuametixService.Log("update: check failed: " + error);
            }
            else if (IsNewer(latest.Version, Current))
            {
                values["available"] = latest.Version.ToString();
                values["lastResult"] = "Quametix " + FormatVersion(latest.Version) + " is available.";
                QuametixService.Log("update: " + latest.Version + " is available (installed " + Current + ")");
            }
            else
            {
                values["available"] = "";
                values["lastResult"] = "Quametix is up to date.";
            }
            Save(values);
        }

        // Starts the installation of the newest version now (the pipe's update_install): null
        // when it started, else why not. The check, the download and the setup run in the
        // background; what became of them is stored as lastResult.
        public static string InstallNow()
        {
            if (Interlocked.CompareExchange(ref installing, 1, 0) != 0) return "An update is already being installed.";
            var worker = new Thread(delegate()
            {
                try
                {
                    string error;
                    UpdateInfo latest = FetchLatest(out error);
                    string problem;
                    if (latest == null) problem = "Could not check for updates: " + error + ".";
                    else if (!IsNewer(latest.Version, Current)) problem = "Quametix is up to date.";
                    else
                    {
                        problem = Install(latest);
                        if (problem != null) problem = "Update to " + FormatVersion(latest.Version) + " not installed: " + problem;
                    }
                    if (problem != null)
                    {
                        QuametixService.Log("update: " + problem);
                        Save(new Dictionary<string, object> { { "lastCheckUtc", DateTimeConvert.FormatIsoUtc(DateTime.UtcNow) }, { "lastResult", problem } });
                    }
                }
                catch (Exception ex) { QuametixService.Log("update: failed: " + ex.Message); }
                finally { Interlocked.Exchange(ref installing, 0); }
            });
            worker.IsBackground = true;
            worker.Name = "Quametix update";
            worker.Start();
            return null;
        }

        // The feed's newest version, or null with the reason.
        public static UpdateInfo FetchLatest(out string error)
        {
            error = null;
            RelayClient.ApplySecurityProtocol();
            global::App.Controls.SentLog.Record("Update check", UpdateHost, "the installed version (" + Current + ") - nothing else", 1, true);
            int status;
            byte[] body = Fetch("https://" + UpdateHost + FeedPath, 65536L, null, out status);
            if (body == null || status != 200) { error = status == 0 ? UpdateHost + " cannot be reached" : "HTTP " + status + " from " + UpdateHost; return null; }
            Dictionary<string, object> feed;
            try { feed = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>; }
            catch { feed = null; }
            if (feed == null) { error = "the update information is not readable"; return null; }
            var info = new UpdateInfo
            {
                Url = PipeClient.GetString(feed, "url"),
                Sha256 = PipeClient.GetString(feed, "sha256").Trim().ToLowerInvariant()
            };
            long size;
            if (long.TryParse(PipeClient.GetString(feed, "size"), NumberStyles.None, CultureInfo.InvariantCulture, out size)) info.Size = size;
            if (!Version.TryParse(PipeClient.GetString(feed, "version"), out info.Version)) { error = "the update information has no version"; return null; }
            // Only https downloads from the vendor's own host are taken.
            Uri url;
            if (!Uri.TryCreate(info.Url, UriKind.Absolute, out url) || url.Scheme != Uri.UriSchemeHttps
                || !(url.Host.Equals(UpdateHost, StringComparison.OrdinalIgnoreCase) || url.Host.EndsWith("." + UpdateHost, StringComparison.OrdinalIgnoreCase)))
            { error = "the update information names no download from " + UpdateHost; return null; }
            if (info.Sha256.Length != 64) { error = "the update information has no SHA-256"; return null; }
            return info;
        }

        // Downloads, checks and starts the setup. Null when the setup runs, else why not.
        private static string Install(UpdateInfo info)
        {
            QuametixService.Log("update: downloading " + info.Version + " from " + info.Url);
            string folder = Path.Combine(global::App.Controls.SettingsStore.DataFolder, "update");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "QuametixSetup-" + info.Version + ".exe");
            int status;
            if (Fetch(info.Url, MaxSetupBytes, file, out status) == null || status != 200) return "download failed (" + (status == 0 ? "no connection" : "HTTP " + status) + ")";
            if (global::App.Controls.TrafficMonitor.GetFileHash(file) != info.Sha256) { TryDelete(file); return "the download's SHA-256 does not match"; }
            X509Certificate2 signer;
            int code;
            Signature.Status signature = Signature.CheckEmbedded(file, out signer, out code, true);
            string name = signer != null ? signer.GetNameInfo(X509NameType.SimpleName, false) : "";
            if (signature != Signature.Status.Valid || !string.Equals(name, Publisher, StringComparison.Ordinal))
            {
                TryDelete(file);
                return "the download is not validly signed by " + Publisher + " (" + signature + (name.Length > 0 ? ", " + name : "") + ")";
            }
            Version version;
            try { version = Version.Parse(FileVersionInfo.GetVersionInfo(file).ProductVersion); }
            catch { version = null; }
            if (version == null || !IsNewer(version, Current) || Normalize(version) != Normalize(info.Version))
            {
                TryDelete(file);
                return "the download's version (" + (version != null ? version.ToString() : "?") + ") is not the announced newer one";
            }
            // Written before the setup runs: the setup stops this service, and the new version's
            // window then finds its own version as updatedTo.
            Save(new Dictionary<string, object>
            {
                { "updatedFrom", Current.ToString() }, { "updatedTo", info.Version.ToString() },
                { "updatedUtc", DateTimeConvert.FormatIsoUtc(DateTime.UtcNow) }, { "available", "" }, { "installAtUtc", "" },
                { "lastResult", "Installing Quametix " + FormatVersion(info.Version) + "." }
            });
            QuametixService.Log("update: " + info.Version + " checked (SHA-256, signature, version) - starting the setup");
            Process.Start(new ProcessStartInfo(file, "/quiet") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder }).Dispose();
            return null;
        }

        // GET url; into a file when file is set (the file is returned as the only byte), else
        // the body. Null when the request failed or the answer is larger than maxBytes.
        private static byte[] Fetch(string url, long maxBytes, string file, out int status)
        {
            status = 0;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 30000;
            request.ReadWriteTimeout = 60000;
            request.UserAgent = "Quametix/" + Current;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (Stream target = file != null ? (Stream)new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None) : new MemoryStream())
                {
                    status = (int)response.StatusCode;
                    byte[] chunk = new byte[65536];
                    int read;
                    long total = 0;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        total += read;
                        if (total > maxBytes) { status = -1; break; }
                        target.Write(chunk, 0, read);
                    }
                    if (status == -1) { if (file != null) { target.Dispose(); TryDelete(file); } return null; }
                    return file != null ? new byte[1] : ((MemoryStream)target).ToArray();
                }
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                status = response != null ? (int)response.StatusCode : 0;
                return null;
            }
            catch (IOException) { return null; }
        }

        private static void TryDelete(string file)
        {
            try { File.Delete(file); } catch { }
        }
    }
}
