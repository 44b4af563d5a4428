using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace WinFwView {
  public partial class MainForm : Form {
    /// <summary>The duplicate groups found on the worker, shown on the UI thread.</summary>
    private sealed class GroupingState {
      public MainForm owner;
      public List<AppGroup> groups;
      public void Run() {
        owner.ChangeBusyCount(false);
        owner.statusLabel.Text = groups.Count + " rule(s) with duplicates";
        owner.ComputeRulesHash(groups);
      }
    }

    /// <summary>The old-version groups found on the worker, shown on the UI thread.</summary>
    private sealed class ConflictScan {
      public MainForm owner;
      public List<ConflictGroup> entries;
      public void Run() {
        owner.ChangeBusyCount(false);
        owner.statusLabel.Text = entries.Count + " app(s) with rules for old versions";
        owner.ComputeRulesHash(entries);
      }
    }

    /// <summary>One app under one rule name: the newest version path and the older ones.</summary>
    private sealed class ConflictCheck {
      public ConflictScan owner;
      public string excludedProgram;
      public string[] programs;
      public bool IsDifferentFrom(string path) { return !string.Equals(path, excludedProgram, StringComparison.OrdinalIgnoreCase); }
      public bool MatchesProgram(FwRule rule) { return programs.Any(p => string.Equals(p, rule.Program, StringComparison.OrdinalIgnoreCase)); }
    }

    /// <summary>
    /// The rules read on the worker are applied on the UI thread; the list is redrawn only when
    /// the rules changed since the last read.
    /// </summary>
    private sealed class RuleListApplier {
      static string lastHash;
      public MainForm owner;
      public List<FwRule> rules;
      public string profile2;
      public void ApplyRuleList() {
        owner.IsParsing = false;
        owner.ChangeBusyCount(false);
        bool changed = profile2 != lastHash || owner._allRules.Count == 0;
        lastHash = profile2;
        owner._allRules = rules;
        owner.RulesCache = !string.IsNullOrEmpty(owner.LastSelectedRule) ? rules.Where(owner.MatchesScope).ToList() : rules;
        if (changed && owner.ContentPanel.Visible) owner.RefreshRuleList();
        owner.statusLabel.Text = rules.Count + " rules";
      }
    }

    /// <summary>The open ports page: listening sockets, one row per protocol, port and program.</summary>
    private sealed class ConnectionRefresh {
      public MainForm owner;
      public List<Conn> connections;
      public void Load() {
        owner.IsRuleDirty = false;
        owner.ChangeBusyCount(false);
        ListView list = owner.FailedLoginsList;
        list.BeginUpdate();
        try {
          list.Items.Clear();
          var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
          foreach (Conn c in connections.Where(x => x.State == "LISTEN").OrderBy(x => x.LocalPort).ThenBy(x => x.Proto)) {
            // The same program listening on IPv4 and IPv6 gives one row with both addresses.
            string key = c.Proto + "|" + c.LocalPort + "|" + c.Path;
            string where = ToSafeDisplayText(c.Local);
            if (!seen.Add(key)) {
              ListViewItem existing = list.Items.Cast<ListViewItem>().FirstOrDefault(i => (string)i.Tag == key);
              if (existing != null && existing.SubItems[4].Text.IndexOf(where, StringComparison.OrdinalIgnoreCase) < 0) existing.SubItems[4].Text += ", " + where;
              continue;
            }
            list.Items.Add(new ListViewItem(new string[] { c.Proto, c.LocalPort.ToString(), owner.GetDisplayProcessName(c), c.Path, where }) { Tag = key });
          }
        } finally { list.EndUpdate(); }
        owner.AutoSizeColumns(list, false);
      }
    }

    /// <summary>The connections page: every TCP connection with its remote host and owner.</summary>
    private sealed class ConnectionsLoader {
      public MainForm owner;
      public List<Conn> connections;
      public void Load() {
        owner.IsRuleDirty = false;
        owner.ChangeBusyCount(false);
        ListView list = owner.BansList;
        list.BeginUpdate();
        try {
          list.Items.Clear();
          foreach (Conn c in connections.Where(x => x.State != "LISTEN")) {
            string ip = ToSafeDisplayText(c.Remote);
            ListViewItem item = new ListViewItem(new string[] { c.State, ip, DnsCache.Host(ip), Whois.Cached(ip) ?? "", ToSafeDisplayTextAlt(c.Remote), c.LocalPort.ToString(), c.Proto, owner.GetDisplayProcessName(c) });
            // The program path is kept in the tag for the row's actions.
            item.Tag = c.Path;
            list.Items.Add(item);
            owner.QueueOwnerLookup(item, ip, 3);
          }
        } finally { list.EndUpdate(); }
        owner.AutoSizeColumns(list, false);
      }
    }
  }
}
