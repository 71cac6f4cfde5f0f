// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Controls.PanelHandler, GroupBoxHandler,
// ScrollableHandler): Eto panels on a WPF Border, GroupBox and ScrollViewer.
using System;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms.Controls
{
	public class PanelHandler : WpfPanel<swc.Border, Panel, Panel.ICallback>
	{
		protected override swc.Border CreateControl() => new EtoBorder { Handler = this };

		public override void SetContainerContent(sw.FrameworkElement content) => Control.Child = content;

		public override Color BackgroundColor
		{
			get => Control.Background.ToEtoColor();
			set => Control.Background = value.ToWpfBrush(Control.Background);
		}
	}

	public class GroupBoxHandler : WpfPanel<swc.GroupBox, GroupBox, GroupBox.ICallback>, GroupBox.IHandler
	{
		readonly swc.AccessText text = new swc.AccessText();
		readonly swc.Label header = new swc.Label();
		Font font;

		public GroupBoxHandler()
		{
			header.Content = text;
			Control = new swc.GroupBox { Header = header };
		}

		public override void SetContainerContent(sw.FrameworkElement content) => Control.Content = content;

		public override Color BackgroundColor
		{
			get => Control.Background.ToEtoColor();
			set => Control.Background = value.ToWpfBrush(Control.Background);
		}

		public virtual string Text
		{
			get => text.Text;
			// The text goes to the AccessText as given, so an ampersand shows as itself and only
			// an underscore marks an access key, while Eto turns its ampersand mnemonic into the
			// WPF form first.
			set => text.Text = value;
		}

		public virtual Color TextColor
		{
			get => header.Foreground.ToEtoColor();
			set => header.Foreground = value.ToWpfBrush(header.Foreground);
		}

		public virtual Font Font
		{
			get => font;
			set
			{
				font = value;
				header.SetEtoFont(value);
			}
		}
	}

	public class ScrollableHandler : WpfPanel<swc.Border, Scrollable, Scrollable.ICallback>, Scrollable.IHandler
	{
		readonly EtoScrollViewer scroller;
		BorderType border = BorderType.Bezel;
		bool expandContentWidth = true;
		bool expandContentHeight = true;

		public class EtoScrollViewer : swc.ScrollViewer
		{
		}

		public ScrollableHandler()
		{
			scroller = new EtoScrollViewer
			{
				VerticalScrollBarVisibility = swc.ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = swc.ScrollBarVisibility.Auto,
				CanContentScroll = true
			};
			scroller.ScrollChanged += (sender, e) => Callback.OnScroll(Widget, new ScrollEventArgs(ScrollPosition));
			Control = new swc.Border { Child = scroller };
		}

		/// <summary>
		/// The scroll viewer inside the border.
		/// </summary>
		public sw.FrameworkElement ContentControl => scroller;

		public override void SetContainerContent(sw.FrameworkElement content) => scroller.Content = content;

		public override Color BackgroundColor
		{
			get => Control.Background.ToEtoColor();
			set => Control.Background = value.ToWpfBrush(Control.Background);
		}

		public virtual void UpdateScrollSizes() => scroller.InvalidateScrollInfo();

		public virtual Point ScrollPosition
		{
			get => new Point((int)scroller.HorizontalOffset, (int)scroller.VerticalOffset);
			set
			{
				scroller.ScrollToHorizontalOffset(value.X);
				scroller.ScrollToVerticalOffset(value.Y);
			}
		}

		public virtual Size ScrollSize
		{
			get => new Size((int)scroller.ExtentWidth, (int)scroller.ExtentHeight);
			set
			{
				ContentBorder.MinWidth = value.Width;
				ContentBorder.MinHeight = value.Height;
			}
		}

		public virtual BorderType Border
		{
			get => border;
			set
			{
				border = value;
				Control.BorderThickness = new sw.Thickness(value == BorderType.None ? 0 : 1);
			}
		}

		public virtual Rectangle VisibleRect => new Rectangle(ScrollPosition, new Size((int)scroller.ViewportWidth, (int)scroller.ViewportHeight));

		public virtual bool ExpandContentWidth
		{
			get => expandContentWidth;
			set
			{
				expandContentWidth = value;
				ContentBorder.HorizontalAlignment = value ? sw.HorizontalAlignment.Stretch : sw.HorizontalAlignment.Left;
			}
		}

		public virtual bool ExpandContentHeight
		{
			get => expandContentHeight;
			set
			{
				expandContentHeight = value;
				ContentBorder.VerticalAlignment = value ? sw.VerticalAlignment.Stretch : sw.VerticalAlignment.Top;
			}
		}

		public virtual float MinimumZoom
		{
			get => 1f;
			set => throw new NotSupportedException("Zooming is not supported by this handler.");
		}

		public virtual float MaximumZoom
		{
			get => 1f;
			set => throw new NotSupportedException("Zooming is not supported by this handler.");
		}

		public virtual float Zoom
		{
			get => 1f;
			set => throw new NotSupportedException("Zooming is not supported by this handler.");
		}
	}
}
