/*
 * Maps IP address text to host names by running ipconfig /displaydns and parsing its records into
 * a dictionary. Host answers from the map, rebuilding it when it is over 20 seconds old. HostFresh
 * also rebuilds on a miss, at most once per 2 seconds. Both share the static map and refresh time,
 * and Refresh swaps in a whole new map.
 */
namespace WinFwView
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;

    /// <summary>Maps IP addresses to host names from the Windows DNS resolver cache.</summary>
    public static class DnsCache
    {
        /// <summary>
        /// Keys are IPAddress.ToString text, so a lookup hits only if the caller uses that same
        /// form.
        /// </summary>
        private static Dictionary<string, string> cache = new Dictionary<string, string>();
        /// <summary>
        /// MinValue makes the first Host call refresh.
        /// </summary>
        private static DateTime lastRefresh = DateTime.MinValue;
        public static string Host(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return "";
            if ((DateTime.UtcNow - lastRefresh).TotalSeconds > 20d) Refresh();
            string host;
            return cache.TryGetValue(ip, out host) ? host : "";
        }
        public static string HostFresh(string ip)
        {
            string host = Host(ip);
            if (host.Length > 0 || string.IsNullOrEmpty(ip)) return host;
            if ((DateTime.UtcNow - lastRefresh).TotalSeconds < 2d) return ""; /* avoid re-running ipconfig too often */
            Refresh();
            return cache.TryGetValue(ip, out host) ? host : "";
        }
        private static void Refresh()
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            // Set before ipconfig runs, so a failed run still counts as recent and is not retried
            // at once.
            lastRefresh = DateTime.UtcNow;
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("ipconfig", "/displaydns");
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                string output;
                using (Process process = Process.Start(startInfo)) { output = process.StandardOutput.ReadToEnd(); process.WaitForExit(); }
                string[] lines = output.Replace("\r", "").Split('\n');
                string name = null;
                List<string> fields = new List<string>();
                Action flush = delegate
                {
                    // A record needs six or more values; fields[1] is the record type (1 and 28
                    // are the DNS A and AAAA types) and the last value is the address.
                    if (fields.Count >= 6)
                    {
                        int recordType;
                        IPAddress address;
                        if (int.TryParse(fields[1], out recordType) && (recordType == 1 || recordType == 28) && IPAddress.TryParse(fields[fields.Count - 1], out address))
                        {
                            string addressText = address.ToString();
                            // Before any header is seen the first value is used; name is never
                            // reset, so later blocks keep the last header.
                            string host = name ?? fields[0];
                            // The first host seen for an address wins.
                            if (host.Length > 0 && !map.ContainsKey(addressText)) map[addressText] = host;
                        }
                    }
                    fields.Clear();
                };
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0) { flush(); continue; }
                    if (line.Length > 3 && line.Trim('-').Length == 0) continue;
                    int colon = line.IndexOf(" : ");
                    if (colon < 0) colon = line.IndexOf(": ");
                    if (colon < 0)
                    {
                        /* Record name line: followed by a dash underline line */
                        string next = i + 1 < lines.Length ? lines[i + 1].Trim() : "";
                        if (next.Length > 3 && next.Trim('-').Length == 0) { flush(); name = line; }
                        continue;
                    }
                    // With " : " the value starts three characters on, with ": " two.
                    fields.Add(line.Substring(colon + (line[colon] == ' ' ? 3 : 2)).Trim());
                }
                flush();
            }
            catch { }
            // Whatever was parsed before a failure, possibly nothing, becomes the new cache.
            cache = map;
        }
    }
}
