using Eto;
using Eto.Forms;
using System.Collections.Generic;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Lays its controls out in a row and wraps them to a new line when the width runs out.
    /// </summary>
    [Handler(typeof(IHandler))]
    public class FlexLayout : Container
    {
        private readonly List<Control> items = new List<Control>();

        public new IHandler Handler => (IHandler)base.Handler;

        public override IEnumerable<Control> Controls => items;

        public void AddControl(Control control)
        {
            items.Add(control);
            SetParent(control, () => Handler.Add(control));
        }

        public override void Remove(Control child)
        {
            if (items.Remove(child))
            {
                Handler.Remove(child);
                RemoveParent(child);
            }
        }

        /// <summary>
        /// Removes every control, so the layout can be filled again from the start.
        /// </summary>
        public void Clear()
        {
            var old = items.ToArray();
            items.Clear();
            Handler.Clear();
            foreach (var control in old)
            {
                RemoveParent(control);
            }
        }

        public new interface IHandler : Container.IHandler
        {
            void Add(Control control);
            void Remove(Control control);
            void Clear();
        }
    }
}
