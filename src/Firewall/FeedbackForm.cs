/*
 * Lets the user write a bug report or feature request, then either sends it to the vendor's server
 * through RelayClient, which must answer with a ticket number, or saves it as a text file with a
 * JPEG beside it. The constructor lays the controls out top to bottom, takes a JPEG of the parent
 * window through Snap and wires every handler. Gather turns the current control values into the
 * dictionary that BuildSubmission assembles, with user names redacted and a summary of this
 * computer. A picture pasted from the clipboard is kept both as a bitmap and as JPEG bytes, and it
 * takes the place of the window screenshot. Send runs the self-test, the diagnostics, TrimPayload
 * and the network call on a background thread and posts the results back with BeginInvoke. The
 * diagnostics text is cached in one field that the preview, Save and Send all share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using WinFwView;
using App;
using App.Controls;

namespace Firewall
{
    /// <summary>
    /// "Report a bug" / "Request a feature". The user writes in their own words - Quametix collects
    /// what this computer already is (versions, services, firewall profiles, roles) so nothing has to
    /// be guessed later - and gets a ticket number back. Sent to the vendor's server as feedback.
    /// </summary>
    sealed class FeedbackForm : Form
    {
        private readonly RadioButton bugRadio = new RadioButton { Text = "Bug report - something does not work", AutoSize = true };
        private readonly RadioButton featureRadio = new RadioButton { Text = "Feature request - an idea or a wish", AutoSize = true };
        private readonly TextBox titleBox = new TextBox();
        private readonly TextBox descriptionBox = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
        private readonly TextBox contactBox = new TextBox();
        private readonly Label descriptionHint = new Label { ForeColor = Color.DimGray };
        private readonly Label statusLabel = new Label();
        private readonly CheckBox attachLogBox = new CheckBox { Text = "Attach the recent protection log (last 300 lines - contains IP addresses and user names)", AutoSize = true };
        private readonly CheckBox attachSelfTestBox = new CheckBox { Text = "Attach the system self-test (checks every Windows interface Quametix uses - runs at Send, about 10 s)", AutoSize = true };
        private readonly CheckBox attachScreenshotBox = new CheckBox
        {
            Text = "Attach a screenshot of the Quametix window (only the window, not your desktop)",
            AutoSize = true
        };

        private readonly CheckBox attachDiagnosticsBox = new CheckBox
        {
            Text = "Attach diagnostics (Windows, firewall state, crash log, Quametix errors in the event log, settings without secrets)",
            AutoSize = true
        };

        private readonly Button sendButton = new Button { Text = "Send", Width = 100, Height = 30 };
        private readonly Button saveButton = new Button { Text = "Save as file...", Width = 110, Height = 30 };
        /// <summary>
        /// The window the user came from. Snap captures it once, in the constructor, so the picture
        /// shows that window and not this dialog.
        /// </summary>
        private readonly Form parentForm;
        private byte[] windowScreenshot;         // screenshot of the parent form, taken when the dialog opens
        private string diagnostics;              // diagnostics (shown in the preview, sent with the report)
        private readonly Button pasteButton = new Button { Text = "Paste image", Width = 110, Height = 28 };
        private readonly PictureBox pastedPreview = new PictureBox
        {
            Width = 120,
            Height = 68,
            SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.FixedSingle,
            Visible = false,
            Cursor = Cursors.Hand,
            BackColor = Color.White
        };

        private readonly Label pasteInfo = new Label();
        private readonly LinkLabel removeLink = new LinkLabel { Text = "Remove", AutoSize = true, Visible = false };
        private LinkLabel viewLink;              // "View" link for the current screenshot (hidden when off-right)
        private string screenshotText = "";      // checkbox text without the screenshot note
        private Bitmap pastedImage;              // pasted screenshot (paste wins over the window screenshot)
        private byte[] pastedJpeg;               // its JPEG bytes - sent with the report instead of windowScreenshot

        /// <summary>From a protection event - pre-filled bug report.</summary>
        public FeedbackForm(Form parent, string defaultTitle, string defaultText)
            : this(parent, false)
        {
            // Null title or text becomes an empty string, so the boxes never receive null.
            titleBox.Text = defaultTitle ?? "";
            // Line endings are first collapsed to LF and then expanded to CRLF. Text with mixed
            // endings ends up uniformly CRLF without doubled CRs, and the multiline TextBox can
            // then show each line break.
            descriptionBox.Text = (defaultText ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            Shown += (sender, e) =>
            {
                // Puts the caret at the start and scrolls there, so a long pre-filled text is
                // shown from its first line rather than from its end.
                descriptionBox.Select(0, 0);
                descriptionBox.ScrollToCaret();
                descriptionBox.Focus();
            };
        }

        /// <summary>
        /// Builds the whole dialog. The other constructor chains here with featureByDefault false
        /// and then fills in the title and description.
        /// </summary>
        public FeedbackForm(Form parent, bool featureByDefault)
        {
            parentForm = parent;
            Text = "Quametix - " + (featureByDefault ? "Request a feature" : "Report a bug");
            ClientSize = new Size(620, 704);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9f);

            // The icon name, heading and subtitle follow the chosen kind. The returned frame is
            // used at the end of the constructor for button placement and layout.
            var header = DialogFrame.Create(this, featureByDefault ? "idea" : "bug",
                featureByDefault ? "Request a feature" : "Report a bug",
                "Your report goes to Quametix AI Security and gets a ticket number. Thank you - every report helps make Quametix better.");

            // Controls sit between x = 14 and x = 14 + 592 = 606 inside the 620-pixel client
            // width, and top is advanced after each row to stack them.
            int left = 14, width = 592, top = 12;
            top += 40;
            bugRadio.Left = left; bugRadio.Top = top;
            featureRadio.Left = left + 300; featureRadio.Top = top;
            Controls.Add(bugRadio);
            Controls.Add(featureRadio);
            top += 30;
            (featureByDefault ? featureRadio : bugRadio).Checked = true;

            Controls.Add(new Label { Left = left, Top = top + 3, Width = 60, Text = "Title:" });
            titleBox.SetBounds(left + 64, top, width - 64, 23);
            Controls.Add(titleBox);
            top += 32;
            descriptionHint.SetBounds(left, top, width, 18);
            Controls.Add(descriptionHint);
            top += 20;
            descriptionBox.SetBounds(left, top, width, 180);
            Controls.Add(descriptionBox);
            top += 188;
            var who = new Label { Left = left, Top = top + 3, AutoSize = true, Text = "Your e-mail (optional, for questions back):" };
            Controls.Add(who);
            // The contact box starts 10 pixels after the measured width of the label text and ends
            // at the same right edge (606) as the other full-width controls.
            int whoEnd = left + TextRenderer.MeasureText(who.Text, Font).Width + 10;
            contactBox.SetBounds(whoEnd, top, left + width - whoEnd, 23);
            Controls.Add(contactBox);
            top += 34;

            Controls.Add(new Label
            {
                Left = left,
                Top = top,
                Width = width,
                Height = 34,
                ForeColor = Color.DimGray,
                Text = "Always included: Quametix version, Windows / PowerShell / roles of this computer, its name and license fingerprint."
            });
            top += 36;
            attachLogBox.Left = left;
            attachLogBox.Top = top;
            Controls.Add(attachLogBox);
            top += 24;
            attachSelfTestBox.Left = left;
            attachSelfTestBox.Top = top;
            Controls.Add(attachSelfTestBox);
            top += 24;
            attachDiagnosticsBox.Left = left;
            attachDiagnosticsBox.Top = top;
            Controls.Add(attachDiagnosticsBox);
            top += 24;
            attachScreenshotBox.Left = left;
            attachScreenshotBox.Top = top;
            Controls.Add(attachScreenshotBox);
            var view = new LinkLabel { Top = top + 2, AutoSize = true, Text = "View" };
            viewLink = view;
            Controls.Add(view);
            // The View link is placed 6 pixels right of the checkbox's preferred width, so it sits
            // just after the checkbox text.
            view.Left = attachScreenshotBox.Left + attachScreenshotBox.PreferredSize.Width + 6;
            view.LinkClicked += delegate { Show(windowScreenshot); };
            top += 28;
            // Taken while the constructor runs, before the dialog is shown, so the capture is of
            // the parent window as the user left it.
            windowScreenshot = Snap();
            // A null result (minimised parent, no parent, or a capture failure) disables the
            // screenshot checkbox and its View link, and appends a note to the checkbox text.
            if (windowScreenshot == null)
            {
                attachScreenshotBox.Checked = false;
                attachScreenshotBox.Enabled = false;
                view.Enabled = false;
                attachScreenshotBox.Text += " - not available (window minimised)";
            }

            // Remembers the checkbox text, including any "not available" note, so UpdatePastedView
            // can restore it after a pasted image is removed.
            screenshotText = attachScreenshotBox.Text;
            pasteButton.Left = left;
            pasteButton.Top = top;
            Controls.Add(pasteButton);
            pastedPreview.Left = pasteButton.Right + 10;
            pastedPreview.Top = top;
            Controls.Add(pastedPreview);
            // Initial bounds only; UpdatePastedView recomputes the left edge, width and height of
            // this label every time the pasted state changes.
            pasteInfo.SetBounds(pastedPreview.Right + 10, top + 2, left + width - pastedPreview.Right - 10, 44);
            Controls.Add(pasteInfo);
            removeLink.Left = pastedPreview.Right + 10;
            removeLink.Top = top + 50;
            Controls.Add(removeLink);
            top += 74;
            Controls.Add(new Label
            {
                Left = left,
                Top = top,
                Width = width,
                Height = 18,
                ForeColor = Color.DimGray,
                Text = "Pasted images are sent with the report - check that they show nothing private."
            });
            top += 22;
            pasteButton.Click += delegate { Paste(); };
            removeLink.LinkClicked += delegate { Clear(); };
            pastedPreview.Click += delegate { Show(pastedJpeg); };
            // Releases the pasted bitmap when the dialog closes. The PictureBox is cleared first
            // so it no longer points at the bitmap being disposed.
            FormClosed += delegate
            {
                pastedPreview.Image = null;
                if (pastedImage != null)
                {
                    pastedImage.Dispose();
                    pastedImage = null;
                }
            };
            // Sets the initial state of the image slot: no preview, the tip text, and the
            // screenshot checkbox text and View link placed for the unpasted case.
            UpdatePastedView();
            var preview = new LinkLabel { Left = left, Top = top, AutoSize = true, Text = "Show what will be sent..." };
            Controls.Add(preview);
            top += 26;
            statusLabel.SetBounds(left, top, width, 36);
            Controls.Add(statusLabel);

            // The Cancel button is anchored to the bottom-right of the client area (y = 704 - 42 =
            // 662). Send and Save are lined up on that same row.
            var cancel = new Button { Text = "Cancel", Width = 100, Height = 30, Left = left + width - 100, Top = ClientSize.Height - 42, DialogResult = DialogResult.Cancel };
            sendButton.Left = cancel.Left - 108;
            sendButton.Top = cancel.Top;
            saveButton.Left = left;
            saveButton.Top = cancel.Top;
            Controls.AddRange(new Control[] { sendButton, saveButton, cancel });
            CancelButton = cancel;
            // Hands the leading (Save, preview link) and trailing (Cancel, Send) controls to the
            // frame from DialogFrame.Create, and names the description box as its scroll anchor
            // with 80.
            header.AddLeadingButtons(new Control[] { saveButton, preview }).AddTrailingButtons(new Control[] { cancel, sendButton }).SetScrollAnchor(descriptionBox, 80);
            header.IsResizable = true;
            header.Layout();
            // Applied whenever the kind changes. It sets the hint text and the default state of
            // the attachment boxes the user has not touched yet: a bug report turns the log,
            // self-test and diagnostics on, while a feature request turns off the self-test and
            // diagnostics but leaves the log as it is.
            Action showKind = delegate
            {
                descriptionHint.Text = bugRadio.Checked
                    ? "What happened? What did you expect? How can we see it ourselves (steps)?"
                    : "What would you like Quametix to do - and what would it help you with?";
                // a feature request does not need a protection log; a bug report does. Untouched boxes follow the kind.
                if (bugRadio.Checked && !attachLogBox.Tag.Equals(true)) attachLogBox.Checked = true;
                // Self-test and diagnostics follow the kind in both directions, but only while
                // their Tag still says untouched.
                if (!attachSelfTestBox.Tag.Equals(true)) attachSelfTestBox.Checked = bugRadio.Checked;
                if (!attachDiagnosticsBox.Tag.Equals(true)) attachDiagnosticsBox.Checked = bugRadio.Checked;
            };
            // The tags must be set before showKind first runs and before the radio handler is
            // attached. showKind calls Tag.Equals, which would throw on a null Tag.
            attachDiagnosticsBox.Tag = attachLogBox.Tag = attachSelfTestBox.Tag = false; // false = the user did not touch it (then the report kind decides)
            // A user click marks the box as chosen by the user, after which switching the report
            // kind no longer changes it.
            attachDiagnosticsBox.Click += delegate { attachDiagnosticsBox.Tag = true; };
            attachLogBox.CheckedChanged += delegate { attachLogBox.Tag = true; };
            attachSelfTestBox.Click += delegate { attachSelfTestBox.Tag = true; };
            // Only the bug radio is watched. Switching between the two radios changes both of
            // them, so one handler covers either direction.
            bugRadio.CheckedChanged += delegate { showKind(); };
            // First call, to fill the hint and the default checkbox states for the kind chosen at
            // construction.
            showKind();
            preview.LinkClicked += delegate { ShowPreview(); };
            sendButton.Click += delegate { Send(); };
            saveButton.Click += delegate { SaveAsFile(); };
            // Restores the contact address that Send stored last time. A failure to read the
            // setting just leaves the box empty.
            try { contactBox.Text = SettingsStore.ReadSetting("FeedbackContact", ""); } catch { }
            Shown += delegate { titleBox.Focus(); };
        }

        /// <summary>What will be reported - shown in the form and written in full into a saved file.</summary>
        private Dictionary<string, object> Gather(bool forPreview)
        {
            // Passes forPreview as BuildSubmission's service flag. For a real send or save,
            // diagnostics and self-test are passed as null, so Send or SaveAsFile add them
            // afterwards. In the preview, diagnostics are computed (and cached) through Diag, and
            // the self-test is replaced by a placeholder sentence.
            var ob = BuildSubmission(featureRadio.Checked ? "feature" : "bug", titleBox.Text.Trim(), descriptionBox.Text.Trim(), contactBox.Text.Trim(),
                attachLogBox.Checked, attachDiagnosticsBox.Checked && forPreview ? Diag() : null,
                attachSelfTestBox.Checked && forPreview ? "(the system self-test runs when you send - its full result is attached)" : null,
                PictureToSend(), forPreview);
            // In the preview, a pasted image is described by its size, overriding the description
            // BuildSubmission wrote for the window screenshot.
            if (forPreview && pastedJpeg != null) ob["screenshot"] = "(" + (pastedJpeg.Length / 1024) + " KB pasted image - sent instead of the screenshot of the Quametix window)";
            return ob;
        }

        /// <summary>The picture to send: a pasted one (already small enough), or the window you are looking at.</summary>
        private byte[] PictureToSend()
        {
            // A pasted image is sent even when the screenshot checkbox is off.
            if (pastedJpeg != null) return pastedJpeg;
            // Null means no picture entry at all. An empty array stands for a checked box with no
            // captured window, and BuildSubmission turns it into an empty screenshot string.
            return attachScreenshotBox.Checked ? (windowScreenshot ?? new byte[0]) : null;
        }

        /// <summary>Ctrl+V (also Shift+Insert) pastes a screenshot when this form is open - unless the
        /// clipboard also holds text and a text box has the focus, where it must stay a normal paste.</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Both Ctrl+V and Shift+Insert are checked, because either can be the paste shortcut.
            if (keyData == (Keys.Control | Keys.V) || keyData == (Keys.Shift | Keys.Insert))
            {
                bool image = false, text = false;
                // Clipboard access can throw, for example while another process holds the
                // clipboard. Both flags then stay false and the key falls through to normal
                // handling.
                try { image = Clipboard.ContainsImage(); text = Clipboard.ContainsText(); } catch { }
                // Image only: always paste the picture. Image plus text: paste the picture only
                // when the focus is outside a text box, so typing into a field keeps its text
                // paste.
                if (image && (!text || !(ActiveControl is TextBoxBase)))
                {
                    Paste();
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Takes the picture from the clipboard - shrunk and encoded like the window screenshot.</summary>
        private void Paste()
        {
            Image img = null;
            // Both failure paths leave the existing pasted image untouched and explain the problem
            // in the status line.
            try { if (Clipboard.ContainsImage()) img = Clipboard.GetImage(); }
            catch (Exception ex) { ShowStatus("The clipboard could not be read: " + ex.Message, false); return; }
            if (img == null)
            {
                ShowStatus("The clipboard holds no picture. Take one with Win+Shift+S or the Snipping Tool, then press Ctrl+V or click Paste image.", false);
                return;
            }
            Bitmap small;
            // The clipboard image is disposed right after scaling. Only the scaled 24-bit copy is
            // kept.
            try { using (img) { small = ScaleToWidth(img); } }
            catch (Exception ex) { ShowStatus("The picture could not be read: " + ex.Message, false); return; }
            // A second paste asks the user what to do. Yes falls through to replace the image, No
            // stacks the new image under the old one, and Cancel keeps the old one and discards
            // the new copy.
            if (pastedImage != null)
            {
                // second paste: replace, or put both below each other in one picture (a report carries one)
                DialogResult both = MessageDialogs.Show(this, "Replace the current screenshot?\n\nA report carries one picture.\n\nYes = replace it with the new image\nNo = add the new image below it (both in one picture)\nCancel = keep the current one", "Paste image", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (both == DialogResult.Cancel) { small.Dispose(); return; }
                // Stack returns a new bitmap, so the scaled copy is disposed and replaced by the
                // combined picture. The old pastedImage is disposed further down.
                if (both == DialogResult.No) { var combined = Stack(pastedImage, small); small.Dispose(); small = combined; }
            }
            // The JPEG is built before any state changes. If encoding fails, the previous pasted
            // image stays in place.
            byte[] bytes = Shrink(small);
            if (bytes == null)
            {
                small.Dispose();
                ShowStatus("The picture could not be prepared.", false);
                return;
            }
            // Order matters. Clearing the PictureBox before disposing the old bitmap stops the
            // control from painting a disposed image.
            pastedPreview.Image = null; // the old bitmap is disposed below - drop it from the PictureBox first
            if (pastedImage != null) pastedImage.Dispose();
            // From here the bitmap belongs to this form, and Clear, a later Paste or FormClosed
            // disposes it.
            pastedImage = small;
            pastedJpeg = bytes;
            UpdatePastedView();
            ShowStatus("", true);
        }

        /// <summary>Removes the pasted image - the window screenshot is sent again.</summary>
        private void Clear()
        {
            // Same order as in Paste: detach the bitmap from the PictureBox, then dispose it.
            // PictureToSend then falls back to the screenshot checkbox.
            pastedPreview.Image = null;
            if (pastedImage != null)
            {
                pastedImage.Dispose();
                pastedImage = null;
            }
            pastedJpeg = null;
            UpdatePastedView();
        }

        /// <summary>(Re)draws the image slot and the attach-screenshot text - the same slot shows the pasted
        /// picture when there is one, and the line beside it changes its meaning accordingly.</summary>
        private void UpdatePastedView()
        {
            bool pasted = pastedJpeg != null;
            // The right edge of the description hint is used as the right margin for the text that
            // moves around in this slot.
            int textRight = descriptionHint.Right;
            pastedPreview.Image = pasted ? pastedImage : null;
            pastedPreview.Visible = pasted;
            removeLink.Visible = pasted;
            // With a picture, the info text sits right of the preview. Without one, it sits right
            // of the Paste button, where the hidden preview would be.
            pasteInfo.Left = (pasted ? pastedPreview.Right : pasteButton.Right) + 10;
            pasteInfo.Width = Math.Max(40, textRight - pasteInfo.Left);
            pasteInfo.ForeColor = pasted ? Color.FromArgb(0, 110, 40) : Color.DimGray;
            pasteInfo.Text = pasted
                ? "Pasted image attached (" + pastedImage.Width + " x " + pastedImage.Height + ", " + (pastedJpeg.Length / 1024) + " KB) - sent instead of the screenshot of the Quametix window. Click it to view."
                : "Tip: paste a screenshot with Ctrl+V (e.g. taken with Win+Shift+S or the Snipping Tool), or copy one and click Paste image.";
            // Height is the preferred height at the new width, at least 18 and at most the preview
            // height minus the Remove link's height, so the link placed below it stays within the
            // preview's 68-pixel band.
            pasteInfo.Height = Math.Min(Math.Max(pasteInfo.GetPreferredSize(new Size(pasteInfo.Width, 0)).Height, 18), pastedPreview.Height - removeLink.PreferredHeight);
            removeLink.Top = pasteInfo.Bottom + 2;
            removeLink.Left = pasteInfo.Left;
            // The screenshot checkbox is disabled while a pasted image is present, and also
            // whenever no window capture exists.
            attachScreenshotBox.Enabled = !pasted && windowScreenshot != null;
            attachScreenshotBox.Text = pasted ? ReplacedScreenshotText() : screenshotText;
            // If the shortened "replaced" text would still run past the right margin, the original
            // text is kept instead.
            if (pasted && attachScreenshotBox.Left + attachScreenshotBox.PreferredSize.Width > textRight) attachScreenshotBox.Text = screenshotText;
            if (viewLink != null)
            {
                viewLink.Left = attachScreenshotBox.Left + attachScreenshotBox.PreferredSize.Width + 6;
                viewLink.Enabled = !pasted && windowScreenshot != null;
                // The View link is hidden when it would extend past the right margin instead of
                // being clipped.
                viewLink.Visible = viewLink.Left + viewLink.PreferredWidth <= textRight;
            }
        }

        /// <summary>
        /// Drops the parenthesised remark from the checkbox text and appends the replacement note,
        /// for example "Attach a screenshot of the ... window (only the window, not your desktop)"
        /// becomes "Attach a screenshot of the ... window - replaced by the pasted image".
        /// </summary>
        private string ReplacedScreenshotText()
        {
            // Requires the " (" to be after the first character. Text without it is kept whole
            // before the note is appended.
            int space = screenshotText.IndexOf(" (", StringComparison.Ordinal);
            return (space > 0 ? screenshotText.Substring(0, space) : screenshotText) + " - replaced by the pasted image";
        }

        /// <summary>Scales a pasted picture down to the width cap, drawn on white without transparency.</summary>
        private static Bitmap ScaleToWidth(Image img)
        {
            // Only shrinks, never enlarges. A 2800 x 1600 image gives f = 0.5 and becomes 1400 x
            // 800, while a 1000-pixel-wide image keeps f = 1. Width and height are floored to at
            // least 1.
            double f = Math.Min(1.0, WIDTH / (double)Math.Max(1, img.Width));
            int w = Math.Max(1, (int)(img.Width * f));
            int h = Math.Max(1, (int)(img.Height * f));
            // Redrawn onto a 24-bit bitmap cleared to white, so transparent areas of the source
            // come out white instead of black in the JPEG.
            var small = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(small))
            {
                g.Clear(Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, new Rectangle(0, 0, w, h));
            }
            return small;
        }

        /// <summary>Second picture under the first - a grey rule between them, so it stays two pictures.
        /// The stack is scaled down when it gets too tall.</summary>
        private static Bitmap Stack(Bitmap a, Bitmap b)
        {
            const int gap = 12;
            int w = Math.Max(a.Width, b.Width);
            int h = a.Height + gap + b.Height;
            // Scale factor for the combined height. Two 1400-wide pictures, 5000 and 4000 high,
            // give h = 9012 and f about 0.888, so the result is roughly 1242 x 8000.
            double f = Math.Min(1.0, MAX_STACK_HEIGHT / (double)h);
            var both = new Bitmap(Math.Max(1, (int)(w * f)), Math.Max(1, (int)(h * f)), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(both))
            {
                g.Clear(Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Drawing is done in unscaled coordinates and the transform applies f. The
                // rectangles below therefore use the original picture sizes.
                g.ScaleTransform((float)f, (float)f);
                g.DrawImage(a, new Rectangle(0, 0, a.Width, a.Height));
                // A 2-pixel grey line centred in the 12-pixel gap, spanning the full width,
                // separates the two pictures.
                using (var rule = new SolidBrush(Color.FromArgb(160, 160, 160))) g.FillRectangle(rule, 0, a.Height + gap / 2 - 1, w, 2);
                g.DrawImage(b, new Rectangle(0, a.Height + gap, b.Width, b.Height));
            }
            return both;
        }

        /// <summary>Diagnostics, computed once the first time they are needed (they can take a few seconds).</summary>
        private string Diag()
        {
            // Cached in the diagnostics field, which Send also fills and reads. A failure message
            // is cached as well, so a failed build is not retried.
            if (diagnostics != null) return diagnostics;
            var cursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                diagnostics = ReportBuilder.BuildSupportReport();
            }
            catch (Exception ex)
            {
                // A failure becomes readable text in the report instead of an exception.
                diagnostics = "(diagnostics failed: " + ex.Message + ")";
            }
            finally
            {
                Cursor.Current = cursor;
            }
            return diagnostics;
        }

        /// <summary>The report as it is sent: kind, title, text, contact, facts about this computer and the chosen attachments.</summary>
        internal static Dictionary<string, object> BuildSubmission(string kind, string title, string body, string contact, bool attachLog,
            string diagnostics, string selfTest, byte[] picture, bool service)
        {
            // The application version is the assembly version of this form's assembly.
            var me = typeof(FeedbackForm).Assembly.GetName().Version;
            string token = LicenseManager.Key;
            var sysinfo = new StringBuilder();
            sysinfo.AppendLine("Quametix " + me + " - " + (MainForm.IsAdministrator() ? "administrator" : "viewer") +
                ", protection service " + (PipeClient.GetServiceStatus() == System.ServiceProcess.ServiceControllerStatus.Running ? "running" : "NOT running") + ", " + ProblemReporter.ViewName);
            // Only the last five characters of the license key are shown. A 20-character key
            // appears as "(key ...VWXYZ)", and a key of five characters or fewer adds nothing.
            sysinfo.AppendLine("License: " + LicenseManager.StateText + (token.Length > 5 ? "  (key ..." + token.Substring(token.Length - 5) + ")" : ""));
            sysinfo.AppendLine(SystemProfile.Text);
            var ob = new Dictionary<string, object>
            {
                { "cmd", "feedback" },
                { "kind", kind == "feature" ? "feature" : "bug" },
                { "title", ProblemReporter.RedactUserNames(title ?? "") },
                { "body", ProblemReporter.RedactUserNames(ProblemReporter.Truncate(body ?? "", 90000)) },
                { "contact", contact ?? "" },
                { "sysinfo", ProblemReporter.RedactUserNames(sysinfo.ToString().TrimEnd()) }
            };
            // The log tail is limited to 300 lines and 250000 characters, and user names are
            // redacted before it is stored.
            if (attachLog) ob["log"] = ProblemReporter.RedactUserNames(ReadLogTail(300, 250000));
            // In service (preview) mode the self-test value is the placeholder sentence and is
            // passed through as is. Real self-test text is redacted.
            if (selfTest != null) ob["selftest"] = service ? selfTest : ProblemReporter.RedactUserNames(selfTest);
            if (diagnostics != null) ob["diagnostics"] = diagnostics;
            // Three cases: the preview shows only the size in KB, an empty array becomes an empty
            // string, and real bytes are Base64-encoded for the JSON request.
            if (picture != null)
                ob["screenshot"] = service ? "(" + (picture.Length / 1024) + " KB picture of the Quametix window)" : picture.Length > 0 ? Convert.ToBase64String(picture) : "";
            return ob;
        }

        /// <summary>Shortens the bulkiest text parts (and drops the picture when nothing else is left to cut)
        /// until the whole report fits the size limit, rather than the report being refused.</summary>
        internal static void TrimPayload(Dictionary<string, object> ob)
        {
            // The serializer's length limit is raised so that measuring an oversized report does
            // not throw before it can be trimmed.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 67108864 };
            for (int pass = 0; pass < 30; pass++)
            {
                // The measured size is the UTF-8 byte count of the serialized JSON plus 4096 bytes
                // of headroom. At most 30 passes are made, each cutting one field.
                int size = Encoding.UTF8.GetByteCount(serializer.Serialize(ob)) + 4096;
                if (size <= MAX_REPORT_BYTES) return;
                string biggest = null;
                // Only the four text fields are candidates, and only one longer than 20000
                // characters. The longest one is chosen in each pass.
                int biggestLen = 20000; // smaller parts stay untouched
                foreach (var key in new[] { "log", "diagnostics", "selftest", "body" })
                {
                    object o;
                    if (ob.TryGetValue(key, out o) && o != null && o.ToString().Length > biggestLen)
                    {
                        biggest = key;
                        biggestLen = o.ToString().Length;
                    }
                }
                if (biggest == null)
                {
                    // When no text field can be cut further, the screenshot is dropped and the
                    // size measured again. If that still does not fit, the report is left as it
                    // is.
                    if (ob.ContainsKey("screenshot")) { ob.Remove("screenshot"); continue; }
                    return;
                }
                var text = ob[biggest].ToString();
                // Aims to remove the overshoot plus 20000 more characters, keeps at least 10000,
                // and never keeps more than three quarters. A 300000-character log with the report
                // 154400 bytes over keeps 125600 characters, while a 40000-character body far over
                // keeps 10000.
                int cut = Math.Max(10000, text.Length - (size - MAX_REPORT_BYTES) - 20000);
                cut = Math.Min(cut, text.Length * 3 / 4);
                // The body keeps its beginning, where the user's own words start. The log,
                // diagnostics and self-test keep their end, where the most recent lines are.
                ob[biggest] = biggest == "body"
                    ? text.Substring(0, cut) + "\r\n... (shortened to fit the report)"
                    : "(shortened to fit the report)\r\n..." + text.Substring(text.Length - cut);
            }
        }

        /// <summary>Last lines of the service log - shared read mode, the service may be writing it right now.</summary>
        private static string ReadLogTail(int lines, int maxChars)
        {
            try
            {
                // The log is read from the all-users application data folder.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix\\service.log");
                if (!File.Exists(path)) return "(no service log)";
                // ReadWrite and Delete sharing let the file be opened while the service still has
                // it open for writing, or might rotate it.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Only the last maxChars * 2 bytes are read (500000 for the 250000 limit), so
                    // a large log is never loaded whole.
                    if (stream.Length > maxChars * 2) stream.Seek(-maxChars * 2, SeekOrigin.End);
                    string text = new StreamReader(stream).ReadToEnd().Replace("\r\n", "\n");
                    var all = text.Split(new[] { '\n' });
                    // Keeps the last lines entries, then cuts to maxChars from the end. With 1000
                    // lines in the buffer, the first 700 are skipped.
                    string tail = string.Join("\n", all.Skip(Math.Max(0, all.Length - lines)));
                    return tail.Length > maxChars ? tail.Substring(tail.Length - maxChars) : tail;
                }
            }
            catch (Exception ex)
            {
                return "(service log not readable: " + ex.Message + ")";
            }
        }

        /// <summary>Takes a copy of the parent form window the user was looking at when they opened the form
        /// (the report form itself is not it). Minimised window = nothing to show, the checkbox is disabled.</summary>
        private byte[] Snap()
        {
            try
            {
                var p = parentForm;
                // Nothing is captured for a minimised window. The null result disables the
                // screenshot option in the constructor.
                if (p == null || p.WindowState == FormWindowState.Minimized) return null;
                using (var bmp = new Bitmap(p.Width, p.Height))
                {
                    // DrawToBitmap renders the form and its controls into the bitmap, so only the
                    // application window appears, not the rest of the desktop.
                    p.DrawToBitmap(bmp, new Rectangle(0, 0, p.Width, p.Height));
                    return Shrink(bmp);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Width cap, in pixels, shared by ScaleToWidth and Shrink.
        /// </summary>
        private const int WIDTH = 1400;
        private const int MAX_PIXELS = 491520;          // ~490 KB as JPEG
        private const int MAX_STACK_HEIGHT = 8000;      // two pasted pictures stacked are scaled down to this height
        private const int MAX_REPORT_BYTES = 1945600;   // the size a report is cut down to before it is sent

        /// <summary>
        /// Picks the JPEG encoder out of the installed GDI+ encoders by its format GUID.
        /// </summary>
        private static bool IsJpeg(ImageCodecInfo codec) { return codec.FormatID == ImageFormat.Jpeg.Guid; }

        /// <summary>Readable but small: width capped, JPEG, quality and size lowered until it fits.</summary>
        private static byte[] Shrink(Bitmap img)
        {
            try
            {
                var codecs = ImageCodecInfo.GetImageEncoders();
                var jpeg = codecs.First(IsJpeg);
                // The width is first capped at 1400. Six passes each try qualities 80, 65, 50 and
                // 35, and each failed pass multiplies the scale by 0.75: a 2800-wide image is
                // tried at 1400, then 1050, then 787.
                double f = Math.Min(1.0, WIDTH / (double)Math.Max(1, img.Width));
                byte[] best = null;
                for (int pass = 0; pass < 6; pass++) // four quality steps, then smaller
                {
                    // Each pass makes a resized copy, which is disposed after its four encodings.
                    using (var q = new Bitmap(img, Math.Max(1, (int)(img.Width * f)), Math.Max(1, (int)(img.Height * f))))
                        foreach (long quality in new long[] { 80, 65, 50, 35 })
                        {
                            using (var m = new MemoryStream())
                            {
                                var encParams = new EncoderParameters(1);
                                encParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                                q.Save(m, jpeg, encParams);
                                best = m.ToArray();
                                // Compares the encoded byte count, not a pixel count, with
                                // MAX_PIXELS. The first encoding under it wins, so the highest
                                // quality that fits is kept.
                                if (m.Length < MAX_PIXELS) return best; // small enough - done
                            }
                        }
                    f *= 0.75; // still too big - shrink and retry
                }
                // After all 24 attempts this holds the last one, quality 35 at the smallest scale,
                // even if it is still over the limit. Any exception, including a missing JPEG
                // encoder, returns null.
                return best; // least bad attempt
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Opens the picture that will be sent so anyone can check it is fine.</summary>
        private void Show(byte[] jpg)
        {
            if (jpg == null) return;
            try
            {
                // The same temp file name is used every time, so each View overwrites the previous
                // picture.
                var path = Path.Combine(Path.GetTempPath(), "quametix-report-screenshot.jpg");
                File.WriteAllBytes(path, jpg);
                // Shell execute opens the file with whatever program is associated with .jpg.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowStatus("The picture cannot be shown: " + ex.Message, false);
            }
        }

        /// <summary>The picture entry as text - the spelled out size, never the encoded picture itself.</summary>
        private static string DescribeScreenshot(Dictionary<string, object> data)
        {
            var text = data["screenshot"].ToString();
            // The preview and service texts are short descriptions. A Base64 picture is far longer
            // than 200 characters and is shown only as a placeholder.
            return text.Length < 200 ? text : "(attached picture)";
        }

        /// <summary>The report as readable text - shown in the preview and written into a saved file.</summary>
        private string BuildText(Dictionary<string, object> d)
        {
            var sb = new StringBuilder();
            // Relies on kind, title, contact, body and sysinfo, which BuildSubmission always adds.
            // The optional sections below appear only when their key exists.
            sb.AppendLine((d["kind"].ToString() == "feature" ? "FEATURE REQUEST" : "BUG REPORT") + ": " + d["title"]);
            sb.AppendLine("Contact: " + (d["contact"].ToString().Length > 0 ? d["contact"] : "(none)"));
            // Machine name and fingerprint are read live, not taken from the dictionary.
            sb.AppendLine("Computer: " + Environment.MachineName + "  fingerprint " + LicenseManager.Fingerprint);
            sb.AppendLine();
            sb.AppendLine(d["body"].ToString());
            sb.AppendLine();
            sb.AppendLine("---- THIS COMPUTER ----");
            sb.AppendLine(d["sysinfo"].ToString());
            if (d.ContainsKey("selftest"))
            {
                sb.AppendLine();
                sb.AppendLine("---- SYSTEM SELF-TEST ----");
                sb.AppendLine(d["selftest"].ToString());
            }
            if (d.ContainsKey("diagnostics"))
            {
                sb.AppendLine();
                sb.AppendLine("---- DIAGNOSTICS ----");
                // Diagnostics may contain mixed line endings, so they are normalised to CRLF as in
                // the constructor.
                sb.AppendLine(d["diagnostics"].ToString().Replace("\r\n", "\n").Replace("\n", "\r\n"));
            }
            if (d.ContainsKey("log"))
            {
                sb.AppendLine();
                sb.AppendLine("---- PROTECTION LOG ----");
                // Only LF is expanded here, because ReadLogTail already collapsed CRLF to LF.
                sb.AppendLine(d["log"].ToString().Replace("\n", "\r\n"));
            }
            if (d.ContainsKey("screenshot"))
            {
                sb.AppendLine();
                sb.AppendLine("---- SCREENSHOT ----");
                sb.AppendLine(DescribeScreenshot(d));
            }
            return sb.ToString();
        }

        private void ShowPreview()
        {
            // Gather(true) in the text below may block while Diag builds the diagnostics the first
            // time. The preview then reuses the cached text.
            using (var form = new Form { Text = "What will be sent", Width = 760, Height = 600, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false })
            {
                form.Controls.Add(new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    WordWrap = false,
                    Font = new Font("Consolas", 9f),
                    BackColor = Color.White,
                    Text = BuildText(Gather(true)) + "\r\n(plus: computer name " + Environment.MachineName + ", license fingerprint " + LicenseManager.Fingerprint + ", license key - for the ticket)"
                });
                form.Font = DialogFrame.Body;
                form.BackColor = Color.White;
                // Moves the text box into a padded white panel. The header is added after the
                // panel.
                var host = form.Controls[0];
                form.Controls.Remove(host);
                var pad = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(Theme.ScaleToPixels(20f), Theme.ScaleToPixels(14f), Theme.ScaleToPixels(20f), Theme.ScaleToPixels(20f)) };
                pad.Controls.Add(host);
                form.Controls.Add(pad);
                var header = DialogFrame.CreateHeader("doc", form.Text, "Exactly what goes to Quametix AI Security with this report.");
                header.Height = header.GetPreferredHeight(form.ClientSize.Width);
                form.Controls.Add(header);
                DialogFrame.FitToScreen(form);
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// A title must be non-blank, and the description needs at least 10 characters after
        /// trimming. The first failure moves focus to the box at fault.
        /// </summary>
        private bool Validate()
        {
            if (titleBox.Text.Trim().Length == 0)
            {
                ShowStatus("Please give it a short title.", false);
                titleBox.Focus();
                return false;
            }
            if (descriptionBox.Text.Trim().Length < 10)
            {
                ShowStatus("Please describe it in a few words.", false);
                descriptionBox.Focus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// The same label serves success and error messages: green when ok, red otherwise.
        /// </summary>
        private void ShowStatus(string text, bool ok)
        {
            statusLabel.Text = text;
            statusLabel.ForeColor = ok ? Color.FromArgb(0, 120, 50) : Color.FromArgb(200, 0, 0);
        }

        /// <summary>Self-test and diagnostics are built in the background, then the report is sent -
        /// the screen is not blocked meanwhile.</summary>
        private void Send()
        {
            if (!Validate()) return;
            try { SettingsStore.WriteSetting("FeedbackContact", contactBox.Text.Trim()); } catch { }
            // Gathered on the UI thread, so the worker only touches this dictionary and never
            // reads controls.
            var data = Gather(false);
            // The checkbox states are copied to locals for the same reason, before the worker
            // starts.
            bool selfTest = attachSelfTestBox.Checked, diag = attachDiagnosticsBox.Checked;
            sendButton.Enabled = false;
            ShowStatus(selfTest ? "Running the system self-test (about 10 s), then sending..." : "Sending...", true);
            Cursor = Cursors.WaitCursor;
            // Disabling the Send button guards against a second send until the worker re-enables
            // it on success or failure.
            var worker = new Thread(delegate ()
            {
                Exception network = null;
                try
                {
                    if (selfTest)
                    {
                        // A self-test failure becomes text in the report, so the report is still
                        // sent.
                        try { data["selftest"] = ProblemReporter.RedactUserNames(SelfTestChecks.BuildReportWithService()); }
                        catch (Exception ex) { data["selftest"] = "(self-test failed: " + ex.Message + ")"; }
                    }
                    // Fills the shared diagnostics cache, the same one Diag uses, if the preview
                    // has not built it already.
                    if (diag) { if (diagnostics == null) try { diagnostics = ReportBuilder.BuildSupportReport(); } catch (Exception ex) { diagnostics = "(diagnostics failed: " + ex.Message + ")"; } data["diagnostics"] = diagnostics; }
                    // Trimming happens after the self-test and diagnostics are added, so the size
                    // check covers everything that will be sent.
                    TrimPayload(data);
                    // BeginInvoke throws if the form's handle is gone, for example after the user
                    // closed the dialog. Those errors are swallowed because there is nothing left
                    // to update.
                    try { BeginInvoke((Action)delegate { ShowStatus("Sending...", true); }); } catch { }
                    // The 60 is passed to RelayClient along with the data. Any exception from the
                    // call lands in the outer catch blocks below.
                    var result = RelayClient.SendRequest(data, 60, false);
                    object t;
                    string ticket = result.TryGetValue("ticket", out t) && t != null ? t.ToString() : null;
                    object e;
                    // No ticket means failure. The server's error entry is shown if there is one,
                    // otherwise a generic message.
                    string error = ticket == null ? (result.TryGetValue("error", out e) && e != null ? e.ToString() : "no ticket number came back") : null;
                    try
                    {
                        BeginInvoke((Action)delegate
                        {
                            Cursor = Cursors.Default;
                            sendButton.Enabled = true;
                            if (ticket != null)
                            {
                                MessageDialogs.Show(this, "Thank you! Your " + (featureRadio.Checked ? "feature request" : "bug report") + " was received.\n\nTicket number: " + ticket + "\n(please quote it if you contact us about this)", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                // Setting DialogResult to OK tells the caller the report was
                                // delivered.
                                DialogResult = DialogResult.OK;
                                Close();
                            }
                            else
                                ShowStatus("Not sent: " + error + "\nYou can save the report as a file and send it by e-mail instead.", false);
                        });
                    }
                    catch { }
                    // Leaves the thread so the failure path below runs only when an exception was
                    // caught.
                    return;
                }
                catch (RelayClient.CertificateTrustException) { network = new Exception("the Quametix server's certificate is not confirmed yet (Help > License > Check license confirms it)"); }
                catch (Exception ex)
                {
                    network = ex;
                }
                // Failure path: re-enable the form and suggest saving to a file. A certificate
                // problem arrives here with its own explanatory message.
                try { BeginInvoke((Action)delegate { Cursor = Cursors.Default; sendButton.Enabled = true; ShowStatus("Not sent: " + network.Message + "\nYou can save the report as a file and send it by e-mail instead.", false); }); }
                catch { }
            });
            // A background thread does not keep the process alive if the application exits during
            // a send.
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>Saves the report as a text file - the self-test and diagnostics are added first if their checkboxes are on.</summary>
        private void SaveAsFile()
        {
            if (!Validate()) return;
            // The default file name carries the kind and the local date and time to the minute.
            using (var dlg = new SaveFileDialog { Filter = "Text file (*.txt)|*.txt", FileName = "Quametix-" + (featureRadio.Checked ? "feature-request" : "bug-report") + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Built after the file is chosen, so cancelling the save dialog skips the
                // self-test and diagnostics entirely.
                var data = Gather(false);
                // Unlike Send, the self-test runs here on the UI thread, and the form is blocked
                // until it finishes.
                if (attachSelfTestBox.Checked)
                {
                    Cursor = Cursors.WaitCursor;
                    try
                    {
                        data["selftest"] = ProblemReporter.RedactUserNames(SelfTestChecks.BuildReportWithService());
                    }
                    catch (Exception ex)
                    {
                        data["selftest"] = "(self-test failed: " + ex.Message + ")";
                    }
                    finally
                    {
                        Cursor = Cursors.Default;
                    }
                }
                // Uses the shared diagnostics cache, so a preview earlier in the session avoids
                // building them again.
                if (attachDiagnosticsBox.Checked) data["diagnostics"] = Diag();
                // The saved text repeats the computer line at the end. It is written as UTF-8.
                File.WriteAllText(dlg.FileName, BuildText(data) + "\r\nComputer: " + Environment.MachineName + "  fingerprint " + LicenseManager.Fingerprint + "\r\n", Encoding.UTF8);
                byte[] jpg = PictureToSend();
                // An empty array (checkbox on but no capture) writes no picture file.
                if (jpg != null && jpg.Length == 0) jpg = null;
                // The picture goes next to the text file with the same base name and a .jpg
                // extension, overwriting any file there.
                if (jpg != null) File.WriteAllBytes(Path.ChangeExtension(dlg.FileName, ".jpg"), jpg);
                ShowStatus("Saved: " + dlg.FileName + (jpg != null ? " (+ .jpg " + (pastedJpeg != null ? "pasted image" : "screenshot") + ")" : ""), true);
            }
        }
    }
}
