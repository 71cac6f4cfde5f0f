// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Controls.TabPageHandler, TabControlHandler): Eto
// tabs on a WPF TabControl whose items carry a header of an image and a text.
using System;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms.Controls
{
	public class TabPageHandler : WpfPanel<swc.TabItem, TabPage, TabPage.ICallback>, TabPage.IHandler
	{
		Image image;
		readonly swc.Image headerImage = new swc.Image();
		readonly swc.TextBlock headerText = new swc.TextBlock();

		public TabPageHandler()
		{
			var header = new swc.StackPanel { Orientation = swc.Orientation.Horizontal };
			header.Children.Add(headerImage);
			header.Children.Add(headerText);
			Control = new swc.TabItem { Header = header };
		}

		public override void SetContainerContent(sw.FrameworkElement content) => Control.Content = content;

		public virtual string Text
		{
			get => headerText.Text;
			set => headerText.Text = value;
		}

		public virtual Image Image
		{
			get => image;
			set
			{
				image = value;
				headerImage.Source = value.ToWpf();
			}
		}
	}

	public class TabControlHandler : WpfContainer<swc.TabControl, TabControl, TabControl.ICallback>, TabControl.IHandler
	{
		DockPosition tabPosition = DockPosition.Top;

		public TabControlHandler()
		{
			Control = new swc.TabControl();
			Control.SelectionChanged += (sender, e) =>
			{
				if (e.Source == Control)
					Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty);
			};
		}

		public virtual int SelectedIndex
		{
			get => Control.SelectedIndex;
			set => Control.SelectedIndex = value;
		}

		public virtual DockPosition TabPosition
		{
			get => tabPosition;
			set
			{
				tabPosition = value;
				Control.TabStripPlacement = value == DockPosition.Bottom ? swc.Dock.Bottom : value == DockPosition.Left ? swc.Dock.Left : value == DockPosition.Right ? swc.Dock.Right : swc.Dock.Top;
			}
		}

		public virtual void InsertTab(int index, TabPage page) => Control.Items.Insert(index, page.ToNative(true));

		public virtual void ClearTabs() => Control.Items.Clear();

		public virtual void RemoveTab(int index, TabPage page) => Control.Items.Remove(page.ToNative());
	}
}
