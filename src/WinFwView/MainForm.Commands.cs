/*
 * Provides the main window's command handlers. A modal dialog edits the failed-login ban settings
 * and writes back only the values that changed. The firewall-change and port-scan callbacks append
 * to shared, size-capped lists under locks and post their UI work through BeginInvoke. The
 * detection rows are filtered from PendingRows, and the IsDescriptionDirty flag makes
 * UpdateSummary redraw the summary only once per change. Further commands run whois lookups on a
 * background thread, add bans, and open rule dialogs for the selected log event; FindBestRule
 * scores the candidate rules to pick the one to edit.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Firewall;
using App.Controls;
using App;
namespace WinFwView
{
    partial class MainForm
    {
        /* Failed-login protection settings. */
        void ShowLoginProtectionDialog()
        {
            // The dialog is built entirely in code. The finally block disposes it on every exit
            // path, including the early return after ShowDialog.
            Form dialog = new Form() { Text = "Failed-login protection", ClientSize = new System.Drawing.Size(470, 380),
                              StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                              MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
            try
            {
                // The frame is created before the controls are added. At the end it receives the
                // buttons and lays them out.
                DialogFrame frame = DialogFrame.Create(dialog, "key", dialog.Text, "Bans internet addresses that fail to log in too often.");

                dialog.Controls.Add(new Label { Left = 14, Top = 12, Width = 442, Height = 64, Text = "Quametix watches Windows for failed logins - RDP, Windows/OWA logons, the VPN (Routing and Remote Access / NPS), SQL Server, MySQL, PostgreSQL, Exchange SMTP, SSH, VNC and hMailServer - and bans an internet address that fails too often. Whitelisted addresses are never banned; for your own network (LAN) see below." });
                // Every control starts from the stored ProtectionSettings value, so Cancel leaves
                // the settings exactly as they were.
                CheckBox enableBox = new CheckBox
                {
                    Left = 16, Top = 84, Width = 420, Text = "Ban an address after too many failed logins",
                    Checked = ProtectionSettings.LoginBan
                };
                dialog.Controls.Add(enableBox);

                dialog.Controls.Add(new Label { Left = 34, Top = 118, Width = 70, Text = "Ban after" });
                // Minimum and Maximum are set in the initializer before Value, so a stored count
                // from 1 to 100 fits. A stored count outside that range makes the Value setter
                // throw ArgumentOutOfRangeException.
                NumericUpDown failuresBox = new NumericUpDown { Left = 108, Top = 115, Width = 55, Minimum = 1, Maximum = 100,
                                                         Value = ProtectionSettings.LoginFailures };
                dialog.Controls.Add(failuresBox);
                Label oneFailureWarning = new Label
                {
                    Left = 34, Top = 182, Width = 420, Height = 20, ForeColor = System.Drawing.Color.FromArgb(190, 90, 0),
                    Text = "1 = banned on the FIRST wrong password - also your own typo when logging in from the internet."
                };
                dialog.Controls.Add(oneFailureWarning);
                // The warning is shown only when the count is exactly 1. Values of 2 or more hide
                // it again.
                failuresBox.ValueChanged += (_, __) => oneFailureWarning.Visible = failuresBox.Value == 1;
                // The handler is attached after Value was already set, so it never saw the
                // starting value; this line sets the initial visibility by hand.
                oneFailureWarning.Visible = failuresBox.Value == 1;
                dialog.Controls.Add(new Label { Left = 168, Top = 118, Width = 90, Text = "failures within" });
                // Allows 1 to 168 hours, which is 7 × 24, one week. The stored LoginWindowHours
                // must lie in that range for the same reason as the failure count.
                NumericUpDown hoursBox = new NumericUpDown { Left = 262, Top = 115, Width = 55, Minimum = 1, Maximum = 168,
                                                         Value = ProtectionSettings.LoginWindowHours };
                dialog.Controls.Add(hoursBox);
                dialog.Controls.Add(new Label { Left = 322, Top = 118, Width = 60, Text = "hours" });
                dialog.Controls.Add(new Label { Left = 34, Top = 148, Width = 420, Height = 36, ForeColor = System.Drawing.Color.DimGray,
                                              Text = "The ban length is the one set for port scanners (Inbound > Port-scan detection); repeat offenders get longer bans." });
                CheckBox ipsecBox = new CheckBox
                {
                    Left = 16, Top = 210, Width = 440, Text = "Also count failed VPN key exchanges (IPsec / L2TP)",
                    Checked = ProtectionSettings.LoginIpsec
                };
                // The tooltip holds the longer explanation, keeping the checkbox text to one line.
                ToolTips.SetToolTip(ipsecBox, "Bans addresses that keep failing the IPsec key exchange (wrong pre-shared key / certificate, or VPN scanners).\nPut your own FIXED addresses (offices, servers, partners) on the whitelist first -\na misconfigured own VPN link would otherwise be banned.");
                dialog.Controls.Add(ipsecBox);
                // The 5-names and 20-failures limits in these two labels are fixed texts. Nothing
                // in this method reads or sets them.
                CheckBox lanGuessBox = new CheckBox { Left = 16, Top = 240, Width = 440,
                                               Text = "Ban a LAN computer that tries 5+ different user names within 1 hour (1 day)",
                                               Checked = ProtectionSettings.LoginBanLanGuess };
                ToolTips.SetToolTip(lanGuessBox, "Trying many user names is password guessing - an infected computer or an attacker inside your network.\nNever banned: this computer, the gateway, the DNS servers / domain controllers and whitelisted addresses (they get the alarm).");
                CheckBox lanFailuresBox = new CheckBox { Left = 16, Top = 266, Width = 440,
                                               Text = "Also ban a LAN computer after 20 failed logins within 1 hour (1 day)",
                                               Checked = ProtectionSettings.LoginBanLan };
                ToolTips.SetToolTip(lanFailuresBox, "Off by default: 20 failures of ONE user are mostly an old saved password (phone, mapped drive, scheduled task) - a ban would lock that colleague out.\nWithout this option you still get the alarm.");
                dialog.Controls.Add(lanGuessBox);
                dialog.Controls.Add(lanFailuresBox);
                dialog.Controls.Add(new Label { Left = 34, Top = 292, Width = 420, Height = 34, ForeColor = System.Drawing.Color.DimGray,
                                              Text = "Either way a LAN computer with many failed logins always raises the alarm (alert e-mail, incident, notification) - at most once in 6 hours." });
                // Default only resets the controls. Nothing is stored until OK.
                Button resetButton = new Button { Text = "Default", Left = 14, Top = 340, Width = 85, Height = 28 };
                // The defaults are: on, 3 failures within 1 hour, IPsec off, LAN name-guessing on,
                // and LAN failure bans off.
                resetButton.Click += (_, __) => { enableBox.Checked = true; failuresBox.Value = 3; hoursBox.Value = 1; ipsecBox.Checked = false;
                                          lanGuessBox.Checked = true; lanFailuresBox.Checked = false; };
                Button okButton = new Button { Text = "OK", Left = 280, Top = 340, Width = 85, Height = 28,
                                           DialogResult = DialogResult.OK };
                Button cancelButton = new Button { Text = "Cancel", Left = 371, Top = 340, Width = 85, Height = 28,
                                           DialogResult = DialogResult.Cancel };
                dialog.Controls.Add(resetButton); dialog.Controls.Add(okButton); dialog.Controls.Add(cancelButton);
                // These make Enter act as OK and Esc act as Cancel.
                dialog.AcceptButton = okButton; dialog.CancelButton = cancelButton;
                // The layout runs after all buttons exist. Reset goes on the leading side; Cancel
                // and OK go on the trailing side.
                frame.AddLeadingButtons(new Control[] { resetButton }).AddTrailingButtons(new Control[] { cancelButton, okButton }); frame.IsBare = true; frame.Layout();

                // BlockIfViewerMode is checked only after OK. When it returns true, nothing is
                // written.
                if (dialog.ShowDialog(this) != DialogResult.OK || BlockIfViewerMode())
                    return;

                // Each setting is assigned only when it differs, so the setters of unchanged
                // values are never called. The decimal Values are cast to int, which is exact
                // because the boxes hold whole numbers.
                if (enableBox.Checked != ProtectionSettings.LoginBan) ProtectionSettings.LoginBan = enableBox.Checked;
                if ((int)failuresBox.Value != ProtectionSettings.LoginFailures) ProtectionSettings.LoginFailures = (int)failuresBox.Value;
                if ((int)hoursBox.Value != ProtectionSettings.LoginWindowHours) ProtectionSettings.LoginWindowHours = (int)hoursBox.Value;
                if (ipsecBox.Checked != ProtectionSettings.LoginIpsec) ProtectionSettings.LoginIpsec = ipsecBox.Checked;
                if (lanGuessBox.Checked != ProtectionSettings.LoginBanLanGuess) ProtectionSettings.LoginBanLanGuess = lanGuessBox.Checked;
                if (lanFailuresBox.Checked != ProtectionSettings.LoginBanLan) ProtectionSettings.LoginBanLan = lanFailuresBox.Checked;

                // For example, with the defaults the status reads "ban after 3 failures in 1 h".
                statusLabel.Text = "failed-login protection: " + (enableBox.Checked ? "ban after " + failuresBox.Value + " failures in " + hoursBox.Value + " h" : "off (failures are still shown)");
            }
            finally
            {
                if (dialog != null)
                    dialog.Dispose();
            }
        }

        /* A rule or a profile value changed outside this program: keep it, log it and, for an alert, warn right away. */
        void OnFirewallChanged(FirewallChange change)
        {
            // firewallChanges is guarded by its own lock. It holds at most 200 entries, and the
            // 201st addition drops index 0.
            lock (firewallChanges)
            {
                firewallChanges.Add(change);
                if (firewallChanges.Count > 200)
                    firewallChanges.RemoveAt(0);
            }
            // Alerts get the upper-case prefix and are logged with action "Blocked"; other changes
            // are logged as "Allowed".
            string text = (change.Alert ? "FIREWALL CHANGED outside Quametix: " : "Firewall change outside Quametix: ") + change.Text;
            BufferEvent(new FwEvent { Time = change.Time, Action = change.Alert ? "Blocked" : "Allowed", RawLine = text });
            // _recentLog shares _recentLock with the scan handler below, so both callbacks append
            // to it in turn.
            lock (_recentLock)
                _recentLog.Add(change.Time.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text);
            // Non-alert changes end here, after being stored and logged.
            if (!change.Alert)
                return;
            try
            {
                // The notification is posted to the UI thread only when the window handle exists.
                // The IsDisposed check covers a form closed between posting and running. The empty
                // catch swallows any failure of BeginInvoke, so this callback itself does not pass
                // the exception on.
                if (IsHandleCreated)
                    BeginInvoke((Action)(() =>
                    {
                        if (!IsDisposed)
                            NotifyFirewallChange(change);
                    }));
            }
            catch
            {
            }
        }

        /* Port-scan detector messages: record the scan and show it. */
        void OnScanDetected(ScanInfo scan)
        {
            // The scan is recorded before the age check, so even old scans reach recentScans.
            string line = scan.Line;
            lock (recentScans)
            {
                // The list keeps the newest 3000 scans. For example, at 3001 entries RemoveRange
                // drops the first one.
                recentScans.Add(scan);
                if (recentScans.Count > 3000)
                    recentScans.RemoveRange(0, recentScans.Count - 3000);
            }
            /* Scans from before this program was started are kept out of the log and out
               of the notifications, but still recorded. */
            bool isOld = scan.Utc < startedAt.AddMinutes(-2);
            // The age test keeps a two-minute margin before startedAt. If startedAt is 10:00, a
            // scan at 09:57:59 counts as old and one at 09:58:30 does not.
            if (!isOld)
            {
                FwEvent evt = new FwEvent { Time = scan.Time, Action = "Blocked", RawLine = line, SrcIp = scan.Ip };
                BufferEvent(evt);
            }
            string entry;
            // The entry is built and stored under _recentLock. PendingLines takes old scans too,
            // keeping the newest 200.
            lock (_recentLock)
            {
                entry = scan.Time.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line;
                if (!isOld)
                    _recentLog.Add(entry);
                PendingLines.Add(entry);
                if (PendingLines.Count > 200)
                    PendingLines.RemoveRange(0, PendingLines.Count - 200);
            }
            // isOld travels on so the row for an old scan is written with Silent set.
            PostScanUpdate(scan, isOld);
            // Only new scans that are both from the LAN and flagged Alarm raise a tray notice.
            // Clicking it runs CreateOpenAction with "scans" and the address.
            if (scan.Lan && scan.Alarm && !isOld)
                TrayAlerts.Notify("lanscan", "Port scan from your own network: " + scan.Ip, "A computer in your network probed " + scan.Ports + " ports of this one. It may be infected - check that computer. Click for details.", ToolTipIcon.Warning, CreateOpenAction("scans", scan.Ip));
        }

        /* Show one new scan row. */
        void PostScanUpdate(ScanInfo scan, bool isOld)
        {
            try
            {
                // BeginUpdate and EndUpdate batch the list changes into one redraw. The finally
                // block ends the update even when Write throws.
                Action show = () =>
                {
                    ProgramsList.BeginUpdate();
                    try
                    {
                        // The row is built, filtered and looked up by ScanContext.Write.
                        new ScanContext { Owner = this, Scan = scan, Silent = isOld }.Write();
                        // IsSaving is cleared only for new scans.
                        if (!isOld)
                            IsSaving = false;
                        this.ReloadRules2();
                    }
                    finally { ProgramsList.EndUpdate(); }
                };
                // If CreateIcon returns true, or no handle exists yet, nothing more happens here.
                // Otherwise a ReloadRules2 call is queued on the UI thread; the catch swallows
                // failures of that posting.
                if (this.CreateIcon(show) || !IsHandleCreated)
                    return;
                BeginInvoke((Action)(() => this.ReloadRules2()));
            }
            catch
            {
            }
        }

        /* Does this found row match the filter text? (whitespace = all words must match) */
        bool MatchesFilter(ListViewItem item)
        {
            // A null filter box or a blank filter lets every row through.
            string filter = DescriptionBox == null ? "" : DescriptionBox.Text.Trim();
            if (filter.Length == 0)
                return true;
            string rowText = string.Join(" ", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray());
            return filter.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
                      .All(words => rowText.IndexOf(words, System.StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        /* Show the rows that match the filter box and mark the summary for an update. */
        void RefreshDetections()
        {
            ProgramsList.BeginUpdate();
            try
            {
                // The list is rebuilt from PendingRows on every call, so rows hidden by an earlier
                // filter come back when the filter is cleared.
                ProgramsList.Items.Clear();
                ProgramsList.Items.AddRange(PendingRows.Where(MatchesFilter).ToArray());
            }
            finally { ProgramsList.EndUpdate(); }
            // Setting the flag lets the next UpdateSummary call redo the summary work.
            IsDescriptionDirty = true;
        }

        void UpdateSummary()
        {
            // The flag is cleared before the work, so repeated calls without a new change do
            // nothing.
            if (!IsDescriptionDirty)
                return;
            IsDescriptionDirty = false;
            // Columns are auto-sized only while the summary panel is visible and IsSaving is
            // false.
            if (SummaryPanel.Visible && !IsSaving)
                AutoSizeColumns(ProgramsList, false);
            RefreshScanSummary();
            if (DescriptionLabel != null)
            {
                // The Tag of the last row in PendingRows must hold a DateTime, or the cast throws.
                // With no rows, the current time is used but not shown.
                System.DateTime lastTime = PendingRows.Count > 0 ? (System.DateTime)PendingRows[PendingRows.Count - 1].Tag : System.DateTime.Now;
                // With a filter, 5 matching rows out of 40, and 12 bans, the label reads "5 of 40
                // detections since …   -   all 12 active bans: Ban List".
                DescriptionLabel.Text = (DescriptionBox.Text.Trim().Length > 0 ? ProgramsList.Items.Count + " of " : "") + PendingRows.Count + " detections" + (PendingRows.Count > 0 ? " since " + lastTime.ToString("yyyy-MM-dd HH:mm") : "") + "   -   all " + banStore.Active.Count + " active bans: Ban List";
            }
        }

        void StartWhois(string ip)
        {
            // An empty or null address is ignored.
            if (string.IsNullOrEmpty(ip))
                return;
            statusLabel.Text = "whois " + ip + " ...";
            ChangeBusyCount(true);
            // The lookup runs on a background thread so the window stays responsive. IsBackground
            // keeps the thread from holding the process open at exit.
            System.Threading.Thread thread = new System.Threading.Thread(() =>
            {
                Whois.Info info = Whois.LookupInfo(ip);
                try
                {
                    // With a handle, the result is shown on the UI thread through BeginInvoke;
                    // exceptions from posting or showing are swallowed.
                    if (IsHandleCreated)
                        BeginInvoke((Action)(() => { if (!IsDisposed) ShowWhoisResult(ip, info); }));
                    else
                        ShowWhoisResult(ip, info);
                }
                catch
                {
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        void ShowWhoisResult(string ip, Whois.Info info)
        {
            TaskDialogBuilder dialog = new TaskDialogBuilder
            {
                Icon = ModeStatus.Off,
                Title = "Who is " + ip,
                Content = "Network and country from the local IP database, owner from the address registry",
                DefaultResult = DialogResult.OK
            };
            // A lookup error replaces the whole detail list with the error text in the footer.
            if (info.Error != null)
                dialog.Footer = info.Error;
            else
            {
                // Address and Owner are always listed; the other fields are listed only when they
                // are not empty.
                dialog.AddLink("Address", info.Ip, true).AddLink("Owner", info.Owner);
                if (info.Network.Length > 0)
                    dialog.AddLink("Network", info.Network);
                if (info.Range.Length > 0)
                    dialog.AddLink("Range", info.Range);
                if (info.Location.Length > 0)
                    dialog.AddLink("Country", info.Location);
                if (info.Abuse.Length > 0)
                    dialog.AddLink("Abuse contact", info.Abuse, true);
                if (info.Source.Length > 0)
                    dialog.AddLink("Source", info.Source);
            }
            // The "Filter log" button is offered only while IsOtherModalForm matches no open form.
            if (!Application.OpenForms.Cast<Form>().Any(IsOtherModalForm))
                dialog.AddActionButton("Filter log", () => FilterLogByAddress(ip), true);
            dialog.AddResultButton("OK", DialogResult.OK, true);
            MessageDialogs.ShowSpec(dialog);
        }

        void BanAddress(string ip, char kind)
        {
            // Manual bans are recorded with the fixed note "Manual ban".
            BanAddressWithNote(ip, kind, "Manual ban");
        }

        void BanAddressWithNote(string ip, char kind, string note)
        {
            // The viewer-mode check comes first, so nothing below runs in that mode.
            if (BlockIfViewerMode())
                return;
            // An empty address or the "-" placeholder is ignored and never reaches banStore.
            if (string.IsNullOrEmpty(ip) || ip == "-")
                return;
            banStore.Add(ip, kind, note);
            // The ban list and status labels are refreshed right after the store changes, so they
            // show the new ban.
            RefreshBanList();
            UpdateStatusLabels();
            statusLabel.Text = "banned " + ip;
        }

        void ExplainPacket()
        {
            if (BlockIfViewerMode())
                return;
            FwEvent evt = GetSelectedEvent();
            if (evt == null)
                return;
            string ruleName = evt.Rule;
            // The full rule list is preferred; RulesCache is used only while _allRules is empty.
            System.Collections.Generic.List<FwRule> rules = _allRules.Count > 0 ? _allRules : RulesCache;
            // Only rules whose name equals the event's rule name are candidates. FindBestRule
            // returns null when none exist.
            FwRule matched = FindBestRule(rules.Where(r => r.Name == ruleName), evt);
            if (matched == null)
            {
                // Any direction other than "Outbound", including null, counts as inbound.
                bool inbound = evt.Direction != "Outbound";
                // For a destination port of 0 or less the list stays empty. Otherwise it takes up
                // to 3 enabled allow rules of the same direction whose local port (inbound) or
                // remote port (outbound) list contains that port.
                var portRules = evt.DstPort <= 0 ? new System.Collections.Generic.List<FwRule>()
                                            : rules.Where(r => r.Enabled == "Yes" && r.Action == "Allow" && (r.Dir == "In") == inbound
                                                             && HoursOfUseService.PortInList(inbound ? r.LocalPort : r.RemotePort, evt.DstPort)).Take(3).ToList();
                string message = "No firewall rule matched this packet - it was " + evt.Action.ToLowerInvariant() + " by the profile's default" + (evt.WinFilter != null ? " (Windows' filter \"" + evt.WinFilter + "\")" : "") + ", not by a rule you can edit.";
                // A null current profile counts as 0 before the mask with 7 is applied.
                var closest = RuleMatcher.FindClosestRule(rules, evt, (FirewallHelper.GetCurrentProfileTypes() ?? 0) & 7);
                // When a closest rule exists, this dialog replaces the message box below and the
                // port-rule text is never shown.
                if (closest != null)
                {
                    TaskDialogBuilder dialog = new TaskDialogBuilder { Owner = this, Icon = ModeStatus.Off, Title = "Edit rule", Footer = message };
                    dialog.AddLink("Closest rule", closest.Rule.Name, false)
                          .AddLink("Did not fit", RuleMatcher.DescribeMatch(closest), false);
                    dialog.Links.Add(new LinkEntry("", "Typically a late packet of a connection that had already ended: if the allowed lines just before it show the same address, the connection itself got through and nothing needs to change.", false));
                    dialog.AddResultButton("Edit this rule...", DialogResult.Yes, false).AddResultButton("OK", DialogResult.OK, true);
                    dialog.DefaultResult = DialogResult.OK;
                    // Only the "Edit this rule..." result opens the editor for the closest rule.
                    if (MessageDialogs.ShowSpec(dialog) == DialogResult.Yes)
                        this.EditRule(closest.Rule, evt);
                    return;
                }
                // The packet-layer and service remarks are added only when the event carries that
                // data. The service's program name is the file name of the event's process path.
                if (portRules.Count > 0)
                    message += "\n\nAn allow rule for port " + evt.DstPort + " exists: " + string.Join(", ", portRules.Select(r => r.Name).ToArray())
                           + ". It did not apply to this packet" + ((evt.LayerName ?? "").IndexOf("PACKET", System.StringComparison.OrdinalIgnoreCase) >= 0 ? " - Windows dropped a single packet, not a connection" : "")
                           + (!string.IsNullOrEmpty(evt.Service) ? ", and it was assigned to " + System.IO.Path.GetFileName(NtPath.ToDos(evt.Process) ?? "") + " (" + evt.Service + ") instead of the rule's program" : "")
                           + ". Typically a late packet of a connection that had already ended: if the allowed lines just before it show the same address, the connection itself got through and nothing needs to change.";
                else
                    message += "\n\nUse 'Make rule' to create a rule for this kind of traffic.";
                MessageDialogs.Show(message, "Edit rule", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // An exact name match skips every explanation and opens the editor at once.
            this.EditRule(matched, evt);
        }

        void EditRule(FwRule rule, FwEvent evt)
        {
            RuleDialog dialog = new RuleDialog(rule, (nm, act, desc) => this.AddBanAndReset(nm, act, desc));
            try
            {
                // The packet address given to the dialog is the remote side: DstIp for outbound
                // events and SrcIp otherwise.
                dialog.SetPacketIp(evt.Direction == "Outbound" ? evt.DstIp : evt.SrcIp);
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Apply returns null on success or an error text. The rules are reloaded in
                    // both cases.
                    string error = dialog.Apply();
                    statusLabel.Text = error == null ? "rule updated" : "update failed: " + error;
                    ReloadRules2();
                }
            }
            finally
            {
                if (dialog != null)
                    dialog.Dispose();
            }
        }

        /// <summary>
        /// Scores each rule and returns the highest; for ties, OrderByDescending keeps the input
        /// order, and an empty input gives null. An allowed inbound TCP event from C:\app.exe gives
        /// a rule Allow/In/TCP/C:\app.exe 1+2+3 = 6 points, while Allow/In/Any with no program gets
        /// 1+1 = 2. For an unknown protocol the text is "", and every rule whose protocol is not
        /// "Any" gets 2, because EndsWith("") is true.
        /// </summary>
        internal static FwRule FindBestRule(System.Collections.Generic.IEnumerable<FwRule> rules, FwEvent evt)
        {
            // Protocol numbers 6 and 17 map to TCP and UDP; others fall back to the event's
            // protocol text, or "".
            string protocol = evt.ProtoNum == 6 ? "TCP" : evt.ProtoNum == 17 ? "UDP" : (evt.Protocol ?? "");
            string direction = evt.Direction == "Outbound" ? "Out" : "In";
            string action = evt.Action == "Allowed" ? "Allow" : "Block";
            string programPath = NtPath.ToDos(evt.Process ?? "");
            return (rules ?? new FwRule[0]).OrderByDescending(r =>
                       (r.Action == action && r.Dir == direction ? 1 : 0)
                       + (r.Protocol == "Any" ? 1 : (r.Protocol ?? "").EndsWith(protocol, System.StringComparison.OrdinalIgnoreCase) ? 2 : 0)
                       + (programPath != "" && (r.Program ?? "").EndsWith(programPath, System.StringComparison.OrdinalIgnoreCase) ? 3 : 0)
                       + (programPath == "" && string.IsNullOrEmpty(r.Program) && r.LocalPort == "Any" && r.RemotePort == "Any"
                          && r.RemoteIp == "Any" && string.IsNullOrEmpty(r.Grouping) ? 3 : 0)).FirstOrDefault();
        }

        void CreateRule()
        {
            if (BlockIfViewerMode())
                return;
            FwEvent evt = GetSelectedEvent();
            if (evt == null)
                return;
            // Ports are filled in only when UsesPorts allows it; otherwise both port fields stay
            // empty.
            bool hasPorts = UsesPorts(evt);

            // The destination port is passed before the source port, matching the constructor's
            // parameter order.
            RuleDialog dialog = new RuleDialog(
                         evt.Action, evt.Direction,
                         evt.ProtoNum > 0 ? evt.ProtoNum.ToString() : evt.Protocol,
                         evt.SrcIp, evt.DstIp,
                         hasPorts ? evt.DstPort.ToString() : "", hasPorts ? evt.SrcPort.ToString() : "",
                         (nm, act, desc) => this.AddBanAndRefresh(nm, act, desc));
            try
            {
                string programPath = NtPath.ToDos(evt.Process);
                // A program is preset only when the converted path contains ":\", as in a
                // drive-letter path.
                if (!string.IsNullOrEmpty(programPath) && programPath.IndexOf(":\\", System.StringComparison.Ordinal) >= 0)
                    dialog.SetProgram(programPath);
                dialog.SetPacketIp(evt.Direction == "Outbound" ? evt.DstIp : evt.SrcIp);
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    string error = dialog.Apply();
                    statusLabel.Text = error == null ? "rule created" : "rule failed: " + error;
                    // After a successful create, the rule cache is refreshed on a background
                    // thread while the view reloads at once.
                    if (error == null)
                    {
                        var refreshThread = new System.Threading.Thread(RefreshRuleCache) { IsBackground = true };
                        refreshThread.Start();
                        this.ReloadRules2();
                    }
                }
            }
            finally
            {
                if (dialog != null)
                    dialog.Dispose();
            }
        }

        void ShowProcessRules()
        {
            FwEvent evt = GetSelectedEvent();
            if (evt == null)
                return;
            BlockProgram(NtPath.ToDos(evt.Process));
        }
    }
}
