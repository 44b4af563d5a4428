using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using Firewall;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        private sealed partial class FormState
        {
            public void ShowRules(IEnumerable<string[]> rows)
            {
                ResultsList.BeginUpdate();
                ResultsList.Items.Clear();
                foreach (string[] row in rows)
                {
                    var item = new ListViewItem(row);
                    if (row.Length > 3 && row[3].StartsWith("no")) item.ForeColor = Color.FromArgb(160, 90, 0);
                    if (row.Length > 2 && row[2].Length == 0) item.ForeColor = Color.DimGray;
                    ResultsList.Items.Add(item);
                }
                if (ResultsList.Items.Count == 0)
                {
                    ResultsList.Items.Add(new ListViewItem(new string[]
                    {
                        "",
                        "No IIS site found" + (Owner.isAdministrator ? "" : " (Viewer mode cannot read the IIS configuration)"),
                        "",
                        "",
                        ""
                    }));
                }
                ResultsList.EndUpdate();
            }

            public void RefreshTokenStatus()
            {
                List<string> warnings = CloudflareSync.GetWarnings();
                CountLabel.Text = CloudflareSync.GetStatusLine()
                    + (warnings.Count > 0 ? "\n" + string.Join("\n", warnings.Take(4).ToArray()) : "");
            }

            public void RefreshProtectionStatus()
            {
                List<string> rules = CloudflareSync.FindOriginLockRules();
                HintLabel.Text = rules.Count > 0
                    ? "ON - " + rules.Count + " Quametix rule(s): only Cloudflare (and your LAN / whitelist) reach ports 80 / 443 directly."
                    : "Off. Attackers who know this server's real address can bypass Cloudflare. The origin lock blocks them on ports 80 / 443 - only for sites that are proxied; sites reached directly would be cut off and are never locked.";
            }

            public void RunBusy(string text, Action work)
            {
                var worker = new BusyWorker();
                worker.Owner = this;
                worker.FormHost = Host;
                worker.Work = work;
                StatusLabel.ForeColor = Color.DimGray;
                StatusLabel.Text = text;
                Host.Dialog.Cursor = Cursors.AppStarting;
                CheckTokenButton.Enabled = PrintButton.Enabled = ExportButton.Enabled = false;
                ThreadPool.QueueUserWorkItem(worker.Run);
            }

            public void CheckToken(object sender, EventArgs e)
            {
                var verification = new TokenVerification();
                verification.Owner = this;
                verification.Host = Host;
                verification.Token = SearchBox.Text.Trim().Length > 0 ? SearchBox.Text.Trim() : CloudflareSync.Token;
                if (verification.Token.Length == 0)
                {
                    StatusLabel.ForeColor = Color.FromArgb(190, 0, 0);
                    StatusLabel.Text = "Paste the token first.";
                }
                else OnConfirm("Asking Cloudflare...", verification.VerifyToken);
            }

            public void RemoveToken(object sender, EventArgs e)
            {
                var removal = new TokenRemoval();
                removal.Owner = this;
                removal.Host = Host;
                if (Owner.BlockIfViewerMode()) return;
                if (MessageDialogs.Show(Host.Dialog,
                        "Remove the stored Cloudflare token?\n\nQuametix first removes its own rule from your zones (your other rules stay), then forgets the token.",
                        "Cloudflare protection", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                removal.Token = CloudflareSync.Token;
                OnConfirm("Removing Quametix's rules at Cloudflare...", removal.RemoveTokenWork);
            }

            public void SyncNow(object sender, EventArgs e)
            {
                var runner = new SyncRunner();
                runner.Owner = this;
                runner.Host = Host;
                if (Owner.BlockIfViewerMode()) return;
                if (!CloudflareSync.HasToken || !CloudflareSync.On)
                {
                    StatusLabel.ForeColor = Color.FromArgb(190, 0, 0);
                    StatusLabel.Text = "Save a token with the protection switched on first (OK), then Sync now.";
                }
                else
                {
                    runner.Store = Owner.banStore;
                    OnConfirm("Syncing with Cloudflare...", runner.SyncWork);
                }
            }

            public void LoadAddressList(object sender, EventArgs e)
            {
                if (Owner.BlockIfViewerMode()) return;
                OnConfirm("Loading Cloudflare's address list...", CheckListStatus);
            }

            public void EnableOriginLock(object sender, EventArgs e)
            {
                if (Owner.BlockIfViewerMode()) return;
                if (Items == null)
                {
                    StatusLabel.ForeColor = Color.FromArgb(190, 0, 0);
                    StatusLabel.Text = "Click Check token first - the origin lock needs to know which sites are proxied.";
                    return;
                }
                CloudflareSync.OriginLockPlan plan = CloudflareSync.BuildOriginLockPlan(Items);
                if (plan.Rules.Count == 0)
                {
                    MessageDialogs.Show(Host.Dialog,
                        "The origin lock is not possible here: " + plan.Notice
                            + (plan.ReachedDirectly.Count > 0
                                ? "\n\nReached directly - an origin lock would cut them off:\n  " + string.Join("\n  ", plan.ReachedDirectly.ToArray())
                                : ""),
                        "Origin lock", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string question = "These Windows Firewall rules will be ADDED (inbound, TCP " + plan.Rules[0].LocalPorts + "):\n\n  "
                    + string.Join("\n  ", plan.Rules.Select(FormatRule).ToArray())
                    + "\n\nAfter this, only Cloudflare reaches ports " + plan.Rules[0].LocalPorts
                    + " of this computer from the internet. Your LAN and whitelisted addresses stay allowed; existing allow rules are not changed."
                    + (plan.ReachedDirectly.Count > 0
                        ? "\n\nNOT locked (reached directly - an origin lock would cut them off):\n  " + string.Join("\n  ", plan.ReachedDirectly.ToArray())
                        : "")
                    + "\n\nUndo at any time: this dialog > Undo origin lock (removes exactly these rules).\n\nAdd the rules now?";
                if (MessageDialogs.Show(Host.Dialog, question, "Origin lock - confirm", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                string error = CloudflareSync.ApplyOriginLock(plan);
                OnClose();
                StatusLabel.ForeColor = error == null ? Color.FromArgb(0, 120, 0) : Color.FromArgb(190, 0, 0);
                StatusLabel.Text = error == null ? "✓ Origin lock on (ports " + plan.Rules[0].LocalPorts + ")." : "✗ " + error;
            }

            public void DisableOriginLock(object sender, EventArgs e)
            {
                if (Owner.BlockIfViewerMode()) return;
                int removed = CloudflareSync.RemoveOriginLock();
                OnClose();
                StatusLabel.ForeColor = Color.FromArgb(0, 120, 0);
                StatusLabel.Text = removed > 0 ? "✓ Origin lock removed (" + removed + " rules)." : "The origin lock was not on.";
            }

            public void CheckListStatus()
            {
                var checker = new AddressListChecker();
                checker.Owner = this;
                checker.Host = Host;
                checker.Error = CloudflareSync.LoadCloudflareRanges();
                Host.Dialog.BeginInvoke(new Action(checker.ShowListStatus));
            }

            private static string FormatRule(CloudflareSync.OriginRule rule)
            {
                return rule.ToString();
            }

            private sealed class BusyWorker
            {
                public FormState Owner;
                public DialogHolder FormHost;
                public Action Work;

                public void Run(object state)
                {
                    try
                    {
                        Work();
                    }
                    catch (Exception ex)
                    {
                        var reporter = new ErrorReporter();
                        reporter.Parent = this;
                        reporter.Owner = Owner;
                        reporter.FormHost = FormHost;
                        reporter.ErrorMessage = ex.Message;
                        try
                        {
                            FormHost.Dialog.BeginInvoke(new Action(reporter.ShowError));
                        }
                        catch
                        {
                        }
                    }
                    try
                    {
                        FormHost.Dialog.BeginInvoke(new Action(Restore));
                    }
                    catch
                    {
                    }
                }

                public void Restore()
                {
                    FormHost.Dialog.Cursor = Cursors.Default;
                    Owner.CheckTokenButton.Enabled = Owner.PrintButton.Enabled = Owner.ExportButton.Enabled = true;
                }

                private sealed class ErrorReporter
                {
                    public BusyWorker Parent;
                    public FormState Owner;
                    public DialogHolder FormHost;
                    public string ErrorMessage;

                    public void ShowError()
                    {
                        Owner.StatusLabel.ForeColor = Color.FromArgb(190, 0, 0);
                        Owner.StatusLabel.Text = "✗ " + ErrorMessage;
                    }
                }
            }

            private sealed class TokenVerification
            {
                public FormState Owner;
                public DialogHolder Host;
                public string Token;

                public void VerifyToken()
                {
                    var applier = new VerifyResultApplier();
                    applier.Parent = this;
                    applier.Owner = Owner;
                    applier.Host = Host;
                    CloudflareApi api = CloudflareSync.CreateClient(Token);
                    string verifyError;
                    applier.TokenName = api.VerifyToken(out verifyError);
                    applier.Zones = api.ListZones(out applier.ErrorMessage);
                    applier.ZoneInfos = applier.ErrorMessage == null
                        ? CloudflareSync.BuildHostEntries(CloudflareSync.LoadSites(), applier.Zones, true)
                        : null;
                    Host.Dialog.BeginInvoke(new Action(applier.ApplyResult));
                }

                private sealed class VerifyResultApplier
                {
                    public TokenVerification Parent;
                    public FormState Owner;
                    public DialogHolder Host;
                    public string ErrorMessage;
                    public string TokenName;
                    public List<CloudflareApi.ZoneInfo> Zones;
                    public List<CloudflareSync.HostEntry> ZoneInfos;

                    public void ApplyResult()
                    {
                        if (ErrorMessage != null)
                        {
                            Owner.StatusLabel.ForeColor = Color.FromArgb(190, 0, 0);
                            Owner.StatusLabel.Text = "✗ " + CloudflareSync.MaskTokenIn(ErrorMessage, Parent.Token);
                            return;
                        }
                        Owner.Items = ZoneInfos;
                        Owner.OnResults(Owner.RowBuilder(ZoneInfos));
                        int hostCount = ZoneInfos.Count(HasHostNames);
                        Owner.StatusLabel.ForeColor = Color.FromArgb(0, 120, 0);
                        Owner.StatusLabel.Text = string.Concat(new object[]
                        {
                            "✓ Token ",
                            TokenName.Length > 0 ? TokenName : "works (account token)",
                            " - ",
                            Zones.Count,
                            " zone(s): ",
                            string.Join(", ", Zones.Select(ZoneName).Take(6).ToArray()),
                            Zones.Count > 6 ? " ..." : "",
                            ". ",
                            hostCount,
                            " host name(s) of this server belong to them."
                        });
                    }

                    private static bool HasHostNames(CloudflareSync.HostEntry entry)
                    {
                        return entry.ZoneName.Length > 0;
                    }

                    private static string ZoneName(CloudflareApi.ZoneInfo zone)
                    {
                        return zone.Name;
                    }
                }
            }

            private sealed class TokenRemoval
            {
                public FormState Owner;
                public DialogHolder Host;
                public string Token;

                public void RemoveTokenWork()
                {
                    var finisher = new TokenRemovalFinisher();
                    finisher.Parent = this;
                    finisher.Owner = Owner;
                    finisher.Host = Host;
                    finisher.DeleteError = CloudflareSync.RunSyncNow(Token, IgnoreError);
                    Host.Dialog.BeginInvoke(new Action(finisher.FinishRemoval));
                }

                private static void IgnoreError(string message)
                {
                }

                private sealed class TokenRemovalFinisher
                {
                    public TokenRemoval Parent;
                    public FormState Owner;
                    public DialogHolder Host;
                    public string DeleteError;

                    public void FinishRemoval()
                    {
                        CloudflareSync.Token = "";
                        CloudflareSync.On = false;
                        Owner.ShowClosedBox.Checked = false;
                        App.Controls.SettingsStore.RecordSettingChange("Cloudflare protection: token removed");
                        Owner.TitleLabel.Text = "Token: not set";
                        Owner.TitleLabel.ForeColor = Color.DimGray;
                        Owner.CancelButton.Enabled = false;
                        Owner.StatusLabel.ForeColor = DeleteError == null ? Color.FromArgb(0, 120, 0) : Color.FromArgb(190, 0, 0);
                        Owner.StatusLabel.Text = DeleteError == null
                            ? "✓ Token removed, Quametix's rules deleted at Cloudflare."
                            : "Token removed. Quametix's rule could not be deleted everywhere (" + DeleteError + ") - delete \"Quametix - managed (do not edit)\" in Cloudflare > Security > WAF.";
                    }
                }
            }

            private sealed class SyncRunner
            {
                public FormState Owner;
                public DialogHolder Host;
                public BanStore Store;

                public void SyncWork()
                {
                    var worker = new SyncWorker();
                    worker.Parent = this;
                    worker.Owner = Owner;
                    worker.Host = Host;
                    worker.Succeeded = CloudflareSync.TrySync(worker.LoadBans, IgnoreError, true);
                    Host.Dialog.BeginInvoke(new Action(worker.ApplySync));
                }

                private static void IgnoreError(string message)
                {
                }

                private sealed class SyncWorker
                {
                    public SyncRunner Parent;
                    public FormState Owner;
                    public DialogHolder Host;
                    public bool Succeeded;

                    public IEnumerable<BanRecord> LoadBans()
                    {
                        return Parent.Store.Active;
                    }

                    public void ApplySync()
                    {
                        Owner.OnRefresh();
                        List<string> errors = CloudflareSync.GetErrors();
                        Owner.OnResults(errors.Select(SplitLine).Where(HasFields).Select(NormalizeFields));
                        Owner.StatusLabel.ForeColor = Succeeded ? Color.FromArgb(0, 120, 0) : Color.FromArgb(190, 0, 0);
                        Owner.StatusLabel.Text = Succeeded ? "✓ Synced." : "✗ The sync failed - see below.";
                    }

                    private static string[] SplitLine(string line)
                    {
                        return line.Split('|');
                    }

                    private static bool HasFields(string[] fields)
                    {
                        return fields.Length >= 5;
                    }

                    private static string[] NormalizeFields(string[] fields)
                    {
                        return new string[]
                        {
                            fields[0],
                            fields[1].Length > 0 ? fields[1] : "(any host name)",
                            fields[2],
                            fields[3],
                            fields[4]
                        };
                    }
                }
            }

            private sealed class AddressListChecker
            {
                public FormState Owner;
                public DialogHolder Host;
                public string Error;

                public void ShowListStatus()
                {
                    Owner.StatusLabel.ForeColor = Error == null ? Color.FromArgb(0, 120, 0) : Color.FromArgb(190, 0, 0);
                    Owner.StatusLabel.Text = Error == null
                        ? "✓ Cloudflare's address list is up to date (" + CloudflareSync.GetAllowedAddresses().Count + " ranges). An origin lock that is on: Undo + Origin lock again to use it."
                        : "✗ " + Error;
                }
            }
        }

        private sealed class ProtectionStatusUpdater
        {
            public FormState Owner;
            public DialogHolder Host;
            public string Token;

            public void UpdateStatus(object state)
            {
                var setter = new StatusTextSetter();
                setter.Parent = this;
                setter.Owner = Owner;
                setter.Host = Host;
                setter.StatusText = CloudflareSync.RunSyncNow(Token, IgnoreError);
                try
                {
                    Owner.Owner.BeginInvoke(new Action(setter.ShowStatus));
                }
                catch
                {
                }
            }

            private static void IgnoreError(string message)
            {
            }

            private sealed class StatusTextSetter
            {
                public ProtectionStatusUpdater Parent;
                public FormState Owner;
                public DialogHolder Host;
                public string StatusText;

                public void ShowStatus()
                {
                    Owner.Owner.statusLabel.Text = StatusText == null
                        ? "Cloudflare protection off - Quametix's rules removed at Cloudflare"
                        : "Cloudflare: " + StatusText;
                }
            }
        }

        private sealed class AppState
        {
            public Func<float, int> Scale;
            public NoActivateForm IncidentView;
            public MainForm Owner;
            public Incident Incident;

            public int LayoutGroup(CollapsibleSection section, int top, int width)
            {
                int headerTop = Scale(24f);
                int right = width;
                section.ToggleLink.Visible = section.IsExpanded || section.IsLocked;
                section.ToggleLink.Text = section.IsExpanded ? section.ToggleText + " ▾" : "Hide ▴";
                if (section.ToggleLink.Visible)
                {
                    section.ToggleLink.Location = new Point(right - section.ToggleLink.PreferredWidth, 0);
                    right = section.ToggleLink.Left - Scale(10f);
                }
                foreach (Control control in section.Controls)
                {
                    control.Visible = !section.IsExpanded;
                    if (!control.Visible) continue;
                    int controlWidth = control is Label ? ((Label)control).PreferredWidth : control.Width;
                    control.Location = new Point(right - controlWidth, 0);
                    right = control.Left - Scale(8f);
                }
                int height;
                if (section.IsExpanded)
                {
                    section.ContentPanel.Visible = false;
                    section.HeaderLabel.Text = section.TitleFunc != null ? section.TitleFunc() : "";
                    section.HeaderLabel.SetBounds(0, headerTop, width, Scale(20f));
                    section.HeaderLabel.Visible = true;
                    height = headerTop + Scale(20f) + Scale(6f);
                }
                else
                {
                    section.HeaderLabel.Visible = false;
                    int contentHeight = section.HeightFunc(width);
                    section.ContentPanel.SetBounds(0, headerTop, width, contentHeight);
                    section.ContentPanel.Visible = true;
                    height = headerTop + contentHeight + Scale(10f);
                }
                section.Frame.SetBounds(Scale(20f), top, width, height);
                return height;
            }

            public void OpenIncident(object sender, EventArgs e)
            {
                Owner.AskAiForDoraReport(Incident, IncidentView);
            }
        }

        private sealed partial class IncidentEditor
        {
            public AppState HostLayout;
            public Panel LeftPanel;
            public Panel GroupsPanel;
            public Action RefreshLayout;
            public List<CollapsibleSection> IncidentGroups;
            public Func<string, Label> CreateLabel;
            public Label TitleLabel;
            public TextBox TitleBox;
            public Label OwnerLabel;
            public ComboBox StatusCombo;
            public Label ImpactLabel;
            public ComboBox ImpactCombo;
            public Label ResponsibleLabel;
            public TextBox ResponsibleBox;
            public CollapsibleSection ActiveGroup;
            public CheckBox AffectsWebBox;
            public CheckBox AffectsApiBox;
            public CheckBox AffectsLoginBox;
            public CheckBox AffectsPaymentsBox;
            public CheckBox NotifyCustomersBox;
            public CheckBox PublicBox;
            public CheckBox PostmortemBox;
            public CheckBox OtherOptionBox;
            public CheckBox[] OptionBoxes;
            public Panel ExtraPanel;
            public Label StartLabel;
            public Label EndLabel;
            public ComboBox DurationCombo;
            public Func<Incident> GetIncident;
            public Func<bool> IsValid;
            public Action ClearFields;
            public CollapsibleSection SelectedGroup;
            public DateTime StartTime;
            public DateTime EndTime;
            public DateTime UpdateTime;
            public Panel[] GroupPanels;
            public Label[] GroupLabels;
            public Label[] GroupTitles;
            public LinkLabel[] GroupLinks;
            public Label[] GroupStates;
            public Action Reload;
            public Func<Incident> GetCurrentIncident;
            public Func<DateTime, string> FormatTime;
            public Func<Incident, int> GetImpact;
            public Func<Incident, int, DateTime> GetTimeOf;
            public Action Save;
            public CollapsibleSection TargetGroup;
            public List<KeyValuePair<Label, TextBox>> FieldPairs;
            public TextBox NoteBox;
            public TextBox ImpactNoteBox;
            public TextBox ActionBox;
            public CollapsibleSection LastGroup;
            public App.ScopeToggle ProtectionState;
            public Panel SecondaryPanel;
            public IncidentList Editor;
            public TextBox SearchBox;
            public Button SearchButton;
            public int ItemCount;
            public List<string> Tags;
            public Action OnChanged;
            public OptionCard Mode;
            public Button ApplyButton;
            public Action OnApply;
            public Func<CollapsibleSection, int, int, int> GroupIndexer;
            public int Index;
            public bool Dirty;
            public string Title;
            public Func<bool> CanApply;
            public Action OnCancel;
            public Action OnClose;

            public CollapsibleSection AddGroup(string title)
            {
                var binding = new GroupBinding();
                binding.incidentView = this;
                binding.appState = HostLayout;
                var section = new CollapsibleSection();
                var box = new GroupBox();
                box.Text = title;
                section.Frame = box;
                var content = new Panel();
                content.Left = 0;
                content.Top = HostLayout.Scale(24f);
                content.BackColor = Color.White;
                section.ContentPanel = content;
                var header = new Label();
                header.Left = 0;
                header.AutoSize = false;
                header.AutoEllipsis = true;
                header.UseMnemonic = false;
                header.ForeColor = DialogFrame.MutedTextColor;
                header.Visible = false;
                section.HeaderLabel = header;
                var toggle = new LinkLabel();
                toggle.AutoSize = true;
                toggle.Top = 0;
                toggle.LinkBehavior = LinkBehavior.HoverUnderline;
                section.ToggleLink = toggle;
                binding.section = section;
                binding.section.Frame.Controls.Add(binding.section.ContentPanel);
                binding.section.Frame.Controls.Add(binding.section.HeaderLabel);
                binding.section.Frame.Controls.Add(binding.section.ToggleLink);
                binding.section.ToggleLink.LinkClicked += binding.OnExpandToggled;
                GroupsPanel.Controls.Add(binding.section.Frame);
                IncidentGroups.Add(binding.section);
                return binding.section;
            }

            public int LayoutFields(int width)
            {
                int labelW = HostLayout.Scale(96f), rowH = HostLayout.Scale(32f), small = HostLayout.Scale(130f), field = HostLayout.Scale(170f);
                TitleLabel.Location = new Point(0, HostLayout.Scale(4f));
                TitleBox.SetBounds(labelW, 0, width - labelW, TitleBox.Height);
                OwnerLabel.Location = new Point(0, rowH + HostLayout.Scale(4f));
                ResponsibleBox.SetBounds(width - field, rowH, field, ResponsibleBox.Height);
                ResponsibleLabel.Location = new Point(ResponsibleBox.Left - HostLayout.Scale(8f) - ResponsibleLabel.PreferredWidth, rowH + HostLayout.Scale(4f));
                ImpactCombo.SetBounds(ResponsibleLabel.Left - HostLayout.Scale(16f) - small, rowH, small, ImpactCombo.Height);
                ImpactLabel.Location = new Point(ImpactCombo.Left - HostLayout.Scale(8f) - ImpactLabel.PreferredWidth, rowH + HostLayout.Scale(4f));
                int statusW = ImpactLabel.Left - HostLayout.Scale(16f) - labelW;
                if (statusW >= HostLayout.Scale(190f))
                {
                    StatusCombo.SetBounds(labelW, rowH, statusW, StatusCombo.Height);
                    return rowH + StatusCombo.Height + HostLayout.Scale(2f);
                }
                ImpactCombo.SetBounds(width - small, rowH, small, ImpactCombo.Height);
                ImpactLabel.Location = new Point(ImpactCombo.Left - HostLayout.Scale(8f) - ImpactLabel.PreferredWidth, rowH + HostLayout.Scale(4f));
                StatusCombo.SetBounds(labelW, rowH, Math.Max(HostLayout.Scale(120f), ImpactLabel.Left - HostLayout.Scale(16f) - labelW), StatusCombo.Height);
                ResponsibleLabel.Location = new Point(0, 2 * rowH + HostLayout.Scale(4f));
                ResponsibleBox.SetBounds(labelW, 2 * rowH, Math.Min(HostLayout.Scale(260f), width - labelW), ResponsibleBox.Height);
                return 2 * rowH + ResponsibleBox.Height + HostLayout.Scale(2f);
            }

            public string BuildSummary()
            {
                return StatusCombo.Text.Trim() + " - " + ImpactCombo.SelectedItem + " - "
                     + (ResponsibleBox.Text.Trim().Length > 0 ? "responsible: " + ResponsibleBox.Text.Trim() : "nobody responsible yet");
            }

            public CheckBox AddOption(string text, bool isChecked)
            {
                var c = new CheckBox();
                c.Text = text;
                c.Checked = isChecked;
                c.AutoSize = false;
                c.Height = HostLayout.Scale(22f);
                ActiveGroup.ContentPanel.Controls.Add(c);
                return c;
            }
        }
    }
}
