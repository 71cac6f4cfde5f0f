/*
 * Shows read-only, editable text with a placeholder Label laid over it at the same origin inside a
 * PixelLayout, and shows the placeholder only while the text is null or empty. Most properties
 * pass straight through to one of the two inner controls, while Style and Cursor are pushed to
 * both. The Text setter runs through Application.Instance.Invoke, so visibility and text change
 * together on the UI thread. Resizes are copied onto both children after a short delay, so the two
 * labels keep covering the whole layout.
 */
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.v2.IStyle;
using System;
using System.Threading.Tasks;

namespace RenlaVio.v2.Controls
{
    public class PlaceholderLabel : PixelLayout
    {
        /// <summary>
        /// Milliseconds OnSizeChanged waits before copying this layout's Size onto both children.
        /// </summary>
        private const int ResizeDelay = 50;

        /// <summary>
        /// Holds the real text and sits underneath the placeholder.
        /// </summary>
        private EditableLabel label;
        /// <summary>
        /// Drawn above the text label and hidden whenever Text is non-empty.
        /// </summary>
        private Label placeholder;

        public Color BackgroundColor
        {
            get => label.BackgroundColor;
            set => label.BackgroundColor = value;
        }

        public Font Font
        {
            get => label.Font;
            set => label.Font = value;
        }

        public string Placeholder
        {
            get => placeholder.Text;
            set => placeholder.Text = value;
        }

        public Label PlaceholderControl => placeholder;

        public Font PlaceholderFont
        {
            get => placeholder.Font;
            set => placeholder.Font = value;
        }

        public Color PlaceholderTextColor
        {
            get => placeholder.TextColor;
            set => placeholder.TextColor = value;
        }

        public string Style
        {
            get => label.Style;
            set
            {
                // Both children get the same style name, so the placeholder and text are styled
                // from the same entry.
                label.Style = value;
                placeholder.Style = value;
            }
        }

        public string Text
        {
            get => label.Text;
            set
            {                
                Application.Instance.Invoke(() =>
                {
                    // Visibility is decided from the incoming value in the same UI-thread call
                    // that sets the text. For example, Text = "" shows the placeholder and Text =
                    // "abc" hides it.
                    placeholder.Visible = string.IsNullOrEmpty(value);
                    label.Text = value;
                });
            }
        }

        public Color TextColor
        {
            get => label.TextColor;
            set => label.TextColor = value;
        }

        public EditableLabel TextControl => label;

        public VerticalAlignment VerticalAlignment
        {
            get => placeholder.VerticalAlignment;
            set => placeholder.VerticalAlignment = value;
        }

        public new Cursor Cursor
        {
            get => base.Cursor;
            set
            {
                // The children cover the layout's area, so the cursor is set on each of them as
                // well as on the layout itself.
                label.Cursor = value;
                placeholder.Cursor = value;
                base.Cursor = value;
            }
        }

        public PlaceholderLabel()
        {
            InitLayout();
        }

        protected override async void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Size is read after the delay, so each resize copies whatever size the layout has at
            // that moment.
            await Task.Delay(ResizeDelay);

            label.Size = Size;
            placeholder.Size = Size;
        }

        private void InitLayout()
        {
            // Emulate a placholder by having 2 overlaping labels
            label = new EditableLabel()
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground,
                ReadOnly = true,
                Visible = true,
                Cursor = Cursors.Pointer
            };

            // Created second so that it can be added last, on top of the text label.
            placeholder = new Label
            {
                Font = FormHelper.PoppinsItalic,
                TextColor = PrilatixColors.DefaultBackground,
                Cursor = Cursors.Pointer
            };

            // The style helpers are applied after the initializers have set the fonts and colors.
            label.SetPlainEditableStyle();
            placeholder.SingleLine().FormFieldPlaceholder();

            base.Add(label, 0, 0); ;
            // Note: PixelLayout doesn't do z-indexes, so we have to make sure the placholder is added last!
            base.Add(placeholder, 0, 0);
        }
    }
}
