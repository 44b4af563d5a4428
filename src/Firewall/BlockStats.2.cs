/*
 * Exercises the blocked-attempt statistics end to end and returns the number of failed checks,
 * writing a PASS/FAIL transcript to a text file in the temp folder. It first swaps in a fixed
 * own-address test and forces recording, so the counting rules and the public entry can be probed
 * with fixed addresses. It then points the history store at a throwaway database in a fresh temp
 * folder and drives AddToBatch, HistoryStore.FlushPending and GetSummary through merging, caps,
 * pruning and reporting. Last it checks that the main form's page, card and banner mappings all
 * land on sidebar sections. The overrides are reset in a finally block, and the connection is
 * closed before the folder is deleted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Firewall
{
    // Self-test of the blocked-attempt statistics: the counted scope, the batch, the tables (on a temporary
    // database) and the page mapping of the GUI.
    internal static partial class BlockStats
    {
        internal static int RunSelfTest()
        {
            // Collects one line per check; it is only written to disk at the end, never shown.
            StringBuilder output = new StringBuilder();
            int failures = 0;
            // Every assertion goes through this lambda, which raises failures on a false result
            // and logs the text with a PASS or FAIL prefix; RunSelfTest returns this count, so 0
            // means every check passed.
            Action<bool, string> check = (passed, text) =>
            {
                if (!passed)
                    failures++;
                output.AppendLine((passed ? "PASS  " : "FAIL  ") + text);
            };
            // A fresh folder per run: eight hex characters of a new GUID keep repeated runs from
            // sharing a database file.
            string tempDir = Path.Combine(Path.GetTempPath(), "quametix-selftest-blocked-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                // 1. The counted scope. Each assertion names the rule it proves.

                ExcludedAddressTest = IsTestOwnAddress;                            // the computer's own addresses in this test
                // Protocol and port are fixed to TCP 3389 inside EvaluateTestEvent, so only
                // source, destination, action and direction vary between checks.
                Func<string, string, string, string, bool> counts = EvaluateTestEvent;   // (source, destination, action, direction)
                // INTERNET source inbound counts - blocked or dropped, IPv4 or IPv6, ::ffff: form too
                check(counts("185.220.101.5", "203.0.113.77", "Blocked", "Inbound"), "internet address (185.220.101.5) blocked inbound: counted");
                // Dropped counts like Blocked because IsCountedInboundBlock rejects only the
                // action Allowed.
                check(counts("2a01:4f8:1:2::5", "2001:db8:77::1", "Dropped", "Inbound"), "internet IPv6 address dropped inbound: counted");
                // The ::ffff: form must be treated as the IPv4 internet address it carries, so it
                // counts like the plain form.
                check(counts("::ffff:185.220.101.5", "203.0.113.77", "Blocked", "Inbound"), "IPv4-mapped internet address: counted");
                // local network / loopback / link-local / broadcast / multicast (SSDP, mDNS) / the computer's own
                // address - not 'other computers knocking' - and never an allowed or outbound connection
                string[] notCounted = { "192.168.1.20", "10.0.0.5", "172.16.3.4", "100.64.1.1", "169.254.7.7",
                                        "127.0.0.1", "::1", "fe80::1%12", "fd00::5",
                                        "224.0.0.251", "239.255.255.250", "255.255.255.255", "0.0.0.0",
                                        "ff02::fb", "::ffff:192.168.1.9" };
                // Every source is checked against the same private destination; any that counts
                // fails its own line, which names the address.
                foreach (string source in notCounted)
                    check(!counts(source, "192.168.1.10", "Blocked", "Inbound"), "LAN / loopback / link-local / multicast / broadcast source " + source + ": NOT counted");
                check(!counts("203.0.113.77", "203.0.113.77", "Blocked", "Inbound"), "this computer's own address as source: NOT counted");
                check(!counts("2001:db8:77::1", "2001:db8:77::1", "Blocked", "Inbound"), "this computer's own IPv6 address as source: NOT counted");
                // The source is an internet address here, so only the destination test can reject
                // these: first byte 239 is at least 224, and ff02::1 is IPv6 multicast.
                check(!counts("185.220.101.5", "239.255.255.250", "Blocked", "Inbound") && !counts("185.220.101.5", "ff02::1", "Blocked", "Inbound"), "internet source to a multicast address (SSDP / mDNS): NOT counted");
                check(!counts("185.220.101.5", "203.0.113.77", "Allowed", "Inbound"), "allowed inbound: NOT counted");
                check(!counts("185.220.101.5", "203.0.113.77", "Blocked", "Outbound"), "blocked outbound: NOT counted");
                // IsInternetAddress rejects an empty source and the '-' placeholder before any
                // parsing.
                check(!counts("-", "203.0.113.77", "Blocked", "Inbound") && !counts("", "203.0.113.77", "Blocked", "Inbound"), "no source address: NOT counted");
                // A non-null Kind alone must exclude the event, even though it is an internet
                // source blocked inbound.
                WinFwView.FwEvent ipsecEvent = new WinFwView.FwEvent();
                ipsecEvent.SrcIp = "185.220.101.5"; ipsecEvent.DstIp = "203.0.113.77"; ipsecEvent.Action = "Blocked"; ipsecEvent.Direction = "Inbound"; ipsecEvent.Kind = "ipsec";
                check(!IsCountedInboundBlock(ipsecEvent), "IPsec events: NOT counted");

                // Count via the public entry: the network device must not move the pending counter, the bot moves it once.
                long pendingBefore = App.Controls.BanStatistics.InboundPending;
                // Without this the bot event would move only the pending counter and reach the
                // batch only if this process is the history writer.
                ForceRecording = true;
                WinFwView.FwEvent lanEvent = new WinFwView.FwEvent();
                lanEvent.SrcIp = "192.168.1.20"; lanEvent.DstIp = "192.168.1.10"; lanEvent.Action = "Blocked"; lanEvent.Direction = "Inbound"; lanEvent.Protocol = "UDP"; lanEvent.DstPort = 1900;
                RecordIfCounted(lanEvent);                                        // a network device: must NOT move the pending counter
                WinFwView.FwEvent botEvent = new WinFwView.FwEvent();
                botEvent.SrcIp = "185.220.101.5"; botEvent.DstIp = "203.0.113.77"; botEvent.Action = "Blocked"; botEvent.Direction = "Inbound"; botEvent.Protocol = "TCP"; botEvent.DstPort = 3389;
                RecordIfCounted(botEvent);                                        // a bot: counts exactly once
                // Measured as a difference so earlier counts don't matter: 1 means RecordInbound
                // ran for the bot and not for the LAN device.
                check(App.Controls.BanStatistics.InboundPending - pendingBefore == 1, "anonymous statistics count exactly what the page counts (1 of 2, got " + (App.Controls.BanStatistics.InboundPending - pendingBefore) + ")");
                // Discards the bot's batch entry so it cannot leak into the database totals
                // checked below, which would turn 79 into 80.
                lock (BatchLock) { pending = new PendingBatch(); }

                // per-service wordings
                check(DescribeService("TCP", 3389) == "Remote Desktop (3389)" && DescribeService("TCP", 445) == "File sharing (445)" && DescribeService("TCP", 1433) == "SQL Server (1433)",
                   "service names: Remote Desktop (3389), File sharing (445), SQL Server (1433)");
                // 47123 has no entry in ServiceNames, so the expected 'Port' / 'UDP port' wording
                // assumes PortLabel yields no name for it.
                check(DescribeService("UDP", 161) == "SNMP (UDP 161)" && DescribeService("TCP", 47123) == "Port 47123" && DescribeService("UDP", 47123) == "UDP port 47123" && DescribeService("ICMP", 0) == "Ping (ICMP)",
                   "service names: SNMP (UDP 161), Port 47123, UDP port 47123, Ping (ICMP)");

                // 2. SQLite part - a temporary database is swapped in (the real events.db is never touched by the test).
                Directory.CreateDirectory(tempDir);
                string dbFile = Path.Combine(tempDir, "events.db");
                // Without the native library or an accepted path, the database part is logged as
                // one failure and skipped, while the GUI checks still run.
                if (!HistoryStore.Available)
                    check(false, "sqlite3.dll found (" + HistoryStore.NativePath + ")");
                else if (!HistoryStore.SetDatabasePath(dbFile))
                    check(false, "temporary database accepted instead of the live one");
                else
                {
                    DateTime now = DateTime.UtcNow;
                    string today = WebFilter.DateTimeConvert.FormatDate(now);
                    // With the last take set to now, the call at now + 25 s falls inside the 30 s
                    // window, so TakeBatchIfDue must return null although the batch is full.
                    lock (BatchLock) { lastTaken = now; }    // the flush interval starts now
                    // a bot port storm: 50 hits on RDP and 7 on SMB from one address, 20 on SQL Server from another, one SNMP, one ICMP
                    for (int i = 0; i < 50; i++) AddToBatch("185.220.101.5", "TCP", 3389, now.AddSeconds(-i));
                    // RDP stamps run from now back to now - 49 s; the SMB hits are older, now -
                    // 100 s to now - 106 s, which later sets this address's first-seen time.
                    for (int i = 0; i < 7; i++) AddToBatch("185.220.101.5", "TCP", 445, now.AddSeconds(-100 - i));
                    for (int i = 0; i < 20; i++) AddToBatch("45.143.200.9", "TCP", 1433, now.AddSeconds(-i));
                    AddToBatch("2a01:4f8:1:2::5", "UDP", 161, now);
                    AddToBatch("80.82.77.33", "ICMP", 0, now);
                    check(TakeBatchIfDue(now.AddSeconds(25), false) == null, "a batch is not taken before " + FlushIntervalSeconds + " s - no database write per packet (forced: when the service stops)");
                    // The checks below read only what this flush puts into the temporary database.
                    HistoryStore.FlushPending(true);

                    PeriodSummary summary = GetSummary(DateTime.Today, DateTime.Today);
                    // 79 = 50 RDP + 7 SMB + 20 SQL Server + 1 SNMP + 1 ICMP.
                    check(summary.TotalBlocked == 79, "total today = 79 attempts (got " + summary.TotalBlocked + ")");
                    // Five distinct port keys, summed and sorted by SUM(n) descending, so RDP's 50
                    // leads.
                    check(summary.ServiceBreakdown.Count == 5 && summary.ServiceBreakdown[0].Text == "Remote Desktop (3389)" && summary.ServiceBreakdown[0].Total == 50,
                       "by service: Remote Desktop (3389) first with 50 (got " + (summary.ServiceBreakdown.Count > 0 ? summary.ServiceBreakdown[0].Text + " " + summary.ServiceBreakdown[0].Total : "none") + ")");
                    AddressSummary top = summary.TopAddresses.FirstOrDefault();
                    // 57 = 50 + 7 for the one address that tried two services; the other three
                    // addresses make four in all.
                    check(summary.TopAddresses.Count == 4 && top != null && top.Address == "185.220.101.5" && top.TotalHits == 57, "top address 185.220.101.5 with 57 attempts, 4 addresses (got " + summary.TopAddresses.Count + ")");
                    check(top != null && top.PortCounts.Count == 2 && top.PortCounts[0].Key == "TCP:3389" && top.PortCounts[0].Value == 50 && top.PortCounts[1].Value == 7, "its ports: 3389 x50, 445 x7");
                    // Last seen comes from the i = 0 RDP hit at now, and first seen from the i = 6
                    // SMB hit at now - 106 s; two seconds of slack allow for stamps stored to
                    // whole seconds.
                    check(top != null && top.FirstSeen <= top.LastSeen && Math.Abs((top.LastSeen - now).TotalSeconds) < 2 && Math.Abs((top.FirstSeen - now.AddSeconds(-106)).TotalSeconds) < 2, "first / last seen kept (UTC)");

                    // 3. Day total merging: a second batch later the same day adds to the same rows.
                    for (int i = 0; i < 3; i++) AddToBatch("185.220.101.5", "TCP", 22, now.AddSeconds(5));
                    // The second flush finds today's rows already present and adds to them rather
                    // than inserting new ones.
                    HistoryStore.FlushPending(true);
                    summary = GetSummary(DateTime.Today, DateTime.Today);
                    top = summary.TopAddresses.FirstOrDefault();
                    // 82 = 79 + 3 SSH hits and 60 = 57 + 3; TCP:22 joins the earlier ports in the
                    // merged ports text.
                    check(summary.TotalBlocked == 82 && top != null && top.TotalHits == 60 && top.PortCounts.Any(pair => pair.Key == "TCP:22" && pair.Value == 3),
                       "a second batch adds to the same address / port rows (total 82, address 60)");
                    // Reads the raw counters row to show that the day total written by FlushBatch
                    // is the same number GetSummary reports.
                    check(HistoryStore.ToLong(HistoryStore.Query("SELECT n FROM counters WHERE day=? AND name='inbound_blocked'", today).Select(r => r["n"]).FirstOrDefault()) == 82, "the Overview counter inbound_blocked = the same 82");
                    string topService = GetTopServiceOfDay(DateTime.Today, out long topCount);
                    check(topService == "Remote Desktop (3389)" && topCount == 50, "the card's top service: Remote Desktop (3389)");

                    // 4. CAP: more than MaxAddressesPerDay addresses and MaxPortsPerDay ports on a day - the daily totals
                    //    still count everyone, the details keep the busiest.
                    for (int i = 0; i < 2500; i++)
                    {
                        string address = "198.18." + (i / 250) + "." + ((i % 250) + 1);
                        int hits = i < 100 ? 30 : 1;                 // the first 100 have 30 each = 3000, the rest 1
                        for (int hit = 0; hit < hits; hit++)
                            AddToBatch(address, "TCP", 23, now);
                    }
                    for (int i = 0; i < 1200; i++)
                        AddToBatch("45.143.200.9", "TCP", 20000 + i, now);   // a port storm beyond the per-day port cap
                    // After this flush the day holds 2504 address rows (4 earlier + 2500) and 1207
                    // port rows (6 earlier + Telnet + 1200), so TrimDay removes 504 and 207
                    // least-hit rows.
                    HistoryStore.FlushPending(true);
                    long addressRows = HistoryStore.ToLong(HistoryStore.Query("SELECT COUNT(*) AS n FROM blocked_ips WHERE day=?", today).Select(r => r["n"]).FirstOrDefault());
                    long busyRows = HistoryStore.ToLong(HistoryStore.Query("SELECT COUNT(*) AS n FROM blocked_ips WHERE day=? AND n>=30", today).Select(r => r["n"]).FirstOrDefault());
                    check(addressRows == MaxAddressesPerDay, "addresses per day capped at " + MaxAddressesPerDay + " (got " + addressRows + ")");
                    check(busyRows >= 102, "the busiest addresses are kept (all 100 with 30 attempts + the earlier ones; got " + busyRows + ")");
                    long portRows = HistoryStore.ToLong(HistoryStore.Query("SELECT COUNT(*) AS n FROM blocked_ports WHERE day=?", today).Select(r => r["n"]).FirstOrDefault());
                    check(portRows == MaxPortsPerDay, "ports per day capped at " + MaxPortsPerDay + " (got " + portRows + ")");
                    summary = GetSummary(DateTime.Today, DateTime.Today);
                    // 6682 = 82 earlier + 3000 (100 × 30) + 2400 (2400 × 1) + 1200 port-storm
                    // hits; the counters row is never trimmed.
                    check(summary.TotalBlocked == 6682, "the total still counts every attempt (got " + summary.TotalBlocked + ")");
                    // Telnet's 5400 hits now outrank every other port, and a day holding 2000
                    // address rows sets HasCappedDay.
                    check(summary.HasCappedDay && summary.ServiceBreakdown[0].Text == "Telnet (23)", "capped day is marked; Telnet (23) is now the top service");
                    // TrimDay deletes least-hit rows first, and 3389's 50 hits sit above the
                    // single-hit rows it removes.
                    check(summary.ServiceBreakdown.Any(service => service.Text == "Remote Desktop (3389)" && service.Total == 50), "a busy port survives the port cap");
                    // the in-memory batch has its own address cap
                    int savedCap = MaxBatchAddresses; MaxBatchAddresses = 10;
                    for (int i = 0; i < 30; i++) AddToBatch("198.51.100." + (i + 1), "TCP", 8080, now);   // every one a different documentation address (RFC 5737)
                    PendingBatch batch; lock (BatchLock) { batch = pending; }
                    // MaxBatchAddresses is a static field, so it is lowered only for this block;
                    // the expected 10 and 30 assume the batch is empty after the flush above, so
                    // the first ten addresses get entries and the other twenty only raise the day
                    // total.
                    check(batch.AddressesByDay[today].Count == 10 && batch.TotalsByDay[today] == 30, "the batch in memory holds at most " + MaxBatchAddresses + " addresses, the total counts all 30");
                    // The cap is restored before the flush, so the ten kept addresses are written
                    // to today's rows like any other batch.
                    MaxBatchAddresses = savedCap; HistoryStore.FlushPending(true);

                    // 5. Pruning: details older than RetentionDays days go, the last RetentionDays days survive, as does today.
                    using (WebFilter.SqliteDatabase db = new WebFilter.SqliteDatabase(dbFile))
                    {
                        // Day -31 falls before the cutoff of today - 30 and day -29 after it; each
                        // gets one row in both detail tables.
                        string oldDay = FormatDay(DateTime.Today.AddDays(-31)), recentDay = FormatDay(DateTime.Today.AddDays(-29));
                        foreach (string day in new[] { oldDay, recentDay })
                        {
                            db.Execute("INSERT INTO blocked_ports(day, proto, port, n) VALUES(?,'TCP',3389,5)", day);
                            db.Execute("INSERT INTO blocked_ips(day, ip, n, first, last, ports) VALUES(?,'185.220.101.5',5,'','','TCP:3389=5')", day);
                        }
                        // Called directly with today so the cutoff is known; it deletes by string
                        // comparison of yyyy-MM-dd keys.
                        PruneOldRows(db, DateTime.Today);
                        check(HistoryStore.ToLong(db.QueryScalar("SELECT COUNT(*) FROM blocked_ports WHERE day=?", oldDay)) == 0 && HistoryStore.ToLong(db.QueryScalar("SELECT COUNT(*) FROM blocked_ips WHERE day=?", oldDay)) == 0, "prune: details older than " + RetentionDays + " days removed");
                        check(HistoryStore.ToLong(db.QueryScalar("SELECT COUNT(*) FROM blocked_ports WHERE day=?", recentDay)) == 1 && HistoryStore.ToLong(db.QueryScalar("SELECT COUNT(*) FROM blocked_ips WHERE day=?", recentDay)) == 1, "prune: details of the last " + RetentionDays + " days kept");
                        check(HistoryStore.ToLong(db.QueryScalar("SELECT COUNT(*) FROM blocked_ports WHERE day=?", today)) > 0, "prune: today kept");
                    }

                    // 6. Periods: 7 days = the same rows added up; the AI text names the services, the addresses and what isn't counted
                    PeriodSummary week = GetSummary(DateTime.Today.AddDays(-6), DateTime.Today);
                    // OneDay is false for a seven-day span, and the week's total includes today's,
                    // so it can't be smaller.
                    check(!week.OneDay && week.TotalBlocked >= summary.TotalBlocked, "7 days: a period over several days adds them up");
                    // Five addresses and no owner lookup, so Whois is not called.
                    string report = BuildReport(GetSummary(DateTime.Today, DateTime.Today), 5, false);
                    check(report.Contains("Remote Desktop (3389)") && report.Contains("185.220.101.5") && report.Contains("NOT counted"), "the AI text names services, addresses and what is not counted");
                }

                // 7. GUI part (in-process, no window shown): the sidebar, the Overview cards and the banners must keep
                //    pointing at the right pages - a renamed or removed nav entry must fail the self-test.
                Dictionary<string, string> pages = new Dictionary<string, string>
                {
                    { "Overview", "overview" }, { "Blocked", "attacks" }, { "Scans", "attacks" }, { "Bans", "attacks" },
                    { "UaBlocked", "attacks" }, { "Web", "attacks" }, { "Logins", "logins" }, { "Vpn", "logins" },
                    { "Programs", "programs" }, { "Conns", "programs" }, { "Check", "check" }, { "Watched", "check" },
                    { "FwChanges", "check" }, { "Ports", "check" }, { "Rules", "check" }, { "Config", "check" },
                    { "Incidents", "incidents" }, { "Reports", "reports" }, { "Log", "log" }
                };
                // Each section id the main form exposes must appear in the expected map, so a new
                // sidebar entry without a mapping fails here.
                foreach (string sectionId in WinFwView.MainForm.SectionIds)
                    check(pages.ContainsKey(sectionId), "page " + sectionId + " has an expected sidebar item");
                // Each page must map to its expected section; a renamed entry changes the result
                // and fails its line.
                foreach (KeyValuePair<string, string> page in pages)
                    check(WinFwView.MainForm.MapPageToSection(page.Key) == page.Value, "page " + page.Key + " highlights '" + page.Value + "' (got '" + WinFwView.MainForm.MapPageToSection(page.Key) + "')");
                foreach (KeyValuePair<string, string> page in pages)
                    check(WinFwView.MainForm.SectionUrlKeys.Contains(WinFwView.MainForm.MapPageToSection(page.Key)), "page " + page.Key + ": '" + WinFwView.MainForm.MapPageToSection(page.Key) + "' is a sidebar item");
                // Pins the fallback: a name MapPageToSection does not know must still highlight a
                // section.
                check(WinFwView.MainForm.MapPageToSection("something new") == "overview", "an unknown page falls back to Overview, never none");
                Dictionary<string, string> cards = new Dictionary<string, string>
                {
                    { "attacks", "attacks" }, { "bans", "attacks" }, { "logins", "logins" }, { "programs", "programs" }, { "traffic", "programs" },
                    { "quarantine", "programs" }, { "lockdown", "programs" }, { "check", "check" }, { "firewall", "check" }, { "web", "attacks" },
                    { "incidents", "incidents" }, { "report", "reports" }
                };
                foreach (KeyValuePair<string, string> card in cards)               // each Overview card's Review button
                {
                    // A card with an AdviceByCode entry navigates to that page, whose section is
                    // then looked up; a card without one is checked through ColorNames by its own
                    // key, and '(none)' marks a card found in neither.
                    WinFwView.MainForm.AdviceByCode.TryGetValue(card.Key, out string targetPage);
                    string highlighted = targetPage != null ? WinFwView.MainForm.MapPageToSection(targetPage) : (WinFwView.MainForm.ColorNames.ContainsKey(card.Key) ? WinFwView.MainForm.ColorNames[card.Key] : "(none)");
                    check(highlighted == card.Value, "Overview card '" + card.Key + "' -> " + (targetPage ?? "dialog") + " highlights '" + card.Value + "' (got '" + highlighted + "')");
                }
                // The attacks card must land on the Blocked page itself, not just on the attacks
                // section.
                check(WinFwView.MainForm.AdviceByCode["attacks"] == "Blocked", "the attacks card (and its Review) opens Blocked today");
                // Each banner's target section must be one of SectionUrlKeys.
                foreach (KeyValuePair<string, string> banner in WinFwView.MainForm.AlertTargetSections)
                    check(WinFwView.MainForm.SectionUrlKeys.Contains(banner.Value), "banner target '" + banner.Key + "' highlights a sidebar item ('" + banner.Value + "')");
            }
            catch (Exception ex)
            {
                // An exception anywhere above ends the remaining checks and counts as one failure,
                // logged with the full exception text.
                check(false, "exception: " + ex);
            }
            finally
            {
                // Reset in finally so later counting uses the normal own-address test and records
                // details only where this process is the writer.
                ExcludedAddressTest = null;
                ForceRecording = false;
            }
            // Closed before the folder is deleted, since an open database file can keep
            // Directory.Delete from removing it on Windows.
            HistoryStore.CloseConnection();

            output.AppendLine("RESULT: " + failures + " failed. Only a temporary database was used (" + tempDir + ", removed).");
            // A failed delete leaves the folder behind and does not change the result.
            try { Directory.Delete(tempDir, true); } catch { }
            // A fixed file name, so each run overwrites the previous transcript; write errors are
            // ignored.
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-blocked.txt"), output.ToString()); } catch { }
            return failures;
        }

        // The test's stand-ins for this computer's own addresses.
        private static bool IsTestOwnAddress(string address)
        {
            // Compared as plain strings against the canonical form that IsInternetAddress passes
            // in.
            return address == "203.0.113.77" || address == "2001:db8:77::1";
        }

        private static bool EvaluateTestEvent(string source, string destination, string action, string direction)
        {
            // A minimal TCP 3389 event with Kind and RawLine left null, so only the four varied
            // fields decide the outcome.
            WinFwView.FwEvent fwEvent = new WinFwView.FwEvent();
            fwEvent.SrcIp = source;
            fwEvent.DstIp = destination;
            fwEvent.Action = action;
            fwEvent.Direction = direction;
            fwEvent.Protocol = "TCP";
            fwEvent.DstPort = 3389;
            return IsCountedInboundBlock(fwEvent);
        }
    }
}
