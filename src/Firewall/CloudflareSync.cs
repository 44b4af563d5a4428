using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;

namespace Firewall
{
	// Cloudflare protection for the IIS sites of this server: one managed WAF rule per zone that
	// blocks scanner paths, never-served file extensions and the addresses of the ban list, which
	// is kept as an IP list of the Cloudflare account. Also builds the firewall origin lock.
	internal static class CloudflareSync
	{
		public const string ManagedDescription = "Quametix - managed (do not edit)";
		public const string ManagedRef = "quametix_managed";
		public const string BanListName = "quametix_bans";
		public const int SyncIntervalMinutes = 3;
		public const int MaxBackoffMinutes = 60;
		public const int MaxRuleLength = 4096;
		public const int MaxBanAddresses = 10000;
		public const int BatchSize = 1000;
		public const string OriginLockName = "Quametix Cloudflare origin lock";

		private static readonly byte[] TokenEntropy = Encoding.UTF8.GetBytes("Quametix Cloudflare token");
		internal static string DataFolder = global::App.Controls.SettingsStore.DataFolder;
		private static readonly object StatusLock = new object();
		private static readonly object SyncLock = new object();
		internal static Func<DateTime> Clock = () => DateTime.UtcNow;
		internal static Func<bool> IsLicensed = () => global::App.LicenseManager.HasFeature("server");
		internal static Func<string, CloudflareApi> CreateClient = token => new CloudflareApi(token);
		internal static Func<string, string> ReverseLookup = address => AbuseReporter.ExplainNotReported(address);
		internal static Func<string, string[]> ResolveHost = ResolveAddresses;
		internal static Func<List<SiteInfo>> LoadSites = ReadSites;
		internal static Func<IEnumerable<string>> OtherWebServers = DetectOtherWebServers;
		internal static Func<IEnumerable<string>> AllowListEntries = () => global::App.Controls.ScanExceptionList.Entries;
		internal static Func<string, bool> IsBanReason = IsWebBanReason;
		internal static Func<string, IEnumerable<string>> ExtensionSource = FindUnservedExtensions;
		internal static string TokenOverride;
		internal static bool? EnabledOverride;
		internal static Func<string, string> HttpGet = DownloadText;
		private static List<byte[][]> cloudflareRanges;
		public static readonly string[] NeverServedPaths = { "/.env", "/.git", "/cgi-bin/", "phpunit" };
		public static readonly string[] NeverServedFiles = { "wp-login.php", "xmlrpc.php", "/wp-admin", "/wp-content", "/wp-includes" };
		private static readonly Dictionary<string, KeyValuePair<DateTime, bool>> PhpFolderCache = new Dictionary<string, KeyValuePair<DateTime, bool>>(StringComparer.OrdinalIgnoreCase);
		private static DateTime nextTry = DateTime.MinValue;
		private static int failureCount;
		private static readonly string[] PrivateV4Ranges = { "0.0.0.0/8", "10.0.0.0/8", "100.64.0.0/10", "127.0.0.0/8", "169.254.0.0/16", "172.16.0.0/12", "192.168.0.0/16", "224.0.0.0/3" };
		private static readonly string[] PrivateV6Ranges = { "::/127", "::ffff:0:0/96", "fc00::/7", "fe80::/10", "ff00::/8" };
		internal static Func<OriginRule, string> ApplyRule = AddFirewallRule;

		#region tokens, settings, state

		private static string StatusFile { get { return Path.Combine(DataFolder, "cloudflare_status.txt"); } }
		private static string RangesFile { get { return Path.Combine(DataFolder, "cloudflare_ips.txt"); } }

		// Off unless switched on.
		public static bool On { get { return EnabledOverride.HasValue ? EnabledOverride.Value : ProtectionSettings.GetInt("CloudflareOn", 0) != 0; } set { ProtectionSettings.SetInt("CloudflareOn", value ? 1 : 0); } }

		// The token encrypted for this machine ("" = not set).
		internal static string Token
		{
			get { return TokenOverride != null ? TokenOverride : Unprotect(ProtectionSettings.GetString("CloudflareToken", "")); }
			set { ProtectionSettings.SetString("CloudflareToken", Protect(value)); }
		}

		public static bool HasToken { get { return Token.Length > 0; } }

		// The token is kept encrypted for this machine (DPAPI).
		internal static string Protect(string token)
		{
			token = (token ?? "").Trim();
			return token.Length == 0 ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), TokenEntropy, DataProtectionScope.LocalMachine));
		}

		internal static string Unprotect(string stored)
		{
			try
			{
				return string.IsNullOrEmpty(stored) ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), TokenEntropy, DataProtectionScope.LocalMachine));
			}
			catch (Exception)
			{
				return "";
			}
		}

		// Masks the token in a text (the server may echo the Authorization header of a failed call).
		internal static string MaskTokenIn(string text, string token)
		{
			text = text ?? "";
			if (!string.IsNullOrEmpty(token) && token.Length >= 6) text = text.Replace(token, "(token)");
			return text.Replace('\r', ' ').Replace('\n', ' ');
		}

		#endregion

		#region reading the sites

		public static string IisConfig { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\config\applicationHost.config"); } }

		public static List<SiteInfo> ReadSites()
		{
			try
			{
				return File.Exists(IisConfig) ? ParseSites(File.ReadAllText(IisConfig)) : new List<SiteInfo>();
			}
			catch (Exception)
			{
				return new List<SiteInfo>();
			}
		}

		// The sites and their http/https bindings. Other protocols (net.tcp, net.pipe) are left out.
		public static List<SiteInfo> ParseSites(string xml)
		{
			var sites = new List<SiteInfo>();
			var document = new XmlDocument();
			document.XmlResolver = null;
			document.LoadXml(xml);
			foreach (XmlNode node in document.SelectNodes("//sites/site"))
			{
				var site = new SiteInfo();
				site.SiteName = GetAttribute(node, "name");
				site.SiteId = GetAttribute(node, "id");
				site.AutoStart = !string.Equals(GetAttribute(node, "serverAutoStart"), "false", StringComparison.OrdinalIgnoreCase);
				var folder = node.SelectSingleNode("application[@path='/']/virtualDirectory[@path='/']");
				if (folder != null) site.PhysicalPath = Environment.ExpandEnvironmentVariables(GetAttribute(folder, "physicalPath"));
				foreach (XmlNode bindingNode in node.SelectNodes("bindings/binding"))
				{
					var protocol = GetAttribute(bindingNode, "protocol").ToLowerInvariant();
					if (protocol != "http" && protocol != "https") continue;
					var match = Regex.Match(GetAttribute(bindingNode, "bindingInformation"), @"^(.*):(\d{1,5}):([^:]*)$");
					if (!match.Success) continue;
					site.Bindings.Add(new ZoneBinding { Protocol = protocol, BindingAddress = match.Groups[1].Value.Length == 0 ? "*" : match.Groups[1].Value, Port = int.Parse(match.Groups[2].Value), HostHeader = match.Groups[3].Value.Trim().ToLowerInvariant() });
				}
				sites.Add(site);
			}
			return sites;
		}

		private static string GetAttribute(XmlNode node, string name)
		{
			return node.Attributes != null && node.Attributes[name] != null ? node.Attributes[name].Value : "";
		}

		#endregion

		#region zones

		// The host name to match a zone by: lower-case, no trailing dot, no wildcard marker.
		// "" for a binding that names no host or does not look like one.
		public static string NormalizeHost(string host)
		{
			host = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
			if (host.StartsWith("*.")) host = host.Substring(2);
			return Regex.IsMatch(host, @"^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?(\.[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?)+$") ? host : "";
		}

		// The Cloudflare zone a host name belongs to: its own name or any deeper name.
		// When two zones match, the longest one (the most specific owner) wins.
		public static CloudflareApi.ZoneInfo FindZone(string host, IEnumerable<CloudflareApi.ZoneInfo> zones)
		{
			var hostName = NormalizeHost(host);
			if (hostName.Length == 0 || zones == null) return null;
			return zones.Where(delegate(CloudflareApi.ZoneInfo zone) { return zone != null && zone.Name.Length > 0 && (hostName == zone.Name.ToLowerInvariant() || hostName.EndsWith("." + zone.Name.ToLowerInvariant(), StringComparison.Ordinal)); }).OrderByDescending(zone => zone.Name.Length).FirstOrDefault();
		}

		// One entry per site and host name, in applicationHost.config order; resolving the host
		// names tells whether visitors come through Cloudflare.
		public static List<HostEntry> BuildHostEntries(IEnumerable<SiteInfo> sites, IEnumerable<CloudflareApi.ZoneInfo> zones, bool resolve)
		{
			var entries = new List<HostEntry>();
			var zoneList = (zones ?? new CloudflareApi.ZoneInfo[0]).ToList();
			foreach (var site in sites ?? new SiteInfo[0])
			{
				foreach (var group in site.Bindings.GroupBy(binding => binding.HostHeader))
				{
					var entry = new HostEntry();
					entry.SiteName = site.SiteName;
					entry.SiteAutoStart = site.AutoStart;
					entry.IsWildcard = group.Key.StartsWith("*.");
					entry.Ports = group.Select(delegate(ZoneBinding binding) { return binding.Port; }).Distinct().OrderBy(port => port).ToList();
					entry.HostName = group.Key.Length == 0 ? "" : NormalizeHost(group.Key).Length == 0 ? "" : (entry.IsWildcard ? "*." : "") + NormalizeHost(group.Key);
					if (group.Key.Length > 0 && entry.HostName.Length == 0) continue;
					var zone = entry.HostName.Length > 0 ? FindZone(entry.HostName, zoneList) : null;
					if (zone != null)
					{
						entry.ZoneId = zone.Id;
						entry.ZoneName = zone.Name;
						entry.ZonePlan = zone.AccountId;
						entry.ZonePlanLegacy = zone.PlanName;
					}
					// A host name only. The wildcard forms are listed but not checked.
					if (resolve && entry.HostName.Length > 0 && !entry.IsWildcard)
					{
						var addresses = ResolveHost(entry.HostName) ?? new string[0];
						entry.ResolvedAddresses = string.Join(", ", addresses.Take(4).ToArray());
						entry.Proxied = addresses.Length == 0 ? null : (bool?)addresses.All(IsCloudflareAddress);
					}
					entries.Add(entry);
				}
			}
			return entries;
		}

		#endregion

		#region Cloudflare's own address list

		// The current list of Cloudflare addresses; the built-in one stays when this fails. Only a
		// complete, consistent answer is used.
		public static string LoadCloudflareRanges()
		{
			try
			{
				var ipv4 = ParseIpList(HttpGet("https://www.cloudflare.com/ips-v4"), false);
				var ipv6 = ParseIpList(HttpGet("https://www.cloudflare.com/ips-v6"), true);
				if (ipv4.Count < 5 || ipv6.Count < 3) return "the answer does not look like Cloudflare's address list (" + ipv4.Count + " IPv4, " + ipv6.Count + " IPv6) - kept the built-in list";
				string error;
				if (!global::App.Controls.SettingsStore.TryWriteLines(RangesFile, ipv4.Concat(ipv6), out error)) return error;
				lock (StatusLock) cloudflareRanges = null;
				return null;
			}
			catch (Exception ex)
			{
				return "Cloudflare's address list cannot be loaded (" + ex.Message + ") - kept the built-in list";
			}
		}

		// The lines of Cloudflare's address list, or an empty list when any line is not a CIDR
		// range of that family. One bad line makes the whole answer unusable.
		internal static List<string> ParseIpList(string text, bool ipv6)
		{
			var result = new List<string>();
			foreach (var rawLine in (text ?? "").Split('\n'))
			{
				var line = rawLine.Trim();
				if (line.Length == 0) continue;
				byte[] start, end;
				if (line.IndexOf('/') < 0 || !global::App.Controls.ScanExceptionList.TryParseRange(line, out start, out end) || (start.Length == 16) != ipv6) return new List<string>();
				result.Add(line);
			}
			return result;
		}

		private static List<byte[][]> GetCloudflareRanges()
		{
			lock (StatusLock)
			{
				if (cloudflareRanges != null) return cloudflareRanges;
				var ranges = new List<byte[][]>();
				try
				{
					if (File.Exists(RangesFile))
					{
						foreach (var line in File.ReadAllLines(RangesFile))
						{
							byte[] start, end;
							if (global::App.Controls.ScanExceptionList.TryParseRange(line.Trim(), out start, out end)) ranges.Add(new byte[][] { start, end });
						}
					}
				}
				catch (Exception) { }
				return cloudflareRanges = ranges;
			}
		}

		// The addresses the origin lock allows: the built-in networks plus the loaded Cloudflare list.
		public static List<string> GetAllowedAddresses()
		{
			var result = new List<string>(ProxyRanges.Ranges);
			try
			{
				if (File.Exists(RangesFile)) result.AddRange(File.ReadAllLines(RangesFile).Select(delegate(string line) { return line.Trim(); }).Where(delegate(string line) { return line.Length > 0; }));
			}
			catch (Exception) { }
			return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		}

		public static bool IsCloudflareAddress(string address)
		{
			if (ProxyRanges.ProviderOf(address) != null) return true;
			byte[] start, end;
			if (!global::App.Controls.ScanExceptionList.TryParseRange(address, out start, out end)) return false;
			return GetCloudflareRanges().Any(delegate(byte[][] range) { return range[0].Length == start.Length && global::App.Controls.ScanExceptionList.CompareAddresses(start, range[0]) >= 0 && global::App.Controls.ScanExceptionList.CompareAddresses(start, range[1]) <= 0; });
		}

		#endregion

		#region extensions to challenge

		// The file extensions a host name never serves, cleaned. Empty when nothing is known.
		public static IEnumerable<string> GetFileExtensions(string host)
		{
			try
			{
				return (ExtensionSource(host) ?? new string[0]).Select(NormalizeExtension).Where(delegate(string extension) { return extension != null; }).Distinct().ToList();
			}
			catch (Exception)
			{
				return new string[0];
			}
		}

		internal static string NormalizeExtension(string extension)
		{
			extension = (extension ?? "").Trim().TrimStart('.').ToLowerInvariant();
			return Regex.IsMatch(extension, @"^[a-z0-9]{1,12}$") ? extension : null;
		}

		// The extensions the host's site never serves: what the web log has seen, else whether its
		// folder holds PHP files. An unknown site counts as not serving PHP.
		private static IEnumerable<string> FindUnservedExtensions(string host)
		{
			var hostName = NormalizeHost(host);
			var site = LoadSites().FirstOrDefault(delegate(SiteInfo candidate) { return candidate.Bindings.Any(binding => NormalizeHost(binding.HostHeader) == hostName); });
			if (site == null) return new[] { "php" };
			if (site.SiteId.Length > 0)
			{
				var unserved = global::WebFilter.WebServedCache.Instance.GetUnservedExtensions(site.SiteId);
				if (unserved != null) return unserved;
			}
			if (string.IsNullOrEmpty(site.PhysicalPath)) return new[] { "php" };
			lock (PhpFolderCache)
			{
				KeyValuePair<DateTime, bool> cached;
				if (!PhpFolderCache.TryGetValue(site.PhysicalPath, out cached) || (DateTime.UtcNow - cached.Key).TotalHours >= 1) PhpFolderCache[site.PhysicalPath] = cached = new KeyValuePair<DateTime, bool>(DateTime.UtcNow, FolderHasFiles(site.PhysicalPath, "*.php", 20000));
				return cached.Value ? new string[0] : new[] { "php" };
			}
		}

		// The folder holds a file of the pattern, any depth, bounded; an unreadable or
		// oversized folder counts as yes.
		private static bool FolderHasFiles(string root, string pattern, int maxFolders)
		{
			var pending = new Queue<string>();
			pending.Enqueue(root);
			int visited = 0;
			while (pending.Count > 0 && visited++ < maxFolders)
			{
				var folder = pending.Dequeue();
				try
				{
					if (Directory.EnumerateFiles(folder, pattern).Any()) return true;
					foreach (var subfolder in Directory.EnumerateDirectories(folder)) pending.Enqueue(subfolder);
				}
				catch (Exception)
				{
					if (folder == root) return true;
				}
			}
			return visited >= maxFolders;
		}

		#endregion

		#region the WAF rule

		// A string in a rule expression, with backslash escaping.
		private static string QuoteString(string text)
		{
			return "\"" + (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		// The expression of the rule for a zone's host names, or null with the reason. Extensions
		// are dropped from the end while the expression is over Cloudflare's length limit.
		public static string BuildExpression(IEnumerable<string> hostNames, IEnumerable<string> extensions, bool includeBanList, out string note)
		{
			note = "";
			var hosts = (hostNames ?? new string[0]).Where(delegate(string host) { return !(host ?? "").StartsWith("*."); }).Select(NormalizeHost).Where(delegate(string host) { return host.Length > 0; }).Distinct().OrderBy(delegate(string host) { return host; }, StringComparer.Ordinal).ToList();
			if (hosts.Count == 0)
			{
				note = "no host name of this server in the zone";
				return null;
			}
			var blocked = (extensions ?? new string[0]).Select(NormalizeExtension).Where(delegate(string extension) { return extension != null; }).Distinct().OrderBy(delegate(string extension) { return extension; }, StringComparer.Ordinal).ToList();
			var paths = NeverServedPaths.Concat(blocked.Contains("php") ? NeverServedFiles : new string[0]).ToList();
			Func<List<string>, string> build = delegate(List<string> current)
			{
				var parts = paths.Select(delegate(string path) { return "lower(http.request.uri.path) contains " + QuoteString(path); }).ToList();
				parts.Add("lower(http.request.uri) contains \"${jndi\"");
				parts.Add("lower(http.request.uri) contains \"%24%7bjndi\"");
				if (current.Count > 0) parts.Add("http.request.uri.path.extension in {" + string.Join(" ", current.Select(QuoteString).ToArray()) + "}");
				if (includeBanList) parts.Add("ip.src in $" + BanListName);
				return "(http.host in {" + string.Join(" ", hosts.Select(QuoteString).ToArray()) + "}) and (" + string.Join(" or ", parts.ToArray()) + ")";
			};
			var result = build(blocked);
			int leftOut = 0;
			while (result.Length > MaxRuleLength && blocked.Count > 0)
			{
				blocked.RemoveAt(blocked.Count - 1);
				leftOut++;
				result = build(blocked);
			}
			if (result.Length > MaxRuleLength)
			{
				note = hosts.Count + " host names are too many for one Cloudflare rule (" + result.Length + " of " + MaxRuleLength + " characters)";
				return null;
			}
			if (leftOut > 0) note = leftOut + " file extension(s) left out (Cloudflare's limit of " + MaxRuleLength + " characters)";
			if (!includeBanList) note = (note.Length > 0 ? note + "; " : "") + "without the ban list";
			return result;
		}

		#endregion

		#region permissions

		// The number of custom rules a zone's plan allows. MaxValue: unknown plan.
		public static int GetPlanRuleLimit(string plan)
		{
			var name = (plan ?? "").ToLowerInvariant();
			return name.Contains("free") ? 5 : name.Contains("enterprise") ? 1000 : name.Contains("business") ? 100 : name.Contains("pro") ? 20 : int.MaxValue;
		}

		private static bool IsManagedRule(CloudflareApi.FirewallRule rule)
		{
			return rule.Ref == ManagedRef || rule.Description == ManagedDescription;
		}

		#endregion

		#region one zone's WAF rule

		// The managed rule is found by its ref or description; the zone's other rules stay as
		// they are. A null expression removes the managed rule.
		public static RuleOutcome ApplyZoneRule(CloudflareApi client, CloudflareApi.ZoneInfo zone, string expression, out string error)
		{
			error = "";
			string apiError;
			var ruleSet = client.GetEntrypoint(zone.Id, out apiError);
			if (apiError != null)
			{
				error = apiError;
				return RuleOutcome.Failed;
			}
			if (ruleSet == null)
			{
				if (expression == null) return RuleOutcome.NotFound;
				client.ReplaceEntrypoint(zone.Id, CloudflareApi.BuildBlockRule(ManagedDescription, expression, ManagedRef), out apiError);
				if (apiError != null)
				{
					error = apiError;
					return RuleOutcome.Failed;
				}
				return RuleOutcome.Created;
			}
			var managed = ruleSet.Rules.Where(IsManagedRule).ToList();
			if (expression == null)
			{
				if (managed.Count == 0) return RuleOutcome.NotFound;
				foreach (var rule in managed)
				{
					apiError = client.DeleteRule(zone.Id, ruleSet.Id, rule.Id);
					if (apiError != null)
					{
						error = apiError;
						return RuleOutcome.Failed;
					}
				}
				return RuleOutcome.Removed;
			}
			if (managed.Count == 0)
			{
				int limit = GetPlanRuleLimit(zone.PlanName);
				if (ruleSet.Rules.Count >= limit)
				{
					error = "the zone already has " + ruleSet.Rules.Count + " custom rules - the " + (zone.PlanName.Length > 0 ? zone.PlanName : "current") + " plan allows " + limit + ". Nothing was changed: free one up (Cloudflare > Security > WAF > Custom rules) or upgrade the zone's plan.";
					return RuleOutcome.LimitReached;
				}
				apiError = client.AddRule(zone.Id, ruleSet.Id, CloudflareApi.BuildBlockRule(ManagedDescription, expression, ManagedRef));
				if (apiError != null)
				{
					error = apiError;
					bool full = apiError.IndexOf("maximum", StringComparison.OrdinalIgnoreCase) >= 0 || apiError.IndexOf("exceeded", StringComparison.OrdinalIgnoreCase) >= 0 || apiError.IndexOf("quota", StringComparison.OrdinalIgnoreCase) >= 0;
					if (full) error = "Cloudflare: no room for another custom rule in this zone (" + apiError + "). Nothing was changed.";
					return full ? RuleOutcome.LimitReached : RuleOutcome.Failed;
				}
				return RuleOutcome.Created;
			}
			var ours = managed[0];
			var outcome = RuleOutcome.UpToDate;
			if (ours.Expression != expression || ours.Action != "block" || !ours.Enabled || ours.Description != ManagedDescription)
			{
				apiError = client.UpdateRule(zone.Id, ruleSet.Id, ours.Id, CloudflareApi.BuildBlockRule(ManagedDescription, expression, ours.Ref == ManagedRef ? ManagedRef : null));
				if (apiError != null)
				{
					error = apiError;
					return RuleOutcome.Failed;
				}
				outcome = RuleOutcome.Updated;
			}
			foreach (var duplicate in managed.Skip(1))
			{
				apiError = client.DeleteRule(zone.Id, ruleSet.Id, duplicate.Id);
				if (apiError != null)
				{
					error = apiError;
					return RuleOutcome.Failed;
				}
			}
			return outcome;
		}

		#endregion

		#region the ban list

		// An address as it goes into the ban list: IPv4 as it is, IPv6 as its /64; null for anything else.
		public static string ToBanAddress(string text)
		{
			IPAddress address;
			if (!IPAddress.TryParse((text ?? "").Trim(), out address)) return null;
			if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
			if (address.AddressFamily == AddressFamily.InterNetwork) return address.ToString();
			var bytes = address.GetAddressBytes();
			for (int index = 8; index < 16; index++) bytes[index] = 0;
			return new IPAddress(bytes).ToString() + "/64";
		}

		// An address or a range back to one form: "203.0.113.5" and "203.0.113.5/32" are the
		// same. Anything that does not parse is returned lower-cased.
		internal static string NormalizeIpKey(string text)
		{
			text = (text ?? "").Trim();
			var slash = text.IndexOf('/');
			IPAddress address;
			if (slash < 0) return IPAddress.TryParse(text, out address) ? address.ToString() : text.ToLowerInvariant();
			if (!IPAddress.TryParse(text.Substring(0, slash), out address)) return text.ToLowerInvariant();
			var bits = text.Substring(slash + 1).Trim();
			return address.AddressFamily == AddressFamily.InterNetwork && bits == "32" ? address.ToString() : address.ToString() + "/" + bits;
		}

		// The current web bans that may go into the ban list, newest first. Ranges, Cloudflare
		// addresses and addresses that must never be reported are left out, with the reason
		// added to skipped.
		public static List<string> SelectBanAddresses(IEnumerable<WinFwView.BanRecord> bans, List<string> skipped)
		{
			var result = new List<string>();
			var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var ban in (bans ?? new WinFwView.BanRecord[0]).Where(delegate(WinFwView.BanRecord candidate) { return candidate != null && !candidate.Expired; }).OrderByDescending(delegate(WinFwView.BanRecord candidate) { return candidate.Banned; }))
			{
				if (!IsBanReason(ban.Reason)) continue;
				var text = (ban.Ip ?? "").Trim();
				IPAddress parsed;
				if (!IPAddress.TryParse(text, out parsed))
				{
					if (skipped != null) skipped.Add(text + " - a range, not a single address");
					continue;
				}
				if (parsed.AddressFamily == AddressFamily.InterNetworkV6 && parsed.IsIPv4MappedToIPv6) parsed = parsed.MapToIPv4();
				var address = parsed.ToString();
				if (IsCloudflareAddress(address))
				{
					if (skipped != null) skipped.Add(address + " - a Cloudflare address");
					continue;
				}
				string reason;
				try
				{
					reason = ReverseLookup(address);
				}
				catch (Exception ex)
				{
					reason = "check failed (" + ex.Message + ")";
				}
				if (reason != null)
				{
					if (skipped != null) skipped.Add(address + " - " + reason);
					continue;
				}
				var key = ToBanAddress(address);
				if (key != null && kept.Add(key)) result.Add(key);
				if (result.Count >= MaxBanAddresses) break;
			}
			return result;
		}

		// The addresses into the account's quametix_bans list: the list is created when missing,
		// then missing addresses are added and the others removed. What already worked stays.
		public static string SyncIpList(CloudflareApi client, string accountId, List<string> addresses, out int listed, out int added, out int removed)
		{
			listed = added = removed = 0;
			string error;
			var lists = client.GetLists(accountId, out error);
			if (error != null) return "IP lists: " + error;
			var list = lists.FirstOrDefault(delegate(CloudflareApi.IpList candidate) { return candidate.Name == BanListName; });
			if (list == null)
			{
				list = client.CreateIpList(accountId, BanListName, "Quametix AI Security - addresses banned for web attacks (managed, do not edit)", out error);
				if (list == null) return "the IP list " + BanListName + " could not be created (" + error + ")" + (lists.Count > 0 ? " - the free plan allows 1 list and this account already has " + lists.Count : "");
			}
			else if (!string.Equals(list.Kind, "ip", StringComparison.OrdinalIgnoreCase)) return "a list named " + BanListName + " exists but is not an IP list - rename it at Cloudflare";
			var entries = client.GetListEntries(accountId, list.Id, out error);
			if (error != null) return "IP list items: " + error;
			var wanted = new HashSet<string>(addresses.Select(NormalizeIpKey), StringComparer.OrdinalIgnoreCase);
			var listedByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			var duplicates = new List<string>();
			foreach (var entry in entries)
			{
				var key = NormalizeIpKey(entry.Ip);
				if (listedByKey.ContainsKey(key)) duplicates.Add(entry.Id);
				else listedByKey[key] = entry.Id;
			}
			var toAdd = addresses.Where(delegate(string address) { return !listedByKey.ContainsKey(NormalizeIpKey(address)); }).ToList();
			var toRemove = listedByKey.Where(delegate(KeyValuePair<string, string> pair) { return !wanted.Contains(pair.Key); }).Select(delegate(KeyValuePair<string, string> pair) { return pair.Value; }).Concat(duplicates).ToList();
			var stamp = Clock().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
			for (int start = 0; start < toRemove.Count; start += BatchSize)
			{
				error = client.RemoveListEntries(accountId, list.Id, toRemove.Skip(start).Take(BatchSize));
				if (error != null) return "removing from " + BanListName + ": " + error;
				removed += Math.Min(BatchSize, toRemove.Count - start);
			}
			for (int start = 0; start < toAdd.Count; start += BatchSize)
			{
				error = client.AddListEntries(accountId, list.Id, toAdd.Skip(start).Take(BatchSize).Select(delegate(string address) { return new KeyValuePair<string, string>(address, "Quametix web ban " + stamp); }));
				if (error != null) return "adding to " + BanListName + ": " + error;
				added += Math.Min(BatchSize, toAdd.Count - start);
			}
			listed = wanted.Count;
			return null;
		}

		#endregion

		#region the whole sync

		// One pass over all zones the token sees. LogLines gets one line per zone and per ban list
		// problem; ErrorMessage set means the pass failed. remove takes the managed rule out of
		// every zone instead.
		public static SyncResult SyncZones(CloudflareApi client, IEnumerable<WinFwView.BanRecord> bans, Action<string> log, bool remove)
		{
			var result = new SyncResult();
			string error;
			var zones = client.ListZones(out error);
			if (error != null)
			{
				result.ErrorMessage = "zones: " + error;
				return result;
			}
			result.ZoneCount = zones.Count;
			result.Sites = BuildHostEntries(LoadSites(), zones, !remove);
			var byZone = result.Sites.Where(delegate(HostEntry entry) { return entry.ZoneId.Length > 0; }).GroupBy(delegate(HostEntry entry) { return entry.ZoneId; }).ToList();
			if (remove)
			{
				foreach (var zone in zones)
				{
					string ruleError;
					var outcome = ApplyZoneRule(client, zone, null, out ruleError);
					if (outcome == RuleOutcome.Removed) result.LogLines.Add(zone.Name + ": Quametix rule removed");
					if (outcome == RuleOutcome.Failed)
					{
						result.LogLines.Add(zone.Name + ": " + ruleError);
						if (result.ErrorMessage == null) result.ErrorMessage = zone.Name + ": " + ruleError;
					}
				}
				return result;
			}
			if (byZone.Count == 0)
			{
				result.NoteText = zones.Count == 0 ? "the token sees no zone" : "no IIS host name of this computer belongs to one of the " + zones.Count + " zones";
				return result;
			}
			var skipped = new List<string>();
			var addresses = SelectBanAddresses(bans, skipped);
			var listSynced = new Dictionary<string, bool>();
			foreach (var accountId in byZone.Select(delegate(IGrouping<string, HostEntry> entries) { return entries.First().ZonePlan; }).Distinct())
			{
				int listed, added, removed;
				error = SyncIpList(client, accountId, addresses, out listed, out added, out removed);
				listSynced[accountId] = error == null;
				if (error != null)
				{
					result.LogLines.Add("ban list: " + error);
					if (result.WarningText.Length == 0) result.WarningText = error;
				}
				else
				{
					result.ListCount = Math.Max(result.ListCount, listed);
					result.AddedCount += added;
					result.RemovedCount += removed;
				}
			}
			if (addresses.Count == 0) result.NoteText = "no real visitor address banned for web attacks right now - the list stays empty (behind Cloudflare IIS logs Cloudflare's address unless it logs CF-Connecting-IP / X-Forwarded-For)";
			foreach (var group in byZone)
			{
				var zone = zones.First(delegate(CloudflareApi.ZoneInfo candidate) { return candidate.Id == group.Key; });
				var hosts = group.Where(delegate(HostEntry entry) { return !entry.IsWildcard && entry.HostName.Length > 0; }).Select(delegate(HostEntry entry) { return entry.HostName; }).Distinct().ToList();
				List<string> extensions = null;
				foreach (var host in hosts)
				{
					var hostExtensions = GetFileExtensions(host).ToList();
					extensions = extensions == null ? hostExtensions : extensions.Intersect(hostExtensions).ToList();
				}
				string note;
				var expression = BuildExpression(hosts, extensions ?? new List<string>(), listSynced.ContainsKey(zone.AccountId) && listSynced[zone.AccountId], out note);
				if (expression == null) { result.LogLines.Add(zone.Name + ": no rule - " + note); continue; }
				string ruleError;
				var outcome = ApplyZoneRule(client, zone, expression, out ruleError);
				string status = outcome == RuleOutcome.Created ? "rule created" : outcome == RuleOutcome.Updated ? "rule updated" : outcome == RuleOutcome.UpToDate ? "rule up to date" : outcome == RuleOutcome.LimitReached ? "NOT protected - " + ruleError : "error - " + ruleError;
				result.LogLines.Add(zone.Name + ": " + status + " (" + string.Join(", ", hosts.ToArray()) + ")" + (note.Length > 0 ? " - " + note : ""));
				if (outcome == RuleOutcome.Created || outcome == RuleOutcome.Updated || outcome == RuleOutcome.UpToDate) result.ChangeCount++;
				if (outcome == RuleOutcome.Created || outcome == RuleOutcome.Updated) log("Cloudflare: " + zone.Name + " - " + status);
				if (outcome == RuleOutcome.Failed && result.ErrorMessage == null) result.ErrorMessage = zone.Name + ": " + ruleError;
			}
			if (result.AddedCount + result.RemovedCount > 0) log("Cloudflare: " + BanListName + " +" + result.AddedCount + " -" + result.RemovedCount + " = " + result.ListCount + " address(es)");
			return result;
		}

		// Clears the backoff so the next pass runs now.
		internal static void ResetSyncState()
		{
			lock (SyncLock)
			{
				nextTry = DateTime.MinValue;
				failureCount = 0;
			}
		}

		// The pause after failed passes: three minutes, doubling, capped at an hour.
		public static TimeSpan GetBackoff(int failures)
		{
			return TimeSpan.FromMinutes(Math.Min(60, 3 * Math.Pow(2, Math.Min(10, Math.Max(0, failures)))));
		}

		// Runs a pass when the switch is on, a token is set, the licence allows it and the pass is
		// due (unless forced). Returns whether a pass ran without error.
		public static bool TrySync(Func<IEnumerable<WinFwView.BanRecord>> getBans, Action<string> log, bool force)
		{
			if (log == null) log = delegate { };
			lock (SyncLock)
			{
				var now = Clock();
				if (!IsLicensed() || !On)
				{
					WriteState(!IsLicensed() ? "unlicensed" : "off", now);
					return false;
				}
				var token = Token;
				if (token.Length == 0)
				{
					WriteState("notoken", now);
					return false;
				}
				if (!force && now < nextTry) return false;
				SyncResult result;
				try
				{
					var client = CreateClient(token);
					result = SyncZones(client, getBans(), delegate(string line) { log(MaskTokenIn(line, token)); }, false);
				}
				catch (Exception ex)
				{
					result = new SyncResult { ErrorMessage = ex.GetType().Name + ": " + ex.Message };
				}
				if (result.ErrorMessage == null)
				{
					failureCount = 0;
					nextTry = now.AddMinutes(SyncIntervalMinutes);
				}
				else
				{
					failureCount++;
					nextTry = now + GetBackoff(failureCount);
					log(MaskTokenIn("Cloudflare: " + result.ErrorMessage + " - next try in " + (int)GetBackoff(failureCount).TotalMinutes + " min", token));
				}
				WriteStatus(result, now, nextTry, token);
				return result.ErrorMessage == null;
			}
		}

		// Takes the managed rule out of every zone the token sees; the error or null.
		public static string RunSyncNow(string token, Action<string> log)
		{
			if (string.IsNullOrEmpty(token)) return "no token";
			try
			{
				var client = CreateClient(token);
				if (log == null) log = delegate { };
				var result = SyncZones(client, new WinFwView.BanRecord[0], log, true);
				return result.ErrorMessage == null ? null : MaskTokenIn(result.ErrorMessage, token);
			}
			catch (Exception ex)
			{
				return MaskTokenIn(ex.Message, token);
			}
		}

		#endregion

		#region status file

		private static void WriteState(string state, DateTime now)
		{
			var status = ReadStatus();
			if (status.ContainsKey("state") && status["state"] == state) return;
			status["state"] = state;
			status["last_run"] = global::WebFilter.DateTimeConvert.FormatIsoUtc(now);
			SaveStatus(status);
		}

		// state / last_run / next_try / last_error / last_ok, the counts and the lines of the pass.
		private static void WriteStatus(SyncResult result, DateTime run, DateTime next, string token)
		{
			var status = ReadStatus();
			bool nothingDone = result.ErrorMessage != null && result.ZoneCount == 0 && result.LogLines.Count == 0;
			if (!nothingDone) foreach (var key in status.Keys.Where(delegate(string name) { return name.StartsWith("line.", StringComparison.Ordinal) || name.StartsWith("site.", StringComparison.Ordinal); }).ToList()) status.Remove(key);
			status["state"] = result.ErrorMessage == null ? "ok" : "error";
			status["last_run"] = global::WebFilter.DateTimeConvert.FormatIsoUtc(run);
			status["next_try"] = global::WebFilter.DateTimeConvert.FormatIsoUtc(next);
			status["last_error"] = MaskTokenIn(result.ErrorMessage ?? "", token);
			if (result.ErrorMessage == null) status["last_ok"] = global::WebFilter.DateTimeConvert.FormatIsoUtc(run);
			if (nothingDone)
			{
				// A pass that got nowhere: only the attempt is remembered, the last real result stays.
				SaveStatus(status);
				return;
			}
			status["zones"] = result.ChangeCount.ToString();
			status["zones_seen"] = result.ZoneCount.ToString();
			status["list"] = result.ListCount.ToString();
			status["note"] = MaskTokenIn(result.NoteText, token);
			status["warning"] = MaskTokenIn(result.WarningText, token);
			for (int index = 0; index < result.LogLines.Count && index < 50; index++) status["line." + index] = MaskTokenIn(result.LogLines[index], token);
			for (int index = 0; index < result.Sites.Count && index < 100; index++)
			{
				var entry = result.Sites[index];
				status["site." + index] = MaskTokenIn(entry.SiteName + "|" + entry.HostName + "|" + entry.ZoneName + "|" + entry.ProxiedText + "|" + string.Join(",", entry.Ports.Select(delegate(int port) { return port.ToString(); }).ToArray()), token);
			}
			SaveStatus(status);
		}

		private static void SaveStatus(Dictionary<string, string> status)
		{
			lock (StatusLock)
			{
				try
				{
					Directory.CreateDirectory(DataFolder);
				}
				catch (Exception) { }
				string error;
				global::App.Controls.SettingsStore.TryWriteLines(StatusFile, status.OrderBy(delegate(KeyValuePair<string, string> pair) { return pair.Key; }, StringComparer.Ordinal).Select(delegate(KeyValuePair<string, string> pair) { return pair.Key + "=" + pair.Value; }), out error);
			}
		}

		public static Dictionary<string, string> ReadStatus()
		{
			var status = new Dictionary<string, string>();
			lock (StatusLock)
			{
				string[] lines;
				string error;
				if (global::App.Controls.SettingsStore.TryReadLines(StatusFile, false, out lines, out error) && lines != null)
				{
					foreach (var line in lines)
					{
						int separator = line.IndexOf('=');
						if (separator > 0) status[line.Substring(0, separator)] = line.Substring(separator + 1);
					}
				}
			}
			return status;
		}

		#endregion

		#region one-line summaries

		private static string DescribeAge(string stamp)
		{
			DateTime time;
			if (!DateTime.TryParse(stamp ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out time)) return "never";
			var age = Clock() - time;
			if (age.TotalSeconds < 0) age = TimeSpan.Zero;
			return age.TotalMinutes < 1 ? "just now" : age.TotalMinutes < 60 ? (int)age.TotalMinutes + " min ago" : age.TotalHours < 48 ? (int)age.TotalHours + " h ago" : (int)age.TotalDays + " days ago";
		}

		// The Diagnose dialog's line ("Cloudflare: ...").
		public static string GetStatusLine()
		{
			if (!IsLicensed()) return "Cloudflare protection is part of the Quametix Pro plan - Help > License.";
			if (!HasToken) return "Cloudflare: not set up (no API token) - Inbound > Cloudflare protection...";
			if (!On) return "Cloudflare: off (token set) - Inbound > Cloudflare protection...";
			var status = ReadStatus();
			if (!status.ContainsKey("last_ok") && !status.ContainsKey("last_error")) return "Cloudflare: waiting for the first sync (the protection service syncs every " + SyncIntervalMinutes + " minutes).";
			string value;
			var line = new StringBuilder("Cloudflare: ");
			line.Append((status.TryGetValue("zones", out value) ? value : "0") + " zone(s) protected, " + (status.TryGetValue("list", out value) ? value : "0") + " address(es) in " + BanListName + ", last sync " + DescribeAge(status.TryGetValue("last_ok", out value) ? value : null));
			if (status.TryGetValue("warning", out value) && value.Length > 0) line.Append(" - problem: " + value);
			if (status.TryGetValue("last_error", out value) && value.Length > 0) line.Append(" - last error (" + DescribeAge(status.TryGetValue("last_run", out value) ? value : null) + "): " + status["last_error"]);
			return line.ToString();
		}

		// The result lines of the last pass, in order.
		public static List<string> GetWarnings()
		{
			var status = ReadStatus();
			return status.Where(pair => pair.Key.StartsWith("line.", StringComparison.Ordinal)).OrderBy(pair => { int index; int.TryParse(pair.Key.Substring(5), out index); return index; }).Select(pair => pair.Value).ToList();
		}

		// The site lines of the last pass, in order.
		public static List<string> GetErrors()
		{
			var status = ReadStatus();
			return status.Where(pair => pair.Key.StartsWith("site.", StringComparison.Ordinal)).OrderBy(pair => { int index; int.TryParse(pair.Key.Substring(5), out index); return index; }).Select(pair => pair.Value).ToList();
		}

		#endregion

		#region firewall origin lock

		// The port rules for the origin lock: one allow for Cloudflare, block rules for the rest.
		// A port is locked only when every running site on it is known to be proxied. Nothing is
		// applied here.
		public static OriginLockPlan BuildOriginLockPlan(List<HostEntry> entries)
		{
			var plan = new OriginLockPlan();
			var others = (OtherWebServers() ?? new string[0]).ToList();
			if (others.Count > 0)
			{
				plan.Notice = string.Join(", ", others.ToArray()) + " also serves this computer - Quametix knows only the IIS sites, so the origin lock is not offered.";
				return plan;
			}
			foreach (var port in new int[] { 80, 443 })
			{
				var onPort = (entries ?? new List<HostEntry>()).Where(delegate(HostEntry candidate) { return candidate.SiteAutoStart && candidate.Ports.Contains(port); }).ToList();
				if (onPort.Count == 0) continue;
				var direct = onPort.Where(delegate(HostEntry candidate) { return candidate.IsWildcard || candidate.HostName.Length == 0 || candidate.Proxied != true; }).ToList();
				foreach (var entry in direct) plan.ReachedDirectly.Add((entry.HostName.Length > 0 ? entry.HostName : "(any host name)") + " - site " + entry.SiteName + ", port " + port + ": " + entry.ProxiedText + " - reached directly, the origin lock would cut it off");
				if (direct.Count == 0) plan.Ports.Add(port);
			}
			if (plan.Ports.Count == 0)
			{
				if (plan.Notice == null) plan.Notice = plan.ReachedDirectly.Count > 0 ? "every port has a site that visitors reach directly" : "no IIS site on port 80 or 443";
				return plan;
			}
			var ports = string.Join(",", plan.Ports.Select(delegate(int port) { return port.ToString(); }).ToArray());
			var allowed = GetAllowedAddresses();
			plan.Rules.Add(new OriginRule { RuleName = "Quametix Cloudflare origin lock - allow Cloudflare (TCP " + ports + ")", IsAllow = true, LocalPorts = ports, RemoteAddresses = string.Join(",", allowed.ToArray()), RuleDescription = "Quametix: web visitors arrive through Cloudflare. Made by Inbound > Cloudflare protection > Origin lock (Undo there)." });
			var keep = allowed.Concat(PrivateV4Ranges).Concat(PrivateV6Ranges).Concat(AllowListEntries() ?? new string[0]).ToList();
			var blocked = BuildComplement(keep, false).Concat(BuildComplement(keep, true)).ToList();
			for (int start = 0, part = 1; start < blocked.Count; start += BatchSize, part++)
				plan.Rules.Add(new OriginRule { RuleName = "Quametix Cloudflare origin lock - block others (TCP " + ports + ")" + (blocked.Count > BatchSize ? " " + part : ""), IsAllow = false, LocalPorts = ports, RemoteAddresses = string.Join(",", blocked.Skip(start).Take(BatchSize).ToArray()), RuleDescription = "Quametix: only Cloudflare may reach the web server directly; LAN and whitelisted addresses are not in this rule. Undo: Inbound > Cloudflare protection." });
			return plan;
		}

		// Everything of one address family outside the given ranges, as start-end ranges.
		internal static List<string> BuildComplement(IEnumerable<string> ranges, bool ipv6)
		{
			int length = ipv6 ? 16 : 4;
			var parsed = new List<byte[][]>();
			foreach (var range in ranges ?? new string[0])
			{
				byte[] start, end;
				if (global::App.Controls.ScanExceptionList.TryParseRange(range, out start, out end) && start.Length == length) parsed.Add(new byte[][] { start, end });
			}
			parsed.Sort(delegate(byte[][] first, byte[][] second) { return global::App.Controls.ScanExceptionList.CompareAddresses(first[0], second[0]); });
			var result = new List<string>();
			var next = new byte[length];
			bool done = false;
			foreach (var range in parsed)
			{
				if (done) break;
				if (global::App.Controls.ScanExceptionList.CompareAddresses(next, range[0]) < 0) result.Add(FormatRange(next, StepAddress(range[0], -1)));
				if (global::App.Controls.ScanExceptionList.CompareAddresses(range[1], next) >= 0)
				{
					var after = StepAddress(range[1], 1);
					if (after == null) done = true;
					else next = after;
				}
			}
			if (!done)
			{
				var last = new byte[length];
				for (int index = 0; index < length; index++) last[index] = 255;
				result.Add(FormatRange(next, last));
			}
			return result;
		}

		// The address one higher or lower; null past the end of the family.
		private static byte[] StepAddress(byte[] address, int direction)
		{
			byte[] result = (byte[])address.Clone();
			for (int index = result.Length - 1; index >= 0; index--)
			{
				if (direction > 0)
				{
					if (result[index] == 255) result[index] = 0; else { result[index]++; return result; }
				}
				else
				{
					if (result[index] == 0) result[index] = 255; else { result[index]--; return result; }
				}
			}
			return null;
		}

		// A range as start-end; a single address as itself.
		private static string FormatRange(byte[] start, byte[] end)
		{
			string first = new IPAddress(start).ToString();
			return global::App.Controls.ScanExceptionList.CompareAddresses(start, end) == 0 ? first : first + "-" + new IPAddress(end).ToString();
		}

		// Applies the rules of one plan after removing any earlier lock. On a failure the rules
		// made so far are removed again.
		public static string ApplyOriginLock(OriginLockPlan plan)
		{
			if (plan == null || plan.Rules.Count == 0) return "nothing to apply";
			RemoveOriginLock();
			foreach (var rule in plan.Rules)
			{
				var error = ApplyRule(rule);
				if (error != null)
				{
					RemoveOriginLock();
					return "\"" + rule.RuleName + "\": " + error + " - nothing was changed";
				}
			}
			global::App.Controls.SettingsStore.RecordSettingChange("Cloudflare origin lock on: TCP " + plan.Rules[0].LocalPorts + " only from Cloudflare");
			return null;
		}

		// The origin lock rules present, found by their name's prefix.
		public static List<string> FindOriginLockRules()
		{
			try
			{
				return FirewallHelper.GetRemoteAddressesByPrefix("Quametix Cloudflare origin lock").Keys.ToList();
			}
			catch (Exception)
			{
				return new List<string>();
			}
		}

		// Removes every origin lock rule; the number removed.
		public static int RemoveOriginLock()
		{
			var names = FindOriginLockRules();
			foreach (var name in names) FirewallHelper.RemoveRulesNamed(name);
			if (names.Count > 0) global::App.Controls.SettingsStore.RecordSettingChange("Cloudflare origin lock removed (" + names.Count + " rules)");
			return names.Count;
		}

		#endregion

		#region firewall rule

		// Adds one inbound TCP rule through the Windows Firewall COM API; the error or null.
		private static string AddFirewallRule(OriginRule rule)
		{
			object newRule = null, policy = null, rules = null;
			try
			{
				OwnChangeTracker.Record(rule.RuleName);
				var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", false);
				var ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule", false);
				if (policyType == null || ruleType == null) return "firewall API not available";
				policy = Activator.CreateInstance(policyType);
				rules = policy.GetType().InvokeMember("Rules", BindingFlags.GetProperty, null, policy, null);
				newRule = Activator.CreateInstance(ruleType);
				var created = newRule;
				// Direction 1 = inbound, action 1/0 = allow/block, protocol 6 = TCP.
				Action<string, object> set = delegate(string name, object value)
				{
					created.GetType().InvokeMember(name, BindingFlags.SetProperty, null, created, new object[] { value });
				};
				set("Name", rule.RuleName);
				set("Description", rule.RuleDescription);
				set("Grouping", "Quametix");
				set("Direction", 1);
				set("Action", rule.IsAllow ? 1 : 0);
				set("Protocol", 6);
				set("LocalPorts", rule.LocalPorts);
				set("Profiles", int.MaxValue);
				set("InterfaceTypes", "All");
				set("RemoteAddresses", rule.RemoteAddresses);
				set("Enabled", true);
				rules.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, rules, new object[] { newRule });
				return null;
			}
			catch (Exception ex)
			{
				return (ex.InnerException ?? ex).Message;
			}
			finally
			{
				foreach (object comObject in new object[] { newRule, rules, policy })
				{
					try { if (comObject != null && Marshal.IsComObject(comObject)) Marshal.ReleaseComObject(comObject); } catch { }
				}
			}
		}

		#endregion

		#region defaults

		private static string[] ResolveAddresses(string host)
		{
			try
			{
				return Dns.GetHostAddresses(host).Select(delegate(IPAddress address) { return address.ToString(); }).ToArray();
			}
			catch (Exception)
			{
				return new string[0];
			}
		}

		private static IEnumerable<string> DetectOtherWebServers()
		{
			return WinFwView.WebServers.Detect().Where(delegate(WinFwView.WebServerInfo server) { return server.Kind != "IIS"; }).Select(delegate(WinFwView.WebServerInfo server) { return server.Title; });
		}

		private static bool IsWebBanReason(string reason)
		{
			reason = (reason ?? "").Trim();
			return reason.StartsWith("Web", StringComparison.OrdinalIgnoreCase) || reason.StartsWith("Manual ban (web", StringComparison.OrdinalIgnoreCase);
		}

		private static string DownloadText(string url)
		{
			RelayClient.ApplySecurityProtocol();
			global::App.Controls.SentLog.Record("Cloudflare address list", global::App.Controls.SentLog.HostOf(url), "nothing - downloads Cloudflare's published address ranges", 1, true);
			var request = (HttpWebRequest)WebRequest.Create(url);
			request.Timeout = 30000;
			request.ReadWriteTimeout = 30000;
			request.UserAgent = "Quametix";
			using (var response = (HttpWebResponse)request.GetResponse())
			{
				using (var reader = new StreamReader(response.GetResponseStream()))
				{
					return reader.ReadToEnd();
				}
			}
		}

		#endregion

		#region selftest

		private static bool RangesContain(IEnumerable<string> ranges, string address)
		{
			byte[] start, end;
			if (!global::App.Controls.ScanExceptionList.TryParseRange(address, out start, out end)) return false;
			foreach (var range in ranges)
			{
				byte[] first, last;
				if (global::App.Controls.ScanExceptionList.TryParseRange(range, out first, out last) && first.Length == start.Length && global::App.Controls.ScanExceptionList.CompareAddresses(start, first) >= 0 && global::App.Controls.ScanExceptionList.CompareAddresses(start, last) <= 0) return true;
			}
			return false;
		}

		// Cloudflare is replaced by a fake API, the data folder by a temporary one; nothing is sent
		// and no firewall rule is applied. The report goes to the console and a temp file; the
		// number of failed checks is returned.
		public static int RunSelfTest()
		{
			const string testToken = "cfTEST_Secret-Token_8f3a9b2c7d1e";
			var report = new StringBuilder();
			int failures = 0;
			var logLines = new List<string>();
			Action<bool, string> check = delegate(bool okay, string text)
			{
				if (!okay) failures++;
				report.AppendLine((okay ? "PASS  " : "FAIL  ") + text);
			};
			Action<string> log = delegate(string text) { logLines.Add(text); };
			report.AppendLine("Quametix --selftest-cloudflare  (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " local)");
			var savedDir = DataFolder; var savedClock = Clock; var savedLicensed = IsLicensed;
			var savedClient = CreateClient; var savedLookup = ReverseLookup; var savedResolve = ResolveHost; var savedSites = LoadSites; var savedServers = OtherWebServers;
			var savedAllowList = AllowListEntries; var savedExtensions = ExtensionSource; var savedApply = ApplyRule; var savedGet = HttpGet;
			var savedReporterFolder = AbuseReporter.DataFolder; var savedWhitelisted = AbuseReporter.IsWhitelistedCheck; var savedOwn = AbuseReporter.IsOwnAddressCheck;
			var savedOwnSource = AbuseReporter.OwnAddressSource; var savedPhoneSource = AbuseReporter.PhoneAddressSource;
			var savedVpnSource = AbuseReporter.VpnAddressSource; var savedRuleLookup = AbuseReporter.FirewallRuleLookup; var savedApp = AbuseReporter.IsOwnIpv6PrefixCheck;
			var dir = Path.Combine(Path.GetTempPath(), "quametix-cloudflare-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			try
			{
				Directory.CreateDirectory(dir);
				DataFolder = dir;
				AbuseReporter.DataFolder = dir;
				lock (StatusLock) cloudflareRanges = null;
				EnabledOverride = true;
				TokenOverride = testToken;
				IsLicensed = () => true;
				ResetSyncState();
				ApplyRule = delegate(OriginRule rule) { throw new Exception("the self-test must never apply a firewall rule"); };
				HttpGet = delegate(string url) { throw new Exception("the self-test must never go online"); };
				OtherWebServers = () => new string[0];
				AllowListEntries = () => new[] { "203.0.113.10" };
				AbuseReporter.IsWhitelistedCheck = ip => ip == "203.0.113.10";
				AbuseReporter.IsOwnAddressCheck = ip => ip == "203.0.113.20";
				AbuseReporter.OwnAddressSource = () => new[] { "203.0.113.32/28" };
				AbuseReporter.PhoneAddressSource = () => new[] { "93.184.216.34" };
				AbuseReporter.VpnAddressSource = () => new[] { "203.0.113.60" };
				AbuseReporter.FirewallRuleLookup = ip => null;
				AbuseReporter.IsOwnIpv6PrefixCheck = ip => ip.StartsWith("2a01:4f8:aa:bb:", StringComparison.OrdinalIgnoreCase);
				ReverseLookup = ip => AbuseReporter.ExplainNotReported(ip);
				var now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc);
				var fakeNow = now;
				Clock = () => fakeNow;

				var sites = ParseSites("<?xml version=\"1.0\"?><configuration><system.applicationHost><sites>" +
					"<site name=\"Default Web Site\" id=\"1\" serverAutoStart=\"false\"><application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"%SystemDrive%\\inetpub\\wwwroot\" /></application><bindings><binding protocol=\"http\" bindingInformation=\"*:80:\" /></bindings></site>" +
					"<site name=\"Shop\" id=\"2\"><application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"D:\\web\\shop\" /></application><bindings><binding protocol=\"https\" bindingInformation=\"*:443:www.example.com\" /><binding protocol=\"http\" bindingInformation=\"*:80:www.example.com\" /><binding protocol=\"http\" bindingInformation=\"*:80:Example.com.\" /><binding protocol=\"net.tcp\" bindingInformation=\"808:*\" /></bindings></site>" +
					"<site name=\"Blog\" id=\"3\"><bindings><binding protocol=\"http\" bindingInformation=\"*:80:blog.other.org\" /><binding protocol=\"https\" bindingInformation=\"[::]:443:shop.example.co.uk\" /></bindings></site>" +
					"<site name=\"Wild\" id=\"4\"><bindings><binding protocol=\"https\" bindingInformation=\"*:443:*.example.com\" /></bindings></site>" +
					"</sites></system.applicationHost></configuration>");
				check(sites.Count == 4 && !sites[0].AutoStart && sites[1].Bindings.Count == 3 && sites[1].PhysicalPath == "D:\\web\\shop", "applicationHost.config: 4 sites, a stopped one, http/https bindings only (net.tcp ignored), the folder");
				check(sites[2].Bindings.Any(binding => binding.BindingAddress == "[::]" && binding.Port == 443 && binding.HostHeader == "shop.example.co.uk"), "an IPv6 binding [::]:443:host is read");

				var zones = new List<CloudflareApi.ZoneInfo>
				{
					new CloudflareApi.ZoneInfo { Id = "z1", Name = "example.com", AccountId = "A", PlanName = "free" },
					new CloudflareApi.ZoneInfo { Id = "z2", Name = "other.org", AccountId = "A", PlanName = "pro" },
					new CloudflareApi.ZoneInfo { Id = "z3", Name = "example.co.uk", AccountId = "B", PlanName = "free" },
					new CloudflareApi.ZoneInfo { Id = "z4", Name = "co.uk", AccountId = "B", PlanName = "free" },
					new CloudflareApi.ZoneInfo { Id = "z5", Name = "full.net", AccountId = "A", PlanName = "free" }
				};
				Func<string, string> zoneOf = delegate(string host) { var found = FindZone(host, zones); return found == null ? "-" : found.Name; };
				check(zoneOf("www.example.com") == "example.com" && zoneOf("EXAMPLE.COM.") == "example.com" && zoneOf("a.b.example.com") == "example.com", "zone match: host, apex (case, trailing dot), deeper names");
				check(zoneOf("shop.example.co.uk") == "example.co.uk", "zone match: the longest suffix wins (example.co.uk, not co.uk)");
				check(zoneOf("notexample.com") == "-" && zoneOf("example.com.evil.net") == "-" && zoneOf("") == "-" && zoneOf("intranet") == "-", "zone match: never a partial label, a foreign suffix, empty or single-label names");
				check(zoneOf("*.example.com") == "example.com", "zone match: a wildcard binding belongs to its zone");

				var dns = new Dictionary<string, string[]>
				{
					{ "www.example.com", new[] { "104.16.1.1", "2606:4700::6810:101" } },
					{ "example.com", new[] { "172.67.1.1" } },
					{ "blog.other.org", new[] { "203.0.113.50" } },
					{ "shop.example.co.uk", new[] { "104.21.3.3", "198.51.100.7" } }
				};
				ResolveHost = delegate(string host) { string[] found; return dns.TryGetValue(host, out found) ? found : new string[0]; };
				LoadSites = () => sites;
				var entries = BuildHostEntries(sites, zones, true);
				Func<string, HostEntry> entryFor = delegate(string host) { return entries.FirstOrDefault(candidate => candidate.HostName == host); };
				check(entryFor("www.example.com") != null && entryFor("www.example.com").Proxied == true && entryFor("www.example.com").ZoneName == "example.com" && entryFor("www.example.com").Ports.SequenceEqual(new[] { 80, 443 }), "www.example.com: zone example.com, proxied (IPv4 + IPv6 are Cloudflare), ports 80+443");
				check(entryFor("blog.other.org").Proxied == false && entryFor("blog.other.org").ProxiedText.StartsWith("no"), "blog.other.org: not proxied - reached directly");
				check(entryFor("shop.example.co.uk").Proxied == false, "a host with one Cloudflare and one other address is NOT proxied");
				check(entryFor("*.example.com") != null && entryFor("*.example.com").IsWildcard && !entryFor("*.example.com").Proxied.HasValue, "wildcard binding: listed, not resolved");
				check(entryFor("") != null && !entryFor("").SiteAutoStart, "the stopped catch-all site is listed");

				string note;
				var expression = BuildExpression(new[] { "www.example.com", "example.com", "*.example.com" }, new[] { ".php", "ASP", "bad ext", "" }, true, out note);
				check(expression != null && expression.StartsWith("(http.host in {\"example.com\" \"www.example.com\"}) and (") && !expression.Contains("*."), "expression: scoped to this server's host names (sorted, wildcard left out)");
				check(new[] { "/.env", "/.git", "wp-login.php", "xmlrpc.php", "/wp-admin", "/wp-content", "/wp-includes", "/cgi-bin/", "phpunit" }.All(path => expression.Contains("contains \"" + path + "\"")) && expression.Contains("\"${jndi\""), "expression: every scanner path + ${jndi");
				check(expression.Contains("http.request.uri.path.extension in {\"asp\" \"php\"}") && expression.Contains("ip.src in $quametix_bans") && expression.Length <= MaxRuleLength, "expression: never-served extensions (cleaned) + the ban list, " + expression.Length + " chars");
				var plainExpression = BuildExpression(new[] { "www.example.com" }, new string[0], false, out note);
				check(plainExpression != null && !plainExpression.Contains("wp-login") && !plainExpression.Contains("/wp-admin") && !plainExpression.Contains("$quametix_bans") && plainExpression.Contains("/.env"), "PHP served (not in the never-served list): no WordPress paths; no list: no list reference");
				var manyExtensions = Enumerable.Range(0, 900).Select(n => "x" + n.ToString("000")).ToList();
				var capped = BuildExpression(new[] { "www.example.com" }, manyExtensions, true, out note);
				check(capped != null && capped.Length <= MaxRuleLength && note.Contains("left out"), "900 extensions: capped at " + MaxRuleLength + " chars (" + (capped == null ? 0 : capped.Length) + "), note: " + note);
				var longHosts = Enumerable.Range(0, 200).Select(n => "very-long-host-name-number-" + n + ".example.com").ToList();
				check(BuildExpression(longHosts, new[] { "php" }, true, out note) == null && note.Contains("too many"), "200 long host names: no rule at all (" + note + ")");
				check(BuildExpression(new string[0], new[] { "php" }, true, out note) == null, "no host name: no rule");

				var fake = new FakeCloudflareApi();
				fake.Zones.AddRange(zones);
				fake.ZoneRuleLimits["z5"] = 5;
				fake.AddRule("z2", "Block bad bots", "(cf.client.bot)");
				fake.AddRule("z2", "Allow office", "(ip.src eq 198.51.100.1)");
				for (int n = 0; n < 5; n++) fake.AddRule("z5", "User rule " + n, "(http.request.uri.path eq \"/x" + n + "\")");
				var client = new CloudflareApi(new Func<string, string, string, KeyValuePair<int, string>>(fake.HandleRequest));
				client.RetryDelay = delegate { };
				var zone1 = zones[0];
				var firstExpression = BuildExpression(new[] { "www.example.com" }, new[] { "php" }, false, out note);
				string error;
				check(ApplyZoneRule(client, zone1, firstExpression, out error) == RuleOutcome.Created && fake.GetRules("z1").Count == 1 && (string)fake.GetRules("z1")[0]["description"] == ManagedDescription && (string)fake.GetRules("z1")[0]["action"] == "block" && (string)fake.GetRules("z1")[0]["ref"] == ManagedRef, "no entry point yet (404): created with PUT, only our rule (block, ref quametix_managed)");
				int writes = fake.WriteCount;
				check(ApplyZoneRule(client, zone1, firstExpression, out error) == RuleOutcome.UpToDate && fake.WriteCount == writes, "the same expression again: unchanged, no write");
				var secondExpression = BuildExpression(new[] { "www.example.com" }, new[] { "php", "asp" }, false, out note);
				check(ApplyZoneRule(client, zone1, secondExpression, out error) == RuleOutcome.Updated && fake.GetRules("z1").Count == 1 && (string)fake.GetRules("z1")[0]["expression"] == secondExpression && fake.RequestLog.Last().StartsWith("PATCH "), "a new extension: our rule updated with PATCH");
				Func<Dictionary<string, object>, string> ruleKey = delegate(Dictionary<string, object> rule) { return rule["id"] + "|" + rule["expression"] + "|" + rule["action"]; };
				var customerRules = fake.GetRules("z2").Select(ruleKey).ToList();
				check(ApplyZoneRule(client, zones[1], firstExpression, out error) == RuleOutcome.Created && fake.GetRules("z2").Count == 3, "a zone with 2 rules of the customer: ours added with POST");
				check(ApplyZoneRule(client, zones[1], secondExpression, out error) == RuleOutcome.Updated, "updated in that zone");
				check(fake.GetRules("z2").Take(2).Select(ruleKey).SequenceEqual(customerRules) && !fake.RequestLog.Any(line => customerRules.Any(key => line.Contains("/rules/" + key.Split('|')[0]))), "the customer's rules: never sent, changed or deleted");
				writes = fake.WriteCount;
				var outcome = ApplyZoneRule(client, zones[4], firstExpression, out error);
				check(outcome == RuleOutcome.LimitReached && fake.WriteCount == writes && fake.GetRules("z5").Count == 5 && error.Contains("allows 5") && error.Contains("Nothing was changed"), "free plan with 5 rules: reported clearly, nothing done (" + error + ")");
				fake.Zones[4].PlanName = "unknown";
				zones[4].PlanName = "unknown";
				check(ApplyZoneRule(client, zones[4], firstExpression, out error) == RuleOutcome.LimitReached && fake.GetRules("z5").Count == 5, "Cloudflare's own 'maximum number of rules' answer = full, nothing done");
				fake.Zones[4].PlanName = "free";
				zones[4].PlanName = "free";
				check(ApplyZoneRule(client, zones[1], null, out error) == RuleOutcome.Removed && fake.GetRules("z2").Count == 2 && fake.GetRules("z2").Select(ruleKey).SequenceEqual(customerRules), "removing: only our rule goes, the customer's 2 stay");
				check(ApplyZoneRule(client, zones[1], null, out error) == RuleOutcome.NotFound, "removing again: nothing there, nothing done");

				Func<string, string, int, WinFwView.BanRecord> makeBan = delegate(string ip, string reason, int hours)
				{
					return new WinFwView.BanRecord { Ip = ip, Reason = reason, Banned = DateTime.Now.AddMinutes(-hours - 1), Expires = DateTime.Now.AddHours(hours), Auto = true };
				};
				var bans = new List<WinFwView.BanRecord>
				{
					makeBan("45.1.1.1", "Web (IIS): 25 errors in 10 min, last 404 GET /wp-login.php", 24),
					makeBan("2a02:8388:1:2::5", "Web (IIS): 200 GET /.env  [attack pattern /.env]", 24),
					makeBan("46.2.2.2", "Port scan, 14 ports: 22, 23", 24),
					makeBan("104.16.5.5", "Web (IIS): 30 errors", 24),
					makeBan("192.168.0.14", "Web (IIS): 30 errors", 24),
					makeBan("203.0.113.10", "Web (IIS): 30 errors", 24),
					makeBan("203.0.113.20", "Web (IIS): 30 errors", 24),
					makeBan("203.0.113.41", "Web (IIS): 30 errors", 24),
					makeBan("93.184.216.34", "Web (IIS): 30 errors", 24),
					makeBan("203.0.113.60", "Web (IIS): 30 errors", 24),
					makeBan("2a01:4f8:aa:bb::7", "Web (IIS): 30 errors", 24),
					makeBan("10.9.0.0/16", "Web (IIS): 30 errors", 24),
					makeBan("::ffff:172.67.9.9", "Web (IIS): 30 errors", 24),
					makeBan("47.3.3.3", "Web (IIS): 30 errors", -2),
					makeBan("48.4.4.4", "Manual ban (web server)", 24)
				};
				var skipped = new List<string>();
				var wanted = SelectBanAddresses(bans, skipped);
				check(wanted.Count == 3 && wanted.Contains("45.1.1.1") && wanted.Contains("2a02:8388:1:2::/64") && wanted.Contains("48.4.4.4"), "wanted: the 2 web attackers (IPv6 as its /64) + a manual web-page ban (" + string.Join(", ", wanted.ToArray()) + ")");
				foreach (var address in new[] { "104.16.5.5", "192.168.0.14", "203.0.113.10", "203.0.113.20", "203.0.113.41", "93.184.216.34", "203.0.113.60", "2a01:4f8:aa:bb::7", "172.67.9.9", "47.3.3.3", "46.2.2.2", "10.9.0.0/16" })
				{
					var inList = wanted.Any(line => line.StartsWith(address.Split('/')[0]));
					var reason = skipped.FirstOrDefault(line => line.StartsWith(address)) ?? (address == "47.3.3.3" ? "ban expired" : address == "46.2.2.2" ? "not a web ban" : "?");
					check(!inList, "never in quametix_bans: " + address + " - " + reason);
				}
				var savedWhitelist = AbuseReporter.IsWhitelistedCheck;
				AbuseReporter.IsWhitelistedCheck = delegate(string ip) { throw new Exception("store locked"); };
				check(SelectBanAddresses(new[] { makeBan("45.9.9.9", "Web (IIS): 30 errors", 24) }, null).Count == 0, "the never-check fails: NOT added (fail-safe)");
				AbuseReporter.IsWhitelistedCheck = savedWhitelist;

				int listed, added, removed;
				check(SyncIpList(client, "A", wanted, out listed, out added, out removed) == null && listed == 3 && added == 3 && fake.GetListItems("A").Count == 3, "list created in account A, 3 addresses added in one batch");
				writes = fake.WriteCount;
				check(SyncIpList(client, "A", wanted, out listed, out added, out removed) == null && added == 0 && removed == 0 && fake.WriteCount == writes, "the same bans again: no write");
				bans[0].Expires = DateTime.Now.AddMinutes(-1);
				bans.Add(makeBan("49.5.5.5", "Web (IIS): 22 errors", 24));
				wanted = SelectBanAddresses(bans, null);
				check(SyncIpList(client, "A", wanted, out listed, out added, out removed) == null && added == 1 && removed == 1 && fake.GetListItems("A").Select(item => (string)item["ip"]).OrderBy(ip => ip).SequenceEqual(new[] { "2a02:8388:1:2::/64", "48.4.4.4", "49.5.5.5" }), "ban of 45.1.1.1 expired: removed; a new web ban: added");
				fake.IpLists["B"] = new List<Dictionary<string, object>>
				{
					new Dictionary<string, object>
					{
						{ "id", "pl1" }, { "name", "partner_ips" }, { "kind", "ip" },
						{ "items", new List<Dictionary<string, object>> { new Dictionary<string, object> { { "id", "i1" }, { "ip", "198.51.100.1" }, { "comment", "" } } } }
					}
				};
				var listError = SyncIpList(client, "B", wanted, out listed, out added, out removed);
				check(listError != null && listError.Contains("free plan allows 1 list") && fake.IpLists["B"].Count == 1 && ((List<Dictionary<string, object>>)fake.IpLists["B"][0]["items"]).Count == 1, "account B with another list: clear error, the other list untouched (" + listError + ")");
				var manyBans = Enumerable.Range(0, 1200).Select(n => makeBan("51." + (n / 250) + "." + (n % 250) + ".1", "Web (IIS): 30 errors", 24)).ToList();
				var many = SelectBanAddresses(manyBans, null);
				check(SyncIpList(client, "A", many, out listed, out added, out removed) == null && listed == 1200 && fake.GetListItems("A").Count == 1200 && added == 1200 && removed == 3, "1200 addresses: added in 2 batches, the 3 old ones removed");
				check(SyncIpList(client, "A", many, out listed, out added, out removed) == null && added == 0 && removed == 0, "1200 addresses read back over 3 pages: nothing to do");
				SyncIpList(client, "A", wanted, out listed, out added, out removed);

				var waits = new List<int>();
				var retrying = new CloudflareApi(new Func<string, string, string, KeyValuePair<int, string>>(fake.HandleRequest));
				retrying.RetryDelay = delegate(int delay) { waits.Add(delay); };
				fake.QueuedFailures.Enqueue(429);
				fake.QueuedFailures.Enqueue(429);
				string verifyError;
				var tokenStatus = retrying.VerifyToken(out verifyError);
				check(tokenStatus == "active" && verifyError == null && waits.SequenceEqual(new[] { 2000, 4000 }), "HTTP 429 twice: waited 2 s, 4 s, then it worked");
				for (int n = 0; n < 4; n++) fake.QueuedFailures.Enqueue(429);
				tokenStatus = retrying.VerifyToken(out verifyError);
				check(tokenStatus == "" && verifyError != null && verifyError.Contains("429") && fake.QueuedFailures.Count == 0, "HTTP 429 four times: gives up with a clear error (" + verifyError + ")");

				CreateClient = delegate(string token)
				{
					if (token != testToken) throw new Exception("wrong token");
					var api = new CloudflareApi(new Func<string, string, string, KeyValuePair<int, string>>(fake.HandleRequest));
					api.RetryDelay = delegate { };
					return api;
				};
				LoadSites = () => sites;
				ExtensionSource = host => new[] { "php", "asp" };
				Func<IEnumerable<WinFwView.BanRecord>> currentBans = () => bans;
				ResetSyncState();
				check(TrySync(currentBans, log, false), "tick: the first sync runs");
				var state = ReadStatus();
				check(state["state"] == "ok" && state["zones"] == "3" && state["list"] == "3" && state.ContainsKey("last_ok") && state["warning"].Contains("free plan allows 1 list"), "status: 3 zones protected, 3 in the list, account B's list problem as a warning - not an error that backs off (" + string.Join(" / ", GetWarnings().ToArray()) + ")");
				check(GetWarnings().Any(line => line.StartsWith("example.co.uk") && line.Contains("without the ban list")), "zone of account B: protected without the ban list (the list could not be made)");
				check(fake.GetRules("z5").Count == 5 && !GetWarnings().Any(line => line.StartsWith("full.net")), "full.net has no host of this server: not touched");
				var zoneExpression = (string)fake.GetRules("z1").First(rule => (string)rule["description"] == ManagedDescription)["expression"];
				check(zoneExpression.Contains("\"example.com\" \"www.example.com\"") && zoneExpression.Contains("$quametix_bans") && !zoneExpression.Contains("blog.other.org"), "example.com's rule: its 2 hosts + the list");
				check(GetStatusLine().StartsWith("Cloudflare: 3 zone(s) protected, 3 address(es) in quametix_bans, last sync just now - problem: "), "status line: " + GetStatusLine());
				int requests = fake.RequestLog.Count;
				fakeNow = now.AddMinutes(1);
				check(!TrySync(currentBans, log, false) && fake.RequestLog.Count == requests, "1 minute later: not due, no request");
				fake.FailStatusCode = 500;
				fake.FailMessage = " (Authorization: Bearer " + testToken + ")";
				fakeNow = now.AddMinutes(3);
				check(!TrySync(currentBans, log, false) && ReadStatus()["state"] == "error", "HTTP 500: the sync fails, status error");
				var nextTryText = ReadStatus()["next_try"];
				check(nextTryText == global::WebFilter.DateTimeConvert.FormatIsoUtc(fakeNow.AddMinutes(6)), "backoff: next try in " + 6 + " min (" + nextTryText + ")");
				requests = fake.RequestLog.Count;
				fakeNow = fakeNow.AddMinutes(5);
				check(!TrySync(currentBans, log, false) && fake.RequestLog.Count == requests, "during the backoff: no request");
				fakeNow = fakeNow.AddMinutes(1);
				TrySync(currentBans, log, false);
				check(ReadStatus()["next_try"] == global::WebFilter.DateTimeConvert.FormatIsoUtc(fakeNow.AddMinutes(12)), "second failure: " + 12 + " min");
				check(GetBackoff(10).TotalMinutes == 60 && GetBackoff(0).TotalMinutes == 3, "backoff capped at " + MaxBackoffMinutes + " min");
				check(GetStatusLine().StartsWith("Cloudflare: 3 zone(s) protected") && GetStatusLine().Contains("last error") && GetStatusLine().Contains("(token)") && !GetStatusLine().Contains(testToken), "status line keeps the last known state, shows the last error, the echoed token replaced: " + GetStatusLine());
				fake.FailStatusCode = 0;
				fake.FailMessage = null;
				fakeNow = fakeNow.AddMinutes(12);
				check(TrySync(currentBans, log, false) && ReadStatus()["state"] == "ok" && ReadStatus()["last_error"] == "", "recovered: ok again, error cleared");
				EnabledOverride = false;
				check(!TrySync(currentBans, log, true) && ReadStatus()["state"] == "off", "switched off: no sync");
				EnabledOverride = true;
				TokenOverride = "";
				check(!TrySync(currentBans, log, true) && ReadStatus()["state"] == "notoken" && GetStatusLine().Contains("no API token"), "no token: no sync, said so");
				TokenOverride = testToken;
				IsLicensed = () => false;
				check(!TrySync(currentBans, log, true) && GetStatusLine().Contains("Pro plan"), "Essentials plan: no sync");
				IsLicensed = () => true;
				check(RunSyncNow(testToken, log) == null && !fake.GetRules("z1").Any(rule => (string)rule["description"] == ManagedDescription) && fake.GetRules("z2").Count == 2 && fake.GetRules("z5").Count == 5, "remove: our rules gone from every zone, the customer's rules stay");
				var everything = string.Join("\n", logLines.ToArray()) + "\n" + File.ReadAllText(Path.Combine(dir, "cloudflare_status.txt")) + "\n" + GetStatusLine() + "\n" + client + "\n" + string.Join("\n", fake.RequestLog.ToArray());
				check(!everything.Contains(testToken) && logLines.Count > 0, "the token is in no log line (" + logLines.Count + "), status file, status text or request");
				var stored = Protect("");
				check(stored.Length > 0 && !stored.Contains(testToken) && Unprotect(stored) == testToken && Unprotect("garbage") == "" && Protect("  ") == "", "the token is stored DPAPI-encrypted (machine) and read back; garbage reads as no token");

				var shopEntries = BuildHostEntries(sites.Where(site => site.SiteName == "Shop").ToList(), zones, true);
				var plan = BuildOriginLockPlan(shopEntries);
				check(plan.Notice == null && plan.Ports.SequenceEqual(new[] { 80, 443 }) && plan.Rules.Count == 2 && plan.Rules[0].IsAllow && !plan.Rules[1].IsAllow && plan.Rules.All(rule => rule.LocalPorts == "80,443" && rule.RuleName.StartsWith(OriginLockName)), "origin lock: all proxied - allow Cloudflare + block others on 80,443");
				var allowedRanges = plan.Rules[0].RemoteAddresses.Split(',');
				check(allowedRanges.SequenceEqual(GetAllowedAddresses()) && RangesContain(allowedRanges, "104.16.1.1") && RangesContain(allowedRanges, "2606:4700::1"), "allow rule: exactly Cloudflare's ranges");
				var blockedRanges = plan.Rules[1].RemoteAddresses.Split(',');
				foreach (var address in new[] { "8.8.8.8", "1.0.0.1", "203.0.113.50", "2001:4860::8888", "223.255.255.255", "2c0f:f247:ffff::1" }) check(RangesContain(blockedRanges, address), "block rule covers the internet: " + address);
				foreach (var address in new[] { "104.16.1.1", "173.245.48.1", "131.0.75.255", "2606:4700::1", "2c0f:f248::1", "192.168.1.1", "10.1.1.1", "172.16.5.5", "127.0.0.1", "100.64.0.1", "169.254.1.1", "fe80::1", "fd00::1", "::1", "203.0.113.10" }) check(!RangesContain(blockedRanges, address), "never blocked by the origin lock: " + address);
				var mixed = BuildOriginLockPlan(BuildHostEntries(sites, zones, true));
				check(mixed.Ports.Count == 0 && mixed.ReachedDirectly.Any(line => line.StartsWith("blog.other.org") && line.Contains("cut it off")) && mixed.ReachedDirectly.Any(line => line.StartsWith("shop.example.co.uk")) && mixed.Notice != null, "a site reached directly on 80 and 443: no port locked, the sites listed");
				var withoutBlog = BuildOriginLockPlan(BuildHostEntries(sites.Where(site => site.SiteName != "Blog").ToList(), zones, true));
				check(withoutBlog.Ports.SequenceEqual(new[] { 80 }) && withoutBlog.ReachedDirectly.Any(line => line.StartsWith("*.example.com")), "a wildcard binding on 443 (cannot be checked): only port 80 locked (" + string.Join(" / ", withoutBlog.ReachedDirectly.ToArray()) + ")");
				OtherWebServers = () => new[] { "Caddy 2.8" };
				var other = BuildOriginLockPlan(shopEntries);
				check(other.Rules.Count == 0 && other.Notice.Contains("Caddy"), "another web server on this computer: not offered (" + other.Notice + ")");
				OtherWebServers = () => new string[0];
				check(BuildComplement(new[] { "0.0.0.0-255.255.255.255" }, false).Count == 0 && BuildComplement(new string[0], false).SequenceEqual(new[] { "0.0.0.0-255.255.255.255" }) && BuildComplement(new[] { "0.0.0.0/1" }, false).SequenceEqual(new[] { "128.0.0.0-255.255.255.255" }), "complement: whole space, nothing, half");
				check(ParseIpList("173.245.48.0/20\n103.21.244.0/22\n", false).Count == 2 && ParseIpList("173.245.48.0/20\n<html>", false).Count == 0 && ParseIpList("2400:cb00::/32\n", false).Count == 0, "Cloudflare's published list: parsed; one bad line or the wrong family = refused");
			}
			catch (Exception ex)
			{
				failures++;
				report.AppendLine("FAIL  exception: " + ex);
			}
			finally
			{
				DataFolder = savedDir; Clock = savedClock; IsLicensed = savedLicensed; CreateClient = savedClient; ReverseLookup = savedLookup; ResolveHost = savedResolve;
				LoadSites = savedSites; OtherWebServers = savedServers; AllowListEntries = savedAllowList; ExtensionSource = savedExtensions; ApplyRule = savedApply; HttpGet = savedGet;
				EnabledOverride = null;
				TokenOverride = null;
				ResetSyncState();
				lock (StatusLock) cloudflareRanges = null;
				AbuseReporter.DataFolder = savedReporterFolder; AbuseReporter.IsWhitelistedCheck = savedWhitelisted; AbuseReporter.IsOwnAddressCheck = savedOwn;
				AbuseReporter.OwnAddressSource = savedOwnSource; AbuseReporter.PhoneAddressSource = savedPhoneSource;
				AbuseReporter.VpnAddressSource = savedVpnSource; AbuseReporter.FirewallRuleLookup = savedRuleLookup; AbuseReporter.IsOwnIpv6PrefixCheck = savedApp;
				try { Directory.Delete(dir, true); } catch { }
			}
			report.AppendLine("RESULT: " + failures + " failed. Fake Cloudflare, temporary folder - nothing was sent, no firewall rule or setting of this computer changed.");
			var text = report.ToString();
			try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-cloudflare.txt"), text, new UTF8Encoding(false)); } catch { }
			try { Console.Write(text); } catch { }
			return failures;
		}

		#endregion

		#region Types

		public enum RuleOutcome { Created, Updated, UpToDate, Removed, NotFound, LimitReached, Failed }

		public sealed class ZoneBinding
		{
			public int Port;
			public string Protocol = "", BindingAddress = "*", HostHeader = "";
		}

		public sealed class SiteInfo
		{
			public string SiteName = "", PhysicalPath = "", SiteId = "";
			public bool AutoStart = true;
			public List<ZoneBinding> Bindings = new List<ZoneBinding>();
		}

		public sealed class HostEntry
		{
			public string SiteName = "", HostName = "", ZoneId = "", ZoneName = "", ZonePlan = "", ZonePlanLegacy = "", ResolvedAddresses = "";
			public bool IsWildcard, SiteAutoStart = true;
			public bool? Proxied;
			public List<int> Ports = new List<int>();

			public string ProxiedText
			{
				get
				{
					if (IsWildcard) return "wildcard - not checked";
					if (HostName.Length == 0) return "no host name (any address)";
					if (Proxied == true) return "yes";
					return Proxied == false ? "no - reached directly" : "unknown (does not resolve)";
				}
			}
		}

		public sealed class SyncResult
		{
			public string ErrorMessage;
			public int ZoneCount, ChangeCount, ListCount, AddedCount, RemovedCount;
			public string NoteText = "", WarningText = "";
			public List<string> LogLines = new List<string>();
			public List<HostEntry> Sites = new List<HostEntry>();
		}

		public sealed class OriginRule
		{
			public string RuleName = "", RuleDescription = "", LocalPorts = "", RemoteAddresses = "";
			public bool IsAllow;
			public override string ToString() { return (IsAllow ? "ALLOW " : "BLOCK ") + "inbound TCP " + this.LocalPorts + " from " + this.RemoteAddresses.Split(',').Length + " range(s) - \"" + this.RuleName + "\""; }
		}

		public sealed class OriginLockPlan
		{
			public string Notice;
			public List<int> Ports = new List<int>();
			public List<string> ReachedDirectly = new List<string>();
			public List<OriginRule> Rules = new List<OriginRule>();
		}

		#endregion

		#region fake Cloudflare API for the self-test

		private sealed class FakeCloudflareApi
		{
			public readonly List<CloudflareApi.ZoneInfo> Zones = new List<CloudflareApi.ZoneInfo>();
			public readonly Dictionary<string, Dictionary<string, object>> RuleSets = new Dictionary<string, Dictionary<string, object>>();
			public readonly Dictionary<string, List<Dictionary<string, object>>> IpLists = new Dictionary<string, List<Dictionary<string, object>>>();
			public readonly Queue<int> QueuedFailures = new Queue<int>();
			public int FailStatusCode, WriteCount, IdCounter;
			public string FailMessage;
			public int MaxListsPerPlan = 1;
			public readonly Dictionary<string, int> ZoneRuleLimits = new Dictionary<string, int>();
			public readonly List<string> RequestLog = new List<string>();

			private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

			private string NewId() { return (++IdCounter).ToString("x8") + "c0ffee"; }

			private static KeyValuePair<int, string> Ok(object result, object info)
			{
				var body = new Dictionary<string, object> { { "success", true }, { "errors", new object[0] }, { "result", result } };
				if (info != null) body["result_info"] = info;
				return new KeyValuePair<int, string>(200, Json.Serialize(body));
			}

			private static KeyValuePair<int, string> Fail(int status, int code, string message)
			{
				return new KeyValuePair<int, string>(status, Json.Serialize(new Dictionary<string, object> { { "success", false }, { "errors", new object[] { new Dictionary<string, object> { { "code", code }, { "message", message } } } }, { "result", null } }));
			}

			private static Dictionary<string, object> RuleSetBody(Dictionary<string, object> ruleSet)
			{
				return new Dictionary<string, object> { { "id", ruleSet["id"] }, { "rules", ((List<Dictionary<string, object>>)ruleSet["rules"]).Select(rule => (object)new Dictionary<string, object>(rule)).ToArray() } };
			}

			private static object ZoneBody(CloudflareApi.ZoneInfo zone)
			{
				return new Dictionary<string, object>
				{
					{ "id", zone.Id }, { "name", zone.Name }, { "status", "active" },
					{ "account", new Dictionary<string, object> { { "id", zone.AccountId }, { "name", "Acc " + zone.AccountId } } },
					{ "plan", new Dictionary<string, object> { { "legacy_id", zone.PlanName }, { "name", zone.PlanName + " plan" } } }
				};
			}

			public List<Dictionary<string, object>> GetRules(string zoneId)
			{
				Dictionary<string, object> ruleSet;
				return RuleSets.TryGetValue(zoneId, out ruleSet) ? (List<Dictionary<string, object>>)ruleSet["rules"] : new List<Dictionary<string, object>>();
			}

			public void AddRule(string zoneId, string description, string expression)
			{
				Dictionary<string, object> ruleSet;
				if (!RuleSets.TryGetValue(zoneId, out ruleSet)) RuleSets[zoneId] = ruleSet = new Dictionary<string, object> { { "id", "rs" + zoneId }, { "rules", new List<Dictionary<string, object>>() } };
				var rules = (List<Dictionary<string, object>>)ruleSet["rules"];
				rules.Add(new Dictionary<string, object> { { "id", NewId() }, { "description", description }, { "expression", expression }, { "action", "managed_challenge" }, { "enabled", true } });
			}

			public List<Dictionary<string, object>> GetListItems(string accountId)
			{
				List<Dictionary<string, object>> lists;
				if (!IpLists.TryGetValue(accountId, out lists)) return new List<Dictionary<string, object>>();
				var banList = lists.FirstOrDefault(list => (string)list["name"] == BanListName);
				return banList == null ? new List<Dictionary<string, object>>() : (List<Dictionary<string, object>>)banList["items"];
			}

			public KeyValuePair<int, string> HandleRequest(string method, string path, string body)
			{
				RequestLog.Add(method + " " + path + " " + (body ?? ""));
				if (QueuedFailures.Count > 0)
				{
					int status = QueuedFailures.Dequeue();
					return Fail(status, status == 429 ? 10000 : 10500, status == 429 ? "Rate limited" : "Internal error" + (FailMessage ?? ""));
				}
				if (FailStatusCode != 0) return Fail(FailStatusCode, 10500, "Internal error" + (FailMessage ?? ""));
				var route = path.Split('?')[0];
				var request = body == null ? null : Json.DeserializeObject(body);
				if (route == "/user/tokens/verify") return Ok(new Dictionary<string, object> { { "id", "t1" }, { "status", "active" } }, null);
				if (route == "/zones") return Ok(Zones.Select(ZoneBody).ToArray(), new Dictionary<string, object> { { "page", 1 }, { "total_pages", 1 } });

				var match = Regex.Match(route, "^/zones/([^/]+)/rulesets/phases/http_request_firewall_custom/entrypoint$");
				if (match.Success)
				{
					var zoneId = match.Groups[1].Value;
					Dictionary<string, object> ruleSet;
					if (method == "GET") return RuleSets.TryGetValue(zoneId, out ruleSet) ? Ok(RuleSetBody(ruleSet), null) : Fail(404, 10003, "could not find entrypoint ruleset in the http_request_firewall_custom phase");
					if (method == "PUT")
					{
						WriteCount++;
						var rules = ((object[])((Dictionary<string, object>)request)["rules"]).Cast<Dictionary<string, object>>().ToList();
						foreach (var rule in rules) rule["id"] = NewId();
						RuleSets[zoneId] = ruleSet = new Dictionary<string, object> { { "id", "rs" + zoneId }, { "rules", rules } };
						return Ok(RuleSetBody(ruleSet), null);
					}
				}

				match = Regex.Match(route, "^/zones/([^/]+)/rulesets/([^/]+)/rules(?:/([^/]+))?$");
				if (match.Success)
				{
					var zoneId = match.Groups[1].Value;
					var rules = GetRules(zoneId);
					int limit;
					if (!ZoneRuleLimits.TryGetValue(zoneId, out limit)) limit = 20;
					if (method == "POST")
					{
						if (rules.Count >= limit) return Fail(400, 20120, "exceeded maximum number of rules in the phase http_request_firewall_custom");
						WriteCount++;
						var created = (Dictionary<string, object>)request;
						created["id"] = NewId();
						rules.Add(created);
						return Ok(RuleSetBody(RuleSets[zoneId]), null);
					}
					var ruleId = match.Groups[3].Value;
					var existing = rules.FirstOrDefault(rule => (string)rule["id"] == ruleId);
					if (existing == null) return Fail(404, 10007, "rule not found");
					if (method == "PATCH")
					{
						WriteCount++;
						foreach (KeyValuePair<string, object> pair in (Dictionary<string, object>)request) existing[pair.Key] = pair.Value;
						return Ok(RuleSetBody(RuleSets[zoneId]), null);
					}
					if (method == "DELETE")
					{
						WriteCount++;
						rules.Remove(existing);
						return Ok(RuleSetBody(RuleSets[zoneId]), null);
					}
				}

				match = Regex.Match(route, "^/accounts/([^/]+)/rules/lists$");
				if (match.Success)
				{
					var accountId = match.Groups[1].Value;
					List<Dictionary<string, object>> lists;
					if (!IpLists.TryGetValue(accountId, out lists)) IpLists[accountId] = lists = new List<Dictionary<string, object>>();
					if (method == "GET") return Ok(lists.Select(list => (object)new Dictionary<string, object> { { "id", list["id"] }, { "name", list["name"] }, { "kind", list["kind"] }, { "num_items", ((List<Dictionary<string, object>>)list["items"]).Count } }).ToArray(), null);
					if (method == "POST")
					{
						if (lists.Count >= MaxListsPerPlan) return Fail(400, 10027, "You have reached the maximum number of lists for your plan");
						WriteCount++;
						var requested = (Dictionary<string, object>)request;
						var createdList = new Dictionary<string, object> { { "id", NewId() }, { "name", requested["name"] }, { "kind", requested["kind"] }, { "items", new List<Dictionary<string, object>>() } };
						lists.Add(createdList);
						return Ok(new Dictionary<string, object> { { "id", createdList["id"] }, { "name", createdList["name"] }, { "kind", createdList["kind"] } }, null);
					}
				}

				match = Regex.Match(route, "^/accounts/([^/]+)/rules/lists/([^/]+)/items$");
				if (match.Success)
				{
					var listId = match.Groups[2].Value;
					var listEntry = IpLists[match.Groups[1].Value].First(entry => (string)entry["id"] == listId);
					var items = (List<Dictionary<string, object>>)listEntry["items"];
					if (method == "GET")
					{
						var cursor = Regex.Match(path, "cursor=([0-9]+)");
						int start = cursor.Success ? int.Parse(cursor.Groups[1].Value) : 0;
						var page = items.Skip(start).Take(500).Select(item => (object)item).ToArray();
						var info = start + 500 >= items.Count
							? new Dictionary<string, object> { { "cursors", new Dictionary<string, object>() } }
							: new Dictionary<string, object> { { "cursors", new Dictionary<string, object> { { "after", (start + 500).ToString() } } } };
						return Ok(page, info);
					}
					if (method == "POST")
					{
						WriteCount++;
						foreach (Dictionary<string, object> item in (object[])request) items.Add(new Dictionary<string, object> { { "id", NewId() }, { "ip", item["ip"] }, { "comment", item["comment"] } });
						return Ok(new Dictionary<string, object> { { "operation_id", NewId() } }, null);
					}
					if (method == "DELETE")
					{
						WriteCount++;
						var ids = new HashSet<string>(((object[])((Dictionary<string, object>)request)["items"]).Cast<Dictionary<string, object>>().Select(item => (string)item["id"]));
						items.RemoveAll(item => ids.Contains((string)item["id"]));
						return Ok(new Dictionary<string, object> { { "operation_id", NewId() } }, null);
					}
				}
				return Fail(404, 7003, "no route for " + method + " " + route);
			}
		}

		#endregion
	}
}
