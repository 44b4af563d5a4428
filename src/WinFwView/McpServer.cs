/*
 * Runs a small HTTP/1.1 server that accepts one JSON-RPC 2.0 message or batch per POST and answers
 * each connection with one response before closing it. Start binds a TcpListener and starts a
 * background accept thread, which hands each connection to a thread-pool worker running
 * ServeClient. ServeClient parses the head, applies the LAN, Host, Origin and path-token gates,
 * reads the body, and passes each message to Handle. Handle dispatches on the method to the
 * host-registered tools and prompts, or to built-in replies. HandleBody reaches the same Handle
 * without a socket, and Token, Port and BindHost are shared by the gates and the restart helpers.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace WinFwView
{
    /// <summary>
    /// Model Context Protocol (MCP) server over Streamable HTTP. An MCP client
    /// (Claude Desktop / Code, Cursor...) talks JSON-RPC 2.0 with one POST per
    /// message and gets application/json back. Trust model: a token in the URL
    /// path, LAN peers only. Tools are registered by the host - this class knows
    /// nothing about the firewall.
    /// </summary>
    public class McpServer
    {
        /// <summary>
        /// Read on every request by the token gate, so a change takes effect on the next
        /// connection; while it is null or empty, every request gets 401.
        /// </summary>
        public string Token { get; private set; }
        public int Port { get; private set; }
        public string BindHost { get; private set; }
        /// <summary>
        /// Derived only from the listener field, so it turns false as soon as Stop clears that
        /// field, even before the socket has finished closing.
        /// </summary>
        public bool Running { get { return listener != null; } }

        /// <summary>
        /// Raised on the thread that handles the message, with the JSON-RPC method name, before
        /// dispatch; it is not raised for messages that have no method.
        /// </summary>
        public event Action<string> OnActivity;        // client activity (method name)

        // Every tool result passes through this before it leaves - the host's
        // hook for redacting private data. Null: text goes out untouched.
        public Func<string, string> OutputFilter;

        // Briefing for the client (field "instructions" on initialize) and the
        // footer appended to every tool result; both set by the host.
        public string Instructions { get; set; }
        public string ResultFooter { get; set; }
        /// <summary>
        /// Compared with the tool name by exact, case-sensitive equality; null exempts no tool
        /// unless a tool is registered with a null name.
        /// </summary>
        public string FooterExemptTool { get; set; }   // tool name left untouched by the footer

        public delegate string ToolHandler(Dictionary<string, object> args);   // returns result text
        private class ToolEntry { public string Name, Description; public object InputSchema; public ToolHandler Handler; }
        /// <summary>
        /// Searched linearly in registration order by tools/call, so when two tools share a name
        /// the first one registered handles every call.
        /// </summary>
        private readonly List<ToolEntry> tools = new List<ToolEntry>();
        private readonly JavaScriptSerializer ser = new JavaScriptSerializer();

        public delegate string PromptBuilder(Dictionary<string, object> args);
        private class PromptEntry { public string Name, Description; public string[][] argumentDefinitions; public PromptBuilder Builder; }
        private readonly List<PromptEntry> prompts = new List<PromptEntry>();

        /// <summary>
        /// No duplicate check: a repeated name shows up twice in tools/list, but only the first
        /// entry is ever called.
        /// </summary>
        public void AddTool(string name, string description, object inputSchema, ToolHandler handler)
        {
            tools.Add(new ToolEntry { Name = name, Description = description, InputSchema = inputSchema, Handler = handler });
        }

        // A user-invocable prompt (MCP menu item): args are {name, description,
        // required} triples. The host chooses what it injects - the server only
        // names the menu entry and builds the message.
        public void AddPrompt(string name, string description, string[][] args, PromptBuilder build)
        {
            // A null argument list becomes an empty array so prompts/list can iterate it without a
            // null check.
            prompts.Add(new PromptEntry { Name = name, Description = description, argumentDefinitions = args ?? new string[0][], Builder = build });
        }

        // 16 raw bytes hex (32 chars).
        public static string NewToken()
        {
            // Each of the 16 bytes becomes two lowercase hex digits, so the result is always 32
            // characters long and IsLegacyToken returns false for it.
            byte[] b = new byte[16];
            using (var rng = new RNGCryptoServiceProvider()) { rng.GetBytes(b); }
            StringBuilder sb = new StringBuilder(32);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        // Anything shorter than 32 chars is a legacy token.
        public static bool IsLegacyToken(string t)
        {
            // For example, a 20-character token is legacy, while null, an empty string or any
            // token of 32 or more characters is not.
            return !string.IsNullOrEmpty(t) && t.Length < 32;
        }

        /// <summary>
        /// Returns null when the listener is up, otherwise a message for the user; the token is
        /// stored before binding even when binding later fails.
        /// </summary>
        public string Start(int port, string token, string bindHost)
        {
            if (!global::App.LicenseManager.HasFeature("server")) return "AI access (MCP) is part of the Quametix Pro plan - Help > License";
            // Stopping first clears listener, so the previous accept thread sees the mismatch and
            // exits before a new one is started.
            Stop();
            Token = token;
            IPAddress ip;
            // A null or unparseable bindHost, or an address that fails these network checks, falls
            // back to the IPv4 loopback address.
            if (!IPAddress.TryParse(bindHost ?? "", out ip) ||
                (!IPAddress.IsLoopback(ip) &&
                 (!global::App.NetworkInfo.IsLoopbackAddress(ip.ToString()) || !global::App.NetworkInfo.IsPrivateAddress(ip.ToString()))))
                ip = IPAddress.Loopback;
            // An out-of-range port such as 0 or 70000 is replaced by the default 8731.
            if (port < 1 || port > 65535) port = 8731;
            string err = null;
            // Twenty attempts with a 500 ms sleep after each failure give a previous socket up to
            // about 10 seconds to be released; err keeps only the last failure message.
            for (int attempt = 0; attempt < 20; attempt++)      // ~10 s: Stop may not have released yet
            {
                try
                {
                    var l = new TcpListener(ip, port);
                    // Exclusive use makes the bind fail when another socket already holds the
                    // port, instead of sharing it, so the failure shows up in the retry loop.
                    l.ExclusiveAddressUse = true;
                    l.Start();
                    // The field is assigned before the accept thread starts, because Accept loops
                    // only while listener is the same object it was given.
                    listener = l;
                    Port = port; BindHost = ip.ToString();
                    var t = new Thread(() => Accept(l)); t.IsBackground = true; t.Name = "Quametix MCP"; t.Start();
                    return null;
                }
                catch (Exception ex) { err = ex.Message; Thread.Sleep(500); }
            }
            // On failure Running becomes false, but Port keeps the attempted port, so ClampPort
            // and StartOrRestart offer it again.
            listener = null; Port = port;
            return "port " + port + " is in use by another program (" + err + ") - choose another port in Help > AI access";
        }

        public void Stop()
        {
            // Clearing the field before stopping ends the accept loop's condition; stopping the
            // socket then makes the blocked AcceptTcpClient throw, so the thread returns.
            var l = listener; listener = null;
            try { if (l != null) l.Stop(); } catch { }
        }

        // The typed port when it is one (1-65535), else the port in use, else the default 8731.
        public int ClampPort(string text)
        {
            int port;
            // NumberStyles.None rejects signs and separators: " 9000 " trims to 9000 and is
            // returned, while "-1" or "9,000" fall back to Port, or to 8731 when Port is still 0.
            if (int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) && port >= 1 && port <= 65535) return port;
            return Port > 0 ? Port : 8731;
        }

        // Starts again with the stored port and address (HKCU\Software\Quametix McpPort / McpHost),
        // keeping the token. Null, or why it could not start.
        public string StartOrRestart()
        {
            // Start itself takes 8731 for no port and loopback for no address.
            int port = Port;
            string host = BindHost;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Quametix"))
                {
                    // Only a DWORD value matches the int pattern; a string value or a missing key
                    // or value leaves the current port in place, and the same holds for the host.
                    if (key?.GetValue("McpPort") is int stored) port = stored;
                    if (key?.GetValue("McpHost") is string storedHost) host = storedHost;
                }
            }
            catch { }
            // Start calls Stop itself, so this works both from stopped and running states and
            // keeps the current token.
            return Start(port, Token, host);
        }

        // A new token, stored as McpToken; the old one stops working at once (a running server
        // restarts with the new one).
        public void ResetToken()
        {
            string token = NewToken();
            try
            {
                // A failed registry write is swallowed; the new token is still used in memory for
                // this session.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Quametix"))
                    key.SetValue("McpToken", token, Microsoft.Win32.RegistryValueKind.String);
            }
            catch { }
            Token = token;
            // A restart happens only when the server was running, so resetting the token never
            // starts a stopped server.
            if (Running) StartOrRestart();
        }

        // ---- connection handling ----

        private volatile TcpListener listener;

        private void Accept(TcpListener l)
        {
            // The loop ends when Stop or a new Start replaces the field, or when AcceptTcpClient
            // throws after the socket is stopped.
            while (listener == l)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch { return; }            // listener stopped or recreated
                // Each connection runs on a pool thread; any exception from ServeClient is
                // dropped, and the client is always closed, which ends the one-request connection.
                ThreadPool.QueueUserWorkItem(delegate(object o)
                {
                    try { ServeClient((TcpClient)o); }
                    catch { }
                    finally { try { ((TcpClient)o).Close(); } catch { } }
                }, c);
            }
        }

        private void ServeClient(TcpClient cli)
        {
            // Reads and writes that stall for 15 seconds throw, and the worker's catch then closes
            // the connection.
            cli.ReceiveTimeout = 15000;
            cli.SendTimeout = 15000;
            IPAddress ep = ((IPEndPoint)cli.Client.RemoteEndPoint).Address;
            NetworkStream st = cli.GetStream();

            // Head: raw bytes up to CRLFCRLF.
            MemoryStream head = new MemoryStream();
            // state counts how much of CR LF CR LF has been seen: a CR at 0 or 2 and an LF at 1 or
            // 3 advance it, another CR restarts at 1, and anything else resets to 0, so "\r\n\r\n"
            // goes 0→1→2→3→4.
            int state = 0;
            while (state < 4)
            {
                int c = st.ReadByte();
                if (c < 0) return;
                head.WriteByte((byte)c);
                // The 32768-byte cap applies to the head only; the byte that exceeds it is
                // rejected with 431 before the terminator is reached.
                if (head.Length > 32768) { Respond(st, 431, "text/plain", "header too large"); return; }
                if ((c == '\r' && (state == 0 || state == 2)) || (c == '\n' && (state == 1 || state == 3))) state++;
                else state = c == '\r' ? 1 : 0;
            }
            // The head ends with two CRLFs, so the split leaves empty trailing lines, which the
            // header loop ignores because they contain no colon.
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // "POST /tok HTTP/1.1" splits into method, target and version; fewer than two parts is
            // a 400.
            string[] reqLine = lines[0].Split(' ');
            if (reqLine.Length < 2) { Respond(st, 400, "text/plain", "bad request"); return; }
            string method = reqLine[0].ToUpperInvariant();
            string target = reqLine[1];
            // Header names are matched case-insensitively, and a repeated header keeps only its
            // last value.
            var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0) h[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }

            // Layer 1: LAN only.
            if (!IsLan(ep)) { Respond(st, 403, "text/plain", "LAN only"); return; }
            // Layer 2: Host header must name this server (dns-rebinding).
            string hostHdr;
            // A missing Host header fails exactly as a wrong one does, with 421.
            if (!h.TryGetValue("Host", out hostHdr) || !HostAllowed(hostHdr))
            { Respond(st, 421, "text/plain", "wrong host"); return; }
            // Browsers send Origin on every POST; no MCP client does. Hard no.
            if (h.ContainsKey("Origin")) { Respond(st, 403, "text/plain", "browsers are not allowed"); return; }
            // Layer 3: bearer token in the path.
            int q0 = target.IndexOf('?');
            // The query string is dropped and the slashes trimmed, so "/abc/mcp?x=1" gives path
            // "abc/mcp" and token "abc"; any later path segments are ignored.
            string path = (q0 >= 0 ? target.Substring(0, q0) : target).Trim('/');
            string token = (path.Length == 0 ? "" : path.Split('/')[0]);
            // All gates, including this one, run before the method is looked at, so even GET
            // requires the token.
            if (string.IsNullOrEmpty(Token) || !TokenEquals(token, Token))
            { Respond(st, 401, "text/plain", "unauthorized"); return; }

            // The probe reports only a fixed server name and the number of registered tools, and
            // it does not call Handle.
            if (method == "GET")
            {
                // Informational probe; Streamable HTTP has no standalone stream.
                Respond(st, 200, "application/json", ser.Serialize(Dict(
                    "server", "Quametix MCP", "ok", true, "tools", tools.Count)));
                return;
            }
            if (method != "POST") { Respond(st, 405, "text/plain", "method not allowed"); return; }

            string ct;
            // Only the media type before any ';' is compared, so "application/json; charset=utf-8"
            // passes.
            if (!h.TryGetValue("Content-Type", out ct) ||
                !ct.Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase))
            { Respond(st, 415, "text/plain", "Content-Type must be application/json"); return; }

            string expect;
            // The interim 100 response must be sent before the body is read, because a client
            // waiting for it would otherwise stall until the read timeout.
            if (h.TryGetValue("Expect", out expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                st.Write(cont, 0, cont.Length);
            }

            byte[] body;
            string te;
            // When chunked encoding is named, it takes precedence and Content-Length is ignored.
            if (h.TryGetValue("Transfer-Encoding", out te) && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                body = ReadChunked(st);
            else
            {
                int len = 0;
                string cl;
                // A missing or unparseable Content-Length leaves len at 0, so an empty body is
                // read.
                if (h.TryGetValue("Content-Length", out cl)) int.TryParse(cl, out len);
                // The 4 MiB cap matches the total cap in ReadChunked; a negative length is also
                // refused with 413.
                if (len < 0 || len > 4 * 1024 * 1024)
                {
                    Respond(st, 413, "text/plain", "body too large");
                    return;
                }
                body = ReadExactly(st, len);
            }
            // Null means the stream ended early or the chunked framing was malformed or too large;
            // all of these are reported as 400 here.
            if (body == null) { Respond(st, 400, "text/plain", "incomplete body"); return; }

            object req;
            // A parse failure is still an HTTP 200 carrying a JSON-RPC error with a null id, since
            // no message id could be read.
            try { req = ser.DeserializeObject(Encoding.UTF8.GetString(body)); }
            catch { Respond(st, 200, "application/json", ser.Serialize(Err(null, -32700, "parse error"))); return; }

            // Batch or single message.
            object[] batch = req as object[];
            if (batch != null)
            {
                var responses = new List<object>();
                for (int i = 0; i < batch.Length; i++)
                {
                    // Each batch element is reported and handled in order; an element that is not
                    // an object gets an invalid-request error in the response array.
                    global::App.UsageReporter.ObserveMessage(batch[i] as Dictionary<string, object>);
                    var one = Handle(batch[i] as Dictionary<string, object>);
                    if (one != null) responses.Add(one);
                }
                // When every element was a notification, nothing is left to return, so the reply
                // is 202 with no body instead of an empty array.
                if (responses.Count == 0) Respond(st, 202, null, null);
                else Respond(st, 200, "application/json", ser.Serialize(responses));
            }
            else
            {
                global::App.UsageReporter.ObserveMessage(req as Dictionary<string, object>);
                // A body that is a JSON value other than an object or array becomes null here, and
                // Handle answers it with an invalid-request error.
                var one = Handle(req as Dictionary<string, object>);
                // Notifications: 202 Accepted, empty body.
                if (one == null) Respond(st, 202, null, null);
                else Respond(st, 200, "application/json", ser.Serialize(one));
            }
        }

        // ---- HTTP primitives ----

        private static byte[] ReadExactly(Stream st, int n)
        {
            // For n = 0 the loop never runs and an empty array comes back; a stream that ends
            // early yields null rather than a partial buffer.
            byte[] b = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = st.Read(b, got, n - got);
                if (r <= 0) return null;
                got += r;
            }
            return b;
        }

        /// <summary>
        /// Each chunk is a hex size line, the data, then a line break; a zero size ends the body,
        /// and any failure in the framing returns null.
        /// </summary>
        private static byte[] ReadChunked(Stream st)
        {
            MemoryStream ms = new MemoryStream();
            while (true)
            {
                string size = ReadSizeLine(st);
                if (size == null) return null;
                int semi = size.IndexOf(';');
                if (semi >= 0) size = size.Substring(0, semi);
                int n;
                // Extensions after ';' are dropped first, so a size line of "1a;x" becomes "1a",
                // which is 26 bytes.
                if (!int.TryParse(size.Trim(), NumberStyles.HexNumber, null, out n) || n < 0) return null;
                if (n == 0)
                {
                    // Trailer section ends with an empty line (we never read trailer fields).
                    string trail;
                    // Trailer lines are read and discarded until the empty line, or until the
                    // stream ends.
                    do { trail = ReadSizeLine(st); } while (trail != null && trail.Length > 0);
                    return ms.ToArray();
                }
                // The check runs before the chunk is read, so a body that would pass 4 MiB is
                // refused without buffering the oversized chunk.
                if (ms.Length + n > 4 * 1024 * 1024) return null;
                byte[] data = ReadExactly(st, n);
                if (data == null) return null;
                ms.Write(data, 0, data.Length);
                // The line after the data is read only to consume it; its content is not checked.
                if (ReadSizeLine(st) == null) return null;   // CRLF after chunk data
            }
        }

        /// <summary>
        /// Reads one line as single bytes, dropping every CR and stopping at LF; null on end of
        /// stream or past 1024 characters.
        /// </summary>
        private static string ReadSizeLine(Stream st)
        {
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                int c = st.ReadByte();
                if (c < 0) return null;
                if (c == '\n') break;
                if (c == '\r') continue;
                sb.Append((char)c);
                if (sb.Length > 1024) return null;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every response closes the connection and carries an exact Content-Length in UTF-8 bytes;
        /// a null content type omits the header, as for 202.
        /// </summary>
        private static void Respond(Stream st, int code, string contentType, string body)
        {
            byte[] b = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
            // Codes without a phrase here, such as -32700-style numbers never reaching this method
            // or any other status, get the generic phrase "Error".
            string phrase = code == 200 ? "OK" : code == 202 ? "Accepted" : code == 400 ? "Bad Request" :
                code == 401 ? "Unauthorized" : code == 403 ? "Forbidden" : code == 405 ? "Method Not Allowed" :
                code == 413 ? "Payload Too Large" : code == 415 ? "Unsupported Media Type" :
                code == 421 ? "Misdirected Request" : code == 431 ? "Request Header Fields Too Large" : "Error";
            string head = "HTTP/1.1 " + code + " " + phrase + "\r\n" +
                          (contentType != null ? "Content-Type: " + contentType + "; charset=utf-8\r\n" : "") +
                          "Content-Length: " + b.Length + "\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(head);
            st.Write(hb, 0, hb.Length);
            if (b.Length > 0) st.Write(b, 0, b.Length);
            st.Flush();
        }

        // ---- network gates ----

        private static bool IsLan(IPAddress a)
        {
            // Loopback is accepted first; the IPv4 tests then cover 10/8, 172.16/12, 192.168/16
            // and the 169.254/16 link-local range.
            if (IPAddress.IsLoopback(a)) return true;
            byte[] b = a.GetAddressBytes();
            // Only 4-byte addresses reach the IPv4 ranges; all other addresses use the IPv6
            // link-local and fc/fd tests.
            if (b.Length == 4)
                return b[0] == 10 ||
                       (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                       (b[0] == 192 && b[1] == 168) ||
                       (b[0] == 169 && b[1] == 254);
            // Link-local fe80::/10 and ULA fc00::/7
            return a.IsIPv6LinkLocal || (b.Length == 16 && (b[0] == 0xfc || b[0] == 0xfd));
        }

        // Accepts only our own name or address in either case, on our port.
        // Anything else is dns-rebinding.
        private bool HostAllowed(string host)
        {
            // The value is lowercased, so "LOCALHOST:8731" is read as name "localhost" and port
            // "8731".
            host = (host ?? "").Trim().ToLowerInvariant();
            if (host.Length == 0) return false;
            // Split the port off without breaking bracketed IPv6 literals.
            string name = host, port = null;
            // Bracketed IPv6 literals keep their brackets in name; anything after the bracket must
            // be ':' followed by the port, otherwise the host is refused.
            if (host.StartsWith("["))
            {
                int end = host.IndexOf(']');
                if (end < 0) return false;
                name = host.Substring(0, end + 1);
                if (host.Length > end + 1)
                {
                    if (host[end + 1] != ':') return false;
                    port = host.Substring(end + 2);
                }
            }
            else { int colon = host.LastIndexOf(':'); if (colon >= 0) { name = host.Substring(0, colon); port = host.Substring(colon + 1); } }
            // A Host without a port is taken as port 80, so with Port 8731 "localhost" alone is
            // refused while "localhost:8731" passes.
            if ((port ?? "80") != Port.ToString(CultureInfo.InvariantCulture)) return false;
            string bindName = (BindHost ?? "").ToLowerInvariant();
            // The loopback names are accepted in addition to the bound address, which is also
            // matched in brackets for IPv6.
            return name == "127.0.0.1" || name == "localhost" || name == "[::1]" ||
                   (bindName.Length > 0 && (name == bindName || name == "[" + bindName + "]"));
        }

        /// <summary>
        /// Differences are ORed over the longer length, starting from the XOR of the lengths, so
        /// the loop runs the same number of times wherever the first mismatch is; "ab" against
        /// "abc" starts with diff 2^3 = 1 and is rejected.
        /// </summary>
        private static bool TokenEquals(string a, string b)
        {
            if (a == null || b == null) return false;
            byte[] x = Encoding.UTF8.GetBytes(a), y = Encoding.UTF8.GetBytes(b);
            int diff = x.Length ^ y.Length;
            int len = Math.Max(x.Length, y.Length);
            for (int i = 0; i < len; i++)
                diff |= (i < x.Length ? x[i] : 0) ^ (i < y.Length ? y[i] : 0);
            return diff == 0;
        }

        // ---- JSON-RPC ----

        public string HandleBody(string body)
        {
            // In-process entry (no socket needed).
            object req;
            // Null becomes an empty string before parsing; batching mirrors ServeClient, with null
            // returned where the socket path would reply 202.
            try { req = ser.DeserializeObject(body ?? ""); }
            catch { return ser.Serialize(Err(null, -32700, "parse error")); }
            object[] batch = req as object[];
            if (batch != null)
            {
                var responses = new List<object>();
                for (int i = 0; i < batch.Length; i++)
                {
                    var one = Handle(batch[i] as Dictionary<string, object>);
                    if (one != null) responses.Add(one);
                }
                return responses.Count == 0 ? null : ser.Serialize(responses);
            }
            var single = Handle(req as Dictionary<string, object>);
            return single == null ? null : ser.Serialize(single);
        }

        /// <summary>
        /// Returns a response object, or null for a notification; the caller turns null into 202 or
        /// a null string.
        /// </summary>
        private object Handle(Dictionary<string, object> msg)
        {
            if (msg == null) return Err(null, -32600, "invalid request");
            // An absent id stays null, and it is echoed back as null in both results and errors.
            object id = msg.ContainsKey("id") ? msg["id"] : null;
            string method = msg.ContainsKey("method") ? msg["method"] as string : null;
            var p = msg.ContainsKey("params") ? msg["params"] as Dictionary<string, object> : null;
            if (p == null) p = new Dictionary<string, object>();

            // Activity is raised for every method, including unknown ones and notifications,
            // before the switch decides how to answer.
            if (OnActivity != null && method != null) OnActivity(method);
            // Only the tool name is passed on, taken before the lookup, so names of unknown tools
            // are reported too.
            if (method == "tools/call" && p.ContainsKey("name")) global::Firewall.AiChatForm.RaiseActivity(p["name"] as string);

            switch (method)
            {
                case "initialize":
                {
                    // The prompts capability is added only when at least one prompt is registered,
                    // so clients do not ask for an empty list.
                    var caps = Dict("tools", new Dictionary<string, object>());
                    if (prompts.Count > 0) caps["prompts"] = new Dictionary<string, object>();
                    // Instructions is included only when non-empty, so an empty value omits the
                    // field entirely.
                    var res = Dict("protocolVersion", "2024-11-05",
                                       "capabilities", caps,
                                       "serverInfo", Dict("name", "Quametix", "version", "1.0"));
                    if (!string.IsNullOrEmpty(Instructions)) res["instructions"] = Instructions;
                    return Ok(id, res);
                }
                case "prompts/list":
                {
                    var list = new List<object>();
                    foreach (var pr in prompts)
                    {
                        var args = new List<object>();
                        foreach (var a in pr.argumentDefinitions)
                            args.Add(Dict("name", a[0], "description", a[1], "required", a.Length > 2 && a[2] == "required"));
                        list.Add(Dict("name", pr.Name, "description", pr.Description, "arguments", args));
                    }
                    return Ok(id, Dict("prompts", list));
                }
                case "prompts/get":
                {
                    string pname = p.ContainsKey("name") ? p["name"] as string : null;
                    var pargs = p.ContainsKey("arguments") ? p["arguments"] as Dictionary<string, object> : null;
                    if (pargs == null) pargs = new Dictionary<string, object>();
                    PromptEntry pr = null;
                    // Matching by exact name, with the first registered prompt winning; a missing
                    // or non-string name matches only a prompt named null.
                    foreach (var x in prompts) if (x.Name == pname) { pr = x; break; }
                    if (pr == null) return Err(id, -32602, "unknown prompt: " + pname);
                    string body;
                    // A builder exception becomes a -32603 error carrying its message, while a
                    // null result becomes empty text.
                    try { body = pr.Builder(pargs); }
                    catch (Exception ex) { return Err(id, -32603, ex.Message); }
                    return Ok(id, Dict("description", pr.Description,
                        "messages", new object[] { Dict("role", "user", "content", Dict("type", "text", "text", body ?? "")) }));
                }
                case "ping":
                    return Ok(id, new Dictionary<string, object>());
                case "tools/list":
                {
                    var list = new List<object>();
                    foreach (var t in tools)
                        list.Add(Dict("name", t.Name, "description", t.Description, "inputSchema", t.InputSchema));
                    return Ok(id, Dict("tools", list));
                }
                case "tools/call":
                {
                    string name = p.ContainsKey("name") ? p["name"] as string : null;
                    var args = p.ContainsKey("arguments") ? p["arguments"] as Dictionary<string, object> : null;
                    if (args == null) args = new Dictionary<string, object>();
                    ToolEntry t = null;
                    // An unknown tool is a protocol error; a tool that throws is not, and is
                    // reported below as an isError result instead.
                    foreach (var x in tools) if (x.Name == name) { t = x; break; }
                    if (t == null) return Err(id, -32602, "unknown tool: " + name);
                    bool isError = false;
                    string text;
                    // The exception message becomes the result text, prefixed with "error: ", and
                    // isError is set so the client can tell the two cases apart.
                    try { text = t.Handler(args); }
                    catch (Exception ex) { text = "error: " + ex.Message; isError = true; }
                    var filter = OutputFilter;
                    // The filter runs on error text as well as normal results, and before the
                    // footer is added, so the footer itself is never filtered.
                    if (filter != null) { try { text = filter(text); } catch { } }
                    // The footer is separated by a blank line; a null text becomes empty first, so
                    // the result then holds only the footer.
                    if (!string.IsNullOrEmpty(ResultFooter) && t.Name != FooterExemptTool) text = (text ?? "") + "\n\n" + ResultFooter;
                    return Ok(id, Dict(
                        "content", new object[] { Dict("type", "text", "text", text ?? "") },
                        "isError", isError));
                }
                default:
                    // Unknown notifications get no response; unknown requests get an error.
                    if (method != null && method.StartsWith("notifications/")) return null;
                    // This also answers messages with no method or a non-string method, since
                    // method is then null.
                    return Err(id, -32601, "method not found: " + method);
            }
        }

        /// <summary>
        /// Takes alternating keys and values: Dict("a", 1, "b", 2) gives two entries, an odd
        /// trailing key is ignored, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, object> Dict(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }
        /// <summary>
        /// Success and error replies carry the same "jsonrpc" and "id" fields, so responses differ
        /// only in "result" versus "error".
        /// </summary>
        private static object Ok(object id, object result) { return Dict("jsonrpc", "2.0", "id", id, "result", result); }
        private static object Err(object id, int code, string message)
        {
            return Dict("jsonrpc", "2.0", "id", id, "error", Dict("code", code, "message", message));
        }
    }
}
