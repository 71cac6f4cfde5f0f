/*
 * Single-line variant of the TextControl base, built on a read-only EditableLabel with watermark
 * style. Keys drive editing: Up, Down and Tab end it, Enter starts or ends it depending on
 * ReadOnly, and Escape restores orignalText and ends it. Mode filters what the user types through
 * TextChanging and rejects any change whose whole new text does not match the mode's pattern.
 * ReadOnlyChanged is relayed to OnReadOnlyChanged while the control is loaded.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Text.RegularExpressions;
using RenlaVio.v2.IStyle;

namespace RenlaVio.v2.Controls
{
    public class TextBox : TextControl
    {
        public enum InputMode
        {
            /// <summary>
            /// Text applies no filtering.
            /// </summary>
            Text = 0,
            Number = 1,
            Decimal = 2,
            NumberSigned = 3,
        }

        public bool Disabled
        {
            // The inverse of the inner control's Enabled.
            get => textBox.Enabled == false;
            set => textBox.Enabled = !value;
        }

        public InputMode Mode { get; set; }

        public string Placeholder
        {
            get => textBox.PlaceholderText;
            set => textBox.PlaceholderText = value;
        }

        public override bool ReadOnly
        {
            get => textBox.ReadOnly;
            set => textBox.ReadOnly = value;
        }

        public TextAlignment TextAlignment
        {
            get => textBox.TextAlignment;
            set => textBox.TextAlignment = value;
        }

        /// <summary>
        /// Re-types the base field as EditableLabel. The getter yields null if the base field holds
        /// another kind of control.
        /// </summary>
        protected new EditableLabel textBox
        {
            get => base.textBox as EditableLabel;
            set => base.textBox = value;
        }

        protected override Eto.Forms.TextControl CreateControl()
        {
            // The control starts read-only with the placeholder font and color.
            var textBox = new EditableLabel()
            {
                Font = PlaceholderFont,
                TextColor = PrilatixColors.PlaceholderForeground,
                BackgroundColor = Colors.Transparent,
                ReadOnly = true
            };
            textBox.SetWatermarkStyle();
            return textBox;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            textBox.TextChanging += TextBox_TextChanging;
            textBox.ReadOnlyChanged += TextBox_ReadOnlyChanged;            
        }        

        protected override void OnUnLoad(EventArgs e)
        {
            textBox.TextChanging -= TextBox_TextChanging;
            textBox.ReadOnlyChanged -= TextBox_ReadOnlyChanged;
            base.OnUnLoad(e);
        }              

        protected override void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {               
                case Keys.Up:
                case Keys.Down:
                case Keys.Tab:
                    // These keys end editing but are not marked handled, so their usual behavior
                    // still follows.
                    OnEditEnd();
                    break;
                case Keys.Enter:
                    // Enter is always consumed: it starts editing when read-only and ends editing
                    // otherwise.
                    e.Handled = true;
                    if (ReadOnly)
                    {
                        OnEditStart(null);
                    }
                    else
                    {
                        OnEditEnd();
                    }
                    break;
                case Keys.Escape:
                    // The stored text is restored before OnEditEnd runs, so editing ends with the
                    // earlier value.
                    Text = orignalText;
                    OnEditEnd();
                    e.Handled = true;
                    break;                
                default:
                    base.TextBox_KeyDown(sender, e);
                    break;
            }
        }

        private void TextBox_ReadOnlyChanged(object sender, EventArgs e)
        {
            OnReadOnlyChanged();
        }

        private void TextBox_TextChanging(object sender, TextChangingEventArgs e)
        {
            // Only user edits are filtered. Text assigned in code, including the Escape revert, is
            // never rejected.
            if (e.FromUser)
            {
                Regex rx;

                switch (Mode)
                {
                    // Text mode and any other value fall through here with no check.
                    default:
                        break;

                    case InputMode.Number:
                        // Empty text is always allowed, so the field can be cleared in every mode.
                        if (!string.IsNullOrEmpty(e.NewText))
                        {
                            // Digits only: "12" passes, while "1a" and "-1" are rejected.
                            rx = new Regex("^[0-9]+$");
                            string input = e.NewText.ToString();
                            // Cancelling rejects the whole edit, so the previous text stays.
                            e.Cancel = !rx.IsMatch(input);
                        }

                        break;

                    case InputMode.NumberSigned:
                        if (!string.IsNullOrEmpty(e.NewText))
                        {
                            // An optional leading minus followed by digits. "-" on its own passes
                            // so a negative number can be typed, while "1-" is rejected.
                            rx = new Regex("^-?[0-9]*$");
                            string input = e.NewText.ToString();
                            e.Cancel = !rx.IsMatch(input);
                        }

                        break;

                    case InputMode.Decimal:
                        if (!string.IsNullOrEmpty(e.NewText))
                        {
                            // One or more digits, then at most one '.' or ',', then more digits.
                            // "3", "3," and "3,14" pass, while ",5" and "1.2.3" are rejected.
                            rx = new Regex("^\\d+[\\.,]?\\d*$");
                            string input = e.NewText.ToString();
                            e.Cancel = !rx.IsMatch(input);
                        }

                        break;
                }                   
            }
        }
    }
}
