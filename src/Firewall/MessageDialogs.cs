/*
 * Shows modal message dialogs through MessageBox-style overloads. Each call is turned into a
 * TaskDialogBuilder spec (headline, subtitle, body, links, detail, buttons) and drawn in a custom
 * form. All Show overloads end in the six-argument Show; it and the other entry points fill a spec
 * and pass it to ShowCore. ShowCore moves onto the owner's UI thread when needed, builds a
 * MessageForm, and falls back to the stock MessageBox if building fails. It then picks an owner,
 * runs the dialog and afterwards invokes any deferred action callback. SpecToText flattens a spec
 * to plain text, which the Copy button, the fallback and TryGetSpec share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using App.Controls;

namespace Firewall {
    /// <summary>Quametix's themed modal (replaces WinForms MessageBox; a popup called with no owner lands
    /// behind the app, so the active window is borrowed as owner).</summary>
    internal static class MessageDialogs {
        /// <summary>
        /// Used as the title when a caption is empty or generic and as the fallback MessageBox
        /// title. CreateSpec treats a caption equal to it, or starting with it plus " - ", as
        /// generic.
        /// </summary>
        public const string DefaultTitle = "Quametix";

        /// <summary>
        /// Win32 GetActiveWindow returns the active window attached to the calling thread's message
        /// queue, or zero when there is none. ShowCore borrows that window as the owner when none
        /// was given.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
        private static extern IntPtr GetActiveWindow();

        // -- Public surface ---------------------------------------------------------------------------

        public static DialogResult Show(string text) {
            // Each shorter overload fills the missing arguments with a null owner, empty caption,
            // OK button, no icon and the first default button, then delegates to the full
            // overload.
            return Show((IWin32Window)null, text, "", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(string text, string caption) {
            return Show((IWin32Window)null, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons) {
            return Show((IWin32Window)null, text, caption, buttons, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) {
            return Show((IWin32Window)null, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) {
            return Show((IWin32Window)null, text, caption, buttons, icon, defaultButton);
        }

        /// <summary>
        /// The owner-taking overloads default the same arguments and delegate to the full overload
        /// below.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text) {
            return Show(owner, text, "", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption) {
            return Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons) {
            return Show(owner, text, caption, buttons, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) {
            return Show(owner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// Converts MessageBox arguments into a spec: one result button per MessageBoxButtons
        /// result, in left-to-right order, with exactly one of them flagged by defaultIndex.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) {
            TaskDialogBuilder spec = CreateSpec(owner, text, caption, icon);
            DialogResult[] results = ButtonResults(buttons);
            // Button1, Button2 and Button3 map to indexes 0, 1 and 2; any other value maps to 0.
            int defaultIndex = defaultButton == MessageBoxDefaultButton.Button3 ? 2 : defaultButton == MessageBoxDefaultButton.Button2 ? 1 : 0;
            // An index beyond the button count falls back to the first button. Example: YesNo with
            // Button3 gives index 2, but there are only two results, so index 0 (Yes) is used.
            if (defaultIndex >= results.Length) defaultIndex = 0;
            for (int i = 0; i < results.Length; i++)
                spec.AddResultButton(ResultCaption(results[i]), results[i], i == defaultIndex);
            // DefaultResult is what Escape, closing the window, or a None dialog result yields.
            // The preference is Cancel, then No, Abort, Ignore, else the first result. Examples:
            // YesNoCancel gives Cancel, YesNo gives No, AbortRetryIgnore gives Abort, OK gives OK.
            spec.DefaultResult = results.Contains(DialogResult.Cancel) ? DialogResult.Cancel
                : results.Contains(DialogResult.No) ? DialogResult.No
                : results.Contains(DialogResult.Abort) ? DialogResult.Abort
                : results.Contains(DialogResult.Ignore) ? DialogResult.Ignore
                : results[0];
            // The lambda runs only if MessageForm construction throws in ShowCore. It shows the
            // stock MessageBox with the original arguments, nulls replaced by empty strings.
            return ShowCore(spec, () => MessageBox.Show(owner, text ?? "", caption ?? "", buttons, icon, defaultButton));
        }

        public static DialogResult ShowWithDetails(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, string confirmCaption) {
            return ShowWithDetails(owner, text, caption, buttons, icon, confirmCaption, MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// Builds a two-button confirmation: the cancel button is added first (left) and the
        /// confirm button second, whatever order MessageBoxButtons uses.
        /// </summary>
        public static DialogResult ShowWithDetails(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, string confirmCaption, MessageBoxDefaultButton defaultButton) {
            DialogResult[] results = ButtonResults(buttons);
            // The first result confirms. The second result cancels, or Cancel when there is only
            // one. Example: YesNo gives Yes and No; OK gives OK and Cancel, even though Cancel is
            // not among the OK results.
            DialogResult confirm = results[0];
            DialogResult cancel = results.Length > 1 ? results[1] : DialogResult.Cancel;
            TaskDialogBuilder spec = CreateSpec(owner, text, caption, icon);
            // Any default other than Button1 flags the cancel button; the flag always goes to
            // exactly one of the two buttons.
            bool cancelIsDefault = defaultButton != MessageBoxDefaultButton.Button1;
            spec.AddResultButton("Cancel", cancel, cancelIsDefault);
            // A non-empty confirmCaption only relabels the button; the result it returns is still
            // confirm.
            spec.AddResultButton(string.IsNullOrEmpty(confirmCaption) ? ResultCaption(confirm) : confirmCaption, confirm, !cancelIsDefault);
            // Escape and closing the window always yield the cancel result here.
            spec.DefaultResult = cancel;
            return ShowCore(spec, () => MessageBox.Show(owner, text ?? "", caption ?? "", buttons, icon, defaultButton));
        }

        public static DialogResult ShowError(IWin32Window owner, string text, string caption, string detail) {
            // Hand maps to the error header style through IconStatus.
            TaskDialogBuilder spec = CreateSpec(owner, text, caption, MessageBoxIcon.Hand);
            string headline = (text ?? "").Trim();
            // Uses the same short-headline test as CreateSpec: non-empty, at most 90 characters,
            // single line. When it passes, the text becomes the title (trailing colons removed),
            // the caption becomes the subtitle and the body is emptied. Example: text "Could not
            // save rule:" with caption "Save" gives title "Could not save rule" and subtitle
            // "Save".
            if (headline.Length > 0 && headline.Length <= 90 && headline.IndexOf('\n') < 0) {
                spec.Title = headline.TrimEnd(':');
                spec.Content = (caption ?? "").Trim();
                spec.Footer = "";
            }
            // The detail is shown in the monospace, scroll-capped pane built in BuildLayout.
            spec.Detail = detail ?? "";
            spec.AddResultButton("OK", DialogResult.OK, true);
            spec.DefaultResult = DialogResult.OK;
            // The stock fallback appends the detail after a blank line, so no information is lost
            // if the custom form fails.
            return ShowCore(spec, () => MessageBox.Show(owner, (text ?? "") + (string.IsNullOrEmpty(detail) ? "" : "\n\n" + detail),
                caption ?? "", MessageBoxButtons.OK, MessageBoxIcon.Hand));
        }

        /// <summary>
        /// Returns one "TypeName: Message" line per exception, from the outermost to the innermost
        /// InnerException, joined by LF. Example: an InvalidOperationException wrapping an
        /// IOException gives two lines. Null gives an empty string.
        /// </summary>
        public static string FormatExceptionChain(Exception exception) {
            if (exception == null)
                return "";
            StringBuilder sb = new StringBuilder();
            for (Exception current = exception; current != null; current = current.InnerException) {
                if (sb.Length > 0) sb.Append("\n");
                sb.Append(current.GetType().Name + ": " + current.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// For a caller-built spec there is no stock fallback, so a construction failure goes
        /// through ShowCore's plain-text MessageBox path.
        /// </summary>
        public static DialogResult ShowSpec(TaskDialogBuilder spec) {
            return ShowCore(spec, null);
        }

        private static DialogResult ShowCore(TaskDialogBuilder spec, Func<DialogResult> fallback) {
            // Ensures the spec has at least one button, and at least one closing button (the first
            // is marked if none is). The plain-text fallback below calls First(CloseOnClick),
            // which would throw with none.
            if (spec.ResultButtons.Count == 0) spec.AddResultButton("OK", DialogResult.OK, true);
            if (!spec.ResultButtons.Any(button => button.CloseOnClick)) spec.ResultButtons[0].CloseOnClick = true;

            Control ownerControl = spec.Owner as Control;
            if (ownerControl != null) {
                try {
                    // When called off the owner's UI thread, ShowCore re-enters itself on that
                    // thread through a synchronous Invoke and returns that call's result.
                    // IsHandleCreated is checked first because Invoke needs a window handle.
                    if (ownerControl.IsHandleCreated && ownerControl.InvokeRequired)
                        return (DialogResult)ownerControl.Invoke(new Func<DialogResult>(() => ShowCore(spec, fallback)));
                }
                catch (ObjectDisposedException) {
                    // A disposed owner, or one whose handle cannot be used, is dropped, and the
                    // dialog is shown unowned on the current thread.
                    spec.Owner = null;
                }
                catch (InvalidOperationException) {
                    // The same handling covers the InvalidOperationException that Invoke and
                    // InvokeRequired can raise.
                    spec.Owner = null;
                }
            }

            MessageForm form;
            try {
                // The constructor runs the whole layout, so any failure in measuring or building
                // controls lands in the catch below.
                form = new MessageForm(spec);
            }
            catch {
                // With a fallback, the stock MessageBox answers directly. Otherwise the spec is
                // shown as text with OK, or OKCancel when it has more than one button. OK returns
                // the first closing button's result; anything else returns DefaultResult.
                if (fallback != null) return fallback();
                if (MessageBox.Show(spec.Owner, SpecToText(spec), DefaultTitle,
                        spec.ResultButtons.Count > 1 ? MessageBoxButtons.OKCancel : MessageBoxButtons.OK) != DialogResult.OK)
                    return spec.DefaultResult;
                return spec.ResultButtons.First(button => button.CloseOnClick).Result;
            }

            // The using disposes the form and its controls once the modal loop has returned.
            using (form) {
                IWin32Window owner = spec.Owner;
                if (owner == null) {
                    // Borrowing the active window keeps an ownerless dialog in front of the app's
                    // current window instead of behind it.
                    IntPtr active = GetActiveWindow();
                    if (active != IntPtr.Zero) owner = new WindowHandleHolder(active);
                }
                // Only a dialog with no owner at all is centered on the screen; otherwise the
                // constructor's CenterParent stays.
                if (owner == null) form.StartPosition = FormStartPosition.CenterScreen;
                // FromHandle returns null for a zero handle or a window not created by WinForms,
                // so ownerForm stays null and the checks below are skipped.
                Control ownerHandleControl = Control.FromHandle(owner != null ? owner.Handle : IntPtr.Zero);
                Form ownerForm = ownerHandleControl != null ? ownerHandleControl.FindForm() : null;
                // A TopMost owner makes the dialog TopMost too. A hidden or minimized owner is
                // dropped: the dialog shows unowned, centered, with its own taskbar button.
                if (ownerForm != null && (ownerForm.TopMost || !ownerForm.Visible || ownerForm.WindowState == FormWindowState.Minimized)) {
                    if (ownerForm.TopMost) form.TopMost = true;
                    if (!ownerForm.Visible || ownerForm.WindowState == FormWindowState.Minimized) {
                        owner = null;
                        form.StartPosition = FormStartPosition.CenterScreen;
                        form.ShowInTaskbar = true;
                    }
                }
                DialogResult result = owner != null ? form.ShowDialog(owner) : form.ShowDialog();
                // A None result is replaced by DefaultResult, so callers always get a result the
                // spec defines.
                if (result == DialogResult.None) result = spec.DefaultResult;
                // afterClose is set only by a KeepOpen action button. It runs after the modal loop
                // has ended, on this thread. Its exceptions are swallowed, and the dialog result
                // is still returned.
                Action after = form.afterClose;
                if (after != null) {
                    try {
                        after();
                    }
                    catch {
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Returns true with the flattened text only for forms shown by this class; for any other
        /// form, text is null.
        /// </summary>
        internal static bool TryGetSpec(Form form, out string text) {
            MessageForm dialog = form as MessageForm;
            text = dialog != null ? SpecToText(dialog.Spec) : null;
            return dialog != null;
        }

        /// <summary>
        /// Result order matches left-to-right button order. OK and any unlisted value give a single
        /// OK.
        /// </summary>
        private static DialogResult[] ButtonResults(MessageBoxButtons buttons) {
            switch (buttons) {
                case MessageBoxButtons.OKCancel:
                    return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.YesNo:
                    return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.YesNoCancel:
                    return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.RetryCancel:
                    return new[] { DialogResult.Retry, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore:
                    return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                default:
                    return new[] { DialogResult.OK };
            }
        }

        /// <summary>
        /// Maps a result to its English button caption. OK and every unlisted result get "OK".
        /// </summary>
        private static string ResultCaption(DialogResult result) {
            switch (result) {
                case DialogResult.Yes:
                    return "Yes";
                case DialogResult.No:
                    return "No";
                case DialogResult.Cancel:
                    return "Cancel";
                case DialogResult.Retry:
                    return "Retry";
                case DialogResult.Abort:
                    return "Abort";
                case DialogResult.Ignore:
                    return "Ignore";
                default:
                    return "OK";
            }
        }

        /// <summary>Splits a MessageBox-style text into headline and body: a short first paragraph becomes the
        /// headline, the rest the body.</summary>
        internal static TaskDialogBuilder CreateSpec(IWin32Window owner, string text, string caption, MessageBoxIcon icon) {
            TaskDialogBuilder spec = new TaskDialogBuilder {
                Owner = owner,
                Icon = IconStatus(icon)
            };
            // CRLF is normalized to LF and leading or trailing blank lines are dropped. After the
            // Trim, the first blank line can never be at index 0.
            text = (text ?? "").Replace("\r\n", "\n").Trim('\n');
            caption = (caption ?? "").Trim();
            // Empty captions and captions that only repeat the default title count as generic,
            // compared case-insensitively; a generic caption is never shown as a subtitle.
            bool genericCaption = caption.Length == 0 || caption.Equals(DefaultTitle, StringComparison.OrdinalIgnoreCase)
                || caption.StartsWith(DefaultTitle + " - ", StringComparison.OrdinalIgnoreCase);
            int split = text.IndexOf("\n\n", StringComparison.Ordinal);
            string headline = split > 0 ? text.Substring(0, split) : text;
            // The body is everything after the first blank line, with any further leading newlines
            // removed.
            string rest = split > 0 ? text.Substring(split + 2).TrimStart('\n') : "";
            // A headline is short when it is non-empty, at most 90 characters and a single line.
            bool shortHeadline = headline.Length > 0 && headline.Length <= 90 && headline.IndexOf('\n') < 0;
            // Case one, a question with a body. Example: "Delete rule?\n\nThis cannot be undone."
            // with caption "Rules" gives title "Delete rule?", subtitle "Rules" and body "This
            // cannot be undone."
            if (shortHeadline && rest.Length > 0 && headline.EndsWith("?")) {
                spec.Title = headline;
                spec.Content = genericCaption ? "" : caption;
                spec.Footer = rest;
            }
            else if (genericCaption && shortHeadline && rest.Length > 0) {
                spec.Title = headline.TrimEnd(':');
                spec.Footer = rest;
            }
            else {
                // Case three, everything else: the caption (or the default title when generic) is
                // the title, and the whole text is the body. Example: one paragraph with caption
                // "Import" gives title "Import".
                spec.Title = genericCaption ? DefaultTitle : caption;
                spec.Footer = text;
            }
            return spec;
        }

        /// <summary>
        /// Hand gives Unknown, which IconHeader paints with a cross glyph. Exclamation and Question
        /// give On, painted as a bar over a dot. Every other icon, None included, gives Off,
        /// painted as a dot over a bar.
        /// </summary>
        private static ModeStatus IconStatus(MessageBoxIcon icon) {
            switch (icon) {
                case MessageBoxIcon.Hand:
                    return ModeStatus.Unknown;
                case MessageBoxIcon.Exclamation:
                    return ModeStatus.On;
                case MessageBoxIcon.Question:
                    return ModeStatus.On;
            }
            return ModeStatus.Off;
        }

        /// <summary>
        /// Layout: title, subtitle on the next line, body after a blank line, links as "Label:
        /// Target" lines after a blank line, then detail after a blank line. Outer newlines are
        /// trimmed and line breaks become CRLF for the clipboard and MessageBox.
        /// </summary>
        internal static string SpecToText(TaskDialogBuilder spec) {
            StringBuilder sb = new StringBuilder();
            sb.Append(spec.Title ?? "");
            if (!string.IsNullOrEmpty(spec.Content)) sb.Append("\n" + spec.Content);
            if (!string.IsNullOrEmpty(spec.Footer)) sb.Append("\n\n" + spec.Footer);
            if (spec.Links.Count > 0) {
                sb.Append("\n");
                foreach (LinkEntry link in spec.Links) sb.Append("\n" + link.Label + ": " + link.Target);
            }
            if (!string.IsNullOrEmpty(spec.Detail)) sb.Append("\n\n" + spec.Detail);
            return sb.ToString().Trim('\n').Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        /// <summary>The owner window, borrowed as an HWND.</summary>
        private sealed class WindowHandleHolder : IWin32Window {

            /// <summary>
            /// Only wraps the handle; nothing here creates or releases the window.
            /// </summary>
            private readonly IntPtr handle;

            public WindowHandleHolder(IntPtr handle) {
                this.handle = handle;
            }

            public IntPtr Handle {
                get {
                    return handle;
                }
            }
        }

        /// <summary>The dialog form: header, body and button footer.</summary>
        private sealed class MessageForm : Form {
            /// <summary>
            /// Text, divider and panel colors, shared by every dialog instance.
            /// </summary>
            private static readonly Color InkColor = Theme.ColorFromRgb(0x1D2433);
            private static readonly Color MutedColor = Theme.ColorFromRgb(0x5D6678);
            private static readonly Color HairlineColor = Theme.ColorFromRgb(0xDFE3EA);
            private static readonly Color FooterColor = Theme.ColorFromRgb(0xFAFBFD);
            private static readonly Color CanvasColor = Theme.ColorFromRgb(0xF6F8FB);

            /// <summary>
            /// Created lazily on first use and then shared by all dialogs as a static.
            /// </summary>
            private static Font monoFont;

            public TaskDialogBuilder Spec { get; }
            /// <summary>
            /// Set by a KeepOpen action button; ShowCore reads it after ShowDialog returns.
            /// </summary>
            public Action afterClose;

            public MessageForm(TaskDialogBuilder spec) {
                Spec = spec;
                SuspendLayout();
                // Every size is computed in pixels through Px and Theme, so no automatic form
                // scaling is layered on top.
                AutoScaleMode = AutoScaleMode.None;
                Text = "Quametix";
                FormBorderStyle = FormBorderStyle.FixedSingle;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowIcon = true;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                KeyPreview = true; // Esc
                BackColor = Color.White;
                Font = Theme.GetCachedFont(9.75f, FontStyle.Regular);
                // The layout is built inside Suspend/ResumeLayout. Exceptions from it propagate to
                // ShowCore's construction catch.
                BuildLayout();
                ResumeLayout(false);
            }

            private Font TextF {
                get {
                    return Theme.GetCachedFont(9.75f, FontStyle.Regular);
                }
            }
            /// <summary>
            /// Converts a design-unit value to device pixels using the theme's UI scale.
            /// </summary>
            private static int Px(float value) {
                return Theme.ScaleToPixels(value);
            }
            private static Font MonoF {
                get {
                    return GetMonoFont();
                }
            }

            /// <summary>
            /// Tries Consolas first; if that Font constructor throws, the generic monospace family
            /// is used at the same size.
            /// </summary>
            private static Font GetMonoFont() {
                if (monoFont == null) {
                    try {
                        monoFont = new Font("Consolas", 9f);
                    }
                    catch {
                        monoFont = new Font(FontFamily.GenericMonospace, 9f);
                    }
                }
                return monoFont;
            }

            /// <summary>
            /// Empty text is measured as a space, so its height is one line rather than zero. The
            /// width is clamped to at least 1, and the height is unbounded so word wrapping decides
            /// it.
            /// </summary>
            private static Size MeasureWrapped(string text, Font font, int width) {
                TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
                return TextRenderer.MeasureText(
                    string.IsNullOrEmpty(text) ? " " : text, font,
                    new Size(Math.Max(1, width), int.MaxValue), flags);
            }

            /// <summary>The width of the longest line of the text, each line measured unwrapped.</summary>
            private static int MeasureWidestLine(string text, Font font) {
                int w = 0;
                // Splits on LF only, and measures empty lines as a space. Example: "ab\n\ncdef"
                // returns the width of "cdef".
                foreach (string line in (text ?? "").Split('\n'))
                    w = Math.Max(w, TextRenderer.MeasureText(line.Length == 0 ? " " : line, font,
                        new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width);
                return w;
            }

            /// <summary>A TextBox needs CRLF line breaks.</summary>
            private static string NormalizeNewlines(string text) {
                return (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            }

            // -- Layout ---------------------------------------------------------------------------------
            /// <summary>Builds the dialog: the icon/headline header, then the body (message, fact rows,
            /// diagnostic detail) and the footer with the lead buttons left and the result buttons right.</summary>
            private void BuildLayout() {
                // Order: work area and width limits, footer buttons (whose widths feed the width),
                // final width, header, body rows stacked down via top, footer positions, then
                // shrinking to fit the work area.
                Rectangle workArea;
                try {
                    Control ownerControl = Spec.Owner != null ? Control.FromHandle(Spec.Owner.Handle) : null; // throws if the handle died
                    // The dialog fits the screen of its owner, or of the mouse cursor when there
                    // is no owner.
                    workArea = ownerControl != null ? Screen.FromControl(ownerControl).WorkingArea : Screen.FromPoint(Cursor.Position).WorkingArea;
                }
                catch {
                    workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
                }
                int inset = Px(20f);
                // The width limit is 560 capped at the work area minus 40, but never under 320;
                // the minimum is 440 unless the limit is smaller. Example at scale 1 with a
                // 500-pixel work area: maxWidth = max(320, min(560, 460)) = 460, minWidth = 440.
                int maxWidth = Math.Max(Px(320f), Math.Min(Px(560f), workArea.Width - Px(40f)));
                int minWidth = Math.Min(Px(440f), maxWidth);

                TopBorderPanel footer = new TopBorderPanel {
                    BackColor = FooterColor,
                    LineColor = HairlineColor
                };
                List<DialogButton> leadButtons = new List<DialogButton>();
                List<DialogButton> resultButtons = new List<DialogButton>();
                DialogButton copyButton = new DialogButton("Copy", DialogButton.ButtonStyle.Link) { BackColor = FooterColor };
                // Copies the flattened spec and relabels the button "Copied"; clipboard errors are
                // ignored. The button keeps its original width.
                copyButton.Click += (_, __) => {
                    try {
                        Clipboard.SetText(SpecToText(Spec));
                        copyButton.Text = "Copied";
                    }
                    catch {
                    }
                };
                leadButtons.Add(copyButton);
                foreach (ActionButton action in Spec.ActionButtons) {
                    DialogButton actionButton = new DialogButton(action.Caption, DialogButton.ButtonStyle.Link) { BackColor = FooterColor };
                    // A KeepOpen action closes the dialog with DefaultResult and defers its
                    // callback to afterClose, which ShowCore runs afterwards. Any other action
                    // runs its callback at once, with the dialog still open, and swallows
                    // exceptions.
                    actionButton.Click += (_, __) => {
                        if (action.KeepOpen) {
                            afterClose = action.Callback;
                            DialogResult = Spec.DefaultResult;
                            Close();
                        }
                        else if (action.Callback != null) {
                            try {
                                action.Callback();
                            }
                            catch {
                            }
                        }
                    };
                    leadButtons.Add(actionButton);
                }
                DialogButton acceptButton = null;
                DialogButton cancelButton = null;
                foreach (ResultButton result in Spec.ResultButtons) {
                    // Closing buttons get the filled primary style; non-closing ones the outlined
                    // secondary style. The button's DialogResult closes the form when clicked.
                    DialogButton resultButton = new DialogButton(result.Caption, result.CloseOnClick ? DialogButton.ButtonStyle.Primary : DialogButton.ButtonStyle.Secondary) {
                        BackColor = FooterColor,
                        DialogResult = result.Result
                    };
                    // AcceptButton (Enter) is the first closing button; CancelButton is the first
                    // button whose result equals DefaultResult.
                    if (result.CloseOnClick && acceptButton == null) acceptButton = resultButton;
                    if (result.Result == Spec.DefaultResult && cancelButton == null) cancelButton = resultButton;
                    resultButtons.Add(resultButton);
                }

                int gap = Px(8f);
                // The width needed by the footer: both insets, every button's width (fixed at
                // construction), the gaps between buttons, and 16 extra.
                int footerWidth = inset * 2 + leadButtons.Sum(b => b.Width) + resultButtons.Sum(b => b.Width) + gap * (leadButtons.Count + resultButtons.Count - 1) + Px(16f);
                Font titleFont = Theme.GetCachedFont(12f, FontStyle.Bold);
                Font subtitleFont = Theme.GetCachedFont(9f, FontStyle.Regular);
                int iconSize = Px(34f);
                int textOffset = inset + iconSize + Px(12f);
                // The preferred width is the larger of the widest unwrapped body line plus insets
                // and the unwrapped title width plus the icon column.
                int wanted = Math.Max(MeasureWidestLine(Spec.Footer, TextF) + 2 * inset + Px(8f), (int)Math.Ceiling(Theme.MeasureText(Spec.Title, titleFont, 100000f).Width) + textOffset + inset + Px(4f));
                if (Spec.Links.Count > 0)
                    wanted = Math.Max(wanted, 2 * inset + Px(110f) + Px(12f) + Spec.Links.Max(entry => MeasureWidestLine(entry.Target, entry.IsPrimary ? MonoF : TextF)) + Px(16f));
                if (!string.IsNullOrEmpty(Spec.Detail))
                    wanted = Math.Max(wanted, 2 * inset + MeasureWidestLine(Spec.Detail, MonoF) + Px(24f));
                // The preferred width is clamped to the range from minWidth to maxWidth, then
                // widened to fit the footer, up to the work area minus 40. Example: preferred 300
                // gives 440; a footerWidth of 600 on a 1920 work area then gives 600, above
                // maxWidth.
                int width = Math.Max(minWidth, Math.Min(maxWidth, wanted));
                width = Math.Max(width, Math.Min(footerWidth, workArea.Width - Px(40f)));
                int textWidth = width - 2 * inset; // body text width

                // Header: icon tile, headline and optional subtitle.
                IconHeader header = new IconHeader {
                    Kind = Spec.Icon,
                    title = Spec.Title ?? "",
                    detail = Spec.Content ?? "",
                    titleFont = titleFont,
                    detailFont = subtitleFont,
                    margin = inset,
                    iconSize = iconSize,
                    textOffset = textOffset
                };
                // The header height depends on how the title wraps at the final width, so it can
                // only be computed now.
                header.Height = header.PreferredHeight(width);
                header.SetBounds(0, 0, width, header.Height);

                Panel body = new Panel { BackColor = Color.White };
                // top is the running y position inside the body panel; each block adds its height
                // and spacing to it.
                int top = Px(16f);
                TextBox message = null;
                int messageHeight = 0;
                if (!string.IsNullOrEmpty(Spec.Footer)) {
                    message = new TextBox {
                        Multiline = true,
                        ReadOnly = true,
                        BorderStyle = BorderStyle.None,
                        WordWrap = true,
                        TabStop = false,
                        Font = TextF,
                        ForeColor = InkColor,
                        Text = NormalizeNewlines(Spec.Footer)
                    };
                    message.BackColor = Color.White;
                    // Measured 8 pixels narrower than the box, plus 4 pixels of slack, so the
                    // TextBox wraps no later than the measurement.
                    messageHeight = MeasureWrapped(Spec.Footer, TextF, textWidth - Px(8f)).Height + Px(4f);
                    message.SetBounds(inset, top, textWidth, messageHeight);
                    body.Controls.Add(message);
                    top += messageHeight + Px(12f);
                }
                if (Spec.Links.Count > 0) {
                    // The key column is at least 90 wide, or the widest label plus 4.
                    int keyWidth = Math.Max(Px(90f), Spec.Links.Max(entry => TextRenderer.MeasureText(entry.Label, TextF).Width) + Px(4f));
                    int valueLeft = inset + keyWidth + Px(12f);
                    int valueWidth = textWidth - keyWidth - Px(12f);
                    foreach (LinkEntry link in Spec.Links) {
                        Label keyLabel = new Label {
                            Text = link.Label,
                            ForeColor = MutedColor,
                            Font = TextF,
                            AutoSize = false,
                            UseMnemonic = false,
                            BackColor = Color.White
                        };
                        Font valueFont = link.IsPrimary ? MonoF : TextF;
                        int valueHeight = MeasureWrapped(link.Target, valueFont, valueWidth - Px(14f)).Height;
                        TextBox valueBox = new TextBox {
                            Multiline = true,
                            ReadOnly = true,
                            BorderStyle = BorderStyle.None,
                            WordWrap = true,
                            TabStop = false,
                            Font = valueFont,
                            ForeColor = InkColor,
                            Text = NormalizeNewlines(link.Target)
                        };
                        // One text line's height is the minimum row height, and is used to center
                        // the key label against a value panel.
                        int lineHeight = TextRenderer.MeasureText("Ag", TextF).Height;
                        if (link.IsPrimary) {
                            // A monospace value sits in its own recessed panel.
                            int panelWidth = Math.Min(valueWidth, MeasureWidestLine(link.Target, valueFont) + Px(16f));
                            RoundedPanel panel = new RoundedPanel {
                                BackColor = CanvasColor,
                                BorderColor = HairlineColor
                            };
                            // The panel is at least one line tall. The value box is centered
                            // vertically inside it, and the key label is centered against the
                            // panel.
                            panel.SetBounds(valueLeft, top, panelWidth, Math.Max(lineHeight, valueHeight + Px(4f)));
                            valueBox.BackColor = CanvasColor;
                            valueBox.SetBounds(Px(6f), (panel.Height - valueHeight) / 2, panelWidth - Px(10f), valueHeight);
                            panel.Controls.Add(valueBox);
                            body.Controls.Add(panel);
                            keyLabel.SetBounds(inset, top + (panel.Height - lineHeight) / 2, keyWidth, lineHeight);
                            top += panel.Height + Px(6f);
                        }
                        else {
                            valueBox.BackColor = Color.White;
                            // Plain values sit directly on the white body, and their row takes the
                            // taller of the label and the wrapped value.
                            valueBox.SetBounds(valueLeft, top, valueWidth, Math.Max(lineHeight, valueHeight));
                            body.Controls.Add(valueBox);
                            keyLabel.SetBounds(inset, top, keyWidth, lineHeight);
                            top += Math.Max(lineHeight, valueHeight) + Px(6f);
                        }
                        body.Controls.Add(keyLabel);
                    }
                    top += Px(6f);
                }
                TextBox detailBox = null;
                RoundedPanel detailPanel = null;
                int detailContent = 0;
                if (!string.IsNullOrEmpty(Spec.Detail)) {
                    RoundedPanel pane = new RoundedPanel { BackColor = CanvasColor, BorderColor = HairlineColor };
                    TextBox tb = new TextBox {
                        Multiline = true,
                        ReadOnly = true,
                        BorderStyle = BorderStyle.None,
                        WordWrap = true,
                        TabStop = false,
                        Font = MonoF,
                        ForeColor = InkColor,
                        Text = NormalizeNewlines(Spec.Detail)
                    };
                    tb.BackColor = CanvasColor;
                    detailContent = MeasureWrapped(Spec.Detail, MonoF, textWidth - Px(20f)).Height + Px(2f);
                    // The detail is capped at 160 visible pixels and scrolls beyond that. Example:
                    // 300 pixels of content gives a 160-pixel box with a scrollbar in a 172-pixel
                    // pane.
                    int visible = Math.Min(detailContent, Px(160f));
                    if (visible < detailContent) tb.ScrollBars = ScrollBars.Vertical;
                    pane.SetBounds(inset, top, textWidth, visible + Px(12f));
                    tb.SetBounds(Px(8f), Px(6f), textWidth - Px(14f), visible);
                    pane.Controls.Add(tb);
                    body.Controls.Add(pane);
                    top += pane.Height + Px(12f);
                    detailPanel = pane;
                    detailBox = tb;
                }
                // Adds 4 pixels of bottom padding; the body is never shorter than 28 pixels, even
                // when empty.
                top = Math.Max(top + Px(4f), Px(28f));

                // Footer: surface + divider; the right-anchored actions laid out after the form width is known.
                int footerHeight = Px(56f);
                footer.SetBounds(0, 0, width, footerHeight);
                int leadLeft = inset - Px(4f);
                // Buttons are 32 tall, centered in the 56-pixel footer: at scale 1 their top is
                // 12.
                int buttonTop = (footerHeight - Px(32f)) / 2;
                foreach (DialogButton lead in leadButtons) {
                    lead.SetBounds(leadLeft, buttonTop, lead.Width, Px(32f));
                    footer.Controls.Add(lead);
                    // Lead buttons (Copy, then actions) run left to right, 2 pixels apart.
                    leadLeft += lead.Width + Px(2f);
                }
                int right = width - inset;
                // Iterating from the last button places it at the right edge while keeping the
                // spec's left-to-right order.
                for (int k = resultButtons.Count - 1; k >= 0; k--) {
                    DialogButton action = resultButtons[k];
                    right -= action.Width;
                    action.SetBounds(right, buttonTop, action.Width, Px(32f));
                    right -= gap;
                }
                foreach (DialogButton resultButton in resultButtons)
                    footer.Controls.Add(resultButton);

                // Fit within the work area: the body scrolls (vertically only) when the text is taller
                // than the room.
                int frame = Height - ClientSize.Height;
                if (frame <= 0) frame = Px(40f);
                int room = workArea.Height - frame - Px(20f);
                // overflow is how many pixels the dialog exceeds the usable height, which is the
                // work area minus the frame and a 20-pixel margin.
                int overflow = header.Height + top + footerHeight - room;
                // The message box shrinks first, keeping at least 60 pixels, and gains a
                // scrollbar; controls below it move up. Example: overflow 200 with a 500-pixel
                // message leaves it 300 tall.
                if (overflow > 0 && message != null) {
                    int shrink = Math.Min(overflow, messageHeight - Px(60f));
                    if (shrink > 0) {
                        message.ScrollBars = ScrollBars.Vertical;
                        message.Height = messageHeight - shrink;
                        foreach (Control child in body.Controls) if (child != message && child.Top > message.Top) child.Top -= shrink;
                        top -= shrink;
                        overflow -= shrink;
                    }
                }
                // Any remaining overflow comes from the detail pane, also keeping at least 60. It
                // is the last body block, so nothing moves. Overflow neither can absorb leaves the
                // dialog taller than the room.
                if (overflow > 0 && detailPanel != null) {
                    int shrink = Math.Min(overflow, detailPanel.Height - Px(60f));
                    if (shrink > 0) {
                        detailBox.ScrollBars = ScrollBars.Vertical;
                        detailBox.Height -= shrink;
                        detailPanel.Height -= shrink;
                        top -= shrink;
                    }
                }

                // The body goes under the header and the footer under the body; the client area is
                // exactly header plus body plus footer.
                body.SetBounds(0, header.Height, width, top);
                footer.Top = header.Height + top;
                Controls.Add(header);
                Controls.Add(body);
                Controls.Add(footer);
                ClientSize = new Size(width, header.Height + top + footerHeight);

                int order = 0;
                // Tab order starts at the result buttons and then visits Copy and the action
                // buttons.
                foreach (DialogButton btn in resultButtons) btn.TabIndex = order++;
                foreach (DialogButton btn2 in leadButtons) btn2.TabIndex = order++;
                AcceptButton = acceptButton;
                // CancelButton is set only when some result button matched DefaultResult.
                if (cancelButton != null) CancelButton = cancelButton;
                if (acceptButton != null) ActiveControl = acceptButton;
            }

            // -- Behavior -------------------------------------------------------------------------------
            protected override bool ProcessDialogKey(Keys keyData) {
                // Escape always closes with DefaultResult, whether or not a CancelButton exists;
                // it is handled before the base key processing.
                if (keyData == Keys.Escape) {
                    DialogResult = Spec.DefaultResult;
                    Close();
                    return true;
                }
                return base.ProcessDialogKey(keyData);
            }

            protected override void OnFormClosing(FormClosingEventArgs e) {
                // Every close, whether by the title bar button, Alt+F4, or a result the spec
                // lacks, is turned into DefaultResult. Callers therefore only see results of this
                // spec's buttons.
                if (DialogResult == DialogResult.None || !Spec.ResultButtons.Any(button => button.Result == DialogResult))
                    DialogResult = Spec.DefaultResult;
                base.OnFormClosing(e);
            }

            protected override void OnShown(EventArgs e) {
                base.OnShown(e);
                // Focus goes to the accept button once the form is visible; focus errors are
                // ignored.
                try {
                    (AcceptButton as Control)?.Focus();
                }
                catch {
                }
            }
        }

        /// <summary>The header: a gradient band with a round icon tile, the headline and an optional subtitle.</summary>
        private sealed class IconHeader : Control {
            /// <summary>
            /// These fields are set by BuildLayout before PreferredHeight is called.
            /// </summary>
            public ModeStatus Kind;
            public Font titleFont;
            public Font detailFont;
            public int margin;
            public int iconSize;
            public int textOffset;
            public string title = "";
            public string detail = "";

            public IconHeader() {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            private int TextWidth(int width) {
                // The width of the text column right of the icon, never under 20 pixels.
                return Math.Max(20, width - textOffset - margin);
            }

            private int TitleHeight(int width) {
                // An empty title is measured as a space, so it still takes one line.
                return (int)Math.Ceiling(Theme.MeasureText(title.Length == 0 ? " " : title, titleFont, TextWidth(width)).Height);
            }

            private int DetailHeight(int width) {
                return detail.Length == 0 ? 0 : (int)Math.Ceiling(Theme.MeasureText(detail, detailFont, TextWidth(width)).Height);
            }

            public int PreferredHeight(int width) {
                // Height is 16 pixels above and below, the title, and 2 pixels plus the subtitle
                // when there is one, with 66 as the minimum. Example at scale 1: a 22-pixel title
                // alone gives max(66, 54) = 66.
                return Math.Max(Theme.ScaleToPixels(66f), Theme.ScaleToPixels(16f) * 2 + TitleHeight(width) + (detail.Length > 0 ? Theme.ScaleToPixels(2f) + DetailHeight(width) : 0));
            }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics graphics = e.Graphics;
                Rectangle bounds = ClientRectangle;
                if (bounds.Width <= 0 || bounds.Height <= 0)
                    return;
                Color from;
                Color to;
                // The gradient pair is chosen by Kind: one for Unknown, one for On, one for
                // everything else.
                if (Kind == ModeStatus.Unknown) {
                    from = Theme.ColorFromRgb(0x8E1B1B);
                    to = Theme.ColorFromRgb(0xC62828);
                }
                else if (Kind == ModeStatus.On) {
                    from = Theme.ColorFromRgb(0x8A4B00);
                    to = Theme.ColorFromRgb(0xB26A00);
                }
                else {
                    from = Theme.ColorFromRgb(0x1C3461);
                    to = Theme.ColorFromRgb(0x24427A);
                }
                using (LinearGradientBrush gradient = new LinearGradientBrush(new Rectangle(0, 0, bounds.Width + 1, bounds.Height), from, to, LinearGradientMode.Horizontal))
                    graphics.FillRectangle(gradient, bounds);
                Theme.ApplySmoothing(graphics);

                float scale = Theme.UiScale;
                float size = iconSize;
                // The icon tile is a translucent white circle in the left margin, centered
                // vertically.
                float centerX = margin + size / 2f;
                float centerY = bounds.Height / 2f;
                using (SolidBrush tile = new SolidBrush(Color.FromArgb(46, 255, 255, 255)))
                    graphics.FillEllipse(tile, new RectangleF(margin, centerY - size / 2f, size, size));
                using (Pen pen = new Pen(Color.White, Math.Max(2f, 2.4f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                using (SolidBrush white = new SolidBrush(Color.White)) {
                    // The glyph is drawn in the tile, scaled by the UI scale: crossed arms for
                    // Unknown, a bar above a dot for On, a dot above a bar otherwise.
                    if (Kind == ModeStatus.Unknown) {
                        float arm = 5.5f * scale;
                        graphics.DrawLine(pen, centerX - arm, centerY - arm, centerX + arm, centerY + arm);
                        graphics.DrawLine(pen, centerX + arm, centerY - arm, centerX - arm, centerY + arm);
                    }
                    else if (Kind == ModeStatus.On) {
                        graphics.DrawLine(pen, centerX, centerY - 8f * scale, centerX, centerY + 2.5f * scale);
                        graphics.FillEllipse(white, centerX - 1.7f * scale, centerY + 5.5f * scale, 3.4f * scale, 3.4f * scale);
                    }
                    else {
                        graphics.FillEllipse(white, centerX - 1.7f * scale, centerY - 9f * scale, 3.4f * scale, 3.4f * scale);
                        graphics.DrawLine(pen, centerX, centerY - 2.5f * scale, centerX, centerY + 8f * scale);
                    }
                }

                int textWidth = TextWidth(bounds.Width);
                int titleHeight = TitleHeight(bounds.Width);
                int detailHeight = DetailHeight(bounds.Width);
                int blockHeight = titleHeight + (detailHeight > 0 ? Theme.ScaleToPixels(2f) + detailHeight : 0);
                // The title and subtitle are centered vertically as one block.
                int textTop = (bounds.Height - blockHeight) / 2;
                using (StringFormat format = new StringFormat { HotkeyPrefix = HotkeyPrefix.None }) {
                    using (SolidBrush brush = new SolidBrush(Color.White))
                        graphics.DrawString(title, titleFont, brush, new RectangleF(textOffset, textTop, textWidth, titleHeight + 2), format);
                    if (detailHeight > 0) {
                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(220, 255, 255, 255)))
                            graphics.DrawString(detail, detailFont, brush, new RectangleF(textOffset, textTop + titleHeight + Theme.ScaleToPixels(2f), textWidth, detailHeight + 2), format);
                    }
                }
            }
        }

        /// <summary>A panel with a 1px line along its top edge.</summary>
        private sealed class TopBorderPanel : Panel {
            /// <summary>
            /// Drawn as a one-pixel line across y = 0 after the normal panel background.
            /// </summary>
            public Color LineColor;

            public TopBorderPanel() {
                SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e) {
                base.OnPaint(e);
                using (Pen pen = new Pen(LineColor))
                    e.Graphics.DrawLine(pen, 0, 0, Width, 0);
            }
        }

        /// <summary>A recessed panel outlined by a rounded rectangle.</summary>
        private sealed class RoundedPanel : Panel {
            public Color BorderColor;

            public RoundedPanel() {
                SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e) {
                base.OnPaint(e);
                Graphics graphics = e.Graphics;
                Theme.ApplySmoothing(graphics);
                // The outline is inset by half a pixel so the one-pixel pen falls on whole pixels,
                // with a 3-pixel corner radius.
                using (GraphicsPath path = Theme.CreateRoundedPath(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.ScaleToPixels(3f)))
                using (Pen pen = new Pen(BorderColor))
                    graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// A footer button: a filled pill for the primary action, an outlined pill for a secondary one,
        /// or link-style text; a focused button carries a stronger ring.
        /// </summary>
        internal sealed class DialogButton : Control, IButtonControl {
            public enum ButtonStyle {
                Primary, // the default/consent action: filled blue pill
                Secondary, // a secondary action: outlined pill
                Link, // a link-style action
            }

            private readonly ButtonStyle style;
            private bool hovered;
            private bool pressed;
            private bool isDefault;

            /// <summary>
            /// When set to anything but None, a click copies it to the containing form's
            /// DialogResult, which ends a modal dialog.
            /// </summary>
            public DialogResult DialogResult { get; set; }

            public DialogButton(string text, ButtonStyle style) {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
                    true);
                this.style = style;
                Text = text;
                TabStop = true;
                Cursor = Cursors.Hand;
                // The size is fixed from the caption at construction. Later Text changes only
                // repaint; the size is not recomputed.
                Size = new Size(PreferredW, Theme.ScaleToPixels(32f));
            }

            private Font Fnt {
                get {
                    return Theme.GetCachedFont(9.5f, style == ButtonStyle.Primary ? FontStyle.Bold : FontStyle.Regular);
                }
            }

            private int PreferredW {
                get {
                    int textW = TextRenderer.MeasureText(Text ?? "", Fnt, new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
                    // Link style is the text width plus 10. Pills are the text width plus 34, at
                    // least 80.
                    return style == ButtonStyle.Link ? textW + Theme.ScaleToPixels(10f) : Math.Max(Theme.ScaleToPixels(80f), textW + Theme.ScaleToPixels(34f));
                }
            }

            protected override void OnTextChanged(EventArgs e) {
                base.OnTextChanged(e);
                Invalidate();
            }

            // -- Button protocol ------------------------------------------------------------------------
            public void NotifyDefault(bool value) {
                if (isDefault != value) {
                    isDefault = value;
                    Invalidate();
                }
            }

            /// <summary>
            /// The form calls this through IButtonControl when Enter triggers AcceptButton; it
            /// raises the same OnClick as a mouse click.
            /// </summary>
            public void PerformClick() {
                if (CanSelect || Enabled)
                    OnClick(EventArgs.Empty);
            }

            protected override void OnClick(EventArgs e) {
                // Click handlers run first, then the dialog result is applied to the form.
                base.OnClick(e);
                if (DialogResult != DialogResult.None) {
                    Form form = FindForm();
                    if (form != null) form.DialogResult = DialogResult;
                }
            }

            protected override bool IsInputKey(Keys k) {
                // Space is claimed as an input key so it reaches OnKeyDown rather than being
                // consumed by dialog key handling.
                return k == Keys.Space || base.IsInputKey(k);
            }

            protected override void OnKeyDown(KeyEventArgs e) {
                base.OnKeyDown(e);
                if (e.KeyCode == Keys.Space) {
                    // As with a standard button, Space marks the press on key down and clicks on
                    // key up. Losing focus in between cancels the press.
                    pressed = true;
                    Invalidate();
                    e.Handled = true;
                }
            }

            protected override void OnKeyUp(KeyEventArgs e) {
                base.OnKeyUp(e);
                if (e.KeyCode == Keys.Space && pressed) {
                    pressed = false;
                    Invalidate();
                    PerformClick();
                    e.Handled = true;
                }
            }

            protected override void OnGotFocus(EventArgs e) {
                base.OnGotFocus(e);
                Invalidate();
            }

            protected override void OnLostFocus(EventArgs e) {
                base.OnLostFocus(e);
                pressed = false;
                Invalidate();
            }

            protected override void OnMouseEnter(EventArgs e) {
                base.OnMouseEnter(e);
                hovered = true;
                Invalidate();
            }

            protected override void OnMouseLeave(EventArgs e) {
                base.OnMouseLeave(e);
                hovered = false;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics graphics = e.Graphics;
                graphics.Clear(BackColor);
                Theme.ApplySmoothing(graphics);
                // The drawing rectangle is inset 1.5 pixels; nothing is painted when it is under 4
                // pixels in either direction.
                RectangleF body = new RectangleF(1.5f, 1.5f, Width - 3.5f, Height - 3.5f);
                if (body.Width < 4f || body.Height < 4f)
                    return;

                // The focus cue is drawn only when the button has focus and Windows is showing
                // focus cues.
                bool focusCue = Focused && ShowFocusCues;
                if (style == ButtonStyle.Link) {
                    // Link style changes color and underlines on hover, and draws a dotted focus
                    // rectangle instead of a ring.
                    Color color = hovered ? Theme.ColorFromRgb(0x2257B0) : Theme.ColorFromRgb(0x2F6FD6);
                    Font font = hovered ? Theme.GetCachedFont(9.5f, FontStyle.Underline) : Fnt;
                    TextRenderer.DrawText(graphics, Text, font, Rectangle.Round(body), color, BackColor,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    if (focusCue)
                        ControlPaint.DrawFocusRectangle(graphics, Rectangle.Round(new RectangleF(body.X + 1f, body.Y + 3f, body.Width - 2f, body.Height - 6f)));
                    return;
                }

                Color fill;
                Color border;
                Color text;
                if (style == ButtonStyle.Primary) {
                    // Hover and press share one darker fill; a secondary button keeps its border
                    // color unless focused.
                    fill = hovered || pressed ? Theme.ColorFromRgb(0x2560BD) : Theme.ColorFromRgb(0x2F6FD6);
                    border = fill;
                    text = Color.White;
                }
                else {
                    fill = hovered || pressed ? Theme.ColorFromRgb(0xEEF3FB) : Color.White;
                    border = Theme.ColorFromRgb(0xC5CCD8);
                    text = Theme.ColorFromRgb(0x1D2433);
                }
                if (focusCue) border = Theme.ColorFromRgb(0x1F4FA0);
                // A radius of half the height makes the ends fully round.
                using (GraphicsPath path = Theme.CreateRoundedPath(body, body.Height / 2f)) // half-height radius: a pill
                {
                    using (SolidBrush brush = new SolidBrush(fill))
                        graphics.FillPath(brush, path);
                    // A focused button gets a thicker border, at least 1.5 pixels, scaled by the
                    // UI scale.
                    using (Pen pen = new Pen(border, focusCue ? Math.Max(1.5f, 1.6f * Theme.UiScale) : 1f))
                        graphics.DrawPath(pen, path);
                }
                if (focusCue && style == ButtonStyle.Primary) // inner ring, white on blue
                {
                    using (GraphicsPath inner = Theme.CreateRoundedPath(new RectangleF(body.X + 2.5f, body.Y + 2.5f, body.Width - 5f, body.Height - 5f), (body.Height - 5f) / 2f))
                    using (Pen pen = new Pen(Color.FromArgb(150, 255, 255, 255), 1f))
                        graphics.DrawPath(pen, inner);
                }
                // The text uses the fill as its background color, so it blends into the pill.
                TextRenderer.DrawText(graphics, Text, Fnt, Rectangle.Round(body), text, fill,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
