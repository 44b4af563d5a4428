/*
 * Builds the main window's quarantine and alert features: the quarantine decision dialog, tray
 * alerts for new events, the traffic summary card, quarantined rows in the program list,
 * recoloured title-bar and taskbar overlay icons, the uninstall-password dialog and the
 * update-status fetch. NotifyNewEvents reads two tick cutoffs from the registry and raises a tray
 * alert for each quarantine entry and recent traffic event past them. It then writes the newest
 * ticks back, so the next call skips what was already shown. The icon fields are built on first
 * use and reused afterwards. SetTrayIconLevel clears the taskbar overlay through ShowTrayNotice(0)
 * before it sets the title-bar icon.
 */
namespace WinFwView {
  public partial class MainForm : System.Windows.Forms.Form {

    // ---- quarantine: message + ask action -------------------------------------
    private void ShowQuarantineDialog(WebFilter.ProgramState item) {
      // The quarantine entry and this window are wrapped in one context, and DialogContext holds
      // it, so the button handlers wired below can reach both.
      var quarantine = new QuarantineContext() { Program = item, Owner = this };
      var handlers = new DialogContext() { Context = quarantine };
      using (var dialog = new System.Windows.Forms.Form() {
        Text = "Program quarantined",
        ClientSize = new System.Drawing.Size(560, 250),
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
        MaximizeBox = false,
        MinimizeBox = false,
        ShowInTaskbar = false
      }) {
        // The handlers get the dialog before any button is wired, so a click always finds it set.
        handlers.Dialog = dialog;
        // Only the file name part of item.Label goes into the subtitle, and the frame gets a dark
        // red border.
        var heading = Firewall.DialogFrame.Create(dialog, "lock", dialog.Text, "Quametix stopped " + App.Controls.TrafficMonitor.FileNameOnly(item.Label) + " from reaching the internet")
          .WithHeaderKind(Firewall.Mode2.Auto)
          .WithBorder(System.Drawing.Color.FromArgb(0xAA, 0x00, 0x00));
        // The owner who decided is added only when State is exactly "kept" or "released"; any
        // other state adds nothing after the time. UseMnemonic is false so an '&' in a path shows
        // as itself.
        var lblMessage = new System.Windows.Forms.Label() {
          Left = 12, Top = 12, Width = 536, Height = 150, UseMnemonic = false,
          Text = item.Label
            + "\n\nWhy: " + item.Source
            + "\n\nSince " + WebFilter.DateTimeConvert.ToLocal(item.CreatedUtc).ToString("yyyy-MM-dd HH:mm")
            + (item.State == "kept" ? " - kept blocked by " + item.Owner : item.State == "released" ? " - released by " + item.Owner : "")
            + ". The program can still use the LAN. Release = it may reach the internet again (its normal outbound decision applies); Keep blocked = it stays quarantined."
        };
        // The label is added before it is measured, and the measurement uses the dialog's font.
        dialog.Controls.Add(lblMessage);
        // size the label to its text so nothing is cut off (only up to what fits the form)
        lblMessage.Height = System.Math.Min(150, System.Windows.Forms.TextRenderer.MeasureText(lblMessage.Text, dialog.Font,
          new System.Drawing.Size(lblMessage.Width, System.Int32.MaxValue),
          System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.TextBoxControl | System.Windows.Forms.TextFormatFlags.WordBreak).Height + 4);
        // Release follows item.Active, while Keep blocked is enabled only when State equals
        // "active", so the two buttons can be enabled differently for one entry.
        var btnRelease = new System.Windows.Forms.Button() { Text = "Release", Left = 12, Top = 208, Width = 100, Height = 30, Enabled = item.Active };
        var btnKeep = new System.Windows.Forms.Button() { Text = "Keep blocked", Left = 120, Top = 208, Width = 110, Height = 30, Enabled = item.State == "active" };
        var btnAsk = new System.Windows.Forms.Button() { Text = "Ask AI", Left = 238, Top = 208, Width = 90, Height = 30 };
        // Close returns Cancel, and because it is also the CancelButton, pressing Esc closes the
        // dialog the same way.
        var btnClose = new System.Windows.Forms.Button() { Text = "Close", Left = 458, Top = 208, Width = 90, Height = 30, DialogResult = System.Windows.Forms.DialogResult.Cancel };
        dialog.Controls.AddRange(new System.Windows.Forms.Control[] { btnRelease, btnKeep, btnAsk, btnClose });
        dialog.CancelButton = btnClose;
        ToolTips.SetToolTip(btnRelease, "Give the program its internet back - not quarantined again for this");
        ToolTips.SetToolTip(btnKeep, "Leave it blocked (LAN still works)");
        ToolTips.SetToolTip(btnAsk, "Ask AI: false alarm or malware?");

        // Ask AI sits in the frame's leading group and the other three buttons in the trailing
        // group; Layout is called after both groups are added.
        heading.AddLeadingButtons(new System.Windows.Forms.Control[] { btnAsk }).AddTrailingButtons(new System.Windows.Forms.Control[] { btnRelease, btnKeep, btnClose });
        heading.Layout();
        // Release runs handlers.OnAllowed and Keep blocked runs handlers.OnReleased, so any change
        // to a button's meaning must be made in DialogContext.
        btnRelease.Click += handlers.OnAllowed;
        btnKeep.Click += handlers.OnReleased;
        btnAsk.Click += handlers.OnExplain;
        // The dialog is modal, and the using block disposes it once ShowDialog returns.
        dialog.ShowDialog(this);
      }
    }

    private void NotifyNewEvents() {
      // The filter holds both cutoffs, and its IsActiveSince and IsRecentTraffic predicates do the
      // filtering below, so the cutoffs must be final before those queries run.
      var filter = new ActivityFilter() { Window = this };
      // With no tray alert target the method returns before reading or writing the registry, so
      // the stored cutoffs do not move and no events are marked as seen.
      if (!App.TrayAlerts.Attached) return;
      // Both cutoffs start at zero, so a missing or unparsable registry value leaves 0, which the
      // backstop then raises.
      filter.ActiveCutoffTicks = 0L;
      filter.TrafficCutoffTicks = 0L;
      long.TryParse(ReadRegistryString("TrafficQSeen", ""), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out filter.ActiveCutoffTicks);
      long.TryParse(ReadRegistryString("TrafficRecSeen", ""), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out filter.TrafficCutoffTicks);
      // No flood of old items - bound to the recent hours only.
      long backstop = System.DateTime.UtcNow.AddHours(-12).Ticks;
      // Example: a stored cutoff from three days ago is raised to now minus 12 hours, while a
      // cutoff from one hour ago is kept.
      filter.ActiveCutoffTicks = System.Math.Max(filter.ActiveCutoffTicks, backstop);
      filter.TrafficCutoffTicks = System.Math.Max(filter.TrafficCutoffTicks, backstop);

      // The running maxima start at the cutoffs, so a pass with no items leaves them unchanged and
      // nothing is written back.
      long newSeenQ = filter.ActiveCutoffTicks, newLearnSeen = filter.TrafficCutoffTicks;
      var quarantined = System.Linq.Enumerable.Where(WebFilter.QuarantineList.LoadEntries(), new System.Func<WebFilter.ProgramState, bool>(filter.IsActiveSince));
      // Entries are sorted ascending by the GetProgramStartTime key, so their alerts are raised in
      // that order.
      foreach (var item in System.Linq.Enumerable.OrderBy(quarantined, new System.Func<WebFilter.ProgramState, System.DateTime>(GetProgramStartTime))) {
        var notice = new QuarantineNoticeContext() { Filter = filter, ProgramPath = item.Name };
        // Entries with HasScript get their display name in brackets after the file name; clicking
        // the alert runs notice.ShowProgram for item.Name.
        App.TrayAlerts.Notify("quarantine", "Quametix stopped " + App.Controls.TrafficMonitor.FileNameOnly(item.Label) + (item.HasScript ? " (" + GetDisplayName(item) + ")" : "") + " from reaching the internet", DescribeReason(item.Detail) + " Click to decide.", System.Windows.Forms.ToolTipIcon.Warning, notice.ShowProgram);
        // The seen marker follows CreatedUtc, which is also the time shown in the quarantine
        // dialog.
        newSeenQ = System.Math.Max(newSeenQ, item.CreatedUtc.Ticks);
      }

      // When Load returns null, only quarantine alerts are raised and the TrafficRecSeen value is
      // left as it was.
      var learnDb = WebFilter.TrafficStatus.Load();
      if (learnDb != null) {
        var recent = System.Linq.Enumerable.Where(learnDb.RecentEvents, new System.Func<WebFilter.TrafficStatus.RecentEvent, bool>(filter.IsRecentTraffic));
        foreach (var ev in System.Linq.Enumerable.OrderBy(recent, new System.Func<WebFilter.TrafficStatus.RecentEvent, System.DateTime>(GetAlertTime))) {
          var action = new ShowTrafficAction() { Filter = filter, ProgramPath = ev.Program, Target = ev.Why };
          // A "clickfix" rule gets a fixed title; every other rule is titled by KindLabel, plus
          // the file name when ev.Program is not empty.
          if (ev.Rule == "clickfix") {
            App.TrayAlerts.Notify("clickfix", "Malicious command blocked", ev.Why,
              System.Windows.Forms.ToolTipIcon.Warning, action.ShowTraffic);
          } else {
            // Severity 2 and above shows a warning icon; lower values show an info icon.
            App.TrayAlerts.Notify("traffic", App.Controls.Heuristics.KindLabel(ev.Rule) + (ev.Program.Length > 0 ? ": " + App.Controls.TrafficMonitor.FileNameOnly(ev.Program) : ""), ev.Why,
              ev.Severity >= 2 ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Info,
              action.ShowTraffic);
          }
          newLearnSeen = System.Math.Max(newLearnSeen, ev.TimeUtc.Ticks);
        }
      }

      // Each marker is written only when it moved past its cutoff. Example: cutoff T and a newest
      // item at T+5 gives T+5 written; with no items, nothing is written.
      if (newSeenQ > filter.ActiveCutoffTicks) WriteRegistryString("TrafficQSeen", newSeenQ.ToString(System.Globalization.CultureInfo.InvariantCulture));
      if (newLearnSeen > filter.TrafficCutoffTicks) WriteRegistryString("TrafficRecSeen", newLearnSeen.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    // ---- traffic summary card ---------------------------------------------------
    private static void FillTrafficStatus(App.Controls.MetricCard view, WebFilter.TrafficStatus snap, int activeQuarantine, bool lockdown, bool balloonRising) {
      view.Heading = "Traffic";
      view.ButtonText = "Review";
      // A null snapshot shows a dash, no bars and the danger colour, then returns before any of
      // the fields below are read.
      if (snap == null) {
        // Nothing logged yet: the protection service has not run yet.
        view.Value = "–"; view.BarValues = null;
        view.Footnote = "Automatic protection learns the normal traffic once the protection service runs.";
        view.accentColor = App.Controls.Theme.DangerColor;
        return;
      }
      // Precedence: lockdown wins over any quarantine count, and a count of zero gives "Outbound
      // normal".
      string fw = lockdown ? "OUTBOUND LOCKDOWN"
        : activeQuarantine > 0 ? FormatCount((long)activeQuarantine, "program", "programs") + " quarantined"
        : "Outbound normal";
      string state = snap.Learning ? "Learning: " + snap.DaysLeftText + " left" : "Learned";
      // A negative InNormConns means no baseline yet, so the "(normal ≤ …)" part is left out.
      view.Footnote = "Inbound now " + snap.InConns
        + (snap.InNormConns >= 0 ? " (normal ≤ " + snap.InNormConns + ")" : "")
        + " · " + fw + " · " + state
        + (snap.Stale ? " · not sampling now" : "");
      // Plot per three hours (8 points over 24).
      if (snap.SparkIn.Count == 24) {
        // Each block keeps the maximum of its three hourly values, not their sum. Example: hours 0
        // to 2 at 5, 9 and 2 give blocks[0] = 9. Bars are drawn only when exactly 24 samples
        // exist.
        var blocks = new long[8];
        for (int i = 0; i < 24; i++) blocks[i / 3] = System.Math.Max(blocks[i / 3], (long)snap.SparkIn[i]);
        view.BarValues = blocks;
      } else view.BarValues = null;
      // When bars are shown, the footnote set above is replaced by a shorter two-line version. The
      // stale marker is not part of this version.
      if (view.BarValues != null) view.Footnote = "now " + snap.InConns
        + (snap.InNormConns >= 0 ? " (≤ " + snap.InNormConns + ")" : "")
        + "\n" + fw + " · " + state;
      // The headline is decided in this order: lockdown or quarantine, then a rising balloon, then
      // learning, and finally normal.
      if (lockdown || activeQuarantine > 0) {
        view.Value = lockdown ? "Lockdown" : System.Convert.ToString(activeQuarantine) + " quarantined";
        view.accentColor = App.Controls.Theme.HighlightColor;
      } else if (balloonRising) {
        view.Value = "Unusual";
        view.accentColor = App.Controls.Theme.SelectedColor;
      } else if (snap.Learning) {
        view.Value = "Learning";
        view.accentColor = App.Controls.Theme.DangerColor;
      } else {
        view.Value = "Normal";
        view.accentColor = App.Controls.Theme.AccentColor;
      }
    }

    // ---- entries: firewall rules -------------------------------------------------
    private void CollectQuarantined(System.Collections.Generic.List<ProgramEntry> rows, System.Collections.Generic.Dictionary<string, ProgramEntry> byExe) {
      System.Collections.Generic.List<WebFilter.ProgramState> quarantined;
      // Any failure while loading leaves rows and byExe untouched, so the list shows no
      // quarantined rows rather than an error.
      try { quarantined = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(WebFilter.QuarantineList.LoadEntries(), new System.Func<WebFilter.ProgramState, bool>(IsItemActive))); }
      catch { return; }
      foreach (var q in quarantined) {
        ProgramEntry row;
        // Rows are keyed by q.Label. A missing row is created and added to both the dictionary and
        // the list, so later lookups reuse it.
        if (!byExe.TryGetValue(q.Label, out row)) { row = new ProgramEntry() { Name3 = q.Label }; byExe[q.Label] = row; rows.Add(row); }
        row.Command = q.Name;
        row.Path = "Quarantined";
        // An earlier decision already stored in Arguments is kept in brackets. Example: Source "x"
        // and Arguments "allow" give "Quarantined - x (decision: allow)".
        row.Arguments = "Quarantined - " + q.Source + (row.Arguments.Length > 0 ? " (decision: " + row.Arguments + ")" : "");
        // Adds one three-column detail line per quarantine entry to the row.
        row.Rows.Add(new string[] { "Quarantined", "no internet (LAN allowed) - " + q.Source, q.Label });
      }
    }

    private void ResolveDecisions() {
      // Only selected programs that pass HasCommand take part, and their commands are collected
      // before any release happens.
      var withCommand = System.Linq.Enumerable.Where(GetSelectedPrograms(), new System.Func<ProgramEntry, bool>(HasCommand));
      System.Collections.Generic.List<string> commands = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(withCommand, new System.Func<ProgramEntry, string>(GetCommand)));
      // Entries are loaded once, so every command is matched against the same snapshot.
      System.Collections.Generic.List<WebFilter.ProgramState> entries = WebFilter.QuarantineList.LoadEntries();
      foreach (string command in commands) {
        var matcher = new ProgramMatcher() { Program = command };
        // The first entry that matches is used; a command with no match is skipped.
        WebFilter.ProgramState entry = System.Linq.Enumerable.FirstOrDefault(entries, new System.Func<WebFilter.ProgramState, bool>(matcher.MatchesProgram));
        // The loop stops at the first release that fails, and the remaining commands are not
        // tried. RefreshPrograms still runs afterwards.
        if (entry != null && !ReleaseProgram(entry, null)) break;
      }
      RefreshPrograms();
    }

    private static string TruncateText(string text) {
      // A null text becomes empty, and anything longer is cut to its first 16 characters; for
      // example, 20 characters give 16.
      text = text ?? "";
      return text.Length > 16 ? text.Substring(0, 16) : text;
    }

    private string BuildStatusText() {
      return App.Controls.TrafficMonitor.BuildStatusText(true);
    }

    internal void RefreshNotice() {
      // When ThemeName is set the window switches to that tab; otherwise it is revealed with no
      // target.
      if (ThemeName != null) HandleTab(ThemeName); else RevealWindow(null);
    }

    // ---- tray icon families ----------------------------------------------------
    private void LoadIcons() {
      // IconOk serves as the built-once marker for all three icons, since they are assigned
      // together.
      if (IconOk != null) return;
      IconOk = Firewall.IconHelper.GetProgramIcon(Icon);
      IconWarn = TintIcon(IconOk, AccentBlue);
      IconError = TintIcon(IconOk, WarnColor);
    }

    internal static System.Drawing.Icon TintIcon(System.Drawing.Icon icon, System.Drawing.Color tint) {
      // Tints at the system small-icon width, the size used for tray and title-bar icons.
      return TintIconSized(icon, tint, System.Windows.Forms.SystemInformation.SmallIconSize.Width);
    }

    internal static System.Drawing.Icon TintIconSized(System.Drawing.Icon icon, System.Drawing.Color tint, int size) {
      using (var bitmap = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) {
          graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
          // The source icon is drawn at the target size first, so the recolouring works on the
          // pixels that will be shown.
          graphics.DrawIcon(new System.Drawing.Icon(icon, size, size), new System.Drawing.Rectangle(0, 0, size, size));
        }
        for (int y = 0; y < size; y++) {
          for (int x = 0; x < size; x++) {
            var pixel = bitmap.GetPixel(x, y);
            // Fully transparent pixels are skipped, so the icon's outline and its alpha stay
            // unchanged.
            if (pixel.A == 0) continue;
            // grey value of the pixel, a little brighter, carried over to the tint colour
            double luminance = (0.3 * pixel.R + 0.59 * pixel.G + 0.11 * pixel.B) / 255d * 1.25;
            // Example: grey 200 gives luminance 0.98, so tint (0,120,215) becomes (0,117,210). A
            // white pixel gives 1.25, and any channel over 255 is clamped.
            bitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(pixel.A,
              System.Math.Min(255, (int)(luminance * tint.R)),
              System.Math.Min(255, (int)(luminance * tint.G)),
              System.Math.Min(255, (int)(luminance * tint.B))));
          }
        }
        // GetHicon returns an unmanaged handle. The clone is made and returned before the finally
        // block destroys that handle.
        System.IntPtr handle = bitmap.GetHicon();
        try {
          using (var temp = System.Drawing.Icon.FromHandle(handle)) return (System.Drawing.Icon)temp.Clone();
        } finally {
          DestroyIcon(handle);
        }
      }
    }

    private void SetTrayIconLevel(int level) {
      try {
        // Clears the taskbar overlay on every call, whatever level is requested.
        ShowTrayNotice(0);
        // The three title-bar icons are built together on first use, at the small-icon size.
        if (IconInfo == null) {
          int size = System.Windows.Forms.SystemInformation.SmallIconSize.Width;
          IconInfo = new System.Drawing.Icon(Icon, size, size);
          IconShield = TintIconSized(Icon, AccentBlue, size);
          IconLock = TintIconSized(Icon, WarnColor, size);
        }
        // Level 2 selects the lock icon, level 1 the shield icon, and any other value the plain
        // icon.
        System.Drawing.Icon icon = level == 2 ? IconLock : level == 1 ? IconShield : IconInfo;
        // The message is sent only when the icon changed or the window handle was recreated; a new
        // handle has no icon set yet.
        if (IsHandleCreated && (IconGlobe != icon || WindowHandle != Handle)) {
          // WM_SETICON, small icon of the title bar
          SendMessageW2(Handle, 128, System.IntPtr.Zero, icon.Handle);
          IconGlobe = icon;
          WindowHandle = Handle;
        }
      } catch (System.Exception ex) {
        // Failures are recorded as a problem note and are not rethrown, so a failed icon change
        // does not stop the caller.
        App.Controls.ProblemReporter.SaveProblemNote("windowring", "The title bar's coloured coin could not be set",
          "WindowRing(level " + level + ") failed on " + System.Environment.OSVersion + ".", ex, false);
      }
    }

    private void ShowTrayNotice(int level) {
      try {
        // Without a handle or a taskbar button there is nothing to draw an overlay on.
        if (!IsHandleCreated || !ShowInTaskbar) return;
        if (ScanRow == null) {
          // The notifier is created and Reset once, then reused on later calls.
          ScanRow = (IShellBridge)(object)new TrayNotifier();
          ScanRow.Reset();
        }
        if (IconBanner == null) {
          // The blue dot is used for level 1 and the red dot for level 2; both are built once.
          IconBanner = MakeDotIcon(System.Drawing.Color.FromArgb(40, 140, 255));
          IconQuiet = MakeDotIcon(System.Drawing.Color.FromArgb(215, 35, 35));
        }
        // Level 0 passes a zero handle with an empty description, which clears the overlay. Any
        // failure below is silently ignored.
        System.IntPtr overlay = level == 2 ? IconQuiet.Handle : level == 1 ? IconBanner.Handle : System.IntPtr.Zero;
        string description = level == 2 ? "Alarm" : level == 1 ? "Something to decide" : "";
        ScanRow.SetTitle(Handle, overlay, description);
      } catch {
      }
    }

    private static System.Drawing.Icon MakeDotIcon(System.Drawing.Color color) {
      using (var bitmap = new System.Drawing.Bitmap(16, 16)) {
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) {
          graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
          // A 14-pixel white disc with a 10-pixel coloured disc centred inside it leaves a 2-pixel
          // white rim.
          using (var white = new System.Drawing.SolidBrush(System.Drawing.Color.White)) graphics.FillEllipse(white, 1, 1, 14, 14);
          using (var brush = new System.Drawing.SolidBrush(color)) graphics.FillEllipse(brush, 3, 3, 10, 10);
        }
        // The same handle and clone pattern as TintIconSized: clone first, then destroy the
        // GetHicon handle.
        System.IntPtr handle = bitmap.GetHicon();
        try {
          using (var temp = System.Drawing.Icon.FromHandle(handle)) return (System.Drawing.Icon)temp.Clone();
        } finally {
          DestroyIcon(handle);
        }
      }
    }

    private void PromoteTrayIcon() {
      // Promotion stops once TrayPromoted is set, or after about 41 attempts counted in
      // TrayIconIndex, which increases on every attempt.
      if (trayIcon == null || ReadRegistryInt("TrayPromoted", 0) != 0 || TrayIconIndex > 40) return;
      TrayIconIndex++;
      try {
        using (var settings = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Control Panel\\NotifyIconSettings")) {
          if (settings == null) {
            // Without the settings key, the first three attempts return early. On the fourth
            // (index 4) the promotion is marked done, and the drag hint is shown at most once,
            // guarded by TrayHint.
            if (TrayIconIndex < 4) return;
            WriteRegistryInt("TrayPromoted", 1);
            if (ReadRegistryInt("TrayHint", 0) == 0) {
              WriteRegistryInt("TrayHint", 1);
              App.TrayAlerts.Notify("hint", "Keep the Quametix coin in view",
                "Drag the coin from the ^ area next to the clock onto the taskbar: gold = all OK, blue = something to decide, red = alarm.",
                System.Windows.Forms.ToolTipIcon.Info, (System.Action)null);
            }
            return;
          }
          string exeName = System.IO.Path.GetFileName(System.Windows.Forms.Application.ExecutablePath);
          foreach (string name in settings.GetSubKeyNames()) {
            using (var key = settings.OpenSubKey(name, true)) {
              string path = key == null ? null : key.GetValue("ExecutablePath") as string;
              // A key matches only when its ExecutablePath ends with this exe's file name.
              if (path == null || !path.EndsWith("\\" + exeName, System.StringComparison.OrdinalIgnoreCase)) continue;
              // It must also contain the product name or equal this exe's full path, so another
              // program that happens to share the file name is passed over.
              if (path.IndexOf("Quametix", System.StringComparison.OrdinalIgnoreCase) < 0 && !string.Equals(path, System.Windows.Forms.Application.ExecutablePath, System.StringComparison.OrdinalIgnoreCase)) continue;
              // Promotes the first matching key only. If no key matches, TrayPromoted stays 0 and
              // a later call retries, until the attempt limit is reached.
              key.SetValue("IsPromoted", 1, Microsoft.Win32.RegistryValueKind.DWord);
              WriteRegistryInt("TrayPromoted", 1);
              return;
            }
          }
        }
      } catch {
      }
    }

    // ---- uninstall protection ----------------------------------------------------
    private void ShowUninstallDialog() {
      var state = new PasswordState() { Window = this };
      // Viewer mode returns before the dialog is created, so nothing needs disposing on that path.
      if (BlockIfViewerMode()) return;
      // HasPassword decides which fields, label texts and buttons the dialog gets.
      state.HasPassword = WebFilter.UninstallProtection.IsSet;
      var context = new PasswordDialogContext();
      context.Dialog = new System.Windows.Forms.Form() {
        Text = "Uninstall protection",
        ClientSize = new System.Drawing.Size(560, 380),
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
        MaximizeBox = false,
        MinimizeBox = false,
        ShowInTaskbar = false
      };
      // The finally block disposes the dialog on every path, including exceptions thrown while it
      // is built.
      try {
        var handlers = new PasswordDialogHandlers() { Context = context, State = state };
        var heading = Firewall.DialogFrame.Create(context.Dialog, "shield", context.Dialog.Text, state.HasPassword
          ? "Password set - removing Quametix needs it, also by hand."
          : "Unattended removal is blocked; removal by hand needs one confirmation.");
        context.Dialog.Controls.Add(new System.Windows.Forms.Label() {
          Left = 12, Top = 10, Width = 536, Height = 92,
          Text = "Malware that gets administrator rights tries to switch security software off first. Always on: an unattended removal (/uninstall /quiet - what malware and scripts use) is refused without the uninstall code for this computer (/code=..., from the partner area or office@vendor.example), and every removal or attempt is reported. Removal by hand in Settings > Apps needs one confirmation. An uninstall password ALSO locks the removal by hand (and works for unattended removal: /pw=<password>). Keep it safe."
        });
        // Each field row adds 34. With a password the rows sit at 108, 142 and 176 and the status
        // at 210; without one they sit at 108 and 142 and the status at 176.
        int top = 108;
        handlers.CurrentPasswordBox = null;
        if (state.HasPassword) {
          context.Dialog.Controls.Add(new System.Windows.Forms.Label() { Left = 12, Top = top + 3, Width = 170, Text = "Current password:" });
          handlers.CurrentPasswordBox = new System.Windows.Forms.TextBox() { Left = 190, Top = top, Width = 250, UseSystemPasswordChar = true };
          context.Dialog.Controls.Add(handlers.CurrentPasswordBox);
          top += 34;
        }
        context.Dialog.Controls.Add(new System.Windows.Forms.Label() { Left = 12, Top = top + 3, Width = 170, Text = state.HasPassword ? "New password:" : "Password:" });
        handlers.NewPasswordBox = new System.Windows.Forms.TextBox() { Left = 190, Top = top, Width = 250, UseSystemPasswordChar = true };
        context.Dialog.Controls.Add(handlers.NewPasswordBox);
        top += 34;
        context.Dialog.Controls.Add(new System.Windows.Forms.Label() { Left = 12, Top = top + 3, Width = 170, Text = "Repeat:" });
        handlers.ConfirmBox = new System.Windows.Forms.TextBox() { Left = 190, Top = top, Width = 250, UseSystemPasswordChar = true };
        context.Dialog.Controls.Add(handlers.ConfirmBox);
        top += 34;
        handlers.StatusLabel = new System.Windows.Forms.Label() {
          Left = 12, Top = top, Width = 536, Height = 40, ForeColor = System.Drawing.Color.DimGray,
          Text = "At least 8 characters." + (state.HasPassword ? " Leave both empty and click Switch off to remove the protection." : "")
        };
        context.Dialog.Controls.Add(handlers.StatusLabel);
        var btnApply = new System.Windows.Forms.Button() { Text = state.HasPassword ? "Change" : "Switch on", Left = 280, Top = 340, Width = 100, Height = 28 };
        // Switch off exists only when a password is already set; the later null checks depend on
        // that.
        var btnOff = state.HasPassword ? new System.Windows.Forms.Button() { Text = "Switch off", Left = 12, Top = 340, Width = 100, Height = 28 } : null;
        var btnClose = new System.Windows.Forms.Button() { Text = "Close", Left = 463, Top = 340, Width = 85, Height = 28, DialogResult = System.Windows.Forms.DialogResult.Cancel };
        context.Dialog.Controls.Add(btnApply);
        context.Dialog.Controls.Add(btnClose);
        if (btnOff != null) context.Dialog.Controls.Add(btnOff);
        context.Dialog.AcceptButton = btnApply;
        context.Dialog.CancelButton = btnClose;
        // OnSubmit is assigned before the buttons are wired, so it is set by the time Apply can be
        // clicked.
        handlers.OnSubmit = new System.Action<string, string>(handlers.ApplyPassword);
        btnApply.Click += handlers.OnSave;
        if (btnOff != null) btnOff.Click += handlers.OnRemovePassword;
        if (btnOff != null) heading.AddLeadingButtons(new System.Windows.Forms.Control[] { btnOff });
        heading.AddTrailingButtons(new System.Windows.Forms.Control[] { btnClose, btnApply });
        heading.IsBare = true;
        heading.Layout();
        // The result message reads IsSet after the dialog closes, so it reports the state the
        // dialog left. Close returns Cancel and shows no message.
        if (context.Dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
          Firewall.MessageDialogs.Show(this, WebFilter.UninstallProtection.IsSet
            ? "Uninstall protection is on. Removing Quametix now needs the password."
            : "Uninstall protection is off.", "Uninstall protection", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
      } finally {
        if (context.Dialog != null) context.Dialog.Dispose();
      }
    }

    // ---- update status -------------------------------------------------------------
    private static System.Collections.Generic.Dictionary<string, object> FetchUpdateStatus(out bool fromService) {
      System.Collections.Generic.Dictionary<string, object> reply = Firewall.PipeClient.SendRequest("update_status", null, 2000);
      // The reply counts as coming from the service only when it is present and its "ok" value is
      // the string "True".
      fromService = reply != null && Firewall.PipeClient.GetString(reply, "ok") == "True";
      if (fromService) return reply;
      // Otherwise the cached status is used, or an empty dictionary when there is none, so callers
      // never get null.
      return WebFilter.CachedStatus.Load() ?? new System.Collections.Generic.Dictionary<string, object>();
    }
  }
}
