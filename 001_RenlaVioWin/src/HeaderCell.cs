/*
 * Builds a sortable column header as a horizontal StackPanel factory that holds the column title
 * and a sort-direction icon. The icon element binds to the private iconSource image, so setting
 * iconSource.Source swaps the arrow in headers that were already created. SetBitmap does this,
 * first from the constructor and later through Refresh. It reads the current sort column and order
 * from the owning list.
 */
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using Prilatix;
using Eto.Wpf;

namespace RenlaVio.Win
{
    public class HeaderCell : System.Windows.FrameworkElementFactory
    {
        public CdeskListBox listBoxWidget;
        public Prilatix.PrilatixColumn column;

        private FrameworkElementFactory image;
        private FrameworkElementFactory text;
        // Holds the current sort icon; the header image binds to it so it can change after sealing.
        private readonly Image iconSource = new Image();


        public HeaderCell(CdeskListBox listBoxWidget, PrilatixColumn column) : base(typeof(StackPanel))
        {
            this.listBoxWidget = listBoxWidget;
            this.column = column;
            // Init must run after both fields are assigned, because it reads column.Title and
            // SetBitmap reads both the list and the column.
            Init();
        }

        private void Init()
        {
            SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(TextBlock.TextProperty, column.Title);
            text.SetValue(TextBlock.PaddingProperty, new Thickness(0, 4, 0, 4));
            text.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0, 0, 0)));
            // The font size is 12 plus the application-wide FormHelper.FontSize offset.
            text.SetValue(TextBlock.FontSizeProperty, 12.0 + FormHelper.FontSize);
            text.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            text.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            text.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);

            image = new FrameworkElementFactory(typeof(Image));
            image.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("Source") { Source = iconSource });
            AppendChild(text);
            AppendChild(image);

            SetBitmap();
        }

        public void Refresh()
        {
            SetBitmap();
        }

        /// <summary>
        /// Shows the up arrow when this column is the list's sort key and the order is "asc". Any
        /// other order value shows the down arrow, and sorting on another column clears the icon.
        /// Any exception is swallowed and the previous icon stays in place.
        /// </summary>
        private void SetBitmap()
        {
            try
            {
                if (listBoxWidget.SortBy.value == column.key)
                {
                    if (listBoxWidget.SortOrder.value == "asc")
                    {
                        iconSource.Source = PrilatixForm.Main.SortUpIcon.ToWpf();
                    }
                    else
                    {
                        iconSource.Source = PrilatixForm.Main.SortDownIcon.ToWpf();
                    }
                }
                else
                {
                    iconSource.Source = null;
                }
            }
            catch
            {

            }

        }
    }
}
