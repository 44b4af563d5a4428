/*
 * Reports audit categories found switched off and decides whether a Group Policy or some other
 * account did it. ReportAuditPolicyChange asks FindPolicyChanger for the account on the newest
 * event 4719 in the Security log, and asks LastMachinePolicyRefresh for the last machine policy
 * refresh read from the registry. Both searches start two minutes before the time set by
 * MarkRefreshTime, so callers should call MarkRefreshTime whenever they write the policy.
 * Switch-offs not made by Group Policy raise an alert every time. Group Policy switch-offs are
 * counted in a shared 24-hour list under a lock, and a second one within 24 hours raises one
 * detailed alert and mutes that category set for 7 days.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;
using System.Security.Cryptography;
using System.Diagnostics.Eventing.Reader;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Firewall {
    static class AuditPolicyMonitor {
        // Times within the last 24 h at which a Group Policy switched the audit policy off.
        private static readonly List<DateTime> switchOffTimes = new List<DateTime>();
        /// <summary>
        /// The mute holds only while the joined category string matches exactly, order included, so
        /// a different set alerts again; both mute fields are used only while the lock on
        /// switchOffTimes is held.
        /// </summary>
        private static DateTime mailMutedUntil = DateTime.MinValue;
        private static string mailMutedCategories = "";
        // When the audit policy was last written; the search for who switched it off starts here.
        private static DateTime lastRefreshTime = DateTime.UtcNow;
        public static void MarkRefreshTime() {
            lastRefreshTime = DateTime.UtcNow;
        }
        /// <summary>
        /// switchedOff is joined into the alert text; stillOff may be null or empty, which reads as
        /// "switched on again".
        /// </summary>
        public static void ReportAuditPolicyChange(List<string> switchedOff, List<string> stillOff, Action<string> log) {
            DateTime since = lastRefreshTime.AddMinutes(-2); // the policy write and event 4719 can be a few seconds apart
            string changer = FindPolicyChanger(since);
            DateTime policyRefresh = LastMachinePolicyRefresh();
            // For example, with since at 10:00, a changer of null and a policy refresh at 10:05
            // counts as Group Policy, but a changer of "DOM\admin" does not, even if a refresh
            // happened.
            bool byGroupPolicy = changer == "SYSTEM" || (changer == null && policyRefresh > since);
            string categories = string.Join(", ", switchedOff.ToArray());
            string cause = byGroupPolicy
                ? "by Group Policy" + (policyRefresh > since ? " (refreshed " + policyRefresh.ToLocalTime().ToString("HH:mm") + ")" : "")
                : (changer != null ? "by the account " + changer : "by an unknown process (Windows did not record who)");
            string state = stillOff != null && stillOff.Count > 0
                ? " - STILL OFF: " + string.Join(", ", stillOff.ToArray()) + " (enforced by a group policy - change it there)"
                : " - switched on again";

            log("audit policy: " + categories + " had been switched off " + cause + state);

            // Switch-offs not made by Group Policy are never counted or muted.
            if (!byGroupPolicy) {
                AlertService.Raise("audit", "Audit policy had been switched off " + cause + ": " + categories + state, null);
                return;
            }
            bool lockTaken = false;
            try {
                // The lock makes adding, pruning, checking and setting the mute one step for
                // concurrent callers.
                Monitor.Enter(switchOffTimes, ref lockTaken);
                switchOffTimes.Add(DateTime.UtcNow);
                // Pruning runs after the add, so the count includes this report, and muted reports
                // are still recorded.
                switchOffTimes.RemoveAll(IsOlderThanOneDay);
                if (DateTime.UtcNow < mailMutedUntil && mailMutedCategories == categories)
                    return;
                // The first Group Policy switch-off within 24 hours gives a count of 1 and a plain
                // alert; a second gives 2, the detailed alert and the 7-day mute.
                if (switchOffTimes.Count >= 2) {
                    mailMutedUntil = DateTime.UtcNow.AddDays(7);
                    mailMutedCategories = categories;
                    AlertService.Raise("audit", "A Group Policy keeps switching the audit policy off (" + switchOffTimes.Count +
                        " times in 24 h): " + categories + state,
                        new Dictionary<string,string> {
                            { "What happens", "Each time the domain's group policy refreshes (about every 90 minutes and at restart) it switches these audit categories off; Quametix switches them on again within 15 minutes. In between, failed logins of these kinds are not recorded." },
                            { "Fix (on the domain controller)", "Run 'gpresult /h gp.html' on this computer to see which GPO sets the audit policy. In that GPO (Computer Configuration > Policies > Windows Settings > Security Settings > Advanced Audit Policy Configuration) set these categories to at least 'Failure' (Logon: 'Success and Failure'), or remove the audit settings from the GPO." },
                            { "Further mails", "None for the next 7 days for the same categories - Quametix keeps switching them on and logs every time." } });
                } else {
                    AlertService.Raise("audit", "Audit policy had been switched off " + cause + ": " + categories + state, null);
                }
            } finally {
                if (lockTaken) Monitor.Exit(switchOffTimes);
            }
        }
        // Account of the most recent audit policy change (event 4719) since the given time;
        // "SYSTEM" for the service accounts S-1-5-18/19/20 and computer accounts, null if none.
        private static string FindPolicyChanger(DateTime since) {
            try {
                // The window is at least one minute; a since five minutes ago gives 300000 ms for
                // the XPath timediff filter.
                long windowMs = (long)Math.Max(60000, (DateTime.UtcNow - since).TotalMilliseconds);
                EventLogQuery query = new EventLogQuery("Security", PathType.LogName,
                    "*[System[(EventID=4719) and TimeCreated[timediff(@SystemTime) <= " + windowMs + "]]]");
                query.ReverseDirection = true; // most recent entry first
                // Only the first record is read, which is the newest because of ReverseDirection.
                using (EventLogReader reader = new EventLogReader(query)) using (EventRecord record = reader.ReadEvent()) {
                    // With fewer than three properties the names cannot be read, so the changer is
                    // unknown.
                    if (record == null || record.Properties.Count < 3)
                        return null;
                    // The well-known SIDs LocalSystem, LocalService and NetworkService count as
                    // Group Policy.
                    SecurityIdentifier sid = record.Properties[0].Value as SecurityIdentifier;
                    if (sid != null && (sid.Value == "S-1-5-18" || sid.Value == "S-1-5-19" || sid.Value == "S-1-5-20"))
                        return "SYSTEM";
                    string domain = Convert.ToString(record.Properties[2].Value); // SubjectDomainName
                    string user = Convert.ToString(record.Properties[1].Value); // SubjectUserName
                    // Names ending in "$" are computer accounts.
                    if (user.EndsWith("$"))
                        return "SYSTEM";
                    // An empty domain gives the user name alone.
                    return (domain.Length > 0 ? domain + "\\" : "") + user;
                }
            } catch { return null; }
        }
        // When the Group Policy engine last finished applying the machine policy
        // (EndTimeHi/Lo of the extension list); (0,0) = never.
        private static DateTime LastMachinePolicyRefresh() {
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\State\Machine\Extension-List\{00000000-0000-0000-0000-000000000000}"))
                {
                    if (key == null)
                        return DateTime.MinValue;
                    // Masking to 32 bits keeps a DWORD that converts as negative from spreading
                    // sign bits into the combined value.
                    long high = Convert.ToInt64(key.GetValue("EndTimeHi", 0)) & 0xFFFFFFFFL;
                    long low = Convert.ToInt64(key.GetValue("EndTimeLo", 0)) & 0xFFFFFFFFL;
                    // For example, a high of 1 and a low of 0 give 4294967296.
                    long fileTime = (high << 32) | low;
                    // MinValue is never later than since, so a missing or zero time never counts
                    // as a refresh.
                    return fileTime > 0 ? DateTime.FromFileTimeUtc(fileTime) : DateTime.MinValue;
                }
            } catch { return DateTime.MinValue; }
        }
        /// <summary>
        /// The cutoff is taken from the current time on each call.
        /// </summary>
        private static bool IsOlderThanOneDay(DateTime time) {
            return time < DateTime.UtcNow.AddHours(-24);
        }
    }
}
