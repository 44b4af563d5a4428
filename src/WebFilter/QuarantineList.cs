/*
 * Keeps a tab-separated quarantine list of program paths in a text file and mirrors it into
 * outbound firewall block rules. Reads go through LoadEntries, which caches the parsed list keyed
 * by the file's write time and length. Every change goes through UpdateEntries, which rereads,
 * edits, trims and rewrites the file under both an in-process lock and a named system lock.
 * ReconcileEntries is run repeatedly: it enforces or removes each entry's rule, logs state changes
 * since its previous run, and re-creates entries for orphaned rules carrying the prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Controls;
using Firewall;

namespace WebFilter
{
 internal static class QuarantineList
 {
   public const string RuleNamePrefix = "Quametix Quarantine ";
   public static readonly string QuarantineFilePath = Path.Combine (SettingsStore.DataFolder, "quarantine.txt");
   const string LockName = @"Global\Quametix.Quarantine";
   static List<ProgramState> cachedEntries = new List<ProgramState> ();
   static string cachedStamp = "";
   static readonly object sync = new object ();
   static readonly Dictionary<string, string> lastStates = new Dictionary<string, string> (StringComparer.Ordinal);

   /// <summary>
   /// The rule name joins the prefix, the file name and a hash of the full path in braces, so two
   /// programs with the same file name in different folders get different rules. ReconcileEntries
   /// finds rules only by this exact name.
   /// </summary>
   public static string BuildRuleName (string path)
   {
    return "Quametix Quarantine " + TrafficMonitor.FileNameOnly (path) + " {" + WinFwView.OutboundGuard.PathHash (path) + "}";
   }

   /// <summary>
   /// Gives write ticks and length as "ticks/length", "-" when the file is missing, and "?" if
   /// reading its metadata throws. LoadEntries and UpdateEntries use this string as the cache key.
   /// </summary>
   public static string DescribeFileStamp ()
   {
    try
    {
     var info = new FileInfo (QuarantineFilePath);
     return info.Exists ? info.LastWriteTimeUtc.Ticks + "/" + info.Length : "-";
    }
    catch
    {
     return "?";
    }
   }

   /// <summary>
   /// The stamp is taken before reading, so a write that lands during the read changes the stamp
   /// and forces a fresh read on the next call. Callers get a new list and cannot reorder or resize
   /// the cache. If the file cannot be read, the last cached list is returned.
   /// </summary>
   public static List<ProgramState> LoadEntries ()
   {
    var stamp = DescribeFileStamp ();
    lock (sync)
     if (stamp == cachedStamp) return cachedEntries.ToList ();
    string[] lines;
    string error;
    if (!SettingsStore.TryReadLines (QuarantineFilePath, false, out lines, out error)) {lock (sync) return cachedEntries.ToList ();}
    var parsed = Parse (lines);
    lock (sync)
    {
     cachedEntries = parsed;
     cachedStamp = stamp;
    }
    return parsed.ToList ();
   }

   static List<ProgramState> Parse (string[] lines)
   {
    var result = new List<ProgramState> ();
    if (lines == null) return result;
    foreach (var line in lines)
    {
     var parts = line.Split ('\t');
     // Lines with fewer than nine fields are skipped. So is the header, whose first field is "#".
     if (parts.Length < 9 || parts [0] == "#") continue;
     long created, updated;
     // A failed parse leaves 0. The clamp to 0..MaxValue.Ticks keeps the DateTime constructor from
     // throwing on out-of-range numbers, so a bad field yields DateTime.MinValue.
     long.TryParse (parts [4], NumberStyles.Integer, CultureInfo.InvariantCulture, out created);
     long.TryParse (parts [7], NumberStyles.Integer, CultureInfo.InvariantCulture, out updated);
     var entry = new ProgramState {Name = parts [0], State = parts[1], Label = parts [2], Target = parts [3], CreatedUtc = new DateTime (Math.Max (0, Math.Min (created, DateTime.MaxValue.Ticks)), DateTimeKind.Utc), Detail = parts [5], Source = parts [6], UpdatedUtc = new DateTime (Math.Max (0, Math.Min (updated, DateTime.MaxValue.Ticks)), DateTimeKind.Utc), Owner = parts [8]};
     // The four script fields are read only from lines with all 13 columns. Shorter nine-column
     // lines leave them at their defaults.
     if (parts.Length >= 13) {entry.Script = parts [9]; entry.Version = parts [10]; entry.Hash = parts [11]; entry.Notes = parts [12];}
     result.Add (entry);
    }
    return result;
   }

   static string Clean (string value)
   {
    // Tabs and line breaks inside a value would split the column or the line, so each one becomes
    // a space. Null becomes an empty string.
    return (value ?? "").Replace ('\t', ' ').Replace ('\r', ' ').Replace ('\n', ' ');
   }

   internal static string FormatEntry (ProgramState entry)
   {
    // Always writes all 13 columns in the order Parse reads them. Ticks are written with the
    // invariant culture to match the invariant parse.
    return String.Join ("\t", new[] {Clean (entry.Name), Clean (entry.State), Clean (entry.Label), Clean (entry.Target), entry.CreatedUtc.Ticks.ToString (CultureInfo.InvariantCulture), Clean (entry.Detail), Clean (entry.Source), entry.UpdatedUtc.Ticks.ToString (CultureInfo.InvariantCulture), Clean (entry.Owner), Clean (entry.Script), Clean (entry.Version), Clean (entry.Hash), Clean (entry.Notes)});
   }

   internal static List<ProgramState> ParseLines (string[] lines)
   {
    return Parse (lines);
   }

   static bool UpdateEntries (Func<List<ProgramState>, bool> change, out string error)
   {
    error = null;
    // The in-process lock and the named system lock together make read, change and write atomic
    // across threads and Quametix processes; the file is reread under the lock so changes from
    // others are not overwritten.
    lock (sync)
    using (var fileLock = SettingsStore.AcquireLock (LockName, 10000))
    {
     // The lock is released by the using block even on the early returns below.
     if (!fileLock.Acquired) {error = "quarantine.txt is busy (another Quametix process holds its lock)"; return false;}
     string[] lines;
     if (!SettingsStore.TryReadLines (QuarantineFilePath, false, out lines, out error)) {error = "quarantine.txt could not be read (" + error + ") - nothing changed"; return false;}
     var entries = Parse (lines);
     // A change that returns false means there is nothing to save. That counts as success, and the
     // file is not rewritten.
     if (!change (entries)) return true;
     // Keeps only the 300 most recently updated inactive entries. With 305 inactive entries, the 5
     // oldest are dropped. Active entries are never trimmed.
     var stale = entries.Where (e => !e.Active).OrderByDescending (e => e.UpdatedUtc).Skip (300).ToList ();
     foreach (var old in stale) entries.Remove (old);
     if (!SettingsStore.TryWriteLines (QuarantineFilePath, new[] {"#\tQuametix quarantine: id state path sha256 utc rule reason changed-utc by script script-shown script-sha256 command-line"}.Concat (entries.Select (FormatEntry)), out error))
     {
      error = "quarantine.txt could not be written (" + error + ")";
      return false;
     }
     // The cache is refreshed from what was just written. The next LoadEntries then sees a
     // matching stamp and skips rereading.
     cachedEntries = entries;
     cachedStamp = DescribeFileStamp ();
     return true;
    }
   }

   public static bool ContainsActivePath (List<ProgramState> entries, string path)
   {
    return entries.Any (e => e.Active && string.Equals (e.Label, path, StringComparison.OrdinalIgnoreCase));
   }

   public static bool IsPathQuarantined (string path)
   {
    return !String.IsNullOrEmpty (path) && ContainsActivePath (LoadEntries (), path);
   }

   public static ProgramState FindActiveEntry (string path)
   {
    return LoadEntries ().FirstOrDefault (e => e.Active && string.Equals (e.Label, path, StringComparison.OrdinalIgnoreCase));
   }

   public static bool HasMatchingEntry (string path, string sha256, string rule, ScriptPackage script = null)
   {
    return ContainsMatchingEntry (LoadEntries (), path, sha256, rule, script);
   }

   internal static bool ContainsMatchingEntry (List<ProgramState> entries, string path, string sha256, string rule, ScriptPackage script)
   {
    var isInterpreter = ScriptResolver.IsInterpreterImage (path);
    // Only "released" entries for the same path and rule match. An empty stored hash matches any
    // sha256. A script entry also needs the same script source and, if stored, the same script
    // hash. An entry without a script never matches an interpreter image, so releasing an
    // interpreter does not release its scripts.
    return entries.Any (e => e.State == "released" && string.Equals (e.Label, path, StringComparison.OrdinalIgnoreCase) && e.Detail == rule && (e.Target.Length == 0 || e.Target == (sha256 ?? "")) && (e.HasScript ? script != null && script.Source == e.Script && (e.Hash.Length == 0 || e.Hash == script.Hash) : !isInterpreter));
   }

   public static List<ProgramState> GetScriptStoppedEntries ()
   {
    return LoadEntries ().Where (e => e.ScriptStopped).ToList ();
   }

   public static ProgramState AddEntry (string path, string sha256, string rule, string reason, out string error)
   {
    return AddEntryWithScript (path, sha256, rule, reason, null, out error);
   }

   public static ProgramState AddEntryWithScript (string path, string sha256, string rule, string reason, ScriptPackage script, out string error)
   {
    return AddEntryWithState (path, sha256, rule, reason, script, out error, "active");
   }

   public static ProgramState AddEntryWithState (string path, string sha256, string rule, string reason, ScriptPackage script, out string error, string state)
   {
    // The id is the UTC time to the second plus a hash of the path and current ticks, so two
    // entries added in the same second still get different ids.
    var entry = new ProgramState
    {
     Name = DateTime.UtcNow.ToString ("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + WinFwView.OutboundGuard.PathHash (path + DateTime.UtcNow.Ticks),
     State = state,
     Label = path,
     Target = sha256 ?? "",
     Detail = rule,
     Source = reason,
     CreatedUtc = DateTime.UtcNow,
     UpdatedUtc = DateTime.UtcNow,
     Owner = "Quametix"
    };
    if (script != null) {entry.Script = script.Source; entry.Version = script.Label; entry.Hash = script.Hash; entry.Notes = script.Note;}
    var added = false;
    var saved = UpdateEntries (list =>
    {
     // The duplicate check looks only at Active entries for the path (case-insensitive), whatever
     // state is being added. On a duplicate the change returns false, nothing is written, and the
     // caller gets null with "already quarantined".
     if (list.Any (e => e.Active && string.Equals (e.Label, path, StringComparison.OrdinalIgnoreCase))) return false;
     list.Add (entry);
     added = true;
     return true;
    }, out error);
    if (saved && !added) error = "already quarantined";
    return (saved && added) ? entry : null;
   }

   public static bool SetEntryState (string id, string state, string by, out string error)
   {
    // An unknown id, or a state equal to the current one, writes nothing and still returns true.
    // Otherwise the owner and update time are stamped.
    return UpdateEntries (list =>
    {
     var entry = list.FirstOrDefault (e => e.Name == id);
     if (entry == null || entry.State == state) return false;
     entry.State = state;
     entry.Owner = by ?? "";
     entry.UpdatedUtc = DateTime.UtcNow;
     return true;
    }, out error);
   }

   public static bool EnsureOutboundBlock (ProgramState entry)
   {
    var ruleName = BuildRuleName (entry.Label);
    var rule = FirewallHelper.FindRule (ruleName);
    // An existing rule is kept only if it passes every check here: enabled, block, outbound, its
    // program expanding to the entry's path, and its remote addresses passing the OutboundGuard
    // test. Any other rule with that name is deleted and rebuilt.
    if (rule != null && String.Equals (rule.Enabled, "Yes", StringComparison.OrdinalIgnoreCase) && rule.Action == "Block" && rule.Dir == "Out" && String.Equals (Environment.ExpandEnvironmentVariables (rule.Program ?? ""), entry.Label, StringComparison.OrdinalIgnoreCase) && !WinFwView.OutboundGuard.RemoteIsInternetOrAny (rule.RemoteIp))
     return true;
    if (rule != null) FirewallHelper.RemoveRulesNamed (ruleName);
    // Quotes are stripped from the name and path so they cannot close the quoted netsh arguments
    // early. The rule's own description says these remote ranges cover the internet while the LAN
    // stays allowed.
    return TrafficMonitor.RunNetsh ("advfirewall firewall add rule name=\"" + (ruleName ?? "").Replace ("\"", "") + "\" dir=out action=block program=\"" + (entry.Label ?? "").Replace ("\"", "") + "\" remoteip=1.0.0.0-9.255.255.255,11.0.0.0-126.255.255.255,128.0.0.0-169.253.255.255,169.255.0.0-172.15.255.255,172.32.0.0-192.167.255.255,192.169.0.0-223.255.255.255,2000::/3 enable=yes profile=any description=\"Quametix quarantine (" + TrafficMonitor.SanitizeLogText (Heuristics.KindLabel (entry.Detail)) + "): this program may not reach the internet, the LAN stays allowed. Release it in Quametix (Programs page or Security > Detection > Unusual traffic).\"");
   }

   public static void ReconcileEntries (Action<string> log)
   {
    var entries = LoadEntries ();
    var rules = FirewallHelper.GetRemoteAddressesByPrefix (RuleNamePrefix);
    foreach (var entry in entries)
    {
     string previous;
     var seen = lastStates.TryGetValue (entry.Name, out previous);
     var ruleName = BuildRuleName (entry.Label);
     if (entry.Active)
     {
      // An active entry whose file is gone and that has no rule is left alone. If either the file
      // or the rule exists, the rule is enforced.
      if (File.Exists (entry.Label) || rules.ContainsKey (ruleName)) EnsureOutboundBlock (entry);
     }
     else if (rules.ContainsKey (ruleName) && !entries.Any (other => other.Active && string.Equals (other.Label, entry.Label, StringComparison.OrdinalIgnoreCase)))
     {
      FirewallHelper.RemoveRulesNamed (ruleName);
      rules.Remove (ruleName);
     }
     // lastStates lives only in memory, so the first run after start records states without
     // logging them. After that, only real transitions are logged and stored in history.
     if (seen && previous != entry.State)
     {
      string change;
      switch (entry.State)
      {
       case "released": change = "released by " + entry.Owner + " - " + TrafficMonitor.FileNameOnly (entry.Label) + " may reach the internet again (its normal outbound decision applies)" + (entry.HasScript ? "; " + entry.Version + " is not quarantined again for this while unchanged" : ""); break;
       case "kept": change = "kept blocked by " + entry.Owner; break;
       case "script": change = "changed by " + entry.Owner + " to: stop only the script " + entry.Version + " - " + TrafficMonitor.FileNameOnly (entry.Label) + " may reach the internet again, every process running that script is ended"; break;
       default: change = entry.State; break;
      }
      log ("traffic: quarantine of " + entry.Label + " " + change);
      HistoryStore.Record ("quarantine", null, 0, entry.Label, entry.Detail, entry.Source, change, false, 1);
     }
     lastStates [entry.Name] = entry.State;
    }
    if (rules.Count == 0) return;
    List<WinFwView.FwRule> quarantineRules = null;
    foreach (var key in rules.Keys)
    {
     // Rules still belonging to some entry, active or not, are skipped. The full rule list is then
     // fetched only once, and only if an orphan remains.
     if (entries.Any (e => string.Equals (BuildRuleName (e.Label), key, StringComparison.OrdinalIgnoreCase))) continue;
     if (quarantineRules == null) quarantineRules = (FirewallHelper.GetAllRules () ?? new List<WinFwView.FwRule> ()).Where (r => (r.Name ?? "").StartsWith (RuleNamePrefix, StringComparison.OrdinalIgnoreCase)).ToList ();
     var found = quarantineRules.FirstOrDefault (r => string.Equals (r.Name, key, StringComparison.OrdinalIgnoreCase));
     var program = found == null ? "" : Environment.ExpandEnvironmentVariables (found.Program ?? "");
     // The program's own rule name must equal the key. This confirms the rule was made for that
     // path before an entry is re-created for it as "adopted".
     if (program.Length == 0 || program == "Any" || !string.Equals (BuildRuleName (program), key, StringComparison.OrdinalIgnoreCase)) continue;
     string error;
     var adopted = AddEntry (program, TrafficMonitor.GetFileHash (program) ?? "", "adopted", "the quarantine rule was found in the firewall (entry restored)", out error);
     if (adopted != null) log ("traffic: quarantine rule " + key + " adopted");
    }
   }
 }
}
