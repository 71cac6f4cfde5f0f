/*
 * Builds WPF list-row templates for requests and push notifications, and each template also serves
 * as the value converter for its own bindings. Every bound property uses a Binding with no Path,
 * so WPF hands the whole row item to Convert, and a string ConverterParameter picks which field to
 * return. Convert first calls the stored Binding delegate to get an Eto indirect binding, then
 * uses it to pull the model object out of that row item. ObjectCell lays out a four-column,
 * three-row card that subclasses such as RequestCell fill in. PushCell is a card for
 * notifications, and PushCellLarge is a multi-column GridView for the same data. A read checkbox
 * in both writes its state back through PushNotification.SetRead.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace RenlaVio.Win
{
    /// <summary>
    /// Abstract card template whose Grid has slots keyed "header", "date1", "date1_color", "title",
    /// "date2", "date2_color", "data1" and "data2". A subclass decides what each slot shows by
    /// overriding Convert and switching on these keys. Any key it does not handle can return null,
    /// which leaves that slot empty.
    /// </summary>
    public abstract class ObjectCell : FrameworkElementFactory, IValueConverter
    {
        /// <summary>
        /// Kept as a field, unlike the other element factories, which stay local to the
        /// constructor, so subclasses can reach the header factory.
        /// </summary>
        protected FrameworkElementFactory header;

        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        public abstract object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
        /// <summary>
        /// Invoked on every Convert call, so the delegate must be ready to return a usable indirect
        /// binding whenever WPF converts a value.
        /// </summary>
        protected Func<Eto.Forms.IIndirectBinding<object>> Binding { get; set; }

        /// <summary>
        /// Shared across every cell instance: the grey brush is the default text colour, and the
        /// red one is what RequestCell returns for overdue due dates.
        /// </summary>
        protected static SolidColorBrush _normalColor = new SolidColorBrush(Color.FromRgb(123, 127, 131));
        protected static SolidColorBrush _pastDeadlineColor = new SolidColorBrush(System.Windows.Media.Colors.Red);
        protected static SolidColorBrush _orangeColor = new SolidColorBrush(System.Windows.Media.Colors.Orange);
        protected static SolidColorBrush _yellowColor = new SolidColorBrush(System.Windows.Media.Colors.Yellow);

        /// <summary>
        /// Passing typeof(Grid) to the base constructor makes this factory itself produce the Grid
        /// root, so the row and column definitions and text blocks below are appended straight to
        /// it.
        /// </summary>
        protected ObjectCell(Func<Eto.Forms.IIndirectBinding<object>> binding) : base(typeof(Grid))
        {
            Binding = binding;

            // Four equal 2* columns each take a quarter of the width. The header and title span
            // three of them, the dates sit in the last one, and data1 and data2 split the row in
            // half by spanning two columns each.
            FrameworkElementFactory cdef1 = new FrameworkElementFactory(typeof(ColumnDefinition));
            cdef1.SetValue(ColumnDefinition.WidthProperty, new GridLength(2, GridUnitType.Star));
            FrameworkElementFactory cdef2 = new FrameworkElementFactory(typeof(ColumnDefinition));
            cdef2.SetValue(ColumnDefinition.WidthProperty, new GridLength(2, GridUnitType.Star));
            FrameworkElementFactory cdef3 = new FrameworkElementFactory(typeof(ColumnDefinition));
            cdef3.SetValue(ColumnDefinition.WidthProperty, new GridLength(2, GridUnitType.Star));
            FrameworkElementFactory cdef4 = new FrameworkElementFactory(typeof(ColumnDefinition));
            cdef4.SetValue(ColumnDefinition.WidthProperty, new GridLength(2, GridUnitType.Star));
            this.AppendChild(cdef1);
            this.AppendChild(cdef2);
            this.AppendChild(cdef3);
            this.AppendChild(cdef4);

            // The rows get no explicit height, so they keep the RowDefinition default. Row 0 holds
            // the header and date1, row 1 the title and date2, and row 2 data1 and data2.
            FrameworkElementFactory rdef1 = new FrameworkElementFactory(typeof(RowDefinition));
            this.AppendChild(rdef1);
            FrameworkElementFactory rdef2 = new FrameworkElementFactory(typeof(RowDefinition));
            this.AppendChild(rdef2);
            FrameworkElementFactory rdef3 = new FrameworkElementFactory(typeof(RowDefinition));
            this.AppendChild(rdef3);


            header = new FrameworkElementFactory(typeof(TextBlock));
            header.SetValue(Grid.ColumnProperty, 0);
            header.SetValue(Grid.RowProperty, 0);
            header.SetValue(Grid.ColumnSpanProperty, 3);
            header.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0, 0, 0)));
            header.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            // Text size is 11 plus the FormHelper.FontSize offset, and every text block in this
            // card uses the same sum.
            header.SetValue(TextBlock.FontSizeProperty, 11 + FormHelper.FontSize);
            header.SetValue(TextBlock.MarginProperty, new Thickness(10, 5, 0, 0));
            // The converter is this instance, so the subclass's Convert receives the row item with
            // "header" as its parameter.
            header.SetBinding(TextBlock.TextProperty, new Binding() { Converter = this, ConverterParameter = "header" });

            FrameworkElementFactory date1 = new FrameworkElementFactory(typeof(TextBlock));
            date1.SetValue(Grid.ColumnProperty, 3);
            date1.SetValue(Grid.RowProperty, 0);
            date1.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            date1.SetValue(TextBlock.ForegroundProperty, _normalColor);
            date1.SetValue(TextBlock.MarginProperty, new Thickness(0, 5, 10, 0));
            date1.SetValue(TextBlock.FontSizeProperty, 11 + FormHelper.FontSize);
            date1.SetBinding(TextBlock.TextProperty, new Binding() { Converter = this, ConverterParameter = "date1" });
            // A second binding on Foreground lets Convert return a brush for each item, such as
            // red for an overdue date. The static grey set above is the fallback style before the
            // binding resolves.
            date1.SetBinding(TextBlock.ForegroundProperty, new Binding() { Converter = this, ConverterParameter = "date1_color" });

            FrameworkElementFactory title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetValue(Grid.ColumnProperty, 0);
            title.SetValue(Grid.ColumnSpanProperty, 3);
            title.SetValue(Grid.RowProperty, 1);
            title.SetValue(TextBlock.ForegroundProperty, _normalColor);
            title.SetValue(TextBlock.MarginProperty, new Thickness(10, 3, 5, 0));
            title.SetValue(TextBlock.FontSizeProperty, 11 + FormHelper.FontSize);
            title.SetBinding(TextBlock.TextProperty, new Binding() { Converter = this, ConverterParameter = "title" });

            // date2 shares row 1's right-hand column with the title's row and mirrors date1's
            // margins, so the two dates line up vertically.
            FrameworkElementFactory date2 = new FrameworkElementFactory(typeof(TextBlock));
            date2.SetValue(Grid.ColumnProperty, 3);
            date2.SetValue(Grid.RowProperty, 1);
            date2.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            date2.SetValue(TextBlock.ForegroundProperty, _normalColor);
            date2.SetValue(TextBlock.MarginProperty, new Thickness(0, 3, 10, 0));
            date2.SetValue(TextBlock.FontSizeProperty, 11 + FormHelper.FontSize);
            date2.SetBinding(TextBlock.TextProperty, new Binding() { Converter = this, ConverterParameter = "date2" });
            date2.SetBinding(TextBlock.ForegroundProperty, new Binding() { Converter = this, ConverterParameter = "date2_color" });

            FrameworkElementFactory data1 = new FrameworkElementFactory(typeof(TextBlock));
            data1.SetValue(Grid.ColumnProperty, 0);
            data1.SetValue(Grid.ColumnSpanProperty, 2);
            data1.SetValue(Grid.RowProperty, 2);
            data1.SetValue(TextBlock.ForegroundProperty, _normalColor);
            data1.SetValue(TextBlock.MarginProperty, new Thickness(10, 3, 10, 5));
            data1.SetValue(TextBlock.FontSizeProperty, 11 + FormHelper.FontSize);
            data1.SetBinding(TextBlock.TextProperty, new Binding() { Converter = this, ConverterParameter = "data1" });

            // data2 starts at column 2 and spans two columns, so it takes the right half of the
            // bottom row with its text right-aligned.
            FrameworkElementFactory data2 = new FrameworkElementFactory(typeof(TextBlock));
            data2.SetValue(Grid.ColumnProperty, 2);
            data2.SetValue(Grid.ColumnSpanProperty, 2);
            data2.SetValue(Grid.RowProperty, 2);
            data2.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            data2.SetValue(TextBlock.ForegroundProperty, _normalColor);
            data2.SetValue(TextBlock.MarginProperty, new Thickness(10, 3, 10, 5));
            data2.SetValue(TextBlock.FontSizeProperty, 11 + FormHelper.FontSize);
            data2.SetBinding(TextBlock.TextProperty, new Binding() { Converter = this, ConverterParameter = "data2" });

            // The text blocks are appended after the row and column definitions, and the Grid.Row
            // and Grid.Column values set on each one decide where it lands.
            this.AppendChild(header);
            this.AppendChild(date1);
            this.AppendChild(title);
            this.AppendChild(date2);
            this.AppendChild(data1);
            this.AppendChild(data2);
        }
    }

    /// <summary>
    /// Notification card on a three-column Grid sized 1*, 5* and 2*, so the checkbox takes an
    /// eighth of the width, the header five eighths and the date and time a quarter. The title
    /// spans the first two columns, and the content spans all three.
    /// </summary>
    public class PushCell : FrameworkElementFactory, IValueConverter
    {
        private Func<Eto.Forms.IIndirectBinding<object>> Binding { get; set; }

        public PushCell(Func<Eto.Forms.IIndirectBinding<object>> binding) : base(typeof(Grid))
        {
            Binding = binding;

            FrameworkElementFactory cdef1 = new FrameworkElementFactory(typeof(ColumnDefinition));
            cdef1.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
            FrameworkElementFactory cdef2 = new FrameworkElementFactory(typeof(ColumnDefinition));
            cdef2.SetValue(ColumnDefinition.WidthProperty, new GridLength(5, GridUnitType.Star));
            FrameworkElementFactory cdef3 = new FrameworkElementFactory(typeof(ColumnDefinition));
            cdef3.SetValue(ColumnDefinition.WidthProperty, new GridLength(2, GridUnitType.Star));
            this.AppendChild(cdef1);
            this.AppendChild(cdef2);
            this.AppendChild(cdef3);

            FrameworkElementFactory rdef1 = new FrameworkElementFactory(typeof(RowDefinition));
            this.AppendChild(rdef1);
            FrameworkElementFactory rdef2 = new FrameworkElementFactory(typeof(RowDefinition));
            this.AppendChild(rdef2);
            FrameworkElementFactory rdef3 = new FrameworkElementFactory(typeof(RowDefinition));
            this.AppendChild(rdef3);


            FrameworkElementFactory read = new FrameworkElementFactory(typeof(CheckBox));
            // One handler serves both Checked and Unchecked. It reads the notification id from Tag
            // and passes the checked state to SetRead, treating a null IsChecked as false. Any
            // exception, including a failed cast of a null Tag, is swallowed, so a failed update
            // leaves the UI as it is.
            RoutedEventHandler reh = new RoutedEventHandler(delegate (object sender, RoutedEventArgs e)
            {
                try
                {
                    var cb = sender as CheckBox;
                    if (cb != null)
                    {
                        Prilatix.PushNotification.SetRead((int)cb.Tag, cb.IsChecked.HasValue ? cb.IsChecked.Value : false);
                    }
                }
                catch { }
            });
            read.SetValue(Grid.ColumnProperty, 0);
            read.SetValue(Grid.RowProperty, 0);
            read.SetValue(CheckBox.MarginProperty, new Thickness(10, 5, 0, 0));
            // Checked also fires when the binding sets IsChecked to true, so SetRead can run with
            // true for an already-read item as soon as its row appears.
            read.AddHandler(CheckBox.CheckedEvent, reh);
            read.AddHandler(CheckBox.UncheckedEvent, reh);
            // OneWay keeps a user toggle from going through ConvertBack, which throws, so the
            // model is updated only through the handler above.
            read.SetBinding(CheckBox.IsCheckedProperty, new Binding() { Converter = this, ConverterParameter = "checkbox", Mode = BindingMode.OneWay });
            // Tag carries push.id, which the handler casts to int. If the row item is not a
            // PushNotification, Convert returns null and that cast fails inside the try.
            read.SetBinding(CheckBox.TagProperty, new Binding() { Converter = this, ConverterParameter = "id" });

            FrameworkElementFactory header = new FrameworkElementFactory(typeof(TextBlock));
            header.SetValue(Grid.ColumnProperty, 1);
            header.SetValue(Grid.RowProperty, 0);
            header.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0, 0, 0)));
            header.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            header.SetValue(TextBlock.MarginProperty, new Thickness(0, 5, 0, 0));
            header.SetBinding(TextBlock.TextProperty, new Binding() { Converter = this, ConverterParameter = "header" });

            FrameworkElementFactory date = new FrameworkElementFactory(typeof(TextBlock));
            date.SetValue(Grid.ColumnProperty, 2);
            date.SetValue(Grid.RowProperty, 0);
            date.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            date.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(123, 127, 131)));
            date.SetValue(TextBlock.MarginProperty, new Thickness(0, 5, 10, 0));
            date.SetBinding(TextBlock.TextProperty, new Binding() { Converter = this, ConverterParameter = "date" });

            FrameworkElementFactory title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetValue(Grid.ColumnProperty, 0);
            title.SetValue(Grid.ColumnSpanProperty, 2);
            title.SetValue(Grid.RowProperty, 1);
            title.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0, 0, 0)));
            title.SetValue(TextBlock.MarginProperty, new Thickness(10, 3, 5, 0));
            title.SetBinding(TextBlock.TextProperty, new Binding() { Converter = this, ConverterParameter = "title" });

            FrameworkElementFactory time = new FrameworkElementFactory(typeof(TextBlock));
            time.SetValue(Grid.ColumnProperty, 2);
            time.SetValue(Grid.RowProperty, 1);
            time.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            time.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(123, 127, 131)));
            time.SetValue(TextBlock.MarginProperty, new Thickness(0, 3, 10, 0));
            time.SetBinding(TextBlock.TextProperty, new Binding() { Converter = this, ConverterParameter = "time" });

            FrameworkElementFactory link = new FrameworkElementFactory(typeof(TextBlock));
            link.SetValue(Grid.ColumnProperty, 0);
            link.SetValue(Grid.ColumnSpanProperty, 3);
            link.SetValue(Grid.RowProperty, 2);
            link.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(123, 127, 131)));
            link.SetValue(TextBlock.MarginProperty, new Thickness(10, 3, 10, 5));
            link.SetBinding(TextBlock.TextProperty, new Binding() { Converter = this, ConverterParameter = "content" });

            this.AppendChild(read);
            this.AppendChild(header);
            this.AppendChild(date);
            this.AppendChild(title);
            this.AppendChild(time);
            this.AppendChild(link);
        }

        /// <summary>
        /// Resolves the row item to a PushNotification and returns the field named by the
        /// parameter. It returns null for other item types or unknown keys. For example, "header"
        /// with company "A" and user "B" yields "A - B".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var push = Binding().GetValue(value) as Prilatix.PushNotification;
            if (push != null)
            {
                switch (parameter as string)
                {
                    case "id": { return push.id; }
                    case "header": return push.company_name + " - " + push.user_name;
                    case "title": return push.Title;
                    case "content": return push.Content;
                    // "date" and "time" both come from the same idatetime value, split by the
                    // DateTimeHelper functions into the right-hand cells of rows 0 and 1.
                    case "date": return Prilatix.DateTimeHelper.OnlyDate(push.idatetime);
                    case "time": return Prilatix.DateTimeHelper.OnlyTime(push.idatetime);
                    // Returns the read flag for the checkbox binding.
                    case "checkbox": return push.read;
                }
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // No binding in this template writes a value back, so conversion back is not
            // supported.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Table view of push notifications with Read, Company, User, Title, Content and Date columns.
    /// It uses the same converter-key scheme as PushCell, with separate "company" and "user" keys
    /// and a combined "datetime" key.
    /// </summary>
    public class PushCellLarge : GridView, IValueConverter
    {
        private Func<Eto.Forms.IIndirectBinding<object>> Binding { get; set; }
        private string lang;

        public PushCellLarge(Func<Eto.Forms.IIndirectBinding<object>> binding)
        {
            Binding = binding;
            lang = Prilatix.Language.Get();

            // Column headers get a light grey background with bold black text, applied to every
            // header through ColumnHeaderContainerStyle.
            Style headerStyle = new Style(typeof(GridViewColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(240, 240, 240))));
            headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.Black));
            headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
            this.ColumnHeaderContainerStyle = headerStyle;
            
            // CheckBoxCell receives the one-way IsChecked binding, the id binding for Tag, and a
            // callback. The callback casts Tag to int and passes the checked state, null as false.
            // Unlike the PushCell handler, this callback has no try/catch, so any exception from
            // the cast or from SetRead propagates.
            GridViewColumn checkbox = new GridViewColumn
            {
                CellTemplate = new DataTemplate() { VisualTree = new CheckBoxCell(new Binding() { Converter = this, ConverterParameter = "checkbox", Mode = BindingMode.OneWay }, new Binding() { Converter = this, ConverterParameter = "id" }, 
                delegate (CheckBox obj)
                {
                    Prilatix.PushNotification.SetRead((int)obj.Tag, obj.IsChecked.HasValue ? obj.IsChecked.Value : false);
                }) },
                Header = "Read"
            };
            this.Columns.Add(checkbox);

            // Each text column wraps a TextCell around a Binding that routes back to this
            // instance's Convert with the column's key.
            GridViewColumn company = new GridViewColumn
            {
                CellTemplate = new DataTemplate() { VisualTree = new TextCell(new Binding() { Converter = this, ConverterParameter = "company" }) },
                Header = "Company"
            };
            this.Columns.Add(company);

            GridViewColumn user = new GridViewColumn
            {
                CellTemplate = new DataTemplate() { VisualTree = new TextCell(new Binding() { Converter = this, ConverterParameter = "user" }) },
                Header = "User"
            };
            this.Columns.Add(user);

            GridViewColumn title = new GridViewColumn
            {
                CellTemplate = new DataTemplate() { VisualTree = new TextCell(new Binding() { Converter = this, ConverterParameter = "title" }) },
                Header = "Title"
            };
            this.Columns.Add(title);

            GridViewColumn link = new GridViewColumn
            {
                CellTemplate = new DataTemplate() { VisualTree = new TextCell(new Binding() { Converter = this, ConverterParameter = "content" }) },
                Header = "Content"
            };
            this.Columns.Add(link);

            // The Date column uses the "datetime" key, so date and time appear together in one
            // cell.
            GridViewColumn date = new GridViewColumn
            {
                CellTemplate = new DataTemplate() { VisualTree = new TextCell(new Binding() { Converter = this, ConverterParameter = "datetime" }) },
                Header = "Date"
            };

            this.Columns.Add(date);
        }

        /// <summary>
        /// Same lookup as PushCell.Convert: it returns null when the row item is not a
        /// PushNotification or the key is not listed.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var push = Binding().GetValue(value) as Prilatix.PushNotification;

            if (push != null)
            {
                switch (parameter as string)
                {
                    case "id": { return push.id; }
                    case "company": return push.company_name;
                    case "user": return push.user_name;
                    case "header": return push.company_name + " - " + push.user_name;
                    case "title": return push.Title;
                    case "content": return push.Content;
                    case "date": return Prilatix.DateTimeHelper.OnlyDate(push.idatetime);
                    case "time": return Prilatix.DateTimeHelper.OnlyTime(push.idatetime);
                    // Combines date and time through DateWithTime, unlike the separate "date" and
                    // "time" keys.
                    case "datetime": return Prilatix.DateTimeHelper.DateWithTime(push.idatetime);
                    case "checkbox": return push.read;
                }
            }

            return null;
        }

        /// <summary>
        /// Bindings here are display-only, so conversion back is not supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Fills the ObjectCell card from a Prilatix.Request. The header shows the request header and
    /// title, the title slot shows the converted request text, and the bottom row shows company and
    /// solver. The right-hand column shows the due date and time, coloured red once it has passed.
    /// </summary>
    public class RequestCell : ObjectCell
    {
        public RequestCell(Func<Eto.Forms.IIndirectBinding<object>> binding) : base(binding)
        {
        }

        /// <summary>
        /// Returns null when the row item does not resolve to a Request or when the key is not
        /// handled. In either case the slot renders empty.
        /// </summary>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var request = Binding().GetValue(value) as Prilatix.Request;
            if (request != null)
            {
                switch (parameter as string)
                {
                    case "id": { return request.id; }
                    // Header and request title are joined with ": ". For example, header "H" and
                    // title "T" give "H: T".
                    case "header": return request.Header + ": " + request.req_title;
                    // req_text goes through StringUtils.HtmlConvert before display in the title
                    // row.
                    case "title": return Prilatix.StringUtils.HtmlConvert(request.req_text);
                    case "data1": return request.company_name;
                    case "data2": return request.solver_name;
                    case "name": return request.Text;
                    // A due date whose Year is 1, as with default(DateTime), counts as having no
                    // due date and shows an empty string. Any other value shows only its date
                    // part.
                    case "date1":
                        {
                            if (request.req_due_date.Year == 1)
                                return "";
                            return Prilatix.DateTimeHelper.OnlyDate(request.req_due_date);
                        }
                    // Red only when a due date is set and earlier than the local DateTime.Now. A
                    // date due yesterday turns red, while one due later today stays grey, and an
                    // unset date (Year 1) is never red.
                    case "date1_color":
                        {
                            if (request.req_due_date.Year != 1 && request.req_due_date < DateTime.Now)
                                return _pastDeadlineColor;
                            return _normalColor;
                        }
                    // Shows the time part of the same due date, with the same empty result for an
                    // unset date, so date1 and date2 are either both blank or both filled.
                    case "date2":
                    {
                            if (request.req_due_date.Year == 1)
                                return "";
                            return Prilatix.DateTimeHelper.OnlyTime(request.req_due_date);
                        }
                    // Uses the same rule as date1_color, so the date and time cells change colour
                    // together when the deadline passes.
                    case "date2_color":
                        {
                            if (request.req_due_date.Year != 1 && request.req_due_date < DateTime.Now)
                                return _pastDeadlineColor;
                            return _normalColor;
                        }
                    case "num": return request.req_num;
                }
            }

            return null;
        }

        /// <summary>
        /// Request cells are display-only, so conversion back is not supported.
        /// </summary>
        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
