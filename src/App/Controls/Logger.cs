using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace App.Controls
{
    // Setup's side: where Quametix is installed (Program Files\Quametix) and setup's own log,
    // setup.log in C:\ProgramData\Quametix.
    internal static class Logger
    {
        private const long RotateBytes = 2 * 1024 * 1024;

        // The 64-bit Program Files also from a 32-bit process.
        private static string ProgramFiles
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("ProgramW6432");
                return string.IsNullOrEmpty(dir) ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) : dir;
            }
        }

        // Where setup puts Quametix.exe.
        public static string TargetExe { get { return Path.Combine(ProgramFiles, "Quametix", "Quametix.exe"); } }

        // The installation folder, or null when Quametix is not installed there.
        public static string A()
        {
            try
            {
                string exe = TargetExe;
                return File.Exists(exe) ? Path.GetDirectoryName(exe) : null;
            }
            catch { return null; }
        }

        // One line in setup.log (a time stamp in front); the log keeps one older file past 2 MB.
        // A failure to write never fails the installation.
        public static void D(string text)
        {
            try
            {
                string path = Path.Combine(SettingsStore.DataFolder, "setup.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                FileInfo info = new FileInfo(path);
                if (info.Exists && info.Length > RotateBytes)
                {
                    File.Copy(path, path + ".1", true);
                    File.Delete(path);
                }
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  "
                    + (text ?? "").Replace("\r", " ").Replace("\n", " ") + "\r\n", new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
