/*
 * Collects a severity, title, prefix, body and list of messages, and Text joins the messages with
 * "; ".
 */
using System.Collections.Generic;

namespace App
{
    internal sealed class Findings
    {
        public int Severity;
        /// <summary>
        /// The thresholds overlap, so severity 75 sets both Warn and Note, while 40 sets only Note.
        /// </summary>
        public bool Warn => Severity >= 60;
        public bool Note => Severity >= 30;
        public string Text => string.Join("; ", Messages.ToArray());
        public string Title = "";
        public string Prefix = "";
        public string Body = "";
        public readonly List<string> Messages = new List<string>();
    }
}
