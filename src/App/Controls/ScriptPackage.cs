using System;

namespace App.Controls
{
    /// <summary>
    /// The script an interpreter process runs (ScriptResolver.ParseCommandLine): its identity,
    /// how it is shown, and the file it can be trusted by.
    /// </summary>
    public class ScriptPackage
    {
        /// <summary>
        /// The identity: the lower-cased full path, "module:x", "class:x", "inline:image:fingerprint"
        /// or "interactive:image"; empty when the script is unknown.
        /// </summary>
        public string Source = "";
        /// <summary>How the script is shown, e.g. "app.py (C:\tools\app.py)" or "inline code: ...".</summary>
        public string Label = "";
        /// <summary>The script file's path in its original case, only for a file that exists at an absolute path.</summary>
        public string Signature = "";
        /// <summary>The SHA-256 of that file, empty without one.</summary>
        public string Hash = "";
        /// <summary>The command line, shortened.</summary>
        public string Note = "";

        /// <summary>Code given on the command line (-c, -e, -Command ...) rather than a file.</summary>
        public bool Inline
        {
            get { return Source.StartsWith("inline:", StringComparison.Ordinal); }
        }

        /// <summary>Only an existing script file with its hash can be trusted; modules, one-liners and relative paths cannot.</summary>
        public bool CanTrust
        {
            get { return Signature.Length > 0 && Hash.Length > 0; }
        }
    }
}
