// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.WpfControl): handlers whose native object is a
// WPF Control, with background, text colour and font mapped onto it.
using Eto.Drawing;
using Eto.Forms;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms
{
	public abstract class WpfControl<TControl, TWidget, TCallback> : WpfFrameworkElement<TControl, TWidget, TCallback>
		where TControl : swc.Control
		where TWidget : Control
		where TCallback : Control.ICallback
	{
		Font font;

		public override Color BackgroundColor
		{
			get => Control.Background.ToEtoColor();
			set => Control.Background = value.ToWpfBrush(Control.Background);
		}

		public virtual Color TextColor
		{
			get => Control.Foreground.ToEtoColor();
			set => Control.Foreground = value.ToWpfBrush(Control.Foreground);
		}

		public virtual Font Font
		{
			get => font;
			set
			{
				font = value;
				Control.SetEtoFont(value, SetDecorations);
			}
		}

		/// <summary>
		/// Receives the underline and strike-through of the font; controls that draw text through
		/// a text element apply them there.
		/// </summary>
		protected virtual void SetDecorations(System.Windows.TextDecorationCollection decorations)
		{
		}
	}
}
