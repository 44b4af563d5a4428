/*
 * Builds a self-test of the incident form and groups repeated blocked firewall events into single
 * log rows. It also connects the protection engine, queues deferred actions and forwards scan
 * settings. The self-test builds three incidents and shows the form for each of four cases. It
 * checks controls, chips, links and layout, and saves screenshots and a result file to the temp
 * folder. For grouping, BuildEventKey gives each event a key, and GroupEvents folds events that
 * share a key into groups kept in the ProgramPolicies dictionary across batches. AddEvents then
 * swaps each group's old repeat row for a new one and prunes the dictionary once it holds more
 * than 500 groups.
 */
namespace WinFwView;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Firewall;

public partial class MainForm : Form
{

  // Opens the incident form on sample incidents, checks its controls and layout,
  // and writes screenshots and a result file to the temp folder.
  static internal int RunSelfTest()
  {
    // Every check goes through ok, which passes the condition and its description to the checker's
    // RecordResult; the summary and exit code later read checker.failureCount.
    ControlChecker checker = new ControlChecker();
    Application.EnableVisualStyles();
    checker.results = new List<string>();
    checker.failureCount = 0;
    Action<bool, string> ok = checker.RecordResult;

    // Screenshots and the result file all go to the user's temp folder, so a run leaves nothing in
    // the working directory.
    string dir = Path.GetTempPath();
    Incident stopped = CreateIncident("INC-2026-0026", "service", "Security control unavailable", "open", "Quametix protection service stopped unexpectedly", false, new string[] { "Quametix|Incident opened: Quametix Protection was restarted after it stopped unexpectedly (crash or killed)" }, 3);
    Incident tampered = CreateIncident("INC-2026-0031", "tamper", "Unauthorised change", "investigating", "Unauthorised firewall change", true, new string[] { "Quametix|Incident opened: the firewall rule \"Allow 203.0.113.0/24\" was added outside Quametix by C:\\Users\\USER-1\\Downloads\\setup.exe", "Quametix|Repeated: the firewall rule \"Allow 203.0.113.0/24\" was changed outside Quametix", "USER-1|Asked the IT provider (example.com) who made the change." }, 20);
    List<string> ip = new List<string>();
    ip.Add(@"Quametix|Incident opened: Quametix stopped program.exe from reaching the internet: Outbound fan-out: connected to 106 different internet addresses in 5 min, normal for this program <= 20");
    string[] txt = new string[]{ @"Quametix|Quametix stopped tool.exe from reaching the internet: Sudden traffic: suddenly 1070 connections in one minute, normal for this program <= 53; Suspicious location: an UNSIGNED program in a user-writable folder",
      @"Quametix|Quametix stopped python.exe from reaching the internet: Port 25 (spam): connected to a mail server on port 25 (203.0.113.27) but is not a mail program",
      @"Quametix|Outbound lockdown ON until 09:19 - automatic: the quarantined program python.exe is running again as C:\Users\USER-1\AppData\Local\python.exe",
      @"Quametix|Outbound lockdown OFF (time is up)"};
    // i % 4 cycles through the four texts, so the first two appear four times each and the last
    // two three times; with the opening entry, the six repeats and the closing note, the
    // quarantined timeline has 22 entries, giving the grouping something to collapse.
    for (int i = 0; i < 14; i++) ip.Add(txt[i % 4]);
    for (int i = 0; i < 6; i++) ip.Add(@"Quametix|Repeated: Quametix stopped a pasted command: it tried to download and run a program from the internet.");
    ip.Add("USER-1|Checked - all of these were our own development tools.");
    Incident quarantined = CreateIncident("INC-2026-0020", "outbound", "Cyber attack", "open", "Suspicious outbound traffic: program quarantined (automatic protection)", false, ip.ToArray(), 40);

    checker.childrenOf = checker.DescendantsOf;
    checker.matchesFilter = IsEffectivelyVisible;

    // Item1 names the screenshot and prefixes every message, Item2 is the incident shown, and
    // Item3 shrinks the form to its minimum width to test layout at its tightest; the narrow case
    // reuses the stopped incident.
    var cases = new[] {
      Tuple.Create("a", stopped, false),
      Tuple.Create("b", tampered, false),
      Tuple.Create("c", quarantined, false),
      Tuple.Create("a-narrow", stopped, true),
    };
    foreach (var cs in cases)
    {
      IncidentContext context = new IncidentContext();
      context.checker = checker;
      Incident inc = cs.Item2;
      context.incident2 = inc;
      // Count and per-entry values are taken before the form exists, so the later check can show
      // that displaying the incident did not change the stored timeline.
      int before = inc.Timeline.Count;
      List<string> rows = inc.Timeline.Select(GetEntryHash).ToList();
      // An exception anywhere in a case, including First finding no IncidentList, is recorded as
      // one failure for that case, and the loop carries on with the next case.
      try
      {
        using (Form f = BuildIncidentForm(null, inc, true))
        {
          if (cs.Item3) f.Width = f.MinimumSize.Width;
          f.Show();
          // Pending window messages are pumped a few times so layout and painting settle before
          // the form is drawn to a bitmap.
          for (int k = 0; k < 5; k++) Application.DoEvents();
          // The PNG name ends with the case name, for example "-a-narrow.png", so each case gets
          // its own screenshot.
          using (Bitmap bmp = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height)); bmp.Save(Path.Combine(dir, "quametix-incidentform-" + cs.Item1 + ".png"), System.Drawing.Imaging.ImageFormat.Png); }

          List<Control> all = checker.childrenOf(f).ToList();
          string who = cs.Item1 + ": ";
          List<Button> buttons = all.OfType<Button>().ToList();
          // Passes only when exactly one button counts as primary and a Save button is among them.
          ok(buttons.Count(checker.IsPrimaryButton) == 1 && buttons.Any(IsSaveButton),
            who + "exactly one primary button (Save), the rest outline");
          foreach (string b in new string[] { "Ask AI...", "Incident report (DORA)...", "Cancel", "Save", "Add" })
          {
            ButtonLabelCheck label = new ButtonLabelCheck();
            label.titleFilter = context;
            label.checker = checker;
            label.expectedText = b;
            ok(buttons.Any(label.MatchesButtonText), who + "button " + label.expectedText);
          }
          ok(buttons.Any(checker.IsReopenAvailable), who + "Reopen there, hidden while the incident is not closed");
          ok(all.OfType<CheckBox>().Count() == 8, who + "the 8 DORA criteria");
          ok(all.OfType<ComboBox>().Count() == 3, who + "category, status, decision");
          ok(all.OfType<TextBox>().Count(IsMultilineBox) == 3, who + "impact, root cause, measures");
          ok(all.OfType<TextBox>().Any(context.MatchesTitle), who + "title field holds the title");
          OptionCard head = all.OfType<OptionCard>().FirstOrDefault();
          List<string> chip = head == null ? new List<string>() : head.Items.Select(GetLevelKey).ToList();
          // Only the tampered incident is expected to be major: it must show the major chip, an
          // initial-notification chip and three mark-as-sent links, while the others must show
          // "Not major" and no links.
          bool isMajor = inc == tampered;
          ok(isMajor ? chip.Contains("MAJOR - report it") && chip.Any(IsInitialNotification) : chip.Contains("Not major"),
            who + "header chips: " + string.Join(", ", chip.ToArray()));
          List<LinkLabel> reports = all.OfType<LinkLabel>().Where(checker.IsMarkSentLink).ToList();
          ok(isMajor ? reports.Count == 3 : reports.Count == 0, who + "reporting steps " + (isMajor ? "shown (3 x Mark as sent)" : "folded while not major"));
          ok(all.OfType<ToneLabel>().Any(checker.IsIntegrityOk), who + "timeline chip: intact - hash chain verified");
          IncidentList list = all.OfType<IncidentList>().First();

          // The timeline must keep its count and entries, and the store's VerifyTimeline must
          // return null, which the check treats as the hash chain verifying.
          ok(inc.Timeline.Count == before && inc.Timeline.Select(GetEntryKey).SequenceEqual(rows)
              && App.IncidentStore.VerifyTimeline(inc) == null,
            who + "stored timeline untouched, hash chain verifies (" + before + " entries)");
          // Only the quarantined incident has repeats, so only there must the list show fewer rows
          // than its 22 entries.
          if (inc == quarantined)
          {
            ok(list.RowCount < before, who + "repeats grouped for display: " + before + " entries -> " + list.RowCount + " rows");
          }
          List<string> oob = new List<string>();
          // A control fails when it starts left of its parent or ends more than 1 px past the
          // parent's client width.
          foreach (Control r in all.Where(checker.IsCheckableControl))
          {
            Rectangle cb = r.Parent.ClientRectangle;
            if (r.Left < 0 || r.Right > cb.Width + 1) oob.Add(r.GetType().Name + " '" + r.Text + "' outside its parent");
            // Only check boxes and fixed-size labels without ellipsis report a needed width; other
            // controls get 0 and are never flagged, so a check box preferring 130 px in 128 px
            // fails (130 > 129).
            int need = r is CheckBox ? r.GetPreferredSize(Size.Empty).Width : r is Label pl && !pl.AutoEllipsis && !pl.AutoSize ? pl.PreferredWidth : 0;
            if (need > r.Width + 1)
              oob.Add(r.GetType().Name + " '" + r.Text + "' needs " + need + " px, has " + r.Width);
          }
          // At most eight distinct problems are listed in the message, so a broken layout cannot
          // flood the result file.
          ok(oob.Count == 0, who + "nothing outside its parent or cut off" + (oob.Count == 0 ? "" : ": " + string.Join("; ", oob.Distinct().Take(8).ToArray())));

          f.Close();
        }
      }
      catch (Exception ex) { ok(false, cs.Item1 + ": exception " + ex); }
    }
    checker.results.Add("");
    checker.results.Add(checker.failureCount == 0 ? "ALL PASSED" : checker.failureCount + " FAILED");
    // A failed write of the result file is ignored; the exit code, 0 when every check passed and 1
    // otherwise, is still returned.
    try { File.WriteAllLines(Path.Combine(dir, "quametix-selftest-incidentform.txt"), checker.results.ToArray()); } catch { }
    return checker.failureCount == 0 ? 0 : 1;
  }

  // The key under which repeated firewall events are grouped: action, direction
  // with the program or source address, protocol and port. Allowed events and
  // anything that is not a plain firewall event get null and are never grouped.
  static internal string BuildEventKey(FwEvent e)
  {
    if (e == null || e.Kind != null || e.RawLine != null || e.Action == "Allowed") return null;
    bool outbound = string.Equals(e.Direction, "Outbound", StringComparison.OrdinalIgnoreCase);
    // The destination address is left out, so one program blocked towards many addresses forms one
    // group. A blocked outbound TCP event from app.exe to port 443 gives
    // "Blocked|out|app.exe|TCP|443"; inbound events use the source address in place of the
    // program.
    return (e.Action ?? "") + (outbound ? "|out|" + (e.Process ?? "") : "|in|" + (e.SrcIp ?? "")) + "|" + (e.Protocol ?? "") + "|" + e.DstPort.ToString(CultureInfo.InvariantCulture);
  }

  // Groups each event onto an existing group when one already carries the same
  // key, is part of this batch or still shown in the list, and saw its last event
  // within 30s; new groups are recorded in 'src'.
  internal static List<EventGroupState> GroupEvents(IEnumerable<FwEvent> added, Dictionary<string, ColumnState> src)
  {
    List<EventGroupState> rows = new List<EventGroupState>();
    // series holds groups created or extended in this batch, and open maps each group to the index
    // of its latest merged row in rows.
    HashSet<ColumnState> series = new HashSet<ColumnState>();
    Dictionary<ColumnState, int> open = new Dictionary<ColumnState, int>();
    foreach (FwEvent e in added)
    {
      string key = BuildEventKey(e);
      if (key == null)
      {
        rows.Add(new EventGroupState() { Event = e });
        continue;
      }
      ColumnState g;
      // The gap is measured from the group's latest event, so steady repeats keep one group going.
      // Events at 10:00:00 and 10:00:25 fold, while one at 10:01:00 is 35 s later and starts a new
      // group. A group from an earlier batch is reused only while its first row is still in a
      // ListView.
      bool fold = src.TryGetValue(key, out g) && (series.Contains(g) || g.ListRow != null && g.ListRow.ListView != null) && Math.Abs((e.Time - g.PreviousEvent.Time).TotalSeconds) <= 30;
      if (!fold)
      {
        // CurrentEvent keeps the first event for the "since" time in the tooltip, while
        // PreviousEvent tracks the latest one.
        g = new ColumnState();
        g.CurrentEvent = e;
        g.PreviousEvent = e;
        g.RepeatCount = 1;
        if (!string.IsNullOrEmpty(e.DstIp)) g.SeenKeys.Add(e.DstIp);
        // Replaces any older group stored under the same key, so later events fold onto the newest
        // group.
        src[key] = g;
        series.Add(g);
        rows.Add(new EventGroupState() { Event = e, RowState = g });
      }
      else
      {
        g.RepeatCount++;
        g.PreviousEvent = e;
        // Capped so a port being pounded does not hold a huge number of addresses in memory.
        if (g.SeenKeys.Count < 1000 && !string.IsNullOrEmpty(e.DstIp)) g.SeenKeys.Add(e.DstIp);
        int from;
        // A repeated block is one row at the bottom; its earlier row in this batch is dropped.
        if (open.TryGetValue(g, out from)) rows[from] = null;
        open[g] = rows.Count;
        rows.Add(new EventGroupState() { Event = e, RowState = g, IsMerged = true });
      }
    }
    // Nulls are removed only at the end so the indices stored in open stay valid during the loop.
    rows.RemoveAll(r => r == null);
    return rows;
  }

  // Applies a batch of events to the log list, opening or updating one row per
  // group, and forgets old groups once there are many of them.
  void AddEvents(IEnumerable<FwEvent> added)
  {
    List<EventGroupState> batch = GroupEvents(added, ProgramPolicies);
    foreach (EventGroupState s in batch)
    {
      EventGroupState e = s;
      // The first pass removes each merged group's earlier repeat row before any new row is added,
      // so a group never shows more than one repeat row.
      if (!e.IsMerged || e.RowState.ShadowRow == null) continue;
      if (e.RowState.ShadowRow.ListView != null) LogList.Items.Remove(e.RowState.ShadowRow);
      e.RowState.ShadowRow = null;
    }
    foreach (EventGroupState s in batch)
    {
      EventGroupState e = s;
      // Plain rows record their item in ListRow, so later batches can fold onto the group only
      // while that row is still in the list.
      if (e.IsMerged) { e.RowState.ShadowRow = CreateRepeatItem(e.RowState); LogList.Items.Add(e.RowState.ShadowRow); }
      else { ListViewItem item = CreateLogItem(e.Event); LogList.Items.Add(item); if (e.RowState != null) e.RowState.ListRow = item; }
    }
    // Once more than 500 groups are known, entries the filter judges stale against the current
    // time are removed; keys are copied to a list first because the dictionary cannot change
    // during enumeration.
    if (ProgramPolicies.Count > 500)
    {
      StaleSessionFilter stale = new StaleSessionFilter();
      stale.cutoff = DateTime.Now;
      foreach (string k in ProgramPolicies.Where(stale.IsStale).Select(kv => kv.Key).ToList()) ProgramPolicies.Remove(k);
    }
  }

  void ClearGroups()
  {
    // With the groups forgotten, no later event can fold onto a row already in the list.
    ProgramPolicies.Clear();
  }

  // The script a blocked interpreter process was running, for the event details;
  // null when the process is not a script host.
  static string DescribeScript(FwEvent e)
  {
    // Returns early unless the process resolves to a path that the resolver recognises as an
    // interpreter image.
    string path = App.Controls.TrafficMonitor.NormalizeProgram(e.Process, e.Pid);
    if (path == null || !App.Controls.ScriptResolver.IsInterpreterImage(path)) return null;
    App.Controls.ScriptPackage info = null;
    // The cached result is tried first; any exception leaves info null, which is reported as
    // unreadable.
    try { info = App.Controls.ScriptResolver.TryGetCached(e.Pid, path) ?? App.Controls.ScriptResolver.ResolveScript(e.Pid, path, null); }
    catch { }
    if (info == null) return "Script:       not readable any more (the process has ended)";
    return "Script:       " + info.Label + (info.Note.Length > 0 ? "\r\nCommand line: " + info.Note : "");
  }

  ListViewItem CreateRepeatItem(ColumnState g)
  {
    // The repeat row shows the latest event in italics, using a font created once and then reused.
    // The tooltip subtracts one because the first event already has its own row, so RepeatCount 5
    // reads "4 more time(s)".
    ListViewItem item = CreateLogItem(g.PreviousEvent);
    if (BoldFont == null) BoldFont = new Font(LogList.Font, FontStyle.Italic);
    item.Font = BoldFont;
    item.ToolTipText = "the same block repeated " + (g.RepeatCount - 1).ToString("N0", CultureInfo.InvariantCulture) + " more time(s) since " + g.CurrentEvent.Time.ToString("HH:mm:ss") + " - shown as one line";
    return item;
  }

  /// <summary>
  /// In design mode a RemoteEngine is used and ban requests are forwarded to QueryServiceError;
  /// otherwise a local ProtectionEngine runs with administrator rights. Handlers attach to either
  /// engine, but login and tamper monitoring and the startup replay need a ProtectionEngine, and
  /// monitoring also needs administrator rights. Always returns true.
  /// </summary>
  bool ConnectEngine()
  {
    HandlerContext context = new HandlerContext();
    context.form = this;
    if (IsDesignMode)
    {
      BanStore.Forward = QueryServiceError;
      engine = new RemoteEngine();
    }
    else
    {
      engine = new ProtectionEngine(banStore, IsAdministrator());
      AlertService.Enabled = IsAdministrator();
    }
    engine.ScanDetected += this.OnScanDetected;
    engine.LoginFailed += this.RecordLoginFailure;
    engine.FirewallChanged += this.OnFirewallChanged;
    context.engine = engine as ProtectionEngine;
    if (context.engine != null && IsAdministrator())
    {
      context.engine.StartLogins(null);
      context.engine.StartTamper(null);
    }
    context.replayed = false;
    if (context.engine != null) HandleCreated += context.ReplayStartupEvents;
    HandleCreated += this.FlushPendingActions;
    return true;
  }

  // Queues an action to run later; refused while busy, silently dropped once
  // the queue is full.
  bool CreateIcon(Action action)
  {
    // The lock serialises access to the pending list. A true result means accepted, not queued:
    // past 20,000 actions the new one is dropped but true is still returned.
    lock (pendingActions)
    {
      if (IsBusy) return false;
      if (pendingActions.Count < 20000) pendingActions.Add(action);
      return true;
    }
  }

  static string ColumnKey(ListView sender, ColumnHeader col)
  {
    // A list tagged "log" with a column "Time" gives "log/Time"; a null Tag gives "/Time".
    return (sender.Tag ?? "") + "/" + col.Text;
  }

  /// <summary>
  /// These properties store nothing themselves: each read and write goes straight to
  /// ProtectionSettings.
  /// </summary>
  bool _autoBanScans
  {
    get { return ProtectionSettings.AutoBanScans; }
    set { ProtectionSettings.AutoBanScans = value; }
  }

  int _scanMinPorts
  {
    get { return ProtectionSettings.ScanPorts; }
    set { ProtectionSettings.ScanPorts = value; }
  }

  int _scanGapSec
  {
    get { return ProtectionSettings.ScanGapSec; }
    set { ProtectionSettings.ScanGapSec = value; }
  }
}
