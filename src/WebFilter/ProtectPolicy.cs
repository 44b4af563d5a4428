/*
 * Holds the web request filtering policy and keeps it on disk. The policy has a mode, a
 * block/report/ban action for each rule, allow and deny lists for HTTP methods and file
 * extensions, substring filters, and a URL length limit. Serialize writes the policy as key=value
 * lines and Parse reads them back into a fresh default policy, so any key the file leaves out
 * keeps its default. Current reads the settings file and caches the result against the file's
 * last-write time. Save writes Serialize's output back through SettingsStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;

using App.Controls;

namespace WebFilter
{
	/// <summary>
	/// Three on/off actions, stored as a three-character string of '1' and '0' in the order Block,
	/// Report, Ban.
	/// </summary>
	internal sealed class AccessFlags
	{
		public bool Block;

		public bool Report;

		public bool Ban;

		public string Flags
		{
			get
			{
				// With Block and Ban on and Report off, this gives "101".
				return (this.Block ? "1" : "0") + (this.Report ? "1" : "0") + (this.Ban ? "1" : "0");
			}
		}

		public static AccessFlags Parse(string text)
		{
			// Padding with "000" makes the string at least three characters long, so the indexes
			// below can never go out of range. Null or "" gives all off, and "1" gives Block only.
			// Any character other than '1' counts as off, and characters past the third are
			// ignored.
			text = (text ?? "") + "000";
			return new AccessFlags
			{
				Block = (text[0] == '1'),
				Report = (text[1] == '1'),
				Ban = (text[2] == '1')
			};
		}
	}
	internal sealed class FilterPolicy
	{
		public static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix\\webfilter.txt");

		/// <summary>
		/// The cache is shared by all callers of Current and is replaced only when the file's write
		/// time changes.
		/// </summary>
		private static FilterPolicy cached;

		/// <summary>
		/// Holds the write time seen when the cached policy was built, or DateTime.MinValue if the
		/// file did not exist.
		/// </summary>
		private static DateTime cachedWriteTime;

		/// <summary>
		/// Parse accepts only "off", "learn" or "enforce" here, and Enforcing is true only for
		/// "enforce".
		/// </summary>
		public string mode = "learn";

		/// <summary>
		/// DateTime.MinValue means not set yet; Current replaces it with the current UTC time when
		/// it loads a policy.
		/// </summary>
		public DateTime learnStart = DateTime.MinValue;

		public AccessFlags doubleRule = AccessFlags.Parse("111");

		public AccessFlags highBitRule = AccessFlags.Parse("010");

		public AccessFlags urlLengthRule = AccessFlags.Parse("110");

		/// <summary>
		/// Parse takes a value from the file only if it lies between 256 and 65536.
		/// </summary>
		public int maxUrlLength = 2048;

		public List<string> allowedMethods = new List<string>
		{
			"GET",
			"HEAD",
			"POST",
			"OPTIONS"
		};

		public List<string> deniedMethods = new List<string>
		{
			"CONNECT",
			"TRACE",
			"TRACK",
			"DEBUG",
			"PROPFIND",
			"PROPPATCH",
			"MKCOL",
			"COPY",
			"MOVE",
			"LOCK",
			"UNLOCK"
		};

		public AccessFlags methodRule = AccessFlags.Parse("011");

		public List<string> allowedExtensions = new List<string>();

		public List<string> deniedExtensions = new List<string>
		{
			"bat",
			"cmd",
			"com",
			"htw",
			"ida",
			"idq",
			"htr",
			"idc",
			"printer",
			"bak",
			"old",
			"sql",
			"swp"
		};

		public AccessFlags extensionRule = AccessFlags.Parse("011");

		/// <summary>
		/// Each pattern is paired with its actions. If the file has even one filter= line, this
		/// whole default list is replaced instead of extended.
		/// </summary>
		public List<KeyValuePair<string, AccessFlags>> filters = new List<KeyValuePair<string, AccessFlags>>
		{
			new KeyValuePair<string, AccessFlags>("SYSTEM32", AccessFlags.Parse("111")),
			new KeyValuePair<string, AccessFlags>("CMD.EXE", AccessFlags.Parse("111")),
			new KeyValuePair<string, AccessFlags>("../", AccessFlags.Parse("111")),
			new KeyValuePair<string, AccessFlags>("..\\", AccessFlags.Parse("111"))
		};

		public bool Enforcing
		{
			get
			{
				return this.mode == "enforce";
			}
		}

		/// <summary>
		/// Emits one line per setting in the format Parse reads. An empty list gives a line such as
		/// "ext.allowed=", which Parse reads back as an empty list.
		/// </summary>
		public IEnumerable<string> Serialize()
		{
			yield return "# Quametix web filtering (Inbound > Web filtering) - flags: Block Report Ban (1 = on)";
			yield return "mode=" + mode;
			yield return "learnstart=" + learnStart.Ticks;
			yield return "double=" + doubleRule.Flags;
			yield return "highbit=" + highBitRule.Flags;
			// Puts the flags and the limit in one value, separated by '|', for example "110|2048".
			yield return "urllength=" + urlLengthRule.Flags + "|" + maxUrlLength;
			yield return "methods=" + methodRule.Flags;
			yield return "methods.allowed=" + string.Join(",", allowedMethods.ToArray());
			yield return "methods.denied=" + string.Join(",", deniedMethods.ToArray());
			yield return "ext=" + extensionRule.Flags;
			yield return "ext.allowed=" + string.Join(",", allowedExtensions.ToArray());
			yield return "ext.denied=" + string.Join(",", deniedExtensions.ToArray());
			foreach (KeyValuePair<string, AccessFlags> current in filters)
			{
				// The pattern comes after the first '|', and Parse splits at that first bar, so a
				// pattern that itself contains '|' survives the round trip.
				yield return "filter=" + current.Value.Flags + "|" + current.Key;
			}
		}

		/// <summary>
		/// Skips blank lines, '#' comments, unknown keys, and lines with no '=' or with '=' as the
		/// first character. A repeated key overwrites the earlier value, except filter, whose lines
		/// accumulate.
		/// </summary>
		public static FilterPolicy Parse(IEnumerable<string> lines)
		{
			FilterPolicy policy = new FilterPolicy();
			bool filtersReplaced = false;
			foreach (string line in (lines ?? new string[0]))
			{
				string trimmed = (line ?? "").Trim();
				if (!(trimmed.Length == 0) && trimmed[0] != '#')
				{
					int separator = trimmed.IndexOf('=');
					if (separator > 0)
					{
						// The key is trimmed and compared in lower case, but the value is not
						// trimmed. So "mode= enforce" fails the exact match below and leaves the
						// mode unchanged.
						string key = trimmed.Substring(0, separator).Trim().ToLowerInvariant();
						string value = trimmed.Substring(separator + 1);
						if (key == "mode")
						{
							if (value == "off" || value == "learn" || value == "enforce")
							{
								policy.mode = value;
							}
						}
						else if (key == "learnstart")
						{
							long ticks;
							// Ticks that are negative, unparsable or beyond DateTime.MaxValue are
							// ignored, so learnStart stays unset.
							if (long.TryParse(value, out ticks) && ticks >= 0L && ticks <= DateTime.MaxValue.Ticks)
							{
								policy.learnStart = new DateTime(ticks, DateTimeKind.Utc);
							}
						}
						else if (key == "double")
						{
							policy.doubleRule = AccessFlags.Parse(value);
						}
						else if (key == "highbit")
						{
							policy.highBitRule = AccessFlags.Parse(value);
						}
						else if (key == "urllength")
						{
							string[] parts = value.Split(new char[]
							{
								'|'
							});
							// The flags part is always applied, even when the length is missing or
							// out of range.
							policy.urlLengthRule = AccessFlags.Parse(parts[0]);
							int length;
							if (parts.Length > 1 && int.TryParse(parts[1], out length) && length >= 256 && length <= 65536)
							{
								policy.maxUrlLength = length;
							}
						}
						else if (key == "methods")
						{
							policy.methodRule = AccessFlags.Parse(value);
						}
						else if (key == "methods.allowed")
						{
							// Method names are stored in upper case and extensions in lower case,
							// whatever case the file used.
							policy.allowedMethods = SplitList(value).Select((string item) => item.ToUpperInvariant()).ToList<string>();
						}
						else if (key == "methods.denied")
						{
							policy.deniedMethods = SplitList(value).Select((string item) => item.ToUpperInvariant()).ToList<string>();
						}
						else if (key == "ext")
						{
							policy.extensionRule = AccessFlags.Parse(value);
						}
						else if (key == "ext.allowed")
						{
							policy.allowedExtensions = SplitList(value).Select((string item) => item.ToLowerInvariant()).ToList<string>();
						}
						else if (key == "ext.denied")
						{
							policy.deniedExtensions = SplitList(value).Select((string item) => item.ToLowerInvariant()).ToList<string>();
						}
						else if (key == "filter")
						{
							// The first filter line clears the defaults. Later filter lines then
							// add to the list the file builds.
							if (!filtersReplaced)
							{
								policy.filters = new List<KeyValuePair<string, AccessFlags>>();
								filtersReplaced = true;
							}
							int bar = value.IndexOf('|');
							if (bar >= 0)
							{
								string pattern = value.Substring(bar + 1);
								// Keeps patterns of 1 to 200 characters. A line with no '|' or a
								// bad length adds nothing, but it has still cleared the default
								// filters.
								if (pattern.Length > 0 && pattern.Length <= 200)
								{
									policy.filters.Add(new KeyValuePair<string, AccessFlags>(pattern, AccessFlags.Parse(value.Substring(0, bar))));
								}
							}
						}
					}
				}
			}
			return policy;
		}

		/// <summary>
		/// Splits on commas, trims spaces and leading dots (".bak" becomes "bak"), and drops empty
		/// items. It then removes duplicates that differ only in case, keeping the first one.
		/// </summary>
		private static List<string> SplitList(string text)
		{
			char[] separator = new char[]
			{
				','
			};
			IEnumerable<string> items = text.Split(separator).Select((string item) => item.Trim().TrimStart(new char[]
			{
				'.'
			}));
			return items.Where((string item) => item.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList<string>();
		}

		public static FilterPolicy Current
		{
			get
			{
				FilterPolicy result;
				try
				{
					// A missing file gives DateTime.MinValue as the write time. The default policy
					// is then cached under that key.
					DateTime writeTime = File.Exists(FilterPolicy.ConfigPath) ? File.GetLastWriteTimeUtc(FilterPolicy.ConfigPath) : DateTime.MinValue;
					if (FilterPolicy.cached != null && writeTime == FilterPolicy.cachedWriteTime)
					{
						result = FilterPolicy.cached;
					}
					else
					{
						string[] lines;
						string error;
						// If the read fails, the defaults are used and cached under this write
						// time, so the file is not read again until it changes.
						FilterPolicy policy = (writeTime != DateTime.MinValue && SettingsStore.TryReadLines(FilterPolicy.ConfigPath, false, out lines, out error)) ? FilterPolicy.Parse(lines) : new FilterPolicy();
						if (policy.learnStart == DateTime.MinValue)
						{
							policy.learnStart = DateTime.UtcNow;
						}
						FilterPolicy.cached = policy;
						FilterPolicy.cachedWriteTime = writeTime;
						result = policy;
					}
				}
				catch
				{
					// On any exception, returns the last cached policy or fresh defaults, and
					// leaves the cache as it was.
					result = (FilterPolicy.cached ?? new FilterPolicy());
				}
				return result;
			}
		}

		/// <summary>
		/// Returns null on success, or the error text from SettingsStore.
		/// </summary>
		public string Save()
		{
			string error;
			string result;
			if (SettingsStore.TryWriteLines(FilterPolicy.ConfigPath, this.Serialize(), out error))
			{
				result = null;
			}
			else
			{
				result = error;
			}
			return result;
		}
	}
	/// <summary>
	/// Pairs a set of actions with display text.
	/// </summary>
	internal sealed class FilterEntry
	{
		public AccessFlags Flags;

		public string Label = "";

		public string Description = "";
	}
}
