/*
 * Adds a customer picker and a recipients box to the e-mail form and sends the result as an e-mail
 * request. When the user picks a customer, the view loads that customer's contacts from the API
 * and offers their e-mail addresses as recipient choices. Before sending, the selected customer
 * key becomes email.company_id and the chosen entries' text becomes email.to, and then
 * discussionService.SendEmailReq sends the email object. The email object, layout and
 * recipientsLbl are not declared here.
 */
using RenlaVio.v2.Controls.Select;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenlaVio.v2.Views.Detail
{
    public class SendEmailRequestView : SendEmailView
    {
        // UI
        Label customerLbl;
        DbSelectBox customerSelect;
        MultiEntryBox recipientsSelect;
        protected override void InitCustomerAndRecipients()
        {
            customerLbl = new Label
            {
                Font = FormHelper.PoppinsSemiBold,
                TextColor = PrilatixColors.DefaultForeground,
                Text = Prilatix.Language.Translate("customer"),
            };
            // The DbParams slots follow the inline labels, and the status='A' filter appears in
            // both the identifier and the search condition, so only companies with that status are
            // offered.
            customerSelect = new DbSelectBox
            {
                BackgroundColor = PrilatixColors.FieldBackground,
                IsOpenBackgroudnColor = PrilatixColors.HighlightColor,
                IsClosedBackgroundColor = PrilatixColors.FieldBackground,
                Height = 35,
                Placeholder = Prilatix.Language.Translate("customer"),
                PlaceholderFont = FormHelper.PoppinsItalic,
                PlaceholderTextColor = PrilatixColors.PlaceholderForeground,
                DbParams = new[]
                {
                    /* Table     */  "Company",
                    /* Fields    */  "id, name as value",
                    /* identifier */ "status='A' and id",
                    /* searchCondition*/ "status='A' AND (Company.alias LIKE '%#searchfor#%' OR Company.customer LIKE '%#searchfor#%' OR Company.name_nd LIKE '%#searchfor#%')",
                    /* OrderBy   */  "ORDER BY name ASC",
                }
            };

            recipientsSelect = new MultiEntryBox
            {
                OpenOnBackgroundClick = true,
                BackgroundColor = PrilatixColors.FieldBackground,
                IsOpenBackgroudnColor = PrilatixColors.HighlightColor,
                IsClosedBackgroundColor = PrilatixColors.FieldBackground, 
                Height = 35,
                Placeholder = Prilatix.Language.Translate("cdesk_default_recipients"),
                PlaceholderFont = FormHelper.PoppinsItalic,
                PlaceholderTextColor = PrilatixColors.PlaceholderForeground,
            };

            // Layout
            layout.BeginHorizontal();
            layout.Add(customerLbl);
            layout.Add(customerSelect, xscale: true);
            layout.EndHorizontal();

            layout.BeginHorizontal();
            // recipientsLbl is not declared here, unlike customerLbl, which this method creates.
            layout.Add(recipientsLbl);
            layout.Add(recipientsSelect, xscale: true);
            layout.EndHorizontal();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The handler is attached on load and detached on unload, so each load cycle adds only
            // one subscription.
            customerSelect.PropertyChanged += CustomerSelect_PropertyChanged;
        }
        protected override void OnUnLoad(EventArgs e)
        {
            customerSelect.PropertyChanged -= CustomerSelect_PropertyChanged;
            base.OnUnLoad(e);
        }
        protected override Task<ValroRo.InovaMsg> SendToServer()
        {
            return discussionService.SendEmailReq(email);
        }

        protected override bool SetCompanyId()
        {
            try
            {
                // Convert.ToInt32 turns a null key into 0 and throws on non-numeric or overflowing
                // text, which the catch also maps to 0; for example, key "42" returns true, while
                // null or "abc" returns false.
                email.company_id = Convert.ToInt32(customerSelect.SelectedKey);
            }
            catch
            {
                email.company_id = 0;
            }

            return email.company_id > 0;
        }
        protected override void SetRecipients()
        {
            // If nothing is selected, SelectedValues may be null, and then email.to is set to null
            // rather than to an empty list.
            email.to = recipientsSelect.SelectedValues?.Select(arg => arg.Text).ToList();
        }


        #region EVENTS
        private void CustomerSelect_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Changes to other properties are ignored, so the API is called only when the selected
            // customer changes.
            if (e.PropertyName == "SelectedKey")
            {
                // Fill default recipients
                var res = Prilatix.ApiPortal.Get<List<DialogSendEmailRequest.CompanyContact>>(
                    "api/customer/" + customerSelect.SelectedKey + "/contact",
                    "",
                    ""
                    );

                // A null API result clears the item source, and contacts with no e-mail are
                // dropped; for example, contacts {1,"a@x"} and {2,""} give one item with id 1 and
                // value "a@x".
                recipientsSelect.ItemSource = res?
                    .Where(arg => !String.IsNullOrEmpty(arg.contact_email))
                    .Select(arg => new ValroRo.InovaObject { id = arg.id, value = arg.contact_email })
                    .OfType<IListItem>()
                    .ToList();
            }
        }
        #endregion
    }
}
