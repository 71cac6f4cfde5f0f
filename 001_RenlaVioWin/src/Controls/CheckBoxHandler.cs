/*
 * Extends the WPF check box handler so shared style code can set the native control's margin.
 */
using System.Windows.Controls;

using Eto.Wpf;
using Eto.Forms;

using RenlaVio.v2.IStyle;
using Eto.Wpf.Forms.Controls;

namespace RenlaVio.Win.Controls {
    class CheckBoxHandler : Eto.Wpf.Forms.Controls.CheckBoxHandler, ICheckBoxStyle {
        public void Margin(int left, int top, int right, int bottom)
        {
            // Arguments map to Thickness in left, top, right, bottom order, replacing any earlier
            // margin.
            Control.Margin = new System.Windows.Thickness(left, top, right, bottom);
        }
    }
}
