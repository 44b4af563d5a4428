/*
 * Lets a user edit one program's outbound scope in a modal dialog: anywhere, only LAN/VPN,
 * certificate ports, addresses and names, or block, plus how long the allow lasts. The dialog's
 * result goes through ApplyOutboundScope, which writes names, scope and expiry to outboundGuard in
 * that order and reports in statusLabel. The file also removes stored outbound decisions, edits or
 * deletes Windows firewall rules after confirmation, and builds review text for an AI chat window.
 * Each change path first checks BlockIfViewerMode and refuses if it is set; the rule paths then
 * reload the list through ReloadRules.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace WinFwView {
    public partial class MainForm : Form {

        /// <summary>
        /// Reads the stored scope, builds and shows the dialog, and returns false on Cancel or in
        /// viewer mode; otherwise it returns what ApplyOutboundScope returns.
        /// </summary>
        private bool ShowOutboundDialog(IWin32Window owner, string programPath) {
            bool? allowed; bool lan; List<string> addresses; string certificatePorts; outboundGuard.GetScope(programPath, out allowed, out lan, out addresses, out certificatePorts);
            bool isLsass = OutboundGuard.IsLsass(programPath);
            var state = new DialogState { IsSensitive = isLsass };
            var nameEntries = outboundGuard.NameEntries(programPath);
            // Names are deduplicated without regard to case, so a name stored under several
            // entries appears only once in the text box.
            var names = nameEntries.Select<string[], string>(GetFirstValue).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var host = new DialogHost(); using (var form = new Form()) { host.DialogForm = form;
            form.Text = "Change outbound - " + Path.GetFileName(programPath);
            form.ClientSize = new Size(560, 408);
            form.StartPosition = FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false; form.MinimizeBox = false; form.ShowInTaskbar = false;
            var dialog = new AllowRuleDialog { Holder = host, Flags = state };
            var frame = global::Firewall.DialogFrame.Create(form, "outbound", form.Text, "Change where this program may connect to - right here, without waiting for a prompt.");
            string subject = null; Signature.Status sig = File.Exists(programPath) ? Signature.Check(programPath, out subject) : Signature.Status.Unsigned;
            subject = sig == Signature.Status.Valid ? subject : null;
            form.Controls.Add(new Label { Left = 14, Top = 12, Width = 532, Height = 34, Font = new Font(this.Font, FontStyle.Bold), Text = Path.GetFileName(programPath) + "\n" + programPath, UseMnemonic = false });
            form.Controls.Add(new Label { Left = 14, Top = 50, Width = 532, Height = 16, UseMnemonic = false, Text = !File.Exists(programPath) ? "The file no longer exists." : subject != null ? "Signed by: " + subject : sig == Signature.Status.Invalid ? "SIGNED but NOT TRUSTED" : "UNSIGNED - no digital signature", ForeColor = subject != null ? Color.FromArgb(0, 130, 0) : Color.FromArgb(200, 0, 0) });
            form.Controls.Add(new Label { Left = 14, Top = 78, Width = 532, Text = "Where may this program connect to?" });
            var all = new RadioButton { Left = 20, Top = 102, Width = 520, Text = "Anywhere - LAN and internet" };
            var only = dialog.AllowRadio = new RadioButton { Left = 20, Top = 128, Width = 520, Text = "Only to:" };
            var cbLan = dialog.LanNetworksCheck = new CheckBox { Left = 42, Top = 152, Width = 500, Text = "this computer's LAN and VPN networks (the internet stays blocked)" };
            var cbCert = dialog.CertificateCheck = new CheckBox { Left = 42, Top = 178, Width = 500, Text = "certificate checks: " + OutboundGuard.CertWhere(certificatePorts.Length > 0 ? certificatePorts : "80") + " on the internet (revocation lookups only)" };
            ToolTips.SetToolTip(cbCert, "Windows checks whether a website's certificate was revoked. The program may only use port 80 (plain certificate lookups) on the internet; everything else stays blocked. The rule is by port, not by host name - Windows Firewall rules cannot name hosts.");
            var cbIps = dialog.AddressesCheck = new CheckBox { Left = 42, Top = 204, Width = 160, Text = "these addresses:" };
            var tbIps = dialog.AddressBox = new TextBox { Left = 204, Top = 202, Width = 336, Text = string.Join(", ", addresses.ToArray()) };
            form.Controls.Add(new Label { Left = 204, Top = 226, Width = 336, Height = 30, ForeColor = Color.Gray, Text = isLsass ? "LAN / VPN addresses only (e.g. your domain controllers)" : "e.g. 203.0.113.10, 198.51.100.0/24, 10.1.1.1-10.1.1.20" });
            var cbNames = dialog.NamesCheck = new CheckBox { Left = 42, Top = 258, Width = 160, Text = "these names:" };
            var tbNames = dialog.NameBox = new TextBox { Left = 204, Top = 256, Width = 336, Text = string.Join(", ", names.ToArray()) };
            form.Controls.Add(new Label { Left = 204, Top = 280, Width = 336, Height = 30, ForeColor = Color.Gray, Text = isLsass ? "names - not for lsass (never the internet)" : nameEntries.Count > 0 ? "now: " + OutboundGuard.NamesText(nameEntries) + ". A name added here: any port." : "e.g. time.example.com - addresses followed automatically; any port" });
            ToolTips.SetToolTip(tbNames, "DNS names this program may reach. Quametix looks them up again when their TTL ends and keeps every address 24 h (rotating time servers / CDNs keep working). A name allowed in a prompt keeps its protocol and port; a name you add here is allowed on any protocol and port.");
            var blk = new RadioButton { Left = 20, Top = 310, Width = 520, Text = "Block - nowhere, and do not ask again" };
            var warn = dialog.ErrorLabel = new Label { Left = 14, Top = 338, Width = 532, Height = 30, ForeColor = Color.FromArgb(200, 0, 0) };
            if (isLsass) {
                all.Enabled = false; cbCert.Enabled = false;
                all.Text += "  (not for lsass)"; cbCert.Text = "certificate checks - not for lsass";
                warn.Text = "lsass holds the sign-in credentials - Quametix never lets it reach the internet.";
            }
            // Allowed until.
            form.Controls.Add(new Label { Left = 14, Top = 373, AutoSize = true, Text = "Allow:" });
            var cbUntil = new ComboBox { Left = 60, Top = 369, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            var untilNow = outboundGuard.UntilText(programPath);
            if (untilNow.Length > 0) cbUntil.Items.Add("as now" + untilNow);
            cbUntil.Items.AddRange(ClosedPortNames); cbUntil.SelectedIndex = 0;
            form.Controls.Add(cbUntil);
            var ok = new Button { Text = "OK", Left = 374, Top = 368, Width = 80, Height = 28 };
            var cancel = new Button { Text = "Cancel", Left = 466, Top = 368, Width = 80, Height = 28, DialogResult = DialogResult.Cancel };
            form.Controls.Add(all); form.Controls.Add(only); form.Controls.Add(cbLan); form.Controls.Add(cbCert); form.Controls.Add(cbIps); form.Controls.Add(tbIps); form.Controls.Add(cbNames); form.Controls.Add(tbNames); form.Controls.Add(blk); form.Controls.Add(warn);
            form.Controls.Add(ok); form.Controls.Add(cancel);
            form.AcceptButton = ok; form.CancelButton = cancel;
            frame.AddTrailingButtons(new Control[] { cancel, ok });
            // Layout runs only after all controls and the trailing buttons have been added, so the
            // frame arranges the complete set.
            frame.IsBare = true; frame.Layout();
            if (allowed == true && !isLsass) all.Checked = true;
            else if (allowed == false) blk.Checked = true;
            else only.Checked = true;
            // For lsass, a stored allowed == true becomes "Only to" with LAN ticked, which keeps
            // the stored allow inside the local networks.
            cbLan.Checked = lan || (isLsass && allowed == true);
            cbIps.Checked = addresses.Count > 0;
            cbCert.Checked = certificatePorts.Length > 0 && !isLsass;
            cbNames.Checked = names.Count > 0 && !isLsass;
            dialog.Changed = dialog.UpdateEnabled;
            all.CheckedChanged += dialog.OnChoiceChanged;
            only.CheckedChanged += dialog.OnLanNetworksChanged;
            blk.CheckedChanged += dialog.OnCertificatesChanged;
            cbIps.CheckedChanged += dialog.OnAddressesChanged;
            cbNames.CheckedChanged += dialog.OnNamesChanged;
            dialog.Changed(); tbIps.TextChanged += dialog.AutoTickAddresses; tbNames.TextChanged += dialog.AutoTickNames;
            // Addresses and Names are cleared before the dialog opens. ApplyOutboundScope receives
            // whatever they hold when it closes, and a null Names tells it to leave the names
            // alone.
            dialog.Addresses = null; dialog.Names = null;
            ok.Click += dialog.Confirm;
            // Viewer mode is checked after the dialog closes, so the user can open and fill the
            // dialog, but nothing is saved.
            if (form.ShowDialog(owner) != DialogResult.OK || BlockIfViewerMode()) return false;
            // Example: with a stored expiry, index 0 gives null, which keeps the current expiry
            // because ApplyOutboundScope skips SetUntil. Index 2 gives ComboValues[1]. Without a
            // stored expiry, index 0 gives ComboValues[0]. Math.Max keeps the index at zero or
            // above.
            string until = untilNow.Length > 0 && cbUntil.SelectedIndex == 0 ? null : ComboValues[Math.Max(0, cbUntil.SelectedIndex - (untilNow.Length > 0 ? 1 : 0))];
            // Certificate ports are sent only for "Only to" with the box ticked and a program
            // other than lsass. In every other case the empty string is sent.
            string certificates = only.Checked && cbCert.Checked && !isLsass ? (certificatePorts.Length > 0 ? certificatePorts : "80") : "";
            // lsass always passes null names, so its name entries are never changed here.
            return ApplyOutboundScope(programPath, all.Checked, blk.Checked, cbLan.Checked, dialog.Addresses, until, certificates, isLsass ? null : dialog.Names); } }

        /// <summary>
        /// Same as the overload below, with no certificate ports and no names; a null names
        /// argument leaves the stored names unchanged.
        /// </summary>
        private bool SetOutboundScope(string programPath, bool anywhere, bool block, bool lan, List<string> addresses, string until) { return SetOutboundScope(programPath, anywhere, block, lan, addresses, until, null); }

        /// <summary>
        /// Passes null names, so ApplyOutboundScope leaves the name entries untouched.
        /// </summary>
        private bool SetOutboundScope(string programPath, bool anywhere, bool block, bool lan, List<string> addresses, string until, string certificatePorts) { return ApplyOutboundScope(programPath, anywhere, block, lan, addresses, until, certificatePorts, null); }

        /// <summary>
        /// Names are written first. If outboundGuard rejects them, the method returns before
        /// SetScope, so a rejected name leaves scope and expiry as they were. After a successful
        /// write, the scope is read back to build the status text.
        /// </summary>
        private bool ApplyOutboundScope(string programPath, bool anywhere, bool block, bool lan, List<string> addresses, string until, string certificatePorts, List<string> names) {
            // The address count in the status comes from this argument and not from the scope read
            // back later.
            int addressCount = addresses != null ? addresses.Count : 0;
            // Names are applied only in the restricted "only" mode. With Anywhere or Block, any
            // names passed in are ignored.
            if (names != null && !anywhere && !block) {
                string bad = outboundGuard.SetNames(programPath, names);
                if (bad != null) {
                    statusLabel.Text = "outbound: " + Path.GetFileName(programPath) + " - names not changed: " + bad;
                    global::Firewall.MessageDialogs.Show(this, "The names were not allowed:\n\n" + bad + "\n\nThe other settings were not changed.", "Change outbound", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;}}
            // When the scope is refused, the status shows the reason about Quametix's own rule if
            // the path is Quametix's own executable, and the lsass reason otherwise.
            if (!outboundGuard.SetScope(programPath, anywhere, block, lan, addresses, certificatePorts)) {
                statusLabel.Text = "outbound: " + Path.GetFileName(programPath) + " - not changed: " + (OutboundGuard.IsOwnExe(programPath) ? "Quametix itself is always allowed out (rule \"Quametix (program)\") - it is never blocked or restricted."
                    : "lsass holds the sign-in credentials - Quametix never lets it reach the internet.");
                return false;
            }
            // The expiry is written only when not blocking and a value was chosen; null keeps the
            // stored expiry.
            if (!block && until != null) outboundGuard.SetUntil(programPath, until);
            bool? scope; bool any; List<string> ips; string certificates;
            // Of the values read back, only certificates is used, so the status reports the
            // certificate ports that are actually stored.
            outboundGuard.GetScope(programPath, out scope, out any, out ips, out certificates);
            var parts = new List<string>();
            if (lan) parts.Add("LAN");
            if (addressCount > 0) parts.Add(addressCount + " address(es)");
            if (certificates.Length > 0) parts.Add("certificate checks");
            var entries = outboundGuard.NameEntries(programPath);
            int nameCount = entries.Select<string[], string>(GetPrimaryValue).Distinct(StringComparer.OrdinalIgnoreCase).Count();   // several entries of one name are ONE host
            if (nameCount > 0) parts.Add(nameCount + " name(s)");
            // Example: LAN ticked, 2 addresses, certificate ports stored and 1 name gives "only
            // LAN + 2 address(es) + certificate checks + 1 name(s)". With nothing restricted the
            // text ends in "only ".
            statusLabel.Text = "outbound: " + Path.GetFileName(programPath) + " - " + (anywhere ? "anywhere" : block ? "blocked" : "only " + string.Join(" + ", parts.ToArray()));
            return true;
        }

        /// <summary>
        /// Each entry holds a program key in [0] and a kind in [1]. "byname" entries are untrusted,
        /// and all others are forgotten. A single entry is removed without asking, while several
        /// entries need OK in the confirmation.
        /// </summary>
        private bool ConfirmFixes(IWin32Window owner, List<string[]> entries) {
            if (entries.Count == 0 || BlockIfViewerMode()) return false;
            if (entries.Count > 1 && global::Firewall.MessageDialogs.ShowWithDetails(owner, "Remove the decisions for these " + entries.Count + " entries? Quametix asks again the next time each program connects out.",
                    "Outbound", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, "Remove") != DialogResult.OK) return false;
            foreach (var entry in entries) { if (entry[1] == "byname") outboundGuard.Untrust(entry[0]); else outboundGuard.Forget(entry[0]); }
            return true;
        }

        /// <summary>
        /// Returns true whenever the dialog was confirmed, even if Apply failed. The error goes
        /// only to the status text, and the rule list is reloaded in both cases.
        /// </summary>
        private bool EditRule(IWin32Window owner, FwRule rule) {
            if (rule == null || BlockIfViewerMode()) return false;
            using (var dlg = new RuleDialog(rule, AddBan)) {
                if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
                string err = dlg.Apply();
                statusLabel.Text = err == null ? "rule updated" : "update failed: " + err;
                ReloadRules();
                return true;
            }
        }

        /// <summary>
        /// Labels are deduplicated, and at most 12 are listed in the message, followed by "..."
        /// when there are more. A single rule gets a shorter message and a "Delete rule" button.
        /// </summary>
        private bool ConfirmFixes(IWin32Window owner, List<FwRule> rules) {
            if (rules.Count == 0 || BlockIfViewerMode()) return false;
            var names = rules.Select<FwRule, string>(FormatRuleLabel).Distinct().ToList();
            string message = rules.Count == 1 ? "This deletes your Windows rule " + names[0] + "."
                : "This deletes your " + rules.Count + " Windows rules:\n  " + string.Join("\n  ", names.Take(12).ToArray()) + (names.Count > 12 ? "\n  ..." : "");
            if (global::Firewall.MessageDialogs.ShowWithDetails(owner, message + "\n\nThe program then gets out only if something else allows it - with outbound blocking on, Quametix asks the next time it connects out.",
                    "Delete rule", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, rules.Count == 1 ? "Delete rule" : "Delete rules") != DialogResult.Yes) return false;
            var failed = new List<string>();
            foreach (var r in rules) {
                // A rule is deleted only while a rule with its name still exists. If none is
                // found, err stays null and the rule counts as deleted.
                string err = global::Firewall.FirewallHelper.CountRulesNamed(r.Name) > 0 ? global::Firewall.FirewallHelper.DeleteRule(r) : null;
                if (err != null) failed.Add("\"" + r.Name + "\": " + err);
            }
            // On any failure, the status lists every failed rule with its error and does not count
            // the rules that succeeded.
            statusLabel.Text = failed.Count == 0 ? (rules.Count == 1 ? "rule \"" + rules[0].Name + "\" deleted" : rules.Count + " rules deleted")
                : "could not delete: " + string.Join("; ", failed.ToArray());
            ReloadRules();
            return true;
        }

        /// <summary>
        /// Describes at most 80 entries, one line each: decision in [0], kind in [1] and file path
        /// in [2]. The question depends on whether there is one row and on selectedOnly. The wait
        /// cursor is reset in finally, even if a file check throws.
        /// </summary>
        private global::Firewall.AiChatForm ShowOutboundReview(Form owner, List<string[]> entries, bool selectedOnly) {
            var rows = entries.Take(80).ToList();
            var sb = new StringBuilder("Outbound application firewall - programs the administrator decided about (Outbound > Allowed programs):\n");
            sb.Append("(Quametix itself is always allowed out by its own rule \"Quametix (program)\" - not part of this list.)\n");
            Cursor = Cursors.WaitCursor;
            try {
                foreach (var r in rows) {
                    // Rows whose decision starts with "Allow (all" get no file description or
                    // signature details. For the other rows, the check result is appended, or a
                    // note that the file no longer exists.
                    string f = r[2]; bool allow = r[0].StartsWith("Allow (all");
                    sb.Append("- " + r[0] + " - " + r[1] + ": " + f);
                    if (!allow && File.Exists(f)) {
                        string sub; Signature.Status sg = Signature.Check(f, out sub); string vr = ReadFileDescription(f);
                        sb.Append("  [" + (string.IsNullOrEmpty(vr) ? "" : vr + "; ") + (sg == Signature.Status.Valid ? "signed by " + sub : sg == Signature.Status.Invalid ? "signature NOT trusted" : "UNSIGNED") + "]");
                    } else if (!allow) sb.Append("  [file no longer exists]");
                    sb.Append("\n");
                }
            } finally { Cursor = Cursors.Default; }
            return OpenAskAi(rows.Count == 1
                ? "What is this program, why does it connect out, and is my decision (allow / block) right - or should it be narrower (LAN only, one address)?"
                : selectedOnly ? "Review these programs: what are they, and is each allow / block decision right? Which should be narrower or blocked?"
                     : "Review my outbound decisions: which programs should NOT be allowed out (risky, unsigned, script tools, gone), which allows should be narrower (LAN only, one address), and is anything blocked that should work?", sb.ToString(), owner);
        }

        private static bool IsValidAddressEntry(string entry) {
            var cidr = entry.Split('/');
            if (cidr.Length == 2) {
                IPAddress address; int prefix;
                return IPAddress.TryParse(cidr[0], out address) && int.TryParse(cidr[1], out prefix) && prefix >= 0
                    && prefix <= (address.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32);
            }
            // An entry with more than one slash does not match the CIDR test above. It falls
            // through to this range check and the single-address check, where parsing fails.
            var range = entry.Split('-');
            if (range.Length == 2) { IPAddress first; IPAddress last;
                return IPAddress.TryParse(range[0], out first) && IPAddress.TryParse(range[1], out last) && first.AddressFamily == last.AddressFamily; }
            IPAddress single;
            // IPAddress.TryParse also accepts bare numbers such as "10". Requiring a "." for IPv4,
            // or a ":" for IPv6, turns such entries away.
            return IPAddress.TryParse(entry, out single) && entry.Contains(single.AddressFamily == AddressFamily.InterNetworkV6 ? ":" : ".");
        }

        /// <summary>
        /// Refreshes the displayed list by calling ShowAllowList with null.
        /// </summary>
        private void ReloadRules() { ShowAllowList(null); }
    }
}
