/*
 * Builds four modal dialogs opened from the main window (private DNS, public Wi-Fi profile
 * locking, the log of outgoing calls, and on-PC history retention) and a prompt that decides what
 * to do with a flagged program. Each dialog follows the same sequence: it creates a fixed-size
 * form centred on its parent, wraps it in a DialogFrame with an icon key, title and subtitle, and
 * adds controls at hand-computed Top positions. It then passes those controls to a small helper
 * object whose methods are wired as event handlers, adds the footer buttons, calls Layout, shows
 * the form modally, and disposes it in a finally block. The helper's controls must be assigned
 * before its OnChanged or row methods run, because those methods read them. PromptForFile maps the
 * task dialog's buttons to trusting, limiting to the LAN or blocking a file, and marks the path as
 * checked only when that action succeeds.
 */
#pragma warning disable IDE0074, IDE0065

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;
using WebFilter;

namespace WinFwView
{
	public partial class MainForm : Form
	{

		/// <summary>
		/// Shows the DNS toggle dialog; the holder carries the window, and DnsToggleHandler carries
		/// the status label, toggle button and on/off state its handlers update.
		/// </summary>
		private void ShowPrivateDnsDialog()
		{
			DialogFrame frame;
			Button closeButton;
			Label label;
			Button toggleButton;
			Button button;
			DnsToggleHandler handler;
			Form window;
			// The holder exists before the form so the handler, given only the holder, can still
			// reach the window it belongs to.
			DnsFormHolder holder = new DnsFormHolder();
			holder.Window = window = new Form();
			window.Text = "Private DNS";
			window.ClientSize = new Size(560, 260);
			window.StartPosition = FormStartPosition.CenterParent;
			window.FormBorderStyle = FormBorderStyle.FixedDialog;
			window.MaximizeBox = false;
			window.MinimizeBox = false;
			window.ShowInTaskbar = false;
			// Uses the main window's font so the fixed pixel sizes below match the rest of the
			// app.
			window.Font = Font;
			try
			{
				handler = new DnsToggleHandler();
				handler.FormHolder = holder;
				handler.Owner = this;
				// The frame is created from the bare window first; the controls added afterwards
				// are arranged by the frame.Layout call near the end.
				frame = DialogFrame.Create(holder.Window, "globe", holder.Window.Text, "Your internet provider sees every website your PC looks up - unless DNS goes somewhere private.");
				DnsToggleHandler labelOwner = handler;
				label = new Label();
				label.Left = 14;
				label.Top = 8;
				label.Width = 530;
				label.Height = 120;
				// With mnemonics off, an ampersand in the status text is shown literally instead
				// of being turned into an access-key underline.
				label.UseMnemonic = false;
				labelOwner.StatusLabel = label;
				holder.Window.Controls.Add(handler.StatusLabel);
				DnsToggleHandler buttonOwner = handler;
				toggleButton = new Button();
				toggleButton.Width = 150;
				toggleButton.Height = 28;
				toggleButton.Font = new Font(Font, FontStyle.Bold);
				buttonOwner.ToggleButton = toggleButton;
				holder.Window.Controls.Add(handler.ToggleButton);
				button = new Button();
				button.Text = "Close";
				button.Width = 90;
				button.Height = 28;
				button.DialogResult = DialogResult.Cancel;
				closeButton = button;
				holder.Window.Controls.Add(closeButton);
				holder.Window.CancelButton = closeButton;
				// The state starts off, and OnChanged is bound to UpdateView and run once, because
				// neither the label nor the toggle button is given text here; this first call
				// fills both before the dialog appears.
				handler.IsOn = false;
				handler.OnChanged = new Action(handler.UpdateView);
				handler.OnChanged();
				// The click handler is attached only after the first render, so setting up the
				// view cannot trigger a toggle.
				handler.ToggleButton.Click += new EventHandler(handler.OnToggleClick);
				// Close is passed before the toggle button, which fixes their order in the
				// trailing button group.
				frame.AddTrailingButtons(new Control[]
				{
					closeButton,
					handler.ToggleButton
				});
				frame.IsBare = true;
				frame.Layout();
				// Blocks until the dialog closes; the Close button has DialogResult.Cancel and is
				// also the CancelButton, so both it and Esc close the form.
				holder.Window.ShowDialog(this);
			}
			finally { if (holder.Window != null) ((IDisposable)holder.Window).Dispose(); }
		}

		/// <summary>
		/// Shows one checkbox per active network adapter for locking its profile to Public; each
		/// AdapterRow gets the shared filter, holder and owner so its click handler can act on its
		/// own adapter.
		/// </summary>
		private void ShowPublicWifiDialog()
		{
			DialogFrame frame;
			int top;
			int count;
			List<AdapterInfo> adapters;
			string status;
			string current;
			bool isWifi;
			Label domainNote;
			Label lockNote;
			ProfileFormHolder holder = new ProfileFormHolder();
			holder.Window = new Form();
			holder.Window.Text = "Protect public Wi-Fi";
			holder.Window.ClientSize = new Size(600, 200);
			holder.Window.StartPosition = FormStartPosition.CenterParent;
			holder.Window.FormBorderStyle = FormBorderStyle.FixedDialog;
			holder.Window.MaximizeBox = false;
			holder.Window.MinimizeBox = false;
			holder.Window.ShowInTaskbar = false;
			holder.Window.Font = Font;
			try
			{
				AdapterFilter filter = new AdapterFilter();
				filter.FormHolder = holder;
				frame = DialogFrame.Create(holder.Window, "lock", holder.Window.Text, "In a café, hotel or airport: make your PC invisible to the other devices on that network.");
				// top is the running y position: each control is placed at top, and top then moves
				// past it (for example 8, then 78 after the 64-pixel intro label plus a 6-pixel
				// gap).
				top = 8;
				holder.Window.Controls.Add(new Label
				{
					Left = 14,
					Top = top,
					Width = 570,
					Height = 64,
					Text = "Public is the strictest network profile: other devices cannot find or reach your PC (no file or printer sharing). Locked, the Quametix Protection service sets it back to Public whenever Windows changes it, e.g. after a restart."
				});
				top += 70;
				// The profile map is loaded once, and each row looks up its current profile status
				// by interface name.
				filter.Adapters = NetworkInfo.GetNetworkProfileMap();
				count = 0;
				// Only adapters that pass IsActiveAdapter are kept, sorted by display name; ToList
				// fixes the set so the rows and the count below agree.
				adapters = NetworkInterface.GetAllNetworkInterfaces()
					.Where(filter.IsActiveAdapter)
					.OrderBy(nic => GetAdapterName(nic))
					.Select(nic => CreateAdapterInfo(nic))
					.ToList();
				foreach (AdapterInfo info in adapters)
				{
					AdapterRow row = new AdapterRow();
					row.Filter = filter;
					row.FormHolder = holder;
					row.Owner = this;
					row.InterfaceName = info.Text;
					row.ProfileName = info.Category;
					status = filter.Adapters[row.InterfaceName];
					// A scope on the adapter info takes precedence; otherwise the profile stored
					// by the lock guard is used, and null here means no lock is known.
					current = (info.Scope ?? ProfileLockGuard.GetLockedProfile(row.InterfaceName));
					count++;
					// isWifi is read from info.IsActive and only controls the " (Wi-Fi)" suffix in
					// the checkbox text.
					isWifi = info.IsActive;
					// For ProfileName "Office", isWifi true and status "Private", the text reads
					// "Keep Office (Wi-Fi) Public (locked)  -  now Private"; it is ticked only
					// when current is exactly "Public" and disabled when status is "Domain".
					row.Toggle = new CheckBox
					{
						Left = 14,
						Top = top,
						Width = 570,
						Height = 22,
						Text = string.Concat(new string[]
						{
							"Keep ",
							row.ProfileName,
							isWifi ? " (Wi-Fi)" : "",
							" Public (locked)  -  now ",
							status
						}),
						UseMnemonic = false,
						Checked = current == "Public",
						Enabled = (status != "Domain")
					};
					holder.Window.Controls.Add(row.Toggle);
					top += 24;
					// A Domain adapter gets an explanatory note; otherwise a note appears only
					// when a non-Public lock is known, warning that ticking replaces it. Each note
					// pushes top down 22 pixels.
					if (status == "Domain")
					{
						domainNote = new Label();
						domainNote.Left = 32;
						domainNote.Top = top;
						domainNote.Width = 552;
						domainNote.Height = 18;
						domainNote.ForeColor = Color.DimGray;
						domainNote.Text = "Your company's network (Domain) - managed by your IT, not changed here.";
						holder.Window.Controls.Add(domainNote);
						top += 22;
					}
					else if (current != null && current != "Public")
					{
						lockNote = new Label();
						lockNote.Left = 32;
						lockNote.Top = top;
						lockNote.Width = 552;
						lockNote.Height = 18;
						lockNote.ForeColor = Color.DimGray;
						lockNote.Text = "Locked on " + current + " now - ticking this changes the lock to Public.";
						holder.Window.Controls.Add(lockNote);
						top += 22;
					}
					// Each row's own OnToggle handles its checkbox, so clicks act on that row's
					// interface and profile.
					row.Toggle.Click += new EventHandler(row.OnToggle);
				}
				// With no active adapters the loop adds nothing, so this line keeps the dialog
				// from being empty apart from its intro text.
				if (count == 0)
				{
					holder.Window.Controls.Add(new Label
					{
						Left = 14,
						Top = top,
						Width = 570,
						Height = 20,
						Text = "No connected network right now."
					});
					top += 24;
				}
				// The closing hint sits 4 pixels below the last row or note, wherever top ended
				// up.
				holder.Window.Controls.Add(new Label
				{
					Left = 14,
					Top = top + 4,
					Width = 570,
					Height = 36,
					ForeColor = System.Drawing.Color.DimGray,
					Text = "At home you may want Private (so your printer and other PCs work). Every adapter's profile is also under Full view > Network Adapters > Configuration."
				});
				Button button = new Button();
				button.Text = "Close";
				button.Width = 90;
				button.Height = 28;
				button.DialogResult = DialogResult.Cancel;
				Button closeButton = button;
				holder.Window.Controls.Add(closeButton);
				holder.Window.CancelButton = closeButton;
				frame.AddTrailingButtons(new Control[]
				{
					closeButton
				});
				frame.IsBare = true;
				frame.Layout();
				holder.Window.ShowDialog(this);
			}
			finally { if (holder.Window != null) ((IDisposable)holder.Window).Dispose(); }
		}

		/// <summary>
		/// Shows the log of outgoing calls with a Today / 7 days / 30 days range switch;
		/// ConnectionLogView holds the options, summary label and list, and its Refresh redraws
		/// them.
		/// </summary>
		private void ShowSentLogDialog()
		{
			Form window;
			DialogFrame frame;
			Button openButton;
			Button closeButton;
			RadioButton todayOption, weekOption, monthOption;
			Label summaryLabel;
			ListView list;
			Button newOpenButton, newCloseButton;
			ConnectionLogView view;
			Form form;
			form = new Form();
			form.Text = "What Quametix sent";
			form.ClientSize = new Size(900, 520);
			form.StartPosition = FormStartPosition.CenterParent;
			form.FormBorderStyle = FormBorderStyle.FixedDialog;
			form.MaximizeBox = false;
			form.MinimizeBox = false;
			form.ShowInTaskbar = false;
			form.Font = Font;
			// window is the reference the finally block disposes, so it is set before the try
			// block begins.
			window = form;
			try
			{
				view = new ConnectionLogView();
				frame = DialogFrame.Create(window, "send", window.Text, "Every call Quametix itself made to the internet - this window and the protection service. Never your files, passwords, browsing or the content of your connections.");
				ConnectionLogView todayTarget = view;
				todayOption = new RadioButton();
				todayOption.Left = 14;
				todayOption.Top = 8;
				todayOption.Width = 80;
				todayOption.Text = "Today";
				todayTarget.TodayOption = todayOption;
				ConnectionLogView weekTarget = view;
				weekOption = new RadioButton();
				weekOption.Left = 100;
				weekOption.Top = 8;
				weekOption.Width = 80;
				weekOption.Text = "7 days";
				// 7 days is the preselected range, so the first refresh below lists the last week.
				weekOption.Checked = true;
				weekTarget.WeekOption = weekOption;
				ConnectionLogView monthTarget = view;
				monthOption = new RadioButton();
				monthOption.Left = 186;
				monthOption.Top = 8;
				monthOption.Width = 90;
				monthOption.Text = "30 days";
				monthTarget.MonthOption = monthOption;
				ConnectionLogView summaryTarget = view;
				summaryLabel = new Label();
				// Starting at x 290 keeps the summary to the right of the three options, which end
				// at 94, 180 and 276.
				summaryLabel.Left = 290;
				summaryLabel.Top = DefaultScanPorts;
				summaryLabel.Width = 590;
				summaryLabel.Height = 20;
				summaryLabel.ForeColor = System.Drawing.Color.DimGray;
				summaryLabel.UseMnemonic = false;
				summaryTarget.SummaryLabel = summaryLabel;
				window.Controls.AddRange(new Control[]
				{
					view.TodayOption,
					view.WeekOption,
					view.MonthOption,
					view.SummaryLabel
				});
				ConnectionLogView listTarget = view;
				list = new ListView();
				list.Left = 14;
				list.Top = 36;
				list.Width = 870;
				list.Height = 400;
				list.View = View.Details;
				list.FullRowSelect = true;
				list.ShowItemToolTips = true;
				list.HideSelection = false;
				listTarget.List = list;
				// The column widths add up to 865, just inside the list's width of 870, so a
				// horizontal scrollbar is not forced at the initial size.
				view.List.Columns.Add("Time", 130);
				view.List.Columns.Add("Sent to", 170);
				view.List.Columns.Add("What was sent", 440);
				view.List.Columns.Add("Count", 55, HorizontalAlignment.Right);
				view.List.Columns.Add("From", 70);
				window.Controls.Add(view.List);
				window.Controls.Add(new Label
				{
					Left = 14,
					Top = 442,
					Width = 870,
					Height = 34,
					ForeColor = System.Drawing.Color.DimGray,
					Text = "Times in your local time. The same call within an hour is one line with a count. Kept " + 30 +
				" days in " + SentLog.MainFile + "."
				});
				// Each radio button's CheckedChanged is routed to the view, and OnChanged is
				// invoked once so the list and summary are filled before the dialog is shown.
				view.OnChanged = new Action(view.Refresh);
				view.TodayOption.CheckedChanged += new EventHandler(view.OnTodayChanged);
				view.WeekOption.CheckedChanged += new EventHandler(view.OnWeekChanged);
				view.MonthOption.CheckedChanged += new EventHandler(view.OnMonthChanged);
				view.OnChanged();
				newOpenButton = new Button();
				newOpenButton.Text = "Open the folder";
				newOpenButton.Width = 130;
				newOpenButton.Height = 28;
				openButton = newOpenButton;
				// Opening the folder is handled by MainForm itself, not by the view.
				openButton.Click += new EventHandler(OnOpenFolderClicked);
				newCloseButton = new Button();
				newCloseButton.Text = "Close";
				newCloseButton.Width = 90;
				newCloseButton.Height = 28;
				newCloseButton.DialogResult = DialogResult.Cancel;
				closeButton = newCloseButton;
				window.Controls.Add(openButton);
				window.Controls.Add(closeButton);
				window.CancelButton = closeButton;
				frame.AddLeadingButtons(new Control[]
				{
					openButton
				});
				frame.AddTrailingButtons(new Control[]
				{
					closeButton
				});
				// Unlike the other dialogs this one can be resized; the list is registered with
				// the frame as its scroll anchor.
				frame.IsResizable = true;
				frame.SetScrollAnchor(view.List, 160);
				frame.Layout();
				window.ShowDialog(this);
			}
			finally { if (window != null) ((IDisposable)window).Dispose(); }
		}

		/// <summary>
		/// Shows what is stored on the PC and lets the user choose how many months of security
		/// history to keep; HistoryRetentionHandler places rows from NextTop and handles the month
		/// choice and the open-folder button.
		/// </summary>
		private void ShowHistoryDialog()
		{
			DialogFrame frame;
			Button newOpenButton, openButton;
			Button newCloseButton, closeButton;
			HistoryRetentionHandler handler;
			Form form;
			HistoryDialogHost host = new HistoryDialogHost();
			host.Window = form = new Form();
			form.Text = "History on this PC";
			form.ClientSize = new Size(640, 420);
			form.StartPosition = FormStartPosition.CenterParent;
			form.FormBorderStyle = FormBorderStyle.FixedDialog;
			form.MaximizeBox = false;
			form.MinimizeBox = false;
			form.ShowInTaskbar = false;
			form.Font = Font;
			try
			{
				handler = new HistoryRetentionHandler();
				handler.FormHolder = host;
				handler.Owner = this;
				frame = DialogFrame.Create(host.Window, "archive", host.Window.Text, "What Quametix keeps on this PC and for how long. Nothing of it leaves the PC unless you send a report.");
				// describe turns a file path into size text for the log rows below.
				Func<string, string> describe = GetFileSizeText;
				handler.LogPath = SettingsStore.DataFolder;
				// Rows start at y 8; the retention label and combo box read handler.NextTop
				// afterwards, so every AddRow call must come before them.
				handler.NextTop = 8;
				Action<string, string> addRow = new Action<string, string>(handler.AddRow);
				addRow("Security history", string.Concat("Attacks, bans, failed logins, blocked counts (events.db) - ", HistoryStore.State, "."));
				addRow("Incident register", "Incidents and their timelines (" + IncidentStore.StorageFolder + ") - kept until you delete them: they are evidence (DORA / NIS2).");
				addRow("Reports", "Saved security reports (" + SecurityReport.Folder + ") - kept until you delete them.");
				addRow("Protection service log", "service.log (" + describe(Path.Combine(handler.LogPath, "service.log")) + ") - at most 2 MB + one older file.");
				addRow("Settings history", "settings-history.log (" + describe(SettingsStore.HistoryFilePath) + ") - every settings change, at most 1 MB + one older file.");
				addRow("What Quametix sent", "sent.log (" + describe(SentLog.MainFile) + ") - " + 30 + " days, at most 1 MB.");
				addRow("DNS names", "Addresses of names in rules (dnscache.txt) - 24 hours after they were last seen.");
				addRow("Firewall log", "Windows' own Security event log - its size and retention are Windows settings (Security > System self-test shows them).");
				host.Window.Controls.Add(new Label
				{
					Left = 14,
					Top = handler.NextTop + 4,
					Width = 190,
					Height = 20,
					Text = "Keep the security history for:"
				});
				handler.MonthsBox = new ComboBox
				{
					Left = 210,
					Top = handler.NextTop,
					Width = 170,
					DropDownStyle = ComboBoxStyle.DropDownList
				};
				handler.MonthValues = new int[]
				{
					3,
					6,
					13,
					24,
					DefaultScanGapSec,
					120
				};
				int[] array = handler.MonthValues;
				foreach (int num in array)
				{
					// Labels are built from the values: 3 gives "3 months", 13 gives "13 months (a
					// year + 1)", and 24 or more uses whole years through integer division, so 120
					// gives "10 years".
					handler.MonthsBox.Items.Add((num == 13) ? "13 months (a year + 1)" : ((num >= 24) ? (num / 12 + " years") : (num + " months")));
				}
				// If the stored setting is not one of the listed values, IndexOf returns -1 and
				// index 2 (13 months) is selected.
				int index = Array.IndexOf<int>(handler.MonthValues, HistoryStore.HistoryMonths);
				handler.MonthsBox.SelectedIndex = ((index < 0) ? 2 : index);
				host.Window.Controls.Add(handler.MonthsBox);
				host.Window.Controls.Add(new Label
				{
					Left = 390,
					Top = handler.NextTop + 4,
					Width = 230,
					Height = 34,
					ForeColor = System.Drawing.Color.DimGray,
					Text = "Shorter: older entries are deleted within the hour."
				});
				// Moves NextTop past the combo box and its two-line hint.
				handler.NextTop += 40;
				// SelectedIndex was set before this handler is attached, so the initial selection
				// does not fire OnMonthsChanged and is not saved back as a change.
				handler.IsUpdating = false;
				handler.MonthsBox.SelectedIndexChanged += new EventHandler(handler.OnMonthsChanged);
				newOpenButton = new Button();
				newOpenButton.Text = "Open the data folder";
				newOpenButton.Width = 160;
				newOpenButton.Height = 28;
				openButton = newOpenButton;
				// The folder button goes to the handler, which has the data folder path in
				// LogPath.
				openButton.Click += new EventHandler(handler.OnOpenLog);
				newCloseButton = new Button();
				newCloseButton.Text = "Close";
				newCloseButton.Width = 90;
				newCloseButton.Height = 28;
				newCloseButton.DialogResult = DialogResult.Cancel;
				closeButton = newCloseButton;
				host.Window.Controls.Add(openButton);
				host.Window.Controls.Add(closeButton);
				host.Window.CancelButton = closeButton;
				frame.AddLeadingButtons(new Control[]
				{
					openButton
				});
				frame.AddTrailingButtons(new Control[]
				{
					closeButton
				});
				frame.IsBare = true;
				frame.Layout();
				host.Window.ShowDialog(this);
			}
			finally { if (host.Window != null) ((IDisposable)host.Window).Dispose(); }
		}

		/// <summary>
		/// Asks what to do with a program the traffic checker flagged; returns true when the entry
		/// was settled (trusted, limited, blocked, or the file is gone) and false when nothing was
		/// done.
		/// </summary>
		private bool PromptForFile(string path, IWin32Window owner)
		{
			TrafficEntry entry = TrafficChecker.FindEntry(path);
			// Without an entry there is nothing to show, so no dialog appears.
			if (entry == null)
			{
				return false;
			}
			// A file that no longer exists is marked checked after an information message, so it
			// is treated as settled.
			if (!File.Exists(path))
			{
				MessageDialogs.Show(owner, Path.GetFileName(path) + " is no longer there (updated or removed) - nothing to decide.\n\n" + path, "To check", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				TrafficChecker.MarkChecked(new string[] { path });
				return true;
			}
			// The signer appears in the Publisher link; an empty or null result is shown as "not
			// signed".
			string signer = TrafficMonitor.GetSigner(path);
			TaskDialogBuilder dialog = new TaskDialogBuilder();
			dialog.Owner = owner;
			dialog.Icon = ModeStatus.On;
			dialog.Title = Path.GetFileName(path) + " - to check";
			dialog.Content = "It connects to the internet and does not look like a normal installed program.";
			dialog.Footer = "If you know this program (your own tool, a program you installed): Trust it. If you don't know it: Block it, then Ask AI.";
			// Closing the dialog without choosing counts as Cancel.
			dialog.DefaultResult = DialogResult.Cancel;
			dialog.AddLink("Why", entry.Plain)
				.AddLink("File", path, true)
				.AddLink("Publisher", string.IsNullOrEmpty(signer) ? "not signed" : signer)
				.AddLink("Last alert", DateTimeConvert.ToLocal(entry.LastSeenUtc).ToString("yyyy-MM-dd HH:mm"));
			dialog.AddResultButton("Trust this program", DialogResult.Yes, true)
				.AddResultButton("LAN only", DialogResult.Retry, false)
				.AddResultButton("Block", DialogResult.Abort, false)
				.AddResultButton("Cancel", DialogResult.Cancel, false);
			DialogResult result = MessageDialogs.ShowSpec(dialog);
			if (result == DialogResult.Yes)
			{
				return TrustFile(path, owner);
			}
			// Anything other than LAN only or Block (Cancel or closing) leaves the file unchecked.
			if (result != DialogResult.Retry && result != DialogResult.Abort)
			{
				return false;
			}
			// The viewer-mode check comes after the choice, so the prompt can still be viewed when
			// changes are not allowed.
			if (BlockIfViewerMode())
			{
				return false;
			}
			// Block (Abort) passes true as the third argument and false as the fourth; LAN only
			// (Retry) passes the reverse, and both use the "always" duration.
			bool block = result == DialogResult.Abort;
			if (!SetOutboundScope(path, false, block, !block, (List<string>)null, "always"))
			{
				return false;
			}
			// The path is marked checked only after the scope change succeeded, so a failed change
			// leaves it to be decided later.
			TrafficChecker.MarkChecked(new string[] { path });
			statusLabel.Text = Path.GetFileName(path) + (block ? " blocked" : ": LAN only");
			return true;
		}

		/// <summary>
		/// Trusts the file through TrustProgramFile and marks it checked only if that succeeds,
		/// returning the same result.
		/// </summary>
		private bool TrustFile(string path, IWin32Window owner)
		{
			if (!TrustProgramFile(path, owner, (string)null))
			{
				return false;
			}
			TrafficChecker.MarkChecked(new string[] { path });
			return true;
		}
	}
}
