using System;
using System.Collections.Generic;
using System.Threading;

namespace App.Controls
{
    /// <summary>
    /// Runs one background job at a time. T0 is the finished job's result type; the job receives
    /// its progress tracker and returns its result. The result is published under the same lock
    /// the start uses, and the queued done-callbacks run after it.
    /// </summary>
    internal sealed class JobRunner<T0> where T0 : class
    {
        private readonly object sync;
        private ProgressTracker current;
        private readonly List<Action<T0, Exception>> callbacks;
        private T0 last;
        private DateTime lastUtc;

        public JobRunner()
        {
            sync = new object();
            callbacks = new List<Action<T0, Exception>>();
            lastUtc = DateTime.MinValue;
        }

        public ProgressTracker Current { get { lock (sync) { return current; } } }

        public bool Busy { get { return Current != null; } }

        public T0 Last { get { lock (sync) { return last; } } }

        public DateTime LastUtc { get { lock (sync) { return lastUtc; } } }

        /// <summary>
        /// false when a job is already running; the callback is still queued and runs when that
        /// job finishes
        /// </summary>
        public bool Start(int steps, string prefix, Func<ProgressTracker, T0> work, Action<T0, Exception> done, string threadName)
        {
            ProgressTracker tracker;
            lock (sync)
            {
                // The callback is queued even when busy, so a caller that arrives during a run
                // still gets that run's result.
                if (done != null) callbacks.Add(done);
                if (current != null) return false;
                current = tracker = new ProgressTracker(steps, prefix);
            }
            Thread thread = new Thread(() =>
            {
                T0 result = null;
                Exception failure = null;
                // A failing job is caught so Finish and the callbacks still run, and current is
                // cleared so the runner does not stay busy.
                try { result = work(tracker); } catch (Exception ex) { failure = ex; }
                tracker.Finish();
                List<Action<T0, Exception>> pending;
                lock (sync)
                {
                    current = null;
                    // A null result keeps the previous Last and LastUtc.
                    if (result != null) { last = result; lastUtc = DateTime.UtcNow; }
                    // The callbacks are copied and cleared under the lock and run outside it. A
                    // callback can then call Start without deadlocking, and its own callback waits
                    // for the next job.
                    pending = new List<Action<T0, Exception>>(callbacks);
                    callbacks.Clear();
                }
                // An exception in one callback is swallowed so the remaining callbacks still run.
                foreach (Action<T0, Exception> callback in pending) { try { callback(result, failure); } catch { } }
            });
            // As a background thread, the job does not keep the process alive on exit.
            thread.IsBackground = true;
            thread.Name = threadName ?? "Quametix job";
            thread.Start();
            return true;
        }
    }
}
