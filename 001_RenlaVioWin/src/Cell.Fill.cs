/*
 * Supplies the text and colours that list cells show for fill records, and groups a ListView's
 * fills by calendar day. FillCell.Convert is the value converter that its cell bindings call. It
 * takes the fill out of each row through the base class's Binding accessor and answers according
 * to the ConverterParameter key. SetGroupByDay installs a day header template once, then regroups
 * the list's default collection view on the key that ValueConverted builds. Each group header
 * binds its Items to GroupByDayConverter, which totals the group's fills into two text lines.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Prilatix;
using Xceed.Wpf.Toolkit;

namespace RenlaVio.Win
{
    public class FillCell : ObjectCell
    {
        public FillCell(Func<Eto.Forms.IIndirectBinding<object>> binding)
            : base(binding)
        {
            // The header background goes through this same converter with the "header_background"
            // key, so a fill's flags recolour its header. The binding has no Path, so Convert
            // receives the whole row item.
            header.SetBinding(TextBlock.BackgroundProperty, new Binding { Converter = this, ConverterParameter = "header_background" });
        }

        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A row whose bound value is not a BaseFill, or a key not listed below, falls through
            // to the empty string at the end, so the cell shows blank text.
            var fill = Binding.Invoke().GetValue(value) as BaseFill;
            if (fill != null)
            {
                switch (parameter as string)
                {
                    case "id":
                        return fill.id;

                    case "header":
                        return fill.num + ": " + fill.description;

                    case "title":
                        return "";

                    case "data1":
                        return string.IsNullOrEmpty(fill.company_name) ?
                            "" :
                            fill.company_name;

                    case "data2":
                        return string.IsNullOrEmpty(fill.solver_name) ?
                            "" :
                            fill.solver_name;
                    case "num":
                        return fill.num.ToString();
                    case "header_background":
                        // rma is tested first, so a fill that is both rma and internal gets the
                        // yellow brush. Returning null leaves the header background unset.
                        if (fill.rma) return _yellowColor;
                        if (fill._internal) return _orangeColor;
                        return null;
                    // date1 shows the end of validity (valid_to) and date2 shows the start
                    // (valid_from).
                    case "date1":
                        return DateTimeHelper.DateWithTime(fill.valid_to);

                    case "date2":
                        return DateTimeHelper.DateWithTime(fill.valid_from);
                    
                    case "date1_color":
                    case "date2_color":
                        return _normalColor;
                   
                }
            }

            return "";
        }

        public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }



        /// <summary>
        /// Turns day grouping on or off for a fill list. When the stored setting's value is exactly
        /// "false", the existing group styles and group descriptions are removed and nothing else
        /// happens. Any other value, or no setting at all, enables grouping. Any exception,
        /// including one from reading the setting, ends the call silently, and the list keeps
        /// whatever state it had reached.
        /// </summary>
        public static void SetGroupByDay(ListView listview)
        {
            try
            {
                var enableGroup = PrilatixRepository.GetItem<DbSetting>(7005);
                if (enableGroup != null && enableGroup.value == "false")
                {
                    listview.GroupStyle.Clear();
                    CollectionViewSource.GetDefaultView(listview.ItemsSource).GroupDescriptions.Clear();
                    return;
                }
                // The header template is built only when the list has no group style yet, so
                // repeated calls do not stack duplicate headers. The grouping further down is
                // still redone on every call.
                if (listview.GroupStyle.Count == 0)
                {
                    var template = new DataTemplate(typeof(GroupItem));

                    var text = new FrameworkElementFactory(typeof(TextBlock));
                    text.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Calibri"));
                    text.SetValue(TextBlock.MarginProperty, new Thickness(20, 5, 20, 0));
                    text.SetValue(TextBlock.ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0)));
                    // The header's DataContext is the group itself, so the "Items" path hands the
                    // converter that group's items. The "first" key yields the date, count and
                    // internals line.
                    text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding
                    {
                        Path = new PropertyPath("Items"),
                        Converter = new GroupByDayConverter(),
                        ConverterParameter = "first"
                    });

                    // The second line binds the same Items with the "second" key, for the
                    // transport and parking totals.
                    var trans = new FrameworkElementFactory(typeof(TextBlock));
                    trans.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Calibri"));
                    trans.SetValue(TextBlock.MarginProperty, new Thickness(20, 5, 20, 5));
                    trans.SetValue(TextBlock.ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0)));
                    trans.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding
                    {
                        Path = new PropertyPath("Items"),
                        Converter = new GroupByDayConverter(),
                        ConverterParameter = "second"
                    });

                    var panel = new FrameworkElementFactory(typeof(StackPanel));
                    panel.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Vertical);
                    panel.SetValue(StackPanel.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 241, 241)));
                    panel.AppendChild(text);
                    panel.AppendChild(trans);

                    template.VisualTree = panel;

                    var style = new GroupStyle();
                    style.HeaderTemplate = template;
                    listview.GroupStyle.Add(style);

                }


                var cw = CollectionViewSource.GetDefaultView(listview.ItemsSource);
                // Clearing first stops a repeated call from adding another grouping level. If
                // clearing fails, the failure is ignored and the day grouping is still added.
                try
                {
                    cw.GroupDescriptions.Clear();
                }
                catch
                {
                }

                // The "." path groups on the row object itself, which ValueConverted maps to its
                // valid_from date as yyyy-MM-dd, so each day forms one group.
                var groupDescription = new PropertyGroupDescription(".", new ValueConverted());
                cw.GroupDescriptions.Add(groupDescription);


            }
            catch (Exception)
            {
                return;
            }
        }


        /// <summary>
        /// Builds one day group's header text by summing every Fill in it. Example: take two fills
        /// with zero travel_period, travel_fixed 10 and 0, and travel_distance 12 and 30. They give
        /// FixedCount 1 and TotalDistance 42. The transport part becomes the translated transport
        /// label, then ":   42km  1 x ", then the translated fee label.
        /// </summary>
        public class GroupByDayConverter : System.Windows.Data.IValueConverter
        {


            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // A null group yields the literal text "null". A value that is not a
                // ReadOnlyObservableCollection<object> makes the cast throw.
                if (value == null) return "null";
                var items = (System.Collections.ObjectModel.ReadOnlyObservableCollection<object>)value;

                var fillBydDay = new FillByDay();

                var groupByDate = "";

                foreach (var item in items)
                {
                    var fill = item as Fill;
                    if (fill != null)
                    {
                        // The date label comes from the first Fill in the group. Under
                        // ValueConverted's key, every Fill in the group has the same valid_from
                        // day.
                        if (groupByDate == "")
                        {
                            groupByDate = fill.valid_from.ToString("dd.MMM.yyyy");
                        }

                        // FixedCount counts the fills that have a positive fixed fee, while
                        // TotalFixed sums the fee amounts. duration is in seconds and accumulates
                        // into a TimeSpan.
                        fillBydDay.FixedCount += fill.travel_fixed > 0 ? 1 : 0;
                        fillBydDay.TotalHour += fill.travel_period;
                        fillBydDay.TotalDistance += fill.travel_distance;
                        fillBydDay.TotalFixed += fill.travel_fixed;
                        fillBydDay.TotalParking += fill.parking_fee;
                        fillBydDay.TotalTime += TimeSpan.FromSeconds(fill.duration);

                        fillBydDay.InternalsCount += fill.internalsCount;
                        fillBydDay.InternalsDuration += fill.internalsDuration;
                    }

                }

                var transportDesc = "";
                if (fillBydDay.TotalHour > 0)
                {
                    transportDesc += "  " + fillBydDay.TotalHour + "h";
                }

                if (fillBydDay.TotalDistance > 0)
                {
                    transportDesc += "  " + fillBydDay.TotalDistance + "km";
                }

                if (fillBydDay.FixedCount > 0)
                {
                    transportDesc += "  " + fillBydDay.FixedCount + " x " + Prilatix.Language.Translate("req_fulfillments_transportFee_lbl");
                }

                // The transport label is added only when at least one part is present, so a group
                // with no travel gets an empty transport text.
                if (!string.IsNullOrEmpty(transportDesc))
                {
                    transportDesc = Language.Translate("req_fulfillments_transport_lbl") + ": " + transportDesc;
                }

                // The static filter flag decides which translated label heads the item count.
                var fillFilterTypeInternal = MainFillManager.FillFilterTypeInternal;

                // A throwaway Fill with id -1 only carries the formatted strings. The count uses
                // items.Count, so it includes every item in the group, even items that are not a
                // Fill.
                var group = new Fill
                {
                    id = -1,

                    GroupByDate = groupByDate,
                    GroupByInternals = fillBydDay.InternalsCount > 0 ? "(" + fillBydDay.InternalsCount + ") " + Language.Translate("prilatix_ff_internals") + ": " + fillBydDay.IntenralsDurationVal : "",
                    GroupByTransport = string.IsNullOrEmpty(transportDesc) ? "" : transportDesc,
                    GroupByParking = fillBydDay.TotalParking > 0 ? Language.Translate("req_fulfillments_totalParking_lbl") + " " + fillBydDay.TotalParking + " EUR" : "",
                    GroupByInvoices = "(" + items.Count + ") " + (fillFilterTypeInternal ? Language.Translate("prilatix_ff_internals") : Language.Translate("req_fulfillments_section")) + ": " + fillBydDay.DurationVal
                };

                // The parts are joined with tabs. Any parameter other than "first" or "second"
                // yields an empty string.
                switch (parameter as string)
                {
                    case "first":
                        return group.GroupByDate + "\t" + group.GroupByInvoices + "\t" + group.GroupByInternals;

                    case "second":
                        return group.GroupByTransport + "\t" + group.GroupByParking;

                }

                return "";
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }
        /// <summary>
        /// This is the group key for SetGroupByDay. Rows that are not a Fill all share the
        /// empty-string key and land in one group.
        /// </summary>
        public class ValueConverted : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var hist = value as Fill;
                if (hist != null)
                {
                    return hist.valid_from.ToString("yyyy-MM-dd");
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
