/*
 * Reads, validates and saves the license holder's notice contact through the relay client, and
 * keeps a small file-backed log of addresses whose failed logins were cleared. Each contact
 * request goes out as a dictionary with a "cmd" key, and each reply, whether from a load or a
 * save, passes through ParseContact. ParseContact turns a server error into a message, or fills a
 * ContactInfo that DescribeContact renders. Both network calls need a license key first and turn
 * an exception into an error string instead of throwing. ClearedLoginLog keeps a lazily loaded
 * cache in front of its tab-separated file, guarded by one lock. Two offline self-tests exercise
 * each part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Controls;
using Firewall;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Text;

namespace App
{
    // The contact the provider uses to reach the customer - e-mail, name,
    // company and country. It is sent to the license server over the
    // relay client and nowhere else.
    static class ContactClient
    {
        // The text shown in the app - shared so every surface says the same.
        public const string ContactText = "app-1";
        public const string ContactPurpose = "We only use it for important notices about Quametix: security, licence and updates. No newsletter unless you subscribe separately.";
        /// <summary>
        /// Shared with LicenseClient.ErrorMessage: both return this text in place of the server's
        /// "unknown request" reply.
        /// </summary>
        public const string NotAvailableMessage = "Not available yet - the Quametix license server does not support this yet. Please try again after the next update, or write to us (Help > Report a bug).";
        /// <summary>
        /// These limits apply to trimmed text in ValidateContact, and CountryNames drops longer
        /// region names, so every country it offers passes the check.
        /// </summary>
        public const int MaxNameLength = 100;
        public const int MaxCompanyLength = 150;
        public const int MaxCountryLength = 60;

        /// <summary>
        /// Gives "" for a null answer, a missing key or a null value, so callers can test Length
        /// without null checks; any other value goes through ToString, so a bool arrives as "True"
        /// or "False".
        /// </summary>
        static string Field(Dictionary<string, object> answer, string key)
        {
            object value;
            return answer != null && answer.TryGetValue(key, out value) && value != null ? value.ToString() : "";
        }

        // The server's answer to a request it does not know.
        public static bool IsUnknownRequest(string error)
        {
            // A null error gives false; surrounding spaces and letter case are ignored.
            return error != null && error.Trim().Equals("unknown request", StringComparison.OrdinalIgnoreCase);
        }

        // Checks the fields before anything is sent. All fields empty means
        // "remove the contact".
        public static string ValidateContact(string email, string name, string company, string country)
        {
            email = (email ?? "").Trim();
            if (email.Length > 0 && (email.Length > 254 || !Regex.IsMatch(email, "^[^@\\s]+@[^@\\s]+\\.[A-Za-z]{2,}$")))
                return "Please enter a valid e-mail address - or leave it empty.";
            // Only name and company are tested here, so a country given with an empty e-mail
            // passes this step.
            if (email.Length == 0 && ((name ?? "").Trim().Length > 0 || (company ?? "").Trim().Length > 0))
                return "Please enter the e-mail address too - or clear all fields to remove the contact.";
            // Lengths are measured after trimming, which matches the trimmed values SaveContact
            // sends.
            if ((name ?? "").Trim().Length > MaxNameLength)
                return "The name is too long (at most " + MaxNameLength + " characters).";
            if ((company ?? "").Trim().Length > MaxCompanyLength)
                return "The company is too long (at most " + MaxCompanyLength + " characters).";
            if ((country ?? "").Trim().Length > MaxCountryLength)
                return "The country is too long.";
            // Null means valid; callers show any non-null result as the error.
            return null;
        }

        /// <summary>
        /// Returns null with error set when there is no answer or the answer carries an error;
        /// otherwise returns a filled ContactInfo with error left null.
        /// </summary>
        public static ContactInfo ParseContact(Dictionary<string, object> answer, out string error)
        {
            error = null;
            if (answer == null)
            {
                error = "no answer from the Quametix server";
                return null;
            }
            // The error is checked before any field is read, so a reply that carries both an error
            // and data yields no contact.
            string serverError = Field(answer, "error");
            if (serverError.Length > 0)
            {
                error = IsUnknownRequest(serverError) ? NotAvailableMessage : serverError;
                return null;
            }
            // The flags are compared with bool.ToString text. IsFullDetails is false only for
            // "False", so a missing "full" counts as full details. IsRemoved is true only for
            // "True", so a missing "removed" counts as not removed.
            return new ContactInfo
            {
                Email = Field(answer, "email"),
                ContactName = Field(answer, "contact_name"),
                Company = Field(answer, "contact_company"),
                Country = Field(answer, "contact_country"),
                Source = Field(answer, "source"),
                UpdatedAt = Field(answer, "updated"),
                IsFullDetails = Field(answer, "full") != "False",
                IsRemoved = Field(answer, "removed") == "True"
            };
        }

        /// <summary>
        /// Builds the one-line status text; a null contact gives "".
        /// </summary>
        public static string DescribeContact(ContactInfo contact)
        {
            if (contact == null)
                return "";
            // An empty e-mail means nothing is stored, and IsRemoved only chooses between the two
            // wordings.
            if (contact.Email.Length == 0)
                return contact.IsRemoved ? "No contact stored (removed)." : "No contact stored yet.";
            return "Stored: " + contact.Email
                + (contact.Source == "reseller" ? " - entered by your reseller" : "")
                + (contact.UpdatedAt.Length > 0 ? " (" + contact.UpdatedAt + ")" : "")
                + (contact.IsFullDetails ? "" : " - shown masked: this computer is not registered to the license yet (Check license).");
        }

        /// <summary>
        /// Fetches the stored contact; on failure it returns null and error holds a text ready to
        /// show.
        /// </summary>
        public static ContactInfo LoadContact(out string error)
        {
            error = null;
            // No request is sent without a license key.
            if (LicenseManager.Key.Length == 0)
            {
                error = "Enter and check your license key first.";
                return null;
            }
            try
            {
                // Any exception thrown inside the try, including one from parsing, is reported as
                // the server being unreachable.
                return ParseContact(RelayClient.SendRequest(new Dictionary<string, object>
                {
                    {
                        "cmd",
                        "contact_get"
                    }
                }, 30, false), out error);
            }
            catch (Exception ex)
            {
                error = "The Quametix server cannot be reached: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Validation runs before the key check and before sending, so invalid input never reaches
        /// the server. When all four fields are empty, the request asks the server to remove the
        /// contact.
        /// </summary>
        public static ContactInfo SaveContact(string email, string name, string company, string country, out string error)
        {
            error = ValidateContact(email, name, company, country);
            if (error != null)
                return null;
            if (LicenseManager.Key.Length == 0)
            {
                error = "Enter and check your license key first.";
                return null;
            }
            // The trimmed values are sent. contact_text always carries ContactText.
            Dictionary<string, object> request = new Dictionary<string, object>
            {
                { "cmd", "contact_set" },
                { "email", (email ?? "").Trim() },
                { "contact_name", (name ?? "").Trim() },
                { "contact_company", (company ?? "").Trim() },
                { "contact_country", (country ?? "").Trim() },
                { "contact_text", ContactText }
            };
            try
            {
                // The reply to a save is parsed like a load, so the caller gets the contact as the
                // server now stores it.
                return ParseContact(RelayClient.SendRequest(request, 30, false), out error);
            }
            catch (Exception ex)
            {
                error = "The Quametix server cannot be reached: " + ex.Message;
                return null;
            }
        }

        // Windows' own list of countries, by their English names.
        public static string[] CountryNames()
        {
            // The case-insensitive sorted set merges the many cultures that share one region and
            // returns the names in order.
            SortedSet<string> names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // If listing the cultures throws, the outer catch keeps what was collected and the
                // method still returns an array, empty at worst.
                foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
                {
                    try
                    {
                        // RegionInfo can throw for some culture names; the inner catch skips just
                        // that culture.
                        string name = new RegionInfo(culture.Name).EnglishName;
                        // Names containing '(' are left out, as are names longer than
                        // MaxCountryLength, so any picked country passes ValidateContact.
                        if (!string.IsNullOrEmpty(name) && name.Length <= MaxCountryLength && name.IndexOf('(') < 0)
                            names.Add(name);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return new List<string>(names).ToArray();
        }

        // Offline self-test: nothing is sent or stored, the report goes to the temp folder.
        public static int RunSelfTest()
        {
            // The report collects one PASS or FAIL line for each check; its header is added only
            // after all checks have run, once the counts are known.
            StringBuilder report = new StringBuilder();
            int failures = 0;
            int total = 0;
            // Each call counts one check and one failure if it did not pass; the detail text is
            // appended in brackets only when it is non-empty.
            Action<string, bool, string> check = (name, passed, detail) =>
            {
                total++;
                if (!passed)
                    failures++;
                report.AppendLine((passed ? "PASS  " : "FAIL  ") + name + (string.IsNullOrEmpty(detail) ? "" : "   [" + detail + "]"));
            };
            // Test answers are built from alternating key and value arrays, as BuildAnswer
            // describes.
            Func<object[], Dictionary<string, object>> answer = BuildAnswer;
            string error;

            check("valid address passes", ValidateContact("erika@example.com", "Erika", "Muster GmbH", "Austria") == null, "");
            check("seats: an older licence server = 'not available yet'", LicenseClient.ErrorMessage(answer(new object[] { "error", "unknown request" })) == NotAvailableMessage, "");
            check("seats: a refusal is shown as it is", LicenseClient.ErrorMessage(answer(new object[] { "error", "This computer was blocked by your Quametix supplier - only they can remove it." })).Contains("blocked"), "");
            check("seats: ok = no error", LicenseClient.ErrorMessage(answer(new object[] { "ok", true })) == null, "");
            string lastSeen = LicenseClient.FormatLastSeen("");
            check("seats: last seen in local time, never seen = 'never'", lastSeen == new DateTime(2026, 11, 10, 17, 5, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm") && LicenseClient.FormatLastSeen("") == "never", LicenseClient.FormatLastSeen(""));
            check("empty = remove passes", ValidateContact("", "", "", "") == null, "");
            // Each address is validated twice: once for the result and once for the message
            // recorded as detail.
            foreach (string address in new[] { "not-an-address", "a@b", "a b@example.com", "@example.com" })
                check("invalid refused: " + address, ValidateContact(address, "", "", "") != null, ValidateContact(address, "", "", ""));
            check("name without e-mail refused", ValidateContact("", "Erika", "", "") != null, "");
            check("too long name refused", ValidateContact("a@example.com", new string('x', 101), "", "") != null, "");

            ContactInfo oldServer = ParseContact(answer(new object[] { "error", "unknown request" }), out error);
            check("an OLD licence server ('unknown request'): 'not available yet'", oldServer == null && error == NotAvailableMessage, error);

            // The bool true stored under "full" becomes "True" through Field, so IsFullDetails
            // comes out true.
            ContactInfo full = ParseContact(answer(new object[] { "ok", true, "full", true, "email", "erika@example.com", "contact_name", "Erika", "contact_company", "Muster GmbH", "contact_country", "Austria", "source", "customer", "updated", "2026-10-26" }), out error);
            check("full answer parsed", full != null && error == null && full.Email == "erika@example.com" && full.IsFullDetails && full.Company == "Muster GmbH" && full.Country == "Austria", error);
            check("display of the own entry", DescribeContact(full) == "Stored: erika@example.com (2026-10-26)", DescribeContact(full));

            ContactInfo masked = ParseContact(answer(new object[] { "ok", true, "full", false, "email", "e***@example.com", "contact_name", "E***", "source", "reseller" }), out error);
            check("masked answer (unregistered computer) parsed and said so", masked != null && !masked.IsFullDetails && DescribeContact(masked).Contains("entered by your reseller") && DescribeContact(masked).Contains("masked"), DescribeContact(masked));

            // An empty e-mail with "removed" true must read as a removed contact, not merely an
            // absent one.
            ContactInfo removed = ParseContact(answer(new object[] { "ok", true, "full", true, "email", "", "removed", true, "source", "customer" }), out error);
            check("removed contact", removed != null && removed.IsRemoved && DescribeContact(removed).Contains("removed"), DescribeContact(removed));

            ContactInfo refused = ParseContact(answer(new object[] { "error", "Please check the address - this domain does not receive e-mail." }), out error);
            check("a refusal is shown as the server says it", refused == null && error.StartsWith("Please check"), error);

            // This check depends on the cultures installed on the machine; it expects more than 50
            // names, including two named countries.
            string[] countries = CountryNames();
            check("Windows' country list (English names)", countries.Length > 50 && Array.IndexOf(countries, "Austria") >= 0 && Array.IndexOf(countries, "Switzerland") >= 0, countries.Length + " countries");
            check("the explanation names what it is used for", ContactPurpose.Contains("security") && ContactPurpose.Contains("licence") && ContactPurpose.Contains("No newsletter"), "");

            // Inserted at the front of the report. For example, 18 checks with 2 failures gives
            // "16 of 18 passed, 2 FAILED".
            report.Insert(0, "Quametix notices-contact self-test " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": "
                + (total - failures) + " of " + total + " passed"
                + (failures > 0 ? ", " + failures + " FAILED" : "")
                + " (offline - nothing sent or stored)\r\n\r\n");
            try
            {
                // A failed write is ignored; the return value alone reports the outcome.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-contact.txt"), report.ToString());
            }
            catch
            {
            }
            // Zero means every check passed.
            return failures;
        }

        /// <summary>
        /// Reads the array as key, value, key, value. A trailing odd element is ignored, a later
        /// duplicate key overwrites an earlier one, and a key that is not a string throws
        /// InvalidCastException.
        /// </summary>
        static Dictionary<string, object> BuildAnswer(object[] pairs)
        {
            Dictionary<string, object> answer = new Dictionary<string, object>();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                answer[(string)pairs[i]] = pairs[i + 1];
            return answer;
        }

        public sealed class ContactInfo
        {
            /// <summary>
            /// The strings start as "" so DescribeContact can read Length on a contact built
            /// without them.
            /// </summary>
            public string Email = "", ContactName = "", Company = "", Country = "", Source = "", UpdatedAt = "";
            public bool IsFullDetails, IsRemoved;
        }
    }

    // Addresses whose failed logins were cleared ("removed") or whose count
    // was reset; kept for three days.
    static class ClearedLoginLog
    {
        /// <summary>
        /// Writable so SelfTest can point the log at a temporary file and then restore it.
        /// </summary>
        public static string LogPath = Path.Combine(SettingsStore.DataFolder, "login-cleared.tsv");
        static readonly object sync = new object();
        /// <summary>
        /// Null until the first read; after that, every lookup and every record works on this
        /// dictionary, and the file is read again only when the field is reset to null.
        /// </summary>
        static Dictionary<string, KeyValuePair<DateTime, string>> cache;

        /// <summary>
        /// Callers hold sync before calling. Each line is "address&lt;TAB&gt;UTC
        /// ticks&lt;TAB&gt;mode". Lines with too few parts, an empty address, unparsable or
        /// out-of-range ticks, or a mode other than "removed" or "reset" are skipped.
        /// </summary>
        static Dictionary<string, KeyValuePair<DateTime, string>> LoadEntries()
        {
            if (cache != null)
                return cache;
            // Addresses are matched ignoring case, and a later line for the same address replaces
            // an earlier one.
            Dictionary<string, KeyValuePair<DateTime, string>> entries = new Dictionary<string, KeyValuePair<DateTime, string>>(StringComparer.OrdinalIgnoreCase);
            string[] lines;
            string error;
            if (SettingsStore.TryReadLines(LogPath, false, out lines, out error) && lines != null)
            {
                foreach (string line in lines)
                {
                    string[] parts = line.Split('\t');
                    long ticks;
                    if (parts.Length >= 3 && parts[0].Length != 0
                        && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)
                        && ticks > 0 && ticks < DateTime.MaxValue.Ticks
                        && (parts[2] == "removed" || parts[2] == "reset"))
                        entries[parts[0]] = new KeyValuePair<DateTime, string>(new DateTime(ticks, DateTimeKind.Utc), parts[2]);
                }
            }
            return cache = entries;
        }

        /// <summary>
        /// Returns whether the file was written. The cache is updated before the write, so the new
        /// entry is seen in this process even when the write fails.
        /// </summary>
        public static bool RecordClear(string address, string mode)
        {
            // The mode must be exactly "removed" or "reset", with matching case.
            if (string.IsNullOrEmpty(address) || mode != "removed" && mode != "reset")
                return false;
            lock (sync)
            {
                Dictionary<string, KeyValuePair<DateTime, string>> entries = LoadEntries();
                // The address is stored trimmed, as ClearModeSince looks it up trimmed; a new
                // clear for the same address replaces the old time and mode.
                entries[address.Trim()] = new KeyValuePair<DateTime, string>(DateTime.UtcNow, mode);
                // Entries more than three days old are dropped only here. For example, one
                // recorded four days ago goes, one from two days ago stays. Until the next record,
                // older entries remain visible to ClearModeSince.
                DateTime cutoff = DateTime.UtcNow.AddDays(-3);
                foreach (string key in entries.Where(entry => entry.Value.Key < cutoff).Select(entry => entry.Key).ToList())
                    entries.Remove(key);
                // The whole file is rewritten from the cache each time, in the same format
                // LoadEntries reads, with ticks in invariant culture and a final line break.
                string text = string.Join("\r\n", entries.Select(entry => entry.Key + "\t" + entry.Value.Key.Ticks.ToString(CultureInfo.InvariantCulture) + "\t" + entry.Value.Value).ToArray()) + "\r\n";
                string error;
                return SettingsStore.TryWriteFile(LogPath, text, out error);
            }
        }

        // The mode if the address was cleared at or after the given time, else null.
        public static string ClearModeSince(string address, DateTime since)
        {
            if (string.IsNullOrEmpty(address))
                return null;
            lock (sync)
            {
                KeyValuePair<DateTime, string> entry;
                // The comparison includes the clear time itself. For example, a clear at 10:00 is
                // returned for since = 09:59 or 10:00, and not for 10:01.
                return LoadEntries().TryGetValue(address.Trim(), out entry) && since <= entry.Key ? entry.Value : null;
            }
        }

        /// <summary>
        /// Returns the descriptions of the failed checks; an empty list means every check passed.
        /// </summary>
        internal static List<string> SelfTest()
        {
            List<string> failures = new List<string>();
            // The live path and cache are saved here and restored in finally, so the test never
            // touches the real log and the app's state comes back even after an exception.
            string savedPath = LogPath;
            Dictionary<string, KeyValuePair<DateTime, string>> savedCache = cache;
            string testPath = Path.Combine(Path.GetTempPath(), "quametix-login-cleared-test-" + Guid.NewGuid().ToString("N") + ".tsv");
            try
            {
                LogPath = testPath;
                // Clearing the cache makes the first lookup read the fresh, non-existent test
                // file.
                cache = null;
                DateTime before = DateTime.UtcNow.AddSeconds(-5);
                RecordClear("203.0.113.7", "removed");
                RecordClear("203.0.113.8", "reset");
                DateTime after = DateTime.UtcNow.AddSeconds(5);
                if (ClearModeSince("203.0.113.7", before) != "removed")
                    failures.Add("removed: an older failure of the address is hidden");
                if (ClearModeSince("203.0.113.8", before) != "reset")
                    failures.Add("reset: an older failure shows 'count reset'");
                if (ClearModeSince("203.0.113.7", after) != null || ClearModeSince("203.0.113.8", after) != null)
                    failures.Add("a failure AFTER the action is listed normally");
                if (ClearModeSince("203.0.113.9", before) != null)
                    failures.Add("another address is untouched");
                // Dropping the cache forces the next lookups to read back what RecordClear wrote,
                // which tests persistence across a restart.
                cache = null;
                if (ClearModeSince("203.0.113.7", before) != "removed" || ClearModeSince("203.0.113.8", before) != "reset")
                    failures.Add("kept after a restart (read back from the file)");
                if (RecordClear("", "removed") || RecordClear("203.0.113.7", "x"))
                    failures.Add("empty address / unknown mode refused");
                // Only checks that a null address returns without throwing.
                ClearModeSince(null, before);
            }
            catch (Exception ex)
            {
                failures.Add("exception: " + ex.Message);
            }
            finally
            {
                LogPath = savedPath;
                cache = savedCache;
                try
                {
                    // A failed delete is ignored; the file name is unique to each run.
                    File.Delete(testPath);
                }
                catch
                {
                }
            }
            return failures;
        }
    }
}
