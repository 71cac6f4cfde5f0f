using Eto.Forms;
using System;

namespace RenlaVio.v2.IStyle {
	/// <summary>
	/// Each extension forwards to the picker's Handler only when that handler implements
	/// IDatetimePickerStyle; on any other handler the call does nothing.
	/// </summary>
	public static class DatetimePickerStyleExtenstions {
		public static void Style2(this DateTimePicker picker) {
			(picker.Handler as IDatetimePickerStyle)?.Style2();
		}

		/// <summary>
		/// Shows the date in the picker without committing it as the value.
		/// </summary>
		public static void SetTempDate(this DateTimePicker picker, DateTime date) {
			(picker.Handler as IDatetimePickerStyle)?.SetTempDate(date);
		}

		/// <summary>
		/// Puts text into the picker's text field; append adds it to the text already there.
		/// </summary>
		public static void SetText(this DateTimePicker picker, string text, bool append) {
			(picker.Handler as IDatetimePickerStyle)?.SetText(text, append);
		}
	}
}
