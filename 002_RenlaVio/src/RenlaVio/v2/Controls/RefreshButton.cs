using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Refresh icon that turns into a spinning indicator while IsLoading is set.
    /// </summary>
    public class RefreshButton : Panel
    {
        private bool _isLoading;

        protected ImageView refreshIcon;
        protected ProgressBar spinner;

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                // Content is swapped on the UI thread, the setter is also reached from sync
                // callbacks.
                Application.Instance.Invoke(() => Content = value ? (Control)spinner : refreshIcon);
            }
        }

        public RefreshButton()
        {
            BackgroundColor = Colors.Transparent;

            refreshIcon = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-refresh"),
                ToolTip = Prilatix.Language.Translate("cdesk_default_sync"),
                Cursor = Cursors.Pointer
            };

            spinner = new ProgressBar
            {
                Indeterminate = true,
                Style = "MaterialCircularProgressBar",
                MaxValue = 100
            };

            Content = refreshIcon;
        }

        protected override void OnSizeChanged(System.EventArgs e)
        {
            base.OnSizeChanged(e);
            spinner.Size = Size;
        }
    }
}
