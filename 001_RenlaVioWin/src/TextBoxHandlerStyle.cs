/*
 * Registers named Eto styles that adjust the WPF text box, password box and text area controls
 * behind Eto text widgets. Each lambda runs on the native control when a widget with that style
 * name is styled, so Init has to run first. One name may be registered for several handler types,
 * as "plainEditable" is for text boxes, text areas and password boxes. Each of these gets only the
 * lambda registered for its own handler type.
 */
using Xceed.Wpf.Toolkit;
using Eto.Wpf;
using Eto.Wpf.Forms.Controls;
using System.Windows;
using MaterialDesignThemes.Wpf;
using System.Windows.Media;
using Eto.Wpf.Forms;

namespace RenlaVio.Win
{
    public static class TextBoxHandlerStyle
    {
        public static void Init()
        {
            Eto.Style.Add<TextBoxHandler>("MaterialDesignTextBoxBase", h =>
            {
                h.Control.Style = System.Windows.Application.Current.Resources["MaterialDesignTextBoxBase"] as Style;
            });

            Eto.Style.Add<TextBoxHandler>("ItemListRow1Title", h =>
            {
                // WrapWithOverflow breaks lines at word boundaries but lets a single word longer
                // than the width run past the edge. The MaxHeight of 100 caps how tall the wrapped
                // title can grow.
                h.Control.TextWrapping = TextWrapping.WrapWithOverflow;
                h.Control.MaxHeight = 100;
            });

            Eto.Style.Add<TextBoxHandler>("ItemListRow1Detail", h =>
            {
                h.Control.TextWrapping = TextWrapping.WrapWithOverflow;
                h.Control.VerticalAlignment = VerticalAlignment.Top;
                h.Control.MaxHeight = 150;
            });

            Eto.Style.Add<TextBoxHandler>("border", h =>
            {
                // Read-only plus non-focusable makes the box display-only: the user cannot type
                // into it, and neither clicking nor tabbing gives it focus.
                h.Control.IsReadOnly = true;
                h.Control.Focusable = false;
            });

            Eto.Style.Add<TextBoxHandler>("plain", h =>
            {
                h.Control.IsReadOnly = true;
                h.Control.Focusable = false;
                // Same as "border", but with no border drawn, so the text reads like a plain
                // label.
                h.Control.BorderThickness = new Thickness(0);
            });

            Eto.Style.Add<TextBoxHandler>("plainEditable", h =>
            {
                h.Control.CaretBrush = System.Windows.Media.Brushes.Black;
                h.Control.BorderThickness = new Thickness(0);
                h.Control.VerticalContentAlignment = VerticalAlignment.Center;
            });

            Eto.Style.Add<TextAreaHandler>("plainEditable", h =>
            {
                h.Control.CaretBrush = System.Windows.Media.Brushes.Black;
                h.Control.BorderThickness = new Thickness(0);
                h.Control.Margin = new Thickness(0, 5, 0, 0);
                // Replaces the whole ControlTemplate with the "DisabledGridColor" resource. The
                // cast gives null if that key is missing or holds something other than a
                // ControlTemplate.
                h.Control.Template = Application.Current.Resources["DisabledGridColor"] as System.Windows.Controls.ControlTemplate;
            });

            Eto.Style.Add<TextBoxHandler>("plainEditableSingleLine", h =>
            {
                // IsReadOnly is set here, so the text can be selected but not changed. MaxLines of
                // 1 together with NoWrap keeps it to one line.
                h.Control.IsReadOnly = true;
                h.Control.CaretBrush = System.Windows.Media.Brushes.Black;
                h.Control.BorderThickness = new Thickness(0);
                h.Control.MaxLines = 1;
                h.Control.TextWrapping = TextWrapping.NoWrap;
            });

            Eto.Style.Add<PasswordBoxHandler>("plainEditable", h =>
            {
                // BorderBrush is a local value, so it overrides the Style's border setter.
                // HintAssist shows "Password" as the MaterialDesign floating hint.
                h.Control.Style = System.Windows.Application.Current.Resources["MaterialDesignFloatingHintPasswordBox"] as Style;
                h.Control.BorderBrush = System.Windows.Media.Brushes.Transparent;
                HintAssist.SetHint(h.Control, "Password");
            });

            Eto.Style.Add<TextAreaHandler>("plainEditableCell", h =>
            {
                h.Control.CaretBrush = ColorHelper.White.ToWpfBrush();
                h.Control.BorderThickness = new Thickness(0);
                // Transparency is set on the Eto widget's BackgroundColor, not on the WPF control.
                // A MaxHeight of 200 and a MaxLines of 200 bound how far the cell editor grows.
                h.Widget.BackgroundColor = Eto.Drawing.Colors.Transparent;
                h.Control.MaxHeight = 200;
                h.Control.MaxLines = 200;
            });

            Eto.Style.Add<TextAreaHandler>("gridFilter", h =>
            {
                h.Widget.BackgroundColor = Eto.Drawing.Colors.Transparent;
                h.Control.CaretBrush = ColorHelper.Black.ToWpfBrush();
                h.Control.BorderThickness = new Thickness(0);
                h.Control.Template = Application.Current.Resources["DisabledGridColor"] as System.Windows.Controls.ControlTemplate;
                h.Control.VerticalContentAlignment = VerticalAlignment.Center;
            });

            Eto.Style.Add<TextBoxHandler>("apiSelectTextBox", h =>
            {
                h.Control.CaretBrush = System.Windows.Media.Brushes.Black;
                h.Control.BorderThickness = new Thickness(0);
                h.Control.VerticalContentAlignment = VerticalAlignment.Center;
            });

            Eto.Style.Add<TextBoxHandler>("searchBox", h =>
            {
                // The caret takes the accent color instead of the black used by the other editable
                // styles.
                h.Control.CaretBrush = PrilatixColors.AccentColor.ToWpfBrush();
                h.Control.BorderThickness = new Thickness(0);
                h.Control.VerticalContentAlignment = VerticalAlignment.Center;
                h.Control.ContextMenu = null;
            });
        }
    }
}
