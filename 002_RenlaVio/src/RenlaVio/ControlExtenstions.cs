/*
 * Extension helpers for Eto controls. Center places a child in the middle of a PixelLayout, Apply
 * runs set-up code inline, and DisposeWithChildren unbinds and disposes a container's children but
 * leaves the container itself undisposed. None of the methods keeps state.
 */
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using System.Collections.Generic;

namespace RenlaVio
{
    public static class ControlExtenstions
    {
        public static void Center(this PixelLayout pixelLayout, Control control)
        {
            // Both sizes use integer division. A 300-wide layout and a 101-wide control give x =
            // 150 - 50 = 100. A control larger than the layout gets a negative offset.
            pixelLayout.Move(control, pixelLayout.Width / 2 - control.Width / 2, pixelLayout.Height / 2 - control.Height / 2);
        }

        /// <summary>
        /// Runs the setup on the control and returns the control, so a control can be built and
        /// set up in one expression.
        /// </summary>
        public static T Apply<T>(this T control, System.Action<T> setup) where T : Control
        {
            setup(control);
            return control;
        }

        public static void DisposeWithChildren(this Container container)
        {
            if (!container.IsDisposed)
            {
                string msg = "\n\nDISPOSED SECTION:";

                int i = 0;
                // The children are copied to a list first, so disposing them cannot change the
                // sequence being walked. An error from one child is swallowed, so the remaining
                // children are still handled.
                List<Control> children = new List<Control>(container.Children);

                foreach (Control ctrl in children)
                {
                    if (!ctrl.IsDisposed)
                    {
                        try
                        {
                            msg += i++ + " -> " + ctrl.GetType().FullName + "\n";

                            ((BindableWidget)ctrl).Unbind();
                            ctrl.Dispose();
                        }
                        catch { }
                    }
                }

                children.Clear();
                children = null;

                msg += "\n\n\n\n\n";
            }
        }
    }
}
