/*
 * Keeps an IP-to-country/network database on disk and answers lookups from it. Update checks
 * whether a check is due, fetches a manifest and then the gzip file from HostName, and hands the
 * bytes to Install. Install verifies the hash, unpacks the file, validates it with Database.Open,
 * writes it, and finally rewrites the pointer file. The Current property notices the new pointer
 * within a minute, memory-maps that file and swaps it in under the sync lock. Lookup normalises
 * the address text and runs a binary search in Database.Find. RunSelfTest exercises all of this
 * against an embedded sample.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Firewall
{
	internal static class GeoIp
	{
		public const string HostName = "geo.vendor.example";

		public const string Attribution = "IP address data powered by IPinfo";

		public const string IpinfoUrl = "https://ipinfo.io";

		/// <summary>
		/// The largest download accepted, in bytes (100 MiB). It bounds Fetch for the database file
		/// and the size a manifest may declare.
		/// </summary>
		public const long MaxFileSize = 104857600L;

		/// <summary>
		/// Base64 gzip sample database used only by RunSelfTest. Its SHA-256 must equal
		/// SampleSha256, or the first self-test check fails.
		/// </summary>
		private const string SampleGz = "H4sIAAAAAAACCnWTz08TQRTH35YfLT8UDTEmJCYvJMRCYAsJesB4KAuUJuVHaCFoQsJ0O21HtjvN7BSyxIsX49E/gcQ7Zw7eTNQ/wIPeuHry6kl8sx2wB5zNdz9vZ96beW9e6xVWtxwA+JN94owRh0lDpIzVIemMdEmaJ8d90hnpknSYApgivusDWDab/H84yZMyb8eBfnqlBp0UCTKZDAyR4PM+wJd9+H5xAD8uDq5omMBrOj22Ycqyz7LfcsBy8JYkDtcdNGSWv/udmWRhwPJNasaxTM4kXiVjbLa7w73Z2840Z6WtnenJszfvlLVNrLH7rT1g7UFrD1qlrfK7Q8k+3uZA0peX+VG4S9wt34EJ4spqGh4TKzsZcI1/JQ1PiRsU95z4cBFgzWROUXtEOQVQI47S0zb+zwBeJ30fhrfEgAG8J47DCHwgPqL1c+IE+X81tdDNfSM+oCx/Es8piV+J/31Imd8CBY87JvcRmCDmO5FWLBDMa4qQlWVHNzFfV8Jnu6HQvIZlzTSPCly1WBhXPn1URyLmSZRgG6yjhBadyAtkp1YPmOKzWAx917/5dn3ZKot6jCXRMvtFZPtStc18QcpGwLFU8hqJZebWuT4NucKtMBAhx0Krut7sTpnV1VqD+yzSOLnHlTiV4SSuiIbQLOB2xXjlF7DCA34kW2gTxXyBLbgh1yVR5UrHWAhklQW47O65QXeqkcwk4Ws7xc2ix+gWQuGbKLq/4jayWk3xKMIa0wzb8oQrup5qjMVtEdYlZptat6OlXE60zbcr5DTOXS+WqPZZDITPw4iiOmGNavQ8XH4xV87jojv/L9xXnGlxzCmTlgwjV6pGzgZGuWo8F7Ec+eemXfRkeEyp035aom6KCKvUQxWjYmGDY11SzzRmAxZTW5fISQZRrsHliVRHXOX8brjbehVNmzo8STeuhY/5Ipa5b1obUwU3edllKszFijmtLqh7xG41uskxYi3erdLnmO2tb9rt/t/+Agh5ZDrQBAAA";

		private const string SampleSha256 = "e4eb28944e57ea1efdaffc769a5c03d56b550a77eef02098a62f9a2f414c9144";

		/// <summary>
		/// Mutable so that RunSelfTest can point every path helper at a temporary folder and
		/// restore it afterwards.
		/// </summary>
		internal static string DataDirectory = global::App.Controls.SettingsStore.DataFolder;

		/// <summary>
		/// Accepts exactly eight digits, optionally followed by a dash and four digits. Every
		/// version used to build a path passes this check first, so DatabasePath cannot leave
		/// DataDirectory.
		/// </summary>
		private static readonly Regex VersionPattern = new Regex("^\\d{8}(-\\d{4})?$");

		/// <summary>
		/// Guards current, previous, lastPointerCheck and pointerWriteTime while the pointer is
		/// re-read and databases are swapped or disposed.
		/// </summary>
		private static readonly object sync = new object();

		private static Database current;

		private static Database previous;

		private static DateTime lastPointerCheck;

		private static DateTime pointerWriteTime;

		/// <summary>
		/// When set, Current returns it directly and ignores the pointer file. The self-test uses
		/// it to look up addresses in the sample without installing anything.
		/// </summary>
		internal static Database ForcedDb;

		/// <summary>
		/// 1 while an Update runs and 0 otherwise; Interlocked.Exchange on it lets only one update
		/// run at a time.
		/// </summary>
		private static int updating;

		private static string PointerFile
		{
			// Plain text holding the version of the database in use. It is written last during
			// Install, so it only ever names a file that has already passed validation.
			get { return Path.Combine(DataDirectory, "ipgeo.current"); }
		}

		private static string StateFile
		{
			get { return Path.Combine(DataDirectory, "ipgeo-check.txt"); }
		}

		internal static string DatabasePath(string version)
		{
			// Builds the file name from the version. Callers check the version with VersionPattern
			// before building a path.
			return Path.Combine(DataDirectory, "ipgeo-" + version + ".bin");
		}

		public static Database Current
		{
			get
			{
				if (ForcedDb != null) return ForcedDb;
				DateTime now = DateTime.UtcNow;
				// Fast path without the lock: the pointer is checked at most once per 60 seconds.
				// The now >= lastPointerCheck test forces a re-check when the clock has gone back.
				if (now - lastPointerCheck < TimeSpan.FromSeconds(60) && now >= lastPointerCheck) return current;
				lock (sync)
				{
					// Repeats the test inside the lock so that threads that queued up behind the
					// first one do not read the pointer again.
					if (now - lastPointerCheck < TimeSpan.FromSeconds(60) && now >= lastPointerCheck) return current;
					lastPointerCheck = now;
					try
					{
						if (!File.Exists(PointerFile)) return current;
						DateTime writeTime = File.GetLastWriteTimeUtc(PointerFile);
						// An unchanged write time means the pointer still names the open database,
						// so the file is not read.
						if (current != null && writeTime == pointerWriteTime) return current;
						string version = File.ReadAllText(PointerFile).Trim();
						// Same version rewritten: only the stored write time is updated, so later
						// calls take the shortcut above.
						if (current != null && version == current.Version)
						{
							pointerWriteTime = writeTime;
							return current;
						}
						// A malformed version or a missing file keeps the current database, which
						// may be null.
						if (!VersionPattern.IsMatch(version) || !File.Exists(DatabasePath(version))) return current;
						var source = new MappedFileSource(DatabasePath(version));
						string error;
						// On failure Open returns null and leaves the source open, so it is
						// disposed here to release the mapping and file handle.
						Database db = Database.Open(source, out error);
						if (db == null)
						{
							source.Dispose();
							return current;
						}
						db.Version = version;
						// The database replaced one swap earlier is disposed only now. The one
						// just replaced stays open until the next swap, so a caller that took it
						// from Current moments earlier can still read from it.
						if (previous != null) previous.Dispose();
						previous = current;
						current = db;
						pointerWriteTime = writeTime;
					}
					catch
					{
					}
					// Any I/O or mapping exception is swallowed and the last good database keeps
					// serving; lastPointerCheck was already advanced, so a retry comes after
					// another 60 seconds.
					return current;
				}
			}
		}

		public static string CurrentVersion
		{
			get
			{
				Database db = Current;
				// Empty string when no database is loaded. Download compares against this value to
				// skip a version it already has.
				return db == null ? "" : db.Version;
			}
		}

		public static LookupResult Lookup(string address)
		{
			Database db = Current;
			// Returns null, not an exception, for no database, null or empty input, text that is
			// not an address, or a lookup that throws.
			if (db == null || string.IsNullOrEmpty(address)) return null;
			string text = address.Trim();
			// Strips an IPv6 zone id such as "%12" before parsing. The check is > 0 so that text
			// starting with '%' is left for TryParse to reject.
			int zone = text.IndexOf('%');
			if (zone > 0) text = text.Substring(0, zone);
			IPAddress ip;
			if (!IPAddress.TryParse(text, out ip)) return null;
			byte[] bytes = ip.GetAddressBytes();
			if (bytes.Length == 16)
			{
				// An IPv4-mapped IPv6 address (ten zero bytes, then two 0xFF bytes, then the IPv4
				// address) is converted to IPv4. It is then searched in the IPv4 table instead of
				// the IPv6 one.
				bool mapped = bytes[10] == 255 && bytes[11] == 255;
				for (int i = 0; i < 10 && mapped; i++)
				{
					if (bytes[i] != 0) mapped = false;
				}
				if (mapped) ip = new IPAddress(new byte[] { bytes[12], bytes[13], bytes[14], bytes[15] });
			}
			try
			{
				return db.Find(ip);
			}
			catch
			{
				return null;
			}
		}

		public static bool Loaded
		{
			get { return Current != null; }
		}

		internal static Manifest ParseManifest(string json, out string error)
		{
			Dictionary<string, object> values;
			error = null;
			try
			{
				var serializer = new JavaScriptSerializer();
				// Caps the JSON text at 1 MiB characters. Download already limits the manifest to
				// 64 KiB, so the cap only matters for other callers.
				serializer.MaxJsonLength = 1048576;
				values = serializer.DeserializeObject(json ?? "") as Dictionary<string, object>;
			}
			catch
			{
				values = null;
			}
			if (values == null)
			{
				error = "the manifest is not readable";
				return null;
			}
			// Reads a key as invariant-culture text, with "" for a missing or null value. A
			// numeric JSON value such as format 1 therefore becomes "1" and passes the format
			// test.
			Func<string, string> get = key =>
			{
				object value;
				return (values.TryGetValue(key, out value) && value != null) ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
			};
			var manifest = new Manifest();
			manifest.Version = get("version");
			manifest.Sha256 = get("sha256").ToLowerInvariant();
			manifest.Url = get("url");
			long size;
			// A size that fails to parse stays 0 and is reported below as "bad size".
			long.TryParse(get("size"), out size);
			manifest.Size = size;
			// Only the first failed rule is reported. The URL must be exactly "/file/" plus the
			// version, so the download path is fixed by the already checked version and cannot
			// point elsewhere.
			if (get("format") != "1") error = "unknown format";
			else if (!VersionPattern.IsMatch(manifest.Version)) error = "bad version";
			else if (!Regex.IsMatch(manifest.Sha256, "^[0-9a-f]{64}$")) error = "bad sha256";
			else if (manifest.Size <= 0L || manifest.Size > MaxFileSize) error = "bad size";
			else if (manifest.Url != "/file/" + manifest.Version) error = "bad file path";
			return error == null ? manifest : null;
		}

		/// <summary>
		/// Returns null when a check should run, or otherwise a reason to skip it. Example:
		/// lastFailed false, last check 23 h ago gives "checked 1380 min ago"; 25 h ago gives null;
		/// after a failure the interval is 2 h instead.
		/// </summary>
		internal static string CheckDue(DateTime now, DateTime lastCheck, bool lastFailed, bool metered, bool hasLicence)
		{
			if (!hasLicence) return "no signed licence answer yet";
			if (metered) return "metered connection - the IP database is updated on an unmetered one";
			TimeSpan interval = lastFailed ? TimeSpan.FromHours(2) : TimeSpan.FromHours(24);
			// A last check more than 5 minutes in the future means the clock moved back, so the
			// check runs instead of waiting up to the whole interval.
			if (lastCheck > now.AddMinutes(5)) return null;
			if (now - lastCheck < interval) return "checked " + (int)(now - lastCheck).TotalMinutes + " min ago";
			return null;
		}

		internal static string Install(string version, byte[] download, string sha256, Action<string> log)
		{
			if (!VersionPattern.IsMatch(version ?? "")) return "bad version";
			string hash;
			using (SHA256 sha = SHA256.Create())
			{
				// Lowercase hex without dashes, the same form ParseManifest requires, so the two
				// strings compare directly.
				hash = BitConverter.ToString(sha.ComputeHash(download)).Replace("-", "").ToLowerInvariant();
			}
			// The hash is checked before anything is unpacked, so bytes that do not match the
			// manifest are never decompressed.
			if (hash != (sha256 ?? "").ToLowerInvariant()) return "sha256 does not match the manifest - not used";
			byte[] unpacked;
			try
			{
				using (var input = new MemoryStream(download))
				using (var gzip = new GZipStream(input, CompressionMode.Decompress))
				using (var output = new MemoryStream())
				{
					byte[] buffer = new byte[65536];
					int read;
					while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
					{
						output.Write(buffer, 0, read);
						// Stops unpacking once the output passes 400 MiB. This bounds memory when
						// a small download expands to a huge file.
						if (output.Length > 419430400L) return "unpacked file too big";
					}
					unpacked = output.ToArray();
				}
			}
			catch (Exception ex)
			{
				return "not a gzip file (" + ex.GetType().Name + ")";
			}
			string error;
			// The whole unpacked file is validated in memory before anything is written, so a
			// broken database never reaches disk or the pointer file.
			Database db = Database.Open(new ByteArraySource(unpacked), out error);
			if (db == null) return "not a valid IP database: " + error;
			string path = DatabasePath(version);
			string tempPath = path + ".tmp";
			try
			{
				Directory.CreateDirectory(DataDirectory);
				// Written under a .tmp name first and then moved into place, so the final name
				// only ever holds a complete file.
				File.WriteAllBytes(tempPath, unpacked);
				// Drops the reference so the large array can be collected during the remaining
				// file work.
				unpacked = null;
				if (File.Exists(path)) File.Delete(path);
				File.Move(tempPath, path);
				string pointerTemp = PointerFile + ".tmp";
				File.WriteAllText(pointerTemp, version);
				// The pointer is replaced as the last step. Current therefore switches only after
				// the database file is fully in place, and a failure up to here leaves the old
				// pointer and the old file in use.
				if (File.Exists(PointerFile)) File.Replace(pointerTemp, PointerFile, null);
				else File.Move(pointerTemp, PointerFile);
			}
			catch (Exception ex)
			{
				try
				{
					// Removes a partial temp file. A second failure is ignored, and RemoveOldFiles
					// clears leftover .tmp files after the next successful install.
					File.Delete(tempPath);
				}
				catch
				{
				}
				return "not saved: " + ex.Message;
			}
			// Cleanup runs only after a successful install. Its failures are swallowed, so they do
			// not change the null result.
			RemoveOldFiles(version, log);
			return null;
		}

		private static void RemoveOldFiles(string currentVersion, Action<string> log)
		{
			try
			{
				// Substring(6) removes the "ipgeo-" prefix from the name without extension. Names
				// that are not valid versions drop out, and ordinal descending order sorts
				// digit-only versions newest first.
				List<string> versions = Directory.GetFiles(DataDirectory, "ipgeo-*.bin")
					.Select(file => Path.GetFileNameWithoutExtension(file).Substring(6))
					.Where(version => VersionPattern.IsMatch(version))
					.OrderByDescending(version => version, StringComparer.Ordinal)
					.ToList();
				// Keeps the newest version that is older than the one just installed. Example:
				// files A < B < C with C current; B is kept and A is deleted, so exactly one
				// fallback remains.
				List<string> keep = versions
					.Where(version => version != currentVersion && string.CompareOrdinal(version, currentVersion) < 0)
					.Take(1)
					.ToList();
				foreach (string version in versions.Where(version => version != currentVersion && !keep.Contains(version)))
				{
					try
					{
						File.Delete(DatabasePath(version));
					}
					catch
					{
					}
				}
				// Deletes .tmp leftovers from earlier interrupted installs. Pointer temp files
				// have a different name and are not matched.
				foreach (string file in Directory.GetFiles(DataDirectory, "ipgeo-*.bin.tmp"))
				{
					try
					{
						File.Delete(file);
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}

		private static UpdateState ReadState()
		{
			var state = new UpdateState();
			try
			{
				string[] lines = File.ReadAllLines(StateFile);
				DateTime time;
				if (lines.Length > 0 && DateTime.TryParse(lines[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time)) state.LastCheckTime = time;
				state.LastCheckFailed = lines.Length > 1 && lines[1] == "failed";
				state.LastCheckError = lines.Length > 2 ? lines[2] : "";
			}
			catch
			{
			}
			return state;
		}

		private static void WriteState(bool failed, string error)
		{
			try
			{
				// Writes the three lines ReadState expects, in the same order. Failures are
				// ignored, so an unwritable folder only means the next check is not delayed.
				File.WriteAllLines(StateFile, new[]
				{
					global::WebFilter.DateTimeConvert.FormatIsoUtc(DateTime.UtcNow),
					failed ? "failed" : "ok",
					error ?? ""
				});
			}
			catch
			{
			}
		}

		public static string StatusText()
		{
			Database db = Current;
			UpdateState state = ReadState();
			// Combines the loaded version, or a note that none is loaded, with the last check
			// time. The last error is added only when that check failed.
			return (db == null ? "no IP database yet" : "IP database " + db.Version + " (IP address data powered by IPinfo)")
				+ (state.LastCheckTime == DateTime.MinValue ? "" : ", last check " + global::WebFilter.DateTimeConvert.FormatIsoUtc(state.LastCheckTime) + " UTC" + (state.LastCheckFailed ? " failed: " + state.LastCheckError : ""));
		}

		public static void Update(Action<string> log)
		{
			// Exchange returns the old value, so a second caller sees 1 and returns at once while
			// the first update is still running.
			if (Interlocked.Exchange(ref updating, 1) == 1) return;
			try
			{
				UpdateState state = ReadState();
				string licence = ProtectionSettings.GetString("LicenseData", "");
				string signature = ProtectionSettings.GetString("LicenseSig", "");
				// The licence flag is true only when both stored strings are non-empty. Without
				// them CheckDue refuses, and nothing is sent to the server.
				string skip = CheckDue(DateTime.UtcNow, state.LastCheckTime, state.LastCheckFailed, IsMeteredConnection(), licence.Length > 0 && signature.Length > 0);
				// Skipped runs write no state, so the last check time only moves when a request
				// was actually attempted.
				if (skip != null) return;
				string error = null;
				try
				{
					error = Download(licence, signature, log);
				}
				catch (Exception ex)
				{
					error = ex.Message;
				}
				// Failed attempts are recorded as well, so CheckDue retries after 2 h instead of
				// 24 h.
				WriteState(error != null, error);
				if (error != null) log("IP database: " + error);
			}
			finally
			{
				// Reset in finally, so an exception does not block all later updates.
				Interlocked.Exchange(ref updating, 0);
			}
		}

		private static string Download(string licence, string signature, Action<string> log)
		{
			RelayClient.ApplySecurityProtocol();
			global::App.Controls.SentLog.Record("IP database update", HostName, "the signed licence answer (proof of a licence) - no addresses", 1, true);
			int status;
			byte[] manifestBytes = Fetch("/manifest", licence, signature, 65536L, out status);
			// 403 and 404 get readable messages; any other non-200 status, including 0 (no
			// response) and -1 (too large), is reported by number.
			if (status == 403) return "the download was refused (no valid licence answer yet)";
			if (status == 404) return "no IP database published yet";
			if (status != 200 || manifestBytes == null) return "manifest: HTTP " + status;
			string error;
			Manifest manifest = ParseManifest(Encoding.UTF8.GetString(manifestBytes), out error);
			if (manifest == null) return "manifest: " + error;
			// Nothing is downloaded when that version is already loaded and its file still exists.
			// Null here counts as a successful check.
			if (manifest.Version == CurrentVersion && File.Exists(DatabasePath(manifest.Version))) return null;
			byte[] data = Fetch(manifest.Url, licence, signature, MaxFileSize, out status);
			if (status != 200 || data == null) return "download: HTTP " + status;
			// Exact length match with the manifest before hashing. A size mismatch is reported
			// with both numbers.
			if (data.Length != manifest.Size) return "download: " + data.Length + " bytes, the manifest says " + manifest.Size;
			error = Install(manifest.Version, data, manifest.Sha256, log);
			if (error != null) return "version " + manifest.Version + ": " + error;
			// Integer division, so a download under 1 MiB is logged as 0 MB.
			log("IP database " + manifest.Version + " installed (" + data.Length / 1024 / 1024 + " MB download; IP address data powered by IPinfo)");
			return null;
		}

		private static byte[] Fetch(string path, string licence, string signature, long maxBytes, out int status)
		{
			status = 0;
			// The path is appended to a fixed host. For the database file that path comes from a
			// manifest whose URL was restricted to /file/<version>.
			var request = (HttpWebRequest)WebRequest.Create("https://" + HostName + path);
			request.Timeout = 30000;
			request.ReadWriteTimeout = 60000;
			request.UserAgent = "Quametix/" + typeof(GeoIp).Assembly.GetName().Version;
			// The licence text is sent Base64-encoded in a header, and the signature as it is
			// stored.
			request.Headers["X-Quametix-License"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(licence));
			request.Headers["X-Quametix-Sig"] = signature;
			try
			{
				using (var response = (HttpWebResponse)request.GetResponse())
				using (Stream stream = response.GetResponseStream())
				using (var buffer = new MemoryStream())
				{
					status = (int)response.StatusCode;
					byte[] chunk = new byte[65536];
					int read;
					while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
					{
						buffer.Write(chunk, 0, read);
						// Aborts as soon as the buffer passes maxBytes and returns status -1, so
						// an oversized body is never fully buffered.
						if (buffer.Length > maxBytes)
						{
							status = -1;
							return null;
						}
					}
					return buffer.ToArray();
				}
			}
			catch (WebException ex)
			{
				// GetResponse throws WebException for error statuses, so the status code is taken
				// from the attached response. Without a response, for example on a timeout or DNS
				// failure, status is 0.
				var response = ex.Response as HttpWebResponse;
				status = response != null ? (int)response.StatusCode : 0;
				return null;
			}
		}

		internal static bool IsMeteredCost(uint cost)
		{
			// Treats a cost as metered when any bit of the mask is set. Example: 4 & 0xD0006 = 4
			// and 262145 & 0xD0006 = 262144, both metered; 1 & 0xD0006 = 0 and 0 give false.
			return (cost & 0xD0006u) != 0u;
		}

		/// <summary>
		/// Lets the catch below also see corrupted-state exceptions from the COM call, so they also
		/// end in "not metered" instead of ending the process.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public static bool IsMeteredConnection()
		{
			object manager = null;
			try
			{
				// Creates the network cost manager through COM by class id. Any failure along the
				// way counts as not metered, so updates are not blocked.
				Type type = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
				if (type == null) return false;
				manager = Activator.CreateInstance(type);
				var costManager = manager as INetworkCost;
				if (costManager == null) return false;
				uint cost;
				// GetCost returns an HRESULT because of PreserveSig; only 0 (success) lets the
				// cost flags count.
				return costManager.GetCost(out cost, IntPtr.Zero) == 0 && IsMeteredCost(cost);
			}
			catch
			{
				return false;
			}
			finally
			{
				if (manager != null)
				{
					try
					{
						// Releases the COM object whichever way the try block ended. A failure to
						// release is ignored.
						Marshal.ReleaseComObject(manager);
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Unpacks without the size cap used in Install; only the self-test calls it, on the
		/// embedded sample.
		/// </summary>
		private static byte[] Gunzip(byte[] data)
		{
			using (var input = new MemoryStream(data))
			using (var gzip = new GZipStream(input, CompressionMode.Decompress))
			using (var output = new MemoryStream())
			{
				gzip.CopyTo(output);
				return output.ToArray();
			}
		}

		private static string Sha256Hex(byte[] data)
		{
			using (SHA256 sha = SHA256.Create())
			{
				return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
			}
		}

		/// <summary>
		/// Runs every check into a list, writes that list to a text file in the temp folder, and
		/// returns 0 when all passed or 1 otherwise. Shared static state (ForcedDb, the cached
		/// databases, DataDirectory) is reset in finally.
		/// </summary>
		public static int RunSelfTest()
		{
			var lines = new List<string>();
			int failures = 0;
			// Records PASS or FAIL per check and counts failures. An exception only ends the
			// remaining checks and is itself recorded as one failure.
			Action<bool, string> check = (ok, what) =>
			{
				lines.Add((ok ? "PASS  " : "FAIL  ") + what);
				if (!ok) failures++;
			};
			string savedDirectory = DataDirectory;
			string testDirectory = null;
			try
			{
				try
				{
					byte[] sampleGz = Convert.FromBase64String(SampleGz);
					check(Sha256Hex(sampleGz) == SampleSha256, "sample: sha256 as tools\\geoip.py made it");
					byte[] sample = Gunzip(sampleGz);
					string error;
					Database db = Database.Open(new ByteArraySource(sample), out error);
					check(db != null, "sample: a valid file (" + (error ?? "ok") + ")");
					if (db != null)
					{
						check(db.Date == 20261118u && db.License.StartsWith(Attribution, StringComparison.Ordinal), "header: date + licence text with the IPinfo attribution");
						string[] cases =
						{
							"0.0.0.0|",
							"1.0.0.1|AU 13335",
							"1.0.1.200|CN 0",
							"1.0.2.1|",
							"1.1.3.255|AU 13335",
							"1.1.4.0|",
							"1.6.2.1|ZA 9583",
							"1.6.2.2|",
							"1.6.2.0|",
							"8.8.8.8|US 15169",
							"88.198.255.255|DE 24940",
							"93.184.216.34|TR 15133",
							"255.255.255.254|",
							"255.255.255.255|AT 8447",
							"2001:4860:4860::8888|US 15169",
							"2001:4861::1|",
							"2a01:4f8:c17:1::1|DE 24940",
							"2a01:4ff:ffff:ffff::1|DE 24940",
							"2a01:500::1|",
							"2a02:8100::1|AT 8447",
							"2a02:8100::ffff|AT 8447",
							"2a02:8100:0:1::1|AT 6830",
							"2a02:8100:ffff:ffff::1|AT 6830",
							"2a02:8101::1|",
							"2c0f:ffff:ffff:ffff:ffff::1|MU 37000",
							"::1|",
							"ffff::1|"
						};
						// Forces lookups onto the in-memory sample so the pointer file and
						// DataDirectory are not consulted.
						ForcedDb = db;
						foreach (string line in cases)
						{
							string[] parts = line.Split('|');
							LookupResult result = Lookup(parts[0]);
							string got = result == null ? "" : result.CountryCode + " " + result.Asn;
							check(got == parts[1], "lookup " + parts[0] + " = " + (parts[1].Length == 0 ? "no data" : parts[1]) + (got == parts[1] ? "" : " (got \"" + got + "\")"));
						}
						LookupResult names = Lookup("93.184.216.34");
						check(names != null && names.Country == "Türkiye" && names.Owner == "Edgecast \"Verizon\" Digital" && names.Domain == "edgecast.com", "names: UTF-8 country, quotes in the network name, domain");
						LookupResult mapped = Lookup("");
						check(mapped != null && mapped.CountryCode == "US" && mapped.Asn == 15169u, "::ffff:a.b.c.d is looked up as IPv4");
						LookupResult first = Lookup("");
						LookupResult second = Lookup("");
						check(first != null && second != null && first.Asn == second.Asn && first.CountryCode == second.CountryCode, "IPv6: one answer per /64");
						check(Lookup("") == null && Lookup("not an address") == null && Lookup("") == null && Lookup(null) == null, "rubbish / zone ids: no data, no exception");
						check(WinFwView.Whois.Owner("1.0.0.1") == "Cloudflare" && WinFwView.Whois.Country("1.0.0.1") == "Australia", "Whois.Owner / Country from the file (Cloudflare, Australia)");
						check(WinFwView.Whois.Owner("8.8.8.8", true) == "Google" && WinFwView.Whois.Cached("8.8.8.8") == "Google" && WinFwView.Whois.CachedCountry("8.8.8.8") == "United States", "Whois.Cached / CachedCountry answer at once");
						check(WinFwView.Whois.Owner("88.198.1.1") == "Hetzner" && WinFwView.Whois.Owner("2a02:8100:0:1::1") == "UPC" && WinFwView.Whois.Owner("1.6.2.1") == "Sify", "owner tags (known names: Hetzner, UPC; else the first meaningful word: Sify)");
						check(WinFwView.Whois.Owner("1.0.1.200") == "?" && WinFwView.Whois.Country("1.0.1.200") == "China" && WinFwView.Whois.Cached("1.0.1.200") == null, "a country without a network: owner \"?\", country shown");
						check(WinFwView.Whois.Owner("192.168.1.10") == "LAN" && WinFwView.Whois.Country("192.168.1.10") == "" && WinFwView.Whois.Country("127.0.0.1") == "" && WinFwView.Whois.Owner("::1") != "?" && WinFwView.Whois.Country("::1") == "", "LAN / loopback: never looked up");
						ForcedDb = null;
					}
					byte[] badMagic = (byte[])sample.Clone();
					badMagic[0] = 88;
					string reason;
					check(Database.Open(new ByteArraySource(badMagic), out reason) == null, "a file with a wrong magic is refused (" + reason + ")");
					// Half of the sample keeps a valid header but declares tables past the end of
					// the data, so Open's range test refuses it.
					byte[] cutOff = new byte[sample.Length / 2];
					Buffer.BlockCopy(sample, 0, cutOff, 0, cutOff.Length);
					check(Database.Open(new ByteArraySource(cutOff), out reason) == null, "a cut-off file is refused (" + reason + ")");
					byte[] badTable = (byte[])sample.Clone();
					// Overwrites the IPv4 key table offset (header offset 32) with the file
					// length, so that table would end outside the file.
					BitConverter.GetBytes((uint)sample.Length).CopyTo(badTable, 32);
					check(Database.Open(new ByteArraySource(badTable), out reason) == null, "a table pointing outside the file is refused (" + reason + ")");
					string json = "{\"format\":1,\"version\":\"20261118\",\"file\":\"ipgeo-20261118.bin.gz\",\"url\":\"/file/20261118\",\"size\":759,\"sha256\":\"" + SampleSha256 + "\"}";
					string manifestError;
					Manifest manifest = ParseManifest(json, out manifestError);
					check(manifest != null && manifest.Version == "20261118" && manifest.Size == 759L && manifest.Sha256 == SampleSha256, "manifest: read (" + (manifestError ?? "ok") + ")");
					check(ParseManifest(json.Replace("/file/20261118", "https://evil.example/x"), out manifestError) == null, "manifest: a file anywhere else than /file/<version> is refused");
					check(ParseManifest(json.Replace(SampleSha256, "abc"), out manifestError) == null && ParseManifest(json.Replace("20261118\",\"file", "../x\",\"file"), out manifestError) == null, "manifest: bad sha256 / version refused");
					check(ParseManifest(json.Replace("759", "999999999999"), out manifestError) == null && ParseManifest("not json", out manifestError) == null && ParseManifest(json.Replace("\"format\":1", "\"format\":2"), out manifestError) == null, "manifest: size, rubbish, unknown format refused");
					DateTime now = new DateTime(2026, 11, 18, 10, 0, 0, DateTimeKind.Utc);
					check(CheckDue(now, now.AddHours(-25), false, true, true) != null, "metered connection: skipped (even when due)");
					check(CheckDue(now, now.AddHours(-25), false, false, true) == null, "unmetered + a day since the last check: check");
					check(CheckDue(now, now.AddHours(-23), false, false, true) != null, "checked less than a day ago: skipped");
					check(CheckDue(now, now.AddHours(-3), true, false, true) == null && CheckDue(now, now.AddHours(-1), true, false, true) != null, "after a failure: again after 2 h");
					check(CheckDue(now, DateTime.MinValue, false, false, false) != null, "no signed licence answer: nothing asked (no file, no lookups anywhere)");
					check(CheckDue(now, now.AddDays(3), false, false, true) == null, "the clock went back: check");
					check(IsMeteredCost(4u) && IsMeteredCost(2u) && IsMeteredCost(262145u) && !IsMeteredCost(1u) && !IsMeteredCost(0u), "network cost flags: fixed / variable / roaming = metered, unrestricted = not");
					testDirectory = Path.Combine(Path.GetTempPath(), "quametix-selftest-geoip-" + Guid.NewGuid().ToString("N").Substring(0, 8));
					Directory.CreateDirectory(testDirectory);
					// From here on every path helper points into a fresh temporary folder, so the
					// installs below do not touch the real data folder.
					DataDirectory = testDirectory;
					var messages = new List<string>();
					Action<string> log = message => messages.Add(message);
					string pointerFile = Path.Combine(testDirectory, "ipgeo.current");
					Func<string> pointer = () => File.Exists(pointerFile) ? File.ReadAllText(pointerFile).Trim() : "";
					check(Install("20261111", sampleGz, SampleSha256, log) == null && pointer() == "20261111" && File.Exists(DatabasePath("20261111")), "install: a verified file is unpacked and used");
					check(Install("20261118", sampleGz, new string('0', 64), log) != null && pointer() == "20261111" && File.Exists(DatabasePath("20261111")) && !File.Exists(DatabasePath("20261118")), "wrong sha256: refused, the old file stays in use");
					byte[] notGzip = Encoding.ASCII.GetBytes("this is not gzip");
					check(Install("20261118", notGzip, Sha256Hex(notGzip), log) != null && pointer() == "20261111", "not a gzip file (sha256 right): refused, the old file stays");
					byte[] brokenGz;
					using (var stream = new MemoryStream())
					{
						using (var gzip = new GZipStream(stream, CompressionMode.Compress))
						{
							gzip.Write(badMagic, 0, badMagic.Length);
						}
						brokenGz = stream.ToArray();
					}
					check(Install("20261118", brokenGz, Sha256Hex(brokenGz), log) != null && pointer() == "20261111" && !File.Exists(DatabasePath("20261118")), "a gzip with a broken database: refused, the old file stays");
					check(Install("../evil", sampleGz, SampleSha256, log) != null, "a version that is not a date: refused (no path tricks)");
					// Installing the newer version also runs RemoveOldFiles, which keeps the one
					// older version and so leaves the first file on disk.
					check(Install("20261118", sampleGz, SampleSha256, log) == null && pointer() == "20261118" && File.Exists(DatabasePath("20261111")), "the next version: used, the previous one kept");
					check(Install("20261125", sampleGz, SampleSha256, log) == null && pointer() == "20261125" && File.Exists(DatabasePath("20261118")) && !File.Exists(DatabasePath("20261111")), "the one after: only the previous one is kept");
					// Resets the 60-second throttle so Current reads the pointer at once and maps
					// the file that was just installed.
					lastPointerCheck = DateTime.MinValue;
					Database installed = Current;
					check(installed != null && installed.Version == "20261125" && Lookup("8.8.8.8") != null && Lookup("8.8.8.8").Asn == 15169u, "the installed file is mapped and answers");
					// Disposes and clears both cached databases under the lock, just as the
					// finally block does. Together with the deleted pointer, this makes later
					// lookups see no database.
					lock (sync)
					{
						if (current != null) current.Dispose();
						if (previous != null) previous.Dispose();
						previous = null;
						current = null;
						lastPointerCheck = DateTime.MinValue;
					}
					File.Delete(pointerFile);
					check(Lookup("8.8.8.8") == null && WinFwView.Whois.Owner("8.8.8.8") == "" && WinFwView.Whois.Country("8.8.8.8") == "", "no file in use: owner and country empty (nothing asked anywhere)");
				}
				catch (Exception ex)
				{
					check(false, "exception: " + ex);
				}
			}
			finally
			{
				ForcedDb = null;
				// Cleanup for every outcome: closes mapped files before the temporary folder is
				// deleted, and clears the throttle so the restored folder is read anew.
				lock (sync)
				{
					if (current != null) current.Dispose();
					if (previous != null) previous.Dispose();
					previous = null;
					current = null;
					lastPointerCheck = DateTime.MinValue;
				}
				DataDirectory = savedDirectory;
				if (testDirectory != null)
				{
					try
					{
						Directory.Delete(testDirectory, true);
					}
					catch
					{
					}
				}
			}
			lines.Add("");
			lines.Add(failures == 0 ? "ALL PASSED" : failures + " FAILED");
			try
			{
				File.WriteAllLines(Path.Combine(Path.GetTempPath(), "quametix-selftest-geoip.txt"), lines.ToArray());
			}
			catch
			{
			}
			return failures == 0 ? 0 : 1;
		}

		public sealed class LookupResult
		{
			public uint Asn;

			/// <summary>
			/// Index of the network record that filled Asn, Owner and Domain. CachedLabel uses it
			/// as the cache key.
			/// </summary>
			internal uint RecordIndex;

			public string CountryCode = "";

			public string Country = "";

			public string Owner = "";

			public string Domain = "";
		}

		internal abstract class DataSource : IDisposable
		{
			/// <summary>
			/// Total bytes available. Database.Open checks every table against it before reading.
			/// </summary>
			public long Length;

			public abstract uint ReadUInt32(long offset);

			public abstract ulong ReadUInt64(long offset);

			public abstract ushort ReadUInt16(long offset);

			public abstract byte[] ReadBytes(long offset , int count);

			public virtual void Dispose()
			{
			}
		}

		private sealed class ByteArraySource : DataSource
		{
			private readonly byte[] data;

			/// <summary>
			/// Reads are done with BitConverter in machine byte order, and the mapped view also
			/// reads in machine order, so both sources decode a file the same way.
			/// </summary>
			public ByteArraySource(byte[] bytes)
			{
				data = bytes;
				Length = bytes.Length;
			}

			public override uint ReadUInt32(long offset)
			{
				// The long offset is cast to int, which suffices because an in-memory array is
				// indexed by int.
				return BitConverter.ToUInt32(data , (int)offset);
			}

			public override ulong ReadUInt64(long offset)
			{
				return BitConverter.ToUInt64(data , (int)offset);
			}

			public override ushort ReadUInt16(long offset)
			{
				return BitConverter.ToUInt16(data , (int)offset);
			}

			public override byte[] ReadBytes(long offset , int count)
			{
				byte[] array = new byte[count];
				Buffer.BlockCopy(data , (int)offset , array , 0 , count);
				return array;
			}
		}

		private sealed class MappedFileSource : DataSource
		{
			private readonly FileStream stream;

			private readonly MemoryMappedFile map;

			private readonly MemoryMappedViewAccessor view;

			public MappedFileSource(string path)
			{
				// FileShare.Delete lets Install and RemoveOldFiles delete or replace the file
				// while it is still mapped here.
				stream = new FileStream(path , FileMode.Open , FileAccess.Read , FileShare.Read | FileShare.Delete);
				try
				{
					Length = stream.Length;
					// The last argument (true) leaves the stream open, which is why Dispose closes
					// the stream itself after the map.
					map = MemoryMappedFile.CreateFromFile(stream , null , 0L , MemoryMappedFileAccess.Read , null , HandleInheritability.None , true);
					view = map.CreateViewAccessor(0L , 0L , MemoryMappedFileAccess.Read);
				}
				catch
				{
					// Releases whatever was opened before the failure and rethrows; Current's
					// catch then keeps the old database.
					Dispose();
					throw;
				}
			}

			public override uint ReadUInt32(long offset)
			{
				return view.ReadUInt32(offset);
			}

			public override ulong ReadUInt64(long offset)
			{
				return view.ReadUInt64(offset);
			}

			public override ushort ReadUInt16(long offset)
			{
				return view.ReadUInt16(offset);
			}

			public override byte[] ReadBytes(long offset , int count)
			{
				byte[] array = new byte[count];
				view.ReadArray<byte>(offset , array , 0 , count);
				return array;
			}

			public override void Dispose()
			{
				// View, map and stream are closed in that order, each in its own try, so one
				// failing close does not leave the others open.
				try
				{
					if (view != null) view.Dispose();
				}
				catch
				{
				}
				try
				{
					if (map != null) map.Dispose();
				}
				catch
				{
				}
				try
				{
					if (stream != null) stream.Dispose();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Read-only view of one database file. Open checks the fixed 96-byte header and table
		/// bounds, and Find answers lookups with reads straight from the source without loading the
		/// tables.
		/// </summary>
		internal sealed class Database : IDisposable
		{
			internal DataSource Source;

			public uint Date;

			public uint Ipv4Count;

			public uint Ipv6Count;

			public uint NetworkCount;

			public uint CountryCount;

			public uint RecordCount;

			internal long Ipv4KeysOffset;

			internal long Ipv4ValuesOffset;

			internal long Ipv6KeysOffset;

			internal long Ipv6ValuesOffset;

			internal long NetworkTableOffset;

			internal long CountryTableOffset;

			internal long RecordsOffset;

			internal long StringsOffset;

			internal long StringsSize;

			internal long LicenseOffset;

			internal long LicenseSize;

			private string[] countryNames;

			private string[] countryCodes;

			/// <summary>
			/// Labels built by CachedLabel, keyed by record index and guarded by locking the
			/// dictionary itself.
			/// </summary>
			private readonly Dictionary<uint, string> labelCache = new Dictionary<uint, string>();

			public string Version = "";

			public string License = "";

			internal static Database Open(DataSource source, out string error)
			{
				error = null;
				try
				{
					// The header is 96 bytes, and every table must start at or after that point.
					if (source.Length < 96L)
					{
						error = "too short";
						return null;
					}
					byte[] magic = source.ReadBytes(0L , 4);
					// The first four bytes must equal this fixed magic, and the format word at
					// offset 4 must be 1.
					if (magic[0] != 67 || magic[1] != 71 || magic[2] != 69 || magic[3] != 79)
					{
						error = "not a Quametix IP database";
						return null;
					}
					if (source.ReadUInt32(4L) != 1u)
					{
						error = "unknown format " + source.ReadUInt32(4L);
						return null;
					}
					Database db = new Database();
					db.Source = source;
					db.Date = source.ReadUInt32(8L);
					db.Ipv4Count = source.ReadUInt32(12L);
					db.Ipv6Count = source.ReadUInt32(16L);
					db.NetworkCount = source.ReadUInt32(20L);
					db.CountryCount = source.ReadUInt32(24L);
					db.RecordCount = source.ReadUInt32(28L);
					db.Ipv4KeysOffset = source.ReadUInt32(32L);
					db.Ipv4ValuesOffset = source.ReadUInt32(36L);
					db.Ipv6KeysOffset = source.ReadUInt32(40L);
					db.Ipv6ValuesOffset = source.ReadUInt32(44L);
					db.NetworkTableOffset = source.ReadUInt32(48L);
					db.CountryTableOffset = source.ReadUInt32(52L);
					db.RecordsOffset = source.ReadUInt32(56L);
					db.StringsOffset = source.ReadUInt32(60L);
					db.StringsSize = source.ReadUInt32(64L);
					db.LicenseOffset = source.ReadUInt32(68L);
					db.LicenseSize = source.ReadUInt32(72L);
					// Checks that a table begins after the header and ends within the file. Sizes
					// are computed as count times entry width in long, so large counts cannot
					// overflow.
					Func<long, long, bool> inRange = (offset, size) => offset >= 96L && size >= 0L && offset + size <= source.Length;
					// Both address tables need at least one entry because Find starts its search
					// at index Count - 1. Country indices must stay below 65535 because that value
					// marks "no country" in the network table.
					if (db.Ipv4Count == 0u || db.Ipv6Count == 0u || db.CountryCount > 65535u)
					{
						error = "empty tables";
						return null;
					}
					// Entry widths: IPv4 keys and both value tables 4 bytes, IPv6 keys 8 bytes,
					// network and country entries 8, records 16. The IPv6 key table must also
					// start on an 8-byte boundary.
					if (!inRange(db.Ipv4KeysOffset , db.Ipv4Count * 4L) || !inRange(db.Ipv4ValuesOffset , db.Ipv4Count * 4L) || !inRange(db.Ipv6KeysOffset , db.Ipv6Count * 8L) || !inRange(db.Ipv6ValuesOffset , db.Ipv6Count * 4L) || !inRange(db.NetworkTableOffset , db.NetworkCount * 8L) || !inRange(db.CountryTableOffset , db.CountryCount * 8L) || !inRange(db.RecordsOffset , db.RecordCount * 16L) || !inRange(db.StringsOffset , db.StringsSize) || !inRange(db.LicenseOffset , db.LicenseSize) || db.Ipv6KeysOffset % 8L != 0L)
					{
						error = "a table lies outside the file";
						return null;
					}
					// The first key of each table must be 0, so every address falls into some
					// range and the binary search always has an entry at or below the key.
					if (source.ReadUInt32(db.Ipv4KeysOffset) != 0u || source.ReadUInt64(db.Ipv6KeysOffset) != 0uL)
					{
						error = "the ranges do not start at 0";
						return null;
					}
					db.countryNames = new string[db.CountryCount];
					db.countryCodes = new string[db.CountryCount];
					for (uint i = 0u; i < db.CountryCount; i++)
					{
						// Country entry layout: 2-byte ASCII code at +0, UTF-8 name length as
						// ushort at +2, and name offset into the string area as uint at +4.
						byte[] code = source.ReadBytes(db.CountryTableOffset + i * 8L , 2);
						db.countryCodes[i] = Encoding.ASCII.GetString(code);
						db.countryNames[i] = db.ReadString(source.ReadUInt32(db.CountryTableOffset + i * 8L + 4L) , source.ReadUInt16(db.CountryTableOffset + i * 8L + 2L));
					}
					// The licence text is read only when it is 1 to 4095 bytes; otherwise it stays
					// "" and the check below refuses the file.
					db.License = ((db.LicenseSize > 0L && db.LicenseSize < 4096L) ? Encoding.UTF8.GetString(source.ReadBytes(db.LicenseOffset , (int)db.LicenseSize)) : "");
					if (db.License.IndexOf("IPinfo" , StringComparison.Ordinal) < 0)
					{
						error = "no licence text";
						return null;
					}
					// Sortedness is sampled at 63 points, not fully checked. Example: 1001 IPv4
					// keys and i = 1 give v4 = 1000 * 1 / 64 = 15, so key 15 must be greater than
					// key 14.
					for (int i = 1; i < 64; i++)
					{
						long v4 = (long)(db.Ipv4Count - 1u) * i / 64L;
						long v6 = (long)(db.Ipv6Count - 1u) * i / 64L;
						if (v4 > 0L && source.ReadUInt32(db.Ipv4KeysOffset + v4 * 4L) <= source.ReadUInt32(db.Ipv4KeysOffset + (v4 - 1L) * 4L))
						{
							error = "IPv4 ranges not sorted";
							return null;
						}
						if (v6 > 0L && source.ReadUInt64(db.Ipv6KeysOffset + v6 * 8L) <= source.ReadUInt64(db.Ipv6KeysOffset + (v6 - 1L) * 8L))
						{
							error = "IPv6 ranges not sorted";
							return null;
						}
					}
					return db;
				}
				catch (Exception ex)
				{
					error = "not readable (" + ex.GetType().Name + ")";
					return null;
				}
			}

			private string ReadString(uint offset, int length)
			{
				// Offsets are relative to the string area. A length of zero or a span past
				// StringsSize yields "" instead of reading outside that area.
				if (length <= 0 || (long)offset + length > StringsSize) return "";
				return Encoding.UTF8.GetString(Source.ReadBytes(StringsOffset + offset , length));
			}

			public LookupResult Find(IPAddress address)
			{
				byte[] addressBytes = address.GetAddressBytes();
				uint network;
				if (addressBytes.Length == 4)
				{
					// Builds the address as a big-endian 32-bit number so that numeric order
					// matches address order in the sorted key table.
					uint key = (uint)addressBytes[0] << 24 | (uint)addressBytes[1] << 16 | (uint)addressBytes[2] << 8 | (uint)addressBytes[3];
					long low = 0L;
					long high = Ipv4Count - 1u;
					// Finds the last key that is <= the address. Rounding middle up keeps low
					// moving. Example: keys 0, 100, 200 and key 150: middle 1 gives low = 1,
					// middle 2 gives high = 1, the answer is index 1.
					while (low < high)
					{
						long middle = (low + high + 1L) / 2L;
						if (Source.ReadUInt32(Ipv4KeysOffset + middle * 4L) <= key) low = middle;
						else high = middle - 1L;
					}
					network = Source.ReadUInt32(Ipv4ValuesOffset + low * 4L);
				}
				else
				{
					if (addressBytes.Length != 16) return null;
					ulong key = 0uL;
					// Only the first 8 bytes (the /64 prefix) form the key, so all addresses in
					// one /64 get the same answer.
					for (int i = 0; i < 8; i++) key = (key << 8 | addressBytes[i]);
					long low = 0L;
					long high = Ipv6Count - 1u;
					while (low < high)
					{
						long middle = (low + high + 1L) / 2L;
						if (Source.ReadUInt64(Ipv6KeysOffset + middle * 8L) <= key) low = middle;
						else high = middle - 1L;
					}
					network = Source.ReadUInt32(Ipv6ValuesOffset + low * 4L);
				}
				// uint.MaxValue marks a range with no data. An index past the network table is
				// treated the same way.
				if (network == uint.MaxValue || network >= NetworkCount) return null;
				LookupResult result = new LookupResult();
				// Network entry layout: country index as ushort at +0 (65535 means none) and
				// record index as uint at +4 (uint.MaxValue means none).
				uint country = Source.ReadUInt16(NetworkTableOffset + network * 8L);
				uint record = Source.ReadUInt32(NetworkTableOffset + network * 8L + 4L);
				if (country != 65535u && country < CountryCount)
				{
					result.CountryCode = countryCodes[country];
					result.Country = countryNames[country];
				}
				if (record != uint.MaxValue && record < RecordCount)
				{
					// Record layout: ASN at +0, owner offset at +4, owner length at +8, domain
					// length at +10, domain offset at +12.
					long recordOffset = RecordsOffset + record * 16L;
					result.Asn = Source.ReadUInt32(recordOffset);
					result.Owner = ReadString(Source.ReadUInt32(recordOffset + 4L) , Source.ReadUInt16(recordOffset + 8L));
					result.Domain = ReadString(Source.ReadUInt32(recordOffset + 12L) , Source.ReadUInt16(recordOffset + 10L));
					result.RecordIndex = record;
				}
				// A result with neither a country nor an ASN counts as no data. A country alone is
				// still returned, with an ASN of 0.
				if (result.CountryCode.Length == 0 && result.Asn == 0u) return null;
				return result;
			}

			public string CachedLabel(LookupResult result , Func<LookupResult , string> build)
			{
				// Results without an ASN get "?" without calling build, so every record-less
				// result shares that label.
				if (result.Asn == 0u) return "?";
				lock (labelCache)
				{
					string label;
					if (labelCache.TryGetValue(result.RecordIndex , out label)) return label;
					label = build(result);
					// Stores at most 200000 labels. After that, build runs on every miss and its
					// result is not cached.
					if (labelCache.Count < 200000) labelCache[result.RecordIndex] = label;
					return label;
				}
			}

			public void Dispose()
			{
				// Closes the mapped file for a file source; an in-memory source has nothing to
				// release.
				if (Source != null) Source.Dispose();
			}
		}

		public sealed class Manifest
		{
			public long Size;

			public string Version = "";

			public string Sha256 = "";

			/// <summary>
			/// Relative path on HostName, already restricted by ParseManifest to
			/// /file/&lt;version&gt;.
			/// </summary>
			public string Url = "";
		}

		private sealed class UpdateState
		{
			/// <summary>
			/// MinValue means no check was recorded, so CheckDue treats the next check as due.
			/// </summary>
			public DateTime LastCheckTime = DateTime.MinValue;

			public bool LastCheckFailed;

			public string LastCheckError = "";
		}

		[ComImport]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		[Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B")]
		private interface INetworkCost
		{
			/// <summary>
			/// PreserveSig returns the HRESULT as an int instead of throwing, which
			/// IsMeteredConnection compares with 0.
			/// </summary>
			[PreserveSig]
			int GetCost(out uint cost, IntPtr destination);
		}
	}
}
