using System;

namespace App
{
    /// <summary>
    /// Collapses consecutive transient notices into one line per quiet interval; the
    /// line carries the count of occurrences that were kept silent. The caller resets
    /// the limiter when the underlying state changes.
    /// </summary>
    internal sealed class RateLimiter2
    {
        private readonly TimeSpan _quietInterval;
        private DateTime _lastWritten = DateTime.MinValue;
        private int _suppressed;

        public RateLimiter2(TimeSpan quietInterval)
        {
            _quietInterval = quietInterval;
        }

        /// <summary>True when a line should be written: the first in the interval or
        /// the interval elapsed since the last one. suppressedCount is how many silent
        /// occurrences were collapsed into that line (0 at interval starts and resets).</summary>
        public bool TryAcquire(DateTime now, out int suppressedCount)
        {
            lock (this)
            {
                // DateTime.MinValue marks "nothing written yet", so the first call and the first
                // call after Reset always write. Example: with a 60 s interval, calls at 0, 10, 20
                // and 70 s return true, false, false, then true with a count of 2.
                if (_lastWritten == DateTime.MinValue || now - _lastWritten >= _quietInterval) { suppressedCount = _suppressed; _suppressed = 0; _lastWritten = now; return true; } else { _suppressed++; suppressedCount = 0; return false; }
            }
        }

        /// <summary>The underlying cause changed, so the next occurrence is novel and
        /// must be written at once.</summary>
        public void Reset()
        {
            // Pending suppressed occurrences are dropped, not reported, when the cause changes.
            lock (this) { _lastWritten = DateTime.MinValue; _suppressed = 0; }
        }
    }
}
