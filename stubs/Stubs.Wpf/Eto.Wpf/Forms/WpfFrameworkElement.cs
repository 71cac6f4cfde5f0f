// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.WpfFrameworkElement and its interfaces): the base
// of every WPF handler, mapping Eto's Control.IHandler onto a WPF FrameworkElement.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;
using swi = System.Windows.Input;

namespace Eto.Wpf.Forms
{
	public interface IWpfFrameworkElement
	{
		sw.FrameworkElement ContainerControl { get; }
		bool UseMousePreview { get; }
		bool UseKeyPreview { get; }
		sw.Size MeasureOverride(sw.Size constraint, Func<sw.Size, sw.Size> measure);
	}

	public interface IEtoWpfControl
	{
		IWpfFrameworkElement Handler { get; set; }
	}

	public abstract class WpfFrameworkElement<TControl, TWidget, TCallback> : WidgetHandler<TControl, TWidget, TCallback>, Control.IHandler, IWpfFrameworkElement
		where TControl : sw.FrameworkElement
		where TWidget : Control
		where TCallback : Control.ICallback
	{
		Color backgroundColor;
		Cursor cursor;
		ContextMenu contextMenu;

		public virtual sw.FrameworkElement ContainerControl => Control;

		protected virtual sw.Size DefaultSize => new sw.Size(double.NaN, double.NaN);

		public virtual bool UseMousePreview => false;

		public virtual bool UseKeyPreview => false;

		public virtual sw.Size MeasureOverride(sw.Size constraint, Func<sw.Size, sw.Size> measure)
		{
			var size = measure(constraint);
			var def = DefaultSize;
			if (double.IsNaN(Control.Width) && !double.IsNaN(def.Width))
				size.Width = Math.Max(size.Width, def.Width);
			if (double.IsNaN(Control.Height) && !double.IsNaN(def.Height))
				size.Height = Math.Max(size.Height, def.Height);
			return size;
		}

		public virtual Color BackgroundColor
		{
			get => backgroundColor;
			set
			{
				backgroundColor = value;
				switch (Control)
				{
					case swc.Control c: c.Background = value.ToWpfBrush(); break;
					case swc.Panel p: p.Background = value.ToWpfBrush(); break;
					case swc.Border b: b.Background = value.ToWpfBrush(); break;
				}
			}
		}

		public virtual Size Size
		{
			get => new Size(Width, Height);
			set
			{
				Width = value.Width;
				Height = value.Height;
			}
		}

		public virtual int Width
		{
			get => double.IsNaN(ContainerControl.Width) ? (ContainerControl.IsLoaded ? (int)ContainerControl.ActualWidth : -1) : (int)ContainerControl.Width;
			set => ContainerControl.Width = value < 0 ? double.NaN : value;
		}

		public virtual int Height
		{
			get => double.IsNaN(ContainerControl.Height) ? (ContainerControl.IsLoaded ? (int)ContainerControl.ActualHeight : -1) : (int)ContainerControl.Height;
			set => ContainerControl.Height = value < 0 ? double.NaN : value;
		}

		public virtual bool Enabled
		{
			get => Control.IsEnabled;
			set => Control.IsEnabled = value;
		}

		public virtual bool HasFocus => Control.IsKeyboardFocusWithin;

		public virtual bool Visible
		{
			get => ContainerControl.Visibility == sw.Visibility.Visible;
			set => ContainerControl.Visibility = value ? sw.Visibility.Visible : sw.Visibility.Collapsed;
		}

		public virtual IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();

		public virtual Point Location
		{
			get
			{
				var parent = sw.Media.VisualTreeHelper.GetParent(ContainerControl) as sw.UIElement;
				if (parent == null)
					return Point.Empty;
				var p = ContainerControl.TranslatePoint(new sw.Point(), parent);
				return new Point((int)p.X, (int)p.Y);
			}
		}

		public virtual string ToolTip
		{
			get => Control.ToolTip as string;
			set => Control.ToolTip = value;
		}

		public virtual Cursor Cursor
		{
			get => cursor;
			set
			{
				cursor = value;
				Control.Cursor = value?.ControlObject as swi.Cursor;
			}
		}

		public virtual int TabIndex
		{
			get => swi.KeyboardNavigation.GetTabIndex(Control);
			set => swi.KeyboardNavigation.SetTabIndex(Control, value);
		}

		public virtual bool TabStop
		{
			get => swi.KeyboardNavigation.GetIsTabStop(Control);
			set => swi.KeyboardNavigation.SetIsTabStop(Control, value);
		}

		public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();

		public virtual bool AllowDrop
		{
			get => Control.AllowDrop;
			set => Control.AllowDrop = value;
		}

		public virtual bool IsMouseCaptured => Control.IsMouseCaptured;

		public virtual ContextMenu ContextMenu
		{
			get => contextMenu;
			set
			{
				contextMenu = value;
				Control.ContextMenu = value?.ControlObject as swc.ContextMenu;
			}
		}

		public virtual void Invalidate(bool invalidateChildren) => Control.InvalidateVisual();

		public virtual void Invalidate(Rectangle rect, bool invalidateChildren) => Control.InvalidateVisual();

		public virtual void SuspendLayout()
		{
		}

		public virtual void ResumeLayout() => Control.InvalidateMeasure();

		/// <summary>
		/// Focuses at once in this stub, even before loading; Eto's WPF handler waits until the
		/// control is loaded.
		/// </summary>
		public virtual void Focus() => Control.Focus();

		public virtual void OnPreLoad(EventArgs e)
		{
		}

		public virtual void OnLoad(EventArgs e)
		{
		}

		public virtual void OnLoadComplete(EventArgs e)
		{
		}

		public virtual void OnUnLoad(EventArgs e)
		{
		}

		public virtual void SetParent(Container oldParent, Container newParent)
		{
		}

		public virtual void MapPlatformCommand(string systemCommand, Command command)
		{
		}

		public virtual PointF PointFromScreen(PointF point)
		{
			var p = Control.PointFromScreen(new sw.Point(point.X, point.Y));
			return new PointF((float)p.X, (float)p.Y);
		}

		public virtual PointF PointToScreen(PointF point)
		{
			var p = Control.PointToScreen(new sw.Point(point.X, point.Y));
			return new PointF((float)p.X, (float)p.Y);
		}

		/// <summary>
		/// The image and cursorOffset are ignored in this stub, so no drag image appears; Eto's WPF
		/// handler shows the given image.
		/// </summary>
		public virtual void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset)
		{
			sw.DragDrop.DoDragDrop(ContainerControl, data.ControlObject, (sw.DragDropEffects)allowedEffects);
		}

		public virtual Window GetNativeParentWindow() => WpfWindowLookup.Find(sw.Window.GetWindow(ContainerControl));

		public virtual SizeF GetPreferredSize(SizeF availableSize)
		{
			ContainerControl.Measure(new sw.Size(availableSize.Width, availableSize.Height));
			var size = ContainerControl.DesiredSize;
			return new SizeF((float)size.Width, (float)size.Height);
		}

		public virtual void UpdateLayout() => ContainerControl.UpdateLayout();

		public virtual bool CaptureMouse() => Control.CaptureMouse();

		public virtual void ReleaseMouseCapture() => Control.ReleaseMouseCapture();

		public virtual void AddGesture(Gesture item) => throw new NotSupportedException("Gestures are not supported on WPF.");

		public virtual void ClearGestures()
		{
		}

		public virtual void RemoveGesture(Gesture item)
		{
		}

		public override void AttachEvent(string id)
		{
			switch (id)
			{
				case Eto.Forms.Control.MouseDownEvent:
					if (UseMousePreview)
						ContainerControl.PreviewMouseDown += HandleMouseDown;
					else
						ContainerControl.MouseDown += HandleMouseDown;
					break;
				case Eto.Forms.Control.MouseUpEvent:
					if (UseMousePreview)
						ContainerControl.PreviewMouseUp += HandleMouseUp;
					else
						ContainerControl.MouseUp += HandleMouseUp;
					break;
				case Eto.Forms.Control.MouseEnterEvent:
					ContainerControl.MouseEnter += (sender, e) => Callback.OnMouseEnter(Widget, e.ToEto(ContainerControl));
					break;
				case Eto.Forms.Control.MouseLeaveEvent:
					ContainerControl.MouseLeave += (sender, e) => Callback.OnMouseLeave(Widget, e.ToEto(ContainerControl));
					break;
				case Eto.Forms.Control.MouseMoveEvent:
					ContainerControl.MouseMove += (sender, e) => Callback.OnMouseMove(Widget, e.ToEto(ContainerControl));
					break;
				case Eto.Forms.Control.MouseDoubleClickEvent:
					ContainerControl.MouseLeftButtonDown += (sender, e) =>
					{
						if (e.ClickCount == 2)
							Callback.OnMouseDoubleClick(Widget, e.ToEto(ContainerControl));
					};
					break;
				case Eto.Forms.Control.SizeChangedEvent:
					ContainerControl.SizeChanged += (sender, e) => Callback.OnSizeChanged(Widget, EventArgs.Empty);
					break;
				case Eto.Forms.Control.GotFocusEvent:
					Control.GotFocus += (sender, e) => Callback.OnGotFocus(Widget, EventArgs.Empty);
					break;
				case Eto.Forms.Control.LostFocusEvent:
					Control.LostFocus += (sender, e) => Callback.OnLostFocus(Widget, EventArgs.Empty);
					break;
				case Eto.Forms.Control.ShownEvent:
					ContainerControl.IsVisibleChanged += (sender, e) =>
					{
						if ((bool)e.NewValue)
							Callback.OnShown(Widget, EventArgs.Empty);
					};
					break;
				default:
					base.AttachEvent(id);
					break;
			}
		}

		protected virtual void HandleMouseDown(object sender, swi.MouseButtonEventArgs e)
		{
			var args = e.ToEto(ContainerControl);
			Callback.OnMouseDown(Widget, args);
			e.Handled = args.Handled;
		}

		protected virtual void HandleMouseUp(object sender, swi.MouseButtonEventArgs e)
		{
			var args = e.ToEto(ContainerControl);
			Callback.OnMouseUp(Widget, args);
			e.Handled = args.Handled;
		}
	}
}
