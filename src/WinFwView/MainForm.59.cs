/*
 * Holds the small helper classes that MainForm uses to carry state into event handlers, worker
 * threads and LINQ predicates. Each one has its fields filled in by the code that creates it, and
 * then one of its methods is handed out as a delegate. Slow work, such as a phone device action or
 * switching a privacy block group, runs off the UI thread. Its result comes back through
 * BeginInvoke on the owning window, and failures from a window that has already gone are
 * swallowed. Most settings handlers first call BlockIfViewerMode and put the control back when it
 * returns true. After a change they report it in the main status label.
 */
using App;
using App.Controls;
using Firewall;
using WebFilter;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        private sealed partial class ApprovalControls
        {
            private sealed partial class EnrolmentWorker
            {
                /// <summary>
                /// Carries the outcome of a device enrolment attempt back to the approval panel;
                /// Refresh is meant to run on the UI thread once the link, its expiry and the QR
                /// matrix have been produced or the attempt has failed.
                /// </summary>
                private sealed class EnrolmentResult
                {
                    public EnrolmentWorker Handlers;
                    public ApprovalControls Panel;
                    public ApprovalFormHolder Holder;
                    public OwnerHolder Context;
                    public string Link;
                    public string ErrorMessage;
                    public DateTime ExpiresAt;
                    public bool Succeeded;
                    public bool[,] Matrix;

                    public void Refresh()
                    {
                        // The dialog may have been closed while enrolment was running; touching
                        // its controls then would throw, so nothing is updated.
                        if (Holder.Window.IsDisposed)
                            return;
                        // The browse button is re-enabled on every path past this point, whether
                        // enrolment succeeded or not.
                        Panel.BrowseButton.Enabled = true;
                        // Two failure cases share the red hint: registration failed (ErrorMessage
                        // is shown, with a fixed wording for one known relayer reply), or it
                        // succeeded but no matrix was produced, which the text reports as a link
                        // too long for a QR code.
                        if (!Succeeded || Matrix == null)
                        {
                            Panel.HintLabel.ForeColor = Color.FromArgb(180, 0, 0);
                            Panel.HintLabel.Text = ((!Succeeded) ? ((ErrorMessage == "the relayer does not support device approval yet") ? ("The Quametix relayer does not support device approval yet (an older relayer). The port stays closed to the internet; LAN / VPN keep working.") : ("Could not register: " + ErrorMessage)) : "The link is too long for a QR code.");
                            return;
                        }
                        // The previous QR bitmap is detached from the picture box before it is
                        // disposed, so the control never paints a disposed image.
                        if (Panel.QrPictureBox.Image != null)
                        {
                            Image val = Panel.QrPictureBox.Image;
                            Panel.QrPictureBox.Image = null;
                            val.Dispose();
                        }
                        // Renders the boolean module matrix at 6 pixels per module, so for example
                        // a 25x25 matrix gives an image of about 150x150 pixels before any border
                        // QrCodec adds.
                        Panel.QrPictureBox.Image = QrCodec.Render(Matrix, 6);
                        Panel.LinkBox.Text = Link;
                        Panel.CopyButton.Enabled = true;
                        // A missing or already past expiry is replaced by 15 minutes from now. For
                        // example, if ExpiresAt is the default DateTime, it is not later than
                        // UtcNow, so the window becomes now plus 15 minutes.
                        Panel.EnrolExpiry = ((ExpiresAt > DateTime.UtcNow) ? ExpiresAt : DateTime.UtcNow.AddMinutes(15.0));
                        // Snapshots the names of the devices already stored at this moment,
                        // matched by PeerName, so the panel can tell them apart from a phone that
                        // registers after the code is shown.
                        Panel.DismissedPhones = new HashSet<string>(ApprovalStore.LoadDevices().Select(AddressText));
                        Panel.HintLabel.ForeColor = SystemColors.ControlText;
                        Panel.HintLabel.Text = "Waiting for the phone... The code works once. Keep this window open - Quametix shows the phone here as soon as it is registered.";
                        // Records the enrolment expiry as the unlock time; ApplyRuleTask passes
                        // null here instead after a successful device action.
                        RecordUnlockTime(Panel.EnrolExpiry);
                    }

                    private static string AddressText(PeerKey peer)
                    {
                        return peer.PeerName;
                    }
                }
            }

            /// <summary>
            /// Sends one device action for a phone and reports the result. Run blocks on the
            /// relayer call and then marshals the UI update to the host window, so it is meant to
            /// run on a worker thread.
            /// </summary>
            private sealed class ApplyRuleTask
            {
                public ApprovalControls Panel;
                public ApprovalFormHolder Host;
                public OwnerHolder Context;
                public PeerKey Address;
                public string RuleName;
                public string PhoneName;
                public string Extra;

                public void Run()
                {
                    string error;
                    // A null Extra is sent as an empty string; error receives the relayer's
                    // message when the call fails.
                    bool succeeded = RelayerClient.SendDeviceAction(RuleName, PhoneName, Extra ?? "", out error);
                    if (succeeded)
                        RecordUnlockTime(null);
                    try
                    {
                        // BeginInvoke queues the UI work on the window's thread; if the window has
                        // been disposed the call throws, and the empty catch then drops the result
                        // silently.
                        Host.Window.BeginInvoke((Action)(() =>
                        {
                            // Restores the cursor on both outcomes.
                            Context.Owner.Cursor = Cursors.Default;
                            if (!succeeded)
                            {
                                // The one known relayer reply gets a fixed wording; any other
                                // error is prefixed with "Not done: ".
                                MessageDialogs.Show(Host.Window, (error == "the relayer does not support device approval yet") ? "The Quametix relayer does not support device approval yet." : ("Not done: " + error), Host.Window.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            }
                            else
                            {
                                Context.Owner.statusLabel.Text = "phone " + PhoneName + ": " + Address.Address + " - the protection service applies it within seconds";
                            }
                        }));
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Bundles the alert, the owning form and a name for a watched-port dialog, so that
        /// PortDialogState's button handlers can reach them.
        /// </summary>
        private sealed class PortDialogContext
        {
            public string Name13;

            public MainForm Owner;

            public WatchService.AlertEntry Rule2;
        }

        private sealed class PortDialogState
        {
            public PortDialogContext Context;

            public Form Dialog;

            /// <summary>
            /// Closes the dialog only when ConfirmOwnership returns true; otherwise the dialog
            /// stays open so the user can choose again.
            /// </summary>
            public void OnAllow(object sender, EventArgs e)
            {
                if (Context.Owner.ConfirmOwnership(Dialog, Context.Rule2.Ip, Context.Name13))
                {
                    Dialog.Close();
                }
            }

            /// <summary>
            /// Passes the alert's address, port and text with a fixed "TCP" protocol, and closes
            /// the dialog only when BanSession reports success.
            /// </summary>
            public void OnAllowTcp(object sender, EventArgs e)
            {
                if (Context.Owner.BanSession(Dialog, Context.Rule2.Ip, Context.Rule2.Port, "TCP", Context.Rule2.Text))
                {
                    Dialog.Close();
                }
            }
        }

        /// <summary>
        /// Holds two tick thresholds used as LINQ predicates over watch-service entries.
        /// CutoffTicks filters alerts, MinTicks filters unlock entries.
        /// </summary>
        private sealed class RecentRuleFilter
        {
            public long CutoffTicks;

            public long MinTicks;

            public MainForm Owner;

            public bool IsRecent(WatchService.AlertEntry obj)
            {
                // Strictly later than the cutoff: an alert stamped exactly at CutoffTicks is
                // excluded.
                return obj.Time.Ticks > CutoffTicks;
            }

            public bool IsActive(WatchService.UnlockEntry item)
            {
                // Only entries newer than MinTicks whose Kind is exactly one of "unlock",
                // "blocked" or "upgrade" (case-sensitive) pass; any other kind is ignored however
                // recent it is.
                return item.Time.Ticks > MinTicks && (item.Kind == "unlock" || item.Kind == "blocked" || item.Kind == "upgrade");
            }
        }

        private sealed class AlertContext
        {
            public RecentRuleFilter Filter;

            public WatchService.AlertEntry Rule3;

            public void Execute()
            {
                // Wraps the alert so the dialog can be opened later through a parameterless
                // delegate.
                Filter.Owner.ShowWatchedPortDialog(Rule3);
            }
        }

        private sealed class ContextMenuHandlers
        {
            public ToolStripItem MenuItem;

            public ToolStripItem StatusItem;

            public MainForm Owner;

            /// <summary>
            /// Runs as the connection list's context menu opens; with no selected connection the
            /// menu is cancelled and does not appear at all.
            /// </summary>
            public void OnOpening(object sender, System.ComponentModel.CancelEventArgs e)
            {
                ConnectionSession session = Owner.GetSelectedConnection();
                if (session == null)
                {
                    e.Cancel = true;
                    return;
                }

                // The status item is usable only when the session's state is exactly "unknown".
                StatusItem.Enabled = session.State == "unknown";
                // The other item is disabled once banStore reports the selected process name as
                // banned, so the same entry is not banned twice from the menu.
                MenuItem.Enabled = !Owner.banStore.IsBanned(session.ProcessName);
            }
        }

        private sealed class AcceptRequest
        {
            public int EntryId;

            public string Category;

            public bool MatchesEntry(FirewallRule obj)
            {
                // Both the HitCount/EntryId comparison and the ordinal Protocol/Category string
                // comparison must hold for a rule to match.
                return obj.HitCount == EntryId && obj.Protocol == Category;
            }
        }

        /// <summary>
        /// Predicates over alerts and rules measured against a fixed Now, so every item in one pass
        /// is judged against the same moment.
        /// </summary>
        private sealed class BlockedAddressChecker
        {
            public System.Collections.Generic.List<FirewallRuleSpec> Records;

            public DateTime Now;

            public bool IsWithinDay(WatchService.AlertEntry obj)
            {
                // Inclusive 24-hour window: with Now at 12:00, an alert from 12:00 the day before
                // gives exactly 24.0 hours and still counts.
                return (Now - obj.Time).TotalHours <= 24.0;
            }

            public bool IsRecentAttempt(WatchService.AlertEntry obj)
            {
                // Same 24-hour window, further limited to alerts with Severity of 3 or more.
                return (Now - obj.Time).TotalHours <= 24.0 && obj.Severity >= 3;
            }

            public bool IsNew(FirewallRule item)
            {
                // A rule is new when no record has the same Port (compared with the rule's
                // HitCount) and Protocol; with an empty Records list every rule is new.
                return !Records.Any(t => t.Port == item.HitCount && t.Protocol == item.Protocol);
            }
        }

        private sealed class ConnectionContext
        {
            public ConnectionSession Profile;

            public bool MatchesProfile(WatchService.AlertEntry incident)
            {
                // An alert matches when its Session equals the profile's Path, or when its Ip
                // equals ProcessName and its Port equals PacketsIn together.
                return incident.Session == Profile.Path || (incident.Ip == Profile.ProcessName && incident.Port == Profile.PacketsIn);
            }
        }

        private sealed class AcceptedRiskItem
        {
            public FirewallRule Entry;

            public bool MatchesEntryId(FirewallRuleSpec t)
            {
                // Matches on the port alone, so specs for different protocols on the same port all
                // match.
                return t.Port == Entry.HitCount;
            }
        }

        private sealed class PrivacyMenuState
        {
            public ToolStripMenuItem MenuItem;

            public MainForm Owner;

            /// <summary>
            /// Handles the privacy menu item's check change. In viewer mode the check is put back
            /// to the stored BanStatistics.Enabled value instead of changing the setting.
            /// </summary>
            public void OnToggle(object sender, EventArgs e)
            {
                if (Owner.BlockIfViewerMode())
                {
                    MenuItem.Checked = BanStatistics.Enabled;
                    return;
                }

                BanStatistics.Enabled = MenuItem.Checked;
                Owner.statusLabel.Text = "anonymous attack statistics " + (MenuItem.Checked ? "on" : "off");
            }

            /// <summary>
            /// Re-reads the stored setting into the menu item, for example before the menu is
            /// shown, so it reflects changes made elsewhere.
            /// </summary>
            public void SyncChecked(object sender, EventArgs e)
            {
                MenuItem.Checked = BanStatistics.Enabled;
            }
        }

        private sealed class PrivacyDialogState
        {
            public Form Window;
        }

        private sealed class RuleCheckState
        {
            public string Name14;
        }

        /// <summary>
        /// Drives one telemetry block group row in the privacy dialog: a checkbox, a status label
        /// and a callback. The shared holders give access to the dialog window and an optional
        /// warning text.
        /// </summary>
        private sealed class PrivacyToggleHandler
        {
            public RuleCheckState NameHolder;

            public PrivacyDialogState FormHolder;

            public TelemetryEndpoints.EndpointGroup Rule4;

            public CheckBox Toggle;

            public Label StatusLabel;

            public Action OnChanged;

            public MainForm Owner;

            /// <summary>
            /// Builds the status line from the stored group state and the live firewall rule: empty
            /// when the group is off, a warning when it is on but its rule is missing, otherwise
            /// counts of blocked and skipped addresses.
            /// </summary>
            public void UpdateStatus()
            {
                if (!TelemetryBlocker.IsGroupOn(Rule4))
                {
                    StatusLabel.Text = "";
                    return;
                }

                string text = TelemetryBlocker.GroupRuleName(Rule4);
                FwRule fwRule = FirewallHelper.FindRule(text);
                if (fwRule == null)
                {
                    StatusLabel.ForeColor = DialogFrame.AccentColor;
                    StatusLabel.Text = "On, but its rule is missing - switch it off and on again.";
                    return;
                }

                int num = (fwRule.RemoteIp ?? "").Split(',').Count(IsValidAddress);
                Dictionary<string, string> value;
                // Skipped addresses are kept per rule name; a group with no entry counts 0 and
                // leaves value null.
                int num2 = (TelemetryBlocker.ReadSkipped().TryGetValue(text, out value) ? value.Count : 0);
                StatusLabel.ForeColor = Color.FromArgb(0, 110, 50);
                StatusLabel.Text = "On - " + num + " address(es) blocked" + ((num2 > 0) ? (", " + num2 + " left open because they are shared with something important") : "");
                // The tooltip lists at most the first 15 skipped addresses as "address - reason"
                // lines, and is cleared when none were skipped.
                ToolTips.SetToolTip(StatusLabel, (num2 == 0) ? "" : string.Join("\n", value.Take(15).Select(FormatEntry).ToArray()));
            }

            /// <summary>
            /// Reacts to the checkbox: the new check state is taken as the requested state before
            /// any revert, so it survives the reverts below.
            /// </summary>
            public void OnToggleChanged(object sender, EventArgs e)
            {
                PrivacyToggleWorker worker = new PrivacyToggleWorker();
                worker.Owner = this;
                worker.NameHolder = NameHolder;
                worker.FormHolder = FormHolder;
                worker.Enable = Toggle.Checked;
                // In viewer mode the checkbox is flipped back and nothing else happens.
                if (Owner.BlockIfViewerMode())
                {
                    Toggle.Checked = !worker.Enable;
                }
                else if (worker.Enable && NameHolder.Name14 != null && MessageDialogs.Show(FormHolder.Window, NameHolder.Name14 + "\n\nSwitch '" + Rule4.Title + "' on anyway?", FormHolder.Window.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                {
                    // When switching on while a warning text is set, anything other than Yes in
                    // the confirmation unchecks the box and aborts.
                    Toggle.Checked = false;
                }
                else
                {
                    // The checkbox stays disabled until the worker's completion runs, so a second
                    // toggle cannot start overlapping work.
                    Toggle.Enabled = false;
                    StatusLabel.ForeColor = Color.DimGray;
                    StatusLabel.Text = worker.Enable ? "Looking up the addresses..." : "Removing the rule...";
                    FormHolder.Window.Cursor = Cursors.WaitCursor;
                    // A background thread is used so the address lookup does not freeze the
                    // dialog; IsBackground keeps it from holding the process open on exit.
                    Thread thread = new Thread(worker.Execute);
                    thread.IsBackground = true;
                    thread.Start();
                }
            }

            private static bool IsValidAddress(string txt)
            {
                return txt.Trim().Length > 0 && !txt.StartsWith("192.0.2.1");
            }

            private static string FormatEntry(KeyValuePair<string, string> kv)
            {
                return kv.Key + " - " + kv.Value;
            }

            private sealed class PrivacyToggleWorker
            {
                public PrivacyToggleHandler Owner;

                public RuleCheckState NameHolder;

                public PrivacyDialogState FormHolder;

                public bool Enable;

                /// <summary>
                /// Runs on the background thread. The switch's result (null on success, otherwise a
                /// message) and any exception's message both end up in completion.Error.
                /// </summary>
                public void Execute()
                {
                    PrivacyToggleCompletion completion = new PrivacyToggleCompletion();
                    completion.Worker = this;
                    completion.Handler = Owner;
                    completion.NameHolder = NameHolder;
                    completion.FormHolder = FormHolder;
                    try
                    {
                        // SwitchOn also receives SettingsStore.RecordSettingChange as a callback;
                        // SwitchOff takes only the group.
                        completion.Error = (Enable ? TelemetryBlocker.SwitchOn(Owner.Rule4, SettingsStore.RecordSettingChange) : TelemetryBlocker.SwitchOff(Owner.Rule4));
                    }
                    catch (Exception ex)
                    {
                        completion.Error = ex.Message;
                    }

                    try
                    {
                        Form obj = FormHolder.Window;
                        // Completion must touch controls, so it is queued on the dialog's thread;
                        // if the dialog is already closed BeginInvoke throws and the result is
                        // dropped.
                        obj.BeginInvoke(new Action(completion.Complete));
                    }
                    catch
                    {
                    }
                }

                private sealed class PrivacyToggleCompletion
                {
                    public PrivacyToggleWorker Worker;

                    public PrivacyToggleHandler Handler;

                    public RuleCheckState NameHolder;

                    public PrivacyDialogState FormHolder;

                    public string Error;

                    /// <summary>
                    /// Runs on the UI thread and always re-enables the checkbox and resets the
                    /// cursor before looking at the outcome.
                    /// </summary>
                    public void Complete()
                    {
                        Handler.Toggle.Enabled = true;
                        FormHolder.Window.Cursor = Cursors.Default;
                        if (Error != null)
                        {
                            // On failure the checkbox is set from the group's stored state rather
                            // than the requested one, so it shows what is actually in effect.
                            Handler.Toggle.Checked = TelemetryBlocker.IsGroupOn(Handler.Rule4);
                            Handler.StatusLabel.ForeColor = DialogFrame.AccentColor;
                            Handler.StatusLabel.Text = Error;
                            return;
                        }

                        // On success the row's own refresh callback runs first, then the main
                        // status text and the rule list reload.
                        Handler.OnChanged.Invoke();
                        Handler.Owner.statusLabel.Text = "privacy: " + Handler.Rule4.Title + (Worker.Enable ? " blocked" : " no longer blocked");
                        Handler.Owner.ReloadRules2();
                    }
                }
            }
        }

        private sealed class DnsFormHolder
        {
            public Form Window;
        }

        /// <summary>
        /// Drives the private DNS section: UpdateView derives IsOn and the explanation, and
        /// OnToggleClick applies the opposite of IsOn.
        /// </summary>
        private sealed class DnsToggleHandler
        {
            public DnsFormHolder FormHolder;

            public Label StatusLabel;

            public Button ToggleButton;

            public bool IsOn;

            public Action OnChanged;

            public MainForm Owner;

            public void UpdateView()
            {
                // IsOn means at least one adapter has saved pre-change DNS state; it is recomputed
                // on every call.
                IsOn = SafeDnsSwitcher.LoadSavedState().Count > 0;
                ToggleButton.Visible = true;
                if (IsOn)
                {
                    // The status names the first two entries of SafeIPv4Servers, so that list must
                    // hold at least two addresses.
                    StatusLabel.Text = "Private DNS is ON (Cloudflare " + SafeDnsSwitcher.SafeIPv4Servers[0] + " / " + SafeDnsSwitcher.SafeIPv4Servers[1] + ") for: " + string.Join(", ", SafeDnsSwitcher.ListSavedAdapterStatus().ToArray()) + ".\n\nYour provider no longer sees which websites you look up; Cloudflare deletes its logs within 24 hours and blocks known malware and phishing sites. Switching off puts the automatic DNS from your router back.";
                    ToggleButton.Text = "Switch off";
                    return;
                }

                ToggleButton.Text = "Switch on";
                // When Negate returns false for this machine's server or domain status, the
                // explanation text is shown and the button is hidden.
                if (!SafeDnsSwitcher.Negate(IsServerOperatingSystem(), IsDomainJoined()))
                {
                    StatusLabel.Text = "Private DNS is meant for home PCs. This " + (IsServerOperatingSystem() ? "Server" : "PC in a company domain") + " needs its own DNS (the domain or company DNS), so Quametix does not change it.";
                    ToggleButton.Visible = false;
                    return;
                }

                List<SafeDnsSwitcher.AdapterState> list = SafeDnsSwitcher.GetCandidateAdapters();
                // With no candidate adapter the button is hidden as well, so nothing can be
                // switched on.
                if (list.Count == 0)
                {
                    StatusLabel.Text = "No adapter where Quametix can switch safely: DNS was set by hand, comes from another device on your network (a company DNS, a Pi-hole), or the adapter is a VPN / virtual one. Nothing to do.";
                    ToggleButton.Visible = false;
                    return;
                }

                StatusLabel.Text = "Switch on: Quametix sets Cloudflare's private DNS " + SafeDnsSwitcher.SafeIPv4Servers[0] + " / " + SafeDnsSwitcher.SafeIPv4Servers[1] + " on " + string.Join(", ", list.Select(GetAdapterName).ToArray()) + ". It deletes its logs within 24 hours and blocks known malware and phishing sites. Undo any time here.";
                // An extra paragraph about the domain is appended only when DomainName is
                // non-empty.
                if (SafeDnsSwitcher.DomainName.Length > 0)
                {
                    Label label = StatusLabel;
                    label.Text = label.Text + "\n\nThis PC is in the company domain " + SafeDnsSwitcher.DomainName + ": names in it keep going to the company DNS (Quametix sets a Windows DNS rule for that, and removes it with Undo) - logon, shares and policies keep working, also over the VPN. Switch on while connected to the office or the VPN.";
                }
            }

            public void OnToggleClick(object sender, EventArgs e)
            {
                // In viewer mode the click does nothing at all.
                if (!Owner.BlockIfViewerMode())
                {
                    FormHolder.Window.Cursor = Cursors.WaitCursor;
                    try
                    {
                        // IsOn decides the direction; a non-null return is an error message and is
                        // shown to the user.
                        string text = (IsOn ? SafeDnsSwitcher.Disable() : SafeDnsSwitcher.Enable());
                        if (text != null)
                        {
                            MessageDialogs.Show(FormHolder.Window, "Private DNS: " + text, FormHolder.Window.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        }
                    }
                    finally
                    {
                        // The cursor is restored in finally, so an exception from Enable or
                        // Disable still leaves a normal cursor.
                        FormHolder.Window.Cursor = Cursors.Default;
                    }

                    // OnChanged runs even after a reported error, so the view is refreshed with
                    // whatever state now exists.
                    OnChanged();
                    Owner.statusLabel.Text = "private DNS " + (IsOn ? "on" : "off");
                }
            }

            private static string GetAdapterName(SafeDnsSwitcher.AdapterState adapter)
            {
                return adapter.AdapterName;
            }
        }

        private sealed class ProfileFormHolder
        {
            public Form Window;
        }

        /// <summary>
        /// Selects network interfaces that are up and whose Id is a key in Adapters.
        /// </summary>
        private sealed class AdapterFilter
        {
            public ProfileFormHolder FormHolder;

            public Dictionary<string, string> Adapters;

            public bool IsActiveAdapter(System.Net.NetworkInformation.NetworkInterface adapter)
            {
                return adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && Adapters.ContainsKey(adapter.Id);
            }
        }

        private sealed class AdapterRow
        {
            public AdapterFilter Filter;

            public ProfileFormHolder FormHolder;

            public string InterfaceName;

            public string ProfileName;

            public CheckBox Toggle;

            public MainForm Owner;

            /// <summary>
            /// Handles one adapter row's "Public and locked" checkbox: checking sets the Windows
            /// network category to Public and then locks it, unchecking only removes the lock.
            /// </summary>
            public void OnToggle(object sender, EventArgs e)
            {
                bool flag = Toggle.Checked;
                if (Owner.BlockIfViewerMode())
                {
                    Toggle.Checked = !flag;
                    return;
                }

                if (flag)
                {
                    // Results 0 and 1 are both accepted as success. Any other value unchecks the
                    // box and is shown as eight hex digits, for example 5 gives "0x00000005".
                    int num = NetworkInfo.SetNetworkCategory(InterfaceName, "Public");
                    if (num != 0 && num != 1)
                    {
                        Toggle.Checked = false;
                        MessageDialogs.Show(FormHolder.Window, $"Windows did not allow switching {ProfileName} to Public (0x" + num.ToString("X8") + ").", FormHolder.Window.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }

                    // The lock is recorded only after the category change succeeded, then the
                    // cached network info is invalidated so the new profile is read again.
                    ProfileLockGuard.SetLockedProfile(InterfaceName, "Public", ProfileName);
                    NetworkInfo.InvalidateCache();
                    var serviceControllerStatus = PipeClient.GetServiceStatus();
                    // The user is told that the lock waits for the service when its status is
                    // anything other than Running, including when no status could be read.
                    if ((serviceControllerStatus != System.ServiceProcess.ServiceControllerStatus.Running) || !serviceControllerStatus.HasValue)
                        MessageDialogs.Show(FormHolder.Window, ProfileName + " is Public now. The lock is kept by the Quametix Protection service, which is not running - it takes effect as soon as it runs (File > Protection service).", FormHolder.Window.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                {
                    // Unchecking clears the lock by passing null as the profile, but does not
                    // change the current category back.
                    ProfileLockGuard.SetLockedProfile(InterfaceName, null, ProfileName);
                }

                Owner.statusLabel.Text = ProfileName + (flag ? " set to Public and locked" : " profile lock removed");
            }
        }

        private sealed class ConnectionLogView
        {
            public RadioButton TodayOption;

            public RadioButton WeekOption;

            public RadioButton MonthOption;

            public Label SummaryLabel;

            public ListView List;

            public Action OnChanged;

            /// <summary>
            /// Reloads the sent-calls list for the chosen period: today, otherwise the last 7 days
            /// when the week option is checked, or 30 days.
            /// </summary>
            public void Refresh()
            {
                System.Collections.Generic.List<SentLog.SentEntry> list = (TodayOption.Checked ? SentLog.ReadTodayEntries() : SentLog.ReadEntries((WeekOption.Checked ? 7 : 30)));
                // BeginUpdate and EndUpdate wrap the clear and refill so the list repaints once
                // instead of per item.
                List.BeginUpdate();
                List.Items.Clear();
                List.Groups.Clear();
                // Groups entries by Kind and orders the groups by their summed Count, highest
                // first; the group header shows that total, e.g. "dns  -  12x".
                foreach (IGrouping<string, SentLog.SentEntry> item in from x in list
                                                                     group x by x.Kind into g
                                                                     orderby g.Sum(e => e.Count) descending
                                                                     select g)
                {
                    ListViewGroup val = new ListViewGroup(item.Key + "  -  " + item.Sum(e => e.Count) + "x");
                    List.Groups.Add(val);
                    // Each group shows at most its 300 newest entries, while the header and
                    // summary still count every entry.
                    foreach (SentLog.SentEntry item2 in item.OrderByDescending(e => e.Time).Take(300))
                    {
                        ListViewItem val2 = new ListViewItem(new string[5]
                        {
                            DateTimeConvert.ToLocal(item2.Time).ToString("yyyy-MM-dd HH:mm"),
                            item2.Host,
                            item2.Detail + (item2.Answered ? "" : "  (no answer)"),
                            item2.Count.ToString(),
                            item2.Source
                        }, val);
                        val2.ToolTipText = item2.Detail;
                        ListViewItem val3 = val2;
                        List.Items.Add(val3);
                    }
                }

                List.EndUpdate();
                // Hosts are counted case-insensitively: entries for "Host1" with Count 2 and
                // "HOST1" with Count 3 give "5 call(s) to 1 place(s)".
                SummaryLabel.Text = ((list.Count == 0) ? "Nothing sent in this period." : (list.Sum(e => e.Count) + " call(s) to " + list.Select(e => e.Host).Distinct(StringComparer.OrdinalIgnoreCase).Count() + " place(s), " + list.Select(e => e.Kind).Distinct().Count() + " purpose(s)"));
            }

            /// <summary>
            /// CheckedChanged fires on both the radio button being cleared and the one being set;
            /// reacting only to the checked one refreshes once per switch.
            /// </summary>
            public void OnTodayChanged(object sender, EventArgs e)
            {
                if (TodayOption.Checked)
                {
                    OnChanged();
                }
            }

            public void OnWeekChanged(object sender, EventArgs e)
            {
                if (WeekOption.Checked)
                {
                    OnChanged();
                }
            }

            public void OnMonthChanged(object sender, EventArgs e)
            {
                if (MonthOption.Checked)
                {
                    OnChanged();
                }
            }
        }

        private sealed class HistoryDialogHost
        {
            public Form Window;
        }

        /// <summary>
        /// Builds and drives the security history dialog: AddRow stacks label pairs downward, and
        /// OnMonthsChanged applies the retention choice.
        /// </summary>
        private sealed class HistoryRetentionHandler
        {
            public HistoryDialogHost FormHolder;

            public string LogPath;

            public int NextTop;

            public ComboBox MonthsBox;

            public int[] MonthValues;

            public bool IsUpdating;

            public MainForm Owner;

            /// <summary>
            /// Each call adds a bold caption at x 14 and a value at x 210 on the current row, then
            /// moves NextTop down 38 pixels; starting at 20, rows land at 20, 58, 96.
            /// </summary>
            public void AddRow(string label, string text)
            {
                System.Windows.Forms.Control.ControlCollection controls = FormHolder.Window.Controls;
                Label label2 = new Label();
                label2.Left = 14;
                label2.Top = NextTop;
                label2.Width = 190;
                label2.Height = 34;
                label2.Text = label;
                label2.Font = new Font(Owner.Font, FontStyle.Bold);
                controls.Add(label2);
                System.Windows.Forms.Control.ControlCollection controls2 = FormHolder.Window.Controls;
                Label label3 = new Label();
                label3.Left = 210;
                label3.Top = NextTop;
                label3.Width = 410;
                label3.Height = 34;
                label3.Text = text;
                // UseMnemonic is off so an ampersand in the value text is shown as is, not taken
                // as an access key.
                label3.UseMnemonic = false;
                controls2.Add(label3);
                NextTop += 38;
            }

            public void OnMonthsChanged(object sender, EventArgs e)
            {
                // Resetting SelectedIndex below fires this handler again; IsUpdating makes those
                // nested calls return at once.
                if (IsUpdating)
                {
                    return;
                }

                // MonthValues must line up with the combo box items, since the selected index
                // picks the month count.
                int num = MonthValues[MonthsBox.SelectedIndex];
                int historyMonths = HistoryStore.HistoryMonths;
                if (num == historyMonths)
                {
                    return;
                }

                IsUpdating = true;
                try
                {
                    if (Owner.BlockIfViewerMode())
                    {
                        // Array.IndexOf gives -1 when the current setting is not in the list, and
                        // Math.Max turns that into the first item.
                        MonthsBox.SelectedIndex = Math.Max(0, Array.IndexOf(MonthValues, historyMonths));
                        return;
                    }

                    // Only shortening the period asks for confirmation, with No as default button;
                    // lengthening is applied directly.
                    if (num < historyMonths && MessageDialogs.Show(FormHolder.Window, "Keep the security history for " + MonthsBox.Text + " only?\n\nEntries older than that are DELETED within the hour and cannot be brought back (they are evidence of attacks; incident records and saved reports are not touched).", FormHolder.Window.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    {
                        MonthsBox.SelectedIndex = Math.Max(0, Array.IndexOf(MonthValues, historyMonths));
                        return;
                    }

                    HistoryStore.HistoryMonths = num;
                    Owner.statusLabel.Text = "security history kept " + MonthsBox.Text;
                }
                finally
                {
                    IsUpdating = false;
                }
            }

            public void OnOpenLog(object sender, EventArgs e)
            {
                try
                {
                    // The path is quoted so a folder with spaces reaches explorer as one argument;
                    // a failure is reported in the status label.
                    Process.Start("explorer.exe", "\"" + LogPath + "\"");
                }
                catch (Exception ex)
                {
                    Owner.statusLabel.Text = ex.Message;
                }
            }
        }

        private sealed class ReportLogger
        {
            public System.Text.StringBuilder Builder;

            public int FailureCount;

            /// <summary>
            /// Appends one PASS or FAIL line per check and counts the failures, so callers can read
            /// FailureCount after all checks have been recorded.
            /// </summary>
            public void Record(bool ok, string name)
            {
                Builder.AppendLine((ok ? "PASS  " : "FAIL  ") + name);
                if (!ok)
                {
                    FailureCount++;
                }
            }
        }
    }
}
