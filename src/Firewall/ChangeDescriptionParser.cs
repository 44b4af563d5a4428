/*
 * Turns a free-text firewall change description into a short summary, a rule name, a program name
 * and a flag for rule changes. The trusted-program suffix is stripped first. The program is then
 * taken from after the last " - by ", the rule from between ": '" and "' (", and a protocol from
 * after the next ", ". The summary comes from the first prefix or phrase that matches, tested in a
 * fixed order, and falls back to "Firewall changed".
 */
using System;

namespace Firewall
{
    internal static class ChangeDescriptionParser
    {
        // Suffix marking a change made by a trusted program.
        public const string TrustedProgramSuffix = " (trusted program)";

        public static void ParseChange(string description, out string summary, out string rule, out string program, out bool ruleChange)
        {
            // A null description becomes empty, matches no branch below and yields "Firewall
            // changed" with empty rule and program.
            string text = (description ?? "").Trim();
            rule = program = ""; ruleChange = false;
            // Removing the suffix first keeps it out of the program name and out of the words used
            // for the summary.
            if (text.EndsWith(TrustedProgramSuffix, StringComparison.OrdinalIgnoreCase)) text = text.Substring(0, text.Length - TrustedProgramSuffix.Length);

            // The last " - by " is used, so an earlier occurrence inside a rule name is not
            // mistaken for it; 6 below is that marker's length.
            int byIndex = text.LastIndexOf(" - by ", StringComparison.Ordinal);
            if (byIndex >= 0)
            {
                program = text.Substring(byIndex + 6);
                int dashIndex = program.IndexOf(" - ", StringComparison.Ordinal);
                // Anything after the program is cut at the next " - ", so "app.exe - details"
                // becomes "app.exe".
                if (dashIndex >= 0) program = program.Substring(0, dashIndex);
                program = program.Trim();
            }
            int quoteIndex = text.IndexOf(": '", StringComparison.Ordinal);
            string protocol = "";
            if (quoteIndex >= 0)
            {
                // The rule name is read only if a closing "' (" follows the opening quote;
                // otherwise rule stays empty.
                int closeIndex = text.IndexOf("' (", quoteIndex + 3, StringComparison.Ordinal);
                if (closeIndex > quoteIndex) rule = text.Substring(quoteIndex + 3, closeIndex - quoteIndex - 3);

                int commaIndex = closeIndex > quoteIndex ? text.IndexOf(", ", closeIndex, StringComparison.Ordinal) : -1;
                if (commaIndex > 0)
                {
                    // The protocol ends at the first comma, space or ')'; for "'Web' (Allow, TCP)"
                    // this gives "TCP". With no terminator the protocol is empty.
                    int endIndex = text.IndexOfAny(new[] { ',', ' ', ')' }, commaIndex + 2);
                    protocol = (endIndex > commaIndex ? text.Substring(commaIndex + 2, endIndex - commaIndex - 2) : "").Trim();
                }
                // "Any" and values longer than 8 characters are dropped, so the summary then
                // carries no protocol.
                if (protocol == "Any" || protocol.Length > 8) protocol = "";
            }
            string protocolPart = protocol.Length > 0 ? " " + protocol : "";
            // words[2] is the third space-separated word, e.g. "Web" in "Firewall rule Web ...".
            string[] words = text.Split(' ');
            if (text.StartsWith("Firewall rule ", StringComparison.Ordinal) && words.Length > 2)
            {
                ruleChange = true;
                // With protocol TCP this gives "Inbound TCP rule Web - internet" when the internet
                // phrase is present and "TCP rule Web" when it is not. Without a protocol the
                // result is "Rule Web".
                summary = text.IndexOf("opens this computer to the internet", StringComparison.Ordinal) >= 0
                    ? "Inbound" + protocolPart + " rule " + words[2] + " - internet"
                    : (protocolPart.Length > 0 ? protocolPart.Trim() + " rule " : "Rule ") + words[2];
            }
            else if (text.StartsWith("Outbound rule ", StringComparison.Ordinal) && words.Length > 2)
            {
                ruleChange = true;
                summary = "Outbound" + protocolPart + " rule " + words[2];
            }
            else if (text.IndexOf("firewall rules were changed at once", StringComparison.Ordinal) >= 0)
            {
                ruleChange = true;
                summary = "Many rules changed";
            }
            else if (text.StartsWith("Windows Firewall was switched OFF", StringComparison.Ordinal))
                summary = "Firewall switched off";
            else if (text.IndexOf("ALLOW all inbound", StringComparison.Ordinal) >= 0)
                summary = "All inbound allowed";
            else if (text.StartsWith("Outbound blocking was switched OFF", StringComparison.Ordinal))
                summary = "Outbound blocking off";
            else if (text.StartsWith("Quametix's ban rules", StringComparison.Ordinal))
            {
                summary = "Quametix bans deleted";
                // The rule name parsed above is replaced by the text after the first ": ", cut at
                // " - ".
                int colonIndex = text.IndexOf(": ", StringComparison.Ordinal);
                if (colonIndex > 0)
                {
                    rule = text.Substring(colonIndex + 2);
                    int dashIndex = rule.IndexOf(" - ", StringComparison.Ordinal);
                    if (dashIndex >= 0) rule = rule.Substring(0, dashIndex);
                }
            }
            else summary = "Firewall changed";
        }
    }
}
