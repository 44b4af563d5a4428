/*
 * Builds and shows three modal, fixed-size dialogs from the main window: the license dialog, the
 * list of computers on the license, and the AI relay settings. Each method follows the same
 * pattern. It creates a small host object that points back at this form and at the new dialog, and
 * a UI object whose fields receive the created controls. It then wires control events and delegate
 * fields to that UI object's methods, hands the buttons to the frame from DialogFrame.Create for
 * layout, and calls ShowDialog. Controls use absolute pixel positions. The license dialog grows by
 * 54 pixels when there is no usable license, to fit an extra trial row.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace WinFwView {
    public partial class MainForm : Form {

        private void ShowLicenseDialog() {
            // Counts as unlicensed when the manager is inactive or holds an empty key; either
            // alone is enough.
            bool unlicensed=!global::App.LicenseManager.Active || global::App.LicenseManager.Key.Length==0;
            // Extra height for the trial e-mail row. For example, 632 becomes 686, and the
            // statistics checkbox and Close button below move down by the same 54.
            int extra=unlicensed?54:0;
            // The context holds this form and the dialog, and receives the seats link click, so
            // both references must be set before the dialog is shown.
            var context=new LicenseDialogContext();
            context.Host=this;
            // The using block disposes the dialog and its child controls once ShowDialog returns.
            using(var dlg=new Form { Text="Quametix license", ClientSize=new Size(620,632+extra), StartPosition=FormStartPosition.CenterParent, FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false, ShowInTaskbar=false }) {
            context.OwnerForm=dlg;
            var ui=new LicenseDialog();
            ui.LinkHandler=context;
            // The frame made here is completed only at the end, after every control has been
            // added, through AddTrailingButtons and Layout.
            var fe=global::Firewall.DialogFrame.Create(dlg, "key", dlg.Text, "This computer's plan, license key and validity - and who gets security notices.");
            ui.StatusHeading=new Label { Left=12, Top=12, Width=596, Height=44, Font=new Font("Segoe UI Semibold",11) };
            dlg.Controls.Add(ui.StatusHeading);
            ui.LastCheckLabel=new Label { Left=12, Top=60, Width=596, Height=76 };
            dlg.Controls.Add(ui.LastCheckLabel);
            var gb=new GroupBox { Text="This computer", Left=12, Top=140, Width=596, Height=76 };
            dlg.Controls.Add(gb);
            gb.Controls.Add(new Label { Left=12, Top=22, Width=90, Text="Name:" });
            gb.Controls.Add(new Label { Left=106, Top=22, Width=300, Text=Environment.MachineName });
            gb.Controls.Add(new Label { Left=12, Top=46, Width=90, Text="Fingerprint:" });
            gb.Controls.Add(new Label { Left=106, Top=44, Width=220, Text=global::App.LicenseManager.Fingerprint, Font=new Font("Consolas",11,FontStyle.Bold) });
            var lnkCopy=new LinkLabel { Left=330, Top=47, AutoSize=true, Text="Copy" };
            gb.Controls.Add(lnkCopy);
            lnkCopy.LinkClicked += CopyFingerprint;
            var lnkSeats=new LinkLabel { Left=400, Top=22, AutoSize=true, Text="Computers of this license..." };
            gb.Controls.Add(lnkSeats); ToolTips.SetToolTip(lnkSeats, "Which computers use this license - and remove an old or broken one, so the license can move to a new PC.");
            lnkSeats.LinkClicked += context.OnLinkClicked;
            dlg.Controls.Add(new Label { Left=12, Top=232, Width=100, Text="License key:" });
            // Prefilled with the currently stored key so the user can re-check it or replace it.
            ui.KeyBox=new TextBox { Left=112, Top=229, Width=330, Text=global::App.LicenseManager.Key, Font=new Font("Consolas",10) };
            // Letters typed into the key box are upper-cased by the TextBox itself.
            ui.KeyBox.CharacterCasing=CharacterCasing.Upper;
            dlg.Controls.Add(ui.KeyBox);
            var btnCheck=new Button { Text="Check license", Left=452, Top=227, Width=156, Height=28 };
            dlg.Controls.Add(btnCheck);
            ui.ResultLabel=new Label { Left=112, Top=262, Width=496, Height=52 };
            dlg.Controls.Add(ui.ResultLabel);
            ui.CheckButton=new Button { Text="Start 30-day trial", Left=112, Top=318, Width=160, Height=28 };
            dlg.Controls.Add(ui.CheckButton);
            // Caption and tooltip both switch on Paid, so the same button means either buy or
            // change.
            ui.BuyButton=new Button { Text=global::App.LicenseManager.Paid?"Change license...":"Buy license...", Left=282, Top=318, Width=150, Height=28, Font=new Font(Font,FontStyle.Bold) };
            dlg.Controls.Add(ui.BuyButton);
            // The portal link stays hidden when ManageUrl is empty.
            var lnkPortal=new LinkLabel { Left=442, Top=324, AutoSize=true, Text="Manage subscription...", Visible=global::App.LicenseManager.ManageUrl.Length>0 };
            dlg.Controls.Add(lnkPortal);
            ToolTips.SetToolTip(ui.BuyButton, global::App.LicenseManager.Paid?"Change the plan or the number of computers of your subscription: Show price shows exactly what you pay, the change applies at once - same key, same subscription.":
                "Opens the Quametix buy page with this computer's key: pay online and the license switches over by itself - same key, nothing to type.");
            lnkPortal.LinkClicked += OpenManageLink;
            // The first sentence depends on whether a preinstall partner is set. The
            // stopped-protection warning and the current acceptance text are always appended. The
            // trailing space keeps the link text separate.
            string intro=(global::App.Preinstall.Partner.Length>0?"Pre-installed by the seller of this computer. ":
                "One trial per computer; up to 5 on one connection share it. A license is for its computers. After paying, click Check license - or wait: Quametix checks by itself. ")+
                "Without a valid license, Quametix stops protecting: no automatic bans, no profile lock.\n"+global::Firewall.LicenceAgreement.DescribeCurrentAcceptance()+" ";
            const string agreement="Read the licence agreement";
            var lnkAgreement=new LinkLabel { Left=12, Top=358, Width=596, Height=32, ForeColor=Color.DimGray, Text=intro+agreement };
            // The link area starts at intro.Length, so only the appended phrase is clickable. For
            // example, with a 200-character intro, characters 200 through 225 form the
            // 26-character link.
            lnkAgreement.LinkArea=new LinkArea(intro.Length, agreement.Length);
            lnkAgreement.LinkClicked+=OpenEula;
            dlg.Controls.Add(lnkAgreement);
            // Stays null unless the unlicensed branch below creates the box, so anything reading
            // it must handle null.
            ui.TrialKeyBox=null;
            // Delegate fields are assigned before the first OperationEnded call below, which runs
            // RefreshStatus once at build time.
            ui.OperationEnded=ui.RefreshStatus;
            ui.BuyButton.Click+=ui.OnManageClicked;
            ui.ShowMessage=ui.ShowResult;
            btnCheck.Click+=ui.OnCheckClicked;
            ui.CheckButton.Click+=ui.OnTrialClicked;
            // By this point the status heading, last-check label, key box, result label and both
            // buttons exist.
            ui.OperationEnded();
            var gbContact=new GroupBox { Text="Contact for security and licence notices (e-mail, optional)", Left=12, Top=394, Width=596, Height=162 };
            dlg.Controls.Add(gbContact);
            gbContact.Controls.Add(new Label { Left=12, Top=25, Width=72, Text="E-mail:" });
            // MaxLength 254 is the same limit the trial reminder box uses.
            ui.ContactEmailBox=new TextBox { Left=86, Top=22, Width=250, MaxLength=254 };
            gbContact.Controls.Add(ui.ContactEmailBox);
            gbContact.Controls.Add(new Label { Left=346, Top=25, Width=56, Text="Name:" });
            ui.ContactNameBox=new TextBox { Left=404, Top=22, Width=180, MaxLength=100 };
            gbContact.Controls.Add(ui.ContactNameBox);
            gbContact.Controls.Add(new Label { Left=12, Top=55, Width=72, Text="Company:" });
            ui.ContactAddressBox=new TextBox { Left=86, Top=52, Width=250, MaxLength=150 };
            gbContact.Controls.Add(ui.ContactAddressBox);
            gbContact.Controls.Add(new Label { Left=346, Top=55, Width=56, Text="Country:" });
            // Free text up to 60 characters, with suggest-and-append completion taken from the
            // country names added next.
            ui.ContactLanguageBox=new ComboBox { Left=404, Top=52, Width=180, DropDownStyle=ComboBoxStyle.DropDown, MaxLength=60, AutoCompleteMode=AutoCompleteMode.SuggestAppend, AutoCompleteSource=AutoCompleteSource.ListItems };
            ui.ContactLanguageBox.Items.AddRange(global::App.ContactClient.CountryNames());
            gbContact.Controls.Add(ui.ContactLanguageBox);
            gbContact.Controls.Add(new Label { Left=12, Top=82, Width=572, Height=32, ForeColor=Color.DimGray,
                Text="We only use it for important notices about Quametix: security, licence and updates. No newsletter unless you subscribe separately. Leave it empty if you do not want this; clear it (Remove) at any time." });
            var btnSaveContact=new Button { Text="Save contact", Left=12, Top=120, Width=116, Height=28 };
            gbContact.Controls.Add(btnSaveContact);
            ui.SaveContactButton=new Button { Text="Remove", Left=134, Top=120, Width=84, Height=28 };
            gbContact.Controls.Add(ui.SaveContactButton);
            ui.ContactStatusLabel=new Label { Left=226, Top=116, Width=362, Height=40, ForeColor=Color.DimGray, UseMnemonic=false };
            gbContact.Controls.Add(ui.ContactStatusLabel);
            ToolTips.SetToolTip(ui.ContactEmailBox, "Optional. Who should get important notices about Quametix for this license - e.g. your IT contact.\nIf your reseller entered one when buying, yours replaces it.");
            // ContactLoaded starts false. Every edit to the four contact fields routes to the
            // single MarkContactEdited handler.
            ui.ContactLoaded=false;
            EventHandler edited=ui.MarkContactEdited;
            ui.ContactEmailBox.TextChanged+=edited;
            ui.ContactNameBox.TextChanged+=edited;
            ui.ContactAddressBox.TextChanged+=edited;
            ui.ContactLanguageBox.TextChanged+=edited;
            ui.ContactSaved=ui.ShowContact;
            // The contact is loaded on Shown, after the dialog is on screen, not while it is being
            // built.
            dlg.Shown+=ui.OnLoadContactClicked;
            ui.ContactRemoval=ui.SaveContact;
            // The Remove button starts disabled.
            ui.SaveContactButton.Enabled=false;
            btnSaveContact.Click+=ui.OnSaveContactClicked;
            ui.SaveContactButton.Click+=ui.OnRemoveContactClicked;
            // The partner row occupies y 561 to 596 and is not shifted by extra.
            ui.PartnerLabel=new Label { Left=12, Top=566, Width=150, Text="Partner code (optional):" };
            dlg.Controls.Add(ui.PartnerLabel);
            ui.PartnerBox=new TextBox { Left=164, Top=563, Width=130, MaxLength=16, CharacterCasing=CharacterCasing.Upper };
            dlg.Controls.Add(ui.PartnerBox);
            ui.PartnerApplyButton=new Button { Text="Add", Left=300, Top=561, Width=64, Height=26 };
            dlg.Controls.Add(ui.PartnerApplyButton);
            ui.PartnerStatusLabel=new Label { Left=370, Top=566, Width=238, Height=30, ForeColor=Color.DimGray, Text="from a video or article - 20 % off your first payment" };
            dlg.Controls.Add(ui.PartnerStatusLabel);
            // PartnerDone is assigned to RefreshPartner and run once, so the partner row reflects
            // its state before the dialog opens.
            ui.PartnerDone=ui.RefreshPartner;
            ui.PartnerApplyButton.Click+=ui.OnApplyPartnerClicked;
            ui.PartnerDone();
            // The trial row fills exactly the 54 extra pixels, from 602 to the label ending at
            // 650.
            if(unlicensed) {
                dlg.Controls.Add(new Label { Left=12, Top=605, Width=230, Text="E-mail for trial reminders (optional):" });
                ui.TrialKeyBox=new TextBox { Left=244, Top=602, Width=250, MaxLength=254 };
                dlg.Controls.Add(ui.TrialKeyBox);
                dlg.Controls.Add(new Label { Left=244, Top=630, Width=364, Height=20, ForeColor=Color.DimGray, Text="For reminders about your trial - never shared." });
                ToolTips.SetToolTip(ui.TrialKeyBox, "Optional. Quametix AI Security may remind you before your trial ends. Leave it empty if you do not want this.");
                // Reads CheckButton.Enabled after OperationEnded has run, so it sees the state set
                // by the status refresh.
                ui.TrialKeyBox.ReadOnly=!ui.CheckButton.Enabled; // the trial already ran
            }
            // Top is 600, or 654 when unlicensed, which keeps the checkbox below the trial row.
            ui.EnabledCheck=new CheckBox { Left=12, Top=600+extra, Width=500, Text="Share anonymous statistics (counts only - no addresses, names or log lines)", Checked=global::App.Controls.BanStatistics.Enabled };
            ToolTips.SetToolTip(ui.EnabledCheck, "Once an hour: how many connections were blocked and how many attackers were banned, by type.\nAdded up over all Quametix installations for the public numbers on quametix.example.");
            ui.EnabledCheck.CheckedChanged+=ui.OnEnabledChanged;
            dlg.Controls.Add(ui.EnabledCheck);
            // DialogResult OK lets this button close the modal dialog without a click handler.
            var close=new Button { Text="Close", Left=523, Top=596+extra, Width=85, Height=28, DialogResult=DialogResult.OK };
            dlg.Controls.Add(close);
            // Enter triggers Check license rather than Close.
            dlg.AcceptButton=btnCheck;
            fe.AddTrailingButtons(new Control[] { close });
            // IsBare is set before Layout, and Layout comes last so it sees every control already
            // added.
            fe.IsBare=true; fe.Layout();
            // Blocks until the dialog closes, with this form as owner.
            dlg.ShowDialog(this);
            }
        }
        // Every computer of the license: remove one that is gone (broken, re-imaged, replaced) so the
        // license works elsewhere.
        private void ShowLicenseComputers(IWin32Window owner){
            // The holder object gets the dialog as OwnerForm before anything is wired.
            var context=new DialogHost3();
            using(var dlg=new Form { Text="Computers of this license", ClientSize=new Size(560,330), StartPosition=FormStartPosition.CenterParent, FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false, ShowInTaskbar=false }) {
            context.OwnerForm=dlg;
            var ui=new ComputersDialog();
            ui.Holder=context;
            ui.Host=this;
            var fe=global::Firewall.DialogFrame.Create(dlg, "key", dlg.Text, "Which computers use this license - remove an old one to move the license to a new PC.");
            ui.ComputerList=new ListView { Left=12, Top=12, Width=536, Height=200, View=View.Details, FullRowSelect=true, HideSelection=false, MultiSelect=false };
            // Widths are 180 for Computer, 110 for the unnamed last column and 120 for the other
            // two, 530 in total, which fits the 536-pixel list.
            foreach(string c in new[]{"Computer","Last seen","Quametix version",""}) ui.ComputerList.Columns.Add(c,c=="Computer"?180:c==""?110:120);
            dlg.Controls.Add(ui.ComputerList);
            ui.StatusLabel=new Label { Left=12, Top=218, Width=536, Height=62, ForeColor=Color.DimGray, UseMnemonic=false, Text="Uninstalling Quametix frees its computer by itself. A computer that is gone (broken, sold, reinstalled) can be removed here - the license then works on another PC. A trial is not reset by this." };
            dlg.Controls.Add(ui.StatusLabel);
            // Starts disabled. Its enabled state is left to OnSelectionChanged, and MultiSelect is
            // off, so at most one row is selected.
            ui.RemoveButton=new Button { Text="Remove", Left=12, Top=290, Width=100, Height=28, Enabled=false };
            dlg.Controls.Add(ui.RemoveButton);
            var close=new Button { Text="Close", Left=463, Top=290, Width=85, Height=28, DialogResult=DialogResult.OK };
            dlg.Controls.Add(close);
            // ShowMessage and Reloaded are delegate fields pointing back into the same UI object.
            ui.ShowMessage=ui.ShowStatus;
            ui.Reloaded=ui.LoadComputers;
            ui.ComputerList.SelectedIndexChanged+=ui.OnSelectionChanged;
            ui.RemoveButton.Click+=ui.OnRemoveClicked;
            // Runs OnRemoveCompleted once the dialog is first shown, so the list is filled only
            // after the window appears.
            dlg.Shown+=ui.OnRemoveCompleted;
            // AddLeadingButtons returns an object that accepts the chained AddTrailingButtons
            // call, placing Remove on one side and Close on the other.
            fe.AddLeadingButtons(new Control[] { ui.RemoveButton }).AddTrailingButtons(new Control[] { close });
            fe.IsBare=true; fe.Layout();
            // Uses the owner passed in rather than this form, so a caller can stack this dialog
            // above another dialog.
            dlg.ShowDialog(owner);
            }
        }
        private void ShowAiRelayDialog(){
            // The closer receives the License link click and holds both this form and the dialog.
            var closer=new AboutContext();
            closer.Host=this;
            using(var dlg=new Form { Text="AI relay service", ClientSize=new Size(600,290), StartPosition=FormStartPosition.CenterParent, FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false, ShowInTaskbar=false }) {
            closer.DialogForm=dlg;
            var panel=new AiOptionsPanel();
            panel.CloseHandler=closer;
            var fe=global::Firewall.DialogFrame.Create(dlg, "plug", dlg.Text, "The Quametix service that answers Ask AI - and what it gets to see.");
            dlg.Controls.Add(new Label { Left=12, Top=10, Width=576, Height=48,
                Text="Ask AI works without an AI installed on this computer: it asks the Quametix AI relay service ("+global::Firewall.RelayClient.Host+", encrypted, outbound only). It comes with your Quametix license." });
            var seat=global::App.LicenseManager.Last;
            // The && chain reads seat.IsCommercial only when the license is active and Last is not
            // null.
            var included=global::App.LicenseManager.Active && seat!=null && seat.IsCommercial;
            // Three outcomes. Included shows green. An inactive license shows red with StateText.
            // An active license without a commercial seat shows red with the "not included" text.
            dlg.Controls.Add(new Label { Left=12, Top=64, Width=576, Height=36,
                ForeColor=included?Color.FromArgb(0,120,50):Color.FromArgb(200,0,0),
                Text=included?"✔ Your license includes the AI relay service.":
                    (!global::App.LicenseManager.Active?"✖ No valid license - "+global::App.LicenseManager.StateText:"✖ Your license does not include the AI relay service.") });
            // Enabled only when included. Checked only when included and the AiRelayOff setting,
            // which defaults to 0 when absent, is 0.
            panel.AiRelayCheck=new CheckBox { Left=12, Top=104, Width=560, Text="Use the AI relay service for Ask AI",
                Enabled=included, Checked=included && global::Firewall.ProtectionSettings.GetInt("AiRelayOff",0)==0 };
            dlg.Controls.Add(panel.AiRelayCheck);
            panel.AiRelayCheck.CheckedChanged+=panel.OnRelayChanged;
            var lnkLicense=new LinkLabel { Left=12, Top=134, AutoSize=true, Text="License..." };
            dlg.Controls.Add(lnkLicense);
            // The License link goes to the closer's OnCloseClicked handler.
            lnkLicense.LinkClicked+=closer.OnCloseClicked;
            dlg.Controls.Add(new Label { Left=12, Top=160, Width=576, Height=34, ForeColor=Color.DimGray,
                Text="Questions and the context Quametix adds are sent to the relay service and its AI. The AI can only READ - it never changes anything on this computer." });
            // Reflects AiTextRedactor.Enabled, and changes go to OnEnabledChanged.
            panel.AiEnabledCheck=new CheckBox { Left=12, Top=200, Width=576, Text="Hide user names, e-mail addresses and people's names from the AI (recommended)",
                Checked=global::App.AiTextRedactor.Enabled };
            dlg.Controls.Add(panel.AiEnabledCheck);
            dlg.Controls.Add(new Label { Left=30, Top=222, Width=558, Height=30, ForeColor=Color.DimGray,
                Text="They are replaced by USER-1, USER-2 ... before sending; the answer shows the real names on this computer only. IP addresses stay visible." });
            panel.AiEnabledCheck.CheckedChanged+=panel.OnEnabledChanged;
            var close=new Button { Text="Close", Left=503, Top=254, Width=85, Height=28, DialogResult=DialogResult.OK }; dlg.Controls.Add(close);
            dlg.AcceptButton=close; // Enter closes this window
            fe.AddTrailingButtons(new Control[] { close });
            // Layout runs last, after IsBare is set and all controls and buttons are in place.
            fe.IsBare=true;            fe.Layout();
            dlg.ShowDialog(this);
            }
        }
    }
}
