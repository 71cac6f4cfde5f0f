/*
 * Shows a fulfillment (BaseFill) as a list row. The row holds a numbered title, a multi-line
 * description built from translated labels, the duration in the status box, the company, the
 * solver name, and the validity date and time. The colour of the left strip marks RMA, internal
 * and other fills. Clicking the expand icon opens either an InteralFill or a Fill with the same
 * id, depending on the _internal flag.
 */
using Prilatix;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Services;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio.v2.Views.ListRow
{
    public class FillListRow : ItemListRow1<BaseFill>
    {
        private ListSectionColumn col;
        private readonly Services.INavigationService navigationService;
        private BaseFill obj;

        public FillListRow()
        {
            navigationService = new Services.NavigationService();
        }

        public override void LoadData(BaseFill item, ListSectionColumn col)
        {
            this.col = col;
            obj = item;

            title.Text = item.num + ": " + item.description;
            // A tooltip is set only for descriptions longer than 250 characters; shorter ones get
            // null, which clears any earlier tooltip.
            title.ToolTip = item.description != null && item.description.Length > 250 ? item.description : null;

            // The first line names the type: the internal label when _internal is set, otherwise
            // the invoice label.
            string descriptionStr = Language.Translate("default_type") + ": " + (item._internal ? Language.Translate(@"prilatix_ff_internals") : Language.Translate(@"prilatix_ff_invoices"));
            if (item.internalsDuration > 0)
            {
                descriptionStr += ", " + Language.Translate(@"prilatix_ff_internals") + ": " + item.InternalsDurationVal + "(" + Language.Translate(@"fill_travel_duration") +  ")";
            }

            // The transport section appears only when travel is set and the four amounts add up to
            // more than zero, and inside it each amount gets a line only when it is positive. For
            // example, travel_fixed 10 with the other three at 0 gives the heading plus just the
            // fee line.
            if (item.travel && (item.travel_fixed + item.travel_period + item.travel_distance + item.parking_fee > 0))
            {
                descriptionStr += "\n" + Language.Translate(@"req_fulfillments_transport_lbl") + ": ";
                if (item.travel_fixed > 0)
                {
                    descriptionStr += "\n" + Language.Translate(@"req_fulfillments_transportFee_lbl") + " " + item.travel_fixed.ToString();
                }
                if (item.travel_period > 0)
                {
                    // travel_period counts hours, so a value of 1.5 becomes a TimeSpan of 1 h 30
                    // min before CalcDuration formats it.
                    descriptionStr += "\n" + Language.Translate(@"fill_travel_duration") + " " + BaseFill.CalcDuration(TimeSpan.FromHours(item.travel_period));
                }
                if (item.travel_distance > 0)
                {
                    descriptionStr += "\n" + Language.Translate(@"req_fulfillments_transportMode_distance") + " " + item.travel_distance.ToString() + "km";
                }
                if (item.parking_fee > 0)
                {
                    descriptionStr += "\n" + Language.Translate(@"req_fulfillments_transportParking_lbl") + " " + item.parking_fee.ToString();
                }

            }

            description.Text = descriptionStr;
            company.Text = item.company_name;
            // The solver name falls back to an empty string when no User has solver_id.
            var solver = PrilatixRepository.GetItem<User>(item.solver_id);
            user.Text = solver != null ? solver.name : "";
            status.Text = Language.Translate(@"fill_travel_duration") + ": " + item.DurationVal;

            titleSubPanel.BackgroundColor = PrilatixColors.DefaultBorder;

            // Year 1 means valid_from is default(DateTime), that is, unset, so both date fields
            // are cleared. Otherwise datetime1 shows the date part of valid_from and datetime2 the
            // time part of valid_to.
            if (item.valid_from.Year != 1)
            {
                datetime1.Text = DateTimeHelper.OnlyDate(item.valid_from);
                datetime2.Text = DateTimeHelper.OnlyTime(item.valid_to);
            }
            else
            {
                datetime1.Text = "";
                datetime2.Text = "";
            }


            // Colour priority: rma wins over _internal. Internal fills are gray when fill_id is
            // positive and orange when it is not, and all other fills use the default background.
            if (item.rma)
            {
                leftPanel.BackgroundColor = Colors.Yellow;
            }
            else if (item._internal)
            {
                if (item.fill_id > 0)
                    leftPanel.BackgroundColor = Colors.Gray;
                else
                    leftPanel.BackgroundColor = Colors.Orange;
            }
            else
            {
                leftPanel.BackgroundColor = PrilatixColors.DefaultBackground;
            }
        }

        /// <summary>
        /// Internal fills are loaded as InteralFill by the same id and have _internal set on the
        /// loaded object before opening; all others are loaded as Fill. Nothing opens when the
        /// lookup returns null.
        /// </summary>
        protected override void NavigateClicked(object sender, MouseEventArgs e)
        {
            if (obj._internal)
            {
                var hexFill = PrilatixRepository.GetItem<InteralFill>(obj.id);
                if (hexFill != null)
                {
                    hexFill._internal = true;
                    navigationService.OpenObject(hexFill, col.OpenModal);
                }
            }
            else
            {
                var fill = PrilatixRepository.GetItem<Fill>(obj.id);
                if (fill != null)
                {
                    navigationService.OpenObject(fill, col.OpenModal);
                }
            }
        }
    }
}
