/*
 * Main-window code for the per-port protection modes, in four methods. ApplyPortMode holds a
 * cross-process named mutex while it takes a port out of device approval and rewrites the remote
 * addresses of its firewall rules, then reloads and rechecks. PickPort and PromptPhoneName are
 * small modal pickers. ShowDeviceApproval builds the phone-approval dialog and hands every control
 * and event to one ApprovalControls object, which keeps the dialog's state between handlers.
 * RecordUnlockTime writes the flag file behind ApprovalStore.PollNowFlagPath.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Firewall;
using App.Controls;
using App;
using WebFilter;

namespace WinFwView
{
  public partial class MainForm : Form
  {

    /// <summary>
    /// Switches one port out of device approval: with ban true its rules' remote address becomes
    /// "*", otherwise NetworkInfo.LanRuleRemoteIps, and lifting a ban also lifts matching accepted
    /// risks. Returns false when the lock is busy or any rule change failed.
    /// </summary>
    bool ApplyPortMode(IWin32Window owner, int port, string proto, bool ban)
    {
      // ApplyContext2 carries the port and protocol, and its MatchesEntryByName and
      // MatchesResultByName predicates filter the stored lists below.
      ApplyContext2 match = new ApplyContext2();
      match.Port = port;
      match.Name12 = proto;
      match.Owner = this;
      List<string> failures = new List<string>();
      // Waits up to 10000 ms for the machine-wide mutex. Every store and firewall change below
      // runs inside it, so another process holding the same name cannot interleave its own rule
      // edits.
      using (SettingsStore.NamedMutexLock locked = SettingsStore.AcquireLock("Global\\Quametix.DeviceApply", 10000))
      {
        if (!locked.Acquired)
        {
          // Nothing has been changed at this point, so returning false leaves the store and the
          // rules as they were.
          MessageDialogs.Show(owner, "Quametix is changing these rules right now - please try again in a moment.", "Port mode");
          return false;
        }
        // The stored entry is read before it is removed, because its Addresses and OwnRule are
        // still needed further down.
        FirewallRuleSpec entry = ApprovalStore.LoadDevicePorts().FirstOrDefault(match.MatchesEntryByName);
        // With a stored entry, the names come from its Addresses. Without one, they come from
        // FindAllowRuleNames for the port, protocol and connection path.
        List<string> remote = entry != null ? entry.Addresses.ToList() : FindAllowRuleNames(match.Port, match.Name12, FindConnectionPath(match.Port, match.Name12));
        if (entry != null)
          ApprovalStore.RemoveDevicePort(match.Port, match.Name12);
        string error;
        // The entry's own rule is handled only when the entry has no addresses and the rule still
        // exists. A ban keeps the rule and widens its remote address to "*", while lifting the ban
        // deletes the rule.
        if (entry != null && entry.Addresses.Count == 0 && FirewallHelper.FindRule(entry.OwnRule) != null)
        {
          if (ban)
          {
            // A return value of 0 from AddRemoteAddresses counts as a failure, with the out text
            // as the reason.
            if (FirewallHelper.AddRemoteAddresses(entry.OwnRule, "*", out error) == 0)
              failures.Add(entry.OwnRule + ": " + error);
          }
          else
            FirewallHelper.RemoveRulesNamed(entry.OwnRule);
        }
        foreach (string name in remote)
        {
          // One failing rule does not stop the loop. Its name and error are collected, and the
          // other rules are still changed.
          if (FirewallHelper.AddRemoteAddresses(name, ban ? "*" : NetworkInfo.LanRuleRemoteIps, out error) == 0)
            failures.Add(name + ": " + error);
        }
        if (!ban)
        {
          // When the ban is lifted, accepted risks for this port are mapped through GetHostDetail.
          // The list is passed on only when it is non-empty.
          List<string> lifted = ApprovalStore.CachedAcceptedRisks().Where(match.MatchesResultByName).Select(GetHostDetail).ToList();
          if (lifted.Count > 0)
          {
            ApprovalStore.MaxLatencySeconds(lifted);
            ScanIgnores.SaveIgnored(lifted, false);
          }
        }
      }
      // Shown after the using block, so the mutex is already released while this modal warning
      // waits for the user.
      if (failures.Count > 0)
        MessageDialogs.Show(owner, "Some rules could not be changed:\n\n- " + string.Join("\n- ", failures.ToArray()), "Port mode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      // The rule-map reload runs on a background thread so the form does not block. An exception
      // from starting the thread is ignored, and the refresh and recheck still run.
      try { Thread reload = new Thread(ReloadRuleMap); reload.IsBackground = true; reload.Start(); } catch { }
      RefreshScanView();
      StartCheck(true);
      return failures.Count == 0;
    }

    /// <summary>
    /// With no time given, the file gets "now " plus the current UTC ticks, so two calls write
    /// different contents. Whether the write succeeded is ignored.
    /// </summary>
    static void RecordUnlockTime(DateTime? time)
    {
      string unused;
      SettingsStore.TryWriteFile(ApprovalStore.PollNowFlagPath, time.HasValue ? DateTimeConvert.FormatIsoUtc(time.Value) : "now " + DateTime.UtcNow.Ticks, out unused);
    }

    /// <summary>
    /// Lets the user pick one managed port. The out values default to port 0 and "TCP" and are
    /// meaningful only when it returns true.
    /// </summary>
    bool PickPort(string title, out int port, out string proto)
    {
      port = 0;
      proto = "TCP";
      List<KeyValuePair<int, string>> approved = new List<KeyValuePair<int, string>>();
      // Device-approval ports come first. An accepted risk is added only when KeyValueMatcher
      // finds no pair already matching it, and it contributes its HitCount as the key. So a port
      // that is both stored and accepted appears once.
      foreach (FirewallRuleSpec e in ApprovalStore.LoadDevicePorts()) approved.Add(new KeyValuePair<int, string>(e.Port, e.Protocol));
      foreach (FirewallRule rule in ApprovalStore.CachedAcceptedRisks())
      {
        KeyValueMatcher matcher = new KeyValueMatcher();
        matcher.Result = rule;
        if (!approved.Any(matcher.MatchesKeyValue)) approved.Add(new KeyValuePair<int, string>(rule.HitCount, rule.Protocol));
      }
      if (approved.Count == 0)
      {
        MessageDialogs.Show(this, "No port is accepted or in device-approval mode yet. " +
                          "Start from a finding on the Security check page (Ignore selected = Accept this risk, or Device approval...).", title);
        return false;
      }
      // A single candidate is returned without showing any dialog.
      if (approved.Count == 1) { port = approved[0].Key; proto = approved[0].Value; return true; }
      using (Form dlg = new Form())
      {
        dlg.Text = title;
        dlg.ClientSize = new Size(420, 120);
        dlg.StartPosition = FormStartPosition.CenterParent;
        dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
        dlg.MaximizeBox = dlg.MinimizeBox = dlg.ShowInTaskbar = false;
        DialogFrame guard = DialogFrame.Create(dlg, "lock", title, "Several ports are managed here - pick the one this is for.");
        Label lbl = new Label(); lbl.Left = 12; lbl.Top = 12; lbl.Width = 336; lbl.Height = 18; lbl.Text = "Which port?";
        dlg.Controls.Add(lbl);
        ComboBox box = new ComboBox(); box.Left = 12; box.Top = 34; box.Width = 336; box.DropDownStyle = ComboBoxStyle.DropDownList;
        // Items are added in the same order as approved, so box.SelectedIndex indexes approved
        // directly. Each label reloads the stored ports and accepted risks in order to classify
        // the mode.
        foreach (KeyValuePair<int, string> kv in approved)
          box.Items.Add(ApprovalStore.PortLabel(kv.Key) + " (" + kv.Value + ") - " + ApprovalStore.ShortModeName(ApprovalStore.ClassifyPort(kv.Key, kv.Value, ApprovalStore.LoadDevicePorts(), ApprovalStore.CachedAcceptedRisks())));
        // DropDownList with index 0 preselected means OK always returns a valid pair.
        box.SelectedIndex = 0;
        dlg.Controls.Add(box);
        Button ok = new Button(); ok.Text = "OK"; ok.Left = 172; ok.Top = 78; ok.Width = 85; ok.Height = 28;
        ok.DialogResult = DialogResult.OK;
        Button cancel = new Button(); cancel.Text = "Cancel"; cancel.Left = 263; cancel.Top = 78; cancel.Width = 85; cancel.Height = 28;
        cancel.DialogResult = DialogResult.Cancel;
        dlg.Controls.AddRange(new Control[] { ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        guard.AddTrailingButtons(new Control[] { cancel, ok });
        guard.IsBare = true;
        guard.Layout();
        // Cancel or closing the dialog leaves port 0 and "TCP" and returns false.
        if (dlg.ShowDialog(this) != DialogResult.OK) return false;
        port = approved[box.SelectedIndex].Key;
        proto = approved[box.SelectedIndex].Value;
        return true;
      }
    }

    /// <summary>
    /// prefill is a port list for the Ports box, and prefillProto defaults to TCP and is
    /// upper-cased.
    /// </summary>
    void ShowDeviceApproval(string prefill, string prefillProto)
    {
      OwnerHolder holder = new OwnerHolder();
      holder.Text = prefillProto;
      holder.Owner = this;
      holder.Text = string.IsNullOrEmpty(holder.Text) ? "TCP" : holder.Text.ToUpperInvariant();
      List<FirewallRuleSpec> ports = ApprovalStore.LoadDevicePorts();
      // An empty or "0" prefill falls back to every stored port, joined by commas through
      // FormatCount.
      if (string.IsNullOrEmpty(prefill) || prefill == "0")
        prefill = string.Join(",", ports.Select(FormatCount).ToArray());
      // The first stored entry's Priority seeds the hours box, or 8 when nothing is stored. It is
      // clamped to 1..72 below, so 100 shows as 72 and 0 shows as 1.
      int initialHours = ports.Count > 0 ? ports[0].Priority : 8;
      ApprovalFormHolder host = new ApprovalFormHolder();
      Form dlg = new Form();
      dlg.Text = "Device approval - Unlock from my phone";
      dlg.ClientSize = new Size(720, 704);
      dlg.StartPosition = FormStartPosition.CenterParent;
      dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
      dlg.MaximizeBox = dlg.MinimizeBox = dlg.ShowInTaskbar = false;
      host.Window = dlg;
      // The finally block disposes the window even if building the controls throws, because
      // ShowDialog does not dispose a form after it closes.
      try
      {
      // Every interactive control is stored on state, and every event handler lives there, so the
      // handlers share the controls, the countdown and the dismissed-phone set without touching
      // MainForm fields.
      ApprovalControls state = new ApprovalControls();
      state.Host = host;
      state.Controller = holder;
      DialogFrame guard = DialogFrame.Create(host.Window, "phone", host.Window.Text, "Open a port only for your own phone, for a few hours.");
      Label about = new Label();
      about.Left = 12; about.Top = 10; about.Width = 696; about.Height = 48;
      about.Text = "Close a port to strangers and open it only for YOUR phone: you tap Unlock on quametix.example, Quametix opens the port for that phone's internet address for a few hours, then closes it again. This computer's LAN and VPN networks always keep working. Every connection is watched. Works in every plan - no app needed.";
      host.Window.Controls.Add(about);

      GroupBox mine = new GroupBox();
      mine.Left = 12; mine.Top = 62; mine.Width = 696; mine.Height = 108;
      mine.Text = "Ports";
      host.Window.Controls.Add(mine);
      Label portLbl = new Label();
      portLbl.Left = 10; portLbl.Top = 24; portLbl.Width = 130; portLbl.Height = 20; portLbl.Text = "Ports (" + holder.Text + "):";
      mine.Controls.Add(portLbl);
      // Ports are typed as free text. PortSource points at state.ParsePorts, which reads this box.
      state.PortBox = new TextBox(); state.PortBox.Left = 140; state.PortBox.Top = 21; state.PortBox.Width = 160; state.PortBox.Text = prefill;
      mine.Controls.Add(state.PortBox);
      Label hourLbl = new Label();
      hourLbl.Left = 316; hourLbl.Top = 24; hourLbl.Width = 160; hourLbl.Height = 20; hourLbl.Text = "Unlock for (hours):";
      mine.Controls.Add(hourLbl);
      state.HoursBox = new NumericUpDown();
      state.HoursBox.Left = 476; state.HoursBox.Top = 21; state.HoursBox.Width = 60;
      state.HoursBox.Minimum = 1; state.HoursBox.Maximum = 72; state.HoursBox.Value = Math.Max(1, Math.Min(72, initialHours));
      mine.Controls.Add(state.HoursBox);
      state.CountLabel = new Label();
      state.CountLabel.Left = 10; state.CountLabel.Top = 50; state.CountLabel.Width = 470; state.CountLabel.Height = 50;
      state.CountLabel.ForeColor = Color.DimGray;
      mine.Controls.Add(state.CountLabel);
      state.SaveButton = new Button();
      state.SaveButton.Text = "Switch on device approval"; state.SaveButton.Left = 486; state.SaveButton.Top = 48; state.SaveButton.Width = 200; state.SaveButton.Height = 26;
      mine.Controls.Add(state.SaveButton);
      state.ApproveButton = new Button();
      state.ApproveButton.Text = "Switch off..."; state.ApproveButton.Left = 486; state.ApproveButton.Top = 76; state.ApproveButton.Width = 200; state.ApproveButton.Height = 26;
      mine.Controls.Add(state.ApproveButton);
      MainForm.ToolTips.SetToolTip(state.SaveButton, "Close the ports to the internet - a registered phone unlocks them");
      MainForm.ToolTips.SetToolTip(state.ApproveButton, "End device approval - the ports stay closed to the internet");

      GroupBox add = new GroupBox();
      add.Left = 12; add.Top = 176; add.Width = 696; add.Height = 262;
      add.Text = "Register a phone";
      host.Window.Controls.Add(add);
      Label nameLbl = new Label();
      nameLbl.Left = 10; nameLbl.Top = 24; nameLbl.Width = 90; nameLbl.Height = 20; nameLbl.Text = "Phone name:";
      add.Controls.Add(nameLbl);
      // MaxLength 40 is the same limit that PromptPhoneName uses for renames.
      state.FilterBox = new TextBox(); state.FilterBox.Left = 100; state.FilterBox.Top = 21; state.FilterBox.Width = 200; state.FilterBox.MaxLength = 40;
      state.FilterBox.Text = Environment.UserName + "'s phone";
      add.Controls.Add(state.FilterBox);
      state.BrowseButton = new Button();
      state.BrowseButton.Text = "Register phone"; state.BrowseButton.Left = 310; state.BrowseButton.Top = 19; state.BrowseButton.Width = 140; state.BrowseButton.Height = 26;
      add.Controls.Add(state.BrowseButton);
      state.QrPictureBox = new PictureBox();
      state.QrPictureBox.Left = 10; state.QrPictureBox.Top = 52; state.QrPictureBox.Width = 200; state.QrPictureBox.Height = 200;
      state.QrPictureBox.SizeMode = PictureBoxSizeMode.Zoom; state.QrPictureBox.BorderStyle = BorderStyle.FixedSingle; state.QrPictureBox.BackColor = Color.White;
      add.Controls.Add(state.QrPictureBox);
      Label howto = new Label();
      howto.Left = 222; howto.Top = 54; howto.Width = 464; howto.Height = 64;
      howto.Text = "Press Register phone, then scan the code with the phone's camera (or open the link on the phone). The phone gets its own key - no password. Then bookmark the page (Add to Home Screen) to unlock with one tap.";
      add.Controls.Add(howto);
      state.LinkBox = new TextBox();
      state.LinkBox.Left = 222; state.LinkBox.Top = 124; state.LinkBox.Width = 464; state.LinkBox.ReadOnly = true; state.LinkBox.BackColor = Color.White;
      add.Controls.Add(state.LinkBox);
      state.CopyButton = new Button();
      state.CopyButton.Text = "Copy link"; state.CopyButton.Left = 222; state.CopyButton.Top = 152; state.CopyButton.Width = 100; state.CopyButton.Height = 26;
      // Stays disabled until the handlers have a link to copy.
      state.CopyButton.Enabled = false;
      add.Controls.Add(state.CopyButton);
      state.CodeLabel = new Label();
      state.CodeLabel.Left = 332; state.CodeLabel.Top = 157; state.CodeLabel.Width = 354; state.CodeLabel.Height = 20;
      state.CodeLabel.Font = new Font(Font, FontStyle.Bold);
      add.Controls.Add(state.CodeLabel);
      state.HintLabel = new Label();
      state.HintLabel.Left = 222; state.HintLabel.Top = 186; state.HintLabel.Width = 464; state.HintLabel.Height = 64;
      add.Controls.Add(state.HintLabel);

      state.ErrorLabel = new Label();
      state.ErrorLabel.Left = 12; state.ErrorLabel.Top = 444; state.ErrorLabel.Width = 566; state.ErrorLabel.Height = 32;
      // The error strip and Confirm button start hidden, and the state handlers show them when
      // needed.
      state.ErrorLabel.Visible = false;
      state.ErrorLabel.BackColor = Color.FromArgb(255, 244, 206); state.ErrorLabel.ForeColor = Color.FromArgb(110, 70, 0);
      state.ErrorLabel.Padding = new Padding(6, 2, 6, 2);
      host.Window.Controls.Add(state.ErrorLabel);
      state.ConfirmKeysButton = new Button();
      state.ConfirmKeysButton.Text = "Confirm"; state.ConfirmKeysButton.Left = 588; state.ConfirmKeysButton.Top = 446; state.ConfirmKeysButton.Width = 120; state.ConfirmKeysButton.Height = 28;
      state.ConfirmKeysButton.Visible = false;
      host.Window.Controls.Add(state.ConfirmKeysButton);

      // the list of registered phones with per-phone block/rename/remove
      GroupBox listBox = new GroupBox();
      listBox.Left = 12; listBox.Top = 480; listBox.Width = 696; listBox.Height = 176;
      listBox.Text = "Phones";
      host.Window.Controls.Add(listBox);
      state.PhoneList = new ListView();
      state.PhoneList.Left = 10; state.PhoneList.Top = 20; state.PhoneList.Width = 560; state.PhoneList.Height = 146;
      state.PhoneList.View = View.Details; state.PhoneList.FullRowSelect = true; state.PhoneList.HideSelection = false;
      state.PhoneList.MultiSelect = false;
      state.PhoneList.Columns.Add("Name", 110);
      state.PhoneList.Columns.Add("Created", 74);
      state.PhoneList.Columns.Add("Last used", 100);
      state.PhoneList.Columns.Add("Last address / country", 130);
      state.PhoneList.Columns.Add("Status", 70);
      state.PhoneList.Columns.Add("Key", 72);
      state.PhoneList.ShowItemToolTips = true;
      listBox.Controls.Add(state.PhoneList);
      // These field names do not match their roles: AddButton is Block, RemoveButton is Unblock,
      // ExportButton is Rename and ClearButton is Delete. The Click wiring below follows these
      // same fields.
      state.AddButton = new Button();
      state.AddButton.Text = "Block"; state.AddButton.Left = 580; state.AddButton.Top = 20; state.AddButton.Width = 106; state.AddButton.Height = 26;
      state.RemoveButton = new Button();
      state.RemoveButton.Text = "Unblock"; state.RemoveButton.Left = 580; state.RemoveButton.Top = 50; state.RemoveButton.Width = 106; state.RemoveButton.Height = 26;
      ToolTips.SetToolTip(state.BrowseButton, "Show a one-time code to scan with the phone");
      ToolTips.SetToolTip(state.ConfirmKeysButton, "Confirm this phone's key once (after the update)");
      ToolTips.SetToolTip(state.AddButton, "This phone can no longer unlock - its access ends now");
      ToolTips.SetToolTip(state.RemoveButton, "This phone may unlock again");
      state.ExportButton = new Button();
      state.ExportButton.Text = "Rename..."; state.ExportButton.Left = 580; state.ExportButton.Top = 80; state.ExportButton.Width = 106; state.ExportButton.Height = 26;
      state.ClearButton = new Button();
      state.ClearButton.Text = "Delete"; state.ClearButton.Left = 580; state.ClearButton.Top = 110; state.ClearButton.Width = 106; state.ClearButton.Height = 26;
      Button refreshBtn = new Button();
      refreshBtn.Text = "Refresh"; refreshBtn.Left = 580; refreshBtn.Top = 140; refreshBtn.Width = 106; refreshBtn.Height = 26;
      listBox.Controls.AddRange(new Control[] { state.AddButton, state.RemoveButton, state.ExportButton, state.ClearButton, refreshBtn });

      state.RelayerStatusLabel = new Label();
      state.RelayerStatusLabel.Left = 12; state.RelayerStatusLabel.Top = 666; state.RelayerStatusLabel.Width = 560; state.RelayerStatusLabel.Height = 30;
      state.RelayerStatusLabel.ForeColor = Color.DimGray;
      host.Window.Controls.Add(state.RelayerStatusLabel);

      Button close = new Button();
      close.Text = "Close"; close.Left = 608; close.Top = 666; close.Width = 100; close.Height = 28;
      close.DialogResult = DialogResult.Cancel;
      host.Window.Controls.Add(close);
      host.Window.CancelButton = close;
      // The status label is laid out on the leading side and Close on the trailing side. Only this
      // dialog is marked resizable.
      guard.AddLeadingButtons(new Control[] { state.RelayerStatusLabel }).AddTrailingButtons(new Control[] { close });
      guard.IsResizable = true;
      guard.Layout();
      // MinValue marks that no enrolment code is pending yet.
      state.EnrolExpiry = DateTime.MinValue;
      // Seeded with GetAddressCount over the stored devices, so phones already stored when the
      // dialog opens start out in DismissedPhones.
      state.DismissedPhones = new HashSet<string>(ApprovalStore.LoadDevices().Select(GetAddressCount));
      state.PortSource = state.ParsePorts;
      state.RefreshAction = state.RefreshView;
      state.PhoneList.SelectedIndexChanged += state.UpdateButtonStates;
      // Every edit of the Ports box runs OnRefreshClick, so the view follows the typed list.
      state.PortBox.TextChanged += state.OnRefreshClick;
      state.CountdownTimer = new System.Windows.Forms.Timer();
      // The timer ticks once per second into OnTimerTick, and TickCount restarts at 0 for each
      // dialog.
      state.CountdownTimer.Interval = 1000;
      state.TickCount = 0;
      state.CountdownTimer.Tick += state.OnTimerTick;
      host.Window.FormClosed += state.OnFormClosed;
      state.SaveButton.Click += state.OnSaveClick;
      state.ApproveButton.Click += state.OnSwitchOffClick;
      state.BrowseButton.Click += state.OnRegisterClick;
      state.CopyButton.Click += state.OnCopyLinkClick;
      state.PhoneAction = state.StartPhoneAction;
      state.AddButton.Click += state.OnBlockClick;
      state.RemoveButton.Click += state.OnUnblockClick;
      state.ClearButton.Click += state.OnDeleteClick;
      state.ExportButton.Click += state.OnRenameClick;
      refreshBtn.Click += state.OnResetClick;
      state.ConfirmKeysButton.Click += state.OnConfirmKeyClick;

      // The view is filled before the timer starts and before the modal loop begins, so the first
      // tick sees populated controls.
      state.RefreshAction();
      state.CountdownTimer.Start();
      host.Window.ShowDialog(this);
      }
      finally
      {
        if (host.Window != null) host.Window.Dispose();
      }
      // Runs after disposal. The watch list is refreshed only when a rule is selected and the
      // Watched page is showing.
      if (SelectedRule != null && currentPage == "Watched") RefreshWatchList();
    }

    /// <summary>
    /// Returns the trimmed text on OK, which can be an empty string, or null on cancel, so callers
    /// must tell the two apart.
    /// </summary>
    static string PromptPhoneName(IWin32Window owner, string title, string line, string initial)
    {
      using (Form dlg = new Form())
      {
        dlg.Text = title;
        dlg.ClientSize = new Size(420, 110);
        dlg.StartPosition = FormStartPosition.CenterParent;
        dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
        dlg.MaximizeBox = dlg.MinimizeBox = dlg.ShowInTaskbar = false;
        DialogFrame guard = DialogFrame.Create(dlg, "phone", title, "The name device approval lists this phone with.");
        Label lbl = new Label(); lbl.Left = 12; lbl.Top = 12; lbl.Width = 336; lbl.Height = 18; lbl.Text = line;
        dlg.Controls.Add(lbl);
        // A null initial value shows as an empty box. The 40-character limit applies only to
        // typing.
        TextBox box = new TextBox(); box.Left = 12; box.Top = 34; box.Width = 336; box.Text = initial ?? ""; box.MaxLength = 40;
        dlg.Controls.Add(box);
        Button ok = new Button(); ok.Text = "OK"; ok.Left = 172; ok.Top = 70; ok.Width = 85; ok.Height = 28;
        ok.DialogResult = DialogResult.OK;
        Button cancel = new Button(); cancel.Text = "Cancel"; cancel.Left = 263; cancel.Top = 70; cancel.Width = 85; cancel.Height = 28;
        cancel.DialogResult = DialogResult.Cancel;
        dlg.Controls.AddRange(new Control[] { ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        guard.AddTrailingButtons(new Control[] { cancel, ok });
        guard.IsBare = true;
        guard.Layout();
        return dlg.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
      }
    }
  }
}
