/*
 * Hosts a PortalBrowser for a menu section on the default background, hiding it when the main
 * window raises HideWebViews with true and showing it again on false. The subscription lasts from
 * load to unload and is skipped when no main window exists.
 */
using RenlaVio.v2.Controls;
using Eto.Forms;
using System;
using static Prilatix.MenuManager;

namespace RenlaVio.v2.Views.Listing
{
    public class ListingPortalView : Panel
    {
        public ListingPortalView(Section section)
        {
            InitLayout(section);
        }

        private void InitLayout(Section section)
        {
            BackgroundColor = PrilatixColors.DefaultBackground;
            Content = new PortalBrowser(section);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if(PrilatixApplication.PrilatixInstance.Main != null)
                PrilatixApplication.PrilatixInstance.Main.HideWebViews += HideWebView;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            if (PrilatixApplication.PrilatixInstance.Main != null)
                PrilatixApplication.PrilatixInstance.Main.HideWebViews -= HideWebView;
            base.OnUnLoad(e);
        }

        private void HideWebView(object sender, bool e)
        {
            // The event's flag means hide, so visibility is set to its inverse.
            Content.Visible = !e;
        }
    }
}
