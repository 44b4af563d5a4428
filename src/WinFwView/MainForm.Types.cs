/*
 * Nested helper classes that MainForm's dialogs use: the Under Attack dialog's button handlers,
 * the dialog's state and summary, and the holders that group-editing dialogs use. Each
 * AttackDialogContext button handler first checks viewer mode, then changes UnderAttackMode, runs
 * one Tick outside design mode, and closes the dialog. AttackDialogState reaches the form and the
 * dialog through Host, so Host must be set before its handlers run. GroupActions points to a
 * GroupStoreHolder that the groups dialog also uses.
 */
using System;
using System.Windows.Forms;
using App;
using Firewall;
using WebFilter;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>The Under Attack dialog and its Stop / 4 hours more buttons.</summary>
        private sealed class AttackDialogContext
        {
            public MainForm Form;
            public Form dialog;

            public void OnSwitchOffClick(object sender, EventArgs e)
            {
                // When BlockIfViewerMode returns true, the mode is not changed and the dialog
                // stays open.
                if (Form.BlockIfViewerMode()) return;
                UnderAttackMode.Disengage("switched off by " + Environment.UserName);
                if (!MainForm.IsDesignMode) UnderAttackMode.Tick();
                dialog.Close();
            }

            // The mode stays on 4 hours longer from now (an open-ended mode stays open-ended).
            public void OnKeepClick(object sender, EventArgs e)
            {
                if (Form.BlockIfViewerMode()) return;
                DateTime? until = UnderAttackMode.Until;
                // DateTime.MaxValue marks an open-ended mode, so the dialog closes without calling
                // Engage.
                if (until.HasValue && until.Value == DateTime.MaxValue) { dialog.Close(); return; }
                // A negative remainder is clamped to zero, so an expired or missing Until gives 4
                // hours from now. With an Until 1 hour ahead, the new duration is 5 hours.
                TimeSpan left = until.HasValue ? until.Value.ToUniversalTime() - DateTime.UtcNow : TimeSpan.Zero;
                if (left < TimeSpan.Zero) left = TimeSpan.Zero;
                // The reason and BlockTools are carried over. The kept list comes from the
                // comma-separated UnderAttackKeep setting with empty entries dropped, so "a,,b"
                // gives two names and an empty setting gives none.
                UnderAttackMode.Engage(left + TimeSpan.FromHours(4), UnderAttackMode.Why, ProtectionSettings.GetString("UnderAttackKeep", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), UnderAttackMode.BlockTools);
                if (!MainForm.IsDesignMode) UnderAttackMode.Tick();
                dialog.Close();
            }

            // A setting that could not be written is reported; the caller then shows the stored value again.
            public bool ValidateClose(bool saved)
            {
                if (!saved) MessageDialogs.Show(dialog, "The setting could not be saved.", "Under Attack mode", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return saved;
            }
        }

        private sealed partial class AttackDialogState
        {
            public AttackDialogContext Host;
            public ActivityReport incident3;
            public string[] attackedUsers;
            public string[] topCountries;
            public DateTime since;
            public ComboBox DurationCombo;
            public string ProgramFilter;
            public bool UseProgramFilter;
            public bool Suppressed;
            public Action<Control, Action> RevertOnFailure;
            public Func<bool, bool> ConfirmAction;
            public CheckBox AutoBlockCheck;
            public CheckBox ScanBanCheck;
            public ComboBox AutoHoursCombo;
            public CheckBox BlockToolsCheck;

            // The stored value is shown again without the change handlers writing it back.
            public void RunInBusyState(Control control, Action restore)
            {
                // The earlier value is saved and put back, so a nested call leaves an outer
                // suppression in place; the finally block restores it even if restore throws.
                bool was = Suppressed;
                Suppressed = true;
                try { restore(); }
                finally { Suppressed = was; }
            }

            public void OnSummaryClick(object sender, EventArgs e)
            {
                // Every part except the first line is optional: the reason is added only when it
                // is non-empty, and the users and countries lines only when their arrays have
                // entries. Both arrays must be non-null.
                string text = (incident3 != null ? Host.Form.BuildActivityReport(incident3, DefaultScanGapSec) : "(the activity report is not available)")
                    + "\nUnder Attack mode on since " + since.ToString("yyyy-MM-dd HH:mm") + (UnderAttackMode.Why.Length > 0 ? " - " + UnderAttackMode.Why : "")
                    + (attackedUsers.Length > 0 ? "\nMost attacked users: " + string.Join(", ", attackedUsers) : "")
                    + (topCountries.Length > 0 ? "\nTop countries: " + string.Join(", ", topCountries) : "");
                // The dialog is passed as the owner of the AI window.
                Host.Form.OpenAskAi("What happened while Under Attack mode was on? Summarise the attacks (a targeted attack or a botnet, which services), say whether anything is at risk and what I should do beyond Under Attack mode.", text, Host.dialog);
            }
        }

        /// <summary>The group store a groups dialog edits; Changed is set for the port groups.</summary>
        private sealed class GroupStoreHolder
        {
            public NamedGroups Groups;
            public bool Changed;
        }

        private sealed partial class GroupActions
        {
            public string SelectedGroup;
            public DialogHolder Holder;
            public GroupStoreHolder GroupsHolder;
            public Action OnSelect;
            public Action OnChanged;
            public ListBox GroupList;
            public TextBox Editor;
        }
    }

}
