using System;

namespace App
{
    /// <summary>
    /// One enrolment opened from this computer: a phone that registers with the relayer between
    /// Start and End gets its key pinned with the ports in Reason and up to Priority hours.
    /// </summary>
    internal class TimeWindow
    {
        public DateTime Start;
        public DateTime End;
        public string Reason = "";
        public int Priority;

        /// <summary>True from Start up to, but not including, End.</summary>
        public bool Contains(DateTime now)
        {
            return now >= Start && now < End;
        }
    }
}
