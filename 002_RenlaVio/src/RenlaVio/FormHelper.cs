using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using System;
using System.Collections.Generic;

namespace RenlaVio
{
    /// <summary>
    /// Fonts of the forms, sized by the user's font-size offset, and small functions shared by the
    /// forms and dialogs.
    /// </summary>
    public static class FormHelper
    {
        /// <summary>
        /// Widest the content of a section or dialog is laid out.
        /// </summary>
        public const int MDICLIENT_MAX_LAYOUT_WIDTH = 1280;

        private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        private static int? fontSize;

        /// <summary>
        /// Points added to every font size, as the user set it in the settings. Fonts made before
        /// a change keep their size.
        /// </summary>
        public static int FontSize
        {
            get
            {
                if (fontSize == null)
                {
                    int.TryParse(Preferences.GetString("prilatix", "fontSize"), out int size);
                    fontSize = size;
                }
                return fontSize.Value;
            }
            set
            {
                fontSize = value;
                Preferences.SetString("prilatix", "fontSize", value.ToString());
            }
        }

        public static Font PoppinsRegular => AppFont("PoppinsRegular", 9);
        public static Font PoppinsRegular8 => AppFont("PoppinsRegular", 8);
        public static Font PoppinsRegular10 => AppFont("PoppinsRegular", 10);
        public static Font PoppinsRegular11 => AppFont("PoppinsRegular", 11);
        public static Font PoppinsSemiBold => AppFont("PoppinsSemiBold", 9);
        public static Font PoppinsSemi8 => AppFont("PoppinsSemiBold", 8);
        public static Font PoppinsSemiBold11 => AppFont("PoppinsSemiBold", 11);
        public static Font PoppinsBold => AppFont("PoppinsBold", 9);
        public static Font PoppinsItalic => AppFont("PoppinsItalic", 9);
        public static Font SansProRegular => AppFont("SansProRegular", 10);
        public static Font SansProBold => AppFont("SansProBold", 10);

        public static Font VerdanaFont9 => NamedFont("Verdana", 9, FontStyle.None);
        public static Font VerdanaFont11 => NamedFont("Verdana", 11, FontStyle.None);
        public static Font VerdanaFont11Bold => NamedFont("Verdana", 11, FontStyle.Bold);

        public static Font TitleFont => AppFont("SansProBold", 14);
        public static Font SectionTitleFont => AppFont("SansProBold", 12);
        public static Font CellBigHeaderFont => AppFont("SansProBold", 12);
        public static Font CellHeaderFont => AppFont("SansProBold", 10);
        public static Font CelltitleFont => AppFont("SansProRegular", 9);
        public static Font CellValueFont => AppFont("SansProRegular", 10);
        public static Font CellHintFont => AppFont("SansProRegular", 8);
        public static Font DefaultUnderlineFont => AppFont("PoppinsRegular", 9, FontDecoration.Underline);
        public static Font DefaultUnderlineFontBold => AppFont("PoppinsSemiBold", 9, FontDecoration.Underline);

        /// <summary>
        /// A font of the family that the application's resources name, made once per name, size
        /// and decoration.
        /// </summary>
        private static Font AppFont(string family, float size, FontDecoration decoration = FontDecoration.None)
        {
            string key = family + "|" + size + "|" + decoration + "|" + FontSize;
            if (!fonts.TryGetValue(key, out Font font))
            {
                FontFamily fontFamily = PrilatixApplication.PrilatixInstance?.GetFontFamily(family) ?? new FontFamily(FontFamilies.SansFamilyName);
                font = new Font(fontFamily, size + FontSize, FontStyle.None, decoration);
                fonts[key] = font;
            }
            return font;
        }

        private static Font NamedFont(string family, float size, FontStyle style)
        {
            string key = family + "|" + size + "|" + style + "|" + FontSize;
            if (!fonts.TryGetValue(key, out Font font))
            {
                font = new Font(family, size + FontSize, style);
                fonts[key] = font;
            }
            return font;
        }

        /// <summary>
        /// Takes the control out of its parent and disposes it; with disposeChildren, the direct
        /// children of a container are unbound and disposed first.
        /// </summary>
        public static void DetachAndDispose(this Control control, bool disposeChildren = true)
        {
            if (control == null || control.IsDisposed)
                return;
            control.Detach();
            if (disposeChildren && control is Container container)
                container.DisposeWithChildren();
            control.Dispose();
        }

        /// <summary>
        /// The control that shows a form cell's view outside its form: a control view as it is, a
        /// classic cell by its layout, and a form field by its title, editor and icon.
        /// </summary>
        public static Control ViewControl(FormCell.IView view)
        {
            switch (view)
            {
                case Control control:
                    return control;
                case Cell cell:
                    cell.Layout.Detach();
                    return cell.Layout;
                case v2.Views.FormField.FieldBase field:
                    field.Init();
                    var layout = new StackLayout
                    {
                        Orientation = Orientation.Vertical,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        Spacing = 5
                    };
                    foreach (var control in field.Controls ?? new Control[0])
                    {
                        if (control == null)
                            continue;
                        control.Detach();
                        layout.Items.Add(control);
                    }
                    return layout;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gives a dialog its orange button that confirms and its white cancel button.
        /// </summary>
        public static void AddDialogButtons(Dialog dialog, string positiveText, Action positive, Action negative)
        {
            dialog.PositiveButtons.Add(new Button((sender, e) => positive())
            {
                Text = positiveText,
                BackgroundColor = ColorHelper.CdeskOrange,
                TextColor = ColorHelper.White,
                Style = "orange",
                Font = SansProRegular
            });
            dialog.NegativeButtons.Add(new Button((sender, e) => negative())
            {
                Text = Language.Translate("prilatix_default_cancel_lbl"),
                BackgroundColor = ColorHelper.White,
                TextColor = ColorHelper.CdeskDark,
                Style = "orange",
                Font = SansProRegular
            });
        }

        /// <summary>
        /// Runs the paste action for Ctrl+V (Cmd+V on a Mac) and marks the key as handled.
        /// </summary>
        public static void PasteCommand(KeyEventArgs e, Action paste)
        {
            if (e.Key == Keys.V && (e.Modifiers == Keys.Control || e.Modifiers == Keys.Application))
            {
                e.Handled = true;
                paste();
            }
        }
    }
}
