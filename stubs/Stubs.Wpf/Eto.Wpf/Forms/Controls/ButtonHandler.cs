// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Controls.ButtonHandler, ToggleButtonHandler): an
// Eto button on a WPF Button whose content is a Grid holding an image and a label.
using System;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;
using swcp = System.Windows.Controls.Primitives;

namespace Eto.Wpf.Forms.Controls
{
	public abstract class ButtonHandler<TControl, TWidget, TCallback> : WpfControl<TControl, TWidget, TCallback>, Button.IHandler
		where TControl : swcp.ButtonBase
		where TWidget : Button
		where TCallback : Button.ICallback
	{
		Image image;
		ButtonImagePosition imagePosition;
		Size minimumSize = new Size(80, 23);
		readonly swc.Grid grid = new swc.Grid();
		readonly swc.Image swcImage = new swc.Image { Stretch = System.Windows.Media.Stretch.None };
		readonly swc.AccessText label = new swc.AccessText { VerticalAlignment = sw.VerticalAlignment.Center };

		protected abstract TControl CreateButton();

		protected ButtonHandler()
		{
			Control = CreateButton();
			// Image and label share one grid cell, so only their alignment keeps them apart,
			// whereas Eto's handler gives them separate cells.
			grid.Children.Add(swcImage);
			grid.Children.Add(label);
			Control.Content = grid;
			Control.Click += (sender, e) => Callback.OnClick(Widget, EventArgs.Empty);
		}

		public virtual string Text
		{
			get => label.Text;
			// Text goes through unconverted, so an & mnemonic shows literally, while Eto's handler
			// turns & into WPF's underscore access key.
			set => label.Text = value;
		}

		public virtual Image Image
		{
			get => image;
			set
			{
				image = value;
				swcImage.Source = value.ToWpf();
			}
		}

		public virtual ButtonImagePosition ImagePosition
		{
			get => imagePosition;
			set
			{
				imagePosition = value;
				swcImage.HorizontalAlignment = value == ButtonImagePosition.Left ? sw.HorizontalAlignment.Left : value == ButtonImagePosition.Right ? sw.HorizontalAlignment.Right : sw.HorizontalAlignment.Center;
				swcImage.VerticalAlignment = value == ButtonImagePosition.Above ? sw.VerticalAlignment.Top : value == ButtonImagePosition.Below ? sw.VerticalAlignment.Bottom : sw.VerticalAlignment.Center;
			}
		}

		public virtual bool ImageNextToText { get; set; }

		public virtual Size MinimumSize
		{
			get => minimumSize;
			set
			{
				minimumSize = value;
				Control.MinWidth = Math.Max(0, value.Width);
				Control.MinHeight = Math.Max(0, value.Height);
			}
		}

		public virtual bool UseMnemonic { get; set; }

		public virtual bool AlwaysShowMnemonic { get; set; }
	}

	public class ButtonHandler : ButtonHandler<swc.Button, Button, Button.ICallback>
	{
		protected override swc.Button CreateButton() => new swc.Button();
	}

	public class ToggleButtonHandler : ButtonHandler<swcp.ToggleButton, ToggleButton, ToggleButton.ICallback>, ToggleButton.IHandler
	{
		protected override swcp.ToggleButton CreateButton()
		{
			var button = new swcp.ToggleButton();
			button.Checked += (sender, e) => Callback.OnCheckedChanged(Widget, EventArgs.Empty);
			button.Unchecked += (sender, e) => Callback.OnCheckedChanged(Widget, EventArgs.Empty);
			return button;
		}

		public virtual bool Checked
		{
			get => Control.IsChecked == true;
			set => Control.IsChecked = value;
		}
	}
}
