// Web.cs - what is known about a web server on this machine.
using System.Collections.Generic;

namespace WinFwView
{
    /// <summary>
    /// what was found about one web server on this machine; the strings are empty when unknown
    /// </summary>
    public sealed class WebServerInfo
    {
        public string Kind = "";
        public string Version = "";
        public string Exe = "";
        public string Service = "";
        public string Config = "";
        public bool Running;
        public List<string> Logs = new List<string>();
        public string Hint = "";
        /// <summary>
        /// the kind, and after a space the version when there is one, for example "nginx 1.2"
        /// </summary>
        public string Title { get { return Kind + (Version.Length > 0 ? " " + Version : ""); } }
    }
}
