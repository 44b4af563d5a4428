using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using WinFwView;

namespace App.Controls
{
    /// <summary>
    /// How busy the Windows Security log is, and the audit policy behind it. The log is measured
    /// over its last 2 minutes in four 30 s slices; Quametix's own firewall entries
    /// (5156/5157/5158/5152) are counted apart. Nothing here changes a setting.
    /// </summary>
    public static class AuditRules
    {
        public sealed class AuditSnapshot
        {
            public bool ReadSucceeded;
            /// <summary>Why nothing was measured; empty when it was.</summary>
            public string ErrorMessage = "";
            /// <summary>Entries per second over the 2 minutes, without Quametix's own firewall entries.</summary>
            public double WindowNoiseRate;
            /// <summary>Quametix's own firewall entries per second.</summary>
            public double OwnFirewallRate;
            /// <summary>The Event Log service's processor use in % of one core; null when it could not be read.</summary>
            public double? EventLogCpuPercent;
            /// <summary>How old the newest entry of the log is, in seconds.</summary>
            public int LogDelaySeconds;
            /// <summary>Entries per second (without the own ones) in each 30 s slice, newest first.</summary>
            public readonly double[] SliceRates = new double[4];
            /// <summary>The event ids with the most entries (without the own ones), most first.</summary>
            public List<KeyValuePair<int, int>> TopEvents = new List<KeyValuePair<int, int>>();
        }

        /// <summary>What the audit policy holds for the subcategories that matter here.</summary>
        public sealed class PolicyState
        {
            /// <summary>Subcategory name -> audit flags (1 success, 2 failure).</summary>
            public readonly Dictionary<string, uint> Flags = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
            /// <summary>Subcategories a domain Group Policy sets.</summary>
            public readonly HashSet<string> SetByDomainPolicy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>Subcategories Quametix needs that are not audited as needed (FirewallLog.AuditMissing).</summary>
            public List<string> Missing = new List<string>();
        }

        public sealed class Finding
        {
            public string Title = "";
            public string Details = "";
            public string FixInstructions = "";
            /// <summary>For a setting made by a domain Group Policy: the text to give its administrator; null otherwise.</summary>
            public string AdministratorText;
        }

        const string NoiseTitle = "Windows is writing far more security log entries than needed";
        const string CatchingUpTitle = "The Windows Event Log is catching up after a policy change";
        const string NeededOffTitle = "A domain Group Policy switches off auditing Quametix needs";

        const int MeasureSeconds = 120, SliceSeconds = 30, MaxRecords = 60000;
        static readonly HashSet<int> OwnFirewallEvents = new HashSet<int> { 5156, 5157, 5158, 5152 };

        // Subcategories Quametix does not need that can flood the log: name, GUID, event ids.
        static readonly object[][] NoisySubcategories = new object[][] {
            new object[] { "Sensitive Privilege Use", "{0CCE9228-69AE-11D9-BED3-505054503030}", new int[] { 4673, 4674, 4985 } },
            new object[] { "Non Sensitive Privilege Use", "{0CCE9229-69AE-11D9-BED3-505054503030}", new int[] { 4673, 4674, 4985 } },
            new object[] { "Handle Manipulation", "{0CCE9223-69AE-11D9-BED3-505054503030}", new int[] { 4658, 4690 } },
            new object[] { "File System", "{0CCE921D-69AE-11D9-BED3-505054503030}", new int[] { 4656, 4658, 4660, 4663, 4664, 4670 } },
            new object[] { "Registry", "{0CCE921E-69AE-11D9-BED3-505054503030}", new int[] { 4656, 4657, 4658, 4660, 4663, 4670 } },
            new object[] { "Kernel Object", "{0CCE921F-69AE-11D9-BED3-505054503030}", new int[] { 4656, 4658, 4660, 4663 } },
            new object[] { "Other Object Access Events", "{0CCE9227-69AE-11D9-BED3-505054503030}", new int[] { 4671, 4691, 5148, 5149, 4698, 4699, 4700, 4701, 4702 } },
            new object[] { "Process Creation", "{0CCE922B-69AE-11D9-BED3-505054503030}", new int[] { 4688, 4696 } },
            new object[] { "Process Termination", "{0CCE922C-69AE-11D9-BED3-505054503030}", new int[] { 4689 } },
            new object[] { "Special Logon", "{0CCE921B-69AE-11D9-BED3-505054503030}", new int[] { 4672, 4964 } },
            new object[] { "Logoff", "{0CCE9216-69AE-11D9-BED3-505054503030}", new int[] { 4634, 4647 } },
            new object[] { "Kerberos Service Ticket Operations", "{0CCE9240-69AE-11D9-BED3-505054503030}", new int[] { 4769, 4770, 4773 } },
            new object[] { "Detailed File Share", "{0CCE9244-69AE-11D9-BED3-505054503030}", new int[] { 5145 } },
            new object[] { "Directory Service Access", "{0CCE923B-69AE-11D9-BED3-505054503030}", new int[] { 4661, 4662 } },
        };

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool AuditQuerySystemPolicy([In] Guid[] subcategories, uint count, out IntPtr policy);

        [DllImport("advapi32.dll")]
        static extern void AuditFree(IntPtr buffer);

        [StructLayout(LayoutKind.Sequential)]
        struct NativeAuditPolicy
        {
            public Guid SubcategoryGuid;
            public uint PolicyFlags;
            public Guid ClassGuid;
        }

        /// <summary>Measures the Security log now (takes a few seconds).</summary>
        public static AuditSnapshot GetSnapshot()
        {
            var snapshot = new AuditSnapshot();
            // Right after start-up Windows writes its boot entries in a burst, which says nothing.
            DateTime? boot = ProblemReporter.GetLastBootTime();
            if (boot.HasValue && DateTime.UtcNow - boot.Value < TimeSpan.FromMinutes(10))
            {
                snapshot.ErrorMessage = "not measured in the first 10 minutes after Windows started";
                return snapshot;
            }
            // The processor use is taken before the log is read, since reading it keeps the
            // Event Log service busy too.
            snapshot.EventLogCpuPercent = MeasureEventLogCpu();
            try
            {
                var noise = new int[MeasureSeconds / SliceSeconds];
                int own = 0, read = 0;
                var perEvent = new Dictionary<int, int>();
                DateTime newest = DateTime.MinValue, oldest = DateTime.MinValue;
                var query = new EventLogQuery("Security", PathType.LogName, "*") { ReverseDirection = true };
                using (var reader = new EventLogReader(query))
                {
                    for (EventRecord record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
                    {
                        using (record)
                        {
                            if (record.TimeCreated == null) continue;
                            DateTime time = record.TimeCreated.Value.ToUniversalTime();
                            if (newest == DateTime.MinValue) newest = time;
                            double age = (newest - time).TotalSeconds;
                            if (age >= MeasureSeconds) break;
                            oldest = time;
                            if (OwnFirewallEvents.Contains(record.Id)) own++;
                            else
                            {
                                noise[Math.Min(noise.Length - 1, Math.Max(0, (int)(age / SliceSeconds)))]++;
                                int count;
                                perEvent.TryGetValue(record.Id, out count);
                                perEvent[record.Id] = count + 1;
                            }
                            if (++read >= MaxRecords) break;
                        }
                    }
                }
                snapshot.ReadSucceeded = true;
                if (newest == DateTime.MinValue) return snapshot;
                snapshot.LogDelaySeconds = (int)Math.Max(0d, (DateTime.UtcNow - newest).TotalSeconds);
                int total = noise.Sum();
                double seconds = MeasureSeconds;
                if (read >= MaxRecords)
                {
                    // Too many entries to read them all: the rate comes from the part read, and
                    // every slice gets that rate.
                    seconds = Math.Max(1d, (newest - oldest).TotalSeconds);
                    for (int i = 0; i < noise.Length; i++) snapshot.SliceRates[i] = total / seconds;
                }
                else
                {
                    for (int i = 0; i < noise.Length; i++) snapshot.SliceRates[i] = noise[i] / (double)SliceSeconds;
                }
                snapshot.WindowNoiseRate = total / seconds;
                snapshot.OwnFirewallRate = own / seconds;
                snapshot.TopEvents = perEvent.OrderByDescending(p => p.Value).Take(5).ToList();
            }
            catch (UnauthorizedAccessException)
            {
                snapshot.ErrorMessage = "the Security log can only be read as administrator";
            }
            catch (Exception error)
            {
                snapshot.ErrorMessage = "the Security log could not be read: " + error.Message;
            }
            return snapshot;
        }

        // The Event Log service's processor use over one second, in % of one core.
        static double? MeasureEventLogCpu()
        {
            try
            {
                int pid = 0;
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessId FROM Win32_Service WHERE Name='EventLog'"))
                    foreach (ManagementObject service in searcher.Get())
                        using (service) pid = Convert.ToInt32(service["ProcessId"], CultureInfo.InvariantCulture);
                if (pid <= 0) return null;
                using (Process process = Process.GetProcessById(pid))
                {
                    TimeSpan before = process.TotalProcessorTime;
                    Stopwatch watch = Stopwatch.StartNew();
                    System.Threading.Thread.Sleep(1000);
                    process.Refresh();
                    return (process.TotalProcessorTime - before).TotalMilliseconds * 100d / Math.Max(1d, watch.Elapsed.TotalMilliseconds);
                }
            }
            catch { return null; }
        }

        /// <summary>Reads the audit policy of the noisy subcategories and whether a domain Group Policy sets them.</summary>
        public static PolicyState ReadPolicyState()
        {
            var state = new PolicyState();
            try
            {
                foreach (object[] row in NoisySubcategories)
                {
                    IntPtr buffer;
                    if (!AuditQuerySystemPolicy(new Guid[] { new Guid((string)row[1]) }, 1, out buffer)) continue;
                    try { state.Flags[(string)row[0]] = ((NativeAuditPolicy)Marshal.PtrToStructure(buffer, typeof(NativeAuditPolicy))).PolicyFlags; }
                    finally { AuditFree(buffer); }
                }
            }
            catch { }
            state.Missing = FirewallLog.AuditMissing() ?? new List<string>();
            try
            {
                // The advanced audit policy of all Group Policies applied to this computer is
                // kept in security\audit\audit.csv; what the local policy sets is in its own
                // audit.csv. A subcategory only in the first comes from the domain.
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                HashSet<string> applied = ReadAuditCsv(Path.Combine(windows, @"security\audit\audit.csv"));
                HashSet<string> local = ReadAuditCsv(Path.Combine(windows, @"System32\GroupPolicy\Machine\Microsoft\Windows NT\Audit\audit.csv"));
                foreach (string name in applied)
                    if (!local.Contains(name)) state.SetByDomainPolicy.Add(name);
            }
            catch { }
            return state;
        }

        // The subcategory names an audit.csv sets (columns: machine, target, subcategory, GUID, inclusion, exclusion, value).
        static HashSet<string> ReadAuditCsv(string path)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return names;
            foreach (string line in File.ReadAllLines(path).Skip(1))
            {
                string[] fields = line.Split(',');
                if (fields.Length >= 3 && fields[2].Trim().Length > 0) names.Add(fields[2].Trim().Replace("Audit ", ""));
            }
            return names;
        }

        /// <summary>The diagnoses for a measured snapshot and the policy read with it.</summary>
        public static List<Finding> BuildFindings(AuditSnapshot snapshot, PolicyState policy, string machineName)
        {
            var findings = new List<Finding>();
            CultureInfo culture = CultureInfo.InvariantCulture;
            // Every slice must be high: a short burst is not a load. Over 20 entries/s is
            // MEDIUM; over 60/s, or the service at 40 % of a core or more, is HIGH.
            bool medium = snapshot.SliceRates.All(r => r > 20d);
            bool high = snapshot.SliceRates.All(r => r > 60d) || (medium && snapshot.EventLogCpuPercent.HasValue && snapshot.EventLogCpuPercent.Value >= 40d);
            if (medium)
            {
                // The subcategories behind the most frequent events that are switched on.
                var causes = new List<string>();
                foreach (KeyValuePair<int, int> top in snapshot.TopEvents)
                {
                    foreach (object[] row in NoisySubcategories)
                    {
                        string name = (string)row[0];
                        uint flags;
                        if (((int[])row[2]).Contains(top.Key) && policy.Flags.TryGetValue(name, out flags) && flags != 0 && !causes.Contains(name)) causes.Add(name);
                    }
                }
                string rate = snapshot.WindowNoiseRate.ToString("0.#", culture);
                string events = string.Join(", ", snapshot.TopEvents.Select(p => "event " + p.Key + " (" + p.Value + "x)").ToArray());
                var finding = new Finding { Title = NoiseTitle };
                finding.Details = (high ? "HIGH" : "MEDIUM") + ": the Security log gets " + rate + " entries per second in every 30 s of the last 2 minutes, not counting Quametix's own firewall entries"
                    + (snapshot.EventLogCpuPercent.HasValue ? "; the Windows Event Log service uses " + snapshot.EventLogCpuPercent.Value.ToString("0", culture) + " % of a processor core" : "")
                    + ". Most of them: " + events + "."
                    + (causes.Count > 0 ? " They come from the audit policy: " + string.Join(", ", causes.ToArray()) + " - Quametix does not need " + (causes.Count == 1 ? "it" : "them") + "." : " No audit subcategory Quametix knows of is behind them; the Event Viewer (Security log) shows which program writes them.")
                    + " This is not a security problem, but it keeps the processor busy and delays the log.";
                List<string> byDomain = causes.Where(c => policy.SetByDomainPolicy.Contains(c)).ToList();
                if (byDomain.Count > 0)
                {
                    finding.FixInstructions = "Nothing on this computer: a domain Group Policy sets " + string.Join(", ", byDomain.ToArray()) + " and Quametix never overrides it. Give the text for the administrator to whoever manages the domain.";
                    finding.AdministratorText = "On " + machineName + " the domain Group Policy audits " + string.Join(", ", byDomain.ToArray()) + ". This writes about " + rate + " entries per second to the Security log"
                        + (snapshot.EventLogCpuPercent.HasValue ? " and keeps the Windows Event Log service at " + snapshot.EventLogCpuPercent.Value.ToString("0", culture) + " % of a processor core" : "") + " (" + events + ")."
                        + "\nPlease set " + (byDomain.Count == 1 ? "this subcategory" : "these subcategories") + " to No Auditing (the Windows default) in the GPO: Computer Configuration > Policies > Windows Settings > Security Settings > Advanced Audit Policy Configuration. 'gpresult /h gp.html' on " + machineName + " shows which GPO sets it."
                        + "\nPlease keep Filtering Platform Connection, Filtering Platform Packet Drop and Logon failures audited - the firewall protection on this computer needs them.";
                }
                else if (causes.Count > 0)
                    finding.FixInstructions = "Fix selected switches off only what Quametix does not need: " + string.Join(", ", causes.ToArray()) + " -> No Auditing (the Windows default). Afterwards the log may be catching up for up to an hour.";
                else
                    finding.FixInstructions = "Look up the program behind " + events + " in the Event Viewer (Windows Logs > Security) and switch its auditing off there; Quametix changes nothing it does not know.";
                findings.Add(finding);
            }
            else if (snapshot.LogDelaySeconds >= 300)
            {
                findings.Add(new Finding
                {
                    Title = CatchingUpTitle,
                    Details = "The newest entry of the Security log is " + FormatDuration(snapshot.LogDelaySeconds) + " old while only " + snapshot.WindowNoiseRate.ToString("0.#", culture) + " entries per second arrive now: Windows is still writing a backlog, usually of an audit policy that was too busy before it was changed.",
                    FixInstructions = "Nothing - wait. The backlog can take up to an hour; until then Quametix sees failed logins and port scans that much later."
                });
            }
            List<string> enforced = policy.Missing.Where(m => policy.SetByDomainPolicy.Any(d => m.StartsWith(d, StringComparison.OrdinalIgnoreCase))).ToList();
            if (enforced.Count > 0)
            {
                findings.Add(new Finding
                {
                    Title = NeededOffTitle,
                    Details = "A domain Group Policy switches off auditing of " + string.Join(", ", enforced.ToArray()) + ". Without it Quametix does not see these connections or failed logins.",
                    FixInstructions = "Nothing on this computer: Quametix never overrides a domain policy. Give the text for the administrator to whoever manages the domain.",
                    AdministratorText = "On " + machineName + " the domain Group Policy switches off the audit subcategories " + string.Join(", ", enforced.ToArray()) + ". The firewall protection on this computer (Quametix) needs them."
                        + "\nPlease set them in the GPO (Computer Configuration > Policies > Windows Settings > Security Settings > Advanced Audit Policy Configuration): Filtering Platform Connection: Success and Failure; Filtering Platform Packet Drop: Failure; Logon and Kerberos Authentication Service: at least Failure. 'gpresult /h gp.html' on " + machineName + " shows which GPO sets them."
                });
            }
            return findings;
        }

        /// <summary>"45 s", "12 min", "2 h 05 min" (ApprovalStore.FormatDuration).</summary>
        public static string FormatDuration(int seconds)
        {
            return ApprovalStore.FormatDuration(TimeSpan.FromSeconds(seconds));
        }
    }
}
