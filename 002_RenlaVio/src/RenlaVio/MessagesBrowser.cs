/*
 * Shows a window that lists push messages and keeps the window's size and position between
 * sessions. At startup it reads a JSON setting (row 20) from PrilatixRepository. If that setting
 * is absent, unreadable or null, the window falls back to 430x768. Every resize writes the current
 * geometry back to the same row. While the form is open it refreshes its PushListPanel on each
 * PushNotification.OnChange. On close it unsubscribes, disposes the panel and clears the tray's
 * static reference to it.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using System;

namespace RenlaVio
{
    public class MessagesBrowser : Form
    {
        /// <summary>
        /// JSON shape of the stored geometry. Saving writes Location and the separate X/Y values,
        /// but restoring reads only Location, SizeW and SizeH.
        /// </summary>
        public class SerializeParams
        {
            public Point Location { get; set; }
            public int LocationX { get; set; }
            public int LocationY { get; set; }
            public int SizeH { get; set; }
            public int SizeW { get; set; }
        }

        private PrilatixTray cdeskTray;
        private SerializeParams param;
        private PushListPanel panel;

        public MessagesBrowser(PrilatixTray cdeskTray)
        {
            this.cdeskTray = cdeskTray;
            // The fallback size used below equals this minimum, so a window with no stored
            // geometry opens at the smallest allowed size.
            MinimumSize = new Size(430, 768);

            // Any exception while loading the setting leaves the window at the default size
            // instead of stopping construction.
            try
            {
                DbSetting set = PrilatixRepository.GetItem<DbSetting>(20);
                param = JsonConvert.DeserializeObject<SerializeParams>(set.value);

                // A setting that deserializes to null also takes the default size.
                if(param != null)
                {
                    this.Size = new Size(param.SizeW, param.SizeH);
                    this.Location = param.Location;
                }
                else
                {
                    this.Size = new Size(430, 768);
                }
            }
            catch
            {
                this.Size = new Size(430, 768);
            }

            panel = new PushListPanel();
            panel.InitAsync();

            // Paired with the unsubscribe in OnClosed, so a closed browser stops receiving refresh
            // calls.
            PushNotification.OnChange += PushNotification_OnChange;

            Content = panel;
            Icon = new Icon(100, Bitmap.FromResource("RenlaVio.Resources.Icon-Small-50.png"));
            Title = "";
            Style = "unified";
            Style = "modal";
        }

        /// <summary>
        /// The new panel is installed as Content before the old one is disposed, so the form never
        /// shows a disposed panel.
        /// </summary>
        public void Recreate()
        {
            PushListPanel oldPanel = panel;
            panel = new PushListPanel();
            panel.InitAsync();
            Content = panel;
            FormHelper.DetachAndDispose(oldPanel);
        }

        /// <summary>
        /// The handler is removed before the panel is disposed, so a late notification cannot
        /// refresh a panel that is being torn down.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            PushNotification.OnChange -= PushNotification_OnChange;
            base.OnClosed(e);

            FormHelper.DetachAndDispose(panel);
            PrilatixTray.Static.MessagesBrowser = null;
            GC.Collect();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Each resize rebuilds param from the live values. For example, a 500x800 window at
            // (10, 20) is saved as SizeW 500, SizeH 800, LocationX 10, LocationY 20 and Location.
            param = new SerializeParams() { SizeW = Size.Width, SizeH = Size.Height, LocationX = Location.X, LocationY = Location.Y, Location = Location };

            // Geometry is written only when neither dimension is -1. It goes to the same setting
            // id that the constructor reads.
            if (param.SizeH != -1 && param.SizeW != -1)
            {
                PrilatixRepository.SaveItem(new DbSetting() { id = 20, value = JsonConvert.SerializeObject(param) });
            }
        }

        /// <summary>
        /// Refresh failures are swallowed, so the notification raiser never sees an exception from
        /// this window.
        /// </summary>
        private void PushNotification_OnChange(object sender, EventArgs e)
        {
            try
            {
                panel.Refresh(false);
            }
            catch
            {
            }
        }
    }
}
