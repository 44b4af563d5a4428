/*
 * Provides the incident screens of the main window. One part is a modal dialog that configures
 * forwarding to a REST endpoint, a database and e-mail. Another reloads stored incidents, raises
 * notifications for unseen ones, writes a summary hint and fills a filtered list. Small prompts
 * create a manual incident and build a close reason. The forwarding dialog only lays out controls
 * and stores references to them on a ForwardingFormState object, whose handlers do the saving and
 * testing. RefreshIncidentList keeps KnownIncidentIds and IsAllowAll between calls to decide which
 * incidents count as new.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;
using Firewall;
using WebFilter;

namespace WinFwView
{
	public partial class MainForm : Form
	{
		
		/// <summary>
		/// Groups are stacked top to bottom with a running y offset, and each step adds the group
		/// height plus an 8 pixel gap (130+8, 150+8, 78+8). Current values are read from
		/// IncidentForwarder when the controls are created.
		/// </summary>
		void ShowForwardingDialog()
		{
			var dlg = new Form { Text = "Incident forwarding - central register", ClientSize = new Size(640, 560), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
			try {
				var forwarding = new ForwardingFormState();
				// The state object keeps a reference to this form so its handlers can reach the
				// main window.
				forwarding.Form = this;
				var skin = DialogFrame.Create(dlg, "send", dlg.Text, "Sends every new or changed incident to your central register.");
				int y = DefaultScanPorts;
				// 54 is the 48 pixel label height plus a 6 pixel gap.
				dlg.Controls.Add(new Label { Left = 12, Top = y, Width = 616, Height = 48, Text = "Every new or changed incident on this computer is also sent to your central register - a REST API (SIEM, ServiceNow, Jira, TOPdesk, Sentinel, your own endpoint), a database and / or by e-mail. If a target is unreachable, the incident waits in a queue and is sent later." }); y += 54;
				// Without the feature, only a red notice is added, and the rest of the dialog is
				// still built.
				if (!LicenseManager.HasFeature("server")) {
					dlg.Controls.Add(new Label { Left = 12, Top = y, Width = 616, Height = 20, ForeColor = Color.FromArgb(190, 0, 0), Text = "Incident forwarding is part of the Quametix Pro plan - Help > License."}); y += 24;
				}
				
				var ri = new GroupBox { Left = 12, Top = y, Width = 616, Height = 130, Text = "REST API (HTTPS POST, JSON)" }; dlg.Controls.Add(ri);
				ri.Controls.Add(new Label { Left = DefaultScanPorts, Top = 26, Width = 90, Text = "Address:" });
				forwarding.webUrlBox = new TextBox { Left = 104, Top = 22, Width = 500, Text = IncidentForwarder.WebUrl }; ri.Controls.Add(forwarding.webUrlBox);
				ri.Controls.Add(new Label { Left = DefaultScanPorts, Top = 56, Width = 90, Text = "Header:" });
				forwarding.webHeaderBox = new TextBox { Left = 104, Top = 52, Width = 150, Text = IncidentForwarder.WebHeader }; ri.Controls.Add(forwarding.webHeaderBox);
				ri.Controls.Add(new Label { Left = 262, Top = 56, Width = 50, Text = "Value:" });
				// The secret box is never filled with the stored value. The tooltip tells the user
				// whether one is stored and that an empty box keeps it.
				forwarding.webSecretBox = new TextBox { Left = 314, Top = 52, Width = 290, UseSystemPasswordChar = true }; ri.Controls.Add(forwarding.webSecretBox);
				ToolTips.SetToolTip(forwarding.webSecretBox, IncidentForwarder.WebSecret.Length > 0 ? "A value is stored (encrypted). Leave empty to keep it, type a new one to replace it." : "e.g. Bearer <token>, or the API key - stored encrypted");
				ri.Controls.Add(new Label { Left = 104, Top = 80, Width = 500, Height = 20, ForeColor = Color.DimGray, Text = "e.g.  Authorization: Bearer abc...   or   X-API-Key: abc...   (leave the value empty for none)" });
				var test = new Button { Text = "Send a test", Left = 104, Top = 98, Width = 110, Height = 26 }; ri.Controls.Add(test);
				y += 138;
				
				var db = new GroupBox { Left = 12, Top = y, Width = 616, Height = 150, Text = "Database" }; dlg.Controls.Add(db);
				forwarding.dbKindBox = new ComboBox { Left = 104, Top = 22, Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
				forwarding.dbKindBox.Items.AddRange(new object[] { "none", "SQL Server", "ODBC (MySQL, PostgreSQL, Oracle ...)" });
				// Maps the stored kind to the item order above: "sqlserver" gives 1, "odbc" gives
				// 2, and anything else, including an empty string, gives 0 ("none").
				forwarding.dbKindBox.SelectedIndex = IncidentForwarder.DbKind == "sqlserver" ? 1 : (IncidentForwarder.DbKind == "odbc" ? 2 : 0);
				db.Controls.Add(new Label { Left = DefaultScanPorts, Top = 26, Width = 90, Text = "Type:" });
				db.Controls.Add(forwarding.dbKindBox);
				db.Controls.Add(new Label { Left = DefaultScanPorts, Top = 56, Width = 90, Text = "Connection:" });
				forwarding.dbConnectionBox = new TextBox { Left = 104, Top = 52, Width = 500, UseSystemPasswordChar = true }; db.Controls.Add(forwarding.dbConnectionBox);
				ToolTips.SetToolTip(forwarding.dbConnectionBox, IncidentForwarder.DbConnection.Length > 0 ? "A connection string is stored (encrypted). Leave empty to keep it." : "The connection string - stored encrypted");
				forwarding.dbHintLabel = new Label { Left = 104, Top = 78, Width = 500, Height = 36, ForeColor = Color.DimGray };
				db.Controls.Add(forwarding.dbHintLabel);
				// The hint updater is stored, hooked to selection changes and then called once, so
				// the hint already matches the initial selection before the user changes anything.
				forwarding.refreshAction = forwarding.UpdateDbHint;
				forwarding.dbKindBox.SelectedIndexChanged += forwarding.OnRefreshSettingsClick;
				forwarding.refreshAction();
				var save = new Button { Text = "Test + create tables", Left = 104, Top = 116, Width = 150, Height = 26 }; db.Controls.Add(save);
				ToolTips.SetToolTip(save, "Test the connection and create the incident tables");
				db.Controls.Add(new Label { Left = 262, Top = 121, Width = 340, Height = 20, ForeColor = Color.DimGray, Text = "tables: quametix_incidents, quametix_incident_timeline" });
				y += 158;
				
				var em = new GroupBox { Left = 12, Top = y, Width = 616, Height = 78, Text = "E-mail (the incident in short + its report attached)" }; dlg.Controls.Add(em);
				em.Controls.Add(new Label { Left = DefaultScanPorts, Top = 26, Width = 90, Text = "To:" });
				forwarding.mailToBox = new TextBox { Left = 104, Top = 22, Width = 380, Text = IncidentForwarder.MailTo }; em.Controls.Add(forwarding.mailToBox);
				var sendMail = new Button { Text = "Send a test", Left = 494, Top = 20, Width = 110, Height = 26 }; em.Controls.Add(sendMail);
				em.Controls.Add(new Label { Left = 104, Top = 50, Width = 500, Height = 20, ForeColor = Color.DimGray, Text = "e.g. compliance@yourcompany.com; several with ; - uses the mail server from Security > Alerts & reporting > Alerts" });
				y += 86;
				
				// The text is built from the queue state. For example, 3 waiting, no last attempt
				// and error "timeout" give "Queue: 3 waiting" followed by "Last error: timeout" on
				// a second line. UseMnemonic is off so an '&' in the error shows as written.
				forwarding.testResultLabel = new Label { Left = 12, Top = y, Width = 616, Height = 40, UseMnemonic = false, Text = "Queue: " + IncidentForwarder.Waiting + " waiting" + (IncidentForwarder.LastAttempt.Length > 0 ? "  -  last sent " + IncidentForwarder.LastAttempt : "") + (IncidentForwarder.LastError.Length > 0 ? "\nLast error: " + IncidentForwarder.LastError : "") }; dlg.Controls.Add(forwarding.testResultLabel);
				
				// These buttons get fixed positions here, and DialogFrame then places them in its
				// leading and trailing button areas.
				var flush = new Button { Text = "Send all incidents now", Left = 12, Top = 520, Width = 170, Height = 28 };
				var apply = new Button { Text = "Save", Left = 446, Top = 520, Width = 85, Height = 28 };
				var close = new Button { Text = "Close", Left = 543, Top = 520, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
				dlg.Controls.AddRange(new Control[] { flush, apply, close });
				// Esc triggers Close, and its Cancel DialogResult ends ShowDialog.
				dlg.CancelButton = close;
				DialogFrame.StyleButton(apply, Phase.Primary);
				var vn = skin.AddLeadingButtons(new Control[] { flush });
				vn.AddTrailingButtons(new Control[] { close, apply });
				skin.IsBare = true;
				skin.Layout();
				
				// The delegates and click handlers are attached before ShowDialog, which blocks
				// until the dialog closes.
				forwarding.saveAction = forwarding.SaveIntegrationSettings;
				forwarding.showTestResult = forwarding.ShowTestResult;
				apply.Click += forwarding.OnSaveClick;
				test.Click += forwarding.OnTestRestApiClick;
				sendMail.Click += forwarding.OnTestEmailClick;
				save.Click += forwarding.OnTestDatabaseClick;
				flush.Click += forwarding.OnForwardAllClick;
				dlg.ShowDialog(this);
			} finally { if (dlg != null) dlg.Dispose(); }
		}
		
		void RefreshIncidentList()
		{
			// Returns before any loading when the list control does not exist yet.
			if (IncidentList == null) return;
			var v = IncidentStore.LoadAll();
			// ToList fixes the set of unseen incidents before any of their ids are added to
			// KnownIncidentIds.
			foreach (var ev in v.Where(y => !KnownIncidentIds.Contains(y.Id)).ToList()) {
				KnownIncidentIds.Add(ev.Id);
				// Notifications are raised only while IsAllowAll is true. It is set after this
				// loop, so a pass that runs while it is still false only records the ids.
				if (IsAllowAll) NotifyIncident(ev);
			}
			IsAllowAll = true;
			// Any exception from CopyReport is swallowed so the refresh continues.
			try { CopyReport(v); } catch {}
			// All counts are taken over every loaded incident, not over the filtered rows.
			int n = v.Count(IsOpen), major = v.Count(IsOpenMajor), overdue = v.Count(IsOverdue), auto = v.Count(IsAutoClosed), review = v.Count(NeedsReview);
			// Among incidents with a next due item, the one detected earliest is described. The
			// result is null when there is none, and then the "Next:" line is omitted.
			var next = v.Where(HasNextDue2).OrderBy<Incident, DateTime>(DetectedAt).Select<Incident, string>(DescribeNextDue).FirstOrDefault();
			// Example: 10 incidents, 3 open, 1 needing review, 0 major and no other flags give "10
			// incidents, 3 open (1 need review), 0 major". The forwarding, next-due and auto-close
			// parts are added only when they apply.
			ReportsHint.Text = (LicenseManager.HasFeature("server") ? "" : "The incident log is part of the Pro plan - incidents are not recorded automatically. ") + v.Count + " incidents, " + n + " open" + (review > 0 ? " (" + review + " need review)" : "") + ", " + major + " major" + (auto > 0 ? ", " + auto + " closed automatically" : "") + (overdue > 0 ? " - " + overdue + " REPORT(S) OVERDUE" : "") + (IncidentForwarder.Configured ? "  -  forwarded to the central register" + (IncidentForwarder.Waiting > 0 ? " (" + IncidentForwarder.Waiting + " waiting" + (IncidentForwarder.LastError.Length > 0 ? ": " + IncidentForwarder.LastError : "") + ")" : "") : "") + (next != null ? "\nNext: " + next : "") + "\nQuametix records attacks, firewall tampering, a stopped protection service and stopped security logging by itself" + (IncidentStore.AutoCloseOn ? " and closes them once resolved and quiet for 24 h (not major ones, tampering or ones you worked on)" : "") + "; add others with New incident.";
			ReportsHint.ForeColor = overdue > 0 ? Color.FromArgb(190, 0, 0) : Color.FromArgb(40, 40, 40);
			
			// The summary and notifications are updated even when the list panel is hidden. Only
			// the rows wait until it is visible.
			if (!ListPanel.Visible) return;
			string filter = filterBox.Text.Trim();
			// An empty filter yields no words, and All over an empty array is true, so every
			// incident is shown.
			string[] words = filter.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			IncidentList.BeginUpdate();
			IncidentList.Items.Clear();
			foreach (var inc in v) {
				var match = new FilterContext2();
				// The order of this array is the column order. The same strings are both displayed
				// and searched. The major column reads "MAJOR", "MAJOR (suggested)" when not yet
				// decided, or "no".
				var fields = new[] { inc.Id, DateTimeConvert.ToLocal(inc.Detected).ToString("yyyy-MM-dd HH:mm"), inc.Title, inc.Category, inc.StatusText, inc.IsMajor ? "MAJOR" + (inc.MajorDecided ? "" : " (suggested)") : "no", inc.NextDue };
				match.Pattern = string.Join(" ", fields);
				// An incident is kept only when Contains3 holds for every word against the joined
				// row text.
				if (!words.All(match.Contains3)) continue;
				var row = new ListViewItem(fields);
				// The Tag keeps the incident id so a selected row can be traced back to its
				// incident.
				row.Tag = inc.Id;
				// Overdue takes precedence, so an overdue incident is red and bold even if it is
				// closed or needs review.
				if (inc.Overdue) { row.ForeColor = Color.FromArgb(190, 0, 0); row.Font = new Font(IncidentList.Font, FontStyle.Bold); }
				else if (inc.Status == "closed") row.ForeColor = Color.Gray;
				else if (inc.NeedsReview) row.ForeColor = Color.FromArgb(170, 90, 0);
				if (inc.AutoClosed) row.ToolTipText = "Closed automatically: " + inc.AutoCloseReason;
				IncidentList.Items.Add(row);
			}
			IncidentList.EndUpdate();
			AutoSizeColumns(IncidentList, false);
			SetStatusText("Incidents", "Incidents: " + v.Count + " (" + n + " open" + (auto > 0 ? ", " + auto + " closed automatically" : "") + ")");
		}
		
		void AddManualIncident()
		{
			// Viewer mode stops here, before any prompt appears.
			if (BlockIfViewerMode()) return;
			string title = ShowInputBox("New incident", "What happened? (a short title, e.g. 'Mail server unreachable', 'Phishing - user entered password')", "");
			// Cancel returns null and blank input returns an empty string, and both abort without
			// creating an incident.
			if (string.IsNullOrEmpty(title)) return;
			var inc = IncidentStore.OpenIncident("manual", "Other", title, "entered on " + Environment.MachineName, Environment.UserName, null);
			// The tree is switched to the incidents view and refreshed so the new row appears
			// before its detail dialog opens.
			SelectTreeNode("incidents");
			RefreshIncidentList();
			ShowIncidentDialog(inc);
		}
		
		/// <summary>
		/// Returns the trimmed text on OK and null on Cancel. The dialog is disposed either way.
		/// </summary>
		string ShowInputBox(string title, string question, string value) {
			var dlg = new Form { Text = title, ClientSize = new Size(520, 130), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
			try {
				var skin = DialogFrame.Create(dlg, "doc", title, "Records an incident on this computer - the details follow in the next window.");
				dlg.Controls.Add(new Label { Left = 12, Top = DefaultScanPorts, Width = 496, Height = 34, Text = question });
				var text = new TextBox { Left = 12, Top = 48, Width = 496, Text = value }; dlg.Controls.Add(text);
				var ok = new Button { Text = "OK", Left = 336, Top = 90, Width = 82, Height = 28, DialogResult = DialogResult.OK };
				var cancel = new Button { Text = "Cancel", Left = 426, Top = 90, Width = 82, Height = 28, DialogResult = DialogResult.Cancel };
				dlg.Controls.AddRange(new Control[] { ok, cancel });
				// Enter confirms through the OK button, and Esc cancels.
				dlg.AcceptButton = ok;
				dlg.CancelButton = cancel;
				skin.AddTrailingButtons(new Control[] { cancel, ok });
				skin.IsBare = true;
				skin.Layout();
				return dlg.ShowDialog(this) == DialogResult.OK ? text.Text.Trim() : null;
			} finally { if (dlg != null) dlg.Dispose(); }
		}
		/// <summary>
		/// Returns a single-line close reason, or null if the dialog is not confirmed with OK.
		/// </summary>
		string CloseIncidents(IList<Incident> v)
		{
			ComboBox kind;
			TextBox notes;
			using (var dlg = CreateCloseDialog(v, out kind, out notes)) {
				if (dlg.ShowDialog(this) != DialogResult.OK) return null;
				// If the last item is selected, the reason is the notes alone. Otherwise it is the
				// item text plus " - notes" when notes are present, for example "Resolved" and
				// "patched" give "Resolved - patched". This depends on the combo having as many
				// items as CategoryNames.
				var txt = kind.SelectedIndex == CategoryNames.Length - 1 ? notes.Text.Trim() : ((string)kind.SelectedItem) + (notes.Text.Trim().Length > 0 ? " - " + notes.Text.Trim() : "");
				// Line breaks become spaces, so a "\r\n" pair becomes two spaces and the reason
				// stays on one line.
				return txt.Replace("\r", " ").Replace("\n", " ");
			}
		}
	}
}
