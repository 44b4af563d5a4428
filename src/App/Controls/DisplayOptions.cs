namespace App.Controls
{
    /// <summary>
    /// One traffic finding: its kind, the program it is about, the sentence shown to the person,
    /// and what to do with it.
    /// </summary>
    public class DisplayOptions
    {
        /// <summary>The kind: "flood", "wave", "port25", "scan", "fanout", "beacon", "sudden", "location", "reappear" (see Heuristics.KindLabel).</summary>
        public string Title = "";
        /// <summary>The program path, empty for machine-wide findings.</summary>
        public string Subtitle = "";
        /// <summary>What is actually happening, as one sentence.</summary>
        public string Description = "";
        /// <summary>The remote address or name the finding points at (or the program's folder for port 25).</summary>
        public string ShortName = "";
        /// <summary>The port the finding is about, 0 for none.</summary>
        public int Index;
        /// <summary>True: the program is quarantined; false: the finding is only alerted or logged.</summary>
        public bool IsEnabled;
        /// <summary>0 logged, 1 alert, 2 urgent alert.</summary>
        public int Level;
    }
}
