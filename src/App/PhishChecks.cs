using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

// PHISH GUARD -- WARN BEFORE A FAKE SITE LOADS.
//
// Phishing sites (counterfeit bank, PayPal, Microsoft, delivery and crypto
// logins) all look alike: a grammar of words (login, verify, secure, account,
// update, support, wallet, recovery, delivery, invoice...) bolted onto a name
// that merely sounds like a real one (paypa1, micros0ft, appleid-verify).
//
// So this scores a host name -- with no network call at all -- against the
// brands people are tricked into trusting. A brand name alone never warns.
// It takes a brand name together with another sign:
// - A brand name with something injected or appended: paypal-login-secure.xyz.
// - A homoglyph: the same name with a Cyrillic or Greek lookalike letter, or
//   digits in place of letters: paypa1.com, micros0ft.com. A Punycode name is
//   decoded before it is read.
// - A misspelled brand name: paypall, microsfot.
// - Login words, an unusually long or hyphenated name, a random-looking
//   name, or an ending often used for throw-away sites.
// With the Strict setting, any site on free web hosting (*.web.app,
// *.pages.dev, *.blob.core.windows.net) warns on that alone.
//
// Destinations that cannot be a fake site stay quiet: the brands' real sites,
// including their own country sites, and the hostnames the network itself is
// made of -- CDNs, certificate authorities, reverse zones and local names.

namespace App {
	internal static class PhishChecks {
		public const int WarnThreshold = 60;
		public const int NoteThreshold = 30; // ...through worth taking a look
		private static readonly Dictionary<string, string[]> BrandDomains = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) {
			{ "paypal", new[] { "paypal.com", "paypal.me", "paypalobjects.com", "paypal-community.com" } },
			{ "microsoft", new[] { "microsoft.com", "microsoftonline.com", "live.com", "office.com", "office.net", "office365.com", "outlook.com", "sharepoint.com", "onedrive.com", "azure.com", "azureedge.net", "windows.net", "windows.com", "msftauth.net", "msauth.net", "microsoftstore.com", "msn.com", "bing.com", "skype.com", "xbox.com", "aka.ms", "msecnd.net", "akamaized.net", "microsoftapp.net", "microsoft365.com", "microsoftonline-p.com", "live.net", "bing.net", "msedge.net", "windowsupdate.com", "msftconnecttest.com", "msftncsi.com", "sfx.ms", "onestore.ms", "s-microsoft.com", "msocdn.com", "msauthimages.net", "azure.net", "azurewebsites.net", "visualstudio.com", "githubusercontent.com", "github.com", "linkedin.com", "office365.us", "microsoftcasestudies.com", "msidentity.com" } },
			{ "office365", new[] { "office365.com", "office.com", "microsoft.com" } },
			{ "outlook", new[] { "outlook.com", "live.com", "office.com", "microsoft.com" } },
			{ "onedrive", new[] { "onedrive.com", "live.com", "microsoft.com", "sharepoint.com" } },
			{ "sharepoint", new[] { "sharepoint.com", "microsoft.com" } },
			{ "apple", new[] { "apple.com", "icloud.com", "apple-cloudkit.com", "cdn-apple.com", "mzstatic.com" } },
			{ "icloud", new[] { "icloud.com", "apple.com" } },
			{ "amazon", new[] { "amazon.com", "amazon.co.uk", "amazon.de", "amazon.ca", "amazon.com.au", "amazon.fr", "amazon.it", "amazon.es", "amazon.co.jp", "amazonaws.com", "media-amazon.com", "ssl-images-amazon.com", "amazontrust.com", "a2z.com" } },
			{ "google", new[] { "google.com", "google.co.uk", "google.de", "google.com.au", "google.ca", "gmail.com", "googleusercontent.com", "googleapis.com", "gstatic.com", "googlevideo.com", "googlesyndication.com", "googletagmanager.com", "google-analytics.com", "1e100.net", "doubleclick.net", "googleadservices.com", "withgoogle.com", "googletagservices.com", "google.dev", "googleblog.com", "googledomains.com", "googlesource.com", "googleoptimize.com", "youtube.com", "ytimg.com", "ggpht.com", "gvt1.com", "gvt2.com", "googlezip.net", "googleapis.cn", "android.com", "chrome.com", "chromium.org", "goo.gl", "g.co", "app.goo.gl" } },
			{ "gmail", new[] { "gmail.com", "google.com" } },
			{ "facebook", new[] { "facebook.com", "fb.com", "fbcdn.net", "facebook.net", "meta.com" } },
			{ "instagram", new[] { "instagram.com", "cdninstagram.com", "facebook.com" } },
			{ "whatsapp", new[] { "whatsapp.com", "whatsapp.net", "facebook.com" } },
			{ "netflix", new[] { "netflix.com", "nflxvideo.net", "nflximg.net", "nflxext.com", "nflxso.net" } },
			{ "linkedin", new[] { "linkedin.com", "licdn.com" } },
			{ "dropbox", new[] { "dropbox.com", "dropboxapi.com", "dropboxusercontent.com", "dropboxstatic.com" } },
			{ "docusign", new[] { "docusign.com", "docusign.net" } },
			{ "adobe", new[] { "adobe.com", "adobe.io", "adobelogin.com", "typekit.net" } },
			{ "ebay", new[] { "ebay.com", "ebay.co.uk", "ebay.de", "ebay.com.au", "ebay.ca", "ebayimg.com", "ebaystatic.com" } },
			{ "dhl", new[] { "dhl.com", "dhl.de", "dhl.co.uk", "dhlparcel.co.uk", "dhl.com.au" } },
			{ "fedex", new[] { "fedex.com" } },
			{ "usps", new[] { "usps.com", "usps.gov" } },
			{ "royalmail", new[] { "royalmail.com", "royalmail.co.uk" } },
			{ "auspost", new[] { "auspost.com.au" } },
			{ "canadapost", new[] { "canadapost.ca", "canadapost-postescanada.ca" } },
			{ "nzpost", new[] { "nzpost.co.nz" } },
			{ "hmrc", new[] { "gov.uk" } },
			{ "coinbase", new[] { "coinbase.com" } },
			{ "binance", new[] { "binance.com" } },
			{ "metamask", new[] { "metamask.io" } },
			{ "ledger", new[] { "ledger.com", "ledgerwallet.com" } },
			{ "trezor", new[] { "trezor.io" } },
			{ "kraken", new[] { "kraken.com" } },
			{ "revolut", new[] { "revolut.com" } },
			{ "steam", new[] { "steampowered.com", "steamcommunity.com", "steamstatic.com", "steamserver.net" } },
			{ "steamcommunity", new[] { "steamcommunity.com" } },
			{ "roblox", new[] { "roblox.com", "rbxcdn.com" } },
			{ "chase", new[] { "chase.com", "jpmorganchase.com" } },
			{ "wellsfargo", new[] { "wellsfargo.com", "wf.com" } },
			{ "bankofamerica", new[] { "bankofamerica.com", "bofa.com" } },
			{ "hsbc", new[] { "hsbc.com", "hsbc.co.uk", "hsbc.com.au", "hsbc.ca" } },
			{ "barclays", new[] { "barclays.co.uk", "barclays.com" } },
			{ "natwest", new[] { "natwest.com" } },
			{ "lloyds", new[] { "lloydsbank.com", "lloydsbankinggroup.com" } },
			{ "santander", new[] { "santander.co.uk", "santander.com" } },
			{ "commbank", new[] { "commbank.com.au" } },
			{ "westpac", new[] { "westpac.com.au", "westpac.co.nz" } },
			{ "anz", new[] { "anz.com", "anz.com.au", "anz.co.nz" } },
			{ "irs", new[] { "irs.gov" } },
			{ "mygov", new[] { "my.gov.au", "gov.au" } },
			{ "quametix", new[] { "quametix.io" } },
		};
		// Short brand names that are also common words or parts of other
		// words. Spotted inside a longer string, each of these would fire on
		// hundreds of legitimate hosts, so they count only at the start of a
		// label ("dhl-express", "steam-gift").
		private static readonly HashSet<string> ShortBrands = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"apple", "chase", "steam", "anz", "irs", "dhl", "usps", "hsbc", "ebay", "lloyds", "mygov" };
		private static readonly string[] BaitWords = { "login", "logon", "signin", "sign-in", "verify",
			"verification", "secure", "security", "account", "accounts", "update", "confirm",
			"wallet", "auth", "password", "billing", "invoice", "unlock", "recovery", "support",
			"helpdesk", "suspended", "locked", "payment", "refund", "delivery", "parcel",
			"tracking", "customs", "webmail", "mfa", "2fa", "validate", "session", "giftcard",
			"gift", "airdrop", "claim", "reward", "bonus", "prize", "sync", "restore", "seed",
			"seedphrase", "recover" };
		// Cheap, throw-away endings.
		private static readonly HashSet<string> RiskyEndings = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"zip", "mov", "top", "xyz", "click", "link", "work", "rest", "cam", "cfd", "sbs",
			"icu", "buzz", "monster", "quest", "gq", "tk", "ml", "cf", "ga", "country", "kim",
			"loan", "men", "date", "racing", "download", "review", "stream", "gdn", "bid", "win",
			"party", "trade", "science", "cyou", "lat", "beauty", "hair" };
		private static readonly string[] InfrastructureSuffixes = { "cloudfront.net", "akamaiedge.net", "akamaized.net", "akamai.net", "edgekey.net",
			"edgesuite.net", "azureedge.net", "azurefd.net", "trafficmanager.net", "cloudapp.net", "windows.net", "amazonaws.com", "googleusercontent.com",
			"gvt1.com", "gvt2.com", "1e100.net", "fastly.net", "fastlylb.net", "fastly-edge.com", "fastly.com", "fastly-insights.com", "cloudflare.net",
			"cloudflare.com", "cloud.es.io", "elastic-cloud.com", "found.io", "cdn77.org", "llnwd.net", "hwcdn.net",
			"footprint.net", "msedge.net", "office.net", "lencr.org", "digicert.com", "in-addr.arpa", "ip6.arpa", "local", "lan", "localdomain", "home", "internal", "corp" };
		// Free web hosting. Phishing pages really do live here ("office365-
		// verification.web.app"). With strict protection on, a site here warns
		// by its name alone.
		public static readonly string[] FreeHostingSuffixes = { "web.app", "firebaseapp.com", "pages.dev", "r2.dev",
			"workers.dev", "blob.core.windows.net", "netlify.app", "glitch.me", "ngrok-free.app", "trycloudflare.com",
			"github.io", "weebly.com", "wixsite.com", "square.site", "webflow.io", "framer.website", "ipfs.dweb.link" };
		internal static Func<bool> StrictProtection = () => Firewall.ProtectionSettings.GetInt("PhishStrict", 0) != 0;
		// Second-level labels under which the part before a country code is
		// itself a separate part of the name (google.co.uk, amazon.com.au,
		// my.gov.au) -- otherwise google.co.uk and google.com look like two
		// organisations.
		private static readonly HashSet<string> SecondLevelLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"co", "com", "org", "net", "ac", "gov", "edu", "ltd", "plc", "me", "nom", "id", "or", "ne", "gen", "school", "govt", "mil", "info", "biz" };
		public static bool IsTrustedHost(string hostName) { string host = (hostName ?? "").Trim().TrimEnd(new[] { '.' }).ToLowerInvariant(); return InfrastructureSuffixes.Any(suffix => IsSameOrSubdomain(host, suffix)); } // the network's own hostnames
		// Hosts that contain a brand or login word but stay quiet.
		private static readonly string[] QuietHosts = { "steamunlocked.org" };
		// Brands with a site of their own in many countries.
		private static readonly HashSet<string> RegionalBrands = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"google", "amazon", "ebay", "dhl", "apple", "microsoft", "paypal", "netflix", "facebook", "linkedin", "adobe", "santander", "hsbc" };
		[ThreadStatic]
		private static IPAddress scratchAddress;
		public static bool IsBrandDomain(string hostName) { string host = (hostName ?? "").Trim().TrimEnd(new[] { '.' }).ToLowerInvariant(); return BrandDomains.Values.Any(sites => sites.Any(site => IsSameOrSubdomain(host, site))) || IsRegionalBrandSite(host); } // a real brand site (www.paypal.com)
		// A big brand's own country site (google.at, amazon.nl, google.co.za,
		// google.org): too many to list by hand.
		private static bool IsRegionalBrandSite(string host) {
			string[] parts = RegistrableDomain(host).Split('.');
			string tld = parts[parts.Length - 1];
			if (parts.Length == 2 && (tld == "net" || tld == "org") && RegionalBrands.Contains(parts[0])) return true; // google.org
			return parts.Length >= 2 && tld.Length == 2 && !RiskyEndings.Contains(tld)
				&& RegionalBrands.Contains(parts[0]) && (parts.Length == 2 || SecondLevelLabels.Contains(parts[1])); // google.co.za
		}
		public static string RegistrableDomain(string hostName) {
			string host = (hostName ?? "").Trim().TrimEnd(new[] { '.' }).ToLowerInvariant();
			string[] parts = host.Split('.');
			if (parts.Length <= 2) return string.Join(".", parts);
			int keep = parts[parts.Length - 1].Length == 2 && SecondLevelLabels.Contains(parts[parts.Length - 2]) ? 3 : 2;
			return string.Join(".", parts.Skip(parts.Length - keep).ToArray());
		}
		// Whole labels only: "paypal.com" matches paypal.com and www.paypal.com,
		// never paypal.com.verify-session.ru.
		private static bool IsSameOrSubdomain(string host, string domain) { return host == domain || host.EndsWith("." + domain, StringComparison.Ordinal); }
		// Toward the ASCII form a campaign builder would have typed, so that
		// the word and the brand spotting below do not run blind on a
		// homoglyph name.
		private static readonly Dictionary<char, char> Homoglyphs = new Dictionary<char, char> {
			{ 'а', 'a' }, { 'е', 'e' }, { 'о', 'o' }, { 'р', 'p' }, { 'с', 'c' }, { 'х', 'x' },
			{ 'у', 'y' }, { 'і', 'i' }, { 'ј', 'j' }, { 'ѕ', 's' }, { 'ԁ', 'd' }, { 'ɡ', 'g' },
			{ 'ո', 'n' }, { 'һ', 'h' }, { 'ӏ', 'l' }, { 'ԛ', 'q' }, { 'ԝ', 'w' },
			{ 'α', 'a' }, { 'ο', 'o' }, { 'ρ', 'p' }, { 'ν', 'v' }, { 'κ', 'k' }, { 'τ', 't' }, { 'ι', 'i' }, { 'ε', 'e' }, { 'υ', 'u' }, { 'χ', 'x' }, { 'β', 'b' } };
		private static string ToAsciiLookalike(string name) {
			StringBuilder ascii = new StringBuilder(name.Length);
			string lower = name.ToLowerInvariant();
			for (int index = 0; index < lower.Length; index++) { char original = lower[index]; char replacement; ascii.Append(Homoglyphs.TryGetValue(original, out replacement) ? replacement : original); }
			return ascii.ToString().Replace('0', 'o').Replace('1', 'l').Replace('3', 'e').Replace('5', 's').Replace('$', 's');
		}

		public static Findings ScanHost(string hostName) {
			Findings result = new Findings();
			result.Title = (hostName ?? "").Trim().TrimEnd(new[] { '.' }).ToLowerInvariant();
			string host = result.Title;
			if (host.Length < 4 || host.IndexOf('.') < 0 || host.EndsWith(".arpa") || IPAddress.TryParse(host, out scratchAddress)) return result;
			result.Prefix = RegistrableDomain(host);
			// Strict protection: a site on free web hosting warns by that alone
			// (the hosting service's own site stays quiet).
			if (StrictProtection() && FreeHostingSuffixes.Any(suffix => host != suffix && IsSameOrSubdomain(host, suffix))) {
				result.Severity = 70; // free web hosting, named strictly for what it is
				result.Messages.Add("a site on free web hosting (" + FreeHostingSuffixes.First(suffix => IsSameOrSubdomain(host, suffix)) + ") - phishing pages are often put there (strict protection)");
				return result;
			}
			if (InfrastructureSuffixes.Any(suffix => IsSameOrSubdomain(host, suffix))) return result; // the network's own hostnames
			if (QuietHosts.Any(suffix => IsSameOrSubdomain(host, suffix))) return result;
			foreach (var brandSites in BrandDomains) if (brandSites.Value.Any(site => IsSameOrSubdomain(host, site))) return result;
			if (IsRegionalBrandSite(host)) return result;
			string unicode = host;
			bool punycode = host.Split('.').Any(label => label.StartsWith("xn--", StringComparison.Ordinal));
			if (punycode) {
				try { unicode = new IdnMapping().GetUnicode(host); } catch { unicode = host; } // malformed gets no help
			}
			string ascii = ToAsciiLookalike(unicode);
			string[] labels = ascii.Split(new[] { '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
			string stem = ascii.Substring(0, Math.Max(0, ascii.LastIndexOf('.')));
			string brand = null; // the brand, when some part of the ASCII form names one
			foreach (string key in BrandDomains.Keys.OrderByDescending(candidate => candidate.Length)) {
				if (ShortBrands.Contains(key) ? labels.Any(label => label.StartsWith(key, StringComparison.Ordinal)) : stem.IndexOf(key, StringComparison.Ordinal) >= 0) { brand = key; break; }
			}
			string typo = null; // a misspelled form of a brand hiding in plain sight
			if (brand == null) {
				foreach (string key in BrandDomains.Keys.Where(candidate => candidate.Length >= 6 && !ShortBrands.Contains(candidate)).OrderByDescending(candidate => candidate.Length)) {
					typo = labels.Select(label => FindNearTypo(label, key)).FirstOrDefault(piece => piece != null); // spots a brand hiding as something else (paypall)
					if (typo != null) { brand = key; break; }
				}
			}
			// Look-alike characters: a Punycode name whose decoded letters read
			// differently in ASCII, or a brand that only appears once digits and
			// homoglyphs are read as letters (paypa1).
			bool lookalike = (typo == null && punycode && unicode != host && ascii != unicode.ToLowerInvariant())
				|| (!punycode && brand != null && stem.IndexOf(brand, StringComparison.Ordinal) >= 0
					&& host.Substring(0, Math.Max(0, host.LastIndexOf('.'))).IndexOf(brand, StringComparison.Ordinal) < 0);
			if (typo != null) {
				result.Body = brand; result.Severity += 50; result.Messages.Add("\"" + typo + "\" looks like a misspelled \"" + brand + "\" (not " + brand + "'s own domain)");
			} else if (brand != null) {
				result.Body = brand; result.Severity += 50; result.Messages.Add("uses the name \"" + brand + "\" but is not " + brand + "'s own domain (" + result.Prefix + ")");
			}
			if (lookalike) {
				result.Severity += brand != null ? 40 : 45;
				result.Messages.Add(punycode ? "look-alike characters (" + unicode + ")" : "digits in place of letters to imitate \"" + brand + "\"");
			}
			// An injected login word only counts together with a brand name,
			// or when there are at least two of them.
			List<string> words = BaitWords.Where(word => labels.Contains(word) || (word.Length >= 6 && stem.IndexOf(word, StringComparison.Ordinal) >= 0)).Distinct().ToList();
			if (words.Count > 0 && (brand != null || words.Count >= 2)) { result.Severity += 20; result.Messages.Add("login words: " + string.Join(", ", words.Take(3).ToArray())); }
			if (host.Count(ch => ch == '-') >= 3 || host.Length > 45) { result.Severity += 10; result.Messages.Add("unusually long or many hyphens"); }
			string name = result.Prefix.Split(new[] { '.' })[0];
			if (LooksRandom(name)) { result.Severity += 20; result.Messages.Add("random-looking name (" + name + ")"); }
			string ending = host.Substring(host.LastIndexOf('.') + 1);
			if (RiskyEndings.Contains(ending)) { result.Severity += 10; result.Messages.Add("an ending often used for throw-away sites (." + ending + ")"); }
			// A brand name alone is not enough to say anything.
			if (result.Messages.Count == 1 && brand != null) { Findings quiet = new Findings(); quiet.Title = result.Title; quiet.Prefix = result.Prefix; return quiet; }
			return result;
		}
		// A piece of a label that is one edit away from a brand name
		// ("paypall", "microsfot"); a brand cut short at either end is not
		// counted.
		internal static string FindNearTypo(string label, string brand) {
			for (int length = brand.Length - 1; length <= brand.Length + 1; length++) {
				for (int start = 0; start + length <= label.Length; start++) {
					string piece = label.Substring(start, length);
					if (length == brand.Length - 1 && (piece == brand.Substring(1) || piece == brand.Substring(0, length))) continue; // a missing letter, not a misspelling
					if (piece.Length > 0 && piece[0] != brand[0]) continue;
					if (piece != brand && EditDistance(piece, brand) == 1) return piece;
				}
			}
			return null;
		}
		private static int EditDistance(string first, string second) {
			int[,] distance = new int[first.Length + 1, second.Length + 1];
			for (int i = 0; i <= first.Length; i++) distance[i, 0] = i;
			for (int j = 0; j <= second.Length; j++) distance[0, j] = j;
			for (int i = 1; i <= first.Length; i++) {
				for (int j = 1; j <= second.Length; j++) {
					int cost = first[i - 1] == second[j - 1] ? 0 : 1;
					distance[i, j] = Math.Min(Math.Min(distance[i - 1, j] + 1, distance[i, j - 1] + 1), distance[i - 1, j - 1] + cost);
					if (i > 1 && j > 1 && first[i - 1] == second[j - 1 - 1] && first[i - 1 - 1] == second[j - 1]) {
						distance[i, j] = Math.Min(distance[i, j], distance[i - 2, j - 2] + 1);
					}
				}
			}
			return distance[first.Length, second.Length];
		}
		// A name nobody would read -- a site key, a GUID, a token of mixed
		// letters and digits. A person who registered "microsoft2024" means
		// something by it.
		internal static bool LooksRandom(string name) {
			if (string.IsNullOrEmpty(name) || name.Length < 10 || name.IndexOf('-') >= 0) return false;
			int digits = name.Count(char.IsDigit), letters = name.Count(char.IsLetter);
			if (digits < 2 || letters < 4) return false;
			int vowels = name.Count(ch => "aeiou".IndexOf(ch) >= 0);
			// Letters and digits must change places often, and a name with
			// plenty of vowels reads like words.
			int changes = 0;
			for (int i = 1; i < name.Length; i++) if (char.IsDigit(name[i]) != char.IsDigit(name[i - 1])) changes++;
			return changes >= 3 && !(vowels * 4 > letters + 1);
		}

		public static int ScanHostList(string inputPath, string outputPath) {
			List<string> report = new List<string>();
			int warnings = 0, notes = 0, total = 0;
			foreach (string line in File.ReadAllLines(inputPath)) {
				string entry = line.Trim();
				if (entry.Length == 0 || entry.StartsWith("#")) continue;
				if (entry.IndexOf(',') > 0 && entry.IndexOf("://", StringComparison.Ordinal) < 0) entry = entry.Substring(entry.LastIndexOf(',') + 1); // the last column of a CSV line
				string name = entry;
				try { name = new Uri(entry.IndexOf("://", StringComparison.Ordinal) > 0 ? entry : "http://" + entry).Host; } catch { } // an address with a path on it
				total++; Findings findings = ScanHost(name);
				if (findings.Warn) { warnings++; report.Add("WARN  " + name + "  " + findings.Severity + "  " + findings.Text); }
				else if (findings.Note) { notes++; report.Add("note  " + name + "  " + findings.Severity + "  " + findings.Text); }
			}
			report.Insert(0, total + " names: " + warnings + " warnings, " + notes + " notes");
			try { File.WriteAllLines(outputPath ?? Path.Combine(Path.GetTempPath(), "quametix-phish-scan.txt"), report.ToArray()); } catch { }
			return warnings;
		}
		public static int RunSelfTests() {
			List<string> log = new List<string>();
			int fails = 0;
			Action<bool, string> check = (ok, text) => {
				log.Add((ok ? "PASS  " : "FAIL  ") + text);
				if (!ok) fails++;
			};
			Func<string, Findings> scan = ScanHost;
			try {
				Action<string, bool> expect = (host, warns) => {
					Findings findings = scan(host);
					check(findings.Warn == warns, (warns ? "warns:   " : "quiet:   ") + host + "  -> " + findings.Severity + (findings.Messages.Count > 0 ? " (" + findings.Text + ")" : ""));
				};
				var phishing = new[] { "paypal-login-secure.xyz", "microsoft365-verify.top", "secure-account-update-dhl-tracking.click",
					"login-microsoftonline.com.verify-session.ru", "paypa1-account.com", "appleid-verify-account.com",
					"netflix-billing-update.net", "coinbase-wallet-recovery.io",
					new IdnMapping().GetAscii("pаypal.com"),
					"steamcommunity-giftcard.ru", "paypal-login.tk", "google-verify.at",
					"legderlive-sync.org", "microsoft-login-verify.net", "ledger-live-sync.com",
					"paypall-secure-login.com", "microsfot-account-verify.com" };
				foreach (string host in phishing) expect(host, true);
				foreach (string host in new[] { "paypal.com", "www.paypal.com", "login.microsoftonline.com", "outlook.office365.com",
					"accounts.google.com", "appleid.apple.com", "d3k2x9q8z1.cloudfront.net", "pineapple-recipes.com", "chasewoods-photography.com",
					"claaps.com", "quametix.io", "relayer.quametix.io", "news.ycombinator.com", "steampipe.io", "upsidedown.example.org", "anzacday.org.au", "secure.example.co.uk",
					"my-bank-login.example", "fonts.gstatic.com", "kq7x9zt2m4b8.top", "www.google.at", "accounts.google.ch", "www.amazon.nl", "www.ebay.at", "www.google.co.za", "r.email.rhinofit.ca", "ivsa.glueup.com",
					"www.ledger.com", "goggles-shop.com", "www.lodger.co.uk", "data-sync.example.org",
					"3f1c9a7e5b2d4c6e8a0b1d3f5e7c9a1b.apm.eu-west-1.aws.cloud.es.io", "cxcs.microsoft.net", "www.google.org",
					"ohttp-relay-safebrowsing-chrome.google.fastly-edge.com", "cdn.sapphire.microsoftapp.net",
					"googleads.g.doubleclick.net", "csp.withgoogle.com", "www.googleadservices.com",
					"icloud-photos.example.com", "cloud-backup-sync.com", "paypalobjects-cdn.net" }) expect(host, false);
				check(scan("kq7x9zt2m4b8.top").Note, "random name + risky ending: noted in the log, no warning  -> " + scan("kq7x9zt2m4b8.top").Severity);
				check(scan("paypal-login-secure.xyz").Body == "paypal", "the brand is named (for the warning text)");
				ReputationChecker.RunSelfTest(check);
				var saved = StrictProtection;
				try {
					StrictProtection = () => false; check(!scan("login-office365.web.app").Warn || scan("login-office365.web.app").Messages.All(message => message.IndexOf("strict") < 0), "strict protection off: *.web.app judged by its name only");
					StrictProtection = () => true;
					check(scan("login-office365.web.app").Warn && scan("x9k2.pages.dev").Warn && scan("acme.blob.core.windows.net").Warn, "strict protection on: free web hosting warns (web.app, pages.dev, blob.core.windows.net)");
					check(!scan("web.app").Warn && !scan("www.google.com").Warn && !scan("github.com").Warn, "strict protection on: the services' own sites never");
				} finally { StrictProtection = saved; }
				check(!scan("goggles-shop.com").Note && !scan("www.lodger.co.uk").Note, "a near-miss word alone is not even noted");
				check(RegistrableDomain("a.b.example.co.uk") == "example.co.uk" && RegistrableDomain("x.example.com") == "example.com" && RegistrableDomain("example.com.au") == "example.com.au", "registrable domain (co.uk, com.au)");
				check(!LooksRandom("cloudflare") && !LooksRandom("microsoft2024") && LooksRandom(""), "random-looking names told apart from words");
				// Blocking a phishing site through a test copy of the hosts file.
				string hostsPath = Path.Combine(Path.GetTempPath(), "quametix-selftest-hosts.txt");
				File.WriteAllText(hostsPath, "# my own entries\r\n127.0.0.1 myapp.local\r\n");
				Func<string> savedProvider = HostsBlocker.hostsPathProvider; HostsBlocker.hostsPathProvider = () => hostsPath;
				try {
					check(HostsBlocker.BlockSite("paypal-login-secure.xyz") == null && HostsBlocker.IsBlocked("paypal-login-secure.xyz"), "Block this site: the name is in Quametix's section of the hosts file");
					check(File.ReadAllText(hostsPath).Contains("127.0.0.1 myapp.local"), "the user's own hosts entries stay untouched");
					check(HostsBlocker.BlockSite("www.paypal.com") != null && !HostsBlocker.IsBlocked("www.paypal.com"), "a brand's real site is never blocked");
					check(HostsBlocker.BlockSite("bad name; del") != null, "not a site name: refused");
					check(HostsBlocker.UnblockSite("paypal-login-secure.xyz") == null && !HostsBlocker.IsBlocked("paypal-login-secure.xyz") && !File.ReadAllText(hostsPath).Contains("BEGIN Quametix"), "Unblock: the name and the empty section are gone");
				} finally { HostsBlocker.hostsPathProvider = savedProvider; try { File.Delete(hostsPath); File.Delete(hostsPath + ".quametix.bak"); } catch { } }
			} catch (Exception e) { check(false, "exception: " + e); }
			log.Add("");
			log.Add(fails == 0 ? "ALL PASSED" : fails + " FAILED");
			try { File.WriteAllLines(Path.Combine(Path.GetTempPath(), "quametix-selftest-phish.txt"), log.ToArray()); } catch { }
			return fails == 0 ? 0 : 1;
		}
	}
}
