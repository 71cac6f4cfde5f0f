/*
 * Turns the widget's column configuration into the columns of a WPF grid view. The class is also
 * the value converter for every cell binding it creates. Each binding passes the row item together
 * with a key string as ConverterParameter, and Convert branches on that key to return the cell's
 * text, id, image, font weight or brush. The cell classes are chosen by two things: whether the
 * widget is in bulk edit, and each column's type and flags. Later width changes and
 * drag-reordering of columns are written back into the same ColumnsConfig, which is then saved as
 * JSON in a DbSetting keyed by ColsId. The nested DateToColorConverter turns past-due date columns
 * red.
 */
using Prilatix;
using ValnoDex;
using Eto.Forms;
using Eto.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using IValueConverter = System.Windows.Data.IValueConverter;
using System.Windows.Media;

namespace RenlaVio.Win
{
    public class ColumnCell : System.Windows.Controls.GridView, IValueConverter
    {
        /// <summary>
        /// The converters read the widget through this field: ColumnsConfig for column lookups and
        /// ObjectManagers for edit-field state.
        /// </summary>
        public PrilatixListBoxHandler handler;
        /// <summary>
        /// Invoked on every conversion to get an indirect binding. Its GetValue pulls the
        /// underlying object out of the row item before column data is read.
        /// </summary>
        public Func<IIndirectBinding<object>> Binding { get; set; }
        public ColumnCell(PrilatixListBoxHandler handler, Func<IIndirectBinding<object>> binding)
        {
            this.handler = handler;
            Binding = binding;

            // One header style is shared by all columns: a fixed light background, black bold
            // text.
            Style myHeaderStyle = new Style(typeof(GridViewColumnHeader));
            myHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F0F0F0"))));
            myHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, Brushes.Black));
            myHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.Control.FontWeightProperty, FontWeights.Bold));
            ColumnHeaderContainerStyle = myHeaderStyle;

            // Created on first use by the ?? assignment below, so every checkbox column shares one
            // handler instance.
            Action<System.Windows.Controls.CheckBox> isCheckedChangedEvent = null;
            // Counts config entries, including disabled ones. The continue for sync columns
            // outside bulk edit bypasses the increment at the end of the loop. Only highlighted
            // TextCells receive this index.
            int column = 0;
            foreach (var item in handler.Widget.ColumnsConfig.Columns)
            {
                if (item.Enabled)
                {
                    var GridViewColumn = new GridViewColumn();
                    // Widths below 5 fall back to 150. A stored width of 3 gives 150, and a width
                    // of 80 stays 80.
                    GridViewColumn.Width = item.Width < 5 ? 150 : item.Width;

                    // Stays null unless the column highlights due terms. In that case its
                    // parameter is the column key, which DateToColorConverter uses to find the
                    // column again.
                    System.Windows.Data.Binding converter = null;
                    if (item.HighlightDueTerms)
                    {
                        converter = new System.Windows.Data.Binding();
                        converter.Converter = new DateToColorConverter(this);
                        converter.ConverterParameter = item.key;
                    }

                    // In bulk edit, sync columns show an image with conflict text, and every other
                    // column becomes editable.
                    if (handler.Widget.BulkEdit)
                    {
                        if (item is Prilatix.SyncColumn)
                        {
                            GridViewColumn.CellTemplate = new DataTemplate() { VisualTree = new ImageCell(new System.Windows.Data.Binding() { Converter = this, ConverterParameter = item.key }, new System.Windows.Data.Binding() { Converter = this, ConverterParameter = "mdevice_conflict" }) };
                        }
                        else
                        {
                            // Every binding here routes through this class's Convert. They supply
                            // the cell value, the raw object ("prilatix_column"), and the
                            // background and font brushes derived from the edit-field state.
                            GridViewColumn.CellTemplate = new DataTemplate() { VisualTree = new EditableCell(handler.Widget,
                                new System.Windows.Data.Binding() { Converter = this, ConverterParameter = item.key },
                                new System.Windows.Data.Binding() { Converter = this, ConverterParameter = "prilatix_column" },
                                new System.Windows.Data.Binding() { Converter = this, ConverterParameter = "client_column_changed_" + item.key },
                                new System.Windows.Data.Binding() { Converter = this, ConverterParameter = "client_column_changed_font_style_" + item.key },
                                item,
                                converter
                                ) };
                        }
                    }
                    else
                    {
                        // Outside bulk edit a sync column gets no grid column at all: no header,
                        // no width tracking and no index increment.
                        if (item is Prilatix.SyncColumn)
                        {
                            continue;
                        }
                        else if (item is Prilatix.CheckboxColumn)
                        {
                            GridViewColumn.CellTemplate = new DataTemplate() { VisualTree = new CheckBoxColumnCell(
                                    new System.Windows.Data.Binding() { Converter = this, ConverterParameter = "list.item.key" },
                                    isCheckedChangedEvent ?? (isCheckedChangedEvent = (System.Windows.Controls.CheckBox obj) =>
                                    {
                                        // Finds the widget item whose Key equals the checkbox Tag
                                        // as a string. If that item is a Wall, it stores the check
                                        // state, with an indeterminate (null) state counting as
                                        // unchecked.
                                        var wall = handler.Widget.Items.Where(arg => arg.Key == obj.Tag.ToString()).First() as Wall;
                                        if (wall != null)
                                        {
                                            wall.selectedInList = obj.IsChecked ?? false;
                                        }
                                    })
                                    ) };
                        }
                        else if (item.key == "Request.req_title" && handler.Widget.ColumnsConfig.ColsId == 1009)
                        {
                            GridViewColumn.CellTemplate = new DataTemplate() { VisualTree = new ImageTextCell(
                                    new System.Windows.Data.Binding() { Converter = this, ConverterParameter = item.key },
                                    new System.Windows.Data.Binding() { Converter = this, ConverterParameter = "chat_unanswered_count" },
                                    ColorHelper.PrilatixCyan.ToWpfBrush()
                                ) };
                        }
                        else if (item.Highlighted)
                        {
                            // Highlighted columns additionally hand the cyan brush, the handler
                            // and the running column index to TextCell.
                            GridViewColumn.CellTemplate = new DataTemplate() { VisualTree = new TextCell(
                                    new System.Windows.Data.Binding() { Converter = this, ConverterParameter = item.key },
                                    converter,
                                    new System.Windows.Data.Binding() { Converter = this, ConverterParameter = "boldBinding" },
                                    ColorHelper.PrilatixCyan.ToWpfBrush(),
                                    handler,
                                    column
                                    ) };
                        }
                        else
                        {
                            GridViewColumn.CellTemplate = new DataTemplate() { VisualTree = new TextCell(
                                    new System.Windows.Data.Binding() { Converter = this, ConverterParameter = item.key },
                                    converter,
                                    new System.Windows.Data.Binding() { Converter = this, ConverterParameter = "boldBinding" }
                                ) };
                        }
                    }

                    
                    // Header holds the raw key and the visible text comes from HeaderTemplate. The
                    // reorder handler below matches grid columns back to config entries through
                    // this key.
                    GridViewColumn.Header = item.key;
                    GridViewColumn.HeaderTemplate = new DataTemplate() { VisualTree = new HeaderCell(handler.Widget, item) };

                    this.Columns.Add(GridViewColumn);
                    ((INotifyPropertyChanged)GridViewColumn).PropertyChanged += delegate (object sender, PropertyChangedEventArgs e)
                    {
                        if (e.PropertyName == "ActualWidth")
                        {
                            // Column Width manually changed - Update ColumnsConfig
                            if (item.Width != (int) GridViewColumn.ActualWidth)
                            {
                                item.Width = (int)GridViewColumn.ActualWidth;
                                var setting = new DbSetting() { id = handler.Widget.ColumnsConfig.ColsId };
                                // TypeNameHandling.Objects makes Json.NET write each object's
                                // $type, so the concrete column classes (sync, checkbox and
                                // others) can be restored when the config is read back.
                                JsonSerializerSettings settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects };
                                setting.value = JsonConvert.SerializeObject(handler.Widget.ColumnsConfig, settings);
                                PrilatixRepository.SaveItem(setting, false, true);
                            }
                        }
                    };
                }
                column++;
            }
            // Attached only after the loop, so the Adds above do not trigger it. Only later
            // changes to the column collection, such as header drag-and-drop, save the ordering.
            this.Columns.CollectionChanged += delegate (object sender, NotifyCollectionChangedEventArgs e)
            {
                // fix save ordering if columns get reordered via drag and drop in header
                foreach (var column in handler.Widget.ColumnsConfig.Columns)
                {
                    // Config entries without a visible column (disabled ones, or sync columns
                    // outside bulk edit) keep int.MaxValue and so sort after every displayed
                    // column. With three visible columns the orders become 0, 1, 2, and the rest
                    // stay MaxValue.
                    column.Order = int.MaxValue;
                }
                int pos = 0;
                foreach (GridViewColumn item in this.Columns)
                {
                    // Matching is by header key. If several config entries share a key, they all
                    // receive the same position.
                    foreach (var column in handler.Widget.ColumnsConfig.Columns.Where(arg => arg.key == (string)item.Header).ToList())
                    {
                        column.Order = pos;
                    }
                    pos++;
                }
                // Save ordering in ColumnsConfig permanently
                var setting = new DbSetting();
                setting.id = handler.Widget.ColumnsConfig.ColsId;
                JsonSerializerSettings settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects };
                setting.value = JsonConvert.SerializeObject(handler.Widget.ColumnsConfig, settings);
                PrilatixRepository.SaveItem(setting, false, true);
            };
        }

        /// <summary>
        /// Produces the foreground brush for due-term columns. The result is red when the column's
        /// value parses as a date earlier than now, and black otherwise.
        /// </summary>
        public class DateToColorConverter : IValueConverter
        {
            private ColumnCell cell;
            private SolidColorBrush _normalColor = new SolidColorBrush(Colors.Black);
            private SolidColorBrush _pastDeadlineColor = new SolidColorBrush(Colors.Red);
            public DateToColorConverter(ColumnCell cell)
            {
                this.cell = cell;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                
                // A missing or non-string parameter yields black, because the column key is needed
                // to look the column up.
                if (parameter is string) {
                    try
                    {
                        var v = cell.handler.Widget.ColumnsConfig.GetColumn(parameter as string, false).GetData(cell.Binding.Invoke().GetValue(value)) as string;
                        // The text is parsed with the culture named by DateTimeHelper.Locale. A
                        // date-only value parses as midnight, so a deadline of today already
                        // counts as past once the day has begun.
                        if (v != null && !string.IsNullOrEmpty(v) && DateTime.Parse(v, new System.Globalization.CultureInfo(DateTimeHelper.Locale)) < DateTime.Now)
                        {
                            return _pastDeadlineColor;
                        }
                        return _normalColor;
                    }
                    catch
                    {
                    }
                    // Any failure, such as an unknown column or unparseable text, falls back to
                    // black instead of failing the binding.
                    return _normalColor;
                }
                return _normalColor;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Branches on the ConverterParameter key set by the bindings in the constructor. Special
        /// keys are handled first; any other key is treated as a column key and resolved through
        /// ColumnsConfig.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                string column_key = parameter as string;
                if (column_key != null)
                {
                    // Bold only for unread Discussion rows; every other row type is normal weight.
                    if(column_key == "boldBinding")
                    {
                        if (value is Discussion && ((Discussion)value).unread)
                        {
                            return FontWeights.Bold;
                        }
                        return FontWeights.Normal;
                    }
                    // Supplies the item's database id for checkbox cells, or 0 when the item is
                    // not a database object.
                    if (column_key == "list.item.key")
                    {
                        if (value is IDatabaseObject)
                        {
                            return ((IDatabaseObject)value).id;
                        }
                        return 0;
                    }
                    else if(value is Request && column_key == "chat_unanswered_count")
                    {
                        if (((Request)value).chat_unanswered_count > 0)
                        {
                            return PrilatixTray.Static.Badge(ColorHelper.PrilatixCyan, ((Request)value).chat_unanswered_count).ToWpf();
                        }
                        else
                        {
                            return null;
                        }   
                    }
                    else if (column_key == "prilatix_column")
                    {
                        // Passes the underlying object itself to the editable cell rather than a
                        // formatted value.
                        return Binding.Invoke().GetValue(value);
                    }
                    else if(column_key == "mdevice_conflict")
                    {
                        if(value is IOfflineObject)
                        {
                            if (((IOfflineObject)value).api_msg != null)
                            {
                                string msg = ((IOfflineObject)value).api_msg.GetErr();
                                if (!string.IsNullOrEmpty(msg))
                                {
                                    return msg;
                                }
                            }

                            if (((IOfflineObject)value).auto_sync_failed && ((IOfflineObject)value).mobile_sync != Enums.ObjectStatus.Unmodified)
                            {
                                return Language.Translate("prilatix_sync_failed_lbl");
                            }
                            else if (!((IOfflineObject)value).auto_sync_failed && ((IOfflineObject)value).mobile_sync != Enums.ObjectStatus.Unmodified)
                            {
                                return Language.Translate("prilatix_msg_not_synced_lbl");
                            }
                            return Language.Translate("req_request_info_lbl");
                        }
                        return "";
                    }

                    // "Poor mans" binding to the editfield's HasChanged property
                    else if (column_key.StartsWith("client_column_changed_"))
                    {
                        // Strips the prefix to recover the column key. For example,
                        // "client_column_changed_font_style_Request.req_title" becomes
                        // "font_style_Request.req_title"; that sets the font flag and leaves
                        // "Request.req_title".
                        column_key = column_key.Replace("client_column_changed_", "");

                        var value_font = false;
                        if (column_key.StartsWith("font_style_"))
                        {
                            column_key = column_key.Replace("font_style_", "");
                            value_font = true;
                        }

                        if (value is IListItem)
                        {
                            // The object manager is looked up by the item Key, or by "prefix_Key"
                            // when the column has an EditFieldPrefix. A prefix "req" with key "42"
                            // looks up "req_42".
                            var list = handler.Widget.ColumnsConfig.GetColumn(column_key, false);
                            string key = ((IListItem)value).Key;
                            if (!string.IsNullOrEmpty(list.EditFieldPrefix))
                            {
                                key = list.EditFieldPrefix + "_" + ((IListItem)value).Key;
                            }
                            if (handler.Widget.ObjectManagers.ContainsKey(key))
                            {
                                var editField = list.EditField(handler.Widget.ObjectManagers[key]);
                                {
                                    // Checks run in this order: disabled or view-disabled gives
                                    // gray with black text; enabled but failing the required check
                                    // gives red with white text; changed gives green with white
                                    // text. An uninitialized field or a missing manager falls
                                    // through to a transparent background with black text.
                                    if (editField.Inited)
                                    {
                                        if (!editField.IsEnabled || !editField.ViewEnabled)
                                        {
                                            return value_font ?  Brushes.Black : (Brush) ColorHelper.CellGray.ToWpfBrush();
                                        }
                                        if (editField.IsEnabled && !editField.IsRequiredFieldValid)
                                        {
                                            return value_font ? Brushes.White : (Brush)ColorHelper.CellRed.ToWpfBrush();
                                        }
                                        if (editField.HasChanged)
                                        {
                                            return value_font ? Brushes.White : (Brush)ColorHelper.CellGreen.ToWpfBrush();
                                        }
                                    }
                                }
                            }
                        }
                        return value_font ? Brushes.Black : (Brush) Brushes.Transparent;
                    }
                    else
                    {
                        // For ordinary columns, the column's GetData formats the underlying
                        // object. Keys ending in mobile_sync are mapped to status icons:
                        // "sync_error" gives WsOff, "sync_off" gives WsUnk, and any other value,
                        // non-strings included, gives WsOn.
                        var val = handler.Widget.ColumnsConfig.GetColumn(column_key, false).GetData(Binding.Invoke().GetValue(value));
                        if (column_key.EndsWith("mobile_sync"))
                        {
                            if(val is string)
                            {
                                switch (val as string)
                                {
                                    case "sync_error":
                                        return PrilatixForm.WsOff.ToWpf();
                                    case "sync_off":
                                        return PrilatixForm.WsUnk.ToWpf();
                                }
                            }
                            return PrilatixForm.WsOn.ToWpf();
                        }
                        return val;
                    }
                }
                // A null or non-string parameter yields an empty string.
                return "";
            }
            catch(Exception e)
            {
                // Any exception during lookup or formatting shows an empty cell instead of
                // propagating out of the binding.
                return "";
            }
        }


        /// <summary>
        /// Bindings are one-way; converting back is not supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
