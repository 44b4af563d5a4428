/*
 * Builds a fixed-size modal dialog that asks whether to send a bug report after an error, and
 * exposes the answer through DialogResult (Yes to send, No not to) and the Always property. It
 * shows the error title, a short preview of the details and a link that opens a second modal
 * window with the full text. Controls get absolute positions first and are then handed to
 * DialogFrame, which receives the checkbox and both buttons before laying out.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Firewall;

namespace App.Controls
{
    // Shown after an unhandled error. The user decides whether a bug report is sent
    // and can read the full error text first.
    internal sealed class ErrorReportForm : Form
    {
        /// <summary>
        /// Assigned in the constructor; Always just reports its Checked state, so it matters once
        /// the dialog has closed.
        /// </summary>
        private readonly CheckBox alwaysSendCheckBox;
        public bool Always { get { return alwaysSendCheckBox.Checked; } }

        public ErrorReportForm(string title, string details)
        {
            this.Text = "Quametix - Something went wrong";
            ClientSize = new Size(520, 232);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Font = new System.Drawing.Font("Segoe UI", 9F); TopMost = true;

            var frame = DialogFrame.Create(this, "bug", this.Text, "Quametix ran into an error - a bug report helps Quametix AI Security fix it.").WithHeaderKind(Mode2.Enabled);

            // UseMnemonic is off so an ampersand in the title shows literally instead of marking
            // an access key.
            Controls.Add(new Label { Left = 14, Top = 12, Width = 494, Height = 40, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Text = title, UseMnemonic = false });
            // Normalizes line endings, drops blank or whitespace-only lines and keeps at most
            // three; "Err\r\n\r\n  \nat A\nat B\nat C" becomes "Err", "at A", "at B", and null
            // gives an empty preview.
            string[] firstLines = (details ?? "").Replace("\r\n", "\n").Split('\n').Where(line => line.Trim().Length > 0).Take(3).ToArray();
            string preview = string.Join("\n", firstLines);
            // Caps the preview at 300 characters plus "...", so at most 303, even if that cuts
            // mid-line.
            if (preview.Length > 300) preview = preview.Substring(0, 300) + "...";
            Controls.Add(new Label { Left = 14, Top = 54, Width = 494, Height = 62, ForeColor = Color.DimGray, Text = preview, UseMnemonic = false });
            Controls.Add(new Label { Left = 14, Top = 118, Width = 494, Height = 34, UseMnemonic = false,
                Text = "Send a bug report to Quametix AI Security? It contains the exact error and diagnostics, so it can be fixed - you see everything before it is sent." });

            var showErrorLink = new LinkLabel { Left = 14, Top = 154, AutoSize = true, Text = "Show the full error" };
            Controls.Add(showErrorLink);
            showErrorLink.LinkClicked += delegate
            {
                using (var errorForm = new Form { Text = "The full error", Width = 760, Height = 520, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false })
                {
                    // Folds every ending to "\n" first, then to "\r\n", since a multiline TextBox
                    // needs CRLF to break lines; doing it in that order avoids turning existing
                    // "\r\n" into "\r\r\n".
                    var errorBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9F), BackColor = System.Drawing.Color.White, Text = (details ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n") };
                    var errorPanel = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White, Padding = new Padding(Theme.ScaleToPixels(20), Theme.ScaleToPixels(12), Theme.ScaleToPixels(20), Theme.ScaleToPixels(12)) }; errorPanel.Controls.Add(errorBox);
                    errorForm.Font = DialogFrame.Body; errorForm.BackColor = System.Drawing.Color.White; errorForm.ForeColor = DialogFrame.TextColor;
                    errorForm.Controls.Add(errorPanel);
                    // Close carries DialogResult.Cancel, so clicking it ends ShowDialog, and as
                    // CancelButton it also answers Escape.
                    var bar = DialogFrame.CreateBar(); var closeButton = new Button { Text = "Close", Width = 90, DialogResult = DialogResult.Cancel }; bar.AddRight(closeButton); errorForm.Controls.Add(bar); errorForm.CancelButton = closeButton;
                    { var header = DialogFrame.CreateHeader("bug", errorForm.Text, "The error exactly as Quametix recorded it, with the technical details."); header.Height = header.GetPreferredHeight(errorForm.ClientSize.Width); errorForm.Controls.Add(header); }
                    DialogFrame.ApplyTheme(bar); DialogFrame.FitToScreen(errorForm);
                    // Owned by this dialog so it opens over it; the using block disposes it once
                    // ShowDialog returns.
                    errorForm.ShowDialog(this);
                }
            };

            alwaysSendCheckBox = new CheckBox { Text = "Always send problem reports automatically", AutoSize = true, Left = 14, Top = 196 };

            var sendButton = new Button { Text = "Send bug report", Width = 120, Height = 30, Left = 284, Top = 190, DialogResult = DialogResult.Yes };
            var dontSendButton = new Button { Text = "Don't send", Width = 100, Height = 30, Left = 410, Top = 190, DialogResult = DialogResult.No };
            Controls.Add(sendButton); Controls.Add(dontSendButton);
            // Enter picks Send and Escape picks Don't send; each button's DialogResult closes the
            // form with Yes or No.
            AcceptButton = sendButton; CancelButton = dontSendButton;
            frame.AddLeadingButtons(new Control[] { alwaysSendCheckBox }).AddTrailingButtons(new Control[] { dontSendButton, sendButton });
            frame.IsBare = true; frame.Layout();

            // TopMost is only wanted for the first appearance; turning it off once shown keeps the
            // dialog from staying above other windows, and Activate gives it focus.
            Shown += delegate { TopMost = false; Activate(); };
        }
    }
}
