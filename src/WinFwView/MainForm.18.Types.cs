using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using App.Controls;
using Firewall;

namespace WinFwView
{
	public partial class MainForm
	{
		/// <summary>The old-versions dialog: the ticked groups go to the remover.</summary>
		private sealed class ListViewDialogHandler
		{
			public MainForm.DialogHolder host;
			public MainForm owner;
			public ListView listView;

			public void OnOkClicked(object sender, EventArgs e)
			{
				List<MainForm.ConflictGroup> groups = listView.CheckedItems.Cast<ListViewItem>().Select(item => (MainForm.ConflictGroup)item.Tag).ToList();
				host.Dialog.DialogResult = DialogResult.OK;
				host.Dialog.Close();
				if (groups.Count > 0) owner.CopyReport(groups);
			}
		}

		/// <summary>
		/// Removes, for each ticked app, the rules that name one of its older version paths; the
		/// newest version keeps its rules.
		/// </summary>
		private sealed class OldRuleRemover
		{
			public List<MainForm.ConflictGroup> groups;
			public MainForm owner;

			public void RemoveOldRules()
			{
				int removed = 0;
				List<string> errors = new List<string>();
				try
				{
					List<FwRule> rules = FirewallRules.List();
					foreach (MainForm.ConflictGroup group in groups)
					{
						foreach (FwRule rule in rules.Where(r => r.Name == group.Name2 && group.Arguments.Any(p => string.Equals(p, r.Program, StringComparison.OrdinalIgnoreCase))))
						{
							string error = FirewallHelper.DeleteRule(rule);
							if (error == null) removed++;
							else errors.Add(rule.Name + ": " + error);
						}
					}
				}
				catch (Exception ex) { errors.Add(ex.Message); }
				try
				{
					owner.BeginInvoke(new Action(() =>
					{
						owner.ChangeBusyCount(false);
						owner.statusLabel.Text = removed + " old-version rule(s) removed" + (errors.Count > 0 ? ", " + errors.Count + " failed: " + errors[0] : "");
						owner.ReloadRules2();
					}));
				}
				catch { }
			}
		}

		/// <summary>The duplicates dialog: the ticked rule names go to the remover.</summary>
		private sealed class DuplicatesDialogState
		{
			public MainForm.DialogHolder host;
			public MainForm owner;
			public ListView listView;

			public void OnOkClicked(object sender, EventArgs e)
			{
				List<string> names = listView.CheckedItems.Cast<ListViewItem>().Select(item => (string)item.Tag).ToList();
				host.Dialog.DialogResult = DialogResult.OK;
				host.Dialog.Close();
				if (names.Count > 0) owner.ComputeRulesHash(names);
			}
		}

		/// <summary>Keeps the cleanup dialog's wrapped label as tall as its text at the current width.</summary>
		private sealed class DialogLayoutState
		{
			public Form form;
			public Label label;
			public OptionCard panel;
			public Action refresh;

			public void ResizeLabel()
			{
				int width = Math.Max(100, form.ClientSize.Width);
				int textWidth = Math.Max(50, width - label.Padding.Horizontal);
				label.Height = TextRenderer.MeasureText(label.Text, label.Font, new System.Drawing.Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + label.Padding.Vertical;
			}

			public void OnResize(object sender, EventArgs e)
			{
				refresh();
			}
		}

		/// <summary>Removes the exact copies of each named rule; one of each stays.</summary>
		private sealed class DuplicateRemover
		{
			public List<string> rules;
			public MainForm owner;

			public void RemoveDuplicates()
			{
				int removed = 0;
				List<string> errors = new List<string>();
				foreach (string name in rules)
				{
					string error;
					removed += FirewallHelper.RemoveDuplicateRules(name, out error);
					if (error != null) errors.Add(name + ": " + error);
				}
				try
				{
					owner.BeginInvoke(new Action(() =>
					{
						owner.ChangeBusyCount(false);
						owner.statusLabel.Text = removed + " duplicate rule(s) removed" + (errors.Count > 0 ? ", " + errors.Count + " failed: " + errors[0] : "");
						owner.ReloadRules2();
					}));
				}
				catch { }
			}
		}

		private sealed class AppliesToFilter
		{
			public string ruleName;

			public bool Matches(FwRule rule)
			{
				return rule.AppliesTo(ruleName);
			}
		}
	}
}
