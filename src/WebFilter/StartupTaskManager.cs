using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Xml;
using App.Controls;
using Firewall;

// The whole "tray at logon" mechanism, kept in one file.
//
// It uses a Windows Task Scheduler task with a logon trigger.
//
//   - There is one registration for the whole machine: BUILTIN\Users at logon, RunLevel
//     HighestAvailable. An admin gets the tray elevated without a consent prompt. A
//     standard user gets it at the medium level. Every user session gets its own instance.
//   - The menu entry is a per-user switch, and it is ON by default. Turning it on creates
//     the task when it is missing. Turning it off removes the task. The task can also be
//     started at once in a given user session.
//
// The self-check mode (--selftest-tray) checks the exact task this code registers. It
// checks the exe path and its arguments, the WorkingDirectory, the logon trigger, the
// BUILTIN\Users group principal with the HighestAvailable run level, and the laptop
// behaviour. It then registers the definition as validate-only, so that Task Scheduler
// checks it without storing or running it.

namespace WebFilter
{
    internal static class StartupTaskManager
    {
        public const string TaskName = "Quametix Start in Tray";
        public const string TrayArgument = "--tray";
        public const string UsersGroupSid = "S-1-5-32-545";
        private const string TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        /// <summary>The start-at-logon setting (default on): a per-account switch.</summary>
        public static bool Wanted {
            // A missing value reads as 1, so autostart is on until the user switches it off.
            get { return ProtectionSettings.GetInt("TrayAutostart", 1) != 0; }
            set { ProtectionSettings.SetInt("TrayAutostart", value ? 1 : 0); }
        }

        /// <summary>True when the command line marks a tray-at-logon start (the one exact
        /// token, any case, surrounding white space ignored).</summary>
        public static bool HasTrayArgument(string[] args)
        {
            if (args != null)
                foreach (string a in args)
                    if (string.Equals((a ?? "").Trim(), TrayArgument, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>The task as Task Scheduler stores it, expressed as XML. Any user who
        /// logs on triggers it, 10 seconds after logon. It runs the exe with `--tray` from
        /// the given folder, with the laptop options off, and every user session gets its
        /// own instance.</summary>
        public static string BuildTaskXml(string exe, string folder)
        {
            // Normal priority only: the task default (7) runs below normal.
            // RunLevel HighestAvailable gives an Administrators account the tray elevated
            // without the User Account Control prompt, while a standard user gets it at the
            // medium level the Users principal has.
            // UserId is absent from the logon trigger AND the principal: no single
            // account, the same task for every user who logs on.
            // The exe and its folder are paths that can contain spaces and '&', so they are
            // escaped field by field.
            Func<string, string> esc = XmlEscape;
            var x = new StringBuilder();
            // The namespace must match exactly. The self-test builds its XPath queries on
            // TaskNamespace, and Task Scheduler refuses XML in any other namespace.
            x.Append("<Task version=\"1.2\" xmlns=\"").Append(TaskNamespace).Append("\">");
            x.Append("<RegistrationInfo><Author>Quametix</Author><Description>"
                   + "Starts Quametix in the notification area at logon (tray icon, notifications, AI access). "
                   + "Administrators get it without a Windows prompt, standard users read-only. "
                   + "Switch it off in Quametix: File &gt; Start with Windows (in the tray).</Description><URI>\\")
             .Append(esc(TaskName)).Append("</URI></RegistrationInfo>");
            // PT10S is an ISO 8601 duration, 10 seconds. The trigger has no UserId, so it fires
            // for every user who logs on.
            x.Append("<Triggers><LogonTrigger><Enabled>true</Enabled><Delay>PT10S</Delay></LogonTrigger></Triggers>");
            x.Append("<Principals><Principal id=\"Users\"><GroupId>").Append(UsersGroupSid).Append("</GroupId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>");
            // Parallel lets each user session start its own instance. Other policies would queue
            // or drop the start for the second user to log on.
            x.Append("<Settings><MultipleInstancesPolicy>Parallel</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>")
             .Append("<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><AllowHardTerminate>true</AllowHardTerminate><StartWhenAvailable>false</StartWhenAvailable>")
             .Append("<RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable><IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>")
             .Append("<AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden><RunOnlyIfIdle>false</RunOnlyIfIdle><WakeToRun>false</WakeToRun>")
             .Append("<ExecutionTimeLimit>PT0S</ExecutionTimeLimit><Priority>5</Priority></Settings>");
            // Context must equal the Principal id ("Users") so that the action runs as that group
            // principal. The self-test checks that the two match.
            x.Append("<Actions Context=\"Users\"><Exec><Command>").Append(esc(exe)).Append("</Command><Arguments>").Append(TrayArgument)
             .Append("</Arguments><WorkingDirectory>").Append(esc(folder)).Append("</WorkingDirectory></Exec></Actions>");
            x.Append("</Task>");
            return x.ToString();
        }

        /// <summary>The installed executable, or null when there is no installed Quametix.
        /// Without it there can be no meaningful startup task, so the caller checks for
        /// null.</summary>
        public static string FindInstalledExe()
        {
            string folder = Logger.A();
            if (folder == null) return null;
            string exe = Path.Combine(folder, "Quametix.exe");
            return File.Exists(exe) ? exe : null;
        }

        // --- Task Scheduler COM (late-bound interop, no reference to the Scheduler type library) ---

        static object DynCall(object o, string name, params object[] args)
        {
            return o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args);
        }

        static object DynGet(object o, string name, params object[] args)
        {
            return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, args);
        }

        static object Scheduler()
        {
            Type t = Type.GetTypeFromProgID("Schedule.Service");
            // Activator needs a non-null type. A missing ProgID is turned into an exception with a
            // readable message, which the callers report.
            if (t == null) throw new InvalidOperationException("Task Scheduler is not available");
            object o = Activator.CreateInstance(t);
            DynCall(o, "Connect");
            // All tasks are kept in the root folder "\". That is why GetTask is called with "\" +
            // TaskName.
            return DynCall(o, "GetFolder", @"\");
        }

        static string XmlEscape(string value)
        {
            // Null becomes an empty element rather than an exception. SecurityElement.Escape
            // replaces <, >, &, " and ' with entities.
            return SecurityElement.Escape(value ?? "");
        }

        /// <summary>Create (or replace) the task; null = done, otherwise the reason.</summary>
        public static string RegisterLogonTask(string exe)
        {
            try {
                // A missing file is refused before any COM call, so no task can point to a
                // nonexistent exe.
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return "the program file is missing";
                string xml = BuildTaskXml(exe, Path.GetDirectoryName(exe));
                object f = Scheduler();
                // RegisterTask(path, xml, TASK_CREATE_OR_UPDATE, group, password, logonType 4, sddl)
                // "Users" as a BUILTIN name is localised on many non-English Windows
                // versions, so the group is looked up by SID. The XML's group id is written
                // by SID as well. The plain SID is the fallback when the name is refused.
                string group = UsersGroupSid;
                try {
                    // Translating the SID can fail, for example when the name cannot be resolved.
                    // The plain SID then stays as the group.
                    group = new SecurityIdentifier(UsersGroupSid).Translate(typeof(NTAccount)).Value;
                } catch { }
                try {
                    // The first attempt passes the translated group name and the retry passes the
                    // plain SID. Only a COM failure (TargetInvocationException) triggers the
                    // retry. Other exceptions go straight to the outer handlers and come back as
                    // the reason text.
                    DynCall(f, "RegisterTask", TaskName, xml, 6, group, null, 4, null);
                } catch (TargetInvocationException) {
                    DynCall(f, "RegisterTask", TaskName, xml, 6, UsersGroupSid, null, 4, null);
                }
                return null;
            } catch (TargetInvocationException te) { return (te.InnerException ?? te).Message; }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>Remove the task; null = done (or already absent), otherwise the reason.</summary>
        public static string RemoveTask()
        {
            try {
                // A missing or unreadable task counts as already removed, so turning the setting
                // off is a no-op when there is nothing to delete.
                if (GetTaskPath() == null) return null;
                // The DeleteTask flags argument is reserved and must be 0.
                DynCall(Scheduler(), "DeleteTask", TaskName, 0);
                return null;
            } catch (TargetInvocationException te) { return (te.InnerException ?? te).Message; }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>The task's stored command, null when there is no task at all (or the
        /// store could not be read).</summary>
        public static string GetTaskPath() { bool e; return ReadTaskState(out e); }

        /// <summary>The task's stored command and whether the task is switched on (a disabled
        /// task is ignored by the logon trigger). Null when there is no task; a task whose
        /// state cannot be read reports enabled = false.</summary>
        public static string ReadTaskState(out bool enabled)
        {
            enabled = false;
            try {
                object task;
                // GetTask throws when the task does not exist. That case is reported as null,
                // meaning no task, not as an error.
                try { task = DynCall(Scheduler(), "GetTask", "\\" + TaskName); } catch { return null; }
                if (task == null) return null;
                // If the Enabled property cannot be read, enabled stays false. Callers then treat
                // the task as not in place.
                try { enabled = (bool)DynGet(task, "Enabled"); } catch { }
                object definition = DynGet(task, "Definition");
                object actions = DynGet(definition, "Actions");
                // Task Scheduler action collections are 1-based, so index 1 is the first action.
                // This is the Exec action that BuildTaskXml writes as the only one.
                object action = DynGet(actions, "Item", 1);
                // An action without a Path yields "" instead of null, so an existing task is never
                // reported as absent.
                return DynGet(action, "Path") as string ?? "";
            } catch { return null; }
        }

        /// <summary>The named task object itself, or null when there is none.</summary>
        static object FindTask(string name) {
            try { return DynCall(Scheduler(), "GetTask", "\\" + name); } catch { return null; }
        }

        /// <summary>True when the task is there, switched on, and runs exactly this
        /// executable.</summary>
        public static bool IsTaskPointingTo(string exe)
        {
            bool enabled;
            string stored = ReadTaskState(out enabled);
            // The stored command can hold environment variables or surrounding quotes. Both are
            // removed before the case-insensitive path comparison, so a quoted or %VAR% form of
            // the same path still counts as a match.
            return stored != null && enabled
                && string.Equals(Environment.ExpandEnvironmentVariables(stored).Trim('"'), exe, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The whole policy in one state: "off (setting) - no task", "off - the task
        /// could not be removed", "on - task in place", "on - task created for",
        /// "the task could not be created".</summary>
        public static string ApplyAutostartSetting(string exe)
        {
            // When the setting is off the task is always removed. The setting wins over any task
            // found on the machine.
            if (!Wanted) {
                string removed = RemoveTask();
                return removed == null ? "off (setting) - no task" : "off - the task could not be removed: " + removed;
            }
            // A task that exists but is disabled, or points to another exe, fails this test. It is
            // then re-registered with create-or-update (6), which replaces it in place.
            if (IsTaskPointingTo(exe)) return "on - task in place";
            string created = RegisterLogonTask(exe);
            return created == null ? "on - task created for " + exe : "the task could not be created: " + created;
        }

        /// <summary>Run the task in the given user session now; null = done, otherwise the
        /// reason.</summary>
        public static string RunTaskNow(int session)
        {
            try {
                // Session 0 is the services session and has no desktop, so only positive ids are
                // accepted.
                if (session <= 0) return "no user session";
                object task; try { task = DynCall(Scheduler(), "GetTask", "\\" + TaskName); } catch { task = null; }
                if (task == null) return "the task \"" + TaskName + "\" is not there (Start with Windows is off)";
                // No parameters, TASK_RUN_USE_SESSION_ID, the session, no user.
                DynCall(task, "RunEx", null, 4, session, "");
                return null;
            } catch (TargetInvocationException te) { return (te.InnerException ?? te).Message; }
            catch (Exception e) { return e.Message; }
        }

        // --- selftest --tray: the registered-task compatibility checks ---

        /// <summary>Runs the checks, writes the report to the temp folder, returns the exit code.</summary>
        public static int RunSelfTest()
        {
            var log = new List<string>();
            int fails = 0;
            // Every failed check adds to fails. Any failure makes the exit code 1.
            Action<bool, string> check = delegate(bool ok, string why) {
                log.Add((ok ? "PASS  " : "FAIL  ") + why);
                if (!ok) fails++;
            };
            try {
                // A path with spaces and '&' checks that escaping survives a round trip. The
                // Command text must come back equal to the raw string.
                string exe = @"C:\Program Files\Quametix & Co\Quametix.exe";   // '&' = the reason the exec is escaped
                var doc = new XmlDocument();
                doc.LoadXml(BuildTaskXml(exe, Path.GetDirectoryName(exe)));
                var ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("t", TaskNamespace);
                Func<string, string> text = delegate(string path) {
                    XmlNode node = doc.SelectSingleNode(path, ns);
                    return node == null ? null : node.InnerText;
                };
                check(doc.DocumentElement.LocalName == "Task" && doc.DocumentElement.NamespaceURI == TaskNamespace, "task XML is well-formed, Task Scheduler namespace");
                check(doc.SelectSingleNode("/t:Task/t:Triggers/t:LogonTrigger", ns) != null, "trigger: at logon");
                check(doc.SelectSingleNode("/t:Task/t:Triggers/t:LogonTrigger/t:UserId", ns) == null, "trigger: of ANY user (no UserId)");
                check(text("/t:Task/t:Triggers/t:LogonTrigger/t:Delay") == "PT10S", "trigger: 10 s after logon");
                check(text("/t:Task/t:Principals/t:Principal/t:GroupId") == UsersGroupSid, "principal: group BUILTIN\\Users by SID (any language)");
                check(doc.SelectSingleNode("/t:Task/t:Principals/t:Principal/t:UserId", ns) == null, "principal: no single user");
                check(text("/t:Task/t:Principals/t:Principal/t:RunLevel") == "HighestAvailable", "run with highest privileges (admins elevated without a prompt, users read-only)");
                check(text("/t:Task/t:Actions/t:Exec/t:Command") == exe, "action: the exe path (also with spaces and &)");
                check(text("/t:Task/t:Actions/t:Exec/t:Arguments") == TrayArgument, "action: --tray");
                check(text("/t:Task/t:Actions/t:Exec/t:WorkingDirectory") == Path.GetDirectoryName(exe), "action: working folder = install folder");
                XmlAttribute ctx = doc.SelectSingleNode("/t:Task/t:Actions", ns).Attributes["Context"];
                XmlAttribute pid = doc.SelectSingleNode("/t:Task/t:Principals/t:Principal", ns).Attributes["id"];
                check(ctx != null && pid != null && ctx.Value == pid.Value, "actions run as the principal");
                check(text("/t:Task/t:Settings/t:DisallowStartIfOnBatteries") == "false"
                   && text("/t:Task/t:Settings/t:StopIfGoingOnBatteries") == "false", "laptops: starts and keeps running on battery");
                check(text("/t:Task/t:Settings/t:ExecutionTimeLimit") == "PT0S", "never stopped after a time limit");
                check(text("/t:Task/t:Settings/t:MultipleInstancesPolicy") == "Parallel", "every user session gets its own instance");
                int priority;
                check(int.TryParse(text("/t:Task/t:Settings/t:Priority"), out priority) && priority >= 4 && priority <= 6,
                      "normal priority (not the task default 7 = below normal)");
                check(HasTrayArgument(new[] { TrayArgument }) && HasTrayArgument(new[] { "--TRAY" })
                   && HasTrayArgument(new[] { "x", TrayArgument }) && !HasTrayArgument(new[] { "/setup" })
                   && !HasTrayArgument(null), "the --tray switch is recognised");
                // Ask Task Scheduler whether it would accept the task without storing or
                // running it. The installed Quametix is used when there is one, otherwise a
                // Windows system binary stands in.
                try {
                    string rejectGroup = UsersGroupSid;
                    try { rejectGroup = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null).Translate(typeof(NTAccount)).Value; } catch { }
                    // When no installed exe is found, notepad.exe from the system folder is used.
                    // It exists on Windows, and validation checks that the command path exists.
                    string rejectExe = FindInstalledExe() ?? Path.Combine(Environment.SystemDirectory, "notepad.exe");
                    object f = Scheduler();
                    // TASK_VALIDATE_ONLY (1): the definition is checked, nothing is stored or run.
                    DynCall(f, "RegisterTask", TaskName + " (validate only)", BuildTaskXml(rejectExe, Path.GetDirectoryName(rejectExe)),
                            1, rejectGroup, null, 4, null);
                    check(true, "Task Scheduler accepts the definition (validate only, group " + rejectGroup + ")");
                    // This shows that flag 1 really stored nothing under the validate-only name.
                    check(FindTask(TaskName + " (validate only)") == null, "validate only: nothing was registered");
                } catch (TargetInvocationException vte) {
                    string verr = (vte.InnerException ?? vte).Message;
                    // Validation needs the rights to register a task. An access refusal is
                    // therefore logged as INFO and does not count as a failure. Any other refusal
                    // counts as a failed check.
                    bool perm = vte.InnerException is UnauthorizedAccessException;
                    if (perm) log.Add("INFO  Task Scheduler validation needs administrator rights here: " + verr);
                    else check(false, "Task Scheduler rejects the definition: " + verr);
                }
                bool life;
                string stored = ReadTaskState(out life);
                log.Add("INFO  this computer: task " + (stored == null ? "not registered (or not readable)" : "registered, " + (life ? "enabled" : "disabled") + ", starts " + stored));
                log.Add("INFO  installed Quametix: " + (FindInstalledExe() ?? "(not installed - the menu item is disabled, nothing would be registered)"));
            } catch (Exception e) { check(false, "exception: " + e); }

            string report = "Quametix --selftest-tray  (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " local)\r\n" + string.Join("\r\n", log.ToArray()) + "\r\n" + (fails == 0 ? "ALL PASSED" : fails + " FAILED") + "\r\n";
            // The report goes both to a file in the temp folder and to the console. A failure to
            // write either one is ignored, so the exit code still reflects the checks.
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "quametix-selftest-tray.txt"), report); } catch { }
            try { Console.Write(report); } catch { }
            return fails == 0 ? 0 : 1;
        }
    }
}
