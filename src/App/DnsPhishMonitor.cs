/*
 * Watches the Windows DNS client operational log for completed name lookups and turns suspicious
 * or strictly blocked names into reports. StartMonitoring loads the saved report history, switches
 * the log on if needed and subscribes an EventLogWatcher to event 3008. Each record goes through
 * HandleRecord, which drops failed or repeated lookups before it scores the name. ReportSite then
 * logs the message, writes to HistoryStore and raises an alert for warnings. It also appends to an
 * in-memory history capped at 200 entries, saves that history as JSON and forwards a notice line
 * to any Line subscribers. The lastSeen and history collections are shared between watcher
 * callbacks, and each is guarded by its own lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using App.Controls;
using Firewall;
using WinFwView;

namespace App
{
    internal static class DnsPhishMonitor
    {
        public const string DnsClientLogName = "Microsoft-Windows-DNS-Client/Operational";
        /// <summary>
        /// File that holds the JSON array written by SaveHistory and read back by LoadHistory.
        /// </summary>
        public static readonly string HistoryPath = Path.Combine(SettingsStore.DataFolder, "phishing.json");

        private static EventLogWatcher watcher;
        /// <summary>
        /// Defaults to a no-op delegate, so log calls made before StartMonitoring, or after it is
        /// given a null sink, do nothing instead of throwing.
        /// </summary>
        private static Action<string> log = delegate { };
        /// <summary>
        /// Makes StartMonitoring do its setup only once per process.
        /// </summary>
        private static volatile bool started;
        /// <summary>
        /// Maps each normalized name to the UTC time it was last processed, ignoring case, so that
        /// repeats within 24 hours are suppressed.
        /// </summary>
        private static readonly Dictionary<string, DateTime> lastSeen = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static List<Dictionary<string, object>> history = new List<Dictionary<string, object>>();
        /// <summary>
        /// Raises the serializer's length limit to 4194304 characters so a large history file can
        /// still be written and read.
        /// </summary>
        private static readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4194304 };

        /// <summary>
        /// Raised by ReportSite with a "notice" event for each report; exceptions from subscribers
        /// are swallowed there.
        /// </summary>
        public static event Action<FwEvent> Line;

        public static void StartMonitoring(Action<string> logSink)
        {
            if (started) return;
            // Set before any setup work, so later calls return at once even if creating the
            // watcher below fails.
            started = true;
            log = logSink ?? delegate { };
            try
            {
                // Earlier reports are placed ahead of new ones, so the 200-entry cap and the saved
                // file include them; a read or parse failure leaves history empty.
                foreach (Dictionary<string, object> entry in LoadHistory()) history.Add(entry);
            }
            catch
            {
            }
            EnableDnsLog();
            try
            {
                // The XPath query limits the watcher to event ID 3008; HandleRecord then reads the
                // queried name from property 0 and the status from property 3.
                watcher = new EventLogWatcher(new EventLogQuery(DnsClientLogName, PathType.LogName, "*[System[(EventID=3008)]]"));
                watcher.EventRecordWritten += OnEventRecordWritten;
                watcher.Enabled = true;
            }
            catch (Exception ex)
            {
                log("phishing warning: the DNS client log cannot be read - " + ex.Message);
            }
        }

        private static void EnableDnsLog()
        {
            try
            {
                EventLogConfiguration config = new EventLogConfiguration(DnsClientLogName);
                // Returns early when the log is already on, so an existing size setting is left
                // alone and no message is logged.
                if (config.IsEnabled) return;
                config.IsEnabled = true;
                // Only raises the size to 4 MB; a larger configured size is kept.
                if (config.MaximumSizeInBytes < 4194304L) config.MaximumSizeInBytes = 4194304L;
                config.SaveChanges();
                log("phishing warning: Windows' DNS client log switched on (name lookups, 4 MB, overwritten)");
            }
            catch (Exception ex)
            {
                log("phishing warning: the DNS client log could not be switched on - " + ex.Message);
            }
        }

        private static void HandleRecord(EventRecord record)
        {
            IList<EventProperty> properties = record.Properties;
            // Both property 0 and property 3 are required, so records with fewer than four
            // properties are skipped.
            if (properties == null || properties.Count < 4) return;
            // Normalizes the name so that, for example, "Example.COM." becomes "example.com",
            // matching the keys in lastSeen and the hosts lists.
            string name = Convert.ToString(properties[0].Value ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            int status;
            // If TryParse fails, status stays 0, so a missing or non-numeric status is treated as
            // a successful lookup.
            int.TryParse(Convert.ToString(properties[3].Value ?? ""), out status);
            // Only successful lookups of names that have a dot and at least four characters go on;
            // "a.b" (three characters) is dropped.
            if (status != 0 || name.Length < 4 || name.IndexOf('.') < 0) return;
            DateTime now = DateTime.UtcNow;
            lock (lastSeen)
            {
                DateTime seen;
                // A name first handled at 09:00 UTC is ignored until 09:00 the next day; after
                // that the stored time is updated again.
                if (lastSeen.TryGetValue(name, out seen) && (now - seen).TotalHours < 24d) return;
                lastSeen[name] = now;
                // Once more than 20000 names are tracked, the whole table is emptied, so every
                // name can be reported again.
                if (lastSeen.Count > 20000) lastSeen.Clear();
            }
            // A missing process ID becomes 0; IDs of 4 or below are never resolved to a program
            // path.
            int processId = record.ProcessId ?? 0;
            string program = null;
            // A strict block gives a fixed finding with severity 40, grouped by its registrable
            // domain, and skips the phishing scan.
            if (HostsBlocker.IsStrictBlocked(name))
            {
                try
                {
                    program = processId > 4 ? ScriptResolver.ExecutablePath(processId) : null;
                }
                catch
                {
                }
                Findings finding = new Findings();
                finding.Title = name;
                finding.Prefix = PhishChecks.RegistrableDomain(name);
                finding.Severity = 40;
                finding.Messages.Add("blocked by strict phishing protection (free file hosting) - Unblock if this program needs it");
                ReportSite(finding, program);
            }
            else
            {
                Findings finding = PhishChecks.ScanHost(name);
                // Names already in the hosts block section are dropped after scanning, with no
                // report and no reputation lookup.
                if (HostsBlocker.IsBlocked(name)) return;
                // The program path is looked up only when a report is due or the reputation check
                // may use it.
                if (finding.Note || ReputationChecker.IsEnabled)
                {
                    try
                    {
                        program = processId > 4 ? ScriptResolver.ExecutablePath(processId) : null;
                    }
                    catch
                    {
                    }
                }
                if (finding.Note) ReportSite(finding, program);
                // Only findings that are not warnings are queued for a reputation lookup.
                if (!finding.Warn) ReputationChecker.QueueLookup(finding, program);
            }
        }

        internal static void ReportSite(Findings finding, string program)
        {
            // The message shows only the program's file name, while history and the alert keep the
            // full path.
            string programNote = string.IsNullOrEmpty(program) ? "" : "  (" + Path.GetFileName(program) + ")";
            string message;
            if (!finding.Warn)
                message = "Suspicious name " + finding.Title + " (" + finding.Severity + "): " + finding.Text + programNote;
            else
                message = "PHISHING? " + finding.Title + " looks like a phishing site - do not enter passwords: " + finding.Text + programNote;
            log("phishing: " + message);
            // Warned findings are stored with outcome "warned" and level 2, all others with
            // "noted" and level 1.
            HistoryStore.Record("phishing", null, 0, program ?? "", finding.Body, finding.Title + ": " + finding.Text, finding.Warn ? "warned" : "noted", false, finding.Warn ? 2 : 1);
            if (finding.Warn)
            {
                Dictionary<string, string> details = new Dictionary<string, string>();
                details.Add("Site", finding.Title);
                details.Add("Why", finding.Text);
                details.Add("Program", program ?? "");
                AlertService.Raise("phishing", "Possible phishing site opened: " + finding.Title, details);
            }
            lock (history)
            {
                Dictionary<string, object> entry = new Dictionary<string, object>();
                entry.Add("t", DateTime.UtcNow.Ticks);
                entry.Add("name", finding.Title);
                entry.Add("score", finding.Severity);
                entry.Add("why", finding.Text);
                entry.Add("brand", finding.Body);
                entry.Add("prog", program ?? "");
                entry.Add("warn", finding.Warn);
                history.Add(entry);
                // Keeps the newest 200 entries: with 203 entries, the first 3 are removed.
                if (history.Count > 200) history.RemoveRange(0, history.Count - 200);
            }
            // Called outside the lock because SaveHistory takes its own snapshot under the lock.
            SaveHistory();
            // Copies the event to a local so that an unsubscribe between the null check and the
            // call cannot leave it null.
            Action<FwEvent> handler = Line;
            if (handler != null)
            {
                try
                {
                    FwEvent lineEvent = new FwEvent();
                    lineEvent.Time = DateTime.Now;
                    lineEvent.Kind = "notice";
                    lineEvent.Action = "Notice";
                    lineEvent.Direction = "-";
                    lineEvent.Protocol = "-";
                    lineEvent.Process = program ?? "-";
                    lineEvent.RawLine = message;
                    handler(lineEvent);
                }
                catch
                {
                }
            }
        }

        private static void SaveHistory()
        {
            List<Dictionary<string, object>> snapshot;
            lock (history)
            {
                snapshot = history.ToList();
            }
            string error;
            SettingsStore.TryWriteFile(HistoryPath, serializer.Serialize(snapshot), out error);
        }

        public static List<Dictionary<string, object>> LoadHistory()
        {
            List<Dictionary<string, object>> entries = new List<Dictionary<string, object>>();
            string text, error;
            if (!SettingsStore.TryReadFile(HistoryPath, true, out text, out error) || string.IsNullOrEmpty(text)) return entries;
            try
            {
                // The file must hold a JSON array: any other top-level value gives an empty list,
                // and array items that are not objects are skipped.
                object[] items = serializer.DeserializeObject(text) as object[];
                if (items != null)
                {
                    foreach (object item in items)
                    {
                        Dictionary<string, object> entry = item as Dictionary<string, object>;
                        if (entry != null) entries.Add(entry);
                    }
                }
            }
            catch
            {
            }
            return entries;
        }

        private static void OnEventRecordWritten(object sender, EventRecordWrittenEventArgs e)
        {
            // A record without content is ignored; every other record is disposed in the finally
            // block even if HandleRecord throws.
            if (e.EventRecord == null) return;
            try
            {
                // Exceptions are swallowed so that one bad record does not stop the watcher
                // callbacks.
                HandleRecord(e.EventRecord);
            }
            catch
            {
            }
            finally
            {
                e.EventRecord.Dispose();
            }
        }
    }
}
