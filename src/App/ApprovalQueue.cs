using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace App
{
    /// <summary>
    /// Short-lived worker that applies device approval work off the poll path: the poll
    /// answer is queued here and applied in order. Consecutive queued answers collapse -
    /// to the union of their changes and ONE combined acknowledgement. A failure is
    /// logged and the worker goes on with the next batch.
    /// </summary>
    internal sealed class ApprovalQueue
    {
        /// <summary>One queued approval answer, reduced to what the worker acts on.</summary>
        public sealed class ApprovalBatch
        {
            /// <summary>the relayer pushed a firewall-scope change</summary>
            public bool ScopeChanged;
            /// <summary>grant ids granted in this answer</summary>
            public readonly List<string> GrantIds = new List<string>();
            /// <summary>revoked grants</summary>
            public readonly List<string> RevokedIds = new List<string>();
            /// <summary>grants refused locally</summary>
            public readonly List<string> RefusedIds = new List<string>();
            /// <summary>
            /// Only the first non-null reason survives a merge, so one reason covers all refused
            /// ids of the merged batches.
            /// </summary>
            public string RefusedReason;
            /// <summary>delivery actions - each runs after the ack.</summary>
            public readonly List<Action> Callbacks = new List<Action>();
            /// <summary>
            /// Refused ids alone do not make a batch non-empty, so such a batch is dropped at
            /// Enqueue.
            /// </summary>
            public bool Empty { get { return !ScopeChanged && GrantIds.Count == 0 && RevokedIds.Count == 0 && Callbacks.Count == 0; } }
        }

        private readonly object _sync = new object();
        private readonly List<ApprovalBatch> _queue = new List<ApprovalBatch>();
        private readonly string _name;
        private readonly Func<bool> _applyScope;
        private readonly Func<IList<string>, IList<string>, IList<string>, string, string> _sendAcks;
        private readonly Action<string> _log;
        private Thread _worker;
        private bool _busy;

        /// <summary>apply step currently executing ("" when idle)</summary>
        private string _stage = "";
        private DateTime _stageSince = DateTime.MinValue;
        public string Stage { get { lock (_sync) return _stage; } }
        public TimeSpan StageAge(DateTime now) { lock (_sync) return _stage.Length == 0 ? TimeSpan.Zero : now - _stageSince; }
        private void SetStage(string stage) { lock (_sync) { _stage = stage; _stageSince = DateTime.UtcNow; } }
        public bool Idle { get { lock (_sync) return _queue.Count == 0 && !_busy; } }

        public ApprovalQueue(string name, Func<bool> firewallScopeChanged,
            Func<IList<string>, IList<string>, IList<string>, string, string> sendAcks, Action<string> log)
        {
            _name = name;
            _applyScope = firewallScopeChanged;
            _sendAcks = sendAcks;
            // A null log becomes a no-op so the worker can log without null checks.
            _log = log ?? (_ => { });
        }

        /// <summary>Queue an answer and start the worker when none is running.</summary>
        public void Enqueue(ApprovalBatch item)
        {
            if (item == null || item.Empty) return;
            lock (_sync)
            {
                _queue.Add(item);
                Monitor.PulseAll(_sync);
                // A worker that has exited, or set itself to null on idle timeout, is replaced;
                // the lock keeps a second worker from starting while one is alive.
                if (_worker == null || !_worker.IsAlive)
                {
                    _worker = new Thread(Run);
                    _worker.IsBackground = true;
                    _worker.Name = _name;
                    _worker.Start();
                }
            }
        }

        /// <summary>Merge queued answers so one apply serves them all: scope push ORed,
        /// ids unioned in order, delivery actions kept in order.</summary>
        internal static ApprovalBatch Merge(IList<ApprovalBatch> items)
        {
            ApprovalBatch merged = new ApprovalBatch();
            foreach (ApprovalBatch item in items)
            {
                merged.ScopeChanged = merged.ScopeChanged || item.ScopeChanged;
                foreach (string id in item.GrantIds) if (!merged.GrantIds.Contains(id)) merged.GrantIds.Add(id);
                foreach (string id in item.RevokedIds) if (!merged.RevokedIds.Contains(id)) merged.RevokedIds.Add(id);
                foreach (string id in item.RefusedIds) if (!merged.RefusedIds.Contains(id)) merged.RefusedIds.Add(id);
                if (merged.RefusedReason == null && item.RefusedReason != null) merged.RefusedReason = item.RefusedReason;
                merged.Callbacks.AddRange(item.Callbacks);
            }
            return merged;
        }

        private void Run()
        {
            while (true)
            {
                ApprovalBatch item;
                lock (_sync)
                {
                    while (_queue.Count == 0)
                    {
                        _busy = false;
                        // The worker exits after 60 s with an empty queue; clearing _worker under
                        // the lock lets the next Enqueue start a fresh thread.
                        if (!Monitor.Wait(_sync, 60000) && _queue.Count == 0) { _worker = null; return; }
                    }
                    // Everything queued so far is taken at once, so many answers become one apply
                    // and one acknowledgement.
                    item = Merge(_queue);
                    _queue.Clear();
                    // _busy is set under the same lock that empties the queue, so Idle is never
                    // true while a batch is in hand.
                    _busy = true;
                }
                try
                {
                    this.Apply(item);
                }
                catch (Exception ex) { _log("device approval: " + ex.Message); }
                finally { this.SetStage(""); }
            }
        }

        /// <summary>Firewall scope first (new access must be in place before it is
        /// acknowledged), then the one acknowledgement, then the delivery actions.</summary>
        private void Apply(ApprovalBatch item)
        {
            if (item.ScopeChanged)
            {
                SetStage("firewall scope");
                bool applied = false;
                try
                {
                    // A false result or an exception is only logged; the acknowledgement still
                    // follows.
                    applied = _applyScope();
                }
                catch (Exception ex) { _log("device approval: the new scope could not be set (" + ex.Message + ") - the 5-s check sets it"); }
                if (!applied) _log("device approval: the new scope was not set at once (busy) - the 5-s check sets it");
            }
            if (item.GrantIds.Count > 0 || item.RevokedIds.Count > 0)
            {
                SetStage("acknowledgement");
                string ack_error = null;
                // Exceptions from the sender are folded into the same error path as an error
                // string; null means the acknowledgement was sent.
                try { ack_error = _sendAcks(item.GrantIds, item.RevokedIds, item.RefusedIds, item.RefusedReason); } catch (Exception ex) { ack_error = ex.Message; }
                if (ack_error != null) _log("device approval: acknowledgement not sent (" + ack_error + ") - the relayer sends the grants again");
            }
            SetStage("saving / notifications");
            foreach (Action act in item.Callbacks)
            {
                // Each delivery action is isolated so one failure does not skip the rest.
                try { act(); } catch (Exception ex) { _log("device approval: " + ex.Message); }
            }
        }
    }
}
