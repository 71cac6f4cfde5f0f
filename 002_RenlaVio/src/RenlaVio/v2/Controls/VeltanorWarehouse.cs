using Eto;
using Eto.Forms;
using System.Collections.Generic;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// The warehouse web application, signed in with the user's tokens. Target names the page it
    /// opens; Ids carries the configuration items for a receipt or an issue.
    /// </summary>
    [Handler(typeof(IHandler))]
    public class VeltanorWarehouse : Control
    {
        /// <summary>
        /// Sent to the server in lower case as the page to open.
        /// </summary>
        public enum RedirectTarget
        {
            main,
            delivery,
            sale
        }

        public new IHandler Handler => (IHandler)base.Handler;

        /// <summary>
        /// Read by the handler when it signs in, so it must be set before the control loads.
        /// </summary>
        public List<int> Ids
        {
            get => Handler.Ids;
            set => Handler.Ids = value;
        }

        public RedirectTarget Target
        {
            get => Handler.Target;
            set => Handler.Target = value;
        }

        public new interface IHandler : Control.IHandler
        {
            List<int> Ids { get; set; }
            RedirectTarget Target { get; set; }
        }
    }
}
