/*
 * Hosts a web view that shows a section's page from the configured server instead of a native
 * panel. The constructor picks the route from the section, navigates at once and makes the view
 * the panel's content. TabIconPath and Title read the same section field, so a tab can label the
 * page. The view is created lazily and disposed together with the panel.
 */
using System.Globalization;
using System.Threading.Tasks;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class SectionWeb : Panel
    {
        private SimpleWebView _simpleWebView;
        public MenuManager.Section section;
        public string TabIconPath
        {
            get
            {
                // Sections without a case, such as Customer, get an empty path.
                switch (section)
                {
                    case MenuManager.Section.Announcements: return "RenlaVio.Resources.fa_black.small.bullhorn.png";
                    case MenuManager.Section.Noticeboard: return "RenlaVio.Resources.fa_black.small.paper-plane.png";
                    case MenuManager.Section.MsgProccesing: return "RenlaVio.Resources.fa_black.small.envelope.png";
                    case MenuManager.Section.Request: return "RenlaVio.Resources.fa_black.small.check-circle-o.png";
                    case MenuManager.Section.Task: return "RenlaVio.Resources.fa_black.small.tasks.png";
                    case MenuManager.Section.WorkOrder: return "RenlaVio.Resources.fa_black.small.superpowers.png";
                    case MenuManager.Section.Calendar: return "RenlaVio.Resources.fa_black.small.calendar.png";
                    default: return "";
                }
            }
        }
        /// <summary>
        /// Only Request, Task and WorkOrder use this value for Title. It is null until a caller
        /// sets it.
        /// </summary>
        public string title { get; set; }

        public string Title
        {
            get
            {
                switch (section)
                {
                    case MenuManager.Section.Announcements: return Language.Translate("prilatix_section_announcements");
                    case MenuManager.Section.Noticeboard: return Language.Translate("prilatix_section_noticeboard");
                    case MenuManager.Section.MsgProccesing: return Language.Translate("prilatix_section_msg_processing");
                    case MenuManager.Section.Request: return title;
                    case MenuManager.Section.Task: return title;
                    case MenuManager.Section.WorkOrder: return title;
                    case MenuManager.Section.Calendar: return Language.Translate("req_calendar_section");
                    default: return "";
                }
            }
        }

        private SimpleWebView SimpleWebView
        {
            get
            {
                // Creates the view on first read while the panel is not disposed; after disposal a
                // missing view stays null instead of being recreated.
                if (_simpleWebView == null && !IsDisposed)
                {
                    _simpleWebView = new SimpleWebView();
                }
                return _simpleWebView;
            }
        }
        /// <summary>
        /// extra defaults to empty, so without it the Request, Task and WorkOrder routes end at
        /// their trailing slash.
        /// </summary>
        public SectionWeb(MenuManager.Section section, string extra = "")
        {
            this.section = section;
            BackgroundColor = ColorHelper.White;

            // Each URL is the server base from Connection.GetServerProtocol, then the env_hsm=1
            // query, then a client route after "#!". Only Request, Task and WorkOrder append
            // extra: with extra "15" the Request route ends in "/prilatix/request/15".
            switch (section)
            {
                case MenuManager.Section.Announcements:
                    SimpleWebView.NavigateTo($"{Connection.GetServerProtocol(PrilatixApp.Config.Server)}?env_hsm=1/#!/prilatix/announcement");
                    break;

                case MenuManager.Section.Noticeboard:
                    SimpleWebView.NavigateTo($"{Connection.GetServerProtocol(PrilatixApp.Config.Server)}?env_hsm=1/#!/prilatix/wall/");
                    break;

                case MenuManager.Section.MsgProccesing:
                    SimpleWebView.NavigateTo($"{Connection.GetServerProtocol(PrilatixApp.Config.Server)}?env_hsm=1/#!/prilatix/msgprocessing/");
                    break;

                case MenuManager.Section.Request:
                    SimpleWebView.NavigateTo($"{Connection.GetServerProtocol(PrilatixApp.Config.Server)}?env_hsm=1/#!/prilatix/request/" + extra);
                    break;

                case MenuManager.Section.Task:
                    SimpleWebView.NavigateTo($"{Connection.GetServerProtocol(PrilatixApp.Config.Server)}?env_hsm=1/#!/prilatix/task/" + extra);
                    break;

                case MenuManager.Section.WorkOrder:
                    SimpleWebView.NavigateTo($"{Connection.GetServerProtocol(PrilatixApp.Config.Server)}?env_hsm=1/#!/prilatix/workorder/" + extra);
                    break;

                case MenuManager.Section.Calendar:
                    SimpleWebView.NavigateTo($"{Connection.GetServerProtocol(PrilatixApp.Config.Server)}?env_hsm=1/#!/prilatix/calendar2");
                    break;

                // Any other section navigates nowhere but still gets the blank web view as
                // content.
                default:
                    break;
            }
            // Content and the earlier navigation use the same lazily created view, so there is one
            // instance per panel.
            Content = SimpleWebView;
        }



        protected override void Dispose(bool disposing)
        {
            // The web view is disposed before the base panel tears down.
            _simpleWebView.Dispose();
            base.Dispose(disposing);
        }
    }

}
