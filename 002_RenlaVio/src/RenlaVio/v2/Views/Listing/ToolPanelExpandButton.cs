using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views.Listing
{
    /// <summary>
    /// Button of the tool panel that collapses or expands it. Behind the arrow a circular progress
    /// bar shows how far the listing has loaded.
    /// </summary>
    public class ToolPanelExpandButton : PixelLayout, INotifyPropertyChanged
    {
        private readonly ImageView icon;
        private readonly ProgressBar progressBar;
        private bool _isExpanded;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    SetIcon();
                    OnPropertyChanged();
                }
            }
        }

        public ProgressBar ProgressBar => progressBar;

        public ToolPanelExpandButton()
        {
            progressBar = new ProgressBar
            {
                Style = "MaterialCircularProgressBar",
                MinValue = 0,
                MaxValue = 100
            };

            icon = new ImageView
            {
                Cursor = Cursors.Pointer
            };
            SetIcon();

            Add(progressBar, 0, 0);
            // The arrow is added last so that it is drawn above the progress ring.
            Add(icon, 0, 0);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            IsExpanded = !IsExpanded;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            progressBar.Size = Size;
            icon.Size = Size;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetIcon()
        {
            icon.Image = ResourcesManager.GetImage(IsExpanded ? "ico-arrow-left3" : "ico-arrow-right3");
        }
    }
}
