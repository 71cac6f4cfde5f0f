/*
 * Rich text area handler that keeps Eto's WPF behavior; CreateControl returns the base control
 * unchanged.
 */
namespace RenlaVio.Win
{
    public class PrilatixRichTextHandler : Eto.Wpf.Forms.Controls.RichTextAreaHandler
	{
		protected override Eto.Wpf.Forms.Controls.EtoRichTextBox CreateControl()
		{
			return base.CreateControl();
		}

		public PrilatixRichTextHandler()
		{
		}
	}
}
