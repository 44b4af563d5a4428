/*
 * Counts hits per key in a rolling 24-hour window of hourly buckets and produces a report once a
 * key's in-window count reaches the caller's threshold. Record does all counting under one lock.
 * It moves the key's window forward to the current hour, skips repeated category/code pairs, and
 * tallies up to 32 distinct codes. After a report it resets the window and suppresses that key for
 * 24 hours. When the table is at Capacity, entries idle for over an hour are pruned, at most once
 * every 10 seconds, before a new key is turned away.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App
{
    internal sealed class HitCounter
    {
        /// <summary>
        /// Buckets is a ring indexed by hour modulo 24, and TotalHits stays equal to the sum of its
        /// slots.
        /// </summary>
        private sealed class HitWindow
        {
            public long LastHour;
            public int TotalHits;
            public readonly int[] Buckets = new int[24];
            public readonly Dictionary<int, int> CodeCounts = new Dictionary<int, int>();
            public DateTime FirstSeen;
            public DateTime LastSeen;
            public DateTime LastAccepted;
            public int LastCategory;
            public int LastCode;
            public bool HasLast;
            public DateTime LastReported = DateTime.MinValue;
        }

        public const int BucketCount = 24;

        public const int MaxDistinctCodes = 32;

        public const int DefaultCapacity = 20000;

        /// <summary>
        /// Keys compare ordinally without case, so keys that differ only in letter case share one
        /// window.
        /// </summary>
        private readonly Dictionary<string, HitWindow> _windows = new Dictionary<string, HitWindow>(StringComparer.OrdinalIgnoreCase);

        private readonly object _sync = new object();

        private DateTime _lastPrune = DateTime.MinValue;

        /// <summary>
        /// New keys beyond this count are ignored after pruning, and their hits are dropped.
        /// </summary>
        internal int Capacity = 20000;

        public int Tracked
        {
            get
            {
                lock (_sync)
                {
                    return _windows.Count;
                }
            }
        }

        public void Clear()
        {
            lock (_sync)
            {
                _windows.Clear();
            }
        }

        public void Remove(string key)
        {
            lock (_sync)
            {
                _windows.Remove(key);
            }
        }

        /// <summary>
        /// Returns null unless this hit brings the key to the threshold. A null also covers an
        /// empty key, a threshold below 1, a full table, a 24-hour suppression and a duplicate hit.
        /// </summary>
        public RateLimiter.RateLimitResult Record(string key, int category, int code, DateTime now, int threshold)
        {
            if (string.IsNullOrEmpty(key) || threshold < 1)
            {
                return null;
            }

            lock (_sync)
            {
                if (!_windows.TryGetValue(key, out var window))
                {
                    if (_windows.Count >= Capacity && (now - _lastPrune).TotalSeconds >= 10.0)
                    {
                        Prune(now);
                    }

                    if (_windows.Count >= Capacity)
                    {
                        return null;
                    }

                    _windows[key] = window = new HitWindow
                    {
                        LastHour = HourIndex(now)
                    };
                }

                // LastSeen is updated even for suppressed or duplicate hits, so a key that stays
                // active is not pruned.
                window.LastSeen = now;
                if (window.LastReported != DateTime.MinValue && (now - window.LastReported).TotalHours <= 24.0)
                {
                    return null;
                }

                Advance(window, HourIndex(now));
                // A category of 0 or less is never deduplicated. With a positive category, the
                // same pair seen again within 30 seconds of the last counted hit is not counted.
                if (window.HasLast && window.LastCategory == category && window.LastCode == code && category > 0 && (now - window.LastAccepted).TotalSeconds <= 30.0)
                {
                    return null;
                }

                window.LastAccepted = now;
                window.LastCategory = category;
                window.LastCode = code;
                window.HasLast = true;
                // A zero total means the window has emptied, so the first-hit time and code
                // tallies start again.
                if (window.TotalHits == 0)
                {
                    window.FirstSeen = now;
                    window.CodeCounts.Clear();
                }

                // The slot comes from LastHour rather than now. If the clock moved backwards,
                // Advance left LastHour unchanged and the hit lands in the latest hour's slot.
                window.Buckets[(int)(window.LastHour % 24)]++;
                window.TotalHits++;
                // Once 32 codes are held, hits with a new code still count toward TotalHits but
                // get no tally.
                if (window.CodeCounts.TryGetValue(code, out var count))
                {
                    window.CodeCounts[code] = count + 1;
                }
                else if (window.CodeCounts.Count < 32)
                {
                    window.CodeCounts[code] = 1;
                }

                if (window.TotalHits < threshold)
                {
                    return null;
                }

                RateLimiter.RateLimitResult result = new RateLimiter.RateLimitResult
                {
                    Address = key,
                    HitCount = window.TotalHits,
                    FirstHit = window.FirstSeen,
                    LastHit = now,
                    SecondBuckets = window.CodeCounts.OrderByDescending((KeyValuePair<int, int> pair) => pair.Value).ThenBy((KeyValuePair<int, int> pair) => pair.Key).ToList()
                };
                Array.Clear(window.Buckets, 0, 24);
                window.TotalHits = 0;
                window.CodeCounts.Clear();
                window.HasLast = false;
                window.LastReported = now;
                return result;
            }
        }

        private static long HourIndex(DateTime time)
        {
            // 36,000,000,000 ticks of 100 ns make one hour, so this counts whole hours since
            // DateTime.MinValue.
            return time.Ticks / 36000000000L;
        }

        private static void Advance(HitWindow window, long hour)
        {
            if (hour <= window.LastHour)
            {
                return;
            }

            // A gap of 24 hours or more expires every slot. For example, moving from hour 100 to
            // hour 102 clears only slots 5 and 6, which are 101 % 24 and 102 % 24.
            if (hour - window.LastHour >= 24)
            {
                Array.Clear(window.Buckets, 0, 24);
                window.TotalHits = 0;
            }
            else
            {
                for (long current = window.LastHour + 1; current <= hour; current++)
                {
                    int index = (int)(current % 24);
                    window.TotalHits -= window.Buckets[index];
                    window.Buckets[index] = 0;
                }
            }

            window.LastHour = hour;
        }

        /// <summary>
        /// Removes windows that have not been seen for more than 60 minutes, and records the time
        /// so Record can space out its calls.
        /// </summary>
        private void Prune(DateTime now)
        {
            _lastPrune = now;
            foreach (string item in (from kv in _windows
                                     where (now - kv.Value.LastSeen).TotalMinutes > 60.0
                                     select kv.Key).ToList())
            {
                _windows.Remove(item);
            }
        }
    }
}
