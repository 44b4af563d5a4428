/*
 * Nested helper classes that hold the state a callback needs: background jobs, LINQ predicates,
 * and event handlers for menus, dialogs and navigation tiles. The worker classes
 * (FirewallChangeLoader, RefreshWorker2, RefreshContext, FixWorker, CheckContext, OverviewContext)
 * do their work, then pass a completion delegate to Host.BeginInvoke so the results are applied on
 * the form's UI thread. Each of them clears a host busy flag in two places: in its completion, and
 * in the catch around BeginInvoke. That way the flag is reset even when the form can no longer
 * accept the invoke. The predicate classes carry one captured value (a cutoff, an address, a
 * category) into a method used with Enumerable.Where or Any.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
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
        /// Test-style job record driven through a ProgressTracker. RunJob reports three steps, and
        /// the Store* methods are completion callbacks with a (results, error) signature. Each
        /// callback sets its own ManualResetEvent, so a waiting thread can tell which callback ran
        /// and read the fields it wrote.
        /// </summary>
        private sealed class BackgroundJob {
            public MainForm.ReportLogger Context;
            public ManualResetEvent ContinueSignal;
            public ManualResetEvent ResultSignal;
            public ManualResetEvent PendingSignal;
            public int WorkerThreadId;
            public int RunCount;
            public List<string> Results;
            public List<string> PendingResults;
            public int ResultThreadId;
            public ManualResetEvent DoneSignal;
            public Exception LastError;
            public ManualResetEvent ErrorSignal;
            public MainForm OwnerForm;
            public ManualResetEvent CompletionSignal;
            public List<MainForm.Finding> Items;
            public Exception ItemError;
            public ProgressTracker Source;
            /// <summary>
            /// RunCount is raised with Interlocked, so concurrent runs each get a distinct count;
            /// the second run returns "result 2". WaitOne(5000) can hold the job after the first
            /// step until ContinueSignal is set, but its result is ignored, so after five seconds
            /// the job goes on anyway.
            /// </summary>
            public List<string> RunJob(ProgressTracker progress)
            {
                Interlocked.Increment(ref RunCount);
                WorkerThreadId = Thread.CurrentThread.ManagedThreadId;
                progress.BeginStep("first");
                ContinueSignal.WaitOne(5000);
                progress.BeginStep("second");
                Thread.Sleep(30);
                progress.BeginStep("third");
                List<string> results = new List<string>();
                results.Add("result " + (object)RunCount);
                return results;
            }

            /// <summary>
            /// Stores the thread id of the callback so it can be compared with WorkerThreadId. The
            /// error argument is not kept here; StoreError is the callback that captures it.
            /// </summary>
            public void StoreItems(List<string> results, Exception error)
            {
                Results = results;
                ResultThreadId = Thread.CurrentThread.ManagedThreadId;
                ResultSignal.Set();
            }

            public void StorePending(List<string> results, Exception error)
            {
                PendingResults = results;
                PendingSignal.Set();
            }

            public void SignalDone(List<string> results, Exception error)
            {
                DoneSignal.Set();
            }
            public void StoreError(List<string> results, Exception error)
            {
                LastError = error;
                ErrorSignal.Set();
            }

            /// <summary>
            /// Keeps the tracker in Source, so a caller can inspect the progress that
            /// RunSecurityChecks reported, then returns the form's findings unchanged.
            /// </summary>
            public List<MainForm.Finding> FetchItems(ProgressTracker progress)
            {
                Source = progress;
                return OwnerForm.RunSecurityChecks(progress);
            }

            /// <summary>
            /// Items and ItemError are both written before CompletionSignal is set, so a thread
            /// waiting on the signal sees both values.
            /// </summary>
            public void StoreItems(List<MainForm.Finding> items, Exception error)
            {
                Items = items;
                ItemError = error;
                this.CompletionSignal.Set();
            }
        }

        /// <summary>
        /// Shared box for the window that dialogs are parented to; the backup handlers read Window
        /// at click time through OwnerHolder.
        /// </summary>
        private sealed class DialogOwner {
            public Form Window;
        }

        private sealed class SettingsBackupHandlers {
            public MainForm.DialogOwner OwnerHolder;
            public Label StatusLabel;
            public MainForm Host;
            /// <summary>
            /// Starts browsing in the user's Personal folder. Cancelling leaves the status label
            /// untouched. On success the label turns green and shows the folder ExportSettings
            /// returned; any exception is shown in red with its message.
            /// </summary>
            public void OnExportClicked(object sender, EventArgs e)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                    dialog.Description = "Where should the settings backup folder be created?";
                    dialog.ShowNewFolderButton = true;
                    dialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    if (!(dialog.ShowDialog(OwnerHolder.Window) == DialogResult.OK))
                        return;
                    try {
                        string folder = SettingsBackup.ExportSettings(dialog.SelectedPath);
                        StatusLabel.ForeColor = Color.FromArgb(0, 120, 0);
                        StatusLabel.Text = "Exported to " + folder;
                    } catch (Exception ex) {
                        StatusLabel.ForeColor = Color.FromArgb(190, 0, 0);
                        StatusLabel.Text = "Export failed: " + ex.Message;
                    }
                }
            }

            public void OnImportClicked(object sender, EventArgs e)
            {
                // Viewer mode stops the import before any dialog is shown.
                if (Host.BlockIfViewerMode())
                    return;
                using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                    dialog.Description = "Choose a Quametix settings backup folder (it contains engine.ini)";
                    // The new-folder button is hidden because the user must pick an existing
                    // backup folder.
                    dialog.ShowNewFolderButton = false;
                    if (!(dialog.ShowDialog(OwnerHolder.Window) == DialogResult.OK))
                        return;
                    try {
                        string result = Host.ImportSettings(dialog.SelectedPath);
                        // ImportSettings reports failure as text too: any result not starting with
                        // "Imported" is shown in red, just like a thrown exception.
                        StatusLabel.ForeColor = result.StartsWith("Imported") ? Color.FromArgb(0, 120, 0) : Color.FromArgb(190, 0, 0);
                        StatusLabel.Text = result;
                    } catch (Exception ex) {
                        StatusLabel.ForeColor = Color.FromArgb(190, 0, 0);
                        StatusLabel.Text = "Import failed: " + ex.Message;
                    }
                }
            }

            public void OnHistoryLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
            {
                try {
                    if (File.Exists(SettingsStore.HistoryFilePath)) {
                        // The path is wrapped in quotes so a history path containing spaces
                        // reaches notepad as one argument.
                        ProcessStartInfo startInfo = new ProcessStartInfo("notepad.exe", "\"" + SettingsStore.HistoryFilePath + "\"");
                        startInfo.UseShellExecute = true;
                        Process.Start(startInfo);
                    } else
                        StatusLabel.Text = "No settings history yet.";
                } catch (Exception ex) {
                    // Errors only replace the label text; the colour from an earlier export or
                    // import stays as it was.
                    StatusLabel.Text = ex.Message;
                }
            }
        }

        private sealed class FileExistsChecker {
            public string BaseFolder;
            /// <summary>
            /// fileName is taken relative to BaseFolder; a rooted fileName makes Path.Combine
            /// ignore BaseFolder.
            /// </summary>
            public bool Exists(string fileName) => File.Exists(Path.Combine(BaseFolder, fileName));
        }

        private sealed class TabSelector
        {
            public int TabIndex;
            public MainForm Host;
            public void OnSelected(object sender, EventArgs e)
            {
                // SelectedIndex is set before RefreshChanges so the refresh works on the tab that
                // was just selected.
                Host.SelectedIndex = TabIndex;
                Host.RefreshChanges();
            }
        }

        /// <summary>
        /// Loads firewall change rows newer than Since from the history database, falls back to the
        /// in-memory Changes list, and hands the rows to the form through BeginInvoke. RequestId
        /// records which tab the load was started for.
        /// </summary>
        private sealed class FirewallChangeLoader {
            public int RequestId;
            public DateTime Since;
            public List<FirewallChange> Changes;
            public MainForm Host;
            /// <summary>
            /// Delegate caches, created on first use and then reused by every load.
            /// </summary>
            private static Func<FirewallChange, DateTime> TimeSelector;
            private static Func<FirewallChange, MainForm.FirewallChange2> RowSelector;
            public bool IsSince(FirewallChange change) => change.Utc >= Since;
            public void Load()
            {
                DateTime time;
                Action apply = null;
                MainForm.FirewallChangeLoader.ChangeRefresh refresh = new MainForm.FirewallChangeLoader.ChangeRefresh();
                refresh.Loader = this;
                refresh.Rows = new List<MainForm.FirewallChange2>();
                try {
                    // Newest first and capped at 5000 rows; the bound parameter is Since in the
                    // store's own time format.
                    string sql = "SELECT t, detail, severity, service, user FROM events WHERE kind='fwchange' AND t>=? ORDER BY t DESC LIMIT 5000";
                    object[] args = new object[1];
                    args[0] = HistoryStore.FormatStoredTime(Since);
                    foreach (Dictionary<string, object> row in HistoryStore.Query(sql, args)) {
                        time = HistoryStore.ParseStoredTime(row["t"]);
                        // Rows whose time cannot be parsed come back as DateTime.MinValue and are
                        // skipped rather than shown.
                        if (time == DateTime.MinValue)
                            continue;
                        refresh.Rows.Add(MainForm.BuildFinding(time, MainForm.ToText(row["detail"]), (int)HistoryStore.ToLong(row["severity"]), MainForm.ToText(row["service"]), MainForm.ToText(row["user"])));
                    }
                } catch { }
                // The fallback converts the whole Changes list, newest first, and is used only
                // when the query produced no rows.
                if (refresh.Rows.Count == 0)
                    refresh.Rows = Enumerable.ToList(Enumerable.Select(Enumerable.OrderByDescending(Changes, TimeSelector ?? (TimeSelector = TimeOf)), RowSelector ?? (RowSelector = ToRow)));
                try {
                    Host.BeginInvoke(apply ?? (apply = refresh.ApplyRows));
                } catch {
                    // The form could not take the invoke, so the updating flag is cleared here
                    // instead of in ApplyRows.
                    Host.IsUpdating = false;
                }
            }

            private static DateTime TimeOf(FirewallChange change) => change.Time;

            /// <summary>
            /// Alert changes get severity 1 and the others 0, matching the integer severity column
            /// read from the database.
            /// </summary>
            private static MainForm.FirewallChange2 ToRow(FirewallChange change) => MainForm.BuildFinding(change.Time, change.Text, change.Alert ? 1 : 0, change.Program, change.Rule);

            private sealed class ChangeRefresh {

                public MainForm.FirewallChangeLoader Loader;
                public List<MainForm.FirewallChange2> Rows;
                /// <summary>
                /// Runs on the UI thread. The rows are published first, and the summary is then
                /// built for the tab they were loaded for. If the user changed tabs meanwhile, a
                /// new refresh starts: rows loaded for tab 1 while tab 2 is showing trigger
                /// RefreshChanges again.
                /// </summary>
                public void ApplyRows()
                {
                    Loader.Host.IsUpdating = false;
                    Loader.Host.ActionRows = Rows;
                    try {
                        Loader.Host.UpdateSummary(Loader.RequestId);
                    } catch { }
                    if (!(Loader.RequestId == Loader.Host.SelectedIndex))
                        Loader.Host.RefreshChanges();
                }
            }
        }

        private sealed class BanMatcher {
            public MainForm.FirewallChange2 TargetRow;
            /// <summary>
            /// A target with an empty Owner matches nothing, so rows without an owner are never
            /// grouped together; the comparison ignores case.
            /// </summary>
            public bool Matches(MainForm.FirewallChange2 row) => TargetRow.Owner.Length > 0 && string.Equals(row.Owner, TargetRow.Owner, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class ChangeCategoryMatcher {
            public string Category;
            public bool MatchesCategory(int port) => MainForm.PortServiceName(port) == Category;
        }

        /// <summary>
        /// Groups blocked inbound attempts newer than Cutoff by address and port into Entries. The
        /// Is* predicates select which login failures, scans and firewall events feed Record.
        /// </summary>
        private sealed class FailureAggregator
        {
            public MainForm.ActivityReport Report;
            public DateTime Cutoff;
            public Dictionary<string, MainForm.AttackRow> Entries;
            /// <summary>
            /// A null Service counts as empty text, and services starting with "Web (" are left
            /// out.
            /// </summary>
            public bool IsRecentFailure(LoginFailure failure) => failure.Utc >= Cutoff && !(failure.Service ?? "").StartsWith("Web (");

            public bool IsRecentScan(ScanInfo scan) => scan.Utc >= Cutoff;
            /// <summary>
            /// Only inbound events that were not "Allowed", with a real destination port and no
            /// Kind or RawLine set. The time is converted to UTC before it is compared with the UTC
            /// cutoff.
            /// </summary>
            public bool IsRecentEvent(FwEvent evt) => evt.Kind == null && evt.RawLine == null && evt.Action != "Allowed" && evt.DstPort > 0 && string.Equals(evt.Direction, "Inbound", StringComparison.OrdinalIgnoreCase) && DateTimeConvert.ToUtc(evt.Time) >= Cutoff;
            public void Record(string address, int port, int count, DateTime time)
            {
                string key = address + "|" + (object)port;
                MainForm.AttackRow row;
                if (!Entries.TryGetValue(key, out row)) {
                    bool isClosed = Report.SeenPorts.Contains(port);
                    Dictionary<string, MainForm.AttackRow> entries = Entries;
                    string entryKey = key;
                    MainForm.AttackRow created = new MainForm.AttackRow();
                    created.Heading = !isClosed ? "other" : "closed";
                    created.Prefix = !isClosed ? "Blocked" : "Blocked (closed port)";
                    created.Category = address;
                    created.Host = MainForm.PortDisplayName(port);
                    created.MinPort = 0;
                    created.From = time;
                    entries[entryKey] = row = created;
                }
                if (count > row.MinPort)
                    row.MinPort = count;
                if (time > row.From)
                    row.From = time;
            }
        }

        private sealed class PortBlockState {
            public MainForm.FailureAggregator Aggregator;
            public KeyValuePair<int, int> PortPair;
            /// <summary>
            /// Only "other" rows can match. They match when their Host text equals the display name
            /// of PortPair.Key; PortPair.Value is not read.
            /// </summary>
            public bool MatchesBlockedPort(MainForm.AttackRow row)
            {
                bool matches;
                if (row.Heading == "other") {
                    string host = row.Host;
                    KeyValuePair<int, int> pair = PortPair;
                    matches = host == MainForm.PortDisplayName(pair.Key);
                } else
                    matches = false;
                return matches;
            }
        }

        private sealed class BanFilter2 {
            public ServiceAddresses<string, int, int> ServiceKey;
            /// <summary>
            /// Matches ban rows created for failed logins whose program, with arguments stripped,
            /// is the captured service.
            /// </summary>
            public bool IsFailedLoginBan(MainForm.AttackRow row) => row.Heading == "bans" && row.Label.StartsWith("Failed logins: ") && MainForm.StripProgramArguments(row.Host) == ServiceKey.Service;
        }

        private sealed class ActionInvoker {
            public string ActionName;
            public MainForm Host;
            public void OnInvoke(object sender, EventArgs e) => Host.SetFilter(ActionName);
        }

        private sealed class BanIpMatcher2 {
            public MainForm.AttackRow Entry;
            /// <summary>
            /// Category holds the attacker address in these rows (see Record), so bans are matched
            /// on it.
            /// </summary>
            public bool MatchesIp(BanRecord ban) => ban.Ip == Entry.Category;
        }

        private sealed class ContextMenuUpdater
        {
            public ToolStripItem BanItem;
            public ToolStripItem AllowItem;
            public ToolStripItem ReportItem;
            public ToolStripItem UnbanItem;
            public ToolStripItem DetailsItem;
            public ToolStripItem ClearItem;
            public ToolStripItem WhoisItem;
            public MainForm Host;
            /// <summary>
            /// Runs each time the menu opens. With no selected entry the menu is cancelled and
            /// nothing else happens.
            /// </summary>
            public void OnOpening(object sender, CancelEventArgs e)
            {
                bool hasAddress, isBanned, hasBan;
                MainForm.ContextMenuUpdater.ContextMenuState state = new MainForm.ContextMenuUpdater.ContextMenuState();
                state.Updater = this;
                state.Entry = Host.GetSelectedEntry();
                state.Ip = MainForm.GetLookupAddress(state.Entry);
                if (state.Entry == null) {
                    e.Cancel = true;
                    return;
                }
                Host.IsSaving = true;
                hasAddress = state.Ip != null;
                isBanned = hasAddress && Host.banStore.IsBanned(state.Ip);
                // For ban rows the active bans are matched by the row's own Category. For other
                // rows they are matched by the lookup address, and only when one exists.
                hasBan = state.Entry.Heading == "bans" ? Enumerable.Any(Host.banStore.Active, new Func<BanRecord, bool>(state.MatchesEntryIp)) : hasAddress && Enumerable.Any(Host.banStore.Active, new Func<BanRecord, bool>(state.MatchesIp));
                var items = new ToolStripItem[] { BanItem, AllowItem, ReportItem, UnbanItem, DetailsItem, ClearItem, WhoisItem };
                // This loop runs first, so the specific assignments below override it.
                foreach (var item in items) item.Enabled = hasAddress;
                UnbanItem.Enabled = hasAddress && !isBanned && !state.Entry.IncludeBans;
                DetailsItem.Enabled = hasBan;
                ClearItem.Enabled = isBanned;
                WhoisItem.Enabled = hasAddress;
                // Unban shows only when the address is not banned, and Details and Clear only when
                // it is, so one of the two groups is visible at a time.
                UnbanItem.Visible = !isBanned;
                DetailsItem.Visible = ClearItem.Visible = isBanned;
            }

            private sealed class ContextMenuState {

                public MainForm.ContextMenuUpdater Updater;
                public MainForm.AttackRow Entry;
                public string Ip;
                public bool MatchesEntryIp(BanRecord ban) => ban.Ip == Entry.Category;
                public bool MatchesIp(BanRecord ban) => ban.Ip == Ip;
            }
        }

        private sealed class RefreshWorker2
        {
            public IEngine Engine;
            public MainForm Host;
            /// <summary>
            /// Builds a fresh status report from Engine and adds whois data to at most the first
            /// 500 rows, skipping login and ban rows. Range suffixes are stripped from Category
            /// before the lookup.
            /// </summary>
            public void Lookup()
            {
                string address;
                Action complete = null;
                MainForm.RefreshWorker2.WhoisCompletion completion = new MainForm.RefreshWorker2.WhoisCompletion();
                completion.Worker = this;
                completion.Report = null;
                try {
                    completion.Report = Host.BuildStatusReport(Engine);
                    foreach (MainForm.AttackRow row in Enumerable.Take(completion.Report.Reports, 500)) {
                        if (row.IncludeLogins || row.IncludeBans)
                            continue;
                        address = MainForm.StripIpRange(row.Category);
                        row.Filter = Whois.Owner(address);
                        row.Owner = Whois.Country(address);
                    }
                } catch { }
                try {
                    Host.BeginInvoke(complete ?? (complete = completion.Complete));
                } catch {
                    Host.IsReloading = false;
                }
            }

            private sealed class WhoisCompletion {

                public MainForm.RefreshWorker2 Worker;
                public MainForm.ActivityReport Report;
                /// <summary>
                /// Clears the reloading flag even when there is no new report, so another reload
                /// can start.
                /// </summary>
                public void Complete()
                {
                    Worker.Host.IsReloading = false;
                    if (Report != null) {
                        Worker.Host.DetailsView = Report;
                        try {
                            Worker.Host.RefreshUnderAttackView();
                        } catch { }
                    }
                }
            }
        }

        private sealed class ReportBuilder2
        {
            public CardGallery Document;
            public MainForm Host;
            /// <summary>
            /// The count is formatted with group separators in the current culture; 12345 becomes
            /// "12,345" under an English culture.
            /// </summary>
            public void AddRow(string key, long count, string label, Color accent)
            {
                List<CardGallery.CardItem> cards = Document.Cards;
                CardGallery.CardItem card = new CardGallery.CardItem();
                card.Key = key;
                card.Title = count.ToString("N0");
                card.Label = label;
                card.Accent = accent;
                cards.Add(card);
            }
        }

        private sealed class FilterMatcher
        {
            public MainForm.ReportBuilder2 Builder;
            public string Status;
            public bool MatchesStatus(MainForm.AttackRow row) => row.Heading == this.Status;
        }

        private sealed class RefreshContext
        {
            public List<string> Files;
            public MainForm Host;
            /// <summary>
            /// Checks the signature of each file and stores a short status text per path: "file no
            /// longer exists", the signer name or "signed", "signature NOT trusted", or "unsigned".
            /// Any exception stores an empty text.
            /// </summary>
            public void CheckAll()
            {
                Dictionary<string, string> texts = default;
                string status, signer;
                bool lockTaken;
                Action done = null;
                foreach (string path in Files) {
                    try {
                        if (!File.Exists(path))
                            status = "file no longer exists";
                        else {
                            string text;
                            switch (Signature.Check(path, out signer)) {
                                case Signature.Status.Valid:
                                    text = string.IsNullOrEmpty(signer) ? "signed" : signer;
                                    break;
                                case Signature.Status.Invalid:
                                    text = "signature NOT trusted";
                                    break;
                                default:
                                    text = "unsigned";
                                    break;
                            }
                            status = text;
                        }
                    } catch {
                        status = "";
                    }
                    lockTaken = false;
                    try {
                        // ColumnTexts is locked for each file separately, so readers on other
                        // threads can take the lock between files and see partial results.
                        // lockTaken makes sure Exit runs only when Enter succeeded.
                        Monitor.Enter(texts = Host.ColumnTexts, ref lockTaken);
                        Host.ColumnTexts[path] = status;
                    } finally {
                        if (lockTaken)
                            Monitor.Exit(texts);
                    }
                }
                try {
                    Host.BeginInvoke(done ?? (done = this.OnChecked));
                } catch {
                    Host.IsContextOpen = false;
                }
            }
            /// <summary>
            /// The program list is refilled only when the Programs page is still showing; otherwise
            /// the stored texts wait until it is filled next.
            /// </summary>
            private void OnChecked()
            {
                Host.IsContextOpen = false;
                if (Host.currentPage == "Programs")
                    Host.FillProgramList();
            }
        }

        private sealed class ProgramRowBuilder {
            public string Text;
            /// <summary>
            /// Case-insensitive substring test against Text.
            /// </summary>
            public bool Contains5(string value) => Text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private sealed class AllowedProgramFilter
        {
            public List<string> AllowedNames;
            /// <summary>
            /// Selects entries that have a hash and whose Name3 is not in AllowedNames;
            /// List.Contains compares strings with case.
            /// </summary>
            public bool IsNotAllowed(MainForm.ProgramEntry entry) => entry.Hash.Length > 0 && !AllowedNames.Contains(entry.Name3);
        }

        private sealed class FixWorker {
            public List<MainForm.Finding> Items;
            public ProgressTracker Progress;
            public MainForm Host;
            /// <summary>
            /// Applies the fixes, marks the progress finished whether they succeeded or threw, and
            /// then reports back on the UI thread.
            /// </summary>
            public void Run()
            {
                List<string> messages;
                Action complete = null;
                MainForm.FixWorker.ScanCompletion completion = new MainForm.FixWorker.ScanCompletion();
                completion.Runner = this;
                try {
                    completion.Messages = Host.ApplyFixes(Items, Progress);
                } catch (Exception ex) {
                    MainForm.FixWorker.ScanCompletion target = completion;
                    messages = new List<string>();
                    messages.Add(ex.Message);
                    target.Messages = messages;
                }
                Progress.Finish();
                try {
                    Host.BeginInvoke(complete ?? (complete = completion.Complete));
                } catch {
                    Host.fixProgress = null;
                    Host.ChangeBusyCount(false);
                }
            }
            private sealed class ScanCompletion {

                public MainForm.FixWorker Runner;
                public List<string> Messages;
                /// <summary>
                /// The busy count is released before BeginCheck(true, true, null) rescans, so the
                /// results shown after a fix reflect the new state. Only then are the view and the
                /// fix report updated.
                /// </summary>
                public void Complete()
                {
                    Runner.Host.fixProgress = null;
                    Runner.Host.ChangeBusyCount(false);
                    Runner.Host.BeginCheck(true, true, null);
                    Runner.Host.UpdateCheckView();
                    Runner.Host.ReportFixResult(Runner.Host, Runner.Items, Messages);
                }
            }
        }

        private sealed class CandidateSelector
        {
            public string ProgramName;
            public string RuleName;
            public int Port;
            /// <summary>
            /// TryGetSiteInfo writes straight into these fields. When the method is used as a
            /// predicate over many findings, the fields hold the values from the last finding
            /// tested.
            /// </summary>
            public bool TryParse(MainForm.Finding finding) => MainForm.TryGetSiteInfo(finding, out ProgramName, out this.RuleName, out Port);
        }

        private sealed class AcceptedFindingMatcher {
            public MainForm.Finding Item;
            /// <summary>
            /// Item.Status is normalised the same way as ignore entries before it is compared with
            /// the rule name, ignoring case.
            /// </summary>
            public bool MatchesRule(App.FirewallRule rule) => string.Equals(rule.RuleName, ScanIgnores.Normalize(Item.Status), StringComparison.OrdinalIgnoreCase);
        }

        private sealed class ViewMenuState
        {
            public ToolStripMenuItem SimpleModeItem;
            public ToolStripMenuItem RecentItem;
            public ToolStripMenuItem SimpleItem;
            public ToolStripMenuItem FullItem;
            public ToolStripMenuItem LastItem;
            public MainForm Host;
            /// <summary>
            /// Runs on every open, so the check marks follow settings changed elsewhere. An
            /// unrecognised start view leaves all three start items unchecked.
            /// </summary>
            public void OnOpened(object sender, EventArgs e)
            {
                SimpleModeItem.Checked = Host.simpleView;
                this.RecentItem.Checked = !Host.simpleView;
                string view = MainForm.GetStartInView();
                this.SimpleItem.Checked = view == "simple";
                this.FullItem.Checked = view == "full";
                this.LastItem.Checked = view == "last";
            }
        }

        private sealed class NavigationHandler
        {
            public CategoryPanel Menu;
            public MainForm Host;
            /// <summary>
            /// Priority order: an active under-attack mode wins, then outbound lockdown, then a
            /// quarantine alert; only otherwise does the default view open. The default-view branch
            /// does not call RefreshOverview.
            /// </summary>
            public void NavigateDefault()
            {
                if (UnderAttackMode.Active) {
                    Host.RunWithSelection("attacks", new Action(Host.ShowUnderAttackDialog));
                    Host.RefreshOverview();
                } else if (OutboundLockdown.Active) {
                    Host.RunWithSelection("programs", new Action(Host.ShowLockdownDialog));
                    Host.RefreshOverview();
                } else if (Menu.ConnectionList.Subtitle == "quarantine") {
                    Host.RunWithSelection("programs", new Action(Host.ShowStoppedPrograms));
                    Host.RefreshOverview();
                } else
                    Host.OpenDefaultView();
            }

            /// <summary>
            /// Routes the current alert subtitle to its page or dialog; an unknown or empty
            /// subtitle starts a check. RefreshOverview runs after every case.
            /// </summary>
            public void NavigateSelected()
            {
                switch (Menu.ConnectionList.Subtitle) {
                    case "attack":
                        Host.RunWithSelection(MainForm.AlertTargetSections["attack"], new Action(Host.ShowUnderAttackDialog));
                        break;
                    case "lockdown":
                        Host.RunWithSelection(MainForm.AlertTargetSections["lockdown"], new Action(Host.ShowLockdownDialog));
                        break;
                    case "firewall":
                        Host.OpenChanges();
                        break;
                    case "programs":
                        Host.ShowProgramsPage();
                        break;
                    case "quarantine":
                        Host.RunWithSelection(MainForm.AlertTargetSections["quarantine"], new Action(Host.ShowStoppedPrograms));
                        break;
                    case "incidents":
                        // Incidents needs the "server" feature; without it the user is sent to
                        // change to that plan instead.
                        if (App.LicenseManager.HasFeature("server")) {
                            Host.SelectTreeNode("incidents");
                            break;
                        }
                        Host.ChangePlan("server", Host);
                        break;
                    case "license":
                        Host.ShowLicenseDialog();
                        break;
                    default:
                        Host.StartCheck2(false);
                        break;
                }
                Host.RefreshOverview();
            }

            public void BindClick(string key, Action action) => Menu.Tiles[key].Clicked += action;
            public void OnBuyClicked(object sender, EventArgs e)
            {
                // Only a Tag of exactly "buy" opens the plan change; any other Tag, including
                // null, opens the license dialog.
                if (Menu.BuyButton.Tag as string == "buy")
                    Host.ChangePlan(null, Host);
                else
                    Host.ShowLicenseDialog();
            }
        }

        private sealed class PageRouteBinder
        {
            public MainForm.NavigationHandler Navigation;
            public string Section;
            /// <summary>
            /// Section is captured per tile, so each tile's handler navigates to its own section.
            /// </summary>
            public void Navigate() => Navigation.Host.NavigateTo(Section);
        }

        private sealed class CheckContext {
            public bool ReportStatus;
            public MainForm Host;
            /// <summary>
            /// Called when a scan ends; the audit snapshot is read before the switch to the UI
            /// thread. A failure leaves Snapshot null, and the event-log lag notice receives null.
            /// </summary>
            public void OnScanFinished(List<MainForm.Finding> items, Exception error)
            {
                Action complete = null;
                MainForm.CheckContext.ScanResultCompletion completion = new MainForm.CheckContext.ScanResultCompletion();
                completion.Handler = this;
                completion.Items = items;
                completion.ErrorMessage = error == null ? null : error.Message;
                completion.Snapshot = null;
                try {
                    completion.Snapshot = AuditRules.GetSnapshot();
                } catch { }
                try {
                    Host.BeginInvoke(complete ?? (complete = completion.Complete));
                } catch {
                    Host.IsBannerShown = false;
                    // ReportStatus says whether this scan counts in the busy count; the same test
                    // appears in Complete, so the count is released once on either path.
                    if (ReportStatus)
                        Host.ChangeBusyCount(false);
                }
            }
            private sealed class ScanResultCompletion {

                public MainForm.CheckContext Handler;
                public string ErrorMessage;
                public AuditRules.AuditSnapshot Snapshot;
                public List<MainForm.Finding> Items;
                public void Complete()
                {
                    Handler.Host.IsBannerShown = false;
                    if (Handler.ReportStatus)
                        Handler.Host.ChangeBusyCount(false);
                    // A deferred request throws these results away and starts a new check.
                    // DeferredActions stay queued until a completion that is not deferred.
                    if (Handler.Host.IsDeferring) {
                        Handler.Host.IsDeferring = false;
                        Handler.Host.BeginCheck(true, false, null);
                        return;
                    }
                    // wasEnabled is read and then cleared. When it was set, the score check and
                    // lag notice are skipped, and a failed scan replaces the findings with a
                    // single "Scan error" finding. When it was clear, a failed scan keeps the
                    // previous findings.
                    bool wasEnabled = Handler.Host.IsContextEnabled;
                    Handler.Host.IsContextEnabled = false;
                    List<Action> pending;
                    if (Items != null) {
                        Handler.Host.scanFindings = Items;
                        Handler.Host.RecordCheckResults(Items);
                        if (!wasEnabled) {
                            try {
                                Handler.Host.CheckSecurityScore();
                            } catch { }
                        }
                    } else if (wasEnabled)
                        Handler.Host.scanFindings = new List<MainForm.Finding>() { new MainForm.Finding(0, "Scan error", ErrorMessage ?? "", "") };
                    if (!wasEnabled) {
                        try {
                            Handler.Host.NotifyEventLogLag(Snapshot);
                        } catch { }
                    }
                    Handler.Host.RefreshScanView();
                    // The queue is copied and cleared before running, so actions that queue more
                    // work add to the fresh list and run after the next scan. Each action is
                    // isolated so one failure does not stop the rest.
                    pending = new List<Action>(Handler.Host.DeferredActions);
                    Handler.Host.DeferredActions.Clear();
                    foreach (Action action in pending) {
                        try {
                            action();
                        } catch { }
                    }
                }
            }
        }

        private sealed class OverviewContext {
            public MainForm.StatusSnapshot Filter;
            public DateTime Cutoff;
            public List<BanRecord> Bans;
            public List<LoginFailure> Failures;
            public List<FirewallChange> Changes;
            public MainForm Host;
            public bool IsRecentFailure(LoginFailure failure) => failure.Utc >= Cutoff;
            public bool IsRecentChange(FirewallChange change) => change.Utc >= Cutoff;
            /// <summary>
            /// FillReport fills Filter with the given bans, failures and changes; failures are
            /// swallowed, and the partly filled snapshot is still shown.
            /// </summary>
            public void Refresh()
            {
                Action done = null;
                try {
                    Host.FillReport(Filter, Bans, Failures, Changes);
                } catch { }
                try {
                    Host.BeginInvoke(done ?? (done = new Action(this.OnRefreshed)));
                } catch {
                    Host.IsBlinking = false;
                }
            }
            public void OnRefreshed()
            {
                Host.IsBlinking = false;
                try {
                    Host.UpdateOverview(Filter);
                } catch { }
                // If IsBlinkOn was set while this refresh ran, it is cleared and one more refresh
                // starts so that request is not lost.
                if (Host.IsBlinkOn) {
                    Host.IsBlinkOn = false;
                    Host.RefreshOverview();
                }
            }
        }

        private sealed class BanAgeFilter {
            public DateTime Cutoff;
            /// <summary>
            /// Ban times are converted to UTC before comparing with the UTC cutoff.
            /// </summary>
            public bool IsRecentBan(BanRecord ban) => DateTimeConvert.ToUtc(ban.Banned) >= Cutoff;
        }

        private sealed class ApiFieldReader {
            public MainForm.BanAgeFilter Filter;
            public Func<object, string> Reader;
            /// <summary>
            /// The row must contain the "ip" key, or the Dictionary indexer throws
            /// KeyNotFoundException; ReadDescription needs "d" the same way.
            /// </summary>
            public string ReadIp(Dictionary<string, object> row) => Reader(row["ip"]);
            public string ReadDescription(Dictionary<string, object> row) => Reader(row["d"]);
        }

        private sealed class AttentionState {
            public List<string> Keys;
            public List<string> Values;
            /// <summary>
            /// Keys and Values are parallel lists: the value for Keys[i] is Values[i].
            /// </summary>
            public void Add2(string key, string value)
            {
                Keys.Add(key);
                this.Values.Add(value);
            }
        }

        private sealed class LockdownDialog {
            public Form Window;
            public MainForm Host;
            private static Func<ProgramState, bool> IsStoppedFilter;
            private static Func<ProgramState, string> NameSelector;
            /// <summary>
            /// Ends the lockdown with a reason naming the Windows user. If that fails, the stored
            /// error is shown and the dialog stays open. Otherwise programs still stopped are
            /// listed, and Yes releases each one. Either answer then queues a traffic check and
            /// closes.
            /// </summary>
            public void OnSaveAndRelease(object sender, EventArgs e)
            {
                if (Host.BlockIfViewerMode())
                    return;
                if (!OutboundLockdown.EndEarly("switched off by " + Environment.UserName)) {
                    MessageDialogs.Show(Window, "Not saved: " + ProtectionSettings.lastError, "Outbound lockdown", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                List<ProgramState> entries = QuarantineList.LoadEntries();
                // Active programs count as stopped unless their state is "script".
                List<ProgramState> stopped = Enumerable.ToList(Enumerable.Where(entries, IsStoppedFilter ?? (IsStoppedFilter = IsActiveProgram)));
                if (stopped.Count > 0 && MessageDialogs.Show(Window, "These programs are still stopped:\n\n" + string.Join("\n", Enumerable.ToArray(Enumerable.Take(Heuristics.CollapseDuplicateNames(Enumerable.Select(stopped, NameSelector ?? (NameSelector = ProgramNameOf))), DefaultScanPorts))) + "\n\nAre they yours? Yes gives them their internet back. Not sure? Choose No and decide each one on the Overview.", "Outbound lockdown stopped", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                    foreach (ProgramState program in stopped)
                        Host.SaveDecision(program, "released", Window);
                }
                TrafficMonitor.QueueTrafficCheck();
                Window.Close();
            }

            public void OnUntilPassed(object sender, EventArgs e)
            {
                if (Host.BlockIfViewerMode())
                    return;
                DateTime? until = OutboundLockdown.Until;
                // With no end time, or DateTime.MaxValue as an open-ended end, there is nothing to
                // extend and the dialog just closes.
                if (!until.HasValue || until.Value == DateTime.MaxValue) {
                    Window.Close();
                    return;
                }
                // Restarts the lockdown with the same reason so that it ends two hours after the
                // current end. With an end of 14:00 UTC and now 13:30 UTC, the new duration is 2.5
                // hours, ending at 16:00.
                if (!OutboundLockdown.Start(new TimeSpan?(DateTimeConvert.ToUtc(until.Value).AddHours(2.0) - DateTime.UtcNow), OutboundLockdown.Why))
                    MessageDialogs.Show(Window, "Not saved: " + ProtectionSettings.lastError, "Outbound lockdown", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Closes even after a failed save, once the error has been shown.
                Window.Close();
            }

            /// <summary>
            /// Sends a fixed question together with the current traffic status text to the
            /// assistant, parented to this dialog.
            /// </summary>
            public void OnWhatDoesThisMean(object sender, EventArgs e) => Host.OpenAskAi("Quametix started an outbound lockdown on this computer. What does the reason mean, is this computer likely infected, what should I check now, and when is it safe to end the lockdown?", TrafficMonitor.BuildStatusText(true), Window);
            public void OnCancel(object sender, EventArgs e)
            {
                // The dialog closes before the quarantine dialog opens, so the two are not shown
                // together.
                Window.Close();
                Host.ShowQuarantineDialog(null, null);
            }

            private static bool IsActiveProgram(ProgramState program) => program.Active && program.State != "script";

            private static string ProgramNameOf(ProgramState program) => program.Label;
        }

        private sealed partial class LockdownDialogControls
        {
            public MainForm.LockdownDialog Dialog;
            public ComboBox DurationBox;
        }
    }
}
