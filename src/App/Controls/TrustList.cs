/*
 * Keeps the user's trust list for programs, folders and scripts, plus a capped list of behaviours
 * already seen, both as delimited strings in the protection settings. The All property parses the
 * trust string into TrustEntry objects on every call, and each writer rebuilds the list from All,
 * filters it, and saves it back through SaveEntries using each entry's Raw form. The IsTrusted
 * methods re-read All and match by normalized path, then by upper-case hash, then by recorded
 * signer. The known-behaviour store turns a kind, a program path and a detail into a key and
 * remembers up to MaxKnownBehaviours of them, dropping the oldest first.
 */
namespace App.Controls {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

	internal static class TrustList
	{
		// The trusted programs live as one entry list in the protection settings.
		// A folder entry trusts every program in that directory; a file entry binds
		// trust to the file's content hash (or its signer, when it has one).
		public const string TrustedProgramsKey = "TrafficTrustedPrograms";

		/// <summary>
		/// Stored in place of a script hash to trust every version of that script; AnyVersion tests
		/// for it.
		/// </summary>
		public const string AnyVersionMarker = "ANY";

		public const string KnownBehaviourKey = "TrafficKnownBehaviour";

		/// <summary>
		/// Cap on stored behaviour keys; TryRecordBehaviour trims the oldest ones to keep the list
		/// at this size.
		/// </summary>
		internal const int MaxKnownBehaviours = 200;

        /// <summary>
        /// Entries are separated by ';' and fields by '|'. Any entry that fits none of the three
        /// shapes is dropped here, so the next save through SaveEntries no longer contains it.
        /// </summary>
        public static List<TrustEntry> All {
            get {
				List<TrustEntry> list = new List<TrustEntry>();
				string str = Firewall.ProtectionSettings.GetString("TrafficTrustedPrograms", "");
				char[] ac2 = new char[1];
				ac2[0] = ';';
				string[] array = str.Split(ac2);
				for (int i = 0; i < array.Length; i++)
				{
					string entry = array[i];
					char[] ac2b = new char[1];
					ac2b[0] = '|';
					string[] p = entry.Split(ac2b);
					if (p.Length >= 2 && p[0] == "folder" && p[1].Trim().Length > 0)
					{
						list.Add(new TrustEntry
						{
							Kind = "folder",
							Path = NormalizeEntryPath(p[1])
						});
						continue;
					}
					// A file entry needs a 64-character hash, the length of a hex SHA-256. The
					// signer field is optional and becomes "" when it is missing.
					if (p.Length >= 3 && p[0] == "file" && p[1].Trim().Length > 0 && p[2].Trim().Length == 64)
					{
						list.Add(new TrustEntry
						{
							Kind = "file",
							Path = NormalizeEntryPath(p[1]),
							Hash = p[2].Trim().ToUpperInvariant(),
							Signer = ((p.Length >= 4) ? p[3].Trim() : "")
						});
						continue;
					}
					// A script entry holds either a 64-character hash or the ANY marker in any
					// letter case. Upper-casing turns "any" into "ANY", so AnyVersion still
					// recognizes it.
					if (p.Length >= 4 && p[0] == "script" && p[1].Trim().Length > 0 && p[2].Trim().Length > 0 && (p[3].Trim().Length == 64 || p[3].Trim().ToUpperInvariant() == "ANY"))
					{
						list.Add(new TrustEntry
						{
							Kind = "script",
							Path = NormalizeEntryPath(p[1]),
							ScriptName = p[2].Trim(),
							Hash = p[3].Trim().ToUpperInvariant(),
							Signer = ((p.Length >= 5) ? p[4].Trim() : "")
						});
						continue;
					}
				}
				return list;
			}
        }

        /// <summary>
        /// If GetFullPath throws, the result of NormalizePath is kept. Trailing backslashes are
        /// trimmed so stored and looked-up paths compare equally; for example "C:\Tools\" becomes
        /// "C:\Tools".
        /// </summary>
        private static string NormalizeEntryPath(string raw)
		{
			string path = Firewall.TrustedPrograms.NormalizePath(raw);
			try
			{
				path = Path.GetFullPath(path);
			}
			catch
			{
			}
			return path.TrimEnd('\\');
		}

        /// <summary>
        /// Checks in a fixed order: folder entries first, then a file entry's hash, then its
        /// signer. hashOf and GetSigner are only called when an earlier step has not already
        /// decided the result.
        /// </summary>
        public static bool IsTrustedFile(string path, Func<string, string> hashOf)
		{
			List<TrustEntry> list;
			List<TrustEntry> list2;

			if (string.IsNullOrEmpty(path) || path == "System")
			{
				return false;
			}
			string full = NormalizeEntryPath(path);
			list = All;
			if (list.Count == 0)
			{
				return false;
			}
			foreach (TrustEntry p in list)
			{
				// Adding "\\" means C:\Tools covers C:\Tools\a.exe and files in deeper subfolders,
				// but not C:\Tools2\a.exe.
				if (p.Kind == "folder" && full.StartsWith(p.Path + "\\", StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			list2 = list.Where((TrustEntry p) => p.Kind == "file" && string.Equals(p.Path, full, StringComparison.OrdinalIgnoreCase)).ToList();
			if (list2.Count == 0)
			{
				return false;
			}
			// The caller's hash is upper-cased to match stored hashes, and a null hash becomes "".
			// A result that is not 64 characters long never matches a stored hash.
			string hash = (hashOf(path) ?? "").ToUpperInvariant();
			if (hash.Length == 64 && list2.Any((TrustEntry p) => p.Hash == hash))
			{
				return true;
			}
			if (!list2.Any((TrustEntry p) => p.Signer.Length > 0))
			{
				return false;
			}
			string subject = TrafficMonitor.GetSigner(path);
			// Signer names are compared case-sensitively.
			return !string.IsNullOrEmpty(subject) && list2.Any((TrustEntry p) => string.Equals(p.Signer, subject, StringComparison.Ordinal));
		}

		/// <summary>
		/// Returns an error message for the user, or null once the entry is saved.
		/// </summary>
		public static string AddTrustEntry(string text, bool wholeFolder, Func<string, string> hashOf)
		{
			string processPath = NormalizeEntryPath(text);
			// Requires a drive-qualified path such as "X:\...".
			if (processPath.Length == 0 || processPath.IndexOf(":\\", StringComparison.Ordinal) < 0)
			{
				return "no file path for this program";
			}
			TrustEntry candidate;
			if (wholeFolder)
			{
				string folder = NormalizeEntryPath(Path.GetDirectoryName(processPath) ?? "");
				// After the trailing backslash is trimmed, a drive root such as "C:\" becomes "C:"
				// (length 2) and is refused here.
				if (!(folder.Length > 3))
				{
					return "a whole drive cannot be trusted - choose this exact file instead";
				}
				if (folder.StartsWith(NormalizeEntryPath(Environment.GetFolderPath(Environment.SpecialFolder.Windows)), StringComparison.OrdinalIgnoreCase))
				{
					return "the Windows folder cannot be trusted as a folder";
				}
				candidate = new TrustEntry
				{
					Kind = "folder",
					Path = folder
				};
			}
			else
			{
				string hash = hashOf(processPath);
				if (string.IsNullOrEmpty(hash) || hash.Length != 64)
				{
					return "the file could not be read";
				}
				candidate = new TrustEntry
				{
					Kind = "file",
					Path = processPath,
					Hash = hash.ToUpperInvariant(),
					Signer = CleanField(TrafficMonitor.GetSigner(processPath))
				};
			}
			// Removes an identical entry and, when both are file entries, any other file entry for
			// the same path. Re-trusting a changed exe therefore replaces its old hash instead of
			// adding a second entry.
			List<TrustEntry> list = All.Where((TrustEntry p) => p.Raw != candidate.Raw && (!(p.Kind == "file" && candidate.Kind == "file") || !string.Equals(p.Path, candidate.Path, StringComparison.OrdinalIgnoreCase))).ToList();
			list.Add(candidate);
			SaveEntries(list);
			return null;
		}

		/// <summary>
		/// Matches script entries by program path and cleaned script source. The stored hash or ANY
		/// decides first, and the signer is only used when no hash matches.
		/// </summary>
		public static bool IsTrustedProgram(string programPath, ScriptPackage package)
		{
			List<TrustEntry> list;
			if (package == null || !package.CanTrust || string.IsNullOrEmpty(programPath))
			{
				return false;
			}
			string path = NormalizeEntryPath(programPath);
			string current = package.Hash.ToUpperInvariant();
			list = All.Where((TrustEntry p) => p.Kind == "script" && string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase) && p.ScriptName == CleanField(package.Source)).ToList();
			if (list.Any((TrustEntry p) => p.Hash == current || p.AnyVersion))
			{
				return true;
			}
			// An edited script stays trusted only when its live signer matches the
			// signer the entry recorded.
			if (!list.Any((TrustEntry p) => p.Signer.Length > 0))
			{
				return false;
			}
			string signer = ScriptResolver.ScriptPathOf(package);
			return !string.IsNullOrEmpty(signer) && list.Any((TrustEntry p) => string.Equals(p.Signer, signer, StringComparison.Ordinal));
		}

		public static bool IsTrustedScript(string programPath, string scriptPath)
		{
			if (string.IsNullOrEmpty(programPath) || string.IsNullOrEmpty(scriptPath))
			{
				return false;
			}
			string scriptFullPath;
			try
			{
				// The script path is made absolute and lower-cased before it is compared with
				// stored ScriptName values.
				scriptFullPath = CleanField(Path.GetFullPath(scriptPath).ToLowerInvariant());
			}
			catch
			{
				return false;
			}
			string path = NormalizeEntryPath(programPath);
			return All.Any((TrustEntry p) => p.Kind == "script" && string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase) && p.ScriptName == scriptFullPath);
		}

		/// <summary>
		/// Returns an error message for the user, or null once the entry is saved. An anyVersion
		/// entry stores ANY instead of the hash and never records a signer.
		/// </summary>
		public static string TrustScript(string programPath, string scriptPath, string scriptHash, bool anyVersion = false)
		{
			if (string.IsNullOrEmpty(scriptPath) || string.IsNullOrEmpty(scriptHash) || scriptHash.Length != 64)
			{
				return "only a script file can be trusted (not inline code)";
			}
			TrustEntry candidate = new TrustEntry
			{
				Kind = "script",
				Path = NormalizeEntryPath(programPath),
				ScriptName = CleanField(scriptPath),
				Hash = anyVersion ? "ANY" : scriptHash.ToUpperInvariant()
			};
			if (!anyVersion && ScriptResolver.HasScriptExtension(scriptPath))
			{
				candidate.Signer = CleanField(TrafficMonitor.GetSigner(scriptPath));
			}
			// Replaces any script entry with the same program path and script name, so each pair
			// has at most one entry.
			List<TrustEntry> list = All.Where((TrustEntry p) => !(p.Kind == "script" && string.Equals(p.Path, candidate.Path, StringComparison.OrdinalIgnoreCase)) || !(p.ScriptName == candidate.ScriptName)).ToList();
			list.Add(candidate);
			SaveEntries(list);
			return null;
		}

		/// <summary>
		/// Removes the two delimiters so a value cannot split or add fields when Raw is saved and
		/// parsed again.
		/// </summary>
		private static string CleanField(string aa)
		{
			return (aa ?? "").Replace(";", "").Replace("|", "").Trim();
		}

		/// <summary>
		/// Removes by exact Raw text, so the caller must pass a string produced by TrustEntry.Raw.
		/// </summary>
		public static void RemoveTrustEntry(string raw)
		{
			SaveEntries(All.Where((TrustEntry p) => p.Raw != raw).ToList());
		}

		private static void SaveEntries(List<TrustEntry> list)
		{
			Firewall.ProtectionSettings.SetString("TrafficTrustedPrograms", string.Join(";", list.Select((TrustEntry p) => p.Raw).ToArray()));
		}

		/// <summary>
		/// Example: kind "scan", path "C:\Tools\x.exe" and detail "abc" give
		/// "scan|c:\tools\x.exe|ABC". The path is lower-cased and the detail upper-cased, so a
		/// difference in letter case does not create a new key.
		/// </summary>
		internal static string BuildKnownBehaviourKey(string kind, string programPath, string detail)
		{
			return (kind ?? "") + "|" + NormalizeEntryPath(programPath ?? "").ToLowerInvariant() + "|" + (detail ?? "").ToUpperInvariant();
		}

		/// <summary>
		/// Returns true if the key was already stored. Otherwise it adds the key, saves the list
		/// and returns false, so only the first sighting reports false.
		/// </summary>
		public static bool CheckKnownBehaviour(string kind, string programPath, string detail)
		{
			if (string.IsNullOrEmpty(detail))
			{
				return false;
			}
			string stored = Firewall.ProtectionSettings.GetString("TrafficKnownBehaviour", "");
			char[] separator = new char[1];
			separator[0] = ';';
			List<string> known = stored.Split(separator).Where((string s) => s.Length > 0).ToList();
			if (TryRecordBehaviour(known, BuildKnownBehaviourKey(kind, programPath, detail)))
			{
				return true;
			}
			Firewall.ProtectionSettings.SetString("TrafficKnownBehaviour", string.Join(";", known.ToArray()));
			return false;
		}

		public static void RecordBehaviour(string kind, string programPath, string detail)
		{
			// Only "port25" and "scan" behaviours are recorded, and the known or new result is
			// ignored.
			if ((kind == "port25" || kind == "scan") && !string.IsNullOrEmpty(programPath) && !string.IsNullOrEmpty(detail))
			{
				CheckKnownBehaviour(kind, programPath, detail);
			}
		}

		public static bool IsTrustedForAnyVersion(string programPath, ScriptPackage package)
		{
			if (package == null || !package.CanTrust || string.IsNullOrEmpty(programPath))
			{
				return false;
			}
			string path = NormalizeEntryPath(programPath);
			return All.Any((TrustEntry p) => p.AnyVersion && string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase) && p.ScriptName == CleanField(package.Source));
		}

		/// <summary>
		/// Changes known in place. With 200 keys stored, adding a new one gives 201, and
		/// RemoveRange(0, 1) drops the oldest key.
		/// </summary>
		internal static bool TryRecordBehaviour(List<string> known, string key)
		{
			if (known.Contains(key))
			{
				return true;
			}
			known.Add(key);
			if (known.Count > MaxKnownBehaviours)
			{
				known.RemoveRange(0, known.Count - MaxKnownBehaviours);
			}
			return false;
		}

		internal sealed class TrustEntry
		{
			/// <summary>
			/// Text for showing the entry to the user. A signer or ANY wording takes the place of
			/// the shortened hash.
			/// </summary>
			public string Text {
				get {
					if (Kind == "folder")
					{
						return "every program in " + Path;
					}
					if (Kind == "script")
					{
						return "the script " + ScriptName + " run by " + System.IO.Path.GetFileName(Path)
							+ (AnyVersion ? " (every version of this file - also after edits)"
								: Signer.Length > 0 ? " (signed by " + Signer + " - stays trusted after updates)"
								: " (this script file, SHA-256 " + Short + ")");
					}
					return Signer.Length > 0
						? Path + " (signed by " + Signer + " - stays trusted after updates)"
						: Path + " (this file, SHA-256 " + Short + ")";
				}
			}

			public bool AnyVersion {
				get {
					return Kind == "script" && Hash == "ANY";
				}
			}

			private string Short {
				get {
					return Hash.Length >= 12 ? Hash.Substring(0, 12) + "..." : Hash;
				}
			}

			/// <summary>
			/// Serialized form in the same field order that All parses. The signer field is left
			/// out when it is empty.
			/// </summary>
			public string Raw {
				get {
					if (Kind == "folder")
					{
						return "folder|" + Path;
					}
					if (Kind == "script")
					{
						return "script|" + Path + "|" + ScriptName + "|" + Hash + (Signer.Length > 0 ? "|" + Signer : "");
					}
					return "file|" + Path + "|" + Hash + (Signer.Length > 0 ? "|" + Signer : "");
				}
			}

			public string Kind = "";
			public string Path = "";
			public string Hash = "";
			public string ScriptName = "";
			public string Signer = "";
		}
	}
}
