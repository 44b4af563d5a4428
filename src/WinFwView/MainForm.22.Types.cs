/*
 * Back the license dialog, the list of the license's computers and the AI options with handler
 * objects whose public fields are filled when the dialogs are built. Each handler reaches the main
 * window through a Host reference and the open dialog through an owner form. Server calls go
 * through static clients such as LicenseManager, ContactClient and LicenseClient. Most actions
 * that change state first ask Host.BlockIfViewerMode and stop when it returns true. Server calls
 * run on the UI thread behind a wait cursor, except loading the stored contact, which uses a
 * background thread and marshals its result back with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App;
using Firewall;

namespace WinFwView {
    public partial class MainForm : Form {

        /// <summary>
        /// Hands the license dialog's link click to Host.ShowLicenseComputers with the dialog as
        /// argument. LicenseDialog also reads its Host and Dialog from this object, so it must be
        /// set before any of its handlers run.
        /// </summary>
        private sealed class LicenseDialogContext {
            public MainForm Host;
            public Form OwnerForm;
            public void OnLinkClicked(object sender, LinkLabelLinkClickedEventArgs e) { Host.ShowLicenseComputers(OwnerForm); }
        }

        /// <summary>
        /// The license dialog: status, key check, trial, buy / change, the contact for notices,
        /// the partner code and the statistics switch. Server calls go through LicenseManager,
        /// ContactClient and the relay client.
        /// </summary>
        private sealed class LicenseDialog {
            public LicenseDialogContext LinkHandler;
            public Label StatusHeading, LastCheckLabel, ResultLabel;
            public TextBox KeyBox, TrialKeyBox;
            public Button CheckButton, BuyButton;
            /// <summary>
            /// Callbacks set by the code that builds the dialog; the handlers below call them
            /// without a null check, so they have to be assigned before the dialog is used.
            /// </summary>
            public Action OperationEnded;
            public Action<string> ShowMessage;
            public TextBox ContactEmailBox, ContactNameBox, ContactAddressBox;
            public ComboBox ContactLanguageBox;
            public Button SaveContactButton;
            public Label ContactStatusLabel;
            /// <summary>
            /// False while ShowContact fills the boxes, so MarkContactEdited ignores those
            /// assignments; true once a contact has been shown.
            /// </summary>
            public bool ContactLoaded;
            public Action<ContactClient.ContactInfo, string> ContactSaved;
            public Action<string, string, string, string> ContactRemoval;
            public Label PartnerLabel, PartnerStatusLabel;
            public TextBox PartnerBox;
            public Button PartnerApplyButton;
            public Action PartnerDone;
            public CheckBox EnabledCheck;

            MainForm Host { get { return LinkHandler.Host; } }
            Form Dialog { get { return LinkHandler.OwnerForm; } }

            /// <summary>
            /// Invalidates LicenseManager's cache before reading Active, Last, PlanName and Key,
            /// then rebuilds every status control from those values. For example an active trial
            /// with plan name Pro gives the heading "Licensed: Pro (trial)"; the plan part is
            /// dropped when PlanName is empty.
            /// </summary>
            public void RefreshStatus() {
                LicenseManager.InvalidateCache();
                bool active = LicenseManager.Active;
                LicenseManager.LicenseInfo info = LicenseManager.Last;
                StatusHeading.Text = active ? "Licensed" + (LicenseManager.PlanName.Length > 0 ? ": " + LicenseManager.PlanName : "") + (info != null && info.IsTrial ? " (trial)" : "")
                                            : "Not licensed - Quametix does not protect this computer";
                StatusHeading.ForeColor = active ? System.Drawing.Color.FromArgb(0, 120, 50) : System.Drawing.Color.FromArgb(200, 0, 0);
                // Each extra line appears only when Last is not null and holds that value: a
                // licensee name, an expiry date, or a server confirmation later than
                // DateTime.MinValue, shown in local time.
                LastCheckLabel.Text = LicenseManager.StateText
                    + (info != null && info.LicenseeName.Length > 0 ? "\nLicensed to: " + info.LicenseeName : "")
                    + (info != null && info.ExpiresOn.HasValue ? "\nValid until: " + info.ExpiresOn.Value.ToString("yyyy-MM-dd") : "")
                    + (info != null && info.LastVerifiedUtc > DateTime.MinValue ? "\nLast confirmed by the license server: " + info.LastVerifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "");
                // A trial starts only on a computer that has no key yet.
                CheckButton.Enabled = LicenseManager.Key.Length == 0;
                BuyButton.Text = LicenseManager.Paid ? "Change license..." : "Buy license...";
                // The stored key fills the box only when the box is empty, so a key the user is
                // typing is not overwritten by a refresh.
                if (KeyBox.Text.Trim().Length == 0) KeyBox.Text = LicenseManager.Key;
                // TrialKeyBox may be absent; when present it is editable only while no key is
                // stored, matching the trial button's state.
                if (TrialKeyBox != null) TrialKeyBox.ReadOnly = !CheckButton.Enabled;
            }

            public void ShowResult(string text) { ResultLabel.Text = text ?? ""; }

            public void OnManageClicked(object sender, EventArgs e) { Host.ChangePlan(null, Dialog); OperationEnded(); }

            /// <summary>
            /// An empty key only shows a hint. Otherwise the key is saved before the server is
            /// asked, so it stays stored even when the server does not confirm it.
            /// </summary>
            public void OnCheckClicked(object sender, EventArgs e) {
                string key = KeyBox.Text.Trim();
                if (key.Length == 0) { ShowMessage("Enter your license key - or start the 30-day trial."); return; }
                if (Host.BlockIfViewerMode()) return;
                LicenseManager.SaveLicenseKey(key);
                string why = null;
                bool cancelled;
                Dialog.Cursor = Cursors.WaitCursor;
                try {
                    // The delegate copies the server's reason into why so it can be shown after
                    // the call; when cancelled comes back true no message is shown.
                    LicenseManager.LicenseInfo info = Host.InvokeWithLicenseRetry(Dialog, delegate { string w; LicenseManager.LicenseInfo r = LicenseManager.CheckWithServer(out w); why = w; return r; }, out cancelled);
                    if (!cancelled) ShowMessage(info != null ? "License checked: " + LicenseManager.StateText : "Not confirmed: " + why);
                } catch (Exception ex) {
                    ShowMessage("Not confirmed: " + ex.Message);
                } finally { Dialog.Cursor = Cursors.Default; }
                // These run after success, failure, cancel and exception alike, so both the dialog
                // and the main window reflect the outcome.
                OperationEnded();
                Host.RefreshLicenseStatus();
            }

            /// <summary>
            /// Order: viewer-mode check, e-mail validation, then the server call; an invalid
            /// address returns with the message from ValidateTrialEmail and no call is made.
            /// Without TrialKeyBox the e-mail passed is empty.
            /// </summary>
            public void OnTrialClicked(object sender, EventArgs e) {
                if (Host.BlockIfViewerMode()) return;
                string mail = "";
                if (TrialKeyBox != null) {
                    string invalid = LicenseManager.ValidateTrialEmail(TrialKeyBox.Text, out mail);
                    if (invalid != null) { ShowMessage(invalid); return; }
                }
                // A typed partner code is used only while the box is editable; otherwise, or when
                // normalizing leaves it empty, Preinstall.TrialPartner goes to StartTrial instead.
                string partner = PartnerBox != null && !PartnerBox.ReadOnly ? Preinstall.NormalizeCode(PartnerBox.Text) : "";
                string why = null;
                bool cancelled;
                Dialog.Cursor = Cursors.WaitCursor;
                try {
                    LicenseManager.LicenseInfo info = Host.InvokeWithLicenseRetry(Dialog, delegate { string w; LicenseManager.LicenseInfo r = LicenseManager.StartTrial(out w, null, partner.Length > 0 ? partner : Preinstall.TrialPartner, mail); why = w; return r; }, out cancelled);
                    if (!cancelled) ShowMessage(info != null ? "The 30-day trial has started: " + LicenseManager.StateText : "The trial could not be started: " + why);
                } catch (Exception ex) {
                    ShowMessage("The trial could not be started: " + ex.Message);
                } finally { Dialog.Cursor = Cursors.Default; }
                // Shows whatever key LicenseManager holds after the attempt, even when the trial
                // did not start.
                KeyBox.Text = LicenseManager.Key;
                OperationEnded();
                PartnerDone();
                Host.RefreshLicenseStatus();
            }

            // Edits made after the stored contact was loaded are marked as not saved yet.
            public void MarkContactEdited(object sender, EventArgs e) {
                if (ContactLoaded) ContactStatusLabel.Text = "Changed - Save contact stores it.";
            }

            /// <summary>
            /// A null contact leaves the boxes as they are and shows only the error, or nothing
            /// when error is null. Saving stays disabled while the contact has no e-mail address.
            /// </summary>
            public void ShowContact(ContactClient.ContactInfo contact, string error) {
                if (contact == null) { ContactStatusLabel.Text = error ?? ""; return; }
                // Turned off around the assignments so MarkContactEdited does not report them as
                // user edits.
                ContactLoaded = false;
                ContactEmailBox.Text = contact.Email;
                ContactNameBox.Text = contact.ContactName;
                ContactAddressBox.Text = contact.Company;
                ContactLanguageBox.Text = contact.Country;
                ContactLoaded = true;
                ContactStatusLabel.Text = ContactClient.DescribeContact(contact);
                SaveContactButton.Enabled = contact.Email.Length > 0;
            }

            // The stored contact is fetched off the UI thread once the dialog shows.
            public void OnLoadContactClicked(object sender, EventArgs e) {
                // Needs a stored key; without one nothing is fetched.
                if (LicenseManager.Key.Length == 0) { ContactStatusLabel.Text = "Enter and check your license key first."; return; }
                ContactStatusLabel.Text = "loading...";
                // The worker hands its result to ContactSaved on the dialog's thread through
                // BeginInvoke; if that call throws, for example because the dialog is gone, the
                // result is dropped. As a background thread it does not keep the process alive.
                Thread worker = new Thread(delegate () {
                    string error;
                    ContactClient.ContactInfo contact = ContactClient.LoadContact(out error);
                    try { Dialog.BeginInvoke(ContactSaved, contact, error); } catch { }
                });
                worker.IsBackground = true;
                worker.Start();
            }

            /// <summary>
            /// Runs synchronously on the calling thread behind a wait cursor and passes the reply,
            /// or its error text, to ContactSaved. If ContactClient.SaveContact throws, the cursor
            /// is restored and the exception leaves this method without ContactSaved being called.
            /// </summary>
            public void SaveContact(string email, string name, string company, string country) {
                if (Host.BlockIfViewerMode()) return;
                string error;
                Dialog.Cursor = Cursors.WaitCursor;
                ContactClient.ContactInfo contact;
                try { contact = ContactClient.SaveContact(email, name, company, country, out error); }
                finally { Dialog.Cursor = Cursors.Default; }
                ContactSaved(contact, error);
            }

            public void OnSaveContactClicked(object sender, EventArgs e) {
                // Save and remove share the ContactRemoval callback; only the values passed
                // differ.
                ContactRemoval(ContactEmailBox.Text, ContactNameBox.Text, ContactAddressBox.Text, ContactLanguageBox.Text);
            }

            // All fields empty means "remove the contact".
            public void OnRemoveContactClicked(object sender, EventArgs e) {
                // Nothing happens unless the user answers Yes.
                if (MessageDialogs.Show(Dialog, "Remove the contact for security and licence notices?", "Contact", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                ContactRemoval("", "", "", "");
            }

            /// <summary>
            /// The referral code is shown in preference to the partner code. When neither is set,
            /// the box text and status label are left unchanged.
            /// </summary>
            public void RefreshPartner() {
                string code = Preinstall.Referral;
                bool hasCode = code.Length > 0 || Preinstall.Partner.Length > 0;
                if (hasCode) {
                    PartnerBox.Text = code.Length > 0 ? code : Preinstall.Partner;
                    PartnerStatusLabel.Text = "added";
                }
                // A code can be added only before the first payment.
                PartnerBox.ReadOnly = hasCode || LicenseManager.Paid;
                PartnerApplyButton.Enabled = !PartnerBox.ReadOnly;
            }

            /// <summary>
            /// The cursor is restored even if SetPartnerCode throws. On success PartnerDone runs;
            /// on failure the reason from SetPartnerCode replaces the status text.
            /// </summary>
            public void OnApplyPartnerClicked(object sender, EventArgs e) {
                if (Host.BlockIfViewerMode()) return;
                string why;
                Dialog.Cursor = Cursors.WaitCursor;
                bool ok;
                try { ok = LicenseManager.SetPartnerCode(PartnerBox.Text, out why); }
                finally { Dialog.Cursor = Cursors.Default; }
                PartnerStatusLabel.Text = ok ? "added - 20 % off your first payment" : why;
                if (ok) PartnerDone();
            }

            public void OnEnabledChanged(object sender, EventArgs e) {
                if (Host.BlockIfViewerMode()) return;
                // Writes the check box state straight to the BanStatistics setting; in viewer mode
                // nothing is written.
                App.Controls.BanStatistics.Enabled = EnabledCheck.Checked;
            }
        }

        /// <summary>The computers of the license, read from the license server; one can be removed.</summary>
        private sealed class ComputersDialog {
            /// <summary>
            /// Holder supplies the owner form for the wait cursor.
            /// </summary>
            public DialogHost3 Holder;
            public MainForm Host;
            public ListView ComputerList;
            public Label StatusLabel;
            public Button RemoveButton;
            public Action<string> ShowMessage;
            public Action Reloaded;

            public void ShowStatus(string text) { StatusLabel.Text = text ?? ""; }

            /// <summary>
            /// Reads the seats synchronously behind a wait cursor and rebuilds the list between
            /// BeginUpdate and EndUpdate. Each row's Tag holds its seat, which the selection and
            /// remove handlers read back.
            /// </summary>
            public void LoadComputers() {
                int max, releasesLeft;
                string error;
                Holder.OwnerForm.Cursor = Cursors.WaitCursor;
                List<LicenseClient.ComputerSeat> seats;
                try { seats = LicenseClient.GetSeats(out max, out releasesLeft, out error); }
                finally { Holder.OwnerForm.Cursor = Cursors.Default; }
                ComputerList.BeginUpdate();
                ComputerList.Items.Clear();
                if (seats != null)
                    foreach (LicenseClient.ComputerSeat seat in seats)
                        ComputerList.Items.Add(new ListViewItem(new string[] { seat.Name, LicenseClient.FormatLastSeen(seat.LastSeen), seat.Version, seat.IsThis ? "this computer" : seat.IsBlocked ? "removed" : "" }) { Tag = seat });
                ComputerList.EndUpdate();
                // Clearing the items drops any selection, so the remove button starts disabled
                // after every load.
                RemoveButton.Enabled = false;
                // A null list means the call failed and its error is shown; otherwise, for
                // example, 3 seats, max 5 and 2 removals left give "3 of 5 computer(s) in use.
                // Removals left: 2."
                if (seats == null) ShowMessage(error);
                else ShowMessage(seats.Count + " of " + max + " computer(s) in use." + " Removals left: " + releasesLeft + ".");
            }

            // This computer and already removed ones cannot be removed here.
            public void OnSelectionChanged(object sender, EventArgs e) {
                LicenseClient.ComputerSeat seat = ComputerList.SelectedItems.Count > 0 ? ComputerList.SelectedItems[0].Tag as LicenseClient.ComputerSeat : null;
                // Also requires the main window's isAdministrator flag.
                RemoveButton.Enabled = seat != null && !seat.IsThis && !seat.IsBlocked && Host.isAdministrator;
            }

            public void OnRemoveClicked(object sender, EventArgs e) {
                LicenseClient.ComputerSeat seat = ComputerList.SelectedItems.Count > 0 ? ComputerList.SelectedItems[0].Tag as LicenseClient.ComputerSeat : null;
                // Nothing happens without a selected seat, in viewer mode, or unless the user
                // confirms.
                if (seat == null || Host.BlockIfViewerMode()) return;
                if (MessageDialogs.Show(Holder.OwnerForm, "Remove \"" + seat.Name + "\" from this license?\n\nQuametix stops protecting that computer, and the license can be used on another PC.", "Computers of this license", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // ReleaseSeat returns null on success or an error text; the list is reloaded in
                // both cases before any error is shown.
                string error = LicenseClient.ReleaseSeat(seat.Id);
                Reloaded();
                if (error != null) ShowMessage("Not removed: " + error);
            }

            public void OnRemoveCompleted(object sender, EventArgs e) { Reloaded(); }
        }

        private sealed class AiOptionsPanel {
            public AboutContext CloseHandler;
            public CheckBox AiRelayCheck;
            public CheckBox AiEnabledCheck;
            public void OnRelayChanged(object sender, EventArgs e) {
                if (CloseHandler.Host.BlockIfViewerMode()) return;
                // The setting is stored inverted: a ticked box writes AiRelayOff 0, a cleared one
                // writes 1.
                ProtectionSettings.SetInt("AiRelayOff", AiRelayCheck.Checked ? 0 : 1);
            }
            public void OnEnabledChanged(object sender, EventArgs e) {
                if (CloseHandler.Host.BlockIfViewerMode()) return;
                // Writes directly to AiTextRedactor.Enabled unless viewer mode blocks it.
                AiTextRedactor.Enabled = AiEnabledCheck.Checked;
            }
        }
    }
}
