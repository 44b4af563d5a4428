// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which Mono's
// System.Core lacks. Compiled only off Windows (see Quametix.csproj); it acts as an empty host
// event log: logs exist and are enabled, but no events are ever read or raised.
using System.Collections.Generic;

namespace System.Diagnostics.Eventing.Reader
{
    // No instance is ever made: the empty log yields no records.
    public abstract class EventRecord : IDisposable
    {
        public abstract int Id { get; }
        public abstract long? RecordId { get; }
        public abstract string ProviderName { get; }
        public abstract int? ProcessId { get; }
        public abstract DateTime? TimeCreated { get; }
        public abstract EventBookmark Bookmark { get; }
        public abstract IList<EventProperty> Properties { get; }
        public abstract string FormatDescription();
        public abstract string ToXml();

        public void Dispose()
        {
        }
    }

    public abstract class EventLogRecord : EventRecord
    {
        internal EventLogRecord()
        {
        }

        public abstract IList<object> GetPropertyValues(EventLogPropertySelector propertySelector);
    }

    public sealed class EventProperty
    {
        internal EventProperty()
        {
        }

        public object Value { get; }
    }

    public class EventLogPropertySelector
    {
        public EventLogPropertySelector(IEnumerable<string> propertyQueries)
        {
        }
    }
}
