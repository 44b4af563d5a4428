/*
 * Finds other running instances of the app by process name across all sessions and records each
 * one's id, session, start time, image path and user in a ProcessInfo. It then asks them to quit
 * by setting a manual-reset named global event, which StartUpdateWatch polls inside the running
 * app, and waits against one shared deadline. Any instance still running at the deadline is
 * killed. Before waiting or killing, OpenLiveProcess checks the process name and start time again,
 * so a reused id is never touched. A WinForms dialog lets the user choose automatic closing, retry
 * or cancel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Firewall;

namespace App.Controls
{
    // Finds the running Quametix processes in every session, asks them to close through a
    // named event and ends those that are still running when the deadline passes.
    internal static class RunningAppGuard
    {
        public const string ExitEventName = @"Global\Quametix.ExitForUpdate";
        /// <summary>
        /// Win32 access rights and WTS info classes passed to the imports below. The limited query
        /// right is enough both to read the image name and to open the process token.
        /// </summary>
        private const int ProcessQueryLimitedInformation = 4096;
        private const int TokenQuery = 8;
        private const int Synchronize = 1048576;
        private const int WtsUserName = 5;
        private const int WtsDomainName = 7;
        /// <summary>
        /// Cached between SignalExitEvent and ReleaseExitEvent. Holding it keeps the named event
        /// alive while other instances are being waited on.
        /// </summary>
        private static EventWaitHandle exitEvent;

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(WindowEnumCallback callback, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int processId);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, int command);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenEvent(int access, bool inheritHandle, string name);

        [DllImport("kernel32.dll")]
        private static extern int WaitForSingleObject(IntPtr handle, int milliseconds);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// Collects a snapshot of the other instances; each per-field read is guarded on its own,
        /// so an unreadable field stays at its default instead of dropping the process.
        /// </summary>
        public static List<ProcessInfo> FindRunningProcesses()
        {
            List<ProcessInfo> result = new List<ProcessInfo>();
            int currentId;
            int currentSession = -1;
            string currentUser = null;
            using (Process current = Process.GetCurrentProcess())
            {
                currentId = current.Id;
                // SessionId stays -1 if it cannot be read, and IsCurrentSession below then can
                // never become true.
                try { currentSession = current.SessionId; } catch { }
            }
            try { using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) { currentUser = identity.Name; } } catch { }
            // Tries to enable the debug privilege so processes of other users can be queried.
            // Without it, those fields may simply stay null or -1.
            try { Process.EnterDebugMode(); } catch { }

            Process[] processes;
            try { processes = Process.GetProcessesByName(@"Quametix"); }
            catch { return result; }
            foreach (Process process in processes)
            {
                using (process)
                {
                    try
                    {
                        // The running setup itself is skipped so it never waits on or kills
                        // itself.
                        if (process.Id == currentId) continue;
                        ProcessInfo info = new ProcessInfo { ProcessId = process.Id };
                        try { info.SessionId = process.SessionId; } catch { }
                        try { info.StartTime = process.StartTime.ToUniversalTime(); } catch { }

                        info.ImagePath = GetImagePath(process.Id);
                        // The token owner is preferred. If the token cannot be opened, the user
                        // logged on to the process's session is used instead.
                        info.UserName = GetProcessUserName(process.Id) ?? GetSessionUserName(info.SessionId);
                        info.IsCurrentSession = info.SessionId >= 0 && info.SessionId == currentSession;
                        info.IsCurrentUser = info.UserName != null && currentUser != null
                            && string.Equals(info.UserName, currentUser, StringComparison.OrdinalIgnoreCase);
                        result.Add(info);
                    }
                    catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// Drops entries in session 0 (see IsService). Entries whose session is unknown (-1) are
        /// kept.
        /// </summary>
        public static List<ProcessInfo> ExcludeServices(List<ProcessInfo> processes)
        {
            List<ProcessInfo> result = new List<ProcessInfo>();
            foreach (ProcessInfo info in processes) if (!info.IsService) result.Add(info);
            return result;
        }

        public static string DescribeLocation(ProcessInfo info)
        {
            if (info.IsCurrentSession) return "this session" + (info.UserName != null ? " (" + info.UserName + ")" : "");
            if (info.UserName != null) return "user " + info.UserName + (info.SessionId >= 0 ? " (session " + info.SessionId + ")" : "");
            return info.SessionId >= 0 ? "session " + info.SessionId : "process " + info.ProcessId;
        }

        /// <summary>
        /// Returns the instances that could not be ended; an empty list means all are gone. An
        /// empty input returns at once and never signals the event.
        /// </summary>
        public static List<ProcessInfo> WaitAndEndProcesses(List<ProcessInfo> processes, int timeoutMs, Action<string> log)
        {
            List<ProcessInfo> remaining = new List<ProcessInfo>();
            if (processes.Count == 0) return remaining;

            // The event is signaled before the deadline is computed, so the full timeout is
            // available for the instances to react.
            SignalExitEvent(log);
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            foreach (ProcessInfo info in processes)
            {
                // The process is reopened by id, and its name and start time are checked, so an id
                // reused by another program after Quametix exited is treated as closed and not
                // waited on or ended.
                Process process = OpenLiveProcess(info);
                if (process == null) { log("Quametix in " + DescribeLocation(info) + " closed"); continue; }
                using (process)
                {
                    // All instances share one deadline. With timeoutMs 5000, the first may get up
                    // to 5 s; if it used 4 s, the next gets about 1 s, and once the deadline has
                    // passed each later one gets 0 and is checked only once.
                    int wait = Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                    bool exited = false;
                    try { exited = process.WaitForExit(wait); } catch { }
                    if (exited) { log("Quametix in " + DescribeLocation(info) + " closed"); continue; }
                }
                // The seconds in the message use integer division, so a timeout of 2500 ms is
                // reported as "2 s".
                if (EndProcess(info)) log("Quametix in " + DescribeLocation(info) + " did not close within " + (timeoutMs / 1000) + " s - ended");
                else
                {
                    log("Quametix in " + DescribeLocation(info) + " could not be ended (process " + info.ProcessId + ")");
                    remaining.Add(info);
                }
            }
            return remaining;
        }

        /// <summary>
        /// Returns true when the process no longer matches the recorded instance, because it has
        /// already gone. Otherwise it kills the process and waits up to 5 s for it to exit.
        /// </summary>
        public static bool EndProcess(ProcessInfo info)
        {
            Process process = OpenLiveProcess(info);
            if (process == null) return true;
            using (process)
            {
                try { process.Kill(); return process.WaitForExit(5000); }
                catch { try { return process.HasExited; } catch { return false; } }
            }
        }

        /// <summary>
        /// The returned Process is owned and disposed by the caller. On any mismatch or error it is
        /// disposed here and null is returned.
        /// </summary>
        private static Process OpenLiveProcess(ProcessInfo info)
        {
            Process process;
            try { process = Process.GetProcessById(info.ProcessId); } catch { return null; }
            try
            {
                bool matches = string.Equals(process.ProcessName, @"Quametix", StringComparison.OrdinalIgnoreCase);
                // The start time is compared only if it was recorded. If it cannot be read now,
                // the name match alone decides.
                if (matches && info.StartTime.HasValue)
                {
                    try { matches = process.StartTime.ToUniversalTime() == info.StartTime.Value; } catch { }
                }
                if (matches && !process.HasExited) return process;
            }
            catch { }
            process.Dispose();
            return null;
        }

        /// <summary>
        /// A failure here is only logged. The caller still waits and then kills, so instances are
        /// ended rather than asked.
        /// </summary>
        private static void SignalExitEvent(Action<string> log)
        {
            try
            {
                if (exitEvent == null)
                {
                    // Everyone gets only Synchronize, which is enough for instances in other
                    // sessions and under other users to open and wait on the event. Administrators
                    // and LocalSystem get full control.
                    EventWaitHandleSecurity security = new EventWaitHandleSecurity();
                    security.AddAccessRule(new EventWaitHandleAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        EventWaitHandleRights.Synchronize, AccessControlType.Allow));
                    security.AddAccessRule(new EventWaitHandleAccessRule(
                        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                        EventWaitHandleRights.FullControl, AccessControlType.Allow));
                    security.AddAccessRule(new EventWaitHandleAccessRule(
                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                        EventWaitHandleRights.FullControl, AccessControlType.Allow));
                    bool createdNew;
                    // Created in the signaled state. The Set below also covers the case where the
                    // name already existed and was opened unsignaled.
                    exitEvent = new EventWaitHandle(true, EventResetMode.ManualReset, @"Global\Quametix.ExitForUpdate", out createdNew, security);
                }
                exitEvent.Set();
            }
            catch (Exception ex) { log("could not ask the Quametix windows to close (" + ex.Message + ") - they are ended instead"); }
        }

        /// <summary>
        /// The field is cleared first, so the next SignalExitEvent creates a new handle. Reset
        /// clears the signal so instances started afterwards do not see a stale request.
        /// </summary>
        public static void ReleaseExitEvent()
        {
            EventWaitHandle handle = exitEvent;
            exitEvent = null;
            if (handle != null) { try { handle.Reset(); handle.Close(); } catch { } }
        }

        /// <summary>
        /// Starts a background thread that polls once a second and stops only when the event is
        /// signaled and condition returns true. Because it is a background thread, it does not keep
        /// the process alive. Note that condition runs on this thread, not on the UI thread.
        /// </summary>
        public static void StartUpdateWatch(Func<bool> condition)
        {
            new Thread(new ThreadStart(delegate
            {
                while (true)
                {
                    Thread.Sleep(1000);
                    try
                    {
                        IntPtr handle = OpenEvent(Synchronize, false, @"Global\Quametix.ExitForUpdate");
                        // A missing event, before setup has created it, is not an error; polling
                        // simply continues.
                        if (handle == IntPtr.Zero) continue;
                        // A zero timeout makes this a non-blocking check; a return of 0
                        // (WAIT_OBJECT_0) means the event is signaled.
                        bool signaled = WaitForSingleObject(handle, 0) == 0;
                        CloseHandle(handle);
                        if (signaled && condition()) return;
                    }
                    catch { }
                }
            })) { IsBackground = true, Name = @"Quametix update watch" }.Start();
        }

        /// <summary>
        /// Returns Yes for automatic closing, Retry, or Cancel. Enter maps to Yes and Escape to
        /// Cancel through AcceptButton and CancelButton.
        /// </summary>
        public static DialogResult ShowCloseDialog(IWin32Window owner, List<ProcessInfo> processes, bool uninstalling)
        {
            bool inThisSession = false;
            bool inOtherSessions = false;
            foreach (ProcessInfo info in processes)
            {
                // The "opens again in this session" note needs both the current session and the
                // current user. Any instance outside the current session triggers the
                // other-sessions note.
                if (info.IsCurrentSession && info.IsCurrentUser) inThisSession = true;
                if (!info.IsCurrentSession) inOtherSessions = true;
            }

            List<string> lines = new List<string>();
            // Instances with the same label, for example two in one session, are listed once,
            // compared case-insensitively.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ProcessInfo info in processes)
            {
                string location = DescribeLocation(info);
                if (seen.Add(location)) lines.Add("•  " + location);
            }
            // At most eight lines are shown. For 10 distinct labels, the first 7 are kept plus
            // "... and 3 more"; exactly 8 are all shown.
            if (lines.Count > 8)
            {
                int more = lines.Count - 7;
                lines = lines.GetRange(0, 7);
                lines.Add("    ... and " + more + " more");
            }

            StringBuilder notes = new StringBuilder();
            notes.Append(@"Close automatically: each Quametix window is asked to close; any that has not closed after a few seconds is ended. ");
            if (!uninstalling)
            {
                if (inThisSession) notes.Append(@"Quametix opens again in this session when the update is done. ");
                if (inOtherSessions) notes.Append(@"Users in other sessions open Quametix again from the Start menu. ");
                notes.Append(@"The protection service keeps protecting until setup restarts it with the new version.");
            }
            notes.Append("\r\n\r\nRetry: close Quametix yourself (tray icon > Exit Quametix), then click Retry.");

            using (Form form = new Form())
            {
                form.Text = uninstalling ? @"Uninstall Quametix" : @"Install Quametix";
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.CenterParent;
                form.BackColor = Color.White;
                form.Font = new Font(@"Segoe UI", 9.5f);

                DialogFrame frame = DialogFrame.Create(form, "info", "Quametix is running", "Quametix must be closed before it can be " + (uninstalling ? "removed" : "updated") + ".").WithHeaderKind(Mode2.Enabled);

                int top = 16;
                form.Controls.Add(new Label { Left = 20, Top = top, Width = 480, Height = 22, UseMnemonic = false, Text = @"It is open in:" });
                top += 26;
                // Each list line is allowed 20 px plus 4 px padding, so three labels take 64 px.
                // Every later control is placed below the running top value.
                int listHeight = lines.Count * 20 + 4;
                form.Controls.Add(new Label { Left = 28, Top = top, Width = 472, Height = listHeight, UseMnemonic = false, Text = string.Join("\r\n", lines.ToArray()), Font = DialogFrame.BodyBold });
                top += listHeight + 8;
                form.Controls.Add(new Label { Left = 20, Top = top, Width = 480, Height = 104, UseMnemonic = false, ForeColor = Color.DimGray, Font = new Font(@"Segoe UI", 9f), Text = notes.ToString() });
                top += 112;

                Button closeButton = new Button { Text = "Close automatically (recommended)", Left = 20, Top = top, Width = 250, Height = 30, DialogResult = DialogResult.Yes };
                Button retryButton = new Button { Text = "Retry", Left = 302, Top = top, Width = 95, Height = 30, DialogResult = DialogResult.Retry };
                Button cancelButton = new Button { Text = "Cancel", Left = 405, Top = top, Width = 95, Height = 30, DialogResult = DialogResult.Cancel };
                form.Controls.AddRange(new Control[] { closeButton, retryButton, cancelButton });
                form.AcceptButton = closeButton;
                form.CancelButton = cancelButton;
                // The client height leaves 46 px below the top of the button row for the buttons
                // and margin.
                form.ClientSize = new Size(520, top + 46);

                frame.AddTrailingButtons(new Control[] { retryButton, cancelButton, closeButton });
                frame.IsBare = true;
                frame.Layout();
                return form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Enumerates top-level windows and returns true as soon as one belongs to the process, is
        /// visible and has no owner (GW_OWNER, 4). It also returns true if enumeration throws. It
        /// sends no message to the window.
        /// </summary>
        public static bool TryCloseProcessWindows(int processId)
        {
            bool found = false;
            try
            {
                WindowEnumCallback callback = new WindowEnumCallback(delegate(IntPtr hWnd, IntPtr lParam)
                {
                    int windowProcessId;
                    GetWindowThreadProcessId(hWnd, out windowProcessId);
                    // Returning false stops EnumWindows at the first match.
                    if (windowProcessId == processId && IsWindowVisible(hWnd) && GetWindow(hWnd, 4) == IntPtr.Zero) { found = true; return false; }
                    return true;
                });
                EnumWindows(callback, IntPtr.Zero);
            }
            catch { return true; }
            return found;
        }

        /// <summary>
        /// Returns null when the process cannot be opened or the query fails. The handle is always
        /// closed.
        /// </summary>
        private static string GetImagePath(int processId)
        {
            IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (process == IntPtr.Zero) return null;
            try
            {
                StringBuilder name = new StringBuilder(1024);
                int size = name.Capacity;
                // On success, size is rewritten to the number of characters written, so only that
                // prefix of the 1024-character buffer is returned.
                return QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString(0, size) : null;
            }
            catch { return null; }
            finally { CloseHandle(process); }
        }

        private static string GetProcessUserName(int processId)
        {
            IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (process == IntPtr.Zero) return null;
            IntPtr token = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(process, TokenQuery, out token)) return null;
                using (WindowsIdentity identity = new WindowsIdentity(token))
                {
                    return identity.Name;
                }
            }
            catch { return null; }
            finally
            {
                if (token != IntPtr.Zero) CloseHandle(token);
                CloseHandle(process);
            }
        }

        /// <summary>
        /// Used as a fallback when the token cannot be read. It returns null for an unknown session
        /// or an empty user name, and omits the domain when that is empty.
        /// </summary>
        private static string GetSessionUserName(int sessionId)
        {
            if (sessionId < 0) return null;
            try
            {
                string user = QuerySessionString(sessionId, WtsUserName);
                if (string.IsNullOrEmpty(user)) return null;
                string domain = QuerySessionString(sessionId, WtsDomainName);
                return string.IsNullOrEmpty(domain) ? user : (domain + "\\" + user);
            }
            catch { return null; }
        }

        private static string QuerySessionString(int sessionId, int infoClass)
        {
            IntPtr buffer;
            int bytesReturned;
            // IntPtr.Zero is the current-server handle for WTS calls. A failed call or a null
            // buffer gives null.
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out buffer, out bytesReturned) || buffer == IntPtr.Zero) return null;
            // The WTS buffer is freed even if the string conversion throws.
            try { return Marshal.PtrToStringUni(buffer); }
            finally { WTSFreeMemory(buffer); }
        }

        /// <summary>
        /// A snapshot of one instance taken by FindRunningProcesses. Fields that could not be read
        /// stay null or -1.
        /// </summary>
        public sealed class ProcessInfo
        {
            public int ProcessId;
            public string UserName;
			public int SessionId = -1;
			public string ImagePath;
			public DateTime? StartTime;
			public bool IsCurrentSession;
			public bool IsCurrentUser;
			/// <summary>
			/// Session 0 is the non-interactive session used by services, so entries there are
			/// treated as services.
			/// </summary>
			public bool IsService { get { return this.SessionId == 0; } }
        }

        /// <summary>
        /// Signature for EnumWindows: returning true continues the enumeration, false stops it.
        /// </summary>
        private delegate bool WindowEnumCallback(IntPtr hWnd, IntPtr lParam);
    }
}
