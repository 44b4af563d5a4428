/*
 * Holds part of the main window: a self-test of the background check runner, the settings backup
 * dialog with its import, and the firewall-changes page. The self-test starts jobs on a JobRunner,
 * waits on the job's ManualResetEvent signals, and writes a timed report to the temp folder. The
 * import reads each list in a backup folder, skips entries that already exist, and records a
 * summary in the settings history. The changes page builds its list and chips once; RefreshChanges
 * then snapshots the recorded changes for the chosen period and loads them on a background thread,
 * with IsUpdating blocking a second load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Runs the runner checks and two timed real checks, and returns the number of failed
        /// checks, so 0 means all passed.
        /// </summary>
        internal static int RunSelfTest2()
        {
            // The logger collects the report text and the failure count; every check below goes
            // through its Record method via the check delegate.
            ReportLogger log = new ReportLogger();
            log.Builder = new StringBuilder();
            log.FailureCount = 0;
            Action<bool, string> check = new Action<bool, string>(log.Record);
            try
            {
                // The job object carries the signals, counters and results that the worker and the
                // callbacks share with this test thread. Every signal starts unset, so the work
                // and the checks wait until the test releases them.
                BackgroundJob job = new BackgroundJob();
                job.Context = log;
                int uiThread = Thread.CurrentThread.ManagedThreadId;
                JobRunner<List<string>> runner = new JobRunner<List<string>>();
                job.ContinueSignal = new ManualResetEvent(false);
                job.ResultSignal = new ManualResetEvent(false);
                job.PendingSignal = new ManualResetEvent(false);
                job.WorkerThreadId = 0;
                job.RunCount = 0;
                job.Results = null;
                job.PendingResults = null;
                job.ResultThreadId = 0;
                Func<ProgressTracker, List<string>> work = new Func<ProgressTracker, List<string>>(job.RunJob);

                Stopwatch watch = Stopwatch.StartNew();
                // The test expects Start to return within 200 ms while the work is held at its
                // first step until ContinueSignal is set.
                bool started = runner.Start(3, "Checking", work, new Action<List<string>, Exception>(job.StoreItems), "selftest");
                long startMs = watch.ElapsedMilliseconds;
                check(started && startMs < 200L, "Start returns at once while the work runs on (" + startMs + " ms)");
                check(runner.Busy, "the runner is busy while the work runs");

                // A second Start during a run must return false, and its callback must still get
                // the same result as the first caller.
                bool joined = runner.Start(3, "Checking", work, new Action<List<string>, Exception>(job.StorePending), "selftest");
                check(!joined, "a second Start while running joins the running check (no second check)");

                // Polls every 10 ms for about 1 s at most, until the work reaches step 1 or the
                // runner has no current tracker.
                for (int wait = 0; wait < 100 && runner.Current != null && runner.Current.StepNo < 1; wait++)
                    Thread.Sleep(10);
                ProgressTracker progress = runner.Current;
                check(progress != null && progress.StepNo == 1 && progress.Steps == 3 && progress.Text.StartsWith("Checking 1 of 3: first"),
                    "progress: \"" + (progress != null ? progress.Text : "(none)") + "\"");

                // Releasing the work lets it finish; both callbacks then set their own signal, and
                // each wait gives up after 5 s.
                job.ContinueSignal.Set();
                check(job.ResultSignal.WaitOne(5000) && job.PendingSignal.WaitOne(5000), "both callers get the result");
                // ReferenceEquals proves that one run produced one list and handed it to both
                // callers.
                check(job.RunCount == 1 && job.Results != null && ReferenceEquals(job.Results, job.PendingResults),
                    "the work ran once (" + job.RunCount + "), both callers got the same result");
                check(job.WorkerThreadId != uiThread && job.ResultThreadId != uiThread, "the work runs off the calling (UI) thread");
                check(progress != null && progress.Finished && progress.Times.Count == 3,
                    "every step is timed (" + (progress != null ? progress.Times.Count : 0) + " of 3)");

                // Resetting holds the next run at its first step again, so Last can be read while
                // the runner is busy.
                job.ContinueSignal.Reset();
                job.DoneSignal = new ManualResetEvent(false);
                runner.Start(3, "Checking", work, new Action<List<string>, Exception>(job.SignalDone), "selftest");
                watch.Restart();
                List<string> last = runner.Last;
                long lastMs = watch.ElapsedMilliseconds;
                // Last must still be the first run's result ("result 1") and must come back within
                // 50 ms, without waiting for the running work.
                check(last != null && last[0] == "result 1" && lastMs < 50L,
                    "while a new check runs, the last result is returned instantly (" + lastMs + " ms)");
                job.ContinueSignal.Set();
                job.DoneSignal.WaitOne(5000);
                check(runner.Last != null && runner.Last[0] == "result 2" && !runner.Busy, "the new result replaces it when done");

                job.LastError = null;
                job.ErrorSignal = new ManualResetEvent(false);
                // ReadUnsupported is expected to fail with the message "boom"; the check then
                // wants the error passed to the callback, the runner idle, and Last still "result
                // 2".
                runner.Start(1, "Checking", new Func<ProgressTracker, List<string>>(ReadUnsupported),
                    new Action<List<string>, Exception>(job.StoreError), "selftest");
                check(job.ErrorSignal.WaitOne(5000) && job.LastError != null && job.LastError.Message == "boom" && !runner.Busy && runner.Last[0] == "result 2",
                    "a failed check reports its error and keeps the last good result");

                // GetUninitializedObject makes a MainForm without running its constructor, so no
                // window or controls exist and every field is null. The fields that the real check
                // reads are filled by reflection. A misspelled name makes GetField return null,
                // and the outer catch then records the resulting exception as a failure.
                job.OwnerForm = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
                Dictionary<string, object> fields = new Dictionary<string, object>();
                fields.Add("_recentLog", new List<string>());
                fields.Add("_recentLock", new object());
                fields.Add("_localIps", new HashSet<string>());
                fields.Add("_allRules", new List<FwRule>());
                fields.Add("_fixErrors", new List<string>());
                foreach (KeyValuePair<string, object> field in fields)
                    typeof(MainForm).GetField(field.Key, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(job.OwnerForm, field.Value);

                JobRunner<List<Finding>> realRunner = new JobRunner<List<Finding>>();
                job.CompletionSignal = new ManualResetEvent(false);
                job.Items = null;
                job.ItemError = null;
                watch.Restart();
                // Source is cleared so that the timing block below prints only if this run sets
                // it.
                job.Source = null;
                // The real check runs as 12 steps through the same runner path as the UI, with a
                // FetchItems job and its own completion signal.
                realRunner.Start(12, "Checking", new Func<ProgressTracker, List<Finding>>(job.FetchItems),
                    new Action<List<Finding>, Exception>(job.StoreItems), "selftest real check");
                long realStartMs = watch.ElapsedMilliseconds;

                List<string> progressTexts = new List<string>();
                string lastText = null;
                // Polls every 25 ms until the job signals completion, and keeps each progress text
                // that differs from the previous one. The check below needs at least two different
                // texts.
                while (!job.CompletionSignal.WaitOne(25))
                {
                    ProgressTracker current = realRunner.Current;
                    string text = current != null ? current.Text : null;
                    if (text != null && text != lastText)
                    {
                        progressTexts.Add(text);
                        lastText = text;
                    }
                }
                check(realStartMs < 200L, "the real check starts in the background at once (" + realStartMs + " ms)");
                bool finished = job.ItemError == null && job.Items != null;
                check(finished, "the real check of this computer finished: "
                    + (job.Items != null ? job.Items.Count + " findings" : "error " + (job.ItemError != null ? job.ItemError.Message : ""))
                    + " in " + watch.ElapsedMilliseconds + " ms");
                check(progressTexts.Count >= 2, "the progress moved while it ran (" + progressTexts.Count + " different texts, e.g. \""
                    + (progressTexts.Count > 0 ? progressTexts[progressTexts.Count / 2] : "") + "\")");

                log.Builder.AppendLine();
                log.Builder.AppendLine("Measured on " + Environment.MachineName + " (" + Environment.OSVersion.VersionString + "), "
                    + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") + " UTC:");
                if (job.Source != null)
                {
                    foreach (KeyValuePair<string, long> step in job.Source.Times)
                        log.Builder.AppendLine(string.Format("  {0,7} ms  {1}", step.Value, step.Key));
                    log.Builder.AppendLine(string.Format("  {0,7} ms  TOTAL (first run)", job.Source.TotalMs));
                    log.Builder.AppendLine();
                }

                // The second run calls RunSecurityChecks directly on this thread with a fresh
                // 12-step tracker. An exception is ignored so the timings it reached are still
                // reported, and Finish closes the last step before Times is read.
                ProgressTracker tracker = new ProgressTracker(12, "Checking");
                watch.Restart();
                try
                {
                    job.OwnerForm.RunSecurityChecks(tracker);
                }
                catch
                {
                }
                tracker.Finish();
                foreach (KeyValuePair<string, long> step in tracker.Times)
                    log.Builder.AppendLine(string.Format("  {0,7} ms  {1}", step.Value, step.Key));
                log.Builder.AppendLine(string.Format("  {0,7} ms  TOTAL (second run, warm caches)", tracker.TotalMs));
                check(tracker.Times.Count == 12, "the check reports all 12 steps (" + tracker.Times.Count + ")");
            }
            catch (Exception ex)
            {
                // Any exception in the test counts as one failure and puts its full text into the
                // report.
                check(false, "exception: " + ex);
            }
            log.Builder.AppendLine();
            log.Builder.AppendLine(log.FailureCount == 0 ? "ALL PASSED" : log.FailureCount + " FAILED");
            try
            {
                // The report goes to the user's temp folder; a failed write is ignored, so the
                // return value still reflects only the checks.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-scanspeed.txt"), log.Builder.ToString());
            }
            catch
            {
            }
            return log.FailureCount;
        }

        /// <summary>
        /// Builds a modal dialog with export, import and history actions; the click handlers get
        /// the dialog and the status label through SettingsBackupHandlers.
        /// </summary>
        private void ShowSettingsBackupDialog()
        {
            // The window sits in a holder object so the handlers can reach it and this method can
            // dispose it in the finally block.
            DialogOwner owner = new DialogOwner();
            owner.Window = new Form
            {
                Text = "Settings backup",
                ClientSize = new Size(560, 300),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false
            };
            try
            {
                SettingsBackupHandlers handlers = new SettingsBackupHandlers();
                handlers.OwnerHolder = owner;
                handlers.Host = this;
                DialogFrame frame = DialogFrame.Create(owner.Window, "archive", owner.Window.Text, "Export Quametix's settings to a folder - or import them back.");
                owner.Window.Controls.Add(new Label
                {
                    Left = 14,
                    Top = 12,
                    Width = 532,
                    Height = 118,
                    Text = "Quametix keeps its settings in " + SettingsStore.DataFolder + ". Every change is saved safely: one program at a time, checked, with the previous version kept as a .bak file, and listed in settings-history.log.\n\nExport copies the settings, the ban list, outbound decisions, IP address groups, port-scan exceptions and ignored scan findings into a folder - to keep a copy or to move to another computer. Passwords, tokens and keys are left out.\n\nImport adds them back (administrator): settings are merged over the current ones, lists are added - nothing is removed."
                });
                Button exportButton = new Button { Text = "Export settings...", Left = 14, Top = 140, Width = 170, Height = 30 };
                Button importButton = new Button { Text = "Import settings...", Left = 194, Top = 140, Width = 170, Height = 30 };
                LinkLabel historyLink = new LinkLabel { Text = "Show the settings history (what changed, when)", Left = 14, Top = 186, Width = 400 };
                handlers.StatusLabel = new Label { Left = 14, Top = 214, Width = 532, Height = 40, ForeColor = Color.DimGray };
                // DialogResult Cancel closes the dialog on click, and as CancelButton it also
                // closes on Esc.
                Button closeButton = new Button { Text = "Close", Left = 461, Top = 258, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
                owner.Window.Controls.AddRange(new Control[] { exportButton, importButton, historyLink, handlers.StatusLabel, closeButton });
                owner.Window.CancelButton = closeButton;
                frame.AddTrailingButtons(new Control[] { closeButton });
                frame.IsBare = true;
                frame.Layout();
                // Only a tooltip marks the import button without administrator rights; the button
                // itself stays enabled here.
                if (!isAdministrator)
                    ToolTips.SetToolTip(importButton, "Needs administrator rights (Quametix runs in Viewer mode)");
                exportButton.Click += new EventHandler(handlers.OnExportClicked);
                importButton.Click += new EventHandler(handlers.OnImportClicked);
                historyLink.LinkClicked += new LinkLabelLinkClickedEventHandler(handlers.OnHistoryLinkClicked);
                owner.Window.ShowDialog(this);
            }
            finally
            {
                if (owner.Window != null)
                    owner.Window.Dispose();
            }
        }

        /// <summary>
        /// Merges a backup folder into the current settings and returns the message to show. Each
        /// list skips entries that already exist, so importing the same folder twice adds nothing
        /// the second time.
        /// </summary>
        private string ImportSettings(string folder)
        {
            FileExistsChecker files = new FileExistsChecker();
            files.BaseFolder = folder;
            // A folder counts as a backup if it has engine.ini or any of the known backup file
            // names.
            if (!File.Exists(Path.Combine(files.BaseFolder, "engine.ini")) && !SettingsBackup.BackupFileNames.Any(new Func<string, bool>(files.Exists)))
                return "This folder is not a Quametix settings backup (no engine.ini).";

            List<string> imported = new List<string>();
            Dictionary<string, string> settings = SettingsBackup.ReadSettingsFile(files.BaseFolder);
            if (settings.Count > 0)
            {
                // A failed settings save returns at once, before any list is touched, with the
                // store's last error.
                if (!ProtectionSettings.SaveChanges(settings, (IEnumerable<string>)null))
                    return "Settings NOT imported: " + ProtectionSettings.lastError;
                imported.Add(settings.Count + " settings");
            }

            int bans = 0;
            foreach (string line in SettingsBackup.ReadLinesIfExists(files.BaseFolder, "banlist.txt"))
            {
                // Ban lines are tab-separated with at least 7 fields: field 0 is the address, 2
                // the expiry or "never", 3 the reason, and 6 must be "active".
                string[] parts = line.Split('\t');
                if (parts.Length < 7 || parts[6] != "active")
                    continue;
                string ip = BanStore.Norm(parts[0]);
                if (ip == null || banStore.IsBanned(ip))
                    continue;
                bool never = parts[2] == "never";
                DateTime until;
                // Only an expiry that parses and already lies in the past skips the line. An
                // unparsable expiry still imports the ban as time-limited ('w').
                if (!never && DateTime.TryParse(parts[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out until) && DateTimeConvert.ToUtc(until) < DateTime.UtcNow)
                    continue;
                // For example, a line with "never", reason "port scan" and "active" becomes a
                // permanent ban ('n') with the reason "port scan (imported)"; an empty reason
                // becomes "Imported (imported)".
                banStore.Add(ip, never ? 'n' : 'w', (parts.Length > 3 && parts[3].Length > 0 ? parts[3] : "Imported") + " (imported)");
                bans++;
            }
            if (bans > 0)
                imported.Add(bans + " bans");

            int decisions = 0;
            // The set holds the targets of existing decisions, built by BuildPortLabel and
            // compared without case. A target repeated in the file is also skipped, because each
            // imported one is added to the set.
            HashSet<string> known = new HashSet<string>(
                outboundGuard.Decisions.Select(new Func<KeyValuePair<string, bool>, string>(BuildPortLabel)),
                StringComparer.OrdinalIgnoreCase);
            foreach (string line in SettingsBackup.ReadLinesIfExists(files.BaseFolder, "outbound_decisions.txt"))
            {
                // Each line is "verb|target"; only allow, block and lan are applied and counted,
                // and any other verb is skipped.
                string[] parts = line.Split('|');
                if (parts.Length != 2 || known.Contains(parts[1]))
                    continue;
                if (parts[0] == "allow")
                    outboundGuard.Allow(parts[1]);
                else if (parts[0] == "block")
                    outboundGuard.Block(parts[1]);
                else if (parts[0] == "lan")
                    outboundGuard.AllowLan(parts[1]);
                else
                    continue;
                known.Add(parts[1]);
                decisions++;
            }
            if (decisions > 0)
                imported.Add(decisions + " outbound decisions");

            // IP and port groups are imported as whole files, so the summary names them without a
            // count.
            string ipGroupsFile = Path.Combine(files.BaseFolder, "ipgroups.txt");
            if (File.Exists(ipGroupsFile))
            {
                IpGroups.ImportFrom(ipGroupsFile);
                imported.Add("IP address groups");
            }
            string portGroupsFile = Path.Combine(files.BaseFolder, "portgroups.txt");
            if (File.Exists(portGroupsFile))
            {
                PortGroups.Store.ImportFrom(portGroupsFile);
                imported.Add("port groups");
            }

            int dnsRules = 0;
            string error;
            var existingDnsRules = DnsRuleEngine.LoadRules();
            foreach (string line in SettingsBackup.ReadLinesIfExists(files.BaseFolder, "dnsrules.txt"))
            {
                string[] parts = line.Split('\t');
                // DNS rule lines are "name<tab>name list". Empty names, comment lines and names
                // that already have a rule are skipped.
                if (parts.Length < 2 || parts[0].Length == 0 || parts[0].StartsWith("#") || existingDnsRules.ContainsKey(parts[0]))
                    continue;
                // The parse error is not reported; a line counts only if its list has at least one
                // name and SetRuleNames succeeds.
                List<string> names = DnsRuleEngine.ParseNameList(parts[1], out error);
                if (names.Count > 0 && DnsRuleEngine.SetRuleNames(parts[0], names, (string)null))
                    dnsRules++;
            }
            if (dnsRules > 0)
                imported.Add(dnsRules + " rules by DNS name");

            int hoursRules = 0;
            // A null result from LoadRules is treated as no rules, so the key set is simply empty.
            List<HoursOfUseService.ScheduledRule> currentRules = HoursOfUseService.LoadRules() ?? new List<HoursOfUseService.ScheduledRule>();
            HashSet<string> currentKeys = new HashSet<string>(currentRules.Select(new Func<HoursOfUseService.ScheduledRule, string>(GetRecordKey)));
            foreach (string line in SettingsBackup.ReadLinesIfExists(files.BaseFolder, "rulehours.txt"))
            {
                string[] parts = line.Split('\t');
                if (parts.Length < 7 || parts[0].Length == 0 || parts[0].StartsWith("#"))
                    continue;
                // Field 6 holds the weekly schedule; a line whose schedule does not parse is
                // skipped, as is a rule whose key already exists.
                WeeklySchedule schedule = WeeklySchedule.Parse(parts[6], out error);
                HoursOfUseService.ScheduledRule rule = HoursOfUseService.CreateRule(parts[0], parts[1], parts[2], parts[3], parts[4], parts[5]);
                if (schedule != null && !currentKeys.Contains(rule.Key) && HoursOfUseService.SaveRule(rule, schedule, (HoursOfUseService.ScheduledRule)null))
                    hoursRules++;
            }
            if (hoursRules > 0)
                imported.Add(hoursRules + " rules with Hours of Use");

            int exceptions = 0;
            foreach (string line in SettingsBackup.ReadLinesIfExists(files.BaseFolder, "scan_exceptions.txt"))
            {
                // Lines are trimmed before the empty, comment and duplicate checks, and the
                // duplicate check ignores case.
                string entry = line.Trim();
                if (entry.Length == 0 || entry.StartsWith("#") || ScanExceptionList.Entries.Contains(entry, StringComparer.OrdinalIgnoreCase))
                    continue;
                if (ScanExceptionList.AddEntry(entry))
                    exceptions++;
            }
            if (exceptions > 0)
                imported.Add(exceptions + " port-scan exceptions");

            // The ignored findings are trimmed by TrimText2 and filtered by IsDataLine before all
            // of them are saved in one call.
            List<string> ignored = SettingsBackup.ReadLinesIfExists(files.BaseFolder, "scan_ignored.txt")
                .Select(new Func<string, string>(TrimText2))
                .Where(new Func<string, bool>(IsDataLine))
                .ToList();
            if (ignored.Count > 0)
            {
                ScanIgnores.SaveIgnored(ignored, true);
                imported.Add(ignored.Count + " ignored scan findings");
            }

            // The history line names the folder and what came in, or "nothing new" when every list
            // was empty or already present.
            SettingsStore.RecordSettingChange("settings imported from " + files.BaseFolder + ": " + (imported.Count == 0 ? "nothing new" : string.Join(", ", imported.ToArray())));
            return imported.Count == 0
                ? "Imported: nothing new (everything was already here)."
                : "Imported: " + string.Join(", ", imported.ToArray()) + ". Passwords are not in a backup - enter them again where needed.";
        }

        /// <summary>
        /// Turns one recorded firewall change into a list entry. The parsed notes and owner are
        /// used only when the caller passes none. A change counts as edited when its title ends
        /// with " (trusted program)" or its program owner is trusted. Only changes with alerts that
        /// are not edited are new, and a new change is pinned when the last review time is at or
        /// after it.
        /// </summary>
        private static FirewallChange2 BuildFinding(DateTime time, string text, int alertCount, string owner, string notes)
        {
            string summary, parsedNotes, parsedOwner;
            bool hasProgramOwner;
            ChangeDescriptionParser.ParseChange(text, out summary, out parsedNotes, out parsedOwner, out hasProgramOwner);
            FirewallChange2 change = new FirewallChange2();
            change.CreatedAt = time;
            change.Title = text ?? "";
            change.Summary = summary;
            change.Notes = string.IsNullOrEmpty(notes) ? parsedNotes : notes;
            change.Owner = string.IsNullOrEmpty(owner) ? parsedOwner : owner;
            change.HasProgramOwner = hasProgramOwner;
            change.IsEdited = change.Title.EndsWith(" (trusted program)", StringComparison.OrdinalIgnoreCase)
                || (hasProgramOwner && TrustedPrograms.IsTrusted(change.Owner));
            change.IsNew = alertCount > 0 && !change.IsEdited;
            change.IsPinned = change.IsNew && IsReviewedSince(time);
            return change;
        }

        private static string ToText(object value)
        {
            return value == null ? "" : value.ToString();
        }

        /// <summary>
        /// Returns only the file name of a path; if GetFileName throws, it returns the input, or ""
        /// for null.
        /// </summary>
        private static string SafeFileName(string path)
        {
            try
            {
                return Path.GetFileName(path);
            }
            catch
            {
                return path ?? "";
            }
        }

        /// <summary>
        /// Builds the firewall-changes page once, assigns it to Overview, wires its chips and list,
        /// and then builds the other pages.
        /// </summary>
        private void BuildChangesPage()
        {
            ContentPanel page = Overview = new ContentPanel();
            page.Header.Title = "Firewall changes";
            page.Header.BackClicked += new Action(ShowOverview2);
            ReviewButton = page.AddChip("Mark all as reviewed", true, false);
            trustButton = page.AddChip("Trust this program's changes", false, false);
            untrustButton = page.AddChip("Untrust", false, false);
            showLogButton = page.AddChip("Show in log", false, false);
            askAiButton3 = page.AddChip("Ask AI", false, false);
            ToolTips.SetToolTip(untrustButton, "Alert again on this program's changes");
            ToolTips.SetToolTip(ReviewButton, "You checked these changes - the Overview turns green again");
            ToolTips.SetToolTip(showLogButton, "Show this change's line in the live log");

            // The three period chips map through DefaultPortSet to the index they select. Each
            // chip gets its own TabSelector, so every handler keeps its own index.
            ActionButtons = new PillButton[]
            {
                page.AddChip("Today", false, true),
                page.AddChip("7 days", false, true),
                page.AddChip("30 days", false, true)
            };
            for (int i = 0; i < ActionButtons.Length; i++)
            {
                TabSelector selector = new TabSelector();
                selector.Host = this;
                selector.TabIndex = DefaultPortSet[i];
                ActionButtons[i].Click += new EventHandler(selector.OnSelected);
            }

            // The five column widths add up to 100, and the last column draws its value as a
            // colored pill.
            page.Notice.SetColumns(
                new string[] { "Time", "What", "Rule name", "Program that made the change", "Severity" },
                new float[] { 9f, 27f, 18f, 34f, 12f },
                new string[] { "dim", "bold", "text", "path", "pill" });
            // PillColors maps each severity text in the last column to its pill color.
            page.Notice.PillColors["serious"] = Theme.HighlightColor;
            page.Notice.PillColors["info"] = Theme.DangerColor;
            page.Notice.PillColors["trusted"] = Theme.AccentColor;
            page.Notice.PillColors["serious - reviewed"] = Theme.AccentColor;
            // Empty cells show this text instead of staying blank.
            page.Notice.EmptyCellText = "not recorded by Windows";
            page.Notice.SelectedIndexChanged += new EventHandler(OnHelpRequested);
            page.Notice.DoubleClick += new EventHandler(OnShowChangeDetails);
            trustButton.Click += new EventHandler(OnEnableAutoRefresh);
            untrustButton.Click += new EventHandler(OnDisableAutoRefresh);
            ReviewButton.Click += new EventHandler(OnMarkReviewed);
            showLogButton.Click += new EventHandler(OnShowSelectedChange);
            askAiButton3.Click += new EventHandler(OnResetView2);
            mainSplit.Panel2.Controls.Add(page);

            BuildUnderAttackPage();
            UpdateButtons();
            UpdateActionButtons();
            BuildProgramsPage();
            BuildSecurityCheckPage();
            BuildPage();
        }

        private void OpenChanges()
        {
            // Shows the page before refreshing, because RefreshChanges returns early without
            // Overview or a window handle.
            ShowPage2("FwChanges");
            RefreshChanges();
        }

        /// <summary>
        /// The review time is read from the registry value FwReviewed. A missing or unparsable
        /// value gives MinValue, which means nothing has been reviewed. Otherwise a change counts
        /// as reviewed when its UTC time is at or before the review time.
        /// </summary>
        private static bool IsReviewedSince(DateTime time)
        {
            DateTime reviewed = DateTimeConvert.ParseUnixTicks(ReadRegistryString("FwReviewed", ""));
            return reviewed != DateTime.MinValue && DateTimeConvert.ToUtc(time) <= reviewed;
        }

        private FirewallChange2 SelectedChange()
        {
            // Returns the Tag of the first selected row, or null when the page is not built,
            // nothing is selected, or the Tag is not a FirewallChange2.
            EntryListView list = Overview == null ? null : Overview.Notice;
            return list != null && list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as FirewallChange2 : null;
        }

        private void UpdateButtons()
        {
            // Before BuildChangesPage has run the buttons are null, so there is nothing to update.
            if (trustButton == null)
                return;
            FirewallChange2 change = SelectedChange();
            // Owner is read without a null check, so entries are expected to carry at least an
            // empty string.
            bool hasOwner = change != null && change.Owner.Length > 0;
            bool trusted = hasOwner && TrustedPrograms.IsTrusted(change.Owner);
            // A system process acts for many programs, so it can be neither trusted nor untrusted
            // here.
            bool systemProcess = hasOwner && TrustedPrograms.IsSystemProcess(change.Owner);
            trustButton.Enabled = hasOwner && !trusted && !systemProcess;
            untrustButton.Enabled = trusted;
            ToolTips.SetToolTip(trustButton, systemProcess
                ? SafeFileName(change.Owner) + " makes changes for many Windows programs - it cannot be trusted as a whole"
                : "Still recorded, but no more alerts for this program's changes");
            showLogButton.Enabled = change != null;
            askAiButton3.Enabled = change != null;
            // Highlights the period chip whose mapped index equals SelectedIndex, and repaints
            // only the chips whose state changes.
            for (int i = 0; i < ActionButtons.Length; i++)
            {
                bool selected = DefaultPortSet[i] == SelectedIndex;
                if (ActionButtons[i].Highlighted != selected)
                {
                    ActionButtons[i].Highlighted = selected;
                    ActionButtons[i].Invalidate();
                }
            }
        }

        /// <summary>
        /// Starts a background load of the changes for the selected period. IsUpdating is set here
        /// and keeps a second call from starting another load meanwhile.
        /// </summary>
        private void RefreshChanges()
        {
            FirewallChangeLoader loader = new FirewallChangeLoader();
            loader.Host = this;
            if (Overview == null || !IsHandleCreated)
                return;
            LastSelectionTime = DateTime.UtcNow;
            UpdateButtons();
            if (IsUpdating)
                return;
            IsUpdating = true;
            loader.RequestId = SelectedIndex;
            // For example, RequestId 1 gives today at midnight, and RequestId 7 gives midnight six
            // days ago; that local time is then converted to UTC.
            DateTime since = DateTime.Today.AddDays(1 - loader.RequestId);
            loader.Since = DateTimeConvert.ToUtc(since);
            // The shared list is copied under its lock, so the loader thread works on its own
            // snapshot while new changes keep arriving.
            lock (firewallChanges)
            {
                loader.Changes = firewallChanges.Where(new Func<FirewallChange, bool>(loader.IsSince)).ToList();
            }
            // A background thread does not keep the process alive when the window closes.
            Thread thread = new Thread(new ThreadStart(loader.Load));
            thread.IsBackground = true;
            thread.Name = "Quametix firewall changes";
            thread.Start();
        }
    }
}
