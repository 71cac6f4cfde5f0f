/*
 * Supplies the concrete controls for BaseListRow's slots. These are a narrow coloured left strip,
 * a title with a rounded status box, a description with two right-aligned date lines, a company
 * line and a user line each with an icon, and an expand icon on the right. Subclasses implement
 * LoadData to fill these text boxes and colours, and override NavigateClicked, which the expand
 * icon's MouseUp calls while the row is loaded.
 */
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using TextBox = Eto.Forms.TextBox;

namespace RenlaVio.v2.Views.ListRow
{
    public abstract class ItemListRow1<T> : BaseListRow<T>
    {
        protected TextBox company;
        protected ImageView companyIcon;

        protected TextBox datetime1;
        protected TextBox datetime2;
        protected TextBox description;
        protected ImageView expandIcon;

        /// <summary>
        /// Loaded once and shared by every row of every subclass.
        /// </summary>
        private static Image linkMore = ResourcesManager.GetImage("link-more");

        protected TextBox status;
        protected TextBox title;
        protected TextBox user;
        protected ImageView userIcon;

        /// <summary>
        /// Read by InitControls during the base constructor, so an override needs an initializer
        /// value. The 90-pixel minimum width keeps the status box from collapsing when it is empty.
        /// </summary>
        protected virtual Size StatusMinimumSize { get; set; } = new Size(90, 0);


        /// <summary>
        /// Runs inside BaseListRow's constructor, before the constructor body of this class or any
        /// derived class. The 5-pixel left strip gets its colour later from LoadData, and its Tag
        /// carries CornerRadius.
        /// </summary>
        protected override void InitControls()
        {
            // LeftPanel
            leftPanel = new Panel
            {
                Width = 5,
                Tag = CornerRadius,
                Style = "leftRounded"
            };


            // RightPanel
            expandIcon = new ImageView
            {
                Size = IconSize,
                Image = linkMore,
                Cursor = Cursors.Pointer
            };

            // expandIcon sits at the top of the right column, and its click handling is wired in
            // OnLoad.
            rightPanel = new StackLayout
            {
                Padding = 2,
                VerticalContentAlignment = VerticalAlignment.Top,
                Items =
                {
                    expandIcon
                }
            };


            // One instance fills both the base slot and the typed field: the layout positions
            // titlePanel while subclasses write through title. detailPanel and description share
            // an instance in the same way.
            titlePanel = title = new TextBox
            {
                Font = FormHelper.PoppinsSemiBold,
                TextColor = PrilatixColors.DefaultForeground,
                Style = "ItemListRow1Title",
                ReadOnly = true,
                BackgroundColor = Colors.Transparent
            };
            title.SetPlainEditableStyle();


            status = new TextBox
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground,
                TextAlignment = TextAlignment.Center,
                ReadOnly = true,
                BackgroundColor = Colors.Transparent
            };
            status.SetPlainEditableStyle();

            // The status box is wrapped in a panel so its background can be coloured on its own,
            // as FillListRow does.
            titleSubPanel = new Panel
            {
                Style = "rounded",
                Content = status,
                MinimumSize = StatusMinimumSize
            };


            detailPanel = description = new TextBox
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground,
                Style = "ItemListRow1Detail",
                ReadOnly = true,
                BackgroundColor = Colors.Transparent
            };
            description.SetPlainEditableStyle();


            datetime1 = new TextBox
            {
                Font = FormHelper.PoppinsItalic,
                TextColor = PrilatixColors.DefaultForeground,
                TextAlignment = TextAlignment.Right,
                ReadOnly = true,
                BackgroundColor = Colors.Transparent
            };
            datetime2 = new TextBox
            {
                Font = FormHelper.PoppinsItalic,
                TextColor = PrilatixColors.DefaultForeground,
                TextAlignment = TextAlignment.Right,
                ReadOnly = true,
                BackgroundColor = Colors.Transparent
            };
            datetime1.SetPlainEditableStyle();
            datetime2.SetPlainEditableStyle();

            // Stacks the two right-aligned date lines beside the description.
            detailSubPanel = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Items =
                {
                    datetime1,
                    datetime2
                }
            };

            company = new TextBox
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground,
                ReadOnly = true,
                BackgroundColor = Colors.Transparent
            };
            user = new TextBox
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground,
                TextAlignment = TextAlignment.Right,
                ReadOnly = true,
                BackgroundColor = Colors.Transparent
            };
            company.SetPlainEditableStyle();
            user.SetPlainEditableStyle();

            // Both icons keep IconSize; subclasses such as CiListRow hide them when they show no
            // company or user.
            companyIcon = new ImageView
            {
                Image = ResourcesManager.GetImage("ico_users"),
                Size = IconSize
            };

            userIcon = new ImageView
            {
                Image = ResourcesManager.GetImage("ico_user"),
                Size = IconSize
            };

            bottomLeftPanel = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Spacing = 5,
                Items =
                {
                    companyIcon,
                    company
                }
            };

            // user expands and aligns right, so userIcon stays at the far right edge.
            bottomRightPanel = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new StackLayoutItem
                    {
                        Control = user,
                        Expand = true,
                        HorizontalAlignment = HorizontalAlignment.Right
                    },
                    userIcon
                }
            };
        }


        /// <summary>
        /// The default does nothing. Because the event delegate is bound to this virtual method,
        /// the subclass override is what runs.
        /// </summary>
        protected virtual void NavigateClicked(object sender, MouseEventArgs e)
        {

        }


        /// <summary>
        /// The handler is attached on load and detached on unload, so each load leaves exactly one
        /// handler.
        /// </summary>
        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            expandIcon.MouseUp += NavigateClicked;
        }

        protected override void OnUnLoad(System.EventArgs e)
        {
            expandIcon.MouseUp -= NavigateClicked;
            base.OnUnLoad(e);
        }

    }
}
