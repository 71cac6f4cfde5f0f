/*
 * Hosts two Eto controls in one WPF Grid. Each assignment to Panel1 or Panel2 converts the control
 * to its native element and appends it to the grid's children. SetContainerContent then makes that
 * grid the container's child.
 */
using RenlaVio.v2.Controls;
using Eto.Forms;
using Eto.Wpf.Forms;
using System.Windows;
using System.Windows.Controls;

namespace RenlaVio.Win.Controls
{
    public class GridPanelHandler : PanelHandler, GridPanel.IHandler
    {

        public Eto.Forms.Control Panel1
        {
            get { return _panel1; }
            set
            {
                this._panel1 = value;
                AddControl(value);
            }
        }

        public Eto.Forms.Control Panel2
        {
            get { return _panel2; }
            set
            {
                this._panel2 = value;
                AddControl(value);
            }
        }

        public System.Windows.Controls.Grid Grid
        {
            get { return this.grid; }
        }

        private Eto.Forms.Control _panel1;
        private Eto.Forms.Control _panel2;

        private System.Windows.Controls.Grid grid;

        public GridPanelHandler()
        {
            this.grid = new System.Windows.Controls.Grid();
        }

        private void AddControl(Eto.Forms.Control control)
        {
            // No row or column is set, so every appended element sits in the grid's single default
            // cell.
            this.grid.Children.Add(control.ToNative(true));
        }

        public override void SetContainerContent(FrameworkElement content)
        {
            // The grid built in the constructor is shown whatever content is passed, so children
            // arrive only through Panel1 and Panel2.
            Control.Child = this.grid;
        }
    }
}
