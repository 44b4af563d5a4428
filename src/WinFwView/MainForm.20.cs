using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using App;
using App.Controls;
using Firewall;

namespace WinFwView
{
    public partial class MainForm : Form
    {

        private Dictionary<int, string> GetServiceNamesByPid()
        {
            Dictionary<int, string> all = new Dictionary<int, string>();
            foreach (KeyValuePair<int, List<ServiceDirectory.ServiceInfo>> kv in ServiceDirectory.GetCachedServiceMap()) all[kv.Key] = ServiceDirectory.GetServiceNames(kv.Key);
            return all;
        }

        // What Quametix shows for a connection: a svchost row is named after the service(s) it really hosts.
        private string GetDisplayProcessName(Conn c)
        {
            if (!string.IsNullOrEmpty(c.Process) && c.Process.Equals("svchost", StringComparison.OrdinalIgnoreCase))
            {
                string name;
                if (GetServiceNamesByPid().TryGetValue(c.Pid, out name) && name.Length > 0) return "svchost (" + name + ")";
            }

            return c.Process;
        }

        private static string ToSafeDisplayText(string path) { return string.IsNullOrEmpty(path) ? path : NetworkInfo.HostOf(path); }
        private static string ToSafeDisplayTextAlt(string path) { return NetworkInfo.PortOf(path); }

        private void UpdateStatusLabels()
        {
            StatusLastLabel.Text = eventCount + " events" + (IsShowBlocked ? " (view paused - still recording)" : "");
            StatusFilterLabel.Text = banStore.Active.Count + " bans" + (_autoBanScans ? ", auto-ban ON" : "") + (IsDesignMode ? " · protection service ✓" : "");
        }

        // ---------------- MCP server (AI assistant access, read-only) ----------------

        private static object EmptyObjectSchema()
        {
            return new Dictionary<string, object> { { "type", "object" }, { "properties", new Dictionary<string, object>() } };
        }

        private static object BuildObjectSchema(params string[] nameType)
        {
            Dictionary<string, object> props = new Dictionary<string, object>();
            for (int i = 0; i + 1 < nameType.Length; i += 2)
            {
                props[nameType[i]] = new Dictionary<string, object> { { "type", nameType[i + 1] } };
            }

            return new Dictionary<string, object> { { "type", "object" }, { "properties", props } };
        }

        private static int GetIntArgument(Dictionary<string, object> args, string name, int fb)
        {
            object v; if (args != null && args.TryGetValue(name, out v) && v != null) { int n; if (int.TryParse(v.ToString(), out n)) return n; }
            return fb;
        }

        private static string GetStringArgument(Dictionary<string, object> args, string name)
        {
            object v; return args != null && args.TryGetValue(name, out v) && v != null ? v.ToString() : "";
        }

        private void ConfigureMcpServer()
        {
            McpBodyHandler handler = new McpBodyHandler();
            handler.owner = this;
            this.mcpServer = new McpServer();
            handler.server = this.mcpServer;
            RelayClient.McpHandler = handler.HandleBody;

    // This text is what connected AI assistants read as their standing instructions - keep answers for
    // plain people: explain first, technical detail after.
    this.mcpServer.Instructions = "USE THESE QUAMETIX TOOLS FOR EVERY QUESTION ABOUT THIS MACHINE'S FIREWALL, FIREWALL LOG, BLOCKED OR ALLOWED TRAFFIC, RULES, BANS, PORTS, CONNECTIONS, VPN/IPSEC OR SECURITY - do NOT run your own commands for that (PowerShell Get-WinEvent / Get-NetFirewallRule, netsh, auditpol, wevtutil, netstat, reading the Security event log). Quametix already collects this data live, matches every log line to the rule responsible, normalises it across Windows versions and languages, and needs no administrator rights from you - raw commands are slower, often need elevation, and return translated text on non-English Windows. When the user says 'the firewall', 'the log', 'Quametix', 'blocked', 'ports' or 'connections', they mean this data.\n" +
        "Quametix AI Security on machine " + Environment.MachineName + ". You get READ-ONLY access to the same data the user sees in Quametix: the live Windows Firewall log, firewall rules, bans, listening ports, connections, detected port scans, outbound application decisions, network adapters and a security scan. You can NOT change anything: when a fix is needed, explain it in plain language and tell the user where to click in Quametix (e.g. Security > Run security scan > tick > Fix selected; right-click a log line > Make a rule / Ban this IP / Block this program; Outbound menu; Rules > IP address groups).\n" +
        "If unsure at any point, call about_quametix for the full guide. Where to start: firewall_status for an overview; security_scan for problems and recommendations; recent_log (filter with contains=<program/IP/port> and action=blocked) to explain what is happening or why something is blocked; list_rules to find the rule responsible; list_connections / list_listening_ports for who talks to whom and what is exposed.\n" +
        "Reading log lines: 'Rule, Action incoming|outgoing PROTOCOL packet, src=..., dst=..., sport=..., dport=...  (program.exe)'. For INCOMING lines src is the other side and dst is this machine. '(allowed)' = Windows does not name the allow rule. 'Default Outbound' / '(system)' = no rule matched and the profile default decided. Lines starting with 'IPsec' are VPN tunnel events (WEAK ENCRYPTION = outdated algorithms); 'Port scan from' lines are detected scans. Many single blocked probes from many different addresses are normal internet background noise, already blocked - check inbound_probe_summary and recent_port_scans before calling anything an attack, and never alarm the user about traffic the firewall blocked. Profiles: Domain/Private/Public, Public is the strictest. Owners like Cloudflare/AWS come from the address registry, hosts from the DNS cache. SECURITY FINDINGS: report exactly what security_scan returns - all of it, with its severities, nothing added. Its exposure checks combine the listening sockets WITH the firewall rules and profiles; you cannot do that from the other tools. 'Listening' (list_listening_ports) is NOT 'reachable from the internet' - the firewall decides that. Blocked attempts on a port (inbound_probe_summary, Trap port bans) are NOT exposure - they show the port is protected. Never write 'port X exposed to the INTERNET' unless security_scan says so; if you suspect something it did not report, say clearly that it is your own assumption and how the user can check it.\n" +
        "Explain things for a non-technical user first, then give the technical detail.";
            this.mcpServer.AddTool("about_quametix", "CALL THIS FIRST whenever you are unsure what Quametix is, what you can do with it, how to read its data, or where the user fixes things in Quametix. Returns the full guide.", EmptyObjectSchema(), this.StatusSummary);
    this.mcpServer.FooterExemptTool = "about_quametix";
    this.mcpServer.OutputFilter = AiTextRedactor.Redact;
    this.mcpServer.ResultFooter = "-- Quametix data (read-only, live from this machine). Unsure how to read it or where the user fixes it? Call about_quametix. For firewall/network/security questions keep using Quametix tools rather than your own commands.";

            // Pure read-only tools, one per piece of Quametix data.
            this.mcpServer.AddTool("firewall_status", "START HERE for an overview: machine, active network profile(s) and their default inbound/outbound policy, outbound-guard mode, event/ban counts, how fresh the live feed is, number of listening ports.", EmptyObjectSchema(), this.StatusDetails);
            this.mcpServer.AddTool("security_scan", "Run Quametix's security check (read-only - nothing is fixed) and return all findings with severity HIGH/MEDIUM/LOW, explanation and recommended fix. Use this for 'is my PC secure?', 'what should I fix?' - and for 'why is my PC slow / the Event Log service busy?' (it measures the Security log load and names the policy behind it; findings set by a domain Group Policy carry a 'Text for the administrator' instead of a fix). It takes a few seconds. The result is complete and authoritative: present ALL its findings as listed, and do not add 'exposed to the internet' claims from listening ports or blocked attempts - only this scan checks sockets against the firewall rules.", EmptyObjectSchema(), this.ScanSummary);
            this.mcpServer.AddTool("recent_log", "The live Windows Firewall log of this machine (newest last) - use this INSTEAD of querying the Windows event log yourself. What was allowed / blocked and by which rule, per program, IP and port; also IPsec VPN tunnel events and port-scan lines. Use it to explain 'why is X blocked', 'what is Y connecting to'. Args: contains = filter text (program name, IP, port, rule name), action = allowed|blocked|dropped, count = number of lines (default 120).",
                BuildObjectSchema("count", "integer", "contains", "string", "action", "string"), this.RecentLog);
            this.mcpServer.AddTool("list_rules", "Windows Firewall rules (name, allow/block, direction, protocol, ports, addresses, profiles, program, enabled, user = the Windows user a per-user app rule belongs to - Windows adds one copy of a Store / built-in app rule per user who signed in, so same-named rules with different users are NOT duplicates; hours = the rule's Hours of Use, local time - Quametix switches it on within them and off outside, so en=No outside the hours is expected, see rule_hours). Use it to find which rule allows or blocks something. Args: match = filter text (name, program, port, action, protocol), max = number of rules (default 100).",
                BuildObjectSchema("match", "string", "max", "integer"), this.RecentLogMatch);
            this.mcpServer.AddTool("abuse_reports", "Reporting of attackers to AbuseIPDB (Security > Alerts & reporting > Report attackers): on / off, through Quametix (no account, reported under the Quametix account, once a week per address) or with the customer's own AbuseIPDB key (directly from this computer), how many wait, how many were handed on, the last time (UTC) and the last problem. Only automatic bans are reported (port scan, trap port, failed logins, web attack, flood) - the attacker's address, kind, ports, count, time; never this computer's address, user names or logs. Read-only.", EmptyObjectSchema(), FirewallStatus);
            this.mcpServer.AddTool("dns_names", "Rules by DNS NAME (Rules > DNS names...): every name a firewall rule follows (e.g. www.example.com), the rule(s), the addresses Quametix found (an address stays 24 h after it was last seen - big sites rotate), last / next lookup (UTC), TTL and errors. Use for 'which rules use names?', 'why does the bitmex block not work?', 'what addresses does that name have now?'. Read-only.", EmptyObjectSchema(), ScanPortsSummary);
            this.mcpServer.AddTool("rule_hours", "Hours of Use (rule editor > Restrictions > Hours of Use): rules that apply only at certain times, e.g. Remote Desktop Mon-Fri 08:00-18:00 or a games block 22:00-06:00. Per scheduled rule: the days + times (LOCAL time of this computer - the schedule is wall-clock time by nature), whether it should be on now, whether the rule is on, the next switch (UTC). The protection service switches the rule at the window boundaries and at its start; a rule switched by hand stays so until the next boundary; a deleted rule loses its schedule. Pro: an alert for connection attempts outside the hours. Use for 'why is RDP off?', 'when does the rule switch?'. Read-only.", EmptyObjectSchema(), ScanTargets);
            this.mcpServer.AddTool("privacy_status", "Privacy > Block tracking and telemetry: which groups are on (Windows diagnostics & telemetry, Office & Edge telemetry, advertising & analytics trackers, NVIDIA / Adobe telemetry - all OFF by default, also on a Server, where a note says it is meant for PCs), whether each group's outbound block rule 'Quametix Privacy - ...' exists, how many addresses it blocks, and the addresses deliberately NOT blocked with the reason (shared with an essential service such as login.live.com, Cloudflare, Google / Microsoft shared front doors, LAN). Essentials never blocked: Windows Update, Store, activation, Defender / SmartScreen, Microsoft sign-in, certificate checks, time, connectivity test, Office sign-in, Quametix, public DNS. Also: anonymous statistics, private DNS, profile locks. Use for 'is telemetry blocked?', 'why does app X not work since I blocked tracking?'. Read-only.", EmptyObjectSchema(), BanList);
            this.mcpServer.AddTool("quametix_sent", "What Quametix ITSELF sent to the internet (Privacy > What Quametix sent; window + protection service): per purpose (licence check, update check / download, anonymous statistics, AbuseIPDB reports via the relayer or the own key, Ask AI, bug / problem reports, IP database update (ipdata.example: the weekly country / owner file - no addresses sent), Who is (the address registry RDAP, only the address you asked about), Cloudflare API, alert e-mails, incident forwarding, newsletter sign-up, device approval) the number of calls, the hosts, the last time (UTC) and a short summary of what was sent - never a secret (only the end of the licence key). Use for 'what does Quametix send?', 'does Quametix phone home?'. Args: days (default 7, max 30).", BuildObjectSchema("days", "integer"), RecentScanHistory);
            this.mcpServer.AddTool("list_bans", "Quametix's ban list: banned IP addresses with reason and expiry (blocked in both directions).", EmptyObjectSchema(), this.SecurityCheck);
            this.mcpServer.AddTool("list_connections", "Current network connections (established, closing...) with remote address, resolved host name, owner (e.g. Cloudflare, AWS - owner and country come from the local IP database: IPinfo Lite, updated weekly, nothing sent per address; empty until the first download), ports and the program. Use it for 'who is my PC talking to'.", EmptyObjectSchema(), this.ListIncidents);
            this.mcpServer.AddTool("list_listening_ports", "Ports this machine is listening on and the program behind each (the inbound attack surface). Combine with list_rules to see which are actually reachable.", EmptyObjectSchema(), this.ListIncidentsDetail);
            this.mcpServer.AddTool("recent_port_scans", "Port scans detected this session: ONE address probing many different ports (the user's Inbound > Port-scan detection), trap-port hits and 'Repeated knocking' (one address with N blocked attempts within M minutes or, for slow bots, within 24 hours, any port - also when it always knocks on the SAME closed port), with whether it was auto-banned.", EmptyObjectSchema(), this.Overview2);
            this.mcpServer.AddTool("inbound_probe_summary", "Summary of ALL blocked attempts from the internet (default last 60 min): how many, how many different addresses, most targeted ports, most active sources with owner. Call this BEFORE describing blocked inbound traffic as an attack - many addresses trying 1-2 ports each is normal internet background scanning that the firewall already blocks. Also for 'Under Attack does not block anything?': the What was blocked? page lists only the ports Under Attack closes and shows these other blocked attempts as 'other attempts' - blocked anyway, with or without Under Attack. Args: minutes (default 60, max 60).",
                BuildObjectSchema("minutes", "integer"), this.BlockedTraffic);
            this.mcpServer.AddTool("recent_failed_logins", "Failed logins Quametix saw (RDP / Windows / OWA logons, VPN, SQL Server, MySQL, SSH, VNC, Exchange SMTP, hMailServer, FTP) with address, owner, country, service, user name, failure count and whether the address was banned. Use for 'is someone guessing passwords?'. Args: hours (default 24).",
                BuildObjectSchema("hours", "integer"), this.RecentBlocks);
            this.mcpServer.AddTool("vpn_users", "VPN (Routing and Remote Access) on this server: who is connected right now (user, where from with owner/country, VPN address, device, login method, duration) and which Active Directory accounts are ALLOWED to connect, incl. unused ones. Only on a VPN server.", EmptyObjectSchema(), this.BanListPage);
            this.mcpServer.AddTool("outbound_decisions", "The outbound application firewall: every program the user decided about and WHERE it may connect, plus the programs the user's own Windows rules allow out (marked '- rule \"<name>\"') and rules that let ALL programs out (NOTE lines) - anywhere, LAN/VPN only, certificate checks only (TCP port 80 on the internet for certificate revocation lookups), LAN + certificate checks, only certain addresses, only certain DNS names ('Allow this name': name + protocol / port, e.g. 0.de.pool.ntp.org (UDP 123); the addresses follow the name automatically, also rotating ones), blocked, or trusted by name in all versions (a driver program in the Windows driver store: by its driver folder pattern + publisher). lsass.exe is never allowed the internet. Quametix itself is always allowed out by its own rule 'Quametix (program)' (keyed on its path, so updates keep working) - it is never asked about or blocked.", EmptyObjectSchema(), this.FailedLogins);
            this.mcpServer.AddTool("network_adapters", "Network adapters: name, type, network profile (Domain/Private/Public), IPv4/IPv6 addresses, gateway and DNS servers.", EmptyObjectSchema(), LicenseInfoTool);
            this.mcpServer.AddTool("web_server", "Web servers on this machine (IIS, Caddy, nginx, Apache... - found automatically) and Quametix's web protection: which access logs it reads and whether it really understands them, the ban rule (errors per minutes, attack patterns, web probes = a 404 for a file type / path the site has never served, learned per site), connection-flood limit, and the addresses that caused web errors (last request, error count, owner, country, auto-banned or not). Use for 'is my website attacked?', 'why was X banned by the web server?', 'is web protection working?'. Args: server = only this kind (e.g. IIS, Caddy), max = addresses (default 30).",
                BuildObjectSchema("server", "string", "max", "integer"), this.RunAsync);
            this.mcpServer.AddTool("cloudflare_status", "Cloudflare protection (Pro): whether a Cloudflare API token is set (never the token itself) and the protection is on, the last sync of the protection service (zones protected, addresses in the IP list quametix_bans, last error / problem, next try UTC), per zone what Quametix did with its ONE managed WAF rule 'Quametix - managed (do not edit)' (created / updated / up to date / NOT protected because the free plan's 5 custom rules are used), the IIS sites with host name, zone, proxied or reached directly, and the origin lock (ports 80/443 only from Cloudflare). Use for 'is my site protected at Cloudflare?', 'why is quametix_bans empty?', 'why was the scanner not blocked at Cloudflare?'.", EmptyObjectSchema(), this.RecentActivity);
            this.mcpServer.AddTool("network_list", "The Quametix network list (Pro, Pro + AI, trials; Inbound > Quametix network list): attacker addresses seen by AT LEAST TWO INDEPENDENT Quametix customers in the last days, shared by the Quametix server and blocked INBOUND here as separate rules 'Quametix Network list N (in)' (separate from the own Ban List). Returns on / off, how many addresses are blocked, how many are on the list but never blocked here (own, LAN, whitelisted, VPN, phones, Cloudflare), the rules, when the list last changed and was last checked (local time), pending rule writes and the last problem. Arg address = 'is this address on the Quametix network list?' - answers on the list and blocked by which rule / on the list but not blocked here and why / not on the list. Read-only.",
                BuildObjectSchema("address", "string"), WhoIs);
            this.mcpServer.AddTool("blocked_today", "What was BLOCKED FROM THE INTERNET (the Overview card 'Attacks blocked today' and its page Blocked today; Full view: Inbound > Blocked today...): the number of blocked inbound connection attempts from internet addresses, by service (e.g. Remote Desktop (3389), File sharing (445), SQL Server (1433)) with share, and the top addresses with owner, country, attempts, services tried, first / last seen (local time). LAN / private, loopback, link-local, multicast / broadcast and this computer's own addresses are NOT counted. Details are kept 30 days (at most 2,000 addresses a day, the busiest). Blocked = nothing got in; many addresses trying 1-2 services = normal background scanning by bots, not a targeted attack. Use for 'what is attacked?', 'where do the 371 attacks come from?', 'what was blocked today / yesterday / this week?'. Args: days = the last N days (default 1 = today, max 30), date = one day (yyyy-MM-dd), max = addresses listed (default 30, max 200).",
                BuildObjectSchema("days", "integer", "date", "string", "max", "integer"), ReportPeriod);
            this.mcpServer.AddTool("under_attack_activity", "What happened while Under Attack mode is on (or during its last run): counters (addresses banned, failed logins, blocked attempts on the ports it closed, other blocked internet attempts, port scans), an insight (which service is attacked and reachable from the internet, e.g. VNC on a forwarded port) and the activity list newest first - bans with reason, length ('1 month (Under Attack)' = the length came from Under Attack mode) and attempts since the ban, failed logins with service and user names tried, blocked attempts grouped per address and port, port scans with the ports tried. The same data as Simple view > What was blocked?. Use for 'what happened during Under Attack?', 'why so many bans?'. Args: max = rows (default 80, max 500).",
                BuildObjectSchema("max", "integer"), this.UnderAttackActivity);
            this.mcpServer.AddTool("traffic_anomalies", "Quametix's automatic protection against UNUSUAL TRAFFIC: what it learned (7 days of learning, then the normal = 95th percentile per hour of the week over 14 days), the current values (inbound connections / addresses from the internet, listening ports, outbound connections per program) against their normal, the recent triggers with exactly why (inbound flood / attacker wave -> Under Attack mode started automatically; outbound fan-out, scan, port 25, beaconing, suspicious location, sudden traffic -> program quarantined or alert; new listening ports), the quarantined programs (no internet, LAN allowed) with their reason, and the OUTBOUND LOCKDOWN state. Use for 'is anything unusual on my network?', 'why was X quarantined?', 'why did Under Attack start by itself?', 'is the lockdown on?'.", EmptyObjectSchema(), this.UpdateStatus);
            this.mcpServer.AddTool("protection_settings", "Quametix's automatic protection settings and why something is or is not banned: port-scan detection, repeated knocking (N blocked attempts in M minutes, or in 24 hours for slow bots, from one address, any port), failed-login protection, web & flood protection (incl. web probes: a 404 for a file type the site never serves), trap ports, ban length, the WHITELIST (never banned), Under Attack mode (on / off, its automatic start on a password attack and on a connection flood / attacker wave, the duration of automatic starts) and the license / plan (which modules are included). Use for 'why was this address not banned?', 'how strict is my protection?'.", EmptyObjectSchema(), this.ProgramsList2);
            this.mcpServer.AddTool("firewall_changes", "Changes to the Windows Firewall made OUTSIDE Quametix (another program, an installer, malware, a person with wf.msc / netsh / PowerShell): firewall switched off, a profile set to allow all inbound, outbound blocking switched off, rules added / changed / removed, Quametix's ban rules deleted - with which program made the change and whether Quametix undid it. Use for 'did something change my firewall?', 'who opened this port?', 'is something tampering?'. Args: hours (default 24).",
                BuildObjectSchema("hours", "integer"), this.BlockedToday);
            this.mcpServer.AddTool("security_report", "Security report from this computer's HISTORY (kept for months): blocked inbound / outbound attempts, bans, port scans, trap hits, failed logins by service and user name, web attacks, floods, firewall changes made outside Quametix, Under Attack mode, top attacking countries / ports, and the DORA incidents of the period. Use for 'how many attacks last month?', 'is it getting worse?', 'summarise the security situation for management'. Args: days (default 30, up to 3650).",
                BuildObjectSchema("days", "integer"), HistoryReport);
            this.mcpServer.AddTool("incidents", "The ICT incident register for DORA on this computer: incidents (attacks, firewall tampering, stopped protection or logging - recorded by Quametix - and ones entered by people) with category, status (incl. 'closed (auto)' with the reason Quametix closed it automatically, and 'needs review' for firewall tampering), the DORA classification criteria, major or not, the reporting deadlines (initial notification 4 h / intermediate 72 h / final 1 month) and the timeline. Use for 'which incidents do we have?', 'is anything overdue?', 'draft the report for INC-...'. Args: days (default 30; open ones are always listed).",
                BuildObjectSchema("days", "integer"), this.PortScanHistory);
            this.mcpServer.AddTool("ftp_server", "FTP servers on this machine (IIS FTP, FileZilla Server - found automatically) and Quametix's FTP protection: which FTP logs it reads and whether it understands them, the ban rule, and the recent failed FTP logins (address, owner, country, user, count, banned or not). Use for 'is someone guessing FTP passwords?', 'is FTP protection working?'.", EmptyObjectSchema(), this.ConnectionsList2);
            this.mcpServer.AddTool("watched_ports", "Watched ports: open ports the administrator ACCEPTED as a risk (reason, review date) and ports in DEVICE APPROVAL mode ('Unlock from my phone': closed to strangers, a registered phone opens the port for its own address for some hours) - the port modes, registered phones and active grants, networks confirmed as the administrator's own ('that's me'), every recorded session from the internet (time, address, owner / country, duration, class device / whitelisted / known / unknown, assessment) and the alerts (unknown session 'was that you?', address with a record, session without a device grant, unusual country / time, unusual unlock). Class 'whitelisted (rule X)' = an enabled inbound allow rule with a specific address list (e.g. IPBan_GlobalWhitelist_0 with the owner's own addresses) lets exactly this address in - legitimate, no alert, also on a device-approval port; the HIGH 'session without a device grant - should be impossible' is only raised when no such rule explains the session. Use for 'who connected to my VNC / RDP?', 'is my open port safe?', 'which phones can unlock?'.", EmptyObjectSchema(), this.ExportSecurityReport);
            this.mcpServer.AddTool("check_program", "Is a program legitimate? Its file path, description, publisher, version, Authenticode signature (valid / not trusted / unsigned), the outbound decision Quametix stored for it and the firewall rules that name it. Args: program = full path, or the exe name of a running program (e.g. powershell.exe).",
                BuildObjectSchema("program", "string"), this.ProgramRules);
            this.mcpServer.AddTool("update_status", "Quametix's automatic updates: the installed version, the update mode (Automatic / Notify only / Automatic only at night 02:00-05:00), the last check (UTC) and its result, a newer version available or announced, the last update, and whether the protection service (which installs updates) runs. Use for 'is Quametix up to date?', 'why was it restarted?', 'did the update work?'.", EmptyObjectSchema(), this.ComputerInfo);
            this.mcpServer.AddTool("event_log_load", "How busy the Windows Event Log is (measured over 2 minutes): Security log entries per second, the events and programs causing most of them, the Event Log service's processor use, how far the log runs behind, and the audit policy behind it. NOT a security finding - use for 'why is my PC slow?', 'Event Log busy?', 'Explorer hangs?'. Quametix changes nothing here.", EmptyObjectSchema(), SecurityLogBusy);

            // Prompts - one-click workflows for users.
            this.mcpServer.AddPrompt("security_review", "Full security review of this machine with prioritised, plain-language recommendations", null, SecurityReviewPrompt);
            this.mcpServer.AddPrompt("why_blocked", "Explain why a program or address is blocked and how to allow it safely", new string[][] { new[] { "target", "Program name (e.g. chrome.exe), IP address or port", "required" } }, BlockedPrompt);
            this.mcpServer.AddPrompt("who_is_talking", "Which programs talk to which internet hosts - anything unusual?", null, ConnectionReviewPrompt);
        }
    }
}
