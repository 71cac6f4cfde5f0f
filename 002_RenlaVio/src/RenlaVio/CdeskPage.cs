using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    /// <summary>
    /// Page of a CdeskTabLayout. Its tab is drawn on the layout's strip as an icon, a title button
    /// and a close icon.
    /// </summary>
    public abstract class CdeskPage : TabPage, ICdeskPage
    {
        protected readonly CdeskTabLayout cdeskTabLayout;
        protected int _index;

        protected CdeskPage(CdeskTabLayout _cdeskTabLayout)
        {
            cdeskTabLayout = _cdeskTabLayout;
            Icon = new ImageView { Size = new Size(16, 16) };
            TxtButton = new Button { Style = "tab", BackgroundColor = Colors.Transparent };
            TxtButton.Click += (sender, e) => cdeskTabLayout.SelectedPage = this;
            var closeIcon = new ImageView
            {
                Image = Bitmap.FromResource("RenlaVio.Resources.fa.small16.window-close-o.png"),
                Size = new Size(16, 16),
                Cursor = Cursors.Pointer
            };
            closeIcon.MouseUp += (sender, e) => CloseTab();
            TabView = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Padding(5, 2),
                Spacing = 5,
                Items = { Icon, TxtButton, closeIcon }
            };
            TabView.MouseDown += (sender, e) => cdeskTabLayout.SelectedPage = this;
        }

        public TabSettings TabSettings { get; set; } = new TabSettings();

        public int Index => _index;

        public StackLayout TabView { get; set; }

        public Color Color
        {
            set => TabView.BackgroundColor = value;
        }

        protected ImageView Icon { get; }

        protected Button TxtButton { get; }

        /// <summary>
        /// Titles of 16 characters or more are cut to their first 14 on the tab; the page keeps the
        /// full title.
        /// </summary>
        public void SetTitle(string title)
        {
            Text = title;
            TabView.ToolTip = title;
            TxtButton.Text = title != null && title.Length > 15 ? title.Substring(0, 14) : title;
        }

        /// <summary>
        /// Shows the embedded image of the given resource name as the tab's icon; a name that names
        /// no image leaves the icon empty.
        /// </summary>
        public void SetIcon(string resourceName)
        {
            try
            {
                Icon.Image = Bitmap.FromResource(resourceName);
            }
            catch
            {
                Icon.Image = null;
            }
        }

        /// <summary>
        /// Closes the tab. An open detail is asked to close first and keeps the tab open if it
        /// stays open, unless force is set.
        /// </summary>
        public void CloseTab(bool force = false)
        {
            if (!force && Content is ISectionActions actions && !actions.IsDetailClosed)
            {
                actions.CloseDetail();
                if (!actions.IsDetailClosed)
                    return;
            }
            cdeskTabLayout.RemoveTab(this);
            Content?.DetachAndDispose();
        }
    }
}
