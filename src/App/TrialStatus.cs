/*
 * Reads the watch service's JSON status file into a snapshot of poll timing and errors, open and
 * recent connections, alerts and unlocks. Load compares the file stamp with the last one and hands
 * back the static cached snapshot when they match. A missing file gives null, and a read, parse or
 * conversion failure returns the previous snapshot, which may itself be null. Values are read as
 * strings through Text, Number and Stamp, so missing keys become empty strings, zero or
 * DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
using App.Controls;

namespace App
{
    // the watch service's status snapshot, read from its file
    internal sealed class TrialStatus
    {
        public DateTime CheckedUtc;
        public DateTime LastPollUtc;
        public DateTime NextPollUtc;
        public DateTime PollErrorUtc;
        public int PollErrorCount;
        public string Relayer = "";
        public string RelayerError = "";
        public string Enforce = "";
        /// <summary>
        /// -1 means the file had no "pollMs" key; a present but unparsable value becomes 0 instead.
        /// </summary>
        public long PollIntervalMs = -1L;
        public string PollTiming = "";
        public string PollError = "";
        public List<ConnectionSession> OpenConnections = new List<ConnectionSession>();
        public List<ConnectionSession> RecentConnections = new List<ConnectionSession>();
        public List<WatchService.AlertEntry> Alerts = new List<WatchService.AlertEntry>();
        public List<WatchService.UnlockEntry> Unlocks = new List<WatchService.UnlockEntry>();

        /// <summary>
        /// Shared between calls: the last fully parsed snapshot and the file stamp it was read
        /// from.
        /// </summary>
        private static TrialStatus cached;
        private static string lastStamp = "";
        /// <summary>
        /// The length limit is raised to 8388608 characters so large connection and alert lists
        /// still deserialize.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 8388608 };

        // older than two minutes
        public bool Stale
        {
            // Measured from the service's own time "t"; a missing stamp gives MinValue and so
            // always counts as stale.
            get { return (DateTime.UtcNow - CheckedUtc).TotalMinutes > 2; }
        }

        // null when there is no file; the last snapshot when the file is
        // unchanged or cannot be read
        public static TrialStatus Load()
        {
            try
            {
                string stamp = ApprovalStore.FileStamp(WatchService.FilePath);
                // A "none" stamp returns null even when an earlier snapshot is cached.
                if (stamp == "none") return null;
                // With an unchanged stamp the cached object itself is returned, so callers share
                // one instance.
                if (stamp == lastStamp && cached != null) return cached;
                string text, error;
                // A failed read keeps the old snapshot and leaves lastStamp as it was, so the next
                // call tries reading again.
                if (!SettingsStore.TryReadFile(WatchService.FilePath, true, out text, out error) || text == null) return cached;
                var data = Serializer.DeserializeObject(text) as Dictionary<string, object>;
                // Valid JSON that is not an object also keeps the old snapshot.
                if (data == null) return cached;

                var status = new TrialStatus();
                status.CheckedUtc = Stamp(data, "t");
                status.Relayer = Text(data, "relayer");
                status.RelayerError = Text(data, "relayerError");
                status.LastPollUtc = Stamp(data, "lastPoll");
                status.NextPollUtc = Stamp(data, "nextPoll");
                status.Enforce = Text(data, "enforce");
                status.PollIntervalMs = data.ContainsKey("pollMs") ? Number(data, "pollMs") : -1L;
                status.PollTiming = Text(data, "pollTiming");
                status.PollError = Text(data, "pollError");
                status.PollErrorUtc = Stamp(data, "pollErrorAt");
                status.PollErrorCount = (int)Number(data, "pollErrors");

                foreach (IDictionary<string, object> row in ApprovalStore.EnumerateRows(data, "open"))
                    status.OpenConnections.Add(ReadSession(row));
                foreach (IDictionary<string, object> row in ApprovalStore.EnumerateRows(data, "recent"))
                    status.RecentConnections.Add(ReadSession(row));
                foreach (IDictionary<string, object> row in ApprovalStore.EnumerateRows(data, "alerts"))
                {
                    var alert = new WatchService.AlertEntry();
                    alert.Id = Text(row, "id");
                    alert.Time = Stamp(row, "t");
                    alert.Kind = Text(row, "kind");
                    alert.Text = Text(row, "text");
                    alert.Ip = Text(row, "ip");
                    alert.Owner = Text(row, "owner");
                    alert.Country = Text(row, "country");
                    alert.Session = Text(row, "session");
                    alert.Cls = Text(row, "cls");
                    alert.Port = (int)Number(row, "port");
                    alert.Severity = (int)Number(row, "sev");
                    status.Alerts.Add(alert);
                }
                foreach (IDictionary<string, object> row in ApprovalStore.EnumerateRows(data, "unlocks"))
                {
                    var unlock = new WatchService.UnlockEntry();
                    unlock.Id = Text(row, "id");
                    unlock.Time = Stamp(row, "t");
                    unlock.Kind = Text(row, "kind");
                    unlock.Device = Text(row, "device");
                    unlock.Ip = Text(row, "ip");
                    unlock.Ports = Text(row, "ports");
                    unlock.Country = Text(row, "country");
                    unlock.Until = Stamp(row, "until");
                    unlock.Severity = (int)Number(row, "sev");
                    unlock.Text = Text(row, "text");
                    status.Unlocks.Add(unlock);
                }

                // Cache and stamp are updated only after the whole file has parsed, so a failure
                // halfway leaves the previous pair intact.
                cached = status;
                lastStamp = stamp;
                return status;
            }
            catch
            {
                return cached;
            }
        }

        /// <summary>
        /// Copies the row's keys onto ConnectionSession fields as listed below; each boolean field
        /// is true only for the exact text "True".
        /// </summary>
        private static ConnectionSession ReadSession(IDictionary<string, object> row)
        {
            var session = new ConnectionSession();
            session.Path = Text(row, "id");
            session.ProcessName = Text(row, "ip");
            session.PacketsIn = (int)Number(row, "port");
            session.Protocol = Text(row, "proto");
            session.PacketsOut = (int)Number(row, "rport");
            session.LocalAddress = Text(row, "program");
            session.RemoteAddress = Text(row, "owner");
            session.RemoteHost = Text(row, "country");
            session.State = Text(row, "cls");
            session.Owner = Text(row, "device");
            session.Error = Text(row, "assess");
            session.Retries = (int)Number(row, "sev");
            session.StartedAt = Stamp(row, "start");
            session.IsListening = Text(row, "seen") == "True";
            session.UseCurrentTime = Text(row, "open") == "True";
            session.IsEstablished = Text(row, "table") == "True";
            session.EndedAt = Stamp(row, "end");
            // For an open session the last activity is the start plus "dur" seconds, e.g. a start
            // of 10:00:00 with dur 90 gives 10:01:30.
            if (session.UseCurrentTime) session.LastActivity = session.StartedAt.AddSeconds(Number(row, "dur"));
            // A closed session without an end time ends at its start, giving a zero length instead
            // of an end at MinValue.
            if (!session.UseCurrentTime && session.EndedAt == DateTime.MinValue) session.EndedAt = session.StartedAt;
            return session;
        }

        private static string Text(IDictionary<string, object> row, string key)
        {
            return ApprovalStore.GetString(row, key);
        }

        private static long Number(IDictionary<string, object> row, string key)
        {
            long value;
            // Invariant integer parsing; missing or non-numeric text gives 0.
            return long.TryParse(Text(row, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0L;
        }

        // stored as UTC ticks; MinValue when missing or out of range
        private static DateTime Stamp(IDictionary<string, object> row, string key)
        {
            long ticks = Number(row, key);
            // Ticks must be positive and below DateTime.MaxValue.Ticks, so zero, a negative value
            // or one too large gives MinValue instead of throwing.
            return ticks > 0L && ticks < DateTime.MaxValue.Ticks
                ? new DateTime(ticks, DateTimeKind.Utc)
                : DateTime.MinValue;
        }
    }
}
