/*
 * Groups a WPF ListView's items by device main group and formats CMDB configuration-item rows by
 * parameter key. SetGroupBy installs a header template whose text comes from
 * GroupHistoryConverter, plus a group description keyed by ValueConverted. Both converters read
 * maingroup_name from DeviceObject items: one sorts items into groups, the other labels each group
 * from its first matching item. CmdbCiCell reads a CmdbCi through the inherited Binding and
 * resolves ids to names through SectionCmdbCI lookups.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Prilatix;
using Eto.Wpf.Forms;

namespace RenlaVio.Win
{
    public class CmdbCell
    {
        public class GroupHistoryConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // A null item list yields the literal text "null" instead of an empty header.
                if (value == null)
                    return "null";

                // The header is bound to a group's Items, a read-only observable collection; the
                // explicit cast throws InvalidCastException for any other type.
                System.Collections.ObjectModel.ReadOnlyObservableCollection<object> values =
                 (System.Collections.ObjectModel.ReadOnlyObservableCollection<object>)value;
                string prop = "";
                if (values != null && values.Count > 0)
                {
                    // Only the first DeviceObject is used, since all DeviceObjects in a group
                    // share the key ValueConverted derived from them; a group with none gets an
                    // empty header. The ConverterParameter is never read.
                    foreach (var x in values)
                    {
                        var y = x as DeviceObject;
                        if (y != null)
                        {
                            prop = y.maingroup_name;
                            break;
                        }
                    }
                }
                return prop;
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        public class ValueConverted : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // The grouping passes each whole item here, so every item that is not a
                // DeviceObject lands in one group keyed by an empty string.
                var x = value as DeviceObject;
                if (x != null)
                {
                    return x.maingroup_name;
                }
                return "";
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        public static void SetGroupBy(ListView listview)
        {
            try
            {
                // An existing GroupStyle means the list is already set up, so repeat calls add no
                // second header. The style is added before the view is fetched, so if that later
                // step fails, the style stays and later calls return early without grouping.
                if (listview.GroupStyle.Count > 0)
                    return;
                DataTemplate groupHeaderTemplate = new DataTemplate(typeof(GroupItem));
                FrameworkElementFactory factory = new FrameworkElementFactory(typeof(TextBlock));
                factory.SetValue(Control.FontFamilyProperty, new System.Windows.Media.FontFamily("Calibri"));
                factory.SetValue(Control.FontWeightProperty, FontWeights.Bold);
                factory.SetValue(Control.FontSizeProperty, (Double)15);
                factory.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 5, 20, 10));
                factory.SetValue(Control.ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0)));
                // item.Items - collectionview. from this we need field
                factory.SetBinding(TextBlock.TextProperty,
                    new Binding() { Path = new PropertyPath("Items"), Converter = new GroupHistoryConverter(), ConverterParameter = "first" });

                FrameworkElementFactory panelFactory = new FrameworkElementFactory(typeof(StackPanel));
                panelFactory.SetValue(StackPanel.OrientationProperty, Orientation.Vertical);
                panelFactory.SetValue(Control.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 241, 241)));
                panelFactory.AppendChild(factory);

                groupHeaderTemplate.VisualTree = panelFactory;
                GroupStyle groupStyle = new GroupStyle();
                groupStyle.HeaderTemplate = groupHeaderTemplate;
                listview.GroupStyle.Add(groupStyle);

                // The default view comes from ItemsSource, so ItemsSource must be assigned before
                // this call, and the cast requires that view to be a CollectionView.
                CollectionView source = (CollectionView)(System.Windows.Data.CollectionViewSource.GetDefaultView(listview.ItemsSource));
                source.GroupDescriptions.Clear();
                // Earlier group descriptions are cleared so items are grouped by main group alone;
                // the "." path hands the converter the item itself.
                PropertyGroupDescription groupDescription = new PropertyGroupDescription(".", new ValueConverted());
                source.GroupDescriptions.Add(groupDescription);
            }
            catch (Exception ex)
            {
                // Logs under the declaring type and method name, for example
                // RenlaVio.Win.CmdbCell/SetGroupBy.
                PrilatixLogger.Log(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType?.ToString() + '/' + System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
            }
        }
    }

    public class CmdbCiCell : ObjectCell
    {
        public CmdbCiCell(Func<Eto.Forms.IIndirectBinding<object>> binding) : base(binding) { }
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var op = Binding.Invoke().GetValue(value) as CmdbCi;
            if (op != null)
            {
                var param = parameter as string;
                if (param != null)
                {
                    switch (param)
                    {
                        case "id": return op.id;
                        // For id 42 and name Router, the header reads "42: Router".
                        case "header": return op.id + ": " + op.name;
                        case "title": return op.description;
                        case "data1": return op.company_name;
                        // Main group and type ids are resolved through SectionCmdbCI lookups,
                        // which give an empty string for an absent id instead of throwing.
                        case "data2": return SectionCmdbCI.Maingroups.ContainsKey(op.maingroup_id) ? SectionCmdbCI.Maingroups[op.maingroup_id] : "";
                        case "name": return op.name;
                        case "date1": return SectionCmdbCI.Types.ContainsKey(op.type_id) ? SectionCmdbCI.Types[op.type_id] : "";
                        case "date2": return "";
                        case "date1_color":
                            return _normalColor;
                        case "date2_color":
                            return _normalColor;
                        case "num": return op.id;
                    }
                }
            }
            return null;
        }
        public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

}
