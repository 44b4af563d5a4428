/*
 * Builds and runs the modal dialog for mail and script alerts, and also hooks list view context
 * menus, routes login failures to the UI thread and refreshes the incidents list with its
 * web-error status line. The dialog reads current values from AlertService into controls that are
 * stored on an AlertSettingsPanel, which also supplies the event handlers; saving happens in
 * panel.SaveAlertSettings on OK. The form itself is kept in an AlertSettingsHolder so the finally
 * block can dispose it however the method exits. RefreshBlockedList ends by calling
 * UpdateWebErrorSummary, so the status line is rebuilt each time the list is.
 */
#pragma warning disable 0414
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using App.Controls;
using Firewall;

namespace WinFwView
{
	public partial class MainForm: Form
	{
		/// <summary>
		/// The dialog is built anew on each call; the status bar changes only when ShowDialog
		/// returns OK, and the form is disposed in the finally block even if building the layout
		/// throws.
		/// </summary>
		private void ShowAlertSettings()
		{
			// The regular font becomes the dialog font; the bold one is used for the event-table
			// headers and for measuring their column width.
			Font fonti = Theme.GetCachedFont(9F, FontStyle.Regular);
			Font font = Theme.GetCachedFont(9F, FontStyle.Bold);
			
			AlertSettingsHolder holder = new AlertSettingsHolder();
			Form dlg = new Form {
				Text = "Alerts - e-mail and script",
				StartPosition = FormStartPosition.CenterParent,
				FormBorderStyle = FormBorderStyle.Sizable,
				MaximizeBox = true,
				MinimizeBox = false,
				ShowInTaskbar = false,
				Font = fonti,
				ClientSize = new Size(680, 580)
			};
			// The form is stored on the holder before anything else can throw, so the finally
			// block always has it to dispose.
			holder.OwnerForm = dlg;
			try {
				AlertSettingsPanel panel = new AlertSettingsPanel();
				panel.Host = holder;
				panel.MainWindow = this;
				
				Func<string, Label> fwLabel = CreateWrappedLabel;
				Func<string, Label> fieldLabel = CreateLeftLabel;
				Func<string, TextBox> fwEdit = CreateTextBox;
				Func<FlowLayoutPanel> hp = CreateFlowPanel2;
				
				dlg.BackColor = Color.White;
				dlg.ForeColor = DialogFrame.TextColor;
				
				OptionCard stripe = DialogFrame.CreateHeader("mail", dlg.Text, "E-mail and script alerts for security events - sent by the protection service.");
				ActionBar buttons = DialogFrame.CreateBar();
				
				// Row 0 holds the intro text, row 1 the tab strip at a fixed scaled 38 px, row 2
				// the tab control taking all leftover height, and row 3 the bottom hint.
				var lay0 = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(17, 12, 17, 6), BackColor = Color.White };
				panel.MainLayout = lay0;
				lay0.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
				lay0.RowStyles.Add(new RowStyle(SizeType.AutoSize));
				lay0.RowStyles.Add(new RowStyle(SizeType.Absolute, (float)Theme.ScaleToPixels(38f)));
				lay0.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
				lay0.RowStyles.Add(new RowStyle(SizeType.AutoSize));
				dlg.Controls.Add(lay0);
				Label info = fwLabel.Invoke("Quametix sends these alerts from the protection service - also when nobody is logged on. The first alert goes out at once; further ones are collected into one mail.");
				info.Margin = new Padding(3, 0, 3, 8);
				lay0.Controls.Add(info, 0, 0);
				
				TabControl tabs = new TabControl { Dock = DockStyle.Fill, Margin = new Padding(3, 0, 3, 0) };
				lay0.Controls.Add(tabs, 0, 2);
				TabPage mailPage = new TabPage("E-mail (SMTP)") {
					Padding = new Padding(10, 8, 10, 8),
					AutoScroll = true,
					UseVisualStyleBackColor = true
				};
				TabPage eventsPage = new TabPage("Events") {
					Padding = new Padding(10, 8, 10, 8),
					UseVisualStyleBackColor = true
				};
				tabs.TabPages.Add(mailPage);
				tabs.TabPages.Add(eventsPage);
				// The styled strip goes in row 1, above the TabControl in row 2, and is docked to
				// fill that fixed-height row.
				TabStrip strip = DialogFrame.CreateTabStyler(tabs);
				strip.Dock = DockStyle.Fill;
				strip.Margin = new Padding(3, 0, 3, 6);
				lay0.Controls.Add(strip, 0, 1);
				
				var mailGrid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2 };
				panel.RowsLayout = mailGrid;
				mailGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
				mailGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
				mailPage.Controls.Add(mailGrid);
				// RowsLayout and RowIndex are set before any row is added, because every row below
				// goes through panel.AddRow, which is given no grid or index.
				panel.RowIndex = 0;
				
				Action<Control, Control> row = panel.AddRow;
				panel.SmtpHostBox = fwEdit.Invoke(AlertService.Host);
				row.Invoke(fieldLabel.Invoke("Server:"), panel.SmtpHostBox);
				
				// The port box width comes from DefaultScanGapSec, the same value that sets the
				// floor for the event columns further down.
				panel.SmtpPortBox = new TextBox { Text = AlertService.Port.ToString(), Width = DefaultScanGapSec, Margin = new Padding(3, 4, 14, 4) };
				panel.TlsCheckBox = new CheckBox { Text = "Encrypted (STARTTLS)", AutoSize = true, Checked = AlertService.Tls, Margin = new Padding(3, 6, 3, 3) };
				FlowLayoutPanel pp = hp.Invoke();
				pp.Controls.Add(panel.SmtpPortBox);
				pp.Controls.Add(panel.TlsCheckBox);
				row.Invoke(fieldLabel.Invoke("Port:"), pp);
				
				panel.SmtpUserBox = fwEdit.Invoke(AlertService.User);
				row.Invoke(fieldLabel.Invoke("User:"), panel.SmtpUserBox);
				ToolTips.SetToolTip(panel.SmtpUserBox, "Leave User and Password EMPTY for a mail server / relay without login (e.g. your own Exchange or hMailServer on the LAN).");
				// The box starts empty whatever is stored; when a password exists, only the
				// tooltip and the cue banner set on HandleCreated show it, since a cue banner
				// needs the window handle to exist.
				panel.SmtpPassBox = fwEdit.Invoke("");
				panel.SmtpPassBox.UseSystemPasswordChar = true;
				row.Invoke(fieldLabel.Invoke("Password:"), panel.SmtpPassBox);
				if (AlertService.Password.Length > 0) {
					ToolTips.SetToolTip(panel.SmtpPassBox, "A password is stored (encrypted). Leave empty to keep it, type a new one to replace it.");
					panel.SmtpPassBox.HandleCreated += panel.ShowSavedCueBanner;
				}
				Label help = fwLabel.Invoke("Leave User and Password empty for a mail server / relay without login (e.g. your own Exchange or hMailServer on the LAN).");
				help.ForeColor = Color.DimGray;
				help.Margin = new Padding(3, 0, 3, 6);
				// An empty label fills the caption column so the help text lines up under the
				// input boxes.
				row.Invoke(new Label { AutoSize = true, Margin = Padding.Empty }, help);
				
				panel.FromBox = fwEdit.Invoke(AlertService.From);
				row.Invoke(fieldLabel.Invoke("From:"), panel.FromBox);
				panel.ToBox = fwEdit.Invoke(AlertService.To);
				row.Invoke(fieldLabel.Invoke("To:"), panel.ToBox);
				ToolTips.SetToolTip(panel.ToBox, "One or more addresses, separated by ; or ,");
				
				FlowLayoutPanel wp = hp.Invoke();
				wp.Margin = new Padding(0, 10, 0, 0);
				// Minimum and Maximum are assigned before Value in this initializer; a stored
				// BatchMinutes outside 1 to 240 makes the Value assignment throw, and the dialog
				// is then never shown.
				panel.BatchMinutesBox = new NumericUpDown {
					Width = 56,
					Minimum = 1,
					Maximum = 240,
					Value = AlertService.BatchMinutes,
					Margin = new Padding(3, 3, 3, 3)
				};
				wp.Controls.Add(new Label { Text = "Collect further alerts for", AutoSize = true, Margin = new Padding(3, 6, 3, 3) });
				wp.Controls.Add(panel.BatchMinutesBox);
				wp.Controls.Add(new Label { Text = "minutes into one mail", AutoSize = true, Margin = new Padding(3, 6, 3, 3) });
				// A null first control gives a row with no caption.
				row.Invoke(null, wp);
				
				Button test = new Button { Text = "Send test mail", AutoSize = true, MinimumSize = new Size(130, 28), Anchor = AnchorStyles.Left, Margin = new Padding(3, 12, 3, 3) };
				row.Invoke(null, test);
				panel.TestStatusLabel = fwLabel.Invoke("");
				panel.TestStatusLabel.ForeColor = Color.DimGray;
				row.Invoke(null, panel.TestStatusLabel);
				test.Click += panel.SendTestMail;
				
				// The Events page has three rows: a fixed column header, the scrolling rule rows
				// that take the rest, and the advanced script area.
				TableLayoutPanel rules = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
				rules.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
				rules.RowStyles.Add(new RowStyle(SizeType.AutoSize));
				rules.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
				rules.RowStyles.Add(new RowStyle(SizeType.AutoSize));
				eventsPage.Controls.Add(rules);
				
				// Mail and script columns share one width: the wider of the bold "Script" and
				// "Mail" texts plus 24 px, but never less than DefaultScanGapSec; if "Script"
				// measures 40 px, the candidate is 64.
				panel.ColumnWidth = Math.Max(DefaultScanGapSec, Math.Max(TextRenderer.MeasureText("Script", font).Width, TextRenderer.MeasureText("Mail", font).Width) + 24);
				Func<TableLayoutPanel> makeGrid = panel.CreateGridLayout;
				TableLayoutPanel head = makeGrid.Invoke();
				panel.ColumnsLayout = head;
				head.Dock = DockStyle.Fill;
				head.BackColor = Color.FromArgb(234, 239, 246);
				head.RowStyles.Add(new RowStyle(SizeType.AutoSize));
				head.Controls.Add(new Label { Text = "Quametix event", Font = font, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(6, 5, 3, 5) }, 0, 0);
				head.Controls.Add(new Label { Text = "Mail", Font = font, AutoSize = true, Anchor = AnchorStyles.None, Margin = new Padding(0, 5, 0, 5) }, 1, 0);
				panel.ScriptLabel = new Label { Text = "Script", Font = font, AutoSize = true, Anchor = AnchorStyles.None, Margin = new Padding(0, 5, 0, 5) };
				head.Controls.Add(panel.ScriptLabel, 2, 0);
				rules.Controls.Add(head, 0, 0);
				
				// Only the body grid sits in this scrolling panel, so the header row in rules row
				// 0 stays visible while the alerts scroll.
				var rowsPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Margin = Padding.Empty };
				panel.ScrollPanel = rowsPanel;
				rules.Controls.Add(rowsPanel, 0, 1);
				var grid = makeGrid.Invoke();
				panel.HeaderLayout = grid;
				grid.Dock = DockStyle.Top;
				grid.BackColor = Color.White;
				panel.StripeColor = Color.FromArgb(245, 247, 250);
				grid.CellPaint += panel.PaintStripe;
				
				panel.MailCheckBoxes = new List<CheckBox>();
				panel.ScriptCheckBoxes = new List<CheckBox>();
				int rowIx = 0;
				// Layout is suspended while one row per alert is added. Both check box lists
				// follow AlertService.Alerts order, so the third alert is grid row 2 and index 2
				// in each list, and each box also carries the alert name in Tag.
				grid.SuspendLayout();
				foreach (AlertService.AlertDefinition ev in AlertService.Alerts) {
					grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
					Label lab = new Label { Text = ev.Description, AutoSize = true, Anchor = (AnchorStyles.Left | AnchorStyles.Right), Margin = new Padding(6, 6, 3, 6), BackColor = Color.Transparent };
					CheckBox cm = new CheckBox { AutoSize = true, Anchor = AnchorStyles.None, Checked = AlertService.IsAlertEnabled(ev.Name), Tag = ev.Name, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 4) };
					CheckBox cs = new CheckBox { AutoSize = true, Anchor = AnchorStyles.None, Checked = AlertService.IsScriptEnabled(ev.Name), Tag = ev.Name, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 4) };
					ToolTips.SetToolTip(cm, "E-mail: " + ev.Description);
					ToolTips.SetToolTip(cs, "Run the script: " + ev.Description);
					grid.Controls.Add(lab, 0, rowIx);
					grid.Controls.Add(cm, 1, rowIx);
					grid.Controls.Add(cs, 2, rowIx);
					panel.MailCheckBoxes.Add(cm);
					panel.ScriptCheckBoxes.Add(cs);
					rowIx++;
				}
				// RowCount equals the number of alerts; with none the grid stays empty.
				grid.RowCount = rowIx;
				grid.ResumeLayout();
				rowsPanel.Controls.Add(grid);
				// OnChanged is assigned before the size handlers are attached, so it is already
				// set when the first resize of the scroll panel fires.
				panel.OnChanged = panel.UpdateRowPadding;
				rowsPanel.ClientSizeChanged += panel.HandleChanged;
				rowsPanel.Resize += panel.HandleEdited;
				
				var advGrid = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, Margin = new Padding(0, 8, 0, 0) };
				advGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
				advGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
				for (int ri = 0; ri < 3; ri++) advGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
				LinkLabel adv = new LinkLabel { Text = "Advanced: also run a script...", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 4, 3, 4) };
				panel.ShowScriptLink = adv;
				advGrid.Controls.Add(adv, 0, 0);
				advGrid.SetColumnSpan(adv, 2);
				panel.NoteLabel = fieldLabel.Invoke("Script / program:");
				panel.ScriptBox = fwEdit.Invoke(AlertService.Script);
				advGrid.Controls.Add(panel.NoteLabel, 0, 1);
				advGrid.Controls.Add(panel.ScriptBox, 1, 1);
				panel.ScriptHintLabel = fwLabel.Invoke("e.g.  powershell -ExecutionPolicy Bypass -File C:\\scripts\\alert.ps1 %event% %ip% %user%\nPlaceholders: %event% %title% %ip% %user% %country% %owner% %rule% %port% %detail% %computer% %time%");
				panel.ScriptHintLabel.ForeColor = Color.DimGray;
				panel.ScriptHintLabel.Margin = new Padding(3, 0, 3, 2);
				advGrid.Controls.Add(panel.ScriptHintLabel, 1, 2);
				rules.Controls.Add(advGrid, 0, 2);
				
				// The script check boxes are updated once now, then again on every edit of the
				// script box, so their state matches the loaded script text from the start.
				panel.OnDismiss = panel.UpdateScriptCheckBoxes;
				panel.ScriptBox.TextChanged += panel.HandleDismiss;
				panel.OnDismiss.Invoke();
				panel.ScriptModeAction = panel.SetScriptVisible;
				adv.LinkClicked += panel.ShowScriptEditor;
				// The script column and editor start visible when a script is stored or any alert
				// passes IsSupportedEntry; otherwise the link has to be clicked to show them.
				panel.ScriptModeAction.Invoke(AlertService.Script.Length > 0 || AlertService.Alerts.Any(e => IsSupportedEntry(e)));
				
				// Only the hint goes into this row; OK and Cancel are placed in the action bar.
				TableLayoutPanel bottom = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 8, 0, 0) };
				bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
				bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
				bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
				bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
				Label hint2 = fwLabel.Invoke("Alerts for individual firewall rules (mail and/or that rule's own script):\nRule editor > Actions > \"When this rule is hit\".");
				hint2.ForeColor = Color.FromArgb(0, 90, 160);
				hint2.Margin = new Padding(3, 0, 12, 0);
				Button ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new Size(85, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Margin = new Padding(3, 3, 3, 0) };
				// Cancel closes the dialog through its DialogResult; OK has none, so the dialog
				// returns OK only if the click handler sets the result.
				Button cancel = new Button { Text = "Cancel", AutoSize = true, MinimumSize = new Size(85, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Margin = new Padding(6, 3, 3, 0), DialogResult = DialogResult.Cancel };
				bottom.Controls.Add(hint2, 0, 0);
				lay0.Controls.Add(bottom, 0, 3);
				
				dlg.AcceptButton = ok;
				dlg.CancelButton = cancel;
				ok.AutoSize = false;
				cancel.AutoSize = false;
				DialogFrame.StyleButton(ok, Phase.Starting);
				buttons.AddRight(cancel);
				buttons.AddRight(ok);
				// lay0 was added first and fills; controls added later are docked ahead of it, so
				// the header and action bar take their space before lay0 gets the rest.
				dlg.Controls.Add(stripe);
				dlg.Controls.Add(buttons);
				DialogFrame.ApplyTheme(lay0);
				DialogFrame.ApplyTheme(buttons);
				
				Rectangle workArea = DialogFrame.GetWorkArea(dlg);
				// extraW and extraH are the window frame and caption sizes, and chromeH is the
				// height of the header and the action bar around the content.
				int extraW = dlg.Width - dlg.ClientSize.Width;
				int extraH = dlg.Height - dlg.ClientSize.Height;
				int chromeH = stripe.GetPreferredHeight(680) + buttons.Height;
				stripe.Height = stripe.GetPreferredHeight(680);
				// With chromeH 100, extraH 39 and a work area 700 high, the minimum height is
				// min(539, 700) = 539 and the client height is min(660, 661) = 660, so the whole
				// window fits the screen.
				dlg.MinimumSize = new Size(Math.Min(560 + extraW, workArea.Width), Math.Min(400 + chromeH + extraH, workArea.Height));
				dlg.ClientSize = new Size(Math.Min(680, workArea.Width - extraW), Math.Min(560 + chromeH, workArea.Height - extraH));
				dlg.Shown += panel.HandleCheckChanged;
				ok.Click += panel.SaveAlertSettings;
				// On Cancel or close the method returns here, and the finally block still disposes
				// the form.
				if (dlg.ShowDialog(this) != DialogResult.OK) return;
				// MailConfigured is read after the save, so the text shows the new recipients or
				// says that mail alerts are off.
				this.statusLabel.Text = "alert settings saved (checked on disk)" + (AlertService.MailConfigured ? " - mail to " + AlertService.To : " - no mail server set, mail alerts are off");
			} finally {
				if (holder.OwnerForm != null) ((IDisposable)holder.OwnerForm).Dispose();
			}
		}
		/// <summary>
		/// The walk covers the whole control tree recursively. A menu is hooked only when
		/// OpenMenus.Add returns true, so a menu shared by several lists, or met again on a later
		/// call, gets a single Opening handler tied to the first list found.
		/// </summary>
		private void HookListViewContextMenus(Control container)
		{
			foreach (Control child in container.Controls) {
				var lv = child as ListView;
				if (lv != null && lv.ContextMenuStrip != null && this.OpenMenus.Add(lv.ContextMenuStrip)) {
					var hook = new ContextMenuHookState();
					hook.Menu = lv.ContextMenuStrip;
					hook.SourceList = lv;
					hook.Menu.Opening += hook.UpdateMenuItems;
				}
				if (child.HasChildren) HookListViewContextMenus(child);
			}
		}
		
		/// <summary>
		/// Returns the text between the first "(" and the last ")": "12:00 (3 min)" gives "3 min"
		/// and "()" gives "". Null becomes "", and text without a proper pair, such as "a)b(",
		/// comes back unchanged.
		/// </summary>
		private static string ExtractParenthesized(string time)
		{
			string d = time ?? "";
			int open = d.IndexOf('(');
			int close = d.LastIndexOf(')');
			return (open >= 0 && close > open) ? d.Substring(open + 1, close - open - 1) : d;
		}
		
		/// <summary>
		/// CreateIcon is tried first; if it returns true, or the window handle does not exist yet,
		/// the failure is not written. Otherwise Write runs later on the UI thread, and any
		/// exception, such as one from BeginInvoke on a closing form, is dropped.
		/// </summary>
		private void OnLoginFailure(LoginFailure f)
		{
			LoginFailureRowWriter writer = new LoginFailureRowWriter();
			writer.Failure = f;
			writer.Owner = this;
			try {
				Action d = writer.ProcessFailure;
				if (this.CreateIcon(d) || !this.IsHandleCreated) return;
				Action add = writer.Write;
				this.BeginInvoke(add);
			} catch {}
		}

		/// <summary>
		/// Updates are batched between BeginUpdate and EndUpdate; items that pass
		/// MatchesProfileFilter are added newest first by GetItemTimestamp, then columns are
		/// resized and the status summary is rebuilt.
		/// </summary>
		private void RefreshBlockedList()
		{
			IncidentsList.BeginUpdate();
			IncidentsList.Items.Clear();
			foreach (var data in this.ItemsByKey.Values.Where(z => this.MatchesProfileFilter(z)).OrderByDescending(z => GetItemTimestamp(z)))
				IncidentsList.Items.Add(data);
			IncidentsList.EndUpdate();
			this.AutoSizeColumns(IncidentsList, false);
			this.UpdateWebErrorSummary();
		}

		private void UpdateWebErrorSummary()
		{
			// With three items of counts 5, 2 and 1, one of them banned, and a rule of 10 errors
			// in 5 min with signatures on, the text reads "Web errors: 8 from 3 addresses ·
			// banned: 1 · rule: 10 errors in 5 min, attack patterns at once".
			var webErrIps = this.ItemsByKey.Values.Where(x => this.IsInProfileFilter(x)).ToList();
			int webErrTotal = webErrIps.Sum(x => GetItemCount(x));
			this.SetStatusText("Web", "Web errors: " + webErrTotal + " from " + webErrIps.Count + " addresses · banned: " + webErrIps.Count(x => IsBanItem(x)) + " · rule: " + ProtectionSettings.WebFailures + " errors in " + ProtectionSettings.WebWindowMin + " min" + (ProtectionSettings.WebSignatures ? ", attack patterns at once" : ""));
		}

	}

}
