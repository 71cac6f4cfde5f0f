/*
 * WPF value converters that turn a bound row item into the strings, brushes, images and margins
 * shown in list cells. SelectedPropertyBinding maps a selection flag to one of two brushes.
 * UserSelectCell is both a FrameworkElementFactory and an IValueConverter: it builds a horizontal
 * StackPanel template of an icon, a name and four role badges, and every child binding routes back
 * to its own Convert with a string parameter naming the value wanted. WallCell, WallUserCell and
 * WorkOrdeCell derive from ObjectCell and override Convert to map the same kind of string keys
 * onto fields of their own record type. In every Convert, the Binding delegate resolves the data
 * item to the record, and a non-matching item or unknown key yields null.
 */
using Prilatix;
using Eto.Wpf;
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using StackPanel = System.Windows.Controls.StackPanel;

namespace RenlaVio.Win {
    /// <summary>
    /// One-way converter from a selection flag to a background brush.
    /// </summary>
    public class SelectedPropertyBinding : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // The pattern only matches a boxed true; false, null or any non-bool value falls to
            // the second brush. A new brush is allocated on every call.
            if (value is bool selected && selected) {
                return new SolidColorBrush(Color.FromRgb(0xff, 0xc8, 0x91));
            } else {
                return new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x91));
            }
        }
        /// <summary>
        /// Conversion runs one way only, so a two-way binding through this converter would throw.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// One instance holds the panel layout, the shared brushes and margins, and the Convert lookup
    /// used by every child binding of the template.
    /// </summary>
    public class UserSelectCell : FrameworkElementFactory, IValueConverter {
        /// <summary>
        /// Called on every Convert to get the indirect binding that pulls the User out of the row's
        /// data item.
        /// </summary>
        protected Func<Eto.Forms.IIndirectBinding<object>> Binding { get; set; }
        /// <summary>
        /// Badge backgrounds are created once per cell and reused for every row, unlike the solver
        /// and customer brushes built in Convert.
        /// </summary>
        private SolidColorBrush operatorColor = new SolidColorBrush(Color.FromRgb(0x40, 0xad, 0xd0));
        private SolidColorBrush adminColor = new SolidColorBrush(Color.FromRgb(0xff, 0x50, 0x4d));
        private FontFamily fontFamily = new FontFamily("Verdana");
        /// <summary>
        /// Right margin applied after a role badge that is shown, so neighbouring badges don't
        /// touch; spacing0 is used otherwise.
        /// </summary>
        private Thickness spacing5 = new Thickness(0, 0, 3, 0);
        private Thickness spacing0 = new Thickness(0);
        private Thickness padding = new Thickness(2, 1, 2, 1);
        /// <summary>
        /// Keeps the name text clear of the icon and pushes it slightly down.
        /// </summary>
        private Thickness spacingText = new Thickness(10, 5, 5, 0);
        public UserSelectCell(Func<Eto.Forms.IIndirectBinding<object>> binding) : base(typeof(StackPanel)) {
            this.Binding = binding;
            SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            // image
            var imageTemplate = new FrameworkElementFactory(typeof(Image));
            // The binding has no Path, so Convert receives the whole data item and the
            // ConverterParameter alone decides what comes back.
            imageTemplate.SetBinding(Image.SourceProperty, new Binding() {
                Converter = this,
                ConverterParameter = "image",
            });

            // text
            var textBlockTemplate = new FrameworkElementFactory(typeof(TextBlock));
            textBlockTemplate.SetValue(Control.ForegroundProperty, Brushes.Black);
            textBlockTemplate.SetValue(Control.FontFamilyProperty, fontFamily);
            textBlockTemplate.SetValue(FrameworkElement.MarginProperty, spacingText);
            textBlockTemplate.SetBinding(TextBlock.TextProperty, new Binding() {
                Converter = this,
                ConverterParameter = "text",
            });

            // admin
            var textBlockAdmin = new FrameworkElementFactory(typeof(TextBlock));
            textBlockAdmin.SetValue(Control.ForegroundProperty, Brushes.White);
            textBlockAdmin.SetValue(Control.FontWeightProperty, FontWeights.Bold);
            textBlockAdmin.SetValue(Control.FontFamilyProperty, fontFamily);
            textBlockAdmin.SetValue(TextBlock.PaddingProperty, padding);
            textBlockAdmin.SetBinding(TextBlock.TextProperty, new Binding() {
                Converter = this,
                ConverterParameter = "admin",
            });
            textBlockAdmin.SetBinding(TextBlock.BackgroundProperty, new Binding() {
                Converter = this,
                ConverterParameter = "adminColor",
            });
            // When the badge is empty the trailing margin drops to zero, though the padding still
            // takes a few pixels.
            textBlockAdmin.SetBinding(FrameworkElement.MarginProperty, new Binding() {
                Converter = this,
                ConverterParameter = "adminVis",
            });

            // operator
            var textBlockOperator = new FrameworkElementFactory(typeof(TextBlock));
            textBlockOperator.SetValue(Control.ForegroundProperty, Brushes.White);
            textBlockOperator.SetValue(Control.FontWeightProperty, FontWeights.Bold);
            textBlockOperator.SetValue(Control.FontFamilyProperty, fontFamily);
            textBlockOperator.SetValue(TextBlock.PaddingProperty, padding);
            textBlockOperator.SetBinding(TextBlock.TextProperty, new Binding() {
                Converter = this,
                ConverterParameter = "operator",
            });
            textBlockOperator.SetBinding(TextBlock.BackgroundProperty, new Binding() {
                Converter = this,
                ConverterParameter = "operatorColor",
            });
            textBlockOperator.SetBinding(FrameworkElement.MarginProperty, new Binding() {
                Converter = this,
                ConverterParameter = "operatorVis",
            });

            // solver
            var textBlockSolver = new FrameworkElementFactory(typeof(TextBlock));
            textBlockSolver.SetValue(Control.ForegroundProperty, Brushes.White);
            textBlockSolver.SetValue(Control.FontWeightProperty, FontWeights.Bold);
            textBlockSolver.SetValue(Control.FontFamilyProperty, fontFamily);
            textBlockSolver.SetValue(TextBlock.PaddingProperty, padding);
            textBlockSolver.SetBinding(TextBlock.TextProperty, new Binding() {
                Converter = this,
                ConverterParameter = "solver",
            });
            textBlockSolver.SetBinding(TextBlock.BackgroundProperty, new Binding() {
                Converter = this,
                ConverterParameter = "solverColor",
            });
            textBlockSolver.SetBinding(FrameworkElement.MarginProperty, new Binding() {
                Converter = this,
                ConverterParameter = "solverVis",
            });

            // customer
            var textBlockCustomer = new FrameworkElementFactory(typeof(TextBlock));
            textBlockCustomer.SetValue(Control.ForegroundProperty, Brushes.White);
            textBlockCustomer.SetValue(Control.FontWeightProperty, FontWeights.Bold);
            textBlockCustomer.SetValue(Control.FontFamilyProperty, fontFamily);
            textBlockCustomer.SetValue(TextBlock.PaddingProperty, padding);
            textBlockCustomer.SetBinding(TextBlock.TextProperty, new Binding() {
                Converter = this,
                ConverterParameter = "customer",
            });
            textBlockCustomer.SetBinding(TextBlock.BackgroundProperty, new Binding() {
                Converter = this,
                ConverterParameter = "customerColor",
            });
            textBlockCustomer.SetBinding(FrameworkElement.MarginProperty, new Binding() {
                Converter = this,
                ConverterParameter = "customerVis",
            });

            // Append order is the left-to-right order in the horizontal panel: icon, name, then
            // the A, O, R and C badges.
            AppendChild(imageTemplate);
            AppendChild(textBlockTemplate);
            AppendChild(textBlockAdmin);
            AppendChild(textBlockOperator);
            AppendChild(textBlockSolver);
            AppendChild(textBlockCustomer);
        }

        /// <summary>
        /// Looks up the User once, then switches on the parameter string; for example
        /// "operatorColor" on a user whose operator flag is set returns operatorColor, and
        /// Transparent otherwise.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // The as cast returns null for any item that is not a User, in which case every
            // binding receives null.
            var user = this.Binding().GetValue(value) as User;
            if (user != null) {
                var val = parameter as string;
                if (val != null) {
                    var icon = PrilatixForm.Main.UserIcon.ToWpf();
                    switch (val) {
                        case "id":
                            return user.id;
                        case "text":
                            return user.name;
                        case "image":
                            // Group entries get the group icon and others the user icon, each
                            // converted to a WPF image source on every call.
                            return user.Is_group ? PrilatixForm.Main.GroupIcon.ToWpf() : PrilatixForm.Main.UserIcon.ToWpf();
                        case "admin":
                            // Text and colour cases test the flag through Not(), so when Not() is
                            // false the badge reads "A" on adminColor; the Vis case tests Is_admin
                            // directly.
                            return user.Is_admin.Not() ? "" : "A";
                        case "adminColor":
                            return user.Is_admin.Not() ? Brushes.Transparent : adminColor;
                        case "adminVis":
                            return user.Is_admin ? spacing5 : spacing0;

                        case "operator":
                            return user.Is_operator.Not() ? "" : "O";
                        case "operatorColor":
                            return user.Is_operator.Not() ? Brushes.Transparent : operatorColor;
                        case "operatorVis":
                            return user.Is_operator ? spacing5 : spacing0;

                        case "solver":
                            return user.Is_solver.Not() ? "" : "R";
                        case "solverColor":
                            // Solver and customer backgrounds come from ColorHelper and are turned
                            // into a fresh WPF brush on each call.
                            return user.Is_solver.Not() ? Brushes.Transparent : ColorHelper.CdeskDark.ToWpfBrush();
                        case "solverVis":
                            return user.Is_solver ? spacing5 : spacing0;

                        case "customer":
                            return user.Is_customer.Not() ? "" : "C";
                        case "customerColor":
                            return user.Is_customer.Not() ? Brushes.Transparent : ColorHelper.PrilatixCyan.ToWpfBrush();
                        case "customerVis":
                            return user.Is_customer ? spacing5 : spacing0;
                        // An unknown key returns null, leaving the bound property without a value.
                        default:
                            return null;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// One-way only; writing back through these bindings throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Encodes the source as a single JPEG frame into memory, rewinds the stream so the
        /// BitmapImage reads from its start, and loads it between BeginInit and EndInit.
        /// </summary>
        private BitmapImage ConvertImageSouce(BitmapSource bitmapSource) {
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            MemoryStream memoryStream = new MemoryStream();
            BitmapImage bitmapImage = new BitmapImage();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            encoder.Save(memoryStream);
            memoryStream.Position = 0;
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = memoryStream;
            bitmapImage.EndInit();
            memoryStream.Close();

            return bitmapImage;
        }
    }

    /// <summary>
    /// Maps a wall post onto the shared cell keys: title as header, HTML body as text, author in
    /// data2.
    /// </summary>
    public class WallCell : ObjectCell {
        public WallCell(Func<Eto.Forms.IIndirectBinding<object>> binding) : base(binding) {
        }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            var wall = Binding().GetValue(value) as Prilatix.Wall;
            if (wall is not null) {
                // The constant patterns match only when the parameter is that exact string; any
                // other object falls through to null.
                switch (parameter) {
                    case "id":
                        return wall.id;
                    case "header":
                        return wall.title;
                    case "title":
                        // The post body goes through HtmlConvert before display.
                        return Prilatix.StringUtils.HtmlConvert(wall.text);
                    case "data1":
                        return "";
                    case "data2":
                        return wall.user_name;
                    case "name":
                        return wall.title;
                    // date1 and date2 split insert_date into its date part and time part via
                    // DateTimeHelper.
                    case "date1":
                        return DateTimeHelper.OnlyDate(wall.insert_date);
                    case "date2":
                        return DateTimeHelper.OnlyTime(wall.insert_date);
                }
            }
            return null;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Shows one recipient of a wall post with their read status in the date slots.
    /// </summary>
    public class WallUserCell : ObjectCell {
        public WallUserCell(Func<Eto.Forms.IIndirectBinding<object>> binding) : base(binding) {
        }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            var wall = Binding().GetValue(value) as Prilatix.WallUser;
            if (wall is not null) {
                switch (parameter) {
                    case "id":
                        return wall.id;
                    case "header":
                        return wall.user_name;
                    case "title":
                        return "";
                    case "data1":
                        return "";
                    case "data2":
                        return "";
                    case "name":
                        return "";
                    case "date1":
                        // A read_date whose year is 1, as with default(DateTime), counts as never
                        // read: date1 shows the unread label and date2 an empty string.
                        return wall.read_date.Year != 1 ? Prilatix.Language.Translate("prilatix_read_lbl") : Prilatix.Language.Translate("prilatix_unread_lbl");
                    case "date2":
                        return wall.read_date.Year != 1 ? DateTimeHelper.DateWithTime(wall.read_date) : "";
                    case "date1_color":
                        // Both colour keys return the inherited normal colour, so read status
                        // never changes the colour.
                        return _normalColor;
                    case "date2_color":
                        return _normalColor;
                }
            }
            return null;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Maps a work order onto the shared cell keys, adding an overdue colour and the raw number
    /// under "num".
    /// </summary>
    public class WorkOrdeCell : ObjectCell {
        public WorkOrdeCell(Func<Eto.Forms.IIndirectBinding<object>> binding) : base(binding) {
        }
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            var wo = Binding().GetValue(value) as Prilatix.WorkOrder;
            if (wo is not null) {
                switch (parameter) {
                    case "id":
                        return wo.id;
                    case "header":
                        // For number 42 and NormalizedName "Pump" the header reads "42: Pump".
                        return $"{wo.number}: {wo.NormalizedName}";
                    case "title":
                        return Prilatix.StringUtils.HtmlConvert(wo.description);
                    case "data1":
                        return wo.company_name;
                    case "data2":
                        return wo.solver_name;
                    case "name":
                        return wo.name;
                    case "date1":
                        return DateTimeHelper.OnlyDate(wo.due_date);
                    case "date2":
                        return DateTimeHelper.OnlyTime(wo.due_date);
                    case "date1_color":
                        // Overdue means a due_date is set (year not 1) and earlier than local now;
                        // a default due_date always gets the normal colour, a past one the
                        // deadline colour.
                        return wo.due_date.Year != 1 && wo.due_date < DateTime.Now ? _pastDeadlineColor : _normalColor;
                    case "date2_color":
                        return wo.due_date.Year != 1 && wo.due_date < DateTime.Now ? _pastDeadlineColor : _normalColor;
                    // Returns the bare number, separate from the formatted header.
                    case "num":
                        return wo.number;
                }
            }
            return null;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
