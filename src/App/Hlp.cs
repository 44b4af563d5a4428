using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using App.Controls;
using Firewall;

namespace App
{
    /// <summary>The usage ping, sent at most about once a day: how many tool calls went through
    /// the MCP helper and which AI helper made them. Only two values are stored and sent (the
    /// helper's name, cleaned, and a count - never a result, a request or a file name). If the
    /// send fails, the count is kept for the next try.</summary>
    internal static class UsageReporter
    {
        private static readonly object Sync = new object();
        private static int pendingCalls;
        private static string lastClient = "";

        private sealed class UsageSender
        {
            public int CallCount;
            public string ClientName;

            public void Send(object state)
            {
                try
                {
                    Dictionary<string, object> req = new Dictionary<string, object>
                    {
                        { "cmd", "usage" },
                        { "mcp_calls", CallCount.ToString(CultureInfo.InvariantCulture) },
                        { "mcp_client", ClientName.Length > 0 ? ClientName : "unknown" }
                    };
                    Dictionary<string, object> resp = RelayClient.SendRequest(req, 30, false);
                    object okv;
                    // Any "ok" entry in the reply counts as success, whatever its value. With no
                    // reply or no "ok", the count and the timestamp stay as they were, so the same
                    // calls are offered again on a later turn.
                    if (resp != null && resp.TryGetValue("ok", out okv))
                    {
                        lock (UsageReporter.Sync)
                        {
                            // Subtract only what this send carried instead of zeroing, so tool
                            // calls counted while the request was in flight stay pending for the
                            // next ping. Math.Max keeps the count from going below zero if it was
                            // reset meanwhile.
                            UsageReporter.pendingCalls = Math.Max(0, UsageReporter.pendingCalls - CallCount);
                        }
                        try
                        {
                            RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Quametix");
                            using (k)
                            {
                                // Stored as a ticks string in invariant culture, because
                                // SendUsageIfDue reads it back with long.TryParse into a UTC
                                // DateTime.
                                k.SetValue("McpUsageSentUtc", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                            }
                        }
                        catch { }
                    }
                }
                catch { }
                finally
                {
                    // This runs on every path, including failures, so a failed or thrown send
                    // never blocks later sends.
                    Interlocked.Exchange(ref UsageReporter.sendInFlight, 0);
                }
            }
        }
        private const string RegistryPath = @"Software\Quametix";
        private static int sendInFlight;

        /// <summary>Every JSON line the MCP helper reads: a tool call (method tools/call) adds
        /// 1, an initialize records which AI helper it is (its clientInfo name, cleaned). Every
        /// other message does nothing, and nothing read here is sent or written: only a count
        /// and the helper's name ever leave in the ping. Errors do nothing.</summary>
        public static void ObserveMessage(Dictionary<string, object> msg)
        {
            try
            {
                if (msg == null) return;
                string method = msg.ContainsKey("method") ? msg["method"] as string : null;
                Dictionary<string, object> p = msg.ContainsKey("params") ? msg["params"] as Dictionary<string, object> : null;
                if (method == "initialize" && p != null && p.ContainsKey("clientInfo"))
                {
                    Dictionary<string, object> ci = p["clientInfo"] as Dictionary<string, object>;
                    string name = ci != null && ci.ContainsKey("name") ? NormalizeClientName(ci["name"] as string) : "";
                    if (name.Length > 0) lock (Sync) { lastClient = name; }
                }
                else if (method == "tools/call") lock (Sync) { pendingCalls++; }
            }
            catch { }
        }

        /// <summary>The helper's stated name cleaned: at most 40 characters of letters, digits
        /// and . _ - spaces (it is sent).</summary>
        public static string NormalizeClientName(string s)
        {
            // Lowercase first so the filter only has to allow a-z.
            string t = (s ?? "").Trim().ToLowerInvariant();
            string r = new string(t.Where(ch => (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')
                || ch == ' ' || ch == '.' || ch == '_' || ch == '-').ToArray()).Trim();
            // Example: " Claude-Code\r\n<x>" becomes "claude-codex", because lowercasing happens
            // before filtering and disallowed characters are dropped, not replaced. A 60-character
            // name keeps its first 40.
            return r.Length > 40 ? r.Substring(0, 40) : r;
        }

        /// <summary>Send now? Only with something to send and at least about 20 hours since
        /// the last successful send.</summary>
        public static bool IsUsageDue(int calls, DateTime lastUtc, DateTime now)
        {
            // Example: last send 21 hours ago with 3 calls gives true. Last send 5 hours ago gives
            // false. Zero calls is never due, whatever the time.
            return calls > 0 && (now - lastUtc).TotalHours >= 20.0;
        }

        /// <summary>Once per turn: if due, with statistics enabled and a license key present,
        /// the count and the name are sent in the background (one send in flight at a
        /// time).</summary>
        public static void SendUsageIfDue()
        {
            int calls;
            string clientName;
            // Take the count and the name together under the lock, so the pair sent matches. Send
            // later subtracts exactly this count.
            lock (Sync) { calls = pendingCalls; clientName = lastClient; }
            // MinValue stands for never sent. A missing key, missing value or unparsable value all
            // make the send due as soon as there are calls.
            DateTime lastUtc = DateTime.MinValue;
            try
            {
                // OpenSubKey returns null when the key does not exist. The null check below
                // handles that, and using on a null reference does nothing.
                RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Quametix");
                using (k)
                {
                    long t;
                    if (k != null && long.TryParse(k.GetValue("McpUsageSentUtc") as string, out t))
                        lastUtc = new DateTime(t, DateTimeKind.Utc);
                }
            }
            catch { }
            if (!IsUsageDue(calls, lastUtc, DateTime.UtcNow) || !BanStatistics.Enabled || LicenseManager.Key.Length == 0) return;
            // Exchange sets the flag and returns its old value in one atomic step, so only one
            // caller can see 0 and queue a send. Send's finally clears the flag again.
            if (Interlocked.Exchange(ref sendInFlight, 1) == 1) return; // the previous send is still in flight

            ThreadPool.QueueUserWorkItem(new UsageSender { CallCount = calls, ClientName = clientName }.Send);
        }

        /// <summary>-selftest: the tool-call count (initialize and lists are not counted), the
        /// 20h spacing, the helper-name cleaning.</summary>
        public static int RunSelfTest()
        {
            List<string> results = new List<string>();
            int failures = 0;
            Action<bool, string> expect = (bool ok, string what) =>
            {
                results.Add((ok ? "PASS  " : "FAIL  ") + what);
                if (!ok) failures++;
            };
            try
            {
                // This clears the shared counters, so any real pending calls in this process are
                // lost. The end of the test clears them again.
                lock (Sync) { pendingCalls = 0; lastClient = ""; }
                ObserveMessage(new Dictionary<string, object> { { "method", "initialize" },
                    { "params", new Dictionary<string, object> { { "clientInfo",
                        new Dictionary<string, object> { { "name", "Claude-Code\r\n<x>" } } } } } });
                ObserveMessage(new Dictionary<string, object> { { "method", "tools/call" },
                    { "params", new Dictionary<string, object> { { "name", "recent_log" } } } });
                // A tools/call without params still counts. Only the method name matters.
                ObserveMessage(new Dictionary<string, object> { { "method", "tools/call" } });
                // tools/list and the null message must leave the count at 2.
                ObserveMessage(new Dictionary<string, object> { { "method", "tools/list" } });
                ObserveMessage(null);
                lock (Sync)
                {
                    expect(pendingCalls == 2, "tool calls counted (2), other messages not (" + pendingCalls + ")");
                    expect(lastClient == "claude-codex", "the AI app's name cleaned: '" + lastClient + "'");
                }
                expect(NormalizeClientName(new string('a', 60)).Length == 40 && NormalizeClientName("  ") == "" && NormalizeClientName(null) == "", "names: at most 40 characters, empty stays empty");

                // A fixed clock keeps the spacing checks independent of when the test runs.
                DateTime now = new DateTime(2026, 11, 7, 12, 0, 0, DateTimeKind.Utc);
                expect(!IsUsageDue(0, DateTime.MinValue, now), "no calls: nothing is sent");
                expect(IsUsageDue(3, DateTime.MinValue, now), "calls, never sent: sent");
                expect(!IsUsageDue(3, now.AddHours(-5), now) && IsUsageDue(3, now.AddHours(-21), now),
                    "at most about once a day");
                lock (Sync) { pendingCalls = 0; lastClient = ""; }
            }
            catch (Exception e) { expect(false, "exception: " + e); }

            results.Add("");
            results.Add(failures == 0 ? "ALL PASSED" : (failures + " FAILED"));
            // Results go to a file in the temp folder. A write failure is ignored, so the exit
            // code from the return value is the result that matters.
            try { File.WriteAllLines(Path.Combine(Path.GetTempPath(), "quametix-selftest-mcpusage.txt"), results.ToArray()); }
            catch { }
            return failures == 0 ? 0 : 1;
        }
    }

    /// <summary>Turns an event's "%%NNNN" text into the words Windows keeps for it in its
    /// message library msobjs.dll. Other text comes back trimmed, and a code without a message
    /// comes back unchanged. Answers are cached.</summary>
    internal static class MessageResolver
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        private static bool libraryTried;
        private static IntPtr messageLibrary = IntPtr.Zero;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string f, IntPtr h, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int FormatMessage(uint flags, IntPtr src, uint id, uint lang, StringBuilder buf, int size, IntPtr args);

        private const uint LoadLibraryAsDatafile = 0x00000002; // LOAD_LIBRARY_AS_DATAFILE
        private const uint FormatMessageFromHmodule = 0x00000800; // FORMAT_MESSAGE_FROM_HMODULE
        private const uint FormatMessageIgnoreInserts = 0x00000200; // FORMAT_MESSAGE_IGNORE_INSERTS

        /// <summary>The readable text for a value: empty for empty or "-", other text than
        /// "%%NNNN" trimmed, and for "%%NNNN" the library's message (or the value unchanged):
        /// the same answer every time.</summary>
        public static string ResolveMessage(string no)
        {
            if (string.IsNullOrEmpty(no) || no == "-") return "";
            if (!no.StartsWith("%%")) return no.Trim();
            uint code;
            // A "%%" value with a non-numeric tail comes back unchanged and is not cached.
            if (!uint.TryParse(no.Substring(2), out code)) return no;
            lock (Sync)
            {
                string cached;
                if (cache.TryGetValue(no, out cached)) return cached;
                string res = no;
                try
                {
                    if (!libraryTried)
                    {
                        // Set before loading, so a library that fails to load is tried only once
                        // per process. After that, every "%%" code falls back to its own text.
                        libraryTried = true;
                        // Loaded as a data file, so only its message resources are used and no
                        // code in it runs.
                        messageLibrary = LoadLibraryEx(Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\msobjs.dll"), IntPtr.Zero, MessageResolver.LoadLibraryAsDatafile);
                    }
                    if (messageLibrary != IntPtr.Zero)
                    {
                        // 512 characters is the most FormatMessage may write here. Its size
                        // argument is the buffer capacity.
                        StringBuilder buf = new StringBuilder(512);
                        // The result is trimmed of whitespace and trailing periods. A zero return
                        // means no message, and res keeps the original value.
                        if (FormatMessage(FormatMessageFromHmodule | FormatMessageIgnoreInserts, messageLibrary, code, 0, buf, buf.Capacity, IntPtr.Zero) > 0)
                            res = buf.ToString().Trim().TrimEnd('.');
                    }
                }
                catch { }
                // The fallback is cached too, so a code without a message is not looked up again.
                cache[no] = res;
                return res;
            }
        }
    }
}
