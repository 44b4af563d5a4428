/*
 * Holds the incident forwarding dialog's controls and actions. Save checks viewer mode and then
 * calls saveAction to write the boxes to the IncidentForwarder settings. Each test handler first
 * checks its own input and then goes through RunTest, which saves, shows "testing..." and runs the
 * test on a background thread. A test returns null for success or an error text, and
 * showTestResult shows the outcome in the dialog by way of BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using App;
using Firewall;

namespace WinFwView
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// The forwarding dialog's boxes: Save writes them to the settings, the test buttons save
		/// first and then try the target on a worker thread.
		/// </summary>
		private sealed class ForwardingFormState
		{
			public MainForm Form;
			public TextBox webUrlBox, webHeaderBox, webSecretBox;
			public ComboBox dbKindBox;
			public TextBox dbConnectionBox;
			public Label dbHintLabel;
			public TextBox mailToBox;
			public Label testResultLabel;
			public Action refreshAction;
			public Action saveAction;
			public Action<string> showTestResult;

			public void UpdateDbHint()
			{
				// Index 1 is SQL Server and index 2 is an ODBC connection; any other index shows
				// that no database is used.
				dbHintLabel.Text = dbKindBox.SelectedIndex == 1 ? "e.g. Server=dbhost\\SQLEXPRESS;Database=clm;Integrated Security=True"
					: dbKindBox.SelectedIndex == 2 ? "e.g. Driver={PostgreSQL Unicode};Server=dbhost;Port=5432;Database=clm;Uid=...;Pwd=...  (the ODBC driver must be installed)"
					: "No database.";
				// The connection box can only be edited once a database kind is chosen.
				dbConnectionBox.Enabled = dbKindBox.SelectedIndex > 0;
			}

			public void OnRefreshSettingsClick(object sender, EventArgs e)
			{
				refreshAction();
			}

			// Empty secret boxes keep the stored secrets; "none" removes the database target.
			public void SaveIntegrationSettings()
			{
				// The address, the header and, further down, the mail target are always
				// overwritten, so clearing these boxes clears the stored values.
				IncidentForwarder.WebUrl = webUrlBox.Text;
				IncidentForwarder.WebHeader = webHeaderBox.Text;
				if (webSecretBox.Text.Length > 0) IncidentForwarder.WebSecret = webSecretBox.Text;
				// Index 1 maps to "sqlserver", 2 to "odbc", and anything else to an empty kind.
				IncidentForwarder.DbKind = dbKindBox.SelectedIndex == 1 ? "sqlserver" : dbKindBox.SelectedIndex == 2 ? "odbc" : "";
				if (dbConnectionBox.Text.Length > 0) IncidentForwarder.DbConnection = dbConnectionBox.Text;
				IncidentForwarder.MailTo = mailToBox.Text;
			}

			public void ShowTestResult(string text)
			{
				testResultLabel.Text = text;
			}

			bool Save()
			{
				// In viewer mode nothing is saved and false is returned, which stops every caller.
				if (Form.BlockIfViewerMode()) return false;
				saveAction();
				return true;
			}

			// The test runs off the UI thread; its result is shown in the dialog.
			void RunTest(string what, Func<string> test)
			{
				if (!Save()) return;
				// "testing..." is shown at once, before the worker starts.
				showTestResult(what + ": testing...");
				Thread worker = new Thread(delegate ()
				{
					string error;
					// An exception is treated like an error text returned by the test.
					try { error = test(); }
					catch (Exception ex) { error = ex.Message; }
					// The result goes back through the label's BeginInvoke; if that throws, the
					// result is dropped.
					try { testResultLabel.BeginInvoke(showTestResult, what + ": " + (error == null ? "OK" : error)); } catch { }
				});
				// As a background thread, the test does not keep the process alive when the
				// application exits.
				worker.IsBackground = true;
				worker.Start();
			}

			public void OnSaveClick(object sender, EventArgs e)
			{
				if (!Save()) return;
				// After saving, a warning is added when IncidentForwarder.Configured is false.
				showTestResult("Saved." + (IncidentForwarder.Configured ? "" : " No target is set - nothing is forwarded."));
			}

			public void OnTestRestApiClick(object sender, EventArgs e)
			{
				// The box, not the stored value, is checked, and Trim makes an address of only
				// spaces count as empty.
				if (webUrlBox.Text.Trim().Length == 0) { showTestResult("Enter the address of the REST API first."); return; }
				RunTest("REST API", delegate ()
				{
					// The test payload carries a test flag, the machine name and the UTC time in
					// round-trip ("o") format.
					return IncidentForwarder.PostToRestApi(new Dictionary<string, object> { { "test", true }, { "computer", Environment.MachineName }, { "sent", DateTime.UtcNow.ToString("o") } });
				});
			}

			public void OnTestEmailClick(object sender, EventArgs e)
			{
				if (mailToBox.Text.Trim().Length == 0) { showTestResult("Enter the address to send to first."); return; }
				RunTest("E-mail", delegate ()
				{
					return AlertService.SendMail(IncidentForwarder.MailTo, "Quametix incident forwarding - test", "A test from Quametix on " + Environment.MachineName + ": incidents will be sent to this address.");
				});
			}

			public void OnTestDatabaseClick(object sender, EventArgs e)
			{
				// Index 0 or no selection means no database kind is chosen.
				if (dbKindBox.SelectedIndex <= 0) { showTestResult("Choose the type of database first."); return; }
				RunTest("Database", IncidentForwarder.TestDatabaseConnection);
			}

			// Every incident is queued again and the queue is sent at once.
			public void OnForwardAllClick(object sender, EventArgs e)
			{
				if (!Save()) return;
				// Configured is read after the save, so it reflects the boxes just written.
				if (!IncidentForwarder.Configured) { showTestResult("No target is set."); return; }
				RunTest("Send all", delegate ()
				{
					foreach (Incident inc in IncidentStore.LoadAll()) IncidentForwarder.QueueIncidentFile(inc.Id);
					IncidentForwarder.ForwardQueuedIncidents(true);
					// Success only when the queue is empty; with 2 incidents left and a last error
					// "x", the result reads "Send all: 2 waiting - x".
					return IncidentForwarder.Waiting == 0 ? null : IncidentForwarder.Waiting + " waiting" + (IncidentForwarder.LastError.Length > 0 ? " - " + IncidentForwarder.LastError : "");
				});
			}
		}
	}
}
