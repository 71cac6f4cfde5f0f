// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Controls.RichTextAreaHandler, EtoRichTextBox): an
// Eto rich text area on a WPF RichTextBox.
using System;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;
using swd = System.Windows.Documents;

namespace Eto.Wpf.Forms.Controls
{
	public class EtoRichTextBox : swc.RichTextBox, IEtoWpfControl
	{
		public IWpfFrameworkElement Handler { get; set; }

		protected override sw.Size MeasureOverride(sw.Size constraint) =>
			Handler?.MeasureOverride(constraint, base.MeasureOverride) ?? base.MeasureOverride(constraint);
	}

	public class RichTextAreaHandler : TextAreaHandler<EtoRichTextBox, RichTextArea, RichTextArea.ICallback>, RichTextArea.IHandler
	{
		protected override EtoRichTextBox CreateControl() => new EtoRichTextBox { Handler = this, AcceptsReturn = true, AcceptsTab = true };

		protected override void Initialize()
		{
			base.Initialize();
			Control.TextChanged += (sender, e) => Callback.OnTextChanged(Widget, EventArgs.Empty);
			Control.SelectionChanged += (sender, e) => Callback.OnSelectionChanged(Widget, EventArgs.Empty);
		}

		swd.TextRange ContentRange => new swd.TextRange(Control.Document.ContentStart, Control.Document.ContentEnd);

		public override string Text
		{
			get => ContentRange.Text;
			set => ContentRange.Text = value ?? string.Empty;
		}

		public override bool Wrap
		{
			get => double.IsNaN(Control.Document.PageWidth);
			set => Control.Document.PageWidth = value ? double.NaN : 10000;
		}

		public override string SelectedText
		{
			get => Control.Selection.Text;
			set => Control.Selection.Text = value ?? string.Empty;
		}

		public override Range<int> Selection
		{
			get
			{
				// These are WPF symbol offsets from ContentStart, which also count the start and
				// end of each paragraph and run, so they differ from character indices, while Eto
				// maps positions by characters; the same holds for CaretIndex below.
				var start = Control.Document.ContentStart.GetOffsetToPosition(Control.Selection.Start);
				var end = Control.Document.ContentStart.GetOffsetToPosition(Control.Selection.End);
				return new Range<int>(start, end - 1);
			}
			set
			{
				var start = Control.Document.ContentStart.GetPositionAtOffset(value.Start);
				var end = Control.Document.ContentStart.GetPositionAtOffset(value.End + 1);
				if (start != null && end != null)
					Control.Selection.Select(start, end);
			}
		}

		public override int CaretIndex
		{
			get => Control.Document.ContentStart.GetOffsetToPosition(Control.CaretPosition);
			set
			{
				var position = Control.Document.ContentStart.GetPositionAtOffset(value);
				if (position != null)
					Control.CaretPosition = position;
			}
		}

		public override int TextLength => Text.Length;

		public override TextAlignment TextAlignment
		{
			get => Control.Document.TextAlignment == sw.TextAlignment.Center ? TextAlignment.Center : Control.Document.TextAlignment == sw.TextAlignment.Right ? TextAlignment.Right : TextAlignment.Left;
			set => Control.Document.TextAlignment = value == TextAlignment.Center ? sw.TextAlignment.Center : value == TextAlignment.Right ? sw.TextAlignment.Right : sw.TextAlignment.Left;
		}

		public override void ScrollTo(Range<int> range)
		{
			var position = Control.Document.ContentStart.GetPositionAtOffset(range.Start);
			var rect = position?.GetCharacterRect(swd.LogicalDirection.Forward);
			if (rect != null)
				Control.ScrollToVerticalOffset(rect.Value.Top);
		}

		object SelectionValue(sw.DependencyProperty property) => Control.Selection.GetPropertyValue(property);

		public virtual bool SelectionBold
		{
			get => SelectionValue(swd.TextElement.FontWeightProperty) is sw.FontWeight weight && weight == sw.FontWeights.Bold;
			set => Control.Selection.ApplyPropertyValue(swd.TextElement.FontWeightProperty, value ? sw.FontWeights.Bold : sw.FontWeights.Normal);
		}

		public virtual bool SelectionItalic
		{
			get => SelectionValue(swd.TextElement.FontStyleProperty) is sw.FontStyle style && style == sw.FontStyles.Italic;
			set => Control.Selection.ApplyPropertyValue(swd.TextElement.FontStyleProperty, value ? sw.FontStyles.Italic : sw.FontStyles.Normal);
		}

		public virtual bool SelectionUnderline
		{
			get => SelectionValue(swd.Inline.TextDecorationsProperty) is sw.TextDecorationCollection d && d.Count > 0 && d[0].Location == sw.TextDecorationLocation.Underline;
			set => Control.Selection.ApplyPropertyValue(swd.Inline.TextDecorationsProperty, value ? sw.TextDecorations.Underline : null);
		}

		public virtual bool SelectionStrikethrough
		{
			get => SelectionValue(swd.Inline.TextDecorationsProperty) is sw.TextDecorationCollection d && d.Count > 0 && d[0].Location == sw.TextDecorationLocation.Strikethrough;
			set => Control.Selection.ApplyPropertyValue(swd.Inline.TextDecorationsProperty, value ? sw.TextDecorations.Strikethrough : null);
		}

		public virtual Color SelectionForeground
		{
			get => SelectionValue(swd.TextElement.ForegroundProperty) is System.Windows.Media.Brush b ? b.ToEtoColor() : Colors.Black;
			set => Control.Selection.ApplyPropertyValue(swd.TextElement.ForegroundProperty, value.ToWpfBrush());
		}

		public virtual Color SelectionBackground
		{
			get => SelectionValue(swd.TextElement.BackgroundProperty) is System.Windows.Media.Brush b ? b.ToEtoColor() : Colors.Transparent;
			set => Control.Selection.ApplyPropertyValue(swd.TextElement.BackgroundProperty, value.ToWpfBrush());
		}

		public virtual Font SelectionFont
		{
			// Reading throws in this stub, while Eto builds a font from the family, size, weight
			// and style of the selection.
			get => throw new NotSupportedException("Reading the selection font is not supported by this handler.");
			set
			{
				Control.Selection.ApplyPropertyValue(swd.TextElement.FontFamilyProperty, new System.Windows.Media.FontFamily(value.FamilyName));
				Control.Selection.ApplyPropertyValue(swd.TextElement.FontSizeProperty, value.Size * 96.0 / 72.0);
			}
		}

		public virtual FontFamily SelectionFamily
		{
			// Reading throws in this stub, while Eto returns the font family of the selection.
			get => throw new NotSupportedException("Reading the selection font family is not supported by this handler.");
			set => Control.Selection.ApplyPropertyValue(swd.TextElement.FontFamilyProperty, new System.Windows.Media.FontFamily(value.Name));
		}

		public virtual FontTypeface SelectionTypeface
		{
			get => throw new NotSupportedException("Typefaces are not supported by this handler.");
			set => throw new NotSupportedException("Typefaces are not supported by this handler.");
		}

		/// <summary>
		/// Throws in this stub, while the Eto rich text area gives a buffer for formatting ranges
		/// of its text.
		/// </summary>
		public virtual ITextBuffer Buffer => throw new NotSupportedException("The text buffer is not supported by this handler.");
	}
}
