using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.v2.Models;
using RenlaVio.v2.ViewModels;
using RenlaVio.v2.ViewModels.Listing;

namespace RenlaVio.v2.Views.Detail
{
    /// <summary>
    /// Right part of a listing: the record selected in the grid, either as the side bar of the
    /// record alone (Minimized) or as the side bar with the detail view (Detail). The detail view
    /// and the side bar of the listing's record type are built on first use and then reused for
    /// every selected record.
    /// </summary>
    public class ListingDetailContainer : Panel, DetailViewDelegte, INotifyPropertyChanged
    {
        /// <summary>
        /// How the selected record is shown.
        /// </summary>
        public enum Mode
        {
            Minimized,
            Detail
        }

        private readonly StackLayout layout;
        private DetailView detailView;
        private ObjectReference _item;
        private MinimizedPanel minimizedPanel;
        private Mode _viewMode;

        public event PropertyChangedEventHandler PropertyChanged;

        public ListingDetailContainer()
        {
            layout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            BackgroundColor = PrilatixColors.DefaultBackground;
            Content = layout;
            this.BindDataContext(c => c.ViewMode, (ListingViewModel m) => m.ViewMode, DualBindingMode.TwoWay);
        }

        public DetailView DetailView => detailView;

        /// <summary>
        /// The selected row of the listing.
        /// </summary>
        public ObjectReference Item
        {
            get => _item;
            set
            {
                if (_item != value)
                {
                    _item = value;
                    if (value != null)
                    {
                        EnsureViews();
                        if (detailView != null)
                        {
                            detailView.Item = value;
                        }
                    }
                    Arrange();
                    OnPropertyChanged();
                }
            }
        }

        public Mode ViewMode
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

        public void CollapseClicked()
        {
            ViewMode = Mode.Minimized;
        }

        public void ExpandClicked()
        {
            if (!(DataContext is ListingViewModel viewModel) || viewModel.DetailSupported)
            {
                ViewMode = Mode.Detail;
            }
        }

        public void FullscreenClicked()
        {
            detailView?.OpenInModal();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && detailView != null)
            {
                detailView.CloseClicked -= DetailView_CloseClicked;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shows nothing without a record, the side bar alone, or side bar and detail view.
        /// </summary>
        private void Arrange()
        {
            Application.Instance.AsyncInvoke(() =>
            {
                layout.Items.Clear();
                if (_item == null || minimizedPanel == null)
                {
                    return;
                }

                layout.Items.Add(new StackLayoutItem(minimizedPanel, false));
                if (ViewMode == Mode.Detail && detailView != null)
                {
                    layout.Items.Add(new StackLayoutItem(detailView, true));
                }
            });
        }

        private void DetailView_CloseClicked(object sender, EventArgs e)
        {
            if (DataContext is ListingViewModel viewModel)
            {
                viewModel.SelectedItem = null;
            }
        }

        private void EnsureViews()
        {
            if (detailView != null || !(DataContext is ListingViewModel viewModel))
            {
                return;
            }

            detailView = viewModel.CreateDetailView();
            if (detailView == null)
            {
                return;
            }

            detailView.CloseClicked += DetailView_CloseClicked;
            // The view model builds the detail view model; the side bar belongs to it.
            minimizedPanel = detailView.MinimizedPanel ?? viewModel.CreateMimimizedView();
            minimizedPanel.DataContext = detailView.DataContext;
        }
    }
}
