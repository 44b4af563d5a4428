// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which Mono's
// System.Core lacks. Compiled only off Windows (see Quametix.csproj); it acts as an empty host
// event log: logs exist and are enabled, but no events are ever read or raised.
namespace System.Diagnostics.Eventing.Reader
{
    public sealed class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs()
        {
        }

        public EventRecord EventRecord { get; }
    }

    public class EventLogWatcher : IDisposable
    {
        public EventLogWatcher(EventLogQuery eventQuery)
        {
        }

        // never raised: nothing is ever written to the empty log
        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public bool Enabled { get; set; }

        public void Dispose()
        {
            Enabled = false;
        }
    }
}
