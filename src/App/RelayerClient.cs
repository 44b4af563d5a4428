using System;
using System.Collections.Generic;
using Firewall;

namespace App
{
    /// <summary>
    /// The device side of device approval: the agent asks the relayer's `unlock_*`
    /// endpoints to enrol the device, poll for grants and acknowledge them.
    /// </summary>
    internal static class RelayerClient
    {
        /// <summary>base of the approval page an operator opens to grant a device</summary>
        public const string UnlockUrlPrefix = "https://quametix.example/unlock.html#e=";

        /// <summary>
        /// Upper bound for the hours an enrolment may request; nothing here enforces it, so callers
        /// must clamp before calling BeginEnrolment.
        /// </summary>
        public const int MaxEnrolHours = 25;

        /// <summary>Minutes an enrolment code stays valid when the relayer names no expiry.</summary>
        public const int ExpiryMinutes = 15;

        /// <summary>HTTP timeout in seconds for a relayer request.</summary>
        public const int RequestTimeout = 30;

        /// <summary>Sends a request to the relayer and returns its answer.</summary>
        public static Func<Dictionary<string, object>, int, Dictionary<string, object>> Transport = (payload, timeout) => RelayClient.SendRequest(payload, timeout, false);

        /// <summary>Shared call for the approval endpoints. On failure returns null with a
        /// reason for the audit log; on success returns the relayer's answer.</summary>
        public static Dictionary<string, object> SendCommand(string cmd, Dictionary<string, object> payload, out string error)
        {
            error = null;
            // The caller's dictionary is reused, not copied, so a passed payload comes back
            // carrying the "cmd" key.
            Dictionary<string, object> data = payload ?? new Dictionary<string, object>();
            data["cmd"] = cmd;
            Dictionary<string, object> answer;
            try
            {
                // Any exception from the transport is turned into an error string; no exception
                // leaves this method.
                answer = Transport(data, RequestTimeout);
            }
            catch (Exception ex)
            {
                error = "the Quametix relayer cannot be reached (" + ex.Message + ")";
                return null;
            }
            if (answer == null) { error = "no answer from the Quametix relayer"; return null; }
            // Checked before the "error" field so an older relayer is reported as lacking the
            // feature rather than with its raw error text.
            if (ApprovalStore.IsUnsupportedReply(answer)) { error = "the relayer does not support device approval yet"; return null; }
            if (ApprovalStore.GetString(answer, "error").Length > 0)
            {
                // Example: error "denied" with reason "expired" becomes "denied (expired)"; an
                // empty reason adds nothing.
                error = ApprovalStore.GetString(answer, "error") + (ApprovalStore.GetString(answer, "reason").Length > 0 ? " (" + ApprovalStore.GetString(answer, "reason") + ")" : "");
                return null;
            }
            // An answer without an error is still rejected unless it explicitly reports success.
            if (!ApprovalStore.IsOk(answer)) { error = "the relayer did not confirm the request"; return null; }
            return answer;
        }

        /// <summary>
        /// Enrol this device with the operator's account under the chosen device name.
        /// Returns false - with a reason for the audit log - when the relayer cannot be
        /// reached or the answer is unusable.
        /// </summary>
        public static bool BeginEnrolment(string device_name, string ports, int hours,
            out string enroll_code, out string enroll_url, out DateTime expires, out string error)
        {
            // All out values are set first so every early return leaves them defined.
            enroll_code = enroll_url = null;
            expires = DateTime.MinValue;
            string cmd = "unlock_enroll";
            Dictionary<string, object> answer = SendCommand(cmd, new Dictionary<string, object>
            {
                { "device_name", device_name ?? "" },
                { "ports", ports ?? "" },
                { "hours", hours },
                { "label", Environment.MachineName }
            }, out error);
            if (answer == null) return false;
            enroll_code = ApprovalStore.GetString(answer, "enroll_code").Trim();
            // A blank or over-long code (more than 120 characters after trimming) fails the whole
            // enrolment.
            if (enroll_code.Length == 0 || enroll_code.Length > 120)
            {
                error = "the relayer sent no enrolment code";
                return false;
            }
            enroll_url = ApprovalStore.GetString(answer, "enroll_url").Trim();
            // A URL on another host is not used: accept only a Quametix page that carries
            // this code - otherwise the URL is built from the code.
            if (!IsTrustedEnrolUrl(enroll_url, enroll_code)) enroll_url = UnlockUrlPrefix + Uri.EscapeDataString(enroll_code);
            expires = ApprovalStore.ParseUtc(ApprovalStore.GetString(answer, "expires"));
            // A missing or unparsable expiry falls back to now plus ExpiryMinutes, in UTC.
            if (expires == DateTime.MinValue) expires = DateTime.UtcNow.AddMinutes(ExpiryMinutes);
            return true;
        }

        /// <summary>True when the relayer-given enrolment URL may be shown to the operator:
        /// HTTPS on quametix.example, carrying this code.</summary>
        public static bool IsTrustedEnrolUrl(string url, string code)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            if (uri.Scheme != "https") return false;
            string host = uri.Host.ToLowerInvariant();
            // The leading dot in the suffix stops a host such as "evilquametix.example" from
            // matching.
            if (host != "quametix.example" && !host.EndsWith(".quametix.example")) return false;
            // The code may appear either escaped or raw in the URL; either form is accepted.
            return url.IndexOf(Uri.EscapeDataString(code ?? ""), StringComparison.Ordinal) >= 0
                || url.IndexOf(code ?? "", StringComparison.Ordinal) >= 0;
        }

        /// <summary>Ask the relayer for this device's approval state.</summary>
        public static Dictionary<string, object> PollUnlock(out string error)
        {
            return SendCommand("unlock_poll", new Dictionary<string, object>(), out error);
        }

        /// <summary>Plain poll without a long-poll hold; the answer is returned unchecked.</summary>
        public static Dictionary<string, object> PollUnlockRaw(out string error)
        {
            error = null;
            try
            {
                // Unlike PollUnlock, no error or ok check is applied, so a relayer error answer is
                // returned as a normal dictionary.
                Dictionary<string, object> answer = Transport(new Dictionary<string, object> { { "cmd", "unlock_poll" } }, RequestTimeout);
                if (answer == null) error = "no answer";
                return answer;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>Long-poll answer with the default wait.</summary>
        public static Dictionary<string, object> PollSince(int idle_seconds, string since, out string error)
        {
            return SendPoll(idle_seconds, since, 0, out error);
        }

        /// <summary>The HTTP timeout for a poll that asks the relayer to hold up to
        /// idle_seconds - the wait itself first, so a held answer still has time to travel.</summary>
        public static int ComputePollTimeout(int idle_seconds, int wait_seconds)
        {
            // Example: idle 60 and wait 10 gives 60+15+10 = 85 s; wait is clamped to 0..30, and
            // idle 0 or less gives the plain 30 s.
            return idle_seconds > 0 ? (idle_seconds + 15 + Math.Max(0, Math.Min(RequestTimeout, wait_seconds))) : RequestTimeout;
        }

        /// <summary>Long poll: asks the relayer to hold the answer up to idle_seconds and
        /// passes the last marker seen as "since".</summary>
        public static Dictionary<string, object> SendPoll(
            int idle_seconds, string since, int wait_seconds, out string error)
        {
            error = null;
            Dictionary<string, object> data = new Dictionary<string, object>{ { "cmd", "unlock_poll" }, { "lp", 1 } };
            // "since" is only sent together with a hold; a poll without a hold ignores the marker.
            if (idle_seconds > 0)
            {
                data["wait"] = idle_seconds;
                if (!string.IsNullOrEmpty(since)) data["since"] = since;
            }
            try
            {
                // The timeout counts from idle_seconds, not from wait_seconds; wait_seconds only
                // pads it.
                Dictionary<string, object> answer = Transport(data, ComputePollTimeout(idle_seconds, wait_seconds));
                if (answer == null) error = "no answer";
                return answer;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>Acknowledge granted and revoked grants.</summary>
        public static bool AcknowledgeGrants(IList<string> grant_ids, IList<string> revoked_ids, out string error)
        {
            return SendAcknowledgement(grant_ids, revoked_ids, null, null, out error);
        }

        /// <summary>Acknowledge an approval - grant_ids (grants now active on this device),
        /// revoked_ids (grants that were revoked), refused_ids plus a reason (grants this
        /// device declined).</summary>
        public static bool SendAcknowledgement(IList<string> grant_ids, IList<string> revoked_ids,
            IList<string> refused_ids, string refused_reason, out string error)
        {
            error = null;
            // Nothing is sent when there is no grant and no revocation, even if refused ids are
            // given, so refusals alone are never acknowledged.
            if ((grant_ids == null || grant_ids.Count == 0) && (revoked_ids == null || revoked_ids.Count == 0)) return true;
            // Revoked ids are also listed in grant_ids; Distinct removes an id that appears in
            // both lists.
            string[] distinct_grants = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Concat(grant_ids ?? new string[0], revoked_ids ?? new string[0])));
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "grant_ids", string.Join(",", distinct_grants) },
                { "revoked_ids", string.Join(",", System.Linq.Enumerable.ToArray(revoked_ids ?? new string[0])) }
            };
            if (refused_ids != null && refused_ids.Count > 0)
            {
                payload["refused_ids"] = string.Join(",", System.Linq.Enumerable.ToArray(refused_ids));
                payload["refused_reason"] = refused_reason ?? "";
            }
            return SendCommand("unlock_ack", payload, out error) != null;
        }

        /// <summary>Send an operator action for a device to the relayer.</summary>
        public static bool SendDeviceAction(string device_id, string action, string device_name, out string error)
        {
            string cmd = "unlock_device";
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "device_id", device_id ?? "" }, { "action", action ?? "" }, { "device_name", device_name ?? "" }
            };
            return SendCommand(cmd, payload, out error) != null;
        }
    }
}
