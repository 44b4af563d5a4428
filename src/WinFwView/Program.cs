/*
 * Drives the main window's view layer. It fills the security-check page from the last scan's
 * findings, switches between the sidebar-based simple view and the full tree console, and shows
 * license state in the sidebar and on the overview. The start view is read from the registry
 * (StartIn, then View), then from the DefaultView protection setting, and finally from a licensing
 * fallback. ApplyViewMode sets simpleView and relays out the window. ShowPage, MapPageToSection
 * and RunWithSelection keep the sidebar's selected section in step with currentPage. License text
 * is re-read on each call through ReadLicenseState, which swallows errors and returns whatever it
 * filled in.
 */
using App;
using App.Controls;
using Firewall;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WebFilter;

namespace WinFwView
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Recomputes the whole check page from fields on every call, so it does not depend on
		/// earlier calls. It splits active findings from accepted ones and drops accepted findings
		/// that are no longer watched. It then sets the header chip, body text, buttons, list rows,
		/// empty-state notice and status bar.
		/// </summary>
		void UpdateCheckView()
		{
			ContentPanel page = this.checkPage;
			if (page == null)
			{
				return;
			}
			List<Finding> findings = this.scanFindings;
			List<Finding> accepted;
			List<Finding> items;
			SplitFindings(findings, out items, out accepted);
			List<Finding> watched = ExcludeAcceptedRisks(accepted);
			// Accepted findings that are no longer watched count as ignored. Example: 5 accepted
			// with 3 still watched gives 2 ignored.
			int ignoredCount = accepted.Count - watched.Count;
			// A null findings list means no scan has produced results yet. A non-null list fails
			// when any entry is a scan error.
			bool failed = findings != null && findings.Any(IsScanError);
			// Stored totals are the starting point. They are replaced by counts over the current
			// active items only when a result list exists and the scan did not fail.
			int highCount = highRiskCount;
			int mediumCount = WarnCount;
			int lowCount = ErrorCount;
			if (findings != null && !failed)
			{
				highCount = items.Count(IsSeverityHigh);
				mediumCount = items.Count(IsSeverityMedium);
				lowCount = items.Count(IsSeverityLow);
			}
			List<string> parts = new List<string>();
			// Fixing is tested first, so it wins over Checking when both apply.
			if (this.fixProgress != null)
			{
				parts.Add("Fixing...");
			}
			else if (this.IsBannerShown)
			{
				parts.Add("Checking...");
			}
			// MinValue marks that no check time is known. Otherwise the time is shown alone when
			// it is today, and with its date on any other day.
			if (this.SnoozeUntil != DateTime.MinValue)
			{
				DateTime checkedAt = DateTimeConvert.ToLocal(this.SnoozeUntil);
				parts.Add("Last checked " + ((checkedAt.Date == DateTime.Today) ? checkedAt.ToString("HH:mm") : checkedAt.ToString("yyyy-MM-dd HH:mm")));
				parts.Add(highCount.ToString("N0") + " high");
				parts.Add(mediumCount.ToString("N0") + " medium");
				parts.Add(lowCount.ToString("N0") + " low / info");
			}
			else if (!this.IsBannerShown)
			{
				// Reached only when there is no check time and no check is running.
				parts.Add(failed ? "The check failed" : "Not checked yet");
			}
			// Example: "Checking... · Last checked 14:05 · 2 high · 0 medium · 5 low / info".
			page.Header.ChipText = string.Join(" · ", parts.ToArray());
			// When idle with a known check time, the color follows the worst severity:
			// HighlightColor for any high, SelectedColor for any medium, otherwise AccentColor.
			// While checking or before any check, it is HighlightColor if the scan failed and
			// DangerColor if not.
			page.Header.ChipColor = ((!this.IsBannerShown && !(this.SnoozeUntil == DateTime.MinValue)) ? ((highCount > 0) ? Theme.HighlightColor : ((mediumCount > 0) ? Theme.SelectedColor : Theme.AccentColor)) : (failed ? Theme.HighlightColor : Theme.DangerColor));
			page.Header.BodyText = "Quametix checks the firewall settings and rules, the open ports, the signatures of listening programs and more, and ranks what it finds. Select a finding to see what was found and the recommended fix. Findings with a one-click fix: select them (Ctrl / Shift for several) and press Fix selected - Quametix checks again afterwards. Ignore selected hides findings that are fine for you." + ((ignoredCount > 0) ? (" " + FormatCount(ignoredCount, "finding is", "findings are") + " ignored (Show ignored).") : "") + (this.isAdministrator ? "" : " Viewer mode: fixing and ignoring need administrator rights.");
			// Reads "Checking..." only during a check, not during a fix.
			this.checkNowButton.Text = ((this.IsBannerShown && this.fixProgress == null) ? "Checking..." : "Check now");
			this.showIgnoredButton.Text = "Show ignored (" + ignoredCount + ")";
			this.showIgnoredButton.Enabled = (ignoredCount > 0 && !this.CheckWorking);
			List<ListViewItem> rows = new List<ListViewItem>();
			// Each active finding becomes a row of severity label, status and fix kind. The kind
			// is "one click" when an Action exists, "administrator" when only a Tooltip is set,
			// and "manual" otherwise. SeverityLabels must hold a key for every severity value in
			// use.
			foreach (Finding finding in items)
			{
				ListViewItem row = new ListViewItem(new string[]
				{
					MainForm.SeverityLabels[finding.Severity],
					finding.Status,
					(finding.Action != null) ? "one click" : ((finding.Tooltip != null) ? "administrator" : "manual")
				});
				row.Name = finding.Status;
				// Tag keeps the Finding so the selection and detail code can reach it from the
				// row.
				row.Tag = finding;
				row.ToolTipText = finding.Status;
				rows.Add(row);
			}
			// Watched accepted findings follow a header row named "#accepted", which has no Tag.
			if (watched.Count > 0)
			{
				List<FirewallRule> rules = ApprovalStore.CachedAcceptedRisks();
				string[] header = new string[3];
				header[0] = "";
				header[1] = "Accepted - watched (" + watched.Count + ")";
				header[2] = "";
				rows.Add(new ListViewItem(header)
				{
					Name = "#accepted"
				});
				foreach (Finding finding in watched)
				{
					// A new matcher is made for each finding, and the first cached accepted-risk
					// rule it matches is used. When none matches, the review date and the Accepted
					// tooltip line are left out and the row shows "not watched".
					AcceptedFindingMatcher matcher = new AcceptedFindingMatcher();
					matcher.Item = finding;
					FirewallRule rule = rules.FirstOrDefault(matcher.MatchesRule);
					ListViewItem row = new ListViewItem(new string[]
					{
						(finding.Severity >= 3) ? "HIGH accepted" : ((finding.Severity == 2) ? "MEDIUM accepted" : "ACCEPTED"),
						finding.Status + ((rule != null) ? ("  - review " + DateTimeConvert.ToLocal(rule.ExpiresAt).ToString("yyyy-MM-dd")) : ""),
						(rule != null && rule.Enabled) ? "watched" : "not watched"
					});
					row.Name = finding.Status;
					row.Tag = finding;
					row.ToolTipText = finding.Status + ((rule != null) ? ("\nAccepted: " + rule.LocalPort) : "");
					rows.Add(row);
				}
			}
			// pendingFinding is cleared before the list is replaced.
			this.pendingFinding = null;
			page.Notice.SetItems(rows);
			// Keeps a selection so the detail pane has content. When there are no active items,
			// the first row is the "#accepted" header.
			if (page.Notice.SelectedItems.Count == 0 && page.Notice.Items.Count > 0)
			{
				page.Notice.Items[0].Selected = true;
				page.Notice.Items[0].Focused = true;
			}
			// The notice is blank when any row exists. With no results it says a check is running
			// or that none has been done, depending on IsBannerShown. Otherwise it reports no
			// issues and adds the ignored count.
			page.SetNotice((items.Count + watched.Count > 0) ? "" : ((findings == null) ? (this.IsBannerShown ? "Checking this computer - the firewall, its rules, open ports and programs ..." : "Not checked yet - press Check now.") : ("No issues found - good." + ((ignoredCount > 0) ? (" (" + FormatCount(ignoredCount, "finding", "findings") + " ignored.)") : ""))));
			page.DetailVisible = (items.Count + watched.Count > 0);
			page.LayoutChildren();
			// The selected finding is shown only after SetItems and layout have run, so it reads
			// the new rows.
			this.ShowSelectedFinding();
			this.UpdateProgress();
			string tab = "Check";
			string detail;
			if (findings != null)
			{
				// Example: "... · 2 high, 1 medium". The severity part is added only when a check
				// time is known.
				detail = FindingCountText(items.Count, ignoredCount) + ((this.SnoozeUntil == DateTime.MinValue) ? "" : string.Concat(new object[]
				{
					" · ",
					highCount,
					" high, ",
					mediumCount,
					" medium"
				}));
			}
			else
			{
				detail = "";
			}
			this.SetStatusText(tab, detail);
			this.UpdateButtonStates();
		}

		/// <summary>
		/// Only "simple" or "full" (compared after lower-casing) are returned as stored. Any other
		/// value, including a missing one, maps to "last".
		/// </summary>
		static string GetStartInView()
		{
			string text = ReadRegistryString("StartIn", "last").ToLowerInvariant();
			if (text != "simple" && text != "full")
			{
				return "last";
			}
			return text;
		}

		/// <summary>
		/// Appends a separator, two view-switch items and a Start in submenu to the given menu. The
		/// three Start in handlers are created once and kept in ClickHandlerOne, Two and Three, so
		/// later builds reuse the same delegates. state.OnOpened runs each time the menu drops
		/// down.
		/// </summary>
		void BuildViewMenu(ToolStripMenuItem viewMenu)
		{
			ViewMenuState state = new ViewMenuState();
			state.Host = this;
			state.SimpleModeItem = new ToolStripMenuItem("Simple view", null, new EventHandler(this.OnScanAll));
			state.RecentItem = new ToolStripMenuItem("Full view", null, new EventHandler(this.OnScanQuick));
			ToolStripMenuItem startIn = new ToolStripMenuItem("Start in");
			state.SimpleItem = new ToolStripMenuItem("Simple view", null, ClickHandlerOne = ClickHandlerOne ?? new EventHandler(OnStartSimple));
			state.FullItem = new ToolStripMenuItem("Full view", null, ClickHandlerTwo = ClickHandlerTwo ?? new EventHandler(OnStartFull));
			ToolStripMenuItem lastUsed = new ToolStripMenuItem("Last used", null, ClickHandlerThree = ClickHandlerThree ?? new EventHandler(OnStartLast));
			lastUsed.ToolTipText = "Quametix opens in the view you used last (default).";
			state.LastItem = lastUsed;
			startIn.DropDownItems.AddRange(new ToolStripItem[]
			{
				state.SimpleItem,
				state.FullItem,
				state.LastItem
			});
			viewMenu.DropDownOpening += state.OnOpened;
			viewMenu.DropDownItems.Add(new ToolStripSeparator());
			viewMenu.DropDownItems.Add(state.SimpleModeItem);
			viewMenu.DropDownItems.Add(state.RecentItem);
			viewMenu.DropDownItems.Add(startIn);
		}

		ToolStripButton CreateSimpleViewButton()
		{
			// Stored in ToggleButton so UpdateSimpleViewButton can relabel it later.
			this.ToggleButton = new ToolStripButton("Simple view");
			this.ToggleButton.Click += this.OnToggleScan;
			this.UpdateSimpleViewButton();
			return this.ToggleButton;
		}

		/// <summary>
		/// The button names the view you would switch to, not the current one. It also refreshes
		/// the banner wording to match.
		/// </summary>
		void UpdateSimpleViewButton()
		{
			if (this.ToggleButton != null)
			{
				this.ToggleButton.Text = (this.simpleView ? "Full view" : "Simple view");
				this.ToggleButton.ToolTipText = (this.simpleView ? "Switch to the full console (Controls tree, rules, adapters, log ...).\nView > Start in sets the view Quametix opens with." : "Switch to the simple view: status at a glance and the most important pages.\nView > Start in sets the view Quametix opens with.");
				this.UpdateViewHintText();
			}
		}

		/// <summary>
		/// The view is resolved in this order: StartIn when it is simple or full, the last saved
		/// View, the trimmed DefaultView setting, then HasActiveLicense (true gives full). Example:
		/// StartIn "last", no View, and DefaultView " Full " gives "full". Simple goes through
		/// ApplyViewMode with save false so the saved View is not rewritten; full only relabels the
		/// toggle.
		/// </summary>
		void ApplyStartView()
		{
			string startIn = MainForm.GetStartInView();
			string view = (startIn != "last") ? startIn : ReadRegistryString("View", "").ToLowerInvariant();
			bool known = view == "simple" || view == "full";
			if (!known)
			{
				view = ProtectionSettings.GetString("DefaultView", "").Trim().ToLowerInvariant();
			}
			if (view != "simple" && view != "full")
			{
				view = (MainForm.HasActiveLicense() ? "full" : "simple");
			}
			if (view == "simple")
			{
				this.ApplyViewMode(true, false);
			}
			else
			{
				this.UpdateSimpleViewButton();
			}
			// known is true only when the registry supplied the view. The banner appears
			// otherwise, or whenever dark mode is on.
			if (!known || MainForm.IsDarkMode)
			{
				this.ShowViewHint();
			}
		}

		/// <summary>
		/// True on a server operating system or a domain-joined machine. Any exception gives false.
		/// </summary>
		internal static bool HasActiveLicense()
		{
			bool result;
			try
			{
				result = (MainForm.IsServerOperatingSystem() || MainForm.IsDomainJoined());
			}
			catch
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Skipped once ViewHint is "done", except in dark mode. When a banner already exists, only
		/// its text is refreshed. Otherwise it builds a top-docked panel with an icon, a wrapping
		/// text label and a strip holding the go and dismiss buttons.
		/// </summary>
		void ShowViewHint()
		{
			if (!MainForm.IsDarkMode && ReadRegistryString("ViewHint", "") == "done")
			{
				return;
			}
			if (this.BannerPanel != null)
			{
				this.UpdateViewHintText();
				return;
			}
			Panel panel = new Panel
			{
				Dock = DockStyle.Top,
				Height = 44,
				BackColor = Color.FromArgb(255, 244, 206),
				Padding = new Padding(12, 0, 8, 0)
			};
			Label iconLabel = new Label
			{
				Dock = DockStyle.Left,
				Width = 30,
				Text = "ℹ",
				Font = new Font("Segoe UI Symbol", 14f, FontStyle.Bold),
				ForeColor = Color.FromArgb(150, 100, 0),
				TextAlign = ContentAlignment.MiddleLeft
			};
			Label textLabel = new Label();
			textLabel.Dock = DockStyle.Fill;
			textLabel.Font = new Font("Segoe UI", 10f);
			textLabel.ForeColor = Color.FromArgb(MainForm.DefaultScanGapSec, 45, 0);
			textLabel.TextAlign = ContentAlignment.MiddleLeft;
			textLabel.Name = "hintText";
			Button goButton = new Button
			{
				Dock = DockStyle.Right,
				Width = 150,
				FlatStyle = FlatStyle.Flat,
				BackColor = Color.FromArgb(21, 71, 140),
				ForeColor = Color.White,
				Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
				Name = "hintGo",
				Margin = new Padding(0)
			};
			goButton.FlatAppearance.BorderSize = 0;
			Button dismissButton = new Button
			{
				Dock = DockStyle.Right,
				Width = 80,
				FlatStyle = FlatStyle.Flat,
				Text = "Got it",
				Font = new Font("Segoe UI", 9.5f),
				ForeColor = Color.FromArgb(MainForm.DefaultScanGapSec, 45, 0)
			};
			dismissButton.FlatAppearance.BorderColor = Color.FromArgb(200, 170, 90);
			goButton.Height = 30;
			dismissButton.Height = 30;
			FlowLayoutPanel buttonPanel = new FlowLayoutPanel
			{
				Dock = DockStyle.Right,
				Width = 250,
				FlowDirection = FlowDirection.LeftToRight,
				WrapContents = false,
				Padding = new Padding(0, 7, 0, 0),
				BackColor = panel.BackColor
			};
			// The buttons are undocked because the FlowLayoutPanel positions them, with 8 px
			// between them.
			goButton.Dock = DockStyle.None;
			dismissButton.Dock = DockStyle.None;
			goButton.Margin = new Padding(0, 0, 8, 0);
			dismissButton.Margin = new Padding(0);
			buttonPanel.Controls.Add(goButton);
			buttonPanel.Controls.Add(dismissButton);
			// WinForms docks the highest child index first. The text label is added first so its
			// Fill takes what remains after the button strip and icon are placed.
			panel.Controls.Add(textLabel);
			panel.Controls.Add(iconLabel);
			panel.Controls.Add(buttonPanel);
			goButton.Click += this.OnToggleMonitoring;
			dismissButton.Click += this.OnStatusActionClick;
			this.BannerPanel = panel;
			base.Controls.Add(panel);
			try
			{
				// Gives the banner the menu strip's index, so it docks next to the menu. Any
				// exception, such as when the menu strip is not a child, leaves the position Add
				// gave it.
				base.Controls.SetChildIndex(panel, base.Controls.GetChildIndex(base.MainMenuStrip));
			}
			catch
			{
			}
			textLabel.Resize += this.OnSecondaryActionClick;
			this.UpdateViewHintText();
		}

		/// <summary>
		/// Finds the banner's children by the names set in ShowViewHint and words them for the
		/// other view. It then refits the banner's height to the new text.
		/// </summary>
		void UpdateViewHintText()
		{
			if (this.BannerPanel != null)
			{
				Control[] textControls = this.BannerPanel.Controls.Find("hintText", true);
				Control[] goControls = this.BannerPanel.Controls.Find("hintGo", true);
				if (textControls.Length != 0)
				{
					textControls[0].Text = (this.simpleView ? "Need more detail? The Full view shows every firewall rule, the live log and all settings." : "New to Quametix? The Simple view shows at a glance whether you are protected.");
				}
				if (goControls.Length != 0)
				{
					goControls[0].Text = (this.simpleView ? "Show Full view" : "Show Simple view");
				}
				this.FitViewHintHeight();
			}
		}

		/// <summary>
		/// Grows the banner to fit its wrapped text, with a 44 px minimum. Example: text measuring
		/// 52 px high gives 70. IsBannerBusy blocks re-entry, because changing Height resizes the
		/// label and raises its Resize event. Labels narrower than 40 px, which are not laid out
		/// yet, are skipped.
		/// </summary>
		void FitViewHintHeight()
		{
			if (this.BannerPanel != null && !this.IsBannerBusy)
			{
				Control[] textControls = this.BannerPanel.Controls.Find("hintText", true);
				if (textControls.Length != 0 && textControls[0].Width >= 40)
				{
					this.IsBannerBusy = true;
					try
					{
						int textHeight = TextRenderer.MeasureText(textControls[0].Text, textControls[0].Font, new Size(Math.Max(40, textControls[0].Width - 12), int.MaxValue), TextFormatFlags.WordBreak).Height + 18;
						int height = Math.Max(44, textHeight);
						if (this.BannerPanel.Height != height)
						{
							this.BannerPanel.Height = height;
						}
					}
					finally
					{
						this.IsBannerBusy = false;
					}
				}
			}
		}

		void DismissViewHint()
		{
			// Persists the dismissal first, so later starts skip the banner outside dark mode.
			WriteRegistryString("ViewHint", "done");
			if (this.BannerPanel != null)
			{
				Panel panel = this.BannerPanel;
				// The field is cleared before disposal so later calls see no banner instead of a
				// disposed one.
				this.BannerPanel = null;
				base.Controls.Remove(panel);
				panel.Dispose();
			}
		}

		/// <summary>
		/// Does nothing until the sidebar exists. With save, the choice is written to View.
		/// Painting is suspended only for a visible, non-minimized window: message 11 is sent with
		/// 0 before the changes and with 1 afterwards, and then RedrawWindow forces a single
		/// repaint.
		/// </summary>
		void ApplyViewMode(bool simple, bool save)
		{
			if (this.buy == null)
			{
				return;
			}
			if (save)
			{
				WriteRegistryString("View", simple ? "simple" : "full");
			}
			this.simpleView = simple;
			bool redraw = base.IsHandleCreated && MainForm.IsWindowVisible(base.Handle) && base.WindowState != FormWindowState.Minimized;
			if (redraw)
			{
				MainForm.SendMessageW(base.Handle, 11, IntPtr.Zero, IntPtr.Zero);
			}
			Control[] controls = new Control[]
			{
				this,
				this.mainSplit,
				this.mainSplit.Panel2
			};
			// Layout is suspended on the form, the split and its right panel, so the page switch
			// lays out only once.
			foreach (Control control in controls)
			{
				control.SuspendLayout();
			}
			bool resumed = false;
			try
			{
				this.buy.Visible = simple;
				try
				{
					// Any exception from collapsing the tree pane is ignored so the rest of the
					// switch still runs.
					this.mainSplit.Panel1Collapsed = simple;
				}
				catch
				{
				}
				this.UpdateSimpleViewButton();
				if (simple)
				{
					this.UpdateSidebarLicense();
					this.ShowPage2("Overview");
				}
				else if (this.currentPage == "Overview" || this.currentPage == "Programs" || this.currentPage == "Check" || this.currentPage == "Watched")
				{
					// In full view these pages are left for the log tree node. Any other page is
					// shown again under the new layout.
					this.SelectTreeNode("log");
				}
				else
				{
					this.ShowPage(this.currentPage);
				}
				// Set before resuming, so if ResumeLayout throws, the finally block does not
				// resume a second time.
				resumed = true;
				foreach (Control control in controls)
				{
					control.ResumeLayout(true);
				}
			}
			finally
			{
				// Reached only when the switch threw before resuming. Each control is resumed
				// separately and its errors are ignored.
				if (!resumed)
				{
					foreach (Control control in controls)
					{
						try
						{
							control.ResumeLayout(true);
						}
						catch
						{
						}
					}
				}
				if (redraw)
				{
					MainForm.SendMessageW(base.Handle, 11, new IntPtr(1), IntPtr.Zero);
					MainForm.RedrawWindow(base.Handle, IntPtr.Zero, IntPtr.Zero, 1413);
				}
			}
			// Focus moves to the overview only after the repaint, and only when it is the visible
			// simple page.
			if (redraw && simple && this.currentPage == "Overview")
			{
				try
				{
					if (this.ReportStore.IsHandleCreated)
					{
						this.ReportStore.Focus();
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Shows one content page and hides the others through ApplyPanelState, which is cached in
		/// SetStatusAction. Pages get an "‹ Overview" back link in simple view. Watched always
		/// links back to Security check. Toolbar items are hidden in simple view except on the Log
		/// page.
		/// </summary>
		void ShowPage(string page)
		{
			if (this.ReportStore != null)
			{
				this.ReportStore.Visible = (page == "Overview");
			}
			Action<ContentPanel, bool, string> action = SetStatusAction ?? (SetStatusAction = new Action<ContentPanel, bool, string>(ApplyPanelState));
			action(this.Overview, page == "FwChanges", this.simpleView ? "‹ Overview" : "");
			action(this.AdapterRule, page == "UaBlocked", this.simpleView ? "‹ Overview" : "");
			action(this.programsPage, page == "Programs", this.simpleView ? "‹ Overview" : "");
			action(this.checkPage, page == "Check", this.simpleView ? "‹ Overview" : "");
			action(this.SelectedRule, page == "Watched", "‹ Security check");
			action(this.blockedPage, page == "Blocked", this.simpleView ? "‹ Overview" : "");
			if (this.buy != null)
			{
				// Highlights the sidebar section that owns the page.
				this.buy.Selected = MainForm.MapPageToSection(page);
			}
			if (this.ToolItems != null)
			{
				foreach (ToolStripItem toolStripItem in this.ToolItems)
				{
					toolStripItem.Visible = (!this.simpleView || page == "Log");
				}
			}
			if (page == "Overview")
			{
				this.RefreshOverview();
				try
				{
					if (this.ReportStore.IsHandleCreated)
					{
						this.ReportStore.Focus();
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Groups page names into sidebar sections. Unlisted pages, including "Overview" and null,
		/// fall to "overview".
		/// </summary>
		internal static string MapPageToSection(string page)
		{
			switch (page)
			{
			case "Blocked":
			case "Scans":
			case "Bans":
			case "UaBlocked":
			case "Web":
				return "attacks";
			case "Logins":
			case "Vpn":
				return "logins";
			case "Programs":
			case "Conns":
				return "programs";
			case "Check":
			case "Watched":
			case "FwChanges":
			case "Ports":
			case "Rules":
			case "Config":
				return "check";
			case "Incidents":
				return "incidents";
			case "Reports":
				return "reports";
			case "Log":
				return "log";
			default:
				return "overview";
			}
		}

		/// <summary>
		/// Page names not listed here do nothing. Web, Incidents and Reports are opened through
		/// ShowServerSection.
		/// </summary>
		void NavigateTo(string page)
		{
			Action<string> showSection = new Action<string>(this.ShowServerSection);
			switch (page)
			{
			case "Blocked":
				this.ReturnToBlockedPage();
				break;
			case "Bans":
				this.SelectTreeNode("bans");
				break;
			case "Logins":
				this.SelectTreeNode("logins");
				break;
			case "Programs":
				this.ShowProgramsPage();
				break;
			case "Check":
				this.StartCheck2(false);
				break;
			case "FwChanges":
				this.OpenChanges();
				break;
			case "Web":
				showSection("web");
				break;
			case "Incidents":
				showSection("incidents");
				break;
			case "Reports":
				showSection("reports");
				break;
			}
		}

		/// <summary>
		/// Highlights the given section only while the action runs, and only in simple view.
		/// Afterwards the section is reset from currentPage, even if the action throws.
		/// </summary>
		void RunWithSelection(string section, Action action)
		{
			if (this.buy != null && this.simpleView)
			{
				this.buy.Selected = section;
			}
			try
			{
				action();
			}
			finally
			{
				if (this.buy != null)
				{
					this.buy.Selected = MainForm.MapPageToSection(this.currentPage);
				}
			}
		}

		/// <summary>
		/// Handles sidebar picks. "attacks" opens the bans node, "log" also rebuilds the log view,
		/// and "full" switches views and saves the choice. Unknown sections are ignored.
		/// </summary>
		void HandlePicked(string section)
		{
			if (section == "overview")
			{
				this.ShowPage2("Overview");
				return;
			}
			if (section == "attacks")
			{
				this.SelectTreeNode("bans");
				return;
			}
			if (section == "logins")
			{
				this.SelectTreeNode("logins");
				return;
			}
			if (section == "programs")
			{
				this.ShowProgramsPage();
				return;
			}
			if (section == "check")
			{
				this.StartCheck2(false);
				return;
			}
			if (section == "log")
			{
				this.SelectTreeNode("log");
				this.RebuildLogView();
				return;
			}
			if (section == "incidents")
			{
				this.SelectTreeNode("incidents");
				return;
			}
			if (section == "reports")
			{
				this.SelectTreeNode("reports");
				return;
			}
			if (section == "full")
			{
				this.ApplyViewMode(false, true);
			}
		}

		/// <summary>
		/// Searches each root node's subtree with FindTreeNode. Returns false for an empty tree.
		/// </summary>
		bool HasNavNode(string key)
		{
			foreach (TreeNode node in this.navTree.Nodes)
			{
				if (this.FindTreeNode(node, key) != null)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Builds the hidden sidebar at child index 1 and adds the overview panel to the right
		/// pane. It wires the overview's clicks through a NavigationHandler. It then loads the
		/// saved check state, builds the changes page and starts a 2-second refresh timer.
		/// </summary>
		void InitializeSidebar()
		{
			NavigationHandler navigation = new NavigationHandler();
			navigation.Host = this;
			this.buy = new SidebarControl
			{
				Visible = false
			};
			this.buy.Picked += new Action<string>(this.HandlePicked);
			this.buy.LicenseClicked += new Action(this.ShowLicenseDialog);
			this.buy.LicenseLinkClicked += new Action(this.OnLicenseLinkClicked);
			base.Controls.Add(this.buy);
			base.Controls.SetChildIndex(this.buy, 1);
			this.ReportStore = new CategoryPanel();
			this.mainSplit.Panel2.Controls.Add(this.ReportStore);
			navigation.Menu = this.ReportStore;
			navigation.Menu.ConnectionList.RoundClicked += new Action(navigation.NavigateDefault);
			navigation.Menu.ConnectionList.PillClicked += new Action(this.ChooseStartupSection);
			navigation.Menu.ConnectionList.LinkClicked += new Action(this.ShowBlockedLog);
			navigation.Menu.ConnectionList.BodyClicked += new Action(navigation.NavigateSelected);
			Action<string, Action> bind = new Action<string, Action>(navigation.BindClick);
			// Each advice code gets its own PageRouteBinder, so each bound action keeps its own
			// section.
			foreach (KeyValuePair<string, string> entry in MainForm.AdviceByCode)
			{
				PageRouteBinder route = new PageRouteBinder();
				route.Navigation = navigation;
				route.Section = entry.Value;
				bind(entry.Key, new Action(route.Navigate));
			}
			bind("traffic", new Action(this.OpenTrafficSection));
			bind("programs", new Action(this.OnHeldSummaryClicked));
			bind("lockdown", new Action(this.OpenLockdownSection));
			bind("quarantine", new Action(this.OpenQuarantineSection));
			navigation.Menu.NotificationsLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.OnLinkLabelClicked);
			navigation.Menu.BuyButton.Click += new EventHandler(navigation.OnBuyClicked);
			this.LoadCheckState();
			this.BuildChangesPage();
			this.BlinkTimer = new System.Windows.Forms.Timer
			{
				Interval = 2000
			};
			this.BlinkTimer.Tick += this.OnRefreshTimerTick;
			this.BlinkTimer.Start();
			// The overview is refreshed when the form is first shown.
			base.Shown += this.RefreshOverviewIfActive;
		}

		/// <summary>
		/// Simple view opens by starting a check; full view starts a scan.
		/// </summary>
		void OpenDefaultView()
		{
			if (this.simpleView)
			{
				this.StartCheck2(true);
				return;
			}
			this.StartScan();
		}

		/// <summary>
		/// Fills fields in order. An exception partway leaves the remaining fields as LicenseState
		/// created them. LastCode is the number of whole days until expiry: tomorrow gives 1, and a
		/// past date gives a negative number.
		/// </summary>
		static LicenseState ReadLicenseState()
		{
			LicenseState result = new LicenseState();
			try
			{
				result.IsEnabled = LicenseManager.Active;
				result.Detail = LicenseManager.StateText;
				result.IsMuted = LicenseManager.Paid;
				// With no key stored, the last license info is not read.
				result.IsHidden = (LicenseManager.Key.Length == 0);
				LicenseManager.LicenseInfo last = result.IsHidden ? null : LicenseManager.Last;
				if (last != null)
				{
					result.IsPinned = last.IsTrial;
					result.Message = (last.PlanName2 ?? "");
					result.SnoozeUntil = last.ExpiresOn;
					if (last.ExpiresOn.HasValue)
					{
						result.LastCode = (int)(last.ExpiresOn.Value - DateTime.Today).TotalDays;
					}
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Always false for a paid license. Otherwise true for a trial, an inactive license or a
		/// missing key.
		/// </summary>
		static bool NeedsPurchase(LicenseState state)
		{
			return !state.IsMuted && (!(!state.IsPinned && state.IsEnabled) || state.IsHidden);
		}

		/// <summary>
		/// Example: 1 gives "1 day left", 3 gives "3 days left", and 0 or below gives "ends today".
		/// </summary>
		static string FormatDaysLeft(int days)
		{
			string result;
			if (days > 0)
			{
				result = days + " day" + ((days == 1) ? "" : "s") + " left";
			}
			else
			{
				result = "ends today";
			}
			return result;
		}

		void OnLicenseLinkClicked()
		{
			LicenseState state = MainForm.ReadLicenseState();
			// The purchase path needs a stored key; without one, the license dialog opens instead.
			if (MainForm.NeedsPurchase(state) && !state.IsHidden)
			{
				this.ChangePlan(null, this);
				return;
			}
			this.ShowLicenseDialog();
		}

		/// <summary>
		/// Builds the footer by precedence: ended trial with its date, any other inactive state,
		/// running trial with days left, then the plan name or "Licensed" with its end date. If
		/// reading fails, the footer and link stay empty but the other sidebar fields are still
		/// set.
		/// </summary>
		void UpdateSidebarLicense()
		{
			if (this.buy != null)
			{
				string footer = "";
				string licenseLink = "";
				try
				{
					LicenseState state = MainForm.ReadLicenseState();
					if (!state.IsEnabled && state.IsPinned && state.SnoozeUntil != null)
					{
						footer = "Trial ended " + state.SnoozeUntil.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " · protection stopped";
					}
					else if (!state.IsEnabled)
					{
						footer = "License: " + state.Detail;
					}
					else if (state.IsPinned)
					{
						footer = "Trial" + ((state.LastCode != int.MinValue) ? (" · " + MainForm.FormatDaysLeft(state.LastCode)) : "");
					}
					else
					{
						footer = ((state.Message.Length > 0) ? state.Message : "Licensed") + ((state.SnoozeUntil != null) ? (" · valid until " + state.SnoozeUntil.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) : "");
					}
					// Caps the footer at 70 characters: the first 67 plus "...".
					if (footer.Length > 70)
					{
						footer = footer.Substring(0, 67) + "...";
					}
					licenseLink = (MainForm.NeedsPurchase(state) ? "Buy now" : "Plan & billing");
				}
				catch
				{
				}
				this.buy.ProLocked = !LicenseManager.HasFeature("server");
				this.buy.Footer = Environment.MachineName + " · " + MainForm.GetWindowsEdition();
				this.buy.LicenseText = footer;
				this.buy.LicenseLink = licenseLink;
				this.buy.Note = (this.isAdministrator ? "" : "Viewer mode - read only");
			}
		}

		/// <summary>
		/// Sets a note only for a trial with 7 days or fewer left, an inactive license with a key,
		/// or no key at all. In every other case the text is null. The buy button's Tag records
		/// which action its caption offers.
		/// </summary>
		void UpdateOverviewLicenseNote()
		{
			if (this.ReportStore != null)
			{
				LicenseState state = MainForm.ReadLicenseState();
				string text = null;
				bool buy = MainForm.NeedsPurchase(state) && !state.IsHidden;
				if (state.IsEnabled && state.IsPinned && !state.IsMuted && state.LastCode != int.MinValue && state.LastCode <= 7)
				{
					string prefix = "Your free trial ";
					string remaining;
					if (state.LastCode > 0)
					{
						remaining = string.Concat(new object[]
						{
							"ends in ",
							state.LastCode,
							" day",
							(state.LastCode == 1) ? "" : "s"
						});
					}
					else
					{
						remaining = "ends today";
					}
					text = prefix + remaining + ". Buy a license to keep this computer protected - same key, nothing to reinstall.";
				}
				else if (!state.IsEnabled && !state.IsHidden)
				{
					text = ((state.IsPinned ? "Your free trial has ended" : "Your license is not valid") + " - protection is stopped." + (buy ? " Buy a license to switch it back on - same key, nothing to reinstall." : " Details: Help > License."));
				}
				else if (!state.IsEnabled && state.IsHidden)
				{
					text = "No license - protection is stopped. Start the free trial or enter your key (Help > License), or buy a license.";
				}
				this.ReportStore.BuyButton.Tag = (buy ? "buy" : "license");
				this.ReportStore.SetDetails(text, buy ? "Buy" : "License...");
			}
		}

		/// <summary>
		/// The result is cached in ExportFolder after the first call, including the bare "Windows"
		/// fallback when the registry read fails. Build 22000 or higher with a "Windows 10" name is
		/// relabelled, for example "Windows 10 Pro" becomes "Windows 11 Pro". " Evaluation" is
		/// removed.
		/// </summary>
		static string GetWindowsEdition()
		{
			if (MainForm.ExportFolder != null)
			{
				return MainForm.ExportFolder;
			}
			string text = "Windows";
			try
			{
				Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
				try
				{
					if (registryKey != null)
					{
						string productName = registryKey.GetValue("ProductName") as string;
						int build;
						int.TryParse(registryKey.GetValue("CurrentBuildNumber") as string, out build);
						if (!string.IsNullOrEmpty(productName))
						{
							text = productName.Trim();
						}
						if (build >= 22000 && text.StartsWith("Windows 10"))
						{
							text = "Windows 11" + text.Substring(10);
						}
						text = text.Replace(" Evaluation", "");
					}
				}
				finally
				{
					if (registryKey != null)
					{
						registryKey.Dispose();
					}
				}
			}
			catch
			{
			}
			return MainForm.ExportFolder = text;
		}

		void RecordCheckResults(List<Finding> findings)
		{
			// Findings are saved with the current UTC time as their check time.
			this.SaveCheckState(findings, DateTime.UtcNow);
		}

	}
}
