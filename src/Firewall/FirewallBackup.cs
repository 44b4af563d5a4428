using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using WinFwView;

namespace Firewall{

// Keeps the default outbound action of each firewall profile as it was before Quametix changed
// anything. A restore puts it back and removes Quametix's own rules. Also exports dated backups
// of the whole firewall with netsh.
static class FirewallBackup{
    /// <summary>
    /// One snapshot per machine: SaveBeforeState writes it only when absent and RestoreBackup
    /// deletes it, so the first recorded state survives later saves.
    /// </summary>
    static readonly string SnapshotPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),@"Quametix\firewall-before.txt");
    static readonly string[] Profiles=new string[]{"domain","private","public"};
    public static readonly string BackupDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),@"Quametix\backup");

    // Writes one "profile|state" line per profile, unless a snapshot already exists. The state is
    // "unknown" when Quametix allow-out rules are already in the firewall.
    public static void SaveBeforeState(){
        try{
            // Never overwrite, because a second call after Quametix has changed the profiles would
            // record Quametix's own settings as the original ones.
            if(File.Exists(SnapshotPath))return;
            var rules=FirewallHelper.GetAllRules();
            if(rules==null)return;
            // Existing allow-out rules mean Quametix changed the profiles before a snapshot was
            // taken, so the true original cannot be read back and "unknown" is stored.
            bool hasAllowOutRules=rules.Any(rule=>rule.Name.StartsWith("Quametix Allow out ",StringComparison.OrdinalIgnoreCase));
            Directory.CreateDirectory(Path.GetDirectoryName(SnapshotPath));
            // A null result from GetDefaultOutboundAction is treated as 1 and recorded as "allow";
            // only 0 records "block".
            File.WriteAllLines(SnapshotPath,Profiles.Select(profile=>profile+"|"+(hasAllowOutRules?"unknown":((FirewallHelper.GetDefaultOutboundAction(profile)??1)==0?"block":"allow"))).ToArray());
        }catch{}
    }
    /// <summary>
    /// Names that count as the user's own rules, which a restore keeps: any "Quametix Block ..."
    /// rule, and "Quametix Allow &lt;x&gt; {8 hex digits} (in)". The "Allow out " prefix is excluded
    /// first because it is Quametix's own outbound rule. For example, "Quametix Allow app {0a1b2c3d}
    /// (in)" matches.
    /// </summary>
    public static bool IsManagedRule(string ruleName){
        string name=ruleName??"";
        if(name.StartsWith("Quametix Block ",StringComparison.OrdinalIgnoreCase))return true;
        if(name.StartsWith("Quametix Allow out ",StringComparison.OrdinalIgnoreCase))return false;
        return Regex.IsMatch(name,@"^Quametix Allow .+ \{[0-9a-f]{8}\} \(in\)$",RegexOptions.IgnoreCase);
    }
    // The number of ban rules ("Quametix Ban ...") currently in the firewall.
    public static int CountBanRules(){
        var rules=FirewallHelper.GetAllRules();
        return rules==null?0:rules.Count(rule=>rule.Name.StartsWith("Quametix Ban ",StringComparison.OrdinalIgnoreCase));
    }
    // Writes the current firewall state (netsh advfirewall export) to a dated file in the backup
    // folder and deletes older files so only the 10 newest remain. Returns the file path, or null on failure.
    public static string ExportFirewallBackup(string label,out string error){
        error=null;
        try{
            Directory.CreateDirectory(BackupDirectory);
            // Characters that are invalid in file names are dropped, not replaced; a null label
            // gives "firewall--<stamp>.wfw".
            string safeLabel=new string((label??"").Where(ch=>Array.IndexOf(Path.GetInvalidFileNameChars(),ch)<0).ToArray());
            string path=Path.Combine(BackupDirectory,"firewall-"+safeLabel+"-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss",System.Globalization.CultureInfo.InvariantCulture)+".wfw");
            ProcessStartInfo startInfo=new ProcessStartInfo("netsh","advfirewall export \""+path+"\"");
            startInfo.UseShellExecute=false;startInfo.CreateNoWindow=true;startInfo.RedirectStandardOutput=true;startInfo.RedirectStandardError=true;
            using(Process process=Process.Start(startInfo)){
                // Both pipes are drained before waiting so that netsh cannot block on a full
                // output buffer. The output itself is discarded.
                process.StandardOutput.ReadToEnd();process.StandardError.ReadToEnd();
                if(!process.WaitForExit(120000)){
                    try{process.Kill();}catch{}
                    error="netsh did not finish within 2 minutes";return null;
                }
                // A zero exit code alone is not trusted; the file must also exist and be
                // non-empty.
                if(process.ExitCode!=0||!File.Exists(path)||new FileInfo(path).Length==0){
                    error="netsh export failed (exit code "+process.ExitCode+")";return null;
                }
            }
            // Keep only the 10 newest snapshot files (by file creation time).
            foreach(FileInfo oldFile in new DirectoryInfo(BackupDirectory).GetFiles("firewall-*.wfw").OrderByDescending(file=>file.CreationTimeUtc).Skip(10)){
                try{oldFile.Delete();}catch{}
            }
            return path;
        }catch(Exception ex){error=ex.Message;return null;}
    }
    // Applies the restore: puts each profile's outbound block state back as recorded and removes
    // every "Quametix ..." rule except the AI relayer rule and the managed block/allow rules.
    // keepBans=true also keeps the ban rules ("Quametix Ban ..."). Returns a one-line summary.
    public static string RestoreBackup(bool keepBans){
        List<string> summary=new List<string>();Dictionary<string,string> states=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // Malformed lines are skipped. A missing or unreadable file leaves the dictionary empty,
        // so every profile is then restored to "allow".
        try{if(File.Exists(SnapshotPath))foreach(string line in File.ReadAllLines(SnapshotPath)){string[] parts=line.Split('|');if(parts.Length==2)states[parts[0]]=parts[1];}}catch{}
        // Recorded before the profile and rule changes below, presumably so they are seen as
        // Quametix's own changes.
        OwnChangeTracker.Record("*");
        foreach(string profile in Profiles){
            // "unknown" and missing entries both mean allow.
            bool block=states.TryGetValue(profile,out string state)&&state=="block";
            if(OutboundGuard.IsProfileBlockingOutbound(profile)!=block){
                OutboundGuard.SetProfileBlockOutbound(profile,block);
                summary.Add(profile+" outbound "+(block?"blocked":"allowed")+" again");
            }
        }
        var rules=FirewallHelper.GetAllRules()??new List<WinFwView.FwRule>();
        // Distinct is used because RemoveRulesNamed takes a name and several rules can share one.
        // The count reported is the number of names, not the number of rules.
        List<string> toRemove=rules.Select(rule=>rule.Name).Where(name=>name.StartsWith("Quametix",StringComparison.OrdinalIgnoreCase)&&!name.Equals("Quametix AI Relayer",StringComparison.OrdinalIgnoreCase)&&!(keepBans&&name.StartsWith("Quametix Ban ",StringComparison.OrdinalIgnoreCase))&&!IsManagedRule(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach(string name in toRemove)FirewallHelper.RemoveRulesNamed(name);
        if(toRemove.Count>0)summary.Add(toRemove.Count+" Quametix rules removed");
        // Counted from the list read before removal. Block rules are never in toRemove, so the
        // count stays correct.
        int blockCount=rules.Count(rule=>rule.Name.StartsWith("Quametix Block ",StringComparison.OrdinalIgnoreCase));
        if(blockCount>0)summary.Add(blockCount+" block rules you made were kept (names start with 'Quametix Block')");
        int allowCount=rules.Count(rule=>IsManagedRule(rule.Name)&&!rule.Name.StartsWith("Quametix Block ",StringComparison.OrdinalIgnoreCase));
        if(allowCount>0)summary.Add(allowCount+" 'Allow this program' rule"+(allowCount==1?" was":"s were")+" kept (names start with 'Quametix Allow' and end with '(in)')");
        if(keepBans)summary.Add("bans kept - they now stay until you delete them (rules 'Quametix Ban ...')");
        // The snapshot is deleted even when some steps failed, so the next SaveBeforeState records
        // a fresh state.
        try{File.Delete(SnapshotPath);}catch{}
        return summary.Count==0?"nothing to restore":string.Join("; ",summary.ToArray());
    }
}
}
