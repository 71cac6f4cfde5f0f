// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Controls.LabelHandler): an Eto label on a WPF
// Label whose content is an AccessText.
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms.Controls
{
	public class LabelHandler : WpfControl<LabelHandler.EtoLabel, Label, Label.ICallback>, Label.IHandler
	{
		readonly swc.AccessText text = new swc.AccessText();
		WrapMode wrap = WrapMode.Word;
		VerticalAlignment verticalAlignment = VerticalAlignment.Top;

		public class EtoLabel : swc.Label, IEtoWpfControl
		{
			public IWpfFrameworkElement Handler { get; set; }

			protected override sw.Size MeasureOverride(sw.Size constraint) =>
				Handler?.MeasureOverride(constraint, base.MeasureOverride) ?? base.MeasureOverride(constraint);
		}

		public LabelHandler()
		{
			Control = new EtoLabel { Handler = this, Padding = new sw.Thickness(0), Content = text };
			text.TextWrapping = sw.TextWrapping.Wrap;
		}

		public virtual string Text
		{
			get => text.Text;
			set => text.Text = value;
		}

		public virtual TextAlignment TextAlignment
		{
			get => text.TextAlignment == sw.TextAlignment.Center ? TextAlignment.Center : text.TextAlignment == sw.TextAlignment.Right ? TextAlignment.Right : TextAlignment.Left;
			set
			{
				text.TextAlignment = value == TextAlignment.Center ? sw.TextAlignment.Center : value == TextAlignment.Right ? sw.TextAlignment.Right : sw.TextAlignment.Left;
				Control.HorizontalContentAlignment = value == TextAlignment.Center ? sw.HorizontalAlignment.Center : value == TextAlignment.Right ? sw.HorizontalAlignment.Right : sw.HorizontalAlignment.Left;
			}
		}

		VerticalAlignment Label.IHandler.VerticalAlignment
		{
			get => verticalAlignment;
			set
			{
				verticalAlignment = value;
				Control.VerticalContentAlignment = value == VerticalAlignment.Center ? sw.VerticalAlignment.Center : value == VerticalAlignment.Bottom ? sw.VerticalAlignment.Bottom : value == VerticalAlignment.Stretch ? sw.VerticalAlignment.Stretch : sw.VerticalAlignment.Top;
			}
		}

		public virtual WrapMode Wrap
		{
			get => wrap;
			set
			{
				wrap = value;
				text.TextWrapping = value == WrapMode.None ? sw.TextWrapping.NoWrap : sw.TextWrapping.Wrap;
			}
		}

		public virtual TextTrimming Trimming
		{
			get => text.TextTrimming == sw.TextTrimming.CharacterEllipsis ? TextTrimming.CharacterEllipsis : text.TextTrimming == sw.TextTrimming.WordEllipsis ? TextTrimming.WordEllipsis : TextTrimming.None;
			set => text.TextTrimming = value == TextTrimming.CharacterEllipsis ? sw.TextTrimming.CharacterEllipsis : value == TextTrimming.WordEllipsis ? sw.TextTrimming.WordEllipsis : sw.TextTrimming.None;
		}

		/// <summary>
		/// These two are only stored. The AccessText always treats an underscore as an access key,
		/// while Eto applies these settings.
		/// </summary>
		public virtual bool UseMnemonic { get; set; }

		public virtual bool AlwaysShowMnemonic { get; set; }
	}
}
