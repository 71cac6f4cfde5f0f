using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eto.Forms;
using RenlaVio.v2.Models;
using RenlaVio.v2.Views.Detail;

namespace RenlaVio.v2.Controls.Listing
{
    /// <summary>
    /// Splitter between the grid of a listing (Panel1) and the selected record (Panel2). Without a
    /// selected record, or when the record's mode is not supported by the listing, the grid takes
    /// the whole width. In the Minimized mode the record's side bar keeps its own width and the
    /// divider stays put; in the Detail mode the divider sits at Position, which follows the
    /// user's dragging and is kept by the listing.
    /// </summary>
    public class Splitter : Eto.Forms.Splitter, INotifyPropertyChanged
    {
        private bool _detailSupported = true;
        private ObjectReference _item;
        private int _position;
        private bool _previewSupported = true;
        private ListingDetailContainer.Mode _viewMode;
        private bool arranging;

        public event PropertyChangedEventHandler PropertyChanged;

        public Splitter()
        {
            Style = "prilatix";
        }

        public ObjectReference Item
        {
            get => _item;
            set
            {
                if (_item != value)
                {
                    _item = value;
                    Arrange();
                    OnPropertyChanged();
                }
            }
        }

        public ListingDetailContainer.Mode ViewMode
        {
            get => _viewMode;
            set
            {
                if (_viewMode != value)
                {
                    _viewMode = value;
                    Arrange();
                    OnPropertyChanged();
                }
            }
        }

        public bool PreviewSupported
        {
            get => _previewSupported;
            set
            {
                if (_previewSupported != value)
                {
                    _previewSupported = value;
                    Arrange();
                    OnPropertyChanged();
                }
            }
        }

        public bool DetailSupported
        {
            get => _detailSupported;
            set
            {
                if (_detailSupported != value)
                {
                    _detailSupported = value;
                    Arrange();
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Divider position of the Detail mode; 0 means none chosen yet (the halves then split
        /// the width).
        /// </summary>
        public new int Position
        {
            get => _position;
            set
            {
                if (_position != value)
                {
                    _position = value;
                    Arrange();
                    OnPropertyChanged();
                }
            }
        }

        protected override void OnPositionChanged(EventArgs e)
        {
            base.OnPositionChanged(e);
            if (!arranging && IsDetailShown && base.Position > 0)
            {
                _position = base.Position;
                OnPropertyChanged(nameof(Position));
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Arrange();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool IsDetailShown => _item != null && _viewMode == ListingDetailContainer.Mode.Detail && _detailSupported;

        private bool IsPreviewShown => _item != null && _viewMode == ListingDetailContainer.Mode.Minimized && _previewSupported;

        private void Arrange()
        {
            if (Panel2 == null || Width <= 0)
            {
                return;
            }
            arranging = true;
            try
            {
                if (IsDetailShown)
                {
                    Panel2.Visible = true;
                    SetStyle("prilatix");
                    base.Position = _position > 0 && _position < Width ? _position : Width / 2;
                }
                else if (IsPreviewShown)
                {
                    Panel2.Visible = true;
                    SetStyle("disabled");
                    base.Position = Math.Max(0, Width - (int)Panel2.GetPreferredSize().Width);
                }
                else
                {
                    Panel2.Visible = false;
                    base.Position = Width;
                }
            }
            finally
            {
                arranging = false;
            }
        }

        /// <summary>
        /// The divider can be dragged in the Detail mode only.
        /// </summary>
        private void SetStyle(string style)
        {
            if (Style != style)
            {
                Style = style;
            }
        }
    }
}
