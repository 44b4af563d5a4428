/*
 * Backs the main form's menu bar and toolbar items whose state mirrors a stored setting. The
 * menu's update handlers read the current value into an item, and its click handlers write the
 * item's new state back to the setting. When Form.BlockIfViewerMode() returns true, a click puts
 * the item back to the stored value and changes nothing. OutboundDenyToggle uses its MenuActions
 * only to reach the form. Each ListFilterToggles handler saves its button's state to the registry
 * as 1 or 0 and then rebuilds the log view.
 */
using System;
using System.Windows.Forms;
using App;
using Firewall;
using WebFilter;

namespace WinFwView {
public partial class MainForm : Form {
    /// <summary>
    /// The menu bar's items whose state follows a setting: refreshed when their menu opens and
    /// written back when clicked.
    /// </summary>
    private sealed class MenuActions {
        /// <summary>
        /// The main form whose fields and methods every handler here reads and drives.
        /// </summary>
        public MainForm Form;
        public ToolStripMenuItem primaryMenuItem;
        public ToolStripMenuItem firstModeItem, secondModeItem, thirdModeItem;
        /// <summary>
        /// The three mode click handlers go through this delegate with 0, 1 or 2, so whatever is
        /// assigned here decides what a mode click does.
        /// </summary>
        public Action<int> modeSelected;
        public ToolStripMenuItem autoBanItem;
        public ToolStripMenuItem autoBanScanItem;
        public ToolStripItem allowedProgramsItem;
        public ToolStripMenuItem watchItem, autoRestoreItem, underAttackItem;

        /// <summary>
        /// The item is handed to the form, which sets it from the startup state.
        /// </summary>
        public void OnPrimaryItemClick(object sender, EventArgs e) { Form.UpdateStartupMenuItem(primaryMenuItem); }

        // Mode 0 shows all rules, 1 only Quametix rules, 2 hides them (RefreshRuleList).
        public void SelectMode(int mode) {
            // The mode is stored in the form before the redraw, so RefreshRuleList already filters
            // by it; for mode 1 only the second item ends up checked and "RuleFilter" is saved as
            // 1.
            Form.SortColumn = mode;
            firstModeItem.Checked = mode == 0; secondModeItem.Checked = mode == 1; thirdModeItem.Checked = mode == 2;
            WriteRegistryInt("RuleFilter", mode);
            Form.RefreshRuleList();
        }
        public void OnFirstModeClick(object sender, EventArgs e) { modeSelected(0); }
        public void OnSecondModeClick(object sender, EventArgs e) { modeSelected(1); }
        public void OnThirdModeClick(object sender, EventArgs e) { modeSelected(2); }

        public void OnAutoBanClick(object sender, EventArgs e) {
            // The item's new check state becomes the form's IsAscending flag, and the rule list is
            // redrawn with it.
            Form.IsAscending = autoBanItem.Checked;
            Form.RefreshRuleList();
        }

        public void UpdateAutoBanScanItem(object sender, EventArgs e) {
            // The check comes from the form's scan setting, and the item is disabled for a
            // non-administrator, so only an administrator can change it.
            autoBanScanItem.Checked = Form._autoBanScans;
            autoBanScanItem.Enabled = Form.isAdministrator;
        }

        public void UpdateAllowedProgramsItem(object sender, EventArgs e) {
            int count = 0;
            // Any exception while reading the entries leaves the count at 0, which drops the
            // number from the text: 3 entries give "Allowed programs (3)...", and 0 gives "Allowed
            // programs...".
            try { count = Form.outboundGuard.Entries.Count; } catch { }
            allowedProgramsItem.Text = "Allowed programs" + (count > 0 ? " (" + count + ")" : "") + "...";
        }

        public void OnWatchClick(object sender, EventArgs e) {
            // In viewer mode the check is reset from FirewallWatcher.On and the watcher is left as
            // it was.
            if (Form.BlockIfViewerMode()) { watchItem.Checked = FirewallWatcher.On; return; }
            FirewallWatcher.On = watchItem.Checked;
        }

        public void OnAutoRestoreClick(object sender, EventArgs e) {
            if (Form.BlockIfViewerMode()) { autoRestoreItem.Checked = FirewallWatcher.AutoRestore; return; }
            FirewallWatcher.AutoRestore = autoRestoreItem.Checked;
        }

        // The automatic start on a password attack is a Pro feature.
        public void OnUnderAttackClick(object sender, EventArgs e) {
            // Switching off is always accepted; switching on without the "server" feature clears
            // the check, shows a notice and leaves AutoOn unchanged.
            if (Form.BlockIfViewerMode()) { underAttackItem.Checked = UnderAttackMode.AutoOn; return; }
            if (underAttackItem.Checked && !LicenseManager.HasFeature("server")) {
                underAttackItem.Checked = false;
                MessageDialogs.Show(Form, "Starting Under Attack mode automatically on a password attack is part of the Pro plan.", "Under Attack mode", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            UnderAttackMode.AutoOn = underAttackItem.Checked;
        }

        public void UpdateUnderAttackItem(object sender, EventArgs e) {
            // Checked only when AutoOn is set and the feature is licensed, so a stored on-value
            // without the licence shows as off.
            underAttackItem.Checked = UnderAttackMode.AutoOn && LicenseManager.HasFeature("server");
        }
    }

    /// <summary>
    /// Holds only the profile's display name, used in the title of the error dialog.
    /// </summary>
    private sealed class ProfileInfo {
        public string Name5;
    }

    /// <summary>
    /// One per firewall profile: switches its outbound default between block (ask per program)
    /// and allow.
    /// </summary>
    private sealed class OutboundDenyToggle {
        public ProfileInfo profileName;
        public MenuActions menus;
        /// <summary>
        /// The profile key passed both to set the outbound block and to read it back.
        /// </summary>
        public string profileKey;
        public ToolStripMenuItem toggleItem;
        /// <summary>
        /// True only while this handler sets toggleItem.Checked itself; any call to the handler
        /// during that time returns at once.
        /// </summary>
        bool reverting;

        public void OnDefaultDenyClick(object sender, EventArgs e) {
            if (reverting) return;
            MainForm form = menus.Form;
            if (form.BlockIfViewerMode()) {
                reverting = true;
                // In viewer mode, Checked is inverted to undo the change that led here, under the
                // reverting guard.
                try { toggleItem.Checked = !toggleItem.Checked; } finally { reverting = false; }
                return;
            }
            try {
                // Before outbound is blocked, Quametix and the essentials are allowed so they are
                // not cut off themselves.
                if (toggleItem.Checked) { form.outboundGuard.AllowEssentials(); form.outboundGuard.Allow(Application.ExecutablePath); }
                // Blocks outbound traffic on this profile when the item is checked and allows it
                // when unchecked.
                OutboundGuard.SetProfileBlockOutbound(profileKey, toggleItem.Checked);
            } catch (Exception ex) {
                // On failure the message is shown, and the code still falls through to the resync
                // below.
                MessageDialogs.Show(form, ex.Message, "Block outbound on " + profileName.Name5, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            reverting = true;
            // Whether the set worked or failed, the check is reread from the profile, so the item
            // shows the real state.
            try { toggleItem.Checked = OutboundGuard.IsProfileBlockingOutbound(profileKey); } finally { reverting = false; }
            // The form's outbound-guard display is refreshed only after the item matches the
            // profile.
            form.UpdateOutboundGuardState();
        }
    }

    /// <summary>The Allowed / Blocked / Dropped buttons: each saves its choice and redraws the log.</summary>
    private sealed class ListFilterToggles {
        public MainForm Form;
        public ToolStripButton allowedButton, blockedButton, droppedButton;

        /// <summary>
        /// The other two handlers follow the same order: form flag, registry value (1 or 0), then a
        /// full rebuild of the log view.
        /// </summary>
        public void OnShowAllowedClick(object sender, EventArgs e) { Form.showAllowed = allowedButton.Checked; WriteRegistryInt("ShowAllowed", Form.showAllowed ? 1 : 0); Form.RebuildLogView(); }
        public void OnShowBlockedClick(object sender, EventArgs e) { Form.showBlocked = blockedButton.Checked; WriteRegistryInt("ShowBlocked", Form.showBlocked ? 1 : 0); Form.RebuildLogView(); }
        public void OnShowDroppedClick(object sender, EventArgs e) { Form.showDropped = droppedButton.Checked; WriteRegistryInt("ShowDropped", Form.showDropped ? 1 : 0); Form.RebuildLogView(); }
    }
}
}
