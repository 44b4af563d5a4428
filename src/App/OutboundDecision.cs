/*
 * Carries one outbound decision from the unelevated window to an elevated copy of the program.
 * RequestElevated packs the decision with Encode, starts the executable through the "runas" verb
 * with DecideCommand and the encoded text, and waits for its exit code. In the elevated copy
 * RunFromArgs checks for administrator rights, rebuilds and validates the decision with Decode,
 * applies it through an OutboundGuard with Apply and turns the outcome into an exit code.
 * DescribeOutcome then turns that code into the log line shown on the unelevated side.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Firewall;
using WinFwView;

namespace App
{
    /// <summary>An outbound decision handed from the unelevated window to an
    /// elevated copy of the program, which validates and applies it.</summary>
    internal static class OutboundDecision
    {
        /// <summary>
        /// RequestElevated passes this as the first argument and the encoded decision as the
        /// second, which RunFromArgs reads from args[1]; Base64 text holds no spaces, so it stays
        /// one argument.
        /// </summary>
        public const string DecideCommand = "/outbound-decide";
        /// <summary>
        /// This is the negated native error 1223 that RequestElevated catches when the prompt is
        /// declined, kept negative so it cannot collide with the exit codes 0, 2, 3 and 5.
        /// </summary>
        public const int CancelledCode = -1223;

        /// <summary>
        /// Apply returns this for every refusal except a failed "name", and DescribeOutcome repeats
        /// it for code 3.
        /// </summary>
        private const string LsassRefusal = "lsass holds the sign-in credentials - Quametix never lets it reach the internet.";

        /// <summary>
        /// Decode rejects any choice outside this set, and each entry has its own case in Apply.
        /// </summary>
        private static readonly HashSet<string> Choices = new HashSet<string> { "allver", "all", "lan", "ip", "name", "certs", "block" };
        /// <summary>
        /// These are the only duration values Decode accepts before Apply hands them to
        /// guard.SetUntil.
        /// </summary>
        private static readonly HashSet<string> Durations = new HashSet<string> { "always", "1h", "8h", "restart" };

        public sealed class DecisionData
        {
            public int Port;
            public string Choice = "";
            public string Program = "";
            public string Address = "";
            public string Name = "";
            public string Protocol = "";
            public string Duration = "always";
        }

        public static bool IsKnownChoice(string choice) { return choice != null && Choices.Contains(choice); }

        /// <summary>
        /// The fields are joined in a fixed order after the version marker "1", with the port
        /// written in invariant digits. For example, Choice "all", Program C:\x.exe and port 0 give
        /// "1|all|C:\x.exe||||0|always" before Base64. A '|' inside any field adds parts, so Decode
        /// rejects the result.
        /// </summary>
        public static string Encode(DecisionData d)
        {
            string text = string.Join("|", new[]
            {
                "1", d.Choice ?? "", d.Program ?? "", d.Address ?? "", d.Name ?? "", d.Protocol ?? "",
                d.Port.ToString(CultureInfo.InvariantCulture), d.Duration ?? "always"
            });
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>Decode and validate a decision; null with the reason when
        /// anything in it is out of place.</summary>
        public static DecisionData Decode(string encoded, out string error)
        {
            error = null;
            string text;
            // A null input becomes "", which decodes to empty text with one part and is then
            // rejected by the count check below.
            try { text = Encoding.UTF8.GetString(Convert.FromBase64String(encoded ?? "")); }
            catch { error = "not a decision"; return null; }
            string[] parts = text.Split('|');
            // Exactly eight fields are required, and the first must be the version marker "1".
            if (parts.Length != 8 || parts[0] != "1") { error = "not a decision"; return null; }
            var d = new DecisionData { Choice = parts[1], Program = parts[2], Address = parts[3], Name = parts[4], Protocol = parts[5], Duration = parts[7] };
            if (!IsKnownChoice(d.Choice)) { error = "unknown choice: " + d.Choice; return null; }
            string p = d.Program;
            // The program is either the literal "System" or an absolute drive path: a letter, a
            // colon and a backslash, longer than three characters and shorter than 1024, with no
            // invalid path characters, quotes or wildcards. "C:\" alone has length 3 and fails.
            if (p != "System" && (p.Length <= 3 || p.Length >= 1024 || !char.IsLetter(p[0]) || p[1] != ':' || p[2] != '\\'
                || p.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || p.IndexOf('"') >= 0 || p.IndexOf('*') >= 0 || p.IndexOf('?') >= 0))
            { error = "not a program path: " + p; return null; }
            IPAddress address;
            // The address is optional for most choices, but any value given must parse as an IP
            // address.
            if (d.Address.Length > 0 && !IPAddress.TryParse(d.Address, out address)) { error = "not an address: " + d.Address; return null; }
            if (d.Choice == "ip" && d.Address.Length == 0) { error = "no address"; return null; }
            // The protocol is either empty or exactly "TCP" or "UDP", matched case-sensitively.
            if (d.Protocol.Length > 0 && d.Protocol != "TCP" && d.Protocol != "UDP") { error = "protocol: " + d.Protocol; return null; }
            int port;
            // NumberStyles.None allows digits only, with no sign or whitespace. Port 0 passes here
            // but is refused for "name" below.
            if (!int.TryParse(parts[6], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 0 || port > 65535) { error = "port: " + parts[6]; return null; }
            d.Port = port;
            // A "name" decision needs a host that NormalizeHostName accepts, a protocol and a
            // nonzero port. The normalised host then replaces the name as given.
            if (d.Choice == "name")
            {
                string reason;
                string host = DnsRuleEngine.NormalizeHostName(d.Name, out reason);
                if (host == null || d.Protocol.Length == 0 || port == 0) { error = "not a name: " + d.Name; return null; }
                d.Name = host;
            }
            if (!Durations.Contains(d.Duration)) { error = "duration: " + d.Duration; return null; }
            return d;
        }

        /// <summary>Apply a decision through the guard; refused is set when the
        /// guard would not do it. Returns a log line, or null.</summary>
        public static string Apply(OutboundGuard guard, DecisionData d, out bool refused, out string detail)
        {
            // Each choice maps to one guard call. A false result from that call is reported as
            // refused, with the refusal text as the log line. Only allver, all, ip, certs and name
            // can be refused.
            refused = false;
            detail = null;
            string fileName = Path.GetFileName(d.Program);
            switch (d.Choice)
            {
                case "allver":
                    string note;
                    if (!guard.TrustName(d.Program, out note)) { refused = true; return LsassRefusal; }
                    // A note from TrustName becomes the log line; without one the method returns
                    // null.
                    return note != null ? "outbound: " + fileName + " - " + note : null;
                case "all":
                    if (!guard.Allow(d.Program)) { refused = true; return LsassRefusal; }
                    guard.SetUntil(d.Program, d.Duration);
                    return null;
                case "lan":
                    guard.AllowLan(d.Program);
                    guard.SetUntil(d.Program, d.Duration);
                    return null;
                case "ip":
                    if (!guard.AllowIp(d.Program, d.Address)) { refused = true; return LsassRefusal; }
                    guard.SetUntil(d.Program, d.Duration);
                    return null;
                case "name":
                    // AllowName returns a failure text, or null when the rule was added.
                    string failure = guard.AllowName(d.Program, d.Name, d.Protocol, d.Port);
                    if (failure != null) { refused = true; detail = failure; return "outbound: not allowed - " + failure; }
                    guard.SetUntil(d.Program, d.Duration);
                    return "outbound: " + fileName + " may reach " + d.Name + " (" + d.Protocol + " " + d.Port + ")";
                case "certs":
                    // Only a decision for port 443 passes true here.
                    if (!guard.AllowCerts(d.Program, d.Port == 443)) { refused = true; return LsassRefusal; }
                    guard.SetUntil(d.Program, d.Duration);
                    return null;
                case "block":
                    // Block sets no duration, unlike the allowing choices.
                    guard.Block(d.Program);
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>Entry point of the elevated copy: 0 done, 2 failed,
        /// 3 refused, 5 not elevated.</summary>
        public static int RunFromArgs(string[] args)
        {
            // Rights are checked before anything is decoded, so an unelevated start returns 5
            // without logging.
            if (!MainForm.IsAdministrator()) return 5;
            string error;
            DecisionData d = Decode(args.Length > 1 ? args[1] : null, out error);
            if (d == null)
            {
                // A failure to write the log is swallowed so the exit code 2 still comes back.
                try { QuametixService.Log("outbound-decide refused: " + error); }
                catch { }
                return 2;
            }
            bool refused;
            try
            {
                string detail;
                // Only the refused flag shapes the exit code; the log line and detail are dropped.
                // Any exception becomes exit code 2.
                Apply(new OutboundGuard(), d, out refused, out detail);
            }
            catch { return 2; }
            return refused ? 3 : 0;
        }

        /// <summary>Start an elevated copy with the decision and wait for its
        /// exit code; CancelledCode when the approval prompt was declined.</summary>
        public static int RequestElevated(DecisionData d)
        {
            try
            {
                // The "runas" verb works only with UseShellExecute, and it raises the
                // administrator approval prompt.
                var psi = new ProcessStartInfo(Application.ExecutablePath, DecideCommand + " " + Encode(d)) { UseShellExecute = true, Verb = "runas" };
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return 2;
                    // The wait lasts five minutes; running out of time counts as failure code 2.
                    if (!p.WaitForExit(300000)) return 2;
                    return p.ExitCode;
                }
            }
            catch (Win32Exception ex) { return ex.NativeErrorCode == 1223 ? CancelledCode : 2; }
            catch { return 2; }
        }

        /// <summary>
        /// Code 3 names the missing address for "name" and the refusal text for every other choice.
        /// Codes 2, 5 and any others fall through to the generic failure line.
        /// </summary>
        public static string DescribeOutcome(string choice, string fileName, int code)
        {
            if (code == 0)
                return "outbound: " + fileName + " - " + (choice == "block" ? "blocked" : "allowed") + " with administrator approval";
            if (code == CancelledCode)
                return "outbound: " + fileName + " stays blocked - the administrator approval was cancelled; Quametix asks again at its next connection";
            if (code == 3)
                return "outbound: " + fileName + " - not done, Quametix refused it (" + (choice == "name" ? "no address found for the name" : LsassRefusal) + ")";
            return "outbound: " + fileName + " stays blocked - the decision could not be applied (code " + code + "); Quametix asks again at its next connection";
        }
    }
}
