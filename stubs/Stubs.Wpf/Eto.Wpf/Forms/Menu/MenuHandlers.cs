// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Menu.ContextMenuHandler, ButtonMenuItemHandler):
// Eto menus on WPF ContextMenu and MenuItem.
using System;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms.Menu
{
	public class ContextMenuHandler : WidgetHandler<swc.ContextMenu, ContextMenu, ContextMenu.ICallback>, ContextMenu.IHandler
	{
		public ContextMenuHandler()
		{
			Control = new swc.ContextMenu();
			Control.Opened += (sender, e) => Callback.OnOpening(Widget, EventArgs.Empty);
			Control.Closed += (sender, e) => Callback.OnClosed(Widget, EventArgs.Empty);
		}

		public virtual ContextMenuSystemItems IncludeSystemItems { get; set; }

		public virtual void Show(Control relativeTo, PointF? location)
		{
			Control.PlacementTarget = relativeTo?.ToNative();
			if (location != null)
			{
				Control.Placement = swc.Primitives.PlacementMode.Relative;
				Control.HorizontalOffset = location.Value.X;
				Control.VerticalOffset = location.Value.Y;
			}
			else
				Control.Placement = swc.Primitives.PlacementMode.MousePoint;
			Control.IsOpen = true;
		}

		public virtual void AddMenu(int index, MenuItem item) => Control.Items.Insert(index, item.ControlObject);

		public virtual void RemoveMenu(MenuItem item) => Control.Items.Remove(item.ControlObject);

		public virtual void Clear() => Control.Items.Clear();
	}

	public class ButtonMenuItemHandler : WidgetHandler<swc.MenuItem, ButtonMenuItem, ButtonMenuItem.ICallback>, ButtonMenuItem.IHandler
	{
		Image image;
		Keys shortcut;

		public ButtonMenuItemHandler()
		{
			Control = new swc.MenuItem();
		}

		protected override void Initialize()
		{
			base.Initialize();
			Control.Click += (sender, e) =>
			{
				if (ReferenceEquals(e.OriginalSource, Control))
					Callback.OnClick(Widget, EventArgs.Empty);
			};
			Control.SubmenuOpened += (sender, e) => Callback.OnValidate(Widget, EventArgs.Empty);
		}

		public virtual Image Image
		{
			get => image;
			set
			{
				image = value;
				Control.Icon = value == null ? null : new swc.Image { Source = value.ToWpf(), MaxWidth = 16, MaxHeight = 16 };
			}
		}

		public virtual void CreateFromCommand(Command command)
		{
		}

		public virtual Keys Shortcut
		{
			get => shortcut;
			set
			{
				shortcut = value;
				Control.InputGestureText = value == Keys.None ? null : value.ToString();
			}
		}

		public virtual string Text
		{
			get => Control.Header as string;
			// The header is set to the text as given, so an ampersand shows as itself, while Eto
			// turns its ampersand mnemonic into a WPF access key.
			set => Control.Header = value;
		}

		public virtual string ToolTip
		{
			get => Control.ToolTip as string;
			set => Control.ToolTip = value;
		}

		public virtual bool Enabled
		{
			get => Control.IsEnabled;
			set => Control.IsEnabled = value;
		}

		public virtual bool Visible
		{
			get => Control.Visibility == sw.Visibility.Visible;
			set => Control.Visibility = value ? sw.Visibility.Visible : sw.Visibility.Collapsed;
		}

		public virtual void AddMenu(int index, MenuItem item) => Control.Items.Insert(index, item.ControlObject);

		public virtual void RemoveMenu(MenuItem item) => Control.Items.Remove(item.ControlObject);

		public virtual void Clear() => Control.Items.Clear();
	}
}
