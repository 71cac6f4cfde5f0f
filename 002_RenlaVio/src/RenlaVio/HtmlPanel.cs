/*
 * Text control whose MaxHeight is stored and applied entirely by the platform handler registered
 * for IHtmlPanelHandler, so each platform decides the height limit.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    [Eto.Handler(typeof(HtmlPanel.IHtmlPanelHandler))]
    public class HtmlPanel : Eto.Forms.TextControl
    {
        public new IHtmlPanelHandler Handler => (IHtmlPanelHandler)base.Handler;

        public int MaxHeight
        {
            get => Handler.MaxHeight;
            set => Handler.MaxHeight = value;
        }

        public interface IHtmlPanelHandler : Eto.Forms.TextControl.IHandler
        {
            int MaxHeight { get; set; }
        }
    }
}
