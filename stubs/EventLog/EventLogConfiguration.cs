// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which Mono's
// System.Core lacks. Compiled only off Windows (see Quametix.csproj); it acts as an empty host
// event log: logs exist and are enabled, but no events are ever read or raised.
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
        public EventLogConfiguration(string logName)
        {
            IsEnabled = true;
            LogMode = EventLogMode.Circular;
            MaximumSizeInBytes = 20971520L; // the Windows default of 20 MB
        }

        public bool IsEnabled { get; set; }
        public EventLogMode LogMode { get; set; }
        public long MaximumSizeInBytes { get; set; }

        // nothing to write to: the host log keeps its defaults
        public void SaveChanges()
        {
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
            return new EventLogInformation();
        }
    }
}
