/*
 * Lays out the cells of an ObjectBaseManager as a form inside a scrollable area and loads their
 * values. Init is the entry point: it lays the form out synchronously on the UI thread with
 * Arrange, which records the cells and column count it used, then reloads those cells on a worker
 * thread. Init runs again when Manager is set, when a resize changes the column count, and when
 * the manager's ReloadViews reports a different set of cells. Custom section layouts are cached by
 * key across runs and moved into each new layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.ViewModels.Detail;
using RenlaVio.v2.Views.FormField;

namespace RenlaVio.v2.Controls.Detail
{
    /// <summary>
    /// Tab that shows the form of a record: the cells of Manager, section by section, in as many
    /// columns as the width allows (at most Manager.MaxFormSectionCols). A section with its own
    /// layout arranges its cells itself. The fields take their controls over from the view
    /// model's cache, so switching records reuses them.
    /// </summary>
    public class FormSection : DetailSection, IDetailScrollable
    {
        /// <summary>
        /// Width of one column; also the width assumed while the control has none yet, which gives
        /// a single column.
        /// </summary>
        private const int ColumnWidth = 420;

        /// <summary>
        /// Keyed by CustomLayoutKey or else the section Id, so a section's custom control is built
        /// once and reused by later layouts until it is disposed.
        /// </summary>
        private readonly Dictionary<string, Control> customLayouts = new Dictionary<string, Control>();
        private readonly ProgressBar progressBar;
        private readonly Scrollable scrollable;
        private readonly StackLayout rootLayout;
        /// <summary>
        /// The cells of the last Arrange in layout order; Init reloads them and Manager_ReloadViews
        /// compares against them.
        /// </summary>
        private List<FormCell> shownCells = new List<FormCell>();
        /// <summary>
        /// Column count of the last Arrange; OnSizeChanged lays the form out again only when this
        /// changes.
        /// </summary>
        private int shownColumns;
        private bool _isLoading;
        private ObjectBaseManager _manager;

        public FormSection()
        {
            progressBar = new ProgressBar
            {
                Indeterminate = true,
                Style = "MaterialDesignLinearProgressBar",
                Visible = false
            };
            scrollable = new Scrollable
            {
                Style = "FormSection",
                Border = BorderType.None,
                ExpandContentWidth = true,
                ExpandContentHeight = false
            };
            rootLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    progressBar,
                    new StackLayoutItem(scrollable, true)
                }
            };
            Content = rootLayout;
        }

        /// <summary>
        /// Form manager of the record whose cells are shown.
        /// </summary>
        public ObjectBaseManager Manager
        {
            get => _manager;
            set
            {
                if (_manager != value)
                {
                    if (_manager != null)
                    {
                        // Unsubscribing from the old manager stops its reloads from rebuilding
                        // this form.
                        _manager.ReloadViews -= Manager_ReloadViews;
                    }
                    _manager = value;
                    if (_manager != null)
                    {
                        _manager.ReloadViews += Manager_ReloadViews;
                    }
                    OnPropertyChanged();
                    // The task is discarded; with a null manager Init empties the form.
                    _ = Init();
                }
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    // The progress bar is switched through AsyncInvoke, so IsLoading may be set
                    // from any thread.
                    Application.Instance.AsyncInvoke(() => progressBar.Visible = value);
                    OnPropertyChanged();
                }
            }
        }

        public bool ScrollbarVisible => scrollable.Content != null && scrollable.Content.Height > scrollable.ClientSize.Height;

        /// <summary>
        /// Lays the form out again and loads the values of the cells into it.
        /// </summary>
        public async Task Init()
        {
            var manager = Manager;
            if (manager == null)
            {
                // Content and shown cells are reset together on the UI thread, so a later reload
                // compares against an empty list.
                Application.Instance.Invoke(() =>
                {
                    scrollable.Content = null;
                    shownCells = new List<FormCell>();
                });
                return;
            }

            // Invoke waits for Arrange, so shownCells already holds the new cells when it is read
            // below.
            Application.Instance.Invoke(() => Arrange(manager));

            // Kept in a local so that a later Init replacing shownCells does not change the cells
            // this run reloads.
            var cells = shownCells;
            // The cells are reloaded one after another on a thread-pool thread, off the UI thread.
            await Task.Run(() =>
            {
                foreach (var cell in cells)
                {
                    cell.Reload();
                }
            });
            // Loaded values may change the content height, so the scroll arrows are set only after
            // loading.
            SetScrollableIcons();
        }

        public void ScrollToTop()
        {
            scrollable.ScrollPosition = new Point(0, 0);
        }

        public void ScrollToBottom()
        {
            if (scrollable.Content != null)
            {
                // Example: content 1500 high in a view 600 high scrolls to 900; content shorter
                // than the view scrolls to 0.
                scrollable.ScrollPosition = new Point(0, Math.Max(0, scrollable.Content.Height - scrollable.ClientSize.Height));
            }
        }

        protected override void SetTitle()
        {
            ShowHeader(HeaderText);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Only a changed column count rebuilds. Example: widths 850 and 1200 both give 2
            // columns and only update the arrows, while 1300 gives 3 when the manager allows 3.
            if (Manager != null && GetColumns(Manager) != shownColumns)
            {
                _ = Init();
            }
            SetScrollableIcons();
        }

        /// <summary>
        /// Only fields of the kinds that lay themselves out over a whole row get one of their own.
        /// </summary>
        private static bool IsWideField(FieldBase field)
        {
            return field is TitleField || field is HtmlField || field is TextAreaField || field is JaltavoField
                || field is AttachmentField || field is TagsField;
        }

        private void AddHeader(DynamicLayout layout, string text)
        {
            // The title, then an accent bar 120 wide followed by a thin line that takes the rest
            // of the row.
            layout.BeginVertical(new Padding(10, 15, 25, 10));
            layout.Add(new Label { Text = text, Font = FormHelper.PoppinsSemiBold, TextColor = PrilatixColors.DefaultForeground });
            layout.BeginHorizontal();
            layout.Add(new Panel { Height = 2, Width = 120, BackgroundColor = PrilatixColors.AccentColor, Style = "rounded" }, false);
            layout.AddCentered(new Panel { Height = 1, BackgroundColor = PrilatixColors.DefaultBorder, Style = "rounded" }, xscale: true, horizontalCenter: false);
            layout.EndHorizontal();
            layout.EndVertical();
        }

        /// <summary>
        /// Builds the form on the UI thread. Fields are added row by row; a row holds as many
        /// fields as there are columns, and the last field of a row fills the columns left.
        /// </summary>
        private void Arrange(ObjectBaseManager manager)
        {
            var columns = GetColumns(manager);
            var viewModel = DataContext as DetailViewModel;
            // The manager arranges its cells for the column count first, so Cells below already
            // reflect it.
            manager.ArrangeLayout(columns, viewModel?.IsListingPanel ?? false);

            var layout = new DynamicLayout { Padding = new Padding(0, 5, 10, 10), Tag = columns };
            var cells = new List<FormCell>();

            if (manager.Cells != null)
            {
                // ToList copies the pairs, so the loop does not enumerate the manager's dictionary
                // directly.
                foreach (var pair in manager.Cells.ToList())
                {
                    var section = pair.Key;
                    // Cells that are null, disabled, marked for removal or without a view are left
                    // out; a section with none left gets neither header nor fields.
                    var sectionCells = (pair.Value ?? new List<FormCell>())
                        .Where(arg => arg != null && arg.IsEnabled && !arg.ShouldRemoveFromSuperView && arg.View != null)
                        .ToList();
                    if (sectionCells.Count == 0)
                    {
                        continue;
                    }

                    foreach (var cell in sectionCells)
                    {
                        if (cell.View is FieldBase field)
                        {
                            // Set before the field is added, so it takes its controls from the
                            // view model's cache under this key.
                            field.Cache = viewModel?.Cache;
                            field.Key = cell.key;
                        }
                    }
                    // Collected before the custom-layout branch, so cells placed by a custom
                    // layout are reloaded too.
                    cells.AddRange(sectionCells);

                    if (section.Show && !section.SkipSection && !string.IsNullOrEmpty(section.Title))
                    {
                        AddHeader(layout, section.Title);
                    }

                    if (section.CreateCustomLayout != null)
                    {
                        var key = section.CustomLayoutKey ?? section.Id.ToString();
                        if (!customLayouts.TryGetValue(key, out var customLayout) || customLayout.IsDisposed)
                        {
                            customLayout = section.CreateCustomLayout();
                            customLayouts[key] = customLayout;
                        }
                        // Detach takes the reused control out of the previous layout before it is
                        // added to the new one.
                        customLayout.Detach();
                        // The section's own action places its cells into the custom control, and
                        // AddFields is skipped for it.
                        section.ArrangeLayoutAction?.Invoke(customLayout, sectionCells);
                        layout.BeginVertical(new Padding(10, 0));
                        layout.Add(customLayout, true, false);
                        layout.EndVertical();
                        continue;
                    }

                    AddFields(layout, sectionCells.Select(arg => arg.View).OfType<FieldBase>().ToList(), columns);
                }
            }

            // The filler row takes the spare height, so the form stays at the top of the
            // scrollable.
            layout.Add(null, true, true);
            scrollable.Content = layout;
            // Stored only after the content is set, together with the column count it was built
            // for.
            shownCells = cells;
            shownColumns = columns;
        }

        private void AddFields(DynamicLayout layout, List<FieldBase> fields, int columns)
        {
            // Position of the next field within its row, from 0 to columns - 1.
            var inRow = 0;
            for (int i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                if (IsWideField(field))
                {
                    // A wide field takes a row of its own and gets the full column count; the
                    // field before it has already ended its row, so inRow is 0 here.
                    field.Add(layout, true, true, columns);
                    continue;
                }

                var next = i + 1 < fields.Count ? fields[i + 1] : null;
                var rowStart = inRow == 0;
                // Example with 2 columns and fields A, B, C, W where W is wide: A opens a row, B
                // closes it with no empty columns, C opens and closes a row with one empty column
                // because W follows, and W takes its own row.
                var rowEnd = inRow == columns - 1 || next == null || IsWideField(next);
                var emptyColumns = rowEnd ? columns - inRow - 1 : 0;
                try
                {
                    field.Add(layout, rowStart, rowEnd, emptyColumns);
                }
                catch (NotSupportedException)
                {
                    // A field kind without a layout of its own shows nothing; the row goes on.
                    if (rowStart)
                    {
                        // Skipping the update below keeps inRow at 0, so the next field starts the
                        // row.
                        continue;
                    }
                    if (rowEnd)
                    {
                        // At a row's end the failing field's own column and the empty ones after
                        // it are filled, and the row is closed here.
                        field.FillEmptyCols(layout, emptyColumns + 1);
                        layout.EndHorizontal();
                        layout.EndVertical();
                    }
                }
                inRow = rowEnd ? 0 : inRow + 1;
            }
        }

        private int GetColumns(ObjectBaseManager manager)
        {
            var width = Width > 0 ? Width : ColumnWidth;
            // Integer division clamped between 1 and MaxFormSectionCols, and never below 1 even if
            // that maximum is 0. Example: width 900 gives 900 / 420 = 2; width 2000 with a maximum
            // of 3 gives 3.
            return Math.Max(1, Math.Min(manager.MaxFormSectionCols, width / ColumnWidth));
        }

        /// <summary>
        /// After the manager loaded a record again, a form with other cells is laid out anew.
        /// </summary>
        private void Manager_ReloadViews(object sender, EventArgs e)
        {
            var manager = Manager;
            if (manager?.Cells == null)
            {
                return;
            }

            // Flattened in section order with only null and disabled cells left out.
            var cells = manager.Cells.Values.Where(arg => arg != null).SelectMany(arg => arg).Where(arg => arg != null && arg.IsEnabled).ToList();
            // The form is rebuilt when the manager asks for it or when these cells differ from the
            // shown ones in content or order; otherwise the laid-out form stays.
            if (manager.ForceReloadViewsInFormSection || !cells.SequenceEqual(shownCells))
            {
                _ = Init();
            }
        }

        private void SetScrollableIcons()
        {
            Application.Instance.AsyncInvoke(() =>
            {
                // Only the shown tab inside a DetailTabControl sets the bar's scroll arrows.
                if (IsSelected && Parent is DetailTabControl tabControl)
                {
                    tabControl.SetScrollableIcons(ScrollbarVisible);
                }
            });
        }
    }
}
