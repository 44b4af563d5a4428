// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which Mono's
// System.Core lacks. Compiled only off Windows (see Quametix.csproj); it acts as an empty host
// event log: logs exist and are enabled, but no events are ever read or raised.
using System.Collections.Generic;

namespace System.Diagnostics.Eventing.Reader
{
    public enum EventLogMode
    {
        Circular = 0,
        AutoBackup = 1,
        Retain = 2
    }

    public class EventLogConfiguration
    {
        // settings saved with SaveChanges, by log name; kept in memory only
        private static readonly Dictionary<string, EventLogConfiguration> saved = new Dictionary<string, EventLogConfiguration>(StringComparer.OrdinalIgnoreCase);

        private readonly string logName;

        public EventLogConfiguration(string logName)
        {
            if (logName == null) throw new ArgumentNullException(nameof(logName));
            this.logName = logName;
            IsEnabled = true;
            LogMode = EventLogMode.Circular;
            MaximumSizeInBytes = 20971520L; // the Windows default of 20 MB
            lock (saved)
            {
                EventLogConfiguration s;
                if (saved.TryGetValue(logName, out s))
                {
                    IsEnabled = s.IsEnabled;
                    LogMode = s.LogMode;
                    MaximumSizeInBytes = s.MaximumSizeInBytes;
                }
            }
        }

        public bool IsEnabled { get; set; }
        public EventLogMode LogMode { get; set; }
        public long MaximumSizeInBytes { get; set; }

        public void SaveChanges()
        {
            EventLogConfiguration copy = (EventLogConfiguration)MemberwiseClone();
            lock (saved) saved[logName] = copy;
        }
    }

    public sealed class EventLogInformation
    {
        internal EventLogInformation()
        {
        }

        public long? FileSize { get { return 0L; } }
        public bool? IsLogFull { get { return false; } }
    }

    public class EventLogSession
    {
        public EventLogSession()
        {
        }

        public EventLogInformation GetLogInformation(string logName, PathType pathType)
        {
            if (logName == null) throw new ArgumentNullException(nameof(logName));
            return new EventLogInformation();
        }
    }
}
