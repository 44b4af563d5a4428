/*
 * Holds the license and AI screens of the main window, along with the Win32 declarations they use.
 * ChangePlan2 asks the license server for an info dictionary and stops early in four cases: the
 * request fails, plan changes must go through the purchase page, the server reports an error, or
 * no plan fits the current billing period. Otherwise it builds a fixed-size dialog and hands its
 * controls and a shared PlanLookup to a PlanChangeController, which is wired before the first plan
 * is selected. OpenAskAi checks the license, then checks that some AI backend is set up, then
 * opens a chat with a redacted question that describes this computer. RefreshLicenseStatus
 * rewrites the status-bar label from a fresh license read, and InvokeWithLicenseRetry retries a
 * call once after the user accepts a new server certificate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        [DllImport("user32.dll", EntryPoint = "IsWindowEnabled")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "EnableWindow")]
        private static extern bool EnableWindow(IntPtr hWnd, bool enable);

        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint command);

        /// <summary>
        /// This overload marshals lParam as a UTF-16 string, while the IntPtr overload below passes
        /// a raw pointer or number.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageW(IntPtr hWnd, int message, IntPtr wParam, string lParam);

        /// <summary>
        /// On success the name buffer is allocated by the system and has to be released with
        /// NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", EntryPoint = "NetGetJoinInformation")]
        private static extern int NetGetJoinInformation(string server, out IntPtr nameBuffer, out int joinStatus);

        [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr SendMessageW(IntPtr hWnd, int message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "RedrawWindow")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr updateRect, IntPtr updateRegion, int flags);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// This is the same SendMessageW entry point with the same parameter list as the IntPtr
        /// overload, so it needs its own managed name, because C# cannot declare two methods with
        /// identical signatures.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr SendMessageW2(IntPtr hWnd, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Shows the change-plan dialog and preselects requestedPlan when it is offered, falling
        /// back to the current plan and then to the first entry; owner parents every message box
        /// and the dialog itself.
        /// </summary>
        private void ChangePlan2(string requestedPlan, IWin32Window owner)
        {
            // The lookup carries the shared state (billing text, all options, filtered plans,
            // delegates) that the controller reads after it is attached.
            var lookup = new PlanLookup();
            lookup.owner = this;
            Dictionary<string, object> info;
            // The wait cursor covers only the blocking server request, and the finally block
            // restores it on success, on an exception and on the early return from the catch.
            this.Cursor = Cursors.WaitCursor;
            try
            {
                info = LicenseManager.BuildPlanRequest("info", null, null, 0);
            }
            catch (Exception ex)
            {
                // When the request throws, nothing else runs, and the exception chain goes into
                // the message's detail text.
                MessageDialogs.ShowError(owner, "The Quametix license server cannot be reached right now - please try again in a few minutes. Nothing was changed.", "Change plan", MessageDialogs.FormatExceptionChain(ex));
                return;
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }

            // Every string read from info below goes through this delegate.
            lookup.lookup = PipeClient.GetString;
            string provider = lookup.lookup(info, "provider");
            // An empty provider name falls back to generic wording.
            lookup.billingKey = provider.Length > 0 ? provider : "the payment provider";

            // If either flag is exactly "True", no change is possible inside the app. The purchase
            // page opens instead, and a requested plan is appended, so "serverai" gives BuyUrl +
            // "&plan=serverai". A failure to launch it is ignored, and the method returns in both
            // cases.
            if (lookup.lookup(info, "nopaddle") == "True" || lookup.lookup(info, "nosub") == "True")
            {
                try
                {
                    Process.Start(LicenseManager.BuyUrl + (requestedPlan != null ? "&plan=" + requestedPlan : ""));
                }
                catch
                {
                }
                return;
            }

            // A non-empty error is turned into user-facing text and ends the flow before any
            // dialog is built.
            string error = lookup.lookup(info, "error");
            if (error.Length > 0)
            {
                MessageDialogs.Show(owner, LicenseManager.FriendlyServerError(error), "Change plan", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            string currentPlan = lookup.lookup(info, "plan");
            lookup.billingValue = lookup.lookup(info, "billing");
            int computers;
            // If the value is missing or not numeric, computers stays 0. The label still shows
            // that raw number, but the quantity box clamps it.
            int.TryParse(lookup.lookup(info, "computers"), out computers);
            // info["options"] is cast to an object array of dictionaries, and plans keeps only the
            // entries that pass IsBilling.
            lookup.accounts = ((object[])info["options"]).Cast<Dictionary<string, object>>().ToList();
            lookup.plans = lookup.accounts.Where(lookup.IsBilling).ToList();
            Func<string, string> planName = lookup.ResolveName;

            // An empty filtered list means no plan is offered for the current billing period.
            if (lookup.plans.Count == 0)
            {
                MessageDialogs.Show(owner, "No other plan is sold with your billing period (" + lookup.billingValue + ").", "Change plan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The form sits on context so that the controller reaches it through FormContext, and
            // the outer finally disposes it after ShowDialog returns or when building it throws.
            var context = new DialogHost3();
            context.OwnerForm = new Form
            {
                Text = "Change plan",
                Width = 560,
                Height = 430,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                Font = this.Font
            };
            try
            {
                var controller = new PlanChangeController();
                controller.FormContext = context;
                controller.Lookup = lookup;
                DialogFrame frame = DialogFrame.Create(context.OwnerForm, "card", context.OwnerForm.Text, "Change the plan or the number of computers of your subscription.");

                // A non-empty pending value makes the label 32 pixels high instead of 22 so that
                // the appended planned-change text fits.
                string pending = lookup.lookup(info, "pending");
                var currentLabel = new Label
                {
                    Left = 16,
                    Top = 14,
                    Width = 520,
                    Height = pending.Length > 0 ? 32 : 22,
                    Font = new Font(this.Font, FontStyle.Bold)
                };
                // For example, plan "pro", billing "yearly", 1 computer and used "1" give "Your
                // plan: <name of pro>, yearly, 1 computer (1 in use)", and with 3 computers the
                // word becomes "computers".
                currentLabel.Text = "Your plan: " + planName(currentPlan) + ", " + lookup.billingValue + ", " + computers
                    + " computer" + (computers == 1 ? "" : "s") + " (" + lookup.lookup(info, "used") + " in use)"
                    + (pending.Length > 0 ? " - planned: " + pending : "");
                context.OwnerForm.Controls.Add(currentLabel);

                context.OwnerForm.Controls.Add(new Label { Left = 16, Top = 50, Width = 90, Text = "New plan:" });
                controller.PlanComboBox = new ComboBox { Left = 120, Top = 46, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
                context.OwnerForm.Controls.Add(controller.PlanComboBox);

                context.OwnerForm.Controls.Add(new Label { Left = 16, Top = 82, Width = 90, Text = "Billing:" });
                // The billing combo starts disabled, and the note beside it explains that a
                // running subscription keeps its billing period.
                controller.BillingComboBox = new ComboBox { Left = 120, Top = 78, Width = 260, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false };
                context.OwnerForm.Controls.Add(controller.BillingComboBox);

                var billingNote = new Label
                {
                    Left = 386,
                    Top = 76,
                    Width = 150,
                    Height = 30,
                    ForeColor = Color.DimGray,
                    Font = new Font(this.Font.FontFamily, 7.5f),
                    Text = "stays as it is (set when you bought)"
                };
                context.OwnerForm.Controls.Add(billingNote);
                ToolTips.SetToolTip(billingNote, "A running subscription keeps its billing period. For another one: Manage subscription > cancel at the end of the period, then buy the new one.");

                context.OwnerForm.Controls.Add(new Label { Left = 16, Top = 114, Width = 90, Text = "Computers:" });
                // Math.Max keeps a parsed 0 at the Minimum of 1, because NumericUpDown throws when
                // Value is set outside Minimum to Maximum.
                controller.QuantityBox = new NumericUpDown
                {
                    Left = 120,
                    Top = 110,
                    Width = 70,
                    Minimum = 1,
                    Maximum = 1000,
                    Value = Math.Max(1, computers)
                };
                context.OwnerForm.Controls.Add(controller.QuantityBox);

                var previewButton = new Button { Text = "Show price", Left = 400, Top = 108, Width = 120, Height = 28 };
                context.OwnerForm.Controls.Add(previewButton);
                ToolTips.SetToolTip(previewButton, "What the new plan costs - nothing changes yet");

                controller.StatusLabel = new Label
                {
                    Left = 16,
                    Top = 150,
                    Width = 510,
                    Height = 170,
                    BorderStyle = BorderStyle.FixedSingle,
                    Padding = new Padding(8),
                    BackColor = Color.FromArgb(248, 248, 248)
                };
                context.OwnerForm.Controls.Add(controller.StatusLabel);

                // The confirm button starts disabled.
                controller.ConfirmButton = new Button
                {
                    Text = "Change plan",
                    Left = 300,
                    Top = 336,
                    Width = 120,
                    Height = 30,
                    Enabled = false,
                    Font = new Font(this.Font, FontStyle.Bold)
                };
                context.OwnerForm.Controls.Add(controller.ConfirmButton);

                // DialogResult.Cancel together with CancelButton makes both Close and Esc end
                // ShowDialog.
                var closeButton = new Button { Text = "Close", Left = 428, Top = 336, Width = 92, Height = 30, DialogResult = DialogResult.Cancel };
                context.OwnerForm.Controls.Add(closeButton);
                context.OwnerForm.CancelButton = closeButton;

                // The frame places Close and Change plan as trailing buttons, and IsBare and
                // Layout are applied only once all controls exist.
                DialogFrame.StyleButton(controller.ConfirmButton, Phase.Starting);
                frame.AddTrailingButtons(new Control[] { closeButton, controller.ConfirmButton });
                frame.IsBare = true;
                frame.Layout();

                // The items are the display names of the distinct plan codes in first-seen order.
                // planCodes below repeats the same Select and Distinct, so a combo index maps to
                // the code at the same position.
                foreach (string plan in lookup.plans.Select(lookup.GetPlanCode).Distinct())
                    controller.PlanComboBox.Items.Add(planName(plan));

                // These delegates and handlers are assigned before SelectedIndex is set, because
                // that assignment raises SelectedIndexChanged and runs NotifyClosed against this
                // state.
                controller.CurrentPlanGetter = controller.SelectedPlan;
                controller.BillingIds = new List<string>();
                controller.ClosedCallback = controller.RefreshBillingOptions;
                controller.PreviewedPlan = null;
                controller.CurrentSelection = controller.BuildSelectionKey;
                controller.ChangedHandler = controller.OnPlanChanged;
                controller.PlanComboBox.SelectedIndexChanged += controller.NotifyClosed;
                controller.BillingComboBox.SelectedIndexChanged += controller.ChangedHandler;
                controller.QuantityBox.ValueChanged += controller.ChangedHandler;

                List<string> planCodes = lookup.plans.Select(lookup.GetPlanCode).Distinct().ToList();
                // IndexOf gives -1 for a code that is not offered, and Math.Max turns that into
                // the first entry. With codes [a, b], requestedPlan null and current plan "b",
                // index 1 is selected.
                controller.PlanComboBox.SelectedIndex = Math.Max(0, planCodes.IndexOf(requestedPlan ?? currentPlan));

                // QuoteRequester and the two click handlers are attached last, after the initial
                // selection has run.
                controller.QuoteRequester = controller.RequestQuote;
                previewButton.Click += controller.OnPreview;
                controller.ConfirmButton.Click += controller.OnConfirm;
                // This call is modal and returns only after the dialog closes.
                context.OwnerForm.ShowDialog(owner);
            }
            finally
            {
                if (context.OwnerForm != null) context.OwnerForm.Dispose();
            }
        }

        /// <summary>
        /// Returns the opened chat window, or null when the license or the AI setup stops it; a
        /// null owner means this main window is the parent.
        /// </summary>
        private AiChatForm OpenAskAi(string title, string question, Form owner = null)
        {
            IWin32Window window = owner ?? this;
            // Without the "ai" feature, the user is offered an upgrade, and answering Yes opens
            // the plan change with "serverai" requested.
            if (!LicenseManager.HasFeature("ai"))
            {
                // The license name appears in the text only while a license is active.
                string license = LicenseManager.Active ? LicenseManager.PlanName : "";
                if (MessageDialogs.Show(window,
                        "Ask AI - the built-in AI security analyst - is part of Quametix Pro + AI.\n\nOn every screen it explains what you see in plain language, judges whether an address, login or program is dangerous, and tells you what to do.\n\n"
                        + (license.Length > 0 ? "Your license: " + license + ". " : "")
                        + "Upgrade now? Same key, nothing to reinstall - Ask AI works as soon as the payment is through.",
                        "Ask AI - Pro + AI", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    ChangePlan("serverai", window);
                return null;
            }

            bool hasCli = ClaudeCli.FindClaudeExecutable() != null;
            bool hasRelay = RelayClient.Configured;
            // With neither backend available, the user is offered the relay settings, but they
            // open only when no explicit owner was passed.
            if (!hasCli && !hasRelay)
            {
                if (MessageDialogs.Show(window,
                        "No AI is set up yet.\n\nUse the Quametix AI relay service (comes with your Quametix license: Help > AI relay service), or install an AI tool (Claude Code) on this computer.\n\nOpen the AI relay service settings now?",
                        "Ask AI", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes && owner == null)
                    ShowAiRelayDialog();
                return null;
            }

            // A null question becomes empty; the machine name, the system profile with carriage
            // returns removed and the administrator state are then appended.
            question = (question ?? "").TrimEnd()
                + "\n\nTHIS COMPUTER (" + Environment.MachineName + "):\n"
                + SystemProfile.Text.Replace("\r", "")
                + "\nQuametix runs " + (isAdministrator ? "as administrator" : "WITHOUT administrator rights") + ".";
            SubmitKnownAccounts();
            // Redaction runs on the fully assembled text, so the appended machine details pass
            // through it too.
            question = AiTextRedactor.Redact(question);

            var chat = new AiChatForm(title, question, hasCli, hasRelay, RelayClient.ServiceName, McpEndpointUrl, BuildPrompt);
            // The chat is shown modeless, so the window is returned at once.
            chat.Show(window);
            return chat;
        }

        /// <summary>
        /// Rebuilds the text, color and tooltip of the status-bar license label from a freshly read
        /// license state, then runs the status check and usage reporting.
        /// </summary>
        private void RefreshLicenseStatus()
        {
            // The method does nothing while the label does not exist.
            if (StatusEventsLabel == null) return;
            LicenseManager.InvalidateCache();
            LicenseState state = ReadLicenseState();
            bool licensed = state.IsEnabled;
            string detail = state.Detail;
            // The warning needs a valid license plus a hidden or pinned state, or a detail
            // containing "left" or "not reached", matched with case.
            bool warning = licensed && (state.IsHidden || state.IsPinned || detail.Contains("left") || detail.Contains("not reached"));
            bool offerBuy = NeedsPurchase(state) && !state.IsHidden;

            // The branches are checked in order: unlicensed, then a pinned trial whose LastCode is
            // not int.MinValue, then the warning detail cut to 60 characters, so a 75-character
            // detail shows its first 60 plus "...", and finally plain "Licensed".
            if (!licensed)
                StatusEventsLabel.Text = "UNLICENSED - protection stopped" + (offerBuy ? " · Buy" : "");
            else if (state.IsPinned && state.LastCode != int.MinValue)
                StatusEventsLabel.Text = "Trial - " + FormatDaysLeft(state.LastCode) + " · Buy";
            else if (warning)
                StatusEventsLabel.Text = detail.Length > 60 ? detail.Substring(0, 60) + "..." : detail;
            else
                StatusEventsLabel.Text = "Licensed";

            // The colors follow the same precedence as the text: red when unlicensed, then amber
            // for a warning, otherwise green.
            StatusEventsLabel.ForeColor = !licensed ? Color.FromArgb(200, 0, 0) : warning ? Color.FromArgb(190, 110, 0) : Color.FromArgb(0, 120, 50);
            StatusEventsLabel.ToolTipText = detail + "\nClick: license, plan & billing" + (offerBuy ? " - Buy license" : "");
            UpdateSidebarLicense();
            // Each follow-up call has its own empty catch, so a failure in the status check does
            // not stop usage reporting, and neither undoes the label update.
            try
            {
                CheckLicenseStatus();
            }
            catch
            {
            }
            try
            {
                UsageReporter.SendUsageIfDue();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs call once. On a certificate-trust exception the user is asked: No sets cancelled
        /// and returns null, while Yes saves the pin and runs call a second time. Exceptions from
        /// that second call, and any other exception types, propagate to the caller.
        /// </summary>
        private T InvokeWithLicenseRetry<T>(Form owner, Func<T> call, out bool cancelled) where T : class
        {
            cancelled = false;
            try
            {
                return call();
            }
            catch (RelayClient.CertificateTrustException ex)
            {
                // The wait cursor is cleared while the question is shown and set again before the
                // retry; Button2 makes No the default answer.
                this.Cursor = Cursors.Default;
                if (MessageDialogs.Show(owner, ex.Question, "Quametix", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    cancelled = true;
                    return default(T);
                }
                RelayClient.SavePin(ex.PublicKeyHash);
                this.Cursor = Cursors.WaitCursor;
                return call();
            }
        }
    }
}
