/*
 * Adapts the Eto grid handler to a customised WPF DataGrid. It ties horizontal scrolling of a
 * header grid and its content grid together and turns horizontal mouse-wheel tilt into sideways
 * scrolling. On the header grid, it turns mouse releases into saved column widths, saved sort
 * settings or header clicks. Shared state is small: inWidthChange is set by a per-column
 * ActualWidth listener and consumed on the next header mouse-up. The grid's ScrollViewer is found
 * lazily, and the first successful lookup wires the scroll-sync handler and the window message
 * hook. OnLoad subscribes the control events and OnUnLoad removes them in the same set. Helpers
 * let callers select and edit a cell, scroll to the top, bottom or a row, and set header height
 * and frozen columns.
 */
using RenlaVio.Cells.Grid;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.IStyle;
using Eto.Forms;
using Eto.Wpf.Forms.Controls;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

namespace RenlaVio.Win
{
    public class PrilatixGridView : Eto.Wpf.Forms.Controls.GridViewHandler, PrilatixGrid.ISelectedCell, IDetailScrollable, IGridViewStyle
    {
        /// <summary>
        /// Size of 100 by 30 WPF units that the handler reports as its default.
        /// </summary>
        protected override System.Windows.Size DefaultSize
        {
            get { return new System.Windows.Size(100, 30); }
        }

        /// <summary>
        /// Size cache keyed by a WPF point, allocated empty. The private setter means outside code
        /// can change its contents but not replace it.
        /// </summary>
        public Dictionary<System.Windows.Point, System.Windows.Size> MeasureCachedSize { get; private set; } = new Dictionary<System.Windows.Point, System.Windows.Size>();
        public Dictionary<int, MeasureCache> ArrangeCachedSize { get; private set; } = new Dictionary<int, MeasureCache>();
        public Dictionary<int, MeasureCache> RenderCachedSize { get; private set; } = new Dictionary<int, MeasureCache>();
        /// <summary>
        /// Delegate built in Initialize that only raises inWidthChange. The same instance must be
        /// passed to RemoveValueChanged, or the listener stays attached to the column.
        /// </summary>
        EventHandler widthPropertyChangedHandler;
        /// <summary>
        /// Set once any column's actual width has changed. The next header left-button release
        /// reads it to tell a finished resize from a click, then clears it.
        /// </summary>
        bool inWidthChange = false;

        /// <summary>
        /// DataGridColumn has no CLR event for ActualWidth changes, so this descriptor is used to
        /// attach and detach value-changed listeners per column.
        /// </summary>
        PropertyDescriptor widthPropertyDescriptor =
            DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.DataGridColumn.ActualWidthProperty,
                typeof(System.Windows.Controls.DataGridColumn));

        public PrilatixGridView()
        {
        }

        protected override void OnInitializeComplete()
        {
            base.OnInitializeComplete();
        }

        /// <summary>
        /// Message hook on the parent window's HwndSource. It is not tied to the grid's bounds, so
        /// horizontal wheel input anywhere in that window scrolls this grid. Other messages return
        /// zero and are left to WPF.
        /// </summary>
        IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_MOUSEHWHEEL = 0x020E;

            if (msg == WM_MOUSEHWHEEL)
            {
                // The tilt delta sits in the signed high word of wParam. For example, 0x00780000
                // gives 120 and scrolls right, while 0xFF880000 gives 0xFF88, read as a short,
                // which is -120 and scrolls left.
                int tilt = (short)HIWORD(wParam);
                OnMouseTilt(tilt);
                return (IntPtr)1;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Shifts the value right by 16 bits, keeps 16 bits and casts to short so the sign is kept.
        /// The branch on OS bitness picks the 64-bit or 32-bit conversion.
        /// </summary>
        static int HIWORD(IntPtr ptr)
        {
            if (Environment.Is64BitOperatingSystem)
                return (short)((ptr.ToInt64() >> 16) & 0xffff);
            else
                return (short)((ptr.ToInt32() >> 16) & 0xffff);
        }

        static int LOWORD(IntPtr ptr)
        {
            if (Environment.Is64BitOperatingSystem)
                return (short)(ptr.ToInt64() & 0xffff);
            else
                return (short)(ptr.ToInt32() & 0xffff);
        }

        /// <summary>
        /// Adds the tilt delta to the current horizontal offset, so positive values move the view
        /// right. Nothing happens until the ScrollViewer has been found.
        /// </summary>
        void OnMouseTilt(int tilt)
        {
            if (ScrollView != null)
            {
                ScrollView.ScrollToHorizontalOffset(ScrollView.HorizontalOffset + tilt);
            }
        }

        /// <summary>
        /// Cached result of GetScrollViewer. It stays null until the DataGrid's template has
        /// produced its visual tree.
        /// </summary>
        System.Windows.Controls.ScrollViewer _scrollView;

        /// <summary>
        /// While no viewer is cached, each read retries the lookup, because the template may not be
        /// applied yet. The first read that finds a viewer subscribes scroll sync, forces the
        /// vertical scrollbar to stay visible and installs Hook on the parent window. A non-null
        /// result is cached, so that wiring runs once per instance.
        /// </summary>
        public System.Windows.Controls.ScrollViewer ScrollView
        {
            get
            {
                if (_scrollView == null)
                {
                    _scrollView = GetScrollViewer(Control);
                    if (_scrollView != null)
                    {
                        _scrollView.ScrollChanged += ScrollView_ScrollChanged;
                        _scrollView.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Visible;

                        var parentWindow = System.Windows.Window.GetWindow(Control);
                        if (parentWindow != null)
                        {
                            var source = System.Windows.PresentationSource.FromVisual(parentWindow) as System.Windows.Interop.HwndSource;
                            source?.AddHook(Hook);
                        }
                    }
                }

                return _scrollView;
            }
        }



        void _scrollView_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            var s = sender as System.Windows.Controls.ScrollViewer;
            if (e.Delta > 0)
            {
                s.LineUp();

            }
            else
            {
                s.LineDown();
                e.Handled = true;
            }
        }


        /// <summary>
        /// Compares content height with viewport height. The vertical bar is forced visible, so
        /// this reports whether vertical scrolling is possible, not whether the bar is drawn.
        /// </summary>
        public bool ScrollbarVisible
        {
            get
            {
                if (ScrollView == null)
                    return false;
                return ScrollView.ExtentHeight > ScrollView.ActualHeight;
            }
        }

        /// <summary>
        /// With row and column virtualization off, a container exists for every item and column.
        /// GetVisibleRowCount and ScrollToRowTop rely on this when they ask for row 0's container,
        /// and GetHeader relies on it when it walks the visual tree. If the "TestGrid" resource is
        /// missing, the as cast yields null and the grid is left with no explicit style.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            Control.EnableColumnVirtualization = false;
            Control.EnableRowVirtualization = false;
            Control.Style = System.Windows.Application.Current.Resources["TestGrid"] as System.Windows.Style;

            // Only a flag is set here, so a drag that fires many width changes saves nothing until
            // the mouse is released over the header.
            widthPropertyChangedHandler = (sender, x) =>
                {
                    inWidthChange = true;
                };
        }


        public override void Invalidate(bool invalidateChildren)
        {
            base.Invalidate(invalidateChildren);
        }

        public override void Invalidate(Eto.Drawing.Rectangle rect, bool invalidateChildren)
        {
            base.Invalidate(rect, invalidateChildren);
        }

        /// <summary>
        /// Subscribes the mouse, column, text, focus and visibility events. OnUnLoad detaches the
        /// same handlers.
        /// </summary>
        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            this.Control.PreviewMouseLeftButtonDown += Control_PreviewMouseLeftButtonDown;
            this.Control.PreviewMouseLeftButtonUp += Control_PreviewMouseLeftButtonUp;
            this.Control.PreviewMouseRightButtonUp += Control_PreviewMouseRightButtonUp;
            this.Control.ColumnReordered += Control_ColumnReordered;
            this.Control.ColumnHeaderDragStarted += Control_ColumnHeaderDragStarted;
            this.Control.ColumnHeaderDragCompleted += Control_ColumnHeaderDragCompleted;
            this.Control.TextInput += Control_TextInput;
            this.Control.Columns.CollectionChanged += Columns_CollectionChanged;
            this.Control.IsKeyboardFocusWithinChanged += Control_IsKeyboardFocusWithinChanged;
            this.Control.IsVisibleChanged += Control_IsVisibleChanged;
            // Removing the ScrollChanged handler before adding it keeps a single subscription. The
            // handler may already be attached by the ScrollView getter, or OnUnLoad may have
            // detached it before a reload.
            if (_scrollView != null)
            {
                _scrollView.ScrollChanged -= ScrollView_ScrollChanged;
                _scrollView.ScrollChanged += ScrollView_ScrollChanged;
            }

        }

        /// <summary>
        /// Polls every 50 ms while the grid is visible until the ScrollView getter finds the
        /// viewer. This runs the lazy wiring soon after the grid is shown instead of waiting for
        /// some caller. The loop ends as soon as the grid is hidden.
        /// </summary>
        private async void Control_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            while (Control.IsVisible && ScrollView == null)
            {
                if (ScrollView != null) break;
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Undoes every subscription made in OnLoad, and also detaches scroll sync if a viewer is
        /// known. Reading ScrollView here can itself trigger the lookup.
        /// </summary>
        public override void OnUnLoad(EventArgs e)
        {
            this.Control.PreviewMouseLeftButtonDown -= Control_PreviewMouseLeftButtonDown;
            this.Control.PreviewMouseLeftButtonUp -= Control_PreviewMouseLeftButtonUp;
            this.Control.PreviewMouseRightButtonUp -= Control_PreviewMouseRightButtonUp;
            this.Control.ColumnReordered -= Control_ColumnReordered;
            this.Control.ColumnHeaderDragStarted -= Control_ColumnHeaderDragStarted;
            this.Control.ColumnHeaderDragCompleted -= Control_ColumnHeaderDragCompleted;
            this.Control.TextInput -= Control_TextInput;
            this.Control.Columns.CollectionChanged -= Columns_CollectionChanged;
            this.Control.IsKeyboardFocusWithinChanged -= Control_IsKeyboardFocusWithinChanged;
            this.Control.IsVisibleChanged -= Control_IsVisibleChanged;
            if (ScrollView != null)
            {
                ScrollView.ScrollChanged -= ScrollView_ScrollChanged;
            }
            base.OnUnLoad(e);
        }

        /// <summary>
        /// During a bulk edit, each piece of typed text is appended to the grid's BufferedText. The
        /// event is not marked handled, so the DataGrid still receives the input.
        /// </summary>
        private void Control_TextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (Widget is PrilatixGridBase gridBase)
            {
                if (gridBase.BulkEdit)
                {
                    gridBase.BufferedText += e.Text;
                }
            }
        }

        /// <summary>
        /// Detaches the width listener from every column currently in the grid, using the same
        /// delegate instance that was attached.
        /// </summary>
        public void Unhook()
        {
            foreach (var item in Control.Columns)
            {
                widthPropertyDescriptor.RemoveValueChanged(item, widthPropertyChangedHandler);
            }
        }

        /// <summary>
        /// Copies whether keyboard focus is inside the DataGrid into the widget's GridFocus, and
        /// skips widgets that are already disposed.
        /// </summary>
        private void Control_IsKeyboardFocusWithinChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (Widget != null && !Widget.IsDisposed)
            {
                if (Widget is PrilatixGridBase mGrid)
                {
                    mGrid.GridFocus = Control.IsKeyboardFocusWithin;

                }
            }
        }

        /// <summary>
        /// Keeps width listeners in step with the column collection: added columns get the listener
        /// and removed columns lose it. When an item list is null, that side is skipped.
        /// </summary>
        private void Columns_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (var item in e.NewItems)
                {
                    widthPropertyDescriptor.AddValueChanged(item, widthPropertyChangedHandler);
                }
            if (e.OldItems != null)
                foreach (var item in e.OldItems)
                {
                    widthPropertyDescriptor.RemoveValueChanged(item, widthPropertyChangedHandler);
                }
        }

        /// <summary>
        /// Keeps horizontal offsets of a content grid and its header grid equal; the widget's type
        /// tells which role this handler has. The grid that last had focus leads. For example, the
        /// user scrolls the content grid to 240 while LastFocus is ContentCellGrid, so the header
        /// is moved to 240. The header's own ScrollChanged then compares 240 with 240 and does
        /// nothing. The inequality checks are what end this back-and-forth.
        /// </summary>
        private void ScrollView_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            var bgrid = Widget as PrilatixGrid;
            if (bgrid != null)
            {
                var hgrid = bgrid.HeaderGrid;
                if (hgrid != null)
                {
                    if (hgrid.Handler is PrilatixGridView gridView)
                    {
                        if (bgrid.LastFocus == PrilatixGridBase.FocusedGrid.ContentCellGrid)
                        {
                            if (gridView.ScrollView != null && gridView.ScrollView.HorizontalOffset != e.HorizontalOffset)
                            {
                                gridView.ScrollView.ScrollToHorizontalOffset(e.HorizontalOffset);
                            }                            
                        }
                        else
                        {
                            if (ScrollView != null && gridView.ScrollView != null)
                            {
                                if (ScrollView.HorizontalOffset != gridView.ScrollView.HorizontalOffset)
                                {
                                    ScrollView.ScrollToHorizontalOffset(gridView.ScrollView.HorizontalOffset);
                                }
                            }

                        }
                    }
                }
            }

            // Header-grid side, mirroring the content branch. If the header grid was focused last,
            // it pushes this event's offset to the content grid. Otherwise it pulls the content
            // grid's offset into its own viewer.
            var hgrid1 = Widget as HeaderGrid;
            if (hgrid1 != null)
            {
                var cgrid = hgrid1.ContentGrid;
                if (cgrid != null)
                {
                    if (cgrid.Handler is PrilatixGridView gridView)
                    {
                        if (hgrid1.ContentGrid.LastFocus == PrilatixGridBase.FocusedGrid.HeaderCellGrid)
                        {
                            if (gridView.ScrollView != null && gridView.ScrollView.HorizontalOffset != e.HorizontalOffset)
                            {
                                gridView.ScrollView.ScrollToHorizontalOffset(e.HorizontalOffset);
                            }
                        }
                        else
                        {
                            if (ScrollView != null && gridView.ScrollView != null)
                            {
                                if (ScrollView.HorizontalOffset != gridView.ScrollView.HorizontalOffset)
                                {
                                    ScrollView.ScrollToHorizontalOffset(gridView.ScrollView.HorizontalOffset);
                                }
                            }

                        }
                    }
                }
            }

        }

        public void HookWidthListener()
        {
        }

        public void UnHookWidthListener()
        {
        }

        /// <summary>
        /// Clears the drag flag when a column header drag ends.
        /// </summary>
        private void Control_ColumnHeaderDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            inDragMode = false;
        }

        /// <summary>
        /// Sets the drag flag when a column header drag begins.
        /// </summary>
        private void Control_ColumnHeaderDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            inDragMode = true;
        }

        /// <summary>
        /// Works on the header grid only. The position of a column in Control.Columns is assumed to
        /// match the same index in Widget.Columns. Each column's new DisplayIndex becomes its
        /// configured Order. For example, columns A, B, C with C dragged to the front give C=0,
        /// A=1, B=2. The content grid then saves this and rebuilds its columns.
        /// </summary>
        private async void Control_ColumnReordered(object sender, System.Windows.Controls.DataGridColumnEventArgs e)
        {
            if (Widget is HeaderGrid etoGrid)
            {
                if (etoGrid.ContentGrid is PrilatixGrid cGrid)
                {
                    foreach (var col in Control.Columns)
                    {
                        var index = Control.Columns.IndexOf(col);

                        if (Widget.Columns[index] is PrilatixGridColumn prilatixCol)
                        {
                            if (prilatixCol.ColumnConfig != null)
                                prilatixCol.ColumnConfig.Order = col.DisplayIndex;
                        }
                    }

                    cGrid.SaveColumnsInfo();
                    await cGrid.BuildColumns(true);
                }
            }
        }

        /// <summary>
        /// Right-click release on the header grid. It walks up the visual parents from the clicked
        /// element until it reaches a cell or a column header. If GetParent throws, for example on
        /// a non-visual text element, the handler just returns. Only a header hit is passed on to
        /// ColumnHeaderRighClick, and cells are ignored.
        /// </summary>
        private void Control_PreviewMouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (Widget is HeaderGrid etoGrid)
            {
                if (etoGrid.ContentGrid is PrilatixGrid cGrid)
                {
                    System.Windows.DependencyObject obj = e.OriginalSource as System.Windows.DependencyObject;
                    while (obj != null && !(obj is System.Windows.Controls.DataGridCell) && !(obj is System.Windows.Controls.Primitives.DataGridColumnHeader))
                    {
                        try
                        {
                            obj = System.Windows.Media.VisualTreeHelper.GetParent(obj);
                        }
                        catch
                        {
                            return;
                        }
                    }

                    if (obj == null)
                        return;

                    System.Windows.Controls.Primitives.DataGridColumnHeader header = obj as System.Windows.Controls.Primitives.DataGridColumnHeader;
                    if (header != null)
                    {
                        var index = this.Control.Columns.IndexOf(header.Column);

                        if (index >= 0 && Widget.Columns[index] is PrilatixGridColumn det)
                        {
                            cGrid.ColumnHeaderRighClick(det);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the release landed on the horizontal scrollbar, so the caller skips
        /// its header logic. The parts are recognised by the template names "Rectangle1",
        /// "GridRoot" and "Thumb". Hits on the thumb, or on its inner border, are only consumed. A
        /// release on the track moves the view, unless the left button still reads as pressed, in
        /// which case it is only consumed.
        /// </summary>
        private bool HandleHorizontalScroll(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Moves the view so the thumb centres on the click point. start is the width taken by
            // frozen columns. multi is the extent width divided by the track width left after the
            // frozen part. For example, extent 2000, viewer 600 and start 100 give 4. A click at
            // x=350 with no offset between grid and viewer gives (350-100)*4 = 1000. A thumb 50
            // wide scales to 200, so the view scrolls to 1000-100 = 900.
            void handleScroll(System.Windows.FrameworkElement thumb)
            {
                var start = Control.NonFrozenColumnsViewportHorizontalOffset;
                var multi = ScrollView.ExtentWidth / (ScrollView.ActualWidth - start);
                var pos = (System.Windows.Vector)e.GetPosition(Control);
                var posLess = new System.Windows.Vector(pos.X - start, pos.Y);

                // Subtracting the shifted position from the origin gives the negated point.
                // Translating it into viewer coordinates and negating X again yields the click's
                // distance from the start of the track.
                var mPos = Control.TranslatePoint(new System.Windows.Point() - posLess, ScrollView);
                var offset = mPos.X * -1;
                offset *= multi;

                var thumbsize = thumb.ActualWidth * multi;

                ScrollView.ScrollToHorizontalOffset(offset - (thumbsize / 2));
            }

            if (e.OriginalSource is System.Windows.FrameworkElement element)
            {
                if (element is System.Windows.Controls.Border border && border.Name == "Rectangle1")
                {
                    if (border.TemplatedParent is System.Windows.Controls.Primitives.Thumb tmb)
                    {
                        var scb = tmb.TemplatedParent as System.Windows.Controls.Primitives.ScrollBar;
                        if (scb != null && scb.Orientation == System.Windows.Controls.Orientation.Horizontal)
                        {
                            e.Handled = true;
                            return true;
                        }
                    }
                }

                if (element is System.Windows.Controls.Grid grid && grid.Name == "GridRoot")
                {
                    var scb = grid.TemplatedParent as System.Windows.Controls.Primitives.ScrollBar;
                    if (scb != null && scb.Orientation == System.Windows.Controls.Orientation.Horizontal)
                    {
                        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                        {
                            e.Handled = true;
                            return true;
                        }
                        var thumb = grid?.FindName("Thumb") as System.Windows.Controls.Primitives.Thumb;
                        handleScroll(thumb);
                        return true;
                    }
                }

                if (e.OriginalSource is System.Windows.Controls.Primitives.Thumb thb)
                {
                    var scb = thb.TemplatedParent as System.Windows.Controls.Primitives.ScrollBar;
                    if (scb != null && scb.Orientation == System.Windows.Controls.Orientation.Horizontal)
                    {
                        e.Handled = true;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Set while a column header is being dragged and cleared when the drag completes.
        /// </summary>
        bool inDragMode = false;

        private void Control_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Left-button release on the header grid. Scrollbar hits are dealt with first. The walk up
        /// the visual tree then looks for the cell or header that was hit, the same way the
        /// right-click handler does. A pending width change makes the release count as the end of a
        /// resize. Otherwise it may be a sort click or a plain header click.
        /// </summary>
        private async void Control_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (HandleHorizontalScroll(e))
                return;

            if (Widget is HeaderGrid etoGrid)
            {
                if (etoGrid.ContentGrid is PrilatixGrid prilatixGrid)
                {

                    System.Windows.DependencyObject obj = e.OriginalSource as System.Windows.DependencyObject;
                    while (obj != null && !(obj is System.Windows.Controls.DataGridCell) && !(obj is System.Windows.Controls.Primitives.DataGridColumnHeader))
                    {
                        try
                        {
                            obj = System.Windows.Media.VisualTreeHelper.GetParent(obj);
                        }
                        catch
                        {
                            return;
                        }
                    }

                    if (obj == null)
                        return;

                    // This uses the exact runtime type of the clicked element, so only a plain
                    // Button or Image counts as the sort glyph. Subclasses of those types do not.
                    Type sourceType = e.OriginalSource.GetType();

                    System.Windows.Controls.Primitives.DataGridColumnHeader header = obj as System.Windows.Controls.Primitives.DataGridColumnHeader;
                    if (header != null)
                    {
                        var index = this.Control.Columns.IndexOf(header.Column);

                        if (index >= 0 && Widget.Columns[index] is PrilatixGridColumn cCol)
                        {
                            // Finishing a resize: a column narrower than 50 is widened to 50. The
                            // configuration gets ActualWidth truncated to an int, so 123.6 becomes
                            // 123. The content grid's column at the same display index gets the
                            // same width, and the columns are saved.
                            if (inWidthChange)
                            {
                                if (header.Column.ActualWidth < 50)
                                {
                                    header.Column.Width = 50;
                                }

                                if (cCol.ColumnConfig != null)
                                    cCol.ColumnConfig.Width = (int)header.Column.ActualWidth;
                                
                                ((prilatixGrid.Handler as PrilatixGridView).Control.Columns.FirstOrDefault(arg => arg.DisplayIndex == header.DisplayIndex)).Width = header.Column.ActualWidth;

                                prilatixGrid.SaveColumnsInfo();
                            }
                            else
                            {
                                // A sort click only counts if the release is still inside the
                                // clicked Button or Image. A source that is not a Control skips
                                // that bounds test. Every other column loses its sort direction.
                                // This column goes to Ascending from null or Descending, and from
                                // Ascending to Descending.
                                if (cCol?.ColumnConfig != null)
                                {
                                    if (sourceType == typeof(System.Windows.Controls.Button) ||
                                        sourceType == typeof(System.Windows.Controls.Image))
                                    {
                                        if (!cCol.ColumnConfig.DisableSort)
                                        {
                                            var pointOrigin = e.OriginalSource as System.Windows.Controls.Control;

                                            var point = System.Windows.Input.Mouse.GetPosition(pointOrigin);

                                            if (pointOrigin == null || (point.X >= 0 && point.Y >= 0 && point.X < pointOrigin.ActualWidth && point.Y < pointOrigin.ActualHeight))
                                            {
                                                foreach (var item in this.Control.Columns)
                                                {
                                                    if (item != header.Column)
                                                        item.SortDirection = null;
                                                }

                                                header.Column.SortDirection = header.Column.SortDirection != System.ComponentModel.ListSortDirection.Ascending ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending;

                                                // Stores the sort column under the grid's SortBy
                                                // setting. A non-empty sortKey is used, otherwise
                                                // the column key.
                                                Prilatix.PrilatixRepository.SaveItem(new Prilatix.DbSetting()
                                                {
                                                    id = prilatixGrid.ColumnsConfig.SortBy,
                                                    value = (cCol.ColumnConfig.sortKey != null && cCol.ColumnConfig.sortKey != "") ? cCol.ColumnConfig.sortKey : cCol.ColumnConfig.key
                                                }, false, true);
                                                // Stores the sort direction as "desc" or "asc" under
                                                // the grid's SortOrder setting, then saves the
                                                // columns and reloads the data.
                                                Prilatix.PrilatixRepository.SaveItem(new Prilatix.DbSetting()
                                                {
                                                    id = prilatixGrid.ColumnsConfig.SortOrder,
                                                    value = header.SortDirection == System.ComponentModel.ListSortDirection.Descending ? "desc" : "asc"
                                                }, false, true);

                                                prilatixGrid.SaveColumnsInfo();
                                                prilatixGrid.RefreshDataSet();
                                            }
                                            // A sort click always clears the width flag and stops
                                            // here, even when the release fell outside the glyph
                                            // and nothing was sorted.
                                            inWidthChange = false;
                                            return;
                                        }
                                    }
                                }
                                // Releases on a Thumb, which is the header's resize gripper, are
                                // not treated as header clicks. Other releases forward the click
                                // by display index and update the sort icon after a 100 ms wait.
                                if (sourceType != typeof(System.Windows.Controls.Primitives.Thumb))
                                {
                                    etoGrid.HeaderClick(header.DisplayIndex);
                                    await Task.Delay(100);
                                    prilatixGrid.SetSortIcon();
                                }
                            }
                            inWidthChange = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first recursive search under reference for the column header whose Column is the
        /// given column. It returns the first match, or null if none is found. Only headers that
        /// exist in the visual tree can be found.
        /// </summary>
        public static System.Windows.Controls.Primitives.DataGridColumnHeader GetHeader(System.Windows.Controls.DataGridColumn column, System.Windows.DependencyObject reference)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(reference); i++)
            {
                System.Windows.DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(reference, i);
                System.Windows.Controls.Primitives.DataGridColumnHeader colHeader = child as System.Windows.Controls.Primitives.DataGridColumnHeader;
                if ((colHeader != null) && (colHeader.Column == column))
                {
                    return colHeader;
                }
                colHeader = GetHeader(column, child);
                if (colHeader != null)
                {
                    return colHeader;
                }
            }
            return null;
        }


        /// <summary>
        /// Expects the template shape DataGrid, then Border as child 0, then ScrollViewer as child
        /// 0. It returns null when the tree is not built yet or the child is some other type, which
        /// is why ScrollView keeps retrying.
        /// </summary>
        public static System.Windows.Controls.ScrollViewer GetScrollViewer(EtoDataGrid etoGrid)
        {
            if (etoGrid == null)
            {
                return null;
            }

            if (System.Windows.Media.VisualTreeHelper.GetChildrenCount(etoGrid) == 0)
            {
                return null;
            }

            System.Windows.DependencyObject border = System.Windows.Media.VisualTreeHelper.GetChild(etoGrid, 0);
            if (border == null)
            {
                return null;
            }

            if (System.Windows.Media.VisualTreeHelper.GetChildrenCount(border) == 0)
            {
                return null;
            }

            var i = System.Windows.Media.VisualTreeHelper.GetChild(border, 0);
            return i as System.Windows.Controls.ScrollViewer;
        }

        /// <summary>
        /// row and col must be valid indices into Items and Columns. Any pending edit is committed
        /// before the selection moves. An existing multi-row selection is kept when it already
        /// contains the row, otherwise only that row is selected. The window that had focus before
        /// BeginEdit gets focus back afterwards.
        /// </summary>
        public void SetSelectedCell(int row, int col)
        {
            CommitEdit();
            Control.ScrollIntoView(Control.Items[row]);
            if (!SelectedRows.Contains(row))
            {
                Control.UnselectAll();
                Control.SelectedIndex = row;
            }

            Control.CurrentCell = new System.Windows.Controls.DataGridCellInfo(Control.Items[row], Control.Columns[col]);
            var currentWin = (Control)Eto.Forms.Application.Instance.Windows.FirstOrDefault(arg => arg.HasFocus);

            Control.BeginEdit();
            currentWin?.Focus();
        }

        /// <summary>
        /// Does nothing while the ScrollViewer has not been found.
        /// </summary>
        public void ScrollToBottom()
        {
            ScrollView?.ScrollToEnd();
        }
        /// <summary>
        /// Does nothing while the ScrollViewer has not been found.
        /// </summary>
        public void ScrollToTop()
        {
            ScrollView?.ScrollToHome();
        }

        public void SetColumnHeaderHeight(double h)
        {
            Control.ColumnHeaderHeight = h;
        }

        public double GetColumnHeaderHeight()
        {
            return Control.ColumnHeaderHeight;
        }

        /// <summary>
        /// Setting 0 first guarantees a property change even when count equals the current value,
        /// so the frozen-column layout is applied again.
        /// </summary>
        public void SetFrozenColumnCount(int count)
        {
            Control.FrozenColumnCount = 0;
            Control.FrozenColumnCount = count;
        }

        /// <summary>
        /// Integer division of the grid's height by the height of row 0, with both truncated. For
        /// example, 400 / 25 gives 16. It needs at least one item whose row container exists and is
        /// at least 1 unit tall.
        /// </summary>
        public int GetVisibleRowCount()
        {
            var container = Control.ItemContainerGenerator.ContainerFromItem(Control.Items[0]) as System.Windows.Controls.DataGridRow;
            return (int)Control.ActualHeight / (int)container.ActualHeight;
        }

        /// <summary>
        /// Assumes every row is as tall as row 0 and sets the vertical offset to row times that
        /// height. For example, row 10 with 24-unit rows gives 240.
        /// </summary>
        public void ScrollToRowTop(int row)
        {
            var container = Control.ItemContainerGenerator.ContainerFromItem(Control.Items[0]) as System.Windows.Controls.DataGridRow;
            ScrollView?.ScrollToVerticalOffset(row * container.ActualHeight);
        }

        void ex(object sender, EventArgs x)
        {
            inWidthChange = true;
        }
    }
}
