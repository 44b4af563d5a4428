using System;

namespace WebFilter
{
    /// <summary>
    /// One blocked program entry and its state.
    /// </summary>
    internal sealed class ProgramState
    {
        public DateTime CreatedUtc;

        public DateTime UpdatedUtc;

        /// <summary>True while the entry is active or kept.</summary>
        public bool Active
        {
            // Both "active" and "kept" count as active; any other State, including an empty one,
            // does not.
            get { return State == "active" || State == "kept"; }
        }

        /// <summary>True when the entry was stopped by a script and a script is recorded.</summary>
        public bool ScriptStopped
        {
            // The script check requires Script to be non-null, which holds as long as it keeps its
            // "" default.
            get { return State == "script" && Script.Length > 0; }
        }

        /// <summary>True when a script is recorded.</summary>
        public bool HasScript
        {
            get { return Script.Length > 0; }
        }

        public string Name = "";

        /// <summary>
        /// New entries start as "active" unless State is set otherwise.
        /// </summary>
        public string State = "active";

        public string Label = "";

        public string Target = "";

        public string Detail = "";

        public string Source = "";

        public string Owner = "";

        public string Script = "";

        public string Version = "";

        public string Hash = "";

        public string Notes = "";
    }
}
