/*
 * Decides whether protection may run, from a machine-bound licence stored in ProtectionSettings. A
 * machine id is hashed from the Windows MachineGuid and the firmware system UUID. Server answers
 * arrive through RelayClient and are RSA-verified against the embedded public key. Before Accept
 * stores an answer, it must name this machine id and the stored key, and a fresh answer must also
 * carry its request's nonce. Decide combines the stored licence, the no-key grace period, a clock
 * check and the last good check into an active flag and a status text, which Refresh caches for
 * ten seconds. MonitorLicense is the periodic entry point and rechecks with the server every six
 * hours.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using Firewall;
using App.Controls;

namespace App
{
    // The licence: a key created for one computer. The server signs "this key belongs to this
    // computer, until this date"; the signature check for that is here, with the shipped public
    // key. Without a valid answer protection stops after a few days - the licence can never be
    // removed by editing a file or setting the clock back.
    static class LicenseManager
    {
        const string PublicKey = "<RSAKeyValue><Modulus>4GG9uRjpwTdleD4UoSCSW+Je2g3Yy3XSHmtZCQMG/ZaFqANDet6GcLblJC3fLB41ZLVRbIj/CJ+Dv3SxNiBjoVXv7fZ3VxjjgUapI5PtA1t2tLFU8lWf1I3IOo2gRRvG/PSlHxOfomgXDu8GUqWe0rVQ7onJ+KoKNI9nXxR+NGwZQymTqEkPmtOJSLVkWPzlEvq64OfKUuCn0d3ka37IPXChEEProKsNcpXw9GktKP+YibiQKJPVvaZ5TUma7kf+w4swiDP8H1stHQLmvEn8u+JAmbvBsCK5vL+rFSYruU9DAlSHlIJ41t4gB3sXMGipOsVjFhpBaeZSC/5VXdPDVQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Days allowed without any key before protection stops.
        /// </summary>
        public const int NoKeyGraceDays = 7;
        public const string PaymentServiceError = "The payment service could not complete this right now. Nothing was changed or charged - please try again later, or contact support (Help > Report a bug) if it happens again.";
        public const string LicenseServerUnreachable = "The Quametix license server cannot be reached right now - please try again in a few minutes. Nothing was changed.";
        public const string LicenseAnswerPending = "The license server's answer did not arrive. Please look at Help > License in a few minutes before you try again - the change may have gone through.";
        public const string ProPlanNote = "part of the Quametix Pro plan - Help > License";
        public const string TrialEmailPrompt = "E-mail for trial reminders (optional):";
        public const string TrialEmailHint = "For reminders about your trial - never shared.";

        /// <summary>
        /// Base64 of the full SHA-256 machine hash. The fingerprint is the first 16 hex digits of
        /// the same hash in four dash-separated groups. Ensure fills both once.
        /// </summary>
        static string machineId;
        static string fingerprint;
        /// <summary>
        /// Time of the last Decide run; Refresh reuses the cached results for ten seconds after it.
        /// </summary>
        static DateTime refreshedAt;
        static bool active;

        /// <summary>
        /// Reads raw firmware tables. With a null buffer it returns the size needed, and 0 means
        /// failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
        static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[] buffer, uint size);

        public static string MachineId { get { Ensure(); return machineId; } }
        public static string Fingerprint { get { Ensure(); return fingerprint; } }

        static void Ensure()
        {
            // Computed once per process; later calls return at once.
            if (machineId != null) return; string guid = null;
            try
            {
                // The 64-bit registry view is opened explicitly so a 32-bit process reads the real
                // MachineGuid rather than a redirected key.
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                using (RegistryKey c = k.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                    guid = c == null ? null : c.GetValue("MachineGuid") as string;
            }
            catch {}
            // Falls back to the computer name when MachineGuid is missing, and to an empty
            // hardware part when no firmware UUID is found. Either fallback gives a different
            // machine id.
            string anchor = "quametix-machine:" + (guid ?? Environment.MachineName).ToLowerInvariant() + "|" + (HardAnchor() ?? "");
            byte[] h;
            using (SHA256 sha = SHA256.Create())
                h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(anchor));
            // Example: hash bytes 3F A0 12 34 56 78 9A BC give the fingerprint
            // 3FA0-1234-5678-9ABC.
            string hex = BitConverter.ToString(h).Replace("-", "");
            fingerprint = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4); machineId = Convert.ToBase64String(h);
        }

        // The system UUID from the firmware's SMBIOS table; an all-equal value is no real one.
        static string HardAnchor()
        {
            try
            {
                // Selects the raw SMBIOS provider.
                const uint RSMB = 0x52534D42;
                uint size = GetSystemFirmwareTable(RSMB, 0, null, 0);
                if (size == 0) { return null; }
                byte[] t = new byte[size];
                if (GetSystemFirmwareTable(RSMB, 0, t, size) == 0) { return null; }
                // The buffer starts with an 8-byte header whose bytes 4 to 7 hold the length of
                // the structure data that follows. The walk stays inside both that length and the
                // buffer.
                int off = BitConverter.ToInt32(t, 4);
                int p = 8;
                int end = Math.Min(t.Length, 8 + off);
                // Each structure is a formatted area (type byte, length byte, then fields)
                // followed by a string set that ends in two zero bytes.
                while (p + 4 <= end)
                {
                    int type = t[p];
                    int len = t[p + 1];
                    if (len < 4) break;
                    // Type 1 is System Information. Its UUID is 16 bytes at offset 8, so the
                    // formatted length must be at least 24.
                    if (type == 1 && len >= 24)
                    {
                        byte[] uuid = new byte[16];
                        Array.Copy(t, p + 8, uuid, 0, 16);
                        bool allSame = true;
                        for (int i = 1; i < 16; i++)
                            if (uuid[i] != uuid[0]) { allSame = false; break; }
                        // Treating such a value as absent leaves only the registry part in the
                        // anchor, so machines that share it do not share an id.
                        if (allSame) return null;
                        return BitConverter.ToString(uuid);
                    }
                    // Type 127 is the end-of-table marker.
                    if (type == 127) break;
                    int q = p + len;
                    while (q + 1 < end && (t[q] != 0 || t[q + 1] != 0)) q++;
                    p = q + 2;
                }
            }
            catch {}
            return null;
        }

        /// <summary>
        /// Empty when no key has been entered; the rest of the class reads length 0 as no key.
        /// </summary>
        public static string Key { get { return ProtectionSettings.GetString("LicenseKey", ""); } }

        /// <summary>
        /// Re-verifies the stored licence on every read, without a nonce check. A stored answer for
        /// another machine or an older key therefore gives null.
        /// </summary>
        public static LicenseInfo Last
        {
            get
            {
                string data = ProtectionSettings.GetString("LicenseData", "");
                string sig = ProtectionSettings.GetString("LicenseSig", "");
                if (data.Length == 0 || sig.Length == 0) return null;
                return Verify(data, sig, null);
            }
        }

        /// <summary>
        /// Any exception, such as a malformed key or signature, counts as a failed check.
        /// </summary>
        internal static bool VerifySignature(string data, byte[] sig)
        {
            try
            {
                // Provider type 24 is the enhanced RSA and AES provider, which supports SHA-256.
                // PersistKeyInCsp false keeps the imported key out of the key store.
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKey);
                    return rsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(data ?? ""), "SHA256", sig);
                }
            }
            catch { return false; }
        }

        static LicenseInfo Verify(string data, string sigB64, string nonce)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKey);
                    if (!rsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(data), "SHA256", Convert.FromBase64String(sigB64))) return null;
                }
                // Fields as read here: 0 format tag, 1 machine id, 2 key, 3 status, 4 expiry date,
                // 5 plan, 6 licensee, 7 commercial flag, 8 trial flag, 9 issue time, 10 nonce, 11
                // reason, and an optional 12 feature list.
                string[] f = data.Split('|');
                if (f.Length < 12 || f[0] != "QUAMETIX-LICENSE-1") return null;
                // Values are unescaped only after the split, so an escaped '|' inside a value
                // cannot shift the fields.
                for (int i = 0; i < f.Length; i++) f[i] = Uri.UnescapeDataString(f[i]);
                if (f[1] != MachineId) return null;
                // Stored answers are read back with a null nonce, so only fresh server answers are
                // tied to their request.
                if (nonce != null && f[10] != nonce) return null;
                LicenseInfo info = new LicenseInfo
                {
                    IsGenuine = true,
                    Status = f[3],
                    PlanName2 = f[5],
                    LicenseeName = f[6],
                    IsCommercial = f[7] == "1",
                    IsTrial = f[8] == "1",
                    Reason = f[11],
                    FeatureList = f.Length > 12 ? f[12] : ""
                };
                // an unparsable date is 'no date', not an ended licence
                DateTime ends;
                info.ExpiresOn = DateTime.TryParseExact(f[4], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out ends) ? (DateTime?)ends : null;
                DateTime issued;
                // An unparsable issue time gives MinValue. Decide falls back to this time when no
                // LicenseOkUtc is stored, and MinValue then counts as more than seven days ago.
                info.LastVerifiedUtc = DateTime.TryParseExact(f[9], "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out issued) ? issued : DateTime.MinValue;
                // The comparison ignores case; SaveLicenseKey stores keys upper-cased.
                if (!String.Equals(f[2], Key, StringComparison.OrdinalIgnoreCase)) return null;
                // Expiry is compared with today's local date and is inclusive: a licence whose end
                // date is today is still usable.
                info.IsUsable = info.Status == "active" && (!info.ExpiresOn.HasValue || info.ExpiresOn.Value >= DateTime.Today);
                return info;
            }
            catch { return null; }
        }

        /// <summary>
        /// An empty list means no restriction, so every feature is allowed. Wrapping both sides in
        /// commas makes 'scan' match ',scan,' but not ',rescan,'.
        /// </summary>
        public static bool HasFeature(string feature)
        {
            Refresh();
            if (boundMachines.Length == 0) return true;
            return ("," + boundMachines + ",").IndexOf("," + feature + ",", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string BuyUrl
        {
            get
            {
                // The base address can be overridden in settings. The key is always appended, and
                // the current plan only for a stored non-trial licence. A base with no '?' gets
                // '?key=', one with a query gets '&key='.
                string u = ProtectionSettings.GetString("BuyUrl", "https://quametix.example/buy.html");
                LicenseInfo li = Last;
                string cur = li != null && !li.IsTrial && li.PlanName2.Length > 0 ? li.PlanName2 : "";
                return u + (u.Contains("?") ? "&" : "?") + "key=" + Uri.EscapeDataString(Key) + (cur.Length > 0 ? "&current=" + Uri.EscapeDataString(cur) : "");
            }
        }
        public static string ManageUrl { get { return ProtectionSettings.GetString("LicenseManageUrl", ""); } }
        public static bool Paid { get { return ProtectionSettings.GetString("LicensePaid", "") == "1"; } }

        /// <summary>
        /// Sends a plan change through the relay with a 60-second timeout. The computer count is
        /// sent as invariant text, so 5 is always '5'.
        /// </summary>
        public static Dictionary<string, object> BuildPlanRequest(string action, string plan, string billing, int computers)
        {
            Dictionary<string, object> q = new Dictionary<string, object>();
            q.Add("cmd", "plan");
            q.Add("action", action);
            q.Add("plan", plan ?? "");
            q.Add("billing", billing ?? "");
            q.Add("computers", computers.ToString(CultureInfo.InvariantCulture));
            return RelayClient.SendRequest(q, 60, false);
        }

        /// <summary>
        /// Messages that look like payment-provider ids (a prefix such as 'sub_' followed by six or
        /// more letters or digits) or HTTP status errors are replaced by fixed text; other messages
        /// pass through trimmed. Example: 'error 404: sub_abc123 not found' matches and contains
        /// 'not found', so the subscription text is returned.
        /// </summary>
        public static string FriendlyServerError(string msg)
        {
            string t = (msg ?? "").Trim();
            if (t.Length == 0) return t;
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"\b(sub|ctm|cus|txn|pri|pro|apikey)_[0-9a-z]{6,}", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                || System.Text.RegularExpressions.Regex.IsMatch(t, @"\berror\s*[1-5]\d\d\b|\b[1-5]\d\d\s*(error|not found)|\bHTTP\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return t.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "Your subscription could not be found at our payment provider. Please contact support (Help > Report a bug) - nothing was changed or charged."
                    : PaymentServiceError;
            return t;
        }

        public static string PlanName { get { LicenseInfo li = Last; return li != null && li.PlanName2.Length > 0 ? li.PlanName2 : ""; } }

        public static bool Active { get { Refresh(); return active; } }
        public static string StateText { get { Refresh(); return stateText; } }

        /// <summary>
        /// Makes the next Active or StateText read run Decide again.
        /// </summary>
        public static void InvalidateCache() { refreshedAt = DateTime.MinValue; }

        static void Refresh()
        {
            // Within this ten-second window, settings changes are not seen unless InvalidateCache
            // is called.
            if ((DateTime.UtcNow - refreshedAt).TotalSeconds < 10) return;
            string s; bool a = Decide(out s);
            string ob = "";
            // The feature list comes only from a verified stored licence for the current key. With
            // no key or no valid licence it stays empty, which HasFeature reads as all features
            // allowed.
            try { if (Key.Length > 0) { LicenseInfo li = Last; if (li != null) ob = li.FeatureList ?? ""; } } catch {}
            active = a; stateText = s; boundMachines = ob; refreshedAt = DateTime.UtcNow;
        }

        static bool Decide(out string text)
        {
            DateTime now = DateTime.UtcNow;
            // LicenseSeenUtc holds UTC ticks and only moves forward. Missing or unparsable text
            // gives MinValue, so the first run passes the clock check.
            long seenTicks; DateTime seen = long.TryParse(ProtectionSettings.GetString("LicenseSeenUtc", ""), out seenTicks) ? new DateTime(seenTicks, DateTimeKind.Utc) : DateTime.MinValue;
            // Allows two hours of drift. A stored time more than two hours ahead of now means the
            // clock went back, and protection stops.
            if (seen > now.AddHours(2)) { text = "The computer's clock is behind the last licence check - set the correct time."; return false; }
            // Written at most once an hour, and only forward, because a time behind the stored one
            // never passes this test.
            if ((now - seen).TotalHours >= 1) { try { ProtectionSettings.SetString("LicenseSeenUtc", now.Ticks.ToString(CultureInfo.InvariantCulture)); } catch {} }
            string why;
            // While a pending trial start is waiting, its error or its waiting text is shown
            // instead of the grace countdown.
            if (Key.Length == 0 && Preinstall.Waiting) { why = Preinstall.Error; text = why.Length > 0 ? "The free 30-day trial could not be started (" + why + ") - Help > License." : Preinstall.WaitText; return false; }
            if (Key.Length == 0)
            {
                long startedTicks;
                if (!long.TryParse(ProtectionSettings.GetString("LicenseNoKeySince", ""), out startedTicks))
                {
                    // The first read with no key starts the grace period and stores its start.
                    startedTicks = now.Ticks;
                    try { ProtectionSettings.SetString("LicenseNoKeySince", startedTicks.ToString(CultureInfo.InvariantCulture)); } catch {}
                }
                // Whole elapsed days are truncated. After 2.9 days, left is 7 - 2 = 5; after 7
                // full days, left is 0 and protection stops.
                int left = NoKeyGraceDays - (int)(now - new DateTime(startedTicks, DateTimeKind.Utc)).TotalDays;
                text = left > 0 ? ("No license key - enter one within " + left + " day" + (left == 1 ? "" : "s") + " (Help > License).")
                                : "No license key - protection is stopped. Enter your key: Help > License.";
                return left > 0;
            }
            LicenseInfo info = Last;
            if (info == null) { text = "The license has not been checked yet - Help > License > Check license."; return false; }
            if (!info.IsUsable)
            {
                // An active licence past its end date reports that date. Any other unusable
                // licence shows the server's reason or a generic text.
                text = info.ExpiresOn.HasValue && info.Status == "active"
                    ? (info.IsTrial ? "The trial ended on " : "The license ended on ") + info.ExpiresOn.Value.ToString("yyyy-MM-dd") + " - protection is stopped."
                    : (info.Reason.Length > 0 ? info.Reason : "The license is not valid") + " - protection is stopped.";
                return false;
            }
            long okTicks;
            // LicenseOkUtc, written by Accept only for usable answers, is preferred over the
            // licence's own issue time.
            DateTime lastOk = long.TryParse(ProtectionSettings.GetString("LicenseOkUtc", ""), out okTicks) ? new DateTime(okTicks, DateTimeKind.Utc) : info.LastVerifiedUtc;
            double d = (now - lastOk).TotalDays;
            // More than seven days without a usable answer stops protection. For example, 7.5 days
            // passes the test and the text says 7 days.
            if (d > 7) { text = "The license server could not be reached for " + (int)d + " days - protection is stopped until it is reached again."; return false; }
            System.Text.StringBuilder sb = new System.Text.StringBuilder(info.IsTrial ? "Trial" : "Licensed");
            if (!info.IsTrial && info.LicenseeName.Length > 0) sb.Append(" to " + info.LicenseeName);
            if (info.ExpiresOn.HasValue)
            {
                // Counted against today's local date. A non-trial licence more than 30 days from
                // its end shows the date; a trial or a near end shows a countdown.
                int left = (int)(info.ExpiresOn.Value - DateTime.Today).TotalDays;
                sb.Append(!info.IsTrial && left > 30 ? " until " + info.ExpiresOn.Value.ToString("yyyy-MM-dd") : " - " + left + " day" + (left == 1 ? "" : "s") + " left");
            }
            // Adds a warning after one day: at 3.4 days it reads '3 days - 4 left'.
            if (d > 1) sb.Append(" (server not reached for " + (int)d + " days - " + (7 - (int)d) + " left)");
            text = sb.ToString(); return true;
        }

        // A fresh random value per request - an answer is only taken for the request it belongs to.
        static string Nonce()
        {
            byte[] b = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(b);
            return Convert.ToBase64String(b);
        }

        // Checks a server answer and, if it is genuine, stores it.
        static LicenseInfo Accept(Dictionary<string, object> answer, string nonce, out string why)
        {
            why = null;
            // Fields read from the answer: 'license' is the signed data, 'sig' its Base64
            // signature, 'error' a server message, and 'manage' and 'paid' account details.
            string data = Body(answer, "license");
            string sig = Body(answer, "sig");
            if (data.Length == 0)
            {
                why = Body(answer, "error").Length > 0 ? Body(answer, "error") : "the license server sent no license";
                return null;
            }
            LicenseInfo info = Verify(data, sig, nonce);
            // A rejected answer leaves the stored settings unchanged. It writes a note telling
            // which binding failed: format, machine id, key or nonce.
            if (info == null)
            {
                why = "the answer is not a genuine Quametix license (wrong signature or not for this computer)";
                string[] f = data.Split('|');
                try
                {
                    ProblemReporter.SaveProblemNote("license-answer", "The license server's answer was not accepted",
                        "License.Store: " + why + ".\r\nFormat: " + (f.Length > 0 ? f[0] : "") + ", fields: " + f.Length
                        + ", signature: " + (sig.Length > 0 ? sig.Length + " characters" : "missing")
                        + "\r\nIssued for this computer: " + (f.Length > 1 ? (Uri.UnescapeDataString(f[1]) == MachineId ? "yes" : "NO") : "?")
                        + ", for this key: " + (f.Length > 2 ? (String.Equals(Uri.UnescapeDataString(f[2]), Key, StringComparison.OrdinalIgnoreCase) ? "yes" : "NO") : "?")
                        + ", answer to this request: " + (f.Length > 10 ? (Uri.UnescapeDataString(f[10]) == nonce ? "yes" : "NO (replayed / old answer)") : "?")
                        + "\r\nServer: " + RelayClient.Host + ":" + RelayClient.Port,
                        null, false);
                }
                catch {}
                return null;
            }
            // Any genuine answer for this machine and key is stored, even one that is not usable,
            // so Decide can show its reason.
            ProtectionSettings.SetString("LicenseData", data);
            ProtectionSettings.SetString("LicenseSig", sig);
            ProtectionSettings.SetString("LicenseManageUrl", Body(answer, "manage"));
            ProtectionSettings.SetString("LicensePaid", Body(answer, "paid") == "True" ? "1" : "");
            // LicenseOkUtc moves only for usable answers and drives the seven-day offline limit.
            // LicenseCheckedUtc moves for every accepted answer and drives the six-hour recheck.
            if (info.IsUsable) ProtectionSettings.SetString("LicenseOkUtc", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            ProtectionSettings.SetString("LicenseCheckedUtc", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            InvalidateCache();
            if (!info.IsUsable) why = info.Reason.Length > 0 ? info.Reason : "the license is not valid";
            return info;
        }

        // Body() reads an answer's field as text.
        static string Body(Dictionary<string, object> m, string key)
        {
            object v;
            // A null map, a missing key and a null value all read as empty text.
            return m != null && m.TryGetValue(key, out v) && v != null ? v.ToString() : "";
        }

        public static LicenseInfo CheckWithServer(out string why)
        {
            if (Key.Length == 0) { why = "no license key"; return null; }
            string nonce = Nonce();
            Dictionary<string, object> m;
            // Certificate trust failures are rethrown to the caller; every other failure becomes a
            // reason.
            try { Dictionary<string, object> f = new Dictionary<string, object>(); f.Add("cmd", "license"); f.Add("nonce", nonce); m = RelayClient.SendRequest(f, 30, false); }
            catch (RelayClient.CertificateTrustException) { throw; }
            catch (Exception ex) { why = "the license server cannot be reached: " + ex.Message; return null; }
            return Accept(m, nonce, out why);
        }

        public static LicenseInfo StartTrial(out string why, string via = null, string partner = null, string email = null)
        {
            string nonce = Nonce();
            Dictionary<string, object> answer, request;
            string mail;
            Dictionary<string, object> f = new Dictionary<string, object>();
            f.Add("cmd", "trial");
            f.Add("nonce", nonce);
            request = f;
            if (!String.IsNullOrEmpty(via)) request["via"] = via;
            if (!String.IsNullOrEmpty(partner)) request["partner"] = partner;
            // The address is added only when valid and non-empty; an invalid one is dropped
            // without failing the trial.
            if (ValidateTrialEmail(email, out mail) == null && mail.Length > 0) request["email"] = mail;
            try { answer = RelayClient.SendRequest(request, 30, true); }
            catch (RelayClient.CertificateTrustException) { throw; }
            catch (Exception ex) { why = "the license server cannot be reached: " + ex.Message; return null; }
            // The new key is saved before verification, because Verify compares the answer's key
            // field with the stored key.
            if (Body(answer, "key").Length == 0) { why = Body(answer, "error").Length > 0 ? Body(answer, "error") : "no trial was started"; return null; }
            string newKey = Body(answer, "key");
            SaveLicenseKey(newKey);
            if (Body(answer, "token").Length > 0) RelayClient.SetToken(Body(answer, "token"));
            return Accept(answer, nonce, out why);
        }

        public static string ValidateTrialEmail(string raw, out string email)
        {
            email = (raw ?? "").Trim();
            if (email.Length == 0) return null; if (email.Length > 254 || email.IndexOfAny(new[] { ';', '|', '<', '>', ',', '"', '\r', '\n', '\t' }) >= 0
                || !System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s=+\-][^@\s]*@[^@\s]+\.[A-Za-z]{2,}$"))
            { email = ""; return "Please check the e-mail address for trial reminders - or leave it empty."; }
            return null;
        }

        public static bool SetPartnerCode(string code, out string why)
        {
            // An empty result from NormalizeCode counts as an invalid code.
            why = null; code = Preinstall.NormalizeCode(code);
            if (code.Length == 0) { why = "A partner code has letters and digits only (at most 16)."; return false; }
            if (Key.Length == 0) { why = "Start the free trial first - then add the partner code."; return false; }
            Dictionary<string, object> m;
            try { Dictionary<string, object> f = new Dictionary<string, object>(); f.Add("cmd", "partner_set"); f.Add("partner", code); m = RelayClient.SendRequest(f, 30, false); }
            catch (Exception ex) { why = "The Quametix server cannot be reached: " + ex.Message; return false; }
            // The partner code the server sends back is stored even when an error is also
            // returned.
            if (Body(m, "partner").Length > 0) ProtectionSettings.SetString("ReferralPartner", Body(m, "partner"));
            if (Body(m, "error").Length > 0) { why = Body(m, "error"); return false; }
            return true;
        }

        // Stores a licence key.
        public static void SaveLicenseKey(string key)
        {
            // Keys are trimmed and upper-cased; saving the same key again changes nothing.
            key = (key ?? "").Trim().ToUpperInvariant();
            // A new key clears the stored licence, so Last returns null until the server is asked.
            if (key == Key) return; ProtectionSettings.SetString("AiRelayToken", ""); ProtectionSettings.SetString("LicenseData", ""); ProtectionSettings.SetString("LicenseSig", ""); ProtectionSettings.SetString("LicenseKey", key); InvalidateCache();
        }

        public static void MonitorLicense(Action<string> log)
        {
            // A failed trial start does not stop the licence check.
            try { Preinstall.TryStartTrial(log); }
            catch {}
            try
            {
                long ckTicks;
                DateTime checkedAt = long.TryParse(ProtectionSettings.GetString("LicenseCheckedUtc", ""), out ckTicks) ? new DateTime(ckTicks, DateTimeKind.Utc) : DateTime.MinValue;
                // Rechecks at most every six hours. A failed check leaves LicenseCheckedUtc
                // unchanged, so the next call tries again.
                if ((DateTime.UtcNow - checkedAt).TotalHours >= 6 && Key.Length > 0)
                {
                    string why; LicenseInfo info = null;
                    try { info = CheckWithServer(out why); } catch (Exception ex) { why = ex.Message; }
                    if (why != null && log != null) log("license check: " + why);
                }
                // Clears the cache so Active reflects this check at once.
                InvalidateCache();
                bool now = Active;
                // Logs only changes. licenceSeen starts true, so an inactive first run is logged
                // and an active one is not.
                if (now != licenceSeen && log != null) log(now ? "license: valid - protection active (" + StateText + ")" : "license: " + StateText);
                licenceSeen = now;
            }
            catch {}
        }

        static string stateText = "";
        static string boundMachines = "";
        static bool licenceSeen = true;

        /// <summary>
        /// Only Verify creates instances here, each with IsGenuine set to true.
        /// </summary>
        public sealed class LicenseInfo
        {
            public bool IsUsable, IsGenuine;
            public DateTime? ExpiresOn;
            public bool IsCommercial, IsTrial;
            public DateTime LastVerifiedUtc;
            public string Status = "", LicenseeName = "", PlanName2 = "", Reason = "", FeatureList = "";
        }
    }
}
