using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;

namespace WinFwView
{
	// One FTP server the host has, active or not: IIS FTP (FTPSVC) or
	// FileZilla Server.
	public sealed class FtpServerInfo
	{
		public string Kind = "";	// display name: "IIS FTP", "FileZilla Server"
		public string Version = "";
		public string Service = "";	// service name, when installed as one
		public bool Running;
		public List<string> Logs = new List<string>();	// directories holding the log files
		public string Hint = "";	// filled when nothing is logging the connections yet

		public string Title { get { return Kind + (Version.Length > 0 ? " " + Version : ""); } }
	}

	// Detects FTP servers without asking the user: the FTPSVC service (IIS FTP
	// writes to FTPSVC* folders under its configured log directory once its site
	// has FTP Logging on) and the FileZilla Server service (it logs to a file only
	// if logging to file is on, into Logs\ under its own install folder or under
	// ProgramData\filezilla-server).
	public static class FtpServers
	{
		static List<FtpServerInfo> cache;
		static DateTime cacheTime;

		public static List<FtpServerInfo> Detect()
		{
			if (cache != null && (DateTime.UtcNow - cacheTime).TotalSeconds < 60)
				return cache;
			List<FtpServerInfo> r = new List<FtpServerInfo>();
			try
			{
				FtpServerInfo iis = DetectIis();
				if (iis != null) r.Add(iis);
			}
			catch { }
			// FileZilla Server: every service registered with FileZilla's
			// binary on its ImagePath, whatever its name.
			try
			{
				using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
				{
					foreach (string name in k.GetSubKeyNames())
					{
						string img;
						using (RegistryKey s = k.OpenSubKey(name)) img = s != null ? s.GetValue("ImagePath") as string : null;
						if (string.IsNullOrEmpty(img)) continue;
						Match m = Regex.Match(Environment.ExpandEnvironmentVariables(img),
							@"^""?([^""]*?\\(FileZilla Server|filezilla-server)\.exe)""?",
							RegexOptions.IgnoreCase);
						if (!m.Success) continue;
						FtpServerInfo fz = DetectFileZilla(m.Groups[1].Value, m.Groups[2].Value.Equals("filezilla-server", StringComparison.OrdinalIgnoreCase));
						if (fz == null) continue;
						fz.Service = name;
						fz.Running = IsRunning(name);
						r.Add(fz);
					}
				}
			}
			catch { }
			cache = r;
			cacheTime = DateTime.UtcNow;
			return r;
		}

		static bool IsRunning(string serviceName)
		{
			try
			{
				using (ServiceController sc = new ServiceController(serviceName))
					return sc.Status == ServiceControllerStatus.Running;
			}
			catch { return false; }
		}

		static FtpServerInfo DetectIis()
		{
			using (RegistryKey fk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\FTPSVC"))
				if (fk == null)
					return null;
			FtpServerInfo fi = new FtpServerInfo();
			fi.Kind = "IIS FTP";
			fi.Service = "FTPSVC";
			fi.Running = IsRunning(fi.Service);
			try
			{
				using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
					if (k != null && k.GetValue("MajorVersion") != null)
						fi.Version = k.GetValue("MajorVersion") + "." + (k.GetValue("MinorVersion") ?? 0);
			}
			catch { }
			// The server-wide FTP log directory, from applicationHost.config (by
			// default %SystemDrive%\inetpub\logs\LogFiles); plus the default
			// location on disk, whether or not the config still lists it.
			List<string> bases = new List<string>();
			try
			{
				string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\config\applicationHost.config");
				if (File.Exists(cfg))
				{
					XmlDocument doc = new XmlDocument();
					doc.Load(cfg);
					foreach (XmlNode n in doc.SelectNodes("//sites/siteDefaults/ftpServer/logFile | //sites/site/ftpServer/logFile"))
					{
						string d = n.Attributes != null && n.Attributes["directory"] != null ? n.Attributes["directory"].Value : null;
						if (!string.IsNullOrEmpty(d))
							bases.Add(Environment.ExpandEnvironmentVariables(d));
					}
				}
			}
			catch { }
			bases.Add(Environment.ExpandEnvironmentVariables(@"%SystemDrive%\inetpub\logs\LogFiles"));
			foreach (string bs in bases.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
			{
				try { fi.Logs.AddRange(Directory.GetDirectories(bs, "FTPSVC*")); }
				catch { }
			}
			fi.Logs = fi.Logs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			if (fi.Logs.Count == 0)
				fi.Hint = "IIS FTP writes no log yet: IIS Manager > the FTP site > FTP Logging > enable (one log file per site).";
			return fi;
		}

		// FileZilla Server. fz means the newer filezilla-server.exe, which also
		// logs under ProgramData\filezilla-server; otherwise the install folder's
		// own Logs\ is looked at.
		static FtpServerInfo DetectFileZilla(string exePath, bool fz)
		{
			string fa = Path.GetDirectoryName(exePath) ?? "";
			FtpServerInfo fi = new FtpServerInfo();
			fi.Kind = "FileZilla Server";
			try
			{
				// Normalize the version: commas become dots, anything after a
				// space is dropped.
				FileVersionInfo verInfo = FileVersionInfo.GetVersionInfo(exePath);
				fi.Version = (verInfo.ProductVersion ?? verInfo.FileVersion ?? "").Replace(", ", ".").Replace(',', '.').Split(' ')[0].Trim(new char[] { '.', ' ' });
			}
			catch { }
			string pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			string[] cand = fz
				? new string[] { Path.Combine(pd, @"filezilla-server\Logs"), Path.Combine(pd, @"filezilla-server"), Path.Combine(fa, "Logs") }
				: new string[] { Path.Combine(fa, "Logs") };
			foreach (string d in cand)
			{
				try
				{
					if (Directory.Exists(d) && Directory.EnumerateFiles(d, "*.log").Any())
					{
						fi.Logs.Add(d);
						break;
					}
				}
				catch { }
			}
			if (fi.Logs.Count == 0)
				fi.Hint = fz
					? @"FileZilla Server writes no log file yet: Administration > Server > Configure > Logging > log to file."
					: "FileZilla Server writes no log file yet: Settings > Logging > Enable logging to file.";
			return fi;
		}
	}
}
