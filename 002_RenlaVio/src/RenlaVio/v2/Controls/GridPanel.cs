/*
 * A panel whose platform handler holds two extra child controls in the same cell, with Panel2
 * drawn over Panel1. Each setter passes the previous control to SetParent, so the parent link
 * changes together with the handler's value. Controls lists the panel's base children first and
 * then whichever of the two are set.
 */
using Eto;
using Eto.Forms;
using System.Collections.Generic;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Panel that stacks two controls in the same grid cell: Panel1 below, Panel2 on top, both
    /// sized to the panel.
    /// </summary>
    [Handler(typeof(IHandler))]
    public class GridPanel : Panel
    {
        public new IHandler Handler => (IHandler)base.Handler;

        public Control Panel1
        {
            get => Handler.Panel1;
            set
            {
                var old = Handler.Panel1;
                SetParent(value, () => Handler.Panel1 = value, old);
            }
        }

        public Control Panel2
        {
            get => Handler.Panel2;
            set
            {
                var old = Handler.Panel2;
                SetParent(value, () => Handler.Panel2 = value, old);
            }
        }

        public override IEnumerable<Control> Controls
        {
            get
            {
                foreach (var control in base.Controls)
                    yield return control;
                // Unset panels are skipped, so Controls never yields a null entry.
                if (Panel1 != null)
                    yield return Panel1;
                if (Panel2 != null)
                    yield return Panel2;
            }
        }

        public new interface IHandler : Panel.IHandler
        {
            Control Panel1 { get; set; }
            Control Panel2 { get; set; }
        }
    }
}
