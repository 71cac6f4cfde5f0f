// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Controls.WpfWebViewHandler): an Eto web view on
// the WPF WebBrowser control.
using System;
using System.Threading.Tasks;
using Eto.Forms;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms.Controls
{
	public class WpfWebViewHandler : WpfFrameworkElement<swc.WebBrowser, WebView, WebView.ICallback>, WebView.IHandler
	{
		public WpfWebViewHandler()
		{
			Control = new swc.WebBrowser();
			Control.Navigated += (sender, e) => Callback.OnNavigated(Widget, new WebViewLoadedEventArgs(e.Uri));
			Control.LoadCompleted += (sender, e) => Callback.OnDocumentLoaded(Widget, new WebViewLoadedEventArgs(e.Uri));
		}

		public virtual Uri Url
		{
			get => Control.Source;
			set => Control.Source = value;
		}

		public virtual bool CanGoBack => Control.CanGoBack;

		public virtual bool CanGoForward => Control.CanGoForward;

		public virtual string DocumentTitle => ExecuteScript("return document.title;");

		public virtual bool BrowserContextMenuEnabled { get; set; } = true;

		public virtual void LoadHtml(string html, Uri baseUri) => Control.NavigateToString(html);

		public virtual void GoBack() => Control.GoBack();

		public virtual void GoForward() => Control.GoForward();

		public virtual void Stop() => Control.InvokeScript("eval", "document.execCommand('Stop');");

		public virtual void Reload() => Control.Refresh();

		public virtual string ExecuteScript(string script) =>
			Control.InvokeScript("eval", "(function() { " + script + " })()") as string;

		public virtual Task<string> ExecuteScriptAsync(string script) => Task.FromResult(ExecuteScript(script));

		public virtual void ShowPrintDialog() => Control.InvokeScript("eval", "window.print();");
	}
}
