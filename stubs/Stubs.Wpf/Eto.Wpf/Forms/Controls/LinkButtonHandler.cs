// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Controls.LinkButtonHandler): an Eto link button
// on a WPF TextBlock holding a Hyperlink.
using System;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;
using swd = System.Windows.Documents;

namespace Eto.Wpf.Forms.Controls
{
	public class LinkButtonHandler : WpfFrameworkElement<swc.TextBlock, LinkButton, LinkButton.ICallback>, LinkButton.IHandler
	{
		readonly swd.Hyperlink link = new swd.Hyperlink();
		readonly swd.Run run = new swd.Run();
		Font font;
		Color disabledTextColor;

		public LinkButtonHandler()
		{
			link.Inlines.Add(run);
			link.Click += (sender, e) => Callback.OnClick(Widget, EventArgs.Empty);
			Control = new swc.TextBlock();
			Control.Inlines.Add(link);
		}

		public virtual string Text
		{
			get => run.Text;
			set => run.Text = value;
		}

		public virtual Color TextColor
		{
			get => link.Foreground.ToEtoColor();
			set => link.Foreground = value.ToWpfBrush();
		}

		public virtual Color DisabledTextColor
		{
			get => disabledTextColor;
			// Only stored: disabling the control does not switch the link to this colour, as Eto's
			// handler does.
			set => disabledTextColor = value;
		}

		public virtual Font Font
		{
			get => font;
			set
			{
				font = value;
				if (value != null)
				{
					Control.FontFamily = new System.Windows.Media.FontFamily(value.FamilyName);
					Control.FontSize = value.Size * 96.0 / 72.0;
				}
			}
		}

		public virtual WrapMode Wrap
		{
			get => Control.TextWrapping == sw.TextWrapping.NoWrap ? WrapMode.None : WrapMode.Word;
			set => Control.TextWrapping = value == WrapMode.None ? sw.TextWrapping.NoWrap : sw.TextWrapping.Wrap;
		}

		public virtual TextTrimming Trimming
		{
			get => Control.TextTrimming == sw.TextTrimming.CharacterEllipsis ? TextTrimming.CharacterEllipsis : Control.TextTrimming == sw.TextTrimming.WordEllipsis ? TextTrimming.WordEllipsis : TextTrimming.None;
			set => Control.TextTrimming = value == TextTrimming.CharacterEllipsis ? sw.TextTrimming.CharacterEllipsis : value == TextTrimming.WordEllipsis ? sw.TextTrimming.WordEllipsis : sw.TextTrimming.None;
		}
	}
}
