/*
 * Adds extension methods to Eto TextControl that forward spell-check, text, styling and focus
 * requests to the control's platform handler when that handler implements ITextControlStyle. Each
 * method casts control.Handler with as, so on a platform whose handler lacks the interface every
 * call silently does nothing. The control itself must not be null, because Handler is read without
 * a check.
 */
using Eto.Forms;

using System;

namespace RenlaVio.v2.IStyle {
	public static class TextControlStyleExtenstions {
		/// <summary>
		/// Turns off spell checking
		/// </summary>
		public static void NoSpellCheck(this TextControl control) {
			// The as cast yields null instead of throwing when the handler lacks the interface,
			// and the null check below turns that case into a quiet skip.
			var handler = control.Handler as ITextControlStyle;
			if (handler != null) {
				handler.NoSpellCheck();
			}
		}

		public static void SetText(this TextControl control, string text) {
			var handler = control.Handler as ITextControlStyle;
			if (handler != null) {
				handler.SetText(text);
			}
		}

		public static void FocusHighlightBorder(this TextControl control) {
			var handler = control.Handler as ITextControlStyle;
			if (handler != null) {
				handler.FocusHighlightBorder();
			}
		}

		public static void MaterialDesignFilledTextBox(this TextControl control, String value) {
			var handler = control.Handler as ITextControlStyle;
			if (handler != null) {
				handler.MaterialDesignFilledTextBox(value);
			}
		}


		/// <summary>
		/// The navigation value is passed to the handler unchanged; nothing here checks it.
		/// </summary>
		public static void MoveFocus(this TextControl control, MoveFocus navigation) {
			var handler = control.Handler as ITextControlStyle;
			if (handler != null) {
				handler.MoveFocus(navigation);
			}
		}

		public static void SetFocusable(this TextControl control, bool value) {
			var handler = control.Handler as ITextControlStyle;
			if (handler != null) {
				handler.SetFocusable(value);
			}
		}

		public static void SetPlainEditableStyle(this TextControl control) {
			var handler = control.Handler as ITextControlStyle;
			if (handler != null) {
				handler.SetPlainEditableStyle();
			}
		}

		public static void SetWatermarkStyle(this TextControl control) {
			var handler = control.Handler as ITextControlStyle;
			if (handler != null) {
				handler.SetWatermarkStyle();
			}
		}
	}
}
