/*
 * Shows a collection of table filters as clickable coloured chips in a wrapping flex layout and
 * keeps the chips in step with that collection. Assigning Filters moves the CollectionChanged
 * subscription from the old collection to the new one and rebuilds. Every later change to the
 * collection also rebuilds. A rebuild is posted to the UI thread: it clears the layout, adds one
 * chip per filter from a snapshot, and hides the panel when there is nothing to show. A chip click
 * rewrites Selected across the whole collection, saves the changed filters, notifies the
 * ListingViewModel in the DataContext and rebuilds so the chip colours follow.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.Controls;
using RenlaVio.v2.ViewModels.Listing;

namespace RenlaVio.v2.Views.Listing
{
    /// <summary>
    /// The saved table filters of a listing as coloured chips that wrap over several lines. A
    /// click applies a filter, a click on the applied one removes it again.
    /// </summary>
    public class FilterWrapLayout : Panel, INotifyPropertyChanged
    {
        /// <summary>
        /// The panel's only child; Render empties and refills it on each rebuild.
        /// </summary>
        private readonly FlexLayout layout;
        /// <summary>
        /// Backing field of Filters; whichever collection it holds is the one subscribed to.
        /// </summary>
        private FilterCollection<TableFilter> _filters;

        public event PropertyChangedEventHandler PropertyChanged;

        public FilterWrapLayout()
        {
            layout = new FlexLayout();
            Content = layout;
        }

        public FilterCollection<TableFilter> Filters
        {
            get => _filters;
            set
            {
                // Assigning the same instance again neither resubscribes nor redraws, so changes
                // inside that collection reach the view only through CollectionChanged.
                if (_filters != value)
                {
                    if (_filters != null)
                    {
                        // Detaching from the old collection keeps its later changes from redrawing
                        // this view.
                        _filters.CollectionChanged -= Filters_CollectionChanged;
                    }
                    _filters = value;
                    if (_filters != null)
                    {
                        _filters.CollectionChanged += Filters_CollectionChanged;
                    }
                    // Also runs when the new value is null; the rebuild then leaves the layout
                    // empty and hides the panel.
                    Render();
                    OnPropertyChanged();
                }
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private Control CreateChip(TableFilter filter)
        {
            // An unparsable colour string falls back to the accent colour instead of failing.
            var color = Color.TryParse(filter.color, out var c) ? c : PrilatixColors.AccentColor;
            // A selected chip is filled with its own colour, an unselected one with the field
            // background. The label colour is derived from whichever background results.
            var background = filter.Selected ? color : PrilatixColors.FieldBackground;
            var chip = new Panel
            {
                Style = "rounded",
                Padding = new Padding(10, 3),
                BackgroundColor = background,
                Cursor = Cursors.Pointer,
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Spacing = 5,
                    Items =
                    {
                        new Panel { Size = new Size(10, 10), BackgroundColor = color, Style = "rounded" },
                        new Label
                        {
                            Text = filter.name,
                            Font = FormHelper.PoppinsRegular,
                            TextColor = PrilatixColors.GetForeground(background)
                        }
                    }
                }
            };
            // The handler captures this chip's filter; chips are rebuilt rather than updated, so
            // each rebuild creates fresh handlers.
            chip.MouseUp += (sender, e) => SelectFilter(filter);
            // The outer padding, 5 px right and bottom, spaces the chips apart in both directions
            // as they wrap.
            return new Panel { Padding = new Padding(0, 0, 5, 5), Content = chip };
        }

        private void Filters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Render();
        }

        private void Render()
        {
            // Posted rather than run directly, so a rebuild can be requested from a collection
            // event. _filters is read when the posted action runs, not when it is queued.
            Application.Instance.AsyncInvoke(() =>
            {
                layout.Clear();
                if (_filters != null)
                {
                    // Enumerates a copy, so a collection change during the loop cannot break the
                    // enumeration.
                    foreach (var filter in _filters.ToList())
                    {
                        layout.AddControl(CreateChip(filter));
                    }
                }
                // Hidden when there is no collection or it is empty.
                Visible = _filters != null && _filters.Count > 0;
            });
        }

        /// <summary>
        /// Only one filter applies at a time; the listing then loads with it. The choice is
        /// stored with the filters, so the listing opens with it next time.
        /// </summary>
        private void SelectFilter(TableFilter filter)
        {
            // Clicking the applied filter gives select = false and clears every filter. Clicking
            // another filter gives select = true, so only that filter ends up selected.
            var select = !filter.Selected;
            foreach (var item in _filters.ToList())
            {
                var selected = item == filter && select;
                // Only filters whose state actually changes are saved. For example, with A
                // applied, a click on B saves A (cleared) and B (set), and nothing else.
                if (item.Selected != selected)
                {
                    item.Selected = selected;
                    item.Save();
                }
            }
            (DataContext as ListingViewModel)?.SetSelecltedFilter();
            // Chip colours are fixed when a chip is built, so changing Selected only shows after
            // this rebuild.
            Render();
        }
    }
}
