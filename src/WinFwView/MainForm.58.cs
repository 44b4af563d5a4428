/*
 * Drives the device-approval panel. RefreshView rebuilds everything visible from ApprovalStore
 * data: the per-port status text, the phone list, key-confirmation warnings, relayer status, and
 * the one-time hint shown after a phone registers. The click handlers switch approval on or off
 * for the entered ports, start enrolment, confirm pinned keys and run phone actions, then call
 * RefreshAction. Enrolment and phone actions run on background threads; enrolment posts its result
 * back to the window with BeginInvoke. The small nested classes carry one port or phone plus the
 * loaded grant list, so that LINQ method-group predicates can test grants against the protocol in
 * Controller.Text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView;

public partial class MainForm : Form
{
    private sealed partial class ApprovalControls
    {
        /// <summary>
        /// Reloads device ports, accepted risks, devices and grants on every call rather than
        /// caching them, so each refresh reflects the store as it is at that moment.
        /// </summary>
        public void RefreshView()
        {
            PortRowContext context = new PortRowContext();
            context.Owner = this;
            context.Host = Host;
            context.Controller = Controller;
            // The context holds this refresh's grants and rules, so PortLabelFor, HasPortGrant and
            // HasActiveGrant all judge the ports against the same snapshot.
            context.Grants = ApprovalStore.LoadDevicePorts();
            context.Rules = ApprovalStore.CachedAcceptedRisks();
            List<int> list = this.PortSource();
            List<string> list2 = list.Select(context.PortLabelFor).ToList();
            // With three or more ports, only the first gets a full label and the rest are
            // summarised. For example, ports 5914, 3389 and 22 become the label for 5914 plus "and
            // 2 more port(s) - 3389, 22". With exactly two ports, both full labels are shown.
            if (list2.Count > 2)
            {
                List<string> shortList = new List<string> { list2[0] };
                shortList.Add("and " + (list2.Count - 1) + " more port(s) - " + string.Join(", ", list.Skip(1).Select(FormatPort).ToArray()));
                list2 = shortList;
            }

            Label label = this.CountLabel;
            // An empty port list shows input guidance instead of statuses; otherwise the labels
            // are joined one per line.
            label.Text = ((list.Count == 0) ? "Enter the port(s), e.g. 5914 or 5914,3389." : (string.Join("\n", list2.ToArray()) + "\nMore ports: add them with commas (5914,3389), then Save - same phones."));
            bool flag = context.Grants.Count > 0;
            // Approve is enabled only when some device-port grant exists and at least one entered
            // port has a grant with the same port and protocol.
            this.ApproveButton.Enabled = flag && list.Any(context.HasPortGrant);
            // The "Save (ports / hours)" wording appears only when every entered port already has
            // a grant. The Count check keeps an empty list from passing, because All is true on an
            // empty sequence.
            this.SaveButton.Text = ((list.Count > 0 && list.All(context.HasActiveGrant)) ? "Save (ports / hours)" : "Switch on device approval");
            // The selected row's Name is saved before the list is cleared so that the same phone
            // can be reselected after the rebuild.
            string b = ((PhoneList.SelectedItems.Count > 0) ? PhoneList.SelectedItems[0].Name : null);
            List<PeerKey> list3 = ApprovalStore.LoadDevices();
            List<FilterRule> list4 = ApprovalStore.LoadGrants();
            PhoneList.BeginUpdate();
            PhoneList.Items.Clear();
            foreach (PeerKey item in list3)
            {
                PeerKey rq = item;
                // Picks, for this phone, the grant still valid now whose ValidUntil is latest. It
                // yields null when the phone has no valid grant.
                FilterRule grant = (from d in list4
                                    where d.Name == rq.PeerName && d.IsValidAt(DateTime.UtcNow)
                                    orderby d.ValidUntil descending
                                    select d).FirstOrDefault();
                // The columns are: address; enrolment date (blank when unknown); last seen
                // ("never" when unknown); alias with notes after " / "; state; key text. The state
                // is BLOCKED for IsNew phones, otherwise "unlocked until HH:mm" when a valid grant
                // exists, otherwise "active".
                ListViewItem v = new ListViewItem(new string[6]
                {
                    rq.Address,
                    rq.EnrolledAt == DateTime.MinValue ? "" : DateTimeConvert.ToLocal(rq.EnrolledAt).ToString("yyyy-MM-dd"),
                    (rq.LastSeen == DateTime.MinValue) ? "never" : DateTimeConvert.ToLocal(rq.LastSeen).ToString("yyyy-MM-dd HH:mm"),
                    (rq.Alias + ((rq.Notes.Length > 0) ? (" / " + rq.Notes) : "")).Trim(),
                    rq.IsNew ? "BLOCKED" : ((grant != null) ? ("unlocked until " + DateTimeConvert.ToLocal(grant.ValidUntil).ToString("HH:mm")) : "active"),
                    rq.KeyText
                })
                {
                    // Name is keyed by PeerName so ContainsKey can restore the selection below.
                    // Tag carries the PeerKey that every button handler reads back.
                    Name = rq.PeerName,
                    Tag = rq
                };
                ListViewItem listViewItem = v;
                // A key is treated as pinned when Tag is non-empty; the tooltip then shows its
                // fingerprint next to the key text.
                listViewItem.ToolTipText = ((rq.Tag.Length > 0) ? ("Pinned key " + ApprovalStore.KeyFingerprint(rq.Tag) + " - " + rq.KeyText) : "No key pinned yet");
                // Rows for blocked, key-changed or untrusted phones are drawn in red so they stand
                // out.
                if (rq.IsNew || rq.KeyChanged || rq.TrustState == "untrusted")
                {
                    listViewItem.ForeColor = Color.FromArgb(180, 0, 0);
                }

                PhoneList.Items.Add(listViewItem);
            }

            // The selection is restored only if that peer is still listed. A deleted phone leaves
            // nothing selected.
            if (b != null && PhoneList.Items.ContainsKey(b))
            {
                PhoneList.Items[b].Selected = true;
            }

            PhoneList.EndUpdate();
            // Any phone needing confirmation shows both the warning label and the confirm button;
            // with none, both are hidden together.
            List<PeerKey> list5 = list3.Where(IsPendingConfirm).ToList();
            ErrorLabel.Visible = (ConfirmKeysButton.Visible = list5.Count > 0);
            if (list5.Count > 0)
            {
                // One pending phone is named with a possessive ("X's key"); several are listed by
                // address after "the keys of".
                string text = ((list5.Count != 1) ? ("the keys of " + string.Join(", ", list5.Select(PhoneNameOf).ToArray())) : (list5[0].Address + "'s key"));
                ErrorLabel.Text = "Device approval was upgraded - please confirm " + text + " once. Until then its unlocks are accepted only with a valid signature.";
            }

            TrialStatus status = TrialStatus.Load();
            // The status text is chosen in this order. No status, or an empty Relayer field, means
            // "off" when no grants exist and "waiting" otherwise. "ok" reports a connection, plus
            // the last poll time and enforce text when present. "unsupported" explains that the
            // ports stay closed. Any other value shows RelayerError.
            RelayerStatusLabel.Text = ((status == null || status.Relayer.Length == 0) ? ((context.Grants.Count == 0) ? "Device approval is off." : "Waiting for the protection service...") : ((status.Relayer == "ok") ? ("Quametix relayer: connected" + ((status.LastPollUtc != DateTime.MinValue) ? (" - last check " + DateTimeConvert.ToLocal(status.LastPollUtc).ToString("HH:mm:ss")) : "") + ((status.Enforce.Length > 0) ? (" - " + status.Enforce) : "")) : ((status.Relayer == "unsupported") ? "The Quametix relayer does not support device approval yet - the ports stay closed to the internet (LAN / VPN work)." : ("Quametix relayer: " + status.RelayerError + " - tried again automatically"))));
            // While a registration code is still live, the first device not yet dismissed is taken
            // as the newly registered phone.
            if (EnrolExpiry > DateTime.UtcNow)
            {
                // DismissedPhones filters out phones already reported, so the same device is not
                // announced twice.
                PeerKey q2 = list3.FirstOrDefault(context.NotDismissed);
                if (q2 != null)
                {
                    // Clearing EnrolExpiry stops the countdown and this hint block. Adding the
                    // phone to DismissedPhones keeps later refreshes from picking it again.
                    EnrolExpiry = DateTime.MinValue;
                    DismissedPhones.Add(q2.PeerName);
                    Label label2 = HintLabel;
                    // There are three outcomes. An "enrolled" trust state shows a green success
                    // message. An empty key shows an amber warning that the relayer sent none. Any
                    // other state with a key shows a red rejection asking for re-registration.
                    if (q2.TrustState == "enrolled")
                    {
                        label2.ForeColor = Color.FromArgb(0, 120, 0);
                        label2.Text = "Registered: " + q2.Address + " (key " + ApprovalStore.KeyFingerprint(q2.Tag) + " pinned on this computer). Tap Unlock on the phone whenever you need " + string.Join(", ", PortSource().Select(CatalogPortName).ToArray()) + ".";
                    }
                    else if (q2.Tag.Length == 0)
                    {
                        label2.ForeColor = Color.FromArgb(160, 90, 0);
                        label2.Text = "Registered: " + q2.Address + ", but the relayer sent no key - it is too old for verified unlocks. Update the relayer; unlocks stay closed until then.";
                    }
                    else
                    {
                        label2.ForeColor = Color.FromArgb(180, 0, 0);
                        label2.Text = "Registered on the relayer, but Quametix did not accept the key of " + q2.Address + " (" + q2.KeyText + "). Delete it below and register it again.";
                    }

                    // The image is detached from the picture box before being disposed, so the
                    // control never paints a disposed image.
                    if (QrPictureBox.Image != null)
                    {
                        Image image = QrPictureBox.Image;
                        QrPictureBox.Image = null;
                        image.Dispose();
                    }

                    LinkBox.Text = "";
                    CopyButton.Enabled = false;
                    CodeLabel.Text = "";
                    MainForm.RecordUnlockTime(null);
                }
            }

            // Add is enabled for a selected phone that is not IsNew, and Remove only for one that
            // is IsNew. Clear and Export need just a selection. These are the same rules as
            // UpdateButtonStates.
            PeerKey q3 = ((PhoneList.SelectedItems.Count > 0) ? (PhoneList.SelectedItems[0].Tag as PeerKey) : null);
            AddButton.Enabled = q3 != null && !q3.IsNew;
            RemoveButton.Enabled = q3 != null && q3.IsNew;
            ClearButton.Enabled = (ExportButton.Enabled = q3 != null);
        }

        /// <summary>
        /// Applies only the selection-dependent button rules from the end of RefreshView, without
        /// reloading any store data, so it is cheap enough to run on every selection change.
        /// </summary>
        public void UpdateButtonStates(object sender, EventArgs e)
        {
            PeerKey q = ((PhoneList.SelectedItems.Count > 0) ? (PhoneList.SelectedItems[0].Tag as PeerKey) : null);
            AddButton.Enabled = q != null && !q.IsNew;
            RemoveButton.Enabled = q != null && q.IsNew;
            ExportButton.Enabled = (ClearButton.Enabled = q != null);
        }

        public void OnRefreshClick(object sender, EventArgs e)
        {
            RefreshAction();
        }

        /// <summary>
        /// Updates the registration-code countdown on each tick, then calls RefreshAction on every
        /// third tick.
        /// </summary>
        public void OnTimerTick(object sender, EventArgs e)
        {
            TimeSpan timeSpan;
            // DateTime.MinValue marks "no code pending", so nothing is counted down without a live
            // code.
            if (EnrolExpiry != DateTime.MinValue)
            {
                timeSpan = EnrolExpiry - DateTime.UtcNow;
                // When the code expires, it is cleared, the label turns red, the QR image is
                // disposed and copying is disabled, so an expired link cannot be shared.
                if (timeSpan.TotalSeconds <= 0.0)
                {
                    this.EnrolExpiry = DateTime.MinValue;
                    Label label = CodeLabel;
                    label.Text = "The code has expired - press Register phone again.";
                    label.ForeColor = Color.FromArgb(180, 0, 0);
                    if (QrPictureBox.Image != null)
                    {
                        Image image = QrPictureBox.Image;
                        QrPictureBox.Image = null;
                        image.Dispose();
                    }

                    CopyButton.Enabled = false;
                }
                else
                {
                    CodeLabel.ForeColor = SystemColors.ControlText;
                    Label label2 = CodeLabel;
                    // Minutes are truncated and seconds padded. For example, 125 seconds left
                    // gives TotalMinutes 2.08, truncated to 2, and Seconds 5, giving "Valid for
                    // 2:05 min".
                    label2.Text = "Valid for " + (int)timeSpan.TotalMinutes + ":" + timeSpan.Seconds.ToString("00") + " min";
                }
            }

            int num2;
            // TickCount persists across ticks; the modulo makes every third tick (3, 6, 9, ...)
            // reload the view.
            this.TickCount = (num2 = this.TickCount + 1);
            if (num2 % 3 == 0)
            {
                RefreshAction();
            }
        }

        /// <summary>
        /// Stops the timer before disposing it so no tick runs against a closing form. The
        /// null-conditional call skips disposal when no QR image is shown.
        /// </summary>
        public void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            CountdownTimer.Stop();
            CountdownTimer.Dispose();
            QrPictureBox.Image?.Dispose();
        }

        /// <summary>
        /// Switches device approval on for all entered ports, after blocking viewer mode, rejecting
        /// an empty port list and asking for confirmation.
        /// </summary>
        public void OnSaveClick(object sender, EventArgs e)
        {
            if (Controller.Owner.BlockIfViewerMode())
            {
                return;
            }

            List<int> ports = PortSource();
            if (ports.Count == 0)
            {
                MessageDialogs.Show(Host.Window, "Enter the port(s) first, e.g. 5914 or 5914,3389.", Host.Window.Text);
                return;
            }

            string arg = string.Join(", ", ports.Select(ClosedPortName).ToArray());
            // The dialog wording follows the port count. One port reads "the port is ... opens
            // it"; several read "the ports are ... opens them". The hour count comes from
            // HoursBox.
            if (MessageDialogs.ShowWithDetails(Host.Window, "Device approval for " + arg + ":\n\n- the port" + ((ports.Count != 1) ? "s are" : " is") + " CLOSED to the internet now; this computer's LAN and VPN networks keep working\n- a registered phone opens " + ((ports.Count != 1) ? "them" : "it") + " for its own address for " + HoursBox.Value + " hour(s)\n- every connection is recorded and judged (watched)\n\nSwitch on now?", "Device approval", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, "Switch on") == DialogResult.OK)
            {
                // The wait cursor is reset in finally, so it is restored even if
                // ApplyDeviceApproval throws.
                Controller.Owner.Cursor = Cursors.WaitCursor;
                try
                {
                    Controller.Owner.ApplyDeviceApproval(Host.Window, ports, Controller.Text, (int)HoursBox.Value, true);
                }
                finally
                {
                    Controller.Owner.Cursor = Cursors.Default;
                }

                // The view is refreshed only after the user confirmed. Cancelling leaves the panel
                // untouched.
                RefreshAction();
            }
        }

        /// <summary>
        /// Closes only those entered ports that already have a device-approval grant for the
        /// current protocol. If none do, nothing is shown or changed.
        /// </summary>
        public void OnSwitchOffClick(object sender, EventArgs e)
        {
            MainForm.ApprovalControls.UnlockPortFilter filter = new MainForm.ApprovalControls.UnlockPortFilter();
            filter.Owner = this;
            filter.Host = Host;
            filter.Controller = Controller;
            if (Controller.Owner.BlockIfViewerMode())
            {
                return;
            }

            // Grants are loaded only after the viewer-mode check passes; HasGrantFor then tests
            // each entered port against them.
            filter.Grants = ApprovalStore.LoadDevicePorts();
            List<int> list = PortSource().Where(filter.HasGrantFor).ToList();
            if (list.Count != 0 && MessageDialogs.ShowWithDetails(Host.Window, "Switch off device approval for " + string.Join(", ", list.Select(OpenPortName).ToArray()) + "?\n\nThe port" + ((list.Count != 1) ? "s" : "") + " will be CLOSED (only this computer's LAN and VPN networks); active phone grants end. To open it to everybody instead, use Accept + watch on the Watched ports page.", "Device approval", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, "Switch off") == DialogResult.OK)
            {
                foreach (int item in list)
                {
                    // Each port is switched separately with ApplyPortMode and false, so one port's
                    // result does not depend on another's.
                    Controller.Owner.ApplyPortMode(Host.Window, item, Controller.Text, false);
                }

                RefreshAction();
            }
        }

        /// <summary>
        /// Each step must pass before the next: viewer mode, a license key, at least one port,
        /// approval switched on for every port. Only then is the request to the relayer started on
        /// a background thread.
        /// </summary>
        public void OnRegisterClick(object sender, EventArgs e)
        {
            MainForm.ApprovalControls.EnrolmentWorker worker = new MainForm.ApprovalControls.EnrolmentWorker();
            worker.Owner = this;
            worker.Host = Host;
            worker.Controller = Controller;
            if (Controller.Owner.BlockIfViewerMode())
            {
                return;
            }

            if (global::App.LicenseManager.Key.Length == 0)
            {
                MessageDialogs.Show(Host.Window, "Device approval needs a Quametix license key (also the trial): the phone unlocks through the Quametix relayer. Help > License.", Host.Window.Text);
                return;
            }

            List<int> ports = PortSource();
            if (ports.Count == 0)
            {
                MessageDialogs.Show(Host.Window, "Enter the port(s) first.", Host.Window.Text);
                return;
            }

            worker.Grants = ApprovalStore.LoadDevicePorts();
            // Asks only when some port lacks a grant, and lists just those ports. For example,
            // with 5914 and 3389 entered and only 5914 granted, the dialog names 3389. Cancel
            // stops the registration.
            if (!ports.All(worker.HasGrantForPort) && MessageDialogs.ShowWithDetails(Host.Window, "Device approval is not on yet for " + string.Join(", ", ports.Where(worker.LacksGrant).Select(SwitchOnPortName).ToArray()) + ". Switch it on now (closes the port to the internet, LAN / VPN keep working)?", "Device approval", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, "Switch on") != DialogResult.OK)
            {
                return;
            }

            // Uses the same grant snapshot as the prompt, so ApplyDeviceApproval runs exactly when
            // the user was asked and agreed. A false result stops the registration.
            if (!ports.All(worker.HasGrantForPort) && !Controller.Owner.ApplyDeviceApproval(Host.Window, ports, Controller.Text, (int)HoursBox.Value, true))
            {
                return;
            }

            worker.PhoneName = FilterBox.Text.Trim();
            // An empty or whitespace-only filter box falls back to the name "Phone".
            if (worker.PhoneName.Length == 0)
            {
                worker.PhoneName = "Phone";
            }

            // Ports are sent as invariant digits joined by bare commas, for example "5914,3389",
            // independent of the user's culture.
            worker.PortsText = string.Join(",", ports.Select(PortNumberText).ToArray());
            worker.Hours = (int)HoursBox.Value;
            // BrowseButton is disabled and the hint changed before the thread starts, so the UI
            // shows the request as running from the first moment.
            BrowseButton.Enabled = false;
            HintLabel.ForeColor = SystemColors.ControlText;
            HintLabel.Text = "Asking the Quametix relayer for a registration code...";
            // IsBackground keeps this thread from holding the process open after the window
            // closes.
            Thread thread = new Thread(worker.RunEnrol);
            thread.IsBackground = true;
            thread.Name = "Quametix unlock enrol";
            thread.Start();
        }

        /// <summary>
        /// Exceptions from Clipboard.SetText, which can fail when another process holds the
        /// clipboard, are swallowed, so a failed copy changes nothing and shows no status.
        /// </summary>
        public void OnCopyLinkClick(object sender, EventArgs e)
        {
            try
            {
                if (LinkBox.Text.Length > 0)
                {
                    Clipboard.SetText(LinkBox.Text);
                    Controller.Owner.statusLabel.Text = "registration link copied";
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs a phone action for the selected row on a background thread. The action name travels
        /// in PhoneName and the value in Extra. Without a selection, or in viewer mode, nothing
        /// starts.
        /// </summary>
        public void StartPhoneAction(string action, string value)
        {
            MainForm.ApprovalControls.ApplyRuleTask task = new MainForm.ApprovalControls.ApplyRuleTask();
            task.Panel = this;
            task.Host = Host;
            task.Context = Controller;
            task.PhoneName = action;
            task.Extra = value;
            task.Address = ((PhoneList.SelectedItems.Count > 0) ? (PhoneList.SelectedItems[0].Tag as PeerKey) : null);
            if (task.Address != null && !Controller.Owner.BlockIfViewerMode())
            {
                // RuleName is the selected phone's PeerName, the same key that RefreshView uses
                // for the row Name and for grant matching.
                task.RuleName = task.Address.PeerName;
                Controller.Owner.Cursor = Cursors.WaitCursor;
                Thread thread = new Thread(task.Run);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>
        /// Blocking needs a selected phone and an explicit OK, because it ends the phone's open
        /// access at once.
        /// </summary>
        public void OnBlockClick(object sender, EventArgs e)
        {
            PeerKey q = ((PhoneList.SelectedItems.Count > 0) ? (PhoneList.SelectedItems[0].Tag as PeerKey) : null);
            if (q != null && MessageDialogs.ShowWithDetails(Host.Window, "Block " + q.Address + "? All access it opened is closed at once and it cannot unlock again until you unblock it.", "Block phone", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, "Block phone") == DialogResult.OK)
            {
                PhoneAction("block", null);
            }
        }

        /// <summary>
        /// Unblocking asks for no confirmation because it only restores access.
        /// </summary>
        public void OnUnblockClick(object sender, EventArgs e)
        {
            PhoneAction("unblock", null);
        }

        /// <summary>
        /// Deletion needs a selected phone and an explicit OK, because the phone must be registered
        /// again afterwards.
        /// </summary>
        public void OnDeleteClick(object sender, EventArgs e)
        {
            PeerKey q = ((PhoneList.SelectedItems.Count > 0) ? (PhoneList.SelectedItems[0].Tag as PeerKey) : null);
            if (q != null && MessageDialogs.ShowWithDetails(Host.Window, "Delete " + q.Address + "? It is removed for good; its access ends at once. Register it again to use it.", "Delete phone", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, "Delete phone") == DialogResult.OK)
            {
                PhoneAction("delete", null);
            }
        }

        /// <summary>
        /// The prompt is prefilled with the current address. An empty result, a cancel or an
        /// unchanged name sends nothing.
        /// </summary>
        public void OnRenameClick(object sender, EventArgs e)
        {
            PeerKey q = ((PhoneList.SelectedItems.Count > 0) ? (PhoneList.SelectedItems[0].Tag as PeerKey) : null);
            if (q != null)
            {
                string text = MainForm.PromptPhoneName(Host.Window, "Rename phone", "New name:", q.Address);
                if (!string.IsNullOrEmpty(text) && text != q.Address)
                {
                    PhoneAction("rename", text);
                }
            }
        }

        public void OnResetClick(object sender, EventArgs e)
        {
            MainForm.RecordUnlockTime(null);
            RefreshAction();
        }

        /// <summary>
        /// Uses the selected phone if it needs confirmation; otherwise it falls back to the first
        /// stored device that does. With none, it only refreshes.
        /// </summary>
        public void OnConfirmKeyClick(object sender, EventArgs e)
        {
            if (Controller.Owner.BlockIfViewerMode())
            {
                return;
            }

            PeerKey q = ((PhoneList.SelectedItems.Count > 0) ? (PhoneList.SelectedItems[0].Tag as PeerKey) : null);
            if (q == null || !q.NeedsConfirm)
            {
                IEnumerable<PeerKey> source = ApprovalStore.LoadDevices();
                q = source.FirstOrDefault(IsAwaitingConfirm);
            }

            if (q == null)
            {
                RefreshAction();
                return;
            }

            // The fingerprint is computed once, then both shown in the dialog and saved, so the
            // stored confirmation matches exactly what the user approved.
            string text = ApprovalStore.KeyFingerprint(q.Tag);
            if (MessageDialogs.Show(Host.Window, "Confirm the key of " + q.Address + "?\n\nKey fingerprint: " + text + "\nRegistered: " + ((q.EnrolledAt == DateTime.MinValue) ? "?" : DateTimeConvert.ToLocal(q.EnrolledAt).ToString("yyyy-MM-dd")) + ", last used: " + ((q.LastSeen == DateTime.MinValue) ? "never" : DateTimeConvert.ToLocal(q.LastSeen).ToString("yyyy-MM-dd HH:mm")) + "\n\nSince the upgrade Quametix checks every unlock's signature itself with the key it pinned for this phone - the relayer only passes the messages on. This key was pinned on the first check after the upgrade. Confirm it if you registered " + q.Address + " yourself and its unlocks so far were yours.\n\nIf you are not sure: Delete the phone and register it again - its key is then pinned during the registration.", "Confirm phone key", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }

            // A failed save reports the confirmations path and returns before RecordUnlockTime and
            // the status update, so nothing claims success.
            if (!ApprovalStore.SaveConfirmation(q.PeerName, text, MainForm.CurrentUser))
            {
                MessageDialogs.Show(Host.Window, "Not saved - " + ApprovalStore.ConfirmationsPath + " is locked or not readable.", "Confirm phone key", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            MainForm.RecordUnlockTime(null);
            Controller.Owner.statusLabel.Text = "key of " + q.Address + " confirmed - the protection service applies it within seconds";
            RefreshAction();
        }

        /// <summary>
        /// These static helpers are passed as method groups to LINQ. The port-name variants all
        /// return ApprovalStore.PortLabel, and the text variants return invariant-culture digits.
        /// </summary>
        private static int PassThroughPort(int port)
        {
            return port;
        }

        private static string FormatPort(int port)
        {
            return port.ToString(CultureInfo.InvariantCulture);
        }

        private static DateTime GetGrantExpiry(FilterRule grant)
        {
            return grant.ValidUntil;
        }

        /// <summary>
        /// Same test as IsAwaitingConfirm; RefreshView uses this one to collect the phones for the
        /// warning label.
        /// </summary>
        private static bool IsPendingConfirm(PeerKey phone)
        {
            return phone.NeedsConfirm;
        }

        private static string PhoneNameOf(PeerKey phone)
        {
            return phone.Address;
        }

        private static string CatalogPortName(int port)
        {
            return ApprovalStore.PortLabel(port);
        }

        private static string ClosedPortName(int port)
        {
            return ApprovalStore.PortLabel(port);
        }

        private static string OpenPortName(int port)
        {
            return ApprovalStore.PortLabel(port);
        }

        private static string SwitchOnPortName(int port)
        {
            return ApprovalStore.PortLabel(port);
        }

        private static string PortNumberText(int port)
        {
            return port.ToString(CultureInfo.InvariantCulture);
        }

        private static bool IsAwaitingConfirm(PeerKey phone)
        {
            return phone.NeedsConfirm;
        }

        /// <summary>
        /// Holds one refresh's grants and rules together with the panel references, so its instance
        /// methods can serve as Select, Any and All predicates.
        /// </summary>
        private sealed class PortRowContext
        {
            public MainForm.ApprovalControls Owner;

            public MainForm.ApprovalFormHolder Host;

            public MainForm.OwnerHolder Controller;

            public List<FirewallRuleSpec> Grants;

            public List<FirewallRule> Rules;

            public string PortLabelFor(int port)
            {
                // Produces "label: mode", where the mode comes from classifying the port against
                // the protocol in Controller.Text, the grants and the accepted-risk rules.
                return ApprovalStore.PortLabel(port) + ": " + ApprovalStore.DescribeMode(ApprovalStore.ClassifyPort(port, Controller.Text, Grants, Rules));
            }

            /// <summary>
            /// HasPortGrant and HasActiveGrant apply the same test: any grant with this port and
            /// exactly the current protocol text.
            /// </summary>
            public bool HasPortGrant(int port)
            {
                MainForm.ApprovalControls.PortRowContext.GrantMatchFilter filter = new MainForm.ApprovalControls.PortRowContext.GrantMatchFilter();
                filter.Parent = this;
                filter.Owner = Owner;
                filter.Host = Host;
                filter.Controller = Controller;
                filter.Port = port;
                return Grants.Any(filter.MatchesGrant);
            }

            public bool HasActiveGrant(int port)
            {
                MainForm.ApprovalControls.PortRowContext.GrantCheckFilter filter = new MainForm.ApprovalControls.PortRowContext.GrantCheckFilter();
                filter.Parent = this;
                filter.Owner = Owner;
                filter.Host = Host;
                filter.Controller = Controller;
                filter.Port = port;
                return Grants.Any(filter.MatchesGrant);
            }

            /// <summary>
            /// Reads the panel's DismissedPhones, which RefreshView extends each time it reports a
            /// newly registered phone.
            /// </summary>
            public bool NotDismissed(PeerKey phone)
            {
                return !Owner.DismissedPhones.Contains(phone.PeerName);
            }

            /// <summary>
            /// Captures one port for a grant test; MatchesGrant reads only Port and Controller.
            /// </summary>
            private sealed class GrantMatchFilter
            {
                public MainForm.ApprovalControls.PortRowContext Parent;

                public MainForm.ApprovalControls Owner;

                public MainForm.ApprovalFormHolder Host;

                public MainForm.OwnerHolder Controller;

                public int Port;

                public bool MatchesGrant(FirewallRuleSpec rule)
                {
                    // The protocol is compared with ==, an ordinal and case-sensitive string
                    // comparison, so it must match Controller.Text exactly.
                    return rule.Port == Port && rule.Protocol == Controller.Text;
                }
            }

            /// <summary>
            /// Mirrors GrantMatchFilter with an identical test; it backs HasActiveGrant.
            /// </summary>
            private sealed class GrantCheckFilter
            {
                public MainForm.ApprovalControls.PortRowContext Parent;

                public MainForm.ApprovalControls Owner;

                public MainForm.ApprovalFormHolder Host;

                public MainForm.OwnerHolder Controller;

                public int Port;

                public bool MatchesGrant(FirewallRuleSpec rule)
                {
                    return rule.Port == Port && rule.Protocol == Controller.Text;
                }
            }
        }

        /// <summary>
        /// IsActiveFor holds the same condition as the grant query in RefreshView: the grant names
        /// this phone and is valid at the current UTC time.
        /// </summary>
        private sealed class PhoneGrantFilter
        {
            public MainForm.ApprovalControls.PortRowContext Parent;

            public MainForm.ApprovalControls Owner;

            public MainForm.ApprovalFormHolder Host;

            public MainForm.OwnerHolder Controller;

            public PeerKey Phone;

            public bool IsActiveFor(FilterRule grant)
            {
                return grant.Name == Phone.PeerName && grant.IsValidAt(DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Carries the grant list for OnSwitchOffClick; HasGrantFor picks out which entered ports
        /// actually have device approval to switch off.
        /// </summary>
        private sealed class UnlockPortFilter
        {
            public MainForm.ApprovalControls Owner;

            public MainForm.ApprovalFormHolder Host;

            public MainForm.OwnerHolder Controller;

            public List<FirewallRuleSpec> Grants;

            public bool HasGrantFor(int port)
            {
                MainForm.ApprovalControls.UnlockPortFilter.UnlockPortGrantFilter filter = new MainForm.ApprovalControls.UnlockPortFilter.UnlockPortGrantFilter();
                filter.Parent = this;
                filter.Owner = Owner;
                filter.Host = Host;
                filter.Controller = Controller;
                filter.Port = port;
                // True as soon as one grant matches the port and protocol. An empty grant list
                // gives false for every port.
                return Grants.Any(filter.MatchesPort);
            }

            private sealed class UnlockPortGrantFilter
            {
                public MainForm.ApprovalControls.UnlockPortFilter Parent;

                public MainForm.ApprovalControls Owner;

                public MainForm.ApprovalFormHolder Host;

                public MainForm.OwnerHolder Controller;

                public int Port;

                public bool MatchesPort(FirewallRuleSpec rule)
                {
                    return rule.Port == Port && rule.Protocol == Controller.Text;
                }
            }
        }

        private sealed partial class EnrolmentWorker
        {
            public MainForm.ApprovalControls Owner;

            public MainForm.ApprovalFormHolder Host;

            public MainForm.OwnerHolder Controller;

            public List<FirewallRuleSpec> Grants;

            /// <summary>
            /// Set from the filter box on the UI thread before the thread starts, and read only by
            /// RunEnrol.
            /// </summary>
            public string PhoneName;

            /// <summary>
            /// A comma-separated list of invariant port numbers, such as "5914,3389". It is also
            /// stored as the enrolment window's Reason.
            /// </summary>
            public string PortsText;

            /// <summary>
            /// Hours comes from HoursBox and is stored as the enrolment window's Priority.
            /// </summary>
            public int Hours;

            public bool HasGrantForPort(int port)
            {
                MainForm.ApprovalControls.EnrolmentWorker.EnrolGrantFilter filter = new MainForm.ApprovalControls.EnrolmentWorker.EnrolGrantFilter();
                filter.Parent = this;
                filter.Owner = Owner;
                filter.Host = Host;
                filter.Controller = Controller;
                filter.Port = port;
                return Grants.Any(filter.MatchesPort);
            }

            /// <summary>
            /// The exact complement of HasGrantForPort; it selects the ports named in the switch-on
            /// prompt.
            /// </summary>
            public bool LacksGrant(int port)
            {
                MainForm.ApprovalControls.EnrolmentWorker.EnrolFreeFilter filter = new MainForm.ApprovalControls.EnrolmentWorker.EnrolFreeFilter();
                filter.Parent = this;
                filter.Owner = Owner;
                filter.Host = Host;
                filter.Controller = Controller;
                filter.Port = port;
                return !Grants.Any(filter.MatchesPort);
            }

            /// <summary>
            /// Runs off the UI thread. It asks the relayer for an enrolment, records the enrolment
            /// window locally, encodes the link as a QR matrix and hands everything to
            /// result.Refresh on the UI thread.
            /// </summary>
            public void RunEnrol()
            {
                EnrolmentResult result = new EnrolmentResult();
                result.Handlers = this;
                result.Panel = Owner;
                result.Holder = Host;
                result.Context = Controller;
                // The start time is taken before the relayer call, so the saved window covers the
                // whole request.
                DateTime utcNow = DateTime.UtcNow;
                result.Succeeded = RelayerClient.BeginEnrolment(PhoneName, PortsText, Hours, out string text, out result.Link, out result.ExpiresAt, out result.ErrorMessage);
                bool flag;
                if (result.Succeeded)
                {
                    TimeWindow window = new TimeWindow();
                    window.Start = utcNow;
                    // Falls back to 15 minutes from now when the relayer's expiry is not in the
                    // future. For example, a MinValue expiry gives a window ending 15 minutes
                    // after the save.
                    window.End = ((result.ExpiresAt > DateTime.UtcNow) ? result.ExpiresAt : DateTime.UtcNow.AddMinutes(15.0));
                    window.Reason = PortsText;
                    window.Priority = Hours;
                    flag = ApprovalStore.SaveEnrolment(window);
                }
                else
                {
                    // On relayer failure, nothing is saved, and flag stays true so the relayer's
                    // own error message is kept.
                    flag = true;
                }

                if (!flag)
                {
                    // A local save failure turns a successful relayer reply into a failure, so no
                    // QR code is shown for an enrolment that was not recorded.
                    result.Succeeded = false;
                    result.ErrorMessage = ApprovalStore.EnrolmentsPath + " is locked or not readable - the phone's key could not be prepared; please try again";
                }

                // The QR matrix is encoded only for a successful result; a failure leaves Matrix
                // null.
                result.Matrix = result.Succeeded ? QrCodec.Encode(result.Link) : null;
                try
                {
                    // BeginInvoke queues Refresh on the window's thread. It throws if the window
                    // handle is already gone, for example after the form closed, and that
                    // exception is swallowed.
                    Host.Window.BeginInvoke(new Action(result.Refresh));
                }
                catch
                {
                }
            }

            /// <summary>
            /// Captures the port for HasGrantForPort; only Port and Controller are read by
            /// MatchesPort.
            /// </summary>
            private sealed class EnrolGrantFilter
            {
                public MainForm.ApprovalControls.EnrolmentWorker Parent;

                public MainForm.ApprovalControls Owner;

                public MainForm.ApprovalFormHolder Host;

                public MainForm.OwnerHolder Controller;

                public int Port;

                public bool MatchesPort(FirewallRuleSpec rule)
                {
                    return rule.Port == Port && rule.Protocol == Controller.Text;
                }
            }

            /// <summary>
            /// Same match as EnrolGrantFilter; LacksGrant negates its Any result.
            /// </summary>
            private sealed class EnrolFreeFilter
            {
                public MainForm.ApprovalControls.EnrolmentWorker Parent;

                public MainForm.ApprovalControls Owner;

                public MainForm.ApprovalFormHolder Host;

                public MainForm.OwnerHolder Controller;

                public int Port;

                public bool MatchesPort(FirewallRuleSpec rule)
                {
                    // A grant counts only for this exact port and the current protocol string,
                    // compared ordinally.
                    return rule.Port == Port && rule.Protocol == Controller.Text;
                }
            }
        }
    }
}
