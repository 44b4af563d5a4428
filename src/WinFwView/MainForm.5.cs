/*
 * Builds the main window's chrome in code: the four-image status icon list, the menu bar and the
 * toolbar buttons that share the menu strip, plus saving window placement and view settings to the
 * registry. BuildMenuBar creates the MenuStrip, docks it and sets it as MainMenuStrip.
 * BuildToolBar then appends its buttons to that same strip, so it must run after BuildMenuBar.
 * Checkable menu items are kept on a MenuActions helper object, and their events are routed to it.
 * The toolbar's three log-filter buttons are kept on a ListFilterToggles helper in the same way.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Firewall;
using WebFilter;

namespace WinFwView {
public partial class MainForm : Form {
    /// <summary>
    /// Returns a 16x16, 32-bit image list whose indices carry meaning: 0 and 1 are the strong green
    /// check and red cross, and 2 and 3 are pale versions of the same shapes. Anything that picks
    /// an image by index depends on this order, so new images must go at the end.
    /// </summary>
    static ImageList CreateStatusImageList() {
        ImageList il = new ImageList(); il.ImageSize = new Size(16,16); il.ColorDepth = ColorDepth.Depth32Bit;
        il.Images.Add(CreateCheckIcon(Color.FromArgb(0,150,0)));      // 0 on
        il.Images.Add(CreateCrossIcon(Color.FromArgb(190,0,0)));     // 1 off
        il.Images.Add(CreateCheckIcon(Color.FromArgb(170,205,170)));  // 2 on (greyed)
        il.Images.Add(CreateCrossIcon(Color.FromArgb(220,180,180))); // 3 off (greyed)
        return il;
    }
    /// <summary>
    /// Draws a filled 14x14 anti-aliased circle at (1,1), leaving a one-pixel margin in the 16x16
    /// bitmap. A two-pixel white polyline is drawn on top, going (4,8) to (7,11) to (12,4) to form
    /// a tick. The caller owns the returned bitmap.
    /// </summary>
    static Bitmap CreateCheckIcon(Color c) { Bitmap b = new Bitmap(16,16); using (Graphics g = Graphics.FromImage(b)) { g.SmoothingMode = SmoothingMode.AntiAlias; g.FillEllipse(new SolidBrush(c),1,1,14,14); using (Pen p = new Pen(Color.White,2f)) g.DrawLines(p,new Point[]{new Point(4,8),new Point(7,11),new Point(12,4)}); } return b; }
    /// <summary>
    /// Uses the same circle as CreateCheckIcon, but draws two white diagonals between (5,5) and
    /// (11,11) that cross at the centre to form an X.
    /// </summary>
    static Bitmap CreateCrossIcon(Color c) { Bitmap b = new Bitmap(16,16); using (Graphics g = Graphics.FromImage(b)) { g.SmoothingMode = SmoothingMode.AntiAlias; g.FillEllipse(new SolidBrush(c),1,1,14,14); using (Pen p = new Pen(Color.White,2f)) { g.DrawLine(p,5,5,11,11); g.DrawLine(p,11,5,5,11); } } return b; }
    /// <summary>
    /// Writes the window placement and view state to the registry as integers and one string.
    /// </summary>
    void SaveWindowState() {
        // Minimized and maximized windows report their on-screen rectangle in Bounds.
        // RestoreBounds is used in those cases so the stored X/Y/W/H is always the normal-state
        // size. For example, a maximized window still stores its last restored 800x600 rectangle,
        // with WinMax=1.
        try { bool max = WindowState == FormWindowState.Maximized; WriteRegistryInt("WinMax", max ? 1 : 0); Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds; WriteRegistryInt("WinX", b.X); WriteRegistryInt("WinY", b.Y); WriteRegistryInt("WinW", b.Width); WriteRegistryInt("WinH", b.Height);
        // Falls back to "ALL" when there is no tab control or no selected tab. Every write shares
        // one try block that swallows exceptions, so if one write throws, the values after it are
        // not written.
        WriteRegistryString("TabName", MainTabs != null && MainTabs.SelectedTab != null ? MainTabs.SelectedTab.Text : "ALL"); WriteRegistryInt("SortCol", sortColumn); WriteRegistryInt("SortAsc", sortAscending?1:0); WriteRegistryInt("RuleFilter", SortColumn); WriteRegistryInt("HideLoopback", IsProtectionRunning?1:0);
        } catch {}
    }

    /// <summary>
    /// Creates the whole menu bar and installs it as the form's MainMenuStrip. The top-level menus
    /// are built in one order but added to the strip in another, at the end of this method.
    /// </summary>
    void BuildMenuBar() {
        // One MenuActions instance serves every menu. It holds references to the checkable items
        // so its handlers can read and update them, and it gets the form through its Form member.
        MenuActions menu = new MenuActions(); menu.Form = this;
        MenuStrip strip = new MenuStrip(); strip.Dock = DockStyle.Top;

        ToolStripMenuItem file = new ToolStripMenuItem("File");
        file.DropDownItems.Add("Export rules...", null, OnSettingsOpen);
        file.DropDownItems.Add("Import rules...", null, OnReportOpen);
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add("Protection service...", null, OnStatusRefresh);
        file.DropDownItems.Add(new ToolStripSeparator());
        menu.primaryMenuItem = CreateStartupMenuItem();
        file.DropDownItems.Add(menu.primaryMenuItem);
        // This handler runs each time the File menu is about to open, not only when the startup
        // item is clicked. It lets the item reflect the current state before it is shown.
        file.DropDownOpening += menu.OnPrimaryItemClick;
        file.DropDownItems.Add("Minimize to tray", null, OnExit);
        file.DropDownItems.Add("Exit Quametix", null, OnRefreshCounts);

        ToolStripMenuItem rules = new ToolStripMenuItem("Rules");
        // F5 is bound through ShortcutKeys, so the key works while the menu is closed, as long as
        // the main strip belongs to the form.
        ToolStripMenuItem refresh = new ToolStripMenuItem("Refresh (re-read all rules)", null, OnRefreshInBackground); refresh.ShortcutKeys = Keys.F5;
        rules.DropDownItems.Add(refresh);
        rules.DropDownItems.Add("New rule...", null, OnLoadSettings);
        rules.DropDownItems.Add("IP address groups...", null, OnRulesRefresh);
        rules.DropDownItems.Add("Port groups...", null, OnReloadFiltered);
        rules.DropDownItems.Add("DNS names...", null, OnOpenRules);
        rules.DropDownItems.Add("Clean up duplicate rules...", null, OnShowAdvancedDialog);
        rules.DropDownItems.Add("Clean up old app-version rules...", null, OnOpenFirewallSettings);
        rules.DropDownItems.Add(new ToolStripSeparator());
        // The three "Show" items are mutually exclusive views. Each is initially checked by
        // comparing SortColumn with 0, 1 or 2, so a value outside 0 to 2 leaves all three
        // unchecked.
        menu.firstModeItem = new ToolStripMenuItem("Show: all rules"); menu.firstModeItem.Checked = SortColumn == 0;
        menu.secondModeItem = new ToolStripMenuItem("Show: only Quametix rules"); menu.secondModeItem.Checked = SortColumn == 1;
        menu.thirdModeItem = new ToolStripMenuItem("Show: hide Quametix rules"); menu.thirdModeItem.Checked = SortColumn == 2;
        menu.modeSelected = menu.SelectMode;
        menu.firstModeItem.Click += menu.OnFirstModeClick;
        menu.secondModeItem.Click += menu.OnSecondModeClick;
        menu.thirdModeItem.Click += menu.OnThirdModeClick;
        rules.DropDownItems.Add(menu.firstModeItem);
        rules.DropDownItems.Add(menu.secondModeItem);
        rules.DropDownItems.Add(menu.thirdModeItem);
        rules.DropDownItems.Add(new ToolStripSeparator());
        menu.autoBanItem = new ToolStripMenuItem("When viewing an adapter: only interface-scoped rules");
        // CheckOnClick makes the item toggle itself. The change is reported through
        // CheckedChanged, which also fires if code sets Checked later.
        menu.autoBanItem.Checked = IsAscending; menu.autoBanItem.CheckOnClick = true;
        menu.autoBanItem.ToolTipText = "Hide rules that apply to ALL interfaces (InterfaceTypes=Any) and show only rules explicitly scoped to the selected adapter's interface type.";
        menu.autoBanItem.CheckedChanged += menu.OnAutoBanClick;
        rules.DropDownItems.Add(menu.autoBanItem);

        ToolStripMenuItem inbound = new ToolStripMenuItem("Inbound");
        inbound.DropDownItems.Add("Ban List", null, OnShowBans);
        inbound.DropDownItems.Add("Port Scans", null, OnShowScans);
        inbound.DropDownItems.Add("Failed Logins", null, OnShowLogins);
        inbound.DropDownItems.Add("Blocked today...", null, OnShowOverview);
        inbound.DropDownItems.Add("Ban an address...", null, OnOpenFiles);
        inbound.DropDownItems.Add(new ToolStripSeparator());
        inbound.DropDownItems.Add("Port-scan detection...", null, OnCheckAll);
        inbound.DropDownItems.Add("Failed-login protection...", null, OnShowReports);
        inbound.DropDownItems.Add("Web && flood protection...", null, OnRefreshIcons);
        inbound.DropDownItems.Add("Cloudflare protection...", null, OnRefreshRules);
        inbound.DropDownItems.Add("Quametix network list...", null, OnShowAlerts);
        // This item gets no initial Checked value here. Its state is set by UpdateAutoBanScanItem
        // each time the Inbound menu opens, and its click goes to the form's OnToggleAutoBan.
        menu.autoBanScanItem = new ToolStripMenuItem("Ban port scanners automatically");
        menu.autoBanScanItem.Click += OnToggleAutoBan;
        inbound.DropDownOpening += menu.UpdateAutoBanScanItem;
        inbound.DropDownItems.Add(menu.autoBanScanItem);
        inbound.DropDownItems.Add(new ToolStripSeparator());
        inbound.DropDownItems.Add("Whitelist (never ban)...", null, OnSaveLog);
        inbound.DropDownItems.Add("Watched ports (accepted risks)...", null, OnAutoUpdate);
        inbound.DropDownItems.Add("Device approval (unlock from my phone)...", null, OnShowTcp);

        ToolStripMenuItem view = new ToolStripMenuItem("View");
        view.DropDownItems.Add("Log", null, OnShowLog);
        view.DropDownItems.Add("Connections", null, OnShowConns);
        view.DropDownItems.Add("Port Scans", null, OnShowScanLog);
        view.DropDownItems.Add("Failed Logins", null, OnShowLoginLog);
        // The VPN Users view is added only when the process runs elevated. Otherwise the item does
        // not exist at all, rather than being shown disabled.
        if (IsElevated) view.DropDownItems.Add("VPN Users", null, OnShowVpn);
        // BuildViewMenu appends its own items after the four or five fixed ones added above.
        BuildViewMenu(view);

        // The Outbound menu item is also stored in ContextMenuItem, so the same instance is
        // reachable from elsewhere on the form.
        ToolStripMenuItem outbound = ContextMenuItem = new ToolStripMenuItem("Outbound");
        foreach (string profile in new string[] { "Domain", "Private", "Public" }) {
            ProfileInfo info = new ProfileInfo(); info.Name5 = profile;
            // Each of the three profiles gets its own OutboundDenyToggle holding the profile info,
            // the shared menu helper and a lower-cased key. For example, "Public" becomes
            // "public", which is the form passed to OutboundGuard.
            OutboundDenyToggle toggle = new OutboundDenyToggle(); toggle.profileName = info; toggle.menus = menu; toggle.profileKey = info.Name5.ToLowerInvariant();
            ToolStripMenuItem item = new ToolStripMenuItem("Block outbound on " + info.Name5 + " (ask per program)");
            // The initial check state is read from OutboundGuard before the CheckedChanged handler
            // is attached. Setting it this way therefore does not trigger the toggle handler.
            item.CheckOnClick = true; item.Checked = OutboundGuard.IsProfileBlockingOutbound(toggle.profileKey);
            toggle.toggleItem = item;
            toggle.toggleItem.CheckedChanged += toggle.OnDefaultDenyClick;
            outbound.DropDownItems.Add(toggle.toggleItem);
        }
        outbound.DropDownItems.Add(new ToolStripSeparator());
        // Add returns the created item, which is kept on the helper. UpdateAllowedProgramsItem can
        // then adjust it each time the Outbound menu opens.
        menu.allowedProgramsItem = outbound.DropDownItems.Add("Allowed programs...", null, OnRefreshStatus);
        outbound.DropDownOpening += menu.UpdateAllowedProgramsItem;
        outbound.DropDownItems.Add("Unusual traffic && quarantine...", null, OnFilterAll2);
        // This is true when any one of the three profiles blocks outbound, and false only when
        // none of them does. It is computed once, while the menu is built.
        IsQuarantined = OutboundGuard.IsProfileBlockingOutbound("domain") || OutboundGuard.IsProfileBlockingOutbound("private") || OutboundGuard.IsProfileBlockingOutbound("public");

        ToolStripMenuItem security = new ToolStripMenuItem("Security");
        ToolStripMenuItem scan = (ToolStripMenuItem)security.DropDownItems.Add("Run security scan...", null, OnCheckUpdates);
        // The scan entry is made bold by deriving a new Font from the item's current one. Only the
        // style changes; family and size are kept.
        scan.Font = new Font(scan.Font, FontStyle.Bold);
        security.DropDownItems.Add("System self-test...", null, OnShowAbout);
        security.DropDownItems.Add(new ToolStripSeparator());
        ToolStripMenuItem detection = new ToolStripMenuItem("Detection");
        AddAutoProtectionMenuItem(detection);
        detection.DropDownItems.Add(new ToolStripSeparator());
        detection.DropDownItems.Add("Uninstall protection...", null, OnResetTotals);
        ToolStripMenuItem alerts = new ToolStripMenuItem("Alerts && reporting");
        alerts.DropDownItems.Add("Alerts (e-mail / script)...", null, OnShowHelp);
        alerts.DropDownItems.Add("Notifications...", null, OnExportRules);
        alerts.DropDownItems.Add("Report attackers (AbuseIPDB)...", null, OnRescan);
        ToolStripMenuItem changes = new ToolStripMenuItem("Firewall changes");
        menu.watchItem = new ToolStripMenuItem("Watch for firewall changes made outside Quametix");
        menu.watchItem.CheckOnClick = true; menu.watchItem.Checked = FirewallWatcher.On;
        menu.watchItem.Click += menu.OnWatchClick;
        menu.autoRestoreItem = new ToolStripMenuItem("Switch the firewall back on / block inbound again automatically");
        menu.autoRestoreItem.CheckOnClick = true; menu.autoRestoreItem.Checked = FirewallWatcher.AutoRestore;
        menu.autoRestoreItem.Click += menu.OnAutoRestoreClick;
        changes.DropDownItems.Add("Firewall changes...", null, OnCloseForm);
        changes.DropDownItems.Add(new ToolStripSeparator());
        changes.DropDownItems.Add(menu.watchItem);
        changes.DropDownItems.Add(menu.autoRestoreItem);
        // The three submenus and a trailing separator are added in one call, after the two top
        // entries and their separator. The Under Attack entries then follow below them.
        security.DropDownItems.AddRange(new ToolStripItem[] { detection, alerts, changes, new ToolStripSeparator() });
        ToolStripMenuItem underAttack = new ToolStripMenuItem("Under Attack mode...", null, OnRefreshBans);
        underAttack.ForeColor = Color.FromArgb(180, 0, 0);
        // The initial Checked value comes from UnderAttackMode.AutoOn. UpdateUnderAttackItem runs
        // each time the Security menu opens, so the item can be refreshed there.
        menu.underAttackItem = new ToolStripMenuItem("Start Under Attack mode automatically on a password attack (Pro)");
        menu.underAttackItem.CheckOnClick = true; menu.underAttackItem.Checked = UnderAttackMode.AutoOn;
        menu.underAttackItem.Click += menu.OnUnderAttackClick;
        security.DropDownOpening += menu.UpdateUnderAttackItem;
        security.DropDownItems.Add(underAttack);
        security.DropDownItems.Add(menu.underAttackItem);
        ToolStripMenuItem lockdown = new ToolStripMenuItem("Outbound lockdown...", null, OnLaunchTool);
        lockdown.ForeColor = Color.FromArgb(180, 0, 0);
        security.DropDownItems.Add(lockdown);
        security.DropDownItems.Add(new ToolStripMenuItem("Phishing warnings...", null, OnStartCapture));
        security.DropDownItems.Add(new ToolStripSeparator());
        security.DropDownItems.Add("Incident log...", null, OnShowIncidents);
        security.DropDownItems.Add("New incident...", null, OnRefreshIncidents);
        security.DropDownItems.Add("Reports...", null, OnShowReportsLog);
        security.DropDownItems.Add(new ToolStripSeparator());
        security.DropDownItems.Add("Ask AI...", null, OnShowSupport);

        ToolStripMenuItem help = new ToolStripMenuItem("Help");
        // One bold Font is built from the form's font and shared by the two license items.
        Font bold = new Font(Font, FontStyle.Bold);
        ToolStripMenuItem buy = new ToolStripMenuItem("Buy license...", null, OnShowTipsMenu); buy.Font = bold;
        help.DropDownItems.Add(buy);
        ToolStripMenuItem change = new ToolStripMenuItem("Change license...", null, OnShowHelpDialog); change.Font = bold;
        help.DropDownItems.Add(change);
        help.DropDownItems.Add("License...", null, OnRunReport);
        help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add("Help contents (F1)", null, OnApplyFilter);
        help.DropDownItems.Add("Quick reference (text)...", null, OnClearFilter);
        help.DropDownItems.Add("AI access (MCP server)...", null, OnOpenFolder);
        help.DropDownItems.Add("AI relay service...", null, OnRunDiagnostics);
        help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add("Report a bug...", null, OnShowSetupDialog);
        help.DropDownItems.Add("Request a feature...", null, OnShowAdvancedDialogEdit);
        help.DropDownItems.Add("Problem reports...", null, OnOpenFirewallPage);
        help.DropDownItems.Add("Settings backup...", null, OnShowRules);
        help.DropDownItems.Add("Subscribe to the newsletter...", null, OnShowHeld);
        help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add("Check for updates...", null, OnShowOutbound);
        help.DropDownItems.Add("About Quametix", null, OnRefreshOutbound);

        // The strip's order differs from build order: File, Security, Rules, Inbound, Outbound,
        // the privacy menu, View, Help. In menu text, a doubled ampersand shows as a single "&"
        // instead of marking a mnemonic key.
        strip.Items.AddRange(new ToolStripItem[] { file, security, rules, inbound, outbound, BuildPrivacyMenu(), view, help });
        // Setting MainMenuStrip before adding the strip to Controls lets the form route menu
        // shortcut keys such as F5. BuildToolBar also reads this property to find the strip.
        MainMenuStrip = strip;
        Controls.Add(strip);
    }

    /// <summary>
    /// Adds the toolbar buttons to the end of the menu strip. It needs BuildMenuBar to have run
    /// first, or strip is null and the later calls on it throw.
    /// </summary>
    void BuildToolBar() {
        ListFilterToggles toggles = new ListFilterToggles(); toggles.Form = this;
        MenuStrip strip = MainMenuStrip;
        pauseButton = new ToolStripButton("Pause");
        pauseButton.ToolTipText = "Freeze the log view so you can read it.\nEverything keeps being recorded - port-scan detection and outbound prompts keep running.\nResume catches up.";
        pauseButton.Click += OnRefreshEvents;
        ToolStripButton clear = new ToolStripButton("Clear");
        clear.Click += OnClearLog;
        clear.ToolTipText = "Empty the log view and end an address / program filter (display only - nothing is deleted from Windows)";
        // The stored values are read as integers, and any nonzero value means on. When a value is
        // missing, Allowed and Blocked default to shown and Dropped defaults to hidden.
        showAllowed = ReadRegistryInt("ShowAllowed", 1) != 0;
        showBlocked = ReadRegistryInt("ShowBlocked", 1) != 0;
        showDropped = ReadRegistryInt("ShowDropped", 0) != 0;
        toggles.allowedButton = new ToolStripButton("Allowed");
        toggles.allowedButton.CheckOnClick = true; toggles.allowedButton.Checked = showAllowed;
        toggles.allowedButton.ForeColor = Color.FromArgb(0, 110, 0);
        toggles.allowedButton.ToolTipText = "Show allowed packets in the log";
        toggles.blockedButton = new ToolStripButton("Blocked");
        toggles.blockedButton.CheckOnClick = true; toggles.blockedButton.Checked = showBlocked;
        toggles.blockedButton.ForeColor = Color.FromArgb(170, 0, 0);
        toggles.blockedButton.ToolTipText = "Show packets blocked by a rule in the log";
        toggles.droppedButton = new ToolStripButton("Dropped");
        toggles.droppedButton.CheckOnClick = true; toggles.droppedButton.Checked = showDropped;
        toggles.droppedButton.ForeColor = Color.FromArgb(120, 70, 0);
        toggles.droppedButton.ToolTipText = "Low-level packet drops (noisy, mostly system defaults)";
        // The handlers are attached only after the initial Checked values are assigned. Restoring
        // the saved state therefore does not fire the toggles.
        toggles.allowedButton.CheckedChanged += toggles.OnShowAllowedClick;
        toggles.blockedButton.CheckedChanged += toggles.OnShowBlockedClick;
        toggles.droppedButton.CheckedChanged += toggles.OnShowDroppedClick;
        underAttackButton = new ToolStripButton("Under Attack");
        underAttackButton.ForeColor = Color.FromArgb(180, 0, 0);
        underAttackButton.Font = new Font(strip.Font, FontStyle.Bold);
        underAttackButton.ToolTipText = "Under Attack mode: close the admin doors (RDP, SSH, SQL ...) to the internet, admin logins (RDP, SSH, SQL ...) banned at the first failure, mail / VPN logins at half the limit,\nblock PowerShell / download tools to the internet - for a limited time, then everything is put back.";
        underAttackButton.Click += OnReloadView;
        ToolStripSeparator sepLog = new ToolStripSeparator(); sepLog.Margin = new Padding(6, 0, 6, 0);
        ToolStripSeparator sepShow = new ToolStripSeparator(); sepShow.Margin = new Padding(6, 0, 6, 0);
        ToolStripLabel showLabel = new ToolStripLabel("Show:");
        // ToolItems keeps the log-related group, from its leading separator through the three
        // filter buttons, as one set. These are the same instances that are added to the strip
        // below, not copies.
        ToolItems = new ToolStripItem[] { sepLog, pauseButton, clear, sepShow, showLabel, toggles.allowedButton, toggles.blockedButton, toggles.droppedButton };
        // The 28-pixel left margin sets the toolbar group apart from the last menu title.
        ToolStripSeparator sepStart = new ToolStripSeparator(); sepStart.Margin = new Padding(28, 0, 6, 0);
        ToolStripSeparator sepMid = new ToolStripSeparator(); sepMid.Margin = new Padding(6, 0, 6, 0);
        // Order on the strip: the Under Attack and lockdown buttons, the simple-view button, then
        // the log group that ToolItems also lists.
        strip.Items.AddRange(new ToolStripItem[] { sepStart, underAttackButton, CreateLockdownButton(), sepMid, CreateSimpleViewButton(), sepLog, pauseButton, clear, sepShow, showLabel, toggles.allowedButton, toggles.blockedButton, toggles.droppedButton });
    }
}
}
