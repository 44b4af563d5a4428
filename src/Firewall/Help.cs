/*
 * Maps window titles to anchors in a help.html beside the executable and opens that page in the
 * default browser. An F1 message filter finds the form that owns the key press, takes the main
 * form's anchor from a callback or looks up any other form's title by prefix, and opens help
 * there. A self-test checks the help.html built into the executable for every anchor, plus the
 * title lookup and address descriptions. A form subclass can be shown without taking focus.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Firewall {
	internal static class HelpNavigator {
		static HelpNavigator() {
			// Order matters because the first matching prefix wins. "Outbound - allowed" must stay
			// above "Outbound", or "Outbound - allowed programs" would resolve to #outbound. The
			// self-test checks this case.
			var menus = new string[][] {
				new[] { "Automatic protection", "traffic" },
				new[] { "Unusual traffic", "traffic" },
				new[] { "Program quarantined", "traffic" },
				new[] { "Outbound lockdown", "traffic" },
				new[] { "Trusted programs", "traffic" },
				new[] { "Outbound - allowed", "allowed" },
				new[] { "Outbound", "outbound" },
				new[] { "Change outbound", "outbound" },
				new[] { "DNS names", "outbound-names" },
				new[] { "Device approval", "watched" },
				new[] { "Watched port", "watched" },
				new[] { "Quametix - Security scan", "scan" },
				new[] { "Security scan", "scan" },
				new[] { "Ignored findings", "scan" },
				new[] { "Clean up", "rules" },
				new[] { "Report attackers", "abuseipdb" },
				new[] { "Quametix network list", "network-list" },
				new[] { "Edit banned address", "bans" },
				new[] { "Whitelist", "bans" },
				new[] { "Failed-login protection", "logins" },
				new[] { "Port Scan Detection", "scans" },
				new[] { "Web & flood protection", "web" },
				new[] { "Cloudflare protection", "web" },
				new[] { "Under Attack mode", "underattack" },
				new[] { "Incident forwarding", "incidents" },
				new[] { "History on this PC", "reports" },
				new[] { "INC-", "incidents" },
				new[] { "Alerts", "alerts" },
				new[] { "Notifications", "notify" },
				new[] { "Block tracking", "privacymenu" },
				new[] { "Private DNS", "privacymenu" },
				new[] { "Protect public Wi-Fi", "privacymenu" },
				new[] { "What Quametix sent", "privacy" },
				new[] { "What will be sent", "feedback" },
				new[] { "Problem reports", "feedback" },
				new[] { "AI access", "mcp" },
				new[] { "AI relay", "askai" },
				new[] { "Quametix Protection service", "service" },
				new[] { "Updates", "updates" },
				new[] { "Quametix license", "license" },
				new[] { "Change plan", "license" },
				new[] { "Log Display", "log" },
				new[] { "Settings backup", "keys" },
			};
			topics = menus;
		}
		/// <summary>
		/// Each entry is a title prefix followed by its anchor. The static constructor sets it
		/// once.
		/// </summary>
		private static readonly string[][] topics;
		/// <summary>
		/// Returns the anchor of the first entry whose prefix starts the title, ignoring case. For
		/// example, "Watched port - 3389" gives "watched". A null, empty or unmatched title gives
		/// "", which opens the top of the help.
		/// </summary>
		internal static string GetTopicAnchor(string title) {
			if (string.IsNullOrEmpty(title)) return "";
			foreach (var topic in topics) if (title.StartsWith(topic[0], StringComparison.OrdinalIgnoreCase)) return topic[1];
			return "";
		}
		/// <summary>
		/// Returns false when help.html is missing or any step throws, and true once a launch has
		/// been started.
		/// </summary>
		internal static bool OpenHelp(string anchor) {
			try {
				var helpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "help.html");
				if (!File.Exists(helpPath)) return false;
				if (string.IsNullOrEmpty(anchor)) { Process.Start(new ProcessStartInfo(helpPath) { UseShellExecute = true }); return true; }
				// A file path started through the shell cannot carry a #fragment. So the anchored
				// file URL goes into a temporary page that refreshes to it at once and also offers
				// it as a link.
				var url = new Uri(helpPath).AbsoluteUri + "#" + anchor;
				var redirectPath = Path.Combine(Path.GetTempPath(), "quametix-help.html");
				// The same temp file is overwritten on each call. UTF8Encoding(false) writes it
				// without a byte-order mark.
				File.WriteAllText(redirectPath, "<!doctype html><meta charset=\"utf-8\"><meta http-equiv=\"refresh\" content=\"0;url=" + url + "\"><a href=\"" + url + "\">Quametix help</a>", new UTF8Encoding(false));
				Process.Start(new ProcessStartInfo(redirectPath) { UseShellExecute = true });
				return true;
			} catch { return false; }
		}
		/// <summary>
		/// Returning true from PreFilterMessage consumes the F1 key-down, so controls never see it.
		/// </summary>
		internal sealed class F1HelpMessageFilter : IMessageFilter {
			private const int WM_KEYDOWN = 256;
			private const int VK_F1 = 112;
			private readonly Form mainForm;
			private readonly Func<string> mainFormAnchor;
			private readonly Action onHelpMissing;
			public F1HelpMessageFilter(Form form, Func<string> anchor, Action missing) { mainForm = form; mainFormAnchor = anchor; onHelpMissing = missing; }
			public bool PreFilterMessage(ref Message m) {
				if (m.Msg != WM_KEYDOWN || (int)m.WParam != VK_F1) return false;
				try {
					var control = Control.FromHandle(m.HWnd);
					// If the handle belongs to no known control, the active form is used instead.
					var form = control == null ? Form.ActiveForm : control.FindForm();
					if (form == null) return false;
					var anchor = form == mainForm ? mainFormAnchor() : GetTopicAnchor(form.Text);
					// The key is consumed even when help cannot open; the missing-help callback
					// runs then. Any exception returns false and lets the key pass on normally.
					if (!OpenHelp(anchor) && onHelpMissing != null) onHelpMissing();
					return true;
				} catch { return false; }
			}
		}
		/// <summary>
		/// Collects PASS/FAIL lines and counts the failures.
		/// </summary>
		private sealed class SelfTestLog {
			public List<string> lines;
			public int failures;
			public void Record(bool passed, string description) {
				lines.Add((passed ? "PASS  " : "FAIL  ") + description);
				if (!passed) failures++;
			}
		}
		/// <summary>
		/// Returns 0 when every check passes and 1 otherwise, and writes the log to a temp file. If
		/// the embedded resource is missing, the exception is swallowed and html stays "". Then the
		/// first check fails, and so does every anchor check.
		/// </summary>
		internal static int RunSelfTest() {
			var log = new SelfTestLog { lines = new List<string>(), failures = 0 };
			Action<bool, string> check = log.Record;
			var html = "";
			try { using (var stream = typeof(HelpNavigator).Assembly.GetManifestResourceStream("help.html")) using (var reader = new StreamReader(stream, Encoding.UTF8)) html = reader.ReadToEnd(); } catch { }
			check(html.Length > 0, "help.html built into the exe");
			// Takes the mapped anchors plus a fixed list, with duplicates removed so each anchor
			// is checked once. Each check looks for the literal text id="anchor".
			foreach (var anchor in System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Concat(
				System.Linq.Enumerable.Select(topics, topic => topic[1]),
				new[] { "simple", "log", "scan", "outbound", "bans", "logins", "incidents", "reports", "tamper", "watched", "web", "rules", "ports", "scans", "vpn" }))) check(html.Contains("id=\"" + anchor + "\""), "anchor #" + anchor + " exists in help.html");
			check(GetTopicAnchor("Unusual traffic & quarantine") == "traffic", "Unusual traffic -> #traffic");
			// Only the leading words of each description are compared.
			Func<string, string> describe = address => WinFwView.MainForm.DescribeAddress(System.Net.IPAddress.Parse(address));
			check(describe("172.19.208.1").StartsWith("private") && describe("192.168.0.14").StartsWith("private") && describe("10.1.2.3").StartsWith("private"), "Who is (Open Ports): LAN addresses = private");
			check(describe("fe80::dda7:965:5633:f69b").StartsWith("IPv6 link-local") && describe("fd00::1").StartsWith("IPv6 private") && describe("2001:db8::1").StartsWith("IPv6 public"), "Who is (Open Ports): IPv6 link-local / private / public");
			check(describe("203.0.113.248").StartsWith("public") && describe("127.0.0.1").StartsWith("this computer only") && describe("169.254.1.1").StartsWith("automatic"), "Who is (Open Ports): public, loopback, automatic address");
			check(GetTopicAnchor("Outbound - allowed programs") == "allowed", "Outbound - allowed programs -> #allowed (not #outbound)");
			check(GetTopicAnchor("Outbound - allow program?") == "outbound", "Outbound - allow program? -> #outbound");
			check(GetTopicAnchor("Watched port - 3389") == "watched", "Watched port - ... -> #watched");
			check(GetTopicAnchor("Something unknown") == "", "unknown title -> the top of the help");
			// The summary line goes after all checks, so the count covers every one.
			log.lines.Add(log.failures == 0 ? "ALL PASSED" : log.failures + " FAILED");
			// A failed write is ignored, and the exit code still reports the result.
			try { File.WriteAllLines(Path.Combine(Path.GetTempPath(), "quametix-selftest-helplink.txt"), log.lines.ToArray()); } catch { }
			return log.failures == 0 ? 0 : 1;
		}
	}
	/// <summary>
	/// CreateParams is read when the window handle is created, so noActivate must be set before
	/// that. The added styles make the window layered and non-activating, keep it off the taskbar
	/// as a tool window, and let mouse input pass through it.
	/// </summary>
	internal sealed class NoActivateForm : Form {
		internal bool noActivate;
		protected override bool ShowWithoutActivation { get { return noActivate || base.ShowWithoutActivation; } }
		protected override CreateParams CreateParams {
			get {
				var createParams = base.CreateParams;
				if (noActivate) createParams.ExStyle |= 0x00080000 /*WS_EX_LAYERED*/ | 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/ | 0x00000020 /*WS_EX_TRANSPARENT*/;
				return createParams;
			}
		}
	}
}
