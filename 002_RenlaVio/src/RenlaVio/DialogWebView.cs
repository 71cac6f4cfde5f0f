/*
 * Shows the given HTML string in a web view inside a fixed 800 by 600 dialog.
 */
using Eto.Forms;
using Eto.Drawing;

namespace RenlaVio
{
	public class DialogWebView : Dialog
	{
		private SimpleWebView2 webView = new SimpleWebView2();

		public DialogWebView(string html)
		{
			ClientSize = new Size(800, 600);
			Content = webView;
			webView.LoadHtml(html);
		}
	}
}
