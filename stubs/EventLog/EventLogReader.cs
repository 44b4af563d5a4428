// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which Mono's
// System.Core lacks. Compiled only off Windows (see Quametix.csproj); it acts as an empty host
// event log: logs exist and are enabled, but no events are ever read or raised.
namespace System.Diagnostics.Eventing.Reader
{
    public class EventBookmark
    {
        internal EventBookmark()
        {
        }
    }

    public class EventLogReader : IDisposable
    {
        public EventLogReader(EventLogQuery eventQuery)
            : this(eventQuery, null)
        {
        }

        public EventLogReader(EventLogQuery eventQuery, EventBookmark bookmark)
        {
        }

        // the log is empty: there is never a next event
        public EventRecord ReadEvent()
        {
            return null;
        }

        public EventRecord ReadEvent(TimeSpan timeout)
        {
            return null;
        }

        public void Dispose()
        {
        }
    }
}
