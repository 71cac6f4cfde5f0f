/*
 * A custom Eto web-view control that passes HTML loading, navigation, printing, PDF export and
 * login to a platform handler registered for ISimpleWebViewHandler. The constructor calls Login at
 * once.
 */
using Eto;
using Eto.Forms;
using Newtonsoft.Json;

namespace RenlaVio {
    [Handler(typeof(ISimpleWebViewHandler))]
    public class SimpleWebView : Control {
        public new ISimpleWebViewHandler Handler {
            get { return (ISimpleWebViewHandler)base.Handler; }
        }

        public SimpleWebView() {
            Login();
        }

        public void Export2PDF() {
            Handler.Export2PDF();
        }

        public void LoadHtml(string html) {
            Handler.LoadHtml(html);
        }

        /// <summary>
        /// Once the control is disposed, it returns true without asking the handler.
        /// </summary>
        public bool Login() {
            if (IsDisposed) {
                return true;
            }

            return Handler.Login();
        }

        public void NavigateTo(string address) {
            Handler.NavigateTo(address);
        }

        public void Print() {
            Handler.Print();
        }

        public interface ISimpleWebViewHandler : Control.IHandler, Widget.IHandler {
            void Export2PDF();

            void LoadHtml(string html);

            bool Login();

            void NavigateTo(string address);

            void Print();
        }
    }
}
