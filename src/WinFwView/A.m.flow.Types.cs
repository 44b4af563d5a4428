using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using App;
using Firewall;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>The license server's plan answer: the options sold with the current billing period.</summary>
        private sealed class PlanLookup
        {
            public MainForm owner;
            public Func<Dictionary<string, object>, string, string> lookup;
            public string billingKey;
            public string billingValue;
            public List<Dictionary<string, object>> accounts;
            public List<Dictionary<string, object>> plans;

            public bool IsBilling(Dictionary<string, object> option)
            {
                return lookup(option, "billing") == billingValue;
            }

            // The option's display name, or the code when the server sent none.
            public string ResolveName(string code)
            {
                Dictionary<string, object> option = accounts.FirstOrDefault(o => lookup(o, "plan") == code);
                string name = option != null ? lookup(option, "name") : "";
                return name.Length > 0 ? name : code;
            }

            public string GetPlanCode(Dictionary<string, object> option)
            {
                return lookup(option, "plan");
            }
        }

        /// <summary>
        /// The change-plan dialog: a price is asked for first (Show price), and only the selection
        /// that was priced can be confirmed.
        /// </summary>
        private sealed class PlanChangeController
        {
            public DialogHost3 FormContext;
            public PlanLookup Lookup;
            public ComboBox PlanComboBox;
            public ComboBox BillingComboBox;
            public NumericUpDown QuantityBox;
            public Label StatusLabel;
            public Button ConfirmButton;
            public Func<string> CurrentPlanGetter;
            public List<string> BillingIds;
            public Action ClosedCallback;
            public string PreviewedPlan;
            public Func<string> CurrentSelection;
            public EventHandler ChangedHandler;
            public Func<string, Dictionary<string, object>> QuoteRequester;

            public string SelectedPlan()
            {
                List<string> codes = Lookup.plans.Select(Lookup.GetPlanCode).Distinct().ToList();
                int index = PlanComboBox.SelectedIndex;
                return index >= 0 && index < codes.Count ? codes[index] : null;
            }

            string SelectedBilling()
            {
                int index = BillingComboBox.SelectedIndex;
                return index >= 0 && index < BillingIds.Count ? BillingIds[index] : Lookup.billingValue;
            }

            // The billing list shows the variants of the chosen plan; the period itself stays.
            public void RefreshBillingOptions()
            {
                string plan = CurrentPlanGetter();
                BillingIds.Clear();
                BillingComboBox.Items.Clear();
                foreach (Dictionary<string, object> option in Lookup.plans.Where(o => Lookup.GetPlanCode(o) == plan))
                {
                    string billing = Lookup.lookup(option, "billing");
                    if (BillingIds.Contains(billing)) continue;
                    BillingIds.Add(billing);
                    string price = Lookup.lookup(option, "price");
                    BillingComboBox.Items.Add(billing + (price.Length > 0 ? " - " + price : ""));
                }
                if (BillingComboBox.Items.Count > 0) BillingComboBox.SelectedIndex = 0;
            }

            public string BuildSelectionKey()
            {
                return CurrentPlanGetter() + "|" + SelectedBilling() + "|" + (int)QuantityBox.Value;
            }

            // Any change of the selection needs a new price before it can be confirmed.
            public void OnPlanChanged(object sender, EventArgs e)
            {
                PreviewedPlan = null;
                ConfirmButton.Enabled = false;
                StatusLabel.Text = "Show price shows exactly what the change costs - nothing changes before you click Change plan.";
            }

            public void NotifyClosed(object sender, EventArgs e)
            {
                ClosedCallback();
                ChangedHandler(sender, e);
            }

            public Dictionary<string, object> RequestQuote(string action)
            {
                return LicenseManager.BuildPlanRequest(action, CurrentPlanGetter(), SelectedBilling(), (int)QuantityBox.Value);
            }

            // The server's own text when it sends one, otherwise its plain fields.
            string Describe(Dictionary<string, object> answer)
            {
                foreach (string key in new[] { "text", "message", "summary" })
                {
                    string value = Lookup.lookup(answer, key);
                    if (value.Length > 0) return value;
                }
                return string.Join("\n", answer.Where(p => p.Value != null && !(p.Value is object[]) && !(p.Value is Dictionary<string, object>) && p.Key != "error")
                    .Select(p => p.Key + ": " + p.Value).ToArray());
            }

            Dictionary<string, object> Ask(string action)
            {
                FormContext.OwnerForm.Cursor = Cursors.WaitCursor;
                try { return QuoteRequester(action); }
                catch (Exception ex)
                {
                    StatusLabel.Text = "The Quametix license server cannot be reached right now - please try again in a few minutes. Nothing was changed.\n(" + ex.Message + ")";
                    return null;
                }
                finally { FormContext.OwnerForm.Cursor = Cursors.Default; }
            }

            public void OnPreview(object sender, EventArgs e)
            {
                string key = CurrentSelection();
                Dictionary<string, object> answer = Ask("preview");
                if (answer == null) return;
                string error = Lookup.lookup(answer, "error");
                if (error.Length > 0) { StatusLabel.Text = LicenseManager.FriendlyServerError(error); return; }
                StatusLabel.Text = Describe(answer) + "\n\nBilled by " + Lookup.billingKey + ".";
                PreviewedPlan = key;
                ConfirmButton.Enabled = true;
            }

            public void OnConfirm(object sender, EventArgs e)
            {
                if (PreviewedPlan == null || PreviewedPlan != CurrentSelection())
                {
                    StatusLabel.Text = "Click Show price first - the change applies only to the selection that was priced.";
                    ConfirmButton.Enabled = false;
                    return;
                }
                if (MessageDialogs.Show(FormContext.OwnerForm, "Change your subscription to " + Lookup.ResolveName(CurrentPlanGetter()) + ", " + (int)QuantityBox.Value + " computer(s), as priced?\n\nThe change applies at once and is billed by " + Lookup.billingKey + ".", "Change plan", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                Dictionary<string, object> answer = Ask("change");
                if (answer == null) return;
                string error = Lookup.lookup(answer, "error");
                if (error.Length > 0) { StatusLabel.Text = LicenseManager.FriendlyServerError(error); return; }
                LicenseManager.InvalidateCache();
                MessageDialogs.Show(FormContext.OwnerForm, "Your plan was changed." + (Describe(answer).Length > 0 ? "\n\n" + Describe(answer) : ""), "Change plan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                try { Lookup.owner.RefreshLicenseStatus(); } catch { }
                FormContext.OwnerForm.DialogResult = DialogResult.OK;
                FormContext.OwnerForm.Close();
            }
        }
    }
}
