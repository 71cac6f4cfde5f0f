// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.WpfWindow): handlers of Eto windows, mapping
// Window.IHandler onto a WPF Window.
using System;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms
{
	/// <summary>
	/// Finds the Eto window that a WPF window belongs to.
	/// </summary>
	public static class WpfWindowLookup
	{
		static readonly ConditionalWeakTable<sw.Window, Window> windows = new ConditionalWeakTable<sw.Window, Window>();

		public static void Register(sw.Window native, Window window) => windows.AddOrUpdate(native, window);

		public static Window Find(sw.Window native) => native != null && windows.TryGetValue(native, out var window) ? window : null;
	}

	public abstract class WpfWindow<TControl, TWidget, TCallback> : WpfPanel<TControl, TWidget, TCallback>, Window.IHandler
		where TControl : sw.Window
		where TWidget : Window
		where TCallback : Window.ICallback
	{
		Eto.Forms.ToolBar toolBar;
		MenuBar menu;
		Icon icon;
		WindowStyle windowStyle = WindowStyle.Default;
		bool resizable = true;
		bool maximizable = true;
		bool minimizable = true;
		bool closeable = true;
		readonly swc.DockPanel main = new swc.DockPanel();
		readonly swc.ContentControl toolBarHolder = new swc.ContentControl();

		protected override void Initialize()
		{
			base.Initialize();
			WpfWindowLookup.Register(Control, Widget);
			Control.Closed += (sender, e) => Callback.OnClosed(Widget, EventArgs.Empty);
			Control.Closing += (sender, e) =>
			{
				var args = new System.ComponentModel.CancelEventArgs();
				Callback.OnClosing(Widget, args);
				e.Cancel = args.Cancel;
			};
		}

		public override void SetContainerContent(sw.FrameworkElement content)
		{
			swc.DockPanel.SetDock(toolBarHolder, swc.Dock.Top);
			main.Children.Add(toolBarHolder);
			main.Children.Add(content);
			Control.Content = main;
		}

		public override sw.FrameworkElement ContainerControl => Control;

		public override Color BackgroundColor
		{
			get => Control.Background.ToEtoColor();
			set => Control.Background = value.ToWpfBrush(Control.Background);
		}

		public virtual void Close() => Control.Close();

		public virtual void BringToFront() => Control.Activate();

		public virtual void SendToBack()
		{
			Control.Topmost = false;
		}

		public virtual void SetOwner(Window owner) => Control.Owner = owner?.ControlObject as sw.Window;

		public virtual Eto.Forms.ToolBar ToolBar
		{
			get => toolBar;
			set
			{
				toolBar = value;
				toolBarHolder.Content = value?.ControlObject;
			}
		}

		public new virtual Point Location
		{
			get => new Point((int)Control.Left, (int)Control.Top);
			set
			{
				Control.Left = value.X;
				Control.Top = value.Y;
			}
		}

		public virtual Rectangle Bounds
		{
			get => new Rectangle(Location, Size);
			set
			{
				Location = value.Location;
				Size = value.Size;
			}
		}

		public virtual double Opacity
		{
			get => Control.Opacity;
			set => Control.Opacity = value;
		}

		public virtual string Title
		{
			get => Control.Title;
			set => Control.Title = value;
		}

		public virtual Screen Screen => Screen.FromRectangle(new RectangleF(Bounds));

		/// <summary>
		/// The menu bar is only stored in this stub and never shown, unlike the library, which
		/// places it at the top of the window.
		/// </summary>
		public virtual MenuBar Menu
		{
			get => menu;
			set => menu = value;
		}

		public virtual Icon Icon
		{
			get => icon;
			set
			{
				icon = value;
				Control.Icon = value.ToWpf();
			}
		}

		public virtual bool Resizable
		{
			get => resizable;
			set
			{
				resizable = value;
				SetResizeMode();
			}
		}

		public virtual bool Maximizable
		{
			get => maximizable;
			set
			{
				maximizable = value;
				SetResizeMode();
			}
		}

		public virtual bool Minimizable
		{
			get => minimizable;
			set
			{
				minimizable = value;
				SetResizeMode();
			}
		}

		void SetResizeMode()
		{
			if (resizable)
				Control.ResizeMode = sw.ResizeMode.CanResize;
			else if (minimizable)
				Control.ResizeMode = sw.ResizeMode.CanMinimize;
			else
				Control.ResizeMode = sw.ResizeMode.NoResize;
		}

		public virtual bool Closeable
		{
			get => closeable;
			set => closeable = value;
		}

		public virtual bool ShowInTaskbar
		{
			get => Control.ShowInTaskbar;
			set => Control.ShowInTaskbar = value;
		}

		public virtual bool Topmost
		{
			get => Control.Topmost;
			set => Control.Topmost = value;
		}

		public virtual WindowState WindowState
		{
			get
			{
				switch (Control.WindowState)
				{
					case sw.WindowState.Maximized: return WindowState.Maximized;
					case sw.WindowState.Minimized: return WindowState.Minimized;
					default: return WindowState.Normal;
				}
			}
			set
			{
				switch (value)
				{
					case WindowState.Maximized: Control.WindowState = sw.WindowState.Maximized; break;
					case WindowState.Minimized: Control.WindowState = sw.WindowState.Minimized; break;
					default: Control.WindowState = sw.WindowState.Normal; break;
				}
			}
		}

		public virtual Rectangle RestoreBounds
		{
			get
			{
				var r = Control.RestoreBounds;
				return r.IsEmpty ? Bounds : new Rectangle((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
			}
		}

		public virtual WindowStyle WindowStyle
		{
			get => windowStyle;
			set
			{
				windowStyle = value;
				switch (value)
				{
					case WindowStyle.None: Control.WindowStyle = sw.WindowStyle.None; break;
					case WindowStyle.Utility: Control.WindowStyle = sw.WindowStyle.ToolWindow; break;
					default: Control.WindowStyle = sw.WindowStyle.SingleBorderWindow; break;
				}
			}
		}

		public virtual float LogicalPixelSize
		{
			get
			{
				var source = sw.PresentationSource.FromVisual(Control);
				return source?.CompositionTarget != null ? (float)source.CompositionTarget.TransformToDevice.M11 : 1f;
			}
		}

		public virtual bool MovableByWindowBackground { get; set; }

		public virtual bool AutoSize
		{
			get => Control.SizeToContent == sw.SizeToContent.WidthAndHeight;
			set => Control.SizeToContent = value ? sw.SizeToContent.WidthAndHeight : sw.SizeToContent.Manual;
		}
	}
}
