using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Firewall;
using App;

namespace WebFilter
{
    // Checks an unlock proof: a WebAuthn assertion the phone made over the unlock details
    // (ports, address, hours and expiry), verified against the phone's pinned key.
    internal static class UnlockProof2
    {
        public const int ClockSkewMinutes = 2;    // how long after its expiry a proof is still accepted
        public const int MaxFutureMinutes = 10;   // how far ahead of this clock an expiry may lie
        public const int DefaultMaxHours = 24;    // a phone's maximum grant life when it sets none
        public const int ChallengeLength = 15;

        // The ports of a request - a comma-separated list of 1..10 entries, "3389" or "80,3389",
        // each plain digits, within 1-65,535, no duplicates - or NULL if not.
        public static List<int> ParsePorts(string text)
        {
            List<int> ports = new List<int>();
            // Split always returns at least one entry, so empty or null text gives one empty part,
            // which the loop rejects.
            string[] parts = (text ?? "").Split(new char[] { ',' });
            if (parts.Length == 0 || parts.Length > 10)
                return null;

            foreach (string part in parts)
            {
                int port;
                // The digit check comes before parsing, and the length cap of 5 keeps the value
                // within int range.
                if (part.Length == 0 || part.Length > 5 || !part.All(char.IsDigit) ||
                    !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out port) ||
                    port < 1 || port > 65535 || ports.Contains(port))
                    return null;
                ports.Add(port);
            }
            return ports;
        }

        // A timestamp of exactly the parser's format as a UTC time - DateTime.MinValue if it is not.
        public static DateTime ParseExpiry(string text)
        {
            DateTime parsed;
            return DateTime.TryParseExact(
                text ?? "", "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)
                ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                : DateTime.MinValue;
        }

        // An address in its canonical form, lower-cased, so two spellings of one address compare equal.
        private static string NormalizeAddress(string address)
        {
            // When no canonical form is available, the trimmed text is compared instead.
            return (NetworkInfo.CanonicalAddress(address) ?? (address ?? "").Trim()).ToLowerInvariant();
        }

        // Check a request, or say what is wrong with it (English, one sentence).
        //     proof          the signed unlock details sent back by the phone
        //     rule           the request the proof is checked against (phone, address, ports)
        //     peer           the phone's entry in the pin store, or nothing if it is not known
        //     computer       this computer's name, which the proof has to carry
        //     seen           the nonces already accepted, mapped to when each expires
        //     now            this computer's clock in UTC
        // On success the result carries the hours, the signature counter, the nonce, the signed
        // ports ("3389" or "80,3389") and the proof's expiry.
        public static string VerifyProof(UnlockProof proof, FilterRule rule, PeerKey peer, string computer, IDictionary<string, DateTime> seen, DateTime now, out TokenInfo token)
        {
            token = null;

            if (proof == null)
                return "no proof";
            if (proof.Version != "1")
                return "unknown proof version '" + Clip(proof.Version) + "'";

            // An empty device id never matches, even when the rule's name is empty too.
            if (rule == null || proof.DeviceId.Length == 0 || proof.DeviceId != rule.Name)
                return "the proof is for another phone";

            if (peer == null)
                return "unknown phone";
            if (peer.KeyChanged)
                return "the relayer reported a changed key for this phone";
            if (!peer.Trusted)
                return peer.Tag.Length == 0 ? "no pinned key for this phone" : "the phone's key was not registered from this computer";

            // The computer name is compared in constant time. An empty name here rejects every
            // proof.
            if (string.IsNullOrEmpty(computer) || !CryptoHelper.ConstantTimeEqualsText(proof.Computer, computer))
                return "the proof is for another computer";

            // The address has to be public, and it has to equal the request's address once both
            // are normalised.
            if (!ApprovalStore.IsPublicAddress(proof.IpAddress) || NormalizeAddress(proof.IpAddress) != NormalizeAddress(rule.Path))
                return "the address " + Clip(rule.Path) + " is not the one the phone signed (" + Clip(proof.IpAddress) + ")";

            // The ports the phone asks for are the ones it signed.
            List<int> signedPorts = ParsePorts(proof.Ports);
            if (signedPorts == null)
                return "bad ports in the proof";

            // Every one of them has to be allowed for this phone...
            List<int> allowedPorts = ParsePorts(peer.Fingerprint) ?? new List<int>();
            if (signedPorts.Any((int port) => !allowedPorts.Contains(port)))
                return "ports " + proof.Ports + " are not all allowed for this phone (" + peer.Fingerprint + ")";

            // ...and, when the request names ports, they have to be exactly the signed ones.
            HashSet<int> grantedPorts = ProtectionSettings.ParsePortList(rule.Ports);
            // An empty port list in the request puts no limit beyond the phone's allowed ports. A
            // non-empty one must match the signed set exactly, ignoring order.
            if (rule.Ports.Trim().Length > 0 && (grantedPorts.Count != signedPorts.Count || signedPorts.Any((int port) => !grantedPorts.Contains(port))))
                return "the grant's ports (" + Clip(rule.Ports) + ") are not the signed ones (" + proof.Ports + ")";

            // How long the grant is good for - capped by this phone's maximum (72 at most).
            int hours;
            // The round-trip through ToString rejects spellings such as "024" or "+5".
            // NumberStyles.None also rejects a sign and spaces.
            if (!int.TryParse(proof.Hours, NumberStyles.None, CultureInfo.InvariantCulture, out hours) ||
                hours.ToString(CultureInfo.InvariantCulture) != proof.Hours || hours < 1)
                return "bad hours in the proof";
            // The phone's stored maximum is clamped to 1..72, and 0 falls back to 24. Stored 0
            // gives 24, 100 gives 72, 5 gives 5.
            int maxHours = Math.Max(1, Math.Min(72, peer.SuccessCount > 0 ? peer.SuccessCount : 24));
            if (hours > maxHours)
                return hours + " hours is above this phone's maximum (" + maxHours + ")";
            DateTime expires = UnlockProof2.ParseExpiry(proof.Expires);
            if (expires == DateTime.MinValue)
                return "bad expiry in the proof";
            // The proof is allowed 2 minutes past its expiry. An expiry of 10:00 is still good at
            // 10:02 and fails at 10:02:01.
            if (expires.AddMinutes(2) < now)
                return "the proof expired at " + proof.Expires + " (check this computer's clock)";
            // With now at 10:00, an expiry after 10:10 is refused.
            if (expires > now.AddMinutes(10))
                return "the proof's expiry " + proof.Expires + " is too far in the future";

            byte[] nonce = Base64Url.DecodeBase64Url(proof.Nonce, 16);
            // Re-encoding the decoded nonce has to give back the same text. Otherwise one nonce
            // could be written two ways and get past the replay lookup.
            if (nonce == null || nonce.Length != 16 || Base64Url.EncodeBase64Url(nonce) != proof.Nonce)
                return "bad nonce";
            DateTime usedUntil;
            // A nonce found in seen is rejected whatever expiry is stored for it.
            if (seen != null && seen.TryGetValue(proof.Nonce, out usedUntil))
                return "the proof was used before (replay)";

            // Bind the proof to the exact challenge: the clientData's challenge is base64url of the
            // SHA-256 of the unlock details.
            byte[] clientDataBytes = Base64Url.DecodeBase64Url(proof.ClientDataJson, 4096);
            if (clientDataBytes == null)
                return "clientDataJSON missing";
            Dictionary<string, object> clientData = null;
            // The strict UTF-8 decoder throws on invalid bytes. The catch turns that, and
            // malformed JSON, into a null object.
            try { clientData = new JavaScriptSerializer().DeserializeObject(new UTF8Encoding(false, true).GetString(clientDataBytes)) as Dictionary<string, object>; }
            catch { }
            if (clientData == null)
                return "clientDataJSON is not a JSON object";
            Func<string, string> getString = (string key) => { object value; return clientData.TryGetValue(key, out value) && value is string ? (string)value : ""; };
            if (getString("type") != "webauthn.get")
                return "clientData type is not webauthn.get";
            if (!CryptoHelper.IsAllowedOrigin(getString("origin")))
                return "origin " + Clip(getString("origin")) + " is not quametix.io";
            object crossOrigin;
            // An absent crossOrigin is accepted. A present one has to be the boolean false; a
            // string or true is rejected.
            if (clientData.TryGetValue("crossOrigin", out crossOrigin) && (!(crossOrigin is bool) || (bool)crossOrigin))
                return "cross-origin request";
            // The challenge is recomputed from the proof's own fields, so changing any unlock
            // detail after signing breaks the match.
            if (!CryptoHelper.ConstantTimeEqualsText(getString("challenge"), Base64Url.EncodeBase64Url(CryptoHelper.Sha256OfString(proof.BuildSignedMessage()))))
                return "the signed challenge does not match the unlock details";

            // The rpId hash, the flags, then the counter.
            byte[] authData = Base64Url.DecodeBase64Url(proof.AuthenticatorData, 16384);
            // 37 bytes is the smallest valid size: 32 + 1 + 4.
            if (authData == null || authData.Length < 37)
                return "authenticator data missing or too short";

            byte[] rpIdHash = new byte[32];
            Buffer.BlockCopy(authData, 0, rpIdHash, 0, 32);
            if (!CryptoHelper.ConstantTimeEquals(rpIdHash, CryptoHelper.Sha256OfString("quametix.io")))
                return "rpIdHash is not SHA-256(quametix.io)";

            byte flags = authData[32];
            // Bit 0x01 is user presence and 0x04 is user verification; both must be set.
            if ((flags & 0x01) == 0 || (flags & 0x04) == 0)
                return "user presence / verification (fingerprint, face, PIN) not confirmed";
            // Bit 0x40 marks attested credential data, which belongs to registration, not to an
            // assertion.
            if ((flags & 0x40) != 0)
                return "unexpected credential data in an unlock";

            // Authenticator data is big-endian: 32 bytes of rpId hash, one flags byte, then a
            // 4-byte counter at offsets 33-36. Bytes 00 00 01 02 give 258.
            uint counter = (uint)authData[33] << 24 | (uint)authData[34] << 16 | (uint)authData[35] << 8 | authData[36];

            string keyError;
            CoseKey key = CoseKey.Parse(Base64Url.DecodeBase64Url(peer.Tag, 2048), out keyError);
            if (key == null)
                return "the pinned key cannot be used (" + keyError + ")";

            byte[] signature = Base64Url.DecodeBase64Url(proof.Signature, 1024);
            // The signature covers the authenticator data followed by SHA-256 of the raw
            // clientDataJSON bytes, so the hash is taken over the bytes as received, not over a
            // re-serialised object.
            byte[] signedData = new byte[authData.Length + 32];
            Buffer.BlockCopy(authData, 0, signedData, 0, authData.Length);
            Buffer.BlockCopy(CryptoHelper.Sha256(clientDataBytes), 0, signedData, authData.Length, 32);
            if (signature == null || !CryptoHelper.VerifySignature(key, signedData, signature))
                return "the signature does not verify with the phone's pinned key";

            // A counter that has not gone up (or has gone back) means the passkey may have been copied.
            if (counter != 0 && (long)counter <= peer.TotalBytes)
                return "signature counter did not go up (" + peer.TotalBytes + " -> " + counter + ") - the passkey may have been copied";

            // IssuedAt carries the proof's expiry, Code the hours, Label the nonce, and Note the
            // ports in signed order.
            token = new TokenInfo
            {
                Code = hours,
                Counter = counter, Label = proof.Nonce, Note = string.Join(",", signedPorts.Select((int port) => port.ToString(CultureInfo.InvariantCulture)).ToArray()),
                IssuedAt = expires
            };
            return null;
        }

        private static string Clip(string text)
        {
            text = text ?? "";
            // Values from the proof are cut to 60 characters so that error messages stay short.
            return text.Length <= 60 ? text : text.Substring(0, 60);
        }
    }
}
