/*
 * Hosts a CdeskListBox widget in a WPF ListView. The constructor builds two row styles, one for
 * normal use and one for bulk edit, and wires mouse, keyboard, scroll, size and column-header
 * events. ChangeStyle picks the row style and installs a cell view for the chosen CellStyle. The
 * handler keeps a committed selection in `selected`, set by a left click, Enter or a double-click,
 * apart from the row the ListView's own selection moves through; it reports changes through
 * Callback. Clicks on column headers store the sort column and direction through
 * PrilatixRepository and make the widget reload its data.
 */
using Prilatix;
using Eto.Forms;
using Eto.Wpf;
using Eto.Wpf.Forms;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EtoBrushes = Eto.Drawing.Brushes;
using MM = System.Windows.Media;
using SWC = System.Windows.Controls;
using SystemInformation = System.Windows.Forms.SystemInformation;
using WpfStyle = System.Windows.Style;

namespace RenlaVio.Win
{
    /// <summary>
    /// Eto platform handler for CdeskListBox, with the ListView as the native control and the
    /// widget reached through Widget and Callback.
    /// </summary>
    public class PrilatixListBoxHandler : WpfControl<System.Windows.Controls.ListView, CdeskListBox, Eto.Forms.ListBox.ICallback>,
        CdeskListBox.ICdeskHandler
    {
        protected override System.Windows.Size DefaultSize => new System.Windows.Size(100, 120);

        /// <summary>
        /// The enumerable last given to DataStore, kept as given, even when ItemsSource holds a
        /// copy of it; SelectedIndex reads it to find the item to scroll to.
        /// </summary>
        IEnumerable<object> store;

        Eto.Forms.ContextMenu contextMenu;

        /// <summary>
        /// When true, arrow keys raise the selected-index-changed callback on every key press and
        /// release. When false, each key event puts the list selection back to `selected`, so
        /// arrows only move a keyboard cursor until Enter commits it.
        /// </summary>
        public bool SelectionChangedOnArrows { get; set; }

        /// <summary>
        /// These triggers are kept as fields and shared: the two alternation-background triggers go
        /// into both row styles, while the selected and mouse-over triggers come in a normal and a
        /// bulk variant.
        /// </summary>
        Trigger backgroundTrigger1;
        Trigger backgroundTrigger0;
        Trigger selectedTrigger;
        Trigger selectedBulkTrigger;
        Trigger mouseOverTrigger;
        Trigger mouseOverBulkTrigger;
        Trigger keyboardOverTrigger;

        /// <summary>
        /// Index, in Widget.Items, of the item the last selection change moved away from; with
        /// SelectionChangedOnArrows off this ends up holding the row the arrow keys reached (see
        /// the SelectionChanged and KeyDown handlers).
        /// </summary>
        int prevIndex = -1;
        int currIndex = -1;
        /// <summary>
        /// Committed selection: set by a left mouse release, a double-click or Enter, cleared to -1
        /// by setting SelectedIndex to -1, and restored into the ListView after key events and
        /// right-clicks.
        /// </summary>
        int selected = -1;

        /// <summary>
        /// Item container style for normal use, with hover, keyboard-focus and selection
        /// highlights.
        /// </summary>
        WpfStyle style;
        /// <summary>
        /// Item container style for bulk edit: selection and hover only make the background and
        /// border transparent, so rows show no highlight.
        /// </summary>
        WpfStyle bulkStyle;

        public PrilatixListBoxHandler()
        {
            Control = new EtoListView
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Handler = this
            };

            // Raises ScrolledToEnd when the vertical offset reaches the bottom. When the content
            // fits without scrolling, ScrollableHeight and VerticalOffset are both 0, so any
            // scroll change, a resize for example, also raises it.
            RoutedEventHandler scrollChanged = delegate (Object sender, RoutedEventArgs e)
            {
                if (e.OriginalSource is ScrollViewer scroll && scroll.VerticalOffset == scroll.ScrollableHeight)
                {
                    Widget.ScrolledToEnd();
                }
            };

            myClickWaitTimer = new System.Windows.Threading.DispatcherTimer(new TimeSpan(0, 0, 0, 1, SystemInformation.DoubleClickTime), DispatcherPriority.Background, new EventHandler(mouseWaitTimer_Tick), System.Windows.Threading.Dispatcher.CurrentDispatcher);
            // Horizontal scrolling is off so rows stretch to the list width; ChangeStyle turns it
            // back on only for the column view.
            Control.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            Control.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            Control.AddHandler(ScrollViewer.ScrollChangedEvent, scrollChanged);
            Control.BorderThickness = new System.Windows.Thickness(0);
            Control.Foreground = System.Windows.Media.Brushes.Wheat;
            style = new WpfStyle(typeof(ListViewItem));
            bulkStyle = new WpfStyle(typeof(ListViewItem));
            // Paired with backgroundTrigger0 and AlternationCount = 2, this gives odd rows a
            // different background from even rows.
            backgroundTrigger1 = new Trigger
            {
                Property = ItemsControl.AlternationIndexProperty,
                Value = 1
            };
            backgroundTrigger1.Setters.Add(new Setter
            {
                Property = SWC.Control.BackgroundProperty,
                Value = new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 240, 240))
            });
            backgroundTrigger0 = new Trigger
            {
                Property = ItemsControl.AlternationIndexProperty,
                Value = 0
            };
            backgroundTrigger0.Setters.Add(new Setter
            {
                Property = SWC.Control.BackgroundProperty,
                Value = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255))
            });
            // The bulk-edit selection trigger blanks the background and border, so a selected row
            // looks like any other row during bulk edit.
            selectedBulkTrigger = new Trigger
            {
                Property = Selector.IsSelectedProperty,
                Value = true
            };
            selectedBulkTrigger.Setters.Add(new Setter
            {
                Property = SWC.Control.BackgroundProperty,
                Value = Eto.Wpf.WpfConversions.ToWpf(EtoBrushes.Transparent)
            });
            selectedBulkTrigger.Setters.Add(new Setter
            {
                Property = SWC.Control.BorderBrushProperty,
                Value = Eto.Wpf.WpfConversions.ToWpf(EtoBrushes.Transparent)
            });
            // Selection colours for normal mode. Triggers later in a WPF style's collection win
            // when several match, and this one is added last to `style`, so a selected row keeps
            // these colours while hovered or focused.
            selectedTrigger = new Trigger
            {
                Property = Selector.IsSelectedProperty,
                Value = true
            };
            selectedTrigger.Setters.Add(new Setter
            {
                Property = SWC.Control.BackgroundProperty,
                Value = new SolidColorBrush(WpfConversions.ToWpf(ColorHelper.PrilatixCyan))
            });
            selectedTrigger.Setters.Add(new Setter
            {
                Property = SWC.Control.ForegroundProperty,
                Value = new SolidColorBrush(WpfConversions.ToWpf(ColorHelper.CellGreen))
            });
            selectedTrigger.Setters.Add(new Setter
            {
                Property = SWC.Control.BorderBrushProperty,
                Value = new SolidColorBrush(MM.Color.FromRgb(40, 115, 140))
            });
            mouseOverBulkTrigger = new Trigger
            {
                Property = UIElement.IsMouseOverProperty,
                Value = true
            };
            mouseOverBulkTrigger.Setters.Add(new Setter
            {
                Property = SWC.Control.BorderBrushProperty,
                Value = Eto.Wpf.WpfConversions.ToWpf(EtoBrushes.Transparent)
            });
            mouseOverTrigger = new Trigger
            {
                Property = UIElement.IsMouseOverProperty,
                Value = true
            };
            mouseOverTrigger.Setters.Add(new Setter
            {
                Property = SWC.Control.BackgroundProperty,
                Value = Eto.Wpf.WpfConversions.ToWpf(EtoBrushes.LightBlue)

            });
            // Outlines the row that has keyboard focus, so the keyboard cursor stays visible when
            // SelectionChangedOnArrows is off and the selection snaps back.
            keyboardOverTrigger = new Trigger
            {
                Property = UIElement.IsKeyboardFocusWithinProperty,
                Value = true
            };
            keyboardOverTrigger.Setters.Add(new Setter
            {
                Property = SWC.Control.BorderBrushProperty,
                Value = new SolidColorBrush(WpfConversions.ToWpf(ColorHelper.PrilatixCyan))
            });
            // Both styles start with the same setters: a 2-pixel border for the highlights to draw
            // on, no margin or padding, and content stretched to fill the row.
            bulkStyle.Setters.Add(new Setter(SWC.Control.BorderThicknessProperty, new Thickness(2)));
            bulkStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
            bulkStyle.Setters.Add(new Setter(SWC.Control.PaddingProperty, new Thickness(0)));
            bulkStyle.Setters.Add(new Setter(System.Windows.Controls.ListBox.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
            bulkStyle.Setters.Add(new Setter(System.Windows.Controls.ListBox.VerticalContentAlignmentProperty, System.Windows.VerticalAlignment.Stretch));
            bulkStyle.Triggers.Add(backgroundTrigger0);
            bulkStyle.Triggers.Add(backgroundTrigger1);
            bulkStyle.Triggers.Add(selectedBulkTrigger);
            bulkStyle.Triggers.Add(mouseOverBulkTrigger);
            style.Setters.Add(new Setter(SWC.Control.BorderThicknessProperty, new Thickness(2)));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
            style.Setters.Add(new Setter(SWC.Control.PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(System.Windows.Controls.ListBox.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(System.Windows.Controls.ListBox.VerticalContentAlignmentProperty, System.Windows.VerticalAlignment.Stretch));
            style.Triggers.Add(backgroundTrigger0);
            style.Triggers.Add(backgroundTrigger1);
            style.Triggers.Add(keyboardOverTrigger);
            style.Triggers.Add(mouseOverTrigger);
            style.Triggers.Add(selectedTrigger);

            // Starts with the normal style; the ChangeStyle call at the end of the constructor
            // picks the final style once BulkEdit is known.
            Control.ItemContainerStyle = style;
            Control.AlternationCount = 2;
            // Contained navigation keeps Tab and arrow-key focus moves inside the list instead of
            // passing them to neighbouring controls.
            KeyboardNavigation.SetTabNavigation(Control, KeyboardNavigationMode.Contained);
            KeyboardNavigation.SetDirectionalNavigation(Control, KeyboardNavigationMode.Contained);
            // Catches Click events bubbling up from GridViewColumnHeader buttons, which appear
            // only when the column view (ColumnCell) is active.
            Control.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(
            (object sender, RoutedEventArgs e) =>
            {
                if (e.OriginalSource is GridViewColumnHeader src)
                {
                    var fieldName = src.Column.Header as string;
                    if (fieldName != null)
                    {
                        // Headers whose text is not a configured column are ignored; columns
                        // marked DisableSort get an information box and no sort change.
                        var scol = Widget.ColumnsConfig.GetColumn(fieldName, false);
                        if (scol == null) return;
                        if (scol.DisableSort)
                        {
                            Eto.Forms.MessageBox.Show(Language.Translate("prilatix_not_sortable"), MessageBoxType.Information);
                            return;
                        }
                        // Sort state is read back from stored settings rather than kept in memory.
                        // Example: stored field "name" with "asc"; a click on "name" gives "desc",
                        // a second click gives "asc" again; a click on "date" stores "date" with a
                        // new "asc" setting. With no stored field, the clicked one is stored, also
                        // with "asc".
                        Widget.SortBy = PrilatixRepository.GetItem<DbSetting>(Widget.ColumnsConfig.SortBy);
                        Widget.SortOrder = null;
                        if (Widget.SortBy == null)
                        {
                            Widget.SortBy = new DbSetting();
                            Widget.SortBy.id = Widget.ColumnsConfig.SortBy;
                            Widget.SortBy.value = fieldName;
                        }
                        else
                        {
                            if (Widget.SortBy.value == fieldName)
                            {
                                Widget.SortOrder = PrilatixRepository.GetItem<DbSetting>(Widget.ColumnsConfig.SortOrder);
                                if (Widget.SortOrder == null)
                                {
                                    Widget.SortOrder = new DbSetting() { id = Widget.ColumnsConfig.SortOrder, value = "asc" };
                                }
                                else
                                {
                                    // Any stored value other than "asc" toggles back to "asc".
                                    if (Widget.SortOrder.value == "asc")
                                    {
                                        Widget.SortOrder.value = "desc";
                                    }
                                    else
                                    {
                                        Widget.SortOrder.value = "asc";
                                    }
                                }
                            }
                            else
                            {
                                Widget.SortBy.value = fieldName;
                            }
                        }
                        // Reached when there was no stored field or the field changed: the
                        // direction restarts at "asc" under the configured SortOrder id.
                        if (Widget.SortOrder == null)
                        {
                            Widget.SortOrder = new DbSetting() { id = Widget.ColumnsConfig.SortOrder, value = "asc" };
                        }
                        // Both settings are saved before RefreshDataSet so that the reload reads
                        // the new sort.
                        PrilatixRepository.SaveItem<DbSetting>(Widget.SortBy, false, true);
                        PrilatixRepository.SaveItem<DbSetting>(Widget.SortOrder, false, true);
                        Widget.RefreshDataSet();

                        // Each HeaderCell-based header template is swapped for a new one built
                        // from the same widget and column, so WPF regenerates the headers and they
                        // can show the new sort state.
                        if (Control.View != null)
                        {
                            var cell = Control.View as ColumnCell;
                            if (cell != null && cell.Columns != null)
                            {
                                foreach (var ss in cell.Columns)
                                {
                                    var tt = ss.HeaderTemplate;
                                    if (tt != null)
                                    {
                                        var uu = tt.VisualTree;
                                        if (uu is HeaderCell s)
                                        {
                                            ss.HeaderTemplate = new System.Windows.DataTemplate
                                            {
                                                VisualTree = new HeaderCell(s.listBoxWidget, s.column)
                                            };
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            ));
            // Keeps the single-cell view as wide as the list; the column view is left to size
            // itself.
            Control.SizeChanged += (s, e) =>
            {
                if (Control.View is ObjectCellView ocv)
                {
                    ocv.SizeToFit(Control.ActualWidth);
                }
            };

            // RemovedItems and AddedItems can be empty, in which case [0] throws, and the cast to
            // Collection<IListItem> can give null; the catches turn those cases into -1 for the
            // previous index and the ListView's own index for the current one.
            Control.SelectionChanged += (s, e) =>
            {
                try
                {
                    prevIndex = (((ListControl)Widget).Items as Collection<IListItem>).IndexOf(e.RemovedItems[0] as IListItem);
                }
                catch
                {
                    prevIndex = -1;
                }
                try
                {
                    currIndex = (((ListControl)Widget).Items as Collection<IListItem>).IndexOf(e.AddedItems[0] as IListItem);
                }
                catch
                {
                    currIndex = Control.SelectedIndex;
                }
                // Tells the widget which row the selection just left; during keyboard navigation
                // with snapping this is the row the arrow key reached.
                Widget.KeyboardSelectedFocusIndex = prevIndex;
            };
            // Not in bulk edit: either report each key release as a selection change, or put the
            // selection back to the committed index. In the second case the SelectionChanged
            // handler then records the abandoned row in prevIndex.
            Control.PreviewKeyUp += (s, e) =>
            {
                if (!Widget.BulkEdit)
                {
                    if (SelectionChangedOnArrows)
                    {
                        SelctionChangedAction();
                    }
                    else
                    {
                        Control.SelectedIndex = selected;
                    }
                }
            };
            // Same rule on key press, so the ListView always starts handling a key from the
            // committed row.
            Control.PreviewKeyDown += (s, e) =>
            {
                if (!Widget.BulkEdit)
                {
                    if (SelectionChangedOnArrows)
                    {
                        SelctionChangedAction();
                    }
                    else
                    {
                        Control.SelectedIndex = selected;
                    }
                }
            };
            // A left click is the normal way to commit a selection: the ListView's index becomes
            // `selected` and the widget is notified.
            Control.MouseLeftButtonUp += (s, e) =>
            {
                if (!Widget.BulkEdit)
                {
                    selected = Control.SelectedIndex;
                    SelctionChangedAction();
                }
            };
            // Goes through the SelectedIndex setter with -1, which clears both `selected` and the
            // ListView selection.
            Control.MouseDown += (s, e) =>
            {
                SelectedIndex = -1;
            };

            Control.MouseDoubleClick += Control_MouseDoubleClick;
            Control.SelectionMode = System.Windows.Controls.SelectionMode.Single;
            // Enter commits the row the keyboard reached. Example: `selected` 2 with arrows that
            // moved to row 5 and snapped back gives prevIndex 5; Enter sets `selected` and the
            // selection to 5 and notifies. If they are already equal, nothing happens.
            Control.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter && selected != prevIndex)
                {
                    selected = prevIndex;
                    SelectedIndex = prevIndex;
                    prevIndex = selected;
                    SelctionChangedAction();
                }
            };
            // A right-click reports the row under the selection, then puts the committed selection
            // back, so opening the context menu does not change the chosen row.
            Control.MouseRightButtonUp += (s, e) =>
            {
                if (SelectedIndex >= 0)
                {
                    Widget.RightClick(SelectedIndex);
                }
                Control.SelectedIndex = selected;
            };
            ChangeStyle(CellStyle.Default);
        }

        /// <summary>
        /// Gives the first PrilatixTextBlock2 in every row the accent colour, then gives the
        /// selected row's text white. Only rows that have a generated container are changed; for
        /// the others ContainerFromItem returns null and FindChildControl returns null for it.
        /// </summary>
        public void HidhlightSelectedRowText()
        {
            foreach (var item in Control.Items)
            {
                DependencyObject myListBoxItem = (DependencyObject)Control.ItemContainerGenerator.ContainerFromItem(item);
                if (FindChildControl<PrilatixTextBlock2>(myListBoxItem) is PrilatixTextBlock2 s)
                {
                    s.Foreground = new SolidColorBrush(WpfConversions.ToWpf(ColorHelper.PrilatixCyan));
                }
            }
            if (this.SelectedIndex >= 0)
            {
                DependencyObject myListBoxItem = (DependencyObject)Control.ItemContainerGenerator.ContainerFromItem(Control.SelectedItem);
                if (FindChildControl<PrilatixTextBlock2>(myListBoxItem) is PrilatixTextBlock2 s)
                {
                    s.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
                }
            }
        }

        /// <summary>
        /// Marks the event handled, then, when a row is selected, commits it and raises Activated;
        /// with no selection the double-click does nothing more.
        /// </summary>
        private void Control_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (SelectedIndex >= 0)
            {
                selected = Control.SelectedIndex;
                Callback.OnActivated(Widget, EventArgs.Empty);
            }

        }

        // a field at the class level
        DispatcherTimer myClickWaitTimer;

        void mouseWaitTimer_Tick(object sender, EventArgs e)
        {
            myClickWaitTimer.Stop();
        }

        /// <summary>
        /// Focuses the container of the selected row, or of row 0 when nothing is selected, falling
        /// back to the ListView itself when that container is not generated. Before the control is
        /// loaded, focusing is put off until Loaded.
        /// </summary>
        public override void Focus()
        {
            if (Control.IsLoaded)
            {
                if (Control.ItemContainerGenerator.ContainerFromIndex(Math.Max(0, SelectedIndex)) is FrameworkElement item)
                {
                    item.Focus();
                }
                else
                {
                    Control.Focus();
                }
            }
            else
            {
                Control.Loaded += Control_Loaded;
            }
        }

        /// <summary>
        /// Runs the put-off focus once and unsubscribes, so later loads do not steal focus again.
        /// </summary>
        void Control_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Focus();
            Control.Loaded -= Control_Loaded;
        }

        /// <summary>
        /// Re-applies sorting, filtering and grouping of the default collection view on the UI
        /// thread via Application.Invoke, so it can be called from other threads. ItemsSource must
        /// be set, since the view is looked up from it.
        /// </summary>
        public void Refresh()
        {
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                CollectionViewSource.GetDefaultView(Control.ItemsSource).Refresh();
            });
        }

        /// <summary>
        /// Can run before a Widget is attached (the constructor calls it), so BulkEdit is read only
        /// when Widget is set. Call it again after BulkEdit changes to swap the row style.
        /// </summary>
        public void ChangeStyle(CellStyle cellStyle)
        {
            if (Widget != null && Widget.BulkEdit)
            {
                Control.ItemContainerStyle = bulkStyle;
            }
            else
            {
                Control.ItemContainerStyle = style;
            }
            // Resets the scroll bar each time; only the Columns case turns it back on.
            Control.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            switch (cellStyle)
            {
                case CellStyle.Default:
                    // Cells get their binding through a lambda, so the widget's binding is read
                    // when the cell needs it, not when the view is built. The text cells use
                    // ItemTextBinding; the rest use ItemObjectBinding.
                    Control.View = new ObjectCellView(new TextCell(() => ((ListControl)Widget).ItemTextBinding), Control.ActualWidth);
                    break;
                case CellStyle.LargeText:
                    Control.View = new ObjectCellView(new LargeTextCell(() => ((ListControl)Widget).ItemTextBinding), Control.ActualWidth);
                    break;
                case CellStyle.Push:
                    Control.View = new ObjectCellView(new PushCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    break;
                case CellStyle.Request:
                    Control.View = new ObjectCellView(new RequestCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    break;
                case CellStyle.Contract:
                    Control.View = new ObjectCellView(new ContractCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    break;
                case CellStyle.Task:
                    Control.View = new ObjectCellView(new TaskCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    break;
                case CellStyle.Wall:
                    Control.View = new ObjectCellView(new WallCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    break;
                case CellStyle.WallUser:
                    Control.View = new ObjectCellView(new WallUserCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    break;
                case CellStyle.Anno:
                    Control.View = new ObjectCellView(new AnnoCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    break;
                case CellStyle.CmdbCi:
                    Control.View = new ObjectCellView(new CmdbCiCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    break;
                case CellStyle.Log:
                    Control.View = new ObjectCellView(new LogCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    break;
                case CellStyle.Discussion:
                    Control.View = new ObjectCellView(new DiscussionCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    break;
                case CellStyle.Fill:
                    Control.View = new ObjectCellView(new FillCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    // Day grouping for the Fill view applies only when the widget has a column
                    // configuration.
                    if (Widget.ColumnsConfig != null)
                    {
                        FillCell.SetGroupByDay(Control);
                    }
                    break;
                case CellStyle.Columns:
                    // The column view gets this handler so header cells can reach it; grouping
                    // depends on the configured column-set id, and for ids 6004 and 10002
                    // AlternationCount is set to -1 together with their grouping.
                    Control.View = new ColumnCell(this, () => Widget.ItemObjectBinding);
                    Control.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
                    if (Widget.ColumnsConfig.ColsId == 7007)
                    {
                        FillCell.SetGroupByDay(Control);
                    }
                    if (Widget.ColumnsConfig.ColsId == 6004)
                    {
                        HistoryCell.SetGroupBy(Control);
                        Control.AlternationCount = -1;
                    }
                    if (Widget.ColumnsConfig.ColsId == 10002)
                    {
                        CmdbCell.SetGroupBy(Control);
                        Control.AlternationCount = -1;
                    }
                    break;
                case CellStyle.Company:
                    Control.View = new ObjectCellView(new CompanyCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    break;
                case CellStyle.Contact:
                    Control.View = new ObjectCellView(new ContactCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    break;
                case CellStyle.WorkOrder:
                    Control.View = new ObjectCellView(new WorkOrdeCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    break;
                case CellStyle.UserSelect:
                    Control.View = new ObjectCellView(new UserSelectCell(() => Widget.ItemObjectBinding), Control.ActualWidth);
                    break;
            }
        }

        public override bool UseMousePreview => true;

        public override bool UseKeyPreview => true;

        /// <summary>
        /// A source that does not raise collection-change events is copied once into an
        /// ObservableCollection before binding; later changes to the original are not seen. A null
        /// store clears the items.
        /// </summary>
        IEnumerable<object> Eto.Forms.ListControl.IHandler.DataStore
        {
            get { return store; }
            set
            {
                store = value;
                var source = store;
                if (source != null && !(source is INotifyCollectionChanged))
                {
                    source = new ObservableCollection<object>(source);
                }
                Control.ItemsSource = source;
            }
        }

        /// <summary>
        /// For IListItem rows the index is looked up in Widget.Items and not taken from the
        /// ListView, whose order follows its view; other rows use the ListView's own index.
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                if (Control.SelectedItem is IListItem it)
                {
                    return (((ListControl)Widget).Items as Collection<IListItem>).IndexOf(it);
                }
                else
                {
                    return Control.SelectedIndex;
                }
            }
            set
            {
                // Only -1 clears the committed selection; other values move the ListView selection
                // without changing `selected`.
                if (value == -1)
                {
                    selected = -1;
                }
                Control.SelectedIndex = value;
                // Scrolls the new row into view by walking `store` up to the index, so larger
                // indices cost more; an index past the end finds null.
                if (value >= 0 && store != null)
                {
                    var item = store.Skip(value).FirstOrDefault();
                    Control.ScrollIntoView(item);
                }
            }
        }

        /// <summary>
        /// Single place where the selected-index-changed callback is raised, from clicks, Enter and
        /// arrow keys.
        /// </summary>
        private void SelctionChangedAction()
        {
            Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty);
        }

        /// <summary>
        /// Holds the Eto menu and hands its WPF ContextMenu to the ListView; setting null removes
        /// the menu.
        /// </summary>
        public Eto.Forms.ContextMenu ContextMenu
        {
            get => contextMenu;
            set
            {
                contextMenu = value;
                Control.ContextMenu = contextMenu?.ControlObject as System.Windows.Controls.ContextMenu;
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree for the first descendant of type T, checking each
        /// child before going into its subtree; a null start gives null. The loop stops as soon as
        /// a subtree returns a match.
        /// </summary>
        private T FindChildControl<T>(DependencyObject control) where T : DependencyObject
        {
            if (control == null) return null;

            T childControl = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(control);

            for (int i = 0; i < childrenCount; i++)
            {
                if (childControl != null) break;

                var child = VisualTreeHelper.GetChild(control, i);

                Console.WriteLine(child.GetType().Name);
                if (child != null && child is T)
                {
                    childControl = (T)child;
                    break;
                }

                childControl = FindChildControl<T>(child);
            }
            return childControl;
        }

        public Eto.Forms.IIndirectBinding<string> ItemTextBinding { get; set; }

        public Eto.Forms.IIndirectBinding<string> ItemKeyBinding { get; set; }

        public Eto.Forms.IIndirectBinding<Eto.Drawing.Image> ItemImageBinding { get; set; }

        public Eto.Forms.BorderType Border { get; set; }
    }
}
