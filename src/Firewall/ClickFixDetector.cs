/*
 * Detects commands, pasted into the Run box or a fresh console, that download and run something,
 * and stops them. Watched programs are checked when they start (through Start and
 * OnProcessStarted) and on their first outbound connection to a public address
 * (HandleOutboundConnection, on a thread-pool worker). HandleDetection gathers the command line
 * and up to six ancestor processes. EvaluateCommand then weighs the ClassifyDownloadTool and
 * ClassifyCommand pattern tests against who started the process and how recently; for young
 * interactive PowerShell consoles it falls back to script-block log events. A block ends the
 * process and the console hosts directly above it, then records, publishes and raises an alert,
 * while a log result is only recorded. RecentlyChecked, shared under a lock by every path, limits
 * each pid to one check per 30 minutes.
 */
using App;
using App.Controls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Firewall
{
	internal static class ClickFixDetector
	{
		/// <summary>
		/// A span of 120 seconds; IsLaunchedFromExplorer and CheckScriptBlockLog test the same span
		/// with the literal 120.
		/// </summary>
		internal const int ClickWindowSeconds = 120;

		/// <summary>
		/// Only processes whose resolved name is in this set are evaluated: EvaluateCommand returns
		/// null for any other name, and ResolveExecutableName returns null for it. Lookups ignore
		/// case.
		/// </summary>
		internal static readonly HashSet<string> WatchedExecutables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"powershell.exe", "pwsh.exe", "powershell_ise.exe", "mshta.exe", "curl.exe", "wget.exe", "wget2.exe", "certutil.exe", "bitsadmin.exe", "cmd.exe",
			"wscript.exe", "cscript.exe", "msiexec.exe", "regsvr32.exe", "rundll32.exe", "finger.exe", "ftp.exe", "tftp.exe", "hh.exe", "forfiles.exe"
		};

		/// <summary>
		/// Ancestors in this set directly above the process are treated as the console it runs in.
		/// Their command lines are merged into the evaluated text, and on a block they are ended
		/// from the nearest one upward.
		/// </summary>
		internal static readonly HashSet<string> ConsoleHostNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"cmd.exe", "powershell.exe", "pwsh.exe", "conhost.exe", "openconsole.exe"
		};

		/// <summary>
		/// A parent found in this table, other than the process's own name, is enough for
		/// EvaluateCommand to block. The value is the wording that DescribeParent puts into user
		/// messages.
		/// </summary>
		internal static readonly Dictionary<string, string> AppDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "winword.exe", "Word" },
			{ "excel.exe", "Excel" },
			{ "powerpnt.exe", "PowerPoint" },
			{ "outlook.exe", "Outlook" },
			{ "olk.exe", "Outlook" },
			{ "onenote.exe", "OneNote" },
			{ "msaccess.exe", "Access" },
			{ "mspub.exe", "Publisher" },
			{ "visio.exe", "Visio" },
			{ "acrord32.exe", "Adobe Reader" },
			{ "acrobat.exe", "Adobe Acrobat" },
			{ "foxitpdfreader.exe", "Foxit Reader" },
			{ "foxitreader.exe", "Foxit Reader" },
			{ "sumatrapdf.exe", "SumatraPDF" },
			{ "thunderbird.exe", "Thunderbird" },
			{ "chrome.exe", "the browser (Chrome)" },
			{ "msedge.exe", "the browser (Edge)" },
			{ "firefox.exe", "the browser (Firefox)" },
			{ "brave.exe", "the browser (Brave)" },
			{ "opera.exe", "the browser (Opera)" },
			{ "vivaldi.exe", "the browser (Vivaldi)" },
			{ "iexplore.exe", "Internet Explorer" },
			{ "wscript.exe", "a Windows script (wscript)" },
			{ "cscript.exe", "a Windows script (cscript)" },
			{ "mshta.exe", "an HTML application (mshta)" }
		};

		/// <summary>
		/// Skipped when walking from a console up to explorer.exe. Unlike ConsoleHostNames it
		/// leaves out cmd and PowerShell, so a shell found between the console and explorer stops
		/// the walk.
		/// </summary>
		internal static readonly HashSet<string> TerminalHostNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"windowsterminal.exe", "wt.exe", "openconsole.exe", "conhost.exe"
		};

		/// <summary>
		/// Matches temp, appdata and public folders, written either as cmd %VAR% syntax, as
		/// PowerShell $env: syntax, as a GetTempPath call or as a literal backslash path segment.
		/// </summary>
		private static readonly Regex TempPathPattern = new Regex("%(temp|tmp|appdata|localappdata|public)%|\\$env:(temp|tmp|appdata|localappdata|public)\\b|GetTempPath|\\\\appdata\\\\|\\\\temp\\\\|\\\\users\\\\public\\\\", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>
		/// Whole-word iex or Invoke-Expression; ClassifyCommand pairs it with DownloadPattern to
		/// spot a fetched script that is run.
		/// </summary>
		private static readonly Regex InvokeExpressionPattern = new Regex("\\b(iex|invoke-expression)\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>
		/// A '#' comment followed, on the same line and within 160 characters, by a human-check
		/// phrase such as "not a robot" or "ray id".
		/// </summary>
		private static readonly Regex FakeVerificationPattern = new Regex("#[^\\n]{0,160}?(not a robot|captcha|verification (id|code|hash)|ray id|i am human|i'm human)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		private static readonly Regex UrlHostPattern = new Regex("https?://([^/\\s'\"`|);:]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		private static readonly Regex DownloadHostPattern = new Regex("\\b(?:iwr|irm|invoke-webrequest|invoke-restmethod|curl|wget)\\b(?:\\s+-\\w+)*\\s+['\"]?([a-z0-9][a-z0-9-]*(?:\\.[a-z0-9-]+)*\\.[a-z]{2,})(?=[/\\s'\")|;]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>
		/// AllHostsTrusted accepts a host only when it equals one of these or ends with "."
		/// followed by one of these.
		/// </summary>
		private static readonly string[] TrustedInstallerHosts = new string[]
		{
			"scoop.sh", "chocolatey.org", "astral.sh", "bun.sh", "deno.land", "pnpm.io", "christitus.com", "aka.ms", "dot.net"
		};

		/// <summary>
		/// Any sign of fetching: download cmdlets and tools, .NET WebClient calls, a literal
		/// http(s) scheme, or a UNC path of the form \\host@ssl\.
		/// </summary>
		private static readonly Regex DownloadPattern = new Regex("\\b(iwr|irm|invoke-webrequest|invoke-restmethod|downloadstring|downloadfile|downloaddata|net\\.webclient|webclient|start-bitstransfer|curl|wget|bitsadmin|finger)\\b|https?://|\\\\\\\\[\\w.-]+@ssl\\\\", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>
		/// Any sign of running: invoke or start cmdlets, Base64 decoding, LOLBins, a pipe into iex
		/// or a shell, "&amp; (", "start" with a non-URL target, or a program or script extension.
		/// The lookbehind ignores an extension that directly follows a tool name, so "curl.exe" on
		/// its own is not a run, while "curl.exe -o a.exe" is, because of "a.exe".
		/// </summary>
		private static readonly Regex RunPattern = new Regex("\\b(iex|invoke-expression|start-process|saps|invoke-item|frombase64string|mshta|msiexec|rundll32|regsvr32)\\b|\\|\\s*(iex|cmd|powershell|pwsh)\\b|&\\s*\\(|\\bstart\\s+(?![\"']?https?:)\\S|(?<!\\b(curl|wget|wget2|powershell|pwsh|cmd|mshta|certutil|bitsadmin|msiexec|regsvr32|rundll32|finger|cscript|wscript|conhost))\\.(exe|bat|cmd|ps1|vbs|js|hta|msi|scr)\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>
		/// Matches -w, -win, -window or -windowstyle followed by h, hid, hidden or 1, for example
		/// "-WindowStyle Hidden" or "-w 1".
		/// </summary>
		private static readonly Regex HiddenWindowPattern = new Regex("(^|\\s)-w(in|indow|indowstyle)?\\s+(h|hid|hidden|1)\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>
		/// Matches -e, -ec, -en, -enc or -encodedcommand followed by at least 16 Base64 characters.
		/// Group 3 is the payload that ClassifyDownloadTool decodes.
		/// </summary>
		private static readonly Regex EncodedCommandPattern = new Regex("(^|\\s)-e(c|n|nc|ncodedcommand)?\\s+([A-Za-z0-9+/=]{16,})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>
		/// Maps a pid to the UTC time of its last check and is guarded by locking the dictionary
		/// itself. HandleOutboundConnection skips a pid stamped less than 30 minutes ago.
		/// HandleDetection stamps pids blocked at start, and CheckScriptBlockLog back-dates a stamp
		/// to force an early recheck.
		/// </summary>
		private static readonly Dictionary<int, DateTime> RecentlyChecked = new Dictionary<int, DateTime>();

		/// <summary>
		/// Maps a full path to its resolved watched name. A null result is cached too, so an
		/// unfamiliar file's version info is read only once. The whole cache is cleared once it
		/// holds more than 5000 entries.
		/// </summary>
		private static readonly Dictionary<string, string> ExecutableNameCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Receives diagnostic lines; the default discards them.
		/// </summary>
		public static Action<string> LogSink = ClickFixDetector.IgnoreLog;

		/// <summary>
		/// Reads the "ClickFixGuard" setting with a default of 1, so the guard is on unless the
		/// setting holds another value.
		/// </summary>
		public static bool IsEnabled
		{
			get
			{
				return ProtectionSettings.GetInt("ClickFixGuard", 1) == 1;
			}
		}

		/// <summary>
		/// Decides "block", "log" or null (no finding) for a watched program, given its command
		/// line and its ancestors ordered nearest first. atStart means the check runs at process
		/// start, not at a network connection. now only feeds the freshness test and defaults to
		/// the current UTC time.
		/// </summary>
		internal static ClickFixDetector.DetectionResult EvaluateCommand(string name, string commandLine, IList<ClickFixDetector.ProcessEntry> parents, bool atStart = false, DateTime? now = null)
		{
			// Names outside WatchedExecutables are not judged at all.
			bool flag = string.IsNullOrEmpty(name) || !ClickFixDetector.WatchedExecutables.Contains(name);
			ClickFixDetector.DetectionResult result;
			if (flag)
			{
				result = null;
			}
			else
			{
				parents = (parents ?? new List<ClickFixDetector.ProcessEntry>());
				// num counts the consecutive console-host ancestors directly above the process.
				int num = 0;
				while (num < parents.Count && ClickFixDetector.ConsoleHostNames.Contains(parents[num].Name))
				{
					num++;
				}
				// The first ancestor above those console hosts is the launcher. It is "" when
				// every ancestor is a console host or there are none.
				string parentName = (num < parents.Count) ? parents[num].Name : "";
				// The topmost console host is the shell the user typed into; with no console hosts
				// above it, the process itself plays that role.
				ClickFixDetector.ProcessEntry shell = (num <= 0) ? new ClickFixDetector.ProcessEntry
				{
					Name = name,
					CommandLine = (commandLine ?? "")
				} : parents[num - 1];
				// The command lines of the console hosts are joined after the process's own,
				// separated by " \n ", so a command typed into a parent shell is judged together
				// with the child's.
				StringBuilder stringBuilder = new StringBuilder(commandLine ?? "");
				for (int i = 0; i < num; i++)
				{
					stringBuilder.Append(" \n ").Append(parents[i].CommandLine ?? "");
				}
				string fullCommand = stringBuilder.ToString();
				string toolReason = ClickFixDetector.ClassifyDownloadTool(name, fullCommand);
				string appName = null;
				// Started by a listed app such as a document reader or browser. At start, this
				// blocks only when a download tool is also seen; on an outbound connection, the
				// connection alone is enough, and the reason then reads "... and went to the
				// internet".
				bool flag2 = parentName.Length > 0 && ClickFixDetector.AppDisplayNames.TryGetValue(parentName, out appName) && !string.Equals(parentName, name, StringComparison.OrdinalIgnoreCase) && (!atStart || toolReason != null);
				if (flag2)
				{
					result = new ClickFixDetector.DetectionResult
					{
						Action = "block",
						SourceProcess = parentName,
						Reason = string.Concat(new string[]
						{
							name,
							" was started by ",
							appName,
							atStart ? (" to download and run something (" + toolReason + ")") : " and went to the internet",
							" - documents, mails and web pages never need that; typical for a malicious attachment or download"
						})
					};
				}
				else
				{
					bool flag3 = toolReason == null;
					if (flag3)
					{
						result = null;
					}
					else
					{
						// A bare console (one not running a script or a /c command) means the
						// command was typed or pasted by hand.
						bool flag4 = ClickFixDetector.IsInteractiveShell(shell);
						if (flag4)
						{
							// The stricter ClassifyCommand test is applied only when there are
							// console hosts above the process, so a lone shell can never reach the
							// Win+X block.
							string commandReason = (num > 0) ? ClickFixDetector.ClassifyCommand(name, fullCommand) : null;
							int i;
							// Steps down from the outermost console host past terminal hosts and
							// stops at the first that is not one, or at 0. For [cmd.exe,
							// powershell.exe, explorer.exe], num is 2 and i stops at 1, so the
							// start time of powershell.exe is tested.
							for (i = num - 1; i > 0; i--)
							{
								bool flag5 = !ClickFixDetector.TerminalHostNames.Contains(parents[i].Name ?? "");
								if (flag5)
								{
									break;
								}
							}
							// Blocks only when the suspicious command runs in a console opened
							// from explorer.exe within the last 120 seconds.
							bool flag6 = commandReason != null && ClickFixDetector.IsLaunchedFromExplorer(parents, i, now ?? DateTime.UtcNow);
							if (flag6)
							{
								result = new ClickFixDetector.DetectionResult
								{
									Action = "block",
									SourceProcess = "explorer.exe",
									OpensNewConsole = true,
									Reason = string.Concat(new string[]
									{
										"a command pasted into a newly opened console window (",
										shell.Name,
										") downloads and runs a program (",
										toolReason,
										"; ",
										commandReason,
										") - the \"press Windows+X, open Terminal and paste\" scam (ClickFix, Win+X variant)"
									})
								};
							}
							else
							{
								// A download-and-run typed into an older or otherwise started
								// console is only logged, and only on an outbound connection; at
								// start it yields null.
								result = ((!atStart) ? new ClickFixDetector.DetectionResult
								{
									Action = "log",
									SourceProcess = parentName,
									Reason = "a command typed in a console window (" + shell.Name + ") downloads and runs something: " + toolReason
								} : null);
							}
						}
						else
						{
							// A non-interactive shell launched directly by explorer.exe with a
							// download tool in its command matches what the Run box produces.
							bool flag7 = string.Equals(parentName, "explorer.exe", StringComparison.OrdinalIgnoreCase);
							if (flag7)
							{
								result = new ClickFixDetector.DetectionResult
								{
									Action = "block",
									SourceProcess = parentName,
									Reason = "a command pasted into the Run box or Explorer downloads and runs a program (" + toolReason + ") - the \"press Windows+R and paste\" scam (ClickFix)"
								};
							}
							else
							{
								result = null;
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// True for conhost and openconsole. It is also true for cmd.exe without /c or /k, and for
		/// PowerShell whose only arguments are session switches; any other name gives false.
		/// </summary>
		internal static bool IsInteractiveShell(ClickFixDetector.ProcessEntry entry)
		{
			bool flag = entry == null;
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				string text = (entry.Name ?? "").ToLowerInvariant();
				bool flag2 = text == "conhost.exe" || text == "openconsole.exe";
				if (flag2)
				{
					result = true;
				}
				else
				{
					string text2 = ClickFixDetector.ArgumentsAfterExecutable(entry.CommandLine ?? "");
					bool flag3 = text == "cmd.exe";
					if (flag3)
					{
						// "cmd.exe /c ping x" gives false, while plain "cmd.exe" or "cmd.exe /q"
						// gives true.
						result = !Regex.IsMatch(text2, "(^|\\s)/[ck]\\b", RegexOptions.IgnoreCase);
					}
					else
					{
						bool flag4 = text == "powershell.exe" || text == "pwsh.exe";
						if (flag4)
						{
							// Harmless session switches are removed, and the shell counts as
							// interactive only if nothing is left. "powershell.exe -NoLogo -ep
							// Bypass" gives true, but "powershell.exe -c iwr ..." gives false.
							string text3 = Regex.Replace(text2, "(^|\\s)-(nologo|noexit|noprofile|nop|sta|mta|interactive)\\b|(^|\\s)-(ex|ep|executionpolicy)\\s+\\S+", " ", RegexOptions.IgnoreCase).Trim();
							result = (text3.Length == 0);
						}
						else
						{
							result = false;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// True when chain[index] started between 5 seconds after now and 120 seconds before now,
		/// and the first entry above it that is not a terminal host is explorer.exe.
		/// </summary>
		internal static bool IsLaunchedFromExplorer(IList<ClickFixDetector.ProcessEntry> chain, int index, DateTime now)
		{
			bool flag = chain == null || index < 0 || index >= chain.Count;
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				ClickFixDetector.ProcessEntry entry = chain[index];
				// An unknown start time (MinValue) fails the freshness test.
				bool flag2 = entry.StartUtc == DateTime.MinValue;
				if (flag2)
				{
					result = false;
				}
				else
				{
					double totalSeconds = (now - entry.StartUtc).TotalSeconds;
					// With a start 130 seconds ago, totalSeconds is 130, which is above 120, so
					// the result is false.
					bool flag3 = totalSeconds < -5.0 || totalSeconds > 120.0;
					if (flag3)
					{
						result = false;
					}
					else
					{
						int i;
						// For [conhost.exe, windowsterminal.exe, explorer.exe] with index 0, the
						// walk skips windowsterminal and stops at explorer, so the result is true.
						for (i = index + 1; i < chain.Count; i++)
						{
							bool flag4 = !ClickFixDetector.TerminalHostNames.Contains(chain[i].Name ?? "");
							if (flag4)
							{
								break;
							}
						}
						result = (i < chain.Count && string.Equals(chain[i].Name, "explorer.exe", StringComparison.OrdinalIgnoreCase));
					}
				}
			}
			return result;
		}

		/// <summary>Says whether a command typed into a console window looks like a ClickFix paste: a hidden window,
		/// hidden (encoded) code, mshta with a web address, a download saved to a temporary folder and started, a fake
		/// verification text, or a script fetched from a host that is not a known installer site and run directly.
		/// Returns a short description or null when the command looks ordinary.</summary>
		internal static string ClassifyCommand(string name, string command)
		{
			command = (command ?? "");
			// The tests run in a fixed order and the first match gives the description, so a
			// hidden window is reported even when other signs are present too.
			bool flag = ClickFixDetector.HiddenWindowPattern.IsMatch(command);
			string result;
			if (flag)
			{
				result = "hidden window";
			}
			else
			{
				bool flag2 = ClickFixDetector.EncodedCommandPattern.IsMatch(command);
				if (flag2)
				{
					result = "hidden (encoded) code";
				}
				else
				{
					// mshta, named as the process or in the text, combined with any http(s) URL.
					bool flag3 = (string.Equals(name, "mshta.exe", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(command, "\\bmshta(\\.exe)?\\b", RegexOptions.IgnoreCase)) && Regex.IsMatch(command, "https?://", RegexOptions.IgnoreCase);
					if (flag3)
					{
						result = "mshta runs a web page";
					}
					else
					{
						// All three signs must be present together: a temp path, a download and a
						// run.
						bool flag4 = ClickFixDetector.TempPathPattern.IsMatch(command) && ClickFixDetector.DownloadPattern.IsMatch(command) && ClickFixDetector.RunPattern.IsMatch(command);
						if (flag4)
						{
							result = "saved to a temporary folder and started";
						}
						else
						{
							bool flag5 = ClickFixDetector.FakeVerificationPattern.IsMatch(command);
							if (flag5)
							{
								result = "a fake verification text";
							}
							else
							{
								// A script that is fetched and then run with iex counts unless
								// every host it names is on the installer list.
								bool flag6 = ClickFixDetector.InvokeExpressionPattern.IsMatch(command) && ClickFixDetector.DownloadPattern.IsMatch(command) && !ClickFixDetector.AllHostsTrusted(command);
								if (flag6)
								{
									result = "a script from the internet run directly";
								}
								else
								{
									result = null;
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// True only when at least one host is found and each is a non-IP name on the trusted list.
		/// Any plain http: URL makes the whole command untrusted.
		/// </summary>
		private static bool AllHostsTrusted(string command)
		{
			List<string> list = new List<string>();
			foreach (object obj in ClickFixDetector.UrlHostPattern.Matches(command))
			{
				Match match = (Match)obj;
				bool flag = match.Value.StartsWith("http:", StringComparison.OrdinalIgnoreCase);
				if (flag)
				{
					return false;
				}
				// Hosts come from full URLs and from bare hosts written after download commands;
				// the same host can be added twice, which does no harm.
				list.Add(match.Groups[1].Value);
			}
			foreach (object obj2 in ClickFixDetector.DownloadHostPattern.Matches(command))
			{
				Match match2 = (Match)obj2;
				list.Add(match2.Groups[1].Value);
			}
			// With no host to check, "irm $u | iex" counts as untrusted.
			bool flag2 = list.Count == 0;
			bool result;
			if (flag2)
			{
				result = false;
			}
			else
			{
				foreach (string s in list)
				{
					ClickFixDetector.DomainMatcher matcher = new ClickFixDetector.DomainMatcher();
					IPAddress ipaddress;
					// A trailing dot is cut and the host lowercased, so "DL.Example.org." is
					// compared as "dl.example.org".
					matcher.Host = s.Trim().TrimEnd(new char[]
					{
						'.'
					}).ToLowerInvariant();
					// Brackets are stripped so that IPv6 literals parse too; any IP address fails
					// the check.
					bool flag3 = IPAddress.TryParse(matcher.Host.Trim(new char[]
					{
						'[',
						']'
					}), out ipaddress);
					if (flag3)
					{
						return false;
					}
					// Matching needs a dot before the listed name, so "x.example.org" matches an
					// "example.org" entry, but "badexample.org" does not.
					bool flag4 = !ClickFixDetector.TrustedInstallerHosts.Any(new Func<string, bool>(matcher.MatchesDomain));
					if (flag4)
					{
						return false;
					}
				}
				result = true;
			}
			return result;
		}

		/// <summary>
		/// True for powershell.exe or pwsh.exe running as a bare interactive console whose own
		/// start (index 0 of the chain) was within the last 120 seconds, with explorer.exe above it
		/// past any terminal hosts.
		/// </summary>
		internal static bool IsPowerShellDownloader(string name, ClickFixDetector.ProcessEntry shell, IList<ClickFixDetector.ProcessEntry> parents, DateTime now)
		{
			bool flag = !string.Equals(name, "powershell.exe", StringComparison.OrdinalIgnoreCase) && !string.Equals(name, "pwsh.exe", StringComparison.OrdinalIgnoreCase);
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				bool flag2 = shell == null || !ClickFixDetector.IsInteractiveShell(shell);
				if (flag2)
				{
					result = false;
				}
				else
				{
					// shell is put in front of the ancestors so that IsLaunchedFromExplorer tests
					// the shell's own start time and then walks its parents.
					List<ClickFixDetector.ProcessEntry> chain = new List<ClickFixDetector.ProcessEntry>();
					chain.Add(shell);
					bool flag3 = parents != null;
					if (flag3)
					{
						chain.AddRange(parents);
					}
					result = ClickFixDetector.IsLaunchedFromExplorer(chain, 0, now);
				}
			}
			return result;
		}

		/// <summary>
		/// Judges one script block the same way as a pasted PowerShell command. It returns both
		/// descriptions joined by "; ", or null.
		/// </summary>
		internal static string DescribePowerShellRisk(string script, string path)
		{
			script = (script ?? "");
			// Blocks that come from a script file (path set), empty blocks and blocks longer than
			// 4000 characters are not treated as pasted commands.
			bool flag = !string.IsNullOrEmpty(path) || script.Length == 0 || script.Length > 4000;
			string result;
			if (flag)
			{
				result = null;
			}
			else
			{
				string toolReason = ClickFixDetector.ClassifyDownloadTool("powershell.exe", script);
				bool flag2 = toolReason == null;
				if (flag2)
				{
					result = null;
				}
				else
				{
					string commandReason = ClickFixDetector.ClassifyCommand("powershell.exe", script);
					bool flag3 = commandReason == null;
					if (flag3)
					{
						result = null;
					}
					else
					{
						result = toolReason + "; " + commandReason;
					}
				}
			}
			return result;
		}

		/// <summary>Whether the PowerShell script-block logging policy is on, which can reveal the real payload on
		/// EncodedCommand launches. For PowerShell 7 its own policy applies unless it is set to use the Windows PowerShell one.</summary>
		public static bool IsScriptBlockLoggingEnabled(bool core = false)
		{
			bool result;
			try
			{
				// On a 64-bit system the 64-bit registry view is opened, so a 32-bit process reads
				// the native policy keys rather than the redirected ones.
				RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
				using (RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
				{
					// A policy value counts only when it exists and converts to 1; a missing key
					// or a value that cannot be converted gives false.
					Func<string, string, bool> func = (string keyPath, string valueName) => {
						bool result2;
						using (RegistryKey registryKey2 = registryKey.OpenSubKey(keyPath))
						{
							bool flag = registryKey2 == null;
							if (flag)
							{
								result2 = false;
							}
							else
							{
								object value = registryKey2.GetValue(valueName);
								try
								{
									result2 = (value != null && Convert.ToInt32(value) == 1);
								}
								catch
								{
									result2 = false;
								}
							}
						}
						return result2;
					};
					bool flag2 = !core;
					if (flag2)
					{
						result = func("SOFTWARE\\Policies\\Microsoft\\Windows\\PowerShell\\ScriptBlockLogging", "EnableScriptBlockLogging");
					}
					else
					{
						// For PowerShell 7, the UseWindowsPowerShellPolicySetting value redirects
						// the check to the Windows PowerShell key.
						bool flag3 = func("SOFTWARE\\Policies\\Microsoft\\PowerShellCore\\ScriptBlockLogging", "UseWindowsPowerShellPolicySetting");
						if (flag3)
						{
							result = func("SOFTWARE\\Policies\\Microsoft\\Windows\\PowerShell\\ScriptBlockLogging", "EnableScriptBlockLogging");
						}
						else
						{
							result = func("SOFTWARE\\Policies\\Microsoft\\PowerShellCore\\ScriptBlockLogging", "EnableScriptBlockLogging");
						}
					}
				}
			}
			catch
			{
				result = false;
			}
			return result;
		}

		/// <summary>The script text captured by PowerShell script-block logging (event 4104) for this process, newest first,
		/// with the script's path. Unlike the command line of an "-EncodedCommand" launch, this is the real command. Needs the
		/// "PowerShell Script Block Logging" policy on. Windows PowerShell and PowerShell 7 each log to their own log.</summary>
		private static List<KeyValuePair<string, string>> ReadScriptBlocks(int processId, bool core, int seconds)
		{
			List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
			// The XPath filter selects event 4104 for this process ID, no older than seconds
			// converted to milliseconds; the long literal makes the product a long.
			string text = string.Concat(new object[]
			{
				"*[System[(EventID=4104) and Execution[@ProcessID=",
				processId,
				"] and TimeCreated[timediff(@SystemTime) <= ",
				seconds * 1000L,
				"]]]"
			});
			Stopwatch stopwatch = Stopwatch.StartNew();
			try
			{
				EventLogPropertySelector eventLogPropertySelector = new EventLogPropertySelector(new string[]
				{
					"Event/EventData/Data[@Name='ScriptBlockText']",
					"Event/EventData/Data[@Name='Path']"
				});
				try
				{
					EventLogQuery eventLogQuery = new EventLogQuery(core ? "PowerShellCore/Operational" : "Microsoft-Windows-PowerShell/Operational", PathType.LogName, text);
					// Newest events come first, so the most recent pasted command is seen first.
					eventLogQuery.ReverseDirection = true;
					using (EventLogReader eventLogReader = new EventLogReader(eventLogQuery))
					{
						// Reading stops after 200 records, after 1.5 seconds in total, or at the
						// end of the results.
						for (int i = 0; i < 200; i++)
						{
							bool flag = stopwatch.ElapsedMilliseconds >= 1500L;
							if (flag)
							{
								break;
							}
							EventRecord eventRecord;
							try
							{
								eventRecord = eventLogReader.ReadEvent(TimeSpan.FromMilliseconds(500.0));
							}
							catch (EventLogException)
							{
								// A record that fails to read is skipped, but it still uses up one
								// of the 200 iterations.
								continue;
							}
							bool flag2 = eventRecord == null;
							if (flag2)
							{
								break;
							}
							using (eventRecord)
							{
								EventLogRecord eventLogRecord = eventRecord as EventLogRecord;
								bool flag3 = eventLogRecord == null;
								if (flag3)
								{
								}
								else
								{
									IList<object> propertyValues = eventLogRecord.GetPropertyValues(eventLogPropertySelector);
									// Each pair holds the script text as Key and the script path
									// as Value; a missing or non-string property becomes "".
									list.Add(new KeyValuePair<string, string>((propertyValues.Count > 0) ? ((propertyValues[0] as string) ?? "") : "", (propertyValues.Count > 1) ? ((propertyValues[1] as string) ?? "") : ""));
								}
							}
						}
					}
				}
				finally
				{
					((IDisposable)eventLogPropertySelector)?.Dispose();
				}
			}
			catch
			{
			}
			// A log that is missing or cannot be read gives an empty or partial list, never an
			// exception.
			return list;
		}

		/// <summary>The arguments that follow the executable name, which may be quoted.</summary>
		private static string ArgumentsAfterExecutable(string commandLine)
		{
			// "\"C:\\a b\\cmd.exe\" /c dir" gives "/c dir". An unquoted name without a space, or
			// an unclosed quote, gives "".
			commandLine = (commandLine ?? "").Trim();
			bool flag = commandLine.StartsWith("\"");
			string result;
			if (flag)
			{
				int num = commandLine.IndexOf('"', 1);
				result = ((num > 0) ? commandLine.Substring(num + 1).Trim() : "");
			}
			else
			{
				int num2 = commandLine.IndexOf(' ');
				result = ((num2 > 0) ? commandLine.Substring(num2 + 1).Trim() : "");
			}
			return result;
		}

		/// <summary>What makes a command line malicious: run a program FROM the internet, on its own line - never an ordinary
		/// installer, which ships its own code and is installed by name. A program that fetches a whole SCRIPT to run it
		/// (irm ... | iex - what ClickFix and LummaStealer/AMOS paste into PowerShell) is covered too. On top of that the
		/// two things no installer does: keeping the console window out of sight, and hiding the command itself (Base64).
		/// Returns a short description, or null.</summary>
		internal static string ClassifyDownloadTool(string name, string command)
		{
			command = (command ?? "");
			// An encoded payload is decoded as UTF-16LE Base64 and appended, so the patterns below
			// also see the real command.
			Match match = ClickFixDetector.EncodedCommandPattern.Match(command);
			bool success = match.Success;
			if (success)
			{
				string text = "";
				try
				{
					text = Encoding.Unicode.GetString(Convert.FromBase64String(match.Groups[3].Value));
				}
				catch
				{
				}
				bool flag = text.Length > 0;
				if (flag)
				{
					command = command + " \n " + text;
				}
				else
				{
					// A payload that does not decode, or decodes to nothing, is reported at once
					// as hidden code.
					return "hidden (encoded) PowerShell code";
				}
			}
			string text2 = (name ?? "").ToLowerInvariant();
			bool flag2 = text2 == "finger.exe";
			string result;
			if (flag2)
			{
				result = "finger.exe fetching commands from the internet";
			}
			else
			{
				bool flag3 = text2 == "mshta.exe" && Regex.IsMatch(command, "https?://|\\bjavascript:|\\bvbscript:", RegexOptions.IgnoreCase);
				if (flag3)
				{
					result = "mshta runs code from the internet";
				}
				else
				{
					// Singleline lets ".*" span the " \n " separators that join a child's and its
					// parent shells' command lines.
					bool flag4 = Regex.IsMatch(command, "\\bcertutil(\\.exe)?\\b.*-urlcache", RegexOptions.IgnoreCase | RegexOptions.Singleline);
					if (flag4)
					{
						result = "certutil downloads a file";
					}
					else
					{
						bool flag5 = Regex.IsMatch(command, "\\bbitsadmin(\\.exe)?\\b.*/transfer", RegexOptions.IgnoreCase | RegexOptions.Singleline);
						if (flag5)
						{
							result = "bitsadmin downloads a file";
						}
						else
						{
							bool flag6 = Regex.IsMatch(command, "\\bmsiexec(\\.exe)?\\b.*(/i|/package)\\s*\"?https?://", RegexOptions.IgnoreCase | RegexOptions.Singleline);
							if (flag6)
							{
								result = "msiexec installs a package straight from the internet";
							}
							else
							{
								bool flag7 = Regex.IsMatch(command, "\\bregsvr32(\\.exe)?\\b.*/i:\\s*\"?https?://", RegexOptions.IgnoreCase | RegexOptions.Singleline);
								if (flag7)
								{
									result = "regsvr32 runs a script from the internet";
								}
								else
								{
									// Both the download test and the run test are evaluated once
									// and reused by the last three checks.
									bool flag8 = ClickFixDetector.DownloadPattern.IsMatch(command);
									bool flag9 = ClickFixDetector.RunPattern.IsMatch(command);
									bool flag10 = flag8 && flag9;
									if (flag10)
									{
										result = "download + run";
									}
									else
									{
										bool flag11 = flag8 && ClickFixDetector.HiddenWindowPattern.IsMatch(command);
										if (flag11)
										{
											result = "download in a hidden window";
										}
										else
										{
											// match.Success can only be true here when the payload
											// decoded, because a failed decode already returned
											// above.
											bool flag12 = match.Success && flag8;
											if (flag12)
											{
												result = "encoded PowerShell that downloads";
											}
											else
											{
												result = null;
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>Called for every firewall event. An outbound connection of a watched program to a public address
		/// is checked at most once per process every 30 minutes, on a worker thread. Everything it does is wrapped -
		/// this must not be able to break the event pipeline.</summary>
		public static void HandleOutboundConnection(WinFwView.FwEvent fwEvent)
		{
			// The sink is captured now, so the worker logs to the same sink even if LogSink is
			// replaced meanwhile.
			Action<string> log = ClickFixDetector.LogSink;
			try
			{
				// Pids 0 to 4 and any event whose direction is not "Outbound" are ignored.
				bool flag = fwEvent == null || fwEvent.Pid <= 4 || fwEvent.Direction != "Outbound";
				if (flag)
				{
					return;
				}
				string path = TrafficMonitor.NormalizeProgram(fwEvent.Process, fwEvent.Pid);
				bool flag2 = path == null || path == "System";
				if (flag2)
				{
					return;
				}
				string name = ClickFixDetector.ResolveExecutableName(path);
				bool flag3 = name == null;
				if (flag3)
				{
					return;
				}
				string address = fwEvent.DstIp ?? "";
				// Only public destinations count; a connection to a private or loopback address is
				// not checked.
				bool flag4 = address.Length == 0 || NetworkInfo.IsPrivateAddress(address) || NetworkInfo.IsLoopbackAddress(address);
				if (flag4)
				{
					return;
				}
				DateTime now = DateTime.UtcNow;
				lock (ClickFixDetector.RecentlyChecked)
				{
					DateTime lastChecked;
					// Within 30 minutes of the last stamp the event is dropped before any further
					// work.
					bool flag5 = ClickFixDetector.RecentlyChecked.TryGetValue(fwEvent.Pid, out lastChecked) && (now - lastChecked).TotalMinutes < 30.0;
					if (flag5)
					{
						return;
					}
					// Above 5000 entries, stamps older than 30 minutes are pruned; the keys are
					// copied to a list before removal so the dictionary is not changed while it is
					// being enumerated.
					bool flag6 = ClickFixDetector.RecentlyChecked.Count > 5000;
					if (flag6)
					{
						foreach (int stalePid in ClickFixDetector.RecentlyChecked.Where((KeyValuePair<int, DateTime> entry) => (now - entry.Value).TotalMinutes > 30.0).Select(ClickFixDetector.KeyOf).ToList())
						{
							ClickFixDetector.RecentlyChecked.Remove(stalePid);
						}
					}
					// The pid is stamped before the enabled and license test below.
					ClickFixDetector.RecentlyChecked[fwEvent.Pid] = now;
				}
				bool flag7 = !ClickFixDetector.IsEnabled || !LicenseManager.Active;
				if (flag7)
				{
					return;
				}
				int processId = fwEvent.Pid;
				int remotePort = fwEvent.DstPort;
				// The heavier work (reading command lines, the process tree and the event log)
				// runs off the firewall event thread, and its exceptions go to the captured log.
				ThreadPool.QueueUserWorkItem(delegate(object state)
				{
					try
					{
						ClickFixDetector.HandleDetection(path, name, processId, address, remotePort, log, false);
					}
					catch (Exception ex)
					{
						if (log != null)
						{
							log("clickfix: " + ex.Message);
						}
					}
				});
			}
			catch
			{
			}
		}

		/// <summary>Executable name for a process (case-insensitive match, lowercase result); the version-info name when the file's own
		/// name is unfamiliar, so a renamed copy still counts; null otherwise. Cached per path.</summary>
		internal static string ResolveExecutableName(string path)
		{
			string text;
			try
			{
				text = Path.GetFileName(path);
			}
			catch
			{
				return null;
			}
			// A file named like a watched program is accepted without consulting the cache.
			bool flag = ClickFixDetector.WatchedExecutables.Contains(text ?? "");
			string result;
			if (flag)
			{
				result = text.ToLowerInvariant();
			}
			else
			{
				bool flag2 = false;
				try
				{
					Monitor.Enter(ClickFixDetector.ExecutableNameCache, ref flag2);
					// A cached null is returned too, and it means "not watched".
					bool flag3 = ClickFixDetector.ExecutableNameCache.TryGetValue(path, out text);
					if (flag3)
					{
						return text;
					}
				}
				finally
				{
					if (flag2)
					{
						Monitor.Exit(ClickFixDetector.ExecutableNameCache);
					}
				}
				string text2 = null;
				try
				{
					// A renamed copy keeps its version-info original file name. A trailing ".mui"
					// is cut, so "PowerShell.EXE.MUI" resolves to "powershell.exe".
					string text3 = FileVersionInfo.GetVersionInfo(path).OriginalFilename ?? "";
					bool flag4 = text3.EndsWith(".mui", StringComparison.OrdinalIgnoreCase);
					if (flag4)
					{
						text3 = text3.Substring(0, text3.Length - 4);
					}
					bool flag5 = ClickFixDetector.WatchedExecutables.Contains(text3);
					if (flag5)
					{
						text2 = text3.ToLowerInvariant();
					}
				}
				catch
				{
				}
				bool flag6 = false;
				try
				{
					Monitor.Enter(ClickFixDetector.ExecutableNameCache, ref flag6);
					// The lock is released while the file is read, so two threads can resolve the
					// same path; the later write simply overwrites the earlier one.
					bool flag7 = ClickFixDetector.ExecutableNameCache.Count > 5000;
					if (flag7)
					{
						ClickFixDetector.ExecutableNameCache.Clear();
					}
					ClickFixDetector.ExecutableNameCache[path] = text2;
				}
				finally
				{
					if (flag6)
					{
						Monitor.Exit(ClickFixDetector.ExecutableNameCache);
					}
				}
				result = text2;
			}
			return result;
		}

		/// <summary>
		/// Subscribes to process-start events; until this runs, only outbound connections are
		/// checked.
		/// </summary>
		public static void Start()
		{
			ProcessStartWatcher.Started += ClickFixDetector.OnProcessStarted;
		}

		/// <summary>Checks a watched program's command and the processes that started it. A command that only needs logging is
		/// recorded; a blocked one has the program and the console shells above it ended, and is recorded, shown and alerted.</summary>
		private static void HandleDetection(string path, string name, int pid, string address, int port, Action<string> log, bool atStart = false)
		{
			// The process's own command line is read first; ancestors are listed nearest first, at
			// most six of them.
			string commandLine = ScriptResolver.ReadCommandLine(pid);
			List<ClickFixDetector.ProcessEntry> parents = new List<ClickFixDetector.ProcessEntry>();
			// Command lines are read only for console-host ancestors, because EvaluateCommand
			// merges only theirs.
			foreach (WinFwView.ProcessTree.Parent parent in WinFwView.ProcessTree.ParentsOf(pid, 6))
			{
				parents.Add(new ClickFixDetector.ProcessEntry
				{
					Name = parent.Name,
					Pid = parent.Pid,
					StartUtc = parent.StartUtc,
					CommandLine = (ClickFixDetector.ConsoleHostNames.Contains(parent.Name) ? ScriptResolver.ReadCommandLine(parent.Pid) : "")
				});
			}
			ClickFixDetector.DetectionResult detection = ClickFixDetector.EvaluateCommand(name, commandLine, parents, atStart, null);
			// The script-block fallback runs only on the connection path, because a fresh console
			// has logged nothing yet at start.
			bool flag = detection == null && !atStart;
			if (flag)
			{
				detection = ClickFixDetector.CheckScriptBlockLog(name, pid, commandLine, parents);
			}
			bool flag2 = detection == null;
			if (!flag2)
			{
				// A process blocked at start is stamped, so its outbound connections are skipped
				// for the next 30 minutes.
				if (atStart)
				{
					lock (ClickFixDetector.RecentlyChecked)
					{
						ClickFixDetector.RecentlyChecked[pid] = DateTime.UtcNow;
					}
				}
				// The ancestor chain is rendered as text for the history, log and alert details.
				string chain = WinFwView.ProcessTree.Text(parents.Select(new Func<ClickFixDetector.ProcessEntry, WinFwView.ProcessTree.Parent>(ClickFixDetector.ToParent)).ToList());
				Dictionary<string, string> details = new Dictionary<string, string>();
				details.Add("Program", path);
				details.Add("Started by", chain);
				// ProcessName carries the captured script text when the finding came from the
				// script-block log; otherwise the command line is used, cut to 1000 characters.
				details.Add("Command line", ClickFixDetector.Truncate(detection.ProcessName ?? commandLine, 1000));
				details.Add("Address", (address.Length > 0) ? address : "(stopped at its start - before any connection)");
				bool flag3 = detection.Action == "log";
				if (flag3)
				{
					HistoryStore.Record("traffic", address, port, path, "clickfix", detection.Reason, "logged - typed in a console", false, 0);
				}
				else
				{
					List<string> ended = new List<string>();
					bool killed = ScriptResolver.KillProcess(pid);
					if (killed)
					{
						ended.Add(name + " (" + pid + ")");
					}
					// After the process itself, ancestors are ended from the nearest upward while
					// they are console hosts. The first other ancestor (explorer, a terminal, an
					// app) stops the loop and is left running.
					using (IEnumerator<ClickFixDetector.ProcessEntry> enumerator2 = parents.GetEnumerator())
					{
						while (enumerator2.MoveNext())
						{
							ClickFixDetector.ProcessEntry ancestor = enumerator2.Current;
							bool isNotShellProcess = !ClickFixDetector.ConsoleHostNames.Contains(ancestor.Name);
							if (isNotShellProcess)
							{
								break;
							}
							bool ancestorKilled = ScriptResolver.KillProcess(ancestor.Pid);
							if (ancestorKilled)
							{
								ended.Add(ancestor.Name + " (" + ancestor.Pid + ")");
							}
						}
					}
					// Lists the processes that were actually ended. If none could be ended, the
					// text says so, and the alert is raised anyway.
					string text2 = (ended.Count > 0) ? ("ended: " + string.Join(", ", ended.ToArray())) : "could NOT end the process (already gone or no access)";
					// Chooses the user message: started by an app (no new console and a source
					// other than explorer.exe), the Run dialog (explorer.exe source without a new
					// console), or a pasted command in a new console.
					string text3 = (!detection.OpensNewConsole && !(detection.SourceProcess == "explorer.exe")) ? ("Malicious command blocked: " + name + " was started by " + ClickFixDetector.DescribeParent(detection.SourceProcess) + " to reach the internet. Quametix ended it - no action is needed. Be careful with the document, e-mail or web page you just opened.") : ((!detection.OpensNewConsole) ? ("Malicious command blocked: a command entered in the Windows Run dialog tried to download and run software from the internet (" + name + "). Quametix ended it - no action is needed. If a website asked you to paste a command into Windows, do not follow its instructions.") : ("Malicious command blocked: a command pasted into a newly opened PowerShell or Terminal window tried to download and run software from the internet (" + name + "). Quametix ended it - no action is needed. If a website asked you to paste a command into Windows, do not follow its instructions."));
					bool flag4 = log != null;
					if (flag4)
					{
						log(string.Concat(new string[]
						{
							"clickfix: ",
							detection.Reason,
							" - ",
							text2,
							" (",
							path,
							", started by ",
							chain,
							")"
						}));
					}
					HistoryStore.Record("traffic", address, port, path, "clickfix", detection.Reason, text2, false, 2);
					// The recent-event id is the first 12 hex digits of a new GUID.
					TrafficMonitor.AddRecentEvent(Guid.NewGuid().ToString("N").Substring(0, 12), "traffic", "clickfix", path, text3, text2, 2);
					TrafficMonitor.PublishSnapshot();
					details["Detail"] = detection.Reason;
					details["Action"] = text2;
					AlertService.Raise("clickfix", text3, details);
				}
			}
		}

		/// <summary>Second look at a fresh PowerShell console that was opened from Explorer: its script-block log is read
		/// for a command that downloads and runs a program. When that does not settle it while the console is young, the
		/// process may be checked again a few seconds later.</summary>
		private static ClickFixDetector.DetectionResult CheckScriptBlockLog(string name, int pid, string commandLine, List<ClickFixDetector.ProcessEntry> parents)
		{
			// The process itself is described as the shell, with its start time, for the freshness
			// test.
			ClickFixDetector.ProcessEntry entry = new ClickFixDetector.ProcessEntry
			{
				Name = name,
				Pid = pid,
				CommandLine = (commandLine ?? ""),
				StartUtc = WinFwView.ProcessTree.GetStartTimeUtc(pid)
			};
			// Only a young, bare PowerShell console opened from Explorer is worth reading the log
			// for.
			bool flag = !ClickFixDetector.IsPowerShellDownloader(name, entry, parents, DateTime.UtcNow);
			ClickFixDetector.DetectionResult result;
			if (flag)
			{
				result = null;
			}
			else
			{
				bool core = string.Equals(name, "pwsh.exe", StringComparison.OrdinalIgnoreCase);
				bool flag2 = !ClickFixDetector.IsScriptBlockLoggingEnabled(core);
				if (flag2)
				{
					result = null;
				}
				else
				{
					// The logs of the last 130 seconds are scanned newest first, and the first
					// risky block decides.
					foreach (KeyValuePair<string, string> block in ClickFixDetector.ReadScriptBlocks(pid, core, 130))
					{
						string risk = ClickFixDetector.DescribePowerShellRisk(block.Key, block.Value);
						bool flag3 = risk != null;
						if (flag3)
						{
							return new ClickFixDetector.DetectionResult
							{
								Action = "block",
								SourceProcess = "explorer.exe",
								OpensNewConsole = true,
								ProcessName = block.Key,
								Reason = "a command pasted into a new PowerShell window downloads and runs a program (" + risk + ") - the \"press Windows+X, open Terminal and paste\" scam (ClickFix, Win+X variant)"
							};
						}
					}
					// If nothing was found and the console is still under 120 seconds old, the
					// process is set up to be checked again soon.
					bool flag4 = (DateTime.UtcNow - entry.StartUtc).TotalSeconds < 120.0;
					if (flag4)
					{
						lock (ClickFixDetector.RecentlyChecked)
						{
							// The stamp is now − 30 min + 3 s. HandleOutboundConnection skips
							// while the elapsed time is under 30 minutes, that is for the next 3
							// seconds, so a connection after that runs this check again.
							ClickFixDetector.RecentlyChecked[pid] = DateTime.UtcNow - TimeSpan.FromMinutes(30.0) + TimeSpan.FromSeconds(3.0);
						}
					}
					result = null;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the display name for a known app, otherwise the raw process name, or "another
		/// program" when that is null.
		/// </summary>
		private static string DescribeParent(string processName)
		{
			string result;
			string displayName;
			bool flag = !ClickFixDetector.AppDisplayNames.TryGetValue(processName ?? "", out displayName);
			if (flag)
			{
				result = (processName ?? "another program");
			}
			else
			{
				result = displayName;
			}
			return result;
		}

		/// <summary>
		/// A 1005-character text becomes its first 1000 characters followed by "...".
		/// </summary>
		private static string Truncate(string text, int maxLength)
		{
			text = (text ?? "");
			return (text.Length <= maxLength) ? text : (text.Substring(0, maxLength) + "...");
		}

		/// <summary>
		/// Key selector used when pruning RecentlyChecked.
		/// </summary>
		private static int KeyOf(KeyValuePair<int, DateTime> entry)
		{
			return entry.Key;
		}

		/// <summary>
		/// Runs on the event's own thread. Disabled or unlicensed state and unwatched names return
		/// before any process data is read.
		/// </summary>
		private static void OnProcessStarted(int pid, string path)
		{
			bool flag = !ClickFixDetector.IsEnabled || !LicenseManager.Active;
			if (flag)
			{
				return;
			}
			string name = ClickFixDetector.ResolveExecutableName(path);
			bool flag2 = name == null;
			if (flag2)
			{
				return;
			}
			// At start there is no address or port yet, so "" and 0 are passed, and atStart
			// changes how EvaluateCommand judges the command.
			ClickFixDetector.HandleDetection(path, name, pid, "", 0, ClickFixDetector.LogSink, true);
		}

		/// <summary>
		/// Only the name and pid are carried over, which is what the chain text needs.
		/// </summary>
		private static WinFwView.ProcessTree.Parent ToParent(ClickFixDetector.ProcessEntry entry)
		{
			return new WinFwView.ProcessTree.Parent
			{
				Name = entry.Name,
				Pid = entry.Pid
			};
		}

		/// <summary>
		/// Default LogSink that discards messages.
		/// </summary>
		private static void IgnoreLog(string message)
		{
		}

		/// <summary>
		/// One process in a chain: the process itself or one of its ancestors.
		/// </summary>
		internal sealed class ProcessEntry
		{
			public int Pid;

			/// <summary>
			/// MinValue means the start time is unknown, and IsLaunchedFromExplorer then returns
			/// false.
			/// </summary>
			public DateTime StartUtc;

			public string Name = "";

			public string CommandLine = "";
		}

		/// <summary>
		/// Outcome of EvaluateCommand or CheckScriptBlockLog; null means nothing was found.
		/// </summary>
		internal sealed class DetectionResult
		{
			/// <summary>
			/// Holds the captured script-block text when set; HandleDetection shows it in place of
			/// the command line.
			/// </summary>
			public string ProcessName;

			/// <summary>
			/// Marks a paste into a newly opened console and selects that wording for the user
			/// message.
			/// </summary>
			public bool OpensNewConsole;

			/// <summary>
			/// "block" or "log"; HandleDetection treats any value other than "log" as a block.
			/// </summary>
			public string Action = "";

			public string Reason = "";

			public string SourceProcess = "";
		}

		/// <summary>
		/// Holds one normalized host so that MatchesDomain can serve as a predicate for Any.
		/// </summary>
		private sealed class DomainMatcher
		{
			public string Host;

			public bool MatchesDomain(string domain)
			{
				// An exact, case-sensitive match, or a dotted suffix match; Host is already
				// lowercased by AllHostsTrusted.
				return this.Host == domain || this.Host.EndsWith("." + domain, StringComparison.Ordinal);
			}
		}
	}
}
