/*
 * Multi-line variant of the TextControl base. It creates a read-only EditableMultiText with
 * transparent background, forwards ReadOnly to it and, while loaded, relays its ReadOnlyChanged to
 * OnReadOnlyChanged. Enter starts editing when read-only. Escape restores orignalText and ends
 * editing. All other keys go to the base handler.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio.v2.Controls
{
    public class TextArea : TextControl
    {
        public override bool ReadOnly 
        {
            get => textBox.ReadOnly;
            set => textBox.ReadOnly = value;
        }

        /// <summary>
        /// Re-types the base field as EditableMultiText. The getter yields null if the base field
        /// holds another kind of control.
        /// </summary>
        protected new EditableMultiText textBox 
        {
            get => base.textBox as EditableMultiText;
            set => base.textBox = value; 
        }

        protected override Eto.Forms.TextControl CreateControl()
        {
            return new EditableMultiText()
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground,
                BackgroundColor = Colors.Transparent,
                ReadOnly = true
            };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            textBox.ReadOnlyChanged += TextBox_ReadOnlyChanged;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            textBox.ReadOnlyChanged -= TextBox_ReadOnlyChanged;
            base.OnUnLoad(e);
        }

        protected override void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Keys.Enter:
                    // While editing, Enter is neither handled nor passed to the base handler, so
                    // it stays with the text control's default handling.
                    if (ReadOnly)
                    {
                        OnEditStart(null);
                        e.Handled = true;
                        return;
                    }
                    return;
                case Keys.Escape:
                    // The stored text is restored before OnEditEnd runs, so editing ends with the
                    // earlier value.
                    Text = orignalText;
                    OnEditEnd();
                    e.Handled = true;
                    return;

            }

            base.TextBox_KeyDown(sender, e);
        }

        private void TextBox_ReadOnlyChanged(object sender, EventArgs e)
        {
            OnReadOnlyChanged();
        }
    }
}
