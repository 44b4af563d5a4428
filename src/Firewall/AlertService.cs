/*
 * Queues security alerts, mails them, runs user scripts for them, and keeps the settings behind
 * them. Raise and Dispatch are the entry points. Mail alerts go into a locked pending list, which
 * FlushBatch drains either at once (on a thread-pool item) or on a 30-second timer, according to
 * the batch interval. Script alerts run on a background thread after a short owner/country lookup.
 * CheckRuleHit throttles per-rule alerts from firewall events. CheckVpnCountries compares VPN
 * logons with a per-user country file and raises an alert when a known user appears from a new
 * country.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
#pragma warning disable 1591
#pragma warning disable 0414, 0612, 0693, 0437, 1701, 1702, 162
namespace Firewall
{
    static class AlertService
    {
        /// <summary>
        /// One entry of the Alerts table, which drives both the default on/off state of an alert
        /// and how urgently it is mailed.
        /// </summary>
        public sealed class AlertDefinition
        {
            /// <summary>
            /// Key suffix used to build the "AlertMail." and "AlertScript." setting names, and
            /// matched exactly against the eventName passed to Raise and Dispatch.
            /// </summary>
            public string Name;
            public string Description;
            /// <summary>
            /// Mail on/off used by IsAlertEnabled when no "AlertMail.&lt;Name&gt;" setting has been
            /// stored.
            /// </summary>
            public bool EnabledByDefault;
            /// <summary>
            /// When true, Dispatch flushes the mail queue immediately with force instead of waiting
            /// for the batch interval.
            /// </summary>
            public bool RuleScoped;
        }
        /// <summary>
        /// One queued mail alert. It holds its own copy of the details so later changes by the
        /// caller do not reach the mail.
        /// </summary>
        private sealed class PendingAlert
        {
            public DateTime Time;
            public string EventName;
            public string Title;
            /// <summary>
            /// Filled with Owner and Country by FillWhois just before sending, if those are
            /// missing.
            /// </summary>
            public Dictionary<string, string> Details;
        }
        /// <summary>
        /// Event names without an entry here (such as "rule" from CheckRuleHit) are treated as off
        /// by default in IsAlertEnabled and are never urgent in Dispatch.
        /// </summary>
        public static readonly AlertService.AlertDefinition[] Alerts = new AlertService.AlertDefinition[]
		{
			new AlertService.AlertDefinition
			{
				Name = "ban",
				Description = "Address banned (port scan, trap port, failed logins)",
				EnabledByDefault = true
			},
			new AlertService.AlertDefinition
			{
				Name = "loginlimit",
				Description = "Failed-login limit reached",
				EnabledByDefault = true
			},
			new AlertService.AlertDefinition
			{
				Name = "vpncountry",
				Description = "VPN logon from a country new for that user",
				EnabledByDefault = true
			},
			new AlertService.AlertDefinition
			{
				Name = "service",
				Description = "Protection service stopped / restarted unexpectedly",
				EnabledByDefault = true,
				RuleScoped = true
			},
			new AlertService.AlertDefinition
			{
				Name = "audit",
				Description = "Security log full / auditing switched off",
				EnabledByDefault = true
			},
			new AlertService.AlertDefinition
			{
				Name = "profile",
				Description = "Network profile changed by Windows (profile lock)",
				EnabledByDefault = true
			},
			new AlertService.AlertDefinition
			{
				Name = "underattack",
				Description = "Under Attack mode started / ended",
				EnabledByDefault = true,
				RuleScoped = true
			},
			new AlertService.AlertDefinition
			{
				Name = "tamper",
				Description = "Firewall changed outside Quametix (switched off, opened, bans removed)",
				EnabledByDefault = true,
				RuleScoped = true
			},
			new AlertService.AlertDefinition
			{
				Name = "scan",
				Description = "Port scan detected",
				EnabledByDefault = false
			},
			new AlertService.AlertDefinition
			{
				Name = "lanlogin",
				Description = "Many wrong passwords from a computer in your own network (password guessing or an old saved password)",
				EnabledByDefault = true,
				RuleScoped = true
			},
			new AlertService.AlertDefinition
			{
				Name = "lanscan",
				Description = "Port scan from a computer in your own network (possibly infected)",
				EnabledByDefault = true,
				RuleScoped = true
			},
			new AlertService.AlertDefinition
			{
				Name = "quarantine",
				Description = "Program quarantined for unusual outbound traffic (automatic protection)",
				EnabledByDefault = true,
				RuleScoped = true
			},
			new AlertService.AlertDefinition
			{
				Name = "clickfix",
				Description = "A pasted command or a document tried to download and run a program (ClickFix) - stopped",
				EnabledByDefault = true,
				RuleScoped = true
			},
			new AlertService.AlertDefinition
			{
				Name = "uninstall",
				Description = "Quametix is being removed (uninstall), an uninstall was refused, or the uninstall protection changed",
				EnabledByDefault = true,
				RuleScoped = true
			},
			new AlertService.AlertDefinition
			{
				Name = "lockdown",
				Description = "Outbound lockdown started / ended",
				EnabledByDefault = true,
				RuleScoped = true
			},
			new AlertService.AlertDefinition
			{
				Name = "traffic",
				Description = "Unusual traffic (beaconing, new listening ports, suspicious program, inbound flood ...)",
				EnabledByDefault = true
			},
			new AlertService.AlertDefinition
			{
				Name = "watch",
				Description = "Watched port: unknown session, address with a record, session without a device grant, unusual country / time",
				EnabledByDefault = true
			},
			new AlertService.AlertDefinition
			{
				Name = "hours",
				Description = "Connection attempt outside a rule's Hours of Use",
				EnabledByDefault = true
			},
			new AlertService.AlertDefinition
			{
				Name = "unlock",
				Description = "Device approval: an unlock from an unusual country, an unlock refused (proof did not verify), a changed phone key",
				EnabledByDefault = true
			}
		};
        /// <summary>
        /// Master switch: Dispatch, CheckRuleHit and CheckVpnCountries return without doing
        /// anything while it is false, and Raise then skips the incident store as well. It is
        /// volatile because it is read from timer and thread-pool threads.
        /// </summary>
        public static volatile bool Enabled;
        /// <summary>
        /// Defaults to a no-op so every Log call works before a host assigns a real sink; failures
        /// in mail, scripts and the VPN check are reported only through it.
        /// </summary>
        public static Action<string> Log = delegate(string message)
        {
        };
        /// <summary>
        /// Extra entropy passed to DPAPI in both Protect and the Password getter. Both sides must
        /// use the same bytes, or stored passwords stop decrypting and read back as empty.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Quametix.Alerts.v1");
        /// <summary>
        /// Guards pending, lastFlush, lastScriptRun, flushTimer and lastRuleAlert, which are
        /// touched from caller, timer and thread-pool threads.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Mail alerts waiting to be sent. A failed send puts its batch back at the front.
        /// </summary>
        private static readonly List<AlertService.PendingAlert> pending = new List<AlertService.PendingAlert>();
        /// <summary>
        /// Starts at MinValue, so the first timer tick after the first queued alert sends straight
        /// away instead of waiting a full batch interval.
        /// </summary>
        private static DateTime lastFlush = DateTime.MinValue;
        /// <summary>
        /// Last start time per script label, used by RunScript to drop repeats within 5 seconds.
        /// </summary>
        private static readonly Dictionary<string, DateTime> lastScriptRun = new Dictionary<string, DateTime>();
        /// <summary>
        /// Created once on the first non-urgent alert and never stopped; it ticks 2 s after
        /// creation and every 30 s after that.
        /// </summary>
        private static Timer flushTimer;
        /// <summary>
        /// Cached set of rule names that have a "RuleAlert." setting. The AnyRuleWatched getter
        /// replaces it wholesale instead of changing it in place.
        /// </summary>
        private static HashSet<string> watchedRules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static DateTime watchedRulesRead = DateTime.MinValue;
        /// <summary>
        /// Time of the last alert per rule, used to keep alerts for one rule apart by that rule's
        /// minutes setting.
        /// </summary>
        private static readonly Dictionary<string, DateTime> lastRuleAlert = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static readonly string VpnCountryFile;
        /// <summary>
        /// Set to the local start-up time in the static constructor, so accounting records from
        /// before start-up are never examined.
        /// </summary>
        private static DateTime lastVpnAccept;
        /// <summary>
        /// Accepted VPN logons with a caller address whose country is not known yet;
        /// CheckVpnCountries retries them on later calls.
        /// </summary>
        private static readonly List<WebFilter.AccountingLog.AccountingRecord> pendingVpnLogons;
        public static string Host
        {
            get
            {
                return AlertService.ReadValue("AlertSmtpHost");
            }
        }
        public static int Port
        {
            get
            {
                // Defaults to 587 when no setting is stored.
                return ProtectionSettings.GetInt("AlertSmtpPort", 587);
            }
        }
        public static bool Tls
        {
            get
            {
                // Any stored value other than 0 enables TLS; with nothing stored it is on.
                return ProtectionSettings.GetInt("AlertSmtpTls", 1) != 0;
            }
        }
        public static string User
        {
            get
            {
                return AlertService.ReadValue("AlertSmtpUser");
            }
        }
        public static string From
        {
            get
            {
                return AlertService.ReadValue("AlertFrom");
            }
        }
        public static string To
        {
            get
            {
                return AlertService.ReadValue("AlertTo");
            }
        }
        private static string ReadValue(string key)
        {
            return ProtectionSettings.GetString(key, "");
        }
        public static int BatchMinutes
        {
            get
            {
                // Clamped to 1..240 minutes, default 15. For example, a stored 0 gives 1 and a
                // stored 1000 gives 240.
                return Math.Max(1, Math.Min(240, ProtectionSettings.GetInt("AlertBatchMin", 15)));
            }
        }
        public static string Script
        {
            get
            {
                return ProtectionSettings.GetString("AlertScript", "");
            }
        }
        public static bool IsAlertEnabled(string eventName)
        {
            AlertService.AlertDefinition definition = Alerts.FirstOrDefault((AlertService.AlertDefinition d) => d.Name == eventName);
            // A stored "AlertMail.<name>" value wins; otherwise the table default applies, and
            // unknown names count as off.
            return ProtectionSettings.GetInt("AlertMail." + eventName, (definition != null && definition.EnabledByDefault) ? 1 : 0) != 0;
        }
        public static bool IsScriptEnabled(string eventName)
        {
            // Scripts are opt-in per event: off unless "AlertScript.<name>" is stored as non-zero.
            return ProtectionSettings.GetInt("AlertScript." + eventName, 0) != 0;
        }
        public static bool MailConfigured
        {
            get
            {
                // Needs both a server and at least one recipient string. Dispatch skips queuing
                // mail when this is false, even if the alert is enabled.
                return AlertService.Host.Length > 0 && AlertService.To.Length > 0;
            }
        }
        public static string Password
        {
            get
            {
                // The setting holds base64 of DPAPI ciphertext bound to the local machine, so it
                // only decrypts on the machine that stored it.
                string stored = ProtectionSettings.GetString("AlertSmtpPass", "");
                if (stored.Length == 0)
                {
                    return "";
                }
                string result;
                try
                {
                    result = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.LocalMachine));
                }
                catch
                {
                    // Bad base64, a different machine or changed entropy all land here and give an
                    // empty password instead of an exception.
                    result = "";
                }
                return result;
            }
            set
            {
                // Null or empty clears the stored value instead of storing an encrypted empty
                // string.
                if (string.IsNullOrEmpty(value))
                {
                    ProtectionSettings.SetString("AlertSmtpPass", "");
                    return;
                }
                ProtectionSettings.SetString("AlertSmtpPass", AlertService.Protect(value));
            }
        }
        public static string Protect(string text)
        {
            // Null is treated as empty text. The output is the base64 form the Password getter
            // expects.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text ?? ""), Entropy, DataProtectionScope.LocalMachine));
        }
        private static string FormatDetails(Dictionary<string, string> details)
        {
            if (details == null)
            {
                return "";
            }
            // One "  Key: Value" line per entry, joined with CRLF; entries with null or empty
            // values are left out, so unresolved Owner/Country do not show as blank lines.
            return string.Join("\r\n", details.Where((KeyValuePair<string, string> kv) => !string.IsNullOrEmpty(kv.Value)).Select((KeyValuePair<string, string> kv) => "  " + kv.Key + ": " + kv.Value).ToArray<string>());
        }
        /// <summary>
        /// Adds Owner and Country for the "Address" entry by polling the lookup every 250 ms. With
        /// the default 8000 ms that is up to 33 tries; with 0 it is a single try followed by one
        /// 250 ms sleep.
        /// </summary>
        private static void FillWhois(Dictionary<string, string> details, int maxWaitMs = 8000)
        {
            string text;
            if (details == null || !details.TryGetValue("Address", out text) || string.IsNullOrEmpty(text))
            {
                return;
            }
            // A range such as "a-b" is cut to its first address before lookup; a '-' at index 0 is
            // left alone.
            int num = text.IndexOf('-');
            if (num > 0)
            {
                text = text.Substring(0, num);
            }
            string text2;
            details.TryGetValue("Owner", out text2);
            string text3;
            details.TryGetValue("Country", out text3);
            // Nothing to do when both values are already present, for example when CheckRuleHit
            // filled them at creation.
            if (!string.IsNullOrEmpty(text2) && !string.IsNullOrEmpty(text3))
            {
                return;
            }
            for (int i = 0; i <= maxWaitMs; i += 250)
            {
                // Only a non-empty owner ends the wait; Country is then read once with no retry
                // and may still be empty.
                string text4 = WinFwView.Whois.Owner(text, true);
                if (!string.IsNullOrEmpty(text4))
                {
                    if (string.IsNullOrEmpty(text2))
                    {
                        details["Owner"] = text4;
                    }
                    if (string.IsNullOrEmpty(text3))
                    {
                        details["Country"] = WinFwView.Whois.Country(text);
                    }
                    return;
                }
                Thread.Sleep(250);
            }
        }
        /// <summary>
        /// The incident store is notified whenever alerts are enabled, but mail and scripts only
        /// follow when the license manager reports the "server" feature.
        /// </summary>
        public static void Raise(string eventName, string title, Dictionary<string, string> details = null)
        {
            if (AlertService.Enabled)
            {
                App.IncidentStore.OnSystemEvent(eventName, title);
            }
            if (!App.LicenseManager.HasFeature("server"))
            {
                return;
            }
            AlertService.Dispatch(eventName, AlertService.IsAlertEnabled(eventName), AlertService.IsScriptEnabled(eventName), title, details, null);
        }
        /// <summary>
        /// Common path for Raise and CheckRuleHit. The mail and runScript flags decide which
        /// outputs happen, and every exception is caught and logged so a caller never fails because
        /// of an alert.
        /// </summary>
        public static void Dispatch(string eventName, bool mail, bool runScript, string title, Dictionary<string, string> details = null, string ruleScript = null)
        {
            if (!AlertService.Enabled)
            {
                return;
            }
            // Null details become an empty map so the copies below and the script placeholders
            // always work.
            details = (details ?? new Dictionary<string, string>());
            try
            {
                if (mail && AlertService.MailConfigured)
                {
                    // RuleScoped alerts are sent on their own thread-pool flush; others wait for
                    // the timer and the batch interval.
                    bool urgent = AlertService.Alerts.Any((AlertService.AlertDefinition d) => d.Name == eventName && d.RuleScoped);
                    bool flag = false;
                    object obj = null;
                    try
                    {
                        Monitor.Enter(obj = AlertService.Sync, ref flag);
                        List<AlertService.PendingAlert> list = AlertService.pending;
                        AlertService.PendingAlert item = new AlertService.PendingAlert();
                        item.Time = DateTime.UtcNow;
                        item.EventName = eventName;
                        item.Title = title;
                        // Copy taken under the lock so the queued alert does not share the
                        // caller's map.
                        item.Details = new Dictionary<string, string>(details);
                        list.Add(item);
                    }
                    finally
                    {
                        if (flag)
                        {
                            Monitor.Exit(obj);
                        }
                    }
                    // A forced flush sends everything queued so far, so batched alerts leave
                    // together with the urgent one.
                    if (urgent)
                    {
                        ThreadPool.QueueUserWorkItem(new WaitCallback(AlertService.FlushNow));
                    }
                    else
                    {
                        AlertService.StartFlushTimer();
                    }
                }
                // For "rule" events only the rule's own script is used (empty means none); for
                // other events a per-rule script, when given, replaces the global Script setting.
                string script = (eventName != "rule") ? (string.IsNullOrEmpty(ruleScript) ? AlertService.Script : ruleScript) : (ruleScript ?? "");
                if (runScript && script.Length > 0)
                {
                    Dictionary<string, string> values = new Dictionary<string, string>(details);
                    // The label includes the rule script, so the 5-second repeat check in
                    // RunScript is tracked per event and script pair; it also becomes the %event%
                    // value.
                    string label = eventName + (string.IsNullOrEmpty(ruleScript) ? "" : (":" + ruleScript));
                    ThreadPool.QueueUserWorkItem(delegate(object state)
                    {
                        try
                        {
                            // The lookup is capped at 5 s here so the script is not held back as
                            // long as a mail would be.
                            AlertService.FillWhois(values, 5000);
                            AlertService.RunScript(label, title, values, script);
                        }
                        catch (Exception ex2)
                        {
                            AlertService.Log("alert script: " + ex2.Message);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                AlertService.Log("alert: " + ex.Message);
            }
        }
        /// <summary>
        /// Creates the shared timer lazily under the lock so parallel Dispatch calls cannot create
        /// two timers.
        /// </summary>
        private static void StartFlushTimer()
        {
            bool flag = false;
            object obj = null;
            try
            {
                Monitor.Enter(obj = AlertService.Sync, ref flag);
                if (AlertService.flushTimer == null)
                {
                    // Ticks every 30 s; FlushBatch(false) still holds the mail back until
                    // BatchMinutes have passed since the last send.
                    AlertService.flushTimer = new Timer(new TimerCallback(AlertService.FlushTick), null, 2000, 30000);
                }
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(obj);
                }
            }
        }
        /// <summary>
        /// Takes the whole queue in one step under the lock, then does the lookups and SMTP work
        /// outside it so Dispatch never waits on the network. With force false, nothing is sent
        /// until BatchMinutes have passed since the last flush.
        /// </summary>
        public static void FlushBatch(bool force)
        {
            bool flag = false;
            object obj = null;
            List<AlertService.PendingAlert> list;
            try
            {
                Monitor.Enter(obj = AlertService.Sync, ref flag);
                if (AlertService.pending.Count == 0)
                {
                    return;
                }
                // For example, with 15 minutes and a send 6 minutes ago, a tick returns here and
                // the alerts stay queued.
                if (!force && (DateTime.UtcNow - AlertService.lastFlush).TotalMinutes < (double)AlertService.BatchMinutes)
                {
                    return;
                }
                // Clearing the queue and stamping lastFlush before the send keeps a concurrent
                // tick from sending the same alerts twice.
                list = AlertService.pending.ToList<AlertService.PendingAlert>();
                AlertService.pending.Clear();
                AlertService.lastFlush = DateTime.UtcNow;
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(obj);
                }
            }
            // One 10-second deadline is shared by the whole batch: the first alerts may use it up,
            // and later ones then get a single lookup try.
            DateTime t = DateTime.UtcNow.AddSeconds(10.0);
            foreach (AlertService.PendingAlert current in list)
            {
                try
                {
                    AlertService.FillWhois(current.Details, (int)Math.Max(0.0, (t - DateTime.UtcNow).TotalMilliseconds));
                }
                catch
                {
                }
            }
            // A single alert keeps its own title as the subject; for example, three alerts give "3
            // security alerts".
            string title = (list.Count == 1) ? list[0].Title : (list.Count + " security alerts");
            string text = "Quametix on " + Environment.MachineName + " reports:\r\n\r\n" + string.Join("\r\n\r\n", list.Select((AlertService.PendingAlert p) => p.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "  " + p.Title + ((AlertService.FormatDetails(p.Details).Length > 0) ? ("\r\n" + AlertService.FormatDetails(p.Details)) : "")).ToArray<string>()) + "\r\n\r\n--\r\nQuametix AI Security (Security > Alerts & reporting > Alerts to change what is sent)";
            // SendMail returns null on success or an error text, which decides both the log line
            // and whether the batch is requeued.
            string text2 = AlertService.SendMail(title, text);
            AlertService.Log((text2 != null) ? ("alert mail FAILED: " + text2) : ("alert mail sent (" + list.Count + " event" + ((list.Count == 1) ? "" : "s") + ")"));
            if (text2 != null)
            {
                // put the failed batch back unless the queue has grown to 500
                bool flag2 = false;
                try
                {
                    Monitor.Enter(obj = AlertService.Sync, ref flag2);
                    if (AlertService.pending.Count < 500)
                    {
                        AlertService.pending.InsertRange(0, list);
                    }
                }
                finally
                {
                    if (flag2)
                    {
                        Monitor.Exit(obj);
                    }
                }
            }
        }
        public static string SendMail(string subject, string body)
        {
            return AlertService.SendMail(AlertService.Host, AlertService.Port, AlertService.Tls, AlertService.User, AlertService.Password, AlertService.From, AlertService.To, subject, body, null, null);
        }
        public static string SendMail(string subject, string body, string attachment, string attachmentName)
        {
            return AlertService.SendMail(AlertService.Host, AlertService.Port, AlertService.Tls, AlertService.User, AlertService.Password, AlertService.From, AlertService.To, subject, body, attachment, attachmentName);
        }
        public static string SendMail(string to, string subject, string body, string attachment = null, string attachmentName = null)
        {
            return AlertService.SendMail(AlertService.Host, AlertService.Port, AlertService.Tls, AlertService.User, AlertService.Password, AlertService.From, to, subject, body, attachment, attachmentName);
        }
        /// <summary>
        /// Sends one plain-text UTF-8 message and never throws: it returns null on success or a
        /// readable error. The other overloads fill the server settings from the stored values.
        /// </summary>
        public static string SendMail(string host, int port, bool tls, string user, string password, string from, string to, string subject, string body, string attachment = null, string attachmentName = null)
        {
            string result;
            try
            {
                if (string.IsNullOrEmpty(host))
                {
                    result = "no SMTP server set";
                }
                else
                {
                    string[] array = (to ?? "").Split(new char[]
					{
						';',
						',',
						' '
					}, StringSplitOptions.RemoveEmptyEntries);
                    if (array.Length == 0)
                    {
                        result = "no recipient set";
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(from))
                        {
                            // Without a sender, a local address is built from the lower-cased
                            // machine name.
                            from = "quametix@" + Environment.MachineName.ToLowerInvariant();
                        }
                        // Recorded in the sent log before the connection is tried, so attempts
                        // that fail are listed too.
                        App.Controls.SentLog.Record("Alert / report e-mail (your mail server)", host + ":" + port, string.Concat(new object[]
						{
							"e-mail '",
							subject ?? "",
							"' to ",
							array.Length,
							" recipient(s)",
							(attachment != null) ? " with a report attached" : "",
							string.IsNullOrEmpty(user) ? "" : "; your mail login"
						}), 1, true);
                        using (MailMessage mailMessage = new MailMessage())
                        {
                            mailMessage.From = new MailAddress(from, "Quametix " + Environment.MachineName);
                            // The machine name is put in front of every subject so mail from
                            // several machines can be told apart.
                            mailMessage.Subject = "[Quametix " + Environment.MachineName + "] " + subject;
                            mailMessage.Body = body;
                            mailMessage.BodyEncoding = Encoding.UTF8;
                            mailMessage.SubjectEncoding = Encoding.UTF8;
                            using (SmtpClient smtpClient = new SmtpClient(host, port))
                            {
                                smtpClient.EnableSsl = tls;
                                smtpClient.Timeout = 30000;
                                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                                string[] array2 = array;
                                for (int i = 0; i < array2.Length; i++)
                                {
                                    string text = array2[i];
                                    mailMessage.To.Add(text);
                                }
                                if (attachment != null)
                                {
                                    // The attachment text is sent as UTF-8 HTML, named
                                    // "report.html" unless a name is given.
                                    mailMessage.Attachments.Add(new Attachment(new MemoryStream(Encoding.UTF8.GetBytes(attachment)), attachmentName ?? "report.html", "text/html"));
                                }
                                // Credentials are set only when a user name is configured;
                                // otherwise the client sends no login.
                                if (!string.IsNullOrEmpty(user))
                                {
                                    smtpClient.Credentials = new NetworkCredential(user, password);
                                }
                                else
                                {
                                    smtpClient.UseDefaultCredentials = false;
                                }
                                // RelayClient.ApplySecurityProtocol is called only when TLS is on,
                                // just before the connection is opened by Send.
                                if (tls)
                                {
                                    RelayClient.ApplySecurityProtocol();
                                }
                                smtpClient.Send(mailMessage);
                            }
                        }
                        result = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Exception ex2 = ex;
                // Walks to the innermost exception, because SMTP errors often keep the useful
                // cause there. For example, it returns "Failure sending mail. (Unable to
                // connect...)".
                while (ex2.InnerException != null)
                {
                    ex2 = ex2.InnerException;
                }
                result = ex.Message + ((ex2 != ex) ? (" (" + ex2.Message + ")") : "");
            }
            return result;
        }
        /// <summary>
        /// Turns the script setting into a command line and starts it hidden on a background
        /// thread, with at most one run per label every 5 seconds.
        /// </summary>
        private static void RunScript(string eventName, string title, Dictionary<string, string> values, string script)
        {
            bool flag = false;
            object obj = null;
            try
            {
                Monitor.Enter(obj = AlertService.Sync, ref flag);
                DateTime dateTime;
                // A repeat within 5 s is dropped, not delayed; the timestamp is stored before the
                // process starts, so a failed start still counts.
                if (AlertService.lastScriptRun.TryGetValue(eventName, out dateTime) && (DateTime.UtcNow - dateTime).TotalSeconds < 5.0)
                {
                    return;
                }
                AlertService.lastScriptRun[eventName] = DateTime.UtcNow;
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(obj);
                }
            }
            // Environment variables such as %ProgramData% are expanded first, before the alert
            // placeholders are replaced.
            string text = Environment.ExpandEnvironmentVariables(script.Trim());
            // Missing and null detail values both become empty strings, which QuoteArg then turns
            // into "".
            Func<string, string> func = (string key) => (!values.ContainsKey(key)) ? "" : (values[key] ?? "");
            Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            dictionary.Add("event", eventName);
            dictionary.Add("title", title);
            dictionary.Add("ip", func("Address"));
            dictionary.Add("user", func("User"));
            dictionary.Add("country", func("Country"));
            dictionary.Add("owner", func("Owner"));
            dictionary.Add("rule", func("Rule"));
            dictionary.Add("port", func("Port"));
            dictionary.Add("detail", func("Detail"));
            dictionary.Add("computer", Environment.MachineName);
            dictionary.Add("time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            // String.Replace is case-sensitive, so only lower-case placeholders such as %ip% or
            // %title% are replaced; the dictionary comparer does not change that.
            foreach (KeyValuePair<string, string> keyValuePair in dictionary)
            {
                text = text.Replace("%" + keyValuePair.Key + "%", AlertService.QuoteArg(keyValuePair.Value));
            }
            string fileName;
            string arguments;
            // A quoted program path ends at the next quote; for example, "C:\\Tools\\notify.cmd"
            // %ip% gives that path as the program and the quoted address as arguments. A missing
            // closing quote makes the whole trimmed text the program.
            if (text.StartsWith("\""))
            {
                int num = text.IndexOf('"', 1);
                fileName = ((num > 0) ? text.Substring(1, num - 1) : text.Trim(new char[]
				{
					'"'
				}));
                arguments = ((num > 0) ? text.Substring(num + 1).Trim() : "");
            }
            else
            {
                // Without a leading quote, the program name ends at the first space.
                int num = text.IndexOf(' ');
                fileName = ((num > 0) ? text.Substring(0, num) : text);
                arguments = ((num > 0) ? text.Substring(num + 1) : "");
            }
            // A separate background thread waits for the process, so neither the thread-pool item
            // nor process exit holds anything up.
            new Thread(delegate()
            {
                try
                {
                    Process process = Process.Start(new ProcessStartInfo(fileName, arguments)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    });
                    try
                    {
                        // Waits up to 120000 ms (2 minutes); a process still running then is
                        // killed, ignoring any error from Kill, and logged.
                        if (process != null && !process.WaitForExit(120000))
                        {
                            try
                            {
                                process.Kill();
                            }
                            catch
                            {
                            }
                            AlertService.Log("alert script timed out after 2 min: " + fileName);
                        }
                    }
                    finally
                    {
                        if (process != null)
                        {
                            ((IDisposable)process).Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    AlertService.Log("alert script failed: " + ex.Message + " (" + fileName + ")");
                }
            })
            {
                IsBackground = true
            }.Start();
        }
        /// <summary>
        /// Makes a placeholder value a single argument: double quotes become single quotes, empty
        /// becomes "", and values containing space, tab or &amp; | &lt; &gt; ^ are wrapped in
        /// double quotes.
        /// </summary>
        private static string QuoteArg(string value)
        {
            value = (value ?? "").Replace("\"", "'");
            if (value.Length == 0)
            {
                return "\"\"";
            }
            if (value.IndexOfAny(new char[]
			{
				' ',
				'\t',
				'&',
				'|',
				'<',
				'>',
				'^'
			}) >= 0)
            {
                // Counts trailing backslashes and doubles them inside the closing quote so it is
                // not read as an escaped quote; for example, C:\\My Dir\\ gives "C:\\My Dir\\\\".
                int trailing = 0;
                while (trailing < value.Length && value[value.Length - 1 - trailing] == '\\')
                {
                    trailing++;
                }
                return "\"" + value + new string('\\', trailing) + "\"";
            }
            return value;
        }
        /// <summary>
        /// Parses "RuleAlert.&lt;rule&gt;" stored as "mail,script,minutes"; for example, "1,0,30"
        /// gives mail on, script off, 30 minutes. A missing value or fewer than three parts gives
        /// both off and 10 minutes.
        /// </summary>
        public static void ReadRuleSettings(string rule, out bool mail, out bool script, out int minutes)
        {
            mail = (script = false);
            minutes = 10;
            string text = ProtectionSettings.GetString("RuleAlert." + rule, "");
            string[] array = text.Split(',');
            int num;
            if (array.Length >= 3)
            {
                mail = (array[0] == "1");
                script = (array[1] == "1");
                if (int.TryParse(array[2], out num))
                {
                    // Minutes are clamped to 1..1440; an unparseable value keeps the default of
                    // 10.
                    minutes = Math.Max(1, Math.Min(1440, num));
                }
            }
        }
        /// <summary>
        /// Empty means the rule has no own script; Dispatch then runs no script for its hits.
        /// </summary>
        public static string GetRuleScript(string rule)
        {
            return ProtectionSettings.GetString("RuleScript." + rule, "");
        }
        /// <summary>
        /// Writes the settings in the same comma format ReadRuleSettings reads. When a rule is
        /// renamed, the old name's keys are passed to ReloadKey before the new ones are handled.
        /// </summary>
        public static void SaveRuleSettings(string rule, bool mail, bool script, int minutes, string oldName = null, string ruleScript = null)
        {
            if (!string.IsNullOrEmpty(oldName) && oldName != rule)
            {
                ProtectionSettings.ReloadKey("RuleAlert." + oldName);
                ProtectionSettings.ReloadKey("RuleScript." + oldName);
            }
            // With both outputs off, no "RuleAlert." value is written, and both keys go to
            // ReloadKey instead.
            if (!mail && !script)
            {
                ProtectionSettings.ReloadKey("RuleAlert." + rule);
                ProtectionSettings.ReloadKey("RuleScript." + rule);
                return;
            }
            ProtectionSettings.SetString("RuleAlert." + rule, (mail ? "1" : "0") + "," + (script ? "1" : "0") + "," + minutes);
            // An empty rule script is not stored; its key goes to ReloadKey and the method ends.
            if (string.IsNullOrEmpty(ruleScript))
            {
                ProtectionSettings.ReloadKey("RuleScript." + rule);
                return;
            }
            ProtectionSettings.SetString("RuleScript." + rule, ruleScript.Trim());
        }
        /// <summary>
        /// Refreshes the watched-rule cache at most every 30 seconds, so a rule saved just now may
        /// start alerting up to 30 s later.
        /// </summary>
        public static bool AnyRuleWatched
        {
            get
            {
                if ((DateTime.UtcNow - AlertService.watchedRulesRead).TotalSeconds > 30.0)
                {
                    // Substring(10) removes the 10-character "RuleAlert." prefix and leaves the
                    // rule name.
                    AlertService.watchedRules = new HashSet<string>(from key in ProtectionSettings.GetEntriesWithPrefix("RuleAlert.").Keys
                                                select key.Substring(10), StringComparer.OrdinalIgnoreCase);
                    AlertService.watchedRulesRead = DateTime.UtcNow;
                }
                return AlertService.watchedRules.Count > 0;
            }
        }
        /// <summary>
        /// Called for each firewall event that matched a named rule. It mails or runs scripts for
        /// watched rules, at most once per rule's minutes setting.
        /// </summary>
        public static void CheckRuleHit(string rule, WinFwView.FwEvent ev)
        {
            // AnyRuleWatched is checked before Contains, so the cache is refreshed before it is
            // read.
            if (!AlertService.Enabled || string.IsNullOrEmpty(rule) || !AlertService.AnyRuleWatched || !AlertService.watchedRules.Contains(rule))
            {
                return;
            }
            bool mail;
            bool script;
            int num;
            // The settings are read again on each hit, so changed minutes or flags apply without
            // waiting for the 30 s cache refresh.
            AlertService.ReadRuleSettings(rule, out mail, out script, out num);
            bool flag2 = false;
            object obj = null;
            try
            {
                Monitor.Enter(obj = AlertService.Sync, ref flag2);
                DateTime dateTime;
                // The timestamp is updated only when an alert goes out; for example, with 10
                // minutes, hits at 0, 4 and 11 minutes alert at 0 and 11.
                if (AlertService.lastRuleAlert.TryGetValue(rule, out dateTime) && (DateTime.UtcNow - dateTime).TotalMinutes < (double)num)
                {
                    return;
                }
                AlertService.lastRuleAlert[rule] = DateTime.UtcNow;
            }
            finally
            {
                if (flag2)
                {
                    Monitor.Exit(obj);
                }
            }
            // Any direction other than "Outbound" counts as inbound, and the remote address is
            // then the source; for outbound it is the destination.
            bool flag = !string.Equals(ev.Direction, "Outbound", StringComparison.OrdinalIgnoreCase);
            string text = flag ? ev.SrcIp : ev.DstIp;
            string eventName = "rule";
            string text2 = string.Concat(new string[]
			{
				"Rule \"",
				rule,
				"\" hit: ",
				ev.Action,
				" ",
				flag ? "inbound" : "outbound",
				" ",
				ev.Protocol,
				" ",
				ev.SrcIp,
				" -> ",
				ev.DstIp,
				(ev.DstPort > 0) ? (":" + ev.DstPort) : ""
			});
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("Rule", rule);
            dictionary.Add("Address", text);
            dictionary.Add("Port", (ev.DstPort > 0) ? ev.DstPort.ToString() : "");
            // Owner and Country are looked up here without waiting; if empty, FillWhois retries
            // them later before mail or script.
            dictionary.Add("Owner", WinFwView.Whois.Owner(text));
            dictionary.Add("Country", WinFwView.Whois.Country(text));
            dictionary.Add("Program", ev.Process);
            dictionary.Add("Detail", "(at most one alert every " + num + " min for this rule)");
            // Sent as event "rule", which has no table entry; its mail is batched and its script
            // is only the rule's own script.
            AlertService.Dispatch(eventName, mail, script, text2, dictionary, AlertService.GetRuleScript(rule));
        }
        /// <summary>
        /// Polls the accounting log for new accepted VPN logons and keeps, per user, the countries
        /// seen before. It returns early when remote access is not running or the log is
        /// unavailable.
        /// </summary>
        public static void CheckVpnCountries()
        {
            if (!AlertService.Enabled || !WebFilter.RemoteAccessNative.IsRemoteAccessRunning() || !WebFilter.AccountingLog.Available)
            {
                return;
            }
            try
            {
                // Each accept newer than the high-water mark moves the mark forward; accepts
                // without a caller address only move the mark.
                foreach (WebFilter.AccountingLog.AccountingRecord current in WebFilter.AccountingLog.Accepts)
                {
                    if (current.Time > AlertService.lastVpnAccept)
                    {
                        AlertService.lastVpnAccept = current.Time;
                        if (!string.IsNullOrEmpty(current.CallerAddress))
                        {
                            AlertService.pendingVpnLogons.Add(current);
                        }
                    }
                }
                if (AlertService.pendingVpnLogons.Count == 0)
                {
                    return;
                }
                Dictionary<string, HashSet<string>> dictionary;
                if (!AlertService.LoadVpnCountries(out dictionary))
                {
                    return;
                }
                bool flag = false;
                // Loops over a copy because resolved and expired logons are removed from the live
                // list inside the loop.
                foreach (WebFilter.AccountingLog.AccountingRecord logon in AlertService.pendingVpnLogons.ToList<WebFilter.AccountingLog.AccountingRecord>())
                {
                    string text = WinFwView.Whois.Country(logon.CallerAddress);
                    if (string.IsNullOrEmpty(text))
                    {
                        // Logons whose country cannot be resolved stay pending for later calls and
                        // are dropped once older than 30 minutes, compared with local time.
                        if ((DateTime.Now - logon.Time).TotalMinutes > 30.0)
                        {
                            AlertService.pendingVpnLogons.Remove(logon);
                        }
                    }
                    else
                    {
                        AlertService.pendingVpnLogons.Remove(logon);
                        string key = logon.UserName.ToLowerInvariant();
                        HashSet<string> hashSet;
                        // A user's first country is only recorded, with no alert, because nothing
                        // is known about that user yet.
                        if (!dictionary.TryGetValue(key, out hashSet))
                        {
                            string text2 = text;
                            HashSet<string> hashSet2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            hashSet2.Add(text2);
                            dictionary[key] = hashSet2;
                            flag = true;
                        }
                        else if (hashSet.Add(text))
                        {
                            flag = true;
                            // Only a known user in a country not in their set raises the alert;
                            // "Known countries before" lists the earlier set without the new
                            // country.
                            AlertService.Raise("vpncountry", "VPN logon of " + logon.UserName + " from " + text + " (new for this user)", new Dictionary<string, string>
							{
								{
									"User",
									logon.UserName
								},
								{
									"Address",
									logon.CallerAddress
								},
								{
									"Country",
									text
								},
								{
									"Owner",
									WinFwView.Whois.Owner(logon.CallerAddress)
								},
								{
									"Known countries before",
									string.Join(", ", from country in hashSet
													   where country != text
													   select country)
								}
							});
                        }
                    }
                }
                // The file is rewritten only when a user or a country was added.
                if (flag)
                {
                    AlertService.SaveVpnCountries(dictionary);
                }
            }
            catch (Exception ex)
            {
                AlertService.Log("vpn country check: " + ex.Message);
            }
        }
        /// <summary>
        /// Reads one line per user as "user&lt;TAB&gt;country|country". Lines without exactly one
        /// tab are skipped, a later line for the same user replaces an earlier one, and a failed
        /// read returns false so the caller keeps its pending logons.
        /// </summary>
        private static bool LoadVpnCountries(out Dictionary<string, HashSet<string>> countries)
        {
            countries = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            string[] array;
            string text;
            if (!App.Controls.SettingsStore.TryReadLines(AlertService.VpnCountryFile, false, out array, out text))
            {
                return false;
            }
            string[] array2 = array ?? new string[0];
            for (int i = 0; i < array2.Length; i++)
            {
                string text2 = array2[i];
                string[] array3 = text2.Split(new char[]
				{
					'\t'
				});
                if (array3.Length == 2)
                {
                    // Empty pieces from "||" or a trailing bar are dropped when a line is split.
                    countries[array3[0]] = new HashSet<string>(from s in array3[1].Split(new char[]
																		 {
																			 '|'
																		 })
                                                        where s.Length > 0
                                                        select s, StringComparer.OrdinalIgnoreCase);
                }
            }
            return true;
        }
        /// <summary>
        /// Writes the same tab/bar format LoadVpnCountries reads; a failed write is only logged, so
        /// the new countries will count as new again next time.
        /// </summary>
        private static void SaveVpnCountries(Dictionary<string, HashSet<string>> countries)
        {
            string text;
            if (!App.Controls.SettingsStore.TryWriteLines(AlertService.VpnCountryFile, (from kv in countries
							   select kv.Key + "\t" + string.Join("|", kv.Value.ToArray<string>())).ToArray<string>(), out text))
            {
                AlertService.Log("vpn country file not saved: " + text);
            }
        }
        /// <summary>
        /// Thread-pool callback for urgent alerts: sends the queue regardless of the batch
        /// interval.
        /// </summary>
        private static void FlushNow(object state)
        {
            AlertService.FlushBatch(true);
        }
        /// <summary>
        /// Timer callback: sends only when the batch interval has passed.
        /// </summary>
        private static void FlushTick(object state)
        {
            AlertService.FlushBatch(false);
        }
        static AlertService()
        {
            VpnCountryFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix", "vpn_countries.txt");
            // Local time is used to match the accounting record times compared in
            // CheckVpnCountries.
            lastVpnAccept = DateTime.Now;
            pendingVpnLogons = new List<WebFilter.AccountingLog.AccountingRecord>();
        }
    }
}
