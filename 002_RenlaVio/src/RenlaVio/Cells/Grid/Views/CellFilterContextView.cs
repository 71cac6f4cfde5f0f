/*
 * Shows a filter icon in a grid cell that switches between active and inactive images depending on
 * whether the quick filter's first item is non-empty. Hovering over the cell for 1.5 seconds asks
 * the grid to show its filter query preview popup, and leaving the cell cancels that. The
 * background colour follows the cell's selection state.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Runtime.CompilerServices;

namespace RenlaVio.Cells.Grid.Views
{
    internal class CellFilterContextView : CellRootView
    {
        private bool enabled;
        public override bool Enabled
        {
            get => enabled;
            set
            {
                ViewEnabled = true;
            }
        }

        /// <summary>
        /// Only Item1 is read here: a non-empty Item1 counts as an active filter, for both the icon
        /// and the hover popup.
        /// </summary>
        private (string, string) _quickFilter;
        public (string, string) QuickFilter 
        {
            get => _quickFilter;
            set 
            {
                _quickFilter = value;
                OnPropertyChanged();
            }
        }

        private System.Timers.Timer mouseTimer = new System.Timers.Timer(1500);
        private ImageView imageView;

        public CellFilterContextView():base(0)
        {
        }

        protected override void Initialize(int customHeight)
        {
            Style = "gridFilter";
            BackgroundColor = ColorHelper.CellFilter;
            Content = imageView = new ImageView { Style = "top", Cursor=Cursors.Pointer };
            // AutoReset is false, so each hover opens the popup at most once; leaving stops the
            // timer, and entering again starts it again.
            mouseTimer = new System.Timers.Timer(1500) { AutoReset = false };
        }

        protected override void OnLoad(EventArgs e)
        {
            // The handler is attached on load and detached on unload, so an unloaded cell does not
            // open popups.
            mouseTimer.Elapsed += MouseTimer_Elapsed;
            base.OnLoad(e);
        }

        private void MouseTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the popup call is
            // passed to the UI thread through Application.Instance.Invoke.
            if (!string.IsNullOrEmpty(QuickFilter.Item1) && Grid is not null)
                Application.Instance.Invoke(Grid.ShowFilterQueryPreviewPopup);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            mouseTimer.Start();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            mouseTimer.Stop();
        }

        protected override void OnUnLoad(EventArgs e)
        {
            mouseTimer.Elapsed -= MouseTimer_Elapsed;
            base.OnUnLoad(e);
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            switch(propertyName)
            {
                case nameof(Selected):
                    BackgroundColor = Selected ? ColorHelper.CellFilterFocus : ColorHelper.CellFilter;
                    break;
                case nameof(GridSelectedRow):
                    // A row index of -1 is replaced with 0.
                    if (GridSelectedRow == -1)
                    {
                        GridSelectedRow = 0;
                    }
                    break;
                case nameof(QuickFilter):
                    // SetStyle changes the image view, so it is run on the UI thread through
                    // Application.Instance.Invoke.
                    Application.Instance.Invoke(SetStyle);
                    break;

            }
        }

        protected override void SetStyle()
        {
            if (!string.IsNullOrEmpty(QuickFilter.Item1))
                imageView.Image = ResourcesManager.GetImage("ico-filter-active");
            else
                imageView.Image = ResourcesManager.GetImage("ico-filter-inactive");
        }

        protected override void SetView()
        {

        }
    }
}
