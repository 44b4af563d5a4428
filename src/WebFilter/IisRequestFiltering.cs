// web.cs - the web-level filters: request filtering (the built-in web server filter of IIS),
// the denied URL sequences, and the matching text for nginx / Apache / Caddy. The IIS lines are
// written with appcmd after a dated backup, so the previous configuration can still be restored
// with appcmd restore backup.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using App.Controls;

namespace WebFilter
{
    /// <summary>
    /// applies the filtering policy to IIS with appcmd, and renders the same policy as nginx,
    /// Apache or Caddy text
    /// </summary>
    internal static class IisRequestFiltering
    {
        private const string Filter = "/section:system.webServer/security/requestFiltering";
        private const string Commit = "apphost";

        /// <summary>the entries Quametix added last time, plus the administrator's general settings (prev=)</summary>
        private static readonly string LastApplied = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix\\webfilter-iis.txt");

        /// <summary>full path of appcmd</summary>
        public static string AppCmd
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32\\inetsrv\\appcmd.exe"); }
        }
        /// <summary>is IIS present here</summary>
        public static bool Present
        {
            get { return File.Exists(AppCmd); }
        }

        /// <summary>
        /// the appcmd lines that apply the policy. The entries left by an older run are removed
        /// first, then the current ones go back in. old is handed back - the entries added now,
        /// stored so the next run can take them out again
        /// </summary>
        internal static List<string> BuildCommands(
            FilterPolicy d, IEnumerable<string> stale, string putBack, out List<string> old)
        {
            List<string> o = new List<string>();
            List<string> added = new List<string>();
            // old is the same list as added, so every entry the add delegate records is handed
            // back to the caller
            old = added;
            // removals go first, so an entry that is still wanted is deleted and then added again
            // instead of failing as a duplicate
            foreach (string q in stale ?? new string[0])
                o.Add("set config " + Filter + " /-\"" + q + "\" /commit:" + Commit);

            // a policy that is off ends here: the stale entries are removed and only the
            // administrator's settings are restored
            if (d == null || !d.Enforcing)
            {
                // shield off - the general settings the administrator had go back
                if (!string.IsNullOrEmpty(putBack)) o.Add("set config " + Filter + " " + putBack + " /commit:" + Commit);
                return o;
            }

            // each entry is recorded in added as it goes out, so the next run can remove exactly
            // what was added
            Action<string> add = delegate(string line) {
                added.Add(line);
                o.Add("set config " + Filter + " /+\"" + line + "\" /commit:" + Commit);
            };

            // the general settings: double escaping, high-bit characters, (not) listed verbs and
            // extensions - and a URL length limit
            o.Add("set config " + Filter + " /allowDoubleEscaping:" + (d.doubleRule.Block ? "false" : "true")
                + " /allowHighBitCharacters:" + (d.highBitRule.Block ? "false" : "true")
                + " /verbs.allowUnlisted:" + (d.methodRule.Block && d.allowedMethods.Count > 0 ? "false" : "true")
                + " /fileExtensions.allowUnlisted:" + (d.extensionRule.Block && d.allowedExtensions.Count > 0 ? "false" : "true")
                + (d.urlLengthRule.Block ? " /requestLimits.maxUrl:" + d.maxUrlLength : "") + " /commit:" + Commit);
            // a name that fails proper is skipped, because it is put into the quoted appcmd
            // argument unchanged
            foreach (string verb in d.deniedMethods.Where(proper))
            {
                string v = verb;
                add("verbs.[verb='" + v + "',allowed='false']");
            }
            // allowed entries only count while verbs.allowUnlisted is false; with the switch off
            // they would allow nothing extra
            if (d.methodRule.Block)
                foreach (string verb in d.allowedMethods.Where(proper))
                {
                    string v = verb;
                    add("verbs.[verb='" + v + "',allowed='true']");
                }
            foreach (string ext in d.deniedExtensions.Where(proper))
            {
                string e = ext;
                add("fileExtensions.[fileExtension='." + e + "',allowed='false']");
            }
            if (d.extensionRule.Block)
                foreach (string ext in d.allowedExtensions.Where(proper))
                {
                    string e = ext;
                    add("fileExtensions.[fileExtension='." + e + "',allowed='true']");
                }
            // only sequences marked Block that pass properSequence go in, so a quote or bracket
            // never reaches the command line
            foreach (KeyValuePair<string, AccessFlags> seq in d.filters.Where(denied))
                add("denyUrlSequences.[sequence='" + seq.Key + "']");
            return o;
        }

        /// <summary>
        /// a method name / an extension as appcmd takes it literally: letters, digits, '-' and '_'
        /// only, at most 40 characters
        /// </summary>
        private static bool proper(string value)
        {
            // for example "PROPFIND" and "bat" pass; "a b", "" and a 41-character name do not
            return !string.IsNullOrEmpty(value) && value.Length <= 40 && value.All(delegate(char c) {
                return char.IsLetterOrDigit(c) || c == '-' || c == '_';
            });
        }
        /// <summary>a URL sequence as appcmd takes it literally - at most 100 characters</summary>
        private static bool properSequence(string value)
        {
            // '!' through '~' are the printable ASCII characters; the space and anything from 127
            // up fail
            return !string.IsNullOrEmpty(value) && value.Length <= 100 && value.All(delegate(char c) {
                // printable, and no quote or bracket that would break the appcmd line
                return c >= '!' && c < 127 && c != '\'' && c != '"' && c != '[' && c != ']';
            });
        }
        private static bool denied(KeyValuePair<string, AccessFlags> kv)
        {
            return kv.Value.Block && properSequence(kv.Key);
        }

        /// <summary>
        /// applies the policy to IIS: Quametix's entries from the last run are removed, the current
        /// ones go in, and a policy that is off puts the administrator's general settings back.
        /// Returns null, or a line saying what failed
        /// </summary>
        public static string ApplyPolicy(FilterPolicy d, Action<string> say)
        {
            if (!Present) return "IIS is not installed here";

            // what Quametix left behind the last time - it gets removed before new ones go in
            string[] lines = new string[0];
            string error;
            // a file that cannot be read leaves lines empty, so nothing is removed and no earlier
            // settings are known
            if (File.Exists(LastApplied)) SettingsStore.TryReadLines(LastApplied, false, out lines, out error);
            // every line without the prev= prefix is an entry added last time and is removed this
            // run
            List<string> stale = (lines ?? new string[0]).Where(delegate(string v) { return !v.StartsWith("prev="); }).ToList();
            // the general settings the administrator had before - kept as the argument string
            // appcmd takes, and put back when the policy is off
            string backing = (lines ?? new string[0]).Where(delegate(string v) { return v.StartsWith("prev="); })
                .Select(delegate(string v) { return v.Substring(5); }).FirstOrDefault();

            // the whole IIS configuration goes into a dated backup first
            string backup = "Quametix-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            if (RunAppCmd("add backup \"" + backup + "\"") != 0)
                return "the IIS configuration backup failed - nothing was changed";

            // the settings are captured only when none are stored yet, so a second enforcing run
            // never records Quametix's own values as the administrator's
            if (backing == null && d != null && d.Enforcing) backing = Snapshot();
            List<string> old;
            List<string> inIis = BuildCommands(d, stale, backing, out old);
            int failed = 0;
            foreach (string line in inIis)
            {
                int code = RunAppCmd(line);
                // only failed set lines count; a removal of an entry that is already gone, or an
                // added entry that already exists, is ignored
                if (code != 0 && !line.Contains("/-\"") && !line.Contains("/+\"")) failed++;
            }
            // Quametix's own entries, and the administrator's settings to put back later
            List<string> mine = new List<string>(old);
            // the prev= line is kept only while enforcing; once the policy is off and the settings
            // are back, it is dropped
            if (d != null && d.Enforcing && backing != null) mine.Add("prev=" + backing);
            // rewritten after every run, so the file holds only what this run added
            SettingsStore.TryWriteLines(LastApplied, mine, out error);

            // the audit line
            if (say != null) say("web filter: IIS Request Filtering " + (d != null && d.Enforcing ? "set (" + old.Count + " entries)" : "back to the IIS defaults") + ", backup " + backup + (failed > 0 ? ", " + failed + " setting(s) FAILED" : ""));
            // null means every general settings line was written; otherwise the message gives the
            // backup to restore
            return failed > 0
                ? failed + " IIS setting(s) could not be written - restore with: appcmd restore backup \"" + backup + "\""
                : null;
        }

        /// <summary>
        /// the general request-filtering settings IIS has right now - to hand back when the policy
        /// is switched off. Read with appcmd list; the defaults come back when they cannot be read
        /// </summary>
        private static string Snapshot()
        {
            try
            {
                string text;
                using (Process p = Process.Start(new ProcessStartInfo(AppCmd,
                    "list config " + Filter + " /config:* /xml")
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    // stdout is read to the end before waiting, so a full pipe cannot block appcmd
                    text = p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit(30000);
                }
                // the requestFiltering section - without resolving external entities
                var xml = new System.Xml.XmlDocument(); xml.XmlResolver = null; xml.LoadXml(text);
                System.Xml.XmlNode node = xml.SelectSingleNode("//requestFiltering");
                // no section found: the IIS defaults come back, without a maxUrl part
                if (node == null) return "/allowDoubleEscaping:false /allowHighBitCharacters:true /verbs.allowUnlisted:true /fileExtensions.allowUnlisted:true";
                Func<string, string, string, string> attribute = delegate(string path, string name, string fallback) {
                    System.Xml.XmlNode child = path == null ? node : node.SelectSingleNode(path);
                    System.Xml.XmlAttribute a = child == null || child.Attributes == null ? null : child.Attributes[name];
                    return a == null ? fallback : a.Value;
                };
                // each attribute falls back to its IIS default when missing, for example maxUrl
                // 4096
                return "/allowDoubleEscaping:" + attribute(null, "allowDoubleEscaping", "false")
                    + " /allowHighBitCharacters:" + attribute(null, "allowHighBitCharacters", "true")
                    + " /verbs.allowUnlisted:" + attribute("verbs", "allowUnlisted", "true")
                    + " /fileExtensions.allowUnlisted:" + attribute("fileExtensions", "allowUnlisted", "true")
                    + " /requestLimits.maxUrl:" + attribute("requestLimits", "maxUrl", "4096");
            }
            catch
            {
                // any failure, such as output that is not XML, gives back the IIS defaults
                return "/allowDoubleEscaping:false /allowHighBitCharacters:true /verbs.allowUnlisted:true /fileExtensions.allowUnlisted:true /requestLimits.maxUrl:4096";
            }
        }

        /// <summary>one appcmd call, its output swallowed and a stuck one killed after a minute - the exit code</summary>
        private static int RunAppCmd(string args)
        {
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo(AppCmd, args)
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    // both streams are drained so appcmd cannot stall on a full pipe before it
                    // exits
                    p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    // -1 means the call timed out, was killed or could not start, so it counts as
                    // a failure
                    if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { }; return -1; }
                    return p.ExitCode;
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// the text for the same policy on another web server - nginx, Apache or Caddy; empty for
        /// any other server
        /// </summary>
        public static string RenderWebServerRules(string server, FilterPolicy d)
        {
            // only names that pass proper are joined into a regex alternation, so none can carry
            // regex or config syntax
            string methods = string.Join("|", d.deniedMethods.Where(proper).ToArray());
            string ext = string.Join("|", d.deniedExtensions.Where(proper).ToArray());
            switch ((server ?? "").ToLowerInvariant())
            {
                case "nginx": return "# Quametix web filtering - inside server { ... }\n"
                    + (methods.Length > 0 ? "if ($request_method ~ ^(" + methods + ")$) { return 405; }\n" : "")
                    + (ext.Length > 0 ? "location ~* \\.(" + ext + ")$ { return 404; }\n" : "")
                    + "large_client_header_buffers 4 " + Math.Max(1, d.maxUrlLength / 1024) + "k;\n";
                case "apache": return "# Quametix web filtering - in the VirtualHost or .htaccess (mod_rewrite)\n" + "RewriteEngine On\n"
                    + (methods.Length > 0 ? "RewriteCond %{REQUEST_METHOD} ^(" + methods + ")$\nRewriteRule .* - [R=405,L]\n" : "")
                    + (ext.Length > 0 ? "<FilesMatch \"\\.(" + ext + ")$\">\n  Require all denied\n</FilesMatch>\n" : "")
                    + "LimitRequestLine " + d.maxUrlLength + "\n";
                case "caddy": return "# Quametix web filtering - inside the site block\n"
                    + (methods.Length > 0 ? "@denied_methods method " + string.Join(" ", d.deniedMethods.Where(proper).ToArray()) + "\nrespond @denied_methods 405\n" : "")
                    + (ext.Length > 0 ? "@denied_ext path_regexp \\.(" + ext + ")$\nrespond @denied_ext 404\n" : "");
            }
            // any other server name, including null, gives empty text
            return "";
        }

        /// <summary>the engine checks, without touching IIS</summary>
        internal static void SelfCheck(List<string> failures)
        {
            // 'enforce' lines remove the previous ones first
            FilterPolicy s = new FilterPolicy { mode = "enforce" };
            List<string> backup; List<string> commands;
            // one stale entry is passed, so the first command must be its removal
            commands = BuildCommands(s, new[] { "verbs.[verb='OLD',allowed='false']" }, null, out backup);
            if (!commands[0].Contains("/-\"verbs.[verb='OLD'")) failures.Add("web filter IIS: the entries added before are not removed first");
            if (!commands.Any(delegate(string v) { return v.Contains("/allowDoubleEscaping:false") && v.Contains("/allowHighBitCharacters:true") && v.Contains("/verbs.allowUnlisted:true"); })) failures.Add("web filter IIS: the general settings line is wrong");
            // the default denied method / extension / sequence are listed, POST only while the
            // allowed-list switch is on
            if (!backup.Contains("verbs.[verb='PROPFIND',allowed='false']") || !backup.Contains("fileExtensions.[fileExtension='.bat',allowed='false']")
                || !backup.Contains("denyUrlSequences.[sequence='../']"))
                failures.Add("web filter IIS: a denied method / extension / sequence is missing");
            if (backup.Any(delegate(string v) { return v.Contains("verb='POST'"); })) failures.Add("web filter IIS: POST must not be listed while the allowed-list switch is off");
            // sequences go into appcmd as they are - an odd character would break the line
            s.filters.Add(new KeyValuePair<string, AccessFlags>("a'b", AccessFlags.Parse("111")));
            // the quote makes properSequence reject the sequence, so it must not appear in the
            // added entries
            BuildCommands(s, null, null, out backup);
            if (backup.Any(delegate(string v) { return v.Contains("a'b"); })) failures.Add("web filter IIS: a filter with a quote must never reach appcmd");
            // 'learn' takes the added ones back out and puts back the administrator's own values
            s.mode = "learn";
            commands = BuildCommands(s, new[] { "verbs.[verb='PROPFIND',allowed='false']" }, "/allowDoubleEscaping:true /allowHighBitCharacters:false", out backup);
            if (backup.Count != 0 || !commands.Any(delegate(string v) { return v.Contains("/-\"verbs.[verb='PROPFIND'"); }) || !commands.Any(delegate(string v) { return v.Contains("/allowDoubleEscaping:true /allowHighBitCharacters:false"); })) failures.Add("web filter IIS: learn mode must remove Quametix's entries and put the administrator's own values back");
            // nothing done, nothing written back
            if (BuildCommands(s, null, null, out backup).Count != 0) failures.Add("web filter IIS: never changed = nothing to put back");
            // the nginx / Apache text
            if (!RenderWebServerRules("nginx", s).Contains("PROPFIND") || !RenderWebServerRules("apache", s).Contains("Require all denied")) failures.Add("web filter: the nginx / Apache text");
        }
    }
}
