/*
 * Turns an IP address into owner labels and a registry summary. The short path (Owner, Cached,
 * Country) reads only the local GeoIp data. It gives "LAN" for private addresses, "local" for
 * loopback and "?" for an address with no entry. Any other operator name goes through ownerFrom.
 * The full path (LookupInfo, rendered as text by Lookup) first fills an Info from the same local
 * data. It then makes one HTTP request to the registry, whose answer overrides or extends those
 * fields, and any failure is kept as a note instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{

    // "Who is" - who owns a public address.  The short owner label comes from the local address
    // data only; the full look-up also asks the address registry (ARIN RDAP) for the organisation,
    // the network, the range, the abuse e-mail and a country.
    public static class Whois
    {
        /// <summary>
        /// The canonical address text is appended directly to this base, with no query string.
        /// </summary>
        public const string RdapUrl = "https://rdap.arin.net/registry/ip/";

        public static string Country(string ip)
        {
            // Returns "" rather than null for no input, "-", private, loopback or an address
            // missing from the local data.
            if (string.IsNullOrEmpty(ip) || ip == "-" || IsPrivate(ip) || IsLocal(ip)) return "";
            var o = GeoIp.Lookup(ip);
            return o == null ? "" : o.Country;
        }

        public static string Owner(string ip) { return Owner(ip, false); }

        // The owner only if the local address data has it - never goes to the network.
        public static string Cached(string ip)
        {
            // Null, not "" or "?", means not known. "LAN", and "local" passed through from Owner,
            // still count as answers.
            if (string.IsNullOrEmpty(ip) || ip == "-") return null;
            if (IsPrivate(ip)) return "LAN";
            string o = Owner(ip, false);
            return (o.Length == 0 || o == "?") ? null : o;
        }

        public static string CachedCountry(string ip) { return Country(ip); }
        /// <summary>
        /// Private is tested before loopback. "" means no local data is loaded at all, while "?"
        /// means the data is loaded but has no entry for this address.
        /// </summary>
        public static string Owner(string ip, bool priority)
        {
            if (string.IsNullOrEmpty(ip) || ip == "-") return "";
            if (IsPrivate(ip)) return "LAN";
            if (IsLocal(ip)) return "local";
            var j = GeoIp.Current;
            if (j == null) return "";
            var o = GeoIp.Lookup(ip);
            // no RDAP from here - an ip with no route at all is a 404 straight away, every one of those is waited on in full
            return o == null ? "?" : j.CachedLabel(o, ownerOf);
        }

        /// <summary>
        /// Builds "AS&lt;asn&gt; &lt;owner&gt;" so orgName can strip the AS token. Example: Asn
        /// 64500, Owner "Example Hosting GmbH" matches no known key, orgName gives "Example Hosting
        /// GmbH", and the label is "Example".
        /// </summary>
        static string ownerOf(GeoIp.LookupResult r)
        {
            return ownerFrom("AS" + r.Asn + " " + r.Owner, r.Owner, r.Domain);
        }

        /// <summary>
        /// Only the first argument is read. The result is the text after the first
        /// "AS&lt;digits&gt;" token and its whitespace, up to the end, or null when there is no
        /// such token.
        /// </summary>
        static string orgName(string name, string an, string cn)
        {
            Match m = Regex.Match(name ?? "", @"\bas\d+\s+(.+)$", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        // The owner of an operator, from its register name and description - special names first, then the first name that means something.
        static string ownerFrom(string reg, string name, string cn)
        {
            string name0 = reg ?? "";
            string low = name0.ToLowerInvariant();
            string[][] known = new[] {
                new[] { "cloudflare", "Cloudflare" }, new[] { "amazon", "AWS" }, new[] { "aws", "AWS" },
                new[] { "google", "Google" }, new[] { "microsoft", "Microsoft" }, new[] { "azure", "Azure" },
                new[] { "akamai", "Akamai" }, new[] { "fastly", "Fastly" }, new[] { "hetzner", "Hetzner" },
                new[] { "ovh", "OVH" }, new[] { "digitalocean", "DigitalOcean" }, new[] { "linode", "Linode" },
                new[] { "oracle", "Oracle" }, new[] { "facebook", "Meta" }, new[] { "meta platforms", "Meta" },
                new[] { "apple", "Apple" }, new[] { "telegram", "Telegram" }, new[] { "cloudfront", "AWS CloudFront" },
                new[] { "github", "GitHub" }, new[] { "deutsche telekom", "Telekom" }, new[] { "telekom", "Telekom" },
                new[] { "a1 telekom", "A1" }, new[] { "liberty global", "UPC" }, new[] { "upc", "UPC" },
                new[] { "edgecast", "Edgecast" }, new[] { "stackpath", "StackPath" }, new[] { "leaseweb", "LeaseWeb" },
                new[] { "hutchison drei", "Drei" }, new[] { "magenta", "Magenta" }, new[] { "vodafone", "Vodafone" },
                new[] { "swisscom", "Swisscom" },
            };
            // Plain substring test on the lowercased register name. The first entry in table order
            // whose key occurs anywhere wins.
            foreach (var k in known) if (low.Contains(k[0])) return k[1];
            // Tried in order: the name without its AS token, the raw owner name, then the domain.
            // Null or empty sources are skipped.
            string[] src = { orgName(name0, name, cn), name, cn };
            foreach (string s in src) {
                if (string.IsNullOrEmpty(s)) continue;
                // The domain splits on dots too, so "example.net" yields "example" and "net".
                string[] w = s.Split(new[] { ' ', ',', '.', '-', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string raw in w) {
                    // Trims leading characters that are not letters or digits, and trailing ones
                    // other than letters, digits, '&' or '+'. This keeps names such as "AT&T"
                    // whole.
                    string word = Regex.Replace(raw, @"^[^\p{L}\p{N}]+|[^\p{L}\p{N}&+]+$", "");
                    // Words shorter than 3 characters or with no letter are skipped, e.g. "42" or
                    // "1&1".
                    if (word.Length < 3 || !Regex.IsMatch(word, @"\p{L}")) continue;
                    // generic words are never the owner - take the next word that is left
                    if (genericWords.Contains(word.ToLowerInvariant()) || Regex.IsMatch(word, @"^AS\d+$", RegexOptions.IgnoreCase))
                        continue;
                    return word;
                }
            }
            // Same "?" marker Owner uses for an address with no entry, so Cached also turns this
            // into null.
            return "?";
        }

        /// <summary>
        /// Looked up with the lowercased word and the default case-sensitive comparer, so every
        /// entry must be lowercase.
        /// </summary>
        static readonly HashSet<string> genericWords = new HashSet<string> {
            "the","host","hosting","hosted","department","network","networks","net","data","datacenter",
            "cloud","server","servers","internet","global","telecom","telecommunications","communications",
            "comunicaciones","comunicacoes","services","service","solutions","systems","technologies",
            "technology","tech","group","holding","holdings","company","corporation","corp","llc","inc",
            "ltd","limited","gmbh","sas","srl","spa","bv","ooo","private","public","online","digital",
            "web","ip","isp","provider"
        };

        static bool IsPrivate(string s) { return NetworkInfo.IsPrivateAddress(s); }
        /// <summary>
        /// Loopback is recognised only by the "127." prefix or the exact text "::1".
        /// </summary>
        static bool IsLocal(string s) { return !string.IsNullOrEmpty(s) && (s.StartsWith("127.") || s == "::1"); }

        public static string Lookup(string ip)
        {
            Info i = LookupInfo(ip);
            // On failure the error sentence is returned in place of the summary.
            if (i.Error != null) return i.Error;
            // Owner always follows the address. Each other line appears only when its field is
            // non-empty.
            string text = i.Ip + "\n\n" + i.Owner;
            if (i.Network.Length > 0)  text += "\n" + i.Network;
            if (i.Range.Length > 0)    text += "\n" + i.Range;
            if (i.Location.Length > 0) text += "\n" + i.Location;
            if (i.Abuse.Length > 0)    text += "\nabuse: " + i.Abuse;
            return text;
        }

        /// <summary>
        /// Every text field starts as "" so callers can test Length without null checks. Error
        /// stays null on success.
        /// </summary>
        public sealed class Info
        {
            public string Error;
            public string Ip = "", Owner = "", Network = "", Location = "", Range = "", Abuse = "", Source = "";
        }

        public static Info LookupInfo(string ip)
        {
            var i = new Info { Ip = ip ?? "" };
            if (string.IsNullOrEmpty(ip) || ip == "-") { i.Error = "no IP"; return i; }
            // Drops anything after '%' and surrounding whitespace before parsing. i.Ip keeps the
            // input as given.
            string text = ip.Split('%')[0].Trim();
            IPAddress addr;
            if (!IPAddress.TryParse(text, out addr)) { i.Error = ip + "  ->  not an internet address"; return i; }
            if (IsPrivate(text) || IsLocal(text)) { i.Error = ip + "  ->  a private (LAN) or local address - it has no public owner"; return i; }

            // the first pass is what the local address data already knows
            var asnInfo = GeoIp.Lookup(text);
            if (asnInfo != null) {
                i.Owner    = asnInfo.Owner;
                // Network stays empty when the ASN is 0. The domain is added in parentheses only
                // when present.
                i.Network  = asnInfo.Asn == 0 ? "" : "AS" + asnInfo.Asn + " " + asnInfo.Owner + (asnInfo.Domain.Length > 0 ? " (" + asnInfo.Domain + ")" : "");
                i.Location = asnInfo.Country;
                i.Source   = "IP address data powered by IPinfo";
            }

            string note = null;
            {
                try {
                    // The protocol is set and the outgoing request logged before the request is
                    // created.
                    RelayClient.ApplySecurityProtocol();
                    SentLog.Record("Who is (registry RDAP)", "rdap.arin.net", "the address you asked about (Who is)", 1, true);
                    var wr = (HttpWebRequest)WebRequest.Create(RdapUrl + addr.ToString());
                    // 15 seconds for the connection and 15 for each read or write.
                    wr.Timeout = 15000; wr.ReadWriteTimeout = 15000;
                    wr.UserAgent = "Quametix-AI-Security";
                    wr.Accept = "application/rdap+json, application/json";
                    string body;
                    using (HttpWebResponse resp = (HttpWebResponse)wr.GetResponse())
                    using (Stream s = resp.GetResponseStream())
                    using (MemoryStream mem = new MemoryStream()) {
                        byte[] buf = new byte[16384]; int n;
                        // Reads in 16 KiB chunks and stops once more than 512 KiB has arrived, so
                        // the body holds less than 528 KiB. A cut-off body is still decoded and
                        // handed to the parser.
                        while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                            mem.Write(buf, 0, n);
                            if (mem.Length > 512 * 1024) break;   // hostile-proof: an RDAP answer is never that long
                        }
                        body = Encoding.UTF8.GetString(mem.ToArray());
                    }
                    RdapParser.RdapResult t = RdapParser.ParseRdap(body);
                    if (t == null) { note = "the registry's answer could not be read"; }
                    else {
                        // A registry registrant name replaces the owner from the local data.
                        if (t.RegistrantName.Length > 0) i.Owner = RdapParser.Truncate(t.RegistrantName);
                        // Example: name "NET-EX", description "Example Net" and local "AS64500
                        // Example" give "NET-EX (Example Net) - AS64500 Example". The description
                        // is left out when it equals the registrant name.
                        if (t.Name.Length > 0) i.Network = RdapParser.Truncate(t.Name + (t.Description.Length > 0 && t.Description != t.RegistrantName ? " (" + t.Description + ")" : "") + (i.Network.Length > 0 ? " - " + i.Network : ""));
                        if (t.StartAddress.Length > 0) i.Range = t.StartAddress + " - " + t.EndAddress;
                        // The local country is kept when present. The registry country only fills
                        // a gap and is tagged "(registry)".
                        if (i.Location.Length == 0 && t.Country.Length > 0) i.Location = t.Country + " (registry)";
                        if (t.AbuseEmail.Length > 0) i.Abuse = RdapParser.Truncate(t.AbuseEmail);
                        i.Source = i.Source.Length > 0 ? i.Source + " + the address registry (RDAP)" : "the address registry (RDAP)";
                    }
                }
                catch (WebException wex) {
                    // A 404 is reported as no record. Other HTTP failures show the status code,
                    // and failures with no response show the WebException status.
                    var hr = wex.Response as HttpWebResponse;
                    note = hr != null && hr.StatusCode == HttpStatusCode.NotFound
                        ? "no registry record"
                        : "the registry did not answer (" + (hr != null ? "HTTP " + (int)hr.StatusCode : wex.Status.ToString()) + ")";
                }
                catch (Exception ex) { note = "registry look-up failed: " + ex.Message; }
            }

            // An Error is set only when owner, network and location are all empty. A range or
            // abuse address alone does not count as a result.
            if (i.Owner.Length == 0 && i.Network.Length == 0 && i.Location.Length == 0) { i.Error = ip + "  ->  " + (note ?? "no data"); return i; }
            if (i.Owner.Length == 0) i.Owner = "?";
            // The note is appended to Source so a partial result still shows why the registry part
            // is missing.
            if (note != null) i.Source = i.Source + (i.Source.Length > 0 ? " - " : "") + note;
            return i;
        }

    }
}
