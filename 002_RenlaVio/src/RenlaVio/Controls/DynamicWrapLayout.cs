/*
 * Panel that lays out its visible Items in as many equal-width columns as fit its current width,
 * by rebuilding a TableLayout from scratch each time. InitLayout works out the column count, fills
 * rows left to right and then adds an empty stretching row at the end. It runs when Items changes
 * while the panel has a width, and when the width has moved by more than ControlWidth since the
 * last build. lastLayoutWidth holds the width of that last build.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.Controls
{
    public class DynamicWrapLayout : Panel
    {
        private int lastLayoutWidth;

        private TableLayout tableLayout;
        public int ColumnCount { get; private set; }

        public int ControlWidth { get; private set; }

        public FilterCollection<Control> Items { get; private set; } = new FilterCollection<Control>();


        public Size Spacing { get; set; }

        public DynamicWrapLayout(int controlWidth = 100)
        {
            ControlWidth = controlWidth;
            Items.CollectionChanged += Items_CollectionChanged;
        }

        public void InitLayout()
        {
            lastLayoutWidth = Width;

            base.Content = null;
            if(tableLayout != null && !tableLayout.IsDisposed)
            {
                tableLayout.Detach();
                tableLayout.Rows.Clear();
                tableLayout.Dispose();
            }
            tableLayout = new TableLayout
            {
                Spacing = Spacing
            };
            // Integer division: a width of 350 with ControlWidth 100 gives 3 columns. A width
            // under ControlWidth gives 0, which is raised to 1 so every item still gets a row.
            ColumnCount = (Width / ControlWidth);
            if (ColumnCount == 0)
            {
                ColumnCount += 1;
            }

            TableRow currentRow = null;
            int x = 0;
            foreach (Control item in Items)
            {
                if (item.Visible)
                {
                    if (x == 0)
                    {
                        currentRow = new TableRow
                        {
                            ScaleHeight = false
                        };
                    }
                    currentRow.Cells.Add(new TableCell { Control = item, ScaleWidth = true });

                    x++;

                    if (x == ColumnCount)
                    {
                        tableLayout.Rows.Add(currentRow);
                        x = 0;
                    }
                }
            }
            // A partly filled last row is added here; for example, 7 visible items in 3 columns
            // leave x at 1.
            if (x != 0)
                tableLayout.Rows.Add(currentRow);

            // This empty row takes ScaleHeight, so spare height collects below the items instead
            // of stretching their rows.
            tableLayout.Rows.Add(new TableRow
            {
                ScaleHeight = true
            });
            
            base.Content = tableLayout;
        }

        protected override void OnSizeChanged(System.EventArgs e)
        {
            base.OnSizeChanged(e);
            // With ControlWidth 100 and a last build at 400, no rebuild happens until the width
            // drops below 300 or rises above 500.
            if (Width > 0 && System.Math.Abs(lastLayoutWidth - Width) > ControlWidth)
            {
                InitLayout();
            }
        }

        private void Items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (Width > 0)
            {
                InitLayout();
            }
        }
    }
}
