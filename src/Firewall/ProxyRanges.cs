using System;
using System.Collections.Generic;
using System.Linq;
using App.Controls;

namespace Firewall
{
    /// <summary>
    /// The address ranges of the networks that sit in front of web sites (a CDN / reverse proxy):
    /// an address from them is the proxy, not the visitor behind it. Built in, so the answer never
    /// needs a look-up; CloudflareSync adds Cloudflare's downloaded list on top of it.
    /// </summary>
    internal static class ProxyRanges
    {
        // Cloudflare's published ranges (www.cloudflare.com/ips-v4 and /ips-v6).
        public static readonly string[] Ranges =
        {
            "173.245.48.0/20", "103.21.244.0/22", "103.22.200.0/22", "103.31.4.0/22", "141.101.64.0/18", "108.162.192.0/18",
            "190.93.240.0/20", "188.114.96.0/20", "197.234.240.0/22", "198.41.128.0/17", "162.158.0.0/15", "104.16.0.0/13",
            "104.24.0.0/14", "172.64.0.0/13", "131.0.72.0/22",
            "2400:cb00::/32", "2606:4700::/32", "2803:f800::/32", "2405:b500::/32", "2405:8100::/32", "2a06:98c0::/29", "2c0f:f248::/32"
        };

        private const string Provider = "Cloudflare";

        // start and end of each range, parsed once
        private static List<byte[][]> parsed;

        private static List<byte[][]> Parsed
        {
            get
            {
                if (parsed != null) return parsed;
                List<byte[][]> list = new List<byte[][]>();
                foreach (string range in Ranges)
                {
                    byte[] start, end;
                    if (ScanExceptionList.TryParseRange(range, out start, out end)) list.Add(new byte[][] { start, end });
                }
                return parsed = list;
            }
        }

        /// <summary>
        /// The provider whose proxy network the address belongs to ("Cloudflare"), or null. An
        /// IPv4-mapped IPv6 address counts as its IPv4 address; anything that is not an address is
        /// null.
        /// </summary>
        public static string ProviderOf(string address)
        {
            byte[] start, end;
            string text = (address ?? "").Trim();
            // Only a single address is looked up: a range or a subnet is never "the proxy".
            if (text.Length == 0 || text.IndexOf('/') >= 0 || text.IndexOf('-') > 0) return null;
            if (!ScanExceptionList.TryParseRange(text, out start, out end)) return null;
            return Parsed.Any(range => range[0].Length == start.Length
                && ScanExceptionList.CompareAddresses(start, range[0]) >= 0
                && ScanExceptionList.CompareAddresses(start, range[1]) <= 0) ? Provider : null;
        }
    }
}
