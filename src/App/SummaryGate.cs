/*
 * Decides whether the next item is shown, held or replaced by a summary. Dismissals fill HeldCount
 * and may ask for one summary. The first later call asks for a summary and starts a five-second
 * hold, after which items show again.
 */
using System;

namespace App
{
    internal sealed class SummaryGate
    {
        public const int SummaryDelaySeconds = 5;
        public int HeldCount;
        public bool ShowLatched;
        private bool holdClearedAt;
        private bool countedAt;
        private DateTime holdReleasedAt;
        public string NextAction(DateTime t, bool dismissal, int limit, bool protectHarm)
        {
            // A limit of zero or less clears the counters and flags and holds everything.
            if (limit <= 0) { HeldCount = 0; ShowLatched = holdClearedAt = countedAt = false; return "hold"; }
            if (ShowLatched) return "show";
            if (dismissal) { HeldCount = limit; if (protectHarm && !countedAt) { countedAt = true; return "summary"; } return "hold"; }
            if (HeldCount == 0) return "show";
            // The release time is recorded only once, so later calls count the five seconds from
            // this first summary.
            if (!holdClearedAt) { holdClearedAt = true; holdReleasedAt = t; HeldCount = limit; return "summary"; }
            return (t - holdReleasedAt).TotalSeconds >= SummaryDelaySeconds ? "show" : "hold";
        }
    }
}
