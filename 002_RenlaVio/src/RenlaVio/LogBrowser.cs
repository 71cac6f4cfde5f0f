/*
 * A window that hosts a LogListPanel, building and starting it when constructed and again on each
 * Recreate call, which first detaches and disposes the old panel. Closing the window disposes the
 * panel and clears the static tray reference to it.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio
{
    public class LogBrowser : Form
    {
        private PrilatixTray prilatixTray = null;

        private LogListPanel panel;

        public LogBrowser(PrilatixTray prilatixTray)
        {
            this.prilatixTray = prilatixTray;
            this.MinimumSize = new Size(430, 768);
            this.Size = new Size(430, 768);
            panel = new LogListPanel();
            panel.InitAsync();
            this.Content = panel;
            this.Icon = new Icon(100, Bitmap.FromResource("RenlaVio.Resources.Icon-76.png"));
            this.Title = "";
            this.Style = "unified";
        }

        public void Recreate()
        {
            FormHelper.DetachAndDispose(this.panel, false);
            this.panel = new LogListPanel();
            this.panel.InitAsync();
            this.Content = this.panel;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            FormHelper.DetachAndDispose(this.panel, false);
            // Clearing the static reference drops the tray's hold on this closed form, so the
            // GC.Collect call below can reclaim it.
            PrilatixTray.Static.LogBrowser = null;
            GC.Collect();
        }
    }
}
