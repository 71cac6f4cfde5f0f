/*
 * Shows one wall user as a read-only text box holding the user's name and, on a second line,
 * either the time the user read the post or an unread label.
 */
using Prilatix;

using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using TextBox = Eto.Forms.TextBox;


namespace RenlaVio.v2.Views.ListRow
{
    public class WallUserListRow : GridPanel
    {
        private Panel border;
        private WallUser item;
        private TextBox label;
        private StackLayout layout;

        public WallUserListRow()
        {
            InitLayout();
        }

        public void LoadData(WallUser item)
        {
            label.Text = item.user_name;
            // A read date still at the default DateTime has year 1, so anything above year 1
            // counts as read. For example, a default date gives the name followed by the unread
            // label.
            if (item.read_date.Year > 1)
            {
                label.Text += "\n" + Language.Translate("cdesk_read_lbl") + ": " + DateTimeHelper.DateWithTime(item.read_date);
            }
            else
            {
                label.Text += "\n" + Language.Translate("cdesk_unread_lbl");
            }

            this.item = item;
        }

        private void InitLayout()
        {
            border = new Panel { BackgroundColor = PrilatixColors.DefaultBackground, Style = "BaseListRow" };
            border.Margin(2, 2, 2, 2);
            // A read-only TextBox is used instead of a Label, so the text can be selected but not
            // edited.
            label = new TextBox()
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground,
                ReadOnly = true
            };
            label.SetPlainEditableStyle();

            layout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Padding(10, 5),
                Items =
                {
                    new StackLayoutItem
                    {
                        Control = label,
                        Expand = true,
                    }
                }
            };
            layout.Margin(2, 2, 2, 2);
            // The border goes in Panel1 and the layout in Panel2, as in the other row views.
            Panel1 = border;
            Panel2 = layout;
        }
    }
}
