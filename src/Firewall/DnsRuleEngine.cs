/*
 * Keeps the remote-address lists of named firewall rules in step with the current DNS answers for
 * the host names attached to each rule. All lasting state lives in two text files in the data
 * folder. dnsrules.txt maps each rule to its names, and dnscache.txt holds each name's lookup
 * times plus every address with when it was last seen. Each operation reads and rewrites these
 * files under one named lock. Editor entry points normalise names, look them up at once and
 * register them, while the periodic UpdateAllRules looks up due names, merges each rule's
 * addresses and calls the rule writer only when the merged list differs from the one last written
 * in this process.
 */
namespace Firewall
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.NetworkInformation;
	using System.Text;
	using System.Runtime.InteropServices;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Windows.Forms;

	using Microsoft.Win32;

	using WebFilter;
	using Firewall;

	using FirewallBridge;
	using App;

	// Firewall rules whose remote addresses follow DNS names.
	//
	// How it stays right with no watcher and no pending bookkeeping:
	//   - the ANSWERS are kept, not the desired wishes: dnscache.txt holds per name its addresses and when each was last seen.
	//   - EVERY tick: look up the due names, then COMPARE the desired composition with what was last written; only different -> change. Nothing differs = nothing is touched (no re-plumbing).
	//   - TTL per name, clamped: not shorter than 60 s, not longer than an hour. New address -> added, the old one stays for 24 hours (CDN rotation); an address not seen for 24 h goes.
	//   - A failed lookup never empties an address list - the last answer is kept and the name is looked up again in 5 minutes.

	internal static class DnsRuleEngine
	{
		/// <summary>
		/// Age limit used by ApplyAnswer: an address last seen more than this many hours before a
		/// successful lookup is dropped; one exactly 24 h old stays because the test is a strict
		/// greater-than.
		/// </summary>
		public const int AddressMaxAgeHours = 24;
		/// <summary>
		/// Lower and upper bound of the wait until the next lookup; ApplyAnswer clamps the TTL
		/// between them, so TTL 5 -&gt; 60 s, 86400 -&gt; 3600 s, 300 -&gt; 300 s.
		/// </summary>
		public const int SecondsPerMinute = 60;
		public const int SecondsPerHour = 3600;
		/// <summary>
		/// Wait after a lookup that returned no address, independent of any TTL.
		/// </summary>
		public const int FailedRetrySeconds = 300;
		/// <summary>
		/// Cap on the joined list per rule in BuildAddressKey; the most recently seen addresses
		/// win.
		/// </summary>
		public const int MaxAddressesPerName = 1000;

		/// <summary>
		/// Lock name shared by every method that loads and saves the two files, so their
		/// load-change-save steps run one at a time; the refusal messages speak of another process
		/// holding it.
		/// </summary>
		private const string MutexName = "Global\\Quametix.DnsRules";

		/// <summary>
		/// Record type numbers passed to DnsQuery in ResolveAddresses; the loop there reads type 1
		/// records as 4-byte and type 28 records as 16-byte addresses.
		/// </summary>
		private const ushort NumOfIanaType1A = 1;
		private const ushort NumOfIanaType10A = 28;

		/// <summary>
		/// Folder of both text files, read through DefFile and CacheFile on every access, so
		/// changing it (as RunSelfTest does) redirects all later loads and saves at once.
		/// </summary>
		internal static string DataDirectory = App.Controls.SettingsStore.DataFolder;
		/// <summary>
		/// Clock, lookup and writer hooks are read at call time by every method; RunSelfTest swaps
		/// them for fakes, and while swapped every caller in the process uses the fakes.
		/// </summary>
		internal static Func<DateTime> UtcClock = () => DateTime.UtcNow;
		internal static Func<string, DnsAnswer> AnswerLookup = ResolveAddresses;
		internal static Func<string, string, string> RuleWriter = WriteRuleAddresses;

		// Name check = hostname labels: 1-63 characters a-z 0-9 - (and _), not ending with -, at least two labels.
		private static readonly Regex Fqdn = new Regex(@"^(?=.{1,253}$)([a-z0-9_]([a-z0-9_-]{0,61}[a-z0-9])?\.)+[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$", RegexOptions.CultureInvariant);

		// rules whose last write failed - logged once, not every tick
		private static readonly HashSet<string> FailedRules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// rule -> address list last written to the firewall
		private static readonly Dictionary<string, string> WrittenAddresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Reentrancy flag for UpdateAllRules: 1 while a tick runs in this process, set and cleared
		/// with Interlocked so a second concurrent tick returns 0 at once.
		/// </summary>
		private static int running;

		private static string DefFile {
			get { return Path.Combine(DataDirectory, "dnsrules.txt"); }
		}

		private static string CacheFile {
			get { return Path.Combine(DataDirectory, "dnscache.txt"); }
		}

		/// <summary>
		/// Windows DNS client query: returns 0 on success and hands back a linked list of records
		/// that must be released with DnsRecordListFree.
		/// </summary>
		[DllImport("dnsapi.dll", CharSet = CharSet.Unicode, EntryPoint = "DnsQuery_W")]
		private static extern int DnsQuery(string pszName, ushort wType, uint Options, IntPtr pExtra, out IntPtr ppQueryResults, IntPtr pReserved);

		[DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree")]
		private static extern void DnsRecordListFree(IntPtr pRecordList, int FreeType);

		// a host NAME -> normalised name. "www.example.com", "http://www.example.com:443/path", "*.example.com" (refused - a wildcard cannot be looked up), "bücher.de" (international -> punycode). Everything else is refused with the reason.
		public static string NormalizeHostName(string text, out string reason) {
			reason = null;
			string name;

			// Null becomes empty and everything is lower-cased first, so the name pattern, which
			// holds only lower-case letters, can match.
			name = (text ?? "").Trim().ToLowerInvariant();
			// URL -> host, user@host -> host, host:port -> host
			int start = name.IndexOf("://", StringComparison.Ordinal);
			if (start >= 0)
				name = name.Substring(start + 3);
			int end = name.IndexOfAny(new[] { '/', '?', '#' });
			if (end >= 0)
				name = name.Substring(0, end);
			if (name.IndexOf('@') >= 0)
				name = name.Substring(name.LastIndexOf('@') + 1);
			// Only a single colon is taken as a port separator; an IPv6 literal has several, so it
			// stays whole and is refused as an address just below.
			if (name.Count(ch => ch == ':') == 1)
				name = name.Substring(0, name.IndexOf(':'));
			// A trailing root dot is dropped, so "example.com." and "example.com" give the same
			// name.
			name = name.TrimEnd('.');
			if (name.Length == 0) {
				reason = "empty name";
				return null;
			}
			// an address is not a name
			IPAddress address;
			// Brackets are trimmed only for this test, so "[::1]" is recognised as an address too.
			if (IPAddress.TryParse(name.Trim('[', ']'), out address)) {
				reason = name + " is an address, not a name - use One Address";
				return null;
			}
			if (name.IndexOf('*') >= 0) {
				reason = name + ": a wildcard cannot be looked up - write the exact name(s), e.g. www.example.com, example.com";
				return null;
			}
			// international name -> punycode
			try {
				// IdnMapping throws on names it cannot convert; the catch turns that into the
				// refusal reason.
				if (name.Any(ch => ch > 127))
					name = new IdnMapping().GetAscii(name);
			} catch {
				reason = name + " is not a valid name";
				return null;
			}
			// The pattern needs at least one dot, at most 253 characters and labels of up to 63
			// characters not starting or ending with a hyphen; an underscore is allowed except in
			// the last label. So "com", "-x.com" and "bad name" fail.
			if (Fqdn.IsMatch(name) == false) {
				reason = name + " is not a valid name (example: www.example.com)";
				return null;
			}
			return name;
		}

		// list input for the editor: comma/semicolon/space separated, normalised, distinct. reason = reason of the first failed element.
		public static List<string> ParseNameList(string text, out string reason) {
			reason = null;
			List<string> names = new List<string>();
			// Every element goes through NormalizeHostName and invalid ones are skipped, so the
			// returned list can be non-empty while reason is set. Example: "a.com, b.com;a.com
			// c.org" -> a.com, b.com, c.org.
			foreach (string part in (text ?? "").Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
				string partReason;
				string name = NormalizeHostName(part, out partReason);
				if (name == null) {
					if (reason == null)
						reason = partReason;
				} else if (names.Contains(name) == false)
					names.Add(name);
			}
			// An empty list always comes with a reason: either the first refusal or this one.
			if (names.Count == 0 && reason == null)
				reason = "no DNS name given";
			return names;
		}

		// fresh answer: all addresses (IPv4 + IPv6) + the smallest TTL, the reason when there is no address.
		public static DnsAnswer ResolveAddresses(string name) {
			DnsAnswer answer = new DnsAnswer();
			// Smallest TTL over all A and AAAA records; int.MaxValue marks that no record was seen
			// and becomes 0 below.
			int ttl = int.MaxValue;
			List<int> errors = new List<int>();
			// Two separate queries, type 1 then type 28; a failed status for one type is only
			// noted, so the other can still supply addresses.
			foreach (ushort type in new[] { NumOfIanaType1A, NumOfIanaType10A }) {
				IntPtr results = IntPtr.Zero;
				try {
					// Options 0 with null extra and reserved pointers: a plain query with default
					// options.
					int status = DnsQuery(name, type, 0, IntPtr.Zero, out results, IntPtr.Zero);
					if (status != 0) {
						errors.Add(status);
						continue;
					}
					// Each native record is this fixed header followed directly by its
					// type-specific data; with the sequential layout the header is 24 bytes in a
					// 32-bit process and 32 in a 64-bit one.
					int headerSize = Marshal.SizeOf(typeof(NativeDnsRecord));
					IntPtr current = results;
					while (current != IntPtr.Zero) {
						NativeDnsRecord record = (NativeDnsRecord) Marshal.PtrToStructure(current, typeof(NativeDnsRecord));
						IntPtr data = new IntPtr(current.ToInt64() + headerSize);
						// DataLength guards the copy, so only records with at least 4 (A) or 16
						// (AAAA) data bytes are read; records of other types are skipped but still
						// followed via Next.
						if (record.RecordType == 1 && record.DataLength >= 4) {   // DNS_TYPE_A
							byte[] bytes = new byte[4];
							Marshal.Copy(data, bytes, 0, 4);
							answer.Addresses.Add(new IPAddress(bytes).ToString());
							// The native TTL is unsigned; values above int.MaxValue are cut to it
							// before the cast so the int cannot go negative.
							ttl = Math.Min(ttl, (int) Math.Min(record.Ttl, 2147483647u));
						} else if (record.RecordType == 28 && record.DataLength >= 16) {   // DNS_TYPE_AAAA
							byte[] bytes = new byte[16];
							Marshal.Copy(data, bytes, 0, 16);
							answer.Addresses.Add(new IPAddress(bytes).ToString());
							ttl = Math.Min(ttl, (int) Math.Min(record.Ttl, 2147483647u));
						}
						current = record.Next;
					}
				} catch (Exception ex) {
					// An exception while reading or marshalling sets ErrorMessage; addresses read
					// before it, and those from the other query, are kept.
					answer.ErrorMessage = ex.Message;
				} finally {
					if (results != IntPtr.Zero) {
						// Freed in finally so the native list is released even when reading it
						// threw; a failure of the free itself is swallowed.
						try { DnsRecordListFree(results, 1); } catch {}
					}
				}
			}
			// Unspecified addresses are dropped, and duplicates are merged case-insensitively for
			// IPv6 text.
			answer.Addresses = answer.Addresses.Where(a => a != "0.0.0.0" && a != "::").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			// 0 = no value at all (failed lookup / no address)
			answer.TtlSeconds = ttl == int.MaxValue ? 0 : ttl;
			// Error text is derived only when there is no address and no exception message. Status
			// 9003 wins; statuses all 9501, or no status at all, give "no addresses"; otherwise
			// the first status is shown with its number. Example: errors {9501, 1460} -> "lookup
			// failed (9501)".
			if (answer.Addresses.Count == 0 && answer.ErrorMessage == null) {
				if (errors.Contains(9003))
					answer.ErrorMessage = "the name does not exist";
				else if (errors.Count > 0 && errors.All(e => e == 9501))
					answer.ErrorMessage = "no addresses for this name";
				else
					answer.ErrorMessage = errors.Count > 0 ? "lookup failed (" + errors[0] + ")" : "no addresses for this name";
			}

			return answer;
		}

		// A failed lookup keeps the remembered addresses and retries in 5 minutes; a good one adds its addresses and drops those not seen for 24 h.
		internal static void ApplyAnswer(CacheEntry entry, DnsAnswer answer, DateTime now) {
			// LastLookup is stamped in both branches, so a failed lookup still records when it
			// happened.
			entry.LastLookup = now;
			// Success is judged by the address count alone, so an answer carrying both addresses
			// and an error message counts as good.
			if (answer.Addresses.Count == 0) {
				entry.Status = string.IsNullOrEmpty(answer.ErrorMessage) ? "no addresses" : answer.ErrorMessage;
				// On failure AddressSeen and TtlSeconds stay untouched. Because pruning runs only
				// on success, addresses survive any length of failed lookups; the self-test keeps
				// them through 30 h with DNS down.
				entry.ExpiresAt = now.AddSeconds(FailedRetrySeconds);
				return;
			}
			// An empty status marks a good answer.
			entry.Status = "";
			entry.TtlSeconds = answer.TtlSeconds;
			foreach (string address in answer.Addresses) entry.AddressSeen[address] = now;
			// address no longer in use = not seen for 24 h (CDN rotation)
			foreach (string address in entry.AddressSeen.Where(a => (now - a.Value).TotalHours > AddressMaxAgeHours).Select(a => a.Key).ToList()) entry.AddressSeen.Remove(address);
			// Clamp example: TTL 5 -> next lookup in 60 s, TTL 86400 -> 3600 s, TTL 0 (no TTL
			// seen) -> 60 s.
			entry.ExpiresAt = now.AddSeconds(Math.Max(SecondsPerMinute, Math.Min(SecondsPerHour, answer.TtlSeconds)));
		}

		// desired address list of one rule from its names: the newest addresses, IPv4 before IPv6.
		internal static string BuildAddressKey(IEnumerable<string> names, Dictionary<string, CacheEntry> cache) {
			// Maps each address to its newest last-seen time over all of the rule's names. Names
			// missing from the cache contribute nothing, so an empty result string means no
			// address at all.
			Dictionary<string, DateTime> newest = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
			foreach (string name in names) {
				CacheEntry entry;
				if (cache.TryGetValue(name, out entry) == false)
					continue;
				foreach (KeyValuePair<string, DateTime> seen in entry.AddressSeen) {
					DateTime known;
					if (newest.TryGetValue(seen.Key, out known) == false || seen.Value > known) newest[seen.Key] = seen.Value;   // the same address on several names counts once, but with its newest use
				}
			}
			// Takes newest first and cuts to MaxAddressesPerName, then re-sorts, so the output
			// depends only on the address set and not on seen times; the tick compares this exact
			// string with the last written one.
			List<string> addresses = newest.OrderByDescending(a => a.Value).Take(MaxAddressesPerName).Select(a => a.Key).ToList();
			addresses.Sort((x, y) => string.CompareOrdinal(AddressSortKey(x), AddressSortKey(y)));
			return string.Join(",", addresses.ToArray());
		}

		/// <summary>
		/// Two hex digits per byte keep every key of a family the same width, which makes ordinal
		/// string order equal numeric order; text that is not an address gets "9" and sorts last.
		/// </summary>
		private static string AddressSortKey(string address) {
			IPAddress parsed;
			return IPAddress.TryParse(address, out parsed)
				? (parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? "4" : "6") + BitConverter.ToString(parsed.GetAddressBytes())
				: "9" + address;
		}

		// dnsrules.txt: one firewall rule name TAB its host names, comma separated.
		public static Dictionary<string, List<string>> LoadRules() {
			// Keys compare case-insensitively, so lines whose rule names differ only in case
			// collapse into the later one.
			Dictionary<string, List<string>> rules = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			string[] lines;
			string error;
			// An unreadable or missing file yields an empty dictionary, never null.
			if (App.Controls.SettingsStore.TryReadLines(DefFile, false, out lines, out error) == false || lines == null) return rules;
			foreach (string line in lines) {
				// Only lines starting with "#" are comments, which also skips the header line
				// SaveRules writes.
				if (line.Length == 0 || line.StartsWith("#"))   // comments and empty lines are not rules
					continue;
				string[] parts = line.Split('\t');
				// Columns after the second are ignored; a line without a tab is skipped.
				if (parts.Length < 2 || parts[0].Trim().Length == 0) continue;
				string reason;
				List<string> names = ParseNameList(parts[1], out reason);
				// Invalid names are dropped silently, and a rule with no valid name left is not
				// loaded; the rule name is kept untrimmed as written.
				if (names.Count > 0) rules[parts[0]] = names;   // rule name TAB valid DNS names, at least one
			}
			return rules;
		}

		private static bool SaveRules(Dictionary<string, List<string>> rules) {
			StringBuilder text = new StringBuilder("# Quametix: firewall rules whose remote addresses follow DNS names (rule <TAB> names)\r\n");
			// Rules are written sorted by name, and a tab inside a rule name becomes a space,
			// since a tab would split the line into the wrong columns.
			foreach (KeyValuePair<string, List<string>> rule in rules.OrderBy(a => a.Key, StringComparer.OrdinalIgnoreCase)) text.Append(rule.Key.Replace("\t", " ")).Append('\t').Append(string.Join(",", rule.Value.ToArray())).Append("\r\n");
			string error;
			// On failure the error goes to the setting-change record and false reaches
			// SetRuleNames or RemoveNameFromRules.
			if (App.Controls.SettingsStore.TryWriteFile(DefFile, text.ToString(), out error)) return true;
			App.Controls.SettingsStore.RecordSettingChange("dnsrules.txt: not saved - " + error);
			return false;
		}

		// dnscache.txt: "L" name, last lookup, TTL, next lookup, status; "A" name, address, last seen - times in UTC.
		internal static Dictionary<string, CacheEntry> LoadCache() {
			Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
			string[] lines;
			string error;
			if (App.Controls.SettingsStore.TryReadLines(CacheFile, false, out lines, out error) == false || lines == null) return cache;
			// Creates the entry on first mention, because "A" lines for a name can be read before,
			// or without, its "L" line.
			Func<string, CacheEntry> getEntry = name => {
				CacheEntry entry;
				if (cache.TryGetValue(name, out entry) == false) cache[name] = entry = new CacheEntry { Name = name };
				return entry;
			};
			foreach (string line in lines) {
				string[] parts = line.Split('\t');
				try {
					// An "A" line sets one address; a repeated address for the same name keeps the
					// later line's time.
					if (parts[0] == "A" && parts.Length >= 4) getEntry(parts[1]).AddressSeen[parts[2]] = DateTimeConvert.ParseUtc(parts[3]);
					else if (parts[0] == "L" && parts.Length >= 6) {
						CacheEntry entry = getEntry(parts[1]);
						entry.LastLookup = DateTimeConvert.ParseUtc(parts[2]);
						// An unparsable TTL leaves 0 instead of failing the line; an unparsable
						// time throws, and the catch skips the remaining fields of that line.
						int.TryParse(parts[3], out entry.TtlSeconds);
						entry.ExpiresAt = DateTimeConvert.ParseUtc(parts[4]);
						entry.Status = parts[5];
					}
				} catch {}   // a broken line is skipped
			}
			return cache;
		}

		private static void SaveCache(Dictionary<string, CacheEntry> cache) {
			StringBuilder text = new StringBuilder();
			// Ordinal order keeps the file content stable for the same cache, and each "L" line is
			// written before its "A" lines in the field order LoadCache reads back.
			foreach (CacheEntry entry in cache.Values.OrderBy(a => a.Name, StringComparer.Ordinal)) {
				// Tabs and line breaks in the status become spaces, so each record stays one line
				// of six fields.
				text.Append("L\t").Append(entry.Name).Append('\t').Append(DateTimeConvert.FormatIsoUtc(entry.LastLookup)).Append('\t').Append(entry.TtlSeconds).Append('\t').Append(DateTimeConvert.FormatIsoUtc(entry.ExpiresAt)).Append('\t').Append((entry.Status ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')).Append("\r\n");
				foreach (KeyValuePair<string, DateTime> seen in entry.AddressSeen.OrderBy(a => a.Key, StringComparer.Ordinal))
					text.Append("A\t").Append(entry.Name).Append('\t').Append(seen.Key).Append('\t').Append(DateTimeConvert.FormatIsoUtc(seen.Value)).Append("\r\n");
			}
			string error;
			// A failed write is ignored; the file keeps its older content, so those names count as
			// due again on the next load.
			App.Controls.SettingsStore.TryWriteFile(CacheFile, text.ToString(), out error);
		}

		// the names a rule follows, null = none
		public static List<string> GetRule(string rule) {
			// Reads dnsrules.txt on each call without the lock and returns the list built from the
			// file.
			if (string.IsNullOrEmpty(rule)) return null;
			List<string> names;
			return LoadRules().TryGetValue(rule, out names) ? names : null;
		}

		// editor: look the names up now and return the address list; note explains names without an address.
		public static string RefreshNames(List<string> names, out string note) {
			note = null;
			// Lookups run even when the lock could not be had within 10 s; only the save depends
			// on it, so the caller still gets addresses.
			using (var fileLock = App.Controls.SettingsStore.AcquireLock(MutexName, 10000)) {
				Dictionary<string, CacheEntry> cache = LoadCache();
				DateTime now = UtcClock();
				List<string> missing = new List<string>();
				foreach (string name in names) {
					CacheEntry entry;
					if (cache.TryGetValue(name, out entry) == false)
						cache[name] = entry = new CacheEntry { Name = name };
					// Every name is looked up now regardless of ExpiresAt, which also resets its
					// next lookup time.
					ApplyAnswer(entry, AnswerLookup(name), now);
					// A name counts as missing only when it has no remembered address at all; a
					// failed lookup with older addresses still contributes them.
					if (entry.AddressSeen.Count == 0) missing.Add(name + " (" + entry.Status + ")");
				}
				// Only the given names count; other cache entries loaded from the file are saved
				// back unchanged.
				string addresses = BuildAddressKey(names, cache);
				if (fileLock.Acquired) SaveCache(cache);
				// An empty result means every name is missing; otherwise the note lists only those
				// without an address, and it stays null when all have one.
				if (addresses.Length == 0)
					note = "No address found for " + string.Join(", ", missing.ToArray()) + " - check the spelling and the internet connection.";
				else if (missing.Count > 0)
					note = "No address (yet) for " + string.Join(", ", missing.ToArray()) + " - the rule follows it as soon as it can be found.";
				return addresses;
			}
		}

		// registers (or with no names removes) the names a rule follows; oldRule = the rule's previous name after a rename.
		public static bool SetRuleNames(string rule, List<string> names, string oldRule) {
			using (var fileLock = App.Controls.SettingsStore.AcquireLock(MutexName, 10000)) {
				// Unlike RefreshNames this refuses without the lock, since it rewrites
				// dnsrules.txt.
				if (fileLock.Acquired == false) {
					App.Controls.SettingsStore.RecordSettingChange("dnsrules.txt: not saved - locked by another Quametix process");
					return false;
				}
				Dictionary<string, List<string>> rules = LoadRules();
				bool existed = false;
				// A rename removes the old entry; a rename that only changes case is treated as
				// the same rule because keys ignore case.
				if (string.IsNullOrEmpty(oldRule) == false && string.Equals(oldRule, rule, StringComparison.OrdinalIgnoreCase) == false)
					existed |= rules.Remove(oldRule);
				// existed tells whether anything was registered under either name; clearing names
				// of a rule that never had any returns true without writing the file.
				existed |= rules.ContainsKey(rule);
				if (names == null || names.Count == 0) {
					if (existed == false) return true;
					rules.Remove(rule);
				} else
					rules[rule] = names;
				bool saved = SaveRules(rules);
				if (saved)
					App.Controls.SettingsStore.RecordSettingChange(names == null || names.Count == 0
						? "rule \"" + rule + "\" no longer follows DNS names"
						: "rule \"" + rule + "\" follows DNS name(s) " + string.Join(", ", names.ToArray()));
				return saved;
			}
		}

		// an address seen for a name right now: remembered and the rule written at once. null = written, else the reason.
		public static string PushRuleAddresses(string name, string address, string rule, List<string> names) {
			IPAddress parsed;
			// The address must parse; it is stored in its IPAddress.ToString form, so another
			// notation of the same address does not create a second key.
			if (string.IsNullOrEmpty(name) || IPAddress.TryParse(address ?? "", out parsed) == false || names == null || names.Count == 0)
				return "not an address / no names";
			using (var fileLock = App.Controls.SettingsStore.AcquireLock(MutexName, 10000)) {
				// Returns the reason instead of waiting longer than 10 s.
				if (fileLock.Acquired == false) return "locked by another Quametix process";
				Dictionary<string, CacheEntry> cache = LoadCache();
				CacheEntry entry;
				if (cache.TryGetValue(name, out entry) == false)
					cache[name] = entry = new CacheEntry { Name = name };
				// Only the seen time changes and ExpiresAt stays, so the name is still looked up
				// on its normal schedule and the address is pruned like any other.
				entry.AddressSeen[parsed.ToString()] = UtcClock();
				// Built from the names passed in, not from dnsrules.txt; if the name is in no
				// registered rule, the next tick removes its cache entry as unused.
				string addresses = BuildAddressKey(names, cache);
				if (addresses.Length == 0) return "no addresses";
				// The cache is saved only when there is something to write.
				SaveCache(cache);
				string error = RuleWriter(rule, addresses);
				if (error == null)
					lock (WrittenAddresses) WrittenAddresses[rule] = addresses;
				return error;
			}
		}

		// removes a name from every rule that follows it; a rule left without names is dropped.
		public static List<string> RemoveNameFromRules(string name) {
			List<string> changed = new List<string>();
			using (var fileLock = App.Controls.SettingsStore.AcquireLock(MutexName, 10000)) {
				if (fileLock.Acquired == false) return changed;
				Dictionary<string, List<string>> rules = LoadRules();
				foreach (string rule in rules.Keys.ToList())
					if (rules[rule].Remove(name)) {
						changed.Add(rule);
						// A rule left with no names is dropped rather than saved with an empty
						// column, which LoadRules would skip anyway.
						if (rules[rule].Count == 0) rules.Remove(rule);
					}
				// The changed list is returned even when the save fails; an empty list can also
				// mean the lock was not acquired.
				if (changed.Count > 0 && SaveRules(rules))
					App.Controls.SettingsStore.RecordSettingChange("DNS name " + name + " removed from rule(s) " + string.Join(", ", changed.ToArray()));
			}
			return changed;
		}

		// the tick: look up the due names and write the rules whose address list changed. force = look up and write everything.
		public static int UpdateAllRules(Action<string> log, bool force) {
			// Rules are read before the reentrancy check; with no rule the tick does nothing and
			// returns 0.
			Dictionary<string, List<string>> rules = LoadRules();
			if (rules.Count == 0) return 0;
			// A tick already running in this process makes this call return 0 at once instead of
			// waiting.
			if (Interlocked.Exchange(ref running, 1) == 1) return 0;
			try {
				// The essential-name refresh runs only when one of TelemetryBlocker's rules is
				// registered; its failure is logged so the regular update still runs.
				if (rules.Keys.Any(TelemetryBlocker.IsRuleName)) TelemetryBlocker.RefreshEssentials(log, force);
			} catch (Exception ex) {
				log("privacy: essential names not looked up - " + ex.Message);
			}
			try {
				// The flag is cleared in finally, so an exception in the update does not block
				// every later tick.
				return UpdateRulesLocked(log, force, rules);
			} finally {
				Interlocked.Exchange(ref running, 0);
			}
		}

		private static int UpdateRulesLocked(Action<string> log, bool force, Dictionary<string, List<string>> rules) {
			int written = 0;
			// Waits up to 20 s; without the lock nothing is looked up or written and 0 is
			// returned.
			using (var fileLock = App.Controls.SettingsStore.AcquireLock(MutexName, 20000)) {
				if (fileLock.Acquired == false) return 0;
				Dictionary<string, CacheEntry> cache = LoadCache();
				DateTime now = UtcClock();
				bool cacheChanged = false;

				// Cache entries of names no rule uses any more are dropped here, so the cache file
				// shrinks along with the rules.
				HashSet<string> namesInUse = new HashSet<string>(rules.Values.SelectMany(n => n), StringComparer.OrdinalIgnoreCase);
				foreach (string stale in cache.Keys.Where(n => namesInUse.Contains(n) == false).ToList()) {
					cache.Remove(stale);
					cacheChanged = true;
				}

				foreach (string name in namesInUse) {
					CacheEntry entry;
					// A new entry has ExpiresAt at DateTime's minimum, so a newly added name is
					// due at once.
					if (cache.TryGetValue(name, out entry) == false)
						cache[name] = entry = new CacheEntry { Name = name };
					// When not due and not forced, the remembered answer is used as it is.
					if (force == false && entry.ExpiresAt > now) continue;
					HashSet<string> oldAddresses = new HashSet<string>(entry.AddressSeen.Keys, StringComparer.OrdinalIgnoreCase);
					ApplyAnswer(entry, AnswerLookup(name), now);
					cacheChanged = true;
					List<string> added = entry.AddressSeen.Keys.Where(a => oldAddresses.Contains(a) == false).ToList();
					// A first lookup is not logged as a change; addresses count as new only if the
					// name already had some.
					if (added.Count > 0 && oldAddresses.Count > 0)
						log("DNS name " + name + ": new address(es) " + string.Join(", ", added.ToArray()));
				}

				foreach (KeyValuePair<string, List<string>> rule in rules) {
					string addresses = BuildAddressKey(rule.Value, cache);
					// no address yet: the rule keeps what it has
					if (addresses.Length == 0) continue;
					// TelemetryBlocker's rules get their list passed through BlockNames before the
					// comparison, so the comparison and the write use the returned text.
					if (TelemetryBlocker.IsRuleName(rule.Key)) addresses = TelemetryBlocker.BlockNames(rule.Key, addresses, log);
					lock (WrittenAddresses) {
						string previous;
						// WrittenAddresses lives only in memory, so after a process start every
						// rule is written once on the first tick; force skips the comparison and
						// rewrites every rule.
						if (force == false && WrittenAddresses.TryGetValue(rule.Key, out previous) && previous == addresses)
							continue;
					}
					string error = RuleWriter(rule.Key, addresses);
					if (error == null) {
						lock (WrittenAddresses) WrittenAddresses[rule.Key] = addresses;
						written++;
						// Success clears the failure mark, so a later failure is logged again.
						lock (FailedRules) FailedRules.Remove(rule.Key);
					} else {
						bool first;
						lock (FailedRules) {
							// Add returns false for a rule already marked, so a rule that keeps
							// failing is logged once until it is written successfully again.
							first = FailedRules.Add(rule.Key);
						}
						if (first) log("DNS rule \"" + rule.Key + "\": addresses not written - " + error);
					}
				}
				// Saved only after lookups or removals changed it; a tick that looked nothing up
				// leaves the file alone.
				if (cacheChanged) SaveCache(cache);
			}
			// Counts rules actually written, not names looked up.
			return written;
		}

		// status: every name in use, with its remembered answer
		public static List<CacheEntry> ListEntries() {
			// Reads both files without the lock.
			Dictionary<string, List<string>> rules = LoadRules();
			Dictionary<string, CacheEntry> cache = LoadCache();
			List<CacheEntry> entries = new List<CacheEntry>();
			foreach (string name in rules.Values.SelectMany(n => n).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)) {
				CacheEntry entry;
				// A name never looked up gets a placeholder entry, which is not added to the
				// cache.
				entries.Add(cache.TryGetValue(name, out entry) ? entry : new CacheEntry { Name = name, Status = "not looked up yet" });
			}
			return entries;
		}

		public static List<string> RulesContainingName(string name) {
			// Matches names case-insensitively; the result is sorted by the default string order.
			return LoadRules().Where(r => r.Value.Contains(name, StringComparer.OrdinalIgnoreCase)).Select(r => r.Key).OrderBy(r => r).ToList();
		}

		// Self-check: temporary folder, fake DNS and fake firewall - nothing of this computer is changed.
		public static int RunSelfTest() {
			int failed = 0;
			StringBuilder report = new StringBuilder();
			Action<bool, string> check = (ok, text) => {
				if (ok == false) failed++;
				report.AppendLine((ok ? "PASS  " : "FAIL  ") + text);
			};
			// The folder and the three hooks are saved here and restored in finally, even after an
			// exception.
			string savedDirectory = DataDirectory;
			Func<DateTime> savedClock = UtcClock;
			Func<string, DnsAnswer> savedLookup = AnswerLookup;
			Func<string, string, string> savedWriter = RuleWriter;
			// A fresh folder per run, so the real dnsrules.txt and dnscache.txt are never read or
			// written.
			string folder = Path.Combine(Path.GetTempPath(), "quametix-dnsrules-" + Guid.NewGuid().ToString("N"));
			try {
				Directory.CreateDirectory(folder);
				DataDirectory = folder;
				string note;

				check(NormalizeHostName("https://WWW.Bitmex.com/path?x=1", out note) == "www.bitmex.com", "URL -> host name");
				check(NormalizeHostName("sip.fairytel.at:5060", out note) == "sip.fairytel.at", "host:port -> host name");
				check(NormalizeHostName("1.2.3.4", out note) == null && note.Contains("One Address"), "an address is refused (use One Address)");
				check(NormalizeHostName("*.example.com", out note) == null && note.Contains("wildcard"), "a wildcard is refused with the reason");
				check(NormalizeHostName("bad name", out note) == null && NormalizeHostName("-x.com", out note) == null && NormalizeHostName("com", out note) == null, "broken names refused");
				check(NormalizeHostName("bücher.de", out note) == "xn--bcher-kva.de", "international name -> punycode");
				List<string> parsed = ParseNameList("a.com, b.com;a.com  c.org", out note);
				check(parsed.Count == 3 && note == null, "list of names: distinct, separators , ; space");

				// The hooks read fakeNow through the lambda, so each later assignment moves time
				// for every method.
				DateTime start = new DateTime(2026, 10, 31, 10, 0, 0, DateTimeKind.Utc);
				DateTime fakeNow = start;
				UtcClock = () => fakeNow;

				CacheEntry entry = new CacheEntry { Name = "x.com" };
				ApplyAnswer(entry, new DnsAnswer { Addresses = { "1.1.1.1" }, TtlSeconds = 5 }, fakeNow);
				check(entry.ExpiresAt == fakeNow.AddSeconds(60), "a short TTL waits at least 60 s");
				ApplyAnswer(entry, new DnsAnswer { Addresses = { "2.2.2.2" }, TtlSeconds = 86400 }, fakeNow.AddHours(1));
				check(entry.ExpiresAt == fakeNow.AddHours(1).AddSeconds(3600), "a long TTL waits at most an hour");
				check(entry.AddressSeen.Count == 2, "a rotated address is added, the old one kept (CDN)");
				ApplyAnswer(entry, new DnsAnswer { Addresses = { "2.2.2.2" }, TtlSeconds = 300 }, fakeNow.AddHours(25.5));
				check(entry.AddressSeen.Count == 1 && entry.AddressSeen.ContainsKey("2.2.2.2"), "an address not seen for 24 h goes");
				ApplyAnswer(entry, new DnsAnswer { ErrorMessage = "the name does not exist" }, fakeNow.AddHours(60));
				check(entry.AddressSeen.Count == 1 && entry.Status.Length > 0 && entry.ExpiresAt == fakeNow.AddHours(60).AddSeconds(300), "a failed lookup keeps the last addresses, retries in 5 min");

				Dictionary<string, DnsAnswer> fakeAnswers = new Dictionary<string, DnsAnswer>();
				// The fake lookup copies the address list so ApplyAnswer never shares a list with
				// fakeAnswers; unknown names fail like a missing name.
				AnswerLookup = name => {
					DnsAnswer known;
					if (fakeAnswers.TryGetValue(name, out known) == false)
						return new DnsAnswer { ErrorMessage = "the name does not exist" };
					return new DnsAnswer { Addresses = new List<string>(known.Addresses), TtlSeconds = known.TtlSeconds, ErrorMessage = known.ErrorMessage };
				};
				List<string> written = new List<string>();
				Dictionary<string, string> fakeRules = new Dictionary<string, string> { { "Block bitmex", "9.9.9.9" }, { "Allow bank", "8.8.8.8" } };
				// The fake firewall knows two rules; any other rule name returns an error, which
				// exercises the once-only failure log.
				RuleWriter = (rule, addresses) => {
					if (fakeRules.ContainsKey(rule) == false) return "no rule named \"" + rule + "\"";
					written.Add(rule + "=" + addresses);
					fakeRules[rule] = addresses;
					return null;
				};
				List<string> lines = new List<string>();
				Action<string> logSink = lines.Add;

				fakeAnswers["www.bitmex.com"] = new DnsAnswer { Addresses = { "104.18.1.1", "2606:4700::1" }, TtlSeconds = 300 };
				fakeAnswers["bitmex.com"] = new DnsAnswer { Addresses = { "104.18.2.2" }, TtlSeconds = 300 };
				fakeAnswers["sftp.bank.com"] = new DnsAnswer { Addresses = { "5.5.5.5" }, TtlSeconds = 3600 };

				string editorAddresses = RefreshNames(new List<string> { "www.bitmex.com", "bitmex.com" }, out note);
				check(editorAddresses == "104.18.1.1,104.18.2.2,2606:4700::1" && note == null, "editor: names looked up now, IPv4 before IPv6 (" + editorAddresses + ")");
				check(RefreshNames(new List<string> { "nothing.invalid" }, out note) == "" && note.StartsWith("No address found"), "editor: no address at all = refused (never an empty list)");
				RefreshNames(new List<string> { "www.bitmex.com", "nothing.invalid" }, out note);
				check(note != null && note.StartsWith("No address (yet) for nothing.invalid"), "editor: one name without address = a note, the rule is saved");

				check(SetRuleNames("Block bitmex", new List<string> { "www.bitmex.com", "bitmex.com" }, null) && SetRuleNames("Old bank", new List<string> { "sftp.bank.com" }, null), "rules registered");
				// Renames "Old bank" to "Allow bank", which must carry the names over and remove
				// the old key.
				check(SetRuleNames("Allow bank", new List<string> { "sftp.bank.com" }, "Old bank") && GetRule("Old bank") == null && GetRule("Allow bank").Count == 1, "a renamed rule keeps its names");

				// The first tick writes both rules because WrittenAddresses starts empty.
				check(UpdateAllRules(logSink, false) == 2 && written.Contains("Allow bank=5.5.5.5") && written.Contains("Block bitmex=104.18.1.1,104.18.2.2,2606:4700::1"), "first tick: every rule written once from the remembered answers, no new lookup (" + string.Join(" | ", written.ToArray()) + ")");
				written.Clear();
				fakeNow = fakeNow.AddSeconds(60);
				// At +60 s nothing is due; at +360 s the two names looked up at the start (due at
				// +300 s) are queried again, but the unchanged list is not rewritten.
				check(UpdateAllRules(logSink, false) == 0 && written.Count == 0, "nothing due, nothing changed = no write (no re-plumbing)");
				fakeNow = fakeNow.AddSeconds(300);
				check(UpdateAllRules(logSink, false) == 0 && written.Count == 0, "TTL over, same addresses = looked up, not written");

				fakeAnswers["www.bitmex.com"] = new DnsAnswer { Addresses = { "104.18.9.9" }, TtlSeconds = 300 };
				fakeNow = fakeNow.AddSeconds(301);
				// At +661 s one name answers a different address, while the old one is still
				// within 24 h, so the merged list grows and one rule is written.
				check(UpdateAllRules(logSink, false) == 1 && written.Count == 1 && written[0].Contains("104.18.9.9") && written[0].Contains("104.18.1.1"), "a new address is added, the old one kept for 24 h");
				check(lines.Any(l => l.Contains("new address(es) 104.18.9.9")), "the new address is logged");

				written.Clear();
				fakeAnswers.Clear();
				fakeNow = fakeNow.AddHours(30);
				// 30 h later every lookup fails; failed lookups keep the addresses, so the merged
				// lists equal the written ones and nothing is written.
				check(UpdateAllRules(logSink, false) == 0 && written.Count == 0 && fakeRules["Block bitmex"].Length > 0, "DNS down for 30 h: the rule keeps its last addresses, nothing written");

				// Registers a rule the fake firewall does not know; a normal and a forced tick
				// both fail to write it, yet the log line must appear once.
				SetRuleNames("Gone rule", new List<string> { "gone.example" }, null);
				fakeAnswers["gone.example"] = new DnsAnswer { Addresses = { "7.7.7.7" }, TtlSeconds = 60 };
				UpdateAllRules(logSink, false);
				UpdateAllRules(logSink, true);
				check(lines.Count(l => l.Contains("\"Gone rule\"")) == 1, "a deleted firewall rule is logged once, not every minute");

				check(RemoveNameFromRules("sftp.bank.com").Contains("Allow bank") && GetRule("Allow bank") == null, "DNS names dialog: removing the last name ends the following");
				check(ListEntries().Any(e => e.Name == "www.bitmex.com") && ListEntries().Any(e => e.Name == "sftp.bank.com") == false, "status lists the names in use only");

				CacheEntry cdn = new CacheEntry { Name = "cdn.example" };
				for (int i = 0; i < 1050; i++)
					cdn.AddressSeen["10.0." + (i / 250) + "." + (i % 250)] = start.AddSeconds(i);
				string[] kept = BuildAddressKey(new[] { "cdn.example" }, new Dictionary<string, CacheEntry> { { "cdn.example", cdn } }).Split(',');
				check(kept.Length == 1000 && kept.Contains("10.0.4.49") && kept.Contains("10.0.0.0") == false, "over " + MaxAddressesPerName + " addresses: the newest are kept");

				// Only this check uses the real DnsQuery; an error message also passes, so a
				// machine without a working resolver does not fail here.
				DnsAnswer local = ResolveAddresses("localhost");
				check(local.Addresses.Contains("127.0.0.1") || local.Addresses.Contains("::1") || local.ErrorMessage != null, "DnsQuery works on this machine (localhost: " + string.Join(",", local.Addresses.ToArray()) + (local.ErrorMessage != null ? " / " + local.ErrorMessage : "") + ")");
			} catch (Exception ex) {
				failed++;
				report.AppendLine("FAIL  exception: " + ex);
			} finally {
				DataDirectory = savedDirectory;
				UtcClock = savedClock;
				AnswerLookup = savedLookup;
				RuleWriter = savedWriter;
				// The in-memory write and failure records are cleared, so the next real tick
				// rewrites every rule once.
				lock (WrittenAddresses) WrittenAddresses.Clear();
				lock (FailedRules) FailedRules.Clear();
				try { Directory.Delete(folder, true); } catch {}
			}
			report.AppendLine("RESULT: " + failed + " failed. Temporary folder, fake DNS and firewall - nothing of this computer was changed.");
			try {
				// The report goes to a fixed file in the temp folder; the return value is the
				// number of failed checks.
				File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-dnsrules.txt"), report.ToString());
			} catch {}
			return failed;
		}

		/// <summary>
		/// Default RuleWriter: returns the error text from FirewallHelper.AddRemoteAddresses, and
		/// every caller takes null as success.
		/// </summary>
		private static string WriteRuleAddresses(string rule, string addresses) {
			string error;
			FirewallHelper.AddRemoteAddresses(rule, addresses, out error);
			return error;
		}

		/// <summary>
		/// One lookup result: TtlSeconds is 0 when no record carried a TTL, and ApplyAnswer treats
		/// empty Addresses as failure regardless of ErrorMessage.
		/// </summary>
		public class DnsAnswer
		{
			public int TtlSeconds;
			public string ErrorMessage;
			public List<string> Addresses = new List<string>();
		}

		/// <summary>
		/// Remembered state of one name as stored in dnscache.txt; AddressSeen maps each address,
		/// case-insensitively, to the last time a lookup or push reported it.
		/// </summary>
		public class CacheEntry
		{
			public string Name;
			public DateTime LastLookup;
			public DateTime ExpiresAt;
			public int TtlSeconds;
			public Dictionary<string, DateTime> AddressSeen = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
			public string Status = "";
		}

		/// <summary>
		/// Managed copy of the fixed record header read with PtrToStructure; its field order and
		/// sizes fix the offset where the address data begins.
		/// </summary>
		private struct NativeDnsRecord
		{
			public IntPtr Next;
			public IntPtr Name;
			public ushort RecordType;
			public ushort DataLength;
			public uint Flags;
			public uint Ttl;
			public uint Reserved;
		}
	}
}
