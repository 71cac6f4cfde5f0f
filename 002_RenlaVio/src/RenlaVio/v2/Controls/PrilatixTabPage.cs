using Eto;
using Eto.Forms;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Tab page that learns from its platform handler when it is selected or deselected.
    /// </summary>
    [Handler(typeof(IHandler))]
    public class PrilatixTabPage : TabPage
    {
        public new IHandler Handler => (IHandler)base.Handler;

        public bool IsSelected => Handler.IsSelected;

        /// <summary>
        /// Called by the platform handler each time IsSelected changes.
        /// </summary>
        public virtual void OnSelectedChanged()
        {
        }

        public new interface IHandler : TabPage.IHandler
        {
            bool IsSelected { get; set; }
        }
    }
}
