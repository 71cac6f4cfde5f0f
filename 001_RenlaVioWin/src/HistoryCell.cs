/*
 * Groups a history ListView by entry creation and labels each group with its creation time and
 * author. SetGroupBy adds a bold header template whose text binds the group's Items to
 * GroupHistoryConverter. It then makes the default collection view group on a key that
 * ValueConverted builds from the same created fields. Setup runs once per list, and a failure is
 * logged rather than thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Prilatix;

namespace RenlaVio.Win
{
    public class HistoryCell
    {

        public static void SetGroupBy(ListView listview)
        {
            try
            {
                // An existing group style counts as setup already done, so later calls neither
                // rebuild the header nor reset the grouping.
                if (listview.GroupStyle.Count > 0)
                {
                    return;
                }

                var template = new DataTemplate(typeof(GroupItem));

                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Calibri"));
                text.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
                text.SetValue(TextBlock.FontSizeProperty, (double)15);
                text.SetValue(TextBlock.MarginProperty, new Thickness(10, 5, 20, 10));
                text.SetValue(TextBlock.ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0)));
                // The "first" parameter is passed in, but GroupHistoryConverter never reads it.
                text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding
                {
                    Path = new PropertyPath("Items"),
                    Converter = new GroupHistoryConverter(),
                    ConverterParameter = "first" 
                });

                var panel = new FrameworkElementFactory(typeof(StackPanel));
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical);
                panel.SetValue(StackPanel.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 241, 241)));
                panel.AppendChild(text);

                template.VisualTree = panel;

                var style = new GroupStyle();
                style.HeaderTemplate = template;
                listview.GroupStyle.Add(style);

                // Clearing before adding keeps the view at a single grouping level.
                var cw = CollectionViewSource.GetDefaultView(listview.ItemsSource);
                cw.GroupDescriptions.Clear();

                var groupDescription = new PropertyGroupDescription(".", new ValueConverted());
                cw.GroupDescriptions.Add(groupDescription);

            }
            catch (Exception ex)
            {
                // The log context is the declaring type and the method name, for example
                // "RenlaVio.Win.HistoryCell/SetGroupBy".
                PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        public class GroupHistoryConverter : System.Windows.Data.IValueConverter
        {
            /// <summary>
            /// Returns the creation time, formatted by DateTimeHelper.DateWithTime, and the author
            /// name of the first History in the group. A group with no History items gives an empty
            /// string, and a null group gives the literal "null".
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null) return "null";
                var items = (System.Collections.ObjectModel.ReadOnlyObservableCollection<object>)value;


                var text = "";
                if (items != null && items.Count > 0)
                {
                    foreach (var item in items)
                    {
                        var hist = item as History;
                        if (hist != null)
                        {
                            text = DateTimeHelper.DateWithTime(hist.created.at)  + ", " + hist.created._name;
                            break;
                        }
                    }
                }
             
                return text;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }
        /// <summary>
        /// The group key joins the default ToString of created.at and the author name with no
        /// separator. Entries share a group only when both their timestamp text and their author
        /// match. Rows that are not History all fall into the empty-string group.
        /// </summary>
        public class ValueConverted : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var hist = value as History;
                if (hist != null)
                {
                    return hist.created.at.ToString() + hist.created._name;
                }

                return "";
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }
    }

   
}
