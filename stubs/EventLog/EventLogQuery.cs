// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which Mono's
// System.Core lacks. Compiled only off Windows (see Quametix.csproj); it acts as an empty host
// event log: logs exist and are enabled, but no events are ever read or raised.
namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType)
            : this(path, pathType, null)
        {
        }

        public EventLogQuery(string path, PathType pathType, string query)
        {
        }

        public bool ReverseDirection { get; set; }
    }
}
