// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Controls.DropDownHandler, ComboBoxHandler,
// EtoComboBox): Eto drop-downs and combo boxes on a WPF ComboBox.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;
using swd = System.Windows.Data;

namespace Eto.Wpf.Forms.Controls
{
	public class EtoComboBox : CustomControls.ComboBox, IEtoWpfControl
	{
		public IWpfFrameworkElement Handler { get; set; }

		protected override sw.Size MeasureOverride(sw.Size constraint) =>
			Handler?.MeasureOverride(constraint, base.MeasureOverride) ?? base.MeasureOverride(constraint);
	}

	/// <summary>
	/// Shows an item through an Eto text binding.
	/// </summary>
	public class ItemTextConverter : swd.IValueConverter
	{
		readonly Func<IIndirectBinding<string>> binding;

		public ItemTextConverter(Func<IIndirectBinding<string>> binding)
		{
			this.binding = binding;
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
			binding()?.GetValue(value) ?? Convert(value);

		static string Convert(object value) => value is IListItem item ? item.Text : value?.ToString();

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
	}

	public abstract class DropDownHandler<TControl, TWidget, TCallback> : WpfControl<TControl, TWidget, TCallback>, DropDown.IHandler
		where TControl : EtoComboBox, new()
		where TWidget : DropDown
		where TCallback : DropDown.ICallback
	{
		IEnumerable<object> store;

		protected DropDownHandler()
		{
			Control = new TControl { Handler = this };
			var text = new sw.FrameworkElementFactory(typeof(swc.TextBlock));
			text.SetBinding(swc.TextBlock.TextProperty, new swd.Binding { Converter = new ItemTextConverter(() => ItemTextBinding) });
			Control.ItemTemplate = new sw.DataTemplate { VisualTree = text };
			Control.SelectionChanged += (sender, e) => Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty);
		}

		public virtual IEnumerable<object> DataStore
		{
			get => store;
			set
			{
				store = value;
				Control.ItemsSource = value is INotifyCollectionChanged || value == null ? value : new ObservableCollection<object>(value);
			}
		}

		public virtual int SelectedIndex
		{
			get => Control.SelectedIndex;
			set => Control.SelectedIndex = value;
		}

		public virtual IIndirectBinding<string> ItemTextBinding { get; set; }

		public virtual IIndirectBinding<string> ItemKeyBinding { get; set; }

		public virtual bool ShowBorder
		{
			get => Control.BorderThickness.Left > 0;
			set => Control.BorderThickness = new sw.Thickness(value ? 1 : 0);
		}
	}

	public class DropDownHandler : DropDownHandler<EtoComboBox, DropDown, DropDown.ICallback>
	{
	}

	public class ComboBoxHandler : DropDownHandler<EtoComboBox, ComboBox, ComboBox.ICallback>, ComboBox.IHandler
	{
		public ComboBoxHandler()
		{
			Control.IsEditable = true;
			Control.AddHandler(swc.Primitives.TextBoxBase.TextChangedEvent, new swc.TextChangedEventHandler((sender, e) => Callback.OnTextChanged(Widget, EventArgs.Empty)));
		}

		public virtual string Text
		{
			get => Control.Text;
			set => Control.Text = value;
		}

		public virtual bool ReadOnly
		{
			get => Control.IsReadOnly;
			set => Control.IsReadOnly = value;
		}

		public virtual bool AutoComplete
		{
			get => Control.IsTextSearchEnabled;
			set => Control.IsTextSearchEnabled = value;
		}
	}
}
