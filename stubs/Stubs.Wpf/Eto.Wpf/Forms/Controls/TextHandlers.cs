// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Controls.TextBoxHandler, TextAreaHandler,
// PasswordBoxHandler, SearchBoxHandler): Eto text entries on WPF TextBox and PasswordBox.
using System;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms.Controls
{
	public abstract class TextBoxHandler<TControl, TWidget, TCallback> : WpfControl<TControl, TWidget, TCallback>, TextBox.IHandler
		where TControl : swc.TextBox, new()
		where TWidget : TextBox
		where TCallback : TextBox.ICallback
	{
		AutoSelectMode autoSelectMode;

		protected TextBoxHandler()
		{
			Control = new TControl();
			Control.TextChanged += (sender, e) => Callback.OnTextChanged(Widget, EventArgs.Empty);
		}

		public virtual string Text
		{
			get => Control.Text;
			set => Control.Text = value;
		}

		public virtual bool ReadOnly
		{
			get => Control.IsReadOnly;
			set => Control.IsReadOnly = value;
		}

		public virtual int MaxLength
		{
			get => Control.MaxLength;
			set => Control.MaxLength = value;
		}

		/// <summary>
		/// This stub only stores the placeholder and never shows it in the box, while Eto draws it
		/// as a watermark while the box is empty; SearchBoxHandler overrides it with the toolkit's
		/// watermark.
		/// </summary>
		public virtual string PlaceholderText { get; set; }

		public virtual int CaretIndex
		{
			get => Control.CaretIndex;
			set => Control.CaretIndex = value;
		}

		public virtual Range<int> Selection
		{
			get => Eto.Forms.Range.FromLength(Control.SelectionStart, Control.SelectionLength);
			set => Control.Select(value.Start, value.Length());
		}

		public virtual bool ShowBorder
		{
			get => Control.BorderThickness.Left > 0;
			set => Control.BorderThickness = new sw.Thickness(value ? 1 : 0);
		}

		public virtual TextAlignment TextAlignment
		{
			get => Control.TextAlignment == sw.TextAlignment.Center ? TextAlignment.Center : Control.TextAlignment == sw.TextAlignment.Right ? TextAlignment.Right : TextAlignment.Left;
			set => Control.TextAlignment = value == TextAlignment.Center ? sw.TextAlignment.Center : value == TextAlignment.Right ? sw.TextAlignment.Right : sw.TextAlignment.Left;
		}

		public virtual AutoSelectMode AutoSelectMode
		{
			get => autoSelectMode;
			// This stub only stores the mode and never acts on it, while Eto selects the text on
			// focus as the mode says.
			set => autoSelectMode = value;
		}

		public virtual bool AlwaysShowSelection
		{
			get => Control.IsInactiveSelectionHighlightEnabled;
			set => Control.IsInactiveSelectionHighlightEnabled = value;
		}

		public virtual void SelectAll() => Control.SelectAll();

		public virtual int GetCharacterIndex(PointF location) => Control.GetCharacterIndexFromPoint(location.ToWpf(), true);
	}

	public class TextBoxHandler : TextBoxHandler<swc.TextBox, TextBox, TextBox.ICallback>
	{
	}

	public class SearchBoxHandler : TextBoxHandler<Xceed.Wpf.Toolkit.WatermarkTextBox, SearchBox, SearchBox.ICallback>, SearchBox.IHandler
	{
		public override string PlaceholderText
		{
			get => Control.Watermark as string;
			set => Control.Watermark = value;
		}
	}

	public abstract class TextAreaHandler<TControl, TWidget, TCallback> : WpfControl<TControl, TWidget, TCallback>, TextArea.IHandler
		where TControl : swc.Primitives.TextBoxBase
		where TWidget : TextArea
		where TCallback : TextArea.ICallback
	{
		BorderType border = BorderType.Bezel;

		public abstract string Text { get; set; }

		public virtual bool ReadOnly
		{
			get => Control.IsReadOnly;
			set => Control.IsReadOnly = value;
		}

		public abstract bool Wrap { get; set; }

		public abstract string SelectedText { get; set; }

		public abstract Range<int> Selection { get; set; }

		public abstract int CaretIndex { get; set; }

		public abstract int TextLength { get; }

		public abstract TextAlignment TextAlignment { get; set; }

		public virtual bool AcceptsTab
		{
			get => Control.AcceptsTab;
			set => Control.AcceptsTab = value;
		}

		public virtual bool AcceptsReturn
		{
			get => Control.AcceptsReturn;
			set => Control.AcceptsReturn = value;
		}

		public virtual TextReplacements TextReplacements
		{
			get => TextReplacements.None;
			set
			{
			}
		}

		public virtual TextReplacements SupportedTextReplacements => TextReplacements.None;

		public virtual bool SpellCheck
		{
			get => Control.SpellCheck.IsEnabled;
			set => Control.SpellCheck.IsEnabled = value;
		}

		public virtual bool SpellCheckIsSupported => true;

		public virtual BorderType Border
		{
			get => border;
			set
			{
				border = value;
				Control.BorderThickness = new sw.Thickness(value == BorderType.None ? 0 : 1);
			}
		}

		public virtual void Append(string text, bool scrollToCursor)
		{
			Control.AppendText(text);
			if (scrollToCursor)
				Control.ScrollToEnd();
		}

		public virtual void SelectAll() => Control.SelectAll();

		public abstract void ScrollTo(Range<int> range);

		public virtual void ScrollToStart() => Control.ScrollToHome();

		public virtual void ScrollToEnd() => Control.ScrollToEnd();
	}

	public class TextAreaHandler : TextAreaHandler<swc.TextBox, TextArea, TextArea.ICallback>
	{
		public TextAreaHandler()
		{
			Control = new swc.TextBox { AcceptsReturn = true, AcceptsTab = true, TextWrapping = sw.TextWrapping.Wrap, VerticalScrollBarVisibility = swc.ScrollBarVisibility.Auto };
			Control.TextChanged += (sender, e) => Callback.OnTextChanged(Widget, EventArgs.Empty);
			Control.SelectionChanged += (sender, e) => Callback.OnSelectionChanged(Widget, EventArgs.Empty);
		}

		public override string Text
		{
			get => Control.Text;
			set => Control.Text = value;
		}

		public override bool Wrap
		{
			get => Control.TextWrapping != sw.TextWrapping.NoWrap;
			set => Control.TextWrapping = value ? sw.TextWrapping.Wrap : sw.TextWrapping.NoWrap;
		}

		public override string SelectedText
		{
			get => Control.SelectedText;
			set => Control.SelectedText = value;
		}

		public override Range<int> Selection
		{
			get => Eto.Forms.Range.FromLength(Control.SelectionStart, Control.SelectionLength);
			set => Control.Select(value.Start, value.Length());
		}

		public override int CaretIndex
		{
			get => Control.CaretIndex;
			set => Control.CaretIndex = value;
		}

		public override int TextLength => Control.Text.Length;

		public override TextAlignment TextAlignment
		{
			get => Control.TextAlignment == sw.TextAlignment.Center ? TextAlignment.Center : Control.TextAlignment == sw.TextAlignment.Right ? TextAlignment.Right : TextAlignment.Left;
			set => Control.TextAlignment = value == TextAlignment.Center ? sw.TextAlignment.Center : value == TextAlignment.Right ? sw.TextAlignment.Right : sw.TextAlignment.Left;
		}

		public override void ScrollTo(Range<int> range) => Control.ScrollToLine(Control.GetLineIndexFromCharacterIndex(range.Start));
	}

	public class PasswordBoxHandler : WpfControl<swc.PasswordBox, PasswordBox, PasswordBox.ICallback>, PasswordBox.IHandler
	{
		public PasswordBoxHandler()
		{
			Control = new swc.PasswordBox();
			Control.PasswordChanged += (sender, e) => Callback.OnTextChanged(Widget, EventArgs.Empty);
		}

		public virtual string Text
		{
			get => Control.Password;
			set => Control.Password = value;
		}

		public virtual bool ReadOnly
		{
			get => !Control.IsEnabled;
			set => Control.IsEnabled = !value;
		}

		public virtual int MaxLength
		{
			get => Control.MaxLength;
			set => Control.MaxLength = value;
		}

		public virtual char PasswordChar
		{
			get => Control.PasswordChar;
			set => Control.PasswordChar = value;
		}
	}
}
