/*
 * Implements the outbound-connection prompt, the allow-rule dialog and the allow-list window
 * controller inside the main form. OutboundPrompt lays out one button per choice, each with its
 * own handler object. It also fetches whois text on a background thread and posts it back to the
 * dialog, and polls the guard's stored decisions so it can close itself when the connection gets
 * decided elsewhere. AllowRuleDialog enables its controls from the Allow radio and the sensitive
 * flag, then checks the typed addresses and names before it closes with OK. AllowListController
 * merges pending checks, guard entries and firewall rules into one filtered, sorted ListView and
 * routes change, block and trust actions to the owning MainForm. After any action that succeeds,
 * it calls RefreshRequested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Firewall;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Management;
using App.Controls;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;
using App;
namespace WinFwView
{
    public partial class MainForm : Form
    {
        private sealed partial class OutboundPrompt
        {
            /// <summary>
            /// Shows a placeholder, then runs LoadWhois on a background thread so the dialog stays
            /// responsive during the lookup. IsBackground keeps the thread from holding the process
            /// open on exit. The result arrives later through BeginInvoke in LoadWhois.
            /// </summary>
            public void StartLookup(object sender, EventArgs e)
            {
                PromptLabel.Text = "looking up...";
                Thread lookup = new Thread(LoadWhois);
                lookup.IsBackground = true;
                lookup.Start();
            }

            /// <summary>
            /// Builds a plain-text description of the blocked connection and hands it to OpenAskAi
            /// together with a fixed question. If OpenAskAi returns null, the window already held
            /// in Options is kept.
            /// </summary>
            public void ShowPrompt(object sender, EventArgs e)
            {
                MainForm owner = Connection.Owner;
                string question = "A program on this computer is trying to connect out and Quametix blocked it. What is this program, why would it connect there, is it safe - and which choice in this prompt should I take?";
                // Each of the 25 slots is filled exactly once below, in the order the lines appear
                // in the text. Adding a line means growing the array and shifting the later
                // indices.
                string[] parts = new string[25];
                parts[0] = "Outbound prompt (";
                parts[1] = string.Join(" / ", Choices.ToArray());
                parts[2] = ")\nProgram: ";
                // When HasSelection is true, the program is described as the System process
                // instead of Connection.Address. The same flag replaces the signature text further
                // down.
                parts[3] = HasSelection ? "System (PID 4, the Windows kernel)" : Connection.Address;
                parts[4] = string.IsNullOrEmpty(Connection.Reason) ? "" : "\nFile: " + Connection.Reason;
                // With no parents, or an empty list, the part is empty. Otherwise the tree text is
                // followed by the path of the first parent in brackets.
                if (Connection.Event.Parents != null && Connection.Event.Parents.Count > 0)
                {
                    parts[5] = "\nStarted by: " + ProcessTree.Text(Connection.Event.Parents) + " (" + Connection.Event.Parents[0].Path + ")";
                }
                else
                {
                    parts[5] = "";
                }
                parts[6] = "\nSignature: ";
                // Three-way signature text: Valid appends Connection.Port as the signer, Invalid
                // reads as not trusted, and any other status reads as unsigned.
                parts[7] = HasSelection ? "part of Windows" : (Connection.Verdict == Signature.Status.Valid ? "valid, signed by " + Connection.Port : (Connection.Verdict == Signature.Status.Invalid ? "signed but NOT trusted" : "unsigned"));
                parts[8] = "\nDestination: ";
                parts[9] = Connection.Program;
                parts[10] = " (";
                parts[11] = Connection.Event.Protocol;
                parts[12] = ")";
                parts[13] = string.IsNullOrEmpty(Note) ? "" : " " + Note;
                parts[14] = " - ";
                // IsAllowedAddress picks "local network" or "internet". The same test below
                // decides whether the destination IP goes to IpAddressReport, which gets an empty
                // string for local addresses.
                parts[15] = MainForm.IsAllowedAddress(Connection.Event.DstIp) ? "local network" : "internet";
                // The name-rule explanation appears only when Caption is set, and it quotes the
                // event's protocol and remote port.
                if (Caption != null)
                {
                    parts[16] = "\n'Allow this name' = a firewall rule for this program to " + Caption + " only, " + Connection.Event.Protocol + " remote port " + Connection.Event.DstPort + "; Quametix looks the name up again when its DNS TTL ends and keeps every address 24 h (rotating NTP pools / CDNs keep working), other destinations ask again.";
                }
                else
                {
                    parts[16] = "";
                }
                if (CrlUrl != null)
                {
                    // Port 443 adds "and 443" to the explained port list; any other destination
                    // port leaves port 80 alone.
                    parts[17] = "\nThis is a certificate revocation check (CRL / OCSP) of " + CrlUrl + ". 'Allow certificate checks' = a firewall rule for this program, TCP remote port 80" + (Connection.Event.DstPort == 443 ? " and 443" : "") + " only, to any address (Windows Firewall rules cannot be limited to host names).";
                }
                else
                {
                    parts[17] = "";
                }
                parts[18] = AllowEmpty ? "\nlsass holds the sign-in credentials - Quametix never lets it reach the internet. Quametix offers lsass only LAN only / LAN addresses (domain controllers) / Block / Ignore / Later - never internet access, not even certificate checks." : "";
                parts[19] = "\nQuametix recommends: ";
                parts[20] = PreviousValue;
                parts[21] = " - ";
                parts[22] = NewValue;
                parts[23] = "\n";
                parts[24] = Connection.Owner.IpAddressReport(MainForm.IsAllowedAddress(Connection.Event.DstIp) ? "" : Connection.Event.DstIp);
                // The null-coalescing keeps the earlier window when OpenAskAi returns null, so
                // ReleaseWindow still has one to detach.
                Options = owner.OpenAskAi(question, string.Concat(parts), Holder.Dialog) ?? Options;
            }

            /// <summary>
            /// In WinForms an owned form closes and minimizes with its owner. Clearing Owner lets
            /// the help window outlive this prompt, and dropping TopMost stops it floating over
            /// other windows. The check skips a missing or already disposed window.
            /// </summary>
            public void ReleaseWindow(object sender, FormClosingEventArgs e)
            {
                if (Options != null && !Options.IsDisposed)
                {
                    Options.Owner = null;
                    Options.TopMost = false;
                }
            }

            /// <summary>
            /// Each call places one button to the right of the last. Left takes MinWidth, then
            /// MinWidth grows by the button width plus a 4-pixel gap. For example, a start of 10
            /// and a width of 120 puts buttons at 10, 134 and 258. Every button sits at the same
            /// top and height.
            /// </summary>
            public void AddChoiceButton(string label, string choice, string explanation)
            {
                // Each button gets its own handler object, so hover text and choice stay bound to
                // that button and are not shared across the loop of calls.
                MainForm.OutboundPrompt.ChoiceButtons handler = new MainForm.OutboundPrompt.ChoiceButtons();
                handler.Prompt = this;
                handler.Host = Holder;
                handler.Connection = Connection;
                Button button = new Button();
                button.Left = MinWidth;
                button.Top = 270;
                button.Width = ButtonWidth;
                button.Height = 40;
                // The third argument is true when the user is not an administrator and the choice
                // is a known one. The same condition below adds the focus ring and the
                // administrator note to the hover text.
                button.Text = MainForm.FormatRuleLabel(label, ButtonWidth, !Connection.Owner.isAdministrator && OutboundDecision.IsKnownChoice(choice), Connection.Event.DstPort == 443);
                handler.ButtonText = button.Text.Replace("\n", " ") + ":  " + explanation;
                if (!Connection.Owner.isAdministrator && OutboundDecision.IsKnownChoice(choice))
                {
                    DialogFrame.SetFocusRing(button, true);
                    handler.ButtonText += "  (Needs administrator approval - Windows asks for it.)";
                }
                // The recommended button is found by comparing the label, not the choice, with
                // PreviousValue. It becomes bold and primary-styled, and its text becomes
                // RecommendedText, shown by default and restored on mouse leave. If no label
                // matches, RecommendedText keeps its earlier value.
                if (label == PreviousValue)
                {
                    button.Font = new Font(button.Font, FontStyle.Bold);
                    DialogFrame.StyleButton(button, Phase.Primary);
                    RecommendedText = "Recommended - " + handler.ButtonText;
                    ChoiceLabel.Text = RecommendedText;
                }
                handler.Choice = choice;
                button.MouseEnter += handler.ShowButtonText;
                button.MouseLeave += handler.ShowRecommended;
                button.Click += handler.Choose;
                Holder.Dialog.Controls.Add(button);
                MinWidth += ButtonWidth + 4;
            }

            /// <summary>
            /// Re-reads the guard's decision store. If this process and destination pair is already
            /// decided, it stops the timer, marks the attempt "decided" and closes without setting
            /// DialogResult, unlike Choose, which sets OK. Exceptions are swallowed, so a failed
            /// reload leaves the prompt open and a later call can try again.
            /// </summary>
            public void PollDecision(object sender, EventArgs e)
            {
                try
                {
                    Connection.Owner.outboundGuard.ReloadIfChanged();
                    if (Connection.Owner.outboundGuard.IsDecided(Connection.Event.Process, Connection.Event.DstIp))
                    {
                        DebounceTimer.Stop();
                        Connection.Direction = "decided";
                        Holder.Dialog.Close();
                    }
                }
                catch
                {
                }
            }

            public void StartPolling(object sender, EventArgs e)
            {
                DebounceTimer.Start();
            }

            /// <summary>
            /// The timer is disposed when the dialog closes, so StartPolling must not run after
            /// this point.
            /// </summary>
            public void StopPolling(object sender, FormClosedEventArgs e)
            {
                DebounceTimer.Stop();
                DebounceTimer.Dispose();
            }

            /// <summary>
            /// Runs on the background thread started by StartLookup. Double newlines are replaced
            /// first so a blank line becomes one gap rather than two. For example, "a\n\nb\nc"
            /// becomes "a  b  c", which fits a single label line. The label can only be touched on
            /// the UI thread, hence the BeginInvoke on the dialog.
            /// </summary>
            public void LoadWhois()
            {
                MainForm.OutboundPrompt.WhoisUpdate update = new MainForm.OutboundPrompt.WhoisUpdate();
                update.Prompt = this;
                update.Host = Holder;
                update.Connection = Connection;
                update.WhoisText = Whois.Lookup(Connection.Event.DstIp).Replace("\n\n", "  ").Replace("\n", "  ");
                Holder.Dialog.BeginInvoke(new Action(update.ApplyWhois));
            }

            /// <summary>
            /// Carries the finished whois text from the worker thread. ApplyWhois runs on the
            /// dialog's UI thread.
            /// </summary>
            private sealed class WhoisUpdate
            {
                public MainForm.OutboundPrompt Prompt;

                public MainForm.DialogHolder2 Host;

                public MainForm.ConnectionAttempt Connection;

                public string WhoisText;

                public void ApplyWhois()
                {
                    Prompt.PromptLabel.Text = WhoisText;
                }
            }

            /// <summary>
            /// Per-button state created by AddChoiceButton. Choose records the button's choice in
            /// Connection.Direction and closes the dialog with OK.
            /// </summary>
            private sealed class ChoiceButtons
            {
                public MainForm.OutboundPrompt Prompt;

                public MainForm.DialogHolder2 Host;

                public MainForm.ConnectionAttempt Connection;

                public string ButtonText;

                public string Choice;

                public void ShowButtonText(object sender, EventArgs e)
                {
                    Prompt.ChoiceLabel.Text = ButtonText;
                }

                public void ShowRecommended(object sender, EventArgs e)
                {
                    Prompt.ChoiceLabel.Text = Prompt.RecommendedText;
                }

                public void Choose(object sender, EventArgs e)
                {
                    Connection.Direction = Choice;
                    Host.Dialog.DialogResult = DialogResult.OK;
                    Host.Dialog.Close();
                }
            }
        }

        /// <summary>
        /// When IsSensitive is true, the allow-rule dialog disables names and certificate checks
        /// and accepts only LAN-scope addresses.
        /// </summary>
        private sealed class DialogState
        {
            public bool IsSensitive;
        }

        private sealed class DialogHost
        {
            public Form DialogForm;
        }

        /// <summary>
        /// Holds the controls of the allow-rule dialog. Every change handler calls Changed, and
        /// Confirm validates the input before closing with OK.
        /// </summary>
        private sealed class AllowRuleDialog
        {
            /// <summary>
            /// The address and LAN checkboxes follow the Allow radio. Names and certificates also
            /// need a dialog that is not sensitive. Each text box additionally needs its own
            /// checkbox ticked, so unticking a box greys out its text.
            /// </summary>
            public void UpdateEnabled()
            {
                CheckBox lanCheck = LanNetworksCheck;
                bool enabled;
                AddressesCheck.Enabled = (enabled = AllowRadio.Checked);
                lanCheck.Enabled = enabled;
                CertificateCheck.Enabled = (NamesCheck.Enabled = (AllowRadio.Checked && !Flags.IsSensitive));
                AddressBox.Enabled = (AllowRadio.Checked && AddressesCheck.Checked);
                NameBox.Enabled = (AllowRadio.Checked && NamesCheck.Checked && !Flags.IsSensitive);
            }

            /// <summary>
            /// All five change handlers forward to the same Changed callback, which is expected to
            /// re-run whatever refresh the dialog needs.
            /// </summary>
            public void OnChoiceChanged(object sender, EventArgs e)
            {
                Changed();
            }

            public void OnLanNetworksChanged(object sender, EventArgs e)
            {
                Changed();
            }

            public void OnCertificatesChanged(object sender, EventArgs e)
            {
                Changed();
            }

            public void OnAddressesChanged(object sender, EventArgs e)
            {
                Changed();
            }

            public void OnNamesChanged(object sender, EventArgs e)
            {
                Changed();
            }

            /// <summary>
            /// Typing an address ticks its checkbox but never unticks it, so clearing the box
            /// leaves the tick in place.
            /// </summary>
            public void AutoTickAddresses(object sender, EventArgs e)
            {
                if (AddressBox.TextLength > 0 && !AddressesCheck.Checked)
                {
                    AddressesCheck.Checked = true;
                }
            }

            public void AutoTickNames(object sender, EventArgs e)
            {
                // Also requires NamesCheck.Enabled, so text typed into a sensitive dialog cannot
                // tick the names option.
                if (NameBox.TextLength > 0 && !NamesCheck.Checked && NamesCheck.Enabled)
                {
                    NamesCheck.Checked = true;
                }
            }

            /// <summary>
            /// With Block chosen (Allow not checked), the dialog closes with OK at once and skips
            /// all validation, leaving Addresses and Names with whatever values they held before.
            /// </summary>
            public void Confirm(object sender, EventArgs e)
            {
                ErrorLabel.Text = "";
                if (AllowRadio.Checked)
                {
                    Addresses = new List<string>();
                    string entry;
                    string error;
                    if (AddressesCheck.Checked)
                    {
                        // Entries are separated by commas, semicolons, spaces or line breaks, and
                        // empty pieces are skipped. Text such as "a, a;b" yields a and b once
                        // each, if both pass validation.
                        string[] entries = AddressBox.Text.Split(new char[]
                        {
                            ',',
                            ';',
                            ' ',
                            '\r',
                            '\n'
                        }, StringSplitOptions.RemoveEmptyEntries);
                        int index = 0;
                        while (index < entries.Length)
                        {
                            entry = entries[index];
                            // The first invalid entry stops the loop and leaves the dialog open
                            // with the entry named in ErrorLabel.
                            if (!MainForm.IsValidAddressEntry(entry))
                            {
                                ErrorLabel.Text = "Not an address, range or network: " + entry;
                                return;
                            }
                            // A sensitive dialog rejects any entry outside LAN scope, even one
                            // that passed the format check.
                            if (Flags.IsSensitive && !OutboundGuard.LanScopeOnly(entry))
                            {
                                ErrorLabel.Text = entry + " is an internet address. lsass holds the sign-in credentials - Quametix never lets it reach the internet.";
                                return;
                            }
                            // Duplicates are dropped with List.Contains, which compares strings
                            // exactly, so entries differing only in case are both kept.
                            if (!Addresses.Contains(entry))
                            {
                                Addresses.Add(entry);
                            }
                            index++;
                        }
                    }
                    // Names is reset on every confirm and parsed only when names is ticked, the
                    // dialog is not sensitive and the box is not blank. Any parse error keeps the
                    // dialog open.
                    Names = new List<string>();
                    if (NamesCheck.Checked && !Flags.IsSensitive && NameBox.Text.Trim().Length > 0)
                    {
                        Names = DnsRuleEngine.ParseNameList(NameBox.Text, out error);
                        if (error != null)
                        {
                            ErrorLabel.Text = error;
                            return;
                        }
                    }
                    // An Allow rule must grant something. For example, Allow with nothing ticked
                    // and no text shows this hint and keeps the dialog open.
                    if (!LanNetworksCheck.Checked && Addresses.Count == 0 && !CertificateCheck.Checked && Names.Count == 0)
                    {
                        ErrorLabel.Text = "Tick the LAN networks or certificate checks, or enter at least one address or name - or choose Block.";
                        return;
                    }
                }
                // After OK, Addresses and Names hold the parsed result for whoever reads this
                // object.
                Holder.DialogForm.DialogResult = DialogResult.OK;
                Holder.DialogForm.Close();
            }

            public MainForm.DialogHost Holder;

            public MainForm.DialogState Flags;

            public RadioButton AllowRadio;

            public CheckBox LanNetworksCheck;

            public CheckBox CertificateCheck;

            public CheckBox AddressesCheck;

            public TextBox AddressBox;

            public CheckBox NamesCheck;

            public TextBox NameBox;

            public Label ErrorLabel;

            /// <summary>
            /// Invoked by every change handler of the dialog; it must be set before any control
            /// event fires.
            /// </summary>
            public Action Changed;

            public List<string> Addresses;

            public List<string> Names;
        }

        /// <summary>
        /// Shared by the controller and its per-row filter helpers: the owning form and the program
        /// name to select once the list is shown.
        /// </summary>
        private sealed class AllowListState
        {
            public MainForm Main2;

            public string SelectedName;
        }

        private sealed class AllowWindowRef
        {
            public Form Form;
        }

        private sealed partial class AllowListController
        {
            /// <summary>
            /// Matches the third column against SelectedName, ignoring case. Only the first match
            /// is selected, focused and scrolled into view; without a match nothing changes.
            /// </summary>
            public void SelectMatchingItem(object sender, EventArgs e)
            {
                foreach (ListViewItem item in RuleList.Items)
                {
                    if (string.Equals(item.SubItems[2].Text, Context.SelectedName, StringComparison.OrdinalIgnoreCase))
                    {
                        item.Selected = (item.Focused = true);
                        item.EnsureVisible();
                        RuleList.Focus();
                        break;
                    }
                }
            }

            /// <summary>
            /// Any failure to read the firewall rules yields an empty list, so UpdateNotes and
            /// RebuildList never see a null Rules.
            /// </summary>
            public void LoadRules()
            {
                try
                {
                    Rules = FirewallRules.List();
                }
                catch
                {
                    Rules = new List<FwRule>();
                }
            }

            /// <summary>
            /// Shows at most four notes and summarizes the rest. For example, six notes give four
            /// lines plus "... and 2 more such rules". The height allows up to five lines to cover
            /// that summary line. With no notes, the label is hidden.
            /// </summary>
            public void UpdateNotes()
            {
                List<string> notes = OutboundGuard.AllProgramsNotes(Rules);
                NotesLabel.Text = string.Join("\n", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(notes, 4))) + (notes.Count > 4 ? "\n... and " + (notes.Count - 4) + " more such rules" : "") + (notes.Count > 0 ? " - with such a rule every program gets out, whatever this list says." : "");
                NotesLabel.Height = Math.Min(notes.Count, 5) * (FormHost.Form.Font.Height + 2) + 8;
                NotesLabel.Visible = notes.Count > 0;
            }

            /// <summary>
            /// Guard entries are turned into rule-less pairs and joined with firewall rule rows,
            /// which also report how many Windows rules were hidden. The rows are sorted by file
            /// name, then path, both ignoring case, and then by the integer flag.
            /// </summary>
            public void RebuildList()
            {
                List<string[]> entries = Context.Main2.outboundGuard.Entries;
                List<KeyValuePair<FwRule, string[]>> rows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select<string[], KeyValuePair<FwRule, string[]>>(entries, CreateRuleEntry));
                string filter = FilterBox.Text.Trim();
                string[] words;
                // Each space-separated word must occur in a row for it to show, an AND search. An
                // empty filter yields no words, and All over no words is true, so every row shows.
                words = filter.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int hidden;
                IEnumerable<KeyValuePair<FwRule, string[]>> allRows = System.Linq.Enumerable.Concat(rows, OutboundGuard.RuleEntries(Rules, ShowWindowsRules.Checked, out hidden));
                IOrderedEnumerable<KeyValuePair<FwRule, string[]>> byFirst = System.Linq.Enumerable.OrderBy<KeyValuePair<FwRule, string[]>, string>(allRows, GetProgramFileName, StringComparer.OrdinalIgnoreCase);
                IOrderedEnumerable<KeyValuePair<FwRule, string[]>> bySecond = System.Linq.Enumerable.ThenBy<KeyValuePair<FwRule, string[]>, string>(byFirst, GetProgramPath, StringComparer.OrdinalIgnoreCase);
                rows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy<KeyValuePair<FwRule, string[]>, int>(bySecond, GetRuleFlag));
                RuleList.BeginUpdate();
                RuleList.Items.Clear();
                // Pending checks are added before every rule row, whatever the sort order. They
                // are tagged "check" and drawn in amber so ChangeSelected and OnCheckDoubleClick
                // can tell them apart.
                foreach (TrafficEntry check in TrafficChecker.GetEntries(true))
                {
                    MainForm.AllowListController.CheckFilter checkFilter = new MainForm.AllowListController.CheckFilter();
                    checkFilter.Controller = this;
                    checkFilter.WindowRef = FormHost;
                    checkFilter.State = Context;
                    checkFilter.SearchText = "Check " + check.Plain + " " + check.Path;
                    if (System.Linq.Enumerable.All<string>(words, checkFilter.ContainsSearchText))
                    {
                        ListViewItem checkItem = new ListViewItem(new string[]
                        {
                            "Check",
                            check.Plain,
                            check.Path
                        });
                        checkItem.ForeColor = Color.FromArgb(170, 90, 0);
                        checkItem.Tag = "check";
                        checkItem.ToolTipText = check.Path + "\n" + check.Plain + "\nDouble-click: why, and Trust / LAN only / Block";
                        RuleList.Items.Add(checkItem);
                    }
                }
                foreach (KeyValuePair<FwRule, string[]> row in rows)
                {
                    MainForm.AllowListController.ProgramTextFilter rowFilter = new MainForm.AllowListController.ProgramTextFilter();
                    rowFilter.Controller = this;
                    rowFilter.WindowRef = FormHost;
                    rowFilter.State = Context;
                    string[] fields = row.Value;
                    rowFilter.ProgramText = fields[0] + " " + fields[1] + " " + fields[2];
                    if (System.Linq.Enumerable.All<string>(words, rowFilter.ContainsProgramText))
                    {
                        ListViewItem item = new ListViewItem(fields);
                        // Firewall rule rows use RuleColor. Other rows take their color from the
                        // first column: Block is bad, Held is amber and anything else is good.
                        item.ForeColor = row.Key != null ? RuleColor : (fields[0] == "Block" ? Palette.BadColor : (fields[0] == "Held" ? Color.FromArgb(170, 90, 0) : Palette.GoodColor));
                        // The tag drives ChangeSelected: an FwRule for firewall rows, "trusted"
                        // for rows starting with "Allow (all", and null for the remaining guard
                        // entries.
                        if (row.Key != null)
                        {
                            item.Tag = row.Key;
                        }
                        else if (fields[0].StartsWith("Allow (all"))
                        {
                            item.Tag = "trusted";
                        }
                        RuleList.Items.Add(item);
                    }
                }
                RuleList.EndUpdate();
                // The total counts only rule rows, while the shown count includes matching check
                // rows. For example, a filter matching 3 of 40 rows with 2 hidden rules reads "3
                // of 40 entries (2 Windows rules hidden)".
                CountLabel.Text = ((words.Length == 0) ? (rows.Count + " entries") : (RuleList.Items.Count + " of " + rows.Count + " entries")) + ((hidden > 0) ? (" (" + hidden + " Windows rule" + ((hidden == 1) ? "" : "s") + " hidden)") : "");
                // Called only after the list is fully rebuilt, and skipped when no listener is
                // set.
                ListRefreshed?.Invoke();
            }

            /// <summary>
            /// Stores the checkbox as 1 or 0 under a registry value before refreshing, so the
            /// choice is kept for next time.
            /// </summary>
            public void OnShowWindowsRulesChanged(object sender, EventArgs e)
            {
                MainForm.WriteRegistryInt("OutboundShowWindowsRules", ShowWindowsRules.Checked ? 1 : 0);
                RefreshRequested();
            }

            public void OnRefreshClicked(object sender, EventArgs e)
            {
                RefreshRequested();
            }

            public void FocusFilter(object sender, EventArgs e)
            {
                FilterBox.Focus();
            }

            /// <summary>
            /// Without a selection, a list holding exactly one item acts on that item; otherwise
            /// nothing happens. Rule rows and unmanaged rows are confirmed in separate ConfirmFixes
            /// calls, and the list is refreshed once if either call reports a change.
            /// </summary>
            public void OnChangeClicked(object sender, EventArgs e)
            {
                List<ListViewItem> items;
                if (RuleList.SelectedItems.Count <= 0)
                {
                    List<ListViewItem> single;
                    if (RuleList.Items.Count != 1)
                    {
                        single = new List<ListViewItem>();
                    }
                    else
                    {
                        List<ListViewItem> list = new List<ListViewItem>();
                        list.Add(RuleList.Items[0]);
                        single = list;
                    }
                    items = single;
                }
                else
                {
                    items = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<ListViewItem>(RuleList.SelectedItems));
                }
                if (items.Count == 0)
                {
                    return;
                }
                IEnumerable<ListViewItem> ruleItems = System.Linq.Enumerable.Where<ListViewItem>(items, IsRuleItem);
                List<FwRule> rules = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select<ListViewItem, FwRule>(ruleItems, GetRule));
                bool changed = false;
                if (rules.Count > 0 && Context.Main2.ConfirmFixes(FormHost.Form, rules))
                {
                    changed = true;
                    // Both callbacks run after a rule change, because a fix can add and remove
                    // firewall rules.
                    OnRuleApplied();
                    OnRuleRemoved();
                }
                List<ListViewItem> unmanaged = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where<ListViewItem>(items, IsUnmanagedItem));
                if (unmanaged.Count > 0 && Context.Main2.ConfirmFixes(FormHost.Form, System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select<ListViewItem, string[]>(unmanaged, BuildNameRow))))
                {
                    changed = true;
                }
                if (changed)
                {
                    RefreshRequested();
                }
            }

            /// <summary>
            /// Returns the single selected item, or the only item when nothing is selected. A
            /// multi-selection, or no selection among several items, gives null.
            /// </summary>
            public ListViewItem GetSelectedItem()
            {
                return (RuleList.SelectedItems.Count == 1) ? RuleList.SelectedItems[0] : ((RuleList.SelectedItems.Count == 0 && RuleList.Items.Count == 1) ? RuleList.Items[0] : null);
            }

            /// <summary>
            /// Dispatches on the row tag: FwRule opens the rule editor, "check" prompts for the
            /// file in the path column, and null opens the outbound dialog. A "trusted" row does
            /// nothing. The list refreshes only when the opened dialog reports a change.
            /// </summary>
            public void ChangeSelected()
            {
                ListViewItem item = SelectedItemGetter();
                if (item == null)
                {
                    return;
                }
                if (item.Tag is FwRule)
                {
                    if (Context.Main2.EditRule(FormHost.Form, (FwRule)item.Tag))
                    {
                        OnRuleApplied();
                        OnRuleRemoved();
                        RefreshRequested();
                        return;
                    }
                }
                else if ("check".Equals(item.Tag))
                {
                    if (Context.Main2.PromptForFile(item.SubItems[2].Text, FormHost.Form))
                    {
                        RefreshRequested();
                        return;
                    }
                }
                else
                {
                    object tag = item.Tag;
                    if (tag == null && Context.Main2.ShowOutboundDialog(FormHost.Form, item.SubItems[2].Text))
                    {
                        RefreshRequested();
                    }
                }
            }

            public void OnListDoubleClick(object sender, EventArgs e)
            {
                ListEdited();
            }

            public void OnListSelectionChanged(object sender, EventArgs e)
            {
                ListEdited();
            }

            /// <summary>
            /// Acts only on selected rows that pass IsUntrustedItem, and stops when
            /// BlockIfViewerMode returns true. Paths are de-duplicated ignoring case, and the
            /// confirmation lists at most 15: eighteen paths show 15 plus "... (3 more)".
            /// </summary>
            public void OnBlockClicked(object sender, EventArgs e)
            {
                MainForm.AllowListController.BlockSelection selection = new MainForm.AllowListController.BlockSelection();
                selection.Controller = this;
                selection.WindowRef = FormHost;
                selection.State = Context;
                IEnumerable<ListViewItem> selected = System.Linq.Enumerable.Cast<ListViewItem>(RuleList.SelectedItems);
                List<ListViewItem> items = System.Linq.Enumerable.ToList<ListViewItem>(System.Linq.Enumerable.Where<ListViewItem>(selected, IsUntrustedItem));
                if (items.Count == 0 || Context.Main2.BlockIfViewerMode())
                {
                    return;
                }
                List<string> paths = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct<string>(System.Linq.Enumerable.Select<ListViewItem, string>(items, GetPathText), StringComparer.OrdinalIgnoreCase));
                if (MessageDialogs.ShowWithDetails(FormHost.Form, "Block - no network access, not asked again:\n\n- " + string.Join("\n- ", Enumerable.ToArray(Enumerable.Take<string>(paths, 15))) + (paths.Count > 15 ? "\n- ... (" + (paths.Count - 15) + " more)" : "") + "\n\nUndo here: select it > Change... or Remove (ask again).", "Block", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, "Block") != DialogResult.OK)
                {
                    return;
                }
                // Paths whose scope change fails are collected here, reported afterwards and left
                // out of MarkChecked, so only blocked programs leave the check list.
                selection.ExcludeList = new List<string>();
                foreach (string path in paths)
                {
                    if (!Context.Main2.SetOutboundScope(path, false, true, false, null, "always"))
                    {
                        selection.ExcludeList.Add(path);
                    }
                }
                TrafficChecker.MarkChecked(System.Linq.Enumerable.Where<string>(paths, selection.NotInExcludeList));
                if (selection.ExcludeList.Count > 0)
                {
                    MessageDialogs.Show(FormHost.Form, "Not changed:\n- " + string.Join("\n- ", selection.ExcludeList.ToArray()), "Block", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                // The status count subtracts the failures. For example, five paths with one
                // failure report four programs blocked.
                Context.Main2.statusLabel.Text = "outbound: " + (paths.Count - selection.ExcludeList.Count) + " program(s) blocked";
                RefreshRequested();
            }

            /// <summary>
            /// Acts only on a single check row, or the sole row in the list, and trusts the file
            /// named in its path column.
            /// </summary>
            public void OnCheckDoubleClick(object sender, EventArgs e)
            {
                ListViewItem item = SelectedItemGetter();
                if (item != null && "check".Equals(item.Tag))
                {
                    if (Context.Main2.TrustFile(item.SubItems[2].Text, FormHost.Form))
                    {
                        RefreshRequested();
                    }
                }
            }

            public MainForm.AllowWindowRef FormHost;

            public MainForm.AllowListState Context;

            public ListView RuleList;

            public TextBox FilterBox;

            public Label CountLabel;

            public CheckBox ShowWindowsRules;

            public Action ListRefreshed;

            public List<FwRule> Rules;

            public Action OnRuleApplied;

            public Label NotesLabel;

            public Action OnRuleRemoved;

            public Color RuleColor;

            /// <summary>
            /// Invoked without a null check after every successful action, so it must be set before
            /// any handler runs.
            /// </summary>
            public Action RefreshRequested;

            public ActionBar Firewall;

            public Button AddButton;

            public Button EditButton;

            /// <summary>
            /// Used by ChangeSelected and OnCheckDoubleClick to choose the row they act on;
            /// GetSelectedItem fits this shape.
            /// </summary>
            public Func<ListViewItem> SelectedItemGetter;

            /// <summary>
            /// Called on both double-click and selection change.
            /// </summary>
            public Action ListEdited;

            public Button CreateButton;

            public Button ConfirmButton;

            public Button ApplyButton;

            public AiChatForm Dialog;
        }
    }
}
