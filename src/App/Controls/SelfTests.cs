/*
 * Checks, end to end, how interpreter processes are told apart by the script they run, and records
 * a PASS or FAIL line per check in a list. It writes that list to a text file in the temp folder
 * and returns 0 when every check passed, 1 otherwise. The checks cover ScriptResolver
 * (command-line parsing, reading another process's folder and command line, and its per-pid
 * cache), TrafficMonitor (culprit and action choice), QuarantineList (log lines and release
 * matching) and the firewall view's grouping of events. ScriptResolver's cache is shared state:
 * sections fill it under made-up pids 999995 and 999999 in a set order and clear it in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using WebFilter;

// SCRIPT IDENTITY SELF-TEST
// ----------------------------------------------------------------------------
// python.exe / node.exe / powershell.exe / cscript / java / cmd may each run many
// scripts, so two different scripts must have two identities, and a script
// (smtpcheck.py) must be named from its process's command line.
// ----------------------------------------------------------------------------

namespace App.Controls
{
    /// <summary>
    /// Holds no state: every result lives in locals of RunSelfTests, so each run starts fresh apart
    /// from what ScriptResolver itself keeps between runs.
    /// </summary>
    static class SelfTests
    {
        /// <summary>
        /// The check on this process's own command line looks for --selftest-scripts, so that one
        /// check passes only when the process was started with that argument. The return value
        /// follows exit-code form: 0 means all passed.
        /// </summary>
        public static int RunSelfTests()
        {
            var lines = new List<string>();
            var failureCount = 0;
            // The anonymous delegate captures failureCount, so its increments are visible after
            // the try block. For example, two false checks give two FAIL lines, a final "2 FAILED"
            // and a return value of 1.
            Action<bool, string> check = delegate(bool passed, string text) { lines.Add((passed ? "PASS  " : "FAIL  ") + text); if (!passed) failureCount++; };

            // One try covers every section, so an exception skips all the checks after it. It is
            // counted as a single failure, and its text goes into the report, which is still
            // written.
            try
            {
                // A. Interpreter recognition.
                check(ScriptResolver.IsInterpreterImage(@"C:\Python312\python.exe") && ScriptResolver.IsInterpreterImage(@"C:\Python312\python312.exe") && ScriptResolver.IsInterpreterImage(@"C:\x\pythonw.exe") && ScriptResolver.IsInterpreterImage(@"C:\Windows\py.exe"), "python, python312, pythonw, py are interpreters");
                // Cover all of the interpreter families parsed below, including the windowed
                // javaw.exe.
                check(ScriptResolver.IsInterpreterImage(@"C:\Program Files\nodejs\node.exe") && ScriptResolver.IsInterpreterImage(@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe") && ScriptResolver.IsInterpreterImage(@"C:\Windows\System32\cscript.exe") && ScriptResolver.IsInterpreterImage(@"C:\jdk\bin\javaw.exe") && ScriptResolver.IsInterpreterImage(@"C:\Windows\System32\cmd.exe"),
                    "node, powershell, cscript, javaw, cmd are interpreters");
                // pythonista.exe shows that starting with "python" is not enough. "System" (no
                // folder, no extension) and the empty string must be answered without throwing.
                check(!ScriptResolver.IsInterpreterImage(@"C:\Program Files\Google\Chrome\Application\chrome.exe") && !ScriptResolver.IsInterpreterImage(@"C:\x\pythonista.exe") && !ScriptResolver.IsInterpreterImage("System") && !ScriptResolver.IsInterpreterImage(""), "chrome, pythonista.exe, System, empty are not");

                // B. A script file: its name and its SHA-256.
                var scriptFile = Path.Combine(Path.GetTempPath(), "quametix-selftest-script.py");
                // A real file is needed so the resolver can hash its contents. The content is
                // rewritten further down to prove that the hash follows the bytes.
                File.WriteAllText(scriptFile, "print('hello')");
                try
                {
                    // The interpreter path is quoted, -I and -u take no value, the script path is
                    // quoted and the trailing words are script arguments. The expected Source is
                    // the lowercased full path, which is the identity key. Signature keeps the
                    // path's case, and Hash has 64 characters, the hex form of a 32-byte SHA-256.
                    var first = ScriptResolver.ParseCommandLine(@"C:\Python312\python.exe", @"""C:\Python312\python.exe"" -I -u """ + scriptFile + @""" verify a@b.c", null);
                    check(first.Source == Path.GetFullPath(scriptFile).ToLowerInvariant() && first.Signature == Path.GetFullPath(scriptFile) && first.Hash.Length == 64 && first.CanTrust,
                        "python -I -u script.py args: the script file, its SHA-256, trustable  -> " + first.Label);
                    // -W takes a value, so "ignore" must be skipped. Otherwise it would be taken
                    // as the script and the identity would differ from first.Source.
                    var withOption = ScriptResolver.ParseCommandLine(@"C:\Python312\python.exe", "python.exe -W ignore " + scriptFile, null);
                    check(withOption.Source == first.Source, "python -W ignore script.py: the option's value is not taken as the script");
                    File.WriteAllText(scriptFile, "print('changed')");
                    // Same path, new contents: the key (Source) must stay the same while the hash
                    // changes, so a stop or release tied to the old hash can tell the edited file
                    // apart.
                    var changed = ScriptResolver.ParseCommandLine(@"C:\Python312\python.exe", "python.exe " + scriptFile, null);
                    check(changed.Source == first.Source && changed.Hash != first.Hash, "a changed script: same key, another SHA-256");
                }
                finally { try { File.Delete(scriptFile); } catch { } }

                // C. Module mode and one-liners.
                var module = ScriptResolver.ParseCommandLine(@"C:\Python312\python.exe", @"python.exe -m pip install x", null);
                // With -m there is no file to hash, so the identity is "module:" plus the module
                // name and the result is not trustable.
                check(module.Source == "module:pip" && !module.CanTrust, "python -m pip: module pip, not trustable as a file");
                var oneLiner = ScriptResolver.ParseCommandLine(@"C:\Python312\python.exe", @"python.exe -c ""import socket; socket.create_connection(('x',25))""", null);
                // The label shows the start of the code after an "inline code: " prefix, which the
                // history-list checks below rely on.
                check(oneLiner.Inline && oneLiner.Label.StartsWith("inline code: import socket") && !oneLiner.CanTrust, "python -c: inline code, not trustable");
                var otherOneLiner = ScriptResolver.ParseCommandLine(@"C:\Python312\python.exe", @"python.exe -c ""print('hi')""", null);
                // The same code as oneLiner with two spaces after the semicolon instead of one.
                // The identity must ignore that difference but still separate genuinely different
                // code.
                var respaced = ScriptResolver.ParseCommandLine(@"C:\Python312\python.exe", @"python.exe -c ""import socket;  socket.create_connection(('x',25))""", null);
                check(otherOneLiner.Inline && otherOneLiner.Source != oneLiner.Source, @"two different one-liners have different identities (stopping one never stops the other)  -> " + oneLiner.Source + " / " + otherOneLiner.Source);
                check(respaced.Source == oneLiner.Source, "the same one-liner with other spacing is the same identity");
                // The reason text carries a "running name (path):" prefix. DescribeTarget joins
                // the image file name and the script name with " · ".
                check(WinFwView.MainForm.DescribeTarget(@"C:\Python312\python.exe", "running smtpcheck.py (C:\\tools\\smtpcheck.py): connected to 104 addresses") == "python.exe · smtpcheck.py", "history list: Program shows the script name");
                // StripScriptPrefix must drop everything up to and including the "running x
                // (path): " part and keep only the reason.
                check(WinFwView.MainForm.StripScriptPrefix("running smtpcheck.py (C:\\tools\\smtpcheck.py): connected to 104 addresses") == "connected to 104 addresses", "history list: Why without the 'running x (path):' prefix");
                // A reason that mentions "inline code:" is shown as "one-liner" rather than as the
                // code itself.
                check(WinFwView.MainForm.DescribeTarget(@"C:\Python312\python.exe", "Stopped again: inline code: import runpy is on the stop list") == "python.exe · one-liner", "history list: a one-liner is called one-liner");

                // D. Other shapes.
                var pyLauncher = ScriptResolver.ParseCommandLine(@"C:\Windows\py.exe", @"py.exe -3.12 C:\tools\bot.py", null);
                // The py launcher's -3.12 version switch must be skipped. The script does not
                // exist on disk, so nothing is hashed and Signature is empty, yet Source and Label
                // are still built from the path.
                check(pyLauncher.Source == @"c:\tools\bot.py" && pyLauncher.Signature.Length == 0 && pyLauncher.Label.StartsWith(@"bot.py (C:\tools\bot.py)"), "py -3.12 C:\\tools\\bot.py: the script (file missing -> no hash)");
                // The extension test is case-insensitive, as X.VBS shows.
                check(ScriptResolver.HasScriptExtension(@"C:\tools\x.ps1") && ScriptResolver.HasScriptExtension(@"C:\tools\X.VBS") && ScriptResolver.HasScriptExtension(@"C:\tools\m.psm1"), "ps1 / vbs / psm1 can be signed");
                // .py and .cmd do not count, and the empty string returns false instead of
                // throwing.
                check(!ScriptResolver.HasScriptExtension(@"C:\tools\bot.py") && !ScriptResolver.HasScriptExtension(@"C:\tools\run.cmd") && !ScriptResolver.HasScriptExtension(""), "py / cmd / nothing cannot be signed");
                // Even with a Signature path and a full-length hash, a .py file yields no path
                // here, in line with the extension list just checked.
                check(ScriptResolver.ScriptPathOf(new ScriptPackage{Signature = @"C:\tools\bot.py", Hash = new string('a', 64)}) == null, "a python script never counts as signed");
                // A relative script path with no known folder is kept as written (never a
                // wrong guess); with the process's folder it resolves to the full path.
                var relative = ScriptResolver.ParseCommandLine(@"C:\Python312\python.exe", @"python.exe tools\smtpcheck.py verify x", null);
                // With a null folder, the relative path is kept as written, the label says
                // "relative path", and CanTrust is false.
                check(relative.Source == @"tools\smtpcheck.py" && relative.Label.Contains("relative path") && !relative.CanTrust, "a relative script path, folder unknown: named, marked relative, not trustable");
                var resolved = ScriptResolver.ParseCommandLine(@"C:\Python312\python.exe", @"python.exe tools\smtpcheck.py verify x", @"C:\temp\winfw\");
                // Given a folder, the relative path is joined to it and lowercased like every
                // full-path key.
                check(resolved.Source == @"c:\temp\winfw\tools\smtpcheck.py" && !resolved.Label.Contains("relative"), "a relative script path + the process's folder: the full path  -> " + resolved.Label);
                // The folder and command line are read from the process asked for,
                // never from any other.
                var ownFolder = ScriptResolver.ReadCommandLineFromPeb(Process.GetCurrentProcess().Id);
                check(string.Equals(ownFolder.TrimEnd('\\'), Environment.CurrentDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase), "this process's current folder read  -> " + ownFolder);
                var tempFolder = Path.GetTempPath().TrimEnd('\\');
                // Tries both the native and the 32-bit system cmd.exe. Distinct drops the second
                // when the two folder values give the same path, and a path that does not exist is
                // skipped.
                foreach (var cmdPath in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "cmd.exe") }.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!File.Exists(cmdPath)) continue;
                    // ping -n 4 keeps cmd.exe alive for about three seconds so it can be read
                    // while running. Its output is thrown away, and the temp folder is set as a
                    // known working folder to compare against.
                    var startInfo = new ProcessStartInfo(cmdPath, @"/c ping -n 4 127.0.0.1 >nul");
                    startInfo.WorkingDirectory = tempFolder;
                    startInfo.UseShellExecute = false;
                    startInfo.CreateNoWindow = true;
                    using (var child = Process.Start(startInfo))
                    {
                        // Gives the new process time to be set up before its folder and command
                        // line are read.
                        Thread.Sleep(400);
                        var childFolder = ScriptResolver.ReadCommandLineFromPeb(child.Id);
                        var childCommandLine = ScriptResolver.ReadCommandLine(child.Id);
                        // The command line begins with the cmd.exe path, so "ping" can never be at
                        // index 0. Requiring an index greater than 0 is enough.
                        check(string.Equals(childFolder.TrimEnd('\\'), tempFolder, StringComparison.OrdinalIgnoreCase) && childCommandLine.IndexOf("ping", StringComparison.OrdinalIgnoreCase) > 0,
                            "another process (" + cmdPath + "): its folder and command line read  -> " + childFolder);
                        // The child may already have ended, so a failed Kill is ignored.
                        try { child.Kill(); } catch { }
                    }
                }
                // --require takes a value (dotenv/config) that must be skipped. --port 80 after
                // the script belongs to the script.
                var nodeScript = ScriptResolver.ParseCommandLine(@"C:\Program Files\nodejs\node.exe", @"node.exe --require dotenv/config C:\app\server.js --port 80", null);
                check(nodeScript.Source == @"c:\app\server.js", @"node --require x C:\app\server.js: the script, not the required module");
                var nodeInline = ScriptResolver.ParseCommandLine(@"C:\Program Files\nodejs\node.exe", @"node.exe -e ""require('net')""", null);
                check(nodeInline.Inline, "node -e: inline code");
                // The Bypass value of -ExecutionPolicy must be skipped. -File names the script,
                // and -Full after it is an argument to the script.
                var psFile = ScriptResolver.ParseCommandLine(@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe", @"powershell.exe -NoProfile -ExecutionPolicy Bypass -File C:\ops\backup.ps1 -Full", null);
                check(psFile.Source == @"c:\ops\backup.ps1", @"powershell -ExecutionPolicy Bypass -File x.ps1: the script (the policy value skipped)");
                // Everything after -Command is inline code, and the label must show the command
                // itself.
                var psCommand = ScriptResolver.ParseCommandLine(@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe", @"powershell.exe -NoProfile -Command Invoke-WebRequest http://x", null);
                check(psCommand.Inline && psCommand.Label.Contains("Invoke-WebRequest"), "powershell -Command: inline code, the command shown");
                // -enc marks inline code. The label only says "(encoded)"; the argument is not
                // shown.
                var psEncoded = ScriptResolver.ParseCommandLine(@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe", @"powershell.exe -enc SQBFAFgA", null);
                check(psEncoded.Inline && psEncoded.Label.Contains("(encoded)"), "powershell -enc: inline, marked encoded");
                // cscript's double-slash switches take no value, so the first other word is the
                // script.
                var cscriptFile = ScriptResolver.ParseCommandLine(@"C:\Windows\System32\cscript.exe", @"cscript.exe //nologo C:\x\run.vbs", null);
                check(cscriptFile.Source == @"c:\x\run.vbs", "cscript //nologo x.vbs: the script");
                // -cp takes a value (lib\*) that must be skipped. The -Xmx1g switch takes none,
                // and -jar names the file.
                var javaJar = ScriptResolver.ParseCommandLine(@"C:\jdk\bin\java.exe", @"java.exe -Xmx1g -cp lib\* -jar C:\srv\app.jar", null);
                check(javaJar.Source == @"c:\srv\app.jar", "java -cp x -jar app.jar: the jar");
                // After /c, a first word with a batch extension is taken as the file, while any
                // other first word, such as curl below, makes the whole line inline code.
                var batchFile = ScriptResolver.ParseCommandLine(@"C:\Windows\System32\cmd.exe", @"cmd.exe /c C:\jobs\nightly.bat arg", null);
                check(batchFile.Source == @"c:\jobs\nightly.bat", "cmd /c x.bat: the batch file");
                var cmdInline = ScriptResolver.ParseCommandLine(@"C:\Windows\System32\cmd.exe", @"cmd.exe /c curl http://x", null);
                check(cmdInline.Inline, "cmd /c curl ...: inline");
                // No arguments at all: the identity is "interactive:" plus the image file name.
                var interactive = ScriptResolver.ParseCommandLine(@"C:\Python312\python.exe", @"python.exe", null);
                check(interactive.Source == "interactive:python.exe", "python with no script: interactive");

                // E. This process's own command line, never a crash.
                var ownCommandLine = ScriptResolver.ReadCommandLine(Process.GetCurrentProcess().Id);
                // Only the first 120 characters are shown in the report, to keep it readable.
                check(ownCommandLine.IndexOf("--selftest-scripts", StringComparison.OrdinalIgnoreCase) >= 0, "this process's command line read  -> " + (ownCommandLine.Length > 120 ? ownCommandLine.Substring(0, 120) + "..." : ownCommandLine));
                // On Windows, pid 0 is the idle process and pid 4 is System. Both must come back
                // as an empty string, not an exception.
                check(ScriptResolver.ReadCommandLine(0) == "" && ScriptResolver.ReadCommandLine(4) == "", "pid 0 / 4: nothing read");

                // F. Log: the script fields round-trip, an old line still reads.
                var released = new ProgramState
                {
                    Name = "id1", State = "released", Label = @"C:\Python312\python.exe", Target = "aa", Detail = "port25",
                    Source = "Port 25", Owner = "admin", CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow,
                    Script = @"c:\tools\smtpcheck.py", Version = "smtpcheck.py (C:\\tools\\smtpcheck.py)", Hash = new string('b', 64),
                    Notes = "python.exe C:\\tools\\smtpcheck.py\tverify",
                };
                // The "#\t" header line must be skipped, leaving one entry. The tab inside Notes
                // must come back as a space, since tabs separate the fields of a line.
                var roundTrip = QuarantineList.ParseLines(new[] { "#\theader", QuarantineList.FormatEntry(released) });
                check(roundTrip.Count == 1 && roundTrip[0].Script == released.Script && roundTrip[0].Version == released.Version && roundTrip[0].Hash == released.Hash && roundTrip[0].Notes == @"python.exe C:\tools\smtpcheck.py verify", "round trip with the script fields (a tab in the command line made a space)");
                // Nine tab-separated fields: id, state, path, hash, a number, reason, why, a
                // number and a name. The older layout must still read as an active entry with an
                // empty Script.
                var oldLine = QuarantineList.ParseLines(new[] { "id0\tactive\tC:\\x\\a.exe\thh\t1\tfanout\twhy" + "\t2\tQuametix" });
                check(oldLine.Count == 1 && oldLine[0].Script == "" && !oldLine[0].HasScript && oldLine[0].Active, "an older line (9 fields): read, no script");

                // G. Port 25: the script of a connection whose process ended.
                var trackScript = new ScriptPackage { Source = @"c:\fomo\track.py", Label = "track.py" };
                var smtpScript = new ScriptPackage { Source = @"c:\tools\smtpcheck.py", Label = "smtpcheck.py" };
                try
                {
                    // Five connections on port 443 and one on port 25, each under its own number.
                    // Those numbers are later passed to CacheResult as pids (999995 for the busy
                    // one, 999999 for port 25).
                    var activity = new TrafficMonitor.ProgramActivity();
                    for (var i = 0; i < 5; i++) activity.RecordConnection("1.2.3." + i, 443, 0, 999995, false);
                    activity.RecordConnection("203.0.113.5", 25, 0, 999999, false);
                    // Only the busy pid is cached. The port 25 pid is unknown, so PickRule must
                    // return null instead of falling back to the busiest script.
                    ScriptResolver.CacheResult(999995, @"C:\Python312\python.exe", trackScript, DateTime.UtcNow);
                    check(TrafficMonitor.PickRule(@"C:\Python312\python.exe", activity, "port25") == null, "port 25 by an ended process nobody read: no script named - never the busiest other script (track.py)");
                    // The connection was made while the process ran, so we know what ran.
                    ScriptResolver.CacheResult(999999, @"C:\Python312\python.exe", smtpScript, DateTime.UtcNow.AddMinutes(-11));
                    var port25Culprit = TrafficMonitor.PickRule(@"C:\Python312\python.exe", activity, "port25");
                    check(port25Culprit != null && port25Culprit.Source == smtpScript.Source, "port 25 by a process that ended: the script read while it ran (11 min ago) -> " + (port25Culprit != null ? port25Culprit.Label : "none"));
                    // For any reason other than port25, PickRule names the process with the most
                    // connections: 999995, with 5 connections against 1.
                    var fanOutCulprit = TrafficMonitor.PickRule(@"C:\Python312\python.exe", activity, "fanout");
                    check(fanOutCulprit != null && fanOutCulprit.Source == trackScript.Source, "other reasons: the process with the most connections, as before");
                    // K. A pid reused by a later process: the script that ran when the
                    //    connection was made, by time - never the newer process's.
                    ScriptResolver.ForgetProcess(999999);
                    var mailScript = new ScriptPackage { Source = @"c:\tools\mailhost.py", Label = "mailhost.py" };
                    var firstStart = DateTime.UtcNow.AddMinutes(-5);
                    // Two processes under one pid: smtpcheck.py started at firstStart and
                    // mailhost.py at +40 s. ResolveScript must choose by the connection time.
                    ScriptResolver.CacheResultWithStart(999999, @"C:\Python312\python.exe", smtpScript, firstStart, firstStart);                        // the first process
                    ScriptResolver.CacheResultWithStart(999999, @"C:\Python312\python.exe", mailScript, firstStart.AddSeconds(40), firstStart.AddSeconds(40)); // reused at +40s
                    // A connection at +10 s falls before the second start at +40 s, so it belongs
                    // to the first process.
                    var duringFirst = ScriptResolver.ResolveScript(999999, @"C:\Python312\python.exe", firstStart.AddSeconds(10));          // while the first ran
                    check(duringFirst != null && duringFirst.Source == smtpScript.Source, "reused pid, connection while the FIRST process ran: smtpcheck.py, not mailhost.py -> " + (duringFirst != null ? duringFirst.Label : "none"));
                    // A connection at +60 s falls after the second start, so it belongs to
                    // mailhost.py.
                    var afterSecond = ScriptResolver.ResolveScript(999999, @"C:\Python312\python.exe", firstStart.AddSeconds(60));          // after the second started
                    check(afterSecond != null && afterSecond.Source == mailScript.Source, "reused pid, connection after the second started: mailhost.py -> " + (afterSecond != null ? afterSecond.Label : "none"));
                    // Only the later process known: no script for a connection made before it started.
                    ScriptResolver.ForgetProcess(999999); ScriptResolver.CacheResultWithStart(999999, @"C:\Python312\python.exe", mailScript, firstStart.AddSeconds(40), firstStart.AddSeconds(40));
                    check(ScriptResolver.ResolveScript(999999, @"C:\Python312\python.exe", firstStart.AddSeconds(10)) == null, "reused pid, only the LATER process known: no script named (never the wrong one)");
                    // J. The culprit picks the process that was running when the
                    //    connection was made - a script ended before it is not the one.
                    activity.Port25Time = firstStart.AddSeconds(10); // while the first ran
                    check(TrafficMonitor.PickRule(@"C:\Python312\python.exe", activity, "port25") == null, "port 25 culprit uses the time of the connection");
                }
                finally { ScriptResolver.ForgetProcess(999999); ScriptResolver.ForgetProcess(999995); }
                // A real PowerShell script: its name is read while it is running,
                // and read again after it has ended.
                var powerShell = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
                // Eight random hex characters in the name keep runs from sharing a file.
                var psScript = Path.Combine(Path.GetTempPath(), "quametix-selftest-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".ps1");
                var psPid = 0;
                try
                {
                    // "exit 0" makes the script end at once, so the later read must come from the
                    // cache, not from the live process.
                    File.WriteAllText(psScript, "exit 0");
                    var psStart = new ProcessStartInfo(powerShell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + psScript + "\"");
                    psStart.UseShellExecute = false; psStart.CreateNoWindow = true;
                    using (var psProcess = Process.Start(psStart))
                    {
                        psPid = psProcess.Id;
                        var startedUtc = DateTime.UtcNow;
                        // Read right after start while the process still runs. The Signature must
                        // equal the script path, compared without case.
                        var atStart = ScriptResolver.ResolveAndCache(psPid, powerShell);
                        check(atStart != null && string.Equals(atStart.Signature, psScript, StringComparison.OrdinalIgnoreCase), "noted at its start: the script of a new powershell.exe -> " + (atStart != null ? atStart.Label : "none"));
                        // Waits up to 60 seconds. A false result is recorded as a failure, but the
                        // checks carry on.
                        check(psProcess.WaitForExit(60000), "the short script ended");
                        // The process has ended by now, so the name can only come from what
                        // ResolveAndCache stored, looked up by pid and the start time.
                        var afterEnd = ScriptResolver.ResolveScript(psPid, powerShell, startedUtc);
                        check(afterEnd != null && atStart != null && afterEnd.Source == atStart.Source, "after it ended: still named (port 25 would say the script, not 'script unknown') -> " + (afterEnd != null ? afterEnd.Label : "none"));
                    }
                    // A real program, never named as a script.
                    check(ScriptResolver.ResolveAndCache(psPid, @"C:\x\tool.exe") == null, "a normal program start: nothing read");
                }
                finally { if (psPid > 0) ScriptResolver.ForgetProcess(psPid); try { File.Delete(psScript); } catch { } }

                // H. The stop's decision.
                check(TrafficMonitor.ClassifyAction(@"C:\Python312\python.exe", smtpScript) == "script", "python.exe, the script known: only the script is stopped");
                // Both a null package and an empty one count as an unknown script, which leads to
                // an alert rather than a block of the interpreter.
                check(TrafficMonitor.ClassifyAction(@"C:\Python312\python.exe", null) == "alert" && TrafficMonitor.ClassifyAction(@"C:\Python312\python.exe", new ScriptPackage()) == "alert", "python.exe, the script unknown (ended): an alert, python.exe NOT blocked");
                check(TrafficMonitor.ClassifyAction(@"C:\Program Files\nodejs\node.exe", null) == "alert" && TrafficMonitor.ClassifyAction(@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe", null) == "alert", "node / powershell: the same");
                // A non-interpreter program yields "quarantine".
                check(TrafficMonitor.ClassifyAction(@"C:\x\tool.exe", null) == "quarantine", "a normal program: quarantined as before");

                // I. A release covers only its own script.
                var releasedList = new List<ProgramState> { released };
                // Same Source and Hash as the released entry: the only package the release should
                // cover.
                var sameScript = new ScriptPackage { Source = released.Script, Hash = released.Hash };
                var changedScript = new ScriptPackage { Source = released.Script, Hash = new string('c', 64) };
                var otherScript = new ScriptPackage { Source = @"c:\tools\evil.py", Hash = new string('d', 64) };
                // Arguments are the list, the program path, Target, the reason (Detail) and the
                // script. A match means the program is not quarantined again.
                check(QuarantineList.ContainsMatchingEntry(releasedList, released.Label, "aa", "port25", sameScript), "released script, same file: not quarantined again for it");
                // Same path, other hash: the edited file falls outside the release.
                check(!QuarantineList.ContainsMatchingEntry(releasedList, released.Label, "aa", "port25", changedScript), "the script changed: checked again");
                check(!QuarantineList.ContainsMatchingEntry(releasedList, released.Label, "aa", "port25", otherScript), "ANOTHER script in the same python.exe: checked (the release never covers it)");
                check(!QuarantineList.ContainsMatchingEntry(releasedList, released.Label, "aa", "port25", null), "script unknown (process gone): checked");
                // The release is tied to its reason too: the same script under fanout is not
                // covered.
                check(!QuarantineList.ContainsMatchingEntry(releasedList, released.Label, "aa", "fanout", sameScript), "the same script, another reason: checked");
                // A normal program's release covers its own unchanged file; an interpreter
                // released without a script covers no script.
                var releasedProgram = new ProgramState { Name = "id2", State = "released", Label = @"C:\x\tool.exe", Target = "h1", Detail = "fanout" };
                // For a normal program, Target plays the part of the file: h1 matches the release
                // and h2 does not.
                check(QuarantineList.ContainsMatchingEntry(new List<ProgramState> { releasedProgram }, releasedProgram.Label, "h1", "fanout", null) && !QuarantineList.ContainsMatchingEntry(new List<ProgramState> { releasedProgram }, releasedProgram.Label, "h2", "fanout", null), "a normal program: as before (same file exempt, changed file checked)");
                var releasedInterpreter = new ProgramState { Name = "id3", State = "released", Label = @"C:\Python312\python.exe", Target = "aa", Detail = "port25" };
                // An interpreter entry with no Script covers neither a given script nor an unknown
                // one.
                check(!QuarantineList.ContainsMatchingEntry(new List<ProgramState> { releasedInterpreter }, releasedInterpreter.Label, "aa", "port25", sameScript) && !QuarantineList.ContainsMatchingEntry(new List<ProgramState> { releasedInterpreter }, releasedInterpreter.Label, "aa", "port25", null), "python.exe released WITHOUT a script: exempts nothing any more (no blanket port 25 for every script)");

                // J. The "script" state stops only the script: the program is not blocked.
                var scriptStopped = new ProgramState { State = "script", Script = released.Script };
                check(scriptStopped.ScriptStopped && !scriptStopped.Active, "Stop only this script: the program is not blocked, the script is stopped");
                // Without a recorded Script, the "script" state stops nothing.
                check(!new ProgramState { State = "script" }.ScriptStopped, "no script recorded: nothing to stop");
                var kept = new ProgramState { State = "kept" };
                var active = new ProgramState { State = "active" };
                // Both "kept" and "active" count as blocked, and neither stops a script.
                check(kept.Active && active.Active && !kept.ScriptStopped, "kept / active: blocked");

                // Grouping: outbound blocks group by program and port, inbound blocks by address.
                Func<string, string, string, string, int, WinFwView.FwEvent> newEvent = NewEvent;
                var outboundKey = WinFwView.MainForm.BuildEventKey(newEvent("Blocked", "Outbound", @"C:\Python312\python.exe", "192.168.1.2", 443));
                var otherAddressKey = WinFwView.MainForm.BuildEventKey(new WinFwView.FwEvent { Action = "Blocked", Direction = "Outbound", Process = @"C:\Python312\python.exe", SrcIp = "192.168.1.2", DstIp = "4.4.4.4", Protocol = "TCP", DstPort = 443, SrcPort = 5 });
                // The second event differs only in destination address and source port, so both
                // must get the same group key.
                check(outboundKey != null && outboundKey == otherAddressKey, "outbound blocks of one program to one port: one group, whatever the address / source port");
                check(outboundKey != WinFwView.MainForm.BuildEventKey(newEvent("Blocked", "Outbound", @"C:\Python312\python312.exe", "192.168.1.2", 443)) && outboundKey != WinFwView.MainForm.BuildEventKey(newEvent("Blocked", "Outbound", @"C:\Python312\python.exe", "192.168.1.2", 80)), "another program or another port: another group");
                // Inbound blocks are keyed by source address, so two addresses on the same port
                // form two groups.
                check(WinFwView.MainForm.BuildEventKey(newEvent("Blocked", "Inbound", "-", "5.5.5.5", 3389)) != WinFwView.MainForm.BuildEventKey(newEvent("Blocked", "Inbound", "-", "6.6.6.6", 3389)), "inbound: one group per attacker address");
                // A null key means a line that is never collapsed: allowed traffic, a line with
                // only RawLine set, and IPsec lines.
                check(WinFwView.MainForm.BuildEventKey(newEvent("Allowed", "Outbound", "x", "1", 443)) == null && WinFwView.MainForm.BuildEventKey(new WinFwView.FwEvent { Action = "Blocked", RawLine = "Port scan" }) == null && WinFwView.MainForm.BuildEventKey(new WinFwView.FwEvent { Action = "IPsec", Kind = "ipsec" }) == null, "allowed lines, Quametix's own lines, IPsec: never collapsed");
                // Twenty minutes of mixed traffic: 600 allowed lines, 40 first blocks plus
                // 40 collapsed lines, all in time order.
                var start = new DateTime(2026, 11, 16, 17, 36, 0); var events = new List<WinFwView.FwEvent>();
                for (var i = 0; i < 1200; i++)
                {
                    if (i % 2 == 0) events.Add(new WinFwView.FwEvent { Time = start.AddSeconds(i), Action = "Allowed", Direction = "Inbound", Process = @"C:\caddy\caddy.exe", SrcIp = "8.8.4." + (i % 200), DstIp = "10.0.0.5", Protocol = "TCP", DstPort = 443 });
                    if (i % 60 >= 10 && i % 60 < 14) events.Add(new WinFwView.FwEvent { Time = start.AddSeconds(i), Action = "Blocked", Direction = "Outbound", Process = @"C:\chrome\chrome.exe", SrcIp = "10.0.0.5", DstIp = "239.255.255.250", Protocol = "UDP", DstPort = 1900 });
                    if (i % 60 == 30 || i % 60 == 31) events.Add(new WinFwView.FwEvent { Time = start.AddSeconds(i), Action = "Blocked", Direction = "Inbound", Process = "-", SrcIp = "45.9.9.9", DstIp = "10.0.0.5", Protocol = "TCP", DstPort = 445 });
                }
                // An empty ColumnState dictionary means grouping starts with no saved row state.
                var rows = WinFwView.MainForm.GroupEvents(events, new Dictionary<string, WinFwView.MainForm.ColumnState>());
                var inOrder = true; var mergedCount = 0; var firstBlockCount = 0; var plainCount = 0; var problem = "";
                for (var i = 0; i < rows.Count; i++)
                {
                    // A collapsed row must display the same object as its RowState.PreviousEvent,
                    // the newest event of the group. Rows with a RowState that are not merged
                    // count as first blocks, and all the others as plain lines.
                    if (rows[i].IsMerged) { mergedCount++; if (!ReferenceEquals(rows[i].Event, rows[i].RowState.PreviousEvent)) { inOrder = false; problem = "group line " + i + " not its newest event"; } }
                    else if (rows[i].RowState != null) firstBlockCount++; else plainCount++;
                    // Times must never go backwards from one row to the next. Only the first
                    // problem found is kept for the report.
                    if (i > 0 && rows[i].Event.Time < rows[i - 1].Event.Time && inOrder) { inOrder = false; problem = "line " + i + " " + rows[i].Event.Time.ToString("HH:mm:ss") + " after " + rows[i - 1].Event.Time.ToString("HH:mm:ss"); }
                }
                check(inOrder, "a 20-minute rebuild: every line in time order, a collapsed line where its newest event is" + (problem.Length > 0 ? "  -> " + problem : ""));
                check(plainCount == 600 && firstBlockCount == 40 && mergedCount == 40, "the same lines as before: 600 allowed, 40 first blocks + 40 collapsed lines  -> " + plainCount + " / " + firstBlockCount + " / " + mergedCount);
                // Counts the non-allowed rows at the very end. The last event generated is the
                // allowed line at start + 1198 s (the last even second), so no block row may come
                // after it.
                var redAtBottom = 0; for (var i = rows.Count - 1; i >= 0 && rows[i].Event.Action != "Allowed"; i--) redAtBottom++;
                check(redAtBottom == 0 && rows[rows.Count - 1].Event.Time == start.AddSeconds(1198), "the bottom of the rebuilt log is the newest line (allowed, 17:55:58), not a block of red ones  -> " + redAtBottom + " red line(s) at the bottom");
            }
            catch (Exception ex) { check(false, "exception: " + ex); }
            // A blank line, then the summary, which the report's reader sees last.
            lines.Add(""); lines.Add(failureCount == 0 ? "ALL PASSED" : failureCount + " FAILED");
            // A failed write is ignored, so the return value is still the result.
            try { File.WriteAllLines(Path.Combine(Path.GetTempPath(), "quametix-selftest-scripts.txt"), lines.ToArray()); } catch { }
            return failureCount == 0 ? 0 : 1;
        }

        static WinFwView.FwEvent NewEvent(string action, string direction, string process, string srcIp, int dstPort)
            => new WinFwView.FwEvent { Action = action, Direction = direction, Process = process, SrcIp = srcIp, DstIp = "3.3.3." + dstPort, Protocol = "TCP", DstPort = dstPort };
    }
}
