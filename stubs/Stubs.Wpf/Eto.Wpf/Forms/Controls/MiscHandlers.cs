// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Controls.SplitterHandler, SliderHandler,
// ProgressBarHandler, CalendarHandler, ImageViewHandler, ColorPickerHandler): Eto controls on the
// matching WPF controls.
using System;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms.Controls
{
	/// <summary>
	/// A grid of three cells: the first panel, the splitter and the second panel.
	/// </summary>
	public class SplitterHandler : WpfContainer<swc.Grid, Splitter, Splitter.ICallback>, Splitter.IHandler
	{
		readonly swc.Border pane1 = new swc.Border();
		readonly swc.Border pane2 = new swc.Border();
		readonly swc.GridSplitter splitter = new swc.GridSplitter { ResizeBehavior = swc.GridResizeBehavior.PreviousAndNext };
		Orientation orientation = Orientation.Horizontal;
		Control panel1;
		Control panel2;
		int splitterWidth = 5;
		int position = -1;
		int panel1MinimumSize;
		int panel2MinimumSize;

		public SplitterHandler()
		{
			Control = new swc.Grid();
			Control.Children.Add(pane1);
			Control.Children.Add(splitter);
			Control.Children.Add(pane2);
			splitter.DragCompleted += (sender, e) => Callback.OnPositionChanged(Widget, EventArgs.Empty);
			Layout();
		}

		void Layout()
		{
			Control.ColumnDefinitions.Clear();
			Control.RowDefinitions.Clear();
			var first = position >= 0 ? new sw.GridLength(position) : new sw.GridLength(1, sw.GridUnitType.Star);
			if (orientation == Orientation.Horizontal)
			{
				Control.ColumnDefinitions.Add(new swc.ColumnDefinition { Width = first, MinWidth = panel1MinimumSize });
				Control.ColumnDefinitions.Add(new swc.ColumnDefinition { Width = sw.GridLength.Auto });
				Control.ColumnDefinitions.Add(new swc.ColumnDefinition { Width = new sw.GridLength(1, sw.GridUnitType.Star), MinWidth = panel2MinimumSize });
				splitter.Width = splitterWidth;
				splitter.Height = double.NaN;
				splitter.HorizontalAlignment = sw.HorizontalAlignment.Center;
				splitter.VerticalAlignment = sw.VerticalAlignment.Stretch;
				swc.Grid.SetColumn(pane1, 0);
				swc.Grid.SetColumn(splitter, 1);
				swc.Grid.SetColumn(pane2, 2);
			}
			else
			{
				Control.RowDefinitions.Add(new swc.RowDefinition { Height = first, MinHeight = panel1MinimumSize });
				Control.RowDefinitions.Add(new swc.RowDefinition { Height = sw.GridLength.Auto });
				Control.RowDefinitions.Add(new swc.RowDefinition { Height = new sw.GridLength(1, sw.GridUnitType.Star), MinHeight = panel2MinimumSize });
				splitter.Height = splitterWidth;
				splitter.Width = double.NaN;
				splitter.HorizontalAlignment = sw.HorizontalAlignment.Stretch;
				splitter.VerticalAlignment = sw.VerticalAlignment.Center;
				swc.Grid.SetRow(pane1, 0);
				swc.Grid.SetRow(splitter, 1);
				swc.Grid.SetRow(pane2, 2);
			}
		}

		public virtual Orientation Orientation
		{
			get => orientation;
			set
			{
				orientation = value;
				Layout();
			}
		}

		/// <summary>
		/// Only stored and never read by Layout, whereas Eto keeps the size of the panel it names
		/// when the splitter is resized.
		/// </summary>
		public virtual SplitterFixedPanel FixedPanel { get; set; }

		public virtual int Position
		{
			get
			{
				if (orientation == Orientation.Horizontal)
					return Control.ColumnDefinitions.Count > 0 ? (int)Control.ColumnDefinitions[0].ActualWidth : position;
				return Control.RowDefinitions.Count > 0 ? (int)Control.RowDefinitions[0].ActualHeight : position;
			}
			set
			{
				position = value;
				Layout();
			}
		}

		public virtual double RelativePosition
		{
			get
			{
				var total = orientation == Orientation.Horizontal ? Control.ActualWidth : Control.ActualHeight;
				return total > 0 ? Position / total : 0.5;
			}
			set
			{
				var total = orientation == Orientation.Horizontal ? Control.ActualWidth : Control.ActualHeight;
				if (total > 0)
					Position = (int)(total * value);
			}
		}

		public virtual int SplitterWidth
		{
			get => splitterWidth;
			set
			{
				splitterWidth = value;
				Layout();
			}
		}

		public virtual Control Panel1
		{
			get => panel1;
			set
			{
				panel1 = value;
				pane1.Child = value?.ToNative(true);
			}
		}

		public virtual Control Panel2
		{
			get => panel2;
			set
			{
				panel2 = value;
				pane2.Child = value?.ToNative(true);
			}
		}

		public virtual int Panel1MinimumSize
		{
			get => panel1MinimumSize;
			set
			{
				panel1MinimumSize = value;
				Layout();
			}
		}

		public virtual int Panel2MinimumSize
		{
			get => panel2MinimumSize;
			set
			{
				panel2MinimumSize = value;
				Layout();
			}
		}
	}

	public class SliderHandler : WpfControl<swc.Slider, Slider, Slider.ICallback>, Slider.IHandler
	{
		public SliderHandler()
		{
			Control = new swc.Slider { IsMoveToPointEnabled = true };
			Control.ValueChanged += (sender, e) => Callback.OnValueChanged(Widget, EventArgs.Empty);
		}

		public virtual int MaxValue
		{
			get => (int)Control.Maximum;
			set => Control.Maximum = value;
		}

		public virtual int MinValue
		{
			get => (int)Control.Minimum;
			set => Control.Minimum = value;
		}

		public virtual int Value
		{
			get => (int)Control.Value;
			set => Control.Value = value;
		}

		public virtual int TickFrequency
		{
			get => (int)Control.TickFrequency;
			set => Control.TickFrequency = value;
		}

		public virtual bool SnapToTick
		{
			get => Control.IsSnapToTickEnabled;
			set => Control.IsSnapToTickEnabled = value;
		}

		public virtual Orientation Orientation
		{
			get => Control.Orientation == swc.Orientation.Vertical ? Orientation.Vertical : Orientation.Horizontal;
			set => Control.Orientation = value == Orientation.Vertical ? swc.Orientation.Vertical : swc.Orientation.Horizontal;
		}
	}

	public class ProgressBarHandler : WpfControl<swc.ProgressBar, ProgressBar, ProgressBar.ICallback>, ProgressBar.IHandler
	{
		public ProgressBarHandler()
		{
			Control = new swc.ProgressBar { Minimum = 0, Maximum = 100 };
		}

		public virtual int MaxValue
		{
			get => (int)Control.Maximum;
			set => Control.Maximum = value;
		}

		public virtual int MinValue
		{
			get => (int)Control.Minimum;
			set => Control.Minimum = value;
		}

		public virtual int Value
		{
			get => (int)Control.Value;
			set => Control.Value = value;
		}

		public virtual bool Indeterminate
		{
			get => Control.IsIndeterminate;
			set => Control.IsIndeterminate = value;
		}
	}

	public class CalendarHandler : WpfControl<swc.Calendar, Calendar, Calendar.ICallback>, Calendar.IHandler
	{
		CalendarMode mode;

		public CalendarHandler()
		{
			Control = new swc.Calendar();
			Control.SelectedDatesChanged += (sender, e) =>
			{
				Callback.OnSelectedDateChanged(Widget, EventArgs.Empty);
				Callback.OnSelectedRangeChanged(Widget, EventArgs.Empty);
			};
		}

		public virtual DateTime MinDate
		{
			get => Control.DisplayDateStart ?? DateTime.MinValue;
			set => Control.DisplayDateStart = value;
		}

		public virtual DateTime MaxDate
		{
			get => Control.DisplayDateEnd ?? DateTime.MaxValue;
			set => Control.DisplayDateEnd = value;
		}

		public virtual DateTime SelectedDate
		{
			get => Control.SelectedDate ?? DateTime.Today;
			set
			{
				Control.SelectedDate = value;
				Control.DisplayDate = value;
			}
		}

		public virtual Range<DateTime> SelectedRange
		{
			get
			{
				if (Control.SelectedDates.Count == 0)
					return new Range<DateTime>(SelectedDate, SelectedDate);
				var start = DateTime.MaxValue;
				var end = DateTime.MinValue;
				foreach (var date in Control.SelectedDates)
				{
					if (date < start) start = date;
					if (date > end) end = date;
				}
				return new Range<DateTime>(start, end);
			}
			set
			{
				Control.SelectedDates.Clear();
				Control.SelectedDates.AddRange(value.Start, value.End);
			}
		}

		public virtual CalendarMode Mode
		{
			get => mode;
			set
			{
				mode = value;
				Control.SelectionMode = value == CalendarMode.Range ? swc.CalendarSelectionMode.SingleRange : swc.CalendarSelectionMode.SingleDate;
			}
		}
	}

	public class ImageViewHandler : WpfFrameworkElement<swc.Image, ImageView, ImageView.ICallback>, ImageView.IHandler
	{
		Image image;

		public ImageViewHandler()
		{
			Control = new swc.Image { Stretch = System.Windows.Media.Stretch.Uniform, StretchDirection = swc.StretchDirection.DownOnly };
		}

		public virtual Image Image
		{
			get => image;
			set
			{
				image = value;
				Control.Source = value.ToWpf();
			}
		}
	}

	public class ColorPickerHandler : WpfControl<Xceed.Wpf.Toolkit.ColorPicker, ColorPicker, ColorPicker.ICallback>, ColorPicker.IHandler
	{
		public ColorPickerHandler()
		{
			Control = new Xceed.Wpf.Toolkit.ColorPicker();
			Control.SelectedColorChanged += (sender, e) => Callback.OnColorChanged(Widget, EventArgs.Empty);
		}

		public virtual Color Color
		{
			get => Control.SelectedColor?.ToEto() ?? Colors.Transparent;
			set => Control.SelectedColor = value.ToWpf();
		}

		public virtual bool AllowAlpha
		{
			get => Control.UsingAlphaChannel;
			set => Control.UsingAlphaChannel = value;
		}

		public virtual bool SupportsAllowAlpha => true;
	}
}
