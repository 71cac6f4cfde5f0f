/*
 * A panel that hosts the warehouse view on the default background and hides it while the main
 * window signals that web views should be hidden. It subscribes to that signal on load and
 * unsubscribes on unload, in both cases only when a main window exists.
 */
using RenlaVio.v2.Controls;
using Eto.Forms;
using SixLabors.ImageSharp.Drawing.Processing;
using System;

namespace RenlaVio.v2.Views.Listing
{
    /// <summary>
    /// Veltanor Warehouse Main View
    /// </summary>
    public class VeltanorWarehouseMainView : Panel
    {
        public VeltanorWarehouseMainView()
        {
            InitLayout();
        }

        private void InitLayout()
        {
            BackgroundColor = PrilatixColors.DefaultBackground;
            Content = new VeltanorWarehouse();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (PrilatixApplication.PrilatixInstance.Main != null)
            {
                PrilatixApplication.PrilatixInstance.Main.HideWebViews += this.HideWebView;
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            if (PrilatixApplication.PrilatixInstance.Main != null)
            {
                PrilatixApplication.PrilatixInstance.Main.HideWebViews -= this.HideWebView;
            }
            base.OnUnLoad(e);
        }

        /// <summary>
        /// A value of true hides the content and false shows it again.
        /// </summary>
        private void HideWebView(object sender, bool e)
        {
            Content.Visible = !e;
        }
    }
}
