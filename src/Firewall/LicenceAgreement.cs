/*
 * Records, reads back and asks for acceptance of the licence agreement, keeping two
 * semicolon-separated records in the machine settings. At setup, ModeFromFlags picks a mode and
 * RecordAcceptance passes it to TryRecordSetup, where MergeMode keeps a stronger mode that is
 * already stored. At program start, ShowAgreement uses IsAccepted to decide whether to show the
 * dialog from BuildDialog; SaveUserAcceptance then writes the user record directly or through the
 * service pipe. DescribeCurrentAcceptance turns both records into the Help text. All reads and
 * writes go through SettingsStore delegates, so the same logic runs on the real settings or on an
 * in-memory dictionary in RunSelfTest, and the loaded agreement text is cached in one static
 * field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace Firewall
{
    // The Quametix licence agreement - shown once per computer and recorded in the machine settings.
    //   The text is the embedded resource EULA.txt; its version is the "Version ..." line plus a hash of the text,
    //   so any change of the text makes a new version.
    // Records:
    //   EulaSetup = mode=<interactive|organisation|behalf|earlier>;via=<how it was installed>;by=<who>;utc=<ISO 8601>;ver=<version>
    //   EulaUser  = by=<user who accepted>;utc=<ISO 8601>;ver=<version>
    // mode: "interactive" = a person saw the setup wizard, "organisation" = /accepteula with a licence key,
    //       "behalf" = accepted on the user's behalf (the user is asked once at the first start),
    //       "earlier" = installed before the record existed.
    internal static class LicenceAgreement
    {
        /// <summary>
        /// These strings are stored as the mode value and compared by exact match when records are
        /// read back, so changing one would stop existing records from being recognised.
        /// </summary>
        public const string ModeInteractive = "interactive";
        public const string ModeOrganisation = "organisation";
        public const string ModeBehalf = "behalf";
        public const string ModeEarlier = "earlier";
        /// <summary>
        /// Both setting names start with "Eula"; the self-test counts settings with that prefix and
        /// expects exactly these two.
        /// </summary>
        public const string SetupRecordKey = "EulaSetup";
        public const string UserRecordKey = "EulaUser";
        public const string EulaUrl = "https://quametix.io/eula";
        public const string EulaTitle = "Licence agreement";
        public const string IntroText = "Before you use Quametix AI Security on this computer, please read and accept the licence agreement. It includes: the software is provided as is, without warranty; we accept no liability to the maximum extent permitted by law; disputes are settled by arbitration in Zurich, Switzerland, on an individual basis (consumers in the EU, the UK and Switzerland keep the rights their law gives them).";
        public const string EulaLinkText = "Open on quametix.io/eula";
        public const string AcceptButtonText = "I accept";
        public const string DeclineButtonText = "Decline";
        public const string DeclineMessage = "Quametix cannot be used without the agreement. You can uninstall it in Settings > Apps.";

        /// <summary>
        /// Cache for the embedded text; it stays null while loading fails, so EulaText tries again
        /// on every access until a read succeeds.
        /// </summary>
        private static string eulaText;

        // The mode the setup records: the wizard = interactive; /accepteula with a key = organisation,
        //   without one = behalf; no /accepteula = nothing to record.
        public static string ModeFromFlags(bool interactive, bool acceptEula, bool hasKey)
        {
            // Null rather than "" means there is nothing to record; RecordAcceptance and
            // TryRecordSetup treat null and empty alike and leave the stored record as it is.
            if (interactive) return ModeInteractive;
            else if (!acceptEula) return null;
            else return hasKey ? ModeOrganisation : ModeBehalf;
        }

        // A later "behalf" never downgrades a person's, the organisation's or an earlier acceptance.
        public static string MergeMode(string recorded, string incoming)
        {
            // No new mode keeps the recorded one, and a null recorded mode becomes "" so callers
            // can test Length; for example MergeMode("behalf", null) gives "behalf".
            if (string.IsNullOrEmpty(incoming))
                return recorded ?? "";
            // Only an incoming "behalf" is blocked. Any other incoming mode replaces the record,
            // so a later wizard run replaces "organisation" and a key deployment replaces
            // "behalf"; recorded "organisation" with incoming "behalf" gives "organisation".
            if (incoming == ModeBehalf && (recorded == ModeInteractive || recorded == ModeOrganisation || recorded == ModeEarlier))
                return recorded;
            return incoming;
        }

        // Installed before the record: a seller's pre-install or a package manager counts as "behalf".
        public static string PartnerMode(string partner, string via)
        {
            // Null and empty count alike, and any non-empty partner or via means behalf whatever
            // its value: ("AB12", "") and ("", "winget") give "behalf", ("", "") gives "".
            if ((partner ?? "").Length <= 0 && (via ?? "").Length <= 0) return "";
            return ModeBehalf;
        }

        public static bool NeedsUserAsk(string mode, string userRecord, bool inWorkshop = false)
        {
            // True only for mode "behalf", outside the seller's workshop, while the user record
            // has no non-empty "by"; a user record holding only utc and ver still asks, and every
            // other mode, including "" for no known origin, stays silent.
            return mode == ModeBehalf && !inWorkshop && string.IsNullOrEmpty(ReadRecordValue(userRecord, "by"));
        }

        // Separators in a value cannot break the record; empty fields are left out.
        public static string SerializeRecord(IList<KeyValuePair<string, string>> fields)
        {
            // Filtering happens before the replacements, so only null or empty values are dropped.
            // ";" becomes "," and "=" becomes "-" so ReadRecordValue's split on ";" and first "="
            // cannot be misled, and line breaks become spaces; by="a;b=c" with x="" gives
            // "by=a,b-c". Keys are written as given.
            return string.Join(";", fields
                .Where(field => !string.IsNullOrEmpty(field.Value))
                .Select(field => field.Key + "=" + field.Value.Replace(";", ",").Replace("=", "-").Replace("\r", " ").Replace("\n", " ").Trim())
                .ToArray());
        }

        public static string ReadRecordValue(string record, string field)
        {
            // Field names match case-insensitively after trimming and the first matching part
            // wins; parts without "=" or starting with "=" are skipped. A null record or missing
            // field gives "", so callers test Length, e.g. "mode=behalf;via=winget" with "VIA"
            // gives "winget".
            foreach (string part in (record ?? "").Split(';'))
            {
                int separator = part.IndexOf('=');
                if (separator > 0 && string.Equals(part.Substring(0, separator).Trim(), field, StringComparison.OrdinalIgnoreCase))
                    return part.Substring(separator + 1).Trim();
            }
            return "";
        }

        private static KeyValuePair<string, string> Field(string key, string value)
        {
            // Null becomes "" so SerializeRecord drops the field instead of calling Replace on
            // null.
            return new KeyValuePair<string, string>(key, value ?? "");
        }

        // "<number from the Version line>/<first 12 hex digits of the text's SHA-256>"; line endings do not count.
        public static string ComputeVersion(string text)
        {
            // Only CRLF is folded to LF before trimming and hashing, so the same text stored with
            // Windows or Unix line endings gets the same version.
            string normalized = (text ?? "").Replace("\r\n", "\n").Trim();
            // When several lines start with "Version " (case-sensitive, after trimming), the last
            // one is used.
            string versionLine = normalized.Split('\n').Select(line => line.Trim()).LastOrDefault(line => line.StartsWith("Version ", StringComparison.Ordinal)) ?? "";
            // The 8 skips "Version " itself and the number ends at the first comma, so "Version
            // 2.0, 1 Jan" gives "2.0"; without such a line the number is "?".
            string number = versionLine.Length > 8 ? versionLine.Substring(8).Split(',')[0].Trim() : "?";
            using (SHA256 sha = SHA256.Create())
            {
                // The whole normalised text is hashed as UTF-8, so any change of wording changes
                // the suffix; 12 hex digits are the first 6 bytes of the digest, lower-cased,
                // giving e.g. "2.0/" followed by 12 characters.
                return number + "/" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized))).Replace("-", "").Substring(0, 12).ToLowerInvariant();
            }
        }

        public static string EulaText
        {
            get
            {
                if (eulaText != null) return eulaText;
                try
                {
                    // The resource name must match the manifest name exactly; a null stream leaves
                    // the cache null and the getter returns "".
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EULA.txt"))
                    {
                        if (stream != null)
                        {
                            // True lets the reader take the encoding from a byte order mark when
                            // one is present.
                            using (StreamReader reader = new StreamReader(stream, true))
                                eulaText = reader.ReadToEnd();
                        }
                    }
                }
                catch
                {
                }
                // After any failure callers get "", which ComputeVersion turns into "?/" plus the
                // hash of empty text.
                return eulaText ?? "";
            }
        }

        public static string CurrentVersion
        {
            // Recomputed on every read; only the text is cached, not the hash.
            get { return ComputeVersion(EulaText); }
        }

        // --- Read back ---

        // The effective mode: the setup record, or for an installation from before the record its origin.
        public static string GetMode(SettingsStore store)
        {
            // A mode in the setup record wins; only when it is missing or empty do the pre-install
            // settings decide, giving "behalf" or "" (no known origin, described as accepted at
            // installation).
            string mode = ReadRecordValue(store.ReadSetting(SetupRecordKey), "mode");
            return mode.Length > 0 ? mode : PartnerMode(store.ReadSetting("PreinstallPartner"), store.ReadSetting("PreinstallVia"));
        }

        // True when the user still has to be asked (a pre-install without a licence key is still in the seller's workshop).
        public static bool IsAccepted(SettingsStore store)
        {
            // The third argument marks the seller's workshop: a PreinstallPartner is set but no
            // licence key exists yet, so the pre-install is not asked, while the buyer is once a
            // key appears. The NeedsUserAsk answer is returned as is, so true means the dialog
            // must be shown.
            return NeedsUserAsk(GetMode(store), store.ReadSetting(UserRecordKey), store.ReadSetting("PreinstallPartner").Length > 0 && !store.HasLicenceKey());
        }

        // --- Record ---

        public static bool TryRecordSetup(SettingsStore store, string mode, string via, string by, DateTime utc, string version, bool installedBefore = false)
        {
            // Null or empty mode is an update or reinstall: nothing is written and success is
            // reported.
            if (string.IsNullOrEmpty(mode)) return true;
            string recorded = store.ReadSetting(SetupRecordKey);
            string old = ReadRecordValue(recorded, "mode");
            // Runs only when no mode is stored and the caller says the product was installed
            // before. A seller or package-manager origin becomes "behalf", anything else
            // "earlier", which MergeMode then keeps against an incoming "behalf"; empty settings
            // with installedBefore give "earlier".
            if (!(old.Length != 0 || !installedBefore)) old = PartnerMode(store.ReadSetting("PreinstallPartner"), store.ReadSetting("PreinstallVia")) == ModeBehalf ? ModeBehalf : ModeEarlier;
            string merged = MergeMode(old, mode);
            // An "earlier" record stores no user name, because whoever first installed is unknown.
            if (merged == ModeEarlier) by = "";
            // When the stored mode would not change, the record, including its original via, by,
            // utc and ver, is left untouched, e.g. "organisation" stored and a winget "behalf"
            // incoming. A mode derived from the pre-install settings compares against an empty
            // stored mode, so it is written.
            if (merged == ReadRecordValue(recorded, "mode") && recorded.Length > 0) return true;
            // Returns the store's write result; RecordAcceptance reads
            // ProtectionSettings.lastError when this is false.
            return store.WriteSetting(SetupRecordKey, SerializeRecord(new[]
            {
                Field("mode", merged),
                Field("via", via),
                Field("by", by),
                Field("utc", global::WebFilter.DateTimeConvert.FormatIsoUtc(utc)),
                Field("ver", version)
            }));
        }

        // Called at the end of setup; a record failure never fails the installation.
        public static void RecordAcceptance(string mode, string via, bool installedBefore = false)
        {
            try
            {
                // Same early exit as TryRecordSetup, also skipping store creation and logging.
                if (string.IsNullOrEmpty(mode)) return;
                SettingsStore store = SettingsStore.CreateStore();
                // A "behalf" install records no user, since no person accepted; other modes record
                // the account running setup.
                bool ok = TryRecordSetup(store, mode, via, mode == ModeBehalf ? "" : CurrentUserName(), DateTime.UtcNow, CurrentVersion, installedBefore);
                // The mode is read back so the log reports what is actually stored, e.g.
                // "organisation" kept when a behalf install merged into it.
                mode = GetMode(store);
                // Any mode other than earlier, interactive or organisation gets the on-behalf
                // text, including "" when nothing could be stored.
                global::App.Controls.Logger.D("licence agreement: " + (mode == ModeEarlier ? "accepted at the first installation (kept)" : mode == ModeInteractive ? "accepted in the setup wizard" : mode == ModeOrganisation ? "accepted for the organisation (/accepteula with a licence key)" : "accepted on the user's behalf (" + via + ") - the user is asked once at the first start of Quametix") + (ok ? "" : " - NOT recorded: " + ProtectionSettings.lastError));
            }
            catch (Exception ex)
            {
                // Exceptions from the store or the logger's input are logged and swallowed, so
                // setup carries on.
                global::App.Controls.Logger.D("licence agreement: not recorded - " + ex.Message);
            }
        }

        // The first acceptance stays; a second user does not overwrite it.
        public static bool TryRecordUser(SettingsStore store, string by, DateTime utc, string version)
        {
            // An existing user record with a name counts as success without writing; a record
            // lacking "by" is overwritten.
            if (ReadRecordValue(store.ReadSetting(UserRecordKey), "by").Length > 0) return true;
            // An empty by produces a record without "by", which NeedsUserAsk still treats as not
            // accepted.
            return store.WriteSetting(UserRecordKey, SerializeRecord(new[]
            {
                Field("by", by),
                Field("utc", global::WebFilter.DateTimeConvert.FormatIsoUtc(utc)),
                Field("ver", version)
            }));
        }

        public static bool RecordCurrentUser(string user)
        {
            return TryRecordUser(SettingsStore.CreateStore(), user, DateTime.UtcNow, CurrentVersion);
        }

        public static string CurrentUserName()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return identity.Name;
                }
            }
            catch
            {
                // Fallback is the plain user name, without a domain.
                return Environment.UserName;
            }
        }

        // --- Description for Help > License ---

        public static string DescribeAcceptance(SettingsStore store, Func<DateTime, string> formatDate)
        {
            string userRecord = store.ReadSetting(UserRecordKey);
            string setupRecord = store.ReadSetting(SetupRecordKey);
            string mode = GetMode(store);
            // Parses utc as invariant and universal and passes formatDate a UTC-kind value; a
            // missing or unparsable utc gives no suffix at all. "2026-11-17T09:30:00Z" with a
            // yyyy-MM-dd formatter gives " on 2026-11-17".
            Func<string, string> dateSuffix = record =>
            {
                DateTime parsed;
                return DateTime.TryParse(ReadRecordValue(record, "utc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)
                    ? " on " + formatDate(DateTime.SpecifyKind(parsed, DateTimeKind.Utc)) : "";
            };
            // Order matters: a named user acceptance wins whatever the setup mode, then a wizard
            // install with a name, then organisation, then behalf; "earlier" and unknown origins
            // fall through to the plain text.
            if (ReadRecordValue(userRecord, "by").Length > 0) return "Licence agreement: accepted by " + ReadRecordValue(userRecord, "by") + dateSuffix(userRecord) + ".";
            else if (mode == ModeInteractive && ReadRecordValue(setupRecord, "by").Length > 0) return "Licence agreement: accepted by " + ReadRecordValue(setupRecord, "by") + dateSuffix(setupRecord) + " (at installation).";
            else if (mode == ModeOrganisation) return "Licence agreement: accepted for the organisation at install" + dateSuffix(setupRecord) + ".";
            else if (mode == ModeBehalf) return "Licence agreement: accepted at installation on the user's behalf - Quametix asks the user once when its window starts.";
            else return "Licence agreement: accepted at installation.";
        }

        public static string DescribeCurrentAcceptance()
        {
            try
            {
                SettingsStore store = SettingsStore.CreateStore();
                // The stored UTC time is shown as a local date, so an acceptance near midnight UTC
                // can show the neighbouring day.
                return DescribeAcceptance(store, date => date.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            catch
            {
                // Any settings failure falls back to the plain text rather than failing the Help
                // window.
                return "Licence agreement: accepted at installation.";
            }
        }

        // --- The dialog ---

        // Asks the user when needed; false when the agreement was declined.
        public static bool ShowAgreement()
        {
            SettingsStore store;
            // When the settings cannot be read the window opens without asking, exactly as when no
            // ask is needed.
            try
            {
                store = SettingsStore.CreateStore();
                // IsAccepted returns true when the user must be asked, so false here means there
                // is nothing to ask.
                if (!IsAccepted(store)) return true;
            }
            catch
            {
                return true;
            }
            bool accepted;
            // Only the accept button returns OK; Decline, Esc and closing the window all return
            // another result and count as declining.
            using (Form dialog = BuildDialog(false)) accepted = dialog.ShowDialog() == DialogResult.OK;
            if (!accepted)
            {
                // A failure to write the history is ignored so the decline message still appears.
                try { global::App.Controls.SettingsStore.AppendHistory(new[] { "licence agreement declined by " + CurrentUserName() + " - the window did not open (protection keeps running)" }); } catch { }
                MessageDialogs.Show(DeclineMessage, EulaTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                // False tells the caller not to open the main window.
                return false;
            }
            // The user did accept, so true is returned even when saving fails; without a stored
            // record IsAccepted asks again at the next start.
            string error = SaveUserAcceptance(store);
            if (error != null) MessageDialogs.Show("Thank you. Your acceptance could not be saved (" + error + "), so Quametix asks again at its next start.", EulaTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return true;
        }

        // Saves directly when running as administrator, otherwise through the service; null when saved.
        private static string SaveUserAcceptance(SettingsStore store)
        {
            string localError = null;
            // As administrator the settings are written directly; on failure the reason is kept
            // and the service is still tried.
            if (WinFwView.MainForm.IsAdministrator())
            {
                if (TryRecordUser(store, CurrentUserName(), DateTime.UtcNow, CurrentVersion)) return null;
                localError = ProtectionSettings.lastError;
            }
            // Sent without payload, with 10000 passed as the timeout argument; a null reply is
            // taken as no answer from the service.
            Dictionary<string, object> reply = PipeClient.SendRequest("eula_accept", (Dictionary<string, object>)null, 10000);
            // Success needs the reply's ok field to be exactly the string "True".
            if (reply != null && PipeClient.GetString(reply, "ok") == "True") return null;
            // Without a reply, a local error, if any, is reported instead of the generic service
            // message.
            if (reply == null) return localError ?? "the Quametix Protection service is not running";
            string error = PipeClient.GetString(reply, "error");
            // Preference order: the service's error, then the local error, then "not saved".
            return error.Length > 0 ? error : localError ?? "not saved";
        }

        internal static Form BuildDialog(bool noActivate = false)
        {
            NoActivateForm form = new NoActivateForm();
            // The self-test builds the dialog with true; ShowAgreement passes false.
            form.noActivate = noActivate;
            form.Text = EulaTitle;
            form.ClientSize = new Size(640, 560);
            form.StartPosition = FormStartPosition.CenterScreen;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowInTaskbar = true;
            form.ShowIcon = true;
            try
            {
                // Uses the running executable's icon; a failure leaves the form's default icon.
                form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }
            DialogFrame frame = DialogFrame.Create(form, "doc", EulaTitle, "Quametix AI Security - please read it once for this computer.");

            Label intro = new Label();
            intro.Name = "intro";
            intro.Left = 12;
            intro.Top = 10;
            intro.Width = 616;
            intro.Height = 60;
            intro.Text = IntroText;
            // Off so an "&" in the text is shown instead of being taken as an access key.
            intro.UseMnemonic = false;
            form.Controls.Add(intro);

            TextBox eulaBox = new TextBox();
            eulaBox.Name = "eula";
            eulaBox.Left = 12;
            eulaBox.Top = 78;
            eulaBox.Width = 616;
            eulaBox.Height = 360;
            eulaBox.Multiline = true;
            eulaBox.ReadOnly = true;
            eulaBox.ScrollBars = ScrollBars.Vertical;
            eulaBox.TabStop = true;
            // A multiline TextBox breaks lines only at CRLF; folding CRLF to LF first keeps
            // existing pairs from becoming CR CR LF. The self-test checks the box length against
            // this same transform.
            eulaBox.Text = EulaText.Replace("\r\n", "\n").Replace("\n", "\r\n");
            form.Controls.Add(eulaBox);

            LinkLabel link = new LinkLabel();
            link.Name = "link";
            link.Left = 12;
            link.Top = 446;
            link.AutoSize = true;
            link.Text = EulaLinkText;
            link.LinkClicked += OnEulaLinkClicked;
            form.Controls.Add(link);

            Button accept = new Button();
            accept.Name = "accept";
            accept.Text = AcceptButtonText;
            accept.Left = 450;
            accept.Top = 520;
            accept.Width = 90;
            accept.Height = 28;
            // A button with a DialogResult closes the modal dialog with that result when clicked,
            // which ShowAgreement tests.
            accept.DialogResult = DialogResult.OK;

            Button decline = new Button();
            decline.Name = "decline";
            decline.Text = DeclineButtonText;
            decline.Left = 546;
            decline.Top = 520;
            decline.Width = 82;
            decline.Height = 28;
            decline.DialogResult = DialogResult.Cancel;

            form.Controls.AddRange(new Control[] { accept, decline });
            // Enter triggers accept and Esc triggers decline.
            form.AcceptButton = accept;
            form.CancelButton = decline;
            // The buttons are already in the form's controls and are handed to the frame in
            // decline, accept order.
            frame.AddTrailingButtons(new Control[] { decline, accept });
            frame.IsBare = true;
            frame.Layout();
            // Clears any selection in the read-only box, brings the dialog forward and puts focus
            // on accept; errors are ignored because the dialog works without these steps.
            form.Shown += (sender, e) =>
            {
                try
                {
                    eulaBox.SelectionStart = 0;
                    eulaBox.SelectionLength = 0;
                    form.Activate();
                    accept.Focus();
                }
                catch
                {
                }
            };
            return form;
        }

        /// <summary>
        /// Process.Start with a URL opens it through the shell; any error is ignored so the dialog
        /// stays open.
        /// </summary>
        private static void OnEulaLinkClicked(object sender, LinkLabelLinkClickedEventArgs e) { try { Process.Start(EulaUrl); } catch { } }

        // --- Self-test ---

        public static int RunSelfTest()
        {
            List<string> lines = new List<string>();
            int failures = 0;
            // Adds one PASS or FAIL line per check and counts only the failures.
            Action<bool, string> check = (ok, text) =>
            {
                lines.Add((ok ? "PASS  " : "FAIL  ") + text);
                if (!ok) failures++;
            };
            try
            {
                check(ModeFromFlags(true, false, false) == ModeInteractive && ModeFromFlags(true, true, true) == ModeInteractive, "setup wizard = interactive (the person saw it)");
                check(ModeFromFlags(false, true, true) == ModeOrganisation, "/quiet /accepteula /key=... = accepted for the organisation");
                check(ModeFromFlags(false, true, false) == ModeBehalf, "/quiet /accepteula without a key (/preinstall, /trial winget/Chocolatey, /store, a Server without a key) = on behalf");
                check(ModeFromFlags(false, false, true) == null && ModeFromFlags(false, false, false) == null, "no /accepteula (update, reinstall) = record unchanged");
                check(MergeMode(ModeInteractive, ModeBehalf) == ModeInteractive && MergeMode(ModeOrganisation, ModeBehalf) == ModeOrganisation, "a later silent /trial (winget upgrade) never downgrades a person's / the organisation's acceptance");
                check(MergeMode(ModeBehalf, ModeOrganisation) == ModeOrganisation && MergeMode(ModeBehalf, ModeInteractive) == ModeInteractive && MergeMode("", ModeBehalf) == ModeBehalf && MergeMode(ModeBehalf, null) == ModeBehalf, "a key deployment or the wizard later replaces 'on behalf'; nothing new = unchanged");
                check(PartnerMode("AB12", "") == ModeBehalf && PartnerMode("", "winget") == ModeBehalf && PartnerMode("", "msstore") == ModeBehalf && PartnerMode("", "") == "", "installed before the record: seller / package manager / Store = on behalf, else accepted at installation");

                // Eight combinations, four modes each with and without a named user record; only
                // "behalf" without a record should ask.
                foreach (string mode in new[] { ModeInteractive, ModeOrganisation, ModeBehalf, "" })
                {
                    foreach (string userRecord in new[] { "", "by=PC\\alice;utc=2026-11-17T10:00:00Z;ver=1.1/abc" })
                    {
                        bool expected = mode == ModeBehalf && userRecord.Length == 0;
                        check(NeedsUserAsk(mode, userRecord, false) == expected,
                            "mode '" + (mode.Length > 0 ? mode : "legacy") + "' + " + (userRecord.Length > 0 ? "accepted" : "not accepted") + " -> " + (expected ? "ASK" : "silent"));
                    }
                }
                check(NeedsUserAsk(ModeBehalf, "utc=2026-11-17T10:00:00Z", false), "a record without a user name does not count as accepted");

                // The checks below read what the store wrote straight from this dictionary.
                Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                SettingsStore store = SettingsStore.CreateStoreFrom(settings);
                DateTime utc = new DateTime(2026, 11, 17, 9, 30, 0, DateTimeKind.Utc);
                // One store passes three states: nothing, a partner without key, then a partner
                // with "_key" (CreateStoreFrom's licence-key marker), checking the workshop rule
                // both ways.
                check(!IsAccepted(store), "nothing recorded (an old installation from the wizard) = silent");
                settings["PreinstallPartner"] = "AB12";
                check(!IsAccepted(store), "pre-installed, no licence key yet (still in the seller's workshop): never asked there");
                settings["_key"] = "1";
                check(IsAccepted(store), "an old pre-install whose trial started (the buyer's computer, no record) = asked once");
                check(!NeedsUserAsk(ModeBehalf, "", true) && NeedsUserAsk(ModeBehalf, "", false), "on behalf: the workshop is not asked, the buyer is");
                // Removes the pre-install entries so the following records start from empty
                // settings.
                settings.Remove("PreinstallPartner");
                settings.Remove("_key");
                // The utc check expects FormatIsoUtc to write seconds and a trailing Z: 09:30 UTC
                // as "2026-11-17T09:30:00Z".
                check(TryRecordSetup(store, ModeBehalf, "winget", "", utc, "1.1/abc", false) && GetMode(store) == ModeBehalf
                    && ReadRecordValue(settings[SetupRecordKey], "via") == "winget"
                    && ReadRecordValue(settings[SetupRecordKey], "utc") == "2026-11-17T09:30:00Z"
                    && ReadRecordValue(settings[SetupRecordKey], "ver") == "1.1/abc", "setup record written: mode, via, UTC time, version");
                check(IsAccepted(store), "winget install: the first start asks");
                // A null mode writes nothing and the behalf record stays.
                check(TryRecordSetup(store, null, "update", "", utc, "1.1/abc", false) && GetMode(store) == ModeBehalf, "an update keeps the record");
                check(TryRecordUser(store, "PC\\alice", utc, "1.1/abc") && !IsAccepted(store), "accepted: never asked again (any user)");
                check(ReadRecordValue(settings[UserRecordKey], "by") == "PC\\alice"
                    && ReadRecordValue(settings[UserRecordKey], "utc") == "2026-11-17T09:30:00Z"
                    && ReadRecordValue(settings[UserRecordKey], "ver") == "1.1/abc", "acceptance record read back: user, UTC time, version");
                check(TryRecordUser(store, "PC\\bob", utc.AddDays(1d), "1.2/def") && ReadRecordValue(settings[UserRecordKey], "by") == "PC\\alice", "the first acceptance stays (a second user does not overwrite it)");
                // Exactly two keys, so each record is one setting.
                check(settings.Keys.Count(key => key.StartsWith("Eula", StringComparison.OrdinalIgnoreCase)) == 2, "ONE key per record (one line in settings-history.log)");
                check(global::App.Controls.SettingsBackup.IsReservedKey(SetupRecordKey) && global::App.Controls.SettingsBackup.IsReservedKey(UserRecordKey)
                    && !global::App.Controls.SettingsBackup.IsSecretKey(SetupRecordKey) && !global::App.Controls.SettingsBackup.IsSecretKey(UserRecordKey), "machine state: never exported / imported to another computer; not masked as a secret");

                // No local conversion here, so the expected dates hold in any time zone.
                Func<DateTime, string> formatDate = date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                check(DescribeAcceptance(store, formatDate) == "Licence agreement: accepted by PC\\alice on 2026-11-17.", "Help > License: 'accepted by <user> on <date>' (" + DescribeAcceptance(store, formatDate) + ")");

                SettingsStore organisationStore = SettingsStore.CreateStoreFrom(new Dictionary<string, string>());
                TryRecordSetup(organisationStore, ModeOrganisation, "deployment", "CORP\\admin", utc, "1.1/abc", false);
                check(!IsAccepted(organisationStore) && DescribeAcceptance(organisationStore, formatDate) == "Licence agreement: accepted for the organisation at install on 2026-11-17.", "key deployment: silent; Help > License: 'accepted for the organisation at install'");
                // Merged mode equals the stored "organisation", so nothing is written and true is
                // returned.
                check(TryRecordSetup(organisationStore, ModeBehalf, "winget", "", utc, "1.1/abc", false) && GetMode(organisationStore) == ModeOrganisation && !IsAccepted(organisationStore), "winget upgrade over a key deployment: stays silent");

                SettingsStore olderStore = SettingsStore.CreateStoreFrom(new Dictionary<string, string>());
                // installedBefore without partner or via derives "earlier", which is kept against
                // the incoming "behalf" and stored without a name.
                check(TryRecordSetup(olderStore, ModeBehalf, "winget", "", utc, "1.1/abc", true) && GetMode(olderStore) == ModeEarlier && !IsAccepted(olderStore)
                    && DescribeAcceptance(olderStore, formatDate) == "Licence agreement: accepted at installation.", "winget upgrade of a computer installed before the record (wizard / key): stays silent ('earlier')");

                Dictionary<string, string> wingetSettings = new Dictionary<string, string>();
                wingetSettings.Add("PreinstallVia", "winget");
                SettingsStore wingetStore = SettingsStore.CreateStoreFrom(wingetSettings);
                // With PreinstallVia set the derived mode is "behalf", so the merged mode is
                // "behalf" and the user is asked.
                check(TryRecordSetup(wingetStore, ModeBehalf, "winget", "", utc, "1.1/abc", true) && GetMode(wingetStore) == ModeBehalf && IsAccepted(wingetStore), "winget upgrade of an older winget installation: asked once");

                SettingsStore keyStore = SettingsStore.CreateStoreFrom(new Dictionary<string, string>());
                // An incoming "organisation" replaces the derived "earlier".
                check(TryRecordSetup(keyStore, ModeOrganisation, "deployment", "CORP\\admin", utc, "1.1/abc", true) && GetMode(keyStore) == ModeOrganisation, "a key deployment over an older installation: the organisation");

                SettingsStore wizardStore = SettingsStore.CreateStoreFrom(new Dictionary<string, string>());
                TryRecordSetup(wizardStore, ModeInteractive, "setup", "PC\\carol", utc, "1.1/abc", false);
                check(!IsAccepted(wizardStore) && DescribeAcceptance(wizardStore, formatDate).StartsWith("Licence agreement: accepted by PC\\carol on 2026-11-17", StringComparison.Ordinal), "wizard: silent; Help > License names who installed");

                SettingsStore preinstallStore = SettingsStore.CreateStoreFrom(new Dictionary<string, string>());
                TryRecordSetup(preinstallStore, ModeBehalf, "preinstall", "", utc, "1.1/abc", false);
                check(DescribeAcceptance(preinstallStore, formatDate).Contains("asks the user once"), "pre-install, not answered yet: Help > License says it asks at the next start");

                // Empty reads and failing writes stand for settings that cannot be saved; a store
                // holding only mode=behalf then stands for the next start, which must ask again.
                SettingsStore readOnlyStore = new SettingsStore();
                readOnlyStore.ReadSetting = key => "";
                readOnlyStore.WriteSetting = (key, value) => false;
                bool askedAgain = false;
                if (!TryRecordUser(readOnlyStore, "PC\\x", utc, "1.1/abc"))
                {
                    SettingsStore behalfStore = new SettingsStore();
                    behalfStore.ReadSetting = key => key == SetupRecordKey ? "mode=behalf" : "";
                    behalfStore.WriteSetting = (key, value) => false;
                    askedAgain = IsAccepted(behalfStore);
                }
                check(askedAgain, "not saved (read-only settings): reported, asked again next time");

                check(SerializeRecord(new[] { Field("by", "a;b=c"), Field("x", "") }) == "by=a,b-c", "separators in a value cannot break the record; empty fields left out");

                string version = CurrentVersion;
                // Expects the embedded text to exceed 1000 characters and mention arbitration.
                check(EulaText.Length > 1000 && EulaText.IndexOf("arbitration", StringComparison.OrdinalIgnoreCase) > 0, "EULA.txt embedded (" + EulaText.Length + " characters)");
                // Length check: the slash position plus one plus 12 hex digits gives the full
                // length.
                check(version.StartsWith("1.", StringComparison.Ordinal) && version.Length == version.IndexOf('/') + 13, "version from the text: " + version);
                // The first pair differs in text only, the second in line endings only.
                check(ComputeVersion("A\r\nVersion 2.0, 1 Jan") != ComputeVersion("B\nVersion 2.0, 1 Jan") && ComputeVersion("A\r\nVersion 2.0, 1 Jan") == ComputeVersion("A\nVersion 2.0, 1 Jan"), "any text change = a new version; line endings do not count");
                check(IntroText.Contains("as is, without warranty") && IntroText.Contains("no liability") && IntroText.Contains("arbitration in Zurich, Switzerland") && IntroText.Contains("the EU, the UK and Switzerland"), "the dialog names: as is, no liability, arbitration in Zurich, consumer rights");
                check(DeclineMessage.Contains("Settings > Apps"), "buttons 'I accept' / 'Decline', the decline text names Settings > Apps");

                using (Form dialog = BuildDialog(true))
                {
                    List<Control> controls = new List<Control>();
                    Action<Control> collect = null;
                    // Walks the whole control tree, not just direct children, so controls placed
                    // inside containers are found too.
                    collect = parent =>
                    {
                        foreach (Control child in parent.Controls)
                        {
                            controls.Add(child);
                            collect(child);
                        }
                    };
                    collect(dialog);

                    Button accept = controls.OfType<Button>().FirstOrDefault(button => button.Text == AcceptButtonText);
                    Button decline = controls.OfType<Button>().FirstOrDefault(button => button.Text == DeclineButtonText);
                    // Casting to object compares references, checking that these exact buttons are
                    // the form's accept and cancel buttons.
                    bool buttonsOk = accept != null && decline != null
                        && (object)dialog.AcceptButton == accept && (object)dialog.CancelButton == decline
                        && accept.DialogResult == DialogResult.OK && decline.DialogResult == DialogResult.Cancel;
                    // Extra detail for the result line, naming the buttons found when either is
                    // missing.
                    string detail = accept != null && decline != null
                        ? " - accept=" + ((object)dialog.AcceptButton == accept) + " cancel=" + ((object)dialog.CancelButton == decline) + " " + accept.DialogResult + "/" + decline.DialogResult
                        : " - buttons: " + string.Join(", ", controls.OfType<Button>().Select(button => button.Text).ToArray());
                    check(buttonsOk, "dialog: 'I accept' = the primary (OK), 'Decline' / Esc / close = cancel" + detail);

                    TextBox eulaBox = controls.OfType<TextBox>().FirstOrDefault();
                    check(eulaBox != null && eulaBox.ReadOnly && eulaBox.Multiline && eulaBox.ScrollBars == ScrollBars.Vertical
                        && eulaBox.Text.Length == EulaText.Replace("\r\n", "\n").Replace("\n", "\r\n").Length, "dialog: the full agreement, read-only, scrollable");
                    check(controls.OfType<LinkLabel>().Any(link => link.Text == EulaLinkText) && controls.OfType<Label>().Any(label => label.Text == IntroText), "dialog: the intro text and the link 'Open on quametix.io/eula'");

                    try
                    {
                        dialog.Show();
                        // Lets the shown dialog lay out and paint before the screenshot.
                        for (int i = 0; i < 5; i++) Application.DoEvents();
                        using (Bitmap shot = new Bitmap(dialog.Width, dialog.Height))
                        {
                            dialog.DrawToBitmap(shot, new Rectangle(0, 0, dialog.Width, dialog.Height));
                            // The screenshot goes to the temp folder; no check depends on it, so
                            // any error is skipped.
                            shot.Save(Path.Combine(Path.GetTempPath(), "quametix-eula-dialog.png"), ImageFormat.Png);
                        }
                        dialog.Hide();
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception counts as one failure, and the checks after it are not run.
                check(false, "exception: " + ex);
            }
            lines.Add("");
            lines.Add(failures == 0 ? "ALL PASSED" : failures + " FAILED");
            try
            {
                // The report goes to the temp folder; a write failure is ignored. The exit code is
                // 0 when all passed, 1 otherwise.
                File.WriteAllLines(Path.Combine(Path.GetTempPath(), "quametix-selftest-eula.txt"), lines.ToArray());
            }
            catch
            {
            }
            return failures == 0 ? 0 : 1;
        }

        // Access to the machine settings, replaceable for the self-test.
        internal sealed class SettingsStore
        {
            /// <summary>
            /// Callers use Length on the result without null checks, so a missing key must read as
            /// "".
            /// </summary>
            public Func<string, string> ReadSetting;
            public Func<string, string, bool> WriteSetting;
            public Func<bool> HasLicenceKey;

            public SettingsStore()
            {
                // Only HasLicenceKey gets a default; ReadSetting and WriteSetting stay null until
                // the caller assigns them.
                HasLicenceKey = () => false;
            }

            public static SettingsStore CreateStore()
            {
                SettingsStore store = new SettingsStore();
                // Missing settings read as "" through the default argument.
                store.ReadSetting = key => ProtectionSettings.GetString(key, "");
                store.WriteSetting = (key, value) => ProtectionSettings.SetString(key, value);
                // A licence key exists when the licence manager's key is non-empty.
                store.HasLicenceKey = () => global::App.LicenseManager.Key.Length > 0;
                return store;
            }

            public static SettingsStore CreateStoreFrom(Dictionary<string, string> settings)
            {
                SettingsStore store = new SettingsStore();
                // Missing keys read as "", like the real store.
                store.ReadSetting = key =>
                {
                    string value;
                    return settings.TryGetValue(key, out value) ? value : "";
                };
                store.WriteSetting = (key, value) =>
                {
                    // Writes go into the caller's dictionary so the self-test can inspect them,
                    // and always report success.
                    settings[key] = value;
                    return true;
                };
                // The presence of "_key" stands for an entered licence key.
                store.HasLicenceKey = () => settings.ContainsKey("_key");
                return store;
            }
        }
    }
}
