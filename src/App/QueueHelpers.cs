/*
 * Keeps a queue of firewall events with at most one pending entry per normalised program path.
 * Enqueue, removal and drain all lock the same pending set, so callers must share that set between
 * threads. The file also checks whether a time falls inside a daily window counted in minutes
 * after midnight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WinFwView;

namespace App
{
    /// <summary>Per-program event queue with one pending entry per program,
    /// and time-of-day window checks.</summary>
    internal static class QueueHelpers
    {
        /// <summary>
        /// A path that does not normalise becomes "", so all such events share one pending slot.
        /// </summary>
        public static string NormalizeProcess(string process) { return OutboundGuard.NormalizePath(process) ?? ""; }

        /// <summary>Queue the event unless its program already has one pending.</summary>
        public static bool TryEnqueueEvent(Queue<FwEvent> queue, HashSet<string> pending, FwEvent ev)
        {
            lock (pending)
            {
                // HashSet.Add returns false when the program already has an entry, and the event
                // is then dropped.
                if (!pending.Add(NormalizeProcess(ev.Process))) return false;
                queue.Enqueue(ev);
                return true;
            }
        }

        public static void RemoveProcess(HashSet<string> pending, string process)
        {
            lock (pending) pending.Remove(NormalizeProcess(process));
        }

        /// <summary>Run the handler over every queued event; handled ones leave
        /// the queue and free their program, the rest stay queued in order.</summary>
        public static int DrainEvents(Queue<FwEvent> queue, HashSet<string> pending, Func<FwEvent, bool> handler)
        {
            lock (pending)
            {
                // The queue is copied and then cleared, so unhandled events are put back in their
                // original order. The handler runs while the lock is held, and a handler that
                // throws counts as unhandled.
                List<FwEvent> items = queue.ToList();
                int done = 0;
                queue.Clear();
                foreach (FwEvent ev in items)
                {
                    bool handled;
                    try { handled = handler(ev); }
                    catch { handled = false; }
                    if (handled) { pending.Remove(NormalizeProcess(ev.Process)); done++; }
                    else queue.Enqueue(ev);
                }
                return done;
            }
        }

        /// <summary>
        /// The end minute is excluded, and a window whose start equals its end is empty. When start
        /// is later than end the window wraps past midnight. For example, 1320 to 360 (22:00 to
        /// 06:00) includes 1380 and 359 but not 360.
        /// </summary>
        public static bool IsInWindow(int windowStart, int windowEnd, int nowMinutes) { if (windowStart == windowEnd) return false; return windowStart < windowEnd ? nowMinutes >= windowStart && nowMinutes < windowEnd : nowMinutes >= windowStart || nowMinutes < windowEnd; }

        public static bool IsInSchedule(DateTime utcNow, bool enabled, int windowStart, int windowEnd, TimeZoneInfo zone)
        {
            if (!enabled) return false;
            // utcNow is marked as Utc before conversion, and a null zone falls back to the local
            // zone.
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc), zone ?? TimeZoneInfo.Local);
            return IsInWindow(windowStart, windowEnd, local.Hour * 60 + local.Minute);
        }
    }
}
