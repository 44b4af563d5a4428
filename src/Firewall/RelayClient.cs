using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using App;
using App.Controls;

namespace Firewall
{
    /// <summary>
    /// The connection to the Quametix server (the relayer: licence, trial, statistics, reports,
    /// device approval, the AI relay). One request = one TLS connection to Host:Port: the request
    /// as one line of JSON, the answer as one line of JSON. Every request carries this computer's
    /// id, the version and, when there is one, the licence key and the relay token. The server's
    /// certificate is pinned (the SHA-256 of its public key): a different key is never used
    /// without the user's yes.
    /// </summary>
    internal static class RelayClient
    {
        public const string DefaultHost = "relayer.quametix.io";
        public const int DefaultPort = 443;
        public const string ServiceName = "Quametix AI service";
        private const int MaxAnswerBytes = 32 * 1024 * 1024;

        public static string Host { get { return ProtectionSettings.GetString("RelayHost", DefaultHost); } }
        public static int Port { get { return ProtectionSettings.GetInt("RelayPort", DefaultPort); } }

        /// <summary>The in-process MCP server: the AI behind the relay reads this computer's data through it (Ask AI with look-ups).</summary>
        public static Func<string, string> McpHandler;

        /// <summary>The timings of the last request (null before the first). A new object per request.</summary>
        public static RelayTimings LastTrip { get { return lastTrip; } }
        private static volatile RelayTimings lastTrip;

        /// <summary>The AI relay can be used: a valid licence that includes it, and not switched off (Help > AI relay service).</summary>
        public static bool Configured
        {
            get
            {
                try
                {
                    LicenseManager.LicenseInfo seat = LicenseManager.Last;
                    return LicenseManager.Key.Length > 0 && LicenseManager.Active && seat != null && seat.IsCommercial
                        && ProtectionSettings.GetInt("AiRelayOff", 0) == 0;
                }
                catch { return false; }
            }
        }

        public sealed class RelayTimings
        {
            public long DnsMs, ConnectMs, TlsMs, SendMs, WaitMs, ReadMs, TotalMs;
            /// <summary>"" when the request went through, else the stage that failed (dns, connect, tls, send, answer).</summary>
            public string FailedStage = "";

            /// <summary>Everything but the server's own time: name look-up, connection, TLS, sending and reading.</summary>
            public long OverheadMs { get { return DnsMs + ConnectMs + TlsMs + SendMs + ReadMs; } }

            public string Text
            {
                get
                {
                    return "dns " + DnsMs + " ms, connect " + ConnectMs + " ms, tls " + TlsMs + " ms, server " + WaitMs + " ms, read " + ReadMs
                        + " ms, total " + TotalMs + " ms" + (FailedStage.Length > 0 ? " - failed at " + FailedStage : "");
                }
            }
        }

        /// <summary>The server showed a certificate key that is not (yet) confirmed. Question is what to ask the user; after a yes, SavePin(PublicKeyHash).</summary>
        public sealed class CertificateTrustException : Exception
        {
            public readonly string PublicKeyHash;
            public readonly string Question;

            public CertificateTrustException(string host, string publicKeyHash, bool changed)
                : base(changed ? "the Quametix server's certificate key has changed" : "the Quametix server's certificate is not confirmed yet")
            {
                PublicKeyHash = publicKeyHash;
                Question = (changed
                        ? "The Quametix server " + host + " shows a DIFFERENT certificate key than before.\n\nThis happens when the server's certificate was renewed with a new key - or when something between this computer and the server pretends to be it."
                        : "This is the first connection to the Quametix server " + host + ". Its certificate is not confirmed yet.")
                    + "\n\nKey fingerprint (SHA-256): " + publicKeyHash
                    + "\n\nTrust this key from now on? Choose No if you are not sure - nothing is sent then.";
            }
        }

        /// <summary>TLS 1.2 (and 1.3 where Windows has it) for the framework's own web requests; older Windows defaults to TLS 1.0.</summary>
        public static void ApplySecurityProtocol()
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | (SecurityProtocolType)12288; }
            catch (NotSupportedException) { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
        }

        // The relay token the server handed out with the trial / licence ("" = none).
        public static void SetToken(string token) { ProtectionSettings.SetString("AiRelayToken", (token ?? "").Trim()); }

        // Confirms a certificate key (after the user's yes).
        public static void SavePin(string publicKeyHash) { ProtectionSettings.SetString("AiRelayPin", publicKeyHash ?? ""); }

        /// <summary>
        /// Sends one request and returns the server's answer. Throws CertificateTrustException when
        /// the server's key is not confirmed, any other exception when the server cannot be reached
        /// or sends no valid answer. firstContact = a first contact before any confirmation (trial,
        /// pre-installation): a key Windows trusts is then confirmed by itself.
        /// </summary>
        public static Dictionary<string, object> SendRequest(Dictionary<string, object> request, int timeoutSeconds, bool firstContact)
        {
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = MaxAnswerBytes };
            Dictionary<string, object> payload = new Dictionary<string, object>(request ?? new Dictionary<string, object>());
            string key = LicenseManager.Key;
            string token = ProtectionSettings.GetString("AiRelayToken", "");
            payload["machine"] = LicenseManager.MachineId;
            payload["v"] = typeof(RelayClient).Assembly.GetName().Version.ToString();
            if (key.Length > 0) payload["key"] = key;
            if (token.Length > 0) payload["token"] = token;
            string cmd = payload.ContainsKey("cmd") && payload["cmd"] != null ? payload["cmd"].ToString() : "";
            byte[] body = Encoding.UTF8.GetBytes(json.Serialize(payload) + "\n");
            string host = Host;
            int port = Port;
            bool answered = false;
            try
            {
                string answer = Exchange(host, port, body, Math.Max(5, timeoutSeconds), firstContact);
                object parsed = json.DeserializeObject(answer);
                Dictionary<string, object> result = parsed as Dictionary<string, object>;
                if (result == null) throw new IOException("the Quametix server sent no valid answer");
                answered = true;
                return result;
            }
            finally
            {
                SentLog.Record(Purpose(cmd), host, Describe(cmd, request, key), 1, answered);
            }
        }

        /// <summary>
        /// Ask AI through the relay. token != null: the AI may read this computer's Quametix data -
        /// its look-ups come back through this connection and are answered by McpHandler. session
        /// keeps the conversation (null = a new one). The answer, or null with error set.
        /// </summary>
        public static string Ask(string question, string token, ref string session, out string error)
        {
            error = null;
            bool lookUps = token != null && McpHandler != null;
            Dictionary<string, object> request = new Dictionary<string, object> { { "cmd", "ask" }, { "question", question ?? "" }, { "tools", lookUps } };
            if (!string.IsNullOrEmpty(session)) request["session"] = session;
            try
            {
                // At most 40 look-ups in one answer; each round trip may take the AI's thinking time.
                for (int round = 0; round < 40; round++)
                {
                    Dictionary<string, object> reply = SendRequest(request, 300, false);
                    object value;
                    if (reply.TryGetValue("session", out value) && value != null) session = value.ToString();
                    if (reply.TryGetValue("error", out value) && value != null && value.ToString().Length > 0) { error = value.ToString(); return null; }
                    if (reply.TryGetValue("answer", out value) && value != null) return value.ToString().Length > 0 ? value.ToString() : "(empty answer)";
                    object call;
                    if (!reply.TryGetValue("mcp", out call) || call == null) { error = "the AI service sent no answer"; return null; }
                    // A look-up the AI asked for: answered here, read-only, and sent back.
                    string result = lookUps ? McpHandler(call.ToString()) : null;
                    request = new Dictionary<string, object> { { "cmd", "ask" }, { "session", session ?? "" }, { "tools", lookUps }, { "mcp_result", result ?? "" } };
                }
                error = "the AI looked up too much for one answer";
                return null;
            }
            catch (CertificateTrustException) { error = "the Quametix server's certificate is not confirmed yet (Help > License > Check license confirms it)"; return null; }
            catch (Exception ex) { error = "the Quametix AI service cannot be reached: " + ex.Message; return null; }
        }

        // One connection: name look-up, TCP, TLS with the pinned key, the request line, the answer line.
        private static string Exchange(string host, int port, byte[] body, int timeoutSeconds, bool firstContact)
        {
            RelayTimings trip = new RelayTimings();
            Stopwatch total = Stopwatch.StartNew();
            Stopwatch stage = Stopwatch.StartNew();
            int timeoutMs = timeoutSeconds * 1000;
            try
            {
                trip.FailedStage = "dns";
                IPAddress[] addresses = Dns.GetHostAddresses(host);
                trip.DnsMs = stage.ElapsedMilliseconds;
                if (addresses.Length == 0) throw new IOException(host + " has no address");

                trip.FailedStage = "connect";
                stage.Restart();
                using (TcpClient tcp = new TcpClient(addresses[0].AddressFamily))
                {
                    IAsyncResult connecting = tcp.BeginConnect(addresses[0], port, null, null);
                    if (!connecting.AsyncWaitHandle.WaitOne(Math.Min(timeoutMs, 30000)))
                        throw new IOException("no connection to " + host + ":" + port + " within " + Math.Min(timeoutSeconds, 30) + " s");
                    tcp.EndConnect(connecting);
                    trip.ConnectMs = stage.ElapsedMilliseconds;
                    tcp.ReceiveTimeout = timeoutMs;
                    tcp.SendTimeout = timeoutMs;

                    trip.FailedStage = "tls";
                    stage.Restart();
                    string seenHash = null;
                    bool changed = false, refused = false;
                    RemoteCertificateValidationCallback check = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                    {
                        if (certificate == null) return false;
                        seenHash = KeyHash(certificate);
                        string pin = ProtectionSettings.GetString("AiRelayPin", "");
                        if (pin.Length > 0)
                        {
                            if (pin == seenHash) return true;
                            changed = refused = true;
                            return false;
                        }
                        // Nothing confirmed yet: only a first contact takes a key Windows trusts by itself.
                        if (firstContact && errors == SslPolicyErrors.None) { SavePin(seenHash); return true; }
                        refused = true;
                        return false;
                    };
                    using (SslStream tls = new SslStream(tcp.GetStream(), false, check))
                    {
                        try { tls.AuthenticateAsClient(host, null, SslProtocols.Tls12, false); }
                        catch (Exception) when (refused && seenHash != null) { throw new CertificateTrustException(host, seenHash, changed); }
                        trip.TlsMs = stage.ElapsedMilliseconds;

                        trip.FailedStage = "send";
                        stage.Restart();
                        tls.Write(body, 0, body.Length);
                        tls.Flush();
                        trip.SendMs = stage.ElapsedMilliseconds;

                        trip.FailedStage = "answer";
                        stage.Restart();
                        MemoryStream answer = new MemoryStream();
                        byte[] buffer = new byte[65536];
                        bool first = true;
                        Stopwatch reading = new Stopwatch();
                        while (true)
                        {
                            int n = tls.Read(buffer, 0, buffer.Length);
                            if (first) { trip.WaitMs = stage.ElapsedMilliseconds; reading.Start(); first = false; }
                            if (n <= 0) break;
                            int end = Array.IndexOf(buffer, (byte)'\n', 0, n);
                            answer.Write(buffer, 0, end >= 0 ? end : n);
                            if (end >= 0) break;
                            if (answer.Length > MaxAnswerBytes) throw new IOException("the Quametix server's answer is too long");
                        }
                        trip.ReadMs = reading.ElapsedMilliseconds;
                        if (answer.Length == 0) throw new IOException("the Quametix server closed the connection without an answer");
                        trip.FailedStage = "";
                        return Encoding.UTF8.GetString(answer.ToArray());
                    }
                }
            }
            catch (IOException ex) when (ex.InnerException is SocketException && ((SocketException)ex.InnerException).SocketErrorCode == SocketError.TimedOut)
            {
                throw new IOException("no answer from " + host + " within " + timeoutSeconds + " s (" + trip.FailedStage + ")", ex);
            }
            finally
            {
                trip.TotalMs = total.ElapsedMilliseconds;
                lastTrip = trip;
            }
        }

        // Base64 of the SHA-256 of the certificate's public key: the key stays the same when the certificate is renewed with it.
        private static string KeyHash(X509Certificate certificate)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(certificate.GetPublicKey()));
        }

        // The purpose shown in "What Quametix sent".
        private static string Purpose(string cmd)
        {
            switch (cmd)
            {
                case "license": return "Licence check";
                case "trial": return "Trial";
                case "preinstall": return "Pre-installation (partner code)";
                case "partner_set": return "Licence (partner code)";
                case "plan": return "Licence (plan & billing)";
                case "seats": case "seat_release": case "seat_leave": return "Licence (computers)";
                case "contact_get": case "contact_set": case "contact_remove": return "Licence contact";
                case "stats": return "Anonymous statistics";
                case "usage": return "Anonymous statistics (AI tools)";
                case "feedback": return "Bug / feature / problem report";
                case "ask": return "Ask AI (Quametix AI service)";
                default:
                    if (cmd.StartsWith("unlock", StringComparison.Ordinal)) return "Device approval";
                    if (cmd.StartsWith("abuse", StringComparison.Ordinal)) return "AbuseIPDB (via Quametix)";
                    if (cmd.StartsWith("netlist", StringComparison.Ordinal)) return "Quametix network list";
                    return "Quametix server (" + cmd + ")";
            }
        }

        // What was sent, without a value that could be a secret: the fields, and only the end of the licence key.
        private static string Describe(string cmd, Dictionary<string, object> request, string key)
        {
            List<string> fields = (request ?? new Dictionary<string, object>()).Keys.Where(k => k != "cmd").ToList();
            return "request '" + cmd + "'" + (fields.Count > 0 ? " with " + string.Join(", ", fields.ToArray()) : "")
                + "; this computer's id" + (key.Length > 5 ? ", the licence key's end (..." + key.Substring(key.Length - 5) + ")" : "");
        }
    }
}
