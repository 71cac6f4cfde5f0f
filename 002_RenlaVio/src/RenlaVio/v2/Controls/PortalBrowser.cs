/*
 * Hosts a platform handler that displays a page from the configured server. Each constructor
 * builds a URL from the string that Prilatix.Connection.GetServerProtocol returns for
 * Prilatix.PrilatixApp.Config.Server, appends a path, and passes the result to the handler's Url.
 */
using System;
using Eto;
using Eto.Forms;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Ties this control to whatever IHandler implementation the running Eto platform registers.
    /// </summary>
    [Handler(typeof(IHandler))]
    public class PortalBrowser : Control
    {
        /// <summary>
        /// Casts the base handler to this control's own IHandler so the Url property can reach it.
        /// </summary>
        public new IHandler Handler => (IHandler)base.Handler;

        private string Url
        {
            get { return Handler.Url; }
            set { Handler.Url = value; }
        }

        public PortalBrowser(Prilatix.MenuManager.Section section)
        {
            string url;

            // Only Calendar and MsgProccesing have a URL. Any other section throws
            // NotSupportedException.
            switch (section)
            {
                case Prilatix.MenuManager.Section.Calendar:
                    url = Prilatix.Connection.GetServerProtocol(Prilatix.PrilatixApp.Config.Server, false) + "?env_hsm=1/#!/prilatix/calendar2";
                    break;
                case Prilatix.MenuManager.Section.MsgProccesing:
                    url = Prilatix.Connection.GetServerProtocol(Prilatix.PrilatixApp.Config.Server, false) + "?env_hsm=1/#!/prilatix/msgprocessing/";
                    break;
                default:
                    throw new NotSupportedException();
            }

            Url = url;
        }

        public PortalBrowser(string path)
        {
            // The path is appended exactly as given. No separator is inserted.
            Url = Prilatix.Connection.GetServerProtocol(Prilatix.PrilatixApp.Config.Server, false) + path;
        }

        /// <summary>
        /// Platform handlers implement this to receive the URL to display.
        /// </summary>
        public new interface IHandler : Control.IHandler
        {
            string Url { get; set; }
        }
    }
}
