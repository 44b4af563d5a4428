/*
 * Supports the security reports page and the incidents filter bar, and runs the report jobs.
 * ReportLayout stacks labels vertically and handles the report settings. IncidentsLayout places
 * buttons horizontally and opens the incident actions. ReportBuilder, MonthlyReportJob and
 * CustomReportJob work the same way: they build a SecurityReport for a period, catch any exception
 * into a message, and then use Form.BeginInvoke to return to the UI thread. There each one calls
 * ChangeBusyCount(false) and reports its outcome, in the status bar or by opening the AI window.
 * The caller is expected to have raised the busy count before starting the job.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;

namespace WinFwView
{
    public partial class MainForm
    {
        /// <summary>The security reports page: labels stacked from nextTop and the history settings.</summary>
        private sealed class ReportLayout
        {
            public MainForm Form;
            /// <summary>
            /// The y position of the next label; AddLabel moves it down, so labels are stacked in
            /// the order they are added.
            /// </summary>
            public int nextTop;
            public Action refreshAction;
            public LinkLabel linkLabel;
            public CheckBox monthlyCheck;
            public CheckBox mailMonthlyCheck;
            public ComboBox historyCombo;
            /// <summary>
            /// Parallel to historyCombo's items: the selected index picks the number of months
            /// kept.
            /// </summary>
            public int[] historyValues;

            // Each label is placed at nextTop and moves nextTop past its height.
            public Label AddLabel(string text, int height)
            {
                // With nextTop 40 and height 20, the label is placed at Top 40 and nextTop becomes
                // 60; UseMnemonic false makes an "&" in the text show literally instead of marking
                // an access key.
                Label label = new Label { Left = 16, Top = nextTop, Width = 720, Height = height, Text = text, UseMnemonic = false };
                // The labels are added to the form's ScheduleBar panel.
                Form.ScheduleBar.Controls.Add(label);
                nextTop += height;
                return label;
            }

            public void OnRefreshClick(object sender, EventArgs e)
            {
                refreshAction();
            }

            public void OnChooseFolderClick(object sender, EventArgs e)
            {
                // In viewer mode the dialog is not even opened.
                if (Form.BlockIfViewerMode()) return;
                // The dialog opens at the current reports folder and is disposed when the using
                // block ends.
                using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description = "Folder for the security reports", SelectedPath = SecurityReport.Folder })
                {
                    if (dlg.ShowDialog(Form) != DialogResult.OK) return;
                    // The folder is stored only on OK, and the link then shows the stored value.
                    SecurityReport.Folder = dlg.SelectedPath;
                    linkLabel.Text = SecurityReport.Folder;
                }
            }

            public void OnSaveMonthlyChanged(object sender, EventArgs e)
            {
                // In viewer mode the box is reset to the stored setting.
                if (Form.BlockIfViewerMode()) { monthlyCheck.Checked = SecurityReport.SaveMonthly; return; }
                SecurityReport.SaveMonthly = monthlyCheck.Checked;
            }

            public void OnMailMonthlyChanged(object sender, EventArgs e)
            {
                if (Form.BlockIfViewerMode()) { mailMonthlyCheck.Checked = SecurityReport.MailMonthly; return; }
                SecurityReport.MailMonthly = mailMonthlyCheck.Checked;
            }

            public void OnHistoryChanged(object sender, EventArgs e)
            {
                // A SelectedIndex of -1 (no selection) is ignored; in viewer mode the choice is
                // not stored.
                if (historyCombo.SelectedIndex < 0) return;
                if (Form.BlockIfViewerMode()) return;
                // The months value comes from historyValues at the same index as the selected
                // item.
                HistoryStore.HistoryMonths = historyValues[historyCombo.SelectedIndex];
            }
        }

        /// <summary>
        /// Builds the security report of the chosen period on a worker thread, saves it in the
        /// reports folder and opens it in the browser.
        /// </summary>
        private sealed class ReportBuilder
        {
            public MainForm Form;
            public DateTime from;
            public DateTime to3;
            /// <summary>
            /// Set on the worker when the file is saved and read later by ShowResult on the UI
            /// thread.
            /// </summary>
            public string savedPath;
            /// <summary>
            /// Passed into the HTML report as its state text.
            /// </summary>
            public string stateText;

            public void SaveReportToFile()
            {
                // Stays null on success; ShowResult takes a non-null value as failure.
                string error = null;
                try
                {
                    SecurityReport report = new SecurityReport(from, to3);
                    SecurityReport.ReportData data = report.BuildReportData(true);
                    string html = report.BuildHtmlReport(data, stateText, LicenseManager.StateText);
                    savedPath = SecurityReport.SaveReportFile(html, SecurityReport.ReportFileName(from, to3));
                }
                catch (Exception ex) { error = ex.Message; }
                // The result is passed to the UI thread; if BeginInvoke throws, the exception is
                // swallowed and the result is dropped.
                try { Form.BeginInvoke(new Action(() => ShowResult(error))); } catch { }
            }

            void ShowResult(string error)
            {
                // The busy count is lowered whether the report succeeded or failed.
                Form.ChangeBusyCount(false);
                if (error != null) { Form.statusLabel.Text = "report failed: " + error; return; }
                Form.statusLabel.Text = "report saved: " + savedPath;
                // Opens the saved file with its associated program; a failure here is ignored, and
                // the status still shows the path.
                try { Process.Start(savedPath); } catch { }
            }
        }

        /// <summary>Sends last month's report now ("Send last month's now").</summary>
        private sealed class MonthlyReportJob
        {
            public MainForm Form;
            /// <summary>
            /// The mail-monthly setting from before the forced send, written back once the job
            /// finishes.
            /// </summary>
            public bool mailMonthlyBefore;

            public void GenerateMonthlyReport()
            {
                string result;
                try
                {
                    // On any day of the month, first is day 1 of the previous month, and last is
                    // the day before day 1 of the current month, so the period is the whole
                    // previous month; in January AddMonths rolls back to December of the year
                    // before.
                    DateTime first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
                    DateTime last = first.AddMonths(1).AddDays(-1);
                    SecurityReport report = new SecurityReport(first, last);
                    SecurityReport.ReportData data = report.BuildReportData(true);
                    string html = report.BuildHtmlReport(data, null, LicenseManager.StateText);
                    // The month key is built with the invariant culture as year-month, so it reads
                    // the same on any locale.
                    string month = first.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
                    // A null return counts as sent, and any other value is used as the error text.
                    string error = AlertService.SendMail("Monthly security report " + first.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
                        report.BuildTextReport(data) + "\r\nThe full report is attached (open it in a browser; print or save as PDF).", html, SecurityReport.ReportFileName(first, last));
                    // The mailed month is recorded only when the send succeeded.
                    if (error == null) ProtectionSettings.SetString("ReportMailed", month);
                    result = error == null ? "monthly security report " + month + " sent" : "monthly security report " + month + " NOT sent: " + error;
                }
                catch (Exception ex) { result = "monthly report: " + ex.Message; }
                // The setting the user chose is put back after the forced send.
                SecurityReport.MailMonthly = mailMonthlyBefore;
                // The restore above runs on both success and failure; the status text then reaches
                // the UI thread, and it is dropped if BeginInvoke throws.
                try { Form.BeginInvoke(new Action(() => { Form.ChangeBusyCount(false); Form.statusLabel.Text = result; })); } catch { }
            }
        }

        /// <summary>Asks the AI for a management summary of the chosen period's report.</summary>
        private sealed class CustomReportJob
        {
            public MainForm Form;
            public DateTime from;
            public DateTime to2;

            public void GenerateCustomReport()
            {
                // A reversed range is swapped, so both the report and FormatPeriod get from before
                // to2.
                if (to2 < from) { DateTime swap = from; from = to2; to2 = swap; }
                string text = null, error = null;
                try
                {
                    SecurityReport report = new SecurityReport(from, to2);
                    // Only the plain text report is built, and it is what the AI is given.
                    text = report.BuildTextReport(report.BuildReportData(true));
                }
                catch (Exception ex) { error = ex.Message; }
                try
                {
                    Form.BeginInvoke(new Action(() =>
                    {
                        Form.ChangeBusyCount(false);
                        if (error != null) { Form.statusLabel.Text = "report failed: " + error; return; }
                        // The AI window gets the fixed prompt with the period, the report text,
                        // and the form as its owner.
                        Form.OpenAskAi("Write a short management summary of this security report (" + SecurityReport.FormatPeriod(from, to2) + "): the main risks, what was blocked, trends, and what should be done.", text, Form);
                    }));
                }
                catch { }
            }
        }

        /// <summary>The incidents page's filter bar: its buttons and the More menu.</summary>
        private sealed class IncidentsLayout
        {
            public MainForm Form;
            public Panel panel;
            /// <summary>
            /// The x position of the next button; after AddButton(text, 80) at 10, the button is
            /// placed at 10 and nextLeft becomes 96.
            /// </summary>
            public int nextLeft;
            public Button button;
            public ContextMenuStrip buttonMenu;
            public ToolStripMenuItem autoCloseItem;
            /// <summary>
            /// Supplies the selected incident; the handlers treat null as nothing being selected.
            /// </summary>
            public Func<Incident> incidentSource;

            // Buttons are placed left to right from nextLeft with a 6 px gap.
            public Button AddButton(string text, int width)
            {
                Button b = new Button { Text = text, Left = nextLeft, Top = 4, Width = width, Height = 26 };
                panel.Controls.Add(b);
                nextLeft += width + 6;
                return b;
            }

            public void OnAutoCloseClick(object sender, EventArgs e)
            {
                // In viewer mode the check is reset; otherwise the setting is stored and the list
                // is refreshed.
                if (Form.BlockIfViewerMode()) { autoCloseItem.Checked = IncidentStore.AutoCloseOn; return; }
                IncidentStore.AutoCloseOn = autoCloseItem.Checked;
                Form.RefreshIncidentList();
            }

            /// <summary>
            /// Rereads the setting each time this is called, so the check matches
            /// IncidentStore.AutoCloseOn.
            /// </summary>
            public void UpdateAutoCloseItem(object sender, System.ComponentModel.CancelEventArgs e)
            {
                autoCloseItem.Checked = IncidentStore.AutoCloseOn;
            }

            public void ShowButtonMenu(object sender, EventArgs e)
            {
                // The menu opens directly under the button, at its left edge and at y equal to its
                // height.
                buttonMenu.Show(button, new Point(0, button.Height));
            }

            public void OnReportIncidentClick(object sender, EventArgs e)
            {
                Incident incident = incidentSource();
                // Without a selection the user is told to select one, and no dialog opens.
                if (incident == null) { MessageDialogs.Show(Form, "Select an incident first.", "Incidents"); return; }
                Form.ShowIncidentDialog(incident);
            }

            public void OnReviewIncidentClick(object sender, EventArgs e)
            {
                Incident incident = incidentSource();
                // Unlike the report action, this one does nothing without a selection.
                if (incident != null) Form.ShowIncidentDialog(incident);
            }

            public void OnReviewRegisterClick(object sender, EventArgs e)
            {
                Incident incident = incidentSource();
                if (incident == null) { MessageDialogs.Show(Form, "Select an incident first.", "Ask AI"); return; }
                // The selected incident is passed to the AI report request, with the form as
                // owner.
                Form.AskAiForDoraReport(incident, Form);
            }
        }
    }
}
