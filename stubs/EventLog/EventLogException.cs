// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which Mono's
// System.Core lacks. Compiled only off Windows (see Quametix.csproj); it acts as an empty host
// event log: logs exist and are enabled, but no events are ever read or raised.
namespace System.Diagnostics.Eventing.Reader
{
    public class EventLogException : Exception
    {
        public EventLogException()
        {
        }

        public EventLogException(string message)
            : base(message)
        {
        }

        public EventLogException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException()
        {
        }

        public EventLogNotFoundException(string message)
            : base(message)
        {
        }

        public EventLogNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
