using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace App.Controls
{
    /// <summary>
    /// Live progress of one background job. The job thread calls BeginStep as it goes; the UI
    /// thread polls StepNo / Fraction / Text. Every read and write goes through one object lock.
    /// Each finished step is timed for the end-of-run view.
    /// </summary>
    internal sealed class ProgressTracker
    {
        private readonly object sync;

        private string currentStep;
        private int stepNo;
        private int steps;
        private readonly string prefix;
        private readonly Stopwatch stepWatch;
        private readonly Stopwatch totalWatch;
        private readonly List<KeyValuePair<string, long>> times;

        /// <summary>set once the job has finished</summary>
        public volatile bool Finished;

        public ProgressTracker(int steps, string prefix)
        {
            sync = new object();
            times = new List<KeyValuePair<string, long>>();
            stepWatch = Stopwatch.StartNew();
            totalWatch = Stopwatch.StartNew();
            // At least one step, so Fraction never divides by zero.
            this.steps = Math.Max(1, steps);
            this.prefix = prefix ?? "Checking";
        }

        public void BeginStep(string step)
        {
            lock (sync)
            {
                // The previous step is timed when the next one begins. The first call has no step
                // to close.
                if (currentStep != null) times.Add(new KeyValuePair<string, long>(currentStep, stepWatch.ElapsedMilliseconds));
                currentStep = step ?? "";
                stepWatch.Restart();
                stepNo++;
                // If the job reports more steps than announced, the total grows so "n of m" never
                // shows n above m.
                if (stepNo > steps) steps = stepNo;
            }
        }

        public void Finish()
        {
            lock (sync)
            {
                if (currentStep != null) times.Add(new KeyValuePair<string, long>(currentStep, stepWatch.ElapsedMilliseconds));
                currentStep = null;
                totalWatch.Stop();
            }
            // Finished is set after the lock is released, so Text may for a moment show the
            // finished state without the trailing "...".
            Finished = true;
        }

        public int StepNo { get { lock (sync) { return stepNo; } } }

        public int Steps { get { lock (sync) { return steps; } } }

        /// <summary>
        /// Read without the lock, since a Stopwatch can be read while running. It stops counting at
        /// Finish.
        /// </summary>
        public long TotalMs { get { return totalWatch.ElapsedMilliseconds; } }

        /// <summary>
        /// The step in progress does not count as done. Example: step 3 of 4 gives (3-1)/4 = 0.5.
        /// </summary>
        public float Fraction { get { lock (sync) { return steps <= 0 ? 0f : Math.Min(1f, Math.Max(0, stepNo - 1) / (float)steps); } } }

        public string Text
        {
            get
            {
                lock (sync)
                {
                    return stepNo > 0
                        ? (prefix + " " + Math.Min(stepNo, steps) + " of " + steps + ": " + (currentStep ?? "") + (Finished ? "" : " ..."))
                        : (prefix + "...");
                }
            }
        }

        /// <summary>copy of the per-step timings for the live-progress table</summary>
        public List<KeyValuePair<string, long>> Times { get { lock (sync) { return new List<KeyValuePair<string, long>>(times); } } }

        /// <summary>tolerates a null tracker: the caller may run without one</summary>
        public static void Advance(ProgressTracker tracker, string step) { if (tracker != null) tracker.BeginStep(step); }
    }
}
