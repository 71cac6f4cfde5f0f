using Eto.Forms;
using MahApps.Metro.Controls;

namespace RenlaVio.Win
{
    /// <summary>
    /// Form handler whose window is a MahApps MetroWindow, so the form gets the Metro title bar that
    /// MetroFormHandlerStyle styles.
    /// </summary>
    public class MetroFormHandler : WpfMetroWindow<MetroWindow, Form, Form.ICallback>, Form.IHandler
    {
        public MetroFormHandler()
        {
            Control = new MetroWindow();
        }

        public void Show()
        {
            Control.Show();
        }

        public bool ShowActivated
        {
            get { return Control.ShowActivated; }
            set { Control.ShowActivated = value; }
        }

        public bool CanFocus
        {
            get { return Control.Focusable; }
            set { Control.Focusable = value; }
        }
    }
}
