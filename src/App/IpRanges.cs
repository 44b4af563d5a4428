using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using App.Controls;

namespace App
{
    // IPv6 address arithmetic: parsing, increment/decrement, prefix bounds, merging ranges,
    // the parts of a range outside a set of holes, and formatting a range as a prefix
    // ("2000::/16") or a span ("2000::-2fff::ffff").
    internal static class IpRanges
    {
        // 16 bytes, or null for anything that is not an IPv6 address; a %zone suffix is dropped.
        public static byte[] ParseIpv6(string text)
        {
            text = (text ?? "").Trim();
            // The zone is dropped, so "fe80::1%12" parses as fe80::1.
            int zone = text.IndexOf('%'); if (zone >= 0) text = text.Substring(0, zone);
            if (!IPAddress.TryParse(text, out IPAddress address) || address.AddressFamily != AddressFamily.InterNetworkV6) return null;
            return address.GetAddressBytes();
        }

        // Unsigned comparison for equal-length values: < 0 when left is lower than right.
        public static int CompareAddresses(byte[] left, byte[] right) { return ScanExceptionList.CompareAddresses(left, right); }

        // address + 1 / address - 1, or null on overflow/underflow past ffff...ffff / ::
        public static byte[] NextAddress(byte[] address) { byte[] result = (byte[])address.Clone(); for (int index = result.Length - 1; index >= 0; index--) { if (result[index] != 0xFF) { result[index]++; return result; } result[index] = 0; } return null; }
        /// <summary>
        /// On the way down, 00 bytes borrow and turn into FF, so ::1:0 becomes ::0:ffff. Only the
        /// address :: itself gives null.
        /// </summary>
        public static byte[] PreviousAddress(byte[] address) { byte[] result = (byte[])address.Clone(); for (int index = result.Length - 1; index >= 0; index--) { if (result[index] != 0) { result[index]--; return result; } result[index] = 0xFF; } return null; }

        // from is address with every bit from prefix on cleared; to is address with every bit from prefix on set.
        public static void GetPrefixBounds(byte[] address, int prefix, out byte[] from, out byte[] to) { from = (byte[])address.Clone(); to = (byte[])address.Clone(); for (int bit = Math.Max(0, prefix); bit < address.Length * 8; bit++) { from[bit / 8] &= (byte)~(0x80 >> bit % 8); to[bit / 8] |= (byte)(0x80 >> bit % 8); } }

        // Merges overlapping/adjacent ranges; pairs are {from, to}.
        public static List<byte[][]> MergeRanges(IEnumerable<byte[][]> ranges)
        {
            List<byte[][]> merged = new List<byte[][]>();
            List<byte[][]> sorted = ranges.ToList();
            // Ranges are sorted by start, so each range can only extend the last merged one or
            // begin a new one.
            sorted.Sort((left, right) => CompareAddresses(left[0], right[0]));
            foreach (byte[][] range in sorted)
            {
                // A range that starts at or before last+1 is merged, so [::1,::5] and [::6,::9]
                // join. When last already ends at ffff...ffff, next is null and everything after
                // is absorbed.
                if (merged.Count > 0) { byte[][] last = merged[merged.Count - 1]; byte[] next = NextAddress(last[1]); if (next == null || CompareAddresses(range[0], next) <= 0) { if (CompareAddresses(range[1], last[1]) > 0) last[1] = range[1]; continue; } }
                // A new pair is created here; the later update to last[1] writes into merged, not
                // into the caller's array.
                merged.Add(new byte[][] { range[0], range[1] });
            }
            return merged;
        }

        // The parts of [from,to] outside the holes (merged first); holes of another address length are ignored.
        public static List<byte[][]> ExcludeRanges(byte[] from, byte[] to, IEnumerable<byte[][]> holes)
        {
            List<byte[][]> parts = new List<byte[][]>(); byte[] start = from;
            foreach (byte[][] hole in MergeRanges(holes.Where(range => range[0].Length == from.Length)))
            {
                // Once start is null, a hole has covered up to the end of the range and nothing is
                // left.
                if (start == null) break;
                if (CompareAddresses(hole[1], start) < 0) continue;
                if (CompareAddresses(hole[0], to) > 0) break;
                // The gap between start and the hole becomes a part, ending one address before the
                // hole.
                if (CompareAddresses(hole[0], start) > 0) parts.Add(new byte[][] { start, PreviousAddress(hole[0]) });
                // When the hole reaches or passes to, nothing remains after it. This also keeps
                // NextAddress from being called on ffff...ffff.
                start = CompareAddresses(hole[1], to) >= 0 ? null : NextAddress(hole[1]);
            }
            if (start != null && CompareAddresses(start, to) <= 0) parts.Add(new byte[][] { start, to });
            return parts;
        }

        // A single address as itself, a prefix (a/b) when the range is exactly one prefix, else from-to.
        public static string FormatRange(byte[] from, byte[] to)
        {
            Func<byte[], string> format = bytes => new IPAddress(bytes).ToString();
            if (CompareAddresses(from, to) == 0) return format(from);
            // The shortest prefix that matches is returned. For 2000:: to 2fff:ffff:...:ffff, /4
            // is the first prefix whose bounds match exactly, giving "2000::/4".
            for (int bits = from.Length * 8, prefix = 0; prefix < bits; prefix++) { GetPrefixBounds(from, prefix, out byte[] low, out byte[] high); if (CompareAddresses(low, from) == 0 && CompareAddresses(high, to) == 0) return format(from) + "/" + prefix; }
            return format(from) + "-" + format(to);
        }
    }

    // Counts hits per client address in a sliding time window and reports an address once it
    // reaches the hit threshold. The number of tracked addresses is capped.
    internal sealed class RateLimiter
    {
        public const int DefaultMaxClients = 20000;       // tracked-address cap
        public const int DuplicateWindowSeconds = 30;     // a repeat of the same hit within this many seconds is not counted
        private readonly Dictionary<string, ClientState> clients = new Dictionary<string, ClientState>(StringComparer.OrdinalIgnoreCase);
        private readonly object sync = new object();      // guards the table and the cleanup timestamp
        internal int MaxClients = DefaultMaxClients;      // tracked-address cap actually applied
        private DateTime lastPrune = DateTime.MinValue;   // last cleanup time, so a full table is pruned at most every 10 seconds

        public int Tracked { get { lock (sync) return clients.Count; } }

        // Drops all tracking.
        public void Clear() { lock (sync) clients.Clear(); }
        public void Remove(string address) { lock (sync) clients.Remove(address); }

        public sealed class RateLimitResult
        {
            public string Address;
            public int HitCount;                  // hits in the window
            public DateTime FirstHit, LastHit;    // span of the window
            public List<KeyValuePair<int, int>> SecondBuckets = new List<KeyValuePair<int, int>>(); // secondary value -> hits, most frequent first
        }

        private struct Hit
        {
            public DateTime Time;
            public int Primary;
            public int Secondary;
        }

        private sealed class ClientState
        {
            public DateTime LastSeen;
            public Hit LastHit;
            public bool HasLastHit;
            public readonly Queue<Hit> Hits = new Queue<Hit>();
            public DateTime LastAllowed = DateTime.MinValue;
        }

        // Records one hit for address. Returns the report once maxHits hits fall within
        // windowMinutes; counting then restarts and further hits are ignored for windowMinutes.
        // null when the threshold is not reached, when the same hit repeats within
        // DuplicateWindowSeconds, or when the table is full and the address is new.
        public RateLimitResult TryRecord(string address, int primary, int secondary, DateTime now, int maxHits, int windowMinutes)
        {
            if (string.IsNullOrEmpty(address) || maxHits < 1 || windowMinutes < 1) return null;   // no address, or detection disabled
            lock (sync)
            {
                ClientState state;
                if (!clients.TryGetValue(address, out state))
                {
                    // Lookups on a full table would otherwise prune the whole table every time, so
                    // pruning runs at most once every 10 seconds.
                    if (clients.Count >= MaxClients && (now - lastPrune).TotalSeconds >= 10) Prune(now, windowMinutes);
                    // A new address is simply not tracked while the table is full, and hits from
                    // known addresses are still counted.
                    if (clients.Count >= MaxClients) return null;   // table still full after cleanup
                    clients[address] = state = new ClientState();
                }
                state.LastSeen = now;                                                // refreshed even inside the quiet period
                // The quiet period lasts windowMinutes after each report. With a 5-minute window,
                // a report at 10:00 ignores hits up to 10:05.
                if (state.LastAllowed != DateTime.MinValue && (now - state.LastAllowed).TotalMinutes <= windowMinutes) return null;   // still inside the quiet period after the last report
                while (state.Hits.Count > 0 && (now - state.Hits.Peek().Time).TotalMinutes > windowMinutes) state.Hits.Dequeue();  // age out hits older than the window
                // A primary of 0 or less never counts as a duplicate, so such hits are always
                // counted.
                if (state.HasLastHit && state.LastHit.Primary == primary && state.LastHit.Secondary == secondary && primary > 0 && (now - state.LastHit.Time).TotalSeconds <= DuplicateWindowSeconds) return null;   // the same hit repeated
                Hit hit = new Hit();
                hit.Time = now;
                hit.Primary = primary;
                hit.Secondary = secondary;
                state.LastHit = hit;
                state.HasLastHit = true;
                state.Hits.Enqueue(hit);
                while (state.Hits.Count > maxHits) state.Hits.Dequeue();
                if (state.Hits.Count < maxHits) return null;
                Hit[] recent = state.Hits.ToArray();
                RateLimitResult result = new RateLimitResult();
                result.Address = address;
                result.HitCount = recent.Length;
                result.FirstHit = recent[0].Time;
                result.LastHit = recent[recent.Length - 1].Time;
                // The buckets are sorted by count, highest first, with ties in ascending order of
                // secondary. For example, 5 hits with secondaries 22,22,80,22,80 give 22→3, 80→2.
                result.SecondBuckets = recent.GroupBy(item => item.Secondary).Select(group => new KeyValuePair<int, int>(group.Key, group.Count())).OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key).ToList();
                state.Hits.Clear();   // counting restarts after a report
                state.HasLastHit = false;
                state.LastAllowed = now;
                return result;
            }
        }

        // Removes addresses unseen for longer than the window.
        private void Prune(DateTime now, int windowMinutes)
        {
            lastPrune = now;
            // The keys are copied into a list first because the dictionary cannot be modified
            // while it is being enumerated.
            foreach (string key in clients.Where(pair => (now - pair.Value.LastSeen).TotalMinutes > windowMinutes).Select(pair => pair.Key).ToList()) clients.Remove(key);
        }
    }
}
