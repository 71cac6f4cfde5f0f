/*
 * Abstract base for warehouse windows that act on a list of CIs; subclasses supply their content
 * through CreateContent. The constructor sizes the window and places it relative to the main
 * window. On Windows, OnLoad keeps the window on top while an opening animation runs, then builds
 * the content if none is set yet. On other platforms OnLoad does nothing beyond the base call.
 */
using Prilatix;
using RenlaVio.v2.Controls;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2
{
    public abstract class VeltanorWarehouseForm : Form
    {
        protected List<CmdbCi> cis;
        private const int Delay = 100;

        public VeltanorWarehouseForm(List<CmdbCi> cis)
        {
            this.cis = cis;
            Style = "prilatix";
            ClientSize = new Size(1024, 768);
            SetLocation();
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Windows)
            {
                Topmost = true;
                Style = "animateDialogOpenFromRight";
                // Topmost holds for 550 ms while the opening style animates, then it is cleared
                // and the window is brought forward.
                await Task.Delay(550);
                Topmost = false;
                BringToFront();

                if (Content == null)
                {
                    await Task.Delay(Delay);
                    Content = CreateContent();
                }
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ShowActivated = true;
            ShowInTaskbar = true;
        }

        protected abstract Control CreateContent();

        private void SetLocation()
        {
            if (PrilatixApplication.PrilatixInstance.Main != null)
            {
                PointF mainWindowPosition;
                if (PrilatixApplication.PrilatixInstance.Main.LogicalParent == null)
                {
                    mainWindowPosition = PrilatixApplication.PrilatixInstance.Main.Location;
                }
                else
                {
                    mainWindowPosition = PrilatixApplication.PrilatixInstance.Main.LogicalParent.Location;
                }
                

                // Places the window 100 pixels in from the main window's right edge and 100 pixels
                // down from its top, using the logical parent's position when there is one. With
                // the main window at X 200 and width 1600, x is 200 + 1600 - 1024 - 100 = 676.
                var x = mainWindowPosition.X + PrilatixApplication.PrilatixInstance.Main.Width - ClientSize.Width - 100;
                var y = mainWindowPosition.Y + 100;

                Location = new Point((int)x, (int)y);
            }
        }
    }
}
