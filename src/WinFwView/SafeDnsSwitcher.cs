using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;
using App;
using App.Controls;
using Firewall;

namespace WinFwView
{
    /// <summary>
    /// Private DNS for home PCs: the adapters whose DNS comes automatically from the router get
    /// Cloudflare's filtering resolvers (1.1.1.2 / 1.0.0.2), and Undo puts the automatic DNS back.
    /// Never on a Server or a domain PC, an adapter with DNS typed by hand, a VPN / virtual
    /// adapter, or one whose DNS is another device on the LAN (a company DNS, a Pi-hole). The
    /// switched adapters are remembered in safedns.txt, so Undo knows what to restore.
    /// </summary>
    internal static class SafeDnsSwitcher
    {
        public static readonly string[] SafeIPv4Servers = { "1.1.1.2", "1.0.0.2" };
        public static readonly string[] SafeIPv6Servers = { "2606:4700:4700::1112", "2606:4700:4700::1002" };

        static readonly string StateFile = Path.Combine(SettingsStore.DataFolder, "safedns.txt");
        const string NrptComment = "Quametix private DNS - company names";

        /// <summary>One adapter: its name and id, and the DNS servers it used before.</summary>
        public sealed class AdapterState
        {
            public string AdapterId = "";
            public string AdapterName = "";
            public List<string> DnsServers = new List<string>();
        }

        /// <summary>The computer's primary DNS suffix (a company domain), "" when none.</summary>
        public static string DomainName
        {
            get
            {
                try { return (IPGlobalProperties.GetIPGlobalProperties().DomainName ?? "").Trim().TrimEnd('.'); }
                catch { return ""; }
            }
        }

        /// <summary>True when private DNS may be offered: not a Server and not in a domain.</summary>
        public static bool Negate(bool isServer, bool isDomainJoined)
        {
            return !isServer && !isDomainJoined;
        }

        public static List<AdapterState> LoadSavedState()
        {
            List<AdapterState> list = new List<AdapterState>();
            string[] lines;
            string error;
            if (!File.Exists(StateFile) || !SettingsStore.TryReadLines(StateFile, false, out lines, out error) || lines == null) return list;
            foreach (string line in lines)
            {
                string[] f = line.Split('\t');
                if (f.Length < 2 || f[0].Length == 0) continue;
                list.Add(new AdapterState { AdapterId = f[0], AdapterName = f[1], DnsServers = f.Length > 2 ? f[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList() : new List<string>() });
            }
            return list;
        }

        static bool SaveState(List<AdapterState> list)
        {
            string error;
            if (list.Count == 0)
            {
                try { if (File.Exists(StateFile)) File.Delete(StateFile); return true; }
                catch { return false; }
            }
            return SettingsStore.TryWriteLines(StateFile, list.Select(a => a.AdapterId + "\t" + a.AdapterName + "\t" + string.Join(",", a.DnsServers.ToArray())), out error);
        }

        /// <summary>The switched adapters, each with whether it still uses the private DNS.</summary>
        public static IEnumerable<string> ListSavedAdapterStatus()
        {
            Dictionary<string, NetworkInterface> nics = new Dictionary<string, NetworkInterface>(StringComparer.OrdinalIgnoreCase);
            try { foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) nics[nic.Id] = nic; } catch { }
            foreach (AdapterState saved in LoadSavedState())
            {
                NetworkInterface nic;
                if (!nics.TryGetValue(saved.AdapterId, out nic)) { yield return saved.AdapterName + " (not connected)"; continue; }
                bool safe = CurrentDns(nic).Any(d => SafeIPv4Servers.Contains(d) || SafeIPv6Servers.Contains(d));
                yield return nic.Name + (safe ? "" : " (changed since - not the private DNS now)");
            }
        }

        static List<string> CurrentDns(NetworkInterface nic)
        {
            try { return nic.GetIPProperties().DnsAddresses.Select(a => a.ToString()).ToList(); }
            catch { return new List<string>(); }
        }

        static bool IsVirtualOrVpn(NetworkInterface nic)
        {
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Ppp || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) return true;
            string text = (nic.Description + " " + nic.Name).ToLowerInvariant();
            foreach (string word in new[] { "virtual", "vpn", "hyper-v", "vmware", "virtualbox", "tap-", "tap ", "wireguard", "openvpn", "tunnel", "loopback", "vethernet", "fortinet", "cisco anyconnect", "zerotier", "tailscale" })
                if (text.Contains(word)) return true;
            return false;
        }

        // DNS typed by hand is stored as NameServer on the interface; automatic DNS leaves it empty.
        static bool HasManualDns(NetworkInterface nic)
        {
            foreach (string family in new[] { "Tcpip", "Tcpip6" })
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + family + @"\Parameters\Interfaces\" + nic.Id))
                        if (key != null && ((key.GetValue("NameServer") as string) ?? "").Trim().Length > 0) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// The adapters that may be switched: up, physical, automatic DNS, and that DNS is the
        /// router (the gateway) or an outside server - not another device on the LAN.
        /// </summary>
        public static List<AdapterState> GetCandidateAdapters()
        {
            List<AdapterState> list = new List<AdapterState>();
            NetworkInterface[] nics;
            try { nics = NetworkInterface.GetAllNetworkInterfaces(); } catch { return list; }
            foreach (NetworkInterface nic in nics)
            {
                try
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || IsVirtualOrVpn(nic) || HasManualDns(nic)) continue;
                    IPInterfaceProperties props = nic.GetIPProperties();
                    if (props.GatewayAddresses.Count == 0) continue;
                    HashSet<string> gateways = new HashSet<string>(props.GatewayAddresses.Select(g => g.Address.ToString()));
                    List<string> dns = props.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork || !a.IsIPv6SiteLocal).Select(a => a.ToString()).ToList();
                    if (dns.Count == 0) continue;
                    // A private DNS address other than the router is a LAN server - left alone.
                    if (dns.Any(d => NetworkInfo.IsPrivateAddress(d) && !gateways.Contains(d) && !d.StartsWith("fe80", StringComparison.OrdinalIgnoreCase))) continue;
                    list.Add(new AdapterState { AdapterId = nic.Id, AdapterName = nic.Name, DnsServers = dns });
                }
                catch { }
            }
            return list;
        }

        static string RunPowerShell(string script)
        {
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo("powershell", "-NoProfile -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    p.StandardOutput.ReadToEnd();
                    string error = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode == 0 ? null : error.Trim();
                }
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Switches the candidate adapters to the private DNS. null = done, else the reason.</summary>
        public static string Enable()
        {
            List<AdapterState> candidates = GetCandidateAdapters();
            if (candidates.Count == 0) return "no adapter where the DNS can be switched safely";
            List<AdapterState> saved = LoadSavedState();
            List<string> errors = new List<string>();
            // Names of the company domain keep going to the DNS servers used until now.
            string domain = DomainName;
            if (domain.Length > 0)
            {
                string servers = string.Join(",", candidates.SelectMany(c => c.DnsServers).Distinct().Select(s => "'" + s + "'").ToArray());
                string error = RunPowerShell("Get-DnsClientNrptRule | Where-Object { $_.Comment -eq '" + NrptComment + "' } | Remove-DnsClientNrptRule -Force; Add-DnsClientNrptRule -Namespace '." + domain.Replace("'", "") + "' -NameServers " + servers + " -Comment '" + NrptComment + "'");
                if (error != null) errors.Add("DNS rule for " + domain + ": " + error);
            }
            foreach (AdapterState adapter in candidates)
            {
                string name = adapter.AdapterName.Replace("\"", "");
                string error = RuleDialog.RunNetsh("interface ipv4 set dnsservers name=\"" + name + "\" source=static address=" + SafeIPv4Servers[0] + " register=primary validate=no")
                    ?? RuleDialog.RunNetsh("interface ipv4 add dnsservers name=\"" + name + "\" address=" + SafeIPv4Servers[1] + " index=2 validate=no");
                if (error != null) { errors.Add(adapter.AdapterName + ": " + error); continue; }
                // IPv6 is best effort: an adapter without IPv6 keeps working on IPv4.
                if (RuleDialog.RunNetsh("interface ipv6 set dnsservers name=\"" + name + "\" source=static address=" + SafeIPv6Servers[0] + " register=primary validate=no") == null)
                    RuleDialog.RunNetsh("interface ipv6 add dnsservers name=\"" + name + "\" address=" + SafeIPv6Servers[1] + " index=2 validate=no");
                saved.RemoveAll(s => s.AdapterId == adapter.AdapterId);
                saved.Add(adapter);
            }
            if (!SaveState(saved)) errors.Add("the switched adapters could not be remembered (safedns.txt)");
            SettingsStore.RecordSettingChange("private DNS on for " + string.Join(", ", candidates.Select(c => c.AdapterName).ToArray()));
            try { FlushDnsCache(); } catch { }
            return errors.Count == 0 ? null : string.Join("; ", errors.ToArray());
        }

        /// <summary>Puts the automatic DNS back on every switched adapter. null = done, else the reason.</summary>
        public static string Disable()
        {
            List<AdapterState> saved = LoadSavedState();
            List<AdapterState> left = new List<AdapterState>();
            List<string> errors = new List<string>();
            foreach (AdapterState adapter in saved)
            {
                string name = adapter.AdapterName.Replace("\"", "");
                string error = RuleDialog.RunNetsh("interface ipv4 set dnsservers name=\"" + name + "\" source=dhcp");
                RuleDialog.RunNetsh("interface ipv6 set dnsservers name=\"" + name + "\" source=dhcp");
                if (error != null)
                {
                    // An adapter that is gone has nothing left to restore.
                    bool present = false;
                    try { present = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Id == adapter.AdapterId); } catch { }
                    if (present) { errors.Add(adapter.AdapterName + ": " + error); left.Add(adapter); }
                }
            }
            RunPowerShell("Get-DnsClientNrptRule | Where-Object { $_.Comment -eq '" + NrptComment + "' } | Remove-DnsClientNrptRule -Force");
            if (!SaveState(left)) errors.Add("safedns.txt could not be updated");
            SettingsStore.RecordSettingChange("private DNS off");
            try { FlushDnsCache(); } catch { }
            return errors.Count == 0 ? null : string.Join("; ", errors.ToArray());
        }

        // Answers cached from the old servers would otherwise still be used.
        static void FlushDnsCache()
        {
            using (Process p = Process.Start(new ProcessStartInfo("ipconfig", "/flushdns") { UseShellExecute = false, CreateNoWindow = true }))
                p.WaitForExit(5000);
        }
    }
}
