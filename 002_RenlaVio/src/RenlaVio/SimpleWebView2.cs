/*
 * A custom Eto web-view control like SimpleWebView, with script execution added and print and PDF
 * export left out. It works without a handler: the Handler getter returns null when the cast
 * fails, and each call is then skipped. The constructor calls Login at once.
 */
using Eto;
using Eto.Forms;
using Newtonsoft.Json;
using System;

namespace RenlaVio {
    [Handler(typeof(ISimpleWebViewHandler2))]
    public class SimpleWebView2:Control {

        public EventHandler OnClick;

        public EventHandler<string> OnNotify;


        /// <summary>
        /// Any failure while casting the base handler is caught and turns into null.
        /// </summary>
        public new ISimpleWebViewHandler2 Handler {
            get {
                try{
                    return (ISimpleWebViewHandler2)base.Handler;
                } catch {
                    return null;
                }
            }
        }

        public SimpleWebView2() {
            Login();
        }

        public void ExecuteScript(string s, params object[] args) {
            Handler?.ExecuteScript(s, args);
        }

        public void InitScripting() { }

        public void LoadHtml(string html) {
            Handler?.LoadHtml(html);
        }

        /// <summary>
        /// Returns true once the control is disposed, false when there is no handler, and otherwise
        /// the handler's result.
        /// </summary>
        public bool Login() {
            if(IsDisposed) {
                return true;
            }

            return Handler != null && Handler.Login();
        }

        public void NavigateTo(string address) {
            Handler?.NavigateTo(address);
        }


        public interface ISimpleWebViewHandler2 : Control.IHandler, Widget.IHandler {
            void ExecuteScript(string s, params object[] args);

            void LoadHtml(string html);

            bool Login();

            void NavigateTo(string address);

        }
    }
}
