/*
 * Handles the main window's actions on programs, ports and rules: showing a program's signature
 * and version, blocking or allowing a program in Windows Firewall, stopping the service or process
 * that owns a port, opening the rule dialog for a failed-login row, and importing a policy file.
 * Each action that changes something first returns in viewer mode, checks its input and asks for a
 * Yes. Changes then go through netsh and FirewallHelper, and a background thread reloads rules
 * while ReloadRules2 runs on the calling thread. ClassifyProgramRules splits one program's block
 * rules into three lists, which both the allow dialog and the allow steps use. External tools run
 * with no window, and stop or kill results are judged by checking service or process state again,
 * not by exit codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using Firewall;
using App.Controls;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm
    {
        // "Process info" - publisher/version/signature of the program behind a port.
        private void ShowProcessInfo(string path)
        {
            // The NT device path is converted first, and only a result containing ":\" (a drive
            // path) continues, so kernel entries such as an empty path or a bare "System" get a
            // message instead.
            var full = NtPath.ToDos(path);
            if (string.IsNullOrEmpty(full) || full.IndexOf(":\\", StringComparison.Ordinal) < 0) {
                MessageDialogs.Show("No file path for this entry (system/kernel process).", "Process info");
                return;
            }
            string desc;
            // The signature is checked before the version lookup, and desc gets the signer text
            // that is shown next to a valid or invalid status.
            var status = Signature.Check(full, out desc);
            string company = "", product = "", desc2 = "", version = "";
            // If the version lookup fails the four fields stay empty, and each empty field's line
            // is left out of the text below.
            try {
                var vi = FileVersionInfo.GetVersionInfo(full);
                desc2 = vi.FileDescription ?? "";   company = vi.CompanyName ?? "";
                product = vi.ProductName ?? "";     version = vi.FileVersion ?? "";
            } catch { }
            var sb = new StringBuilder();
            sb.AppendLine(Path.GetFileName(full));
            sb.AppendLine(full);
            sb.AppendLine();
            if (desc2.Length > 0) sb.AppendLine("Description: " + desc2);
            if (company.Length > 0) sb.AppendLine("Company:     " + company);
            if (product.Length > 0) sb.AppendLine("Product:     " + product);
            if (version.Length > 0) sb.AppendLine("Version:     " + version);

            // Valid gives green, Invalid gives orange, and every other status falls through to the
            // red unsigned text.
            string sigText; Color sigColor;
            if (status == Signature.Status.Valid) {
                sigText = "SIGNED (valid)  -  " + desc;  sigColor = Color.FromArgb(0, 140, 0);
            } else if (status == Signature.Status.Invalid) {
                sigText = "SIGNED but NOT TRUSTED  -  expired / untrusted root / tampered" + (string.IsNullOrEmpty(desc) ? "" : "  (" + desc + ")");
                sigColor = Color.FromArgb(200, 120, 0);
            } else {
                sigText = "UNSIGNED  -  no digital signature (embedded or catalog)";     sigColor = Color.FromArgb(200, 0, 0);
            }

            // The form is disposed when ShowDialog returns, which also releases the labels and
            // fonts created below.
            using (var f = new Form()) {
                f.Text = "Process info - " + Path.GetFileName(full);
                f.Width = 500; f.Height = 270;
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
                var _infoHdr = DialogFrame.Create(f, "doc", f.Text, "Who made this program, its version - and whether its signature is valid.");
                // UseMnemonic is false so an "&" in a file name or path shows as written and does
                // not become an underline.
                f.Controls.Add(new Label { Left = 14, Top = 12, Width = 465, Height = 140, Text = sb.ToString(),
                    Font = new Font("Consolas", 9f), UseMnemonic = false });
                f.Controls.Add(new Label { Left = 14, Top = 160, Width = 465, Height = 34, Text = sigText,
                    ForeColor = sigColor, Font = new Font(this.Font, FontStyle.Bold) });
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 390, Top = 198, Width = 90 };
                f.Controls.Add(ok);
                // OK is both the accept and the cancel button, so Enter and Esc both close the
                // dialog.
                f.AcceptButton = ok; f.CancelButton = ok;
                // The header gets the OK button as its trailing control, and Layout runs only
                // after every control has been added.
                _infoHdr.AddTrailingButtons(new Control[] { ok }); _infoHdr.IsBare = true; _infoHdr.Layout();
                f.ShowDialog(this);
            }
        }

        // "Block this program": a manual block rule in both directions.
        private void BlockProgram(string path)
        {
            if (this.BlockIfViewerMode()) return;
            // The path must contain ":\" and no double quote, because it is placed inside
            // program="..." in the netsh arguments below, where a quote would end the value early.
            if (string.IsNullOrEmpty(path) || path.IndexOf(":\\", StringComparison.Ordinal) < 0 || path.IndexOf('"') >= 0) {
                statusLabel.Text = "no program path for this entry";
                return;
            }
            // The application's own executable is refused with a message and is never given block
            // rules.
            if (OutboundGuard.IsOwnExe(path)) {
                MessageDialogs.Show(this, "Quametix itself is always allowed out (rule \"Quametix (program)\") - it is never blocked or restricted.", "Block program", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            var name = Path.GetFileName(path);
            // Any answer other than Yes leaves rules and state unchanged.
            if (MessageDialogs.ShowWithDetails(null, "Block ALL network traffic (in + out) for:\n\n" + name + "\n" + path
                    + "\n\nA block rule overrides any allow rule, so this program is cut off until you delete the rule.",
                    "Block program", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, "Block program") != DialogResult.Yes) return;
            outboundGuard.Block(path);
            var ruleName = "Quametix Block " + name;
            // The rule is deleted by name before it is added, because netsh lets several rules
            // share one name, so blocking twice would otherwise stack duplicate rules.
            this.RunNetsh("advfirewall firewall delete rule name=\"" + ruleName + "\"");
            // The outbound and inbound rules share one name, so the single delete above removes
            // both on the next block.
            this.RunNetsh("advfirewall firewall add rule name=\"" + ruleName + "\" dir=out action=block program=\"" + path + "\" enable=yes profile=any description=\"Quametix manual block\"");
            this.RunNetsh("advfirewall firewall add rule name=\"" + ruleName + "\" dir=in action=block program=\"" + path + "\" enable=yes profile=any description=\"Quametix manual block\"");
            statusLabel.Text = "blocked " + name;
            // The rule cache reloads on a background thread while ReloadRules2 runs here.
            var worker = new Thread(this.ReloadRuleCache) { IsBackground = true };
            worker.Start();
            this.ReloadRules2();
        }

        // "Allow this program": removes our block rules, switches other block
        // rules off, lifts quarantine / lockdown and allows all inbound traffic.
        private void AllowProgram(string path)
        {
            if (this.BlockIfViewerMode()) return;
            // Unlike BlockProgram, the path is converted from NT form first; null becomes "" and
            // then fails the check on the next line.
            path = NtPath.ToDos(path ?? "");
            if (string.IsNullOrEmpty(path) || path.IndexOf(":\\", StringComparison.Ordinal) < 0 || path.IndexOf('"') >= 0) {
                statusLabel.Text = "no program path for this entry";
                return;
            }
            if (OutboundGuard.IsOwnExe(path)) {
                MessageDialogs.Show(this, "Quametix itself is always allowed out (rule \"Quametix (program)\") - it is never blocked or restricted.", "Allow program", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // lsass is refused here in the same way as the application's own executable above.
            if (OutboundGuard.IsLsass(path)) {
                MessageDialogs.Show(this, "lsass holds the sign-in credentials - Quametix never lets it reach the internet.", "Allow program", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            var name = Path.GetFileName(path);
            List<FwRule> ownBlocks, otherBlocks, decisions;
            // Rules are classified against a fresh FirewallRules.List() and not a cached copy, so
            // the dialog shows the rules as they stand now.
            ClassifyProgramRules(path, FirewallRules.List(), out ownBlocks, out otherBlocks, out decisions);
            string signer;
            // A path with no file on disk counts as unsigned, so the confirmation still carries
            // the unsigned warning.
            var status = File.Exists(path) ? Signature.Check(path, out signer) : Signature.Status.Unsigned;
            if (ConfirmAllowProgram(path, ownBlocks, otherBlocks, decisions, status) != DialogResult.Yes) return;

            // Only rules for which SetRuleEnabled returned null are counted as switched off; rules
            // that failed still block, and the status text leaves them out.
            int switchedOff = 0;
            foreach (var rule in otherBlocks) {
                if (FirewallHelper.SetRuleEnabled(rule, false) == null) switchedOff++;
            }
            // An active quarantine entry is marked released under the current user name. Its
            // firewall rules are removed and a traffic check is queued only if that state change
            // succeeds, and errors from removing the rules are ignored.
            var entry = QuarantineList.FindActiveEntry(path);
            if (entry != null) {
                string error;
                if (QuarantineList.SetEntryState(entry.Name, "released", Environment.UserName, out error)) {
                    try { FirewallHelper.RemoveRulesNamed(QuarantineList.BuildRuleName(path)); } catch { }
                    TrafficMonitor.QueueTrafficCheck();
                }
            }
            // Lockdown lets the program through only when at least one decision rule passes
            // IsProtectedRule.
            if (decisions.Any(IsProtectedRule)) OutboundLockdown.AllowProgram(path);
            foreach (var rule in ownBlocks) {
                // A rule is deleted only if a rule with its name still exists. If DeleteRule
                // returns an error, a netsh delete narrowed by direction and program runs instead;
                // for example Dir "Out" gives dir=out, and any other value gives dir=in.
                var err = FirewallHelper.CountRulesNamed(rule.Name) > 0 ? FirewallHelper.DeleteRule(rule) : null;
                if (err != null)
                    this.RunNetsh("advfirewall firewall delete rule name=\"" + rule.Name + "\" dir=" + (rule.Dir == "Out" ? "out" : "in") + " program=\"" + path + "\"");
            }
            // The name holds the file name plus a short hash of the full path, so two programs
            // named app.exe in different folders get separate allow rules.
            var allowName = "Quametix Allow " + name + " {" + ComputeShortHash(path) + "} (in)";
            // Deleting and then adding keeps exactly one allow rule with this name, even if Allow
            // is run more than once.
            this.RunNetsh("advfirewall firewall delete rule name=\"" + allowName + "\"");
            this.RunNetsh("advfirewall firewall add rule name=\"" + allowName + "\" dir=in action=allow program=\"" + path
                + "\" enable=yes profile=any description=\"Quametix: all inbound traffic allowed for this program (Allow this program) - delete this rule to undo\"");
            outboundGuard.Allow(path);
            // Each clause is added only when its count is non-zero, and the plural "s" is dropped
            // when the count is 1. For example, 2 own rules and 1 other rule give "2 ... block
            // rules removed - 1 other block rule switched off".
            statusLabel.Text = "allowed " + name + " (all traffic, in + out)"
                + (ownBlocks.Count > 0 ? " - " + ownBlocks.Count + " Quametix block rule" + (ownBlocks.Count == 1 ? "" : "s") + " removed" : "")
                + (switchedOff > 0 ? " - " + switchedOff + " other block rule" + (switchedOff == 1 ? "" : "s") + " switched off" : "")
                + (decisions.Count > 0 ? " - quarantine / lockdown lifted for it" : "");
            // RefreshRules runs on a background thread while ReloadRules2 runs here.
            var worker = new Thread(this.RefreshRules) { IsBackground = true };
            worker.Start();
            this.ReloadRules2();
        }

        private DialogResult ConfirmAllowProgram(string path, List<FwRule> ownBlocks, List<FwRule> otherBlocks, List<FwRule> decisions, Signature.Status status)
        {
            // Rules are shown by their DescribeRule2 text with duplicates removed, so two rules
            // that describe alike, such as an in and out pair, show as one line.
            var own = ownBlocks.Select(DescribeRule2).Distinct().ToList();
            var other = otherBlocks.Select(DescribeRule2).Distinct().ToList();
            var lifted = decisions.Select(DescribeRule2).Distinct().ToList();
            string warning;
            // An invalid signature gets a milder warning than an unsigned program, and a valid one
            // gets none.
            if (status == Signature.Status.Unsigned)
                warning = "\n\nThis program is UNSIGNED - nobody vouches for who made it. Allow it only if you installed it on purpose.";
            else if (status == Signature.Status.Invalid)
                warning = "\n\nIts digital signature is NOT trusted (expired or changed) - allow it only if you are sure it is genuine.";
            else
                warning = "";
            // Each rule section is added only when its list is non-empty, and the closing warning
            // about listening ports is always shown.
            var msg = "Allow ALL network traffic (in + out, any port, any address) for:\n\n" + Path.GetFileName(path) + "\n" + path
                + warning
                + (own.Count > 0 ? "\n\nQuametix's block rule" + (own.Count == 1 ? "" : "s") + " for it will be removed:\n" + string.Join("\n", own.ToArray()) : "")
                + (other.Count > 0 ? "\n\nThese block rules would still stop it (a block always beats an allow) - they are switched off (Rules can switch them on again):\n" + string.Join("\n", other.ToArray()) : "")
                + (lifted.Count > 0 ? "\n\nQuametix's own decisions about it are lifted too (the quarantine is released, the running outbound lockdown lets it through):\n" + string.Join("\n", lifted.ToArray()) : "")
                + "\n\nThis opens the program to the internet too: anyone who can reach this computer can connect to the ports it listens on.";
            // The caller goes on only when this returns Yes.
            return MessageDialogs.ShowWithDetails(null, msg, "Allow program", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, "Allow program");
        }

        /// <summary>
        /// Gives a two-list view of a program's block rules, where decision rules are counted as
        /// other blocks.
        /// </summary>
        internal static void CollectProgramRules(string path, IEnumerable<FwRule> rules, out List<FwRule> ownBlocks, out List<FwRule> otherBlocks)
        {
            List<FwRule> others;
            // The out arguments are swapped on purpose: decisions land in otherBlocks, and other
            // enabled blocks land in the local list.
            ClassifyProgramRules(path, rules, out ownBlocks, out others, out otherBlocks);
            // Inserting at index 0 puts the other enabled blocks first, followed by the decision
            // rules.
            otherBlocks.InsertRange(0, others);
        }

        // Block rules for one program: our own block rules, other enabled block
        // rules, and our own decisions (quarantine / lockdown).
        internal static void ClassifyProgramRules(string path, IEnumerable<FwRule> rules, out List<FwRule> ownBlocks, out List<FwRule> otherBlocks, out List<FwRule> decisions)
        {
            ownBlocks = new List<FwRule>();
            otherBlocks = new List<FwRule>();
            decisions = new List<FwRule>();
            // The path and each rule's program are normalised through the same RulePath, so the
            // two can be compared; a null result leaves all three lists empty.
            var target = OutboundGuard.RulePath(path);
            if (target == null) return;
            var name = Path.GetFileName(target);
            // The second name hashes the path as passed in, not target, so it matches only if that
            // rule was named from an equal path string.
            var ownNames = new[] {
                "Quametix Block " + name,
                "Quametix Block internet inbound " + name + " {" + ComputeShortHash(path) + "}"
            };
            // A null rule sequence is treated as empty.
            foreach (var rule in rules ?? new FwRule[0]) {
                // Only Block rules whose normalised program equals the target are kept, compared
                // without regard to case.
                if (rule == null || rule.Action != "Block" || !string.Equals(OutboundGuard.RulePath(rule.Program), target, StringComparison.OrdinalIgnoreCase)) continue;
                // Own rules are taken before the Enabled test, so a disabled own rule is still
                // removed by Allow.
                if (ownNames.Contains(rule.Name, StringComparer.OrdinalIgnoreCase)) { ownBlocks.Add(rule); continue; }
                // Disabled rules that are not own rules are skipped, because they do not block
                // anything.
                if (rule.Enabled != "Yes") continue;
                // A new filter is made for each rule, because the filter carries the rule in a
                // field that the predicate passed to Any reads.
                var filter = new NamePrefixFilter();
                filter.rule2 = rule;
                if (ChangeKinds.Any(filter.MatchesNamePrefix)) decisions.Add(rule); else otherBlocks.Add(rule);
            }
        }

        // Stop the owner of a port: its services if it has any, otherwise
        // a force-kill of the process tree.
        private void StopProcess(int pid, string name)
        {
            if (this.BlockIfViewerMode()) return;
            // The name is lower-cased so the comparison with the lower-case critical list ignores
            // case.
            var lower = (name ?? "").ToLowerInvariant();
            // Every PID up to 4 is refused, which covers the Idle (0) and System (4) processes.
            if (pid <= 4) {
                MessageDialogs.Show("This is a System process (PID " + pid + ") and cannot be stopped.", "Stop process");
                return;
            }
            var critical = new[] { "wininit.exe", "csrss.exe", "services.exe", "lsass.exe", "smss.exe", "winlogon.exe" };
            if (critical.Contains(lower)) {
                MessageDialogs.Show(name + " is a critical Windows process and must not be stopped - the machine would crash/reboot.", "Stop process", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            List<string> tree;
            // Services are collected while walking up from this process through its parents, so a
            // service hosting a parent also counts.
            var services = GetProcessTreeServices(pid, out tree);
            if (services.Count > 0) {
                var msg = "Port owned by " + name + " (PID " + pid + ").\n\nThe owning service(s) in its process tree:\n\n  "
                    + string.Join("\n  ", services.ToArray())
                    + "\n\nProcess tree:\n  " + string.Join("\n  -> ", tree.ToArray())
                    + "\n\nStop the service(s)? This releases the port AND stops it respawning. You can restart the service later.";
                if (MessageDialogs.ShowWithDetails(null, msg, "Stop service", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, "Stop service") != DialogResult.Yes) return;
                // The result of sc stop is not read; success is judged only by IsServiceRunning
                // after the wait.
                foreach (var service in services) RunHiddenProcess("sc", "stop \"" + service + "\"");
                // The 1.5 second wait gives services time to stop before they are checked again.
                Thread.Sleep(1500);
                // A service whose state cannot be read counts as stopped, because IsServiceRunning
                // returns false on errors.
                var stillRunning = services.Where(IsServiceRunning).ToList();
                if (stillRunning.Count > 0) {
                    statusLabel.Text = "could not stop: " + string.Join(", ", stillRunning.ToArray());
                    MessageDialogs.Show("Could NOT stop: " + string.Join(", ", stillRunning.ToArray())
                        + "\n\nThe stop was refused - almost always because the app has SELF-PROTECTION / anti-tampering (e.g. Acronis Active Protection) that blocks stopping its services and killing its processes, even as Administrator.\n\nTo actually stop it you must first disable that product's self-protection in ITS OWN console.\n\nSimpler alternative: use 'Block this program' - the Windows Firewall (WFP) blocks its traffic and the app cannot override that. The port stays bound but no traffic flows.",
                        "Stop blocked by self-protection", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                } else statusLabel.Text = "stopped service(s): " + string.Join(", ", services.ToArray());
            } else {
                var msg = "Force-kill process " + name + " (PID " + pid + ") and its children?\n\n"
                    + (tree.Count > 1 ? "Process tree:\n  " + string.Join("\n  -> ", tree.ToArray()) + "\n\n" : "")
                    + "No Windows service was found in its tree, so killing should free the port. (If a parent program relaunches it, use 'Block this program' instead.)";
                if (MessageDialogs.ShowWithDetails(null, msg, "Kill process", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, "Kill process") != DialogResult.Yes) return;
                // /T also kills child processes, and /F forces the kill.
                RunHiddenProcess("taskkill", "/F /T /PID " + pid);
                Thread.Sleep(800);
                // After 800 ms a PID that still exists and has not exited counts as a refused
                // kill.
                if (IsProcessAlive(pid)) {
                    statusLabel.Text = "could not kill PID " + pid;
                    MessageDialogs.Show("PID " + pid + " (" + name + ") is still running - the kill was refused.\n\nThis usually means the program has SELF-PROTECTION / anti-tampering (e.g. Acronis Active Protection) that blocks being killed, even as Administrator.\n\nUse 'Block this program' instead - the Windows Firewall blocks its traffic and the app cannot override that.",
                        "Kill blocked by self-protection", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                } else statusLabel.Text = "killed PID " + pid;
            }
            // Runs after either branch completes; a No answer returns earlier and skips it.
            this.StartBanRefreshWorker();
        }

        private static bool IsServiceRunning(string service)
        {
            // An unknown service name or a failed status query returns false.
            try {
                using (var sc = new ServiceController(service)) {
                    return sc.Status == ServiceControllerStatus.Running;
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// The HashSet of rule names is rebuilt only when _allRules is a different list object from
        /// the one last cached, and the check is done under ChangesLock.
        /// </summary>
        private bool IsPathBlocked(string path)
        {
            var rules = _allRules;
            // With no rule list loaded, or an empty one, every path is reported as blocked.
            if (rules == null || rules.Count == 0) return true;
            lock (ChangesLock) {
                if (!ReferenceEquals(rules, FilteredRules)) {
                    RuleNames = new HashSet<string>(rules.Where(HasRuleName).Select(GetRuleName), StringComparer.OrdinalIgnoreCase);
                    FilteredRules = rules;
                }
                // Names are compared without regard to case, and a null path is never contained.
                return path != null && RuleNames.Contains(path);
            }
        }

        private static bool IsProcessAlive(int pid)
        {
            // GetProcessById throws for a PID that no longer exists, and that case, like any other
            // error, returns false.
            try {
                using (var p = Process.GetProcessById(pid)) {
                    return !p.HasExited;
                }
            } catch {
                return false;
            }
        }

        // Walks up the process tree (at most 8 levels) and collects the
        // Windows services hosted in it.
        private static List<string> GetProcessTreeServices(int pid, out List<string> tree)
        {
            // The script walks from pid to its parents for at most 8 steps, stopping at a PID of 4
            // or lower or when no process is found. It writes one line per process, for example
            // "1234|host.exe|SvcA,SvcB", which adds "host.exe (PID 1234)" to tree and SvcA and
            // SvcB to services.
            tree = new List<string>();
            var services = new List<string>();
            try {
                var script = "$cur=" + pid + ";for($i=0;$i -lt 8 -and $cur -gt 4;$i++){$p=Get-CimInstance Win32_Process -Filter ('ProcessId='+$cur) -EA SilentlyContinue;if(-not $p){break};$svc=(Get-CimInstance Win32_Service -Filter ('ProcessId='+$cur) -EA SilentlyContinue|ForEach-Object Name) -join ',';Write-Output ($cur.ToString()+'|'+$p.Name+'|'+$svc);$cur=[int]$p.ParentProcessId}";
                var psi = new ProcessStartInfo("powershell", "-NoProfile -ExecutionPolicy Bypass -Command \"" + script + "\"") {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                string output;
                // Standard output is read to the end before WaitForExit, so the process never
                // blocks on a full output pipe.
                using (var p = Process.Start(psi)) {
                    output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }
                foreach (var line in output.Split('\n')) {
                    var parts = line.Trim().Split('|');
                    // Blank or malformed lines, such as the empty line after the last newline,
                    // have fewer than two fields and are skipped.
                    if (parts.Length < 2) continue;
                    tree.Add(parts[1] + " (PID " + parts[0] + ")");
                    if (parts.Length >= 3 && parts[2].Trim().Length > 0) {
                        foreach (var s in parts[2].Split(',')) {
                            var service = s.Trim();
                            // Each service is added once, even when several processes in the tree
                            // host it.
                            if (service.Length > 0 && !services.Contains(service)) services.Add(service);
                        }
                    }
                }
            } catch { }
            return services;
        }

        /// <summary>
        /// Both output streams are read and discarded, and errors from starting the process are
        /// swallowed, so callers must check the result some other way.
        /// </summary>
        private static void RunHiddenProcess(string file, string arguments)
        {
            try {
                var psi = new ProcessStartInfo(file, arguments) {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi)) {
                    p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                }
            } catch { }
        }

        // Rule dialog for the selected row of the failed-logins list.
        private void EditRule(bool block)
        {
            if (this.BlockIfViewerMode()) return;
            if (FailedLoginsList.SelectedItems.Count == 0) return;
            // Only the first selected row is used. Its columns are address and port, then an
            // optional label and an optional program path.
            var item = FailedLoginsList.SelectedItems[0];
            var address = item.SubItems[0].Text;
            var port = item.SubItems[1].Text;
            var label = item.SubItems.Count > 2 ? item.SubItems[2].Text : "";
            var program = item.SubItems.Count > 3 ? item.SubItems[3].Text : "";
            // AddBanAndUpdateView is handed to the dialog as its callback.
            using (var dialog = new RuleDialog(block ? "Blocked" : "Allowed", "Inbound", address, "", "", port, "", new Action<string, char, string>(this.AddBanAndUpdateView))) {
                // The program is filled in only if the text looks like a drive path, with ":\" in
                // it.
                if (!string.IsNullOrEmpty(program) && program.IndexOf(":\\", StringComparison.Ordinal) >= 0) dialog.SetProgram(program);
                dialog.SetDescription((block ? "Block " : "Allow ") + label + " (" + address + " " + port + ")");
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    var error = dialog.Apply();
                    statusLabel.Text = error == null ? "rule created" : "rule failed: " + error;
                    // The rule list is refreshed only after Apply returns no error.
                    if (error == null) {
                        var worker = new Thread(this.RefreshRuleList2) { IsBackground = true };
                        worker.Start();
                        this.ReloadRules2();
                    }
                }
            }
        }

        private void ImportFirewallRules()
        {
            if (this.BlockIfViewerMode()) return;
            using (var dialog = new OpenFileDialog { Filter = "WFW policy (*.wfw)|*.wfw" }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (MessageDialogs.ShowWithDetails(null, "Import replaces ALL current firewall rules with the file. Continue?", "Import rules", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, "Import") != DialogResult.Yes) return;
                // "*" is recorded with OwnChangeTracker before netsh runs, because the import
                // replaces every rule and not one named rule.
                OwnChangeTracker.Record("*");
                try {
                    var psi = new ProcessStartInfo("netsh", "advfirewall import \"" + dialog.FileName + "\"") {
                        UseShellExecute = false, CreateNoWindow = true };
                    using (var p = Process.Start(psi)) {
                        // The exit code is not read, so "imported" is shown whenever netsh starts;
                        // the catch sees only failures to start it.
                        p.WaitForExit();
                    }
                    statusLabel.Text = "imported";
                    this.ReloadRules2();
                } catch (Exception ex) {
                    statusLabel.Text = "import failed: " + ex.Message;
                }
            }
        }

        private FwRule GetSelectedRule()
        {
            // The second column of ScansList holds the rule number, which is parsed into
            // filter.doc for MatchesNumber.
            var filter = new RuleNumberFilter();
            if (ScansList.SelectedItems.Count == 0) return null;
            // If no row is selected or the column is not a number, null is returned.
            if (!int.TryParse(ScansList.SelectedItems[0].SubItems[1].Text, out filter.doc)) return null;
            // If no cached rule has that number, this also returns null.
            return RulesCache.FirstOrDefault(filter.MatchesNumber);
        }
    }
}
