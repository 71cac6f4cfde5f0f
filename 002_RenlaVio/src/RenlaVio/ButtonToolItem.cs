/*
 * Extends Eto's toolbar button so the platform handler can carry a list of menu items. The Handler
 * attribute binds the control to ICdeskHandler, and Items only reads and writes that handler's
 * list.
 */
using Eto;
using Eto.Drawing;
using Eto.Forms;
using System.Collections.Generic;

namespace RenlaVio
{
    [Handler(typeof(ButtonToolItem.ICdeskHandler))]
    public class ButtonToolItem: Eto.Forms.ButtonToolItem
    {
        public List<Eto.Forms.ButtonMenuItem> Items
        {
            get { return Handler.Items; }
            set { Handler.Items = value; }
        }

        private new ICdeskHandler Handler { get { return (ICdeskHandler)base.Handler; } }

        public ButtonToolItem() : base() { }

        public ButtonToolItem(System.EventHandler<System.EventArgs> click) : base(click) { }

        public interface ICdeskHandler: Eto.Forms.ButtonToolItem.IHandler
        {
            List<Eto.Forms.ButtonMenuItem> Items { get; set; }
        }
    }
}
