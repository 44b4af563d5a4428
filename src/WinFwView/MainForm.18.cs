/*
 * Builds the main window's rule actions: editing, enabling, deleting and adding firewall rules,
 * banning addresses, exporting the policy, and filling and filtering the rule list. Every action
 * that changes rules first checks BlockIfViewerMode. After a change it calls ReloadRules2, which
 * refills `_allRules` and `RulesCache` and then redraws the list through RefreshRuleList. The
 * duplicate and old-version cleanups run in three steps: a scan on a background thread, a dialog
 * with a ticked list, and removal on another background thread. Long work raises the shared busy
 * count through ChangeBusyCount. Command-line changes go through netsh or PowerShell child
 * processes with hidden windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using App;
using App.Controls;
using Firewall;

namespace WinFwView
{
	public partial class MainForm : Form
	{
		private void EditRule()
		{
			if (this.BlockIfViewerMode())
			{
				return;
			}
			FwRule numArray = GetSelectedRule();
			if (numArray == null)
			{
				return;
			}
			// The dialog edits this rule, and Apply returns null on success or an error text. The
			// list is reloaded after OK whether the apply worked or failed.
			FwRule fwRule = numArray;
			using (RuleDialog ruleDialog = new RuleDialog(fwRule, this.AddBanOnly))
			{
				if (ruleDialog.ShowDialog(this) == DialogResult.OK)
				{
					string str = ruleDialog.Apply();
					this.statusLabel.Text = (str == null ? "rule updated" : string.Concat("update failed: ", str));
					this.ReloadRules2();
				}
			}
		}

		private void SetRuleEnabled(bool A_0)
		{
			if (this.BlockIfViewerMode())
			{
				return;
			}
			FwRule p = this.GetSelectedRule();
			if (p == null)
			{
				return;
			}
			// Enabling an outbound Allow rule for lsass is refused unless its remote scope is
			// LAN-only or it is a Ttk rule. Disabling never takes this branch, so such a rule can
			// always be switched off.
			if (A_0 && p.Action == "Allow" && p.Dir == "Out" && OutboundGuard.IsLsass(p.Program) && !OutboundGuard.LanScopeOnly(p.RemoteIp) && !FirewallHelper.IsTtkRule(p))
			{
				this.statusLabel.Text = string.Concat("rule \"", p.Name, "\" not enabled: lsass holds the sign-in credentials - Quametix never lets it reach the internet.");
				MessageDialogs.Show(this, "lsass holds the sign-in credentials - Quametix never lets it reach the internet.\n\nEdit the rule first: remote address Local Subnet (LAN), your domain controllers, or LAN / VPN addresses.", "Enable rule", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			else
			{
				string str = FirewallHelper.SetRuleEnabled(p, A_0);
				// Passing null makes FindScheduleText look up the schedules itself. A non-null
				// result means an Hours of Use schedule will switch this rule again.
				string str1 = HoursOfUseService.FindScheduleText(p, null);
				ToolStripStatusLabel toolStripStatusLabel = this.statusLabel;
				object[] name;
				if (str != null)
				{
					name = new object[] { "could not change the rule: ", str };
					toolStripStatusLabel.Text = string.Concat(name);
				}
				else
				{
					// Slots 7 and 8 are filled below. For example: rule "Web" (TCP, In) enabled -
					// Hours of Use (…) switches it again at its next on / off time.
					name = new object[] { "rule \"", p.Name, "\" (", p.Protocol, ", ", p.Dir, ") ", null, null };
					name[7] = (A_0 ? "enabled" : "disabled");
					name[8] = ((object)str1 == null ? "" : string.Concat(" - Hours of Use (", str1, ") switches it again at its next on / off time"));
					toolStripStatusLabel.Text = string.Concat(name);
				}
				this.ReloadRules2();
			}
		}

		private void DeleteRule()
		{
			if (this.BlockIfViewerMode())
			{
				return;
			}
			FwRule fwRule = this.GetSelectedRule();
			if (fwRule == null)
			{
				return;
			}
			// The count includes this rule, so with num = 3 the prompt says 2 other rules with the
			// same name are kept. A single match adds no note.
			int num = FirewallHelper.CountRulesNamed(fwRule.Name);
			// The local port is shown only when it is non-empty and not "Any".
			string str = string.Concat("Delete the rule \"", fwRule.Name, "\" (", fwRule.Dir, ", ", fwRule.Protocol, (fwRule.LocalPort.Length > 0 && fwRule.LocalPort != "Any" ? string.Concat(" ", fwRule.LocalPort) : ""), ")?", (num > 1 ? string.Concat("\n\n", num - 1, " other rule(s) with the same name are kept.") : ""));
			if (MessageDialogs.ShowWithDetails((IWin32Window)null, str, "Delete rule", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, "Delete rule") != DialogResult.Yes)
			{
				return;
			}
			string str1 = FirewallHelper.DeleteRule(fwRule);
			this.statusLabel.Text = (str1 == null ? "rule deleted" : string.Concat("could not delete the rule: ", str1));
			this.ReloadRules2();
		}

		private void RunNetsh(string A_0)
		{
			// The command is recorded before netsh runs, so it is recorded even if the start
			// fails.
			OwnChangeTracker.TrackCommand(A_0);
			try
			{
				ProcessStartInfo processStartInfo = new ProcessStartInfo("netsh", A_0)
				{
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true
				};
				using (Process process = Process.Start(processStartInfo))
				{
					// Standard output and standard error are read to the end, one after the other,
					// before waiting. On a non-zero exit code their combined, trimmed text becomes
					// the status message.
					string str = (string.Concat(process.StandardOutput.ReadToEnd(), process.StandardError.ReadToEnd())).Trim();
					process.WaitForExit();
					this.statusLabel.Text = (process.ExitCode == 0 ? "done" : str);
				}
			}
			catch (Exception exception)
			{
				this.statusLabel.Text = exception.Message;
			}
		}

		private void ScanDuplicates()
		{
			if (this.BlockIfViewerMode())
			{
				return;
			}
			// The busy count is raised here and not lowered in this method. GroupRulesByName runs
			// on a background thread, so the window stays responsive while it works.
			this.ChangeBusyCount(true);
			this.statusLabel.Text = "scanning for duplicates...";
			Thread thread = new Thread(this.GroupRulesByName)
			{
				IsBackground = true
			};
			thread.Start();
		}

		private void ScanAppVersions()
		{
			if (this.BlockIfViewerMode())
			{
				return;
			}
			// As with ScanDuplicates, the count goes up here, and FindConflictingRules runs off
			// the UI thread as a background thread that does not keep the process alive.
			this.ChangeBusyCount(true);
			this.statusLabel.Text = "scanning app versions...";
			Thread thread = new Thread(this.FindConflictingRules)
			{
				IsBackground = true
			};
			thread.Start();
		}

		/// <summary>
		/// Every ParsePattern match is replaced with "#" and the result is lowercased, so strings
		/// that differ only in the matched parts or in case give the same key. Null gives an empty
		/// string.
		/// </summary>
		private static string NormalizeAppKey(string A_0)
		{
			return (A_0 == null ? "" : ParsePattern.Replace(A_0, "#").ToLowerInvariant());
		}

		private static Version ParseVersion(string A_0)
		{
			if (string.IsNullOrEmpty(A_0))
			{
				return null;
			}
			// Only the first match is used.
			Match match = ParsePattern.Match(A_0);
			if (!match.Success)
			{
				return null;
			}
			string value = match.Value;
			Version ver = null;
			// Version.TryParse needs at least two components, so a one-part match such as "12" is
			// tried as "12.0". A result that still fails to parse gives null.
			return (!Version.TryParse(value.Split(new char[] { '.' }).Length >= 2 ? match.Value : string.Concat(match.Value, ".0"), out ver) ? null : ver);
		}

		/// <summary>
		/// Shows the old-version cleanup dialog, with one pre-ticked row per conflict group. An
		/// empty list only shows a message.
		/// </summary>
		private void ComputeRulesHash(System.Collections.Generic.List<MainForm.ConflictGroup> A_0)
		{
			if (A_0.Count == 0)
			{
				MessageDialogs.Show("No old app-version rules found.", "Clean up old versions");
				return;
			}
			Form form = new Form()
			{
				Text = "Clean up old app-version rules",
				Width = 640,
				Height = 440,
				MinimumSize = new Size(480, 320),
				StartPosition = FormStartPosition.CenterParent,
				FormBorderStyle = FormBorderStyle.Sizable,
				MaximizeBox = true
			};
			MainForm.DialogHolder mvVar = new MainForm.DialogHolder();
			mvVar.Dialog = form;
			// The form is captured before the try block, so the finally block disposes it however
			// the dialog closes.
			Form form1 = mvVar.Dialog;
			try
			{
				// The click handler lives on this helper object, which holds the dialog holder,
				// this form and the list view. OK can then read the ticked rows after the dialog
				// is built.
				MainForm.ListViewDialogHandler mwVar = new MainForm.ListViewDialogHandler();
				mwVar.host = mvVar;
				mwVar.owner = this;
				mvVar.Dialog.Font = DialogFrame.Body;
				mvVar.Dialog.BackColor = Color.White;
				mvVar.Dialog.ForeColor = DialogFrame.TextColor;
				Label label = new Label()
				{
					Text = "These apps have rules for several version folders. Ticked ones keep only the\nNEWEST version and remove the older-version rules. Nothing else is touched.",
					Dock = DockStyle.Top,
					Height = 44,
					Padding = new Padding(10, 8, 0, 0)
				};
				mwVar.listView = new ListView()
				{
					Dock = DockStyle.Fill,
					View = View.Details,
					CheckBoxes = true,
					FullRowSelect = true,
					GridLines = true
				};
				HookListKeyDown(mwVar.listView);
				mwVar.listView.Columns.Add("App / rule name", 180);
				mwVar.listView.Columns.Add("Versions", 70);
				mwVar.listView.Columns.Add("Remove", 70);
				mwVar.listView.Columns.Add("Keeping (newest)", 300);
				foreach (MainForm.ConflictGroup gn in A_0)
				{
					// The cells come from Name2, Pid, Occurrences and Path, in the order of the
					// four columns. The whole group is kept in Tag.
					ListViewItem listViewItem = new ListViewItem(new string[] { gn.Name2, gn.Pid.ToString(), gn.Occurrences.ToString(), gn.Path });
					listViewItem.Checked = true;
					listViewItem.Tag = gn;
					mwVar.listView.Items.Add(listViewItem);
				}
				Button button = new Button()
				{
					Text = "Clean selected",
					Width = 120
				};
				Button button1 = button;
				// Cancel closes the dialog through its DialogResult without a handler. Clean
				// selected has none, so only OnOkClicked decides what happens.
				Button button2 = new Button()
				{
					Text = "Cancel",
					Width = 90,
					DialogResult = DialogResult.Cancel
				};
				Button button3 = button2;
				button1.Click += new EventHandler(mwVar.OnOkClicked);
				MainForm.LayoutCleanupDialog(mvVar.Dialog, "list", "Removes the rules of old program versions - the newest version keeps its rules.", label, mwVar.listView, button1, button3);
				mvVar.Dialog.ShowDialog(this);
			}
			finally
			{
				if (form1 != null) form1.Dispose();
			}
		}

		/// <summary>
		/// Hands the chosen conflict groups to OldRuleRemover and runs RemoveOldRules on a
		/// background thread. The busy count is raised before the thread starts.
		/// </summary>
		private void CopyReport(System.Collections.Generic.List<MainForm.ConflictGroup> A_0)
		{
			MainForm.OldRuleRemover mxVar = new MainForm.OldRuleRemover();
			mxVar.groups = A_0;
			mxVar.owner = this;
			this.ChangeBusyCount(true);
			this.statusLabel.Text = "removing old-version rules...";
			Thread thread = new Thread(mxVar.RemoveOldRules)
			{
				IsBackground = true
			};
			thread.Start();
		}

		/// <summary>
		/// Shows the duplicate-cleanup dialog, with one pre-ticked row per AppGroup. An empty list
		/// only shows a message.
		/// </summary>
		private void ComputeRulesHash(System.Collections.Generic.List<MainForm.AppGroup> A_0)
		{
			if (A_0.Count == 0)
			{
				MessageDialogs.Show("No duplicate app rules found.", "Clean up duplicate rules");
				return;
			}
			Form form1 = new Form()
			{
				Text = "Clean up duplicate rules",
				Width = 560,
				Height = 440,
				MinimumSize = new Size(420, 320),
				StartPosition = FormStartPosition.CenterParent,
				FormBorderStyle = FormBorderStyle.Sizable,
				MaximizeBox = true
			};
			MainForm.DialogHolder myVar = new MainForm.DialogHolder();
			myVar.Dialog = form1;
			try
			{
				MainForm.DuplicatesDialogState mzVar = new MainForm.DuplicatesDialogState();
				mzVar.host = myVar;
				mzVar.owner = this;
				myVar.Dialog.Font = DialogFrame.Body;
				myVar.Dialog.BackColor = Color.White;
				myVar.Dialog.ForeColor = DialogFrame.TextColor;
				Label label = new Label()
				{
					Text = "These rules exist several times with exactly the same settings. Ticked ones keep ONE copy of each\n(an enabled one); rules that only share the name (e.g. TCP and UDP) are all kept. Windows store/system rules are not touched.",
					Dock = DockStyle.Top,
					Height = 40,
					Padding = new Padding(10, 8, 0, 0)
				};
				mzVar.listView = new ListView()
				{
					Dock = DockStyle.Fill,
					View = View.Details,
					CheckBoxes = true,
					FullRowSelect = true,
					GridLines = true
				};
				HookListKeyDown(mzVar.listView);
				mzVar.listView.Columns.Add("Program / rule name", 300);
				// Both count columns use DefaultScanGapSec as their width.
				mzVar.listView.Columns.Add("Copies", DefaultScanGapSec);
				mzVar.listView.Columns.Add("Extra", DefaultScanGapSec);
				mzVar.listView.Columns.Add("Direction", 90);

				foreach (MainForm.AppGroup gm in A_0)
				{
					ListViewItem listViewItem = new ListViewItem(new string[] { gm.Address, gm.PortCount.ToString(), gm.MaxPort.ToString(), gm.Label });
					listViewItem.Checked = true;
					// Unlike the old-version dialog, Tag holds only the Address string, not the
					// group.
					listViewItem.Tag = gm.Address;
					mzVar.listView.Items.Add(listViewItem);
				}

				Button button = new Button()
				{
					Text = "Clean selected",
					Width = 120
				};
				Button button1 = button;
				Button button2 = new Button()
				{
					Text = "Cancel",
					Width = 90,
					DialogResult = DialogResult.Cancel
				};
				Button button3 = button2;
				button1.Click += new EventHandler(mzVar.OnOkClicked);
				MainForm.LayoutCleanupDialog(myVar.Dialog, "list", "Removes exact copies of rules - one of each stays.", label, mzVar.listView, button1, button3);
				myVar.Dialog.ShowDialog(this);
			}
			finally
			{
				if (myVar.Dialog != null) myVar.Dialog.Dispose();
			}
		}

		/// <summary>
		/// Lays out both cleanup dialogs: a header with the icon key, title and subtitle; the
		/// explanation label; the list; and a button bar with Cancel and the styled OK button.
		/// </summary>
		private static void LayoutCleanupDialog(Form A_0, string A_1, string A_2, Label A_3, ListView A_4, Button A_5, Button A_6)
		{
			MainForm.DialogLayoutState naVar = new MainForm.DialogLayoutState();
			naVar.form = A_0;
			naVar.label = A_3;
			naVar.panel = DialogFrame.CreateHeader(A_1, naVar.form.Text, A_2);
			ActionBar p = DialogFrame.CreateBar();
			// Line breaks are flattened because the label's height is managed by ResizeLabel,
			// which is called now and again on every form resize.
			naVar.label.Text = naVar.label.Text.Replace("\n", " ");
			naVar.label.Padding = new Padding(Theme.ScaleToPixels(20f), Theme.ScaleToPixels(10f), Theme.ScaleToPixels(20f), Theme.ScaleToPixels(8f));
			naVar.refresh = new Action(naVar.ResizeLabel);
			DialogFrame.StyleButton(A_5, Phase.Starting);
			p.AddRight(A_6);
			p.AddRight(A_5);
			// The Fill list is added first. WinForms docks later-added controls first, so the
			// header, label and bar take their edges before the list fills what is left.
			naVar.form.Controls.Add(A_4);
			naVar.form.Controls.Add(naVar.label);
			naVar.form.Controls.Add(naVar.panel);
			naVar.form.Controls.Add(p);
			DialogFrame.ApplyTheme(naVar.form);
			naVar.label.ForeColor = DialogFrame.TextColor;
			naVar.refresh();
			naVar.form.Resize += new EventHandler(naVar.OnResize);
			DialogFrame.FitToScreen(naVar.form);
		}

		/// <summary>
		/// Starts DuplicateRemover on a background thread with the given rule names. The busy count
		/// is raised first.
		/// </summary>
		private void ComputeRulesHash(System.Collections.Generic.List<string> A_0)
		{
			MainForm.DuplicateRemover nbVar = new MainForm.DuplicateRemover();
			nbVar.rules = A_0;
			nbVar.owner = this;
			this.ChangeBusyCount(true);
			this.statusLabel.Text = "removing duplicates...";
			Thread thread = new Thread(nbVar.RemoveDuplicates)
			{
				IsBackground = true
			};
			thread.Start();
		}

		private static void RunPowerShell(string A_0)
		{
			try
			{
				// Embedded double quotes are backslash-escaped so the script survives being
				// wrapped in quotes for -Command.
				ProcessStartInfo processStartInfo = new ProcessStartInfo("powershell", string.Concat("-NoProfile -ExecutionPolicy Bypass -Command \"", A_0.Replace("\"", "\\\""), "\""))
				{
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true
				};
				using (Process process = Process.Start(processStartInfo))
				{
					// The output is drained and thrown away. The method reports nothing back, and
					// the empty catch hides any failure to start the process.
					process.StandardOutput.ReadToEnd();
					process.StandardError.ReadToEnd();
					process.WaitForExit();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Null, empty and "Any" all count as an unrestricted field.
		/// </summary>
		private static bool IsAnyValue(string A_0)
		{
			return (string.IsNullOrEmpty(A_0) ? true : A_0 == "Any");
		}

		private void AddRule()
		{
			if (this.BlockIfViewerMode())
			{
				return;
			}
			string str = null;
			Action<string, char, string> d = new Action<string, char, string>(this.AddBanAndRefreshGrid);
			// A new rule starts as a blocked inbound TCP rule with empty fields.
			// AddBanAndRefreshGrid is passed in as the dialog's ban callback.
			using (RuleDialog ruleDialog = new RuleDialog("Blocked", "Inbound", "TCP", "", "", "", "", d))
			{
				if (ruleDialog.ShowDialog(this) == DialogResult.OK)
				{
					str = ruleDialog.Apply();
					this.statusLabel.Text = (str == null ? "rule created" : string.Concat("rule failed: ", str));
					if (str == null)
					{
						// Unlike EditRule, the list is reloaded only when Apply succeeds.
						this.ReloadRules2();
					}
				}
			}
		}

		private void BanIpAddress()
		{
			if (this.BlockIfViewerMode())
			{
				return;
			}
			// PromptForText returns null on Cancel, so a cancelled or empty entry adds nothing.
			string str = MainForm.PromptForText("Ban IP address", "Enter the IP to ban (1 week):");
			if (!string.IsNullOrEmpty(str))
			{
				// The address is trimmed before it is stored. Then the "bans" node is selected and
				// the ban list refreshed so the new entry shows.
				banStore.Add(str.Trim(), 'w', "Added manually");
				this.SelectTreeNode("bans");
				this.RefreshBanList();
			}
		}

		/// <summary>
		/// Shows a small modal text prompt. It returns the typed text on OK, even when empty, and
		/// null on any other close.
		/// </summary>
		private static string PromptForText(string A_0, string A_1)
		{
			Form form = new Form()
			{
				Text = A_0,
				Width = 420,
				Height = 150,
				FormBorderStyle = FormBorderStyle.FixedDialog,
				StartPosition = FormStartPosition.CenterParent,
				MaximizeBox = false,
				MinimizeBox = false
			};
			Form form1 = form;
			try
			{
				DialogFrame n = DialogFrame.Create(form1, "shield", A_0, "Bans an address by hand - Quametix blocks it for one week.");
				Control.ControlCollection controls = form1.Controls;
				Label label = new Label()
				{
					Text = A_1,
					Left = 12,
					Top = 12,
					Width = 380
				};
				controls.Add(label);
				TextBox textBox = new TextBox()
				{
					Left = 12,
					Top = 38,
					Width = 380
				};
				TextBox textBox1 = textBox;
				Button button = new Button()
				{
					Text = "OK",
					DialogResult = DialogResult.OK,
					Left = 170,
					Top = 70,
					Width = 75
				};
				Button button1 = button;
				Button button2 = new Button()
				{
					Text = "Cancel",
					DialogResult = DialogResult.Cancel,
					Left = 255,
					Top = 70,
					Width = 75
				};
				Button button3 = button2;
				form1.Controls.Add(textBox1);
				form1.Controls.Add(button1);
				form1.Controls.Add(button3);
				// Enter triggers OK and Escape triggers Cancel.
				form1.AcceptButton = button1;
				form1.CancelButton = button3;
				DialogFrame n1 = n;
				Control[] buttonControlArray = new Control[] { button3, button1 };
				n1.AddTrailingButtons(buttonControlArray);
				// The DialogFrame is switched to bare mode before Layout runs.
				n.IsBare = true;
				n.Layout();
				return (form1.ShowDialog() != DialogResult.OK ? null : textBox1.Text);
			}
			finally
			{
				if (form1 != null) form1.Dispose();
			}
		}

		/// <summary>
		/// Selects the first node, in depth-first order, whose Tag equals the key, then shows that
		/// key's panel. Nothing happens when no node matches.
		/// </summary>
		private void SelectTreeNode(string A_0)
		{
			foreach (TreeNode nodes in this.navTree.Nodes)
			{
				TreeNode treeNode = this.FindTreeNode(nodes, A_0);
				if (treeNode == null)
				{
					continue;
				}
				// IsAlertDismissed is true only while SelectedNode is being assigned. The finally
				// block resets it even if a selection handler throws.
				this.IsAlertDismissed = true;
				try
				{
					this.navTree.SelectedNode = treeNode;
				}
				finally
				{
					this.IsAlertDismissed = false;
				}
				this.ShowPanelFor(A_0);
				return;
			}
		}

		private TreeNode FindTreeNode(TreeNode A_0, string A_1)
		{
			// A node whose Tag is not a string compares as null, so it matches only a null key.
			if (A_0.Tag as string == A_1)
			{
				return A_0;
			}
			foreach (TreeNode nodes in A_0.Nodes)
			{
				TreeNode treeNode = this.FindTreeNode(nodes, A_1);
				if (treeNode != null)
				{
					return treeNode;
				}
			}
			return null;
		}

		private void ExportRules()
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog()
			{
				Filter = "WFW policy (*.wfw)|*.wfw",
				FileName = "firewall-rules.wfw"
			};
			SaveFileDialog saveFileDialog1 = saveFileDialog;
			try
			{
				if (saveFileDialog1.ShowDialog(this) == DialogResult.OK)
				{
					try
					{
						// The chosen path is quoted so that paths with spaces stay one netsh
						// argument.
						ProcessStartInfo processStartInfo = new ProcessStartInfo("netsh", string.Concat("advfirewall export \"", saveFileDialog1.FileName, "\""))
						{
							UseShellExecute = false,
							CreateNoWindow = true
						};
						
						using (Process process = Process.Start(processStartInfo))
						{
							process.WaitForExit();
						}
						// The status is set once the netsh process has exited. Only exceptions
						// from starting it reach the failure message.
						this.statusLabel.Text = "exported";
					}
					catch (Exception exception)
					{
						this.statusLabel.Text = string.Concat("export failed: ", exception.Message);
					}
				}
			}
			finally
			{
				if (saveFileDialog1 != null) saveFileDialog1.Dispose();
			}
		}

		/// <summary>
		/// Maps an adapter type to a label: wireless to "Wireless", PPP and tunnel to
		/// "RemoteAccess", and loopback to an empty string. Every other type gets "LAN".
		/// </summary>
		private static string InterfaceTypeLabel(NetworkInterfaceType A_0)
		{
			switch (A_0)
			{
				case NetworkInterfaceType.Wireless80211:
				{
					return "Wireless";
				}
				case NetworkInterfaceType.Ppp:
				case NetworkInterfaceType.Tunnel:
				{
					return "RemoteAccess";
				}
				case NetworkInterfaceType.Loopback:
				{
					return "";
				}
			}
			return "LAN";
		}

		private void ReloadRules2()
		{
			try
			{
				this.ChangeBusyCount(true);
				this.Cursor = Cursors.WaitCursor;
				// The full list is kept in `_allRules`. RulesCache holds only the rules matching
				// MatchesScope while a filter value is set.
				System.Collections.Generic.List<FwRule> fwRules = FirewallRules.List();
				this._allRules = fwRules;
				MainForm _ = this;
				_.RulesCache = (!string.IsNullOrEmpty(_.LastSelectedRule) ? Enumerable.ToList<FwRule>(Enumerable.Where<FwRule>(fwRules, new Func<FwRule, bool>(this.MatchesScope))) : fwRules);
				// The list view is redrawn only while its panel is visible. Otherwise the cache is
				// ready for the next time it is shown.
				if (_.ContentPanel.Visible)
				{
					_.RefreshRuleList();
				}
				_.statusLabel.Text = "rules updated";
			}
			catch
			{
			}
			finally
			{
				// Any exception is swallowed and the earlier status is kept. This finally block
				// still lowers the busy count and restores the cursor.
				this.ChangeBusyCount(false);
				this.Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Applies a rule filter at once from the rules already loaded, or shows "loading rules..."
		/// when there are none yet. In both cases it then starts a background refresh.
		/// </summary>
		private void FilterRules(string A_0)
		{
			MainForm.AppliesToFilter ndVar = new MainForm.AppliesToFilter();
			ndVar.ruleName = A_0;
			this.LastSelectedRule = ndVar.ruleName;
			if (this._allRules.Count > 0)
			{
				MainForm mainForm = this;
				// An empty filter makes RulesCache the same list object as `_allRules`, not a
				// copy.
				mainForm.RulesCache = (!string.IsNullOrEmpty(ndVar.ruleName) ? Enumerable.ToList<FwRule>(Enumerable.Where<FwRule>(this._allRules, new Func<FwRule, bool>(ndVar.Matches))) : this._allRules);
				this.RefreshRuleList();
			}
			else
			{
				this.statusLabel.Text = "loading rules...";
			}
			this.StartBackgroundRefresh();
		}

		/// <summary>
		/// Starts from the rule count and folds in the hash of each rule's name, enabled, action,
		/// remote IP, local port and program as h = h * 31 + hash. An empty list gives "0", and
		/// overflow wraps in the default unchecked context.
		/// </summary>
		private static string ComputeRulesHash(System.Collections.Generic.List<FwRule> A_0)
		{
			long count = (long)A_0.Count;
			foreach (FwRule fwRule in A_0)
			{
				long num = (long)(count * 31);
				string[] nameArray = new string[] { fwRule.Name ?? "", "|", fwRule.Enabled, "|", fwRule.Action, "|", fwRule.RemoteIp, "|", fwRule.LocalPort, "|", fwRule.Program };
				count = num + (long)(string.Concat(nameArray).GetHashCode());
			}
			return count.ToString();
		}

		private void StartBackgroundRefresh()
		{
			// IsParsing keeps a second refresh thread from starting while one is running. This
			// method sets the flag and never clears it.
			if (this.IsParsing)
			{
				return;
			}
			this.IsParsing = true;
			this.ChangeBusyCount(true);
			Thread thread = new Thread(this.RefreshRuleSummary)
			{
				IsBackground = true
			};
			thread.Start();
		}

		private void RefreshRuleList()
		{
			// The selected tab's text chooses the protocol filter, and "ALL" is used when there is
			// no tab control or no selected tab.
			string str = (this.MainTabs != null && this.MainTabs.SelectedTab != null ? this.MainTabs.SelectedTab.Text : "ALL");
			// The scroll position is saved before the items are rebuilt and restored afterwards,
			// so a refresh does not jump to the top.
			int num = GetTopIndex(this.ScansList);
			// The sort uses the current column text, then the rule name, both case-insensitive,
			// then the direction. Descending order reverses the whole chain.
			IOrderedEnumerable<FwRule> fwRules = Enumerable.ThenBy<FwRule, string>(Enumerable.ThenBy<FwRule, string>(Enumerable.OrderBy<FwRule, string>(this.RulesCache, new Func<FwRule, string>(this.GetColumnText), StringComparer.OrdinalIgnoreCase), new Func<FwRule, string>(GetRuleNameText), StringComparer.OrdinalIgnoreCase), new Func<FwRule, string>(GetRuleDirection));
			IEnumerable<FwRule> fwRules1 = (this.sortAscending ? fwRules : Enumerable.Reverse<FwRule>(fwRules));
			System.Collections.Generic.List<HoursOfUseService.ScheduledRule> ahrs = HoursOfUseService.GetRules();
			this.ScansList.BeginUpdate();
			this.ScansList.Items.Clear();
			foreach (FwRule fwRule in fwRules1)
			{
				if (!MainForm.MatchesProtocol(str, fwRule.Protocol))
				{
					continue;
				}
				// While IsAscending is set and a filter value exists, only rules whose interface
				// types contain "Any" are shown. An empty interface list counts as "Any".
				if (this.IsAscending && !string.IsNullOrEmpty(this.LastSelectedRule))
				{
					string str1 = (string.IsNullOrEmpty(fwRule.InterfaceTypes) ? "Any" : fwRule.InterfaceTypes);
					if (!(str1.IndexOf("Any", StringComparison.OrdinalIgnoreCase) >= 0))
					{
						continue;
					}
				}
				bool flag = (fwRule.Name ?? "").StartsWith("Quametix", StringComparison.OrdinalIgnoreCase);
				// Column 1 shows only rules named with the Quametix prefix and column 2 only the
				// others; any other value shows both.
				if (this.SortColumn == 1 && !flag)
				{
					continue;
				}
				if (this.SortColumn == 2 && flag)
				{
					continue;
				}
				bool flag1 = string.Equals(fwRule.Action, "Block", StringComparison.OrdinalIgnoreCase);
				bool flag2 = string.Equals(fwRule.Enabled, "No", StringComparison.OrdinalIgnoreCase);
				// The schedules are fetched once per refresh and passed in for each rule. The
				// lookup is skipped when there are none.
				string str2 = (ahrs.Count == 0 ? null : HoursOfUseService.FindScheduleText(fwRule, ahrs));
				// The columns are action, number, resolved app name, description plus any hours,
				// enabled, profiles, program and user.
				ListViewItem listViewItem = new ListViewItem(new string[] { (flag1 ? "Block" : "Allow"), fwRule.Num.ToString(), AppName.Resolve(fwRule.Name), string.Concat(MainForm.DescribeRule(fwRule), (str2 != null ? string.Concat("   [Hours: ", str2, "]") : "")), fwRule.Enabled, fwRule.Profiles, fwRule.Program, (string.IsNullOrEmpty(fwRule.User) ? "" : fwRule.User) })
				{
					// The color and icon come from the disabled and block flags. Icons 0 to 3 are
					// enabled allow, enabled block, disabled allow and disabled block; disabled
					// rules get the neutral color.
					UseItemStyleForSubItems = true,
					ForeColor = (flag2 ? Palette.NeutralColor : (flag1 ? Palette.BadColor : Palette.GoodColor)),
					ImageIndex = (flag2 ? (flag1 ? 3 : 2) : (flag1 ? 1 : 0))
				};
				if (str2 != null)
				{
					listViewItem.ToolTipText = string.Concat("Hours of Use: ", str2, " (this computer's clock) - Quametix switches this rule on within these hours and off outside them.");
				}
				this.ScansList.Items.Add(listViewItem);
			}
			SetTopIndex(this.ScansList, num);
			this.ScansList.EndUpdate();
			// The counts are taken from the rows actually shown. For example, 5 of 12 rules with 2
			// blocked and 1 disabled reads: Rules: 5 of 12 (allow 3 · block 2 · disabled 1).
			int num1 = 0;
			int num2 = 0;
			foreach (ListViewItem item in this.ScansList.Items)
			{
				if (item.SubItems[0].Text == "Block")
				{
					num1++;
				}
				if (item.SubItems[4].Text != "No")
				{
					continue;
				}
				num2++;
			}
			this.SetStatusText("Rules", string.Concat(new object[] { "Rules: ", this.ScansList.Items.Count, (this.ScansList.Items.Count == this.RulesCache.Count ? "" : string.Concat(" of ", this.RulesCache.Count)), " (allow ", this.ScansList.Items.Count - num1, " · block ", num1, (num2 > 0 ? string.Concat(" · disabled ", num2) : ""), ")" }));
		}

		private static string DescribeRule(FwRule A_0)
		{
			// "Out" gives "-->" and "In" gives "<--". Any other direction gives "<->".
			string str = (string.Equals(A_0.Dir, "Out", StringComparison.OrdinalIgnoreCase) ? "-->" : 
				(string.Equals(A_0.Dir, "In", StringComparison.OrdinalIgnoreCase) ? "<--" : "<->"));
			string str1 = string.Concat(MainForm.AddressLabel(A_0.LocalIp), " [", MainForm.PortLabel(A_0.LocalPort), "]");
			string str2 = string.Concat(MainForm.AddressLabel(A_0.RemoteIp), " [", MainForm.PortLabel(A_0.RemotePort), "]");
			int num = 0;
			// A numeric protocol other than 6 or 17 is shown as its formatted name plus the
			// number. Names, and the numbers 6 and 17, are kept as written.
			string str3 = (!IpProtocolCatalog.TryParseNumber(A_0.Protocol, out num) || num == 6 || num == 17 ? A_0.Protocol : string.Concat(IpProtocolCatalog.FormatProtocol(A_0.Protocol), " ", num));
			string str4 = (string.IsNullOrEmpty(A_0.Protocol) || A_0.Protocol == "Any" ? "  (Any)" : string.Concat("  (", str3, ")"));
			return string.Concat(new string[] { str1, "  ", str, "  ", str2, str4 });
		}

		private static string AddressLabel(string A_0)
		{
			return (string.IsNullOrEmpty(A_0) || A_0 == "Any" ? "All Addresses" : A_0);
		}

		private static string PortLabel(string A_0)
		{
			return (string.IsNullOrEmpty(A_0) || A_0 == "Any" ? "All" : A_0);
		}

		/// <summary>
		/// The tab text is compared with the uppercased protocol, so the "TCP" tab also matches
		/// "tcp". The "ANY" tab shows only unrestricted rules, and every other tab except "ALL"
		/// hides them.
		/// </summary>
		private static bool MatchesProtocol(string A_0, string A_1)
		{
			if (A_0 == "ALL")
			{
				return true;
			}
			A_1 = (A_1 ?? "").ToUpperInvariant();
			bool flag = (A_1 == "" || A_1 == "ANY");
			if (A_0 == "ANY")
			{
				return flag;
			}
			if (flag)
			{
				return false;
			}
			if (A_0 == "MAC Address")
			{
				// "MAC Address" matches "MAC" or the protocol value "0X888E".
				return (A_1 == "MAC" || A_1 == "0X888E");
			}
			if (A_0 == "ICMP")
			{
				if (A_1.StartsWith("ICMP"))
				{
					return true;
				}
				// The ICMP tab takes any name starting with "ICMP" plus the numbers 1 and 58.
				return (A_1 == "1" ? true : A_1 == "58");
			}
			if (A_0 != "OTHER")
			{
				return A_1 == A_0;
			}
			// "OTHER" takes whatever none of the named tabs would claim: anything other than TCP,
			// UDP, ICMP, 1, 58, 6, 17, ARP, RARP, MAC or 0X888E.
			return (A_1 == "TCP" || A_1 == "UDP" || A_1.StartsWith("ICMP") || A_1 == "1" || A_1 == "58" || A_1 == "6" || A_1 == "17" || A_1 == "ARP" || A_1 == "RARP" || A_1 == "MAC" ? false : A_1 != "0X888E");
		}
	}
}
