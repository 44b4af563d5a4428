/*
 * Nested helper classes of MainForm that hold the controls, shared state and event handlers for
 * several protection dialogs: starting an outbound lockdown, editing automatic-protection
 * thresholds, listing trusted programs, the activity and quarantine view, and a card panel of
 * pending quarantine decisions. Each class keeps references to the main form and its own controls.
 * Its handlers read the current selection or inputs, call a MainForm method or a static store such
 * as QuarantineList, TrustList, TrafficSettings or OutboundLockdown, and then invoke an OnChanged
 * callback so the owning dialog can rebuild its lists. Writes that fail leave the dialog open and
 * show ProtectionSettings.lastError to the user.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
	public partial class MainForm : Form
	{
		private sealed partial class LockdownDialogControls
		{
			/// <summary>
			/// Checks run in order: viewer mode first, then the license, and only then is a
			/// lockdown started. Both early returns leave the dialog open.
			/// </summary>
			public void OnStartClicked(object sender, EventArgs e)
			{
				if (this.Dialog.Host.BlockIfViewerMode())
				{
					return;
				}
				if (!global::App.LicenseManager.Active)
				{
					MessageDialogs.Show(this.Dialog.Window, "The outbound lockdown needs a valid license (Help > License).", "Outbound lockdown");
					return;
				}
				// The duration list index maps to 1, 2, 4 or 24 hours. For example, index 2 gives
				// 4 hours. Any other index, including -1 when nothing is selected, passes a null
				// duration to Start.
				TimeSpan? duration;
				if (this.DurationBox.SelectedIndex == 0)
				{
					duration = new TimeSpan?(TimeSpan.FromHours(1.0));
				}
				else if (this.DurationBox.SelectedIndex == 1)
				{
					duration = new TimeSpan?(TimeSpan.FromHours(2.0));
				}
				else if (this.DurationBox.SelectedIndex == 2)
				{
					duration = new TimeSpan?(TimeSpan.FromHours(4.0));
				}
				else if (this.DurationBox.SelectedIndex == 3)
				{
					duration = new TimeSpan?(TimeSpan.FromHours(24.0));
				}
				else
				{
					duration = null;
				}
				// The reason text records the local Windows user name, for example "started by
				// alice". On failure the window stays open so the user can retry.
				if (!OutboundLockdown.Start(duration, "started by " + Environment.UserName))
				{
					MessageDialogs.Show(this.Dialog.Window, "Not saved: " + ProtectionSettings.lastError, "Outbound lockdown", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return;
				}
				// A traffic check is queued before the dialog closes, so it is requested only
				// after a successful start.
				TrafficMonitor.QueueTrafficCheck();
				this.Dialog.Window.Close();
			}
		}

		/// <summary>
		/// Holds state shared by the automatic-protection dialog. ControlsEnabled decides whether
		/// the numeric boxes can be edited and whether Save writes settings or just closes.
		/// SettingsSource is the baseline that Save clones.
		/// </summary>
		private sealed class ProtectionContext
		{
			public bool ControlsEnabled;

			public DetectionSettings SettingsSource;

			public MainForm Main3;

			/// <summary>
			/// Creates a 70-pixel numeric box, adds it to parent and returns it. Minimum and
			/// Maximum are set before Value, because NumericUpDown rejects a Value outside its
			/// range. The incoming value is clamped first: with range 1..100, a stored 150 becomes
			/// 100.
			/// </summary>
			public NumericUpDown CreateNumericBox(Control parent, decimal value, decimal minimum, decimal maximum, int decimals)
			{
				NumericUpDown result;
				NumericUpDown box = new NumericUpDown();
				box.Width = 70;
				box.Minimum = minimum;
				box.Maximum = maximum;
				box.DecimalPlaces = decimals;
				// The decimal constructor with scale 1 gives 0.5, so boxes with decimals step by
				// 0.5. Integer boxes step by 1.
				box.Increment = ((decimals > 0) ? new decimal(5, 0, 0, false, 1) : new decimal(1));
				box.Enabled = this.ControlsEnabled;
				box.Margin = new Padding(3, 1, 3, 3);
				result = box;
				result.Value = Math.Max(minimum, Math.Min(maximum, value));
				parent.Controls.Add(result);
				return result;
			}
		}

		/// <summary>
		/// Pairs the dialog form with the ProtectionContext so layout helpers can use the form's
		/// font and handlers can reach the main form.
		/// </summary>
		private sealed class DialogState3
		{
			public ProtectionContext Factory;

			public Form OwnerForm;

			/// <summary>
			/// Sizes a word-wrapped check box to its text and returns the top position for the next
			/// control. The width available for text excludes a scaled 20 pixels for the check
			/// glyph. The height is at least 22. For example, text measuring 40 pixels high gives a
			/// 46-pixel box, and the next top is the box's Bottom plus 6.
			/// </summary>
			public int AutoSizeCheckBox(CheckBox box)
			{
				int textHeight = TextRenderer.MeasureText(box.Text, this.OwnerForm.Font, new Size(box.Width - Theme.ScaleToPixels(20f), int.MaxValue), TextFormatFlags.WordBreak).Height;
				box.CheckAlign = ContentAlignment.TopLeft;
				box.TextAlign = ContentAlignment.TopLeft;
				box.Height = Math.Max(22, textHeight + 6);
				return box.Bottom + 6;
			}

			/// <summary>
			/// Sends a fixed question plus the detailed status text from BuildStatusText(true) to
			/// the Ask AI window, owned by this dialog.
			/// </summary>
			public void OnExplainClicked(object sender, EventArgs e)
			{
				this.Factory.Main3.OpenAskAi("Explain Quametix's automatic protection against unusual traffic on this computer: what was learned, what the current numbers mean, whether anything recent is worrying, and whether the thresholds fit this computer.", TrafficMonitor.BuildStatusText(true), this.OwnerForm);
			}
		}

		/// <summary>
		/// Holds every input of the automatic-protection dialog. ContentWidth is used both for
		/// panel widths and for the label wrap width.
		/// </summary>
		private sealed class AutoProtectionView
		{
			public DialogState3 ExplainHandler;

			public ProtectionContext NumericFactory;

			public Label StatusLabel;

			public int ContentWidth;

			public CheckBox EnabledCheck;

			public NumericUpDown InboundRatioBox;

			public NumericUpDown InboundMinimumBox;

			public NumericUpDown AttackerMinimumBox;

			public NumericUpDown WindowMinutesBox;

			public CheckBox AttackerWaveCheck;

			public NumericUpDown FanOutAddressBox;

			public NumericUpDown FanOutRatioBox;

			public NumericUpDown ScanPortBox;

			public NumericUpDown ScanAddressBox;

			public NumericUpDown SuddenRatioBox;

			public NumericUpDown SuddenMinimumBox;

			public NumericUpDown LockdownHoursBox;

			public CheckBox LearningCheck;

			public NumericUpDown NewListenPortBox;

			/// <summary>
			/// The viewer-mode check, the OK/Cancel confirmation and the reset stamp run in that
			/// order. The status label changes only when the stamp was written.
			/// </summary>
			public void OnResetLearningClicked(object sender, EventArgs e)
			{
				if (this.NumericFactory.Main3.BlockIfViewerMode())
				{
					return;
				}
				if (MessageDialogs.ShowWithDetails(this.ExplainHandler.OwnerForm, "Forget what Quametix learned about this computer's normal traffic and learn it again for 7 days?\n\nNothing is triggered while learning (use it after a big change, e.g. a new server role).", "Reset learning", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, "Reset learning") != DialogResult.OK)
				{
					return;
				}
				if (!TrafficSettings.CreateResetStamp())
				{
					MessageDialogs.Show(this.ExplainHandler.OwnerForm, "Not saved: " + ProtectionSettings.lastError, "Reset learning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return;
				}
				this.StatusLabel.Text = "Learning restarts within a minute (7 days).";
			}

			/// <summary>
			/// A MaximumSize height of 0 leaves the height unbounded, so the AutoSize label wraps
			/// at ContentWidth - 6 and grows downward. UseMnemonic is off so an ampersand in the
			/// text shows literally.
			/// </summary>
			public void AddWrappedText(Control parent, string text)
			{
				Control.ControlCollection controls = parent.Controls;
				controls.Add(new Label
				{
					AutoSize = true,
					MaximumSize = new Size(this.ContentWidth - 6, 0),
					Margin = new Padding(3, 4, 3, 3),
					Text = text,
					UseMnemonic = false
				});
			}

			/// <summary>
			/// The panel starts 26 pixels high. Call FitPanelHeight after its children are added so
			/// it grows to fit wrapped rows.
			/// </summary>
			public FlowLayoutPanel CreateFlowPanel(Control parent, int top)
			{
				FlowLayoutPanel result;
				FlowLayoutPanel panel = new FlowLayoutPanel();
				panel.Left = 12;
				panel.Top = top;
				panel.Width = this.ContentWidth;
				panel.Height = 26;
				panel.WrapContents = true;
				panel.Margin = Padding.Empty;
				panel.Padding = Padding.Empty;
				panel.BackColor = Color.White;
				result = panel;
				parent.Controls.Add(result);
				return result;
			}

			/// <summary>
			/// Uses the panel's preferred height at ContentWidth, so wrapped children get enough
			/// rows. Returns the next top with a 4-pixel gap.
			/// </summary>
			public int FitPanelHeight(FlowLayoutPanel panel)
			{
				panel.Height = panel.GetPreferredSize(new Size(this.ContentWidth, 0)).Height;
				return panel.Bottom + 4;
			}

			/// <summary>
			/// When the controls are read-only, Save only closes the dialog.
			/// </summary>
			public void OnSaveClicked(object sender, EventArgs e)
			{
				if (!this.NumericFactory.ControlsEnabled)
				{
					this.ExplainHandler.OwnerForm.Close();
					return;
				}
				if (this.NumericFactory.Main3.BlockIfViewerMode())
				{
					return;
				}
				// The settings are cloned so SettingsSource stays unchanged if the save fails.
				// Each control is copied into one field. Integer fields take the box value cast to
				// int.
				DetectionSettings settings = this.NumericFactory.SettingsSource.CloneSettings();
				settings.InboundFloodEnabled = this.EnabledCheck.Checked;
				settings.AttackerWaveEnabled = this.AttackerWaveCheck.Checked;
				settings.FanOutEnabled = this.LearningCheck.Checked;
				settings.InboundFloodRatio = (double)this.InboundRatioBox.Value;
				settings.InboundFloodMinimum = (int)this.InboundMinimumBox.Value;
				settings.AttackerWaveMinimum = (int)this.AttackerMinimumBox.Value;
				settings.WindowMinutes = (int)this.WindowMinutesBox.Value;
				settings.FanOutAddressCount = (int)this.FanOutAddressBox.Value;
				settings.FanOutRatio = (double)this.FanOutRatioBox.Value;
				settings.ScanPortCount = (int)this.ScanPortBox.Value;
				settings.ScanAddressCount = (int)this.ScanAddressBox.Value;
				settings.SuddenTrafficRatio = (double)this.SuddenRatioBox.Value;
				settings.SuddenTrafficMinimum = (int)this.SuddenMinimumBox.Value;
				settings.LockdownHours = (int)this.LockdownHoursBox.Value;
				settings.NewListenPortCount = (int)this.NewListenPortBox.Value;
				// On failure the dialog stays open and shows lastError, so no entered values are
				// lost.
				if (!TrafficSettings.SaveSettings(settings))
				{
					MessageDialogs.Show(this.ExplainHandler.OwnerForm, "The settings were NOT saved: " + ProtectionSettings.lastError, "Automatic protection", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return;
				}
				this.NumericFactory.Main3.statusLabel.Text = "automatic protection settings saved";
				// Setting DialogResult closes the form when it was shown modally and reports OK to
				// the caller.
				this.ExplainHandler.OwnerForm.DialogResult = DialogResult.OK;
			}
		}

		private sealed class ProcessMatchFilter
		{
			public string ProcessName;

			public string ProcessPath;

			/// <summary>
			/// Matches an entry that is active or script-stopped, whose Script equals ProcessName
			/// exactly (case-sensitive) and whose Label equals ProcessPath ignoring case.
			/// </summary>
			public bool Matches(ProgramState state)
			{
				return (state.ScriptStopped || state.Active) && state.Script == this.ProcessName && string.Equals(state.Label, this.ProcessPath, StringComparison.OrdinalIgnoreCase);
			}
		}

		/// <summary>
		/// Backs the trusted-programs dialog. List items carry the raw trust entry in Tag. The
		/// placeholder row has a null Tag, which is how the Remove checks tell it apart.
		/// </summary>
		private sealed class TrustedListState
		{
			public ListView ProgramList;

			public Button RemoveButton;

			public Action OnChanged;

			public MainForm Main4;

			/// <summary>
			/// Rebuilds the list from TrustList.All. When there are no entries, a gray hint row is
			/// added instead, so the list is never blank.
			/// </summary>
			public void RefreshList()
			{
				this.ProgramList.Items.Clear();
				foreach (TrustList.TrustEntry entry in TrustList.All)
				{
					this.ProgramList.Items.Add(new ListViewItem(entry.Text)
					{
						Tag = entry.Raw
					});
				}
				if (this.ProgramList.Items.Count == 0)
				{
					this.ProgramList.Items.Add(new ListViewItem("(none - right-click an alert in the list > Trust this program)")
					{
						ForeColor = Color.DimGray
					});
				}
			}

			/// <summary>
			/// Remove is enabled only for a real entry. The gray placeholder row has no Tag and
			/// keeps the button disabled.
			/// </summary>
			public void UpdateRemoveButton(object sender, EventArgs e)
			{
				this.RemoveButton.Enabled = (this.ProgramList.SelectedItems.Count > 0 && this.ProgramList.SelectedItems[0].Tag != null);
			}

			public void OnRemoveClicked(object sender, EventArgs e)
			{
				// The selection is checked before viewer mode, so viewer mode is reported only
				// when there is something to remove.
				if (this.ProgramList.SelectedItems.Count == 0 || this.ProgramList.SelectedItems[0].Tag == null || this.Main4.BlockIfViewerMode())
				{
					return;
				}
				TrustList.RemoveTrustEntry((string)this.ProgramList.SelectedItems[0].Tag);
				this.OnChanged();
			}
		}

		/// <summary>
		/// Optional process to preselect in the activity view. OnShownLayout compares ProcessName
		/// with each row's Path and ProcessPath with its Arguments.
		/// </summary>
		private sealed class AlertContext2
		{
			public MainForm Main5;

			public string ProcessName;

			public string ProcessPath;
		}

		/// <summary>
		/// Opens Ask AI with a fixed question about recent anomalies and quarantines plus the
		/// detailed status text.
		/// </summary>
		private sealed class AlertHelpHandler
		{
			public AlertContext2 Context;

			public Form OwnerForm;

			public void OnAskAiClicked(object sender, EventArgs e)
			{
				this.Context.Main5.OpenAskAi("Look at Quametix's automatic protection on this computer: are the recent anomalies and quarantines signs of malware or a false alarm, what should I check, and should I release or keep the quarantined programs?", TrafficMonitor.BuildStatusText(true), this.OwnerForm);
			}
		}

		/// <summary>
		/// Controller for the activity and quarantine dialog. The upper list shows history events,
		/// and the lower list shows quarantine entries that the release, keep-blocked and trust
		/// handlers act on.
		/// </summary>
		private sealed class ActivityView
		{
			public AlertHelpHandler HelpHandler;

			public AlertContext2 Context;

			public Label InfoLabel;

			public ListView ActivityList;

			public Label PendingLabel;

			public ListView PendingList;

			public SplitContainer SplitContainer;

			public Button AllowButton;

			public Button BlockButton;

			public Action OnChanged;

			public Func<ProgramState> SelectedPendingItem;

			public ToolStripMenuItem OpenFileMenuItem;

			public ToolStripMenuItem TrustMenuItem;

			public ToolStripMenuItem TrustSeparatorMenuItem;

			public ToolStripMenuItem ReleaseScriptMenuItem;

			public ToolStripMenuItem ScriptSeparatorMenuItem;

			/// <summary>
			/// Rebuilds the summary label, the activity list and the quarantine list from stored
			/// state. The activity list is filled from the history store and falls back to the last
			/// status report only when no row was built.
			/// </summary>
			public void RefreshViews()
			{
				TrafficStatus lastReport = TrafficStatus.Load();
				Label infoLabel = this.InfoLabel;
				string summary;
				if (lastReport != null)
				{
					summary = string.Concat(new object[]
					{
						(lastReport.Learning ? ("Learning: " + lastReport.DaysLeftText + " left. ") : "Learned. "),
						"Inbound now ",
						lastReport.InConns,
						" connections from ",
						lastReport.InAddrs,
						" addresses (normal ",
						TrafficMonitor.DescribeLearnedLimit(lastReport.InNormConns),
						"), ",
						lastReport.OutConns,
						" outbound internet connections by ",
						lastReport.OutPrograms,
						" programs."
					});
				}
				else
				{
					summary = "No data yet - automatic protection runs in the protection service (or in Quametix as administrator without a service).";
				}
				// The lockdown notice is added only while a lockdown is active.
				infoLabel.Text = summary + (OutboundLockdown.Active ? ("   OUTBOUND LOCKDOWN " + OutboundLockdown.UntilText + ".") : "") + "\nEvery trigger of the last 30 days (newest first); select a quarantined program below to release it or keep it blocked.";
				List<ListViewItem> items = new List<ListViewItem>();
				List<ProgramState> entries = QuarantineList.LoadEntries();
				// This dictionary is created fresh on each refresh and passed to every
				// IsTrustedCached call. Its keys compare ignoring case.
				Dictionary<string, bool> trustCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
				try
				{
					if (HistoryStore.Available)
					{
						// Reads at most 1000 traffic, quarantine and lockdown events from the last
						// 30 days, newest first. The cutoff is stored in the history store's own
						// time format.
						foreach (Dictionary<string, object> row in HistoryStore.Query("SELECT t, kind, service, user, detail, action, severity FROM events WHERE kind IN ('traffic','quarantine','lockdown') AND t>=? ORDER BY t DESC LIMIT 1000", new object[]
						{
							HistoryStore.FormatStoredTime(DateTime.Now.AddDays(-30.0))
						}))
						{
							string kind = MainForm.ToText(row["kind"]);
							string user = MainForm.ToText(row["user"]);
							string action = MainForm.ToText(row["action"]);
							// The user column is turned into a rule label here. A quarantine row
							// with a non-empty user shows as "Quarantine (label)". A lockdown row
							// ignores the user column.
							string kindText = (kind == "lockdown") ? "Outbound lockdown" : ((kind == "quarantine") ? ("Quarantine" + ((user.Length > 0) ? (" (" + Heuristics.KindLabel(user) + ")") : "")) : Heuristics.KindLabel(user));
							bool resolved = false;
							// For a quarantine event, the newest quarantine entry whose Label
							// matches the event's service is looked up. If that entry is no longer
							// active, its outcome, time (MM-dd HH:mm) and owner are added, for
							// example "quarantined  ->  kept blocked ... by ...". The row is then
							// treated as resolved.
							if (kind == "quarantine" && action.StartsWith("quarantined", StringComparison.OrdinalIgnoreCase))
							{
								ProgramState latest = entries.Where((ProgramState state) =>
									string.Equals(state.Label, MainForm.ToText(row["service"]), StringComparison.OrdinalIgnoreCase)).OrderByDescending((ProgramState state) =>
									state.CreatedUtc).FirstOrDefault<ProgramState>();
								if (latest != null && latest.State != "active")
								{
									resolved = true;
									action = string.Concat(new string[]
									{
										action,
										"  ->  ",
										(latest.State == "released") ? "released" : ((latest.State == "kept") ? "kept blocked" : ((latest.State == "script") ? "only the script stopped" : latest.State)),
										" ",
										DateTimeConvert.ToLocal(latest.UpdatedUtc).ToString("MM-dd HH:mm"),
										" by ",
										latest.Owner
									});
								}
							}
							else if (kind == "lockdown" && action == "started" && !OutboundLockdown.Active)
							{
								resolved = true;
								action += "  ->  ended";
							}
							// Trust is looked up only for unresolved rows that are not lockdown
							// events.
							bool trusted = !resolved && kind != "lockdown" && MainForm.IsTrustedCached(trustCache, MainForm.ToText(row["service"]), MainForm.ToText(row["detail"]));
							if (trusted)
							{
								action += "  ->  trusted";
							}
							// The Tag carries the rule label (Name4), the service (Path) and the
							// detail (Arguments). The trust handlers and OnShownLayout read these
							// back.
							ProfileFields newFields = new ProfileFields();
							newFields.Name4 = user;
							newFields.Path = MainForm.ToText(row["service"]);
							newFields.Arguments = MainForm.ToText(row["detail"]);
							ProfileFields fields = newFields;
							var columns = new string[]
							{
								MainForm.TruncateText(HistoryStore.FormatForDisplay(row["t"])),
								kindText,
								MainForm.DescribeTarget(fields.Path, fields.Arguments),
								MainForm.StripScriptPrefix(fields.Arguments),
								action
							};

							ListViewItem item = new ListViewItem(columns)
							{
								Tag = fields
							};
							ListViewItem tooltipItem = item;
							var tooltipParts = new string[]
							{
								MainForm.ToText(row["service"]),
								Environment.NewLine,
								MainForm.ToText(row["detail"]),
								" -> ",
								action
							};
							tooltipItem.ToolTipText = string.Concat(tooltipParts);
							// Colour precedence: resolved rows are gray, trusted rows use the
							// normal text colour, and only the rest with severity 2 or higher are
							// dark red.
							if (resolved)
							{
								item.ForeColor = Color.DimGray;
							}
							else if (trusted)
							{
								item.ForeColor = SystemColors.ControlText;
							}
							else if (HistoryStore.ToLong(row["severity"]) >= 2L)
							{
								item.ForeColor = Color.FromArgb(170, 0, 0);
							}
							items.Add(item);
						}
					}
				}
				catch
				{
				}
				// The fallback uses the status report's recent events, newest first, and has no
				// Tag. The trust menu handlers therefore do nothing for these rows.
				if (items.Count == 0 && lastReport != null)
				{
					foreach (TrafficStatus.RecentEvent recent in from state in lastReport.RecentEvents
					            orderby state.TimeUtc descending
					            select state)
					{
						ListViewItem item = new ListViewItem(new string[]
						{
							DateTimeConvert.ToLocal(recent.TimeUtc).ToString("yyyy-MM-dd HH:mm"),
							(recent.Kind == "quarantine") ? "Quarantine" : Heuristics.KindLabel(recent.Rule),
							recent.Program,
							recent.Why,
							recent.Action
						});
						if (recent.Severity >= 2)
						{
							item.ForeColor = Color.FromArgb(170, 0, 0);
						}
						items.Add(item);
					}
				}
				this.ActivityList.BeginUpdate();
				this.ActivityList.Items.Clear();
				this.ActivityList.Items.AddRange(items.ToArray());
				this.ActivityList.EndUpdate();
				// Quarantine entries are loaded again here. Sorting on Active descending puts
				// active entries first, each group newest first.
				List<ProgramState> loaded = QuarantineList.LoadEntries();

				List<ProgramState> sorted = (from state in loaded
				               orderby state.Active descending
				               select state).ThenByDescending((ProgramState state) =>
				               	state.CreatedUtc).ToList<ProgramState>();
				this.PendingList.BeginUpdate();
				this.PendingList.Items.Clear();
				foreach (ProgramState entry in sorted)
				{
					string stateText;
					if (entry.State == "active")
					{
						stateText = "Quarantined";
					}
					else if (entry.State == "kept")
					{
						stateText = "Kept blocked";
					}
					else if (entry.State == "script")
					{
						stateText = "Only the script stopped (" + entry.Owner + ")";
					}
					else
					{
						stateText = "Released (" + entry.Owner + ")";
					}
					var columns = new string[]
					{
						DateTimeConvert.ToLocal(entry.CreatedUtc).ToString("yyyy-MM-dd HH:mm"),
						stateText,
						entry.Label + (entry.HasScript ? ("  running " + entry.Version) : ""),
						entry.Source
					};

					ListViewItem item = new ListViewItem(columns)
					{
						Tag = entry
					};
					ListViewItem tooltipItem = item;
					// The SHA-256 and command-line lines are added only when those values are
					// non-empty.
					var tooltipParts = new string[]
					{
						entry.Label,
						"\n",
						entry.Source,
						(entry.Target.Length > 0) ? ("\nSHA-256 " + entry.Target) : "",
						(entry.Notes.Length > 0) ? ("\nCommand line: " + entry.Notes) : ""
					};
					tooltipItem.ToolTipText = string.Concat(tooltipParts);
					if (entry.Active)
					{
						item.ForeColor = Color.FromArgb(170, 0, 0);
					}
					else
					{
						item.ForeColor = Color.DimGray;
					}
					this.PendingList.Items.Add(item);
				}
				this.PendingList.EndUpdate();
				Label pendingLabel = this.PendingLabel;
				string prefix = "Quarantined programs (no internet, LAN allowed): ";

				// Counts only active entries, although kept and released entries are listed too.
				pendingLabel.Text = prefix + (from state in sorted
				                    where state.Active
				                    select state).Count<ProgramState>() + " now";
			}

			/// <summary>
			/// Returns null when nothing is selected or the selected Tag is not a ProgramState.
			/// </summary>
			public ProgramState SelectedPendingEntry()
			{
				if (this.PendingList.SelectedItems.Count <= 0)
				{
					return null;
				}
				return this.PendingList.SelectedItems[0].Tag as ProgramState;
			}

			public void OnPendingSelectionChanged(object sender, EventArgs e)
			{
				ProgramState selected = this.SelectedPendingItem();
				// Release needs an active or script-stopped entry. Keep blocked tests the "active"
				// state string rather than Active.
				this.AllowButton.Enabled = (selected != null && (selected.Active || selected.ScriptStopped));
				this.BlockButton.Enabled = (selected != null && (selected.State == "active" || selected.ScriptStopped));
			}

			public void OnReleaseClicked(object sender, EventArgs e)
			{
				ProgramState selected = this.SelectedPendingItem();
				// The lists are refreshed only when the release went through.
				if (selected == null || !this.Context.Main5.ReleaseProgram(selected, this.HelpHandler.OwnerForm))
				{
					return;
				}
				this.OnChanged();
			}

			public void OnKeepBlockedClicked(object sender, EventArgs e)
			{
				ProgramState selected = this.SelectedPendingItem();
				if (selected == null || !this.Context.Main5.KeepBlocked(selected, this.HelpHandler.OwnerForm))
				{
					return;
				}
				this.OnChanged();
			}

			public void OnLockdownClicked(object sender, EventArgs e)
			{
				// OnChanged runs whatever the lockdown dialog's outcome, so the lockdown notice is
				// refreshed in either case.
				this.Context.Main5.ShowLockdownDialog();
				this.OnChanged();
			}

			public void OnTrustProgramClicked(object sender, EventArgs e)
			{
				if (this.ActivityList.SelectedItems.Count == 0)
				{
					return;
				}
				ProfileFields fields = this.ActivityList.SelectedItems[0].Tag as ProfileFields;
				// Only history rows tagged with ProfileFields can be trusted, so status-report
				// fallback rows are skipped.
				if (fields == null || !this.Context.Main5.TrustProgramFile(fields.Path, this.HelpHandler.OwnerForm, fields.Name4))
				{
					return;
				}
				this.OnChanged();
			}

			public void OnTrustScriptClicked(object sender, EventArgs e)
			{
				if (this.ActivityList.SelectedItems.Count == 0)
				{
					return;
				}
				ListViewItem item = this.ActivityList.SelectedItems[0];
				ProfileFields fields = item.Tag as ProfileFields;
				// Passes false for the fourth argument. The "everywhere" handler below differs
				// only by passing true.
				if (fields == null || !this.Context.Main5.TrustScript(fields.Path, MainForm.ExtractScriptPath(fields.Arguments), this.HelpHandler.OwnerForm, false, fields.Name4))
				{
					return;
				}
				this.OnChanged();
			}

			public void OnTrustScriptEverywhereClicked(object sender, EventArgs e)
			{
				if (this.ActivityList.SelectedItems.Count == 0)
				{
					return;
				}
				ListViewItem item = this.ActivityList.SelectedItems[0];
				ProfileFields fields = item.Tag as ProfileFields;
				if (fields == null || !this.Context.Main5.TrustScript(fields.Path, MainForm.ExtractScriptPath(fields.Arguments), this.HelpHandler.OwnerForm, true, fields.Name4))
				{
					return;
				}
				this.OnChanged();
			}

			public void OnReloadRulesClicked(object sender, EventArgs e)
			{
				this.Context.Main5.ReloadRules();
				this.OnChanged();
			}

			public void OnActivityMenuOpening(object sender, CancelEventArgs e)
			{
				ProfileFields fields = (this.ActivityList.SelectedItems.Count > 0) ? (this.ActivityList.SelectedItems[0].Tag as ProfileFields) : null;
				string path = (fields != null) ? fields.Path : "";
				// Open file is enabled only when ":\" appears after the first character.
				// "C:\x.exe" qualifies (index 1), while an empty path or a UNC path does not.
				this.OpenFileMenuItem.Enabled = (path.IndexOf(":\\", StringComparison.Ordinal) > 0);
				// Trust script is offered only when the program is an interpreter and a script
				// path can be extracted from the command-line detail.
				this.TrustMenuItem.Visible = (fields != null && ScriptResolver.IsInterpreterImage(path) && MainForm.ExtractScriptPath(fields.Arguments) != null);
				this.TrustSeparatorMenuItem.Visible = this.TrustMenuItem.Visible;
			}

			public void OnTrustPendingScriptClicked(object sender, EventArgs e)
			{
				ProgramState selected = this.SelectedPendingItem();
				// Rebuilds the "running <Version>" text from the list column so ExtractScriptPath
				// sees the same shape. Detail is passed as the last argument.
				if (selected == null || !this.Context.Main5.TrustScript(selected.Label, MainForm.ExtractScriptPath("running " + selected.Version), this.HelpHandler.OwnerForm, false, selected.Detail))
				{
					return;
				}
				this.OnChanged();
			}

			public void OnTrustPendingScriptEverywhereClicked(object sender, EventArgs e)
			{
				ProgramState selected = this.SelectedPendingItem();
				if (selected == null || !this.Context.Main5.TrustScript(selected.Label, MainForm.ExtractScriptPath("running " + selected.Version), this.HelpHandler.OwnerForm, true, selected.Detail))
				{
					return;
				}
				this.OnChanged();
			}

			public void OnPendingMenuOpening(object sender, CancelEventArgs e)
			{
				ProgramState selected = this.SelectedPendingItem();
				this.ReleaseScriptMenuItem.Visible = (selected != null && selected.HasScript && MainForm.ExtractScriptPath("running " + selected.Version) != null);
				this.ScriptSeparatorMenuItem.Visible = this.ReleaseScriptMenuItem.Visible;
				// When no script action applies, the whole menu is cancelled instead of opening.
				if (!this.ReleaseScriptMenuItem.Visible)
				{
					e.Cancel = true;
				}
			}

			public void OnTrustedProgramsClicked(object sender, EventArgs e)
			{
				this.Context.Main5.ShowTrustedPrograms(this.HelpHandler.OwnerForm);
				this.OnChanged();
			}

			/// <summary>
			/// Runs once the dialog is shown, when the split container has its real height.
			/// </summary>
			public void OnShownLayout(object sender, EventArgs e)
			{
				try
				{
					// The upper pane gets 58% of the height, for example 290 of 500 pixels. Errors
					// from an out-of-range splitter distance are ignored.
					this.SplitContainer.SplitterDistance = (int)((double)this.SplitContainer.Height * 0.58);
				}
				catch
				{
				}
				if (string.IsNullOrEmpty(this.Context.ProcessName) && string.IsNullOrEmpty(this.Context.ProcessPath))
				{
					return;
				}
				// Rows whose Path equals ProcessName ignoring case are candidates. The one whose
				// Arguments exactly equals ProcessPath is preferred, otherwise the first candidate
				// is used.
				List<ListViewItem> matches = (from item in this.ActivityList.Items.Cast<ListViewItem>()
		            						where item.Tag is ProfileFields &&
				            				string.Equals(((ProfileFields)item.Tag).Path, this.Context.ProcessName ?? "", StringComparison.OrdinalIgnoreCase)
		            						select item).ToList<ListViewItem>();

				ListViewItem target = (matches.FirstOrDefault((ListViewItem item) => ((ProfileFields)item.Tag).Arguments == (this.Context.ProcessPath ?? "")) ?? matches.FirstOrDefault<ListViewItem>());
				if (target == null)
				{
					return;
				}
				target.Selected = true;
				target.Focused = true;
				target.EnsureVisible();
				this.ActivityList.Focus();
			}
		}

		private sealed class ByIdFilter
		{
			public string Id;

			/// <summary>
			/// Compares the entry's Name with Id using exact, case-sensitive equality.
			/// </summary>
			public bool Matches(ProgramState state)
			{
				return state.Name == this.Id;
			}
		}

		private sealed class LinkCloseHandler
		{
			public Form OwnerForm;

			public MainForm Main6;

			/// <summary>
			/// The owner is hidden first so it does not sit behind the quarantine dialog, and it is
			/// closed after ShowQuarantineDialog returns.
			/// </summary>
			public void OnLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
			{
				this.OwnerForm.Hide();
				this.Main6.ShowQuarantineDialog(null, null);
				this.OwnerForm.Close();
			}
		}

		private sealed partial class PendingDecisionsPanel
		{
			public LinkCloseHandler Handler;

			public FlowLayoutPanel CardPanel;

			public Action OnChanged;

			public Action<ProgramState, string> OnDecided;

			/// <summary>
			/// Shows the card's message on the main status bar, rebuilds this panel through
			/// OnChanged, and then refreshes the main overview.
			/// </summary>
			public void OnCardDecided(ProgramState state, string message)
			{
				this.Handler.Main6.statusLabel.Text = message;
				this.OnChanged();
				this.Handler.Main6.RefreshOverview();
			}

			/// <summary>
			/// Rebuilds one card per active quarantine entry, newest first. Layout is suspended so
			/// all cards are placed in one pass.
			/// </summary>
			public void RebuildCards()
			{
				this.CardPanel.SuspendLayout();
				this.CardPanel.Controls.Clear();
				List<ProgramState> active = QuarantineList.LoadEntries().Where((ProgramState state)=>
				              		state.Active).OrderByDescending((ProgramState state)=>
				              		state.CreatedUtc).ToList<ProgramState>();
				// Card width is the client width minus padding, minus the scrollbar width when
				// more than one card is shown, minus 2, with a scaled 500 as the floor. For
				// example, 700 - 20 - 17 - 2 = 661.
				int width = Math.Max(Theme.ScaleToPixels(500f), this.CardPanel.ClientSize.Width - this.CardPanel.Padding.Horizontal - ((active.Count > 1) ? SystemInformation.VerticalScrollBarWidth : 0) - 2);
				// With no active entries, a single explanatory label takes the place of the cards.
				if (active.Count == 0)
				{
					this.CardPanel.Controls.Add(new Label
					{
						Width = width,
						Height = Theme.ScaleToPixels(60f),
						Font = Theme.GetCachedFont(11f, FontStyle.Regular),
						ForeColor = Theme.ColorFromRgb(1997379),
						UseMnemonic = false,
						Text = "Nothing is waiting for a decision. Programs you kept blocked are in the Full view."
					});
				}
				foreach (ProgramState entry in active)
				{
					this.CardPanel.Controls.Add(this.Handler.Main6.BuildProgramCard(entry, width, this.Handler.OwnerForm, this.OnDecided));
				}
				this.CardPanel.ResumeLayout();
			}

			/// <summary>
			/// Refresh only triggers OnChanged, which rebuilds the panel from current data.
			/// </summary>
			public void OnRefreshClicked(object sender, EventArgs e)
			{
				this.OnChanged();
			}

			/// <summary>
			/// Close also only calls OnChanged. It does not close the form.
			/// </summary>
			public void OnCloseClicked(object sender, EventArgs e)
			{
				this.OnChanged();
			}
		}
	}
}
