/*
 * Runs a chat window in which the user's questions go to an AI, either a command-line AI program
 * on this PC or a relay service, and the answers appear as HTML rendered from markdown inside an
 * embedded WebBrowser. The constructor builds the docked top bar, the context panel, the bottom
 * input area and the page. It turns the browser's Navigating event into a small command channel:
 * custom-scheme links copy an answer or a code block, and web links open outside. send() locks the
 * route and look-up choice on the first question, runs the AI call on a background thread and
 * brings the answer back with BeginInvoke. A timer animates a thinking bubble that the static
 * Activity event feeds, and nativeCopy puts plain text plus a CF_HTML envelope on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Controls;
using Timer = System.Windows.Forms.Timer;
namespace Firewall
{
    /// <summary>
    /// A chat window: an AI answers questions about this computer's protection, with read-only access to Quametix's data.
    /// </summary>
    internal sealed class AiChatForm : Form
    {
        /// <summary>
        /// The browser only shows the generated page; its context menu and drag-and-drop are off,
        /// and the Navigating handler below filters every link.
        /// </summary>
        private readonly WebBrowser browser = new WebBrowser {Dock = DockStyle.Fill, IsWebBrowserContextMenuEnabled = false, AllowWebBrowserDrop = false, ScriptErrorsSuppressed = true};
        private readonly TextBox questionBox = new TextBox {Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 10F)};
        private readonly Button sendButton = new Button {Text = "Send", Width = 90, Height = 56};
        private readonly TextBox contextBox = new TextBox {Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 8.5F), Visible = false};
        private readonly ComboBox modelBox = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList, Width = 300};
        private readonly CheckBox lookUpBox = new CheckBox {Text = "Let the AI look up more data on this computer", AutoSize = true};
        private readonly Label lockLabel = new Label {AutoSize = true, ForeColor = Color.Gray, Font = new Font("Segoe UI", 8F)};
        /// <summary>
        /// A null token is treated as "look-ups unavailable". It is asked for once when the context
        /// line is refreshed and again at send time.
        /// </summary>
        private readonly Func<bool, string> getToken;   // viaRelay -> the read-only access token, or null
        /// <summary>
        /// Used only for the chat's first question; later questions go out as typed, apart from
        /// redaction.
        /// </summary>
        private readonly Func<string, string, bool, string> buildQuestion; // (question, context, may look up) -> the question as sent
        /// <summary>
        /// Plain-text transcript of "YOU:" and "AI:" turns, copied by "Copy conversation" together
        /// with conversationHtml.
        /// </summary>
        private readonly StringBuilder conversation = new StringBuilder();
        /// <summary>
        /// Passed by ref into the AI call and replaced only when that call hands back a non-null
        /// session, so later questions pass the same one.
        /// </summary>
        private string sessionId;                  // the AI session this chat runs in
        /// <summary>
        /// Stays true until an answer arrives. A failed first question keeps it true and unlocks
        /// the model choice again.
        /// </summary>
        private bool firstQuestion = true;
        /// <summary>
        /// busy blocks a second send while an answer is pending; pageReady is set once the page has
        /// loaded.
        /// </summary>
        private bool busy, pageReady;
        private int codeId;                        // unique ids for the code blocks' copy buttons
        /// <summary>
        /// Filled by renderMarkdown for each closed code fence and read by the Navigating handler
        /// when a copy link is clicked. codeId keeps counting across all answers, so ids never
        /// repeat within one form.
        /// </summary>
        private readonly Dictionary<int, string> codeBlocks = new Dictionary<int, string>();      // id -> the code block's exact source for the copy button
        private readonly Dictionary<int, string[]> answers = new Dictionary<int, string[]>();  // id -> [answer text, answer HTML], for the answer's copy button
        private readonly StringBuilder conversationHtml = new StringBuilder(); // the conversation as HTML, for pasting into Word/mail
        private int answerId;                      // unique ids for the answers' copy buttons
        /// <summary>
        /// Flushed in arrival order by DocumentCompleted, so early rows such as the first question
        /// still appear in sequence.
        /// </summary>
        private readonly List<string> pending = new List<string>();   // rows that arrived before the page was ready
        private Panel bottomPanel;                 // the bottom input area (height follows its content)
        private Label hintLabel;                   // Enter to send / Shift+Enter hints line
        private LinkLabel copyLink;                // Copy conversation
        /// <summary>
        /// lay() sets the panel's height, which raises SizeChanged, which calls lay() again; this
        /// flag stops that loop.
        /// </summary>
        private bool laying;                       // re-entrancy guard while laying the bottom out
        /// <summary>
        /// Compared with the combo's text to tell the relay route from the local one.
        /// </summary>
        private string relayModel;                 // the relay model's label, or null
        private readonly Label infoLabel = new Label {ForeColor = Color.Gray};
        /// <summary>
        /// Static, so code with no reference to a form can report look-ups. A form subscribes only
        /// while its thinking bubble is shown.
        /// </summary>
        public static event Action<string> Activity; // subscribers of the live activity stream
        private Timer thinkingTimer;               // animates the "thinking" bubble while an answer is on its way
        private DateTime thinkingSince;            // when the current question was sent
        private int thinkingFrame;                 // frame counter for the animation
        /// <summary>
        /// Kept without duplicates: a repeated look-up moves to the end.
        /// </summary>
        private readonly List<string> lookedUp = new List<string>(); // what the AI looked up, most recent last
        /// <summary>
        /// At least one of local and relay must be true. With neither, the combo stays empty and
        /// setting SelectedIndex to 0 throws ArgumentOutOfRangeException.
        /// </summary>
        public AiChatForm(string question, string context, bool local, bool relay, string relayName, Func<bool, string> tokenFor, Func<string, string, bool, string> questionFor)
        {
            getToken = tokenFor;
            buildQuestion = questionFor;
            Text = "Ask AI"; Width = 860; Height = 720; StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = true; MinimumSize = new Size(560, 420);
            BackColor = Color.White; Font = DialogFrame.Body; ForeColor = DialogFrame.TextColor; DialogFrame.FitToScreen(this);

            // The top bar: which AI answers, whether it may look up data, and the context it gets.
            Panel fd = new Panel {Dock = DockStyle.Top, Height = 54, Width = 860, BackColor = Color.White, Padding = new Padding(10, 6, 10, 4)};
            // Added first, so index 0 is the local AI whenever both routes exist.
            if (local) modelBox.Items.Add("AI on this computer");
            // The relay entry's label is stored so ViaRelay can recognise it by text.
            if (relay) modelBox.Items.Add(relayModel = relayName);
            modelBox.SelectedIndex = 0; modelBox.Left = 20; modelBox.Top = 8;
            lookUpBox.Left = 334; lookUpBox.Top = 10;
            LinkLabel fc = new LinkLabel {Text = "Context from Quametix ▸", AutoSize = true, Top = 11, Anchor = AnchorStyles.Top | AnchorStyles.Right};
            lockLabel.Left = 20; lockLabel.Top = 36;
            fd.Controls.AddRange(new Control[] {modelBox, lookUpBox, fc, lockLabel});
            fc.Left = fd.Width - 180;
            // The model box shrinks to leave room for the check box, within 160 to 300 pixels.
            // With a 860-pixel client width and a 280-pixel check box, 860-20-14-280-20 = 526, so
            // it stays at 300 and the check box sits at 334. When the check box would run into the
            // context link, the link drops to the lock label's row.
            fd.Resize += delegate { modelBox.Width = Math.Max(160, Math.Min(300, fd.ClientSize.Width - 20 - 14 - lookUpBox.PreferredSize.Width - 20)); lookUpBox.Left = modelBox.Right + 14; fc.Top = lookUpBox.Right + 12 > fc.Left ? lockLabel.Top : 11; };
            fd.Paint += delegate(object _, PaintEventArgs __) { using (Pen pen = new Pen(DialogFrame.DisabledFill)) __.Graphics.DrawLine(pen, 0, fd.Height - 1, fd.Width, fd.Height - 1); };

            // The context the AI gets for this computer, readable by hand.
            contextBox.Text = (context ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Hidden until the context link is clicked.
            Panel se = new Panel {Dock = DockStyle.Top, Height = 190, Visible = false, Padding = new Padding(20, 6, 20, 8), BackColor = DialogFrame.PaleFill};
            contextBox.Dock = DockStyle.Fill; contextBox.Visible = true; se.Controls.Add(contextBox);
            fc.LinkClicked += delegate { se.Visible = !se.Visible; fc.Text = "Context from Quametix " + (se.Visible ? "▾" : "▸"); };

            // The bottom input area: send row, hints row and the info line - heights follow the content.
            Panel sf = bottomPanel = new Panel {Dock = DockStyle.Bottom, Height = 104, Width = 860, BackColor = DialogFrame.PaleFill};
            sf.Controls.AddRange(new Control[] {questionBox, sendButton, hintLabel = new Label {AutoSize = true, ForeColor = Color.Gray, Text = "Enter = send   ·   Shift+Enter = new line"}, infoLabel, copyLink = new LinkLabel {Text = "Copy conversation", AutoSize = true}});
            // Any change that can alter the bottom area's height (its width, the info text, the
            // copy link's text) re-runs the layout.
            sf.SizeChanged += delegate { lay(); }; infoLabel.TextChanged += delegate { lay(); }; copyLink.TextChanged += delegate { lay(); }; sf.Paint += delegate(object sender, PaintEventArgs e) { using (Pen pen = new Pen(DialogFrame.DisabledFill)) e.Graphics.DrawLine(pen, 0, 0, sf.Width, 0); }; copyLink.LinkClicked += delegate { copyConversation(); };

            // The browser is added first so its Fill takes only what the docked panels leave. The
            // header, added last, ends up above the top bar.
            Controls.Add(browser); Controls.Add(sf); Controls.Add(se); Controls.Add(fd);
            OptionCard ghead = DialogFrame.CreateHeader("chat", "Ask AI", "Questions about this computer's protection - answered with Quametix's data, read-only.");
            // The header's height is measured for the current client width, since its text may
            // wrap.
            ghead.Height = ghead.GetPreferredHeight(ClientSize.Width); Controls.Add(ghead);
            DialogFrame.ApplyTheme(fd); DialogFrame.ApplyTheme(sf);
            // lay() is called once directly so the bottom area is sized before any SizeChanged
            // arrives.
            DialogFrame.StyleButton(sendButton, Phase.Starting); lay();

            // Enter without Shift sends, and SuppressKeyPress keeps the newline out of the box.
            // Shift+Enter falls through to AcceptsReturn and inserts a line break.
            questionBox.Text = question ?? ""; questionBox.KeyDown += delegate(object _, KeyEventArgs e) { if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; send(); } };
            sendButton.Click += delegate { send(); };
            modelBox.SelectedIndexChanged += delegate { setContextLine(); };
            // Fills the info line and sets the look-up box's enabled state and tooltip for the
            // initial route.
            setContextLine();

            // Relies on setContextLine above: the box is enabled only when a token exists.
            if (lookUpBox.Enabled) lookUpBox.Checked = true; // look-ups on by default when access is available
            browser.ObjectForScripting = new WinFwView.AiChatBridge();
            // Links inside the page act as commands. The answer and copy schemes are cancelled and
            // handled here, and web links open outside the browser.
            browser.Navigating += delegate(object _, WebBrowserNavigatingEventArgs e)
            {
                string u = e.Url.OriginalString ?? "";
                if (u.StartsWith("quametix-answer:", StringComparison.OrdinalIgnoreCase))
                {
                    // Substring(16) skips the 16-character answer scheme prefix. Trim('/') drops
                    // any slashes, so a URL ending in "3/" still parses as id 3.
                    e.Cancel = true; int n1;
                    string[] pair;
                    if (int.TryParse(u.Substring(16).Trim('/'), out n1) && answers.TryGetValue(n1, out pair))
                    {
                        // The plain text is normalised to "\r\n"; the stored HTML goes out as the
                        // rich-text format.
                        bool okc = nativeCopy(pair[0].Replace("\r\n", "\n").Replace("\n", "\r\n"), pair[1]);
                        try
                        {
                            HtmlElement el = browser.Document.GetElementById("ac" + n1);
                            // The label shows the result, and a one-shot timer disposes itself and
                            // restores "Copy" after 2 s. The try/catch covers the element or page
                            // being gone by then.
                            if (el != null) { el.InnerText = okc ? "Copied ✓" : "Copy failed"; Timer rt = new Timer {Interval = 2000}; rt.Tick += delegate { rt.Stop(); rt.Dispose(); try { el.InnerText = "Copy"; } catch { } }; rt.Start(); }
                        }
                        catch { }
                    }
                }
                else if (u.StartsWith("quametix-copy:", StringComparison.OrdinalIgnoreCase))
                {
                    // Substring(14) skips the 14-character copy scheme prefix.
                    e.Cancel = true; int n2;
                    string block;
                    if (int.TryParse(u.Substring(14).Trim('/'), out n2) && codeBlocks.TryGetValue(n2, out block))
                    {
                        // Plain text only: a code block pastes exactly as it is.
                        bool okb = nativeCopy(block, null);
                        try
                        {
                            HtmlElement el = browser.Document.GetElementById("cp" + n2);
                            if (el != null) { el.InnerText = okb ? "Copied ✓" : "Copy failed"; Timer rt = new Timer {Interval = 2000}; rt.Tick += delegate { rt.Stop(); rt.Dispose(); try { el.InnerText = "Copy"; } catch { } }; rt.Start(); }
                        }
                        catch { }
                    }
                }
                else if (e.Url.Scheme == "http" || e.Url.Scheme == "https")
                {
                    e.Cancel = true;
                    // Opened with the system's default handler. A failure to launch is ignored.
                    try { Process.Start(e.Url.ToString()); } catch { }
                }
            };
            // pageReady is set before the flush so that addRow appends directly instead of queuing
            // the rows again.
            browser.DocumentCompleted += delegate { pageReady = true; foreach (string s in pending) addRow(s); pending.Clear(); };
            // Assigned after the handlers are wired, so DocumentCompleted cannot be missed.
            browser.DocumentText = pageHtml();
            // Puts the caret after any prefilled question.
            Shown += delegate { questionBox.Focus(); questionBox.SelectionStart = questionBox.TextLength; };
        }
        // The bottom input area lays itself out: the question box and the send button share the top row, the hints line
        // sits under it with the info line beside it (or below it when there is no room), and the panel's height follows its content.
        private void lay()
        {
            Panel f = bottomPanel;
            // Guards against calls before the bottom controls exist and against re-entry from this
            // method's own height change.
            if (f == null || hintLabel == null || laying) return;
            laying = true;
            try
            {
                int pad = Theme.ScaleToPixels(20), pad2 = Theme.ScaleToPixels(16);
                int fw = f.ClientSize.Width;
                sendButton.Size = new Size(Theme.ScaleToPixels(90), Theme.ScaleToPixels(56));
                sendButton.Location = new Point(fw - pad - sendButton.Width, Theme.ScaleToPixels(12));
                // The question box takes the width left of the send button minus a gap, but never
                // less than 80 scaled pixels.
                questionBox.SetBounds(pad, Theme.ScaleToPixels(12), Math.Max(Theme.ScaleToPixels(80), sendButton.Left - Theme.ScaleToPixels(12) - pad), Theme.ScaleToPixels(56));
                int row2 = questionBox.Bottom + Theme.ScaleToPixels(8);
                hintLabel.Location = new Point(pad, row2);
                copyLink.Location = new Point(fw - pad - copyLink.PreferredWidth, row2);
                // The info line tries to fit between the hint and the copy link. With a scale
                // factor of 1, a 560-pixel panel, a 230-pixel hint and a 120-pixel link: l2 =
                // 20+230+16 = 266, the link's Left = 420 and w2 = 420-16-266 = 138.
                int l2 = hintLabel.Left + hintLabel.PreferredWidth + pad2, w2 = copyLink.Left - pad2 - l2, h2 = row2;
                // Below 160 scaled pixels, as in that example, the info line moves to its own row
                // under the hint and the link, spanning the full width.
                if (w2 < Theme.ScaleToPixels(160)) { l2 = pad; w2 = Math.Max(Theme.ScaleToPixels(40), fw - 2 * pad); h2 = row2 + Math.Max(hintLabel.PreferredHeight, copyLink.PreferredHeight) + Theme.ScaleToPixels(4); }
                // Empty info text takes no height. Otherwise the height is that of the text
                // wrapped to width w2.
                int h3 = infoLabel.Text.Length == 0 ? 0 : infoLabel.GetPreferredSize(new Size(w2, 0)).Height;
                infoLabel.SetBounds(l2, h2, w2, h3);
                // The panel ends 14 scaled pixels below the lowest of the hint, the link and the
                // info line.
                int bottom = Math.Max(Math.Max(hintLabel.Top + hintLabel.PreferredHeight, copyLink.Top + copyLink.PreferredHeight), infoLabel.Bottom);
                int want = bottom + Theme.ScaleToPixels(14);
                // Set only on a change, since each set raises SizeChanged again.
                if (f.Height != want) f.Height = want;
            }
            finally { laying = false; }
        }
        // A relay model is named on the label; anything else is the AI installed on this PC.
        private bool ViaRelay { get { return relayModel != null && modelBox.Text == relayModel; } }
        private void setContextLine()
        {
            // The wording depends on the route and on whether redaction is on.
            infoLabel.Text = (ViaRelay ? "Sent to the Quametix AI service." : "Answered by the AI tool installed on this computer.") + (AiTextRedactor.Enabled ? " Names and e-mail addresses are replaced (USER-1...)." : "") + " The AI can only READ - it never changes anything.";
            // Look-ups need an access token, and are chosen per chat on its first question.
            string tok = getToken(ViaRelay);
            // Look-ups can be chosen only while a token exists and no answer has arrived yet.
            lookUpBox.Enabled = tok != null && firstQuestion;
            // Unchecked when there is no token, so a later send does not ask for one.
            if (tok == null) lookUpBox.Checked = false;
            // Picks one of three tooltips: access available, relay route without access, or local
            // route without access.
            WinFwView.MainForm.ToolTips.SetToolTip(lookUpBox, tok != null ? "The AI may read this computer's Quametix data (log, rules, bans - read-only) while it answers." : ViaRelay ? "Needs AI access (MCP) on a LAN address: Help > AI access > Listen on." : "Needs AI access (MCP) switched on: Help > AI access.");
        }
        private void send()
        {
            string q = questionBox.Text.Trim();
            // Empty or whitespace-only input, or input while an answer is pending, is ignored.
            if (q.Length == 0 || busy) return;
            bool viaRelay = ViaRelay;
            // Fetched again only when look-ups are checked.
            string token = lookUpBox.Checked ? getToken(viaRelay) : null; // re-checked now: access may have been switched off while the chat was open
            // Redaction covers everything sent, including the context that buildQuestion adds on
            // the first question.
            string q2 = AiTextRedactor.Redact(firstQuestion ? buildQuestion(q, contextBox.Text.Trim(), token != null) : q); // the question as sent: with the context on the chat's first question, names replaced
            // The bubble shows the user's own words only; the rest of what was sent stays out of the on-screen chat.
            addRow("<div class='row me'><div class='bubble me'>" + inlineMarkup(hEnc(q)).Replace("\n", "<br>") + "</div></div>" + (firstQuestion ? "<div class='ctxnote'>with Quametix's context" + (token != null ? " · may look up this computer's data" : "") + "</div>" : ""));
            // The ids "thinking" and "thinkText" let removeThinking and thinkingTick find this
            // bubble.
            addRow("<div class='row ai' id='thinking'><div class='bubble ai think'><span id='thinkText'>Thinking</span></div></div>");
            startThinkingTimer();
            // Turns are separated by a blank line, except before the first one.
            conversation.Append((conversation.Length > 0 ? "\r\n\r\n" : "") + "YOU: " + q + "\r\n\r\n");
            conversationHtml.Append("<p><b>You:</b> " + hEnc(q).Replace("\n", "<br>") + "</p>");
            // The route and look-up controls stay disabled until the answer returns; on the first
            // question the lock label explains why.
            questionBox.Clear(); busy = true; sendButton.Enabled = false; modelBox.Enabled = false; lookUpBox.Enabled = false; if (firstQuestion) lockLabel.Text = lookUpBox.Checked ? "✓ locked for this chat - new chat: Ask AI again" : "locked for this chat - new chat: Ask AI again";
            // Copied into locals so the thread reads fixed values and can pass the session by ref
            // without touching the field from another thread.
            string q3 = q2, tok = token, ses = sessionId; bool relay = viaRelay;
            // Runs off the UI thread so the form stays responsive while the AI answers.
            Thread th = new Thread(delegate()
            {
                // Only the question handed to the AI program on this PC is noted in the sent log.
                if (!relay) SentLog.Record("Ask AI (the AI program on this PC)", "Claude Code / your AI command", "your question (" + q3.Length + " characters" + (AiTextRedactor.Enabled ? ", user names replaced by placeholders" : "") + ") handed to the AI program installed here - it sends it to its own provider", 1, true);
                // Only the local route is recorded in SentLog, with the length of what was sent
                // and whether names were replaced.
                string err;
                // Both routes return the answer, or null with an error in err, and may hand back a
                // session id through ses.
                string done = relay
                    ? RelayClient.Ask(q3, tok, ref ses, out err)                                       // relay route: the Quametix AI service, which can look up this computer
                    : ClaudeCli.AskClaudeWithOptions(q3, "quametix", tok, 300, ref ses, out err, false); // the AI installed on this PC
                // Puts the redacted names back into the answer before it is shown or copied.
                done = AiTextRedactor.Restore(done);
                try
                {
                    // BeginInvoke runs the update on the UI thread. The catch covers a form that
                    // was closed while the thread waited.
                    BeginInvoke((Action)delegate
                    {
                        busy = false; sendButton.Enabled = true;
                        // A success ends the first-question phase. A first-question failure
                        // unlocks the route, recomputes the look-up state and clears the lock
                        // label; later failures keep the lock.
                        if (done != null) firstQuestion = false; else if (firstQuestion) { modelBox.Enabled = true; setContextLine(); lockLabel.Text = ""; }
                        if (ses != null) sessionId = ses;
                        removeThinking();
                        // The answer is rendered once, and both its text and its HTML are stored
                        // under a new id for the answer's copy link. It is then added to the page
                        // and to both transcripts.
                        if (done != null) { string html = renderMarkdown(done); int id = ++answerId; answers[id] = new string[] {done, html}; addRow("<div class='row ai'><div class='bubble ai'><div class='acopy'><a href='quametix-answer:" + id + "' id='ac" + id + "'>Copy</a></div>" + html + "<div class='time'>" + DateTime.Now.ToString("HH:mm") + "</div></div></div>"); conversation.Append("AI: " + done); conversationHtml.Append("<p><b>AI:</b></p>" + html + "<hr>"); }
                        else addRow("<div class='row ai'><div class='bubble err'>Could not get an answer: " + hEnc(err) + "</div></div>");
                        // Focus returns to the input so the next question can be typed right away.
                        questionBox.Focus();
                    });
                }
                catch { }
            });
            // A background thread does not keep the process alive after the app exits.
            th.IsBackground = true; th.Start();
        }
        // Appends a row to the chat, or keeps it until the page is ready.
        private void addRow(string row)
        {
            // Queued until DocumentCompleted when the page is not ready yet.
            if (!pageReady || browser.Document == null) { pending.Add(row); return; }
            HtmlElement d = browser.Document.GetElementById("log"); if (d == null) return;
            // Each row is wrapped in a new div and set through InnerHtml, so the row's markup is
            // parsed by the browser.
            HtmlElement div = browser.Document.CreateElement("div"); div.InnerHtml = row; d.AppendChild(div);
            // Scrolls past the body's height so the newest row is in view. A scroll failure is
            // ignored.
            try { browser.Document.Window.ScrollTo(0, browser.Document.Body.ScrollRectangle.Height + 1000); } catch { }
        }
        // The moving "thinking" bubble is removed by its id in the page itself (it carries no text to match).
        private void removeThinking()
        {
            // Stops the animation first, so no tick writes to the bubble after it is gone.
            stopThinkingTimer();
            try
            {
                HtmlElement el = browser.Document.GetElementById("thinking");
                // Setting OuterHtml to empty removes the element itself.
                if (el != null) el.OuterHtml = "";
            }
            catch { }
        }
        // Copies the whole conversation: plain text, and HTML for Word and mail.
        private void copyConversation()
        {
            // Nothing is copied before the first question.
            if (conversation.Length == 0) return;
            copyLink.Text = nativeCopy(conversation.ToString(), conversationHtml.ToString()) ? "Copied ✓" : "Copy failed";
            Timer rt = new Timer {Interval = 2000};
            // A one-shot timer restores the link's label after 2 s and disposes itself.
            rt.Tick += delegate { rt.Stop(); rt.Dispose(); copyLink.Text = "Copy conversation"; };
            rt.Start();
        }
        // What the AI looks up while it answers; an open chat shows it in its thinking bubble.
        public static void RaiseActivity(string msg) { try { Action<string> d = Activity; if (d != null) d(msg); } catch { } }
        /// <summary>
        /// It may be called from any thread, so the change to lookedUp is made on the UI thread.
        /// The change happens only while a thinking timer is active, and removing before adding
        /// keeps the list unique with the newest last.
        /// </summary>
        private void setThinking(string lookup)
        {
            try { BeginInvoke((Action)delegate { if (thinkingTimer != null && !String.IsNullOrEmpty(lookup)) { lookedUp.Remove(lookup); lookedUp.Add(lookup); } }); }
            catch { }
        }
        private void startThinkingTimer()
        {
            // Stopping first prevents a second subscription to Activity and a second timer.
            stopThinkingTimer();
            thinkingSince = DateTime.UtcNow; thinkingFrame = 0; lookedUp.Clear();
            // Subscribed only while an answer is on its way.
            Activity += setThinking;
            thinkingTimer = new Timer {Interval = 400};
            thinkingTimer.Tick += thinkingTick;
            thinkingTimer.Start();
        }
        private void stopThinkingTimer()
        {
            // Unsubscribing matters because the static event would otherwise keep calling into
            // this form after it closes.
            Activity -= setThinking;
            if (thinkingTimer != null) { thinkingTimer.Stop(); thinkingTimer.Dispose(); thinkingTimer = null; }
        }
        // Animated dots, the seconds waited and the last few look-ups.
        private void thinkingTick(object sender, EventArgs e)
        {
            try
            {
                HtmlElement el = browser.Document != null ? browser.Document.GetElementById("thinkText") : null;
                if (el == null) return;
                thinkingFrame++;
                int secs = (int)(DateTime.UtcNow - thinkingSince).TotalSeconds;
                // The dots cycle through 0 to 3 and are padded with non-breaking spaces to three
                // characters, so the text width stays steady. Frame 5 gives "." plus two padding
                // spaces.
                string dots = new string('.', thinkingFrame % 4).PadRight(3, '\u00A0');
                // Shows at most the last four look-ups.
                string looked = lookedUp.Count > 0 ? "  ·  looked up: " + String.Join(", ", lookedUp.Skip(Math.Max(0, lookedUp.Count - 4)).ToArray()) : "";
                // The seconds appear only from 2 s on.
                el.InnerText = "Thinking" + dots + (secs >= 2 ? " " + secs + " s" : "") + looked;
            }
            catch { }
        }
        /// <summary>
        /// Stops the timer and drops the Activity subscription when the form closes.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) { stopThinkingTimer(); base.OnFormClosed(e); }
        protected override void WndProc(ref Message m)
        {
            // Messages that arrive once disposal has begun are dropped, and an
            // ObjectDisposedException from base handling is swallowed.
            if (IsDisposed || Disposing) return;
            try { base.WndProc(ref m); } catch (ObjectDisposedException) { }
        }
        private static string pageHtml()
        {
            // The X-UA-Compatible meta asks the WebBrowser control for its newest rendering mode.
            // The empty "log" div is where addRow appends rows.
            return "<!DOCTYPE html><html><head><meta http-equiv='X-UA-Compatible' content='IE=edge'><meta charset='utf-8'><style>"
                + "body{font-family:'Segoe UI',Arial,sans-serif;font-size:13.5px;color:#1d2433;background:#fff;margin:0;padding:14px 20px 24px}"
                + ".row{margin:10px 0;overflow:hidden}.row.me{text-align:right}"
                + ".bubble{display:inline-block;text-align:left;max-width:86%;padding:10px 14px;border-radius:12px;line-height:1.5}"
                + ".bubble.me{background:#2f6fd6;color:#fff;border-bottom-right-radius:3px;max-width:75%}"
                + ".bubble.ai{background:#f6f8fb;border:1px solid #dfe3ea;border-bottom-left-radius:3px}"
                + ".bubble.err{background:#fff1f0;border:1px solid #ffccc7;color:#a8071a}"
                + ".ctxnote{text-align:right;color:#5d6678;font-size:11px;margin-top:-4px}"
                + ".time{color:#5d6678;font-size:11px;margin-top:6px}"
                + ".acopy{float:right;margin:-2px -4px 0 12px;font-size:11.5px}.acopy a{color:#2f6fd6;text-decoration:none;border:1px solid #c5ccd8;background:#fff;border-radius:10px;padding:2px 10px}"
                + ".think{color:#5d6678;font-style:italic}.dots span{animation:none}"
                + "h1,h2,h3,h4{margin:12px 0 6px;line-height:1.3}h1{font-size:18px}h2{font-size:16px}h3{font-size:14.5px}h4{font-size:13.5px}"
                + "p{margin:6px 0}ul,ol{margin:6px 0 6px 22px;padding:0}li{margin:3px 0}"
                + "code{font-family:Consolas,monospace;font-size:12.5px;background:#e8ebf0;padding:1px 5px;border-radius:4px;color:#c7254e}"
                + ".code{position:relative;margin:8px 0;background:#1e1e1e;border-radius:8px;overflow:hidden}"
                + ".code .bar{background:#2d2d2d;color:#bbb;font-size:11px;padding:4px 10px;font-family:'Segoe UI'}.code .bar a{float:right;color:#9cdcfe;text-decoration:none;cursor:pointer}"
                + ".code pre{margin:0;padding:10px 12px;color:#d4d4d4;font-family:Consolas,monospace;font-size:12.5px;white-space:pre-wrap;word-wrap:break-word}"
                + "table{border-collapse:collapse;margin:8px 0;font-size:12.5px}td,th{border:1px solid #d6dbe3;padding:4px 8px;text-align:left;vertical-align:top}th{background:#eef1f5}"
                + "blockquote{margin:6px 0;padding:4px 10px;border-left:3px solid #c5cbd6;color:#4b5563}"
                + "hr{border:0;border-top:1px solid #dfe3ea;margin:10px 0}a{color:#2f6fd6}b,strong{font-weight:600}"
                + "</style></head><body><div id='log'></div></body></html>";
        }
        /// <summary>
        /// Turns null into an empty string, so callers can pass err or other values that may be
        /// null.
        /// </summary>
        private static string hEnc(string s) { return WebUtility.HtmlEncode(s ?? ""); }
        private static string inlineMarkup(string text)
        {
            // The input is expected to be HTML-encoded already. Code spans are replaced first, and
            // bold is handled before italic so "**" is not read as two italics: "**a** and *b*"
            // gives "<b>a</b> and <i>b</i>".
            text = Regex.Replace(text, "`([^`]+)`", "<code>$1</code>");
            text = Regex.Replace(text, @"\*\*(.+?)\*\*", "<b>$1</b>");
            // The lookarounds keep single asterisks inside words, or next to other asterisks, from
            // starting italics.
            text = Regex.Replace(text, @"(?<![\w*])\*(?!\s)(.+?)(?<!\s)\*(?![\w*])", "<i>$1</i>");
            // Only http and https targets become links; clicking one goes to the Navigating
            // handler, which opens it outside.
            text = Regex.Replace(text, @"\[([^\]]+)\]\((https?://[^)\s]+)\)", "<a href='$2'>$1</a>");
            return text;
        }
        // A small markdown-to-HTML renderer for assistant answers (models reply in markdown: headings, bold, lists, tables, code).
        // Falls back gracefully: anything unknown is shown as-is inside a paragraph.
        private string renderMarkdown(string s)
        {
            StringBuilder o = new StringBuilder();
            string[] lines = (s ?? "").Replace("\r\n","\n").Split('\n');
            // The state carried across lines is the open list type (or null), whether a fence is
            // open with its language and buffered text, and the buffered table rows.
            string list = null; bool fence = false; string lang = ""; StringBuilder fb = new StringBuilder(); List<string> tbl = new List<string>();
            // Closes an open list.
            Action flush = delegate { if (list != null) { o.Append("</" + list + ">"); list = null; } };
            // Renders and clears the buffered table. The first row is always a header. A separator
            // row (every cell like "---" or ":--:") is skipped and ends the header. For "|A|B|",
            // "|---|---|", "|1|2|", A and B become th, the separator is dropped, and 1 and 2
            // become td.
            Action self = delegate { if (tbl.Count == 0) return; o.Append("<table>"); bool first = true; foreach (string r in tbl) { string t = r.Trim(); string t2 = t.Trim('|'); string[] cells = t2.Split('|').Select(x => x.Trim()).ToArray(); if (cells.All(x => Regex.IsMatch(x, @"^:?-{2,}:?$"))) { first = false; continue; }
                o.Append("<tr>"); foreach (string cell in cells) o.Append(first ? "<th>" : "<td>").Append(inlineMarkup(hEnc(cell))).Append(first ? "</th>" : "</td>"); o.Append("</tr>"); if (first && tbl.Count > 1 && !Regex.IsMatch(tbl[1], @"^\s*\|?\s*:?-{2,}")) first = false; } o.Append("</table>"); tbl.Clear(); };
            foreach (string L in lines)
            {
                string t = L.Trim();
                // An opening fence closes any list and table and records the language after the
                // backticks. A closing fence stores the block with "\r\n" endings under a new id
                // and emits it with a copy link.
                if (t.StartsWith("```")) { if (!fence) { flush(); self(); fence = true; lang = t.Substring(3).Trim(); fb.Length = 0; } else { fence = false; int idn = ++codeId; codeBlocks[idn] = fb.ToString().TrimEnd('\n').Replace("\n", "\r\n"); o.Append("<div class='code'><div class='bar'>" + hEnc(lang.Length > 0 ? lang : "code") + "<a href='quametix-copy:" + idn + "' id='cp" + idn + "'>Copy</a></div><pre id='c" + idn + "'>" + hEnc(codeBlocks[idn]) + "</pre></div>"); } continue; }
                // Inside a fence the untrimmed line is kept, so indentation survives.
                if (fence) { fb.Append(L).Append('\n'); continue; }
                // Table rows are buffered until a non-table line arrives.
                if (t.StartsWith("|")) { flush(); tbl.Add(t); continue; }
                // Any other line ends a buffered table before it is handled.
                self();
                // A blank line closes an open list.
                if (t.Length == 0) { flush(); continue; }
                Match m;
                // Only headings of one to four "#" are recognised; deeper ones fall through to a
                // paragraph.
                if ((m = Regex.Match(t, @"^(#{1,4})\s+(.*)$")).Success) { flush(); int lv = m.Groups[1].Length; o.Append("<h" + lv + ">" + inlineMarkup(hEnc(m.Groups[2].Value)) + "</h" + lv + ">"); continue; }
                if (Regex.IsMatch(t, @"^(-{3,}|\*{3,}|_{3,})$")) { flush(); o.Append("<hr>"); continue; }
                if ((m = Regex.Match(t, @"^[-*+]\s+(.*)$")).Success)
                {
                    if (list != "ul") { flush(); o.Append("<ul>"); list = "ul"; }
                    o.Append("<li>" + inlineMarkup(hEnc(m.Groups[1].Value)) + "</li>"); continue;
                }
                if ((m = Regex.Match(t, @"^\d+[.)]\s+(.*)$")).Success)
                {
                    if (list != "ol") { flush(); o.Append("<ol>"); list = "ol"; }
                    o.Append("<li>" + inlineMarkup(hEnc(m.Groups[1].Value)) + "</li>"); continue;
                }
                if ((m = Regex.Match(t, @"^>\s?(.*)$")).Success) { flush(); o.Append("<blockquote>" + inlineMarkup(hEnc(m.Groups[1].Value)) + "</blockquote>"); continue; }
                // A line indented by three spaces under an open list is shown as a continuation of
                // the list rather than closing it.
                if (list != null && L.StartsWith("   ")) { o.Append("<div style='margin-left:4px'>" + inlineMarkup(hEnc(t)) + "</div>"); continue; }
                flush(); o.Append("<p>" + inlineMarkup(hEnc(t)) + "</p>");
            }
            // An unclosed fence at the end is still shown, but it gets no copy link.
            if (fence) o.Append("<div class='code'><pre>" + hEnc(fb.ToString()) + "</pre></div>");
            flush(); self();
            return o.ToString();
        }
        // Plain text + Unicode + HTML (CF_HTML) on the clipboard, retried while another process holds it: the plain text
        // is what pastes into Word, mail and Teams. Returns whether it landed.
        private static bool nativeCopy(string text, string html)
        {
            try
            {
                System.Windows.Forms.DataObject dob = new System.Windows.Forms.DataObject();
                dob.SetData(System.Windows.Forms.DataFormats.UnicodeText, text ?? "");
                // The HTML format is passed as a stream of UTF-8 bytes, so the byte offsets in its
                // header match what is read.
                if (!String.IsNullOrEmpty(html)) dob.SetData(System.Windows.Forms.DataFormats.Html, new MemoryStream(cfhtml(html)));
                System.Windows.Forms.Clipboard.SetDataObject(dob, true, 10, 100);
                return true;
            }
            catch { return false; }
        }
        // The CF_HTML clipboard envelope (offsets in bytes). The copy buttons are left out of what is pasted.
        private static byte[] cfhtml(string html)
        {
            // Strips the code blocks' title bars with their copy links from what is pasted.
            html = Regex.Replace(html, "<div class='bar'>.*?</div>", "", RegexOptions.Singleline); // a block's buttons copy their own block
            html = Regex.Replace(html, "<div class='acopy'>.*?</div>", "", RegexOptions.Singleline); // the answer's own copy button
            string head = "<html><head><meta charset='utf-8'><style>body{font-family:'Segoe UI',Arial,sans-serif;font-size:10.5pt}code{font-family:Consolas,monospace;background:#eef0f3}pre{font-family:Consolas,monospace;font-size:9.5pt;background:#f3f4f6;border:1px solid #d6dbe3;padding:6px 8px;white-space:pre-wrap}table{border-collapse:collapse}td,th{border:1px solid #c9ced6;padding:3px 7px;text-align:left;vertical-align:top}th{background:#eef1f5}.time{color:#888;font-size:8pt}</style></head><body><!--StartFragment-->";
            Encoding enc = new UTF8Encoding(false);
            string tpl = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
            // D10 pads every number to ten digits, so the header is the same length for any
            // values: 13+22+20+26+24 = 105 characters. Since it is all ASCII, that is also its
            // byte count.
            int prefix = String.Format(tpl, 0, 0, 0, 0).Length; // the header's own length, its numbers padded to ten digits
            // The offsets count from the start of the envelope: the HTML starts right after the
            // header, the fragment after the head, and each end adds the UTF-8 byte count of what
            // comes before it.
            int startHtml = prefix, startFragment = prefix + enc.GetByteCount(head), endFragment = startFragment + enc.GetByteCount(html), endHtml = endFragment + enc.GetByteCount("<!--EndFragment--></body></html>");
            return enc.GetBytes(String.Format(tpl, startHtml, endHtml, startFragment, endFragment) + head + html + "<!--EndFragment--></body></html>");
        }
    }
}
