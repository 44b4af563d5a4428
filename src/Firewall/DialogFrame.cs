/*
 * Wraps an existing WinForms Form in a themed frame. Create sets the form's font and colours and
 * returns a frame, and the chaining methods record header settings, bar buttons and an optional
 * stretch control. Layout then moves the form's own controls into a scrolling content panel under
 * an OptionCard header, puts the buttons in an ActionBar at the bottom, and sizes the form to the
 * work area. The static helpers restyle controls recursively, grow wrapping labels, and owner-draw
 * group boxes, chips and buttons through Paint handlers; per-button state lives in a weak table
 * that painting and the bar both read. ShowDialogSelfTest runs scripted dialogs through Layout and
 * returns 0 only when each logged check passes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using App.Controls;

// The shared dialog frame: a header, the dialog's own controls in a scrolling content panel,
// and its buttons in a bar at the bottom. Also draws the themed buttons, chips and group boxes.
namespace Firewall
{
    internal sealed class DialogFrame
    {
        /// <summary>
        /// Regular 9 pt font from Theme's cache. Create and Layout compare the form's font against
        /// it, and NormalizeFont moves other non-monospace fonts to its family.
        /// </summary>
        public static Font Body
        {
            get { return Theme.GetCachedFont(9f, FontStyle.Regular); }
        }
        /// <summary>
        /// Each colour below is built once from a packed RGB integer through Theme.ColorFromRgb.
        /// Which role uses which one is decided in GetChipColors, ApplyTheme and OnButtonPaint.
        /// </summary>
        public static readonly Color LinkColor = Theme.ColorFromRgb(3108822);
        public static readonly Color ActiveLinkColor = Theme.ColorFromRgb(2449597); // link hovered: a fixed darker step
        public static readonly Color DangerFill = Theme.ColorFromRgb(15266045);
        public static readonly Color TextColor = Theme.ColorFromRgb(1909811);
        public static readonly Color MutedTextColor = Theme.ColorFromRgb(6121080);
        public static readonly Color DisabledFill = Theme.ColorFromRgb(14672874);
        public static readonly Color PaleFill = Theme.ColorFromRgb(16448509);
        public static readonly Color OutlineColor = Theme.ColorFromRgb(12963032);
        public static readonly Color AccentColor = Theme.ColorFromRgb(12986408);
        public static readonly Color AccentFill = Theme.ColorFromRgb(16641260);
        public static readonly Color CautionFill = Theme.ColorFromRgb(11692544);
        public static readonly Color WarningFill = Theme.ColorFromRgb(16774368);
        public static readonly Color NeutralFill = Theme.ColorFromRgb(15593717);
        public static readonly Color SuccessFill = Theme.ColorFromRgb(3046706);
        public static readonly Color InfoFill = Theme.ColorFromRgb(15267305);
        public static readonly Color SelectionFill = Theme.ColorFromRgb(8081353);
        public static readonly Color NotesFill = Theme.ColorFromRgb(16184061);

        public static Font BodyBold
        {
            // Same family and size as Body, bold.
            get { return Theme.GetCachedFont(9f, FontStyle.Bold); }
        }

        // Pixels at the design DPI (96), scaled to the monitor.
        private static int Px(float pixels)
        {
            // Every margin, bar height, chip padding and radius in this class goes through here,
            // so none of them stay fixed at 96 DPI.
            return Theme.ScaleToPixels(pixels);
        }

        public static Font ChipFont
        {
            // The font used both to measure chips and to draw them, so MeasureChip and DrawChip
            // agree on width.
            get { return Theme.GetCachedFont(8.25f, FontStyle.Bold); }
        }

        // Returns the background and the text colour of a chip.
        public static void GetChipColors(Level level, out Color background, out Color text)
        {
            // Each known level maps to a fixed background and text pair. Any other Level value
            // falls to the neutral fill with muted text, so both out parameters are assigned on
            // every path.
            switch (level)
            {
                case Level.Low:
                    background = DangerFill;
                    text = LinkColor;
                    break;
                case Level.Medium:
                    background = InfoFill;
                    text = SuccessFill;
                    break;
                case Level.Elevated:
                    background = WarningFill;
                    text = CautionFill;
                    break;
                case Level.High:
                    background = AccentFill;
                    text = AccentColor;
                    break;
                default:
                    background = NeutralFill;
                    text = MutedTextColor;
                    break;
            }
        }

        // Size of the pill that DrawChip draws for this text.
        public static Size MeasureChip(string text)
        {
            // A null or empty text is measured as one space, so an empty chip still gets a normal
            // width. NoPadding drops TextRenderer's side padding, so the width is the glyphs
            // alone.
            int width = TextRenderer.MeasureText(
                string.IsNullOrEmpty(text) ? " " : text,
                ChipFont,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // The extra 18 design pixels cover DrawChip's 8-pixel text inset on each side plus a
            // small gap. Height is fixed, so chips in one row line up. At 96 DPI, text 40 px wide
            // gives a 58 x 18 chip.
            return new Size(width + Px(18f), Px(18f));
        }

        // Pill body in bounds, text centred with ellipsis cut if it does not fit.
        public static void DrawChip(Graphics graphics, Rectangle bounds, string text, Level level)
        {
            Color background, foreground;
            GetChipColors(level, out background, out foreground);

            // The caller's smoothing mode is saved and put back after the fill, so later drawing
            // on the same Graphics is not antialiased by surprise.
            SmoothingMode previous = graphics.SmoothingMode;
            Theme.ApplySmoothing(graphics);
            // Width and height minus one keep the antialiased edge inside bounds. A radius of half
            // the height gives fully round ends.
            using (GraphicsPath path = Theme.CreateRoundedPath(new RectangleF(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1), (bounds.Height - 1) / 2f))
            {
                using (SolidBrush brush = new SolidBrush(background))
                {
                    graphics.FillPath(brush, path);
                }
            }
            graphics.SmoothingMode = previous;

            // The text sits 8 px in from each end. Math.Max(1, ...) keeps the width positive for
            // very narrow bounds, and a null text is drawn as empty.
            TextRenderer.DrawText(
                graphics,
                text ?? "",
                ChipFont,
                new Rectangle(bounds.X + Px(8f), bounds.Y, Math.Max(1, bounds.Width - Px(16f)), bounds.Height),
                foreground,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        // ---- dialog frame -------------------------------------------------------------------

        public DialogFrame WithHeaderKind(Mode2 kind)
        {
            // Fluent setter: passes the kind to the header's State and returns the frame, so calls
            // can chain after Create.
            header.State = kind;
            return this;
        }

        public DialogFrame WithBackground(Color color)
        {
            // Passes the colour to the header's TitleColor and returns the frame for chaining.
            header.TitleColor = color;
            return this;
        }

        public DialogFrame WithBorder(Color color)
        {
            // Passes the colour to the header's PurposeColor and returns the frame for chaining.
            header.PurposeColor = color;
            return this;
        }

        public OptionCard Header
        {
            // The OptionCard built in the constructor. It is only added to the form, docked to the
            // top, by Layout.
            get { return header; }
        }

        // The panel holding what was on the dialog before the frame. Null until Layout,
        // which is also where it is built.
        public Panel Content { get; private set; }

        // The button bar. Null until Layout, and stays null when no buttons were given.
        public ActionBar Bar { get; private set; }

        /// <summary>
        /// The form being framed. It is set once by the constructor; Layout reads and rearranges
        /// its controls.
        /// </summary>
        private readonly Form dialog;
        private readonly OptionCard header;
        /// <summary>
        /// Set by SetScrollAnchor. It only takes effect if it is a top-level control of the form
        /// when Layout runs, because only then does it end up directly inside Content.
        /// </summary>
        private Control stretchControl;
        /// <summary>
        /// Lower bound for the stretch control's height when the content panel shrinks.
        /// </summary>
        private int stretchMinHeight;
        /// <summary>
        /// The stretch control's height as Layout left it. RelayoutStretch adds the panel's growth
        /// to this.
        /// </summary>
        private int stretchBaseHeight;
        /// <summary>
        /// Content height Layout computed for the moved controls. RelayoutStretch measures growth
        /// as the panel's client height minus this.
        /// </summary>
        private int designedContentHeight;
        /// <summary>
        /// When true before Layout, the form becomes sizable, with width pinned by equal minimum
        /// and maximum widths.
        /// </summary>
        public bool IsResizable;
        /// <summary>
        /// When true, Layout themes the form's controls and reflows their labels before measuring
        /// them, so grown labels count in the content height.
        /// </summary>
        public bool IsBare;
        /// <summary>
        /// Buttons for the bar's left and right sides, in the order given. Layout detaches them
        /// from their current parents before moving the rest of the form.
        /// </summary>
        private readonly List<Control> leadingButtons = new List<Control>();
        private readonly List<Control> trailingButtons = new List<Control>();
        /// <summary>
        /// Each control that sits below the stretch control, paired with its Top at Layout time.
        /// RelayoutStretch offsets them from those stored values, not from their current Top.
        /// </summary>
        private readonly List<KeyValuePair<Control, int>> belowStretch = new List<KeyValuePair<Control, int>>();

        public DialogFrame AddLeadingButtons(params Control[] cs)
        {
            // Null entries are dropped, so callers can pass optional buttons directly. Order is
            // kept, and it is the order Layout hands them to the bar.
            leadingButtons.AddRange(cs.Where(delegate(Control control)
            {
                return control != null;
            }));
            return this;
        }

        public DialogFrame AddTrailingButtons(params Control[] cs)
        {
            trailingButtons.AddRange(cs.Where(delegate(Control control)
            {
                return control != null;
            }));
            return this;
        }

        public DialogFrame SetScrollAnchor(Control control, int minHeight)
        {
            // Only recorded here. Layout checks later that the control really ended up in the
            // content panel.
            stretchControl = control;
            stretchMinHeight = minHeight;
            return this;
        }

        private DialogFrame(Form form, string glyph, string title, string purpose)
        {
            dialog = form;
            // Null header strings become empty, so the OptionCard never holds null text.
            header = new OptionCard { Glyph = glyph ?? "", Title = title ?? "", Purpose = purpose ?? "" };
        }

        public static DialogFrame Create(Form form, string glyph, string title, string purpose)
        {
            // Set before any controls are added through the frame, so controls that leave Font and
            // colours unset pick up the form's values as ambient properties.
            form.Font = Body;
            form.BackColor = Color.White;
            form.ForeColor = TextColor;
            return new DialogFrame(form, glyph, title, purpose);
        }

        // Moves what is on the dialog into a scrolling content panel under the header and the
        // given buttons into a bar at the bottom, then sizes the dialog to fit the screen.
        public void Layout()
        {

            // Enter and Esc are read before any control moves, so they can be put back at the end
            // if moving the buttons left the form's properties empty.
            Form form = dialog;
            IButtonControl acceptButton = form.AcceptButton;
            IButtonControl cancelButton = form.CancelButton;

            // Layout is suspended for the whole rearrangement and resumed once at the end, so
            // moving dozens of controls does not lay the form out each time.
            form.SuspendLayout();

            // Font and colours are applied again if the caller changed the font after Create. The
            // size comparison allows 0.01 pt for float rounding.
            if (form.Font.Name != Body.Name || Math.Abs(form.Font.Size - Body.Size) > 0.01f)
            {
                form.Font = Body;
                form.BackColor = Color.White;
                form.ForeColor = TextColor;
            }

            // Only trailing Button controls that are not yet styled are styled here. The form's
            // AcceptButton gets Phase.Starting, drawn as the filled primary button; the others get
            // default(Phase), which OnButtonPaint paints as Running. Leading buttons are styled
            // later, when ApplyTheme reaches the bar.
            foreach (Control control in trailingButtons)
            {
                Button button = control as Button;
                if (button == null || IsStyled(button)) continue;
                StyleButton(button, form.AcceptButton == button ? Phase.Starting : default(Phase));
            }

            // Bar buttons are detached from wherever they sit, whether the form or a nested panel.
            // This keeps them out of the control snapshot below and out of the bounding box.
            foreach (Control control in leadingButtons.Concat(trailingButtons))
            {
                if (control.Parent != null)
                    control.Parent.Controls.Remove(control);
            }

            if (IsBare)
            {
                ApplyTheme(form);
                LayoutLabels(form);
            }

            // A snapshot is taken because the move loop below removes controls from form.Controls
            // while walking them.
            List<Control> controls = form.Controls.Cast<Control>().ToList();

            // How far a group box's children sit from its left edge.
            var groupInsets = new Dictionary<Control, int>();
            foreach (Control control in controls)
            {
                if (control is GroupBox && control.Controls.Count > 0)
                    groupInsets[control] = Math.Max(0, control.Controls.Cast<Control>().Min(delegate(Control child) { return child.Left; }));
            }

            // Bounding box of all top-level controls. The left edge adds each group box's inset,
            // so its children, not its border, line up with the margin. A box at Left 12 with
            // inset 12 counts as 24.
            int left = int.MaxValue, top = int.MaxValue, right = 0, bottom = 0;
            foreach (Control control in controls)
            {
                int inset;
                groupInsets.TryGetValue(control, out inset);
                left = Math.Min(left, control.Left + inset);
                top = Math.Min(top, control.Top);
                right = Math.Max(right, control.Right);
                bottom = Math.Max(bottom, control.Bottom);
            }
            // With no controls, the extremes would stay at int.MaxValue. Resetting left and top to
            // 0 makes the shifts plain margins instead.
            if (controls.Count == 0)
            {
                left = 0;
                top = 0;
            }
            // These shifts move the bounding box to 20, 14 design pixels. At 96 DPI, a first label
            // at 12, 10 gives shiftX 8 and shiftY 4.
            int shiftX = Px(20f) - left;
            int shiftY = Px(14f) - top;

            // The Fill panel is added to the form before the header and bar. WinForms docks
            // later-added controls first, so the header takes the top, the bar the bottom, and
            // this panel the rest. AutoScrollMargin leaves 16 px below the last control when it
            // scrolls.
            Panel content = Content = new Panel
            {
            AutoScroll = true,
            AutoScrollMargin = new Size(0, Px(16f)),
            BackColor = Color.White,
            Dock = DockStyle.Fill
            };

            content.SuspendLayout();
            // Each control is moved into the panel with the shifts applied. A group box is then
            // pulled left by its inset and widened by the same amount, so its right edge stays
            // put: a box at Left 32 after the shift with inset 12 ends at Left 20, 12 px wider.
            foreach (Control control in controls)
            {
                form.Controls.Remove(control);
                control.Left += shiftX;
                control.Top += shiftY;

                int inset;
                if (groupInsets.TryGetValue(control, out inset))
                {
                    control.Left -= inset;
                    control.Width += inset;
                }
                content.Controls.Add(control);
            }

            // Content height is the lowest bottom after the shift plus 16 and 6 px of margin. For
            // example, bottom 50 with shiftY 4 gives 76 at 96 DPI. Width is at least the current
            // client width, or the rightmost edge plus a 20 px right margin.
            int contentHeight = controls.Count == 0 ? 0 : bottom + shiftY + Px(16f) + Px(6f);
            int width = Math.Max(
            form.ClientSize.Width,
            (controls.Count == 0 ? 0 : right + shiftX) + Px(20f));

            ActionBar bar = null;
            // The bar only exists when some button was given, so Bar stays null otherwise. Its
            // MinWidth can widen the dialog.
            if (leadingButtons.Count + trailingButtons.Count > 0)
            {
                bar = Bar = new ActionBar();
                foreach (Control control in leadingButtons) bar.AddLeft(control);
                foreach (Control control in trailingButtons) bar.AddRight(control);
                width = Math.Max(width, bar.MinWidth);
            }

            // Sizing follows the screen of the active form, or of the cursor (see GetWorkArea).
            Rectangle workArea = GetWorkArea(form);

            // The border style is changed before the frame sizes are read just below, so they
            // reflect the sizable frame.
            if (IsResizable)
            {
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.MaximizeBox = false;
            }
            // Frame thickness is the difference between the outer and client size. When it reads
            // zero or less, fixed design-pixel guesses of 39 and 16 stand in.
            int borderWidth = form.Width - form.ClientSize.Width;
            int borderHeight = form.Height - form.ClientSize.Height;
            if (borderHeight <= 0)
                borderHeight = Px(39f);
            if (borderWidth <= 0)
                borderWidth = Px(16f);
            int maxWidth = workArea.Width - borderWidth;
            int maxHeight = workArea.Height - borderHeight;
            // Never wider than the screen.
            width = Math.Min(width, maxWidth);
            // Header height depends on width because its text wraps, so it is measured after the
            // width is clamped.
            int headerHeight = header.GetPreferredHeight(width);
            // Same 56 design pixels CreateBar uses.
            int barHeight = bar != null ? Px(56f) : 0;
            int height = headerHeight + contentHeight + barHeight;
            // A dialog taller than the work area is clamped. Spare is how far the stretch control
            // can shrink to its minimum. The scrollbar width is added only if the content still
            // overflows after giving that up. For example, with a stretch control of 140 and a
            // minimum of 100, spare is 40, so an overflow of 30 adds no scrollbar width.
            if (height > maxHeight)
            {
                height = maxHeight;
                // Room the stretch control can give up before the content has to scroll.
                int spare = (stretchControl != null && stretchControl.Parent == content)
                ? stretchControl.Height - stretchMinHeight
                : 0;
                if (headerHeight + contentHeight - spare + barHeight > maxHeight)
                width = Math.Min(maxWidth,
                width + SystemInformation.VerticalScrollBarWidth);
            }

            header.Dock = DockStyle.Top;
            // The header height is measured again at the final width, which may include the
            // scrollbar allowance.
            header.Height = header.GetPreferredHeight(width);

            // The client size is set before the panels are added, so they dock into the final
            // area.
            form.ClientSize = new Size(width, height);
            form.Controls.Add(content);
            form.Controls.Add(header);
            if (bar != null)
            {
                bar.Dock = DockStyle.Bottom;
                bar.Height = barHeight;
                form.Controls.Add(bar);
            }

            if (IsResizable)
            {
                // Minimum and maximum width both equal the current width, so only the height can
                // be dragged. The minimum height leaves 160 px of content, unless the form is
                // already smaller. The maximum lies well past the virtual screen, so the height is
                // effectively unbounded.
                form.MinimumSize = new Size(
                form.Width,
                Math.Min(form.Height, header.Height + barHeight + borderHeight + Px(160f)));

                form.MaximumSize = new Size(
                form.Width,
                Math.Max(form.Height, SystemInformation.VirtualScreen.Height + Px(200f)));
            }

            // Stretch handling is wired only when the control is directly in the content panel.
            // Every other control whose Top is at or below the stretch control's bottom is
            // recorded with that Top, and the panel's Resize re-runs RelayoutStretch.
            if (stretchControl != null && stretchControl.Parent == content)
            {
                stretchBaseHeight = stretchControl.Height;
                designedContentHeight = contentHeight;
                foreach (Control control in content.Controls)
                {
                    if (control == stretchControl || control.Top < stretchControl.Bottom) continue;
                    belowStretch.Add(new KeyValuePair<Control, int>(control, control.Top));
                }
                content.Resize += OnContentResize;
            }

            // Theming runs after the controls are in place. Theming the bar styles the leading
            // buttons and any others not yet styled, with Phase.Idle.
            ApplyTheme(content);
            if (bar != null)
                ApplyTheme(bar);

            // Enter and Esc stay on the buttons the dialog chose.
            if (acceptButton != null && form.AcceptButton == null) form.AcceptButton = acceptButton;
            if (cancelButton != null && form.CancelButton == null) form.CancelButton = cancelButton;

            // The inner panel resumes without layout, then the form resumes with layout, so both
            // are laid out in one pass.
            content.ResumeLayout(false);
            form.ResumeLayout(true);

            // The first stretch pass runs once the client size is final, so the stretch control
            // already fits the real panel height.
            if (stretchControl != null)
                RelayoutStretch();
        }

        internal static int ShowDialogSelfTest()
        {
            // The harness collects result lines and a failure count. Log is bound as the logger,
            // and RunScenario as the runner for each build delegate below.
            DialogSelfTest test = new DialogSelfTest();
            test.lines = new List<string>();
            test.failures = 0;
            test.log = test.Log;
            test.createButton = CreateTestButton;
            Action<string, Func<Form, DialogFrame, IButtonControl[]>> run = test.RunScenario;

            // Each build delegate adds buttons to a 480 x 260 test form, configures the frame, and
            // returns the expected Enter and Esc buttons, where null means none. RunScenario
            // checks them after Layout.
            run("OK / Cancel in the bar", test.AddOkCancelButtons);
            run("a link on the left + OK / Cancel", test.AddDefaultsOkCancel);
            run("only Esc set (Enter left out on purpose)", test.AddSendCancel);
            run("one button for Enter and Esc (About / signature)", test.AddOkOnly);
            run("Enter = a button in the content (whitelist Add)", test.AddTextAndButtons);
            run("Enter = a button inside a section", test.AddSectionButton);
            run("Enter = Close (only button)", test.AddCloseOnly);
            run("three answers, Esc = Later, no Enter (port alert)", test.AddPortAlertButtons);
            run("no Enter / Esc set: none guessed", test.AddDeleteCancel);
            run("no bar at all", AddNoButtons);
            run("resizable with a Stretch control", test.AddListWithButtons);
            run("buttons in a panel moved to the bar", test.AddPanelButtons);

            string parseMessage;
            try
            {
                Form form = LicenceAgreement.BuildDialog(true);
                try
                {
                    Button accept = form.AcceptButton as Button;
                    Button cancel = form.CancelButton as Button;
                    test.log(
                    accept != null && cancel != null && accept.Text == "I accept" && cancel.Text == "Decline" && accept.DialogResult == DialogResult.OK && cancel.DialogResult == DialogResult.Cancel,
                    "Licence agreement: Enter = I accept, Esc = Decline ("
                    + (accept != null ? accept.Text : "none") + " / "
                    + (cancel != null ? cancel.Text : "none") + ")");
                }
                finally
                {
                    if (form != null) ((IDisposable) form).Dispose();
                }
            }
            catch (System.Exception ex)
            {
                test.log(false, "Licence agreement: exception " + ex.Message);
            }

            try
            {
                // The error report form must map Enter to a Yes button and Esc to a No button. The
                // captions are only logged.
                ErrorReportForm form = new ErrorReportForm("Self-test error", "System.Exception: self-test\n   at nowhere");
                try
                {
                    Button accept = form.AcceptButton as Button;
                    Button cancel = form.CancelButton as Button;
                    test.log(
                    accept != null && cancel != null && accept.DialogResult == DialogResult.Yes && cancel.DialogResult == DialogResult.No,
                    "Something went wrong: Enter = Send bug report, Esc = Don't send ("
                    + (accept != null ? accept.Text : "none") + " / "
                    + (cancel != null ? cancel.Text : "none") + ")");
                }
                finally
                {
                    if (form != null) ((IDisposable) form).Dispose();
                }
            }
            catch (System.Exception ex)
            {
                test.log(false, "Something went wrong: exception " + ex.Message);
            }

            try
            {
                // The message from Parse is logged whether or not parsing succeeded.
                WeeklySchedule schedule = WeeklySchedule.Parse("Mon,Tue,Wed,Thu,Fri,Sat 08:00-12:00, 13:00-17:30", out parseMessage);
                test.log(schedule != null, "Hours of Use sample plan parsed (" + parseMessage + ")");

                // The hours summary is measured at a 472 px wrap width, under Body and under the
                // WinForms default font, and must fit in 58 px of height in both.
                string note = WinFwView.RuleDialog.HoursSummary(schedule, false, false, true);
                foreach (Font font in new Font[] { Body, Control.DefaultFont })
                {
                    Size size = TextRenderer.MeasureText(note, font, new Size(472, int.MaxValue), TextFormatFlags.WordBreak);
                    test.log(size.Height <= 58,
                        "Hours of Use note fits (" + font.Name + " " + font.SizeInPoints + " pt: "
                        + size.Height + " of " + 58 + " px): " + note);
                }
            }
            catch (System.Exception ex)
            {
                test.log(false, "Hours of Use note: exception " + ex.Message);
            }

            // ForegroundDialogGuard.SelfTest is logged after the summary line. A failure there
            // still raises the failure count and so changes the return value.
            test.lines.Add("");
            test.lines.Add(test.failures == 0 ? "ALL PASSED" : test.failures + " FAILED");
            List<string> guardFailures = ForegroundDialogGuard.SelfTest();
            test.log(guardFailures.Count == 0, "notification click: dialog to the front once"
                                 + (guardFailures.Count == 0 ? "" : " - " + string.Join("; ", guardFailures.ToArray())));
            try
            {
                // The result lines go to a text file in the temp folder. A write error is ignored,
                // so the exit code is still returned.
                File.WriteAllLines(Path.Combine(Path.GetTempPath(), "quametix-selftest-dialogframe.txt"), test.lines.ToArray());
            }
            catch
            {
            }
            return test.failures == 0 ? 0 : 1;
        }

        // ---- variable content + autoscroll ------------------------------------------

        // Grows the stretch control with the content panel and moves what sits below it along.
        private void RelayoutStretch()
        {
            // The stretch control takes the panel's growth beyond the designed content height, but
            // never goes below its minimum. At 96 DPI, with a designed height of 300, a client
            // height of 360 and a base of 140, it becomes 200. A client height of 200 would give
            // 40, clamped to 100.
            Panel content = Content;
            if (content == null || stretchControl == null) return;
            int extra = content.ClientSize.Height - designedContentHeight;
            int newHeight = Math.Max(stretchMinHeight, stretchBaseHeight + extra);
            int grown = newHeight - stretchBaseHeight;
            // AutoScrollPosition.Y is zero or negative once the panel is scrolled. Adding it
            // places the controls below at their logical Top plus the growth, in the scrolled
            // client coordinates that Top uses.
            int scroll = content.AutoScrollPosition.Y;
            if (stretchControl.Height != newHeight) stretchControl.Height = newHeight;
            foreach (KeyValuePair<Control, int> entry in belowStretch)
                entry.Key.Top = entry.Value + grown + scroll;
            // Laying out again updates the panel's scroll range for the new extent.
            content.PerformLayout();
        }

        // ---- window management -----------------------------------------------

        public static Rectangle GetWorkArea(Control control)
        {
            // Another active form decides the screen. With no active form, or when the control
            // itself is the active one, the cursor's screen is used.
            Rectangle area;
            try
            {
                Form active = Form.ActiveForm;
                area = (active != null && active != control)
                    ? Screen.FromControl(active).WorkingArea
                    : Screen.FromPoint(Cursor.Position).WorkingArea;
            }
            catch
            {
                // Any failure reading the screens falls back to a fixed rectangle at the origin.
                area = new Rectangle(0, 0, 1024, 728);
            }
            return area;
        }

        public static void FitToScreen(Form form)
        {
            Rectangle area = GetWorkArea(form);
            // The form only ever shrinks to the work area, never grows.
            int width = Math.Min(form.Width, area.Width);
            int height = Math.Min(form.Height, area.Height);
            if (width != form.Width || height != form.Height)
                form.Size = new Size(width, height);
            // A minimum size larger than the work area is clamped as well, so it cannot hold the
            // form larger than the screen.
            if (form.MinimumSize.Width > area.Width || form.MinimumSize.Height > area.Height)
                form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, area.Width), Math.Min(form.MinimumSize.Height, area.Height));
        }

        // Grows fixed-size labels whose text wraps to more lines than they have room for, and
        // moves the controls below them down. Returns how much the content grew.
        public static int LayoutLabels(Control parent)
        {
            // Only undocked children are handled, in Top order. Docked children are placed by
            // their dock.
            int total = 0;
            List<Control> children = parent.Controls.Cast<Control>()
                .Where(delegate(Control child) { return child.Dock == DockStyle.None; })
                .OrderBy(delegate(Control child) { return child.Top; })
                .ToList();
            foreach (Control child in children)
            {
                int grow = 0;
                int top = child.Top;
                int height = child.Height;
                Label label = child as Label;
                if (label != null)
                {
                    // Only fixed-size, non-ellipsis, borderless labels with text and a positive
                    // width are grown. Their preferred height is measured at their current width.
                    if (!label.AutoSize && !label.AutoEllipsis && label.BorderStyle == BorderStyle.None && !string.IsNullOrEmpty(label.Text) && label.Width > 0)
                    {
                        int preferred = label.GetPreferredSize(new Size(label.Width, 0)).Height;
                        if (preferred > label.Height)
                        {
                            // The label grows to fit, and the siblings below move by that
                            // difference plus 4 px of spacing.
                            int difference = preferred - label.Height;
                            label.Height = preferred;
                            grow = difference + Px(4f);
                        }
                    }
                }
                else if (child is GroupBox || (child.GetType() == typeof(Panel) && !((Panel) child).AutoScroll))
                {
                    // Group boxes and exact Panel instances that do not scroll are reflowed
                    // recursively. They grow by whatever their own contents grew; subclasses of
                    // Panel are not entered.
                    grow = LayoutLabels(child);
                    if (grow > 0) child.Height += grow;
                }

                if (grow > 0)
                {
                    // The threshold uses the Top and height from before growing. Siblings starting
                    // within the first 12 px, such as a field on the same row, stay put. For
                    // example, a label at Top 10 and height 20 that grows by 22 sets a threshold
                    // of 22: a textbox at Top 10 stays, and a control at 40 moves to 62.
                    int threshold = top + Math.Min(height, Px(12f));
                    foreach (Control other in children)
                        if (other != child && other.Top >= threshold) other.Top += grow;
                    total += grow;
                }
            }
            return total;
        }

        public static TabStrip CreateTabStyler(TabControl tabs)
        {
            // Returns a new TabStrip bound to the given tab control.
            return new TabStrip(tabs);
        }

        /// <summary>
        /// Marks group boxes already styled, so StyleGroupBox hooks Paint once. Entries vanish with
        /// the box, so no removal is needed.
        /// </summary>
        private static readonly ConditionalWeakTable<GroupBox, GroupBoxState> styledGroupBoxes = new ConditionalWeakTable<GroupBox, GroupBoxState>();

        // Role and state of each styled button, so the painting and the bar both reach it.
        private static readonly ConditionalWeakTable<Button, ButtonState> buttonStates = new ConditionalWeakTable<Button, ButtonState>();

        // Buttons that draw the shield icon before their caption. Disposed removes a button again.
        private static readonly HashSet<Button> shieldButtons = new HashSet<Button>();

        /// <summary>
        /// Carries no data; its presence in the table is the mark.
        /// </summary>
        private sealed class GroupBoxState
        {
        }

        /// <summary>
        /// Shared by OnButtonPaint, the hover handlers and the role queries. IsDefault is true only
        /// when StyleButton picked the role itself from Phase.Idle; a later explicit role clears
        /// it.
        /// </summary>
        private sealed class ButtonState
        {
            public Phase Role;
            public bool IsHovered;
            public bool IsPressed;
            public bool IsDefault;

            // the button's own fill colour, else Empty
            public Color FillColor = Color.Empty;

            // the button's own text colour on a plain button, else Empty
            public Color TextColor = Color.Empty;
        }

        /// <summary>
        /// One per styled button. Its handlers update the shared ButtonState and repaint, so
        /// OnButtonPaint draws the hover and press looks.
        /// </summary>
        private sealed class ButtonHoverState
        {
            public ButtonState state;
            public Button button;

            public void OnHoverStart(object sender, EventArgs e)
            {
                state.IsHovered = true;
                button.Invalidate();
            }

            public void OnHoverEnd(object sender, EventArgs e)
            {
                // Leaving the button also clears the press, so dragging off while holding the
                // mouse does not leave it drawn pressed.
                state.IsHovered = false;
                state.IsPressed = false;
                button.Invalidate();
            }

            public void OnPressStart(object sender, MouseEventArgs e)
            {
                // Only the left button shows the pressed look.
                if (e.Button == MouseButtons.Left)
                {
                    state.IsPressed = true;
                    button.Invalidate();
                }
            }

            public void OnPressEnd(object sender, MouseEventArgs e)
            {
                state.IsPressed = false;
                button.Invalidate();
            }

            /// <summary>
            /// Focus and Enabled are read directly while painting, so these handlers just repaint.
            /// </summary>
            public void OnFocusGained(object sender, EventArgs e)
            {
                button.Invalidate();
            }

            public void OnFocusLost(object sender, EventArgs e)
            {
                button.Invalidate();
            }

            public void OnEnabledChanged(object sender, EventArgs e)
            {
                button.Invalidate();
            }
        }

        /// <summary>
        /// Test harness state: the result lines, the failure count, the logger and the button
        /// factory.
        /// </summary>
        private sealed class DialogSelfTest
        {
            public List<string> lines;
            public int failures;
            public Action<bool, string> log;
            public Func<string, int, int, DialogResult, Button> createButton;

            public void Log(bool passed, string message)
            {
                // Each result becomes one line starting "PASS" or "FAIL", and each FAIL raises the
                // failure count.
                lines.Add(((passed ? "PASS  " : "FAIL  ") + message));
                if (!passed) failures++;
            }

            public void RunScenario(string title, Func<Form, DialogFrame, IButtonControl[]> build)
            {
                try
                {
                    NoActivateForm form = new NoActivateForm
                    {
                        noActivate = true,
                        Text = title,
                        ClientSize = new Size(480, 260),
                        FormBorderStyle = FormBorderStyle.FixedDialog,
                        ShowInTaskbar = false
                    }
                    ;
                    try
                    {
                        // Every scenario starts from the same form: the frame, a header and one
                        // wrapping label, before the build delegate adds its buttons.
                        DialogFrame frame = DialogFrame.Create(form, "info", title, "Self-test dialog.");
                        form.Controls.Add(new Label
                        {
                            Left = 12,
                            Top = 10,
                            Width = 450,
                            Height = 40,
                            Text = "A line of text that the dialog shows above its fields."
                        }
                        );
                        IButtonControl[] expected = build.Invoke(form, frame);
                        // Every Button on the form, and one level down, is recorded with its
                        // DialogResult before Layout, so the check afterwards shows that moving
                        // them changed none.
                        Dictionary<Button, DialogResult> results = form.Controls.Cast<Control>().Concat(form.Controls.Cast<Control>().SelectMany(delegate(Control control) { return control.Controls.Cast<Control>(); })).OfType<Button>().ToDictionary(delegate(Button button) { return button; }, delegate(Button button) { return button.DialogResult; });
                        frame.Layout();
                        // Enter and Esc are checked right after Layout and again after reading
                        // Handle creates the window handle.
                        bool kept = form.AcceptButton == expected[0] && form.CancelButton == expected[1];
                        IntPtr handle = form.Handle;
                        kept = kept && (form.AcceptButton == expected[0]) && (form.CancelButton == expected[1]);
                        Func<IButtonControl, string> name = delegate(IButtonControl button) { return button == null ? "none" : ((Control) button).Text; }
                        ;
                        log(kept, title + ": Enter = " + name.Invoke(expected[0])
                            + ", Esc = " + name.Invoke(expected[1])
                            + " (after Apply: " + name.Invoke(form.AcceptButton) + " / "
                            + name.Invoke(form.CancelButton) + ")"
                            );
                        log(results.All(delegate(KeyValuePair<Button, DialogResult> entry) { return entry.Key.DialogResult == entry.Value; }), title + ": every button keeps its DialogResult");
                        Button enterButton = form.AcceptButton as Button;
                        // A bar Enter button must have the filled primary role. This check is
                        // skipped when Enter stays in the content.
                        if (enterButton != null && frame.Bar != null && enterButton.Parent == frame.Bar)
                            log(GetButtonRole(enterButton) == Phase.Starting,
                                title + ": the Enter button in the bar is the filled primary button");
                    }
                    finally
                    {
                        if (form != null) ((IDisposable) form).Dispose();
                    }
                }
                catch (System.Exception ex)
                {
                    log(false, title + ": exception " + ex.Message);
                }
            }

            public IButtonControl[] AddOkCancelButtons(Form form, DialogFrame frame)
            {
                Button ok = createButton.Invoke("OK", 280, 220, DialogResult.OK);
                Button cancel = createButton.Invoke("Cancel", 380, 220, DialogResult.Cancel);
                form.Controls.AddRange(new Control[] { ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Cancel comes before OK in the trailing list; this order is what the bar
                // receives.
                frame.AddTrailingButtons(new Control[] { cancel, ok });
                frame.IsBare = true;
                return new IButtonControl[] { ok, cancel };
            }

            public IButtonControl[] AddDefaultsOkCancel(Form form, DialogFrame frame)
            {
                // A leading button with no DialogResult, meant to end up on the bar's left side.
                Button defaults = createButton.Invoke("Defaults", 12, 220, DialogResult.None);
                Button ok = createButton.Invoke("OK", 280, 220, DialogResult.OK);
                Button cancel = createButton.Invoke("Cancel", 380, 220, DialogResult.Cancel);
                form.Controls.AddRange(new Control[] { defaults, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                frame.AddLeadingButtons(new Control[] { defaults })
                .AddTrailingButtons(new Control[] { cancel, ok });
                frame.IsBare = true;
                return new IButtonControl[] { ok, cancel };
            }

            public IButtonControl[] AddSendCancel(Form form, DialogFrame frame)
            {
                Button send = createButton.Invoke("Send", 280, 220, DialogResult.OK);
                Button cancel = createButton.Invoke("Cancel", 380, 220, DialogResult.Cancel);
                form.Controls.AddRange(new Control[] { send, cancel });
                form.CancelButton = cancel;
                frame.AddTrailingButtons(new Control[] { cancel, send });
                // No AcceptButton is set here; the expected null checks that Layout does not pick
                // one.
                return new IButtonControl[] { null, cancel };
            }

            public IButtonControl[] AddOkOnly(Form form, DialogFrame frame)
            {
                Button ok = createButton.Invoke("OK", 380, 220, DialogResult.OK);
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                // One button serves as both Enter and Esc.
                form.CancelButton = ok;
                frame.AddTrailingButtons(new Control[] { ok });
                frame.IsBare = true;
                return new IButtonControl[] { ok, ok };
            }

            public IButtonControl[] AddTextAndButtons(Form form, DialogFrame frame)
            {
                TextBox text = new TextBox { Left = 12, Top = 60, Width = 300 };
                Button add = createButton.Invoke("Add", 320, 58, DialogResult.None);
                Button ok = createButton.Invoke("OK", 280, 220, DialogResult.OK);
                Button cancel = createButton.Invoke("Cancel", 380, 220, DialogResult.Cancel);
                form.Controls.AddRange(new Control[] { text, add, ok, cancel });
                // Enter is a button that stays in the content while OK and Cancel go to the bar,
                // so the bar role check is skipped.
                form.AcceptButton = add;
                form.CancelButton = cancel;
                frame.AddTrailingButtons(new Control[] { cancel, ok });
                frame.IsBare = true;
                return new IButtonControl[] { add, cancel };
            }

            public IButtonControl[] AddSectionButton(Form form, DialogFrame frame)
            {
                // A button inside a group box exercises the group inset handling, with Enter
                // pointing into the section.
                GroupBox section = new GroupBox { Left = 12, Top = 60, Width = 450, Height = 80, Text = "Section" };
                Button check = createButton.Invoke("Check", 12, 30, DialogResult.None);
                section.Controls.Add(check);
                form.Controls.Add(section);
                Button close = createButton.Invoke("Close", 380, 220, DialogResult.Cancel);
                form.Controls.Add(close);
                form.AcceptButton = check;
                frame.AddTrailingButtons(new Control[] { close });
                frame.IsBare = true;
                return new IButtonControl[] { check, null };
            }

            public IButtonControl[] AddCloseOnly(Form form, DialogFrame frame)
            {
                Button close = createButton.Invoke("Close", 380, 220, DialogResult.Cancel);
                form.Controls.Add(close);
                // Close has DialogResult Cancel yet is Enter, with no Esc expected.
                form.AcceptButton = close;
                frame.AddTrailingButtons(new Control[] { close });
                frame.IsBare = true;
                return new IButtonControl[] { close, null };
            }

            public IButtonControl[] AddPortAlertButtons(Form form, DialogFrame frame)
            {
                Button closePort = createButton.Invoke("Close the port", 180, 220, DialogResult.Yes);
                Button keepOpen = createButton.Invoke("Keep open", 280, 220, DialogResult.No);
                Button later = createButton.Invoke("Later", 380, 220, DialogResult.Cancel);
                form.Controls.AddRange(new Control[] { closePort, keepOpen, later });
                form.CancelButton = later;
                // Three trailing answers, with only Esc set.
                frame.AddTrailingButtons(new Control[] { closePort, keepOpen, later });
                return new IButtonControl[] { null, later };
            }

            public IButtonControl[] AddDeleteCancel(Form form, DialogFrame frame)
            {
                Button delete = createButton.Invoke("Delete", 280, 220, DialogResult.None);
                Button cancel = createButton.Invoke("Cancel", 380, 220, DialogResult.Cancel);
                form.Controls.AddRange(new Control[] { delete, cancel });
                // Neither Enter nor Esc is set, and both are expected to stay empty.
                frame.AddTrailingButtons(new Control[] { cancel, delete });
                return new IButtonControl[] { null, null };
            }

            public IButtonControl[] AddListWithButtons(Form form, DialogFrame frame)
            {
                ListView list = new ListView { Left = 12, Top = 60, Width = 450, Height = 140 };
                Button openFolder = createButton.Invoke("Open folder", 12, 220, DialogResult.None);
                Button close = createButton.Invoke("Close", 380, 220, DialogResult.Cancel);
                form.Controls.AddRange(new Control[] { list, openFolder, close });
                form.CancelButton = close;
                frame.AddLeadingButtons(new Control[] { openFolder }).AddTrailingButtons(new Control[] { close });
                frame.IsResizable = true;
                // A resizable dialog whose list stretches, never shorter than 100 px.
                frame.SetScrollAnchor(list, 100);
                return new IButtonControl[] { null, close };
            }

            public IButtonControl[] AddPanelButtons(Form form, DialogFrame frame)
            {
                // The buttons sit inside a panel. Layout must detach them from it, while the panel
                // itself moves to the content.
                Panel panel = new Panel { Left = 12, Top = 180, Width = 450, Height = 40 };
                Button save = createButton.Invoke("Save", 250, 6, DialogResult.OK);
                Button cancel = createButton.Invoke("Cancel", 350, 6, DialogResult.Cancel);
                panel.Controls.Add(save);
                panel.Controls.Add(cancel);
                form.Controls.Add(panel);
                form.AcceptButton = save;
                form.CancelButton = cancel;
                frame.AddTrailingButtons(new Control[] { cancel, save });
                return new IButtonControl[] { save, cancel };
            }
        }

        public static OptionCard CreateHeader(string glyph, string title, string purpose)
        {
            // A standalone header, set up like the constructor's but already docked to the top.
            return new OptionCard
            {
            Glyph = glyph ?? "",
            Title = title ?? "",
            Purpose = purpose ?? "",
            Dock = DockStyle.Top
            };
        }

        public static ActionBar CreateBar()
        {
            // A standalone bar with the same docking and 56 design-pixel height that Layout uses.
            return new ActionBar
            {
            Dock = DockStyle.Bottom,
            Height = Px(56f)
            };
        }

        public static void ApplyTheme(Control parent)
        {
            // Direct children are themed by type, then containers are walked recursively.
            foreach (Control control in parent.Controls)
            {
                NormalizeFont(control);
                // LinkLabel is tested before Label because it derives from Label and would
                // otherwise only get its grey snapped.
                if (control is LinkLabel)
                {
                    LinkLabel link = (LinkLabel) control;
                    link.LinkColor = LinkColor;
                    link.ActiveLinkColor = ActiveLinkColor;
                    link.VisitedLinkColor = LinkColor;
                    link.LinkBehavior = LinkBehavior.HoverUnderline;
                }
                else if (control is Label || control is CheckBox || control is RadioButton)
                    control.ForeColor = MuteNearGray(control.ForeColor);
                else if (control is Button)
                {
                    if (!IsStyled((Button) control)) StyleButton((Button) control, Phase.Idle);
                }
                else if (control is GroupBox)
                    StyleGroupBox((GroupBox) control);
                else if (control is Panel && !(control is ActionBar) && (control.BackColor == SystemColors.Control || control.BackColor == Control.DefaultBackColor))
                    control.BackColor = Color.White;

                if (control is GroupBox || control is Panel || control is TabControl || control is SplitContainer)
                    ApplyTheme(control);
            }
        }

        // Moves a control's font to the body family at its size. Monospace faces are left as
        // they are.
        private static void NormalizeFont(Control control)
        {
            // A null font or one already in the body family is left alone.
            Font font = control.Font;
            if (font == null) return;

            Font body = Body;
            if (font.Name == body.Name) return;

            string family = font.Name.ToLowerInvariant();
            // Names containing these monospace family words keep their font.
            if (family.Contains("consolas") || family.Contains("courier") || family.Contains("lucida console") || family.Contains("mono"))
                return;

            // The WinForms default 8.25 pt becomes 9 pt. Any other size and the style carry over,
            // so a 12 pt bold font becomes body 12 pt bold.
            float size = Math.Abs(font.SizeInPoints - 8.25f) < 0.05f ? 9f : font.SizeInPoints;
            control.Font = Theme.GetCachedFont(size, font.Style);
        }

        public static Color MuteNearGray(Color color)
        {
            // An empty colour means it was never set, so the theme text colour applies.
            if (color.IsEmpty) return TextColor;

            int red = color.R, green = color.G, blue = color.B;

            // A uniform grey is snapped to the theme's text colours.
            if (Math.Abs(red - green) < 12 && Math.Abs(green - blue) < 12)
            {
                if (red < 40) return TextColor;
                if (red < 200) return MutedTextColor;
            }
            return color;
        }

        // ---- group boxes: heading ----------------------------------------

        public static void StyleGroupBox(GroupBox box)
        {
            GroupBoxState existing;
            // Each box is styled once, so repeated ApplyTheme calls do not stack Paint handlers.
            if (styledGroupBoxes.TryGetValue(box, out existing)) return;
            styledGroupBoxes.Add(box, new GroupBoxState());

            box.ForeColor = TextColor;
            box.Paint += new PaintEventHandler(OnGroupBoxPaint);
            box.Invalidate();
        }

        private static void OnGroupBoxPaint(object sender, PaintEventArgs e)
        {
            GroupBox box = sender as GroupBox;
            if (box == null) return;

            Graphics graphics = e.Graphics;
            // The whole box is cleared to the nearest opaque background, so only the heading and
            // rule drawn here show.
            graphics.Clear(OpaqueBackground(box));

            Font font = Theme.GetCachedFont(8.25f, FontStyle.Bold);
            // The heading starts where the children start, matching the inset Layout used, or at
            // 10 px in an empty box.
            int inset = (box.Controls.Count > 0)
            ? Math.Max(0, box.Controls.Cast<Control>().Min(delegate(Control child) { return child.Left; }))
            : Px(10f);
            string title = (box.Text ?? "").ToUpper(CultureInfo.CurrentCulture);
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            Size titleSize = TextRenderer.MeasureText(graphics, title.Length == 0 ? " " : title, font, new Size(int.MaxValue, int.MaxValue), flags);
            // A disabled box gets a fixed grey heading.
            Color color = box.Enabled ? MutedTextColor : Theme.ColorFromRgb(10134450);

            // A heading too wide for the box is wrapped and drawn without the line.
            if (title.Length > 0 && titleSize.Width > box.Width - 2 * inset)
            {
                // The wrapped heading can use the whole box height.
                TextRenderer.DrawText(graphics, title, font,
                new Rectangle(inset, 0, Math.Max(10, box.Width - 2 * inset), box.Height),
                color, OpaqueBackground(box), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                return;
            }

            if (title.Length > 0)
                TextRenderer.DrawText(graphics, title, font, new Point(inset, 0), color, OpaqueBackground(box), flags);

            // The rule starts 6 px after the heading and runs to the same inset from the right, at
            // half the heading height. In a 450 px box with inset 12 and an 80 px heading, it runs
            // from 98 to 438.
            int lineStart = title.Length > 0 ? inset + titleSize.Width + Px(6f) : inset;
            int lineY = (titleSize.Height / 2);
            if (box.Width - inset > lineStart) using (Pen pen = new Pen(NeutralFill)) graphics.DrawLine(pen, lineStart, lineY, box.Width - inset, lineY);
        }

        public static int MeasureGroupBoxTitle(GroupBox box)
        {
            // The heading's wrapped height at a fixed 12 px inset on each side, in the same
            // uppercase bold as painting. An empty heading reserves 8 px.
            string title = (box.Text ?? "").ToUpper(CultureInfo.CurrentCulture);
            if (title.Length == 0) 
            return Px(8f);

            int inset = Px(12f);
            return TextRenderer.MeasureText(
            title,
            Theme.GetCachedFont(8.25f, FontStyle.Bold),
            new Size(Math.Max(10, box.Width - 2 * inset), int.MaxValue),
            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
        }

        internal static Color OpaqueBackground(Control control)
        {
            // Walks up the parents to the first fully opaque BackColor; white if none is found.
            // Clears use it so corners match what is behind the control.
            for (Control current = control; current != null; current = current.Parent)
                if (current.BackColor.A == 255) return current.BackColor;
            return Color.White;
        }

        // ---- buttons ------------------------------------------

        internal static bool IsStyled(Button button)
        {
            ButtonState state;
            // Styled means the button has an entry in buttonStates, which StyleButton adds once.
            return buttonStates.TryGetValue(button, out state);
        }

        internal static bool IsPrimaryStyled(Button button)
        {
            ButtonState state;
            // True when StyleButton chose the role itself from Phase.Idle and no later call set an
            // explicit role.
            return buttonStates.TryGetValue(button, out state) && state.IsDefault;
        }

        public static void StyleButton(Button button, Phase role)
        {
            ButtonHoverState hover = new ButtonHoverState();
            hover.button = button;
            // TryGetValue writes any existing state into the holder. An already styled button only
            // takes a new non-Idle role and a repaint; no handlers are added again.
            if (buttonStates.TryGetValue(button, out hover.state))
            {
                if (role != Phase.Idle)
                {
                    hover.state.Role = role;
                    hover.state.IsDefault = false;
                }
                button.Invalidate();
                return;
            }

            // First styling: Idle asks for detection from the button's own colours and the form's
            // AcceptButton.
            hover.state = new ButtonState { Role = role, IsDefault = role == Phase.Idle };
            if (role == Phase.Idle)
            {
                Color back = button.BackColor;
                // A fill counts as the button's own only when it is opaque, not one of the default
                // greys or white, and not the parent's colour.
                bool ownFill = !button.UseVisualStyleBackColor
                    && back.A == 255
                    && back != SystemColors.Control
                    && back != Color.White
                    && back != SystemColors.ButtonFace
                    && (button.Parent == null || back != button.Parent.BackColor);

                Form owner = button.FindForm();
                if (ownFill)
                {
                    // A strongly red fill, such as (200,40,40), becomes Phase.Stopped; any other
                    // own fill becomes Phase.Starting. The colour is kept for painting.
                    hover.state.Role = back.R > 150 && back.G < 80 && back.B < 80
                        ? Phase.Stopped
                        : Phase.Starting;
                    hover.state.FillColor = back;
                }
                else if (owner != null && owner.AcceptButton == button)
                    hover.state.Role = Phase.Starting;
                else
                    hover.state.Role = Phase.Running;

                Color fore = button.ForeColor;
                // A custom text colour is kept only on outline (Running) buttons, and only if it
                // differs from the default black text colours.
                if (hover.state.Role == Phase.Running
                    && fore != SystemColors.ControlText
                    && fore != Color.Black
                    && fore != Control.DefaultForeColor
                    && fore.A == 255)
                        hover.state.TextColor = fore;
            }

            // The state is registered before the handlers are hooked, so the first paint finds it.
            // A flat style with no border stops WinForms drawing its own frame over the custom
            // one.
            buttonStates.Add(button, hover.state);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.Cursor = Cursors.Hand;
            NormalizeFont(button);
            button.Paint += new PaintEventHandler(OnButtonPaint);
            button.MouseEnter += new EventHandler(hover.OnHoverStart);
            button.MouseLeave += new EventHandler(hover.OnHoverEnd);
            button.MouseDown += new MouseEventHandler(hover.OnPressStart);
            button.MouseUp += new MouseEventHandler(hover.OnPressEnd);
            button.GotFocus += new EventHandler(hover.OnFocusGained);
            button.LostFocus += new EventHandler(hover.OnFocusLost);
            button.EnabledChanged += new EventHandler(hover.OnEnabledChanged);
            button.Invalidate();
        }

        public static int ButtonWidth(Button button, Phase role)
        {
            // Filled roles are measured in bold, matching how they are painted.
            Font font = (role == Phase.Starting || role == Phase.Stopped) ? Theme.GetCachedFont(9f, FontStyle.Bold) : Body;
            int textWidth = TextRenderer.MeasureText(button.Text ?? "", font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine).Width;
            // Text actions get 22 px of padding. Other buttons get 34 px but at least 80: "OK"
            // stays at 80, and 100 px of text gives 134.
            return role == Phase.Stopping ? textWidth + Px(22f) : Math.Max(Px(80f), textWidth + Px(34f));
        }

        public static int ButtonRadius()
        {
            // Cap for the corner radius and for the shield icon size.
            return Px(16f);
        }

        internal static Phase GetButtonRole(Button button)
        {
            ButtonState state;
            // An unstyled button reports default(Phase).
            return buttonStates.TryGetValue(button, out state) ? state.Role : default(Phase);
        }

        private static void OnButtonPaint(object sender, PaintEventArgs e)
        {
            Button button = sender as Button;
            ButtonState state;
            // Only buttons registered by StyleButton are drawn here.
            if (button == null || !buttonStates.TryGetValue(button, out state)) return;

            Graphics graphics = e.Graphics;
            // The clear uses the parent's opaque colour, so the area outside the rounded shape
            // blends into the parent.
            Color background = OpaqueBackground(button.Parent ?? button);
            graphics.Clear(background);
            Theme.ApplySmoothing(graphics);

            // A 1.5 px inset keeps the pen stroke inside the control. Below 4 px the button is
            // left cleared.
            RectangleF rect = new RectangleF(1.5f, 1.5f, button.Width - 3.5f, button.Height - 3.5f);
            if (rect.Width < 4f || rect.Height < 4f) return;

            bool enabled = button.Enabled;
            bool hot = enabled && (state.IsHovered || state.IsPressed);
            bool focused = button.Focused;
            // A default role is painted as the outline Running style.
            Phase role = (state.Role == default(Phase)) ? Phase.Running : state.Role;

            Font font = (role == Phase.Starting || role == Phase.Stopped)
                ? Theme.GetCachedFont(button.Font.SizeInPoints, button.Font.Style | FontStyle.Bold)
                : button.Font;

            // HidePrefix hides the ampersand mnemonic underline, and WordBreak lets long captions
            // wrap.
            TextFormatFlags flags = TextFormatFlags.HidePrefix
               | TextFormatFlags.HorizontalCenter
               | TextFormatFlags.TextBoxControl
               | TextFormatFlags.WordBreak;

            // The caption keeps 5 px from each side of the shape.
            Rectangle textRect = Rectangle.Round(rect);
            textRect.Inflate(-Px(5f), 0);

            Color fill, border, text;

            if (role == Phase.Stopping)
            {
                // Text action: no border, coloured text.
                text = !enabled ? Theme.ColorFromRgb(10134450) : hot ? ActiveLinkColor : LinkColor;
                if (hot) font = Theme.GetCachedFont(font.SizeInPoints, font.Style | FontStyle.Underline);
                DrawCaption(graphics, button.Text, font, textRect, button.Height, text, background, flags);

                // Keyboard focus for a text action: the dotted focus box.
                if (focused)
                {
                    Rectangle focusRect = Rectangle.Round(new RectangleF(
                        rect.X + 1,
                        rect.Y + 3,
                        rect.Width - 2,
                        rect.Height - 6));
                    ControlPaint.DrawFocusRectangle(graphics, focusRect);
                }
            }
            else
            {
                Color baseColor;

                if (!enabled)
                {
                    // Disabled buttons use fixed greys, whatever their role.
                    fill = Theme.ColorFromRgb(15988216);
                    border = DisabledFill;
                    text = Theme.ColorFromRgb(10134450);
                }
                else if (role == Phase.Starting || role == Phase.Stopped)
                {
                    // A filled button uses its own colour if one was detected, else AccentColor
                    // for Stopped and LinkColor for Starting. Hovering darkens it by 15%.
                    baseColor = state.FillColor.IsEmpty ? (role == Phase.Stopped ? AccentColor : LinkColor) : state.FillColor;
                    fill = hot ? Darken(baseColor) : baseColor;
                    border = fill;
                    text = Color.White;
                }
                else
                {
                    // An outline button gets a light fill and a darker border while hot. Its text
                    // uses the kept custom colour or the theme text colour.
                    fill = hot ? Theme.ColorFromRgb(15660027) : Color.White;
                    border = hot ? Theme.ColorFromRgb(11121862) : OutlineColor;
                    text = state.TextColor.IsEmpty ? TextColor : state.TextColor;
                }

                // Focus gives Running a fixed border colour. Filled roles get their fill darkened
                // twice: (200,100,50) becomes (144,72,36).
                if (focused && enabled) border = role == Phase.Running ? Theme.ColorFromRgb(2052000) : Darken(Darken(fill));

                // Short buttons become full pills, since the radius is half the height; taller
                // ones keep a 16 px radius.
                float radius = Math.Min(rect.Height / 2f, Px(16f));
                using (GraphicsPath path = Theme.CreateRoundedPath(rect, radius))
                {
                    using (SolidBrush brush = new SolidBrush(fill))
                        graphics.FillPath(brush, path);

                    using (Pen pen = new Pen(border, focused && enabled ? Math.Max(1.5f, 1.6f * Theme.UiScale) : 1f))
                        graphics.DrawPath(pen, path);
                }

                // Filled buttons with focus also get a semi-transparent white inner ring 2.5 px
                // in.
                if (focused && enabled && role != Phase.Running)
                {
                    using (GraphicsPath path = Theme.CreateRoundedPath(
                        new RectangleF(rect.X + 2.5f, rect.Y + 2.5f, rect.Width - 5f, rect.Height - 5f),
                        Math.Max(1f, radius - 2.5f)))
                    using (Pen pen = new Pen(Color.FromArgb(150, 255, 255, 255), 1f))
                        graphics.DrawPath(pen, path);
                }

                if (shieldButtons.Contains(button))
                {
                    // The icon is at least 10 px and at most the radius or the height minus 8. A
                    // 28 px button at 96 DPI gets a 16 px icon and its text moves 18 px right.
                    int iconSize = Math.Max(10, Math.Min(ButtonRadius(), button.Height - 8));
                    try
                    {
                        using (Icon icon = new Icon(SystemIcons.Shield, iconSize, iconSize))
                        {
                            graphics.DrawIcon(icon, new Rectangle(textRect.X, (button.Height - iconSize) / 2, iconSize, iconSize));
                        }
                    }
                    catch
                    {
                    }
                    // The text moves even if the icon could not be drawn, so the caption position
                    // does not depend on the icon.
                    textRect.X += iconSize + Px(2f);
                    textRect.Width -= iconSize + Px(2f);
                }

                // The fill is passed as the text background so the caption blends into the shape.
                DrawCaption(graphics, button.Text, font, textRect, button.Height, text, fill, flags);
            }
        }

        public static void SetFocusRing(Button button, bool on)
        {
            if (button == null) return;
            if (on)
            {
                // Adding to shieldButtons hooks Disposed only on the first add, so the static set
                // drops the button when it goes away. Off removes it; either way the button
                // repaints.
                if (shieldButtons.Add(button))
                    button.Disposed += delegate { shieldButtons.Remove(button); };
            }
            else
                shieldButtons.Remove(button);
            button.Invalidate();
        }

        public static bool HasFocusRing(Button button)
        {
            // Reports whether the button is in shieldButtons, which OnButtonPaint reads to draw
            // the icon.
            return button != null && shieldButtons.Contains(button);
        }

        // ---- drawing one caption
        private static void DrawCaption(Graphics graphics, string text, Font font, Rectangle bounds, int height, Color foreground, Color background, TextFormatFlags flags)
        {
            text = text ?? "";
            // The height is measured wrapped at the bounds width, with empty text measured as a
            // space. The box is centred in the button's height and capped to it: a 15 px line in a
            // 28 px button starts at 6 and is 16 tall.
            Size size = TextRenderer.MeasureText(graphics, text.Length == 0 ? " " : text, font, new Size(Math.Max(1, bounds.Width), int.MaxValue), flags);
            Rectangle textBounds = new Rectangle(bounds.X, Math.Max(0, (height - size.Height) / 2), bounds.Width, Math.Min(height, size.Height + 1));
            TextRenderer.DrawText(graphics, text, font, textBounds, foreground, background, flags);
        }

        private static Color Darken(Color color)
        {
            // Each channel is multiplied by 0.85 and truncated, alpha kept: (200,100,50) becomes
            // (170,85,42).
            return Color.FromArgb(color.A, (int) (color.R * 0.85), (int) (color.G * 0.85), (int) (color.B * 0.85));
        }

        /// <summary>
        /// Hooked by Layout only when the stretch control sits in the content panel.
        /// </summary>
        private void OnContentResize(object sender, EventArgs e) { RelayoutStretch(); }

        /// <summary>
        /// Test buttons are 90 x 28 at the given position, with the given DialogResult.
        /// </summary>
        private static Button CreateTestButton(string text, int left, int top, DialogResult result) { return new Button { Text = text, Left = left, Top = top, Width = 90, Height = 28, DialogResult = result }; }

        /// <summary>
        /// No buttons are added, so Layout builds no bar and neither Enter nor Esc is expected.
        /// </summary>
        private static IButtonControl[] AddNoButtons(Form form, DialogFrame frame) { frame.IsBare = true; return new IButtonControl[] { null, null }; }
    }
}
