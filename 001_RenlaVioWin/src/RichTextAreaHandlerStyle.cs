/*
 * Registers two rich text area styles: richtext has an empty body and so changes nothing on the
 * control, while prilatix removes the WPF border.
 */
using Eto;
using Eto.Forms;
using Eto.Wpf.Forms;
using System.Windows;
using Eto.Wpf.Forms.Controls;
namespace RenlaVio.Win
{
    
    static public class RichTextAreaHandlerStyle
    {
        static public void Init()
        {
            Eto.Style.Add<RichTextAreaHandler>("richtext", handler =>
            {
            });
            Eto.Style.Add<RichTextAreaHandler>("prilatix", handler =>
            {
                var ctrl = handler.Control;
                ctrl.BorderThickness = new Thickness(0);
            });
        }
    }
}
