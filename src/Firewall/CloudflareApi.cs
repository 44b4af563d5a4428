/*
 * A Cloudflare v4 REST client. Each public operation builds a path and an optional body and goes
 * through Send. Send serializes the body to JSON and calls the SendRequest delegate, which by
 * default is SendHttp: it logs the call and issues an HttpWebRequest with the bearer token. Send
 * retries on HTTP 429 and hands the final status and body to ParseResponse, which builds an
 * ApiResponse. Results are read with the GetString/GetInt/GetObject/ToObjectList helpers, which
 * turn missing keys into "", 0, null or an empty sequence. Failures come back as an error string,
 * either as the return value or through an out parameter, and null means success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;

namespace Firewall
{
    // Cloudflare v4 API client, using only what .NET Framework 4.5 ships.
    //
    // It manages account IP lists and the rules of the custom-firewall phase
    // of a zone.
    //
    // The token is used only as a bearer header over HTTPS, and nothing this
    // class returns echoes it. A Cloudflare error body is parsed into a
    // message, never shown raw.
    internal sealed class CloudflareApi
    {
        /// <summary>
        /// Called once per attempt by Send. When it throws, Send turns the exception into a
        /// status-0 reply instead of letting it escape.
        /// </summary>
        public System.Func<string, string, string, KeyValuePair<int, string>> SendRequest;
        /// <summary>
        /// Receives the wait in milliseconds before the next 429 retry.
        /// </summary>
        public Action<int> RetryDelay;
        /// <summary>
        /// Total attempts including the first, so 4 allows at most three waits. If it is zero or
        /// less, the loop never runs and Send reports "cannot be reached" from the initial (0, "")
        /// reply.
        /// </summary>
        public int MaxAttempts = 4;
        /// <summary>
        /// Counts every attempt, including retries and attempts whose SendRequest threw. Nothing in
        /// this class resets it.
        /// </summary>
        public int RequestCount;
        public const string BaseUrl = "https://api.cloudflare.com/client/v4";

        // The ruleset phase owning Security > WAF > Custom rules.
        public const string FirewallPhase = "http_request_firewall_custom";

        /// <summary>
        /// Read only by SendHttp for the Authorization header. The delegate constructor leaves it
        /// empty, so an injected sender never sees a token.
        /// </summary>
        private readonly string token;

        // MaxJsonLength is raised because an IP list response can run to many
        // thousands of items.
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        // The one network point, replaceable in tests: (method, path, body)
        // -> (status, body). A transport failure stands in as status 0.
        // Returning rather than throwing is what lets the retry loop in Send()
        // back off and try again.
        public CloudflareApi(String token)
        {
            this.RetryDelay = Sleep;
            // A null token becomes "", and surrounding whitespace is trimmed, such as a trailing
            // newline from a paste.
            this.token = (token ?? "").Trim();
            this.SendRequest = this.SendHttp;
        }

        /// <summary>
        /// Accepts a sender in place of the network, so all parsing and retry logic runs against
        /// canned (status, body) pairs.
        /// </summary>
        public CloudflareApi(Func<String, String, String, KeyValuePair<Int32, String>> sendRequest)
        {
            this.RetryDelay = Sleep;
            this.token = "";
            this.SendRequest = sendRequest;
        }

        /// <summary>
        /// Returns a fixed name, so printing or logging the instance shows no token text.
        /// </summary>
        public override string ToString()
        {
            return "CloudflareApi";
        }

        // Sends one request, retrying only 429 (Cloudflare's API rate limit).
        // Each retry waits 2 s, doubling after every attempt and capped at 30 s.
        // Any other status returns immediately.
        public CloudflareApi.ApiResponse Send(String method, String path, Object body)
        {
            // The body is serialized once before the loop, so every retry sends the same JSON
            // text. A null body means no request content at all.
            string json = body == null ? null : Json.Serialize(body);
            KeyValuePair<int, string> reply = new KeyValuePair<int, string>(0, "");
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                RequestCount++;
                try { reply = SendRequest(method, path, json); }
                catch (Exception ex)
                {
                    // A thrown exception becomes a status-0 Cloudflare-shaped error that names
                    // only the exception type. Status 0 is not 429, so it breaks at once, and
                    // ParseResponse turns it into "HTTP 0: Cloudflare cannot be reached
                    // (WebException)", for example.
                    reply = new KeyValuePair<int, string>(0, "{\"success\":false,\"errors\":[{\"code\":0,\"message\":" + Json.Serialize("Cloudflare cannot be reached (" + ex.GetType().Name + ")") + "}]}");
                }
                if (reply.Key != 429 || attempt == MaxAttempts) { break; }
                // With the default MaxAttempts of 4, a run of 429s waits 2000, 4000, then 8000 ms
                // and the fourth 429 is returned. The 30000 cap first applies on a fifth attempt
                // (2000 << 4 = 32000).
                RetryDelay(Math.Min(30000, 2000 << (attempt - 1)));
            }
            return ParseResponse(reply.Key, reply.Value);
        }

        internal static CloudflareApi.ApiResponse ParseResponse(Int32 status, String body)
        {
            CloudflareApi.ApiResponse response = new CloudflareApi.ApiResponse
            {
                StatusCode = status,
            };
            Dictionary<String, Object> root = null;
            // A null body is read as "". Whether the deserializer throws or returns a non-object,
            // root stays null.
            try { root = Json.DeserializeObject(body ?? "") as Dictionary<String, Object>; }
            catch { /* a non-JSON body (an HTML error page) is "no result" */ }
            if (root == null)
            {
                response.ErrorMessage = status == 0
                    ? "Cloudflare cannot be reached"
                    : "Cloudflare answered HTTP " + status + " without a readable body";
                return response;
            }
            Object value;
            // Both are required: Cloudflare's success flag must be the boolean true and the status
            // must be 2xx. A 200 reply with success false, or with no success key, counts as
            // failure.
            response.Succeeded = root.TryGetValue("success", out value) && value is Boolean && (Boolean)value && status >= 200 && status < 300;
            if (root.TryGetValue("result", out value)) { response.Result = value; }
            if (root.TryGetValue("result_info", out value)) { response.ResultInfo = value as Dictionary<String, Object>; }
            List<String> messages = new List<String>();
            if (root.TryGetValue("errors", out value) && value is Object[])
            {
                // Errors that are not JSON objects are skipped. Code 0, including the synthetic
                // error from Send, is kept out of ErrorCodes and printed without a code prefix.
                foreach (Dictionary<String, Object> error in ((Object[])value).OfType<Dictionary<String, Object>>())
                {
                    Int32 code = GetInt(error, "code");
                    if (code != 0) { response.ErrorCodes.Add(code); }
                    messages.Add((code != 0 ? code + " " : "") + GetString(error, "message"));
                }
            }
            if (!response.Succeeded)
            {
                // Only the first three messages are joined. For example, 403 with one error {code
                // 10000, message "Authentication error"} gives "the token was refused or lacks a
                // permission (HTTP 403): 10000 Authentication error".
                response.ErrorMessage = (status == 401 || status == 403 ? "the token was refused or lacks a permission (HTTP " + status + ")"
                    : status == 429 ? "rate limited by Cloudflare (HTTP 429)"
                    : "HTTP " + status)
                    + (messages.Count > 0 ? ": " + String.Join("; ", messages.Take(3).ToArray()) : "");
            }
            return response;
        }

        internal static String GetString(Dictionary<String, Object> values, String key)
        {
            Object value;
            // A null dictionary, a missing key or a null value all yield "". Numbers are formatted
            // with the invariant culture, so 12 becomes "12" whatever the machine locale.
            return values != null && values.TryGetValue(key, out value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        internal static Int32 GetInt(Dictionary<String, Object> values, String key)
        {
            Int32 r;
            // Goes through the string form, so any value that is not an integer string ("abc",
            // "2.5", absent) gives 0.
            return Int32.TryParse(GetString(values, key), out r) ? r : 0;
        }

        internal static Dictionary<String, Object> GetObject(Dictionary<String, Object> values, String key)
        {
            Object r;
            // Null when the key is missing or its value is not a JSON object.
            return values != null && values.TryGetValue(key, out r) ? r as Dictionary<String, Object> : null;
        }

        internal static IEnumerable<Dictionary<String, Object>> ToObjectList(Object value)
        {
            Object[] r = value as Object[];
            // A non-array (including null) gives an empty sequence, and array elements that are
            // not objects are dropped.
            return r == null ? new Dictionary<String, Object>[0] : r.OfType<Dictionary<String, Object>>();
        }

        private KeyValuePair<int, string> SendHttp(string method, string path, string body)
        {
            RelayClient.ApplySecurityProtocol();
            // The query string is cut before logging.
            string logPath = (path ?? "").Split('?')[0];
            // The log line shows the method and the path with every 32-hex-character id replaced
            // by "<id>". It gives the body only as a character count and the token only as the
            // words "your API token".
            App.Controls.SentLog.Record("Cloudflare API (your account)", "api.cloudflare.com", method + " " + System.Text.RegularExpressions.Regex.Replace(logPath, "[0-9a-f]{32}", "<id>") + (body != null ? " (" + body.Length + " characters, e.g. ban list addresses / WAF rule)" : "") + "; your API token", 1, true);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            request.Method = method;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = "Quametix";
            request.Accept = "application/json";
            // The token is sent only in this header, never in the path or body.
            request.Headers["Authorization"] = "Bearer " + this.token;
            try
            {
                if (body != null)
                {
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                    request.ContentType = "application/json";
                    request.ContentLength = bytes.Length;
                    // ContentLength is set from the UTF-8 byte count, not the string length, so
                    // non-ASCII text in a rule or comment is sized correctly.
                    using (Stream stream = request.GetRequestStream()) { stream.Write(bytes, 0, bytes.Length); }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    return new KeyValuePair<int, string>((int)response.StatusCode, reader.ReadToEnd());
                }
            }
            catch (WebException ex)
            {
                // An HTTP error status (4xx/5xx) is a normal answer here and
                // carries Cloudflare's JSON body; anything else (no response)
                // is a transport failure.
                using (HttpWebResponse response = ex.Response as HttpWebResponse)
                {
                    // No response object means the request never got an HTTP answer (DNS, TLS,
                    // timeout). It returns status 0 with an empty body, which ParseResponse
                    // reports as "Cloudflare cannot be reached".
                    if (response == null) { return new KeyValuePair<int, string>(0, ""); }
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                    {
                        return new KeyValuePair<int, string>((int)response.StatusCode, reader.ReadToEnd());
                    }
                }
            }
        }

        // GET /user/tokens/verify -- "active" / "expired" / "disabled", which is
        // the first distinction a failing tool has to draw. Reads the token it is
        // handed; validates nothing about what that token may do.
        public String VerifyToken(out String error)
        {
            // Sent through Send like every other call, so a 429 here is retried too.
            ApiResponse response = this.Send("GET", "/user/tokens/verify", null);
            error = response.Succeeded ? null : response.ErrorMessage;
            // On failure the status is "", and the reason is only in error.
            return response.Succeeded ? GetString(response.Result as Dictionary<String, Object>, "status") : "";
        }

        // GET /zones?per_page=50&page=N . Returns the zones read so far even when
        // a page fails part-way through; the error goes to the out parameter.
        public List<ZoneInfo> ListZones(out String error)
        {
            List<ZoneInfo> zones = new List<ZoneInfo>();
            error = null;
            // At most 20 pages of 50, so 1000 zones. Anything beyond that is silently left out.
            for (Int32 page = 1; page <= 20; page++)
            {
                ApiResponse response = this.Send("GET", "/zones?per_page=50&page=" + page, null);
                if (!response.Succeeded) { error = response.ErrorMessage; return zones; }
                foreach (Dictionary<String, Object> zone in ToObjectList(response.Result))
                {
                    Dictionary<String, Object> account = GetObject(zone, "account");
                    Dictionary<String, Object> plan = GetObject(zone, "plan");
                    zones.Add(new ZoneInfo
                    {
                        Id = GetString(zone, "id"),
                        Name = GetString(zone, "name").ToLowerInvariant(),
                        Status = GetString(zone, "status"),
                        AccountId = GetString(account, "id"),
                        AccountName = GetString(account, "name"),
                        PlanName = (GetString(plan, "legacy_id").Length > 0 ? GetString(plan, "legacy_id") : GetString(plan, "name")).ToLowerInvariant(),
                    });
                }
                // A missing or zero total_pages is treated as 1, so the loop ends after the first
                // page. With total_pages 3 it stops once page 3 is read.
                if (page >= Math.Max(1, GetInt(response.ResultInfo, "total_pages"))) { break; }
            }
            return zones;
        }

        private static String EntrypointPath(String zoneId)
        {
            // Zone ids are escaped so an odd id cannot change the path.
            return "/zones/" + Uri.EscapeDataString(zoneId) + "/rulesets/phases/" + FirewallPhase + "/entrypoint";
        }

        internal static RuleSet ParseRuleSet(Object result)
        {
            Dictionary<String, Object> values = result as Dictionary<String, Object>;
            if (values == null) { return null; }
            RuleSet ruleSet = new RuleSet
            {
                Id = GetString(values, "id"),
                Rules = new List<FirewallRule>(),
            };
            Object rules;
            if (values.TryGetValue("rules", out rules))
            {
                foreach (Dictionary<String, Object> rule in ToObjectList(rules))
                {
                    Object enabledValue;
                    // A rule without an enabled field, or with a non-boolean one, is read as
                    // enabled. Only an explicit false disables it.
                    Boolean enabled = !(rule.TryGetValue("enabled", out enabledValue) && enabledValue is Boolean) || (Boolean)enabledValue;
                    ruleSet.Rules.Add(new FirewallRule
                    {
                        Id = GetString(rule, "id"),
                        Ref = GetString(rule, "ref"),
                        Description = GetString(rule, "description"),
                        Expression = GetString(rule, "expression"),
                        Action = GetString(rule, "action"),
                        Enabled = enabled,
                    });
                }
            }
            return ruleSet;
        }

        // GET the phase entrypoint ruleset. Returns null with the error set on
        // refusal; an absent phase (a zone with no WAF rules yet) returns null
        // with no error.
        public RuleSet GetEntrypoint(string zoneId, out string error)
        {
            ApiResponse response = this.Send("GET", EntrypointPath(zoneId), null);
            error = null;
            // Checked before Succeeded so that a missing entrypoint (404) is not reported as an
            // error.
            if (response.NotFound) { return null; }
            if (!response.Succeeded) { error = response.ErrorMessage; return null; }
            return ParseRuleSet(response.Result);
        }

        // The rule to create. ref is optional and only sent when given.
        public static Dictionary<String, Object> BuildBlockRule(String description, String expression, String reference)
        {
            Dictionary<String, Object> rule = new Dictionary<String, Object>();
            rule["action"] = "block";
            rule["expression"] = expression;
            rule["description"] = description;
            rule["enabled"] = true;
            // A null or empty reference leaves the ref key out of the JSON entirely.
            if (!String.IsNullOrEmpty(reference)) { rule["ref"] = reference; }
            return rule;
        }

        // PUTs the phase entrypoint ruleset with its rules array set to the one
        // given rule.
        public RuleSet ReplaceEntrypoint(String zoneId, Dictionary<String, Object> rule, out String error)
        {
            // The body carries only this rule, so rules already in the phase are not part of the
            // PUT.
            ApiResponse response = this.Send("PUT", EntrypointPath(zoneId), new Dictionary<string, object> { { "rules", new Object[] { rule } } });
            error = response.Succeeded ? null : response.ErrorMessage;
            return response.Succeeded ? ParseRuleSet(response.Result) : null;
        }

        private static String RulesPath(String zoneId, String rulesetId)
        {
            return "/zones/" + Uri.EscapeDataString(zoneId) + "/rulesets/" + Uri.EscapeDataString(rulesetId) + "/rules";
        }

        public string AddRule(string zoneId, string rulesetId, Dictionary<string, object> rule)
        {
            ApiResponse response = this.Send("POST", RulesPath(zoneId, rulesetId), rule);
            // Null on success, otherwise the parsed error message. UpdateRule and DeleteRule
            // follow the same convention.
            return response.Succeeded ? null : response.ErrorMessage;
        }

        public string UpdateRule(string zoneId, string rulesetId, string ruleId, Dictionary<string, object> rule)
        {
            // PATCH sends only the fields present in the given dictionary.
            ApiResponse response = this.Send("PATCH", RulesPath(zoneId, rulesetId) + "/" + Uri.EscapeDataString(ruleId), rule);
            return response.Succeeded ? null : response.ErrorMessage;
        }

        public string DeleteRule(string zoneId, string rulesetId, string ruleId)
        {
            ApiResponse response = this.Send("DELETE", RulesPath(zoneId, rulesetId) + "/" + Uri.EscapeDataString(ruleId), null);
            // A 404 counts as success, so deleting an already-gone rule is not an error.
            return response.Succeeded || response.NotFound ? null : response.ErrorMessage;
        }

        private static string ListsPath(string accountId)
        {
            return "/accounts/" + Uri.EscapeDataString(accountId) + "/rules/lists";
        }

        public List<IpList> GetLists(string accountId, out string error)
        {
            ApiResponse response = this.Send("GET", ListsPath(accountId), null);
            error = response.Succeeded ? null : response.ErrorMessage;
            // Read with a single request and no pagination. On failure Result is usually null, so
            // the list comes back empty alongside the error.
            return ToObjectList(response.Result).Select(ToIpList).ToList();
        }

        // POST a new (empty) IP list. Returns the list on success, else null with
        // the refusal message in the out parameter. Body is {name, kind,
        // description}.
        public IpList CreateIpList(string accountId, string name, string description, out string error)
        {
            ApiResponse response = this.Send("POST", ListsPath(accountId), new Dictionary<string, object> { { "name", name }, { "kind", "ip" }, { "description", description } });
            error = response.Succeeded ? null : response.ErrorMessage;
            Dictionary<String, Object> result = response.Result as Dictionary<String, Object>;
            // The kind is always sent as "ip". NumItems is left at 0 because a new list is empty.
            return !response.Succeeded || result == null ? null : new IpList { Id = GetString(result, "id"), Name = GetString(result, "name"), Kind = GetString(result, "kind") };
        }

        // GET /accounts/{a}/rules/lists/{l}/items, following the cursor (500 a
        // page).
        public List<IpListEntry> GetListEntries(string accountId, string listId, out string error)
        {
            List<IpListEntry> entries = new List<IpListEntry>();
            error = null;
            string cursor = null;
            // At most 200 pages of 500, so 100,000 entries. A failing page returns the entries
            // read so far with error set.
            for (int page = 0; page < 200; page++)
            {
                ApiResponse response = this.Send("GET", ListsPath(accountId) + "/" + Uri.EscapeDataString(listId) + "/items?per_page=500" + (cursor != null ? "&cursor=" + Uri.EscapeDataString(cursor) : ""), null);
                if (!response.Succeeded) { error = response.ErrorMessage; return entries; }
                entries.AddRange(ToObjectList(response.Result).Select(ToIpListEntry));
                String next = GetString(GetObject(response.ResultInfo, "cursors"), "after");
                // Stops when Cloudflare gives no after cursor, or repeats the one just used, which
                // would otherwise loop until the page limit.
                if (next.Length == 0 || next == cursor) { break; }
                cursor = next;
            }
            return entries;
        }

        // POST adds a batch of items, each given as key (an IP) -> value (its
        // comment). Returns null on success, else the refusal message.
        public string AddListEntries(string accountId, string listId, IEnumerable<KeyValuePair<string, string>> entries)
        {
            // The body is a bare JSON array of {ip, comment} objects, and the entries are
            // enumerated exactly once.
            ApiResponse response = this.Send("POST", ListsPath(accountId) + "/" + Uri.EscapeDataString(listId) + "/items", entries.Select(ToItem).ToArray());
            return response.Succeeded ? null : response.ErrorMessage;
        }

        public string RemoveListEntries(string accountId, string listId, IEnumerable<string> itemIds)
        {
            Dictionary<String, Object> body = new Dictionary<String, Object>();
            // The body is {"items": [{"id": ...}, ...]}. It takes item ids, as returned by
            // GetListEntries, not IP addresses.
            body["items"] = itemIds.Select(ToItemId).ToArray();
            ApiResponse response = this.Send("DELETE", ListsPath(accountId) + "/" + Uri.EscapeDataString(listId) + "/items", body);
            return response.Succeeded ? null : response.ErrorMessage;
        }

        // The default retry delay; tests swap in their own through RetryDelay.
        private static void Sleep(Int32 milliseconds) { Thread.Sleep(milliseconds); }

        public sealed class ApiResponse
        {
            public int StatusCode;
            public bool Succeeded;
            public object Result;
            /// <summary>
            /// Derived from StatusCode alone, so a 404 with any body counts as not found.
            /// </summary>
            public bool NotFound { get { return StatusCode == 404; } }
            public Dictionary<string, object> ResultInfo;
            /// <summary>
            /// Holds only non-zero Cloudflare error codes, in the order they appear.
            /// </summary>
            public List<int> ErrorCodes = new List<int>();
            /// <summary>
            /// Stays "" whenever Succeeded is true.
            /// </summary>
            public string ErrorMessage = "";
        }

        public sealed class ZoneInfo
        {
            /// <summary>
            /// All string fields default to "", so callers never have to test these records for
            /// null.
            /// </summary>
            public string Id = "";
            public string Name = "";
            public string Status = "";
            public string AccountId = "";
            public string AccountName = "";
            public string PlanName = "";
        }

        public sealed class FirewallRule
        {
            public string Id = "";
            public string Ref = "";
            public string Description = "";
            public string Expression = "";
            public string Action = "";
            /// <summary>
            /// Defaults to true, matching ParseRuleSet's reading of a missing enabled field.
            /// </summary>
            public bool Enabled = true;
        }

        public sealed class RuleSet
        {
            public string Id = "";
            public List<FirewallRule> Rules = new List<FirewallRule>();
        }

        public sealed class IpList
        {
            public string Id = "";
            public string Name = "";
            public string Kind = "";
            /// <summary>
            /// Zero when num_items is absent or not an integer.
            /// </summary>
            public int NumItems;
        }

        public sealed class IpListEntry
        {
            public string Id = "";
            public string Ip = "";
            public string Comment = "";
        }

        private static IpList ToIpList(Dictionary<String, Object> values)
        {
            // Uses the tolerant getters, so a list object with missing fields becomes a record of
            // "" and 0 rather than failing.
            return new IpList { Id = GetString(values, "id"), Name = GetString(values, "name"), Kind = GetString(values, "kind"), NumItems = GetInt(values, "num_items") };
        }

        private static IpListEntry ToIpListEntry(Dictionary<String, Object> values)
        {
            return new IpListEntry { Id = GetString(values, "id"), Ip = GetString(values, "ip"), Comment = GetString(values, "comment") };
        }

        // An IP list item: key is the address, value its comment.
        private static object ToItem(KeyValuePair<String, String> entry)
        {
            Dictionary<String, Object> item = new Dictionary<String, Object>();
            item["ip"] = entry.Key;
            // A null comment is sent as "" so every item carries a comment field.
            item["comment"] = entry.Value ?? "";
            return item;
        }

        private static object ToItemId(String id)
        {
            Dictionary<String, Object> item = new Dictionary<String, Object>();
            // Only the id is sent, which is the shape RemoveListEntries puts under "items".
            item["id"] = id;
            return item;
        }
    }
}
