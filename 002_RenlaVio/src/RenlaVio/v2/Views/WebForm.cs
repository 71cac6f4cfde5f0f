/*
 * 1024x768 window that, on Windows, slides in and then hosts a PortalBrowser pointed at the path
 * passed to the constructor. The browser is disposed when the window closes.
 */
using System;
using System.Threading.Tasks;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Views.Detail;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views
{
    public class WebForm : Form
    {
        const int Delay = 100;
        string path;
        public WebForm(string _path)
        {
            this.path = _path;
            Style = "prilatix";
            ClientSize = new Size(1024,768);
            SetLocation();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The IsDisposed check skips a browser that has already been disposed.
            if (this.Content is PortalBrowser portalBrowser && !portalBrowser.IsDisposed)
            {
                portalBrowser.Dispose();
            }
        }
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Windows)
            {
                // The window is held topmost only while the 550 ms opening animation plays, then
                // released and brought to the front.
                this.Topmost = true;
                Style = "animateDialogOpenFromRight";
                await Task.Delay(550);
                this.Topmost = false;
                BringToFront();
                if (Content == null)
                {
                    // A further Delay of 100 ms passes before the browser is created, so the
                    // content appears about 650 ms after load.
                    await Task.Delay(Delay);
                    Content = new PortalBrowser(path);
                }
            }

        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            this.ShowActivated = true;
            // allow focus on taskbar
            this.ShowInTaskbar = true;
        }

        void SetLocation()
        {
            PrilatixForm2.SetModalOnScreen(this);
        }
    }
}
