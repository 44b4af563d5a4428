/*
 * Turns an IP address string into a short phrase when it belongs to this computer's own network:
 * loopback, a gateway or DNS server of an interface that is up, or a controller of the computer's
 * domain. DescribeAddress calls Refresh, which rebuilds the gateway and DNS map at most every ten
 * minutes. Refresh also starts a background thread for the domain-controller lookup, so early
 * calls may find no controllers yet. All shared tables are swapped or read under one lock.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace App
{
    // The addresses of this computer's own network infrastructure - the gateway, its DNS servers
    // and the domain controllers - described in words.
    static class HostClassifier
    {
        static readonly object gate = new object();
        /// <summary>
        /// Maps address text to its description. Refresh replaces the whole map and never edits it
        /// in place, so a reader under the lock sees one complete snapshot.
        /// </summary>
        static Dictionary<string, string> lan = new Dictionary<string, string>();
        static DateTime lanAt = DateTime.MinValue;
        static List<string> dcs = new List<string>();
        static DateTime dcAt = DateTime.MinValue;
        /// <summary>
        /// True while a background controller lookup runs, so Refresh starts at most one lookup at
        /// a time.
        /// </summary>
        static bool dcBusy;

        public static string DescribeAddress(string host)
        {
            try
            {
                IPAddress a;
                // A host name or other non-address text gives null. Re-formatting through
                // IPAddress gives the same text form the tables use, since they are also filled
                // from IPAddress.ToString.
                if (!IPAddress.TryParse((host ?? "").Trim(), out a)) return null;
                string ip = a.ToString();
                if (NetworkInfo.IsLoopbackAddress(ip)) return "this computer";
                Refresh();
                lock (gate)
                {
                    string r;
                    if (lan.TryGetValue(ip, out r)) return r;
                    // A gateway or DNS label wins over the controller list when an address is in
                    // both.
                    if (dcs.Contains(ip)) return "a domain controller";
                }
            }
            catch {}
            // Null means unknown, which includes any exception during the lookup.
            return null;
        }

        static void Refresh()
        {
            // The timestamp is set before the scan, so other callers within the window return at
            // once and keep using the old map.
            lock (gate) if ((DateTime.UtcNow - lanAt).TotalMinutes < 10) return; else lanAt = DateTime.UtcNow;
            var d = new Dictionary<string, string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    var ip = nic.GetIPProperties();
                    foreach (var g in ip.GatewayAddresses)
                        if (g.Address != null && !g.Address.Equals(IPAddress.Any)) d[g.Address.ToString()] = "the gateway";
                    // A DNS label is only added where no label exists yet, and a later gateway
                    // entry overwrites it, so the gateway label wins.
                    foreach (var dns in ip.DnsAddresses) if (!d.ContainsKey(dns.ToString())) d[dns.ToString()] = "a DNS server of this computer";
                }
            }
            catch {}
            // Even a failed scan replaces the map, possibly with an empty one.
            lock (gate) lan = d;
            // Controller lookups are throttled separately: ten minutes after the last one
            // finished, and never while one is running.
            lock (gate) { if (dcBusy || (DateTime.UtcNow - dcAt).TotalMinutes < 10) return; dcBusy = true; }
            var t = new Thread(DiscoverDcs);
            t.IsBackground = true; t.Name = "LanProtected DCs"; t.Start();
        }

        static void DiscoverDcs()
        {
            // The lookup gets at most 10 seconds; whatever was found by then is taken.
            var collector = new DomainControllerCollector();
            collector.Addresses = new List<string>();
            try
            {
                var th = new Thread(collector.CollectControllers);
                th.IsBackground = true;
                th.Start();
                // If Join times out, the inner thread keeps running and may still add addresses;
                // locking the list on both sides keeps the copy consistent.
                th.Join(10000);
            }
            catch {}
            // An empty result keeps the previous controller list, so a timed-out or failed lookup
            // does not erase it. dcAt is stamped either way, which delays the next try by ten
            // minutes.
            lock (gate) { lock (collector.Addresses) if (collector.Addresses.Count > 0) dcs = collector.Addresses.Distinct().ToList(); dcAt = DateTime.UtcNow; dcBusy = false; }
        }

        sealed class DomainControllerCollector
        {
            public List<string> Addresses;

            public void CollectControllers()
            {
                try
                {
                    // Each controller is disposed after its address is read. One failing
                    // controller is skipped without ending the loop.
                    using (var dom = Domain.GetComputerDomain())
                        foreach (DomainController dc in dom.DomainControllers)
                            using (dc)
                                try { string ip = dc.IPAddress; if (!String.IsNullOrEmpty(ip)) lock (Addresses) Addresses.Add(ip); }
                                catch {}
                }
                catch {}
            }
        }
    }
}
