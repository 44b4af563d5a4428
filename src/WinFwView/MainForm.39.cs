/*
 * Builds and refreshes two pages of the main window: the Programs page, which lists outbound
 * firewall decisions per program, and the Security check page, which lists scan findings.
 * RefreshPrograms merges outbound rule rows, their scopes and the programs flagged by
 * TrafficChecker into ProgramEntry items and stores them in PendingDetails. FillProgramList then
 * turns that list into filtered list rows and header text, and it starts publisher lookups on a
 * background thread that share ColumnTexts under a lock. The check-page methods split scanFindings
 * into open and ignored findings, keep the buttons and progress footer in step with CheckWorking,
 * and run RefreshScanView on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Raised at the end of RefreshScanView, after the overview and check view are updated;
        /// exceptions thrown by subscribers are swallowed there.
        /// </summary>
        private event Action ScanFindingsChanged;

        /// <summary>Rebuilds the Programs page from the outbound rules and the
        /// programs the traffic checker flagged, then looks up the publishers
        /// of the listed programs on a background thread.</summary>
        void RefreshPrograms()
        {
            RefreshContext context = new RefreshContext();
            context.Host = this;
            // Nothing can be shown before the page exists and the window handle is created, so the
            // refresh is dropped rather than queued.
            if (programsPage == null || !IsHandleCreated) return;
            LastContextTime = DateTime.UtcNow;
            List<string[]> entries;
            // A failure while reading the rules gives an empty list, so the page still rebuilds
            // with only the flagged and quarantined programs.
            try { entries = outboundGuard.Entries; } catch { entries = new List<string[]>(); }

            List<ProgramEntry> items = new List<ProgramEntry>();
            // Keyed by the third column and case-insensitive, so rule rows whose paths differ only
            // in letter case collect into one entry.
            Dictionary<string, ProgramEntry> byPath = new Dictionary<string, ProgramEntry>(StringComparer.OrdinalIgnoreCase);
            ProgramEntry program;
            foreach (string[] e in entries)
            {
                // Rows whose first column starts with "Allow (all" become their own entry each
                // time, marked IsElevated and kept out of byPath, so the scope loop below never
                // rewrites their Path and Arguments.
                if (e[0].StartsWith("Allow (all"))
                {
                    program = new ProgramEntry();
                    program.Name3 = e[2];
                    program.IsElevated = true;
                    program.Path = "All versions";
                    program.Arguments = e[1];
                    items.Add(program);
                }
                else if (!byPath.TryGetValue(e[2], out program))
                {
                    program = new ProgramEntry();
                    program.Name3 = e[2];
                    byPath[e[2]] = program;
                    items.Add(program);
                }
                // Every rule row, including the "Allow (all" ones, is kept on its entry so
                // CopySelectedPrograms can later show the raw rows through GetRuleRows.
                program.Rows.Add(e);
            }
            foreach (ProgramEntry item in byPath.Values)
            {
                program = item;
                bool? allowed; bool lan; List<string> addresses; string certificateChecks;
                // If the scope cannot be read, the program is treated as having no decision and no
                // limits, so its Path ends up as "Allowed".
                try { outboundGuard.GetScope(program.Name3, out allowed, out lan, out addresses, out certificateChecks); }
                catch { allowed = null; lan = false; addresses = new List<string>(); certificateChecks = ""; }
                string when = outboundGuard.UntilText(program.Name3);
                List<string> parts = new List<string>();
                if (allowed == true) parts.Add("LAN and internet");
                if (allowed == false) parts.Add("nowhere - not asked again");
                if (lan) parts.Add("LAN / VPN networks - internet blocked");
                if (addresses.Count > 0) parts.Add("only " + string.Join(", ", addresses.ToArray()));
                if (certificateChecks.Length > 0) parts.Add("certificate checks: " + OutboundGuard.CertWhere(certificateChecks) + " on the internet");
                List<string[]> nameRules;
                try { nameRules = outboundGuard.NameEntries(program.Name3); }
                catch { nameRules = new List<string[]>(); }
                if (nameRules.Count > 0) parts.Add("only the names " + OutboundGuard.NamesText(nameRules));
                // Arguments becomes the readable scope, with the parts joined by "; ", for example
                // "LAN / VPN networks - internet blocked; only the names ...".
                program.Arguments = string.Join("; ", parts.ToArray());
                // Short scope label used when no plain allow or block applies. With lan set and
                // two addresses it is "LAN + addresses", and name rules turn that into "LAN +
                // addresses + names"; "LAN only" plus name rules becomes "LAN + names" because "
                // only" is removed first.
                string scoped = lan && addresses.Count > 0 ? "LAN + addresses"
                    : lan ? "LAN only"
                    : addresses.Count > 0 ? "These addresses" : "";
                if (nameRules.Count > 0)
                    scoped = scoped.Length == 0 ? "These names" : scoped.Replace(" only", "") + " + names";
                if (certificateChecks.Length > 0)
                    scoped = scoped.Length == 0 ? "Certificate checks" : scoped.Replace(" only", "") + " + certificate checks";
                // Path rules in order: allowed and no " - " time text gives "Allowed everywhere";
                // not blocked with time text such as " - until restart" gives "Allowed until
                // restart" (the first 3 characters are cut); any other non-blocked entry gives the
                // scope label or "Allowed"; allowed == false always gives "Blocked".
                program.Path = allowed == true && !when.StartsWith(" - ") ? "Allowed everywhere"
                    : allowed != false && when.StartsWith(" - ") ? "Allowed " + when.Substring(3)
                    : allowed != false ? (scoped.Length > 0 ? scoped : "Allowed")
                    : "Blocked";
            }
            // Receives both the list and the path map, so quarantined programs are handled after
            // the rule scopes are set and before the flagged programs.
            CollectQuarantined(items, byPath);

            // programs the traffic checker flagged: shown as "Check" unless already decided
            foreach (TrafficEntry flagged in TrafficChecker.GetEntries(true))
            {
                // A flagged program with no rule still gets an entry, so it appears on the page as
                // "Check".
                if (!byPath.TryGetValue(flagged.Path, out program))
                {
                    program = new ProgramEntry();
                    program.Name3 = flagged.Path;
                    byPath[flagged.Path] = program;
                    items.Add(program);
                }
                // Entries with a non-empty Command are left as they are and do not become "Check".
                if (program.Command.Length > 0) continue;
                program.Hash = flagged.Plain;
                // The earlier decision is kept visible in the text, for example Path "Blocked"
                // adds " (decision: Blocked)"; an empty Path adds nothing.
                program.Arguments = flagged.Plain + (program.Path.Length > 0 && program.Path != "Check" ? " (decision: " + program.Path + ")" : "");
                program.Path = "Check";
            }

            // Sorting happens before the by-name pass and before PendingDetails is set, so the
            // list order is final here.
            items = items.OrderBy(GetRuleSortKey).ToList();
            foreach (ProgramEntry item in items.Where(IsByName))
            {
                program = item;
                // The offset 11 is the length of " signed by ", so WorkingDir gets only the signer
                // text that follows it.
                int p = program.Arguments.IndexOf(" signed by ", StringComparison.Ordinal);
                program.WorkingDir = p >= 0 ? program.Arguments.Substring(p + 11) : "any (trusted by name)";
            }
            // FillProgramList reads PendingDetails, so it has to be set before that call and
            // before any later search-box refresh.
            PendingDetails = items;
            FillProgramList();
            // Same lock that FillProgramList holds while reading ColumnTexts.
            lock (ColumnTexts)
            {
                // Only entries passing IsUnlistedRule are looked up, and each name once regardless
                // of letter case.
                context.Files = items.Where(IsUnlistedRule).Select<ProgramEntry, string>(GetRuleName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            // No lookup starts when there is nothing to check or when IsContextOpen says one is
            // already running.
            if (context.Files.Count == 0 || IsContextOpen) return;
            // Set before the thread starts, so a refresh that comes during the lookup returns at
            // the check above.
            IsContextOpen = true;
            Thread worker = new Thread(context.CheckAll);
            // A background thread does not keep the process alive once the window closes.
            worker.IsBackground = true;
            worker.Name = "Quametix program signatures";
            worker.Start();
        }

        /// <summary>Programs page, one row per program, filtered by the search
        /// box; the header card sums up the decisions.</summary>
        void FillProgramList()
        {
            ContentPanel page = programsPage;
            if (page == null) return;
            // Rows are built only from the list that RefreshPrograms last stored, so typing in the
            // search box filters without re-reading the rules.
            List<ProgramEntry> shown = PendingDetails;
            IsContextBusy = IsQuarantined;
            string filterText = page.SearchBox.Text.Trim();
            // Empty pieces are dropped, so several spaces between words do not create an empty
            // word that would match everything.
            string[] words = filterText.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int pendingAsks;
            lock (SeenEvents)
            {
                // IsClosing adds one to the number of waiting asks; the count is read under the
                // SeenEvents lock.
                pendingAsks = EventQueue.Count + (IsClosing ? 1 : 0);
            }
            int blocked = shown.Count(IsBlockedRule);
            // Every entry that is not blocked counts as allowed here, including "Check" and
            // quarantined ones.
            int allowed = shown.Count - blocked;
            List<ListViewItem> visibleItems = new List<ListViewItem>();
            foreach (ProgramEntry u in shown)
            {
                ProgramRowBuilder filter = new ProgramRowBuilder();
                string signer = u.WorkingDir;
                // For entries not marked IsElevated, the publisher comes from ColumnTexts, or
                // "checking..." until a result is there, and it is written back to WorkingDir.
                if (!u.IsElevated)
                {
                    lock (ColumnTexts)
                    {
                        string known;
                        signer = ColumnTexts.TryGetValue(u.Name3, out known) ? known : "checking...";
                    }
                    u.WorkingDir = signer;
                }
                // The filter searches all four column texts together, so a word may match the
                // name, decision, details or publisher.
                filter.Text = u.Name3 + " " + u.Path + " " + u.Arguments + " " + signer;
                // A row is shown only when every word is contained; with no words All is true and
                // every row shows.
                if (words.All(filter.Contains5))
                {
                    // Each Path text gets a pill color only once; "Allowed until..." decisions use
                    // SelectedColor and every other text uses DangerColor.
                    if (!page.Notice.PillColors.ContainsKey(u.Path))
                        page.Notice.PillColors[u.Path] = u.Path.StartsWith("Allowed until") ? Theme.SelectedColor : Theme.DangerColor;
                    ListViewItem row = new ListViewItem(new string[] {
                        u.IsElevated && u.Name3.IndexOf('\\') < 0 ? "(any folder)\\" + u.Name3 : u.Name3,
                        u.Path, u.Arguments, signer });
                    // The "n|" and "p|" prefixes keep row names apart when an IsElevated entry and
                    // a path entry have the same Name3.
                    row.Name = (u.IsElevated ? "n|" : "p|") + u.Name3;
                    row.Tag = u;
                    row.ToolTipText = u.Name3 + "\n" + u.Path + (u.Arguments.Length > 0 ? " - " + u.Arguments : "")
                        + (signer.Length > 0 ? "\nPublisher: " + signer : "");
                    visibleItems.Add(row);
                }
            }
            // The shown count appears only while a filter is typed, and the waiting count only
            // while IsQuarantined is on and asks are pending.
            page.Header.ChipText = shown.Count != 0
                ? FormatCount(allowed, "program allowed", "programs allowed") + " · " + blocked.ToString("N0") + " blocked"
                    + (words.Length > 0 ? " · " + visibleItems.Count.ToString("N0") + " shown" : "")
                    + (IsQuarantined && pendingAsks > 0 ? " · " + pendingAsks.ToString("N0") + " waiting" : "")
                : "No decisions yet";
            page.Header.ChipColor = !(IsQuarantined && pendingAsks <= 0) ? Theme.SelectedColor : Theme.AccentColor;
            page.Header.BodyText = (IsQuarantined
                ? "Programs that asked to connect out - to the internet or your network - and what was decided. Select one or more and choose Allow everywhere, LAN only or Block; Remove forgets the decision, so Quametix asks again the next time the program connects out. Double-click a row for every choice (single addresses, for 1 hour / 8 hours / until restart)."
                    + (pendingAsks > 0 ? " " + (pendingAsks == 1 ? "1 program is" : pendingAsks.ToString("N0") + " programs are") + " waiting for your decision - Quametix asks about each one in its own window." : "")
                : "Outbound control is off: every program may connect out and Quametix asks nobody. The decisions below are kept, but take effect only while it is on. Switch it on with Outbound control... (Outbound menu: block outbound on the Domain / Private / Public network, ask per program).")
                + (isAdministrator ? "" : " Viewer mode: changing a decision needs administrator rights.");
            outboundControlButton.Selected = IsQuarantined;
            // FirstRule and LastRule get their Selected state from the list: FirstRule when no
            // entry HasRuleAddress, LastRule when no entry HasRuleOwner.
            FirstRule.Selected = !shown.Any(HasRuleAddress);
            int toCheck = shown.Count(HasRuleOwner);
            LastRule.Selected = toCheck == 0;
            // The note about programs to check is put in front of the body text, so it comes
            // before the general explanation.
            if (toCheck > 0) page.Header.BodyText = (toCheck == 1 ? "1 program" : toCheck + " programs") + " to check (top, \"Check\"): they connect to the internet and look unusual. Double-click one to see why; Trust it if you know it, Block it if you don't. " + page.Header.BodyText;
            if (shown.Any(HasRuleDetail)) page.Header.BodyText += " Quarantined = Quametix's automatic protection stopped the program from reaching the internet (LAN still works); Release lets it out again.";
            page.Notice.SetItems(visibleItems);
            // An empty list gets a message that depends on IsQuarantined; a filter that hides
            // every row gets its own message; otherwise the notice is cleared.
            page.SetNotice(shown.Count == 0 ? (IsQuarantined ? "No program has asked to connect out yet." : "Outbound control is off - no program has been decided yet.")
                : visibleItems.Count == 0 ? "No program matches the filter." : "");
            // Called after every text change above so the header and notice are measured again.
            page.LayoutChildren();
            SetStatusText("Programs", FormatCount(shown.Count, "program", "programs"));
            UpdateProgramButtons();
        }

        /// <summary>Allow/Block/LAN only for the selected programs.</summary>
        void ApplyDecision(string what)
        {
            AllowedProgramFilter notChanged = new AllowedProgramFilter();
            // Only selected entries that pass IsAddressRule are changed; the rest of the selection
            // is ignored.
            List<ProgramEntry> changed = GetSelectedPrograms().Where(IsAddressRule).ToList();
            // Nothing happens when no entry qualifies or when BlockIfViewerMode returns true.
            if (changed.Count == 0 || BlockIfViewerMode()) return;
            // Decision text for the dialog: "all" and "lan" get their own wording, and any other
            // value gets the Block wording.
            string decision = what == "all" ? "Allow everywhere (LAN and internet)"
                : what == "lan" ? "LAN only (this computer's LAN and VPN networks - the internet stays blocked)"
                : "Block (stays blocked, not asked again)";
            // Confirmation is asked for a block or for more than one program; a single allow or
            // LAN-only change is applied without a dialog.
            if (changed.Count > 1 || what == "block")
            {
                if (MessageDialogs.ShowWithDetails(this, decision + ":\n\n- "
                    + string.Join("\n- ", changed.Take(15).Select(GetRuleLabel).ToArray())
                    + (changed.Count > 15 ? "\n- ... (" + (changed.Count - 15) + " more)" : "")
                    + (what == "block" ? "\n\nThe program can no longer connect out until you change this here or in Outbound > Allowed programs." : ""),
                    "Programs", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, what == "block" ? "Block" : null) != DialogResult.OK)
                    return;
            }
            Cursor = Cursors.WaitCursor;
            // Names that SetOutboundScope refuses are collected here and reported after the loop.
            notChanged.AllowedNames = new List<string>();
            try
            {
                foreach (ProgramEntry u in changed)
                    if (!SetOutboundScope(u.Name3, what == "all", what == "block", what == "lan", (List<string>)null, "always"))
                        notChanged.AllowedNames.Add(u.Name3);
            }
            catch (Exception ex)
            {
                MessageDialogs.ShowError(this, "The decision could not be changed:", "Programs", MessageDialogs.FormatExceptionChain(ex));
            }
            finally
            {
                // The wait cursor is reset even when a change throws.
                Cursor = Cursors.Default;
            }
            // The changed entries that pass notChanged.IsNotAllowed are marked checked in
            // TrafficChecker by their display text.
            TrafficChecker.MarkChecked(changed.Where(notChanged.IsNotAllowed).Select(GetRuleDisplay));
            List<string> didNotChange = notChanged.AllowedNames;
            if (didNotChange.Count > 0)
                MessageDialogs.Show(this, "Not changed:\n- " + string.Join("\n- ", didNotChange.ToArray()) + "\n\n"
                    + (didNotChange.Any(OutboundGuard.IsOwnExe) ? "Quametix itself is always allowed out (rule \"Quametix (program)\") - it is never blocked or restricted.\n\n" : "")
                    + "lsass holds the sign-in credentials - Quametix never lets it reach the internet. Choose LAN only (or double-click for single LAN addresses such as your domain controllers).",
                    "Programs", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // A single change gets no status text here; several changes show their count and the
            // scope.
            if (changed.Count > 1)
                statusLabel.Text = "outbound: " + changed.Count + " programs - "
                    + (what == "all" ? "anywhere" : what == "lan" ? "LAN only" : "blocked");
            // Rebuilds the page so the new decisions and the TrafficChecker marks are shown.
            RefreshPrograms();
        }

        /// <summary>Double-click on programs: the details of the selected
        /// programs, or of every listed one when none is selected.</summary>
        void CopySelectedPrograms()
        {
            if (programsPage == null) return;
            List<ProgramEntry> selectedRows = GetSelectedPrograms();
            // With nothing selected, every row still visible under the current filter is used
            // instead.
            List<ProgramEntry> selected = selectedRows.Count <= 0
                ? programsPage.Notice.Items.Cast<ListViewItem>().Select(GetRuleFromRow).Where(IsRulePresent).ToList()
                : selectedRows;
            List<string[]> shown = selected.SelectMany<ProgramEntry, string[]>(GetRuleRows).ToList();
            // The last argument is true when the user narrowed the list by selecting rows or
            // typing a filter.
            if (shown.Count > 0) ShowOutboundReview((Form)null, shown, selectedRows.Count > 0 || programsPage.SearchBox.Text.Trim().Length > 0);
        }

        /// <summary>Security check page: findings list, detail pane and actions.</summary>
        void BuildSecurityCheckPage()
        {
            ContentPanel page = checkPage = new ContentPanel();
            page.Header.Title = "Security check";
            page.Header.BackClicked += OnShowOverviewPage;
            checkNowButton = page.AddChip("Check now", true, false);
            fixSelectedButton = page.AddChip("Fix selected", false, false);
            ignoreSelectedButton = page.AddChip("Ignore selected", false, false);
            showIgnoredButton = page.AddChip("Show ignored", false, false);
            copyReportButton = page.AddChip("Copy report", false, false);
            askAiButton = page.AddChip("Ask AI", false, false);
            reviewButton = page.AddChip("Review...", false, false);
            // Review, Undo accept and Copy text start as Selected; UpdateButtonStates later sets
            // them to the opposite of whether they apply to the selected finding.
            reviewButton.Selected = true;
            undoAcceptButton = page.AddChip("Undo accept", false, false);
            undoAcceptButton.Selected = true;
            copyAdminTextButton = page.AddChip("Copy text for your administrator", false, false);
            copyAdminTextButton.Selected = true;
            deviceApprovalButton = page.AddChip("Device approval...", false, false);
            eventFeed = page.AddChip("Watched ports", false, false);
            ToolTips.SetToolTip(fixSelectedButton, "Apply the one-click fix of the selected findings (can be undone)");
            ToolTips.SetToolTip(ignoreSelectedButton, "Hide the selected findings - restore them in Show ignored");
            ToolTips.SetToolTip(showIgnoredButton, "See and restore hidden findings");
            ToolTips.SetToolTip(reviewButton, "Reason, review date and watching of this accepted risk");
            ToolTips.SetToolTip(undoAcceptButton, "The finding comes back to the open list");
            ToolTips.SetToolTip(copyAdminTextButton, "Copy what your domain administrator has to change");
            ToolTips.SetToolTip(deviceApprovalButton, "Keep a port closed until your phone unlocks it");
            ToolTips.SetToolTip(eventFeed, "Open ports Quametix watches, and who connected");
            page.Notice.MultiSelect = true;
            page.Notice.SetColumns(new string[] { "Severity", "Finding", "Fix" },
                new float[] { 13f, 70f, 17f },
                new string[] { "pill", "bold", "dim" });
            // Pill colors are keyed by the exact severity text in the first column, including the
            // "accepted" variants.
            page.Notice.PillColors["HIGH"] = Theme.HighlightColor;
            page.Notice.PillColors["MEDIUM"] = Theme.SelectedColor;
            page.Notice.PillColors["LOW"] = Theme.DangerColor;
            page.Notice.PillColors["INFO"] = Theme.ColorFromRgb(0x5B6B7C);
            page.Notice.PillColors["HIGH accepted"] = Theme.ColorFromRgb(0x9A4A4A);
            page.Notice.PillColors["MEDIUM accepted"] = Theme.ColorFromRgb(0x8A6A2A);
            page.Notice.PillColors["ACCEPTED"] = Theme.ColorFromRgb(0x5B6B7C);
            RichTextBox details = new RichTextBox();
            details.ReadOnly = true;
            details.BorderStyle = BorderStyle.None;
            details.DetectUrls = false;
            details.Font = Theme.GetCachedFont(9.75f, FontStyle.Regular);
            details.TabStop = false;
            findingDetails = details;
            findingDetails.BackColor = Color.White;
            page.SetSideContent(findingDetails);
            page.AddFooter();
            // Ticks every 150 ms while a check or fix runs; UpdateProgress starts and stops it, so
            // it is not started here.
            System.Windows.Forms.Timer progressTimer = new System.Windows.Forms.Timer();
            progressTimer.Interval = 150;
            ContextTimer = progressTimer;
            ContextTimer.Tick += OnRunCheck;
            page.Notice.SelectedIndexChanged += OnStartScan;
            checkNowButton.Click += OnStartRefresh;
            fixSelectedButton.Click += OnFixSelected;
            ignoreSelectedButton.Click += OnIgnoreSelected;
            showIgnoredButton.Click += OnSplitFindings;
            reviewButton.Click += OnFixFirst;
            undoAcceptButton.Click += OnShowFirstFinding;
            deviceApprovalButton.Click += OnSetFirstRule;
            eventFeed.Click += OnShowInfo;
            // Called after the handlers above are attached and before the page is added to the
            // split panel.
            BuildWatchPage();
            copyReportButton.Click += OnExportText;
            copyAdminTextButton.Click += OnCopyAdminText;
            askAiButton.Click += OnMailText;
            mainSplit.Panel2.Controls.Add(page);
            // The ignore-file stamp is stored in PaintText before the 2-second timer starts;
            // RefreshScanView updates the same field.
            PaintText = ScanIgnores.GetFileStamp();
            System.Windows.Forms.Timer ignoreWatch = new System.Windows.Forms.Timer();
            ignoreWatch.Interval = 2000;
            PaintTimer = ignoreWatch;
            PaintTimer.Tick += OnConfigChanged;
            PaintTimer.Start();
        }

        /// <summary>Splits the findings into the open ones and those the user ignored.</summary>
        static void SplitFindings(List<Finding> findings, out List<Finding> open, out List<Finding> ignored)
        {
            open = new List<Finding>();
            ignored = new List<Finding>();
            // A null list gives two empty lists, so callers can always count both.
            if (findings == null) return;
            HashSet<string> ignoredTitles = ScanIgnores.LoadIgnored();
            HashSet<string> openPorts = OpenPortKeys();
            foreach (Finding finding in findings)
                (ScanIgnores.IsInSet(ignoredTitles, finding.Status) && finding.Status != "Scan error" && !openPorts.Contains(ScanIgnores.Normalize(finding.Status))
                    ? ignored : open).Add(finding);
        }

        /// <summary>
        /// For example (1, 0) gives "1 finding" and (3, 2) gives "3 findings (2 ignored)".
        /// </summary>
        static string FindingCountText(int count, int ignored)
        {
            return count + (count == 1 ? " finding" : " findings") + (ignored > 0 ? " (" + ignored + " ignored)" : "");
        }

        string ScanStatusText()
        {
            List<Finding> open, ignored;
            SplitFindings(scanFindings, out open, out ignored);
            return "security scan: " + FindingCountText(open.Count, ignored.Count);
        }

        void RefreshScanView()
        {
            if (!IsHandleCreated) return;
            // When called from another thread, the work is posted to the UI thread; a failed post,
            // for example after the handle is gone, is ignored.
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(RefreshScanView));
                }
                catch
                {
                }
                return;
            }
            PaintText = ScanIgnores.GetFileStamp();
            // The state is saved only when there are findings and SnoozeUntil has been set.
            if (scanFindings != null && SnoozeUntil != DateTime.MinValue) SaveCheckState(scanFindings, SnoozeUntil);
            try
            {
                // The status bar is changed only while it shows scan text, so status from other
                // pages is not overwritten.
                if (statusLabel.Text.StartsWith("security scan:")) statusLabel.Text = ScanStatusText();
            }
            catch
            {
            }
            RefreshOverview();
            if (checkPage != null) UpdateCheckView();
            // The handler is copied to a local first, so it does not change between the null check
            // and the call.
            Action changed = ScanFindingsChanged;
            if (changed != null)
            {
                try
                {
                    changed();
                }
                catch
                {
                }
            }
        }

        /// <summary>Shows the check page and starts a check when forced or when
        /// the last one is missing or older than six hours.</summary>
        void StartCheck2(bool force)
        {
            ShowPage2("Check");
            // No check starts while a fix runs. SnoozeUntil is used as the time of the last check:
            // DateTime.MinValue gives a huge age and starts a check, and a time in the future
            // gives a negative age and does not.
            if (fixProgress == null && (force || scanFindings == null || (DateTime.UtcNow - SnoozeUntil).TotalHours >= 6d)) StartCheck(true);
            UpdateCheckView();
        }

        bool CheckWorking
        {
            // True while the banner says a check is running or a fix is in progress;
            // UpdateButtonStates disables the actions while it is true.
            get { return IsBannerShown || fixProgress != null; }
        }

        void UpdateProgress()
        {
            ContentPanel page = checkPage;
            if (page == null || page.Footer == null) return;
            // Fix progress is preferred; the check's progress comes from SourceRows.Current only
            // while the banner is shown.
            ProgressTracker progress = fixProgress ?? (IsBannerShown ? SourceRows.Current : null);
            bool working = fixProgress != null || IsBannerShown;
            // With no tracker the footer shows "Checking..." at fraction 0.
            if (working) page.Footer.SetProgress(progress != null ? progress.Text : "Checking...", progress != null ? progress.Fraction : 0f);
            // Visibility and layout are changed only when the working state changes, not on every
            // tick.
            if (page.Footer.Visible != working)
            {
                page.Footer.Visible = working;
                page.LayoutChildren();
            }
            // The 150 ms timer runs only while something is working and is restarted only when it
            // is stopped.
            if (!working && ContextTimer != null) ContextTimer.Stop();
            else if (working && ContextTimer != null && !ContextTimer.Enabled) ContextTimer.Start();
        }

        List<Finding> GetFindings2()
        {
            List<Finding> open, ignored;
            SplitFindings(scanFindings, out open, out ignored);
            // Only open findings are returned; ignored ones are dropped.
            return open;
        }

        List<Finding> GetSelectedFindings()
        {
            EntryListView list = checkPage == null ? null : checkPage.Notice;
            // Before the check page is built, an empty list is returned rather than null.
            if (list == null) return new List<Finding>();
            return list.SelectedItems.Cast<ListViewItem>().Select(GetFindingFromItem).Where(IsFindingPresent).ToList();
        }

        void UpdateButtonStates()
        {
            // Returns until BuildSecurityCheckPage has created the buttons.
            if (fixSelectedButton == null) return;
            List<Finding> selected = GetSelectedFindings();
            bool idle = !CheckWorking;
            bool hasFindings = GetFindings2().Count > 0;
            checkNowButton.Enabled = idle;
            fixSelectedButton.Enabled = idle && selected.Any(HasFixCommand);
            ignoreSelectedButton.Enabled = idle && selected.Count > 0;
            reviewButton.Enabled = idle;
            undoAcceptButton.Enabled = idle;
            deviceApprovalButton.Enabled = idle;
            // Copy report and Ask AI depend only on having open findings, so they stay enabled
            // during a check.
            copyReportButton.Enabled = hasFindings;
            askAiButton.Enabled = hasFindings;
            Finding single = selected.Count == 1 ? selected[0] : null;
            // Only a single selected finding is looked up; several selected count as not accepted.
            bool accepted = single != null && ApprovalStore.FindRisk(single.Status) != null;
            // Both buttons are reset when either does not match yet, and the layout is redone only
            // then.
            if (reviewButton.Selected == accepted || undoAcceptButton.Selected == accepted)
            {
                reviewButton.Selected = !accepted;
                undoAcceptButton.Selected = !accepted;
                checkPage.LayoutChildren();
            }
            bool hasAdminText = single != null && single.Tooltip != null;
            if (copyAdminTextButton.Selected == hasAdminText)
            {
                copyAdminTextButton.Selected = !hasAdminText;
                checkPage.LayoutChildren();
            }
        }

        void ShowSelectedFinding()
        {
            EntryListView list = checkPage.Notice;
            // The focused item is used only if it is also selected; otherwise the first selected
            // item, or none.
            ListViewItem item = list.FocusedItem != null && list.FocusedItem.Selected ? list.FocusedItem
                : list.SelectedItems.Count > 0 ? list.SelectedItems[0] : null;
            Finding finding = item != null ? item.Tag as Finding : null;
            // The pane is not redrawn for the same finding, except when nothing is selected and
            // the pane is empty, so the hint is written once.
            if ((object)finding == (object)pendingFinding && (finding != null || findingDetails.TextLength > 0)) return;
            pendingFinding = finding;
            if (finding == null)
            {
                findingDetails.Clear();
                findingDetails.SelectionColor = Theme.ColorFromRgb(0x5B6B7C);
                // With an empty list the hint is an empty string, so the pane stays blank.
                findingDetails.AppendText(list.Items.Count > 0 ? "Select a finding to see what was found and how to fix it." : "");
            }
            else
            {
                ShowFindingDetails(findingDetails, finding, Theme.GetCachedFont(11f, FontStyle.Bold), Theme.GetCachedFont(9.75f, FontStyle.Regular), Theme.GetCachedFont(9.75f, FontStyle.Bold), "Select it and press Fix selected to apply it automatically.");
                try
                {
                    // A failure in the risk details is ignored, and the finding details already
                    // written stay in the pane.
                    ShowRiskDetails(findingDetails, finding);
                }
                catch
                {
                }
            }
        }
    }
}
