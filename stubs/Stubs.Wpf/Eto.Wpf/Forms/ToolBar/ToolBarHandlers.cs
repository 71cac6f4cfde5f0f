// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.ToolBar.ToolBarHandler, ToolItemHandler,
// SeparatorToolItemHandler): Eto tool bars on a WPF ToolBar.
using System;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms.ToolBar
{
	public class ToolBarHandler : WidgetHandler<swc.ToolBar, Eto.Forms.ToolBar>, Eto.Forms.ToolBar.IHandler
	{
		ToolBarTextAlign textAlign;

		public ToolBarHandler()
		{
			Control = new swc.ToolBar();
		}

		public virtual void AddButton(ToolItem button, int index) => Control.Items.Insert(index, button.ControlObject);

		public virtual void RemoveButton(ToolItem button, int index) => Control.Items.Remove(button.ControlObject);

		public virtual void Clear() => Control.Items.Clear();

		public virtual ToolBarTextAlign TextAlign
		{
			get => textAlign;
			// The alignment is only stored in this stub, while the library also applies it to how
			// each tool item places its text and image.
			set => textAlign = value;
		}

		public virtual ToolBarDock Dock { get; set; }
	}

	public abstract class ToolItemHandler<TControl, TWidget> : WidgetHandler<TControl, TWidget>, ToolItem.IHandler
		where TControl : sw.UIElement
		where TWidget : ToolItem
	{
		public abstract string Text { get; set; }

		public abstract string ToolTip { get; set; }

		public abstract Image Image { get; set; }

		public abstract bool Enabled { get; set; }

		public virtual bool Visible
		{
			get => Control.Visibility == sw.Visibility.Visible;
			set => Control.Visibility = value ? sw.Visibility.Visible : sw.Visibility.Collapsed;
		}

		public virtual void CreateFromCommand(Command command)
		{
		}

		public virtual void OnLoad(EventArgs e)
		{
		}

		public virtual void OnPreLoad(EventArgs e)
		{
		}

		public virtual void OnUnLoad(EventArgs e)
		{
		}
	}

	public class SeparatorToolItemHandler : ToolItemHandler<swc.ContentControl, SeparatorToolItem>, SeparatorToolItem.IHandler
	{
		SeparatorToolItemType type;

		public SeparatorToolItemHandler()
		{
			Control = new swc.ContentControl { Content = new swc.Separator(), Focusable = false };
		}

		public virtual SeparatorToolItemType Type
		{
			get => type;
			set
			{
				type = value;
				Control.Content = value == SeparatorToolItemType.Divider ? new swc.Separator() : null;
			}
		}

		public override string Text { get; set; }

		public override string ToolTip
		{
			get => Control.ToolTip as string;
			set => Control.ToolTip = value;
		}

		public override Image Image { get; set; }

		public override bool Enabled
		{
			get => Control.IsEnabled;
			set => Control.IsEnabled = value;
		}
	}
}
