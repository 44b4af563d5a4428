/*
 * Reads the firewall policy into FwRule objects, one per rule. List uses
 * FirewallHelper.GetAllRules and, only when that returns null, parses the verbose text output of
 * netsh instead. AppliesTo lets callers test a rule against a network interface type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace WinFwView
{
	// One firewall rule, read from the firewall policy (see FirewallRules).
	public class FwRule
	{
		public int Num;		// 1-based order number (netsh lists rules in policy order)
		public string Name;
		public string Enabled, Dir, Action;
		public string Protocol;
		public string LocalPort, RemotePort;
		public string LocalIp, RemoteIp;
		public string Profiles;
		public string Program;
		public string InterfaceTypes;
		public string User;
		public string Package;
		public string Grouping;
		// Applies to the network type: "wired", "wireless", "remote access" or ""
		// (unknown). Empty InterfaceTypes means Any.
		public bool AppliesTo(string ifType)
		{
			if (string.IsNullOrEmpty(ifType))
				return true;
			// Empty InterfaceTypes is treated as "Any".
			string t = string.IsNullOrEmpty(InterfaceTypes) ? "Any" : InterfaceTypes;
			if (t.IndexOf("Any", StringComparison.OrdinalIgnoreCase) >= 0)
				return true;
			// Substring match: InterfaceTypes "Wireless" gives true for "wireless" and false for
			// "wired".
			return t.IndexOf(ifType, StringComparison.OrdinalIgnoreCase) >= 0;
		}
	}

	// The complete firewall policy, every rule, enabled or not.
	public static class FirewallRules
	{
		public static List<FwRule> List()
		{
			List<FwRule> r = global::Firewall.FirewallHelper.GetAllRules();
			return r != null ? r : ListViaNetshText();
		}

		// Fallback: parse the human "verbose" text of netsh (runs in the installed
		// language). Used only where the rule API cannot be reached.
		public static List<FwRule> ListViaNetshText()
		{
			List<FwRule> rules = new List<FwRule>();
			string text;
			try
			{
				ProcessStartInfo psi = new ProcessStartInfo("netsh", "advfirewall firewall show rule name=all verbose");
				psi.UseShellExecute = false;
				psi.CreateNoWindow = true;
				psi.RedirectStandardOutput = true;
				// Output is read to the end before WaitForExit, so netsh cannot block on a full
				// output pipe.
				using (Process p = Process.Start(psi))
				{
					text = p.StandardOutput.ReadToEnd();
					p.WaitForExit();
				}
			}
			catch { return rules; }

			FwRule cur = null;
			int n = 0;
			foreach (string raw0 in text.Split('\n'))
			{
				string raw = raw0.TrimEnd('\r');
				// Each "Rule Name:" line starts a new rule and closes the one before it; Num
				// counts these headers from 1.
				if (raw.StartsWith("Rule Name:", StringComparison.OrdinalIgnoreCase))
				{
					if (cur != null) rules.Add(cur);
					cur = new FwRule();
					cur.Num = ++n;
					cur.Name = After(raw);
					continue;
				}
				// Lines before the first header are ignored.
				if (cur == null)
					continue;
				// Labels not listed here leave their field null; User, Package and Grouping are
				// never set by this parser.
				if (raw.StartsWith("Enabled:", StringComparison.OrdinalIgnoreCase)) cur.Enabled = After(raw);
				else if (raw.StartsWith("Direction:", StringComparison.OrdinalIgnoreCase)) cur.Dir = After(raw);
				else if (raw.StartsWith("Action:", StringComparison.OrdinalIgnoreCase)) cur.Action = After(raw);
				else if (raw.StartsWith("Protocol:", StringComparison.OrdinalIgnoreCase)) cur.Protocol = After(raw);
				else if (raw.StartsWith("LocalPort:", StringComparison.OrdinalIgnoreCase)) cur.LocalPort = After(raw);
				else if (raw.StartsWith("RemotePort:", StringComparison.OrdinalIgnoreCase)) cur.RemotePort = After(raw);
				else if (raw.StartsWith("LocalIP:", StringComparison.OrdinalIgnoreCase)) cur.LocalIp = After(raw);
				else if (raw.StartsWith("RemoteIP:", StringComparison.OrdinalIgnoreCase)) cur.RemoteIp = After(raw);
				else if (raw.StartsWith("Profiles:", StringComparison.OrdinalIgnoreCase)) cur.Profiles = After(raw);
				else if (raw.StartsWith("Program:", StringComparison.OrdinalIgnoreCase)) cur.Program = After(raw);
				else if (raw.StartsWith("InterfaceTypes:", StringComparison.OrdinalIgnoreCase)) cur.InterfaceTypes = After(raw);
			}
			// The last rule has no following header, so it is added here.
			if (cur != null) rules.Add(cur);
			return rules;
		}

		static string After(string line)
		{
			// Splits at the first colon, so "Program: C:\a.exe" yields "C:\a.exe" with the drive
			// colon kept.
			int i = line.IndexOf(':');
			return i >= 0 ? line.Substring(i + 1).Trim() : line.Trim();
		}
	}
}
