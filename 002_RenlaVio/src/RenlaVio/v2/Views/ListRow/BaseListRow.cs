/*
 * Provides the shared frame for list rows that show an item of type T. The constructor calls
 * InitLayout, which first calls the abstract InitControls so a subclass can create the title,
 * detail, bottom and side controls, and only then arranges them. The arrangement is a horizontal
 * stack of leftPanel, a DynamicLayout holding the title, detail and bottom rows, and rightPanel.
 * The border panel and that stack are placed in the GridPanel's Panel1 and Panel2, and content is
 * filled in later through LoadData.
 */
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views.ListRow
{
    public abstract class BaseListRow<T> : GridPanel
    {
        /// <summary>
        /// These slots are assigned by InitControls and read by InitLayout as soon as it returns,
        /// so a subclass has to set each one there.
        /// </summary>
        protected Control bottomLeftPanel;
        protected Control bottomRightPanel;
        protected Control detailPanel;
        protected Control detailSubPanel;
        protected DynamicLayout dynamicLayout;
        protected Control leftPanel;
        protected Control rightPanel;
        protected StackLayout stackLayout;
        protected Control titlePanel;
        protected Control titleSubPanel;

        private Panel border;


        /// <summary>
        /// These layout properties are read inside the base constructor, so an override must take
        /// its value from a property initializer, because a derived constructor body runs too late
        /// to affect them.
        /// </summary>
        protected virtual Padding BottomPanelPadding { get; set; } = new Padding(5);
        protected virtual Size BottomPanelSpacing { get; set; } = new Size(5, 5);
        protected virtual int CornerRadius { get; set; } = 8;
        protected virtual Size IconSize { get; set; } = new Size(24, 24);

        protected virtual Padding MainPanelPadding { get; set; } = new Padding(5);
        protected virtual Size MainPanelSpacing { get; set; } = new Size(5, 5);


        public BaseListRow()
        {
            InitLayout();
        }


        /// <summary>
        /// Called after construction to show an item; col is passed through so subclasses can use
        /// it, for example to read OpenModal when navigating.
        /// </summary>
        public abstract void LoadData(T item, ListSectionColumn col);

        protected abstract void InitControls();

        protected Color GetForeground(Color background)
        {
            return PrilatixColors.GetForeground(background);
        }

        private void InitLayout()
        {
            // InitControls must run first, because every control slot is still null until it
            // returns.
            InitControls();

            // Inital / General
            border = new Panel
            {
                BackgroundColor = PrilatixColors.DefaultBackground,
                Style = "BaseListRow"
            };
            border.Margin(2, 2, 2, 2);
            border.Rounded(CornerRadius);

            stackLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal
            };
            stackLayout.Rounded(CornerRadius);
            stackLayout.Margin(2, 2, 2, 2);


            // Layout
            dynamicLayout = new DynamicLayout();
            // The first block scales in both directions. Its first row pairs the expanding title
            // with titleSubPanel, which is centred vertically but not horizontally, and its second
            // row pairs the expanding detail with detailSubPanel at its natural width.
            dynamicLayout.BeginVertical(MainPanelPadding, MainPanelSpacing, true, true);
            dynamicLayout.BeginHorizontal();
            dynamicLayout.Add(titlePanel, true, false);
            dynamicLayout.AddCentered(titleSubPanel, null, null, false, false, false, true);
            dynamicLayout.EndHorizontal();

            dynamicLayout.BeginHorizontal();
            dynamicLayout.Add(detailPanel, true, false);
            dynamicLayout.Add(detailSubPanel, false, false);
            dynamicLayout.EndHorizontal();
            dynamicLayout.EndVertical();

            // The second block scales only horizontally and splits its single row between the two
            // expanding bottom panels.
            dynamicLayout.BeginVertical(BottomPanelPadding, BottomPanelSpacing, true);
            dynamicLayout.BeginHorizontal();
            dynamicLayout.Add(bottomLeftPanel, true, false);
            dynamicLayout.Add(bottomRightPanel, true, false);
            dynamicLayout.EndHorizontal();
            dynamicLayout.EndVertical();


            // Create MainList
            stackLayout.Items.Add(new StackLayoutItem
            {
                Control = leftPanel,
                Expand = false,
                VerticalAlignment = VerticalAlignment.Stretch
            });

            // Only the middle content expands, so the side panels keep their own width and stretch
            // to the row's height.
            stackLayout.Items.Add(new StackLayoutItem
            {
                Control = dynamicLayout,
                Expand = true
            });

            stackLayout.Items.Add(new StackLayoutItem
            {
                Control = rightPanel,
                Expand = false,
                VerticalAlignment = VerticalAlignment.Stretch
            });

            Panel1 = border;
            Panel2 = stackLayout;
        }
    }
}
