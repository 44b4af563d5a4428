/*
 * Collects problems the program finds and, according to the stored mode, asks the user about them,
 * sends them automatically or drops them, keeping a short hash per problem so the same one is
 * reported at most once in seven days. In the service process, problems are written as note files
 * under a shared data folder instead. The desktop process imports those notes at start and every
 * twentieth timer tick, and turns crash marker files and Application event log entries into
 * reports. StartCrashWatch must run first: it sets the main form and callbacks that the prompt
 * path reads. Prompts run on the UI thread through BeginInvoke; automatic sends and crash checks
 * run on background threads.
 */
namespace App.Controls;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Firewall;
using WebFilter;

internal static class ProblemReporter
{
    /// <summary>
    /// Reports waiting for a prompt in "ask" mode, oldest first; guarded by pendingLock and capped
    /// at three by ReportProblem.
    /// </summary>
    private static readonly List<PendingReport> pendingReports = new List<PendingReport>();
    private static readonly object pendingLock = new object();
    /// <summary>
    /// When true, ReportProblem and SaveProblemNote write note files instead of prompting or
    /// sending.
    /// </summary>
    public static bool IsService = false;
    private static Form mainForm = null;
    private static Func<string> viewNameSource = null;
    private static Action showMainWindow = null;
    /// <summary>
    /// Set while ShowNextPrompt has a dialog open; the timer keeps ticking inside the modal loop,
    /// so without it a second dialog could open on top.
    /// </summary>
    private static bool promptOpen = false;
    /// <summary>
    /// Counts timer ticks; every 20th tick, about 60 seconds at the 3000 ms interval, imports notes
    /// and checks for a service restart.
    /// </summary>
    private static int tickCount = 0;
    /// <summary>
    /// Null until StartCrashWatch reads the first stamp; CheckServiceRestart compares each new
    /// stamp against it.
    /// </summary>
    private static string lastServiceStart = null;
    private static System.Windows.Forms.Timer checkTimer = null;
    /// <summary>
    /// Last time a note was handled for each "where" key; SaveProblemNote skips a key seen within
    /// the last hour.
    /// </summary>
    private static readonly Dictionary<string, DateTime> lastNoteTimes =
        new Dictionary<string, DateTime>();
    /// <summary>
    /// Serialises CheckForCrashes, which can run from the delayed start thread and from restart
    /// checks at the same time, so the same markers are not reported twice.
    /// </summary>
    private static readonly object crashCheckLock = new object();
    /// <summary>
    /// Per-thread flag set for the whole of SendAutomatically, so a problem raised while building
    /// or sending a report on that thread does not start another report.
    /// </summary>
    [ThreadStatic]
    private static bool sendingReport = false;
    /// <summary>
    /// Milliseconds since the system started; GetLastBootTime subtracts it from the current time.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();
    /// <summary>
    /// Matches the folder name after \Users\ when another backslash follows, skipping the shared
    /// Public, Default, All Users and Default User folders; in C:\Users\name\AppData it matches
    /// "name".
    /// </summary>
    private static readonly Regex UserFolderPattern = new
        Regex(@"(?<=\\Users\\)(?!Public\\|Default\\|All Users\\|Default User\\)[^\\/:*?""<>|\r\n]+(?=\\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The common application data folder plus a fixed subfolder; service and desktop process both
    /// read and write marker files and notes here.
    /// </summary>
    public static string Dir
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Quametix");
        }
    }

    private static string NotesDir
    {
        get { return Path.Combine(Dir, "problems"); }
    }

    /// <summary>
    /// Only "auto", "never" and "ask" are ever returned or stored; any other value reads and writes
    /// as "ask".
    /// </summary>
    public static string Mode
    {
        get
        {
            string mode = SettingsStore.ReadSetting("ProblemReports", "ask");
            return (mode == "auto" || mode == "never") ? mode : "ask";
        }
        set
        {
            SettingsStore.WriteSetting("ProblemReports", (value == "auto" || value == "never") ? value : "ask");
        }
    }

    public static string ViewName
    {
        get
        {
            // Falls back to "(not known)" when no source was set or the source throws.
            try { return (viewNameSource != null) ? viewNameSource() : "(not known)"; }
            catch { return "(not known)"; }
        }
    }

    /// <summary>
    /// Stores the callbacks, starts a 3-second Windows Forms timer, takes the current service start
    /// stamp as the baseline, imports pending service notes at once, and starts a background thread
    /// for the first crash check. The timer raises Tick through the creating thread's message loop,
    /// which ShowNextPrompt relies on to show dialogs.
    /// </summary>
    public static void StartCrashWatch(Form form, Func<string> viewName, Action showWindow)
    {
        mainForm = form; viewNameSource = viewName; showMainWindow = showWindow;
        checkTimer = new System.Windows.Forms.Timer();
        checkTimer.Interval = 3000;
        checkTimer.Tick += new EventHandler(OnTimerTick);
        checkTimer.Start();
        // Baseline for CheckServiceRestart: any later non-empty stamp that differs from it counts
        // as a new service start.
        lastServiceStart = ReadServiceStartStamp();
        ImportServiceNotes();
        Thread thread = new Thread(new ThreadStart(DelayedCrashCheck));
        thread.IsBackground = true;
        thread.Name = "Quametix crash check";
        thread.Start();
    }

    /// <summary>
    /// Walks the inner-exception chain from the outermost exception inward, writing type, HRESULT
    /// as eight hex digits with a known name, and message for each, joined by " &lt;- inner: ".
    /// E.g. "System.UnauthorizedAccessException (HRESULT 0x80070005 E_ACCESSDENIED): Access
    /// denied.". Returns "" for null.
    /// </summary>
    public static string DescribeException(Exception error)
    {
        if (error == null) return "";
        StringBuilder text = new StringBuilder();
        for (Exception current = error; current != null; current = current.InnerException)
        {
            if (text.Length > 0) text.Append(" <- inner: ");
            text.Append(current.GetType().FullName + " (HRESULT 0x" +
                Marshal.GetHRForException(current).ToString("X8") +
                HResultName(Marshal.GetHRForException(current)) + "): " + current.Message);
        }
        return text.ToString();
    }

    /// <summary>
    /// The one-line chain summary from DescribeException, then the full ToString text with stack
    /// traces.
    /// </summary>
    public static string DescribeError(Exception error)
    {
        return (error == null) ? "" : (DescribeException(error) + "\r\n" + error.ToString());
    }

    /// <summary>
    /// The leading space in each name lets the caller append it right after the hex digits; unknown
    /// codes add nothing. The uint cast lets the constants above int.MaxValue match.
    /// </summary>
    private static string HResultName(int hresult)
    {
        switch ((uint)hresult)
        {
            case 0x80004005u:
                return " E_FAIL";
            case 0x80004002u:
                return " E_NOINTERFACE";
            case 0x80004001u:
                return " E_NOTIMPL";
            case 0x80070005u:
                return " E_ACCESSDENIED";
            case 0x8007000Eu:
                return " E_OUTOFMEMORY";
            case 0x80070057u:
                return " E_INVALIDARG";
            case 0x80070002u:
                return " ERROR_FILE_NOT_FOUND";
            case 0x800706BAu:
                return " RPC_S_SERVER_UNAVAILABLE";
            case 0x80131500u:
                return " COR_E_EXCEPTION";
            case 0x80004003u:
                return " E_POINTER";
            default:
                return "";
        }
    }

    /// <summary>
    /// Builds the key used to tell whether a problem was already reported: where, "|", then the
    /// cause. With an exception the cause is its full type name plus the first stack frame matching
    /// the pattern, or the normalised message; without one it is the normalised details. E.g. where
    /// "Refresh", an ArgumentException with no matching frame and message "Index 5 out of range"
    /// gives "Refresh|System.ArgumentException|Index # out of range".
    /// </summary>
    public static string BuildSignature(string where, Exception error, string details)
    {
        string cause;
        if (error != null)
        {
            Match frame = Regex.Match((error.StackTrace ?? ""), @"WinFwView\.[\w.`<>]+");
            cause = error.GetType().FullName + "|" + (frame.Success ? frame.Value : NormalizeText(error.Message));
        }
        else
        {
            cause = NormalizeText(details);
        }
        return (where ?? "") + "|" + cause;
    }

    /// <summary>
    /// Replaces hex literals, colon-separated hex groups and digit runs by "#", collapses
    /// whitespace and cuts the result to 300 characters, so messages that differ only in numbers,
    /// addresses or ports share a signature. E.g. "Port 8080 on fe80::1 failed" becomes "Port # on
    /// # failed".
    /// </summary>
    private static string NormalizeText(string text)
    {
        text = Regex.Replace((text ?? ""),
            @"0x[0-9A-Fa-f]+|[0-9A-Fa-f]{0,4}(:[0-9A-Fa-f]{0,4}){2,7}|\d+", "#");
        text = Regex.Replace(text, @"\s+", " ").Trim();
        return (text.Length > 300) ? text.Substring(0, 300) : text;
    }

    /// <summary>
    /// Keeps the first 16 hex characters (64 bits) of the SHA-1 of the UTF-8 signature; only these
    /// short keys are stored in settings.
    /// </summary>
    private static string HashSignature(string signature)
    {
        using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(signature ?? "")))
                .Replace("-", "").Substring(0, 16);
        }
    }

    /// <summary>
    /// The ProblemSigs setting holds "hash=ticks" lines. Malformed lines and entries seven or more
    /// days old are dropped, and the result says whether the hash is among the rest. When record is
    /// true and the hash is absent, a new entry is appended and the list written back; pruned lines
    /// are saved only then.
    /// </summary>
    private static bool WasReportedRecently(string signature, bool record)
    {
        string hash = HashSignature(signature);
        DateTime now = DateTime.UtcNow;
        bool found = false;
        List<string> kept = new List<string>();
        string[] lines = SettingsStore.ReadSetting("ProblemSigs", "").Split(new char[] { '\n' },
            StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            int separator = line.IndexOf('=');
            long ticks;
            if (separator <= 0 || !long.TryParse(line.Substring(separator + 1).Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks))
                continue;
            // An entry a week old or older is ignored, so the same problem can be reported again
            // after seven days.
            if ((now - new DateTime(ticks, DateTimeKind.Utc)).TotalDays >= 7) continue;
            if (line.Substring(0, separator) == hash) found = true;
            kept.Add(line.Trim());
        }
        if (record && !found)
        {
            kept.Add(hash + "=" + now.Ticks.ToString(CultureInfo.InvariantCulture));
            // Keeps only the newest 200 entries: with 205, the first 5 are skipped.
            SettingsStore.WriteSetting("ProblemSigs",
                string.Join("\n", kept.Skip(Math.Max(0, kept.Count - 200)).ToArray()));
        }
        return found;
    }

    /// <summary>
    /// Returns true when the report was queued for a prompt or handed to a send thread. It returns
    /// false when the report is dropped: on the sending thread, in the service process (a note is
    /// saved instead), in "never" mode, with a full queue, when already reported within the week,
    /// or on any exception.
    /// </summary>
    public static bool ReportProblem(string where, string title, string details,
        Exception error = null, string signature = null)
    {
        try
        {
            if (sendingReport) return false;
            if (IsService)
            {
                // The service cannot show UI, so the problem goes to a note file that the desktop
                // process imports later; the hourly per-key limit applies.
                SaveProblemNote(where, title, details, error, false);
                return false;
            }
            string mode = Mode;
            if (mode == "never") return false;
            if (error != null)
            {
                details = (details ?? "").TrimEnd() + "\r\n\r\nError: " + DescribeError(error);
            }
            PendingReport report = new PendingReport
            {
                UserDescription = where ?? "",
                Title = title ?? "Something went wrong",
                Details = Truncate((details ?? ""), 60000),
                Signature = (signature ?? BuildSignature(where, error, details))
            };
            // Queue check, signature record and enqueue happen under one lock, so two threads
            // raising the same problem cannot both get through.
            lock (pendingLock)
            {
                // The cap is checked before the signature is recorded, so a report dropped here is
                // not marked as reported and can come back later.
                if (mode == "ask" && pendingReports.Count >= 3) return false;
                // The signature is recorded before the user decides, so a report the user declines
                // still counts for the week.
                if (WasReportedRecently(report.Signature, true)) return false;
                if (mode == "ask") pendingReports.Add(report);
            }
            if (mode == "auto")
            {
                ThreadStart start = delegate { SendAutomatically(report); };
                Thread thread = new Thread(start);
                thread.IsBackground = true;
                thread.Name = "Quametix problem report";
                thread.Start();
                return true;
            }
            // In "ask" mode the prompt is posted to the UI thread; this call may come from any
            // thread.
            SchedulePrompt();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Allows one note per "where" key per hour; the key is stamped before anything else, so even a
    /// report dropped later counts. Outside the service and without forceNote, the problem is
    /// forwarded to ReportProblem. Otherwise a note file is written: key=value header lines, a
    /// blank line, then the details.
    /// </summary>
    public static void SaveProblemNote(string where, string title, string details, Exception error = null,
        bool forceNote = false)
    {
        try
        {
            if (sendingReport) return;
            lock (lastNoteTimes)
            {
                DateTime last;
                if (lastNoteTimes.TryGetValue(where ?? "", out last) &&
                    (DateTime.UtcNow - last).TotalHours < 1) return;
                lastNoteTimes[where ?? ""] = DateTime.UtcNow;
            }
            if (!IsService && !forceNote)
            {
                // Without an exception the signature comes from where and the normalised title, so
                // notes whose details vary still match; with one, null lets ReportProblem derive
                // it from the exception.
                ReportProblem(where, title, details, error,
                    (error == null) ? (where + "|" + NormalizeText(title)) : null);
                return;
            }
            if (error != null)
            {
                details = (details ?? "").TrimEnd() + "\r\n\r\nError: " + DescribeError(error);
            }
            // The layout matches what ImportServiceNotes parses: the header ends at the first
            // blank line, and OneLine keeps each value from breaking its header line.
            Directory.CreateDirectory(NotesDir);
            StringBuilder note = new StringBuilder();
            note.Append("utc=" + DateTimeConvert.FormatIsoUtc(DateTime.UtcNow) + "\r\n");
            note.Append("where=" + OneLine(where) + "\r\n");
            note.Append("title=" + OneLine(title) + "\r\n");
            // Computed the same way as on the forwarding path above; ImportServiceNotes passes it
            // through unchanged as the report signature.
            note.Append("sig=" + OneLine((error == null) ? (where + "|" + NormalizeText(title)) :
                BuildSignature(where, error, details)) + "\r\n");
            // A value starting with "setup" is what ImportServiceNotes checks to label where the
            // note came from.
            note.Append("process=" + (IsService ? "protection service " : "setup ") +
                typeof(ProblemReporter).Assembly.GetName().Version + "\r\n\r\n");
            note.Append(Truncate((details ?? ""), 60000));
            // One file per "where" key, with runs of characters other than letters, digits,
            // underscore and hyphen turned into "_"; "Rules: apply" gives "Rules_apply.txt". A
            // later note replaces the earlier one.
            string path = Path.Combine(NotesDir,
                Regex.Replace(where ?? "problem", @"[^\w-]+", "_") + ".txt");
            // Written to a .tmp file and then moved, so a reader never opens a half-written note;
            // between the delete and the move the note is briefly absent.
            File.WriteAllText(path + ".tmp", note.ToString(), Encoding.UTF8);
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
        }
        catch { }
    }

    private static string OneLine(string text)
    {
        return (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
    }

    /// <summary>
    /// Null becomes ""; longer text is cut to maxLength and a marker is appended, so the result can
    /// exceed maxLength by the marker's length.
    /// </summary>
    internal static string Truncate(string text, int maxLength)
    {
        text = text ?? "";
        return (text.Length > maxLength) ? (text.Substring(0, maxLength) + "\r\n... (cut at " +
            maxLength + " characters)") : text;
    }

    /// <summary>
    /// Posts ShowNextPrompt to the UI thread. It does nothing before StartCrashWatch or before the
    /// form has a handle; the timer tick retries within three seconds anyway.
    /// </summary>
    private static void SchedulePrompt()
    {
        Form form = mainForm;
        if (form == null) return;
        try { if (form.IsHandleCreated) form.BeginInvoke(new Action(ShowNextPrompt)); }
        catch { }
    }

    /// <summary>
    /// Runs on the UI thread and looks only at the oldest pending report. While the main window is
    /// hidden or minimised, it shows a tray balloon once per report and leaves the report queued;
    /// clicking the balloon shows the window and calls back here. Otherwise it dequeues the report,
    /// shows the dialog and, when done, schedules the next report so queued ones appear one after
    /// another.
    /// </summary>
    private static void ShowNextPrompt()
    {
        Form form = mainForm;
        if (form == null || promptOpen || form.IsDisposed) return;
        PendingReport report;
        lock (pendingLock)
        {
            if (pendingReports.Count == 0) return;
            // Only peeks; the report stays queued until a dialog can actually be shown.
            report = pendingReports[0];
        }
        if (!form.Visible || form.WindowState == FormWindowState.Minimized)
        {
            if (!report.Shown)
            {
                report.Shown = true;
                TrayAlerts.Notify("problem", "Quametix found a problem",
                    report.Title + " - click to send a bug report.", ToolTipIcon.Warning,
                    delegate { OnBalloonClicked(); });
            }
            return;
        }
        // Removed before the modal dialog starts, so ticks during the dialog see the next report
        // rather than this one.
        lock (pendingLock) pendingReports.Remove(report);
        promptOpen = true;
        try
        {
            // Prefers the currently active form as owner, so the dialog opens above another open
            // dialog instead of behind it.
            Form owner = (Form.ActiveForm != null && Form.ActiveForm.Visible &&
                !Form.ActiveForm.IsDisposed) ? Form.ActiveForm : form;
            bool send = false;
            bool always = false;
            using (ErrorReportForm dialog = new ErrorReportForm(report.Title, report.Details))
            {
                send = dialog.ShowDialog(owner) == DialogResult.Yes; always = dialog.Always;
            }
            // Ticking "always" switches the mode to "auto" even when the user chose not to send
            // this report.
            if (always) Mode = "auto";
            // Send with "always" submits in the background at once; send alone opens the feedback
            // form prefilled so the user can edit it first.
            if (send && always)
            {
                ThreadStart start = delegate { SendAutomatically(report); };
                Thread thread = new Thread(start);
                thread.IsBackground = true;
                thread.Name = "Quametix problem report";
                thread.Start();
            }
            else if (send)
            {
                // The active form may have closed while the first dialog was open; the main form
                // is the fallback owner.
                using (FeedbackForm feedback = new FeedbackForm(form, report.Title, BuildFeedbackText(report)))
                    feedback.ShowDialog(owner.IsDisposed ? form : owner);
            }
        }
        catch { }
        finally { promptOpen = false; SchedulePrompt(); }
    }

    /// <summary>
    /// UserDescription holds the "where" text given to ReportProblem; when it is empty, a
    /// placeholder asks the user to describe it.
    /// </summary>
    private static string BuildFeedbackText(PendingReport report)
    {
        return "What I was doing: " + (report.UserDescription.Length > 0 ? report.UserDescription : "(please describe)") +
            "\r\n(Please add anything that helps - e.g. what you clicked just before.)" +
            "\r\n\r\nWhat went wrong: " + report.Title + "\r\n\r\n" + report.Details;
    }

    /// <summary>
    /// Runs on a background thread. It builds a submission with the report text, the stored
    /// contact, a support report and the self-test, and sends it through RelayClient. A non-null
    /// "ticket" in the response counts as success; otherwise the "error" value or a fixed text
    /// becomes the failure. Either way the outcome appears as a tray notification. sendingReport
    /// stays true throughout and is cleared in finally.
    /// </summary>
    private static void SendAutomatically(PendingReport report)
    {
        sendingReport = true;
        try
        {
            string selfTest;
            // A failing self-test becomes a line of text in the report instead of stopping the
            // send.
            try { selfTest = SelfTestChecks.BuildReportWithService(); }
            catch (Exception error) { selfTest = "(self-test failed: " + error.Message + ")"; }
            Dictionary<string, object> payload = FeedbackForm.BuildSubmission("bug", "[automatic] " + report.Title,
                BuildFeedbackText(report), SettingsStore.ReadSetting("FeedbackContact", ""), true,
                ReportBuilder.BuildSupportReport(), selfTest, null, false);
            string ticket = null;
            string failure = null;
            try
            {
                Dictionary<string, object> response = RelayClient.SendRequest(payload, 60, false);
                object value;
                if (response.TryGetValue("ticket", out value) && value != null) ticket = value.ToString();
                else failure = (response.TryGetValue("error", out value) && value != null) ?
                    value.ToString() : "no ticket number came back";
            }
            catch (Exception error) { failure = error.Message; }
            if (ticket != null)
                TrayAlerts.Notify("problem", "Problem report sent (ticket " + ticket + ")", report.Title,
                    ToolTipIcon.Info, null);
            else
                TrayAlerts.Notify("problem", "Problem report not sent",
                    report.Title + " - " + failure +
                    ". Help > Report a bug sends it by hand.",
                    ToolTipIcon.Info, null);
        }
        catch { }
        finally { sendingReport = false; }
    }

    /// <summary>
    /// Builds a modal dialog in code with one radio button per mode, preset from Mode; only Save
    /// writes the chosen mode. The reset link clears ProblemSigs at once, even if the dialog is
    /// then cancelled.
    /// </summary>
    public static void ShowSettingsDialog(IWin32Window owner)
    {
        using (Form dialog = new Form())
        {
            dialog.Text = "Problem reports";
            dialog.ClientSize = new Size(520, 238);
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false; dialog.MinimizeBox = false; dialog.ShowInTaskbar = false;
            dialog.Font = new Font("Segoe UI", 9f);

            DialogFrame frame = DialogFrame.Create(dialog, "bug", dialog.Text,
                "Whether Quametix reports its own errors to Quametix AI Security.");

            Label intro = new Label();
            intro.Left = 12; intro.Top = 10; intro.Width = 496; intro.Height = 50;
            intro.Text = "When something goes wrong in Quametix (an error, a fix Windows " +
                "refuses, a crash of the protection service), Quametix can send a bug " +
                "report to Quametix AI Security so it gets fixed. " +
                "These settings are for your Windows user.";
            dialog.Controls.Add(intro);

            RadioButton askOption = new RadioButton();
            askOption.Left = 16; askOption.Top = 66; askOption.Width = 490;
            askOption.Text = "Ask me each time (recommended) - you see what is sent " +
                "before it goes";
            RadioButton autoOption = new RadioButton();
            autoOption.Left = 16; autoOption.Top = 92; autoOption.Width = 490;
            autoOption.Text = "Send problem reports automatically (a notification shows " +
                "the ticket number)";
            RadioButton neverOption = new RadioButton();
            neverOption.Left = 16; neverOption.Top = 118; neverOption.Width = 490;
            neverOption.Text = "Never - do not ask and do not send";
            dialog.Controls.AddRange(new Control[] { askOption, autoOption, neverOption });
            // Any stored value other than "auto" or "never" presets the "ask" option, as Mode
            // reads it.
            string mode = Mode;
            (mode == "auto" ? autoOption : (mode == "never" ? neverOption : askOption)).Checked = true;

            Label note = new Label();
            note.Left = 12; note.Top = 146; note.Width = 496; note.Height = 46;
            note.ForeColor = Color.DimGray;
            note.Text = "The same problem is reported at most once a week. A report " +
                "contains the error, the recent protection log, the self-test and " +
                "diagnostics (user names and e-mail addresses replaced by " +
                "placeholders, passwords and keys never included).";
            dialog.Controls.Add(note);

            LinkLabel resetLink = new LinkLabel();
            resetLink.Left = 12; resetLink.Top = 204; resetLink.AutoSize = true;
            resetLink.Text = "Ask again about problems already reported";
            dialog.Controls.Add(resetLink);
            resetLink.LinkClicked += delegate
            {
                SettingsStore.WriteSetting("ProblemSigs", "");
                resetLink.Text = "Done - every problem is reported again";
                resetLink.Enabled = false;
            };

            Button saveButton = new Button();
            saveButton.Text = "Save"; saveButton.Left = 322; saveButton.Top = 198; saveButton.Width = 90; saveButton.Height = 28;
            saveButton.DialogResult = DialogResult.OK;
            Button cancelButton = new Button();
            cancelButton.Text = "Cancel"; cancelButton.Left = 418; cancelButton.Top = 198; cancelButton.Width = 90; cancelButton.Height = 28;
            cancelButton.DialogResult = DialogResult.Cancel;
            dialog.Controls.Add(saveButton); dialog.Controls.Add(cancelButton);
            dialog.AcceptButton = saveButton; dialog.CancelButton = cancelButton;
            frame.AddLeadingButtons(new Control[] { resetLink })
                .AddTrailingButtons(new Control[] { cancelButton, saveButton });
            frame.IsBare = true;
            // Called last, after every control and both button rows are added to the frame.
            frame.Layout();
            if (dialog.ShowDialog(owner) == DialogResult.OK)
                Mode = autoOption.Checked ? "auto" : (neverOption.Checked ? "never" : "ask");
        }
    }

    /// <summary>
    /// Reads each .txt note in the problems folder whose last-write time is newer than the one
    /// recorded in ProblemNotesSeen, parses its header and forwards it to ReportProblem with a
    /// prefixed "where" and an origin line. The seen map is saved only when something changed. Any
    /// exception ends the whole pass silently and the map is not saved, so those files are looked
    /// at again next time.
    /// </summary>
    private static void ImportServiceNotes()
    {
        try
        {
            if (!Directory.Exists(NotesDir)) return;
            Dictionary<string, long> seen = LoadSeenNotes();
            bool changed = false;
            string[] files = Directory.GetFiles(NotesDir, "*.txt");
            for (int i = 0; i < files.Length; i++)
            {
                string path = files[i];
                string fileName = Path.GetFileName(path);
                long written = File.GetLastWriteTimeUtc(path).Ticks;
                long seenTicks;
                // The seen map uses case-insensitive file names; a file rewritten since it was
                // last recorded is read again.
                if (seen.TryGetValue(fileName, out seenTicks) && seenTicks >= written) continue;
                // Marked as seen before it is reported, so a note is imported once even if
                // ReportProblem drops it or it is too old to show.
                seen[fileName] = written;
                changed = true;
                // A note older than a week is never shown
                if (DateTime.UtcNow -
                    new DateTime(written, DateTimeKind.Utc) > TimeSpan.FromDays(7)) continue;
                string content;
                // Opened with ReadWrite and Delete sharing, so the service can replace the note
                // while it is being read.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                    content = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                Dictionary<string, string> header = new Dictionary<string, string>();
                string body = content;
                // The header ends at the first blank line; without one the whole content is the
                // body and every header lookup returns "".
                int headerEnd = content.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd > 0)
                {
                    string[] headerLines = content.Substring(0, headerEnd).Split(new string[] { "\r\n" },
                        StringSplitOptions.RemoveEmptyEntries);
                    for (int j = 0; j < headerLines.Length; j++)
                    {
                        string line = headerLines[j];
                        int separator = line.IndexOf('=');
                        // Splits at the first '=', so values may themselves contain '='.
                        if (separator > 0) header[line.Substring(0, separator)] = line.Substring(separator + 1);
                    }
                    body = content.Substring(headerEnd + 4);
                }
                Func<string, string> get = (key) =>
                {
                    string value;
                    return header.TryGetValue(key, out value) ? value : "";
                };
                string localTime;
                DateTime utc;
                // The stored UTC time is shown in local time; a missing or unparseable value
                // leaves localTime empty and the " at ..." part is left out.
                localTime = DateTime.TryParse(get("utc"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out utc)
                    ? utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "";
                bool fromSetup = get("process").StartsWith("setup",
                    StringComparison.Ordinal);
                // The note's own signature is used when present; otherwise ReportProblem builds
                // one from the prefixed "where" and the details.
                ReportProblem((fromSetup ? "Setup: " : "Protection service: ") + get("where"),
                    get("title"),
                    "Reported by the Quametix " +
                        (fromSetup ? "setup" : "Protection service") + " (" +
                        get("process") + ")" +
                        (localTime.Length > 0 ? " at " + localTime + " (local time)" : "") +
                        ".\r\n\r\n" + body,
                    null,
                    (get("sig").Length > 0) ? get("sig") : null);
            }
            if (changed) SettingsStore.WriteSetting("ProblemNotesSeen",
                string.Join("\n", seen.Select(e => e.Key + "=" +
                e.Value.ToString(CultureInfo.InvariantCulture)).ToArray()));
        }
        catch { }
    }

    /// <summary>
    /// Parses "fileName=ticks" lines, ignoring malformed ones; a later duplicate name overwrites an
    /// earlier one.
    /// </summary>
    private static Dictionary<string, long> LoadSeenNotes()
    {
        Dictionary<string, long> seen = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        string[] lines = SettingsStore.ReadSetting("ProblemNotesSeen", "").Split(new char[] { '\n' },
            StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            int separator = line.IndexOf('=');
            long ticks;
            if (separator > 0 && long.TryParse(line.Substring(separator + 1), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out ticks)) seen[line.Substring(0, separator)] = ticks;
        }
        return seen;
    }

    /// <summary>
    /// Overwrites the crash marker with time, version and the error. Non-exception objects go
    /// through Convert.ToString. CheckForCrashes picks the file up by its last-write time.
    /// </summary>
    public static void WriteServiceCrash(object error)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, "service-crash.txt");
            File.WriteAllText(path,
                "utc=" + DateTimeConvert.FormatIsoUtc(DateTime.UtcNow) + "\r\nversion=" +
                typeof(ProblemReporter).Assembly.GetName().Version +
                "\r\n\r\nUnhandled exception in the Quametix Protection service:\r\n" +
                ((error is Exception) ? DescribeError((Exception)error) : Convert.ToString(error)), Encoding.UTF8);
        }
        catch { }
    }

    public static DateTime? GetLastBootTime()
    {
        // Current time minus the uptime reported by the system; null if the call fails.
        try { return DateTime.UtcNow - TimeSpan.FromMilliseconds(GetTickCount64()); }
        catch { return null; }
    }

    /// <summary>
    /// Writes the unexpected-stop marker with the previous start stamp and the last 60 lines, at
    /// most 20000 characters, of service.log.
    /// </summary>
    public static void WriteUnexpectedStop(string previousStart)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, "service-unexpected-stop.txt");
            File.WriteAllText(path,
                "utc=" + DateTimeConvert.FormatIsoUtc(DateTime.UtcNow) + "\r\nversion=" +
                    typeof(ProblemReporter).Assembly.GetName().Version +
                "\r\nprevious start (UTC)=" + (previousStart ?? "").Trim() +
                    "\r\n\r\nThe Quametix Protection service was started again although its " +
                "last run did not stop normally (crash, killed, power loss).\r\nThe last " +
                    "lines of service.log before this start:\r\n" +
                TailFile(Path.Combine(Dir, "service.log"), 60, 20000),
                Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// The trimmed content of service.running, or "" when the file is missing or unreadable.
    /// </summary>
    private static string ReadServiceStartStamp()
    {
        try
        {
            string path = Path.Combine(Dir, "service.running");
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// A new non-empty stamp different from the last one means the service started again, so a
    /// crash check runs on a background thread. An empty stamp keeps the last known value, so a
    /// stop followed by a start with a new stamp is still noticed.
    /// </summary>
    private static void CheckServiceRestart()
    {
        string stamp = ReadServiceStartStamp();
        if (lastServiceStart != null && stamp.Length > 0 && stamp != lastServiceStart)
        {
            Thread thread = new Thread(new ThreadStart(CheckForCrashes));
            thread.IsBackground = true;
            thread.Name = "Quametix crash check";
            thread.Start();
        }
        if (stamp.Length > 0) lastServiceStart = stamp;
    }

    /// <summary>
    /// The window starts at ProblemCrashSeen or seven days ago, whichever is later: seen two days
    /// ago gives two days ago, and a missing value gives seven days ago. It collects the two marker
    /// files written after that and up to 10 matching crash events, then reports them together as
    /// one problem. When nothing is found it returns without touching the stored time.
    /// </summary>
    private static void CheckForCrashes()
    {
        lock (crashCheckLock)
        {
            try
            {
                DateTime lastSeen = long.TryParse(
                        SettingsStore.ReadSetting("ProblemCrashSeen", ""),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out long seenTicks) ?
                    new DateTime(seenTicks, DateTimeKind.Utc) : DateTime.MinValue;
                DateTime since = (lastSeen > DateTime.UtcNow.AddDays(-7)) ? lastSeen :
                    DateTime.UtcNow.AddDays(-7);
                StringBuilder details = new StringBuilder();
                DateTime latest = DateTime.MinValue;
                string signature = null;
                bool serviceCrash = false;
                foreach (string fileName in new string[]
                    { "service-unexpected-stop.txt", "service-crash.txt" })
                {
                    string path = Path.Combine(Dir, fileName);
                    if (!File.Exists(path)) continue;
                    DateTime written = File.GetLastWriteTimeUtc(path);
                    // Markers not newer than the window start were already reported or are too
                    // old.
                    if (written <= since) continue;
                    serviceCrash = true;
                    if (written > latest) latest = written;
                    details.AppendLine("==== " + fileName + " (written " +
                        written.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") +
                        " local) ====");
                    details.AppendLine(Truncate(File.ReadAllText(path), 30000));
                    details.AppendLine();
                    // A crash file gives a signature from its first matching stack frame; an
                    // unexpected-stop file alone leaves the signature null.
                    if (fileName == "service-crash.txt")
                    {
                        string frame = Regex.Match(File.ReadAllText(path),
                            @"WinFwView\.[\w.`<>]+").Value;
                        signature = "service-crash|" + NormalizeText(frame);
                    }
                }
                // Events come newest first, so events[0] below is the most recent one.
                List<EventEntry> events = ReadApplicationEvents(since, 10);
                foreach (EventEntry entry in events)
                {
                    if (entry.Time > latest) latest = entry.Time;
                    details.AppendLine(entry.Text);
                    details.AppendLine();
                }
                // latest is still MinValue when nothing was found. The entry ReadApplicationEvents
                // adds on a read failure also has MinValue, so that failure alone reports nothing.
                if (latest == DateTime.MinValue) return;
                // Saved before ReportProblem, so a report that is dropped or declined is not
                // raised again on the next check.
                SettingsStore.WriteSetting("ProblemCrashSeen", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                // Signature order: service crash frame, then newest event, then the first 200
                // characters of the details, normalised.
                if (signature == null && events.Count > 0) signature = "crash|" + events[0].Signature;
                string when = latest.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                ReportProblem(serviceCrash ? "Protection service" : "Quametix program",
                    serviceCrash ? ("The protection service stopped unexpectedly at " + when) :
                        ("Quametix stopped unexpectedly at " + when),
                    (serviceCrash ? "The Quametix Protection service stopped unexpectedly and " +
                    "was started again by Windows." :
                        "Windows recorded a crash of Quametix.") +
                    " " +
                    "What Windows and Quametix recorded about it:\r\n\r\n" +
                    details.ToString().TrimEnd(),
                    null, signature ?? ("crash|" + NormalizeText(details.ToString().Substring(
                        0, Math.Min(200, details.Length)))));
            }
            catch { }
        }
    }

    /// <summary>
    /// True if a value is this program's file name, or contains an "Application: &lt;name&gt;"
    /// line, as .NET Runtime events do. "Quametix.exe" is also checked in case the executable was
    /// renamed.
    /// </summary>
    private static bool IsOwnExecutable(string value)
    {
        // Default name for when the executable path cannot be read.
        string exeName = "Quametix.exe";
        try { exeName = Path.GetFileName(Application.ExecutablePath); } catch { }
        string trimmed = value.Trim();
        string[] names = new string[] { exeName, "Quametix.exe" };
        for (int i = 0; i < names.Length; i++)
        {
            string name = names[i];
            // Matches either the whole value or, with multiline and ignore-case, any line of the
            // form "Application: name".
            if (string.Equals(trimmed, name, StringComparison.OrdinalIgnoreCase) ||
                Regex.IsMatch(value,
                "(?im)^\\s*Application:\\s*" + Regex.Escape(name) + "\\s*$"))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Queries the Application log for .NET Runtime 1026, Application Error 1000 and Windows Error
    /// Reporting 1001 events, newest first. It keeps at most maxCount events newer than since whose
    /// property values name this executable. Each entry holds a header with local and UTC time,
    /// provider and id, the formatted description and numbered property values. On failure it
    /// returns the entries gathered so far plus one error entry with time MinValue.
    /// </summary>
    internal static List<EventEntry> ReadApplicationEvents(DateTime since, int maxCount)
    {
        List<EventEntry> entries = new List<EventEntry>();
        try
        {
            // The age limit is clamped to between one minute and seven days in milliseconds; since
            // three hours ago gives 10800000.
            long maxAge = (long)Math.Max(60000,
                Math.Min((DateTime.UtcNow - since).TotalMilliseconds, 604800000.0));
            string query = "*[System[((Provider[@Name='.NET Runtime'] " +
                "and (EventID=1026)) or (Provider[@Name='Application Error'] " +
                "and (EventID=1000)) or (Provider[@Name='Windows Error Reporting'] " +
                "and (EventID=1001))) and TimeCreated[timediff(@SystemTime) <= " +
                maxAge.ToString(CultureInfo.InvariantCulture) + "]]]";
            global::System.Diagnostics.Eventing.Reader.EventLogQuery logQuery =
                new global::System.Diagnostics.Eventing.Reader.EventLogQuery(
                    "Application",
                    global::System.Diagnostics.Eventing.Reader.PathType.LogName,
                    query);
            // Newest first, so the maxCount limit keeps the most recent crashes.
            logQuery.ReverseDirection = true;
            using (global::System.Diagnostics.Eventing.Reader.EventLogReader
                reader = new global::System.Diagnostics.Eventing.Reader.EventLogReader
                (logQuery))
            {
                // Reading stops after 3000 records, which bounds the scan through other programs'
                // events.
                for (int read = 0; read < 3000 && entries.Count < maxCount; read++)
                {
                    using (global::System.Diagnostics.Eventing.Reader.EventRecord
                        record = reader.ReadEvent())
                    {
                        if (record == null) break;
                        List<string> values = record.Properties.Select(
                            property => (property == null || property.Value == null) ? "" :
                                Convert.ToString(property.Value, CultureInfo.InvariantCulture)).ToList();
                        if (!values.Any(IsOwnExecutable)) continue;
                        // A record without a time counts as created now, so it is always newer
                        // than since.
                        DateTime created = record.TimeCreated.HasValue ?
                            record.TimeCreated.Value.ToUniversalTime() :
                            DateTime.UtcNow;
                        if (created <= since) continue;
                        string description = null;
                        try { description = record.FormatDescription(); } catch { }
                        StringBuilder text = new StringBuilder();
                        text.AppendLine("---- " + created.ToLocalTime().ToString(
                            "yyyy-MM-dd HH:mm:ss") + " local (" + created.ToString(
                            "yyyy-MM-dd HH:mm:ss") + " UTC)  " + record.ProviderName +
                            " event " + record.Id + " ----");
                        text.AppendLine(Truncate(String.IsNullOrEmpty(description) ?
                            "" : description.Trim(), 16000));
                        text.AppendLine("Event data:");
                        for (int i = 0; i < values.Count; i++)
                            text.AppendLine("  [" + i + "] " + Truncate((values[i] ??
                                ""), 16000).Replace("\n", "\n      "));
                        string signature;
                        // Each event type's signature uses only the listed fields, which
                        // NormalizeText then strips of numbers, so repeats of the same crash
                        // match.
                        if (record.Id == 1000)
                            signature = "1000|" + String.Join("|", values.Where((value, index) =>
                                 index == 0 || index == 3 || index == 6)
                                .ToArray());
                        else if (record.Id == 1026)
                        {
                            // For .NET Runtime events, the signature is the first exception type
                            // and first matching stack frame found anywhere in the values.
                            string allValues = String.Join("\n", values.ToArray());
                            signature = "1026|" + Regex.Match(allValues,
                                @"\bSystem\.[\w.]*Exception\b").Value + "|" +
                                    Regex.Match(allValues,
                                    @"WinFwView\.[\w.`<>]+").Value;
                        }
                        else
                            signature = "1001|" + String.Join("|", values.Where((value, index) =>
                                index == 2 || index == 5 || index == 8 || index == 13).ToArray());
                        entries.Add(new EventEntry
                        {
                            Time = created,
                            Text = Truncate(text.ToString(), 20000),
                            Signature = NormalizeText(signature)
                        });
                    }
                }
            }
        }
        catch (Exception error)
        {
            entries.Add(new EventEntry { Time = DateTime.MinValue,
                Text = "(the Application event log could not be read: " +
                error.Message + ")", Signature = "" });
        }
        return entries;
    }

    /// <summary>
    /// Reads at most the last 2 × maxChars bytes, normalises line ends, keeps the last maxLines
    /// lines and then the last maxChars characters. With 60 and 20000, a 1 MB log is read from
    /// 40000 bytes before its end, so the first kept line may be partial. Missing or unreadable
    /// files give a bracketed message instead of an exception.
    /// </summary>
    internal static string TailFile(string path, int maxLines, int maxChars)
    {
        try
        {
            if (!File.Exists(path)) return "(" + Path.GetFileName(path) +
                " not present)";
            using (FileStream stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length > maxChars * 2)
                    stream.Seek(-maxChars * 2, SeekOrigin.End);
                string content = new StreamReader(stream).ReadToEnd().Replace("\r\n", "\n");
                string[] lines = content.Split(new char[] { '\n' });
                string tail = string.Join("\r\n", lines.Skip(
                    Math.Max(0, lines.Length - maxLines)).ToArray());
                return (tail.Length > maxChars) ? tail.Substring(tail.Length - maxChars) : tail;
            }
        }
        catch (Exception error)
        {
            return "(" + Path.GetFileName(path) +
                " not readable: " + error.Message + ")";
        }
    }

    /// <summary>
    /// Removes user names from paths - the user folder name appears in almost every
    /// reported path. A failure leaves the text as it is.
    /// </summary>
    public static string RedactUserNames(string text)
    {
        if (String.IsNullOrEmpty(text)) return text;
        try
        {
            text = AiTextRedactor.Redact(text);
            // The user-folder replacement runs only when AiTextRedactor.Enabled is true;
            // C:\Users\name\Desktop then becomes C:\Users\<user>\Desktop.
            if (AiTextRedactor.Enabled) text = UserFolderPattern.Replace(text, "<user>");
        }
        catch { }
        return text;
    }

    /// <summary>
    /// Builds a multi-line description from three sources, each failing on its own: every firewall
    /// rule with a case-insensitive name match read through the HNetCfg.FwPolicy2 COM policy,
    /// netsh's verbose output, and the definitions from FirewallHelper. COM objects are released in
    /// finally blocks.
    /// </summary>
    internal static string DescribeFirewallRule(string ruleName)
    {
        StringBuilder text = new StringBuilder();
        object policy = null;
        object rules = null;
        try
        {
            global::System.Type policyType = global::System.Type.GetTypeFromProgID(
                "HNetCfg.FwPolicy2", false);
            // Returns early when the ProgID is not registered on this system.
            if (policyType == null) return "(firewall API not available)";
            policy = global::System.Activator.CreateInstance(policyType);
            rules = policy.GetType().InvokeMember("Rules",
                global::System.Reflection.BindingFlags.GetProperty, null, policy, null);
            int found = 0;
            foreach (object rule in (global::System.Collections.IEnumerable)rules)
            {
                try
                {
                    string name;
                    try
                    {
                        name = Convert.ToString(GetComProperty(rule, "Name"));
                        if (!string.Equals(name, ruleName, StringComparison.OrdinalIgnoreCase))
                            continue;
                        text.AppendLine("  rule #" + (++found) + ":");
                        string[] properties = new string[]
                        {
                            "Name", "Description", "ApplicationName",
                            "ServiceName", "Protocol", "LocalPorts", "RemotePorts",
                            "LocalAddresses", "RemoteAddresses",
                            "IcmpTypesAndCodes", "Direction", "Interfaces",
                            "InterfaceTypes", "Enabled", "Grouping", "Profiles",
                            "EdgeTraversal", "Action", "EdgeTraversalOptions",
                            "LocalAppPackageId", "LocalUserOwner",
                            "LocalUserAuthorizedList", "RemoteUserAuthorizedList",
                            "RemoteMachineAuthorizedList", "SecureFlags"
                        };
                        foreach (string property in properties)
                        {
                            object value;
                            try { value = GetComProperty(rule, property); }
                            catch (Exception error)
                            {
                                // A property that throws is shown as its exception type; the inner
                                // exception is preferred because late-bound reflection calls wrap
                                // errors.
                                value = "(" + (error.InnerException ?? error).GetType().Name + ")";
                            }
                            global::System.Array array = value as global::System.Array;
                            // Array values are shown as "[a, b]"; others use invariant culture.
                            // Line breaks are flattened so each property stays on one line.
                            string shown = (array == null) ?
                                Convert.ToString(value,
                                global::System.Globalization.CultureInfo.InvariantCulture) :
                                ("[" + string.Join(", ",
                                System.Linq.Enumerable.Select(
                                System.Linq.Enumerable.Cast<object>(array), (item) =>
                                Convert.ToString(item,
                                global::System.Globalization.CultureInfo.InvariantCulture))
                                .ToArray()) + "]");
                            text.AppendLine("    " + property.PadRight(28) +
                                (shown ?? "").Replace("\r", " ").Replace("\n", " "));
                        }
                    }
                    catch { }
                }
                finally
                {
                    try
                    {
                        // Each enumerated rule is released in finally, including rules skipped for
                        // a different name.
                        if (rule != null &&
                            global::System.Runtime.InteropServices.Marshal.IsComObject(rule))
                            global::System.Runtime.InteropServices.Marshal
                                .ReleaseComObject(rule);
                    }
                    catch { }
                }
            }
            if (found == 0) text.AppendLine("  (no rule with this name exists now)");
            // "netsh advfirewall firewall show rule ... verbose" shows what Windows
            // itself reports for the rule.
            try
            {
                // Double quotes in the name become apostrophes, so the name stays a single quoted
                // argument.
                System.Diagnostics.ProcessStartInfo startInfo =
                    new System.Diagnostics.ProcessStartInfo("netsh",
                        "advfirewall firewall show rule name=\"" +
                        (ruleName ?? "").Replace("\"", "'") + "\" verbose");
                startInfo.UseShellExecute = false; startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true; startInfo.RedirectStandardError = true;
                using (System.Diagnostics.Process netsh =
                    System.Diagnostics.Process.Start(startInfo))
                {
                    string output = netsh.StandardOutput.ReadToEnd();
                    netsh.StandardError.ReadToEnd();
                    // Waits up to 15 seconds for netsh to exit, then tries to kill it; output
                    // already read is still added.
                    if (!netsh.WaitForExit(15000)) { try { netsh.Kill(); } catch { } }
                    text.AppendLine("  netsh advfirewall firewall show rule ... verbose:");
                    foreach (string line in Truncate(output, 8000).Replace("\r\n", "\n").Split('\n'))
                        if (line.Trim().Length > 0)
                            text.AppendLine("    " + line.TrimEnd());
                }
            }
            catch { }
            try
            {
                List<string> definitions = FirewallHelper.GetRuleNamesByPrefix(ruleName);
                text.AppendLine("  registry definition" +
                    (definitions.Count == 1 ? "" : "s (" + definitions.Count + ")") + ":");
                if (definitions.Count == 0)
                    text.AppendLine("    (not found in the local or Group Policy rule store)");
                foreach (string definition in definitions)
                    text.AppendLine("    " + Truncate(definition, 4000));
            }
            catch { }
        }
        catch (Exception error)
        {
            text.AppendLine("  (rules not readable: " + DescribeException(error) + ")");
        }
        finally
        {
            try
            {
                if (rules != null && global::System.Runtime.InteropServices.Marshal.IsComObject(rules))
                    global::System.Runtime.InteropServices.Marshal.ReleaseComObject(rules);
            }
            catch { }
            try
            {
                if (policy != null && global::System.Runtime.InteropServices.Marshal.IsComObject(policy))
                    global::System.Runtime.InteropServices.Marshal.ReleaseComObject(policy);
            }
            catch { }
        }
        return text.ToString();
    }

    /// <summary>
    /// Late-bound property read through reflection; failures surface as exceptions to the caller.
    /// </summary>
    private static object GetComProperty(object target, string propertyName)
    {
        return target.GetType().InvokeMember(propertyName,
            global::System.Reflection.BindingFlags.GetProperty,
            null, target, null);
    }

    private static void OnTimerTick(object sender, EventArgs e)
    {
        // Every tick retries the prompt, so a report left queued while the window was hidden
        // appears once it is shown.
        ShowNextPrompt();
        if ((++tickCount % 20) == 0) { ImportServiceNotes(); CheckServiceRestart(); }
    }

    /// <summary>
    /// Runs on a background thread and waits eight seconds before the first crash check.
    /// </summary>
    private static void DelayedCrashCheck()
    {
        Thread.Sleep(8000);
        CheckForCrashes();
    }

    private static void OnBalloonClicked()
    {
        // Brings the main window back first, so ShowNextPrompt finds it visible and opens the
        // dialog.
        try { if (showMainWindow != null) showMainWindow(); } catch { }
        ShowNextPrompt();
    }

    /// <summary>
    /// Shown records that the tray balloon was already shown, so it appears once per report.
    /// </summary>
    private sealed class PendingReport
    {
        public string UserDescription;
        public string Title;
        public string Details;
        public string Signature;
        public bool Shown;
    }

    /// <summary>
    /// Time is in UTC; Signature is already normalised and is empty for the error entry.
    /// </summary>
    internal sealed class EventEntry
    {
        public DateTime Time;
        public string Text;
        public string Signature;
    }
}
