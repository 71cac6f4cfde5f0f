// Stands in for Extended.Wpf.Toolkit (Xceed.Wpf.Toolkit: DateTimePicker, ColorPicker, ColorItem,
// WatermarkTextBox, Location): plain WPF controls with the settings that the project uses.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using sw = System.Windows;
using swc = System.Windows.Controls;
using swm = System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
	public enum Location
	{
		Left,
		Right
	}

	public class WatermarkTextBox : swc.TextBox
	{
		/// <summary>
		/// Stored only; nothing draws it, whereas the toolkit shows the watermark while the box is
		/// empty.
		/// </summary>
		public object Watermark { get; set; }
	}

	/// <summary>
	/// A text box whose text is read as a date and time.
	/// </summary>
	public class DateTimePicker : swc.TextBox
	{
		public static readonly sw.DependencyProperty ValueProperty = sw.DependencyProperty.Register(
			nameof(Value), typeof(DateTime?), typeof(DateTimePicker),
			new sw.FrameworkPropertyMetadata(null, sw.FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DateTimePicker)d).OnValueChanged(e)));

		bool syncing;

		public DateTimePicker()
		{
			LostFocus += (sender, e) =>
			{
				if (!syncing)
					Value = ConvertTextToValue(Text);
			};
		}

		public event sw.RoutedPropertyChangedEventHandler<object> ValueChanged;

		public DateTime? Value
		{
			get => (DateTime?)GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		public DateTime? Minimum { get; set; }

		public DateTime? Maximum { get; set; }

		public string FormatString { get; set; } = "g";

		public bool IsOpen { get; set; }

		public bool AutoCloseCalendar { get; set; } = true;

		public bool ShowDropDownButton { get; set; } = true;

		public bool ShowButtonSpinner { get; set; } = true;

		public Location ButtonSpinnerLocation { get; set; } = Location.Right;

		public bool TimePickerShowButtonSpinner { get; set; } = true;

		public bool TimePickerAllowSpin { get; set; } = true;

		public bool DisplayDefaultValueOnEmptyText { get; set; }

		public object Watermark { get; set; }

		void OnValueChanged(sw.DependencyPropertyChangedEventArgs e)
		{
			syncing = true;
			Text = Value?.ToString(FormatString, CultureInfo.CurrentCulture) ?? string.Empty;
			syncing = false;
			ValueChanged?.Invoke(this, new sw.RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue));
		}

		protected virtual DateTime? ConvertTextToValue(string text) =>
			DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var value) ? value : (DateTime?)null;
	}

	public class ColorItem
	{
		public ColorItem(swm.Color? color, string name)
		{
			Color = color;
			Name = name;
		}

		public swm.Color? Color { get; set; }

		public string Name { get; set; }
	}

	/// <summary>
	/// A drop-down list of colours to pick from.
	/// </summary>
	public class ColorPicker : swc.ComboBox
	{
		public ColorPicker()
		{
			ItemsSource = AvailableColors;
			DisplayMemberPath = nameof(ColorItem.Name);
			SelectionChanged += (sender, e) =>
			{
				var old = SelectedColor;
				SelectedColor = (SelectedItem as ColorItem)?.Color;
				SelectedColorChanged?.Invoke(this, new sw.RoutedPropertyChangedEventArgs<swm.Color?>(old, SelectedColor));
			};
		}

		public event sw.RoutedPropertyChangedEventHandler<swm.Color?> SelectedColorChanged;

		/// <summary>
		/// Starts empty here, while the toolkit fills it with a default palette.
		/// </summary>
		public ObservableCollection<ColorItem> AvailableColors { get; } = new ObservableCollection<ColorItem>();

		/// <summary>
		/// Setting this neither selects an item nor raises SelectedColorChanged, unlike the
		/// toolkit's dependency property; only a change of selection in the list does.
		/// </summary>
		public swm.Color? SelectedColor { get; set; }

		public string AvailableColorsHeader { get; set; }

		public bool ShowDropDownButton { get; set; } = true;

		public bool ShowRecentColors { get; set; }

		public bool ShowTabHeaders { get; set; } = true;

		public bool ShowStandardColors { get; set; } = true;

		public bool UsingAlphaChannel { get; set; } = true;
	}
}
