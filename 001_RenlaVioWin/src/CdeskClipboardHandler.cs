/*
 * Puts clipboard text through WPF's Clipboard.SetDataObject, then also through the base handler,
 * ignoring any exception from that second write.
 */
using System.Windows;
using Clipboard = System.Windows.Clipboard;
using Eto.Wpf.Forms;

namespace RenlaVio.Win
{
    internal class CdeskClipboardHandler : ClipboardHandler
    {
        public override string Text
        {
            get => base.Text;
            set
            {
                Clipboard.SetDataObject(value);
                try
                {
                    base.Text = value;
                }
                catch
                {
                }
            }
        }
    }
}
